/*
 * Modal dialog that gathers one fiscal reconciliation entry and passes it to
 * CalculoAnualIsrService.AgregarPartida. The caller supplies IdRazonSocial and Ejercicio through
 * init, and both are passed to the service unchanged. The constructor builds the controls and then
 * fills the effect combo. Accepting checks the input, signs the amount from the combo index and
 * sends it with the income flag and the reason. Only a call that does not throw closes the dialog
 * with OK; any failure leaves it open so the user can correct it.
 */
namespace IxriZo.Contabilidad;

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

/// <summary>
/// Captura de una partida de la conciliación fiscal: lo que el libro no refleja y la ley sí —
/// gasto no deducible (aumenta), deducción que el libro no tiene (disminuye), ingreso fiscal sin
/// registro contable (suma, y entra al coeficiente solo si es acumulable). El signo se deriva del
/// efecto elegido, nunca se pide. La alta la hace CalculoAnualIsrService.
/// SelectedIndex de cmbEfecto: 0 suma (aumenta), 1 resta (disminuye).
/// </summary>
public class FrmPartidaConciliacion : XtraForm
{
    /// <summary>Razón social de la declaración cuya conciliación se edita; no se expone en el diseñador.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int IdRazonSocial { get; init; }

    /// <summary>Ejercicio que, junto con IdRazonSocial, identifica la conciliación; no se expone en el diseñador.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Ejercicio { get; init; }

    public FrmPartidaConciliacion()
    {
        InitializeComponent();
        TablaAcomodo.AjustarRenglonesAlEditor(this);
        // Runs after InitializeComponent because cmbEfecto has to exist before items can be added
        // to it.
        ConfigurarUi();
    }

    /// <summary>Los dos efectos sobre la utilidad fiscal, en el orden (índice 0, índice 1) que btnAceptar_Click mapea a +importe y -importe.</summary>
    private void ConfigurarUi()
    {
        cmbEfecto.Properties.Items.Add("La aumenta (un gasto que no es deducible, un ingreso fiscal que el libro no tiene)");
        cmbEfecto.Properties.Items.Add("La disminuye (una deducción que el libro no tiene, un ingreso contable que no es acumulable)");
        // With index 0 preselected, an untouched combo sends a positive amount.
        cmbEfecto.SelectedIndex = 0;
    }

    /// <summary>Valida concepto, importe y motivo, y manda la alta al servicio con el importe firmado según el efecto elegido.</summary>
    private void btnAceptar_Click(object? sender, EventArgs e)
    {
        // A null EditValue becomes zero, and the check below rejects zero.
        var importe = Convert.ToDecimal(spnImporte.EditValue ?? 0m);
        // Negative and zero amounts are rejected here, and so are a concept or reason that is
        // empty or only whitespace.
        if (string.IsNullOrWhiteSpace(txtConcepto.Text) || importe <= 0m || string.IsNullOrWhiteSpace(memoMotivo.Text))
        {
            XtraMessageBox.Show(this, "Capture el concepto, un importe mayor que cero y el motivo.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            // For example, 1,500.00 with the second effect is sent as -1,500.00, and with the
            // first effect as +1,500.00.
            CalculoAnualIsrService.AgregarPartida(
                IdRazonSocial, Ejercicio, txtConcepto.Text,
                cmbEfecto.SelectedIndex == 1 ? -importe : importe, chkIngreso.Checked, memoMotivo.Text);
        }
        catch (InvalidOperationException ex)
        {
            // Shows the exception's own message as a warning instead of going through the general
            // error handler below.
            XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmPartidaConciliacion.Aceptar", "No se pudo guardar la partida.", ex, null);
            return;
        }
        // Reached only when AgregarPartida returned without an exception, so OK tells the caller
        // the entry was added.
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Designer generated code

    private void InitializeComponent()
    {
        this.tlpPrincipal = new TableLayoutPanel();
        this.lblAyuda = new LabelControl();
        this.lblConcepto = new LabelControl();
        this.txtConcepto = new TextEdit();
        this.lblEfecto = new LabelControl();
        this.cmbEfecto = new ComboBoxEdit();
        this.lblImporte = new LabelControl();
        this.spnImporte = new SpinEdit();
        this.chkIngreso = new CheckEdit();
        this.lblMotivo = new LabelControl();
        this.memoMotivo = new MemoEdit();
        this.flpBotones = new FlowLayoutPanel();
        this.btnCancelar = new SimpleButton();
        this.btnAceptar = new SimpleButton();
        this.tlpPrincipal.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.txtConcepto.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.cmbEfecto.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.spnImporte.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.chkIngreso.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.memoMotivo.Properties)).BeginInit();
        this.flpBotones.SuspendLayout();
        this.SuspendLayout();
        //
        // tlpPrincipal
        //
        this.tlpPrincipal.ColumnCount = 2;
        this.tlpPrincipal.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        this.tlpPrincipal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        this.tlpPrincipal.Controls.Add(this.lblAyuda, 0, 0);
        this.tlpPrincipal.Controls.Add(this.lblConcepto, 0, 1);
        this.tlpPrincipal.Controls.Add(this.txtConcepto, 1, 1);
        this.tlpPrincipal.Controls.Add(this.lblEfecto, 0, 2);
        this.tlpPrincipal.Controls.Add(this.cmbEfecto, 1, 2);
        this.tlpPrincipal.Controls.Add(this.lblImporte, 0, 3);
        this.tlpPrincipal.Controls.Add(this.spnImporte, 1, 3);
        this.tlpPrincipal.Controls.Add(this.chkIngreso, 1, 4);
        this.tlpPrincipal.Controls.Add(this.lblMotivo, 0, 5);
        this.tlpPrincipal.Controls.Add(this.memoMotivo, 1, 5);
        this.tlpPrincipal.Controls.Add(this.flpBotones, 0, 6);
        this.tlpPrincipal.Dock = DockStyle.Fill;
        this.tlpPrincipal.Name = "tlpPrincipal";
        this.tlpPrincipal.Padding = new Padding(10);
        this.tlpPrincipal.RowCount = 7;
        this.tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        this.tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpPrincipal.SetColumnSpan(this.lblAyuda, 2);
        this.tlpPrincipal.SetColumnSpan(this.flpBotones, 2);
        this.tlpPrincipal.Size = new Size(560, 340);
        this.tlpPrincipal.TabIndex = 0;
        //
        // lblAyuda
        //
        this.lblAyuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
        this.lblAyuda.Dock = DockStyle.Fill;
        this.lblAyuda.Margin = new Padding(3, 3, 3, 9);
        this.lblAyuda.Name = "lblAyuda";
        this.lblAyuda.Size = new Size(534, 26);
        this.lblAyuda.TabIndex = 0;
        this.lblAyuda.Text = "Lo que el libro no sabe y la ley sí: un gasto que no es deducible, una deducción que el libro no tiene, un ingreso fiscal sin registro contable. Queda en la bitácora con su motivo y se da de baja, no se borra.";
        //
        // lblConcepto
        //
        this.lblConcepto.Anchor = AnchorStyles.Left;
        this.lblConcepto.Name = "lblConcepto";
        this.lblConcepto.Size = new Size(55, 13);
        this.lblConcepto.TabIndex = 1;
        this.lblConcepto.Text = "Concepto:";
        //
        // txtConcepto
        //
        this.txtConcepto.Dock = DockStyle.Fill;
        this.txtConcepto.Name = "txtConcepto";
        this.txtConcepto.Properties.MaxLength = 200;
        this.txtConcepto.Size = new Size(420, 20);
        this.txtConcepto.TabIndex = 2;
        //
        // lblEfecto
        //
        this.lblEfecto.Anchor = AnchorStyles.Left;
        this.lblEfecto.Name = "lblEfecto";
        this.lblEfecto.Size = new Size(110, 13);
        this.lblEfecto.TabIndex = 3;
        this.lblEfecto.Text = "Sobre la utilidad fiscal:";
        //
        // cmbEfecto
        //
        this.cmbEfecto.Dock = DockStyle.Fill;
        this.cmbEfecto.Name = "cmbEfecto";
        this.cmbEfecto.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.cmbEfecto.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        this.cmbEfecto.Size = new Size(420, 20);
        this.cmbEfecto.TabIndex = 4;
        //
        // lblImporte
        //
        this.lblImporte.Anchor = AnchorStyles.Left;
        this.lblImporte.Name = "lblImporte";
        this.lblImporte.Size = new Size(55, 13);
        this.lblImporte.TabIndex = 5;
        this.lblImporte.Text = "Importe: $";
        //
        // spnImporte
        //
        this.spnImporte.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
        this.spnImporte.Name = "spnImporte";
        this.spnImporte.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.spnImporte.Properties.IsFloatValue = true;
        this.spnImporte.Properties.Mask.EditMask = "n2";
        this.spnImporte.Properties.MaxValue = new decimal(new int[] { 999999999, 0, 0, 0 });
        this.spnImporte.Size = new Size(160, 20);
        this.spnImporte.TabIndex = 6;
        //
        // chkIngreso
        //
        this.chkIngreso.Name = "chkIngreso";
        this.chkIngreso.Properties.Caption = "Es un ingreso acumulable (cuenta para el coeficiente de utilidad)";
        this.chkIngreso.Size = new Size(420, 20);
        this.chkIngreso.TabIndex = 7;
        //
        // lblMotivo
        //
        this.lblMotivo.Name = "lblMotivo";
        this.lblMotivo.Size = new Size(38, 13);
        this.lblMotivo.TabIndex = 8;
        this.lblMotivo.Text = "Motivo:";
        //
        // memoMotivo
        //
        this.memoMotivo.Dock = DockStyle.Fill;
        this.memoMotivo.MinimumSize = new Size(0, 60);
        this.memoMotivo.Name = "memoMotivo";
        this.memoMotivo.Properties.MaxLength = 300;
        this.memoMotivo.Size = new Size(420, 80);
        this.memoMotivo.TabIndex = 9;
        //
        // flpBotones
        //
        this.flpBotones.AutoSize = true;
        this.flpBotones.Controls.Add(this.btnCancelar);
        this.flpBotones.Controls.Add(this.btnAceptar);
        this.flpBotones.Dock = DockStyle.Fill;
        this.flpBotones.FlowDirection = FlowDirection.RightToLeft;
        this.flpBotones.Name = "flpBotones";
        this.flpBotones.Size = new Size(534, 36);
        this.flpBotones.TabIndex = 10;
        //
        // btnCancelar
        //
        this.btnCancelar.DialogResult = DialogResult.Cancel;
        this.btnCancelar.Name = "btnCancelar";
        this.btnCancelar.Size = new Size(110, 30);
        this.btnCancelar.TabIndex = 1;
        this.btnCancelar.Text = "Cancelar";
        //
        // btnAceptar
        //
        this.btnAceptar.Name = "btnAceptar";
        this.btnAceptar.Size = new Size(130, 30);
        this.btnAceptar.TabIndex = 0;
        this.btnAceptar.Text = "Agregar partida";
        this.btnAceptar.Click += new System.EventHandler(this.btnAceptar_Click);
        //
        // FrmPartidaConciliacion
        //
        this.AcceptButton = this.btnAceptar;
        this.CancelButton = this.btnCancelar;
        this.ClientSize = new Size(560, 340);
        this.Controls.Add(this.tlpPrincipal);
        this.FormBorderStyle = FormBorderStyle.Sizable;
        this.MinimizeBox = false;
        this.MaximizeBox = false;
        this.MinimumSize = new Size(480, 320);
        this.Name = "FrmPartidaConciliacion";
        this.StartPosition = FormStartPosition.CenterParent;
        this.Text = "Partida de la conciliación fiscal";
        this.tlpPrincipal.ResumeLayout(false);
        this.tlpPrincipal.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.txtConcepto.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.cmbEfecto.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.spnImporte.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.chkIngreso.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.memoMotivo.Properties)).EndInit();
        this.flpBotones.ResumeLayout(false);
        this.ResumeLayout(false);
    }

    #endregion

    /// <summary>
    /// InitializeComponent never assigns this field, so the check in Dispose skips it while it
    /// stays null.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
    private TableLayoutPanel tlpPrincipal;
    private LabelControl lblAyuda;
    private LabelControl lblConcepto;
    private TextEdit txtConcepto;
    private LabelControl lblEfecto;
    private ComboBoxEdit cmbEfecto;
    private LabelControl lblImporte;
    /// <summary>
    /// Accepts decimal values shown with two decimals, with an upper limit of 999,999,999 set in
    /// InitializeComponent.
    /// </summary>
    private SpinEdit spnImporte;
    /// <summary>
    /// The check box does not depend on cmbEfecto and is passed to the service only as the income
    /// flag.
    /// </summary>
    private CheckEdit chkIngreso;
    private LabelControl lblMotivo;
    private MemoEdit memoMotivo;
    private FlowLayoutPanel flpBotones;
    private SimpleButton btnCancelar;
    private SimpleButton btnAceptar;
}
