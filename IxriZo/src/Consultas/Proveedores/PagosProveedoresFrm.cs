/*
 * Shows what is owed to each supplier in a read-only grid, and lets the user open the payments
 * form for the focused supplier. Loading first asks AntiguedadProveedores for an aging table built
 * with a CxP lock and today's date. If that gives no table, the grid is either left empty with a
 * notice (restricted lock) or filled by a SQL query assembled from whichever Proveedores and
 * Compras columns the database actually has. After the payments dialog closes, the data is
 * reloaded.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using Microsoft.Data.SqlClient;
using IxriZo.CuentasPorPagar;
using IxriZo.Helpers;
using IxriZo.Proveedores;
using IxriZo.Reportes;

namespace IxriZo.Consultas.Proveedores
{
    public partial class PagosProveedoresFrm : XtraForm
    {
        /// <summary>
        /// InitializeComponent must run first, because ConfigurarUi attaches handlers to the grid
        /// view and buttons it creates.
        /// </summary>
        public PagosProveedoresFrm()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Double-clicking a row and pressing the button both go through
            // AbrirPagosSeleccionado, so both behave the same way.
            _view.DoubleClick += (_, __) => AbrirPagosSeleccionado();
            _view.DobleClicPropio();
            _btnPagos.Click += (_, __) => AbrirPagosSeleccionado();
            _btnCerrar.Click += (_, __) => Close();
            
            this.Attach(); // Vistas guardadas
            
            // Data is read on Load rather than in the constructor, so the database queries run
            // when the form is shown.
            Load += (_, __) => CargarDatos();
        }

        private void CargarDatos()
        {
            CandadoCxP candado = CandadoCxP.Armar();

            using (SqlConnection cn = SqlConnectionFactory.OpenNew())
            {
                DataTable grid = AntiguedadProveedores.Leer(
                    cn, IxriZo.Configuracion.HorarioSistema.Ahora().Date, candado);

                // The fallback query further down has no lock filter and would show every
                // supplier's full balance, so a restricted user stops here with an empty grid.
                if (grid == null && candado.Restringido)
                {
                    _grid.DataSource = null;
                    XtraMessageBox.Show(
                        "Esta base no tiene el libro de movimientos de proveedores, así que no "
                        + "hay cómo saber qué parte de lo que se les debe es de sus tiendas. "
                        + "Para no enseñarle lo de toda la cadena, no se le enseña nada. La "
                        + "matriz puede consultarlo completo.",
                        "Pagos a proveedores", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (grid != null)
                {
                    // PopulateColumns rebuilds the columns from the aging table before they are
                    // hidden, reordered or renamed.
                    _grid.DataSource = grid;
                    _view.PopulateColumns();
                    if (_view.Columns["IdProveedor"] != null) _view.Columns["IdProveedor"].Visible = false;
                    GridColumn clave = _view.Columns["Clave"];
                    if (clave != null) clave.VisibleIndex = 0;
                    GridColumn mas90 = _view.Columns["Mas de 90"];
                    if (mas90 != null) mas90.Caption = "> 90";
                    ConfigurarResumenMonetario();
                    _view.BestFitColumns();
                    GridViewHelper.AplicarTodasMejoras(_view);
                    return;
                }
            }

            // Schema probing runs after the first connection is closed, and each check opens its
            // own connection. Each name falls back to a lowercase or legacy spelling when the
            // preferred column is absent.
            string pkProveedor = ColumnaExiste("Proveedores", "IdProveedor") ? "IdProveedor" : "id";
            string colNombre = ColumnaExiste("Proveedores", "Nombre") ? "Nombre" : "nombre";
            string claveSql = ColumnaExiste("Proveedores", "Clave")
                ? "ISNULL(p.Clave, '')"
                : "CAST('' AS NVARCHAR(100))";
            // Three-step fallback: SaldoInicial, then saldo_inicial, then a constant decimal zero.
            string saldoInicialSql = ColumnaExiste("Proveedores", "SaldoInicial")
                ? "ISNULL(p.SaldoInicial, 0)"
                : ColumnaExiste("Proveedores", "saldo_inicial")
                    ? "ISNULL(p.saldo_inicial, 0)"
                    : "CAST(0 AS DECIMAL(18,2))";
            // Negative pending balances are clamped to zero before summing per supplier. For
            // example, invoices of 100, -20 and 50 give 150, not 130. The value is 0 when Compras
            // or either column is missing.
            string saldoFacturasSql = TablaExiste("Compras")
                && ColumnaExiste("Compras", "SaldoPendiente")
                && ColumnaExiste("Compras", "IdProveedor")
                    ? @"ISNULL((
                        SELECT SUM(CASE WHEN ISNULL(c.SaldoPendiente, 0) < 0 THEN 0 ELSE ISNULL(c.SaldoPendiente, 0) END)
                        FROM Compras c
                        WHERE c.IdProveedor = p.[" + pkProveedor + @"]
                    ), 0)"
                    : "CAST(0 AS DECIMAL(18,2))";

            // Saldo Actual repeats both expressions because a select-list alias cannot be used
            // elsewhere in the same list, while ORDER BY can use the alias. A NULL Activo counts
            // as active.
            string sql = $@"
                SELECT
                    p.[{pkProveedor}] AS IdProveedor,
                    {claveSql} AS Clave,
                    ISNULL(p.[{colNombre}], '') AS Nombre,
                    {saldoInicialSql} AS [Saldo Inicial],
                    {saldoFacturasSql} AS [Saldo Pendiente Compras],
                    ({saldoInicialSql} + {saldoFacturasSql}) AS [Saldo Actual]
                FROM Proveedores p
                WHERE {(ColumnaExiste("Proveedores", "Activo") ? "ISNULL(p.Activo, 1) = 1" : "1=1")}
                ORDER BY [Saldo Actual] DESC, Nombre";

            using (SqlConnection cn = SqlConnectionFactory.OpenNew())
            using (SqlCommand cmd = new SqlCommand(sql, cn))
            {
                var dt = ConsultaSqlDiag.Llenar(cmd, "PagosProveedoresFrm");

                _grid.DataSource = dt;
                if (_view.Columns["IdProveedor"] != null) _view.Columns["IdProveedor"].Visible = false;
                ConfigurarResumenMonetario();
                _view.BestFitColumns();
                GridViewHelper.AplicarTodasMejoras(_view);
            }
        }

        /// <summary>
        /// The list covers the columns of both the aging table and the fallback query. Names absent
        /// from the current grid are skipped, and each present one gets two-decimal display and a
        /// Sum summary.
        /// </summary>
        private void ConfigurarResumenMonetario()
        {
            foreach (string nombreColumna in new[] {
                "Saldo Inicial", "Saldo Pendiente Compras", "Saldo Actual",
                "Saldo", "Al corriente", "1-30", "31-60", "61-90", "Mas de 90", "A favor"
            })
            {
                GridColumn col = _view.Columns[nombreColumna];
                if (col == null) continue;

                col.DisplayFormat.FormatType = FormatType.Numeric;
                col.DisplayFormat.FormatString = "N2";
                col.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.Sum;
                col.SummaryItem.DisplayFormat = "{0:N2}";
            }
        }

        private void AbrirPagosSeleccionado()
        {
            // idProveedor stays 0 when no row is focused, the cell is DBNull, or the value does
            // not parse as an int, and 0 is what the payments form then receives.
            int idProveedor = 0;
            object valor = _view.GetFocusedRowCellValue("IdProveedor");
            if (valor != null && valor != DBNull.Value)
                int.TryParse(valor.ToString(), out idProveedor);

            using (FrmPagosProveedor frm = new FrmPagosProveedor(idProveedor))
            {
                frm.ShowDialog(this);
                // Reloads after the dialog closes so that payments recorded there show in the
                // balances.
                CargarDatos();
            }
        }

        private static bool TablaExiste(string tabla)
        {
            using (SqlConnection cn = SqlConnectionFactory.OpenNew())
            using (SqlCommand cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@obj) IS NULL THEN 0 ELSE 1 END", cn))
            {
                // OBJECT_ID with a dbo. prefix gives NULL for a missing table. A null scalar is
                // coalesced to 0, which reads as false.
                cmd.Parameters.AddWithValue("@obj", "dbo." + tabla);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
        }

        private static bool ColumnaExiste(string tabla, string columna)
        {
            using (SqlConnection cn = SqlConnectionFactory.OpenNew())
            using (SqlCommand cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END", cn))
            {
                cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@columna", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
        }
    }
}
