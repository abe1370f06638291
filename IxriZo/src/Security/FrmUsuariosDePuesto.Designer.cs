namespace IxriZo.Security
{
    partial class FrmUsuariosDePuesto
    {
        private System.ComponentModel.IContainer components = null;

        private DevExpress.XtraEditors.LabelControl lblTitulo;
        private DevExpress.XtraGrid.GridControl gridUsuarios;
        private DevExpress.XtraGrid.Views.Grid.GridView viewUsuarios;
        private DevExpress.XtraGrid.Columns.GridColumn colUsuario;
        private DevExpress.XtraGrid.Columns.GridColumn colNombre;
        private DevExpress.XtraGrid.Columns.GridColumn colEstado;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lblTitulo = new DevExpress.XtraEditors.LabelControl();
            gridUsuarios = new DevExpress.XtraGrid.GridControl();
            viewUsuarios = new DevExpress.XtraGrid.Views.Grid.GridView();
            colUsuario = new DevExpress.XtraGrid.Columns.GridColumn();
            colNombre = new DevExpress.XtraGrid.Columns.GridColumn();
            colEstado = new DevExpress.XtraGrid.Columns.GridColumn();
            flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)gridUsuarios).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewUsuarios).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();
            // 
            // lblTitulo
            // 
            lblTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblTitulo.Dock = System.Windows.Forms.DockStyle.Top;
            lblTitulo.Name = "lblTitulo";
            lblTitulo.Padding = new System.Windows.Forms.Padding(12, 10, 12, 6);
            // 
            // gridUsuarios
            // 
            gridUsuarios.Dock = System.Windows.Forms.DockStyle.Fill;
            gridUsuarios.MainView = viewUsuarios;
            gridUsuarios.Name = "gridUsuarios";
            gridUsuarios.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewUsuarios });
            // 
            // viewUsuarios
            // 
            viewUsuarios.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colUsuario, colNombre, colEstado });
            viewUsuarios.GridControl = gridUsuarios;
            viewUsuarios.Name = "viewUsuarios";
            viewUsuarios.OptionsBehavior.Editable = false;
            viewUsuarios.OptionsView.ShowGroupPanel = false;
            // 
            // colUsuario
            // 
            colUsuario.Caption = "Usuario";
            colUsuario.FieldName = "Usuario";
            colUsuario.Name = "colUsuario";
            colUsuario.Visible = true;
            colUsuario.VisibleIndex = 0;
            // 
            // colNombre
            // 
            colNombre.Caption = "Nombre";
            colNombre.FieldName = "Nombre";
            colNombre.Name = "colNombre";
            colNombre.Visible = true;
            colNombre.VisibleIndex = 1;
            // 
            // colEstado
            // 
            colEstado.Caption = "Estado";
            colEstado.FieldName = "Estado";
            colEstado.Name = "colEstado";
            colEstado.Visible = true;
            colEstado.VisibleIndex = 2;
            // 
            // flpBotones
            // 
            flpBotones.AutoSize = true;
            flpBotones.Controls.Add(btnCerrar);
            flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new System.Windows.Forms.Padding(8);
            // 
            // btnCerrar
            // 
            btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(110, 32);
            btnCerrar.Text = "Cerrar";
            // 
            // FrmUsuariosDePuesto
            // 
            CancelButton = btnCerrar;
            ClientSize = new System.Drawing.Size(560, 420);
            Controls.Add(gridUsuarios);
            Controls.Add(flpBotones);
            Controls.Add(lblTitulo);
            MinimizeBox = false;
            Name = "FrmUsuariosDePuesto";
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Usuarios con este puesto";
            ((System.ComponentModel.ISupportInitialize)gridUsuarios).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewUsuarios).EndInit();
            flpBotones.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
