/*
 * A modal dialog that edits one supplier's payment condition object in place. The constructor
 * builds the controls and then copies the object's fields into them. On Save, GuardarAsync writes
 * the edited values back into that same object and passes it to the service together with the
 * optional authorizer id. The dialog result reflects the service's boolean reply. On an exception
 * the error is shown and the form stays open so the user can retry.
 */
using System.ComponentModel;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Diagnostico;

namespace IxriZo.CuentasPorPagar;

/// <summary>
/// Condición de pago preferida por proveedor (días de crédito, límite, descuento
/// por pronto pago, forma de pago preferida).
/// </summary>
public sealed class FrmCondicionPago : XtraForm
{
    public FrmCondicionPago(CondicionPagoProveedor condicion, CuentasPorPagarService svc,
        int? idAutoriza = null)
    {
        // This must run before ConfigurarUi, because the editors it fills are only created here.
        InitializeComponent();
        _condicion = condicion;
        _svc = svc;
        _idAutoriza = idAutoriza;

        ConfigurarUi();
    }

    private readonly CondicionPagoProveedor _condicion;
    private readonly CuentasPorPagarService _svc;
    /// <summary>
    /// Null is forwarded unchanged to GuardarCondicionPagoAsync when the caller gives no
    /// authorizer.
    /// </summary>
    private readonly int? _idAutoriza;

    private IContainer components;
    private TableLayoutPanel tlpCampos;
    private LabelControl lblDiasCredito;
    private SpinEdit spnDiasCredito;
    private LabelControl lblLimiteCredito;
    private SpinEdit spnLimiteCredito;
    private LabelControl lblFormaPago;
    private TextEdit txtFormaPago;
    private LabelControl lblDescuento;
    private SpinEdit spnDescuento;
    private LabelControl lblDiasDescuento;
    private SpinEdit spnDiasDescuento;
    private LabelControl lblObservaciones;
    private MemoEdit memObservaciones;
    private TableLayoutPanel tlpBotones;
    private SimpleButton btnGuardar;
    private SimpleButton btnCancelar;

    private void ConfigurarUi()
    {
        Text = $"Condición de pago — {_condicion.NombreProveedor}";

        spnDiasCredito.Value = _condicion.DiasCredito;
        spnLimiteCredito.Value = _condicion.LimiteCredito;
        txtFormaPago.Text = _condicion.FormaPagoPreferida;
        spnDescuento.Value = _condicion.DescuentoProntoPago;
        spnDiasDescuento.Value = _condicion.DiasDescuento;
        memObservaciones.Text = _condicion.Observaciones;
    }

    /// <summary>
    /// Form.Validate returns false when the focused control's validation is cancelled, which blocks
    /// the save.
    /// </summary>
    private async void btnGuardar_Click(object sender, EventArgs e)
    {
        if (!Validate()) return;

        await GuardarAsync();
    }

    private async Task GuardarAsync()
    {
        // The caller's object is changed before the save call, so it keeps the edited values even
        // if the save fails. The int casts cannot overflow, because both day editors are
        // whole-number spins limited to 0–365.
        _condicion.DiasCredito = (int)spnDiasCredito.Value;
        _condicion.LimiteCredito = spnLimiteCredito.Value;
        _condicion.FormaPagoPreferida = txtFormaPago.Text.Trim();
        _condicion.DescuentoProntoPago = spnDescuento.Value;
        _condicion.DiasDescuento = (int)spnDiasDescuento.Value;
        _condicion.Observaciones = memObservaciones.Text.Trim();

        // This stops a second click, or Enter through AcceptButton, from starting another save
        // while this one is awaited.
        btnGuardar.Enabled = false;

        try
        {
            bool guardado = await _svc.GuardarCondicionPagoAsync(_condicion, _idAutoriza);
            // A false reply closes the dialog as Cancel, so the caller cannot tell it apart from
            // the user cancelling.
            DialogResult = guardado ? DialogResult.OK : DialogResult.Cancel;
            Close();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmCondicionPago.Guardar",
                "No se pudo guardar la condición de pago del proveedor.", ex);
            // The button is re-enabled only here, because a successful save has already closed the
            // form.
            btnGuardar.Enabled = true;
        }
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
        tlpCampos = new TableLayoutPanel();
        lblDiasCredito = new LabelControl();
        spnDiasCredito = new SpinEdit();
        lblLimiteCredito = new LabelControl();
        spnLimiteCredito = new SpinEdit();
        lblFormaPago = new LabelControl();
        txtFormaPago = new TextEdit();
        lblDescuento = new LabelControl();
        spnDescuento = new SpinEdit();
        lblDiasDescuento = new LabelControl();
        spnDiasDescuento = new SpinEdit();
        lblObservaciones = new LabelControl();
        memObservaciones = new MemoEdit();
        tlpBotones = new TableLayoutPanel();
        btnGuardar = new SimpleButton();
        btnCancelar = new SimpleButton();
        tlpCampos.SuspendLayout();
        ((ISupportInitialize)spnDiasCredito.Properties).BeginInit();
        ((ISupportInitialize)spnLimiteCredito.Properties).BeginInit();
        ((ISupportInitialize)txtFormaPago.Properties).BeginInit();
        ((ISupportInitialize)spnDescuento.Properties).BeginInit();
        ((ISupportInitialize)spnDiasDescuento.Properties).BeginInit();
        ((ISupportInitialize)memObservaciones.Properties).BeginInit();
        tlpBotones.SuspendLayout();
        SuspendLayout();

        // tlpCampos
        tlpCampos.ColumnCount = 2;
        tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tlpCampos.Controls.Add(lblDiasCredito, 0, 0);
        tlpCampos.Controls.Add(spnDiasCredito, 1, 0);
        tlpCampos.Controls.Add(lblLimiteCredito, 0, 1);
        tlpCampos.Controls.Add(spnLimiteCredito, 1, 1);
        tlpCampos.Controls.Add(lblFormaPago, 0, 2);
        tlpCampos.Controls.Add(txtFormaPago, 1, 2);
        tlpCampos.Controls.Add(lblDescuento, 0, 3);
        tlpCampos.Controls.Add(spnDescuento, 1, 3);
        tlpCampos.Controls.Add(lblDiasDescuento, 0, 4);
        tlpCampos.Controls.Add(spnDiasDescuento, 1, 4);
        tlpCampos.Controls.Add(lblObservaciones, 0, 5);
        tlpCampos.Controls.Add(memObservaciones, 1, 5);
        tlpCampos.Dock = DockStyle.Fill;
        tlpCampos.Name = "tlpCampos";
        tlpCampos.Padding = new Padding(12, 12, 12, 0);
        tlpCampos.RowCount = 6;
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        tlpCampos.Size = new Size(440, 288);
        tlpCampos.TabIndex = 0;

        // lblDiasCredito
        lblDiasCredito.Anchor = AnchorStyles.Left;
        lblDiasCredito.Name = "lblDiasCredito";
        lblDiasCredito.TabIndex = 0;
        lblDiasCredito.Text = "Días de crédito:";

        // spnDiasCredito
        spnDiasCredito.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        spnDiasCredito.Name = "spnDiasCredito";
        spnDiasCredito.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spnDiasCredito.Properties.IsFloatValue = false;
        spnDiasCredito.Properties.MaxValue = 365m;
        spnDiasCredito.Properties.MinValue = 0m;
        spnDiasCredito.TabIndex = 1;

        // lblLimiteCredito
        lblLimiteCredito.Anchor = AnchorStyles.Left;
        lblLimiteCredito.Name = "lblLimiteCredito";
        lblLimiteCredito.TabIndex = 2;
        lblLimiteCredito.Text = "Límite de crédito:";

        // spnLimiteCredito
        spnLimiteCredito.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        spnLimiteCredito.Name = "spnLimiteCredito";
        spnLimiteCredito.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spnLimiteCredito.Properties.IsFloatValue = true;
        spnLimiteCredito.Properties.MaxValue = 999999999m;
        spnLimiteCredito.Properties.MinValue = 0m;
        spnLimiteCredito.TabIndex = 3;

        // lblFormaPago
        lblFormaPago.Anchor = AnchorStyles.Left;
        lblFormaPago.Name = "lblFormaPago";
        lblFormaPago.TabIndex = 4;
        lblFormaPago.Text = "Forma de pago preferida:";

        // txtFormaPago
        txtFormaPago.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        txtFormaPago.Name = "txtFormaPago";
        txtFormaPago.TabIndex = 5;

        // lblDescuento
        lblDescuento.Anchor = AnchorStyles.Left;
        lblDescuento.Name = "lblDescuento";
        lblDescuento.TabIndex = 6;
        lblDescuento.Text = "Descuento por pronto pago (%):";

        // spnDescuento
        spnDescuento.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        spnDescuento.Name = "spnDescuento";
        spnDescuento.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spnDescuento.Properties.IsFloatValue = true;
        spnDescuento.Properties.MaxValue = 100m;
        spnDescuento.Properties.MinValue = 0m;
        spnDescuento.TabIndex = 7;

        // lblDiasDescuento
        lblDiasDescuento.Anchor = AnchorStyles.Left;
        lblDiasDescuento.Name = "lblDiasDescuento";
        lblDiasDescuento.TabIndex = 8;
        lblDiasDescuento.Text = "Días para el descuento:";

        // spnDiasDescuento
        spnDiasDescuento.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        spnDiasDescuento.Name = "spnDiasDescuento";
        spnDiasDescuento.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spnDiasDescuento.Properties.IsFloatValue = false;
        spnDiasDescuento.Properties.MaxValue = 365m;
        spnDiasDescuento.Properties.MinValue = 0m;
        spnDiasDescuento.TabIndex = 9;

        // lblObservaciones
        lblObservaciones.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        lblObservaciones.Margin = new Padding(3, 6, 3, 3);
        lblObservaciones.Name = "lblObservaciones";
        lblObservaciones.TabIndex = 10;
        lblObservaciones.Text = "Observaciones:";

        // memObservaciones
        memObservaciones.Dock = DockStyle.Fill;
        memObservaciones.Name = "memObservaciones";
        memObservaciones.TabIndex = 11;

        // tlpBotones
        tlpBotones.ColumnCount = 3;
        tlpBotones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tlpBotones.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
        tlpBotones.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
        tlpBotones.Controls.Add(btnGuardar, 1, 0);
        tlpBotones.Controls.Add(btnCancelar, 2, 0);
        tlpBotones.Dock = DockStyle.Bottom;
        tlpBotones.Name = "tlpBotones";
        tlpBotones.Padding = new Padding(12, 6, 12, 10);
        tlpBotones.RowCount = 1;
        tlpBotones.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        tlpBotones.Size = new Size(440, 52);
        tlpBotones.TabIndex = 1;

        // btnGuardar
        btnGuardar.Dock = DockStyle.Fill;
        btnGuardar.Name = "btnGuardar";
        btnGuardar.TabIndex = 0;
        btnGuardar.Text = "Guardar";
        btnGuardar.Click += btnGuardar_Click;

        // btnCancelar
        btnCancelar.DialogResult = DialogResult.Cancel;
        btnCancelar.Dock = DockStyle.Fill;
        btnCancelar.Name = "btnCancelar";
        btnCancelar.TabIndex = 1;
        btnCancelar.Text = "Cancelar";

        // FrmCondicionPago
        AcceptButton = btnGuardar;
        CancelButton = btnCancelar;
        ClientSize = new Size(440, 340);
        Controls.Add(tlpCampos);
        Controls.Add(tlpBotones);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmCondicionPago";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Condición de pago";
        tlpCampos.ResumeLayout(false);
        tlpCampos.PerformLayout();
        ((ISupportInitialize)spnDiasCredito.Properties).EndInit();
        ((ISupportInitialize)spnLimiteCredito.Properties).EndInit();
        ((ISupportInitialize)txtFormaPago.Properties).EndInit();
        ((ISupportInitialize)spnDescuento.Properties).EndInit();
        ((ISupportInitialize)spnDiasDescuento.Properties).EndInit();
        ((ISupportInitialize)memObservaciones.Properties).EndInit();
        tlpBotones.ResumeLayout(false);
        ResumeLayout(false);
    }
}
