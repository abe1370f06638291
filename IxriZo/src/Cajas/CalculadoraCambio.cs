using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Reparto de un cobro entre las formas de pago capturadas, con el cambio en el efectivo.
    /// </summary>
    /// <remarks>
    /// El cambio se devuelve únicamente en efectivo y solo hasta donde cubra el efectivo; el resto de
    /// la diferencia se recorta de los pagos no sustituibles (tarjeta, transferencia, cheque), del
    /// último al primero. Lo pagado a crédito se netea del total a cobrar.
    /// </remarks>
    public static class CalculadoraCambio
    {
        /// <param name="EsCredito">
        /// Crédito de la tienda: no se registra como pago de caja. Por eso se netea del total a
        /// cobrar y no recibe cambio.
        /// </param>
        public readonly record struct LineaPago(int IdFormaPago, decimal Monto, bool EsCredito, bool EsEfectivo);

        public sealed class Reparto
        {
            public List<(int idFormaPago, decimal monto)> Lineas { get; init; } = new();

            /// <summary>Cambio real en efectivo.</summary>
            public decimal CambioEnEfectivo { get; init; }

            /// <summary>
            /// Dinero recibido de más en pagos no sustituibles, que el cambio en efectivo no absorbe.
            /// No es cambio: se recorta de lo registrado en esos pagos.
            /// </summary>
            public decimal ExcedenteNoEfectivo { get; init; }

            /// <summary>Lo que se restó a cada pago no sustituible para llegar al total a cobrar.</summary>
            public IReadOnlyList<RecortePago> RecortesNoEfectivo { get; init; } = Array.Empty<RecortePago>();
        }

        public readonly record struct RecortePago(int IdFormaPago, decimal Capturado, decimal Registrado)
        {
            public decimal Recortado => Capturado - Registrado;
        }

        public static List<(int idFormaPago, decimal monto)> RepartirConCambio(
            IEnumerable<LineaPago> pagos, decimal totalVenta)
            => Planear(pagos, totalVenta).Lineas;

        /// <summary>
        /// Reparto completo, con el cambio y lo que se recortó a cada pago no sustituible.
        /// </summary>
        public static Reparto Planear(IEnumerable<LineaPago> pagos, decimal totalVenta)
        {
            // A null list of payments is treated as empty: nothing is recorded and there is no
            // change.
            var lista = (pagos ?? Enumerable.Empty<LineaPago>()).ToList();
            var (registrado, cambioEnEfectivo, excedenteNoEfectivo, recortes) = Netear(lista, totalVenta);

            var lineas = new List<(int idFormaPago, decimal monto)>();
            for (int k = 0; k < lista.Count; k++)
            {
                // Lines recorded as zero (credit, negative amounts, or fully absorbed by change)
                // are left out. Repeated payment methods are not grouped here, so the same id can
                // appear more than once.
                if (registrado[k] > 0m)
                    lineas.Add((lista[k].IdFormaPago, registrado[k]));
            }

            return new Reparto
            {
                Lineas = lineas,
                CambioEnEfectivo = cambioEnEfectivo,
                ExcedenteNoEfectivo = excedenteNoEfectivo,
                RecortesNoEfectivo = recortes
            };
        }

        /// <summary>
        /// Reparto pago por pago: devuelve lo registrado de cada pago, en el orden de captura, sin
        /// agrupar los pagos de la misma forma, y el cambio en efectivo.
        /// </summary>
        public static (decimal[] registrado, decimal cambioEfectivo) PlanearPorLinea(
            IReadOnlyList<LineaPago> pagos, decimal totalVenta)
        {
            var (registrado, cambioEfectivo, _, _) = Netear((pagos ?? Array.Empty<LineaPago>()).ToList(), totalVenta);
            return (registrado, cambioEfectivo);
        }

        /// <summary>
        /// El neteo compartido por <see cref="Planear"/> y <see cref="PlanearPorLinea"/>.
        /// </summary>
        private static (decimal[] registrado, decimal cambioEfectivo, decimal excedenteNoEfectivo, List<RecortePago> recortes) Netear(
            List<LineaPago> lista, decimal totalVenta)
        {
            // Lo que ya está cubierto por crédito no se vuelve a cobrar.
            decimal cubiertoPorCredito = lista.Where(p => p.EsCredito).Sum(p => Math.Max(0m, p.Monto));
            // Example: a sale of 100 with 30 on credit leaves 70 to collect; if credit exceeds the
            // total, nothing is left to collect, never a negative amount.
            decimal aCobrar = Math.Max(0m, totalVenta - cubiertoPorCredito);

            decimal totalCapturado = lista.Where(p => !p.EsCredito).Sum(p => Math.Max(0m, p.Monto));
            // Negative amounts count as 0, both in what was captured and in what is recorded.
            decimal cambio = Math.Max(0m, totalCapturado - aCobrar);

            var registrado = new decimal[lista.Count];
            for (int k = 0; k < lista.Count; k++)
                registrado[k] = !lista[k].EsCredito && lista[k].Monto > 0m ? lista[k].Monto : 0m;

            // El cambio sale primero del efectivo, en el orden de captura.
            decimal cambioEfectivo = 0m;
            // Example: total 70, cash 50, card 40 → change of 20, taken from the cash; 30 cash and
            // 40 card are recorded, and 20 is handed back.
            for (int k = 0; k < lista.Count && cambio > 0m; k++)
            {
                if (registrado[k] <= 0m || !lista[k].EsEfectivo) continue;
                decimal recorte = Math.Min(registrado[k], cambio);
                registrado[k] -= recorte;
                cambio -= recorte;
                cambioEfectivo += recorte;
            }

            // Lo que el efectivo no absorbe se recorta de los no sustituibles, del último al primero.
            var recortes = new List<RecortePago>();
            decimal excedenteNoEfectivo = 0m;
            // Example: total 70, cash 10, card 80 → 10 comes from the cash and the remaining 10 is
            // cut from the card, which is recorded as 70; that 10 is reported as excess, not as
            // change.
            for (int k = lista.Count - 1; k >= 0 && cambio > 0m; k--)
            {
                if (registrado[k] <= 0m || lista[k].EsEfectivo) continue;
                decimal recorte = Math.Min(registrado[k], cambio);
                decimal antes = registrado[k];
                registrado[k] -= recorte;
                cambio -= recorte;
                excedenteNoEfectivo += recorte;
                recortes.Add(new RecortePago(lista[k].IdFormaPago, antes, registrado[k]));
            }
            // The trims are gathered from last to first; they are reversed so the list follows the
            // capture order.
            recortes.Reverse();

            return (registrado, cambioEfectivo, excedenteNoEfectivo, recortes);
        }
    }
}
