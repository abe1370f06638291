using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Bancos;
using IxriZo.Helpers;
using IxriZo.Impresion;
using Microsoft.Data.SqlClient;

namespace IxriZo.Bancos;

/// <summary>
/// Emisión del cheque de un pago a proveedor. Ábrela con el Id del pago. El sistema propone
/// la cuenta que el pago ya traía y el número siguiente de la talonera de la cuenta elegida;
/// todo se puede corregir antes de emitir. Tras emitir puede mandar a imprimir.
/// </summary>
public partial class FrmEmitirCheque : XtraForm
{
    private readonly int _idPago;
    private ChequeService.Propuesta? _propuesta;
    private bool _cargando;

    public int? IdChequeEmitido { get; private set; }

    /// <summary>
    /// Id 0 is passed through to ChequeService.Proponer.
    /// </summary>
    public FrmEmitirCheque() : this(0)
    {
    }

    public FrmEmitirCheque(int idPagoProveedor)
    {
        _idPago = idPagoProveedor;
        InitializeComponent();
        // Antes de pintar: la pantalla puede nacer más chica que sus contenidos y se
        // montarían unos encima de otros —o quedarían cortados, saliéndose por la derecha.
        TablaAcomodo.AjustarRenglonesAlEditor(this);
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        _lkpCuenta.Properties.DisplayMember = "Etiqueta";
        _lkpCuenta.Properties.ValueMember = "IdCuentaBancaria";
        _lkpCuenta.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Etiqueta", "Cuenta"));
    }

    private void FrmEmitirCheque_Load(object? sender, EventArgs e)
    {
        // This exits before any data is read when bank access is refused.
        if (BancosAcceso.CerrarSiNoProcede(this)) return;

        try
        {
            _cargando = true;
            _propuesta = ChequeService.Proponer(_idPago);
            if (_propuesta == null)
            {
                XtraMessageBox.Show(this, "El pago ya no existe.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Close is deferred with BeginInvoke because the form is still inside its Load
                // event.
                BeginInvoke(new Action(Close));
                return;
            }

            _cuentas = ChequeService.Cuentas(soloActivas: true);
            _lkpCuenta.Properties.DataSource = _cuentas;
            if (_cuentas.Count == 0)
                _lblAvisos.Text = "No hay ninguna cuenta bancaria activa. Dé de alta la cuenta en Catálogos → Cuentas bancarias.";

            var p = _propuesta;
            _lblPagoValor.Text = $"{p.FolioPago} del {p.FechaPago:dd/MM/yyyy}";
            _lblBeneficiarioValor.Text = string.IsNullOrWhiteSpace(p.Rfc)
                ? p.Beneficiario
                : $"{p.Beneficiario}  ·  RFC {p.Rfc}";
            _lblImporteValor.Text = "$ " + p.Importe.ToString("N2", CultureInfo.GetCultureInfo("es-MX")) + " " + p.Moneda;
            _lblFormaValor.Text = string.IsNullOrWhiteSpace(p.Referencia)
                ? p.FormaPago
                : $"{p.FormaPago}  ·  referencia capturada: «{p.Referencia.Trim()}»";
            _memoConcepto.Text = p.ConceptoSugerido;
            _dtFecha.DateTime = HorarioSistema.Ahora().Date;

            // The suggested account is only preselected if it is still among the active accounts.
            // Otherwise the lookup stays empty and the user must choose.
            if (p.IdCuentaSugerida is { } idSug && _cuentas.Any(x => x.IdCuentaBancaria == idSug))
                _lkpCuenta.EditValue = idSug;
            // This runs after the account is set and while _cargando is still true, so the event
            // handler cannot replace this value.
            if (p.NumeroSugerido is { } num) _spinNumero.Value = num;

            // Obstáculos que ya se conocen al abrir: se avisan y no se siguen capturando.
            var alAbrir = new List<string>();
            if (p.PagoCancelado) alAbrir.Add("El pago está cancelado.");
            if (!p.FormaEsCheque) alAbrir.Add("La forma de pago de este pago no está marcada como cheque.");
            if (p.TieneChequeVivo) alAbrir.Add("Este pago ya tiene un cheque vigente.");
            // Any blocking reason known at load disables Emitir for the whole session; the form
            // has to be reopened.
            if (alAbrir.Count > 0)
            {
                _lblAvisos.Text = string.Join(" ", alAbrir);
                _btnEmitir.Enabled = false;
            }
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, "No se pudo leer el pago:\n" + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            BeginInvoke(new Action(Close));
        }
        finally { _cargando = false; }
    }

    private List<ChequeService.CuentaOpcion> _cuentas = new();

    /// <summary>Al cambiar la cuenta se actualiza la sugerencia de número: cada cuenta tiene su propia talonera.</summary>
    private void LkpCuenta_EditValueChanged(object? sender, EventArgs e)
    {
        // This guard keeps Load from overwriting the payment's suggested number with the account's
        // next number. Load selects the account first and then sets the number, so the proposal's
        // number wins.
        if (_cargando || _lkpCuenta.EditValue is not int id) return;
        var cuenta = _cuentas.FirstOrDefault(x => x.IdCuentaBancaria == id);
        if (cuenta?.SiguienteCheque is { } siguiente)
            _spinNumero.Value = siguiente;
    }

    private void BtnEmitir_Click(object? sender, EventArgs e)
    {
        if (_propuesta == null) return;
        if (_lkpCuenta.EditValue is not int idCuenta)
        {
            XtraMessageBox.Show(this, "Elija la cuenta bancaria de la que sale el cheque.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Emitir un cheque mueve dinero: no se emite por venir ya abierta la pantalla.
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_BANCOS_CHEQUE_EMITIR", "Emitir un cheque"))
            return;

        // Sin leyenda «para abono en cuenta del beneficiario» el banco puede pagar el cheque en
        // efectivo, a quien lo presente: esa variante pide un permiso aparte y registra a quién
        // lo autorizó. Si no hay autorizante distinto, queda el usuario actual.
        var leyenda = _chkLeyenda.Checked;
        int? autorizo = null;
        if (!leyenda)
        {
            var (ok, idAutoriza) = IxriZo.Security.RoleGuard.RequirePermissionConAutorizante(
                this, "FUNC_BANCOS_CHEQUE_SIN_LEYENDA",
                "Emitir un cheque SIN la leyenda «Para abono en cuenta del beneficiario»");
            if (!ok) return;
            // If no separate authoriser is returned, the current user is recorded. That can still
            // be null when nobody is logged in.
            autorizo = idAutoriza ?? Program.UsuarioActual?.IdUsuario;
        }

        var solicitud = new ChequeService.Solicitud(
            _idPago, idCuenta, Convert.ToInt32(_spinNumero.Value), _dtFecha.DateTime.Date,
            _memoConcepto.Text, leyenda, autorizo, true);

        try
        {
            // Revisar returns errors, which block the issue, separately from warnings, which the
            // user may accept. Emitir is a separate call, so the check and the write are not
            // atomic.
            var revision = ChequeService.Revisar(solicitud);
            if (!revision.Procede)
            {
                XtraMessageBox.Show(this, string.Join("\n\n", revision.Errores), Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The default button is No, so pressing Enter does not issue a risky cheque.
            if (revision.Advertencias.Count > 0 && XtraMessageBox.Show(this,
                    string.Join("\n\n", revision.Advertencias) + "\n\n¿Emitir de todos modos?", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            var id = ChequeService.Emitir(solicitud, Program.UsuarioActual?.IdUsuario);
            // This is set before printing so the caller gets the Id even when printing fails.
            IdChequeEmitido = id;

            if (_chkImprimir.Checked)
            {
                // A failure here does not undo the issue. The cheque is already recorded and
                // IdChequeEmitido is already set, so the form still closes with OK and the user is
                // told to reprint.
                try { ChequePrintService.Imprimir(id, false); }
                catch (Exception ex)
                {
                    XtraMessageBox.Show(this,
                        $"El cheque {solicitud.Numero} quedó EMITIDO, pero no se pudo imprimir:\n{ex.Message}\n\n" +
                        "Imprímalo desde Bancos → Cheques → Cheques emitidos → Reimprimir.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (ChequeRechazadoException ex)
        {
            XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (SqlException ex) when (ex.Number is 2601 or 2627)
        {
            XtraMessageBox.Show(this,
                "Otra caja acaba de emitir ese número de cheque o un cheque para este pago. Vuelva a abrir la ventana: el sistema propondrá el siguiente número.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, "No se pudo emitir el cheque:\n" + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
