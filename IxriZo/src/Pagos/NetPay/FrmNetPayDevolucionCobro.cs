/*
 * Lets a cashier send a NetPay card charge that is not tied to any sale back to the same card, in
 * full or in part. The user types a folio or a NetPay order and searches. Buscar loads the charge
 * from NetPayDevolucionService and shows its state in lblCobro. Only when some amount is still
 * refundable does it keep the charge in _cobro and enable the amount, reason and refund button.
 * Devolver then rounds and validates the amount against that kept charge, checks configuration,
 * asks for confirmation and an authorizing permission, sends the request and reports the result.
 * Solicito records whether the request was registered.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core;
using IxriZo.Core.Bancario;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Pagos.NetPay;

/// <summary>
/// Devolucion sobre un cobro que no pasó por una venta. Los cobros de ventas se regresan
/// desde la devolucion de mercancia.
/// </summary>
public sealed class FrmNetPayDevolucionCobro : XtraForm
{
    private const string Titulo = "Devolución con tarjeta";

    /// <summary>
    /// Holds the charge from the last search that still had something refundable. It is null while
    /// capture is disabled, and Devolver does nothing without it.
    /// </summary>
    private CobroNetPayDevolvible _cobro;

    private System.ComponentModel.IContainer components;
    private TableLayoutPanel tlp;
    private LabelControl lblFolio;
    private TextEdit txtFolio;
    private SimpleButton btnBuscar;
    private LabelControl lblCobro;
    private LabelControl lblMonto;
    private SpinEdit spnMonto;
    private LabelControl lblMotivo;
    private TextEdit txtMotivo;
    private LabelControl lblAviso;
    private FlowLayoutPanel flpAcciones;
    private SimpleButton btnCancelar;
    private SimpleButton btnDevolver;

    /// <summary>
    /// Indica si la solicitud de devolución quedó registrada.
    /// </summary>
    public bool Solicito { get; private set; }

    public FrmNetPayDevolucionCobro()
    {
        InitializeComponent();
        // Must run after InitializeComponent because it works on the controls created there.
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        IxriZo.Helpers.TablaAcomodo.AjustarRenglonesAlEditor(this);
        IxriZo.Ventas.TemaTouch.AccionPrincipal(btnDevolver);
        // Capture starts disabled, so nothing can be refunded before a search succeeds.
        HabilitarCaptura(false);
    }

    private void txtFolio_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) { return; }
        // Marks the Enter key as handled so the editor does not process it as a key press too.
        e.SuppressKeyPress = true;
        Ejecutar(Buscar, "FrmNetPayDevolucionCobro.Buscar", "No se pudo buscar el cobro.");
    }

    private void btnBuscar_Click(object sender, EventArgs e)
    {
        Ejecutar(Buscar, "FrmNetPayDevolucionCobro.Buscar", "No se pudo buscar el cobro.");
    }

    private void btnDevolver_Click(object sender, EventArgs e)
    {
        Ejecutar(Devolver, "FrmNetPayDevolucionCobro.Devolver", "No se pudo pedir la devolución a NetPay.");
    }

    private void btnCancelar_Click(object sender, EventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Every handler goes through here, so an exception shows an error dialog built from origen and
    /// queFallo while the form stays open.
    /// </summary>
    private void Ejecutar(Action accion, string origen, string queFallo)
    {
        try { accion(); }
        catch (Exception exc)
        {
            IxriZo.Diagnostico.ErroresUi.Mostrar(this, origen, queFallo, exc);
        }
    }

    private void HabilitarCaptura(bool si)
    {
        spnMonto.Enabled = si;
        txtMotivo.Enabled = si;
        btnDevolver.Enabled = si;
    }

    /// <summary>
    /// Lee el cobro y, si todavía se puede devolver algo, deja capturar el monto.
    /// </summary>
    private void Buscar()
    {
        // Clearing first means a failed or exhausted lookup cannot leave an earlier charge
        // selected with capture still enabled.
        _cobro = null;
        HabilitarCaptura(false);

        var (cobro, avisoNoUsar) = NetPayDevolucionService.CobroSinVenta(txtFolio.Text);
        if (cobro is null)
        {
            // When no charge comes back, the service's own notice is shown if there is one,
            // otherwise a generic not-found text.
            Pintar(avisoNoUsar ?? "No se encontró el cobro.", ColorSemantico.Malo);
            return;
        }
        // With folio "A12" and order "X9" this yields "folio A12 · orden X9". A blank folio yields
        // "orden X9", and a blank order drops the " · orden" part.
        string identificacion = string.IsNullOrWhiteSpace(cobro.Folio)
            ? "orden " + cobro.OrderId
            : "folio " + cobro.Folio + (string.IsNullOrWhiteSpace(cobro.OrderId) ? string.Empty : " · orden " + cobro.OrderId);
        // A charge with zero or less available is shown but not stored, so capture stays disabled.
        if (cobro.Disponible <= 0m)
        {
            Pintar($"Cobro {identificacion} por {cobro.Monto:C2}: ya se pidió devolver todo. " +
                   "Lo que esté pendiente se resuelve en «Devoluciones con tarjeta».", ColorSemantico.Alerta);
            return;
        }
        _cobro = cobro;
        Pintar($"Cobro {identificacion} por {cobro.Monto:C2}, sin venta. " +
               $"Se puede devolver hasta {cobro.Disponible:C2}.", ColorSemantico.Neutro);
        // Pre-fills the full available amount, which the user may lower.
        spnMonto.EditValue = cobro.Disponible;
        HabilitarCaptura(true);
        txtMotivo.Focus();
    }

    private void Pintar(string texto, Color color)
    {
        lblCobro.Text = texto;
        lblCobro.Appearance.ForeColor = color;
        lblCobro.Appearance.Options.UseForeColor = true;
    }

    private void Devolver()
    {
        var cobro = _cobro;
        if (cobro is null) { return; }
        // A null editor value counts as 0. Rounding happens before validation, so the amount
        // checked is the amount sent.
        decimal monto = NetPayDevolucion.Redondear(Convert.ToDecimal(spnMonto.EditValue ?? 0m));
        string motivo = NetPayDevolucion.NormalizarMotivo(txtMotivo.Text);

        // Validar returns null when the amount and reason are acceptable, otherwise the message to
        // show.
        string aviso = NetPayDevolucion.Validar(monto, cobro.Disponible, motivo);
        if (aviso is not null)
        {
            XtraMessageBox.Show(this, aviso, Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        NetPayDevolucionService servicio = NetPayDevolucionService.DesdeConfiguracion();
        // A non-null FaltaConfiguracion describes the missing settings and stops the request.
        string falta = servicio.FaltaConfiguracion;
        if (falta is not null)
        {
            XtraMessageBox.Show(this, falta, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Nada se le manda a NetPay sin confirmación: el cobro ya está hecho y regresarlo
        // es una operación de verdad con el dinero del cliente.
        if (XtraMessageBox.Show(this,
                $"¿Pedir a NetPay que regrese {monto:C2} a la tarjeta con que se hizo este cobro?" +
                $"\n\nMotivo: {motivo}",
                Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        // The permission check comes after the confirmation. Its authorizer id travels in the
        // request below.
        var (autorizado, idAutorizo) = RoleGuard.RequirePermissionConAutorizante(
            this, "FUNC_CAJA_DEVOLUCION_TARJETA", $"Devolver {monto:C2} a la tarjeta de un cobro sin venta");
        if (!autorizado)
        {
            return;
        }

        PeticionDevolucionNetPay peticion = new(
            cobro.ZaltanexTxnId,
            monto,
            motivo,
            "COBRO_SIN_VENTA",
            null,
            null,
            null,
            null,
            IxriZo.Cajas.CajaService.TiendaActual,
            Program.UsuarioActual?.IdCaja ?? IxriZo.Cajas.CajaService.CajaActual,
            Program.UsuarioActual?.IdUsuario,
            idAutorizo,
            null,
            null);
        // Esperar takes a delegate that starts SolicitarAsync and a text to show while waiting,
        // and hands back the result that Devolver then uses.
        ResultadoDevolucionNetPay resultado = NetPayDevolucionUi.Esperar(
            () => servicio.SolicitarAsync(peticion),
            "Pidiendo a NetPay que regrese el dinero a la tarjeta…");
        // Solicito follows Registrada, not Aprobada. A registered but unapproved request still
        // closes the form, after a warning icon.
        Solicito = resultado.Registrada;
        XtraMessageBox.Show(this, NetPayDevolucionUi.Describir(resultado), Titulo,
            MessageBoxButtons.OK, resultado.Aprobada ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        if (resultado.Registrada) { Close(); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        tlp = new TableLayoutPanel();
        lblFolio = new LabelControl();
        txtFolio = new TextEdit();
        btnBuscar = new SimpleButton();
        lblCobro = new LabelControl();
        lblMonto = new LabelControl();
        spnMonto = new SpinEdit();
        lblMotivo = new LabelControl();
        txtMotivo = new TextEdit();
        lblAviso = new LabelControl();
        flpAcciones = new FlowLayoutPanel();
        btnCancelar = new SimpleButton();
        btnDevolver = new SimpleButton();
        tlp.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtFolio.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)spnMonto.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)txtMotivo.Properties).BeginInit();
        flpAcciones.SuspendLayout();
        SuspendLayout();
        //
        // tlp
        //
        tlp.ColumnCount = 3;
        tlp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tlp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlp.Controls.Add(lblFolio, 0, 0);
        tlp.Controls.Add(txtFolio, 1, 0);
        tlp.Controls.Add(btnBuscar, 2, 0);
        tlp.Controls.Add(lblCobro, 0, 1);
        tlp.Controls.Add(lblMonto, 0, 2);
        tlp.Controls.Add(spnMonto, 1, 2);
        tlp.Controls.Add(lblMotivo, 0, 3);
        tlp.Controls.Add(txtMotivo, 1, 3);
        tlp.Controls.Add(lblAviso, 0, 4);
        tlp.Dock = DockStyle.Fill;
        tlp.Name = "tlp";
        tlp.Padding = new Padding(10);
        tlp.RowCount = 6;
        tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        tlp.SetColumnSpan(lblCobro, 3);
        tlp.SetColumnSpan(txtMotivo, 2);
        tlp.SetColumnSpan(lblAviso, 3);
        tlp.TabIndex = 0;
        //
        // lblFolio
        //
        lblFolio.Anchor = AnchorStyles.Left;
        lblFolio.Margin = new Padding(3, 3, 9, 3);
        lblFolio.Name = "lblFolio";
        lblFolio.TabIndex = 0;
        lblFolio.Text = "Folio del cobro u orden de NetPay:";
        //
        // txtFolio
        //
        txtFolio.Dock = DockStyle.Fill;
        txtFolio.Name = "txtFolio";
        txtFolio.Properties.MaxLength = 60;
        txtFolio.Size = new Size(250, 20);
        txtFolio.TabIndex = 1;
        txtFolio.KeyDown += txtFolio_KeyDown;
        //
        // btnBuscar
        //
        btnBuscar.Name = "btnBuscar";
        btnBuscar.Size = new Size(120, 36);
        btnBuscar.TabIndex = 2;
        btnBuscar.Text = "Buscar";
        btnBuscar.Click += btnBuscar_Click;
        //
        // lblCobro
        //
        lblCobro.Appearance.FontStyleDelta = FontStyle.Bold;
        lblCobro.Appearance.Options.UseFont = true;
        lblCobro.Appearance.Options.UseTextOptions = true;
        lblCobro.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblCobro.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblCobro.Dock = DockStyle.Fill;
        lblCobro.Margin = new Padding(3, 6, 3, 9);
        lblCobro.Name = "lblCobro";
        lblCobro.TabIndex = 3;
        lblCobro.Text = "Escriba el folio con que la caja cobró, o la orden de NetPay que trae el voucher, y presione «Buscar».";
        //
        // lblMonto
        //
        lblMonto.Anchor = AnchorStyles.Left;
        lblMonto.Margin = new Padding(3, 3, 9, 3);
        lblMonto.Name = "lblMonto";
        lblMonto.TabIndex = 4;
        lblMonto.Text = "Importe a devolver:";
        //
        // spnMonto
        //
        spnMonto.EditValue = 0m;
        spnMonto.Anchor = AnchorStyles.Left;
        spnMonto.Name = "spnMonto";
        spnMonto.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        spnMonto.Properties.IsFloatValue = true;
        spnMonto.Properties.Mask.EditMask = "n2";
        spnMonto.Properties.MaxValue = 9999999m;
        spnMonto.Size = new Size(160, 20);
        spnMonto.TabIndex = 5;
        //
        // lblMotivo
        //
        lblMotivo.Anchor = AnchorStyles.Left;
        lblMotivo.Margin = new Padding(3, 3, 9, 3);
        lblMotivo.Name = "lblMotivo";
        lblMotivo.TabIndex = 6;
        lblMotivo.Text = "Motivo:";
        //
        // txtMotivo
        //
        txtMotivo.Dock = DockStyle.Fill;
        txtMotivo.Name = "txtMotivo";
        txtMotivo.Properties.MaxLength = 100;
        txtMotivo.Size = new Size(250, 20);
        txtMotivo.TabIndex = 7;
        //
        // lblAviso
        //
        lblAviso.Appearance.Options.UseTextOptions = true;
        lblAviso.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblAviso.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblAviso.Dock = DockStyle.Fill;
        lblAviso.Margin = new Padding(3, 9, 3, 3);
        lblAviso.Name = "lblAviso";
        lblAviso.TabIndex = 8;
        lblAviso.Text = "NetPay regresa el dinero a la misma tarjeta con que se cobró. Es para un cobro que NO quedó en ninguna venta: no toca el corte ni la contabilidad. El cobro de un ticket se devuelve desde la devolución de mercancía de ese ticket.";
        //
        // flpAcciones
        //
        flpAcciones.AutoSize = true;
        flpAcciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpAcciones.Controls.Add(btnCancelar);
        flpAcciones.Controls.Add(btnDevolver);
        flpAcciones.Dock = DockStyle.Bottom;
        flpAcciones.FlowDirection = FlowDirection.RightToLeft;
        flpAcciones.Name = "flpAcciones";
        flpAcciones.Padding = new Padding(6);
        flpAcciones.TabIndex = 1;
        //
        // btnCancelar
        //
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new Size(130, 48);
        btnCancelar.TabIndex = 1;
        btnCancelar.Text = "Cerrar";
        btnCancelar.Click += btnCancelar_Click;
        //
        // btnDevolver
        //
        btnDevolver.Name = "btnDevolver";
        btnDevolver.Size = new Size(220, 48);
        btnDevolver.TabIndex = 0;
        btnDevolver.Text = "Devolver a la tarjeta";
        btnDevolver.Click += btnDevolver_Click;
        //
        // FrmNetPayDevolucionCobro
        //
        CancelButton = btnCancelar;
        ClientSize = new Size(620, 330);
        Controls.Add(tlp);
        Controls.Add(flpAcciones);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmNetPayDevolucionCobro";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Devolver un cobro sin venta (NetPay)";
        tlp.ResumeLayout(false);
        tlp.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)txtFolio.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)spnMonto.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)txtMotivo.Properties).EndInit();
        flpAcciones.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
