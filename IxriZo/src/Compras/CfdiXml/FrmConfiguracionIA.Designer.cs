namespace IxriZo.Compras.CfdiXml
{
    partial class FrmConfiguracionIA
    {
        /// <summary>Campos del diseñador generados para la pantalla de configuración de IA.</summary>
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.PanelControl _pnlCuerpo;
        private DevExpress.XtraEditors.LabelControl _lblApiKey;
        private DevExpress.XtraEditors.ButtonEdit _txtApiKey;
        private DevExpress.XtraEditors.LabelControl lblNota;
        private DevExpress.XtraEditors.CheckEdit _chkIAActiva;
        private DevExpress.XtraEditors.LabelControl _lblModelo;
        private DevExpress.XtraEditors.TextEdit _txtModelo;
        private DevExpress.XtraEditors.LabelControl _lblConfianza;
        private DevExpress.XtraEditors.SpinEdit _spnConfianza;
        private DevExpress.XtraEditors.LabelControl lblConfianzaHint;
        private DevExpress.XtraEditors.SimpleButton _btnProbar;
        private DevExpress.XtraEditors.LabelControl _lblEstadoPrueba;
        private DevExpress.XtraEditors.PanelControl _pnlBotones;
        private DevExpress.XtraEditors.SimpleButton _btnGuardar;
        private DevExpress.XtraEditors.SimpleButton _btnCancelar;
        private DevExpress.XtraEditors.LabelControl lblAplicarA;
        private System.Windows.Forms.FlowLayoutPanel flpAplicarA;

        /// <summary>Limpieza de recursos del diseñador WinForms.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Diseñador de componentes

        private void InitializeComponent()
        {
            _pnlCuerpo = new DevExpress.XtraEditors.PanelControl();
            _lblApiKey = new DevExpress.XtraEditors.LabelControl();
            _txtApiKey = new DevExpress.XtraEditors.ButtonEdit();
            lblNota = new DevExpress.XtraEditors.LabelControl();
            _chkIAActiva = new DevExpress.XtraEditors.CheckEdit();
            _lblModelo = new DevExpress.XtraEditors.LabelControl();
            _txtModelo = new DevExpress.XtraEditors.TextEdit();
            _lblConfianza = new DevExpress.XtraEditors.LabelControl();
            _spnConfianza = new DevExpress.XtraEditors.SpinEdit();
            lblConfianzaHint = new DevExpress.XtraEditors.LabelControl();
            _btnProbar = new DevExpress.XtraEditors.SimpleButton();
            _lblEstadoPrueba = new DevExpress.XtraEditors.LabelControl();
            lblAplicarA = new DevExpress.XtraEditors.LabelControl();
            flpAplicarA = new System.Windows.Forms.FlowLayoutPanel();
            _pnlBotones = new DevExpress.XtraEditors.PanelControl();
            _btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            _btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(_pnlCuerpo)).BeginInit();
            _pnlCuerpo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(_txtApiKey.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_chkIAActiva.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_txtModelo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_spnConfianza.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_pnlBotones)).BeginInit();
            _pnlBotones.SuspendLayout();
            SuspendLayout();
            //
            // _pnlCuerpo
            //
            _pnlCuerpo.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            _pnlCuerpo.Controls.Add(_lblApiKey);
            _pnlCuerpo.Controls.Add(_txtApiKey);
            _pnlCuerpo.Controls.Add(lblNota);
            _pnlCuerpo.Controls.Add(_chkIAActiva);
            _pnlCuerpo.Controls.Add(_lblModelo);
            _pnlCuerpo.Controls.Add(_txtModelo);
            _pnlCuerpo.Controls.Add(_lblConfianza);
            _pnlCuerpo.Controls.Add(_spnConfianza);
            _pnlCuerpo.Controls.Add(lblConfianzaHint);
            _pnlCuerpo.Controls.Add(_btnProbar);
            _pnlCuerpo.Controls.Add(_lblEstadoPrueba);
            _pnlCuerpo.Controls.Add(lblAplicarA);
            _pnlCuerpo.Controls.Add(flpAplicarA);
            _pnlCuerpo.Dock = DockStyle.Fill;
            _pnlCuerpo.Location = new System.Drawing.Point(0, 0);
            _pnlCuerpo.Name = "_pnlCuerpo";
            _pnlCuerpo.Size = new System.Drawing.Size(544, 321);
            _pnlCuerpo.TabIndex = 0;
            //
            // _lblApiKey
            //
            _lblApiKey.Location = new System.Drawing.Point(20, 24);
            _lblApiKey.Name = "_lblApiKey";
            _lblApiKey.Size = new System.Drawing.Size(140, 28);
            _lblApiKey.TabIndex = 0;
            _lblApiKey.Text = "API Key Anthropic:";
            //
            // _txtApiKey
            //
            _txtApiKey.Location = new System.Drawing.Point(168, 20);
            _txtApiKey.Name = "_txtApiKey";
            _txtApiKey.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Glyph, "👁", 28, true, true, false, DevExpress.XtraEditors.ImageLocation.MiddleCenter, null)});
            _txtApiKey.Properties.PasswordChar = '•';
            _txtApiKey.Properties.UseSystemPasswordChar = true;
            _txtApiKey.Size = new System.Drawing.Size(350, 28);
            _txtApiKey.TabIndex = 1;
            _txtApiKey.ButtonClick += TxtApiKey_ButtonClick;
            //
            // lblNota
            //
            lblNota.Appearance.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Italic);
            lblNota.Appearance.ForeColor = System.Drawing.Color.Gray;
            lblNota.Appearance.Options.UseFont = true;
            lblNota.Appearance.Options.UseForeColor = true;
            lblNota.Location = new System.Drawing.Point(168, 62);
            lblNota.Name = "lblNota";
            lblNota.Size = new System.Drawing.Size(350, 18);
            lblNota.TabIndex = 2;
            lblNota.Text = "ℹ La API Key se guarda cifrada en la base y nunca aparece en logs.";
            //
            // _chkIAActiva
            //
            _chkIAActiva.Location = new System.Drawing.Point(20, 98);
            _chkIAActiva.Name = "_chkIAActiva";
            _chkIAActiva.Properties.Caption = "Habilitar asistencia de IA para mapeo de artículos";
            _chkIAActiva.Size = new System.Drawing.Size(490, 28);
            _chkIAActiva.TabIndex = 3;
            //
            // _lblModelo
            //
            _lblModelo.Location = new System.Drawing.Point(20, 144);
            _lblModelo.Name = "_lblModelo";
            _lblModelo.Size = new System.Drawing.Size(140, 28);
            _lblModelo.TabIndex = 4;
            _lblModelo.Text = "Modelo Claude:";
            //
            // _txtModelo
            //
            _txtModelo.Location = new System.Drawing.Point(168, 140);
            _txtModelo.Name = "_txtModelo";
            _txtModelo.Size = new System.Drawing.Size(350, 28);
            _txtModelo.TabIndex = 5;
            _txtModelo.ToolTip = "Ejemplos: claude-sonnet-5 (equilibrado; el de fábrica si se deja vacío), claude-haiku-4-5 (rápido/económico)";
            //
            // _lblConfianza
            //
            _lblConfianza.Location = new System.Drawing.Point(20, 186);
            _lblConfianza.Name = "_lblConfianza";
            _lblConfianza.Size = new System.Drawing.Size(140, 28);
            _lblConfianza.TabIndex = 6;
            _lblConfianza.Text = "Confianza mínima:";
            //
            // _spnConfianza
            //
            _spnConfianza.Location = new System.Drawing.Point(168, 182);
            _spnConfianza.Name = "_spnConfianza";
            _spnConfianza.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            _spnConfianza.Properties.DisplayFormat.FormatString = "P0";
            _spnConfianza.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            _spnConfianza.Properties.Increment = new decimal(new int[] { 5, 0, 0, 131072 });
            _spnConfianza.Properties.MaxValue = new decimal(new int[] { 1, 0, 0, 0 });
            _spnConfianza.Size = new System.Drawing.Size(100, 28);
            _spnConfianza.TabIndex = 7;
            //
            // lblConfianzaHint
            //
            lblConfianzaHint.Appearance.ForeColor = System.Drawing.Color.Gray;
            lblConfianzaHint.Appearance.Options.UseForeColor = true;
            lblConfianzaHint.Location = new System.Drawing.Point(276, 186);
            lblConfianzaHint.Name = "lblConfianzaHint";
            lblConfianzaHint.Size = new System.Drawing.Size(150, 13);
            lblConfianzaHint.TabIndex = 8;
            lblConfianzaHint.Text = "(0% – 100%; recomendado: 70%)";
            //
            // _btnProbar
            //
            _btnProbar.Location = new System.Drawing.Point(20, 230);
            _btnProbar.Name = "_btnProbar";
            _btnProbar.Size = new System.Drawing.Size(150, 30);
            _btnProbar.TabIndex = 9;
            _btnProbar.Text = "Probar conexión";
            _btnProbar.Click += BtnProbar_Click;
            //
            // _lblEstadoPrueba
            //
            _lblEstadoPrueba.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblEstadoPrueba.Location = new System.Drawing.Point(178, 235);
            _lblEstadoPrueba.Name = "_lblEstadoPrueba";
            _lblEstadoPrueba.Size = new System.Drawing.Size(340, 22);
            _lblEstadoPrueba.TabIndex = 10;
            //
            // lblAplicarA
            //
            lblAplicarA.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblAplicarA.Location = new System.Drawing.Point(20, 280);
            lblAplicarA.Name = "lblAplicarA";
            lblAplicarA.Size = new System.Drawing.Size(140, 20);
            lblAplicarA.TabIndex = 11;
            lblAplicarA.Text = "Aplicar lo que cambie a:";
            //
            // flpAplicarA
            //
            flpAplicarA.Location = new System.Drawing.Point(168, 272);
            flpAplicarA.Name = "flpAplicarA";
            flpAplicarA.Size = new System.Drawing.Size(350, 36);
            flpAplicarA.TabIndex = 12;
            flpAplicarA.WrapContents = false;
            //
            // _pnlBotones
            //
            _pnlBotones.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            _pnlBotones.Controls.Add(_btnGuardar);
            _pnlBotones.Controls.Add(_btnCancelar);
            _pnlBotones.Dock = DockStyle.Bottom;
            _pnlBotones.Location = new System.Drawing.Point(0, 321);
            _pnlBotones.Name = "_pnlBotones";
            _pnlBotones.Size = new System.Drawing.Size(544, 50);
            _pnlBotones.TabIndex = 1;
            //
            // _btnGuardar
            //
            _btnGuardar.Appearance.BackColor = System.Drawing.Color.FromArgb(33, 115, 70);
            _btnGuardar.Appearance.ForeColor = System.Drawing.Color.White;
            _btnGuardar.Appearance.Options.UseBackColor = true;
            _btnGuardar.Appearance.Options.UseForeColor = true;
            _btnGuardar.Location = new System.Drawing.Point(290, 9);
            _btnGuardar.Name = "_btnGuardar";
            _btnGuardar.Size = new System.Drawing.Size(110, 32);
            _btnGuardar.TabIndex = 0;
            _btnGuardar.Text = "Guardar";
            _btnGuardar.Click += BtnGuardar_Click;
            //
            // _btnCancelar
            //
            _btnCancelar.Location = new System.Drawing.Point(408, 9);
            _btnCancelar.Name = "_btnCancelar";
            _btnCancelar.Size = new System.Drawing.Size(110, 32);
            _btnCancelar.TabIndex = 1;
            _btnCancelar.Text = "Cancelar";
            _btnCancelar.Click += BtnCancelar_Click;
            //
            // FrmConfiguracionIA
            //
            ClientSize = new System.Drawing.Size(544, 371);
            Controls.Add(_pnlCuerpo);
            Controls.Add(_pnlBotones);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            KeyPreview = true;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmConfiguracionIA";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Configuración — Inteligencia Artificial (Claude)";
            KeyDown += FrmConfiguracionIA_KeyDown;
            Load += FrmConfiguracionIA_Load;
            ((System.ComponentModel.ISupportInitialize)(_pnlCuerpo)).EndInit();
            _pnlCuerpo.ResumeLayout(false);
            _pnlCuerpo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(_txtApiKey.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_chkIAActiva.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_txtModelo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_spnConfianza.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_pnlBotones)).EndInit();
            _pnlBotones.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion
    }
}
