/*
 * Builds and styles the order-taking screen: a left column with a category carousel above an
 * article tile area, a splitter, and a right column with table, waiter and customer-note labels,
 * the order grid, totals and an action bar. InitializeComponent creates and lays out every control
 * and wires the click and load handlers. ConfigurarDiseno then applies the palette, fonts and
 * button styles from the Diseno helpers, so it must run after InitializeComponent has created the
 * fields. EstadoDePartida maps a line's numeric status to a label and colours, which the grid
 * display-text and row-style handlers share. The static tile painter draws category tiles as a
 * rounded card, an optional cropped photo with a legibility band, and an outline for the active
 * tile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Columns;
using DevExpress.Utils;
using IxriZo.Helpers;
using static IxriZo.Helpers.Diseno; // paleta/marca/tipografía/geometría centralizadas (no hardcodear colores ni fuentes)

namespace IxriZo.Restaurante
{
    public partial class FrmComanda : DevExpress.XtraEditors.XtraForm
    {
        // ---------------------------------------------------------------
        // Controles de la UI
        // ---------------------------------------------------------------
        private PanelControl pnlIzq;
        private PanelControl pnlDer;
        /// <summary>
        /// Its height is 6 + AireTexto + 190 + 4: the title's top offset, one text row for the
        /// title, the 190-high group strip docked at the bottom, and the bottom padding.
        /// </summary>
        private PanelControl pnlCategoriasWrap;
        private DevExpress.XtraEditors.LabelControl lblCategoriaTitulo;
        private Panel pnlGrupos;
        /// <summary>
        /// The 48-wide arrow column splits the 190-high strip: the up arrow is fixed at 95 on top
        /// and the down arrow fills the remaining 95.
        /// </summary>
        private Panel pnlFlechasGrupos;
        private DevExpress.XtraEditors.SimpleButton btnGruposArriba, btnGruposAbajo;
        private FlowLayoutPanel flowCategorias;
        private SeparatorControl separadorH;
        private DevExpress.XtraEditors.LabelControl lblArticulosTitulo;
        private FlowLayoutPanel flowArticulos;
        private Splitter splitter1;
        private DevExpress.XtraEditors.LabelControl lblMesa;
        private DevExpress.XtraEditors.LabelControl lblAtiende;
        /// <summary>
        /// Starts hidden, trims overflowing text with an ellipsis and handles clicks.
        /// </summary>
        private DevExpress.XtraEditors.LabelControl lblObsCliente;

        /// <summary>
        /// BeginInit/EndInit and SuspendLayout/ResumeLayout wrap the setup so layout runs once at
        /// the end. Docking follows z-order, and the last item in each AddRange docks first. pnlIzq
        /// docks left, then the splitter beside it, and pnlDer fills the rest. On the right, the
        /// buttons dock to the bottom with totals above them, the table label goes on top with the
        /// waiter and note labels below it, and the grid fills the remainder. On the left, the
        /// category block goes on top, then the separator and the title, and the articles fill the
        /// rest.
        /// </summary>
        private void InitializeComponent()
        {
            pnlIzq = new PanelControl();
            pnlCategoriasWrap = new PanelControl();
            lblCategoriaTitulo = new DevExpress.XtraEditors.LabelControl();
            pnlGrupos = new Panel();
            pnlFlechasGrupos = new Panel();
            btnGruposArriba = new DevExpress.XtraEditors.SimpleButton();
            btnGruposAbajo = new DevExpress.XtraEditors.SimpleButton();
            flowCategorias = new FlowLayoutPanel();
            separadorH = new SeparatorControl();
            lblArticulosTitulo = new DevExpress.XtraEditors.LabelControl();
            flowArticulos = new FlowLayoutPanel();
            pnlDer = new PanelControl();
            lblMesa = new DevExpress.XtraEditors.LabelControl();
            lblAtiende = new DevExpress.XtraEditors.LabelControl();
            lblObsCliente = new DevExpress.XtraEditors.LabelControl();
            gridComanda = new DevExpress.XtraGrid.GridControl();
            gridViewComanda = new GridView();
            pnlTotales = new PanelControl();
            lblSubtotal = new DevExpress.XtraEditors.LabelControl();
            lblDescuento = new DevExpress.XtraEditors.LabelControl();
            lblTotal = new DevExpress.XtraEditors.LabelControl();
            pnlBotones = new PanelControl();
            btnCancelarLinea = new DevExpress.XtraEditors.SimpleButton();
            btnEnviarCocina = new DevExpress.XtraEditors.SimpleButton();
            btnImprimirCuenta = new DevExpress.XtraEditors.SimpleButton();
            btnDividirCuenta = new DevExpress.XtraEditors.SimpleButton();
            btnReimprimir = new DevExpress.XtraEditors.SimpleButton();
            btnCancelarCom = new DevExpress.XtraEditors.SimpleButton();
            btnCobrar = new DevExpress.XtraEditors.SimpleButton();
            splitter1 = new Splitter();
            ((System.ComponentModel.ISupportInitialize)(pnlIzq)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(pnlCategoriasWrap)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(separadorH)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(pnlDer)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(gridComanda)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(gridViewComanda)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(pnlTotales)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(pnlBotones)).BeginInit();
            SuspendLayout();

            // Panel izquierdo: categorías + artículos
            pnlIzq.Dock = DockStyle.Left;
            pnlIzq.Width = 530;

            pnlCategoriasWrap.Dock = DockStyle.Top;
            pnlCategoriasWrap.Height = 6 + AireTexto + 190 + 4;
            pnlCategoriasWrap.Padding = new Padding(6, 4, 6, 4);

            lblCategoriaTitulo.Text = "Categorías";
            lblCategoriaTitulo.Location = new Point(8, 6);

            pnlGrupos.Dock = DockStyle.Bottom;
            pnlGrupos.Height = 190;

            pnlFlechasGrupos.Dock = DockStyle.Right;
            pnlFlechasGrupos.Width = 48;

            btnGruposArriba.Text = "▲";
            btnGruposArriba.Dock = DockStyle.Top;
            btnGruposArriba.Size = new Size(48, 95);
            btnGruposArriba.Click += btnGruposArriba_Click;

            btnGruposAbajo.Text = "▼";
            btnGruposAbajo.Dock = DockStyle.Fill;
            btnGruposAbajo.Click += btnGruposAbajo_Click;

            pnlFlechasGrupos.Controls.AddRange(new Control[] { btnGruposAbajo, btnGruposArriba });

            flowCategorias.Dock = DockStyle.Fill;
            flowCategorias.AutoScroll = true;
            flowCategorias.FlowDirection = FlowDirection.LeftToRight;
            flowCategorias.WrapContents = true;
            flowCategorias.Padding = new Padding(2);
            flowCategorias.BackColor = Color.Transparent;

            pnlGrupos.Controls.AddRange(new Control[] { flowCategorias, pnlFlechasGrupos });
            pnlCategoriasWrap.Controls.AddRange(new Control[] { lblCategoriaTitulo, pnlGrupos });

            separadorH.Dock = DockStyle.Top;
            separadorH.Height = 6;
            separadorH.Padding = new Padding(0, 2, 0, 2);

            lblArticulosTitulo.Text = "Artículos";
            lblArticulosTitulo.Dock = DockStyle.Top;
            lblArticulosTitulo.Padding = new Padding(8, 4, 0, 2);
            lblArticulosTitulo.AutoSizeMode = LabelAutoSizeMode.None;
            lblArticulosTitulo.Height = AireTexto;

            flowArticulos.Dock = DockStyle.Fill;
            flowArticulos.AutoScroll = true;
            flowArticulos.FlowDirection = FlowDirection.LeftToRight;
            flowArticulos.WrapContents = true;
            flowArticulos.Padding = new Padding(6);

            pnlIzq.Controls.AddRange(new Control[] { flowArticulos, lblArticulosTitulo, separadorH, pnlCategoriasWrap });

            splitter1.Dock = DockStyle.Left;
            splitter1.Width = 4;

            // Panel derecho: mesa, comanda, totales y botonera
            pnlDer.Dock = DockStyle.Fill;

            lblMesa.Text = "Mesa ?";
            lblMesa.Dock = DockStyle.Top;
            lblMesa.Height = 32;
            lblMesa.Padding = new Padding(8, 6, 0, 0);

            lblAtiende.Text = "Atiende: ?";
            lblAtiende.Dock = DockStyle.Top;
            lblAtiende.Height = AireTexto;
            lblAtiende.AutoSizeMode = LabelAutoSizeMode.None;
            lblAtiende.Padding = new Padding(10, 0, 0, 4);

            lblObsCliente.Text = "Obs. del cliente:";
            lblObsCliente.Dock = DockStyle.Top;
            lblObsCliente.Height = AireTexto;
            lblObsCliente.AutoSizeMode = LabelAutoSizeMode.None;
            lblObsCliente.Padding = new Padding(10, 0, 0, 4);
            lblObsCliente.Appearance.TextOptions.Trimming = Trimming.EllipsisCharacter;
            lblObsCliente.Visible = false;
            lblObsCliente.Click += lblObsCliente_Click;

            gridComanda.Dock = DockStyle.Fill;
            gridComanda.ViewCollection.AddRange(new BaseView[] { gridViewComanda });
            gridComanda.MainView = gridViewComanda;
            gridViewComanda.GridControl = gridComanda;
            gridViewComanda.OptionsView.ShowGroupPanel = false;
            gridViewComanda.OptionsView.ColumnAutoWidth = false;
            gridViewComanda.HorzScrollVisibility = ScrollVisibility.Auto;
            gridViewComanda.VertScrollVisibility = ScrollVisibility.Auto;
            gridViewComanda.ScrollStyle = ScrollStyleFlags.LiveVertScroll | ScrollStyleFlags.LiveHorzScroll;

            pnlTotales.Dock = DockStyle.Bottom;
            pnlTotales.Height = 72;
            pnlTotales.Padding = new Padding(10, 6, 10, 6);

            lblSubtotal.Text = "Subtotal: $0.00";
            lblSubtotal.Dock = DockStyle.Top;
            lblSubtotal.Height = 20;

            lblDescuento.Text = "Descuento: $0.00";
            lblDescuento.Dock = DockStyle.Top;
            lblDescuento.Height = 20;

            lblTotal.Text = "TOTAL:    $0.00";
            lblTotal.Dock = DockStyle.Top;
            lblTotal.Height = 26;

            pnlTotales.Controls.AddRange(new Control[] { lblTotal, lblDescuento, lblSubtotal });

            pnlBotones.Dock = DockStyle.Bottom;
            pnlBotones.Height = 92;

            btnCancelarLinea.Text = "✕  Cancelar línea";
            btnCancelarLinea.Size = new Size(140, 34);
            btnCancelarLinea.Location = new Point(8, 8);
            btnCancelarLinea.Click += btnCancelarLinea_Click;

            btnEnviarCocina.Text = "🍳  Enviar a cocina";
            btnEnviarCocina.Size = new Size(150, 34);
            btnEnviarCocina.Location = new Point(156, 8);
            btnEnviarCocina.Click += btnEnviarCocina_Click;

            btnImprimirCuenta.Text = "📄  Imprimir cuenta";
            btnImprimirCuenta.Size = new Size(140, 34);
            btnImprimirCuenta.Location = new Point(314, 8);
            btnImprimirCuenta.Click += btnImprimirCuenta_Click;

            btnDividirCuenta.Text = "💴 Dividir";
            btnDividirCuenta.Size = new Size(105, 34);
            btnDividirCuenta.Location = new Point(462, 8);
            btnDividirCuenta.Click += btnDividirCuenta_Click;

            btnReimprimir.Text = "🖨 Reimp.";
            btnReimprimir.Size = new Size(95, 34);
            btnReimprimir.Location = new Point(572, 8);
            btnReimprimir.Click += btnReimprimir_Click;

            btnCancelarCom.Text = "✖ Cancelar";
            btnCancelarCom.Size = new Size(105, 34);
            btnCancelarCom.Location = new Point(672, 8);
            btnCancelarCom.Click += btnCancelarComanda_Click;

            btnCobrar.Text = "💵  Cobrar";
            btnCobrar.Size = new Size(120, 34);
            btnCobrar.Location = new Point(782, 8);
            btnCobrar.Click += btnCobrar_Click;

            pnlBotones.Controls.AddRange(new Control[] { btnCancelarLinea, btnEnviarCocina, btnImprimirCuenta, btnDividirCuenta, btnReimprimir, btnCancelarCom, btnCobrar });
            pnlDer.Controls.AddRange(new Control[] { gridComanda, lblObsCliente, lblAtiende, lblMesa, pnlTotales, pnlBotones });

            // Formulario
            ClientSize = new Size(1060, 620);
            StartPosition = FormStartPosition.CenterParent;
            WindowState = FormWindowState.Maximized;
            Controls.AddRange(new Control[] { pnlDer, splitter1, pnlIzq });
            Load += FrmComanda_Load;

            ((System.ComponentModel.ISupportInitialize)(pnlIzq)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(pnlCategoriasWrap)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(separadorH)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(pnlDer)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(gridComanda)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(gridViewComanda)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(pnlTotales)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(pnlBotones)).EndInit();
            ResumeLayout(false);
        }

        // ---------------------------------------------------------------
        // Diseño (look&feel centralizado en Diseno.cs)
        // ---------------------------------------------------------------
        private void ConfigurarDiseno()
        {
            // Paneles/secciones sobre la superficie, sin borde.
            Superficie(pnlIzq, Paleta.Superficie, BorderStyles.NoBorder);
            // The section panels share the surface colour with no border, so they read as one
            // continuous area.
            Superficie(pnlCategoriasWrap, Paleta.Superficie, BorderStyles.NoBorder);
            Superficie(pnlDer, Paleta.Superficie, BorderStyles.NoBorder);
            Superficie(pnlTotales, Paleta.Superficie, BorderStyles.NoBorder);
            Superficie(pnlBotones, Paleta.Superficie, BorderStyles.NoBorder);

            // Artículos sobre el fondo.
            flowArticulos.BackColor = Paleta.Fondo;

            // Línea fina de separación en el borde superior de totales y botonera.
            pnlTotales.Paint += (_, e) => Hairline(e.Graphics, 0, 0, pnlTotales.Width, Paleta.Separador);
            // The line is drawn at y=0 across the current width on every Paint, so it follows
            // resizes.
            pnlBotones.Paint += (_, e) => Hairline(e.Graphics, 0, 0, pnlBotones.Width, Paleta.Separador);

            // Section titles use the strong note type in the secondary tone, and the table name
            // and total use the larger title types.
            IxriZo.Helpers.Diseno.Rotulo(lblCategoriaTitulo, Tipo.NotaFuerte, Paleta.TextoSecundario);
            IxriZo.Helpers.Diseno.Rotulo(lblArticulosTitulo, Tipo.NotaFuerte, Paleta.TextoSecundario);
            IxriZo.Helpers.Diseno.Rotulo(lblMesa, Tipo.Titulo2, Paleta.Texto);
            IxriZo.Helpers.Diseno.Rotulo(lblAtiende, Tipo.Cuerpo, Paleta.TextoSecundario);
            IxriZo.Helpers.Diseno.Rotulo(lblObsCliente, Tipo.CuerpoFuerte, Paleta.Texto);
            IxriZo.Helpers.Diseno.Rotulo(lblSubtotal, Tipo.Cuerpo, Paleta.TextoSecundario);
            IxriZo.Helpers.Diseno.Rotulo(lblDescuento, Tipo.Cuerpo, Paleta.TextoSecundario);
            IxriZo.Helpers.Diseno.Rotulo(lblTotal, Tipo.Titulo3, Paleta.Texto);

            // Botonera: colores funcionales Naranja/Verde/Ámbar/Morado para identificar cada acción.
            IxriZo.Helpers.Diseno.Boton(btnEnviarCocina, EstiloBoton.Relleno, Paleta.Naranja, Tipo.Realce);          // acción operativa principal
            // Filled buttons mark the two primary actions and tinted ones the secondary documents.
            // The neutral and destructive styles get no explicit colour.
            IxriZo.Helpers.Diseno.Boton(btnCobrar, EstiloBoton.Relleno, Paleta.Verde, Tipo.Realce);                  // acción de pago primaria
            IxriZo.Helpers.Diseno.Boton(btnImprimirCuenta, EstiloBoton.Tinte, Paleta.Ambar, Tipo.Realce);            // documento
            IxriZo.Helpers.Diseno.Boton(btnDividirCuenta, EstiloBoton.Tinte, Paleta.Morado, Tipo.Realce);            // partición de la cuenta
            IxriZo.Helpers.Diseno.Boton(btnReimprimir, EstiloBoton.Neutro, null, Tipo.Realce);                         // control de apoyo
            IxriZo.Helpers.Diseno.Boton(btnCancelarLinea, EstiloBoton.Neutro, null, Tipo.Realce);                     // control de apoyo
            IxriZo.Helpers.Diseno.Boton(btnCancelarCom, EstiloBoton.Destructivo, null, Tipo.Realce);                  // acción irreversible

            // Flechas del carrusel de categorías.
            pnlGrupos.BackColor = Paleta.Superficie;
            // The arrow column matches the group strip so the carousel reads as one block.
            pnlFlechasGrupos.BackColor = Paleta.Superficie;
            IxriZo.Helpers.Diseno.Boton(btnGruposArriba, EstiloBoton.Neutro, null, Tipo.Titulo3);
            IxriZo.Helpers.Diseno.Boton(btnGruposAbajo, EstiloBoton.Neutro, null, Tipo.Titulo3);
        }

        // Mapeo estado→texto/color de fondo/color de texto de una línea de la comanda.
        internal static (string texto, Color back, Color fore) EstadoDePartida(int status)
        {
            // Status 6 is the stage between sent (2) and ready (3). For example, 5 yields
            // "Cancelado" on the soft bad colour. Any unknown code falls to the default: no label,
            // with the surface and text colours that the row painter treats as neutral.
            switch (status)
            {
                case 1: return ("Por enviar", ColorSemantico.AlertaSuave, ColorSemantico.SobreAlerta);
                case 2: return ("Enviado a cocina", ColorSemantico.NeutroSuave, ColorSemantico.SobreNeutro);
                case 6: return ("En preparación", ColorSemantico.NeutroSuave, ColorSemantico.SobreNeutro);
                case 3: return ("Listo", ColorSemantico.BuenoSuave, ColorSemantico.SobreBueno);
                case 4: return ("Entregado", Paleta.Superficie, Paleta.TextoTerciario);
                case 5: return ("Cancelado", ColorSemantico.MaloSuave, ColorSemantico.SobreMalo);
                default: return ("", Paleta.Superficie, Paleta.Texto);                                         // sin etiqueta + neutro.
            }
        }

        /// <summary>
        /// Only the column bound to "Status" gets a text. Null and DBNull show empty, and other
        /// values are converted to int and mapped.
        /// </summary>
        private void GridComanda_TextoEstado(object sender, CustomColumnDisplayTextEventArgs e)
        {
            if (e.Column == null || e.Column.FieldName != "Status") return;
            e.DisplayText = e.Value != null && e.Value != DBNull.Value ? EstadoDePartida(Convert.ToInt32(e.Value)).texto : "";
        }

        private void GridComanda_PintarEstado(object sender, RowStyleEventArgs e)
        {
            // Negative handles are not data rows, so they are left alone.
            if (e.RowHandle < 0) return;
            // NO se pinta la fila enfocada: conserva el aspecto de selección normal de la grid.
            if (e.RowHandle == gridViewComanda.FocusedRowHandle) return;
            // The status is read by field name from the row's data, independent of whether that
            // column is visible.
            var v = gridViewComanda.GetRowCellValue(e.RowHandle, "Status");
            if (v == null || v == DBNull.Value) return;
            var (_, back, fore) = EstadoDePartida(Convert.ToInt32(v));
            // Only the exact default pair is skipped. Status 4 (Entregado) still gets its
            // tertiary-text styling because its fore colour differs.
            if (back == Paleta.Superficie && fore == Paleta.Texto) return; // estado neutro: fila tal cual
            e.Appearance.BackColor = back;
            e.Appearance.ForeColor = fore;
        }

        // Color de acento para el fondo de una tile del catálogo: si el blanco no
        // alcanza un contraste ≥ 4.5:1 sobre el color, éste se oscurece.
        internal static Color AcentoDeTile(Color original) =>
            Diseno.Contraste(original, Color.White) >= 4.5 ? original : Diseno.Profundo(original, .30f);

        /// <summary>
        /// Only the size of area is used. The card is drawn from 0,0, so the Graphics must already
        /// be positioned at the tile's origin.
        /// </summary>
        internal static void PintarTileCategoria(Graphics g, Rectangle area, string texto, Color color,
            Image foto, bool activa, float escala = 1f)
        {
            // When a scale above 1 applies, it stays on g for all following drawing, so the 14
            // radius, the 44 band and the 2.5 pen scale with it.
            area = Escalar(g, area, escala);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

            // Subtracting 1 keeps the right and bottom edges of the card inside the area.
            var rect = new Rectangle(0, 0, area.Width - 1, area.Height - 1);
            // The active tile is raised with the floating elevation, and the others use the
            // control level.
            Diseno.Tarjeta(g, rect, 14, color, activa ? Elevacion.Flotante : Elevacion.Control,
                borde: null, sombra: false);
            if (foto != null)
            {
                // La foto se recorta a la forma de la tile; el texto lleva una
                // banda degradada sólo a su altura para ser legible.
                using var pathTile = Diseno.Camino(rect, 14);
                // Saving first lets Restore drop both the clip and the interpolation mode before
                // the text is drawn.
                var gsTile = g.Save();
                g.SetClip(pathTile, System.Drawing.Drawing2D.CombineMode.Intersect);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // CUBRIR (sin estirar): llena el cuadro recortando el exceso, sin deformar.
                g.DrawImage(foto, RectCubrir(foto, rect));
                // The band is centred vertically. With a rect height of 119 it starts at
                // (119-44)/2 = 37 and ends at 81.
                const int bandaTalla = 44;
                var bandTile = new Rectangle(rect.X, rect.Y + (rect.Height - bandaTalla) / 2, rect.Width, bandaTalla);
                // The transparent start and end colours are replaced by the blend below: clear at
                // the band's edges and black at alpha 170 in the middle, which darkens the photo
                // only behind the text.
                using (var lgBand = new System.Drawing.Drawing2D.LinearGradientBrush(bandTile,
                    Color.FromArgb(0, 0, 0, 0), Color.FromArgb(0, 0, 0, 0),
                    System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                {
                    var cb = new System.Drawing.Drawing2D.ColorBlend(3);
                    cb.Colors = new[] { Color.FromArgb(0, 0, 0, 0), Color.FromArgb(170, 0, 0, 0), Color.FromArgb(0, 0, 0, 0) };
                    cb.Positions = new[] { 0f, .5f, 1f };
                    lgBand.InterpolationColors = cb;
                    g.FillRectangle(lgBand, bandTile);
                }
                // After restoring, the text is drawn unclipped in white, centred on the band.
                g.Restore(gsTile);
                using var tx = new SolidBrush(Color.White);
                g.DrawString(texto, Tipo.Realce, tx, bandTile, SfCentro);
            }
            else
            {
                // Without a photo, the text sits on the plain coloured card, inset 8 horizontally
                // and 4 vertically.
                var textRect = Rectangle.Inflate(rect, -8, -4);
                using var tx = new SolidBrush(Color.White);
                g.DrawString(texto, Tipo.Realce, tx, textRect, SfCentro);
            }
            if (activa)
            {
                // The white outline is inset 2 on each side so the 2.5 pen stays inside the card.
                using var pen = new Pen(Color.White, 2.5f);
                using var path = Diseno.Camino(new Rectangle(rect.X + 2, rect.Y + 2, rect.Width - 4, rect.Height - 4), MargenBarra);
                g.DrawPath(pen, path);
            }
        }

        // Escala de diseño del tema: con escala 1 devuelve el área intacta; con
        // una escala mayor aplica la transformación y devuelve el área lógica
        // (dividida por la escala) con origen en 0,0.
        private static Rectangle Escalar(Graphics g, Rectangle area, float escala)
        {
            // Any scale of 1 or below, including values under 1, returns the area untouched and
            // applies no transform.
            if (escala <= 1f) return area;
            g.ScaleTransform(escala, escala);
            // For example, a 200x120 area at scale 1.5 gets a 1.5 transform and returns
            // 0,0,133,80, since 200/1.5 = 133.3 rounds to 133.
            return new Rectangle(0, 0, (int)Math.Round(area.Width / escala), (int)Math.Round(area.Height / escala));
        }
    }
}
