namespace IxriZo.Restaurante
{
    partial class FrmPedidosSinMesa
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.FlowLayoutPanel flpCanales;
        private DevExpress.XtraEditors.SimpleButton btnLlevar;
        private DevExpress.XtraEditors.SimpleButton btnDomicilio;
        private System.Windows.Forms.FlowLayoutPanel flpAcciones;
        private DevExpress.XtraEditors.SimpleButton btnAbrir;
        private DevExpress.XtraEditors.SimpleButton btnRefrescar;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            flpCanales = new System.Windows.Forms.FlowLayoutPanel();
            btnLlevar = new DevExpress.XtraEditors.SimpleButton();
            btnDomicilio = new DevExpress.XtraEditors.SimpleButton();
            flpAcciones = new System.Windows.Forms.FlowLayoutPanel();
            btnAbrir = new DevExpress.XtraEditors.SimpleButton();
            btnRefrescar = new DevExpress.XtraEditors.SimpleButton();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            flpCanales.SuspendLayout();
            flpAcciones.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
            SuspendLayout();
            //
            // flpCanales
            //
            flpCanales.AutoSize = true;
            flpCanales.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpCanales.Controls.Add(btnLlevar);
            flpCanales.Controls.Add(btnDomicilio);
            flpCanales.Dock = System.Windows.Forms.DockStyle.Top;
            flpCanales.Location = new System.Drawing.Point(0, 0);
            flpCanales.Name = "flpCanales";
            flpCanales.Padding = new System.Windows.Forms.Padding(6, 6, 6, 2);
            flpCanales.Size = new System.Drawing.Size(820, 64);
            flpCanales.TabIndex = 0;
            //
            // flpAcciones
            //
            flpAcciones.AutoSize = true;
            flpAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpAcciones.Controls.Add(btnAbrir);
            flpAcciones.Controls.Add(btnRefrescar);
            flpAcciones.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpAcciones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpAcciones.Location = new System.Drawing.Point(0, 458);
            flpAcciones.Name = "flpAcciones";
            flpAcciones.Padding = new System.Windows.Forms.Padding(6, 2, 6, 6);
            flpAcciones.Size = new System.Drawing.Size(820, 62);
            flpAcciones.TabIndex = 2;
            //
            // btnLlevar
            //
            btnLlevar.Margin = new System.Windows.Forms.Padding(4);
            btnLlevar.Name = "btnLlevar";
            btnLlevar.Size = new System.Drawing.Size(140, 48);
            btnLlevar.TabIndex = 0;
            btnLlevar.Text = "➕ Para llevar";
            btnLlevar.Click += btnLlevar_Click;
            //
            // btnDomicilio
            //
            btnDomicilio.Margin = new System.Windows.Forms.Padding(4);
            btnDomicilio.Name = "btnDomicilio";
            btnDomicilio.Size = new System.Drawing.Size(140, 48);
            btnDomicilio.TabIndex = 1;
            btnDomicilio.Text = "➕ Domicilio";
            btnDomicilio.Click += btnDomicilio_Click;
            //
            // btnAbrir
            //
            btnAbrir.Margin = new System.Windows.Forms.Padding(4);
            btnAbrir.Name = "btnAbrir";
            btnAbrir.Size = new System.Drawing.Size(150, 48);
            btnAbrir.TabIndex = 0;
            btnAbrir.Text = "Abrir pedido";
            btnAbrir.Click += btnAbrir_Click;
            //
            // btnRefrescar
            //
            btnRefrescar.Margin = new System.Windows.Forms.Padding(4);
            btnRefrescar.Name = "btnRefrescar";
            btnRefrescar.Size = new System.Drawing.Size(140, 48);
            btnRefrescar.TabIndex = 1;
            btnRefrescar.Text = "⟳ Refrescar";
            btnRefrescar.Click += btnRefrescar_Click;
            //
            // _grid
            //
            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.Location = new System.Drawing.Point(0, 64);
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.Size = new System.Drawing.Size(820, 394);
            _grid.TabIndex = 1;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
            //
            // _view
            //
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.DoubleClick += _view_DoubleClick;
            //
            // FrmPedidosSinMesa
            //
            ClientSize = new System.Drawing.Size(820, 520);
            Controls.Add(_grid);
            Controls.Add(flpCanales);
            Controls.Add(flpAcciones);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(420, 320);
            Name = "FrmPedidosSinMesa";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Pedidos para llevar / domicilio";
            Load += FrmPedidosSinMesa_Load;
            flpAcciones.ResumeLayout(false);
            flpCanales.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
