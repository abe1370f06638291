using System;
using System.Globalization;

namespace IxriZo.Core.Datos
{
    /// <summary>La decisión del cuándo, en palabras del operador.</summary>
    /// <param name="Construir">True = construir ya; False = posponer y avisar.</param>
    /// <param name="Motivo">La frase que ve el técnico.</param>
    /// <param name="ProximaOportunidad">
    /// Con Construir = false, la próxima vez que se podrá correr.
    /// </param>
    public sealed record VeredictoVentana(bool Construir, string Motivo, DateTime? ProximaOportunidad);

    /// <summary>
    /// La ventana nocturna en la que se construye el índice de una tabla grande. Construirlo en
    /// horario de venta frena la escritura de la base (y en la nube la de las demás bases que
    /// comparten el servidor). Las tablas chicas se construyen a cualquier hora, y cada base
    /// abre su ventana con un desfase propio.
    /// </summary>
    public static class VentanaMantenimiento
    {
        /// <summary>
        /// Las tablas chicas se salvan por tamaño, no por lista: construirles el índice es de
        /// segundos.
        /// </summary>
        public const long FilasSinVentana = 30_000;

        /// <summary>El desfase máximo, en minutos, que se suma a la apertura de cada base.</summary>
        public const int EscalonMaximoMinutos = 150;

        public static readonly TimeSpan Apertura = TimeSpan.FromHours(1);

        public static readonly TimeSpan Cierre = TimeSpan.FromHours(5);

        /// <summary>
        /// Un desfase estable por base, para que no todas arranquen a la misma hora. FNV-1a sobre
        /// el nombre recortado y en mayúsculas: ordinal, igual de estable con o sin ICU, y entre
        /// 0 y 149.
        /// </summary>
        public static int EscalonMinutos(string nombreBase)
        {
            // Empty or blank names all share offset 0, so they open exactly at 01:00.
            if (string.IsNullOrWhiteSpace(nombreBase)) return 0;
            // The FNV-1a multiply is meant to wrap around at 32 bits; unchecked keeps it from
            // throwing when a checked build is used.
            unchecked
            {
                uint h = 2166136261;
                // Trim and ToUpperInvariant make " ventas " and "VENTAS" hash the same, so a base
                // keeps its offset however its name is written.
                foreach (char c in nombreBase.Trim().ToUpperInvariant())
                {
                    h ^= c;
                    h *= 16777619;
                }
                // The remainder of 150 stays between 0 and 149, so the latest opening is 01:00 +
                // 149 min = 03:29, still before the 05:00 close.
                return (int)(h % EscalonMaximoMinutos);
            }
        }

        public static TimeSpan AperturaDe(string nombreBase)
            => Apertura + TimeSpan.FromMinutes(EscalonMinutos(nombreBase));

        public static bool DentroDeVentana(DateTime ahora, string nombreBase)
        {
            var hora = ahora.TimeOfDay;
            // The window is [opening, close), all inside one day. For example, with an offset of
            // 30 min, 01:30 falls inside and 05:00 falls outside.
            return hora >= AperturaDe(nombreBase) && hora < Cierre;
        }

        /// <summary>La primera apertura en la que se puede decidir en firme.</summary>
        public static DateTime ProximaApertura(DateTime ahora, string nombreBase)
        {
            var hoy = ahora.Date + AperturaDe(nombreBase);
            // Before today's opening, the answer is today's opening.
            if (ahora < hoy) return hoy;
            // Between the opening and the close, the window is already open, so the answer is now
            // itself.
            if (ahora.TimeOfDay < Cierre) return ahora;
            // After the close, the answer is tomorrow at the same per-base opening.
            return hoy.AddDays(1);
        }

        /// <param name="eligioElTecnico">Lo pidió el técnico (Verificar o Reparar tablas): se construye
        /// ahora, sin esperar la ventana.</param>
        public static VeredictoVentana Decidir(
            DateTime ahora, long filas, string nombreBase, bool eligioElTecnico)
        {
            if (eligioElTecnico)
                return new VeredictoVentana(true,
                    "lo pidió el técnico (Verificar/Reparar tablas): se construye ahora, sin esperar la ventana",
                    null);

            // A negative row count means the measurement failed. That value is never treated as
            // small, so a table of unknown size always waits for the window.
            var tamano = filas < 0
                ? "no se pudo medir la tabla y se trata como grande"
                // Cultura invariante: el separador de miles no depende del equipo.
                : filas.ToString("N0", CultureInfo.InvariantCulture) + " renglones";

            // The limit is inclusive: exactly 30,000 rows still builds at any hour.
            if (filas >= 0 && filas <= FilasSinVentana)
                return new VeredictoVentana(true,
                    "la tabla es chica (" + tamano + "): se construye en segundos, a cualquier hora", null);

            var horario = Hora(AperturaDe(nombreBase)) + " a " + Hora(Cierre);

            if (DentroDeVentana(ahora, nombreBase))
                return new VeredictoVentana(true,
                    tamano + ", dentro de la ventana nocturna de esta base (" + horario + ")", null);

            var proxima = ProximaApertura(ahora, nombreBase);
            return new VeredictoVentana(false,
                tamano + ": construirlo en horario de venta frena la escritura de la base (y en la nube la de las " +
                "demás bases que comparten el servidor); se pospone a su ventana nocturna (" + horario +
                "), la próxima el " + proxima.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
                proxima);
        }

        /// <summary>
        /// Hours and Minutes alone are enough here because every window time is below 24 h. For
        /// example, 02:05 prints as "02:05".
        /// </summary>
        private static string Hora(TimeSpan t) => t.Hours.ToString("00") + ":" + t.Minutes.ToString("00");
    }
}
