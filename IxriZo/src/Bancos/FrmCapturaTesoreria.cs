/*
 * Captures one treasury document, either a bank deposit or a purchase of recharge balance, chosen
 * by the constructor argument, and adapts the title, texts and visible fields to that choice. On
 * Load it checks access and schema, sets today's date and fills the account lookup with active
 * bank accounts. The origin radio group, shown only for purchases, enables or clears the account
 * through AjustarCuenta. Saving builds a CapturaTesoreria, validates it, checks permission, asks
 * for confirmation, registers it through TesoreriaService, reports the folio and policy, and
 * closes with OK so the caller can read Registrado.
 */
using System.Globalization;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Bancos;
using IxriZo.Helpers;

namespace IxriZo.Bancos
{
    /// <summary>
    /// Captura de depósito al banco y de la compra de saldo de recargas.
    /// </summary>
    public partial class FrmCapturaTesoreria : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Fixed at construction; EsDeposito, every text, the permission and the confirmation
        /// wording all derive from it.
        /// </summary>
        private readonly DocumentoTesoreria _documento;

        public FrmCapturaTesoreria() : this(DocumentoTesoreria.Deposito) { }

        public FrmCapturaTesoreria(DocumentoTesoreria documento)
        {
            _documento = documento;
            InitializeComponent();
            TablaAcomodo.AjustarRenglonesAlEditor(this);
            // Runs after InitializeComponent because it overwrites the texts the designer sets for
            // the title and the save button.
            ConfigurarUi();
        }

        /// <summary>Nulo si el usuario no llegó a registrar ninguno.</summary>
        public TesoreriaService.Registrado? Registrado { get; private set; }

        /// <summary>
        /// Starts empty so the lookup's data source and the Count checks in Load still work when
        /// reading the accounts fails.
        /// </summary>
        private List<ChequeService.CuentaOpcion> _cuentas = new();

        private bool EsDeposito => _documento == DocumentoTesoreria.Deposito;

        private void ConfigurarUi()
        {
            Text = EsDeposito ? "Nuevo depósito al banco" : "Nueva compra de saldo de recargas";
            _btnGuardar.Text = EsDeposito ? "Guardar depósito" : "Guardar compra";
            _lblDocumento.Text = EsDeposito
                ? "El efectivo de la tienda que se llevó al banco. Sale de la bóveda —donde el Corte Z dejó el efectivo de las cajas— y entra a la cuenta bancaria. Si el dinero sale de un cajón a media jornada, registre antes el retiro de esa caja."
                : "Lo que se le pagó al proveedor de recargas por el saldo con el que se venden recargas y pagos de servicio. Se paga desde una cuenta bancaria o con el efectivo de la tienda (la bóveda).";
            _lblCuenta.Text = EsDeposito ? "Cuenta que recibe:" : "Cuenta bancaria:";

            // Deposits have no origin choice; DesdeBanco ignores the radio group for them.
            _lblOrigen.Visible = _rgOrigen.Visible = !EsDeposito;

            // With these members the lookup's EditValue is the account's IdCuentaBancaria, which
            // BtnGuardar_Click reads back as an int.
            _lkpCuenta.Properties.DisplayMember = "Etiqueta";
            _lkpCuenta.Properties.ValueMember = "IdCuentaBancaria";
            _lkpCuenta.Properties.Columns.Add(
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Etiqueta", "Cuenta"));
        }

        private void FrmCapturaTesoreria_Load(object? sender, EventArgs e)
        {
            // Either check may close the form; returning avoids loading data into a form that is
            // closing.
            if (BancosAcceso.CerrarSiNoProcede(this)) return;
            if (TesoreriaUi.CerrarSinEsquema(this)) return;

            _dtFecha.DateTime = HorarioSistema.Ahora().Date;
            // On failure _cuentas stays empty; for a deposit the no-account notice below then
            // replaces this error text.
            try { _cuentas = ChequeService.Cuentas(soloActivas: true); }
            catch (Exception ex)
            {
                AppLogger.Warn("[FrmCapturaTesoreria] cuentas: " + ex.Message);
                _lblAvisos.Text = "No se pudieron leer las cuentas bancarias: " + ex.Message;
            }
            _lkpCuenta.Properties.DataSource = _cuentas;
            // Only a single account is preselected; with several the user must choose.
            if (_cuentas.Count == 1) _lkpCuenta.EditValue = _cuentas[0].IdCuentaBancaria;

            // El depósito no tiene de dónde salir sin una cuenta: aquí se bloquea.
            if (_cuentas.Count == 0)
            {
                if (EsDeposito)
                {
                    _lblAvisos.Text = "No hay ninguna cuenta bancaria activa. Dé de alta la cuenta en Catálogos → Cuentas bancarias.";
                    _btnGuardar.Enabled = false;
                }
                else _rgOrigen.EditValue = false;
            }
            // Sets the lookup's state for the current origin value, whether or not the radio group
            // raised a change.
            AjustarCuenta();
        }

        /// <summary>En la compra, pagada desde el efectivo de la tienda no hay cuenta que elegir.</summary>
        private bool DesdeBanco => EsDeposito || _rgOrigen.EditValue is true;

        private void RgOrigen_EditValueChanged(object? sender, EventArgs e) => AjustarCuenta();

        private void AjustarCuenta()
        {
            _lkpCuenta.Enabled = DesdeBanco;
            // Clearing prevents a previously chosen account from being sent with a cash payment.
            if (!DesdeBanco) _lkpCuenta.EditValue = null;
        }

        private void BtnGuardar_Click(object? sender, EventArgs e)
        {
            // Null means no account: cash for a purchase, or simply nothing chosen. The check
            // below catches that only for purchases; deposits go on to TesoreriaReglas.Validar.
            int? idCuenta = DesdeBanco && _lkpCuenta.EditValue is int c ? c : null;
            // An empty calculator counts as 0, which is left to validation instead of throwing.
            var importe = _calcImporte.EditValue == null ? 0m
                : Convert.ToDecimal(_calcImporte.EditValue, CultureInfo.InvariantCulture);

            if (!EsDeposito && DesdeBanco && idCuenta == null)
            {
                XtraMessageBox.Show(this, "Elija la cuenta bancaria desde la que se pagó, o marque «Con el efectivo de la tienda».", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var captura = new CapturaTesoreria(
                _documento,
                (_dtFecha.EditValue as DateTime?)?.Date ?? DateTime.MinValue,
                importe, idCuenta, _txtReferencia.Text, _memoObservaciones.Text);

            var error = TesoreriaReglas.Validar(captura, HorarioSistema.Ahora().Date);
            if (error is not null)
            {
                XtraMessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Permission is requested only after the capture validates, so the user is not
            // prompted for something that cannot be saved.
            if (!IxriZo.Security.RoleGuard.RequirePermission(
                    this, TesoreriaUi.Permiso(_documento),
                    EsDeposito ? "Registrar un depósito al banco" : "Registrar una compra de saldo de recargas"))
                return;

            var cuenta = idCuenta is null
                ? "el efectivo de la tienda"
                : _cuentas.FirstOrDefault(x => x.IdCuentaBancaria == idCuenta)?.Etiqueta ?? "";
            var pregunta = EsDeposito
                ? $"¿Registrar el depósito de $ {TesoreriaUi.Dinero(importe)} a {cuenta} del {captura.Fecha:dd/MM/yyyy}?"
                : $"¿Registrar la compra de saldo de $ {TesoreriaUi.Dinero(importe)} pagada con {cuenta} del {captura.Fecha:dd/MM/yyyy}?";
            // The default button is No, so pressing Enter does not register the document.
            if (XtraMessageBox.Show(this,
                    pregunta + "\n\nUna vez guardado no se edita: se corrige cancelándolo con su motivo.",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            try
            {
                Cursor = Cursors.WaitCursor;
                // Registrado is set only when Registrar returns; on failure the form stays open
                // and the user can retry.
                Registrado = TesoreriaService.Registrar(captura);
            }
            catch (InvalidOperationException ex)
            {
                Cursor = Cursors.Default;
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                AppLogger.Error("[FrmCapturaTesoreria] " + ex.Message, ex);
                XtraMessageBox.Show(this, "No se pudo guardar; no quedó nada registrado.\n\n" + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Cursor = Cursors.Default;

            var aviso = "Se registró con el folio " + Registrado.Folio + ".";
            // When no policy was written, the reason is shown, except for this one exact text
            // about the catalog having no accounts with a role, which is silently omitted.
            if (Registrado.IdPoliza is { } idp) aviso += $"\n\nSu póliza es la #{idp}.";
            else if (Registrado.MotivoSinPoliza != "El catálogo de cuentas no tiene ninguna cuenta con rol: no hay contra qué asentar.")
                aviso += "\n\nNo se escribió su póliza: " + Registrado.MotivoSinPoliza
                       + "\nLa contabilización automática la vuelve a intentar al corregirlo.";
            XtraMessageBox.Show(this, aviso, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
