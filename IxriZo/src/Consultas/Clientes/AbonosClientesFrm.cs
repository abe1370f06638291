/*
 * Shows customer payments that are tied to a sale in a read-only grid, filtered by a filter bar
 * that the form mounts during construction. The grid stays empty until the bar raises Consultar,
 * which runs CargarDatos. Limpiado unbinds the grid and resets _yaConsulto. CargarDatos first asks
 * the server which optional date, register and user columns exist, so the column names it hands
 * the bar match the database. It then builds and runs the query. While the grid has no rows,
 * GridVacio_Dibujar paints a hint whose wording depends on whether a query has already succeeded.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Base;
using Microsoft.Data.SqlClient;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Consultas.Clientes
{
    public class AbonosClientesFrm : DevExpress.XtraEditors.XtraForm
    {
        private FiltroMovimientosBar _filtros;
        /// <summary>
        /// True once a query has filled the grid, and false at start and after the bar is cleared.
        /// Only GridVacio_Dibujar reads it, to choose between the instructions and the no-results
        /// message.
        /// </summary>
        private bool _yaConsulto;
        private System.ComponentModel.IContainer components;
        private GridControl gridControl1;
        private GridView gridView1;

        public AbonosClientesFrm()
        {
            InitializeComponent();
            ConsultaVistasLayoutHelper.Attach(this);
            ConfigurarUi();
        }

        /// <summary>
        /// Monta la barra de filtros: la lista no carga hasta que se consulta.
        /// </summary>
        private void ConfigurarUi()
        {
            _filtros = FiltroMovimientosBar.Montar(this);

            // Después de montar la barra, para que la grid llene lo que queda.
            gridControl1.BringToFront();

            _filtros.Consultar += CargarDatos;
            _filtros.Limpiado += () => { gridControl1.DataSource = null; _yaConsulto = false; };

            // Sin filtro de cajero.
            _filtros.MostrarFiltros(true, false, true, true, false);
            gridView1.CustomDrawEmptyForeground += GridVacio_Dibujar;
        }

        private void AbonosClientesFrm_Load(object sender, EventArgs e) => _filtros.CargarCatalogos();

        private void GridVacio_Dibujar(object sender, CustomDrawEventArgs e)
        {
            if (gridView1.DataRowCount > 0) return;
            string verbo = _yaConsulto ? "No hay cobros con esos filtros." : "Elija las fechas, la tienda o la caja, y presione Consultar.";
            using var f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            // The text box is inset 16 px on each side and 24 px from the top, and is 64 px high.
            // With bounds 800 wide the box is 768 wide, and Math.Max keeps the width at 0 instead
            // of negative when the bounds are under 32 wide.
            var rc = new Rectangle(e.Bounds.X + 16, e.Bounds.Y + 24, Math.Max(0, e.Bounds.Width - 32), 64);
            e.Graphics.DrawString(verbo, gridControl1.Font, SystemBrushes.GrayText, rc, f);
        }

        private void CargarDatos()
        {
            try
            {
                // The connection is disposed at the end of the block, but the DataTable bound to
                // the grid stays filled after it closes.
                using (var cnn = SqlConnectionFactory.OpenNew())
                {
                    var dt = new DataTable("AbonosClientes");

                    // Los pagos sin venta (anticipos, `IdVenta IS NULL`) se
                    // dejan fuera. Las columnas de fecha, caja y cajero se
                    // preguntan al servidor: no todas las bases las tienen.
                    bool pagosFecha = ColumnaExiste(cnn, "Pagos", "Fecha");
                    bool pagosCaja = ColumnaExiste(cnn, "Pagos", "IdCaja");
                    bool ventasCaja = ColumnaExiste(cnn, "Ventas", "IdCaja");
                    bool ventasUsuario = ColumnaExiste(cnn, "Ventas", "IdUsuario");
                    // The date falls back to the sale's date when Pagos has no Fecha. The register
                    // prefers Pagos.IdCaja, then Ventas.IdCaja, and is null when neither exists;
                    // the user column is likewise null without Ventas.IdUsuario. The returned text
                    // is appended right after the fixed condition, so it must be empty or carry
                    // its own connector.
                    string where = _filtros.ConstruirWhere(new FiltroMovimientosColumnas
                    {
                        ColFecha = pagosFecha ? "p.Fecha" : "v.Fecha",
                        ColTienda = "v.IdTienda",
                        ColCaja = pagosCaja ? "p.IdCaja"
                                : ventasCaja ? "v.IdCaja"
                                : null,
                        ColCajero = ventasUsuario ? "v.IdUsuario" : null,
                    });
                    var cmd = new SqlCommand(
                        "SELECT p.* FROM dbo.Pagos p LEFT JOIN dbo.Ventas v ON v.IdVenta = p.IdVenta\r\n" +
                        "WHERE p.IdVenta IS NOT NULL" + where, cnn) { CommandTimeout = 120 };
                    _filtros.AgregarParametros(cmd);
                    var da = new SqlDataAdapter(cmd);
                    da.Fill(dt);
                    // Set only after Fill succeeds. If the query throws, the flag and the previous
                    // DataSource are left as they were.
                    _yaConsulto = true;
                    gridControl1.DataSource = dt;

                    GridViewHelper.AplicarPresentacionColumnas(gridView1);
                    gridView1.BestFitColumns();
                    GridViewHelper.AplicarTodasMejoras(gridView1);

                    // SELECT p.* returns whatever columns Pagos has, so the 'id' column is hidden
                    // only if the result includes one.
                    if (gridView1.Columns["id"] != null)
                        gridView1.Columns["id"].Visible = false;
                }
            }
            catch (Exception ex)
            {
                // Any failure, from the column checks through binding, is logged under this name
                // and shown to the user, and the form stays open.
                ErroresUi.Registrar("AbonosClientesFrm.Consultar", ex);
                XtraMessageBox.Show(this, "No fue posible consultar los cobros:\n" + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Si la columna existe en la base.</summary>
        private static bool ColumnaExiste(SqlConnection cnn, string tabla, string columna)
        {
            // COL_LENGTH gives NULL when the table or column is not found, so the CASE yields 0 or
            // 1. For tabla Pagos and columna Fecha it checks dbo.Pagos.Fecha, since the table name
            // is sent qualified with dbo.
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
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
            this.gridControl1.ViewCollection.AddRange(new BaseView[] { this.gridView1 });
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
            // AbonosClientesFrm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(800, 450);
            this.Controls.Add(this.gridControl1);
            this.Name = "AbonosClientesFrm";
            this.Text = "Abonos de Clientes";
            this.WindowState = FormWindowState.Maximized;
            this.Load += new EventHandler(this.AbonosClientesFrm_Load);
            ((System.ComponentModel.ISupportInitialize)this.gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.gridView1).EndInit();
            this.ResumeLayout(false);
        }
    }
}
