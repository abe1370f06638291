namespace IxriZo.Core.Inventario
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Valida y propone una cantidad surtida por una etiqueta de rollo escaneada. Pura: no abre
    /// la base ni la cámara. La propuesta nunca pasa de los metros disponibles del rollo.
    /// </summary>
    public static class CantidadRolloEscaneado
    {
        /// <summary>4, como <see cref="CantidadInventario"/>.</summary>
        public const int Decimales = 4;

        /// <summary>
        /// Qué hacer con el rollo escaneado.
        /// <para><c>SePregunta</c> — ofrecer cuántos metros se va a llevar.</para>
        /// <para><c>Propuesta</c> — la cantidad precapturada acotada al disponible; 1 si no había
        /// precaptura.</para>
        /// <para><c>Disponible</c> — lo que el rollo tiene ahora; para el mensaje.</para>
        /// </summary>
        public readonly struct Pregunta
        {
            public bool SePregunta { get; }
            public decimal Propuesta { get; }
            public decimal Disponible { get; }
            public string Rotulo { get; }
            public string Motivo { get; }

            public Pregunta(bool sePregunta, decimal propuesta, decimal disponible, string rotulo, string motivo)
            {
                SePregunta = sePregunta;
                Propuesta = propuesta;
                Disponible = disponible;
                Rotulo = rotulo ?? string.Empty;
                Motivo = motivo ?? string.Empty;
            }
        }

        /// <summary>
        /// Se evalúa al ESCANEAR, cuando el operador todavía tiene enfrente lo que va a mandar.
        /// </summary>
        public static Pregunta Evaluar(
            int idRolloEscaneado,
            string numeroRollo,
            string descripcionArticulo,
            decimal disponible,
            decimal cantidadPrecapturada)
        {
            // An id of zero or less means no roll label was scanned. No question is asked, and the
            // proposal stays at 0.
            if (idRolloEscaneado <= 0)
                return new Pregunta(false, 0m, 0m, string.Empty,
                    "No se escaneó una etiqueta de rollo: la pieza se elige en el selector.");

            // Rounded before the check, so stock that rounds to 0 counts as an empty roll.
            disponible = Redondear(disponible);
            if (disponible <= 0m)
                return new Pregunta(false, 0m, 0m, string.Empty,
                    $"El rollo {Nombre(numeroRollo)} ya no tiene metros disponibles: escanee otra pieza.");

            string motivo = string.Empty;
            // Rounded with the same four decimals as the stock, so the comparison below is made on
            // equal terms.
            decimal propuesta = Redondear(cantidadPrecapturada);

            // La precaptura manda cuando existe, y sólo se recorta si son más metros de los que hay.
            if (propuesta <= 0m)
                propuesta = 1m;
            else if (propuesta > disponible)
            {
                motivo = $"Se pidieron {Metros(propuesta)} y el rollo {Nombre(numeroRollo)} tiene {Metros(disponible)}: se propone lo que hay. Para completar, elija otra pieza.";
                propuesta = disponible;
            }

            // The earlier branches already keep the proposal at or below the available amount.
            // This line only matters when the stock is under 1 and the default of 1 is larger.
            if (propuesta > disponible) propuesta = disponible;

            return new Pregunta(true, propuesta, disponible, Rotulo(numeroRollo, descripcionArticulo, disponible), motivo);
        }

        /// <summary>El mismo texto que pinta la pantalla.</summary>
        public static string Rotulo(string numeroRollo, string descripcionArticulo, decimal disponible)
        {
            string desc = (descripcionArticulo ?? string.Empty).Trim();
            string cabeza = desc.Length > 0 ? desc + " — rollo " + Nombre(numeroRollo) : "Rollo " + Nombre(numeroRollo);
            // The displayed stock is truncated down, so a roll with 3.999 m shows 3.99 and never
            // promises more than it has.
            return cabeza + ". Disponible: " + Metros(TruncarAbajo(disponible));
        }

        public static decimal Redondear(decimal metros)
            => Math.Round(metros, Decimales, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Para mostrar hacia ABAJO a centésimas, nunca redondeando.
        /// </summary>
        public static decimal TruncarAbajo(decimal metros)
        {
            if (metros <= 0m) return 0m;
            // Example: 12.3456 × 100 = 1234.56, floored to 1234, which gives 12.34.
            return Math.Floor(metros * 100m) / 100m;
        }

        static string Nombre(string numeroRollo)
            => string.IsNullOrWhiteSpace(numeroRollo) ? "(sin número)" : numeroRollo.Trim();

        /// <summary>
        /// Two decimals with invariant culture, for example 1,234.50 m. This rounds, unlike
        /// TruncarAbajo.
        /// </summary>
        static string Metros(decimal metros)
            => metros.ToString("N2", CultureInfo.InvariantCulture) + " m";
    }
}
