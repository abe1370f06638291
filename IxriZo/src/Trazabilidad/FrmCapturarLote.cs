/*
 * A modal dialog that captures a lot number, an expiry date, a quantity, a warehouse and notes.
 * The constructor decides which of the lot and expiry fields are shown. Callers may then cap the
 * quantity and suggest a lot number before showing the dialog. Clicking Aceptar validates the
 * fields in order and stops at the first failure, focusing that control. Only when every check
 * passes does it fill the read-only properties and close with OK; Cancelar closes without setting
 * them.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;

namespace IxriZo.Trazabilidad;

public class FrmCapturarLote : XtraForm
{
    private readonly bool _manejaLote;
    private readonly bool _manejaCaducidad;
    /// <summary>
    /// Always enables lot capture; expiry is captured only if requested.
    /// </summary>
    public FrmCapturarLote(bool requiereCaducidad = false, string almacenDefault = null)
        : this(true, requiereCaducidad, almacenDefault)
    {
    }

    public string NumeroLote { get; private set; } = "";
    public DateTime? FechaCaducidad { get; private set; }
    public decimal Cantidad { get; private set; }
    public string Almacen { get; private set; } = "";
    public string Observaciones { get; private set; } = "";

    public FrmCapturarLote(bool manejaLote, bool manejaCaducidad, string almacenDefault)
    {
        _manejaLote = manejaLote;
        _manejaCaducidad = manejaCaducidad;
        // At least one of lot or expiry must be captured, so if both are false, lot is forced on.
        // This keeps the title and visibility logic from ever seeing both off.
        if (!_manejaLote && !_manejaCaducidad)
        {
            _manejaLote = true;
        }

        InitializeComponent();
        ConfigurarUi(almacenDefault);
    }

    private void ConfigurarUi(string almacenDefault)
    {
        Text = _manejaLote && _manejaCaducidad
            ? "Capturar lote y caducidad"
            : _manejaLote
                ? "Capturar lote"
                : "Capturar caducidad";

        lblLote.Visible = txtLote.Visible = _manejaLote;
        lblCaducidad.Visible = dteCaducidad.Visible = _manejaCaducidad;

        // The expiry defaults to today's date from HorarioSistema plus twelve months, with the
        // time part removed.
        if (_manejaCaducidad)
            dteCaducidad.EditValue = HorarioSistema.Ahora().Date.AddMonths(12);

        // A null warehouse becomes "GENERAL", but an empty string is kept as is and then fails
        // validation on accept.
        txtAlmacen.Text = almacenDefault ?? "GENERAL";
    }

    /// <summary>
    /// Zero or negative values are ignored, which leaves the designer maximum of 9999999. Otherwise
    /// the maximum and the current value are set to the same number: passing 25 shows 25 and caps
    /// the spinner at 25.
    /// </summary>
    public void EstablecerCantidadMaxima(decimal cantidad)
    {
        if (cantidad <= 0m)
            return;

        spnCantidad.Properties.MaxValue = cantidad;
        spnCantidad.Value = cantidad;
    }

    /// <summary>
    /// The suggestion is applied only when the lot field is shown and still empty, so typed text or
    /// an earlier suggestion wins. Each applied call adds another Shown handler that focuses and
    /// selects the text.
    /// </summary>
    public void SugerirNumeroLote(string numero)
    {
        if (!_manejaLote || string.IsNullOrWhiteSpace(numero))
            return;

        if (!string.IsNullOrWhiteSpace(txtLote.Text))
            return;

        txtLote.Text = numero.Trim();
        Shown += (_, _) =>
        {
            txtLote.Focus();
            txtLote.SelectAll();
        };
    }

    private void BtnAceptar_Click(object s, EventArgs e)
    {
        if (_manejaLote && string.IsNullOrWhiteSpace(txtLote.Text))
        {
            XtraMessageBox.Show("Ingrese el número de lote.", "Requerido",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtLote.Focus();
            return;
        }

        DateTime? fechaCaducidad = null;
        if (_manejaCaducidad)
        {
            // A DateTime of MinValue is treated as no date entered.
            if (dteCaducidad.DateTime == DateTime.MinValue)
            {
                XtraMessageBox.Show("Ingrese la fecha de caducidad.", "Requerido",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                dteCaducidad.Focus();
                return;
            }

            // If the external check rejects the date, the dialog stays open with focus on the date
            // editor.
            if (!CaducidadCapturadaUi.Aceptar(this, dteCaducidad.DateTime))
            {
                dteCaducidad.Focus();
                return;
            }

            fechaCaducidad = dteCaducidad.DateTime.Date;
        }

        if (string.IsNullOrWhiteSpace(txtAlmacen.Text))
        {
            XtraMessageBox.Show("Ingrese el almacén.", "Requerido",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtAlmacen.Focus();
            return;
        }

        if (spnCantidad.Value <= 0m)
        {
            XtraMessageBox.Show("La cantidad debe ser mayor a cero.", "Requerido",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            spnCantidad.Focus();
            return;
        }

        // A lot text such as " ab12 " becomes "AB12". Without lot capture, the number is built as
        // "CAD-" followed by the expiry date in yyyyMMdd format.
        NumeroLote = _manejaLote
            ? txtLote.Text.Trim().ToUpper()
            : "CAD-" + (fechaCaducidad?.ToString("yyyyMMdd") ?? HorarioSistema.Ahora().Date.ToString("yyyyMMdd"));
        FechaCaducidad = fechaCaducidad;
        Cantidad = spnCantidad.Value;
        Almacen = txtAlmacen.Text.Trim();
        Observaciones = memoObs.Text.Trim();
        DialogResult = DialogResult.OK;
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
    /// Lays out seven rows, and the notes row takes the extra height. The buttons flow right to
    /// left, so Aceptar sits left of Cancelar. Enter triggers Aceptar and Esc triggers Cancelar.
    /// </summary>
    private void InitializeComponent()
    {
        tlpCuerpo = new System.Windows.Forms.TableLayoutPanel();
        lblLote = new DevExpress.XtraEditors.LabelControl();
        txtLote = new DevExpress.XtraEditors.TextEdit();
        lblCaducidad = new DevExpress.XtraEditors.LabelControl();
        dteCaducidad = new DevExpress.XtraEditors.DateEdit();
        lblCantidad = new DevExpress.XtraEditors.LabelControl();
        spnCantidad = new DevExpress.XtraEditors.SpinEdit();
        lblAlmacen = new DevExpress.XtraEditors.LabelControl();
        txtAlmacen = new DevExpress.XtraEditors.TextEdit();
        lblObs = new DevExpress.XtraEditors.LabelControl();
        memoObs = new DevExpress.XtraEditors.MemoEdit();
        pnlBotones = new System.Windows.Forms.FlowLayoutPanel();
        btnCancelar = new DevExpress.XtraEditors.SimpleButton();
        btnAceptar = new DevExpress.XtraEditors.SimpleButton();
        ((System.ComponentModel.ISupportInitialize)txtLote.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dteCaducidad.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dteCaducidad.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)spnCantidad.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)txtAlmacen.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)memoObs.Properties).BeginInit();
        tlpCuerpo.SuspendLayout();
        pnlBotones.SuspendLayout();
        SuspendLayout();
        //
        // tlpCuerpo
        //
        tlpCuerpo.ColumnCount = 2;
        tlpCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpCuerpo.Controls.Add(lblLote, 0, 0);
        tlpCuerpo.Controls.Add(txtLote, 1, 0);
        tlpCuerpo.Controls.Add(lblCaducidad, 0, 1);
        tlpCuerpo.Controls.Add(dteCaducidad, 1, 1);
        tlpCuerpo.Controls.Add(lblCantidad, 0, 2);
        tlpCuerpo.Controls.Add(spnCantidad, 1, 2);
        tlpCuerpo.Controls.Add(lblAlmacen, 0, 3);
        tlpCuerpo.Controls.Add(txtAlmacen, 1, 3);
        tlpCuerpo.Controls.Add(lblObs, 0, 4);
        tlpCuerpo.SetColumnSpan(lblObs, 2);
        tlpCuerpo.Controls.Add(memoObs, 0, 5);
        tlpCuerpo.SetColumnSpan(memoObs, 2);
        tlpCuerpo.Controls.Add(pnlBotones, 0, 6);
        tlpCuerpo.SetColumnSpan(pnlBotones, 2);
        tlpCuerpo.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpCuerpo.Location = new System.Drawing.Point(0, 0);
        tlpCuerpo.Name = "tlpCuerpo";
        tlpCuerpo.Padding = new System.Windows.Forms.Padding(12, 10, 12, 6);
        tlpCuerpo.RowCount = 7;
        tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44F));
        tlpCuerpo.Size = new System.Drawing.Size(404, 262);
        tlpCuerpo.TabIndex = 0;
        //
        // lblLote
        //
        lblLote.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblLote.Location = new System.Drawing.Point(15, 16);
        lblLote.Margin = new System.Windows.Forms.Padding(3, 6, 10, 6);
        lblLote.Name = "lblLote";
        lblLote.Text = "Número de Lote *:";
        //
        // txtLote
        //
        txtLote.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        txtLote.Location = new System.Drawing.Point(140, 13);
        txtLote.Name = "txtLote";
        txtLote.Size = new System.Drawing.Size(249, 22);
        txtLote.TabIndex = 0;
        //
        // lblCaducidad
        //
        lblCaducidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblCaducidad.Location = new System.Drawing.Point(15, 48);
        lblCaducidad.Margin = new System.Windows.Forms.Padding(3, 6, 10, 6);
        lblCaducidad.Name = "lblCaducidad";
        lblCaducidad.Text = "Fecha de Caducidad *:";
        //
        // dteCaducidad
        //
        dteCaducidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
        dteCaducidad.EditValue = null;
        dteCaducidad.Location = new System.Drawing.Point(140, 45);
        dteCaducidad.Name = "dteCaducidad";
        dteCaducidad.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        dteCaducidad.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        dteCaducidad.Size = new System.Drawing.Size(140, 22);
        dteCaducidad.TabIndex = 1;
        //
        // lblCantidad
        //
        lblCantidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblCantidad.Location = new System.Drawing.Point(15, 80);
        lblCantidad.Margin = new System.Windows.Forms.Padding(3, 6, 10, 6);
        lblCantidad.Name = "lblCantidad";
        lblCantidad.Text = "Cantidad *:";
        //
        // spnCantidad
        //
        spnCantidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
        spnCantidad.EditValue = new decimal(new int[] {1, 0, 0, 0});
        spnCantidad.Location = new System.Drawing.Point(140, 77);
        spnCantidad.Name = "spnCantidad";
        spnCantidad.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        spnCantidad.Properties.IsFloatValue = true;
        spnCantidad.Properties.MaxValue = new decimal(new int[] {9999999, 0, 0, 0});
        spnCantidad.Properties.MinValue = new decimal(new int[] {1, 0, 0, 262144});
        spnCantidad.Size = new System.Drawing.Size(120, 22);
        spnCantidad.TabIndex = 2;
        //
        // lblAlmacen
        //
        lblAlmacen.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblAlmacen.Location = new System.Drawing.Point(15, 112);
        lblAlmacen.Margin = new System.Windows.Forms.Padding(3, 6, 10, 6);
        lblAlmacen.Name = "lblAlmacen";
        lblAlmacen.Text = "Almacén *:";
        //
        // txtAlmacen
        //
        txtAlmacen.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        txtAlmacen.Location = new System.Drawing.Point(140, 109);
        txtAlmacen.Name = "txtAlmacen";
        txtAlmacen.Size = new System.Drawing.Size(249, 22);
        txtAlmacen.TabIndex = 3;
        //
        // lblObs
        //
        lblObs.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblObs.Location = new System.Drawing.Point(15, 141);
        lblObs.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
        lblObs.Name = "lblObs";
        lblObs.Text = "Observaciones:";
        //
        // memoObs
        //
        memoObs.Dock = System.Windows.Forms.DockStyle.Fill;
        memoObs.Location = new System.Drawing.Point(15, 160);
        memoObs.Name = "memoObs";
        memoObs.Size = new System.Drawing.Size(374, 52);
        memoObs.TabIndex = 4;
        //
        // pnlBotones
        //
        pnlBotones.Controls.Add(btnCancelar);
        pnlBotones.Controls.Add(btnAceptar);
        pnlBotones.Dock = System.Windows.Forms.DockStyle.Fill;
        pnlBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        pnlBotones.Location = new System.Drawing.Point(12, 218);
        pnlBotones.Margin = new System.Windows.Forms.Padding(0, 6, 0, 0);
        pnlBotones.Name = "pnlBotones";
        pnlBotones.Size = new System.Drawing.Size(380, 38);
        pnlBotones.TabIndex = 5;
        pnlBotones.WrapContents = false;
        //
        // btnCancelar
        //
        btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        btnCancelar.Location = new System.Drawing.Point(287, 3);
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new System.Drawing.Size(90, 28);
        btnCancelar.TabIndex = 6;
        btnCancelar.Text = "Cancelar";
        //
        // btnAceptar
        //
        btnAceptar.Location = new System.Drawing.Point(191, 3);
        btnAceptar.Name = "btnAceptar";
        btnAceptar.Size = new System.Drawing.Size(90, 28);
        btnAceptar.TabIndex = 5;
        btnAceptar.Text = "Aceptar";
        btnAceptar.Click += BtnAceptar_Click;
        //
        // FrmCapturarLote
        //
        AcceptButton = btnAceptar;
        CancelButton = btnCancelar;
        ClientSize = new System.Drawing.Size(404, 262);
        Controls.Add(tlpCuerpo);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmCapturarLote";
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Capturar lote y caducidad";
        ((System.ComponentModel.ISupportInitialize)txtLote.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dteCaducidad.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dteCaducidad.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)spnCantidad.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)txtAlmacen.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)memoObs.Properties).EndInit();
        tlpCuerpo.ResumeLayout(false);
        tlpCuerpo.PerformLayout();
        pnlBotones.ResumeLayout(false);
        ResumeLayout(false);
    }

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.TableLayoutPanel tlpCuerpo;
    private DevExpress.XtraEditors.LabelControl lblLote;
    private DevExpress.XtraEditors.TextEdit txtLote;
    private DevExpress.XtraEditors.LabelControl lblCaducidad;
    private DevExpress.XtraEditors.DateEdit dteCaducidad;
    private DevExpress.XtraEditors.LabelControl lblCantidad;
    private DevExpress.XtraEditors.SpinEdit spnCantidad;
    private DevExpress.XtraEditors.LabelControl lblAlmacen;
    private DevExpress.XtraEditors.TextEdit txtAlmacen;
    private DevExpress.XtraEditors.LabelControl lblObs;
    private DevExpress.XtraEditors.MemoEdit memoObs;
    private System.Windows.Forms.FlowLayoutPanel pnlBotones;
    private DevExpress.XtraEditors.SimpleButton btnCancelar;
    private DevExpress.XtraEditors.SimpleButton btnAceptar;
}
