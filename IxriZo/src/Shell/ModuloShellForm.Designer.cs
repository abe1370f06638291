#nullable disable
namespace IxriZo.Shell
{
    partial class ModuloShellForm
    {
        private System.ComponentModel.IContainer components;

        /// <summary>Limpia los recursos que se estén usando.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Diseña el contenido del control
        /// </summary>
        private void InitializeComponent()
        {
            _acordeon = new DevExpress.XtraBars.Navigation.AccordionControl();
            _contenido = new DevExpress.XtraEditors.PanelControl();
            _fondo = new DevExpress.XtraEditors.PictureEdit();
            _encabezado = new DevExpress.XtraEditors.PanelControl();
            _titulo = new DevExpress.XtraEditors.LabelControl();
            _aviso = new DevExpress.XtraEditors.LabelControl();
            _btnConfiguracion = new DevExpress.XtraEditors.SimpleButton();
            _btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)_acordeon).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_contenido).BeginInit();
            _contenido.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_fondo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_encabezado).BeginInit();
            _encabezado.SuspendLayout();
            SuspendLayout();
            // 
            // _acordeon
            // 
            _acordeon.AllowItemSelection = true;
            _acordeon.Dock = System.Windows.Forms.DockStyle.Left;
            _acordeon.Location = new System.Drawing.Point(0, 56);
            _acordeon.Name = "_acordeon";
            _acordeon.ScrollBarMode = DevExpress.XtraBars.Navigation.ScrollBarMode.Touch;
            _acordeon.Size = new System.Drawing.Size(240, 644);
            _acordeon.TabIndex = 1;
            // 
            // _contenido
            // 
            _contenido.Controls.Add(_fondo);
            _contenido.Dock = System.Windows.Forms.DockStyle.Fill;
            _contenido.Location = new System.Drawing.Point(240, 56);
            _contenido.Name = "_contenido";
            _contenido.Size = new System.Drawing.Size(860, 644);
            _contenido.TabIndex = 2;
            // 
            // _fondo
            // 
            _fondo.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            _fondo.Dock = System.Windows.Forms.DockStyle.Fill;
            _fondo.Location = new System.Drawing.Point(2, 2);
            _fondo.Name = "_fondo";
            _fondo.Properties.AllowFocused = false;
            _fondo.Properties.ShowMenu = false;
            _fondo.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
            _fondo.Size = new System.Drawing.Size(856, 640);
            _fondo.TabIndex = 0;
            // 
            // _encabezado
            // 
            _encabezado.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            _encabezado.Controls.Add(_titulo);
            _encabezado.Controls.Add(_aviso);
            _encabezado.Controls.Add(_btnConfiguracion);
            _encabezado.Controls.Add(_btnCerrar);
            _encabezado.Dock = System.Windows.Forms.DockStyle.Top;
            _encabezado.Location = new System.Drawing.Point(0, 0);
            _encabezado.Name = "_encabezado";
            _encabezado.Size = new System.Drawing.Size(1100, 56);
            _encabezado.TabIndex = 0;
            // 
            // _titulo
            // 
            _titulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _titulo.Location = new System.Drawing.Point(18, 14);
            _titulo.Name = "_titulo";
            _titulo.Size = new System.Drawing.Size(520, 30);
            _titulo.TabIndex = 0;
            // 
            // _aviso
            // 
            _aviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _aviso.Location = new System.Drawing.Point(20, 46);
            _aviso.Name = "_aviso";
            _aviso.Size = new System.Drawing.Size(900, 18);
            _aviso.TabIndex = 1;
            _aviso.Visible = false;
            // 
            // _btnConfiguracion
            // 
            _btnConfiguracion.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            _btnConfiguracion.Location = new System.Drawing.Point(834, 12);
            _btnConfiguracion.Name = "_btnConfiguracion";
            _btnConfiguracion.Size = new System.Drawing.Size(140, 30);
            _btnConfiguracion.TabIndex = 2;
            _btnConfiguracion.Text = "Configuración";
            _btnConfiguracion.Click += _btnConfiguracion_Click;
            // 
            // _btnCerrar
            // 
            _btnCerrar.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            _btnCerrar.Location = new System.Drawing.Point(982, 12);
            _btnCerrar.Name = "_btnCerrar";
            _btnCerrar.Size = new System.Drawing.Size(100, 30);
            _btnCerrar.TabIndex = 3;
            _btnCerrar.Text = "Cerrar";
            _btnCerrar.Click += _btnCerrar_Click;
            // 
            // ModuloShellForm
            // 
            ClientSize = new System.Drawing.Size(1100, 700);
            Controls.Add(_contenido);
            Controls.Add(_acordeon);
            Controls.Add(_encabezado);
            MinimumSize = new System.Drawing.Size(900, 560);
            Name = "ModuloShellForm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            ((System.ComponentModel.ISupportInitialize)_acordeon).EndInit();
            ((System.ComponentModel.ISupportInitialize)_contenido).EndInit();
            _contenido.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_fondo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_encabezado).EndInit();
            _encabezado.ResumeLayout(false);
            ResumeLayout(false);
        }

        private DevExpress.XtraBars.Navigation.AccordionControl _acordeon;
        private DevExpress.XtraEditors.PanelControl _contenido;
        private DevExpress.XtraEditors.PictureEdit _fondo;
        private DevExpress.XtraEditors.PanelControl _encabezado;
        private DevExpress.XtraEditors.LabelControl _titulo;
        private DevExpress.XtraEditors.LabelControl _aviso;
        private DevExpress.XtraEditors.SimpleButton _btnConfiguracion;
        private DevExpress.XtraEditors.SimpleButton _btnCerrar;
    }
}
