/*
 * Shows every row of the pedidos table in a read-only, maximized DevExpress grid. The constructor
 * builds the controls and attaches saved-layout handling. The Load event then runs CargarDatos,
 * which fills a DataTable, binds it, applies the shared GridViewHelper formatting and hides the id
 * column.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;
using IxriZo.Reportes;
using Microsoft.Data.SqlClient;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace IxriZo.Consultas.Ventas
{
    public class PedidosFrm : XtraForm
    {
        private IContainer components;
        private GridControl gridControl1;
        private GridView gridView1;

        public PedidosFrm()
        {
            InitializeComponent();
            // La vista en la que se trabaje (ordenamiento, filtros, agrupación, columnas)
            // se recuerda para la próxima vez que se abra esta ventana.
            ConsultaVistasLayoutHelper.Attach(this);
        }

        private void PedidosFrm_Load(object sender, EventArgs e)
        {
            CargarDatos();
        }

        private void CargarDatos()
        {
            using var conn = SqlConnectionFactory.OpenNew();
            var tabla = new DataTable("Pedidos");
            // The connection is already open, so the adapter fills the table through it, and the
            // using declaration disposes it when CargarDatos returns.
            var da = new SqlDataAdapter(new SqlCommand("SELECT * FROM pedidos", conn));
            da.Fill(tabla);
            gridControl1.DataSource = tabla;
            // Los encabezados y los decimales/fechas/SI-NO se presentan igual que en el
            // resto del sistema (GridViewHelper).
            GridViewHelper.AplicarPresentacionColumnas(gridView1);
            // Column widths are fitted to the loaded rows, so this has to run after DataSource is
            // set.
            gridView1.BestFitColumns();
            GridViewHelper.AplicarTodasMejoras(gridView1);
            // El ID es una referencia interna, no hay razon para verlo.
            var col = gridView1.Columns["id"];
            // The null check covers a table without an id column, where setting Visible would
            // otherwise throw.
            if (col != null) col.Visible = false;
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
            gridControl1 = new GridControl();
            gridView1 = new GridView();
            ((ISupportInitialize)gridControl1).BeginInit();
            ((ISupportInitialize)gridView1).BeginInit();
            SuspendLayout();
            //
            // gridControl1
            //
            gridControl1.Dock = DockStyle.Fill;
            gridControl1.Location = new Point(0, 0);
            gridControl1.MainView = gridView1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new Size(800, 450);
            gridControl1.TabIndex = 0;
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });
            //
            // gridView1
            //
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ShowGroupPanel = true;
            gridView1.OptionsView.ShowIndicator = false;
            //
            // PedidosFrm
            //
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Controls.Add(gridControl1);
            Name = "PedidosFrm";
            Text = "Pedidos";
            WindowState = FormWindowState.Maximized;
            Load += new EventHandler(PedidosFrm_Load);
            ((ISupportInitialize)gridControl1).EndInit();
            ((ISupportInitialize)gridView1).EndInit();
            ResumeLayout(false);
        }
    }
}
