/*
 * Shows production orders as a Kanban board, with one column per stage and one card per order.
 * Refrescar rebuilds the whole board from TrackerProduccionService each time: on load, on the
 * Refrescar button, and after every action a card starts. Those actions are a drag to another
 * column, start or finish the current stage, apply or close, and open the order. Each column body
 * keeps its stage id in Tag. Each drag carries the order id as a boxed int, so DragDrop needs no
 * lookup into the cards. The cost-visibility flag is read once per rebuild and shared by every
 * card built in it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Produccion
{
    /// <summary>
    /// Tracker/Kanban de producción: una columna por etapa con sus órdenes como tarjetas. Arrastrar
    /// una tarjeta a otra columna la mueve a esa etapa.
    /// </summary>
    public class FrmTrackerProduccion : XtraForm
    {
        /// <summary>
        /// Horizontal step between column origins. The third column starts at x = 8 + 2 × 244 =
        /// 496.
        /// </summary>
        private const int ColAncho = 244;   // 236 de columna + 8 de separación
        /// <summary>
        /// Labels on a card are CardAncho - 20 = 196 wide, so they fit after the 12-pixel left
        /// offset.
        /// </summary>
        private const int CardAncho = 216;  // ancho de columna menos márgenes

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel pnlBarra;
        private LabelControl lblTitulo;
        private SimpleButton btnRefrescar;
        private System.Windows.Forms.Panel pnlTablero;

        public FrmTrackerProduccion()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set in Refrescar before any card is built; CrearTarjeta reads it to decide whether to
        /// add the cost label.
        /// </summary>
        private bool _verCostos;
        /// <summary>
        /// Shared by every column header and card folio label. It is released in Dispose only after
        /// those labels are gone.
        /// </summary>
        private readonly Font _fuenteNegrita = new Font("Segoe UI", 10f, FontStyle.Bold);

        // Quita las columnas del tablero y las libera cuando termina el evento en curso, porque
        // quien llama puede ser un control de esas mismas columnas.
        private void LimpiarTablero()
        {
            // The controls are copied to an array first, because Clear empties the collection that
            // the later Dispose loop needs.
            var viejos = pnlTablero.Controls.Cast<System.Windows.Forms.Control>().ToArray();
            pnlTablero.Controls.Clear();
            if (viejos.Length == 0) { return; }
            // Callers such as Body_DragDrop and the card buttons run inside an event of a control
            // being removed here. BeginInvoke delays its disposal until that handler has returned.
            if (IsHandleCreated) { BeginInvoke(new Action(() => { foreach (var c in viejos) { c.Dispose(); } })); }
            else { foreach (var c in viejos) { c.Dispose(); } }
        }

        private void FrmTrackerProduccion_Load(object sender, EventArgs e) => Refrescar();

        private void BtnRefrescar_Click(object sender, EventArgs e) => Refrescar();

        // El tablero solo scrollea en horizontal (las columnas siguen el alto del tablero). Sin esto, al
        // redimensionar queda espacio muerto abajo.
        private void PnlTablero_Resize(object sender, EventArgs e)
        {
            // The -8 matches the height Refrescar gives columns placed at y = 4, so a resize keeps
            // the same 4-pixel margin at top and bottom.
            foreach (System.Windows.Forms.Control c in pnlTablero.Controls)
            {
                c.Height = pnlTablero.ClientSize.Height - 8;
            }
        }

        private void Refrescar()
        {
            // Layout is suspended while all columns are removed and re-added. The finally block
            // resumes it on every path, including the early return and the error path.
            pnlTablero.SuspendLayout();
            LimpiarTablero();
            try
            {
                // When the service reports itself unavailable, the board shows only this notice
                // and no columns.
                if (!TrackerProduccionService.Disponible())
                {
                    pnlTablero.Controls.Add(new LabelControl
                    {
                        Text = "Faltan las tablas de etapas/operaciones. Aplique las migraciones (reinicie el programa).",
                        Location = new Point(20, 20), AutoSizeMode = LabelAutoSizeMode.None, Size = new Size(700, 20)
                    });
                    return;
                }

                var columnas = TrackerProduccionService.Columnas();
                // Any store id of zero or below is passed as 0.
                var tarjetas = TrackerProduccionService.Tarjetas(Program.IdTienda > 0 ? Program.IdTienda : 0);
                _verCostos = IxriZo.Inventario.CostosVisibles.Permitido();

                int x = 8;
                // Read once, so every column built in this pass gets the same height.
                int alto = pnlTablero.ClientSize.Height - 8;
                foreach (var etapa in columnas)
                {
                    // Orders are matched to columns by IdEtapaActual. An order whose stage id is
                    // neither null nor one of the returned columns appears in no column.
                    var ordenes = tarjetas.Where(t => t.IdEtapaActual == etapa.IdEtapa).ToList();
                    // If the stage's colour text is empty or does not parse, the header uses the
                    // grey-blue fallback.
                    pnlTablero.Controls.Add(CrearColumna(etapa.IdEtapa, etapa.Nombre, ColorDe(etapa.Color, Color.FromArgb(120, 144, 156)),
                        ordenes, x, alto));
                    x += ColAncho;
                }

                // Órdenes sin etapa asignada: columna aparte para que no se pierdan.
                var sinEtapa = tarjetas.Where(t => t.IdEtapaActual == null).ToList();
                if (sinEtapa.Count > 0)
                {
                    // This column is tagged with stage -1. Body_DragDrop ignores drops on any
                    // stage id of zero or below, so orders cannot be moved into it.
                    pnlTablero.Controls.Add(CrearColumna(-1, "Sin etapa", Color.FromArgb(158, 158, 158), sinEtapa, x, alto));
                }
            }
            catch (Exception ex)
            {
                // The incident folio returned by the log call is shown to the user so the failure
                // can be matched to its record.
                string folio = IxriZo.Diagnostico.ErroresUi.Registrar("FrmTrackerProduccion.Refrescar", ex);
                // Clears again so that columns added before the exception don't stay on screen
                // under the error notice.
                LimpiarTablero();
                pnlTablero.Controls.Add(new LabelControl
                {
                    Text = "No se pudo leer el tablero de producción; lo que se ve no son las órdenes de hoy. " +
                           "Vuelva a intentarlo con «Refrescar». Folio de incidente: " + folio + ".",
                    Location = new Point(20, 20), AutoSizeMode = LabelAutoSizeMode.None, Size = new Size(700, 40)
                });
            }
            finally
            {
                pnlTablero.ResumeLayout();
            }
        }

        private System.Windows.Forms.Panel CrearColumna(int idEtapa, string nombre, Color color,
            List<TrackerProduccionService.Tarjeta> cards, int x, int alto)
        {
            // The 236 width plus the 8-pixel gap makes up ColAncho.
            var col = new System.Windows.Forms.Panel { Location = new Point(x, 4), Size = new Size(236, alto), BackColor = Color.FromArgb(236, 239, 243), BorderStyle = BorderStyle.None };
            var header = new System.Windows.Forms.Panel { Dock = DockStyle.Top, Height = 34, BackColor = color };
            // The header shows the name with the card count, for example "Corte  (3)".
            var lbl = new LabelControl { Text = $"{nombre}  ({cards.Count})", Location = new Point(8, 8), AutoSizeMode = LabelAutoSizeMode.None, Size = new Size(220, 18) };
            lbl.Appearance.Font = _fuenteNegrita;
            // Chooses white or dark text from the header colour's brightness, so the title stays
            // readable on any stage colour.
            lbl.Appearance.ForeColor = LuminanciaTexto(color);
            lbl.Appearance.Options.UseFont = true;
            lbl.Appearance.Options.UseForeColor = true;
            header.Controls.Add(lbl);
            col.Controls.Add(header);

            // Tag = idEtapa is what Body_DragDrop reads to learn the target stage.
            var body = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, Padding = new Padding(6), Tag = idEtapa
            };
            body.AllowDrop = true;
            body.DragEnter += Body_DragEnter;
            body.DragDrop += Body_DragDrop;
            foreach (var t in cards)
            {
                body.Controls.Add(CrearTarjeta(t, color));
            }
            col.Controls.Add(body);
            // The body is moved to child index 0 after it is added, so it docks last and the Fill
            // body only takes the space below the header.
            col.Controls.SetChildIndex(body, 0);
            return col;
        }

        private void Body_DragEnter(object sender, DragEventArgs e)
        {
            // Only drags that carry an int payload, as started by AttachGestosTarjeta, are
            // accepted. Any other dragged data shows the no-drop cursor.
            e.Effect = e.Data != null && e.Data.GetDataPresent(typeof(int)) ? DragDropEffects.Move : DragDropEffects.None;
        }

        private void Body_DragDrop(object sender, DragEventArgs e)
        {
            // El cuerpo de la columna destino guardó su IdEtapa en Tag; la orden arrastrada viaja como payload (int).
            if (!(sender is FlowLayoutPanel body) || !(body.Tag is int idEtapa)) { return; }
            // A drop whose data holds no int is ignored silently.
            if (!(e.Data?.GetData(typeof(int)) is int idOrden)) { return; }
            if (idEtapa <= 0) { return; }

            // A failure is reported but not rethrown, and the board is rebuilt either way. After a
            // rejected move it shows the stored stage again.
            try { TrackerProduccionService.MoverAEtapa(idOrden, idEtapa); }
            catch (Exception ex) { IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmTrackerProduccion.MoverAEtapa", "No se movió la orden a esa etapa.", ex, "orden " + idOrden + ", etapa " + idEtapa); }
            // This rebuild removes the column whose body raised this event; LimpiarTablero defers
            // its disposal.
            Refrescar();
        }

        // Iniciar = registra inicio en la etapa actual. Terminar = marca terminación de la etapa actual.
        private void AvanzarEtapa(int idOrden, bool iniciar)
        {
            try
            {
                if (iniciar) { TrackerProduccionService.IniciarActual(idOrden); }
                else { TrackerProduccionService.TerminarActual(idOrden); }
            }
            catch (Exception ex) { IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmTrackerProduccion.AvanzarEtapa", iniciar ? "No se inició la etapa de la orden." : "No se terminó la etapa de la orden.", ex, "orden " + idOrden); }
            // The rebuild runs even if the call failed, so the card shows its stored state.
            Refrescar();
        }

        private System.Windows.Forms.Panel CrearTarjeta(TrackerProduccionService.Tarjeta t, Color colorEtapa)
        {
            // Tag holds the order id, and the card is the control that DoDragDrop is called on.
            var card = new System.Windows.Forms.Panel { Size = new Size(CardAncho, 132), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(2, 2, 2, 8), Tag = t.IdOrden, Cursor = Cursors.Hand };

            // Franja de color de la etapa a la izquierda.
            card.Controls.Add(new System.Windows.Forms.Panel { BackColor = colorEtapa, Location = new Point(0, 0), Size = new Size(5, 130) });

            var lblFolio = new LabelControl { Text = t.Folio, Location = new Point(12, 6), AutoSizeMode = LabelAutoSizeMode.None, Size = new Size(CardAncho - 20, 18) };
            lblFolio.Appearance.Font = _fuenteNegrita;
            lblFolio.Appearance.Options.UseFont = true;
            card.Controls.Add(lblFolio);

            card.Controls.Add(new LabelControl { Text = t.ProductoTerminado, Location = new Point(12, 26), AutoSizeMode = LabelAutoSizeMode.None, Size = new Size(CardAncho - 20, 16) });
            // The "0.###" format shows up to three decimals without trailing zeros. 2.5 prints as
            // "2.5" and 3 prints as "3".
            card.Controls.Add(new LabelControl { Text = $"Cant: {t.Cantidad:0.###}   ·   {t.Estado}", Location = new Point(12, 44), AutoSizeMode = LabelAutoSizeMode.None, Size = new Size(CardAncho - 20, 16) });
            if (_verCostos)
            {
                // Present only when costs are allowed. The buttons at y = 84 sit below it in both
                // cases.
                var lblCosto = new LabelControl { Text = $"Costo acumulado: {t.CostoAcumulado:N2}", Location = new Point(12, 62), AutoSizeMode = LabelAutoSizeMode.None, Size = new Size(CardAncho - 20, 16) };
                lblCosto.Appearance.ForeColor = Color.FromArgb(0, 90, 170);
                lblCosto.Appearance.Options.UseForeColor = true;
                card.Controls.Add(lblCosto);
            }

            // Botones de avance rápido sin abrir la consola: Iniciar etapa / Terminar etapa / Comprar
            // o, si todas las etapas quedaron terminadas, Aplicar/cerrar.
            int yAcc = 84;
            // TodasTerminadas is checked first, so a finished order gets only Aplicar/cerrar even
            // if it has operations. An order with neither flag gets only the Abrir button.
            if (t.TodasTerminadas)
            {
                var btnAplicar = new SimpleButton { Text = "Aplicar / cerrar", Location = new Point(12, yAcc), Size = new Size(120, 26) };
                btnAplicar.Click += (a, b) => AplicarRapido(t);
                card.Controls.Add(btnAplicar);
            }
            else if (t.TieneOperaciones)
            {
                var btnIni = new SimpleButton { Text = "▶", Location = new Point(12, yAcc), Size = new Size(38, 26), ToolTip = "Iniciar etapa" };
                btnIni.Click += (a, b) => AvanzarEtapa(t.IdOrden, iniciar: true);
                card.Controls.Add(btnIni);

                var btnFin = new SimpleButton { Text = "✓", Location = new Point(54, yAcc), Size = new Size(38, 26), ToolTip = "Terminar etapa (avanza)" };
                btnFin.Click += (a, b) => AvanzarEtapa(t.IdOrden, iniciar: false);
                card.Controls.Add(btnFin);

                var btnComprar = new SimpleButton { Text = "Comprar", Location = new Point(96, yAcc), Size = new Size(70, 26), ToolTip = "Generar compra de insumos de esta etapa (F3)" };
                btnComprar.Click += (a, b) => ComprarEtapa(t);
                card.Controls.Add(btnComprar);
            }

            // Placed one row below the action buttons: x = 216 - 60 = 156 and y = 84 + 30 = 114.
            var btnAbrir = new SimpleButton { Text = "Abrir", Location = new Point(CardAncho - 60, yAcc + 30), Size = new Size(52, 24) };
            btnAbrir.Click += (a, b) => Abrir(t.IdOrden);
            card.Controls.Add(btnAbrir);

            // El arrastre y el doble clic se enganchan en la tarjeta y en todos sus hijos (texto/franja).
            AttachGestosTarjeta(card, card, t);
            // Only labels and panels, meaning the text and the stripe, get the gestures. Buttons
            // are skipped, so a press on ▶, ✓ or Comprar clicks the button instead of starting a
            // drag.
            foreach (System.Windows.Forms.Control c in card.Controls)
            {
                if (c is LabelControl || c is System.Windows.Forms.Panel) { AttachGestosTarjeta(c, card, t); }
            }
            return card;
        }

        private void AplicarRapido(TrackerProduccionService.Tarjeta t)
        {
            // Everything after the permission check is a chain of prompts. Cancelling any of them
            // returns without applying or rebuilding the board.
            if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_PROD_ORDEN_APLICAR", "Aplicar orden de producción")) { return; }
            // The prompt is prefilled with the planned quantity, for example "12.5".
            string input = DevExpress.XtraEditors.XtraInputBox.Show("Cantidad realmente producida para " + t.Folio + ":", "Aplicar orden", t.Cantidad.ToString("0.####"));
            // A blank answer counts as a cancel, with no warning.
            if (string.IsNullOrWhiteSpace(input)) { return; }
            // The text is parsed with the current culture's decimal separator. Zero and negative
            // quantities are rejected along with text that is not a number.
            if (!decimal.TryParse(input, out decimal cant) || cant <= 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Cantidad inválida.", "Producción", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            DateTime? caducPT = null;
            // The finished-product expiry is asked for only when the order's product uses one.
            // Declining that dialog cancels the apply.
            if (ProduccionOrdenService.OrdenPTManejaCaducidad(t.IdOrden)
                && !IxriZo.Trazabilidad.CaducidadCapturadaUi.PedirCaducidadProductoTerminado(this, out caducPT)) { return; }

            // Applying with zero labour needs an explicit Yes, because the product's cost would
            // then leave labour out.
            if (ProduccionOrdenService.ManoObraPrevista(t.IdOrden) <= 0m
                && DevExpress.XtraEditors.XtraMessageBox.Show("La orden no tiene mano de obra (MO = 0). ¿Aplicar de todos modos? (el costo del PT no incluirá MO)",
                    "Sin mano de obra", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) { return; }

            if (DevExpress.XtraEditors.XtraMessageBox.Show($"Se descontarán los insumos y se dará entrada a {cant:0.####} del PT.\n¿Aplicar la orden {t.Folio}?",
                "Aplicar orden", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { return; }

            // Insumos con lote: permite autorizar el uso de un lote caducado.
            if (!LoteCaducadoProduccionUi.Autorizar(this, t.IdOrden, cant, t.Folio,
                    out System.Collections.Generic.Dictionary<int, (int IdLote, decimal Cantidad)> eleccionLotesCad)) { return; }
            try
            {
                // The user id is 0 when no current user is set.
                var r = ProduccionOrdenService.AplicarOrden(t.IdOrden, cant, Program.UsuarioActual?.IdUsuario ?? 0, caducPT, eleccionLotesCad);
                // Cost visibility is checked again at this moment rather than taken from
                // _verCostos, which was read at the last rebuild.
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    IxriZo.Inventario.CostosVisibles.Permitido()
                        ? $"Orden {r.Folio} aplicada.\nTotal: {r.CostoTotal:N2}  ·  Costo unitario PT: {r.CostoUnitario:N4}"
                        : $"Orden {r.Folio} aplicada.\n\nSe descontaron los insumos y entraron {cant:0.####} del producto terminado.",
                    "Producción", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Si la póliza no se registró, el usuario tiene que saberlo en este momento
                // — para regenerarla después está «Regenerar póliza» sobre esta misma orden.
                if (r.AvisoPoliza.Length > 0)
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        $"La orden {r.Folio} se aplicó, pero su póliza contable no se registró:\n\n{r.AvisoPoliza}\n\nSe registra después con «Regenerar póliza» sobre esta orden, en Órdenes de producción.",
                        "Póliza de producción", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                // Each lot warning is shown as its own bullet line.
                if (r.AvisosLotes.Count > 0)
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        "La orden se aplicó, pero los lotes de los insumos no alcanzaron a cubrirla:\n\n• " + string.Join("\n• ", r.AvisosLotes),
                        "Trazabilidad de lote", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                if (DevExpress.XtraEditors.XtraMessageBox.Show("¿Imprimir la orden de producción " + r.Folio + "?", "Producción", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    IxriZo.Impresion.OrdenProduccionPrintService.Imprimir(this, t.IdOrden);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown; nothing is logged here, unlike Refrescar.
                DevExpress.XtraEditors.XtraMessageBox.Show("No fue posible aplicar: " + ex.Message, "Producción", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Reached after a success or a caught failure, but not after a cancelled prompt.
            Refrescar();
        }

        private void ComprarEtapa(TrackerProduccionService.Tarjeta t)
        {
            if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_PROD_MRP", "Generar compra de producción")) { return; }
            // An order with no current stage is sent as stage 0.
            int idEtapa = t.IdEtapaActual ?? 0;
            var insumos = ProduccionComprasService.InsumosParaComprar(t.IdOrden, idEtapa);
            if (insumos.Count == 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("No hay insumos pendientes por comprar para esta etapa/orden.", "Compra por etapa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Each line is rounded to cents before summing, so the total equals the sum of the
            // rounded line amounts. For example, 3 × 0.125 = 0.375 rounds to 0.38 for that line.
            decimal total = insumos.Sum(i => Math.Round(i.Cantidad * i.CostoUnitario, 2));
            if (DevExpress.XtraEditors.XtraMessageBox.Show(
                    $"Se generará una Orden de Compra (borrador) con {insumos.Count} insumo(s) por {total:N2}, ligada a la orden {t.Folio}.\n" +
                    "Podrá asignar el proveedor y completarla en el módulo de Compras.\n\n¿Generar?",
                    "Compra por etapa", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { return; }
            try
            {
                // The generated purchase folio comes back through the out parameter. The board is
                // not rebuilt afterwards.
                ProduccionComprasService.GenerarOrdenCompra(t.IdOrden, idEtapa, 0, out string folio);
                DevExpress.XtraEditors.XtraMessageBox.Show("Orden de Compra " + folio + " generada (borrador). Complétela en Compras (proveedor, recepción).", "Compra por etapa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { DevExpress.XtraEditors.XtraMessageBox.Show("No fue posible generar la compra: " + ex.Message, "Compra por etapa", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void Abrir(int idOrden)
        {
            try
            {
                // The dialog is modal and disposed when it closes. The board is rebuilt afterwards
                // whether or not the form opened.
                using var f = new FrmConsultaOrdenProduccion(idOrden);
                f.ShowDialog(this);
            }
            catch (Exception ex) { DevExpress.XtraEditors.XtraMessageBox.Show("No fue posible abrir la orden: " + ex.Message, "Producción", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            Refrescar();
        }

        private static Color ColorDe(string hex, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) { return fallback; }
            // ColorTranslator.FromHtml accepts HTML colour text such as "#FF0000" or a named
            // colour. Any text it cannot parse falls back instead of throwing.
            try { return ColorTranslator.FromHtml(hex); } catch { return fallback; }
        }

        private static Color LuminanciaTexto(Color fondo)
        {
            // Weighted brightness of the background. For the default stage colour (120, 144, 156):
            // 35.88 + 84.53 + 17.78 = 138.2, which is below 140, so the text is white.
            double lum = 0.299 * fondo.R + 0.587 * fondo.G + 0.114 * fondo.B;
            return lum < 140 ? Color.White : Color.FromArgb(33, 33, 33);
        }

        /// <summary>
        /// Engancha el arrastre y el doble clic de una tarjeta y de todos sus hijos (el texto y la
        /// franja). El arrastre siempre lleva la tarjeta completa.
        /// </summary>
        private void AttachGestosTarjeta(System.Windows.Forms.Control c, System.Windows.Forms.Panel card, TrackerProduccionService.Tarjeta t)
        {
            // Arrastre: se lanza desde el control sobre el que se presionó (MouseDown).
            c.MouseDown += (s, e) =>
            {
                // A left press starts the drag at once. DoDragDrop runs its own loop until the
                // drop or cancel completes.
                if (e.Button == MouseButtons.Left)
                {
                    // El id viaja como payload (int) y se lee en DragDrop, en vez de reingresar a Tag en vuelo.
                    card.DoDragDrop(t.IdOrden, DragDropEffects.Move);
                }
            };
            // Doble clic en cualquier parte abre la orden.
            c.DoubleClick += (a, b) => Abrir(t.IdOrden);
        }

        protected override void Dispose(bool disposing)
        {
            // The bold font is disposed after base.Dispose has released the child labels that use
            // it.
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
            if (disposing) { _fuenteNegrita.Dispose(); }
        }

        /// <summary>
        /// pnlTablero is added before pnlBarra, so the bar docks first at the top and the board
        /// fills the area below it.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlBarra = new System.Windows.Forms.Panel();
            this.lblTitulo = new LabelControl();
            this.btnRefrescar = new SimpleButton();
            this.pnlTablero = new System.Windows.Forms.Panel();
            this.pnlBarra.SuspendLayout();
            this.SuspendLayout();
            //
            // pnlBarra
            //
            this.pnlBarra.BackColor = Color.FromArgb(40, 90, 160);
            this.pnlBarra.Controls.Add(this.lblTitulo);
            this.pnlBarra.Controls.Add(this.btnRefrescar);
            this.pnlBarra.Dock = DockStyle.Top;
            this.pnlBarra.Location = new Point(0, 0);
            this.pnlBarra.Name = "pnlBarra";
            this.pnlBarra.Size = new Size(1100, 44);
            this.pnlBarra.TabIndex = 1;
            //
            // lblTitulo
            //
            this.lblTitulo.Appearance.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            this.lblTitulo.Appearance.ForeColor = Color.White;
            this.lblTitulo.Appearance.Options.UseFont = true;
            this.lblTitulo.Appearance.Options.UseForeColor = true;
            this.lblTitulo.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblTitulo.Location = new Point(14, 10);
            this.lblTitulo.Name = "lblTitulo";
            this.lblTitulo.Size = new Size(360, 24);
            this.lblTitulo.Text = "Tracker de producción";
            //
            // btnRefrescar
            //
            this.btnRefrescar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnRefrescar.Location = new Point(988, 8);
            this.btnRefrescar.Name = "btnRefrescar";
            this.btnRefrescar.Size = new Size(100, 28);
            this.btnRefrescar.TabIndex = 0;
            this.btnRefrescar.Text = "Refrescar";
            this.btnRefrescar.Click += new EventHandler(this.BtnRefrescar_Click);
            //
            // pnlTablero
            //
            this.pnlTablero.AutoScroll = true;
            this.pnlTablero.BackColor = Color.FromArgb(245, 247, 250);
            this.pnlTablero.Dock = DockStyle.Fill;
            this.pnlTablero.Location = new Point(0, 44);
            this.pnlTablero.Name = "pnlTablero";
            this.pnlTablero.Size = new Size(1100, 596);
            this.pnlTablero.TabIndex = 0;
            this.pnlTablero.Resize += new EventHandler(this.PnlTablero_Resize);
            //
            // FrmTrackerProduccion
            //
            this.ClientSize = new Size(1100, 640);
            this.Controls.Add(this.pnlTablero);
            this.Controls.Add(this.pnlBarra);
            this.Name = "FrmTrackerProduccion";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Tracker de producción";
            this.WindowState = FormWindowState.Maximized;
            this.Load += new EventHandler(this.FrmTrackerProduccion_Load);
            this.pnlBarra.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
