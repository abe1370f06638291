/*
 * A modal lookup dialog that searches active articles in dbo.Articulos and, on double-click,
 * returns the chosen row's id, key and name through public properties. Changing the search text
 * reruns a query that returns at most 200 rows ordered by key. That query matches the term against
 * key, name or description, or lists all active rows when the box is empty. InitializeComponent
 * must create the controls before ConfigurarUi attaches events and columns to them.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Core.Datos;

namespace IxriZo.Farmacia
{
    internal sealed class FrmBuscarArticuloFarmacia : XtraForm
    {
        private System.ComponentModel.IContainer components;

        private DevExpress.XtraEditors.SearchControl _search;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;

        /// <summary>
        /// Remains 0, and the name and key stay empty, unless a row was chosen, so callers should
        /// test for DialogResult.OK first.
        /// </summary>
        public int IdArticuloSeleccionado { get; private set; }
        public string NombreArticulo { get; private set; } = "";
        public string ClaveArticulo  { get; private set; } = "";

        public FrmBuscarArticuloFarmacia()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Errors are caught inside BuscarAsync, so this handler does not throw.
            _search.EditValueChanged += async (_, _) => await BuscarAsync();
            _view.DoubleClick += (_, _) => Seleccionar();

            var colClave = _view.Columns.AddField("Clave");
            colClave.Caption = "Clave";
            colClave.Width = 110;
            colClave.VisibleIndex = 0;

            var colNombre = _view.Columns.AddField("Nombre");
            colNombre.Caption = "Nombre";
            colNombre.Width = 320;
            colNombre.VisibleIndex = 1;

            // Hidden, but Seleccionar still reads the id from this column.
            _view.Columns.AddField("IdArticulo").Visible = false;

            // Starts the initial unfiltered load without waiting, so the dialog opens before rows
            // arrive.
            _ = BuscarAsync();
        }

        private async Task BuscarAsync()
        {
            try
            {
                string term = _search.Text.Trim();
                // A null Activo counts as active, and Nombre falls back to Descripcion, then to an
                // empty string.
                string sql = string.IsNullOrEmpty(term)
                    ? "SELECT TOP 200 IdArticulo, ISNULL(Clave,'') AS Clave, ISNULL(Nombre, ISNULL(Descripcion,'')) AS Nombre " +
                      "FROM dbo.Articulos WHERE ISNULL(Activo,1)=1 ORDER BY Clave"
                    : "SELECT TOP 200 IdArticulo, ISNULL(Clave,'') AS Clave, ISNULL(Nombre, ISNULL(Descripcion,'')) AS Nombre " +
                      "FROM dbo.Articulos WHERE ISNULL(Activo,1)=1 " +
                      "AND (Clave LIKE @q OR Nombre LIKE @q OR Descripcion LIKE @q) ORDER BY Clave";

                using var cnn = SqlConnectionFactory.OpenNew("BuscarAsync");
                using var cmd = new SqlCommand(sql, cnn);
                // @q is added only when the filtered SQL refers to it.
                if (!string.IsNullOrEmpty(term))
                    cmd.Parameters.AddWithValue("@q", TextoBusqueda.ParametroLikeContiene(term));

                var dt = new System.Data.DataTable();
                // Fill runs on the thread pool; the await resumes on the UI thread before
                // DataSource is set.
                await Task.Run(() => new SqlDataAdapter(cmd).Fill(dt));
                _grid.DataSource = dt;
            }
            catch (Exception ex) { Helpers.AppLogger.Debug("[FrmBuscarArticuloFarmacia] " + ex.Message); }
        }

        private void Seleccionar()
        {
            // A negative handle means no data row has focus, so nothing is returned.
            if (_view.FocusedRowHandle < 0) return;
            IdArticuloSeleccionado = Convert.ToInt32(_view.GetRowCellValue(_view.FocusedRowHandle, "IdArticulo"));
            NombreArticulo         = _view.GetRowCellValue(_view.FocusedRowHandle, "Nombre")?.ToString() ?? "";
            ClaveArticulo          = _view.GetRowCellValue(_view.FocusedRowHandle, "Clave")?.ToString() ?? "";
            DialogResult           = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador
        private void InitializeComponent()
        {
            _search = new DevExpress.XtraEditors.SearchControl();
            _grid   = new DevExpress.XtraGrid.GridControl();
            _view   = new DevExpress.XtraGrid.Views.Grid.GridView();

            Text = "Buscar Artículo";
            Width = 640; Height = 480;
            StartPosition    = System.Windows.Forms.FormStartPosition.CenterParent;
            FormBorderStyle  = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox      = false;

            _search.Location = new System.Drawing.Point(8, 8);
            _search.Size     = new System.Drawing.Size(600, 24);
            _search.Properties.NullValuePrompt = "Buscar artículo por clave o nombre...";

            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
            _grid.MainView  = _view;
            _grid.Location  = new System.Drawing.Point(8, 40);
            _grid.Size      = new System.Drawing.Size(600, 380);
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsBehavior.Editable   = false;

            Controls.AddRange(new System.Windows.Forms.Control[] { _search, _grid });
        }
        #endregion
    }
}
