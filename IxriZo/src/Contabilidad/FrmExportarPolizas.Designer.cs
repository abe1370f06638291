using System.Drawing;
using System.Windows.Forms;

namespace IxriZo.Contabilidad
{
    public sealed partial class FrmExportarPolizas : global::DevExpress.XtraEditors.XtraForm
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel _tlp;
        private DevExpress.XtraEditors.LabelControl _lblFormato;
        private DevExpress.XtraEditors.ComboBoxEdit _cboFormato;
        private DevExpress.XtraEditors.LabelControl _lblCarpeta;
        private DevExpress.XtraEditors.ButtonEdit _txtCarpeta;
        private DevExpress.XtraEditors.LabelControl _lblNumero;
        private DevExpress.XtraEditors.SpinEdit _numPoliza;
        private DevExpress.XtraEditors.CheckEdit _chkSinFormato;
        private DevExpress.XtraEditors.LabelControl _lblMarca;
        private DevExpress.XtraEditors.ComboBoxEdit _cboMarca;
        private DevExpress.XtraEditors.LabelControl _lblNota;
        private System.Windows.Forms.FlowLayoutPanel _flpBotones;
        private DevExpress.XtraEditors.SimpleButton _btnCancelar;
        private DevExpress.XtraEditors.SimpleButton _btnGenerar;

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
            _tlp = new TableLayoutPanel();
            _lblFormato = new DevExpress.XtraEditors.LabelControl();
            _cboFormato = new DevExpress.XtraEditors.ComboBoxEdit();
            _lblCarpeta = new DevExpress.XtraEditors.LabelControl();
            _txtCarpeta = new DevExpress.XtraEditors.ButtonEdit();
            _lblNumero = new DevExpress.XtraEditors.LabelControl();
            _numPoliza = new DevExpress.XtraEditors.SpinEdit();
            _chkSinFormato = new DevExpress.XtraEditors.CheckEdit();
            _lblMarca = new DevExpress.XtraEditors.LabelControl();
            _cboMarca = new DevExpress.XtraEditors.ComboBoxEdit();
            _lblNota = new DevExpress.XtraEditors.LabelControl();
            _flpBotones = new FlowLayoutPanel();
            _btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            _btnGenerar = new DevExpress.XtraEditors.SimpleButton();
            _tlp.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_cboFormato.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtCarpeta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_numPoliza.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkSinFormato.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cboMarca.Properties).BeginInit();
            _flpBotones.SuspendLayout();
            SuspendLayout();
            // 
            // _tlp
            // 
            _tlp.ColumnCount = 2;
            _tlp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _tlp.Controls.Add(_lblFormato, 0, 0);
            _tlp.Controls.Add(_cboFormato, 1, 0);
            _tlp.Controls.Add(_lblCarpeta, 0, 1);
            _tlp.Controls.Add(_txtCarpeta, 1, 1);
            _tlp.Controls.Add(_lblNumero, 0, 2);
            _tlp.Controls.Add(_numPoliza, 1, 2);
            _tlp.Controls.Add(_chkSinFormato, 1, 3);
            _tlp.Controls.Add(_lblMarca, 0, 4);
            _tlp.Controls.Add(_cboMarca, 1, 4);
            _tlp.Controls.Add(_lblNota, 0, 5);
            _tlp.Dock = DockStyle.Fill;
            _tlp.Name = "_tlp";
            _tlp.Padding = new Padding(12, 12, 12, 0);
            _tlp.RowCount = 6;
            _tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _tlp.SetColumnSpan(_lblNota, 2);
            _tlp.TabIndex = 0;
            // 
            // _lblFormato
            // 
            _lblFormato.Anchor = AnchorStyles.Left;
            _lblFormato.Margin = new Padding(0, 3, 8, 3);
            _lblFormato.Name = "_lblFormato";
            _lblFormato.TabIndex = 0;
            _lblFormato.Text = "Sistema contable:";
            // 
            // _cboFormato
            // 
            _cboFormato.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _cboFormato.EditValue = "Aspel COI  (archivo .csv)";
            _cboFormato.Margin = new Padding(0, 3, 0, 3);
            _cboFormato.Name = "_cboFormato";
            _cboFormato.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cboFormato.Properties.Items.AddRange(new object[] { "Aspel COI  (archivo .csv)", "CONTPAQi Contabilidad  (archivo .txt)" });
            _cboFormato.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cboFormato.Size = new Size(380, 20);
            _cboFormato.TabIndex = 1;
            _cboFormato.SelectedIndexChanged += CboFormato_SelectedIndexChanged;
            // 
            // _lblCarpeta
            // 
            _lblCarpeta.Anchor = AnchorStyles.Left;
            _lblCarpeta.Margin = new Padding(0, 3, 8, 3);
            _lblCarpeta.Name = "_lblCarpeta";
            _lblCarpeta.TabIndex = 2;
            _lblCarpeta.Text = "Guardar en:";
            // 
            // _txtCarpeta
            // 
            _txtCarpeta.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _txtCarpeta.Margin = new Padding(0, 3, 0, 3);
            _txtCarpeta.Name = "_txtCarpeta";
            _txtCarpeta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Ellipsis) });
            _txtCarpeta.Size = new Size(380, 20);
            _txtCarpeta.TabIndex = 3;
            _txtCarpeta.ButtonClick += TxtCarpeta_ButtonClick;
            // 
            // _lblNumero
            // 
            _lblNumero.Anchor = AnchorStyles.Left;
            _lblNumero.Margin = new Padding(0, 3, 8, 3);
            _lblNumero.Name = "_lblNumero";
            _lblNumero.TabIndex = 4;
            _lblNumero.Text = "Número de póliza:";
            // 
            // _numPoliza
            // 
            _numPoliza.Anchor = AnchorStyles.Left;
            _numPoliza.EditValue = 1m;
            _numPoliza.Margin = new Padding(0, 3, 0, 3);
            _numPoliza.Name = "_numPoliza";
            _numPoliza.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _numPoliza.Properties.IsFloatValue = false;
            _numPoliza.Properties.MaxValue = 999999999m;
            _numPoliza.Properties.MinValue = 1m;
            _numPoliza.Size = new Size(90, 20);
            _numPoliza.TabIndex = 5;
            _numPoliza.ToolTip = "El consecutivo lo lleva el sistema contable. Pregúntelo a su contador: si no corresponde, la importación lo rechaza o lo encima con otra póliza.";
            // 
            // _chkSinFormato
            // 
            _chkSinFormato.EditValue = true;
            _chkSinFormato.Name = "_chkSinFormato";
            _chkSinFormato.Properties.AutoWidth = true;
            _chkSinFormato.Properties.Caption = "Quitar guiones y puntos del código de cuenta";
            _chkSinFormato.Size = new Size(260, 20);
            _chkSinFormato.Margin = new Padding(0, 3, 0, 3);
            _chkSinFormato.TabIndex = 6;
            // 
            // _lblMarca
            // 
            _lblMarca.Anchor = AnchorStyles.Left;
            _lblMarca.Margin = new Padding(0, 3, 8, 3);
            _lblMarca.Name = "_lblMarca";
            _lblMarca.TabIndex = 7;
            _lblMarca.Text = "Marca de ABONO:";
            // 
            // _cboMarca
            // 
            _cboMarca.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _cboMarca.EditValue = "1 = abono, 0 = cargo   (lo habitual)";
            _cboMarca.Enabled = false;
            _cboMarca.Margin = new Padding(0, 3, 0, 3);
            _cboMarca.Name = "_cboMarca";
            _cboMarca.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cboMarca.Properties.Items.AddRange(new object[] { "1 = abono, 0 = cargo   (lo habitual)", "0 = abono, 1 = cargo   (invertido)" });
            _cboMarca.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cboMarca.Size = new Size(380, 20);
            _cboMarca.TabIndex = 8;
            // 
            // _lblNota
            // 
            _lblNota.Appearance.Options.UseTextOptions = true;
            _lblNota.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
            _lblNota.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblNota.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblNota.Dock = DockStyle.Fill;
            _lblNota.Margin = new Padding(0, 6, 0, 0);
            _lblNota.Name = "_lblNota";
            _lblNota.TabIndex = 9;
            _lblNota.Text = "COI importa el archivo desde su asistente de pólizas. Las cuentas tienen que existir ya en su catálogo: las que no existan, la importación las rechaza.";
            // 
            // _flpBotones
            // 
            _flpBotones.AutoSize = true;
            _flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _flpBotones.Controls.Add(_btnCancelar);
            _flpBotones.Controls.Add(_btnGenerar);
            _flpBotones.Dock = DockStyle.Bottom;
            _flpBotones.FlowDirection = FlowDirection.RightToLeft;
            _flpBotones.Name = "_flpBotones";
            _flpBotones.Padding = new Padding(12, 6, 12, 10);
            _flpBotones.TabIndex = 1;
            // 
            // _btnCancelar
            // 
            _btnCancelar.DialogResult = DialogResult.Cancel;
            _btnCancelar.Margin = new Padding(6, 0, 0, 0);
            _btnCancelar.Name = "_btnCancelar";
            _btnCancelar.Size = new Size(88, 26);
            _btnCancelar.TabIndex = 1;
            _btnCancelar.Text = "Cancelar";
            // 
            // _btnGenerar
            // 
            _btnGenerar.DialogResult = DialogResult.OK;
            _btnGenerar.Margin = new Padding(6, 0, 0, 0);
            _btnGenerar.Name = "_btnGenerar";
            _btnGenerar.Size = new Size(88, 26);
            _btnGenerar.TabIndex = 0;
            _btnGenerar.Text = "Generar";
            // 
            // FrmExportarPolizas
            // 
            AcceptButton = _btnGenerar;
            CancelButton = _btnCancelar;
            ClientSize = new Size(560, 268);
            Controls.Add(_tlp);
            Controls.Add(_flpBotones);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmExportarPolizas";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Exportar pólizas";
            Load += FrmExportarPolizas_Load;
            _tlp.ResumeLayout(false);
            _tlp.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_cboFormato.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtCarpeta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_numPoliza.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkSinFormato.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cboMarca.Properties).EndInit();
            _flpBotones.ResumeLayout(false);
            _flpBotones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
