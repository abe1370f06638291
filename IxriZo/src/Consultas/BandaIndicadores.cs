/*
 * A DevExpress user control that shows up to four cards in a one-row, four-column table, each with
 * a title, a value and a variation label. The constructor wraps the Designer's controls in
 * parallel arrays so that Mostrar, MostrarEstado and Vaciar can fill card i by index. Each of
 * these sets or clears slot i of _activas through Activar and then calls PerformLayout. That call
 * runs OnLayout, which lays out the active cards and lets Reacomodar set the control's height to
 * the tallest active card, repeating while the height keeps changing. _reacomodando is the shared
 * flag that stops re-entry while the height is being set.
 */
using IxriZo.Core.Reportes;
using IxriZo.Helpers;
using static IxriZo.Helpers.Diseno;
using System.Linq;

namespace IxriZo.Consultas {
    /// <summary>
    /// Banda horizontal de hasta 4 TARJETAS con indicadores (título, valor y variación).
    /// Las tarjetas sin indicador quedan ocultas y la banda ajusta su alto a las visibles.
    /// </summary>
    public class BandaIndicadores : DevExpress.XtraEditors.XtraUserControl {
        // Acceso por índice para Mostrar() sin acoplarse a los nombres de los
        // controles del Designer (lblTitulo1..4...).
        private readonly DevExpress.XtraEditors.PanelControl[] _tarjetas;
        /// <summary>
        /// Index i in all four arrays refers to the same card, so the arrays must stay the same
        /// length and in the same order.
        /// </summary>
        private readonly DevExpress.XtraEditors.LabelControl[] _titulos;
        private readonly DevExpress.XtraEditors.LabelControl[] _valores;
        private readonly DevExpress.XtraEditors.LabelControl[] _variaciones;

        /// <summary>
        /// True only while OnLayout's pass loop runs; it is cleared in a finally so an exception
        /// cannot leave layout permanently blocked.
        /// </summary>
        private bool _reacomodando;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tlpTarjetas;
        private DevExpress.XtraEditors.PanelControl pnlTarjeta1;
        private DevExpress.XtraEditors.LabelControl lblTitulo1;
        private DevExpress.XtraEditors.LabelControl lblValor1;
        private DevExpress.XtraEditors.LabelControl lblVariacion1;
        private DevExpress.XtraEditors.PanelControl pnlTarjeta2;
        private DevExpress.XtraEditors.LabelControl lblTitulo2;
        private DevExpress.XtraEditors.LabelControl lblValor2;
        private DevExpress.XtraEditors.LabelControl lblVariacion2;
        private DevExpress.XtraEditors.PanelControl pnlTarjeta3;
        private DevExpress.XtraEditors.LabelControl lblTitulo3;
        private DevExpress.XtraEditors.LabelControl lblValor3;
        private DevExpress.XtraEditors.LabelControl lblVariacion3;
        private DevExpress.XtraEditors.PanelControl pnlTarjeta4;
        private DevExpress.XtraEditors.LabelControl lblTitulo4;
        private DevExpress.XtraEditors.LabelControl lblValor4;
        private DevExpress.XtraEditors.LabelControl lblVariacion4;

        // Qué tarjetas tienen indicador asignado (las demás quedan Visible=false).
        private readonly bool[] _activas = new bool[4];

        /// <summary>
        /// The arrays can only be built after InitializeComponent, because the Designer fields are
        /// null until then; ConfigurarUi in turn needs the arrays.
        /// </summary>
        public BandaIndicadores() {
            InitializeComponent();

            _tarjetas = new[] { pnlTarjeta1, pnlTarjeta2, pnlTarjeta3, pnlTarjeta4 };
            _titulos = new[] { lblTitulo1, lblTitulo2, lblTitulo3, lblTitulo4 };
            _valores = new[] { lblValor1, lblValor2, lblValor3, lblValor4 };
            _variaciones = new[] { lblVariacion1, lblVariacion2, lblVariacion3, lblVariacion4 };

            ConfigurarUi();
        }

        // Tarjetas VISIBLES en orden (las activas de Mostrar*).
        internal System.Collections.Generic.IReadOnlyList<DevExpress.XtraEditors.PanelControl> Tarjetas => _tarjetas;
        /// <summary>
        /// Evaluated lazily on each enumeration, so it always reflects the current _activas, in
        /// card order 1..4.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<DevExpress.XtraEditors.PanelControl> TarjetasActivas
            => _tarjetas.Where((_, i) => _activas[i]);

        /// <summary>Paleta + estilos de diseño + estado de arranque de las 4 tarjetas del Designer.</summary>
        private void ConfigurarUi() {
            Appearance.BackColor = Paleta.Fondo;
            Appearance.Options.UseBackColor = true;

            for (var i = 0; i < _tarjetas.Length; i++) {
                Superficie(_tarjetas[i]);
                Rotulo(_titulos[i], Tipo.Nota, Paleta.TextoSecundario);
                Rotulo(_valores[i], Tipo.Cifra, Paleta.Texto);
                Rotulo(_variaciones[i], Tipo.Nota);
                Activar(i, false); // arrancan ocultas hasta recibir indicadores
            }
        }

        /// <summary>
        /// TarjetasActivas reads _activas instead of Visible, because the Visible getter in
        /// WinForms also reports false while any parent is hidden.
        /// </summary>
        private void Activar(int i, bool activa) {
            _activas[i] = activa;
            _tarjetas[i].Visible = activa; // única forma de "desactivar" una tarjeta sin recortar cardinalidad
        }

        /// <summary>
        /// Pinta los indicadores del reporte activo. Cardinalidad = 0..4: las tarjetas
        /// sobrantes se ocultan y la banda se encoge a las activas. Sin indicadores
        /// la banda se vacía.
        /// </summary>
        public void Mostrar(System.Collections.Generic.IReadOnlyList<Indicador> indicadores) {
            // A null list is treated like an empty one, which hides all four cards.
            indicadores ??= System.Array.Empty<Indicador>();
            for (var i = 0; i < _tarjetas.Length; i++) {
                // Cards past the list's end are hidden, and items past the fourth are ignored. For
                // example, 2 indicators fill cards 1 and 2 and hide cards 3 and 4.
                if (i >= indicadores.Count) { Activar(i, false); continue; }
                var ind = indicadores[i];
                _titulos[i].Text = ind.Titulo;
                // The value is formatted with CurrentCulture, so its separators follow
                // the user's regional settings.
                _valores[i].Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    FormatoColumna.FormatoCompuesto(ind.Naturaleza, typeof(decimal)), ind.Valor);
                _variaciones[i].Text = ind.TextoVariacion;
                // El color de la variación sale del juicio del indicador (bueno / malo / neutro).
                System.Drawing.Color relleno, letra;
                // Any Juicio other than Mejora or Empeora falls through to the neutral color.
                switch (ind.Juicio) {
                    case JuicioIndicador.Mejora: letra = ColorSemantico.Bueno; break;
                    case JuicioIndicador.Empeora: letra = ColorSemantico.Malo; break;
                    default: letra = ColorSemantico.Neutro; break;
                }
                (relleno, letra) = ColorSemantico.Suave(letra);
                _variaciones[i].Appearance.BackColor = relleno;
                _variaciones[i].Appearance.ForeColor = letra;
                // Without the Use* flags, DevExpress ignores the assigned BackColor and ForeColor.
                _variaciones[i].Appearance.Options.UseBackColor = true;
                _variaciones[i].Appearance.Options.UseForeColor = true;
                Activar(i, true);
            }
            // PerformLayout() dispara nuestro OnLayout → reacomodo de la banda.
            PerformLayout();
        }

        /// <summary>
        /// Pinta una fila cualquiera de tarjetas con estado (título, valor, nota y color opcional).
        /// </summary>
        public void MostrarEstado(System.Collections.Generic.IReadOnlyList<TarjetaBanda> tarjetas) {
            // Same null and overflow handling as Mostrar: null hides every card, and items past
            // the fourth are ignored.
            tarjetas ??= System.Array.Empty<TarjetaBanda>();
            for (var i = 0; i < _tarjetas.Length; i++) {
                if (i >= tarjetas.Count) { Activar(i, false); continue; }
                var t = tarjetas[i];
                _titulos[i].Text = t.Titulo;
                _valores[i].Text = t.Valor;
                // A null note leaves the label empty but still visible, so the card keeps its row.
                _variaciones[i].Text = t.Nota ?? "";
                // Con juicio: relleno suave y letra del color; sin juicio: texto secundario sin relleno.
                if (t.Juicio is { } juicio) {
                    var (suave, letra) = ColorSemantico.Suave(juicio);
                    _variaciones[i].Appearance.BackColor = suave;
                    _variaciones[i].Appearance.ForeColor = letra;
                    _variaciones[i].Appearance.Options.UseBackColor = true;
                } else {
                    _variaciones[i].Appearance.ForeColor = Diseno.Paleta.TextoSecundario;
                    _variaciones[i].Appearance.BackColor = System.Drawing.Color.Empty; // sin relleno (transparente)
                    // Turning UseBackColor off resets any fill left over from an earlier Mostrar
                    // or juicio call.
                    _variaciones[i].Appearance.Options.UseBackColor = false;
                }
                _variaciones[i].Appearance.Options.UseForeColor = true;
                Activar(i, true);
            }
            PerformLayout(); // dispara OnLayout → reacomodo
        }

        /// <summary>Vacía la banda.</summary>
        public void Vaciar() {
            // With no active cards, Reacomodar shrinks the band to its paddings alone.
            for (var i = 0; i < _tarjetas.Length; i++) Activar(i, false);
            PerformLayout();
        }

        /// <summary>
        /// Ajusta el alto de la banda a las tarjetas activas. _reacomodando corta la
        /// recursión: cambiar el alto vuelve a disparar OnLayout.
        /// </summary>
        protected override void OnLayout(System.Windows.Forms.LayoutEventArgs e) {
            base.OnLayout(e);
            // Layout events can arrive before the constructor assigns _tarjetas, and they also
            // arrive again when Reacomodar sets Height.
            if (_reacomodando || _tarjetas == null) return;
            _reacomodando = true;
            try {
                // Iterar hasta punto fijo (máximo 3 pasadas), sin reentrada.
                for (var pasada = 0; pasada < 3; pasada++) {
                    foreach (var tarjeta in TarjetasActivas) {
                        // Each card is laid out first so that its vertically auto-sized labels
                        // have current heights before Reacomodar adds them up.
                        tarjeta.PerformLayout();
                    }

                    // The loop stops once the height is stable; after three passes it stops even
                    // if the height is still changing.
                    if (!Reacomodar()) break;
                    // Relays out the table at the new height, which can rewrap the labels and
                    // change their heights for the next pass.
                    base.OnLayout(e); // un OnLayout base por pase
                }
            } finally {
                _reacomodando = false;
            }
        }

        /// <summary>
        /// Alto únicamente: la tarjeta activa más alta (contenido + padding + margen) más el padding de la banda.
        /// Devuelve true si cambió el alto.
        /// </summary>
        private bool Reacomodar() {
            var alto = 0;
            foreach (var tarjeta in TarjetasActivas) {
                // All child heights are summed because the labels are stacked with Dock.Top. With
                // the Designer sizes this is 8+8 padding plus 13+27+17 labels = 73, and adding a
                // 4+4 margin gives 81.
                var hEfectiva = tarjeta.Padding.Vertical + tarjeta.Controls.Cast<System.Windows.Forms.Control>().Sum(c => c.Height);
                alto = System.Math.Max(alto, hEfectiva + tarjeta.Margin.Vertical);
            }

            // The band and table paddings are added once, not per card; both are 0 unless set
            // elsewhere.
            alto += Padding.Vertical + tlpTarjetas.Padding.Vertical;
            if (Height == alto) return false;
            // Setting Height raises OnLayout again, which returns early because _reacomodando is
            // set.
            Height = alto;
            return true;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each card's labels are added in reverse of their on-screen order, because Dock.Top
        /// places the last-added control at the top. The Locations 8, 21 and 48 show the result:
        /// title, then value, then variation.
        /// </summary>
        private void InitializeComponent() {
            this.tlpTarjetas = new System.Windows.Forms.TableLayoutPanel();
            this.pnlTarjeta1 = new DevExpress.XtraEditors.PanelControl();
            this.lblTitulo1 = new DevExpress.XtraEditors.LabelControl();
            this.lblValor1 = new DevExpress.XtraEditors.LabelControl();
            this.lblVariacion1 = new DevExpress.XtraEditors.LabelControl();
            this.pnlTarjeta2 = new DevExpress.XtraEditors.PanelControl();
            this.lblTitulo2 = new DevExpress.XtraEditors.LabelControl();
            this.lblValor2 = new DevExpress.XtraEditors.LabelControl();
            this.lblVariacion2 = new DevExpress.XtraEditors.LabelControl();
            this.pnlTarjeta3 = new DevExpress.XtraEditors.PanelControl();
            this.lblTitulo3 = new DevExpress.XtraEditors.LabelControl();
            this.lblValor3 = new DevExpress.XtraEditors.LabelControl();
            this.lblVariacion3 = new DevExpress.XtraEditors.LabelControl();
            this.pnlTarjeta4 = new DevExpress.XtraEditors.PanelControl();
            this.lblTitulo4 = new DevExpress.XtraEditors.LabelControl();
            this.lblValor4 = new DevExpress.XtraEditors.LabelControl();
            this.lblVariacion4 = new DevExpress.XtraEditors.LabelControl();
            this.tlpTarjetas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlTarjeta1)).BeginInit();
            this.pnlTarjeta1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlTarjeta2)).BeginInit();
            this.pnlTarjeta2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlTarjeta3)).BeginInit();
            this.pnlTarjeta3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlTarjeta4)).BeginInit();
            this.pnlTarjeta4.SuspendLayout();
            this.SuspendLayout();
            // 
            // tlpTarjetas
            // 
            this.tlpTarjetas.ColumnCount = 4;
            this.tlpTarjetas.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tlpTarjetas.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tlpTarjetas.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tlpTarjetas.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tlpTarjetas.Controls.Add(this.pnlTarjeta1, 0, 0);
            this.tlpTarjetas.Controls.Add(this.pnlTarjeta2, 1, 0);
            this.tlpTarjetas.Controls.Add(this.pnlTarjeta3, 2, 0);
            this.tlpTarjetas.Controls.Add(this.pnlTarjeta4, 3, 0);
            this.tlpTarjetas.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpTarjetas.Location = new System.Drawing.Point(0, 0);
            this.tlpTarjetas.Margin = new System.Windows.Forms.Padding(0);
            this.tlpTarjetas.Name = "tlpTarjetas";
            this.tlpTarjetas.RowCount = 1;
            this.tlpTarjetas.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpTarjetas.Size = new System.Drawing.Size(1000, 96);
            this.tlpTarjetas.TabIndex = 0;
            // 
            // pnlTarjeta1
            // 
            this.pnlTarjeta1.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlTarjeta1.Controls.Add(this.lblVariacion1);
            this.pnlTarjeta1.Controls.Add(this.lblValor1);
            this.pnlTarjeta1.Controls.Add(this.lblTitulo1);
            this.pnlTarjeta1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlTarjeta1.Location = new System.Drawing.Point(4, 4);
            this.pnlTarjeta1.Margin = new System.Windows.Forms.Padding(4);
            this.pnlTarjeta1.Name = "pnlTarjeta1";
            this.pnlTarjeta1.Padding = new System.Windows.Forms.Padding(12, 8, 12, 8);
            this.pnlTarjeta1.Size = new System.Drawing.Size(242, 88);
            this.pnlTarjeta1.TabIndex = 0;
            // 
            // lblTitulo1
            // 
            this.lblTitulo1.Appearance.Options.UseTextOptions = true;
            this.lblTitulo1.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblTitulo1.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblTitulo1.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTitulo1.Location = new System.Drawing.Point(12, 8);
            this.lblTitulo1.Name = "lblTitulo1";
            this.lblTitulo1.Size = new System.Drawing.Size(218, 13);
            this.lblTitulo1.TabIndex = 0;
            // 
            // lblValor1
            // 
            this.lblValor1.Appearance.Options.UseTextOptions = true;
            this.lblValor1.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblValor1.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblValor1.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblValor1.Location = new System.Drawing.Point(12, 21);
            this.lblValor1.Name = "lblValor1";
            this.lblValor1.Padding = new System.Windows.Forms.Padding(0, 4, 0, 4);
            this.lblValor1.Size = new System.Drawing.Size(218, 27);
            this.lblValor1.TabIndex = 1;
            // 
            // lblVariacion1
            // 
            this.lblVariacion1.Appearance.Options.UseTextOptions = true;
            this.lblVariacion1.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblVariacion1.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblVariacion1.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblVariacion1.Location = new System.Drawing.Point(12, 48);
            this.lblVariacion1.Name = "lblVariacion1";
            this.lblVariacion1.Padding = new System.Windows.Forms.Padding(6, 2, 6, 2);
            this.lblVariacion1.Size = new System.Drawing.Size(218, 17);
            this.lblVariacion1.TabIndex = 2;
            // 
            // pnlTarjeta2
            // 
            this.pnlTarjeta2.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlTarjeta2.Controls.Add(this.lblVariacion2);
            this.pnlTarjeta2.Controls.Add(this.lblValor2);
            this.pnlTarjeta2.Controls.Add(this.lblTitulo2);
            this.pnlTarjeta2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlTarjeta2.Location = new System.Drawing.Point(254, 4);
            this.pnlTarjeta2.Margin = new System.Windows.Forms.Padding(4);
            this.pnlTarjeta2.Name = "pnlTarjeta2";
            this.pnlTarjeta2.Padding = new System.Windows.Forms.Padding(12, 8, 12, 8);
            this.pnlTarjeta2.Size = new System.Drawing.Size(242, 88);
            this.pnlTarjeta2.TabIndex = 1;
            // 
            // lblTitulo2
            // 
            this.lblTitulo2.Appearance.Options.UseTextOptions = true;
            this.lblTitulo2.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblTitulo2.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblTitulo2.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTitulo2.Location = new System.Drawing.Point(12, 8);
            this.lblTitulo2.Name = "lblTitulo2";
            this.lblTitulo2.Size = new System.Drawing.Size(218, 13);
            this.lblTitulo2.TabIndex = 0;
            // 
            // lblValor2
            // 
            this.lblValor2.Appearance.Options.UseTextOptions = true;
            this.lblValor2.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblValor2.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblValor2.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblValor2.Location = new System.Drawing.Point(12, 21);
            this.lblValor2.Name = "lblValor2";
            this.lblValor2.Padding = new System.Windows.Forms.Padding(0, 4, 0, 4);
            this.lblValor2.Size = new System.Drawing.Size(218, 27);
            this.lblValor2.TabIndex = 1;
            // 
            // lblVariacion2
            // 
            this.lblVariacion2.Appearance.Options.UseTextOptions = true;
            this.lblVariacion2.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblVariacion2.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblVariacion2.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblVariacion2.Location = new System.Drawing.Point(12, 48);
            this.lblVariacion2.Name = "lblVariacion2";
            this.lblVariacion2.Padding = new System.Windows.Forms.Padding(6, 2, 6, 2);
            this.lblVariacion2.Size = new System.Drawing.Size(218, 17);
            this.lblVariacion2.TabIndex = 2;
            // 
            // pnlTarjeta3
            // 
            this.pnlTarjeta3.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlTarjeta3.Controls.Add(this.lblVariacion3);
            this.pnlTarjeta3.Controls.Add(this.lblValor3);
            this.pnlTarjeta3.Controls.Add(this.lblTitulo3);
            this.pnlTarjeta3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlTarjeta3.Location = new System.Drawing.Point(504, 4);
            this.pnlTarjeta3.Margin = new System.Windows.Forms.Padding(4);
            this.pnlTarjeta3.Name = "pnlTarjeta3";
            this.pnlTarjeta3.Padding = new System.Windows.Forms.Padding(12, 8, 12, 8);
            this.pnlTarjeta3.Size = new System.Drawing.Size(242, 88);
            this.pnlTarjeta3.TabIndex = 2;
            // 
            // lblTitulo3
            // 
            this.lblTitulo3.Appearance.Options.UseTextOptions = true;
            this.lblTitulo3.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblTitulo3.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblTitulo3.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTitulo3.Location = new System.Drawing.Point(12, 8);
            this.lblTitulo3.Name = "lblTitulo3";
            this.lblTitulo3.Size = new System.Drawing.Size(218, 13);
            this.lblTitulo3.TabIndex = 0;
            // 
            // lblValor3
            // 
            this.lblValor3.Appearance.Options.UseTextOptions = true;
            this.lblValor3.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblValor3.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblValor3.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblValor3.Location = new System.Drawing.Point(12, 21);
            this.lblValor3.Name = "lblValor3";
            this.lblValor3.Padding = new System.Windows.Forms.Padding(0, 4, 0, 4);
            this.lblValor3.Size = new System.Drawing.Size(218, 27);
            this.lblValor3.TabIndex = 1;
            // 
            // lblVariacion3
            // 
            this.lblVariacion3.Appearance.Options.UseTextOptions = true;
            this.lblVariacion3.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblVariacion3.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblVariacion3.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblVariacion3.Location = new System.Drawing.Point(12, 48);
            this.lblVariacion3.Name = "lblVariacion3";
            this.lblVariacion3.Padding = new System.Windows.Forms.Padding(6, 2, 6, 2);
            this.lblVariacion3.Size = new System.Drawing.Size(218, 17);
            this.lblVariacion3.TabIndex = 2;
            // 
            // pnlTarjeta4
            // 
            this.pnlTarjeta4.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlTarjeta4.Controls.Add(this.lblVariacion4);
            this.pnlTarjeta4.Controls.Add(this.lblValor4);
            this.pnlTarjeta4.Controls.Add(this.lblTitulo4);
            this.pnlTarjeta4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlTarjeta4.Location = new System.Drawing.Point(754, 4);
            this.pnlTarjeta4.Margin = new System.Windows.Forms.Padding(4);
            this.pnlTarjeta4.Name = "pnlTarjeta4";
            this.pnlTarjeta4.Padding = new System.Windows.Forms.Padding(12, 8, 12, 8);
            this.pnlTarjeta4.Size = new System.Drawing.Size(242, 88);
            this.pnlTarjeta4.TabIndex = 3;
            // 
            // lblTitulo4
            // 
            this.lblTitulo4.Appearance.Options.UseTextOptions = true;
            this.lblTitulo4.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblTitulo4.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblTitulo4.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTitulo4.Location = new System.Drawing.Point(12, 8);
            this.lblTitulo4.Name = "lblTitulo4";
            this.lblTitulo4.Size = new System.Drawing.Size(218, 13);
            this.lblTitulo4.TabIndex = 0;
            // 
            // lblValor4
            // 
            this.lblValor4.Appearance.Options.UseTextOptions = true;
            this.lblValor4.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblValor4.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblValor4.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblValor4.Location = new System.Drawing.Point(12, 21);
            this.lblValor4.Name = "lblValor4";
            this.lblValor4.Padding = new System.Windows.Forms.Padding(0, 4, 0, 4);
            this.lblValor4.Size = new System.Drawing.Size(218, 27);
            this.lblValor4.TabIndex = 1;
            // 
            // lblVariacion4
            // 
            this.lblVariacion4.Appearance.Options.UseTextOptions = true;
            this.lblVariacion4.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblVariacion4.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblVariacion4.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblVariacion4.Location = new System.Drawing.Point(12, 48);
            this.lblVariacion4.Name = "lblVariacion4";
            this.lblVariacion4.Padding = new System.Windows.Forms.Padding(6, 2, 6, 2);
            this.lblVariacion4.Size = new System.Drawing.Size(218, 17);
            this.lblVariacion4.TabIndex = 2;
            // 
            // BandaIndicadores
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tlpTarjetas);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "BandaIndicadores";
            this.Size = new System.Drawing.Size(1000, 96);
            ((System.ComponentModel.ISupportInitialize)(this.pnlTarjeta1)).EndInit();
            this.pnlTarjeta1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pnlTarjeta2)).EndInit();
            this.pnlTarjeta2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pnlTarjeta3)).EndInit();
            this.pnlTarjeta3.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pnlTarjeta4)).EndInit();
            this.pnlTarjeta4.ResumeLayout(false);
            this.tlpTarjetas.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
