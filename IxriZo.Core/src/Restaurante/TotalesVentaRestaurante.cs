/*
 * Computes restaurant sale totals from the line items: the header's subtotal, discount, tax and
 * total, the rows printed on the ticket, and the split used by a chart. An item's undiscounted
 * amounts come from its optional fields. When those are null the discounted values are used
 * instead, so such items contribute no discount.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Restaurante;

public readonly record struct EncabezadoVentaRestaurante(
    decimal Subtotal, decimal Descuento, decimal Impuesto, decimal Total);

public static class TotalesVentaRestaurante
{
    public const string RotuloIvaIncluido = "IVA incluido:";

    public const string RotuloIepsIncluido = "IEPS incluido:";

    public static EncabezadoVentaRestaurante Encabezado(
        IEnumerable<PartidaVentaRestaurante> partidas)
    {
        decimal subtotal = 0m, descuento = 0m, impuesto = 0m, total = 0m;
        foreach (PartidaVentaRestaurante p in partidas ?? Enumerable.Empty<PartidaVentaRestaurante>())
        {
            // Example: Total 116, Impuesto 16 and BaseSinDescuento 120 add 120 to subtotal and 20
            // to descuento.
            decimal baseConDescuento = p.Total - p.Impuesto;
            decimal baseSinDescuento = p.BaseSinDescuento ?? baseConDescuento;
            subtotal += baseSinDescuento;
            descuento += baseSinDescuento - baseConDescuento;
            impuesto += p.Impuesto;
            total += p.Total;
        }
        return new EncabezadoVentaRestaurante(subtotal, descuento, impuesto, total);
    }

    public static decimal ImporteCompleto(PartidaVentaRestaurante p)
        => p.TotalSinDescuento ?? p.Total;

    public static decimal DescuentoConImpuestos(PartidaVentaRestaurante p)
        => ImporteCompleto(p) - p.Total;

    public static decimal SumaCompleta(IEnumerable<PartidaVentaRestaurante> partidas)
        => (partidas ?? Enumerable.Empty<PartidaVentaRestaurante>()).Sum(ImporteCompleto);

    public static IReadOnlyList<RenglonTotalCuenta> RenglonesTicket(
        IEnumerable<PartidaVentaRestaurante> partidas,
        decimal total,
        bool desglosaImpuestos,
        decimal iva,
        decimal ieps)
    {
        IReadOnlyList<RenglonTotalCuenta> renglones = TotalesCuenta.Renglones(SumaCompleta(partidas), total, "TOTAL:");

        if (!desglosaImpuestos || (iva <= 0m && ieps <= 0m))
            return renglones;

        // Copies every row except the last and inserts the IVA and IEPS rows rounded to cents. It
        // then re-adds the last row, so the tax breakdown sits just above it.
        List<RenglonTotalCuenta> conDesglose = new(renglones.Count + 2);
        conDesglose.AddRange(renglones.Take(renglones.Count - 1));
        if (iva > 0m) conDesglose.Add(new RenglonTotalCuenta(RotuloIvaIncluido, Redondear(iva)));
        if (ieps > 0m) conDesglose.Add(new RenglonTotalCuenta(RotuloIepsIncluido, Redondear(ieps)));
        conDesglose.Add(renglones[renglones.Count - 1]);
        return conDesglose;
    }

    public static (decimal Consumido, decimal Descuento) PieGrafico(
        IEnumerable<PartidaVentaRestaurante> partidas, decimal total)
    {
        // Both amounts are rounded to cents before comparing. Items worth 250.00 with a total of
        // 225.00 give (250.00, 25.00); otherwise the result is (total, 0).
        decimal total2 = Redondear(total);
        decimal suma = Redondear(SumaCompleta(partidas));
        return suma > total2 ? (suma, suma - total2) : (total2, 0m);
    }

    private static decimal Redondear(decimal v)
        => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
