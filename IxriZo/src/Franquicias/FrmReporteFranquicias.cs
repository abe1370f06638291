/*
 * Builds a read-only financial report of active franchisees, showing amounts shipped on
 * consignment, margin, and released versus deferred profit. Consultar runs Leer on a worker
 * thread. Leer checks that the two base tables exist, fills a DataTable from SQL and renames one
 * column. Pintar then binds that table to the grid and builds the totals line through Sum.
 * Exportar writes whatever table is currently bound to a CSV file. Sum and Exportar both read
 * grid.DataSource, so they only see data after a query has been painted.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Ventas;

namespace IxriZo.Franquicias
{
    /// <summary>
    /// Reporte financiero de las franquicias: utilidad diferida y margen por franquiciatario.
    /// </summary>
    /// <remarks>
    /// Es de SOLO LECTURA: no graba nada.
    /// </remarks>
    public sealed class FrmReporteFranquicias : XtraForm
    {
        private const string Titulo = "Reporte de franquicias";
        private const string TextoConsultar = "Consultar";
        /// <summary>
        /// Must match the SQL alias exactly; Leer renames that column to ColEmbarcado, which is the
        /// grid FieldName and the name Sum totals.
        /// </summary>
        private const string ColEmbarcadoSql = "Embarcado consig. $";
        private const string ColEmbarcado = "Embarcado en consignación $";

        /// <summary>
        /// Read and written only on the UI thread, so a second click while the first query is still
        /// awaiting returns at the guard instead of starting a parallel query.
        /// </summary>
        private bool _consultando;

        // Por franquiciatario: su embarcado, su margen, su utilidad total, la liberada y la diferida.
        private const string SQL = @"
SELECT
    f.Nombre                                              AS Franquiciatario,
    f.ModoVentaDefault                                    AS Modo,
    CASE WHEN ISNULL(f.MargenEsPorcentaje,1)=1 THEN f.Margen END AS [Margen %],
    CASE WHEN ISNULL(f.MargenEsPorcentaje,1)=0 THEN f.Margen END AS [Margen $],
    ISNULL(cons.Embarcado,0)                              AS [Embarcado consig. $],
    ISNULL(cons.UtilTotal,0)                              AS [Utilidad total $],
    ISNULL(liq.UtilLiberada,0)                            AS [Utilidad liberada $],
    ISNULL(cons.UtilTotal,0) - ISNULL(liq.UtilLiberada,0) AS [Utilidad DIFERIDA $],
    ISNULL(sc.PzasPendientes,0)                           AS [Pzas pendientes],
    ISNULL(firme.TotalFirme,0)                            AS [Venta firme $]
FROM dbo.Franquiciatarios f
LEFT JOIN (
    SELECT t.IdFranquiciatario, SUM(t.TotalTransferencia) AS Embarcado, SUM(t.UtilidadFabrica) AS UtilTotal
    FROM dbo.TraspasosFranquicia t
    WHERE t.TipoMovimiento = 'VENTA_CONSIGNACION'
    GROUP BY t.IdFranquiciatario
) cons ON cons.IdFranquiciatario = f.IdFranquiciatario
LEFT JOIN (
    SELECT tt.IdFranquiciatario, SUM(l.UtilidadLiberada) AS UtilLiberada
    FROM dbo.LiquidacionConsignacion l
    JOIN dbo.TraspasosFranquicia tt ON tt.IdTraspaso = l.IdTraspaso
    GROUP BY tt.IdFranquiciatario
) liq ON liq.IdFranquiciatario = f.IdFranquiciatario
LEFT JOIN (
    SELECT t2.IdFranquiciatario, SUM(s.Embarcada - s.Vendida - s.Devuelta) AS PzasPendientes
    FROM dbo.SaldoConsignacion s
    JOIN dbo.TraspasosFranquicia t2 ON t2.IdTraspaso = s.IdTraspaso
    GROUP BY t2.IdFranquiciatario
) sc ON sc.IdFranquiciatario = f.IdFranquiciatario
LEFT JOIN (
    SELECT t3.IdFranquiciatario, SUM(t3.TotalTransferencia) AS TotalFirme
    FROM dbo.TraspasosFranquicia t3
    WHERE t3.TipoMovimiento = 'VENTA_FIRME'
    GROUP BY t3.IdFranquiciatario
) firme ON firme.IdFranquiciatario = f.IdFranquiciatario
WHERE ISNULL(f.Activo,1) = 1
ORDER BY f.Nombre";

        private IContainer components;
        private FlowLayoutPanel flpBarra;
        private SimpleButton btnConsultar;
        private SimpleButton btnExportar;
        private SimpleButton btnCerrar;
        private GridControl grid;
        private GridView view;
        private GridColumn colFranquiciatario;
        private GridColumn colModo;
        private GridColumn colMargenPct;
        private GridColumn colMargenImporte;
        private GridColumn colEmbarcado;
        private GridColumn colUtilTotal;
        private GridColumn colUtilLiberada;
        private GridColumn colUtilDiferida;
        private GridColumn colPzasPendientes;
        private GridColumn colVentaFirme;
        private LabelControl lblResumen;

        public FrmReporteFranquicias()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            foreach (GridColumn c in new[] { colMargenImporte, colEmbarcado, colUtilTotal, colUtilLiberada, colUtilDiferida, colVentaFirme })
            { c.DisplayFormat.FormatType = FormatType.Numeric; c.DisplayFormat.FormatString = "$#,##0.00"; }
            colMargenPct.DisplayFormat.FormatType = FormatType.Numeric;
            // The quoted ' %' is a literal, so there is no scaling by 100: a stored margin of 12.5
            // shows as "12.50 %".
            colMargenPct.DisplayFormat.FormatString = "#,##0.00' %'";
            colPzasPendientes.DisplayFormat.FormatType = FormatType.Numeric;
            // Up to three optional decimals: 4 shows as "4" and 2.5 shows as "2.5".
            colPzasPendientes.DisplayFormat.FormatString = "#,##0.###";

            TemaTouch.AccionPrincipal(btnConsultar);
        }

        private void btnConsultar_Click(object sender, EventArgs e) => Consultar();
        private void btnExportar_Click(object sender, EventArgs e) => Exportar();

        // ================================================================ CONSULTA

        private async void Consultar()
        {
            if (_consultando) return;
            _consultando = true;
            btnConsultar.Enabled = false;
            btnConsultar.Text = "Consultando…";
            lblResumen.Text = "Consultando…";
            UseWaitCursor = true;
            try
            {
                // The query runs off the UI thread; the await resumes on the UI thread, so the
                // controls below can be touched directly.
                var dt = await System.Threading.Tasks.Task.Run(() => Leer());

                // The user may close the form while the query runs; setting properties on disposed
                // controls would throw.
                if (IsDisposed) return;

                // Null means the module's tables are missing, which differs from an empty table,
                // meaning no active franchisees.
                if (dt == null)
                {
                    grid.DataSource = null;
                    lblResumen.Text = "Esta base todavía no tiene las tablas del módulo de franquicias: no hay nada que reportar.";
                    return;
                }

                Pintar(dt);
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                grid.DataSource = null;
                var folio = Diagnostico.ErroresUi.Mostrar(this, "FrmReporteFranquicias.Consultar",
                    "No se pudo consultar el reporte de franquicias.", ex);
                // Shows the value returned by Mostrar so the user can refer to this specific
                // failure.
                lblResumen.Text = "No se pudo consultar (folio " + folio + "). Vuelva a presionar Consultar.";
            }
            finally
            {
                // Cleared even when the form is gone; the controls are restored only while they
                // still exist.
                _consultando = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnConsultar.Text = TextoConsultar;
                    btnConsultar.Enabled = true;
                }
            }
        }

        /// <summary>Lee el reporte en segundo plano en una conexión propia.</summary>
        private static DataTable Leer()
        {
            // A separate connection, opened for this worker-thread call and disposed when Leer
            // returns.
            using (var cn = Helpers.SqlConnectionFactory.OpenNew())
            {
                // Returns 0 if either dbo.TraspasosFranquicia or dbo.Franquiciatarios is missing;
                // the ?? 0 below turns a null scalar into the "missing" case.
                using (var cmdVer = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID('dbo.TraspasosFranquicia','U') IS NULL OR OBJECT_ID('dbo.Franquiciatarios','U') IS NULL THEN 0 ELSE 1 END",
                    cn))
                {
                    var haySql = Convert.ToInt32(cmdVer.ExecuteScalar() ?? 0) == 1;
                    if (!haySql) return null;
                }

                var dt = new DataTable();
                using (var ada = new SqlDataAdapter(SQL, cn)) ada.Fill(dt);

                // Contains guards the rename, so a missing column leaves the table unchanged
                // instead of throwing.
                if (dt.Columns.Contains(ColEmbarcadoSql))
                    dt.Columns[ColEmbarcadoSql].ColumnName = ColEmbarcado;

                return dt;
            }
        }

        private void Pintar(DataTable dt)
        {
            // Bound even when empty, so a previous result is cleared from the grid.
            grid.DataSource = dt;

            if (dt.Rows.Count == 0)
            { lblResumen.Text = "No hay franquiciatarios activos que reportar."; return; }

            // For example, two rows with deferred profit 1500 and 250.5 give "UTILIDAD DIFERIDA:
            // $1,750.50".
            lblResumen.Text =
                "Franquiciatarios: " + dt.Rows.Count +
                "    |    Embarcado en consignación: " + Pesos(Sum(ColEmbarcado)) +
                "    |    Utilidad total: " + Pesos(Sum("Utilidad total $")) +
                "    |    Liberada: " + Pesos(Sum("Utilidad liberada $")) +
                "    |    UTILIDAD DIFERIDA: " + Pesos(Sum("Utilidad DIFERIDA $")) +
                "    |    Venta firme: " + Pesos(Sum("Venta firme $"));
        }

        /// <summary>
        /// Group and decimal symbols come from the current culture, so 1234.5 becomes "$1,234.50"
        /// under a culture that uses comma grouping.
        /// </summary>
        private static string Pesos(decimal v) => v.ToString("$#,##0.00");

        // ================================================================ EXPORTAR

        private void Exportar()
        {
            // Null after a failed query, after the missing-tables case, or before any query has
            // run.
            DataTable dt = grid.DataSource as DataTable;
            if (dt == null || dt.Rows.Count == 0)
            { XtraMessageBox.Show(this, "No hay datos para exportar: presione Consultar primero.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            using (var dlg = new SaveFileDialog
            {
                Filter = "CSV (*.csv)|*.csv",
                FileName = "Franquicias_UtilidadDiferida_" + Configuracion.HorarioSistema.Ahora().ToString("yyyyMMdd") + ".csv"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var sb = new StringBuilder();
                    // Every header and value is quoted, and embedded quotes are doubled, so a"b is
                    // written as "a""b". Commas from culture-formatted numbers therefore stay
                    // inside a single field.
                    for (int i = 0; i < dt.Columns.Count; i++)
                        sb.Append(i > 0 ? "," : "").Append('"').Append(dt.Columns[i].ColumnName.Replace("\"", "\"\"")).Append('"');
                    sb.AppendLine();
                    foreach (DataRow r in dt.Rows)
                    {
                        for (int i = 0; i < dt.Columns.Count; i++)
                        {
                            // DBNull, such as the margin column that does not apply to a row, is
                            // exported as an empty field.
                            string s = r[i] == DBNull.Value ? "" : r[i]?.ToString() ?? "";
                            sb.Append(i > 0 ? "," : "").Append('"').Append(s.Replace("\"", "\"\"")).Append('"');
                        }
                        sb.AppendLine();
                    }
                    // Encoding.UTF8 makes WriteAllText write a byte-order mark, which helps
                    // spreadsheet programs detect accented column names.
                    File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                    XtraMessageBox.Show(this, "Archivo generado:\n" + dlg.FileName, "Exportación", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // The chosen path is passed along so the error report shows which file could
                    // not be written.
                    Diagnostico.ErroresUi.Mostrar(this, "FrmReporteFranquicias.Exportar", "No se pudo generar el archivo CSV del reporte.", ex, dlg.FileName);
                }
            }
        }

        /// <summary>
        /// Totals one column of the bound table. It assumes grid.DataSource is a DataTable, which
        /// holds because only Pintar calls it, right after binding. A missing column returns 0 and
        /// DBNull cells are skipped, so values 100, null and 50 total 150.
        /// </summary>
        private decimal Sum(string col)
        {
            decimal t = 0;
            if (!((DataTable)grid.DataSource).Columns.Contains(col)) return t;
            foreach (DataRow r in ((DataTable)grid.DataSource).Rows)
                if (r[col] != DBNull.Value) t += Convert.ToDecimal(r[col]);
            return t;
        }

        // ================================================================ DISEÑO

        protected override void Dispose(bool disposing)
        {
            // components is never assigned in InitializeComponent, so it stays null and this
            // branch is skipped; child controls are released through base.Dispose.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each column's FieldName must equal a DataTable column name, whether an SQL alias or the
        /// renamed ColEmbarcado, or the column shows empty. btnCerrar sets DialogResult.Cancel and
        /// is also the form's CancelButton, so clicking it or pressing Escape closes a modal
        /// instance. Controls are added with the grid first and the docked bar and label last, so
        /// the fill-docked grid takes only the space they leave free.
        /// </summary>
        private void InitializeComponent()
        {
            flpBarra = new FlowLayoutPanel();
            btnConsultar = new SimpleButton();
            btnExportar = new SimpleButton();
            btnCerrar = new SimpleButton();
            grid = new GridControl();
            view = new GridView();
            colFranquiciatario = new GridColumn();
            colModo = new GridColumn();
            colMargenPct = new GridColumn();
            colMargenImporte = new GridColumn();
            colEmbarcado = new GridColumn();
            colUtilTotal = new GridColumn();
            colUtilLiberada = new GridColumn();
            colUtilDiferida = new GridColumn();
            colPzasPendientes = new GridColumn();
            colVentaFirme = new GridColumn();
            lblResumen = new LabelControl();
            flpBarra.SuspendLayout();
            ((ISupportInitialize)grid).BeginInit();
            ((ISupportInitialize)view).BeginInit();
            SuspendLayout();

            // flpBarra
            flpBarra.AutoSize = true;
            flpBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpBarra.Controls.Add(btnConsultar);
            flpBarra.Controls.Add(btnExportar);
            flpBarra.Controls.Add(btnCerrar);
            flpBarra.Dock = DockStyle.Top;
            flpBarra.Name = "flpBarra";
            flpBarra.Padding = new Padding(6, 6, 6, 2);
            flpBarra.TabIndex = 0;

            // btnConsultar
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new Size(120, 30);
            btnConsultar.TabIndex = 0;
            btnConsultar.Text = TextoConsultar;
            btnConsultar.Click += btnConsultar_Click;

            // btnExportar
            btnExportar.Name = "btnExportar";
            btnExportar.Size = new Size(130, 30);
            btnExportar.TabIndex = 1;
            btnExportar.Text = "Exportar CSV";
            btnExportar.Click += btnExportar_Click;

            // btnCerrar
            btnCerrar.DialogResult = DialogResult.Cancel;
            btnCerrar.Margin = new Padding(18, 3, 3, 3);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(100, 30);
            btnCerrar.TabIndex = 2;
            btnCerrar.Text = "Cerrar";

            // grid
            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 1;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });

            // view
            view.Columns.AddRange(new[] { colFranquiciatario, colModo, colMargenPct, colMargenImporte, colEmbarcado, colUtilTotal, colUtilLiberada, colUtilDiferida, colPzasPendientes, colVentaFirme });
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowGroupPanel = false;

            // columnas
            colFranquiciatario.Caption = "Franquiciatario";
            colFranquiciatario.FieldName = "Franquiciatario";
            colFranquiciatario.Name = "colFranquiciatario";
            colFranquiciatario.Visible = true;
            colFranquiciatario.VisibleIndex = 0;
            colFranquiciatario.Width = 200;

            colModo.Caption = "Modo";
            colModo.FieldName = "Modo";
            colModo.Name = "colModo";
            colModo.Visible = true;
            colModo.VisibleIndex = 1;
            colModo.Width = 100;

            colMargenPct.Caption = "Margen %";
            colMargenPct.FieldName = "Margen %";
            colMargenPct.Name = "colMargenPct";
            colMargenPct.Visible = true;
            colMargenPct.VisibleIndex = 2;
            colMargenPct.Width = 80;

            colMargenImporte.Caption = "Margen $";
            colMargenImporte.FieldName = "Margen $";
            colMargenImporte.Name = "colMargenImporte";
            colMargenImporte.Visible = true;
            colMargenImporte.VisibleIndex = 3;
            colMargenImporte.Width = 90;

            colEmbarcado.Caption = "Embarcado en consignación";
            colEmbarcado.FieldName = ColEmbarcado;
            colEmbarcado.Name = "colEmbarcado";
            colEmbarcado.Visible = true;
            colEmbarcado.VisibleIndex = 4;
            colEmbarcado.Width = 130;

            colUtilTotal.Caption = "Utilidad total";
            colUtilTotal.FieldName = "Utilidad total $";
            colUtilTotal.Name = "colUtilTotal";
            colUtilTotal.Visible = true;
            colUtilTotal.VisibleIndex = 5;
            colUtilTotal.Width = 110;

            colUtilLiberada.Caption = "Utilidad liberada";
            colUtilLiberada.FieldName = "Utilidad liberada $";
            colUtilLiberada.Name = "colUtilLiberada";
            colUtilLiberada.Visible = true;
            colUtilLiberada.VisibleIndex = 6;
            colUtilLiberada.Width = 110;

            colUtilDiferida.AppearanceCell.FontStyleDelta = FontStyle.Bold;
            colUtilDiferida.AppearanceCell.Options.UseFont = true;
            colUtilDiferida.Caption = "Utilidad diferida";
            colUtilDiferida.FieldName = "Utilidad DIFERIDA $";
            colUtilDiferida.Name = "colUtilDiferida";
            colUtilDiferida.Visible = true;
            colUtilDiferida.VisibleIndex = 7;
            colUtilDiferida.Width = 120;

            colPzasPendientes.Caption = "Piezas pendientes";
            colPzasPendientes.FieldName = "Pzas pendientes";
            colPzasPendientes.Name = "colPzasPendientes";
            colPzasPendientes.Visible = true;
            colPzasPendientes.VisibleIndex = 8;
            colPzasPendientes.Width = 100;

            colVentaFirme.Caption = "Venta en firme";
            colVentaFirme.FieldName = "Venta firme $";
            colVentaFirme.Name = "colVentaFirme";
            colVentaFirme.Visible = true;
            colVentaFirme.VisibleIndex = 9;
            colVentaFirme.Width = 110;

            // lblResumen
            lblResumen.Appearance.FontStyleDelta = FontStyle.Bold;
            lblResumen.Appearance.Options.UseFont = true;
            lblResumen.Appearance.Options.UseTextOptions = true;
            lblResumen.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblResumen.Dock = DockStyle.Bottom;
            lblResumen.Name = "lblResumen";
            lblResumen.Padding = new Padding(8, 6, 8, 8);
            lblResumen.TabIndex = 2;
            lblResumen.Text = "Presione Consultar para ver la utilidad diferida y el margen de cada franquiciatario.";

            // FrmReporteFranquicias
            CancelButton = btnCerrar;
            ClientSize = new Size(960, 520);
            Controls.Add(grid);
            Controls.Add(lblResumen);
            Controls.Add(flpBarra);
            Name = "FrmReporteFranquicias";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Franquicias — Utilidad diferida y margen por franquiciatario";
            flpBarra.ResumeLayout(false);
            flpBarra.PerformLayout();
            ((ISupportInitialize)grid).EndInit();
            ((ISupportInitialize)view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
