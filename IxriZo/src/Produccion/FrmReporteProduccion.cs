using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Franquicias;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Reportes;

namespace IxriZo.Produccion
{
    /// <summary>
    /// Reporte de producción: una fila por orden terminada en el periodo elegido, con
    /// costos y suma al pie. Los costos sólo se consultan si el usuario tiene permiso de
    /// verlos.
    /// </summary>
    public partial class FrmReporteProduccion : XtraForm
    {
        private const string Titulo = "Reportes de producción";
        // Texto del botón al terminar cada consulta.
        private const string TextoConsultar = "Consultar";

        // Columnas con formato monetario; las de ColumnasConTotal llevan además suma al pie.
        private static readonly string[] ColumnasDinero =
        {
            "Costo material", "Costo estándar", "Var. material",
            "Mano de obra", "Indirectos", "Costo total", "Precio s/impuestos"
        };
        /// <summary>
        /// "Precio s/impuestos" is formatted as money but gets no footer sum.
        /// </summary>
        private static readonly string[] ColumnasConTotal =
        {
            "Costo material", "Costo estándar", "Var. material",
            "Mano de obra", "Indirectos", "Costo total"
        };

        /// <summary>
        /// This is true only while a query is in flight, from the end of validation until finally
        /// runs.
        /// </summary>
        private bool _consultando;

        // Periodo CONSULTADO del reporte en pantalla: vive en la ventana, NUNCA en sus
        // controles — cambiar «Desde» sin consultar no debe alterar lo mostrado.
        private (DateTime Desde, DateTime Hasta)? _periodo;

        public FrmReporteProduccion()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// Precarga el periodo con el último mes: desde hace un mes hasta hoy.
        /// </summary>
        private void ConfigurarUi()
        {
            DateTime hoy = HorarioSistema.Ahora().Date;
            // AddMonths clamps to the month's last day: from 31/03 the start becomes 28/02, or
            // 29/02 in a leap year.
            dtDesde.EditValue = hoy.AddMonths(-1);
            dtHasta.EditValue = hoy;

            // Si el formulario no cabe en la pantalla, se activa el desplazamiento automático.
            UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        private void btnConsultar_Click(object sender, EventArgs e) { Consultar(); }
        private void btnVistaPrevia_Click(object sender, EventArgs e) { VistaPrevia(); }
        private void btnPdf_Click(object sender, EventArgs e) { ExportarPdf(); }
        private void btnExcel_Click(object sender, EventArgs e) { ExportarExcel(); }

        /// <summary>
        /// Titular de la impresión/exportación, armado SÓLO del periodo CONSULTADO: si se
        /// cambia «Desde» sin consultar, el encabezado del archivo describe lo que ese archivo
        /// contiene, no lo que aún está en los controles.
        /// </summary>
        private string TituloImpreso()
        {
            // With no consulted period yet, the title carries no dates rather than dates taken
            // from the controls.
            if (_periodo is not var (desde, hasta)) return "Reporte de producción";
            return $"Reporte de producción — {desde:dd/MM/yyyy} a {hasta:dd/MM/yyyy}";
        }

        private async void Consultar()
        {
            // Doble clic o Enter sobre el botón mientras la consulta corre: cada Consultar
            // lanzaría la consulta y los resultados terminarían pisándose entre sí.
            if (_consultando) return;

            // Periodo: ambas fechas son obligatorias y «Desde» no puede estar después de
            // «Hasta».
            if (dtDesde.EditValue is not DateTime desdeCruda || dtHasta.EditValue is not DateTime hastaCruda)
            {
                XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (hastaCruda.Date < desdeCruda.Date)
            {
                XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Time parts are dropped before comparing and querying, so 10/05 18:30 to 10/05 08:00
            // counts as the single day 10/05.
            DateTime desde = desdeCruda.Date;
            DateTime hasta = hastaCruda.Date;

            // Capturados en el hilo de UI ANTES de la consulta asíncrona: el candado de
            // tienda de la franquicia y el permiso de ver costos.
            string clausulaTienda = FranquiciaReportGuard.ClausulaTiendaIn("o.IdTienda");
            bool verCostos = CostosVisibles.Permitido();

            // The flag is raised only after validation, so a rejected period returns without
            // leaving the button locked.
            _consultando = true;
            btnConsultar.Enabled = false;
            btnConsultar.Text = "Consultando…";
            lblResumen.Text = "Consultando…";
            UseWaitCursor = true;

            try
            {
                // Only the dates, store clause and permission captured above reach the worker
                // thread. The query never reads the controls, so editing them while it runs does
                // not change what is fetched.
                DataTable tabla = await Task.Run(() =>
                    ProduccionOrdenService.ObtenerReporteProduccion(desde, hasta, clausulaTienda, verCostos));

                // El usuario pudo cerrar la ventana mientras la consulta corría.
                if (IsDisposed) return;

                grid.DataSource = tabla;
                // Columns are rebuilt on every query because the table's columns can differ
                // between queries, for example when cost columns are left out without permission.
                // Formats and footer sums must be applied after this, or they attach to columns
                // that no longer exist.
                view.PopulateColumns();
                AplicarFormatos();
                // Best fit runs after formatting so widths are measured on the "$#,##0.00" text
                // rather than on raw numbers.
                view.BestFitColumns();

                // El reporte mostrado ya corresponde al periodo indicado.
                _periodo = (desde, hasta);

                string aviso = verCostos
                    ? ""
                    : " Los costos y el margen no se enseñan: su usuario no tiene el permiso de ver costos.";
                // An empty result shows no permission notice, since there are no rows whose costs
                // could be hidden.
                lblResumen.Text = tabla.Rows.Count == 0
                    ? "No hay órdenes terminadas en el periodo elegido."
                    : $"{tabla.Rows.Count:n0} orden(es) terminada(s) del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}.{aviso}";
            }
            catch (Exception ex)
            {
                // If the form closed during a failed query, no error is shown and no control is
                // touched.
                if (IsDisposed) return;

                grid.DataSource = null;       // nunca quedan visibles datos de un periodo que no terminó
                // Clearing the period makes HayDatos ask for a fresh query and makes TituloImpreso
                // fall back to the undated title.
                _periodo = null;
                string folio = ErroresUi.Mostrar(
                    this,
                    "FrmReporteProduccion.Consultar",
                    "No se pudo consultar el reporte de producción del periodo.",
                    ex,
                    contexto: $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");

                lblResumen.Text = "No se pudo consultar (folio " + folio + "). Vuelva a presionar Consultar.";
            }
            finally
            {
                // This is reset even when the form was disposed, and it sits in finally so a
                // failed query never leaves further queries blocked.
                _consultando = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnConsultar.Text = TextoConsultar;
                    btnConsultar.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Formato monetario completo en las columnas de dinero, sin recorte k/M/B, y suma
        /// al pie en las columnas de costo.
        /// </summary>
        private void AplicarFormatos()
        {
            foreach (string columna in ColumnasDinero)
            {
                DevExpress.XtraGrid.Columns.GridColumn gc = view.Columns[columna];
                // A money column can be absent from the result, for example without cost
                // permission, so a missing column is skipped instead of failing.
                if (gc == null) continue;
                gc.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                gc.DisplayFormat.FormatString = "$#,##0.00";
            }

            foreach (string columna in ColumnasConTotal)
            {
                DevExpress.XtraGrid.Columns.GridColumn gc = view.Columns[columna];
                if (gc == null) continue;
                gc.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.Sum;
                gc.SummaryItem.DisplayFormat = "{0:$#,##0.00}";
            }
        }

        /// <summary>No hay nada que imprimir/exportar hasta que el reporte esté poblado.</summary>
        private bool HayDatos()
        {
            // RowCount is 0 both before any query and after an empty result. _periodo tells the
            // two cases apart in the message.
            if (view.RowCount > 0) return true;

            XtraMessageBox.Show(this,
                _periodo == null
                    ? "Consulte primero el reporte: elija el periodo y presione Consultar."
                    : "No hay órdenes terminadas en el periodo consultado.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        // Impresión/exportación del grid tal como se ve, con el titular del periodo consultado.

        private void VistaPrevia()
        {
            if (!HayDatos()) return;
            try { PdfExportHelper.MostrarVistaPrevia(grid, TituloImpreso()); }
            catch (Exception ex) { Err("FrmReporteProduccion.VistaPrevia", "No se pudo abrir la vista previa del reporte.", ex); }
        }

        private void ExportarPdf()
        {
            if (!HayDatos()) return;
            string ruta = PdfExportHelper.ResolverRutaExport("PDF (*.pdf)|*.pdf", "ReporteProduccion.pdf");
            // A null path ends the export silently and nothing is written.
            if (ruta == null) return;
            try { PdfExportHelper.ExportarPdf(grid, ruta, TituloImpreso()); }
            catch (Exception ex) { Err("FrmReporteProduccion.ExportarPdf", "No se pudo exportar el reporte a PDF.", ex); }
        }

        private void ExportarExcel()
        {
            if (!HayDatos()) return;
            string ruta = PdfExportHelper.ResolverRutaExport("Excel (*.xlsx)|*.xlsx", "ReporteProduccion.xlsx");
            if (ruta == null) return;
            try { PdfExportHelper.ExportarXlsx(grid, ruta, TituloImpreso()); }
            catch (Exception ex) { Err("FrmReporteProduccion.ExportarExcel", "No se pudo exportar el reporte a Excel.", ex); }
        }

        private void Err(string origen, string queFallo, Exception ex)
        {
            // No extra context data is attached for print or export failures.
            ErroresUi.Mostrar(this, origen, queFallo, ex, null);
        }
    }
}
