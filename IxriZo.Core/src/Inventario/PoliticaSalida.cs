using System;
using System.Collections.Generic;

namespace IxriZo.Core.Inventario;

/// <summary>
/// Umbrales de la política de salida de mercancía, llevados a decimales.
/// Cada valor usa 0 como apagado: 0 en los dos, que es el estado de fábrica,
/// deja pasar todo.
/// </summary>
public readonly record struct PoliticaSalida(decimal SinAutorizacion = 0m, decimal Maximo = 0m);

/// <summary>
/// Lo que el motor resolvió sobre una salida, todavía sin preguntarle a nadie.
/// </summary>
/// <param name="ValorCompleto">
/// Falso cuando hubo renglones sin costo y el valor salió incompleto.
/// </param>
public readonly record struct PlanSalida(
    VeredictoSalida Veredicto,
    decimal Valor,
    string Motivo,
    bool ValorCompleto);

/// <summary>
/// El motor de la política de salida. Solo suma y compara: no pregunta nada,
/// no escribe nada.
/// </summary>
public static class SalidaAlmacenPolitica
{
    /// <summary>
    /// Rounds to cents with halves away from zero, so 12.345 becomes 12.35 and -12.345 becomes
    /// -12.35; only the final total is rounded, never each line.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Suma de cantidad absoluta por costo unitario. El signo de la captura se
    /// aparta aquí: una cantidad negativa no achica el valor. Devuelve además
    /// cuántos renglones no tenían costo.
    /// </summary>
    public static (decimal Valor, int SinCosto) Valor(IEnumerable<LineaSalida> lineas)
    {
        decimal v = 0m;
        int sinCosto = 0;
        // A null sequence is treated as empty and yields (0.00, 0).
        foreach (var l in lineas ?? Array.Empty<LineaSalida>())
        {
            var cant = Math.Abs(l.Cantidad);
            // Zero-quantity lines are skipped before the cost check, so they never count as
            // lacking a cost.
            if (cant <= 0m) continue;
            // A zero or negative cost counts as "sin costo" and adds nothing; e.g. lines 3×10.50
            // and 2×0 give (31.50, 1).
            if (l.CostoUnitario <= 0m) { sinCosto++; continue; }
            v += cant * l.CostoUnitario;
        }
        return (R(v), sinCosto);
    }

    /// <summary>
    /// Evalúa una salida contra la política. Dos techos, sin traslape:
    /// <list type="bullet">
    /// <item>si el valor supera el máximo, se bloquea y no hay autorización que
    /// lo levante;</item>
    /// <item>si supera lo que se permite sin autorización y no supera el
    /// máximo, exige autorización.</item>
    /// </list>
    /// Con los dos en 0, todo pasa y el plan es Libre.
    ///
    /// Los renglones sin costo cuentan en cero y se avisan: si todos carecen
    /// de costo, el valor sale en $0.00 y la salida pasa, con el aviso en el
    /// motivo.
    /// </summary>
    public static PlanSalida Evaluar(IEnumerable<LineaSalida> lineas, PoliticaSalida pol)
    {
        var (valor, sinCosto) = Valor(lineas);
        bool completo = sinCosto == 0;
        // Negative thresholds are clamped to 0, so they behave as switched off rather than
        // blocking everything.
        decimal sin = Math.Max(0m, pol.SinAutorizacion);
        decimal max = Math.Max(0m, pol.Maximo);

        // Apagado: pasa tal cual.
        if (sin <= 0m && max <= 0m)
            return new PlanSalida(VeredictoSalida.Libre, valor, string.Empty, completo);

        // The maximum is checked before the authorization threshold so a value over both always
        // ends Bloqueado; a value equal to the maximum is not blocked.
        if (max > 0m && valor > max)
            return new PlanSalida(VeredictoSalida.Bloqueado, valor,
                $"La salida vale {valor:N2} y el máximo permitido es {max:N2}. " +
                "Ese techo no lo levanta una autorización: parta el movimiento o corrija las cantidades." +
                (completo ? "" : $" (Aviso: {sinCosto} renglón(es) sin costo NO están contados.)"),
                completo);

        // Strictly greater: with SinAutorizacion 500, a value of exactly 500.00 passes Libre.
        if (sin > 0m && valor > sin)
            return new PlanSalida(VeredictoSalida.RequiereAutorizacion, valor,
                $"La salida vale {valor:N2} y sin autorización se permiten hasta {sin:N2}." +
                (completo ? "" : $" (Aviso: {sinCosto} renglón(es) sin costo NO están contados.)"),
                completo);

        return new PlanSalida(VeredictoSalida.Libre, valor,
            completo ? string.Empty
                     : $"{sinCosto} renglón(es) sin costo capturado no se pudieron valuar: la " +
                       "salida pasó con un valor incompleto.",
            completo);
    }

    /// <summary>¿Este tipo de movimiento está sujeto a la política de salida?</summary>
    public static bool Aplica(string tipoMovimiento)
    {
        // Null, empty or whitespace-only types never fall under the policy; surrounding spaces are
        // ignored, inner spacing is not.
        var t = (tipoMovimiento ?? string.Empty).Trim();
        if (t.Length == 0) return false;
        return t.Equals("Ajuste Salida", StringComparison.OrdinalIgnoreCase)
            || t.Equals("AjusteSalida", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Merma", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Desperdicio", StringComparison.OrdinalIgnoreCase);
    }
}
