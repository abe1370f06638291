/*
 * Imports a spreadsheet-like file into a catalog table in two calls that share state.
 * AnalizarAsync first maps file headers to entity fields, turns every row into strings in a bridge
 * DataTable, fills missing SAT keys, tags each row, and records the batch and its rows in
 * MigracionLote/MigracionFila. The caller must then set _Estado to "Aprobada" on the rows it
 * accepts. It then hands back the same DataTable and IdLote to Comprometer, which inserts those
 * rows into the real table and marks the batch committed in one transaction. Column names in the
 * real table are probed at run time, so the inserts follow each installation's schema.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Migracion;

/// <summary>
/// Orquesta el lote de migración: mapeo de columnas (determinístico + IA), normalización,
/// validación/deduplicación y compromiso (transacción) en las tablas reales.
/// Columnas auxiliares del DataTable puente: _Estado, _Validacion, _Confianza, _Num.
/// </summary>
public static class MigracionService
{
    /// <summary>
    /// Bookkeeping columns appended after the entity fields. Comprometer selects rows by CEstado,
    /// and CrearLote stores all four for each row.
    /// </summary>
    public const string CEstado = "_Estado";
    public const string CValida = "_Validacion";
    public const string CConf   = "_Confianza";
    public const string CNum    = "_Num";

    public sealed class ResultadoAnalisis
    {
        /// <summary>
        /// Stays 0 when CrearLote hit an exception, so 0 means the batch could not be fully
        /// recorded.
        /// </summary>
        public int IdLote { get; set; }
        public DataTable Tabla { get; set; } = new();
        public bool TuvoIA { get; set; }
    }

    /// <summary>Mapea, normaliza y valida el archivo; registra el lote. No toca las tablas finales.</summary>
    public static async Task<ResultadoAnalisis> AnalizarAsync(DatosArchivo datos, EntidadMigracion entidad, CancellationToken ct = default)
    {
        MigracionSchemaHelper.AsegurarEsquema();
        var res = new ResultadoAnalisis();
        var campos = MigracionEntidad.Campos(entidad);

        var ia = new IAMigracionService();
        // Only the headers and the first 15 rows go to the mapper as a sample; every row is still
        // converted below.
        var mapeo = await ia.MapearColumnasAsync(datos.Encabezados,
            datos.Filas.Take(15).ToList(), entidad, ct);
        res.TuvoIA = mapeo.TuvoIA;

        var idxPorCampo = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in mapeo.Mapeos)
        {
            // Fields mapped to "(ignorar)" and source columns absent from the headers are dropped.
            // Headers match case-insensitively, and when two mappings target one field, the first
            // wins.
            if (m.CampoDestino == "(ignorar)") continue;
            int idx = datos.Encabezados.FindIndex(h =>
                string.Equals(h, m.ColumnaOrigen, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0 && !idxPorCampo.ContainsKey(m.CampoDestino)) idxPorCampo[m.CampoDestino] = idx;
        }

        // ---- construir DataTable puente ----
        var dt = new DataTable("Migracion");
        // Every field column is typed string and every cell gets a non-null string, so the
        // (string) casts used later never meet DBNull.
        foreach (var c in campos) dt.Columns.Add(c.Campo, typeof(string));
        dt.Columns.Add(CNum, typeof(int));
        dt.Columns.Add(CEstado, typeof(string));
        dt.Columns.Add(CValida, typeof(string));
        dt.Columns.Add(CConf, typeof(double));

        bool esArticulo = entidad == EntidadMigracion.Articulos;
        // The existing catalog keys are loaded once per analysis, not once per row.
        var (dedup1, dedup2) = CargarExistentes(entidad);
        string[] dedupCampos = MigracionEntidad.DedupCampos(entidad);

        int num = 1;
        foreach (var fila in datos.Filas)
        {
            // Reads the row captured in this iteration; unmapped fields come back as "".
            string g(string campo) => ValorDeCampo(campo, idxPorCampo, fila);

            var row = dt.NewRow();
            foreach (var c in campos)
            {
                var v = g(c.Campo);
                // Blank numeric cells stay "". Others are re-stored as invariant text, e.g.
                // "$1,234.50" becomes "1234.50". A TasaIVA of "16" becomes "0.16", while "0.16"
                // stays as it is.
                if (c.Numerico && !string.IsNullOrWhiteSpace(v))
                {
                    var num0 = c.Campo == "TasaIVA" || c.Campo == "TasaIEPS" ? NormalizarTasa(ParseDec(v)) : ParseDec(v);
                    v = num0.ToString(CultureInfo.InvariantCulture);
                }
                row[c.Campo] = v;
            }
            // A blank unit is filled with H87 before validation, so validation never reports it.
            if (esArticulo && string.IsNullOrWhiteSpace((string)row["ClaveUnidad"])) row["ClaveUnidad"] = "H87";
            // A 1-based position in file order, saved later as NumFila.
            row[CNum] = num++;
            dt.Rows.Add(row);
        }

        // Artículos sin clave SAT: la IA sugiere una por nombre
        if (esArticulo)
        {
            // Only rows that have a name but no ClaveProdServ are sent. The suggestions come back
            // keyed by name and are applied to every blank row with that name.
            var sinClave = dt.Rows.Cast<DataRow>()
                .Where(r => string.IsNullOrWhiteSpace((string)r["ClaveProdServ"]) && !string.IsNullOrWhiteSpace((string)r["Nombre"]))
                .Select(r => (string)r["Nombre"])
                .ToList();
            if (sinClave.Count > 0)
            {
                var sugeridas = await ia.SugerirClaveProdServAsync(sinClave, ct);
                if (sugeridas.Count > 0)
                {
                    foreach (DataRow r in dt.Rows)
                    {
                        if (string.IsNullOrWhiteSpace((string)r["ClaveProdServ"]) && sugeridas.TryGetValue((string)r["Nombre"], out var clave))
                            r["ClaveProdServ"] = clave;
                    }
                }
            }
        }

        // Runs after the suggestions are filled in, so keys proposed by the IA are checked against
        // the catalog like any others.
        foreach (DataRow r in dt.Rows)
            ValidarFila(r, entidad, esArticulo, dedupCampos, dedup1, dedup2);

        res.Tabla = dt;
        res.IdLote = CrearLote(datos.Fuente, entidad, dt);
        return res;
    }

    /// <summary>
    /// Sets _Estado, _Validacion and _Confianza on the row. A duplicate takes precedence over every
    /// other problem. Problems only change the message and the confidence; the row stays
    /// "Pendiente" either way.
    /// </summary>
    private static void ValidarFila(DataRow r, EntidadMigracion entidad, bool esArticulo,
        string[] dedupCampos, HashSet<string> dedup1, HashSet<string> dedup2)
    {
        var problemas = new List<string>();
        if (string.IsNullOrWhiteSpace((string)r["Nombre"])) problemas.Add("Nombre vacío");

        if (esArticulo)
        {
            // ParseDec yields 0 for blank or unparseable text, so only negative values are
            // reported here.
            decimal precio = ParseDec((string)r["PrecioVenta"]);
            decimal cto = ParseDec((string)r["Costo"]);
            if (precio < 0) problemas.Add("Precio negativo");
            if (cto < 0) problemas.Add("Costo negativo");

            string cu = (string)r["ClaveUnidad"];
            // These messages announce what Comprometer does: an invalid unit is replaced with H87
            // and an invalid product key is blanked.
            if (!string.IsNullOrWhiteSpace(cu) && !IAMigracionService.ClaveUnidadExiste(cu))
                problemas.Add($"Unidad SAT inválida ({cu}) — se usará H87");
            string cp = (string)r["ClaveProdServ"];
            if (!string.IsNullOrWhiteSpace(cp) && !IAMigracionService.ClaveProdServExiste(cp))
                problemas.Add($"Clave SAT inválida ({cp}) — se omitirá");
        }

        // Duplicado contra el catálogo vivo (usa la 1ª/2ª clave configurada de la entidad)
        string v1 = dedupCampos.Length > 0 ? (string)r[dedupCampos[0]] : "";
        // The first and second dedup fields are compared against the matching sets from
        // CargarExistentes. The comparison is only against rows already in the table.
        string v2 = dedupCampos.Length > 1 ? (string)r[dedupCampos[1]] : "";
        // Values are trimmed and upper-cased to match how the sets were filled, so " abc " matches
        // a stored "ABC".
        bool dup = (!string.IsNullOrWhiteSpace(v1) && dedup1.Contains(v1.Trim().ToUpperInvariant()))
                || (!string.IsNullOrWhiteSpace(v2) && dedup2.Contains(v2.Trim().ToUpperInvariant()));
        if (dup)
        {
            r[CEstado] = "Duplicada"; r[CValida] = "Ya existe en el catálogo"; r[CConf] = 0.4;
            return;
        }

        // Problems are joined with "; " into one message and lower the confidence to 0.4.
        if (problemas.Count > 0) { r[CEstado] = "Pendiente"; r[CValida] = string.Join("; ", problemas); r[CConf] = 0.4; return; }

        r[CEstado] = "Pendiente"; r[CValida] = "OK"; r[CConf] = 0.9;
    }

    // -------------------------------------------------------------------------
    // Compromiso
    // -------------------------------------------------------------------------

    /// <summary>Inserta las filas Aprobadas en la tabla real. Devuelve (comprometidas, error).</summary>
    public static (int comprometidas, string? error) Comprometer(int idLote, EntidadMigracion entidad, DataTable tabla)
    {
        // Resolves the target table once; the schema probes below each open their own connection,
        // before the transaction starts.
        string tabla_ = MigracionEntidad.Tabla(entidad);
        // Only rows whose state is exactly "Aprobada" are inserted; "Pendiente" and "Duplicada"
        // rows are skipped.
        var aprobadas = tabla.Rows.Cast<DataRow>().Where(r => (string)r[CEstado] == "Aprobada").ToList();
        // Returns early without opening a connection.
        if (aprobadas.Count == 0) return (0, "No hay filas aprobadas.");

        bool articulos = entidad == EntidadMigracion.Articulos;
        // Each optional column is written only if it exists in this installation's table.
        bool colClave = ColExiste(tabla_, "Clave");
        bool colActivo = ColExiste(tabla_, "Activo");
        bool colMI = articulos && ColExiste(tabla_, "ManejaInventario");
        bool colDesc = articulos && ColExiste(tabla_, "Descripcion");

        // Campo destino -> columna realmente existente en la tabla
        var colPorCampo = new Dictionary<string, string>();
        // Each field is mapped to the first candidate column that exists; fields with no match are
        // left out of the INSERT.
        foreach (var c in MigracionEntidad.Campos(entidad))
        {
            var col = PrimeraCol(tabla_, Candidatas(c.Campo));
            if (col != null) colPorCampo[c.Campo] = col;
        }

        // Columnas de código postal del cliente; todas reciben el mismo valor en cada INSERT.
        var cpExtras = entidad == EntidadMigracion.Clientes
            ? IxriZo.CFDI.CfdiSchemaResolver.ColumnasCodigoPostalClienteParaEscribir()
            : (IReadOnlyList<string>)Array.Empty<string>();

        // One connection and one transaction cover every insert plus the batch update, so any
        // exception undoes all of them.
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(nameof(Comprometer));
        using var trx = cnn.BeginTransaction();
        try
        {
            int count = 0;
            // Precalcula el siguiente número de clave para evitar duplicados en el mismo lote
            int claveSeq = ObtenerSiguienteClaveMig(cnn, trx, tabla_);

            foreach (var r in aprobadas)
            {
                var cols = new List<string>();
                var prms = new List<string>();
                var cmd = new SqlCommand("", cnn, trx);

                // Clave
                if (colClave)
                {
                    // A blank key falls back to the trimmed barcode for articles, otherwise to the
                    // next MIG number padded to five digits.
                    string clave = (string)r["Clave"];
                    if (string.IsNullOrWhiteSpace(clave))
                        clave = articulos && !string.IsNullOrWhiteSpace((string)r["CodigoBarras"])
                            ? ((string)r["CodigoBarras"]).Trim()
                            : $"MIG{claveSeq++:00000}";
                    cols.Add("Clave"); prms.Add("@Clave");
                    cmd.Parameters.AddWithValue("@Clave", clave.Trim());
                }

                // Campos mapeados
                int i = 0;
                // The counter i advances only when a parameter is actually added, so @p0, @p1 and
                // so on stay unique within each command.
                foreach (var c in MigracionEntidad.Campos(entidad))
                {
                    if (c.Campo == "Clave") continue;

                    // CP (solo Clientes y si hay al menos una columna CP existente): se escribe
                    // el mismo valor en todas las columnas CP.
                    if (c.Campo == "CP" && cpExtras.Count > 0)
                    {
                        // One parameter feeds every postal-code column. With two such columns,
                        // both get the same placeholder, e.g. @p3 twice.
                        string pCp = "@p" + i++;
                        foreach (var colCp in cpExtras) { cols.Add("[" + colCp + "]"); prms.Add(pCp); }
                        cmd.Parameters.AddWithValue(pCp, (object?)NullSiVacio((string)r[c.Campo]) ?? DBNull.Value);
                        continue;
                    }

                    // Fields without a resolved column are not written.
                    if (!colPorCampo.TryGetValue(c.Campo, out var col)) continue;
                    string v = (string)r[c.Campo];
                    // Claves SAT: si no existen en catálogo → omitir (inválido)
                    if (articulos && c.Campo == "ClaveProdServ"
                        && !string.IsNullOrWhiteSpace(v) && !IAMigracionService.ClaveProdServExiste(v)) v = "";
                    if (articulos && c.Campo == "ClaveUnidad")
                    {
                        if (string.IsNullOrWhiteSpace(v) || !IAMigracionService.ClaveUnidadExiste(v)) v = "H87";
                    }
                    string p = "@p" + i++;
                    cols.Add(col); prms.Add(p);
                    // Numeric fields send ParseDec's result, so blanks are written as 0 rather
                    // than NULL.
                    if (c.Numerico) cmd.Parameters.AddWithValue(p, ParseDec(v));
                    else cmd.Parameters.AddWithValue(p, (object?)NullSiVacio(v) ?? DBNull.Value);
                }

                // Descripción (default = Nombre)
                if (colDesc)
                {
                    // Descripcion is filled from Nombre.
                    cols.Add("Descripcion"); prms.Add("@Desc");
                    cmd.Parameters.AddWithValue("@Desc", (object?)NullSiVacio((string)r["Nombre"]) ?? DBNull.Value);
                }
                // These are literal 1 values in the VALUES list, with no parameter.
                if (colMI) { cols.Add("ManejaInventario"); prms.Add("1"); }
                if (colActivo) { cols.Add("Activo"); prms.Add("1"); }

                // The table and column names are built into the SQL text; all row values go
                // through parameters.
                cmd.CommandText = $"INSERT INTO {tabla_} ({string.Join(",", cols)}) VALUES ({string.Join(",", prms)})";
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                count++;
            }

            // Runs inside the same transaction, so the batch is marked Comprometido only if every
            // insert succeeded.
            using (var u = new SqlCommand("UPDATE dbo.MigracionLote SET Estado='Comprometido', Comprometidas=@n WHERE IdLote=@id", cnn, trx))
            {
                u.Parameters.AddWithValue("@n", count);
                u.Parameters.AddWithValue("@id", idLote);
                u.ExecuteNonQuery();
            }
            trx.Commit();
            // The row state changes only after commit, so a rollback leaves the rows as they were.
            foreach (var r in aprobadas) r[CEstado] = "Comprometida";
            return (count, null);
        }
        catch (Exception ex)
        {
            // A failure during rollback is swallowed so that the original error message is the one
            // returned. The rows keep their "Aprobada" state.
            try { trx.Rollback(); } catch { }
            AppLogger.Error("[MigracionService.Comprometer]", ex);
            return (0, ex.Message);
        }
    }

    // -------------------------------------------------------------------------
    // Helpers comunes
    // -------------------------------------------------------------------------

    /// <summary>Nombres candidatos por campo para resolver contra el esquema real.</summary>
    private static string[] Candidatas(string campo) => campo switch
    {
        "Email"          => new[] { "Email", "Correo", "CorreoElectronico" },
        "CP"             => new[] { "CP", "CodigoPostal", "Cp" },
        "TasaIVA"        => new[] { "TasaIVA", "IVA", "Iva" },
        "TasaIEPS"       => new[] { "TasaIEPS", "IEPS", "Ieps" },
        "UsoCFDI"        => new[] { "UsoCFDI", "UsoCfdi" },
        "ClaveProdServ"  => new[] { "ClaveProdServSAT", "ClaveProdServ", "ClaveProductoSAT", "ClaveProductoServicio" },
        "ClaveUnidad"    => new[] { "ClaveUnidadSAT", "ClaveUnidad" },
        _                => new[] { campo }
    };

    /// <summary>
    /// Uses its own connection without a transaction. It writes the batch header, then one
    /// MigracionFila per bridge row, and returns 0 on any exception.
    /// </summary>
    private static int CrearLote(string fuente, EntidadMigracion entidad, DataTable dt)
    {
        try
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(nameof(CrearLote));
            int id;
            using (var cmd = new SqlCommand("INSERT INTO dbo.MigracionLote (Fuente, Entidad, Usuario, TotalFilas) OUTPUT INSERTED.IdLote VALUES (@f,@e,@u,@t)", cnn))
            {
                cmd.Parameters.AddWithValue("@f", fuente);
                // The Entidad column stores the table name, not the enum value.
                cmd.Parameters.AddWithValue("@e", MigracionEntidad.Tabla(entidad));
                // Stored as NULL when there is no current user.
                cmd.Parameters.AddWithValue("@u", (object?)Program.UsuarioActual?.Usuario ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@t", dt.Rows.Count);
                id = Convert.ToInt32(cmd.ExecuteScalar());
            }
            foreach (DataRow r in dt.Rows)
            {
                using var cmd = new SqlCommand(
                    "INSERT INTO dbo.MigracionFila (IdLote, NumFila, DatosMapeadosJson, Estado, MensajeValidacion, Confianza) VALUES (@l,@n,@m,@e,@v,@c)", cnn);
                cmd.Parameters.AddWithValue("@l", id);
                cmd.Parameters.AddWithValue("@n", r[CNum]);
                // Stores every column, the bookkeeping ones included, as a name-to-text JSON
                // object; a DBNull cell becomes "".
                cmd.Parameters.AddWithValue("@m", JsonSerializer.Serialize(dt.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => r[c]?.ToString() ?? "")));
                cmd.Parameters.AddWithValue("@e", r[CEstado]);
                cmd.Parameters.AddWithValue("@v", (object?)r[CValida] ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@c", r[CConf]);
                cmd.ExecuteNonQuery();
            }
            return id;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[MigracionService.CrearLote] " + ex.Message);
            return 0;
        }
    }

    /// <summary>Carga los valores existentes de las 2 claves del catálogo para detectar duplicados.</summary>
    private static (HashSet<string>, HashSet<string>) CargarExistentes(EntidadMigracion entidad)
    {
        // Both sets hold trimmed, upper-cased values and also compare ignoring case.
        var s1 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var s2 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string tabla = MigracionEntidad.Tabla(entidad);
        string[] dedup = MigracionEntidad.DedupCampos(entidad);
        try
        {
            // An unresolved column becomes a literal NULL, so the query still runs and that set
            // stays empty. For example, an entity with one dedup field leaves s2 empty.
            string c1 = dedup.Length > 0 ? PrimeraCol(tabla, Candidatas(dedup[0])) ?? "NULL" : "NULL";
            string c2 = dedup.Length > 1 ? PrimeraCol(tabla, Candidatas(dedup[1])) ?? "NULL" : "NULL";

            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(nameof(CargarExistentes));
            // Reads the whole table, with a 60-second timeout.
            using var cmd = new SqlCommand($"SELECT {c1} AS A, {c2} AS B FROM {tabla}", cnn) { CommandTimeout = 60 };
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                if (rd["A"] != DBNull.Value) { var a = rd["A"].ToString()?.Trim().ToUpperInvariant(); if (!string.IsNullOrEmpty(a)) s1.Add(a); }
                if (rd["B"] != DBNull.Value) { var b = rd["B"].ToString()?.Trim().ToUpperInvariant(); if (!string.IsNullOrEmpty(b)) s2.Add(b); }
            }
        }
        catch (Exception ex) { AppLogger.Debug("[MigracionService.CargarExistentes] " + ex.Message); }
        // After an error, whatever was loaded so far is returned, possibly nothing, and validation
        // then finds no duplicates. The error is only logged at Debug level.
        return (s1, s2);
    }

    /// <summary>
    /// Runs on the committing transaction. TRY_CONVERT yields NULL for non-numeric suffixes, and
    /// MAX ignores those. With no MIG keys the result is 0+1=1, and any error also returns 1.
    /// </summary>
    private static int ObtenerSiguienteClaveMig(Microsoft.Data.SqlClient.SqlConnection cnn, Microsoft.Data.SqlClient.SqlTransaction trx, string tabla)
    {
        try
        {
            using var cmd = new SqlCommand(
                "SELECT ISNULL(MAX(TRY_CONVERT(INT, SUBSTRING(Clave,4,10))),0)+1 FROM " + tabla + " WHERE Clave LIKE 'MIG%'",
                cnn, trx);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 1);
        }
        catch { return 1; }
    }

    /// <summary>
    /// Asks COL_LENGTH about dbo.&lt;table&gt;; any exception counts as the column not existing.
    /// PrimeraCol calls this in candidate order, so earlier candidates win.
    /// </summary>
    private static bool ColExiste(string tabla, string col)
    {
        try
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(nameof(ColExiste));
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", col);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }

    /// <summary>Primer candidato que existe como columna en la tabla.</summary>
    private static string? PrimeraCol(string tabla, params string[] cands)
        => cands.FirstOrDefault(c => ColExiste(tabla, c));

    /// <summary>
    /// Removes "$" and "," before parsing, so a comma is always treated as a thousands mark. It
    /// tries the invariant culture first, then es-MX, and returns 0 for blank or unparseable text.
    /// </summary>
    private static decimal ParseDec(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        s = s.Replace("$", "").Replace(",", "").Trim();
        return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)
            || decimal.TryParse(s, NumberStyles.Any, CultureInfo.GetCultureInfo("es-MX"), out d)
            ? d : 0;
    }

    /// <summary>Normaliza TasaIVA/IEPS al rango 0-1 SOLO si es mayor a 1 (se asume % y se divide entre 100).</summary>
    private static decimal NormalizarTasa(decimal t) => t > 1m ? Math.Round(t / 100m, 4) : t;
    /// <summary>
    /// Returns the trimmed text, or null when the text is blank, so blanks are written as DBNull.
    /// </summary>
    private static string? NullSiVacio(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// Returns "" when the field is unmapped or the row is shorter than the mapped index.
    /// </summary>
    private static string ValorDeCampo(string campo, Dictionary<string,int> idx, string[] fila)
        => idx.TryGetValue(campo, out int i) && i < fila.Length ? fila[i].Trim() : "";
}
