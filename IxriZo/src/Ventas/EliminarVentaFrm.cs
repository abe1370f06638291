/*
 * Looks up a sale by folio and cancels it, sending the user to invoice cancellation or to a return
 * when the sale can't be cancelled outright. A folio is typed or chosen in a search dialog opened
 * with Ctrl+B. btnBuscar_Click then loads the matching row into gridControl1. The Eliminar button
 * is guarded against double clicks and runs BtnEliminarCore, which reads the focused row and
 * checks state, permission, invoices and full-cancellation eligibility before confirming and
 * calling CancelacionVentaService.Cancelar. Both search queries try the vwVentas view first and
 * rerun against the Ventas table only when the view doesn't exist.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Fiscal;
using Microsoft.Data.SqlClient;

namespace IxriZo.Ventas
{
    public class EliminarVentaFrm : XtraForm
    {
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.LabelControl lblFolio;
        private DevExpress.XtraEditors.TextEdit txtFolio;
        private DevExpress.XtraEditors.SimpleButton btnBuscar;
        private DevExpress.XtraEditors.SimpleButton btnEliminar;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        /// <summary>
        /// gridControl1 is refilled by every btnBuscar_Click. The focused row of gridView1 is the
        /// only source of IdVenta, Estado and Folio for the cancellation path.
        /// </summary>
        private DevExpress.XtraGrid.GridControl gridControl1;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;

        /// <summary>
        /// Config colgante VENTA_ELIMINAR_SOLO_DIA (TRUE/FALSE).
        /// Cuando está en TRUE, el buscador de ventas sin folio capturado solo
        /// muestra las del día calendario actual. Default FALSE: se muestran
        /// ventas de cualquier fecha.
        /// </summary>
        private static bool SoloVentasDelDia()
        {
            // Only "TRUE" or "SI" in any case, or exactly "1", enable the filter once the value is
            // trimmed, so " true " counts. Any other text, or an exception while reading
            // configuration, yields false.
            try
            {
                // A null setting becomes an empty string, so Trim never runs on null and the value
                // falls through to false.
                string v = new IxriZo.Configuracion.ConfigService().Get("VENTA_ELIMINAR_SOLO_DIA") ?? "";
                v = v.Trim();
                return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || v == "1"
                    || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
        public EliminarVentaFrm()
        {
            InitializeComponent();
            IxriZo.Consultas.ConsultaVistasLayoutHelper.Attach(this);

            // The shortcut is wired here rather than in InitializeComponent, which only wires the
            // three button clicks.
            txtFolio.KeyDown += txtFolio_KeyDown;
        }

        private void txtFolio_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+B opens the search. Marking the key handled and suppressing the key press keeps
            // the letter B from being typed into the folio box.
            if (e.Control && e.KeyCode == Keys.B)
            {
                AbrirBuscadorVenta();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Builds the search dialog in code each time it opens. The dialog is seeded with the
        /// current folio and loaded before it is shown. On a selection it writes the folio back
        /// into txtFolio and reruns the main search. Any exception, including a failed first load,
        /// is logged and shown here instead of escaping the key handler.
        /// </summary>
        private void AbrirBuscadorVenta()
        {
            try
            {
                // The using declaration disposes the dialog when the method exits. The local
                // functions below capture frm, grid and txtBuscar, so they are only valid while it
                // is open.
                using var frm = new DevExpress.XtraEditors.XtraForm
                {
                    Text = "Buscar venta",
                    Size = new System.Drawing.Size(860, 520),
                    StartPosition = FormStartPosition.CenterScreen,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false
                };

                var lblBuscar = new DevExpress.XtraEditors.LabelControl
                {
                    Text = "Folio:",
                    Location = new System.Drawing.Point(12, 15)
                };

                var txtBuscar = new DevExpress.XtraEditors.TextEdit
                {
                    Location = new System.Drawing.Point(55, 12),
                    Width = 420
                };

                var btnBuscarLocal = new DevExpress.XtraEditors.SimpleButton
                {
                    Text = "Buscar",
                    Location = new System.Drawing.Point(485, 10),
                    Width = 90
                };

                var btnSeleccionar = new DevExpress.XtraEditors.SimpleButton
                {
                    Text = "Seleccionar",
                    Location = new System.Drawing.Point(581, 10),
                    Width = 100
                };

                var btnCerrarLocal = new DevExpress.XtraEditors.SimpleButton
                {
                    Text = "Cerrar",
                    Location = new System.Drawing.Point(687, 10),
                    Width = 90
                };

                var grid = new System.Windows.Forms.DataGridView
                {
                    Location = new System.Drawing.Point(12, 45),
                    Size = new System.Drawing.Size(820, 425),
                    ReadOnly = true,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    MultiSelect = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };

                // Reloads the grid from the current filter text. It runs on the Buscar button, on
                // Enter in the filter box and once before the dialog is shown, returning at most
                // 200 sales, newest first with ties broken by IdVenta.
                void CargarLocal()
                {
                    string filtro = txtBuscar.Text.Trim();

                    // The day restriction applies only when the setting is on and the filter is
                    // empty. For example, with the setting TRUE, an empty box lists today's sales,
                    // while typing "A1" searches every date.
                    string soloDia = (SoloVentasDelDia() && filtro.Length == 0)
                        ? " AND CAST(v.Fecha AS DATE) = CAST(" + IxriZo.Configuracion.HorarioSistema.SqlAhora() + " AS DATE)"
                        : "";

                    DataTable temp = new DataTable();
                    // Each load opens its own connection, which is closed when this block ends.
                    using (var con = IxriZo.Helpers.SqlConnectionFactory.OpenNew("AbrirBuscadorVenta"))
                    {
                        // The Estado expression is built by the service for alias "v". Both
                        // queries therefore alias their source as "v" so the same expression works
                        // against the view and the table.
                        string expr = IxriZo.CFDI.CancelacionVentaPendienteService.EstadoVentaSql(con, "v");
                        // When @Folio is empty the first condition is true and every sale matches.
                        // Otherwise the folio is matched with LIKE against the pattern
                        // ParametroLikeContiene builds from the same text.
                        string sql = $@"
SELECT TOP 200
    v.IdVenta,
    v.Folio,
    v.Fecha,
    v.Total,
    {expr} AS Estado
FROM vwVentas v
WHERE (@Folio = '' OR v.Folio LIKE @FolioLike){soloDia}
ORDER BY v.Fecha DESC, v.IdVenta DESC";
                        // Same columns, filter and order as the main query, read from the Ventas
                        // table instead of the view.
                        string sqlFallback = $@"
SELECT TOP 200
    v.IdVenta,
    v.Folio,
    v.Fecha,
    v.Total,
    {expr} AS Estado
FROM Ventas v
WHERE (@Folio = '' OR v.Folio LIKE @FolioLike){soloDia}
ORDER BY v.Fecha DESC, v.IdVenta DESC";

                        // Only a SqlException whose message names the missing vwVentas view
                        // switches to the fallback query. Any other database error reaches the
                        // outer catch and is reported to the user.
                        try
                        {
                            using (var da = new SqlDataAdapter(sql, con))
                            {
                                da.SelectCommand.Parameters.AddWithValue("@Folio", filtro);
                                da.SelectCommand.Parameters.AddWithValue("@FolioLike", IxriZo.Core.Datos.TextoBusqueda.ParametroLikeContiene(filtro));
                                da.Fill(temp);
                            }
                        }
                        catch (SqlException ex) when (ex.Message.Contains("Invalid object name 'vwVentas'"))
                        {
                            // The fallback fills a new table instead of the one the failed attempt
                            // was given.
                            temp = new DataTable();
                            using (var da = new SqlDataAdapter(sqlFallback, con))
                            {
                                da.SelectCommand.Parameters.AddWithValue("@Folio", filtro);
                                da.SelectCommand.Parameters.AddWithValue("@FolioLike", IxriZo.Core.Datos.TextoBusqueda.ParametroLikeContiene(filtro));
                                da.Fill(temp);
                            }
                        }
                    }

                    grid.DataSource = temp;

                    // IdVenta stays in the bound table but is hidden. The check avoids indexing a
                    // column the grid did not generate.
                    if (grid.Columns.Contains("IdVenta"))
                    {
                        grid.Columns["IdVenta"].Visible = false;
                    }
                }

                // Copies only the Folio of the current row into the main form's box, using an
                // empty string for a null cell. The main search then reloads that sale by exact
                // folio match, not by IdVenta.
                void SeleccionarLocal()
                {
                    if (grid.CurrentRow == null)
                    {
                        XtraMessageBox.Show(
                            "Seleccione una venta.",
                            "Aviso",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    txtFolio.Text = grid.CurrentRow.Cells["Folio"].Value?.ToString() ?? string.Empty;
                    frm.DialogResult = DialogResult.OK;
                    frm.Close();
                }

                // Buscar and Enter in the filter box reload the grid. Seleccionar, a double click
                // and Enter in the grid select a row. Cerrar closes without an OK result, so the
                // main form is left untouched.
                btnBuscarLocal.Click += (_, _) => CargarLocal();
                btnSeleccionar.Click += (_, _) => SeleccionarLocal();
                btnCerrarLocal.Click += (_, _) => frm.Close();

                txtBuscar.KeyDown += (_, ev) =>
                {
                    if (ev.KeyCode == Keys.Enter)
                    {
                        CargarLocal();
                        ev.Handled = true;
                        ev.SuppressKeyPress = true;
                    }
                };

                grid.DoubleClick += (_, _) => SeleccionarLocal();
                grid.KeyDown += (_, ev) =>
                {
                    if (ev.KeyCode == Keys.Enter)
                    {
                        SeleccionarLocal();
                        ev.Handled = true;
                    }
                };

                frm.Controls.AddRange(new System.Windows.Forms.Control[]
                {
                    lblBuscar,
                    txtBuscar,
                    btnBuscarLocal,
                    btnSeleccionar,
                    btnCerrarLocal,
                    grid
                });

                // Seeding the filter with the main form's folio shows matching sales immediately.
                // An empty folio with the day setting on shows today's sales.
                txtBuscar.Text = txtFolio.Text.Trim();
                CargarLocal();

                // The main search runs only when a row was selected and its folio isn't blank.
                // Closing the dialog any other way does nothing.
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    if (!string.IsNullOrWhiteSpace(txtFolio.Text))
                    {
                        btnBuscar_Click(this, EventArgs.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("EliminarVentaFrm.AbrirBuscadorVenta", ex, null);
                XtraMessageBox.Show(
                    "No fue posible abrir el buscador de ventas: " + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Matches the folio exactly, not with LIKE, and replaces the grid's data source. It also
        /// refreshes the grid after a cancellation or after the invoice module closes. An empty
        /// folio only shows a warning and leaves the grid as it was.
        /// </summary>
        private void btnBuscar_Click(object sender, EventArgs e)
        {
            string folio = txtFolio.Text.Trim();

            if (string.IsNullOrEmpty(folio))
            {
                XtraMessageBox.Show(
                    "Debe capturar el folio de la venta",
                    "Aviso",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            try
            {
                DataTable tabla = new DataTable();

                using (var con = IxriZo.Helpers.SqlConnectionFactory.OpenNew("btnBuscar_Click"))
                {
                    string expr = IxriZo.CFDI.CancelacionVentaPendienteService.EstadoVentaSql(con, "v");
                    // Estado is the column BtnEliminarCore compares with "Cancelada". The amount
                    // columns are for display only.
                    string sql = $@"SELECT v.IdVenta, v.Folio, v.Fecha, v.Subtotal, v.Descuento, v.IVA, v.Total,
                                      {expr} AS Estado
                               FROM vwVentas v WHERE v.Folio = @folio";
                    string sqlFallback = $@"SELECT v.IdVenta, v.Folio, v.Fecha, v.Subtotal, v.Descuento, v.IVA, v.Total,
                                      {expr} AS Estado
                               FROM Ventas v WHERE v.Folio = @folio";

                    // Follows the same fallback rule as the search dialog: only the missing-view
                    // error reruns the query against the Ventas table.
                    try
                    {
                        using (SqlCommand cmd = new SqlCommand(sql, con))
                        {
                            cmd.Parameters.AddWithValue("@folio", folio);
                            SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                            adapter.Fill(tabla);
                        }
                    }
                    catch (SqlException ex) when (ex.Message.Contains("Invalid object name 'vwVentas'"))
                    {
                        tabla = new DataTable();
                        using (SqlCommand cmd = new SqlCommand(sqlFallback, con))
                        {
                            cmd.Parameters.AddWithValue("@folio", folio);
                            SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                            adapter.Fill(tabla);
                        }
                    }
                }

                // The table is bound even when it is empty. FocusedRowHandle is then negative, so
                // Eliminar asks the user to pick a sale.
                gridControl1.DataSource = tabla;
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("EliminarVentaFrm.btnBuscar_Click", ex, null);
                XtraMessageBox.Show(
                    "Error al buscar: " + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Enters the guard under a fixed key with a three-second span. A refused entry is logged
        /// and the click is ignored. The finally block releases the key even when cancellation
        /// throws.
        /// </summary>
        private void btnEliminar_Click(object sender, EventArgs e)
        {
            // Anti-doble-click.
            if (!IxriZo.Helpers.AntiDoubleClickGuard.TryEnter("EliminarVentaFrm.Eliminar", TimeSpan.FromSeconds(3)))
            {
                IxriZo.Helpers.AppLogger.Warn("EliminarVentaFrm.btnEliminar: doble-click bloqueado");
                return;
            }
            try { BtnEliminarCore(sender, e); }
            finally { IxriZo.Helpers.AntiDoubleClickGuard.Exit("EliminarVentaFrm.Eliminar"); }
        }

        /// <summary>
        /// Checks run in a fixed order: focused row, state, permission, invoice review,
        /// full-cancellation rule, then confirmation. Each check returns before anything is
        /// cancelled, so a rejection never leaves partial work.
        /// </summary>
        private void BtnEliminarCore(object sender, EventArgs e)
        {
            // A negative handle means no data row is focused, for example when the last search
            // found nothing.
            if (gridView1.FocusedRowHandle < 0)
            {
                XtraMessageBox.Show(
                    "Seleccione una venta",
                    "Aviso",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            int idVenta = Convert.ToInt32(gridView1.GetFocusedRowCellValue("IdVenta"));
            string estado = gridView1.GetFocusedRowCellValue("Estado")?.ToString() ?? "";
            // The comparison is exact and case-sensitive. Any other Estado value continues to the
            // permission check.
            if (estado == "Cancelada")
            {
                XtraMessageBox.Show(
                    "La venta ya está cancelada",
                    "Aviso",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (!IxriZo.Security.RoleGuard.RequirePermission(
                    this, "FUNC_CANCELAR_VENTA", "cancelar ventas"))
                return;

            // Folio visible (para el aviso): no afecta a la cancelación.
            string folio = gridView1.GetFocusedRowCellValue("Folio")?.ToString() ?? string.Empty;

            // Regla fiscal: una venta con factura vigente NO se cancela. Primero se cancela la factura.
            RevisionFacturasVenta revision;
            // If the invoice review fails, the user is told nothing was cancelled and the method
            // stops.
            try { revision = CancelacionVentaService.RevisarFacturas(idVenta); }
            catch (Exception exFac)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this,
                    "EliminarVentaFrm.RevisarFacturas",
                    "No se pudo revisar si la venta tiene una factura vigente. No se canceló nada.",
                    exFac);
                return;
            }
            // A non-null Motivo means current invoices block the cancellation. The list of those
            // invoices is passed on so the invoice module can preload one.
            if (revision.Motivo != null)
            {
                OfrecerCancelarFactura(revision.Motivo, revision.Vigentes);
                return;
            }

            // Regla del sistema (igual que devolución y cancelación de pedidos): una venta con factura
            // timbrada solo se cancela completa si la factura ES EXACTAMENTE esta venta. Una factura con otro
            // alcance no cancela la venta: la venta se cancela por devolución y la factura por separado.
            string motivoNoCancelable;
            // Runs only after the invoice review passed. A null result means the sale may be
            // cancelled in full.
            try { motivoNoCancelable = CancelacionVentaService.MotivoNoSeCancelaCompleta(idVenta); }
            catch (Exception exCob)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this,
                    "EliminarVentaFrm.MotivoNoSeCancelaCompleta",
                    "No se pudo revisar si la venta se puede cancelar completa. No se canceló nada.",
                    exCob);
                return;
            }
            if (motivoNoCancelable != null)
            {
                OfrecerDevolucion(idVenta, folio, motivoNoCancelable);
                return;
            }

            // When the review returns a notice, it is shown above the question with a warning icon
            // and No as the default button, so pressing Enter does not confirm.
            string avisoMarca = revision.AvisoMarca;

            DialogResult confirmacion = avisoMarca == null
                ? XtraMessageBox.Show(
                    "¿Está seguro de eliminar esta venta?",
                    "Confirmar",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question)
                : XtraMessageBox.Show(
                    this,
                    avisoMarca + "\n\n¿Está seguro de eliminar esta venta?",
                    "Confirmar",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);

            if (confirmacion == DialogResult.Yes)
            {
                // Two exception types are expected from Cancelar and each means nothing was
                // cancelled: an invoice stamped since the review leads to the invoice offer, and a
                // changed full-cancellation answer leads to the return offer. For the return
                // offer, the folio from the exception is preferred when it is not empty, otherwise
                // the grid's folio is used.
                try
                {
                    CancelacionVentaResultado resultado = CancelacionVentaService.Cancelar(idVenta, null, null, true);

                    // The sale is cancelled whether or not refunds failed. Each failed cash refund
                    // is listed so the user can record it by hand.
                    if (resultado.ReintegrosFallidos.Count == 0)
                    {
                        XtraMessageBox.Show(
                            "Venta cancelada correctamente",
                            "éxito",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                    else
                    {
                        XtraMessageBox.Show(
                            "La venta " + resultado.Folio + " SÍ quedó cancelada, pero el reintegro a caja " +
                            "quedó INCOMPLETO:\n\n• " + string.Join("\n• ", resultado.ReintegrosFallidos) + "\n\n" +
                            "Regístrelo a mano como movimiento de caja tipo 'Devuelto', o el corte va a " +
                            "reportar un faltante por ese monto.",
                            "Reintegro pendiente",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }

                    // Client-balance warnings are shown after the result message, whether or not
                    // refunds failed.
                    if (resultado.Advertencias.Count > 0)
                    {
                        // Solo se avisa.
                        XtraMessageBox.Show(
                            "• " + string.Join("\n• ", resultado.Advertencias),
                            "Saldo del cliente",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }

                    // Refreshing reloads the row with its new Estado, so a second Eliminar is
                    // stopped by the "Cancelada" check.
                    btnBuscar_Click(sender, e);
                }
                catch (VentaConFacturaVigenteException ex)
                {
                    // Carrera: alguien timbró entre la revisión y la cancelación. Se recalcula el aviso y
                    // se vuelve a ofrecer; como no se canceló nada, no hay información a medias.
                    RevisionFacturasVenta rev2 = RevisionFacturasVenta.Libre;
                    // A failed re-review is ignored and rev2 keeps the Libre value. The offer is
                    // still made with the exception's reason and whatever invoice list rev2 holds.
                    try { rev2 = CancelacionVentaService.RevisarFacturas(idVenta); } catch { }
                    OfrecerCancelarFactura(ex.Motivo, rev2.Vigentes);
                }
                catch (CancelacionCompletaBloqueadaException exCob)
                {
                    // La factura adentro de la transacción cambió la respuesta: se ofrece devolución.
                    OfrecerDevolucion(idVenta, exCob.Folio.Length > 0 ? exCob.Folio : folio, exCob.Motivo);
                }
                catch (Exception ex)
                {
                    // No se puede decir "no se pudo cancelar" a ciegas. Se manda al usuario a verificar.
                    IxriZo.Diagnostico.ErroresUi.Mostrar(this,
                        "EliminarVentaFrm.BtnEliminarCore",
                        "No se pudo cancelar la venta. Revise si quedó cancelada antes de reintentar.",
                        ex);
                }
            }
        }

        /// <summary>
        /// La venta no se puede cancelar completa: no se canceló nada y no hay nada a medias. Se ofrece
        /// llevar el ticket a la devolución.
        /// </summary>
        private void OfrecerDevolucion(int idVenta, string folio, string motivo)
        {
            // Any answer other than Yes ends here and leaves the sale unchanged.
            if (XtraMessageBox.Show(this,
                    motivo + "\n\nNo se canceló nada.\n\n¿Desea abrir la devolución de este ticket?",
                    "La venta no se cancela completa",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                return;
            // Opens the inventory movement form and loads the sale by id and folio for a return.
            IxriZo.Inventario.FrmMovimientoInventario.Mostrar(this, frm =>
                frm.CargarTicketParaDevolucion(idVenta, folio));
        }

        /// <summary>
        /// La venta tiene facturas vigentes. No se cancela nada: se ofrece abrir
        /// el módulo que cancela facturas.
        /// </summary>
        private void OfrecerCancelarFactura(string motivo,
            System.Collections.Generic.IReadOnlyList<IxriZo.Core.Fiscal.CancelacionVentaFacturada.Factura> vigentes)
        {
            // Declining, or lacking FUNC_CFDI_CANCELAR, returns without refreshing. Opening the
            // module always refreshes afterwards, whatever was done inside it.
            if (XtraMessageBox.Show(this,
                    motivo + "\n\nNo se canceló nada.\n\n¿Desea abrir Cancelar una factura?",
                    "La venta tiene una factura vigente",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                return;
            if (!IxriZo.Security.RoleGuard.RequirePermission(
                    this, "FUNC_CFDI_CANCELAR", "Cancelar facturas CFDI"))
                return;

            // Se precarga el UUID solo cuando hay exactamente una vigente; con varias se elige en el módulo.
            string busqueda = vigentes.Count == 1 ? vigentes[0].Uuid?.Trim() : null;
            // busqueda is null when there are zero or several current invoices, or when the single
            // invoice has no UUID.
            using (var frm = new IxriZo.CFDI.CancelacionFacturasFrm { BusquedaInicial = busqueda })
            {
                frm.ShowDialog(this);
            }
            // La factura pudo cambiar de estado: se refresca el listado.
            btnBuscar_Click(this, EventArgs.Empty);
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Disposes the components container when disposing and it is set, then lets the base form
        /// dispose its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the main form. The grid is read-only, not editable and anchored on every side,
        /// so it resizes with the form. Only the three button clicks are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            lblFolio = new DevExpress.XtraEditors.LabelControl();
            txtFolio = new DevExpress.XtraEditors.TextEdit();
            btnBuscar = new DevExpress.XtraEditors.SimpleButton();
            btnEliminar = new DevExpress.XtraEditors.SimpleButton();
            btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            ((System.ComponentModel.ISupportInitialize)txtFolio.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            SuspendLayout();
            //
            // lblFolio
            //
            lblFolio.Location = new System.Drawing.Point(12, 15);
            lblFolio.Name = "lblFolio";
            lblFolio.Text = "Folio:";
            //
            // txtFolio
            //
            txtFolio.Location = new System.Drawing.Point(60, 12);
            txtFolio.Name = "txtFolio";
            txtFolio.Size = new System.Drawing.Size(200, 20);
            //
            // btnBuscar
            //
            btnBuscar.Location = new System.Drawing.Point(270, 10);
            btnBuscar.Name = "btnBuscar";
            btnBuscar.Size = new System.Drawing.Size(80, 25);
            btnBuscar.Text = "Buscar";
            btnBuscar.Click += btnBuscar_Click;
            //
            // btnEliminar
            //
            btnEliminar.Location = new System.Drawing.Point(360, 10);
            btnEliminar.Name = "btnEliminar";
            btnEliminar.Size = new System.Drawing.Size(80, 25);
            btnEliminar.Text = "Eliminar";
            btnEliminar.Click += btnEliminar_Click;
            //
            // btnCerrar
            //
            btnCerrar.Location = new System.Drawing.Point(450, 10);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(80, 25);
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            //
            // gridControl1
            //
            gridControl1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            gridControl1.Location = new System.Drawing.Point(12, 45);
            gridControl1.MainView = gridView1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new System.Drawing.Size(560, 300);
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });
            //
            // gridView1
            //
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsView.ShowGroupPanel = false;
            //
            // EliminarVentaFrm
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(584, 361);
            Controls.Add(lblFolio);
            Controls.Add(txtFolio);
            Controls.Add(btnBuscar);
            Controls.Add(btnEliminar);
            Controls.Add(btnCerrar);
            Controls.Add(gridControl1);
            Name = "EliminarVentaFrm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Eliminar Venta";
            ((System.ComponentModel.ISupportInitialize)txtFolio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
