using System;
using System.Drawing;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Los colores de significado del sistema, en un solo lugar, para que todas las
    /// pantallas usen los mismos valores para la misma idea.
    ///
    /// USO: cuando un bloque chico de una pantalla se tiñe de un estado, que sea
    /// `ColorSemantico.Suave(...)`. Sus dos colores (fondo y letra) ya quedan pareados,
    /// así no se pierde el contraste.
    /// </summary>
    public static class ColorSemantico
    {
        // ---- Los relleno-de-control: estado lleno, letra blanca ----
        public static readonly Color Bueno = Color.FromArgb(0x1B, 0x73, 0x46);
        /// <summary>
        /// Filled states take white text; Suave matches on these exact values, so changing one
        /// changes what Suave returns.
        /// </summary>
        public static readonly Color Malo = Color.FromArgb(0xA8, 0x2A, 0x2A);
        public static readonly Color Alerta = Color.FromArgb(0x8F, 0x5A, 0x0D);
        public static readonly Color Neutro = Color.FromArgb(0x4A, 0x5E, 0x70);

        // ---- Los mismos, pero como bloque "suave": fondo claro y letra oscura ----
        public static readonly Color BuenoSuave = Color.FromArgb(0xE1, 0xEE, 0xE7);
        /// <summary>
        /// Each "Sobre" color is the dark text meant only for its paired soft background.
        /// </summary>
        public static readonly Color SobreBueno = Color.FromArgb(0x15, 0x5F, 0x34);
        public static readonly Color MaloSuave = Color.FromArgb(0xF7, 0xE7, 0xE6);
        public static readonly Color SobreMalo = Color.FromArgb(0x96, 0x2D, 0x22);
        public static readonly Color AlertaSuave = Color.FromArgb(0xF2, 0xE8, 0xDF);
        public static readonly Color SobreAlerta = Color.FromArgb(0x7D, 0x44, 0x13);
        public static readonly Color NeutroSuave = Color.FromArgb(0xE0, 0xEE, 0xF6);
        // Letra azul para el bloque neutro.
        public static readonly Color SobreNeutro = Color.FromArgb(0x00, 0x5A, 0xAA);

        /// <summary>El par fondo + letra suaves de un estado lleno; cualquier otro color da el neutro.</summary>
        public static (Color Fondo, Color Letra) Suave(Color lleno) => lleno switch
        {
            _ when lleno == Bueno => (BuenoSuave, SobreBueno),
            _ when lleno == Malo => (MaloSuave, SobreMalo),
            _ when lleno == Alerta => (AlertaSuave, SobreAlerta),
            _ => (NeutroSuave, SobreNeutro),
        };

        /// <summary>
        /// Compara un valor contra una referencia y dice si va igual o por encima (Bueno),
        /// por debajo pero dentro de la tolerancia (Alerta) o más abajo (Malo).
        /// Sin referencia positiva devuelve Neutro.
        /// </summary>
        public static Color Comparar(decimal actual, decimal? referencia, decimal toleranciaPct = 10m)
        {
            // Null, zero or negative references give Neutro, which also avoids a meaningless
            // percentage.
            if (referencia is null || referencia <= 0) return Neutro;
            if (actual >= referencia)
                return Bueno;
            // Example: reference 100 with the default 10% tolerance gives Alerta for 90 to 99.99
            // and Malo below 90.
            return actual >= referencia * (1 - toleranciaPct / 100m) ? Alerta : Malo;
        }

        /// <summary>
        /// El dato escrito del contraste: la flecha y el porcentaje de diferencia frente a la referencia.
        /// </summary>
        public static string Delta(decimal actual, decimal? referencia, string etiqueta)
        {
            // Returns an empty string, not a zero percent, when there is no valid reference,
            // matching Comparar.
            if (referencia is null || referencia <= 0) return string.Empty;
            // Example: actual 95 against reference 100 gives -5, shown as "▼ 5.0 %".
            decimal pct = (actual - referencia.Value) * 100m / referencia.Value;
            // Differences within ±0.05% show "=", so rounding noise never shows an arrow.
            string flecha = pct > 0.05m ? "▲" : pct < -0.05m ? "▼" : "=";
            return $"{flecha} {Math.Abs(pct):n1} % {etiqueta}";
        }
    }
}
