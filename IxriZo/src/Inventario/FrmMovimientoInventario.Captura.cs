/*
 * Captures the lines of an inventory movement from the keyboard: resolving the article from typed
 * text or a search dialog, filling the quantity from the code, the scale or the quick-capture
 * rule, and proposing a cost. Keys in the search editor lead to BuscarArticuloPorTexto or
 * AbrirBusquedaArticulos, which call AsignarArticuloSeleccionado and
 * ActualizarExistenciaArticuloBuscar and then try IntentarCapturaRapida, which may add the line at
 * once or move focus to the cost field. The steps share form state: _idArticuloSeleccionado,
 * _costoTecleado, _suprimirEventoCosto, the last preloaded article and warehouse, and the
 * dictionary of costs already offered for repricing. The rest keeps the detail's resulting stock
 * and totals up to date and, on save, offers to update sale prices for articles whose purchase
 * cost changed.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using IxriZo.Consultas;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Articulos;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace IxriZo.Inventario
{
    public partial class FrmMovimientoInventario : XtraForm
    {
        /// <summary>
        /// Ctrl+B opens the search dialog. Enter, Return and Tab either continue with an already
        /// resolved article (quick capture, else focus on quantity) or resolve the typed text.
        /// </summary>
        private void lueArticuloBuscar_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.B)
            {
                AbrirBusquedaArticulos();
                e.Handled = true; e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
            {
                if (_idArticuloSeleccionado > 0)
                {
                    // Código ya resuelto (Enter en el buscador): se enfoca cantidad.
                    PrecargarCantidadDevolvible();
                    if (!IntentarCapturaRapida())
                    {
                        spnCantidad.Focus(); spnCantidad.SelectAll();
                    }
                }
                else if (string.IsNullOrWhiteSpace(lueArticuloBuscar.Text))
                {
                    // With empty text, Tab returns before the key is suppressed, so it keeps its
                    // normal focus movement; Enter on empty text is swallowed and does nothing.
                    if (e.KeyCode == Keys.Tab) return;
                }
                else
                {
                    BuscarArticuloPorTexto();
                }
                // The key is suppressed after the branches have set focus themselves, so it does
                // not also move focus or reach the editor.
                e.Handled = true; e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// F7 reads the scale and reports any problem. Enter goes to the cost field only when it is
        /// visible, enabled and editable; otherwise it adds the line straight away, so a movement
        /// without an editable cost adds on the first Enter.
        /// </summary>
        private void spnCantidad_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F7)
            {
                LeerBasculaACantidad(avisarSiVacio: true);
                e.Handled = true; e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Return)
            {
                if (_spnCosto != null && _spnCosto.Visible && _spnCosto.Enabled && !_spnCosto.Properties.ReadOnly)
                {
                    _spnCosto.Focus(); _spnCosto.SelectAll();
                }
                else
                {
                    btnAgregar_Click(btnAgregar, EventArgs.Empty);
                }
                e.Handled = true; e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Ctrl+G and Ctrl+S both run the same save handler as the Save button.
        /// </summary>
        private void FrmMovimientoInventario_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Control)
            {
                if (e.KeyCode == Keys.G || e.KeyCode == Keys.S)
                {
                    btnGuardar_Click(btnGuardar, EventArgs.Empty);
                    e.Handled = true; e.SuppressKeyPress = true;
                }
            }
        }

        // En una compra, captura rápida SOLO del mismo artículo con el mismo costo ya capturado.
        private bool MismoCostoDeCompra(DataRow r, string tipo, decimal costo)
        {
            // Outside a purchase, or when no positive cost was given, every line matches. A line
            // with no recorded cost (DBNull or zero) also matches. Otherwise costs must agree
            // within 0.00005: line cost 12.5 and new 12.50003 match, 12.5001 does not.
            if (!EsTipoCompra() || costo <= 0) return true;
            decimal costoLinea = r["Costo"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Costo"]);
            return costoLinea <= 0 || Math.Abs(costoLinea - costo) < 0.00005m;
        }

        // Aviso de captura en pantalla.
        private void AvisoCaptura(string texto, Color color)
        {
            // A null text shows as empty, and Color.Empty turns off UseForeColor so the label
            // falls back to its default color.
            lblAvisoCaptura.Text = texto ?? "";
            lblAvisoCaptura.Appearance.ForeColor = color;
            lblAvisoCaptura.Appearance.Options.UseForeColor = !color.IsEmpty;
        }

        // Lleva la grilla al principio, con el primer renglón seleccionado.
        private void ScrollDetalleArriba()
        {
            // Any failure while repositioning the grid is swallowed; it only affects scrolling.
            try
            {
                if (gridViewDetalle == null) return;
                gridViewDetalle.TopRowIndex = 0;
                // The first row is focused only when there is one, since handle 0 does not exist
                // in an empty view.
                if (gridViewDetalle.RowCount > 0)
                    gridViewDetalle.FocusedRowHandle = 0;
            }
            catch { }
        }

        // Captura rápida: si el artículo ya está resuelto y la configuración lo
        // marca para el tipo, se agrega solo. Regla pura en Core.CapturaRapidaMovimiento.
        private bool IntentarCapturaRapida()
        {
            // Returns true when it took over the flow (line added or focus moved to cost) and
            // false when the caller should focus the quantity itself. It needs a resolved article
            // and the quick-capture setting for purchases or for other movements.
            if (_idArticuloSeleccionado <= 0) return false;
            bool esCompra = EsTipoCompra();
            bool config = esCompra ? CapturaRapidaConfig.EnCompras : CapturaRapidaConfig.EnMovimientos;
            if (!config) return false;
            decimal cant = 0m;
            // A spinner value that cannot be converted counts as 0, the same as an empty one.
            try { cant = spnCantidad.EditValue == null ? 0m : Convert.ToDecimal(spnCantidad.EditValue); } catch { cant = 0m; }
            // Only a quantity above 1 is passed as requested; 0 or 1 become null and Decidir
            // chooses the quantity. Spinner 3 passes 3, spinner 1 passes null.
            decimal? cantPedida = cant > 1m ? cant : (decimal?)null;
            decimal costoCampo = 0m;
            try { costoCampo = _spnCosto?.EditValue == null ? 0m : Convert.ToDecimal(_spnCosto.EditValue); } catch { costoCampo = 0m; }
            // Decidir gets the setting, whether this is a purchase, the requested quantity,
            // whether the article is weighable, the cost in the field and whether it was typed; it
            // returns an action and the quantity to use.
            IxriZo.Core.Inventario.DecisionCaptura d = IxriZo.Core.Inventario.CapturaRapidaMovimiento.Decidir(
                config, esCompra, cantPedida, EsArticuloPesable(_idArticuloSeleccionado),
                costoCampo, _costoTecleado);
            switch (d.Accion)
            {
                case AccionCaptura.PedirCosto:
                    // Without a cost field there is nowhere to ask for the cost, so the method
                    // returns false and the caller focuses the quantity.
                    if (_spnCosto != null) // compra: falta costo → El enfoque salta al campo Costo
                    {
                        spnCantidad.EditValue = d.Cantidad;
                        _spnCosto.Focus(); _spnCosto.SelectAll();
                        return true;
                    }
                    return false;
                case AccionCaptura.Agregar:
                    // The decided quantity is written into the spinner before the add handler
                    // runs.
                    spnCantidad.EditValue = d.Cantidad;
                    btnAgregar_Click(this, EventArgs.Empty);
                    return true;
                default:
                    return false;
            }
        }

        private static bool EsArticuloPesable(int idArticulo)
        {
            if (idArticulo <= 0) return false;
            // Any failure in the article cache lookup is treated as not weighable.
            try { return ArticuloCache.Obtener(idArticulo).EsPesable; } catch { return false; }
        }

        // Si el artículo es pesable, lee el peso de la báscula y lo pone en Cantidad.
        private void LeerBasculaACantidad(bool avisarSiVacio)
        {
            // avisarSiVacio is true for F7, which shows a message on each failure, and false when
            // called after resolving a code, which stays silent.
            if (!EsArticuloPesable(_idArticuloSeleccionado))
            {
                if (avisarSiVacio)
                    XtraMessageBox.Show("El artículo seleccionado no es pesable.", "Báscula", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            decimal? peso = IxriZo.Dispositivos.BasculaService.LeerPeso();
            // A missing or zero reading leaves the current quantity untouched.
            if (peso.HasValue && peso.Value > 0)
            {
                spnCantidad.EditValue = peso.Value;
                spnCantidad.Focus();
                spnCantidad.SelectAll();
            }
            else if (avisarSiVacio)
            {
                XtraMessageBox.Show("Sin lectura de la báscula. Verifique que haya producto en la báscula y que esté configurada.", "Báscula", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void BuscarArticuloPorTexto() => BuscarArticuloPorTexto(false);

        /// <summary>
        /// desdeAgregar marks a call from the add path: the article is resolved and the cost
        /// restored, but focus is not moved and neither the scale nor quick capture is used, so the
        /// add can continue.
        /// </summary>
        private void BuscarArticuloPorTexto(bool desdeAgregar)
        {
            // Código ya resuelto y unidad fijada (vía buscador o captura rápida): nunca
            // se re-resuelve desde el texto.
            if (_idArticuloSeleccionado > 0)
            {
                if (desdeAgregar) return;
                spnCantidad.Focus(); spnCantidad.SelectAll();
                return;
            }

            string txt = (lueArticuloBuscar.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(txt)) return;
            // A cost the user typed is saved before resolving, because selecting a different
            // article makes ActualizarExistenciaArticuloBuscar overwrite the field with the
            // proposed cost; the saved value is put back afterwards as typed.
            decimal? costoCapturado = desdeAgregar && _costoTecleado && _spnCosto?.EditValue != null
                ? ToDecimal(_spnCosto.EditValue) : (decimal?)null;
            // The resolver reports whether the code was found, whether it belongs to a deactivated
            // article, and the embedded quantity, amount and equivalence factor.
            var res = IxriZo.Articulos.ArticuloBuscadorPos.Resolver(txt);
            // Código de un artículo desactivado: se avisa aparte y NO abre el alta.
            if (!res.Encontrado && res.EquivalenteDesactivado)
            {
                XtraMessageBox.Show(res.AvisoDesactivado, "Código desactivado",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                lueArticuloBuscar.EditValue = null; lueArticuloBuscar.Focus();
                return;
            }
            if (!res.Encontrado)
            {
                // Alta rápida sin salir del flujo de compra. Las demás búsquedas no
                // dan de alta: ahí un código no existente es un error.
                bool esCompra = string.Equals(cmbTipoMovimiento.Text ?? string.Empty, "Compra",
                    StringComparison.OrdinalIgnoreCase);
                // The default button is No (Button2), so a stray Enter does not open the
                // new-article form.
                if (!string.IsNullOrWhiteSpace(txt) && esCompra && XtraMessageBox.Show(
                    $"No se encontró \"{txt}\".\n¿Desea darlo de alta?", "Artículo no encontrado",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    using var altaCompra = new AltaRapidaArticuloFrm(ModoCapturaConsulta.Nuevo) { EntregaAlGuardar = true };
                    altaCompra.PreLlenarClave(txt);
                    // Only an OK with a positive ArticuloId counts; the same text is then resolved
                    // again so the selection uses the resolver's id, key and name.
                    if (altaCompra.ShowDialog(this) == DialogResult.OK && altaCompra.ArticuloId > 0)
                    {
                        var nuevo = IxriZo.Articulos.ArticuloBuscadorPos.Resolver(txt);
                        // If the new article still does not resolve, the code falls through and
                        // clears the search editor.
                        if (nuevo.Encontrado)
                        {
                            AsignarArticuloSeleccionado(nuevo.IdArticulo, nuevo.Clave, nuevo.Nombre);
                            lueArticuloBuscar.Text = string.IsNullOrWhiteSpace(nuevo.Clave) ? txt : nuevo.Clave;
                            ActualizarExistenciaArticuloBuscar();
                            if (costoCapturado.HasValue) EstablecerCostoCampo(costoCapturado.Value, true);
                            if (desdeAgregar) return;
                            spnCantidad.Focus(); spnCantidad.SelectAll();
                            return;
                        }
                    }
                }
                else
                {
                    XtraMessageBox.Show("No se encontró el artículo.", "Búsqueda", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                // Reached when the article is not found, creation is declined or canceled, or the
                // new article does not resolve; the search is cleared and focused for another try.
                lueArticuloBuscar.EditValue = null; lueArticuloBuscar.Focus();
                return;
            }
            // Un código de empaque fija la unidad de la línea (pieza/caja/paquete):
            // su conversión manda y no se vuelve a escalar.
            _codigoYaConvirtioUnidad = res.FactorEquivalente > 1m || res.CantidadEmbebida > 0m;
            AsignarArticuloSeleccionado(res.IdArticulo, res.Clave, res.Nombre);
            lueArticuloBuscar.Text = string.IsNullOrWhiteSpace(res.Clave) ? txt : res.Clave;
            ActualizarExistenciaArticuloBuscar();
            if (costoCapturado.HasValue) EstablecerCostoCampo(costoCapturado.Value, true);
            // Cantidad del código, ya con el equivalente; sin cantidad se intenta
            // leer la báscula.
            decimal cantInicial = res.CantidadEmbebida;
            // Quantity is the embedded amount times the factor, taking 1 when nothing is embedded.
            // Factor 12 with nothing embedded gives 12, embedded 2 gives 24; factor 1 with 0.5
            // gives 0.5; factor 0 gives 0 and falls through to the scale.
            if (res.FactorEquivalente != 1m)
                cantInicial = (cantInicial > 0m ? cantInicial : 1m) * res.FactorEquivalente;
            // A zero quantity leaves the spinner as it is; the scale is read silently only when
            // the code is not an amount code and the call is not from the add path.
            if (cantInicial > 0m)
                spnCantidad.EditValue = cantInicial;
            else if (!res.EsMonto && !desdeAgregar)
                LeerBasculaACantidad(avisarSiVacio: false);

            // Compra con monto embebido: el monto es el costo de 1 unidad y queda
            // como costo capturado.
            if (res.EsMonto && res.MontoEmbebido > 0m && EsTipoCompra() && _spnCosto != null)
            {
                spnCantidad.EditValue = 1m;
                EstablecerCostoCampo(res.MontoEmbebido, true);
            }

            // From the add path the method stops here; otherwise it continues as after Enter with
            // a resolved article.
            if (desdeAgregar) return;
            // Foco automático a la captura rápida: el código ya resuelve el artículo.
            PrecargarCantidadDevolvible();
            if (IntentarCapturaRapida()) return;
            spnCantidad.Focus(); spnCantidad.SelectAll();
        }

        #region Busqueda Articulos
        /// <summary>
        /// Builds the search dialog in code. Each search fills the grid from
        /// BuscarArticulosConFallback, and choosing a row calls AsignarArticuloSeleccionado inside
        /// the dialog. Once the dialog closes with OK, the same steps as Enter with a resolved
        /// article run.
        /// </summary>
        private void AbrirBusquedaArticulos()
        {
            try
            {
                var frmBusqueda = new XtraForm
                {
                    Text          = "Búsqueda de Artículos",
                    Width         = 800,
                    Height        = 500,
                    StartPosition = FormStartPosition.CenterParent,
                    MinimizeBox   = false,
                    MaximizeBox   = false,
                };

                var lblBuscar = new LabelControl { Text = "Buscar:", Location = new Point(10, 15), AutoSizeMode = LabelAutoSizeMode.None, Width = 60 };
                var txtBuscar = new TextEdit    { Location = new Point(75, 12),  Width = 400 };
                var btnBuscar = new SimpleButton { Text = "Buscar", Location = new Point(480, 10), Width = 80 };

                var gridResultados = new GridControl { Location = new Point(10, 45), Width = 760, Height = 350 };
                var gridView       = new GridView();
                gridResultados.MainView = gridView;
                gridView.GridControl     = gridResultados;
                gridView.OptionsBehavior.Editable = false;
                gridView.OptionsView.ShowGroupPanel = false;

                // Both buttons close the modal dialog through their DialogResult; Seleccionar also
                // sets OK for double-click and Enter in the grid.
                var btnSel     = new SimpleButton { Text = "Seleccionar", Location = new Point(570, 405), Width = 100, DialogResult = DialogResult.OK };
                var btnCancelar = new SimpleButton { Text = "Cancelar",   Location = new Point(680, 405), Width = 100, DialogResult = DialogResult.Cancel };

                frmBusqueda.Controls.AddRange(new Control[] {
                    lblBuscar, txtBuscar, btnBuscar, gridResultados, btnSel, btnCancelar
                });

                // Llena la cuadrícula con los artículos que coinciden con el texto.
                void RealizarBusqueda(string criterio) => gridResultados.DataSource = BuscarArticulosConFallback(criterio ?? string.Empty);

                // Fija el artículo del renglón enfocado y cierra la búsqueda con OK.
                void Seleccionar()
                {
                    if (gridView.GetFocusedDataRow() is not DataRow r) return;
                    AsignarArticuloSeleccionado(Convert.ToInt32(r["IdArticulo"]), r["Clave"]?.ToString(), r["Nombre"]?.ToString());
                    frmBusqueda.DialogResult = DialogResult.OK;
                }

                btnBuscar.Click += (s, e) => RealizarBusqueda(txtBuscar.Text);

                // Typing is debounced: each edit restarts the 250 ms timer, and the Tick stops it
                // before searching, so one search runs after a 250 ms pause.
                var timerFiltro = new System.Windows.Forms.Timer { Interval = 250 };
                timerFiltro.Tick += (s, e) =>
                {
                    timerFiltro.Stop();
                    RealizarBusqueda(txtBuscar.Text);
                };
                txtBuscar.EditValueChanged += (s, e) => { timerFiltro.Stop(); timerFiltro.Start(); };

                // The timer is disposed when the dialog closes, so it cannot tick after the grid
                // is gone.
                frmBusqueda.FormClosed += (s, e) => timerFiltro.Dispose();

                txtBuscar.KeyDown += (s, e) =>
                {
                    // Enter searches at once without waiting for the timer; Down moves into the
                    // grid on the first row, but only when there are results.
                    if (e.KeyCode == Keys.Enter) { RealizarBusqueda(txtBuscar.Text); e.Handled = true; e.SuppressKeyPress = true; }
                    else if (e.KeyCode == Keys.Down && gridView.RowCount > 0)
                    {
                        gridView.FocusedRowHandle = 0; gridResultados.Focus(); e.Handled = true; e.SuppressKeyPress = true;
                    }
                };

                gridView.DoubleClick += (s, e) => Seleccionar();
                gridView.KeyDown += (s, e) =>
                {
                    // In the grid, Enter selects the focused row and Escape returns focus to the
                    // text box.
                    if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Return) { Seleccionar(); e.Handled = true; e.SuppressKeyPress = true; }
                    else if (e.KeyCode == Keys.Escape) { txtBuscar.Focus(); e.Handled = true; e.SuppressKeyPress = true; }
                };

                btnSel.Click += (s, e) => Seleccionar();

                // An initial search with the current (empty) text fills the grid before the dialog
                // opens.
                RealizarBusqueda(txtBuscar.Text);

                if (frmBusqueda.ShowDialog(this) == DialogResult.OK)
                {
                    PrecargarCantidadDevolvible();
                    if (!IntentarCapturaRapida())
                    {
                        spnCantidad.Focus(); spnCantidad.SelectAll();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while building or using the dialog is shown to the user instead of
                // propagating.
                XtraMessageBox.Show("No fue posible abrir la búsqueda de artículos.\n" + ex.Message, "Búsqueda", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ActualizarVisibilidadDestino()
        {
            // The destination warehouse is shown only for "Transferencia"; hiding it also clears
            // its value so no stale destination is kept.
            bool esTraspaso      = cmbTipoMovimiento.Text == "Transferencia";
            lblAlmacenDestino.Visible = esTraspaso;
            lueAlmacenDestino.Visible = esTraspaso;
            if (!esTraspaso) lueAlmacenDestino.EditValue = null;
        }
        #endregion

        #region Existencias

        void ActualizarExistenciaArticuloBuscar()
        {
            // The label is reset first, so every early return leaves "Disp: 0.00" in black.
            lblExistenciaDisp.Text = "Disp: 0.00";
            lblExistenciaDisp.Appearance.ForeColor = Color.Black;

            if (lueArticuloBuscar.EditValue == null || lueArticuloBuscar.EditValue == DBNull.Value) return;
            if (lueAlmacenOrigen.EditValue == null || lueAlmacenOrigen.EditValue == DBNull.Value) return;

            // Stock is looked up only with a search value, an origin warehouse and a resolved
            // article id.
            if (_idArticuloSeleccionado <= 0) return;

            int idArticulo = _idArticuloSeleccionado;
            int idAlmacen  = Convert.ToInt32(lueAlmacenOrigen.EditValue);

            decimal existencia = InventarioService.ObtenerExistencia(idArticulo, idAlmacen);
            lblExistenciaDisp.Text = $"Disp: {existencia:N4}";
            lblExistenciaDisp.Appearance.ForeColor = existencia <= 0 ? Color.Red : Color.DarkGreen;
            // For a return tied to a sale, the label shows the returnable quantity from the
            // sold-quantities dictionary instead of the stock, when the article appears there.
            if (EsDevolucion(cmbTipoMovimiento.Text ?? string.Empty)
                && _idVentaDevolucion > 0
                && _cantVendidaPorArticulo.TryGetValue(idArticulo, out decimal cantVendida))
            {
                lblExistenciaDisp.Text = $"Devolvible: {cantVendida:N4}";
                lblExistenciaDisp.Appearance.ForeColor = cantVendida <= 0 ? Color.Red : Color.DarkGreen;
            }

            // Precarga el último costo unitario de ese artículo en ese almacén.
            // Solo se refresca si cambió el artículo/almacén o si el usuario no lo ha tecleado manualmente.
            bool cambioArticulo = _idArticuloCostoPrecargado != idArticulo;
            bool cambioAlmacen  = _idAlmacenCostoPrecargado != idAlmacen;
            if (_spnCosto != null && (cambioArticulo || cambioAlmacen))
            {
                // A new article always replaces the cost. A warehouse change alone replaces it
                // only when the user did not type it: same article, warehouse 1 to 2, typed 10
                // keeps 10.
                if (cambioArticulo || !_costoTecleado)
                {
                    // A purchase proposes the supplier or last warehouse cost; other movements use
                    // ObtenerCostoArticulo.
                    decimal costoBase = EsTipoCompra()
                        ? CostoPropuestoCompra(idArticulo, idAlmacen)
                        : ObtenerCostoArticulo(idArticulo, idAlmacen, null);
                    // Si hay empaque seleccionado (p. ej. paquete), el costo propuesto
                    // se muestra en ese empaque.
                    decimal costoProp = costoBase > 0 ? CostoEnUnidadSeleccionada(costoBase) : 0m;
                    // The preloaded cost is marked as not typed, so a later warehouse change may
                    // replace it.
                    EstablecerCostoCampo(costoProp, false);
                }
                // The pair is recorded even when the cost was kept, so later calls with the same
                // article and warehouse do nothing.
                _idArticuloCostoPrecargado = idArticulo;
                _idAlmacenCostoPrecargado  = idAlmacen;
            }
        }

        // Setea el costo en el campo sin disparar el evento de captura.
        private void EstablecerCostoCampo(decimal valor, bool tecleado)
        {
            // The flag is raised only while EditValue is assigned, and the finally clears it even
            // if the assignment throws; _costoTecleado then records whether the value counts as
            // typed by the user.
            if (_spnCosto == null) return;
            _suprimirEventoCosto = true;
            try { _spnCosto.EditValue = valor; }
            finally { _suprimirEventoCosto = false; }
            _costoTecleado = tecleado;
        }

        // Costo propuesto en una compra: primero el del proveedor; si no, el último costo
        // en este almacén.
        decimal CostoPropuestoCompra(int idArticulo, int idAlmacen)
        {
            if (idArticulo <= 0) return 0m;
            // The supplier cost is looked up only when the movement has a positive entity id;
            // otherwise, or when it is zero, the last cost in the warehouse is used.
            decimal costoProveedor = _entidadMovimientoId > 0
                ? IxriZo.Compras.CostoProveedorService.CostoDelProveedor(_entidadMovimientoId, idArticulo) : 0m;
            decimal costoBase = costoProveedor > 0 ? costoProveedor : ObtenerUltimoCostoAlmacen(idArticulo, idAlmacen, null);
            // El costo del proveedor (o del almacén) se muestra ajustado al modo de
            // captura del usuario.
            return CostoEnMonedaDeCaptura(costoBase);
        }

        // Costo en la unidad seleccionada: sin empaque = costo; con empaque se calcula con el factor.
        decimal CostoEnUnidadSeleccionada(decimal costoBase)
        {
            // Without a unit selector or with a factor of 1 or less, the base cost is returned
            // unchanged; otherwise UnidadEntradaCalculo converts it using the factor and the
            // selected unit.
            if (_cboUnidad == null || _factorUnidadLinea <= 1) return costoBase;
            return IxriZo.Core.Articulos.UnidadEntradaCalculo.CostoDeUnidad(
                costoBase, _factorUnidadLinea, UnidadEntradaSeleccionada);
        }

        /// <summary>
        /// Each detail row gets a fresh stock lookup for the origin warehouse (one service call per
        /// row) and its resulting stock for the current movement type; the grid and totals are then
        /// refreshed.
        /// </summary>
        void RecalcularExistenciasNuevas()
        {
            if (lueAlmacenOrigen.EditValue == null || lueAlmacenOrigen.EditValue == DBNull.Value) return;
            int idAlmacen = Convert.ToInt32(lueAlmacenOrigen.EditValue);
            string tipo   = cmbTipoMovimiento.Text ?? "";

            foreach (DataRow row in _dtDetalle.Rows)
            {
                int idArt          = Convert.ToInt32(row["IdArticulo"]);
                decimal cant       = Convert.ToDecimal(row["Cantidad"]);
                decimal existencia = InventarioService.ObtenerExistencia(idArt, idAlmacen);
                row["ExistenciaActual"] = existencia;
                row["ExistenciaNueva"]  = CalcularExistenciaNueva(tipo, existencia, cant);
            }
            gridControlDetalle.RefreshDataSource();
            ActualizarTotales();
        }

        /// <summary>
        /// Return to supplier is checked first and subtracts. Otherwise, with stock 10 and quantity
        /// 3, entry types give 13, exit types give 7, and an unknown type leaves 10.
        /// </summary>
        static decimal CalcularExistenciaNueva(string tipo, decimal actual, decimal cantidad)
        {
            // La devolución a proveedor saca mercancía del almacén.
            if (EsDevolucionProveedor(tipo)) return actual - cantidad;
            return tipo switch
            {
                "Compra"          => actual + cantidad,
                OrigenDevolucion  => actual + cantidad,
                "Ajuste Entrada"  => actual + cantidad,
                "Merma"           => actual - cantidad,
                "Ajuste Salida"   => actual - cantidad,
                "Transferencia"   => actual - cantidad,
                "Desperdicio"     => actual - cantidad,
                _                 => actual,
            };
        }

        #endregion

        void ActualizarTotales()
        {
            // Return prices are re-evaluated before the totals are counted.
            RevaluarPreciosDevolucion(false);
            int renglones = _dtDetalle.Rows.Count;
            decimal unidades = 0;
            foreach (DataRow r in _dtDetalle.Rows)
                unidades += Convert.ToDecimal(r["Cantidad"]);

            lblTotalLineas.Text   = $"Renglones: {renglones}";
            // Units are summed across all rows and formatted with the invariant culture: 1234.5
            // shows as "1,234.5" and 3 as "3".
            lblTotalUnidades.Text = "Unidades: " + unidades.ToString("#,##0.####", CultureInfo.InvariantCulture);

            // En una compra también se actualiza el desglose de la compra.
            if (EsTipoCompra() && _panelCompra != null && _lblcTotal != null)
                ActualizarDesgloseCompra();
        }

        bool EsTipoCompra() => string.Equals(cmbTipoMovimiento.Text ?? string.Empty,
            "Compra", StringComparison.OrdinalIgnoreCase);

        // El precio y los impuestos se administran en la oficina: este aviso se da
        // una sola vez por captura.
        private void AvisarPrecioDeLaCentral()
        {
            // Once the flag is set, later calls return without showing the message.
            if (_avisoPrecioCentralDado) return;
            _avisoPrecioCentralDado = true;
            XtraMessageBox.Show(this,
                "El precio y los impuestos los administra la oficina central. La compra quedó registrada con su costo; el precio de venta y los impuestos del artículo se cambian en la oficina y llegan a esta caja con la siguiente sincronización.",
                "Precios de venta", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // Costo realmente pagado en una compra: el capturado menos la parte de
        // impuesto del artículo cuando el costo incluye impuesto. Un CFDI importado
        // entra completo; la captura manual obedece el selector de la caja.
        decimal CostoNetoCompra(int idArticulo, decimal costoCapturado, bool incluyeImpuesto)
        {
            // Without tax included, the typed cost is already net; otherwise the tax share is
            // removed by ExtraerCostoNeto.
            if (!incluyeImpuesto) return costoCapturado;
            return ExtraerCostoNeto(idArticulo, costoCapturado);
        }

        /// <summary>
        /// An imported CFDI is always taken as net; for manual capture the tax is removed only when
        /// CostoCompraIncluyeImpuesto says the cost includes it.
        /// </summary>
        decimal CostoNetoCompra(int idArticulo, decimal costoCapturado)
            => CostoNetoCompra(idArticulo, costoCapturado, _cfdiImportado == null && CostoCompraIncluyeImpuesto());

        // Ofrece actualizar el precio de venta cuando el costo cambió respecto al último del almacén.
        private RespuestaCambioCosto OfrecerActualizarPrecioPorCosto(
            int idArticulo, string clave, string nombre, int idAlmacen, decimal costoNuevo, string? progreso = null)
        {
            try
            {
                // The checks run in order and any of them answers No without a dialog: no cost,
                // repricing off, same cost already offered in this purchase, or cost equal to the
                // last warehouse cost.
                if (costoNuevo <= 0) return RespuestaCambioCosto.No;
                if (!IxriZo.Compras.RepreciarConfig.Ofrecer) return RespuestaCambioCosto.No;
                bool yaOfrecidoEnEstaCompra = _costoPrecioOfrecido.TryGetValue(idArticulo, out decimal costoOfrecido);
                // Costs within 0.005 count as equal: offered 10.00 and new 10.004 are not asked
                // again, 10.01 is.
                if (yaOfrecidoEnEstaCompra && Math.Abs(costoNuevo - costoOfrecido) < 0.005m) return RespuestaCambioCosto.No;

                decimal ultimoCosto = ObtenerUltimoCostoAlmacen(idArticulo, idAlmacen, null);
                // A last cost of zero means no history in the warehouse, so this check never
                // blocks the offer.
                if (ultimoCosto > 0 && Math.Abs(costoNuevo - ultimoCosto) < 0.005m) return RespuestaCambioCosto.No;

                // Si en esta sucursal el precio lo decide la oficina central, solo se avisa.
                if (IxriZo.Compras.RepreciarConfig.LoDecideLaCentral)
                {
                    AvisarPrecioDeLaCentral();
                    return RespuestaCambioCosto.No;
                }

                // "No y omitir el resto": ya no se pregunta por ningún artículo nuevo.
                if (_omitirPreciosResto && !yaOfrecidoEnEstaCompra)
                {
                    // Se registra aunque no se pregunte.
                    _costoPrecioOfrecido[idArticulo] = costoNuevo;
                    return RespuestaCambioCosto.No;
                }

                // The cost is recorded before the dialog opens, so the same article and cost are
                // not asked again whatever the answer.
                _costoPrecioOfrecido[idArticulo] = costoNuevo;
                using var frmActualizar = new FrmActualizarPrecioCosto(
                    idArticulo, clave, nombre, ultimoCosto, costoNuevo, conOmitirTodos: true, progreso: progreso);
                frmActualizar.ShowDialog(this);
                switch (frmActualizar.Resultado)
                {
                    case FrmActualizarPrecioCosto.Respuesta.Actualizado:
                        return RespuestaCambioCosto.Actualizado;
                    case FrmActualizarPrecioCosto.Respuesta.OmitirTodos:
                        OmitirPreciosDelRestoDeLaCompra();
                        return RespuestaCambioCosto.OmitirTodos;
                    default:
                        return RespuestaCambioCosto.No;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged at debug level and treated as No, so it does not stop the
                // capture or the save.
                AppLogger.Debug("[FrmMovimientoInventario] ofrecer precio por costo: " + ex.Message);
                return RespuestaCambioCosto.No;
            }
        }

        // Marca TODOS los renglones del detalle como "ya ofrecidos" con el costo neto
        // que se les ofrecería.
        private void OmitirPreciosDelRestoDeLaCompra()
        {
            // Each article in the detail is recorded with the cost computed under the same tax
            // rule as the two-argument CostoNetoCompra, so its offer check later finds a match and
            // does not ask again unless the cost changes.
            _omitirPreciosResto = true;
            bool incImp = _cfdiImportado == null && CostoCompraIncluyeImpuesto();
            foreach (var (idArticulo, _, _, costo) in CostosPorArticuloDelDetalle(incImp))
                _costoPrecioOfrecido[idArticulo] = costo;
        }

        // Al guardar, ofrece actualizar el precio de cada artículo cuyo costo cambió.
        private void RevisarCambiosDeCostoAlGuardar(int idAlmacen, bool costoIncluyeImpuesto)
        {
            // Runs only with a valid warehouse and at least one detail row; the progress text is
            // "i de n" for each article.
            if (idAlmacen <= 0 || _dtDetalle.Rows.Count == 0) return;
            var costos = CostosPorArticuloDelDetalle(costoIncluyeImpuesto);
            for (int i = 0; i < costos.Count; i++)
            {
                var (idArticulo, clave, nombre, costo) = costos[i];
                // Stops at the first "skip all": with five articles and that answer on the third,
                // the fourth and fifth are not asked.
                if (OfrecerActualizarPrecioPorCosto(idArticulo, clave, nombre, idAlmacen, costo,
                        $"{i + 1} de {costos.Count}") == RespuestaCambioCosto.OmitirTodos)
                    return;
            }
        }
    }
}
