namespace IxriZo.Restaurante
{
    partial class FrmCatalogosReparto
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            tabs = new System.Windows.Forms.TabControl();
            tabRepartidores = new System.Windows.Forms.TabPage();
            _gridRep = new DevExpress.XtraGrid.GridControl();
            _viewRep = new DevExpress.XtraGrid.Views.Grid.GridView();
            flpBarraRep = new System.Windows.Forms.FlowLayoutPanel();
            btnAgregarRep = new DevExpress.XtraEditors.SimpleButton();
            btnGuardarRep = new DevExpress.XtraEditors.SimpleButton();
            tabZonas = new System.Windows.Forms.TabPage();
            _gridZon = new DevExpress.XtraGrid.GridControl();
            _viewZon = new DevExpress.XtraGrid.Views.Grid.GridView();
            flpBarraZon = new System.Windows.Forms.FlowLayoutPanel();
            btnAgregarZon = new DevExpress.XtraEditors.SimpleButton();
            btnGuardarZon = new DevExpress.XtraEditors.SimpleButton();
            tabs.SuspendLayout();
            tabRepartidores.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_gridRep).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_viewRep).BeginInit();
            flpBarraRep.SuspendLayout();
            tabZonas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_gridZon).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_viewZon).BeginInit();
            flpBarraZon.SuspendLayout();
            SuspendLayout();
            // 
            // tabs
            // 
            tabs.Controls.Add(tabRepartidores);
            tabs.Controls.Add(tabZonas);
            tabs.Dock = System.Windows.Forms.DockStyle.Fill;
            tabs.Location = new System.Drawing.Point(0, 0);
            tabs.Name = "tabs";
            tabs.SelectedIndex = 0;
            tabs.Size = new System.Drawing.Size(640, 480);
            tabs.TabIndex = 0;
            // 
            // tabRepartidores
            // 
            tabRepartidores.Controls.Add(_gridRep);
            tabRepartidores.Controls.Add(flpBarraRep);
            tabRepartidores.Location = new System.Drawing.Point(4, 24);
            tabRepartidores.Name = "tabRepartidores";
            tabRepartidores.Size = new System.Drawing.Size(632, 452);
            tabRepartidores.TabIndex = 0;
            tabRepartidores.Text = "Repartidores";
            // 
            // _gridRep
            // 
            _gridRep.Dock = System.Windows.Forms.DockStyle.Fill;
            _gridRep.Location = new System.Drawing.Point(0, 60);
            _gridRep.MainView = _viewRep;
            _gridRep.Name = "_gridRep";
            _gridRep.Size = new System.Drawing.Size(632, 392);
            _gridRep.TabIndex = 1;
            _gridRep.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _viewRep });
            // 
            // _viewRep
            // 
            _viewRep.GridControl = _gridRep;
            _viewRep.Name = "_viewRep";
            _viewRep.OptionsView.ShowGroupPanel = false;
            // 
            // flpBarraRep
            // 
            flpBarraRep.AutoSize = true;
            flpBarraRep.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpBarraRep.Controls.Add(btnAgregarRep);
            flpBarraRep.Controls.Add(btnGuardarRep);
            flpBarraRep.Dock = System.Windows.Forms.DockStyle.Top;
            flpBarraRep.Location = new System.Drawing.Point(0, 0);
            flpBarraRep.Name = "flpBarraRep";
            flpBarraRep.Padding = new System.Windows.Forms.Padding(4);
            flpBarraRep.Size = new System.Drawing.Size(632, 60);
            flpBarraRep.TabIndex = 0;
            // 
            // btnAgregarRep
            // 
            btnAgregarRep.Margin = new System.Windows.Forms.Padding(4);
            btnAgregarRep.Name = "btnAgregarRep";
            btnAgregarRep.Size = new System.Drawing.Size(130, 48);
            btnAgregarRep.TabIndex = 0;
            btnAgregarRep.Text = "➕ Agregar";
            btnAgregarRep.Click += btnAgregarRep_Click;
            // 
            // btnGuardarRep
            // 
            btnGuardarRep.Margin = new System.Windows.Forms.Padding(4);
            btnGuardarRep.Name = "btnGuardarRep";
            btnGuardarRep.Size = new System.Drawing.Size(130, 48);
            btnGuardarRep.TabIndex = 1;
            btnGuardarRep.Text = "💾 Guardar";
            btnGuardarRep.Click += btnGuardarRep_Click;
            // 
            // tabZonas
            // 
            tabZonas.Controls.Add(_gridZon);
            tabZonas.Controls.Add(flpBarraZon);
            tabZonas.Location = new System.Drawing.Point(4, 24);
            tabZonas.Name = "tabZonas";
            tabZonas.Size = new System.Drawing.Size(632, 452);
            tabZonas.TabIndex = 1;
            tabZonas.Text = "Zonas de reparto";
            // 
            // _gridZon
            // 
            _gridZon.Dock = System.Windows.Forms.DockStyle.Fill;
            _gridZon.Location = new System.Drawing.Point(0, 60);
            _gridZon.MainView = _viewZon;
            _gridZon.Name = "_gridZon";
            _gridZon.Size = new System.Drawing.Size(632, 392);
            _gridZon.TabIndex = 1;
            _gridZon.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _viewZon });
            // 
            // _viewZon
            // 
            _viewZon.GridControl = _gridZon;
            _viewZon.Name = "_viewZon";
            _viewZon.OptionsView.ShowGroupPanel = false;
            // 
            // flpBarraZon
            // 
            flpBarraZon.AutoSize = true;
            flpBarraZon.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpBarraZon.Controls.Add(btnAgregarZon);
            flpBarraZon.Controls.Add(btnGuardarZon);
            flpBarraZon.Dock = System.Windows.Forms.DockStyle.Top;
            flpBarraZon.Location = new System.Drawing.Point(0, 0);
            flpBarraZon.Name = "flpBarraZon";
            flpBarraZon.Padding = new System.Windows.Forms.Padding(4);
            flpBarraZon.Size = new System.Drawing.Size(632, 60);
            flpBarraZon.TabIndex = 0;
            // 
            // btnAgregarZon
            // 
            btnAgregarZon.Margin = new System.Windows.Forms.Padding(4);
            btnAgregarZon.Name = "btnAgregarZon";
            btnAgregarZon.Size = new System.Drawing.Size(130, 48);
            btnAgregarZon.TabIndex = 0;
            btnAgregarZon.Text = "➕ Agregar";
            btnAgregarZon.Click += btnAgregarZon_Click;
            // 
            // btnGuardarZon
            // 
            btnGuardarZon.Margin = new System.Windows.Forms.Padding(4);
            btnGuardarZon.Name = "btnGuardarZon";
            btnGuardarZon.Size = new System.Drawing.Size(130, 48);
            btnGuardarZon.TabIndex = 1;
            btnGuardarZon.Text = "💾 Guardar";
            btnGuardarZon.Click += btnGuardarZon_Click;
            // 
            // FrmCatalogosReparto
            // 
            ClientSize = new System.Drawing.Size(640, 480);
            Controls.Add(tabs);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(420, 320);
            Name = "FrmCatalogosReparto";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Catálogos de domicilio";
            Load += FrmCatalogosReparto_Load;
            tabs.ResumeLayout(false);
            tabRepartidores.ResumeLayout(false);
            tabRepartidores.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_gridRep).EndInit();
            ((System.ComponentModel.ISupportInitialize)_viewRep).EndInit();
            flpBarraRep.ResumeLayout(false);
            tabZonas.ResumeLayout(false);
            tabZonas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_gridZon).EndInit();
            ((System.ComponentModel.ISupportInitialize)_viewZon).EndInit();
            flpBarraZon.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.TabControl tabs;
        private System.Windows.Forms.TabPage tabRepartidores;
        private DevExpress.XtraGrid.GridControl _gridRep;
        private DevExpress.XtraGrid.Views.Grid.GridView _viewRep;
        private System.Windows.Forms.FlowLayoutPanel flpBarraRep;
        private DevExpress.XtraEditors.SimpleButton btnAgregarRep;
        private DevExpress.XtraEditors.SimpleButton btnGuardarRep;
        private System.Windows.Forms.TabPage tabZonas;
        private DevExpress.XtraGrid.GridControl _gridZon;
        private DevExpress.XtraGrid.Views.Grid.GridView _viewZon;
        private System.Windows.Forms.FlowLayoutPanel flpBarraZon;
        private DevExpress.XtraEditors.SimpleButton btnAgregarZon;
        private DevExpress.XtraEditors.SimpleButton btnGuardarZon;
    }
}
