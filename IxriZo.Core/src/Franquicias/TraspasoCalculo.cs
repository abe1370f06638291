using System;
using System.Collections.Generic;
using System.Linq;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Core.Franquicias;

/// <summary>
/// Aritmética del traspaso de mercancía a franquicia, compartida por quien lo guarda
/// y por quien lo reimprime.
///
/// <para>
/// Pura: sin conexiones ni estado. Lo que va adentro es la cuenta y la clasificación;
/// la política de convenios ya está en <see cref="TraspasoPoliza"/>.
/// </para>
/// </summary>
public static class TraspasoCalculo
{
    public const string FABRICA = "FABRICA";
    public const string TIENDA_PROPIA = "TIENDA_PROPIA";
    public const string FRANQUICIA = "FRANQUICIA";

    public const string MODO_FIRME = "FIRME";
    public const string MODO_CONSIGNACION = "CONSIGNACION";

    /// <summary>
    /// El precio al que la tienda factura el traspaso, antes de IVA: el costo real más
    /// el margen, en porcentaje o en importe, nunca negativo y redondeado a cuatro
    /// decimales.
    /// </summary>
    public static decimal PrecioTransferencia(decimal costoReal, decimal margen, bool esPorcentaje) =>
        Math.Round(Math.Max(0m, esPorcentaje ? costoReal * (1m + (margen / 100m)) : costoReal + margen), 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Cómo se clasifica el traspaso según a quién se le traspasa: a una franquicia en
    /// consignación es venta a consignación, a una franquicia en otro modo es venta
    /// firme, y a cualquier otro destino es traspaso interno.
    /// </summary>
    public static TraspasoPoliza.TipoTraspaso DeterminarTipo(string tipoAlmacenDestino, string modoVenta)
    {
        // Comparison ignores case, so "franquicia" also counts as a franchise; a null destination
        // is simply not equal and becomes an internal transfer.
        if (!string.Equals(tipoAlmacenDestino, FRANQUICIA, StringComparison.OrdinalIgnoreCase))
        {
            return TraspasoPoliza.TipoTraspaso.TraspasoInterno;
        }
        // Any mode other than consignment, including null or an unknown value, is treated as a
        // firm sale.
        return string.Equals(modoVenta, MODO_CONSIGNACION, StringComparison.OrdinalIgnoreCase)
            ? TraspasoPoliza.TipoTraspaso.VentaConsignacion
            : TraspasoPoliza.TipoTraspaso.VentaFirme;
    }

    /// <summary>
    /// Un renglón ya resuelto del traspaso: lo que costó la mercancía y a cuánto se le
    /// pasó a la franquicia. El IVA y el total se derivan, así los dos consumidores —
    /// el PDF y la póliza— no pueden redondearlos distinto.
    /// </summary>
    public sealed record LineaTraspaso(decimal Cantidad, decimal CostoRealUnit, decimal PrecioTransfUnit, decimal TasaIva)
    {
        /// <summary>Lo que la <b>matriz</b> conoce del costo.</summary>
        public decimal CostoReal => Math.Round(Cantidad * CostoRealUnit, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Valor de cesión: lo que le cuesta la mercancía <b>a la franquicia</b>, base
        /// del IVA del renglón.
        /// </summary>
        public decimal Subtotal => Math.Round(Cantidad * PrecioTransfUnit, 2, MidpointRounding.AwayFromZero);
        /// <summary>
        /// VAT is taken on the already rounded subtotal, not on quantity times price: 3 × 33.335
        /// gives a subtotal of 100.01 and, at 0.16, VAT of 16.00.
        /// </summary>
        public decimal Iva => Math.Round(Subtotal * TasaIva, 2, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Both addends already have two decimals, so this rounding only fixes the scale.
        /// </summary>
        public decimal Total => Math.Round(Subtotal + Iva, 2, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Profit can be negative when the transfer price is below cost; it is not clamped.
        /// </summary>
        public decimal Utilidad => Math.Round(Subtotal - CostoReal, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// El desglose por tasa, mayor primero, en el importe redondeado a dos: no se le
    /// pasa a la póliza el decimal crudo que el PDF imprime redondeado.
    /// </summary>
    public static IReadOnlyList<TraspasoPoliza.IvaTasa> IvaPorTasa(IEnumerable<LineaTraspaso> lineas)
    {
        // Only lines with a positive rate are grouped; rates are normalized to four decimals so
        // 0.16 and 0.1600 fall in the same group. The group sum adds each line's already rounded
        // VAT, matching Totales, not VAT recomputed on the summed base.
        var iva = lineas.Where(l => l.TasaIva > 0m)
            .GroupBy(l => Math.Round(l.TasaIva, 4))
            .Select(g => new TraspasoPoliza.IvaTasa(g.Key, Math.Round(g.Sum(l => l.Iva), 2, MidpointRounding.AwayFromZero)))
            .Where(t => t.Importe != 0m)
            .OrderByDescending(t => t.Tasa);
        // Rates whose VAT nets to zero are dropped, so an empty list means no VAT to post.
        return iva.ToList();
    }

    /// <summary>
    /// Las clases de IVA de los renglones, sumadas sobre su subtotal: las <b>mismas</b>
    /// líneas de las que sale el IVA, para que no diverjan. Por eso la exención se
    /// evalúa por renglón.
    /// </summary>
    public static IReadOnlyList<BaseClaseIva> ClasesIva(IEnumerable<(LineaTraspaso Linea, bool Exento)>? lineas) =>
        ClasificacionIvaVenta.Sumar(
            (lineas ?? Enumerable.Empty<(LineaTraspaso, bool)>()).Select(x => new BaseClaseIva(
                ClasificacionIvaVenta.DeRenglon(x.Linea.Iva, x.Exento, x.Linea.TasaIva),
                x.Linea.Subtotal)));

    public sealed record TotalesTraspaso(decimal CostoReal, decimal Subtotal, decimal Iva, decimal Total, decimal Utilidad);

    public static TotalesTraspaso Totales(IEnumerable<LineaTraspaso> lineas)
    {
        // Each total is the sum of the per-line rounded amounts, not a recomputation over the
        // summed base; that way the totals equal the sum of the printed lines.
        decimal costo = 0m, subtotal = 0m, iva = 0m, total = 0m, utilidad = 0m;
        foreach (var l in lineas)
        {
            costo += l.CostoReal;
            subtotal += l.Subtotal;
            iva += l.Iva;
            total += l.Total;
            utilidad += l.Utilidad;
        }
        // Final rounding only normalizes the scale, since every addend already has two decimals;
        // an empty sequence gives all zeros.
        return new TotalesTraspaso(
            Math.Round(costo, 2, MidpointRounding.AwayFromZero),
            Math.Round(subtotal, 2, MidpointRounding.AwayFromZero),
            Math.Round(iva, 2, MidpointRounding.AwayFromZero),
            Math.Round(total, 2, MidpointRounding.AwayFromZero),
            Math.Round(utilidad, 2, MidpointRounding.AwayFromZero));
    }
}
