/*
 * Reconciles one bank account's statement rows against that bank's ledger entries, with every read
 * and write delegated to ConciliacionBancariaService and to dialog forms. On load it checks access
 * and schema, fills the account lookup and presets the last 30 days. Consultar fills the upper
 * grid and the status totals. Focusing a row runs CargarCandidatos, which fills _candidatos and
 * the lower grid. ActualizarBotones enables each action from the row's Estado. Every action ends
 * by calling Consultar again, usually refocusing the same row id, and changing the account clears
 * both grids until the next query.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Contabilidad;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using IxriZo.Reportes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Bancos
{
    /// <summary>
    /// Conciliación bancaria: el renglón que está en el estado de cuenta y que ya se contabilizó,
    /// ligado a su partida del libro. Paralela a la del corte de caja: aquélla es del corte
    /// contra su depósito; ésta, del estado de cuenta contra el libro, y convive con ella.
    ///
    /// Dos grillas: arriba el estado de cuenta del periodo (vista anónima, sin editor) y debajo,
    /// al elegir un renglón, las partidas del libro del banco que le corresponden. Todo va por
    /// ConciliacionBancariaService: la pantalla no implementa nada.
    /// </summary>
    public class FrmConciliacionBancaria : XtraForm
    {
        /// <summary>
        /// Designer container; it is released in Dispose when the form is disposed.
        /// </summary>
        private System.ComponentModel.IContainer components;

        // Banda de filtros.
        private BandaContable _banda;
        /// <summary>
        /// Filter band pieces: each FlowLayoutPanel pairs a caption with its editor so the band
        /// lays them out as one unit.
        /// </summary>
        private FlowLayoutPanel _piezaCuenta;
        private LabelControl _lblCuenta;
        private LookUpEdit _lkpCuenta;
        private FlowLayoutPanel _piezaDesde;
        private LabelControl _lblDesde;
        private DateEdit _dtDesde;
        private FlowLayoutPanel _piezaHasta;
        private LabelControl _lblHasta;
        private DateEdit _dtHasta;
        /// <summary>
        /// Starts checked in the designer; its value goes straight to the service as the
        /// pending-only flag of Movimientos.
        /// </summary>
        private CheckEdit _chkPendientes;
        private SimpleButton _btnConsultar;
        private SimpleButton _btnImportar;
        private SimpleButton _btnCapturar;
        /// <summary>
        /// Vertical split: statement grid above, candidate ledger entries with their label and
        /// action buttons below.
        /// </summary>
        private SplitContainerControl _split;
        private GridControl _gridMov;
        private GridView _vistaMov;
        private LabelControl _lblLibro;
        private GridControl _gridLibro;
        private GridView _vistaLibro;
        /// <summary>
        /// Holds the four row actions, whose Enabled state ActualizarBotones recomputes after every
        /// focus, selection or query change.
        /// </summary>
        private FlowLayoutPanel _acciones;
        private SimpleButton _btnLigar;
        private SimpleButton _btnAsiento;
        private SimpleButton _btnDesconciliar;
        private SimpleButton _btnBaja;
        /// <summary>
        /// Status line that Consultar fills with the still-unreconciled totals of both sides, or
        /// with the reason no query ran.
        /// </summary>
        private LabelControl _lblEstado;

        /// <summary>
        /// Fixed Mexican Spanish culture so the N2 amounts in the labels keep the same separators
        /// whatever the thread culture is.
        /// </summary>
        private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-MX");

        /// <summary>Las partidas del libro ofrecidas para el renglón de arriba, en el mismo orden de la grilla.</summary>
        private IReadOnlyList<CandidatoLiga> _candidatos = Array.Empty<CandidatoLiga>();

        public FrmConciliacionBancaria()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it configures the grid views and lookup
            // the designer has just created.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            GridViewHelper.AplicarTodasMejoras(_vistaMov);
            GridViewHelper.AplicarTodasMejoras(_vistaLibro);

            // The lookup shows Etiqueta and stores IdCuentaBancaria, so EditValue is the account
            // id that the Cuenta property reads.
            _lkpCuenta.Properties.DisplayMember = "Etiqueta";
            _lkpCuenta.Properties.ValueMember = "IdCuentaBancaria";
            _lkpCuenta.Properties.Columns.Add(new LookUpColumnInfo("Etiqueta", "Cuenta"));
        }

        private void FrmConciliacionBancaria_Load(object sender, EventArgs e)
        {
            // When either check returns true, the handler stops here and nothing is loaded or
            // queried.
            if (BancosAcceso.CerrarSiNoProcede(this)) return;
            if (ConciliacionUi.CerrarSinEsquema(this)) return;

            // Time is stripped so the range is whole days, e.g. today at 17:40 becomes today at
            // 00:00 and Desde becomes 30 days earlier.
            var hoy = Configuracion.HorarioSistema.Ahora().Date;
            // Últimos 30 días. El mes no, porque en la quincena o en el fin de mes la cuenta es
            // mayor que cualquier mes y el renglón con el que se va a conciliar queda afuera y hay
            // que estar ampliando el periodo a cada rato.
            _dtDesde.DateTime = hoy.AddDays(-30);
            _dtHasta.DateTime = hoy;

            try
            {
                // A failure here is only written to the debug log: the form stays open with an
                // empty lookup and Consultar later reports that no account is chosen.
                var cuentas = ChequeService.Cuentas(soloActivas: true);
                _lkpCuenta.Properties.DataSource = cuentas;
                // Una sola cuenta activa: se elige sola (misma regla que el depósito en el corte).
                if (cuentas.Count(c => c.Activo) == 1)
                    _lkpCuenta.EditValue = cuentas.First(c => c.Activo).IdCuentaBancaria;
                // The cuentas.Count == 0 case leaves the lookup empty, and this message says where
                // to create an account.
                if (cuentas.Count == 0)
                    _lblEstado.Text = "No hay ninguna cuenta bancaria. Dé de alta la cuenta en " +
                        "Catálogos → Cuentas bancarias.";
            }
            catch (Exception ex) { AppLogger.Debug("[FrmConciliacionBancaria] cuentas: " + ex.Message); }

            // With no account chosen yet, this leaves every row action disabled and also disables
            // import and capture.
            ActualizarBotones();
        }

        /// <summary>
        /// Null when the lookup is empty or holds anything other than an int, so each caller can
        /// bail out with one pattern test.
        /// </summary>
        private int? Cuenta => _lkpCuenta.EditValue is int v ? v : (int?)null;

        /// <summary>
        /// Attached to the account lookup's EditValueChanged in the designer, so the automatic pick
        /// in Load also passes through here.
        /// </summary>
        private void Filtros_EditValueChanged(object sender, EventArgs e)
        {
            // Cambiar cuenta o periodo con resultados a la vista confunde más de lo que ayuda:
            // hay que volver a consultar para que lo que se ve sea lo que está pedido.
            _gridMov.DataSource = null;
            _gridLibro.DataSource = null;
            // Cleared together with the lower grid so a later Ligar can never map a selection
            // against entries of another account.
            _candidatos = Array.Empty<CandidatoLiga>();
            ActualizarBotones();
        }

        private void BtnConsultar_Click(object sender, EventArgs e) => Consultar();

        // `enfocar` mantiene el renglón en pantalla después de conciliar: sin eso, la lista se
        // reordena y el usuario tiene que buscar otra vez el que acaba de tocar.
        private void Consultar(int? enfocar = null)
        {
            // Binds the nullable id to a plain int; with no account the method only sets the
            // status text and leaves the grids untouched.
            if (Cuenta is not { } cuenta)
            {
                _lblEstado.Text = "Elija la cuenta bancaria.";
                return;
            }
            var desde = _dtDesde.DateTime.Date;
            var hasta = _dtHasta.DateTime.Date;
            // Equal dates are allowed and give a one-day range; only a strictly earlier Hasta is
            // rejected.
            if (hasta < desde)
            {
                _lblEstado.Text = "El rango está al revés: «Hasta» es anterior a «Desde».";
                return;
            }

            try
            {
                Cursor = Cursors.WaitCursor;
                DataTable dt = ConciliacionBancariaService.Movimientos(cuenta, desde, hasta, _chkPendientes.Checked);
                _gridMov.DataSource = dt;
                // Columns are rebuilt from the DataTable on each query, so Formatear has to run
                // after this call, or captions and formats would be lost.
                _vistaMov.PopulateColumns();
                Formatear(_vistaMov, new Dictionary<string, string>
                {
                    ["Descripcion"] = "Descripción",
                    ["Cargo"] = "Cargo (salió)",
                    ["Abono"] = "Abono (entró)",
                    ["Conciliado"] = "Conciliado",
                    ["PorConciliar"] = "Por conciliar",
                    ["Poliza"] = "Póliza de la conciliación",
                }, "Id");

                // Se vuelve a enfocar el renglón pedido.
                if (enfocar is int id)
                    for (int i = 0; i < _vistaMov.DataRowCount; i++)
                        if (Convert.ToInt32(_vistaMov.GetRowCellValue(i, "Id")) == id)
                        { _vistaMov.FocusedRowHandle = i; break; }

                // El cuadre contra el libro es por periodo y por cuenta: todos los renglones y las
                // partidas de la cuenta. Los totales que se muestran son los que faltan: lo que el
                // banco dice y el libro no, y lo que el libro lleva y el banco no.
                string cuentaContable = ConciliacionBancariaService.CuentaContable(cuenta, out bool propia);
                // Ledger side of the totals: entries of the same account and period that still
                // have an amount left to link.
                var libro = ConciliacionBancariaService.PartidasSinConciliar(cuenta, desde, hasta);
                // Bank side of the totals is recomputed from the grid's own table, skipping rows
                // already marked Conciliado.
                var delBanco = dt.AsEnumerable().Where(r => r.Field<string>("Estado") != "Conciliado").ToList();

                // Sums PorConciliar, not the full amount. Example: an Abono row of 500 with 200
                // still open adds 200 to "entraron". A Cargo row of 300 that is untouched adds 300
                // to "salieron".
                _lblEstado.Text =
                    (cuentaContable == null
                        ? "La cuenta no tiene cuenta contable y el catálogo no tiene el rol BANCOS: no hay contra qué " +
                          "conciliar. "
                        : propia
                            ? ""
                            : $"Esta cuenta no tiene su propia cuenta contable: se concilia contra {cuentaContable} " +
                              "(rol BANCOS), que comparten las cuentas sin la suya. ") +
                    $"Del banco faltan por conciliar {delBanco.Count} renglón(es): entraron $ " +
                    $"{delBanco.Sum(r => r.Field<decimal>("Abono") > 0 ? r.Field<decimal>("PorConciliar") : 0).ToString("N2", Es)} " +
                    $"y salieron $ " +
                    $"{delBanco.Sum(r => r.Field<decimal>("Cargo") > 0 ? r.Field<decimal>("PorConciliar") : 0).ToString("N2", Es)}. " +
                    $"Del libro, {libro.Count} partida(s) del periodo siguen sin su renglón del banco " +
                    $"($ {libro.Where(p => p.Entra).Sum(p => p.PorLigar).ToString("N2", Es)} de entradas y " +
                    $"$ {libro.Where(p => !p.Entra).Sum(p => p.PorLigar).ToString("N2", Es)} de salidas).";
            }
            catch (Exception ex)
            {
                // The error is shown, but the grid keeps whatever was assigned before the
                // exception. The candidate refresh after finally still runs.
                XtraMessageBox.Show(this, "No se pudo consultar:\n" + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { Cursor = Cursors.Default; }

            // Runs whether or not the query succeeded, so the lower grid always matches the
            // currently focused upper row.
            CargarCandidatos();
        }

        /// <summary>Formato y títulos en español; los importes, con dos decimales.</summary>
        private static void Formatear(GridView vista, Dictionary<string, string> titulos, string oculta)
        {
            // Columns not named in titulos keep their field name as caption. The oculta column is
            // hidden before any caption or format is applied.
            foreach (GridColumn c in vista.Columns)
            {
                if (c.FieldName == oculta) { c.Visible = false; continue; }
                if (titulos.TryGetValue(c.FieldName, out var cap)) c.Caption = cap;
                // Only decimal columns get N2; int and bool columns keep the grid's default
                // display.
                if (c.ColumnType == typeof(decimal))
                {
                    c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    c.DisplayFormat.FormatString = "N2";
                }
            }
            // Widths are refit after captions change, because the Spanish captions are often
            // longer than the field names.
            vista.BestFitColumns();
        }

        // ── Selección ────────────────────────────────────────────────────

        /// <summary>El renglón del banco que está elegido, o null.</summary>
        private DataRow Renglon
        {
            get
            {
                // Negative handles mean no focused data row, and a null DataSource means the grids
                // were cleared by a filter change; both give null.
                if (_vistaMov.FocusedRowHandle < 0 || _gridMov.DataSource == null) return null;
                return _vistaMov.GetDataRow(_vistaMov.FocusedRowHandle);
            }
        }

        private void VistaMov_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e) => CargarCandidatos();

        /// <summary>
        /// Arma las partidas del libro que le corresponden al renglón elegido. Ofrecerlo todo
        /// dejaría al usuario buscar a mano una aguja entre el contable entero del banco.
        /// </summary>
        private void CargarCandidatos()
        {
            // Cleared before the service call, so a failure leaves no stale candidates behind for
            // Ligar to use.
            _candidatos = Array.Empty<CandidatoLiga>();
            _gridLibro.DataSource = null;

            var fila = Renglon;
            // Candidates are looked up only for a row that is not yet Conciliado and only while an
            // account is chosen.
            if (fila != null && Cuenta is { } cuenta && fila.Field<string>("Estado") != "Conciliado")
            {
                try
                {
                    // The 10 passed here is the same figure the empty-result message quotes as
                    // days around the row.
                    _candidatos = ConciliacionBancariaService.Candidatos(
                        cuenta, Convert.ToInt32(fila["Id"]), 10);
                    // Builds a plain DataTable so PopulateColumns and Formatear can treat this
                    // grid like the upper one. IdPartida carries the key that BtnLigar maps back
                    // to _candidatos.
                    DataTable dtp = new DataTable();
                    dtp.Columns.Add("IdPartida", typeof(int));
                    dtp.Columns.Add("Fecha", typeof(DateTime));
                    dtp.Columns.Add("Poliza", typeof(string));
                    dtp.Columns.Add("Concepto", typeof(string));
                    dtp.Columns.Add("Importe", typeof(decimal));
                    dtp.Columns.Add("PorConciliar", typeof(decimal));
                    dtp.Columns.Add("ImporteExacto", typeof(bool));
                    dtp.Columns.Add("Dias", typeof(int));
                    foreach (var c in _candidatos)
                        dtp.Rows.Add(c.Partida.IdPartida, c.Partida.Fecha, c.Partida.Folio, c.Partida.Concepto,
                            c.Partida.Monto, c.Partida.PorLigar, c.ImporteExacto, c.DiasDeDiferencia);

                    _gridLibro.DataSource = dtp;
                    _vistaLibro.PopulateColumns();
                    Formatear(_vistaLibro, new Dictionary<string, string>
                    {
                        ["Poliza"] = "Póliza",
                        ["PorConciliar"] = "Por conciliar",
                        ["ImporteExacto"] = "Importe exacto",
                        ["Dias"] = "Días de diferencia",
                    }, "IdPartida");

                    // The amount still open on the bank row, quoted in both messages so the user
                    // can compare it with the marked entries.
                    decimal faltan = fila.Field<decimal>("PorConciliar");
                    _lblLibro.Text = _candidatos.Count == 0
                        ? $"Ninguna partida del libro de 10 días alrededor le corresponde a este renglón " +
                          $"($ {faltan.ToString("N2", Es)}). Si es una liquidación de la terminal o un cargo del banco, " +
                          "use «Liquidación o cargo del banco…»; " +
                          "si falta en el libro, captúrelo y vuelva a consultar."
                        : $"Partidas del libro para este renglón (le faltan $ {faltan.ToString("N2", Es)}): " +
                          "marque las que le corresponden y presione «Conciliar con lo marcado».";
                }
                catch (Exception ex) { _lblLibro.Text = "No se pudieron leer las partidas del libro: " + ex.Message; }
            }
            else
            {
                // Reached when no row is focused, when the row is already reconciled, or when no
                // account is chosen.
                _lblLibro.Text = Renglon == null
                    ? "Elija un renglón del banco: aquí salen las partidas del libro con las que se puede conciliar."
                    : "Este renglón ya está conciliado.";
            }

            ActualizarBotones();
        }

        private void VistaLibro_SelectionChanged(object sender, DevExpress.Data.SelectionChangedEventArgs e) =>
            ActualizarBotones();

        private void ActualizarBotones()
        {
            var fila = Renglon;
            string estado = fila?.Field<string>("Estado") ?? "";
            // Estado is empty when no row is focused, so every row action is off. Conciliar also
            // needs at least one marked ledger entry.
            _btnLigar.Enabled = (estado == "Pendiente" || estado == "Parcial") && _vistaLibro.SelectedRowsCount > 0;
            _btnAsiento.Enabled = estado == "Pendiente";
            _btnBaja.Enabled = estado == "Pendiente";
            // Only rows with something already linked (Parcial or Conciliado) can be unlinked, and
            // only untouched Pendiente rows can get a bank entry or be dropped.
            _btnDesconciliar.Enabled = estado == "Parcial" || estado == "Conciliado";
            // Sin cuenta elegida no se puede ni importar ni capturar.
            _btnImportar.Enabled = _btnCapturar.Enabled = Cuenta != null;
        }

        // ── Acciones ─────────────────────────────────────────────────────

        private void BtnLigar_Click(object sender, EventArgs e)
        {
            if (Cuenta is not { } cuenta || Renglon is not { } fila) return;
            int id = Convert.ToInt32(fila["Id"]);
            decimal faltan = fila.Field<decimal>("PorConciliar");

            // De arriba abajo, llenando cada partida; lo que no cabe queda como parte.
            var seleccion = _vistaLibro.GetSelectedRows()
                .Where(h => h >= 0)
                .OrderBy(h => h)
                .Select(h => Convert.ToInt32(_vistaLibro.GetRowCellValue(h, "IdPartida")))
                .Select(idp => _candidatos.First(c => c.Partida.IdPartida == idp).Partida)
                .ToList();

            var ligas = new List<(int idp, decimal monto)>();
            // Greedy fill. Example: 1,000 open and marked entries with 600 and 700 left become
            // links of 600 and 400. A third marked entry is skipped once resto reaches 0.
            decimal resto = faltan;
            foreach (var p in seleccion)
            {
                if (resto <= 0) break;
                decimal tomar = Math.Min(resto, p.PorLigar);
                ligas.Add((p.IdPartida, tomar));
                resto -= tomar;
            }
            // Nothing to link when the row has no open amount or the marked entries have nothing
            // left.
            if (ligas.Count == 0) return;

            // Example: one entry of 600 against 1,000 open leaves resto 400. The user must confirm
            // a partial reconciliation of 600, with No as the default button.
            if (resto > 0 && XtraMessageBox.Show(this,
                    $"Lo marcado suma $ {(faltan - resto).ToString("N2", Es)} y al renglón le faltan " +
                    $"$ {faltan.ToString("N2", Es)}: quedará conciliado en PARTE " +
                    "y lo que falte se concilia después.\n\n¿Continuar?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // Permission is checked only after the amounts are settled and confirmed, and just
            // before the service writes.
            if (!ConciliacionUi.Permiso(this, "Conciliar un renglón del banco")) return;
            bool ok = Ejecutar(() => ConciliacionBancariaService.Ligar(cuenta, id, ligas));
            // The row is refocused only on success; on failure Ejecutar has already shown the
            // reason and the grid stays as it was.
            if (ok) Consultar(enfocar: id);
        }

        private void BtnAsiento_Click(object sender, EventArgs e)
        {
            if (Cuenta is not { } cuenta || Renglon is not { } fila) return;
            int id = Convert.ToInt32(fila["Id"]);
            // The dialog gets the row's own date, description and amounts. A null description is
            // passed as an empty string.
            using var frm = new FrmAsientoBanco(cuenta, id,
                fila.Field<DateTime>("Fecha"), fila.Field<string>("Descripcion") ?? "",
                fila.Field<decimal>("Cargo"), fila.Field<decimal>("Abono"));
            if (frm.ShowDialog(this) == DialogResult.OK) Consultar(enfocar: id);
        }

        private void BtnDesconciliar_Click(object sender, EventArgs e)
        {
            if (Renglon is not { } fila) return;
            int id = Convert.ToInt32(fila["Id"]);
            if (!ConciliacionUi.Permiso(this, "Desconciliar un renglón del banco")) return;

            // A null result means the user cancelled, and nothing happens. An empty reason is
            // passed through to the service as typed.
            string motivo = XtraInputBox.Show(this,
                "Motivo para desconciliar el renglón (si la conciliación escribió su póliza, se anula):",
                Text, "");
            if (motivo == null) return;
            if (Ejecutar(() => ConciliacionBancariaService.Desconciliar(id, motivo))) Consultar(enfocar: id);
        }

        private void BtnBaja_Click(object sender, EventArgs e)
        {
            if (Renglon is not { } fila) return;
            int id = Convert.ToInt32(fila["Id"]);
            if (!ConciliacionUi.Permiso(this, "Dar de baja un renglón del estado de cuenta")) return;

            string motivo = XtraInputBox.Show(this,
                "Motivo de la baja del renglón (capturado o importado por error):", Text, "");
            if (motivo == null) return;
            // Refreshes without refocusing, since the dropped row is expected to leave the list.
            if (Ejecutar(() => ConciliacionBancariaService.DarDeBaja(id, motivo))) Consultar();
        }

        private void BtnImportar_Click(object sender, EventArgs e)
        {
            if (Cuenta is not { } cuenta) return;
            // A successful import can add many rows, so the list is reloaded without focusing any
            // of them.
            using var frm = new FrmImportarEstadoCuenta(cuenta);
            if (frm.ShowDialog(this) == DialogResult.OK) Consultar();
        }

        /// <summary>
        /// Renglón a mano, para una cuenta que no tiene estado de cuenta de donde importar.
        /// </summary>
        private void BtnCapturar_Click(object sender, EventArgs e)
        {
            if (Cuenta is not { } cuenta) return;
            using var frm = new FrmCapturaMovimientoBancario(cuenta);
            // Refocuses on the id the capture dialog exposes after OK, so the new row is ready to
            // reconcile.
            if (frm.ShowDialog(this) == DialogResult.OK) Consultar(enfocar: frm.IdMovimiento);
        }

        /// <summary>
        /// Ejecuta una acción que mueve dinero o deja rastro en el libro. Muestra el detalle de la
        /// excepción: no hay nada peor para conciliar que un mensaje de conexión que oculta el
        /// motivo real del rechazo.
        /// </summary>
        private bool Ejecutar(Action accion)
        {
            try
            {
                // The wait cursor is restored in finally on every path, including both catch
                // branches.
                Cursor = Cursors.WaitCursor;
                accion();
                return true;
            }
            // Las de validación traen el motivo en lenguaje de negocio: van tal cual y sin log de
            // error (no son una falla del programa).
            catch (InvalidOperationException ex)
            {
                // Shown as information and not logged: the service's validation refusals arrive as
                // this exception type carrying a business reason.
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // Cualquier otra SÍ es una falla: se registra y se muestra con su motivo.
            catch (Exception ex)
            {
                // Every other exception type is logged with its stack and shown with its message,
                // and false tells the caller not to refresh.
                AppLogger.Error("[FrmConciliacionBancaria] " + ex.Message, ex);
                XtraMessageBox.Show(this,
                    "No se pudo; no cambió nada.\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally { Cursor = Cursors.Default; }
        }

        protected override void Dispose(bool disposing)
        {
            // Standard designer dispose: the components container is released before the base
            // form.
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
            this._banda = new IxriZo.Contabilidad.BandaContable();
            this._piezaCuenta = new System.Windows.Forms.FlowLayoutPanel();
            this._lblCuenta = new DevExpress.XtraEditors.LabelControl();
            this._lkpCuenta = new DevExpress.XtraEditors.LookUpEdit();
            this._piezaDesde = new System.Windows.Forms.FlowLayoutPanel();
            this._lblDesde = new DevExpress.XtraEditors.LabelControl();
            this._dtDesde = new DevExpress.XtraEditors.DateEdit();
            this._piezaHasta = new System.Windows.Forms.FlowLayoutPanel();
            this._lblHasta = new DevExpress.XtraEditors.LabelControl();
            this._dtHasta = new DevExpress.XtraEditors.DateEdit();
            this._chkPendientes = new DevExpress.XtraEditors.CheckEdit();
            this._btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            this._btnImportar = new DevExpress.XtraEditors.SimpleButton();
            this._btnCapturar = new DevExpress.XtraEditors.SimpleButton();
            this._split = new DevExpress.XtraEditors.SplitContainerControl();
            this._gridMov = new DevExpress.XtraGrid.GridControl();
            this._vistaMov = new DevExpress.XtraGrid.Views.Grid.GridView();
            this._lblLibro = new DevExpress.XtraEditors.LabelControl();
            this._gridLibro = new DevExpress.XtraGrid.GridControl();
            this._vistaLibro = new DevExpress.XtraGrid.Views.Grid.GridView();
            this._acciones = new System.Windows.Forms.FlowLayoutPanel();
            this._btnLigar = new DevExpress.XtraEditors.SimpleButton();
            this._btnAsiento = new DevExpress.XtraEditors.SimpleButton();
            this._btnDesconciliar = new DevExpress.XtraEditors.SimpleButton();
            this._btnBaja = new DevExpress.XtraEditors.SimpleButton();
            this._lblEstado = new DevExpress.XtraEditors.LabelControl();
            this._banda.SuspendLayout();
            this._piezaCuenta.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._lkpCuenta.Properties)).BeginInit();
            this._piezaDesde.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties)).BeginInit();
            this._piezaHasta.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._chkPendientes.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._split)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._split.Panel1)).BeginInit();
            this._split.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._split.Panel2)).BeginInit();
            this._split.Panel2.SuspendLayout();
            this._split.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._gridMov)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._vistaMov)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._gridLibro)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._vistaLibro)).BeginInit();
            this._acciones.SuspendLayout();
            this.SuspendLayout();
            // 
            // _banda
            // 
            this._banda.Controls.Add(this._piezaCuenta);
            this._banda.Controls.Add(this._piezaDesde);
            this._banda.Controls.Add(this._piezaHasta);
            this._banda.Controls.Add(this._chkPendientes);
            this._banda.Controls.Add(this._btnConsultar);
            this._banda.Controls.Add(this._btnImportar);
            this._banda.Controls.Add(this._btnCapturar);
            this._banda.Location = new System.Drawing.Point(0, 0);
            this._banda.Name = "_banda";
            this._banda.Size = new System.Drawing.Size(1000, 41);
            this._banda.TabIndex = 0;
            // 
            // _piezaCuenta
            // 
            this._piezaCuenta.AutoSize = true;
            this._piezaCuenta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._piezaCuenta.Controls.Add(this._lblCuenta);
            this._piezaCuenta.Controls.Add(this._lkpCuenta);
            this._piezaCuenta.Location = new System.Drawing.Point(8, 6);
            this._piezaCuenta.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            this._piezaCuenta.Name = "_piezaCuenta";
            this._piezaCuenta.Size = new System.Drawing.Size(320, 25);
            this._piezaCuenta.TabIndex = 0;
            this._piezaCuenta.WrapContents = false;
            // 
            // _lblCuenta
            // 
            this._lblCuenta.Location = new System.Drawing.Point(0, 5);
            this._lblCuenta.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            this._lblCuenta.Name = "_lblCuenta";
            this._lblCuenta.TabIndex = 0;
            this._lblCuenta.Text = "Cuenta:";
            // 
            // _lkpCuenta
            // 
            this._lkpCuenta.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            this._lkpCuenta.Name = "_lkpCuenta";
            this._lkpCuenta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this._lkpCuenta.Properties.NullText = "(elija la cuenta bancaria)";
            this._lkpCuenta.Properties.ShowHeader = false;
            this._lkpCuenta.EditValueChanged += new System.EventHandler(this.Filtros_EditValueChanged);
            this._lkpCuenta.Size = new System.Drawing.Size(260, 20);
            this._lkpCuenta.TabIndex = 1;
            // 
            // _piezaDesde
            // 
            this._piezaDesde.AutoSize = true;
            this._piezaDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._piezaDesde.Controls.Add(this._lblDesde);
            this._piezaDesde.Controls.Add(this._dtDesde);
            this._piezaDesde.Location = new System.Drawing.Point(340, 6);
            this._piezaDesde.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            this._piezaDesde.Name = "_piezaDesde";
            this._piezaDesde.Size = new System.Drawing.Size(176, 25);
            this._piezaDesde.TabIndex = 1;
            this._piezaDesde.WrapContents = false;
            // 
            // _lblDesde
            // 
            this._lblDesde.Location = new System.Drawing.Point(0, 5);
            this._lblDesde.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            this._lblDesde.Name = "_lblDesde";
            this._lblDesde.TabIndex = 0;
            this._lblDesde.Text = "Desde:";
            // 
            // _dtDesde
            // 
            this._dtDesde.EditValue = null;
            this._dtDesde.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            this._dtDesde.Name = "_dtDesde";
            this._dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this._dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this._dtDesde.Size = new System.Drawing.Size(116, 20);
            this._dtDesde.TabIndex = 1;
            // 
            // _piezaHasta
            // 
            this._piezaHasta.AutoSize = true;
            this._piezaHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._piezaHasta.Controls.Add(this._lblHasta);
            this._piezaHasta.Controls.Add(this._dtHasta);
            this._piezaHasta.Location = new System.Drawing.Point(520, 6);
            this._piezaHasta.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            this._piezaHasta.Name = "_piezaHasta";
            this._piezaHasta.Size = new System.Drawing.Size(176, 25);
            this._piezaHasta.TabIndex = 2;
            this._piezaHasta.WrapContents = false;
            // 
            // _lblHasta
            // 
            this._lblHasta.Location = new System.Drawing.Point(0, 5);
            this._lblHasta.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            this._lblHasta.Name = "_lblHasta";
            this._lblHasta.TabIndex = 0;
            this._lblHasta.Text = "Hasta:";
            // 
            // _dtHasta
            // 
            this._dtHasta.EditValue = null;
            this._dtHasta.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            this._dtHasta.Name = "_dtHasta";
            this._dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this._dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this._dtHasta.Size = new System.Drawing.Size(116, 20);
            this._dtHasta.TabIndex = 1;
            // 
            // _chkPendientes
            // 
            this._chkPendientes.EditValue = true;
            this._chkPendientes.Margin = new System.Windows.Forms.Padding(0, 4, 10, 4);
            this._chkPendientes.Name = "_chkPendientes";
            this._chkPendientes.Properties.Caption = "Solo lo que falta conciliar";
            this._chkPendientes.Size = new System.Drawing.Size(180, 20);
            this._chkPendientes.TabIndex = 3;
            // 
            // _btnConsultar
            // 
            this._btnConsultar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            this._btnConsultar.Name = "_btnConsultar";
            this._btnConsultar.Size = new System.Drawing.Size(90, 23);
            this._btnConsultar.TabIndex = 4;
            this._btnConsultar.Text = "Consultar";
            this._btnConsultar.Click += new System.EventHandler(this.BtnConsultar_Click);
            // 
            // _btnImportar
            // 
            this._btnImportar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            this._btnImportar.Name = "_btnImportar";
            this._btnImportar.Size = new System.Drawing.Size(170, 23);
            this._btnImportar.TabIndex = 5;
            this._btnImportar.Text = "Importar estado de cuenta…";
            this._btnImportar.Click += new System.EventHandler(this.BtnImportar_Click);
            // 
            // _btnCapturar
            // 
            this._btnCapturar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            this._btnCapturar.Name = "_btnCapturar";
            this._btnCapturar.Size = new System.Drawing.Size(130, 23);
            this._btnCapturar.TabIndex = 6;
            this._btnCapturar.Text = "Capturar renglón…";
            this._btnCapturar.Click += new System.EventHandler(this.BtnCapturar_Click);
            // 
            // _split
            // 
            this._split.Dock = System.Windows.Forms.DockStyle.Fill;
            this._split.Horizontal = false;
            this._split.Name = "_split";
            this._split.Panel1.Controls.Add(this._gridMov);
            this._split.Panel1.MinSize = 120;
            this._split.Panel2.Controls.Add(this._gridLibro);
            this._split.Panel2.Controls.Add(this._lblLibro);
            this._split.Panel2.Controls.Add(this._acciones);
            this._split.Panel2.MinSize = 160;
            this._split.Size = new System.Drawing.Size(1000, 527);
            this._split.SplitterPosition = 260;
            this._split.TabIndex = 1;
            // 
            // _gridMov
            // 
            this._gridMov.Dock = System.Windows.Forms.DockStyle.Fill;
            this._gridMov.MainView = this._vistaMov;
            this._gridMov.Name = "_gridMov";
            this._gridMov.Size = new System.Drawing.Size(1000, 250);
            this._gridMov.TabIndex = 0;
            this._gridMov.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._vistaMov });
            // 
            // _vistaMov
            // 
            this._vistaMov.GridControl = this._gridMov;
            this._vistaMov.Name = "_vistaMov";
            this._vistaMov.OptionsBehavior.Editable = false;
            this._vistaMov.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.VistaMov_FocusedRowChanged);
            // 
            // _lblLibro
            // 
            this._lblLibro.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblLibro.Dock = System.Windows.Forms.DockStyle.Top;
            this._lblLibro.Name = "_lblLibro";
            this._lblLibro.Padding = new System.Windows.Forms.Padding(8, 6, 8, 4);
            this._lblLibro.Size = new System.Drawing.Size(1000, 25);
            this._lblLibro.TabIndex = 1;
            this._lblLibro.Text = "Elija un renglón del banco: aquí salen las partidas del libro con las que se puede conciliar.";
            // 
            // _gridLibro
            // 
            this._gridLibro.Dock = System.Windows.Forms.DockStyle.Fill;
            this._gridLibro.MainView = this._vistaLibro;
            this._gridLibro.Name = "_gridLibro";
            this._gridLibro.Size = new System.Drawing.Size(1000, 250);
            this._gridLibro.TabIndex = 0;
            this._gridLibro.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._vistaLibro });
            // 
            // _vistaLibro
            // 
            this._vistaLibro.GridControl = this._gridLibro;
            this._vistaLibro.Name = "_vistaLibro";
            this._vistaLibro.OptionsBehavior.Editable = false;
            this._vistaLibro.OptionsSelection.MultiSelect = true;
            this._vistaLibro.OptionsSelection.MultiSelectMode = DevExpress.XtraGrid.Views.Grid.GridMultiSelectMode.CellSelect;
            this._vistaLibro.SelectionChanged += new DevExpress.Data.SelectionChangedEventHandler(this.VistaLibro_SelectionChanged);
            // 
            // _acciones
            // 
            this._acciones.AutoSize = true;
            this._acciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._acciones.Controls.Add(this._btnLigar);
            this._acciones.Controls.Add(this._btnAsiento);
            this._acciones.Controls.Add(this._btnDesconciliar);
            this._acciones.Controls.Add(this._btnBaja);
            this._acciones.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._acciones.Name = "_acciones";
            this._acciones.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this._acciones.Size = new System.Drawing.Size(1000, 37);
            this._acciones.TabIndex = 2;
            // 
            // _btnLigar
            // 
            this._btnLigar.Enabled = false;
            this._btnLigar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            this._btnLigar.Name = "_btnLigar";
            this._btnLigar.Size = new System.Drawing.Size(170, 23);
            this._btnLigar.TabIndex = 0;
            this._btnLigar.Text = "Conciliar con lo marcado";
            this._btnLigar.Click += new System.EventHandler(this.BtnLigar_Click);
            // 
            // _btnAsiento
            // 
            this._btnAsiento.Enabled = false;
            this._btnAsiento.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            this._btnAsiento.Name = "_btnAsiento";
            this._btnAsiento.Size = new System.Drawing.Size(200, 23);
            this._btnAsiento.TabIndex = 1;
            this._btnAsiento.Text = "Liquidación o cargo del banco…";
            this._btnAsiento.Click += new System.EventHandler(this.BtnAsiento_Click);
            // 
            // _btnDesconciliar
            // 
            this._btnDesconciliar.Enabled = false;
            this._btnDesconciliar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            this._btnDesconciliar.Name = "_btnDesconciliar";
            this._btnDesconciliar.Size = new System.Drawing.Size(110, 23);
            this._btnDesconciliar.TabIndex = 2;
            this._btnDesconciliar.Text = "Desconciliar…";
            this._btnDesconciliar.Click += new System.EventHandler(this.BtnDesconciliar_Click);
            // 
            // _btnBaja
            // 
            this._btnBaja.Enabled = false;
            this._btnBaja.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            this._btnBaja.Name = "_btnBaja";
            this._btnBaja.Size = new System.Drawing.Size(160, 23);
            this._btnBaja.TabIndex = 3;
            this._btnBaja.Text = "Dar de baja el renglón…";
            this._btnBaja.Click += new System.EventHandler(this.BtnBaja_Click);
            // 
            // _lblEstado
            // 
            this._lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblEstado.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._lblEstado.Name = "_lblEstado";
            this._lblEstado.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
            this._lblEstado.Size = new System.Drawing.Size(1000, 32);
            this._lblEstado.TabIndex = 2;
            this._lblEstado.Text = "Elija la cuenta bancaria y el periodo, y presione Consultar.";
            // 
            // FrmConciliacionBancaria
            // 
            this.ClientSize = new System.Drawing.Size(1000, 600);
            this.Controls.Add(this._split);
            this.Controls.Add(this._lblEstado);
            this.Controls.Add(this._banda);
            this.MinimumSize = new System.Drawing.Size(600, 480);
            this.Name = "FrmConciliacionBancaria";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Conciliación bancaria";
            this.Load += new System.EventHandler(this.FrmConciliacionBancaria_Load);
            this._banda.ResumeLayout(false);
            this._banda.PerformLayout();
            this._piezaCuenta.ResumeLayout(false);
            this._piezaCuenta.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._lkpCuenta.Properties)).EndInit();
            this._piezaDesde.ResumeLayout(false);
            this._piezaDesde.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties)).EndInit();
            this._piezaHasta.ResumeLayout(false);
            this._piezaHasta.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._chkPendientes.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._split.Panel1)).EndInit();
            this._split.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._split.Panel2)).EndInit();
            this._split.Panel2.ResumeLayout(false);
            this._split.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._split)).EndInit();
            this._split.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._gridMov)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._vistaMov)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._gridLibro)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._vistaLibro)).EndInit();
            this._acciones.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
