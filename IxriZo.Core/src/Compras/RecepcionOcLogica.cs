using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Compras;

/// <summary>
/// Desglose de un importe a credito del proveedor (nota de credito o
/// devolucion): la base lleva el importe sin impuestos, y el IVA y
/// el IEPS llevan el impuesto correspondiente.
/// </summary>
public readonly record struct DesgloseCredito(decimal Base, decimal Iva, decimal Ieps)
{
    /// <summary>Lo que se descuenta de la compra: base mas impuestos.</summary>
    public decimal Total => Base + Iva + Ieps;
}

/// <summary>Impuesto por linea de una compra (para desglosar un abono).</summary>
public readonly record struct LineaFiscalCompra(int IdArticulo, decimal Subtotal, decimal Iva, decimal Ieps, decimal Total);

/// <summary>
/// Logica pura para desglosar los importes a credito del proveedor
/// (devoluciones de compra y notas de credito) en base, IVA e IEPS.
/// </summary>
public static class DesgloseCreditoProveedor
{
    /// <summary>Redondeo monetario habitual en el POS (2 decimales, hacia el centavo mas cercano).</summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Desglose de una devolucion a partir de sus renglones ("Articulo
    /// (Dev)") y de la compra original. Cada renglon lleva el IVA y el IEPS
    /// prorrateados segun la proporcion de impuestos sobre el total del
    /// articulo en la compra. Los renglones que no empatan con la compra, o
    /// cuyos impuestos excederian el importe, se tratan como base pura.
    /// </summary>
    public static DesgloseCredito DeDevolucion(
        IEnumerable<(int IdArticulo, decimal Importe)> renglones,
        IEnumerable<LineaFiscalCompra> compra)
    {
        // Impuesto de la compra por articulo (un articulo puede repetirse
        // en varias lineas de la misma compra, asi que se acumula).
        var ivaPorArticulo = (compra ?? Enumerable.Empty<LineaFiscalCompra>())
            .GroupBy(l => l.IdArticulo)
            .ToDictionary(g => g.Key, g => (
                Iva: g.Sum(x => x.Iva),
                Ieps: g.Sum(x => x.Ieps),
                Total: g.Sum(x => x.Total)));

        decimal baseTotal = 0m, ivaTotal = 0m, iepsTotal = 0m;
        foreach (var (id, dev) in renglones ?? Enumerable.Empty<(int, decimal)>())
        {
            // Rows are rounded first so proration works on the cent amount; rows rounding to zero
            // add nothing.
            decimal d = R(dev);
            if (d == 0m) continue;

            decimal iva = 0m, ieps = 0m;
            // Articles missing from the purchase, or with a non-positive purchase total, stay
            // untaxed, which also avoids dividing by zero.
            if (ivaPorArticulo.TryGetValue(id, out var li) && li.Total > 0m)
            {
                // Each tax is the row's share of the purchase's tax over total. Example: purchase
                // total 116, IVA 16; a 58.00 return gives IVA 8.00 and base 50.00. Negative
                // purchase taxes are clamped to zero.
                iva = R(d * Math.Max(0m, li.Iva) / li.Total);
                ieps = R(d * Math.Max(0m, li.Ieps) / li.Total);
                // Proration is skipped when rounded taxes would exceed the row amount, so base
                // never goes negative relative to the row; the whole row then counts as base.
                if (Math.Abs(iva + ieps) > Math.Abs(d)) { iva = 0m; ieps = 0m; }
            }

            ivaTotal += iva;
            iepsTotal += ieps;
            // Base is the remainder after rounding, so base + IVA + IEPS equals the rounded row
            // amount exactly and rounding never loses a cent.
            baseTotal += d - iva - ieps;
        }

        return new DesgloseCredito(baseTotal, ivaTotal, iepsTotal);
    }

    /// <summary>
    /// Desglose proporcional de un importe a partir de una compra. Devuelve
    /// null si la compra no suma un total positivo o si los impuestos
    /// resultantes exceden el importe.
    /// </summary>
    public static DesgloseCredito? Proporcional(
        decimal importe, IEnumerable<LineaFiscalCompra> compra)
    {
        var lineas = (compra ?? Enumerable.Empty<LineaFiscalCompra>()).ToList();
        decimal totalCompra = lineas.Sum(x => x.Total);
        // A zero or negative purchase total makes the proportion undefined, so callers get null
        // instead of a split.
        if (totalCompra <= 0m) return null;

        decimal imp = R(importe);
        decimal iva = R(imp * Math.Max(0m, lineas.Sum(x => x.Iva)) / totalCompra);
        decimal ieps = R(imp * Math.Max(0m, lineas.Sum(x => x.Ieps)) / totalCompra);
        // Null here, not a base-only split, lets the caller choose the fallback.
        if (Math.Abs(iva + ieps) > Math.Abs(imp)) return null;
        // Base is derived by subtraction so the three parts add back to the rounded amount.
        return new DesgloseCredito(imp - iva - ieps, iva, ieps);
    }

    /// <summary>
    /// Tolerancia permitida entre el importe y la suma capturada
    /// (subtotal + IVA + IEPS) de una nota de credito, para no rechazar por
    /// un centavo de redondeo del CFDI.
    /// </summary>
    public const decimal ToleranciaNota = 0.01m;

    /// <summary>
    /// Valida la UNION capturada en una nota de credito del proveedor: el
    /// subtotal (antes de impuestos) mas el IVA y el IEPS deben sumar el
    /// importe de la nota. Devuelve el motivo para mostrar, o vacio si
    /// queda bien.
    /// </summary>
    public static string ValidarNota(decimal importe, decimal subtotal, decimal iva, decimal ieps)
    {
        if (importe <= 0m) return "Capture el importe de la nota.";
        if (subtotal < 0m || iva < 0m || ieps < 0m)
            return "El subtotal, el IVA y el IEPS no pueden ser negativos.";
        // A zero subtotal is rejected separately so a note entered only as taxes is not accepted.
        if (subtotal <= 0m)
            return "Capture el subtotal de la nota (su importe SIN impuestos), como viene en su CFDI.";

        decimal suma = R(subtotal + iva + ieps);
        // Both sides are rounded before comparing, so only a one-cent difference passes.
        if (Math.Abs(suma - R(importe)) > ToleranciaNota)
            return $"El subtotal ({F(subtotal)}) más el IVA ({F(iva)}) y el IEPS ({F(ieps)}) suman {F(suma)} y la nota es por {F(importe)}. Capture los tres como vienen en el CFDI de la nota.";

        // El IVA no se puede desproporcionar respecto del subtotal (16%
        // maximo entre lo grabado). Sirve para detectar que marcaron el
        // subtotal como si ya trajera el IVA dentro.
        var tasaMaxIva = R((subtotal + ieps) * 0.16m) + 0.01m;
        // The cap includes one extra cent. Example: subtotal 100 and IEPS 0 give a cap of 16.01.
        if (iva > tasaMaxIva)
            return $"El IVA ({F(iva)}) es mayor que el 16 % de la base ({F(subtotal + ieps)}): revise lo capturado.";

        // An empty string means the capture is valid; callers test for it rather than for null.
        return "";
    }

    /// <summary>
    /// Desglose dado por capturado de una nota de credito: la base es el
    /// importe menos el IVA y el IEPS capturados, que van a sus impuestos.
    /// El importe se respeta completo aunque los impuestos no cuadren o
    /// sean cero, en vez de recalcular el IVA por tasa y forzarlo.
    /// </summary>
    public static DesgloseCredito DeNota(decimal importe, decimal subtotal, decimal iva, decimal ieps)
        => new(R(importe) - R(iva) - R(ieps), R(iva), R(ieps));

    /// <summary>
    /// Invariant culture keeps the messages' number format independent of the machine's locale.
    /// </summary>
    private static string F(decimal v) => v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
}
