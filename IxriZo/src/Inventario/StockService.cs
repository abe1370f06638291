/*
 * Reads lookup lists, stock alerts, purchase-order suggestions and per-article sales data from SQL
 * Server, and turns selected suggestions into draft purchase orders. Every query opens its own
 * connection through SqlConnectionFactory.OpenNew and maps rows to tuples or model objects,
 * replacing database nulls with fixed defaults. The alert and order-item readers first ask
 * AlertasStockSchemaHelper to ensure the schema. When the error message points at a missing
 * procedure, they reset, reinstall and retry once, and they leave the reason in a static
 * UltimoError property for the UI. The async methods run those blocking reads on the thread pool
 * and then hand the results to IAStockService, while GuardarOrdenesCompra consumes the
 * OrdenCompraItem lists that ObtenerOCItems produces.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Servicio de lectura/escritura para el módulo de Alertas de Stock.
    /// Usa SqlConnectionFactory (conexión dedicada).
    /// </summary>
    internal static class StockService
    {
        // =====================================================================
        // CATEGORÍAS
        // =====================================================================

        public static List<(int IdCategoria, string Nombre)> ObtenerCategorias()
        {
            // Returns active categories sorted by name; a null Activo counts as active, and null
            // ids or names become 0 and "Sin nombre" in SQL. Any exception ends the read and
            // returns the rows collected so far, so an empty list can mean either no categories or
            // a failed query.
            var lista = new List<(int, string)>();
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("ObtenerCategorias");
                using var cmd = new SqlCommand(@"
SELECT ISNULL(IdCategoria,0) AS IdCategoria,
       ISNULL(Nombre,'Sin nombre') AS Nombre
FROM   dbo.Categorias
WHERE  ISNULL(Activo,1) = 1
ORDER  BY Nombre", cn);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    lista.Add((Convert.ToInt32(r["IdCategoria"]),
                               r["Nombre"]?.ToString() ?? "Sin nombre"));
            }
            catch (Exception) { }
            return lista;
        }

        /// <summary>
        /// Shared reader for id/name lookups: the SQL must return the id in column 0 (convertible
        /// to int) and the name in column 1, because columns are read by position, not by name. On
        /// any exception the rows read so far are returned.
        /// </summary>
        private static List<(int Id, string Nombre)> Pares(string sql, params (string, object)[] ps)
        {
            var l = new List<(int, string)>();
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("Pares");
                using var cmd = new SqlCommand(sql, cn);
                // A null value is sent as DBNull, so the callers' "@x IS NULL OR ..." clauses act
                // as "no filter" when the argument is null.
                foreach (var (p, v) in ps) cmd.Parameters.AddWithValue(p, v ?? DBNull.Value);
                using var r = cmd.ExecuteReader();
                while (r.Read()) l.Add((Convert.ToInt32(r.GetValue(0)), r.GetValue(1)?.ToString() ?? ""));
            }
            catch (Exception) { }
            return l;
        }

        /// <summary>
        /// Uses OBJECT_ID with type 'U' to check whether dbo.&lt;t&gt; exists as a user table.
        /// </summary>
        private static bool TablaExiste(string t)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("TablaExiste");
                using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cn);
                cmd.Parameters.AddWithValue("@o", "dbo." + t);
                // A null scalar becomes 0 and so false; an exception also yields false, so
                // "missing" and "could not check" look the same.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception) { return false; }
        }

        public static List<(int IdTienda, string Nombre)> ObtenerTiendas() =>
            Pares("SELECT IdTienda, Nombre FROM dbo.Tiendas WHERE ISNULL(Activo,1)=1 ORDER BY Nombre");

        public static List<(int IdAlmacen, string Nombre)> ObtenerAlmacenesPorTienda(int? idTienda) =>
            Pares("SELECT IdAlmacen, Nombre FROM dbo.Almacenes WHERE ISNULL(Activo,1)=1 AND (@t IS NULL OR IdTienda=@t)" + IxriZo.Consultas.ReporteFiltros.FiltroAlmacenCandado("IdAlmacen") + " ORDER BY Nombre",
                  ("@t", idTienda));

        /// <summary>
        /// When idCategoria is given, a family is listed only if at least one article has both that
        /// family and that category; an active family with no such article is hidden.
        /// </summary>
        public static List<(int IdFamilia, string Nombre)> ObtenerFamilias(int? idCategoria) =>
            Pares(@"SELECT f.IdFamilia, f.Nombre FROM dbo.Familias f
                       WHERE ISNULL(f.Activo,1)=1
                         AND (@cat IS NULL OR EXISTS (SELECT 1 FROM dbo.Articulos a WHERE a.IdFamilia=f.IdFamilia AND a.IdCategoria=@cat))
                       ORDER BY f.Nombre",
                  ("@cat", idCategoria));

        public static List<(int IdSubfamilia, string Nombre)> ObtenerSubfamilias(int? idFamilia)
        {
            // Returning early keeps the query below from running against a database without
            // dbo.Subfamilias, where the SELECT would fail.
            if (!TablaExiste("Subfamilias"))
                return new List<(int, string)>();

            // Same EXISTS pattern as families: with idFamilia set, only subfamilies used by some
            // article of that family appear.
            return Pares(@"SELECT s.IdSubfamilia, s.Nombre FROM dbo.Subfamilias s
                           WHERE ISNULL(s.Activo,1)=1
                             AND (@fam IS NULL OR EXISTS (SELECT 1 FROM dbo.Articulos a WHERE a.IdSubfamilia=s.IdSubfamilia AND a.IdFamilia=@fam))
                           ORDER BY s.Nombre",
                  ("@fam", idFamilia));
        }

        // Universo por clasificación (IdCategoria/IdFamilia/IdSubfamilia del artículo). Sirve
        // para acotar las alertas con criterios que viven en Articulos sin tocar el SP.
        public static HashSet<int> ArticulosPorClasificacion(int? idCategoria, int? idFamilia, int? idSubfamilia)
        {
            var ids = new HashSet<int>();
            // An empty set comes back in three cases: no criterion given, no article matches, or
            // the query failed. Callers cannot tell these apart from the result alone.
            if (!idCategoria.HasValue && !idFamilia.HasValue && !idSubfamilia.HasValue)
                return ids;
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("ArticulosPorClasificacion");
                // The three criteria are combined with AND, and each one is skipped when its
                // parameter is NULL. For example, @c = 2 with @f and @s NULL returns every article
                // in category 2, whatever its family. The HashSet keeps each IdArticulo once.
                using var cmd = new SqlCommand(@"
SELECT IdArticulo FROM dbo.Articulos
WHERE (@c IS NULL OR IdCategoria=@c) AND (@f IS NULL OR IdFamilia=@f) AND (@s IS NULL OR IdSubfamilia=@s)", cn);
                cmd.Parameters.AddWithValue("@c", idCategoria ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@f", idFamilia ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@s", idSubfamilia ?? (object)DBNull.Value);
                using var r = cmd.ExecuteReader();
                while (r.Read()) ids.Add(Convert.ToInt32(r.GetValue(0)));
            }
            catch (Exception) { }
            return ids;
        }

        // =====================================================================
        // ALERTAS — vía SP_AlertasStock
        // =====================================================================

        /// <summary>Último error de obtención de alertas (para que la UI lo muestre y se pueda diagnosticar).</summary>
        public static string? UltimoErrorAlertas { get; private set; }

        /// <summary>Detecta los mensajes de SP faltante en castellano e inglés; en ese caso
        /// reinstala el esquema y reintenta una sola vez.</summary>
        public static List<AlertaStock> ObtenerAlertas(int? idAlmacen, int? idCategoria)
        {
            // Clearing the previous error first means UltimoErrorAlertas describes only this call;
            // because it is static and shared by all callers, it holds whatever the last call to
            // set it wrote.
            var lista = new List<AlertaStock>();
            UltimoErrorAlertas = null;
            // (Re)instala el SP antes de llamarlo; si falla, el catch siguiente explica el motivo.
            try { AlertasStockSchemaHelper.AsegurarEsquema(); } catch { /* el SP verificará */ }
            try
            {
                // EjecutarSpAlertas clears lista before reading, so rows left by a failed first
                // attempt are not duplicated by the retry.
                EjecutarSpAlertas(idAlmacen, idCategoria, lista);
            }
            // SQL Server devuelve el mensaje en CASTELLANO o en INGLÉS según el idioma del
            // usuario de la BD, por eso se compara sin distinguir mayúsculas.
            catch (Exception exSql) when (
                   exSql.Message.IndexOf("SP_AlertasStock", StringComparison.OrdinalIgnoreCase) >= 0
                || exSql.Message.IndexOf("procedimiento almacenado", StringComparison.OrdinalIgnoreCase) >= 0
                || exSql.Message.IndexOf("stored procedure", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The retry runs only when the first exception's message contains the procedure
                // name or one of the two phrases; any other error goes to the general catch below
                // without a retry.
                try
                {
                    // Reset + recrear + reintentar UNA sola vez.
                    AlertasStockSchemaHelper.Resetear();
                    AlertasStockSchemaHelper.AsegurarEsquema();
                    EjecutarSpAlertas(idAlmacen, idCategoria, lista);
                }
                catch (Exception exSql2)
                {
                    // When the schema helper has recorded its own error, that text is preferred
                    // over the message of the retry exception.
                    UltimoErrorAlertas = AlertasStockSchemaHelper.UltimoError ?? exSql2.Message;
                    AppLogger.Warn($"[StockService.ObtenerAlertas] SP no creado: {UltimoErrorAlertas}");
                }
            }
            catch (Exception ex)
            {
                // After either error path the method still returns normally with whatever rows
                // lista holds, so callers must check UltimoErrorAlertas instead of expecting an
                // exception.
                UltimoErrorAlertas = ex.Message;
                AppLogger.Warn($"[StockService.ObtenerAlertas] {ex.Message}");
            }

            // Almacenes del franquiciado logueado: se quitan las alertas de almacenes que no
            // le corresponden. Se hace aquí en la fuente para que también lo respeten las
            // sugerencias de pedido a proveedor.
            var (acotar, permitidos) = IxriZo.Franquicias.FranquiciaReportGuard.AlcanceAlmacenes();
            // This runs after the error handling, so it also filters rows left from a partial
            // read; when acotar is false, every row is kept.
            if (acotar)
                lista.RemoveAll(a => !permitidos.Contains(a.IdAlmacen));

            return lista;
        }

        /// <summary>
        /// Fills the caller's list from dbo.SP_AlertasStock with a 60-second timeout; exceptions
        /// propagate so that ObtenerAlertas can decide whether to retry.
        /// </summary>
        private static void EjecutarSpAlertas(int? idAlmacen, int? idCategoria, List<AlertaStock> lista)
        {
            using var cn = SqlConnectionFactory.OpenNew("ObtenerAlertas");
            using var cmd = new SqlCommand("dbo.SP_AlertasStock", cn);
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.CommandTimeout = 60;
            cmd.Parameters.AddWithValue("@IdAlmacen",   idAlmacen   ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@IdCategoria", idCategoria ?? (object)DBNull.Value);
            // Clearing here, before the reader opens, is what lets the same list be passed in
            // twice without duplicating rows.
            lista.Clear();

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // IdArticulo and IdAlmacen are converted without a null check, so the procedure
                // must always return them; a null there raises an exception in the middle of the
                // read. Other nullable columns fall back to fixed values: 0 for quantities and
                // sales, 7 for LeadTime, 9999 for DiasRestantes and "OK" for Alerta.
                lista.Add(new AlertaStock
                {
                    IdArticulo          = Convert.ToInt32(r["IdArticulo"]),
                    Descripcion         = r["Descripcion"]?.ToString() ?? "",
                    Clave               = r["Clave"]?.ToString() ?? "",
                    Categoria           = r["Categoria"]?.ToString() ?? "",
                    IdAlmacen           = Convert.ToInt32(r["IdAlmacen"]),
                    Almacen             = r["Almacen"]?.ToString() ?? "",
                    StockActual         = r["StockActual"] == DBNull.Value ? 0 : Convert.ToDecimal(r["StockActual"]),
                    StockMinimo         = r["StockMinimo"] == DBNull.Value ? 0 : Convert.ToDecimal(r["StockMinimo"]),
                    StockMaximo         = r["StockMaximo"] == DBNull.Value ? 0 : Convert.ToDecimal(r["StockMaximo"]),
                    LeadTime            = r["LeadTime"] == DBNull.Value ? 7 : Convert.ToInt32(r["LeadTime"]),
                    ConsumoDiario       = r["ConsumoDiario"] == DBNull.Value ? 0 : Convert.ToDouble(r["ConsumoDiario"]),
                    TotalVendido90Dias  = r["TotalVendido90Dias"] == DBNull.Value ? 0 : Convert.ToDouble(r["TotalVendido90Dias"]),
                    DiasConVenta        = r["DiasConVenta"] == DBNull.Value ? 0 : Convert.ToInt32(r["DiasConVenta"]),
                    DiasRestantes       = r["DiasRestantes"] == DBNull.Value ? 9999 : Convert.ToDouble(r["DiasRestantes"]),
                    Alerta              = r["Alerta"]?.ToString() ?? "OK",
                    CantidadSugerida    = r["CantidadSugerida"] == DBNull.Value ? 0 : Convert.ToDecimal(r["CantidadSugerida"]),
                });
            }
        }

        // =====================================================================
        // SUGERENCIAS IA
        // =====================================================================

        /// <summary>
        /// Obtiene alertas y enriquece con IA. Llamar desde background thread.
        /// </summary>
        public static async System.Threading.Tasks.Task<ResultadoAlertasCompleto> ObtenerAlertasConIAAsync(
            int? idAlmacen,
            int? idCategoria,
            System.Threading.CancellationToken cancellation = default)
        {
            // The token given to Task.Run only stops the work if it is already cancelled before
            // the task starts; ObtenerAlertas does not observe it once running.
            var alertas = await System.Threading.Tasks.Task.Run(
                () => ObtenerAlertas(idAlmacen, idCategoria), cancellation);

            var svc = new IAStockService();
            // AnalizarStockAsync is called whether or not the service is configured; TuvoIA then
            // copies EstaConfigurada, read after that call.
            var analisis = await svc.AnalizarStockAsync(alertas, cancellation);
            return new ResultadoAlertasCompleto
            {
                Alertas  = alertas,
                AnalisisIA = analisis,
                TuvoIA   = svc.EstaConfigurada
            };
        }

        // =====================================================================
        // ORDEN DE COMPRA — vía SP_StockOCItems
        // =====================================================================

        public static string? UltimoErrorOC { get; private set; }

        /// <summary>Igual que con alertas: si falta el SP, se reinstala el esquema y se
        /// reintenta una sola vez.</summary>
        public static List<OrdenCompraItem> ObtenerOCItems(int? idAlmacen)
        {
            // Same error contract as ObtenerAlertas: a fresh null at the start, the reason stored
            // in UltimoErrorOC, and no exception thrown to the caller.
            UltimoErrorOC = null;
            var lista = new List<OrdenCompraItem>();

            // Local function so the first attempt and the retry share the parameters and the list.
            // Like EjecutarSpAlertas, it clears lista before reading, and it always sends
            // @SoloActivos as true.
            void Ejecutar()
            {
                using var cn  = SqlConnectionFactory.OpenNew("ObtenerOCItems");
                using var cmd = new SqlCommand("dbo.SP_StockOCItems", cn)
                {
                    CommandType    = System.Data.CommandType.StoredProcedure,
                    CommandTimeout = 60
                };
                cmd.Parameters.AddWithValue("@IdAlmacen",   idAlmacen ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@SoloActivos", true);
                lista.Clear();
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // A null suggestion becomes 1, not 0, so the item still passes the
                    // CantidadFinal > 0 filter in GuardarOrdenesCompra. CantidadFinal starts equal
                    // to it, and CantidadFinal, not CantidadSugerida, is what gets saved.
                    var sugerida = r["CantidadSugerida"] == DBNull.Value ? 1m : Convert.ToDecimal(r["CantidadSugerida"]);
                    // A null IdAlmacen is stored as 0, which GuardarOrdenesCompra later replaces
                    // with its idAlmacen argument. IdProveedor and IdArticulo have no null check,
                    // so the procedure must return them.
                    lista.Add(new OrdenCompraItem
                    {
                        IdProveedor         = Convert.ToInt32(r["IdProveedor"]),
                        Proveedor           = r["Proveedor"]?.ToString() ?? "",
                        EmailProveedor      = r["EmailProveedor"]?.ToString() ?? "",
                        DiasEntrega         = r["DiasEntrega"] == DBNull.Value ? 7 : Convert.ToInt32(r["DiasEntrega"]),
                        IdArticulo          = Convert.ToInt32(r["IdArticulo"]),
                        Descripcion         = r["Descripcion"]?.ToString() ?? "",
                        Clave               = r["Clave"]?.ToString() ?? "",
                        StockActual         = r["StockActual"] == DBNull.Value ? 0 : Convert.ToDecimal(r["StockActual"]),
                        StockMinimo         = r["StockMinimo"] == DBNull.Value ? 0 : Convert.ToDecimal(r["StockMinimo"]),
                        ConsumoDiario       = r["ConsumoDiario"] == DBNull.Value ? 0 : Convert.ToDouble(r["ConsumoDiario"]),
                        CantidadSugerida    = sugerida,
                        CantidadFinal       = sugerida,
                        PrecioUnitario      = r["PrecioUnitario"] == DBNull.Value ? 0 : Convert.ToDecimal(r["PrecioUnitario"]),
                        ImporteEstimado     = r["ImporteEstimado"] == DBNull.Value ? 0 : Convert.ToDecimal(r["ImporteEstimado"]),
                        IdAlmacen           = r["IdAlmacen"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdAlmacen"]),
                    });
                }
            }

            // The schema check runs before every call, not only after a failure; its errors are
            // ignored here and surface, if they matter, when Ejecutar fails.
            try { AlertasStockSchemaHelper.AsegurarEsquema(); } catch { }
            try
            {
                Ejecutar();
            }
            catch (Exception exSql) when (
                   exSql.Message.IndexOf("SP_StockOCItems", StringComparison.OrdinalIgnoreCase) >= 0
                || exSql.Message.IndexOf("procedimiento almacenado", StringComparison.OrdinalIgnoreCase) >= 0
                || exSql.Message.IndexOf("stored procedure", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Mirrors ObtenerAlertas: reset, reinstall and run once more; a second failure is
                // recorded and not rethrown.
                try
                {
                    AlertasStockSchemaHelper.Resetear();
                    AlertasStockSchemaHelper.AsegurarEsquema();
                    Ejecutar();
                }
                catch (Exception exSql2)
                {
                    UltimoErrorOC = AlertasStockSchemaHelper.UltimoError ?? exSql2.Message;
                    AppLogger.Warn($"[StockService.ObtenerOCItems] SP no creado: {UltimoErrorOC}");
                }
            }
            catch (Exception ex)
            {
                UltimoErrorOC = ex.Message;
                AppLogger.Warn($"[StockService.ObtenerOCItems] {ex.Message}");
            }
            // On failure the list may be empty or partial, with UltimoErrorOC set.
            return lista;
        }

        /// <summary>
        /// Obtiene ítems de OC + correlación IA. Llamar desde background thread.
        /// </summary>
        public static async System.Threading.Tasks.Task<ResultadoOCCompleto> ObtenerOCConIAAsync(
            int? idAlmacen,
            System.Threading.CancellationToken cancellation = default)
        {
            // As in the alert variant, the token only guards the start of the thread-pool work.
            var items = await System.Threading.Tasks.Task.Run(
                () => ObtenerOCItems(idAlmacen), cancellation);

            // One IAStockService instance enriches the items and later runs the analysis, and its
            // EstaConfigurada decides both whether the analysis runs and the value of TuvoIA.
            var svc = new IAStockService();

            // Enriquecer items con CantidadOptima predicha por IA
            var enriquecidos = await svc.EnriquecerOCConIAAsync(items, cancellation);

            // Obtener alertas y analizar contexto para recomendaciones
            var alertas = await System.Threading.Tasks.Task.Run(
                () => ObtenerAlertas(idAlmacen, null), cancellation);

            // Alerts are loaded for the same warehouse with no category filter and pass through
            // ObtenerAlertas, so the franchise warehouse filter applies to them. When the service
            // is not configured, no analysis runs and AnalisisIA stays null.
            AnalisisStockIA? analisis = null;
            if (svc.EstaConfigurada)
                analisis = await svc.AnalizarStockAsync(alertas, cancellation);

            // Items holds the list returned by EnriquecerOCConIAAsync, not the items read from the
            // database.
            return new ResultadoOCCompleto
            {
                Items      = enriquecidos,
                AnalisisIA = analisis,
                TuvoIA     = svc.EstaConfigurada
            };
        }

        // =====================================================================
        // HISTORIAL POR ARTÍCULO — vía SP_HistorialVentasArticulo
        // =====================================================================

        /// <summary>Devuelve las semanas con ventas del artículo (últimas N semanas).</summary>
        public static List<VentaSemana> ObtenerHistorial(int idArticulo, int semanas = 12)
        {
            // Reads dbo.SP_HistorialVentasArticulo with a 30-second timeout; semanas is passed
            // through unchanged, so the procedure decides which values it accepts. Anio, Semana
            // and Mes are read without null checks, and on any error the rows read so far are
            // returned.
            var lista = new List<VentaSemana>();
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("ObtenerHistorial");
                using var cmd = new SqlCommand("dbo.SP_HistorialVentasArticulo", cn)
                {
                    CommandType    = System.Data.CommandType.StoredProcedure,
                    CommandTimeout = 30
                };
                cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
                cmd.Parameters.AddWithValue("@Semanas",    semanas);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    lista.Add(new VentaSemana
                    {
                        Anio           = Convert.ToInt32(r["Anio"]),
                        Semana         = Convert.ToInt32(r["Semana"]),
                        Mes            = Convert.ToInt32(r["Mes"]),
                        NombreMes      = r["NombreMes"]?.ToString() ?? "",
                        CantidadVendida= r["CantidadVendida"] == DBNull.Value ? 0 : Convert.ToDecimal(r["CantidadVendida"]),
                        NumVentas      = r["NumVentas"]       == DBNull.Value ? 0 : Convert.ToInt32(r["NumVentas"]),
                        PromedioPorVenta = r["PromedioPorVenta"] == DBNull.Value ? 0 : Convert.ToDouble(r["PromedioPorVenta"]),
                    });
                }
            }
            catch (Exception) { }
            return lista;
        }

        /// <summary>Artículos que se venden juntos con el idArticulo dado (últimos 90 días).</summary>
        public static List<ArticuloRelacionado> ObtenerRelacionados(int idArticulo, int topN = 5)
        {
            // topN is handed to dbo.SP_ArticulosRelacionados as @TopN, and the list holds whatever
            // rows come back, with null counts and percentages read as 0. An error ends the read
            // and returns the partial list.
            var lista = new List<ArticuloRelacionado>();
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("ObtenerRelacionados");
                using var cmd = new SqlCommand("dbo.SP_ArticulosRelacionados", cn)
                {
                    CommandType    = System.Data.CommandType.StoredProcedure,
                    CommandTimeout = 30
                };
                cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
                cmd.Parameters.AddWithValue("@TopN",       topN);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    lista.Add(new ArticuloRelacionado
                    {
                        IdArticulo             = Convert.ToInt32(r["IdArticulo"]),
                        Descripcion            = r["Descripcion"]?.ToString() ?? "",
                        VecesJuntos            = r["VecesJuntos"] == DBNull.Value ? 0 : Convert.ToInt32(r["VecesJuntos"]),
                        PorcentajeCoincidencia = r["PorcentajeCoincidencia"] == DBNull.Value ? 0 : Convert.ToDouble(r["PorcentajeCoincidencia"]),
                    });
                }
            }
            catch (Exception) { }
            return lista;
        }

        // =====================================================================
        // GUARDAR ÓRDENES DE COMPRA
        // =====================================================================

        /// <summary>Último error de guardado (para diagnóstico desde la UI).</summary>
        public static string? UltimoErrorGuardar { get; private set; }

        /// <summary>
        /// Agrupa los ítems con cantidad positiva por proveedor y almacén, y delega a
        /// OrdenCompraService.Guardar una orden en borrador por cada grupo.
        /// </summary>
        public static List<int> GuardarOrdenesCompra(
            IEnumerable<OrdenCompraItem> items,
            int idAlmacen,
            string observaciones = "Generada automáticamente — módulo Alertas de Stock")
        {
            // Clearing the error first lets the UI tell whether this call recorded a failure.
            UltimoErrorGuardar = null;
            var ids = new List<int>();

            // Example: with idAlmacen = 2, items (proveedor 3, almacén 0, cantidad 5), (proveedor
            // 3, almacén 2, cantidad 4) and (proveedor 4, almacén 1, cantidad 0) give one group,
            // (3, 2), with two lines; the third item is skipped for its zero quantity.
            var porProveedor = new Dictionary<(int prov, int alm), List<OrdenCompraItem>>();
            foreach (var it in items)
            {
                if (it.CantidadFinal <= 0) continue;
                // An item whose IdAlmacen is 0 or negative takes the method's idAlmacen, so items
                // that ObtenerOCItems read with a null warehouse join the group for that argument.
                var key = (it.IdProveedor, it.IdAlmacen > 0 ? it.IdAlmacen : idAlmacen);
                if (!porProveedor.ContainsKey(key)) porProveedor[key] = new List<OrdenCompraItem>();
                porProveedor[key].Add(it);
            }

            // Each group becomes one draft order: the supplier and warehouse come from the key,
            // and the lines from each item's Clave, Descripcion, CantidadFinal and PrecioUnitario.
            foreach (var (key, its) in porProveedor)
            {
                var (idProv, idAlm) = key;
                var lineas = new List<IxriZo.Compras.OrdenCompraLinea>();
                foreach (var it in its)
                {
                    lineas.Add(new IxriZo.Compras.OrdenCompraLinea
                    {
                        IdArticulo         = it.IdArticulo,
                        Clave              = it.Clave,
                        Nombre             = it.Descripcion,
                        CantidadSolicitada = it.CantidadFinal,
                        PrecioUnitario     = it.PrecioUnitario,
                    });
                }

                // Each group is saved in its own try, so one supplier failing does not stop the
                // rest; UltimoErrorGuardar keeps only the last failure.
                try
                {
                    // The order date is the HorarioSistema clock cut to midnight by .Date, and
                    // every order is saved as "Borrador" with the same observaciones text.
                    var idOC = IxriZo.Compras.OrdenCompraService.Guardar(
                        0,
                        idProv,
                        idAlm,
                        IxriZo.Configuracion.HorarioSistema.Ahora().Date,
                        observaciones,
                        "Borrador",
                        lineas);
                    ids.Add(idOC);
                }
                catch (Exception ex)
                {
                    // Se conserva el motivo para que la UI pueda mostrarlo.
                    UltimoErrorGuardar = $"Proveedor {idProv}: {ex.Message}";
                    AppLogger.Warn($"[StockService.GuardarOrdenesCompra] {UltimoErrorGuardar}");
                }
            }
            // Contains ids only for the orders that were saved; fewer ids than groups means at
            // least one failure, whose message (the last one, if there were several) is in
            // UltimoErrorGuardar.
            return ids;
        }
    }
}
