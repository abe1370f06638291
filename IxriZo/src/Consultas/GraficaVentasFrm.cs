/*
 * Shows daily sales totals and sale counts for a date range as a chart, optionally limited to
 * checked stores and registers. On load the form builds `_schema`, a map of sales table and column
 * names, and fills the store and register pickers. Consultar turns that map and the filters into a
 * grouped SQL query and fills a DataTable. DibujarGrafica binds the table to two series: totals on
 * the primary Y axis and counts on a secondary one. The type combo changes the totals series in
 * place, and Exportar, disabled until the first chart is drawn, saves the chart in the format its
 * file extension names.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DevExpress.XtraCharts;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using Microsoft.Data.SqlClient;
using IxriZo;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Consultas.Estadisticas;
using IxriZo.Helpers;

namespace IxriZo.Consultas
{
    public class GraficaVentasFrm : XtraForm
    {
        /// <summary>
        /// Table and column names used to build the query. This stays null if the build in
        /// CargarFiltros throws, and EjecutarConsulta then builds it on its next run.
        /// </summary>
        private EstadisticasSchemaHelper.SchemaMap _schema;

        private System.ComponentModel.IContainer components;
        private PanelControl panelFiltros;
        private LabelControl lblDesde;
        private DateEdit dateDesde;
        private LabelControl lblHasta;
        private DateEdit dateHasta;
        private LabelControl lblTienda;
        private CheckedComboBoxEdit lkpTienda;
        private LabelControl lblCaja;
        private CheckedComboBoxEdit chkCajas;
        private LabelControl lblTipoGrafica;
        private ComboBoxEdit cmbTipoGrafica;
        private SimpleButton btnConsultar;
        private SimpleButton btnExportar;
        private SimpleButton btnCerrar;
        private ChartControl chartControl1;

        public GraficaVentasFrm()
        {
            InitializeComponent();

            // Valores iniciales del filtro
            var hoy = HorarioSistema.Ahora();
            // The default range runs from the first day of the current month through today, so on
            // the 14th it covers days 1 to 14.
            this.dateDesde.DateTime = new DateTime(hoy.Year, hoy.Month, 1);
            this.dateHasta.DateTime = hoy.Date;

            // Tipos de gráfica disponibles
            this.cmbTipoGrafica.Properties.Items.AddRange(new object[] { "Barras", "Línea", "Área" });
            // The item order must match the switch in ObtenerTipoVista, where index 0 falls to
            // Bar.
            this.cmbTipoGrafica.SelectedIndex = 0;

            // Recargar cajas al cambiar tienda
            this.lkpTienda.EditValueChanged += (_, __) =>
                ReporteFiltros.CargarCajas(chkCajas,
                    ReporteFiltros.Seleccionados(lkpTienda));

            // Filters load when the form's Load event fires, after InitializeComponent has created
            // every control.
            this.Load += (_, __) => CargarFiltros();
        }

        // ── Carga inicial ─────────────────────────────────────────────────────
        private void CargarFiltros()
        {
            // A failed schema build is only logged, so the store and register pickers still load
            // and the query can retry the build.
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("CargarFiltros", "C:\\ixrizo-inst\\IxriZo\\Consultas\\GraficaVentasFrm.cs");
                _schema = EstadisticasSchemaHelper.Build(cn);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[GraficaVentasFrm] " + ex.Message);
            }
            ReporteFiltros.CargarTiendas(lkpTienda);
            // Registers start from an empty store list, and the store EditValueChanged handler
            // reloads them from the checked stores.
            ReporteFiltros.CargarCajas(chkCajas, Array.Empty<int>());
        }

        // ── Consultar ─────────────────────────────────────────────────────────
        private void btnConsultar_Click(object sender, EventArgs e) => EjecutarConsulta();

        /// <summary>
        /// Opens a connection, makes sure the schema exists, checks the dates, builds and runs the
        /// query, then draws the result. Connection and query errors go to message boxes.
        /// </summary>
        private void EjecutarConsulta()
        {
            SqlConnection cn = null;

            // Inicializar esquema en caso de que CargarFiltros no lo haya hecho
            try
            {
                cn = SqlConnectionFactory.OpenNew("EjecutarConsulta", "C:\\ixrizo-inst\\IxriZo\\Consultas\\GraficaVentasFrm.cs");
                if (_schema == null)
                    _schema = EstadisticasSchemaHelper.Build(cn);
            }
            catch (Exception ex)
            {
                // The using declaration below has not been reached yet. If the open succeeded but
                // the schema build threw, the connection has to be disposed here by hand.
                cn?.Dispose();
                XtraMessageBox.Show("Error de conexión: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // From this point cnUso owns the connection and disposes it when the method exits,
            // including the early return after the date check.
            using var cnUso = cn;

            // Dropping the time of day makes the range compare whole calendar days.
            DateTime desde = dateDesde.DateTime.Date;
            DateTime hasta = dateHasta.DateTime.Date;

            if (desde > hasta)
            {
                XtraMessageBox.Show("La fecha Desde no puede ser mayor que Hasta.",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                var S = _schema;
                // The store fragment gets the qualified store column, or null when the schema has
                // no store column. The fragments are joined straight after the cancel condition
                // with no separator, so a non-empty one must bring its own connector.
                string cand = ReporteFiltros.CandadoFranquicia(
                                  !string.IsNullOrEmpty(S.VentasTiendaIdCol) ? $"v.[{S.VentasTiendaIdCol}]" : null,
                                  lkpTienda);
                // When no register column is mapped, the register filter is left out entirely.
                string cajaF = !string.IsNullOrEmpty(S.VentasCajaIdCol)
                                  ? ReporteFiltros.InClause($"v.[{S.VentasCajaIdCol}]",
                                        ReporteFiltros.Seleccionados(chkCajas))
                                  : "";

                // The upper bound is exclusive one day past Hasta: with Hasta on the 14th the test
                // is below the 15th, so a sale at 23:59 on the 14th counts. Rows are grouped per
                // calendar day and ordered by day, so a day with no sales gives no row.
                string sql = $@"
SELECT CAST(v.[{S.VentasFechaCol}] AS DATE)  AS Dia,
       SUM(v.[{S.VentasTotalCol}])             AS Total,
       COUNT(v.[{S.VentasIdCol}])              AS Ventas
FROM  [{S.VentasTable}] v
WHERE  v.[{S.VentasFechaCol}] >= @Desde
  AND  v.[{S.VentasFechaCol}] <  DATEADD(day,1,@Hasta)
  AND  {S.VentasNoCancelCondition}{cand}{cajaF}
GROUP BY CAST(v.[{S.VentasFechaCol}] AS DATE)
ORDER BY 1";

                using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@Desde", desde);
                cmd.Parameters.AddWithValue("@Hasta", hasta);

                var dt = new DataTable();
                // The table returned by Llenar replaces the empty one created just above.
                dt = ConsultaSqlDiag.Llenar(cmd, "GraficaVentasFrm");

                DibujarGrafica(dt);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al cargar datos:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ── Graficar ──────────────────────────────────────────────────────────
        private void DibujarGrafica(DataTable dt)
        {
            // Clearing series and titles makes each query replace the chart instead of adding to
            // it.
            chartControl1.Series.Clear();
            chartControl1.Titles.Clear();

            chartControl1.Titles.Add(new ChartTitle
            {
                Text = "Ventas diarias",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Alignment = StringAlignment.Center
            });

            // Serie principal (tipo seleccionado)
            var sTotal = new Series("Total vendido", ObtenerTipoVista())
            {
                DataSource             = dt,
                ArgumentDataMember     = "Dia",
                ArgumentScaleType      = ScaleType.DateTime
            };
            // The totals series takes its view type from the combo and reads the Total column.
            sTotal.ValueDataMembers.AddRange(new[] { "Total" });
            sTotal.LabelsVisibility = DevExpress.Utils.DefaultBoolean.False;

            // Serie secundaria: número de ventas (eje Y derecho)
            var sCount = new Series("Nº ventas", ViewType.Line)
            {
                DataSource         = dt,
                ArgumentDataMember = "Dia",
                ArgumentScaleType  = ScaleType.DateTime
            };
            sCount.ValueDataMembers.AddRange(new[] { "Ventas" });
            sCount.LabelsVisibility = DevExpress.Utils.DefaultBoolean.False;

            // The axis name must match the secondary axis created below as SecondaryAxisY1. This
            // puts the counts on their own scale next to the currency totals.
            if (sCount.View is LineSeriesView lsv)
                lsv.AxisYName = "SecondaryAxisY1";

            chartControl1.Series.Add(sTotal);
            chartControl1.Series.Add(sCount);

            // Diagrama
            if (chartControl1.Diagram is XYDiagram xy)
            {
                // A one-day unit and grid put one argument per day, and the -45 degree labels keep
                // dense date ranges readable.
                xy.AxisX.DateTimeScaleOptions.MeasureUnit   = DateTimeMeasureUnit.Day;
                xy.AxisX.DateTimeScaleOptions.GridAlignment = DateTimeGridAlignment.Day;
                xy.AxisX.Label.Angle = -45;

                // Only the primary axis is formatted as currency, since counts sit on the
                // secondary axis.
                xy.AxisY.Label.NumericOptions.Format = NumericFormat.Currency;

                // Clearing first stops repeated queries from piling up secondary axes.
                xy.SecondaryAxesY.Clear();
                var axSec = new SecondaryAxisY("SecondaryAxisY1") { Visible = true };
                xy.SecondaryAxesY.Add(axSec);
            }

            // Export stays enabled once any chart has been drawn.
            btnExportar.Enabled = true;
        }

        /// <summary>
        /// Any index other than 1 or 2, including -1 when nothing is selected, falls back to Bar.
        /// </summary>
        private ViewType ObtenerTipoVista() => cmbTipoGrafica.SelectedIndex switch
        {
            1 => ViewType.Line,
            2 => ViewType.Area,
            _ => ViewType.Bar
        };

        private void cmbTipoGrafica_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Setting SelectedIndex in the constructor raises this event before any series exists,
            // and this guard returns early in that case. Only Series[0], the totals, follows the
            // combo; the counts stay a line.
            if (chartControl1.Series.Count == 0) return;
            try { chartControl1.Series[0].ChangeView(ObtenerTipoVista()); }
            catch (Exception ex) { AppLogger.Debug("[GraficaVentasFrm] " + ex.Message); }
        }

        // ── Exportar ──────────────────────────────────────────────────────────
        private void btnExportar_Click(object sender, EventArgs e)
        {
            // The default name carries a timestamp in the form yyyyMMdd_HHmmss.
            using var sfd = new SaveFileDialog
            {
                Filter     = "Imagen PNG (*.png)|*.png|Excel (*.xlsx)|*.xlsx|PDF (*.pdf)|*.pdf",
                DefaultExt = ".png",
                FileName   = $"GraficaVentas_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}"
            };
            if (sfd.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                // The format is chosen from the lower-cased extension, so a name ending in .PNG
                // still matches.
                switch (Path.GetExtension(sfd.FileName).ToLowerInvariant())
                {
                    case ".png":
                        chartControl1.ExportToImage(sfd.FileName,
                            System.Drawing.Imaging.ImageFormat.Png);
                        break;
                    case ".xlsx":
                        chartControl1.ExportToXlsx(sfd.FileName);
                        break;
                    case ".pdf":
                        chartControl1.ExportToPdf(sfd.FileName);
                        break;
                }
                XtraMessageBox.Show("Gráfica exportada:\n" + sfd.FileName,
                    "Exportación completada", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al exportar: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only on explicit disposal, then lets the base form
            // release its own resources.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out the controls: the filter panel docks at the top and the chart fills
        /// the rest. The BeginInit/EndInit pairs wrap the property setup, and the combo's change
        /// handler is attached here, before the constructor selects index 0.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelFiltros = new PanelControl();
            this.lblDesde = new LabelControl();
            this.dateDesde = new DateEdit();
            this.lblHasta = new LabelControl();
            this.dateHasta = new DateEdit();
            this.lblTienda = new LabelControl();
            this.lkpTienda = new CheckedComboBoxEdit();
            this.lblCaja = new LabelControl();
            this.chkCajas = new CheckedComboBoxEdit();
            this.lblTipoGrafica = new LabelControl();
            this.cmbTipoGrafica = new ComboBoxEdit();
            this.btnConsultar = new SimpleButton();
            this.btnExportar = new SimpleButton();
            this.btnCerrar = new SimpleButton();
            this.chartControl1 = new ChartControl();
            ((System.ComponentModel.ISupportInitialize)(this.panelFiltros)).BeginInit();
            this.panelFiltros.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dateDesde.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateDesde.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateHasta.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateHasta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpTienda.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkCajas.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbTipoGrafica.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chartControl1)).BeginInit();
            this.SuspendLayout();
            //
            // panelFiltros
            //
            this.panelFiltros.Controls.Add(this.btnCerrar);
            this.panelFiltros.Controls.Add(this.btnExportar);
            this.panelFiltros.Controls.Add(this.btnConsultar);
            this.panelFiltros.Controls.Add(this.cmbTipoGrafica);
            this.panelFiltros.Controls.Add(this.lblTipoGrafica);
            this.panelFiltros.Controls.Add(this.chkCajas);
            this.panelFiltros.Controls.Add(this.lblCaja);
            this.panelFiltros.Controls.Add(this.lkpTienda);
            this.panelFiltros.Controls.Add(this.lblTienda);
            this.panelFiltros.Controls.Add(this.dateHasta);
            this.panelFiltros.Controls.Add(this.lblHasta);
            this.panelFiltros.Controls.Add(this.dateDesde);
            this.panelFiltros.Controls.Add(this.lblDesde);
            this.panelFiltros.Dock = DockStyle.Top;
            this.panelFiltros.Location = new Point(0, 0);
            this.panelFiltros.Name = "panelFiltros";
            this.panelFiltros.Size = new Size(1000, 84);
            this.panelFiltros.TabIndex = 0;
            //
            // lblDesde
            //
            this.lblDesde.Location = new Point(10, 17);
            this.lblDesde.Name = "lblDesde";
            this.lblDesde.TabIndex = 0;
            this.lblDesde.Text = "Desde:";
            //
            // dateDesde
            //
            this.dateDesde.EditValue = null;
            this.dateDesde.Location = new Point(57, 13);
            this.dateDesde.Name = "dateDesde";
            this.dateDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.dateDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.dateDesde.Size = new Size(110, 20);
            this.dateDesde.TabIndex = 1;
            //
            // lblHasta
            //
            this.lblHasta.Location = new Point(180, 17);
            this.lblHasta.Name = "lblHasta";
            this.lblHasta.TabIndex = 2;
            this.lblHasta.Text = "Hasta:";
            //
            // dateHasta
            //
            this.dateHasta.EditValue = null;
            this.dateHasta.Location = new Point(226, 13);
            this.dateHasta.Name = "dateHasta";
            this.dateHasta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.dateHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.dateHasta.Size = new Size(110, 20);
            this.dateHasta.TabIndex = 3;
            //
            // lblTienda
            //
            this.lblTienda.Location = new Point(10, 54);
            this.lblTienda.Name = "lblTienda";
            this.lblTienda.TabIndex = 4;
            this.lblTienda.Text = "Tienda:";
            //
            // lkpTienda
            //
            this.lkpTienda.Location = new Point(62, 50);
            this.lkpTienda.Name = "lkpTienda";
            this.lkpTienda.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.lkpTienda.Properties.NullText = "(Todas las tiendas)";
            this.lkpTienda.Size = new Size(200, 20);
            this.lkpTienda.TabIndex = 5;
            //
            // lblCaja
            //
            this.lblCaja.Location = new Point(272, 54);
            this.lblCaja.Name = "lblCaja";
            this.lblCaja.TabIndex = 11;
            this.lblCaja.Text = "Caja:";
            //
            // chkCajas
            //
            this.chkCajas.Location = new Point(315, 50);
            this.chkCajas.Name = "chkCajas";
            this.chkCajas.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.chkCajas.Properties.NullText = "(Todas las cajas)";
            this.chkCajas.Size = new Size(200, 20);
            this.chkCajas.TabIndex = 12;
            //
            // lblTipoGrafica
            //
            this.lblTipoGrafica.Location = new Point(554, 17);
            this.lblTipoGrafica.Name = "lblTipoGrafica";
            this.lblTipoGrafica.TabIndex = 6;
            this.lblTipoGrafica.Text = "Tipo:";
            //
            // cmbTipoGrafica
            //
            this.cmbTipoGrafica.Location = new Point(590, 13);
            this.cmbTipoGrafica.Name = "cmbTipoGrafica";
            this.cmbTipoGrafica.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.cmbTipoGrafica.Size = new Size(90, 20);
            this.cmbTipoGrafica.TabIndex = 7;
            this.cmbTipoGrafica.SelectedIndexChanged += new EventHandler(this.cmbTipoGrafica_SelectedIndexChanged);
            //
            // btnConsultar
            //
            this.btnConsultar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnConsultar.Location = new Point(706, 11);
            this.btnConsultar.Name = "btnConsultar";
            this.btnConsultar.Size = new Size(88, 28);
            this.btnConsultar.TabIndex = 8;
            this.btnConsultar.Text = "Consultar";
            this.btnConsultar.Click += new EventHandler(this.btnConsultar_Click);
            //
            // btnExportar
            //
            this.btnExportar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnExportar.Enabled = false;
            this.btnExportar.Location = new Point(800, 11);
            this.btnExportar.Name = "btnExportar";
            this.btnExportar.Size = new Size(88, 28);
            this.btnExportar.TabIndex = 9;
            this.btnExportar.Text = "Exportar";
            this.btnExportar.Click += new EventHandler(this.btnExportar_Click);
            //
            // btnCerrar
            //
            this.btnCerrar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnCerrar.Location = new Point(898, 11);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new Size(88, 28);
            this.btnCerrar.TabIndex = 10;
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.Click += new EventHandler(this.btnCerrar_Click);
            //
            // chartControl1
            //
            this.chartControl1.Dock = DockStyle.Fill;
            this.chartControl1.Location = new Point(0, 50);
            this.chartControl1.Name = "chartControl1";
            this.chartControl1.Size = new Size(1000, 560);
            this.chartControl1.TabIndex = 1;
            //
            // GraficaVentasFrm
            //
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1000, 610);
            this.Controls.Add(this.chartControl1);
            this.Controls.Add(this.panelFiltros);
            this.Name = "GraficaVentasFrm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Gráfica de Ventas Diarias";
            ((System.ComponentModel.ISupportInitialize)(this.panelFiltros)).EndInit();
            this.panelFiltros.ResumeLayout(false);
            this.panelFiltros.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dateDesde.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateDesde.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateHasta.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateHasta.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpTienda.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkCajas.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbTipoGrafica.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chartControl1)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
