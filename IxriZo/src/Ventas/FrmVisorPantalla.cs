using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using IxriZo.Core.Dispositivos;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Visor de pantalla de área de cliente (pantalla secundaria): muestra en VIVO
    /// el ticket que el cajero va construyendo y el total, para que el cliente lo
    /// vea conforme capturan artículos y se hacen descuentos.
    ///
    /// Ventana sin borde, fuera de la barra de tareas, siempre encima, marcada como
    /// ventana de herramienta y sin activarse. Cuando el ticket está vacío pasa a
    /// modo reposo y muestra el logo del negocio o, si no hay logo, el nombre del
    /// negocio como marca de respaldo.
    /// </summary>
    internal sealed class FrmVisorPantalla : Form
    {
        /// <summary>
        /// WS_EX_NOACTIVATE keeps clicks on the display from taking focus from the sales window;
        /// WS_EX_TOOLWINDOW keeps it out of Alt+Tab.
        /// </summary>
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer tmrLatido;

        private List<RenglonVisor> _renglones = new List<RenglonVisor>();
        private string _total = "0.00";
        private string _etiquetaTotal = "TOTAL A PAGAR";
        private string _subtitulo = string.Empty;
        private string _tituloNegocio = string.Empty;
        // Imagen mostrada en modo reposo (logo del negocio). Cuando es null se pinta
        // el título de texto de respaldo (sin logo configurado).
        private Image _imagenReposo;

        // Latido cada segundo: refresca el estado de los dispositivos ligados al
        // ticket en curso (p. ej. la PINPAD pasa de "LISTO" a "PAGO APROBADO").
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public Action AlLatido { get; set; }

        /// <summary>
        /// A failure in the callback is logged and swallowed so the one-second timer keeps ticking.
        /// </summary>
        private void TmrLatido_Tick(object sender, EventArgs e)
        {
            try { AlLatido?.Invoke(); }
            catch (Exception ex) { Helpers.AppLogger.Debug("[VISOR] latido: " + ex.Message); }
        }

        public FrmVisorPantalla()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            tmrLatido = new System.Windows.Forms.Timer(components);
            SuspendLayout();
            tmrLatido.Interval = 1000;
            tmrLatido.Tick += new EventHandler(TmrLatido_Tick);
            ClientSize = new Size(800, 450);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            Name = "FrmVisorPantalla";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ResumeLayout(false);
        }

        private void ConfigurarUi()
        {
            // Fondo oscuro y pintura propia con doble buffer para que el visor no
            // parpadee; se repinta completo al cambiar de tamaño.
            BackColor = Color.FromArgb(0x12, 0x16, 0x1E);
            // With AllPaintingInWmPaint and UserPaint all drawing happens in OnPaint, which clears
            // to BackColor first.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            tmrLatido.Start();
        }

        // No se activa al mostrarse, para no robarle el foco a la ventana de venta.
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WS_EX_NOACTIVATE
                          | WS_EX_TOOLWINDOW;
                return cp;
            }
        }

        /// <summary>Título (negocio/cajero) que se muestra en modo reposo sin logo.</summary>
        public void FijarTitulo(string titulo)
        {
            _tituloNegocio = titulo?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Imagen de reposo (logo del negocio). El visor la centra y la escala
        /// para que quepa, manteniendo las proporciones. La imagen anterior se
        /// libera al reemplazarla. Null = volver al título de texto de respaldo.
        /// </summary>
        public void FijarImagenReposo(Image img)
        {
            // Passing the same instance again must return early, or it would be disposed while
            // still in use.
            if (ReferenceEquals(_imagenReposo, img)) return;
            var anterior = _imagenReposo;
            _imagenReposo = img;
            // Se libera la anterior, que ya no se usa.
            try { anterior?.Dispose(); } catch { }
            Invalidate();
        }

        /// <summary>
        /// Cuántos renglones de artículo caben en el área de captura (entre el
        /// encabezado y el pie con el total). Si el ticket los excede, el visor
        /// muestra los renglones más recientes y conserva el total visible.
        /// </summary>
        public int RenglonesQueCaben => Math.Max(1,
            (ClientSize.Height - AltoEncabezado - AltoPie) / AltoRenglon);

        /// <summary>
        /// Actualiza el ticket y el total. El visor guarda la lista entera; al
        /// pintar decide qué ventana de renglones es visible.
        /// </summary>
        public void Mostrar(List<RenglonVisor> renglones, string total, string etiquetaTotal, string subtitulo)
        {
            // The list reference is kept, not copied; later changes by the caller show on the next
            // repaint.
            _renglones = renglones ?? new List<RenglonVisor>();
            _total = total ?? "0.00";
            _etiquetaTotal = string.IsNullOrWhiteSpace(etiquetaTotal) ? "TOTAL A PAGAR" : etiquetaTotal;
            _subtitulo = subtitulo ?? string.Empty;
            Invalidate();
        }

        /// <summary>Apaga el ticket y entra a modo reposo (bienvenida).</summary>
        public void Reposo()
        {
            _renglones = new List<RenglonVisor>();
            // The total is cleared but the label is kept; OnPaint shows idle mode based only on
            // the line count.
            _total = string.Empty;
            _subtitulo = string.Empty;
            Invalidate();
        }

        // Todas las métricas visibles escalan con la altura del visor, para que a
        // resolución baja el layout conserve sus proporciones — los renglones que
        // no caben se omiten por la guarda de alto en PintarRenglones.
        private int AltoEncabezado => Math.Max(48, ClientSize.Height / 12);
        /// <summary>
        /// Each metric has a floor so small windows stay legible; e.g. at 450 px the footer is
        /// max(90, 90) = 90.
        /// </summary>
        private int AltoPie => Math.Max(90, ClientSize.Height / 5);
        private int AltoRenglon => Math.Max(26, ClientSize.Height / 22);
        private float PtRenglon => Math.Max(11f, ClientSize.Height / 46f);
        private float PtTotal => Math.Max(30f, ClientSize.Height / 11f);
        private float PtEncabezado => Math.Max(12f, ClientSize.Height / 40f);

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.Clear(BackColor);

            // Idle mode depends only on the line count, so a non-empty total with no lines still
            // shows the idle screen.
            if (VisorPantalla.EnReposo(_renglones.Count))
            {
                PintarReposo(g);
                return;
            }

            PintarEncabezado(g);
            PintarRenglones(g);
            PintarPie(g);
        }

        private void PintarReposo(Graphics g)
        {
            // Logo del negocio a pantalla completa, manteniendo proporciones y
            // sin estirarlo.
            if (_imagenReposo != null)
            {
                // The smaller ratio fits the whole image without distortion; e.g. 800x450 client
                // with a 400x400 logo gives scale 1.125, drawn 450x450 at x=175.
                float escala = Math.Min(
                    (float)ClientSize.Width / _imagenReposo.Width,
                    (float)ClientSize.Height / _imagenReposo.Height);
                int ancho = (int)(_imagenReposo.Width * escala);
                int alto = (int)(_imagenReposo.Height * escala);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(_imagenReposo,
                    (ClientSize.Width - ancho) / 2,
                    (ClientSize.Height - alto) / 2,
                    ancho, alto);
                return;
            }

            // Sin logo configurado, marca de respaldo con el nombre del negocio.
            if (_tituloNegocio.Length == 0)
                return;

            // The brush alpha of 120 renders the fallback name as a muted watermark.
            using var fuenteReposo = IxriZo.Ventas.TemaTouch.Fuente(
                Math.Max(24f, ClientSize.Height / 14f), true);
            using var br = new SolidBrush(Color.FromArgb(120, 200, 220, 255));
            var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(_tituloNegocio, fuenteReposo, br, new RectangleF(0, 0, ClientSize.Width, ClientSize.Height), fmt);
        }

        private void PintarEncabezado(Graphics g)
        {
            int h = AltoEncabezado;
            using (var br = new SolidBrush(Color.FromArgb(0x1C, 0x24, 0x32)))
                g.FillRectangle(br, 0, 0, ClientSize.Width, h);

            using var fuenteTitulo = new Font("Segoe UI Semibold", PtEncabezado, FontStyle.Bold);
            using var brTitulo = new SolidBrush(Color.FromArgb(0xC8, 0xD7, 0xF0));
            var fmtIzq = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            int[] col = Columnas();
            // Each column's text box ends 8 px before the next column starts, leaving a gap
            // between columns.
            g.DrawString("ARTÍCULO", fuenteTitulo, brTitulo, new RectangleF(col[0], 0, col[1] - col[0] - 8, h), fmtIzq);
            // Los encabezados numéricos se alinean a la derecha, igual que los montos de abajo.
            var fmtDer = new StringFormat(fmtIzq) { Alignment = StringAlignment.Far };
            g.DrawString("CANT.", fuenteTitulo, brTitulo, new RectangleF(col[1], 0, col[2] - col[1] - 8, h), fmtDer);
            g.DrawString("P. UNIT.", fuenteTitulo, brTitulo, new RectangleF(col[2], 0, col[3] - col[2] - 8, h), fmtDer);
            g.DrawString("DESC.", fuenteTitulo, brTitulo, new RectangleF(col[3], 0, col[4] - col[3] - 8, h), fmtDer);
            g.DrawString("IMPORTE", fuenteTitulo, brTitulo, new RectangleF(col[4], 0, ClientSize.Width - col[4] - 16, h), fmtDer);
        }

        /// <summary>
        /// Fractions of the width: e.g. at 800 px the columns start at 16, 416, 512, 624 and 688.
        /// </summary>
        private int[] Columnas()
        {
            // x de cada columna, proporcional al ancho del visor.
            int w = ClientSize.Width;
            int x0 = 16;
            int x1 = (int)(w * 0.52);
            int x2 = (int)(w * 0.64);
            int x3 = (int)(w * 0.78);
            int x4 = (int)(w * 0.86);
            return new[] { x0, x1, x2, x3, x4 };
        }

        private void PintarRenglones(Graphics g)
        {
            int y = AltoEncabezado;
            // Ventana deslizante: si hay más artículos que renglones, el área
            // muestra los MÁS RECIENTES conservando el total visible.
            int inicio = VisorPantalla.PrimerRenglonVisible(_renglones.Count, RenglonesQueCaben);

            using var fuente = IxriZo.Ventas.TemaTouch.Fuente(PtRenglon, false);
            using var fuenteMono = new Font("Consolas", PtRenglon);
            using var brTexto = new SolidBrush(Color.FromArgb(0xE8, 0xEE, 0xF8));
            using var brPct = new SolidBrush(Color.FromArgb(0xFF, 0xC4, 0x78));
            using var brAlterna = new SolidBrush(Color.FromArgb(0x18, 0x1E, 0x2A));
            var fmtIzq = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            var fmtDer = new StringFormat(fmtIzq) { Alignment = StringAlignment.Far };
            int[] col = Columnas();

            for (int n = inicio; n < _renglones.Count; n++)
            {
                // A second guard for when RenglonesQueCaben, forced to at least 1, exceeds the
                // real space; no line is drawn over the footer.
                if (y + AltoRenglon > ClientSize.Height - AltoPie) break;
                var r = _renglones[n];
                // Striping is counted from the first visible line, so the pattern stays stable
                // while scrolling.
                if ((n - inicio) % 2 == 1)
                    g.FillRectangle(brAlterna, 0, y, ClientSize.Width, AltoRenglon);

                g.DrawString(r.Descripcion, fuente, brTexto, new RectangleF(col[0], y, col[1] - col[0] - 8, AltoRenglon), fmtIzq);
                g.DrawString(r.Cantidad, fuenteMono, brTexto, new RectangleF(col[1], y, col[2] - col[1] - 8, AltoRenglon), fmtDer);
                g.DrawString(r.PrecioUnitario, fuenteMono, brTexto, new RectangleF(col[2], y, col[3] - col[2] - 8, AltoRenglon), fmtDer);

                // The discount column is left blank when the line has no discount text.
                if (r.DescuentoPct.Length > 0)
                    g.DrawString(r.DescuentoPct, fuenteMono, brPct, new RectangleF(col[3], y, col[4] - col[3] - 8, AltoRenglon), fmtDer);

                g.DrawString(r.Importe, fuenteMono, brTexto, new RectangleF(col[4], y, ClientSize.Width - col[4] - 16, AltoRenglon), fmtDer);

                y += AltoRenglon;
            }
        }

        private void PintarPie(Graphics g)
        {
            int h = AltoPie;
            int y = ClientSize.Height - h;
            // The width is clamped to at least 1 because a gradient brush rejects an empty
            // rectangle when the window is minimised.
            using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, y, Math.Max(1, ClientSize.Width), h),
                Color.FromArgb(0x14, 0x5A, 0x3C), Color.FromArgb(0x10, 0x3C, 0x2C),
                System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                g.FillRectangle(br, 0, y, ClientSize.Width, h);

            using var fuenteEtiqueta = new Font("Segoe UI Semibold", Math.Max(13f, PtTotal / 3.2f), FontStyle.Bold);
            using var fuenteTotal = IxriZo.Ventas.TemaTouch.Fuente(PtTotal, true);
            using var brEtiqueta = new SolidBrush(Color.FromArgb(0xB4, 0xE1, 0xC8));
            using var brTotal = new SolidBrush(Color.White);
            var fmtIzq = new StringFormat { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
            var fmtDer = new StringFormat(fmtIzq) { Alignment = StringAlignment.Far };

            // A non-empty subtitle replaces the total label, e.g. to show payment status.
            string etiqueta = _subtitulo.Length > 0 ? _subtitulo : _etiquetaTotal;
            g.DrawString(etiqueta, fuenteEtiqueta, brEtiqueta, new RectangleF(24, y, ClientSize.Width / 2f, h), fmtIzq);
            g.DrawString("$ " + _total, fuenteTotal, brTotal, new RectangleF(ClientSize.Width / 3f, y, ClientSize.Width - ClientSize.Width / 3f - 24, h), fmtDer);
        }

        private void LiberarImagenReposo()
        {
            try { _imagenReposo?.Dispose(); } catch { }
            _imagenReposo = null;
        }

        /// <summary>
        /// Libera los componentes del formulario (el Timer del latido) y la
        /// imagen de reposo que posee este visor.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Managed resources are released only on explicit disposal, never from the finalizer
            // path.
            if (disposing)
            {
                if (components != null) components.Dispose();
                LiberarImagenReposo();
            }
            base.Dispose(disposing);
        }
    }
}
