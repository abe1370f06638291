using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Contabilidad
{
    /// <summary>Un renglón del descuento pactado: la parte de una venta de la factura.</summary>
    public readonly record struct RenglonDescuentoPactado(int IdVenta, decimal TasaIva, decimal Base, decimal Iva,
        decimal Reducido, bool AbonoActivo);

    /// <summary>El descuento pactado de una factura, con sus renglones por venta.</summary>
    public sealed record DescuentoPactadoContable(int IdFactura, string Folio, DateTime Fecha, int? IdTienda,
        string FoliosVenta, IReadOnlyList<RenglonDescuentoPactado> Renglones);

    /// <summary>
    /// El descuento comercial PACTADO en una factura. Nace en Clientes (la
    /// deuda del cliente baja).
    ///
    /// Este plan calcula una PÓLIZA DE INGRESOS desde un
    /// <see cref="DescuentoPactadoContable"/>. NO toca la base de datos.
    /// Solo cuentan los renglones cuyo abono sigue activo.
    /// </summary>
    public static class PolizaDescuentoPactadoPlan
    {
        /// <summary>Concepto fijo: así se ve en la lista de pólizas.</summary>
        public const string Concepto = "Descuentos pactados en factura";
        /// <summary>
        /// Reason returned when no active-credit row leaves a positive amount; the entry is skipped
        /// rather than failed.
        /// </summary>
        public const string MotivoSinAbono =
            "El descuento de la factura ya no tiene abono vivo en la cuenta del cliente (su venta se canceló): no lleva póliza.";

        /// <summary>
        /// El folio de la póliza en la contabilidad: DSC- + serie + folio.
        /// </summary>
        public static string Folio(string serie, string folio)
        {
            // Null serie or folio counts as empty and both are trimmed, so serie "A " and folio
            // "12" give "DSC-A12".
            return "DSC-" + (serie ?? "").Trim() + (folio ?? "").Trim();
        }

        /// <summary>
        /// Every total goes through this two-decimal rounding with midpoints away from zero, so
        /// 0.005 becomes 0.01 and -0.005 becomes -0.01.
        /// </summary>
        private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Returns an empty list of entries with a reason when nothing can be posted; the reason is
        /// null only if the reversal it delegates to sets none.
        /// </summary>
        public static (IReadOnlyList<PartidaIngreso> Partidas, string Motivo) Construir(DescuentoPactadoContable d,
            CuentasIngresos cuentas)
        {
            var vacio = Array.Empty<PartidaIngreso>();
            if (d == null) return (vacio, "No se recibió el descuento.");
            if (cuentas == null) return (vacio, "No se recibió el catálogo de cuentas.");
            if (string.IsNullOrWhiteSpace(cuentas.Ventas))
                return (vacio, "Falta capturar la cuenta de Descuentos sobre ventas (rol DESCUENTOS_VENTAS): el descuento no se asienta.");

            // Rows whose credit is no longer active are dropped before any check, so a negative
            // cancelled row does not block the entry.
            var reneng = (d.Renglones ?? Array.Empty<RenglonDescuentoPactado>()).Where(x => x.AbonoActivo).ToList();
            if (reneng.Any(x => x.Base < 0 || x.Iva < 0))
                return (vacio, "El descuento de la factura " + d.Folio + " trae un renglón negativo: revise su registro antes de asentarlo.");

            // Lo que se le abonó al cliente: base + IVA de los renglones vigentes.
            decimal importe = R(reneng.Sum(x => x.Base + x.Iva));
            // Zero also lands here, so a discount whose rows were all cancelled gives no entry
            // instead of an all-zero one.
            if (importe <= 0) return (vacio, MotivoSinAbono);

            // El IVA del descuento POR TASA: nunca uno mixto.
            var ivaPorTasa = reneng.Where(x => x.Iva != 0).GroupBy(x => x.TasaIva)
                .ToDictionary(g => g.Key, g => R(g.Sum(x => x.Iva)));

            // La parte REDUCIDA de cada renglón. El tope a lo facturado es
            // defensivo.
            decimal reducido = R(reneng.Sum(x => Math.Max(0m, Math.Min(x.Reducido, x.Base + x.Iva))));

            // The cash side is a single Clientes line for the whole amount, matching the
            // customer's lower balance; the second rate map is passed empty.
            return PolizaDevolucionVentaPlan.ReversaDeIngreso(d.IdFactura, d.Folio, d.Fecha, d.IdTienda, null,
                importe, ivaPorTasa, new Dictionary<decimal, decimal>(),
                new[] { new Cobro(DestinoCobro.Clientes, importe, "Abono a su cuenta") }, reducido, cuentas,
                ("Descuentos pactados en factura " + d.Folio).Trim());
        }

        /// <summary>Importe de la póliza (el de sus partidas): lo que se muestra en la lista.</summary>
        public static decimal Importe(DescuentoPactadoContable d)
        {
            // Same filter and rounding as the entry amount in Construir, so the list total agrees
            // with the posted lines.
            return R((d?.Renglones ?? Array.Empty<RenglonDescuentoPactado>()).Where(x => x.AbonoActivo).Sum(x => x.Base + x.Iva));
        }

        /// <summary>
        /// Invariant culture keeps the separators fixed, so 1234.5 shows as "1,234.50" whatever the
        /// machine's locale.
        /// </summary>
        public static string F(decimal v)
            => v.ToString("N2", CultureInfo.InvariantCulture);
    }
}
