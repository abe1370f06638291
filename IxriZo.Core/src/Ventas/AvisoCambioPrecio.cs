/*
 * Compares each ticket line's captured price with its current price and builds a warning plan
 * listing the lines whose price moved, their net effect on the ticket and a Spanish message.
 * Revisar walks the lines once, skips manual prices and counts the lines it can't compare. It then
 * sorts the moved lines by index, totals their impact and chooses its wording from whether all
 * prices rose, all fell or both happened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Ventas;

/// <summary>
/// A line with PrecioManual set is ignored entirely, while one with Comparable false is only
/// counted as unchecked.
/// </summary>
public readonly record struct LineaPrecioTicket(int Indice, string Descripcion, decimal Cantidad,
    decimal PrecioCapturado, decimal PrecioAhora, bool PrecioManual, bool Comparable);

public readonly record struct CambioPrecio(int Indice, string Descripcion, decimal Cantidad,
    decimal Antes, decimal Ahora, bool Subio, decimal ImpactoTicket);

public readonly record struct PlanAvisoPrecio(bool Hay, IReadOnlyList<CambioPrecio> Cambios,
    decimal ImpactoTotal, int SinComparar, string Motivo);

public static class AvisoCambioPrecio
{
    public static PlanAvisoPrecio Revisar(IEnumerable<LineaPrecioTicket> lineas, decimal minimo, bool activo)
    {
        var cambios = Array.Empty<CambioPrecio>();
        if (!activo)
            return new PlanAvisoPrecio(false, cambios, 0m, 0, "El aviso de cambio de precio está apagado en esta caja.");
        if (lineas == null)
            return new PlanAvisoPrecio(false, cambios, 0m, 0, "El ticket no tiene partidas.");
        // A minimum of zero or below falls back to one cent, so any rounded difference of at least
        // 0.01 counts.
        var piso = minimo > 0m ? minimo : 0.01m;
        var movidos = new List<CambioPrecio>();
        var sinComparar = 0;
        var vistas = 0;
        foreach (var l in lineas)
        {
            vistas++;
            if (l.PrecioManual) continue;
            if (!l.Comparable) { sinComparar++; continue; }
            // The difference is rounded to cents before the threshold test, so a line captured at
            // 10.00 and now at 10.004 gives 0.00 and is skipped.
            var diff = Math.Round(l.PrecioAhora - l.PrecioCapturado, 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(diff) < piso) continue;
            // A quantity of zero or below still lists the line, but its ticket impact becomes
            // zero.
            var qty = l.Cantidad > 0m ? l.Cantidad : 0m;
            movidos.Add(new CambioPrecio(l.Indice, l.Descripcion ?? string.Empty, qty,
                l.PrecioCapturado, l.PrecioAhora, diff > 0m,
                Math.Round(diff * qty, 2, MidpointRounding.AwayFromZero)));
        }
        // This counts every line read, including manual and non-comparable ones, so only an empty
        // sequence reaches this message.
        if (vistas == 0)
            return new PlanAvisoPrecio(false, cambios, 0m, 0, "El ticket no tiene partidas.");
        movidos.Sort((a, b) => a.Indice.CompareTo(b.Indice));
        var total = Math.Round(movidos.Sum(c => c.ImpactoTicket), 2, MidpointRounding.AwayFromZero);
        if (movidos.Count == 0)
            return new PlanAvisoPrecio(false, cambios, 0m, sinComparar,
                sinComparar > 0 ? $"Ningún precio se movió. {sinComparar} partida(s) no se pudieron revisar."
                                : "Ningún precio se movió desde que se capturó el ticket.");
        var mov = movidos.All(c => c.Subio) ? "subió" : movidos.All(c => !c.Subio) ? "bajó" : "se movió";
        var lead = movidos.Count == 1
            ? $"El precio de «{movidos[0].Descripcion}» {mov} desde que se capturó: de {Money(movidos[0].Antes)} a {Money(movidos[0].Ahora)}."
            : $"A {movidos.Count} partidas les {(mov == "se movió" ? "cambió" : mov)} el precio " +
              "desde que se capturaron.";
        // A positive total means current prices exceed the captured ones: a price up 2.50 on
        // quantity 2 leaves the ticket 5.00 below the list.
        var impacto = total > 0m
            ? " Cobrando como está, el ticket queda " + Money(Math.Abs(total)) + " POR DEBAJO de la lista vigente."
            : total < 0m
                ? " Cobrando como está, el ticket queda " + Money(Math.Abs(total)) + " POR ENCIMA de la lista vigente."
                : " El neto sobre el ticket es cero.";
        var nota = sinComparar > 0 ? $" ({sinComparar} partida(s) no se pudieron revisar.)" : string.Empty;
        return new PlanAvisoPrecio(true, movidos, total, sinComparar, lead + impacto + nota);
    }

    /// <summary>
    /// This uses two decimals with invariant separators, so 1234.5 becomes "1,234.50".
    /// </summary>
    public static string Money(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);
}
