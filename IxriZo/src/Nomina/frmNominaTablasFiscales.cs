/*
 * Loads and edits the payroll fiscal tables: the ISR tariff and employment subsidy per year and
 * pay periodicity, the IMSS risk percentage per class, and the UMA and minimum wage. On Load it
 * runs four independent loaders, and each one catches its own errors, so one failed query does not
 * stop the rest. Each loader sets a read flag that enables its matching save button. A failed load
 * clears the grid, disables saving and puts the error folio in the group title. Saves rebuild
 * typed tuples from the grid's DataTable, pass them to NominaTablasFiscalesService and then
 * reload, so the grids show what is stored.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Nomina
{
    /// <summary>
    /// Tablas fiscales de nómina (ISR/IMSS): la tarifa de ISR por rango y el subsidio
    /// al empleo por vigencia y periodicidad de pago, el % de riesgo IMSS por clase,
    /// y la UMA y el salario mínimo.
    /// </summary>
    public partial class FrmNominaTablasFiscales : XtraForm
    {
        /// <summary>
        /// Used as the window caption and as the caption of every message box shown by this form.
        /// </summary>
        private const string Titulo = "Tablas fiscales (ISR/IMSS)";

        // Títulos de los grupos; si la consulta falla se les agrega el folio del error.
        private const string TituloIsr = "Tarifa ISR por rango";
        private const string TituloSubsidio = "Subsidio al empleo por rango";
        private const string TituloRiesgo = "% de riesgo IMSS por clase (cuota patronal; confírmelo cada año)";

        // Lo que SÍ se pudo leer. Lo que no se pudo consultar no se guarda:
        // guardar tablas vacías borraría lo que ya está en la base.
        private bool _tablasLeidas;
        /// <summary>
        /// Set only by CargarRiesgo. It gates both btnGuardarRiesgo.Enabled and the early return in
        /// GuardarRiesgo.
        /// </summary>
        private bool _riesgoLeido;
        /// <summary>
        /// Set only by CargarConfigEscalar. It gates btnGuardarConfig and GuardarConfigEscalar, so
        /// a failed read can never be followed by writing the empty spinners.
        /// </summary>
        private bool _valoresLeidos;
        // Vigencia cuyas tablas se muestran en las rejillas.
        private string _vigenciaCargada;

        /// <summary>
        /// ConfigurarUi must run after InitializeComponent because it formats columns that the
        /// designer code creates.
        /// </summary>
        public FrmNominaTablasFiscales()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // The default year is written with invariant culture so it matches the Vigencia
            // strings that FiltrarVigencia compares exactly.
            txtVigencia.Text = HorarioSistema.Ahora().Date.Year.ToString(CultureInfo.InvariantCulture);
            // Only the money columns get the currency format; the percentage column
            // colIsrPorcentaje keeps its default display.
            foreach (GridColumn c in new[] { colIsrLimiteInferior, colIsrLimiteSuperior, colIsrCuotaFija, colSubLimiteInferior, colSubLimiteSuperior, colSubSubsidio })
            {
                c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                // For example, 1234.5 displays as $1,234.50, with the group and decimal separators
                // taken from the current culture.
                c.DisplayFormat.FormatString = "$#,##0.00";
            }
            // El catálogo de periodicidad lo llena CargarPeriodicidades.
            UiReflujo.ScrollCuandoNoCabe(this, 380);
        }

        /// <summary>
        /// Periodicities load first so the lookup has its data source. At this point its EditValue
        /// is still null, so CargarTablas shows every periodicity of the default year.
        /// </summary>
        private void FrmNominaTablasFiscales_Load(object sender, System.EventArgs e)
        {
            CargarPeriodicidades();
            CargarTablas();
            CargarRiesgo();
            CargarConfigEscalar();
        }

        /// <summary>
        /// Catálogo de periodicidades de pago, más la periodicidad "anual"
        /// para capturar la tarifa del ajuste anual de ISR.
        /// </summary>
        private void CargarPeriodicidades()
        {
            try
            {
                var lista = EmpleadosService.ListarPeriodicidadPago();
                // Appending ANUAL lets the annual adjustment tariff be captured with the same
                // grids; the key ANUAL is what gets stored as Periodicidad.
                lista.Add(new EmpleadosService.ClaveDescripcion
                {
                    Clave = "ANUAL",
                    Descripcion = "Anual (ajuste anual de ISR, Art. 97/152 LISR)"
                });
                luPeriodicidad.Properties.DataSource = lista;
            }
            catch (System.Exception ex)
            {
                // Replaces the "(todas las de la vigencia)" text, so an empty lookup shows that
                // the query failed rather than looking like a deliberate "all" choice.
                luPeriodicidad.Properties.NullText = "(no se pudieron consultar)";
                ErroresUi.Mostrar(this, "FrmNominaTablasFiscales.CargarPeriodicidades",
                    "No se pudo consultar el catálogo de periodicidades de pago.", ex);
            }
        }

        /// <summary>
        /// Any change of periodicity reloads both grids from the service, which discards unsaved
        /// edits and any CSV preview. Editing txtVigencia triggers no reload.
        /// </summary>
        private void luPeriodicidad_EditValueChanged(object sender, System.EventArgs e) => CargarTablas();

        private void btnVerificarVigencia_Click(object sender, System.EventArgs e) => VerificarVigencia();

        private void btnImportarCsv_Click(object sender, System.EventArgs e) => ImportarCsvIsr();

        private void btnGuardarTablas_Click(object sender, System.EventArgs e) => GuardarTablas();

        private void btnGuardarRiesgo_Click(object sender, System.EventArgs e) => GuardarRiesgo();

        private void btnGuardarConfig_Click(object sender, System.EventArgs e) => GuardarConfigEscalar();

        private void btnCerrar_Click(object sender, System.EventArgs e) => Close();

        #region Tablas ISR / subsidio

        /// <summary>
        /// Carga la tarifa ISR y el subsidio de la vigencia y la periodicidad
        /// capturadas; sin periodicidad se muestran todas las de la vigencia.
        /// </summary>
        private void CargarTablas()
        {
            string vigencia = txtVigencia.Text.Trim();
            // A null EditValue gives a null periodicity, which FiltrarVigencia treats as "no
            // periodicity filter".
            string periodicidad = luPeriodicidad.EditValue?.ToString();

            try
            {
                // Both complete tables are fetched on every call and are filtered here, on the
                // client.
                DataTable isr = NominaTablasFiscalesService.ListarTablaIsr();
                DataTable subsidio = NominaTablasFiscalesService.ListarTablaSubsidio();

                gridIsr.DataSource = FiltrarVigencia(isr, vigencia, periodicidad);
                gridSubsidio.DataSource = FiltrarVigencia(subsidio, vigencia, periodicidad);
                _tablasLeidas = true;
                // Records the year actually shown; it changes only on a successful read.
                // GuardarTablas compares it against the text box.
                _vigenciaCargada = vigencia;
                grpIsr.Text = TituloIsr;
                grpSubsidio.Text = TituloSubsidio;
            }
            catch (System.Exception ex)
            {
                // Sin lectura no se habilita guardar: guardar las tablas vacías
                // BORRARÍA la tarifa de la vigencia.
                _tablasLeidas = false;
                gridIsr.DataSource = null;
                gridSubsidio.DataSource = null;
                string folio = ErroresUi.Mostrar(this, "FrmNominaTablasFiscales.CargarTablas",
                    "No se pudieron consultar la tarifa ISR y el subsidio al empleo.", ex,
                    "Vigencia=" + vigencia + ", Periodicidad=" + periodicidad);
                grpIsr.Text = TituloIsr + " — no se pudo consultar (folio " + folio + ")";
                grpSubsidio.Text = TituloSubsidio + " — no se pudo consultar (folio " + folio + ")";
            }
            // The button follows the result of the last read, so a later failed reload disables a
            // button that was enabled before.
            btnGuardarTablas.Enabled = _tablasLeidas;
        }

        /// <summary>
        /// Clone copies only the schema, and ImportRow copies each matching row. Example: vigencia
        /// "2025" with a null periodicity keeps every 2025 row; with "ANUAL" it keeps only the 2025
        /// annual rows. A DBNull in Vigencia or Periodicidad makes the string cast throw, and
        /// CargarTablas reports that as a failed read.
        /// </summary>
        private static DataTable FiltrarVigencia(DataTable origen, string vigencia, string periodicidad)
        {
            DataTable res = origen.Clone();
            foreach (DataRow r in origen.Rows)
            {
                // The comparison is exact and case-sensitive. The caller trims the year, but the
                // stored values are compared as they are.
                if ((string)r["Vigencia"] == vigencia
                    && (periodicidad == null || (string)r["Periodicidad"] == periodicidad))
                    res.ImportRow(r);
            }
            return res;
        }

        /// <summary>
        /// Revisa que la vigencia tenga tarifa ISR y subsidio al empleo para
        /// cada periodicidad de los empleados activos.
        /// </summary>
        private void VerificarVigencia()
        {
            string vigencia = txtVigencia.Text.Trim();
            // A blank year is rejected before the service is called.
            if (string.IsNullOrWhiteSpace(vigencia))
            {
                XtraMessageBox.Show(this, "Capture la vigencia (año) que quiere verificar.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                List<NominaTablasFiscalesService.DiagnosticoPeriodicidad> diag = NominaTablasFiscalesService.DiagnosticoVigencia(vigencia);

                // An empty diagnostic list is treated as nothing to check, not as success or
                // failure.
                if (diag.Count == 0)
                {
                    XtraMessageBox.Show(this, "Todavía no hay empleados activos con periodicidad de pago capturada: no hay nada que verificar.", Titulo,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Builds one line per diagnostic entry. A missing subsidy is only informational; a
                // missing ISR tariff also switches the icon to Warning and appends the note below.
                IEnumerable<string> lineas = diag.Select(d => d.Descripcion + ": tarifa ISR " + (d.TieneTarifaIsr ? "OK" : "FALTA") + ", subsidio al empleo " + (d.TieneSubsidio ? "OK" : "falta (revise si aplica)"));
                bool faltaIsr = diag.Any(d => !d.TieneTarifaIsr);
                XtraMessageBox.Show(this, "Vigencia " + vigencia + ":\n\n" + string.Join("\n", lineas)
                    + (faltaIsr ? "\n\nSin la tarifa ISR capturada, el sistema NO deja calcular el recibo (antes fallaba en silencio con ISR en $0)." : ""),
                    Titulo,
                    MessageBoxButtons.OK,
                    faltaIsr ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaTablasFiscales.VerificarVigencia", "No se pudo verificar la vigencia " + vigencia + ".", ex);
            }
        }

        /// <summary>
        /// Importa los rangos ISR desde un CSV: solo rellena la rejilla de la
        /// tarifa ISR; no guarda hasta que se presione el botón de guardar,
        /// así se revisa primero la vista previa.
        /// </summary>
        private void ImportarCsvIsr()
        {
            string vigencia = txtVigencia.Text.Trim();
            string periodicidad = luPeriodicidad.EditValue?.ToString();
            if (string.IsNullOrWhiteSpace(vigencia) || string.IsNullOrWhiteSpace(periodicidad))
            {
                XtraMessageBox.Show(this, "Capture la vigencia y la periodicidad antes de importar: el CSV solo trae los rangos, no a qué año ni a qué periodicidad pertenecen.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The using declaration disposes the dialog at method exit, after the catch block has
            // read dlg.FileName.
            using var dlg = new OpenFileDialog
            {
                Title = "Importar tarifa ISR desde CSV",
                Filter = "CSV / texto (*.csv;*.txt)|*.csv;*.txt|Todos los archivos (*.*)|*.*",
            };
            // Cancelling the dialog leaves the grid untouched.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                string contenido = File.ReadAllText(dlg.FileName);
                // Each tuple is (lower limit, optional upper limit, fixed fee, percentage), in the
                // order the loop below deconstructs it.
                List<(decimal, decimal?, decimal, decimal)> rangos = NominaTablasFiscalesService.ParsearCsvTarifa(contenido);
                // With zero valid rows the current grid is kept as it is rather than being
                // emptied.
                if (rangos.Count == 0)
                {
                    XtraMessageBox.Show(this, "El archivo no trajo ningún renglón válido.", Titulo,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Misma forma de tabla que la captura manual (mismas columnas
                // y tipos), para que se guarde igual con el botón de guardar.
                DataTable puente = new DataTable();
                // IdRango stays DBNull on every imported row, so these rows carry no existing
                // range id.
                puente.Columns.Add("IdRango", typeof(int));
                puente.Columns.Add("Vigencia", typeof(string));
                puente.Columns.Add("Periodicidad", typeof(string));
                puente.Columns.Add("LimiteInferior", typeof(decimal));
                puente.Columns.Add("LimiteSuperior", typeof(decimal));
                puente.Columns.Add("CuotaFija", typeof(decimal));
                puente.Columns.Add("PorcentajeExcedente", typeof(decimal));
                // A null upper limit becomes DBNull, the same as an open-ended last range entered
                // by hand. The cast to object lets ?? combine a decimal? with DBNull.
                foreach ((decimal Ini, decimal? Sup, decimal Cuota, decimal Pct) in rangos)
                    puente.Rows.Add(System.DBNull.Value, vigencia, periodicidad,
                                    Ini, (object)Sup ?? System.DBNull.Value, Cuota, Pct);

                // Only the ISR grid is replaced; the subsidy grid keeps its loaded rows. If the
                // typed year differs from _vigenciaCargada, Save will reload and throw this
                // preview away.
                gridIsr.DataSource = puente;

                XtraMessageBox.Show(this, "Se importaron " + rangos.Count + " rangos para la vigencia " + vigencia + " y la periodicidad " + periodicidad + ". "
                                          + "Revíselos en la tabla y presione «Guardar ISR + subsidio» para que queden guardados (mientras no se guarden, son solo una vista previa).",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaTablasFiscales.ImportarCsvIsr", "No se pudo importar el archivo CSV de la tarifa ISR.", ex, dlg.FileName);
            }
        }

        private void GuardarTablas()
        {
            string vigencia = txtVigencia.Text.Trim();
            string periodicidad = luPeriodicidad.EditValue?.ToString();
            // Saving needs one concrete periodicity, so the "all periodicities" view can be looked
            // at but not saved.
            if (string.IsNullOrWhiteSpace(vigencia) || string.IsNullOrWhiteSpace(periodicidad))
            {
                XtraMessageBox.Show(this, "Capture la vigencia y la periodicidad.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The pattern matches also reject a null DataSource left behind by a failed load, and
            // they bind the two tables used below.
            if (!_tablasLeidas || !(gridIsr.DataSource is DataTable mostradoIsr)
                || !(gridSubsidio.DataSource is DataTable mostradoSubsidio))
            {
                XtraMessageBox.Show(this, "La tarifa ISR y el subsidio de esta vigencia no se pudieron consultar, así que no se guarda nada encima: guardar las tablas vacías BORRARÍA la tarifa. Cierre y vuelva a abrir esta ventana cuando el servidor responda.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Because typing a year does not reload, this check stops rows loaded for one year
            // from being saved under another. Example: 2024 is loaded and 2025 is typed, so 2025
            // is loaded and nothing is saved.
            if (vigencia != _vigenciaCargada)
            {
                XtraMessageBox.Show(this, "Las tablas mostradas no son de la vigencia " + vigencia + ": se cargan las de esa vigencia. Revíselas y vuelva a guardar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                CargarTablas();
                return;
            }

            // CloseEditor commits the cell being edited and UpdateCurrentRow commits the focused
            // row, so the last value typed is in the DataTable before it is read.
            viewIsr.CloseEditor(); viewIsr.UpdateCurrentRow();
            viewSubsidio.CloseEditor(); viewSubsidio.UpdateCurrentRow();

            try
            {
                // Deleted rows and rows without a lower limit, such as an untouched new-item row,
                // are skipped. A blank upper limit stays null, and a blank fee or percentage
                // becomes 0. Example: 0.01, blank, blank, 1.92 becomes (0.01, null, 0, 1.92).
                var rangosIsr = mostradoIsr.AsEnumerable()
                    .Where(r => r.RowState != DataRowState.Deleted && r["LimiteInferior"] != System.DBNull.Value)
                    .Select(r => (
                        LimiteInferior: System.Convert.ToDecimal(r["LimiteInferior"]),
                        LimiteSuperior: r["LimiteSuperior"] == System.DBNull.Value ? (decimal?)null : System.Convert.ToDecimal(r["LimiteSuperior"]),
                        CuotaFija: r["CuotaFija"] == System.DBNull.Value ? 0m : System.Convert.ToDecimal(r["CuotaFija"]),
                        PorcentajeExcedente: r["PorcentajeExcedente"] == System.DBNull.Value ? 0m : System.Convert.ToDecimal(r["PorcentajeExcedente"]))).ToList();
                // The ISR call completes before the subsidy rows are read. If the subsidy save
                // then throws, the catch reports the error and nothing here undoes the ISR save.
                NominaTablasFiscalesService.GuardarTablaIsr(vigencia, periodicidad, rangosIsr);

                var rangosSub = mostradoSubsidio.AsEnumerable()
                    .Where(r => r.RowState != DataRowState.Deleted && r["LimiteInferior"] != System.DBNull.Value)
                    .Select(r => (
                        LimiteInferior: System.Convert.ToDecimal(r["LimiteInferior"]),
                        LimiteSuperior: r["LimiteSuperior"] == System.DBNull.Value ? (decimal?)null : System.Convert.ToDecimal(r["LimiteSuperior"]),
                        Subsidio: r["Subsidio"] == System.DBNull.Value ? 0m : System.Convert.ToDecimal(r["Subsidio"]))).ToList();
                NominaTablasFiscalesService.GuardarTablaSubsidio(vigencia, periodicidad, rangosSub);

                // Reloads so both grids show the stored rows and the preview state ends.
                CargarTablas();
                XtraMessageBox.Show(this, "Tablas guardadas.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaTablasFiscales.GuardarTablas", "No se pudieron guardar la tarifa ISR y el subsidio al empleo.", ex, "Vigencia=" + vigencia + ", Periodicidad=" + periodicidad);
            }
        }

        #endregion

        #region Riesgo IMSS

        private void CargarRiesgo()
        {
            try
            {
                // GuardarRiesgo needs the data source to be a DataTable; if it is anything else,
                // saving silently does nothing.
                gridRiesgo.DataSource = NominaTablasFiscalesService.ListarRiesgoImss();
                _riesgoLeido = true;
                grpRiesgo.Text = TituloRiesgo;
            }
            catch (System.Exception ex)
            {
                _riesgoLeido = false;
                gridRiesgo.DataSource = null;
                string folio = ErroresUi.Mostrar(this, "FrmNominaTablasFiscales.CargarRiesgo", "No se pudo consultar el % de riesgo IMSS por clase.", ex);
                grpRiesgo.Text = TituloRiesgo + " — no se pudo consultar (folio " + folio + ")";
            }
            btnGuardarRiesgo.Enabled = _riesgoLeido;
        }

        private void GuardarRiesgo()
        {
            // Returns silently when the read failed, even though the disabled button already
            // blocks the click.
            if (!_riesgoLeido || !(gridRiesgo.DataSource is DataTable tabla)) return;
            viewRiesgo.CloseEditor(); viewRiesgo.UpdateCurrentRow();
            try
            {
                // Every remaining row is saved with its own call, changed or not. A failure
                // partway through leaves the earlier rows saved.
                foreach (DataRow row in tabla.Rows)
                {
                    if (row.RowState == DataRowState.Deleted) continue;
                    // Clave is not one of the visible grid columns; it comes from the loaded data,
                    // and rows without it are skipped.
                    if (row["Clave"] == System.DBNull.Value) continue;

                    // A blank percentage is sent as 0. A DBNull note becomes an empty string
                    // through DBNull.ToString.
                    NominaTablasFiscalesService.GuardarRiesgoImss(
                        row["Clave"].ToString() ?? string.Empty,
                        row["PorcentajeCuotaPatronal"] == System.DBNull.Value ? 0m : System.Convert.ToDecimal(row["PorcentajeCuotaPatronal"]),
                        row["Notas"]?.ToString());
                }
                // Reloading after the loop refreshes the grid and the read flag from what is
                // stored.
                CargarRiesgo();
                XtraMessageBox.Show(this, "Guardado.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaTablasFiscales.GuardarRiesgo", "No se pudo guardar el % de riesgo IMSS.", ex);
            }
        }

        #endregion

        #region UMA y salario mínimo

        private void CargarConfigEscalar()
        {
            try
            {
                // Valores guardados; si no hay, se proponen los de referencia.
                decimal uma = NominaTablasFiscalesService.ObtenerValorNumerico("NOMINA_UMA_VIGENTE", 117.31m);
                decimal smg = NominaTablasFiscalesService.ObtenerValorNumerico("NOMINA_SALARIO_MINIMO_GENERAL", 315.04m);
                // Assigning these values sets EditValue again, which GuardarConfigEscalar later
                // checks for null.
                spnUma.Value = uma;
                spnSmg.Value = smg;
                _valoresLeidos = true;
            }
            catch (System.Exception ex)
            {
                // Sin lectura no se habilita guardar, para no escribir $0 en estas claves.
                _valoresLeidos = false;
                // Clearing to null leaves the spinners empty instead of showing 0 as if it were a
                // stored value.
                spnUma.EditValue = null;
                spnSmg.EditValue = null;
                ErroresUi.Mostrar(this, "FrmNominaTablasFiscales.CargarConfigEscalar",
                    "No se pudieron consultar la UMA y el salario mínimo guardados.", ex);
            }
            btnGuardarConfig.Enabled = _valoresLeidos;
        }

        private void GuardarConfigEscalar()
        {
            // Solo se guarda lo que se leyó y se capturó.
            if (!_valoresLeidos) return;
            // Covers the case where the user cleared a spinner after a successful read.
            if (spnUma.EditValue == null || spnSmg.EditValue == null)
            {
                XtraMessageBox.Show(this, "Capture la UMA y el salario mínimo.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // Both values go to the service in a single call. Neither spinner is reloaded
                // afterwards.
                NominaTablasFiscalesService.GuardarUmaYSalarioMinimo(spnUma.Value, spnSmg.Value);
                XtraMessageBox.Show(this, "Guardado para todas las cajas y tiendas.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaTablasFiscales.GuardarConfigEscalar", "No se pudieron guardar la UMA y el salario mínimo.", ex);
            }
        }

        #endregion
    }
}
