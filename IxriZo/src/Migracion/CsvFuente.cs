/*
 * Reads a delimited text file into a DatosArchivo. Leer loads every line, lets DetectarSeparador
 * pick the delimiter from the first line alone, and passes each line to ParsearLinea to split it
 * into fields. The first line becomes the headers, and each later non-blank line becomes a row
 * fitted to the header count. Soporta decides by extension only, matching .csv and .txt without
 * regard to case.
 */
using System.Text;

namespace IxriZo.Migracion;

/// <summary>
/// Parser simple de archivos delimitados (CSV/TXT). Detecta delimitador (coma, punto y coma, tab)
/// y soporta campos entrecomillados con la convencion estándar (comillas duplicadas para escapar).
/// </summary>
public sealed class CsvFuente : IFuenteMigracion
{
    public bool Soporta(string ruta)
    {
        var ext = Path.GetExtension(ruta).ToLowerInvariant();
        return ext == ".csv" || ext == ".txt";
    }

    public DatosArchivo Leer(string ruta)
    {
        var datos = new DatosArchivo { Fuente = Path.GetFileName(ruta) };

        // The whole file is read into memory at once. An empty file returns datos with no headers
        // or rows read.
        var lineas = File.ReadAllLines(ruta, DetectarEncoding(ruta));
        if (lineas.Length == 0) return datos;

        // The separator is chosen from the header line and then used for every row.
        var sep = DetectarSeparador(lineas[0]);

        // Encabezados
        datos.Encabezados = ParsearLinea(lineas[0], sep).Select(s => s.Trim()).ToList();

        // Cuerpo
        var numCols = datos.Encabezados.Count;
        for (int i = 1; i < lineas.Length; i++)
        {
            // Blank lines are skipped, so row positions in Filas do not follow the file's line
            // numbers.
            if (string.IsNullOrWhiteSpace(lineas[i])) continue;
            var cols = ParsearLinea(lineas[i], sep);
            // Each row has exactly numCols entries. Missing trailing fields become empty strings
            // and extra fields are dropped: with 3 headers, a;b gives [a,b,""] and a;b;c;d gives
            // [a,b,c].
            var fila = new string[numCols];
            for (int c = 0; c < numCols; c++)
                fila[c] = c < cols.Count ? cols[c].Trim() : "";
            datos.Filas.Add(fila);
        }

        return datos;
    }

    private static Encoding DetectarEncoding(string ruta)
    {
        // Detecta BOM UTF-8; si no, asume UTF-8.
        try
        {
            using var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read);
            var bom = new byte[3];
            fs.Read(bom, 0, 3);
            // EF BB BF is the UTF-8 byte order mark. Both this branch and the fallback return
            // UTF-8, and any read failure here is swallowed.
            if (bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF) return Encoding.UTF8;
        }
        catch { /* fallback */ }
        return Encoding.UTF8;
    }

    private static char DetectarSeparador(string encabezado)
    {
        var contComa    = encabezado.Count(c => c == ',');
        var contPyC     = encabezado.Count(c => c == ';');
        var contTab     = encabezado.Count(c => c == '\t');
        // Tab wins ties as long as at least one tab appears. Semicolon needs strictly more
        // occurrences than comma, so a header with one of each, or with none of the three, yields
        // comma.
        if (contTab >= contComa && contTab >= contPyC && contTab > 0) return '\t';
        if (contPyC > contComa) return ';';
        return ',';
    }

    /// <summary>
    /// Parsea una línea respetando comillas dobles. "" dentro de un campo entrecomillado = ".
    /// </summary>
    private static List<string> ParsearLinea(string linea, char sep)
    {
        var resultado = new List<string>();
        var actual    = new StringBuilder();
        bool entreComillas = false;

        for (int i = 0; i < linea.Length; i++)
        {
            char ch = linea[i];
            if (ch == '"')
            {
                // Comilla doble escapada dentro de campo entrecomillado
                if (entreComillas && i + 1 < linea.Length && linea[i + 1] == '"')
                {
                    actual.Append('"');
                    i++;
                }
                else
                {
                    // Any other quote only toggles quoted mode and is not kept. With comma as
                    // separator, ab"c,d"e yields the single field abc,de.
                    entreComillas = !entreComillas;
                }
            }
            else if (ch == sep && !entreComillas)
            {
                resultado.Add(actual.ToString());
                actual.Clear();
            }
            else
            {
                actual.Append(ch);
            }
        }
        // The last field is added after the loop. A line therefore always gives at least one
        // field, a trailing separator adds an empty field, and an unclosed quote keeps the rest of
        // the line in one field.
        resultado.Add(actual.ToString());
        return resultado;
    }
}
