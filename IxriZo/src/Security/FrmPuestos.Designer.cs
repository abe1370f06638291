namespace IxriZo.Security
{
    partial class FrmPuestos
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lblAyuda = new DevExpress.XtraEditors.LabelControl();
            splitPrincipal = new DevExpress.XtraEditors.SplitContainerControl();
            tlpIzquierda = new System.Windows.Forms.TableLayoutPanel();
            lblPuestos = new DevExpress.XtraEditors.LabelControl();
            gridPuestos = new DevExpress.XtraGrid.GridControl();
            viewPuestos = new DevExpress.XtraGrid.Views.Grid.GridView();
            colNombre = new DevExpress.XtraGrid.Columns.GridColumn();
            colUsuarios = new DevExpress.XtraGrid.Columns.GridColumn();
            colEstado = new DevExpress.XtraGrid.Columns.GridColumn();
            flpAcciones = new System.Windows.Forms.FlowLayoutPanel();
            btnNuevo = new DevExpress.XtraEditors.SimpleButton();
            btnRenombrar = new DevExpress.XtraEditors.SimpleButton();
            btnActivo = new DevExpress.XtraEditors.SimpleButton();
            btnEliminar = new DevExpress.XtraEditors.SimpleButton();
            tlpDerecha = new System.Windows.Forms.TableLayoutPanel();
            lblNombre = new DevExpress.XtraEditors.LabelControl();
            flpResumen = new System.Windows.Forms.FlowLayoutPanel();
            lblResumen = new DevExpress.XtraEditors.LabelControl();
            btnVerUsuarios = new DevExpress.XtraEditors.SimpleButton();
            flpAviso = new System.Windows.Forms.FlowLayoutPanel();
            lblAviso = new DevExpress.XtraEditors.LabelControl();
            btnAvisoRevisado = new DevExpress.XtraEditors.SimpleButton();
            lblDescripcion = new DevExpress.XtraEditors.LabelControl();
            memoDescripcion = new DevExpress.XtraEditors.MemoEdit();
            permisos = new PermisosPorAreaControl();
            flpPie = new System.Windows.Forms.FlowLayoutPanel();
            btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            btnVerPermisosUsuario = new DevExpress.XtraEditors.SimpleButton();
            lblEstado = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)(splitPrincipal)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(splitPrincipal.Panel1)).BeginInit();
            splitPrincipal.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(splitPrincipal.Panel2)).BeginInit();
            splitPrincipal.Panel2.SuspendLayout();
            splitPrincipal.SuspendLayout();
            tlpIzquierda.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(gridPuestos)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(viewPuestos)).BeginInit();
            flpAcciones.SuspendLayout();
            tlpDerecha.SuspendLayout();
            flpResumen.SuspendLayout();
            flpAviso.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(memoDescripcion.Properties)).BeginInit();
            flpPie.SuspendLayout();
            SuspendLayout();
            // 
            // lblAyuda
            // 
            lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblAyuda.Dock = System.Windows.Forms.DockStyle.Top;
            lblAyuda.Name = "lblAyuda";
            lblAyuda.Padding = new System.Windows.Forms.Padding(12, 10, 12, 6);
            lblAyuda.Text = "Permisos de cada puesto de trabajo. Las excepciones de una persona —lo que tiene por encima o por debajo de su puesto— se capturan en «Usuarios y permisos».";
            // 
            // splitPrincipal
            // 
            splitPrincipal.Dock = System.Windows.Forms.DockStyle.Fill;
            splitPrincipal.FixedPanel = DevExpress.XtraEditors.SplitFixedPanel.Panel1;
            splitPrincipal.Name = "splitPrincipal";
            splitPrincipal.Panel1.Controls.Add(tlpIzquierda);
            splitPrincipal.Panel1.MinSize = 220;
            splitPrincipal.Panel2.Controls.Add(tlpDerecha);
            splitPrincipal.Panel2.MinSize = 420;
            splitPrincipal.SplitterPosition = 290;
            // 
            // tlpIzquierda
            // 
            tlpIzquierda.ColumnCount = 1;
            tlpIzquierda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpIzquierda.Controls.Add(lblPuestos, 0, 0);
            tlpIzquierda.Controls.Add(gridPuestos, 0, 1);
            tlpIzquierda.Controls.Add(flpAcciones, 0, 2);
            tlpIzquierda.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpIzquierda.Name = "tlpIzquierda";
            tlpIzquierda.Padding = new System.Windows.Forms.Padding(8, 4, 4, 4);
            tlpIzquierda.RowCount = 3;
            tlpIzquierda.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpIzquierda.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpIzquierda.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            // 
            // lblPuestos
            // 
            lblPuestos.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            lblPuestos.Appearance.Options.UseFont = true;
            lblPuestos.Name = "lblPuestos";
            lblPuestos.Padding = new System.Windows.Forms.Padding(0, 0, 0, 4);
            lblPuestos.Text = "Puestos";
            // 
            // gridPuestos
            // 
            gridPuestos.Dock = System.Windows.Forms.DockStyle.Fill;
            gridPuestos.MainView = viewPuestos;
            gridPuestos.Name = "gridPuestos";
            gridPuestos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewPuestos });
            // 
            // viewPuestos
            // 
            viewPuestos.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colNombre, colUsuarios, colEstado });
            viewPuestos.GridControl = gridPuestos;
            viewPuestos.Name = "viewPuestos";
            viewPuestos.OptionsBehavior.Editable = false;
            viewPuestos.OptionsCustomization.AllowFilter = false;
            viewPuestos.OptionsCustomization.AllowGroup = false;
            viewPuestos.OptionsCustomization.AllowSort = false;
            viewPuestos.OptionsMenu.EnableColumnMenu = false;
            viewPuestos.OptionsSelection.EnableAppearanceFocusedCell = false;
            viewPuestos.OptionsView.ShowGroupPanel = false;
            viewPuestos.OptionsView.ShowIndicator = false;
            viewPuestos.BeforeLeaveRow += ViewPuestos_BeforeLeaveRow;
            viewPuestos.FocusedRowChanged += ViewPuestos_FocusedRowChanged;
            // 
            // colNombre
            // 
            colNombre.Caption = "Puesto";
            colNombre.FieldName = "Nombre";
            colNombre.Name = "colNombre";
            colNombre.Visible = true;
            colNombre.VisibleIndex = 0;
            // 
            // colUsuarios
            // 
            colUsuarios.Caption = "Usuarios";
            colUsuarios.FieldName = "Usuarios";
            colUsuarios.Name = "colUsuarios";
            colUsuarios.Visible = true;
            colUsuarios.VisibleIndex = 1;
            colUsuarios.Width = 70;
            // 
            // colEstado
            // 
            colEstado.Caption = "Estado";
            colEstado.FieldName = "Estado";
            colEstado.Name = "colEstado";
            colEstado.Visible = true;
            colEstado.VisibleIndex = 2;
            colEstado.Width = 70;
            // 
            // flpAcciones
            // 
            flpAcciones.AutoSize = true;
            flpAcciones.Controls.Add(btnNuevo);
            flpAcciones.Controls.Add(btnRenombrar);
            flpAcciones.Controls.Add(btnActivo);
            flpAcciones.Controls.Add(btnEliminar);
            flpAcciones.Dock = System.Windows.Forms.DockStyle.Fill;
            flpAcciones.Name = "flpAcciones";
            flpAcciones.Padding = new System.Windows.Forms.Padding(0, 4, 0, 0);
            // 
            // btnNuevo
            // 
            btnNuevo.Name = "btnNuevo";
            btnNuevo.Size = new System.Drawing.Size(130, 30);
            btnNuevo.Text = "Nuevo puesto…";
            btnNuevo.Click += BtnNuevo_Click;
            // 
            // btnRenombrar
            // 
            btnRenombrar.Name = "btnRenombrar";
            btnRenombrar.Size = new System.Drawing.Size(130, 30);
            btnRenombrar.Text = "Renombrar…";
            btnRenombrar.Click += BtnRenombrar_Click;
            // 
            // btnActivo
            // 
            btnActivo.Name = "btnActivo";
            btnActivo.Size = new System.Drawing.Size(130, 30);
            btnActivo.Text = "Desactivar";
            btnActivo.Click += BtnActivo_Click;
            // 
            // btnEliminar
            // 
            btnEliminar.Name = "btnEliminar";
            btnEliminar.Size = new System.Drawing.Size(130, 30);
            btnEliminar.Text = "Eliminar";
            btnEliminar.Click += BtnEliminar_Click;
            // 
            // tlpDerecha
            // 
            tlpDerecha.ColumnCount = 1;
            tlpDerecha.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpDerecha.Controls.Add(lblNombre, 0, 0);
            tlpDerecha.Controls.Add(flpResumen, 0, 1);
            tlpDerecha.Controls.Add(flpAviso, 0, 2);
            tlpDerecha.Controls.Add(lblDescripcion, 0, 3);
            tlpDerecha.Controls.Add(memoDescripcion, 0, 4);
            tlpDerecha.Controls.Add(permisos, 0, 5);
            tlpDerecha.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpDerecha.Name = "tlpDerecha";
            tlpDerecha.Padding = new System.Windows.Forms.Padding(4, 4, 8, 4);
            tlpDerecha.RowCount = 6;
            tlpDerecha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpDerecha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpDerecha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpDerecha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpDerecha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 52F));
            tlpDerecha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            // 
            // lblNombre
            // 
            lblNombre.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            lblNombre.Appearance.Options.UseFont = true;
            lblNombre.Name = "lblNombre";
            lblNombre.Padding = new System.Windows.Forms.Padding(0, 0, 0, 2);
            // 
            // flpResumen
            // 
            flpResumen.AutoSize = true;
            flpResumen.Controls.Add(lblResumen);
            flpResumen.Controls.Add(btnVerUsuarios);
            flpResumen.Dock = System.Windows.Forms.DockStyle.Fill;
            flpResumen.Name = "flpResumen";
            // 
            // lblResumen
            // 
            lblResumen.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblResumen.Name = "lblResumen";
            lblResumen.Padding = new System.Windows.Forms.Padding(0, 6, 8, 0);
            // 
            // btnVerUsuarios
            // 
            btnVerUsuarios.Name = "btnVerUsuarios";
            btnVerUsuarios.Size = new System.Drawing.Size(120, 26);
            btnVerUsuarios.Text = "Ver usuarios…";
            btnVerUsuarios.Click += BtnVerUsuarios_Click;
            // 
            // flpAviso
            // 
            flpAviso.AutoSize = true;
            flpAviso.Controls.Add(lblAviso);
            flpAviso.Controls.Add(btnAvisoRevisado);
            flpAviso.Dock = System.Windows.Forms.DockStyle.Fill;
            flpAviso.Name = "flpAviso";
            flpAviso.Padding = new System.Windows.Forms.Padding(6);
            flpAviso.Visible = false;
            // 
            // lblAviso
            // 
            lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblAviso.Name = "lblAviso";
            lblAviso.Size = new System.Drawing.Size(520, 30);
            // 
            // btnAvisoRevisado
            // 
            btnAvisoRevisado.Name = "btnAvisoRevisado";
            btnAvisoRevisado.Size = new System.Drawing.Size(100, 26);
            btnAvisoRevisado.Text = "Revisado";
            btnAvisoRevisado.Click += BtnAvisoRevisado_Click;
            // 
            // lblDescripcion
            // 
            lblDescripcion.Name = "lblDescripcion";
            lblDescripcion.Padding = new System.Windows.Forms.Padding(0, 6, 0, 2);
            lblDescripcion.Text = "Descripción";
            // 
            // memoDescripcion
            // 
            memoDescripcion.Dock = System.Windows.Forms.DockStyle.Fill;
            memoDescripcion.Name = "memoDescripcion";
            memoDescripcion.Properties.MaxLength = 300;
            // 
            // permisos
            // 
            permisos.Dock = System.Windows.Forms.DockStyle.Fill;
            permisos.Name = "permisos";
            permisos.CambiosRealizados += Permisos_CambiosRealizados;
            // 
            // flpPie
            // 
            flpPie.AutoSize = true;
            flpPie.Controls.Add(btnCerrar);
            flpPie.Controls.Add(btnGuardar);
            flpPie.Controls.Add(btnVerPermisosUsuario);
            flpPie.Controls.Add(lblEstado);
            flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpPie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpPie.Name = "flpPie";
            flpPie.Padding = new System.Windows.Forms.Padding(8);
            // 
            // btnCerrar
            // 
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(110, 32);
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += BtnCerrar_Click;
            // 
            // btnGuardar
            // 
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new System.Drawing.Size(110, 32);
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += BtnGuardar_Click;
            // 
            // btnVerPermisosUsuario
            // 
            btnVerPermisosUsuario.Name = "btnVerPermisosUsuario";
            btnVerPermisosUsuario.Size = new System.Drawing.Size(200, 32);
            btnVerPermisosUsuario.Text = "Ver permisos de un usuario…";
            btnVerPermisosUsuario.Click += BtnVerPermisosUsuario_Click;
            // 
            // lblEstado
            // 
            lblEstado.Anchor = System.Windows.Forms.AnchorStyles.Right;
            lblEstado.Name = "lblEstado";
            lblEstado.Padding = new System.Windows.Forms.Padding(0, 8, 12, 0);
            // 
            // FrmPuestos
            // 
            ClientSize = new System.Drawing.Size(1000, 680);
            Controls.Add(splitPrincipal);
            Controls.Add(flpPie);
            Controls.Add(lblAyuda);
            MinimumSize = new System.Drawing.Size(900, 600);
            Name = "FrmPuestos";
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Puestos y permisos";
            FormClosing += FrmPuestos_FormClosing;
            Load += FrmPuestos_Load;
            ((System.ComponentModel.ISupportInitialize)(splitPrincipal.Panel1)).EndInit();
            splitPrincipal.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(splitPrincipal.Panel2)).EndInit();
            splitPrincipal.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(splitPrincipal)).EndInit();
            splitPrincipal.ResumeLayout(false);
            tlpIzquierda.ResumeLayout(false);
            tlpIzquierda.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(gridPuestos)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(viewPuestos)).EndInit();
            flpAcciones.ResumeLayout(false);
            tlpDerecha.ResumeLayout(false);
            tlpDerecha.PerformLayout();
            flpResumen.ResumeLayout(false);
            flpResumen.PerformLayout();
            flpAviso.ResumeLayout(false);
            flpAviso.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(memoDescripcion.Properties)).EndInit();
            flpPie.ResumeLayout(false);
            flpPie.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        private DevExpress.XtraEditors.LabelControl lblAyuda;
        private DevExpress.XtraEditors.SplitContainerControl splitPrincipal;
        private System.Windows.Forms.TableLayoutPanel tlpIzquierda;
        private DevExpress.XtraEditors.LabelControl lblPuestos;
        private DevExpress.XtraGrid.GridControl gridPuestos;
        private DevExpress.XtraGrid.Views.Grid.GridView viewPuestos;
        private DevExpress.XtraGrid.Columns.GridColumn colNombre;
        private DevExpress.XtraGrid.Columns.GridColumn colUsuarios;
        private DevExpress.XtraGrid.Columns.GridColumn colEstado;
        private System.Windows.Forms.FlowLayoutPanel flpAcciones;
        private DevExpress.XtraEditors.SimpleButton btnNuevo;
        private DevExpress.XtraEditors.SimpleButton btnRenombrar;
        private DevExpress.XtraEditors.SimpleButton btnActivo;
        private DevExpress.XtraEditors.SimpleButton btnEliminar;
        private System.Windows.Forms.TableLayoutPanel tlpDerecha;
        private DevExpress.XtraEditors.LabelControl lblNombre;
        private System.Windows.Forms.FlowLayoutPanel flpResumen;
        private DevExpress.XtraEditors.LabelControl lblResumen;
        private DevExpress.XtraEditors.SimpleButton btnVerUsuarios;
        private System.Windows.Forms.FlowLayoutPanel flpAviso;
        private DevExpress.XtraEditors.LabelControl lblAviso;
        private DevExpress.XtraEditors.SimpleButton btnAvisoRevisado;
        private DevExpress.XtraEditors.LabelControl lblDescripcion;
        private DevExpress.XtraEditors.MemoEdit memoDescripcion;
        private PermisosPorAreaControl permisos;
        private System.Windows.Forms.FlowLayoutPanel flpPie;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraEditors.SimpleButton btnGuardar;
        private DevExpress.XtraEditors.SimpleButton btnVerPermisosUsuario;
        private DevExpress.XtraEditors.LabelControl lblEstado;
    }
}
