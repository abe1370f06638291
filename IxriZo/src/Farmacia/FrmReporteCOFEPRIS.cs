/*
 * Builds a report of controlled-medication stock movements for a date range, shows it in a grid
 * and exports it. On load, the group and subgroup lookups are filled from a tree read from the
 * database; when that tree is unavailable, the group filter is hidden and subgroups come from a
 * flat classification list. Generating fetches the movements for the dates through the service,
 * then narrows them in memory by group, subgroup and report type. The result is stored in _datos,
 * which the grid, the summary label, both exports and the balance all read, so export needs a
 * prior generation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Farmacia
{
    /// <summary>
    /// Reporte de medicamentos controlados (COFEPRIS):
    ///   • Filtros: rango de fechas, tipo de reporte, grupo y subgrupo.
    ///   • Genera una cuadrícula con todos los movimientos del período,
    ///     incluyendo datos de receta (folio, médico, cédula, paciente).
    ///   • Exporta a Excel (movimientos y balance) o a CSV.
    /// </summary>
    public sealed partial class FrmReporteCOFEPRIS : XtraForm
    {
        /// <summary>
        /// Serves the movement query and, when the group tree cannot be loaded, the flat list of
        /// classifications.
        /// </summary>
        private readonly RecetasService _svc = new RecetasService();
        /// <summary>
        /// Holds the last filtered result and is replaced on every generation, never merged. It
        /// starts empty, so export refuses to run before the first generation.
        /// </summary>
        private List<LogCOFEPRIS> _datos = new List<LogCOFEPRIS>();
        /// <summary>
        /// Value of the "(Sin grupo)" row. It matches subgroups and movements whose parent is null,
        /// because both places map null to 0: a subgroup with IdGrupo null gives
        /// GetValueOrDefault() = 0, which equals the selected 0.
        /// </summary>
        private const int IdSinGrupo = 0;           // marcador para "sin grupo asignado"
        /// <summary>
        /// Null when the groups could not be read or are not available. This hides the group filter
        /// and switches subgroups to the flat list.
        /// </summary>
        private GruposControlRepo.Arbol _arbol;     // árbol de grupos/subgrupos

        // =================================================================
        //  Constructor
        // =================================================================

        /// <summary>
        /// Fija el modo de licencia de EPPlus según la configuración global
        /// (CFG_EPPLUS_COMERCIAL): NonCommercial (gratuito, por defecto) o
        /// Commercial (licencia comercial). Debe invocarse antes de construir
        /// cualquier ExcelPackage.
        /// </summary>
        private static void FijarLicenciaEpplus()
        {
            // Any failure reading the setting is logged at debug level and swallowed, leaving the
            // license context unchanged.
            try
            {
                OfficeOpenXml.ExcelPackage.LicenseContext = IxriZo.Helpers.ConfigCache.GetBool("CFG_EPPLUS_COMERCIAL")
                    ? OfficeOpenXml.LicenseContext.Commercial
                    : OfficeOpenXml.LicenseContext.NonCommercial;
            }
            catch (Exception ex) { Helpers.AppLogger.Debug("[FrmReporteCOFEPRIS] " + ex.Message); }
        }
        public FrmReporteCOFEPRIS()
        {
            // Must run before ConfigurarUi, because the date editors and combo it touches are
            // created here.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Default range is the first day of the current month through today; for day 17, for
            // example, it runs from day 1 to day 17 of the same month.
            var hoy = Configuracion.HorarioSistema.Ahora().Date;
            _dDesde.DateTime = new DateTime(hoy.Year, hoy.Month, 1);
            _dHasta.DateTime = hoy;
            // Selects the first designer item, "MENSUAL", which applies no type filter in
            // GenerarReporteAsync.
            _cmbTipo.SelectedIndex = 0;
        }

        private void FrmReporteCOFEPRIS_Load(object sender, EventArgs e)
        {
            // Database access for the filters happens when the form loads, not when it is
            // constructed.
            CargarGrupos();
        }

        /// <summary>Carga grupos/subgrupos desde la BD con SqlConnectionFactory.</summary>
        private void CargarGrupos()
        {
            try
            {
                // The connection lives only for this read. If GruposDisponibles returns false, the
                // tree stays null, the same outcome as a failure.
                using (var cn = Helpers.SqlConnectionFactory.OpenNew("CargarGrupos"))
                    _arbol = GruposControlRepo.GruposDisponibles(cn)
                       ? GruposControlRepo.CargarArbol(cn) : null;
            }
            catch (Exception ex)
            {
                // Failure is not shown to the user; the form falls back to the flat subgroup list.
                Helpers.AppLogger.Debug($"[FrmReporteCOFEPRIS] grupos: {ex.Message}");
                _arbol = null;
            }

            // DataTable de grupos
            var dtG = new DataTable();
            dtG.Columns.Add("IdGrupo", typeof(int));
            dtG.Columns.Add("Nombre", typeof(string));
            if (_arbol != null)
            {
                // Inactive groups are still offered, marked with a suffix so they can be told
                // apart.
                foreach (var g in _arbol.Grupos)
                    dtG.Rows.Add(g.IdGrupo, g.Activo ? g.Nombre : g.Nombre + " (inactivo)");
                // The "(Sin grupo)" entry is added only when at least one subgroup lacks a parent
                // group.
                if (_arbol.Subgrupos.Any(s => s.IdGrupo == null))
                    dtG.Rows.Add(IdSinGrupo, "(Sin grupo)");
            }
            _cmbGrupo.Properties.DataSource = dtG;
            _cmbGrupo.Properties.DisplayMember = "Nombre";
            _cmbGrupo.Properties.ValueMember = "IdGrupo";
            _cmbGrupo.Properties.Columns.Clear();
            _cmbGrupo.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Grupo"));
            _cmbGrupo.EditValue = null;
            // With the lookup hidden, the report ignores its value, since the group filter checks
            // Visible.
            lblGrupo.Visible = _cmbGrupo.Visible = (_arbol != null);

            // Explicit call so the subgroup list is built even if no value-changed event fires
            // here.
            LlenarSubgrupos();
        }

        /// <summary>Llena el combo de subgrupos según el grupo seleccionado.</summary>
        private void LlenarSubgrupos()
        {
            // DataTable de subgrupos
            var dtS = new DataTable();
            dtS.Columns.Add("IdClasificacion", typeof(int));
            dtS.Columns.Add("Nombre", typeof(string));

            // Only an int value counts as a selection; null means all groups.
            int? idGrupo = (_cmbGrupo.EditValue is int gi) ? gi : (int?)null;

            // Si no se pudieron cargar grupos, usar lista simple
            var src = _arbol != null
                ? _arbol.Subgrupos.Select(s => (s.IdClasificacion, s.Nombre, s.IdGrupo))
                : SubgruposSinGrupos();

            foreach (var (id, nom, grupo) in src)
            {
                // With no group chosen, every subgroup is listed. Otherwise only matching parents
                // are listed, and null parents count as 0, so they appear only under "(Sin
                // grupo)".
                if (!idGrupo.HasValue || grupo.GetValueOrDefault() == idGrupo.Value)
                    dtS.Rows.Add(id, nom);
            }

            _cmbSubgrupo.Properties.DataSource = dtS;
            _cmbSubgrupo.Properties.DisplayMember = "Nombre";
            _cmbSubgrupo.Properties.ValueMember = "IdClasificacion";
            _cmbSubgrupo.Properties.Columns.Clear();
            _cmbSubgrupo.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Subgrupo"));
            // Clears any earlier subgroup choice, so a subgroup from another group never remains
            // selected.
            _cmbSubgrupo.EditValue = null;
        }

        /// <summary>Obtiene las clasificaciones desde la BD, sin grupo padre.</summary>
        private IEnumerable<(int, string, int?)> SubgruposSinGrupos()
        {
            try
            {
                // Waits synchronously on the async call, so the form's thread is held until the
                // classifications return.
                var clasificaciones = _svc.ObtenerClasificacionesAsync(false).GetAwaiter().GetResult();
                return clasificaciones.Select(c => (c.IdClasificacion, c.Nombre, (int?)null)).ToList();
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug($"[FrmReporteCOFEPRIS] clasificaciones: {ex.Message}");
                // On failure the subgroup lookup ends up empty.
                return Array.Empty<(int, string, int?)>(); // IEnumerable<(int,string,int?)>
            }
        }

        private void CmbGrupo_EditValueChanged(object sender, EventArgs e)
        {
            LlenarSubgrupos(); // filtra subgrupos del grupo seleccionado
        }

        // =================================================================
        //  Generar reporte
        // =================================================================

        private async void BtnBuscar_Click(object sender, EventArgs e)
        {
            // Errors inside are caught by GenerarReporteAsync, so this async void handler does not
            // raise them.
            await GenerarReporteAsync();
        }

        private async Task GenerarReporteAsync()
        {
            // Blocks a second concurrent generation. The finally block re-enables it, including
            // after the early return for invalid dates.
            _btnBuscar.Enabled = false;

            try
            {
                // Time parts are dropped, so only calendar days reach the service.
                DateTime desde = _dDesde.DateTime.Date;
                DateTime hasta = _dHasta.DateTime.Date;

                // Equal dates are accepted as a one-day range; only a reversed range is rejected.
                if (hasta < desde)
                {
                    XtraMessageBox.Show(
                        "La fecha 'Hasta' debe ser posterior a 'Desde'.",
                        "Fechas inválidas",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Fetches every movement in the range; all other filters below run in memory on
                // this list.
                _datos = await _svc.ObtenerMovimientosControladosAsync(desde, hasta);

                // Filtros adicionales en memoria:
                if (_cmbGrupo.Visible && _cmbGrupo.EditValue is int idGrupo)
                    _datos = _datos.FindAll(l => (l.IdGrupo ?? 0) == idGrupo);

                // Independent of the group filter; when both are set, a row must satisfy both.
                if (_cmbSubgrupo.EditValue is int idClas)
                    _datos = _datos.FindAll(l => l.IdClasificacion == idClas);

                // Compares the combo's display text with literal strings, so these must match the
                // designer items exactly, accents included. "MENSUAL" and "POR MEDICAMENTO" leave
                // the list unchanged.
                string tipo = _cmbTipo.Text;
                if (tipo == "INVENTARIO")
                    _datos = _datos.FindAll(l => l.TipoMovimiento == "ENTRADA" || l.TipoMovimiento == "AJUSTE");
                else if (tipo == "POR MEDICAMENTO") { } // no filtrar, solo agrupar visual
                else if (tipo == "POR MÉDICO")
                    _datos = _datos.FindAll(l => l.IdMedico != null);

                // Binding the filtered list lets View_CustomDrawCell color each row by movement
                // type.
                _grid.DataSource = _datos;

                // Every movement that is not ENTRADA counts as an outflow here, including AJUSTE.
                // For example, ENTRADA 10, SALIDA 3 and AJUSTE 2 give Entradas 10.00 and Salidas
                // 5.00.
                decimal totalEntradas = 0, totalSalidas = 0;
                foreach (var l in _datos)
                {
                    if (l.TipoMovimiento == "ENTRADA") totalEntradas += l.CantidadMovimiento;
                    else totalSalidas += l.CantidadMovimiento;
                }

                _lblResumen.Text =
                    $"Período: {desde:dd/MM/yyyy} – {hasta:dd/MM/yyyy}  |  " +
                    $"Registros: {_datos.Count}  |  " +
                    $"Entradas: {totalEntradas:N2}  |  Salidas: {totalSalidas:N2}";
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show($"Error al generar el reporte:\n{ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _btnBuscar.Enabled = true;
            }
        }

        // =================================================================
        //  Exportar
        // =================================================================

        private void BtnExcel_Click(object sender, EventArgs e)
        {
            // A generation that returned zero rows also blocks export.
            if (_datos == null || _datos.Count == 0)
            {
                XtraMessageBox.Show("Primero genere el reporte.", "Sin datos",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The filter order puts Excel first. The suggested file name carries the current year
            // and month, and a null path ends the export without any message.
            string filtro = "Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv";
            string path = IxriZo.Reportes.PdfExportHelper.ResolverRutaExport(
                filtro,
                $"COFEPRIS_{Configuracion.HorarioSistema.Ahora().Date:yyyyMM}.xlsx");
            if (path == null) return;

            try
            {
                // The chosen extension decides the format; anything not ending in .csv is written
                // as a workbook.
                if (path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                    ExportarCSV(path);
                else
                    ExportarExcel(path);

                XtraMessageBox.Show($"Reporte exportado:\n{path}", "Exportado",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show($"Error al exportar:\n{ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Calcula el balance agrupado por medicamento.
        /// Reconstruye para cada medicamento el saldo inicial (del primer movimiento),
        /// suma entradas y salidas en el período, y obtiene el saldo final.
        /// </summary>
        private List<BalanceCtrl> CalcularBalance()
        {
            // One row per article. Each group has at least one movement, so indexing the first and
            // last elements is always valid.
            return _datos
                .GroupBy(l => l.IdArticulo)
                .Select(g =>
                {
                    // Movimiento más antiguo → saldo inicial del período
                    var ordenados = g.OrderBy(x => x.FechaMovimiento).ThenBy(x => x.IdLog).ToList();
                    // Sorting by date, then IdLog, breaks ties between movements with the same
                    // timestamp, so the opening and closing balances come from a fixed pair. For
                    // example, first SaldoAnterior 50, ENTRADA 20, SALIDA 15, last SaldoActual 55
                    // give initial 50, in 20, out 15, final 55.
                    var primero = ordenados[0];
                    var ultimo = ordenados[ordenados.Count - 1];

                    // Descriptive fields are taken from the earliest movement. AJUSTE quantities
                    // are in neither sum, so initial plus entries minus exits can differ from the
                    // final balance when adjustments exist.
                    return new BalanceCtrl
                    {
                        Medicamento = primero.NombreArticulo,
                        Clasificacion = primero.NombreClasificacion,
                        Grupo = primero.NombreGrupo,
                        ListaLgs = primero.GrupoClasificacion,
                        RegistroSanitario = primero.RegistroSanitario,
                        ExistenciaInicial = primero.SaldoAnterior,
                        Entradas = g.Where(x => x.TipoMovimiento == "ENTRADA")
                                    .Sum(x => x.CantidadMovimiento),
                        Salidas = g.Where(x => x.TipoMovimiento == "SALIDA")
                                    .Sum(x => x.CantidadMovimiento),
                        ExistenciaFinal = ultimo.SaldoActual
                    };
                })
                .OrderBy(x => x.Grupo).ThenBy(x => x.Medicamento)
                .ToList();
        }

        /// <summary>
        /// Plain field holder used only to fill the balance sheet; string fields start empty rather
        /// than null.
        /// </summary>
        private sealed class BalanceCtrl
        {
            public string Medicamento = "", Clasificacion = "", Grupo = "",
                          ListaLgs = "", RegistroSanitario = "";
            public decimal ExistenciaInicial, Entradas, Salidas, ExistenciaFinal;
        }

        // -----------------------------------------------------------------
        //  Exportación a Excel usando EPPlus
        // -----------------------------------------------------------------
        private void ExportarExcel(string path)
        {
            // The license context must be set before the package below is constructed.
            FijarLicenciaEpplus();
            using (var pkg = new OfficeOpenXml.ExcelPackage())
            {
                var ws = pkg.Workbook.Worksheets.Add("Movimientos");

                string[] cols = new[] {
            "Fecha", "Tipo Mov.", "Medicamento", "Grupo", "Subgrupo",
            "Lista LGS", "Reg. Sanitario", "Lote", "Cantidad",
            "Saldo Ant.", "Saldo Act.", "Folio Receta", "Médico",
            "Cédula méd.", "Paciente", "Domicilio paciente",
            "Tipo Doc.", "Usuario", "Período", "Observaciones"
        };

                // Header row in row 1; EPPlus cells are 1-based, hence im + 1.
                for (var im = 0; im < cols.Length; im++)
                    ws.Cells[1, im + 1].Value = cols[im];

                // Bold text and a gray fill, applied to the header cells only.
                using (var c = ws.Cells[1, 1, 1, cols.Length])
                {
                    c.Style.Font.Bold = true;
                    c.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    c.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                }

                int row = 2;
                foreach (var l in _datos)
                {
                    // im restarts at column 1 for each row. The order of the assignments below
                    // must follow cols, so adding a column means changing both.
                    int im = 1;
                    ws.Cells[row, im++].Value = l.FechaMovimiento;
                    // Column 1 is addressed literally because im has already advanced; this sets
                    // the date format for the cell just written.
                    ws.Cells[row, 1].Style.Numberformat.Format = "dd/mm/yyyy hh:mm";
                    ws.Cells[row, im++].Value = l.TipoMovimiento;
                    ws.Cells[row, im++].Value = l.NombreArticulo;
                    ws.Cells[row, im++].Value = l.NombreGrupo;
                    ws.Cells[row, im++].Value = l.NombreClasificacion;
                    ws.Cells[row, im++].Value = l.GrupoClasificacion;
                    ws.Cells[row, im++].Value = l.RegistroSanitario;
                    ws.Cells[row, im++].Value = l.Lote;
                    ws.Cells[row, im++].Value = l.CantidadMovimiento;
                    ws.Cells[row, im++].Value = l.SaldoAnterior;
                    ws.Cells[row, im++].Value = l.SaldoActual;
                    ws.Cells[row, im++].Value = l.FolioReceta;
                    ws.Cells[row, im++].Value = l.NombreMedico;
                    ws.Cells[row, im++].Value = l.CedulaMedico;
                    ws.Cells[row, im++].Value = l.NombrePaciente;
                    ws.Cells[row, im++].Value = l.DomicilioPaciente;
                    ws.Cells[row, im++].Value = l.TipoDocumento;
                    ws.Cells[row, im++].Value = l.Usuario;
                    ws.Cells[row, im++].Value = l.PeriodoReporte;
                    ws.Cells[row, im++].Value = l.Observaciones;
                    row++;
                }

                // row ends one past the last data row, so row - 1 is the last filled row.
                ws.Cells[1, 1, row - 1, cols.Length].AutoFitColumns();

                var ws2 = pkg.Workbook.Worksheets.Add("Balance");
                var balanceCols = new[] {
            "Medicamento", "Grupo", "Subgrupo", "Lista LGS",
            "Reg. Sanitario", "Existencia inicial", "Entradas",
            "Salidas", "Existencia final"
        };
                for (var im = 0; im < balanceCols.Length; im++)
                    ws2.Cells[1, im + 1].Value = balanceCols[im];
                using (var c = ws2.Cells[1, 1, 1, balanceCols.Length])
                {
                    c.Style.Font.Bold = true;
                    c.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    c.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                }
                int r2 = 2;
                // Computed from the same _datos as the first sheet. Export requires data, so there
                // is at least one balance row.
                foreach (var fila in CalcularBalance())
                {
                    ws2.Cells[r2, 1].Value = fila.Medicamento;
                    ws2.Cells[r2, 2].Value = fila.Grupo;
                    ws2.Cells[r2, 3].Value = fila.Clasificacion;
                    ws2.Cells[r2, 4].Value = fila.ListaLgs;
                    ws2.Cells[r2, 5].Value = fila.RegistroSanitario;
                    ws2.Cells[r2, 6].Value = fila.ExistenciaInicial;
                    ws2.Cells[r2, 7].Value = fila.Entradas;
                    ws2.Cells[r2, 8].Value = fila.Salidas;
                    ws2.Cells[r2, 9].Value = fila.ExistenciaFinal;
                    r2++;
                }
                // Math.Max keeps the range valid even if no data row were written.
                ws2.Cells[1, 1, Math.Max(1, r2 - 1), balanceCols.Length].AutoFitColumns();

                // Writes the whole workbook to the chosen path in one step.
                pkg.SaveAs(new System.IO.FileInfo(path));
            }
        }

        /// <summary>
        /// Exporta los movimientos como CSV con codificación UTF-8.
        /// </summary>
        private void ExportarCSV(string path)
        {
            // false overwrites an existing file; with Encoding.UTF8 the writer emits a byte-order
            // mark first.
            using (var w = new StreamWriter(path, false, Encoding.UTF8))
            {
                // Header names differ from the Excel captions, but the column order is the same.
                w.WriteLine("Fecha,TipoMovimiento,Medicamento,Grupo,Subgrupo,ListaLGS,RegistroSanitario,Lote,Cantidad,SaldoAnterior,SaldoActual,FolioReceta,Medico,Cedula,Paciente,DomicilioPaciente,TipoDocumento,Usuario,Periodo,Observaciones");
                foreach (var l in _datos)
                    w.WriteLine(
                        $"{l.FechaMovimiento:dd/MM/yyyy HH:mm}," +
                        $"{gpe(l.TipoMovimiento)}," +
                        $"{gpe(l.NombreArticulo)}," +
                        $"{gpe(l.NombreGrupo)}," +
                        $"{gpe(l.NombreClasificacion)}," +
                        $"{gpe(l.GrupoClasificacion)}," +
                        $"{gpe(l.RegistroSanitario)}," +
                        $"{gpe(l.Lote)}," +
                        $"{gpe(l.CantidadMovimiento.ToString("N2"))}," +
                        $"{gpe(l.SaldoAnterior.ToString("N2"))}," +
                        $"{gpe(l.SaldoActual.ToString("N2"))}," +
                        $"{gpe(l.FolioReceta)}," +
                        $"{gpe(l.NombreMedico)}," +
                        $"{gpe(l.CedulaMedico)}," +
                        $"{gpe(l.NombrePaciente)}," +
                        $"{gpe(l.DomicilioPaciente)}," +
                        $"{gpe(l.TipoDocumento)}," +
                        $"{gpe(l.Usuario)}," +
                        $"{gpe(l.PeriodoReporte)}," +
                        $"{gpe(l.Observaciones)}");
            }
        }

        /// <summary>
        /// Wraps a value in double quotes and doubles any inner quote, so 5"x becomes "5""x"; null
        /// becomes "".
        /// </summary>
        internal static string gpe(string v) => "\"" + (v ?? string.Empty).Replace("\"", "\"\"") + "\"";

        // =================================================================
        //  Formato condicional en la cuadrícula
        // =================================================================

        private void View_CustomDrawCell(object sender, DevExpress.XtraGrid.Views.Base.RowCellCustomDrawEventArgs e)
        {
            // Rows that are not LogCOFEPRIS items are skipped.
            var row = _view.GetRow(e.RowHandle) as LogCOFEPRIS;
            if (row == null) return;

            // Colorear por tipo de movimiento
            if (row.TipoMovimiento == "SALIDA")
                e.Appearance.ForeColor = Color.DarkRed;
            else if (row.TipoMovimiento == "ENTRADA")
                e.Appearance.ForeColor = Color.DarkGreen;
            else if (row.TipoMovimiento == "AJUSTE")
                e.Appearance.ForeColor = Color.DarkBlue;
        }
    }
}
