namespace IxriZo.Core.Inventario
{
    using System;
    using System.Globalization;

    /// <summary>
    /// La regla de los decimales en la captura de inventarios.
    ///
    /// Pura y sin tablas.
    /// </summary>
    public static class CantidadInventario
    {
        /// <summary>Decimales con que se captura y se guarda una cantidad.</summary>
        public const int Decimales = 4;

        /// <summary>
        /// Format "n4", which shows four decimals and follows Decimales.
        /// </summary>
        public static string Mascara { get; } = "n" + Decimales.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// El paso mínimo de la captura: 0.0001.
        /// </summary>
        public static decimal Minimo
        {
            get
            {
                // Built by dividing instead of using Math.Pow, so it stays exactly decimal: 1 /
                // 10^4 = 0.0001.
                decimal paso = 1m;
                for (int i = 0; i < Decimales; i++) paso /= 10m;
                return paso;
            }
        }

        /// <summary>
        /// Redondeo AwayFromZero a <see cref="Decimales"/>.
        /// </summary>
        public static decimal Redondear(decimal cantidad)
            => Math.Round(cantidad, Decimales, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Capturó algo distinto de cero que al redondearse queda en cero.
        /// </summary>
        public static bool SePierdeAlGuardar(decimal cantidad)
            => cantidad != 0m && Redondear(cantidad) == 0m;
    }
}
