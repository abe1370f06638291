/*
 * Searches for a free-form reference across four ledgers: sale payments, client movements,
 * supplier movements and purchase invoices. Buscar first checks the term with
 * BusquedaReferencia.Revisar, then opens one connection and walks the Consulta list. Each ledger
 * whose table and required columns exist gets its SQL built with the search condition and the
 * user's franchise lock. Leer runs that SQL, filters the rows again in memory and appends them to
 * a single list, which is then sorted newest first. Existe and Columna probe the schema, so
 * optional columns that are missing become placeholders. SqlDeLosLibros exposes the same
 * statements with a lock the caller supplies, and ATabla shapes the results for binding.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Cobranza;
using IxriZo.CuentasPorPagar;
using IxriZo.Helpers;

namespace IxriZo.Cobranza
{
    /// <summary>Un renglón de cualquiera de los cuatro libros, recortado a lo que se enseña.</summary>
    public sealed class ReferenciaHallada
    {
        /// <summary>"Pago de venta", "Movimiento de cliente", "Movimiento de proveedor" o "Factura de compra".</summary>
        public string Libro { get; set; } = string.Empty;
        /// <summary>
        /// Null when the ledger row has no date. These rows sort last and appear as DBNull in
        /// ATabla.
        /// </summary>
        public DateTime? Fecha { get; set; }
        public string Referencia { get; set; } = string.Empty;
        public string Documento { get; set; } = string.Empty;
        public string Contraparte { get; set; } = string.Empty;
        /// <summary>
        /// Zero when the amount is null, because both the SQL ISNULL and the DBNull check in Leer
        /// default it to 0.
        /// </summary>
        public decimal Importe { get; set; }
        public string FormaPago { get; set; } = string.Empty;
        /// <summary>true si es la misma referencia y no solo se parece.</summary>
        public bool Exacta { get; set; }
    }

    /// <summary>
    /// Busca una referencia escrita libre entre los libros que la guardan, para el buscador de referencias.
    ///
    /// La referencia se busca en una pasada por libro y el resultado se arma sobre las columnas en común
    /// (Fecha, Libro, Referencia, Documento, Contraparte, Importe, FormaPago).
    ///
    /// Cada libro trae su propio SQL porque no tienen todos las mismas columnas ni el mismo candado: el de los
    /// movimientos de proveedor pasa por CandadoCxP.ExpresionTiendaLibro.
    /// </summary>
    public static class ReferenciaBuscadorRepo
    {
        /// <summary>Tope de renglones por libro.</summary>
        public const int TopePorLibro = 300;

        /// <param name="fallo">true si alguna parte falló o no se pudo consultar.</param>
        public static List<ReferenciaHallada> Buscar(string termino, ModoBusquedaReferencia modo, out bool fallo, out string diagnostico)
        {
            // The out parameters are assigned first so that every return path leaves them set.
            fallo = false;
            diagnostico = string.Empty;
            var salida = new List<ReferenciaHallada>();

            // If the term is not usable, the method returns an empty list with the reason in
            // diagnostico. No query runs and fallo stays false.
            var dict = BusquedaReferencia.Revisar(termino);
            if (!dict.Sirve)
            {
                diagnostico = dict.Motivo;
                return salida;
            }

            // Collects every ledger that was not searched, both unavailable ones and ones whose
            // query threw.
            var saltados = new List<string>();

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                {
                    // All four ledgers share one open connection. Each ledger has its own try, so
                    // a failure in one still keeps the rows read from the others.
                    foreach (var c in Consultas())
                    {
                        try
                        {
                            // A ledger missing its table or a required column is skipped without
                            // raising fallo.
                            if (!c.Disponible(cnn)) { saltados.Add(c.Libro); continue; }
                            Leer(cnn, c, dict, termino, modo, salida);
                        }
                        catch (Exception ex)
                        {
                            // Any error while checking or reading this ledger raises fallo. The
                            // ledger is also listed as skipped.
                            fallo = true;
                            saltados.Add(c.Libro);
                            AppLogger.Debug("[ReferenciaBuscador] " + c.Libro + ": " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when something outside the per-ledger handling fails, such as opening
                // the connection. Whatever was collected is returned unsorted, and diagnostico
                // reports the error instead of the skipped list.
                fallo = true;
                diagnostico = "No se pudo consultar: " + ex.Message;
                AppLogger.Debug("[ReferenciaBuscador] " + ex.Message);
                return salida;
            }

            // El más reciente primero; las fechas nulas al final.
            salida.Sort((a, b) => Nullable.Compare(b.Fecha, a.Fecha));

            // Replaces diagnostico with the names of every skipped ledger, whichever way each one
            // was skipped.
            if (saltados.Count > 0)
                diagnostico = "No se buscó en: " + string.Join(", ", saltados) + " (esa parte del esquema no está en esta base).";
            return salida;
        }

        /// <summary>El SQL de cada libro disponible, con la condición de búsqueda sobre @nucleo y @frag y el
        /// candado que se recibe.</summary>
        public static List<(string Libro, string Sql)> SqlDeLosLibros(SqlConnection cnn, Func<string?, string> candado)
        {
            // Unlike Leer, this always builds the condition with @frag, so whoever runs these
            // statements must supply both @nucleo and @frag.
            var salida = new List<(string, string)>();
            foreach (var c in Consultas())
            {
                // Ledgers that are not available are omitted silently. Nothing tells the caller
                // which ones were left out.
                if (!c.Disponible(cnn)) continue;
                var cond = BusquedaReferencia.CondicionSql(AliasDe(c), c.ColRef, "@nucleo", "@frag");
                salida.Add((c.Libro, c.Sql(cnn, cond, candado)));
            }
            return salida;
        }

        // Candado de franquicia del usuario sobre la columna de tienda del libro.
        private static string CandadoDelUsuario(string? colTienda)
            => IxriZo.Consultas.ReporteFiltros.CandadoFranquicia(colTienda);

        /// <summary>
        /// Each enumeration yields new Consulta objects. Their Sql lambdas probe the schema when
        /// they are called, so building one statement issues several COL_LENGTH queries.
        /// </summary>
        private static IEnumerable<Consulta> Consultas()
        {
            // --- Lo cobrado (tabla Pagos) -------------------------------------------------------------------
            yield return new Consulta
            {
                Libro = "Pago de venta",
                Tabla = "dbo.Pagos",
                ColRef = "Referencia",
                ColumnasExigidas = new[] { "IdVenta", "Monto" },
                Sql = (cnn, cond, candado) =>
                {
                    // The payment date falls back to the sale's date when Pagos has no Fecha. The
                    // folio falls back to the sale id cast to text.
                    var fecha    = Columna(cnn, "dbo.Pagos", "Fecha")     ? "p.Fecha"                   : "v.Fecha";
                    var forma    = Columna(cnn, "dbo.Pagos", "FormaPago") ? "ISNULL(p.FormaPago,'')"   : "''";
                    var folio    = Columna(cnn, "dbo.Ventas", "Folio")    ? "ISNULL(v.Folio,'')"        : "CAST(v.IdVenta AS NVARCHAR(20))";
                    var cliente  = Columna(cnn, "dbo.Clientes", "Nombre") ? "ISNULL(c.Nombre,'')"       : "''";
                    // The lock receives null when Ventas has no IdTienda column. What it returns
                    // then depends on the delegate passed in.
                    var tienda   = candado(Columna(cnn, "dbo.Ventas", "IdTienda") ? "v.IdTienda" : null);
                    // The lock and any extra filters are concatenated straight after cond, so each
                    // must be empty or start with its own connector. TOP runs before the in-memory
                    // Coincide filter, so only the 300 newest SQL matches are ever considered.
                    return $"SELECT TOP {TopePorLibro} {fecha} AS Fecha, ISNULL(p.Referencia,'') AS Referencia," +
                           $" {folio} AS Documento, {cliente} AS Contraparte," +
                           $" ISNULL(p.Monto,0) AS Importe, {forma} AS FormaPago" +
                           " FROM dbo.Pagos p JOIN dbo.Ventas v ON v.IdVenta = p.IdVenta LEFT JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente" +
                           " WHERE " + cond + tienda + $" ORDER BY {fecha} DESC";
                }
            };

            // --- Movimientos de cliente ---------------------------------------------------------------------
            yield return new Consulta
            {
                Libro = "Movimiento de cliente",
                Tabla = "dbo.MovimientosClientes",
                ColRef = "Referencia",
                ColumnasExigidas = new[] { "IdCliente", "Monto", "Fecha" },
                Sql = (cnn, cond, candado) =>
                {
                    var concepto = Columna(cnn, "dbo.MovimientosClientes", "Concepto") ? "ISNULL(m.Concepto,'')" : "''";
                    // The Activo filter is added only when the column exists. ISNULL treats a null
                    // Activo as active.
                    var activo   = Columna(cnn, "dbo.MovimientosClientes", "Activo")   ? " AND ISNULL(m.Activo,1) = 1" : string.Empty;
                    var nombre   = Columna(cnn, "dbo.Clientes", "Nombre")              ? "ISNULL(c.Nombre,'')" : "''";

                    // El movimiento no siempre trae la tienda; la venta de la que nace sí la tiene.
                    var doc = TiendaDelRenglon(cnn, "dbo.MovimientosClientes", "m", "IdVenta", "dbo.Ventas", "IdVenta", "vt");
                    // doc.Tienda is null when neither the movement nor its sale has an IdTienda
                    // column.
                    var tienda = candado(doc.Tienda);
                    return $"SELECT TOP {TopePorLibro} m.Fecha, ISNULL(m.Referencia,'') AS Referencia," +
                           $" {concepto} AS Documento, {nombre} AS Contraparte," +
                           " ISNULL(m.Monto,0) AS Importe, '' AS FormaPago" +
                           " FROM dbo.MovimientosClientes m LEFT JOIN dbo.Clientes c ON c.IdCliente = m.IdCliente" + doc.Join +
                           " WHERE " + cond + activo + tienda +
                           " ORDER BY m.Fecha DESC";
                }
            };

            // --- Movimientos de proveedor -------------------------------------------------------------------
            yield return new Consulta
            {
                Libro = "Movimiento de proveedor",
                Tabla = "dbo.MovimientosProveedores",
                ColRef = "Referencia",
                ColumnasExigidas = new[] { "IdProveedor", "Monto", "Fecha" },
                Sql = (cnn, cond, candado) =>
                {
                    var concepto = Columna(cnn, "dbo.MovimientosProveedores", "Concepto") ? "ISNULL(m.Concepto,'')" : "''";
                    var activo   = Columna(cnn, "dbo.MovimientosProveedores", "Activo")   ? " AND ISNULL(m.Activo,1) = 1" : string.Empty;
                    var nombre   = Columna(cnn, "dbo.Proveedores", "Nombre")              ? "ISNULL(pr.Nombre,'')" : "''";
                    // For supplier movements, the store expression comes from
                    // CandadoCxP.ExpresionTiendaLibro using alias m, rather than from a local
                    // column check.
                    var tienda   = candado(CandadoCxP.ExpresionTiendaLibro(cnn, "m"));
                    return $"SELECT TOP {TopePorLibro} m.Fecha, ISNULL(m.Referencia,'') AS Referencia," +
                           $" {concepto} AS Documento, {nombre} AS Contraparte,"+
                           " ISNULL(m.Monto,0) AS Importe, '' AS FormaPago" +
                           " FROM dbo.MovimientosProveedores m LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = m.IdProveedor" +
                           " WHERE " + cond + activo + tienda +
                           " ORDER BY m.Fecha DESC";
                }
            };

            // --- Compras (el folio del proveedor) -----------------------------------------------------------
            yield return new Consulta
            {
                Libro = "Factura de compra",
                Tabla = "dbo.Compras",
                ColRef = "Referencia",
                ColumnasExigidas = new[] { "IdProveedor", "Total", "Fecha" },
                Sql = (cnn, cond, candado) =>
                {
                    // The purchase folio falls back to IdCompra as text. Proveedor becomes an
                    // empty string when Proveedores lacks Nombre.
                    var folio     = Columna(cnn, "dbo.Compras", "Folio")          ? "ISNULL(k.Folio,'')" : "CAST(k.IdCompra AS NVARCHAR(20))";
                    var proveedor = Columna(cnn, "dbo.Proveedores", "Nombre")     ? "ISNULL(pr.Nombre,'')"    : "''";
                    // Cancelled purchases are excluded only when the Cancelada column exists. A
                    // null value counts as not cancelled.
                    var canc      = Columna(cnn, "dbo.Compras", "Cancelada")      ? " AND ISNULL(k.Cancelada,0) = 0" : string.Empty;
                    var tienda    = candado(Columna(cnn, "dbo.Compras", "IdTienda") ? "k.IdTienda" : null);
                    return $"SELECT TOP {TopePorLibro} k.Fecha, ISNULL(k.Referencia,'') AS Referencia," +
                           $" {folio} AS Documento, {proveedor} AS Contraparte,"+
                           " ISNULL(k.Total,0) AS Importe, '' AS FormaPago" +
                           " FROM dbo.Compras k LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = k.IdProveedor WHERE " + cond + canc + tienda +
                           " ORDER BY k.Fecha DESC";
                }
            };
        }

        /// <summary>Tienda de un renglón: la de la propia tabla si la trae y, si no, la del documento del que
        /// nació.</summary>
        private static (string Join, string Tienda) TiendaDelRenglon(SqlConnection cnn, string tabla, string alias, string colDocumento, string tablaDocumento, string pkDocumento, string aliasDocumento)
        {
            // laTrae means the row's own table has IdTienda. eldoc requires the link column, the
            // document table and that table's IdTienda to all exist.
            bool laTrae   = Columna(cnn, tabla, "IdTienda");
            bool eldoc    = Columna(cnn, tabla, colDocumento) && Existe(cnn, tablaDocumento) && Columna(cnn, tablaDocumento, "IdTienda");
            // Example: MovimientosClientes has IdVenta but no IdTienda, and Ventas has IdTienda.
            // The join to Ventas as vt is then added and Tienda becomes "vt.IdTienda".
            var join = eldoc ? $" LEFT JOIN {tablaDocumento} {aliasDocumento} ON {aliasDocumento}.{pkDocumento} = {alias}.{colDocumento}" : string.Empty;
            // COALESCE: la del renglón gana, y si viene en blanco manda la del documento de origen.
            var tienda = laTrae && eldoc ? $"COALESCE({alias}.IdTienda, {aliasDocumento}.IdTienda)"
                      : laTrae          ? alias + ".IdTienda"
                      : eldoc           ? aliasDocumento + ".IdTienda"
                      : null;
            // When neither source exists, Join is empty and Tienda is null.
            return (join, tienda);
        }

        /// <summary>
        /// The aliases must match the ones used in each Sql lambda: Pagos p, Compras k, and the
        /// movement tables m. Any table whose name contains neither word gets m.
        /// </summary>
        private static string AliasDe(Consulta c)
            => c.Tabla.Contains("Pagos", StringComparison.OrdinalIgnoreCase)   ? "p"
             : c.Tabla.Contains("Compras", StringComparison.OrdinalIgnoreCase) ? "k"
             : "m";

        private static void Leer(SqlConnection cnn, Consulta c, DictamenBusqueda dict, string termino, ModoBusquedaReferencia modo, List<ReferenciaHallada> destino)
        {
            var alias = AliasDe(c);
            // An empty fragment leaves @frag out of both the condition and the parameters.
            var hayFrag = dict.Fragmento.Length > 0;
            var cond = BusquedaReferencia.CondicionSql(alias, c.ColRef, "@nucleo", hayFrag ? "@frag" : null);

            // The lock used here is always the signed-in user's franchise lock.
            using var cmd = new SqlCommand(c.Sql(cnn, cond, CandadoDelUsuario), cnn);
            cmd.CommandTimeout = 90;
            cmd.Parameters.AddWithValue("@nucleo", dict.Nucleo);
            if (hayFrag) cmd.Parameters.AddWithValue("@frag", dict.Fragmento);

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var referencia = r["Referencia"]?.ToString() ?? string.Empty;
                // The SQL condition only pre-filters. Coincide applies the chosen mode to the raw
                // reference, and rows that fail it are dropped without being replaced.
                if (!BusquedaReferencia.Coincide(termino, referencia, modo)) continue;

                // Exacta is tested in exact mode whatever the search mode. A loose search
                // therefore still flags rows that match exactly.
                destino.Add(new ReferenciaHallada
                {
                    Libro       = c.Libro,
                    Fecha       = r["Fecha"]     != DBNull.Value ? Convert.ToDateTime(r["Fecha"]) : (DateTime?)null,
                    Referencia  = BusquedaReferencia.ParaMostrar(referencia),
                    Documento   = r["Documento"]?.ToString() ?? string.Empty,
                    Contraparte = r["Contraparte"]?.ToString() ?? string.Empty,
                    Importe     = r["Importe"]   != DBNull.Value ? Convert.ToDecimal(r["Importe"]) : 0m,
                    FormaPago   = r["FormaPago"]?.ToString() ?? string.Empty,
                    Exacta      = BusquedaReferencia.Coincide(termino, referencia, ModoBusquedaReferencia.Exacta)
                });
            }
        }

        /// <summary>
        /// OBJECT_ID with type U matches only user tables. Any error counts as missing, which makes
        /// Disponible skip the ledger.
        /// </summary>
        private static bool Existe(SqlConnection cnn, string tabla)
        {
            try
            {
                using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", tabla);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// COL_LENGTH is null when either the table or the column is missing. Errors also return
        /// false, so a probe that fails turns into a placeholder or a skip.
        /// </summary>
        private static bool Columna(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>La tabla que se ata. Las fechas sin valor van nulas.</summary>
        public static DataTable ATabla(IEnumerable<ReferenciaHallada> filas)
        {
            // The column order here must match the argument order in Rows.Add below.
            var dt = new DataTable();
            dt.Columns.Add("Fecha", typeof(DateTime));
            dt.Columns.Add("Libro", typeof(string));
            dt.Columns.Add("Referencia", typeof(string));
            dt.Columns.Add("Documento", typeof(string));
            dt.Columns.Add("Contraparte", typeof(string));
            dt.Columns.Add("Importe", typeof(decimal));
            dt.Columns.Add("FormaPago", typeof(string));
            dt.Columns.Add("Coincidencia", typeof(string));

            foreach (var f in filas)
            {
                // A null Fecha is written as DBNull so the typed DateTime column accepts it.
                dt.Rows.Add(
                    (object?)f.Fecha ?? DBNull.Value,
                    f.Libro, f.Referencia, f.Documento, f.Contraparte, f.Importe, f.FormaPago,
                    f.Exacta ? "Exacta" : "Parecida");
            }
            return dt;
        }

        /// <summary>
        /// Describes one ledger: its label, its table, the reference column, the columns it
        /// requires and a builder for its SQL.
        /// </summary>
        private sealed class Consulta
        {
            public string Libro = string.Empty;
            public string Tabla = string.Empty;
            public string ColRef = string.Empty;
            public string[] ColumnasExigidas = Array.Empty<string>();
            /// <summary>
            /// The builder takes the open connection, the search condition and the lock function,
            /// and returns the full SELECT.
            /// </summary>
            public Func<SqlConnection, string, Func<string?, string>, string> Sql = null!;

            /// <summary>La tabla y sus columnas que este SQL toca deben existir, o se deja ese libro.</summary>
            public bool Disponible(SqlConnection cnn)
            {
                // Only the table, the reference column and the required columns are checked here.
                // Optional columns are probed inside Sql and replaced with fallbacks.
                if (!Existe(cnn, Tabla)) return false;
                if (!Columna(cnn, Tabla, ColRef)) return false;
                foreach (var col in ColumnasExigidas)
                    if (!Columna(cnn, Tabla, col)) return false;
                return true;
            }
        }
    }
}
