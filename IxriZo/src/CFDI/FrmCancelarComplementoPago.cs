/*
 * Dialog for cancelling an already-stamped payment complement before the SAT, or for re-querying a
 * cancellation that is still pending. On load, `Cargar` asks `ComplementoCancelService` for the
 * complement data and a plan. It then fills a read-only memo with one of several texts: the
 * pending status, the blocks that prevent cancellation, or the balance and cash-drawer effects the
 * plan predicts. A single action button either calls `ConsultarAlSatAsync` (while the cancellation
 * is pending) or runs the validated cancellation in `CancelarAsync`. Both paths reload or close
 * the form based on the service result and set `HuboCambios` for the caller.
 */
using System;
using System.Windows.Forms;
using IxriZo.Core.Cobranza;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Cancelar un complemento de pago YA TIMBRADO ante el SAT y deshacerlo por dentro.
    ///
    /// Cancela lo MISMO que canceló la operación de origen —no todo el saldo del
    /// cliente— y sólo le saca dinero a las formas que realmente le metieron dinero
    /// a la caja. Todo ese cálculo vive en <see cref="CancelacionComplementoPlan"/>.
    /// </summary>
    internal sealed class FrmCancelarComplementoPago : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Record key passed to every service call; it is fixed for the life of the form.
        /// </summary>
        private readonly int _idPagoCfdi;
        /// <summary>
        /// Set by each `Cargar` run from the SAT status. When true, the action button queries the
        /// SAT instead of cancelling.
        /// </summary>
        private bool _enProceso;
        /// <summary>
        /// Plan and data from the latest `Cargar`; `CancelarAsync` does nothing while either is
        /// null.
        /// </summary>
        private CancelacionComplementoPlan.Plan? _plan;
        private ComplementoCancelService.DatosComplemento? _datos;

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.LabelControl _lblEncabezado;
        private DevExpress.XtraEditors.LabelControl lblMotivo;
        private DevExpress.XtraEditors.ComboBoxEdit _cmbMotivo;
        private DevExpress.XtraEditors.LabelControl lblSust;
        private DevExpress.XtraEditors.TextEdit _txtSustitucion;
        private DevExpress.XtraEditors.MemoEdit _memoImpacto;
        private DevExpress.XtraEditors.SimpleButton _btnCancelarCfdi;
        private DevExpress.XtraEditors.SimpleButton _btnCerrar;

        /// <summary>
        /// Becomes true after a successful cancellation request, including one left pending, or
        /// after the SAT confirms a pending one. The caller can read it once the dialog closes.
        /// </summary>
        public bool HuboCambios { get; private set; }

        public FrmCancelarComplementoPago(int idPagoCfdi)
        {
            _idPagoCfdi = idPagoCfdi;
            InitializeComponent();
            // Runs after `InitializeComponent` because `AplicarMotivo` reads the combo text. The
            // combo starts on item 1 (motive 02), so the substitute UUID box begins disabled.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            _lblEncabezado.Appearance.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
            AplicarMotivo();
        }

        private void FrmCancelarComplementoPago_Load(object sender, EventArgs e) => Cargar();

        private void CmbMotivo_SelectedIndexChanged(object sender, EventArgs e) => AplicarMotivo();

        /// <summary>
        /// The `await` resumes on the UI thread, so `CancelarAsync` can touch controls after each
        /// service call.
        /// </summary>
        private async void BtnCancelarCfdi_Click(object sender, EventArgs e) => await CancelarAsync();

        private void BtnCerrar_Click(object sender, EventArgs e) => Close();

        /// <summary>
        /// Only motive 01 takes a substitute UUID. Every other motive disables the box and clears
        /// any typed value, so a stale UUID is not sent later.
        /// </summary>
        private void AplicarMotivo()
        {
            var porSustitucion = _cmbMotivo.Text.StartsWith("01", StringComparison.OrdinalIgnoreCase);
            _txtSustitucion.Enabled = porSustitucion;
            if (!porSustitucion) _txtSustitucion.EditValue = string.Empty;
        }

        /// <summary>
        /// Rebuilds all form state, and is called again after a query or a pending cancellation to
        /// refresh the view. The branches run in this order: unreadable record, pending status,
        /// plan blocked, then the normal impact summary. Each early branch returns before the later
        /// ones can overwrite the memo or button.
        /// </summary>
        private void Cargar()
        {
            var (plan, datos, idComplementoConCfdi) = ComplementoCancelService.Planear(_idPagoCfdi);
            _plan  = plan;
            _datos = datos;

            // With no plan or data, the third tuple element is shown as the memo text and the
            // action button stays off.
            if (plan == null || datos == null)
            {
                _lblEncabezado.Text = "No se pudo leer el complemento.";
                _memoImpacto.Text   = idComplementoConCfdi;
                _btnCancelarCfdi.Enabled = false;
                return;
            }

            var estado = CancelacionComplementoPlan.DescribirEstadoCancelacion(
                datos.Cancelado, ComplementoCancelService.EstatusCancelacionDe(_idPagoCfdi));

            // Falls back to "#" plus the record id when there is no folio, e.g. id 57 with a blank
            // folio shows "Complemento #57".
            _lblEncabezado.Text =
                $"Complemento {(string.IsNullOrWhiteSpace(datos.Folio) ? "#" + datos.IdPagoCFDI : datos.Folio)}" +
                $"   ·   {datos.Cliente}" +
                $"   ·   {datos.Monto:C2}" +
                $"   ·   {estado}";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"UUID: {(string.IsNullOrWhiteSpace(datos.Uuid) ? "(sin timbrar)" : datos.Uuid)}");
            sb.AppendLine();

            // Si el SAT RECHAZÓ: el CFDI está Vigente ante el SAT y no se deshizo nada.
            var estatus = ComplementoCancelService.EstatusCancelacionDe(_idPagoCfdi);
            if (string.Equals(estatus, "Rechazada", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine("EL RECEPTOR RECHAZÓ LA CANCELACIÓN ANTERIOR");
                sb.AppendLine();
                sb.AppendLine("Se solicitó la cancelación, venció el plazo que el receptor tenía para");
                sb.AppendLine("aceptarla (3 días hábiles) y el SAT sigue reportando el complemento como");
                sb.AppendLine("VIGENTE. No se deshizo nada: ni el abono al cliente ni el dinero de la caja.");
                sb.AppendLine();
                sb.AppendLine("Se puede volver a solicitar desde aquí, pero si el receptor la rechazó a");
                sb.AppendLine("propósito va a volver a rechazarla: hable antes con el cliente.");
                sb.AppendLine();
                sb.AppendLine("─────────────────────────────────────────────────────────────────");
                sb.AppendLine();
            }

            // Must be assigned before the blocked-plan check so that a pending cancellation is
            // still queryable even if the plan would block a new one.
            _enProceso = string.Equals(estatus, "EnProceso", StringComparison.OrdinalIgnoreCase);

            // Si la cancelación está EN PROCESO lo único que se puede hacer aquí es
            // preguntarle al SAT otra vez. Por eso esta rama va ANTES de evaluar el
            // plan y ofrece «Consultar al SAT» en el mismo botón.
            if (_enProceso)
            {
                _btnCancelarCfdi.Text    = "Consultar al SAT";
                _btnCancelarCfdi.Enabled = true;
                _cmbMotivo.Enabled       = false;
                _txtSustitucion.Enabled  = false;
                _memoImpacto.Text =
                    "La cancelación de este complemento ya se SOLICITÓ y está EN PROCESO.\r\n\r\n" +
                    "El SAT necesita la aceptación del receptor y le da hasta 72 h. Mientras tanto " +
                    "NO se deshace nada a propósito: si el receptor la RECHAZA, el complemento sigue " +
                    "vigente y deshacer el abono le habría inventado deuda al cliente.\r\n\r\n" +
                    "El sistema vuelve a preguntarle al SAT solo, cada hora. «Consultar al SAT» lo " +
                    "hace ahora.\r\n\r\n" +
                    "Cuando el SAT confirme «Cancelado»:\r\n" +
                    "  • se deshace el abono al saldo del cliente, y\r\n" +
                    "  • sale el dinero de la caja del corte que esté abierto en ese momento,\r\n" +
                    "    en el apartado CANCELACIONES DE PAGOS del corte.\r\n\r\n" +
                    "Si el receptor NO la acepta, al vencer el plazo (3 días hábiles) el sistema lo " +
                    "detecta solo, deja de consultar y lo dice aquí: el complemento sigue vigente.";
                return;
            }

            // A blocked plan lists each block with its description and leaves the action button
            // disabled, so `CancelarAsync` cannot be reached from this state.
            if (!plan.SePuedeCancelar)
            {
                sb.AppendLine("NO SE PUEDE CANCELAR");
                sb.AppendLine();
                foreach (var bq in plan.Bloqueos)
                {
                    sb.AppendLine("• " + CancelacionComplementoPlan.DescribirBloqueo(bq, plan.ComplementosPosteriores));
                    sb.AppendLine();
                }
                _memoImpacto.Text = sb.ToString();
                _btnCancelarCfdi.Enabled = false;
                return;
            }

            sb.AppendLine("AL CANCELAR SE VA A HACER ESTO:");
            sb.AppendLine();
            sb.AppendLine("1) El complemento se CANCELA ante el SAT. Eso NO se puede deshacer.");
            sb.AppendLine();
            sb.AppendLine("2) Se DESHACE el abono al saldo del cliente: vuelve a deber lo que este");
            sb.AppendLine("   complemento le había bajado.");
            sb.AppendLine();

            // Lists the cash withdrawals the plan contains, one per payment form, aligned in the
            // fixed-width font. The total comes from the plan rather than being summed here.
            if (plan.Movimientos.Count > 0)
            {
                sb.AppendLine($"3) Sale de la CAJA {plan.TotalARetirar:C2} en {plan.Movimientos.Count} retiro(s),");
                sb.AppendLine("   cada uno por la forma con la que había entrado:");
                foreach (var m in plan.Movimientos)
                    sb.AppendLine($"      • {NombreForma(m.IdFormaPago),-28} {m.Importe,12:C2}");
                sb.AppendLine();
                sb.AppendLine("   El retiro se registra en el CORTE ABIERTO, con el motivo");
                // `_datos` was already checked non-null at the top of this method.
                sb.AppendLine($"   «{CancelacionComplementoPlan.MotivoDelRetiro(_datos!.Folio, _datos!.Cliente)}»,");
                sb.AppendLine("   y sale en el apartado CANCELACIONES DE PAGOS del corte.");
                sb.AppendLine();
                sb.AppendLine("   Si el cobro entró en un corte que YA CERRÓ, ese corte NO se modifica");
                sb.AppendLine("   (está firmado): lo que baja es el esperado de HOY.");
            }
            else
            {
                sb.AppendLine("3) NO sale dinero de la caja por esta cancelación.");
            }

            // Shows the amounts the plan leaves in the drawer, with the plan's reason for each.
            // This text is appended in both the withdrawal and no-withdrawal cases.
            if (plan.Omitidos.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("   Lo que NO se retira, y por qué:");
                foreach (var o in plan.Omitidos)
                    sb.AppendLine($"      • {o.Cobro.ImporteAsentado:C2}: {CancelacionComplementoPlan.DescribirMotivo(o)}");
            }

            _memoImpacto.Text        = sb.ToString();
            _btnCancelarCfdi.Enabled = true;
        }

        /// <summary>
        /// Disables the button while the service reconciles with the SAT. On confirmation the form
        /// closes; otherwise `Cargar` reloads, which may show a new status such as rejected.
        /// </summary>
        private async System.Threading.Tasks.Task ConsultarAlSatAsync()
        {
            _btnCancelarCfdi.Enabled      = false;
            Cursor                        = Cursors.WaitCursor;
            try
            {
                var r = await ComplementoCancelService.ReconciliarAsync(_idPagoCfdi);
                if (r.Confirmada) HuboCambios = true;
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    r.Mensaje, "Consulta al SAT",
                    MessageBoxButtons.OK,
                    r.Confirmada ? MessageBoxIcon.Information : MessageBoxIcon.Information);
                if (r.Confirmada) Close();
                else Cargar();
            }
            catch (Exception ex)
            {
                // Logs the exception under this method's name before the user sees its message.
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmCancelarComplementoPago.ConsultarAlSatAsync", ex);
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "No se pudo consultar al SAT:\n" + ex.Message,
                    "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Re-enabled only on the failure path. After a reload Cargar sets the button state
                // itself, and leaves it disabled when the plan has blocks.
                _btnCancelarCfdi.Enabled = true;
            }
            finally
            {
                // The cursor is restored on every path, including after `Close`.
                Cursor                   = Cursors.Default;
            }
        }

        /// <summary>
        /// Falls back to "Forma" plus the id when the flags lookup returns no entry, e.g. "Forma
        /// 9".
        /// </summary>
        private static string NombreForma(int idFormaPago) =>
            IxriZo.Cajas.FormasPagoFlags.De(idFormaPago)?.Nombre ?? $"Forma {idFormaPago}";

        /// <summary>
        /// Validations run before any service call: pending status first, then loaded plan, chosen
        /// motive, and the substitute UUID for motive 01. The user must also answer Yes to a
        /// confirmation. Only then is the irreversible request sent.
        /// </summary>
        private async System.Threading.Tasks.Task CancelarAsync()
        {
            if (_enProceso)
            {
                await ConsultarAlSatAsync();
                return;
            }

            // Guards the case where `Cargar` could not read the complement.
            if (_plan == null || _datos == null) return;

            if (_cmbMotivo.SelectedIndex < 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "Elija el motivo de cancelación que exige el SAT.",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var motivo      = _cmbMotivo.Text.Trim();
            // A null or empty box becomes null or empty here. The motive-01 check below rejects
            // that, while other motives pass it through unchanged.
            var sustitucion = _txtSustitucion.EditValue?.ToString()?.Trim();

            if (motivo.StartsWith("01", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(sustitucion))
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "El motivo 01 es «con relación»: el SAT exige el UUID del complemento que SUSTITUYE a éste.\n\n" +
                    "Si no hay sustituto, use el motivo 02 («sin relación»).",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtSustitucion.Focus();
                return;
            }

            // The cash warning is added to the confirmation only when the plan includes
            // withdrawals.
            var aviso = _plan.Movimientos.Count > 0
                ? $"\n\nVan a salir {_plan.TotalARetirar:C2} de la caja del corte abierto."
                : string.Empty;

            if (DevExpress.XtraEditors.XtraMessageBox.Show(
                    $"Se va a CANCELAR ante el SAT el complemento {_datos.Folio} de {_datos.Cliente} por {_datos.Monto:C2}.\n\n" +
                    $"Una cancelación ante el SAT NO SE PUEDE DESHACER.\n\nMotivo: {motivo}\n" +
                    $"El cliente va a volver a deber lo que este complemento le abonó." + aviso + "\n\n¿Continuar?",
                    "Confirmar cancelación",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // Disabled before the `await` so a second click cannot send a duplicate request; each
            // failure path re-enables it.
            _btnCancelarCfdi.Enabled = false;
            Cursor                   = Cursors.WaitCursor;
            try
            {
                var r = await ComplementoCancelService.CancelarAsync(_idPagoCfdi, motivo, sustitucion);

                // A refusal from the service keeps the form open with its current plan so the user
                // can change the motive and retry.
                if (!r.Exitoso)
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(r.Error, "No se canceló",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _btnCancelarCfdi.Enabled = true;
                    return;
                }

                // Set before the branch below, so a cancellation left pending also counts as a
                // change for the caller.
                HuboCambios = true;
                DevExpress.XtraEditors.XtraMessageBox.Show(r.Mensaje, "Cancelación de complemento",
                    MessageBoxButtons.OK, r.EnProceso ? MessageBoxIcon.Information : MessageBoxIcon.Information);

                // Si quedó EN PROCESO no se cierra la ventana: así el motorista ve el estatus y,
                // cuando el SAT termine, puede usar «Consultar al SAT» sin volver a buscar el pago.
                if (r.EnProceso) Cargar();
                else Close();
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmCancelarComplementoPago.CancelarAsync", ex);
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "No se pudo cancelar el complemento:\n" + ex.Message,
                    "Cancelación", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _btnCancelarCfdi.Enabled = true;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Releases designer components along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout. The motive combo is list-only with four SAT motives and defaults to
        /// motive 02. The action button starts disabled until `Cargar` enables it, and `Load`
        /// triggers `Cargar`.
        /// </summary>
        private void InitializeComponent()
        {
            _lblEncabezado   = new DevExpress.XtraEditors.LabelControl();
            lblMotivo        = new DevExpress.XtraEditors.LabelControl();
            _cmbMotivo       = new DevExpress.XtraEditors.ComboBoxEdit();
            lblSust          = new DevExpress.XtraEditors.LabelControl();
            _txtSustitucion  = new DevExpress.XtraEditors.TextEdit();
            _memoImpacto     = new DevExpress.XtraEditors.MemoEdit();
            _btnCancelarCfdi = new DevExpress.XtraEditors.SimpleButton();
            _btnCerrar       = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)_cmbMotivo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtSustitucion.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_memoImpacto.Properties).BeginInit();
            SuspendLayout();
            //
            // _lblEncabezado
            //
            _lblEncabezado.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _lblEncabezado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblEncabezado.Location = new System.Drawing.Point(16, 14);
            _lblEncabezado.Name = "_lblEncabezado";
            _lblEncabezado.Size = new System.Drawing.Size(720, 34);
            _lblEncabezado.TabIndex = 0;
            //
            // lblMotivo
            //
            lblMotivo.Location = new System.Drawing.Point(16, 60);
            lblMotivo.Name = "lblMotivo";
            lblMotivo.Size = new System.Drawing.Size(66, 13);
            lblMotivo.TabIndex = 1;
            lblMotivo.Text = "Motivo (SAT):";
            //
            // _cmbMotivo
            //
            _cmbMotivo.Location = new System.Drawing.Point(120, 57);
            _cmbMotivo.Name = "_cmbMotivo";
            _cmbMotivo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _cmbMotivo.Properties.Items.AddRange(new object[]
            {
                "01 - Comprobante emitido con errores con relación",
                "02 - Comprobante emitido con errores sin relación",
                "03 - No se llevó a cabo la operación",
                "04 - Operación nominativa relacionada en una factura global"
            });
            _cmbMotivo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cmbMotivo.SelectedIndex = 1;
            _cmbMotivo.Size = new System.Drawing.Size(400, 22);
            _cmbMotivo.TabIndex = 2;
            _cmbMotivo.SelectedIndexChanged += CmbMotivo_SelectedIndexChanged;
            //
            // lblSust
            //
            lblSust.Location = new System.Drawing.Point(540, 60);
            lblSust.Name = "lblSust";
            lblSust.Size = new System.Drawing.Size(73, 13);
            lblSust.TabIndex = 3;
            lblSust.Text = "UUID sustituto:";
            //
            // _txtSustitucion
            //
            _txtSustitucion.Location = new System.Drawing.Point(540, 78);
            _txtSustitucion.Name = "_txtSustitucion";
            _txtSustitucion.Size = new System.Drawing.Size(196, 22);
            _txtSustitucion.TabIndex = 4;
            _txtSustitucion.ToolTip = "Solo con el motivo 01: el UUID del complemento que sustituye a éste.";
            //
            // _memoImpacto
            //
            _memoImpacto.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _memoImpacto.Location = new System.Drawing.Point(16, 112);
            _memoImpacto.Name = "_memoImpacto";
            _memoImpacto.Properties.Appearance.Font = new System.Drawing.Font("Consolas", 9f);
            _memoImpacto.Properties.Appearance.Options.UseFont = true;
            _memoImpacto.Properties.ReadOnly = true;
            _memoImpacto.Properties.ScrollBars = ScrollBars.Vertical;
            _memoImpacto.Size = new System.Drawing.Size(720, 288);
            _memoImpacto.TabIndex = 5;
            //
            // _btnCancelarCfdi
            //
            _btnCancelarCfdi.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnCancelarCfdi.Enabled = false;
            _btnCancelarCfdi.Location = new System.Drawing.Point(490, 414);
            _btnCancelarCfdi.Name = "_btnCancelarCfdi";
            _btnCancelarCfdi.Size = new System.Drawing.Size(150, 30);
            _btnCancelarCfdi.TabIndex = 6;
            _btnCancelarCfdi.Text = "Cancelar ante el SAT";
            _btnCancelarCfdi.Click += BtnCancelarCfdi_Click;
            //
            // _btnCerrar
            //
            _btnCerrar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnCerrar.Location = new System.Drawing.Point(650, 414);
            _btnCerrar.Name = "_btnCerrar";
            _btnCerrar.Size = new System.Drawing.Size(90, 30);
            _btnCerrar.TabIndex = 7;
            _btnCerrar.Text = "Cerrar";
            _btnCerrar.Click += BtnCerrar_Click;
            //
            // FrmCancelarComplementoPago
            //
            AutoScroll = true;
            CancelButton = _btnCerrar;
            ClientSize = new System.Drawing.Size(760, 480);
            Controls.Add(_lblEncabezado);
            Controls.Add(lblMotivo);
            Controls.Add(_cmbMotivo);
            Controls.Add(lblSust);
            Controls.Add(_txtSustitucion);
            Controls.Add(_memoImpacto);
            Controls.Add(_btnCancelarCfdi);
            Controls.Add(_btnCerrar);
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(660, 440);
            Name = "FrmCancelarComplementoPago";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Cancelar complemento de pago";
            Load += FrmCancelarComplementoPago_Load;
            ((System.ComponentModel.ISupportInitialize)_cmbMotivo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtSustitucion.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_memoImpacto.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
