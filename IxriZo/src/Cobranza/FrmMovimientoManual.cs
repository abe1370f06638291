/*
 * Records a manual debit or credit on the current account of a customer or a supplier, chosen once
 * through the constructor. ConfigurarUi fills the concept combo from ObtenerOpciones, and
 * ActualizarNaturaleza shows whether the chosen concept raises or lowers the debt. On Registrar,
 * BtnRegistrar_Click validates the concept and the amount and checks permission. It then sends
 * rebates and charges to a secondary dialog, and sends every other concept, once confirmed,
 * straight to the movements service. Each successful route stores the returned balance in
 * SaldoNuevo, sets DialogResult to OK and closes; caught failures show a message and leave the
 * form open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Clientes;
using IxriZo.Contabilidad;
using IxriZo.Core.Security;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Proveedores;
using IxriZo.Security;

namespace IxriZo.Cobranza;

/// <summary>
/// Alta de movimiento manual de cuenta corriente de cliente o proveedor.
/// </summary>
public class FrmMovimientoManual : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Picks the supplier or the customer side for the title, the option list, the wording, the
    /// permission book and the service each route calls.
    /// </summary>
    private readonly bool _esProveedor;
    /// <summary>
    /// Passed unchanged to every service call and to every secondary dialog, so it must identify an
    /// entity of the side chosen by _esProveedor.
    /// </summary>
    private readonly int _idEntidad;
    /// <summary>
    /// Trimmed copy used only in the confirmation text of the direct route; the header label shows
    /// the untrimmed constructor argument instead.
    /// </summary>
    private readonly string _nombreEntidad;

    /// <summary>Saldo resultante tras el movimiento. Null si no se registró.</summary>
    public decimal? SaldoNuevo { get; private set; }

    /// <summary>
    /// The fields are set before ConfigurarUi runs, because ConfigurarUi reads _esProveedor through
    /// ObtenerOpciones and through the title.
    /// </summary>
    public FrmMovimientoManual(bool esProveedor, int idEntidad, string nombreEntidad)
    {
        _esProveedor = esProveedor;
        _idEntidad = idEntidad;
        // A null name becomes an empty string here, so later string building never sees null.
        _nombreEntidad = (nombreEntidad ?? string.Empty).Trim();

        InitializeComponent();
        // Gets the raw argument; a null name just leaves the label as "Cliente: " or "Proveedor:
        // ", because concatenating null adds nothing.
        ConfigurarUi(nombreEntidad);
    }

    private void ConfigurarUi(string nombreEntidad)
    {
        this.Text = _esProveedor
            ? "Movimiento manual de proveedor"
            : "Movimiento manual de cliente";

        lblEntidad.Appearance.Font = new Font("Tahoma", 11f, FontStyle.Bold);
        lblEntidad.Text = (_esProveedor ? "Proveedor: " : "Cliente: ") + nombreEntidad;

        // The combo holds Opcion objects, not strings, and shows each one's Texto through
        // ToString; the handlers read them back with a type pattern.
        foreach (Opcion op in ObtenerOpciones())
            _cboConcepto.Properties.Items.Add(op);

        _lblNaturaleza.Appearance.Font = new Font("Tahoma", 8.5f, FontStyle.Bold);
        _spnMonto.Properties.Appearance.Font = new Font("Tahoma", 11f, FontStyle.Bold);

        // No item is selected at start, so the hint label is blank and Registrar refuses to go on
        // until a concept is picked.
        _cboConcepto.SelectedIndex = -1;
        ActualizarNaturaleza();
    }

    /// <summary>
    /// Wired to the combo in InitializeComponent, so the hint follows every change of selection.
    /// </summary>
    private void CboConcepto_SelectedIndexChanged(object sender, EventArgs e) => ActualizarNaturaleza();

    private void BtnCancelar_Click(object sender, EventArgs e) => Close();

    /// <summary>
    /// Builds a new list on each call, and its order is the combo order. Customers get five
    /// options; suppliers get the same five plus a debit note, six in all.
    /// </summary>
    private List<Opcion> ObtenerOpciones()
    {
        // Bonificación, Descuento y Otros abonos bajan la deuda; Otros cargos y Saldo inicial la suben.
        var opciones = new List<Opcion>
        {
            new()
            {
                Texto = "Bonificación",
                Concepto = ConceptoNeutro("Bonificacion"),
                EsCargo = false,
            },
            new()
            {
                Texto = "Descuento",
                Concepto = ConceptoNeutro("Descuento"),
                EsCargo = false,
            },
            new()
            {
                Texto = "Otros abonos",
                Concepto = ConceptoNeutro("OtrosAbonos"),
                EsCargo = false,
            },
            new()
            {
                Texto = "Otros cargos",
                Concepto = ConceptoNeutro("OtrosCargos"),
                EsCargo = true,
            },
            new()
            {
                Texto = "Saldo inicial",
                Concepto = ConceptoNeutro("SaldoInicial"),
                EsCargo = true,
            },
        };

        // The debit note is the only supplier-only concept, and it sets its key directly rather
        // than through ConceptoNeutro.
        if (_esProveedor)
        {
            opciones.Add(new Opcion
            {
                Texto = "Nota de débito",
                Concepto = "NotaDebito",
                EsCargo = true,
            });
        }
        return opciones;
    }

    /// <summary>
    /// Identity mapping: the returned key equals the argument, so "OtrosCargos" here matches the
    /// literal compared in BtnRegistrar_Click.
    /// </summary>
    private string ConceptoNeutro(string nombre) => nombre;

    /// <summary>
    /// Turns EsCargo into a one-line hint, worded from the customer's or the supplier's side.
    /// </summary>
    private void ActualizarNaturaleza()
    {
        // A null selection, as after start, clears the hint and stops.
        if (_cboConcepto.SelectedItem is not Opcion op)
        {
            _lblNaturaleza.Text = "";
            return;
        }

        string lado = _esProveedor ? "lo que se le debe al proveedor" : "lo que el cliente debe";
        _lblNaturaleza.Text = op.EsCargo
            ? $"▲ SUBE {lado}."
            : $"▼ BAJA {lado}.";
        // Bold goes through FontStyleDelta with UseFont set; without UseFont the appearance would
        // ignore the style.
        _lblNaturaleza.Appearance.FontStyleDelta = FontStyle.Bold;
        _lblNaturaleza.Appearance.Options.UseFont = true;
    }

    /// <summary>
    /// Order of work: concept check, amount check, permission, then routing. Because the permission
    /// check comes before every route, no route can record anything without it.
    /// </summary>
    private void BtnRegistrar_Click(object sender, EventArgs e)
    {
        if (_cboConcepto.SelectedItem is not Opcion op)
        {
            XtraMessageBox.Show("Seleccione el tipo de movimiento.", "Validación",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A null EditValue counts as 0. The spin editor's minimum is 0, so a value of exactly 0 is
        // the usual case caught by the next check.
        decimal monto = _spnMonto.EditValue == null ? 0m : Convert.ToDecimal(_spnMonto.EditValue);
        if (monto <= 0)
        {
            XtraMessageBox.Show("El monto debe ser mayor a cero.", "Validación",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _spnMonto.Focus();
            return;
        }

        // Autorización antes de mover plata: el permiso depende del libro y del concepto.
        var exigencia = PermisoMovimientoManual.Requerido(
            _esProveedor ? LibroManual.CuentasPorPagar : LibroManual.Cobranza, op.Concepto);
        // The requirement is worked out from the ledger and the concept. A false result ends the
        // click, and nothing is recorded.
        if (!RoleGuard.RequirePermission(this, exigencia.Permiso, exigencia.Accion))
            return;

        string? referencia = _txtReferencia.Text.Trim();
        string? observaciones = _txtObs.Text.Trim();
        // Null when no user is logged in; it is still passed on to the services.
        int? idUsuario = Program.UsuarioActual?.IdUsuario;

        // Descuento o bonificación de un cliente sobre un ticket concreto.
        if (!_esProveedor
            && IxriZo.Core.Cobranza.RebajaTicketCliente.ExigeTicket(op.Concepto))
        {
            // Routes are tested in this order: customer rebate, supplier rebate, customer charge,
            // supplier charge, then the direct route. A concept taken by an earlier test never
            // reaches a later one.
            RegistrarRebajaCliente(op, monto, referencia, observaciones, idUsuario);
            return;
        }

        // Bonificación o descuento de un proveedor sobre una compra concreta.
        if (_esProveedor
            && IxriZo.Core.Compras.RebajaCompraProveedor.ExigeCompra(op.Concepto))
        {
            RegistrarRebajaProveedor(op, monto, referencia, observaciones, idUsuario);
            return;
        }

        // Otros cargos de cliente y cargos de proveedor pasan por el formulario con fecha e IVA.
        if (!_esProveedor && op.Concepto == "OtrosCargos")
        {
            // Only "OtrosCargos" takes this route for customers, and only if the ticket-rebate
            // test above did not claim it first.
            RegistrarCargoCliente(op, monto, referencia, observaciones, idUsuario);
            return;
        }

        if (_esProveedor
            && (op.Concepto == "OtrosCargos"
                || op.Concepto == "NotaDebito"))
        {
            // Supplier charges, meaning other charges or the debit note, go through the dialog
            // that also collects the date and the optional VAT rate.
            RegistrarCargoProveedor(op, monto, referencia, observaciones, idUsuario);
            return;
        }

        // Reached by the remaining concepts, for example "SaldoInicial" for either side. The
        // message text depends on EsCargo alone.
        string signoTxt = op.EsCargo ? "SUBE" : "BAJA";
        string ladoTxt = _esProveedor ? "lo que se le debe a" : "lo que debe";

        // The default button is No (Button2), so pressing Enter on the question does not confirm
        // by accident.
        DialogResult conf = XtraMessageBox.Show(this,
            $"¿Registrar {op.Texto.ToLowerInvariant()} por {monto:C2}?\n\n" +
            $"{signoTxt} {ladoTxt} {_nombreEntidad}.",
            "Confirmar movimiento",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

        if (conf != DialogResult.Yes)
            return;

        try
        {
            decimal saldo;
            if (_esProveedor)
            {
                // Blank reference or notes become null here, so the service gets null rather than
                // an empty string.
                saldo = MovimientosProveedoresService.RegistrarMovimiento(
                    idProveedor: _idEntidad,
                    concepto: op.Concepto,
                    monto: monto,
                    referencia: string.IsNullOrEmpty(referencia) ? null : referencia,
                    observaciones: string.IsNullOrEmpty(observaciones) ? null : observaciones,
                    idUsuario: idUsuario);
            }
            else
            {
                saldo = MovimientosClientesService.RegistrarMovimiento(
                    idCliente: _idEntidad,
                    concepto: op.Concepto,
                    monto: monto,
                    referencia: string.IsNullOrEmpty(referencia) ? null : referencia,
                    observaciones: string.IsNullOrEmpty(observaciones) ? null : observaciones,
                    idUsuario: idUsuario);
            }

            // Set only after the service returns, so a thrown error leaves SaldoNuevo null.
            SaldoNuevo = saldo;

            XtraMessageBox.Show(
                $"Movimiento registrado.\n\n{op.Texto}\nMonto: {monto:C2}\nNuevo saldo: {saldo:C2}",
                "Movimiento manual",
                MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Setting DialogResult to OK tells the caller to read SaldoNuevo.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // Any failure of the call lands here. The form stays open so the operator can try
            // again.
            ErroresUi.Mostrar(this, nameof(FrmMovimientoManual) + "." + nameof(BtnRegistrar_Click),
                "No se registró el movimiento: el saldo quedó como estaba.", ex);
        }
    }

    /// <summary>
    /// Alta de «Otros cargos» para cliente con fecha e IVA opcional.
    /// </summary>
    private void RegistrarCargoCliente(Opcion op, decimal monto, string? referencia, string? observaciones, int? idUsuario)
    {
        // The dialog is seeded with this form's values, but the values saved are the ones read
        // back from it, because the operator may change the amount or the text there.
        using (FrmNuevoMovimientoCliente dlg = new FrmNuevoMovimientoCliente(
            op.Concepto, _idEntidad, monto, referencia, observaciones))
        {
            // Cancelling the secondary dialog returns quietly and this form stays open.
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                string? refFormulario = string.IsNullOrEmpty(dlg.Referencia) ? null : dlg.Referencia;
                string? obsFormulario = string.IsNullOrEmpty(dlg.Observaciones) ? null : dlg.Observaciones;

                decimal saldo;
                // Con tasa de IVA el cargo se asienta por CargosIvaService; sin tasa, el movimiento de siempre.
                if (dlg.TasaIva is > 0m)
                {
                    // A rate above zero goes to CargosIvaService. A null or zero rate uses the
                    // plain movement call with the dialog's date.
                    saldo = CargosIvaService.RegistrarCargoCliente(
                        _idEntidad, dlg.Monto, dlg.Fecha, refFormulario, obsFormulario,
                        dlg.TasaIva.Value, idUsuario);
                }
                else
                {
                    saldo = MovimientosClientesService.RegistrarMovimiento(
                        idCliente: _idEntidad,
                        concepto: op.Concepto,
                        monto: dlg.Monto,
                        referencia: refFormulario,
                        observaciones: obsFormulario,
                        idUsuario: idUsuario,
                        fecha: dlg.Fecha);
                }

                SaldoNuevo = saldo;

                // The VAT suffix appears whenever the rate has a value, and the service supplies
                // the label text.
                string extraIva = dlg.TasaIva.HasValue
                    ? $" (IVA incluido al {CargosIvaService.Rotulo(dlg.TasaIva.Value)})"
                    : "";
                XtraMessageBox.Show(
                    $"Movimiento registrado.\n\n{op.Texto}\nMonto: {dlg.Monto:C2}{extraIva}\nNuevo saldo: {saldo:C2}",
                    "Movimiento manual",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, nameof(FrmMovimientoManual) + "." + nameof(RegistrarCargoCliente),
                    "No se registró el movimiento: el saldo quedó como estaba.", ex);
            }
        }
    }

    /// <summary>
    /// Alta de «Otros cargos» o nota de débito para proveedor con fecha e IVA opcional.
    /// </summary>
    private void RegistrarCargoProveedor(Opcion op, decimal monto, string? referencia, string? observaciones, int? idUsuario)
    {
        // Unlike the customer route, there is a single call here, and the rate, which may be null,
        // is passed straight to the movements service.
        using (FrmNuevoMovimientoProveedor dlg = new FrmNuevoMovimientoProveedor(
            op.Concepto, _idEntidad, monto, referencia, observaciones))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                decimal saldo = MovimientosProveedoresService.RegistrarMovimiento(
                    idProveedor: _idEntidad,
                    concepto: op.Concepto,
                    monto: dlg.Monto,
                    referencia: string.IsNullOrEmpty(dlg.Referencia) ? null : dlg.Referencia,
                    observaciones: string.IsNullOrEmpty(dlg.Observaciones) ? null : dlg.Observaciones,
                    idUsuario: idUsuario,
                    fecha: dlg.Fecha,
                    tasaIva: dlg.TasaIva);

                SaldoNuevo = saldo;

                string extraIva = dlg.TasaIva.HasValue
                    ? $" (IVA incluido al {CargosIvaService.Rotulo(dlg.TasaIva.Value)})"
                    : "";
                XtraMessageBox.Show(
                    $"Movimiento registrado.\n\n{op.Texto}\nMonto: {dlg.Monto:C2}{extraIva}\nNuevo saldo: {saldo:C2}",
                    "Movimiento manual",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, nameof(FrmMovimientoManual) + "." + nameof(RegistrarCargoProveedor),
                    "No se registró el movimiento: el saldo quedó como estaba.", ex);
            }
        }
    }

    /// <summary>
    /// Bonificación o descuento de un proveedor sobre una compra (<see cref="IxriZo.Proveedores.RebajaProveedorService"/>).
    /// Reusa FrmNuevoMovimientoProveedor para elegir la compra, la fecha y el monto.
    /// </summary>
    private void RegistrarRebajaProveedor(
        Opcion op, decimal monto, string? referencia, string? observaciones, int? idUsuario)
    {
        // Reuses the supplier dialog, which here also selects the purchase the rebate applies to.
        using (FrmNuevoMovimientoProveedor dlg = new FrmNuevoMovimientoProveedor(
            op.Concepto, _idEntidad, monto, referencia, observaciones))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                // Concept and purchase id come from the dialog, not from op. The returned record
                // carries both the new balance and a Decision whose Motivo is shown to the
                // operator.
                RebajaProveedorService.Registro reg = RebajaProveedorService.Registrar(
                    idProveedor: _idEntidad,
                    concepto: dlg.Concepto,
                    idCompra: dlg.IdCompra,
                    monto: dlg.Monto,
                    fecha: dlg.Fecha,
                    referencia: string.IsNullOrEmpty(dlg.Referencia) ? null : dlg.Referencia,
                    observaciones: string.IsNullOrEmpty(dlg.Observaciones) ? null : dlg.Observaciones,
                    idUsuario: idUsuario);

                SaldoNuevo = reg.SaldoNuevo;

                XtraMessageBox.Show(
                    $"Movimiento registrado.\n\n{op.Texto}\nMonto: {dlg.Monto:C2}\n" +
                    $"{reg.Decision.Motivo}\nNuevo saldo: {reg.SaldoNuevo:C2}",
                    "Movimiento manual",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (InvalidOperationException exBiz)
            {
                // Rebaja rechazada por una regla de negocio: el mensaje le dice al operador qué hacer.
                AppLogger.Info("[" + nameof(FrmMovimientoManual) + "] rebaja al proveedor rechazada: "
                    + exBiz.Message);
                // InvalidOperationException means a business rule refused the rebate. It is logged
                // at info level and shown as a warning. Any other exception reaches the general
                // handler below, because the specific catch comes first.
                XtraMessageBox.Show(this,
                    exBiz.Message + "\n\nNo se registró nada: la cuenta del proveedor quedó como estaba.",
                    op.Texto, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, nameof(FrmMovimientoManual) + "." + nameof(RegistrarRebajaProveedor),
                    "No se registró el movimiento: el saldo quedó como estaba.", ex);
            }
        }
    }

    /// <summary>
    /// Descuento o bonificación de un cliente sobre un ticket
    /// (<see cref="IxriZo.Clientes.RebajaClienteService"/>). Reusa FrmNuevoMovimientoCliente para
    /// elegir la venta, la fecha y el monto.
    /// </summary>
    private void RegistrarRebajaCliente(
        Opcion op, decimal monto, string? referencia, string? observaciones, int? idUsuario)
    {
        // Customer twin of RegistrarRebajaProveedor, keyed by a sale id (IdVenta) instead of a
        // purchase.
        using (FrmNuevoMovimientoCliente dlg = new FrmNuevoMovimientoCliente(
            op.Concepto, _idEntidad, monto, referencia, observaciones))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                RebajaClienteService.Registro reg = RebajaClienteService.Registrar(
                    idCliente: _idEntidad,
                    concepto: dlg.Concepto,
                    idVenta: dlg.IdVenta,
                    monto: dlg.Monto,
                    fecha: dlg.Fecha,
                    referencia: string.IsNullOrEmpty(dlg.Referencia) ? null : dlg.Referencia,
                    observaciones: string.IsNullOrEmpty(dlg.Observaciones) ? null : dlg.Observaciones,
                    idUsuario: idUsuario);

                SaldoNuevo = reg.SaldoNuevo;

                XtraMessageBox.Show(
                    $"Movimiento registrado.\n\n{op.Texto}\nMonto: {dlg.Monto:C2}\n" +
                    $"{reg.Decision.Motivo}\nNuevo saldo: {reg.SaldoNuevo:C2}",
                    "Movimiento manual",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (InvalidOperationException exBiz)
            {
                AppLogger.Info("[" + nameof(FrmMovimientoManual) + "] rebaja al cliente rechazada: "
                    + exBiz.Message);
                // Same business-rule handling as the supplier rebate: the rejection is logged and
                // warned about, and nothing is recorded.
                XtraMessageBox.Show(this,
                    exBiz.Message + "\n\nNo se registró nada: la cuenta del cliente quedó como estaba.",
                    op.Texto, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, nameof(FrmMovimientoManual) + "." + nameof(RegistrarRebajaCliente),
                    "No se registró el movimiento: el saldo quedó como estaba.", ex);
            }
        }
    }

    /// <summary>
    /// Frees components only when it is not null, then lets the base form release its controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// One combo entry. Texto is shown to the user, Concepto is the key sent to permissions,
    /// routing and services, and EsCargo marks a concept that raises the debt.
    /// </summary>
    private sealed class Opcion
    {
        public string Texto = "";
        public string Concepto = "";
        public bool EsCargo;

        /// <summary>
        /// The combo displays this text, so Texto must not be empty.
        /// </summary>
        public override string ToString() => Texto;
    }

    /// <summary>
    /// Builds a two-column, seven-row table whose last row takes the leftover height, above a
    /// bottom bar of buttons that flows right to left, so Cancelar, added first, sits on the right.
    /// The amount spinner runs from 0 to 99999999 with a currency mask. Enter triggers Registrar
    /// through AcceptButton, and Escape triggers Cancelar through CancelButton.
    /// </summary>
    private void InitializeComponent()
    {
            tlpCampos = new System.Windows.Forms.TableLayoutPanel();
            lblEntidad = new DevExpress.XtraEditors.LabelControl();
            lblTipo = new DevExpress.XtraEditors.LabelControl();
            _cboConcepto = new DevExpress.XtraEditors.ComboBoxEdit();
            _lblNaturaleza = new DevExpress.XtraEditors.LabelControl();
            lblMonto = new DevExpress.XtraEditors.LabelControl();
            _spnMonto = new DevExpress.XtraEditors.SpinEdit();
            lblRef = new DevExpress.XtraEditors.LabelControl();
            _txtReferencia = new DevExpress.XtraEditors.TextEdit();
            lblObs = new DevExpress.XtraEditors.LabelControl();
            _txtObs = new DevExpress.XtraEditors.MemoEdit();
            flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            btnRegistrar = new DevExpress.XtraEditors.SimpleButton();
            this.tlpCampos.SuspendLayout();
            this.flpBotones.SuspendLayout();
            this.SuspendLayout();

            // tlpCampos
            this.tlpCampos.ColumnCount = 2;
            this.tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 134F));
            this.tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpCampos.Controls.Add(this.lblEntidad, 0, 0);
            this.tlpCampos.Controls.Add(this.lblTipo, 0, 1);
            this.tlpCampos.Controls.Add(this._cboConcepto, 1, 1);
            this.tlpCampos.Controls.Add(this._lblNaturaleza, 1, 2);
            this.tlpCampos.Controls.Add(this.lblMonto, 0, 3);
            this.tlpCampos.Controls.Add(this._spnMonto, 1, 3);
            this.tlpCampos.Controls.Add(this.lblRef, 0, 4);
            this.tlpCampos.Controls.Add(this._txtReferencia, 1, 4);
            this.tlpCampos.Controls.Add(this.lblObs, 0, 5);
            this.tlpCampos.Controls.Add(this._txtObs, 1, 5);
            this.tlpCampos.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpCampos.Location = new System.Drawing.Point(0, 0);
            this.tlpCampos.Name = "tlpCampos";
            this.tlpCampos.Padding = new System.Windows.Forms.Padding(16, 14, 16, 0);
            this.tlpCampos.RowCount = 7;
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 39F));
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 29F));
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 27F));
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 32F));
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 70F));
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpCampos.Size = new System.Drawing.Size(450, 262);
            this.tlpCampos.TabIndex = 0;

            // lblEntidad
            this.lblEntidad.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblEntidad.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.tlpCampos.SetColumnSpan(this.lblEntidad, 2);
            this.lblEntidad.Location = new System.Drawing.Point(16, 14);
            this.lblEntidad.Margin = new System.Windows.Forms.Padding(0);
            this.lblEntidad.Name = "lblEntidad";
            this.lblEntidad.Size = new System.Drawing.Size(418, 20);
            this.lblEntidad.TabIndex = 0;

            // lblTipo
            this.lblTipo.Location = new System.Drawing.Point(16, 56);
            this.lblTipo.Margin = new System.Windows.Forms.Padding(0, 3, 0, 0);
            this.lblTipo.Name = "lblTipo";
            this.lblTipo.TabIndex = 1;
            this.lblTipo.Text = "Tipo de movimiento:";

            // cboConcepto
            this._cboConcepto.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this._cboConcepto.Location = new System.Drawing.Point(150, 53);
            this._cboConcepto.Margin = new System.Windows.Forms.Padding(0);
            this._cboConcepto.Name = "_cboConcepto";
            this._cboConcepto.Properties.NullText = "(elija qué movimiento es)";
            this._cboConcepto.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this._cboConcepto.Size = new System.Drawing.Size(284, 20);
            this._cboConcepto.TabIndex = 2;
            this._cboConcepto.SelectedIndexChanged += new System.EventHandler(this.CboConcepto_SelectedIndexChanged);

            // lblNaturaleza
            this._lblNaturaleza.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this._lblNaturaleza.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblNaturaleza.Location = new System.Drawing.Point(150, 82);
            this._lblNaturaleza.Margin = new System.Windows.Forms.Padding(0);
            this._lblNaturaleza.Name = "_lblNaturaleza";
            this._lblNaturaleza.Size = new System.Drawing.Size(284, 20);
            this._lblNaturaleza.TabIndex = 3;

            // lblMonto
            this.lblMonto.Location = new System.Drawing.Point(16, 112);
            this.lblMonto.Margin = new System.Windows.Forms.Padding(0, 3, 0, 0);
            this.lblMonto.Name = "lblMonto";
            this.lblMonto.TabIndex = 4;
            this.lblMonto.Text = "Monto:";

            // spnMonto
            this._spnMonto.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this._spnMonto.Location = new System.Drawing.Point(150, 109);
            this._spnMonto.Margin = new System.Windows.Forms.Padding(0);
            this._spnMonto.Name = "_spnMonto";
            this._spnMonto.Properties.IsFloatValue = true;
            this._spnMonto.Properties.Mask.EditMask = "c2";
            this._spnMonto.Properties.MaxValue = new decimal(new int[] { 99999999, 0, 0, 0 });
            this._spnMonto.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            this._spnMonto.Size = new System.Drawing.Size(160, 24);
            this._spnMonto.TabIndex = 5;

            // lblRef
            this.lblRef.Location = new System.Drawing.Point(16, 146);
            this.lblRef.Margin = new System.Windows.Forms.Padding(0, 3, 0, 0);
            this.lblRef.Name = "lblRef";
            this.lblRef.TabIndex = 6;
            this.lblRef.Text = "Referencia:";

            // txtReferencia
            this._txtReferencia.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this._txtReferencia.Location = new System.Drawing.Point(150, 143);
            this._txtReferencia.Margin = new System.Windows.Forms.Padding(0);
            this._txtReferencia.Name = "_txtReferencia";
            this._txtReferencia.Properties.MaxLength = 120;
            this._txtReferencia.Size = new System.Drawing.Size(284, 20);
            this._txtReferencia.TabIndex = 7;

            // lblObs
            this.lblObs.Location = new System.Drawing.Point(16, 178);
            this.lblObs.Margin = new System.Windows.Forms.Padding(0, 3, 0, 0);
            this.lblObs.Name = "lblObs";
            this.lblObs.TabIndex = 8;
            this.lblObs.Text = "Observaciones:";

            // txtObs
            this._txtObs.Dock = System.Windows.Forms.DockStyle.Fill;
            this._txtObs.Location = new System.Drawing.Point(150, 175);
            this._txtObs.Margin = new System.Windows.Forms.Padding(0);
            this._txtObs.Name = "_txtObs";
            this._txtObs.Properties.MaxLength = 500;
            this._txtObs.Size = new System.Drawing.Size(284, 70);
            this._txtObs.TabIndex = 9;

            // flpBotones
            this.flpBotones.Controls.Add(this.btnCancelar);
            this.flpBotones.Controls.Add(this.btnRegistrar);
            this.flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpBotones.Location = new System.Drawing.Point(0, 262);
            this.flpBotones.Name = "flpBotones";
            this.flpBotones.Padding = new System.Windows.Forms.Padding(0, 0, 13, 0);
            this.flpBotones.Size = new System.Drawing.Size(450, 68);
            this.flpBotones.TabIndex = 1;
            this.flpBotones.WrapContents = false;

            // btnCancelar
            this.btnCancelar.Location = new System.Drawing.Point(343, 0);
            this.btnCancelar.Margin = new System.Windows.Forms.Padding(5, 0, 3, 0);
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(91, 34);
            this.btnCancelar.TabIndex = 1;
            this.btnCancelar.Text = "Cancelar";
            this.btnCancelar.Click += new System.EventHandler(this.BtnCancelar_Click);

            // btnRegistrar
            this.btnRegistrar.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.btnRegistrar.Appearance.Options.UseFont = true;
            this.btnRegistrar.Location = new System.Drawing.Point(240, 0);
            this.btnRegistrar.Margin = new System.Windows.Forms.Padding(5, 0, 3, 0);
            this.btnRegistrar.Name = "btnRegistrar";
            this.btnRegistrar.Size = new System.Drawing.Size(95, 34);
            this.btnRegistrar.TabIndex = 0;
            this.btnRegistrar.Text = "Registrar";
            this.btnRegistrar.Click += new System.EventHandler(this.BtnRegistrar_Click);

            // Form
            this.AcceptButton = this.btnRegistrar;
            this.CancelButton = this.btnCancelar;
            this.ClientSize = new System.Drawing.Size(450, 330);
            this.Controls.Add(this.tlpCampos);
            this.Controls.Add(this.flpBotones);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmMovimientoManual";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Movimiento manual";
            this.tlpCampos.ResumeLayout(false);
            this.tlpCampos.PerformLayout();
            this.flpBotones.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Released in Dispose only when it is not null.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tlpCampos;
        private DevExpress.XtraEditors.LabelControl lblEntidad;
        private DevExpress.XtraEditors.LabelControl lblTipo;
        /// <summary>
        /// Holds Opcion objects; text editing is turned off, so only listed concepts can be chosen.
        /// </summary>
        private DevExpress.XtraEditors.ComboBoxEdit _cboConcepto;
        private DevExpress.XtraEditors.LabelControl _lblNaturaleza;
        private DevExpress.XtraEditors.LabelControl lblMonto;
        /// <summary>
        /// Its value is read as EditValue and turned into a decimal in BtnRegistrar_Click.
        /// </summary>
        private DevExpress.XtraEditors.SpinEdit _spnMonto;
        private DevExpress.XtraEditors.LabelControl lblRef;
        private DevExpress.XtraEditors.TextEdit _txtReferencia;
        private DevExpress.XtraEditors.LabelControl lblObs;
        private DevExpress.XtraEditors.MemoEdit _txtObs;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;
        private DevExpress.XtraEditors.SimpleButton btnRegistrar;
}
