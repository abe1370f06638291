using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Restaurante
{
    partial class FrmEditarPuntoImpresion
    {
        private IContainer components;
        private TableLayoutPanel tlpCampos;
        private LabelControl lblNombre;
        private TextEdit _txtNombre;
        private LabelControl lblImpresora;
        private ComboBoxEdit _cmbImpresora;
        private LabelControl lblAncho;
        private SpinEdit _spnAncho;
        private LabelControl lblCopias;
        private SpinEdit _spnCopias;
        private LabelControl lblRenglones;
        private SpinEdit _spnRenglones;
        private LabelControl lblAvisoRenglones;
        private CheckEdit _chkEnviar;
        private CheckEdit _chkActivo;
        private FlowLayoutPanel flpPie;
        private SimpleButton btnCancelar;
        private SimpleButton btnGuardar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            tlpCampos = new TableLayoutPanel();
            lblNombre = new LabelControl();
            _txtNombre = new TextEdit();
            lblImpresora = new LabelControl();
            _cmbImpresora = new ComboBoxEdit();
            lblAncho = new LabelControl();
            _spnAncho = new SpinEdit();
            lblCopias = new LabelControl();
            _spnCopias = new SpinEdit();
            lblRenglones = new LabelControl();
            _spnRenglones = new SpinEdit();
            lblAvisoRenglones = new LabelControl();
            _chkEnviar = new CheckEdit();
            _chkActivo = new CheckEdit();
            flpPie = new FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnGuardar = new SimpleButton();
            tlpCampos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbImpresora.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spnAncho.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spnCopias.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spnRenglones.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkEnviar.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).BeginInit();
            flpPie.SuspendLayout();
            SuspendLayout();
            // 
            // tlpCampos
            // 
            tlpCampos.ColumnCount = 2;
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpCampos.Controls.Add(lblNombre, 0, 0);
            tlpCampos.Controls.Add(_txtNombre, 1, 0);
            tlpCampos.Controls.Add(lblImpresora, 0, 1);
            tlpCampos.Controls.Add(_cmbImpresora, 1, 1);
            tlpCampos.Controls.Add(lblAncho, 0, 2);
            tlpCampos.Controls.Add(_spnAncho, 1, 2);
            tlpCampos.Controls.Add(lblCopias, 0, 3);
            tlpCampos.Controls.Add(_spnCopias, 1, 3);
            tlpCampos.Controls.Add(lblRenglones, 0, 4);
            tlpCampos.Controls.Add(_spnRenglones, 1, 4);
            tlpCampos.Controls.Add(lblAvisoRenglones, 0, 5);
            tlpCampos.Controls.Add(_chkEnviar, 0, 6);
            tlpCampos.Controls.Add(_chkActivo, 0, 7);
            tlpCampos.Dock = DockStyle.Fill;
            tlpCampos.Location = new System.Drawing.Point(0, 0);
            tlpCampos.Name = "tlpCampos";
            tlpCampos.Padding = new Padding(8);
            tlpCampos.RowCount = 9;
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // El aviso y los checks ocupan las dos columnas.
            tlpCampos.SetColumnSpan(lblAvisoRenglones, 2);
            tlpCampos.SetColumnSpan(_chkEnviar, 2);
            tlpCampos.SetColumnSpan(_chkActivo, 2);
            tlpCampos.Size = new System.Drawing.Size(480, 276);
            tlpCampos.TabIndex = 0;
            // 
            // lblNombre
            // 
            lblNombre.Appearance.Options.UseTextOptions = true;
            lblNombre.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblNombre.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            lblNombre.AutoSizeMode = LabelAutoSizeMode.None;
            lblNombre.Dock = DockStyle.Fill;
            lblNombre.Name = "lblNombre";
            lblNombre.TabIndex = 0;
            lblNombre.Text = "Nombre (Cocina, Barra, ...):";
            // 
            // _txtNombre
            // 
            _txtNombre.Dock = DockStyle.Fill;
            _txtNombre.Name = "_txtNombre";
            _txtNombre.TabIndex = 1;
            // 
            // lblImpresora
            // 
            lblImpresora.Appearance.Options.UseTextOptions = true;
            lblImpresora.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblImpresora.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            lblImpresora.AutoSizeMode = LabelAutoSizeMode.None;
            lblImpresora.Dock = DockStyle.Fill;
            lblImpresora.Name = "lblImpresora";
            lblImpresora.TabIndex = 2;
            lblImpresora.Text = "Impresora Windows:";
            // 
            // _cmbImpresora
            // 
            _cmbImpresora.Dock = DockStyle.Fill;
            _cmbImpresora.Name = "_cmbImpresora";
            _cmbImpresora.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cmbImpresora.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            _cmbImpresora.TabIndex = 3;
            // 
            // lblAncho
            // 
            lblAncho.Appearance.Options.UseTextOptions = true;
            lblAncho.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblAncho.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            lblAncho.AutoSizeMode = LabelAutoSizeMode.None;
            lblAncho.Dock = DockStyle.Fill;
            lblAncho.Name = "lblAncho";
            lblAncho.TabIndex = 4;
            lblAncho.Text = "Ancho (cols):";
            // 
            // _spnAncho
            // 
            _spnAncho.Dock = DockStyle.Fill;
            _spnAncho.EditValue = new decimal(new int[] { 40, 0, 0, 0 });
            _spnAncho.Name = "_spnAncho";
            _spnAncho.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spnAncho.Properties.MaxValue = new decimal(new int[] { 64, 0, 0, 0 });
            _spnAncho.Properties.MinValue = new decimal(new int[] { 24, 0, 0, 0 });
            _spnAncho.TabIndex = 5;
            // 
            // lblCopias
            // 
            lblCopias.Appearance.Options.UseTextOptions = true;
            lblCopias.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblCopias.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            lblCopias.AutoSizeMode = LabelAutoSizeMode.None;
            lblCopias.Dock = DockStyle.Fill;
            lblCopias.Name = "lblCopias";
            lblCopias.TabIndex = 6;
            lblCopias.Text = "Copias:";
            // 
            // _spnCopias
            // 
            _spnCopias.Dock = DockStyle.Fill;
            _spnCopias.EditValue = new decimal(new int[] { 1, 0, 0, 0 });
            _spnCopias.Name = "_spnCopias";
            _spnCopias.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spnCopias.Properties.MaxValue = new decimal(new int[] { 5, 0, 0, 0 });
            _spnCopias.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
            _spnCopias.TabIndex = 7;
            // 
            // lblRenglones
            // 
            lblRenglones.Appearance.Options.UseTextOptions = true;
            lblRenglones.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblRenglones.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            lblRenglones.AutoSizeMode = LabelAutoSizeMode.None;
            lblRenglones.Dock = DockStyle.Fill;
            lblRenglones.Name = "lblRenglones";
            lblRenglones.TabIndex = 8;
            lblRenglones.Text = "Renglones en blanco arriba:";
            // 
            // _spnRenglones
            // 
            _spnRenglones.Dock = DockStyle.Fill;
            _spnRenglones.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spnRenglones.Name = "_spnRenglones";
            _spnRenglones.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spnRenglones.Properties.IsFloatValue = false;
            _spnRenglones.Properties.MaxValue = new decimal(new int[] { 10, 0, 0, 0 });
            _spnRenglones.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spnRenglones.TabIndex = 9;
            _spnRenglones.ToolTip = "Para que el riel o el clip no tapen el encabezado al colgar la comanda.";
            // 
            // lblAvisoRenglones
            // 
            lblAvisoRenglones.Appearance.Options.UseTextOptions = true;
            lblAvisoRenglones.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
            lblAvisoRenglones.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            lblAvisoRenglones.AutoSizeMode = LabelAutoSizeMode.None;
            lblAvisoRenglones.Dock = DockStyle.Fill;
            lblAvisoRenglones.Name = "lblAvisoRenglones";
            lblAvisoRenglones.TabIndex = 12;
            lblAvisoRenglones.Visible = false;
            // 
            // _chkEnviar
            // 
            _chkEnviar.Dock = DockStyle.Fill;
            _chkEnviar.EditValue = true;
            _chkEnviar.Name = "_chkEnviar";
            _chkEnviar.Properties.Caption = "Imprimir automáticamente al enviar comanda a cocina";
            _chkEnviar.TabIndex = 10;
            // 
            // _chkActivo
            // 
            _chkActivo.Dock = DockStyle.Fill;
            _chkActivo.EditValue = true;
            _chkActivo.Name = "_chkActivo";
            _chkActivo.Properties.Caption = "Activo";
            _chkActivo.TabIndex = 11;
            // 
            // flpPie
            // 
            flpPie.AutoSize = true;
            flpPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpPie.Controls.Add(btnCancelar);
            flpPie.Controls.Add(btnGuardar);
            flpPie.Dock = DockStyle.Bottom;
            flpPie.FlowDirection = FlowDirection.RightToLeft;
            flpPie.Name = "flpPie";
            flpPie.Padding = new Padding(8, 4, 8, 8);
            flpPie.Size = new System.Drawing.Size(480, 56);
            flpPie.TabIndex = 1;
            // 
            // btnCancelar
            // 
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Margin = new Padding(4);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(110, 40);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            // 
            // btnGuardar
            // 
            btnGuardar.Click += btnGuardar_Click;
            btnGuardar.Margin = new Padding(4);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new System.Drawing.Size(110, 40);
            btnGuardar.TabIndex = 0;
            btnGuardar.Text = "Guardar";
            // 
            // FrmEditarPuntoImpresion
            // 
            AcceptButton = btnGuardar;
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(480, 332);
            Controls.Add(tlpCampos);
            Controls.Add(flpPie);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmEditarPuntoImpresion";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Nuevo Punto de Impresión";
            Load += FrmEditarPuntoImpresion_Load;
            tlpCampos.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbImpresora.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spnAncho.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spnCopias.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spnRenglones.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkEnviar.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).EndInit();
            flpPie.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
