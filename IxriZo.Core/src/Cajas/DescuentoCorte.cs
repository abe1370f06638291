/*
 * Estimates the tax-inclusive amount of line discounts for a cash cut and totals it, keeping gifts
 * apart from ordinary discounts. ConImpuestos scales a discount by the ratio of the line total to
 * its net base when that ratio is plausible. Otherwise it uses a fallback factor such as the one
 * FactorDelArticulo builds from VAT and IEPS rates. Sumar applies this to every line.
 */
using System;
using System.Collections.Generic;

namespace IxriZo.Core.Cajas
{
    public readonly record struct RenglonDescuentoCorte(
        int IdVenta,
        decimal Cantidad,
        decimal PrecioUnitario,
        decimal Descuento,
        decimal Total,
        decimal FactorRespaldo,
        bool EsRegalo);

    public static class DescuentoCorte
    {
        private const decimal ProporcionMinima = 0.5m;
        private const decimal ProporcionMaxima = 3m;

        public static decimal ConImpuestos(
            decimal cantidad,
            decimal precioUnitario,
            decimal descuento,
            decimal total,
            decimal factorRespaldo)
        {
            if (descuento <= 0m) return 0m;

            // Example: 2 units at 100.00 with a 20.00 discount leave a base of 180.00. A total of
            // 208.80 gives a ratio of 1.16, so the discount becomes 23.20.
            if (Proporcion(cantidad, precioUnitario, descuento, total) is { } p)
                return Redondear(descuento * p);

            // A ratio outside 0.5 to 3, or a base at or below 0.005, falls back to the caller's
            // factor. A non-positive factor returns the discount unchanged.
            var factor = factorRespaldo > 0m ? factorRespaldo : 1m;
            return Redondear(descuento * factor);
        }

        public static bool RequiereFactor(decimal cantidad, decimal precioUnitario, decimal descuento, decimal total)
            => descuento > 0m && Proporcion(cantidad, precioUnitario, descuento, total) is null;

        private static decimal? Proporcion(decimal cantidad, decimal precioUnitario, decimal descuento, decimal total)
        {
            var baseNeta = cantidad * precioUnitario - descuento;
            if (baseNeta <= 0.005m || total <= 0m) return null;
            var p = total / baseNeta;
            return p is >= 0.5m and <= 3m ? p : null;
        }

        public static decimal FactorDelArticulo(
            bool? precioIncluyeImpuesto,
            decimal? tasaIva,
            bool iepsEsCuota,
            decimal iepsTasaOCuota)
        {
            // Both true and null count as tax already included, giving a factor of 1.
            if (precioIncluyeImpuesto != false) return 1m;

            var iva  = Fraccion(tasaIva ?? 0m);
            // An IEPS quota is a fixed amount rather than a rate, so it adds nothing to the
            // factor.
            var ieps = iepsEsCuota ? 0m : Fraccion(iepsTasaOCuota);
            return (1m + ieps) * (1m + iva);
        }

        public static (int ventas, decimal descuento, decimal regalos) Sumar(
            IEnumerable<RenglonDescuentoCorte> renglones)
        {
            if (renglones == null) throw new ArgumentNullException(nameof(renglones));

            var ventas = new HashSet<int>();
            decimal descuento = 0m, regalos = 0m;
            foreach (var r in renglones)
            {
                var pieza = ConImpuestos(r.Cantidad, r.PrecioUnitario, r.Descuento, r.Total, r.FactorRespaldo);
                // A line whose adjusted discount is not positive neither counts its sale nor adds
                // to either sum. Each sale is counted once however many lines it has.
                if (pieza <= 0m) continue;
                ventas.Add(r.IdVenta);
                if (r.EsRegalo) regalos += pieza; else descuento += pieza;
            }
            return (ventas.Count, descuento, regalos);
        }

        private static decimal Fraccion(decimal tasa)
        {
            if (tasa < 0m) return 0m;
            // Rates up to 1 are read as fractions and larger ones as percentages, so 16 and 0.16
            // both give 0.16. With an 8 percent IEPS the factor becomes 1.08 × 1.16 = 1.2528.
            if (tasa <= 1m) return tasa;
            return tasa / 100m;
        }

        private static decimal Redondear(decimal valor)
            => Math.Round(valor, 2, MidpointRounding.AwayFromZero);
    }
}
