/*
 * Shows every row of the articulos table in a read-only grid, with a side panel previewing the
 * focused article's image and name. CargarDatos fills the grid and applies default column setup
 * only when no saved view exists. The FocusedRowChanged handler, wired on Load before the data is
 * loaded, refreshes the preview on each focus change.
 */
using System;
using System.Data;
using IxriZo.Articulos;
using IxriZo.Helpers;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.Utils;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas.Articulos
{
    public class ArticulosFrm : XtraForm
    {
        public ArticulosFrm()
        {
            InitializeComponent();
            Consultas.ConsultaVistasLayoutHelper.Attach(this);
        }

        private void ArticulosFrm_Load(object sender, EventArgs e)
        {
            // Subscribed before CargarDatos runs, and the callback given to ReforzarSeleccion
            // re-runs the same handler for the currently focused row.
            gridView1.FocusedRowChanged += GridView1_FocusedRowChanged;
            IxriZo.Reportes.GridViewHelper.ReforzarSeleccion(gridView1, () =>
                GridView1_FocusedRowChanged(gridView1, new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs(gridView1.FocusedRowHandle, gridView1.FocusedRowHandle)));
            CargarDatos();
        }

        public void CargarDatos()
        {
            DataTable dtbl = new DataTable("Articulos");

            string sql = "SELECT * FROM articulos";
            // The connection stays open until the method returns, and the adapter fills the table
            // with every column of articulos.
            using var conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using SqlDataAdapter adapter = new SqlDataAdapter(new SqlCommand(sql, conn));
            adapter.Fill(dtbl);

            bool tieneVista = IxriZo.Consultas.ConsultaVistasLayoutHelper.TieneVistaGuardada(this);

            gridControl1.DataSource = dtbl;
            // With a saved view only search and conditional formatting are reapplied, leaving the
            // stored column layout as it is; otherwise defaults are applied and the id column is
            // hidden.
            if (!tieneVista)
            {
                IxriZo.Reportes.GridViewHelper.AplicarPresentacionColumnas(gridView1);
                gridView1.BestFitColumns();
                IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(gridView1);
                if (gridView1.Columns["id"] != null) gridView1.Columns["id"].Visible = false;
            }
            else
            {
                IxriZo.Reportes.GridViewHelper.AplicarBusqueda(gridView1);
                IxriZo.Reportes.GridViewHelper.AplicarFormatoCondicional(gridView1);
            }
        }

        public int id_articulo()
        {
            // Reads the focused row's id column; Convert.ToInt32 throws if that value is DBNull.
            return Convert.ToInt32(gridView1.GetFocusedRowCellValue("id"));
        }

        private void GridView1_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e)
        {
            try
            {
                // A negative handle means no data row is focused, so the preview is cleared.
                if (gridView1.FocusedRowHandle < 0)
                {
                    picImagenAdmin.Image = null;
                    lblImagenNombre.Text = string.Empty;
                    return;
                }

                int idArticulo = 0;
                object idRaw = null;
                // Tries the id column names in order and uses the first non-null value; if all are
                // null the handler returns and the previous preview stays.
                foreach (var campo in new[] { "IdArticulo", "id_articulo", "id" })
                {
                    idRaw = gridView1.GetFocusedRowCellValue(campo);
                    if (idRaw != null && idRaw != DBNull.Value) break;
                }
                if (idRaw == null || idRaw == DBNull.Value) return;
                idArticulo = Convert.ToInt32(idRaw);

                string nombre = string.Empty;
                // Same fallback for the caption, which stays empty when none of these columns has
                // a value.
                foreach (var campo in new[] { "Descripcion", "descripcion", "Nombre", "nombre" })
                {
                    var val = gridView1.GetFocusedRowCellValue(campo);
                    if (val != null && val != DBNull.Value)
                    {
                        nombre = val.ToString() ?? string.Empty;
                        break;
                    }
                }
                lblImagenNombre.Text = nombre;

                var img = ArticulosImagenesService.Obtener(idArticulo);
                picImagenAdmin.Image = ArticulosImagenesService.AImage(img);
            }
            catch
            {
                // Any failure while loading clears only the picture; the name label keeps the text
                // already set.
                picImagenAdmin.Image = null;
            }
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            panelImagen = new Panel();
            lblImagenTitulo = new LabelControl();
            picImagenAdmin = new PictureEdit();
            lblImagenNombre = new LabelControl();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)picImagenAdmin.Properties).BeginInit();
            panelImagen.SuspendLayout();
            SuspendLayout();

            // gridControl1
            gridControl1.Dock = DockStyle.Fill;
            gridControl1.Location = new Point(0, 0);
            gridControl1.MainView = gridView1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new Size(800, 450);
            gridControl1.TabIndex = 0;
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });

            // gridView1
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFullFocus;
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ShowGroupPanel = true;
            gridView1.OptionsView.ShowIndicator = false;

            // panelImagen
            panelImagen.Dock = DockStyle.Right;
            panelImagen.Width = 280;
            panelImagen.Padding = new Padding(8);
            panelImagen.Controls.Add(lblImagenTitulo);
            panelImagen.Controls.Add(picImagenAdmin);
            panelImagen.Controls.Add(lblImagenNombre);

            // lblImagenTitulo
            lblImagenTitulo.Text = "Vista previa";
            lblImagenTitulo.Location = new Point(8, 8);
            lblImagenTitulo.AutoSizeMode = LabelAutoSizeMode.None;
            lblImagenTitulo.Size = new Size(264, 22);

            // picImagenAdmin
            picImagenAdmin.Location = new Point(8, 36);
            picImagenAdmin.Size = new Size(264, 264);
            picImagenAdmin.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;

            // lblImagenNombre
            lblImagenNombre.Location = new Point(8, 308);
            lblImagenNombre.AutoSizeMode = LabelAutoSizeMode.None;
            lblImagenNombre.Size = new Size(264, 44);
            lblImagenNombre.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;

            // ArticulosFrm
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1080, 450);
            Controls.Add(gridControl1);
            Controls.Add(panelImagen);
            Name = "ArticulosFrm";
            Text = "Artículos";
            WindowState = FormWindowState.Maximized;
            Load += ArticulosFrm_Load;

            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ((System.ComponentModel.ISupportInitialize)picImagenAdmin.Properties).EndInit();
            panelImagen.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion

        private DevExpress.XtraGrid.GridControl gridControl1;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
        private Panel panelImagen;
        private PictureEdit picImagenAdmin;
        private LabelControl lblImagenTitulo;
        private LabelControl lblImagenNombre;
    }
}
