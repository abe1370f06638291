namespace IxriZo.Consultas
{
    partial class FrmReporteSinRotacion
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.FlowLayoutPanel barra;
        private DevExpress.XtraEditors.LabelControl lblDias;
        private DevExpress.XtraEditors.SpinEdit _spDias;
        private DevExpress.XtraEditors.CheckEdit _chkNunca;
        private DevExpress.XtraEditors.CheckEdit _chkConExistencia;
        private DevExpress.XtraEditors.LabelControl lblAlmacenes;
        private DevExpress.XtraEditors.CheckedComboBoxEdit _cboAlmacenes;
        private DevExpress.XtraEditors.LabelControl lblVerPor;
        private DevExpress.XtraEditors.ImageComboBoxEdit _cboVerPor;
        private DevExpress.XtraEditors.CheckEdit _chkSoloGruposSinVenta;
        private DevExpress.XtraEditors.SimpleButton btnConsultar;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }

        #region Código generado por el diseñador

        private void InitializeComponent()
        {
            barra = new System.Windows.Forms.FlowLayoutPanel();
            lblDias = new DevExpress.XtraEditors.LabelControl();
            _spDias = new DevExpress.XtraEditors.SpinEdit();
            _chkNunca = new DevExpress.XtraEditors.CheckEdit();
            _chkConExistencia = new DevExpress.XtraEditors.CheckEdit();
            lblAlmacenes = new DevExpress.XtraEditors.LabelControl();
            _cboAlmacenes = new DevExpress.XtraEditors.CheckedComboBoxEdit();
            lblVerPor = new DevExpress.XtraEditors.LabelControl();
            _cboVerPor = new DevExpress.XtraEditors.ImageComboBoxEdit();
            _chkSoloGruposSinVenta = new DevExpress.XtraEditors.CheckEdit();
            btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            barra.SuspendLayout();
            SuspendLayout();
            //
            // barra
            //
            barra.Dock = System.Windows.Forms.DockStyle.Top;
            barra.AutoSize = true;
            barra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            barra.WrapContents = true;
            barra.Padding = new System.Windows.Forms.Padding(10, 8, 10, 8);
            barra.Controls.Add(lblDias);
            barra.Controls.Add(_spDias);
            barra.Controls.Add(_chkNunca);
            barra.Controls.Add(_chkConExistencia);
            barra.Controls.Add(lblAlmacenes);
            barra.Controls.Add(_cboAlmacenes);
            barra.Controls.Add(lblVerPor);
            barra.Controls.Add(_cboVerPor);
            barra.Controls.Add(_chkSoloGruposSinVenta);
            barra.Controls.Add(btnConsultar);
            //
            // lblDias
            //
            lblDias.Text = "Sin venta hace más de (días):";
            lblDias.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            lblDias.Size = new System.Drawing.Size(165, 20);
            lblDias.Margin = new System.Windows.Forms.Padding(0, 5, 5, 5);
            //
            // _spDias
            //
            _spDias.Size = new System.Drawing.Size(70, 24);
            _spDias.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            _spDias.Properties.IsFloatValue = false;
            _spDias.Properties.MinValue = 0M;
            _spDias.Properties.MaxValue = 3650M;
            _spDias.Value = 30M;
            //
            // _chkNunca
            //
            _chkNunca.Size = new System.Drawing.Size(170, 22);
            _chkNunca.Margin = new System.Windows.Forms.Padding(0, 4, 12, 4);
            _chkNunca.Properties.Caption = "Incluir nunca vendidos";
            _chkNunca.EditValue = true;
            //
            // _chkConExistencia
            //
            _chkConExistencia.Size = new System.Drawing.Size(145, 22);
            _chkConExistencia.Margin = new System.Windows.Forms.Padding(0, 4, 12, 4);
            _chkConExistencia.Properties.Caption = "Solo con existencia";
            _chkConExistencia.EditValue = true;
            //
            // lblAlmacenes
            //
            lblAlmacenes.Text = "Almacenes:";
            lblAlmacenes.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            lblAlmacenes.Size = new System.Drawing.Size(68, 20);
            lblAlmacenes.Margin = new System.Windows.Forms.Padding(0, 5, 5, 5);
            //
            // _cboAlmacenes
            //
            _cboAlmacenes.Size = new System.Drawing.Size(260, 24);
            _cboAlmacenes.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            //
            // lblVerPor
            //
            lblVerPor.Text = "Ver por:";
            lblVerPor.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            lblVerPor.Size = new System.Drawing.Size(50, 20);
            lblVerPor.Margin = new System.Windows.Forms.Padding(0, 5, 5, 5);
            //
            // _cboVerPor
            //
            _cboVerPor.Size = new System.Drawing.Size(130, 24);
            _cboVerPor.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            _cboVerPor.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;  // no escriben, eligen
            _cboVerPor.EditValueChanged += CboVerPor_EditValueChanged;
            //
            // _chkSoloGruposSinVenta
            //
            _chkSoloGruposSinVenta.Size = new System.Drawing.Size(200, 22);
            _chkSoloGruposSinVenta.Margin = new System.Windows.Forms.Padding(0, 4, 12, 4);
            _chkSoloGruposSinVenta.Properties.Caption = "Solo grupos sin ninguna venta";
            _chkSoloGruposSinVenta.EditValue = false;
            _chkSoloGruposSinVenta.Enabled = false;   // solo aplica al agrupar
            _chkSoloGruposSinVenta.ToolTip = "Enseña solo los grupos en los que ningún artículo se vendió en esos días. "
                                           + "Basta con que se venda uno para que el grupo entero salga de la lista.";
            //
            // btnConsultar
            //
            btnConsultar.Text = "Consultar";
            btnConsultar.Size = new System.Drawing.Size(110, 26);
            btnConsultar.Margin = new System.Windows.Forms.Padding(0, 2, 0, 2);
            btnConsultar.Appearance.BackColor = System.Drawing.Color.FromArgb(41, 128, 185);
            btnConsultar.Appearance.ForeColor = System.Drawing.Color.White;
            btnConsultar.Appearance.Options.UseBackColor = true;
            btnConsultar.Appearance.Options.UseForeColor = true;
            btnConsultar.Click += BtnConsultar_Click;
            //
            // _grid
            //
            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.MainView = _view;
            _grid.ViewCollection.Add(_view);
            _view.GridControl = _grid;
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsView.ShowFooter = true;
            // 
            // FrmReporteSinRotacion
            // 
            Text = "Productos sin Rotación";
            ClientSize = new System.Drawing.Size(920, 580);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            Controls.Add(_grid);
            Controls.Add(barra);
            Load += FrmReporteSinRotacion_Load;
            barra.ResumeLayout(false);
            barra.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
    }
}
