/*
 * Shows a borderless, always-on-top notice for platform orders that does not take focus from the
 * active window. Mostrar fills in the texts, picks the accent colour by urgency and places the
 * form in the bottom-right corner of the given work area. It shows the form only if it is hidden.
 * Both buttons hide the notice, and only "Ver órdenes" also raises VerOrdenes.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using IxriZo.Helpers;
using static IxriZo.Helpers.Diseno;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Aviso flotante, no modal, para las órdenes de plataformas. No tiene barra de título
    /// ni roba el foco.
    /// </summary>
    public sealed class FrmAvisoOrdenPlataforma : Form
    {
        private const int WS_EX_NOACTIVATE = 0x08000000; // no toma el foco al mostrarse
        private const int WS_EX_TOOLWINDOW = 0x00000080; // no suma una entrada en la barra de tareas
        /// <summary>
        /// Gap in pixels between the notice and the right and bottom edges of the work area.
        /// </summary>
        private const int Margen = 12;

        private IContainer components;
        private TableLayoutPanel tlpAviso;
        private LabelControl lblTitulo;
        private LabelControl lblDetalle;
        private FlowLayoutPanel pnlBotones;
        private SimpleButton btnOcultar;
        private SimpleButton btnVer;

        /// <summary>
        /// Raised only from btnVer, after the notice is already hidden.
        /// </summary>
        public event EventHandler? VerOrdenes;

        public FrmAvisoOrdenPlataforma()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// The form's own Separador colour shows through its 1-pixel Padding around the docked
        /// tlpAviso, drawing a thin border.
        /// </summary>
        private void ConfigurarUi()
        {
            BackColor = Paleta.Separador;
            tlpAviso.BackColor = Paleta.Superficie;
            pnlBotones.BackColor = Paleta.Superficie;

            Diseno.Rotulo(lblTitulo, Tipo.Realce, Paleta.Naranja);
            Diseno.Rotulo(lblDetalle, Tipo.Cuerpo);

            Diseno.Boton(btnVer, EstiloBoton.Relleno, Paleta.Naranja);
            Diseno.Boton(btnOcultar, EstiloBoton.Neutro);
        }

        // Muestra el aviso sin tomar el foco de la ventana activa.
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                // Adds the two extended styles to whatever the base form already sets.
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
                return cp;
            }
        }

        /// <summary>
        /// Muestra el aviso en la esquina inferior derecha del área de trabajo indicada.
        /// </summary>
        public void Mostrar(string titulo, string detalle, bool urgente, Rectangle areaTrabajo)
        {
            // Calls made after disposal do nothing, so disposed controls are never touched.
            if (IsDisposed)
            {
                return;
            }

            lblTitulo.Text = titulo;
            lblDetalle.Text = detalle;

            // El rojo marca el aviso urgente.
            Color acento = urgente ? Paleta.Rojo : Paleta.Naranja;
            // Reapplied on every call, so a normal notice after an urgent one turns orange again.
            Diseno.Rotulo(lblTitulo, Tipo.Realce, acento);
            Diseno.Boton(btnVer, EstiloBoton.Relleno, acento);

            // Example: work area 0,0,1920,1040 and a 380×150 form give x = 1920−380−12 = 1528 and
            // y = 1040−150−12 = 878; Math.Max keeps the form inside the area's top-left when the
            // area is smaller.
            Location = new Point(
                Math.Max(areaTrabajo.Left, areaTrabajo.Right - Width - Margen),
                Math.Max(areaTrabajo.Top, areaTrabajo.Bottom - Height - Margen));

            // A visible notice is updated and moved in place.
            if (!Visible)
            {
                Show();
            }
        }

        private void btnVer_Click(object sender, EventArgs e)
        {
            // Hides first, so the notice is already gone when handlers run.
            Hide();
            VerOrdenes?.Invoke(this, EventArgs.Empty);
        }

        private void btnOcultar_Click(object sender, EventArgs e)
        {
            Hide();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// pnlBotones flows right to left, so btnOcultar, added first, sits rightmost. The middle
        /// detail row takes all remaining height.
        /// </summary>
        private void InitializeComponent()
        {
            tlpAviso = new TableLayoutPanel();
            lblTitulo = new LabelControl();
            lblDetalle = new LabelControl();
            pnlBotones = new FlowLayoutPanel();
            btnOcultar = new SimpleButton();
            btnVer = new SimpleButton();
            tlpAviso.SuspendLayout();
            pnlBotones.SuspendLayout();
            SuspendLayout();
            // 
            // tlpAviso
            // 
            tlpAviso.ColumnCount = 1;
            tlpAviso.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpAviso.Controls.Add(lblTitulo, 0, 0);
            tlpAviso.Controls.Add(lblDetalle, 0, 1);
            tlpAviso.Controls.Add(pnlBotones, 0, 2);
            tlpAviso.Dock = DockStyle.Fill;
            tlpAviso.Location = new Point(1, 1);
            tlpAviso.Name = "tlpAviso";
            tlpAviso.Padding = new Padding(10, 8, 10, 6);
            tlpAviso.RowCount = 3;
            tlpAviso.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpAviso.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpAviso.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpAviso.Size = new Size(378, 148);
            tlpAviso.TabIndex = 0;
            // 
            // lblTitulo
            // 
            lblTitulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblTitulo.Dock = DockStyle.Fill;
            lblTitulo.Location = new Point(13, 11);
            lblTitulo.Name = "lblTitulo";
            lblTitulo.Size = new Size(352, 16);
            lblTitulo.TabIndex = 0;
            lblTitulo.Text = "Llegó una orden de plataforma";
            // 
            // lblDetalle
            // 
            lblDetalle.Appearance.TextOptions.VAlignment = VertAlignment.Top;
            lblDetalle.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            lblDetalle.Appearance.Options.UseTextOptions = true;
            lblDetalle.AutoSizeMode = LabelAutoSizeMode.None;
            lblDetalle.Dock = DockStyle.Fill;
            lblDetalle.Location = new Point(13, 33);
            lblDetalle.Name = "lblDetalle";
            lblDetalle.Size = new Size(352, 64);
            lblDetalle.TabIndex = 1;
            // 
            // pnlBotones
            // 
            pnlBotones.AutoSize = true;
            pnlBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            pnlBotones.Controls.Add(btnOcultar);
            pnlBotones.Controls.Add(btnVer);
            pnlBotones.Dock = DockStyle.Fill;
            pnlBotones.FlowDirection = FlowDirection.RightToLeft;
            pnlBotones.Location = new Point(10, 100);
            pnlBotones.Margin = new Padding(0);
            pnlBotones.Name = "pnlBotones";
            pnlBotones.Size = new Size(358, 42);
            pnlBotones.TabIndex = 2;
            // 
            // btnOcultar
            // 
            btnOcultar.Location = new Point(265, 5);
            btnOcultar.Margin = new Padding(3, 5, 3, 3);
            btnOcultar.Name = "btnOcultar";
            btnOcultar.Size = new Size(90, 32);
            btnOcultar.TabIndex = 1;
            btnOcultar.Text = "Ocultar";
            btnOcultar.Click += btnOcultar_Click;
            // 
            // btnVer
            // 
            btnVer.Location = new Point(129, 5);
            btnVer.Margin = new Padding(3, 5, 3, 3);
            btnVer.Name = "btnVer";
            btnVer.Size = new Size(130, 32);
            btnVer.TabIndex = 0;
            btnVer.Text = "Ver órdenes";
            btnVer.Click += btnVer_Click;
            // 
            // FrmAvisoOrdenPlataforma
            // 
            ClientSize = new Size(380, 150);
            Controls.Add(tlpAviso);
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmAvisoOrdenPlataforma";
            Padding = new Padding(1);
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = "Órdenes de plataforma";
            TopMost = true;
            tlpAviso.ResumeLayout(false);
            tlpAviso.PerformLayout();
            pnlBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
