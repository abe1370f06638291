namespace IxriZo.Core.Inventario
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Revisión de una caducidad que acaba de capturarse y todavía NO se ha escrito.
    /// Veredicto es lo que manda hacer y Mensaje el texto ya en español para la pantalla.
    /// </summary>
    public sealed record RevisionCaducidad(VeredictoCaducidad Veredicto, string Mensaje);

    /// <summary>
    /// La caducidad que se CAPTURA a mano cuando un lote entra por ingreso manual.
    /// Caduco es información para quien captura; la autorización y la escritura pertenecen a
    /// quien captura.
    /// </summary>
    public static class CaducidadCapturada
    {
        /// <summary>
        /// SQL Server rechaza toda fecha anterior a 1753.
        /// </summary>
        public static readonly DateTime MinimoSql = new(1753, 1, 1);

        /// <summary>Años anteriores a éste no son una caducidad posible.</summary>
        public const int AnioMinimo = 2000;

        public const int AniosHaciaAdelante = 30;

        /// <summary>
        /// Revisa una caducidad recién capturada contra hoy. Un año anterior a
        /// <see cref="AnioMinimo"/> o una fecha a más de <see cref="AniosHaciaAdelante"/> años es
        /// imposible; una fecha ya pasada entra vencida.
        /// </summary>
        public static RevisionCaducidad Revisar(DateTime caducidad, DateTime hoy)
        {
            // The time of day is dropped from both dates, so a capture made late today is compared
            // by day only.
            var fecha = caducidad.Date;
            var hoySolo = hoy.Date;
            // Checked before the range and expiry tests, so a two-digit year read as 0024 is
            // reported as impossible rather than expired.
            if (fecha.Year < AnioMinimo)
                return new RevisionCaducidad(VeredictoCaducidad.Imposible,
                    $"La fecha de caducidad se leyó como {Fecha(fecha)}: el año {fecha.Year} no es una caducidad posible.\n\n" +
                    $"Escriba el año completo, con cuatro dígitos (por ejemplo {Fecha(new DateTime(hoySolo.Year + 1, 12, 31))}).");

            // Measured from today: 30 years ahead of today is still valid, one day later is not.
            if (fecha > hoySolo.AddYears(AniosHaciaAdelante))
                return new RevisionCaducidad(VeredictoCaducidad.Imposible,
                    $"La fecha de caducidad se leyó como {Fecha(fecha)}: está a más de {AniosHaciaAdelante} años.\n\n" +
                    "Revise el año.");

            // Passing null as the second argument depends on how LoteCaducado treats it, and that
            // is not shown here.
            if (LoteCaducado.EstaCaducado(fecha, null, hoySolo))
                return new RevisionCaducidad(VeredictoCaducidad.Vencida,
                    "La fecha de caducidad " + Fecha(fecha) + " ya pasó: el lote entrará VENCIDO, y venderlo o usarlo en producción pedirá la autorización de un supervisor.\n\n¿Es correcta la fecha?");

            return new RevisionCaducidad(VeredictoCaducidad.Valida, string.Empty);
        }

        /// <summary>
        /// Si cabe donde SQL Server lo guarda.
        /// </summary>
        public static bool CabeEnSql(DateTime fecha) => fecha >= MinimoSql;

        /// <summary>
        /// Lo que ve quien capturó y va a corregir: el nombre del lote y qué fecha se leyó.
        /// </summary>
        public static string MensajeNoCabeEnSql(string? numeroLote, DateTime caducidad)
        {
            // The lot name is added only when there is one, so the sentence still reads correctly
            // without it.
            var nombre = string.IsNullOrWhiteSpace(numeroLote)
                ? string.Empty
                : $" «{numeroLote.Trim()}»";
            return $"La caducidad del lote{nombre} se leyó como {Fecha(caducidad)}, que no es una fecha posible, y no se guardó nada.\n\n" +
                   "Quite el renglón y vuelva a capturarlo escribiendo el año completo, con cuatro dígitos.";
        }

        /// <summary>
        /// Always day/month/year with four digits for the year, whatever the culture of the
        /// machine.
        /// </summary>
        static string Fecha(DateTime f) => f.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    }
}
