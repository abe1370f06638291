/*
 * Reads SAT catalog text files into DataTables and replaces the contents of the matching SQL table
 * with them. Each line is split into fields by a small parser that picks its separator per line
 * and drops quote characters. Values are trimmed and cut to column-specific lengths. Blank keys
 * and a leading "clave" header are skipped. The finished table is written by a
 * delete-then-bulk-copy inside one transaction. Errors are logged and returned as a
 * ResultadoImport with Ok false instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.CFDI;

/// <summary>
/// Importa archivos de catálogos SAT a tablas SQL.
/// Detecta UTF-8 con BOM o usa Windows-1252; separador pipe, tabulador o coma.
/// </summary>
public static class SatCatalogoImporter
{
    public sealed class ResultadoImport
    {
        public bool Ok { get; set; }
        public int Filas { get; set; }
        public string Mensaje { get; set; } = "";
    }

    /// <summary>
    /// The three two-column catalogs differ only in target table and the maximum key and
    /// description lengths.
    /// </summary>
    public static ResultadoImport ImportarClaveProdServ(string rutaCsv)
        => ImportarDosColumnas(rutaCsv, "sat_claves_prod_serv", "clave", "descripcion", maxClave: 10, maxDesc: 500);

    public static ResultadoImport ImportarClaveUnidad(string rutaCsv)
        => ImportarDosColumnas(rutaCsv, "sat_unidades", "clave", "descripcion", maxClave: 10, maxDesc: 300);

    public static ResultadoImport ImportarPais(string rutaCsv)
        => ImportarDosColumnas(rutaCsv, "sat_paises", "clave", "descripcion", maxClave: 3, maxDesc: 200);

    public static ResultadoImport ImportarMoneda(string rutaCsv)
    {
        if (!File.Exists(rutaCsv))
            return new ResultadoImport { Ok = false, Mensaje = "No se encontró el archivo CSV." };
        try
        {
            var dt = new DataTable();
            dt.Columns.Add("clave",       typeof(string));
            dt.Columns.Add("descripcion", typeof(string));
            dt.Columns.Add("decimales",   typeof(int));

            int count = 0;
            // minCampos 2 guarantees campos[1] exists; shorter lines are dropped by LeerCsv.
            foreach (var campos in LeerCsv(rutaCsv, minCampos: 2))
            {
                var clave = Trunc(campos[0], 3);
                if (string.IsNullOrWhiteSpace(clave)) continue;
                // The header check runs only while no row has been accepted, so a later row whose
                // key is "clave" is kept.
                if (count == 0 && campos[0].Trim().Equals("clave", StringComparison.OrdinalIgnoreCase)) continue;
                // A third field between 0 and 6 is used as is. Anything else becomes 2: for
                // example "9", "abc", or no third field.
                int dec = campos.Length > 2 && int.TryParse(campos[2], out int d) && d is >= 0 and <= 6 ? d : 2;
                dt.Rows.Add(clave, Trunc(campos[1], 200), dec);
                count++;
            }
            CargarBulk("sat_monedas", dt);
            return new ResultadoImport { Ok = true, Filas = count, Mensaje = $"{count} monedas importadas." };
        }
        catch (Exception ex)
        {
            AppLogger.Error("SatCatalogoImporter.ImportarMoneda", ex);
            return new ResultadoImport { Ok = false, Mensaje = ex.Message };
        }
    }

    public static ResultadoImport ImportarCodigoPostal(string rutaCsv)
    {
        if (!File.Exists(rutaCsv))
            return new ResultadoImport { Ok = false, Mensaje = "No se encontró el archivo CSV." };

        try
        {
            var dt = new DataTable();
            dt.Columns.Add("codigo_postal", typeof(string));
            dt.Columns.Add("estado", typeof(string));
            dt.Columns.Add("municipio", typeof(string));
            dt.Columns.Add("localidad", typeof(string));

            int count = 0;
            foreach (var campos in LeerCsv(rutaCsv, minCampos: 1))
            {
                if (campos.Length == 0 || string.IsNullOrWhiteSpace(campos[0])) continue;
                var cp = Trunc(campos[0], 5);
                // Keys shorter than 5 characters after trimming are skipped. For example, "1234"
                // is dropped, while "012345" is cut to "01234" and kept.
                if (cp.Length != 5) continue;
                // Missing trailing fields are stored as DBNull rather than empty strings.
                dt.Rows.Add(cp,
                    campos.Length > 1 ? Trunc(campos[1], 5) : (object)DBNull.Value,
                    campos.Length > 2 ? Trunc(campos[2], 5) : (object)DBNull.Value,
                    campos.Length > 3 ? Trunc(campos[3], 5) : (object)DBNull.Value);
                count++;
            }

            CargarBulk("sat_codigo_postal", dt);
            return new ResultadoImport { Ok = true, Filas = count, Mensaje = $"{count} códigos postales importados." };
        }
        catch (Exception ex)
        {
            AppLogger.Error("SatCatalogoImporter.ImportarCodigoPostal", ex);
            return new ResultadoImport { Ok = false, Mensaje = ex.Message };
        }
    }

    // ── Implementación genérica ─────────────────────────────────────────────

    private static ResultadoImport ImportarDosColumnas(
        string rutaCsv, string tabla,
        string colClave, string colDesc,
        int maxClave, int maxDesc)
    {
        if (!File.Exists(rutaCsv))
            return new ResultadoImport { Ok = false, Mensaje = "No se encontró el archivo CSV." };

        try
        {
            var dt = new DataTable();
            dt.Columns.Add(colClave, typeof(string));
            dt.Columns.Add(colDesc, typeof(string));

            int count = 0;
            foreach (var campos in LeerCsv(rutaCsv, minCampos: 2))
            {
                var clave = Trunc(campos[0], maxClave);
                var desc  = Trunc(campos[1], maxDesc);
                if (string.IsNullOrWhiteSpace(clave)) continue;
                // Because the key was truncated first, the blank check sees the trimmed value. The
                // header test uses the untruncated field.
                if (count == 0 && campos[0].Trim().Equals("clave", StringComparison.OrdinalIgnoreCase)) continue; // saltar encabezado
                dt.Rows.Add(clave, desc);
                count++;
            }

            CargarBulk(tabla, dt);
            return new ResultadoImport { Ok = true, Filas = count, Mensaje = $"{count} registros importados a {tabla}." };
        }
        catch (Exception ex)
        {
            AppLogger.Error("SatCatalogoImporter." + tabla, ex);
            return new ResultadoImport { Ok = false, Mensaje = ex.Message };
        }
    }

    /// <summary>Borra + inserta en bloque. Borra la tabla destino primero en una transacción.</summary>
    private static void CargarBulk(string tabla, DataTable dt)
    {
        // A new connection and transaction are used per table. The delete and the bulk copy share
        // the transaction, so a failure leaves the previous rows in place.
        using var cnn = SqlConnectionFactory.OpenNew(nameof(SatCatalogoImporter.CargarBulk));
        using var tx = cnn.BeginTransaction();
        try
        {
            using (var del = new SqlCommand("DELETE FROM dbo." + tabla, cnn, tx))
            {
                del.CommandTimeout = 300;
                del.ExecuteNonQuery();
            }

            using (var bulk = new SqlBulkCopy(cnn, SqlBulkCopyOptions.Default, tx))
            {
                bulk.DestinationTableName = "dbo." + tabla;
                bulk.BulkCopyTimeout = 600;
                bulk.BatchSize = 5000;
                // Columns are mapped by name, so the DataTable column names must match the
                // destination table's column names.
                foreach (DataColumn col in dt.Columns)
                    bulk.ColumnMappings.Add(col.ColumnName, col.ColumnName);
                bulk.WriteToServer(dt);
            }

            tx.Commit();
        }
        catch
        {
            // Errors from Rollback are swallowed so that the original exception is the one
            // rethrown to the Importar method.
            try { tx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>Lee líneas del CSV y devuelve una tupla [campos] por línea no vacía.</summary>
    private static IEnumerable<string[]> LeerCsv(string ruta, int minCampos)
    {
        // The file is opened once to sniff the encoding, then read lazily line by line, so rows
        // are parsed as the caller iterates.
        foreach (var linea in File.ReadLines(ruta, DetectarEncoding(ruta)))
        {
            if (string.IsNullOrWhiteSpace(linea)) continue;
            var campos = ParsearLineaCsv(linea);
            if (campos.Length < minCampos) continue;
            yield return campos;
        }
    }

    private static string[] ParsearLineaCsv(string linea)
    {
        // The separator is chosen for each line separately: pipe first, then tab, then comma. For
        // example, "a,b|c" splits on pipe into ["a,b", "c"].
        char sep = linea.Contains('|') ? '|' : linea.Contains('\t') ? '\t' : ',';
        var cols = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool enComillas = false;
        foreach (char c in linea)
        {
            // Quote characters are never kept; each one only toggles whether separators are
            // treated as text. For example, "\"x,y\",z" gives ["x,y", "z"], and "a\"\"b" gives
            // "ab".
            if (c == '"') { enComillas = !enComillas; continue; }
            if (c == sep && !enComillas) { cols.Add(sb.ToString().Trim()); sb.Clear(); continue; }
            sb.Append(c);
        }
        // The last field has no trailing separator and is added here, so the result always has at
        // least one element.
        cols.Add(sb.ToString().Trim());
        return cols.ToArray();
    }

    private static Encoding DetectarEncoding(string ruta)
    {
        try
        {
            using var fs = File.OpenRead(ruta);
            var buf = new byte[3];
            // Only the three-byte UTF-8 byte order mark selects UTF-8. Shorter files, other bytes
            // or a read error fall back to code page 1252.
            if (fs.Read(buf, 0, 3) >= 3 && buf[0] == 0xEF && buf[1] == 0xBB && buf[2] == 0xBF)
                return Encoding.UTF8;
        }
        catch { }
        return Encoding.GetEncoding(1252);
    }

    private static string Trunc(string s, int max)
    {
        s = (s ?? "").Trim();
        // Null becomes an empty string. Values are trimmed before being cut, so surrounding spaces
        // do not count toward max.
        return s.Length <= max ? s : s[..max];
    }
}
