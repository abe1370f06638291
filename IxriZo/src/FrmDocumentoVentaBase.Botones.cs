/*
 * Code-behind for the sales document form's buttons and function keys. It turns a quote's stored
 * detail into the grid's own column layout, filling blank SKU, description and unit from the
 * article catalogue, which is read in one query. The payment buttons (exact amount, denominations,
 * add and delete row) work on the dtPagos table and then call ActualizarTotales. Removing a detail
 * line runs recharge confirmation, role authorization, an audit snapshot, volume repricing and
 * combo reconciliation in a fixed order. The rest builds the hybrid-mode indicator in the header,
 * keeps it current from the clock timer and a mode-change event, and opens the dialogs behind the
 * F-key menu items.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.Images;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Recargas;
using IxriZo.Core.Recargas;
using IxriZo.Inventario;
using IxriZo.Ventas;
using IxriZo.Actualizacion;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm, IAvisoRecargas, IDocumentoEnCurso
    {
        /// <summary>
        /// Builds a new table with a fixed schema from a quote detail whose column names can vary.
        /// For each target field it takes whatever column BuscarColumna picks from a list of
        /// candidate names. When no column is found, the field falls back to empty text, 0, false
        /// or DBNull.
        /// </summary>
        private DataTable NormalizarDetalleCotizacion(DataTable raw)
        {
            var dt = new DataTable();
            dt.Columns.Add("ArticuloId", typeof(int));
            dt.Columns.Add("SKU", typeof(string));
            dt.Columns.Add("Descripcion", typeof(string));
            dt.Columns.Add("Unidad", typeof(string));
            dt.Columns.Add("Cantidad", typeof(decimal));
            dt.Columns.Add("PrecioUnitario", typeof(decimal));
            dt.Columns.Add("Descuento", typeof(decimal));
            dt.Columns.Add("DescuentoPropio", typeof(decimal));
            dt.Columns.Add("Impuesto", typeof(decimal));
            dt.Columns.Add("Total", typeof(decimal));
            dt.Columns.Add("PrecioManual", typeof(bool));
            dt.Columns.Add("ObservacionLinea", typeof(string));

            // An empty or whitespace result from BuscarColumna means the source has no such
            // column. Every later read checks this before it indexes the row.
            string idArticuloCol = BuscarColumna(raw, "IdArticulo", "id_articulo", "ArticuloId", "idarticulo");
            string skuCol = BuscarColumna(raw, "SKU", "Sku", "Clave", "clave", "Codigo", "codigo");
            string descCol = BuscarColumna(raw, "Descripcion", "descripción", "Nombre", "ArticuloNombre", "Articulo");
            string unidadCol = BuscarColumna(raw, "Unidad", "UnidadNombre", "UM");
            string cantidadCol = BuscarColumna(raw, "Cantidad", "cantidad", "Qty");
            string precioCol = BuscarColumna(raw, "PrecioUnitario", "precio_unitario", "Precio", "precio");
            string descuentoCol = BuscarColumna(raw, "Descuento", "descuento", "Dcto");
            string descPropioCol = BuscarColumna(raw, "DescuentoPropio", "descuento_propio", "DescPropio");
            string impuestoCol = BuscarColumna(raw, "IVA", "iva", "Impuesto", "impuesto");
            string totalCol = BuscarColumna(raw, "Total", "total");
            string precioManualCol = BuscarColumna(raw, "PrecioManual", "precio_manual");
            string obsCol = BuscarColumna(raw, "Observacion");

            // First pass: collect the distinct positive article ids, so the catalogue is read in a
            // single query instead of one query per line.
            var ids = new HashSet<int>();
            foreach (DataRow item in raw.Rows)
            {
                if (!string.IsNullOrWhiteSpace(idArticuloCol)
                    && item[idArticuloCol] != DBNull.Value
                    && int.TryParse(item[idArticuloCol].ToString(), out var id)
                    && id > 0)
                {
                    ids.Add(id);
                }
            }
            // Ids that are zero, negative, null or not numeric never reach the catalogue lookup.
            // Their rows keep whatever text the source had.
            var catalogo = CargarDatosArticulos(ids);

            // Second pass: one output row per source row, in the same order. No source row is
            // dropped, even one with no article id.
            foreach (DataRow item in raw.Rows)
            {
                var row = dt.NewRow();
                int articuloId = 0;
                if (!string.IsNullOrWhiteSpace(idArticuloCol) && item[idArticuloCol] != DBNull.Value)
                    int.TryParse(item[idArticuloCol].ToString(), out articuloId);
                row["ArticuloId"] = articuloId;
                // A missing column, a DBNull value and a null value all become the empty string.
                // That lets the catalogue fill-in below test only for blank text.
                string sku = string.IsNullOrWhiteSpace(skuCol) || item[skuCol] == DBNull.Value ? string.Empty : item[skuCol]?.ToString() ?? string.Empty;
                string nombre = string.IsNullOrWhiteSpace(descCol) || item[descCol] == DBNull.Value ? string.Empty : item[descCol]?.ToString() ?? string.Empty;
                string unidad = string.IsNullOrWhiteSpace(unidadCol) || item[unidadCol] == DBNull.Value ? string.Empty : item[unidadCol]?.ToString() ?? string.Empty;

                // Rellenar con el catálogo solo lo que el origen no trajo —
                // la cotización manda si sí guardó la clave y el nombre.
                if (articuloId > 0 && catalogo.TryGetValue(articuloId, out var datos))
                {
                    // Example: source row with IdArticulo 12, SKU blank, description "Tornillo".
                    // SKU comes from the catalogue entry for 12, and "Tornillo" is kept as is.
                    if (string.IsNullOrWhiteSpace(sku)) sku = datos.Clave;
                    if (string.IsNullOrWhiteSpace(nombre)) nombre = datos.Descripcion;
                    if (string.IsNullOrWhiteSpace(unidad)) unidad = datos.Unidad;
                }

                row["SKU"] = sku;
                row["Descripcion"] = nombre;
                row["Unidad"] = unidad;
                // Numeric fields go through Convert.ToDecimal, so a source column stored as int,
                // double or numeric text still lands as decimal. A missing value becomes 0.
                row["Cantidad"] = !string.IsNullOrWhiteSpace(cantidadCol) && item[cantidadCol] != DBNull.Value ? Convert.ToDecimal(item[cantidadCol]) : 0m;
                row["PrecioUnitario"] = !string.IsNullOrWhiteSpace(precioCol) && item[precioCol] != DBNull.Value ? Convert.ToDecimal(item[precioCol]) : 0m;
                row["Descuento"] = !string.IsNullOrWhiteSpace(descuentoCol) && item[descuentoCol] != DBNull.Value ? Convert.ToDecimal(item[descuentoCol]) : 0m;
                // DescuentoPropio is the only numeric field left as DBNull instead of 0 when
                // absent. A missing own discount therefore stays distinguishable from an explicit
                // zero.
                row["DescuentoPropio"] = !string.IsNullOrWhiteSpace(descPropioCol) && item[descPropioCol] != DBNull.Value ? Convert.ToDecimal(item[descPropioCol]) : (object)DBNull.Value;
                row["Impuesto"] = !string.IsNullOrWhiteSpace(impuestoCol) && item[impuestoCol] != DBNull.Value ? Convert.ToDecimal(item[impuestoCol]) : 0m;
                row["Total"] = !string.IsNullOrWhiteSpace(totalCol) && item[totalCol] != DBNull.Value ? Convert.ToDecimal(item[totalCol]) : 0m;
                // The && chain short-circuits, so PrecioManual is false when the column is missing
                // or null. Convert.ToBoolean runs only on a real value.
                row["PrecioManual"] = !string.IsNullOrWhiteSpace(precioManualCol) && item[precioManualCol] != DBNull.Value && Convert.ToBoolean(item[precioManualCol]);
                string obs = !string.IsNullOrWhiteSpace(obsCol) && item[obsCol] != DBNull.Value ? (item[obsCol]?.ToString() ?? string.Empty).Trim() : string.Empty;
                // Observations are trimmed, and a blank result is stored as DBNull rather than an
                // empty string.
                row["ObservacionLinea"] = obs.Length > 0 ? (object)obs : DBNull.Value;

                dt.Rows.Add(row);
            }

            return dt;
        }

        /// <summary>
        /// SKU, Descripción y Unidad por id de artículo, desde el catálogo.
        /// La unidad la resuelve <see cref="IxriZo.Impresion.UnidadesImpresionHelper"/>
        /// (abreviatura si la hay; si no, la unidad). La descripción es la del
        /// catálogo o, si viene vacía, el nombre.
        /// </summary>
        private Dictionary<int, (string Clave, string Descripcion, string Unidad)> CargarDatosArticulos(IEnumerable<int> ids)
        {
            // Returns an empty dictionary without opening a connection when no usable id is given.
            // Ids missing from Articulos simply have no entry.
            var resultado = new Dictionary<int, (string, string, string)>();
            // Example: ids {5, 5, 0, 9} become [5, 9], which produce parameters @p0 = 5 and @p1 =
            // 9 and the filter IN (@p0,@p1).
            var lista = ids.Distinct().Where(x => x > 0).ToArray();
            if (lista.Length == 0) return resultado;

            var parametros = new List<string>();
            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand { Connection = cn };
            for (int i = 0; i < lista.Length; i++)
            {
                var p = "@p" + i;
                parametros.Add(p);
                cmd.Parameters.AddWithValue(p, lista[i]);
            }

            // El catálogo no trae unidad en todas las instalaciones.
            string unidadExpr = "CAST('' AS nvarchar(50))";
            // Probes dbo.Articulos through sys.columns for a unit column. If the probe fails or
            // finds nothing, unidadExpr stays a constant empty nvarchar, so the main query never
            // names a column that does not exist.
            try
            {
                var columnas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The probe reader is disposed at the end of this using block, before the main
                // command runs on the same connection. A SqlConnection cannot have two open
                // readers unless MARS is enabled.
                using (var q = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID('dbo.Articulos', 'U')", cn))
                using (var r = q.ExecuteReader())
                {
                    while (r.Read()) columnas.Add(r.GetString(0));
                    // This BuscarColumna overload receives the set of column names read from
                    // sys.columns. The set was built with OrdinalIgnoreCase.
                    var ucol = BuscarColumna(columnas, "UnidadNombre", "Unidad", "UM");
                    if (!string.IsNullOrWhiteSpace(ucol))
                        unidadExpr = $"ISNULL(CAST([{ucol}] AS nvarchar(50)), '')";
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message); }

            // Descripcion falls back to Nombre when it is NULL or an empty string: NULLIF turns ''
            // into NULL, and ISNULL then takes Nombre. A NULL Clave becomes ''.
            cmd.CommandText = $"SELECT IdArticulo, ISNULL(Clave,'') AS Clave,\r\n" +
                "ISNULL(NULLIF(Descripcion,''), ISNULL(Nombre,'')) AS Descripcion,\r\n" +
                $"{unidadExpr} AS Unidad\r\n" +
                "FROM Articulos\r\n" +
                $"WHERE IdArticulo IN ({string.Join(",", parametros)})";

            Dictionary<int, IxriZo.Impresion.UnidadesImpresionHelper.Info> unidades;
            // The print-unit helper is called before the reader opens. If it fails, the error is
            // logged and an empty dictionary is used, so every article keeps the unit from the
            // catalogue query.
            try { unidades = IxriZo.Impresion.UnidadesImpresionHelper.PorId(lista); }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[FrmDocumentoVentaBase] unidades: " + ex.Message);
                unidades = new Dictionary<int, IxriZo.Impresion.UnidadesImpresionHelper.Info>();
            }

            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                int id = dr["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(dr["IdArticulo"]);
                // Rows with a null or non-positive IdArticulo are skipped.
                if (id <= 0) continue;
                var sku = dr["Clave"]?.ToString() ?? string.Empty;
                var nombre = dr["Descripcion"]?.ToString() ?? string.Empty;
                var unidad = dr["Unidad"]?.ToString() ?? string.Empty;
                // Abreviatura; si no la hay, la unidad; si tampoco, la de catálogo.
                if (unidades.TryGetValue(id, out var u))
                {
                    // Unit precedence: the helper's abbreviation, then the helper's unit name,
                    // then the catalogue column. Whitespace-only values count as missing and move
                    // on to the next choice.
                    if (!string.IsNullOrWhiteSpace(u.UnidadAbrev)) unidad = u.UnidadAbrev.Trim();
                    else if (!string.IsNullOrWhiteSpace(u.Unidad)) unidad = u.Unidad.Trim();
                }
                resultado[id] = (sku, nombre, unidad);
            }
            return resultado;
        }

        private void radioFactura_CheckedChanged(object sender, EventArgs e)
        {
            // Does nothing when the form is not allowed to invoice at the point of sale. Only a
            // change to checked matters, not unchecking.
            if (!PermiteFacturarEnPos) return;

            if (radioFactura.Checked)
            {
                // An invoice needs a client. The user is told, and the client search opens.
                if (_clienteIdSeleccionado <= 0)
                {
                    XtraMessageBox.Show("Para emitir factura debe seleccionar un cliente.", "Factura", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    MostrarBuscadorClientes();

                    // If the search closed without a client, the choice falls back to ticket. That
                    // raises this handler again with Factura unchecked, which does nothing.
                    if (_clienteIdSeleccionado <= 0)
                        radioTicket.Checked = true;
                }
            }
        }

        private void GuardarComoCotizacion()
        {
            GuardarCotizacion(true);
        }

        private void btnAplicarPago_Click(object sender, EventArgs e)
        {
            // In the simplified window, outside the charging step, this button only switches to
            // charging. Focus is moved with BeginInvoke so it happens after the switch finishes,
            // and only if EntrarACobrar returned true.
            if (_ventanaSimplificada && !_cobrandoSimplificada)
            {
                // Captura de ticket: el botón lleva a cobrar, no procesa
                if (EntrarACobrar()) BeginInvoke(new Action(EnfocarCobroSimplificado));
                return;
            }

            AplicarPagoConTerminalGuiado();
        }

        private void btnAgregarPago_Click(object sender, EventArgs e)
        {
            // Both payment-row buttons do nothing unless AsegurarEnCobro lets the form be in the
            // charging step.
            if (!AsegurarEnCobro()) return;
            AgregarFilaPago();
        }

        private void btnEliminarPago_Click(object sender, EventArgs e)
        {
            if (!AsegurarEnCobro()) return;
            // DeleteRow is skipped when no row is focused. Totals are recalculated either way.
            if (gridViewPagos.FocusedRowHandle >= 0)
                gridViewPagos.DeleteRow(gridViewPagos.FocusedRowHandle);
            ActualizarTotales();
        }

        /// <summary>
        /// Eliminar una partida sale de la ventana de cobro: si estaba en cobro,
        /// regresa a la captura antes de quitar la partida enfocada.
        /// </summary>
        private void btnEliminarLinea_Click(object sender, EventArgs e)
        {
            SalirDelCobroPorCambioDelTicket();
            EliminarLineaDetalleEnfocada();
        }

        /// <summary>
        /// Pregunta (si "Confirmar al borrar una partida" está activo) y pasa por
        /// el autorizador de rol; el id de quien autorizó queda guardado para
        /// anotarlo en el rastro de la partida quitada.
        /// </summary>
        private bool AutorizarQuitarPartida(DataRow row)
        {
            // The Button2 default makes "No" the Enter-key answer, so an accidental Enter keeps
            // the line.
            if (IxriZo.Ventas.ConfirmarBorrarPartida.Habilitado)
            {
                var nombre = IxriZo.Ventas.ConfirmarBorrarPartida.NombreDePartida(
                    LeerTextoDeFila(row, "Descripcion"), LeerTextoDeFila(row, "SKU"));

                if (XtraMessageBox.Show(DuenoDeDialogo(), IxriZo.Ventas.ConfirmarBorrarPartida.Pregunta(nombre),
                        "Borrar artículo", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return false;
            }

            var (ok, idAutorizante) = IxriZo.Security.RoleGuard.RequirePermissionConAutorizante(
                DuenoDeDialogo(), "FUNC_VENTA_ELIMINAR_PARTIDA", "Borrar una partida de la venta");
            // The authorizer id is kept in _autorizoQuitarPartida, or cleared to null when
            // refused. EliminarLineaDetalleEnfocada reads it right after this call to write the
            // removal trail.
            _autorizoQuitarPartida = ok ? idAutorizante : null;
            return ok;
        }

        private static string LeerTextoDeFila(DataRow row, string columna)
        {
            try
            {
                // Reading current values of a Deleted DataRow throws. Such rows, null rows and
                // absent columns therefore return empty text.
                if (row == null || row.RowState == DataRowState.Deleted || !row.Table.Columns.Contains(columna))
                    return string.Empty;
                var v = row[columna];
                // Any other conversion failure is logged at debug level, and the method returns
                // empty text instead of throwing.
                return v == null || v == DBNull.Value ? string.Empty : (Convert.ToString(v) ?? string.Empty);
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[VentasFrm.LeerTextoDeFila:{columna}] {ex.Message}"); return string.Empty; }
        }

        /// <summary>
        /// Form dueño del diálogo: el activo o este mismo como respaldo.
        /// </summary>
        private Form DuenoDeDialogo() => Form.ActiveForm ?? this;

        /// <summary>
        /// Quita la línea enfocada del detalle y recalcula los totales.
        /// </summary>
        private void EliminarLineaDetalleEnfocada()
        {
            // A negative handle means no data row is focused (none, or a group or new-item row).
            // Nothing happens in that case.
            if (gridViewDetalle.FocusedRowHandle < 0) return;

            var row = gridViewDetalle.GetDataRow(gridViewDetalle.FocusedRowHandle);

            // Si la partida trae una recarga, advertir y ofrecer regresarla ANTES
            // de tocar nada.
            if (!ConfirmarQuitarRenglonesDeRecarga(new[] { row }))
                return;

            if (!AutorizarQuitarPartida(row)) return;

            // ANTES de borrar: una vez fuera, la partida ya no se puede leer.
            var rastro = FotografiarPartida(row);

            // El artículo quitado se usa para reapreciar por volumen lo que queda.
            int articuloId = 0;
            try
            {
                // The article id is read from the focused row before DeleteRow. After deletion the
                // focus moves to another line and would report that line's article.
                var idObj = gridViewDetalle.GetFocusedRowCellValue("ArticuloId");
                if (idObj != null && idObj != DBNull.Value) articuloId = Convert.ToInt32(idObj);
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[VentasFrm.EliminarLineaDetalleEnfocada] {ex.Message}"); }

            // After the row is gone, the follow-up steps run in order: recharges are marked, the
            // trail is written with the snapshot and authorizer, the remaining lines are repriced
            // for this article, and combos are reconciled.
            gridViewDetalle.DeleteRow(gridViewDetalle.FocusedRowHandle);
            MarcarRecargasQuitadas();
            AnotarRastro(Core.Ventas.AccionPartidaQuitada.Quitada, rastro, 0m, _autorizoQuitarPartida);
            ReapreciarPartidasPorVolumen(articuloId);
            // Un combo no puede quedarse sin todas sus piezas.
            if (ReconciliarCombos()) RecalcularDetalleConTasa();

            // Totals are refreshed last, so they see the final prices after repricing and combo
            // changes.
            ActualizarTotales();
        }

        private void txtMontoPago_EditValueChanged(object sender, EventArgs e)
        {
            // Totals update on every edit of the amount box, not only when it loses focus.
            ActualizarTotales();
        }

        private void btnPagoExacto_Click(object sender, EventArgs e)
        {
            if (!AsegurarEnCobro()) return;
            // Only the first payment row gets the sale total. A row is created first if the table
            // is empty. Other rows are left as they are.
            decimal totalVenta = CalculateSaleTotals().Total;
            if (dtPagos.Rows.Count == 0) AgregarFilaPago();
            dtPagos.Rows[0]["Monto"] = totalVenta;
        }

        private void btnDenominacion_Click(object sender, EventArgs e)
        {
            if (!(sender is DevExpress.XtraEditors.SimpleButton btn)) return;
            if (!AsegurarEnCobro()) return;

            // The amount comes from the button's caption. A caption such as "$200" becomes 200. A
            // caption that does not parse to a number does nothing.
            if (!decimal.TryParse(btn.Text.Replace("$", "").Trim(), out decimal valor)) return;

            if (dtPagos.Rows.Count == 0) AgregarFilaPago();

            // With no focused row, the amount goes into the first row. The focused handle follows
            // the grid's order, so it is turned into the table row index.
            int handle = gridViewPagos.FocusedRowHandle >= 0 ? gridViewPagos.GetDataSourceRowIndex(gridViewPagos.FocusedRowHandle) : 0;
            // A stale or out-of-range index falls back to row 0, so the amount always lands in an
            // existing row.
            if (handle < 0 || handle >= dtPagos.Rows.Count) handle = 0;
            dtPagos.Rows[handle]["Monto"] = valor;
            ActualizarTotales();
        }

        private void timerReloj_Tick(object sender, EventArgs e)
        {
            // The "hh:mm:ss tt" format gives 12-hour time with the AM/PM designator of the current
            // culture.
            txtHora.Text = IxriZo.Configuracion.HorarioSistema.Ahora().ToString("hh:mm:ss tt");

            // Semáforo híbrido: refrescar cada 5 ticks (~5 s) — solo consulta en
            // memoria, sin red.
            if (_lblModoHibridoPos != null && ++_tickModoHibrido >= 5)
            {
                _tickModoHibrido = 0;
                PintarSemaforoHibridoPos(IxriZo.Sincronizacion.ConexionRouter.ModoActual);
            }
        }

        /// <summary>
        /// Semáforo del modo de operación en el POS (solo híbrido). Verde = en
        /// línea, ámbar = local: el cajero sabe en qué servidor se están cobrando
        /// los tickets.
        /// </summary>
        private void CrearSemaforoHibridoPos()
        {
            try
            {
                // Nothing is created unless hybrid mode is active and the header panel exists.
                // Everything that depends on the indicator checks it for null.
                if (!IxriZo.Sincronizacion.ConexionRouter.HibridoActivo || panelHeader == null) return;

                // The label is placed 200 px from the header's right edge, clamped at 0 for narrow
                // headers. It is anchored right so it follows that edge when the header is
                // resized.
                _lblModoHibridoPos = new DevExpress.XtraEditors.LabelControl
                {
                    Name = "lblModoHibridoPos",
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    AutoSizeMode = LabelAutoSizeMode.None,
                    Size = new Size(190, 24),
                    Location = new Point(Math.Max(0, panelHeader.Width - 200), 8),
                    AllowHtmlString = false
                };
                _lblModoHibridoPos.Appearance.Font = IxriZo.Ventas.TemaTouch.Fuente(10f, bold: true);
                _lblModoHibridoPos.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                _lblModoHibridoPos.Appearance.Options.UseFont = true;
                _lblModoHibridoPos.Appearance.Options.UseTextOptions = true;
                panelHeader.Controls.Add(_lblModoHibridoPos);
                _lblModoHibridoPos.BringToFront();
                PintarSemaforoHibridoPos(IxriZo.Sincronizacion.ConexionRouter.ModoActual);

                // El refresco periódico va en el tick del reloj; aquí solo el
                // aviso de cambio de modo, que se retira al cerrar la ventana.
                IxriZo.Sincronizacion.ConexionRouter.ModoCambiado += OnModoHibridoCambiado;
                // ModoCambiado is a static event, so it would keep this form reachable after
                // closing. The handler is removed when the form is disposed.
                Disposed += (_, _) => IxriZo.Sincronizacion.ConexionRouter.ModoCambiado -= OnModoHibridoCambiado;
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[POS.SemaforoHibrido] " + ex.Message); }
        }

        private void OnModoHibridoCambiado(string modo)
        {
            try
            {
                // Puede venir de un hilo de fondo: se pinta en el hilo de la UI.
                if (!IsDisposed && _lblModoHibridoPos != null)
                    BeginInvoke(new Action(() => PintarSemaforoHibridoPos(modo)));
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[POS.SemaforoHibrido] " + ex.Message); }
        }

        private void PintarSemaforoHibridoPos(string modo)
        {
            if (_lblModoHibridoPos == null || _lblModoHibridoPos.IsDisposed) return;

            // Only the exact text "Local" counts as local mode. Any other value is painted as
            // online.
            bool local = modo == "Local";

            // Cuándo pasó a LOCAL. Solo se pinta si está en local.
            string desde = string.Empty;
            var fechaCambio = IxriZo.Sincronizacion.ConexionRouter.FechaCambioModo;
            // The switch time shows only in local mode, and only when the router has recorded one.
            // It uses the 24-hour "HH:mm" format.
            if (local && fechaCambio.HasValue) desde = $" · desde {fechaCambio.Value:HH:mm}";

            _lblModoHibridoPos.Text = local ? $"⛁ LOCAL{desde}" : "☁ EN LÍNEA";
            _lblModoHibridoPos.ToolTip = local
                ? "Sin conexión con la nube: esta caja está cobrando contra el servidor de la tienda.\n" +
                  "Los tickets llevan folio marcado con \"L\". Todo se sincroniza y regresa a la nube solo."
                : "Operando contra la nube.";
            _lblModoHibridoPos.Appearance.BackColor = local
                ? IxriZo.Ventas.TemaTouch.Naranja
                : IxriZo.Ventas.TemaTouch.Exito;
            _lblModoHibridoPos.Appearance.ForeColor = Color.White;
            // Setting these Use flags is required; without them DevExpress ignores the BackColor
            // and ForeColor set on the appearance.
            _lblModoHibridoPos.Appearance.Options.UseBackColor = true;
            _lblModoHibridoPos.Appearance.Options.UseForeColor = true;
        }

        private void barButtonItem1_ItemClick(object sender, ItemClickEventArgs e)
        {
            try
            {
                // The help form is disposed after the dialog closes. If it fails to open, the
                // error is recorded and the support chat link opens instead.
                using (var frmAyuda = new IxriZo.Ayuda.FrmAyudaRapida(null))
                    frmAyuda.ShowDialog(this);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.AyudaF1", ex);
                AbrirSoporteWhatsApp();
            }
        }

        private void AbrirSoporteWhatsApp()
        {
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler.
                // If that fails, the error is recorded and the user sees a warning with the
                // message.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://wa.me/5215550000000",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.barButtonItem1_ItemClick", ex);
                XtraMessageBox.Show("No fue posible abrir WhatsApp: " + ex.Message, "Ayuda", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void bbSalir_ItemClick(object sender, ItemClickEventArgs e)
        {
            // The Exit menu item runs the same path as pressing Escape.
            ManejarEscapeBase();
        }

        private void bbF2Retiros_ItemClick(object sender, ItemClickEventArgs e)
        {
            using (var frm = new IxriZo.Cajas.FrmMovimientoCaja())
            {
                frm.ShowDialog(this);
            }
        }

        private void bbF3Reimpresiones_ItemClick(object sender, ItemClickEventArgs e)
        {
            AbrirReimpresiones();
        }

        /// <summary>
        /// Virtual so derived sales forms can open a different reprint dialog. By default it opens
        /// the quick sales actions form modally.
        /// </summary>
        protected virtual void AbrirReimpresiones()
        {
            using (var frm = new IxriZo.Ventas.FrmAccionesRapidasVentas())
            {
                frm.ShowDialog(this);
            }
        }

        private void bbF4Movimientos_ItemClick(object sender, ItemClickEventArgs e)
        {
            AbrirMovimientosAlmacen();
        }

        protected virtual void AbrirMovimientosAlmacen()
        {
            using (var frm = new IxriZo.Inventario.FrmMovimientoInventario())
            {
                // The inventory movement form is put in return mode before it is shown.
                frm.IniciarEnDevolucion();
                frm.ShowDialog(this);
            }
        }

        private void bbF5Cobranza_ItemClick(object sender, ItemClickEventArgs e)
        {
            AbrirCobranza();
        }

        private void bbF6AltaClientes_ItemClick(object sender, ItemClickEventArgs e)
        {
            AbrirAltaRapidaCliente();
        }

        private void bbF7_ItemClick(object sender, ItemClickEventArgs e)
        {
            // In the simplified window F7 leaves charging. In the full form, if another tab is
            // showing, payments are cleared before the point-of-sale tab is selected.
            if (_ventanaSimplificada)
            {
                // F7 desde la captura simplificada regresa a la misma captura
                SalirDelCobroSimplificado();
            }
            else if (xtraTabPagePuntoDeVenta != null && xtraTabControl1.SelectedTabPage != xtraTabPagePuntoDeVenta)
            {
                LimpiarPagosAlRegresarACaptura();
                xtraTabControl1.SelectedTabPage = xtraTabPagePuntoDeVenta;
            }

            // F7 = volver al buscador de artículo. El foco se difiere hasta que
            // termine el cambio de pantalla.
            BeginInvoke(new Action(() =>
            {
                txtArticuloCodigo.Focus();
                txtArticuloCodigo.SelectAll();
            }));
        }

        private void LimpiarPagosAlRegresarACaptura()
        {
            try
            {
                // Payments count as present when any row has a non-zero Monto, or when the amount
                // box parses to more than 0.
                bool tienePagos = dtPagos != null && dtPagos.Rows.Cast<DataRow>().Any(r => r["Monto"] != DBNull.Value && Convert.ToDecimal(r["Monto"]) != 0);
                if (!tienePagos && txtMontoPago != null && decimal.TryParse(txtMontoPago.Text, out var mp2)) tienePagos = mp2 > 0;
                if (tienePagos)
                {
                    // Antes de limpiar los renglones, reversar lo ya cobrado en
                    // la terminal.
                    if (!_ventaConCobrosComprometidos)
                        ReversarCobrosTerminalTrasFallo();

                    dtPagos.Clear();
                    // The auto-fill marker goes back to -1, and one blank payment row is added.
                    // The table is therefore never left empty after a reset.
                    _ultimoMontoAutocompletadoPago = -1m;
                    if (txtMontoPago != null) txtMontoPago.Text = "0.00";
                    AgregarFilaPago();
                    ActualizarTotales();
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[VentasFrm.F7] limpiar pagos: {ex.Message}"); }
        }

        private void bbF8CantidadPrevia_ItemClick(object sender, ItemClickEventArgs e)
        {
            decimal cantActual;
            // The dialog starts from the current quantity when it parses to zero or more, and from
            // 1 otherwise.
            cantActual = decimal.TryParse(txtCantidad.Text, out var c1) && c1 >= 0 ? c1 : 1m;
            bool usarMonto = false;
            try
            {
                var rawMonto = new IxriZo.Configuracion.ConfigService().Get("POS_MONTO_PREVIO");
                // Entry by amount is on only when the setting is "TRUE" (any case) or "1". A
                // failed read keeps quantity entry.
                usarMonto = string.Equals(rawMonto, "TRUE", StringComparison.OrdinalIgnoreCase) || rawMonto == "1";
            }
            catch { /* si falla la lectura, se queda en el comportamiento de cantidad */ }
            using (var frm = new IxriZo.Ventas.FrmCantidadPrevia(
                cantActual,
                true,
                false,
                "",
                false,
                0m, 0m,
                false, false, false,
                0m, false, 0m,
                false, usarMonto,
                "", null, 1m, "", "", false))
            {
                if (frm.ShowDialog(this) != DialogResult.OK)
                    return;

                // Amount and quantity are exclusive. Example: an amount of 50 sets montoPrevia =
                // 50 and cantidadPrevia = 0. If the amount is 0 or amount entry is off, the
                // dialog's quantity is used and montoPrevia is reset to 0.
                if (usarMonto && frm.Monto > 0m)
                {
                    montoPrevia = frm.Monto;
                    cantidadPrevia = 0m;
                }
                else
                {
                    cantidadPrevia = frm.Cantidad;
                    montoPrevia = 0m;
                }

                // The quantity box is reset to 1.00 because the preset quantity or amount is now
                // held in the fields and not in the box.
                txtCantidad.Text = "1.00";
                txtArticuloCodigo.Focus();
                txtArticuloCodigo.SelectAll();
            }
        }

        private void bbF9LocalizaCotizacion_ItemClick(object sender, ItemClickEventArgs e)
        {
            using (var frm = new IxriZo.Ventas.BuscarCotizacionFrm())
            {
                // The quote is loaded only when the search closes with OK and a positive id.
                if (frm.ShowDialog(this) == DialogResult.OK && frm.CotizacionIdSeleccionada > 0)
                    CargarCotizacionEnVenta(frm.CotizacionIdSeleccionada);
            }
        }
    }
}
