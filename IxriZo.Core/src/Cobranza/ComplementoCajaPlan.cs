/*
 * Splits a batch of received payments into register movements and skipped payments, each skipped
 * one with its reason. Planear runs each payment through a fixed chain of checks, and the first
 * check that fails records an Omitido and moves on. Payments that pass every check become a
 * Movimiento, with the amount converted to pesos by ImporteEnPesos. Plan holds both lists and sums
 * the movements, and DescribirMotivo turns a skipped entry into text for the user.
 */
using System;
using System.Collections.Generic;

namespace IxriZo.Core.Cobranza
{
    public static class ComplementoCajaPlan
    {
        /// <summary>
        /// Compared against the trimmed FormaSat with an ordinal match, so a padded value such as "
        /// 99 " is still treated as undefined.
        /// </summary>
        private const string ClaveSatPorDefinir = "99";

        /// <summary>
        /// The window runs from midnight of the operating day up to, but not including, the next
        /// midnight, so a day passed with a time of 15:30 still covers the whole day.
        /// </summary>
        public static Plan Planear(IReadOnlyList<PagoRecibido> pagos, DateTime diaOperacion)
            => Planear(pagos, diaOperacion.Date, diaOperacion.Date.AddDays(1));

        /// <summary>
        /// A null list gives an empty plan, and null entries are dropped without being recorded as
        /// skipped.
        /// </summary>
        public static Plan Planear(IReadOnlyList<PagoRecibido> pagos, DateTime desde, DateTime hasta)
        {
            var movimientos = new List<Movimiento>();
            var omitidos = new List<Omitido>();

            if (pagos == null)
            {
                return new Plan(movimientos, omitidos);
            }

            foreach (var p in pagos)
            {
                if (p == null)
                {
                    continue;
                }

                // The checks run in a fixed order and only the first failing reason is kept; a
                // payment already in the register is reported as YaRegistrado even if it is also
                // zero or from another day.
                if (p.YaEnCaja)
                {
                    omitidos.Add(new Omitido(p, Motivo.YaRegistrado));
                    continue;
                }
                if (p.Monto <= 0)
                {
                    omitidos.Add(new Omitido(p, Motivo.ImporteNoPositivo));
                    continue;
                }
                // The range is half-open: a payment dated exactly at hasta falls outside it.
                if (p.Fecha < desde || p.Fecha >= hasta)
                {
                    omitidos.Add(new Omitido(p, Motivo.OtroDia));
                    continue;
                }
                // FormaSat is never null here because the constructor turns null into an empty
                // string.
                if (string.Equals(p.FormaSat.Trim(), ClaveSatPorDefinir, StringComparison.Ordinal))
                {
                    omitidos.Add(new Omitido(p, Motivo.FormaPorDefinir));
                    continue;
                }
                if (p.IdFormaPago <= 0)
                {
                    omitidos.Add(new Omitido(p, Motivo.SinFormaEnCatalogo));
                    continue;
                }

                // A second positive check is needed after conversion because rounding can reach
                // zero; for example, 0.004 MXN passes the check above but rounds to 0.00.
                var importe = ImporteEnPesos(p, out var tipoCambioValido);
                if (!tipoCambioValido)
                {
                    omitidos.Add(new Omitido(p, Motivo.TipoCambioInvalido));
                    continue;
                }
                if (importe <= 0)
                {
                    omitidos.Add(new Omitido(p, Motivo.ImporteNoPositivo));
                    continue;
                }

                // The movement keeps FormaSat exactly as received, without trimming.
                movimientos.Add(new Movimiento(p.IdPago, p.IdFormaPago, importe, p.FormaSat));
            }

            return new Plan(movimientos, omitidos);
        }

        /// <summary>El importe a sumar a la forma, en pesos.</summary>
        private static decimal ImporteEnPesos(PagoRecibido p, out bool tipoCambioValido)
        {
            tipoCambioValido = true;
            // Moneda is already upper case, and blank becomes MXN in the constructor. For pesos
            // TipoCambio is ignored and the amount is only rounded to cents.
            if (string.Equals(p.Moneda, "MXN", StringComparison.OrdinalIgnoreCase))
            {
                return decimal.Round(p.Monto, 2, MidpointRounding.AwayFromZero);
            }
            // A zero or negative rate clears the flag, and the 0 returned with it is discarded by
            // the caller.
            if (p.TipoCambio <= 0)
            {
                tipoCambioValido = false;
                return 0m;
            }
            // Rounding is half away from zero to cents; for example, 12.34 at a rate of 17.055
            // gives 210.4587, which becomes 210.46.
            return decimal.Round(p.Monto * p.TipoCambio, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// A null entry gives an empty string, and the default branch covers Motivo values outside
        /// the declared names.
        /// </summary>
        public static string DescribirMotivo(Omitido om)
        {
            if (om == null)
            {
                return string.Empty;
            }
            switch (om.Motivo)
            {
                case Motivo.OtroDia:
                    // The date is formatted with the current culture's separators in the
                    // dd/MM/yyyy HH:mm pattern.
                    return $"el pago es del {om.Pago.Fecha:dd/MM/yyyy HH:mm} y no pertenece al turno de caja abierto";
                case Motivo.SinFormaEnCatalogo:
                    return $"la forma de pago del SAT '{om.Pago.FormaSat}' no está dada de alta en el catálogo de formas de pago";
                case Motivo.ImporteNoPositivo:
                    return "el importe del pago no es mayor a cero";
                case Motivo.YaRegistrado:
                    return "ese pago ya se había registrado en la caja";
                case Motivo.TipoCambioInvalido:
                    return $"el pago viene en {om.Pago.Moneda} y no trae un tipo de cambio utilizable";
                case Motivo.FormaPorDefinir:
                    return "el complemento declara la forma de pago 99 (Por definir), así que no dice en qué forma entró el dinero";
                default:
                    return "no se pudo registrar";
            }
        }

        /// <summary>
        /// Immutable input to Planear; the constructor normalizes text fields so the later
        /// comparisons need no null checks.
        /// </summary>
        public sealed class PagoRecibido
        {
            public PagoRecibido(int idPago, DateTime fecha, string formaSat, int idFormaPago, decimal monto,
                                string moneda, decimal tipoCambio, bool yaEnCaja)
            {
                IdPago = idPago;
                Fecha = fecha;
                FormaSat = formaSat ?? string.Empty;
                IdFormaPago = idFormaPago;
                Monto = monto;
                // A null or blank currency becomes MXN, and any other value is trimmed and
                // upper-cased with invariant rules.
                Moneda = string.IsNullOrWhiteSpace(moneda) ? "MXN" : moneda.Trim().ToUpperInvariant();
                TipoCambio = tipoCambio;
                YaEnCaja = yaEnCaja;
            }

            public int IdPago { get; }
            public DateTime Fecha { get; }
            public string FormaSat { get; }
            public int IdFormaPago { get; }
            public decimal Monto { get; }
            public string Moneda { get; }
            public decimal TipoCambio { get; }
            public bool YaEnCaja { get; }
        }

        public sealed class Movimiento
        {
            public Movimiento(int idPago, int idFormaPago, decimal importe, string formaSat)
            {
                IdPago = idPago;
                IdFormaPago = idFormaPago;
                Importe = importe;
                FormaSat = formaSat;
            }

            public int IdPago { get; }
            public int IdFormaPago { get; }
            public decimal Importe { get; }
            public string FormaSat { get; }
        }

        public sealed class Omitido
        {
            public Omitido(PagoRecibido pago, Motivo motivo)
            {
                Pago = pago;
                Motivo = motivo;
            }

            public PagoRecibido Pago { get; }
            public Motivo Motivo { get; }
        }

        public enum Motivo
        {
            OtroDia,
            SinFormaEnCatalogo,
            ImporteNoPositivo,
            YaRegistrado,
            TipoCambioInvalido,
            FormaPorDefinir
        }

        /// <summary>
        /// Stores the lists it is given as they are, without copying them.
        /// </summary>
        public sealed class Plan
        {
            public Plan(IReadOnlyList<Movimiento> movimientos, IReadOnlyList<Omitido> omitidos)
            {
                Movimientos = movimientos;
                Omitidos = omitidos;
            }

            public IReadOnlyList<Movimiento> Movimientos { get; }
            public IReadOnlyList<Omitido> Omitidos { get; }

            /// <summary>
            /// Recomputed on every read from the movements only, so skipped payments never add to
            /// the total and an empty plan gives 0.
            /// </summary>
            public decimal TotalACaja
            {
                get
                {
                    decimal total = 0;
                    foreach (var m in Movimientos)
                    {
                        total += m.Importe;
                    }
                    return total;
                }
            }
        }
    }
}
