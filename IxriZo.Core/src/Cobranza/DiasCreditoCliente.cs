using System;

namespace IxriZo.Core.Cobranza
{
    /// <summary>Cuántos días de crédito tiene un cliente y de dónde salió ese número.</summary>
    public readonly struct PlanDiasCredito
    {
        public int Dias { get; }
        public OrigenDiasCredito Origen { get; }
        public string Motivo { get; }

        internal PlanDiasCredito(int dias, OrigenDiasCredito origen, string motivo)
        {
            Dias = dias;
            Origen = origen;
            Motivo = motivo;
        }
    }

    /// <summary>De dónde salieron los días de crédito de un cliente.</summary>
    public static class DiasCreditoCliente
    {
        /// <summary>El plazo que se aplica cuando ni el cliente ni la caja dicen
        /// otra cosa.</summary>
        public const int DiasPorOmision = 30;

        /// <summary>Lo que se pactó con el cliente pesa más que lo que la caja
        /// configura por defecto; sin ninguno de los dos, se aplica
        /// DiasPorOmision.</summary>
        public static PlanDiasCredito Resolver(int? pactadoConElCliente, int? deLaConfiguracion)
        {
            // Negative values from either source are ignored, so the next source is used. A value
            // of 0 is valid and means the sale is due the same day.
            if (pactadoConElCliente is int p && p >= 0)
            {
                return new PlanDiasCredito(p, OrigenDiasCredito.Pactado,
                    p == 0
                        ? "Con este cliente se pactó de CONTADO: vence el mismo día."
                        : $"Plazo pactado con este cliente: {p} días.");
            }
            if (deLaConfiguracion is int c && c >= 0)
            {
                return new PlanDiasCredito(c, OrigenDiasCredito.Configuracion,
                    $"Este cliente no tiene plazo pactado; se aplica el de la caja: {c} días.");
            }
            return new PlanDiasCredito(DiasPorOmision, OrigenDiasCredito.Predeterminado,
                $"Sin plazo pactado ni configurado: se aplican {DiasPorOmision} días.");
        }

        /// <summary>La fecha de vencimiento de UN crédito.
        ///
        /// Si el documento trae su propia fecha, esa es la que vale, salvo que sea
        /// anterior a la venta. `dias` es el fallback para los documentos sin esa
        /// fecha.</summary>
        public static DateTime Vence(DateTime fechaVenta, int dias, DateTime? pactadaDelDocumento)
        {
            if (!pactadaDelDocumento.HasValue)
            {
                return Vence(fechaVenta, dias);
            }
            // Only the date part of the agreed date counts, so any time of day on it is dropped.
            var pactada = pactadaDelDocumento.Value.Date;
            // Nunca antes de la venta.
            return pactada < fechaVenta.Date ? Vence(fechaVenta, dias) : pactada;
        }

        /// <summary>¿Un crédito está vencido al día de hoy? Vence al final del día de la
        /// fecha de vencimiento, así que el día del vencimiento NO cuenta todavía: el
        /// cliente cobrado ese mismo día es quedado de pago, no moroso.
        ///
        /// La fecha pactada del documento manda sobre `dias`.</summary>
        public static bool Vencida(DateTime fechaVenta, DateTime hoy, int dias, DateTime? pactadaDelDocumento)
            => hoy.Date > Vence(fechaVenta, dias, pactadaDelDocumento).Date;

        /// <summary>
        /// La expresión SQL del vencimiento de un documento, con la MISMA regla que
        /// Vence(): si el documento trae vencimiento y no es anterior a la venta, ése
        /// manda; si no, se suma el plazo por días a la fecha de la venta.
        /// `colFecha` y `colPactada` son fragmentos con alias (ej. "t.FechaVenta");
        /// `paramDias` el marcador (ej. "@dias").
        /// </summary>
        public static string ExpresionVenceSql(string colFecha, string colPactada, string paramDias)
        {
            // The parameter goes in as written and is never clamped, so unlike Vence a negative
            // @dias gives a date before the sale.
            var porDias = $"DATEADD(DAY, {paramDias}, CAST({colFecha} AS DATE))";
            if (string.IsNullOrWhiteSpace(colPactada))
            {
                return porDias;
            }
            // A null agreed date, or one earlier than the sale, falls back to the day count. This
            // mirrors Vence, including the cast to date.
            return $"CASE WHEN {colPactada} IS NOT NULL AND {colPactada} >= CAST({colFecha} AS DATE) " +
                   $"THEN CAST({colPactada} AS DATE) ELSE {porDias} END";
        }

        /// <summary>Vence `dias` días después del día de la venta (nunca antes). Con 0
        /// días es de contado: vence el mismo día y para el día siguiente ya es
        /// mora.</summary>
        public static DateTime Vence(DateTime fechaVenta, int dias)
        {
            var d = fechaVenta.Date;
            // A negative day count is treated as 0, so the due date is never before the day of the
            // sale.
            return d.AddDays(dias < 0 ? 0 : dias);
        }

        public static bool Vencida(DateTime fechaVenta, DateTime hoy, int dias)
            => hoy.Date > Vence(fechaVenta, dias);
    }
}
