namespace IxriZo.Core.Impresion;

using System;
using System.Collections.Generic;
using System.Linq;

/// Renglon de la columna de totales de la impresion de la factura electronica.
public sealed record RenglonTotalFactura(string Etiqueta, decimal Importe, bool Resta);

public static class TotalesFacturaImpresa
{
    /// Etiqueta del renglon derivado: el subtotal neto de los descuentos.
    public const string SubtotalNeto = "Subtotal neto";

    /// Arma los renglones en el orden de la factura. Los importes ya vienen en
    /// positivo; los que restan llevan su signo fuera
    /// (vease Importes). El subtotal neto solo aparece cuando realmente hubo
    /// descuento, para no mostrar un renglon redundante.
    public static IReadOnlyList<RenglonTotalFactura> Renglones(
        decimal subtotal,
        decimal descuentos,
        decimal iva,
        decimal ieps,
        decimal retencionIva,
        decimal retencionIsr)
    {
        var renglones = new List<RenglonTotalFactura>
        {
            new("Subtotal", subtotal, false),
        };

        // Only a positive discount adds the discount row and the net subtotal; zero or negative
        // shows neither.
        if (descuentos > 0m)
        {
            renglones.Add(new RenglonTotalFactura("Descuento", descuentos, true));
            renglones.Add(new RenglonTotalFactura(SubtotalNeto, subtotal - descuentos, false));
        }

        renglones.Add(new RenglonTotalFactura("IVA trasladado", iva, false));
        // Unlike the other taxes, a negative IEPS is still printed.
        if (ieps != 0m)
        {
            renglones.Add(new RenglonTotalFactura("IEPS trasladado", ieps, false));
        }

        if (retencionIva > 0m)
        {
            renglones.Add(new RenglonTotalFactura("IVA retenido", retencionIva, true));
        }

        if (retencionIsr > 0m)
        {
            renglones.Add(new RenglonTotalFactura("ISR retenido", retencionIsr, true));
        }

        return renglones;
    }

    /// Lo que suma la columna de importes; el subtotal neto es un renglon
    /// informativo que no suma.
    public static decimal Suma(IEnumerable<RenglonTotalFactura> renglones) =>
        renglones.Sum(r => string.Equals(r.Etiqueta, SubtotalNeto, StringComparison.Ordinal)
            ? 0m
            : (r.Resta ? -r.Importe : r.Importe));

    /// Etiquetas alineadas renglon a renglon con la columna de importes, separadas
    /// por "\n".
    public static string Etiquetas(IEnumerable<RenglonTotalFactura> renglones) =>
        string.Join("\n", renglones.Select(r => r.Etiqueta + ":"));

    /// Importes alineados renglon a renglon con lo de Etiquetas.
    public static string Importes(IEnumerable<RenglonTotalFactura> renglones) =>
        string.Join("\n", renglones.Select(r => Dinero(r.Resta ? -Math.Abs(r.Importe) : r.Importe)));

    /// Signo pegado al simbolo: "-$120.00", nunca "$-120.00".
    public static string Dinero(decimal v) =>
        (v < 0 ? "-$" : "$") + Math.Abs(v).ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
}
