using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Cobranza
{
    /// <summary>
    /// Works out which catalog payment method a complement payment's money came in by. Null means
    /// the method is unknown, and no default method is ever substituted.
    /// </summary>
    public static class ComplementoFormaPago
    {
        public const string ClavePorDefinir = "99";

        /// <summary>
        /// La forma con la que entró el dinero de UN pago concreto del complemento:
        ///   * la forma que la caja guardó con el pago, si es válida;
        ///   * y, si no, la del catálogo actual cuya clave SAT es la del pago.
        /// La primera gana porque es la forma con la que de verdad entró el dinero;
        /// la del SAT, porque es lo que el CFDI declaró, y hay ventas (las del import
        /// inicial) que aunque ya están en caja quedaron sin la forma guardada.
        /// </summary>
        public static int? DePago(PagoDelComplemento pago, Func<int, bool> formaValida,
                                  IReadOnlyDictionary<string, int> mapaSat)
        {
            // The method stored by the cash register is used only if it is positive and the
            // caller's validator accepts it. Otherwise the SAT key decides.
            if (pago.IdFormaCatalogo > 0 && formaValida(pago.IdFormaCatalogo))
            {
                return pago.IdFormaCatalogo;
            }

            var clave = (pago.ClaveSat ?? "").Trim();
            if (clave.Length == 0 || clave == ClavePorDefinir)
            {
                // "Por definir" es declarar que NO se sabe en qué forma entró:
                // no hay nada que adivinar, y caer a Efectivo sería mentir.
                return null;
            }
            // A key missing from the map, or mapped to a non-positive id, gives null.
            return mapaSat.TryGetValue(clave, out var idForma) && idForma > 0 ? idForma : null;
        }

        /// <summary>
        /// La forma de un vale de monedero: la del pago, siempre que sea una
        /// forma de monedero. Si no lo es, no hay forma que prestar.
        /// </summary>
        public static int? FormaDeVale(PagoDelComplemento pago, Func<int, bool> formaValida,
                                       IReadOnlyDictionary<string, int> mapaSat, Func<int, bool> esMonedero)
        {
            // Returns a method only when the resolved method is a wallet method. If the payment
            // resolves to anything else, the voucher gets no method.
            var forma = DePago(pago, formaValida, mapaSat);
            return forma is int f && esMonedero(f) ? f : null;
        }

        /// <summary>
        /// De qué forma entró el dinero de un ABONO.
        ///
        /// Un complemento puede traer VARIOS pagos. Cuando trae más de uno, se
        /// desempata por la FECHA del abono: si exactamente un pago la comparte,
        /// ése decide. Si no, solo se atribuye una forma cuando todos los pagos
        /// dicen la misma; con formas distintas o desconocidas → null: el abono
        /// queda sin forma y el corte lo deja a la vista, que es de donde se cura
        /// a mano.
        /// </summary>
        public static int? DeAbono(IReadOnlyList<PagoDelComplemento> pagos, DateTime? fechaAbono,
                                   Func<int, bool> formaValida, IReadOnlyDictionary<string, int> mapaSat)
        {
            if (pagos == null || pagos.Count == 0)
            {
                return null;
            }
            // With a single payment the date is not consulted at all.
            if (pagos.Count == 1)
            {
                return DePago(pagos[0], formaValida, mapaSat);
            }

            if (fechaAbono.HasValue)
            {
                var dia = fechaAbono.Value;
                // The abono date must equal the payment's full DateTime exactly, including the
                // time of day. Payments with no date never match.
                var mismoDia = pagos.Where(p => p.Fecha is DateTime f && f == dia).ToList();
                if (mismoDia.Count == 1)
                {
                    return DePago(mismoDia[0], formaValida, mapaSat);
                }
            }

            // Si aun así vienen varios, solo se atribuyen a una forma cuando todos
            // dicen la misma.
            var formas = pagos.Select(p => DePago(p, formaValida, mapaSat)).ToList();
            if (formas.Any(f => f == null))
            {
                return null;
            }
            // Example: methods {3, 3} give 3, while {3, 5} give null.
            return formas.Distinct().Count() == 1 ? formas[0] : null;
        }

        public readonly record struct PagoDelComplemento(
            DateTime? Fecha,
            int IdFormaCatalogo,
            string? ClaveSat);
    }
}
