namespace IxriZo.Core.Bancos
{
    using System.Globalization;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>Un renglón que no se pudo leer: para que lo que se bota se muestre, no se calle.</summary>
    /// <param name="Fila">El número de fila del archivo (1 es la primera), que es lo que el usuario busca al abrir su archivo.</param>
    /// <param name="Motivo">Por qué no entró, en lenguaje de dueño.</param>
    public sealed record RechazoEstadoCuenta(int Fila, string Motivo);

    /// <summary>El resultado de leer un archivo entero: lo bueno y, aparte y a la vista, lo que se descartó y por qué.</summary>
    /// <param name="Renglones">Los movimientos completos, en el orden del archivo.</param>
    /// <param name="Rechazos">Lo que no se pudo leer y por qué: se muestra al usuario, no se entierra.</param>
    /// <param name="FilasVacias">Cuántas filas venían vacías del todo.</param>
    public sealed record LecturaEstadoCuenta(
        IReadOnlyList<RenglonEstadoCuenta> Renglones,
        IReadOnlyList<RechazoEstadoCuenta> Rechazos,
        int FilasVacias);

    /// <summary>
    /// Lee un archivo exportado de un banco y lo vuelve renglones: del texto a las columnas (con sus comillas y separadores) y de las
    /// columnas que indicó el usuario a los significados (qué columna es la fecha, cuál el cargo…), con cada renglón revisado y con la
    /// huella que lo identifica.
    /// </summary>
    public static partial class EstadoCuentaLector
    {
        /// <summary>El tope de la descripción de un movimiento.</summary>
        public const int MaximoDescripcion = 250;

        /// <summary>El tope de la referencia bancaria.</summary>
        public const int MaximoReferencia = 100;

        // Las fechas que puede traer un movimiento cuando lo guardó Excel como fecha y no como texto.
        private static readonly string[] FormatosExcel = { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss" };

        /// <summary>
        /// Partir el texto en columnas, respetando las comillas: un «libro, el banco» cabe dentro del campo y no cuenta como columna.
        /// </summary>
        /// <param name="separador">
        /// El de las columnas; si no se da, lo deduce de las primeras filas: entre tabulador, punto y coma y coma gana el que más aparece.
        /// </param>
        /// <returns>Las filas, en el orden del archivo, con sus columnas ya recortadas, vacías o cortas según venía el archivo.</returns>
        public static IReadOnlyList<string[]> PartirTexto(IEnumerable<string> lineas, char? separador = null)
        {
            List<string> filas = (lineas ?? Enumerable.Empty<string>()).ToList();
            char sep = separador ?? DeducirSeparador(filas);

            // Each line is split with the same separator, so a null line comes back as one empty
            // column and the row count always matches the input.
            return filas.Select(l => PartirLinea(l ?? "", sep)).ToList();
        }

        /// <summary>
        /// El separador del archivo: en las primeras filas no vacías, fuera de comillas, gana el que más aparece (empate: tabulador,
        /// luego punto y coma, luego coma).
        /// </summary>
        public static char DeducirSeparador(IReadOnlyList<string> lineas)
        {
            Dictionary<char, int> cuenta = new() { ['\t'] = 0, [';'] = 0, [','] = 0 };

            foreach (string t in lineas.Where(x => !string.IsNullOrWhiteSpace(x)).Take(20))
            {
                bool dentro = false;
                foreach (char c in t)
                {
                    // A quote toggles the state, so a doubled quote inside a field toggles twice
                    // and leaves the count unaffected.
                    if (c == '"') { dentro = !dentro; }
                    else if (!dentro && cuenta.ContainsKey(c)) { cuenta[c]++; }
                }
            }

            // Ties go to tab, then semicolon, then comma; with no lines at all every count is zero
            // and tab is returned.
            return cuenta.OrderByDescending(k => k.Value).ThenBy(k => k.Key == '\t' ? 0 : k.Key == ';' ? 1 : 2).First().Key;
        }

        /// <summary>Una línea en columnas, respetando las comillas y la comilla doble «""» como comilla pegada adentro.</summary>
        /// <returns>Las columnas ya recortadas de los blancos de los lados, en el orden de la línea.</returns>
        public static string[] PartirLinea(string linea, char sep)
        {
            List<string> celdas = new();
            StringBuilder actual = new();
            bool entreComillas = false;

            for (int i = 0; i < linea.Length; i++)
            {
                char c = linea[i];

                if (entreComillas)
                {
                    // A doubled quote inside quotes is one literal quote; the index skips its
                    // partner so the partner does not close the field.
                    if (c == '"' && i + 1 < linea.Length && linea[i + 1] == '"') { actual.Append('"'); i++; }
                    else if (c == '"') { entreComillas = false; }
                    else { actual.Append(c); }
                }
                else if (c == '"') { entreComillas = true; }
                else if (c == sep)
                {
                    celdas.Add(actual.ToString().Trim());
                    actual.Clear();
                }
                else { actual.Append(c); }
            }

            // The last cell is always added, so an empty line yields one empty column and a
            // trailing separator yields a final empty column.
            celdas.Add(actual.ToString().Trim());

            return celdas.ToArray();
        }

        /// <summary>
        /// Las filas de datos, revisadas según el formato que dio el usuario: cada movimiento queda completo con su huella, o descartado
        /// con su motivo. Las filas de encabezado se saltan y las filas en blanco solo se cuentan.
        /// </summary>
        public static LecturaEstadoCuenta Leer(IReadOnlyList<string[]> filas, FormatoEstadoCuenta f)
        {
            List<RenglonEstadoCuenta> renglones = new();
            List<RechazoEstadoCuenta> rechazos = new();
            int vacias = 0;

            string? invalido = ValidarFormato(f);
            // A bad format gives no rows and one rejection at row 0, which no real file row can
            // have, so it reads as a whole-file problem.
            if (invalido is not null) { return new LecturaEstadoCuenta(renglones, new[] { new RechazoEstadoCuenta(0, invalido) }, 0); }

            // La ocurrencia es por huella dentro del archivo: dos cobros iguales el mismo día son dos filas, no un duplicado.
            Dictionary<string, int> contador = new(StringComparer.Ordinal);

            // Header rows are skipped by index, and the row number stays 1-based from the top of
            // the file, so row numbers keep counting the header lines.
            for (int i = f.FilasEncabezado; i < (filas?.Count ?? 0); i++)
            {
                string[] c = filas![i] ?? Array.Empty<string>();
                // Columns are 1-based and a missing or out-of-range column reads as empty text
                // rather than failing; for example, column 3 in a two-cell row gives "".
                string Celda(int? col) => col is { } j && j - 1 < c.Length ? (c[j - 1] ?? "").Trim() : "";
                int fila = i + 1;

                // A row where every cell is blank counts as empty and never becomes a rejection.
                if (c.All(string.IsNullOrWhiteSpace))
                {
                    vacias++;
                    continue;
                }

                string fecha = Celda(f.ColFecha);
                decimal cargo = 0, abono = 0;
                string? motivo = null;

                if (f.ColImporte is { } col)
                {
                    string texto = Celda(col);
                    if (texto.Length > 0)
                    {
                        if (!TryImporte(texto, f.SeparadorDecimal, out decimal valor))
                        {
                            motivo = $"el importe «{texto}» no se puede leer";
                        }
                        else if (valor < 0)
                        {
                            // With a single signed column, the flag decides which side a negative
                            // amount belongs to; for example, -85.00 becomes a charge of 85.00
                            // when negatives are charges, and a deposit otherwise.
                            if (f.ImporteNegativoEsCargo) { cargo = -valor; } else { abono = -valor; }
                        }
                        else if (f.ImporteNegativoEsCargo) { abono = valor; }
                        else { cargo = valor; }
                    }
                }
                else
                {
                    string tc = Celda(f.ColCargo), ta = Celda(f.ColAbono);
                    // If the charge fails to parse, the deposit is not read, so only the first
                    // unreadable value is reported.
                    if (tc.Length > 0 && !TryImporte(tc, f.SeparadorDecimal, out cargo)) { motivo = $"el cargo «{tc}» no se puede leer"; }
                    else if (ta.Length > 0 && !TryImporte(ta, f.SeparadorDecimal, out abono)) { motivo = $"el abono «{ta}» no se puede leer"; }

                    // Separate columns may carry signs, so both sides are taken as magnitudes; a
                    // "-85.00" charge is a charge of 85.00.
                    cargo = Math.Abs(cargo);
                    abono = Math.Abs(abono);
                }

                if (motivo is not null)
                {
                    // The reason texts are built in lower case, and this capitalises the first
                    // letter and adds the final period.
                    rechazos.Add(new RechazoEstadoCuenta(fila, char.ToUpperInvariant(motivo[0]) + motivo[1..] + "."));
                }
                else if (cargo == 0m && abono == 0m)
                {
                    rechazos.Add(new RechazoEstadoCuenta(fila, "Sin cargo ni abono: no es un movimiento (saldo, título o renglón informativo)."));
                }
                else if (cargo != 0m && abono != 0m)
                {
                    rechazos.Add(new RechazoEstadoCuenta(fila, "Trae cargo Y abono: no se sabe si entró o salió dinero."));
                }
                else if (Math.Round(cargo + abono, 2) != cargo + abono)
                {
                    rechazos.Add(new RechazoEstadoCuenta(fila, "El importe trae más de dos decimales."));
                }
                else if (!TryFecha(fecha, f.FormatoFecha, out DateTime cuando))
                {
                    rechazos.Add(new RechazoEstadoCuenta(fila, fecha.Length == 0 ? "Sin fecha." : $"La fecha «{fecha}» no tiene el formato {f.FormatoFecha}."));
                }
                else
                {
                    string concepto = Recortar(Celda(f.ColDescripcion), MaximoDescripcion);
                    string referencia = Recortar(Celda(f.ColReferencia), MaximoReferencia);

                    string baseHuella = BaseHuella(cuando, concepto, referencia, cargo, abono);
                    // The first time a base appears it gets occurrence 1 and the second gets 2, so
                    // two identical payments on the same day keep separate fingerprints, and
                    // reloading the same file reproduces the same ones.
                    contador.TryGetValue(baseHuella, out int ocurrencia);
                    contador[baseHuella] = ++ocurrencia;

                    renglones.Add(new RenglonEstadoCuenta(fila, cuando, concepto, referencia, cargo, abono, Huella(baseHuella, ocurrencia)));
                }
            }

            return new LecturaEstadoCuenta(renglones, rechazos, vacias);
        }

        /// <summary>La fecha del renglón: el formato que dijo el usuario, y si no, los que Excel guarda por su cuenta.</summary>
        public static bool TryFecha(string? s, string formato, out DateTime fecha)
        {
            fecha = default;
            string t = (s ?? "").Trim();
            if (t.Length == 0) { return false; }

            // El formato del archivo, primero con la cultura invariante y después con la de México.
            CultureInfo cultura = CultureInfo.GetCultureInfo("es-MX");

            foreach (CultureInfo c in new[] { CultureInfo.InvariantCulture, cultura })
            {
                // Parsing is tried with the invariant culture first and then es-MX, which matters
                // only for formats with culture-dependent names, such as month names.
                if (DateTime.TryParseExact(t, formato, c, DateTimeStyles.AllowWhiteSpaces, out fecha))
                {
                    fecha = fecha.Date;
                    // The first format that parses decides the result: a year outside 2000–2100
                    // rejects the date without trying the Excel formats.
                    return fecha.Year is >= 2000 and <= 2100; // un año mal tecleado no entra como movimiento
                }
            }

            // Las fechas que Excel guardó como fecha llegan como texto con guiones.
            if (DateTime.TryParseExact(t, FormatosExcel, CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha))
            {
                fecha = fecha.Date;
                return fecha.Year is >= 2000 and <= 2100;
            }

            return false;
        }

        /// <summary>
        /// Un importe del archivo: «$ 1,234.50»; «(85.00)» y «85.00-» son negativos como «-85.00»; el separador de los miles fuera;
        /// y con letras u otros signos no hay número que leer.
        /// </summary>
        public static bool TryImporte(string? s, char separadorDecimal, out decimal valor)
        {
            valor = 0m;
            string t = (s ?? "").Trim().Replace("$", "").Replace(" ", "").Replace("\u00A0", "");
            if (t.Length == 0) { return false; }

            bool negativo = false;

            // Parentheses are removed before the trailing and leading minus signs, and each sign
            // flips the result, so "(85.00-)" comes out positive.
            if (t.StartsWith("(") && t.EndsWith(")")) { negativo = true; t = t[1..^1]; }
            if (t.EndsWith("-")) { negativo = !negativo; t = t[..^1]; }
            if (t.StartsWith("-")) { negativo = !negativo; t = t[1..]; }
            if (t.StartsWith("+")) { t = t[1..]; }

            char miles = separadorDecimal == '.' ? ',' : '.';
            // Whichever of comma or period is not the decimal separator is treated as the
            // thousands mark and removed; with a comma decimal, "1.234,50" becomes "1234.50".
            t = t.Replace(miles.ToString(), "");
            if (separadorDecimal == ',') { t = t.Replace(',', '.'); }

            // Only digits and at most one point may remain, so letters, currency codes or a second
            // sign make the amount unreadable instead of being dropped silently.
            if (t.Length == 0 || t.Any(ch => !char.IsDigit(ch) && ch != '.') || t.Count(ch => ch == '.') > 1) { return false; }

            if (!decimal.TryParse(t, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out valor)) { return false; }
            if (negativo) { valor = -valor; }
            return true;
        }

        // Corta el texto a su tope de caracteres.
        private static string Recortar(string s, int max) => s.Length <= max ? s : s[..max];
        /// <summary>
        /// Trims the text, converts it to upper case and collapses runs of spaces into one; tabs
        /// and other whitespace are left as they are.
        /// </summary>
        internal static string Normalizar(string? x) => string.Join(" ", (x ?? "").Trim().ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));

        /// <summary>
        /// La base de la huella del renglón: qué identifica al movimiento. Son solo los datos del archivo, así volver a cargar el mismo
        /// rango reconoce lo ya cargado.
        /// </summary>
        /// <remarks>
        /// Descripción y referencia en mayúsculas y con los espacios normalizados; el cargo y el abono en dos decimales.
        /// </remarks>
        public static string BaseHuella(DateTime fecha, string descripcion, string referencia, decimal cargo, decimal abono)
        {
            const string sep = "|";

            // The fields are in a fixed order with fixed formats, so the same movement always
            // gives the same base: for example, 20240105|PAGO LUZ|REF1|85.00|0.00.
            string[] campos =
            {
                fecha.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                Normalizar(descripcion),
                Normalizar(referencia),
                cargo.ToString("0.00", CultureInfo.InvariantCulture),
                abono.ToString("0.00", CultureInfo.InvariantCulture),
            };

            return string.Join(sep, campos);
        }

        /// <summary>La huella del renglón: la base más la ocurrencia del mismo movimiento dentro del archivo, en 32 caracteres hexadecimales.</summary>
        public static string Huella(string baseHuella, int ocurrencia)
            => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(baseHuella + "#" + ocurrencia.ToString(CultureInfo.InvariantCulture))), 0, 16);
    }
}
