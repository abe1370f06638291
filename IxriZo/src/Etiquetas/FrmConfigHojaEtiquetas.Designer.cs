namespace IxriZo.Etiquetas
{
    partial class FrmConfigHojaEtiquetas
    {
        /// <summary>
        /// Variable del diseñador requerida.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.TableLayoutPanel tlpHoja;
        private DevExpress.XtraEditors.CheckEdit _chkModoHoja;
        private DevExpress.XtraEditors.LabelControl lblHoja;
        private DevExpress.XtraEditors.ComboBoxEdit _cmbHoja;
        private DevExpress.XtraEditors.LabelControl lblMargenSup;
        private DevExpress.XtraEditors.SpinEdit _spMargenSup;
        private DevExpress.XtraEditors.LabelControl lblMargenIzq;
        private DevExpress.XtraEditors.SpinEdit _spMargenIzq;
        private DevExpress.XtraEditors.LabelControl lblEspH;
        private DevExpress.XtraEditors.SpinEdit _spEspH;
        private DevExpress.XtraEditors.LabelControl lblEspV;
        private DevExpress.XtraEditors.SpinEdit _spEspV;
        private DevExpress.XtraEditors.LabelControl lblCols;
        private DevExpress.XtraEditors.SpinEdit _spCols;
        private DevExpress.XtraEditors.LabelControl lblFilas;
        private DevExpress.XtraEditors.SpinEdit _spFilas;
        private DevExpress.XtraEditors.LabelControl _lblResumen;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton _btnCancelar;
        private DevExpress.XtraEditors.SimpleButton _btnAceptar;


        /// <summary>
        /// Limpiar los recursos que se estén usando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben eliminar; false en caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        /// <summary>
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido de este método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            tlpHoja = new System.Windows.Forms.TableLayoutPanel();
            _chkModoHoja = new DevExpress.XtraEditors.CheckEdit();
            lblHoja = new DevExpress.XtraEditors.LabelControl();
            _cmbHoja = new DevExpress.XtraEditors.ComboBoxEdit();
            lblMargenSup = new DevExpress.XtraEditors.LabelControl();
            _spMargenSup = new DevExpress.XtraEditors.SpinEdit();
            lblMargenIzq = new DevExpress.XtraEditors.LabelControl();
            _spMargenIzq = new DevExpress.XtraEditors.SpinEdit();
            lblEspH = new DevExpress.XtraEditors.LabelControl();
            _spEspH = new DevExpress.XtraEditors.SpinEdit();
            lblEspV = new DevExpress.XtraEditors.LabelControl();
            _spEspV = new DevExpress.XtraEditors.SpinEdit();
            lblCols = new DevExpress.XtraEditors.LabelControl();
            _spCols = new DevExpress.XtraEditors.SpinEdit();
            lblFilas = new DevExpress.XtraEditors.LabelControl();
            _spFilas = new DevExpress.XtraEditors.SpinEdit();
            _lblResumen = new DevExpress.XtraEditors.LabelControl();
            flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            _btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            _btnAceptar = new DevExpress.XtraEditors.SimpleButton();
            tlpHoja.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_chkModoHoja.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbHoja.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spMargenSup.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spMargenIzq.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spEspH.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spEspV.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spCols.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spFilas.Properties).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();
            // 
            // tlpHoja
            // 
            tlpHoja.AutoSize = true;
            tlpHoja.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpHoja.ColumnCount = 2;
            tlpHoja.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 176F));
            tlpHoja.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 176F));
            tlpHoja.Controls.Add(_chkModoHoja, 0, 0);
            tlpHoja.SetColumnSpan(_chkModoHoja, 2);
            tlpHoja.Controls.Add(lblHoja, 0, 1);
            tlpHoja.Controls.Add(_cmbHoja, 1, 1);
            tlpHoja.Controls.Add(lblMargenSup, 0, 2);
            tlpHoja.Controls.Add(_spMargenSup, 1, 2);
            tlpHoja.Controls.Add(lblMargenIzq, 0, 3);
            tlpHoja.Controls.Add(_spMargenIzq, 1, 3);
            tlpHoja.Controls.Add(lblEspH, 0, 4);
            tlpHoja.Controls.Add(_spEspH, 1, 4);
            tlpHoja.Controls.Add(lblEspV, 0, 5);
            tlpHoja.Controls.Add(_spEspV, 1, 5);
            tlpHoja.Controls.Add(lblCols, 0, 6);
            tlpHoja.Controls.Add(_spCols, 1, 6);
            tlpHoja.Controls.Add(lblFilas, 0, 7);
            tlpHoja.Controls.Add(_spFilas, 1, 7);
            tlpHoja.Controls.Add(_lblResumen, 0, 8);
            tlpHoja.SetColumnSpan(_lblResumen, 2);
            tlpHoja.Controls.Add(flpBotones, 0, 9);
            tlpHoja.SetColumnSpan(flpBotones, 2);
            tlpHoja.Location = new System.Drawing.Point(0, 0);
            tlpHoja.Name = "tlpHoja";
            tlpHoja.Padding = new System.Windows.Forms.Padding(11, 11, 11, 8);
            tlpHoja.RowCount = 10;
            tlpHoja.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpHoja.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpHoja.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpHoja.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpHoja.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpHoja.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpHoja.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpHoja.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpHoja.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpHoja.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpHoja.Size = new System.Drawing.Size(374, 330);
            tlpHoja.TabIndex = 0;
            // 
            // _chkModoHoja
            // 
            _chkModoHoja.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _chkModoHoja.Location = new System.Drawing.Point(14, 14);
            _chkModoHoja.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);
            _chkModoHoja.Name = "_chkModoHoja";
            _chkModoHoja.Properties.Caption = "Imprimir en hoja (varias etiquetas por hoja)";
            _chkModoHoja.Size = new System.Drawing.Size(346, 20);
            _chkModoHoja.TabIndex = 0;
            _chkModoHoja.CheckedChanged += ChkModoHoja_CheckedChanged;
            // 
            // lblHoja
            // 
            lblHoja.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblHoja.Location = new System.Drawing.Point(14, 47);
            lblHoja.Name = "lblHoja";
            lblHoja.Size = new System.Drawing.Size(84, 13);
            lblHoja.TabIndex = 20;
            lblHoja.Text = "Tamaño de hoja:";
            // 
            // _cmbHoja
            // 
            _cmbHoja.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _cmbHoja.Location = new System.Drawing.Point(190, 43);
            _cmbHoja.Name = "_cmbHoja";
            _cmbHoja.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cmbHoja.Properties.Items.AddRange(new object[] { "Carta", "A4", "Oficio" });
            _cmbHoja.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            _cmbHoja.Size = new System.Drawing.Size(150, 22);
            _cmbHoja.TabIndex = 1;
            _cmbHoja.SelectedIndexChanged += CmbHoja_SelectedIndexChanged;
            // 
            // lblMargenSup
            // 
            lblMargenSup.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblMargenSup.Location = new System.Drawing.Point(14, 75);
            lblMargenSup.Name = "lblMargenSup";
            lblMargenSup.Size = new System.Drawing.Size(118, 13);
            lblMargenSup.TabIndex = 21;
            lblMargenSup.Text = "Margen superior (mm):";
            // 
            // _spMargenSup
            // 
            _spMargenSup.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _spMargenSup.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spMargenSup.Location = new System.Drawing.Point(190, 71);
            _spMargenSup.Name = "_spMargenSup";
            _spMargenSup.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spMargenSup.Properties.DisplayFormat.FormatString = "F1";
            _spMargenSup.Properties.EditFormat.FormatString = "F1";
            _spMargenSup.Properties.Increment = new decimal(new int[] { 1, 0, 0, 0 });
            _spMargenSup.Properties.IsFloatValue = true;
            _spMargenSup.Properties.MaxValue = new decimal(new int[] { 100, 0, 0, 0 });
            _spMargenSup.Size = new System.Drawing.Size(150, 22);
            _spMargenSup.TabIndex = 2;
            _spMargenSup.EditValueChanged += Medida_EditValueChanged;
            // 
            // lblMargenIzq
            // 
            lblMargenIzq.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblMargenIzq.Location = new System.Drawing.Point(14, 103);
            lblMargenIzq.Name = "lblMargenIzq";
            lblMargenIzq.Size = new System.Drawing.Size(123, 13);
            lblMargenIzq.TabIndex = 22;
            lblMargenIzq.Text = "Margen izquierdo (mm):";
            // 
            // _spMargenIzq
            // 
            _spMargenIzq.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _spMargenIzq.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spMargenIzq.Location = new System.Drawing.Point(190, 99);
            _spMargenIzq.Name = "_spMargenIzq";
            _spMargenIzq.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spMargenIzq.Properties.DisplayFormat.FormatString = "F1";
            _spMargenIzq.Properties.EditFormat.FormatString = "F1";
            _spMargenIzq.Properties.Increment = new decimal(new int[] { 1, 0, 0, 0 });
            _spMargenIzq.Properties.IsFloatValue = true;
            _spMargenIzq.Properties.MaxValue = new decimal(new int[] { 100, 0, 0, 0 });
            _spMargenIzq.Size = new System.Drawing.Size(150, 22);
            _spMargenIzq.TabIndex = 3;
            _spMargenIzq.EditValueChanged += Medida_EditValueChanged;
            // 
            // lblEspH
            // 
            lblEspH.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblEspH.Location = new System.Drawing.Point(14, 131);
            lblEspH.Name = "lblEspH";
            lblEspH.Size = new System.Drawing.Size(146, 13);
            lblEspH.TabIndex = 23;
            lblEspH.Text = "Separación horizontal (mm):";
            // 
            // _spEspH
            // 
            _spEspH.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _spEspH.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spEspH.Location = new System.Drawing.Point(190, 127);
            _spEspH.Name = "_spEspH";
            _spEspH.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spEspH.Properties.DisplayFormat.FormatString = "F1";
            _spEspH.Properties.EditFormat.FormatString = "F1";
            _spEspH.Properties.Increment = new decimal(new int[] { 5, 0, 0, 65536 });
            _spEspH.Properties.IsFloatValue = true;
            _spEspH.Properties.MaxValue = new decimal(new int[] { 50, 0, 0, 0 });
            _spEspH.Size = new System.Drawing.Size(150, 22);
            _spEspH.TabIndex = 4;
            _spEspH.EditValueChanged += Medida_EditValueChanged;
            // 
            // lblEspV
            // 
            lblEspV.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblEspV.Location = new System.Drawing.Point(14, 159);
            lblEspV.Name = "lblEspV";
            lblEspV.Size = new System.Drawing.Size(132, 13);
            lblEspV.TabIndex = 24;
            lblEspV.Text = "Separación vertical (mm):";
            // 
            // _spEspV
            // 
            _spEspV.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _spEspV.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spEspV.Location = new System.Drawing.Point(190, 155);
            _spEspV.Name = "_spEspV";
            _spEspV.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spEspV.Properties.DisplayFormat.FormatString = "F1";
            _spEspV.Properties.EditFormat.FormatString = "F1";
            _spEspV.Properties.Increment = new decimal(new int[] { 5, 0, 0, 65536 });
            _spEspV.Properties.IsFloatValue = true;
            _spEspV.Properties.MaxValue = new decimal(new int[] { 50, 0, 0, 0 });
            _spEspV.Size = new System.Drawing.Size(150, 22);
            _spEspV.TabIndex = 5;
            _spEspV.EditValueChanged += Medida_EditValueChanged;
            // 
            // lblCols
            // 
            lblCols.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblCols.Location = new System.Drawing.Point(14, 187);
            lblCols.Name = "lblCols";
            lblCols.Size = new System.Drawing.Size(141, 13);
            lblCols.TabIndex = 25;
            lblCols.Text = "Columnas (0 = automático):";
            // 
            // _spCols
            // 
            _spCols.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _spCols.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spCols.Location = new System.Drawing.Point(190, 183);
            _spCols.Name = "_spCols";
            _spCols.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spCols.Properties.DisplayFormat.FormatString = "F0";
            _spCols.Properties.EditFormat.FormatString = "F0";
            _spCols.Properties.Increment = new decimal(new int[] { 1, 0, 0, 0 });
            _spCols.Properties.IsFloatValue = false;
            _spCols.Properties.MaxValue = new decimal(new int[] { 50, 0, 0, 0 });
            _spCols.Size = new System.Drawing.Size(150, 22);
            _spCols.TabIndex = 6;
            _spCols.EditValueChanged += Medida_EditValueChanged;
            // 
            // lblFilas
            // 
            lblFilas.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblFilas.Location = new System.Drawing.Point(14, 215);
            lblFilas.Name = "lblFilas";
            lblFilas.Size = new System.Drawing.Size(122, 13);
            lblFilas.TabIndex = 26;
            lblFilas.Text = "Filas (0 = automático):";
            // 
            // _spFilas
            // 
            _spFilas.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _spFilas.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spFilas.Location = new System.Drawing.Point(190, 211);
            _spFilas.Name = "_spFilas";
            _spFilas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spFilas.Properties.DisplayFormat.FormatString = "F0";
            _spFilas.Properties.EditFormat.FormatString = "F0";
            _spFilas.Properties.Increment = new decimal(new int[] { 1, 0, 0, 0 });
            _spFilas.Properties.IsFloatValue = false;
            _spFilas.Properties.MaxValue = new decimal(new int[] { 50, 0, 0, 0 });
            _spFilas.Size = new System.Drawing.Size(150, 22);
            _spFilas.TabIndex = 7;
            _spFilas.EditValueChanged += Medida_EditValueChanged;
            // 
            // _lblResumen
            // 
            _lblResumen.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            _lblResumen.Appearance.Options.UseFont = true;
            _lblResumen.Appearance.Options.UseTextOptions = true;
            _lblResumen.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
            _lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            _lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblResumen.Location = new System.Drawing.Point(14, 242);
            _lblResumen.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
            _lblResumen.Name = "_lblResumen";
            _lblResumen.Size = new System.Drawing.Size(346, 34);
            _lblResumen.TabIndex = 27;
            _lblResumen.Text = "Modo rollo/continuo: 1 etiqueta por página.";
            // 
            // flpBotones
            // 
            flpBotones.Anchor = System.Windows.Forms.AnchorStyles.Right;
            flpBotones.AutoSize = true;
            flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpBotones.Controls.Add(_btnCancelar);
            flpBotones.Controls.Add(_btnAceptar);
            flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpBotones.Location = new System.Drawing.Point(167, 285);
            flpBotones.Margin = new System.Windows.Forms.Padding(0, 6, 0, 0);
            flpBotones.Name = "flpBotones";
            flpBotones.Size = new System.Drawing.Size(196, 36);
            flpBotones.TabIndex = 8;
            flpBotones.WrapContents = false;
            // 
            // _btnCancelar
            // 
            _btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            _btnCancelar.Location = new System.Drawing.Point(101, 3);
            _btnCancelar.Name = "_btnCancelar";
            _btnCancelar.Size = new System.Drawing.Size(92, 30);
            _btnCancelar.TabIndex = 1;
            _btnCancelar.Text = "Cancelar";
            // 
            // _btnAceptar
            // 
            _btnAceptar.Location = new System.Drawing.Point(3, 3);
            _btnAceptar.Name = "_btnAceptar";
            _btnAceptar.Size = new System.Drawing.Size(92, 30);
            _btnAceptar.TabIndex = 0;
            _btnAceptar.Text = "Aceptar";
            _btnAceptar.Click += BtnAceptar_Click;
            // 
            // FrmConfigHojaEtiquetas
            // 
            AcceptButton = _btnAceptar;
            AutoSize = true;
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            CancelButton = _btnCancelar;
            ClientSize = new System.Drawing.Size(374, 330);
            Controls.Add(tlpHoja);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmConfigHojaEtiquetas";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Disposición en hoja";
            tlpHoja.ResumeLayout(false);
            tlpHoja.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_chkModoHoja.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbHoja.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spMargenSup.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spMargenIzq.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spEspH.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spEspV.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spCols.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spFilas.Properties).EndInit();
            flpBotones.ResumeLayout(false);
            flpBotones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
