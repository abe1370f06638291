/*
 * Runs a fixed-size dialog where a cashier sells a phone top-up, a service payment or another
 * provider product, or charges for one that was already delivered but never paid. On Load, the
 * form checks the provider credentials and refreshes the two pending-count buttons. It then loads
 * the catalog from the local database into _todos, first downloading it from the provider when
 * none is stored or a refresh is due. The cashier moves through three stacked panels: category,
 * then carrier, then detail. Each step narrows _todos using _categoria, _carrier and _producto.
 * ProcesarVentaAsync validates the capture, checks the provider balance, sends the sale and
 * classifies the reply. Only a chargeable result or a picked pending top-up fills the *Resultado
 * properties and closes with DialogResult.OK, which is what the caller reads.
 */
using DevExpress.XtraEditors;
using IxriZo.Helpers;
using IxriZo.Recargas.Models;
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Recargas
{
    /// <summary>
    /// The caller should read the *Resultado properties only after ShowDialog returns OK. Both
    /// paths that set RecargaExitosa to true also set DialogResult to OK and close the form.
    /// </summary>
    public class FrmRecargas : XtraForm
    {
        /// <summary>
        /// Built in the constructor from the same options object as the SOAP client. It performs
        /// the balance query, the catalog download and the sale itself.
        /// </summary>
        private readonly RecargaService _recargaService;

        /// <summary>
        /// Local data access for the stored catalog, its reference rules and the count of
        /// delivered-but-unpaid top-ups. All of its calls in this form run on the UI thread.
        /// </summary>
        private readonly RecargaRepository _recargaRepository;

        /// <summary>
        /// The product whose amount button is highlighted. It is null until the cashier clicks one,
        /// and it is reset to null whenever a new carrier or detail view is shown.
        /// </summary>
        private Product? _producto;
        /// <summary>
        /// Per-category commissions copied from the options at construction. Comision() picks one
        /// of them by the current category.
        /// </summary>
        private decimal _comRecarga, _comServicio, _comOtro;

        private SimpleButton _btnBack = null!;
        private LabelControl _lblRuta = null!;

        private Panel _pnlMensaje = null!;
        private DevExpress.XtraEditors.LabelControl _lblMensaje = null!;
        /// <summary>
        /// All three content panels share the same bounds below the header. ShowPanel keeps exactly
        /// one of them visible at a time.
        /// </summary>
        private Panel _pnlCat = null!, _pnlCarrier = null!, _pnlDetalle = null!;

        private LabelControl _lblRefLabel = null!;
        private LabelControl _lblConfLabel = null!;
        private TextEdit _txtRef = null!;
        private TextEdit _txtRefConf = null!;
        private Panel _sepDetalle = null!;

        /// <summary>
        /// These Y positions are the original rows recorded by BuildPanelDetalle.
        /// AcomodarRenglonExtra always offsets from them, so repeated calls never accumulate
        /// shifts.
        /// </summary>
        private int _yFilaExtra;
        private int _yAyuda;
        private int _ySep;
        private int _yMontos;
        private int _altoMontos;

        private FlowLayoutPanel _flpMontos = null!;
        private LabelControl _lblMontoLibreLabel = null!;
        private TextEdit _txtMontoLibre = null!;
        private LabelControl _lblComision = null!;
        private LabelControl _lblTotal = null!;
        private SimpleButton _btnVender = null!;
        /// <summary>
        /// The amount button currently painted as selected. SeleccionarProducto keeps it so it can
        /// switch that button's custom colors off when another one is chosen.
        /// </summary>
        private SimpleButton _btnMontoActivo = null!;
        private SimpleButton _btnPorCobrar = null!;

        /// <summary>
        /// Becomes true only just before the form closes with OK, either after a chargeable
        /// provider reply or after picking a pending top-up.
        /// </summary>
        public bool RecargaExitosa { get; private set; } = false;
        public decimal MontoResultado { get; private set; }
        public decimal ComisionResultado { get; private set; }
        public string MensajeResultado { get; private set; } = string.Empty;
        public string InvoiceNoResultado { get; private set; } = string.Empty;
        public string TransactionIdResultado { get; private set; } = string.Empty;
        public string TelefonoResultado { get; private set; } = string.Empty;
        public string ProductNameResultado { get; private set; } = string.Empty;

        /// <summary>Autorización que mandó el proveedor. Empieza vacía a propósito: si el
        /// proveedor no la manda, no se escribe una autorización inventada en el ticket.</summary>
        public string AutorizacionResultado { get; private set; } = string.Empty;

        /// <summary>
        /// When true, the provider's last message is left out of the yellow strip, but the deposits
        /// notice is still shown.
        /// </summary>
        private readonly bool _omiteMensajeProveedor;

        /// <summary>La categoría elegida ('Recarga'/'Servicio'/'Otro').</summary>
        public string CategoriaResultado { get; private set; } = string.Empty;

        /// <summary>De dónde salió el saldo.</summary>
        public Core.Recargas.OrigenCobroRecarga OrigenResultado { get; private set; }
            = Core.Recargas.OrigenCobroRecarga.EnviadaAlProveedor;

        /// <summary>La terminal de la empresa frente al proveedor; la guarda la venta por si se entregó antes.</summary>
        public string TerminalIdResultado { get; private set; } = string.Empty;

        /// <summary>
        /// The full sellable catalog, rebuilt by CargarProductosAsync. MostrarCarriers and
        /// SeleccionarCarrier filter it in memory on each visit and never reload it.
        /// </summary>
        private System.Collections.Generic.List<Product> _todos = new();
        /// <summary>
        /// One of "Recarga", "Servicio" or "Otro", set by the category buttons. It drives
        /// filtering, labels, commission and whether the phone must be confirmed.
        /// </summary>
        private string _categoria = string.Empty;
        private string _carrier = string.Empty;
        // Panel "Mensajes del proveedor": el botón muestra cuántos llegaron sin leer.
        private SimpleButton _btnMensajes = null!;
        /// <summary>
        /// Replaced in the constructor by the options read from configuration. It also supplies the
        /// terminal id used for the pending counts.
        /// </summary>
        private EmidaOptions _opciones = new();
        private LabelControl _lblAyudaRef = null!;
        private LabelControl _lblExtraLabel = null!;
        private TextEdit _txtExtra = null!;
        /// <summary>
        /// The rule that asked for a second value, as last applied. It is compared by reference in
        /// ActualizarDatoAdicional, so the extra field is cleared only when a different rule object
        /// takes over.
        /// </summary>
        private Core.Recargas.ReglaReferencia? _reglaExtra;
        /// <summary>
        /// Vertical step of one input row in the detail panel. It is also the amount everything
        /// below shifts when the extra field needs its own row.
        /// </summary>
        private const int AltoRenglonDetalle = 34;

        // Imagen de apoyo de la regla de referencia, en miniatura junto al campo.
        private DevExpress.XtraEditors.PictureEdit _picApoyo = null!;
        private const int LadoMiniaturaApoyo = 64;
        /// <summary>
        /// A shared instance rather than one per form, taken from ImagenApoyoService.Compartido.
        /// </summary>
        private ImagenApoyoService _imagenes;
        /// <summary>
        /// The URL last requested for the thumbnail. It lets the form skip reloads while the
        /// matched rule stays the same and drop downloads that finish after the URL has changed.
        /// </summary>
        private string _urlApoyo = string.Empty;
        /// <summary>
        /// Raw bytes of the image on display. AbrirImagenApoyo passes them to the large viewer, and
        /// it does nothing while they are null.
        /// </summary>
        private byte[]? _bytesApoyo;

        /// <summary>
        /// The order matters. InitializeComponent sets ClientSize (660 by 530), which BuildUI uses
        /// for layout. BuildUI must create the message and detail panels before
        /// MostrarMensajeActivo positions them. The static event is subscribed last, once the
        /// controls it touches exist.
        /// </summary>
        public FrmRecargas()
        {
            InitializeComponent();

            // One options object feeds the client, the service, the commissions and _opciones, so
            // they all see the same terminal and settings.
            var options = RecargaService.BuildDefaultOptionsFromConfig();
            _opciones = options;
            var recargasLogger = new RecargaLoggerAdapter(new Logger());
            var emidaClient = new EmidaSoapClient(options, logger: recargasLogger);
            _recargaService = new RecargaService(emidaClient, options, recargasLogger);
            _recargaRepository = new RecargaRepository(logger: recargasLogger);

            _imagenes = ImagenApoyoService.Compartido;
            _comRecarga = options.ComisionRecarga;
            _comServicio = options.ComisionServicio;
            _comOtro     = options.ComisionOtro;
            _omiteMensajeProveedor = options.OmiteMensajeProveedor;

            // Builds every control once. Later navigation only shows and hides panels or refills
            // their button lists.
            BuildUI();
            MostrarMensajeActivo();

            // El servicio de Emida avisa en caliente cuando llega un mensaje nuevo: no por timer.
            IxriZo.Recargas.EmidaMensajeService.MensajeRecibido += OnMensajeEmidaRecibido;
        }

        /// <summary>
        /// The handler was added to a static event. Removing it here stops the event from keeping
        /// this closed form alive and calling into its disposed controls.
        /// </summary>
        protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
        {
            IxriZo.Recargas.EmidaMensajeService.MensajeRecibido -= OnMensajeEmidaRecibido;
            base.OnFormClosed(e);
        }

        /// <summary>F1 abre la ayuda rápida de recargas.</summary>
        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            // Any other key falls through to the base class. Returning true for F1 marks the key
            // as handled, so it goes no further.
            if (keyData == System.Windows.Forms.Keys.F1)
            {
                try
                {
                    using var ayuda = new IxriZo.Ayuda.FrmAyudaRapida("recargas");
                    ayuda.ShowDialog(this);
                }
                catch (Exception ex)
                {
                    IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmRecargas.AyudaF1",
                        "No se pudo abrir la ayuda.", ex);
                }
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// The message service may raise this event on another thread. The call is re-posted to the
        /// UI thread with BeginInvoke, and it is ignored once the form has no handle or is
        /// disposed.
        /// </summary>
        private void OnMensajeEmidaRecibido(object? sender, string msg)
        {
            if (IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => OnMensajeEmidaRecibido(sender, msg)));
                return;
            }
            MostrarMensajeActivo();
        }

        /// <summary>
        /// Builds the strip text from the deposits notice and, unless it is switched off, the
        /// provider's last message. For example, notice "A" and message "B" give "A  ·  B", and
        /// either one alone is shown as is. With no text the strip hides, and the detail panel
        /// moves back up to its top.
        /// </summary>
        private void MostrarMensajeActivo()
        {
            var msg = _omiteMensajeProveedor ? string.Empty : IxriZo.Recargas.EmidaMensajeService.UltimoMensaje;
            var aviso = IxriZo.Recargas.EmidaMensajeService.AvisoDepositos;
            if (!string.IsNullOrWhiteSpace(aviso))
                msg = string.IsNullOrWhiteSpace(msg) ? aviso : aviso + "  ·  " + msg;
            var visible = !string.IsNullOrWhiteSpace(msg);
            _pnlMensaje.Visible = visible;
            _lblMensaje.Text = visible ? msg : string.Empty;
            // The detail panel starts under the strip while the strip shows, and it takes the rest
            // of the client height. Category and carrier panels are not moved, so the strip covers
            // their top edge.
            _pnlDetalle.Top = visible ? _pnlMensaje.Bottom : _pnlMensaje.Top;
            _pnlDetalle.Height = ClientSize.Height - _pnlDetalle.Top;
        }

        /// <summary>
        /// Lays out a 46-pixel blue header with the back button and the breadcrumb. Below it sit
        /// the three stacked content panels and the yellow message strip, which overlaps the top of
        /// the content area.
        /// </summary>
        private void BuildUI()
        {
            int fw = ClientSize.Width;
            int hdrH = 46;

            var pnlHdr = new Panel
            {
                Location = new System.Drawing.Point(0, 0), Size = new System.Drawing.Size(fw, hdrH),
                BackColor = System.Drawing.Color.FromArgb(0, 80, 160),
            };

            _btnBack = new SimpleButton
            {
                Text = "◄ Regresar", Location = new System.Drawing.Point(8, 9),
                Size = new System.Drawing.Size(110, 28), Visible = false,
            };
            _btnBack.Click += (_, _) => Regresar();
            pnlHdr.Controls.Add(_btnBack);

            _lblRuta = new LabelControl
            {
                Text = "Recargas y Pagos de Servicios",
                Location = new System.Drawing.Point(130, 13), AutoSize = true,
            };
            _lblRuta.Appearance.Font = new System.Drawing.Font("Tahoma", 11f, System.Drawing.FontStyle.Bold);
            _lblRuta.Appearance.ForeColor = System.Drawing.Color.White;
            pnlHdr.Controls.Add(_lblRuta);

            Controls.Add(pnlHdr);

            int contentTop = hdrH;
            int contentH = ClientSize.Height - hdrH;

            // Only the category panel starts visible. The carrier panel is filled later by
            // MostrarCarriers, each time a category is picked.
            _pnlCat = new Panel { Location = new System.Drawing.Point(0, contentTop), Size = new System.Drawing.Size(fw, contentH) };
            _pnlCarrier = new Panel { Location = new System.Drawing.Point(0, contentTop), Size = new System.Drawing.Size(fw, contentH), Visible = false };
            _pnlDetalle = new Panel { Location = new System.Drawing.Point(0, contentTop), Size = new System.Drawing.Size(fw, contentH), Visible = false };
            Controls.Add(_pnlCat);
            Controls.Add(_pnlCarrier);
            Controls.Add(_pnlDetalle);

            BuildPanelCategoria(fw, contentH);
            BuildPanelDetalle(fw);

            _pnlMensaje = new Panel { Location = new System.Drawing.Point(0, hdrH), Size = new System.Drawing.Size(fw, 32), BackColor = System.Drawing.Color.FromArgb(255, 248, 196), Visible = false };
            _lblMensaje = new LabelControl { Location = new System.Drawing.Point(12, 7), AutoSize = false, Size = new System.Drawing.Size(fw - 24, 24) };
            _lblMensaje.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            _lblMensaje.Appearance.ForeColor = System.Drawing.Color.FromArgb(100, 60, 0);
            _pnlMensaje.Controls.Add(_lblMensaje);
            Controls.Add(_pnlMensaje);
            // The message strip lies over the top of the category and carrier panels, which start
            // at the same y; the detail panel moves below it while it shows. BringToFront keeps it
            // visible above them.
            _pnlMensaje.BringToFront();
        }

        /// <summary>
        /// Centers three category buttons in one row. With the 660-pixel width, totalW is 3*174 +
        /// 2*20 = 562 and startX is (660 - 562) / 2 = 49. The pending and messages buttons span
        /// that same width underneath.
        /// </summary>
        private void BuildPanelCategoria(int fw, int ch)
        {
            var lbl = new LabelControl
            {
                Text = "¿Qué desea realizar?",
                Location = new System.Drawing.Point(30, 28), AutoSize = true,
            };
            lbl.Appearance.Font = new System.Drawing.Font("Tahoma", 10f);
            _pnlCat.Controls.Add(lbl);

            int bW = 174, bH = 110, gap = 20;
            int totalW = 3 * bW + 2 * gap;
            int startX = (fw - totalW) / 2;
            int startY = 80;

            // The second value of each pair is the category key. It must match the text Clasificar
            // produces for products, or that category shows no carriers.
            var catInfo = new (string label, string db)[]
            {
                ("📱\nRecargas",      "Recarga"),
                ("💡\nPagos de\nServicios",  "Servicio"),
                ("•••\nOtros",        "Otro"),
            };

            for (int i = 0; i < catInfo.Length; i++)
            {
                var (lbl2, db) = catInfo[i];
                var btn = new SimpleButton
                {
                    Text     = lbl2,
                    Location = new System.Drawing.Point(startX + i * (bW + gap), startY),
                    Size     = new System.Drawing.Size(bW, bH),
                };
                btn.Appearance.Font = new System.Drawing.Font("Tahoma", 10f, System.Drawing.FontStyle.Bold);
                btn.Appearance.Options.UseFont = true;
                // Each button's handler gets its own copy of the category key, so a click always
                // opens the category that button was built for.
                var capturado = db;
                btn.Click += (_, _) => SeleccionarCategoria(capturado);
                _pnlCat.Controls.Add(btn);
            }

            // Recargas ya entregadas y aún sin cobrar: se cobran desde aquí.
            _btnPorCobrar = new SimpleButton
            {
                Text = Core.Recargas.PendientesRecarga.TextoBoton(0),
                Location = new System.Drawing.Point(startX, startY + bH + gap + 10),
                Size = new System.Drawing.Size(totalW, 48),
            };
            // This starts with the zero-count text. ActualizarBotonPorCobrar sets the real count
            // on Load and after the pending dialog closes.
            _btnPorCobrar.Click += (_, _) => CobrarEntregadaSinCobrar();
            _pnlCat.Controls.Add(_btnPorCobrar);

            // Placed 8 pixels below the 48-pixel pending button, at y = 80 + 110 + 20 + 10 + 48 +
            // 8 = 276.
            _btnMensajes = new SimpleButton
            {
                Text = "Mensajes del proveedor",
                Location = new System.Drawing.Point(startX, startY + bH + gap + 10 + 48 + 8),
                Size = new System.Drawing.Size(totalW, 40),
            };
            _btnMensajes.Click += (_, _) => AbrirMensajes();
            _pnlCat.Controls.Add(_btnMensajes);
        }

        /// <summary>
        /// Counts unread provider messages for this terminal. If the count fails, it is logged and
        /// treated as zero, so the button keeps its plain caption. A count of 1 shows "(1 nuevo)",
        /// and 3 shows "(3 nuevos)".
        /// </summary>
        private void ActualizarBotonMensajes()
        {
            var pendientes = 0;
            try { pendientes = new EmidaMensajesRepository().NoLeidos(_opciones.TerminalId); }
            catch (Exception ex) { AppLogger.Warn("[Recargas] No se pudieron contar los mensajes del proveedor: " + ex.Message); }

            _btnMensajes.Text = pendientes <= 0
                ? "Mensajes del proveedor"
                : $"Mensajes del proveedor ({pendientes.ToString(System.Globalization.CultureInfo.InvariantCulture)} {(pendientes == 1 ? "nuevo" : "nuevos")})";
        }

        /// <summary>
        /// The caption is recounted after the messages dialog closes, so it reflects whatever
        /// changed while the dialog was open.
        /// </summary>
        private void AbrirMensajes()
        {
            using var frm = new IxriZo.Recargas.FrmMensajesEmida();
            frm.ShowDialog(this);
            ActualizarBotonMensajes();
        }

        /// <summary>
        /// Counts rows still waiting to be charged or clarified. Any count above zero paints the
        /// button as a dangerous action, and zero returns it to the neutral style.
        /// </summary>
        private void ActualizarBotonPorCobrar()
        {
            var pendientes = _recargaRepository.ContarPendientesDeCobroOAclaracion(_opciones.TerminalId);
            _btnPorCobrar.Text = Core.Recargas.PendientesRecarga.TextoBoton(pendientes);
            if (pendientes > 0) Ventas.TemaTouch.AccionPeligrosa(_btnPorCobrar);
            else Ventas.TemaTouch.AccionNeutra(_btnPorCobrar);
        }

        /// <summary>Cobra aquí, en este ticket, una recarga ya entregada y aún no cobrada.
        /// No vuelve a llamar al proveedor: es el saldo que ya se había gastado.</summary>
        private void CobrarEntregadaSinCobrar()
        {
            // Cancelling the picker, or a row that RecargaPorCobrar.DesdeFila turns into null,
            // only refreshes the count and keeps this form open.
            using var frm = new FrmRecargasPorCobrar { TerminalId = _opciones.TerminalId };
            if (frm.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) { ActualizarBotonPorCobrar(); return; }

            var recargaPorCobrar = RecargaPorCobrar.DesdeFila(frm.Seleccionada, _opciones);
            if (recargaPorCobrar == null) { ActualizarBotonPorCobrar(); return; }

            // All result values come from the stored row, including its own terminal id, and not
            // from the current options. The provider is not contacted on this path.
            RecargaExitosa = true;
            OrigenResultado = Core.Recargas.OrigenCobroRecarga.EntregadaSinCobrar;
            TerminalIdResultado = recargaPorCobrar.TerminalId;
            MontoResultado = recargaPorCobrar.Monto;
            ComisionResultado = recargaPorCobrar.Comision;
            CategoriaResultado = recargaPorCobrar.Categoria;
            TelefonoResultado = recargaPorCobrar.Referencia;
            ProductNameResultado = recargaPorCobrar.Producto;
            InvoiceNoResultado = recargaPorCobrar.InvoiceNo;
            TransactionIdResultado = recargaPorCobrar.TransactionId;
            AutorizacionResultado = recargaPorCobrar.Autorizacion;
            MensajeResultado = "Recarga entregada antes, cobrada en este ticket.";
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Lays out the detail rows top to bottom. The reference is at y 14, confirmation and extra
        /// share y 48, help is at 82, the separator at 118, amounts at 128 (190 tall), the free
        /// amount at 328, commission at 360, total at 382 and the Procesar button at 410.
        /// </summary>
        private void BuildPanelDetalle(int fw)
        {
            int lblX = 24, inputX = 200, inputW = 360;
            int y = 14;

            _lblRefLabel = new LabelControl
            {
                Text = "Teléfono:",
                Location = new System.Drawing.Point(lblX, y + 4), AutoSize = true,
            };
            _txtRef = new TextEdit { Location = new System.Drawing.Point(inputX, y), Size = new System.Drawing.Size(inputW, 26) };
            // This 30 is the default length. MostrarReglasReferencia replaces it with the product
            // rule's maximum, and MostrarDetalle restores it.
            _txtRef.Properties.MaxLength = 30;
            // The extra field, help text and thumbnail all depend on which rule the typed
            // reference matches, so they are re-evaluated on every keystroke before the button
            // state.
            _txtRef.TextChanged += (_, _) => { ActualizarDatoAdicional(); ActualizarBotonVender(); };
            _pnlDetalle.Controls.Add(_lblRefLabel);
            _pnlDetalle.Controls.Add(_txtRef);
            y += 34;

            // The row just below the reference, holding either the phone confirmation or the extra
            // field, depending on the category.
            _yFilaExtra = y;

            // Miniatura de la imagen de apoyo, a la derecha del campo.
            _picApoyo = new PictureEdit
            {
                Location = new System.Drawing.Point(inputX + inputW + 8, 12),
                Size     = new System.Drawing.Size(LadoMiniaturaApoyo, LadoMiniaturaApoyo),
                Visible  = false,
                Cursor   = System.Windows.Forms.Cursors.Hand,
            };
            // The thumbnail sits at x 568 (200 + 360 + 8) and y 12. It is 64 pixels wide, so it
            // ends inside the 660-pixel width beside the reference field.
            _picApoyo.ToolTip = "Imagen de apoyo del proveedor. Clic para verla en grande.";
            _picApoyo.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
            _picApoyo.Properties.ShowMenu = false;
            _picApoyo.Properties.ReadOnly = true;
            _picApoyo.Properties.AllowFocused = false;
            _picApoyo.Click += (_, _) => AbrirImagenApoyo();
            _pnlDetalle.Controls.Add(_picApoyo);

            _lblConfLabel = new LabelControl
            {
                Text = "Confirmar tel:",
                Location = new System.Drawing.Point(lblX, y + 4), AutoSize = true,
            };
            // This field sits at the same position as the extra field. When both are visible,
            // AcomodarRenglonExtra pushes the extra field down one row.
            _txtRefConf = new TextEdit { Location = new System.Drawing.Point(inputX, y), Size = new System.Drawing.Size(inputW, 26) };
            _txtRefConf.Properties.MaxLength = 30;
            _txtRefConf.TextChanged += (_, _) => ActualizarBotonVender();
            _pnlDetalle.Controls.Add(_lblConfLabel);
            _pnlDetalle.Controls.Add(_txtRefConf);

            // Segunda referencia de los servicios que las piden dos (cuenta anterior y nueva).
            _lblExtraLabel = new LabelControl
            {
                Text = "Dato adicional:",
                Location = new System.Drawing.Point(lblX, y + 4), AutoSize = true,
                Visible = false,
            };
            // It stays hidden until ActualizarDatoAdicional finds a rule that asks for a second
            // value.
            _txtExtra = new TextEdit { Location = new System.Drawing.Point(inputX, y), Size = new System.Drawing.Size(inputW, 26), Visible = false };
            _txtExtra.Properties.MaxLength = 30;
            _txtExtra.TextChanged += (_, _) => ActualizarBotonVender();
            _pnlDetalle.Controls.Add(_lblExtraLabel);
            _pnlDetalle.Controls.Add(_txtExtra);
            y += AltoRenglonDetalle;

            _yAyuda = y;
            // The width is fixed and the height grows with the text. Long help text wraps instead
            // of running off the panel.
            _lblAyudaRef = new LabelControl
            {
                Location = new System.Drawing.Point(lblX, y),
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical,
                Size = new System.Drawing.Size(fw - 48, 32),
                Text = string.Empty,
            };
            _lblAyudaRef.Appearance.ForeColor = IxriZo.Helpers.ColorSemantico.Neutro;
            _lblAyudaRef.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _pnlDetalle.Controls.Add(_lblAyudaRef);
            y += 36;

            _ySep = y;
            _sepDetalle = new Panel { Location = new System.Drawing.Point(lblX, y), Size = new System.Drawing.Size(fw - 40, 1), BackColor = System.Drawing.Color.LightGray };
            _pnlDetalle.Controls.Add(_sepDetalle);
            y += 10;

            _yMontos = y;
            // When the extra row takes its own line, AcomodarRenglonExtra shrinks this height by
            // the same amount. That keeps the bottom of the amounts area at y 318.
            _altoMontos = 190;
            _flpMontos = new FlowLayoutPanel
            {
                Location       = new System.Drawing.Point(lblX, y),
                Size           = new System.Drawing.Size(fw - 40, _altoMontos),
                AutoScroll     = true,
                FlowDirection  = FlowDirection.LeftToRight,
                WrapContents   = true,
            };
            _pnlDetalle.Controls.Add(_flpMontos);

            // The free-amount row is placed 200 pixels below the original amounts top and is never
            // shifted. Only the amounts list above it moves and shrinks.
            int libreY = y + 200;
            _lblMontoLibreLabel = new LabelControl
            {
                Text    = "Monto ($):",
                Location = new System.Drawing.Point(lblX, libreY + 4),
                AutoSize = true, Visible = false,
            };
            _txtMontoLibre = new TextEdit
            {
                Location = new System.Drawing.Point(inputX, libreY),
                Size     = new System.Drawing.Size(160, 26),
                Visible  = false,
            };
            _txtMontoLibre.Properties.Mask.MaskType       = DevExpress.XtraEditors.Mask.MaskType.RegEx;
            // The mask allows up to 15 digits, dots or commas. Which separator means decimals is
            // settled later by CapturaRecarga.LeerMonto, using the current culture.
            _txtMontoLibre.Properties.Mask.EditMask        = @"[0-9.,]{0,15}";
            // Typing the amount recomputes the commission and total lines, then the button state,
            // in that order.
            _txtMontoLibre.TextChanged += (_, _) => { ActualizarImportes(); ActualizarBotonVender(); };
            _pnlDetalle.Controls.Add(_lblMontoLibreLabel);
            _pnlDetalle.Controls.Add(_txtMontoLibre);

            y = libreY + 32;
            _lblComision = new LabelControl
            {
                Text = string.Empty,
                Location = new System.Drawing.Point(lblX, y),
                AutoSize = true, Visible = false,
            };
            _lblComision.Appearance.ForeColor = System.Drawing.Color.DimGray;
            _pnlDetalle.Controls.Add(_lblComision);

            _lblTotal = new LabelControl
            {
                Text = string.Empty,
                Location = new System.Drawing.Point(lblX, y + 22),
                AutoSize = true, Visible = false,
            };
            _lblTotal.Appearance.Font = new System.Drawing.Font("Tahoma", 10f, System.Drawing.FontStyle.Bold);
            _pnlDetalle.Controls.Add(_lblTotal);

            y += 50;
            _btnVender = new SimpleButton
            {
                Text = "💳  Procesar",
                Location = new System.Drawing.Point(inputX, y),
                Size = new System.Drawing.Size(180, 38),
                Enabled = false,
            };
            _btnVender.Appearance.BackColor = System.Drawing.Color.FromArgb(0, 120, 212);
            _btnVender.Appearance.ForeColor = System.Drawing.Color.White;
            _btnVender.Appearance.Font      = new System.Drawing.Font("Tahoma", 10f, System.Drawing.FontStyle.Bold);
            _btnVender.Appearance.Options.UseBackColor = true;
            _btnVender.Appearance.Options.UseForeColor = true;
            _btnVender.Appearance.Options.UseFont      = true;
            // An async handler for a button click. ProcesarVentaAsync catches its own exceptions
            // around the provider call and shows them to the cashier.
            _btnVender.Click += async (_, _) => await ProcesarVentaAsync();
            _pnlDetalle.Controls.Add(_btnVender);
        }

        /// <summary>
        /// Shows only the requested panel. The back button appears everywhere except on the
        /// category panel.
        /// </summary>
        private void ShowPanel(Panel p)
        {
            _pnlCat.Visible     = p == _pnlCat;
            _pnlCarrier.Visible = p == _pnlCarrier;
            _pnlDetalle.Visible = p == _pnlDetalle;
            _btnBack.Visible    = p != _pnlCat;
        }

        /// <summary>
        /// Steps back one level: detail to carrier, or carrier to category. The carrier panel keeps
        /// its buttons, so it reappears without being rebuilt.
        /// </summary>
        private void Regresar()
        {
            if (_pnlDetalle.Visible) ShowPanel(_pnlCarrier);
            else ShowPanel(_pnlCat);
            ActualizarRuta();
        }

        /// <summary>
        /// The breadcrumb follows the visible panel. For example, category "Servicio" with carrier
        /// "X" shows "▸ Servicios  ▸  X". A blank carrier shows only the category part.
        /// </summary>
        private void ActualizarRuta()
        {
            if (_pnlCat.Visible) { _lblRuta.Text = "Recargas y Pagos de Servicios"; return; }
            if (_pnlCarrier.Visible)
            {
                _lblRuta.Text = _categoria == "Recarga" ? "▸ Recargas"
                              : _categoria == "Servicio" ? "▸ Pagos de Servicios"
                              : "▸ Otros";
                return;
            }
            var catTxt = _categoria == "Recarga" ? "Recargas" : _categoria == "Servicio" ? "Servicios" : "Otros";
            _lblRuta.Text = string.IsNullOrEmpty(_carrier) ? $"▸ {catTxt}" : $"▸ {catTxt}  ▸  {_carrier}";
        }

        private void SeleccionarCategoria(string cat)
        {
            _categoria = cat;
            MostrarCarriers();
        }

        /// <summary>
        /// Rebuilds the carrier buttons for the current category. Products with a blank carrier are
        /// grouped as "General", and names are merged ignoring case and sorted. With no products, a
        /// warning appears and the category panel stays in place.
        /// </summary>
        private void MostrarCarriers()
        {
            _pnlCarrier.Controls.Clear();
            var carriers = _todos
                .Where(p => Clasificar(p) == _categoria)
                .Select(p => string.IsNullOrWhiteSpace(p.CarrierName) ? "General" : p.CarrierName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c)
                .ToList();

            if (carriers.Count == 0)
            {
                XtraMessageBox.Show(
                    "No hay productos para esta categoría. Espere a que cargue el catálogo.",
                    "Sin productos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The size is taken from the form's client area, with 16-pixel margins and room left
            // for the header.
            var flp = new FlowLayoutPanel
            {
                Location      = new System.Drawing.Point(16, 16),
                Size          = new System.Drawing.Size(ClientSize.Width - 32, ClientSize.Height - 70),
                AutoScroll    = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents  = true,
            };

            foreach (var carrier in carriers)
            {
                var btn = new SimpleButton
                {
                    Text     = carrier,
                    Size     = new System.Drawing.Size(176, 78),
                    Margin   = new Padding(8),
                };
                btn.Appearance.Font = new System.Drawing.Font("Tahoma", 10f, System.Drawing.FontStyle.Bold);
                btn.Appearance.Options.UseFont = true;
                var c = carrier;
                btn.Click += (_, _) => SeleccionarCarrier(c);
                flp.Controls.Add(btn);
            }

            _pnlCarrier.Controls.Add(flp);
            ActualizarRuta();
            ShowPanel(_pnlCarrier);
        }

        /// <summary>
        /// Uses the same "General" mapping and case-insensitive match as MostrarCarriers, so every
        /// carrier button finds its products. Sorting by Amount puts open-amount products (0)
        /// first.
        /// </summary>
        private void SeleccionarCarrier(string carrier)
        {
            _carrier  = carrier;
            _producto = null;
            _btnMontoActivo = null;

            var productos = _todos
                .Where(p => Clasificar(p) == _categoria &&
                            string.Equals(string.IsNullOrWhiteSpace(p.CarrierName) ? "General" : p.CarrierName,
                                          carrier, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Amount)
                .ToList();

            MostrarDetalle(productos);
        }

        /// <summary>
        /// Resets the detail panel for a new product list. In top-up mode, buttons are 100 by 70
        /// and show only "$50". Otherwise they are 150 by 78 and show the name above the amount. A
        /// product with no fixed amount shows its name only.
        /// </summary>
        private void MostrarDetalle(System.Collections.Generic.List<Product> productos)
        {
            bool telefono = ConfirmaTelefono;

            _producto = null;
            _btnMontoActivo = null;
            _lblRefLabel.Text      = telefono ? "Teléfono:" : "Referencia / Cuenta:";
            _lblConfLabel.Visible  = telefono;
            _txtRefConf.Visible    = telefono;
            _txtRef.Text           = string.Empty;
            _txtRefConf.Text       = string.Empty;
            // The previous product's rule may have changed the length, so it is restored before
            // any product is selected.
            _txtRef.Properties.MaxLength = 30;
            // With _producto already null, this hides the extra row, clears the help text and
            // removes the thumbnail.
            ActualizarDatoAdicional();
            _lblComision.Visible   = false;
            _lblTotal.Visible      = false;
            _lblMontoLibreLabel.Visible = false;
            _txtMontoLibre.Visible      = false;
            _txtMontoLibre.Text         = string.Empty;

            _flpMontos.Controls.Clear();
            // The commission depends only on the category, so it is computed once and captured by
            // every button's handler.
            decimal comision = Comision();
            foreach (var prod in productos)
            {
                var montoTxt = prod.Amount > 0
                    ? (telefono ? $"${prod.Amount:N0}" : $"{prod.ProductName}\n${prod.Amount:N0}")
                    : prod.ProductName;
                var btn = new SimpleButton
                {
                    Text     = montoTxt,
                    Size     = new System.Drawing.Size(telefono ? 100 : 150, telefono ? 70 : 78),
                    Margin   = new Padding(6),
                    Tag      = prod,
                };
                btn.Appearance.Font = new System.Drawing.Font("Tahoma",
                    prod.Amount > 0 && telefono ? 12f : 9f,
                    System.Drawing.FontStyle.Bold);
                btn.Appearance.Options.UseFont = true;
                var p = prod;
                var b = btn;
                btn.Click += (_, _) => SeleccionarProducto(p, comision, b);
                _flpMontos.Controls.Add(btn);
            }

            ActualizarRuta();
            ActualizarBotonVender();
            ShowPanel(_pnlDetalle);
            // Focus goes to the reference field, since it is usually the first thing typed.
            _txtRef.Focus();
        }

        /// <summary>
        /// Moves the highlight to the clicked amount button and makes it the current product. It
        /// then shows the free-amount field only for open-amount products and refreshes the rules,
        /// totals and button.
        /// </summary>
        private void SeleccionarProducto(Product prod, decimal comision, SimpleButton btn)
        {
            if (_btnMontoActivo != null)
            {
                _btnMontoActivo.Appearance.Options.UseBackColor = false;
                _btnMontoActivo.Appearance.Options.UseForeColor = false;
            }

            _producto       = prod;
            _btnMontoActivo = btn;
            btn.Appearance.BackColor = System.Drawing.Color.FromArgb(0, 120, 212);
            btn.Appearance.ForeColor = System.Drawing.Color.White;
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseForeColor = true;

            // A positive Amount is a fixed price. Zero or less means the cashier types the amount,
            // checked later against MontoMinimo and MontoMaximo.
            bool montoFijo = prod.Amount > 0;
            _lblMontoLibreLabel.Visible = !montoFijo;
            _txtMontoLibre.Visible      = !montoFijo;
            if (montoFijo) _txtMontoLibre.Text = string.Empty;
            else _txtMontoLibre.Focus();

            // Rules come first, so the extra field and help match the new product before totals
            // and the button state are recomputed.
            MostrarReglasReferencia(prod);
            ActualizarImportes();
            ActualizarBotonVender();
        }

        /// <summary>Pasa al campo el largo máximo de la regla del producto y avisa qué acepta.</summary>
        private void MostrarReglasReferencia(Product prod)
        {
            // Takes the largest maximum length across the product's rules, counting a missing
            // maximum as 0. Rules of 10 and 12 give 12. No rules, or only missing maximums, give
            // 0, which falls back to 30.
            int largo = prod.Referencias.Select(regla => regla.LongitudMaxima ?? 0).DefaultIfEmpty(0).Max();
            _txtRef.Properties.MaxLength = largo > 0 ? largo : 30;
            _txtRefConf.Properties.MaxLength = _txtRef.Properties.MaxLength;

            ActualizarDatoAdicional();
        }

        /// <summary>Las recargas piden el teléfono dos veces.</summary>
        private bool ConfirmaTelefono => _categoria == "Recarga";

        /// <summary>Busca la imagen de apoyo de la regla de la referencia capturada y la pone en la
        /// miniatura.</summary>
        private void ActualizarImagenApoyo()
        {
            // Returns early when the thumbnail control has not been created yet.
            if (_picApoyo == null) return;

            var url = _producto == null
                ? string.Empty
                : Core.Recargas.ImagenApoyo.DireccionDe(_txtRef.Text, _producto.Referencias);

            // The same URL as last time means nothing changed. This avoids downloading again on
            // each keystroke while the matched rule stays the same.
            if (string.Equals(url, _urlApoyo, StringComparison.Ordinal)) return;
            _urlApoyo = url;

            // The old picture is removed at once, so it never shows next to a reference that now
            // matches a different rule or no rule.
            QuitarImagenApoyo();
            if (url.Length == 0) return;

            // The task is not awaited. CargarImagenApoyoAsync catches and logs its own failures.
            _ = CargarImagenApoyoAsync(url);
        }

        /// <summary>
        /// Detaches the image before disposing it, so the control never paints a disposed image.
        /// </summary>
        private void QuitarImagenApoyo()
        {
            _picApoyo.Visible = false;
            var anterior = _picApoyo.Image;
            _picApoyo.Image = null;
            anterior?.Dispose();
            _bytesApoyo = null;
        }

        /// <summary>
        /// The await resumes on the UI thread it was started from, so the control can be updated
        /// directly afterwards.
        /// </summary>
        private async System.Threading.Tasks.Task CargarImagenApoyoAsync(string url)
        {
            try
            {
                var datos = await _imagenes.ObtenerAsync(url);
                // A null download simply leaves the thumbnail hidden. A closed form is not
                // touched.
                if (datos == null || IsDisposed || _picApoyo.IsDisposed) return;

                // Si ya hay otra dirección (se cambió la ref o el producto), esta respuesta se quedó vieja
                // y no se enseña: el cajero ve la foto de la regla actual, o ninguna.
                if (!string.Equals(url, _urlApoyo, StringComparison.Ordinal)) return;

                using var ms = new System.IO.MemoryStream(datos);
                using var original = System.Drawing.Image.FromStream(ms);
                // The picture is copied into a new Bitmap because an image read from a stream
                // needs that stream to stay open. The stream and the original are disposed when
                // this method ends.
                var nueva = new System.Drawing.Bitmap(original);

                var anterior = _picApoyo.Image;
                _picApoyo.Image = nueva;
                anterior?.Dispose();
                _bytesApoyo = datos;
                _picApoyo.Visible = true;
            }
            catch (Exception ex)
            {
                // Sin imagen no bloquea la venta: el texto de ayuda sigue diciendo qué llevar.
                AppLogger.Warn("[Recargas] La imagen de apoyo no se pudo enseñar: " + ex.Message);
            }
        }

        /// <summary>Muestra la imagen de apoyo en grande.</summary>
        private void AbrirImagenApoyo()
        {
            // Nothing to show until a thumbnail has loaded successfully.
            if (_bytesApoyo == null) return;
            try
            {
                using var frm = new FrmImagenApoyo
                {
                    Datos    = _bytesApoyo,
                    Producto = _producto?.ProductName ?? string.Empty,
                };
                frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmRecargas.AbrirImagenApoyo",
                    "No se pudo abrir la imagen de apoyo.", ex);
            }
        }

        /// <summary>Muestra u oculta el campo "Dato adicional" según la regla de la referencia capturada.</summary>
        private void ActualizarDatoAdicional()
        {
            // Returns early until BuildPanelDetalle has created the extra field and the amounts
            // panel that this method moves.
            if (_txtExtra == null || _flpMontos == null) return;

            // The matching rule depends on the typed reference as well as the product, so it can
            // change while the cashier types.
            var regla = _producto == null ? null
                : Core.Recargas.CatalogoEmida.ReglaConExtra(_txtRef.Text, _producto.Referencias);

            // Only a different rule clears the extra text and resets its label and length. Typing
            // more of the same reference keeps what was entered.
            if (!ReferenceEquals(regla, _reglaExtra))
            {
                _reglaExtra = regla;
                _txtExtra.Text = string.Empty;
                _lblExtraLabel.Text = Core.Recargas.CatalogoEmida.NombreExtra(regla) + ":";
                _txtExtra.Properties.MaxLength = regla?.ExtraLongitudMaxima ?? 30;
            }

            var visible = regla != null;
            _lblExtraLabel.Visible = visible;
            _txtExtra.Visible = visible;
            // The extra field needs its own row only when the phone confirmation also occupies
            // that row. Otherwise it takes the confirmation's slot.
            AcomodarRenglonExtra(visible && ConfirmaTelefono);
            ActualizarAyuda();
            ActualizarImagenApoyo();
        }

        /// <summary>El campo extra va entre la referencia y la ayuda. Cuando se ve la confirmación del
        /// teléfono, baja un renglón para no encimarse con ella, y lo de abajo baja con él.</summary>
        private void AcomodarRenglonExtra(bool renglonPropio)
        {
            // With the extra row added, hueco is 34. The extra field moves to 82, help to 116, the
            // separator to 152, and the amounts list to 162 with a height of 156.
            int hueco = renglonPropio ? AltoRenglonDetalle : 0;

            _lblExtraLabel.Top = _yFilaExtra + hueco + 4;
            _txtExtra.Top      = _yFilaExtra + hueco;

            _lblAyudaRef.Top = _yAyuda + hueco;
            _sepDetalle.Top  = _ySep    + hueco;
            _flpMontos.SetBounds(_flpMontos.Left, _yMontos + hueco, _flpMontos.Width, _altoMontos - hueco);
        }

        private void ActualizarAyuda()
        {
            // Builds the help line from the reference label and help, the extra-value help, the
            // amount range (open amounts only) and the payment type. Empty parts are dropped and
            // the rest are joined with " · ". With no product the text is empty.
            var renglones = new System.Collections.Generic.List<string>();
            if (_producto != null)
            {
                var reglas = _producto.Referencias;
                if (reglas.Count > 0)
                {
                    renglones.Add(Core.Recargas.CatalogoEmida.EtiquetaReferencia(reglas, string.Empty));
                    renglones.Add(Core.Recargas.CatalogoEmida.Ayuda(reglas));
                }
                renglones.Add(Core.Recargas.CatalogoEmida.AyudaExtra(_reglaExtra));

                // A fixed-price product needs no range hint, since the cashier cannot change its
                // amount.
                if (_producto.Amount <= 0)
                {
                    var rango = Core.Recargas.CatalogoEmida.DescribirRango(
                        _producto.MontoMinimo, _producto.MontoMaximo);
                    if (rango.Length > 0) renglones.Add("Monto " + rango);
                }

                // El tipo de pago va en renglón aparte, no en la ayuda de la referencia: son dos datos distintos.
                renglones.Add(Core.Recargas.CatalogoEmida.AyudaTipoPago(
                    _producto.TipoPago, Core.Recargas.CobroRecarga.EsPagoDeServicio(CategoriaActual)));
            }

            var texto = string.Join(" · ", renglones.Where(p => p.Length > 0));
            _lblAyudaRef.Text = texto;
            _lblAyudaRef.ToolTip = texto;
        }

        /// <summary>
        /// Returns the amount to charge or a reason why there is none. No product gives a prompt
        /// message. A fixed price is returned as is. A typed amount must parse and then fall within
        /// the product's range, where an empty range message means it is valid.
        /// </summary>
        private Core.Recargas.MontoCapturado MontoActual()
        {
            if (_producto == null) return new Core.Recargas.MontoCapturado(null, "Elija el servicio y el monto.");

            if (_producto.Amount > 0)
                return new Core.Recargas.MontoCapturado(_producto.Amount, string.Empty);

            var capturado = Core.Recargas.CapturaRecarga.LeerMonto(_txtMontoLibre.Text,
                System.Globalization.CultureInfo.CurrentCulture);
            if (!capturado.Valido) return capturado;

            var rango = Core.Recargas.CatalogoEmida.ValidarMonto(
                capturado.Importe!.Value, _producto.MontoMinimo, _producto.MontoMaximo);
            // An out-of-range amount becomes an invalid capture that carries the range message as
            // its reason.
            return rango.Length == 0 ? capturado : new Core.Recargas.MontoCapturado(null, rango);
        }

        private bool MontoLibre => _producto != null && _producto.Amount <= 0;

        /// <summary>La categoría actual, ya tipada.</summary>
        private Core.Recargas.CategoriaRecarga CategoriaActual =>
            Core.Recargas.CobroRecarga.Interpretar(_categoria) ?? Core.Recargas.CategoriaRecarga.Otro;

        /// <summary>
        /// A valid amount shows the commission line and the total line. An invalid one hides the
        /// total and shows the reason in red, but only for an open amount the cashier has already
        /// started typing.
        /// </summary>
        private void ActualizarImportes()
        {
            if (_lblComision == null || _lblTotal == null) return;

            var monto = MontoActual();
            if (monto.Valido)
            {
                var (l1, l2) = Core.Recargas.CapturaRecarga.Lineas(monto.Importe!.Value, Comision());
                _lblComision.Text = l1; _lblComision.Appearance.ForeColor = System.Drawing.Color.DimGray;
                _lblTotal.Text = l2;
                _lblComision.Visible = true; _lblTotal.Visible = true;
            }
            else
            {
                // Solo se avisa si ya se capturó algo; el cajero vería el motivo antes de escribirlo.
                bool avisar = MontoLibre && !string.IsNullOrWhiteSpace(_txtMontoLibre.Text);
                _lblComision.Text = avisar ? monto.Motivo : string.Empty;
                _lblComision.Appearance.ForeColor = IxriZo.Helpers.ColorSemantico.Malo;
                _lblComision.Visible = avisar; _lblTotal.Visible = false;
            }
        }

        /// <summary>
        /// Procesar is enabled only when a reference is typed, the confirmation matches after
        /// trimming (top-ups only), a product is chosen, the amount is valid, and any required
        /// extra value is filled in.
        /// </summary>
        private void ActualizarBotonVender()
        {
            if (_btnVender == null) return;
            bool tieneTel = !string.IsNullOrWhiteSpace(_txtRef.Text);
            bool telOk    = !ConfirmaTelefono ||
                             string.Equals(_txtRef.Text.Trim(), _txtRefConf.Text.Trim());
            bool hayProd  = _producto != null;
            bool hayMonto = MontoActual().Valido;
            bool extraOk  = _reglaExtra == null || !string.IsNullOrWhiteSpace(_txtExtra.Text);
            _btnVender.Enabled = tieneTel && telOk && hayProd && hayMonto && extraOk;
        }

        /// <summary>
        /// Runs the checks in order, and each failure shows a message and returns before anything
        /// is sent. Then it shows an optional summary, checks the balance, sends the sale and
        /// classifies the reply. Only a chargeable reply fills the results and closes the form.
        /// </summary>
        private async System.Threading.Tasks.Task ProcesarVentaAsync()
        {
            var referencia = _txtRef.Text.Trim();
            if (_producto == null) return;

            // The ten-digit check applies only to top-up products with no provider rules. Products
            // with rules are checked by ValidarReferencia below.
            if (_categoria == "Recarga")
            {
                // Los servicios traen sus propias reglas del proveedor (largo variable); el teléfono de 10
                // dígitos es regla de la categoría Recarga y es la que el cajero ya conoce.
                if (_producto.Referencias.Count == 0 &&
                    !System.Text.RegularExpressions.Regex.IsMatch(referencia, @"^\d{10}$"))
                {
                    XtraMessageBox.Show("El teléfono debe tener exactamente 10 dígitos.", "Validación",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (!string.Equals(referencia, _txtRefConf.Text.Trim()))
                {
                    XtraMessageBox.Show("El teléfono y su confirmación no coinciden.", "Validación",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // Besides valid or invalid, the validation returns the matched rule. That rule decides
            // whether an extra value is checked and how the account sent to the provider is built.
            var validacion = Core.Recargas.CatalogoEmida.ValidarReferencia(referencia, _producto.Referencias);
            if (!validacion.Valida)
            {
                XtraMessageBox.Show(this, validacion.Motivo, "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtRef.Focus();
                return;
            }

            var motivoExtra = Core.Recargas.CatalogoEmida.ValidarExtra(_txtExtra.Text, validacion.Regla);
            if (motivoExtra.Length > 0)
            {
                XtraMessageBox.Show(this, motivoExtra, "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Si el proveedor pide dos referencias, la primera viaja al proveedor ampliada con la segunda.
            var referenciaEnviada = Core.Recargas.CatalogoEmida.CuentaParaProveedor(
                referencia, validacion.Regla, _txtExtra.Text);

            // The amount is read again here instead of trusting the button state, since it comes
            // from the current text and product.
            var montoCapturado = MontoActual();
            if (!montoCapturado.Valido)
            {
                XtraMessageBox.Show(this, montoCapturado.Motivo, "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var monto    = montoCapturado.Importe!.Value;
            var comision = Comision();

            // Cuando hace falta, se le muestra al cajero un resumen antes de mandar nada, para que lo revise.
            bool requiereExtra = validacion.Regla?.ExtraObligatoria == true;
            // CapturaRecarga decides from the category, whether the amount was typed, and whether
            // an extra value is mandatory. Anything other than Yes cancels with nothing sent.
            if (Core.Recargas.CapturaRecarga.RequiereResumen(CategoriaActual, MontoLibre, requiereExtra))
            {
                var confirmar = XtraMessageBox.Show(this,
                    Core.Recargas.CapturaRecarga.Resumen(CategoriaActual, _producto.ProductName, referencia,
                        monto, comision, MontoLibre,
                        requiereExtra ? Core.Recargas.CatalogoEmida.NombreExtra(validacion.Regla) : null,
                        requiereExtra ? _txtExtra.Text : null),
                    "Confirmar antes de procesar",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirmar != DialogResult.Yes) return;
            }

            try
            {
                // The button is disabled while the awaits run, so a second click cannot send a
                // second sale. The finally block restores it.
                this.Cursor          = System.Windows.Forms.Cursors.WaitCursor;
                _btnVender.Enabled   = false;

                // Antes de pedir la recarga se consulta el saldo. Si la consulta falla no se detiene
                // la venta: la venta real dirá la causa.
                try
                {
                    var saldo = await _recargaService.ConsultarSaldoAsync();
                    // The sale stops only when the balance was actually read and is lower than the
                    // amount. For example, 40.00 available against 50.00 stops it. Returning here
                    // still runs the finally block.
                    if (saldo != null && saldo.IsSuccessful && saldo.SaldoLeido && saldo.Balance < monto)
                    {
                        XtraMessageBox.Show(
                            "Saldo insuficiente en la cuenta Emida.\n" +
                            $"Disponible: ${saldo.Balance:N2}  —  Requerido: ${monto:N2}",
                            "Saldo insuficiente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
                catch { /* la venta dirá la causa real */ }

                // An unrecognised category key is treated as Otro, matching CategoriaActual and
                // Comision.
                var categoria = Core.Recargas.CobroRecarga.Interpretar(_categoria) ?? Core.Recargas.CategoriaRecarga.Otro;
                // Si el renglón es el recibo de un pago, aparte de si es servicio o recarga.
                var esReciboPago = Core.Recargas.CobroRecarga.EsPagoDeRecibo(_producto.FlowType, categoria);
                // The provider receives the possibly extended account, not the reference the
                // cashier typed. Only the typed reference goes to the results and the screens.
                var resultado = await _recargaService.ProcesarRecargaCompleta(
                    referenciaEnviada, monto, _producto.ProductId, esReciboPago, categoria);

                // The verdict combines both response codes, the message and the origin. It decides
                // between chargeable, rejected and indeterminate.
                var veredicto = Core.Recargas.ResultadoRecarga.Clasificar(
                    resultado.ResponseCode, resultado.H2H_RESULT_CODE, resultado.ResponseMessage, resultado.Origen);

                // A chargeable reply records what the caller needs for the ticket. It then shows a
                // summary with the customer's code or the carrier's text, and closes with OK.
                if (veredicto.Cobrable)
                {
                    RecargaExitosa        = true;
                    OrigenResultado       = Core.Recargas.OrigenCobroRecarga.EnviadaAlProveedor;
                    TerminalIdResultado   = _opciones.TerminalId;
                    MontoResultado        = monto;
                    ComisionResultado     = comision;
                    CategoriaResultado   = _categoria;
                    TelefonoResultado     = referencia;
                    ProductNameResultado  = _producto.ProductName;
                    InvoiceNoResultado    = resultado.InvoiceNo;
                    TransactionIdResultado = resultado.TransactionId;
                    MensajeResultado      = resultado.ResponseMessage;
                    // Autorización para el ticket; si el proveedor no la manda, se usa CarrierControlNo.
                    AutorizacionResultado = !string.IsNullOrWhiteSpace(resultado.AuthorizationCode)
                        ? resultado.AuthorizationCode : resultado.CarrierControlNo;

                    var detalle = new System.Text.StringBuilder();
                    detalle.AppendLine($"Servicio: {_producto.ProductName}");
                    detalle.AppendLine($"{Core.Recargas.CapturaRecarga.EtiquetaReferencia(CategoriaActual)}: {referencia}");
                    detalle.AppendLine($"{Core.Recargas.CapturaRecarga.EtiquetaMonto(CategoriaActual)}: {Core.Recargas.CapturaRecarga.Pesos(monto)}");
                    if (comision > 0)
                    {
                        detalle.AppendLine($"Comisión: {Core.Recargas.CapturaRecarga.Pesos(comision)}");
                        detalle.AppendLine($"Total: {Core.Recargas.CapturaRecarga.Pesos(monto + comision)}");
                    }
                    detalle.AppendLine($"Invoice: {resultado.InvoiceNo}");
                    if (!string.IsNullOrWhiteSpace(AutorizacionResultado))
                        detalle.AppendLine($"Autorización: {AutorizacionResultado}");
                    // Aquí se ponen los códigos que se entregan al cliente: el PIN del celular o del voucher.
                    var recibo = Core.Recargas.CodigoRecarga.LeerRecibo(resultado.ResponseMessage);
                    // El PIN de la respuesta manda; si no viene, se usa el que se lea del mensaje.
                    var codigo = !string.IsNullOrWhiteSpace(resultado.Pin) ? resultado.Pin.Trim() : recibo.Codigo;
                    // The code is shown only if it passes EsCodigoParaCliente against both the
                    // typed reference and the one actually sent.
                    var esCodigoValido = Core.Recargas.CodigoRecarga.EsCodigoParaCliente(codigo, referencia)
                                         && Core.Recargas.CodigoRecarga.EsCodigoParaCliente(codigo, referenciaEnviada);
                    if (esCodigoValido)
                    {
                        detalle.AppendLine().Append(
                            Core.Recargas.CodigoRecarga.TextoPantalla(codigo, recibo.Instrucciones));
                    }
                    else
                    {
                        // Sin código para el cliente se muestra, en pocas líneas, lo que contestó la compañía.
                        var lineas = Core.Recargas.MensajeCarrier.ParaTicket(resultado.ResponseMessage, referencia, 3, 60);
                        // The carrier's reply is shortened to at most 3 lines of 60 characters,
                        // and only shown if anything is left.
                        if (lineas.Count > 0)
                            detalle.AppendLine().Append("Mensaje de la compañía: ").Append(string.Join(" ", lineas));
                    }

                    XtraMessageBox.Show(this, detalle.ToString().TrimEnd(), "Operación Exitosa",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);

                    // Closing here still runs the finally block below, which only resets the
                    // cursor and button on a form that is closing.
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }

                // A reply that is not chargeable keeps the form open with the capture intact. An
                // indeterminate reply adds the warning not to repeat the sale before checking the
                // report.
                var rechazo = veredicto.Motivo;
                if (veredicto.Estado == Core.Recargas.EstadoRecarga.Indeterminada)
                    rechazo += Environment.NewLine + Environment.NewLine +
                               "NO se cobró al cliente. Consulte el reporte de recargas antes de repetirla: el saldo pudo haberse entregado.";
                XtraMessageBox.Show(this, rechazo.TrimEnd(), veredicto.Estado == Core.Recargas.EstadoRecarga.Indeterminada ? "Sin confirmar" : "No Aprobado",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (EmidaException emidaEx)
            {
                // Each known exception type gets its own dialog title and icon. Any other
                // exception is shown as a generic error, and the form stays open in every case.
                XtraMessageBox.Show(this, emidaEx.TextoParaCajero().TrimEnd(), "No Aprobado",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (TerminalEmidaOcupadaException busyEx)
            {
                XtraMessageBox.Show(this, busyEx.Message, "Terminal ocupada",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (RecargaSinConfirmarException unknownEx)
            {
                XtraMessageBox.Show(this, unknownEx.Message, "Sin confirmar",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, $"Error: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The button is re-enabled first. ActualizarBotonVender then recomputes whether
                // the current capture actually allows it.
                this.Cursor        = System.Windows.Forms.Cursors.Default;
                _btnVender.Enabled = true;
                ActualizarBotonVender();
            }
        }

        /// <summary>
        /// Wired in InitializeComponent. Missing credentials close the form before any catalog or
        /// count is loaded.
        /// </summary>
        private async void FrmRecargas_Load(object? sender, EventArgs e)
        {
            if (!_opciones.CredencialesCompletas)
            {
                // Sin credenciales del proveedor no se puede vender: se avisa al abrir, no al procesar.
                XtraMessageBox.Show(this, _opciones.FaltanCredenciales(), "Recargas sin configurar",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
                return;
            }

            // Both counts come from the local database and are shown before the possibly slow
            // catalog load starts.
            ActualizarBotonPorCobrar();
            ActualizarBotonMensajes();
            await CargarProductosAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Decides from the stored catalog's newest date whether to download again from the
        /// provider. Either way it re-reads the database and builds _todos, so a failed download
        /// still leaves the previous catalog sellable.
        /// </summary>
        private async System.Threading.Tasks.Task CargarProductosAsync()
        {
            try
            {
                this.Cursor = System.Windows.Forms.Cursors.WaitCursor;

                // This first read is used only to decide whether a download is due. The list
                // itself is built from the second read below.
                var dt = _recargaRepository.ObtenerProductosEmida();
                // El catálogo guarda la marca en la fila de CADA producto, no en una tabla: hay que mirar
                // la más reciente para saber cuándo se bajó la última.
                var ultima = UltimaActualizacion(dt);

                // Se actualiza desde el proveedor si la base está vacía o si ya toca según la última descarga.
                var tocaActualizar = dt.Rows.Count == 0
                    || Core.Recargas.CatalogoEmida.TocaActualizar(ultima, IxriZo.Configuracion.HorarioSistema.Ahora());

                var falloActualizacion = string.Empty;
                if (tocaActualizar)
                {
                    // A failed download is logged and remembered, not rethrown. Its message is
                    // added to the empty-catalog warning only if nothing sellable remains.
                    try { await _recargaService.ObtenerProductosAsync().ConfigureAwait(true); }
                    catch (Exception ex)
                    {
                        falloActualizacion = ex.Message;
                        AppLogger.Warn("[Recargas] No se pudo actualizar el catálogo desde el proveedor: " + ex.Message);
                    }
                }

                // Si la actualización del proveedor falla pero hay catálogo guardado, se sigue con el de
                // la base: mejor vender con el catálogo del día anterior que no poder vender.
                dt = _recargaRepository.ObtenerProductosEmida();
                // Reference rules are read with the products and attached by SKU in DesdeTabla.
                _todos = DesdeTabla(dt, _recargaRepository.ObtenerReferenciasEmida());

                // An empty list only warns. The category buttons will then show "Sin productos"
                // until the catalog loads.
                if (_todos.Count == 0)
                    XtraMessageBox.Show(this,
                        falloActualizacion.Length == 0
                            ? "No se encontraron productos disponibles."
                            : "No se encontraron productos disponibles: el catálogo no se pudo actualizar desde el proveedor (" +
                              falloActualizacion.TrimEnd('.') + ").",
                        "Catálogo vacío", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "Error al cargar catálogo: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                this.Cursor = System.Windows.Forms.Cursors.Default;
            }
        }

        /// <summary>Fecha de la última vez que se bajó el catálogo en ESTA base. Cada producto guarda la
        /// suya; se toma la más reciente. Sin ninguna marca da null.</summary>
        private static System.DateTime? UltimaActualizacion(System.Data.DataTable dt)
        {
            // Without the column or without rows there is no date. Null cells are skipped, so rows
            // dated 1 and 3 with one blank give the later date, and all blank gives null.
            if (!dt.Columns.Contains("FechaActualizacion") || dt.Rows.Count == 0) return null;

            var fechas = dt.AsEnumerable()
                           .Where(r => r["FechaActualizacion"] != System.DBNull.Value)
                           .Select(r => System.Convert.ToDateTime(r["FechaActualizacion"],
                                                                  System.Globalization.CultureInfo.InvariantCulture))
                           .ToList();

            return fechas.Count == 0 ? null : fechas.Max();
        }

        /// <summary>
        /// Turns catalog rows into products. Optional columns that are missing or null become empty
        /// text or a null decimal. A null Importe becomes 0, which the form treats as an open
        /// amount.
        /// </summary>
        private static System.Collections.Generic.List<Product> DesdeTabla(
            System.Data.DataTable dt,
            System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.List<Core.Recargas.ReglaReferencia>> reglas)
        {
            System.Nullable<decimal> Dec(System.Data.DataRow r, string col) =>
                dt.Columns.Contains(col) && r[col] != System.DBNull.Value
                    ? System.Convert.ToDecimal(r[col], System.Globalization.CultureInfo.InvariantCulture)
                    : (System.Nullable<decimal>)null;
            string Txt(System.Data.DataRow r, string col) =>
                dt.Columns.Contains(col) ? (r[col]?.ToString()?.Trim() ?? string.Empty) : string.Empty;

            var lista = new System.Collections.Generic.List<Product>();
            foreach (System.Data.DataRow row in dt.Rows)
            {
                // Rows with a blank SKU are skipped, since the SKU is the product id sent to the
                // provider and the key for its rules.
                var id = row["SKU"]?.ToString()?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(id)) continue;

                // Los productos de depósito no se venden aquí. Se apartan al leer la base, así también
                // deja de mostrarse el que ya quedó guardado.
                if (Core.Recargas.CatalogoEmida.EsProductoDeDeposito(id)) continue;

                lista.Add(new Product
                {
                    ProductId        = id,
                    ProductName      = row["Descripcion"]?.ToString()?.Trim() ?? string.Empty,
                    Amount           = row["Importe"] == System.DBNull.Value
                                       ? 0m : System.Convert.ToDecimal(row["Importe"], System.Globalization.CultureInfo.InvariantCulture),
                    CarrierName      = dt.Columns.Contains("CarrierName") ? row["CarrierName"]?.ToString()?.Trim() ?? string.Empty : string.Empty,
                    Grupo            = dt.Columns.Contains("Grupo")            ? row["Grupo"]?.ToString()?.Trim()            ?? string.Empty : string.Empty,
                    FlowType         = dt.Columns.Contains("FlowType")         ? row["FlowType"]?.ToString()?.Trim()         ?? string.Empty : string.Empty,
                    CategoriaProveedor = dt.Columns.Contains("CategoriaProveedor") ? row["CategoriaProveedor"]?.ToString()?.Trim() ?? string.Empty : string.Empty,
                    Subcategoria       = Txt(row, "Subcategoria"),
                    ComisionProveedor  = Dec(row, "ComisionProveedor"),
                    MontoMinimo        = Dec(row, "MontoMinimo"),
                    MontoMaximo        = Dec(row, "MontoMaximo"),
                    TipoPago           = Txt(row, "TipoPago"),
                    // Reglas de referencia del producto; si no hay, lista vacía.
                    Referencias        = reglas.TryGetValue(id, out var lasReglas) ? lasReglas
                                                : new System.Collections.Generic.List<Core.Recargas.ReglaReferencia>(),
                });
            }
            return lista;
        }

        /// <summary>
        /// The commission depends only on the category, picked from the three values copied from
        /// the options.
        /// </summary>
        private decimal Comision() =>
            Core.Recargas.CobroRecarga.Comision(
                Core.Recargas.CobroRecarga.Interpretar(_categoria) ?? Core.Recargas.CategoriaRecarga.Otro,
                _comRecarga, _comServicio, _comOtro);

        /// <summary>
        /// The product's carrier name is used, or its product name when the carrier is blank. The
        /// result's text is compared with the category keys set by the category buttons.
        /// </summary>
        private static string Clasificar(Product p) =>
            Core.Recargas.CobroRecarga.Clasificar(
                p.Grupo, p.FlowType, string.IsNullOrWhiteSpace(p.CarrierName) ? p.ProductName : p.CarrierName)
            .ToString()!;

        private System.ComponentModel.IContainer components = null!;

        /// <summary>
        /// Disposes the designer container when present, then lets the base form dispose its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // FrmRecargas
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(660, 530);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmRecargas";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Recargas y Pagos de Servicios";
            Load += FrmRecargas_Load;
            ResumeLayout(false);
        }

        #endregion
    }
}
