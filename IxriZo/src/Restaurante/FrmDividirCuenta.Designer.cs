namespace IxriZo.Restaurante
{
    partial class FrmDividirCuenta
    {
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.LabelControl _lblTotal;
        private System.Windows.Forms.TabControl _tabs;
        private System.Windows.Forms.TabPage tabIguales;
        private System.Windows.Forms.TableLayoutPanel tlpIguales;
        private DevExpress.XtraEditors.LabelControl lblNumPartes;
        private DevExpress.XtraEditors.SpinEdit _spnPartes;
        private DevExpress.XtraEditors.LabelControl _lblPorParte;
        private System.Windows.Forms.TabPage tabImporte;
        private DevExpress.XtraGrid.GridControl _gridImp;
        private DevExpress.XtraGrid.Views.Grid.GridView _viewImp;
        private System.Windows.Forms.FlowLayoutPanel flpImporte;
        private DevExpress.XtraEditors.LabelControl lblNumPartesImp;
        private DevExpress.XtraEditors.SpinEdit _spnPartesImp;
        private DevExpress.XtraEditors.LabelControl lblAyudaImp;
        private DevExpress.XtraEditors.LabelControl _lblResumenImp;
        private System.Windows.Forms.TabPage tabLugar;
        private DevExpress.XtraGrid.GridControl _gridLineas;
        private DevExpress.XtraGrid.Views.Grid.GridView _viewLineas;
        private System.Windows.Forms.FlowLayoutPanel flpLugar;
        private DevExpress.XtraEditors.LabelControl lblAyudaLugar;
        private DevExpress.XtraEditors.SimpleButton btnSeparar;
        private DevExpress.XtraEditors.LabelControl _lblResumenLugares;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton _btnCancelar;
        private DevExpress.XtraEditors.SimpleButton _btnConfirmar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _lblTotal = new DevExpress.XtraEditors.LabelControl();
            _tabs = new System.Windows.Forms.TabControl();
            tabIguales = new System.Windows.Forms.TabPage();
            tlpIguales = new System.Windows.Forms.TableLayoutPanel();
            lblNumPartes = new DevExpress.XtraEditors.LabelControl();
            _spnPartes = new DevExpress.XtraEditors.SpinEdit();
            _lblPorParte = new DevExpress.XtraEditors.LabelControl();
            tabImporte = new System.Windows.Forms.TabPage();
            _gridImp = new DevExpress.XtraGrid.GridControl();
            _viewImp = new DevExpress.XtraGrid.Views.Grid.GridView();
            flpImporte = new System.Windows.Forms.FlowLayoutPanel();
            lblNumPartesImp = new DevExpress.XtraEditors.LabelControl();
            _spnPartesImp = new DevExpress.XtraEditors.SpinEdit();
            lblAyudaImp = new DevExpress.XtraEditors.LabelControl();
            _lblResumenImp = new DevExpress.XtraEditors.LabelControl();
            tabLugar = new System.Windows.Forms.TabPage();
            _gridLineas = new DevExpress.XtraGrid.GridControl();
            _viewLineas = new DevExpress.XtraGrid.Views.Grid.GridView();
            flpLugar = new System.Windows.Forms.FlowLayoutPanel();
            lblAyudaLugar = new DevExpress.XtraEditors.LabelControl();
            btnSeparar = new DevExpress.XtraEditors.SimpleButton();
            _lblResumenLugares = new DevExpress.XtraEditors.LabelControl();
            flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            _btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            _btnConfirmar = new DevExpress.XtraEditors.SimpleButton();
            _tabs.SuspendLayout();
            tabIguales.SuspendLayout();
            tlpIguales.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_spnPartes.Properties).BeginInit();
            tabImporte.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_gridImp).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_viewImp).BeginInit();
            flpImporte.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_spnPartesImp.Properties).BeginInit();
            tabLugar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_gridLineas).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_viewLineas).BeginInit();
            flpLugar.SuspendLayout();
            flpBotones.SuspendLayout();
            SuspendLayout();
            // 
            // _lblTotal
            // 
            _lblTotal.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblTotal.Dock = System.Windows.Forms.DockStyle.Top;
            _lblTotal.Location = new System.Drawing.Point(12, 8);
            _lblTotal.Name = "_lblTotal";
            _lblTotal.Size = new System.Drawing.Size(796, 34);
            _lblTotal.TabIndex = 0;
            _lblTotal.Text = "TOTAL COMANDA:";
            // 
            // _tabs
            // 
            _tabs.Controls.Add(tabIguales);
            _tabs.Controls.Add(tabImporte);
            _tabs.Controls.Add(tabLugar);
            _tabs.Dock = System.Windows.Forms.DockStyle.Fill;
            _tabs.Location = new System.Drawing.Point(12, 42);
            _tabs.Name = "_tabs";
            _tabs.SelectedIndex = 0;
            _tabs.Size = new System.Drawing.Size(796, 470);
            _tabs.TabIndex = 1;
            // 
            // tabIguales
            // 
            tabIguales.Controls.Add(tlpIguales);
            tabIguales.Name = "tabIguales";
            tabIguales.Padding = new System.Windows.Forms.Padding(12);
            tabIguales.TabIndex = 0;
            tabIguales.Text = "Partes iguales";
            // 
            // tlpIguales
            // 
            tlpIguales.AutoSize = true;
            tlpIguales.ColumnCount = 2;
            tlpIguales.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpIguales.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpIguales.Controls.Add(lblNumPartes, 0, 0);
            tlpIguales.Controls.Add(_spnPartes, 1, 0);
            tlpIguales.Controls.Add(_lblPorParte, 0, 1);
            tlpIguales.Dock = System.Windows.Forms.DockStyle.Top;
            tlpIguales.Name = "tlpIguales";
            tlpIguales.RowCount = 2;
            tlpIguales.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44F));
            tlpIguales.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 60F));
            tlpIguales.Size = new System.Drawing.Size(764, 104);
            tlpIguales.TabIndex = 0;
            // 
            // lblNumPartes
            // 
            lblNumPartes.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblNumPartes.Name = "lblNumPartes";
            lblNumPartes.TabIndex = 0;
            lblNumPartes.Text = "Número de partes:";
            // 
            // _spnPartes
            // 
            _spnPartes.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _spnPartes.EditValue = (decimal)2;
            _spnPartes.Name = "_spnPartes";
            _spnPartes.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spnPartes.Properties.MaxValue = new decimal(new int[] { 30, 0, 0, 0 });
            _spnPartes.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
            _spnPartes.Size = new System.Drawing.Size(120, 28);
            _spnPartes.TabIndex = 1;
            _spnPartes.EditValueChanged += _spnPartes_EditValueChanged;
            // 
            // _lblPorParte
            // 
            tlpIguales.SetColumnSpan(_lblPorParte, 2);
            _lblPorParte.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblPorParte.Name = "_lblPorParte";
            _lblPorParte.TabIndex = 2;
            // 
            // tabImporte
            // 
            tabImporte.Controls.Add(_gridImp);
            tabImporte.Controls.Add(flpImporte);
            tabImporte.Controls.Add(_lblResumenImp);
            tabImporte.Name = "tabImporte";
            tabImporte.Padding = new System.Windows.Forms.Padding(8);
            tabImporte.TabIndex = 1;
            tabImporte.Text = "Por importe (desigual)";
            // 
            // _gridImp
            // 
            _gridImp.Dock = System.Windows.Forms.DockStyle.Fill;
            _gridImp.MainView = _viewImp;
            _gridImp.Name = "_gridImp";
            _gridImp.TabIndex = 1;
            _gridImp.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _viewImp });
            // 
            // _viewImp
            // 
            _viewImp.GridControl = _gridImp;
            _viewImp.Name = "_viewImp";
            _viewImp.OptionsBehavior.Editable = true;
            _viewImp.OptionsView.ShowGroupPanel = false;
            _viewImp.CellValueChanged += _viewImp_CellValueChanged;
            // 
            // flpImporte
            // 
            flpImporte.AutoSize = true;
            flpImporte.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpImporte.Controls.Add(lblNumPartesImp);
            flpImporte.Controls.Add(_spnPartesImp);
            flpImporte.Controls.Add(lblAyudaImp);
            flpImporte.Dock = System.Windows.Forms.DockStyle.Top;
            flpImporte.Name = "flpImporte";
            flpImporte.TabIndex = 0;
            // 
            // lblNumPartesImp
            // 
            lblNumPartesImp.Margin = new System.Windows.Forms.Padding(3, 9, 3, 3);
            lblNumPartesImp.Name = "lblNumPartesImp";
            lblNumPartesImp.TabIndex = 0;
            lblNumPartesImp.Text = "Número de partes:";
            // 
            // _spnPartesImp
            // 
            _spnPartesImp.EditValue = (decimal)2;
            _spnPartesImp.Name = "_spnPartesImp";
            _spnPartesImp.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spnPartesImp.Properties.MaxValue = new decimal(new int[] { 26, 0, 0, 0 });
            _spnPartesImp.Properties.MinValue = new decimal(new int[] { 2, 0, 0, 0 });
            _spnPartesImp.Size = new System.Drawing.Size(100, 28);
            _spnPartesImp.TabIndex = 1;
            _spnPartesImp.EditValueChanged += _spnPartesImp_EditValueChanged;
            // 
            // lblAyudaImp
            // 
            lblAyudaImp.Margin = new System.Windows.Forms.Padding(12, 9, 3, 3);
            lblAyudaImp.Name = "lblAyudaImp";
            lblAyudaImp.TabIndex = 2;
            lblAyudaImp.Text = "Edite el importe de cada parte; la suma debe cuadrar con el total.";
            // 
            // _lblResumenImp
            // 
            _lblResumenImp.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblResumenImp.Dock = System.Windows.Forms.DockStyle.Bottom;
            _lblResumenImp.Name = "_lblResumenImp";
            _lblResumenImp.Padding = new System.Windows.Forms.Padding(0, 8, 0, 4);
            _lblResumenImp.TabIndex = 2;
            // 
            // tabLugar
            // 
            tabLugar.Controls.Add(_gridLineas);
            tabLugar.Controls.Add(flpLugar);
            tabLugar.Controls.Add(_lblResumenLugares);
            tabLugar.Name = "tabLugar";
            tabLugar.Padding = new System.Windows.Forms.Padding(8);
            tabLugar.TabIndex = 2;
            tabLugar.Text = "Por lugar (asiento)";
            // 
            // _gridLineas
            // 
            _gridLineas.Dock = System.Windows.Forms.DockStyle.Fill;
            _gridLineas.MainView = _viewLineas;
            _gridLineas.Name = "_gridLineas";
            _gridLineas.TabIndex = 1;
            _gridLineas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _viewLineas });
            // 
            // _viewLineas
            // 
            _viewLineas.GridControl = _gridLineas;
            _viewLineas.Name = "_viewLineas";
            _viewLineas.OptionsBehavior.Editable = true;
            _viewLineas.OptionsView.ShowGroupPanel = false;
            _viewLineas.CellValueChanged += _viewLineas_CellValueChanged;
            // 
            // flpLugar
            // 
            flpLugar.AutoSize = true;
            flpLugar.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpLugar.Controls.Add(lblAyudaLugar);
            flpLugar.Controls.Add(btnSeparar);
            flpLugar.Dock = System.Windows.Forms.DockStyle.Top;
            flpLugar.Name = "flpLugar";
            flpLugar.TabIndex = 0;
            // 
            // lblAyudaLugar
            // 
            lblAyudaLugar.Margin = new System.Windows.Forms.Padding(3, 12, 12, 3);
            lblAyudaLugar.Name = "lblAyudaLugar";
            lblAyudaLugar.TabIndex = 0;
            lblAyudaLugar.Text = "Asigne cada línea a un lugar (1, 2, 3...). Doble click para editar.";
            // 
            // btnSeparar
            // 
            btnSeparar.Name = "btnSeparar";
            btnSeparar.Size = new System.Drawing.Size(190, 36);
            btnSeparar.TabIndex = 1;
            btnSeparar.Text = "Separar cantidad…";
            btnSeparar.Click += btnSeparar_Click;
            // 
            // _lblResumenLugares
            // 
            _lblResumenLugares.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblResumenLugares.Dock = System.Windows.Forms.DockStyle.Bottom;
            _lblResumenLugares.Name = "_lblResumenLugares";
            _lblResumenLugares.Padding = new System.Windows.Forms.Padding(0, 8, 0, 4);
            _lblResumenLugares.TabIndex = 2;
            // 
            // flpBotones
            // 
            flpBotones.Controls.Add(_btnCancelar);
            flpBotones.Controls.Add(_btnConfirmar);
            flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpBotones.Location = new System.Drawing.Point(12, 512);
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new System.Windows.Forms.Padding(0, 8, 0, 0);
            flpBotones.Size = new System.Drawing.Size(796, 60);
            flpBotones.TabIndex = 2;
            flpBotones.WrapContents = false;
            // 
            // _btnCancelar
            // 
            _btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            _btnCancelar.Name = "_btnCancelar";
            _btnCancelar.Size = new System.Drawing.Size(120, 48);
            _btnCancelar.TabIndex = 1;
            _btnCancelar.Text = "Cancelar";
            // 
            // _btnConfirmar
            // 
            _btnConfirmar.Name = "_btnConfirmar";
            _btnConfirmar.Size = new System.Drawing.Size(180, 48);
            _btnConfirmar.TabIndex = 0;
            _btnConfirmar.Text = "Aceptar división";
            _btnConfirmar.Click += _btnConfirmar_Click;
            // 
            // FrmDividirCuenta
            // 
            CancelButton = _btnCancelar;
            ClientSize = new System.Drawing.Size(820, 580);
            Controls.Add(_tabs);
            Controls.Add(_lblTotal);
            Controls.Add(flpBotones);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmDividirCuenta";
            Padding = new System.Windows.Forms.Padding(12, 8, 12, 8);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Dividir cuenta";
            Load += FrmDividirCuenta_Load;
            _tabs.ResumeLayout(false);
            tabIguales.ResumeLayout(false);
            tabIguales.PerformLayout();
            tlpIguales.ResumeLayout(false);
            tlpIguales.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_spnPartes.Properties).EndInit();
            tabImporte.ResumeLayout(false);
            tabImporte.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_gridImp).EndInit();
            ((System.ComponentModel.ISupportInitialize)_viewImp).EndInit();
            flpImporte.ResumeLayout(false);
            flpImporte.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_spnPartesImp.Properties).EndInit();
            tabLugar.ResumeLayout(false);
            tabLugar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_gridLineas).EndInit();
            ((System.ComponentModel.ISupportInitialize)_viewLineas).EndInit();
            flpLugar.ResumeLayout(false);
            flpLugar.PerformLayout();
            flpBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
