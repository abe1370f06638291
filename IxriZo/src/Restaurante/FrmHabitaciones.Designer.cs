namespace IxriZo.Restaurante
{
    partial class FrmHabitaciones
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            flpBarra = new System.Windows.Forms.FlowLayoutPanel();
            btnNuevo = new DevExpress.XtraEditors.SimpleButton();
            btnToggle = new DevExpress.XtraEditors.SimpleButton();
            btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            flpBarra.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
            SuspendLayout();

            // flpBarra
            flpBarra.AutoSize = true;
            flpBarra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpBarra.Controls.Add(btnNuevo);
            flpBarra.Controls.Add(btnToggle);
            flpBarra.Controls.Add(btnCerrar);
            flpBarra.Dock = System.Windows.Forms.DockStyle.Top;
            flpBarra.Location = new System.Drawing.Point(0, 0);
            flpBarra.Name = "flpBarra";
            flpBarra.Padding = new System.Windows.Forms.Padding(4);
            flpBarra.Size = new System.Drawing.Size(560, 64);
            flpBarra.TabIndex = 0;
            // btnNuevo
            btnNuevo.Margin = new System.Windows.Forms.Padding(4);
            btnNuevo.Name = "btnNuevo";
            btnNuevo.Size = new System.Drawing.Size(110, 48);
            btnNuevo.TabIndex = 0;
            btnNuevo.Text = "Nueva";
            btnNuevo.Click += btnNuevo_Click;
            // btnToggle
            btnToggle.Margin = new System.Windows.Forms.Padding(4);
            btnToggle.Name = "btnToggle";
            btnToggle.Size = new System.Drawing.Size(170, 48);
            btnToggle.TabIndex = 1;
            btnToggle.Text = "Activar/desactivar";
            btnToggle.Click += btnToggle_Click;
            // btnCerrar
            btnCerrar.Margin = new System.Windows.Forms.Padding(4);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(110, 48);
            btnCerrar.TabIndex = 2;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            // _grid
            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.Location = new System.Drawing.Point(0, 64);
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.Size = new System.Drawing.Size(560, 356);
            _grid.TabIndex = 1;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
            // _view
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.DoubleClick += _view_DoubleClick;

            // FrmHabitaciones
            ClientSize = new System.Drawing.Size(560, 420);
            Controls.Add(_grid);
            Controls.Add(flpBarra);
            MinimumSize = new System.Drawing.Size(400, 300);
            Name = "FrmHabitaciones";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Catálogo de habitaciones";
            Load += FrmHabitaciones_Load;
            flpBarra.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel flpBarra;
        private DevExpress.XtraEditors.SimpleButton btnNuevo;
        private DevExpress.XtraEditors.SimpleButton btnToggle;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;
    }
}
