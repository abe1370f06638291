using DevExpress.Utils;

namespace IxriZo.Estacionamiento
{
    partial class FrmEntradaVehiculo
    {
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Panel pnlScroll;
        private System.Windows.Forms.TableLayoutPanel tlpCaptura;
        private DevExpress.XtraEditors.LabelControl lblPlaca;
        private DevExpress.XtraEditors.TextEdit _txtPlaca;
        private DevExpress.XtraEditors.CheckEdit _chkSinPlaca;
        private DevExpress.XtraEditors.LabelControl lblModelo;
        private DevExpress.XtraEditors.LabelControl lblColor;
        private DevExpress.XtraEditors.TextEdit _txtModelo;
        private DevExpress.XtraEditors.ComboBoxEdit _cmbColor;
        private DevExpress.XtraEditors.LabelControl lblObs;
        private DevExpress.XtraEditors.TextEdit _txtObs;
        private DevExpress.XtraEditors.LabelControl lblValores;
        private DevExpress.XtraEditors.TextEdit _txtValores;
        private DevExpress.XtraEditors.SpinEdit _spnImporteValores;
        private DevExpress.XtraEditors.LabelControl _lblTarifa;
        private DevExpress.XtraEditors.LabelControl _lblEstado;
        private System.Windows.Forms.FlowLayoutPanel flpAcciones;
        private DevExpress.XtraEditors.SimpleButton btnRegistrar;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components is not null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            pnlScroll       = new Panel();
            tlpCaptura      = new TableLayoutPanel();
            lblPlaca        = new DevExpress.XtraEditors.LabelControl();
            _txtPlaca       = new DevExpress.XtraEditors.TextEdit();
            _chkSinPlaca    = new DevExpress.XtraEditors.CheckEdit();
            lblModelo       = new DevExpress.XtraEditors.LabelControl();
            lblColor        = new DevExpress.XtraEditors.LabelControl();
            _txtModelo      = new DevExpress.XtraEditors.TextEdit();
            _cmbColor       = new DevExpress.XtraEditors.ComboBoxEdit();
            lblObs          = new DevExpress.XtraEditors.LabelControl();
            _txtObs         = new DevExpress.XtraEditors.TextEdit();
            lblValores      = new DevExpress.XtraEditors.LabelControl();
            _txtValores     = new DevExpress.XtraEditors.TextEdit();
            _spnImporteValores = new DevExpress.XtraEditors.SpinEdit();
            _lblTarifa      = new DevExpress.XtraEditors.LabelControl();
            _lblEstado      = new DevExpress.XtraEditors.LabelControl();
            flpAcciones     = new FlowLayoutPanel();
            btnRegistrar    = new DevExpress.XtraEditors.SimpleButton();
            btnCerrar       = new DevExpress.XtraEditors.SimpleButton();
            pnlScroll.SuspendLayout();
            tlpCaptura.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtPlaca.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkSinPlaca.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtModelo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbColor.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtObs.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtValores.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spnImporteValores.Properties).BeginInit();
            flpAcciones.SuspendLayout();
            SuspendLayout();
            //
            // pnlScroll
            // con muchos campos la pantalla puede quedar chica al 125%/150%: la barra permite bajar
            // hasta el último campo; el estado y los botones de abajo nunca se pierden.
            //
            pnlScroll.AutoScroll = true;
            pnlScroll.Controls.Add(tlpCaptura);
            pnlScroll.Dock = DockStyle.Fill;
            pnlScroll.Location = new Point(0, 0);
            pnlScroll.Name = "pnlScroll";
            pnlScroll.Size = new Size(640, 330);
            pnlScroll.TabIndex = 0;
            //
            // tlpCaptura  (2 columnas)
            //
            tlpCaptura.AutoSize = true;
            tlpCaptura.AutoSizeMode = AutoSizeMode.GrowOnly;
            tlpCaptura.ColumnCount = 2;
            tlpCaptura.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
            tlpCaptura.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            tlpCaptura.Controls.Add(lblPlaca, 0, 0);
            tlpCaptura.Controls.Add(_txtPlaca, 0, 1);
            tlpCaptura.Controls.Add(_chkSinPlaca, 1, 1);
            tlpCaptura.Controls.Add(lblModelo, 0, 2);
            tlpCaptura.Controls.Add(lblColor, 1, 2);
            tlpCaptura.Controls.Add(_txtModelo, 0, 3);
            tlpCaptura.Controls.Add(_cmbColor, 1, 3);
            tlpCaptura.Controls.Add(lblObs, 0, 4);
            tlpCaptura.Controls.Add(_txtObs, 0, 5);
            tlpCaptura.Controls.Add(lblValores, 0, 6);
            tlpCaptura.Controls.Add(_txtValores, 0, 7);
            tlpCaptura.Controls.Add(_spnImporteValores, 1, 7);
            tlpCaptura.Controls.Add(_lblTarifa, 0, 8);
            tlpCaptura.Dock = DockStyle.Top;
            tlpCaptura.Location = new Point(0, 0);
            tlpCaptura.Name = "tlpCaptura";
            tlpCaptura.Padding = new Padding(12, 10, 12, 6);
            tlpCaptura.RowCount = 9;
            tlpCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Las etiquetas, la observación y la tarifa ocupan el ancho completo.
            tlpCaptura.SetColumnSpan(lblPlaca, 2);
            tlpCaptura.SetColumnSpan(lblObs, 2);
            tlpCaptura.SetColumnSpan(_txtObs, 2);
            tlpCaptura.SetColumnSpan(lblValores, 2);
            tlpCaptura.SetColumnSpan(_lblTarifa, 2);
            tlpCaptura.Size = new Size(640, 300);
            tlpCaptura.TabIndex = 0;
            //
            // lblPlaca  (grande y en negrita: es el campo principal)
            //
            lblPlaca.Appearance.FontSizeDelta = 1;
            lblPlaca.Appearance.FontStyleDelta = FontStyle.Bold;
            lblPlaca.Appearance.Options.UseFont = true;
            lblPlaca.Margin = new Padding(3, 3, 3, 2);
            lblPlaca.Name = "lblPlaca";
            lblPlaca.TabIndex = 0;
            lblPlaca.Text = "Placa";
            //
            // _txtPlaca
            //
            _txtPlaca.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _txtPlaca.Name = "_txtPlaca";
            _txtPlaca.Properties.Appearance.FontSizeDelta = 13;
            _txtPlaca.Properties.Appearance.FontStyleDelta = FontStyle.Bold;
            _txtPlaca.Properties.Appearance.Options.UseFont = true;
            _txtPlaca.Properties.CharacterCasing = CharacterCasing.Upper;
            _txtPlaca.Size = new Size(360, 46);
            _txtPlaca.TabIndex = 1;
            //
            // _chkSinPlaca — junto a la placa, en la misma fila.
            //
            _chkSinPlaca.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _chkSinPlaca.Margin = new Padding(12, 3, 3, 3);
            _chkSinPlaca.Name = "_chkSinPlaca";
            _chkSinPlaca.Properties.Caption = "Sin placa  (Alt+S)";
            _chkSinPlaca.Size = new Size(190, 22);
            _chkSinPlaca.TabIndex = 2;
            _chkSinPlaca.CheckedChanged += ChkSinPlaca_CheckedChanged;
            //
            // lblModelo  y  lblColor — etiquetas simples, sin negrita: solo la placa se distingue.
            //
            lblModelo.Margin = new Padding(3, 10, 3, 2);
            lblModelo.Name = "lblModelo";
            lblModelo.TabIndex = 3;
            lblModelo.Text = "Modelo  ·  opcional";
            lblColor.Margin = new Padding(12, 10, 3, 2);
            lblColor.Name = "lblColor";
            lblColor.TabIndex = 4;
            lblColor.Text = "Color  ·  opcional";
            //
            // _txtModelo
            //
            _txtModelo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _txtModelo.Name = "_txtModelo";
            _txtModelo.Properties.MaxLength = 60;
            _txtModelo.Size = new Size(360, 22);
            _txtModelo.TabIndex = 5;
            //
            // _cmbColor
            //
            _cmbColor.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _cmbColor.Margin = new Padding(12, 3, 3, 3);
            _cmbColor.Name = "_cmbColor";
            _cmbColor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cmbColor.Properties.MaxLength = 30;
            _cmbColor.Size = new Size(230, 22);
            _cmbColor.TabIndex = 6;
            //
            // lblObs  — la etiqueta larga se envuelve y crece.
            //
            lblObs.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblObs.Appearance.Options.UseTextOptions = true;
            lblObs.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblObs.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblObs.Margin = new Padding(3, 10, 3, 2);
            lblObs.Name = "lblObs";
            lblObs.Size = new Size(610, 13);
            lblObs.TabIndex = 7;
            lblObs.Text = "Observaciones  ·  estado en que entró (rayones, faltantes)";
            //
            // _txtObs
            //
            _txtObs.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _txtObs.Name = "_txtObs";
            _txtObs.Properties.MaxLength = 300;
            _txtObs.Size = new Size(610, 22);
            _txtObs.TabIndex = 8;
            //
            // lblValores  y  _txtValores
            //
            lblValores.Margin = new Padding(3, 10, 3, 2);
            lblValores.Name = "lblValores";
            lblValores.TabIndex = 9;
            lblValores.Text = "Valores declarados  ·  opcional";
            _txtValores.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _txtValores.Name = "_txtValores";
            _txtValores.Properties.MaxLength = 300;
            _txtValores.Size = new Size(360, 22);
            _txtValores.TabIndex = 10;
            //
            // _spnImporteValores
            //
            _spnImporteValores.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _spnImporteValores.EditValue = 0m;
            _spnImporteValores.Margin = new Padding(12, 3, 3, 3);
            _spnImporteValores.Name = "_spnImporteValores";
            _spnImporteValores.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spnImporteValores.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            _spnImporteValores.Properties.MaxValue = 9999999m;
            _spnImporteValores.Size = new Size(230, 22);
            _spnImporteValores.TabIndex = 11;
            //
            // _lblTarifa
            //
            _lblTarifa.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _lblTarifa.Appearance.Options.UseTextOptions = true;
            _lblTarifa.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            _lblTarifa.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblTarifa.Margin = new Padding(3, 14, 3, 3);
            _lblTarifa.Name = "_lblTarifa";
            _lblTarifa.Size = new Size(610, 13);
            _lblTarifa.TabIndex = 12;
            _lblTarifa.Text = TarifaSinDato;
            //
            // _lblEstado
            //
            _lblEstado.Appearance.Options.UseTextOptions = true;
            _lblEstado.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            _lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblEstado.Dock = DockStyle.Bottom;
            _lblEstado.Name = "_lblEstado";
            _lblEstado.Padding = new Padding(14, 6, 14, 6);
            _lblEstado.Size = new Size(640, 25);
            _lblEstado.TabIndex = 1;
            _lblEstado.Text = "Capture la placa y presione Insert para registrar la entrada.";
            //
            // flpAcciones  — altura AutoSize: los botones (48 px de alto) no se recortan
            //
            flpAcciones.AutoSize = true;
            flpAcciones.AutoSizeMode = AutoSizeMode.GrowOnly;
            flpAcciones.Controls.Add(btnRegistrar);
            flpAcciones.Controls.Add(btnCerrar);
            flpAcciones.Dock = DockStyle.Bottom;
            flpAcciones.FlowDirection = FlowDirection.RightToLeft;
            flpAcciones.Name = "flpAcciones";
            flpAcciones.Padding = new Padding(8, 4, 8, 8);
            flpAcciones.Size = new Size(640, 66);
            flpAcciones.TabIndex = 2;
            //
            // btnRegistrar — 260x48
            //
            btnRegistrar.Margin = new Padding(4);
            btnRegistrar.Name = "btnRegistrar";
            btnRegistrar.Size = new Size(260, 48);
            btnRegistrar.TabIndex = 0;
            btnRegistrar.Text = "Registrar entrada  (Insert)";
            btnRegistrar.Click += BtnRegistrar_Click;
            //
            // btnCerrar — 150x48
            //
            btnCerrar.Margin = new Padding(4);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(150, 48);
            btnCerrar.TabIndex = 1;
            btnCerrar.Text = "Cerrar  (Esc)";
            btnCerrar.Click += BtnCerrar_Click;
            //
            // FrmEntradaVehiculo
            //
            ClientSize = new Size(640, 440);
            Controls.Add(pnlScroll);
            Controls.Add(_lblEstado);
            Controls.Add(flpAcciones);
            KeyPreview = true;
            MinimizeBox = false;
            Name = "FrmEntradaVehiculo";
            StartPosition = FormStartPosition.CenterScreen;
            Text = Titulo;
            Load += FrmEntradaVehiculo_Load;
            ((System.ComponentModel.ISupportInitialize)_txtPlaca.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkSinPlaca.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtModelo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbColor.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtObs.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtValores.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spnImporteValores.Properties).EndInit();
            tlpCaptura.ResumeLayout(false);
            tlpCaptura.PerformLayout();
            pnlScroll.ResumeLayout(false);
            pnlScroll.PerformLayout();
            flpAcciones.ResumeLayout(false);
            flpAcciones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
