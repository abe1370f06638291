using System;
using System.Collections.Generic;
using IxriZo.Configuracion;

namespace IxriZo.Contabilidad;

/// <summary>
/// Configuración de mermas normales: interpretar la casilla guardada y leer las
/// tres casillas completas. El orden de <see cref="Casillas"/> es el que
/// muestra la pantalla de configuración.
/// </summary>
public static class MermasNormalesConfig
{
    /// <summary>
    /// <c>TRUE</c> (sin distinguir mayúsculas ni espacios) o un <c>1</c>. Un
    /// texto vacío, <c>"0"</c>, <c>"FALSE"</c>, <c>"Sí"</c> y todo lo demás se
    /// leen como apagado.
    /// </summary>
    public static bool Interpretar(string? valor)
    {
        // Null becomes empty and surrounding spaces are dropped, so " true " reads as on and null
        // reads as off.
        string texto = (valor ?? "").Trim();
        // Case is ignored only for TRUE; "1" must match exactly, so "01" or " +1" stay off.
        return texto.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || texto == "1";
    }

    /// <summary>
    /// Las tres casillas completas, en el orden de la pantalla de configuración.
    /// </summary>
    public static IReadOnlyList<(string Sello, string Clave, string Leyenda)> Casillas { get; } =
        [
            (
                "Merma",
                "CONT_MERMA_NORMAL_MERMA",
                "Merma (salida tipo merma del almacén)"),
            (
                "Desperdicio",
                "CONT_MERMA_NORMAL_DESPERDICIO",
                "Desperdicio"),
            (
                "CancelacionComanda",
                "CONT_MERMA_NORMAL_COMANDA",
                "Platillo preparado que se canceló de la comanda"),
        ];

    /// <summary>
    /// Los sellos cuya casilla está encendida, en el orden de
    /// <see cref="Casillas"/>.
    /// </summary>
    public static IReadOnlyList<string> SellosNormales()
    {
        // A new ConfigService on each call, so every call reads the settings as they are at that
        // moment.
        var configuracion = new ConfigService();
        var sellos = new List<string>();
        foreach (var casilla in Casillas)
        {
            // A missing or unrecognised value is read as off by Interpretar, never as an error.
            if (Interpretar(configuracion.GetGlobal(casilla.Clave)))
                sellos.Add(casilla.Sello);
        }
        // Empty when every box is off; otherwise it follows the order of Casillas.
        return sellos;
    }
}
