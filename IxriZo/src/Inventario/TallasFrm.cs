/*
 * Maintains a two-level catalog of size curves and the sizes that belong to each, using a form
 * with two read-only DevExpress grids. On load it defines the columns, fetches the curve list from
 * TallasService and refills the size grid from whichever curve row is focused. Moving focus in the
 * curve grid repeats that refill. Each create, edit, delete or activate action reads the id and
 * cells of the focused row, collects input through a modal dialog built in code, calls
 * TallasService and then reloads the affected grid. Exceptions from service calls are shown in
 * message boxes instead of propagating.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Reportes;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Catálogo de curvas de talla y tallas. Dos rejillas enlazadas: la de curvas (padre)
    /// y las tallas de la curva seleccionada (hijo).
    /// </summary>
    public class TallasFrm : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Designer container; InitializeComponent never assigns it, so it stays null unless other
        /// code sets it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.LabelControl lblCurvas;
        private DevExpress.XtraGrid.GridControl gridCurvas;
        private GridView gridViewCurvas;
        private SimpleButton btnNuevaCurva;
        private SimpleButton btnEditarCurva;
        private SimpleButton btnEliminarCurva;
        private DevExpress.XtraEditors.LabelControl lblTallas;
        private DevExpress.XtraGrid.GridControl gridTallas;
        private GridView gridViewTallas;
        private SimpleButton btnNuevaTalla;
        private SimpleButton btnEditarTalla;
        private SimpleButton btnEliminarTalla;
        private SimpleButton btnActivarTalla;

        public TallasFrm()
        {
            // Only builds the controls and wires their events; no data is read until the Load
            // event runs.
            InitializeComponent();
        }

        // ----------------------------------------------------------------- Load / grids

        private void TallasFrm_Load(object sender, EventArgs e)
        {
            // Columns must exist before any DataSource is bound, so the grid setup runs first. The
            // curve view and CargarTallas are then handed to GridViewHelper.ReforzarSeleccion
            // before the first load.
            ConfigurarGrids();
            GridViewHelper.ReforzarSeleccion(gridViewCurvas, CargarTallas);
            CargarCurvas();
        }

        /// <summary>
        /// Define las columnas (de solo lectura) de ambas rejillas.
        /// </summary>
        private void ConfigurarGrids()
        {
            // Clearing first means that calling this again rebuilds the columns instead of adding
            // duplicate fields. The id columns are added hidden, so LeerIdFocado can still read
            // them from the focused row.
            gridViewCurvas.Columns.Clear();
            Col(gridViewCurvas, "IdCurvaTalla", "Id", 0, false);
            Col(gridViewCurvas, "Nombre", "Nombre", 200, true);
            Col(gridViewCurvas, "Tipo", "Tipo", 100, true);
            Col(gridViewCurvas, "Activo", "Activo", 60, true);

            gridViewTallas.Columns.Clear();
            Col(gridViewTallas, "IdTalla", "Id", 0, false);
            Col(gridViewTallas, "IdCurvaTalla", "IdCurva", 0, false);
            Col(gridViewTallas, "Valor", "Talla", 120, true);
            Col(gridViewTallas, "Orden", "Orden", 80, true);
            Col(gridViewTallas, "Activo", "Activa", 70, true);
        }

        /// <summary>
        /// Adds one bound column, always read-only. Visible columns are appended in call order:
        /// each new one takes VisibleIndex equal to the current visible count, so Nombre gets 0,
        /// Tipo 1 and Activo 2. Hidden columns take no position.
        /// </summary>
        private static void Col(GridView view, string field, string caption, int width, bool visible)
        {
            var col = view.Columns.AddField(field);
            col.Caption = caption;
            col.Width = width;
            col.Visible = visible;
            col.OptionsColumn.ReadOnly = true;
            if (visible) col.VisibleIndex = view.VisibleColumns.Count;
        }

        private void CargarCurvas()
        {
            try
            {
                // Rebinding replaces the whole curve list. The explicit CargarTallas call then
                // syncs the child grid to whatever row is focused after the rebind.
                gridCurvas.DataSource = TallasService.ListarCurvas(false);
                CargarTallas();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al cargar curvas: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CargarTallas()
        {
            // With no focused curve, the size grid is emptied instead of keeping rows from a
            // previous curve.
            int? idCurva = CurvaSeleccionadaId();
            if (idCurva == null)
            {
                gridTallas.DataSource = null;
                return;
            }
            try
            {
                gridTallas.DataSource = TallasService.ListarTallas(idCurva.Value);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al cargar tallas: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Wired only to the curve view in InitializeComponent, so focus changes in the size grid
        /// trigger nothing.
        /// </summary>
        private void gridViewCurvas_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
        {
            CargarTallas();
        }

        // ------------------------------------------------------------- Curvas CRUD

        private void btnNuevaCurva_Click(object sender, EventArgs e)
        {
            string nombre, tipo;
            bool activo;
            // Cancelling the dialog, or leaving the name blank, returns before any service call.
            if (!PromptCurva("Nueva curva de talla", "", "", true, out nombre, out tipo, out activo)) return;

            try
            {
                TallasService.CrearCurva(nombre, tipo);
                // Curve changes reload both grids, because CargarCurvas ends by calling
                // CargarTallas.
                CargarCurvas();
            }
            catch (Exception ex)
            {
                MostrarError(ex);
            }
        }

        /// <summary>
        /// Forwards to the edit handler, which performs its own selection check, so double-clicking
        /// with no focused row only shows the notice.
        /// </summary>
        private void gridCurvas_DoubleClick(object sender, EventArgs e)
        {
            btnEditarCurva_Click(this, EventArgs.Empty);
        }

        private void gridTallas_DoubleClick(object sender, EventArgs e)
        {
            btnEditarTalla_Click(this, EventArgs.Empty);
        }

        private void btnEditarCurva_Click(object sender, EventArgs e)
        {
            int? id = CurvaSeleccionadaId();
            if (id == null) { AvisoSeleccion("una curva"); return; }

            // The dialog is pre-filled from the focused row's cells. An Activo value that is not a
            // bool, such as null or DBNull, starts the checkbox unchecked.
            string nombreIni = ValorCelda(gridViewCurvas, "Nombre");
            string tipoIni = ValorCelda(gridViewCurvas, "Tipo");
            object actIni = gridViewCurvas.GetFocusedRowCellValue("Activo");
            bool activoIni = (actIni is bool ? (bool)actIni : false);

            string nombre, tipo;
            bool activo;
            if (!PromptCurva("Editar curva de talla", nombreIni, tipoIni, activoIni, out nombre, out tipo, out activo)) return;

            try
            {
                TallasService.ActualizarCurva(id.Value, nombre, tipo, activo);
                CargarCurvas();
            }
            catch (Exception ex)
            {
                MostrarError(ex);
            }
        }

        private void btnEliminarCurva_Click(object sender, EventArgs e)
        {
            int? id = CurvaSeleccionadaId();
            if (id == null) { AvisoSeleccion("una curva"); return; }

            if (XtraMessageBox.Show("¿Eliminar la curva '" + ValorCelda(gridViewCurvas, "Nombre") + "' y sus tallas?",
                    "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            try
            {
                // Only the curve id is sent; the confirmation text mentions its sizes, but what
                // happens to them is decided by EliminarCurva.
                TallasService.EliminarCurva(id.Value);
                CargarCurvas();
            }
            catch (Exception ex)
            {
                MostrarError(ex);
            }
        }

        // ------------------------------------------------------------- Tallas CRUD

        private void btnNuevaTalla_Click(object sender, EventArgs e)
        {
            // Sizes are always created under the focused curve, so one must be selected first.
            int? idCurva = CurvaSeleccionadaId();
            if (idCurva == null) { AvisoSeleccion("una curva"); return; }

            // sugerencia de orden al final de la curva (10, 20, 30, ...)
            int ordenSugerido = gridViewTallas.RowCount > 0 ? (gridViewTallas.RowCount + 1) * 10 : 10;
            string valor;
            int orden;
            // The suggested order comes from the number of rows shown, not from the existing Orden
            // values. With 3 rows it is (3+1)*10 = 40, and with an empty grid it is 10.
            if (!PromptTalla("Nueva talla", "", ordenSugerido, out valor, out orden)) return;

            try
            {
                TallasService.CrearTalla(idCurva.Value, valor, orden);
                // Size changes reload only the child grid; the curve list and its focused row stay
                // unchanged.
                CargarTallas();
            }
            catch (Exception ex)
            {
                MostrarError(ex);
            }
        }

        private void btnEditarTalla_Click(object sender, EventArgs e)
        {
            int? id = TallaSeleccionadaId();
            if (id == null) { AvisoSeleccion("una talla"); return; }

            string valorIni = ValorCelda(gridViewTallas, "Valor");
            object ordenObj = gridViewTallas.GetFocusedRowCellValue("Orden");
            // A null Orden cell opens the dialog at 0.
            int ordenIni = ordenObj == null ? 0 : Convert.ToInt32(ordenObj);

            string valor;
            int orden;
            if (!PromptTalla("Editar talla", valorIni, ordenIni, out valor, out orden)) return;

            try
            {
                TallasService.ActualizarTalla(id.Value, valor, orden);
                CargarTallas();
            }
            catch (Exception ex)
            {
                MostrarError(ex);
            }
        }

        private void btnEliminarTalla_Click(object sender, EventArgs e)
        {
            int? id = TallaSeleccionadaId();
            if (id == null) { AvisoSeleccion("una talla"); return; }

            if (XtraMessageBox.Show("¿Eliminar la talla '" + ValorCelda(gridViewTallas, "Valor") + "'?",
                    "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            // An InvalidOperationException from EliminarTalla is handled by the next catch only
            // when ColumnaTallasActivoExiste returns true. Otherwise that exception reaches the
            // general catch and is shown by MostrarError like any other failure.
            try
            {
                TallasService.EliminarTalla(id.Value);
                CargarTallas();
            }
            catch (InvalidOperationException enUso) when (TallasService.ColumnaTallasActivoExiste())
            {
                // La talla está en uso: se ofrece desactivarla en lugar de eliminarla.
                if (XtraMessageBox.Show(enUso.Message + "\n\n¿Desea DESACTIVARLA ahora?",
                        "Talla en uso", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

                // The deactivation has its own try, because an exception thrown inside a catch
                // block would not be caught by the sibling catch below it.
                try
                {
                    TallasService.CambiarActivoTalla(id.Value, false);
                    CargarTallas();
                }
                catch (Exception ex)
                {
                    MostrarError(ex);
                }
            }
            catch (Exception ex)
            {
                MostrarError(ex);
            }
        }

        /// <summary>
        /// Desactiva o reactiva la talla seleccionada según el estado actual de la fila
        /// enfocada del grid.
        /// </summary>
        private void btnActivarTalla_Click(object sender, EventArgs e)
        {
            int? id = TallaSeleccionadaId();
            if (id == null) { AvisoSeleccion("una talla"); return; }

            object actVal = gridViewTallas.GetFocusedRowCellValue("Activo");
            // A null or DBNull Activo counts as inactive, so the button then offers to reactivate
            // the size.
            bool activoActual = actVal != null && actVal != DBNull.Value && Convert.ToBoolean(actVal);
            string valor = ValorCelda(gridViewTallas, "Valor");
            string accion = activoActual ? "desactivar" : "reactivar";
            string efecto = activoActual
                ? "Dejará de ofrecerse al capturar tallas de un artículo. Lo ya vendido, comprado y contado con ella NO cambia, y los artículos que hoy la tienen la conservan."
                : "Volverá a ofrecerse al capturar tallas de un artículo.";

            // The action word is capitalized for the prompt. With Activo true and Valor "M" it
            // reads "¿Desactivar la talla 'M'?", followed by the effect text.
            if (XtraMessageBox.Show(
                    "¿" + char.ToUpper(accion[0]) + accion.Substring(1) + " la talla '" + valor + "'?\n\n" + efecto,
                    "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            try
            {
                // The new state is the inverse of what the grid showed, so a stale grid row sends
                // the inverse of that stale value.
                TallasService.CambiarActivoTalla(id.Value, !activoActual);
                CargarTallas();
            }
            catch (Exception ex)
            {
                MostrarError(ex);
            }
        }

        // ------------------------------------------------------------- diálogos modales

        /// <summary>
        /// Diálogo manual para capturar una Curva de talla (Nombre, Tipo, Activo).
        /// Devuelve false si se cancela.
        /// </summary>
        private bool PromptCurva(string titulo, string nombreIni, string tipoIni, bool activoIni,
            out string nombre, out string tipo, out bool activo)
        {
            // Out parameters must be assigned on every path, including the false returns, so they
            // start as the initial values.
            nombre = nombreIni;
            tipo = tipoIni;
            activo = activoIni;

            using (var dlg = new DevExpress.XtraEditors.XtraForm())
            {
                dlg.Text = titulo;
                dlg.ClientSize = new System.Drawing.Size(360, 170);
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;

                var lblNom = new DevExpress.XtraEditors.LabelControl { Text = "Nombre:", Location = new System.Drawing.Point(16, 20) };
                var txtNom = new DevExpress.XtraEditors.TextEdit { Location = new System.Drawing.Point(110, 16), Width = 230, Text = nombreIni };
                var lblTipo = new DevExpress.XtraEditors.LabelControl { Text = "Tipo:", Location = new System.Drawing.Point(16, 54) };
                var txtTipo = new DevExpress.XtraEditors.TextEdit { Location = new System.Drawing.Point(110, 50), Width = 230, Text = tipoIni };
                txtTipo.Properties.NullValuePrompt = "p. ej. Calzado, Ropa, Numérica";
                var chkActivo = new DevExpress.XtraEditors.CheckEdit { Text = "Activo", Location = new System.Drawing.Point(110, 84), Checked = activoIni };

                var btnAceptar = new DevExpress.XtraEditors.SimpleButton
                    { Text = "Aceptar", Location = new System.Drawing.Point(150, 124), Width = 90, DialogResult = DialogResult.OK };
                var btnCancelar = new DevExpress.XtraEditors.SimpleButton
                    { Text = "Cancelar", Location = new System.Drawing.Point(250, 124), Width = 90, DialogResult = DialogResult.Cancel };

                dlg.Controls.AddRange(new System.Windows.Forms.Control[] { lblNom, txtNom, lblTipo, txtTipo, chkActivo, btnAceptar, btnCancelar });
                dlg.AcceptButton = btnAceptar;
                dlg.CancelButton = btnCancelar;

                // The buttons' DialogResult values close the dialog. AcceptButton and CancelButton
                // map Enter and Esc to them.
                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                // Validation runs after the dialog has closed. A blank name shows a warning and
                // returns false without reopening the dialog, so the typed values are not kept.
                if (string.IsNullOrWhiteSpace(txtNom.Text))
                {
                    XtraMessageBox.Show("El nombre es obligatorio.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                // Name and type are trimmed. Tipo may end up empty, because only Nombre is
                // checked.
                nombre = txtNom.Text.Trim();
                tipo = txtTipo.Text.Trim();
                activo = chkActivo.Checked;
                return true;
            }
        }

        /// <summary>
        /// Diálogo manual para capturar una Talla (Valor y Orden). Devuelve false si se cancela.
        /// </summary>
        private bool PromptTalla(string titulo, string valorIni, int ordenIni,
            out string valor, out int orden)
        {
            valor = valorIni;
            orden = ordenIni;

            using (var dlg = new DevExpress.XtraEditors.XtraForm())
            {
                dlg.Text = titulo;
                dlg.ClientSize = new System.Drawing.Size(320, 140);
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;

                var lblVal = new DevExpress.XtraEditors.LabelControl { Text = "Talla:", Location = new System.Drawing.Point(16, 20) };
                var txtVal = new DevExpress.XtraEditors.TextEdit { Location = new System.Drawing.Point(90, 16), Width = 200, Text = valorIni };
                txtVal.Properties.NullValuePrompt = "p. ej. S, M, L, 26, 27";
                var lblOrd = new DevExpress.XtraEditors.LabelControl { Text = "Orden:", Location = new System.Drawing.Point(16, 54) };
                // Value is assigned before the 0–100000 range is set. IsFloatValue false restricts
                // the spinner to whole numbers.
                var spnOrd = new DevExpress.XtraEditors.SpinEdit { Location = new System.Drawing.Point(90, 50), Width = 120, Value = ordenIni };
                spnOrd.Properties.MinValue = 0;
                spnOrd.Properties.MaxValue = 100000;
                spnOrd.Properties.IsFloatValue = false;

                var btnAceptar = new DevExpress.XtraEditors.SimpleButton
                    { Text = "Aceptar", Location = new System.Drawing.Point(110, 96), Width = 90, DialogResult = DialogResult.OK };
                var btnCancelar = new DevExpress.XtraEditors.SimpleButton
                    { Text = "Cancelar", Location = new System.Drawing.Point(210, 96), Width = 90, DialogResult = DialogResult.Cancel };

                dlg.Controls.AddRange(new System.Windows.Forms.Control[] { lblVal, txtVal, lblOrd, spnOrd, btnAceptar, btnCancelar });
                dlg.AcceptButton = btnAceptar;
                dlg.CancelButton = btnCancelar;

                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                // As in PromptCurva, a blank size value closes with a warning and returns false
                // instead of reopening the dialog.
                if (string.IsNullOrWhiteSpace(txtVal.Text))
                {
                    XtraMessageBox.Show("La talla es obligatoria.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                valor = txtVal.Text.Trim();
                // SpinEdit.Value is a decimal; Convert.ToInt32 turns it into the int that the
                // service calls take.
                orden = Convert.ToInt32(spnOrd.Value);
                return true;
            }
        }

        // -------------------------------------------------------------- helpers

        private int? CurvaSeleccionadaId() => LeerIdFocado(gridViewCurvas, "IdCurvaTalla");

        /// <summary>
        /// Both id readers depend on the hidden id columns added in ConfigurarGrids; removing those
        /// columns would make every action report that nothing is selected.
        /// </summary>
        private int? TallaSeleccionadaId() => LeerIdFocado(gridViewTallas, "IdTalla");

        private static int? LeerIdFocado(GridView view, string campo)
        {
            // A negative row handle is treated as no selection, so no cell is read.
            if (view.FocusedRowHandle < 0) return null;
            object v = view.GetFocusedRowCellValue(campo);
            // A null or DBNull id also yields null, so callers treat it the same as having no row
            // focused.
            return (v == null || v == DBNull.Value) ? (int?)null : Convert.ToInt32(v);
        }

        private static string ValorCelda(GridView view, string campo)
        {
            object v = view.GetFocusedRowCellValue(campo);
            // Returns "" for a null cell, so the confirmation texts never show the word null.
            // DBNull.ToString() also gives "".
            return v == null ? "" : v.ToString();
        }

        private static void AvisoSeleccion(string que)
        {
            // The argument is inserted after "Seleccione": "una curva" gives "Seleccione una curva
            // primero."
            XtraMessageBox.Show("Seleccione " + que + " primero.", "Aviso",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Muestra el mensaje de la excepción.</summary>
        private static void MostrarError(Exception ex)
        {
            // Uses only the exception message, so both service errors and the service's own
            // validation messages reach the user as written.
            XtraMessageBox.Show(ex.Message, "No se pudo completar la operación",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        protected override void Dispose(bool disposing)
        {
            // The guard skips the container while it is null; the controls added to Controls are
            // released by base.Dispose.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Grid setup is bracketed by BeginInit/EndInit and SuspendLayout/ResumeLayout. The curve
        /// grid is anchored left only while the size grid is also anchored right, so widening the
        /// form widens just the size grid. The size buttons are anchored bottom-right to stay under
        /// it.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblCurvas = new DevExpress.XtraEditors.LabelControl();
            this.gridCurvas = new DevExpress.XtraGrid.GridControl();
            this.gridViewCurvas = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.btnNuevaCurva = new DevExpress.XtraEditors.SimpleButton();
            this.btnEditarCurva = new DevExpress.XtraEditors.SimpleButton();
            this.btnEliminarCurva = new DevExpress.XtraEditors.SimpleButton();
            this.lblTallas = new DevExpress.XtraEditors.LabelControl();
            this.gridTallas = new DevExpress.XtraGrid.GridControl();
            this.gridViewTallas = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.btnNuevaTalla = new DevExpress.XtraEditors.SimpleButton();
            this.btnEditarTalla = new DevExpress.XtraEditors.SimpleButton();
            this.btnEliminarTalla = new DevExpress.XtraEditors.SimpleButton();
            this.btnActivarTalla = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.gridCurvas)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewCurvas)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridTallas)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewTallas)).BeginInit();
            this.SuspendLayout();
            // 
            // lblCurvas
            // 
            this.lblCurvas.Location = new System.Drawing.Point(12, 10);
            this.lblCurvas.Text = "Curvas de talla";
            this.lblCurvas.Appearance.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            this.lblCurvas.Appearance.Options.UseFont = true;
            // 
            // gridCurvas
            // 
            this.gridCurvas.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.gridCurvas.Location = new System.Drawing.Point(12, 30);
            this.gridCurvas.MainView = this.gridViewCurvas;
            this.gridCurvas.Size = new System.Drawing.Size(360, 396);
            this.gridCurvas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gridViewCurvas });
            // 
            // gridViewCurvas
            // 
            this.gridViewCurvas.GridControl = this.gridCurvas;
            this.gridViewCurvas.Name = "gridViewCurvas";
            this.gridViewCurvas.OptionsBehavior.Editable = false;
            this.gridViewCurvas.OptionsView.ShowGroupPanel = false;
            this.gridViewCurvas.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.gridViewCurvas_FocusedRowChanged);
            this.gridCurvas.DoubleClick += new System.EventHandler(this.gridCurvas_DoubleClick);
            // 
            // btnNuevaCurva
            // 
            this.btnNuevaCurva.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnNuevaCurva.Location = new System.Drawing.Point(12, 432);
            this.btnNuevaCurva.Size = new System.Drawing.Size(110, 28);
            this.btnNuevaCurva.Text = "Nueva";
            this.btnNuevaCurva.Click += new System.EventHandler(this.btnNuevaCurva_Click);
            // 
            // btnEditarCurva
            // 
            this.btnEditarCurva.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnEditarCurva.Location = new System.Drawing.Point(128, 432);
            this.btnEditarCurva.Size = new System.Drawing.Size(110, 28);
            this.btnEditarCurva.Text = "Editar";
            this.btnEditarCurva.Click += new System.EventHandler(this.btnEditarCurva_Click);
            // 
            // btnEliminarCurva
            // 
            this.btnEliminarCurva.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnEliminarCurva.Location = new System.Drawing.Point(244, 432);
            this.btnEliminarCurva.Size = new System.Drawing.Size(128, 28);
            this.btnEliminarCurva.Text = "Eliminar";
            this.btnEliminarCurva.Click += new System.EventHandler(this.btnEliminarCurva_Click);
            // 
            // lblTallas
            // 
            this.lblTallas.Location = new System.Drawing.Point(384, 10);
            this.lblTallas.Text = "Tallas de la curva seleccionada";
            this.lblTallas.Appearance.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            this.lblTallas.Appearance.Options.UseFont = true;
            // 
            // gridTallas
            // 
            this.gridTallas.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.gridTallas.Location = new System.Drawing.Point(384, 30);
            this.gridTallas.MainView = this.gridViewTallas;
            this.gridTallas.Size = new System.Drawing.Size(360, 396);
            this.gridTallas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gridViewTallas });
            // 
            // gridViewTallas
            // 
            this.gridViewTallas.GridControl = this.gridTallas;
            this.gridViewTallas.Name = "gridViewTallas";
            this.gridViewTallas.OptionsBehavior.Editable = false;
            this.gridViewTallas.OptionsView.ShowGroupPanel = false;
            this.gridTallas.DoubleClick += new System.EventHandler(this.gridTallas_DoubleClick);
            // 
            // btnNuevaTalla
            // 
            this.btnNuevaTalla.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnNuevaTalla.Location = new System.Drawing.Point(384, 432);
            this.btnNuevaTalla.Size = new System.Drawing.Size(80, 28);
            this.btnNuevaTalla.Text = "Nueva";
            this.btnNuevaTalla.Click += new System.EventHandler(this.btnNuevaTalla_Click);
            // 
            // btnEditarTalla
            // 
            this.btnEditarTalla.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnEditarTalla.Location = new System.Drawing.Point(470, 432);
            this.btnEditarTalla.Size = new System.Drawing.Size(80, 28);
            this.btnEditarTalla.Text = "Editar";
            this.btnEditarTalla.Click += new System.EventHandler(this.btnEditarTalla_Click);
            // 
            // btnActivarTalla
            // 
            this.btnActivarTalla.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnActivarTalla.Location = new System.Drawing.Point(556, 432);
            this.btnActivarTalla.Size = new System.Drawing.Size(120, 28);
            this.btnActivarTalla.Text = "Activar / Desactivar";
            this.btnActivarTalla.Click += new System.EventHandler(this.btnActivarTalla_Click);
            // 
            // btnEliminarTalla
            // 
            this.btnEliminarTalla.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnEliminarTalla.Location = new System.Drawing.Point(682, 432);
            this.btnEliminarTalla.Size = new System.Drawing.Size(62, 28);
            this.btnEliminarTalla.Text = "Eliminar";
            this.btnEliminarTalla.Click += new System.EventHandler(this.btnEliminarTalla_Click);
            //
            // TallasFrm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(756, 472);
            this.Controls.Add(this.lblCurvas);
            this.Controls.Add(this.gridCurvas);
            this.Controls.Add(this.btnNuevaCurva);
            this.Controls.Add(this.btnEditarCurva);
            this.Controls.Add(this.btnEliminarCurva);
            this.Controls.Add(this.lblTallas);
            this.Controls.Add(this.gridTallas);
            this.Controls.Add(this.btnNuevaTalla);
            this.Controls.Add(this.btnEditarTalla);
            this.Controls.Add(this.btnActivarTalla);
            this.Controls.Add(this.btnEliminarTalla);
            this.Name = "TallasFrm";
            this.Text = "Catálogo de Tallas";
            this.Load += new System.EventHandler(this.TallasFrm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.gridViewCurvas)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridCurvas)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewTallas)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridTallas)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
