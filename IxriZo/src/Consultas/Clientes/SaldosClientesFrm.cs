/*
 * Shows each customer's balances in a read-only grid, building the SQL at run time from whichever
 * columns exist in dbo.Clientes and dbo.Ventas. On load it fills the customer-type combo and runs
 * the query. The Consultar button runs the query again with the current combo selection, while the
 * group checkbox only regroups the rows already shown. CargarDatos reads the Clientes column list
 * over its own connection, whereas TablaExiste and ColumnaExiste each open a separate connection
 * for every check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo;
using IxriZo.Helpers;

namespace IxriZo.Consultas.Clientes
{
    public class SaldosClientesFrm : XtraForm
    {
        private System.ComponentModel.IContainer? components;

        private GridControl gridControl1 = null!;
        private GridView gridView1 = null!;
        // Filtros: tipo de cliente + agrupar.
        private readonly ComboBoxEdit _cboTipo = new();
        /// <summary>
        /// Its checked state is applied both when it is toggled and again at the end of every load.
        /// </summary>
        private readonly CheckEdit _chkAgrupar = new();

        public SaldosClientesFrm()
        {
            InitializeComponent();
            // Runs after InitializeComponent because the bar code uses gridControl1 and gridView1,
            // which must already exist.
            ConstruirBarraFiltros();
            ConsultaVistasLayoutHelper.Attach(this);
        }

        /// <summary>Barra de filtros por tipo de cliente con botón Consultar.</summary>
        private void ConstruirBarraFiltros()
        {
            var panel = new PanelControl { Dock = DockStyle.Top, Height = 44 };
            // Places the combo and checkbox starting at x=8, y=10 and returns the next free x, so
            // the button sits 6 px to the right of them.
            int x = TipoClienteReporte.AgregarABarra(panel, _cboTipo, _chkAgrupar, 8, 10);
            var btn = new SimpleButton
            {
                Text = "Consultar",
                Location = new System.Drawing.Point(x + 6, 9),
                Size = new System.Drawing.Size(110, 26)
            };
            // Botón resaltado en azul.
            btn.Appearance.BackColor = System.Drawing.Color.FromArgb(41, 128, 185);
            btn.Appearance.ForeColor = System.Drawing.Color.White;
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseForeColor = true;
            btn.Click += (_, __) => CargarDatos();
            panel.Controls.Add(btn);

            // Toggling only regroups the current grid and does not query the database.
            _chkAgrupar.CheckedChanged += (_, __) =>
                TipoClienteReporte.PrepararGrid(gridView1, _chkAgrupar.Checked);

            Controls.Add(panel);
            ConsultaVistasLayoutHelper.AcomodarBarraEncimaDeLaTabla(this, panel, gridControl1);
        }

        private void SaldosClientesFrm_Load(object sender, EventArgs e)
        {
            // The combo is filled before the first query because the query's type filter reads its
            // selection.
            TipoClienteReporte.CargarCombo(_cboTipo);
            CargarDatos();
        }

        /// <summary>
        /// A single connection serves the column scan, the saldo layout detection and the main
        /// query, and it is disposed when the method ends.
        /// </summary>
        private void CargarDatos()
        {
            using SqlConnection cn = SqlConnectionFactory.OpenNew();

            // Detectar columnas existentes en la tabla real [Clientes]
            // para no depender de que existan SaldoInicial/SaldoActual/etc.
            var columnas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Names go into a case-insensitive set, so a column stored as "saldoinicial" still
            // matches "SaldoInicial".
            using (var cmd = new SqlCommand("SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[Clientes]')", cn))
            using (var rd = cmd.ExecuteReader())
            {
                while (rd.Read())
                    columnas.Add(rd.GetString(0));
            }

            string ColOrEmpty(string column, string alias)
            {
                // A missing column becomes an empty string under the same alias, so the grid
                // receives the same column names whatever the schema.
                return columnas.Contains(column)
                    ? $"ISNULL(c.[{column}], '') AS {alias}"
                    : "CAST('' AS NVARCHAR(250)) AS " + alias;
            }

            // Saldo registrado: SaldoActual si existe; si no, SaldoInicial.
            string saldoExpr = columnas.Contains("SaldoInicial")
                ? "ISNULL(c.[SaldoInicial], 0)"
                : "CAST(0 AS DECIMAL(18,2))";
            // Uses SaldoActual when that column exists, falling back per row to SaldoInicial or 0
            // when it is NULL. Without the column it reuses saldoExpr.
            string saldoActualExpr = columnas.Contains("SaldoActual")
                ? "ISNULL(c.[SaldoActual], ISNULL(c.[SaldoInicial], 0))"
                : saldoExpr;

            // Sumar saldo pendiente desde tabla Ventas si existen columnas
            bool hayVentas = TablaExiste("Ventas") && ColumnaExiste("Ventas", "SaldoPendiente") && ColumnaExiste("Ventas", "IdCliente");
            // Only takes effect when hayVentas is true, since saldoVentasExpr is otherwise the
            // constant 0.
            bool hayCancelada = ColumnaExiste("Ventas", "Cancelada");

            // Correlated subquery per customer that sums SaldoPendiente of non-cancelled sales,
            // counting negatives as 0. For example, pending 150, -20 and 30 (the last one
            // cancelled) gives 150 + 0 + 0 = 150.
            string saldoVentasExpr = hayVentas ? $@"ISNULL((
                        SELECT SUM(CASE
                            WHEN {(hayCancelada ? "ISNULL(v.Cancelada, 0) = 0" : "1=1")}
                                THEN CASE WHEN ISNULL(v.SaldoPendiente, 0) < 0 THEN 0 ELSE ISNULL(v.SaldoPendiente, 0) END
                            ELSE 0
                        END)
                        FROM Ventas v
                        WHERE v.IdCliente = c.IdCliente
                    ), 0)" : "CAST(0 AS DECIMAL(18,2))";
            // Saldo del cliente según el libro de cobranza; como respaldo,
            // Inicial + pendiente de ventas.
            var layoutSaldo = IxriZo.Cobranza.LibroClientesSql.Detectar(cn);
            // Receives the customer id column, the SaldoInicial expression only when that column
            // exists (null otherwise), and the fallback SaldoInicial plus pending sales.
            string saldoCanonicoExpr = IxriZo.Cobranza.LibroClientesSql.ExpresionSaldoDelCliente(
                layoutSaldo,
                "c.[IdCliente]",
                columnas.Contains("SaldoInicial") ? saldoExpr : null,
                $"({saldoExpr} + {saldoVentasExpr})");

            var dt = new DataTable("SaldosClientes");
            // WHERE 1=1 lets the optional Activo and type conditions be appended with AND. Rows
            // are sorted by the canonical balance, highest first.
            string sql = $@"SELECT
                                {ColOrEmpty("Clave", "ClaveCliente")},
                                {ColOrEmpty("Nombre", "Nombre")},
                                {saldoCanonicoExpr} AS SaldoActual,
                                {saldoExpr} AS SaldoInicial,
                                {saldoVentasExpr} AS SaldoPendienteVentas,
                                {saldoActualExpr} AS SaldoActualRegistrado,
                                {ColOrEmpty("RFC", "RFC")},
                                {ColOrEmpty("Telefono", "Telefono")},
                                {ColOrEmpty("Email", "Email")},
                                {ColOrEmpty("Direccion", "Direccion")}{TipoClienteReporte.SelectComa("c.TipoCliente")}
                             FROM Clientes c
                             WHERE 1=1 {(columnas.Contains("Activo") ? "AND ISNULL(c.[Activo],1)=1" : string.Empty)}{TipoClienteReporte.Where("c.TipoCliente", _cboTipo)}
                             ORDER BY {saldoCanonicoExpr} DESC";

            using SqlCommand cmdData = new SqlCommand(sql, cn);
            // Applied to the same command whose text includes the TipoClienteReporte.Where
            // fragment, before Fill executes it.
            TipoClienteReporte.AgregarParametro(cmdData, _cboTipo);
            using SqlDataAdapter da = new SqlDataAdapter(cmdData);
            da.Fill(dt);
            // Runs on the filled table before it is bound to the grid.
            TipoClienteReporte.Canonizar(dt);

            gridControl1.DataSource = dt;
            // Sizes the columns after binding. Grouping is reapplied afterwards because a new data
            // source replaces the previous rows.
            gridView1.BestFitColumns();
            IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(gridView1);
            // Agrupa el grid por tipo de cliente si está marcado.
            TipoClienteReporte.PrepararGrid(gridView1, _chkAgrupar.Checked);
        }

        private static bool TablaExiste(string tabla)
        {
            using var cn = SqlConnectionFactory.OpenNew();
            // The 'U' type restricts the match to user tables, and the schema is fixed to dbo.
            using var cmd = new SqlCommand(@"SELECT CASE WHEN OBJECT_ID(@obj, 'U') IS NULL THEN 0 ELSE 1 END", cn);
            cmd.Parameters.AddWithValue("@obj", "dbo." + tabla);
            // A null scalar is treated as 0, which means false.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        private static bool ColumnaExiste(string tabla, string columna)
        {
            using var cn = SqlConnectionFactory.OpenNew();
            // COL_LENGTH returns NULL when either the table or the column is missing, so both
            // cases yield false.
            using var cmd = new SqlCommand(@"SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END", cn);
            cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@columna", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        protected override void Dispose(bool disposing)
        {
            // components is only disposed when it has been assigned, because InitializeComponent
            // never creates it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            gridControl1 = new GridControl();
            gridView1 = new GridView();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            SuspendLayout();
            //
            // gridControl1
            //
            gridControl1.Dock = DockStyle.Fill;
            gridControl1.Location = new System.Drawing.Point(0, 0);
            gridControl1.MainView = gridView1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new System.Drawing.Size(800, 450);
            gridControl1.TabIndex = 0;
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });
            //
            // gridView1
            //
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFullFocus;
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ShowGroupPanel = true;
            gridView1.OptionsView.ShowIndicator = false;
            //
            // SaldosClientesFrm
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(800, 450);
            Controls.Add(gridControl1);
            Name = "SaldosClientesFrm";
            Text = "Saldos de Clientes";
            WindowState = FormWindowState.Maximized;
            Load += SaldosClientesFrm_Load;
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ResumeLayout(false);
        }

        #endregion
    }
}
