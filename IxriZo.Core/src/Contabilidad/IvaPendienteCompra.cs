using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Contabilidad;

/// <summary>Un movimiento de la cuenta de una compra que <see cref="IvaPendienteCompra.Recorrer"/> recorre:
/// un pago o un cargo.</summary>
/// <param name="Fecha">Fecha contable del movimiento.</param>
/// <param name="Orden">Desempata movimientos de la misma fecha en el orden en que ocurrieron.</param>
/// <param name="Id">Último desempate: rompe los empates de fecha y orden.</param>
/// <param name="Pagado">Pago aplicado a la compra.</param>
/// <param name="Credito">Cargo completo a la compra —no el débito del IVA— en pesos.</param>
/// <param name="CreditoIva">Débito de IVA del cargo.</param>
public readonly record struct EventoIvaCompra(
    DateTime Fecha, int Orden, long Id, decimal Pagado, decimal Credito, decimal CreditoIva)
{
    /// <summary>Es un pago, no un cargo: no lleva débito de IVA.</summary>
    public bool EsPago => Credito == 0 && CreditoIva == 0;
}

/// <summary>Lo que un movimiento hace al IVA de la compra.</summary>
/// <param name="Id">El movimiento que produce este efecto.</param>
/// <param name="Reclasifica">Reclasificación de IVA pendiente de pago a acreditable que produce un pago.
/// Positiva cuando el pago acredita más, negativa si el pago es negativo.</param>
/// <param name="DelPendiente">Débito de IVA que sale del pendiente de pago —puede ser negativo.</param>
/// <param name="DelAcreditable">Débito de IVA que sale directo del acreditable.</param>
public readonly record struct EfectoIvaCompra(
    long Id, decimal Reclasifica, decimal DelPendiente, decimal DelAcreditable);

/// <summary>
/// La cuenta de IVA de la compra mientras se le recorre la historia de movimientos.
/// <see cref="Recorrer"/> va acreditando el IVA pendiente de la compra en proporción a lo pagado y achica
/// su débito de IVA en cada cargo, y <see cref="Acreditado"/> es el parcial que ese recorrido usa en cada
/// punto.
/// </summary>
public static class IvaPendienteCompra
{
    /// <summary>
    /// Rounds to cents with halves away from zero, so 0.125 becomes 0.13 and -0.125 becomes -0.13.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// La parte del IVA proporcional a lo pagado sobre el total, limitada entre cero y uno y redondeada a
    /// centavos. Con total no positivo, todo el IVA si hay algo pagado y nada si no.
    /// </summary>
    public static decimal Acreditado(decimal iva, decimal total, decimal pagado)
    {
        // Division only happens when total is positive. Overpayment caps at the full VAT and a
        // negative running payment gives zero, e.g. iva 16, total 116, pagado 58 gives 8.00.
        decimal fraccion = total > 0 ? Math.Min(1, Math.Max(0, pagado / total))
                                    : (pagado > 0 ? 1 : 0);
        return R(iva * fraccion);
    }

    /// <summary>
    /// Recorre los eventos en orden de fecha, orden e id y devuelve, fila por fila: la reclasificación, el
    /// débito de IVA pendiente y el acreditable de cada uno.
    ///
    /// Un pago reclasifica la diferencia del acreditado antes y después de sumarlo; no lleva débito.
    /// Sin IVA pendiente positivo, los pagos no reclasifican nada y el débito de cada cargo va entero al
    /// acreditable. Con IVA pendiente, un cargo reduce el pendiente y el total, y su débito se reparte
    /// entre el pendiente —lo que baja la parte aún no acreditada— y el acreditable, el resto.
    /// </summary>
    public static IReadOnlyList<EfectoIvaCompra> Recorrer(
        decimal ivaPendiente, decimal total, IEnumerable<EventoIvaCompra> eventos)
    {
        var resultado = new List<EfectoIvaCompra>();
        // Decided once from the opening amount; a later charge that drives the pending VAT to zero
        // or below does not switch the walk to the no-pending branch.
        bool existe = ivaPendiente > 0;
        decimal pendiente = ivaPendiente, t = total, pag = 0;

        // Sorting by date, then order, then id makes the result independent of input order; a null
        // sequence yields an empty list.
        foreach (var m in (eventos ?? Enumerable.Empty<EventoIvaCompra>())
                 .OrderBy(x => x.Fecha).ThenBy(x => x.Orden).ThenBy(x => x.Id))
        {
            if (m.EsPago)
            {
                // Reclassification is the change in the credited share, so rounding in each step
                // never accumulates: payments of 58 and 58 on iva 16, total 116 give 8.00 and
                // 8.00.
                decimal antes = existe ? Acreditado(pendiente, t, pag) : 0;
                pag += m.Pagado;
                decimal despues = existe ? Acreditado(pendiente, t, pag) : 0;
                resultado.Add(new EfectoIvaCompra(m.Id, R(despues - antes), 0, 0));
                continue;
            }
            decimal v = R(m.CreditoIva);
            if (!existe)
            { resultado.Add(new EfectoIvaCompra(m.Id, 0, 0, v)); continue; }

            // Share still not credited before the charge; the charge lowers both pending VAT and
            // total, so this share shifts and the difference is what leaves pending.
            decimal antesE = pendiente - Acreditado(pendiente, t, pag);
            pendiente -= v;
            t -= R(m.Credito);
            decimal despuesE = pendiente - Acreditado(pendiente, t, pag);
            // Whatever of the charge's debit is not taken from pending goes to creditable, so the
            // two parts always add up to the rounded debit.
            decimal delP = R(antesE - despuesE);
            resultado.Add(new EfectoIvaCompra(m.Id, 0, delP, R(v - delP)));
        }
        return resultado;
    }
}
