/*
 * Keeps a list of franchisees in a read-only grid, with an edit panel below it for creating or
 * changing one. Cargar rebuilds the grid from FranquiciatariosService.Listar and refocuses a row.
 * CargarSeleccion then reads the full record with Obtener, which fills the panel. Guardar builds a
 * record from the panel and sends it to FranquiciatariosService.Guardar, then reloads with the
 * returned id. _idSel and _actual are the shared state: 0 and null mean the panel holds a new
 * entry, and any other pair names the record being edited.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Diagnostico;
using IxriZo.Ventas;

namespace IxriZo.Franquicias
{
    /// <summary>Mantenimiento de franquiciatarios (una lista y un panel para
    /// editar): alta, consulta y edición de sus datos.</summary>
    public sealed class FrmFranquiciatarios : XtraForm
    {
        /// <summary>
        /// Used both as the window caption and as the caption of the validation message box.
        /// </summary>
        private const string Titulo = "Franquiciatarios";
        /// <summary>
        /// Shown at startup and whenever Limpiar resets the panel.
        /// </summary>
        private const string TextoNuevo = "Franquiciatario nuevo: capture sus datos y presione Guardar.";

        //  Estado
        private int _idSel;                               // 0 = se capturará uno nuevo
        /// <summary>
        /// The last record read by CargarSeleccion. Guardar copies from it only the fields the
        /// panel does not show, and only while _idSel is above 0.
        /// </summary>
        private FranquiciatariosService.Franquiciatario _actual;
        /// <summary>
        /// True while Enlazar rebinds or refocuses the grid, so that the focus changes it causes do
        /// not trigger a read per row.
        /// </summary>
        private bool _enlazando;

        //  Controles
        private System.ComponentModel.IContainer components;
        private GridControl grid;
        private GridView view;
        private GridColumn colNombre;
        private GridColumn colRfc;
        private GridColumn colMargen;
        private GridColumn colModo;
        private GridColumn colCliente;
        private GridColumn colActivo;
        private LabelControl lblModo;
        private FlowLayoutPanel flpEdicion;
        private TableLayoutPanel tlpCdaldaZambre;
        private LabelControl lblNombre;
        private TextEdit txtNombre;
        private TableLayoutPanel tlpCeldaRfc;
        private LabelControl lblRfc;
        private TextEdit txtRfc;
        private TableLayoutPanel tlpCeldaMargen;
        private LabelControl lblMargen;
        private SpinEdit spnMargen;
        private CheckEdit chkPct;
        private TableLayoutPanel tlpCeldaModo;
        private LabelControl lblModoVenta;
        private ComboBoxEdit cboModo;
        private TableLayoutPanel tlpCeldaCliente;
        private LabelControl lblCliente;
        private SpinEdit spnCliente;
        private CheckEdit chkActivo;
        private CheckEdit chkAgrupado;
        private TableLayoutPanel tlpPie;
        private FlowLayoutPanel flpAcciones;
        private SimpleButton btnNuevo;
        private SimpleButton btnGuardar;
        private SimpleButton btnCerrar;

        /// <summary>
        /// InitializeComponent must run first because ConfigurarUi uses btnGuardar, which it
        /// creates.
        /// </summary>
        public FrmFranquiciatarios()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnGuardar);
        }

        /// <summary>
        /// The first load passes no id, so the first row is focused, or the panel is blanked when
        /// the list is empty.
        /// </summary>
        private void FrmFranquiciatarios_Load(object sender, EventArgs e)
        {
            Cargar();
        }

        private void view_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            // Skipped during Enlazar; Cargar then loads the final selection once, explicitly.
            if (_enlazando) return;
            CargarSeleccion();
        }

        private void btnNuevo_Click(object sender, EventArgs e) { Limpiar(); }
        private void btnGuardar_Click(object sender, EventArgs e) { Guardar(); }

        //  Datos

        /// <summary>Refresca la lista. Con <paramref name="enfocarId"/> se deja
        /// seleccionado ese franquiciatario; si no se reencuentra se enfoca la
        /// primera fila, y con la lista vacía se vuelve al formulario en blanco.</summary>
        private void Cargar(int? enfocarId = null)
        {
            // Column names must match the FieldName of each grid column; "Id" has no visible
            // column and is read back by Enlazar and CargarSeleccion.
            var dtI = new DataTable();
            dtI.Columns.Add("Id", typeof(int));
            dtI.Columns.Add("Nombre", typeof(string));
            dtI.Columns.Add("RFC", typeof(string));
            dtI.Columns.Add("Margen", typeof(string));
            dtI.Columns.Add("Modo", typeof(string));
            // Holds 0 when the record has no mirror client.
            dtI.Columns.Add("Cliente", typeof(int));
            dtI.Columns.Add("Activo", typeof(bool));

            try
            {
                foreach (var f in FranquiciatariosService.Listar(false))
                {
                    // The margin is stored as preformatted text using the current culture's
                    // separators: 12.5 as a percentage shows as "12.50 %", and as an amount shows
                    // as "$12.50".
                    dtI.Rows.Add(f.IdFranquiciatario, f.Nombre, f.Rfc ?? "",
                        f.MargenEsPorcentaje ? f.Margen.ToString("#,##0.00' %'") : f.Margen.ToString("$#,##0.00"),
                        f.ModoVentaDefault, f.IdClienteEspejo ?? 0, f.Activo);
                }
            }
            catch (Exception ex)
            {
                // On a load error the grid is emptied and the panel blanked before the error is
                // shown, so no stale row stays selectable.
                Enlazar(null);
                Limpiar();
                ErroresUi.Mostrar(this, "FrmFranquiciatarios.Cargar", "No se pudo cargar la lista de franquiciatarios.", ex);
                return;
            }

            Enlazar(dtI, enfocarId);
            // Focus is set by Enlazar; with no focused row (empty list) the panel returns to
            // new-entry mode.
            if (view.GetFocusedDataRow() != null)
                CargarSeleccion();
            else
                Limpiar();
        }

        private void Enlazar(DataTable dt, int? enfocarId = null)
        {
            // The flag is cleared in finally, so it also resets when the early return for an empty
            // or null table is taken.
            _enlazando = true;
            try
            {
                grid.DataSource = dt;
                if (dt == null || view.RowCount == 0) return;

                // Defaults to the first row when no id is given or the id is not found, e.g.
                // enfocarId 7 when only ids 3 and 5 are listed.
                var handle = 0;
                if (enfocarId is > 0)
                {
                    for (var i = 0; i < view.RowCount; i++)
                    {
                        var r = view.GetDataRow(i);
                        if (r != null && Convert.ToInt32(r["Id"]) == enfocarId.Value)
                        {
                            handle = i;
                            break;
                        }
                    }
                }
                view.FocusedRowHandle = handle;
            }
            finally
            {
                _enlazando = false;
            }
        }

        /// <summary>La lista solo trae los campos visibles; los de fiscalidad y
        /// cobranza (Régimen fiscal, C.P., cuenta de CxC) se leen aparte, se
        /// conservan tal cual y se reescriben al guardar — así no se borran con
        /// el Guardar de este formulario.</summary>
        private void CargarSeleccion()
        {
            var dr = view.GetFocusedDataRow();
            // Nothing is focused, so the panel keeps its current contents.
            if (dr == null) return;
            var id = Convert.ToInt32(dr["Id"]);
            // Taken before the read so the error text can still name the row if Obtener fails.
            var nombre = dr["Nombre"]?.ToString() ?? "";

            FranquiciatariosService.Franquiciatario f;
            try
            {
                f = FranquiciatariosService.Obtener(id);
            }
            catch (Exception ex)
            {
                // A read error is only logged; it is then handled the same way as a null result,
                // with the message shown in lblModo rather than in a dialog.
                f = null;
                ErroresUi.Registrar("FrmFranquiciatarios.CargarSeleccion", ex, $"IdFranquiciatario={id}");
            }
            if (f == null)
            {
                // Limpiar sets _idSel back to 0, so a Guardar after a failed read creates a record
                // instead of overwriting the one that could not be read.
                Limpiar();
                lblModo.Text = "No se pudo leer el franquiciatario «" + nombre +
                    "». Elíjalo de nuevo en la lista; si sigue sin poderse, cierre la ventana y vuelva a abrirla.";
                return;
            }

            // _idSel and _actual are set together; only this method and Limpiar assign them.
            _idSel = id;
            _actual = f;
            txtNombre.Text = f.Nombre;
            txtRfc.Text = f.Rfc ?? "";
            spnMargen.Value = f.Margen;
            chkPct.Checked = f.MargenEsPorcentaje;
            cboModo.Text = f.ModoVentaDefault;
            spnCliente.Value = f.IdClienteEspejo ?? 0;
            chkActivo.Checked = f.Activo;
            chkAgrupado.Checked = f.PermiteReportesAgrupados;
            lblModo.Text = "Editando a «" + f.Nombre + "»: Guardar escribe sobre este franquiciatario. Presione Nuevo para dar de alta otro.";
        }

        private void Limpiar()
        {
            _idSel = 0;
            _actual = null;
            txtNombre.Text = "";
            txtRfc.Text = "";
            spnMargen.Value = 0;
            // New entries default to a percentage margin, sale mode FIRME and active, matching the
            // designer defaults.
            chkPct.Checked = true;
            cboModo.Text = "FIRME";
            spnCliente.Value = 0;
            chkActivo.Checked = true;
            chkAgrupado.Checked = false;
            lblModo.Text = TextoNuevo;
            txtNombre.Focus();
        }

        private void Guardar()
        {
            // A blank or whitespace-only name stops the save before any record is built.
            if (string.IsNullOrWhiteSpace(txtNombre.Text))
            {
                XtraMessageBox.Show(this, "Capture el nombre del franquiciatario.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtNombre.Focus();
                return;
            }

            //  Se conservan los campos que no están en el formulario (régimen
            //  fiscal, C.P. y cuenta de CxC de cobranza).
            var previo = _idSel > 0 ? _actual : null;
            int id;
            try
            {
                // For a new entry previo is null, so the fiscal and collection fields go as null.
                // A blank sale mode becomes "FIRME", and a mirror client spinner of 0 becomes
                // null, which CargarSeleccion shows again as 0.
                var f = new FranquiciatariosService.Franquiciatario
                {
                    IdFranquiciatario = _idSel,
                    Nombre = txtNombre.Text.Trim(),
                    Rfc = txtRfc.Text.Trim(),
                    RegimenFiscal = previo?.RegimenFiscal,
                    CodigoPostal = previo?.CodigoPostal,
                    IdCuentaCxC = previo?.IdCuentaCxC,
                    Margen = spnMargen.Value,
                    MargenEsPorcentaje = chkPct.Checked,
                    ModoVentaDefault = string.IsNullOrWhiteSpace(cboModo.Text) ? "FIRME" : cboModo.Text.Trim(),
                    IdClienteEspejo = (int)spnCliente.Value > 0 ? (int?)spnCliente.Value : null,
                    Activo = chkActivo.Checked,
                    PermiteReportesAgrupados = chkAgrupado.Checked
                };
                // The returned id is needed to refocus the saved row, since a new record enters
                // with _idSel still 0.
                id = FranquiciatariosService.Guardar(f);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmFranquiciatarios.Guardar", "No se pudo guardar el franquiciatario.", ex,
                    $"IdFranquiciatario={_idSel} Nombre={txtNombre.Text.Trim()}");
                return;
            }

            // Reloading runs CargarSeleccion on the saved row, which resets _idSel to the returned
            // id when the row is found and read.
            Cargar(id);
            // If the row was not refocused or not read, the message set by Cargar is kept instead
            // of the saved notice.
            if (_idSel == id)
                lblModo.Text = "Franquiciatario «" + txtNombre.Text + "» guardado. Presione Nuevo para dar de alta otro.";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The grid is docked Fill and added first; the bottom-docked label, edit panel and footer
        /// follow, so the footer sits lowest, the panel above it and the status label above that.
        /// The view is not editable, so changes go through the panel only. The sale mode box offers
        /// FIRME and CONSIGNACION, and Cerrar is the CancelButton.
        /// </summary>
        private void InitializeComponent()
        {
            grid = new GridControl();
            view = new GridView();
            colNombre = new GridColumn();
            colRfc = new GridColumn();
            colMargen = new GridColumn();
            colModo = new GridColumn();
            colCliente = new GridColumn();
            colActivo = new GridColumn();
            lblModo = new LabelControl();
            flpEdicion = new FlowLayoutPanel();
            tlpCdaldaZambre = new TableLayoutPanel();
            lblNombre = new LabelControl();
            txtNombre = new TextEdit();
            tlpCeldaRfc = new TableLayoutPanel();
            lblRfc = new LabelControl();
            txtRfc = new TextEdit();
            tlpCeldaMargen = new TableLayoutPanel();
            lblMargen = new LabelControl();
            spnMargen = new SpinEdit();
            chkPct = new CheckEdit();
            tlpCeldaModo = new TableLayoutPanel();
            lblModoVenta = new LabelControl();
            cboModo = new ComboBoxEdit();
            tlpCeldaCliente = new TableLayoutPanel();
            lblCliente = new LabelControl();
            spnCliente = new SpinEdit();
            chkActivo = new CheckEdit();
            chkAgrupado = new CheckEdit();
            tlpPie = new TableLayoutPanel();
            flpAcciones = new FlowLayoutPanel();
            btnNuevo = new SimpleButton();
            btnGuardar = new SimpleButton();
            btnCerrar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)view).BeginInit();
            flpEdicion.SuspendLayout();
            tlpCdaldaZambre.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).BeginInit();
            tlpCeldaRfc.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtRfc.Properties).BeginInit();
            tlpCeldaMargen.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)spnMargen.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkPct.Properties).BeginInit();
            tlpCeldaModo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cboModo.Properties).BeginInit();
            tlpCeldaCliente.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)spnCliente.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkAgrupado.Properties).BeginInit();
            tlpPie.SuspendLayout();
            flpAcciones.SuspendLayout();
            SuspendLayout();
            //
            // grid
            //
            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 0;
            grid.ViewCollection.AddRange(new BaseView[] { view });
            //
            // view
            //
            view.Columns.AddRange(new GridColumn[] { colNombre, colRfc, colMargen, colModo, colCliente, colActivo });
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowGroupPanel = false;
            view.FocusedRowChanged += view_FocusedRowChanged;
            //
            // columnas
            //
            colNombre.Caption = "Nombre";
            colNombre.FieldName = "Nombre";
            colNombre.Name = "colNombre";
            colNombre.Visible = true;
            colNombre.VisibleIndex = 0;
            colNombre.Width = 240;
            colRfc.Caption = "RFC";
            colRfc.FieldName = "RFC";
            colRfc.Name = "colRfc";
            colRfc.Visible = true;
            colRfc.VisibleIndex = 1;
            colRfc.Width = 120;
            colMargen.AppearanceCell.Options.UseTextOptions = true;
            colMargen.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            colMargen.Caption = "Margen";
            colMargen.FieldName = "Margen";
            colMargen.Name = "colMargen";
            colMargen.Visible = true;
            colMargen.VisibleIndex = 2;
            colMargen.Width = 100;
            colModo.Caption = "Modo";
            colModo.FieldName = "Modo";
            colModo.Name = "colModo";
            colModo.Visible = true;
            colModo.VisibleIndex = 3;
            colModo.Width = 110;
            colCliente.Caption = "Cliente espejo";
            colCliente.FieldName = "Cliente";
            colCliente.Name = "colCliente";
            colCliente.Visible = true;
            colCliente.VisibleIndex = 4;
            colCliente.Width = 90;
            colActivo.Caption = "Activo";
            colActivo.FieldName = "Activo";
            colActivo.Name = "colActivo";
            colActivo.Visible = true;
            colActivo.VisibleIndex = 5;
            colActivo.Width = 60;
            //
            // lblModo
            //
            lblModo.Appearance.Options.UseTextOptions = true;
            lblModo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblModo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblModo.Dock = DockStyle.Bottom;
            lblModo.Name = "lblModo";
            lblModo.Padding = new Padding(10, 6, 10, 2);
            lblModo.TabIndex = 1;
            lblModo.Text = TextoNuevo;
            //
            // flpEdicion
            //
            flpEdicion.AutoSize = true;
            flpEdicion.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpEdicion.Controls.Add(tlpCdaldaZambre);
            flpEdicion.Controls.Add(tlpCeldaRfc);
            flpEdicion.Controls.Add(tlpCeldaMargen);
            flpEdicion.Controls.Add(tlpCeldaModo);
            flpEdicion.Controls.Add(tlpCeldaCliente);
            flpEdicion.Controls.Add(chkActivo);
            flpEdicion.Controls.Add(chkAgrupado);
            flpEdicion.Dock = DockStyle.Bottom;
            flpEdicion.Name = "flpEdicion";
            flpEdicion.Padding = new Padding(6, 2, 6, 2);
            flpEdicion.TabIndex = 2;
            //
            // tlpCdaldaZambre
            //
            tlpCdaldaZambre.AutoSize = true;
            tlpCdaldaZambre.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCdaldaZambre.ColumnCount = 2;
            tlpCdaldaZambre.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCdaldaZambre.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCdaldaZambre.Controls.Add(lblNombre, 0, 0);
            tlpCdaldaZambre.Controls.Add(txtNombre, 1, 0);
            tlpCdaldaZambre.Margin = new Padding(0, 3, 12, 3);
            tlpCdaldaZambre.Name = "tlpCdaldaZambre";
            tlpCdaldaZambre.RowCount = 1;
            tlpCdaldaZambre.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCdaldaZambre.TabIndex = 0;
            //
            // lblNombre
            //
            lblNombre.Anchor = AnchorStyles.Left;
            lblNombre.Margin = new Padding(3, 3, 6, 3);
            lblNombre.Name = "lblNombre";
            lblNombre.TabIndex = 0;
            lblNombre.Text = "Nombre:";
            //
            // txtNombre
            //
            txtNombre.Anchor = AnchorStyles.Left;
            txtNombre.Margin = new Padding(0, 3, 0, 3);
            txtNombre.Name = "txtNombre";
            txtNombre.Size = new Size(280, 20);
            txtNombre.TabIndex = 1;
            //
            // tlpCeldaRfc
            //
            tlpCeldaRfc.AutoSize = true;
            tlpCeldaRfc.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCeldaRfc.ColumnCount = 2;
            tlpCeldaRfc.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaRfc.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaRfc.Controls.Add(lblRfc, 0, 0);
            tlpCeldaRfc.Controls.Add(txtRfc, 1, 0);
            tlpCeldaRfc.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaRfc.Name = "tlpCeldaRfc";
            tlpCeldaRfc.RowCount = 1;
            tlpCeldaRfc.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaRfc.TabIndex = 1;
            //
            // lblRfc
            //
            lblRfc.Anchor = AnchorStyles.Left;
            lblRfc.Margin = new Padding(0, 3, 6, 3);
            lblRfc.Name = "lblRfc";
            lblRfc.TabIndex = 0;
            lblRfc.Text = "RFC:";
            //
            // txtRfc
            //
            txtRfc.Anchor = AnchorStyles.Left;
            txtRfc.Margin = new Padding(0, 3, 0, 3);
            txtRfc.Name = "txtRfc";
            txtRfc.Size = new Size(150, 20);
            txtRfc.TabIndex = 1;
            //
            // tlpCeldaMargen
            //
            tlpCeldaMargen.AutoSize = true;
            tlpCeldaMargen.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCeldaMargen.ColumnCount = 3;
            tlpCeldaMargen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaMargen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaMargen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaMargen.Controls.Add(lblMargen, 0, 0);
            tlpCeldaMargen.Controls.Add(spnMargen, 1, 0);
            tlpCeldaMargen.Controls.Add(chkPct, 2, 0);
            tlpCeldaMargen.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaMargen.Name = "tlpCeldaMargen";
            tlpCeldaMargen.RowCount = 1;
            tlpCeldaMargen.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaMargen.TabIndex = 2;
            //
            // lblMargen
            //
            lblMargen.Anchor = AnchorStyles.Left;
            lblMargen.Margin = new Padding(0, 3, 6, 3);
            lblMargen.Name = "lblMargen";
            lblMargen.TabIndex = 0;
            lblMargen.Text = "Margen:";
            //
            // spnMargen
            //
            spnMargen.Anchor = AnchorStyles.Left;
            spnMargen.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            spnMargen.Margin = new Padding(0, 3, 0, 3);
            spnMargen.Name = "spnMargen";
            spnMargen.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            spnMargen.Properties.Mask.EditMask = "n4";
            spnMargen.Properties.MaxValue = new decimal(new int[] { 1000000, 0, 0, 0 });
            spnMargen.Size = new Size(100, 20);
            spnMargen.TabIndex = 1;
            //
            // chkPct
            //
            chkPct.Anchor = AnchorStyles.Left;
            chkPct.EditValue = true;
            chkPct.Margin = new Padding(6, 3, 0, 3);
            chkPct.Name = "chkPct";
            chkPct.Properties.Caption = "Margen en %";
            chkPct.Size = new Size(110, 20);
            chkPct.TabIndex = 2;
            //
            // tlpCeldaModo
            //
            tlpCeldaModo.AutoSize = true;
            tlpCeldaModo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCeldaModo.ColumnCount = 2;
            tlpCeldaModo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaModo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaModo.Controls.Add(lblModoVenta, 0, 0);
            tlpCeldaModo.Controls.Add(cboModo, 1, 0);
            tlpCeldaModo.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaModo.Name = "tlpCeldaModo";
            tlpCeldaModo.RowCount = 1;
            tlpCeldaModo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaModo.TabIndex = 3;
            //
            // lblModoVenta
            //
            lblModoVenta.Anchor = AnchorStyles.Left;
            lblModoVenta.Margin = new Padding(0, 3, 6, 3);
            lblModoVenta.Name = "lblModoVenta";
            lblModoVenta.TabIndex = 0;
            lblModoVenta.Text = "Modo:";
            //
            // cboModo
            //
            cboModo.Anchor = AnchorStyles.Left;
            cboModo.Margin = new Padding(0, 3, 0, 3);
            cboModo.Name = "cboModo";
            cboModo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            cboModo.Properties.Items.AddRange(new object[] { "FIRME", "CONSIGNACION" });
            cboModo.Size = new Size(140, 20);
            cboModo.TabIndex = 1;
            //
            // tlpCeldaCliente
            //
            tlpCeldaCliente.AutoSize = true;
            tlpCeldaCliente.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCeldaCliente.ColumnCount = 2;
            tlpCeldaCliente.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaCliente.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaCliente.Controls.Add(lblCliente, 0, 0);
            tlpCeldaCliente.Controls.Add(spnCliente, 1, 0);
            tlpCeldaCliente.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaCliente.Name = "tlpCeldaCliente";
            tlpCeldaCliente.RowCount = 1;
            tlpCeldaCliente.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaCliente.TabIndex = 4;
            //
            // lblCliente
            //
            lblCliente.Anchor = AnchorStyles.Left;
            lblCliente.Margin = new Padding(0, 3, 6, 3);
            lblCliente.Name = "lblCliente";
            lblCliente.TabIndex = 0;
            lblCliente.Text = "Cliente espejo (CxC):";
            //
            // spnCliente
            //
            spnCliente.Anchor = AnchorStyles.Left;
            spnCliente.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            spnCliente.Margin = new Padding(0, 3, 0, 3);
            spnCliente.Name = "spnCliente";
            spnCliente.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            spnCliente.Properties.IsFloatValue = false;
            spnCliente.Properties.MaxValue = new decimal(new int[] { 9999999, 0, 0, 0 });
            spnCliente.Size = new Size(100, 20);
            spnCliente.TabIndex = 1;
            //
            // chkActivo
            //
            chkActivo.Anchor = AnchorStyles.Left;
            chkActivo.EditValue = true;
            chkActivo.Margin = new Padding(0, 3, 12, 3);
            chkActivo.Name = "chkActivo";
            chkActivo.Properties.Caption = "Activo";
            chkActivo.Size = new Size(80, 20);
            chkActivo.TabIndex = 5;
            //
            // chkAgrupado
            //
            chkAgrupado.Anchor = AnchorStyles.Left;
            chkAgrupado.Margin = new Padding(0, 3, 12, 3);
            chkAgrupado.Name = "chkAgrupado";
            chkAgrupado.Properties.Caption = "Permite ver reportes de sus tiendas (agrupado)";
            chkAgrupado.Size = new Size(330, 20);
            chkAgrupado.TabIndex = 6;
            //
            // tlpPie
            //
            tlpPie.AutoSize = true;
            tlpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpPie.ColumnCount = 2;
            tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpPie.Controls.Add(flpAcciones, 0, 0);
            tlpPie.Controls.Add(btnCerrar, 1, 0);
            tlpPie.Dock = DockStyle.Bottom;
            tlpPie.Name = "tlpPie";
            tlpPie.Padding = new Padding(6, 4, 6, 6);
            tlpPie.RowCount = 1;
            tlpPie.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPie.TabIndex = 3;
            //
            // flpAcciones
            //
            flpAcciones.Anchor = AnchorStyles.Left;
            flpAcciones.AutoSize = true;
            flpAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpAcciones.Controls.Add(btnNuevo);
            flpAcciones.Controls.Add(btnGuardar);
            flpAcciones.Margin = new Padding(0);
            flpAcciones.Name = "flpAcciones";
            flpAcciones.TabIndex = 0;
            //
            // btnNuevo
            //
            btnNuevo.Name = "btnNuevo";
            btnNuevo.Size = new Size(90, 30);
            btnNuevo.TabIndex = 0;
            btnNuevo.Text = "Nuevo";
            btnNuevo.Click += btnNuevo_Click;
            //
            // btnGuardar
            //
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(100, 30);
            btnGuardar.TabIndex = 1;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += btnGuardar_Click;
            //
            // btnCerrar
            //
            btnCerrar.Anchor = AnchorStyles.Right;
            btnCerrar.DialogResult = DialogResult.Cancel;
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(90, 30);
            btnCerrar.TabIndex = 1;
            btnCerrar.Text = "Cerrar";
            //
            // FrmFranquiciatarios
            //
            CancelButton = btnCerrar;
            ClientSize = new Size(760, 500);
            Controls.Add(grid);
            Controls.Add(lblModo);
            Controls.Add(flpEdicion);
            Controls.Add(tlpPie);
            Name = "FrmFranquiciatarios";
            StartPosition = FormStartPosition.CenterParent;
            Text = Titulo;
            Load += FrmFranquiciatarios_Load;
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)view).EndInit();
            flpEdicion.ResumeLayout(false);
            flpEdicion.PerformLayout();
            tlpCdaldaZambre.ResumeLayout(false);
            tlpCdaldaZambre.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).EndInit();
            tlpCeldaRfc.ResumeLayout(false);
            tlpCeldaRfc.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtRfc.Properties).EndInit();
            tlpCeldaMargen.ResumeLayout(false);
            tlpCeldaMargen.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)spnMargen.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkPct.Properties).EndInit();
            tlpCeldaModo.ResumeLayout(false);
            tlpCeldaModo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cboModo.Properties).EndInit();
            tlpCeldaCliente.ResumeLayout(false);
            tlpCeldaCliente.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)spnCliente.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkAgrupado.Properties).EndInit();
            tlpPie.ResumeLayout(false);
            tlpPie.PerformLayout();
            flpAcciones.ResumeLayout(false);
            flpAcciones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
