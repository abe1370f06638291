/*
 * Lists every row of the proveedores table in a read-only grid that loads when the form is shown.
 * CargarDatos is public, so a caller can reload the list at any time. id_proveedor returns the
 * 'id' cell of the focused row as an int.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;
using IxriZo.Reportes;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace IxriZo.Consultas.Compras
{
    public class ProveedoresFrm : XtraForm
    {
        private System.ComponentModel.IContainer components;
        private GridControl gridControl1;
        private GridView gridView1;

        public ProveedoresFrm()
        {
            InitializeComponent();
            ConsultaVistasLayoutHelper.Attach(this);
        }

        private void ProveedoresFrm_Load(object sender, EventArgs e)
        {
            CargarDatos();
        }

        /// <summary>
        /// Opens a new connection on each call and rebinds the grid to a fresh table. No exception
        /// is caught here, so a failure reaches the caller, such as the Load handler.
        /// </summary>
        public void CargarDatos()
        {
            using (var cnn = SqlConnectionFactory.OpenNew())
            {
                var dt = new DataTable("Proveedores");
                var da = new SqlDataAdapter(new SqlCommand("SELECT * FROM proveedores", cnn));
                da.Fill(dt);
                gridControl1.DataSource = dt;

                GridViewHelper.AplicarPresentacionColumnas(gridView1);
                gridView1.BestFitColumns();
                GridViewHelper.AplicarTodasMejoras(gridView1);

                if (gridView1.Columns["id"] != null)
                    gridView1.Columns["id"].Visible = false;
            }
        }

        /// <summary>
        /// Reads the 'id' column even though CargarDatos hides it from view. A null value converts
        /// to 0, while DBNull would throw.
        /// </summary>
        public int id_proveedor()
        {
            return Convert.ToInt32(gridView1.GetFocusedRowCellValue("id"));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.gridControl1 = new GridControl();
            this.gridView1 = new GridView();
            ((System.ComponentModel.ISupportInitialize)this.gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.gridView1).BeginInit();
            this.SuspendLayout();
            // 
            // gridControl1
            // 
            this.gridControl1.Dock = DockStyle.Fill;
            this.gridControl1.Location = new Point(0, 0);
            this.gridControl1.MainView = this.gridView1;
            this.gridControl1.Name = "gridControl1";
            this.gridControl1.Size = new Size(800, 450);
            this.gridControl1.TabIndex = 0;
            this.gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gridView1 });
            // 
            // gridView1
            // 
            this.gridView1.GridControl = this.gridControl1;
            this.gridView1.Name = "gridView1";
            this.gridView1.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
            this.gridView1.OptionsBehavior.Editable = false;
            this.gridView1.OptionsBehavior.ReadOnly = true;
            this.gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView1.OptionsView.ShowGroupPanel = true;
            this.gridView1.OptionsView.ShowIndicator = false;
            // 
            // ProveedoresFrm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(800, 450);
            this.Controls.Add(this.gridControl1);
            this.Name = "ProveedoresFrm";
            this.Text = "Proveedores";
            this.WindowState = FormWindowState.Maximized;
            this.Load += new EventHandler(this.ProveedoresFrm_Load);
            ((System.ComponentModel.ISupportInitialize)this.gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.gridView1).EndInit();
            this.ResumeLayout(false);
        }
    }
}
