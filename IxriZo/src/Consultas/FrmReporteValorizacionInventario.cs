/*
 * Shows a per-warehouse inventory valuation in a grid. The constructor wires the Consultar button
 * and the form's Load event, which fills the warehouse picker, and OnShown closes the form when
 * RoleGuard.RequirePermission returns false. Consultar opens a connection, checks which cost
 * columns are present, builds the SQL with ValorizacionInventarioSql and CostoPepsSql, and fills
 * the shared _dt. It then rebinds the grid, formats whichever columns came back and calls
 * ResumirPie, which reads the same _dt to write the footer. Any exception during the query is
 * shown in an error message box.
 */
#nullable disable
using IxriZo.Security;
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Cuánto vale el inventario por almacén: costo actual, PEPS y de reposición.
    /// Una existencia con costo $0 aporta $0 y no marca error; por eso el pie
    /// cuenta cuántos renglones NO tienen costo: sin ellos el valor sale corto.
    /// </summary>
    public sealed partial class FrmReporteValorizacionInventario : XtraForm
    {
        /// <summary>
        /// Lives as long as the form and is reused by every query; ResumirPie reads it after each
        /// fill.
        /// </summary>
        private readonly DataTable _dt = new DataTable();

        public FrmReporteValorizacionInventario()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        #region UI

        private void ConfigurarUi()
        {
            btn.Click += (_, __) => Consultar();
            Load += (_, __) => ReporteFiltros.CargarAlmacenes(_cboAlmacenes);
        }

        /// <summary>
        /// The check runs on Shown, not in the constructor, so the form already exists when
        /// RoleGuard receives it as owner. Close is called only when the permission is refused.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Los costos del inventario sólo los ve quien tiene el permiso.
            if (!RoleGuard.RequirePermission(this, "FUNC_INV_COSTOS",
                "Ver cuánto vale el inventario"))
                Close();
        }

        #endregion

        #region Consulta

        private void Consultar()
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();

                // The three column checks become flags in the options, so the SQL builder receives
                // the shape of the current database.
                bool tienePromedio = ReporteFiltros.ColExiste(cn, "Existencias", "CostoPromedio");
                bool tieneUltimo   = ReporteFiltros.ColExiste(cn, "Existencias", "CostoUltimo");
                bool tieneCosto    = ReporteFiltros.ColExiste(cn, "Articulos", "Costo");

                string filtroAlmacen = ReporteFiltros.FiltroAlmacenCandado("e.IdAlmacen", _cboAlmacenes);

                // The cost expression used for PEPS is built from a second Opciones that carries
                // only the three column flags. It then serves as an argument to CostoPepsSql.Expr,
                // the same way the join alias "pe" is passed to both Join and Expr.
                string sql = ValorizacionInventarioSql.Construir(new ValorizacionInventarioSql.Opciones
                {
                    TienePromedio = tienePromedio,
                    TieneUltimo   = tieneUltimo,
                    TieneCostoArticulo = tieneCosto,
                    JoinPeps      = CostoPepsSql.Join(cn, "e.IdArticulo", "AND cc.IdAlmacen = e.IdAlmacen", "pe"),
                    CostoPeps     = CostoPepsSql.Expr(cn,
                        ValorizacionInventarioSql.ExpresionCostoActual(new ValorizacionInventarioSql.Opciones
                        {
                            TienePromedio = tienePromedio, TieneUltimo = tieneUltimo, TieneCostoArticulo = tieneCosto
                        }), "pe"),
                    SoloConExistencia = _chkConExistencia.Checked,
                    SoloDiferencias   = _chkSoloDif.Checked,
                    FiltroAlmacen     = filtroAlmacen
                });

                // Clearing first removes the previous query's rows, so repeated clicks replace the
                // results instead of piling them up.
                _dt.Clear();
                using (var cmd = new SqlCommand(sql, cn))
                    new SqlDataAdapter(cmd).Fill(_dt);

                _grid.DataSource = _dt;
                // PopulateColumns rebuilds the columns from _dt, so captions, formats and
                // summaries must be applied again after every query. Each column is looked up by
                // name and skipped when it is absent.
                _view.PopulateColumns();

                var col = _view.Columns["Almacen"];
                if (col != null) col.Caption = "Almacén";

                var q = _view.Columns["Existencia"];
                if (q != null)
                {
                    q.DisplayFormat.FormatType   = DevExpress.Utils.FormatType.Numeric;
                    q.DisplayFormat.FormatString = "n2";
                    q.Summary.Add(DevExpress.Data.SummaryItemType.Sum, "Existencia", "{0:n2}");
                }

                // Unit-cost columns get no total. Only the value columns and Diferencia are summed
                // in the grid footer.
                Money("CostoUnit",        "Costo Unit.",         false);
                Money("Valor",            "Valor",               true);
                Money("CostoPeps",        "Costo PEPS",          false);
                Money("ValorPeps",        "Valor PEPS",          true);
                Money("CostoReposicion",  "Costo reposición",    false);
                Money("ValorReposicion",  "Valor a reposición",  true);
                Money("Diferencia",       "Si se revaluara",     true);

                _view.BestFitColumns();
                ResumirPie();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al generar el reporte:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Pie: cuánto cambiaría el valor a costo de reposición, cuántos
        /// renglones no tienen costo y cuántos tienen existencia negativa.
        /// </summary>
        private void ResumirPie()
        {
            int sinCosto = 0, negativos = 0;
            decimal diferencia = 0m;
            foreach (DataRow r in _dt.Rows)
            {
                // A null cost or quantity counts as 0. For example, a row with a null CostoUnit
                // and Existencia 5 adds 1 to sinCosto and nothing to the totals.
                decimal cu = r["CostoUnit"] == DBNull.Value ? 0 : Convert.ToDecimal(r["CostoUnit"]);
                decimal q  = r["Existencia"] == DBNull.Value ? 0 : Convert.ToDecimal(r["Existencia"]);
                if (cu <= 0) sinCosto++;
                if (q < 0)   negativos++;
                if (r["Diferencia"] != DBNull.Value) diferencia += Convert.ToDecimal(r["Diferencia"]);
            }

            // A zero difference reads as "MÁS". A total Diferencia of -1500 prints its absolute
            // value followed by "MENOS", formatted as currency in the current culture.
            string s = $"{_dt.Rows.Count} renglón(es). Reponer este inventario hoy costaría "
                     + (diferencia >= 0 ? $"{diferencia:C2} MÁS." : $"{Math.Abs(diferencia):C2} MENOS.");
            if (sinCosto > 0)
                s += Environment.NewLine + $"{sinCosto} renglón(es) NO tienen costo capturado: no suman "
                   + "al total, así que el valor del almacén sale CORTO por lo que valga esa mercancía.";
            // When the no-cost warning was already added, the negative-stock note follows on the
            // same line after two spaces. Otherwise it starts a new line.
            if (negativos > 0)
                s += (sinCosto > 0 ? "  " : Environment.NewLine) + $"{negativos} con existencia NEGATIVA: restan del valor porque así está el libro, "
                   + "y eso se arregla en el conteo físico.";
            _lblPie.Text = s;
        }

        /// <summary>Columna de dinero a 2 decimales, con total opcional.</summary>
        private void Money(string field, string caption, bool sum)
        {
            var c = _view.Columns[field];
            // Fields that the query did not return are left untouched, with no error.
            if (c == null) return;
            c.Caption = caption;
            c.DisplayFormat.FormatType   = DevExpress.Utils.FormatType.Numeric;
            c.DisplayFormat.FormatString = "c2";
            if (sum) c.Summary.Add(DevExpress.Data.SummaryItemType.Sum, field, "Valor total: {0:c2}");
        }

        #endregion
    }
}
