/*
 * Records inventory movements per size (talla) in SQL Server. The public entry point checks that a
 * size is given exactly when the article uses sizes. Size-less movements go to InventarioService,
 * and sized ones go to RegistrarMovimientoTalla. That method reads the current stock of the
 * article/warehouse/size row under an update lock and derives the new stock from the signed
 * quantity. It can reject a negative result, then logs a row in movimientos_inventario and adjusts
 * Existencias, all inside one transaction, either the caller's or its own. Optional log columns
 * are written only when the schema has them, and those checks are cached in static state for the
 * life of the process.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Movimientos de inventario por talla.
    /// Toda transacción documental de un artículo que maneja tallas registra
    /// el movimiento OBLIGATORIAMENTE con la talla: registrar una entrada/salida
    /// solo por artículo (sin talla) sobre un artículo con tallas corrompería la
    /// existencia agregada, así que se rechaza.
    ///
    /// <para><b>Garantía de no-regresión:</b> para artículos SIN tallas, los
    /// métodos de este servicio caen a los existentes
    /// <see cref="InventarioService.RegistrarMovimiento"/> (columna
    /// <c>id_articulo_talla</c> = NULL), idénticos a lo que hoy se registra.</para>
    /// </summary>
    public static class MovimientoTallaService
    {
        // Columnas opcionales de movimientos_inventario.
        private static readonly ConcurrentDictionary<string, bool> _movColumnas = new();

        /// <summary>
        /// Runs the size lookup inside trx when one is passed, so it sees the caller's uncommitted
        /// data. A mismatch throws InvalidOperationException before any stock is read or written.
        /// </summary>
        public static void RegistrarMovimiento(
            char tipoMovimiento, int idArticulo, int idAlmacen, int? idArticuloTalla,
            decimal cantidad, int? idDocumento = null, string? origenDocumento = null,
            int? idUsuario = null, string? observaciones = null,
            SqlTransaction? trx = null, string? referencia = null)
        {
            // Regla: talla obligatoria si el artículo maneja tallas.
            bool manejaTallas = ArticulosTallaService.ArticuloManejaTallas(idArticulo, trx);
            // A sized article with no size would move stock outside every size row. The opposite
            // case, rejected next, would create size rows for an article that has none.
            if (manejaTallas && !idArticuloTalla.HasValue)
                throw new InvalidOperationException(
                    "El artículo maneja tallas: el movimiento debe especificar la talla.");
            if (!manejaTallas && idArticuloTalla.HasValue)
                throw new InvalidOperationException(
                    "El artículo no maneja tallas: el movimiento no debe especificar talla.");

            // Sin talla → flujo actual, exactamente igual que antes.
            if (!idArticuloTalla.HasValue)
            {
                // This path cannot pass folio, sale price, destination folio or a stock-check
                // override, because this entry point accepts none of them.
                InventarioService.RegistrarMovimiento(tipoMovimiento, idArticulo, idAlmacen,
                    cantidad, idDocumento, origenDocumento, idUsuario, observaciones,
                    trx, referencia: referencia);
                return;
            }

            // Quantity and movement type are validated inside the called method, not here.
            RegistrarMovimientoTalla(tipoMovimiento, idArticulo, idAlmacen,
                idArticuloTalla.Value, cantidad, idDocumento, origenDocumento,
                idUsuario, observaciones, trx, referencia: referencia);
        }

        /// <summary>
        /// Does not itself check whether the article uses sizes; callers that skip
        /// RegistrarMovimiento must guarantee it. The steps run in a fixed order: locked read,
        /// negative check, log insert, stock update. This keeps existencia_anterior and
        /// existencia_nueva consistent with the stored stock.
        /// </summary>
        public static void RegistrarMovimientoTalla(
            char tipoMovimiento, int idArticulo, int idAlmacen, int idArticuloTalla, decimal cantidad,
            int? idDocumento = null, string? origenDocumento = null,
            int? idUsuario = null, string? observaciones = null,
            SqlTransaction? trx = null,
            bool? validarExistencia = null, decimal? precioVenta = null,
            string? folio = null, string? referencia = null, string? folioDestino = null)
        {
            // Quantity is always positive, and direction comes only from the type letter. Zero or
            // negative quantities throw before any connection is opened.
            if (cantidad <= 0) throw new ArgumentException("La cantidad debe ser mayor a cero.", nameof(cantidad));

            // An unknown type letter throws ArgumentException here, also before opening a
            // connection.
            int signo = SignoMovimiento(tipoMovimiento);
            char tipoUpper = char.ToUpperInvariant(tipoMovimiento);

            // propia marks ownership: only an internally opened connection and transaction are
            // committed, rolled back and disposed by this method.
            bool propia = trx == null;
            SqlConnection cnn = trx?.Connection ?? SqlConnectionFactory.OpenNew();
            SqlTransaction tran = trx ?? cnn.BeginTransaction();

            try
            {
                // Falls back from the explicit id to the current session user, and then to 1.
                int usuario = idUsuario ?? Program.UsuarioActual?.IdUsuario ?? 1;
                // UPDLOCK inside tran makes a concurrent movement on the same row wait until this
                // transaction ends. This way both cannot read the same previous stock.
                decimal existAnterior = ObtenerExistenciaTallaEnTrx(idArticulo, idAlmacen, idArticuloTalla, tran);
                decimal delta = cantidad * signo;
                // Example: previous stock 5 and an 'S' exit of 8 give delta −8 and new stock −3.
                decimal existNueva = existAnterior + delta;
                // Only exits are checked, and only when the result would be negative. Entries are
                // never blocked, even on a negative stock.
                if (signo < 0 && existNueva < 0)
                {
                    // An explicit validarExistencia overrides configuration. When it is null,
                    // ExistenciaSalidaConfig decides for the article at MomentoSalida.Compromiso.
                    var exigir = validarExistencia ?? ExistenciaSalidaConfig
                        .Decidir(idArticulo, MomentoSalida.Compromiso).Exige;
                    if (exigir)
                        throw ExistenciaInsuficienteException.DeUna(
                            tran, idArticulo, idArticuloTalla, existAnterior, cantidad);
                }

                // The log row stores the computed previous and new stock, not values re-read after
                // the update.
                InsertarMovimientoTalla(tipoUpper, idArticulo, idAlmacen, idArticuloTalla, cantidad,
                    existAnterior, existNueva, idDocumento, origenDocumento,
                    usuario, observaciones, tran,
                    precioVenta: precioVenta, folio: folio, referencia: referencia,
                    folioDestino: folioDestino);
                // If this update fails, the catch undoes the log insert too, but only when the
                // transaction is owned here.
                ActualizarExistenciaTalla(idArticulo, idAlmacen, idArticuloTalla, delta, tran);

                // With a caller transaction nothing is committed here, and the caller decides the
                // outcome.
                if (propia) tran.Commit();
            }
            catch
            {
                if (propia)
                {
                    // A failing rollback is only logged at debug level, so the bare throw below
                    // still rethrows the original exception.
                    try { tran.Rollback(); }
                    catch (Exception ex) { AppLogger.Debug("[MovimientoTallaService] " + ex.Message); }
                }
                throw;
            }
            finally
            {
                // A connection taken from trx is left open for the caller.
                if (propia) { tran.Dispose(); cnn.Dispose(); }
            }
        }

        // ---------------- helpers ----------------

        private static int SignoMovimiento(char tipoMovimiento)
        {
            char upper = char.ToUpperInvariant(tipoMovimiento);
            // Case-insensitive mapping: E, C, I, D and P add stock; S, F, W, M, T and X remove it.
            // For example, 's' gives −1.
            return upper switch
            {
                'E' or 'C' or 'I' or 'D' or 'P' => 1,           // entradas
                'S' or 'F' or 'W' or 'M' or 'T' or 'X' => -1,   // salidas
                _ => throw new ArgumentException($"Tipo de movimiento no válido: '{tipoMovimiento}'.", nameof(tipoMovimiento))
            };
        }

        private static decimal ObtenerExistenciaTallaEnTrx(int idArticulo, int idAlmacen, int idArticuloTalla, SqlTransaction trx)
        {
            // ISNULL covers a NULL value in an existing row, and a missing row makes ExecuteScalar
            // return null.
            using var cmd = new SqlCommand(@"
                SELECT ISNULL(Existencia, 0)
                FROM Existencias WITH (UPDLOCK, ROWLOCK)
                WHERE IdArticulo = @Art AND IdAlmacen = @Alm AND IdArticuloTalla = @Iat", trx.Connection!, trx);
            cmd.Parameters.AddWithValue("@Art", idArticulo);
            cmd.Parameters.AddWithValue("@Alm", idAlmacen);
            cmd.Parameters.AddWithValue("@Iat", idArticuloTalla);
            var valor = cmd.ExecuteScalar();
            // With no row, stock is taken as 0, so the first movement of a new size starts from
            // zero.
            return valor != null && valor != DBNull.Value ? Convert.ToDecimal(valor) : 0m;
        }

        /// <summary>
        /// Builds the column list and the VALUES list in step. Each optional column and its
        /// parameter are appended in the same order, so their positions match.
        /// </summary>
        private static void InsertarMovimientoTalla(
            char tipo, int idArticulo, int idAlmacen, int idArticuloTalla, decimal cantidad,
            decimal existenciaAnterior, decimal existenciaNueva,
            int? idDocumento, string? origenDocumento, int idUsuario, string? observaciones,
            SqlTransaction trx, decimal? precioVenta = null,
            string? folio = null, string? referencia = null, string? folioDestino = null)
        {
            // Without the id_articulo_talla column, the log row has no size reference, although
            // Existencias is still updated per size.
            bool tieneTalla = MovimientosTieneColumnaTalla(trx);
            string colTalla = tieneTalla ? ", id_articulo_talla" : "";
            string valTalla = tieneTalla ? ", @id_articulo_talla" : "";

            // Columnas opcionales de trazabilidad: FOLIO correlativo + PRECIO VENTA
            // + REFERENCIA documental (folio ext., OC) + PROVEEDOR destino.
            // Solo se usan si la columna ya existe (BD-SCHEMA.md).
            bool tieneFolio = folio != null && MovimientosTieneColumna(trx, "folio");
            // Each optional column is used only when a value is given and the column exists. The
            // && order skips the schema lookup when no value is passed.
            bool tienePrecio = precioVenta.HasValue && MovimientosTieneColumna(trx, "precio_venta");
            // When ParaGuardar returns null, the referencia column is left out.
            string? refTrim = IxriZo.Core.Compras.ReferenciaCompra.ParaGuardar(referencia);
            bool tieneRef = refTrim != null && MovimientosTieneColumna(trx, "referencia");
            // A blank or whitespace folioDestino is omitted; a non-blank one is stored trimmed.
            bool tieneDest = !string.IsNullOrWhiteSpace(folioDestino) && MovimientosTieneColumna(trx, "folio_destino");
            // Example: folio and referencia given with both columns present yield ", folio,
            // referencia" and ", @folio, @referencia".
            string colFolio = (tieneFolio ? ", folio" : "") + (tienePrecio ? ", precio_venta" : "")
                            + (tieneRef ? ", referencia" : "") + (tieneDest ? ", folio_destino" : "");
            string valFolio = (tieneFolio ? ", @folio" : "") + (tienePrecio ? ", @precio_venta" : "")
                            + (tieneRef ? ", @referencia" : "") + (tieneDest ? ", @folio_destino" : "");

            // Snapshot de costo igual que el flujo simple.
            if (MovimientosTieneColumna(trx, "CostoUltimoSnap")
                && MovimientosTieneColumna(trx, "CostoPromedioSnap")
                && ExistenciasTieneColumnasCosto(trx))
            {
                // Added only when both snapshot columns and the Existencias cost columns exist.
                colFolio += ", CostoUltimoSnap, CostoPromedioSnap";
                // The snapshots are SQL expressions evaluated during the INSERT. They reference
                // @id_articulo and @id_almacen, which are always added below.
                valFolio += ", " + CostoMovimientoSql.CostoDelAlmacen("CostoUltimo", "@id_articulo", "@id_almacen") +
                            ", " + CostoMovimientoSql.CostoDelAlmacen("CostoPromedio", "@id_articulo", "@id_almacen");
            }

            // The date comes from HorarioSistema.SqlAhora() as SQL text. All caller data goes in
            // through parameters.
            using var cmd = new SqlCommand($@"
                INSERT INTO movimientos_inventario
                    (fecha, tipo_movimiento, id_articulo, id_almacen{colTalla}, cantidad,
                     existencia_anterior, existencia_nueva, id_documento, origen_documento,
                     usuario_id, observaciones{colFolio})
                VALUES
                    ({HorarioSistema.SqlAhora()}, @tipo_movimiento, @id_articulo, @id_almacen{valTalla}, @cantidad,
                     @existencia_anterior, @existencia_nueva, @id_documento, @origen_documento,
                     @usuario_id, @observaciones{valFolio})", trx.Connection!, trx);

            // The optional parameters are added under the same flags that added their columns.
            if (tieneFolio) cmd.Parameters.Add("@folio", System.Data.SqlDbType.NVarChar, 30).Value = folio!;
            if (tienePrecio) cmd.Parameters.Add("@precio_venta", System.Data.SqlDbType.Decimal).Value = precioVenta!.Value;
            if (tieneRef) cmd.Parameters.Add("@referencia", System.Data.SqlDbType.NVarChar, 120).Value = refTrim!;
            if (tieneDest) cmd.Parameters.Add("@folio_destino", System.Data.SqlDbType.NVarChar, 30).Value = folioDestino!.Trim();
            // Stores the type as the upper-cased single-character string.
            cmd.Parameters.AddWithValue("@tipo_movimiento", tipo.ToString());
            cmd.Parameters.AddWithValue("@id_articulo", idArticulo);
            cmd.Parameters.AddWithValue("@id_almacen", idAlmacen);
            if (tieneTalla) cmd.Parameters.AddWithValue("@id_articulo_talla", idArticuloTalla);
            cmd.Parameters.AddWithValue("@cantidad", cantidad);
            cmd.Parameters.AddWithValue("@existencia_anterior", existenciaAnterior);
            cmd.Parameters.AddWithValue("@existencia_nueva", existenciaNueva);
            // A missing id, a blank origin or blank observations are stored as NULL.
            cmd.Parameters.Add("@id_documento", System.Data.SqlDbType.Int).Value =
                idDocumento.HasValue ? idDocumento.Value : (object)DBNull.Value;
            cmd.Parameters.Add("@origen_documento", System.Data.SqlDbType.NVarChar, 30).Value =
                !string.IsNullOrWhiteSpace(origenDocumento) ? origenDocumento! : (object)DBNull.Value;
            // idUsuario here is the already-resolved value and is never null.
            cmd.Parameters.AddWithValue("@usuario_id", idUsuario);
            cmd.Parameters.Add("@observaciones", System.Data.SqlDbType.NVarChar, 500).Value =
                !string.IsNullOrWhiteSpace(observaciones) ? observaciones! : (object)DBNull.Value;

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Upsert: the UPDATE runs first, and if no row matched, a row is inserted with Existencia
        /// = delta and min/max of 0. Example: no row plus an unchecked exit of 2 inserts −2.
        /// UPDLOCK with SERIALIZABLE holds a range lock on a missing key, so a concurrent call for
        /// the same key waits instead of also inserting.
        /// </summary>
        private static void ActualizarExistenciaTalla(int idArticulo, int idAlmacen, int idArticuloTalla,
            decimal delta, SqlTransaction trx)
        {
            using var cmd = new SqlCommand($@"
                UPDATE Existencias WITH (UPDLOCK, SERIALIZABLE)
                SET Existencia = Existencia + @Delta, FechaUltimoMovimiento = {HorarioSistema.SqlAhora()}
                WHERE IdArticulo=@Art AND IdAlmacen=@Alm AND IdArticuloTalla=@Iat;

                IF @@ROWCOUNT = 0
                BEGIN
                    INSERT INTO Existencias (IdArticulo, IdAlmacen, IdArticuloTalla, Existencia, ExistenciaMinima, ExistenciaMaxima, FechaUltimoMovimiento)
                    VALUES (@Art, @Alm, @Iat, @Delta, 0, 0, {HorarioSistema.SqlAhora()});
                END", trx.Connection!, trx);
            cmd.Parameters.AddWithValue("@Art", idArticulo);
            cmd.Parameters.AddWithValue("@Alm", idAlmacen);
            cmd.Parameters.AddWithValue("@Iat", idArticuloTalla);
            cmd.Parameters.AddWithValue("@Delta", delta);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Uses the same per-column cache as the other optional columns.
        /// </summary>
        private static bool MovimientosTieneColumnaTalla(SqlTransaction trx)
            => MovimientosTieneColumna(trx, "id_articulo_talla");

        /// <summary>
        /// Null until first checked, then fixed for the life of the process, so later schema
        /// changes are not seen.
        /// </summary>
        private static bool? _existTieneCostos;
        private static bool ExistenciasTieneColumnasCosto(SqlTransaction trx)
        {
            if (_existTieneCostos.HasValue) return _existTieneCostos.Value;
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Existencias','CostoUltimo') IS NULL " +
                "OR COL_LENGTH('dbo.Existencias','CostoPromedio') IS NULL THEN 0 ELSE 1 END",
                trx.Connection!, trx);
            // Yields true only when both CostoUltimo and CostoPromedio exist.
            _existTieneCostos = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            return _existTieneCostos.Value;
        }

        /// <summary>
        /// Answers from the cache when possible. Otherwise it asks COL_LENGTH inside trx and stores
        /// the result per column name for the life of the process.
        /// </summary>
        private static bool MovimientosTieneColumna(SqlTransaction trx, string columna)
        {
            if (_movColumnas.TryGetValue(columna, out var cached)) return cached;

            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.movimientos_inventario', @c) IS NULL THEN 0 ELSE 1 END",
                trx.Connection!, trx);
            cmd.Parameters.AddWithValue("@c", columna);
            bool existe = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            _movColumnas[columna] = existe;
            return existe;
        }
    }
}
