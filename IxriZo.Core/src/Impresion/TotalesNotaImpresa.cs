namespace IxriZo.Core.Impresion;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// Renglon de la columna de totales de la impresion de la nota de venta.
public readonly record struct RenglonTotalNota(string Etiqueta, string Importe);

/// Arma los renglones de la columna de totales de la nota de venta.
public static class TotalesNotaImpresa
{
    public static IReadOnlyList<RenglonTotalNota> Renglones(
        bool desglosaImpuestos,
        decimal subtotal,
        decimal descuentoVolumen,
        decimal descuentoFormaPago,
        decimal descuentoResto,
        bool hayImpuesto,
        string impuestosNombres,
        string impuestosMontos,
        string formatoMoneda = "N2")
    {
        var renglones = new List<RenglonTotalNota>();

        // Without the tax breakdown neither the subtotal nor the tax rows appear; discounts are
        // always shown.
        if (desglosaImpuestos)
        {
            renglones.Add(new RenglonTotalNota("Subtotal:", Dinero(subtotal, formatoMoneda)));
        }

        if (descuentoVolumen > 0m)
        {
            // The minus goes before the "$" that Dinero already adds, giving "-$50.00".
            renglones.Add(new RenglonTotalNota(
                "Descuento por volumen:", "-" + Dinero(descuentoVolumen, formatoMoneda)));
        }

        if (descuentoFormaPago > 0m)
        {
            renglones.Add(new RenglonTotalNota(
                "Descuento por forma de pago:", "-" + Dinero(descuentoFormaPago, formatoMoneda)));
        }

        if (descuentoResto > 0m)
        {
            renglones.Add(new RenglonTotalNota("Descuento:", "-" + Dinero(descuentoResto, formatoMoneda)));
        }

        if (desglosaImpuestos && hayImpuesto)
        {
            string[] nombres = Lineas(impuestosNombres);
            string[] montos = Lineas(impuestosMontos);
            // Names and amounts are paired by position; if one list is shorter, the missing side
            // is left empty so the rows stay aligned.
            int renglonesImpuesto = Math.Max(nombres.Length, montos.Length);
            for (int i = 0; i < renglonesImpuesto; i++)
            {
                renglones.Add(new RenglonTotalNota(
                    i < nombres.Length ? nombres[i] : string.Empty,
                    i < montos.Length ? montos[i] : string.Empty));
            }
        }

        return renglones;
    }

    /// Etiquetas alineadas renglon a renglon, separadas por "\n".
    public static string Etiquetas(IEnumerable<RenglonTotalNota> renglones) =>
        string.Join("\n", renglones.Select(x => x.Etiqueta));

    /// Importes alineados renglon a renglon.
    public static string Importes(IEnumerable<RenglonTotalNota> renglones) =>
        string.Join("\n", renglones.Select(x => x.Importe));

    /// Signo pegado al simbolo: "-$120.00", nunca "$-120.00". Si el formato del usuario
    /// no es valido, se cae a dos decimales en InvariantCulture; una impresion no debe
    /// tronar por una configuracion mala.
    public static string Dinero(decimal v, string formato = "N2")
    {
        // A blank format falls back to "N2" instead of ToString's default, which would print every
        // decimal place.
        string f = string.IsNullOrWhiteSpace(formato) ? "N2" : formato;
        string importe;
        try
        {
            importe = Math.Abs(v).ToString(f, CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            importe = Math.Abs(v).ToString("N2", CultureInfo.InvariantCulture);
        }

        return (v < 0 ? "-$" : "$") + importe;
    }

    // Parte en renglones, recorta el final de cada uno y quita los renglones vacios del final.
    private static string[] Lineas(string texto)
    {
        // Null or blank input yields no rows at all.
        if (string.IsNullOrWhiteSpace(texto))
        {
            return Array.Empty<string>();
        }

        List<string> partes = texto
            .Replace("\r\n", "\n")
            .Split('\n')
            .Select(x => x.TrimEnd())
            .ToList();

        // Removes only trailing empty lines, which come from a final line break; blank lines in
        // the middle stay so names and amounts remain paired.
        while (partes.Count > 0 && partes[partes.Count - 1].Length == 0)
        {
            partes.RemoveAt(partes.Count - 1);
        }

        return partes.ToArray();
    }
}
