/*
 * A maximized, read-only DevExpress grid form that loads every row of the facturas table when the
 * form loads. It applies the shared column presentation and hides an id column if one is present.
 */
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Windows.Forms;

namespace IxriZo.Consultas.Ventas
{
    public class FacturasFrm : XtraForm
    {
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraGrid.GridControl gridControl1;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;

        public FacturasFrm()
        {
            InitializeComponent();
            // Runs after InitializeComponent so the grid controls already exist when the layout
            // helper attaches.
            ConsultaVistasLayoutHelper.Attach(this);
        }

        private void FacturasFrm_Load(object sender, EventArgs e)
        {
            CargarDatos();
        }

        /// <summary>
        /// Reads the table once, on the UI thread, into a new DataTable. The connection is released
        /// when the using block ends, while the grid keeps the filled table.
        /// </summary>
        private void CargarDatos()
        {
            DataTable dataTable = new DataTable("Facturas");
            string query = "SELECT * FROM facturas";
            using (SqlConnection sqlConnection = IxriZo.Helpers.SqlConnectionFactory.OpenNew("CargarDatos", @"C:\ixrizo-inst\IxriZo\Consultas\Ventas\FacturasFrm.cs"))
            {
                using (SqlCommand selectCommand = new SqlCommand(query, sqlConnection))
                {
                    SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(selectCommand);
                    sqlDataAdapter.Fill(dataTable);
                    gridControl1.DataSource = dataTable;
                    // Presentation rules are applied before BestFitColumns, so widths fit the
                    // final captions and formats.
                    IxriZo.Reportes.GridViewHelper.AplicarPresentacionColumnas(gridView1);
                    gridView1.BestFitColumns();
                    IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(gridView1);
                    // The lookup by "id" returns null when the table has no such column, so the
                    // check skips hiding it.
                    if (gridView1.Columns["id"] != null)
                    {
                        gridView1.Columns["id"].Visible = false;
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            SuspendLayout();
            gridControl1.Dock = DockStyle.Fill;
            gridControl1.Location = new System.Drawing.Point(0, 0);
            gridControl1.MainView = gridView1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new System.Drawing.Size(800, 450);
            gridControl1.TabIndex = 0;
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[1] { gridView1 });
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ShowGroupPanel = true;
            gridView1.OptionsView.ShowIndicator = false;
            AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(800, 450);
            Controls.Add(gridControl1);
            Name = "FacturasFrm";
            Text = "Facturas";
            WindowState = FormWindowState.Maximized;
            Load += FacturasFrm_Load;
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ResumeLayout(false);
        }
    }
}
