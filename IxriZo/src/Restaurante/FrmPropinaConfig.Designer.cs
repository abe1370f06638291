namespace IxriZo.Restaurante
{
    public sealed partial class FrmPropinaConfig
    {
        private System.ComponentModel.IContainer? components;
        private System.Windows.Forms.Panel pnlScroll = null!;
        private System.Windows.Forms.TableLayoutPanel tlpFicha = null!;
        private DevExpress.XtraEditors.LabelControl lblModo = null!, lblG = null!, lblC = null!, lblGr = null!;
        private DevExpress.XtraEditors.RadioGroup _rgModo = null!, _rgBase = null!;
        private DevExpress.XtraEditors.SpinEdit _spnGlobal = null!, _spnComensal = null!;
        private DevExpress.XtraEditors.CheckEdit _chkPrecarga = null!, _chkEnCuenta = null!;
        private System.Windows.Forms.FlowLayoutPanel flpGlobal = null!, flpComensal = null!;
        private DevExpress.XtraGrid.GridControl _grid = null!;
        private DevExpress.XtraGrid.Views.Grid.GridView _view = null!;
        private DevExpress.XtraEditors.LabelControl _lblAlcance = null!;
        private System.Windows.Forms.Panel pnlAlcance = null!;
        private System.Windows.Forms.FlowLayoutPanel flpPie = null!;
        private DevExpress.XtraEditors.SimpleButton btnCancelar = null!, btnGuardar = null!;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            pnlScroll = new System.Windows.Forms.Panel();
            tlpFicha = new System.Windows.Forms.TableLayoutPanel();
            lblModo = new DevExpress.XtraEditors.LabelControl();
            _rgModo = new DevExpress.XtraEditors.RadioGroup();
            flpGlobal = new System.Windows.Forms.FlowLayoutPanel();
            lblG = new DevExpress.XtraEditors.LabelControl();
            _spnGlobal = new DevExpress.XtraEditors.SpinEdit();
            _rgBase = new DevExpress.XtraEditors.RadioGroup();
            flpComensal = new System.Windows.Forms.FlowLayoutPanel();
            lblC = new DevExpress.XtraEditors.LabelControl();
            _spnComensal = new DevExpress.XtraEditors.SpinEdit();
            _chkPrecarga = new DevExpress.XtraEditors.CheckEdit();
            _chkEnCuenta = new DevExpress.XtraEditors.CheckEdit();
            lblGr = new DevExpress.XtraEditors.LabelControl();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            _lblAlcance = new DevExpress.XtraEditors.LabelControl();
            pnlAlcance = new System.Windows.Forms.Panel();
            flpPie = new System.Windows.Forms.FlowLayoutPanel();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            pnlScroll.SuspendLayout();
            tlpFicha.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_rgModo.Properties).BeginInit();
            flpGlobal.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_spnGlobal.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_rgBase.Properties).BeginInit();
            flpComensal.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_spnComensal.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkPrecarga.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkEnCuenta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
            flpPie.SuspendLayout();
            SuspendLayout();
            // 
            // pnlScroll
            // 
            pnlScroll.AutoScroll = true;
            pnlScroll.Controls.Add(tlpFicha);
            pnlScroll.Dock = System.Windows.Forms.DockStyle.Fill;
            pnlScroll.Location = new System.Drawing.Point(0, 0);
            pnlScroll.Name = "pnlScroll";
            pnlScroll.Size = new System.Drawing.Size(540, 420);
            pnlScroll.TabIndex = 0;
            // 
            // tlpFicha
            // 
            tlpFicha.AutoSize = true;
            tlpFicha.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpFicha.ColumnCount = 1;
            tlpFicha.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpFicha.Controls.Add(lblModo, 0, 0);
            tlpFicha.Controls.Add(_rgModo, 0, 1);
            tlpFicha.Controls.Add(flpGlobal, 0, 2);
            tlpFicha.Controls.Add(_rgBase, 0, 3);
            tlpFicha.Controls.Add(flpComensal, 0, 4);
            tlpFicha.Controls.Add(_chkPrecarga, 0, 5);
            tlpFicha.Controls.Add(_chkEnCuenta, 0, 6);
            tlpFicha.Controls.Add(lblGr, 0, 7);
            tlpFicha.Controls.Add(_grid, 0, 8);
            tlpFicha.Controls.Add(_lblAlcance, 0, 9);
            tlpFicha.Controls.Add(pnlAlcance, 0, 10);
            tlpFicha.Dock = System.Windows.Forms.DockStyle.Top;
            tlpFicha.Location = new System.Drawing.Point(0, 0);
            tlpFicha.Name = "tlpFicha";
            tlpFicha.Padding = new System.Windows.Forms.Padding(10, 8, 10, 4);
            tlpFicha.RowCount = 11;
            tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFicha.Size = new System.Drawing.Size(523, 690);
            tlpFicha.TabIndex = 0;
            // 
            // lblModo
            // 
            lblModo.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            lblModo.Name = "lblModo";
            lblModo.TabIndex = 0;
            lblModo.Text = "Modo de cálculo de la propina sugerida:";
            // 
            // _rgModo
            // 
            _rgModo.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _rgModo.Name = "_rgModo";
            _rgModo.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] { new DevExpress.XtraEditors.Controls.RadioGroupItem("GLOBAL", "Global — un % sobre la cuenta"), new DevExpress.XtraEditors.Controls.RadioGroupItem("GRUPO", "Por grupo de producto — un % por categoría"), new DevExpress.XtraEditors.Controls.RadioGroupItem("COMENSAL", "Por comensal — un monto fijo por persona") });
            _rgModo.Size = new System.Drawing.Size(497, 84);
            _rgModo.TabIndex = 1;
            // 
            // flpGlobal
            // 
            flpGlobal.AutoSize = true;
            flpGlobal.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpGlobal.Controls.Add(lblG);
            flpGlobal.Controls.Add(_spnGlobal);
            flpGlobal.Margin = new System.Windows.Forms.Padding(0, 6, 0, 0);
            flpGlobal.Name = "flpGlobal";
            flpGlobal.Size = new System.Drawing.Size(200, 32);
            flpGlobal.TabIndex = 2;
            // 
            // lblG
            // 
            lblG.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblG.Margin = new System.Windows.Forms.Padding(3, 8, 8, 3);
            lblG.Name = "lblG";
            lblG.TabIndex = 0;
            lblG.Text = "% global:";
            // 
            // _spnGlobal
            // 
            _spnGlobal.Name = "_spnGlobal";
            _spnGlobal.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spnGlobal.Properties.IsFloatValue = true;
            _spnGlobal.Properties.MaxValue = new decimal(new int[] { 100, 0, 0, 0 });
            _spnGlobal.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spnGlobal.Size = new System.Drawing.Size(100, 26);
            _spnGlobal.TabIndex = 1;
            // 
            // _rgBase
            // 
            _rgBase.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _rgBase.Name = "_rgBase";
            _rgBase.Properties.Columns = 2;
            _rgBase.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] { new DevExpress.XtraEditors.Controls.RadioGroupItem("TOTAL", "% del total"), new DevExpress.XtraEditors.Controls.RadioGroupItem("SUBTOTAL", "% del subtotal (sin IVA)") });
            _rgBase.Size = new System.Drawing.Size(497, 36);
            _rgBase.TabIndex = 3;
            // 
            // flpComensal
            // 
            flpComensal.AutoSize = true;
            flpComensal.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpComensal.Controls.Add(lblC);
            flpComensal.Controls.Add(_spnComensal);
            flpComensal.Margin = new System.Windows.Forms.Padding(0, 4, 0, 0);
            flpComensal.Name = "flpComensal";
            flpComensal.Size = new System.Drawing.Size(230, 32);
            flpComensal.TabIndex = 4;
            // 
            // lblC
            // 
            lblC.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblC.Margin = new System.Windows.Forms.Padding(3, 8, 8, 3);
            lblC.Name = "lblC";
            lblC.TabIndex = 0;
            lblC.Text = "$ por comensal:";
            // 
            // _spnComensal
            // 
            _spnComensal.Name = "_spnComensal";
            _spnComensal.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spnComensal.Properties.IsFloatValue = true;
            _spnComensal.Properties.MaxValue = new decimal(new int[] { 100000, 0, 0, 0 });
            _spnComensal.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spnComensal.Size = new System.Drawing.Size(100, 26);
            _spnComensal.TabIndex = 1;
            // 
            // _chkPrecarga
            // 
            _chkPrecarga.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _chkPrecarga.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            _chkPrecarga.Name = "_chkPrecarga";
            _chkPrecarga.Properties.Caption = "Precargar la sugerencia en el cobro (apagada = el campo abre en cero)";
            _chkPrecarga.Size = new System.Drawing.Size(497, 22);
            _chkPrecarga.TabIndex = 5;
            // 
            // _chkEnCuenta
            // 
            _chkEnCuenta.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _chkEnCuenta.Name = "_chkEnCuenta";
            _chkEnCuenta.Properties.Caption = "Imprimir la propina sugerida en la CUENTA (renglón informativo, nunca sumada)";
            _chkEnCuenta.Size = new System.Drawing.Size(497, 22);
            _chkEnCuenta.TabIndex = 6;
            // 
            // lblGr
            // 
            lblGr.Margin = new System.Windows.Forms.Padding(3, 10, 3, 3);
            lblGr.Name = "lblGr";
            lblGr.TabIndex = 7;
            lblGr.Text = "% por categoría (para el modo Por grupo):";
            // 
            // _grid
            // 
            _grid.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.Size = new System.Drawing.Size(497, 260);
            _grid.TabIndex = 8;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
            // 
            // _view
            // 
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = true;
            _view.OptionsView.ShowGroupPanel = false;
            // 
            // _lblAlcance
            // 
            _lblAlcance.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _lblAlcance.Appearance.Options.UseTextOptions = true;
            _lblAlcance.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblAlcance.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblAlcance.Margin = new System.Windows.Forms.Padding(3, 10, 3, 3);
            _lblAlcance.Name = "_lblAlcance";
            _lblAlcance.Size = new System.Drawing.Size(497, 32);
            _lblAlcance.TabIndex = 9;
            _lblAlcance.Text = "Al guardar, lo que cambie se aplica a:";
            // 
            // pnlAlcance
            // 
            pnlAlcance.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            pnlAlcance.Name = "pnlAlcance";
            pnlAlcance.Size = new System.Drawing.Size(497, 30);
            pnlAlcance.TabIndex = 10;
            // 
            // flpPie
            // 
            flpPie.AutoSize = true;
            flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpPie.Controls.Add(btnCancelar);
            flpPie.Controls.Add(btnGuardar);
            flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpPie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpPie.Location = new System.Drawing.Point(0, 420);
            flpPie.Name = "flpPie";
            flpPie.Padding = new System.Windows.Forms.Padding(6, 2, 6, 2);
            flpPie.Size = new System.Drawing.Size(540, 60);
            flpPie.TabIndex = 1;
            // 
            // btnCancelar
            // 
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.Margin = new System.Windows.Forms.Padding(4);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(110, 48);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            // 
            // btnGuardar
            // 
            btnGuardar.Margin = new System.Windows.Forms.Padding(4);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new System.Drawing.Size(120, 48);
            btnGuardar.TabIndex = 0;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += btnGuardar_Click;
            // 
            // FrmPropinaConfig
            // 
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(540, 480);
            Controls.Add(pnlScroll);
            Controls.Add(flpPie);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmPropinaConfig";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Configurar propinas";
            Load += FrmPropinaConfig_Load;
            pnlScroll.ResumeLayout(false);
            pnlScroll.PerformLayout();
            tlpFicha.ResumeLayout(false);
            tlpFicha.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_rgModo.Properties).EndInit();
            flpGlobal.ResumeLayout(false);
            flpGlobal.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_spnGlobal.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_rgBase.Properties).EndInit();
            flpComensal.ResumeLayout(false);
            flpComensal.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_spnComensal.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkPrecarga.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkEnCuenta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_view).EndInit();
            flpPie.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
