namespace IxriZo.Restaurante
{
    partial class FrmEditarKit
    {
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.LabelControl lblHeader;
        private DevExpress.XtraEditors.LabelControl lblHint;
        private System.Windows.Forms.FlowLayoutPanel flpBarra;
        private DevExpress.XtraEditors.SimpleButton btnAgregar;
        private DevExpress.XtraEditors.SimpleButton btnEditar;
        private DevExpress.XtraEditors.SimpleButton btnBorrar;
        private DevExpress.XtraEditors.SimpleButton btnSubir;
        private DevExpress.XtraEditors.SimpleButton btnBajar;
        private DevExpress.XtraEditors.SimpleButton btnCambios;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblHeader = new DevExpress.XtraEditors.LabelControl();
            this.lblHint = new DevExpress.XtraEditors.LabelControl();
            this.flpBarra = new System.Windows.Forms.FlowLayoutPanel();
            this.btnAgregar = new DevExpress.XtraEditors.SimpleButton();
            this.btnEditar = new DevExpress.XtraEditors.SimpleButton();
            this.btnBorrar = new DevExpress.XtraEditors.SimpleButton();
            this.btnSubir = new DevExpress.XtraEditors.SimpleButton();
            this.btnBajar = new DevExpress.XtraEditors.SimpleButton();
            this.btnCambios = new DevExpress.XtraEditors.SimpleButton();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this._grid = new DevExpress.XtraGrid.GridControl();
            this._view = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.flpBarra.SuspendLayout();
            this._grid.BeginInit();
            this._view.BeginInit();
            this.SuspendLayout();

            // lblHeader
            this.lblHeader.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblHeader.Name = "lblHeader";
            this.lblHeader.Padding = new System.Windows.Forms.Padding(12, 8, 12, 2);
            this.lblHeader.Size = new System.Drawing.Size(780, 30);
            this.lblHeader.TabIndex = 0;
            this.lblHeader.Text = "Kit:";

            // lblHint
            this.lblHint.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblHint.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblHint.Name = "lblHint";
            this.lblHint.Padding = new System.Windows.Forms.Padding(12, 0, 12, 4);
            this.lblHint.Size = new System.Drawing.Size(780, 22);
            this.lblHint.TabIndex = 1;
            this.lblHint.Text = "Al elegir este artículo en la comanda, el sistema preguntará UN componente de cada categoría listada abajo.";

            // flpBarra
            this.flpBarra.AutoSize = true;
            this.flpBarra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpBarra.Controls.Add(this.btnAgregar);
            this.flpBarra.Controls.Add(this.btnEditar);
            this.flpBarra.Controls.Add(this.btnBorrar);
            this.flpBarra.Controls.Add(this.btnSubir);
            this.flpBarra.Controls.Add(this.btnBajar);
            this.flpBarra.Controls.Add(this.btnCambios);
            this.flpBarra.Controls.Add(this.btnCerrar);
            this.flpBarra.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpBarra.Name = "flpBarra";
            this.flpBarra.Padding = new System.Windows.Forms.Padding(8, 2, 8, 2);
            this.flpBarra.Size = new System.Drawing.Size(780, 52);
            this.flpBarra.TabIndex = 2;

            // Botones de la barra
            this.btnAgregar.Name = "btnAgregar"; this.btnAgregar.Size = new System.Drawing.Size(120, 40);
            this.btnAgregar.TabIndex = 0; this.btnAgregar.Text = "Agregar slot";
            this.btnAgregar.Click += new System.EventHandler(this.btnAgregar_Click);
            this.btnEditar.Name = "btnEditar"; this.btnEditar.Size = new System.Drawing.Size(90, 40);
            this.btnEditar.TabIndex = 1; this.btnEditar.Text = "Editar";
            this.btnEditar.Click += new System.EventHandler(this.btnEditar_Click);
            this.btnBorrar.Name = "btnBorrar"; this.btnBorrar.Size = new System.Drawing.Size(90, 40);
            this.btnBorrar.TabIndex = 2; this.btnBorrar.Text = "Borrar";
            this.btnBorrar.Click += new System.EventHandler(this.btnBorrar_Click);
            this.btnSubir.Name = "btnSubir"; this.btnSubir.Size = new System.Drawing.Size(80, 40);
            this.btnSubir.TabIndex = 3; this.btnSubir.Text = "Subir";
            this.btnSubir.Click += new System.EventHandler(this.btnSubir_Click);
            this.btnBajar.Name = "btnBajar"; this.btnBajar.Size = new System.Drawing.Size(80, 40);
            this.btnBajar.TabIndex = 4; this.btnBajar.Text = "Bajar";
            this.btnBajar.Click += new System.EventHandler(this.btnBajar_Click);
            this.btnCambios.Name = "btnCambios"; this.btnCambios.Size = new System.Drawing.Size(170, 40);
            this.btnCambios.TabIndex = 5; this.btnCambios.Text = "Cambios permitidos…";
            this.btnCambios.Click += new System.EventHandler(this.btnCambios_Click);
            this.btnCerrar.Name = "btnCerrar"; this.btnCerrar.Size = new System.Drawing.Size(90, 40);
            this.btnCerrar.TabIndex = 6; this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);

            // _grid / _view
            this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grid.MainView = this._view;
            this._grid.Name = "_grid";
            this._grid.TabIndex = 3;
            this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._view });
            this._view.GridControl = this._grid;
            this._view.Name = "_view";
            this._view.OptionsBehavior.Editable = false;
            this._view.OptionsView.ShowGroupPanel = false;
            this._view.DoubleClick += new System.EventHandler(this._view_DoubleClick);

            // FrmEditarKit
            this.ClientSize = new System.Drawing.Size(780, 480);
            this.Controls.Add(this._grid);
            this.Controls.Add(this.flpBarra);
            this.Controls.Add(this.lblHint);
            this.Controls.Add(this.lblHeader);
            this.MinimumSize = new System.Drawing.Size(420, 300);
            this.Name = "FrmEditarKit";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Componentes del kit";
            this.Load += new System.EventHandler(this.FrmEditarKit_Load);
            this.flpBarra.ResumeLayout(false);
            this._grid.EndInit();
            this._view.EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
