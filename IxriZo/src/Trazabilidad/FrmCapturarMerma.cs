/*
 * Dialog that records how many meters of a roll were lost and why, without writing anything
 * itself. The constructor builds the controls, fits the table rows, then shows the roll header and
 * loads the suggested reasons. Registrar checks that the meters are above zero and the trimmed
 * reason is not empty, then fills Metros and Motivo and closes with OK. The caller should read
 * those properties only when ShowDialog returns OK; on cancel they stay at 0 and empty.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Helpers;
using IxriZo.Ventas;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace IxriZo.Trazabilidad;

/// <summary>
/// Captura de una merma de metraje: cuánto se perdió de un rollo y por qué razón
/// estructurada. La baja se registra sólo si esta ventana se CIERRA con OK;
/// cancelar no toca nada.
///
/// El monto en metros manda: un orillo manchado, un corte que se
/// pasó y un rollo bueno descartado salen distintos en costo y en reclamación, y
/// mezclarlos en un "merma" única es exactamente la foto que no se puede revisar
/// después. Por eso el motivo estructurado es obligatorio.
/// </summary>
internal sealed class FrmCapturarMerma : XtraForm
{
    private IContainer? components = null;
    private TableLayoutPanel tabla = null!;
    private LabelControl lblRollo = null!;
    private LabelControl lblMetros = null!;
    private SpinEdit spnMetros = null!;
    private LabelControl lblMotivo = null!;
    private ComboBoxEdit cboMotivo = null!;
    private LabelControl lblDetalle = null!;
    private MemoEdit memoDetalle = null!;
    private LabelControl lblNota = null!;
    private FlowLayoutPanel flpBotones = null!;
    private SimpleButton btnCancel = null!;
    private SimpleButton btnOk = null!;

    /// <summary>Motivos frecuentes, sólo como asistencia de captura: el operador puede
    /// escribir uno distinto en el mismo campo.</summary>
    private static readonly object[] MotivosSugeridos =
    [
        "Orillo manchado",
        "Punta dañada",
        "Escuadre / desperdicio de corte",
        "Defecto de fábrica",
        "Se mojó / humedad",
        "Decoloración por doblez"
    ];

    /// <summary>Metros de merma capturados; válido sólo tras cerrar con OK.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public decimal Metros { get; private set; }

    /// <summary>Motivo capturado (combo + detalle ya unidos), recortado. Válido sólo
    /// tras cerrar con OK.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Motivo { get; private set; } = string.Empty;

    public FrmCapturarMerma(Lote rollo)
    {
        InitializeComponent();
        // Runs after InitializeComponent, so the table and editors it is given already exist.
        TablaAcomodo.AjustarRenglonesAlEditor(this);
        ConfigurarUi(rollo);
    }
    /// <summary>Pinta la pantalla con tema touch y carga los motivos sugeridos.</summary>
    private void ConfigurarUi(Lote rollo)
    {
        // N2 shows the remaining quantity with two decimals, so 12.5 becomes "12.50" in the
        // current culture.
        lblRollo.Text = $"Rollo {rollo.EtiquetaRollo}   ·   quedan {rollo.CantidadActual:N2} m";
        lblRollo.Appearance.ForeColor = TemaTouch.AzulFuerte;
        lblRollo.Appearance.Options.UseForeColor = true;
        lblNota.Appearance.ForeColor = TemaTouch.TextoTenue;
        lblNota.Appearance.Options.UseForeColor = true;

        // Asistencia de captura, no lista cerrada: se puede escribir un motivo propio.
        cboMotivo.Properties.Items.AddRange(MotivosSugeridos);
        // Only Registrar gets the primary-action style; Cancelar keeps the default look.
        TemaTouch.AccionPrincipal(btnOk);
    }

    /// <summary>Valida y, si está todo capturado, toma los datos y cierra con OK.</summary>
    private void BtnOk_Click(object? sender, EventArgs e)
    {
        // Zero and negative values are both rejected, because no minimum is set on the spinner.
        if (spnMetros.Value <= 0)
        {
            XtraMessageBox.Show(this, "Los metros de merma deben ser mayores que cero.",
                "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            spnMetros.Focus();
            return;
        }

        // With the Standard edit style, Text holds whatever the operator typed, not only a
        // suggested item.
        var motivo = cboMotivo.Text.Trim();
        if (motivo.Length == 0)
        {
            XtraMessageBox.Show(this,
                "Capture el motivo: una merma sin explicación no se puede distinguir de un faltante.",
                "Falta el motivo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            cboMotivo.Focus();
            return;
        }

        var detalle = memoDetalle.Text.Trim();
        Metros = spnMetros.Value;
        // For example, "Punta dañada" with detail "golpe" becomes "Punta dañada — golpe"; an empty
        // detail leaves only the reason.
        Motivo = detalle.Length > 0 ? $"{motivo} — {detalle}" : motivo;
        // Both properties are set before this line, so the caller reads finished values once
        // ShowDialog returns.
        DialogResult = DialogResult.OK;
        Close();
    }
    /// <summary>Cierra sin registrar nada.</summary>
    private void BtnCancel_Click(object? sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// AcceptButton makes Enter run the same validation as Registrar, and CancelButton makes Escape
    /// run BtnCancel_Click. The detail row takes the leftover height, and the spinner is capped at
    /// 99999 with two-decimal input.
    /// </summary>
    private void InitializeComponent()
    {
        tabla = new TableLayoutPanel();
        lblRollo = new LabelControl();
        lblMetros = new LabelControl();
        spnMetros = new SpinEdit();
        lblMotivo = new LabelControl();
        cboMotivo = new ComboBoxEdit();
        lblDetalle = new LabelControl();
        memoDetalle = new MemoEdit();
        lblNota = new LabelControl();
        flpBotones = new FlowLayoutPanel();
        btnCancel = new SimpleButton();
        btnOk = new SimpleButton();
        tabla.SuspendLayout();
        ((ISupportInitialize)spnMetros.Properties).BeginInit();
        ((ISupportInitialize)cboMotivo.Properties).BeginInit();
        ((ISupportInitialize)memoDetalle.Properties).BeginInit();
        flpBotones.SuspendLayout();
        SuspendLayout();
        //
        // tabla
        //
        tabla.ColumnCount = 2;
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tabla.Controls.Add(lblRollo, 0, 0);
        tabla.Controls.Add(lblMetros, 0, 1);
        tabla.Controls.Add(spnMetros, 1, 1);
        tabla.Controls.Add(lblMotivo, 0, 2);
        tabla.Controls.Add(cboMotivo, 1, 2);
        tabla.Controls.Add(lblDetalle, 0, 3);
        tabla.Controls.Add(memoDetalle, 1, 3);
        tabla.Controls.Add(lblNota, 0, 4);
        tabla.Controls.Add(flpBotones, 0, 5);
        tabla.Dock = DockStyle.Fill;
        tabla.Name = "tabla";
        tabla.Padding = new Padding(12, 10, 12, 8);
        tabla.RowCount = 6;
        tabla.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tabla.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tabla.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
        tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tabla.TabIndex = 0;
        //
        // lblRollo
        //
        tabla.SetColumnSpan(lblRollo, 2);
        lblRollo.Appearance.FontSizeDelta = 1;
        lblRollo.Appearance.FontStyleDelta = FontStyle.Bold;
        lblRollo.Appearance.Options.UseFont = true;
        lblRollo.Appearance.Options.UseTextOptions = true;
        lblRollo.Appearance.TextOptions.VAlignment = VertAlignment.Center;
        lblRollo.AutoSizeMode = LabelAutoSizeMode.None;
        lblRollo.Dock = DockStyle.Fill;
        lblRollo.Name = "lblRollo";
        lblRollo.TabIndex = 0;
        lblRollo.Text = "Rollo";
        //
        // lblMetros
        //
        lblMetros.Anchor = AnchorStyles.Left;
        lblMetros.Name = "lblMetros";
        lblMetros.TabIndex = 1;
        lblMetros.Text = "Metros de merma:";
        //
        // spnMetros
        //
        spnMetros.Anchor = AnchorStyles.Left;
        spnMetros.EditValue = 0m;
        spnMetros.Name = "spnMetros";
        spnMetros.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spnMetros.Properties.IsFloatValue = true;
        spnMetros.Properties.Mask.EditMask = "n2";
        spnMetros.Properties.MaxValue = 99999m;
        spnMetros.Size = new Size(120, 20);
        spnMetros.TabIndex = 2;
        //
        // lblMotivo
        //
        lblMotivo.Anchor = AnchorStyles.Left;
        lblMotivo.Name = "lblMotivo";
        lblMotivo.TabIndex = 3;
        lblMotivo.Text = "Motivo:";
        //
        // cboMotivo
        //
        cboMotivo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        cboMotivo.Name = "cboMotivo";
        cboMotivo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        cboMotivo.Properties.NullValuePrompt = "Elija o escriba el motivo…";
        cboMotivo.Properties.NullValuePromptShowForEmptyValue = true;
        cboMotivo.Properties.TextEditStyle = TextEditStyles.Standard;
        cboMotivo.Size = new Size(310, 20);
        cboMotivo.TabIndex = 4;
        //
        // lblDetalle
        //
        lblDetalle.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        lblDetalle.Margin = new Padding(3, 6, 3, 3);
        lblDetalle.Name = "lblDetalle";
        lblDetalle.TabIndex = 5;
        lblDetalle.Text = "Detalle:";
        //
        // memoDetalle
        //
        memoDetalle.Dock = DockStyle.Fill;
        memoDetalle.Name = "memoDetalle";
        memoDetalle.Size = new Size(310, 70);
        memoDetalle.TabIndex = 6;
        //
        // lblNota
        //
        tabla.SetColumnSpan(lblNota, 2);
        lblNota.Appearance.Options.UseTextOptions = true;
        lblNota.Appearance.TextOptions.VAlignment = VertAlignment.Center;
        lblNota.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
        lblNota.AutoSizeMode = LabelAutoSizeMode.None;
        lblNota.Dock = DockStyle.Fill;
        lblNota.Name = "lblNota";
        lblNota.TabIndex = 7;
        lblNota.Text = "La baja queda asentada en el kardex del rollo con su motivo y quién la autorizó.";
        //
        // flpBotones
        //
        tabla.SetColumnSpan(flpBotones, 2);
        flpBotones.AutoSize = true;
        flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpBotones.Controls.Add(btnCancel);
        flpBotones.Controls.Add(btnOk);
        flpBotones.Dock = DockStyle.Fill;
        flpBotones.FlowDirection = FlowDirection.RightToLeft;
        flpBotones.Name = "flpBotones";
        flpBotones.TabIndex = 8;
        //
        // btnCancel
        //
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new Size(95, 30);
        btnCancel.TabIndex = 1;
        btnCancel.Text = "Cancelar";
        btnCancel.Click += BtnCancel_Click;
        //
        // btnOk
        //
        btnOk.Name = "btnOk";
        btnOk.Size = new Size(95, 30);
        btnOk.TabIndex = 0;
        btnOk.Text = "Registrar";
        btnOk.Click += BtnOk_Click;
        //
        // FrmCapturarMerma
        //
        AcceptButton = btnOk;
        CancelButton = btnCancel;
        ClientSize = new Size(460, 290);
        Controls.Add(tabla);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmCapturarMerma";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Registrar merma";
        tabla.ResumeLayout(false);
        tabla.PerformLayout();
        ((ISupportInitialize)spnMetros.Properties).EndInit();
        ((ISupportInitialize)cboMotivo.Properties).EndInit();
        ((ISupportInitialize)memoDetalle.Properties).EndInit();
        flpBotones.ResumeLayout(false);
        flpBotones.PerformLayout();
        ResumeLayout(false);
    }
}
