/*
 * Takes one bank movement, given as a cargo or an abono, and lets the user record it as a terminal
 * settlement, an external-platform settlement or a bank charge. Whether the abono is above zero
 * picks which radio options are enabled and which type is selected first. On Load, access and
 * schema checks run, the active razones sociales are loaded, and Recalcular fills the notice
 * label; every change to the type, comisión or IVA calls Recalcular again. Asentar asks for
 * permission and confirmation, posts through ConciliacionBancariaService, stores the returned id
 * in IdPoliza and closes with OK only on success.
 */
using System;
using System.Globalization;
using System.Linq;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Contabilidad;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Bancos
{
    /// <summary>Asentar y conciliar lo que solo el banco sabe: UNA liquidación de la terminal, de la plataforma o UN cargo.</summary>
    public partial class FrmAsientoBanco : XtraForm
    {
        private const int TipoTerminal = 0, TipoPlataforma = 1, TipoCargo = 2;
        private readonly int _idCuenta;
        private readonly int _idMovimiento;
        private readonly DateTime _fecha;
        private readonly string _descripcion;
        private readonly decimal _cargo, _abono;

        /// <summary>Queda en seguida de Asentar.</summary>
        public int? IdPoliza { get; private set; }

        /// <summary>
        /// Chains with a zero cargo and an abono of 1000, so this constructor opens the form in the
        /// incoming-money mode.
        /// </summary>
        public FrmAsientoBanco() : this(0, 0, new DateTime(2026, 10, 14), "", 0m, 1000m) { }

        public FrmAsientoBanco(int idCuentaBancaria, int idMovimiento, DateTime fecha, string descripcion, decimal cargo, decimal abono)
        {
            _idCuenta = idCuentaBancaria;
            _idMovimiento = idMovimiento;
            _fecha = fecha;
            _descripcion = descripcion ?? "";
            _cargo = cargo;
            _abono = abono;
            // InitializeComponent has to run before ConfigurarUi, which writes to the controls it
            // creates.
            InitializeComponent();
            TablaAcomodo.AjustarRenglonesAlEditor(this);
            ConfigurarUi();
        }

        /// <summary>
        /// An abono of zero or less makes the movement count as outgoing, even when the cargo is
        /// also zero.
        /// </summary>
        private bool Entra => _abono > 0;

        private decimal Monto => Entra ? _abono : _cargo;

        private void ConfigurarUi()
        {
            _lblEncabezado.Text = $"{_fecha:dd/MM/yyyy} · {_descripcion} · " + (Entra ? "entró" : "salió")
                + $" $ {Monto.ToString("N2", CultureInfo.GetCultureInfo("es-MX"))}";
            // The two settlement options only fit money coming in, and a bank charge only fits
            // money going out; the default selection matches the enabled set.
            _rgTipo.Properties.Items[TipoTerminal].Enabled = Entra;
            _rgTipo.Properties.Items[TipoPlataforma].Enabled = Entra;
            _rgTipo.Properties.Items[TipoCargo].Enabled = !Entra;
            _rgTipo.EditValue = Entra ? TipoTerminal : TipoCargo;
            // Putting the whole cargo into comisión means a charge with no IVA already balances in
            // Recalcular.
            if (!Entra)
                _calcComision.EditValue = _cargo;
            _lkpRazon.Properties.DisplayMember = "Nombre";
            _lkpRazon.Properties.ValueMember = "IdRazonSocial";
            _lkpRazon.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Razón social"));
        }

        private void FrmAsientoBanco_Load(object sender, EventArgs e)
        {
            // If either check returns true, Load returns before any database read or Recalcular.
            if (BancosAcceso.CerrarSiNoProcede(this))
                return;
            if (ConciliacionUi.CerrarSinEsquema(this))
                return;
            try
            {
                using var conn = SqlConnectionFactory.OpenNew("FrmAsientoBanco_Load");
                var razones = RazonesSocialesService.Leer(conn).Where(r => r.Activa).ToList();
                _lkpRazon.Properties.DataSource = razones;
                // The lookup shows only with more than one active razón social; when it is hidden,
                // BtnAsentar sends a null razón.
                var una = razones.Count > 1;
                _lblRazon.Visible = _lkpRazon.Visible = una;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmAsientoBanco] razones: " + ex.Message);
                _lblRazon.Visible = _lkpRazon.Visible = false;
            }
            Recalcular();
        }

        /// <summary>
        /// Null and DBNull both become 0, so an empty calculator counts as zero in the sums.
        /// </summary>
        private static decimal Valor(object v) => v == null || v == System.DBNull.Value ? 0m : Convert.ToDecimal(v, CultureInfo.InvariantCulture);

        /// <summary>
        /// Falls back to the direction's default whenever EditValue isn't a boxed int.
        /// </summary>
        private int Tipo => _rgTipo.EditValue is int i ? i : (Entra ? TipoTerminal : TipoCargo);

        private void Valores_EditValueChanged(object sender, EventArgs e) => Recalcular();

        private void Recalcular()
        {
            var mx = CultureInfo.GetCultureInfo("es-MX");
            var comision = Valor(_calcComision.EditValue);
            var iva = Valor(_calcIva.EditValue);
            _lblComision.Text = Tipo == TipoCargo ? "Comisión:" : "Comisión retenida:";
            if (Tipo == TipoCargo)
            {
                // Example: cargo 116, comisión 100, IVA 16 gives 0 and the posting message; with
                // IVA 10 it gives 6, shown as "faltan".
                var diferencia = _cargo - comision - iva;
                _lblAvisos.Text = diferencia == 0m
                    ? "La comisión va al gasto (Comisiones bancarias) y su IVA al acreditable, contra el banco."
                    : "La comisión más su IVA tiene que sumar el cargo ($ " + _cargo.ToString("N2", mx) + "): "
                      + (diferencia > 0 ? $"faltan $ {diferencia.ToString("N2", mx)}." : $"sobran $ {(-diferencia).ToString("N2", mx)}.");
                return;
            }
            // Example: deposited 950, retained comisión 43.10 and IVA 6.90 means the receivable
            // drops by 1000.
            var liquidado = _abono + comision + iva;
            _lblAvisos.Text = (Tipo == TipoTerminal ? "Deudores por terminal" : "La plataforma por cobrar")
                + $" baja $ {liquidado.ToString("N2", mx)}: lo depositado ($ {_abono.ToString("N2", mx)}) más la comisión y su IVA. "
                + "Debe ser lo que la terminal liquidó de las ventas de esos días.";
        }

        private void BtnAsentar_Click(object sender, EventArgs e)
        {
            var comision = Valor(_calcComision.EditValue);
            var iva = Valor(_calcIva.EditValue);
            // The razón is read only while the lookup is visible; an int EditValue is required,
            // otherwise null is sent.
            int? razon = _lkpRazon.Visible && _lkpRazon.EditValue is int r ? r : (int?)null;
            if (!ConciliacionUi.Permiso(this, "Asentar y conciliar un renglón del banco"))
                return;
            if (XtraMessageBox.Show(this,
                    "Se escribe la póliza de este renglón y queda conciliado. Para corregirla después se desconcilia con su motivo (su póliza se anula).\n\n¿Continuar?",
                    Text, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question,
                    System.Windows.Forms.MessageBoxDefaultButton.Button2)
                != System.Windows.Forms.DialogResult.Yes)
                return;
            try
            {
                Cursor = System.Windows.Forms.Cursors.WaitCursor;
                // Settlements go through one service call, with a flag that tells the platform
                // type apart from the terminal type.
                IdPoliza = Tipo == TipoCargo
                    ? ConciliacionBancariaService.RegistrarCargoBanco(_idCuenta, _idMovimiento, comision, iva, razon)
                    : ConciliacionBancariaService.RegistrarLiquidacion(
                        _idCuenta, _idMovimiento, comision, iva, Tipo == TipoPlataforma, razon);
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException's message is shown as information, and the form
                // stays open so the values can be edited.
                Cursor = System.Windows.Forms.Cursors.Default;
                XtraMessageBox.Show(this, ex.Message, Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            catch (Exception ex)
            {
                // With no finally block, each exit path resets the cursor itself.
                Cursor = System.Windows.Forms.Cursors.Default;
                AppLogger.Error("[FrmAsientoBanco] " + ex.Message, ex);
                XtraMessageBox.Show(this, "No se pudo asentar; no cambió nada.\n\n" + ex.Message, Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }
            Cursor = System.Windows.Forms.Cursors.Default;
            // DialogResult becomes OK only after the service call returns, so a caller can read
            // IdPoliza when it sees OK.
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }
    }
}
