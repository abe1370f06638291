using System.Data;
using System.Globalization;
using System.Text;
using ExcelDataReader;
using IxriZo.Core.Bancos;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Carga el archivo de importación del colector. Acepta archivos de texto
    /// (TXT/TSV/CSV) y documentos de Excel, para que el encargado no tenga que
    /// convertir el archivo a mano antes de importarlo.
    /// </summary>
    public static class ImportacionArchivo
    {
        private static bool _codificacionesRegistradas;

        /// <summary>Filtro del diálogo para abrir archivos de texto o Excel.</summary>
        public const string Filtro =
            "Archivos de importación (*.txt;*.tsv;*.csv;*.xls;*.xlsx)|" +
            "*.txt;*.tsv;*.csv;*.xls;*.xlsx;*.xlsm|" +
            "Texto (*.txt;*.tsv;*.csv)|*.txt;*.tsv;*.csv|" +
            "Excel (*.xls;*.xlsx)|*.xls;*.xlsx;*.xlsm|" +
            "Todos (*.*)|*.*";

        public static bool EsExcel(string archivo)
        {
            // A null path counts as having no extension, so it is treated as text.
            string ext = Path.GetExtension(archivo ?? string.Empty).ToLowerInvariant();
            return ext is ".xlsx" or ".xlsm" or ".xls";
        }

        /// <summary>Punto de entrada: detecta si es plano o Excel y lo lee.</summary>
        public static LecturaColector Leer(string archivo)
            => EsExcel(archivo) ? LeerExcel(archivo) : LeerTexto(archivo);

        /// <summary>Archivo plano tal como lo entrega el colector.</summary>
        public static LecturaColector LeerTexto(string archivo)
            => ImportacionColector.Leer(File.ReadAllLines(archivo));

        /// <summary>
        /// Documento de Excel. Se lee la primera hoja; el contenido se
        /// pasa por la misma lectura de las líneas del colector.
        /// </summary>
        public static LecturaColector LeerExcel(string archivo)
        {
            RegistrarCodificaciones();

            var filas = new List<string[]>();
            // FileShare.ReadWrite lets the file open while another process has it open for
            // writing.
            using (var stream = File.Open(archivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var lector = ExcelReaderFactory.CreateReader(stream))
            {
                while (lector.Read())
                {
                    // FieldCount can vary by row, so the rows may have different lengths.
                    var fila = new string[lector.FieldCount];
                    for (int i = 0; i < lector.FieldCount; i++)
                        fila[i] = TextoDeCelda(lector.GetValue(i));
                    filas.Add(fila);
                }
            }

            // Los datos no siempre empiezan en la columna 1. Se localiza la
            // primera columna con texto en cualquier fila y se toma el bloque
            // a partir de ahí, unido con tabuladores.
            int inicio = int.MaxValue;
            // This takes the smallest first non-empty column over all rows; the i < inicio bound
            // skips columns already at or past the current start. For example, rows whose first
            // text is in column 2 and column 1 give inicio = 1.
            foreach (var fila in filas)
                for (int i = 0; i < fila.Length && i < inicio; i++)
                    if (fila[i].Length > 0)
                    {
                        inicio = i;
                        break;
                    }

            // If every cell is empty, the start stays at 0 so the rows are joined from the first
            // column.
            if (inicio == int.MaxValue) inicio = 0;

            var lineas = new List<string>(filas.Count);
            // Rows shorter than the start become empty lines rather than being dropped, so the
            // line count still matches the sheet's row count.
            foreach (var fila in filas)
                lineas.Add(inicio < fila.Length
                    ? string.Join('\t', fila, inicio, fila.Length - inicio)
                    : string.Empty);

            return ImportacionColector.Leer(lineas);
        }

        /// <summary>
        /// Convierte el valor de una celda a texto: los números sin notación
        /// científica, las fechas como yyyy-MM-dd y el texto sin tabuladores
        /// ni saltos de línea.
        /// </summary>
        private static string TextoDeCelda(object valor) => valor switch
        {
            null => string.Empty,
            string s => Limpiar(s),
            double d => NumeroATexto(d),
            float f => NumeroATexto(f),
            decimal d => d.ToString(CultureInfo.InvariantCulture),
            int or long or short or byte => Convert.ToInt64(valor).ToString(CultureInfo.InvariantCulture),
            DateTime f => f.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            _ => Limpiar(Convert.ToString(valor, CultureInfo.InvariantCulture) ?? string.Empty),
        };

        /// <summary>
        /// Un código largo puede llegar como número y mostrarse en notación
        /// científica. Se convierte a decimal para escribirlo completo y, si no
        /// cabe, se usa la representación ida y vuelta de .NET.
        /// </summary>
        private static string NumeroATexto(double d)
        {
            // NaN and infinity have no decimal form, so they go straight to text.
            if (double.IsNaN(d) || double.IsInfinity(d))
                return d.ToString(CultureInfo.InvariantCulture);

            try
            {
                // The decimal cast writes every digit, so 7501234567890.0 becomes "7501234567890"
                // instead of "7.50123456789E+12". Values beyond decimal's range throw
                // OverflowException.
                return ((decimal)d).ToString(CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                return d.ToString("R", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Tabs and line breaks inside a cell would otherwise add columns or lines once the rows
        /// are joined with tabs.
        /// </summary>
        private static string Limpiar(string s)
            => s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

        /// <summary>
        /// Lee las celdas de un archivo, sea texto o Excel, y las deja como
        /// filas y columnas separadas, sin volver a unirlas como en
        /// <see cref="LeerTexto"/> y <see cref="LeerExcel"/>.
        /// </summary>
        public static IReadOnlyList<string[]> LeerCeldas(string archivo)
        {
            if (!EsExcel(archivo))
            {
                // Se prueba UTF-8 y se cae a Windows-1252 si los bytes no
                // son válidos en UTF-8.
                byte[] bytes = File.ReadAllBytes(archivo);
                string texto;
                try
                {
                    // With throwOnInvalidBytes, bad bytes throw instead of turning into U+FFFD.
                    // That exception is the only path to the Windows-1252 fallback.
                    texto = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
                }
                catch (DecoderFallbackException)
                {
                    // Code page 1252 can only be used after the provider is registered.
                    RegistrarCodificaciones();
                    texto = Encoding.GetEncoding(1252).GetString(bytes);
                }

                // GetString keeps a leading byte-order mark, so it is removed here to keep it out
                // of the first cell.
                texto = texto.TrimStart('\uFEFF');
                // CRLF, lone CR and LF are all normalized to LF before splitting, so each line
                // ends the same way whatever the source.
                return EstadoCuentaLector.PartirTexto(
                    texto.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'));
            }

            RegistrarCodificaciones();
            var filas = new List<string[]>();
            using (var stream = File.Open(archivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var lector = ExcelReaderFactory.CreateReader(stream))
            {
                while (lector.Read())
                {
                    var fila = new string[lector.FieldCount];
                    for (int i = 0; i < lector.FieldCount; i++)
                        fila[i] = TextoDeCelda(lector.GetValue(i));
                    filas.Add(fila);
                }
            }
            return filas;
        }

        /// <summary>
        /// Registra el proveedor de codificaciones de la plataforma (CP1252, etc.),
        /// que ExcelDataReader necesita para abrir archivos .xls y que se usa
        /// al leer texto en Windows-1252.
        /// </summary>
        private static void RegistrarCodificaciones()
        {
            if (_codificacionesRegistradas) return;
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ImportacionArchivo] codificaciones: {ex.Message}");
            }
            // The flag is set even when registration fails, so the attempt and its log entry
            // happen only once.
            _codificacionesRegistradas = true;
        }
    }
}
