/*
 * Brings the SQL Server schema into an expected shape and reports what changed. For each critical
 * column it takes a snapshot of existence, type and nullability, and it can add or alter the
 * column to match its specification. The report compares two such snapshots. A second path finds
 * MainScript.sql, splits it into GO-separated batches and runs each batch on a fresh connection; a
 * classifier sorts each failure into no connection, timeout, ignorable or unexpected. Last, it
 * creates or extends the customer and supplier movement tables with idempotent batches guarded by
 * IF checks.
 */
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System;

namespace IxriZo
{
    public partial class DatabaseSetup
    {
        /// <summary>
        /// Builds a map from "Tabla.Columna" to that column's observed state. Missing tables and
        /// columns count as not existing. The type is rebuilt with BuildSqlType so it can be
        /// compared with the specification. An exception anywhere stops the loop and returns
        /// whatever entries were captured so far.
        /// </summary>
        private static Dictionary<string, EstadoColumnaCritica> CapturarEstadoColumnasCriticas()
        {
            // Keys are case-insensitive. A column listed twice in ColumnasCriticasEstandar
            // overwrites its earlier entry.
            Dictionary<string, EstadoColumnaCritica> estado = new Dictionary<string, EstadoColumnaCritica>(StringComparer.OrdinalIgnoreCase);

            // The empty catch below means a database failure yields a partial map. The report then
            // treats each missing key as a column that does not exist.
            try
            {
                // One connection serves every metadata query in the loop.
                using (SqlConnection conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("CapturarEstadoColumnasCriticas"))
                {
                    foreach (ColumnaEstandar c in ColumnasCriticasEstandar)
                    {
                        string key = c.Tabla + "." + c.Columna;

                        // The short-circuit skips the catalog query when the table or the column
                        // is absent.
                        if (!TableExists(c.Tabla) || !ColumnaExists(c.Tabla, c.Columna))
                        {
                            estado[key] = new EstadoColumnaCritica { Existe = false };
                            continue;
                        }

                        // LOWER makes the type name match the lowercase cases in BuildSqlType,
                        // whose switch is case-sensitive. Filtering by object and column name
                        // returns at most one row.
                        string sql = @"
SELECT
    LOWER(t.name) AS TypeName,
    c.max_length,
    c.precision,
    c.scale,
    c.is_nullable
FROM sys.columns c
INNER JOIN sys.types t ON c.user_type_id = t.user_type_id
WHERE c.object_id = OBJECT_ID(@tableName)
  AND c.name = @columnName";

                        using (SqlCommand cmd = new SqlCommand(sql, conn))
                        {
                            // OBJECT_ID gets a "dbo."-qualified name, so only columns in the dbo
                            // schema are found.
                            cmd.Parameters.AddWithValue("@tableName", "dbo." + c.Tabla);
                            cmd.Parameters.AddWithValue("@columnName", c.Columna);

                            using (SqlDataReader reader = cmd.ExecuteReader())
                            {
                                // If there is no row, the column is marked as not existing. The
                                // continue leaves the using blocks, so the reader and command are
                                // disposed before the next column.
                                if (!reader.Read())
                                {
                                    estado[key] = new EstadoColumnaCritica { Existe = false };
                                    continue;
                                }

                                // NULL metadata values become 0 before the type string is built.
                                estado[key] = new EstadoColumnaCritica
                                {
                                    Existe = true,
                                    TipoSql = BuildSqlType(
                                        reader["TypeName"]?.ToString() ?? string.Empty,
                                        reader["max_length"] == DBNull.Value ? (short)0 : Convert.ToInt16(reader["max_length"]),
                                        reader["precision"] == DBNull.Value ? (byte)0 : Convert.ToByte(reader["precision"]),
                                        reader["scale"] == DBNull.Value ? (byte)0 : Convert.ToByte(reader["scale"])),
                                    PermiteNulos = reader["is_nullable"] != DBNull.Value && Convert.ToBoolean(reader["is_nullable"])
                                };
                            }
                        }
                    }
                }
            }
            catch
            {
                // reporte no debe romper la app
            }

            return estado;
        }

        /// <summary>
        /// Prints one [CAMBIO] line for each critical column whose label differs between the two
        /// snapshots, then a closing line. Any exception is swallowed, so the report can never stop
        /// the caller.
        /// </summary>
        private static void ImprimirReporteEstandarizacion(
    Dictionary<string, EstadoColumnaCritica> antes,
    Dictionary<string, EstadoColumnaCritica> despues)
        {
            try
            {
                int cambios = 0;

                Console.WriteLine("=== REPORTE DE ESTANDARIZACIÓN DE ESQUEMA ===");

                foreach (ColumnaEstandar c in ColumnasCriticasEstandar)
                {
                    string key = c.Tabla + "." + c.Columna;

                    // A key missing from either snapshot is treated as nonexistent. A column
                    // absent from both therefore shows as unchanged.
                    EstadoColumnaCritica e1 =
                        antes.ContainsKey(key)
                        ? antes[key]
                        : new EstadoColumnaCritica { Existe = false };

                    EstadoColumnaCritica e2 =
                        despues.ContainsKey(key)
                        ? despues[key]
                        : new EstadoColumnaCritica { Existe = false };

                    string s1 = e1.Etiqueta;
                    string s2 = e2.Etiqueta;

                    // The labels are compared ignoring case, so a change in casing alone is not
                    // reported.
                    if (!string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase))
                    {
                        cambios++;

                        Console.WriteLine("[CAMBIO] "
                                + key
                                + ": "
                                + s1
                                + "  =>  "
                                + s2);
                    }
                }

                // The counter only decides whether the no-changes line is printed.
                if (cambios == 0)
                    Console.WriteLine("[INFO] No hubo cambios en columnas críticas.");

                Console.WriteLine("=== FIN REPORTE DE ESTANDARIZACIÓN ===");
            }
            catch
            {
                // nunca romper arranque por reporte
            }
        }

        /// <summary>
        /// Applies AsegurarColumnaEstandar to each specification in list order. The try wraps the
        /// whole loop, so the first exception skips every remaining column and only its message is
        /// printed.
        /// </summary>
        private static void EstandarizarColumnasCriticas()
        {
            try
            {
                foreach (ColumnaEstandar c in ColumnasCriticasEstandar)
                {
                    AsegurarColumnaEstandar(c);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al estandarizar columnas críticas: " + ex.Message);
            }
        }

        /// <summary>
        /// Makes one column match its specification. If the table is missing, nothing happens. If
        /// the column is missing, it is added. If the column exists with a different type or
        /// nullability, NULLs are filled first when NOT NULL is required, and then it is altered.
        /// If everything matches, nothing happens.
        /// </summary>
        private static void AsegurarColumnaEstandar(ColumnaEstandar c)
        {
            if (!TableExists(c.Tabla))
                return;

            // Only the ALTER COLUMN path uses this value; the ADD branches write their own NULL or
            // NOT NULL.
            string nullability = c.PermiteNulos ? "NULL" : "NOT NULL";

            if (!ColumnaExists(c.Tabla, c.Columna))
            {
                // A nullable column can be added without a default, because existing rows just get
                // NULL.
                if (c.PermiteNulos)
                {
                    string addSql = "ALTER TABLE [dbo].[" + c.Tabla + "] ADD [" + c.Columna + "] " + c.TipoSql + " NULL";
                    ExecuteNonQuery(addSql);
                }
                else
                {
                    // Adding a NOT NULL column to a table that has rows needs a default. So a
                    // named constraint DF_<Tabla>_<Columna>_STD is attached, and a blank
                    // ValorDefaultSql falls back to the literal 0.
                    string defaultValue = string.IsNullOrWhiteSpace(c.ValorDefaultSql) ? "0" : c.ValorDefaultSql;
                    string addSql =
                        "ALTER TABLE [dbo].[" + c.Tabla + "] ADD [" + c.Columna + "] " + c.TipoSql +
                        " NOT NULL CONSTRAINT [DF_" + c.Tabla + "_" + c.Columna + "_STD] DEFAULT(" + defaultValue + ")";
                    ExecuteNonQuery(addSql);
                }

                // A newly added column is not checked again. It is assumed to match because it was
                // created from the specification.
                return;
            }

            // This connection stays open through the metadata read and the NULL count that
            // follows.
            using (SqlConnection conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("AsegurarColumnaEstandar"))
            {
                string sql = @"
SELECT
    LOWER(t.name) AS TypeName,
    c.max_length,
    c.precision,
    c.scale,
    c.is_nullable
FROM sys.columns c
INNER JOIN sys.types t ON c.user_type_id = t.user_type_id
WHERE c.object_id = OBJECT_ID(@tableName)
  AND c.name = @columnName";

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@tableName", "dbo." + c.Tabla);
                    cmd.Parameters.AddWithValue("@columnName", c.Columna);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // No catalog row means there is nothing to compare, so the method leaves
                        // the column as it is.
                        if (!reader.Read())
                            return;

                        string currentType = BuildSqlType(
                            reader["TypeName"]?.ToString() ?? string.Empty,
                            reader["max_length"] == DBNull.Value ? (short)0 : Convert.ToInt16(reader["max_length"]),
                            reader["precision"] == DBNull.Value ? (byte)0 : Convert.ToByte(reader["precision"]),
                            reader["scale"] == DBNull.Value ? (byte)0 : Convert.ToByte(reader["scale"]));

                        bool currentNullable = reader["is_nullable"] != DBNull.Value && Convert.ToBoolean(reader["is_nullable"]);

                        // The reader is closed here, before the count command runs on the same
                        // connection. A second command cannot run while a reader is still open on
                        // that connection unless multiple active result sets are enabled.
                        reader.Close();

                        // Both sides are normalized by removing spaces and uppercasing. So a
                        // specification "decimal(18, 2)" matches the built "DECIMAL(18,2)".
                        bool typeMismatch = !string.Equals(NormalizarTipo(c.TipoSql), NormalizarTipo(currentType), StringComparison.OrdinalIgnoreCase);
                        bool nullableMismatch = currentNullable != c.PermiteNulos;

                        if (!typeMismatch && !nullableMismatch)
                            return;

                        // When NOT NULL is required, existing NULLs are filled before the ALTER,
                        // so that ALTER COLUMN ... NOT NULL does not fail on them. This runs
                        // whether the mismatch is in type or in nullability.
                        if (!c.PermiteNulos)
                        {
                            string countSql = "SELECT COUNT(1) FROM [dbo].[" + c.Tabla + "] WHERE [" + c.Columna + "] IS NULL";
                            using (SqlCommand countCmd = new SqlCommand(countSql, conn))
                            {
                                // COUNT always returns one row, so the scalar is never null here.
                                int nulls = Convert.ToInt32(countCmd.ExecuteScalar());
                                if (nulls > 0)
                                {
                                    // The fill value is the same one used for the default when
                                    // adding: ValorDefaultSql, or 0 if that is blank.
                                    string fillSql =
                                        "UPDATE [dbo].[" + c.Tabla + "] SET [" + c.Columna + "] = " +
                                        (string.IsNullOrWhiteSpace(c.ValorDefaultSql) ? "0" : c.ValorDefaultSql) +
                                        " WHERE [" + c.Columna + "] IS NULL";
                                    ExecuteNonQuery(fillSql);
                                }
                            }
                        }

                        // A single ALTER fixes a type mismatch, a nullability mismatch or both,
                        // always using the specification's type and nullability.
                        string alterSql = "ALTER TABLE [dbo].[" + c.Tabla + "] ALTER COLUMN [" + c.Columna + "] " + c.TipoSql + " " + nullability;
                        ExecuteNonQuery(alterSql);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds a column declaration from sys.columns metadata. max_length is in bytes, and -1
        /// means MAX. Nothing handles a type name that is not lowercase, which is why the query
        /// applies LOWER.
        /// </summary>
        private static string BuildSqlType(string sqlTypeName, short maxLength, byte precision, byte scale)
        {
            switch (sqlTypeName)
            {
                case "nvarchar":
                    // nvarchar stores 2 bytes per character, so max_length is halved. For example,
                    // 100 becomes NVARCHAR(50).
                    return maxLength == -1 ? "NVARCHAR(MAX)" : "NVARCHAR(" + (maxLength / 2) + ")";
                case "nchar":
                    // nchar is halved the same way. It has no MAX form, so -1 is not
                    // special-cased.
                    return "NCHAR(" + (maxLength / 2) + ")";
                case "varchar":
                    // varchar, char and varbinary use one byte per unit, so max_length is the
                    // declared length as is. For example, 120 becomes VARCHAR(120).
                    return maxLength == -1 ? "VARCHAR(MAX)" : "VARCHAR(" + maxLength + ")";
                case "char":
                    return "CHAR(" + maxLength + ")";
                case "varbinary":
                    return maxLength == -1 ? "VARBINARY(MAX)" : "VARBINARY(" + maxLength + ")";
                case "decimal":
                case "numeric":
                    // Precision and scale come straight from the catalog. For example, 18 and 2
                    // become DECIMAL(18,2).
                    return sqlTypeName.ToUpperInvariant() + "(" + precision + "," + scale + ")";
                default:
                    // Every other type reduces to its bare uppercased name, for example "int"
                    // becomes "INT", with no length or precision.
                    return sqlTypeName.ToUpperInvariant();
            }
        }

        private static string NormalizarTipo(string tipoSql)
        {
            // Null becomes an empty string, so comparing against a missing type gives a mismatch
            // rather than an exception.
            return (tipoSql ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
        }

        /// <summary>
        /// Resultado de la última estandarización con <c>MainScript.sql</c>, o null si no
        /// se ejecutó.
        /// </summary>
        public static IxriZo.Core.Datos.ResultadoLotes UltimoEstandarizadoMainScript { get; private set; }

        /// <summary>
        /// Lee <c>MainScript.sql</c> desde disco y lo aplica contra la base activa, por
        /// lotes separados por <c>GO</c>. Si el archivo no existe o no se puede leer, no
        /// hace nada.
        /// </summary>
        private static void EstandarizarBaseDesdeMainScript()
        {
            // Reset first, so an early return leaves null behind and not a stale earlier result.
            UltimoEstandarizadoMainScript = null;

            string script;
try
{
    // The resolver returns null when no candidate exists; the IsNullOrWhiteSpace check covers that
    // case.
    string path = ResolveMainScriptPath();
    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
    {
        Console.WriteLine("[INFO] No se encontró MainScript.sql para estandarización base.");
        return;
    }

    script = File.ReadAllText(path, Encoding.UTF8);
}
catch (Exception ex)
{
    Console.WriteLine("[ERROR] No se pudo leer MainScript.sql para estandarizar la base: " + ex.Message);
    IxriZo.Helpers.AppLogger.Warn("No se pudo leer MainScript.sql para estandarizar la base.", ex);
    return;
}

// Only a successful read reaches this point. The result is stored even when some batches failed.
UltimoEstandarizadoMainScript = EstandarizarDesdeScript(script, SegundosPorLoteMainScript);
}

        /// <summary>
        /// Separa <paramref name="script"/> en los lotes de su separador <c>GO</c> y los
        /// ejecuta en orden con <see cref="IxriZo.Core.Datos.EjecucionLotesScript"/>. Si
        /// algún lote falla, lo reporta en consola y en el registro.
        /// </summary>
        internal static IxriZo.Core.Datos.ResultadoLotes EstandarizarDesdeScript(string script, int segundosPorLote)
        {
            // Hands the list of batches, a runner for one batch with the per-batch timeout, and
            // the failure classifier to the shared executor. The returned result carries the
            // counts and the failures.
            IxriZo.Core.Datos.ResultadoLotes resultado = IxriZo.Core.Datos.EjecucionLotesScript.Ejecutar(
                SplitSqlBatches(script),
                lote => EjecutarLoteScript(lote, segundosPorLote),
                ClasificarFalloLote);

            // A complete run prints only the counts and returns at once.
            if (resultado.Completo)
            {
                Console.WriteLine($"[OK] MainScript estandarizado. Lotes ejecutados: {resultado.Ejecutados}. Lotes omitidos: {resultado.Omitidos}.");
                return resultado;
            }

            // At most 20 failures are printed. For example, 25 failures give 20 detail lines and
            // then a line saying 5 more failed.
            foreach (IxriZo.Core.Datos.FalloLote f in resultado.Fallidos.Take(20))
                Console.WriteLine("[ERROR] " + IxriZo.Core.Datos.EjecucionLotesScript.RenglonFallo(f, "MainScript"));

            if (resultado.Fallidos.Count > 20)
                Console.WriteLine($"[ERROR] … y {resultado.Fallidos.Count - 20} lotes más que fallaron.");

            string aviso = IxriZo.Core.Datos.EjecucionLotesScript.Aviso(resultado, "MainScript");
            Console.WriteLine("[ERROR] " + aviso);
            // The log entry gets the summary notice plus the same first 20 failure lines, joined
            // with " | ".
            IxriZo.Helpers.AppLogger.Warn(aviso + " " + string.Join(" | ",
                resultado.Fallidos.Take(20).Select(f => IxriZo.Core.Datos.EjecucionLotesScript.RenglonFallo(f, "MainScript"))));

            return resultado;
        }

        /// <summary>
        /// Ejecuta un lote de <c>MainScript.sql</c> contra la base activa en una conexión
        /// nueva, con el tiempo de espera indicado.
        /// </summary>
        private static void EjecutarLoteScript(string lote, int segundosPorLote)
        {
            // Opening the connection is kept apart from running the batch, so that only a
            // connection failure gets wrapped in LoteSinConexionException. The classifier can then
            // tell it apart from an error inside the batch.
            SqlConnection conn;
            try
            {
                conn = IxriZo.Helpers.SqlConnectionFactory.OpenNewParaEsquema(segundosPorLote);
            }
            catch (Exception ex)
            {
                // Sin conexión: el lote cuenta como no ejecutado, no como falla real.
                throw new LoteSinConexionException(ex);
            }

            // The connection is disposed when the batch finishes, so no batch shares a connection
            // with another.
            using (conn)
            using (SqlCommand cmd = new SqlCommand(lote, conn))
            {
                // The command timeout uses the same seconds that were passed to the connection
                // factory.
                cmd.CommandTimeout = segundosPorLote;
                cmd.ExecuteNonQuery();
            }
        }

/// <summary>
/// Clasifica la falla de un lote, interpretable desde <see cref="IxriZo.Core.Datos.EjecucionLotesScript"/>.
/// </summary>
private static IxriZo.Core.Datos.ClaseFalloLote ClasificarFalloLote(Exception ex)
{
    // The checks run in order: the connection wrapper, then the timeout number, then the ignorable
    // schema errors. Anything else, including exceptions that are not SqlException, is unexpected.
    if (ex is LoteSinConexionException)
        return IxriZo.Core.Datos.ClaseFalloLote.SinConexion;

    if (ex is SqlException sqlEx)
    {
        if (sqlEx.Number == -2) // timeout propiamente en la ejecución
            return IxriZo.Core.Datos.ClaseFalloLote.TiempoAgotado;

        // Pre-existentes en la base
        if (EsErrorIgnorableDeEsquema(sqlEx))
            return IxriZo.Core.Datos.ClaseFalloLote.Ignorable;
    }

    return IxriZo.Core.Datos.ClaseFalloLote.Inesperado;
}

        /// <summary>
        /// Ruta del archivo <c>MainScript.sql</c>. Se busca junto al ejecutable y en sus
        /// carpetas <c>scripts</c>; si no está, se busca hasta ocho carpetas hacia arriba.
        /// </summary>
        private static string ResolveMainScriptPath()
        {
            // The search starts from the application's base directory.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;

            // Fixed candidates are checked in this order, and the first file that exists wins.
            string[] directos = new[]
            {
                Path.Combine(baseDir, "MainScript.sql"),
                Path.Combine(baseDir, "scripts", "MainScript.sql"),
                Path.Combine(baseDir, "Scripts", "MainScript.sql"),
                Path.Combine(baseDir, "IxriZo", "scripts", "MainScript.sql"),
                Path.Combine(baseDir, "IxriZo", "Scripts", "MainScript.sql")
            };

            foreach (var path in directos)
            {
                if (File.Exists(path))
                    return path;
            }

            DirectoryInfo current = new DirectoryInfo(baseDir);
            // Walks up at most eight levels, starting with baseDir itself (i = 0), and stops early
            // when a root's Parent is null. So baseDir/scripts is checked again here.
            for (int i = 0; i < 8 && current != null; i++, current = current.Parent)
            {
                string candidate = Path.Combine(current.FullName, "scripts", "MainScript.sql");
                if (File.Exists(candidate))
                    return candidate;

                string candidate2 = Path.Combine(current.FullName, "IxriZo", "scripts", "MainScript.sql");
                if (File.Exists(candidate2))
                    return candidate2;
            }

            // Null tells the caller that no script was found.
            return null;
        }

        /// <summary>
        /// Parte un script de T-SQL en los lotes que lo forman. Solo separan las líneas
        /// que contienen únicamente la palabra <c>GO</c>, opcionalmente seguida de un
        /// comentario.
        /// </summary>
        internal static List<string> SplitSqlBatches(string script)
        {
            // A null, empty or whitespace-only script yields an empty list, so no batches run.
            List<string> lotes = new List<string>();
            if (string.IsNullOrWhiteSpace(script))
                return lotes;

            StringBuilder sb = new StringBuilder();

            using (StringReader reader = new StringReader(script))
            {
                string linea;
                while ((linea = reader.ReadLine()) != null)
                {
                    // A separator is a line holding only GO, case-insensitive, with optional
                    // spaces and an optional trailing "--" comment. "go -- fin" splits, but "GO 5"
                    // does not; it stays inside the batch text.
                    if (Regex.IsMatch(linea, @"^\s*GO\s*(?:--.*)?$", RegexOptions.IgnoreCase))
                    {
                        // Each batch is trimmed. Consecutive GO lines produce no empty batches.
                        string lote = sb.ToString().Trim();
                        if (!string.IsNullOrWhiteSpace(lote))
                            lotes.Add(lote);
                        sb.Clear();
                    }
                    else
                    {
                        sb.AppendLine(linea);
                    }
                }

                // Text after the last GO, or a script with no GO at all, becomes the final batch.
                // For example, "A", GO, blank line, GO, "B" gives ["A", "B"].
                string ultimo = sb.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(ultimo))
                    lotes.Add(ultimo);
            }

            return lotes;
        }

        /// <summary>
        /// An error counts as ignorable when its number is in a fixed list or its message contains
        /// one of these English phrases, matched ignoring case. Messages in other wording only
        /// match by number.
        /// </summary>
        private static bool EsErrorIgnorableDeEsquema(SqlException ex)
        {
            if (ex.Number == 2714 || ex.Number == 1913 || ex.Number == 3728 || ex.Number == 3727 || ex.Number == 3701 || ex.Number == 1781)
                return true;

            string msg = ex.Message ?? string.Empty;
            return msg.IndexOf("already an object named", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("duplicate", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("Cannot drop", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("already has a DEFAULT bound", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Crea y actualiza las tablas de movimientos de cuentas por cobrar y pagar
        /// (<c>MovimientosClientes</c> y <c>MovimientosProveedores</c>). Es idempotente.
        /// </summary>
        public static void AsegurarTablasMovimientosCxcCxp()
        {
            try
            {
                // For customers, one batch creates the table if it is missing. Otherwise it adds
                // any of five columns that COL_LENGTH reports as absent. The index and the check
                // constraint are created only if none exists under their names. WITH NOCHECK
                // leaves existing rows unchecked against the Cargo/Abono rule.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[MovimientosClientes]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[MovimientosClientes](
        [IdMovimientoCliente] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [IdCliente] INT NOT NULL,
        [Fecha] DATETIME NOT NULL CONSTRAINT [DF_MovimientosClientes_Fecha] DEFAULT(GETDATE()),
        [TipoMovimiento] NVARCHAR(10) NOT NULL,
        [Monto] DECIMAL(18,2) NOT NULL,
        [SaldoAnterior] DECIMAL(18,2) NULL,
        [SaldoNuevo] DECIMAL(18,2) NULL,
        [IdVenta] INT NULL,
        [IdPago] INT NULL,
        [IdFormaPago] INT NULL,
        [Referencia] NVARCHAR(120) NULL,
        [Observaciones] NVARCHAR(500) NULL,
        [Concepto] NVARCHAR(50) NULL,
        [IdUsuario] INT NULL,
        [Estatus] NVARCHAR(20) NOT NULL CONSTRAINT [DF_MovimientosClientes_Estatus] DEFAULT('Aplicado'),
        [Activo] BIT NOT NULL CONSTRAINT [DF_MovimientosClientes_Activo] DEFAULT(1)
    )
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.MovimientosClientes','IdFormaPago') IS NULL
        ALTER TABLE [dbo].[MovimientosClientes] ADD [IdFormaPago] INT NULL;
    IF COL_LENGTH('dbo.MovimientosClientes','IdPago') IS NULL
        ALTER TABLE [dbo].[MovimientosClientes] ADD [IdPago] INT NULL;
    IF COL_LENGTH('dbo.MovimientosClientes','IdVenta') IS NULL
        ALTER TABLE [dbo].[MovimientosClientes] ADD [IdVenta] INT NULL;
    IF COL_LENGTH('dbo.MovimientosClientes','Concepto') IS NULL
        ALTER TABLE [dbo].[MovimientosClientes] ADD [Concepto] NVARCHAR(50) NULL;
    IF COL_LENGTH('dbo.MovimientosClientes','IdUsuario') IS NULL
        ALTER TABLE [dbo].[MovimientosClientes] ADD [IdUsuario] INT NULL;
END

IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_MovimientosClientes_Cliente_Fecha'
      AND object_id = OBJECT_ID(N'[dbo].[MovimientosClientes]'))
BEGIN
    CREATE INDEX [IX_MovimientosClientes_Cliente_Fecha]
    ON [dbo].[MovimientosClientes]([IdCliente], [Fecha]);
END

IF NOT EXISTS (
    SELECT 1 FROM sys.check_constraints
    WHERE name = 'CK_MovimientosClientes_TipoMovimiento'
      AND parent_object_id = OBJECT_ID(N'[dbo].[MovimientosClientes]'))
BEGIN
    ALTER TABLE [dbo].[MovimientosClientes] WITH NOCHECK
    ADD CONSTRAINT [CK_MovimientosClientes_TipoMovimiento]
    CHECK ([TipoMovimiento] IN ('Cargo','Abono'));
END
");

                // The supplier batch mirrors the customer one. Both sit in one try, so an
                // exception in the customer batch means this batch never runs.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[MovimientosProveedores]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[MovimientosProveedores](
        [IdMovimientoProveedor] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [IdProveedor] INT NOT NULL,
        [Fecha] DATETIME NOT NULL CONSTRAINT [DF_MovimientosProveedores_Fecha] DEFAULT(GETDATE()),
        [TipoMovimiento] NVARCHAR(10) NOT NULL,
        [Monto] DECIMAL(18,2) NOT NULL,
        [SaldoAnterior] DECIMAL(18,2) NULL,
        [SaldoNuevo] DECIMAL(18,2) NULL,
        [IdCompra] INT NULL,
        [IdPagoProveedor] INT NULL,
        [IdFormaPago] INT NULL,
        [Referencia] NVARCHAR(120) NULL,
        [Observaciones] NVARCHAR(500) NULL,
        [Concepto] NVARCHAR(50) NULL,
        [IdUsuario] INT NULL,
        [Estatus] NVARCHAR(20) NOT NULL CONSTRAINT [DF_MovimientosProveedores_Estatus] DEFAULT('Aplicado'),
        [Activo] BIT NOT NULL CONSTRAINT [DF_MovimientosProveedores_Activo] DEFAULT(1)
    )
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.MovimientosProveedores','IdFormaPago') IS NULL
        ALTER TABLE [dbo].[MovimientosProveedores] ADD [IdFormaPago] INT NULL;
    IF COL_LENGTH('dbo.MovimientosProveedores','IdPagoProveedor') IS NULL
        ALTER TABLE [dbo].[MovimientosProveedores] ADD [IdPagoProveedor] INT NULL;
    IF COL_LENGTH('dbo.MovimientosProveedores','IdCompra') IS NULL
        ALTER TABLE [dbo].[MovimientosProveedores] ADD [IdCompra] INT NULL;
    IF COL_LENGTH('dbo.MovimientosProveedores','Concepto') IS NULL
        ALTER TABLE [dbo].[MovimientosProveedores] ADD [Concepto] NVARCHAR(50) NULL;
    IF COL_LENGTH('dbo.MovimientosProveedores','IdUsuario') IS NULL
        ALTER TABLE [dbo].[MovimientosProveedores] ADD [IdUsuario] INT NULL;
END

IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_MovimientosProveedores_Proveedor_Fecha'
      AND object_id = OBJECT_ID(N'[dbo].[MovimientosProveedores]'))
BEGIN
    CREATE INDEX [IX_MovimientosProveedores_Proveedor_Fecha]
    ON [dbo].[MovimientosProveedores]([IdProveedor], [Fecha]);
END

IF NOT EXISTS (
    SELECT 1 FROM sys.check_constraints
    WHERE name = 'CK_MovimientosProveedores_TipoMovimiento'
      AND parent_object_id = OBJECT_ID(N'[dbo].[MovimientosProveedores]'))
BEGIN
    ALTER TABLE [dbo].[MovimientosProveedores] WITH NOCHECK
    ADD CONSTRAINT [CK_MovimientosProveedores_TipoMovimiento]
    CHECK ([TipoMovimiento] IN ('Cargo','Abono'));
END
");
            }
            catch (Exception ex)
            {
                // Failures are only printed. The caller gets no signal that the tables may be
                // incomplete.
                Console.WriteLine("Error al asegurar tablas de movimientos CxC/CxP: " + ex.Message);
            }
        }
    }
}
