/*
 * Turns dates, print geometry and image settings into the fixed forms that printed documents need,
 * and holds the data for a picking list. Dates go through a cloned, read-only invariant culture
 * with Spanish month and day names and "a. m."/"p. m." designators, so output never depends on the
 * machine's regional settings. GeometriaDocumento.Resolver takes factory margins plus optional
 * user margins and font size, rejects any of them that would clip an amount, and returns a
 * Geometria with widths in hundredths of an inch. AjusteImagen and ImagenTermica parse and store
 * image settings as strings and apply threshold or gamma treatment to BGRA pixel buffers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxriZo.Core.Impresion
{
    public static class FormatoFechaDocumento
    {
        public const string PatronFechaHora = "dd/MM/yyyy hh:mm tt";
        public const string PatronSoloFecha = "dd/MM/yyyy";
        public const string PatronSoloHora = "hh:mm tt";
        public const string PatronFechaHoraSegundos = "dd/MM/yyyy hh:mm:ss tt";
        /// <summary>
        /// Built once when the class initializes, before any formatting method runs, and shared by
        /// all of them; being read-only, callers cannot change the shared format.
        /// </summary>
        public static readonly CultureInfo Cultura = ConstruirCultura();
        private static CultureInfo ConstruirCultura()
        {
            // Cloning is required because InvariantCulture itself is read-only and its
            // DateTimeFormat cannot be edited.
            CultureInfo cultura = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            DateTimeFormatInfo formato = cultura.DateTimeFormat;
            formato.AMDesignator = "a. m.";
            formato.PMDesignator = "p. m.";
            formato.DateSeparator = "/";
            formato.TimeSeparator = ":";
            formato.ShortDatePattern = PatronSoloFecha;
            formato.ShortTimePattern = PatronSoloHora;
            formato.LongTimePattern = "hh:mm:ss tt";
            formato.FullDateTimePattern = PatronFechaHoraSegundos;
            // .NET month arrays must hold 13 entries, so the thirteenth is left empty.
            formato.MonthNames = new string[] { "enero", "febrero", "marzo", "abril", "mayo", "junio", "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre", "" };
            formato.AbbreviatedMonthNames = new string[] { "ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic", "" };
            // The genitive names are set too, so patterns with a day next to the month name still
            // show these names.
            formato.MonthGenitiveNames = formato.MonthNames;
            formato.AbbreviatedMonthGenitiveNames = formato.AbbreviatedMonthNames;
            formato.DayNames = new string[] { "domingo", "lunes", "martes", "miércoles", "jueves", "viernes", "sábado" };
            formato.AbbreviatedDayNames = new string[] { "dom", "lun", "mar", "mié", "jue", "vie", "sáb" };
            formato.ShortestDayNames = formato.AbbreviatedDayNames;
            return CultureInfo.ReadOnly(cultura);
        }
        public static string FechaHora(DateTime fecha)
        {
            return fecha.ToString(PatronFechaHora, Cultura);
        }
        public static string SoloFecha(DateTime fecha)
        {
            return fecha.ToString(PatronSoloFecha, Cultura);
        }
        public static string SoloHora(DateTime fecha)
        {
            return fecha.ToString(PatronSoloHora, Cultura);
        }
        /// <summary>
        /// Midnight exactly counts as "no time": a value stored as a bare date and one at 00:00
        /// cannot be told apart.
        /// </summary>
        public static bool TraeHora(DateTime fecha)
        {
            return fecha.TimeOfDay != TimeSpan.Zero;
        }
        /// <summary>
        /// Prints only the date when the value is at midnight, otherwise date plus 12-hour time.
        /// </summary>
        public static string FechaHoraSiLaTrae(DateTime fecha)
        {
            if (!TraeHora(fecha))
            {
                return SoloFecha(fecha);
            }
            return FechaHora(fecha);
        }
        /// <summary>
        /// Gives an empty string for values at midnight, so a time column stays blank for date-only
        /// values.
        /// </summary>
        public static string SoloHoraSiLaTrae(DateTime fecha)
        {
            if (!TraeHora(fecha))
            {
                return string.Empty;
            }
            return SoloHora(fecha);
        }
        public static string FechaHoraSegundos(DateTime fecha)
        {
            return fecha.ToString(PatronFechaHoraSegundos, Cultura);
        }
        /// <summary>
        /// The nullable overloads map a missing value to an empty string instead of throwing.
        /// </summary>
        public static string FechaHora(DateTime? fecha)
        {
            if (!fecha.HasValue)
            {
                return string.Empty;
            }
            return FechaHora(fecha.Value);
        }
        public static string SoloFecha(DateTime? fecha)
        {
            if (!fecha.HasValue)
            {
                return string.Empty;
            }
            return SoloFecha(fecha.Value);
        }
        public static string SoloHora(DateTime? fecha)
        {
            if (!fecha.HasValue)
            {
                return string.Empty;
            }
            return SoloHora(fecha.Value);
        }
        /// <summary>
        /// Used for untyped values such as data-row cells; both null and DBNull become an empty
        /// string.
        /// </summary>
        public static string DeValor(object valor)
        {
            if (valor == null || valor == DBNull.Value)
            {
                return string.Empty;
            }
            if (valor is DateTime)
            {
                DateTime fecha = (DateTime)valor;
                return FechaHora(fecha);
            }
            if (valor is DateTimeOffset)
            {
                DateTimeOffset desplazada = (DateTimeOffset)valor;
                // Takes the offset's own clock time and discards the offset; it does not convert
                // to local time.
                return FechaHora(desplazada.DateTime);
            }
            // Other values are read as text using the same culture, so day comes before month and
            // text in this module's own output format reads back correctly.
            string texto = valor.ToString() ?? string.Empty;
            DateTime leida;
            if (!DateTime.TryParse(texto, Cultura, DateTimeStyles.None, out leida))
            {
                // Text that is not a date is returned unchanged instead of being blanked.
                return texto;
            }
            return FechaHora(leida);
        }
    }
    /// <summary>
    /// Widths are in hundredths of an inch; Util is the width between margins, split into
    /// AnchoCaption plus AnchoValor, and Guiones is how many characters fit across Util. Ajuste
    /// tells how the requested settings ended, and Motivo holds the user-facing warnings, empty
    /// when nothing was rejected.
    /// </summary>
    public sealed record Geometria(int MargenIzquierdo, int MargenDerecho, int Util, int AnchoCaption, int AnchoValor, int Guiones, float Puntos, float AnchoCaracter, AjusteGeometria Ajuste, string Motivo)
    {
        public int Columnas
        {
            get
            {
                // The negated comparison also returns 0 when the width is NaN, not only when it is
                // zero or negative.
                if (!(AnchoCaracter > 0f))
                {
                    return 0;
                }
                return (int)((float)Util / AnchoCaracter);
            }
        }
        public int CaracteresValor
        {
            get
            {
                if (!(AnchoCaracter > 0f))
                {
                    return 0;
                }
                return (int)((float)AnchoValor / AnchoCaracter);
            }
        }
        /// <summary>
        /// Eleven characters is the width of a full amount, as
        /// GeometriaDocumento.MinimoCaracteresValor states.
        /// </summary>
        public bool CabeEnColumnaDeValor => (float)AnchoValor >= 11f * AnchoCaracter;
        public bool Rechazado
        {
            get
            {
                AjusteGeometria ajuste = Ajuste;
                return ajuste == AjusteGeometria.MargenRechazado || ajuste == AjusteGeometria.LetraRechazada || ajuste == AjusteGeometria.AmbosRechazados;
            }
        }
    }
    /// <summary>
    /// Converts a font size in points to a character width in hundredths of an inch and checks
    /// margins and font size against that width.
    /// </summary>
    public static class GeometriaDocumento
    {
        public const float PuntosBase = 8f;
        public const float AnchoRelativoConsolas = 0.5498f;
        public const int MinimoCaracteresValor = 11;
        public const float PuntosMinimo = 5f;
        public const float PuntosMaximo = 14f;
        public const int MargenMinimoHoja = 25;
        public static float AnchoCaracter(float puntos)
        {
            // Points divided by 72 gives inches, times 100 gives hundredths; at 8 pt that is
            // 0.5498 * 8 / 72 * 100, about 6.109.
            return AnchoRelativoConsolas * puntos / 72f * 100f;
        }
        public static int AnchoDeUnImporte(float puntos)
        {
            // Rounded up so an amount never gets less room than it needs; at 8 pt, 11 * 6.109 =
            // 67.2, which becomes 68.
            return (int)Math.Ceiling(11f * AnchoCaracter(puntos));
        }
        public static Geometria Resolver(int pageWidth, int margenFabrica, int anchoCaptionFabrica, int utilFabrica, bool esTermico, int? margenIzquierdo = null, int? margenDerecho = null, float? puntos = null)
        {
            // Font-size warnings and margin warnings are kept apart so each can reject its own
            // setting and the Ajuste result can tell which one failed.
            string avisos = string.Empty;
            string avisosMargen = string.Empty;
            float tamano = 8f;
            // A missing, zero or negative size counts as "not requested" and produces no warning.
            bool pidioTamano = puntos.HasValue && puntos.Value > 0f;
            if (pidioTamano)
            {
                float pedido = puntos.Value;
                if (pedido < 5f || pedido > 14f)
                {
                    avisos = $"El tamaño de letra capturado ({pedido:0.#} pt) queda fuera del rango en que un " + 
                        $"ticket sigue siendo legible ({5f:0.#} a {14f:0.#} pt). Se " + 
                        $"imprime con el de siempre ({8f:0.#} pt).";
                }
                else
                {
                    tamano = pedido;
                }
            }
            int izquierdo = margenIzquierdo ?? margenFabrica;
            int derecho = margenDerecho ?? margenFabrica;
            // Margins equal to the factory value count as unconfigured even when they were passed
            // explicitly.
            bool porConfiguracion = izquierdo != margenFabrica || derecho != margenFabrica;
            if (porConfiguracion)
            {
                // A thermal roll never goes below its factory margin; a sheet only needs the fixed
                // floor of 25 hundredths.
                int piso = esTermico ? margenFabrica : 25;
                if (izquierdo < piso || derecho < piso)
                {
                    avisosMargen = esTermico ? $"En rollo el margen no puede bajar de {margenFabrica} centésimas: ése ya es el " + 
                        "que deja el contenido dentro de lo que el cabezal alcanza, y por debajo la impresora recorta el borde derecho —donde va la columna de importes— sin avisar. Se imprime con el margen de siempre." : $"En hoja el margen no puede bajar de {25} centésimas (un cuarto de " + 
                        "pulgada): por debajo casi ninguna impresora imprime y lo que queda fuera se pierde. Se imprime con el margen de siempre.";
                }
            }
            // The width check only runs when the margin floor passed; it always measures against
            // the 8 pt amount width, even if a larger font was asked for.
            if (avisosMargen.Length == 0 & porConfiguracion)
            {
                int candidato = pageWidth - izquierdo - derecho;
                if (candidato <= 0 || candidato < AnchoDeUnImporte(8f))
                {
                    avisosMargen = $"Con esos márgenes quedan {Math.Max(0, candidato)} centésimas utilizables y un " + 
                        $"importe completo necesita {AnchoDeUnImporte(8f)}. La impresora lo " + 
                        "recortaría y 1,234.00 se leería como 234.00. Se imprime con el margen de siempre.";
                }
            }
            // Any margin rejection restores both margins, not just the one that failed.
            if (avisosMargen.Length > 0)
            {
                izquierdo = margenFabrica;
                derecho = margenFabrica;
            }
            // The requested font is checked against the margins that survived above, so a rejected
            // margin makes it measure against the factory width. Example: 100 of usable width at
            // 14 pt needs ceil(11 * 10.69) = 118, so the font falls back to 8 pt.
            if (avisos.Length == 0 & pidioTamano && tamano != 8f)
            {
                int disponible = pageWidth - izquierdo - derecho;
                if (disponible < AnchoDeUnImporte(tamano))
                {
                    avisos = $"Con letra de {tamano:0.#} pt un importe completo necesita {AnchoDeUnImporte(tamano)} " + 
                        $"centésimas y solo quedan {Math.Max(0, disponible)}. La impresora lo " + 
                        $"recortaría. Se imprime con la letra de siempre ({8f:0.#} pt).";
                }
            }
            if (avisos.Length > 0)
            {
                tamano = 8f;
            }
            int util = pageWidth - izquierdo - derecho;
            // The factory caption width is scaled by how the usable width changed; caption 120 of
            // factory 260 with a usable 250 gives 120 * 250 / 260 = 115.4, rounded to 115.
            int caption = ((utilFabrica > 0) ? 
            ((int)Math.Round((double)anchoCaptionFabrica * (double)util / utilFabrica, MidpointRounding.AwayFromZero)) : 
            anchoCaptionFabrica);
            // If the caption would take the whole line, it is halved so the value column keeps
            // room.
            if (caption >= util)
            {
                caption = Math.Max(0, util / 2);
            }
            float anchoC = AnchoCaracter(tamano);
            // At 8 pt with 250 usable, 250 / 6.109 = 40.9 truncates to 40 characters.
            int guiones = ((anchoC > 0f) ? 
            ((int)((float)util / anchoC)) : 
            0);
            bool conAvisos = avisosMargen.Length > 0;
            bool conAjuste = avisos.Length > 0;
            AjusteGeometria ajuste;
            // Rejections take priority over Configurado; Configurado only appears when every
            // requested change was accepted.
            if (conAvisos & conAjuste)
            {
                ajuste = AjusteGeometria.AmbosRechazados;
            }
            else if (conAvisos)
            {
                ajuste = AjusteGeometria.MargenRechazado;
            }
            else if (conAjuste)
            {
                ajuste = AjusteGeometria.LetraRechazada;
            }
            else if (porConfiguracion || (pidioTamano && tamano != 8f))
            {
                ajuste = AjusteGeometria.Configurado;
            }
            else
            {
                ajuste = AjusteGeometria.Ninguno;
            }
            // A space joins the two warnings only when both exist; Trim removes nothing else.
            string separador = ((conAvisos & conAjuste) ? " " : string.Empty);
            string motivo = (avisosMargen + separador + avisos).Trim();
            // AnchoValor is the remainder after the caption, so caption plus value always equal
            // util.
            return new Geometria(izquierdo, derecho, util, caption, util - caption, guiones, tamano, anchoC, ajuste, motivo);
        }
    }
    /// <summary>
    /// Nivel and AltoMm are expected in 1 to 10 and 8 to 60 millimetres; values read through Leer
    /// are already clamped to those ranges.
    /// </summary>
    public readonly record struct AjusteImagen(TratamientoImagen Tratamiento, int Nivel, int AltoMm)
    {
        /// <summary>
        /// Matches the defaults ImagenTermica uses when a stored string is empty or unreadable.
        /// </summary>
        public static AjusteImagen Omision => new AjusteImagen(TratamientoImagen.Original, 5, 14);
        public static AjusteImagen Leer(string tratamiento, string nivel, string altoMm)
        {
            return new AjusteImagen(ImagenTermica.LeerTratamiento(tratamiento), ImagenTermica.LeerNivel(nivel), ImagenTermica.LeerAltoMm(altoMm));
        }
        public float AltoCentesimas => ImagenTermica.AltoCentesimas(AltoMm);
        /// <summary>
        /// Defaults are saved as empty strings, so Leer on the result rebuilds the same settings;
        /// Omision saves as three empty strings.
        /// </summary>
        public (string Tratamiento, string Nivel, string AltoMm) ValoresParaGuardar()
        {
            // Clamped here because a value built directly with the constructor is not
            // range-checked.
            int nivel = Math.Clamp(Nivel, 1, 10);
            int alto = Math.Clamp(AltoMm, 8, 60);
            string texto = ((Tratamiento == TratamientoImagen.Original) ? 
            string.Empty : 
            ImagenTermica.Clave(Tratamiento));
            string valor = ((nivel == 5) ? 
            string.Empty : 
            nivel.ToString(System.Globalization.CultureInfo.InvariantCulture));
            string texto2 = ((alto == 14) ? 
            string.Empty : 
            alto.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return (Tratamiento: texto, Nivel: valor, AltoMm: texto2);
        }
    }
    public static class ImagenTermica
    {
        private const string ClaveOriginal = "ORIGINAL";
        private const string ClaveBlancoNegro = "BLANCO_NEGRO";
        private const string ClaveGrises = "GRISES";
        public const int NivelMinimo = 1;
        public const int NivelMaximo = 10;
        public const int NivelOmision = 5;
        public const int AltoMinimoMm = 8;
        public const int AltoMaximoMm = 60;
        public const int AltoOmisionMm = 14;
        public const int PuntosPorPulgadaTermica = 203;
        /// <summary>
        /// Any treatment other than the two named ones, Original included, maps to the ORIGINAL
        /// key.
        /// </summary>
        public static string Clave(TratamientoImagen tratamiento)
        {
            return tratamiento switch
            {
                TratamientoImagen.BlancoNegro => ClaveBlancoNegro, 
                TratamientoImagen.Grises => ClaveGrises, 
                _ => ClaveOriginal, 
            };
        }
        /// <summary>
        /// Case and surrounding spaces are ignored; unknown or null text reads as Original.
        /// </summary>
        public static TratamientoImagen LeerTratamiento(string valor)
        {
            string texto = (valor ?? string.Empty).Trim();
            if (texto.Equals(ClaveBlancoNegro, StringComparison.OrdinalIgnoreCase))
            {
                return TratamientoImagen.BlancoNegro;
            }
            if (texto.Equals(ClaveGrises, StringComparison.OrdinalIgnoreCase))
            {
                return TratamientoImagen.Grises;
            }
            return TratamientoImagen.Original;
        }
        public static int LeerNivel(string valor)
        {
            return LeerEntero(valor, 5, 1, 10);
        }
        public static int LeerAltoMm(string valor)
        {
            return LeerEntero(valor, 14, 8, 60);
        }
        /// <summary>
        /// Millimetres to hundredths of an inch: 14 mm gives 14 * 100 / 25.4 = 55.1, stored as 55.
        /// </summary>
        public static float AltoCentesimas(int altoMm)
        {
            return (float)Math.Round((double)Math.Clamp(altoMm, 8, 60) * 100.0 / 25.4, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Grey values below this become black; level 1 gives 115 and level 10 gives 250, so higher
        /// levels turn more of the image black.
        /// </summary>
        public static int Umbral(int nivel)
        {
            return 100 + 15 * Math.Clamp(nivel, 1, 10);
        }
        /// <summary>
        /// Exponent from 1.3 at level 1 to 4.0 at level 10; exponents above 1 darken mid-tones, so
        /// 128 at level 5 (2.5) maps to about 46.
        /// </summary>
        public static double Gamma(int nivel)
        {
            return 1.0 + 0.3 * (double)Math.Clamp(nivel, 1, 10);
        }
        /// <summary>
        /// Rewrites the buffer in place as opaque grey; nothing is allocated for the image itself.
        /// </summary>
        public static void Aplicar(byte[] bgra, int ancho, int alto, int stride, TratamientoImagen tratamiento, int nivel)
        {
            // Returns before any checks, so Original accepts even a null buffer.
            if (tratamiento == TratamientoImagen.Original)
            {
                return;
            }
            if (bgra == null)
            {
                throw new ArgumentNullException("bgra");
            }
            if (ancho <= 0 || alto <= 0)
            {
                return;
            }
            if (stride < ancho * 4)
            {
                throw new ArgumentOutOfRangeException("stride");
            }
            // The last row needs only ancho * 4 bytes, not a full stride; the sum is in long so
            // large images cannot overflow int.
            if ((long)stride * (alto - 1) + ancho * 4L > bgra.Length)
            {
                throw new ArgumentException("El búfer es más chico que la imagen.", "bgra");
            }
            // A 256-entry table maps each grey level once, so the pixel loop only does one lookup
            // per pixel.
            byte[] pixel = new byte[256];
            if (tratamiento == TratamientoImagen.BlancoNegro)
            {
                int umbral = Umbral(nivel);
                for (int gris = 0; gris < 256; gris++)
                {
                    pixel[gris] = ((gris < umbral) ? 
                    ((byte)0) : 
                    ((byte)255));
                }
            }
            else
            {
                double exponente = Gamma(nivel);
                for (int gris2 = 0; gris2 < 256; gris2++)
                {
                    pixel[gris2] = (byte)Math.Round(255.0 * Math.Pow((double)gris2 / 255.0, exponente), MidpointRounding.AwayFromZero);
                }
            }
            for (int fila = 0; fila < alto; fila++)
            {
                int inicio = fila * stride;
                for (int columna = 0; columna < ancho; columna++)
                {
                    int posicion = inicio + columna * 4;
                    // Rows start at fila * stride, so padding bytes past ancho * 4 are left
                    // untouched.
                    byte gris3 = pixel[Luminancia(bgra[posicion], bgra[posicion + 1], bgra[posicion + 2], bgra[posicion + 3])];
                    bgra[posicion] = gris3;
                    bgra[posicion + 1] = gris3;
                    bgra[posicion + 2] = gris3;
                    // Alpha was already folded into the grey level, so the pixel is made fully
                    // opaque.
                    bgra[posicion + 3] = byte.MaxValue;
                }
            }
        }
        /// <summary>
        /// Fits the image inside a box given in hundredths of an inch at the printer's dots per
        /// inch, keeping proportions and never enlarging.
        /// </summary>
        public static (int ancho, int alto) TamanoDestino(int anchoOrigen, int altoOrigen, float anchoCajaCentesimas, float altoCajaCentesimas, int puntosPorPulgada)
        {
            // Non-positive source sizes are returned clamped to zero and not scaled.
            if (anchoOrigen <= 0 || altoOrigen <= 0)
            {
                return (ancho: Math.Max(0, anchoOrigen), alto: Math.Max(0, altoOrigen));
            }
            if (anchoCajaCentesimas <= 0f || altoCajaCentesimas <= 0f || puntosPorPulgada <= 0)
            {
                return (ancho: anchoOrigen, alto: altoOrigen);
            }
            // Example: a 280 by 55 box at 203 dpi allows 568 by 111 dots; a 1000 by 500 source
            // scales by min(0.568, 0.222) = 0.222 to 222 by 111.
            int maximoAncho = Math.Max(1, (int)Math.Floor((double)anchoCajaCentesimas / 100.0 * (double)puntosPorPulgada));
            int maximoAlto = Math.Max(1, (int)Math.Floor((double)altoCajaCentesimas / 100.0 * (double)puntosPorPulgada));
            double factor = Math.Min(1.0, Math.Min((double)maximoAncho / (double)anchoOrigen, (double)maximoAlto / (double)altoOrigen));
            if (factor >= 1.0)
            {
                return (ancho: anchoOrigen, alto: altoOrigen);
            }
            // The clamp keeps rounding from pushing a side past the box or down to zero.
            int ancho = Math.Clamp((int)Math.Round((double)anchoOrigen * factor, MidpointRounding.AwayFromZero), 1, maximoAncho);
            int alto = Math.Clamp((int)Math.Round((double)altoOrigen * factor, MidpointRounding.AwayFromZero), 1, maximoAlto);
            return (ancho: ancho, alto: alto);
        }
        /// <summary>
        /// Blends the pixel over white by its alpha, then weights red, green and blue by 0.299,
        /// 0.587 and 0.114; the +127 and +500 round the integer divisions. A fully transparent
        /// pixel gives 255, white.
        /// </summary>
        private static int Luminancia(byte b, byte g, byte r, byte a)
        {
            int mezclaR = (r * a + 255 * (255 - a) + 127) / 255;
            int mezclaG = (g * a + 255 * (255 - a) + 127) / 255;
            int mezclaB = (b * a + 255 * (255 - a) + 127) / 255;
            return (299 * mezclaR + 587 * mezclaG + 114 * mezclaB + 500) / 1000;
        }
        /// <summary>
        /// Decimals round half away from zero before clamping: "7.5" gives 8 and "-3" gives the
        /// minimum. Commas are not accepted, so "7,5" falls back to the default.
        /// </summary>
        private static int LeerEntero(string valor, int omision, int minimo, int maximo)
        {
            string texto = (valor ?? string.Empty).Trim();
            if (texto.Length == 0)
            {
                return omision;
            }
            decimal numero;
            if (!decimal.TryParse(texto, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out numero))
            {
                return omision;
            }
            return (int)Math.Clamp(Math.Round(numero, MidpointRounding.AwayFromZero), minimo, maximo);
        }
    }
    /// <summary>
    /// Whitespace is trimmed on construction, so a blank location counts as having none.
    /// </summary>
    public readonly struct LineaSurtido
    {
        public string Ubicacion { get; }
        public string Clave { get; }
        public string Descripcion { get; }
        public decimal Manda { get; }
        public decimal Pedido { get; }
        /// <summary>
        /// A line is short when less is sent than ordered; a line with nothing sent is short too,
        /// unless the order was zero or less.
        /// </summary>
        public bool Corto => Manda < Pedido;
        public bool SinNada => Manda <= decimal.Zero;
        public bool SinUbicacion => Ubicacion.Length == 0;
        public LineaSurtido(string ubicacion, string clave, string descripcion, decimal manda, decimal pedido)
        {
            Ubicacion = (ubicacion ?? string.Empty).Trim();
            Clave = (clave ?? string.Empty).Trim();
            Descripcion = (descripcion ?? string.Empty).Trim();
            Manda = manda;
            Pedido = pedido;
        }
    }
    public sealed class DatosListaSurtido
    {
        public int IdOrden { get; set; }
        public DateTime Fecha { get; set; }
        public bool PorRecorrido { get; set; }
        public string Titulo { get; set; } = string.Empty;
        public string Folio { get; set; } = string.Empty;
        public string AlmacenSurte { get; set; } = string.Empty;
        public string AlmacenPide { get; set; } = string.Empty;
        public string Usuario { get; set; } = string.Empty;
        public IReadOnlyList<LineaSurtido> Lineas { get; set; } = Array.Empty<LineaSurtido>();
        /// <summary>
        /// Character width of the printed list, 40 unless set.
        /// </summary>
        public int Columnas { get; set; } = 40;
    }
}
