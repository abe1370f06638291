using System;
using System.Collections.Generic;

namespace IxriZo.Core.Cobranza;

/// <summary>
/// Reparte los cargos vivos de un cliente en corriente y tramos de vencido.
/// Compara por fecha, sin hora: un cargo que vence hoy es corriente, desde mañana es vencido.
/// El vencimiento es la FechaAntiguedad del cargo y llega ya calculado; esta clase no lo inventa.
/// </summary>
public static class CarteraVencida
{
    /// <summary>
    /// Días que el cargo lleva vencido. Positivo es vencido, 0 es el mismo día y negativo es por vencer.
    /// </summary>
    public static int DiasVencido(DateTime vence, DateTime hoy) => (hoy.Date - vence.Date).Days;

    /// <summary>
    /// Vencido a más de cero días, corriente al cero o por vencer. Los cargos sin saldo vivo no cuentan.
    /// </summary>
    public static Resultado Repartir(IEnumerable<AntiguedadSaldoCalculo.CargoVivo>? vivos, DateTime hoy)
    {
        var r = new Resultado();
        if (vivos == null) return r;

        foreach (var c in vivos)
        {
            // Cargos with zero or negative live balance are excluded from every counter, including
            // DocumentosVivos.
            if (c.Vivo <= 0m) continue;
            r.DocumentosVivos++;

            int d = DiasVencido(c.FechaAntiguedad, hoy);
            // Days 0 and negative count as current. Example: due the 10th, on the 11th it is 1 day
            // overdue and falls in 1–30.
            if (d <= 0) { r.Corriente += c.Vivo; continue; }

            r.DocumentosVencidos++;
            if (d > r.DiasVencidoMax) r.DiasVencidoMax = d;

            if (d <= 30) r.Dias1_30 += c.Vivo;
            else if (d <= 60) r.Dias31_60 += c.Vivo;
            else if (d <= 90) r.Dias61_90 += c.Vivo;
            else r.Mas90 += c.Vivo;
        }

        // Each bucket is rounded on its own before Saldo is computed, so Saldo is always exactly
        // the sum of the rounded amounts.
        r.Corriente = R2(r.Corriente);
        r.Dias1_30 = R2(r.Dias1_30);
        r.Dias31_60 = R2(r.Dias31_60);
        r.Dias61_90 = R2(r.Dias61_90);
        r.Mas90 = R2(r.Mas90);
        r.Saldo = r.Corriente + r.Vencido;
        return r;
    }

    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    public sealed class Resultado
    {
        /// <summary>Lo que el cliente debe hoy: Corriente más Vencido.</summary>
        public decimal Saldo, Corriente;

        /// <summary>Lo vencido dividido por los días que lleva vencido.</summary>
        public decimal Dias1_30, Dias31_60, Dias61_90, Mas90;

        /// <summary>El documento más viejo, en días.</summary>
        public int DiasVencidoMax;

        /// <summary>Cuántos documentos están vencidos y cuántos documentos hay vivos.</summary>
        public int DocumentosVencidos, DocumentosVivos;

        /// <summary>Todo lo vencido: la suma de los cuatro tramos.</summary>
        public decimal Vencido => Dias1_30 + Dias31_60 + Dias61_90 + Mas90;
    }
}
