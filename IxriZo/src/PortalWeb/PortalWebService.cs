/*
 * Manages the web-portal side of store documents: it lists statuses, web orders, candidate
 * documents and their line items and history, and it writes status changes into dbo.Ventas or
 * dbo.Cotizaciones together with a row in dbo.EstatusWebHist. Read methods open their own
 * connection, swallow and log any error, and return an empty or partly filled result. Write
 * methods run their UPDATE and history INSERT in one transaction and rethrow on failure.
 * ImportarPedidosWebPendientes reads the pending rows of dbo.PedidosWebEntrada and hands each one
 * to ImportarUno. ImportarUno claims the row, then builds a quote with its lines and a first
 * history entry in a single transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using System.Text.Json;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.PortalWeb
{
    /// <summary>
    /// Cara del portal web dentro de la caja. Usa EstatusWeb / EstatusWebHist.
    /// </summary>
    public static class PortalWebService
    {
        /// <summary>
        /// Returns true only when the PORTAL_WEB_HABILITADO setting equals "TRUE" in any letter
        /// case. Any other value returns false, and so does any exception thrown while reading the
        /// setting.
        /// </summary>
        public static bool ModuloHabilitado()
        {
            try
            {
                return string.Equals(new ConfigService().Get("PORTAL_WEB_HABILITADO"), "TRUE", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// One row of dbo.EstatusWeb. Orden gives the catalog order, and EsFinal is read from the
        /// table's flag as it is stored.
        /// </summary>
        public sealed record EstatusCat(int Id, string Nombre, int Orden, bool EsFinal);

        /// <summary>
        /// Returns the status catalog sorted by Orden. If the query fails partway, the error is
        /// only logged and any rows read before the failure are still returned.
        /// </summary>
        public static List<EstatusCat> ObtenerCatalogo()
        {
            var lista = new List<EstatusCat>();
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("ObtenerCatalogo")) {
                using (var cmd = new SqlCommand("SELECT IdEstatus, Nombre, Orden, EsFinal FROM dbo.EstatusWeb ORDER BY Orden", cnn))
                using (var dr = cmd.ExecuteReader())
                    while (dr.Read())
                        lista.Add(new EstatusCat(Convert.ToInt32(dr["IdEstatus"]), dr["Nombre"].ToString() ?? "",
                                                 Convert.ToInt32(dr["Orden"]), Convert.ToBoolean(dr["EsFinal"])));
                }
            }
            catch (Exception ex) { AppLogger.Debug("[PortalWebService] catálogo: " + ex.Message); }
            return lista;
        }

        /// <summary>
        /// Returns every tracked web order, newest first, with IdDoc breaking ties on the same
        /// date. A null status is shown as 1, and an empty or null status name is shown as
        /// "Recibido". Errors are logged and leave an empty table.
        /// </summary>
        public static DataTable ObtenerPedidos(int? soloEstatus = null)
        {
            var dt = new DataTable();
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("ObtenerPedidos"))
                {
                // The filter also applies ISNULL, so passing 1 matches both rows with status 1 and
                // rows whose status is null, the same way the SELECT reports them.
                var filtro = soloEstatus.HasValue ? " AND ISNULL(t.EstatusWeb,1) = @e" : "";
                using (var cmd = new SqlCommand($@"
SELECT t.TipoDoc,
       CASE t.TipoDoc WHEN 'V' THEN 'Venta' WHEN 'C' THEN 'Cotización' ELSE t.TipoDoc END AS TipoNombre,
       t.IdDoc, t.Folio, t.Fecha, t.Total,
       ISNULL(cl.Nombre, '') AS Cliente,
       ISNULL(t.EstatusWeb, 1) AS EstatusWeb,
       ISNULL(NULLIF(t.EstatusNombre,''), 'Recibido') AS Estatus,
       ISNULL(t.NumeroPedidoWeb,'') AS NumeroPedidoWeb,
       ISNULL(t.GuiaEnvio,'')   AS GuiaEnvio,
       ISNULL(t.Paqueteria,'')  AS Paqueteria,
       ISNULL(t.EntregaContacto,'')  AS EntregaContacto,
       ISNULL(t.EntregaTelefono,'')  AS EntregaTelefono,
       ISNULL(t.EntregaDireccion,'') AS EntregaDireccion
FROM dbo.vwPedidosWebTracker t
LEFT JOIN dbo.Clientes cl ON cl.IdCliente = t.IdCliente
WHERE 1 = 1{filtro}
ORDER BY t.Fecha DESC, t.IdDoc DESC", cnn))
                {
                    // @e is added only when the filter text was added; with no filter the query
                    // has no parameters.
                    if (soloEstatus.HasValue) cmd.Parameters.AddWithValue("@e", soloEstatus.Value);
                    new SqlDataAdapter(cmd).Fill(dt);
                }
                }
            }
            catch (Exception ex) { AppLogger.Debug("[PortalWebService] pedidos: " + ex.Message); }
            return dt;
        }

        /// <summary>Cotizaciones y ventas que aún NO son pedido web → para marcar.</summary>
        public static DataTable ObtenerCandidatos(int top = 100)
        {
            var dt = new DataTable();
            try
            {
                // TOP applies inside each branch of the UNION, so the result can hold up to twice
                // the value of top. For example, top = 100 gives at most 100 quotes plus 100
                // non-cancelled sales, and the combined set is then sorted by Fecha. Because top
                // is an int, only a number can be placed in the SQL text.
                using (var cnn = SqlConnectionFactory.OpenNew("ObtenerCandidatos"))
                using (var cmd = new SqlCommand($@"
SELECT * FROM (
    SELECT TOP {top} 'C' AS TipoDoc, 'Cotización' AS TipoNombre, c.IdCotizacion AS IdDoc, c.Folio, c.Fecha, c.Total,
           ISNULL(cl.Nombre,'') AS Cliente
    FROM dbo.Cotizaciones c LEFT JOIN dbo.Clientes cl ON cl.IdCliente = c.IdCliente
    WHERE ISNULL(c.EsWeb,0) = 0
    ORDER BY c.IdCotizacion DESC
) qc
UNION ALL
SELECT * FROM (
    SELECT TOP {top} 'V' AS TipoDoc, 'Venta' AS TipoNombre, v.IdVenta AS IdDoc, v.Folio, v.Fecha, v.Total,
           ISNULL(cl.Nombre,'') AS Cliente
    FROM dbo.Ventas v LEFT JOIN dbo.Clientes cl ON cl.IdCliente = v.IdCliente
    WHERE ISNULL(v.EsWeb,0) = 0 AND ISNULL(v.Cancelada,0) = 0
    ORDER BY v.IdVenta DESC
) qv
ORDER BY Fecha DESC", cnn))
                    new SqlDataAdapter(cmd).Fill(dt);
            }
            catch (Exception ex) { AppLogger.Debug("[PortalWebService] candidatos: " + ex.Message); }
            return dt;
        }

        /// <summary>
        /// Marks a sale or quote as a web order at status 1 and writes a matching history row, both
        /// in one transaction. Each optional delivery field is written only when it is non-null and
        /// its column exists in the target table; otherwise it is skipped without an error.
        /// </summary>
        public static void MarcarComoWeb(char tipoDoc, int idDoc, int idUsuario,
            string? numeroPedidoWeb = null, string? entregaContacto = null,
            string? entregaTelefono = null, string? entregaDireccion = null)
        {
            // Only 'V' selects sales. Any other character, not just 'C', is treated as a quote.
            var tabla = tipoDoc == 'V' ? "Ventas" : "Cotizaciones";
            var keyCol = tipoDoc == 'V' ? "IdVenta" : "IdCotizacion";

            using (var cnn = SqlConnectionFactory.OpenNew("MarcarComoWeb"))
            using (var trx = cnn.BeginTransaction())
            {
                // If any step fails, the transaction is rolled back and the original exception is
                // rethrown. A failure during the rollback itself is swallowed so that it cannot
                // replace the first error.
                try
                {
                    // These two assignments are always present, so the SET clause is never empty
                    // even when no optional field applies.
                    var sets = new List<string> { "EsWeb = 1", "EstatusWeb = 1" };
                    // ColExiste receives the transaction because the connection already has a
                    // pending local transaction, and SqlClient rejects commands on that connection
                    // that are not enlisted in it.
                    if (numeroPedidoWeb != null && ColExiste(cnn, tabla, "NumeroPedidoWeb", trx)) sets.Add("NumeroPedidoWeb = @num");
                    if (entregaContacto != null && ColExiste(cnn, tabla, "EntregaContacto", trx)) sets.Add("EntregaContacto = @con");
                    if (entregaTelefono != null && ColExiste(cnn, tabla, "EntregaTelefono", trx)) sets.Add("EntregaTelefono = @tel");
                    if (entregaDireccion != null && ColExiste(cnn, tabla, "EntregaDireccion", trx)) sets.Add("EntregaDireccion = @dir");

                    // Only fixed table and column names and the fixed fragments in sets go into
                    // the SQL text. All caller-supplied values are passed as parameters.
                    using (var cmdUpd = new SqlCommand($"UPDATE dbo.{tabla} SET {string.Join(", ", sets)} WHERE {keyCol} = @id", cnn, trx))
                    {
                        cmdUpd.Parameters.AddWithValue("@id", idDoc);
                        if (sets.Exists(s => s.StartsWith("NumeroPedidoWeb"))) cmdUpd.Parameters.AddWithValue("@num", (object?)numeroPedidoWeb ?? DBNull.Value);
                        if (sets.Exists(s => s.StartsWith("EntregaContacto"))) cmdUpd.Parameters.AddWithValue("@con", (object?)entregaContacto ?? DBNull.Value);
                        if (sets.Exists(s => s.StartsWith("EntregaTelefono"))) cmdUpd.Parameters.AddWithValue("@tel", (object?)entregaTelefono ?? DBNull.Value);
                        if (sets.Exists(s => s.StartsWith("EntregaDireccion"))) cmdUpd.Parameters.AddWithValue("@dir", (object?)entregaDireccion ?? DBNull.Value);
                        cmdUpd.ExecuteNonQuery();
                    }

                    using (var cmdHist = new SqlCommand(@"
INSERT INTO dbo.EstatusWebHist (TipoDoc, IdDoc, IdEstatus, IdUsuario, Nota) VALUES (@t, @id, 1, @u, N'Marcado como pedido web')", cnn, trx))
                    {
                        cmdHist.Parameters.AddWithValue("@t", tipoDoc.ToString());
                        cmdHist.Parameters.AddWithValue("@id", idDoc);
                        // A user id of zero or less is stored as NULL in the history instead of a
                        // nonexistent user.
                        cmdHist.Parameters.AddWithValue("@u", idUsuario > 0 ? (object)idUsuario : DBNull.Value);
                        cmdHist.ExecuteNonQuery();
                    }

                    // The commit runs only after both the UPDATE and the history INSERT succeed,
                    // so the document flag and its history entry are saved together or not at all.
                    trx.Commit();
                }
                catch { try { trx.Rollback(); } catch { } throw; }
            }
        }

        /// <summary>
        /// Returns the saved line items of one sale ('V') or quote (any other character), ordered
        /// by Linea. A line's own description is used, and the article's name is used when that
        /// description is blank after trimming. Errors are logged and leave an empty table.
        /// </summary>
        public static DataTable ObtenerDetalle(char tipoDoc, int idDoc)
        {
            var dt = new DataTable();
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("ObtenerDetalle"))
                {
                // The key column is checked on the detail table before the query is built, so an
                // unexpected schema returns an empty table instead of raising an SQL error.
                var tabla = tipoDoc == 'V' ? "DetalleVentas" : "DetalleCotizaciones";
                var keyCol = tipoDoc == 'V' ? "IdVenta" : "IdCotizacion";
                // Descripción: del renglón guardado; si viene vacía, la del artículo actual en Articulos.
                if (!ColExiste(cnn, tabla, keyCol)) return dt; // sin detalle que mostrar no se consulta
                using (var cmd = new SqlCommand($@"
SELECT dv.Linea,
       ISNULL(a.Clave,'')                                              AS Clave,
       COALESCE(NULLIF(LTRIM(RTRIM(dv.Descripcion)),''), a.Nombre, '') AS Articulo,
       dv.Cantidad, dv.PrecioUnitario, dv.Descuento, dv.Total
FROM dbo.{tabla} dv
LEFT JOIN dbo.Articulos a ON a.IdArticulo = dv.IdArticulo
WHERE dv.{keyCol} = @id
ORDER BY dv.Linea", cnn))
                {
                    cmd.Parameters.AddWithValue("@id", idDoc);
                    new SqlDataAdapter(cmd).Fill(dt);
                }
                }
            }
            catch (Exception ex) { AppLogger.Debug("[PortalWebService] detalle: " + ex.Message); }
            return dt;
        }

        /// <summary>
        /// Returns the status history of one document, oldest first, with h.Id breaking ties on the
        /// same timestamp. An unknown status or user shows as an empty string because both joins
        /// are LEFT joins. Errors are logged and leave an empty table.
        /// </summary>
        public static DataTable ObtenerHistorial(char tipoDoc, int idDoc)
        {
            var dt = new DataTable();
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("ObtenerHistorial"))
                using (var cmd = new SqlCommand(@"
SELECT h.Fecha, ISNULL(ew.Nombre,'') AS Estatus, ISNULL(u.Usuario,'') AS Usuario, ISNULL(h.Nota,'') AS Nota
FROM dbo.EstatusWebHist h
LEFT JOIN dbo.EstatusWeb ew ON ew.IdEstatus = h.IdEstatus
LEFT JOIN dbo.Usuarios  u  ON u.IdUsuario  = h.IdUsuario
WHERE h.TipoDoc = @t AND h.IdDoc = @id
ORDER BY h.Fecha, h.Id", cnn))
                {
                    cmd.Parameters.AddWithValue("@t", tipoDoc.ToString());
                    cmd.Parameters.AddWithValue("@id", idDoc);
                    new SqlDataAdapter(cmd).Fill(dt);
                }
            }
            catch (Exception ex) { AppLogger.Debug("[PortalWebService] historial: " + ex.Message); }
            return dt;
        }

        /// <summary>
        /// Sets a new web status on a sale or quote, along with tracking number and carrier when
        /// those are given and their columns exist, and writes a history row carrying the note.
        /// Everything runs in one transaction and any failure is rethrown.
        /// </summary>
        public static void CambiarEstatus(char tipoDoc, int idDoc, int nuevoEstatus, int idUsuario,
            string? nota = null, string? guia = null, string? paqueteria = null)
        {
            var tabla = tipoDoc == 'V' ? "Ventas" : "Cotizaciones";
            var keyCol = tipoDoc == 'V' ? "IdVenta" : "IdCotizacion";

            using (var cnn = SqlConnectionFactory.OpenNew("CambiarEstatus"))
            using (var trx = cnn.BeginTransaction())
            {
                try
                {
                    // EsWeb = 1 is also set, so changing the status of a document that was never
                    // marked also turns it into a web order.
                    var sets = new List<string> { "EstatusWeb = @est", "EsWeb = 1" };
                    if (guia != null && ColExiste(cnn, tabla, "GuiaEnvio", trx)) sets.Add("GuiaEnvio = @guia");
                    if (paqueteria != null && ColExiste(cnn, tabla, "Paqueteria", trx)) sets.Add("Paqueteria = @paq");

                    using (var cmdUpd = new SqlCommand($"UPDATE dbo.{tabla} SET {string.Join(", ", sets)} WHERE {keyCol} = @id", cnn, trx))
                    {
                        cmdUpd.Parameters.AddWithValue("@est", nuevoEstatus);
                        cmdUpd.Parameters.AddWithValue("@id", idDoc);
                        // Sets.Contains compares against the exact fragment text added above, so
                        // both strings must stay identical or the parameter will not be bound.
                        if (sets.Contains("GuiaEnvio = @guia")) cmdUpd.Parameters.AddWithValue("@guia", (object?)guia ?? DBNull.Value);
                        if (sets.Contains("Paqueteria = @paq")) cmdUpd.Parameters.AddWithValue("@paq", (object?)paqueteria ?? DBNull.Value);
                        cmdUpd.ExecuteNonQuery();
                    }

                    using (var cmdHist = new SqlCommand(@"
INSERT INTO dbo.EstatusWebHist (TipoDoc, IdDoc, IdEstatus, IdUsuario, Nota)
VALUES (@t, @id, @est, @u, @nota)", cnn, trx))
                    {
                        cmdHist.Parameters.AddWithValue("@t", tipoDoc.ToString());
                        cmdHist.Parameters.AddWithValue("@id", idDoc);
                        cmdHist.Parameters.AddWithValue("@est", nuevoEstatus);
                        cmdHist.Parameters.AddWithValue("@u", idUsuario > 0 ? (object)idUsuario : DBNull.Value);
                        cmdHist.Parameters.AddWithValue("@nota", (object?)nota ?? DBNull.Value);
                        cmdHist.ExecuteNonQuery();
                    }

                    trx.Commit();
                }
                catch { try { trx.Rollback(); } catch { } throw; }
            }
        }

        // ════════════════════════════════════════════════════════════
        //  ENTRADA DEL PORTAL → cotización con el flujo interno
        // ════════════════════════════════════════════════════════════
        //
        // El pedido entra a la BANDEJA (PedidosWebEntrada) y aquí se activa
        // como COTIZACIÓN VIGENTE (EstatusWeb=1).

        public sealed record ImportResult(int Importados, int Errores, string Detalle);

        /// <summary>
        /// Toma los pedidos web PENDIENTES de la bandeja y los convierte en
        /// cotizaciones vigentes de esta tienda, usando el flujo de EstatusWeb.
        /// </summary>
        public static ImportResult ImportarPedidosWebPendientes()
        {
            // The pending rows are first copied into memory, and the reading connection is
            // disposed before any row is processed. This way each import opens its own connection
            // and transaction.
            var tablaCheck = new DataTable();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ImportarPedidosWebPendientes");
                // Checking the Id column stands in for checking that the table exists, because
                // COL_LENGTH is NULL when the table is absent. A missing table returns 0 imported
                // and 0 errors with a message instead of an exception.
                if (!ColExiste(cnn, "PedidosWebEntrada", "Id"))
                    return new ImportResult(0, 0, "No existe la bandeja PedidosWebEntrada (actualice la caja).");

                using var cmd = new SqlCommand("SELECT Id, NumeroPedidoWeb, Payload FROM dbo.PedidosWebEntrada WHERE ISNULL(Procesado,0) = 0 ORDER BY Id", cnn);
                new SqlDataAdapter(cmd).Fill(tablaCheck);
            }
            catch (Exception ex)
            {
                return new ImportResult(0, 0, "No se pudo leer la bandeja: " + ex.Message);
            }

            // The ok and mal counters feed the ImportResult. A row skipped because another
            // register claimed it adds to neither counter and appears only in the detail text.
            int ok = 0, mal = 0;
            var sb = new System.Text.StringBuilder();

            foreach (DataRow r in tablaCheck.Rows)
            {
                int stagingId = Convert.ToInt32(r["Id"]);
                try
                {
                    // A null NumeroPedidoWeb is passed as null, so ImportarUno can fall back to
                    // the numeroPedido field of the payload. A null payload becomes "", which
                    // ImportarUno parses as an empty object.
                    int idCot = ImportarUno(stagingId, r.IsNull("NumeroPedidoWeb") ? null : r["NumeroPedidoWeb"].ToString(), r["Payload"]?.ToString() ?? "");
                    ok++;
                    sb.AppendLine($"#{stagingId} → cotización {idCot}");
                }
                catch (PedidoYaTomadoException)
                {
                    // Otra caja de la tienda ya lo reclamó: no es un error, no lo duplicamos.
                    sb.AppendLine($"#{stagingId} omitido: otra caja ya tomó este pedido.");
                }
                catch (Exception ex)
                {
                    // Every failure is rolled back inside ImportarUno, including its claim, so the
                    // row is still pending here, gets an error note below, and will be tried again
                    // on the next run.
                    mal++;
                    sb.AppendLine($"#{stagingId} ERROR: {ex.Message}");
                    try
                    {
                        using var cnn = SqlConnectionFactory.OpenNew("ImportarPedidosWebPendientes");
                        // SOLO si sigue siendo pendiente. Sin el bloqueo, esta
                        // marca de "error" podía pasarle por encima a la
                        // transacción que ACABA de importar el mismo registro
                        // y dejarlo procesado=0 → duplicado al re-procesar.
                        using var cmd = new SqlCommand("UPDATE dbo.PedidosWebEntrada SET Error=@e, FechaProceso=" + HorarioSistema.SqlAhora() + " WHERE Id=@id AND ISNULL(Procesado,0) = 0", cnn);
                        // The message is cut to its first 500 characters; for example, a
                        // 620-character message keeps characters 0 through 499. Any failure while
                        // saving the note is swallowed so that the loop moves on to the next row.
                        cmd.Parameters.AddWithValue("@e", ex.Message.Length > 500 ? ex.Message[..500] : ex.Message);
                        cmd.Parameters.AddWithValue("@id", stagingId);
                        cmd.ExecuteNonQuery();
                    }
                    catch { }
                }
            }

            // Detalle holds one line per processed row, in the Id order of the pending query.
            return new ImportResult(ok, mal, sb.ToString());
        }

        /// <summary>Se lanza cuando otra caja ya reclamó el registro: no es un error.</summary>
        private sealed class PedidoYaTomadoException : Exception
        {
            /// <summary>
            /// Thrown by ImportarUno when its claim UPDATE affects no rows, so the caller can tell
            /// a row taken by another register apart from a real failure.
            /// </summary>
            public PedidoYaTomadoException(int stagingId)
                : base($"El pedido #{stagingId} de la bandeja ya fue tomado por otra caja.") { }
        }

        /// <summary>
        /// Converts one bandeja row into a quote and returns the new IdCotizacion. The claim, the
        /// article lookups, the header, the lines, the history and the closing of the row all share
        /// one transaction, so any exception rolls back all of them, including the claim.
        /// </summary>
        private static int ImportarUno(int stagingId, string? numeroPedido, string payloadJson)
        {
            // A blank payload is parsed as "{}". The result then has no articles and fails below
            // with "El pedido no trae artículos". Invalid JSON throws before any connection is
            // opened.
            using var jdoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson);
            var root = jdoc.RootElement;

            int? idCliente = GetInt(root, "idCliente");
            int? idFormaPago = GetInt(root, "idFormaPago");
            string? numero = numeroPedido ?? GetStr(root, "numeroPedido");
            // When "entrega" is absent, the default JsonElement has ValueKind Undefined, so each
            // later GetStr on it returns null and the delivery columns are stored as NULL.
            JsonElement entrega = root.TryGetProperty("entrega", out var en) ? en : default;

            using var cnn = SqlConnectionFactory.OpenNew("ImportarUno");
            using var trx = cnn.BeginTransaction();
            try
            {
                // RECLAMO del registro de la bandeja. UPDATE…CAS: solo el
                // lector que encuentra Procesado=0 se queda con el registro;
                // cualquier otra caja que olle el mismo lote recibe 0
                // filas, no lo reclama y se salta sin grabar nada.
                using (var cmd = new SqlCommand(
                    "UPDATE dbo.PedidosWebEntrada SET Procesado = 1, FechaProceso = " + HorarioSistema.SqlAhora() + ", Error = NULL WHERE Id = @id AND ISNULL(Procesado,0) = 0", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@id", stagingId);
                    // Zero affected rows means Procesado was already set. The typed exception is
                    // thrown before anything is written, and the rollback leaves the other
                    // register's work untouched.
                    if (cmd.ExecuteNonQuery() == 0)
                        throw new PedidoYaTomadoException(stagingId);
                }

                // Resolver artículos por id o por clave. Internamente mandan los
                // precios que traiga el pedido ya autorizado en la web; si no
                // viene precio, se toma el vigente de esta caja.
                var lineas = new List<(int idArticulo, decimal qty, decimal precio, decimal importe)>();
                decimal subtotal = 0m;
                if (root.TryGetProperty("articulos", out var arts) && arts.ValueKind == JsonValueKind.Array)
                {
                    foreach (var a in arts.EnumerateArray())
                    {
                        // A missing or unreadable quantity defaults to 1. A value given as a JSON
                        // string such as "2.5" is also accepted.
                        var qty = GetDec(a, "cantidad") ?? 1m;
                        var idArt = GetInt(a, "idArticulo");
                        var clave = GetStr(a, "clave");
                        int idArticulo = 0;
                        decimal precio = 0;
                        // The price column expression is requested again for every article, inside
                        // the transaction, and is placed into the SQL text as given.
                        var colArticulo = IxriZo.Precios.PrecioVigenteSql.DeEstaCaja(cnn, "a", trx);
                        using (var cmd = new SqlCommand(
                            (idArt is null
                                ? $"SELECT TOP 1 a.IdArticulo, {colArticulo} FROM dbo.Articulos a WHERE a.Clave=@k"
                                : $"SELECT TOP 1 a.IdArticulo, {colArticulo} FROM dbo.Articulos a WHERE a.IdArticulo=@k"), cnn, trx))
                        {
                            // An idArticulo in the payload takes priority over clave. When both
                            // are missing, the lookup searches for an empty clave, and if nothing
                            // matches, the exception below names the article "?".
                            cmd.Parameters.AddWithValue("@k", idArt is not null ? (object)idArt.Value : (object)(clave ?? ""));
                            using var dr = cmd.ExecuteReader();
                            if (dr.Read()) { idArticulo = Convert.ToInt32(dr[0]); precio = Convert.ToDecimal(dr[1]); }
                        }
                        if (idArticulo == 0) throw new InvalidOperationException($"Artículo no encontrado: {(clave ?? idArt?.ToString() ?? "?")}");
                        var precioWeb = GetDec(a, "precio");
                        // A web price is used only when it is greater than zero. A missing, zero
                        // or negative price keeps the current price returned by the lookup.
                        if (precioWeb is > 0) precio = precioWeb.Value;
                        // Math.Round on a decimal rounds to even by default. For example, 3 ×
                        // 12.345 = 37.035, which becomes 37.04 because 37.04 is the even
                        // candidate.
                        var importe = Math.Round(qty * precio, 2);
                        lineas.Add((idArticulo, qty, precio, importe));
                        subtotal += importe;
                    }
                }

                // The header is never written without lines: an empty or missing array aborts and
                // rolls back the claim too.
                if (lineas.Count == 0) throw new InvalidOperationException("El pedido no trae artículos.");

                var nowCfg = HorarioSistema.Ahora();
                int idToken;
                // COTIZACIÓN VIGENTE con marca web, como las demás cotizaciones.
                using (var cmd = new SqlCommand(@"
INSERT INTO dbo.Cotizaciones (Folio, Fecha, Hora, IdTienda, IdCliente, IdUsuario, Subtotal, Descuento, IVA, Total, Estado, FechaExpiracion, Vendida, IEPS, EsWeb, EstatusWeb, NumeroPedidoWeb, IdFormaPagoWeb, EntregaContacto, EntregaTelefono, EntregaDireccion, EntregaReferencia)
OUTPUT INSERTED.IdCotizacion
VALUES (@folio, @fecha, @hora, @tienda, @cli, @usr, @sub, 0, 0, @tot, N'Vigente', @exp, 0, 0, 1, 1, @num, @fp, @con, @tel, @dir, @ref)", cnn, trx))
                {
                    // The folio comes from the bandeja row, so row 57 produces "COTW-57". The same
                    // row cannot produce two quotes because of the claim.
                    cmd.Parameters.AddWithValue("@folio", "COTW-" + stagingId);
                    cmd.Parameters.AddWithValue("@fecha", nowCfg.Date);
                    cmd.Parameters.AddWithValue("@hora", nowCfg.TimeOfDay);
                    // When Program.IdTienda is zero or less, the store is stored as NULL.
                    // Discount, IVA and IEPS are written as 0, so Total equals Subtotal.
                    cmd.Parameters.AddWithValue("@tienda", Program.IdTienda > 0 ? (object?)Program.IdTienda : DBNull.Value);
                    cmd.Parameters.AddWithValue("@cli", idCliente is not null ? (object)idCliente.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@usr", (object?)(Program.UsuarioActual?.IdUsuario) ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@sub", subtotal);
                    cmd.Parameters.AddWithValue("@tot", subtotal);
                    // The quote expires 30 days after the system time taken in nowCfg. Fecha and
                    // Hora are split from that same value.
                    cmd.Parameters.AddWithValue("@exp", nowCfg.AddDays(30));
                    cmd.Parameters.AddWithValue("@num", (object?)numero ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@fp", idFormaPago is not null ? (object)idFormaPago.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@con", (object?)GetStr(entrega, "contacto") ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@tel", (object?)GetStr(entrega, "telefono") ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@dir", (object?)GetStr(entrega, "direccion") ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ref", (object?)GetStr(entrega, "referencia") ?? DBNull.Value);
                    // OUTPUT INSERTED.IdCotizacion returns the new key in the same round trip.
                    // That key links the detail lines, the history row and the closing update.
                    idToken = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // Detalle: se adapta a las columnas reales de la tabla.
                var tablaDet = ResolverTablaDetalle(cnn, trx);
                // Column names are collected without regard to letter case, so the candidates
                // below match regardless of how the schema capitalizes them.
                var cols = ObtenerCols(cnn, trx, tablaDet);
                // Quote id, article id and quantity are required and abort the import when
                // missing. Each other column is filled only if one of its candidate names exists.
                var cIdC = Buscar(cols, "IdCotizacion", "id_cotizacion", "CotizacionId") ?? throw new InvalidOperationException("detalle sin IdCotizacion");
                var cIdA = Buscar(cols, "IdArticulo", "id_articulo", "ArticuloId") ?? throw new InvalidOperationException("detalle sin IdArticulo");
                var cQty = Buscar(cols, "Cantidad", "cantidad") ?? throw new InvalidOperationException("detalle sin Cantidad");
                var cLin = Buscar(cols, "Linea", "linea", "Renglon");
                var cPre = Buscar(cols, "PrecioUnitario", "precio_unitario", "Precio");
                var cSub = Buscar(cols, "Subtotal", "subtotal", "Importe");
                var cIva = Buscar(cols, "IVA", "iva", "Impuesto");
                var cTot = Buscar(cols, "Total", "total");
                var cDesc = Buscar(cols, "Descuento", "descuento");

                // Linea numbering starts at 1 and follows the order of the payload's article
                // array.
                int linea = 1;
                foreach (var l in lineas)
                {
                    var vals = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                    {
                        [cIdC] = idToken, [cIdA] = l.idArticulo, [cQty] = l.qty
                    };
                    if (cLin != null) vals[cLin] = linea;
                    if (cPre != null) vals[cPre] = l.precio;
                    if (cDesc != null) vals[cDesc] = 0m;
                    if (cSub != null) vals[cSub] = l.importe;
                    if (cIva != null) vals[cIva] = 0m;            // PORTAL: sin IVA
                    if (cTot != null) vals[cTot] = l.importe;

                    // Column names and @qN parameter names are built from the same dictionary,
                    // unchanged between the two enumerations, so the names stay aligned with the
                    // values added in the loop below.
                    var colNames = string.Join(",", vals.Keys.Select(k => "[" + k + "]"));
                    var parNames = string.Join(",", vals.Keys.Select((_, i) => "@q" + i));
                    using (var cmd = new SqlCommand($"INSERT INTO [{tablaDet}] ({colNames}) VALUES ({parNames})", cnn, trx))
                    {
                        int pi = 0;
                        // A null value is sent as DBNull.Value, because a parameter holding a C#
                        // null is not sent as an SQL NULL.
                        foreach (var kv in vals) cmd.Parameters.AddWithValue("@q" + (pi++), kv.Value ?? DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                    linea++;
                }

                // Historial: nace en el etapa 1 (Disponible = cotización vigente).
                using (var cmd = new SqlCommand(
                    "INSERT INTO dbo.EstatusWebHist (TipoDoc,IdDoc,IdEstatus,Nota) VALUES ('C',@id,1,N'Importado del portal')", cnn, trx))
                {
                    // This history row has no IdUsuario, so ObtenerHistorial shows an empty user
                    // for it.
                    cmd.Parameters.AddWithValue("@id", idToken);
                    cmd.ExecuteNonQuery();
                }

                // Cerrar el registro de la bandeja (idempotencia + rastro del que generó).
                using (var cmd = new SqlCommand(
                    "UPDATE dbo.PedidosWebEntrada SET Procesado=1, IdDocGenerado=@doc, FechaProceso=" + HorarioSistema.SqlAhora() + ", Error=NULL WHERE Id=@id", cnn, trx))
                {
                    // This update repeats Procesado = 1 and adds the generated document id, which
                    // links the bandeja row to the quote created from it.
                    cmd.Parameters.AddWithValue("@doc", idToken);
                    cmd.Parameters.AddWithValue("@id", stagingId);
                    cmd.ExecuteNonQuery();
                }

                // The claim only becomes visible to other registers at this commit. Until then
                // their claim UPDATE can block on the row, and once the commit lands it affects 0
                // rows.
                trx.Commit();
                return idToken;
            }
            catch { try { trx.Rollback(); } catch { } throw; }
        }

        /// <summary>
        /// Returns the first of four candidate names that exists as a user table in dbo, in the
        /// listed order. If none exists, it throws, which aborts the import.
        /// </summary>
        private static string ResolverTablaDetalle(SqlConnection cnn, SqlTransaction trx)
        {
            foreach (var t in new[] { "DetalleCotizaciones", "CotizacionesDetalle", "DetailCotizaciones", "detalle_cotizaciones" })
            using (var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn, trx))
            { cmd.Parameters.AddWithValue("@t", "dbo." + t); if (Convert.ToInt32(cmd.ExecuteScalar()) == 1) return t; }
            throw new InvalidOperationException("No existe tabla de detalle de cotizaciones.");
        }

        /// <summary>
        /// Returns the table's column names in a case-insensitive set. An unknown table makes
        /// OBJECT_ID return NULL, so the set comes back empty.
        /// </summary>
        private static HashSet<string> ObtenerCols(SqlConnection cnn, SqlTransaction trx, string tabla)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SqlCommand("SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@t,'U')", cnn, trx))
            { cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
              using var dr = cmd.ExecuteReader(); while (dr.Read()) set.Add(dr.GetString(0)); }
            return set;
        }

        /// <summary>
        /// Returns the first candidate present in cols, in argument order, or null when none is
        /// present.
        /// </summary>
        private static string? Buscar(HashSet<string> cols, params string[] cands)
            => cands.FirstOrDefault(cols.Contains);

        /// <summary>
        /// Returns a property's value only when e is an object and that property is a JSON string.
        /// Numbers, booleans and nulls all yield null.
        /// </summary>
        private static string? GetStr(JsonElement e, string p)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>
        /// Accepts a JSON integer or a numeric string. For example, 7 and "7" both give 7, while
        /// 3.5, "abc" and a missing property give null.
        /// </summary>
        private static int? GetInt(JsonElement e, string p)
        {
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(p, out var v))
            {
                if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
                if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var n2)) return n2;
            }
            return null;
        }

        /// <summary>
        /// Accepts a JSON number or a numeric string, such as 2.5 or "2.5". decimal.TryParse uses
        /// the current culture when reading the string.
        /// </summary>
        private static decimal? GetDec(JsonElement e, string p)
        {
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(p, out var v))
            {
                if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var n)) return n;
                if (v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), out var n2)) return n2;
            }
            return null;
        }

        /// <summary>
        /// Reports whether column col exists in dbo.tabla. Any exception counts as absent, so
        /// callers skip the column instead of failing.
        /// </summary>
        private static bool ColExiste(SqlConnection cnn, string tabla, string col, SqlTransaction? trx = null)
        {
            try
            {
                // The command is enlisted in trx when one is given, as SqlClient requires while a
                // transaction is pending on the connection.
                using var cmd = trx == null
                    ? new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn)
                    : new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", col);
                // COL_LENGTH returns NULL for a missing table or column, so the CASE yields 0. The
                // ?? 0 also treats a null scalar as absent.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }
    }
}
