using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Compras;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    public static partial class InventarioService
    {
        /// <summary>
        /// Inserta un renglón en movimientos_inventario (kardex). Las columnas opcionales
        /// (auxiliar, folio, tienda/caja, precio de venta, causa de merma, folio destino,
        /// referencia, artículo compuesto y snapshots de costo) solo se escriben si la base
        /// las tiene y, cuando aplica, si el valor viene informado.
        /// </summary>
        private static void InsertarMovimientoInventario(
            char   tipoMovimiento,
            int    idArticulo,
            int    idAlmacen,
            decimal cantidad,
            decimal existenciaAnterior,
            decimal existenciaNueva,
            int?   idDocumento,
            string origenDocumento,
            int    idUsuario,
            string observaciones,
            SqlTransaction trx,
            decimal? cantidadAuxiliar = null,
            decimal? existenciaAuxAnterior = null,
            decimal? existenciaAuxNueva = null,
            string folio = null,
            decimal? precioVenta = null,
            int? idCausaMerma = null,
            string folioDestino = null,
            string referencia = null,
            int? idArticuloCompuesto = null)
        {
            // Each optional column is written only when the database has it. The auxiliary columns
            // are checked through cantidad_auxiliar alone, so all three are assumed to exist
            // together.
            bool tieneAux      = cantidadAuxiliar.HasValue && MovimientosTieneColumnasAux(trx);
            string colAux      = tieneAux ? ", cantidad_auxiliar, existencia_aux_anterior, existencia_aux_nueva" : "";
            string valAux      = tieneAux ? ", @cantidad_auxiliar, @existencia_aux_anterior, @existencia_aux_nueva" : "";
            bool tieneFolio    = !string.IsNullOrWhiteSpace(folio) && MovimientosTieneColumnaFolio(trx);
            string colFolio    = tieneFolio ? ", folio" : "";
            string valFolio    = tieneFolio ? ", @folio" : "";
            // Sello de tienda y caja: 0/NULL → NULL.
            int? idTienda = Program.IdTienda > 0 ? Program.IdTienda : (int?)null;
            int? idCaja   = Program.IdCaja.HasValue && Program.IdCaja.Value > 0 ? Program.IdCaja.Value : (int?)null;
            // Store and till columns are added whenever they exist, even if the value is NULL.
            // This differs from the other optional columns, which also need a value.
            bool tieneTienda = MovimientosTieneColumna(trx, "id_tienda");
            bool tieneCaja   = MovimientosTieneColumna(trx, "id_caja");
            string colTC = (tieneTienda ? ", id_tienda" : "") + (tieneCaja ? ", id_caja" : "");
            string valTC = (tieneTienda ? ", @id_tienda" : "") + (tieneCaja ? ", @id_caja" : "");
            // precio_venta: solo si se registro el argumento y la columna existe (bases sin
            // la columna siguen registrando el movimiento sin ella).
            bool tieneMovPrecio = precioVenta.HasValue && MovimientosTieneColumna(trx, "precio_venta");
            string colMovPrecio = tieneMovPrecio ? ", precio_venta" : "";
            string valMovPrecio = tieneMovPrecio ? ", @precio_venta" : "";
            // id_causa_merma: causa de la merma, si se pasó y la columna existe.
            bool tieneCausa   = idCausaMerma.HasValue && MovimientosTieneColumna(trx, "id_causa_merma");
            string colCausa   = tieneCausa ? ", id_causa_merma" : "";
            string valCausa   = tieneCausa ? ", @id_causa_merma" : "";
            bool tieneFolioDestino = !string.IsNullOrWhiteSpace(folioDestino) && MovimientosTieneColumna(trx, "folio_destino");
            string colFolioDestino = tieneFolioDestino ? ", folio_destino" : "";
            string valFolioDestino = tieneFolioDestino ? ", @folio_destino" : "";
            // ParaGuardar decides whether the reference is stored. When it returns null, the
            // column and its parameter are both left out.
            string refSello   = ReferenciaCompra.ParaGuardar(referencia);
            bool tieneReferencia = refSello != null && MovimientosTieneColumna(trx, "referencia");
            string colReferencia = tieneReferencia ? ", referencia" : "";
            string valReferencia = tieneReferencia ? ", @referencia" : "";
            // id_articulo_compuesto: solo si se pasó y la columna existe; si no, queda NULL.
            bool tieneArtComp = idArticuloCompuesto.HasValue && MovimientosTieneColumna(trx, "id_articulo_compuesto");
            string colArtComp = tieneArtComp ? ", id_articulo_compuesto" : "";
            string valArtComp = tieneArtComp ? ", @id_articulo_compuesto" : "";

            // Cost snapshots need both snapshot columns in the ledger and both cost columns in
            // Existencias. The snapshot is an expression over the warehouse's current cost, not a
            // parameter.
            bool tieneCostos = MovimientosTieneColumna(trx, "CostoUltimoSnap")
                            && MovimientosTieneColumna(trx, "CostoPromedioSnap")
                            && ExistenciasTieneColumnasCosto(trx);
            string colSnap = tieneCostos ? ", CostoUltimoSnap, CostoPromedioSnap" : "";
            // Snapshots del costo último y promedio del almacén al instante del movimiento.
            string snapExpr = tieneCostos
                ? ", " + CostoMovimientoSql.CostoDelAlmacen("CostoUltimo", "@id_articulo", "@id_almacen") + ", "
                       + CostoMovimientoSql.CostoDelAlmacen("CostoPromedio", "@id_articulo", "@id_almacen")
                : "";

            // Column and value fragments are appended in the same order. Any new optional column
            // must be added at the same position in both lists.
            using var cmd = new SqlCommand(
                $@"
                INSERT INTO movimientos_inventario
                    (fecha, tipo_movimiento, id_articulo, id_almacen, cantidad,
                     existencia_anterior, existencia_nueva, id_documento, origen_documento,
                     usuario_id, observaciones{colAux}{colFolio}{colTC}{colMovPrecio}{colCausa}{colFolioDestino}{colReferencia}{colArtComp}{colSnap})
                VALUES
                    ({HorarioSistema.SqlAhora()}, @tipo_movimiento, @id_articulo, @id_almacen, @cantidad,
                     @existencia_anterior, @existencia_nueva, @id_documento, @origen_documento,
                     @usuario_id, @observaciones{valAux}{valFolio}{valTC}{valMovPrecio}{valCausa}{valFolioDestino}{valReferencia}{valArtComp}{snapExpr})", trx.Connection, trx);

            // Every parameter is added only under the same flag that added its placeholder. An
            // unused parameter would be harmless, but a missing one makes the INSERT fail.
            if (tieneFolio) cmd.Parameters.Add("@folio", SqlDbType.NVarChar, 50).Value = folio.Trim();
            if (tieneTienda) cmd.Parameters.Add("@id_tienda", SqlDbType.Int).Value = (object?)idTienda ?? DBNull.Value;
            if (tieneCaja) cmd.Parameters.Add("@id_caja", SqlDbType.Int).Value = (object?)idCaja ?? DBNull.Value;
            if (tieneMovPrecio) cmd.Parameters.Add("@precio_venta", SqlDbType.Decimal).Value = precioVenta!.Value;
            if (tieneCausa) cmd.Parameters.Add("@id_causa_merma", SqlDbType.Int).Value = idCausaMerma!.Value;
            if (tieneFolioDestino) cmd.Parameters.Add("@folio_destino", SqlDbType.NVarChar, 30).Value = folioDestino.Trim();
            if (tieneReferencia) cmd.Parameters.Add("@referencia", SqlDbType.NVarChar, 120).Value = refSello!;
            if (tieneArtComp) cmd.Parameters.Add("@id_articulo_compuesto", SqlDbType.Int).Value = idArticuloCompuesto!.Value;
            cmd.Parameters.AddWithValue("@tipo_movimiento",     tipoMovimiento.ToString());
            cmd.Parameters.AddWithValue("@id_articulo",         idArticulo);
            cmd.Parameters.AddWithValue("@id_almacen",          idAlmacen);
            cmd.Parameters.AddWithValue("@cantidad",            cantidad);
            cmd.Parameters.AddWithValue("@existencia_anterior", existenciaAnterior);
            cmd.Parameters.AddWithValue("@existencia_nueva",    existenciaNueva);
            cmd.Parameters.Add("@id_documento", SqlDbType.Int).Value    = idDocumento.HasValue ? (object)idDocumento.Value : DBNull.Value;
            // Empty or whitespace origin and notes are stored as NULL, not as empty text.
            cmd.Parameters.Add("@origen_documento", SqlDbType.NVarChar, 30).Value = string.IsNullOrWhiteSpace(origenDocumento) ? DBNull.Value : (object)origenDocumento;
            cmd.Parameters.AddWithValue("@usuario_id",          idUsuario);
            cmd.Parameters.Add("@observaciones", SqlDbType.NVarChar, 500).Value = string.IsNullOrWhiteSpace(observaciones) ? DBNull.Value : (object)observaciones;
            if (tieneAux)
            {
                cmd.Parameters.AddWithValue("@cantidad_auxiliar",      cantidadAuxiliar!.Value);
                cmd.Parameters.AddWithValue("@existencia_aux_anterior", (object?)existenciaAuxAnterior ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@existencia_aux_nueva",    (object?)existenciaAuxNueva    ?? DBNull.Value);
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Registra la entrada de un traspaso en el almacén indicado, con el origen
        /// sellado como traspaso. Con talla, delega en MovimientoTallaService; sin talla,
        /// actualiza la existencia y registra el movimiento en el kardex.
        /// Cantidades menores o iguales a cero se ignoran.
        /// </summary>
        public static void RegistrarEntradaDeTraspasoEnTrx(
            int idArticulo, int? idArticuloTalla, int idAlmacen, decimal cantidad,
            string origenDocumento, string folio, string folioDestino,
            string observaciones, string referencia, int idUsuario, SqlTransaction trx)
        {
            // Zero and negative quantities return without reading, locking or writing anything.
            if (cantidad <= 0m)
                return;
            // The origin is stamped once, so the size path and the size-less path record the same
            // origin text.
            string origen = IxriZo.Core.Inventario.OrigenTraspaso.Sello(origenDocumento);
            // With a size, the movement goes entirely through MovimientoTallaService. The
            // size-less stock row and the ledger insert below are not touched.
            if (idArticuloTalla.HasValue)
            {
                // Por talla: el movimiento se registra en el renglón de esa talla.
                MovimientoTallaService.RegistrarMovimientoTalla('E',
                    idArticulo, idAlmacen, idArticuloTalla.Value, cantidad, null, origen, idUsuario, observaciones, trx, false, null,
                    folio: folio, referencia: referencia, folioDestino: folioDestino);
                return;
            }
            // The previous stock must be read before ActualizarExistencias. The ledger row stores
            // both sides, for example 12 before and 12 + 3 = 15 after an entry of 3.
            decimal existenciaAnterior = ObtenerExistenciaEnTrx(idArticulo, idAlmacen, trx);
            // The +1 sign marks this as an entry. The derived auxiliary delta and the auxiliary
            // before and after values feed both the stock update and the ledger row.
            var aux = AuxDerivado(idArticulo, idAlmacen, cantidad, +1, trx);
            // permitirArticuloConTallas is false here, so a size-less transfer of an article sold
            // by size raises error 51203. The whole transaction then fails, and nothing is logged
            // in the ledger.
            ActualizarExistencias(idArticulo, idAlmacen, cantidad, trx, aux.DeltaAux, permitirArticuloConTallas: false);
            InsertarMovimientoInventario('E', idArticulo, idAlmacen, cantidad,
                existenciaAnterior, existenciaAnterior + cantidad, null, origen, idUsuario,
                observaciones, trx, aux.CantAux, aux.ExistAuxAnt, aux.ExistAuxNueva, folio,
                referencia: referencia,
                folioDestino: folioDestino);
        }

        /// <summary>
        /// Suma el delta a la existencia del almacén, con upsert: si no hay renglón
        /// principal (sin talla), lo crea con el delta.
        /// Se llama desde cada flujo dentro de su transacción existente.
        ///
        /// Si <paramref name="deltaAuxiliar"/> se pasa y la columna ExistenciaAuxiliar
        /// existe, también la actualiza (suma el delta auxiliar al valor actual).
        ///
        /// REGLA: salvo con <paramref name="permitirArticuloConTallas"/>=true, un
        /// movimiento de un artículo que maneja tallas se rechaza (THROW 51203) antes
        /// de tocar nada, porque no indica la talla.
        /// </summary>
        private static void ActualizarExistencias(
            int idArticulo,
            int idAlmacen,
            decimal delta,
            SqlTransaction trx,
            decimal? deltaAuxiliar = null,
            bool permitirArticuloConTallas = false)
        {
            bool tieneAux    = deltaAuxiliar.HasValue && ExistenciasTieneColumnaAux(trx);
            string setAux    = tieneAux ? ", ExistenciaAuxiliar = ExistenciaAuxiliar + @DeltaAux" : "";
            string colAux    = tieneAux ? ", ExistenciaAuxiliar" : "";
            string valAux    = tieneAux ? ", @DeltaAux" : "";
            bool tieneTalla  = ExistenciasTieneColumnaTalla(trx);

            // Con la columna IdArticuloTalla, el UPDATE se limita al renglón principal (sin talla).
            string tallaClause = tieneTalla ? " AND IdArticuloTalla IS NULL" : "";

            // This check runs in the same batch as the UPDATE, so THROW 51203 aborts before the
            // stock row is touched. It is skipped entirely when the caller allows sized articles
            // or when no article in the database is sold by size.
            string preChequeCompuesto = (!permitirArticuloConTallas && HayArticulosConTallas(trx))
                ? @"
                IF EXISTS (SELECT 1 FROM dbo.Articulos
                            WHERE IdArticulo = @IdArticulo AND ISNULL(ManejaTallas, 0) = 1)
                BEGIN
                    DECLARE @msgTalla NVARCHAR(600) = CONCAT(
                        N'El artículo ',
                        ISNULL((SELECT CONCAT(Clave, N' - ', Nombre) FROM dbo.Articulos WHERE IdArticulo = @IdArticulo),
                               CONCAT(N'#', @IdArticulo)),
                        N' se maneja POR TALLA y este movimiento no dice cuál. Regístrelo desde Movimientos de inventario, ',
                        N'que pregunta la talla. Sin ella, la mercancía quedaría en un renglón que los reportes por talla ',
                        N'no ven, y la venta de esa talla se trabaría por falta de existencia.');
                    THROW 51203, @msgTalla, 1;
                END
                " : "";
            // The UPDLOCK and SERIALIZABLE hints hold the key range until the transaction ends. A
            // concurrent caller therefore waits on the UPDATE instead of also finding zero rows,
            // and both cannot insert a duplicate main row.
            string sql = $@"{preChequeCompuesto}
                UPDATE Existencias WITH (UPDLOCK, SERIALIZABLE)
                SET Existencia = Existencia + @Delta{setAux},
                    FechaUltimoMovimiento = {HorarioSistema.SqlAhora()}
                WHERE IdArticulo = @IdArticulo AND IdAlmacen = @IdAlmacen{tallaClause};

                IF @@ROWCOUNT = 0
                BEGIN
                    INSERT INTO Existencias (IdArticulo, IdAlmacen, Existencia, ExistenciaMinima, ExistenciaMaxima, FechaUltimoMovimiento{colAux})
                    VALUES (@IdArticulo, @IdAlmacen, @Delta, 0, 0, {HorarioSistema.SqlAhora()}{valAux});
                END";

            using var cmd = new SqlCommand(sql, trx.Connection, trx);
            cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
            cmd.Parameters.AddWithValue("@IdAlmacen",  idAlmacen);
            cmd.Parameters.AddWithValue("@Delta",      delta);
            if (tieneAux)
                cmd.Parameters.AddWithValue("@DeltaAux", deltaAuxiliar!.Value);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Verifica (con caché) si movimientos_inventario tiene las columnas auxiliares
        /// (cantidad_auxiliar, existencia_aux_anterior, existencia_aux_nueva).
        /// </summary>
        private static bool MovimientosTieneColumnasAux(SqlTransaction trx)
        {
            // The result is cached in a static field for the life of the process. A column added
            // to the database later is seen only after a restart.
            if (_movTieneAux.HasValue) return _movTieneAux.Value;
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.movimientos_inventario','cantidad_auxiliar') IS NULL THEN 0 ELSE 1 END",
                trx.Connection, trx);
            _movTieneAux = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            return _movTieneAux.Value;
        }

        private static bool MovimientosTieneColumnaFolio(SqlTransaction trx)
        {
            if (_movTieneFolio.HasValue) return _movTieneFolio.Value;
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.movimientos_inventario','folio') IS NULL THEN 0 ELSE 1 END",
                trx.Connection, trx);
            _movTieneFolio = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            return _movTieneFolio.Value;
        }

        /// <summary>
        /// Verifica si movimientos_inventario trae una columna (caché por nombre).
        /// </summary>
        private static bool MovimientosTieneColumna(SqlTransaction trx, string columna)
            => MovimientosTieneColumna(trx.Connection, trx, columna);

        private static bool MovimientosTieneColumna(SqlConnection cnn, SqlTransaction? trx, string columna)
        {
            // The cache is per column name and shared by all callers, whether or not they run
            // inside a transaction.
            if (_movCols.TryGetValue(columna, out var cached)) return cached;
            // Without a transaction, the command runs on the plain connection. BuscarFolios uses
            // this path with its own connection.
            using var cmd = trx == null
                ? new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.movimientos_inventario',@c) IS NULL THEN 0 ELSE 1 END", cnn)
                : new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.movimientos_inventario',@c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@c", columna);
            bool v = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            _movCols[columna] = v;
            return v;
        }

        /// <summary>
        /// Lista los folios de documentos capturados en un periodo, agrupando el kardex
        /// por folio, con filtros OPCIONALES de tipo, almacén, tienda y caja; devuelve
        /// Folio, Fecha, Tipo, Usuario, Entidad, Lineas y Unidades, ordenado por Fecha DESC.
        /// El tipo 'Compra' se arma desde la tabla Compras e incluye además Total.
        /// La consulta va parametrizada; ante un error devuelve la tabla vacía.
        /// </summary>
        public static DataTable BuscarFolios(DateTime desde, DateTime hasta, string? tipo,
                                             int? idAlmacen, int? idTienda, int? idCaja)
        {
            var dt = new DataTable();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("BuscarFolios");

                // 'Compra' is matched regardless of case, and it takes a separate query and
                // returns early.
                bool esCompra = string.Equals(tipo, "Compra", StringComparison.OrdinalIgnoreCase);
                // El nombre del usuario se arma con las columnas que la tabla Usuarios tenga.
                string colUsuario = ExprNombreUsuario(cnn, "u");

                // Compras no viven en el kardex, así que la rama se arma desde la tabla
                // Compras (folio + fecha de recepción + proveedor + totales), con los mismos
                // filtros de fecha/tienda que el resto.
                if (esCompra)
                {
                    // Fecha = fecha de RECEPCIÓN (cuando entró la mercancía), no la de creación.
                    string fechaCompra = ColExisteCnn(cnn, "Compras", "FechaRecepcion")
                        ? "ISNULL(c.FechaRecepcion, CAST(c.Fecha AS DATETIME))"
                        : "CAST(c.Fecha AS DATETIME)";
                    // The date range filters on c.Fecha, while the Fecha column shown may be the
                    // reception date. A row can therefore show a date outside the range.
                    var sbC = new System.Text.StringBuilder($@"
SELECT c.Folio AS Folio, {fechaCompra} AS Fecha, 'Compra' AS Tipo,
       ISNULL({colUsuario},'') AS Usuario, ISNULL(p.Nombre,'') AS Entidad,
       (SELECT COUNT(*) FROM dbo.DetalleCompras dc WHERE dc.IdCompra = c.IdCompra) AS Lineas,
       (SELECT ISNULL(SUM(dc.Cantidad),0) FROM dbo.DetalleCompras dc WHERE dc.IdCompra = c.IdCompra) AS Unidades,
       ISNULL(c.Total,0) AS Total
FROM dbo.Compras c
LEFT JOIN dbo.Proveedores p ON p.IdProveedor = c.IdProveedor
LEFT JOIN dbo.Usuarios u ON u.IdUsuario = c.IdUsuario
WHERE c.Folio IS NOT NULL AND c.Fecha >= @desde AND c.Fecha < @hasta");
                    // Filtro por tienda solo si la tabla Compras lleva IdTienda.
                    bool cTiendaCol = ColExisteCnn(cnn, "Compras", "IdTienda");
                    // The store filter is added only when the id is positive and Compras has
                    // IdTienda. Otherwise it is ignored rather than failing. The warehouse and
                    // till filters never apply to purchases.
                    if ((idTienda ?? 0) > 0 && cTiendaCol) sbC.Append(" AND c.IdTienda = @tienda");
                    sbC.Append(" ORDER BY Fecha DESC, c.Folio DESC");
                    using var cmdC = new SqlCommand(sbC.ToString(), cnn);
                    cmdC.Parameters.AddWithValue("@desde", desde);
                    cmdC.Parameters.AddWithValue("@hasta", hasta);
                    if ((idTienda ?? 0) > 0 && cTiendaCol) cmdC.Parameters.AddWithValue("@tienda", idTienda!.Value);
                    new SqlDataAdapter(cmdC).Fill(dt);
                    return dt;
                }

                bool tieneTienda = MovimientosTieneColumna(cnn, null, "id_tienda");
                bool tieneCaja   = MovimientosTieneColumna(cnn, null, "id_caja");
                // Rows are grouped by folio, and Tipo and Entidad take the MAX per folio. A folio
                // spanning several warehouses shows only one of them. Unidades is a plain sum, so
                // entries and exits with signed quantities net out.
                var sb = new System.Text.StringBuilder($@"
SELECT mi.folio AS Folio, MIN(mi.fecha) AS Fecha, MAX(mi.origen_documento) AS Tipo,
       MAX(ISNULL({colUsuario},'')) AS Usuario, MAX(ISNULL(al.Nombre,'')) AS Entidad,
       COUNT(*) AS Lineas, SUM(mi.cantidad) AS Unidades
FROM dbo.movimientos_inventario mi
LEFT JOIN dbo.Almacenes al ON al.IdAlmacen = mi.id_almacen
LEFT JOIN dbo.Usuarios u ON u.IdUsuario = mi.usuario_id
WHERE mi.folio IS NOT NULL AND mi.fecha >= @desde AND mi.fecha < @hasta");
                // Each optional filter is appended under the same condition that later adds its
                // parameter. Null, zero or negative ids mean no filter.
                if (!string.IsNullOrWhiteSpace(tipo)) sb.Append(" AND mi.origen_documento = @tipo");
                if ((idAlmacen ?? 0) > 0) sb.Append(" AND mi.id_almacen = @alm");
                if ((idTienda ?? 0) > 0 && tieneTienda) sb.Append(" AND mi.id_tienda = @tienda");
                if ((idCaja ?? 0) > 0 && tieneCaja) sb.Append(" AND mi.id_caja = @caja");
                // Fecha is the earliest movement of the folio, and the list orders by it.
                sb.Append(" GROUP BY mi.folio ORDER BY MIN(mi.fecha) DESC");

                using var cmd = new SqlCommand(sb.ToString(), cnn);
                cmd.Parameters.AddWithValue("@desde", desde);
                cmd.Parameters.AddWithValue("@hasta", hasta);
                if (!string.IsNullOrWhiteSpace(tipo)) cmd.Parameters.AddWithValue("@tipo", tipo);
                if ((idAlmacen ?? 0) > 0) cmd.Parameters.AddWithValue("@alm", idAlmacen!.Value);
                if ((idTienda ?? 0) > 0 && tieneTienda) cmd.Parameters.AddWithValue("@tienda", idTienda!.Value);
                if ((idCaja ?? 0) > 0 && tieneCaja) cmd.Parameters.AddWithValue("@caja", idCaja!.Value);
                new SqlDataAdapter(cmd).Fill(dt);
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[InventarioService.BuscarFolios] " + ex.Message); }
            return dt;
        }

        /// <summary>
        /// COALESCE sobre las columnas de nombre que la tabla Usuarios realmente tenga
        /// (para el alias dado), o '' si ninguna existe.
        /// </summary>
        private static string ExprNombreUsuario(SqlConnection cnn, string alias)
        {
            var disponibles = new List<string>();
            foreach (var c in new[] { "NombreCompleto", "Nombre", "Usuario" })
                if (ColExisteCnn(cnn, "Usuarios", c)) disponibles.Add(alias + ".[" + c + "]");
            // The column order sets priority: NombreCompleto, then Nombre, then Usuario. If none
            // of them exists, the expression is the literal ''.
            return disponibles.Count == 0 ? "''" : "COALESCE(" + string.Join(",", disponibles) + ",'')";
        }

        /// <summary>Existencia de tabla.columna con una conexión dada (COL_LENGTH).</summary>
        private static bool ColExisteCnn(SqlConnection cnn, string tabla, string columna)
        {
            // A failed check counts as "column absent", so callers drop the optional part instead
            // of failing.
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        private static bool ExistenciasTieneColumnaAux(SqlTransaction trx)
        {
            if (_existTieneAux.HasValue) return _existTieneAux.Value;
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Existencias','ExistenciaAuxiliar') IS NULL THEN 0 ELSE 1 END",
                trx.Connection, trx);
            _existTieneAux = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            return _existTieneAux.Value;
        }

        private static bool ExistenciasTieneColumnasCosto(SqlTransaction trx)
        {
            // Both cost columns must exist. If one is missing, the result is false.
            if (_existTieneCostos.HasValue) return _existTieneCostos.Value;
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Existencias','CostoUltimo') IS NULL OR COL_LENGTH('dbo.Existencias','CostoPromedio') IS NULL THEN 0 ELSE 1 END",
                trx.Connection, trx);
            _existTieneCostos = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            return _existTieneCostos.Value;
        }

        private static bool ExistenciasTieneColumnaTalla(SqlTransaction trx)
        {
            if (_existTieneTalla.HasValue) return _existTieneTalla.Value;
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Existencias','IdArticuloTalla') IS NULL THEN 0 ELSE 1 END",
                trx.Connection, trx);
            _existTieneTalla = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            return _existTieneTalla.Value;
        }

        // Caché: ¿la BD tiene la columna Articulos.ManejaTallas?
        private static bool ArticulosTieneColumnaManejaTallas(SqlTransaction trx)
        {
            if (_artTieneManejaTallas.HasValue) return _artTieneManejaTallas.Value;
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Articulos','ManejaTallas') IS NULL THEN 0 ELSE 1 END",
                trx.Connection, trx);
            _artTieneManejaTallas = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            return _artTieneManejaTallas.Value;
        }

        /// <summary>
        /// ¿Hay algún artículo con ManejaTallas = 1? El resultado queda en caché; si la
        /// consulta falla, se asume que sí.
        /// </summary>
        private static bool HayArticulosConTallas(SqlTransaction trx)
        {
            // Only a positive or negative answer is cached. Marking an article as sold by size
            // after a false result needs InvalidarCacheTallas, or the check stays off.
            if (_hayArticulosConTallas.HasValue) return _hayArticulosConTallas.Value;
            // Without the ManejaTallas column, no article can be sized, and false is cached
            // permanently.
            if (!ArticulosTieneColumnaManejaTallas(trx))
            {
                _hayArticulosConTallas = false;
                return false;
            }
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.Articulos WHERE ISNULL(ManejaTallas,0) = 1) THEN 1 ELSE 0 END",
                    trx.Connection, trx);
                _hayArticulosConTallas = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[InventarioService] HayArticulosConTallas: " + ex.Message);
                // A failed query caches true, which enables the size check. The per-article test
                // inside the batch then decides.
                _hayArticulosConTallas = true; // ante la duda, se aplica la validación por talla
            }
            return _hayArticulosConTallas.Value;
        }

        // Olvida la caché de HayArticulosConTallas: el siguiente movimiento vuelve a consultar.
        internal static void InvalidarCacheTallas() => _hayArticulosConTallas = null;

        #region Existencia por talla (consultas vivas)

        // Existencia de UN renglón de talla (Existencias por (art, alm, talla)).
        // 0 si el renglón no existe o no se pudo leer.
        internal static decimal ObtenerExistenciaDeTalla(int idArticulo, int idAlmacen, int idArticuloTalla)
            => LeerExistenciaDeTalla(idArticulo, idAlmacen, idArticuloTalla) ?? 0m;

        // Leída viva del renglón; devuelve null si la lectura falla fuera de una transacción.
        internal static decimal? LeerExistenciaDeTalla(int idArticulo, int idAlmacen, int idArticuloTalla, SqlTransaction? trx = null)
        {
            // Si hay trx, se usa su conexión y no se abre una nueva.
            try
            {
                using SqlConnection? cnn = trx == null ? SqlConnectionFactory.OpenNew("LeerExistenciaDeTalla") : null;
                // With a transaction, its connection is used and cnn stays null. The using
                // statement then disposes nothing.
                var conn = trx?.Connection ?? cnn;
                using var cmd = new SqlCommand(@"
                    SELECT ISNULL(Existencia, 0) FROM dbo.Existencias
                    WHERE IdArticulo = @Art AND IdAlmacen = @Alm AND IdArticuloTalla = @Iat", conn, trx);
                cmd.Parameters.AddWithValue("@Art", idArticulo);
                cmd.Parameters.AddWithValue("@Alm", idAlmacen);
                cmd.Parameters.AddWithValue("@Iat", idArticuloTalla);
                var r = cmd.ExecuteScalar();
                // A missing row also returns 0, so null means only that a read failed outside a
                // transaction. Inside a transaction, exceptions propagate.
                return r != null && r != DBNull.Value ? Convert.ToDecimal(r) : 0m;
            }
            catch (Exception ex) when (trx == null)
            {
                IxriZo.Helpers.AppLogger.Debug("[InventarioService] LeerExistenciaDeTalla: " + ex.Message);
                return null;
            }
        }

        // Misma lectura dentro de la transacción (UPDLOCK).
        private static decimal ObtenerExistenciaDeTallaEnTrx(int idArticulo, int idAlmacen, int idArticuloTalla, SqlTransaction trx)
        {
            // UPDLOCK keeps the row from changing until the transaction ends, so a later write can
            // rely on the value read. A missing row reads as 0.
            using var cmd = new SqlCommand(@"
                SELECT ISNULL(Existencia, 0)
                FROM Existencias WITH (UPDLOCK, ROWLOCK)
                WHERE IdArticulo = @Art AND IdAlmacen = @Alm AND IdArticuloTalla = @Iat", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@Art", idArticulo);
            cmd.Parameters.AddWithValue("@Alm", idAlmacen);
            cmd.Parameters.AddWithValue("@Iat", idArticuloTalla);
            var r = cmd.ExecuteScalar();
            return r != null && r != DBNull.Value ? Convert.ToDecimal(r) : 0m;
        }

        #endregion
    }
}
