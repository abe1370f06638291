/*
 * Lets the user pick an active article that is not already a kit, and hands its id and name back
 * to the caller through a modal dialog result. Loading the form and each pause in typing run the
 * same search. That search fetches up to 200 matching rows into one shared DataTable bound to the
 * grid. The OK button, Enter or a double-click confirm the focused row.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Datos;
using IxriZo.Helpers;
using IxriZo.Precios;
using IxriZo.Sincronizacion;
using Microsoft.Data.SqlClient;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace IxriZo.Articulos
{
    /// <summary>
    /// Selector de artículo para marcar como Kit (combo) desde el Punto de Venta.
    /// Búsqueda simple por código o nombre; doble clic confirma.
    /// </summary>
    internal sealed class FrmSeleccionarArticuloKit : XtraForm
    {
        private IContainer components;
        private TableLayoutPanel tlpBuscar;
        private LabelControl lblBuscar;
        private TextEdit _txtBusqueda;
        private GridControl _grid;
        private GridView _view;
        private FlowLayoutPanel flpBotones;
        private SimpleButton btnCancelar;
        private SimpleButton btnOk;
        private System.Windows.Forms.Timer _timer;

        public int IdArticulo { get; private set; }
        public string Nombre { get; private set; } = "";
        /// <summary>
        /// One table is reused across searches, so the grid stays bound to the same instance.
        /// </summary>
        private readonly DataTable _dt = new DataTable();

        public FrmSeleccionarArticuloKit(string titulo = null, string textoBoton = null)
        {
            InitializeComponent();
            if (titulo != null) this.Text = titulo;
            if (textoBoton != null) btnOk.Text = textoBoton;
            Diseno.Boton(btnOk, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnCancelar, EstiloBoton.Neutro);
        }

        private void FrmSeleccionarArticuloKit_Load(object sender, EventArgs e) => Cargar();

        /// <summary>
        /// Restarting on every change means typing "cab" quickly fires a single search, 250 ms
        /// after the last key.
        /// </summary>
        private void _txtBusqueda_EditValueChanged(object sender, EventArgs e) { _timer.Stop(); _timer.Start(); }
        private void _timer_Tick(object sender, EventArgs e) { _timer.Stop(); Cargar(); }

        private void btnOk_Click(object sender, EventArgs e) => Confirmar();
        private void _view_DoubleClick(object sender, EventArgs e) => Confirmar();

        private void Cargar()
        {
            try
            {
                using var cn = new SqlConnection(ConexionRouter.CadenaActiva());
                cn.Open();
                // Null text becomes an empty term, which the query treats as no filter, returning
                // the first 200 articles by name.
                string t = (_txtBusqueda.Text ?? "").Trim();
                string precio = PrecioVigenteSql.DeEstaCaja(cn, "a", null, true);
                // A NULL Activo counts as active and a NULL EsKit as not a kit, so existing kits
                // are never offered.
                string sql = @"
                    SELECT TOP 200 a.IdArticulo, a.Clave, a.Nombre,
                           " + precio + @" AS PrecioVenta,
                           ISNULL(a.EsKit,0) AS EsKit
                    FROM   dbo.Articulos a
                    WHERE  ISNULL(a.Activo,1) = 1
                       AND ISNULL(a.EsKit,0) = 0
                       AND (@b = '' OR a.Clave LIKE @bL OR a.Nombre LIKE @bL)
                    ORDER BY a.Nombre";
                using var da = new SqlDataAdapter(sql, cn);
                da.SelectCommand.Parameters.AddWithValue("@b", t);
                da.SelectCommand.Parameters.AddWithValue("@bL", TextoBusqueda.ParametroLikeContiene(t));
                // Clearing first keeps rows from earlier searches from piling up, since Fill
                // appends.
                _dt.Clear(); da.Fill(_dt);
                _grid.DataSource = _dt;
                // Columns exist only after binding, hence the null checks; hidden values stay
                // readable through GetRowCellValue.
                if (_view.Columns["IdArticulo"] != null) _view.Columns["IdArticulo"].Visible = false;
                if (_view.Columns["EsKit"] != null) _view.Columns["EsKit"].Visible = false;
            }
            catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Error"); }
        }

        private void Confirmar()
        {
            int fi = _view.FocusedRowHandle;
            // A negative handle means no data row is focused, for example on an empty result, so
            // the dialog stays open.
            if (fi < 0) return;
            IdArticulo = Convert.ToInt32(_view.GetRowCellValue(fi, "IdArticulo"));
            Nombre = _view.GetRowCellValue(fi, "Nombre")?.ToString() ?? "";
            // Setting OK closes the modal form; the caller then reads IdArticulo and Nombre.
            DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            tlpBuscar = new TableLayoutPanel();
            lblBuscar = new LabelControl();
            _txtBusqueda = new TextEdit();
            _grid = new GridControl();
            _view = new GridView();
            flpBotones = new FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnOk = new SimpleButton();
            _timer = new System.Windows.Forms.Timer(components);
            tlpBuscar.SuspendLayout();
            ((ISupportInitialize)_txtBusqueda.Properties).BeginInit();
            ((ISupportInitialize)_grid).BeginInit();
            ((ISupportInitialize)_view).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();

            tlpBuscar.ColumnCount = 2;
            tlpBuscar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpBuscar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpBuscar.Controls.Add(lblBuscar, 0, 0);
            tlpBuscar.Controls.Add(_txtBusqueda, 1, 0);
            tlpBuscar.Dock = DockStyle.Top;
            tlpBuscar.Name = "tlpBuscar";
            tlpBuscar.RowCount = 1;
            tlpBuscar.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            tlpBuscar.Size = new Size(596, 34);
            tlpBuscar.TabIndex = 0;

            lblBuscar.Anchor = AnchorStyles.Left;
            lblBuscar.Name = "lblBuscar";
            lblBuscar.TabIndex = 0;
            lblBuscar.Text = "Buscar:";

            _txtBusqueda.Dock = DockStyle.Fill;
            _txtBusqueda.Name = "_txtBusqueda";
            _txtBusqueda.TabIndex = 1;
            _txtBusqueda.EditValueChanged += _txtBusqueda_EditValueChanged;

            _grid.Dock = DockStyle.Fill;
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.TabIndex = 1;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });

            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.DoubleClick += _view_DoubleClick;

            flpBotones.Controls.Add(btnCancelar);
            flpBotones.Controls.Add(btnOk);
            flpBotones.Dock = DockStyle.Bottom;
            flpBotones.FlowDirection = FlowDirection.RightToLeft;
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new Padding(0, 6, 0, 0);
            flpBotones.Size = new Size(596, 54);
            flpBotones.TabIndex = 2;
            flpBotones.WrapContents = false;

            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(100, 40);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";

            btnOk.Name = "btnOk";
            btnOk.Size = new Size(160, 40);
            btnOk.TabIndex = 0;
            btnOk.Text = "Marcar como Kit";
            btnOk.Click += btnOk_Click;

            _timer.Interval = 250;
            _timer.Tick += _timer_Tick;

            AcceptButton = btnOk;
            CancelButton = btnCancelar;
            ClientSize = new Size(620, 460);
            Controls.Add(_grid);
            Controls.Add(tlpBuscar);
            Controls.Add(flpBotones);
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(420, 300);
            Name = "FrmSeleccionarArticuloKit";
            Padding = new Padding(12);
            StartPosition = FormStartPosition.CenterParent;
            Text = "Seleccionar artículo para marcar como Kit";
            Load += FrmSeleccionarArticuloKit_Load;

            tlpBuscar.ResumeLayout(false);
            tlpBuscar.PerformLayout();
            ((ISupportInitialize)_txtBusqueda.Properties).EndInit();
            ((ISupportInitialize)_grid).EndInit();
            ((ISupportInitialize)_view).EndInit();
            flpBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
