/*
 * Lets an administrator choose which catalog reports a single franchise store may open. On Load,
 * Cargar reads the store's saved whitelist and the in-memory catalog from FranquiciaReportGuard.
 * It fills a DataTable bound to the grid with one checkbox row per report, sorted by group and
 * then by caption, and shows how many rows start marked. The user toggles rows, or marks all or
 * none, and Guardar sends the checked keys back and closes the dialog. The Guardar button's
 * enabled state, set only by a load that produced rows, is the gate Guardar checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Diagnostico;
using IxriZo.Ventas;
// Reportes a los que puede entrar una tienda-franquicia, con la marca
// previa según su lista blanca guardada y un botón Guardar propio.
namespace IxriZo.Franquicias
{
    public sealed class FrmReportesPermitidosTienda : XtraForm
    {
        private const string Titulo = "Reportes permitidos";
        /// <summary>
        /// Identifies the store whose whitelist is read and written, and is attached to error
        /// reports as context.
        /// </summary>
        private readonly int _idTienda;
        private readonly string _nombreTienda;
        private System.ComponentModel.IContainer components;
        private LabelControl lblInstruccion;
        private GridControl grid;
        private GridView view;
        private GridColumn colPermitido;
        private GridColumn colGrupo;
        private GridColumn colReporte;
        private LabelControl lblEstado;
        private TableLayoutPanel tlpPie;
        private FlowLayoutPanel flpMarcar;
        private SimpleButton btnTodos;
        private SimpleButton btnNinguno;
        private FlowLayoutPanel flpAcciones;
        private SimpleButton btnCerrar;
        private SimpleButton btnGuardar;
        /// <summary>
        /// Its columns are added once in ConfigurarUi, and Cargar only clears and refills the rows.
        /// </summary>
        private readonly DataTable _dt = new DataTable();

        /// <summary>
        /// InitializeComponent must run before ConfigurarUi, because ConfigurarUi binds the grid
        /// and styles btnGuardar, which must already exist.
        /// </summary>
        public FrmReportesPermitidosTienda(int idTienda, string? nombreTienda = null)
        {
            InitializeComponent();
            _idTienda = idTienda;
            _nombreTienda = nombreTienda;
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Text = string.IsNullOrWhiteSpace(_nombreTienda)
                ? "Reportes permitidos (tienda-franquicia)"
                : "Reportes permitidos — " + _nombreTienda;

            // These names must match the grid columns' FieldName values. Clave has no grid column,
            // so it stays hidden but is the value Guardar collects.
            _dt.Columns.Add("Permitido", typeof(bool));
            _dt.Columns.Add("Grupo", typeof(string));
            _dt.Columns.Add("Reporte", typeof(string));
            _dt.Columns.Add("Clave", typeof(string));
            grid.DataSource = _dt;

            TemaTouch.AccionPrincipal(btnGuardar);
        }

        private void FrmReportesPermitidosTienda_Load(object sender, EventArgs e)
        {
            Cargar();
        }

        private void btnTodos_Click(object sender, EventArgs e) => MarcarTodos(true);

        private void btnNinguno_Click(object sender, EventArgs e) => MarcarTodos(false);

        private void btnGuardar_Click(object sender, EventArgs e) => Guardar();

        private void Cargar()
        {
            _dt.Rows.Clear();
            btnGuardar.Enabled = false;
            try
            {
                var seleccionados = FranquiciaReportGuard.ListaBlanca(_idTienda);
                foreach (var r in FranquiciaReportGuard.Catalogo
                    .OrderBy(x => x.Grupo, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(x => x.Caption, StringComparer.CurrentCultureIgnoreCase))
                {
                    // A row starts checked only when its catalog key is in the saved whitelist.
                    // For example, a 12-report catalog with 3 saved keys shows "3 de 12".
                    _dt.Rows.Add(seleccionados.Contains(r.Clave), r.Grupo, r.Caption, r.Clave);
                }
                var marcados = _dt.Rows.Cast<DataRow>().Count(x => x["Permitido"] is bool b && b);
                lblEstado.Text = marcados == 0
                    ? $"Esta tienda no tiene ningún reporte permitido guardado (de {_dt.Rows.Count} del catálogo)."
                    : $"Guardados al abrir: {marcados} de {_dt.Rows.Count} reportes del catálogo.";
                // Solo con la lista YA leída de la BD se habilita el guardado: si la lectura
                // falló, la tabla queda vacía y un clic aquí guardaría DESMARCADO TODO por
                // accidente; en ese caso el diálogo queda de solo lectura.
                btnGuardar.Enabled = _dt.Rows.Count > 0;
            }
            catch (Exception ex)
            {
                // This discards any rows added before the exception. Guardar was already disabled
                // above and stays that way, so the dialog is read-only.
                _dt.Rows.Clear();
                lblEstado.Text = "No se pudo leer la lista de reportes de esta tienda. Cierre la ventana sin guardar y vuelva a abrirla.";
                ErroresUi.Mostrar(this, "FrmReportesPermitidosTienda.Cargar", "No se pudo leer la lista de reportes permitidos de la tienda.", ex, $"IdTienda={_idTienda}");
                return;
            }

            // El catálogo vive en la memoria del EXE y se llena cuando se construye el menú
            // de Reportes de Administración; abrirlo antes deja la tabla vacía, por eso se
            // avisa al abrir.
            if (_dt.Rows.Count == 0)
            {
                XtraMessageBox.Show(this,
                    "Todavía no hay reportes en el catálogo: se registran al armar el menú de Reportes de Administración. "
                    + "Abra Administración con normalidad y vuelva a intentarlo.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Committing the cell being edited first keeps an open checkbox edit from being written
        /// back over the bulk value afterwards.
        /// </summary>
        private void MarcarTodos(bool valor)
        {
            view.CloseEditor();
            view.UpdateCurrentRow();
            foreach (DataRow r in _dt.Rows)
                r["Permitido"] = valor;
        }

        private void Guardar()
        {
            // Refuerzo del guardia de Cargar: con el botón deshabilitado no se
            // guarda NADA; evita desmarcar toda la lista si la lectura inicial falló y se
            // presionó Guardar por error.
            if (!btnGuardar.Enabled) return;

            // This commits a checkbox that was just clicked but not yet pushed to the DataTable,
            // so it counts in the saved list.
            view.CloseEditor();
            view.UpdateCurrentRow();
            // DBNull marks and blank keys are skipped. The query is deferred, so it is enumerated
            // inside GuardarListaBlanca, within the try block.
            var permitidas = _dt.Rows.Cast<DataRow>()
                .Where(r => r["Permitido"] != DBNull.Value && Convert.ToBoolean(r["Permitido"]))
                .Select(r => r["Clave"]?.ToString() ?? "")
                .Where(s => !string.IsNullOrWhiteSpace(s));
            try
            {
                FranquiciaReportGuard.GuardarListaBlanca(_idTienda, permitidas);
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open with the user's marks intact, so saving can be
                // retried.
                ErroresUi.Mostrar(this, "FrmReportesPermitidosTienda.Guardar", "No se pudieron guardar los reportes permitidos de la tienda. No se cambió nada.", ex, $"IdTienda={_idTienda}");
                return;
            }
            XtraMessageBox.Show(this, "Reportes permitidos guardados.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The grid is added first so its Fill dock takes whatever space remains after the top
        /// label and the bottom status label and footer are docked. Cerrar closes the dialog
        /// through CancelButton without saving.
        /// </summary>
        private void InitializeComponent()
        {
            lblInstruccion = new LabelControl();
            grid = new GridControl();
            view = new GridView();
            colPermitido = new GridColumn();
            colGrupo = new GridColumn();
            colReporte = new GridColumn();
            lblEstado = new LabelControl();
            tlpPie = new TableLayoutPanel();
            flpMarcar = new FlowLayoutPanel();
            btnTodos = new SimpleButton();
            btnNinguno = new SimpleButton();
            flpAcciones = new FlowLayoutPanel();
            btnCerrar = new SimpleButton();
            btnGuardar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)view).BeginInit();
            tlpPie.SuspendLayout();
            flpMarcar.SuspendLayout();
            flpAcciones.SuspendLayout();
            SuspendLayout();
            // 
            // lblInstruccion
            // 
            lblInstruccion.Appearance.Options.UseTextOptions = true;
            lblInstruccion.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblInstruccion.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblInstruccion.Dock = DockStyle.Top;
            lblInstruccion.Name = "lblInstruccion";
            lblInstruccion.Padding = new Padding(10, 8, 10, 6);
            lblInstruccion.TabIndex = 0;
            lblInstruccion.Text = "Marque los reportes que esta tienda-franquicia podrá ver. Además se respeta el permiso del puesto, y todo reporte se limita SIEMPRE a los datos de su propia tienda.";
            // 
            // grid
            // 
            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 1;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
            // 
            // view
            // 
            view.Columns.AddRange(new GridColumn[] { colPermitido, colGrupo, colReporte });
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsView.ShowGroupPanel = false;
            // 
            // colPermitido
            // 
            colPermitido.Caption = "Permitido";
            colPermitido.FieldName = "Permitido";
            colPermitido.Name = "colPermitido";
            colPermitido.Visible = true;
            colPermitido.VisibleIndex = 0;
            colPermitido.Width = 80;
            // 
            // colGrupo
            // 
            colGrupo.Caption = "Grupo";
            colGrupo.FieldName = "Grupo";
            colGrupo.Name = "colGrupo";
            colGrupo.OptionsColumn.AllowEdit = false;
            colGrupo.Visible = true;
            colGrupo.VisibleIndex = 1;
            colGrupo.Width = 180;
            // 
            // colReporte
            // 
            colReporte.Caption = "Reporte";
            colReporte.FieldName = "Reporte";
            colReporte.Name = "colReporte";
            colReporte.OptionsColumn.AllowEdit = false;
            colReporte.Visible = true;
            colReporte.VisibleIndex = 2;
            colReporte.Width = 360;
            // 
            // lblEstado
            // 
            lblEstado.Appearance.Options.UseTextOptions = true;
            lblEstado.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblEstado.Dock = DockStyle.Bottom;
            lblEstado.Name = "lblEstado";
            lblEstado.Padding = new Padding(10, 6, 10, 2);
            lblEstado.TabIndex = 2;
            lblEstado.Text = "Marque o desmarque los reportes y presione Guardar.";
            // 
            // tlpPie
            // 
            tlpPie.AutoSize = true;
            tlpPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpPie.ColumnCount = 2;
            tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpPie.Controls.Add(flpMarcar, 0, 0);
            tlpPie.Controls.Add(flpAcciones, 1, 0);
            tlpPie.Dock = DockStyle.Bottom;
            tlpPie.Name = "tlpPie";
            tlpPie.Padding = new Padding(6, 2, 6, 6);
            tlpPie.RowCount = 1;
            tlpPie.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPie.TabIndex = 3;
            // 
            // flpMarcar
            // 
            flpMarcar.Anchor = AnchorStyles.Left;
            flpMarcar.AutoSize = true;
            flpMarcar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpMarcar.Controls.Add(btnTodos);
            flpMarcar.Controls.Add(btnNinguno);
            flpMarcar.Margin = new Padding(0);
            flpMarcar.Name = "flpMarcar";
            flpMarcar.TabIndex = 0;
            // 
            // btnTodos
            // 
            btnTodos.Name = "btnTodos";
            btnTodos.Size = new Size(110, 30);
            btnTodos.TabIndex = 0;
            btnTodos.Text = "Marcar todos";
            btnTodos.Click += btnTodos_Click;
            // 
            // btnNinguno
            // 
            btnNinguno.Name = "btnNinguno";
            btnNinguno.Size = new Size(90, 30);
            btnNinguno.TabIndex = 1;
            btnNinguno.Text = "Ninguno";
            btnNinguno.Click += btnNinguno_Click;
            // 
            // flpAcciones
            // 
            flpAcciones.Anchor = AnchorStyles.Right;
            flpAcciones.AutoSize = true;
            flpAcciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpAcciones.Controls.Add(btnCerrar);
            flpAcciones.Controls.Add(btnGuardar);
            flpAcciones.FlowDirection = FlowDirection.RightToLeft;
            flpAcciones.Margin = new Padding(0);
            flpAcciones.Name = "flpAcciones";
            flpAcciones.TabIndex = 1;
            // 
            // btnCerrar
            // 
            btnCerrar.DialogResult = DialogResult.Cancel;
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(90, 30);
            btnCerrar.TabIndex = 1;
            btnCerrar.Text = "Cerrar";
            // 
            // btnGuardar
            // 
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(100, 30);
            btnGuardar.TabIndex = 0;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += btnGuardar_Click;
            // 
            // FrmReportesPermitidosTienda
            // 
            CancelButton = btnCerrar;
            ClientSize = new Size(680, 520);
            Controls.Add(grid);
            Controls.Add(lblInstruccion);
            Controls.Add(lblEstado);
            Controls.Add(tlpPie);
            Name = "FrmReportesPermitidosTienda";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Reportes permitidos (tienda-franquicia)";
            Load += FrmReportesPermitidosTienda_Load;
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)view).EndInit();
            tlpPie.ResumeLayout(false);
            tlpPie.PerformLayout();
            flpMarcar.ResumeLayout(false);
            flpMarcar.PerformLayout();
            flpAcciones.ResumeLayout(false);
            flpAcciones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
