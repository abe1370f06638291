using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Configuracion;

namespace IxriZo.Recargas
{
    /// <summary>
    /// Instances hold only a connection string and a logger, so one can be created per use; the
    /// static members take their connection from ConexionRouter.CadenaActiva or from the caller.
    /// </summary>
    public sealed class RecargaRepository
    {
        /// <summary>
        /// The connection string each instance method opens; static members cannot see it and use
        /// the active route or the caller's connection instead.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Not null after construction, so the methods call it without checks; in most catch blocks
        /// the error is logged here and the exception is then rethrown.
        /// </summary>
        private readonly IRecargaLogger _logger;

        /// <summary>
        /// Both arguments are optional. A null, empty or whitespace connection string falls back to
        /// what ConexionRouter.CadenaActiva returns at construction time; the value is captured in
        /// a readonly field, so a later change of the active route is not seen by an existing
        /// instance. A null logger becomes a NullRecargaLogger.
        /// </summary>
        public RecargaRepository(string connectionString = null, IRecargaLogger logger = null)
        {
            _connectionString = string.IsNullOrWhiteSpace(connectionString)
                ? IxriZo.Sincronizacion.ConexionRouter.CadenaActiva()
                : connectionString;
            _logger = logger ?? new NullRecargaLogger();
        }

        /// <summary>
        /// Returns the whole local catalogue, one row per SKU in SKU order, as a DataTable; the
        /// same column set is what the replace-all method below reads back.
        /// </summary>
        public DataTable ObtenerProductosEmida()
        {
            using (var cn = new SqlConnection(_connectionString))
            {
                cn.Open();
                // Runs the create/alter script on every call; it must come before the SELECT
                // because on a fresh database the table does not exist yet.
                AsegurarTablaProductosEmida(cn);

                var dt = new DataTable();
                using (var cmd = new SqlCommand(@"
SELECT IdEmidaProducto, SKU, Descripcion, Importe, CarrierName, Grupo, FlowType, CategoriaProveedor,
       Subcategoria, CarrierId, ComisionProveedor, Moneda, MontoMinimo, MontoMaximo, TipoPago, EnCatalogoAsignado,
       FechaActualizacion
FROM dbo.EmidaProductos
ORDER BY SKU", cn))
                using (var da = new SqlDataAdapter(cmd))
                {
                    da.Fill(dt);
                    return dt;
                }
            }
        }

        /// <summary>When was the catalogue last synced from Emida? The copy of it is kept in
        /// this database; an empty table gives no date.</summary>
        public DateTime? UltimaActualizacionCatalogo()
        {
            // Each catalogue insert stamps FechaActualizacion with the time expression from
            // HorarioSistema.SqlAhora, evaluated by the database, so the maximum is when the
            // latest catalogue write ran.
            using (var cn = new SqlConnection(_connectionString))
            {
                cn.Open();
                AsegurarTablaProductosEmida(cn);
                using (var cmd = new SqlCommand("SELECT MAX(FechaActualizacion) FROM dbo.EmidaProductos;", cn))
                {
                    var scalar = cmd.ExecuteScalar();
                    // MAX over zero rows yields one NULL, which arrives as DBNull; both null and
                    // DBNull map to a null result instead of reaching Convert.ToDateTime.
                    return scalar != null && scalar != DBNull.Value
                        ? Convert.ToDateTime(scalar, CultureInfo.InvariantCulture)
                        : (DateTime?)null;
                }
            }
        }

        /// <summary>Is anything assigned to the store's sales catalogue? Tells whether the
        /// cashier filtering is already in force or the clerk still browses the full assortment.</summary>
        public bool HayProductosAsignados()
        {
            using (var cn = new SqlConnection(_connectionString))
            {
                cn.Open();
                AsegurarTablaProductosEmida(cn);
                // The CASE turns EXISTS into a scalar that is 0 or 1 and never NULL, so
                // Convert.ToInt32 always gets a value, including on an empty table.
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.EmidaProductos WHERE EnCatalogoAsignado = 1) THEN 1 ELSE 0 END;", cn))
                {
                    return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
                }
            }
        }

        /// <summary>
        /// Builds a map from SKU to its reference-field rules. Keys are the trimmed SKU compared
        /// ignoring case, so "abc " and "ABC" share one list. Rows arrive sorted by SKU and Orden,
        /// so each list is filled in Orden order. A SKU without reference rows has no key at all,
        /// so lookups must tolerate a missing key.
        /// </summary>
        public Dictionary<string, List<IxriZo.Core.Recargas.ReglaReferencia>> ObtenerReferenciasEmida()
        {
            // Case-insensitive comparer, so a lookup need not match the stored case of the SKU.
            var resultado = new Dictionary<string, List<IxriZo.Core.Recargas.ReglaReferencia>>(StringComparer.OrdinalIgnoreCase);
            using (var cn = new SqlConnection(_connectionString))
            {
                cn.Open();
                AsegurarTablaProductosEmida(cn);
                using (var cmd = new SqlCommand(@"
SELECT SKU, Orden, Nombre, TipoCampo, LongitudMinima, LongitudMaxima, Prefijo, Ayuda, UrlImagen,
       ExtraObligatoria, ExtraNombre, ExtraTipoCampo, ExtraLongitudMinima, ExtraLongitudMaxima, ExtraPrefijo, ExtraAyuda
FROM dbo.EmidaProductoReferencias
ORDER BY SKU, Orden", cn))
                using (var rd = cmd.ExecuteReader())
                {
                    // Local readers bound to the open reader: Txt maps NULL text to an empty
                    // string, while Int keeps NULL as a null int so a missing length stays
                    // distinct from a length of 0.
                    string Txt(int i) => rd.IsDBNull(i) ? string.Empty : rd.GetString(i);
                    int? Int(int i) => rd.IsDBNull(i) ? (int?)null : rd.GetInt32(i);
                    while (rd.Read())
                    {
                        // Trimmed so trailing spaces in a stored SKU do not split one product into
                        // two dictionary keys.
                        var sku = Txt(0).Trim();
                        if (!resultado.TryGetValue(sku, out var lista))
                        {
                            // The first row of a SKU creates its list; later rows of the same SKU
                            // append to it.
                            resultado[sku] = lista = new List<IxriZo.Core.Recargas.ReglaReferencia>();
                        }
                        // ExtraObligatoria treats NULL as false; the other text fields go through
                        // Txt and the optional lengths through Int.
                        lista.Add(new IxriZo.Core.Recargas.ReglaReferencia
                        {
                            Orden = rd.GetInt32(1),
                            Nombre = Txt(2),
                            TipoCampo = Txt(3),
                            LongitudMinima = Int(4),
                            LongitudMaxima = Int(5),
                            Prefijo = Txt(6),
                            Ayuda = Txt(7),
                            UrlImagen = Txt(8),
                            ExtraObligatoria = !rd.IsDBNull(9) && rd.GetBoolean(9),
                            ExtraNombre = Txt(10),
                            ExtraTipoCampo = Txt(11),
                            ExtraLongitudMinima = Int(12),
                            ExtraLongitudMaxima = Int(13),
                            ExtraPrefijo = Txt(14),
                            ExtraAyuda = Txt(15),
                        });
                    }
                    return resultado;
                }
            }
        }

        /// <summary>
        /// Returns every stored terminal configuration ordered by TerminalId; InvoiceNo is held as
        /// text in this table, not as a number.
        /// </summary>
        public DataTable ObtenerConfiguracionEmida()
        {
            using (var cn = new SqlConnection(_connectionString))
            {
                cn.Open();
                AsegurarTablaConfiguracionEmida(cn);

                var dt = new DataTable();
                using (var cmd = new SqlCommand(@"
SELECT IdEmidaConfiguracion, TerminalId, EndPoint, ClerkId, MerchantId, WSL, InvoiceNo, UltimaActualizacion
FROM dbo.EmidaConfiguracion
ORDER BY TerminalId", cn))
                using (var da = new SqlDataAdapter(cmd))
                {
                    da.Fill(dt);
                    return dt;
                }
            }
        }

        /// <summary>
        /// Replaces the entire catalogue with the rows of a DataTable in one transaction. Rows
        /// marked Deleted and rows with a blank SKU are skipped; optional columns are read only
        /// when the table has them, while Descripcion, Importe and CarrierName are read without a
        /// check, so the table must contain them. If any statement fails, the using block disposes
        /// the uncommitted transaction, which rolls it back and leaves the previous catalogue in
        /// place.
        /// </summary>
        public void ReemplazarProductosEmida(DataTable productos)
        {
            using (var cn = new SqlConnection(_connectionString))
            {
                cn.Open();
                AsegurarTablaProductosEmida(cn);

                using (var trx = cn.BeginTransaction())
                {
                    // The delete runs first in the same transaction: SKU carries a UNIQUE
                    // constraint, so inserting before clearing would collide with the rows being
                    // replaced.
                    using (var del = new SqlCommand("DELETE FROM dbo.EmidaProductos", cn, trx))
                    {
                        del.ExecuteNonQuery();
                    }

                    // FechaActualizacion is not a parameter but the SQL expression from
                    // HorarioSistema.SqlAhora placed in the text, so the database evaluates it at
                    // each insert.
                    var insertSql = @"
INSERT INTO dbo.EmidaProductos (SKU, Descripcion, Importe, CarrierName, Grupo, FlowType, CategoriaProveedor,
    Subcategoria, CarrierId, ComisionProveedor, Moneda, MontoMinimo, MontoMaximo, TipoPago, EnCatalogoAsignado, FechaActualizacion)
VALUES (@SKU, @Descripcion, @Importe, @CarrierName, @Grupo, @FlowType, @CategoriaProveedor,
    @Subcategoria, @CarrierId, @ComisionProveedor, @Moneda, @MontoMinimo, @MontoMaximo, @TipoPago, @EnCatalogoAsignado,
    " + HorarioSistema.SqlAhora() + ")";

                    foreach (DataRow row in productos.Rows)
                    {
                        // Deleted rows stay in Rows until AcceptChanges, and reading their current
                        // values throws, so they are skipped before any column is touched.
                        if (row.RowState == DataRowState.Deleted) continue;

                        // A DBNull SKU becomes "" through ToString, so null, DBNull and whitespace
                        // all reach the skip below.
                        var sku = row["SKU"]?.ToString()?.Trim() ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(sku)) continue;

                        // Grupo is optional in the source table; when present its trimmed text is
                        // kept, and a blank value becomes NULL further down.
                        var grupo = productos.Columns.Contains("Grupo") ? row["Grupo"]?.ToString()?.Trim() : null;

                        // A new command per row, all on the same transaction, so every parameter
                        // is bound again for each product.
                        using (var cmd = new SqlCommand(insertSql, cn, trx))
                        {
                            // Txt gives null for an absent column; TxtN then sends DBNull for an
                            // absent, DBNull or blank value and the trimmed text otherwise.
                            // Example: "  A " is stored as "A", "   " as NULL.
                            string Txt(string c) => productos.Columns.Contains(c) ? row[c]?.ToString()?.Trim() : null;
                            object TxtN(string c) => string.IsNullOrWhiteSpace(Txt(c)) ? DBNull.Value : (object)Txt(c);

                            cmd.Parameters.AddWithValue("@FlowType", TxtN("FlowType"));
                            cmd.Parameters.AddWithValue("@CategoriaProveedor", TxtN("CategoriaProveedor"));
                            cmd.Parameters.AddWithValue("@Subcategoria", TxtN("Subcategoria"));
                            cmd.Parameters.AddWithValue("@CarrierId", TxtN("CarrierId"));
                            cmd.Parameters.AddWithValue("@Moneda", TxtN("Moneda"));
                            cmd.Parameters.AddWithValue("@TipoPago", TxtN("TipoPago"));

                            // DecN passes numeric and flag cells through untouched, mapping only
                            // an absent column or DBNull to DBNull; AddWithValue infers the SQL
                            // type from the cell's .NET type.
                            object DecN(string c) => productos.Columns.Contains(c) && row[c] != DBNull.Value ? row[c] : (object)DBNull.Value;
                            cmd.Parameters.AddWithValue("@ComisionProveedor", DecN("ComisionProveedor"));
                            cmd.Parameters.AddWithValue("@MontoMinimo", DecN("MontoMinimo"));
                            cmd.Parameters.AddWithValue("@MontoMaximo", DecN("MontoMaximo"));
                            cmd.Parameters.AddWithValue("@EnCatalogoAsignado", DecN("EnCatalogoAsignado"));
                            cmd.Parameters.AddWithValue("@SKU", sku);
                            cmd.Parameters.AddWithValue("@Descripcion", row["Descripcion"]?.ToString()?.Trim() ?? string.Empty);
                            // A DBNull Importe is stored as 0 because the column is NOT NULL; any
                            // other value goes through Convert.ToDecimal.
                            cmd.Parameters.AddWithValue("@Importe", row["Importe"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Importe"]));
                            // A blank or whitespace CarrierName becomes NULL; otherwise the cell
                            // is passed as it is, without the trimming Descripcion gets.
                            cmd.Parameters.AddWithValue("@CarrierName", string.IsNullOrWhiteSpace(row["CarrierName"]?.ToString())
                                ? (object)DBNull.Value
                                : row["CarrierName"]);
                            cmd.Parameters.AddWithValue("@Grupo",
                                string.IsNullOrWhiteSpace(grupo) ? (object)DBNull.Value : grupo);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // Eliminar referencias huérfanas (SKUs que ya no existen en el catálogo)
                    using (var delOrphan = new SqlCommand(
                        "DELETE FROM dbo.EmidaProductoReferencias WHERE SKU NOT IN (SELECT SKU FROM dbo.EmidaProductos);", cn, trx))
                    {
                        // Runs after all inserts, so references whose SKU came back in the new
                        // rows survive, while SKUs dropped from the catalogue lose their reference
                        // rows in the same transaction.
                        delOrphan.ExecuteNonQuery();
                    }

                    // The delete, the inserts and the orphan cleanup become visible together only
                    // here.
                    trx.Commit();
                }
            }
        }

        /// <summary>
        /// Same replace-all pattern as the catalogue: delete every terminal configuration, insert
        /// each live row with a non-blank TerminalId, commit once. The UNIQUE constraint on
        /// TerminalId makes two rows with the same terminal fail the whole replace, which then
        /// rolls back and keeps the old configuration.
        /// </summary>
        public void ReemplazarConfiguracionEmida(DataTable configuracion)
        {
            using (var cn = new SqlConnection(_connectionString))
            {
                cn.Open();
                AsegurarTablaConfiguracionEmida(cn);

                using (var trx = cn.BeginTransaction())
                {
                    using (var del = new SqlCommand("DELETE FROM dbo.EmidaConfiguracion", cn, trx))
                    {
                        del.ExecuteNonQuery();
                    }

                    var insertSql = @"
INSERT INTO dbo.EmidaConfiguracion
(TerminalId, EndPoint, ClerkId, MerchantId, WSL, InvoiceNo, UltimaActualizacion)
VALUES
(@TerminalId, @EndPoint, @ClerkId, @MerchantId, @WSL, @InvoiceNo, " + HorarioSistema.SqlAhora() + ")";

                    // Rows marked Deleted are skipped before their values are read, as in the
                    // catalogue replace.
                    foreach (DataRow row in configuracion.Rows)
                    {
                        if (row.RowState == DataRowState.Deleted) continue;

                        // The trimmed TerminalId is both the skip test and the value stored, so "
                        // T1 " is saved as "T1".
                        var terminalId = row["TerminalId"]?.ToString()?.Trim() ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(terminalId)) continue;

                        using (var cmd = new SqlCommand(insertSql, cn, trx))
                        {
                            cmd.Parameters.AddWithValue("@TerminalId", terminalId);
                            // EndPoint and ClerkId are NOT NULL columns, so missing values are
                            // stored as empty strings; MerchantId, WSL and InvoiceNo below turn
                            // blank into NULL instead.
                            cmd.Parameters.AddWithValue("@EndPoint", row["EndPoint"]?.ToString()?.Trim() ?? string.Empty);
                            cmd.Parameters.AddWithValue("@ClerkId", row["ClerkId"]?.ToString()?.Trim() ?? string.Empty);
                            cmd.Parameters.AddWithValue("@MerchantId", string.IsNullOrWhiteSpace(row["MerchantId"]?.ToString())
                                ? (object)DBNull.Value
                                : row["MerchantId"]);
                            cmd.Parameters.AddWithValue("@WSL", string.IsNullOrWhiteSpace(row["WSL"]?.ToString())
                                ? (object)DBNull.Value
                                : row["WSL"]);
                            cmd.Parameters.AddWithValue("@InvoiceNo", string.IsNullOrWhiteSpace(row["InvoiceNo"]?.ToString())
                                ? (object)DBNull.Value
                                : row["InvoiceNo"]);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // An exception before this line leaves the previous configuration, since the
                    // transaction is disposed without a commit.
                    trx.Commit();
                }
            }
        }

        /// <summary>
        /// Puts an existing recharge back into PendienteConfirmacion with the reason as its
        /// message; every other field is passed as null, which the UPDATE's ISNULL keeps at its
        /// stored value. Nothing is inserted, so it returns false when no row has that terminal and
        /// folio. The reason still passes through MensajeSinCodigo, so it is redacted and cut to
        /// 500 characters.
        /// </summary>
        public bool EncolarPendiente(string terminalId, int invoiceNo, string motivo)
        {
            return ActualizarEstatus(terminalId, invoiceNo, "PendienteConfirmacion",
                null, null, motivo, null, null, null, null, null);
        }

        /// <summary>
        /// Public wrapper over Pendientes with its own connection. With the defaults it lists up to
        /// 100 rows of every terminal with no age bounds. Failures are logged and rethrown, so the
        /// caller still gets the exception.
        /// </summary>
        public List<IxriZo.Recargas.Models.PendienteRecargaItem> ObtenerPendientes(
            int maxRegistros = 100, string terminalId = null, int? idCaja = null,
            int edadMinimaSegundos = 0, int edadMaximaSegundos = 0)
        {
            try
            {
                using (var cn = new SqlConnection(_connectionString))
                {
                    cn.Open();
                    AsegurarTablaRecargasEmida(cn);
                    // A null transaction makes the shared query run on this connection alone.
                    return Pendientes(cn, null, maxRegistros, terminalId, idCaja, edadMinimaSegundos, edadMaximaSegundos);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error al obtener cola de recargas pendientes.", ex);
                throw;
            }
        }

        /// <summary>Recargas de la conexión cortada que la consulta por folio ya no encontró dentro de los 5
        /// minutos que se le da al proveedor: quedan <c>PorAclarar</c>. No son un error nuestro: la orden sí
        /// pudo llegar y hay que verificarla con el proveedor antes de cobrarla.</summary>
        public int MarcarPorAclarar(string terminalId, int? idCaja, int edadMaximaSegundos)
        {
            // Opens a connection, ensures the recharge table exists and delegates to the static
            // overload; the result is the number of rows whose status changed.
            using (var cn = new SqlConnection(_connectionString))
            {
                cn.Open();
                AsegurarTablaRecargasEmida(cn);
                return MarcarPorAclarar(cn, null, terminalId, idCaja, edadMaximaSegundos);
            }
        }

        /// <summary>
        /// Prefix written into ResponseMessage of every row moved to PorAclarar; the provider's
        /// previous message is appended after it.
        /// </summary>
        internal const string MotivoPorAclarar =
            "El proveedor no confirmó la operación en los 5 minutos en que contesta la consulta por " +
            "folio. No se cobró. Se aclara con el proveedor por su folio (archivo de conciliación del " +
            "reporte de recargas).";

        /// <summary>
        /// Static so it can run inside a caller's transaction. Only rows of the given terminal, in
        /// one of the pending statuses, registered more than edadMaximaSegundos ago are updated;
        /// the condition is the complement of the upper age bound in Pendientes, so a row leaves
        /// that list exactly when it qualifies here. Example: with 300 seconds, a row registered
        /// 301 seconds ago is marked, one registered 299 seconds ago stays pending.
        /// </summary>
        internal static int MarcarPorAclarar(SqlConnection cn, SqlTransaction tx,
            string terminalId, int? idCaja, int edadMaximaSegundos)
        {
            // Sin terminal o sin tope de edad no se marca nada: cada máquina solo resuelve lo de su terminal.
            if (string.IsNullOrWhiteSpace(terminalId) || edadMaximaSegundos <= 0) return 0;

            // The caja filter is added only when a caja is given and the column exists; rows with
            // a NULL IdCaja still match, so a recharge stored without a caja is moved by whichever
            // caja of that terminal runs this first.
            bool tieneIdCaja = ColExiste(cn, "RecargasEmida", "IdCaja", tx);
            string filtroCaja = idCaja.HasValue && tieneIdCaja ? "AND (IdCaja = @IdCaja OR IdCaja IS NULL)" : string.Empty;

            // ResponseMessage becomes the motive, then " Última respuesta del proveedor: " and the
            // old message, cut by LEFT to the 500 characters of the column; a NULL or blank old
            // message adds nothing. The pending status list and the time expression are placed in
            // the text from fixed helpers, while the other values are bound.
            using (var cmd = new SqlCommand($@"
UPDATE dbo.RecargasEmida
SET Estatus = @PorAclarar,
    -- Se conserva la última respuesta del proveedor (revisión final): es lo que sirve para aclararla.
    ResponseMessage = LEFT(@Motivo + CASE WHEN NULLIF(LTRIM(RTRIM(ISNULL(ResponseMessage, N''))), N'') IS NULL THEN N''
                                          ELSE N' Última respuesta del proveedor: ' + ResponseMessage END, 500),
    FechaActualizacion = {HorarioSistema.SqlAhora()}
WHERE Estatus IN ({IxriZo.Core.Recargas.ResultadoRecarga.ListaPendientesSql()})
  AND TerminalId = @TerminalId
  {filtroCaja}
  AND FechaRegistro < DATEADD(SECOND, -@EdadMax, {HorarioSistema.SqlAhora()});", cn, tx))
            {
                cmd.Parameters.AddWithValue("@PorAclarar", "PorAclarar");
                cmd.Parameters.AddWithValue("@Motivo", MotivoPorAclarar);
                cmd.Parameters.AddWithValue("@TerminalId", terminalId.Trim());
                cmd.Parameters.AddWithValue("@EdadMax", edadMaximaSegundos);
                // The null-forgiving Value is reached only when filtroCaja is non-empty, which in
                // turn requires idCaja to have a value.
                if (filtroCaja.Length > 0) cmd.Parameters.AddWithValue("@IdCaja", idCaja!.Value);

                // Returns the number of updated rows, 0 when nothing qualified.
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds the pending query from optional fragments; each fragment and its parameter are
        /// added under the same condition, so the SQL never references a parameter that was not
        /// bound. Results come oldest first, capped at maxRegistros. Example: edadMinimaSegundos 30
        /// and edadMaximaSegundos 300 keep rows registered between 300 and 30 seconds ago.
        /// </summary>
        internal static List<IxriZo.Recargas.Models.PendienteRecargaItem> Pendientes(
            SqlConnection cn, SqlTransaction tx,
            int maxRegistros, string terminalId, int? idCaja,
            int edadMinimaSegundos, int edadMaximaSegundos = 0)
        {
            // Filtering by terminal is optional; without it the pending rows of every terminal are
            // returned.
            bool filtraTienda = !string.IsNullOrWhiteSpace(terminalId);
            bool tieneIdCaja = ColExiste(cn, "RecargasEmida", "IdCaja", tx);
            // IdVenta is optional in older schemas; when absent each item gets a null IdVenta.
            bool tieneIdVenta = ColExiste(cn, "RecargasEmida", "IdVenta", tx);

            string filtroTienda = filtraTienda ? "AND TerminalId = @TerminalId" : string.Empty;
            // The caja filter depends on the terminal filter: a caja given without a terminal is
            // ignored, and rows with a NULL IdCaja are kept for any caja.
            string filtroCaja = (filtraTienda && idCaja.HasValue) && tieneIdCaja
                ? "AND (IdCaja = @IdCaja OR IdCaja IS NULL)"
                : string.Empty;
            // Solo recargas con al menos N segundos de antigüedad: lo más reciente lo sigue
            // verificando en vivo el ticket que las cobró.
            string filtroEdad = edadMinimaSegundos > 0
                ? "AND FechaRegistro <= DATEADD(SECOND, -@Edad, " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + ")"
                : string.Empty;
            // Techo: pasado el tope, las recargas ya no se consultan aquí y pasan a «por aclarar».
            string filtroEdadMax = edadMaximaSegundos > 0
                ? "AND FechaRegistro >= DATEADD(SECOND, -@EdadMax, " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + ")"
                : string.Empty;

            // Without the IdVenta column the select emits a typed NULL under the same alias, so
            // the mapping below reads the column by name in both cases.
            using (var cmd = new SqlCommand($@"
SELECT TOP (@Top)
    TerminalId, InvoiceNo, Telefono, ProductId, Monto, Estatus, ResponseMessage, FechaRegistro,
    {(tieneIdVenta ? "IdVenta" : "CAST(NULL AS INT)")} AS IdVenta
FROM dbo.RecargasEmida
WHERE Estatus IN ({IxriZo.Core.Recargas.ResultadoRecarga.ListaPendientesSql()})
  {filtroTienda}
  {filtroCaja}
  {filtroEdad}
  {filtroEdadMax}
ORDER BY FechaRegistro ASC", cn, tx))
            {
                // TOP takes the bound value, so maxRegistros 0 returns no rows.
                cmd.Parameters.AddWithValue("@Top", maxRegistros);
                if (filtraTienda)
                    cmd.Parameters.AddWithValue("@TerminalId", terminalId.Trim());
                if (filtroCaja.Length > 0)
                    cmd.Parameters.AddWithValue("@IdCaja", idCaja!.Value);
                if (filtroEdad.Length > 0)
                    cmd.Parameters.AddWithValue("@Edad", edadMinimaSegundos);
                if (filtroEdadMax.Length > 0)
                    cmd.Parameters.AddWithValue("@EdadMax", edadMaximaSegundos);

                var resultado = new List<IxriZo.Recargas.Models.PendienteRecargaItem>();
                // The rows are copied into a list before returning, so the reader and the
                // connection can close with their using blocks.
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // InvoiceNo, Monto and FechaRegistro are converted without DBNull checks
                        // because the table defines them NOT NULL; text columns map DBNull to ""
                        // through ToString. Mensaje is the stored ResponseMessage, already
                        // redacted when it was written.
                        resultado.Add(new IxriZo.Recargas.Models.PendienteRecargaItem
                        {
                            TerminalId = rd["TerminalId"]?.ToString() ?? string.Empty,
                            InvoiceNo = Convert.ToInt32(rd["InvoiceNo"]),
                            Telefono = rd["Telefono"]?.ToString() ?? string.Empty,
                            ProductId = rd["ProductId"]?.ToString() ?? string.Empty,
                            Monto = Convert.ToDecimal(rd["Monto"]),
                            Estatus = rd["Estatus"]?.ToString() ?? string.Empty,
                            Mensaje = rd["ResponseMessage"]?.ToString() ?? string.Empty,
                            FechaRegistro = Convert.ToDateTime(rd["FechaRegistro"]),
                            IdVenta = rd["IdVenta"] == DBNull.Value ? (int?)null : Convert.ToInt32(rd["IdVenta"])
                        });
                    }
                }
                return resultado;
            }
        }

        /// <summary>
        /// Counts rows per status in one GROUP BY and folds the counts into the dashboard. Total
        /// adds every group; Aprobada, Rechazada and Error are matched ignoring case, and any
        /// status ResultadoRecarga.EsPendiente accepts goes to Pendientes. A status matching none
        /// of these shows up only in Total. Example: groups Aprobada 5 and ERROR 2 give Total 7,
        /// Aprobadas 5, Errores 2.
        /// </summary>
        public IxriZo.Recargas.Models.RecargaDashboardStatus ObtenerDashboardEstatus()
        {
            try
            {
                using (var cn = new SqlConnection(_connectionString))
                {
                    cn.Open();
                    AsegurarTablaRecargasEmida(cn);

                    var data = new IxriZo.Recargas.Models.RecargaDashboardStatus();
                    using (var cmd = new SqlCommand(@"
SELECT Estatus, COUNT(1) AS Total
FROM dbo.RecargasEmida
GROUP BY Estatus", cn))
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            var estatus = rd["Estatus"]?.ToString() ?? string.Empty;
                            var total = Convert.ToInt32(rd["Total"]);
                            data.Total += total;

                            if (estatus.Equals("Aprobada", StringComparison.OrdinalIgnoreCase)) data.Aprobadas += total;
                            else if (estatus.Equals("Rechazada", StringComparison.OrdinalIgnoreCase)) data.Rechazadas += total;
                            else if (estatus.Equals("Error", StringComparison.OrdinalIgnoreCase)) data.Errores += total;
                            else if (IxriZo.Core.Recargas.ResultadoRecarga.EsPendiente(estatus)) data.Pendientes += total;
                        }
                    }
                    return data;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error al obtener dashboard de recargas Emida.", ex);
                throw;
            }
        }

        /// <summary>
        /// Entry point for callers without an instance; it uses the currently active connection
        /// string, not one passed to a constructor.
        /// </summary>
        public static void AsegurarTablaRecargasEmida()
        {
            using (var cn = new SqlConnection(IxriZo.Sincronizacion.ConexionRouter.CadenaActiva()))
            {
                cn.Open();
                AsegurarTablaRecargasEmida(cn);
            }
        }

        // Expuesto para que las pantallas administrativas puedan usar el repositorio
        // sin depender de que las tablas ya existan.
        public static void AsegurarTablasEmidaCatalogoYConfiguracion()
        {
            // Opens one connection and ensures the products and configuration tables in that
            // order; the products script also runs the catalogue migration batches.
            using (var cn = new SqlConnection(IxriZo.Sincronizacion.ConexionRouter.CadenaActiva()))
            {
                cn.Open();
                AsegurarTablaProductosEmida(cn);
                AsegurarTablaConfiguracionEmida(cn);
            }
        }

        /// <summary>
        /// Idempotent: the CREATE block runs only when the table is missing, and the width check
        /// after it runs on each call. The unique index on TerminalId and InvoiceNo allows each
        /// folio once per terminal. COL_LENGTH counts bytes: NVARCHAR(200) reports 400 and is
        /// widened to 500 characters, while NVARCHAR(500) reports 1000 and NVARCHAR(MAX) reports
        /// -1, so neither is altered again.
        /// </summary>
        private static void AsegurarTablaRecargasEmida(SqlConnection cn)
        {
            using (var cmd = new SqlCommand(@"
IF OBJECT_ID(N'[dbo].[RecargasEmida]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[RecargasEmida](
        [IdRecargaEmida] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [TerminalId] NVARCHAR(50) NOT NULL,
        [ClerkId] NVARCHAR(50) NOT NULL,
        [InvoiceNo] INT NOT NULL,
        [Telefono] NVARCHAR(20) NOT NULL,
        [ProductId] NVARCHAR(50) NOT NULL,
        [Monto] DECIMAL(18,2) NOT NULL,
        [Comision] DECIMAL(18,2) NULL,
        [Categoria] NVARCHAR(20) NULL,
        [EsPagoServicio] BIT NOT NULL CONSTRAINT DF_RecargasEmida_EsPagoServicio DEFAULT(0),
        [ResponseCode] NVARCHAR(10) NULL,
        [H2HResultCode] NVARCHAR(10) NULL,
        [ResponseMessage] NVARCHAR(500) NULL,
        [TransactionId] NVARCHAR(100) NULL,
        [Pin] NVARCHAR(500) NULL,
        [CarrierControlNo] NVARCHAR(100) NULL,
        [TransactionDateTime] NVARCHAR(50) NULL,
        [Estatus] NVARCHAR(30) NOT NULL CONSTRAINT DF_RecargasEmida_Estatus DEFAULT('Pendiente'),
        [RawRequestXml] NVARCHAR(MAX) NULL,
        [RawResponseXml] NVARCHAR(MAX) NULL,
        [IdVenta] INT NULL,
        [IdCaja] INT NULL,
        [IdTienda] INT NULL,
        [IdUsuario] INT NULL,
        [FechaRegistro] DATETIME NOT NULL CONSTRAINT DF_RecargasEmida_FechaRegistro DEFAULT(dbo.fn_HoraLocal()),
        [FechaActualizacion] DATETIME NULL
    );

    CREATE UNIQUE INDEX [UX_RecargasEmida_Terminal_Invoice]
        ON [dbo].[RecargasEmida]([TerminalId], [InvoiceNo]);

    CREATE INDEX [IX_RecargasEmida_IdVenta] ON [dbo].[RecargasEmida]([IdVenta]);

    CREATE INDEX [IX_RecargasEmida_Corte]
        ON [dbo].[RecargasEmida]([FechaRegistro], [IdCaja]) INCLUDE ([Monto], [Comision], [Estatus]);
END

-- El código se guarda CIFRADO (V717, M4) y cifrado no cabe en 200: sin esto, la recarga ya aprobada no se podría marcar.
IF COL_LENGTH(N'dbo.RecargasEmida', N'Pin') BETWEEN 1 AND 999
    ALTER TABLE dbo.RecargasEmida ALTER COLUMN [Pin] NVARCHAR(500) NULL;", cn))
            {
                // Both the create block and the width check go to the server as one batch.
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates the products table when missing, adds Grupo, FlowType and CategoriaProveedor
        /// when absent, then runs Migrations.LotesCatalogoEmida joined by newlines as a further
        /// command on the same connection. All of it runs on each call of each method that ensures
        /// the catalogue, so every script here has to stay rerunnable.
        /// </summary>
        private static void AsegurarTablaProductosEmida(SqlConnection cn)
        {
            using (var cmd = new SqlCommand(@"
IF OBJECT_ID(N'[dbo].[EmidaProductos]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[EmidaProductos](
        [IdEmidaProducto] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [SKU] NVARCHAR(50) NOT NULL,
        [Descripcion] NVARCHAR(300) NOT NULL,
        [Importe] DECIMAL(18,2) NOT NULL,
        [CarrierName] NVARCHAR(150) NULL,
        [Grupo] NVARCHAR(20) NULL,
        [FechaActualizacion] DATETIME NOT NULL CONSTRAINT DF_EmidaProductos_FechaActualizacion DEFAULT(dbo.fn_HoraLocal()),
        CONSTRAINT [UX_EmidaProductos_SKU] UNIQUE ([SKU])
    )
END

-- Agregar columna Grupo a instalaciones existentes
IF COL_LENGTH(N'dbo.EmidaProductos', N'Grupo') IS NULL
    ALTER TABLE dbo.EmidaProductos ADD [Grupo] NVARCHAR(20) NULL;

-- Lo que el PROVEEDOR dice del producto (V717, M4): cómo se pide (A venta, B pago de recibo) y su categoría.
IF COL_LENGTH(N'dbo.EmidaProductos', N'FlowType') IS NULL
    ALTER TABLE dbo.EmidaProductos ADD [FlowType] NVARCHAR(5) NULL;
IF COL_LENGTH(N'dbo.EmidaProductos', N'CategoriaProveedor') IS NULL
    ALTER TABLE dbo.EmidaProductos ADD [CategoriaProveedor] NVARCHAR(100) NULL;", cn))
            {
                cmd.ExecuteNonQuery();
                using (var migra = new SqlCommand(string.Join(Environment.NewLine, Migrations.LotesCatalogoEmida), cn))
                {
                    // Runs after the base script on every call; an error in a batch throws out of
                    // whichever method asked for the table.
                    migra.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Creates the configuration table once; the UNIQUE constraint on TerminalId makes the
        /// replace-all method fail on duplicate terminals and gives the upsert below at most one
        /// row per terminal.
        /// </summary>
        private static void AsegurarTablaConfiguracionEmida(SqlConnection cn)
        {
            using (var cmd = new SqlCommand(@"
IF OBJECT_ID(N'[dbo].[EmidaConfiguracion]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[EmidaConfiguracion](
        [IdEmidaConfiguracion] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [TerminalId] NVARCHAR(50) NOT NULL,
        [EndPoint] NVARCHAR(500) NOT NULL,
        [ClerkId] NVARCHAR(50) NOT NULL,
        [MerchantId] NVARCHAR(50) NULL,
        [WSL] NVARCHAR(500) NULL,
        [InvoiceNo] NVARCHAR(20) NULL,
        [UltimaActualizacion] DATETIME NOT NULL CONSTRAINT DF_EmidaConfiguracion_UltimaActualizacion DEFAULT(dbo.fn_HoraLocal()),
        CONSTRAINT [UX_EmidaConfiguracion_TerminalId] UNIQUE ([TerminalId])
    )
END", cn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        // ------------------------------------------------------------------
        // Persistencia del catalogo

        public void GuardarCatalogoEmida(IReadOnlyList<IxriZo.Core.Recargas.ProductoEmida> catalogo)
        {
            // Refreshes the catalogue from the provider's product list. Items with a blank
            // ProductId are dropped up front; inside one transaction the local Grupo of each SKU
            // is read, references and products are deleted, each product is inserted with its
            // references, and its saved Grupo is put back by SKU. Any exception is logged and
            // rethrown, and the uncommitted transaction rolls back on dispose.
            try
            {
                // A null list acts as empty, which still clears the catalogue and its references
                // below and commits that.
                var items = (catalogo ?? Array.Empty<IxriZo.Core.Recargas.ProductoEmida>())
                    .Where(p => !string.IsNullOrWhiteSpace(p.ProductId)).ToList();

                using (var cn = new SqlConnection(_connectionString))
                {
                    cn.Open();
                    // Ensured before the transaction opens, so the schema script is not part of
                    // the catalogue transaction.
                    AsegurarTablaProductosEmida(cn);
                    // Una sola transacción: si el reemplazo del proveedor no completa, el catálogo
                    // local queda como estaba (nunca a medias).
                    using (var trx = cn.BeginTransaction())
                    {
                        // Los grupos de caja (clasificación local) NO vienen del proveedor: se guardan
                        // antes del DELETE y se reaplican al reinsertar, para no perderlos al refrescar
                        // el catálogo.
                        var gruposPrevios = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        // Read inside the transaction before the DELETE; keys ignore case, so a
                        // SKU whose case changed at the provider keeps its group.
                        using (var getGrupos = new SqlCommand(
                            "SELECT SKU, Grupo FROM dbo.EmidaProductos WHERE Grupo IS NOT NULL", cn, trx))
                        using (var rd = getGrupos.ExecuteReader())
                        {
                            while (rd.Read()) gruposPrevios[rd.GetString(0)] = rd.IsDBNull(1) ? null : rd.GetString(1);
                        }

                        // References go first in the same batch, so none is left pointing at a
                        // deleted product inside the transaction.
                        using (var del = new SqlCommand(
                            "DELETE FROM dbo.EmidaProductoReferencias; DELETE FROM dbo.EmidaProductos;", cn, trx))
                        {
                            del.ExecuteNonQuery();
                        }

                        var insertSql = @"
INSERT INTO dbo.EmidaProductos (SKU, Descripcion, Importe, CarrierName, Grupo, FlowType, CategoriaProveedor,
    Subcategoria, CarrierId, ComisionProveedor, Moneda, MontoMinimo, MontoMaximo, TipoPago, EnCatalogoAsignado, FechaActualizacion)
VALUES (@SKU, @Descripcion, @Importe, @CarrierName, @Grupo, @FlowType, @CategoriaProveedor,
    @Subcategoria, @CarrierId, @ComisionProveedor, @Moneda, @MontoMinimo, @MontoMaximo, @TipoPago, @EnCatalogoAsignado,
    " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + ")";

                        // Tracks SKUs already inserted, ignoring case, so a duplicate ProductId is
                        // skipped before it would hit the UNIQUE SKU constraint and abort the
                        // whole refresh.
                        var yaInsertados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var p in items)
                        {
                            var sku = p.ProductId.Trim();
                            // 50 is the width of the SKU column; the check runs on the trimmed id,
                            // and a skipped product loses its references too.
                            if (sku.Length > 50) continue;  // descarta una fila anómala del proveedor, preserva las demás
                            if (!yaInsertados.Add(sku)) continue; // SKU duplicado: gana el primero

                            // A SKU new to the catalogue finds no entry and gets a NULL group.
                            gruposPrevios.TryGetValue(sku, out var grupo);

                            using (var ins = new SqlCommand(insertSql, cn, trx))
                            {
                                // The same trimmed SKU is used for the duplicate check, the group
                                // lookup and the reference rows.
                                ins.Parameters.AddWithValue("@SKU", sku);
                                // Descripcion is NOT NULL, so the DBNull Fq returns for an empty
                                // name becomes an empty string through the as-cast. Other text
                                // fields are trimmed and cut to their column width by Fq, e.g. a
                                // 160-character carrier name keeps its first 150.
                                ins.Parameters.AddWithValue("@Descripcion", Fq(p.Nombre, 300) as string ?? string.Empty);
                                // Rounded to two places to match DECIMAL(18,2), half away from
                                // zero: 12.345 becomes 12.35 and -12.345 becomes -12.35.
                                ins.Parameters.AddWithValue("@Importe", decimal.Round(p.Importe, 2, MidpointRounding.AwayFromZero));
                                ins.Parameters.AddWithValue("@CarrierName", Fq(p.CarrierName, 150));
                                ins.Parameters.AddWithValue("@Grupo", (object)grupo ?? DBNull.Value);
                                // FlowType is normalised by CobroRecarga.FlujoProveedor; a null
                                // result is stored as NULL.
                                ins.Parameters.AddWithValue("@FlowType", (object)IxriZo.Core.Recargas.CobroRecarga.FlujoProveedor(p.FlowType) ?? DBNull.Value);
                                ins.Parameters.AddWithValue("@CategoriaProveedor", Fq(p.Categoria, 100));
                                ins.Parameters.AddWithValue("@Subcategoria", Fq(p.Subcategoria, 100));
                                ins.Parameters.AddWithValue("@CarrierId", Fq(p.CarrierId, 20));
                                ins.Parameters.AddWithValue("@ComisionProveedor", Num(p.ComisionProveedor));
                                ins.Parameters.AddWithValue("@Moneda", Fq(p.Moneda, 5));
                                ins.Parameters.AddWithValue("@MontoMinimo", Num(p.MontoMinimo));
                                ins.Parameters.AddWithValue("@MontoMaximo", Num(p.MontoMaximo));
                                ins.Parameters.AddWithValue("@TipoPago", Fq(p.TipoPago, 60));
                                // EnCatalogoAsignado is taken from the provider item as it comes,
                                // so the flag follows the latest list.
                                ins.Parameters.AddWithValue("@EnCatalogoAsignado", p.EnCatalogoAsignado);
                                ins.ExecuteNonQuery();
                            }

                            // Each reference row is written under the product's trimmed SKU with
                            // its Orden unchanged, so the reference reader above returns them in
                            // the provider's order. Text fields are cut to their widths by Fq and
                            // absent lengths become NULL through Ent.
                            foreach (var r in p.Referencias)
                            {
                                using (var insRef = new SqlCommand(@"
INSERT INTO dbo.EmidaProductoReferencias (SKU, Orden, Nombre, TipoCampo, LongitudMinima, LongitudMaxima, Prefijo, Ayuda, UrlImagen,
    ExtraObligatoria, ExtraNombre, ExtraTipoCampo, ExtraLongitudMinima, ExtraLongitudMaxima, ExtraPrefijo, ExtraAyuda)
VALUES (@SKU, @Orden, @Nombre, @TipoCampo, @LongMin, @LongMax, @Prefijo, @Ayuda, @UrlImagen,
    @ExtraObligatoria, @ExtraNombre, @ExtraTipoCampo, @ExtraLongMin, @ExtraLongMax, @ExtraPrefijo, @ExtraAyuda)", cn, trx))
                                {
                                    insRef.Parameters.AddWithValue("@SKU", sku);
                                    insRef.Parameters.AddWithValue("@Orden", r.Orden);
                                    insRef.Parameters.AddWithValue("@Nombre", Fq(r.Nombre, 100));
                                    insRef.Parameters.AddWithValue("@TipoCampo", Fq(r.TipoCampo, 5));
                                    insRef.Parameters.AddWithValue("@LongMin", Ent(r.LongitudMinima));
                                    insRef.Parameters.AddWithValue("@LongMax", Ent(r.LongitudMaxima));
                                    insRef.Parameters.AddWithValue("@Prefijo", Fq(r.Prefijo, 10));
                                    insRef.Parameters.AddWithValue("@Ayuda", Fq(r.Ayuda, 500));
                                    insRef.Parameters.AddWithValue("@UrlImagen", Fq(r.UrlImagen, 500));
                                    insRef.Parameters.AddWithValue("@ExtraObligatoria", r.ExtraObligatoria);
                                    insRef.Parameters.AddWithValue("@ExtraNombre", Fq(r.ExtraNombre, 100));
                                    insRef.Parameters.AddWithValue("@ExtraTipoCampo", Fq(r.ExtraTipoCampo, 5));
                                    insRef.Parameters.AddWithValue("@ExtraLongMin", Ent(r.ExtraLongitudMinima));
                                    insRef.Parameters.AddWithValue("@ExtraLongMax", Ent(r.ExtraLongitudMaxima));
                                    insRef.Parameters.AddWithValue("@ExtraPrefijo", Fq(r.ExtraPrefijo, 10));
                                    insRef.Parameters.AddWithValue("@ExtraAyuda", Fq(r.ExtraAyuda, 500));
                                    insRef.ExecuteNonQuery();
                                }
                            }
                        }

                        // Commit comes before the info log; the logged count is items.Count, taken
                        // before SKUs skipped as too long or duplicated, so it can be higher than
                        // the rows written.
                        trx.Commit();
                        _logger.Info($"Productos Emida guardados en tabla. Registros={items.Count}");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error al guardar productos Emida en tabla.", ex);
                throw;
            }

            // Helpers for nullable numbers: a null becomes DBNull, since a parameter whose value
            // is null counts as not supplied when the command runs.
            object Num(decimal? v) => v.HasValue ? (object)v.Value : DBNull.Value;
            object Ent(int? v) => v.HasValue ? (object)v.Value : DBNull.Value;
        }

        /// <summary>
        /// Upserts one terminal's settings keyed by options.TerminalId. An existing row has its
        /// endpoint, clerk and merchant overwritten, while InvoiceNo changes only when one is
        /// passed, because ISNULL keeps the stored value for NULL. A new terminal is inserted with
        /// the given InvoiceNo or NULL.
        /// </summary>
        public void GuardarConfiguracionEmida(IxriZo.Recargas.Models.EmidaOptions options, string invoiceNo = null)
        {
            try
            {
                using (var cn = new SqlConnection(_connectionString))
                {
                    cn.Open();
                    AsegurarTablaConfiguracionEmida(cn);

                    using (var cmd = new SqlCommand($@"
IF EXISTS (SELECT 1 FROM dbo.EmidaConfiguracion WHERE TerminalId = @TerminalId)
BEGIN
    UPDATE dbo.EmidaConfiguracion
    SET EndPoint = @EndPoint,
        ClerkId = @ClerkId,
        MerchantId = @MerchantId,
        WSL = @WSL,
        InvoiceNo = ISNULL(@InvoiceNo, InvoiceNo),
        UltimaActualizacion = {IxriZo.Configuracion.HorarioSistema.SqlAhora()}
    WHERE TerminalId = @TerminalId
END
ELSE
BEGIN
    INSERT INTO dbo.EmidaConfiguracion
    (TerminalId, EndPoint, ClerkId, MerchantId, WSL, InvoiceNo, UltimaActualizacion)
    VALUES
    (@TerminalId, @EndPoint, @ClerkId, @MerchantId, @WSL, @InvoiceNo, {IxriZo.Configuracion.HorarioSistema.SqlAhora()})
END", cn))
                    {
                        // TerminalId, Endpoint and ClerkId are bound as they come, so none of them
                        // may be null for the command to run.
                        cmd.Parameters.AddWithValue("@TerminalId", options.TerminalId);
                        cmd.Parameters.AddWithValue("@EndPoint", options.Endpoint);
                        cmd.Parameters.AddWithValue("@ClerkId", options.ClerkId);
                        cmd.Parameters.AddWithValue("@MerchantId", (object)options.MerchantId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@WSL", DBNull.Value);
                        // A blank or whitespace invoiceNo becomes NULL, which on update leaves the
                        // stored folio untouched.
                        cmd.Parameters.AddWithValue("@InvoiceNo", string.IsNullOrWhiteSpace(invoiceNo)
                            ? (object)DBNull.Value
                            : invoiceNo);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error al guardar configuración Emida en tabla.", ex);
                throw;
            }
        }

        // ========================================================================
        // Persistencia de transacciones
        // ========================================================================

        /// <summary>Si esta tienda ya aprobó (o dejó en curso) una recarga IGUAL hace poco, regresa
        /// cuándo. Solo MIS PROPIAS recargas, y solo si siguen pendientes o aprobadas en mi base.</summary>
        /// <remarks>No registra nada ni consume folios: el servicio falla ANTES de guardar. <paramref name="ventanaMinutos"/>
        /// en 0 lo desactiva.</remarks>
        public DateTime? UltimaRecargaEquivalente(
            string terminalId, string referencia, string productId, decimal monto, int ventanaMinutos)
        {
            // A window of zero or less switches the check off before any database access.
            if (ventanaMinutos <= 0) return null;

            try
            {
                using (var cn = new SqlConnection(_connectionString))
                {
                    cn.Open();
                    // The table is ensured first, so on a fresh database the query finds nothing
                    // instead of failing.
                    AsegurarTablaRecargasEmida(cn);

                    // Matches this terminal, the same reference, product and exact amount, in
                    // Aprobada or a pending status, registered within the last ventanaMinutos; the
                    // newest match's time is returned. Example: with a window of 3, a matching
                    // pending row from two minutes ago returns its FechaRegistro, while a rejected
                    // one or one from four minutes ago does not count.
                    using (var cmd = new SqlCommand($@"
SELECT TOP 1 FechaRegistro
FROM dbo.RecargasEmida
WHERE TerminalId = @TerminalId
  AND Telefono   = @Telefono
  AND ProductId  = @ProductId
  AND Monto      = @Monto
  AND Estatus IN (N'Aprobada', {IxriZo.Core.Recargas.ResultadoRecarga.ListaPendientesSql()})
  AND FechaRegistro >= DATEADD(MINUTE, -@Ventana, {IxriZo.Configuracion.HorarioSistema.SqlAhora()})
ORDER BY FechaRegistro DESC", cn))
                    {
                        // Null arguments compare as empty strings, so a null reference matches
                        // only rows whose Telefono is empty.
                        cmd.Parameters.AddWithValue("@TerminalId", terminalId ?? string.Empty);
                        cmd.Parameters.AddWithValue("@Telefono",   referencia ?? string.Empty);
                        cmd.Parameters.AddWithValue("@ProductId",  productId ?? string.Empty);
                        cmd.Parameters.AddWithValue("@Monto",      monto);
                        cmd.Parameters.AddWithValue("@Ventana",    ventanaMinutos);

                        // ExecuteScalar returns null when no row matches; that and DBNull both
                        // mean no repeat was found.
                        var fecha = cmd.ExecuteScalar();
                        return fecha != null && fecha != DBNull.Value ? Convert.ToDateTime(fecha) : (DateTime?)null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Sin esto, si la base no responde, TODA recarga queda bloqueada: el fallo se registra y se sigue.
                _logger.Error("No se pudo revisar la ventana de recargas repetidas.", ex);
                // A null result here lets the recharge go ahead as if no repeat existed.
                return null;
            }
        }

        /// <summary>
        /// Inserts one recharge row and returns its identity, read with SCOPE_IDENTITY in the same
        /// command, or 0 if none came back. Optional columns (caja context, category, service flag,
        /// commission) are included only when present. Provider fields come from the response when
        /// given; the message is redacted and the pin encrypted before storage. A second row with
        /// the same terminal and folio fails on the unique index of the table script and surfaces
        /// as a logged, rethrown SqlException.
        /// </summary>
        public int GuardarRecarga(
            string terminalId,
            string clerkId,
            int invoiceNo,
            string telefono,
            string productId,
            decimal monto,
            string estatus = "Pendiente",
            string rawRequestXml = null,
            string rawResponseXml = null,
            IxriZo.Recargas.Models.PinDistSaleResponse response = null,
            ContextoRecarga? contexto = null,
            IxriZo.Core.Recargas.CategoriaRecarga categoria = IxriZo.Core.Recargas.CategoriaRecarga.Otro,
            bool esPagoServicio = false,
            decimal? comision = null)
        {
            try
            {
                using (var cn = new SqlConnection(_connectionString))
                {
                    cn.Open();
                    AsegurarTablaRecargasEmida(cn);

                    // Caja/tienda/usuario entran por ContextoRecarga.
                    // Las columnas se detectan para no fallar en bases que aun no tengan la migracion V550.
                    bool columnasContexto = ColExiste(cn, "RecargasEmida", "IdCaja");

                    // Categoría y EsPagoServicio: columnas aditivas; si el esquema aún no las tiene,
                    // se omiten (el default del esquema aplica).
                    bool tieneCategoria = ColExiste(cn, "RecargasEmida", "Categoria");
                    // Each optional column is probed separately with its own round trip before the
                    // insert.
                    bool tieneEsPagoServicio = ColExiste(cn, "RecargasEmida", "EsPagoServicio");
                    // Columnas agregadas por la migración V550: se omiten si el esquema aún no las tiene.
                    bool tieneComision = ColExiste(cn, "RecargasEmida", "Comision");

                    // The three context columns are detected by IdCaja alone, so IdTienda and
                    // IdUsuario are assumed to exist whenever IdCaja does.
                    string colsContexto = columnasContexto ? ", IdCaja, IdTienda, IdUsuario" : string.Empty;
                    string paramsContexto = columnasContexto ? ", @IdCaja, @IdTienda, @IdUsuario" : string.Empty;
                    string colsCategoria = tieneCategoria ? ", Categoria" : string.Empty;
                    string paramsCategoria = tieneCategoria ? ", @Categoria" : string.Empty;
                    string colsEsPago = tieneEsPagoServicio ? ", EsPagoServicio" : string.Empty;
                    string paramsEsPago = tieneEsPagoServicio ? ", @EsPagoServicio" : string.Empty;
                    string colsComision = tieneComision ? ", Comision" : string.Empty;
                    string paramsComision = tieneComision ? ", @Comision" : string.Empty;

                    // Column and placeholder fragments are appended in the same order after
                    // FechaRegistro, so a new optional column has to go into both lists at the
                    // same position.
                    using (var cmd = new SqlCommand($@"
INSERT INTO dbo.RecargasEmida
(
    TerminalId, ClerkId, InvoiceNo, Telefono, ProductId, Monto,
    ResponseCode, H2HResultCode, ResponseMessage, TransactionId,
    Pin, CarrierControlNo, TransactionDateTime,
    Estatus, RawRequestXml, RawResponseXml, FechaRegistro{colsContexto}{colsCategoria}{colsEsPago}{colsComision}
)
VALUES
(
    @TerminalId, @ClerkId, @InvoiceNo, @Telefono, @ProductId, @Monto,
    @ResponseCode, @H2HResultCode, @ResponseMessage, @TransactionId,
    @Pin, @CarrierControlNo, @TransactionDateTime,
    @Estatus, @RawRequestXml, @RawResponseXml, {IxriZo.Configuracion.HorarioSistema.SqlAhora()}{paramsContexto}{paramsCategoria}{paramsEsPago}{paramsComision}
);
SELECT CAST(SCOPE_IDENTITY() AS INT);", cn))
                    {
                        // Each parameter is bound under the same flag that put its placeholder
                        // into the text.
                        if (columnasContexto)
                        {
                            // A missing context stores NULL for caja, tienda and usuario.
                            var ctx = contexto ?? new ContextoRecarga(null, null, null);
                            cmd.Parameters.AddWithValue("@IdCaja", (object)ctx.IdCaja ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@IdTienda", (object)ctx.IdTienda ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@IdUsuario", (object)ctx.IdUsuario ?? DBNull.Value);
                        }
                        if (tieneCategoria)
                            cmd.Parameters.AddWithValue("@Categoria", categoria.ToString());
                        if (tieneEsPagoServicio)
                            cmd.Parameters.AddWithValue("@EsPagoServicio", esPagoServicio);
                        if (tieneComision)
                            cmd.Parameters.AddWithValue("@Comision", (object)comision ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@TerminalId", terminalId);
                        cmd.Parameters.AddWithValue("@ClerkId", clerkId);
                        cmd.Parameters.AddWithValue("@InvoiceNo", invoiceNo);
                        cmd.Parameters.AddWithValue("@Telefono", telefono);
                        cmd.Parameters.AddWithValue("@ProductId", productId);
                        cmd.Parameters.AddWithValue("@Monto", monto);
                        // With no response object every provider field below is stored as NULL.
                        cmd.Parameters.AddWithValue("@ResponseCode", (object)response?.ResponseCode ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@H2HResultCode", (object)response?.H2H_RESULT_CODE ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ResponseMessage", MensajeSinCodigo(response?.ResponseMessage));
                        cmd.Parameters.AddWithValue("@TransactionId", (object)response?.TransactionId ?? DBNull.Value);
                        // The pin is encrypted before it reaches the command; a blank pin is
                        // stored as NULL.
                        cmd.Parameters.AddWithValue("@Pin", PinCifrado(response?.Pin));
                        cmd.Parameters.AddWithValue("@CarrierControlNo", (object)response?.CarrierControlNo ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@TransactionDateTime", (object)response?.TransactionDateTime ?? DBNull.Value);
                        // A blank status falls back to "Pendiente", the same value as the column
                        // default.
                        cmd.Parameters.AddWithValue("@Estatus", string.IsNullOrWhiteSpace(estatus) ? "Pendiente" : estatus);
                        cmd.Parameters.AddWithValue("@RawRequestXml", (object)rawRequestXml ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@RawResponseXml", (object)rawResponseXml ?? DBNull.Value);

                        var id = cmd.ExecuteScalar();
                        // SCOPE_IDENTITY gives the identity created in this scope; the CAST makes
                        // it INT, and a missing value becomes 0.
                        var result = id == null || id == DBNull.Value ? 0 : Convert.ToInt32(id);
                        // The log line carries the id, the folio and a masked terminal, and
                        // nothing from the customer.
                        _logger.Info($"RecargaEmida guardada. Id={result}, InvoiceNo={invoiceNo}, Terminal={IxriZo.Core.Recargas.RedaccionSensible.Enmascarar(terminalId, false)}");
                        return result;
                    }
                }
            }
            catch (SqlException ex)
            {
                // Both catch blocks log and rethrow; the SqlException one only changes the log
                // text.
                _logger.Error("Error SQL al guardar recarga Emida.", ex);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("Error al guardar recarga Emida.", ex);
                throw;
            }
        }

        /// <summary>
        /// Código de pin CIFRADO con la clave de esta instalación (V717): no se guarda en claro.
        /// Cifrado y no hasheado: reimprimir lo necesita en claro, y quien abre la base
        /// sigue sin poder leerlo — la clave vive fuera de ella.
        /// </summary>
        internal static object PinCifrado(string pin)
            => string.IsNullOrWhiteSpace(pin) ? (object)DBNull.Value : IxriZo.Helpers.SecretProtector.Protect(pin.Trim());

        /// <summary>
        /// El mensaje de respuesta VIENE de la red: se acomoda a la columna SIEMPRE y se redacta
        /// el dato sensible que pueda traer antes de archivarlo.
        /// </summary>
        internal static object MensajeSinCodigo(string mensaje)
        {
            // Null or empty gives NULL, while whitespace-only text still goes through redaction.
            // Redaction runs on the full text before it is cut to the 500 characters of the
            // column; a 620-character redacted text keeps its first 500.
            if (string.IsNullOrEmpty(mensaje)) return DBNull.Value;
            var t = IxriZo.Core.Recargas.RedaccionSensible.Redactar(mensaje);
            return t.Length <= 500 ? t : t.Substring(0, 500);
        }

        /// <summary>
        /// Códigos de las recargas APROBADAS que cobró una venta. Pueden ser varias (un ticket con
        /// varias líneas) y van TODAS — no solo la primera. Los códigos se leen descifrados: solo los
        /// pide quien tiene el ticket delante, en la pantalla de recargas o en reimpresión.
        /// </summary>
        public List<CodigoLeido> CodigosDeVenta(int idVenta)
        {
            // Returns the Aprobada rows of a sale that carry a stored code, in insertion order. A
            // sale id of zero or less, or a database without IdVenta or Pin, yields an empty list.
            // Each code is decrypted; a row that cannot be decrypted is still listed with an empty
            // code and a Motivo naming the key it was sealed with, while a decrypted code that
            // CodigoRecarga.EsCodigoParaCliente rejects is left out.
            var lista = new List<CodigoLeido>();
            // A non-positive sale id returns before any connection is opened.
            if (idVenta <= 0) return lista;

            using (var cn = new SqlConnection(_connectionString))
            {
                cn.Open();
                // Databases without IdVenta or Pin give an empty list instead of an error.
                if (!ColExiste(cn, "RecargasEmida", "IdVenta") || !ColExiste(cn, "RecargasEmida", "Pin")) return lista;

                // Descripción del producto cuando el catálogo existe; si no, el SKU.
                bool tieneProductos = TablaExiste(cn, "EmidaProductos");
                // The product text comes from a correlated TOP 1 lookup by SKU when the catalogue
                // table exists, falling back to the SKU when no product matches.
                using (var cmd = new SqlCommand(@"
SELECT r.TerminalId, r.InvoiceNo, r.Telefono, r.Pin, ISNULL(r.ResponseMessage, N''),
       " + (tieneProductos
        ? "ISNULL((SELECT TOP 1 p.Descripcion FROM dbo.EmidaProductos p WHERE p.SKU = r.ProductId), r.ProductId)"
        : "r.ProductId") + @"
  FROM dbo.RecargasEmida r
 WHERE r.IdVenta = @id AND r.Estatus = @aprobada AND ISNULL(r.Pin, N'') <> N''
 ORDER BY r.IdRecargaEmida", cn))
                {
                    // The sale id is bound with an explicit Int type.
                    cmd.Parameters.Add("@id", SqlDbType.Int).Value = idVenta;
                    cmd.Parameters.AddWithValue("@aprobada", "Aprobada");
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            var terminal = rd.GetString(0);
                            var referencia = rd.IsDBNull(2) ? "" : rd.GetString(2);
                            var folio = rd.GetInt32(1);
                            // Pin cannot be NULL here, because the WHERE excludes NULL and empty
                            // values.
                            var protegido = rd.GetString(3);
                            // The instructions for the customer are parsed from the stored message
                            // by CodigoRecarga.LeerRecibo; column 4 is never NULL because of the
                            // ISNULL.
                            var recibo = IxriZo.Core.Recargas.CodigoRecarga.LeerRecibo(rd.GetString(4));
                            var producto = rd.IsDBNull(5) ? "" : rd.GetString(5);

                            // Un dato que no se puede leer (la llave cambió) no bloquea el resto del ticket,
                            // pero SÍ se le cuenta al cliente en vez de guardar silencio.
                            if (!IxriZo.Helpers.SecretProtector.TryUnprotect(protegido, out var codigo, out var llave))
                            {
                                // The text names the folio and the key identifier reported by
                                // TryUnprotect, so the clerk knows which machine can reprint the
                                // code.
                                lista.Add(new CodigoLeido(terminal, folio, referencia, producto, "",
                                    recibo.Instrucciones,
                                    $"El código de la recarga con folio {folio} se cifró con la llave de otra computadora ({llave}); " +
                                    "reimprímalo desde la caja que la vendió."));
                                continue;
                            }
                            // A decrypted code is added only when EsCodigoParaCliente accepts it
                            // together with the row's reference.
                            if (IxriZo.Core.Recargas.CodigoRecarga.EsCodigoParaCliente(codigo, referencia))
                                lista.Add(new CodigoLeido(terminal, folio, referencia, producto, codigo, recibo.Instrucciones, ""));
                        }
                    }
                }
            }
            return lista;
        }

        /// <summary>
        /// Mensajes de las recargas APROBADAS de la venta, para el cliente (V731).
        /// </summary>
        /// <remarks>
        /// El mensaje también puede traer el código, así que se marca si el código de la recarga
        /// ya aparece en él, para no imprimirlo dos veces.
        /// </remarks>
        public List<MensajeLeido> MensajesDeVenta(int idVenta)
        {
            // Returns every Aprobada row of the sale with its message, including rows without a
            // code. Unlike CodigosDeVenta it does not need the Pin column; without it every
            // TieneCodigo flag is false.
            var lista = new List<MensajeLeido>();
            if (idVenta <= 0) return lista;

            using (var cn = new SqlConnection(_connectionString))
            {
                cn.Open();
                // Without IdVenta a sale's rows cannot be found, so the list is empty.
                if (!ColExiste(cn, "RecargasEmida", "IdVenta")) return lista;
                bool tienePin = ColExiste(cn, "RecargasEmida", "Pin");

                using (var cmd = new SqlCommand(@"
SELECT r.InvoiceNo, ISNULL(r.Telefono, N''), " + (tienePin ? "ISNULL(r.Pin, N'')" : "N''") + @", ISNULL(r.ResponseMessage, N'')
  FROM dbo.RecargasEmida r
 WHERE r.IdVenta = @id AND r.Estatus = @aprobada
 ORDER BY r.IdRecargaEmida", cn))
                {
                    cmd.Parameters.Add("@id", SqlDbType.Int).Value = idVenta;
                    cmd.Parameters.AddWithValue("@aprobada", "Aprobada");
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // Telefono and ResponseMessage are wrapped in ISNULL in the query, so
                            // GetString never meets NULL here.
                            var referencia = rd.GetString(1);
                            var protegido = rd.GetString(2);
                            // El código va CIFRADO: para decidir si ya aparece en el mensaje se descifra.
                            // Un dato que no se puede leer se trata como si el mensaje trajera el código.
                            bool contieneCodigo =
                                protegido.Length > 0 &&
                                (!IxriZo.Helpers.SecretProtector.TryUnprotect(protegido, out var codigo, out _)
                                    || IxriZo.Core.Recargas.CodigoRecarga.EsCodigoParaCliente(codigo, referencia));
                            // Folio, reference, message and flag are added in insertion order.
                            lista.Add(new MensajeLeido(rd.GetInt32(0), referencia, rd.GetString(3), contieneCodigo));
                        }
                    }
                }
            }
            return lista;
        }

        /// <summary>¿Existe la tabla? El repositorio también se usa sobre bases sin la migración completa.</summary>
        private static bool TablaExiste(SqlConnection cn, string tabla)
        {
            // This two-argument overload binds the name as a parameter; calls with two arguments
            // resolve to it because it needs no default argument, while calls passing a
            // transaction go to the overload near the end.
            using (var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cn))
            {
                // OBJECT_ID receives "dbo." plus the name, so only tables in the dbo schema are
                // found.
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
            }
        }

        /// <summary>Mensaje de una recarga, para el cliente.</summary>
        public sealed record MensajeLeido(int Folio, string Referencia, string ResponseMessage, bool TieneCodigo);

        /// <summary>
        /// Una recarga de una venta con todo lo que el cliente necesita: los datos de la recarga y, cuando
        /// existen, las instrucciones que el proveedor manda escribir en él.
        /// </summary>
        public sealed record CodigoLeido(
            string TerminalId, int Folio, string Referencia, string Producto, string Codigo,
            string Instrucciones, string Motivo);

        /// <summary>Resultado de atender una aclaración: si procedió y el mensaje para la cajera.</summary>
        public sealed record ResultadoAclaracion(bool Ok, string Mensaje);

        /// <summary>
        /// Updates the row identified by terminal and folio. The status is always overwritten;
        /// every other field uses ISNULL, so passing null keeps the stored value and a later
        /// partial response does not erase earlier data. Returns whether at least one row matched,
        /// at most one under the unique index. Message and pin go through MensajeSinCodigo and
        /// PinCifrado, so a blank pin also leaves the stored one unchanged.
        /// </summary>
        public bool ActualizarEstatus(
            string terminalId,
            int invoiceNo,
            string estatus,
            string responseCode = null,
            string h2hResultCode = null,
            string responseMessage = null,
            string transactionId = null,
            string pin = null,
            string carrierControlNo = null,
            string transactionDateTime = null,
            string rawResponseXml = null)
        {
            try
            {
                using (var cn = new SqlConnection(_connectionString))
                {
                    cn.Open();
                    AsegurarTablaRecargasEmida(cn);

                    using (var cmd = new SqlCommand(@"
UPDATE dbo.RecargasEmida
SET
    Estatus = @Estatus,
    ResponseCode = ISNULL(@ResponseCode, ResponseCode),
    H2HResultCode = ISNULL(@H2HResultCode, H2HResultCode),
    ResponseMessage = ISNULL(@ResponseMessage, ResponseMessage),
    TransactionId = ISNULL(@TransactionId, TransactionId),
    Pin = ISNULL(@Pin, Pin),
    CarrierControlNo = ISNULL(@CarrierControlNo, CarrierControlNo),
    TransactionDateTime = ISNULL(@TransactionDateTime, TransactionDateTime),
    RawResponseXml = ISNULL(@RawResponseXml, RawResponseXml),
    FechaActualizacion = " + HorarioSistema.SqlAhora() + @"
WHERE TerminalId = @TerminalId
  AND InvoiceNo = @InvoiceNo;", cn))
                    {
                        cmd.Parameters.AddWithValue("@Estatus", estatus);
                        cmd.Parameters.AddWithValue("@ResponseCode", (object)responseCode ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@H2HResultCode", (object)h2hResultCode ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ResponseMessage", MensajeSinCodigo(responseMessage));
                        cmd.Parameters.AddWithValue("@TransactionId", (object)transactionId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Pin", PinCifrado(pin));
                        cmd.Parameters.AddWithValue("@CarrierControlNo", (object)carrierControlNo ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@TransactionDateTime", (object)transactionDateTime ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@RawResponseXml", (object)rawResponseXml ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@TerminalId", terminalId);
                        cmd.Parameters.AddWithValue("@InvoiceNo", invoiceNo);

                        // The affected count is logged with the masked terminal before the result
                        // is returned.
                        var rows = cmd.ExecuteNonQuery();
                        _logger.Info($"RecargaEmida estatus actualizado. InvoiceNo={invoiceNo}, Terminal={IxriZo.Core.Recargas.RedaccionSensible.Enmascarar(terminalId, false)}, Rows={rows}");
                        return rows > 0;
                    }
                }
            }
            catch (SqlException ex)
            {
                _logger.Error("Error SQL al actualizar estatus de recarga Emida.", ex);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("Error al actualizar estatus de recarga Emida.", ex);
                throw;
            }
        }

        /// <summary>
        /// Liga las recargas recién aprobadas a la venta dentro de SU transacción: o se ligan
        /// con el cobro o no queda nada. Cada registro se bloquea al leerlo, de modo que dos
        /// cajas no puedan tomar la misma. Al ligarla se le escribe la comisión, si la columna existe.
        /// </summary>
        /// <remarks>
        /// Cada recarga queda anotada en el plan con la decisión tomada. Una recarga ya cobrada por
        /// otra venta hace FALLAR la función y deshace todo; una que no existe solo se registra.
        /// </remarks>
        public static IReadOnlyList<IxriZo.Core.Recargas.PlanVinculoRecarga> VincularRecargasEnTx(
            SqlTransaction trx, int idVenta, IEnumerable<IxriZo.Core.Recargas.RecargaPorLigar> recargas)
        {
            // Ties approved recharges to a sale in the caller's transaction. Entries with folio
            // zero or less are ignored; with nothing left, or a sale id of zero or less, an empty
            // plan returns without touching the database. For each recharge the latest row for its
            // terminal and folio is read under update locks, VinculoRecargaVenta.Decidir picks the
            // action, Ligar and Religar write IdVenta and the commission, YaLigada throws
            // RecargaYaCobradaException and SinFila is only logged.
            var plan = new List<IxriZo.Core.Recargas.PlanVinculoRecarga>();
            // Materialised once, so the emptiness check and the loop see the same filtered
            // entries.
            var lista = (recargas ?? Enumerable.Empty<IxriZo.Core.Recargas.RecargaPorLigar>()).Where(r => r.InvoiceNo > 0).ToList();
            if (lista.Count == 0 || idVenta <= 0) return plan;

            // Every command below uses the transaction's own connection and must carry the
            // transaction, since a command on a connection with an open local transaction has to
            // be enlisted in it.
            var cn = trx.Connection;

            // Compatibilidad con bases que aún no han corrido la migración V550: las columnas se
            // detectan en runtime para que el guardado no falle cuando todavía no existen.
            bool tieneTabla, tieneIdVenta, tieneComision;
            // The three schema probes share one round trip.
            using (var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.RecargasEmida','U') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.RecargasEmida','IdVenta') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.RecargasEmida','Comision') IS NULL THEN 0 ELSE 1 END", cn, trx))
            using (var rd = cmd.ExecuteReader())
            {
                rd.Read();
                tieneTabla   = rd.GetInt32(0) == 1;
                tieneIdVenta = rd.GetInt32(1) == 1;
                tieneComision = rd.GetInt32(2) == 1;
            }
            // Without the table or IdVenta the method returns the empty plan with a warning
            // instead of failing the sale.
            if (!tieneTabla || !tieneIdVenta)
            {
                IxriZo.Helpers.AppLogger.Warn("[RecargaRepository.VincularRecargasEnTx] La tabla RecargasEmida no tiene IdVenta: " +
                    "las recargas del ticket no se pudieron ligar a su venta. Aplique la migración V549 (Administración → Verificar/Reparar tablas).");
                return plan;
            }

            foreach (var r in lista)
            {
                int? idRecarga = null;
                int? idVentaPrevio = null;
                // UPDLOCK with HOLDLOCK keeps the row, or the empty key range when there is none,
                // locked until the caller commits or rolls back, so a second till linking the same
                // folio waits and then sees the IdVenta written here. ORDER BY DESC takes the
                // latest row if several share terminal and folio.
                using (var sel = new SqlCommand(@"
SELECT TOP 1 IdRecargaEmida, IdVenta FROM dbo.RecargasEmida WITH (UPDLOCK, HOLDLOCK)
 WHERE TerminalId = @t AND InvoiceNo = @i ORDER BY IdRecargaEmida DESC", cn, trx))
                {
                    // The terminal is trimmed before matching, and a null terminal searches for an
                    // empty one.
                    sel.Parameters.AddWithValue("@t", (r.TerminalId ?? string.Empty).Trim());
                    sel.Parameters.AddWithValue("@i", r.InvoiceNo);
                    using (var reader = sel.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Convert.ToInt32 over GetValue accepts whatever integer type the
                            // columns have.
                            idRecarga = Convert.ToInt32(reader.GetValue(0));
                            idVentaPrevio = reader.IsDBNull(1) ? (int?)null : Convert.ToInt32(reader.GetValue(1));
                        }
                    }
                }

                // El folio de la venta donde ya está ligada (para el aviso) solo se busca cuando es otra venta.
                string folioVentaPrevia = idVentaPrevio.HasValue && idVentaPrevio.Value > 0 && idVentaPrevio.Value != idVenta
                    ? IxriZo.Ventas.DocumentoVentaSql.ObtenerFolioVenta(idVentaPrevio.Value, trx)
                    : null;

                var decision = IxriZo.Core.Recargas.VinculoRecargaVenta.Decidir(
                    r.Origen, idRecarga.HasValue, idVentaPrevio, idVenta, r.InvoiceNo, folioVentaPrevia);
                // The decision is added to the plan before it is acted on, so Ligar, Religar and
                // SinFila all show in the returned plan.
                plan.Add(decision);

                switch (decision.Accion)
                {
                    case IxriZo.Core.Recargas.AccionVinculoRecarga.Ligar:
                    case IxriZo.Core.Recargas.AccionVinculoRecarga.Religar:
                    {
                        // The commission is written only when the column exists; it is rounded
                        // half away from zero and clamped at zero, e.g. 3.455 becomes 3.46 and
                        // -1.20 becomes 0.
                        string sqlComision = tieneComision ? ", Comision = @c" : string.Empty;
                        using (var upd = new SqlCommand(
                            "UPDATE dbo.RecargasEmida SET IdVenta = @v" + sqlComision + " WHERE IdRecargaEmida = @id", cn, trx))
                        {
                            upd.Parameters.AddWithValue("@v", idVenta);
                            if (tieneComision)
                                upd.Parameters.AddWithValue("@c", Math.Max(0m, Math.Round(r.Comision, 2, MidpointRounding.AwayFromZero)));
                            upd.Parameters.AddWithValue("@id", idRecarga!.Value);
                            upd.ExecuteNonQuery();
                        }
                        // Religar also rewrites the row, then leaves a warning with the decision's
                        // text and the sale id.
                        if (decision.Accion == IxriZo.Core.Recargas.AccionVinculoRecarga.Religar)
                            IxriZo.Helpers.AppLogger.Warn($"[Recargas] {decision.Motivo} Venta {idVenta}.");
                        break;
                    }
                    case IxriZo.Core.Recargas.AccionVinculoRecarga.YaLigada:
                        // FALLA la venta entera: si no, el cliente pagaria unos codigos sin recibirlos.
                        throw new RecargaYaCobradaException(decision.Motivo);

                    // A missing row does not stop the sale; only the decision text and a masked
                    // terminal go to the log.
                    case IxriZo.Core.Recargas.AccionVinculoRecarga.SinFila:
                        IxriZo.Helpers.AppLogger.Warn(
                            $"[Recargas] {decision.Motivo} Terminal «{IxriZo.Core.Recargas.RedaccionSensible.Enmascarar(r.TerminalId, false)}», venta {idVenta}.");
                        break;
                }
            }
            // One entry per filtered recharge, in input order, when no YaLigada threw.
            return plan;
        }

        /// <summary>
        /// Resumen de las recargas APROBADAS para el corte, acotado a la caja y, si se conoce,
        /// a la tienda. Son ventas aparte: no entran en el total de la venta ni en los métodos
        /// de pago, y por eso el corte tiene que sumarlas aparte. Con <paramref name="hasta"/>
        /// se acota al periodo de un corte ya cerrado.
        /// </summary>
        public static IxriZo.Core.Recargas.ResumenRecargasCorte ObtenerResumenPorPeriodo(
            DateTime desde, int? idCaja, int? idTienda, DateTime? hasta = null)
        {
            // Wrapper for the cash count on the active connection: any exception, including a
            // failed connection, is logged at debug level and becomes ResumenRecargasCorte.Vacio,
            // so the caller always gets a summary.
            try
            {
                using (var cn = new SqlConnection(IxriZo.Sincronizacion.ConexionRouter.CadenaActiva()))
                {
                    cn.Open();
                    // Null transaction: the summary runs on its own connection outside any sale.
                    return ResumenPorPeriodo(cn, null, desde, idCaja, idTienda, hasta);
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[RecargaRepository.ObtenerResumenPorPeriodo] " + ex.Message);
                return IxriZo.Core.Recargas.ResumenRecargasCorte.Vacio;
            }
        }

        /// <summary>
        /// Totals Aprobada rows registered from desde, inclusive, up to hasta, inclusive when
        /// given. The caja and tienda filters each pass every row when their argument is null and
        /// otherwise keep matching rows plus rows with a NULL id; idCaja 2 keeps IdCaja 2 and NULL,
        /// drops IdCaja 3. SinCobrar and MontoSinCobrar count rows whose IdVenta is NULL or 0;
        /// without the IdVenta column they are null rather than 0.
        /// </summary>
        internal static IxriZo.Core.Recargas.ResumenRecargasCorte ResumenPorPeriodo(
            SqlConnection cn, SqlTransaction tx, DateTime desde, int? idCaja, int? idTienda,
            DateTime? hasta)
        {
            // Compatibilidad: bases distribuidas antes de la migración no tienen la tabla.
            if (!TablaExiste(cn, "RecargasEmida", tx)) return IxriZo.Core.Recargas.ResumenRecargasCorte.Vacio;

            // Las columnas se detectan en runtime para no fallar en bases que aún no tengan la migración V550.
            bool tieneIdCaja = ColExiste(cn, "RecargasEmida", "IdCaja", tx);
            // Each optional column is probed inside the caller's transaction, if any.
            bool tieneIdTienda = ColExiste(cn, "RecargasEmida", "IdTienda", tx);
            bool tieneComision = ColExiste(cn, "RecargasEmida", "Comision", tx);
            bool tieneIdVenta = ColExiste(cn, "RecargasEmida", "IdVenta", tx);

            string filtroCaja = tieneIdCaja
                ? "AND (@IdCaja IS NULL OR IdCaja = @IdCaja OR IdCaja IS NULL)"
                : string.Empty;
            string filtroTienda = tieneIdTienda
                ? "AND (@IdTienda IS NULL OR IdTienda = @IdTienda OR IdTienda IS NULL)"
                : string.Empty;
            // hasta is inclusive, so a row registered exactly at the close of the period is
            // counted.
            string filtroHasta = hasta.HasValue ? "AND FechaRegistro <= @Hasta" : string.Empty;

            using (var cmd = new SqlCommand($@"
SELECT COUNT(*)          AS NumRecargas,
       ISNULL(SUM(Monto),    0) AS MontoRecargas,
       {(tieneComision ? "ISNULL(SUM(Comision), 0)" : "CAST(0 AS DECIMAL(18,2))")} AS ComisionRecargas,
       {(tieneIdVenta ? "ISNULL(SUM(CASE WHEN ISNULL(IdVenta, 0) = 0 THEN 1 ELSE 0 END), 0)" : "CAST(NULL AS INT)")} AS SinCobrar,
       {(tieneIdVenta ? "ISNULL(SUM(CASE WHEN ISNULL(IdVenta, 0) = 0 THEN Monto ELSE 0 END), 0)" : "CAST(NULL AS DECIMAL(18,2))")} AS MontoSinCobrar
  FROM dbo.RecargasEmida
 WHERE Estatus = N'Aprobada'
   AND FechaRegistro >= @Desde
   {filtroHasta}
   {filtroCaja}
   {filtroTienda};", cn, tx))
            {
                cmd.Parameters.AddWithValue("@Desde", desde);
                if (hasta.HasValue) cmd.Parameters.AddWithValue("@Hasta", hasta.Value);
                // Both ids are bound even when their filter fragment is absent; SQL Server ignores
                // a declared parameter the text never uses.
                cmd.Parameters.AddWithValue("@IdCaja", (object)idCaja ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@IdTienda", (object)idTienda ?? DBNull.Value);

                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read()) return IxriZo.Core.Recargas.ResumenRecargasCorte.Vacio;
                    // Aggregates over zero rows give COUNT 0 and SUM NULL; the ISNULLs in the
                    // query and these DBNull checks both turn that into zeros.
                    int    num   = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                    decimal monto = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                    decimal comis = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2);
                    // SinCobrar stays null only when the IdVenta column is absent; otherwise a
                    // missing sum reads as 0.
                    int?    sinC  = tieneIdVenta ? (int?)(reader.IsDBNull(3) ? 0 : reader.GetInt32(3)) : null;
                    decimal? montoSin = tieneIdVenta ? (decimal?)(reader.IsDBNull(4) ? 0m : reader.GetDecimal(4)) : null;
                    return new IxriZo.Core.Recargas.ResumenRecargasCorte(num, monto, comis, sinC, montoSin);
                }
            }
        }

        /// <summary>
        /// Recargas APROBADAS que ningún ticket cobró. El resultado le llegó al cliente, así que NO
        /// cobrarlas es un faltante del corte. La lista es de ESTA terminal: otra caja ve las suyas.
        /// Se acota a <paramref name="dias"/> para que las de hace meses no inunden el aviso.
        /// </summary>
        public DataTable ObtenerAprobadasSinCobrar(string terminalId, int dias = 30)
        {
            // Ensures the recharge table exists, then delegates to the static query without a
            // transaction.
            using (var cn = new SqlConnection(_connectionString))
            {
                cn.Open();
                AsegurarTablaRecargasEmida(cn);
                return AprobadasSinCobrar(cn, null, terminalId, dias);
            }
        }

        /// <summary>
        /// Lists Aprobada rows of one terminal with no sale, meaning IdVenta NULL or 0, registered
        /// within the last dias days, newest first. A missing table, a missing IdVenta column or a
        /// blank terminal gives an empty DataTable with no columns. Optional columns become typed
        /// NULLs under the same aliases, so the result keeps the same column names on any schema.
        /// </summary>
        internal static DataTable AprobadasSinCobrar(SqlConnection cn, SqlTransaction tx, string terminalId, int dias)
        {
            if (!TablaExiste(cn, "RecargasEmida", tx) || !ColExiste(cn, "RecargasEmida", "IdVenta", tx) || string.IsNullOrWhiteSpace(terminalId))
                return new DataTable();

            // EmidaProductos puede no existir en una base recién migrada: sin ella se muestra el SKU en
            // lugar de la descripción. Categoria/IdCaja/IdUsuario tampoco se asumen.
            bool tieneCategoria = ColExiste(cn, "RecargasEmida", "Categoria", tx);
            bool tieneIdCaja = ColExiste(cn, "RecargasEmida", "IdCaja", tx);
            bool tieneIdUsuario = ColExiste(cn, "RecargasEmida", "IdUsuario", tx);
            // Whether the catalogue table exists decides both the description expression and the
            // OUTER APPLY that defines its alias.
            bool tieneEmida = TablaExiste(cn, "EmidaProductos", tx);

            // The description is trimmed, and a blank one falls back to the SKU.
            string productoExpr = tieneEmida
                ? "ISNULL(NULLIF(LTRIM(RTRIM(p.Descripcion)), N''), r.ProductId)"
                : "r.ProductId";

            // OUTER APPLY with TOP 1 keeps one row per recharge even if several products match,
            // and keeps rows with no match; the user join is LEFT for the same reason.
            using (var cmd = new SqlCommand($@"
SELECT r.IdRecargaEmida, r.FechaRegistro AS Fecha, r.InvoiceNo AS Folio, r.Telefono AS Referencia,
       {productoExpr} AS Producto,
       r.Monto,
       {(tieneCategoria ? "r.Categoria" : "CAST(NULL AS NVARCHAR(20))")} AS Categoria,
       {(tieneIdCaja ? "r.IdCaja" : "CAST(NULL AS INT)")} AS Caja,
       {(tieneIdUsuario ? "u.Usuario" : "CAST(NULL AS NVARCHAR(50))")} AS Cajero,
       r.CarrierControlNo AS Autorizacion, r.TransactionId, r.TerminalId
  FROM dbo.RecargasEmida r
  {(tieneEmida ? @"OUTER APPLY (SELECT TOP 1 ep.Descripcion FROM dbo.EmidaProductos ep WHERE ep.SKU = r.ProductId) p" : string.Empty)}
  {(tieneIdUsuario ? "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = r.IdUsuario" : string.Empty)}
 WHERE r.Estatus = N'Aprobada'
   AND ISNULL(r.IdVenta, 0) = 0
   AND r.TerminalId = @TerminalId
   AND r.FechaRegistro >= DATEADD(DAY, -@Dias, {HorarioSistema.SqlAhora()})
 ORDER BY r.FechaRegistro DESC;", cn, tx))
            {
                cmd.Parameters.AddWithValue("@TerminalId", terminalId.Trim());
                // A day count below 1 is raised to 1, so dias 0 still covers the last day.
                cmd.Parameters.AddWithValue("@Dias",       Math.Max(1, dias));

                var dt = new DataTable();
                using (var da = new SqlDataAdapter(cmd)) da.Fill(dt);
                return dt;
            }
        }

        /// <summary>Cuántas aprobadas sin cobrar hay en esta terminal, para el aviso al cajero al abrir caja.</summary>
        /// <remarks>Misma definición que <see cref="ObtenerAprobadasSinCobrar"/>.</remarks>
        public int ContarAprobadasSinCobrar(string terminalId, int dias = 30)
        {
            // Counts the same set as ObtenerAprobadasSinCobrar, without ensuring the table and
            // without the joins. A blank terminal, a missing table or column, or any exception
            // gives 0, so an error here never reaches the caller.
            try
            {
                // A blank terminal returns 0 before any connection is opened.
                if (string.IsNullOrWhiteSpace(terminalId)) return 0;
                using (var cn = new SqlConnection(_connectionString))
                {
                    cn.Open();
                    if (!TablaExiste(cn, "RecargasEmida") || !ColExiste(cn, "RecargasEmida", "IdVenta")) return 0;
                    using (var cmd = new SqlCommand($@"
SELECT COUNT(*) FROM dbo.RecargasEmida
 WHERE Estatus = @a AND ISNULL(IdVenta, 0) = 0 AND TerminalId = @t
   AND FechaRegistro >= DATEADD(DAY, -@d, {HorarioSistema.SqlAhora()})", cn))
                    {
                        cmd.Parameters.AddWithValue("@a", "Aprobada");
                        cmd.Parameters.AddWithValue("@t", terminalId.Trim());
                        cmd.Parameters.AddWithValue("@d", Math.Max(1, dias));
                        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                    }
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[RecargaRepository.ContarAprobadasSinCobrar] " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Vista de sólo lectura para la ventana de recargas en mostrador: lo LOCAL de la terminal que no se
        /// ha cobrado (aprobadas libres, pendientes, por aclarar y rechazadas con código aprobado o ya aclaradas).
        /// </summary>
        /// <remarks>
        /// El agrupado y el qué hacer con cada una están en <see cref="IxriZo.Core.Recargas.PendientesRecarga"/>,
        /// probables sin servidor.
        /// </remarks>
        public DataTable ObtenerPendientesDeCobroOAclaracion(string terminalId, bool conAclaradas = false, int dias = 30)
        {
            // Ensures the recharge table exists, then delegates; conAclaradas also keeps rows
            // already resolved as not done.
            using (var cn = new SqlConnection(_connectionString))
            {
                cn.Open();
                AsegurarTablaRecargasEmida(cn);
                return PendientesDeCobroOAclaracion(cn, null, terminalId, conAclaradas, dias);
            }
        }

        /// <summary>
        /// Selects the terminal's unsold rows of the last dias days in four families: Aprobada,
        /// PorAclarar, any pending status, and Rechazada rows whose ResponseCode trims to '00' or
        /// that have a clarification record. The raw rows are then classified and reordered by
        /// AgruparPendientes. Example: a Rechazada row with code ' 00 ' is listed; one with another
        /// code and no clarification is not.
        /// </summary>
        internal static DataTable PendientesDeCobroOAclaracion(SqlConnection cn, SqlTransaction tx,
            string terminalId, bool conAclaradas, int dias)
        {
            // Sin la venta o sin terminal no hay nada que mostrar: se devuelve la tabla vacía.
            if (!TablaExiste(cn, "RecargasEmida", tx) || !ColExiste(cn, "RecargasEmida", "IdVenta", tx) || string.IsNullOrWhiteSpace(terminalId))
                return new DataTable();

            // EmidaProductos y RecargasAclaraciones pueden no existir en una base recién migrada: sin ellas
            // se muestra el SKU en vez de la descripción y ninguna fila cuenta como aclarada.
            bool tieneCategoria = ColExiste(cn, "RecargasEmida", "Categoria", tx);
            bool tieneIdCaja = ColExiste(cn, "RecargasEmida", "IdCaja", tx);
            bool tieneIdUsuario = ColExiste(cn, "RecargasEmida", "IdUsuario", tx);
            bool tieneEmida = TablaExiste(cn, "EmidaProductos", tx);
            // Without the clarifications table every row gets Aclarada 0 and the clarification
            // branch of the WHERE never holds.
            bool tieneAclaraciones = TablaExiste(cn, "RecargasAclaraciones", tx);

            string productoExpr = tieneEmida
                ? "ISNULL(NULLIF(LTRIM(RTRIM(p.Descripcion)), N''), r.ProductId)"
                : "r.ProductId";
            // Una fila está aclarada si tiene registro en la tabla de aclaraciones.
            string aclaradaExpr = tieneAclaraciones
                ? "CASE WHEN ac.IdAclaracion IS NULL THEN 0 ELSE 1 END"
                : "0";

            // aclaradaExpr appears in both the select list and the WHERE and refers to the alias
            // ac, so it and the OUTER APPLY defining ac are guarded by the same flag.
            string sql = $@"
SELECT r.IdRecargaEmida, r.FechaRegistro AS Fecha, r.InvoiceNo AS Folio, r.Telefono AS Referencia,
       {productoExpr} AS Producto,
       r.Monto,
       {(tieneCategoria ? "r.Categoria" : "CAST(NULL AS NVARCHAR(20))")} AS Categoria,
       {(tieneIdCaja ? "r.IdCaja" : "CAST(NULL AS INT)")} AS Caja,
       {(tieneIdUsuario ? "u.Usuario" : "CAST(NULL AS NVARCHAR(50))")} AS Cajero,
       r.CarrierControlNo AS Autorizacion, r.TransactionId, r.TerminalId,
       r.Estatus, r.ResponseCode, r.H2HResultCode,
       CAST({aclaradaExpr} AS BIT) AS Aclarada
  FROM dbo.RecargasEmida r
  {(tieneEmida ? @"OUTER APPLY (SELECT TOP 1 ep.Descripcion FROM dbo.EmidaProductos ep WHERE ep.SKU = r.ProductId) p" : string.Empty)}
  {(tieneIdUsuario ? "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = r.IdUsuario" : string.Empty)}
  {(tieneAclaraciones
      ? @"OUTER APPLY (SELECT TOP 1 x.IdAclaracion FROM dbo.RecargasAclaraciones x WHERE x.IdRecargaEmida = r.IdRecargaEmida ORDER BY x.IdAclaracion DESC) ac"
      : string.Empty)}
 WHERE ISNULL(r.IdVenta, 0) = 0
   AND r.TerminalId = @TerminalId
   AND r.FechaRegistro >= DATEADD(DAY, -@Dias, {HorarioSistema.SqlAhora()})
   AND (   r.Estatus = N'Aprobada'
        OR r.Estatus = N'PorAclarar'
        OR r.Estatus IN ({IxriZo.Core.Recargas.ResultadoRecarga.ListaPendientesSql()})
        OR (r.Estatus = N'Rechazada'
            AND (LTRIM(RTRIM(ISNULL(r.ResponseCode, N''))) = N'00' OR {aclaradaExpr} = 1)))
 ORDER BY r.FechaRegistro DESC;";

            // Holds the rows exactly as the SQL returned them, before classification.
            var crudo = new DataTable();
            using (var cmd = new SqlCommand(sql, cn, tx))
            {
                cmd.Parameters.AddWithValue("@TerminalId", terminalId.Trim());
                // A day count below 1 is raised to 1, as in the unsold-approved list.
                cmd.Parameters.AddWithValue("@Dias",       Math.Max(1, dias));
                using (var da = new SqlDataAdapter(cmd)) da.Fill(crudo);
            }

            // El agrupado vive en PendientesRecarga, para probarlo sin base ni proveedor.
            return AgruparPendientes(crudo, conAclaradas);
        }

        /// <summary>
        /// Pasa la lista por <see cref="IxriZo.Core.Recargas.PendientesRecarga"/>: cada fila se ordena
        /// por su grupo y, dentro de él, de la más reciente a la más antigua.
        /// </summary>
        /// <remarks>
        /// Ordena y justifica, no decide a quién cobrarle (eso lo hace <see cref="AclararRecarga"/>).
        /// Copia cada fila con la agrupación ya aplicada y con lo que la pantalla necesita para pintarla
        /// y para decidir las acciones (<c>Grupo</c>, <c>Situacion</c>, <c>QueHacer</c>, <c>Orden</c>).
        /// </remarks>
        internal static DataTable AgruparPendientes(DataTable crudo, bool conAclaradas)
        {
            // Reads a column as invariant text and gives "" when the column is missing or NULL, so
            // classification gets empty strings instead of exceptions.
            string Txt(DataRow r, string col) => r.Table.Columns.Contains(col) && r[col] != DBNull.Value
                ? Convert.ToString(r[col], CultureInfo.InvariantCulture) ?? string.Empty
                : string.Empty;

            // Clone copies the schema without rows; the four added columns carry the
            // classification the screen shows.
            var agrupada = crudo.Clone();
            agrupada.Columns.Add("Grupo",      typeof(int));
            agrupada.Columns.Add("Situacion",  typeof(string));
            agrupada.Columns.Add("QueHacer",   typeof(string));
            agrupada.Columns.Add("Orden",      typeof(int));

            var filas = new List<(int Orden, DateTime Fecha, DataRow Fila, IxriZo.Core.Recargas.GrupoPendienteRecarga Grupo)>();
            foreach (DataRow fila in crudo.Rows)
            {
                // La columna viene de la consulta; un resultado sin ella deja a la fila como no resuelta.
                bool aclarada = fila.Table.Columns.Contains("Aclarada") && fila["Aclarada"] != DBNull.Value
                    && Convert.ToBoolean(fila["Aclarada"], CultureInfo.InvariantCulture);

                // Each row's group comes from PendientesRecarga.Grupo with status, codes and the
                // clarified flag; Ninguno rows are dropped, and NoRealizadaPorAclaracion rows stay
                // only when conAclaradas is set.
                var grupo = IxriZo.Core.Recargas.PendientesRecarga.Grupo(
                    Txt(fila, "Estatus"), false, Txt(fila, "ResponseCode"), Txt(fila, "H2HResultCode"), aclarada);
                if (grupo == IxriZo.Core.Recargas.GrupoPendienteRecarga.Ninguno) continue;
                if (grupo == IxriZo.Core.Recargas.GrupoPendienteRecarga.NoRealizadaPorAclaracion && !conAclaradas) continue;

                // La consulta ya las trae más recientes primero; este orden lo pone a mano.
                DateTime fecha = fila["Fecha"] == DBNull.Value
                    ? DateTime.MinValue : Convert.ToDateTime(fila["Fecha"], CultureInfo.InvariantCulture);
                // A NULL date becomes DateTime.MinValue, which puts that row last within its group
                // under the descending sort.
                filas.Add((IxriZo.Core.Recargas.PendientesRecarga.Orden(grupo), fecha, fila, grupo));
            }

            // Sorted by the group's Orden, then newest first inside each group. Example: rows with
            // Orden 1 at 10:00 and 11:00 and a row with Orden 0 come out as the Orden 0 row, then
            // 11:00, then 10:00.
            foreach (var t in filas.OrderBy(x => x.Orden).ThenByDescending(x => x.Fecha))
            {
                var nueva = agrupada.NewRow();
                // Every original column is copied by name, so the result keeps the query's columns
                // plus the four new ones.
                foreach (DataColumn c in crudo.Columns) nueva[c.ColumnName] = t.Fila[c];
                // The group is stored as the enum's integer value.
                nueva["Grupo"]     = (int)t.Grupo;
                nueva["Situacion"] = IxriZo.Core.Recargas.PendientesRecarga.Rotulo(t.Grupo);
                nueva["QueHacer"]  = IxriZo.Core.Recargas.PendientesRecarga.QueHacer(t.Grupo);
                nueva["Orden"]     = t.Orden;
                agrupada.Rows.Add(nueva);
            }
            // AcceptChanges marks the added rows Unchanged, so the returned table reports no
            // pending inserts.
            agrupada.AcceptChanges();
            return agrupada;
        }

        /// <summary>
        /// Total de pendientes de cobro/aclaración (mismo filtro de negocio que el DataTable, sin las ya
        /// aclaradas). Alimenta el aviso del inicio. Silencioso a propósito: este conteo corre EN el inicio y
        /// una falla de BD nunca debe tumbarlo.
        /// </summary>
        public int ContarPendientesDeCobroOAclaracion(string terminalId, int dias = 30)
        {
            // Counts the grouped list without clarified-not-done rows, so the number matches what
            // the screen shows by default. A blank terminal returns 0 at once; any failure is
            // logged as a warning and also returns 0. This path ensures the recharge table too.
            try
            {
                if (string.IsNullOrWhiteSpace(terminalId)) return 0;
                return ObtenerPendientesDeCobroOAclaracion(terminalId, false, dias).Rows.Count;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Warn("[RecargaRepository.ContarPendientesDeCobroOAclaracion] " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Atiende una operación pendiente de aclarar con la decisión ya tomada
        /// (<see cref="IxriZo.Core.Recargas.DecisionAclaracion.MarcarEntregada"/> o
        /// <see cref="IxriZo.Core.Recargas.DecisionAclaracion.RechazarNoRealizada"/>).
        /// El SQL queda en <c>AclararEnTx</c>.
        /// </summary>
        public ResultadoAclaracion AclararRecarga(int idRecargaEmida, IxriZo.Core.Recargas.DecisionAclaracion decision,
            string motivo, int? idUsuarioAutorizo, string nombreAutorizo)
        {
            // Sin conexión con el servidor central la aclaración se quedaría solo en esta tienda:
            // se espera a volver a tener conexión.
            if (IxriZo.Sincronizacion.ConexionRouter.EnModoLocal)
                return new ResultadoAclaracion(false, "Sin conexión con el servidor central no se puede aclarar una recarga: " +
                    "la aclaración se quedaría solo en esta tienda. Intente de nuevo cuando regrese la conexión.");

            // The clarification runs in its own transaction: committed when AclararEnTx reports
            // Ok, rolled back when it returns a refusal, and rolled back then rethrown when it
            // throws.
            using (var cn = new SqlConnection(_connectionString))
            {
                // The table is ensured before the transaction begins.
                cn.Open();
                AsegurarTablaRecargasEmida(cn);
                using (var trx = cn.BeginTransaction())
                {
                    try
                    {
                        // The acting user may be absent, in which case it is stored as NULL.
                        int? usuario = Program.UsuarioActual?.IdUsuario;
                        // A caja that is null, zero or negative is stored as NULL.
                        int? caja =
                            Program.IdCaja > 0 ? Program.IdCaja.Value : (int?)null;
                        var resultado = AclararEnTx(cn, trx, idRecargaEmida, decision, motivo, usuario,
                            idUsuarioAutorizo, nombreAutorizo, caja);
                        if (resultado.Ok) trx.Commit(); else trx.Rollback();
                        return resultado;
                    }
                    catch
                    {
                        // A failed rollback is swallowed, so the exception that propagates is the
                        // original one.
                        try { trx.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }

        /// <summary>Lo que atiende una aclaración, en la transacción del llamador.</summary>
        internal static ResultadoAclaracion AclararEnTx(SqlConnection cn, SqlTransaction tx,
            int idRecargaEmida, IxriZo.Core.Recargas.DecisionAclaracion decision, string motivo,
            int? idUsuario, int? idUsuarioAutorizo, string nombreAutorizo, int? idCaja)
        {
            // Without the clarifications table nothing is changed and the user is told to repair
            // the tables; this runs before the row is locked.
            if (!TablaExiste(cn, "RecargasAclaraciones", tx))
                return new ResultadoAclaracion(false,
                    "Falta aplicar la actualización de la base para aclarar recargas. " +
                    "Administración POS → Configuración → «Verificar/Reparar tablas».");

            string estatus;
            string responseCode;
            string h2h;
            string telefono;
            decimal monto;
            bool enVenta;
            bool yaAclarada;
            int invoiceNo;

            // La fila entera, de una vez y bloqueada: la decisión y lo que deja escrito se
            // miran sobre lo mismo.
            using (var sel = new SqlCommand(@"
SELECT r.Estatus, ISNULL(r.IdVenta, 0), r.ResponseCode, r.H2HResultCode, r.InvoiceNo, r.Telefono, r.Monto,
       CASE WHEN EXISTS (SELECT 1 FROM dbo.RecargasAclaraciones x WHERE x.IdRecargaEmida = r.IdRecargaEmida) THEN 1 ELSE 0 END
  FROM dbo.RecargasEmida r WITH (UPDLOCK, ROWLOCK)
 WHERE r.IdRecargaEmida = @Id;", cn, tx))
            {
                sel.Parameters.AddWithValue("@Id", idRecargaEmida);
                using (var rd = sel.ExecuteReader())
                {
                    // A missing row returns a refusal rather than throwing, since the list on
                    // screen may be stale.
                    if (!rd.Read()) return new ResultadoAclaracion(false, "La recarga ya no existe. Cierre y vuelva a abrir la lista.");
                    estatus = rd.IsDBNull(0) ? string.Empty : rd.GetString(0);
                    // IdVenta arrives as 0 when NULL through the ISNULL in the query, so any
                    // non-zero value means the row is already tied to a sale.
                    enVenta = Convert.ToInt32(rd.GetValue(1), CultureInfo.InvariantCulture) != 0;
                    responseCode = rd.IsDBNull(2) ? string.Empty : rd.GetString(2);
                    h2h = rd.IsDBNull(3) ? string.Empty : rd.GetString(3);
                    invoiceNo = rd.IsDBNull(4) ? 0 : Convert.ToInt32(rd.GetValue(4), CultureInfo.InvariantCulture);
                    telefono = rd.IsDBNull(5) ? string.Empty : rd.GetString(5);
                    monto = rd.IsDBNull(6) ? 0m : Convert.ToDecimal(rd.GetValue(6), CultureInfo.InvariantCulture);
                    // True when any clarification row exists for this recharge, whatever its
                    // decision.
                    yaAclarada = Convert.ToInt32(rd.GetValue(7), CultureInfo.InvariantCulture) != 0;
                }
            }

            // A recharge tied to a sale is refused before any rule runs, whatever its status.
            if (enVenta)
                return new ResultadoAclaracion(false, "Esta recarga ya la cobró un ticket: no se puede aclarar.");

            // The group is computed from the freshly locked values, not from the screen;
            // PendientesRecarga.Aclarar then decides whether the decision applies and which status
            // and motive result.
            var revision = IxriZo.Core.Recargas.PendientesRecarga.Aclarar(
                IxriZo.Core.Recargas.PendientesRecarga.Grupo(estatus, false, responseCode, h2h, yaAclarada),
                yaAclarada, decision, motivo);

            if (!revision.Procede)
                return new ResultadoAclaracion(false, revision.Razon);

            // El «AND Estatus=@Antes» garantiza que solo una aclaración gane si dos cajas (o la consulta
            // al proveedor) tocan la misma recarga a la vez.
            using (var upd = new SqlCommand(@"
UPDATE dbo.RecargasEmida
   SET Estatus = @Nuevo, FechaActualizacion = " + HorarioSistema.SqlAhora() + @"
 WHERE IdRecargaEmida = @Id AND Estatus = @Antes AND ISNULL(IdVenta, 0) = 0;", cn, tx))
            {
                // The update only lands if the status is still the one read and the row is still
                // unsold; any count other than 1 returns a refusal, and AclararRecarga then rolls
                // back.
                upd.Parameters.AddWithValue("@Nuevo", revision.EstatusNuevo);
                upd.Parameters.AddWithValue("@Id", idRecargaEmida);
                upd.Parameters.AddWithValue("@Antes", estatus);
                if (upd.ExecuteNonQuery() != 1)
                    return new ResultadoAclaracion(false,
                        "La recarga cambió mientras se aclaraba (otra caja o la consulta al proveedor). " +
                        "Cierre y vuelva a abrir la lista.");
            }

            // Quién, qué decisión y qué motivo quedan en la tabla de aclaraciones.
            using (var aud = new SqlCommand(@"
INSERT INTO dbo.RecargasAclaraciones (IdRecargaEmida, Decision, EstatusAntes, EstatusNuevo, Motivo, IdUsuario, IdUsuarioAutorizo, IdCaja)
VALUES (@Id, @Decision, @Antes, @Nuevo, @Motivo, @IdUsuario, @IdAutorizo, @IdCaja);", cn, tx))
            {
                aud.Parameters.AddWithValue("@Id", idRecargaEmida);
                // The decision is stored as one letter: "E" for DecisionAclaracion.Cobrada, "N"
                // for any other decision.
                aud.Parameters.AddWithValue("@Decision", decision == IxriZo.Core.Recargas.DecisionAclaracion.Cobrada ? "E" : "N");
                aud.Parameters.AddWithValue("@Antes", estatus);
                aud.Parameters.AddWithValue("@Nuevo", revision.EstatusNuevo);
                // The stored motive is revision.Motivo as returned by the rules, not the raw text
                // passed in.
                aud.Parameters.AddWithValue("@Motivo", revision.Motivo);
                aud.Parameters.AddWithValue("@IdUsuario", (object?)idUsuario ?? DBNull.Value);
                aud.Parameters.AddWithValue("@IdAutorizo", (object?)idUsuarioAutorizo ?? DBNull.Value);
                aud.Parameters.AddWithValue("@IdCaja", (object?)idCaja ?? DBNull.Value);
                aud.ExecuteNonQuery();
            }
            // The supervisor name for the log is the one passed in; when it is blank but an id is
            // given, the name is looked up in the same transaction, and an id with no name is
            // written as "usuario" plus the number, e.g. "usuario 17".
            string? supervisor = nombreAutorizo;
            if (string.IsNullOrWhiteSpace(supervisor) && idUsuarioAutorizo.HasValue)
            {
                using (var sup = new SqlCommand("SELECT TOP 1 Usuario FROM dbo.Usuarios WHERE IdUsuario = @Id;", cn, tx))
                {
                    sup.Parameters.AddWithValue("@Id", idUsuarioAutorizo.Value);
                    supervisor = Convert.ToString(sup.ExecuteScalar(), CultureInfo.InvariantCulture);
                    if (string.IsNullOrWhiteSpace(supervisor)) supervisor = "usuario " + idUsuarioAutorizo.Value.ToString(CultureInfo.InvariantCulture);
                }
            }
            // Constancia en la bitácora de folio, referencia, monto y cambio de estatus de la aclaración.
            IxriZo.Helpers.AuditLogService.LogEnTrx(cn, tx, "Venta", "AclaracionRecarga",
                IxriZo.Core.Recargas.PendientesRecarga.TextoBitacora(invoiceNo, telefono, monto, estatus, revision.EstatusNuevo, decision, revision.Motivo, supervisor),
                "RecargaEmida", idRecargaEmida.ToString(CultureInfo.InvariantCulture),
                "Warning", "FrmRecargasPorCobrar");

            // Lo que ve la cajera: cobrarla y dejarla sin cobrar no son la misma cosa y hay que decirlo.
            string mensaje = decision == IxriZo.Core.Recargas.DecisionAclaracion.Cobrada
                ? "La recarga quedó como entregada sin cobrar. Se cobra con «Cobrar en este ticket»."
                : "La recarga quedó como no realizada y sale de las pendientes.";
            // The audit call above received the same connection and transaction, so the caller's
            // commit makes the status change, the clarification row and the log entry visible
            // together.
            return new ResultadoAclaracion(true, mensaje);
        }
        /// <summary>
        /// Returns whether OBJECT_ID finds a user table of that name in dbo; calls passing a
        /// transaction resolve to this overload, and the command carries it because the connection
        /// may have one open.
        /// </summary>
        private static bool TablaExiste(SqlConnection cn, string tabla, SqlTransaction tx = null)
        {
            using (var cmd = new SqlCommand("SELECT OBJECT_ID('dbo." + tabla + "','U')", cn, tx))
            {
                var r = cmd.ExecuteScalar();
                // OBJECT_ID gives NULL when there is no such table, which arrives as DBNull.
                return r != null && r != DBNull.Value;
            }
        }

        /// <summary>
        /// COL_LENGTH returns NULL when the table or the column is missing and a byte length
        /// otherwise, so a missing table also reads as a missing column. Each probe is a separate
        /// round trip; no result is cached.
        /// </summary>
        private static bool ColExiste(SqlConnection cn, string tabla, string col, SqlTransaction tx = null)
        {
            using (var cmd = new SqlCommand("SELECT COL_LENGTH(@t, @c)", cn, tx))
            {
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", col);
                var v = cmd.ExecuteScalar();
                return v != null && v != DBNull.Value;
            }
        }

        /// <summary>
        /// Returns the latest row for terminal and folio with every column, the encrypted Pin and
        /// raw XML included, as a one-row or empty DataTable. Failures are logged and rethrown.
        /// </summary>
        public DataTable ObtenerPorInvoice(string terminalId, int invoiceNo)
        {
            try
            {
                using (var cn = new SqlConnection(_connectionString))
                {
                    cn.Open();
                    AsegurarTablaRecargasEmida(cn);

                    using (var cmd = new SqlCommand(@"
SELECT TOP 1 *
FROM dbo.RecargasEmida
WHERE TerminalId = @TerminalId
  AND InvoiceNo = @InvoiceNo
ORDER BY IdRecargaEmida DESC;", cn))
                    {
                        cmd.Parameters.AddWithValue("@TerminalId", terminalId);
                        cmd.Parameters.AddWithValue("@InvoiceNo", invoiceNo);

                        var dt = new DataTable();
                        using (var da = new SqlDataAdapter(cmd))
                        {
                            da.Fill(dt);
                            // Only the folio, a masked terminal and the row count are logged.
                            _logger.Info($"Consulta RecargaEmida por invoice. InvoiceNo={invoiceNo}, Terminal={IxriZo.Core.Recargas.RedaccionSensible.Enmascarar(terminalId, false)}, Rows={dt.Rows.Count}");
                            return dt;
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                _logger.Error("Error SQL al consultar recarga Emida por invoice.", ex);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("Error al consultar recarga Emida por invoice.", ex);
                throw;
            }
        }

        // Ajusta un texto a su columna y deja NULL cuando no viene dato.
        internal static object Fq(string t, int largo)
        {
            // Null and whitespace become DBNull; other text is trimmed and then cut to largo
            // characters. Example: Fq("  abcdefg  ", 5) gives "abcde", Fq("   ", 5) gives DBNull.
            var s = (t ?? string.Empty).Trim();
            if (s.Length == 0) return DBNull.Value;
            return s.Length <= largo ? (object)s : s.Substring(0, largo);
        }
    }
}
