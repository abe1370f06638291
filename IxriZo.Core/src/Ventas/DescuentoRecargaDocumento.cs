using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxriZo.Core.Ventas;

/// <summary>
/// Detecta cuando un documento guardado se levantará con <b>un descuento distinto</b>
/// del que se guardó, comparando partida por partida el descuento guardado contra el
/// reconstruido al recargarlo.
/// </summary>
public static class DescuentoRecargaDocumento
{
    /// <summary>Diferencia por renglón que se tolera por redondeo: un centavo.</summary>
    public static readonly decimal Tolerancia = 0.01m;

    /// <summary>Descuento de una partida, en pesos.</summary>
    public sealed record Renglon(decimal Guardado, decimal Reconstruido);

    /// <summary>
    /// Qué pasó al comparar un documento contra su reconstrucción. CobraDeMas y
    /// RebajaDeMas pueden darse los dos a la vez: unas partidas cobran de más y otras
    /// de menos.
    /// </summary>
    public sealed record Veredicto(
        bool Coincide,
        decimal TotalGuardado,
        decimal TotalReconstruido,
        decimal Diferencia,
        int RenglonesQueDifieren,
        bool CobraDeMas,
        bool RebajaDeMas,
        string Motivo);

    public static Veredicto Comparar(IReadOnlyList<Renglon> renglones, decimal tolerancia = 0.01m)
    {
        // A negative tolerance counts as 0, so any difference, however small, counts as a
        // mismatch.
        if (tolerancia < 0) tolerancia = 0;
        if (renglones is null || renglones.Count == 0)
            return new Veredicto(true, 0, 0, 0, 0, false, false,
                "El documento no trae partidas: no hay descuento que comparar.");

        decimal totalGuardado = 0m;
        decimal totalReconstruido = 0m;
        int difieren = 0;
        bool cobraDeMas = false;
        bool rebajaDeMas = false;

        foreach (var r in renglones)
        {
            totalGuardado += r.Guardado;
            totalReconstruido += r.Reconstruido;
            decimal delta = r.Guardado - r.Reconstruido;
            // Each row is compared against the tolerance, not the total, so offsetting rows still
            // count as differing even when the totals match.
            if (Math.Abs(delta) <= tolerancia) continue;

            difieren++;
            // A positive delta means less discount was rebuilt than was saved, so the customer
            // would be charged more.
            if (delta > 0m) cobraDeMas = true;
            else rebajaDeMas = true;
        }

        // The totals are summed without rounding each row, and the difference is rounded only once
        // at the end, half away from zero.
        decimal diferencia = Redondear(totalGuardado - totalReconstruido);

        if (difieren == 0)
            return new Veredicto(true, Redondear(totalGuardado), Redondear(totalReconstruido),
                diferencia, 0, false, false, "El descuento reconstruido es el mismo que se guardó.");

        // The default branch covers only (false, true), because if difieren > 0 at least one of
        // the two flags is set.
        string motivo = (cobraDeMas, rebajaDeMas) switch
        {
            (true, true) => "unas partidas se cobrarían de más y otras de menos",
            (true, false) => "el documento se cobraría de MÁS: se perdió descuento al recargarlo",
            _ => "el documento se cobraría de MENOS: se rearmó más descuento del que se guardó",
        };

        return new Veredicto(false, Redondear(totalGuardado), Redondear(totalReconstruido), diferencia,
            difieren, cobraDeMas, rebajaDeMas,
            $"{difieren} partida(s) no cuadran contra lo guardado: {motivo}.");
    }

    /// <summary>
    /// Mensaje para el cajero sobre el resultado de la comparación.
    /// </summary>
    public static string AvisoCajero(Veredicto v, string documento)
    {
        var nombre = string.IsNullOrWhiteSpace(documento) ? "El documento" : documento;
        if (v.Coincide)
            return $"{nombre}: el descuento coincide con el que se guardó.";

        // When the mismatch goes both ways, no amount is shown, because the net difference hides
        // what each row charges more or less.
        string de = v.CobraDeMas && !v.RebajaDeMas
            ? $"Se le COBRARÍA DE MÁS $" + Money(Math.Abs(v.Diferencia)) + "."
            : v.RebajaDeMas && !v.CobraDeMas
                ? "Se le rebajaría $" + Money(Math.Abs(v.Diferencia)) + " DE MÁS."
                : "Hay partidas cobradas de más y otras de menos.";

        return $"{nombre} se levantó con ${Money(v.TotalGuardado)} de descuento y ahora se está aplicando "
             + $"${Money(v.TotalReconstruido)}. {de}\n\n"
             + "Casi siempre es porque bajó el descuento máximo del artículo desde que se capturó. "
             + "Antes de cobrar, confirme el precio con quien levantó el documento.";
    }

    /// <summary>
    /// N2 with invariant culture always uses a comma for thousands and a point for decimals,
    /// whatever the machine's culture.
    /// </summary>
    private static string Money(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);
    private static decimal Redondear(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
