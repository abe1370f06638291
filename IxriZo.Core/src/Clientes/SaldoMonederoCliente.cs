using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Clientes;

/// <summary>Un vale (monedero/crédito) del cliente, ya leído de la base: el dato mínimo para decidir cuál se usa.</summary>
/// <param name="Saldo">Cuánto le queda.</param>
public readonly record struct MonederoDelCliente(int IdMonedero, string Codigo, decimal Saldo, bool Activo);

/// <summary>
/// Qué pasa cuando un cliente trae saldo a favor y va a pagar a crédito.
/// </summary>
/// <param name="Disponible">Suma de los vales activos con saldo positivo.</param>
/// <param name="Cobrables">Cuántos vales tienen saldo; si son más de uno, la app no puede elegir sola cuál.</param>
/// <param name="IdPropuesto">Vale que se propone (el de más saldo); <c>0</c> si no hay ninguno cobrable.</param>
/// <param name="CodigoPropuesto">SOLO PARA MOSTRAR: puede resolverse DIFERENTE en cobrar_venta (ver SaldoMonederoCliente).</param>
/// <param name="Tope">
/// Cuánto del saldo del vale propuesto se gasta de verdad al cobrar esta venta: lo que alcance para liquidarla, sin
/// pasarse. El resto le queda a favor.
/// </param>
/// <param name="Motivo">
/// Encuadre en lenguaje de dueño para la misma pantalla donde se eligen los plazos.
/// </param>
public readonly record struct SaldoMonederoPlan(
    decimal Disponible, int Cobrables, int IdPropuesto, string CodigoPropuesto, decimal Tope, string Motivo)
{
    /// <summary>
    /// True even when nothing is left to charge; Tope can be 0 while HaySaldo is true.
    /// </summary>
    public bool HaySaldo => Disponible > 0m;
}

/// <summary>
/// Planea la aplicación del saldo a favor de un cliente a una venta <b>a crédito</b>.
/// </summary>
public static class SaldoMonederoCliente
{
    /// <summary>
    /// <para>
    /// Se propone el vale de mayor saldo. <b>Es una orientación, no un contrato:</b> <c>cobrar_venta</c> vuelve a elegir.
    /// El tope que sí importa es <see cref="SaldoMonederoPlan.Tope"/>.
    /// </para>
    /// <para>
    /// El empate se rompe por id: sin eso, dos vales con el mismo saldo darían una propuesta distinta de una consulta a
    /// otra y el dueño vería el código cambiar solo.
    /// </para>
    /// </summary>
    /// <param name="porCobrar">Lo que falta por dejar pagado.</param>
    public static SaldoMonederoPlan Planear(IEnumerable<MonederoDelCliente> monederos, decimal porCobrar)
    {
        // Inactive vouchers and those with zero or negative balance never count toward Disponible
        // or Cobrables.
        var candidatos = (monederos ?? Enumerable.Empty<MonederoDelCliente>())
            .Where(m => m.Activo && m.Saldo > 0m)
            .OrderByDescending(m => m.Saldo)
            .ThenBy(m => m.IdMonedero)
            .ToList();
        var disponible = candidatos.Sum(m => m.Saldo);

        if (candidatos.Count == 0)
            return new SaldoMonederoPlan(0m, 0, 0, string.Empty, 0m, "El cliente no tiene saldo a favor que aplicar.");

        var mayor = candidatos[0];
        // A negative amount due is treated as 0, so Tope is never negative.
        var sePuede = Math.Max(0m, porCobrar);
        // Example: balance 500 and 320 due gives Tope 320, leaving 180 in favor; balance 200 and
        // 320 due gives Tope 200, with 120 left to charge another way.
        var aplica = Math.Min(mayor.Saldo, sePuede);

        string motivo;
        // With nothing due, the plan still proposes the largest voucher but with Tope 0.
        if (sePuede <= 0m)
        {
            motivo = $"El cliente tiene {disponible:C2} a favor, pero no queda nada por cobrar.";
        }
        else if (candidatos.Count == 1)
        {
            // When aplica equals the balance, the voucher covers the sale exactly or falls short,
            // so the message shows the remainder still due, which may be 0.00.
            motivo = aplica < mayor.Saldo
                ? $"El cliente tiene {mayor.Saldo:C2} en el vale {mayor.Codigo}. Se pueden aplicar {aplica:C2}, " +
                  $"que es lo que falta por cobrar; el resto le queda a favor."
                : $"El cliente tiene {mayor.Saldo:C2} en el vale {mayor.Codigo}. Alcanza para {aplica:C2} y quedan " +
                  $"{sePuede - aplica:C2} por cobrar con otra forma de pago.";
        }
        else
        {
            // With several vouchers only the proposed one's Tope is given, even when the total
            // balance could cover more of the sale.
            motivo = $"El cliente tiene {disponible:C2} a favor en {candidatos.Count} vales. Se propone {mayor.Codigo} " +
                     $"({mayor.Saldo:C2}), que es el de mayor saldo; se pueden aplicar {aplica:C2}.";
        }

        return new SaldoMonederoPlan(disponible, candidatos.Count, mayor.IdMonedero, mayor.Codigo, aplica, motivo);
    }

    /// <summary>Aviso corto para la tarjeta del cliente, SIN el tope: eso solo existe a punto de cobrar.</summary>
    public static string Aviso(SaldoMonederoPlan p)
        => p.HaySaldo
            ? (p.Cobrables == 1 ? $"Saldo a favor: {p.Disponible:C2} (vale {p.CodigoPropuesto})" : $"Saldo a favor: {p.Disponible:C2} en {p.Cobrables} vales")
            : string.Empty;
}
