/*
 * Lists the expenses of a chosen period that still lack a fiscal folio. For the focused expense it
 * shows the downloaded CFDI vouchers that may be its invoice, and it lets the user stage
 * expense–voucher pairs in an in-memory table. Control flows from the filter bar's Consultar to a
 * background query that fills the top grid. Each focus change there starts a background candidate
 * lookup, guarded by a version counter. Relacionar validates a pair and adds it to _relaciones,
 * and the apply button sends each marked pair to the service one at a time and writes its outcome
 * into «Resultado». The staged table, the current candidates and the expense table are the state
 * these handlers share, and nothing reaches the database until the apply step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Consultas;
using IxriZo.Core.Gastos;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using static IxriZo.Core.Gastos.RelacionCfdiGasto;

namespace IxriZo.Gastos
{
    /// <summary>
    /// Folios fiscales de los gastos desde la descarga masiva del SAT.
    ///
    /// Muestra los gastos de un periodo que todavía no traen folio fiscal y,
    /// al elegir uno, los comprobantes que <b>ya están en la base</b> y que
    /// pueden ser su factura: los gastos arriba, los comprobantes en medio y
    /// las relaciones elegidas abajo.
    /// La cajera relaciona a mano cada par; la pantalla <b>no escribe nada</b>
    /// hasta «Aplicar las relaciones marcadas», que le asigna el UUID a cada
    /// gasto marcado y jala el XML cuando el descargado lo trae. Fallar nunca
    /// deja un gasto a medias: cada relación se aplica por su cuenta y queda
    /// indicado en «Resultado».
    /// </summary>
    public class FrmRelacionarCfdiGastos : XtraForm
    {
        /// <summary>
        /// Caption shared by every message box this form shows.
        /// </summary>
        const string Titulo = "Folios fiscales de gastos desde el SAT";

        /// <summary>
        /// Formats the paid amount in the candidates label with "C2", so 1234.5 is shown as a peso
        /// amount with two decimals and Mexican separators.
        /// </summary>
        static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

        /// <summary>
        /// Assigned in ConfigurarUi, not in the constructor, which is why it starts as null!.
        /// </summary>
        FiltroMovimientosBar _filtros  = null!;
        /// <summary>
        /// Set just before the expense query starts and cleared in its finally block, so a second
        /// Consultar while one is running returns at once.
        /// </summary>
        bool _consultando;
        /// <summary>
        /// Read on Load, then copied to a local before each background candidate lookup so the
        /// lambda does not read the field.
        /// </summary>
        bool _restringido;

        /// <summary>
        /// Holds the last successful expense result. Null means there is no result, which
        /// PintarResumen shows as the initial prompt and which prevents the re-query after
        /// applying.
        /// </summary>
        DataTable? _gastos;
        /// <summary>
        /// Kept as objects, not only as grid rows, so CandidatoElegido can map the focused row's
        /// Uuid back to the full Comprobante.
        /// </summary>
        IReadOnlyList<Comprobante> _candidatos = Array.Empty<Comprobante>();
        /// <summary>
        /// Incremented by every MostrarCandidatos call, and a lookup whose captured number no
        /// longer matches is discarded. Example: focusing expense A takes version 1 and expense B
        /// takes version 2; when A's result arrives, 1 != 2, so it never overwrites B's list.
        /// </summary>
        int _versionCandidatos;

        // Relaciones elegidas por la cajera, aún sin aplicar nada.
        readonly DataTable _relaciones = NuevaTablaRelaciones();

        IContainer? components = null;
        TableLayoutPanel tlpPrincipal = null!;
        LabelControl lblAyuda = null!;
        LabelControl lblGastos = null!;
        GridControl gridGastos = null!;
        GridView viewGastos = null!;
        LabelControl lblCandidatos = null!;
        GridControl gridCandidatos = null!;
        GridView viewCandidatos = null!;
        FlowLayoutPanel flpRelacionar = null!;
        SimpleButton btnRelacionar = null!;
        SimpleButton btnQuitar = null!;
        LabelControl lblRelaciones = null!;
        GridControl gridRelaciones = null!;
        GridView viewRelaciones = null!;
        LabelControl lblResumen = null!;
        FlowLayoutPanel flpBotones = null!;
        SimpleButton btnCerrar = null!;
        SimpleButton btnAplicar = null!;

        public FrmRelacionarCfdiGastos()
        {
            // The controls must exist before ConfigurarUi binds the grids and wires events to
            // them, so this order cannot change.
            InitializeComponent();
            TablaAcomodo.RodarEnVezDeEncimar(this);
            ConfigurarUi();
        }

        /// <summary>Sugiere el periodo con que se abrió el reporte de Gastos.</summary>
        internal void UsarPeriodo(DateTime desde, DateTime hasta)
        {
            // Sets only the date parts. It does not run the query; that still waits for Consultar.
            _filtros.Desde.EditValue = desde.Date;
            _filtros.Hasta.EditValue = hasta.Date;
        }

        void ConfigurarUi()
        {
            // The bar is mounted first. Bringing the layout to the front then puts it last in
            // docking order, so its Fill dock takes whatever space the bar leaves.
            _filtros = FiltroMovimientosBar.Montar(this);
            tlpPrincipal.BringToFront();
            _filtros.MostrarFiltros(tienda: false, almacen: false,
                caja: true, cajero: true, vendedor: false);
            _filtros.Consultar += Consultar;
            _filtros.Limpiado += Vaciar;

            // The relations grid binds to the in-memory table, so adding, removing or editing rows
            // in _relaciones shows up in the grid directly.
            gridRelaciones.DataSource = _relaciones;
            viewRelaciones.PopulateColumns(_relaciones);
            // Only the Aplicar checkbox is editable; every other value comes from the chosen
            // expense and voucher.
            foreach (GridColumn c in viewRelaciones.Columns)
                c.OptionsColumn.AllowEdit = c.FieldName == "Aplicar";
            // IdGasto stays in each row for the duplicate check and for applying, but is hidden
            // from view.
            GridColumn? ocultaId = viewRelaciones.Columns["IdGasto"];
            if (ocultaId != null) ocultaId.Visible = false;
            // Ticking or unticking Aplicar changes the marked count, so the summary is redrawn
            // after each cell edit.
            viewRelaciones.CellValueChanged += (_, _) => PintarResumen();

            btnRelacionar.ToolTip =
                "Agrega a «Relaciones por aplicar» el comprobante elegido como " +
                "factura del gasto elegido (también con doble clic). No escribe nada.";
            btnAplicar.ToolTip =
                "Le asigna a cada gasto marcado el folio fiscal de su comprobante (y " +
                "su XML, si se descargó), cada uno con su renglón en la bitácora.";
            // Sets the initial labels and empty grids before any query.
            Vaciar();
        }

        private void FrmRelacionarCfdiGastos_Load(object? sender, EventArgs e)
        {
            try
            {
                _filtros.Cargar();
                // Candado de franquicia activo => la cajera no elige tienda y la
                // consulta ya se acota a las suyas (ReporteFiltros). El cruce de
                // candidatos comparte el mismo candado.
                _restringido = ReporteFiltros.HayCandadoDeFranquicia();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmRelacionarCfdiGastos.Load",
                    "No se pudieron cargar las listas de la barra de filtros. Cierre la ventana y vuelva a abrirla.", ex);
            }
        }

        // ---------------------------------------------------------------
        //  Consulta de gastos sin folio fiscal
        // ---------------------------------------------------------------

        async void Consultar()
        {
            // The re-entry guard also covers the re-query launched after applying.
            if (_consultando) return;
            // The raw EditValue type is checked first; FechaDesde and FechaHasta are read from the
            // bar only after both editors hold dates.
            if (_filtros.Desde.EditValue is not DateTime || _filtros.Hasta.EditValue is not DateTime)
            {
                XtraMessageBox.Show(this,
                    "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DateTime desde = _filtros.FechaDesde, hasta = _filtros.FechaHasta;
            if (hasta < desde)
            {
                XtraMessageBox.Show(this,
                    "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The filter bar builds the WHERE text against the expense table alias g. The service
            // receives it together with the two dates.
            string where = _filtros.ConstruirWhere(new FiltroMovimientosColumnas
            {
                ColFecha = "g.Fecha", ColTienda = "g.IdTienda",
                ColCaja = "g.IdCaja", ColCajero = "g.IdUsuario",
            });

            // The flag is raised before the first await. The finally block clears it on every
            // path, including the early return when the form has closed.
            _consultando = true;
            lblResumen.Text = "Consultando…";
            try
            {
                // The query runs on the thread pool with its own connection, which is disposed
                // when the lambda ends.
                DataTable tabla = await Task.Run(() =>
                {
                    using var cnx = SqlConnectionFactory.OpenNew("Consultar");
                    // Sin esta tabla la pantalla no tendrá nada que ofrecerle, pero
                    // no debe caerse: enseña el porqué y cómo ponerlo en orden.
                    if (!RelacionCfdiGastosService.DescargaMasivaListo(cnx, null))
                        throw new InvalidOperationException(
                            "Esta base todavía no tiene la descarga masiva de CFDI: corra «Verificar/Reparar tablas».");
                    return RelacionCfdiGastosService.GastosSinFolio(
                        cnx, null, where, desde, hasta);
                });
                // If the form closed during the await, it stops before touching disposed controls.
                if (IsDisposed) return;

                _gastos = tabla;
                gridGastos.DataSource = tabla;
                // Both ids are hidden but stay in each DataRow, because GastoDe reads the row to
                // build the Gasto.
                foreach (string oculta in new[] { "IdGasto", "IdProveedor" })
                {
                    GridColumn? c = viewGastos.Columns[oculta];
                    if (c != null) c.Visible = false;
                }
                GridColumn? pagado = viewGastos.Columns["Pagado"];
                if (pagado != null) pagado.Caption = "Pagado (lo que dice su factura)";
                GridViewHelper.AplicarTodasMejoras(viewGastos);
                // Rebinding can leave a different row focused, so the middle grid is refreshed
                // explicitly for whatever expense is now focused.
                MostrarCandidatos();
            }
            catch (InvalidOperationException ex)
            {
                if (IsDisposed) return;
                Vaciar();
                XtraMessageBox.Show(this, ex.Message, Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Any other failure is logged with the period. The method returns so that
                // PintarResumen does not overwrite the error label with its folio reference.
                if (IsDisposed) return;
                Vaciar();
                string falla = ErroresUi.Mostrar(this, "FrmRelacionarCfdiGastos.Consultar",
                    "No se pudieron consultar los gastos sin folio fiscal del periodo.", ex,
                    $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
                lblResumen.Text = "No se pudo consultar (folio " + falla +
                    "). Vuelva a presionar Consultar.";
                return;
            }
            finally { _consultando = false; }
            // Reached after success and after the InvalidOperationException path; on that path
            // _gastos is null, so the label falls back to the initial prompt.
            PintarResumen();
        }

        /// <summary>
        /// Clears expenses and candidates but not _relaciones, so staged pairs survive a clear or a
        /// new query.
        /// </summary>
        void Vaciar()
        {
            _gastos = null;
            gridGastos.DataSource = null;
            _candidatos = Array.Empty<Comprobante>();
            gridCandidatos.DataSource = null;
            lblCandidatos.Text = "Comprobantes del SAT que pueden ser su factura";
            lblResumen.Text = "Elija el periodo y presione Consultar.";
        }

        /// <summary>El gasto elegido en la lista de arriba (o null).</summary>
        Gasto? GastoElegido()
        {
            // Negative handles are not data rows, so only a real focused row yields a Gasto.
            DataRow? fila = viewGastos.FocusedRowHandle >= 0
                ? viewGastos.GetDataRow(viewGastos.FocusedRowHandle) : null;
            return fila == null ? null : RelacionCfdiGastosService.GastoDe(fila);
        }

        // ---------------------------------------------------------------
        //  Candidatos del gasto elegido
        // ---------------------------------------------------------------

        private void viewGastos_FocusedRowChanged(object? sender,
            FocusedRowChangedEventArgs? e) => MostrarCandidatos();

        async void MostrarCandidatos()
        {
            // The version is taken before anything else, so a newer call always invalidates older
            // pending lookups.
            int version = ++_versionCandidatos;
            Gasto? g = GastoElegido();
            // Candidates are cleared before the lookup so a pair cannot be staged against the
            // previous expense's vouchers while this one loads.
            _candidatos = Array.Empty<Comprobante>();
            gridCandidatos.DataSource = null;
            if (g == null)
            {
                lblCandidatos.Text = "Comprobantes del SAT que pueden ser su factura";
                return;
            }
            lblCandidatos.Text = $"Comprobantes del SAT que pueden ser la factura del gasto " +
                $"{g.Folio} (pagado {g.ImporteFactura.ToString("C2", Mx)})";
            bool restringido = _restringido;
            try
            {
                // The service returns the voucher list together with a notice text; an empty
                // notice adds nothing to the label.
                var (lista, aviso) = await Task.Run(() =>
                {
                    using var cnx = SqlConnectionFactory.OpenNew("MostrarCandidatos");
                    return RelacionCfdiGastosService.Candidatos(cnx, null, g, restringido);
                });
                // Drops the result if the form closed or a newer focus change started another
                // lookup.
                if (IsDisposed || version != _versionCandidatos) return;

                _candidatos = lista;
                gridCandidatos.DataSource = TablaCandidatos(g, lista);
                GridColumn? uuid = viewCandidatos.Columns["Uuid"];
                if (uuid != null) uuid.Caption = "Folio fiscal (UUID)";
                GridViewHelper.AplicarTodasMejoras(viewCandidatos);
                if (aviso.Length > 0)
                    lblCandidatos.Text += " — " + aviso;
            }
            catch (Exception ex)
            {
                // Errors go to the label rather than a popup, so moving through expenses is never
                // interrupted. Only an InvalidOperationException message is shown verbatim; other
                // errors show a logged folio reference.
                if (IsDisposed || version != _versionCandidatos) return;
                string falla = ErroresUi.Registrar("FrmRelacionarCfdiGastos.Candidatos", ex);
                lblCandidatos.Text = ex is InvalidOperationException
                    ? ex.Message
                    : "No se pudieron leer los comprobantes del gasto (folio " + falla + "). Elija el gasto otra vez.";
            }
        }

        /// <summary>
        /// Each voucher is checked with Revisar. «Qué revisar» shows the notice when the pair can
        /// be related and the reason when it cannot. Missing dates, totals, differences or day
        /// counts become DBNull so the typed columns accept them. The "Uuid" column name must stay
        /// as it is, because CandidatoElegido and the caption change look it up by name.
        /// </summary>
        static DataTable TablaCandidatos(Gasto g, IReadOnlyList<Comprobante> lista)
        {
            var t = new DataTable();
            t.Columns.Add("Se puede relacionar", typeof(string));
            t.Columns.Add("Uuid", typeof(string));
            t.Columns.Add("Fecha", typeof(DateTime));
            t.Columns.Add("Emisor", typeof(string));
            t.Columns.Add("Total", typeof(decimal));
            t.Columns.Add("Diferencia", typeof(decimal));
            t.Columns.Add("Días", typeof(int));
            t.Columns.Add("Trae XML", typeof(bool));
            t.Columns.Add("Qué revisar", typeof(string));
            foreach (Comprobante c in lista)
            {
                Revision r = RelacionCfdiGasto.Revisar(g, c);
                t.Rows.Add(
                    r.Procede ? "Sí" : "No",
                    c.Uuid,
                    c.Fecha ?? (object)DBNull.Value,
                    (c.RfcEmisor + " " + c.NombreEmisor).Trim(),
                    c.Total ?? (object)DBNull.Value,
                    RelacionCfdiGasto.Diferencia(g, c) ?? (object)DBNull.Value,
                    RelacionCfdiGasto.Dias(g, c) ?? (object)DBNull.Value,
                    c.TraeXml,
                    r.Procede ? r.Aviso : r.Motivo);
            }
            return t;
        }

        /// <summary>El comprobante elegido en la lista de en medio (o null).</summary>
        Comprobante? CandidatoElegido()
        {
            // Returns null for a non-data focus.
            int i = viewCandidatos.FocusedRowHandle;
            if (i < 0) return null;
            DataRow? fila = viewCandidatos.GetDataRow(i);
            if (fila == null) return null;
            string uuid = Convert.ToString(fila["Uuid"]) ?? "";
            // Returns the first voucher with that UUID, or null if none matches.
            return _candidatos.FirstOrDefault(c => c.Uuid == uuid);
        }

        // ---------------------------------------------------------------
        //  Relaciones por aplicar
        // ---------------------------------------------------------------

        static DataTable NuevaTablaRelaciones() => new()
        {
            Columns =
            {
                { "Aplicar", typeof(bool) }, { "IdGasto", typeof(int) }, { "Gasto", typeof(string) },
                { "Fecha del gasto", typeof(DateTime) }, { "Pagado", typeof(decimal) },
                { "Folio fiscal (UUID)", typeof(string) }, { "Emisor", typeof(string) },
                { "Total del comprobante", typeof(decimal) }, { "Trae XML", typeof(bool) },
                { "Qué revisar", typeof(string) }, { "Resultado", typeof(string) },
            },
        };

        /// <summary>
        /// Double-clicking a candidate does the same as the Relacionar button.
        /// </summary>
        private void viewCandidatos_DoubleClick(object? sender, EventArgs e) => Relacionar();

        private void btnRelacionar_Click(object? sender, EventArgs e) => Relacionar();

        void Relacionar()
        {
            // Uses whatever is focused in the top and middle grids at the moment of the click.
            Gasto? g = GastoElegido();
            Comprobante? c = CandidatoElegido();
            if (g == null || c == null)
            {
                XtraMessageBox.Show(this,
                    "Elija un gasto de la lista de arriba y, en la de en medio, el comprobante que es su factura.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Pairs the rules reject are refused with their reason; nothing is staged.
            Revision rev = RelacionCfdiGasto.Revisar(g, c);
            if (!rev.Procede)
            {
                XtraMessageBox.Show(this, rev.Motivo, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The duplicate check sees only pairs not yet applied: rows whose Resultado is empty
            // or does not start with "Aplicada", which includes failed ones. A non-null text from
            // MotivoRepetido means the pair conflicts with one of them and is not added.
            string? repetido = RelacionCfdiGasto.MotivoRepetido(
                _relaciones.Rows.Cast<DataRow>()
                    .Where(r => string.IsNullOrEmpty(Convert.ToString(r["Resultado"]))
                        || !Convert.ToString(r["Resultado"])!.StartsWith("Aplicada", StringComparison.Ordinal))
                    .Select(r => (Convert.ToInt32(r["IdGasto"]), Convert.ToString(r["Folio fiscal (UUID)"]) ?? "")),
                g.IdGasto, c.Uuid);
            if (repetido != null)
            {
                XtraMessageBox.Show(this, repetido, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A pair that passes but has a notice needs an explicit Yes, and No is the default
            // button.
            if (rev.Aviso.Length > 0 &&
                XtraMessageBox.Show(this, rev.Aviso + $"\n\n¿Relacionar el comprobante {c.Uuid} con el gasto {g.Folio}?",
                    Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                    != DialogResult.Yes)
                return;

            // Values follow the column order of NuevaTablaRelaciones. Aplicar starts ticked, «Qué
            // revisar» keeps the accepted notice, and Resultado stays empty until the pair is
            // applied.
            _relaciones.Rows.Add(true, g.IdGasto, g.Folio, g.Fecha, g.ImporteFactura,
                c.Uuid, (c.RfcEmisor + " " + c.NombreEmisor).Trim(), c.Total ?? (object)DBNull.Value,
                c.TraeXml, rev.Aviso, "");
            GridViewHelper.AplicarTodasMejoras(viewRelaciones);
            PintarResumen();
        }

        private void btnQuitar_Click(object? sender, EventArgs e)
        {
            int i = viewRelaciones.FocusedRowHandle;
            DataRow? fila = i >= 0 ? viewRelaciones.GetDataRow(i) : null;
            if (fila == null)
            {
                XtraMessageBox.Show(this,
                    "Elija en «Relaciones por aplicar» la relación que va a quitar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Applied rows cannot be removed here, because their folio is already saved and
            // removing the row would not undo it.
            if (Convert.ToString(fila["Resultado"])?.StartsWith("Aplicada", StringComparison.Ordinal) == true)
            {
                XtraMessageBox.Show(this,
                    "Esa relación ya se aplicó: el gasto ya tiene su folio fiscal. Si fue un error, corríjalo desde el reporte " +
                    "de gastos → «Folio fiscal y XML…» (el cambio pide motivo y queda en la bitácora).",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Removing the DataRow also removes it from the bound grid.
            _relaciones.Rows.Remove(fila);
            PintarResumen();
        }

        // ---------------------------------------------------------------
        //  Aplicar
        // ---------------------------------------------------------------

        private async void btnAplicar_Click(object? sender, EventArgs e)
        {
            // A checkbox edit still open in the cell editor is pushed into the DataTable first;
            // without this, the last click might not be counted in the filter below.
            viewRelaciones.CloseEditor();
            viewRelaciones.UpdateCurrentRow();
            // Rows that failed earlier stay ticked and are retried, and applied rows are skipped
            // even if someone re-ticks them.
            var marcadas = _relaciones.Rows.Cast<DataRow>()
                .Where(r => r["Aplicar"] is bool b && b
                    && !(Convert.ToString(r["Resultado"]) ?? "").StartsWith("Aplicada", StringComparison.Ordinal))
                .ToList();
            if (marcadas.Count == 0)
            {
                XtraMessageBox.Show(this,
                    "No hay relaciones marcadas por aplicar. Relacione un comprobante con un gasto y déjelo marcado.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Permission is checked before the confirmation, so an unauthorized user is never
            // asked to confirm.
            if (!RoleGuard.RequirePermission(this, "FUNC_GASTO_REGISTRAR",
                $"Asignar el folio fiscal a {marcadas.Count} gasto(s) desde la descarga del SAT"))
                return;
            if (XtraMessageBox.Show(this,
                $"Se le asignará su folio fiscal a {marcadas.Count} gasto(s), cada uno con su renglón en la bitácora. Los que traen XML " +
                "quedan además con su factura completa.\n\n¿Aplicar?",
                Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes)
                return;

            int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
            // Disabled so a second click cannot start a parallel run over the same rows; the
            // finally block re-enables it.
            btnAplicar.Enabled = false;
            int bien = 0, mal = 0;
            try
            {
                // Una relación a la vez y cada una por su cuenta: el UUID no es
                // duplicado (eso ya se le impidió al añadirla), así que una falla
                // de justo ese gasto no tiene por qué arrastrar a las demás.
                foreach (DataRow r in marcadas)
                {
                    int idGasto = Convert.ToInt32(r["IdGasto"]);
                    string uuid = Convert.ToString(r["Folio fiscal (UUID)"]) ?? "";
                    string resultado;
                    try
                    {
                        // Each pair is awaited before the next starts, so pairs are applied in
                        // list order with at most one call running at a time.
                        await Task.Run(() => RelacionCfdiGastosService.Aplicar(idGasto, uuid, idUsuario));
                        // The "Aplicada" prefix is the marker that Relacionar, btnQuitar,
                        // PintarResumen and the filter above rely on, so it must not change.
                        resultado = "Aplicada" + (r["Trae XML"] is true ? ": folio fiscal y XML" : ": folio fiscal");
                        bien++;
                    }
                    catch (InvalidOperationException ex) { resultado = "No se aplicó: " + ex.Message; mal++; }
                    catch (Exception ex)
                    {
                        string falla = ErroresUi.Registrar("FrmRelacionarCfdiGastos.Aplicar", ex);
                        resultado = "No se aplicó (folio " + falla + "): no se guardó nada de esta relación.";
                        mal++;
                    }
                    // If the form closed mid-run, it stops, and the remaining rows are not sent.
                    if (IsDisposed) return;
                    r["Resultado"] = resultado;
                    // Las aplicadas ya no esperan: se desmarcan para no re-aplicar
                    // por accidente y quedan a la vista solo lo que falta revisar.
                    if (resultado.StartsWith("Aplicada", StringComparison.Ordinal))
                        r["Aplicar"] = false;
                }
            }
            finally { if (!IsDisposed) btnAplicar.Enabled = true; }

            XtraMessageBox.Show(this,
                $"Aplicadas: {bien}." + (mal > 0 ? $"\nNo aplicadas: {mal} (la columna «Resultado» dice por qué)." : ""),
                Titulo, MessageBoxButtons.OK, mal > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

            // Volver a consultar: los que ya se aplicaron salen de la lista, la
            // tabla ya no muestra candidatos a gastos que dejaron de existir.
            if (bien > 0 && _gastos != null) Consultar();
            else PintarResumen();
        }

        void PintarResumen()
        {
            // Uses the same test as the apply button's selection. Example: three staged rows, one
            // applied, one unticked and one ticked, give a count of 1.
            int gastos = _gastos?.Rows.Count ?? 0;
            int listas = _relaciones.Rows.Cast<DataRow>()
                .Count(r => r["Aplicar"] is bool b && b
                    && !(Convert.ToString(r["Resultado"]) ?? "").StartsWith("Aplicada", StringComparison.Ordinal));
            lblResumen.Text = _gastos == null
                ? "Elija el periodo y presione Consultar."
                : $"{gastos} gasto(s) sin folio fiscal en el periodo · {listas} relación(es) marcada(s) por aplicar. Nada se guarda hasta «Aplicar».";
        }

        private void btnCerrar_Click(object? sender, EventArgs e) => Close();

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Ten single-column rows. The three grids share the leftover height 40/30/30 and the
        /// labels and button bars size to content. The expense and candidate views are read-only,
        /// while the relations view stays editable for the Aplicar checkbox.
        /// </summary>
        void InitializeComponent()
        {
            tlpPrincipal = new TableLayoutPanel();
            lblAyuda = new LabelControl();
            lblGastos = new LabelControl();
            gridGastos = new GridControl();
            viewGastos = new GridView();
            lblCandidatos = new LabelControl();
            gridCandidatos = new GridControl();
            viewCandidatos = new GridView();
            flpRelacionar = new FlowLayoutPanel();
            btnRelacionar = new SimpleButton();
            btnQuitar = new SimpleButton();
            lblRelaciones = new LabelControl();
            gridRelaciones = new GridControl();
            viewRelaciones = new GridView();
            lblResumen = new LabelControl();
            flpBotones = new FlowLayoutPanel();
            btnCerrar = new SimpleButton();
            btnAplicar = new SimpleButton();
            tlpPrincipal.SuspendLayout();
            flpRelacionar.SuspendLayout();
            flpBotones.SuspendLayout();
            ((ISupportInitialize)gridGastos).BeginInit();
            ((ISupportInitialize)viewGastos).BeginInit();
            ((ISupportInitialize)gridCandidatos).BeginInit();
            ((ISupportInitialize)viewCandidatos).BeginInit();
            ((ISupportInitialize)gridRelaciones).BeginInit();
            ((ISupportInitialize)viewRelaciones).BeginInit();
            SuspendLayout();
            //
            // tlpPrincipal
            //
            tlpPrincipal.ColumnCount = 1;
            tlpPrincipal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpPrincipal.Controls.Add(lblAyuda, 0, 0);
            tlpPrincipal.Controls.Add(lblGastos, 0, 1);
            tlpPrincipal.Controls.Add(gridGastos, 0, 2);
            tlpPrincipal.Controls.Add(lblCandidatos, 0, 3);
            tlpPrincipal.Controls.Add(gridCandidatos, 0, 4);
            tlpPrincipal.Controls.Add(flpRelacionar, 0, 5);
            tlpPrincipal.Controls.Add(lblRelaciones, 0, 6);
            tlpPrincipal.Controls.Add(gridRelaciones, 0, 7);
            tlpPrincipal.Controls.Add(lblResumen, 0, 8);
            tlpPrincipal.Controls.Add(flpBotones, 0, 9);
            tlpPrincipal.AutoScroll = true;
            tlpPrincipal.Dock = DockStyle.Fill;
            tlpPrincipal.Name = "tlpPrincipal";
            tlpPrincipal.Padding = new Padding(8);
            tlpPrincipal.RowCount = 10;
            tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.Percent, 30F));
            tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.Percent, 30F));
            tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPrincipal.Size = new Size(984, 601);
            tlpPrincipal.TabIndex = 0;
            //
            // lblAyuda
            //
            lblAyuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAyuda.Dock = DockStyle.Fill;
            lblAyuda.Margin = new Padding(3, 6, 3, 6);
            lblAyuda.Name = "lblAyuda";
            lblAyuda.Size = new Size(962, 13);
            lblAyuda.TabIndex = 0;
            lblAyuda.Text = "Elija el periodo y presione Consultar. Al elegir un gasto se enseñan los comprobantes descargados del SAT que pueden ser su factura: relacione cada uno a mano y presione «Aplicar las relaciones marcadas».";
            //
            // lblGastos
            //
            lblGastos.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblGastos.Dock = DockStyle.Fill;
            lblGastos.Margin = new Padding(3, 6, 3, 6);
            lblGastos.Name = "lblGastos";
            lblGastos.Size = new Size(962, 13);
            lblGastos.TabIndex = 1;
            lblGastos.Text = "Gastos sin folio fiscal";
            //
            // gridGastos
            //
            gridGastos.Dock = DockStyle.Fill;
            gridGastos.MainView = viewGastos;
            gridGastos.MinimumSize = new Size(0, 120);
            gridGastos.Name = "gridGastos";
            gridGastos.Size = new Size(962, 200);
            gridGastos.TabIndex = 2;
            gridGastos.ViewCollection.AddRange(new BaseView[] { viewGastos });
            //
            // viewGastos
            //
            viewGastos.GridControl = gridGastos;
            viewGastos.Name = "viewGastos";
            viewGastos.OptionsBehavior.Editable = false;
            viewGastos.OptionsView.ShowGroupPanel = false;
            viewGastos.FocusedRowChanged += viewGastos_FocusedRowChanged;
            //
            // lblCandidatos
            //
            lblCandidatos.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblCandidatos.Dock = DockStyle.Fill;
            lblCandidatos.Margin = new Padding(3, 6, 3, 6);
            lblCandidatos.Name = "lblCandidatos";
            lblCandidatos.Size = new Size(962, 13);
            lblCandidatos.TabIndex = 3;
            lblCandidatos.Text = "Comprobantes del SAT que pueden ser su factura";
            //
            // gridCandidatos
            //
            gridCandidatos.Dock = DockStyle.Fill;
            gridCandidatos.MainView = viewCandidatos;
            gridCandidatos.MinimumSize = new Size(0, 110);
            gridCandidatos.Name = "gridCandidatos";
            gridCandidatos.Size = new Size(962, 150);
            gridCandidatos.TabIndex = 4;
            gridCandidatos.ViewCollection.AddRange(new BaseView[] { viewCandidatos });
            //
            // viewCandidatos
            //
            viewCandidatos.GridControl = gridCandidatos;
            viewCandidatos.Name = "viewCandidatos";
            viewCandidatos.OptionsBehavior.Editable = false;
            viewCandidatos.OptionsView.ShowGroupPanel = false;
            viewCandidatos.DoubleClick += viewCandidatos_DoubleClick;
            //
            // flpRelacionar
            //
            flpRelacionar.AutoSize = true;
            flpRelacionar.Controls.Add(btnRelacionar);
            flpRelacionar.Controls.Add(btnQuitar);
            flpRelacionar.Dock = DockStyle.Fill;
            flpRelacionar.Name = "flpRelacionar";
            flpRelacionar.Size = new Size(962, 36);
            flpRelacionar.TabIndex = 5;
            //
            // btnRelacionar
            //
            btnRelacionar.Margin = new Padding(3, 3, 3, 3);
            btnRelacionar.Name = "btnRelacionar";
            btnRelacionar.Size = new Size(320, 30);
            btnRelacionar.TabIndex = 0;
            btnRelacionar.Text = "Relacionar el comprobante elegido con el gasto";
            btnRelacionar.Click += btnRelacionar_Click;
            //
            // btnQuitar
            //
            btnQuitar.Margin = new Padding(3, 3, 3, 3);
            btnQuitar.Name = "btnQuitar";
            btnQuitar.Size = new Size(200, 30);
            btnQuitar.TabIndex = 1;
            btnQuitar.Text = "Quitar la relación elegida";
            btnQuitar.Click += btnQuitar_Click;
            //
            // lblRelaciones
            //
            lblRelaciones.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblRelaciones.Dock = DockStyle.Fill;
            lblRelaciones.Margin = new Padding(3, 6, 3, 6);
            lblRelaciones.Name = "lblRelaciones";
            lblRelaciones.Size = new Size(962, 13);
            lblRelaciones.TabIndex = 6;
            lblRelaciones.Text = "Relaciones por aplicar";
            //
            // gridRelaciones
            //
            gridRelaciones.Dock = DockStyle.Fill;
            gridRelaciones.MainView = viewRelaciones;
            gridRelaciones.MinimumSize = new Size(0, 110);
            gridRelaciones.Name = "gridRelaciones";
            gridRelaciones.Size = new Size(962, 150);
            gridRelaciones.TabIndex = 7;
            gridRelaciones.ViewCollection.AddRange(new BaseView[] { viewRelaciones });
            //
            // viewRelaciones
            //
            viewRelaciones.GridControl = gridRelaciones;
            viewRelaciones.Name = "viewRelaciones";
            viewRelaciones.OptionsView.ShowGroupPanel = false;
            //
            // lblResumen
            //
            lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblResumen.Dock = DockStyle.Fill;
            lblResumen.Margin = new Padding(3, 6, 3, 6);
            lblResumen.Name = "lblResumen";
            lblResumen.Size = new Size(962, 13);
            lblResumen.TabIndex = 8;
            lblResumen.Text = " ";
            //
            // flpBotones
            //
            flpBotones.AutoSize = true;
            flpBotones.Controls.Add(btnCerrar);
            flpBotones.Controls.Add(btnAplicar);
            flpBotones.Dock = DockStyle.Fill;
            flpBotones.FlowDirection = FlowDirection.RightToLeft;
            flpBotones.Name = "flpBotones";
            flpBotones.Size = new Size(962, 36);
            flpBotones.TabIndex = 9;
            //
            // btnCerrar
            //
            btnCerrar.Margin = new Padding(3, 3, 3, 3);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(110, 30);
            btnCerrar.TabIndex = 0;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            //
            // btnAplicar
            //
            btnAplicar.Margin = new Padding(3, 3, 3, 3);
            btnAplicar.Name = "btnAplicar";
            btnAplicar.Size = new Size(230, 30);
            btnAplicar.TabIndex = 1;
            btnAplicar.Text = "Aplicar las relaciones marcadas";
            btnAplicar.Click += btnAplicar_Click;
            //
            // FrmRelacionarCfdiGastos
            //
            ClientSize = new Size(1000, 640);
            Controls.Add(tlpPrincipal);
            MinimumSize = new Size(640, 480);
            Name = "FrmRelacionarCfdiGastos";
            Text = "Folios fiscales de gastos desde la descarga del SAT";
            Load += FrmRelacionarCfdiGastos_Load;
            tlpPrincipal.ResumeLayout(false);
            tlpPrincipal.PerformLayout();
            flpRelacionar.ResumeLayout(false);
            flpRelacionar.PerformLayout();
            flpBotones.ResumeLayout(false);
            flpBotones.PerformLayout();
            ((ISupportInitialize)gridGastos).EndInit();
            ((ISupportInitialize)viewGastos).EndInit();
            ((ISupportInitialize)gridCandidatos).EndInit();
            ((ISupportInitialize)viewCandidatos).EndInit();
            ((ISupportInitialize)gridRelaciones).EndInit();
            ((ISupportInitialize)viewRelaciones).EndInit();
            ResumeLayout(false);
        }
    }
}
