namespace IxriZo.Restaurante
{
    partial class FrmPagosCaja
    {
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.FlowLayoutPanel flpBarra;
        private DevExpress.XtraEditors.SimpleButton btnCobrar;
        private DevExpress.XtraEditors.SimpleButton btnCobrarMarcadas;
        private DevExpress.XtraEditors.SimpleButton btnReabrir;
        private DevExpress.XtraEditors.SimpleButton btnRefrescar;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            flpBarra = new System.Windows.Forms.FlowLayoutPanel();
            btnCobrar = new DevExpress.XtraEditors.SimpleButton();
            btnCobrarMarcadas = new DevExpress.XtraEditors.SimpleButton();
            btnReabrir = new DevExpress.XtraEditors.SimpleButton();
            btnRefrescar = new DevExpress.XtraEditors.SimpleButton();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            flpBarra.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(_grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_view)).BeginInit();
            SuspendLayout();
            // 
            // flpBarra
            // 
            flpBarra.AutoSize = true;
            flpBarra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpBarra.Controls.Add(btnCobrar);
            flpBarra.Controls.Add(btnCobrarMarcadas);
            flpBarra.Controls.Add(btnReabrir);
            flpBarra.Controls.Add(btnRefrescar);
            flpBarra.Dock = System.Windows.Forms.DockStyle.Top;
            flpBarra.Location = new System.Drawing.Point(0, 0);
            flpBarra.Name = "flpBarra";
            flpBarra.Padding = new System.Windows.Forms.Padding(6, 6, 6, 2);
            flpBarra.Size = new System.Drawing.Size(840, 62);
            flpBarra.TabIndex = 0;
            // 
            // btnCobrar
            // 
            btnCobrar.Margin = new System.Windows.Forms.Padding(4);
            btnCobrar.Name = "btnCobrar";
            btnCobrar.Size = new System.Drawing.Size(170, 48);
            btnCobrar.TabIndex = 0;
            btnCobrar.Text = "💵 Cobrar pedido";
            btnCobrar.Click += btnCobrar_Click;
            // 
            // btnCobrarMarcadas
            // 
            btnCobrarMarcadas.Margin = new System.Windows.Forms.Padding(4);
            btnCobrarMarcadas.Name = "btnCobrarMarcadas";
            btnCobrarMarcadas.Size = new System.Drawing.Size(170, 48);
            btnCobrarMarcadas.TabIndex = 1;
            btnCobrarMarcadas.Text = "💰 Cobrar marcadas";
            btnCobrarMarcadas.Click += btnCobrarMarcadas_Click;
            // 
            // btnReabrir
            // 
            btnReabrir.Margin = new System.Windows.Forms.Padding(4);
            btnReabrir.Name = "btnReabrir";
            btnReabrir.Size = new System.Drawing.Size(170, 48);
            btnReabrir.TabIndex = 2;
            btnReabrir.Text = "🔓 Reabrir cuenta";
            btnReabrir.Click += btnReabrir_Click;
            // 
            // btnRefrescar
            // 
            btnRefrescar.Margin = new System.Windows.Forms.Padding(4);
            btnRefrescar.Name = "btnRefrescar";
            btnRefrescar.Size = new System.Drawing.Size(150, 48);
            btnRefrescar.TabIndex = 3;
            btnRefrescar.Text = "⟳ Refrescar";
            btnRefrescar.Click += btnRefrescar_Click;
            // 
            // _grid
            // 
            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.Location = new System.Drawing.Point(0, 62);
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.Size = new System.Drawing.Size(840, 478);
            _grid.TabIndex = 1;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
            // 
            // _view
            // 
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsSelection.MultiSelect = true;
            _view.OptionsSelection.MultiSelectMode = DevExpress.XtraGrid.Views.Grid.GridMultiSelectMode.CheckBoxRowSelect;
            _view.OptionsView.ShowGroupPanel = false;
            _view.DoubleClick += _view_DoubleClick;
            // 
            // FrmPagosCaja
            // 
            ClientSize = new System.Drawing.Size(840, 540);
            Controls.Add(_grid);
            Controls.Add(flpBarra);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(420, 320);
            Name = "FrmPagosCaja";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Pagos — cuentas pendientes";
            Load += FrmPagosCaja_Load;
            flpBarra.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(_grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_view)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
