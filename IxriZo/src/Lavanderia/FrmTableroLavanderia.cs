/*
 * Shows the store's pending laundry orders as a board with one column per status row and one card
 * per order whose IdEstatus matches that column. Refrescar disposes the old controls, probes the
 * schema, loads statuses and pending orders filtered by the search box, builds each column through
 * CrearColumna and CrearTarjeta, and then updates the summary label. Dragging a card carries only
 * its IdOrden; a drop on a column body reads the order's balance, passes the move to
 * MovimientoEstatusLavanderia.Aplicar and rebuilds the whole board. _inicioArrastre is shared by
 * the mouse handlers of every card. Any load failure replaces the board with a notice, so empty
 * columns are never taken to mean there are no orders.
 */
using DevExpress.XtraEditors;
using IxriZo.Core.Impresion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace IxriZo.Lavanderia
{
    /// <summary>
    /// Tablero de columnas por estatus. Cada tarjeta es una orden pendiente y se mueve
    /// arrastrándola de una columna a otra.
    /// </summary>
    public sealed partial class FrmTableroLavanderia : XtraForm
    {
        /// <summary>
        /// Both widths are 96-DPI design pixels and are always passed through Escalar; a column
        /// panel is ColAncho - 8, so it is 242 px at 96 DPI.
        /// </summary>
        private const int ColAncho = 250;
        private const int CardAncho = 222;
        /// <summary>
        /// Static fonts are shared by every instance of the form and by every card it builds.
        /// </summary>
        private static readonly Font FuenteTitulo = TemaTouch.Fuente(10f, true);
        private static readonly Font FuenteDato = TemaTouch.Fuente(8.5f, false);
        /// <summary>
        /// Holds the screen point of the last left-button press on any part of any card; the
        /// MouseMove handlers compare against it to decide when a drag begins.
        /// </summary>
        private Point _inicioArrastre;

        public FrmTableroLavanderia()
        {
            // InitializeComponent must run first because ConfigurarUi touches _board and
            // _lblResumen, which it creates.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            _board.BackColor = TemaTouch.Fondo;
            PintarResumen(TemaTouch.TextoTenue);
        }

        private void PintarResumen(Color color)
        {
            _lblResumen.Appearance.ForeColor = color;
            _lblResumen.Appearance.Options.UseForeColor = true;
        }

        /// <summary>
        /// Converts design pixels to the form's current DPI, rounded to the nearest pixel; for
        /// example, at 144 DPI Escalar(250) is 375, and at 120 DPI Escalar(8) is 10.
        /// </summary>
        private int Escalar(int px) => (int)Math.Round(px * DeviceDpi / 96f);

        /// <summary>
        /// Fills the board for the first time; until then the label shows the designer's "Leyendo…"
        /// text.
        /// </summary>
        private void FrmTableroLavanderia_Load(object sender, EventArgs e) => Refrescar();

        private void TxtBuscar_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
                return;

            // Enter runs the same search as the Buscar button, then marks the key as handled.
            Refrescar();
            e.Handled = true;
        }

        private void BtnBuscar_Click(object sender, EventArgs e) => Refrescar();

        private void BtnRefrescar_Click(object sender, EventArgs e)
        {
            // Refrescar clears the search text before reloading, so it always returns the
            // unfiltered list; Buscar keeps the current filter.
            _txtBuscar.Text = string.Empty;
            Refrescar();
        }

        /// <summary>
        /// Resizing only stretches the existing columns to the new height and does not query the
        /// data again.
        /// </summary>
        private void Board_Resize(object sender, EventArgs e) => AjustarAlturas();

        private void Refrescar()
        {
            // Old columns are detached from the board and then disposed from a copied list, so the
            // loop never walks a collection that is changing under it.
            _board.SuspendLayout();
            var viejos = _board.Controls.Cast<Control>().ToList();
            _board.Controls.Clear();
            foreach (var vieja in viejos)
                vieja.Dispose();

            // The finally block resets the cursor and resumes layout, including after the early
            // returns below.
            UseWaitCursor = true;
            try
            {
                // When the probe reports the tables as unavailable, only a notice is shown and no
                // status or order query is made.
                var sondeo = LavanderiaService.SondearEsquema();
                if (!sondeo.Disponible)
                {
                    Aviso(SondaEsquema.Texto(sondeo, "Esta caja todavía no tiene las tablas del módulo de lavandería."));
                    _lblResumen.Text = "Sin tablero";
                    PintarResumen(ColorSemantico.Neutro);
                    return;
                }

                var estatus = LavanderiaService.ObtenerEstatus(true);
                // The pending orders are filtered by the current store and the raw search text.
                var pendientes = LavanderiaService.ObtenerPendientes(Program.IdTienda, _txtBuscar.Text);

                // Si el esquema no trae las columnas esperadas se muestra la falla en vez
                // de dejar el tablero mostrando columnas vacías que parecen decir
                // "no hay ropa en proceso".
                if (!estatus.Columns.Contains("IdEstatus") || !pendientes.Columns.Contains("IdOrden"))
                {
                    MostrarFalla(null);
                    return;
                }

                // The height is computed once and given to every column.
                int alto = AltoColumna();

                int vencidas = 0;
                foreach (DataRow col in estatus.Rows)
                {
                    int idEstatus = Ent(col["IdEstatus"]);
                    // Each status scans every pending row. A row whose IdEstatus matches no status
                    // row lands in no column, yet it still counts toward the summary total.
                    var cards = pendientes.Rows.Cast<DataRow>()
                                               .Where(r => Ent(r["IdEstatus"]) == idEstatus)
                                               .ToList();

                    // A column counts as final when either EsEntregado or EsCancelado is set; a
                    // blank or unparsable Color falls back to the neutral color.
                    var columna = CrearColumna(
                        idEstatus,
                        Txt(col["Nombre"]),
                        ColorDe(Txt(col["Color"]), ColorSemantico.Neutro),
                        Bit(col["EsEntregado"]) || Bit(col["EsCancelado"]),
                        cards,
                        alto);

                    _board.Controls.Add(columna);
                }

                // Only a Vencida value of exactly 1 counts; DBNull reads as 0 through Ent.
                foreach (DataRow r in pendientes.Rows)
                    if (Ent(r["Vencida"]) == 1)
                        vencidas++;

                // For example, 12 rows with 3 overdue give "12 pendientes · 3 VENCIDA(S)" painted
                // in the Malo color; zero rows give "No hay órdenes pendientes".
                _lblResumen.Text = vencidas > 0
                    ? $"{pendientes.Rows.Count} pendientes · {vencidas} VENCIDA(S)"
                    : pendientes.Rows.Count == 0
                        ? "No hay órdenes pendientes"
                        : $"{pendientes.Rows.Count} pendientes";
                PintarResumen(vencidas > 0 ? ColorSemantico.Malo : TemaTouch.TextoTenue);
            }
            catch (Exception ex)
            {
                // The folio that ErroresUi.Mostrar returns is repeated in the board notice so it
                // can be matched with the error dialog.
                var folio = ErroresUi.Mostrar(this, "FrmTableroLavanderia.Refrescar",
                    "No se pudo cargar el tablero de lavandería.", ex, null);
                MostrarFalla(folio);
            }
            finally
            {
                UseWaitCursor = false;
                // Layout resumes before AjustarAlturas runs, so the heights are based on the
                // board's final client size.
                _board.ResumeLayout(true);
                AjustarAlturas();
            }
        }

        /// <remarks>
        /// Distinguir «no se pudo consultar» de «no hay órdenes» es lo más importante de
        /// este método: un tablero que mostrara columnas vacías tras un fallo haría creer
        /// al operador que ya no hay ropa en proceso.
        /// </remarks>
        private void MostrarFalla(string folio)
        {
            // Removes whatever Refrescar had already added before failing, such as columns built
            // before an exception, so that only the failure notice remains.
            foreach (var c in _board.Controls.Cast<Control>().ToList())
                c.Dispose();
            _board.Controls.Clear();

            // The folio is appended only when one exists; the schema-mismatch path passes null.
            Aviso("No se pudo consultar el tablero, así que estas columnas vacías NO significan " +
                "que no haya ropa en proceso. Revise la conexión y presione «Refrescar»." +
                (folio == null ? "" : " (folio " + folio + ")"));
            _lblResumen.Text = "No se pudo consultar";
            PintarResumen(ColorSemantico.Neutro);
        }

        /// <summary>
        /// Places a wrapped label directly on the board, Escalar(700) wide, with its height set by
        /// the text. It is not a Panel, so AjustarAlturas leaves it alone.
        /// </summary>
        private void Aviso(string texto)
        {
            var lbl = new LabelControl
            {
                Text = texto,
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Width = Escalar(700),
                Margin = new Padding(Escalar(16))
            };
            lbl.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lbl.Appearance.ForeColor = ColorSemantico.Neutro;
            lbl.Appearance.Options.UseTextOptions = true;
            lbl.Appearance.Options.UseForeColor = true;
            _board.Controls.Add(lbl);
        }

        private int AltoColumna()
        {
            // For example, at 96 DPI a 600 px client height with 4 px padding on each side gives
            // 600 - 8 - 8 = 584; a 100 px board would give 84, which is raised to the 120 px
            // minimum.
            int disponible = _board.ClientSize.Height - _board.Padding.Vertical - Escalar(8);
            return Math.Max(Escalar(120), disponible);
        }

        private void AjustarAlturas()
        {
            int alto = AltoColumna();
            // Only Panel children are columns; the notice labels added by Aviso are skipped.
            foreach (Control c in _board.Controls)
                if (c is Panel)
                    c.Height = alto;
        }

        private Panel CrearColumna(int idEstatus, string nombre, Color color, bool esFinal,
                                   List<DataRow> cards, int alto)
        {
            // Each column is a fixed-width panel with a colored header docked Top and a scrolling
            // card list docked Fill.
            var panel = new Panel
            {
                Size = new Size(Escalar(ColAncho - 8), alto),
                Margin = new Padding(Escalar(4)),
                BackColor = TemaTouch.Panel2
            };

            var encabezado = new Panel
            {
                Dock = DockStyle.Top,
                Height = Escalar(36),
                BackColor = color
            };

            var titulo = new LabelControl
            {
                Text = esFinal && cards.Count == 0 ? nombre + "  (suelte aquí)" : $"{nombre}  ({cards.Count})",
                Dock = DockStyle.Fill,
                AutoSizeMode = LabelAutoSizeMode.None,
                Padding = new Padding(Escalar(8), 0, Escalar(4), 0)
            };
            titulo.Appearance.Font = FuenteTitulo;
            // The title color is picked from the header color's brightness, because that color
            // comes from the data.
            titulo.Appearance.ForeColor = LuminanciaTexto(color);
            titulo.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            titulo.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
            titulo.Appearance.Options.UseFont = true;
            titulo.Appearance.Options.UseForeColor = true;
            titulo.Appearance.Options.UseTextOptions = true;
            encabezado.Controls.Add(titulo);

            // The body's Tag carries the status id that Body_DragDrop reads as the drop target;
            // only bodies accept drops, not headers.
            var body = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(Escalar(6)),
                Tag = idEstatus,
                AllowDrop = true
            };
            body.DragEnter += Body_DragEnter;
            body.DragDrop += Body_DragDrop;

            foreach (DataRow pendiente in cards)
                body.Controls.Add(CrearTarjeta(pendiente, color));

            // The Fill body is added before the Top header so the header claims its strip first
            // and the body takes the remaining space.
            panel.Controls.Add(body);
            panel.Controls.Add(encabezado);
            return panel;
        }

        private Panel CrearTarjeta(DataRow r, Color colorEstatus)
        {
            int idOrden = Ent(r["IdOrden"]);
            bool vencida = Ent(r["Vencida"]) == 1;
            bool express = Bit(r["EsExpress"]);
            decimal saldo = Dec(r["Saldo"]);

            // Overdue cards switch their background and text to the soft Malo palette; all other
            // cards use the theme colors.
            Color colBorde = vencida ? ColorSemantico.Suave(ColorSemantico.Malo).Fondo : TemaTouch.Panel;
            Color colTextoCard = vencida ? ColorSemantico.Suave(ColorSemantico.Malo).Letra : TemaTouch.Texto;
            Color colTenue = vencida ? ColorSemantico.Suave(ColorSemantico.Malo).Letra : TemaTouch.TextoTenue;

            var card = new Panel
            {
                Width = Escalar(CardAncho),
                BackColor = colBorde,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(Escalar(2), Escalar(2), Escalar(2), Escalar(8)),
                Tag = idOrden,
                Cursor = Cursors.Hand
            };

            var franja = new Panel
            {
                Dock = DockStyle.Left,
                Width = Escalar(5),
                BackColor = colorEstatus
            };

            var datos = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(Escalar(6), Escalar(4), Escalar(2), Escalar(2)),
                Cursor = Cursors.Hand
            };

            // Todas las líneas arrastran igual que la tarjeta: el operador rara vez
            // acierta de primera con el borde y la acción se le quedaba a medias.
            int anchoTexto = Escalar(CardAncho) - Escalar(5) - datos.Padding.Horizontal - 4;
            // The card height starts at the vertical padding of datos (4 + 2 = 6 px at 96 DPI) and
            // grows as Linea adds each label; the text width is the card minus the 5 px stripe,
            // the padding and 4 px, so 205 px at 96 DPI.
            int altoDatos = datos.Padding.Vertical;

            // Each line is a fixed-size, single-line label that is one pixel taller than its font
            // and ends with an ellipsis when cut; it adds its height plus its margin to altoDatos.
            LabelControl Linea(string texto, Font fuente, Color color)
            {
                var l = new LabelControl
                {
                    Text = texto,
                    AutoSizeMode = LabelAutoSizeMode.None,
                    Size = new Size(anchoTexto, fuente.Height + 1),
                    Margin = new Padding(0, 0, 0, 1),
                    Cursor = Cursors.Hand
                };
                l.Appearance.Font = fuente;
                l.Appearance.ForeColor = color;
                l.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
                l.Appearance.Options.UseFont = true;
                l.Appearance.Options.UseForeColor = true;
                l.Appearance.Options.UseTextOptions = true;
                datos.Controls.Add(l);
                altoDatos += l.Height + l.Margin.Vertical;
                return l;
            }

            // Express orders get a lightning suffix after the folio.
            Linea(Txt(r["Folio"]) + (express ? "   ⚡" : ""), FuenteTitulo, colTextoCard);
            Linea(Txt(r["NombreCliente"]), FuenteDato, colTextoCard);
            Linea(Txt(r["TelefonoCliente"]), FuenteDato, colTenue);

            // A null promised date shows "sin fecha"; any other date uses the document culture's
            // short day/month/time format.
            string prometida = r["FechaPrometida"] == DBNull.Value
                ? "sin fecha"
                : Convert.ToDateTime(r["FechaPrometida"]).ToString("dd/MMM HH:mm", FormatoFechaDocumento.Cultura);
            Linea((vencida ? "VENCIDA · " : "Entrega: ") + prometida, FuenteDato, colTextoCard);
            string ubicacion = Txt(r["Ubicacion"]);
            // A positive balance shows "Por cobrar" and the amount with two decimals in the
            // SobreNeutro color; zero or less shows "Pagada" in the Bueno color. The location is
            // appended only when it is not blank.
            Linea((saldo > 0 ? "Por cobrar " + Pesos(saldo) : "Pagada")
                + (ubicacion.Length > 0 ? "   ·   " + ubicacion : ""), FuenteDato,
                saldo > 0 ? ColorSemantico.SobreNeutro : ColorSemantico.Bueno);

            card.Controls.Add(datos);
            card.Controls.Add(franja);
            // The card's height is set from the summed line heights, because the panel does not
            // auto-size.
            card.Height = altoDatos + 2;

            // The card, the stripe, the data panel and every label are wired the same way, so a
            // press or double-click anywhere on the card behaves identically.
            AlPresionar(card, card, idOrden);
            AlPresionar(franja, card, idOrden);
            AlPresionar(datos, card, idOrden);
            foreach (Control hijo in datos.Controls)
                AlPresionar(hijo, card, idOrden);

            return card;
        }

        /// <remarks>
        /// Al arrastrar se envía el IdOrden de la tarjeta, nunca un texto mostrado, así
        /// que el folio o el cliente se pueden imprimir libremente sin que se rompa nada.
        /// </remarks>
        private void AlPresionar(Control c, Panel card, int idOrden)
        {
            // The point is stored in screen coordinates so it stays comparable when the press and
            // the move happen on different child controls.
            c.MouseDown += (_, m) =>
            {
                if (m.Button == MouseButtons.Left)
                    _inicioArrastre = c.PointToScreen(m.Location);
            };
            c.MouseMove += (_, m) =>
            {
                if (m.Button != MouseButtons.Left)
                    return;
                Point actual = c.PointToScreen(m.Location);
                // The drag starts once the pointer moves the system drag distance on either axis;
                // with a 4×4 drag size, a 3 px move in both directions does nothing.
                if (Math.Abs(actual.X - _inicioArrastre.X) < SystemInformation.DragSize.Width &&
                    Math.Abs(actual.Y - _inicioArrastre.Y) < SystemInformation.DragSize.Height)
                    return;
                // The payload is the boxed IdOrden, which is what Body_DragEnter and Body_DragDrop
                // check for.
                card.DoDragDrop(idOrden, DragDropEffects.Move);
            };
            c.DoubleClick += (_, __) => VerHistorial(idOrden);
        }

        private void Body_DragEnter(object sender, DragEventArgs e)
        {
            // Only an int payload is accepted as a move; any other dragged data, such as text or
            // files, shows the no-drop cursor.
            e.Effect = e.Data != null && e.Data.GetDataPresent(typeof(int))
                ? DragDropEffects.Move
                : DragDropEffects.None;
        }

        private void Body_DragDrop(object sender, DragEventArgs e)
        {
            // Ignores drops whose sender or payload does not match what CrearColumna and
            // AlPresionar set up.
            if (!(sender is FlowLayoutPanel body) || !(body.Tag is int idEstatusDestino))
                return;
            if (!(e.Data?.GetData(typeof(int)) is int idOrden))
                return;

            // El saldo se consulta en vez de suponerlo: una orden pendiente puede tener ya
            // abonos y, entonces, no se puede decir que esté pagada por entregarse.
            decimal? saldo = LavanderiaService.SaldoDeOrden(idOrden);
            // A null balance means the lookup failed, so the order is left in place and the user
            // is warned.
            if (saldo == null)
            {
                XtraMessageBox.Show(this,
                    "No se pudo leer el saldo de la orden, así que no se movió. Vuelva a intentarlo; "
                    + "si sigue, muévala desde «Entrega y seguimiento».",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The whole board is rebuilt after Aplicar so that the counts, columns and overdue
            // flags reflect whatever the move did.
            MovimientoEstatusLavanderia.Aplicar(this, idOrden, idEstatusDestino, saldo.Value);
            Refrescar();
        }

        private void VerHistorial(int idOrden)
        {
            try
            {
                // Builds one line per movement with its date, status and user, and puts any
                // non-empty note indented on the following line.
                var h = LavanderiaService.ObtenerHistorial(idOrden);
                // No comprobar una columna que este SELECT siempre devuelve confirmaría un
                // historial irreal ante un esquema diferente; mejor avisar.
                if (!h.Columns.Contains("Fecha"))
                {
                    XtraMessageBox.Show(this,
                        "No se pudo consultar el historial de la orden. Revise la conexión y vuelva a intentarlo.",
                        "Historial de la orden", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var sb = new StringBuilder();
                foreach (DataRow mov in h.Rows)
                {
                    sb.AppendLine($"{Convert.ToDateTime(mov["Fecha"]):dd/MM/yyyy HH:mm}  ·  {Txt(mov["Estatus"])}  ·  {Txt(mov["Usuario"])}");
                    string nota = Txt(mov["Nota"]);
                    if (nota.Length > 0)
                        sb.AppendLine($"      {nota}");
                }

                // An empty result is reported as having no movements, rather than as an empty
                // dialog.
                XtraMessageBox.Show(this, sb.Length == 0 ? "La orden no tiene movimientos registrados." : sb.ToString(),
                    "Historial de la orden", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The error is logged with the order id as context.
                ErroresUi.Mostrar(this, "FrmTableroLavanderia.VerHistorial",
                    "No se pudo leer el historial de la orden.", ex, "IdOrden=" + idOrden);
            }
        }

        private static Color ColorDe(string hex, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return fallback;
            // Accepts anything ColorTranslator.FromHtml parses, such as "#1E88E5" or a color name;
            // any exception falls back to the given color.
            try { return ColorTranslator.FromHtml(hex); }
            catch { return fallback; }
        }

        private static Color LuminanciaTexto(Color fondo)
        {
            // El color de estatus lo captura el operador, así que puede resultar un
            // amarillo o un azul claros; calcular el contraste evita una columna ilegible.
            double luminancia = 0.299 * fondo.R + 0.587 * fondo.G + 0.114 * fondo.B;
            return luminancia < 140 ? Color.White : TemaTouch.Texto;
        }

        private static string Pesos(decimal v) => v.ToString("$#,##0.00");

        /// <summary>
        /// Null and DBNull read as an empty string, 0, 0m or false. Ent and Dec throw on
        /// non-numeric values, which Refrescar's catch turns into the failure notice.
        /// </summary>
        private static string Txt(object o) => o == null || o == DBNull.Value ? "" : (o.ToString() ?? "").Trim();

        private static int Ent(object o) => o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);

        private static decimal Dec(object o) => o == null || o == DBNull.Value ? 0m : Convert.ToDecimal(o);

        private static bool Bit(object o) => o != null && o != DBNull.Value && Convert.ToBoolean(o);
    }

    /// <summary>
    /// FlowLayoutPanel con doble búfer, para que refrescar el tablero no parpadee.
    /// </summary>
    internal sealed class TableroLavanderiaLienzo : FlowLayoutPanel
    {
        public TableroLavanderiaLienzo()
        {
            // Double buffering with all painting done in WM_PAINT avoids the flicker of rebuilding
            // many child controls, and ResizeRedraw repaints the board whenever it resizes.
            DoubleBuffered = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer
                     | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.ResizeRedraw
                     | ControlStyles.UserPaint, true);
        }
    }
}
