/*
 * Lists the cash movements that have no payment method, either for the open shift (store and
 * register) or for one already-closed opening together with its closing, and lets the user assign
 * a method to each one. The user focuses a row in the grid and picks a method in the lookup.
 * Either change recomputes a preview of how the expected cash changes, using
 * AsignacionFormaMovimiento.ImpactoEnEfectivoEsperado. Asignar_Click repeats that calculation for
 * a confirmation prompt, calls MovimientosSinFormaService.Asignar, sets HuboCambios and reloads.
 * The list in _pendientes is shared state: Cargar replaces it, and Seleccionado resolves the
 * focused row against it.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Core.Cajas;
using IxriZo.Core.Impresion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Movimientos de caja que quedaron sin forma de pago, y la forma de corregirlo. El corte los
    /// junta en «SIN FORMA»; este formulario asigna la cuenta desde la que se movió ese dinero.
    /// No inventa la forma: la elige el usuario y queda el rastro (quién y cuándo).
    /// </summary>
    sealed partial class FrmAsignarFormaMovimientos : XtraForm
    {
        // El turno abierto (id de tienda + caja), o la apertura exacta de un corte ya cerrado
        // junto con su cierre.
        private readonly int? _idTienda;
        /// <summary>
        /// The two constructors fill disjoint pairs of these fields. The open-shift form leaves
        /// _aperturaCerrada and _cierreId null, and the closed-cut form leaves _idTienda and
        /// _idCaja null.
        /// </summary>
        private readonly int? _idCaja;
        private readonly int? _aperturaCerrada;
        private readonly int? _cierreId;

        /// <summary>
        /// This single flag switches the title, the warning text, the data source and the extra
        /// re-seal line in the confirmation.
        /// </summary>
        private bool EsTurnoCerrado => _aperturaCerrada != null;

        // El turno en curso: si se le asigna efectivo a un movimiento sin forma, el efectivo esperado
        // del corte cambia.
        internal FrmAsignarFormaMovimientos(int? idTienda = null, int? idCaja = null)
        {
            // Must run before ConfigurarUi, because the designer fields start as null! and
            // ConfigurarUi writes _lblAviso.Text.
            InitializeComponent();
            _idTienda = idTienda;
            _idCaja = idCaja;
            // Here _aperturaCerrada is still null, so ConfigurarUi sets up the open-shift texts.
            ConfigurarUi();
        }

        // Corrección de un corte que ya se cerró: son los movimientos de ESA APERTURA. Asignarles su
        // forma cambia el desglose y el arqueo de ese corte.
        internal FrmAsignarFormaMovimientos(int aperturaId, int cierreId)
        {
            InitializeComponent();
            // Setting the opening before ConfigurarUi makes EsTurnoCerrado true when the texts are
            // chosen.
            _aperturaCerrada = aperturaId;
            _cierreId = cierreId;
            ConfigurarUi();
        }

        // Lo que el llamador tiene que saber: cambió algo, para que vuelva a leer el corte.
        internal bool HuboCambios { get; private set; }

        /// <summary>
        /// Starts empty, so Seleccionado and ActualizarImpacto have a list to read even before the
        /// first Cargar. Each Cargar replaces it wholesale.
        /// </summary>
        private List<MovimientosSinFormaService.MovimientoSinForma> _pendientes =
            new List<MovimientosSinFormaService.MovimientoSinForma>();

        private void ConfigurarUi()
        {
            // El título dice si el corte ya está cerrado, para que se entienda por qué cambia ese corte.
            Text = EsTurnoCerrado
                ? "Movimientos sin forma de pago — corte ya cerrado"
                : "Movimientos de caja sin forma de pago";

            _lblAviso.Text = EsTurnoCerrado
                ? "Este corte YA ESTÁ CERRADO y tiene movimientos que no dicen de qué cuenta salió o entró el dinero: el corte los junta en «SIN FORMA» y no mueven el saldo de ninguna forma de pago. Al asignarles la suya, el desglose y el ARQUEO de ese corte cambian, y su reimpresión ya no saldrá igual que el papel que se firmó ese día. Queda registrado quién lo corrigió y cuándo."
                : "Estos movimientos no dicen de qué cuenta salió o entró el dinero, así que el corte los junta en «SIN FORMA» y no mueven el saldo de ninguna forma de pago. Elija la forma con la que se movió cada uno. Aviso: si la forma es efectivo, el efectivo ESPERADO del corte cambia — vuelva a contar el cajón después de asignarla.";
        }

        private void FrmAsignarFormaMovimientos_Load(object? sender, EventArgs e)
        {
            // Fills the method lookup before the movements are loaded. Cargar ends in
            // ActualizarImpacto, which reads the lookup's value.
            CargarFormas();
            Cargar();
        }

        /// <summary>
        /// Both a row change and a method change re-run the same preview, so the impact label
        /// always matches the current pair.
        /// </summary>
        private void View_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e) => ActualizarImpacto();
        private void LueForma_EditValueChanged(object? sender, EventArgs e) => ActualizarImpacto();
        private void BtnCerrar_Click(object? sender, EventArgs e) => Close();

        private void CargarFormas()
        {
            // Formas de pago activas del catálogo, por nombre; el efectivo se marca en el texto.
            try
            {
                // Inactive methods and methods with blank names are left out of the list.
                var forma = FormasPagoFlags.Catalogo()
                    .Where(f => f.Activo && !string.IsNullOrWhiteSpace(f.Nombre))
                    .OrderBy(f => f.Nombre);

                var fuente = new System.Data.DataTable();
                fuente.Columns.Add("IdFormaPago", typeof(int));
                fuente.Columns.Add("Nombre", typeof(string));
                foreach (var f in forma)
                    fuente.Rows.Add(f.Id, f.EsEfectivo ? $"{f.Nombre}  (efectivo)" : f.Nombre);

                _lueForma.Properties.DataSource = fuente;
                _lueForma.Properties.DisplayMember = "Nombre";
                _lueForma.Properties.ValueMember = "IdFormaPago";
                _lueForma.Properties.NullText = "Elija la forma…";
                // PopulateColumns builds one column per DataTable column. The Id column is then
                // hidden so only the name shows in the dropdown.
                _lueForma.Properties.PopulateColumns();
                if (_lueForma.Properties.Columns.Count > 0)
                    _lueForma.Properties.Columns["IdFormaPago"].Visible = false;
            }
            catch (Exception ex)
            {
                // On failure the lookup stays empty. Asignar_Click then stops at its "elija la
                // forma" prompt, because EditValue stays null.
                AppLogger.Debug($"[AsignarForma] catálogo: {ex.Message}");
            }
        }

        private void Cargar()
        {
            // The null-forgiving operator holds because EsTurnoCerrado has just checked that
            // _aperturaCerrada is set.
            _pendientes = EsTurnoCerrado
                ? MovimientosSinFormaService.ListarPorApertura(_aperturaCerrada!.Value)
                : MovimientosSinFormaService.ListarDelTurno(_idTienda, _idCaja);

            // A fresh table on every load. The grid generates its columns from these five names,
            // and the formatting below looks them up by the same names.
            var fuente = new System.Data.DataTable();
            fuente.Columns.Add("Id", typeof(int));
            fuente.Columns.Add("Fecha", typeof(DateTime));
            fuente.Columns.Add("Tipo", typeof(string));
            fuente.Columns.Add("Monto", typeof(decimal));
            fuente.Columns.Add("Motivo", typeof(string));

            foreach (var m in _pendientes)
                fuente.Rows.Add(m.Id, m.Fecha, m.Tipo, m.Monto, m.Motivo);

            _grid.DataSource = fuente;

            // Every column lookup is null-checked, so renaming a table column only loses its
            // formatting and does not throw.
            if (_view.Columns.Count > 0)
            {
                var columnaId = _view.Columns["Id"];
                if (columnaId != null) columnaId.Visible = false;

                var columnaFecha = _view.Columns["Fecha"];
                if (columnaFecha != null)
                {
                    columnaFecha.Caption = "Fecha y hora";
                    columnaFecha.DisplayFormat.FormatType = FormatType.DateTime;
                    // With a 12-hour clock and an am/pm marker, 14:05 on 3 March 2025 shows as
                    // 03/03/2025 02:05 PM, in the wording of FormatoFechaDocumento.Cultura.
                    columnaFecha.DisplayFormat.FormatString = "dd/MM/yyyy hh:mm tt";
                    columnaFecha.DisplayFormat.Format = FormatoFechaDocumento.Cultura;
                    columnaFecha.Width = 130;
                }

                var columnaMonto = _view.Columns["Monto"];
                if (columnaMonto != null)
                {
                    columnaMonto.DisplayFormat.FormatType = FormatType.Numeric;
                    columnaMonto.DisplayFormat.FormatString = "c2";
                    columnaMonto.Width = 110;
                }

                var columnaTipo = _view.Columns["Tipo"];
                if (columnaTipo != null) columnaTipo.Width = 100;

                var columnaMotivo = _view.Columns["Motivo"];
                if (columnaMotivo != null) columnaMotivo.Caption = "Motivo capturado";

                _view.BestFitColumns();
            }

            // With nothing pending the assign button is disabled, so Asignar_Click is only
            // reachable while rows remain.
            _btnAsignar.Enabled = _pendientes.Count > 0;

            if (_pendientes.Count == 0)
            {
                _lblImpacto.Appearance.ForeColor = System.Drawing.Color.SeaGreen;
                _lblImpacto.Text = "No queda ningún movimiento sin forma en este corte.";
            }
            else
            {
                // Refreshes the preview for whichever row the grid focused after the rebind.
                ActualizarImpacto();
            }
        }

        private MovimientosSinFormaService.MovimientoSinForma? Seleccionado()
        {
            // A negative handle means no data row is focused, so nothing is selected.
            var fila = _view.FocusedRowHandle;
            if (fila < 0) return null;

            var idValor = _view.GetRowCellValue(fila, "Id");
            if (idValor == null || idValor == DBNull.Value) return null;

            var idMov = Convert.ToInt32(idValor);
            // Resolves the row's Id back to the full movement, which carries Tipo and Monto.
            // Returns null if the Id is no longer in _pendientes.
            return _pendientes.FirstOrDefault(m => m.Id == idMov);
        }

        // Previsualiza cómo cambia el efectivo esperado del corte al asignar la forma elegida al
        // movimiento seleccionado.
        private void ActualizarImpacto()
        {
            var mov = Seleccionado();
            // Without both a movement and a method, a neutral hint is shown. The hint is empty
            // when nothing is pending.
            if (mov == null || _lueForma.EditValue == null || _lueForma.EditValue == DBNull.Value)
            {
                _lblImpacto.Appearance.ForeColor = System.Drawing.Color.SteelBlue;
                _lblImpacto.Text = _pendientes.Count > 0
                    ? "Elija un movimiento y su forma de pago para ver cómo queda el arqueo."
                    : string.Empty;
                return;
            }

            var idForma = Convert.ToInt32(_lueForma.EditValue);
            // If FormasPagoFlags.De finds no method, the comparison with true treats it as
            // non-cash.
            var esEfectivo = FormasPagoFlags.De(idForma)?.EsEfectivo == true;
            // A positive delta means the expected cash rises and a negative one means it falls.
            // For example, a delta of -250 shows BAJARÁ with 250.00 formatted as currency through
            // Math.Abs.
            var delta = AsignacionFormaMovimiento.ImpactoEnEfectivoEsperado(mov.Tipo, mov.Monto, esEfectivo);

            // With a zero delta, the text depends only on whether the chosen method is cash.
            if (delta == 0m)
            {
                _lblImpacto.Appearance.ForeColor = System.Drawing.Color.SteelBlue;
                _lblImpacto.Text = esEfectivo
                    ? "El efectivo esperado no cambia con este movimiento."
                    : $"El efectivo del cajón no cambia: ese dinero pasa a la cuenta de «{FormasPagoFlags.De(idForma)?.Nombre}».";
                return;
            }

            _lblImpacto.Appearance.ForeColor = System.Drawing.Color.OrangeRed;
            _lblImpacto.Text = delta > 0m
                ? $"El efectivo ESPERADO del corte SUBIRÁ {delta:C2}: ese dinero pasa a contarse en el cajón."
                : $"El efectivo ESPERADO del corte BAJARÁ {Math.Abs(delta):C2}: hasta ahora esa salida no " +
                  "descontaba de ninguna cuenta. Vuelva a contar el cajón antes de cerrar.";
        }

        private void Asignar_Click(object? sender, EventArgs e)
        {
            var mov = Seleccionado();
            if (mov == null)
            {
                XtraMessageBox.Show("Elija el movimiento al que le va a asignar la forma de pago.",
                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (_lueForma.EditValue == null || _lueForma.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show("Elija la forma de pago con la que se movió ese dinero.",
                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _lueForma.Focus();
                return;
            }

            var idForma = Convert.ToInt32(_lueForma.EditValue);
            // Falls back to a generic phrase so the prompt still reads if the catalog lookup
            // returns null.
            var nombreForma = FormasPagoFlags.De(idForma)?.Nombre ?? "la forma elegida";
            var esEfectivo = FormasPagoFlags.De(idForma)?.EsEfectivo == true;
            // Uses the same calculation as the preview, so the prompt and the label agree.
            var delta = AsignacionFormaMovimiento.ImpactoEnEfectivoEsperado(mov.Tipo, mov.Monto, esEfectivo);

            var impacto = delta == 0m
                ? "El efectivo del cajón no cambia."
                : delta > 0m
                    ? $"El efectivo esperado del corte SUBIRÁ {delta:C2}."
                    : $"El efectivo esperado del corte BAJARÁ {Math.Abs(delta):C2}.";

            // Only a closed cut with a nonzero delta gets the re-seal line. For example, a delta
            // of 100 moves the cut's difference 100.00 toward the shortage, and a delta of -100
            // moves it toward the surplus.
            if (EsTurnoCerrado && delta != 0m)
            {
                impacto += $"\nComo el corte ya está cerrado, su arqueo se vuelve a sellar: la diferencia " +
                           $"del corte se moverá {Math.Abs(delta):C2} " +
                           (delta > 0m ? "hacia el faltante." : "hacia el sobrante.");
            }

            // Button2, the "No" button, is the default, so pressing Enter cancels rather than
            // confirms.
            var respuesta = XtraMessageBox.Show(
                $"{mov.Tipo} de {mov.Monto:C2} → «{nombreForma}»\n\n{impacto}\n\n" +
                "Queda registrado quién lo asignó y cuándo. ¿Continuar?",
                "Asignar forma de pago",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

            if (respuesta != DialogResult.Yes) return;

            try
            {
                // In the open shift _cierreId is null, so no closing is passed for re-sealing. In
                // a closed cut the closing id is passed along.
                MovimientosSinFormaService.Asignar(mov, idForma, cierreIdParaResellar: _cierreId);
                // Set only after Asignar returns, so a failed call leaves HuboCambios as it was
                // for the caller.
                HuboCambios = true;
                // Reloads from the service so the grid, the button state and the preview reflect
                // what is now stored.
                Cargar();
            }
            catch (Exception ex)
            {
                // Reports the failure through ErroresUi and leaves the grid and the selection
                // untouched.
                ErroresUi.Mostrar(this, "FrmAsignarFormaMovimientos.Asignar",
                    "No se pudo asignar la forma de pago. El movimiento quedó como estaba: sin cambios en el corte.",
                    ex);
            }
        }
    }
}
