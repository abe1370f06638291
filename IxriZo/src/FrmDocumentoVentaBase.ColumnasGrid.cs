/*
 * Handles the detail grid, the toolbar, the client prompts and the shortcut dialogs of the sales
 * document form. InicializarGrid builds the detail DataTable and binds it to the grid. It hides
 * internal columns and applies the cashier column order. It also hooks table events so that every
 * add, change or delete marks the draft dirty and recalculates totals. For sales with the TV
 * series, the client is requested from configuration flags before payment or at start. Column
 * visibility and widths for the sales grid and the article search grid are stored in ConfigService
 * as comma-separated name lists and "Name:Width" pairs, read back once and written on close.
 */
using System.Drawing.Drawing2D;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using IxriZo.Actualizacion;
using IxriZo.Helpers;
using IxriZo.Configuracion;
using IxriZo.Security;
using IxriZo.Clientes;
using IxriZo.Pagos;
using IxriZo.Ventas;
using IxriZo.Faltantes;
using IxriZo.Servicios;
using DevExpress.Utils;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Recargas;
using System.Drawing;
using System.Windows.Forms;

namespace IxriZo
{
    /// <summary>
    /// Base común del documento de venta (cajero + compras).
    /// Centraliza el DataTable, la cuadrícula superior y el panel de pagos.
    /// </summary>
    public partial class FrmDocumentoVentaBase : XtraForm, IAvisoRecargas, IDocumentoEnCurso
    {
        private void AbrirVerificadorPreciosDesdeAtajo()
        {
            // Any failure opening the price checker is only logged at debug level, so a shortcut
            // never breaks the sale in progress.
            try
            {
                using (var frm = new Ventas.FrmVerificadorPrecios())
                    frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm] verificador: " + ex.Message);
            }
        }

        private void AbrirCapturaFaltanteDesdeAtajo()
        {
            try
            {
                // RequirePermission receives this form as owner; when it returns false the capture
                // dialog is not opened at all.
                if (!RoleGuard.RequirePermission(this, "FUNC_FALT_CAPTURAR"))
                    return;

                // The capture form receives the current client id, or null when no client is
                // selected, so a shortage can be captured without a client.
                using var frm = new IxriZo.Faltantes.FrmCapturaFaltante(IdClienteSeleccionadoParaFaltante());
                frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm] captura de faltante: " + ex.Message);
            }
        }

        private int? IdClienteSeleccionadoParaFaltante()
        {
            try
            {
                // Ids of zero or below mean "no client" and are turned into null for the caller.
                if (_clienteIdSeleccionado > 0)
                    return _clienteIdSeleccionado;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm] cliente para faltante: " + ex.Message);
            }

            return null;
        }

        private bool SolicitarClienteEnVentasHabilitado()
        {
            try
            {
                // The sales-specific key wins; the generic POS_SOLICITAR_CLIENTE key is read only
                // when the first is missing or blank.
                string v = _configService.Get("POS_SOLICITAR_CLIENTE_EN_VENTAS");
                if (string.IsNullOrWhiteSpace(v))
                    v = _configService.Get("POS_SOLICITAR_CLIENTE");

                // Accepted true values are TRUE, 1, SI and YES in any letter case; anything else,
                // including null, means disabled.
                return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(v, "1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(v, "SI", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(v, "YES", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // A configuration read failure disables the client prompt instead of blocking the
                // sale.
                return false;
            }
        }

        private bool AbrirModalObservacionesDocumento()
        {
            // The dialog is built in code and disposed by using; its fixed border and hidden
            // maximize/minimize boxes keep the memo layout at fixed coordinates.
            using var frm = new XtraForm
            {
                Text = "Observaciones del documento",
                Width = 560,
                Height = 360,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            var txt = new DevExpress.XtraEditors.MemoEdit
            {
                Location = new System.Drawing.Point(12, 12),
                Size = new System.Drawing.Size(520, 265),
                Text = _observacionesDocumento
            };

            var btnOk = new DevExpress.XtraEditors.SimpleButton
            {
                Text = "Aceptar",
                Location = new System.Drawing.Point(376, 290),
                Width = 75,
                DialogResult = DialogResult.OK
            };

            var btnCancelar = new DevExpress.XtraEditors.SimpleButton
            {
                Text = "Cancelar",
                Location = new System.Drawing.Point(457, 290),
                Width = 75,
                DialogResult = DialogResult.Cancel
            };

            frm.Controls.Add(txt);
            frm.Controls.Add(btnOk);
            frm.Controls.Add(btnCancelar);
            // Assigning AcceptButton and CancelButton gives the dialog its OK and Cancel results;
            // Esc closes it as Cancel.
            frm.AcceptButton = btnOk;
            frm.CancelButton = btnCancelar;

            // On Cancel the previous observations stay untouched and false is returned so the
            // caller can tell nothing changed.
            if (frm.ShowDialog(this) != DialogResult.OK)
                return false;

            // Stored trimmed; a null Text becomes an empty string, so _observacionesDocumento is
            // never null after an accepted edit.
            _observacionesDocumento = txt.Text?.Trim() ?? string.Empty;
            return true;
        }

        private bool AsegurarClienteAntesDePagos()
        {
            // The client is only demanded when the payments tab is in use, the series is TV
            // (compared trimmed and case-insensitively), the config flag is on and no client is
            // chosen yet; any other case lets payment continue.
            if (!MostrarPagos)
                return true;

            if ((SerieFolio ?? string.Empty).Trim().ToUpperInvariant() != "TV")
                return true;

            if (!SolicitarClienteEnVentasHabilitado())
                return true;

            if (_clienteIdSeleccionado > 0)
                return true;

            int anterior = _clienteIdSeleccionado;
            // Opens the client search; whether payment may proceed depends only on a client having
            // been selected after it closes.
            MostrarBuscadorClientes();
            return _clienteIdSeleccionado > 0 || anterior > 0;
        }

        private int ClientePredeterminadoCfg()
        {
            try
            {
                // Example: " 15 " parses to 15; "abc", "0" or "-3" give 0, which callers treat as
                // no default client. Exceptions also yield 0.
                return int.TryParse((_configService.Get("CLI_CLIENTE_PREDETERMINADO") ?? string.Empty).Trim(), out int id) && id > 0 ? id : 0;
            }
            catch { return 0; }
        }

        private void AplicarClientePredeterminado()
        {
            // Purchases never get a default sales client.
            if (EsCompra)
                return;

            int clienteId = ClientePredeterminadoCfg();
            if (clienteId <= 0)
                return;

            try
            {
                // A failure assigning the configured client is logged and the document simply
                // starts without a client.
                AsignarClienteSeleccionado(clienteId);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm] cliente predeterminado: " + ex.Message);
            }
        }

        private bool SolicitarClienteAlInicioSiAplica()
        {
            // Same gates as AsegurarClienteAntesDePagos, checked in a slightly different order.
            // Here the quick client form is shown instead of the search.
            if (!MostrarPagos)
                return true;

            if ((SerieFolio ?? string.Empty).Trim().ToUpperInvariant() != "TV")
                return true;

            if (_clienteIdSeleccionado > 0)
                return true;

            if (!SolicitarClienteEnVentasHabilitado())
                return true;

            // The argument true is passed to AltaRapidaClienteFrm as is. Cancelling, or closing
            // with ClienteId of zero or less, returns false to the caller.
            using var frm = new AltaRapidaClienteFrm(true);
            if (frm.ShowDialog(this) != DialogResult.OK || frm.ClienteId <= 0)
                return false;

            AsignarClienteSeleccionado(frm.ClienteId);
            // Returns whether the assignment actually left a positive client id, not just whether
            // the dialog returned OK.
            return _clienteIdSeleccionado > 0;
        }

        private static bool EjecutarAtajoBarra(BarButtonItem item)
        {
            // Triggers the bar button as if clicked and always reports the shortcut as handled.
            item.PerformClick();
            return true;
        }

        private static string EtiquetaComisionRecarga(string categoria)
        {
            // Null becomes empty and is trimmed first. "Servicio" maps to "Servicios" and empty
            // maps to "Recargas"; any other text is returned trimmed as it came.
            string c = (categoria ?? string.Empty).Trim();
            return c switch
            {
                "Recarga" => "Recargas",
                "Servicio" => "Servicios",
                "Otro" => "Otros",
                "" => "Recargas",
                _ => c
            };
        }

        private bool SeleccionarPrimerArticulo()
        {
            if (gridViewDetalle.RowCount <= 0)
                return false;

            // Converts visible index 0 into a row handle so sorting or filtering is respected; a
            // negative result falls back to handle 0.
            int handle = gridViewDetalle.GetVisibleRowHandle(0);
            if (handle < 0)
                handle = 0;

            gridViewDetalle.FocusedRowHandle = handle;
            gridViewDetalle.MakeRowVisible(handle);
            // Focus moves to the grid control so arrow keys keep working on the selected row.
            gridControlDetalle.Focus();
            return true;
        }

        private bool SeleccionarUltimoArticulo()
        {
            if (gridViewDetalle.RowCount <= 0)
                return false;

            // Example: with 5 rows the visible index 4 is converted; if that yields a negative
            // handle, handle 4 is used directly.
            int handle = gridViewDetalle.GetVisibleRowHandle(gridViewDetalle.RowCount - 1);
            if (handle < 0)
                handle = gridViewDetalle.RowCount - 1;

            gridViewDetalle.FocusedRowHandle = handle;
            gridViewDetalle.MakeRowVisible(handle);
            gridControlDetalle.Focus();
            return true;
        }

        private void EnfocarFilaDetalle(DataRow row)
        {
            try
            {
                if (row == null || gridViewDetalle == null)
                    return;

                // Linear scan over row handles comparing DataRow references; if the row is not in
                // the view nothing is focused.
                for (int rowHandle = 0; rowHandle < gridViewDetalle.RowCount; rowHandle++)
                {
                    DataRow found = gridViewDetalle.GetDataRow(rowHandle);
                    if (ReferenceEquals(found, row))
                    {
                        gridViewDetalle.FocusedRowHandle = rowHandle;
                        gridViewDetalle.MakeRowVisible(rowHandle);
                        return;
                    }
                }
            }
            catch { }
        }

        private void AplicarVisibilidadPagos()
        {
            if (xtraTabPagePagos != null)
            {
                // Hiding the payments tab while it is selected would leave no valid page, so
                // selection moves to the point-of-sale tab.
                xtraTabPagePagos.PageVisible = _mostrarPagos;
                if (!_mostrarPagos && xtraTabControl1.SelectedTabPage == xtraTabPagePagos)
                    xtraTabControl1.SelectedTabPage = xtraTabPagePuntoDeVenta;
            }

            if (bbInsertCobrar != null)
            {
                bbInsertCobrar.Visibility = BarItemVisibility.Always;
                // With payments the button reads "Cobrar". Without them, series TP gets "Terminar
                // pedido" and any other series gets "Terminar e imprimir". The hint appends "
                // (Insert)" to the same text.
                string caption = _mostrarPagos
                    ? "Cobrar"
                    : (SerieFolio ?? string.Empty).Trim().ToUpperInvariant() == "TP" ? "Terminar pedido" : "Terminar e imprimir";
                bbInsertCobrar.Caption = caption;
                bbInsertCobrar.Hint = caption + " (Insert)";
            }
        }

        private static bool IconosGrandesHabilitados()
        {
            try
            {
                // A new ConfigService is created because the method is static. Accepted values are
                // TRUE, 1 and SI; YES is not accepted here.
                string value = (new ConfigService().Get("POS_ICONOS_GRANDES") ?? string.Empty).Trim();
                return string.Equals(value, "TRUE", StringComparison.OrdinalIgnoreCase) || value == "1" || string.Equals(value, "SI", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private void ConfigurarBarraHerramientas()
        {
            foreach (BarItem item in barManager1.Items)
            {
                // Only bar buttons are changed, so each shows both caption and glyph.
                if (item is BarButtonItem btn)
                    btn.PaintStyle = BarItemPaintStyle.CaptionGlyph;
            }
        }

        private void AplicarIconosGrandesDeLaCaja()
        {
            if (!IconosGrandesHabilitados())
                return;

            foreach (BarItem item in barManager1.Items)
            {
                if (item is not BarButtonItem b)
                    continue;

                // For raster icons the large image replaces the small one. For SVG icons only the
                // render size is raised to IconoBarraGrandePx square.
                if (b.ImageOptions.LargeImage != null)
                    b.ImageOptions.Image = b.ImageOptions.LargeImage;
                if (b.ImageOptions.SvgImage != null)
                    b.ImageOptions.SvgImageSize = new System.Drawing.Size(IconoBarraGrandePx, IconoBarraGrandePx);
            }
        }

        private void InicializarGrid()
        {
            // The table is bound before PopulateColumns so the grid creates one column per
            // DataTable column. Every later column setting relies on those columns existing.
            dtDetalle = VentaDocumentoEsquema.CrearDetalle(true);
            gridControlDetalle.DataSource = dtDetalle;
            gridViewDetalle.PopulateColumns();
            AplicarColumnasDelTicket();
            ConfigurarColumnasKit();
            var colDesc = gridViewDetalle.Columns["DescuentoPct"];
            if (colDesc != null)
            {
                colDesc.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                colDesc.DisplayFormat.FormatString = "0.##' %'";
            }
            HabilitarSeleccionColumnasVenta();
            // Starts with the grid read-only; discount editing is opened later through the same
            // method.
            ConfigurarEdicionDescuentoGrid(permite: false);
            gridViewDetalle.CellValueChanged += GridViewDetalle_CellValueChanged;
            gridViewDetalle.KeyDown += (s, e) =>
            {
                // Delete reuses the delete-line button handler, passing this when there is no
                // sender.
                if (e.KeyCode == Keys.Delete)
                    btnEliminarLinea_Click(s ?? this, EventArgs.Empty);
                if (e.KeyCode == Keys.Enter)
                {
                    // Enter opens the selected line for editing and is marked handled so the grid
                    // does not also move to the next row.
                    EditarPartidaSeleccionada();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };
            gridViewDetalle.DoubleClick += (s, e) =>
            {
                DobleClicEnPartida();
            };
            dtDetalle.RowChanged += (_, e) =>
            {
                // Any row change marks the draft as unsaved, even while refreshing is suspended.
                MarcarBorradorSucio();

                // When the first line of an empty ticket is added, the payment methods are
                // recalculated for the new ticket.
                if (e.Action == DataRowAction.Add && dtDetalle.Rows.Count == 1)
                    ReacotarFormasPagoAlEmpezarTicket();

                // While _refrescoDetalleSuspendido is above zero, totals are not recalculated per
                // row. An added row is only remembered in _altaDetalleDurantePausa so the work can
                // be done once afterwards.
                if (_refrescoDetalleSuspendido > 0)
                {
                    if (e.Action == DataRowAction.Add)
                        _altaDetalleDurantePausa = true;
                    return;
                }

                ActualizarTotales();

                // After an add outside a pause the last row is scrolled into view.
                if (e.Action == DataRowAction.Add)
                    MostrarUltimaFilaVenta();
            };
            dtDetalle.RowDeleted += (_, __) =>
            {
                MarcarBorradorSucio();
                ActualizarTotales();
            };
            // Totals are also recalculated when a new row object is created, before it is added to
            // the table.
            dtDetalle.TableNewRow += (_, __) => ActualizarTotales();
        }

        private void AplicarColumnasDelTicket()
        {
            foreach (DevExpress.XtraGrid.Columns.GridColumn col in gridViewDetalle.Columns)
            {
                // Internal columns for the current mode (sale or purchase) are hidden and removed
                // from the customization form, so the user cannot show them again.
                if (VentaDocumentoEsquema.EsInterna(col.FieldName, EsCompra))
                {
                    col.Visible = false;
                    col.OptionsColumn.ShowInCustomizationForm = false;
                }
            }

            int visibleIndex = 0;
            // Captions come from ColumnasDelCajero. Visible order follows that list for sales
            // only; definitions whose column is absent are skipped without using an index.
            foreach (var col in VentaDocumentoEsquema.ColumnasDelCajero)
            {
                var gc = gridViewDetalle.Columns[col.Columna];
                if (gc == null)
                    continue;
                gc.Caption = col.Rotulo;
                if (!EsCompra)
                    gc.VisibleIndex = visibleIndex++;
            }
        }

        private RefrescoDetallePausa SuspenderRefrescoDetalle()
        {
            return new RefrescoDetallePausa(this);
        }

        private void MostrarUltimaFilaVenta()
        {
            try
            {
                if (gridViewDetalle == null || gridViewDetalle.RowCount <= 0)
                    return;

                // BeginInvoke defers scrolling until the current RowChanged handling finishes, so
                // the grid has already picked up the new row. The row count is checked again
                // inside because it may change meanwhile.
                BeginInvoke(new Action(() =>
                {
                    if (gridViewDetalle == null || gridViewDetalle.RowCount <= 0)
                        return;

                    int last = gridViewDetalle.GetVisibleRowHandle(gridViewDetalle.RowCount - 1);
                    if (last < 0)
                        last = gridViewDetalle.RowCount - 1;

                    gridViewDetalle.MakeRowVisible(last);
                }));
            }
            catch { }
        }

        private void HabilitarSeleccionColumnasVenta()
        {
            // Purchases keep the grid's default column setup.
            if (EsCompra || gridViewDetalle == null)
                return;

            // Autoajuste desactivado para respetar el ancho de cada renglón.
            gridViewDetalle.OptionsView.ColumnAutoWidth = false;
            // Cada renglón se afina a su propio ancho, uno a la vez.
            foreach (var def in VentaDocumentoEsquema.ColumnasDelCajero)
            {
                var gc = gridViewDetalle.Columns[def.Columna];
                // Columns named in ColumnasDelCajero that are missing from the grid are skipped.
                if (gc != null)
                    gc.Width = Esc(def.Ancho);
            }

            // Columns hidden at this point leave the customization form, so users can only toggle
            // those that are visible now.
            foreach (DevExpress.XtraGrid.Columns.GridColumn col in gridViewDetalle.Columns)
            {
                if (!col.Visible)
                    col.OptionsColumn.ShowInCustomizationForm = false;
            }

            gridViewDetalle.OptionsCustomization.AllowColumnMoving = true;
            gridViewDetalle.OptionsCustomization.AllowQuickHideColumns = true;
        }

        /// <summary>Restaura la elección de columnas y anchos guardada en una corrida anterior.</summary>
        private void RestaurarColumnasVenta()
        {
            // _columnasVentaRestauradas makes this run once per form, which also keeps the
            // FormClosing save handler from being attached twice.
            if (EsCompra || gridViewDetalle == null || _columnasVentaRestauradas)
                return;

            _columnasVentaRestauradas = true;

            try
            {
                var config = new ConfigService();

                // Visibilidad
                var visibles = config.Get(CFG_GRID_VENTAS_COLS);
                if (!string.IsNullOrWhiteSpace(visibles))
                {
                    // Saved names are trimmed and compared case-insensitively, e.g. "Codigo,
                    // descripcion" matches columns Codigo and Descripcion.
                    var nombresVisibles = new HashSet<string>(
                        visibles.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()),
                        StringComparer.OrdinalIgnoreCase);
                    
                    var hiddenOnlyColumns = new[] { "DescuentoPct" };
                    // If the saved list does not name DescuentoPct, that column keeps its current
                    // visibility instead of being hidden.
                    bool descuentoIsVisible = hiddenOnlyColumns.Any(n => nombresVisibles.Contains(n));

                    foreach (DevExpress.XtraGrid.Columns.GridColumn col in gridViewDetalle.Columns)
                    {
                        // Columns outside the customization form (internal ones) are never changed
                        // by saved settings.
                        if (!col.OptionsColumn.ShowInCustomizationForm)
                            continue;

                        if (!descuentoIsVisible && hiddenOnlyColumns.Contains(col.FieldName, StringComparer.OrdinalIgnoreCase))
                            continue; // conserva su estado actual

                        // Every other listed-or-not column follows the saved list: named columns
                        // are shown, unnamed ones hidden.
                        col.Visible = nombresVisibles.Contains(col.FieldName);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm] restaurar columnas: " + ex.Message);
            }

            try
            {
                // Anchos: respeta lo que el cajero haya ajustado con el divisor en corridas anteriores
                var anchos = new ConfigService().Get(CFG_GRID_VENTAS_ANCHOS);
                if (!string.IsNullOrWhiteSpace(anchos))
                {
                    foreach (var par in anchos.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Each pair is split at its last colon. Example: "Descripcion:220" sets
                        // width 220; ":80", "Precio" or "Precio:x" and widths of zero or less are
                        // skipped.
                        int idx = par.LastIndexOf(':');
                        if (idx <= 0)
                            continue;

                        var nombre = par.Substring(0, idx).Trim();
                        if (!int.TryParse(par.Substring(idx + 1).Trim(), out int ancho) || ancho <= 0)
                            continue;

                        var col = gridViewDetalle.Columns[nombre];
                        if (col != null && col.OptionsColumn.ShowInCustomizationForm)
                            col.Width = ancho;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm] restaurar anchos: " + ex.Message);
            }

            // Saving on close is attached here, after restoring, so the values written are the
            // ones the user ended with.
            FormClosing += (_, __) => GuardarColumnasVenta();
        }

        private static void AplicarColumnasBuscador(DevExpress.XtraGrid.Views.Grid.GridView vista)
        {
            // Static and driven only by the view passed in, so the search grid shares the storage
            // format with the sales grid but uses its own keys.
            if (vista == null)
                return;

            try
            {
                // Acceso completo a columnas desde el panel de personalización
                vista.OptionsCustomization.AllowColumnMoving = true;
                vista.OptionsCustomization.AllowQuickHideColumns = true;
                vista.OptionsMenu.EnableColumnMenu = true;

                // El identificador interno no es para la vista de búsqueda del cajero
                foreach (DevExpress.XtraGrid.Columns.GridColumn col in vista.Columns)
                {
                    // IdArticulo leaves the customization form, which also keeps saved visibility
                    // from ever showing it.
                    if (string.Equals(col.FieldName, "IdArticulo", StringComparison.OrdinalIgnoreCase))
                        col.OptionsColumn.ShowInCustomizationForm = false;
                }

                var config = new ConfigService();

                // Visibilidad guardada de corridas anteriores
                var visibles = config.Get(CFG_GRID_BUSCADOR_COLS);
                if (!string.IsNullOrWhiteSpace(visibles))
                {
                    var nombresVisibles = new HashSet<string>(
                        visibles.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()),
                        StringComparer.OrdinalIgnoreCase);

                    foreach (DevExpress.XtraGrid.Columns.GridColumn col in vista.Columns)
                    {
                        // Only user-selectable columns follow the saved list; those named become
                        // visible, the rest are hidden.
                        if (col.OptionsColumn.ShowInCustomizationForm)
                            col.Visible = nombresVisibles.Contains(col.FieldName);
                    }
                }

                // Anchos respetados tras reordenar o ajustar en una sesión previa
                var anchos = config.Get(CFG_GRID_BUSCADOR_ANCHOS);
                if (!string.IsNullOrWhiteSpace(anchos))
                {
                    foreach (var par in anchos.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Same "Name:Width" parsing as the sales grid: split at the last colon,
                        // ignore malformed pairs and non-positive widths.
                        int idx = par.LastIndexOf(':');
                        if (idx <= 0)
                            continue;

                        var nombre = par.Substring(0, idx).Trim();
                        if (!int.TryParse(par.Substring(idx + 1).Trim(), out int ancho) || ancho <= 0)
                            continue;

                        var col = vista.Columns[nombre];
                        if (col != null && col.OptionsColumn.ShowInCustomizationForm)
                            col.Width = ancho;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm] columnas buscador: " + ex.Message);
            }
        }

        private static void GuardarColumnasBuscador(DevExpress.XtraGrid.Views.Grid.GridView vista)
        {
            if (vista == null || vista.Columns.Count == 0)
                return;

            try
            {
                var visibles = vista.Columns
                    .Cast<DevExpress.XtraGrid.Columns.GridColumn>()
                    .Where(col => col.OptionsColumn.ShowInCustomizationForm && col.Visible)
                    .ToList();

                // With no visible column nothing is written, so earlier saved settings are kept
                // instead of being replaced by an empty list.
                if (visibles.Count == 0)
                    return;

                var config = new ConfigService();
                config.Set(CFG_GRID_BUSCADOR_COLS, string.Join(",", visibles.Select(c => c.FieldName)));
                config.Set(CFG_GRID_BUSCADOR_ANCHOS, string.Join(",", visibles.Select(c => $"{c.FieldName}:{c.Width}")));
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm] guardar columnas buscador: " + ex.Message);
            }
        }

        private void GuardarColumnasVenta()
        {
            if (EsCompra || gridViewDetalle == null)
                return;

            try
            {
                // Only user-selectable visible columns are saved; the order of Columns is used,
                // not the on-screen order.
                var visibles = gridViewDetalle.Columns
                    .Cast<DevExpress.XtraGrid.Columns.GridColumn>()
                    .Where(col => col.OptionsColumn.ShowInCustomizationForm && col.Visible)
                    .ToList();

                var config = new ConfigService();
                // Unlike the search grid, an empty selection is written as empty strings, which
                // the restore step treats as no saved setting.
                config.Set(CFG_GRID_VENTAS_COLS, string.Join(",", visibles.Select(c => c.FieldName)));
                config.Set(CFG_GRID_VENTAS_ANCHOS, string.Join(",", visibles.Select(c => $"{c.FieldName}:{c.Width}")));
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm] guardar columnas: " + ex.Message);
            }
        }

        private void ConfigurarEdicionDescuentoGrid(bool permite)
        {
            if (EsCompra || gridViewDetalle == null)
                return;

            // The view's Editable flag follows permite, but every column is locked first so only
            // the two discount columns can ever become editable.
            gridViewDetalle.OptionsBehavior.Editable = permite;
            foreach (DevExpress.XtraGrid.Columns.GridColumn col in gridViewDetalle.Columns)
                col.OptionsColumn.AllowEdit = false;

            foreach (string fieldName in new[] { "Descuento", "DescuentoPct" })
            {
                var col = gridViewDetalle.Columns[fieldName];
                if (col == null)
                    continue;

                // ReadOnly is kept as the opposite of AllowEdit so each discount column is either
                // fully editable or fully read-only.
                col.OptionsColumn.AllowEdit = permite;
                col.OptionsColumn.ReadOnly = !permite;
            }
        }
    }
}
