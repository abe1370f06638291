/*
 * Shows a help window where the user types a question in their own words, sends it to
 * AyudaService.Preguntar and paints the returned manual sections as stacked cards in a scrolling
 * panel. Each card shows the section body turned from markup into plain readable text. When the
 * item's permission verdict is at or above RequiereAutorizacion and no supervisor has unlocked it
 * in this window, the card shows the permission reason instead. Unlocked section keys live in
 * _autorizadas for the life of the window, and a granted authorization reruns the search so the
 * card is redrawn with its body. Load decides whether the assistant footer and the recharge chat
 * button appear, and Shown runs the initial question if one was passed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Ventas;

namespace IxriZo.Ayuda
{
    /// <summary>
    /// «¿Cómo se hace…?»: una pregunta cualquiera y, abajo, la sección del manual, con el texto
    /// completo a la vista. La búsqueda no necesita internet.
    /// </summary>
    public sealed class FrmAyudaRapida : XtraForm
    {
        private readonly string _preguntaInicial;
        /// <summary>
        /// Section keys a supervisor has authorized while this window is open, compared exactly.
        /// PintarItem reads the set and PedirAutorizacion fills it; nothing removes keys, so later
        /// searches in the same window keep those sections open.
        /// </summary>
        private readonly HashSet<string> _autorizadas = new HashSet<string>(StringComparer.Ordinal);

        public FrmAyudaRapida(string preguntaInicial = null)
        {
            InitializeComponent();
            // Blank or whitespace-only questions are stored as null, so Shown focuses the box
            // instead of searching and ConfigurarUi leaves the box empty.
            _preguntaInicial = string.IsNullOrWhiteSpace(preguntaInicial) ? null : preguntaInicial;
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            _lblEstado.Appearance.ForeColor = TemaTouch.TextoTenue;
            _lblEstado.Appearance.Options.UseForeColor = true;

            if (_preguntaInicial != null) _txtPregunta.Text = _preguntaInicial;
            // The welcome card is drawn here, before Shown; if a question came in, the search run
            // from Shown clears it and paints results.
            MostrarBienvenida();
        }

        private void FrmAyudaRapida_Load(object sender, EventArgs e)
        {
            // Un fallo leyendo el estado de la IA no debe tumbar la ayuda: el botón de la IA se
            // oculta y la búsqueda del manual sigue.
            try { flpPie.Visible = Application.OpenForms.OfType<AccordionShellForm>().Any() && Config.ZaltanexConfig.IAActiva; }
            catch (Exception ex)
            {
                flpPie.Visible = false;
                Diagnostico.ErroresUi.Registrar("FrmAyudaRapida.Load", ex, "no se pudo leer si la IA está encendida; no se ofrece «Preguntarle a Zaltanex»");
            }

            // El chat del proveedor de recargas se ofrece como una fuente más del «¿Cómo se hace…?».
            // Si la configuración no se lee, sólo se oculta el botón: la ayuda del manual sigue.
            try
            {
                // The chat is offered only when the availability check accepts the enabled flag,
                // complete credentials and a widget value. The widget is kept in
                // _widgetChatRecargas for AbrirChatRecargas.
                var opciones = Recargas.RecargaService.BuildDefaultOptionsFromConfig();
                bool disponible = Core.Recargas.ChatEmida.Disponible(
                    opciones.Habilitado, opciones.CredencialesCompletas, opciones.ChatWidget);
                _widgetChatRecargas = disponible ? opciones.ChatWidget : null;
                _btnChatRecargas.Visible = disponible;
            }
            catch (Exception ex)
            {
                _widgetChatRecargas = null;
                _btnChatRecargas.Visible = false;
                Diagnostico.ErroresUi.Registrar("FrmAyudaRapida.Load", ex,
                    "no se pudo leer la configuración de recargas; no se ofrece el chat del proveedor");
            }
        }

        /// <summary>
        /// Widget content for the provider chat; null when the chat is unavailable or the
        /// configuration could not be read, which makes AbrirChatRecargas return at once.
        /// </summary>
        private string _widgetChatRecargas;

        private void BtnChatRecargas_Click(object sender, EventArgs e) => AbrirChatRecargas();

        /// <summary>
        /// La página del widget se escribe a un archivo temporal y se abre con el navegador del sistema.
        /// </summary>
        private void AbrirChatRecargas()
        {
            if (string.IsNullOrWhiteSpace(_widgetChatRecargas)) return;

            // A fixed file name in a subfolder of the temp directory, so each click overwrites the
            // same page instead of adding new files.
            string ruta = Path.Combine(Path.GetTempPath(), "IxriZo", "chat-emida.html");
            try
            {
                // CreateDirectory does nothing when the folder already exists, so calling it on
                // every click is harmless and covers the first use.
                Directory.CreateDirectory(Path.GetDirectoryName(ruta));
                // UTF8Encoding(false) writes the page as UTF-8 without a byte order mark.
                File.WriteAllText(ruta, Core.Recargas.ChatEmida.Pagina(_widgetChatRecargas), new UTF8Encoding(false));
                // UseShellExecute lets the system open the .html file with its associated
                // application, the default browser, instead of trying to run it as a program.
                Process.Start(new ProcessStartInfo { FileName = ruta, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmAyudaRapida.AbrirChatRecargas",
                    "No fue posible abrir el chat del proveedor de recargas en el navegador de esta computadora. Escriba a soporte por WhatsApp con el botón «Soporte».", ex);
            }
        }

        private void FrmAyudaRapida_Shown(object sender, EventArgs e)
        {
            // Si vino con pregunta, busca; si no, deja el cursor listo para escribir.
            if (_preguntaInicial != null) { Buscar(); return; }
            // No initial question: only focus the box, leaving the welcome card in place.
            _txtPregunta.Focus();
        }

        private void BtnBuscar_Click(object sender, EventArgs e) => Buscar();
        private void BtnSoporte_Click(object sender, EventArgs e) => AbrirSoporte();
        private void BtnZaltanex_Click(object sender, EventArgs e) => AbrirZaltanex();

        /// <summary>
        /// ProcessCmdKey sees keys before the focused control. Enter searches only while the
        /// question box has focus, so Enter on a card button still clicks that button. Escape
        /// closes the window from any control, and returning true marks the key as handled.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Enter && _txtPregunta.Focused) { Buscar(); return true; }
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void Buscar()
        {
            // A null Text becomes empty; deciding that a question is empty is left to
            // AyudaService, which answers with PreguntaVacia.
            string pregunta = _txtPregunta.Text ?? "";
            // Old cards are removed before any branch draws, because every branch below places its
            // first card at the top of the panel.
            _pnlResultados.Controls.Clear();

            var respuesta = AyudaService.Preguntar(pregunta, 4);

            switch (respuesta.Veredicto)
            {
                case Core.Ayuda.AyudaBusqueda.Veredicto.SinIndice:
                    Estado("La ayuda no está disponible en esta caja.");
                    // Es un problema de la instalación, no de la pregunta: se avisa y se remite
                    // a soporte en vez de dejar la ventana muda.
                    Aviso("No se pudo cargar el manual.", "Es un problema de la instalación, no de la pregunta. " +
                        "Repórtelo a soporte y, mientras tanto, escríbale por WhatsApp con el botón de arriba.");
                    break;
                case Core.Ayuda.AyudaBusqueda.Veredicto.PreguntaVacia:
                    Estado(respuesta.Motivo);
                    MostrarBienvenida();
                    break;
                case Core.Ayuda.AyudaBusqueda.Veredicto.SinResultados:
                    Estado(respuesta.Motivo);
                    Aviso("El manual no trae nada sobre eso.",
                        "Intente con otras palabras —lo que necesita HACER, no el nombre de la pantalla— " +
                        "o escriba a soporte con el botón de arriba.");
                    break;
                // Catches Dudoso and every other verdict with results. Dudoso shows the service's
                // reason; the rest show a count, for example 3 items give "3 resultado(s).".
                default:
                    Estado(respuesta.Veredicto == Core.Ayuda.AyudaBusqueda.Veredicto.Dudoso
                        ? respuesta.Motivo
                        : $"{respuesta.Items.Count} resultado(s).");
                    // Running vertical offset: each PintarItem call returns the top of the next
                    // card.
                    int y = 0;
                    foreach (var item in respuesta.Items) y = PintarItem(item, y);
                    break;
            }
        }

        /// <summary>
        /// Builds one card at offset y and returns the offset for the next. The inner offset cy
        /// grows per row: title 24, chapter 22, body 198, location 24, button 38; a reason row adds
        /// 40 and the authorize button 38. Example: a procedure with a location line gives cy =
        /// 10+24+22+198+24+38 = 316, card height 322, and the next card starts at y + 332.
        /// </summary>
        private int PintarItem(AyudaService.Item item, int y)
        {
            bool autorizadaAqui = _autorizadas.Contains(item.Permiso.Clave);
            // Relies on the enum order: verdicts below RequiereAutorizacion show the body, those
            // at or above it show only the reason. A key already in _autorizadas shows the body
            // whatever the verdict.
            bool mostrarCuerpo = item.Permiso.Veredicto < Core.Ayuda.AyudaPermiso.Veredicto.RequiereAutorizacion || autorizadaAqui;

            // Anchored left and right so the card stretches with the panel when the window is
            // resized.
            var card = new PanelControl
            {
                Location = new Point(4, y),
                Width = _pnlResultados.ClientSize.Width - 28,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple
            };

            int cy = 10;
            var lblTitulo = new LabelControl
            {
                Text = item.Seccion.Titulo,
                Location = new Point(12, cy),
                AutoSizeMode = LabelAutoSizeMode.None,
                Width = card.Width - 30,
                Height = 22,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            lblTitulo.Appearance.FontSizeDelta = 2;
            lblTitulo.Appearance.FontStyleDelta = FontStyle.Bold;
            lblTitulo.Appearance.Options.UseFont = true;
            lblTitulo.Appearance.ForeColor = TemaTouch.Texto;
            lblTitulo.Appearance.Options.UseForeColor = true;
            card.Controls.Add(lblTitulo);
            cy += 24;

            var lblCapitulo = new LabelControl
            {
                Text = item.Seccion.Capitulo + (item.EsSugerencia ? "   ·   quizá no sea esto" : ""),
                Location = new Point(12, cy),
                AutoSizeMode = LabelAutoSizeMode.None,
                Width = card.Width - 30,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            lblCapitulo.Appearance.ForeColor = TemaTouch.TextoTenue;
            lblCapitulo.Appearance.Options.UseForeColor = true;
            card.Controls.Add(lblCapitulo);
            cy += 22;

            if (mostrarCuerpo)
            {
                // El texto del manual, íntegro y en solo lectura.
                var memo = new MemoEdit
                {
                    Location = new Point(12, cy),
                    Width = card.Width - 30,
                    Height = 190,
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                    Text = TextoLegible(item.Seccion.Cuerpo)
                };
                memo.Properties.ReadOnly = true;
                memo.Properties.ScrollBars = ScrollBars.Vertical;
                memo.Properties.Appearance.BackColor = TemaTouch.Panel;
                memo.Properties.Appearance.Options.UseBackColor = true;
                card.Controls.Add(memo);
                cy += 198;

                if (item.EsProcedimiento)
                {
                    // Solo donde el manual documentó paso a paso.
                    if (item.Seccion.DondeEsta.Length > 0)
                    {
                        var donde = new LabelControl
                        {
                            Text = "Dónde está:  " + AyudaService.Ruta(item),
                            Location = new Point(12, cy),
                            AutoSizeMode = LabelAutoSizeMode.None,
                            Width = card.Width - 30,
                            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
                        };
                        donde.Appearance.ForeColor = TemaTouch.Texto;
                        donde.Appearance.Options.UseForeColor = true;
                        card.Controls.Add(donde);
                        cy += 24;
                    }

                    var btnAbrir = new SimpleButton
                    {
                        Text = item.PuedeAbrir ? "¿Desea hacerlo ahora?" : "¿Dónde se hace?",
                        Location = new Point(12, cy),
                        Size = new Size(Math.Min(360, card.Width - 40), 30)
                    };
                    btnAbrir.Appearance.FontStyleDelta = FontStyle.Bold;
                    btnAbrir.Appearance.Options.UseFont = true;
                    // The lambda captures this card's item, so each button acts on its own
                    // section.
                    btnAbrir.Click += (_, __) => Abrir(item);
                    card.Controls.Add(btnAbrir);
                    cy += 38;
                }
            }
            else
            {
                var lblMotivo = new LabelControl
                {
                    Text = item.Permiso.Motivo,
                    Location = new Point(12, cy),
                    AutoSizeMode = LabelAutoSizeMode.None,
                    Width = card.Width - 30,
                    Height = 34,
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
                };
                lblMotivo.Appearance.ForeColor = Helpers.ColorSemantico.Alerta;
                lblMotivo.Appearance.Options.UseForeColor = true;
                card.Controls.Add(lblMotivo);
                cy += 40;

                // Only RequiereAutorizacion offers the supervisor button; verdicts above it show
                // the reason with no way to unlock from here.
                if (item.Permiso.Veredicto == Core.Ayuda.AyudaPermiso.Veredicto.RequiereAutorizacion)
                {
                    var btnAutorizar = new SimpleButton
                    {
                        Text = "Pedir autorización de un supervisor",
                        Location = new Point(12, cy),
                        Size = new Size(Math.Min(320, card.Width - 40), 30)
                    };
                    btnAutorizar.Click += (_, __) => PedirAutorizacion(item);
                    card.Controls.Add(btnAutorizar);
                    cy += 38;
                }
            }

            // 6 px bottom margin inside the card.
            card.Height = cy + 6;
            _pnlResultados.Controls.Add(card);
            // 10 px gap before the next card.
            return y + card.Height + 10;
        }

        /// <summary>
        /// Tarjeta de aviso arriba del panel de resultados: un título en negritas y un detalle.
        /// </summary>
        private void Aviso(string titulo, string detalle)
        {
            // Always placed at the top of the panel with a fixed 96 px height. Every caller clears
            // the panel first (Buscar before its switch, MostrarBienvenida itself), so the card
            // never overlaps others.
            var tarjeta = new PanelControl
            {
                Location = new Point(4, 0),
                Width = _pnlResultados.ClientSize.Width - 28,
                Height = 96,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder
            };
            var lblTitulo = new LabelControl
            {
                Text = titulo,
                Location = new Point(12, 12),
                AutoSizeMode = LabelAutoSizeMode.None,
                Width = tarjeta.Width - 30,
                Height = 20,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            lblTitulo.Appearance.FontSizeDelta = 1;
            lblTitulo.Appearance.FontStyleDelta = FontStyle.Bold;
            lblTitulo.Appearance.Options.UseFont = true;
            var lblDetalle = new LabelControl
            {
                Text = detalle,
                Location = new Point(12, 38),
                AutoSizeMode = LabelAutoSizeMode.None,
                Width = tarjeta.Width - 30,
                Height = 48,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            lblDetalle.Appearance.ForeColor = TemaTouch.TextoTenue;
            lblDetalle.Appearance.Options.UseForeColor = true;
            tarjeta.Controls.AddRange(new Control[] { lblTitulo, lblDetalle });
            _pnlResultados.Controls.Add(tarjeta);
        }

        /// <summary>Al entrar sin haber preguntado nada: qué es esto y un par de preguntas tipo.</summary>
        private void MostrarBienvenida()
        {
            // Cleared again because ConfigurarUi calls this on an empty panel and Buscar calls it
            // after its own clear; the welcome card must be alone.
            _pnlResultados.Controls.Clear();
            Aviso(
                "Pregunte con sus propias palabras.",
                "«cómo doy de alta un artículo» · «no me cuadra la caja» · «cómo devuelvo mercancía» · " +
                "«el cliente me debe y quiero cobrarle» · «cómo facturo un ticket»");
            // The status line reports the size of the embedded manual index, or the same
            // unavailable message Buscar gives for SinIndice.
            Estado(AyudaManualEmbebido.Disponible
                ? $"{AyudaManualEmbebido.Indice.Count} temas disponibles. Funciona sin internet."
                : "La ayuda no está disponible en esta caja.");
        }

        private void Estado(string texto) => _lblEstado.Text = texto;

        /// <summary>
        /// Si un supervisor autoriza, la tarjeta pasa a mostrar su sección completa.
        /// </summary>
        private void PedirAutorizacion(AyudaService.Item item)
        {
            // A refused or cancelled authorization returns false and nothing changes. When
            // granted, the key is stored and Buscar reruns with whatever the question box holds at
            // that moment.
            if (!AyudaService.AutorizarSeccion(this, item)) return;
            _autorizadas.Add(item.Permiso.Clave);
            Buscar();
        }

        /// <summary>
        /// Abre el destino y deja la ayuda cerrada; si no se puede, explica dónde se hace.
        /// </summary>
        private void Abrir(AyudaService.Item item)
        {
            string noExiste = AyudaService.AbrirDestino(this, item);
            // A null result means the destination opened, so help closes; any text is an
            // explanation of where the task is done, and the window stays open.
            if (noExiste == null) { Close(); return; }
            XtraMessageBox.Show(this, noExiste, "Dónde se hace", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Cierra esta ventana y abre el asistente con IA desde la ventana principal. Se abre con
        /// BeginInvoke para que el cierre termine antes.
        /// </summary>
        private void AbrirZaltanex()
        {
            // The footer is shown only when the main shell exists, but the shell can close while
            // this window is open; without it the click does nothing.
            var shell = Application.OpenForms.OfType<AccordionShellForm>().FirstOrDefault();
            if (shell == null) return;

            // Close runs first, and BeginInvoke queues the module opening on the shell's message
            // loop so it runs after this window has finished closing.
            Close();
            shell.BeginInvoke(new Action(() =>
            {
                // Si el módulo no se puede abrir, se informa en lugar de no hacer nada.
                try { shell.AbrirModuloPorNombre("Asistente del negocio (IA)"); }
                catch (Exception ex)
                {
                    // By the time the queued call runs the shell may be disposed; then the error
                    // is only logged, since there is no window to show it over.
                    if (!shell.IsDisposed) Diagnostico.ErroresUi.Mostrar(shell, "FrmAyudaRapida.AbrirZaltanex",
                        "No se pudo abrir el Asistente del negocio (IA).", ex);
                    else Diagnostico.ErroresUi.Registrar("FrmAyudaRapida.AbrirZaltanex", ex, null);
                }
            }));
        }

        private void AbrirSoporte()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://wa.me/5210000000000",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // The message repeats the support address with its link prefix swapped for "+", so
                // the user can write to it by hand when no application opens the link.
                Diagnostico.ErroresUi.Mostrar(this, "FrmAyudaRapida.AbrirSoporte",
                    "No fue posible abrir WhatsApp en esta computadora. Escriba a soporte al " +
                    "https://wa.me/5210000000000".Replace("https://wa.me/", "+") + ".", ex);
            }
        }

        /// <summary>
        /// El manual trae tablas, negritas, marcas de código y viñetas —formato de documento—.
        /// Esto es para LEERSE: se quita el marcado, las filas de las tablas se vuelven pares
        /// «cabecera: valor» y los bloques de código y separadores se omiten.
        /// </summary>
        private static string TextoLegible(string md)
        {
            // limpio collects output lines; cabeceraTabla holds the header cells of the table
            // being read, null outside a table, so the first pipe row of each table becomes its
            // header.
            var limpio = new List<string>();
            List<string> cabeceraTabla = null;
            // Line endings are normalized to LF before splitting, and a null body becomes empty
            // text.
            foreach (string sucia in (md ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                string linea = sucia.TrimEnd();
                if (linea.StartsWith("## ", StringComparison.Ordinal)) continue;
                // Subheadings are kept as their text in upper case; level-two headings above are
                // dropped entirely.
                if (linea.StartsWith("### ", StringComparison.Ordinal))
                    linea = linea.Substring(4).Trim().ToUpperInvariant();
                // Only the fence lines themselves are skipped; lines between fences pass on as
                // ordinary text through Plano.
                if (linea.TrimStart().StartsWith("```", StringComparison.Ordinal)) continue;
                if (linea.Trim() == "---") continue;

                string sindecorar = linea.Replace("**", "").TrimStart();
                // Location and open lines are dropped even when bolded; the card shows the
                // location separately through AyudaService.Ruta.
                if (sindecorar.StartsWith("Abrir:", StringComparison.OrdinalIgnoreCase)
                    || sindecorar.StartsWith("Dónde está", StringComparison.OrdinalIgnoreCase)) continue;

                // Table separator rows such as |---|:--:| are skipped before the pipe check below,
                // so they never become a header or a row.
                if (Regex.IsMatch(linea.Trim(), @"^\|[\s:\-|]+\|$")) continue;

                // Example: header | Campo | Uso | then row | **Precio** | lo que cobra | gives "•
                // Precio", "    Uso: lo que cobra" and a blank line. The header's first cell is
                // never printed; empty cells are skipped, and columns beyond the header get no
                // label.
                if (linea.TrimStart().StartsWith("|", StringComparison.Ordinal))
                {
                    var celdas = Celdas(linea);
                    if (cabeceraTabla == null) { cabeceraTabla = celdas; continue; }
                    if (celdas.Count > 0 && celdas[0].Length > 0) limpio.Add("• " + Plano(celdas[0]));
                    for (int i = 1; i < celdas.Count; i++)
                    {
                        if (celdas[i].Length == 0) continue;
                        string cabecera = i < cabeceraTabla.Count ? Plano(cabeceraTabla[i]) : "";
                        limpio.Add(cabecera.Length > 0 ? "    " + cabecera + ": " + Plano(celdas[i]) : "    " + Plano(celdas[i]));
                    }
                    limpio.Add("");
                    continue;
                }
                // Any non-table line, including a blank one, ends the table, so the next table
                // reads its own header.
                cabeceraTabla = null;
                limpio.Add(Plano(linea));
            }

            // Varias líneas en blanco seguidas se dejan en una.
            var sinAvisosRepetidos = new List<string>();
            // Example: text, blank, blank, text becomes text, blank, text; whitespace-only lines
            // count as blank.
            bool ultimoEsBlanco = false;
            foreach (string linea in limpio)
            {
                bool esBlanco = linea.Trim().Length == 0;
                if (esBlanco && ultimoEsBlanco) continue;
                sinAvisosRepetidos.Add(linea);
                ultimoEsBlanco = esBlanco;
            }
            // The final Trim removes leading and trailing blank lines.
            return string.Join(Environment.NewLine, sinAvisosRepetidos).Trim();
        }

        /// <summary>
        /// Removes every asterisk and backtick, including literal ones, and turns the arrow into
        /// "-&gt;" for plain reading.
        /// </summary>
        private static string Plano(string s)
            => (s ?? "").Replace("**", "").Replace("*", "").Replace("`", "").Replace("→", "->").Trim();

        /// <summary>
        /// Drops one leading and one trailing pipe, then splits and trims each cell: "| a | b |"
        /// gives ["a", "b"], and "||" gives one empty cell.
        /// </summary>
        private static List<string> Celdas(string linea)
        {
            string trabajo = linea.Trim();
            if (trabajo.StartsWith("|", StringComparison.Ordinal)) trabajo = trabajo.Substring(1);
            if (trabajo.EndsWith("|", StringComparison.Ordinal)) trabajo = trabajo.Substring(0, trabajo.Length - 1);
            return trabajo.Split('|').Select(c => c.Trim()).ToList();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        #region Código generado por el diseñador

        private IContainer components = null;
        private TableLayoutPanel tlpPregunta;
        private LabelControl lblInstruccion;
        private TextEdit _txtPregunta;
        private SimpleButton _btnBuscar;
        private SimpleButton _btnSoporte;
        private SimpleButton _btnChatRecargas;
        private PanelControl _pnlResultados;
        private LabelControl _lblEstado;
        private FlowLayoutPanel flpPie;
        private SimpleButton btnZaltanex;

        /// <summary>
        /// The question row is a four-column table docked at the top: the text box takes the spare
        /// width and the three buttons size to content. Results fill the middle, and the footer and
        /// status line dock at the bottom. The chat button and footer start hidden, and Load
        /// decides whether they appear.
        /// </summary>
        private void InitializeComponent()
        {
            this.tlpPregunta = new TableLayoutPanel();
            this.lblInstruccion = new LabelControl();
            this._txtPregunta = new TextEdit();
            this._btnBuscar = new SimpleButton();
            this._btnSoporte = new SimpleButton();
            this._btnChatRecargas = new SimpleButton();
            this._pnlResultados = new PanelControl();
            this._lblEstado = new LabelControl();
            this.flpPie = new FlowLayoutPanel();
            this.btnZaltanex = new SimpleButton();
            this.tlpPregunta.SuspendLayout();
            ((ISupportInitialize)(this._txtPregunta.Properties)).BeginInit();
            ((ISupportInitialize)(this._pnlResultados)).BeginInit();
            this.flpPie.SuspendLayout();
            this.SuspendLayout();
            // 
            // tlpPregunta
            // 
            this.tlpPregunta.AutoSize = true;
            this.tlpPregunta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpPregunta.ColumnCount = 4;
            this.tlpPregunta.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tlpPregunta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpPregunta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpPregunta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpPregunta.Controls.Add(this.lblInstruccion, 0, 0);
            this.tlpPregunta.SetColumnSpan(this.lblInstruccion, 4);
            this.tlpPregunta.Controls.Add(this._txtPregunta, 0, 1);
            this.tlpPregunta.Controls.Add(this._btnBuscar, 1, 1);
            this.tlpPregunta.Controls.Add(this._btnSoporte, 2, 1);
            this.tlpPregunta.Controls.Add(this._btnChatRecargas, 3, 1);
            this.tlpPregunta.Dock = System.Windows.Forms.DockStyle.Top;
            this.tlpPregunta.Location = new System.Drawing.Point(0, 0);
            this.tlpPregunta.Name = "tlpPregunta";
            this.tlpPregunta.Padding = new System.Windows.Forms.Padding(11, 9, 11, 9);
            this.tlpPregunta.RowCount = 2;
            this.tlpPregunta.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpPregunta.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpPregunta.Size = new System.Drawing.Size(760, 80);
            this.tlpPregunta.TabIndex = 0;
            // 
            // lblInstruccion
            // 
            this.lblInstruccion.Anchor = AnchorStyles.Left;
            this.lblInstruccion.Location = new System.Drawing.Point(14, 12);
            this.lblInstruccion.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);
            this.lblInstruccion.Name = "lblInstruccion";
            this.lblInstruccion.Size = new System.Drawing.Size(290, 13);
            this.lblInstruccion.TabIndex = 3;
            this.lblInstruccion.Text = "Escriba lo que necesita hacer, con sus propias palabras:";
            // 
            // _txtPregunta
            // 
            this._txtPregunta.Anchor = ((AnchorStyles)(AnchorStyles.Left | AnchorStyles.Right));
            this._txtPregunta.Location = new System.Drawing.Point(14, 39);
            this._txtPregunta.Name = "_txtPregunta";
            this._txtPregunta.Properties.NullValuePrompt = "por ejemplo: no me cuadra la caja";
            this._txtPregunta.Properties.NullValuePromptShowForEmptyValue = true;
            this._txtPregunta.Size = new System.Drawing.Size(300, 22);
            this._txtPregunta.TabIndex = 0;
            // 
            // _btnBuscar
            // 
            this._btnBuscar.Anchor = AnchorStyles.Right;
            this._btnBuscar.Location = new System.Drawing.Point(559, 35);
            this._btnBuscar.Margin = new System.Windows.Forms.Padding(6, 3, 3, 3);
            this._btnBuscar.Name = "_btnBuscar";
            this._btnBuscar.Size = new System.Drawing.Size(96, 30);
            this._btnBuscar.TabIndex = 1;
            this._btnBuscar.Text = "Buscar";
            this._btnBuscar.Click += new System.EventHandler(this.BtnBuscar_Click);
            // 
            // _btnSoporte
            // 
            this._btnSoporte.Anchor = AnchorStyles.Right;
            this._btnSoporte.Location = new System.Drawing.Point(661, 35);
            this._btnSoporte.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this._btnSoporte.Name = "_btnSoporte";
            this._btnSoporte.Size = new System.Drawing.Size(85, 30);
            this._btnSoporte.TabIndex = 2;
            this._btnSoporte.Text = "Soporte";
            this._btnSoporte.ToolTip = "Escribirle a soporte por WhatsApp";
            this._btnSoporte.Click += new System.EventHandler(this.BtnSoporte_Click);
            // 
            // _btnChatRecargas
            // 
            this._btnChatRecargas.Anchor = AnchorStyles.Right;
            this._btnChatRecargas.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this._btnChatRecargas.Name = "_btnChatRecargas";
            this._btnChatRecargas.Size = new System.Drawing.Size(130, 30);
            this._btnChatRecargas.TabIndex = 3;
            this._btnChatRecargas.Text = "Chat de recargas";
            this._btnChatRecargas.ToolTip = "Soporte de Emida para recargas y pagos de servicio";
            this._btnChatRecargas.Visible = false;
            this._btnChatRecargas.Click += new System.EventHandler(this.BtnChatRecargas_Click);
            // 
            // _pnlResultados
            // 
            this._pnlResultados.AutoScroll = true;
            this._pnlResultados.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this._pnlResultados.Dock = System.Windows.Forms.DockStyle.Fill;
            this._pnlResultados.Location = new System.Drawing.Point(0, 80);
            this._pnlResultados.Name = "_pnlResultados";
            this._pnlResultados.Padding = new System.Windows.Forms.Padding(10);
            this._pnlResultados.Size = new System.Drawing.Size(760, 416);
            this._pnlResultados.TabIndex = 1;
            // 
            // _lblEstado
            // 
            this._lblEstado.AutoSizeMode = LabelAutoSizeMode.None;
            this._lblEstado.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._lblEstado.Location = new System.Drawing.Point(0, 534);
            this._lblEstado.Name = "_lblEstado";
            this._lblEstado.Padding = new System.Windows.Forms.Padding(14, 6, 14, 0);
            this._lblEstado.Size = new System.Drawing.Size(760, 26);
            this._lblEstado.TabIndex = 3;
            this._lblEstado.Text = "Pregunte con sus propias palabras.";
            // 
            // flpPie
            // 
            this.flpPie.AutoSize = true;
            this.flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpPie.Controls.Add(this.btnZaltanex);
            this.flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flpPie.Location = new System.Drawing.Point(0, 496);
            this.flpPie.Name = "flpPie";
            this.flpPie.Padding = new System.Windows.Forms.Padding(11, 0, 11, 2);
            this.flpPie.Size = new System.Drawing.Size(760, 38);
            this.flpPie.TabIndex = 2;
            this.flpPie.Visible = false;
            this.flpPie.WrapContents = false;
            // 
            // btnZaltanex
            // 
            this.btnZaltanex.Location = new System.Drawing.Point(14, 3);
            this.btnZaltanex.Name = "btnZaltanex";
            this.btnZaltanex.Size = new System.Drawing.Size(170, 30);
            this.btnZaltanex.TabIndex = 0;
            this.btnZaltanex.Text = "Preguntarle a Zaltanex";
            this.btnZaltanex.ToolTip = "El asistente con IA: entiende la pregunta y además consulta datos del negocio";
            this.btnZaltanex.Click += new System.EventHandler(this.BtnZaltanex_Click);
            // 
            // FrmAyudaRapida
            // 
            this.ClientSize = new System.Drawing.Size(760, 560);
            this.Controls.Add(this._pnlResultados);
            this.Controls.Add(this.flpPie);
            this.Controls.Add(this._lblEstado);
            this.Controls.Add(this.tlpPregunta);
            this.KeyPreview = true;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(520, 400);
            this.Name = "FrmAyudaRapida";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "¿Cómo se hace…?";
            this.Load += new System.EventHandler(this.FrmAyudaRapida_Load);
            this.Shown += new System.EventHandler(this.FrmAyudaRapida_Shown);
            this.tlpPregunta.ResumeLayout(false);
            this.tlpPregunta.PerformLayout();
            ((ISupportInitialize)(this._txtPregunta.Properties)).EndInit();
            ((ISupportInitialize)(this._pnlResultados)).EndInit();
            this.flpPie.ResumeLayout(false);
            this.flpPie.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
