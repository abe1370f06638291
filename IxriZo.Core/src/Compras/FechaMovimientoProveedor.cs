namespace IxriZo.Core.Compras
{
    /// <summary>
    /// Regla de la fecha de entrada de una compra o de un movimiento de la libreta del proveedor.
    ///
    /// <list type="bullet">
    ///   <item>Una fecha a <b>futuro</b> se rechaza: el movimiento todavía no ocurrió.</item>
    ///   <item>Una fecha de <b>hoy</b> se acepta con la fecha y hora actuales.</item>
    ///   <item>Una fecha <b>anterior a hoy</b> se acepta, con la hora actual, y siempre queda marcada.</item>
    /// </list>
    /// </summary>
    public static class FechaMovimientoProveedor
    {
        /// <summary>
        /// Resultado de resolver la fecha capturada.
        /// </summary>
        /// <param name="Valida">Si el movimiento puede registrarse.</param>
        /// <param name="Fecha">Fecha efectiva con la que queda guardado.</param>
        /// <param name="EsAnterior">Si la fecha es anterior a hoy.</param>
        /// <param name="Motivo">Texto de rechazo; vacío cuando es válido.</param>
        public readonly record struct Resultado(bool Valida, System.DateTime Fecha, bool EsAnterior, string Motivo);

        /// <param name="capturada">Fecha que tecleó el cajero.</param>
        /// <param name="ahora">Fecha y hora reales de la estación, ya en hora local.</param>
        public static Resultado Resolver(System.DateTime capturada, System.DateTime ahora)
        {
            // Only the calendar day is compared, so a capture later today with a later clock time
            // is still accepted as today.
            if (capturada.Date > ahora.Date)
            {
                // On rejection the returned date is the current instant, never the captured one,
                // so callers must check Valida before using Fecha.
                return new Resultado(
                    false,
                    ahora,
                    false,
                    $"La fecha {Texto(capturada)} es posterior a hoy ({Texto(ahora)}). Un movimiento a futuro " +
                    "todavía no ocurrió: capture la fecha en que de verdad se hizo, o regístrelo ese día.");
            }

            if (capturada.Date == ahora.Date)
            {
                // Ni pasado ni marcado: el instante de verdad.
                return new Resultado(true, ahora, false, string.Empty);
            }

            // A past day keeps its date but takes the current time of day, e.g. 03/05 captured at
            // 14:20 today is stored as 03/05 14:20.
            return new Resultado(true, capturada.Date + ahora.TimeOfDay, true, string.Empty);
        }

        /// <summary>
        /// Invariant culture keeps the day/month/year order and digits fixed regardless of the
        /// station's regional settings.
        /// </summary>
        private static string Texto(System.DateTime d)
            => d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }
}
