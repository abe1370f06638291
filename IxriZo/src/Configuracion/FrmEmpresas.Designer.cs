using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

namespace IxriZo.Configuracion
{
    partial class FrmEmpresas : DevExpress.XtraEditors.XtraForm
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.FlowLayoutPanel flpBarra;
        private DevExpress.XtraEditors.SimpleButton btnNueva;
        private DevExpress.XtraEditors.SimpleButton btnEditar;
        private DevExpress.XtraEditors.SimpleButton btnEliminar;
        private DevExpress.XtraEditors.SimpleButton btnActivar;
        private DevExpress.XtraEditors.SimpleButton btnProbar;
        private DevExpress.XtraEditors.LabelControl lblAyuda;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Grid.GridView view;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            flpBarra = new System.Windows.Forms.FlowLayoutPanel();
            btnNueva = new SimpleButton();
            btnEditar = new SimpleButton();
            btnEliminar = new SimpleButton();
            btnActivar = new SimpleButton();
            btnProbar = new SimpleButton();
            lblAyuda = new LabelControl();
            grid = new DevExpress.XtraGrid.GridControl();
            view = new DevExpress.XtraGrid.Views.Grid.GridView();
            flpBarra.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)view).BeginInit();
            SuspendLayout();
            //
            // flpBarra
            //
            flpBarra.AutoSize = true;
            flpBarra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpBarra.Controls.Add(btnNueva);
            flpBarra.Controls.Add(btnEditar);
            flpBarra.Controls.Add(btnEliminar);
            flpBarra.Controls.Add(btnActivar);
            flpBarra.Controls.Add(btnProbar);
            flpBarra.Dock = System.Windows.Forms.DockStyle.Top;
            flpBarra.Name = "flpBarra";
            flpBarra.Padding = new System.Windows.Forms.Padding(6, 6, 6, 4);
            flpBarra.TabIndex = 0;
            //
            // btnNueva
            //
            btnNueva.Name = "btnNueva";
            btnNueva.Size = new System.Drawing.Size(90, 30);
            btnNueva.TabIndex = 0;
            btnNueva.Text = "Nueva";
            btnNueva.Click += BtnNueva_Click;
            //
            // btnEditar
            //
            btnEditar.Enabled = false;
            btnEditar.Name = "btnEditar";
            btnEditar.Size = new System.Drawing.Size(90, 30);
            btnEditar.TabIndex = 1;
            btnEditar.Text = "Editar";
            btnEditar.Click += BtnEditar_Click;
            //
            // btnEliminar
            //
            btnEliminar.Enabled = false;
            btnEliminar.Name = "btnEliminar";
            btnEliminar.Size = new System.Drawing.Size(90, 30);
            btnEliminar.TabIndex = 2;
            btnEliminar.Text = "Eliminar";
            btnEliminar.Click += BtnEliminar_Click;
            //
            // btnActivar
            //
            btnActivar.Enabled = false;
            btnActivar.Margin = new System.Windows.Forms.Padding(18, 3, 3, 3);
            btnActivar.Name = "btnActivar";
            btnActivar.Size = new System.Drawing.Size(170, 30);
            btnActivar.TabIndex = 3;
            btnActivar.Text = "Establecer como activa";
            btnActivar.Click += BtnActivar_Click;
            //
            // btnProbar
            //
            btnProbar.Enabled = false;
            btnProbar.Name = "btnProbar";
            btnProbar.Size = new System.Drawing.Size(130, 30);
            btnProbar.TabIndex = 4;
            btnProbar.Text = "Probar conexión";
            btnProbar.Click += BtnProbar_Click;
            //
            // lblAyuda
            //
            lblAyuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAyuda.Dock = System.Windows.Forms.DockStyle.Bottom;
            lblAyuda.Name = "lblAyuda";
            lblAyuda.Padding = new System.Windows.Forms.Padding(8, 4, 8, 0);
            lblAyuda.Size = new System.Drawing.Size(860, 24);
            lblAyuda.TabIndex = 2;
            lblAyuda.Text = "La empresa activa (★) es la base de datos que usará la aplicación al iniciar sesión.";
            //
            // grid
            //
            grid.Dock = System.Windows.Forms.DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 1;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
            //
            // view
            //
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowGroupPanel = false;
            view.DoubleClick += view_DoubleClick;
            view.FocusedRowChanged += view_FocusedRowChanged;
            //
            // FrmEmpresas
            //
            ClientSize = new System.Drawing.Size(860, 460);
            Controls.Add(grid);
            Controls.Add(lblAyuda);
            Controls.Add(flpBarra);
            Name = "FrmEmpresas";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Empresas (Multi-empresa)";
            Load += FrmEmpresas_Load;
            flpBarra.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
