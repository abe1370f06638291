using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraSplashScreen;
using IxriZo.Articulos;
using IxriZo.Core.Articulos;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    public partial class FrmConteoFisico : XtraForm
    {
        /// <summary>
        /// ¿Hay edición de CANTIDAD tecleada que todavía no se guardó aunque el conteo
        /// sigue abierto? Se decide por el estado de las filas del DataTable.
        /// Si no hay edición, devuelve false.
        /// </summary>
        private bool HayCambiosSinGuardar(bool cerrarEditor = true)
        {
            if (!_idConteoActual.HasValue || _estadoConteoActual != "Abierto") return false;
            if (_dtConteo == null || _dtConteo.Rows.Count == 0) return false;

            // Cerrar la celda en edición (sin guardar nada todavía) para que el
            // DataTable refleje TODO lo tecleado.
            if (cerrarEditor)
            {
                try
                {
                    // PostEditor pushes the open cell's text into the row and UpdateCurrentRow
                    // ends the row edit, so a value still in the editor shows up as Modified;
                    // errors here are swallowed so the check still runs on what reached the table.
                    gridViewConteo.PostEditor();
                    gridViewConteo.UpdateCurrentRow();
                }
                catch { }
            }

            // Rows still Unchanged or only Deleted do not count; GetChanges returns null when
            // nothing is Added or Modified, so a grid with no typed edits reports false.
            return _dtConteo.GetChanges(DataRowState.Added | DataRowState.Modified) != null;
        }

        /// <summary>
        /// Si el usuario va a cambiar de almacén (o cerrar) con edición sin guardar,
        /// pregunta. Devuelve true si se puede seguir con el cambio/cierre, false si
        /// se cancela (Yes = guardar y seguir, No = descartar y seguir, Cancel = abortar).
        /// </summary>
        private bool ResolverCambiosPendientes(string queVaAPasar)
        {
            // With nothing pending the change or close goes ahead without any prompt.
            if (!HayCambiosSinGuardar()) return true;

            var r = XtraMessageBox.Show(
                $"Hay cantidades TECLEADAS en el conteo {lblFolio.Text} que todavía no se guardan.\n\n" +
                $"Antes de {queVaAPasar}, ¿guardarlas?\n\n" +
                "• Sí: se guardan y se continúa.\n" +
                "• No: se descartan (lo escaneado ya está guardado y no se pierde).\n" +
                "• Cancelar: se queda aquí.",
                "Cantidades sin guardar",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Warning);

            if (r == DialogResult.Cancel) return false;

            if (r == DialogResult.Yes)
            {
                try
                {
                    GuardarCantidades();
                    // The save time is stamped only after GuardarCantidades returns, so a failed
                    // save leaves the previous time in place.
                    _ultimoGuardado = IxriZo.Configuracion.HorarioSistema.Ahora();
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show("No se pudieron guardar las cantidades: " + ex.Message +
                        "\n\nNo se hizo nada más.", "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // On a failed save the change or close is aborted and the typed values stay in
                    // the grid for another try.
                    return false;
                }
            }
            else // No → descartar
            {
                // Discarding only rolls back the DataTable; scanned quantities are already
                // persisted, so nothing outside the grid is undone.
                _dtConteo.RejectChanges();
            }

            // Reached after either Yes or No, so the caption drops its unsaved warning before the
            // caller continues.
            ActualizarTituloEncabezado();
            return true;
        }

        /// <summary>
        /// Guarda las cantidades del conteo que están a la vista ANTES de un refresco
        /// del grid que pueda regenerar el DataTable y perderlas.
        /// </summary>
        private void GuardarAntesDeRecargar(int idConteo)
        {
            // Sólo cuando la fila en vista ya ES el conteo actualmente cargado y hay
            // cambios reales sin guardar. Si el conteo de la fila cambió o no había
            // nada cargado antes, no se toca nada (guardar arriesgaría otro conteo).
            if (_idConteoEnGrid == idConteo && HayCambiosSinGuardar())
            {
                // Saves only when the grid still holds this same conteo; otherwise the rows in
                // view belong to another conteo and saving would write them to the wrong one.
                GuardarCantidades();
                _ultimoGuardado = IxriZo.Configuracion.HorarioSistema.Ahora();
            }
        }

        // Refleja en el título del grupo (y en color) si hay cantidades tecleadas sin guardar.
        private void ActualizarTituloEncabezado()
        {
            // Passes false so repainting the caption never forces the open cell closed while the
            // user is still typing.
            bool hay = HayCambiosSinGuardar(false);
            if (!_idConteoActual.HasValue)
                gcEncabezado.Text = "Conteo actual";
            else if (_estadoConteoActual != "Abierto")
                gcEncabezado.Text = "Conteo consultado (" + _estadoConteoActual + ")  —  solo lectura";
            else
                gcEncabezado.Text = hay
                    ? "Conteo actual  —  hay cantidades TECLEADAS SIN GUARDAR (Ctrl+S para guardar)"
                    : "Conteo actual";

            // The alert colour and UseForeColor are switched together; leaving UseForeColor on
            // with Color.Empty would not restore the skin's default caption colour.
            gcEncabezado.AppearanceCaption.ForeColor = hay ? ColorSemantico.Alerta : Color.Empty;
            gcEncabezado.AppearanceCaption.Options.UseForeColor = hay;
        }

        private void lueAlmacen_EditValueChanging(object sender, ChangingEventArgs e)
        {
            // EditValueChanging fires before the new warehouse is applied, so cancelling here
            // keeps the old warehouse and its unsaved rows.
            if (!ResolverCambiosPendientes("cambiar de almacén")) e.Cancel = true;
        }

        /// <summary>
        /// The prompt is skipped when Windows is shutting down and when another handler already
        /// cancelled; base.OnFormClosing runs only when the close is not being cancelled here.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Salvo al apagar Windows, se pregunta por las cantidades tecleadas sin guardar.
            if (e.CloseReason != CloseReason.WindowsShutDown && !e.Cancel && !ResolverCambiosPendientes("cerrar la ventana"))
                e.Cancel = true;
            else
                base.OnFormClosing(e);
        }

        /// <summary>Ctrl+S → Guardar (si el botón está habilitado).</summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Handled at form level so Ctrl+S works from any focused control, including a grid
            // cell; it is only consumed when the save button is enabled, otherwise the key passes
            // on.
            if (keyData == (Keys.Control | Keys.S) && btnGuardar.Enabled)
            {
                btnGuardar.PerformClick();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// ¿El artículo de la fila se cuenta por rollo? Tela por rollo, o bien (con el
        /// módulo de rollos activo) artículo con lote y sin caducidad.
        /// </summary>
        private static bool EsArticuloPorRollo(DataRow row)
        {
            try
            {
                // A null or non-positive IdArticulo means no article to look up, so the row is
                // treated as not counted by roll.
                int idArt = row["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(row["IdArticulo"]);
                if (idArt <= 0) return false;

                var s = IxriZo.Articulos.ArticuloCache.Obtener(idArt);
                if (s.EsTelaPorRollo) return true;
                // Outside fabric-by-roll, an article counts by roll only when the roll module is
                // on and it tracks lot but not expiry.
                return IxriZo.Trazabilidad.RolloService.ModuloActivo()
                    && s.ManejeLote && !s.ManejeCaducidad;
            }
            catch { return false; }
        }

        /// <summary>
        /// Abre la captura por rollo único de una fila. Si se acepta, el conteo se
        /// recarga para reflejar la suma real.
        /// </summary>
        private void AbrirConteoRollos(DataRow row, decimal? total)
        {
            // Roll counting is allowed only on an open conteo, not during SegundaCaptura, and only
            // with a warehouse chosen.
            if (!_idConteoActual.HasValue || _estadoConteoActual != "Abierto" || SegundaCaptura) return;
            if (lueAlmacen.EditValue == null || lueAlmacen.EditValue == DBNull.Value) return;

            int idArt = row["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(row["IdArticulo"]);
            if (idArt <= 0) return;
            string clave = row["Clave"]?.ToString() ?? string.Empty;
            string nombre = row["Nombre"]?.ToString() ?? string.Empty;

            // Typed quantities are saved first because a confirmed roll dialog reloads the detail
            // and would otherwise drop them; a failed save is reported and the roll dialog does not
            // open, so the typed values stay in the grid.
            try { GuardarCantidades(); }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmConteoFisico.Rollos] guardar antes del conteo por rollo: " + ex.Message);
                XtraMessageBox.Show("No se pudieron guardar las cantidades: " + ex.Message +
                    "\n\nNo se abrió el conteo por rollo.", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            using (var frm = new IxriZo.Trazabilidad.FrmConteoRollos(_idConteoActual.Value, idArt, clave, nombre,
                       AlmacenNombreActual(), Convert.ToInt32(lueAlmacen.EditValue), total, true))
            {
                // Only an OK result reloads, so the row shows the real sum of the rolls.
                if (frm.ShowDialog(this) == DialogResult.OK)
                    CargarDetalleConteo(_idConteoActual.Value);
            }
        }

        private int? UbicacionElegida
        {
            get
            {
                // El editor es un LookUpEdit: su valor es el IdUbicacion elegido o null.
                object v = lueUbicacionEsc.EditValue;
                // Anything other than a positive int, including null or DBNull, counts as no rack
                // declared.
                if (!(v is int id) || id <= 0) return null;
                return id;
            }
        }

        private bool ContandoAuxiliar
        {
            get => chkAuxiliarEsc.Checked;
        }

        /// <summary>
        /// Carga en el desplegable las ubicaciones/racks del almacén elegido. Visible
        /// aunque no haya ninguna: así se sabe que existe y dónde darlas de alta.
        /// </summary>
        private void CargarUbicacionesEscaneo()
        {
            try
            {
                lueUbicacionEsc.EditValue = null;
                int id;
                object sel = lueAlmacen.EditValue;
                // With the service unavailable or no valid warehouse, the rack controls are hidden
                // instead of shown empty.
                if (!UbicacionesService.Disponible() ||
                    !(sel is int aDesde) || aDesde <= 0)
                {
                    MostrarControlesUbicacion(false);
                    return;
                }

                id = aDesde;

                DataTable dt = UbicacionesService.ObtenerUbicaciones(id, true);
                // An empty warehouse keeps the controls visible but disabled, with the null text
                // telling where to add racks.
                if (dt.Rows.Count == 0)
                {
                    lueUbicacionEsc.Properties.DataSource = null;
                    lueUbicacionEsc.Properties.NullText = "(este almacén no tiene racks — dé de alta en Catálogos → Ubicaciones del almacén)";
                    lueUbicacionEsc.Enabled = false;
                    MostrarControlesUbicacion(true);
                    return;
                }

                lueUbicacionEsc.Enabled = true;
                lueUbicacionEsc.Properties.NullText = "(sin declarar rack)";

                // The label column is added to the service's table only once, so reloading the
                // same table does not fail.
                if (!dt.Columns.Contains("Etiqueta")) dt.Columns.Add("Etiqueta", typeof(string));
                foreach (DataRow dr in dt.Rows)
                {
                    string cod = dr["Codigo"]?.ToString() ?? "";
                    string nom = dr["Nombre"]?.ToString() ?? "";
                    // The label shows only the code when the name is blank or equals the code
                    // ignoring case, e.g. "A1" and "a1" give "A1"; otherwise "A1 — Pasillo".
                    dr["Etiqueta"] = string.IsNullOrWhiteSpace(nom) || string.Equals(cod, nom, StringComparison.OrdinalIgnoreCase)
                        ? cod
                        : cod + " — " + nom;
                }
                lueUbicacionEsc.Properties.DataSource = dt;
                lueUbicacionEsc.Properties.ValueMember = "IdUbicacion";
                lueUbicacionEsc.Properties.DisplayMember = "Etiqueta";
                lueUbicacionEsc.Properties.Columns.Clear();
                lueUbicacionEsc.Properties.Columns.Add(new LookUpColumnInfo("Etiqueta", "Ubicación", 240));
                lueUbicacionEsc.Properties.ShowHeader = false;

                MostrarControlesUbicacion(true);
            }
            catch (Exception ex)
            {
                // A load failure hides the rack controls so scanning goes on without a rack.
                AppLogger.Debug("[FrmConteoFisico.CargarUbicacionesEscaneo] " + ex.Message);
                MostrarControlesUbicacion(false);
            }
        }

        /// <summary>
        /// Reinicia el combo de unidad al estado base ("la del artículo que escanee",
        /// sólo esa opción, deshabilitado) y el factor pendiente a 1.
        /// </summary>
        private void ReiniciarComboUnidad()
        {
            cboUnidadEsc.Properties.Items.Clear();
            cboUnidadEsc.Properties.Items.Add("(la del artículo que escanee)");
            cboUnidadEsc.SelectedIndex = 0;
            cboUnidadEsc.Enabled = false;
            // The pending factor goes back to 1 so a later capture without a scanned article is
            // never converted.
            _factorEntradaPendiente = 1m;
        }

        private void MostrarControlesUbicacion(bool visible)
        {
            lblUbicacionEsc.Visible = visible;
            lueUbicacionEsc.Visible = visible;
        }

        /// <summary>
        /// Arma las unidades de captura del artículo recién escaneado: la unidad de
        /// venta siempre presente, más la unidad de COMPRA como opción cuando aplica.
        /// </summary>
        private void PrepararUnidadEscaneo(IxriZo.Articulos.ArticuloBuscadorPos.Resultado res)
        {
            cboUnidadEsc.Properties.Items.Clear();
            _factorEntradaPendiente = 1m;
            var un = UnidadesArticulo.Obtener(res.IdArticulo);
            string salida = string.IsNullOrWhiteSpace(un.Salida) ? "Unidad de venta" : un.Salida;
            cboUnidadEsc.Properties.Items.Add(salida);

            // FactorEquivalente above 1 or a positive CantidadEmbebida is passed to Ofrecer as a
            // hint to offer the purchase unit.
            bool tieneRango = res.FactorEquivalente > 1m;
            bool cantidadFija = res.CantidadEmbebida > 0m;
            if (Articulos.UnidadEntradaConfig.Ofrecer(Core.Articulos.AmbitoUnidadEntrada.ConteoInventario, un, tieneRango || cantidadFija))
            {
                cboUnidadEsc.Properties.Items.Add(un.EtiquetaEntrada);
                // The factor is only set when the purchase unit is offered; otherwise it stays 1
                // from the reset above.
                _factorEntradaPendiente = un.Factor;
            }
            cboUnidadEsc.SelectedIndex = 0;
            // The combo is enabled only when a second option exists, i.e. the purchase unit was
            // added.
            cboUnidadEsc.Enabled = cboUnidadEsc.Properties.Items.Count > 1;
        }

        /// <summary>
        /// Interpreta la cantidad capturada: con el selector en unidad de compra se
        /// toma en unidades de entrada; en unidad de venta queda tal cual. Si no se
        /// acepta, devuelve null con el motivo.
        /// </summary>
        private decimal? ConvertirCantidadCapturada(decimal capturada, out string motivo,
            out bool usoEntrada, out decimal factorAplicado)
        {
            // Index 1 is the purchase unit, and only counts when the combo is enabled, so a
            // disabled combo always means sale units.
            bool conTraduccion = cboUnidadEsc.Enabled && cboUnidadEsc.SelectedIndex == 1;
            decimal? piezas = conTraduccion ? (decimal?)capturada : null;
            decimal? unidades = conTraduccion ? null : (decimal?)capturada;
            PlanCantidadUnidad plan = ConteoEscaneoCalculo.ResolverUnidades(piezas, unidades,
                _factorEntradaPendiente,
                ContandoAuxiliar ? DimensionConteo.Auxiliar : DimensionConteo.Base);
            motivo = plan.Motivo;
            usoEntrada = plan.UsoEntrada;
            factorAplicado = plan.FactorAplicado;
            // A rejected plan gives null and motivo carries the reason to show.
            return plan.Aceptado ? (decimal?)plan.Total : null;
        }

        /// <summary>
        /// Prepara la casilla de conteo auxiliar y la unidad de captura del escaneo.
        /// Si la BD no soporta el conteo auxiliar, se oculta la casilla.
        /// </summary>
        private void PrepararCasillaAuxiliar()
        {
            try
            {
                bool soporta = ConteoEscaneoService.EsquemaAuxiliarDisponible();
                chkAuxiliarEsc.Visible = soporta;
                // Unchecking when unsupported keeps ContandoAuxiliar from sending the capture to
                // an auxiliary dimension the database cannot store.
                if (!soporta) chkAuxiliarEsc.Checked = false;
                // Unidad de captura VISIBLE SIEMPRE, igual que la Ubicación (racks).
                lblUnidadEsc.Visible = true;
                cboUnidadEsc.Visible = true;
                ReiniciarComboUnidad();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmConteoFisico.PrepararCasillaAuxiliar] " + ex.Message);
                chkAuxiliarEsc.Visible = false;
            }
        }

        /// <summary>
        /// Prepara las columnas UnidadEntrada* del conteo (config de empresa), con el
        /// factor y la etiqueta de entrada de cada artículo y el contado convertido a
        /// esa unidad. Al final se aceptan los cambios del DataTable.
        /// </summary>
        private void PrepararColumnasUnidadEntrada()
        {
            // Reset first so an early return or failure leaves the purchase-unit columns treated
            // as absent.
            _hayUnidadEntradaEnConteo = false;
            if (_dtConteo == null || _dtConteo.Rows.Count == 0) return;
            // Sin la config de empresa NO se anotan factores.
            if (!UnidadEntradaConfig.Habilitada(Core.Articulos.AmbitoUnidadEntrada.ConteoInventario)) return;

            try
            {
                if (!_dtConteo.Columns.Contains(ColUnidadEntrada))
                    _dtConteo.Columns.Add(ColUnidadEntrada, typeof(string));
                if (!_dtConteo.Columns.Contains(ColContadoEntrada))
                    _dtConteo.Columns.Add(ColContadoEntrada, typeof(decimal));
                if (!_dtConteo.Columns.Contains(ColFactorEntrada))
                    _dtConteo.Columns.Add(ColFactorEntrada, typeof(decimal));

                // Precarga: un conteo grande hace UNA consulta en vez de N.
                var ids = new List<int>(_dtConteo.Rows.Count);
                foreach (DataRow dr in _dtConteo.Rows)
                    if (dr["IdArticulo"] != DBNull.Value) ids.Add(Convert.ToInt32(dr["IdArticulo"]));
                // Loads all article units in one query so the per-row Obtener calls below do not
                // each hit the database.
                UnidadesArticulo.Precargar(ids);

                foreach (DataRow dr in _dtConteo.Rows)
                {
                    int idArt = dr["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(dr["IdArticulo"]);
                    UnidadesDeArticulo u = UnidadesArticulo.Obtener(idArt);
                    if (!UnidadEntradaConfig.Ofrecer(Core.Articulos.AmbitoUnidadEntrada.ConteoInventario, u, false))
                    {
                        // Rows without a purchase unit get factor 1 and no mirrored count;
                        // FactorEntradaDe then treats them as not applicable.
                        dr[ColFactorEntrada] = 1m;
                        dr[ColUnidadEntrada] = string.Empty;
                        dr[ColContadoEntrada] = DBNull.Value;
                        continue;
                    }
                    _hayUnidadEntradaEnConteo = true;
                    dr[ColFactorEntrada] = u.Factor;
                    dr[ColUnidadEntrada] = u.EtiquetaEntrada;
                    // The counted quantity is mirrored to the purchase unit rounded to 4 decimals;
                    // with factor 12, a count of 30 gives 2.5.
                    dr[ColContadoEntrada] = dr["CantidadContada"] == DBNull.Value ? DBNull.Value
                        : (object)Math.Round(UnidadEntradaCalculo.ACantidadUnidad(Convert.ToDecimal(dr["CantidadContada"]), u.Factor, true), 4);
                }
                // Filling these derived columns marks rows Modified; accepting here keeps
                // HayCambiosSinGuardar from reporting them as typed edits.
                _dtConteo.AcceptChanges();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmConteoFisico.PrepararColumnasUnidadEntrada] " + ex.Message);
                _hayUnidadEntradaEnConteo = false;
            }
        }

        /// <summary>
        /// Si la fila aún no lleva el factor anotado, lo pone a partir de las unidades
        /// del artículo; luego refleja el físico en la unidad de entrada.
        /// </summary>
        private void ActualizarEspejoUnidad(DataRow fila, int idArticulo)
        {
            if (fila == null || !fila.Table.Columns.Contains(ColFactorEntrada)) return;
            try
            {
                // The factor is set only once per row; a row that already has one keeps it.
                if (fila[ColFactorEntrada] == DBNull.Value)
                {
                    UnidadesDeArticulo u = UnidadesArticulo.Obtener(idArticulo);
                    bool ofrecer = UnidadEntradaConfig.Ofrecer(
                        Core.Articulos.AmbitoUnidadEntrada.ConteoInventario, u, false);
                    fila[ColFactorEntrada] = ofrecer ? u.Factor : 1m;
                    fila[ColUnidadEntrada] = ofrecer ? u.EtiquetaEntrada : string.Empty;
                }
                EspejoDesdeSalida(fila);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmConteoFisico.ActualizarEspejoUnidad] " + ex.Message);
            }
        }

        /// <summary>
        /// No deja editar la columna de contado en unidad de entrada en filas sin factor.
        /// </summary>
        private void GridConteo_ShowingEditorUnidad(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (gridViewConteo.FocusedColumn?.FieldName != ColContadoEntrada) return;
            DataRow fila = gridViewConteo.GetDataRow(gridViewConteo.FocusedRowHandle);
            // The purchase-unit cell can only be edited when the row's factor is above 1.
            if (fila == null || FactorEntradaDe(fila) <= 1m) e.Cancel = true;
        }

        /// <summary>Celdas de unidad de entrada sin factor: gris de "no aplica".</summary>
        private void PintarCeldaUnidadEntrada(DevExpress.XtraGrid.Views.Grid.RowCellStyleEventArgs e)
        {
            if (e.Column?.FieldName != ColContadoEntrada && e.Column?.FieldName != ColUnidadEntrada) return;
            DataRow fila = gridViewConteo.GetDataRow(e.RowHandle);
            // Only rows whose factor is 1 or less are painted grey.
            if (fila == null || FactorEntradaDe(fila) > 1m) return;
            e.Appearance.BackColor = Color.FromArgb(245, 245, 245);
            e.Appearance.Options.UseBackColor = true;
        }

        /// <summary>Factor de la fila; 1 si no aplica o la columna aún no existe.</summary>
        private decimal FactorEntradaDe(DataRow row)
        {
            if (row == null || !row.Table.Columns.Contains(ColFactorEntrada) ||
                row[ColFactorEntrada] == DBNull.Value) return 1m;
            // A stored factor is passed through SanearFactor before use, so callers get the
            // sanitized value.
            return IxriZo.Core.Articulos.UnidadEntradaCalculo.SanearFactor(Convert.ToDecimal(row[ColFactorEntrada]));
        }

        /// <summary>Unidad de entrada → cantidad física. Vacío = se borra el físico.</summary>
        private void EspejoDesdeEntrada(DataRow row, object valor)
        {
            decimal factor = FactorEntradaDe(row);
            // With factor 1 or less there is no conversion and the physical count is left as is.
            if (factor <= 1m) return;
            // The flag is raised while these columns are written so the handler that mirrors the
            // other way can skip them; finally clears it even on an error.
            _suprimirEspejoUnidad = true;
            try
            {
                if (valor == null || valor == DBNull.Value)
                {
                    // Clearing the purchase-unit cell also clears the count and its difference,
                    // leaving the row uncounted.
                    row["CantidadContada"] = DBNull.Value;
                    row["Diferencia"] = DBNull.Value;
                    return;
                }
                // Purchase units go back to sale units rounded to 4 decimals; with factor 12, 2.5
                // becomes 30, and Diferencia is 30 minus ExistenciaSistema.
                decimal fisico = Math.Round(UnidadEntradaCalculo.ACantidadBase(Convert.ToDecimal(valor), factor, true), 4);
                row["CantidadContada"] = fisico;
                row["Diferencia"] = fisico - Convert.ToDecimal(row["ExistenciaSistema"]);
            }
            finally { _suprimirEspejoUnidad = false; }
        }

        /// <summary>Físico → unidad de entrada. Si no aplica, no se toca.</summary>
        private void EspejoDesdeSalida(DataRow row)
        {
            // Does nothing before PrepararColumnasUnidadEntrada has added the columns.
            if (row == null || !row.Table.Columns.Contains(ColContadoEntrada)) return;
            decimal factor = FactorEntradaDe(row);
            if (factor <= 1m) return;
            _suprimirEspejoUnidad = true;
            try
            {
                row[ColContadoEntrada] = row["CantidadContada"] == DBNull.Value ? DBNull.Value
                    : (object)Math.Round(UnidadEntradaCalculo.ACantidadUnidad(Convert.ToDecimal(row["CantidadContada"]), factor, true), 4);
            }
            finally { _suprimirEspejoUnidad = false; }
        }

        /// <summary>
        /// Returns null both when the column is absent and when the cell is DBNull.
        /// </summary>
        internal static decimal? DecimalDeColumna(DataRow f, string col) => f.Table.Columns.Contains(col) && f[col] != DBNull.Value ? Convert.ToDecimal(f[col]) : (decimal?)null;
        internal static int? EnteroDeColumna(DataRow f, string col) => f.Table.Columns.Contains(col) && f[col] != DBNull.Value ? Convert.ToInt32(f[col]) : (int?)null;
    }
}
