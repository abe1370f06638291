/*
 * Registers one cash-drawer movement: a withdrawal, an increment or, when the expense module is
 * available, an expense. On load the form checks that a register is open and builds its extra
 * controls in code: the payment-method selector, the delivery-person selector, the expense panel
 * and the reprint button. It then reads the expected balance. Saving validates the capture,
 * applies the withdrawal policy and a permission check, asks for confirmation, and then calls
 * CajaService or GastosService. Once the record exists, _guardado is set, and a later failure in
 * alerts, the balance refresh or printing is reported without undoing it. After a save the form
 * closes with DialogResult.OK.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Configuracion;
using IxriZo.Core.Cajas;
using IxriZo.Core.Impresion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Security;

namespace IxriZo.Cajas
{
    /// <summary>
    /// A fixed-size dialog. Every extra control is created at load with absolute positions computed
    /// from the designer layout, so moving a designer control shifts the controls derived from it.
    /// </summary>
    public class FrmMovimientoCaja : XtraForm
    {
        private System.ComponentModel.IContainer components;
        private LabelControl lblTitulo;
        private LabelControl lblFechaHora;
        private LabelControl txtFechaHora;
        private LabelControl lblUsuario;
        private LabelControl txtUsuario;
        private GroupControl grpMovimiento;
        private LabelControl lblTipoMovimiento;
        private ComboBoxEdit cmbTipoMovimiento;
        /// <summary>
        /// Assigned in ConfigurarSelectorFormaPago, not by the designer. It is set back to null if
        /// building it fails, which is why every use goes through a null check.
        /// </summary>
        private LookUpEdit lueFormaPago;
        private LabelControl lblMonto;
        private DevExpress.XtraEditors.SpinEdit spnMonto;
        private LabelControl lblMotivo;
        private MemoEdit memoMotivo;
        private GroupControl grpSaldoCaja;
        private LabelControl lblFondoInicial;
        private LabelControl txtFondoInicial;
        private LabelControl lblRetirosDia;
        private LabelControl txtRetirosDia;
        private LabelControl lblIncrementosDia;
        private LabelControl txtIncrementosDia;
        private LabelControl lblSaldoEsperado;
        private LabelControl txtSaldoEsperado;
        private SimpleButton btnGuardar;
        private SimpleButton btnCancelar;
        /// <summary>
        /// Opens the transfers dialog. After that dialog closes, the balance is read again.
        /// </summary>
        private SimpleButton btnTraspasoCaja;
        /// <summary>
        /// Created at load and set to null if creating it fails. AplicarVisibilidadGasto checks for
        /// null before moving it.
        /// </summary>
        private SimpleButton btnReimprimir;

        /// <summary>
        /// Se marca al registrar el movimiento: mientras no esté guardado y haya algo
        /// capturado, cerrar la ventana pregunta antes de descartarlo.
        /// </summary>
        private bool _guardado;

        // Gasto: es un TIPO más del combo, no un campo aparte.
        private const string TipoGasto = "Gasto";

        /// <summary>GastosService.Disponible() se lee una vez al abrir.</summary>
        private bool _gastosDisponibles;

        /// <summary>
        /// Stays null when expenses are unavailable. AplicarVisibilidadGasto returns early in that
        /// case.
        /// </summary>
        private GroupControl grpGasto;
        private LookUpEdit lueCategoriaGasto;
        private LookUpEdit lueProveedorGasto;
        private LookUpEdit lueArticuloGasto;
        private TextEdit txtReferenciaGasto;
        private SpinEdit spnIvaGasto;
        private SpinEdit spnIvaRetenidoGasto;
        private SpinEdit spnIsrRetenidoGasto;
        private SpinEdit spnLocalRetenidoGasto;
        private CheckEdit chkCreditoGasto;
        private CheckEdit chkDeducibleGasto;
        private TextEdit txtUuidGasto;
        private SimpleButton btnXmlGasto;
        /// <summary>
        /// Non-null while an invoice XML is loaded. In that state the amount fields are read-only,
        /// its UUID is used instead of the typed one, and the save sends it to GastosService.
        /// </summary>
        private IxriZo.Compras.CfdiXml.CfdiRecibido _facturaGasto;
        /// <summary>
        /// The peso amounts computed from the loaded XML. They are sent on save only while
        /// _facturaGasto is set, and QuitarXmlGasto clears both together.
        /// </summary>
        private IxriZo.Core.Gastos.ImportesGasto _importesXml;
        /// <summary>
        /// The panel is 285 tall and sits 10 below the movement group, so 295 is the full height
        /// added when it appears. The same value is subtracted when it hides, which puts every
        /// control back exactly where it was.
        /// </summary>
        private const int AltoPanelGasto = 295;
        /// <summary>
        /// The last visibility actually applied. Because of it, the layout shift happens once per
        /// change, and a repeated selection of the same type moves nothing.
        /// </summary>
        private bool _panelGastoVisible;

        private const string TituloXml = "Factura del gasto";

        /// <summary>
        /// Exists only when the delivery breakdown is enabled and at least one delivery user was
        /// read. Otherwise it stays null and no delivery person is sent with the movement.
        /// </summary>
        private LookUpEdit lueRepartidor;
        private LabelControl lblRepartidor;

        /// <summary>Ctrl+S guarda y Esc cierra.</summary>
        public FrmMovimientoCaja()
        {
            InitializeComponent();
            // Lets the form see key presses before the focused editor, so Esc and Ctrl+S work from
            // inside the amount box or the memo.
            KeyPreview = true;
            KeyDown += FrmMovimientoCaja_KeyDown;
        }

        private void FrmMovimientoCaja_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                // Marking the key as handled and suppressed stops the editor from also acting on
                // Esc.
                e.Handled = true;
                e.SuppressKeyPress = true;
                // Close goes through OnFormClosing, so pressing Esc with unsaved data still asks
                // before discarding it.
                Close();
                return;
            }

            if (e.Control && e.KeyCode == Keys.S)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                // PerformClick runs the same validation, confirmation and save path as clicking
                // Guardar.
                btnGuardar.PerformClick();
            }
        }

        /// <summary>
        /// True when anything worth protecting is captured: a positive amount, a motive, or an
        /// expense reference. The reference box is null when the expense panel was never built, and
        /// IsNullOrWhiteSpace treats that null as empty.
        /// </summary>
        private bool HayCaptura()
        {
            if (ToDecimal(spnMonto.EditValue) > 0) return true;
            if (!string.IsNullOrWhiteSpace(memoMotivo.Text)) return true;

            return !string.IsNullOrWhiteSpace(txtReferenciaGasto?.Text);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Al apagar Windows no se pregunta; en cualquier otro cierre sí, si ya hay captura.
            if (!e.Cancel && !_guardado && e.CloseReason != CloseReason.WindowsShutDown && HayCaptura())
            {
                // The second button (No) is the default, so pressing Enter keeps the capture open
                // instead of discarding it.
                var res = XtraMessageBox.Show(this,
                    "El movimiento de caja que está capturando NO se ha guardado.\n\n" +
                    "¿Cerrar y descartarlo?",
                    "Movimiento sin guardar",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                // On No, the close is cancelled and base.OnFormClosing is skipped, so the
                // FormClosing event is not raised for this attempt.
                if (res != DialogResult.Yes) { e.Cancel = true; return; }
            }

            base.OnFormClosing(e);
        }

        /// <summary>Folio con el que el comprobante se reconoce contra la base: MC-0001189.</summary>
        internal static string FolioComprobante(long idMovimiento) => $"MC-{idMovimiento:0000000}";

        private void FrmMovimientoCaja_Load(object sender, EventArgs e)
        {
            // The connection is ensured before any query, because the open-register check and
            // every catalog load below read the database.
            ConexionCentral.AsegurarConexion();

            // Sin caja abierta no hay nada que capturar.
            if (!CajaService.RequiereCajaAbierta(this))
            {
                // Close is queued to run after Load returns, so the form closes from the message
                // loop instead of while it is still loading.
                BeginInvoke(new Action(Close));
                return;
            }

            // For example, store "Centro" with register "Caja 2" gives "Movimiento de Caja –
            // Centro / Caja 2". Without a register name only the store is appended, and "Tienda"
            // is used when there is no user.
            Text = "Movimiento de Caja – " +
                   (Program.UsuarioActual?.NombreTienda ?? "Tienda") +
                   (string.IsNullOrEmpty(Program.UsuarioActual?.NombreCaja) ? "" :
                       " / " + Program.UsuarioActual!.NombreCaja);

            txtFechaHora.Text = FormatoFechaDocumento.FechaHora(HorarioSistema.AhoraDelServidorOLocal());
            txtUsuario.Text = Program.UsuarioActual?.NombreCompleto
                              ?? Program.UsuarioActual?.Usuario ?? "";

            // Selects "Retiro", the first designer item. This runs before ConfigurarGastos
            // attaches its SelectedIndexChanged handler, so it causes no panel toggle.
            cmbTipoMovimiento.SelectedIndex = 0;

            // The order matters. The delivery selector positions itself under the payment
            // selector, and it may grow the movement group and shift the controls below it. The
            // expense panel is then placed under the grown group, and the reprint button takes its
            // top from the already shifted Guardar. The balance is read last, with no payment
            // method selected yet.
            ConfigurarSelectorFormaPago();
            ConfigurarSelectorRepartidor();
            ConfigurarGastos();
            ConfigurarReimpresion();
            CargarSaldoActual();

            spnMonto.Focus();
        }

        /// <summary>El botón se arma en código: si no se puede crear, el cuadro sigue sirviendo sin él.</summary>
        private void ConfigurarReimpresion()
        {
            try
            {
                // Placed at the left edge of the balance group on Guardar's row. Since it is
                // created after any delivery-selector shift, it starts aligned with the shifted
                // buttons.
                btnReimprimir = new SimpleButton
                {
                    Name = "btnReimprimir",
                    Text = "Reimprimir…",
                    Location = new Point(grpSaldoCaja.Left, btnGuardar.Top),
                    Size = new Size(150, btnGuardar.Height),
                    ToolTip = "Busca un retiro, incremento o gasto ya registrado y vuelve a imprimir su comprobante, marcado como REIMPRESIÓN."
                };
                btnReimprimir.Click += (_, _) => AbrirReimpresion();
                // Added to the form itself, not to a group, so AplicarVisibilidadGasto moves it
                // together with Guardar and Cancelar.
                Controls.Add(btnReimprimir);
                btnReimprimir.BringToFront();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmMovimientoCaja] botón reimprimir: " + ex.Message);
                btnReimprimir = null;
            }
        }

        /// <summary>Abre «Traspasos entre cajas» en la pestaña de enviar.</summary>
        private void btnTraspasoCaja_Click(object sender, EventArgs e)
        {
            AbrirTraspasos();
        }

        internal void AbrirTraspasos()
        {
            // Si la ventana de traspasos falla, el movimiento en captura no se pierde.
            try
            {
                // The using statement disposes the transfers dialog as soon as ShowDialog returns.
                using var traspasos = new FrmTraspasosCaja();
                // Opens the dialog on its "Enviar" tab.
                traspasos.AbrirEn("Enviar");
                traspasos.ShowDialog(this);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmMovimientoCaja.AbrirTraspasos",
                    "No se pudo abrir «Traspasos entre cajas». El movimiento en captura no se perdió.", ex);
            }

            // Un traspaso pudo enviar o recibir dinero mientras estaba abierto: se relee el saldo.
            CargarSaldoActual();
        }

        private void AbrirReimpresion()
        {
            try
            {
                // The search starts with the type currently chosen. It is Gasto when EsTipoGasto
                // is true, and Incremento when the combo reads "Incremento" in any casing.
                // Anything else, including an empty combo, searches withdrawals.
                using var frm = new FrmReimprimirMovimientoCaja(
                    EsTipoGasto()
                        ? CajaService.TipoBusquedaMovimiento.Gasto
                        : string.Equals(cmbTipoMovimiento.Text?.Trim(), "Incremento", StringComparison.OrdinalIgnoreCase)
                            ? CajaService.TipoBusquedaMovimiento.Incremento
                            : CajaService.TipoBusquedaMovimiento.Retiro);
                frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                // Si la búsqueda se cae, el movimiento que el cajero estaba capturando sigue ahí.
                ErroresUi.Mostrar(this, "FrmMovimientoCaja.AbrirReimpresion",
                    "No se pudo abrir la búsqueda de movimientos para reimprimir. El movimiento en captura no se perdió.", ex);
            }
        }

        /// <summary>
        /// Agrega bajo el motivo el selector de forma de pago del movimiento. Si no se puede
        /// armar, el cuadro sigue funcionando sin él.
        /// </summary>
        private void ConfigurarSelectorFormaPago()
        {
            try
            {
                // The designer memo is 80 tall. Capping it at 50 frees room under it inside the
                // 230-high group: the memo sits at 117, so its bottom becomes 167, the selector
                // goes at 175 and ends at 197.
                if (memoMotivo.Height > 50) memoMotivo.Height = 50;

                // The label sits 2 pixels lower than the editor (memo bottom + 10 against + 8), so
                // its text lines up with the editor's text.
                int top = memoMotivo.Bottom + 10;

                var lblFormaPago = new LabelControl
                {
                    Text = "Forma de pago:",
                    Location = new Point(lblMotivo.Left, top),
                    AutoSizeMode = LabelAutoSizeMode.None,
                    Size = new Size(150, 20)
                };

                lueFormaPago = new LookUpEdit
                {
                    Name = "lueFormaPago",
                    Location = new Point(memoMotivo.Left, memoMotivo.Bottom + 8),
                    Size = new Size(memoMotivo.Width, 22)
                };
                lueFormaPago.Properties.NullText = "(Seleccione)";
                lueFormaPago.Properties.ShowHeader = false;
                // The text editor is disabled, so a method can only be chosen from the list and
                // EditValue is always a row key or null.
                lueFormaPago.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;

                grpMovimiento.Controls.Add(lblFormaPago);
                grpMovimiento.Controls.Add(lueFormaPago);
                lblFormaPago.BringToFront();
                lueFormaPago.BringToFront();

                // Loading can fail quietly and leave an empty list. ResolverFormaYPolitica retries
                // the load at save time in that case.
                CargarFormasRetiroIncremento();

                // El saldo mostrado abajo se recalcula para la forma elegida.
                lueFormaPago.EditValueChanged += (_, _) => CargarSaldoActual();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmMovimientoCaja] selector forma de pago: " + ex.Message);
                // With the selector null, every other method treats the payment method as absent
                // instead of failing.
                lueFormaPago = null;
            }
        }

        /// <summary>
        /// Solo las formas marcadas para retiros e incrementos. Si ninguna está marcada se
        /// ofrecen todas las activas.
        /// </summary>
        private void CargarFormasRetiroIncremento()
        {
            // Returns early when the selector could not be built. This matters for the retry from
            // ResolverFormaYPolitica.
            if (lueFormaPago == null) return;

            var dt = new DataTable();
            try
            {
                // The connection is disposed when the try block ends, after both queries.
                using var cn = SqlConnectionFactory.OpenNew("CargarFormasRetiroIncremento", SqlConnectionFactory.Here());

                // Blank names are shown as "Forma " plus the id, and a NULL Activo counts as
                // active. Only methods flagged for withdrawals and increments are listed.
                using var da = new Microsoft.Data.SqlClient.SqlDataAdapter(@"
SELECT IdFormaPago, LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(RTRIM(Nombre)), ''), CONCAT('Forma ', IdFormaPago)))) AS Nombre
FROM dbo.FormasPago
WHERE ISNULL(AplicaRetirosIncrementos, 0) = 1 AND ISNULL(Activo, 1) = 1
ORDER BY Nombre", cn);
                da.Fill(dt);

                // When no method carries the flag, the list falls back to every active method
                // instead of offering nothing.
                if (dt.Rows.Count == 0)
                {
                    // A new table is used so the fallback query does not mix with the schema or
                    // rows of the first one.
                    dt = new DataTable();
                    using var daAll = new Microsoft.Data.SqlClient.SqlDataAdapter(@"
SELECT IdFormaPago, LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(RTRIM(Nombre)), ''), CONCAT('Forma ', IdFormaPago)))) AS Nombre
FROM dbo.FormasPago
WHERE ISNULL(Activo, 1) = 1
ORDER BY Nombre", cn);
                    daAll.Fill(dt);
                }
            }
            catch (Exception ex)
            {
                // On failure the table may be empty, and it is still bound below.
                // HayFormasQueOfrecer then reports no methods, which the withdrawal policy
                // receives as input.
                AppLogger.Debug("[FrmMovimientoCaja] cargar formas: " + ex.Message);
            }

            lueFormaPago.Properties.DataSource = dt;
            lueFormaPago.Properties.DisplayMember = "Nombre";
            lueFormaPago.Properties.ValueMember = "IdFormaPago";
            lueFormaPago.Properties.Columns.Clear();
            lueFormaPago.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Forma de pago"));
            // The selection is cleared on every load, so the cashier must pick a method again
            // after a reload.
            lueFormaPago.EditValue = null;
        }

        private int? ObtenerIdFormaSeleccionada()
        {
            // Returns null when the selector is missing, nothing is selected, the value is DBNull
            // or non-numeric, or the id is not positive.
            if (lueFormaPago?.EditValue != null && lueFormaPago.EditValue != DBNull.Value
                && int.TryParse(lueFormaPago.EditValue.ToString(), out int id) && id > 0)
                return id;

            return null;
        }

        /// <summary>Indica si el selector tiene alguna forma de pago para elegir.</summary>
        private bool HayFormasQueOfrecer()
        {
            // False when the selector is missing, its source is not a DataTable, or the table has
            // no rows.
            return lueFormaPago?.Properties.DataSource is DataTable t && t.Rows.Count > 0;
        }

        /// <summary>
        /// Evalúa la política de retiros (ver <see cref="RetiroPolitica"/>) para la forma
        /// de pago elegida: avisa si bloquea y pide confirmación cuando hace falta.
        /// </summary>
        /// <param name="idFormaPago">La forma de pago elegida, si hay.</param>
        /// <returns>True si el movimiento puede seguir.</returns>
        private bool ResolverFormaYPolitica(string tipo, decimal monto, out int? idFormaPago)
        {
            // The out value starts with the current selection and may be replaced after a reload
            // below. Callers use whatever value this method settles on.
            idFormaPago = ObtenerIdFormaSeleccionada();

            // A retry happens only when nothing is selected, the list is empty, and the selector
            // exists. A reload clears the selection, so the retry usually still yields null, but
            // the policy then sees that methods are available.
            if (!idFormaPago.HasValue && !HayFormasQueOfrecer() && lueFormaPago != null)
            {
                // Las formas no se pudieron cargar antes: se reintenta.
                CargarFormasRetiroIncremento();
                idFormaPago = ObtenerIdFormaSeleccionada();
            }

            // Decides whether this counts as cash leaving the drawer. An expense counts only when
            // a cash method is chosen, so an expense paid by card gives false. An increment is
            // always false. Anything else, such as a withdrawal with or without a method, gives
            // true.
            var retiroEfectivo = string.Equals(tipo, TipoGasto, StringComparison.OrdinalIgnoreCase)
                ? idFormaPago.HasValue && CajaService.EsFormaPagoEfectivo(idFormaPago.Value)
                : !string.Equals(tipo, "Incremento", StringComparison.OrdinalIgnoreCase);

            // RetiroPolitica makes the decision from the amount, the method, whether methods exist
            // and whether cash leaves. This method only shows the outcome.
            var v = RetiroPolitica.Evaluar(monto, idFormaPago, HayFormasQueOfrecer(), retiroEfectivo);
            if (v.EsBloqueado)
            {
                XtraMessageBox.Show(v.Motivo,
                    retiroEfectivo ? "Retiro no permitido" : "Movimiento no permitido",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The selector gets focus only when the method is missing, which is the likely
                // cause to correct.
                if (!idFormaPago.HasValue) lueFormaPago?.Focus();
                return false;
            }

            // A confirmation defaults to No. A blocking result never reaches this point because it
            // has already returned false.
            if (v.RequiereConfirmar)
            {
                var resp = XtraMessageBox.Show(v.Motivo, "Confirmar movimiento",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (resp != DialogResult.Yes) return false;
            }

            return true;
        }

        private void CargarSaldoActual()
        {
            try
            {
                // With a method selected, the balance shown is that method's. Otherwise the
                // drawer-wide expected balance is shown.
                var idForma = ObtenerIdFormaSeleccionada();

                if (idForma.HasValue)
                {
                    var porForma = CajaService.ObtenerSaldoPorForma(idForma.Value);
                    grpSaldoCaja.Text = string.IsNullOrWhiteSpace(porForma.Nombre)
                        ? "Saldo Esperado de Caja"
                        : "Saldo esperado — " + porForma.Nombre;
                    // A positive reserved amount is appended to the caption. For example, 150
                    // gives " · apartado en traspasos: $150.00".
                    if (porForma.Apartado > 0m)
                        grpSaldoCaja.Text += $" · apartado en traspasos: ${porForma.Apartado:N2}";

                    txtFondoInicial.Text = "$" + porForma.FondoInicial.ToString("N2");
                    txtRetirosDia.Text = "$" + porForma.Retiros.ToString("N2");
                    txtIncrementosDia.Text = "$" + porForma.Incrementos.ToString("N2");
                    txtSaldoEsperado.Text = "$" + porForma.Esperado.ToString("N2");
                    PintarSaldo(porForma.Esperado);
                    return;
                }

                // The caption is reset, because a previous per-method read may have left a method
                // name in it.
                grpSaldoCaja.Text = "Saldo Esperado de Caja";
                var saldo = CajaService.ObtenerSaldoEsperado();
                txtFondoInicial.Text = "$" + saldo.FondoInicial.ToString("N2");
                txtRetirosDia.Text = "$" + saldo.TotalRetiros.ToString("N2");
                txtIncrementosDia.Text = "$" + saldo.TotalIncrementos.ToString("N2");
                txtSaldoEsperado.Text = "$" + saldo.SaldoEsperado.ToString("N2");
                PintarSaldo(saldo.SaldoEsperado);
            }
            catch (Exception ex)
            {
                // El saldo esperado es informativo: si no se puede leer se avisa aquí.
                AppLogger.Debug("[FrmMovimientoCaja] saldo: " + ex.Message);
                // Every value is shown as a dash, and the saldo is repainted as zero, so it shows
                // in the normal colour rather than red.
                grpSaldoCaja.Text = "Saldo esperado: no se pudo leer";
                txtFondoInicial.Text = "—";
                txtRetirosDia.Text = "—";
                txtIncrementosDia.Text = "—";
                txtSaldoEsperado.Text = "—";
                PintarSaldo(0m);
            }
        }

        /// <summary>El saldo esperado solo se pinta en rojo cuando es negativo.</summary>
        private void PintarSaldo(decimal saldo)
        {
            // The colour is always assigned, and only the UseForeColor flag decides whether it
            // applies. Zero and positive balances therefore fall back to the default appearance,
            // and only negatives show in red.
            txtSaldoEsperado.Appearance.ForeColor = ColorSemantico.Malo;
            txtSaldoEsperado.Appearance.Options.UseForeColor = saldo < 0m;
        }

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            // Nada se registra hasta acabar las validaciones y la confirmación.
            var tipoInput = (cmbTipoMovimiento.Text ?? "").Trim();
            // The combo does not accept typed text, but no item may be selected, which leaves the
            // text empty.
            if (string.IsNullOrEmpty(tipoInput))
            {
                XtraMessageBox.Show("Seleccione el tipo de movimiento.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                cmbTipoMovimiento.Focus();
                return;
            }

            // Un gasto lleva su propio flujo de captura y registro.
            if (EsTipoGasto())
            {
                GuardarGasto();
                return;
            }

            // ToDecimal turns a missing or unparsable value into 0, so it fails the positive check
            // below.
            var monto = ToDecimal(spnMonto.EditValue);
            if (monto <= 0)
            {
                XtraMessageBox.Show("Ingrese un monto mayor a cero.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                spnMonto.Focus();
                return;
            }

            var motivo = (memoMotivo.Text ?? "").Trim();
            if (string.IsNullOrEmpty(motivo))
            {
                XtraMessageBox.Show("Ingrese el motivo del movimiento.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                memoMotivo.Focus();
                return;
            }

            // The policy runs before the permission check, so a blocked withdrawal is reported
            // without asking for credentials.
            if (!ResolverFormaYPolitica(tipoInput, monto, out var idFormaPago)) return;

            // Permission is checked after validation and before the confirmation, so nothing is
            // registered without it.
            if (!RoleGuard.RequirePermission(this, "FUNC_MOV_CAJA"))
                return;

            // The method and delivery lines appear in the confirmation only when something is
            // selected.
            var formaTexto = (lueFormaPago?.Text ?? string.Empty).Trim();
            var repartidorTexto = TextoRepartidorSeleccionado();
            var mensaje =
                $"¿Desea registrar el siguiente movimiento?\n\n" +
                $"Tipo:   {tipoInput}\n" +
                $"Monto:  ${monto:N2}\n" +
                (formaTexto.Length > 0 ? $"Forma:  {formaTexto}\n" : "") +
                (repartidorTexto.Length > 0 ? $"Entrega a: {repartidorTexto}\n" : "") +
                $"Motivo: {motivo}";

            // Retiro: el botón por omisión es No. Incremento: es Sí.
            var esRetiro = !string.Equals(tipoInput, "Incremento", StringComparison.OrdinalIgnoreCase);
            // Withdrawals default to No and increments to Yes, so pressing Enter through a
            // withdrawal does not register it.
            var confirm = XtraMessageBox.Show(
                mensaje,
                "Confirmar movimiento",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                esRetiro ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1);

            if (confirm != DialogResult.Yes) return;

            // The delivery id is read here, at save time, so a selection changed during the
            // confirmation is not possible.
            RegistrarMovimiento(tipoInput, monto, motivo, idFormaPago, ObtenerIdRepartidorSeleccionado());
        }

        /// <summary>Registra el movimiento, avisa, muestra el resumen e imprime el comprobante.</summary>
        private void RegistrarMovimiento(string tipo, decimal monto, string motivo, int? idFormaPago = null, int? idRepartidor = null)
        {
            CajaService.MovimientoCajaResultado registro;
            try
            {
                // Only the type, amount, motive, payment method and delivery person vary. The
                // other arguments are the same constants for every call from this form.
                registro = CajaService.RegistrarMovimientoCaja(
                    tipo, monto, motivo,
                    null, null, idFormaPago, null, null, false,
                    idRepartidor, true, null);
            }
            catch (Exception ex) when ((ex is InvalidOperationException or ArgumentException)
                && !(ex.Source?.Contains("SqlClient", StringComparison.OrdinalIgnoreCase) == true))
            {
                ErroresUi.Registrar("FrmMovimientoCaja.RegistrarMovimiento", ex);

                XtraMessageBox.Show(ex.Message, "Movimiento no registrado",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmMovimientoCaja.RegistrarMovimiento",
                    "No se pudo registrar el movimiento de caja. Verifique el corte antes de repetirlo: si el dinero ya salió del cajón, repetirlo lo descuadra.",
                    ex);
                return;
            }

            // Set as soon as the service returns. From here on, closing the form does not ask to
            // discard, even if a later step fails.
            _guardado = true;
            var folio = FolioComprobante(registro.IdMovimiento);
            // El movimiento YA está registrado: un fallo de aquí en adelante no debe
            // hacer que el cajero lo vuelva a capturar.
            try
            {
                // The per-method raw balance is read again after registering. Without a method,
                // the totals returned by the registration are used instead.
                var forma = idFormaPago.HasValue ? CajaService.ObtenerSaldoBrutoPorForma(idFormaPago.Value) : null;
                var nombreFormaLbl = forma?.Nombre ?? "";
                var retirosFormaLbl = forma?.Retiros ?? registro.TotalRetirosDia;
                var incrFormaLbl = forma?.Incrementos ?? registro.TotalIncrementosDia;
                decimal saldoFormaLbl = (forma?.Esperado ?? registro.SaldoEsperado);

                // A type containing "retiro" in any casing raises a RETIRO alert. Every other
                // type, including Incremento, raises an INCREMENTO alert with the method name when
                // one is known.
                if (tipo != null && tipo.IndexOf("retiro", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var titulo = $"Retiro de caja {monto:C2}";
                    var cuerpo = $"Motivo: {motivo}\nUsuario: {Program.UsuarioActual?.Usuario}\n" +
                                 $"Retiros del día: {retirosFormaLbl:C2} · Saldo esperado: {saldoFormaLbl:C2}";
                    IxriZo.Notificaciones.AlertasService.Encolar("RETIRO", titulo, cuerpo, monto,
                        Program.UsuarioActual?.IdTienda);
                }
                else
                {
                    var titulo = $"Entrada de efectivo a caja {monto:C2}";
                    var cuerpo = $"Motivo: {motivo}\nUsuario: {Program.UsuarioActual?.Usuario}\n" +
                                 (string.IsNullOrWhiteSpace(nombreFormaLbl) ? "" : "Forma: " + nombreFormaLbl + "\n") +
                                 $"Entradas del día: {incrFormaLbl:C2} · Saldo esperado: {saldoFormaLbl:C2}";
                    IxriZo.Notificaciones.AlertasService.Encolar("INCREMENTO", titulo, cuerpo, monto,
                        Program.UsuarioActual?.IdTienda);
                }

                // Notifies other listeners for the same store. It runs inside the try, so a
                // failure here is reported like the other after-save failures.
                IxriZo.Servicios.ToGoNotifier.NotificarMovimiento(Program.UsuarioActual?.IdTienda);

                // The labels are updated from values already read instead of querying again. The
                // initial fund label is left as it was.
                if (!string.IsNullOrWhiteSpace(nombreFormaLbl))
                    grpSaldoCaja.Text = "Saldo esperado — " + nombreFormaLbl;
                txtRetirosDia.Text = "$" + retirosFormaLbl.ToString("N2");
                txtIncrementosDia.Text = "$" + incrFormaLbl.ToString("N2");
                txtSaldoEsperado.Text = "$" + saldoFormaLbl.ToString("N2");
                PintarSaldo(saldoFormaLbl);
                var bloqueForma = string.IsNullOrWhiteSpace(nombreFormaLbl) ? "" : $" ({nombreFormaLbl})";
                // The consecutive line appears only when the service returned one. For example,
                // method "Efectivo" with consecutive 12 gives "Consecutivo (Efectivo):  #12".
                var folioForma = registro.FolioForma.HasValue ? $"Consecutivo{bloqueForma}:  #{registro.FolioForma.Value}\n" : "";
                XtraMessageBox.Show(
                    $"{tipo} {folio} registrado.\n\n" +
                    $"Monto:               ${monto:N2}\n" +
                    folioForma +
                    "\n" +
                    $"Retiros del día{bloqueForma}:      ${retirosFormaLbl:N2}\n" +
                    $"Incrementos del día{bloqueForma}:  ${incrFormaLbl:N2}\n" +
                    $"Saldo esperado{bloqueForma}:       ${saldoFormaLbl:N2}",
                    "Movimiento registrado",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // The receipt is printed with exactly the totals shown in the summary. It runs
                // after the summary box is dismissed.
                ImprimirMovimientoCaja(tipo, monto, motivo, registro,
                    nombreFormaLbl, retirosFormaLbl, incrFormaLbl, saldoFormaLbl);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmMovimientoCaja.RegistrarMovimiento.Despues",
                    "El movimiento " + folio + " SÍ quedó registrado; lo que falló fue lo de después (el saldo o el aviso). No lo vuelva a capturar: el comprobante se saca con «Reimprimir…».",
                    ex);
            }

            // OK: quien abrió la ventana se entera de que hubo un movimiento.
            DialogResult = DialogResult.OK;
            // DialogResult is already OK, and _guardado is true, so closing does not prompt.
            Close();
        }

        private void btnCancelar_Click(object sender, EventArgs e)
        {
            // Cancel still closes through OnFormClosing, so captured data prompts before it is
            // discarded.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        // === helpers ===
        private static decimal ToDecimal(object value)
        {
            // Null and DBNull become 0. Other values are parsed from their string form in the
            // current culture, so a decimal from the spin editor round-trips, and anything
            // unparsable also becomes 0.
            if (value == null || value == DBNull.Value) return 0m;
            return decimal.TryParse(value.ToString(), out var d) ? d : 0m;
        }

        private static string ObtenerNombreCajaActual()
        {
            // Uses the register name when there is one. Otherwise it builds one from the id, for
            // example "Caja 7", or falls back to plain "Caja".
            if (!string.IsNullOrWhiteSpace(Program.UsuarioActual?.NombreCaja))
                return Program.UsuarioActual.NombreCaja;
            return Program.IdCaja.HasValue ? $"Caja {Program.IdCaja.Value}" : "Caja";
        }

        private void ImprimirMovimientoCaja(string tipo, decimal monto, string motivo,
            CajaService.MovimientoCajaResultado resultado,
            string nombreForma, decimal retirosDia, decimal incrementosDia, decimal saldoEsperado)
        {
            try
            {
                // Store and user names use the same fallbacks as the window title and the user
                // label.
                string nombreTienda = Program.UsuarioActual?.NombreTienda ?? "Tienda";
                string nombreCaja = ObtenerNombreCajaActual();
                string usuario = Program.UsuarioActual?.NombreCompleto
                                 ?? Program.UsuarioActual?.Usuario ?? string.Empty;
                // Saldo antes del movimiento: un retiro lo bajó, un incremento lo subió.
                var saldoAnterior = tipo == "Retiro"
                    ? saldoEsperado + monto
                    : saldoEsperado - monto;
                // The payment method is put in front of the motive on the receipt. For example,
                // "Efectivo" with "cambio" gives "[Efectivo] cambio"; without a method the motive
                // is printed alone.
                var formaProyectada = string.IsNullOrWhiteSpace(nombreForma)
                    ? motivo : "[" + nombreForma + "] " + motivo;

                var servicio = new MovimientoCajaPrintService();
                // The balance after the movement is passed both as the expected balance and as the
                // new balance. The trailing arguments are the same constants as in ImprimirGasto.
                servicio.Imprimir(
                    resultado.IdMovimiento,
                    tipo, monto,
                    formaProyectada,
                    retirosDia, incrementosDia, saldoEsperado,
                    usuario,
                    nombreTienda, nombreCaja,
                    HorarioSistema.AhoraServidor(),
                    saldoAnterior,
                    saldoEsperado,
                    "", "", false, true, "");
            }
            catch (Exception ex)
            {
                // El movimiento ya está guardado; solo falló el comprobante.
                ErroresUi.Mostrar(this, "FrmMovimientoCaja.ImprimirMovimientoCaja",
                    "El movimiento " + FolioComprobante(resultado.IdMovimiento) + " SÍ quedó registrado, pero su comprobante no salió. Sáquelo con «Reimprimir…» en esta misma ventana.",
                    ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here. Controls added in code belong to the
            // form's Controls collection and are disposed with the form.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed designer layout that the rest of the code computes from. The movement
        /// group is 230 tall at y 78, its memo sits at 117 with height 80, the balance group is at
        /// 318, the buttons are at 430, and the client area is 540 by 480. The combo holds only
        /// Retiro and Incremento here; Gasto is added at load.
        /// </summary>
        private void InitializeComponent()
        {
            lblTitulo = new LabelControl();
            lblFechaHora = new LabelControl();
            txtFechaHora = new LabelControl();
            lblUsuario = new LabelControl();
            txtUsuario = new LabelControl();
            grpMovimiento = new GroupControl();
            lblTipoMovimiento = new LabelControl();
            cmbTipoMovimiento = new ComboBoxEdit();
            lblMonto = new LabelControl();
            spnMonto = new DevExpress.XtraEditors.SpinEdit();
            lblMotivo = new LabelControl();
            memoMotivo = new MemoEdit();
            grpSaldoCaja = new GroupControl();
            lblFondoInicial = new LabelControl();
            txtFondoInicial = new LabelControl();
            lblRetirosDia = new LabelControl();
            txtRetirosDia = new LabelControl();
            lblIncrementosDia = new LabelControl();
            txtIncrementosDia = new LabelControl();
            lblSaldoEsperado = new LabelControl();
            txtSaldoEsperado = new LabelControl();
            btnGuardar = new SimpleButton();
            btnCancelar = new SimpleButton();
            btnTraspasoCaja = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)grpMovimiento).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbTipoMovimiento.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnMonto.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)memoMotivo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grpSaldoCaja).BeginInit();
            SuspendLayout();

            // lblTitulo
            lblTitulo.Appearance.Font = new Font("Tahoma", 14F, FontStyle.Bold);
            lblTitulo.Location = new Point(20, 15);
            lblTitulo.Name = "lblTitulo";
            lblTitulo.Text = "Movimiento de Caja";

            // lblFechaHora
            lblFechaHora.Location = new Point(20, 50);
            lblFechaHora.Name = "lblFechaHora";
            lblFechaHora.Text = "Fecha y hora:";

            // txtFechaHora
            txtFechaHora.Location = new Point(110, 50);
            txtFechaHora.Name = "txtFechaHora";
            txtFechaHora.AutoSizeMode = LabelAutoSizeMode.None;
            txtFechaHora.Size = new Size(180, 18);
            txtFechaHora.Appearance.Font = new Font("Tahoma", 9F, FontStyle.Bold);

            // lblUsuario
            lblUsuario.Location = new Point(310, 50);
            lblUsuario.Name = "lblUsuario";
            lblUsuario.Text = "Usuario:";

            // txtUsuario
            txtUsuario.Location = new Point(370, 50);
            txtUsuario.Name = "txtUsuario";
            txtUsuario.AutoSizeMode = LabelAutoSizeMode.None;
            txtUsuario.Size = new Size(150, 18);
            txtUsuario.Appearance.Font = new Font("Tahoma", 9F, FontStyle.Bold);

            // grpMovimiento
            grpMovimiento.Location = new Point(20, 78);
            grpMovimiento.Name = "grpMovimiento";
            grpMovimiento.Size = new Size(500, 230);
            grpMovimiento.Text = "Datos del Movimiento";

            int top = 35;
            int lblX = 15;
            int ctrlX = 170;
            int ctrlW = 305;

            // lblTipoMovimiento
            lblTipoMovimiento.Location = new Point(lblX, top);
            lblTipoMovimiento.Name = "lblTipoMovimiento";
            lblTipoMovimiento.Text = "Tipo de movimiento:";
            lblTipoMovimiento.Appearance.Font = new Font("Tahoma", 9F, FontStyle.Bold);

            // cmbTipoMovimiento
            cmbTipoMovimiento.Location = new Point(ctrlX, top - 3);
            cmbTipoMovimiento.Name = "cmbTipoMovimiento";
            cmbTipoMovimiento.Size = new Size(ctrlW, 20);
            cmbTipoMovimiento.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cmbTipoMovimiento.Properties.Items.AddRange(new object[] { "Retiro", "Incremento" });
            cmbTipoMovimiento.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });

            top += 40;

            // lblMonto
            lblMonto.Location = new Point(lblX, top);
            lblMonto.Name = "lblMonto";
            lblMonto.Text = "Monto: $";
            lblMonto.Appearance.Font = new Font("Tahoma", 9F, FontStyle.Bold);

            // spnMonto
            spnMonto.Location = new Point(ctrlX, top - 3);
            spnMonto.Name = "spnMonto";
            spnMonto.Size = new Size(ctrlW, 22);
            spnMonto.Properties.IsFloatValue = true;
            spnMonto.Properties.Mask.EditMask = "n2";
            spnMonto.Properties.MaxValue = 9999999m;
            spnMonto.Properties.MinValue = 0m;
            spnMonto.EditValue = 0m;
            spnMonto.Properties.Appearance.Font = new Font("Tahoma", 11F, FontStyle.Bold);
            spnMonto.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });

            top += 45;

            // lblMotivo
            lblMotivo.Location = new Point(lblX, top);
            lblMotivo.Name = "lblMotivo";
            lblMotivo.Text = "Motivo:";
            lblMotivo.Appearance.Font = new Font("Tahoma", 9F);

            // memoMotivo
            memoMotivo.Location = new Point(ctrlX, top - 3);
            memoMotivo.Name = "memoMotivo";
            memoMotivo.Size = new Size(ctrlW, 80);
            memoMotivo.Properties.Appearance.Font = new Font("Tahoma", 9F);

            grpMovimiento.Controls.AddRange(new Control[]
            {
                lblTipoMovimiento, cmbTipoMovimiento, lblMonto, spnMonto, lblMotivo, memoMotivo
            });

            // grpSaldoCaja
            grpSaldoCaja.Location = new Point(20, 318);
            grpSaldoCaja.Name = "grpSaldoCaja";
            grpSaldoCaja.Size = new Size(500, 100);
            grpSaldoCaja.Text = "Saldo Esperado de Caja";

            int fila = 30;
            int valorX = 130;
            int valorW = 90;

            // lblFondoInicial
            lblFondoInicial.Location = new Point(15, fila);
            lblFondoInicial.Name = "lblFondoInicial";
            lblFondoInicial.Text = "Fondo inicial:";

            // txtFondoInicial
            txtFondoInicial.Location = new Point(valorX, fila);
            txtFondoInicial.Name = "txtFondoInicial";
            txtFondoInicial.AutoSizeMode = LabelAutoSizeMode.None;
            txtFondoInicial.Size = new Size(valorW, 18);
            txtFondoInicial.Text = "$0.00";
            txtFondoInicial.Appearance.TextOptions.HAlignment = HorzAlignment.Far;

            // lblRetirosDia
            lblRetirosDia.Location = new Point(240, fila);
            lblRetirosDia.Name = "lblRetirosDia";
            lblRetirosDia.Text = "Retiros:";

            // txtRetirosDia
            txtRetirosDia.Location = new Point(300, fila);
            txtRetirosDia.Name = "txtRetirosDia";
            txtRetirosDia.AutoSizeMode = LabelAutoSizeMode.None;
            txtRetirosDia.Size = new Size(valorW, 18);
            txtRetirosDia.Text = "$0.00";
            txtRetirosDia.Appearance.ForeColor = Color.Red;
            txtRetirosDia.Appearance.TextOptions.HAlignment = HorzAlignment.Far;

            // lblIncrementosDia
            lblIncrementosDia.Location = new Point(400, fila);
            lblIncrementosDia.Name = "lblIncrementosDia";
            lblIncrementosDia.Text = "Inc:";

            // txtIncrementosDia
            txtIncrementosDia.Location = new Point(425, fila);
            txtIncrementosDia.Name = "txtIncrementosDia";
            txtIncrementosDia.AutoSizeMode = LabelAutoSizeMode.None;
            txtIncrementosDia.Size = new Size(60, 18);
            txtIncrementosDia.Text = "$0.00";
            txtIncrementosDia.Appearance.ForeColor = Color.Green;
            txtIncrementosDia.Appearance.TextOptions.HAlignment = HorzAlignment.Far;

            fila += 35;

            // lblSaldoEsperado
            lblSaldoEsperado.Location = new Point(15, fila);
            lblSaldoEsperado.Name = "lblSaldoEsperado";
            lblSaldoEsperado.Text = "SALDO ESPERADO:";
            lblSaldoEsperado.Appearance.Font = new Font("Tahoma", 10F, FontStyle.Bold);

            // txtSaldoEsperado
            txtSaldoEsperado.Location = new Point(170, fila);
            txtSaldoEsperado.Name = "txtSaldoEsperado";
            txtSaldoEsperado.AutoSizeMode = LabelAutoSizeMode.None;
            txtSaldoEsperado.Size = new Size(130, 22);
            txtSaldoEsperado.Text = "$0.00";
            txtSaldoEsperado.Appearance.Font = new Font("Tahoma", 10F, FontStyle.Bold);
            txtSaldoEsperado.Appearance.ForeColor = Color.DarkGreen;
            txtSaldoEsperado.Appearance.TextOptions.HAlignment = HorzAlignment.Far;

            grpSaldoCaja.Controls.AddRange(new Control[]
            {
                lblFondoInicial, txtFondoInicial, lblRetirosDia, txtRetirosDia,
                lblIncrementosDia, txtIncrementosDia, lblSaldoEsperado, txtSaldoEsperado
            });

            // btnGuardar
            btnGuardar.Location = new Point(290, 430);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(115, 35);
            btnGuardar.Text = "Guardar";
            btnGuardar.Appearance.Font = new Font("Tahoma", 9F, FontStyle.Bold);
            btnGuardar.Click += btnGuardar_Click;

            // btnCancelar
            btnCancelar.Location = new Point(415, 430);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(105, 35);
            btnCancelar.Text = "Cancelar";
            btnCancelar.Click += btnCancelar_Click;

            // btnTraspasoCaja
            btnTraspasoCaja.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnTraspasoCaja.Location = new Point(350, 12);
            btnTraspasoCaja.Name = "btnTraspasoCaja";
            btnTraspasoCaja.Size = new Size(170, 30);
            btnTraspasoCaja.Text = "Traspaso a otra caja…";
            btnTraspasoCaja.ToolTip = "Envía dinero de esta caja a otra, o acepta el que otra caja le envió (Traspasos entre cajas).";
            btnTraspasoCaja.Click += btnTraspasoCaja_Click;

            // FrmMovimientoCaja
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(540, 480);
            Controls.Add(lblTitulo);
            Controls.Add(lblFechaHora);
            Controls.Add(txtFechaHora);
            Controls.Add(lblUsuario);
            Controls.Add(txtUsuario);
            Controls.Add(grpMovimiento);
            Controls.Add(grpSaldoCaja);
            Controls.Add(btnGuardar);
            Controls.Add(btnCancelar);
            Controls.Add(btnTraspasoCaja);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmMovimientoCaja";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Movimiento de Caja – Retiros / Incrementos";
            Load += FrmMovimientoCaja_Load;
            ((System.ComponentModel.ISupportInitialize)grpMovimiento).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbTipoMovimiento.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnMonto.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)memoMotivo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)grpSaldoCaja).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #region Gasto

        /// <summary>True si el tipo elegido en el combo es «Gasto».</summary>
        private bool EsTipoGasto()
        {
            // Without the expense module this is always false, so the text "Gasto" never triggers
            // the expense path.
            if (!_gastosDisponibles) return false;
            // The trimmed text is compared ignoring case, the same way the type is compared in the
            // other checks.
            return string.Equals((cmbTipoMovimiento.Text ?? "").Trim(), TipoGasto,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Muestra u oculta el panel del gasto y recorre hacia abajo (o hacia arriba) lo
        /// que queda debajo de él.
        /// </summary>
        private void AplicarVisibilidadGasto()
        {
            // Returns early when the panel was never built, so the layout never moves when
            // expenses are unavailable.
            if (grpGasto == null) return;

            var visible = EsTipoGasto();
            // Acts only on an actual change. Switching between Retiro and Incremento therefore
            // moves nothing.
            if (visible == _panelGastoVisible) return;
            _panelGastoVisible = visible;

            // For example, with the designer positions, showing the panel moves the balance group
            // from 318 to 613 and the client height from 480 to 775, and hiding it reverses
            // exactly that.
            int delta = visible ? AltoPanelGasto : -AltoPanelGasto;
            grpGasto.Visible = visible;
            // Hiding the panel drops any loaded invoice, which also unlocks the amount field that
            // withdrawals and increments share.
            if (!visible && _facturaGasto != null) QuitarXmlGasto();

            // Only the controls below the panel move. The panel itself was placed at the movement
            // group's bottom plus 10 when it was built.
            grpSaldoCaja.Top += delta;
            btnGuardar.Top += delta;
            btnCancelar.Top += delta;
            if (btnReimprimir != null) btnReimprimir.Top += delta;
            // The client height changes by the same delta, so the bottom margin stays the same.
            ClientSize = new Size(ClientSize.Width, ClientSize.Height + delta);

            // The title follows the type, and the panel caption is refreshed for the credit case.
            lblTitulo.Text = visible ? "Gasto de caja" : "Movimiento de Caja";
            ActualizarPistaGasto();
        }

        /// <summary>El título del panel avisa cuando el gasto es a crédito.</summary>
        private void ActualizarPistaGasto()
        {
            // Runs on every credit checkbox change and on each panel toggle. It does nothing
            // unless the expense type is chosen.
            if (!EsTipoGasto() || chkCreditoGasto == null) return;

            grpGasto.Text = chkCreditoGasto.Checked
                ? "Datos del gasto — a crédito: NO sale dinero de la caja"
                : "Datos del gasto";
        }

        /// <summary>
        /// A crédito manda sobre todo; si no, una forma en efectivo sale de la caja y
        /// cualquier otra no.
        /// </summary>
        private IxriZo.Core.Gastos.FormaPagoGasto FormaDePagoDelGasto(int? idFormaPago)
        {
            // Credit takes precedence over the method. For example, credit with a cash method is
            // still AlCredito.
            if (chkCreditoGasto?.Checked == true) return IxriZo.Core.Gastos.FormaPagoGasto.AlCredito;
            // A cash method means the money leaves the drawer, and the expense is then registered
            // as a withdrawal.
            if (idFormaPago.HasValue && CajaService.EsFormaPagoEfectivo(idFormaPago.Value))
                return IxriZo.Core.Gastos.FormaPagoGasto.EnCaja;
            // Any other method, and also no method at all, means the money is paid outside the
            // drawer.
            return IxriZo.Core.Gastos.FormaPagoGasto.EnCuenta;
        }

        /// <summary>Valida, confirma y registra el gasto; después avisa e imprime su comprobante.</summary>
        private void GuardarGasto()
        {
            // The amount field is shared with withdrawals. For expenses it holds the total
            // including VAT.
            var importe = ToDecimal(spnMonto.EditValue);
            if (importe <= 0m)
            {
                XtraMessageBox.Show("Ingrese el importe del gasto.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                spnMonto.Focus();
                return;
            }

            // A category that is missing, non-numeric or not positive stays 0 and is rejected
            // below.
            int idCategoria = 0;
            if (lueCategoriaGasto?.EditValue != null && lueCategoriaGasto.EditValue != DBNull.Value)
                int.TryParse(lueCategoriaGasto.EditValue.ToString(), out idCategoria);

            if (idCategoria <= 0)
            {
                XtraMessageBox.Show("Seleccione la categoría del gasto (renta, luz, sueldos…).",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lueCategoriaGasto?.Focus();
                return;
            }

            // The article and supplier are optional. Invalid or non-positive ids become null.
            int? idArticulo = null;
            if (lueArticuloGasto?.EditValue != null && lueArticuloGasto.EditValue != DBNull.Value
                && int.TryParse(lueArticuloGasto.EditValue.ToString(), out int ia) && ia > 0)
                idArticulo = ia;

            int? idProveedor = null;
            if (lueProveedorGasto?.EditValue != null && lueProveedorGasto.EditValue != DBNull.Value
                && int.TryParse(lueProveedorGasto.EditValue.ToString(), out int ip) && ip > 0)
                idProveedor = ip;

            // El concepto es el motivo escrito; si está vacío, el artículo elegido.
            var concepto = (memoMotivo.Text ?? "").Trim();
            // The article text is used only when an article id is actually selected, so the
            // null-text prompt is never taken as a concept.
            var articuloTexto = idArticulo.HasValue
                ? (lueArticuloGasto?.Text ?? string.Empty).Trim()
                : string.Empty;
            // The typed motive wins. For example, an empty motive with article "Papelería" gives
            // the concept "Papelería".
            if (concepto.Length == 0) concepto = articuloTexto;
            if (concepto.Length == 0)
            {
                XtraMessageBox.Show("Escriba el motivo del gasto o elija un concepto.",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                memoMotivo.Focus();
                return;
            }

            // Read early for the checks. It may be replaced by ResolverFormaYPolitica, except on
            // credit, where the policy is skipped.
            int? idFormaPago = ObtenerIdFormaSeleccionada();
            var credito = chkCreditoGasto?.Checked == true;
            // Missing spin editors read as 0 through ToDecimal, so every retention check treats
            // them as zero.
            var ivaCapturado = ToDecimal(spnIvaGasto?.EditValue);
            var ivaRetenido = ToDecimal(spnIvaRetenidoGasto?.EditValue);
            var isrRetenido = ToDecimal(spnIsrRetenidoGasto?.EditValue);
            var localRetenido = ToDecimal(spnLocalRetenidoGasto?.EditValue);

            // Income-tax and local retentions cannot exceed the amount without VAT. For example,
            // 1160 with VAT 160 leaves 1000, so 100 passes and 1100 is rejected. A supplier is
            // also required.
            if (isrRetenido + localRetenido > 0m)
            {
                string? avisoRetencion =
                      isrRetenido + localRetenido > importe - ivaCapturado
                        ? "Las retenciones de ISR e impuestos locales no pueden ser mayores que el importe del gasto sin IVA."
                    : idProveedor == null
                        ? "La retención necesita el proveedor: a él se le entrega la constancia de la retención. Elíjalo arriba."
                    : null;
                // Focus goes to the supplier when it is missing, and otherwise to the income-tax
                // field.
                if (avisoRetencion != null)
                {
                    XtraMessageBox.Show(avisoRetencion, "Validación",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    (idProveedor == null ? (Control)lueProveedorGasto : spnIsrRetenidoGasto)?.Focus();
                    return;
                }
            }

            // VAT retained cannot exceed the captured VAT. For example, with VAT 160, 106.67
            // passes and 200 is rejected. A supplier is required here too.
            if (ivaRetenido > 0m)
            {
                string? avisoIva =
                      ivaRetenido > ivaCapturado
                        ? "La retención de IVA no puede ser mayor que el IVA del gasto. Capture el IVA del comprobante."
                    : idProveedor == null
                        ? "La retención de IVA necesita el proveedor: la DIOT la declara con su RFC. Elíjalo arriba."
                    : null;
                if (avisoIva != null)
                {
                    XtraMessageBox.Show(avisoIva, "Validación",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    (ivaRetenido > ivaCapturado ? (Control)spnIvaGasto : lueProveedorGasto)?.Focus();
                    return;
                }
            }

            // Folio fiscal: el del XML cargado o, si no, el capturado a mano.
            string? uuidCfdi;
            {
                // A loaded XML supplies the UUID. Otherwise the typed value is checked, and it may
                // come back null when nothing usable was typed.
                if (_facturaGasto != null)
                {
                    uuidCfdi = _facturaGasto.Uuid;
                }
                else
                {
                    // When the check does not allow the value, its reason is shown and nothing is
                    // saved.
                    var revUuid = IxriZo.Core.Compras.UuidCfdi.RevisarCapturado(txtUuidGasto?.Text);
                    if (!revUuid.Procede)
                    {
                        XtraMessageBox.Show(this, revUuid.Motivo, "Folio fiscal (UUID)",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        txtUuidGasto?.Focus();
                        return;
                    }
                    uuidCfdi = revUuid.Uuid;
                }

                IxriZo.Core.Compras.UuidCfdi.UuidOcupado? ocupado;
                // A typed UUID is checked against existing documents here. A UUID from a loaded
                // XML was already checked when the XML was applied.
                if (uuidCfdi != null && _facturaGasto == null)
                {
                    try
                    {
                        // If the check itself fails, the save stops, because registering without
                        // knowing could duplicate an invoice.
                        ocupado = IxriZo.Compras.CfdiXml.CfdiRecibidosService.DocumentoVivoConUuid(uuidCfdi);
                    }
                    catch (Exception ex)
                    {
                        ErroresUi.Mostrar(this, "FrmMovimientoCaja.UuidGasto",
                            "No se pudo revisar si la factura ya está registrada. No se guardó nada; vuelva a intentarlo.", ex);
                        return;
                    }
                    // A UUID that is already in use blocks the save, and the reason message names
                    // it.
                    if (ocupado.HasValue)
                    {
                        XtraMessageBox.Show(this, ocupado.Value.Motivo(uuidCfdi), "Folio fiscal (UUID)",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        txtUuidGasto?.Focus();
                        return;
                    }
                }
            }

            // A crédito no sale dinero: la política de retiros no aplica.
            if (!credito && !ResolverFormaYPolitica(TipoGasto, importe - ivaRetenido - isrRetenido - localRetenido, out idFormaPago))
                return;

            // The policy above was given the net cash actually paid. For example, 1160 minus
            // 106.67 VAT retained and 100 income tax gives 953.33. The payment kind is then
            // derived from the method the policy settled on.
            var pago = FormaDePagoDelGasto(idFormaPago);

            // Permission is checked after every validation and before the confirmation.
            if (!RoleGuard.RequirePermission(this, "FUNC_GASTO_REGISTRAR"))
                return;

            // Describes in the confirmation where the money goes, matching the three payment
            // kinds.
            var destino = pago switch
            {
                IxriZo.Core.Gastos.FormaPagoGasto.EnCaja => "Sale de la CAJA (se asienta como retiro)",
                IxriZo.Core.Gastos.FormaPagoGasto.AlCredito => "A CRÉDITO: no sale dinero, queda a deber al proveedor",
                _ => "No sale de la caja (transferencia / tarjeta)"
            };
            // The amount paid appears only when there are retentions, and the invoice line notes
            // when the XML goes with it.
            var confirmacion =
                "¿Registrar el siguiente gasto?\n\n" +
                "Categoría: " + lueCategoriaGasto?.Text + "\n" +
                "Concepto:  " + concepto + "\n" +
                $"Importe:   ${importe:N2}\n" +
                (ivaRetenido > 0m ? $"IVA retenido: ${ivaRetenido:N2} (se entera al SAT)\n" : "") +
                (isrRetenido > 0m ? $"ISR retenido: ${isrRetenido:N2} (se entera al SAT)\n" : "") +
                (ivaRetenido + isrRetenido + localRetenido > 0m
                    ? $"Se paga:   ${importe - ivaRetenido - isrRetenido - localRetenido:N2}\n" : "") +
                (idProveedor.HasValue ? "Proveedor: " + lueProveedorGasto?.Text + "\n" : "") +
                (uuidCfdi != null
                    ? "Factura:   " + uuidCfdi + (_facturaGasto != null ? " (con su XML)" : "") + "\n"
                    : "") +
                "\n" + destino;
            // The confirmation defaults to No, as for withdrawals.
            if (XtraMessageBox.Show(confirmacion, "Confirmar gasto", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            IxriZo.Gastos.GastoResultado resultado;
            try
            {
                // XML amounts are sent only together with the invoice itself, so a stale value
                // never travels without it.
                resultado = IxriZo.Gastos.GastosService.Registrar(new IxriZo.Gastos.GastoCaptura
                {
                    IdCategoriaGasto = idCategoria,
                    IdProveedor = idProveedor, IdArticulo = idArticulo,
                    Concepto = concepto,
                    Referencia = txtReferenciaGasto?.Text ?? string.Empty,
                    Total = importe, Iva = ivaCapturado,
                    IdFormaPago = idFormaPago, Pago = pago,
                    Deducible = chkDeducibleGasto?.Checked == true,
                    IvaRetenido = ivaRetenido, IsrRetenido = isrRetenido, LocalRetenido = localRetenido, Uuid = uuidCfdi,
                    Factura = _facturaGasto,
                    ImportesXml = _facturaGasto != null ? _importesXml : null,
                });
            }
            catch (Exception ex) when ((ex is InvalidOperationException or ArgumentException)
                && !(ex.Source?.Contains("SqlClient", StringComparison.OrdinalIgnoreCase) == true))
            {
                // The same split as in RegistrarMovimiento: validation-style errors show their own
                // message, and everything else goes to the general error dialog.
                ErroresUi.Registrar("FrmMovimientoCaja.GuardarGasto", ex);
                XtraMessageBox.Show(ex.Message, "Gasto no registrado",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            catch (Exception ex)
            {
                // This message states that nothing was saved and that retrying will not duplicate.
                ErroresUi.Mostrar(this, "FrmMovimientoCaja.GuardarGasto",
                    "No se pudo registrar el gasto. Nada quedó guardado: ni el gasto, ni el retiro de caja, ni el cargo al proveedor. Puede volver a intentarlo sin riesgo de duplicarlo.",
                    ex);
                return;
            }

            // From here on, closing does not prompt, even if the alert or the printing fails.
            _guardado = true;

            // Desde aquí el gasto YA está: un fallo del aviso o de la impresión no debe
            // hacerle pensar al cajero que se perdió y volver a capturarlo.
            try
            {
                // Every expense raises a RETIRO alert for the amount paid. Its text says whether
                // it left the drawer, went on supplier credit, or neither.
                IxriZo.Notificaciones.AlertasService.Encolar("RETIRO",
                    $"Gasto {resultado.Categoria} {resultado.Pagado:C2}",
                    $"Concepto: {concepto}\nUsuario: {Program.UsuarioActual?.Usuario}\nFolio: {resultado.Folio}\n" +
                    (resultado.AsentoCaja ? "Salió de la caja"
                        : resultado.AsentoCxp ? "A crédito del proveedor"
                        : "No salió de la caja"),
                    resultado.Pagado, Program.UsuarioActual?.IdTienda);
                IxriZo.Servicios.ToGoNotifier.NotificarMovimiento(Program.UsuarioActual?.IdTienda);

                // The movement folio is shown only when the expense was entered as a drawer
                // withdrawal with a movement id, because that folio is the one printed on the
                // receipt.
                var lineaMovimiento = resultado.AsentoCaja && resultado.IdMovimientoCaja.HasValue
                    ? "Movimiento de caja: " + FolioComprobante(resultado.IdMovimientoCaja.Value) + " (el del comprobante)\n"
                    : "";
                // The retention lines and the amount paid appear only when the values are
                // positive. The last sentence follows the same order as the alert: drawer, then
                // supplier credit, then other.
                XtraMessageBox.Show(
                    "Gasto " + resultado.Folio + " registrado.\n\n" +
                    lineaMovimiento +
                    "Categoría: " + resultado.Categoria + "\n" +
                    $"Importe:   ${importe:N2}\n" +
                    (resultado.Uuid != null
                        ? "Folio fiscal: " + resultado.Uuid + (_facturaGasto != null ? " (su XML quedó guardado)" : "") + "\n"
                        : "") +
                    (resultado.IvaRetenido > 0m
                        ? $"IVA retenido: ${resultado.IvaRetenido:N2} (se entera al SAT con la declaración del mes)\n" : "") +
                    (resultado.IsrRetenido > 0m
                        ? $"ISR retenido: ${resultado.IsrRetenido:N2} (se entera al SAT con la declaración del mes)\n" : "") +
                    (resultado.LocalRetenido > 0m
                        ? $"Impuestos locales retenidos: ${resultado.LocalRetenido:N2} (se enteran a la tesorería local)\n" : "") +
                    (resultado.IvaRetenido + resultado.IsrRetenido + resultado.LocalRetenido > 0m
                        ? $"Pagado:    ${resultado.Pagado:N2}\n" : "") +
                    (resultado.AsentoCaja ? "Se asentó como RETIRO de la caja (el corte ya lo considera)."
                        : resultado.AsentoCxp ? "Quedó como cargo al proveedor (cuentas por pagar)."
                        : "No afectó la caja (se pagó por otra vía)."),
                    "Gasto registrado", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Only expenses that left the drawer get a receipt. Guarding on HasValue is what
                // makes the .Value call in ImprimirGasto valid.
                if (resultado.AsentoCaja && resultado.IdMovimientoCaja.HasValue)
                    ImprimirGasto(resultado, concepto);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmMovimientoCaja.GuardarGasto.Despues",
                    $"El gasto {resultado.Folio} SÍ quedó registrado; lo que falló fue lo de después. No lo vuelva a capturar.",
                    ex);
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Actualiza el saldo de la forma elegida e imprime el comprobante del gasto que
        /// salió de la caja, como retiro.
        /// </summary>
        private void ImprimirGasto(IxriZo.Gastos.GastoResultado r, string concepto)
        {
            try
            {
                // The per-method balance is read only when the expense left the drawer and a
                // method is still selected. Otherwise every figure shown and printed is 0.
                var porFormaGasto = r.AsentoCaja && ObtenerIdFormaSeleccionada() is int idg
                    ? CajaService.ObtenerSaldoBrutoPorForma(idg)
                    : null;
                var retirosCaja = porFormaGasto?.Retiros ?? 0m;
                var incrCaja = porFormaGasto?.Incrementos ?? 0m;
                var saldoCaja = porFormaGasto?.Esperado ?? 0m;

                // Refreshes the withdrawal, increment and balance labels. The initial fund label
                // and the saldo colour are left as they are.
                txtRetirosDia.Text = "$" + retirosCaja.ToString("N2");
                txtIncrementosDia.Text = "$" + incrCaja.ToString("N2");
                txtSaldoEsperado.Text = "$" + saldoCaja.ToString("N2");

                // Lists only the positive retentions. For example, total 1160 with 100 income tax
                // retained gives " (importe 1,160.00, ISR retenido 100.00)", using current-culture
                // formatting.
                var retenciones = r.IvaRetenido + r.IsrRetenido + r.LocalRetenido > 0m
                    ? $" (importe {r.Total:N2}" +
                      (r.IvaRetenido > 0m ? $", IVA retenido {r.IvaRetenido:N2}" : "") +
                      (r.IsrRetenido > 0m ? $", ISR retenido {r.IsrRetenido:N2}" : "") +
                      (r.LocalRetenido > 0m ? $", locales retenidos {r.LocalRetenido:N2}" : "") +
                      ")"
                    : "";
                // For example, folio G-15 in category Renta with concept "local" gives "GASTO G-15
                // — Renta: local" plus any retention suffix.
                var descripcion = $"GASTO {r.Folio} — {r.Categoria}: {concepto}" + retenciones;

                var usuario = Program.UsuarioActual?.NombreCompleto
                              ?? Program.UsuarioActual?.Usuario ?? string.Empty;
                var nombreTienda = Program.UsuarioActual?.NombreTienda ?? "Tienda";
                var nombreCaja = ObtenerNombreCajaActual();

                var servicio = new MovimientoCajaPrintService();
                // Printed as a withdrawal of the amount actually paid. The previous balance is
                // rebuilt as the current one plus that amount, for example 800 + 953.33 = 1753.33.
                servicio.Imprimir(
                    r.IdMovimientoCaja.Value,
                    "Retiro", r.Pagado,
                    descripcion,
                    retirosCaja, incrCaja, saldoCaja,
                    usuario,
                    nombreTienda, nombreCaja,
                    HorarioSistema.AhoraServidor(),
                    saldoCaja + r.Pagado,
                    saldoCaja,
                    "", "", false, true, "");
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmMovimientoCaja.ImprimirGasto",
                    "El gasto " + r.Folio + " SÍ quedó registrado, pero su comprobante no salió. Sáquelo con «Reimprimir…».",
                    ex);
            }
        }

        /// <summary>Carga el XML de la factura o, si ya hay uno, lo quita.</summary>
        private void AlternarXmlGasto()
        {
            // One button does both jobs. BloquearImportesXml switches its caption between "Cargar
            // XML…" and "Quitar XML" to match.
            if (_facturaGasto != null) { QuitarXmlGasto(); return; }
            CargarXmlGasto();
        }

        /// <summary>
        /// Because this is async void, nothing waits for it. The handlers inside AplicarXmlGasto
        /// report its expected failures.
        /// </summary>
        private async void CargarXmlGasto()
        {
            // The dialog is disposed in the finally block, only after the await has finished.
            var ofd = new OpenFileDialog
            {
                Title = "El XML de la factura del gasto",
                Filter = "Factura electrónica (*.xml)|*.xml"
            };
            try
            {
                // Cancelling the file dialog changes nothing.
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                await AplicarXmlGasto(ofd.FileName);
            }
            finally
            {
                ofd.Dispose();
            }
        }

        /// <summary>
        /// Returns a Task, so it can be awaited directly with a file path without showing the file
        /// dialog.
        /// </summary>
        internal async Task AplicarXmlGasto(string ruta)
        {
            // The same service instance is used for parsing and for both supplier lookups.
            var servicio = new IxriZo.Compras.CfdiXml.CfdiXmlService();
            IxriZo.Compras.CfdiXml.CfdiComprobante cfdi;
            // An invalid-operation error is shown with its own message. Any other error is shown
            // as a file that is not an invoice XML.
            try { cfdi = await servicio.ParsearXmlAsync(ruta); }
            catch (InvalidOperationException ex)
            {
                ErroresUi.Registrar("FrmMovimientoCaja.CargarXmlGasto", ex);
                XtraMessageBox.Show(this, "No se pudo leer el XML: " + ex.Message, TituloXml,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmMovimientoCaja.CargarXmlGasto",
                    "El archivo no se pudo leer como factura electrónica (XML). Revise que sea el XML de la factura.", ex);
                return;
            }
            // An invoice without received-document data returns without a message and without
            // filling anything.
            if (cfdi.Recibido == null) return;

            // El gasto se registra en pesos: una factura en otra moneda se convierte antes.
            IxriZo.Core.Gastos.ImportesGasto imp;
            // Converts the invoice amounts to pesos using the catalogued exchange rate. Nothing is
            // filled if that fails.
            try { imp = IxriZo.Gastos.GastosService.ImportesDelXml(cfdi); }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmMovimientoCaja.CargarXmlGasto",
                    "No se pudo leer el tipo de cambio del catálogo para la factura. No se llenó nada; vuelva a intentarlo.", ex);
                return;
            }
            // When the importer reports that it cannot proceed, its reason is shown and the form
            // stays unchanged.
            if (!imp.Procede)
            {
                XtraMessageBox.Show(this, imp.Motivo, TituloXml, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A foreign-currency invoice needs the cashier to accept the rate, and the question
            // defaults to No.
            if (imp.RequiereConfirmacion)
            {
                var respTc = XtraMessageBox.Show(this,
                    $"La factura está en {imp.Moneda} y el gasto se registra en pesos.\n\n" +
                    $"Tipo de cambio: {imp.TipoCambio:N4} ({imp.FuenteTipoCambio})\n" +
                    $"Importe en pesos: ${imp.Total:N2}\n\n" +
                    "¿Llenar el gasto con estos importes en pesos?",
                    TituloXml, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (respTc != DialogResult.Yes) return;
            }

            // El mismo candado que al guardar, pero por adelantado.
            var uuidArchivo = cfdi.Recibido.Uuid;
            IxriZo.Compras.CfdiXml.ProveedorInfo proveedor;
            try
            {
                var ocupado = IxriZo.Compras.CfdiXml.CfdiRecibidosService.DocumentoVivoConUuid(uuidArchivo);
                if (ocupado.HasValue)
                {
                    XtraMessageBox.Show(this, ocupado.Value.Motivo(uuidArchivo), TituloXml,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The supplier is looked up by the issuer's RFC. It must exist before the form is
                // filled.
                proveedor = await servicio.BuscarProveedorAsync(cfdi.EmisorRFC);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmMovimientoCaja.CargarXmlGasto",
                    "No se pudo revisar la factura contra la base. No se llenó nada; vuelva a intentarlo.", ex);
                return;
            }

            // Without a catalogued supplier the XML is not applied. The cashier may create one
            // with quick registration.
            if (proveedor == null)
            {
                // Alta rápida: la misma que usa Compras desde el diálogo del XML.
                var msgAlta =
                    $"El proveedor de la factura (RFC {cfdi.EmisorRFC}, {cfdi.EmisorNombre}) no está en el catálogo.\n\n" +
                    "¿Desea darlo de alta ahora? Sin su proveedor el gasto no se puede llenar con el XML.";
                if (XtraMessageBox.Show(this, msgAlta, TituloXml, MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                // The quick-registration form is prefilled with the issuer's name and RFC. Its own
                // validation decides what gets saved.
                using (var frm = new IxriZo.Proveedores.AltaRapidaProveedorFrm())
                {
                    frm.PreFill(cfdi.EmisorNombre, cfdi.EmisorRFC, "");
                    // Cancelling, or receiving a non-positive id, stops the load with nothing
                    // filled.
                    if (frm.ShowDialog(this) != DialogResult.OK || frm.ProveedorId <= 0)
                        return;
                }

                // The supplier list is reloaded so the new supplier can be selected. The supplier
                // is then looked up again by RFC.
                try
                {
                    // El catálogo del look-up ya estaba cargado: se recarga y el proveedor
                    // se vuelve a buscar.
                    using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(
                               "AplicarXmlGasto", IxriZo.Helpers.SqlConnectionFactory.Here()))
                        CargarProveedoresGasto(cnn);

                    proveedor = await servicio.BuscarProveedorAsync(cfdi.EmisorRFC);
                }
                catch (Exception ex)
                {
                    ErroresUi.Mostrar(this, "FrmMovimientoCaja.CargarXmlGasto",
                        "El proveedor se dio de alta, pero no se pudo volver a leer. Cargue el XML otra vez.", ex);
                    return;
                }

                // The new supplier may have been saved with a different RFC, in which case the
                // lookup still finds nothing.
                if (proveedor == null)
                {
                    XtraMessageBox.Show(this,
                        "El proveedor dado de alta no tiene el RFC de la factura (" + cfdi.EmisorRFC
                        + "). Corríjalo en su ficha y cargue el XML otra vez.",
                        TituloXml, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // State is stored only after every check has passed, so a failed load leaves no
            // half-applied invoice.
            _facturaGasto = cfdi.Recibido;
            _importesXml = imp;

            // These fields are overwritten even if the cashier had typed values. They become
            // read-only below.
            lueProveedorGasto.EditValue = proveedor.IdProveedor;
            spnMonto.EditValue = imp.Total;
            spnIvaGasto.EditValue = imp.Iva;
            spnIvaRetenidoGasto.EditValue = imp.IvaRetenido;
            spnIsrRetenidoGasto.EditValue = imp.IsrRetenido;
            spnLocalRetenidoGasto.EditValue = imp.LocalRetenido;

            // Con factura el gasto es deducible.
            chkDeducibleGasto.Checked = true;
            // The UUID box shows the invoice UUID, but the save uses _facturaGasto.Uuid while the
            // XML is loaded.
            txtUuidGasto.Text = uuidArchivo;

            // Series and folio are joined. For example, series "A" with folio "123" gives "A123".
            var folio = (cfdi.Serie + cfdi.Folio).Trim();
            // The reference is filled only when empty, and it is cut to 60 characters to match the
            // box's MaxLength.
            if (string.IsNullOrWhiteSpace(txtReferenciaGasto?.Text) && folio.Length > 0)
                txtReferenciaGasto.Text = folio.Length > 60 ? folio.Substring(0, 60) : folio;
            // The motive is filled only when empty. A single concept with a description uses that
            // description; otherwise it becomes "Factura A123 de <issuer>", or just "Factura de
            // <issuer>" without a folio.
            if (string.IsNullOrWhiteSpace(memoMotivo.Text))
                memoMotivo.Text = cfdi.Conceptos.Count == 1 && cfdi.Conceptos[0].Descripcion.Trim().Length > 0
                    ? cfdi.Conceptos[0].Descripcion.Trim()
                    : ("Factura " + (folio.Length > 0 ? folio + " " : "") + "de " + cfdi.EmisorNombre).Trim();

            // Locks what came from the XML until it is removed.
            BloquearImportesXml(true);

            // The deferred-payment hint appears only when the importer suggests credit and the
            // credit box is not yet checked.
            var msgCargado =
                $"El gasto se llenó con la factura {(folio.Length > 0 ? folio + " " : "")}de {cfdi.EmisorNombre}:\n\n" +
                $"Importe:   ${imp.Total:N2}\nIVA:       ${imp.Iva:N2}\n" +
                (imp.IvaRetenido > 0 ? $"IVA retenido: ${imp.IvaRetenido:N2}\n" : "") +
                (imp.IsrRetenido > 0 ? $"ISR retenido: ${imp.IsrRetenido:N2}\n" : "") +
                (imp.LocalRetenido > 0 ? $"Impuestos locales retenidos: ${imp.LocalRetenido:N2}\n" : "") +
                (imp.IvaRetenido + imp.IsrRetenido + imp.LocalRetenido > 0 ? $"Se paga:   ${imp.Pagado:N2}\n" : "") +
                "Folio fiscal: " + uuidArchivo +
                (imp.Aviso.Length > 0 ? "\n\n" + imp.Aviso : "") +
                (imp.SugiereCredito && chkCreditoGasto?.Checked != true
                    ? "\n\nLa factura es PPD (pago en parcialidades o diferido): si no se pagó hoy, marque «A crédito del proveedor»."
                    : "") +
                "\n\nElija la categoría y revise el motivo antes de guardar.";
            XtraMessageBox.Show(this, msgCargado, TituloXml, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void QuitarXmlGasto()
        {
            // Only the link to the invoice is dropped. The amounts, supplier, reference and motive
            // it filled stay as they are, now editable.
            _facturaGasto = null;
            _importesXml = null;
            BloquearImportesXml(false);
            if (txtUuidGasto != null) txtUuidGasto.Text = string.Empty;
        }

        /// <summary>
        /// Lo que sale del XML no se captura a mano: se bloquea mientras la factura esté
        /// cargada y se desbloquea al quitarla.
        /// </summary>
        private void BloquearImportesXml(bool bloquear)
        {
            // The amount field is shared with withdrawals, which is why hiding the expense panel
            // also unlocks it through QuitarXmlGasto.
            spnMonto.Properties.ReadOnly = bloquear;
            if (spnIvaGasto != null) spnIvaGasto.Properties.ReadOnly = bloquear;
            if (spnIvaRetenidoGasto != null) spnIvaRetenidoGasto.Properties.ReadOnly = bloquear;
            if (spnIsrRetenidoGasto != null) spnIsrRetenidoGasto.Properties.ReadOnly = bloquear;
            if (spnLocalRetenidoGasto != null) spnLocalRetenidoGasto.Properties.ReadOnly = bloquear;
            if (lueProveedorGasto != null) lueProveedorGasto.Properties.ReadOnly = bloquear;
            if (txtUuidGasto != null) txtUuidGasto.Properties.ReadOnly = bloquear;
            // The caption tells the cashier what the next click will do.
            if (btnXmlGasto != null) btnXmlGasto.Text = bloquear ? "Quitar XML" : "Cargar XML…";
        }

        /// <summary>
        /// Agrega «Gasto» al combo y arma su panel. Si falla, el cuadro sigue sirviendo
        /// para retiros e incrementos.
        /// </summary>
        private void ConfigurarGastos()
        {
            try
            {
                // Read once. If it is false, the combo keeps only its two designer items and no
                // panel is built.
                _gastosDisponibles = IxriZo.Gastos.GastosService.Disponible();
                if (!_gastosDisponibles) return;

                // "Gasto" becomes the third item, after Retiro and Incremento.
                cmbTipoMovimiento.Properties.Items.Add(TipoGasto);
                // Every change of type re-evaluates the panel. AplicarVisibilidadGasto ignores
                // changes that keep the same visibility.
                cmbTipoMovimiento.SelectedIndexChanged += (_, _) => AplicarVisibilidadGasto();

                // The panel must exist before its catalogs are bound. The final call leaves it
                // hidden, because the combo still reads Retiro.
                ConstruirPanelGasto();
                CargarCatalogosGasto();
                AplicarVisibilidadGasto();
            }
            catch (Exception ex)
            {
                // This also catches a failure to read categories, so an unreadable category
                // catalog turns the whole expense feature off.
                AppLogger.Debug("[FrmMovimientoCaja] gastos: " + ex.Message);
                // On any failure, gastos are switched off and "Gasto" is taken back out of the
                // combo if it was already added.
                _gastosDisponibles = false;
                if (cmbTipoMovimiento.Properties.Items.Contains(TipoGasto))
                    cmbTipoMovimiento.Properties.Items.Remove(TipoGasto);
            }
        }

        /// <summary>Arma el panel de datos del gasto, oculto hasta que se elige ese tipo.</summary>
        private void ConstruirPanelGasto()
        {
            // Placed 10 below the movement group as grown at this point, and hidden until the
            // expense type is chosen.
            grpGasto = new GroupControl
            {
                Text = "Datos del gasto",
                Location = new Point(grpMovimiento.Left, grpMovimiento.Bottom + 10),
                Size = new Size(grpMovimiento.Width, 285),
                Visible = false
            };

            // The same column positions as the designer's movement group, so labels and editors
            // line up across both groups.
            int top = 30, lblX = 15, ctrlX = 170, ctrlW = 305;

            // Only builds the label. The caller adds it to the panel.
            LabelControl AgregarLabelGasto(string texto, int y) => new LabelControl
            {
                Text = texto,
                Location = new Point(lblX, y),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new Size(150, 18)
            };

            // Each row is 30 below the previous one, and editors sit 3 pixels above their labels.
            grpGasto.Controls.Add(AgregarLabelGasto("Categoría:", top));
            lueCategoriaGasto = new LookUpEdit
            {
                Location = new Point(ctrlX, top - 3),
                Size = new Size(ctrlW, 22)
            };
            lueCategoriaGasto.Properties.NullText = "(Seleccione)";
            lueCategoriaGasto.Properties.ShowHeader = false;
            lueCategoriaGasto.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            grpGasto.Controls.Add(lueCategoriaGasto);

            top += 30;
            grpGasto.Controls.Add(AgregarLabelGasto("Proveedor:", top));
            lueProveedorGasto = new LookUpEdit
            {
                Location = new Point(ctrlX, top - 3),
                Size = new Size(ctrlW, 22)
            };
            lueProveedorGasto.Properties.NullText = "(Ninguno)";
            lueProveedorGasto.Properties.ShowHeader = false;
            lueProveedorGasto.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoFilter;
            lueProveedorGasto.Properties.AutoSearchColumnIndex = 1;
            grpGasto.Controls.Add(lueProveedorGasto);

            top += 30;
            grpGasto.Controls.Add(AgregarLabelGasto("Concepto (artículo):", top));
            lueArticuloGasto = new LookUpEdit
            {
                Location = new Point(ctrlX, top - 3),
                Size = new Size(ctrlW, 22)
            };
            lueArticuloGasto.Properties.NullText = "(Usar el motivo escrito arriba)";
            lueArticuloGasto.Properties.ShowHeader = false;
            lueArticuloGasto.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoFilter;
            lueArticuloGasto.Properties.AutoSearchColumnIndex = 1;
            grpGasto.Controls.Add(lueArticuloGasto);

            top += 30;
            grpGasto.Controls.Add(AgregarLabelGasto("Referencia (recibo):", top));
            txtReferenciaGasto = new TextEdit
            {
                Location = new Point(ctrlX, top - 3),
                Size = new Size(120, 22)
            };
            // 60 matches the truncation applied to a folio taken from the XML.
            txtReferenciaGasto.Properties.MaxLength = 60;
            grpGasto.Controls.Add(txtReferenciaGasto);

            var lblIva = new LabelControl
            {
                Text = "IVA incluido: $",
                Location = new Point(ctrlX + 130, top),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new Size(85, 18)
            };
            grpGasto.Controls.Add(lblIva);

            spnIvaGasto = new SpinEdit
            {
                Location = new Point(ctrlX + 215, top - 3),
                Size = new Size(90, 22)
            };
            spnIvaGasto.Properties.IsFloatValue = true;
            spnIvaGasto.Properties.Mask.EditMask = "n2";
            spnIvaGasto.Properties.MinValue = 0m;
            spnIvaGasto.Properties.MaxValue = 9999999m;
            spnIvaGasto.EditValue = 0m;
            grpGasto.Controls.Add(spnIvaGasto);

            top += 30;
            // Checking or unchecking credit updates the panel caption, and it later decides the
            // payment kind.
            chkCreditoGasto = new CheckEdit
            {
                Location = new Point(lblX, top - 3),
                Size = new Size(230, 20),
                Text = "A crédito del proveedor (no sale dinero)"
            };
            chkCreditoGasto.CheckedChanged += (_, _) => ActualizarPistaGasto();
            grpGasto.Controls.Add(chkCreditoGasto);

            chkDeducibleGasto = new CheckEdit
            {
                Location = new Point(lblX + 240, top - 3),
                Size = new Size(230, 20),
                Text = "Con factura (deducible)"
            };
            grpGasto.Controls.Add(chkDeducibleGasto);

            top += 30;
            grpGasto.Controls.Add(AgregarLabelGasto("IVA retenido: $", top));
            spnIvaRetenidoGasto = new SpinEdit
            {
                Location = new Point(ctrlX, top - 3),
                Size = new Size(90, 22)
            };
            spnIvaRetenidoGasto.Properties.IsFloatValue = true;
            spnIvaRetenidoGasto.Properties.Mask.EditMask = "n2";
            spnIvaRetenidoGasto.Properties.MinValue = 0m;
            spnIvaRetenidoGasto.Properties.MaxValue = 9999999m;
            spnIvaRetenidoGasto.EditValue = 0m;
            spnIvaRetenidoGasto.ToolTip = "El IVA que se le retiene al proveedor (honorarios, renta, fletes). Se le paga el importe menos esto.";
            grpGasto.Controls.Add(spnIvaRetenidoGasto);

            var lblIsr = new LabelControl
            {
                Text = "ISR retenido: $",
                Location = new Point(ctrlX + 105, top),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new Size(105, 18)
            };
            grpGasto.Controls.Add(lblIsr);

            spnIsrRetenidoGasto = new SpinEdit
            {
                Location = new Point(ctrlX + ctrlW - 90, top - 3),
                Size = new Size(90, 22)
            };
            spnIsrRetenidoGasto.Properties.IsFloatValue = true;
            spnIsrRetenidoGasto.Properties.Mask.EditMask = "n2";
            spnIsrRetenidoGasto.Properties.MinValue = 0m;
            spnIsrRetenidoGasto.Properties.MaxValue = 9999999m;
            spnIsrRetenidoGasto.EditValue = 0m;
            spnIsrRetenidoGasto.ToolTip = "El ISR que se le retiene al proveedor (honorarios, renta o el 1.25 % del RESICO). Se le paga el importe menos las retenciones.";
            grpGasto.Controls.Add(spnIsrRetenidoGasto);

            top += 30;
            grpGasto.Controls.Add(AgregarLabelGasto("Ret. impuestos locales: $", top));
            spnLocalRetenidoGasto = new SpinEdit
            {
                Location = new Point(ctrlX, top - 3),
                Size = new Size(90, 22)
            };
            spnLocalRetenidoGasto.Properties.IsFloatValue = true;
            spnLocalRetenidoGasto.Properties.Mask.EditMask = "n2";
            spnLocalRetenidoGasto.Properties.MinValue = 0m;
            spnLocalRetenidoGasto.Properties.MaxValue = 9999999m;
            spnLocalRetenidoGasto.EditValue = 0m;
            spnLocalRetenidoGasto.ToolTip = "Los impuestos locales que se le retienen al proveedor (cedular estatal, 5 al millar). No se le pagan: se enteran a la tesorería local.";
            grpGasto.Controls.Add(spnLocalRetenidoGasto);

            top += 30;
            grpGasto.Controls.Add(AgregarLabelGasto("Folio fiscal (UUID):", top));
            txtUuidGasto = new TextEdit
            {
                Location = new Point(ctrlX, top - 3),
                Size = new Size(ctrlW - 95, 22)
            };
            txtUuidGasto.Properties.MaxLength = 40;
            txtUuidGasto.Properties.NullValuePrompt = "Opcional: el de la factura";
            txtUuidGasto.ToolTip = "El folio fiscal (UUID) de la factura del gasto: 36 caracteres, como viene en la factura o en su XML.";
            grpGasto.Controls.Add(txtUuidGasto);

            btnXmlGasto = new SimpleButton
            {
                Location = new Point(ctrlX + ctrlW - 90, top - 4),
                Size = new Size(90, 24),
                Text = "Cargar XML…"
            };
            btnXmlGasto.ToolTip = "Llena el gasto con el XML de su factura: proveedor, importe, IVA, retención y folio fiscal.";
            // The click goes through AlternarXmlGasto, so one button loads or removes the invoice.
            btnXmlGasto.Click += (_, _) => AlternarXmlGasto();
            grpGasto.Controls.Add(btnXmlGasto);

            // The panel belongs to the form, not to the movement group. That is why
            // AplicarVisibilidadGasto moves the controls below it.
            Controls.Add(grpGasto);
            // Lets the form scroll when its enlarged client area does not fit on screen.
            AutoScroll = true;
        }

        private void CargarCatalogosGasto()
        {
            // Categories are read outside the try. A failure here propagates to ConfigurarGastos,
            // which then turns expenses off.
            var catalogo = IxriZo.Gastos.GastosService.ObtenerCategorias(true);
            lueCategoriaGasto.Properties.DataSource = catalogo;
            lueCategoriaGasto.Properties.DisplayMember = "Nombre";
            lueCategoriaGasto.Properties.ValueMember = "IdCategoriaGasto";
            lueCategoriaGasto.Properties.Columns.Clear();
            lueCategoriaGasto.Properties.Columns.Add(
                new LookUpColumnInfo("Nombre", "Categoría", 220));
            lueCategoriaGasto.EditValue = null;

            // Proveedores y conceptos son opcionales: si no se pueden leer, el gasto se
            // captura sin ellos.
            try
            {
                // Suppliers and articles share one connection, which is disposed when the try
                // block ends.
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(
                    "CargarCatalogosGasto", IxriZo.Helpers.SqlConnectionFactory.Here());
                CargarProveedoresGasto(cnn);

                var dtArt = new System.Data.DataTable();
                // At most 500 active articles that do not track inventory, sorted by name.
                using var daArt = new Microsoft.Data.SqlClient.SqlDataAdapter(@"
SELECT TOP 500 a.IdArticulo, ISNULL(a.Nombre,'') AS Nombre
FROM dbo.Articulos a
WHERE ISNULL(a.Activo,1) = 1 AND ISNULL(a.ManejaInventario,1) = 0
ORDER BY a.Nombre", cnn);
                daArt.Fill(dtArt);
                // The selection is cleared, so the concept falls back to the typed motive until an
                // article is picked.
                lueArticuloGasto.Properties.DataSource = dtArt;
                lueArticuloGasto.Properties.DisplayMember = "Nombre";
                lueArticuloGasto.Properties.ValueMember = "IdArticulo";
                lueArticuloGasto.Properties.Columns.Clear();
                lueArticuloGasto.Properties.Columns.Add(
                    new LookUpColumnInfo("Nombre", "Concepto", 220));
                lueArticuloGasto.EditValue = null;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmMovimientoCaja] catálogos de gasto: " + ex.Message);
            }
        }

        /// <summary>
        /// Used both at load and after a quick supplier registration, so the list reflects
        /// suppliers added while the form is open.
        /// </summary>
        private void CargarProveedoresGasto(Microsoft.Data.SqlClient.SqlConnection cnn)
        {
            var dtProv = new System.Data.DataTable();
            using var daProv = new Microsoft.Data.SqlClient.SqlDataAdapter(
                "SELECT IdProveedor, ISNULL(Nombre,'') AS Nombre FROM dbo.Proveedores WHERE ISNULL(Activo,1) = 1 ORDER BY Nombre", cnn);
            daProv.Fill(dtProv);
            lueProveedorGasto.Properties.DataSource = dtProv;
            lueProveedorGasto.Properties.DisplayMember = "Nombre";
            lueProveedorGasto.Properties.ValueMember = "IdProveedor";
            lueProveedorGasto.Properties.Columns.Clear();
            lueProveedorGasto.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Proveedor", 220));
            // The selection is reset to none. AplicarXmlGasto sets the supplier explicitly after
            // reloading.
            lueProveedorGasto.EditValue = null;
        }

        #endregion

        #region Repartidor

        /// <summary>
        /// Con el desglose por repartidor habilitado, agrega el selector de repartidor
        /// bajo la forma de pago y hace espacio si no cabe.
        /// </summary>
        private void ConfigurarSelectorRepartidor()
        {
            try
            {
                // When the breakdown is disabled, no selector exists and movements are saved
                // without a delivery person.
                if (!IxriZo.Pedidos.DesgloseRepartidorService.Habilitado()) return;

                var repartidores = CargarRepartidores();
                // An empty list, including one left empty by a failed read, means no selector.
                if (repartidores.Rows.Count == 0) return;

                // The selector goes under the payment selector when it exists, or under the memo
                // otherwise. For example, under a payment selector ending at 197 it starts at 205.
                Control arriba = (Control)lueFormaPago ?? memoMotivo;
                int top = arriba.Bottom + 8;

                lblRepartidor = new LabelControl
                {
                    Text = "Repartidor:",
                    Location = new Point(lblMotivo.Left, top + 2),
                    AutoSizeMode = LabelAutoSizeMode.None,
                    Size = new Size(150, 20)
                };

                lueRepartidor = new LookUpEdit
                {
                    Name = "lueRepartidor",
                    Location = new Point(memoMotivo.Left, top),
                    Size = new Size(memoMotivo.Width, 22)
                };
                lueRepartidor.Properties.NullText = "(ninguno: no es de un repartidor)";
                lueRepartidor.Properties.ShowHeader = false;
                lueRepartidor.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
                lueRepartidor.Properties.DataSource = repartidores;
                lueRepartidor.Properties.DisplayMember = "Nombre";
                lueRepartidor.Properties.ValueMember = "IdUsuario";
                lueRepartidor.Properties.Columns.Clear();
                lueRepartidor.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Repartidor"));
                lueRepartidor.EditValue = null;

                // The shortfall is the selector's bottom plus a 10-pixel margin minus the group's
                // client height. For example, a bottom of 227 needs a client height of at least
                // 237, and any difference is added.
                int falta = lueRepartidor.Bottom + 10 - grpMovimiento.ClientSize.Height;
                if (falta > 0)
                {
                    grpMovimiento.Height += falta;
                    // Controls below the group move by the same amount, and the window grows with
                    // them.
                    CorrerHaciaAbajo(falta);
                }

                grpMovimiento.Controls.Add(lblRepartidor);
                grpMovimiento.Controls.Add(lueRepartidor);
                lblRepartidor.BringToFront();
                lueRepartidor.BringToFront();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmMovimientoCaja] selector de repartidor: " + ex.Message);
                // Both are cleared, so ObtenerIdRepartidorSeleccionado returns null and no
                // half-built selector is left in use.
                lueRepartidor = null;
                lblRepartidor = null;
            }
        }

        /// <summary>Baja lo que está a la altura del grupo del movimiento o debajo de él, y crece la ventana.</summary>
        private void CorrerHaciaAbajo(int px)
        {
            // Moves every form-level control whose top is at or below the group's top, except the
            // group itself. The title, date, user and transfer button sit above it and stay put.
            // The expense panel and reprint button do not exist yet when this runs.
            foreach (Control c in Controls)
            {
                if (c != grpMovimiento && c.Top >= grpMovimiento.Top)
                    c.Top += px;
            }
            // Height is the outer window height. Growing it by the same amount keeps the buttons'
            // bottom margin.
            Height += px;
        }

        private static DataTable CargarRepartidores()
        {
            // The columns are defined up front, so the table has the expected schema even when it
            // returns early or after an error.
            var dt = new DataTable();
            dt.Columns.Add("IdUsuario", typeof(int));
            dt.Columns.Add("Nombre", typeof(string));

            try
            {
                using var cn = SqlConnectionFactory.OpenNew("CargarRepartidores", SqlConnectionFactory.Here());

                // Returns an empty list when the delivery-flag column is missing, instead of
                // letting the query fail.
                using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                           "SELECT CASE WHEN COL_LENGTH('dbo.Usuarios','EsRepartidor') IS NULL THEN 0 ELSE 1 END", cn))
                {
                    if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 0) return dt;
                }

                bool hayActivo;
                using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                           "SELECT CASE WHEN COL_LENGTH('dbo.Usuarios','Activo') IS NULL THEN 0 ELSE 1 END", cn))
                {
                    // The active filter is added only when that column exists.
                    hayActivo = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }

                var filtroActivo = hayActivo ? " AND ISNULL(Activo, 1) = 1" : string.Empty;
                // Blank names fall back to the user login. ORDER BY 2 sorts by that display name.
                using var da = new Microsoft.Data.SqlClient.SqlDataAdapter(@"
SELECT IdUsuario,
       LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(RTRIM(Nombre)), ''), Usuario))) AS Nombre
FROM dbo.Usuarios
WHERE ISNULL(EsRepartidor, 0) = 1" + filtroActivo + @"
ORDER BY 2", cn);
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                // After a failure the table may be partially filled. The caller decides from its
                // row count.
                AppLogger.Debug("[FrmMovimientoCaja] cargar repartidores: " + ex.Message);
            }

            return dt;
        }

        private int? ObtenerIdRepartidorSeleccionado()
        {
            // Same rules as the payment selector: a missing selector, null, DBNull, non-numeric or
            // non-positive values give null.
            if (lueRepartidor?.EditValue != null && lueRepartidor.EditValue != DBNull.Value
                && int.TryParse(lueRepartidor.EditValue.ToString(), out int id) && id > 0)
                return id;

            return null;
        }

        private string TextoRepartidorSeleccionado()
        {
            // Only a valid selection produces text, so the null-text prompt never appears in the
            // confirmation.
            if (!ObtenerIdRepartidorSeleccionado().HasValue) return string.Empty;
            return (lueRepartidor?.Text ?? string.Empty).Trim();
        }

        #endregion
    }
}
