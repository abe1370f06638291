using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Configuracion;

/// <summary>
/// Las claves que los respaldos nunca empaquetan, por lo menos no en texto plano ni tal cual están
/// en esta terminal.
/// </summary>
public static class ClavesNoExportables
{
    /// <summary>
    /// Marcas internas de estado de la terminal. Exportarlas era heredar la marca de otra máquina
    /// como si fuera propia.
    /// </summary>
    public static IReadOnlyList<string> MarcasDeCaja { get; } = new[] { ClavesMovidas.MarcaMigrada, "NETPAY_INI_MIGRADO" };

    /// <summary>
    /// Blank or null keys count as non-exportable, so a malformed entry is never written to a
    /// backup.
    /// </summary>
    public static bool Es(string? clave)
    {
        if (string.IsNullOrWhiteSpace(clave)) return true;
        // Upper-casing once lets the prefix and word checks below use plain uppercase literals.
        var c = clave.Trim().ToUpperInvariant();

        if (c == "POS_CAJA_DEFAULT") return true;
        if (MarcasDeCaja.Any(m => string.Equals(m, c, StringComparison.OrdinalIgnoreCase))) return true;

        // Por prefijo, no por lista: una clave nueva de la misma familia tampoco sale.
        if (c.StartsWith("NETPAY_") || c.StartsWith("MP_") || c == "HUELLA_KEY") return true;
        // The trimmed original is enough here, because Buscar already ignores case.
        if (ClavesMovidas.Buscar(clave.Trim())?.EsSecreto == true) return true;

        // Y por palabra, para la que todavía no nació.
        return c.Contains("PASS") || c.Contains("TOKEN") || c.Contains("SECRET")
            || c.Contains("_KEY") || c.Contains("APIKEY") || c.Contains("CSD") || c.Contains("OAUTH");
    }
}
