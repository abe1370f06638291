/*
 * Saves sales documents with direct SQL inside a transaction supplied by the caller: sale and
 * quote headers, plus lines for sales, orders and quotes. Before each insert the code reads the
 * schema with OBJECT_ID, COL_LENGTH or sys.columns. It then builds column and value lists that
 * include optional columns only when the table has them, so one code path serves databases with
 * different layouts. Header inserts return the new identity, which is the id that line inserts
 * take; every command here uses the transaction's connection. A static dictionary remembers
 * columns already found to exist, and two helpers read a quote's seller on their own connection
 * and select it in the seller combo.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraPrinting;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.BandedGrid;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Core.Ventas;
using IxriZo.Articulos;
using IxriZo.Inventario;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm, IxriZo.Recargas.IAvisoRecargas, IxriZo.Actualizacion.IDocumentoEnCurso
    {
        #region Guardado directo del documento

        /// <summary>
        /// Devuelve el nombre de la tabla de detalle de pedidos que existe en esta base.
        /// </summary>
        private string ResolverTablaDetallePedido(SqlTransaction trx)
        {
            // Candidates are tried in this order and the first that exists as a user table ('U')
            // wins, so a base with both DetailPedidos and DetallePedidos uses DetailPedidos.
            // OBJECT_ID yields NULL for a missing name, which the CASE turns into 0.
            foreach (string candidata in new[] { "DetailPedidos", "DetallePedidos", "PedidosDetalle" })
            {
                using (var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@tb, 'U') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx))
                {
                    cmd.Parameters.AddWithValue("@tb", "dbo." + candidata);
                    if (Convert.ToInt32(cmd.ExecuteScalar()) == 1)
                        return candidata;
                }
            }
            // Reached only when none of the three names exists; the exception propagates out of
            // the line insert while its transaction is still open.
            throw new InvalidOperationException("No existe tabla de detalle de pedidos.");
        }

        /// <summary>
        /// Inserta un renglon del pedido usando solo las columnas que tiene la tabla de detalle.
        /// </summary>
        private void InsertarDetallePedidoDirecto(SqlTransaction trx, int idPedido, int linea, int idArticulo, decimal cantidad, decimal precioUnitario, decimal descuento, decimal descuentoPropio, decimal subtotal, decimal iva, decimal total, bool precioManual, string observacion = null)
        {
            // The table name and its column set are looked up again on every call, so each order
            // line repeats these schema queries.
            string tabla = ResolverTablaDetallePedido(trx);
            HashSet<string> columnas = ColumnasDeTabla(trx, tabla);
            // Each role maps to the first matching name from its candidate list; a null result
            // means the table has no column for that role.
            string colIdPedido = BuscarColumnaExacta(columnas, new[] { "IdPedido", "id_pedido", "PedidoId" });
            string colLinea = BuscarColumnaExacta(columnas, new[] { "Linea", "Renglon" });
            string colIdArticulo = BuscarColumnaExacta(columnas, new[] { "IdArticulo", "id_articulo", "ArticuloId" });
            string colCantidad = BuscarColumnaExacta(columnas, new[] { "Cantidad", "Qty" });
            string colPrecio = BuscarColumnaExacta(columnas, new[] { "PrecioUnitario", "precio_unitario", "Precio" });
            string colDescuento = BuscarColumnaExacta(columnas, new[] { "Descuento", "Dcto" });
            string colDescuentoPropio = BuscarColumnaExacta(columnas, new[] { "DescuentoPropio", "descuento_propio", "DescPropio" });
            string colSubtotal = BuscarColumnaExacta(columnas, new[] { "Subtotal", "Importe" });
            string colIva = BuscarColumnaExacta(columnas, new[] { "IVA", "Impuesto" });
            string colTotal = BuscarColumnaExacta(columnas, new[] { "Total" });
            string colPrecioManual = BuscarColumnaExacta(columnas, new[] { "PrecioManual", "precio_manual" });
            string colObservacion = BuscarColumnaExacta(columnas, new[] { "Observacion" });

            // Only order id, article and quantity are mandatory; any other role may be missing
            // from the schema and the insert still runs.
            if (colIdPedido == null || colIdArticulo == null || colCantidad == null)
                throw new InvalidOperationException("La tabla de detalle de pedidos (" + tabla + ") no tiene las columnas mínimas (IdPedido, IdArticulo y Cantidad). Corra Administración → Verificar y reparar tablas.");

            var nombres = new List<string>();
            var parametros = new List<string>();
            // The command starts with empty text because cmd is handed to AgregarCampo together
            // with the two lists while they are built; the text is set only once both lists are
            // complete.
            using (var cmd = new SqlCommand(string.Empty, trx.Connection, trx))
            {
                // nombres and parametros grow in step, so the n-th column name pairs with the n-th
                // placeholder in the final INSERT.
                AgregarCampo(colIdPedido, "@IdPedido", idPedido, nombres, parametros, cmd);
                AgregarCampo(colLinea, "@Linea", linea, nombres, parametros, cmd);
                AgregarCampo(colIdArticulo, "@IdArticulo", idArticulo, nombres, parametros, cmd);
                AgregarCampo(colCantidad, "@Cantidad", cantidad, nombres, parametros, cmd);
                AgregarCampo(colPrecio, "@PrecioUnitario", precioUnitario, nombres, parametros, cmd);
                AgregarCampo(colDescuento, "@Descuento", descuento, nombres, parametros, cmd);
                AgregarCampo(colDescuentoPropio, "@DescuentoPropio", descuentoPropio, nombres, parametros, cmd);
                AgregarCampo(colSubtotal, "@Subtotal", subtotal, nombres, parametros, cmd);
                AgregarCampo(colIva, "@IVA", iva, nombres, parametros, cmd);
                AgregarCampo(colTotal, "@Total", total, nombres, parametros, cmd);
                AgregarCampo(colPrecioManual, "@PrecioManual", precioManual, nombres, parametros, cmd);
                AgregarCampo(colObservacion, "@Observacion", ObservacionParaGuardar(observacion), nombres, parametros, cmd);
                // Called after all known fields, so it receives the names and parameters already
                // collected for this table.
                CompletarObligatoriasNoConocidas(trx, tabla, cmd, nombres, parametros);
                // The statement text is assembled from the two lists only at this point; anything
                // added to them afterwards would not reach the database.
                cmd.CommandText = $"INSERT INTO dbo.[{tabla}] ({string.Join(", ", nombres)}) VALUES ({string.Join(", ", parametros)})";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserta el encabezado de la venta en dbo.Ventas y devuelve su Id.
        /// Las columnas opcionales solo se incluyen si existen en el esquema.
        /// </summary>
        private int InsertarVentaDirecta(SqlTransaction trx, decimal subtotal, decimal descuento, decimal iva, decimal total, int idFormaPago, decimal saldoPendiente, int idCliente)
        {
            // Each optional column of dbo.Ventas is probed through the transaction's connection
            // before the column list is built; these answers are not cached.
            bool tieneIdCaja = VentasColumnaExiste(trx, "IdCaja");
            bool tieneInicioCaptura = VentasColumnaExiste(trx, "FechaInicioCaptura");
            bool tieneDescuentoFormaPago = VentasColumnaExiste(trx, "DescuentoFormaPago");
            bool tieneIdAlmacen = VentasColumnaExiste(trx, "IdAlmacen");
            // Read once so the same value drives both the IdCaja parameter and the shift lookup
            // below.
            int? idCaja = Program.IdCaja;

            // columnas and valores must stay aligned index by index; each optional column below
            // adds its name and its placeholder in the same branch.
            var columnas = new List<string> { "Folio", "Fecha", "Hora", "IdTienda" };
            var valores = new List<string> { "@Folio", "@Fecha", "@Hora", "@IdTienda" };
            if (tieneIdCaja)
            {
                columnas.Add("IdCaja");
                valores.Add("@IdCaja");
            }
            columnas.AddRange(new[] { "IdCliente", "IdFormaPago", "IdUsuario", "Subtotal", "Descuento", "IVA", "Total", "SaldoPendiente", "Cancelada" });
            // Cancelada is written as the literal 0, so it has no parameter.
            valores.AddRange(new[] { "@IdCliente", "@IdFormaPago", "@IdUsuario", "@Subtotal", "@Descuento", "@IVA", "@Total", "@SaldoPendiente", "0" });
            if (tieneInicioCaptura)
            {
                columnas.Add("FechaInicioCaptura");
                valores.Add("@FechaInicioCaptura");
            }
            if (tieneDescuentoFormaPago)
            {
                columnas.Add("DescuentoFormaPago");
                valores.Add("@DescuentoFormaPago");
            }
            // The warehouse is included only when the column exists and a positive id is selected;
            // with 0 or less the column is left out of the INSERT.
            int idAlmacen = ObtenerIdAlmacenSeleccionado();
            if (tieneIdAlmacen && idAlmacen > 0)
            {
                columnas.Add("IdAlmacen");
                valores.Add("@IdAlmacen");
            }
            // Only Item4 of the returned tuple is used, as the cash-cut id; when it has no value
            // the IdCorteCaja column is not inserted.
            var turno = IxriZo.Cajas.CajaService.FragmentoTurnoVenta(trx.Connection, trx, Program.IdTienda, idCaja);
            if (turno.Item4.HasValue)
            {
                columnas.Add("IdCorteCaja");
                valores.Add("@IdCorteCaja");
            }

            // The INSERT and SCOPE_IDENTITY run in one batch, so the identity read by
            // ExecuteScalar is the one generated by this insert in the same scope.
            using (var cmd = new SqlCommand($"INSERT INTO Ventas ({string.Join(", ", columnas)}) VALUES ({string.Join(", ", valores)}); SELECT CAST(SCOPE_IDENTITY() AS INT);", trx.Connection, trx))
            {
                // Parameters are named, so the order they are added in does not matter; what
                // matters is that each conditional placeholder gets its parameter under the same
                // condition that added it above.
                if (turno.Item4.HasValue)
                    cmd.Parameters.AddWithValue("@IdCorteCaja", turno.Item4.Value);
                // The folio is obtained inside the same transaction as the insert.
                cmd.Parameters.AddWithValue("@Folio", FolioDeLaVentaEnTx(trx));
                // Fecha and Hora both take the value HorarioSistema.AhoraServidor returns through
                // the transaction.
                cmd.Parameters.AddWithValue("@Fecha", IxriZo.Configuracion.HorarioSistema.AhoraServidor(trx.Connection, trx));
                cmd.Parameters.AddWithValue("@Hora", IxriZo.Configuracion.HorarioSistema.AhoraServidor(trx.Connection, trx));
                cmd.Parameters.AddWithValue("@IdTienda", Program.IdTienda);
                if (tieneIdCaja)
                    cmd.Parameters.AddWithValue("@IdCaja", idCaja.HasValue ? (object)idCaja.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@IdCliente", idCliente);
                cmd.Parameters.AddWithValue("@IdFormaPago", idFormaPago);
                // Falls back to user id 1 when there is no current user.
                cmd.Parameters.AddWithValue("@IdUsuario", Program.UsuarioActual?.IdUsuario ?? 1);
                cmd.Parameters.AddWithValue("@Subtotal", subtotal);
                cmd.Parameters.AddWithValue("@Descuento", descuento);
                cmd.Parameters.AddWithValue("@IVA", iva);
                cmd.Parameters.AddWithValue("@Total", total);
                cmd.Parameters.AddWithValue("@SaldoPendiente", saldoPendiente);
                if (tieneInicioCaptura)
                    cmd.Parameters.AddWithValue("@FechaInicioCaptura", _inicioCaptura.HasValue ? (object)_inicioCaptura.Value : DBNull.Value);
                if (tieneDescuentoFormaPago)
                    cmd.Parameters.AddWithValue("@DescuentoFormaPago", DescuentoDeLaFormaDePago(descuento));
                if (tieneIdAlmacen && idAlmacen > 0)
                    cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen);
                // The SELECT casts the identity to INT and Convert.ToInt32 unboxes it as the new
                // Ventas id.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Parte del descuento del documento que corresponde a la forma de pago, en pesos.
        /// Nunca excede el descuento total del documento.
        /// </summary>
        private decimal DescuentoDeLaFormaDePago(decimal descuentoDocumento)
        {
            // Result is the smaller of the payment-method discount and the document discount, or 0
            // when either is zero or negative. Example: 50 against a document discount of 30 gives
            // 30; 20 against 30 gives 20; any value against 0 gives 0.
            try
            {
                decimal descFP = _descFormaPagoPesos;
                if (descFP <= 0m || descuentoDocumento <= 0m)
                    return 0m;
                return descFP > descuentoDocumento ? descuentoDocumento : descFP;
            }
            catch (Exception ex)
            {
                // Any exception is logged at debug level and treated as no payment-method
                // discount.
                AppLogger.Debug("[VentasFrm.DescuentoDeLaFormaDePago] " + ex.Message, null);
                return 0m;
            }
        }

        /// <summary>
        /// COL_LENGTH returns NULL when dbo.Ventas lacks the column, which arrives as DBNull; an
        /// error also counts as missing, so the optional column is simply left out of the insert.
        /// </summary>
        private static bool VentasColumnaExiste(SqlTransaction trx, string columna)
        {
            try
            {
                using (var cmd = new SqlCommand("SELECT COL_LENGTH('dbo.Ventas', @c)", trx.Connection, trx))
                {
                    cmd.Parameters.AddWithValue("@c", columna);
                    object r = cmd.ExecuteScalar();
                    return r != null && r != DBNull.Value;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message, null);
                return false;
            }
        }

        /// <summary>
        /// Inserta un renglon en dbo.DetalleVentas con el costo y las columnas opcionales del esquema.
        /// </summary>
        private void InsertarDetalleVentaDirecto(SqlTransaction trx, int idVenta, int linea, int idArticulo, decimal cantidad, decimal precioUnitario, decimal descuento, decimal subtotal, decimal iva, decimal total, decimal descuentoVolumen = 0m, decimal? tasaIvaLinea = null, bool esRegalo = false, string observacionLinea = null, int idPromocionRegalo = 0)
        {
            // CostoUnitario is filled by a SQL expression evaluated inside the INSERT; the
            // average-cost variant is used only when Existencias also has CostoPromedio.
            bool tieneCosto = ColumnaExisteTrx(trx, "DetalleVentas", "CostoUnitario");
            bool tieneCostoPromedio = tieneCosto && ColumnaExisteTrx(trx, "Existencias", "CostoPromedio");
            string colCosto = tieneCosto ? ", CostoUnitario" : "";
            // Example: Existencias rows of 0 and 12.5 for the article give MAX(NULLIF(...)) =
            // 12.5; if every row is 0 or none exist, the expression falls back to Articulos.Costo,
            // and to 0 when that is NULL or the article is absent. Both subqueries reuse the one
            // @IdArticulo parameter.
            string valCosto = !tieneCosto ? ""
                : tieneCostoPromedio
                    ? ", COALESCE((SELECT MAX(NULLIF(e.CostoPromedio,0)) FROM dbo.Existencias e WHERE e.IdArticulo=@IdArticulo), (SELECT a.Costo FROM dbo.Articulos a WHERE a.IdArticulo=@IdArticulo), 0)"
                    : ", ISNULL((SELECT a.Costo FROM dbo.Articulos a WHERE a.IdArticulo=@IdArticulo), 0)";

            // When DetalleVentas has snapshot columns, the cost snapshot for this article, the
            // selected warehouse and the quantity is captured in the same transaction before the
            // line is inserted.
            bool tieneSnapshot = IxriZo.Inventario.CostoSnapshotService.TablaTieneSnapshot(trx.Connection, trx, "DetalleVentas");
            IxriZo.Core.Inventario.CostoSnapshot snap = default;
            if (tieneSnapshot)
                snap = IxriZo.Inventario.CostoSnapshotService.Capturar(trx.Connection, trx, idArticulo, ObtenerIdAlmacenSeleccionado(), cantidad, true);
            string colSnap = tieneSnapshot ? ", CostoUltimoSnap, CostoPromedioSnap, CostoPepsSnap" : "";
            string valSnap = tieneSnapshot ? ", @CostoUltimoSnap, @CostoPromedioSnap, @CostoPepsSnap" : "";

            // Articulo con receta: el costo de la linea es el promedio de sus componentes
            if (tieneCosto && snap.DeReceta && snap.Promedio > 0m)
                valCosto = ", @CostoRecetaLinea";

            // Each optional fragment starts with ", " so it can be appended after Total even when
            // it is empty.
            bool tieneDescVolumen = ColumnaExisteTrx(trx, "DetalleVentas", "DescuentoVolumen");
            string colDescVolumen = tieneDescVolumen ? ", DescuentoVolumen" : "";
            string valDescVolumen = tieneDescVolumen ? ", @DescuentoVolumen" : "";
            bool tieneTasaIva = ColumnaExisteTrx(trx, "DetalleVentas", "TasaIvaLinea");
            string colTasaIva = tieneTasaIva ? ", TasaIvaLinea" : "";
            string valTasaIva = tieneTasaIva ? ", @TasaIvaLinea" : "";
            bool tieneEsRegalo = ColumnaExisteTrx(trx, "DetalleVentas", "EsRegalo");
            string colEsRegalo = tieneEsRegalo ? ", EsRegalo" : "";
            string valEsRegalo = tieneEsRegalo ? ", @EsRegalo" : "";
            bool tieneObservacion = ColumnaExisteTrx(trx, "DetalleVentas", "Observacion");
            string colObservacion = tieneObservacion ? ", Observacion" : "";
            string valObservacion = tieneObservacion ? ", @Observacion" : "";
            bool tienePromoRegalo = ColumnaExisteTrx(trx, "DetalleVentas", "IdPromocionRegalo");
            string colPromoRegalo = tienePromoRegalo ? ", IdPromocionRegalo" : "";
            string valPromoRegalo = tienePromoRegalo ? ", @IdPromocionRegalo" : "";

            // Column and value fragments are appended in the same order in both lists, which keeps
            // each column paired with its value.
            using (var cmd = new SqlCommand(
                $"INSERT INTO DetalleVentas (IdVenta, Linea, IdArticulo, Cantidad, PrecioUnitario, Descuento, Subtotal, IVA, Total{colCosto}{colSnap}{colDescVolumen}{colTasaIva}{colEsRegalo}{colObservacion}{colPromoRegalo}) " +
                $"VALUES (@IdVenta, @Linea, @IdArticulo, @Cantidad, @PrecioUnitario, @Descuento, @Subtotal, @IVA, @Total{valCosto}{valSnap}{valDescVolumen}{valTasaIva}{valEsRegalo}{valObservacion}{valPromoRegalo})",
                trx.Connection, trx))
            {
                // The volume discount is rounded to four decimals, e.g. 1.23456 becomes 1.2346;
                // zero or negative is stored as NULL.
                if (tieneDescVolumen)
                    cmd.Parameters.AddWithValue("@DescuentoVolumen", descuentoVolumen > 0m ? (object)Math.Round(descuentoVolumen, 4) : DBNull.Value);
                // colTasaIva is non-empty exactly when tieneTasaIva is true, matching the
                // placeholder added above; a rate without value is stored as NULL.
                if (colTasaIva.Length > 0)
                    cmd.Parameters.AddWithValue("@TasaIvaLinea", tasaIvaLinea.HasValue ? (object)tasaIvaLinea.Value : DBNull.Value);
                // EsRegalo is written as true or NULL, never as false.
                if (tieneEsRegalo)
                    cmd.Parameters.AddWithValue("@EsRegalo", esRegalo ? (object)true : DBNull.Value);
                // Non-positive promotion ids are stored as NULL.
                if (tienePromoRegalo)
                    cmd.Parameters.AddWithValue("@IdPromocionRegalo", idPromocionRegalo > 0 ? (object)idPromocionRegalo : DBNull.Value);
                // Blank observations become NULL; others are trimmed before saving.
                if (tieneObservacion)
                    cmd.Parameters.AddWithValue("@Observacion", !string.IsNullOrWhiteSpace(observacionLinea) ? (object)observacionLinea.Trim() : DBNull.Value);
                cmd.Parameters.AddWithValue("@IdVenta", idVenta);
                cmd.Parameters.AddWithValue("@Linea", linea);
                cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
                cmd.Parameters.AddWithValue("@Cantidad", cantidad);
                cmd.Parameters.AddWithValue("@PrecioUnitario", precioUnitario);
                cmd.Parameters.AddWithValue("@Descuento", descuento);
                cmd.Parameters.AddWithValue("@Subtotal", subtotal);
                cmd.Parameters.AddWithValue("@IVA", iva);
                cmd.Parameters.AddWithValue("@Total", total);
                if (tieneSnapshot)
                {
                    // Snapshot costs of zero or less are stored as NULL rather than 0.
                    cmd.Parameters.AddWithValue("@CostoUltimoSnap", snap.Ultimo > 0m ? (object)snap.Ultimo : DBNull.Value);
                    cmd.Parameters.AddWithValue("@CostoPromedioSnap", snap.Promedio > 0m ? (object)snap.Promedio : DBNull.Value);
                    cmd.Parameters.AddWithValue("@CostoPepsSnap", snap.Peps > 0m ? (object)snap.Peps : DBNull.Value);
                }
                // Same condition that put @CostoRecetaLinea into the VALUES list, so the parameter
                // exists exactly when it is referenced; for such an article the line cost is the
                // snapshot average instead of the SQL lookup.
                if (tieneCosto && snap.DeReceta && snap.Promedio > 0m)
                    cmd.Parameters.AddWithValue("@CostoRecetaLinea", snap.Promedio);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Revisa si existe una columna dentro de la transaccion; solo se cachean las que si existen.
        /// </summary>
        private static bool ColumnaExisteTrx(SqlTransaction trx, string tabla, string columna)
        {
            // The key is "tabla.columna" in a static dictionary shared by every call and form
            // instance; only positive answers are stored, so a missing column is queried again on
            // each call and is detected as soon as it exists.
            if (_columnaExisteEnTrx.ContainsKey(tabla + "." + columna))
                return true;
            try
            {
                using (var cmd = new SqlCommand("SELECT COL_LENGTH(@t, @c)", trx.Connection, trx))
                {
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@c", columna);
                    object r = cmd.ExecuteScalar();
                    // COL_LENGTH yields NULL for a missing table or column, so either case returns
                    // false.
                    bool existe = r != null && r != DBNull.Value;
                    if (existe)
                        _columnaExisteEnTrx[tabla + "." + columna] = true;
                    return existe;
                }
            }
            catch (Exception ex)
            {
                // Errors count as missing and are not cached.
                AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message, null);
                return false;
            }
        }

        /// <summary>
        /// Unlike the other probes, errors here are swallowed without logging and count as missing.
        /// </summary>
        private static bool ColumnaExisteCotizaciones(SqlTransaction trx, string columna)
        {
            try
            {
                using (var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Cotizaciones', @c) IS NULL THEN 0 ELSE 1 END", trx.Connection, trx))
                {
                    cmd.Parameters.AddWithValue("@c", columna);
                    // The ?? 0 turns a null scalar into 0, i.e. column absent.
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Vendedor guardado en la cotizacion; 0 si no hay o la base no tiene esa columna.
        /// </summary>
        private static int ObtenerVendedorDeCotizacion(int idCotizacion)
        {
            try
            {
                // Uses a connection of its own instead of a transaction, so no open transaction is
                // needed; it first checks that the IdVendedor column exists.
                using (SqlConnection cn = SqlConnectionFactory.OpenNew("ObtenerVendedorDeCotizacion"))
                using (var chk = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Cotizaciones','IdVendedor') IS NULL THEN 0 ELSE 1 END", cn))
                {
                    if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) != 1)
                        return 0;
                    // ISNULL maps a NULL seller to 0, and a quote id with no row gives a null
                    // scalar, also returned as 0.
                    using (var cmd = new SqlCommand("SELECT ISNULL(IdVendedor, 0) FROM dbo.Cotizaciones WHERE IdCotizacion = @id", cn))
                    {
                        cmd.Parameters.AddWithValue("@id", idCotizacion);
                        object r = cmd.ExecuteScalar();
                        return r == null || r == DBNull.Value ? 0 : Convert.ToInt32(r);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error is logged and yields 0, which SeleccionarVendedor ignores.
                AppLogger.Debug($"[VentasFrm] vendedor de cotización {idCotizacion}: {ex.Message}", null);
                return 0;
            }
        }

        private void SeleccionarVendedor(int idVendedor)
        {
            // Non-positive ids and a missing combo leave the current selection untouched.
            if (idVendedor <= 0 || txtVendedor == null) return;

            // Items are matched by the text prefix "id - ": for id 12 the prefix is "12 - ", so an
            // item starting "125 - " does not match. The first matching item wins.
            string prefijo = idVendedor + " - ";
            for (int i = 0; i < txtVendedor.Properties.Items.Count; i++)
            {
                if ((txtVendedor.Properties.Items[i]?.ToString() ?? "").StartsWith(prefijo, StringComparison.Ordinal))
                {
                    txtVendedor.SelectedIndex = i;
                    return;
                }
            }
            // When no item matches, only a warning is logged and the current selection stays.
            AppLogger.Warn($"[VentasFrm] el vendedor {idVendedor} de la cotización no está en la lista de esta tienda; se conserva el seleccionado.", null);
        }

        /// <summary>
        /// Inserta el encabezado de la cotizacion en dbo.Cotizaciones y devuelve su Id.
        /// </summary>
        private int InsertarCotizacionDirecta(SqlTransaction trx, string folio, decimal subtotal, decimal descuento, decimal iva, decimal total)
        {
            // The column is checked through the transaction; the seller comes from the form's
            // current selection.
            bool tieneVendedor = ColumnaExisteCotizaciones(trx, "IdVendedor");
            int idVendedor = ObtenerIdVendedorSeleccionado();
            // The helper returns a column fragment (Item1), a value fragment (Item2) and the
            // @CondicionPago value (Item3); both fragments are appended last in their lists so
            // they line up.
            var condicion = FragmentoCondicionCotizacion(trx);
            string columnas = "Folio, Fecha, Hora, IdTienda, IdCliente, IdUsuario, Subtotal, Descuento, IVA, Total, Estado" + (tieneVendedor ? ", IdVendedor" : "") + condicion.Item1;
            // Every new quote is written with Estado set to the literal 'Vigente'.
            string valores = "@Folio, @Fecha, @Hora, @IdTienda, @IdCliente, @IdUsuario, @Subtotal, @Descuento, @IVA, @Total, 'Vigente'" + (tieneVendedor ? ", @IdVendedor" : "") + condicion.Item2;

            using (var cmd = new SqlCommand($"INSERT INTO Cotizaciones ({columnas}) VALUES ({valores}); SELECT CAST(SCOPE_IDENTITY() AS INT);", trx.Connection, trx))
            {
                // With no positive seller selected, IdVendedor is stored as NULL.
                if (tieneVendedor)
                    cmd.Parameters.AddWithValue("@IdVendedor", idVendedor > 0 ? (object)idVendedor : DBNull.Value);
                // @CondicionPago is bound only when Item3 is non-null; Item2 and this value come
                // from the same call and are expected to agree.
                if (condicion.Item3 != null)
                    cmd.Parameters.AddWithValue("@CondicionPago", condicion.Item3);
                cmd.Parameters.AddWithValue("@Folio", folio);
                cmd.Parameters.AddWithValue("@Fecha", IxriZo.Configuracion.HorarioSistema.AhoraServidor(trx.Connection, trx));
                cmd.Parameters.AddWithValue("@Hora", IxriZo.Configuracion.HorarioSistema.AhoraServidor(trx.Connection, trx));
                cmd.Parameters.AddWithValue("@IdTienda", Program.IdTienda);
                // The client is taken from the document instead of being passed in.
                cmd.Parameters.AddWithValue("@IdCliente", ClienteDelDocumento());
                cmd.Parameters.AddWithValue("@IdUsuario", Program.UsuarioActual?.IdUsuario ?? 1);
                cmd.Parameters.AddWithValue("@Subtotal", subtotal);
                cmd.Parameters.AddWithValue("@Descuento", descuento);
                cmd.Parameters.AddWithValue("@IVA", iva);
                cmd.Parameters.AddWithValue("@Total", total);
                // Same INSERT plus SCOPE_IDENTITY batch as the sale header, returning the new
                // quote id.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Busca primero una columna con nombre exacto (sin mayusculas) y si no, una que contenga el candidato.
        /// </summary>
        private static string BuscarColumna(HashSet<string> columnas, params string[] candidatos)
        {
            // Two passes: each candidate is first tried as a case-insensitive exact name, and only
            // if none matches is any candidate tried as a substring. Example: with
            // {"IdCotizacion","CantidadSurtida"} and "Cantidad", the exact pass fails and the
            // partial pass returns "CantidadSurtida". Candidate order decides between candidates;
            // among several columns matching one candidate, the set's enumeration order picks.
            foreach (string candidato in candidatos)
            {
                string exacta = columnas.FirstOrDefault(c => string.Equals(c, candidato, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(exacta))
                    return exacta;
            }
            foreach (string candidato in candidatos)
            {
                string parcial = columnas.FirstOrDefault(c => c.IndexOf(candidato, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!string.IsNullOrWhiteSpace(parcial))
                    return parcial;
            }
            // null means no column fits; callers test the result with IsNullOrWhiteSpace.
            return null;
        }

        /// <summary>
        /// Junta el texto base con las observaciones de la cabecera del documento.
        /// </summary>
        private string CombinarObservacionesDocumento(string textoBase)
        {
            // Null inputs become empty and both parts are trimmed. Example: "Entrega" and "Frágil"
            // give "Entrega", a newline, then "Frágil"; if either is blank the other is returned
            // alone, and two blanks give an empty string.
            string baseTxt = textoBase?.Trim() ?? string.Empty;
            string obs = _observacionesDocumento?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(baseTxt))
                return obs;
            if (string.IsNullOrWhiteSpace(obs))
                return baseTxt;
            return baseTxt + Environment.NewLine + obs;
        }

        /// <summary>
        /// Inserta un renglon de la cotizacion en la tabla de detalle que tenga la base.
        /// </summary>
        private void InsertarDetalleCotizacionDirecto(SqlTransaction trx, int idCotizacion, int linea, int idArticulo, decimal cantidad, decimal precioUnitario, decimal descuento, decimal descuentoPropio, decimal subtotal, decimal iva, decimal total, bool precioManual, string observacion = null)
        {
            // Column names of the resolved table are read from sys.columns into a case-insensitive
            // set, so all later lookups ignore letter case.
            string tabla = ResolverTablaDetalleCotizacion(trx);
            var columnas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmdCols = new SqlCommand("SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@tb, 'U')", trx.Connection, trx))
            {
                cmdCols.Parameters.AddWithValue("@tb", "dbo." + tabla);
                using (SqlDataReader rd = cmdCols.ExecuteReader())
                {
                    while (rd.Read())
                        columnas.Add(rd.GetString(0));
                }
            }

            // These two roles are resolved by exact name only, before the partial search below.
            string colPrecioManual = BuscarColumnaExacta(columnas, new[] { "PrecioManual", "precio_manual" });
            string colObservacion = BuscarColumnaExacta(columnas, new[] { "Observacion" });

            // Las columnas exactas se quitan para que la busqueda parcial no las tome por otras
            HashSet<string> restantes = columnas;
            // A copy is made only when something must be removed; otherwise restantes is the same
            // set. Example: if the table has PrecioManual but neither PrecioUnitario nor Precio,
            // removing it stops the partial search for "Precio" from returning PrecioManual.
            if (!string.IsNullOrWhiteSpace(colPrecioManual) || !string.IsNullOrWhiteSpace(colObservacion))
            {
                restantes = new HashSet<string>(columnas, StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(colPrecioManual))
                    restantes.Remove(colPrecioManual);
                if (!string.IsNullOrWhiteSpace(colObservacion))
                    restantes.Remove(colObservacion);
            }

            // Every role here goes through BuscarColumna, so it falls back to any column whose
            // name merely contains a candidate.
            string colIdCotizacion = BuscarColumna(restantes, "IdCotizacion", "id_cotizacion", "CotizacionId");
            string colLinea = BuscarColumna(restantes, "Linea", "linea", "Renglon", "renglon");
            string colIdArticulo = BuscarColumna(restantes, "IdArticulo", "id_articulo", "ArticuloId", "idarticulo");
            string colCantidad = BuscarColumna(restantes, "Cantidad", "cantidad", "Qty");
            string colPrecio = BuscarColumna(restantes, "PrecioUnitario", "precio_unitario", "Precio", "precio");
            string colDescuento = BuscarColumna(restantes, "Descuento", "descuento", "Dcto");
            string colDescuentoPropio = BuscarColumna(restantes, "DescuentoPropio", "descuento_propio", "DescPropio");
            string colSubtotal = BuscarColumna(restantes, "Subtotal", "subtotal", "Importe", "importe");
            string colIva = BuscarColumna(restantes, "IVA", "iva", "Impuesto", "impuesto");
            string colTotal = BuscarColumna(restantes, "Total", "total");

            // Quote id, article and quantity are required; any other role that is missing is
            // simply not written.
            if (string.IsNullOrWhiteSpace(colIdCotizacion) || string.IsNullOrWhiteSpace(colIdArticulo) || string.IsNullOrWhiteSpace(colCantidad))
                throw new InvalidOperationException("La tabla '" + tabla + "' no tiene columnas mínimas para guardar detalle de cotización.");

            // Keys compare case-insensitively, so two roles resolved to the same column collapse
            // into one key and the later assignment wins.
            var valores = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                [colIdCotizacion] = idCotizacion,
                [colIdArticulo] = idArticulo,
                [colCantidad] = cantidad
            };
            // Partial matching can give two roles one column: a table with DescuentoPropio but no
            // Descuento makes both lookups return DescuentoPropio, so the own-discount role is
            // dropped and the column takes the general discount value.
            if (!string.IsNullOrWhiteSpace(colDescuentoPropio) && string.Equals(colDescuentoPropio, colDescuento, StringComparison.OrdinalIgnoreCase))
                colDescuentoPropio = null;
            // The same applies when the total maps to the subtotal column.
            if (!string.IsNullOrWhiteSpace(colTotal) && string.Equals(colTotal, colSubtotal, StringComparison.OrdinalIgnoreCase))
                colTotal = null;
            // In the same way, a table with Subtotal but no Total makes the partial search for
            // "Total" return Subtotal; colTotal was cleared above, so that column gets only the
            // subtotal.
            if (!string.IsNullOrWhiteSpace(colLinea)) valores[colLinea] = linea;
            if (!string.IsNullOrWhiteSpace(colPrecio)) valores[colPrecio] = precioUnitario;
            if (!string.IsNullOrWhiteSpace(colDescuento)) valores[colDescuento] = descuento;
            if (!string.IsNullOrWhiteSpace(colDescuentoPropio)) valores[colDescuentoPropio] = descuentoPropio;
            if (!string.IsNullOrWhiteSpace(colSubtotal)) valores[colSubtotal] = subtotal;
            if (!string.IsNullOrWhiteSpace(colIva)) valores[colIva] = iva;
            if (!string.IsNullOrWhiteSpace(colTotal)) valores[colTotal] = total;
            if (!string.IsNullOrWhiteSpace(colPrecioManual)) valores[colPrecioManual] = precioManual;
            // The observation passes through ObservacionParaGuardar, as in the order line insert.
            if (!string.IsNullOrWhiteSpace(colObservacion)) valores[colObservacion] = ObservacionParaGuardar(observacion);

            // Columns are bracketed and parameters numbered @p0, @p1 and so on by enumerating the
            // same unchanged dictionary, so @p0 pairs with the first bracketed column; the loop
            // below binds values in that same enumeration.
            string listaColumnas = string.Join(", ", valores.Keys.Select(c => "[" + c + "]"));
            string listaParametros = string.Join(", ", valores.Keys.Select((_, i) => $"@p{i}"));
            using (var cmd = new SqlCommand($"INSERT INTO [{tabla}] ({listaColumnas}) VALUES ({listaParametros})", trx.Connection, trx))
            {
                int indice = 0;
                foreach (KeyValuePair<string, object> kv in valores)
                    cmd.Parameters.AddWithValue($"@p{indice++}", kv.Value ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        #endregion
    }
}
