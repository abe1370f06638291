using DevExpress.Utils;
using DevExpress.XtraEditors;

namespace IxriZo.Ventas
{
    partial class FrmVerificadorPrecios
    {
        /// <summary>
        /// Variable del diseñador requerida.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Limpiar los recursos que se estén utilizando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben desechar; false en caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            raiz = new System.Windows.Forms.TableLayoutPanel();
            _picLogo = new System.Windows.Forms.PictureBox();
            _lblPromos = new LabelControl();
            _lblVolumen = new LabelControl();
            _lblNiveles = new LabelControl();
            _lblPrecio = new LabelControl();
            _lblPrecioCap = new LabelControl();
            _lblClave = new LabelControl();
            _lblNombre = new LabelControl();
            _lblTitulo = new LabelControl();
            _txtCodigo = new TextEdit();
            _lblPie = new LabelControl();
            _timerLogo = new System.Windows.Forms.Timer(components);
            _timerLimpiar = new System.Windows.Forms.Timer(components);

            // Título superior
            _lblTitulo.Appearance.Font = new System.Drawing.Font("Segoe UI", 22F, System.Drawing.FontStyle.Bold);
            _lblTitulo.Appearance.ForeColor = System.Drawing.Color.FromArgb(96, 110, 130);
            _lblTitulo.Appearance.Options.UseFont = true;
            _lblTitulo.Appearance.Options.UseForeColor = true;
            _lblTitulo.Appearance.Options.UseTextOptions = true;
            _lblTitulo.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            _lblTitulo.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _lblTitulo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblTitulo.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblTitulo.Padding = new System.Windows.Forms.Padding(10, 4, 10, 4);
            _lblTitulo.Text = "VERIFICADOR DE PRECIOS";

            // Nombre del producto
            _lblNombre.Appearance.Font = new System.Drawing.Font("Segoe UI", 34F, System.Drawing.FontStyle.Bold);
            _lblNombre.Appearance.ForeColor = System.Drawing.Color.FromArgb(20, 40, 70);
            _lblNombre.Appearance.Options.UseFont = true;
            _lblNombre.Appearance.Options.UseForeColor = true;
            _lblNombre.Appearance.Options.UseTextOptions = true;
            _lblNombre.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            _lblNombre.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _lblNombre.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblNombre.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblNombre.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblNombre.Padding = new System.Windows.Forms.Padding(10, 4, 10, 4);

            // Clave / unidad
            _lblClave.Appearance.Font = new System.Drawing.Font("Segoe UI", 16F, System.Drawing.FontStyle.Regular);
            _lblClave.Appearance.ForeColor = System.Drawing.Color.FromArgb(96, 110, 130);
            _lblClave.Appearance.Options.UseFont = true;
            _lblClave.Appearance.Options.UseForeColor = true;
            _lblClave.Appearance.Options.UseTextOptions = true;
            _lblClave.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            _lblClave.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _lblClave.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblClave.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblClave.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblClave.Padding = new System.Windows.Forms.Padding(10, 4, 10, 4);

            // Caption del precio (TOTAL / PRECIO)
            _lblPrecioCap.Appearance.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold);
            _lblPrecioCap.Appearance.ForeColor = System.Drawing.Color.FromArgb(96, 110, 130);
            _lblPrecioCap.Appearance.Options.UseFont = true;
            _lblPrecioCap.Appearance.Options.UseForeColor = true;
            _lblPrecioCap.Appearance.Options.UseTextOptions = true;
            _lblPrecioCap.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            _lblPrecioCap.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _lblPrecioCap.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblPrecioCap.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblPrecioCap.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblPrecioCap.Padding = new System.Windows.Forms.Padding(10, 4, 10, 4);

            // Precio
            _lblPrecio.Appearance.Font = new System.Drawing.Font("Segoe UI", 80F, System.Drawing.FontStyle.Bold);
            _lblPrecio.Appearance.ForeColor = System.Drawing.Color.FromArgb(46, 139, 63);
            _lblPrecio.Appearance.Options.UseFont = true;
            _lblPrecio.Appearance.Options.UseForeColor = true;
            _lblPrecio.Appearance.Options.UseTextOptions = true;
            _lblPrecio.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            _lblPrecio.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _lblPrecio.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblPrecio.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblPrecio.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblPrecio.Padding = new System.Windows.Forms.Padding(10, 4, 10, 4);

            // Precios por nivel
            _lblNiveles.Appearance.Font = new System.Drawing.Font("Segoe UI", 22F, System.Drawing.FontStyle.Regular);
            _lblNiveles.Appearance.ForeColor = System.Drawing.Color.FromArgb(20, 40, 70);
            _lblNiveles.Appearance.Options.UseFont = true;
            _lblNiveles.Appearance.Options.UseForeColor = true;
            _lblNiveles.Appearance.Options.UseTextOptions = true;
            _lblNiveles.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            _lblNiveles.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _lblNiveles.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblNiveles.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblNiveles.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblNiveles.Padding = new System.Windows.Forms.Padding(10, 4, 10, 4);

            // Volumen
            _lblVolumen.Appearance.Font = new System.Drawing.Font("Segoe UI", 20F, System.Drawing.FontStyle.Regular);
            _lblVolumen.Appearance.ForeColor = System.Drawing.Color.FromArgb(20, 40, 70);
            _lblVolumen.Appearance.Options.UseFont = true;
            _lblVolumen.Appearance.Options.UseForeColor = true;
            _lblVolumen.Appearance.Options.UseTextOptions = true;
            _lblVolumen.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            _lblVolumen.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _lblVolumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblVolumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblVolumen.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblVolumen.Padding = new System.Windows.Forms.Padding(10, 4, 10, 4);

            // Promociones / ofertas
            _lblPromos.Appearance.Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Bold);
            _lblPromos.Appearance.ForeColor = System.Drawing.Color.FromArgb(224, 118, 20);
            _lblPromos.Appearance.Options.UseFont = true;
            _lblPromos.Appearance.Options.UseForeColor = true;
            _lblPromos.Appearance.Options.UseTextOptions = true;
            _lblPromos.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            _lblPromos.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _lblPromos.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblPromos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblPromos.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblPromos.Padding = new System.Windows.Forms.Padding(10, 4, 10, 4);

            // Pie con instrucciones
            _lblPie.Appearance.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular);
            _lblPie.Appearance.ForeColor = System.Drawing.Color.FromArgb(96, 110, 130);
            _lblPie.Appearance.Options.UseFont = true;
            _lblPie.Appearance.Options.UseForeColor = true;
            _lblPie.Appearance.Options.UseTextOptions = true;
            _lblPie.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            _lblPie.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _lblPie.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblPie.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            _lblPie.Padding = new System.Windows.Forms.Padding(10, 4, 10, 4);
            _lblPie.Height = 36;
            _lblPie.Text = "Escanee otro producto  ·  ESC para salir";

            // Campo de escaneo
            _txtCodigo.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold);
            _txtCodigo.Properties.Appearance.Options.UseFont = true;
            _txtCodigo.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            _txtCodigo.Properties.NullValuePrompt = "Escanee o teclee el código y presione Enter";
            _txtCodigo.Dock = System.Windows.Forms.DockStyle.Bottom;
            _txtCodigo.Height = 44;
            _txtCodigo.KeyDown += TxtCodigo_KeyDown;

            // Logo — ocupa toda la altura del raíz mientras no se muestra un producto.
            _picLogo.Dock = System.Windows.Forms.DockStyle.Fill;
            _picLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            _picLogo.BackColor = System.Drawing.Color.Transparent;

            // Timers
            _timerLogo.Tick += TimerLogo_Tick;
            _timerLimpiar.Interval = 12000;
            _timerLimpiar.Tick += TimerLimpiar_Tick;

            // Raíz: una columna con el logo o la información del producto
            raiz.Dock = System.Windows.Forms.DockStyle.Fill;
            raiz.ColumnCount = 1;
            raiz.RowCount = 8;
            raiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 8F));
            raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 17F));
            raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 5F));
            raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 6F));
            raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 23F));
            raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 14F));
            raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 14F));
            raiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 13F));
            raiz.Controls.Add(_picLogo, 0, 0);
            raiz.SetRowSpan(_picLogo, 8);
            raiz.Controls.Add(_lblTitulo, 0, 0);
            raiz.Controls.Add(_lblNombre, 0, 1);
            raiz.Controls.Add(_lblClave, 0, 2);
            raiz.Controls.Add(_lblPrecioCap, 0, 3);
            raiz.Controls.Add(_lblPrecio, 0, 4);
            raiz.Controls.Add(_lblNiveles, 0, 5);
            raiz.Controls.Add(_lblVolumen, 0, 6);
            raiz.Controls.Add(_lblPromos, 0, 7);

            // Form — pantalla completa sobre fondo blanco
            Text = "Verificador de Precios";
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            KeyPreview = true;
            BackColor = System.Drawing.Color.White;
            Controls.Add(raiz);
            Controls.Add(_txtCodigo);
            Controls.Add(_lblPie);
            Resize += FrmVerificadorPrecios_Resize;
            Load += FrmVerificadorPrecios_Load;
            KeyDown += FrmVerificadorPrecios_KeyDown;
            FormClosed += FrmVerificadorPrecios_FormClosed;
        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel raiz;
        private System.Windows.Forms.PictureBox _picLogo;
        private LabelControl _lblPromos;
        private LabelControl _lblVolumen;
        private LabelControl _lblNiveles;
        private LabelControl _lblPrecio;
        private LabelControl _lblPrecioCap;
        private LabelControl _lblClave;
        private LabelControl _lblNombre;
        private LabelControl _lblTitulo;
        private TextEdit _txtCodigo;
        private LabelControl _lblPie;
        private System.Windows.Forms.Timer _timerLogo;
        private System.Windows.Forms.Timer _timerLimpiar;
    }
}
