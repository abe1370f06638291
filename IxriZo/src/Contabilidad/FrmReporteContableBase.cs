using DevExpress.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using System;
using System.Data;
using System.Windows.Forms;

namespace IxriZo.Contabilidad
{
    public partial class FrmReporteContableBase : XtraForm
    {
        public FrmReporteContableBase()
        {
            InitializeComponent();
            // ConfigurarUi runs inside the base constructor and reads the virtual
            // UsaRangoDeFechas. An override runs before the derived constructor body, so it must
            // not depend on fields that body sets.
            ConfigurarUi();
        }

        /// <summary>
        /// Defaults to the form caption. It is used in message box titles, in permission prompts
        /// and in the print header.
        /// </summary>
        protected virtual string TituloReporte => Text;

        /// <summary>El permiso que pide el reporte para consultarse.</summary>
        protected virtual string Permiso => "FUNC_CONT_REPORTES";

        /// <summary>
        /// De dónde salen los datos: el ejercicio elegido y el rango de fechas.
        /// Cada reporte lo sobreescribe; es lo único que cada reporte declara
        /// sobre su origen.
        /// </summary>
        protected virtual DataTable Consultar(int ejercicio, DateTime desde, DateTime hasta)
        {
            // Ejecutar calls this inside its try, so a report that lacks the override shows this
            // text in an error box instead of crashing.
            throw new NotImplementedException(
                $"{GetType().Name} no declara de dónde salen sus datos: falta sobreescribir Consultar.");
        }

        /// <summary>Leyenda al pie cuando el reporte trajo renglones.</summary>
        protected virtual string ResumenDe(DataTable dt) => $"{dt.Rows.Count} renglón(es).";

        /// <summary>
        /// Se ejecuta apenas cargó la grilla, para los reportes que suman o
        /// agrupan algo al pie del resultado.
        /// </summary>
        protected virtual void DespuesDeConsultar(DataTable dt) { }

        /// <summary>
        /// La explicación cuando no hubo renglón. Para los reportes que no
        /// dan la suya queda <c>ContabilidadService.PorQueVacio</c>.
        /// </summary>
        protected virtual string MotivoDelVacio(DateTime desde, DateTime hasta)
        {
            return ContabilidadService.PorQueVacio(desde, hasta, RazonSocialElegida);
        }

        /// <summary>La razón social elegida.</summary>
        protected int? RazonSocialElegida => SelectorRazonSocial.Elegida(RazonSocial);

        /// <summary>
        /// Si el reporte pide un rango de fechas (desde/hasta) o responde al
        /// ejercicio completo, del 1 de enero al 31 de diciembre.
        /// </summary>
        protected virtual bool UsaRangoDeFechas => true;

        /// <summary>
        /// Las fechas EFECTIVAS del cuadro: el rango que se pidió para los
        /// reportes que lo usan, o el ejercicio completo cuando el reporte
        /// no pide rango.
        /// </summary>
        private DateTime _desdeConsultado;
        private DateTime _hastaConsultado;
        private int _ejercicioConsultado;

        /// <summary>El ejercicio efectivo del último cuadro mostrado.</summary>
        protected int EjercicioConsultado => _ejercicioConsultado;

        /// <summary>El <c>Desde</c> efectivo del último cuadro mostrado.</summary>
        protected DateTime DesdeConsultado => _desdeConsultado;

        /// <summary>El <c>Hasta</c> efectivo del último cuadro mostrado.</summary>
        protected DateTime HastaConsultado => _hastaConsultado;

        private void ConfigurarUi()
        {
            // The default period runs from January 1 of the current year to today. The year
            // spinner starts on that same year.
            DateTime hoy = Configuracion.HorarioSistema.Ahora().Date;
            Desde.DateTime = new DateTime(hoy.Year, 1, 1);
            Hasta.DateTime = hoy;
            Ejercicio.Value = hoy.Year;

            if (!UsaRangoDeFechas)
            {
                // El reporte mira el ejercicio completo: no debe sugerir un
                // rango que no usa.
                _piezaDesde.Visible = false;
                _piezaHasta.Visible = false;
                // Both paths subscribe the company handler exactly once. Calling RazonSocialCambio
                // again would add a second handler.
                RazonSocialCambio();
                return;
            }

            // Al cambiar el ejercicio el rango se mueve con él.
            Ejercicio.EditValueChanged += (_, _) => LlevarRangoAlEjercicio();
            RazonSocialCambio();
        }

        protected override void OnLoad(EventArgs e)
        {
            // When the window closes here, base.OnLoad is skipped, so Load subscribers never run.
            if (ContabilidadAcceso.CerrarSiFranquicia(this)) return;
            SelectorRazonSocial.Cargar(RazonSocial, _piezaRazon, soloActivas: false);

            // The company lookup is filled before Load subscribers run, so they can already read
            // RazonSocialElegida.
            base.OnLoad(e);
            GridViewHelper.AplicarTodasMejoras(Vista);
            Consultas.ConsultaVistasLayoutHelper.Attach(this);
        }

        /// <summary>Al cambiar la razón social lo ya calculado deja de corresponder.</summary>
        private void RazonSocialCambio()
        {
            RazonSocial.EditValueChanged += (_, _) =>
            {
                // The handler only clears a grid that holds a result. Before the first query, the
                // initial prompt stays visible.
                if (Grid.DataSource == null) return;
                Grid.DataSource = null;
                Estado.Text = "Cambió la razón social: presione Consultar.";
            };
        }

        private void BtnConsultar_Click(object sender, EventArgs e) => Ejecutar();

        private void BtnExportar_Click(object sender, EventArgs e)
            => Consultas.ConsultaVistasLayoutHelper.ExportarVistaActiva(this);

        private void BtnImprimir_Click(object sender, EventArgs e)
        {
            // With no result or zero rows, this does nothing. The button is disabled in that case
            // anyway.
            if (Grid.DataSource is not DataTable dt || dt.Rows.Count == 0) return;
            try
            {
                // The header uses the dates of the last successful query, not what is on screen
                // now. Whole-year reports print only the year, taken from January 1.
                string rango = UsaRangoDeFechas
                    ? $"{_desdeConsultado:dd/MM/yyyy} a {_hastaConsultado:dd/MM/yyyy}"
                    : $"ejercicio {_desdeConsultado:yyyy}";
                string rs = SelectorRazonSocial.Nombre(RazonSocial);
                ReporteXtraHelper.MostrarReporte(dt, $"{TituloReporte}  ·  {rango}{(rs.Length > 0 ? "  ·  " + rs : "")}");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[{GetType().Name}.Imprimir] {ex.Message}", ex);
                XtraMessageBox.Show(this, $"No se pudo abrir la vista previa.\n\n{ex.Message}",
                    TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Lleva el rango al año elegido: si Desde/Hasta quedaron en otro año,
        /// se corren a ese (mes y día se conservan; un 29-feb que el año
        /// nuevo no tiene cae al 28).
        /// </summary>
        private void LlevarRangoAlEjercicio()
        {
            // The day is clamped to the new month's length. For example, 29-Feb-2024 moved to 2025
            // gives 28-Feb-2025, and 15-Mar-2024 gives 15-Mar-2025.
            DateTime Mover(DateTime f, int anio) =>
                new DateTime(anio, f.Month, Math.Min(f.Day, DateTime.DaysInMonth(anio, f.Month)));

            int anio = (int)Ejercicio.Value;
            if (Desde.DateTime.Year != anio) Desde.DateTime = Mover(Desde.DateTime, anio);
            if (Hasta.DateTime.Year != anio) Hasta.DateTime = Mover(Hasta.DateTime, anio);
        }

        /// <summary>Fija el periodo de un reporte desde código.
        /// <para>La razón social viene en el MISMO llamado; con null la
        /// elección que hay en pantalla no se toca.</para></summary>
        protected void FijarFiltros(int ejercicio, DateTime desde, DateTime hasta, int? idRazonSocial)
        {
            // Order matters. Setting the year first triggers LlevarRangoAlEjercicio, which moves
            // the dates. The two lines below then overwrite them, so the dates passed in always
            // win.
            Ejercicio.Value = ejercicio;
            Desde.DateTime = desde.Date;
            Hasta.DateTime = hasta.Date;
            // The id is applied only after OnLoad has filled the lookup. Before that, it is
            // silently ignored.
            if (idRazonSocial.HasValue && RazonSocial.Properties.DataSource != null)
                RazonSocial.EditValue = idRazonSocial.Value;
        }

        /// <summary>Corre la consulta con lo que hay en pantalla.</summary>
        protected void EjecutarConsulta() => Ejecutar();

        private void Ejecutar()
        {
            // If any check fails, nothing is queried, and the grid and the stored dates keep the
            // previous result.
            if (!RoleGuard.RequirePermission(this, Permiso, TituloReporte)) return;
            if (!ContabilidadAcceso.Permite(this, TituloReporte)) return;
            if (!SelectorRazonSocial.Permite(RazonSocial, this, TituloReporte)) return;

            // Whole-year reports ignore the date editors and always use January 1 to December 31
            // of the spinner year.
            DateTime desde = UsaRangoDeFechas ? Desde.DateTime.Date : new DateTime((int)Ejercicio.Value, 1, 1);
            DateTime hasta = UsaRangoDeFechas ? Hasta.DateTime.Date : new DateTime((int)Ejercicio.Value, 12, 31);
            // An empty string means the range fits the fiscal year. Any other text stops the
            // query.
            string advertencia = ContabilidadService.RangoFueraDelEjercicio((int)Ejercicio.Value, desde, hasta);
            if (advertencia.Length > 0)
            {
                XtraMessageBox.Show(this, advertencia, TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                Cursor = Cursors.WaitCursor;
                DataTable dt = Consultar((int)Ejercicio.Value, desde, hasta);
                // Las fechas EFECTIVAS de la consulta.
                _desdeConsultado = desde;
                _hastaConsultado = hasta;
                _ejercicioConsultado = (int)Ejercicio.Value;

                // Column sizing, formats and the saved layout need the columns that binding
                // creates, so they must come after it.
                Grid.DataSource = dt;
                Vista.BestFitColumns();
                GridViewHelper.AplicarFormatoPorNaturaleza(Vista);
                Consultas.ConsultaVistasLayoutHelper.AplicarVistaGuardada(this, Vista);

                // This runs after the grid is loaded, so a report can add totals or grouping on
                // top of the saved layout.
                DespuesDeConsultar(dt);
                // Sin renglones, cada reporte sabe decir por qué.
                string vacio = dt.Rows.Count == 0 ? MotivoDelVacio(desde, hasta) : "";
                // If MotivoDelVacio returns an empty string, an empty result falls back to
                // ResumenDe, for example "0 renglón(es).".
                Estado.Text = vacio.Length > 0 ? vacio : ResumenDe(dt);

                // Export and print are only possible while the shown result has rows.
                BtnExportar.Enabled = dt.Rows.Count > 0;
                BtnImprimir.Enabled = dt.Rows.Count > 0;
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[{GetType().Name}] {ex.Message}", ex);
                XtraMessageBox.Show(this, $"No se pudo generar el reporte.\n\n{ex.Message}",
                    TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { Cursor = Cursors.Default; }
        }
    }
}
