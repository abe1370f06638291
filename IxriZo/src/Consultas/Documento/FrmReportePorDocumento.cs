using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Documentos;
using IxriZo.Core.Produccion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Consultas.Documento;

/// <summary>
/// Reporte para buscar cualquier documento del sistema por su folio.
/// </summary>
public sealed class FrmReportePorDocumento : XtraForm, IAperturaAutorizada
{
    /// <summary>Aviso de la apertura autorizada (lo fija el FormRunner).</summary>
    string? IAperturaAutorizada.PermisoAutorizadoAlAbrir { get; set; }

    /// <summary>Ventana para elegir entre varios documentos. Se puede sustituir en pruebas, que no son de pantalla.</summary>
    internal static Func<IWin32Window, IReadOnlyList<DocumentoEncontrado>, DocumentoEncontrado?> Elegir { get; set; }
        = ElegirEnVentana;

    /// <summary>Buscador de tickets. Se puede sustituir en pruebas, que no pueden abrir la ventana.</summary>
    internal static Func<IWin32Window, string?> BuscarTicket { get; set; } = BuscarTicketEnVentana;

    /// <summary>Texto de la pantalla antes de buscar.</summary>
    const string TextoInicial = "Escriba o escanee el folio del documento y presione Enter.";

    /// <summary>Lo que dice el aviso cuando algo falla; va al registro para descartar el permiso.</summary>
    internal const string TextoFalla = "No se pudo consultar el documento. El detalle quedó en la bitácora para soporte.";

    readonly string? _folioInicial;

    SegundoPlanoUi? _segundoPlano;
    bool _negada;
    bool _consultando;
    ReporteDocumento? _actual;
    string _textoVacio = TextoInicial;

    /// <summary>Construye la ventana sin folio.</summary>
    public FrmReportePorDocumento()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>Construye la ventana ya buscando un folio, por ejemplo desde una rejilla de reportes.</summary>
    public FrmReportePorDocumento(string folio) : this() => _folioInicial = folio;

    // ---------------- Capturas de prueba ----------------

    /// <summary>Consulta en curso, si la hay. Las pruebas la usan para esperar sin `await`.</summary>
    internal Task? ConsultaEnCurso { get; private set; }

    /// <summary>Documento que se está mirando; null antes de la primera consulta.</summary>
    internal ReporteDocumento? Actual => _actual;

    /// <summary>Título ya formado.</summary>
    internal string TextoTitulo => lblTitulo.Text;

    /// <summary>Línea de identidad ya formada.</summary>
    internal string TextoLinea => lblLinea.Text;

    /// <summary>Los tres bloques hermanos y los totales, uno por línea, ya formados.</summary>
    internal string TextoBloques => string.Join(System.Environment.NewLine,
        [lblDocumento.Text, lblContraparte.Text, lblFactura.Text, lblTotales.Text]);

    /// <summary>Comisión ya formada.</summary>
    internal string TextoComision => lblComision.Text;

    /// <summary>Cuadrícula de artículos, ya con sus columnas.</summary>
    internal GridView VistaPartidas => gvPartidas;

    /// <summary>Pestañas visibles, en orden.</summary>
    internal IReadOnlyList<string> PestanasVisibles => tabSecciones.Visible
        ? tabSecciones.TabPages.Where(p => p.PageVisible).Select(p => (string)p.Text!).ToList()
        : [];

    /// <summary>Pone el folio y consulta, como si lo escanearan y dieran Enter.</summary>
    internal void ConsultarFolio(string folio)
    {
        // The folio goes into the box first because Consultar reads its input from txtFolio and
        // not from a parameter.
        txtFolio.Text = folio;
        Consultar();
    }

    /// <summary>`true` mientras se arma la respuesta; el botón y el Enter quedan apagados.</summary>
    internal bool Consultando => _consultando;

    /// <summary>Destino del botón decidido por el documento que se está mirando.</summary>
    internal DestinoApertura DestinoAbrir => _actual is { } r ? Destino(r) : DestinoApertura.Ninguno;

    /// <summary>Texto del botón ya colocado.</summary>
    internal string TextoBotonAbrir => btnAbrir.Text;

    /// <summary>Pasa una tecla por el procesamiento de atajo del formulario; prueba interna.</summary>
    internal bool ProcesarAtajo(Keys tecla) => Atajo(tecla);

    /// <summary>Arma la impresión del documento mostrado, para mirarla sin abrir la vista previa; prueba interna.</summary>
    /// <returns>La impresión ya armada; el llamador la desecha.</returns>
    internal DevExpress.XtraPrintingLinks.CompositeLink ArmarImpresion() =>
        ReportePorDocumentoImpresion.Armar(
            _actual ?? throw new InvalidOperationException("No hay documento consultado."),
            tlpRespuesta, gcPartidas);

    // ---------------- Apariencia ----------------

    void ConfigurarUi()
    {
        // Puente del segundo plano a la UI.
        _segundoPlano = new SegundoPlanoUi(this);

        // Banda de resultado: en azul de marca, con el texto encima en blanco.
        tlpBanda.BackColor = IxriZo.Ventas.TemaTouch.AzulFuerte;
        Pintar(lblTitulo, System.Drawing.Color.White);
        Pintar(lblTotal, System.Drawing.Color.White);
        Pintar(lblLinea, IxriZo.Ventas.TemaTouch.TextoSobreAcento);
        Pintar(lblAvisos, IxriZo.Ventas.TemaTouch.TextoSobreAcento);

        flpBarra.BackColor = IxriZo.Ventas.TemaTouch.Fondo;
        tlpBloques.BackColor = IxriZo.Ventas.TemaTouch.Fondo;

        // Los tres hermanos: igual de anchos y con el mismo margen, para que no se vea el tablero amontonado.
        foreach (var lb in new[] { lblDocumento, lblContraparte, lblFactura })
        {
            lb.Appearance.BackColor = IxriZo.Ventas.TemaTouch.Panel;
            lb.Appearance.Options.UseBackColor = true;
            lb.Margin = new System.Windows.Forms.Padding(4);
        }

        // This hides the pill from the start, so an empty pill never appears before a document has
        // been read.
        lblEstado.Visible = false;   // solo lo enciende el mostrar, cuando el documento trae un estado conocido

        // Doble clic y copiar renglón en cada rejilla, con las reglas de todo el sistema
        foreach (var gv in new[] { gvPartidas, gvCobro, gvEstadoCuenta })
        {
            IxriZo.Reportes.GridAccionesHelper.DobleClicPropio(gv);
            IxriZo.Reportes.GridAccionesHelper.AplicarCopia(gv);
        }

        // Importes en lo legible; las cantidades y los precios ya vienen con el formato del catálogo.
        Moneda(gvCobro, "Importe");
        foreach (var col in new[] { "Cargo", "Abono", "Saldo" })
            Moneda(gvEstadoCuenta, col);

        // Limpiar leaves the initial text in the band and the empty-grid message before the window
        // is shown.
        Limpiar();
        IxriZo.Helpers.TablaAcomodo.RodarEnVezDeEncimar(this);
    }

    static void Pintar(LabelControl lbl, System.Drawing.Color color)
    {
        lbl.Appearance.ForeColor = color;
        lbl.Appearance.Options.UseForeColor = true;
    }

    /// <summary>
    /// Each call adds its own handler bound to one column. It only rewrites the text when the cell
    /// holds a decimal, so other types keep their default display.
    /// </summary>
    static void Moneda(GridView gv, string columna) =>
        gv.CustomColumnDisplayText += (_, e) =>
        {
            if (e.Column?.FieldName == columna && e.Value is decimal d)
                e.DisplayText = IxriZo.Core.Reportes.PresentacionDocumento.Formatear(
                    d, IxriZo.Core.Reportes.FormatoValor.Dinero, columna);
        };

    void FrmReportePorDocumento_Load(object? sender, System.EventArgs e)
    {
        // El permiso se lee aquí, al abrir: si se lee por adelantado y el objetivo cae, la ventana revienta
        if (!RoleGuard.RequirePermissionAlAbrir(this, "FUNC_RPT_POR_DOCUMENTO",
                "consultar cualquier documento por su folio"))
        {
            _negada = true;
            // Every control in the bar is disabled, including Limpiar and Imprimir. Only the
            // notice is left.
            foreach (Control c in flpBarra.Controls) c.Enabled = false;
            Aviso("Sin permiso para consultar documentos por su folio.");
            return;
        }

        // La letra que marque la sucursal también para quien mira esta ventana.
        // Si el ajuste no se libera, las rejillas siguen con la letra que traigan: es solo de
        // apariencia y ya hay un mensaje donde se registra el fallo.
        try { FuenteGridPos.Aplicar(gvPartidas, false); }
        catch (System.Exception ex) { AppLogger.Debug($"[{nameof(FrmReportePorDocumento)}] letra de la rejilla: {ex.Message}"); }

        // The caret goes into the folio box so a scanner can type into it straight away.
        txtFolio.Select();

        // The initial folio is searched only after the permission check passed, so a denied window
        // never queries.
        if (!string.IsNullOrWhiteSpace(_folioInicial))
            ConsultarFolio(_folioInicial);
    }

    // ---------------- Eventos ----------------

    void txtFolio_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        // The same Enter handling as the folio box applies here.
        e.Handled = e.SuppressKeyPress = true;   // comerse el Enter, que no suena el «bip» del control
        Consultar();
    }

    void txtFactura_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        e.Handled = e.SuppressKeyPress = true;
        ConsultarFactura();
    }

    void btnConsultar_Click(object? sender, System.EventArgs e) => Consultar();
    void btnFactura_Click(object? sender, System.EventArgs e) => ConsultarFactura();

    void btnLimpiar_Click(object? sender, System.EventArgs e)
    {
        // Mientras se arma la respuesta no se limpia: llegaría tarde y se mezclaría con el documento anterior.
        if (!_consultando) Limpiar();
        // Focus goes back to the folio box even when the clear was skipped, so the next scan lands
        // there.
        txtFolio.Select();
    }

    /// <summary>
    /// Buscador de tickets: el número de ticket se busca por fecha, cliente, cajero o importe.
    /// </summary>
    void btnBuscar_Click(object? sender, System.EventArgs e) => AbrirBuscadorTickets();

    /// <summary>
    /// Abre el buscador de tickets y consulta el folio que devuelva.
    /// Pide el permiso del reporte de ventas.
    /// </summary>
    internal void AbrirBuscadorTickets()
    {
        // This returns quietly when permission was denied on load or a query is still running, so
        // the search dialog cannot start a second query.
        if (_negada || _consultando) return;
        if (!RoleGuard.RequirePermission(this, "FUNC_RPT_VENTAS", "buscar un ticket por fecha, cliente o cajero")) return;

        var folio = BuscarTicket(this);
        // A blank or null folio from the dialog means nothing was chosen, and no query is made.
        if (!string.IsNullOrWhiteSpace(folio)) ConsultarFolio(folio!);
    }

    /// <summary>
    /// Abre el buscador y devuelve el folio que la ventana deje enfocado.
    /// </summary>
    static string? BuscarTicketEnVentana(IWin32Window owner)
    {
        using var frm = new IxriZo.Ventas.BuscarTicketFrm();
        frm.ShowDialog(owner);
        return frm.FolioEnfocado;
    }

    /// <summary>Ctrl+B abre el buscador de tickets.</summary>
    protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, Keys keyData) =>
        Atajo(keyData) || base.ProcessCmdKey(ref msg, keyData);

    bool Atajo(Keys keyData)
    {
        if (keyData != (Keys.Control | Keys.B)) return false;
        AbrirBuscadorTickets();
        return true;
    }

    // ---------------- Lógica ----------------

    void Consultar()
    {
        var folio = txtFolio.Text;
        // The text is copied into a local on the UI thread. The delegate runs in the background
        // and must not touch the text box.
        Buscar(c => ReportePorDocumentoService.Buscar(c, folio, null), folio);
    }

    void ConsultarFactura()
    {
        var texto = txtFactura.Text;
        // The text is captured for the same reason as in Consultar.
        Buscar(c => ReportePorDocumentoService.BuscarFactura(c, texto, null), texto);
    }

    void Buscar(System.Func<SqlConnection, ResultadoBusqueda> buscar, string texto)
    {
        // Si no hay permiso no se busca: el aviso ya salió en la carga y volver a consultar sería solo molestar.
        if (_negada || _consultando) return;

        // Los filtros de escritorio se leen aquí, en el hilo de la ventana, antes de salir al segundo plano.
        ReporteFiltros.HayCandadoDeFranquicia();
        IxriZo.Franquicias.FranquiciaReportGuard.AlcanceAlmacenes();
        IxriZo.Inventario.CostosVisibles.Permitido();

        Empezar("Buscando el documento…");

        // La conexión se abre y se cierra en el segundo plano.
        ConsultaEnCurso = _segundoPlano!.Correr(
            () =>
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("Buscar");
                return buscar(cnn);
            },
            resultado => { Terminar(); Encontrado(resultado); },
            ex => { Terminar(); Falla(ex, texto); });
    }

    void Encontrado(ResultadoBusqueda r)
    {
        // With no match, the service's own notice takes precedence over the generic text. It may
        // also carry an invoice to plant in the Factura box.
        if (r.Documentos.Count == 0) { Aviso(r.Aviso ?? "No hay un documento con ese folio.", r.SugerirFactura); return; }

        // A single match is read directly. The picker only opens for two or more, and cancelling
        // it leaves a notice instead of a document.
        var doc = r.Documentos.Count == 1 ? r.Documentos[0] : Elegir(this, r.Documentos);
        if (doc is null) { Aviso($"El folio corresponde a {r.Documentos.Count} documentos y no se eligió ninguno."); return; }

        Leer(doc);
    }

    /// <summary>Deja elegir uno de los varios documentos que corresponden al mismo folio.</summary>
    /// <remarks>
    /// La consulta de varios se decide aquí y no en <see cref="ReportePorDocumentoService"/>, para
    /// que esa siga entregando un resultado y se pueda comprobar sin una ventana de por medio.
    /// </remarks>
    static DocumentoEncontrado? ElegirEnVentana(IWin32Window owner, IReadOnlyList<DocumentoEncontrado> docs)
    {
        using var frm = new FrmElegirDocumento(docs);
        return frm.ShowDialog(owner) == DialogResult.OK ? frm.Elegido : null;
    }

    void Leer(DocumentoEncontrado doc)
    {
        // El permiso del tipo que se encontró.
        if (!RoleGuard.RequirePermission(this, doc.Tipo.Permiso,
                "consultar " + doc.Tipo.Nombre.ToLowerInvariant() + " " + doc.Folio))
        { Aviso($"Para ver {doc.Tipo.Nombre.ToLowerInvariant()} {doc.Folio} hace falta el permiso «{NombrePermiso(doc.Tipo.Permiso)}»."); return; }

        Empezar("Leyendo el documento…");

        // Conexión en el segundo plano, como en Buscar()
        ConsultaEnCurso = _segundoPlano!.Correr(
            () =>
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("Leer");
                return ReportePorDocumentoService.Leer(cnn, doc, null);
            },
            rep => { Terminar(); Mostrar(rep); },
            ex => { Terminar(); Falla(ex, doc.Folio); });
    }

    static string NombrePermiso(string clave) =>
        Security.Permisos.Catalogo.FirstOrDefault(f => f.Clave == clave)?.Descripcion ?? clave;

    void Empezar(string texto)
    {
        _consultando = true;
        UseWaitCursor = true;
        foreach (Control c in flpBarra.Controls) c.Enabled = false;
        lblLinea.Text = texto;
    }

    void Terminar()
    {
        // The flag is cleared before the IsDisposed check, so a window closed mid-query never
        // keeps _consultando stuck on.
        _consultando = false;
        if (IsDisposed) return;
        UseWaitCursor = false;
        // The bar is switched back on only when permission was granted, so a denied window stays
        // locked even after a query finishes.
        foreach (Control c in flpBarra.Controls) c.Enabled = !_negada;
    }

    /// <summary>Registra la falla en la bitácora y deja el aviso en pantalla.</summary>
    void Falla(System.Exception ex, string folio)
    {
        if (IsDisposed) return;
        ErroresUi.Registrar($"{nameof(FrmReportePorDocumento)}.Consultar", ex, $"folio «{folio}»");
        Aviso(TextoFalla);
    }

    void Limpiar()
    {
        _actual = null;
        Aviso(TextoInicial);
        _textoVacio = TextoInicial;
    }

    /// <summary>No hay documento: un aviso en lugar de la grilla.</summary>
    /// <param name="sugerirFactura">
    /// Si no se encontró un <b>documento</b> pero el folio parece ser una <b>FACTURA</b>, sus
    /// componentes para sembrarla en el cuadro Factura.
    /// </param>
    void Aviso(string texto, IxriZo.Core.Documentos.FacturaBuscada? sugerirFactura = null)
    {
        // Clearing the current document here is what makes Abrir and Imprimir refuse with "Primero
        // consulte un documento" after any notice or failure.
        _actual = null;
        btnAbrir.Text = IxriZo.Core.Documentos.LigasFactura.TextoBoton(DestinoApertura.Ninguno);
        lblTitulo.Text = texto;
        // The hint appears only when both the series and the folio are present. Otherwise the line
        // is blanked, which removes any earlier hint.
        lblLinea.Text = sugerirFactura is { Serie: not null, Folio: not null }
            ? $"Si es una factura, búsquela en el cuadro Factura ({sugerirFactura.Serie}-{sugerirFactura.Folio})."
            : string.Empty;

        // Sembrar el cuadro de Factura con serie y folio, así el usuario solo presiona
        // «Buscar factura». No se consulta solo: una mala lectura no debe arrastrar
        // a un comprobante equivocado.
        if (sugerirFactura is { Serie: not null, Folio: not null } f)
            txtFactura.Text = $"{f.Serie}-{f.Folio}";

        lblEstado.Visible = false;
        lblTotal.Text = string.Empty; lblTotal.Visible = false;
        lblAvisos.Visible = false;
        lblDocumento.Text = lblContraparte.Text = lblFactura.Text = string.Empty;
        // The invoice block is taken back to the panel colour, so an alert tint from the previous
        // document does not survive.
        PintarBloque(lblFactura, null);
        gcPartidas.DataSource = null;
        grpArticulos.Text = "Artículos";
        // The initial text stays as the empty-grid message only on a reset. Any other notice
        // leaves "Sin documento." in the empty grid.
        _textoVacio = texto == TextoInicial ? TextoInicial : "Sin documento.";
        tabSecciones.Visible = false;
        lblTotales.Text = string.Empty;
    }

    void Mostrar(ReporteDocumento rep)
    {
        // Encontrado and the Leer callbacks reach this method after background work. Every control
        // write below depends on this check.
        if (IsDisposed) return;   // la ventana pudo cerrarse mientras se leía

        _actual = rep;
        // The button text comes from the same Destino used by the click, so the caption and the
        // action cannot disagree.
        btnAbrir.Text = LigasFactura.TextoBoton(Destino(rep));

        // Banda de identidad
        var e = rep.Etiqueta;
        lblTitulo.Text = e.Titulo;
        lblLinea.Text = e.Linea;

        // Estado: pildorita con un estilo claro. Se enciende solo cuando el estado se conoce.
        // El par color/texto de adelante y atrás se entrega junto, para no mandar medio tinte.
        var (fondoEstado, letraEstado) = e.Juicio switch
        {
            JuicioEstado.Bueno   => IxriZo.Helpers.ColorSemantico.Suave(IxriZo.Helpers.ColorSemantico.Bueno),
            JuicioEstado.Malo  => IxriZo.Helpers.ColorSemantico.Suave(IxriZo.Helpers.ColorSemantico.Malo),
            JuicioEstado.Alerta => IxriZo.Helpers.ColorSemantico.Suave(IxriZo.Helpers.ColorSemantico.Alerta),
            _ => IxriZo.Helpers.ColorSemantico.Suave(IxriZo.Helpers.ColorSemantico.Neutro),
        };
        lblEstado.Text = e.Estado;
        lblEstado.Appearance.BackColor = fondoEstado;
        lblEstado.Appearance.ForeColor = letraEstado;
        lblEstado.Appearance.Options.UseBackColor = lblEstado.Appearance.Options.UseForeColor = true;
        // The pill is shown only for a non-empty status. The colours are still set, so the next
        // status starts from a consistent pair.
        lblEstado.Visible = e.Estado.Length > 0;

        lblTotal.Text = rep.Hechos.Total is { } total
            ? IxriZo.Core.Reportes.PresentacionDocumento.Formatear(
                total, IxriZo.Core.Reportes.FormatoValor.Dinero, "Total")
            : string.Empty;
        // The total is hidden when the document has none, so no empty space is left at the right
        // of the band.
        lblTotal.Visible = lblTotal.Text.Length > 0;

        lblAvisos.Text = string.Join(System.Environment.NewLine, rep.Avisos);
        // Notices are shown one per line, and the label is hidden when the list is empty.
        lblAvisos.Visible = rep.Avisos.Count > 0;

        // Tres bloques hermanos.
        lblDocumento.Text = Bloque("Documento", rep.Documento);
        // Documents without a counterparty still show the block with its title, so the three
        // columns keep the same widths.
        lblContraparte.Text = rep.TituloContraparte.Length > 0
            ? Bloque(rep.TituloContraparte, rep.Contraparte)
            : Bloque("Contraparte", [], siVacio: "No aplica a este documento");
        if (rep.AvisoFactura is not null)
        {
            // El bloque se queda y se pinta en color de alerta con la razón. Si desapareciera no se notaría el error.
            lblFactura.Text = Bloque("Factura", [], rep.AvisoFactura);
            PintarBloque(lblFactura, IxriZo.Helpers.ColorSemantico.Alerta);
        }
        else
        {
            lblFactura.Text = Bloque("Factura", rep.Factura, siVacio: "No aplica a este documento");
            PintarBloque(lblFactura, null);
        }

        PintarPartidas(rep);
        PintarSecciones(rep);

        // Totales, uno por renglón; el total en negritas.
        lblTotales.Text = string.Join("<br>", rep.Totales.Select(r => r.Campo == "Total"
            ? $"<b>{Html(r.Campo)}  {Html(r.Valor)}</b>"
            : Html(r.Campo) + "  " + Html(r.Valor)));
    }

    /// <summary>Arma un bloque: el título en negritas y un renglón por dato.</summary>
    static string Bloque(string titulo, IReadOnlyList<IxriZo.Core.Reportes.RenglonEncabezado> renglones, string? siVacio = null)
    {
        var filas = new List<string> { "<b>" + Html(titulo) + "</b>" };
        // The title is always the first line. The siVacio text is added only when there are no
        // rows and a text was given; otherwise the block is just its title.
        if (renglones.Count == 0 && siVacio is not null)
            filas.Add(Html(siVacio));
        filas.AddRange(renglones.Select(r => Html(r.Campo) + ": <b>" + Html(r.Valor) + "</b>"));
        return string.Join("<br>", filas);
    }

    /// <summary>
    /// Escapa lo que viene de la base antes de meterlo al <c>Text</c>, que con el acento encendido
    /// se lee como HTML y convierte un <c>&lt;</c> en una etiqueta.
    /// </summary>
    static string Html(string? texto) =>
        (texto ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// Pinta el fondo de un bloque: el tono suave del juicio si lo hay, el del panel si no.
    /// </summary>
    static void PintarBloque(LabelControl lbl, System.Drawing.Color? juicio)
    {
        if (juicio is { } c)
        {
            var (fondo, letra) = IxriZo.Helpers.ColorSemantico.Suave(c);
            lbl.Appearance.BackColor = fondo;
            lbl.Appearance.ForeColor = letra;
            // When the foreground is not enabled explicitly, the label ignores ForeColor and keeps
            // the skin colour.
            lbl.Appearance.Options.UseForeColor = true;   // sin esto el color ni corre
        }
        else
        {
            lbl.Appearance.BackColor = IxriZo.Ventas.TemaTouch.Panel;
            // Turning the foreground back off returns the text to the skin colour after an alert
            // tint.
            lbl.Appearance.Options.UseForeColor = false;
        }
        lbl.Appearance.Options.UseBackColor = true;
    }

    /// <summary>Columnas de los artículos tal como las arma el servicio.</summary>
    void PintarPartidas(ReporteDocumento rep)
    {
        grpArticulos.Text = rep.TituloPartidas;
        // El mensaje del área central cuando no hay línea que mostrar (trae el motivo)
        _textoVacio = rep.Partidas.Columns.Count == 0 ? rep.TituloPartidas : "Sin artículos.";

        gvPartidas.BeginUpdate();
        try
        {
            // The data source is set before PopulateColumns, because the columns are rebuilt from
            // whatever table is bound at that moment.
            gcPartidas.DataSource = rep.Partidas;
            gvPartidas.PopulateColumns();   // columnas según el DataTable

            // Títulos, selector, visibilidad y orden según el servicio; se oculta la columna
            // que llega vacía en todos los renglones (o en cero, si así se pide).
            foreach (var c in rep.ColumnasPartidas)
            {
                var col = gvPartidas.Columns[c.Columna];
                // Settings for columns the table does not bring are skipped and do not fail.
                if (col == null) continue;
                col.Caption = c.Titulo;
                col.OptionsColumn.ShowInCustomizationForm = c.EnSelector;
                // A column the service marks visible is still hidden when every row is empty. With
                // OcultarSiCero it is also hidden when every row parses to zero, invariantly: rows
                // "0" and "0.00" hide it, while rows "0" and "1.5" keep it. With no rows at all,
                // the column keeps the service's choice.
                col.Visible = c.Visible
                    && !(rep.Partidas.Rows.Count > 0 && rep.Partidas.Rows.Cast<DataRow>().All(r =>
                        PartidasDocumentoSql.Vacio(r[c.Columna]) || (c.OcultarSiCero
                                                                     && decimal.TryParse(Convert.ToString(r[c.Columna], System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var nz)
                                                                     && nz == 0)));
                // VisibleIndex is only set on visible columns, because a non-negative index would
                // make a hidden column show again.
                if (col.Visible)
                    col.VisibleIndex = c.Orden;
            }
        }
        finally
        {
            gvPartidas.EndUpdate();
        }

        // Atributos compartidos.
        IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(gvPartidas);

        // Resúmenes: solo en lo que se suma; en las demás columnas queda solo el conteo.
        var sumadas = new HashSet<string>(
            rep.ColumnasPartidas.Where(c => c.SeSuma).Select(c => c.Columna),
            StringComparer.OrdinalIgnoreCase);
        foreach (DevExpress.XtraGrid.Columns.GridColumn col in gvPartidas.Columns)
        {
            // A column the service sums keeps all its summaries. The comparison ignores case, so
            // "importe" and "Importe" count as the same field.
            if (sumadas.Contains(col.FieldName)) continue;
            // The loop runs backwards so RemoveAt does not shift the items still to be checked.
            // Count summaries are kept on every column.
            for (int i = col.Summary.Count - 1; i >= 0; i--)
                if (col.Summary[i].SummaryType != DevExpress.Data.SummaryItemType.Count)
                    col.Summary.RemoveAt(i);
        }
        // Sin resúmenes de grupo, sin panel de agrupar y sin buscador fijo.
        gvPartidas.GroupSummary.Clear();
        // These options are set after AplicarTodasMejoras so they override whatever the shared
        // helper turns on.
        gvPartidas.OptionsView.ShowGroupPanel = false;
        gvPartidas.OptionsFind.AlwaysVisible = false;
    }

    /// <summary>Cuadrículas de Cobro y Estado de cuenta.</summary>
    void PintarSecciones(ReporteDocumento rep)
    {
        // The data source is assigned even when it is null, which clears the previous document's
        // rows from the grid.
        gcCobro.DataSource = rep.Cobro;
        if (rep.Cobro is not null)
            Encabezados(gvCobro, ("Forma", "Forma de pago"), ("Importe", "Importe"), ("Autorizacion", "Autorización"));

        gcEstadoCuenta.DataSource = rep.EstadoCuenta;
        if (rep.EstadoCuenta is not null)
            Encabezados(gvEstadoCuenta,
                ("Fecha", "Fecha"), ("Concepto", "Concepto"), ("Documento", "Movimiento"),
                ("Cargo", "Cargo"), ("Abono", "Abono"), ("Saldo", "Saldo"));

        tabCobro.PageVisible = rep.Cobro is not null;
        tabEstadoCuenta.PageVisible = rep.EstadoCuenta is not null;

        // Comisión del vendedor, con lo ya pagado y la leyenda cuando las hay.
        tabComision.PageVisible = rep.Comision is not null;
        // When there is no commission the label keeps its old text, but the tab is hidden on the
        // line above.
        if (rep.Comision is { } cm)
        {
            var lineas = new List<string>
            {
                "Vendedor: <b>" + Html(cm.Vendedor) + "</b>",
                "Comisión: <b>" + Html(IxriZo.Core.Reportes.PresentacionDocumento.Formatear(
                    cm.Importe, IxriZo.Core.Reportes.FormatoValor.Dinero, "Comision")) + "</b>",
            };
            if (cm.Liquidado is { } pagado)
                lineas.Add("Ya pagada: <b>" + Html(IxriZo.Core.Reportes.PresentacionDocumento.Formatear(
                    pagado, IxriZo.Core.Reportes.FormatoValor.Dinero, "Liquidado")) + "</b>");
            if (cm.Leyenda is not null)
                lineas.Add("<i>" + Html(cm.Leyenda) + "</i>");
            lblComision.Text = string.Join("<br>", lineas);
        }

        // Si el documento no trae ninguna pestaña, el área de pestañas se oculta.
        tabSecciones.Visible = tabSecciones.TabPages.Any(p => p.PageVisible);
        // When no tab is visible the whole area is hidden, and tabCobro is selected only as a
        // placeholder.
        tabSecciones.SelectedTabPage = tabSecciones.TabPages.FirstOrDefault(p => p.PageVisible) ?? tabCobro;
    }

    /// <summary>Da título y, donde aplique, el formato de fecha de siempre a una rejilla fresca.</summary>
    static void Encabezados(GridView gv, params (string Campo, string Titulo)[] titulos)
    {
        // The columns are rebuilt on every document, so captions are assigned again to the new
        // columns each time.
        gv.PopulateColumns();
        foreach (var (d, e) in titulos)
        {
            var col = gv.Columns[d];
            if (col is not null) col.Caption = e;
        }
        var fecha = gv.Columns["Fecha"];
        // Only a column named exactly "Fecha" receives the date format, in both grids.
        if (fecha is not null) { fecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime; fecha.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm"; }
        gv.BestFitColumns();
    }

    void gvPartidas_CustomDrawEmptyForeground(object? sender, DevExpress.XtraGrid.Views.Base.CustomDrawEventArgs e)
    {
        // The message is drawn only while the grid has no rows; with data the normal drawing is
        // left alone.
        if (sender is GridView gv && gv.RowCount > 0) return;
        e.Appearance.DrawString(e.Cache, _textoVacio, e.Bounds);
    }

    // ---------------- Lo que mira el documento ----------------

    /// <summary>A dónde lleva el botón de este documento.</summary>
    static DestinoApertura Destino(ReporteDocumento rep) =>
        LigasFactura.Destino(rep.Encontrado.Tipo.Abrir, rep.Encontrado.PorKardex,
            rep.Encontrado.Id, rep.IdFacturaLigada);

    void btnAbrir_Click(object? sender, System.EventArgs e)
    {
        var rep = _actual;
        if (rep is null)
        {
            XtraMessageBox.Show(this, "Primero consulte un documento.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var t = rep.Encontrado.Tipo;
        var d = Destino(rep);
        // Every screen this opens takes an int id, so the id from Destino is narrowed here.
        var id = (int)d.Id;
        try
        {
            switch (d.Pantalla)
            {
                case "Factura":
                    Reportes.GridDobleClic.AbrirFactura(this, id);
                    break;
                case "Complemento":
                    Reportes.GridDobleClic.AbrirComplemento(this, id);
                    break;
                case "OrdenCompra":
                    // The order is checked against the found type's permission again, at the
                    // moment it is opened.
                    if (!RoleGuard.RequirePermission(this, t.Permiso, "abrir la orden de compra")) break;
                    using (var frm = new IxriZo.Compras.FrmOrdenCompra(id)) { frm.ShowDialog(this); }
                    break;
                default:
                    // Types without their own screen show the reason from their type, or a generic
                    // text when there is none.
                    XtraMessageBox.Show(this, t.SinAbrirMotivo ?? "Este documento no tiene otra pantalla de consulta.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
            }
        }
        catch (System.Exception ex)
        {
            ErroresUi.Mostrar(this, $"{nameof(FrmReportePorDocumento)}.Abrir",
                "No se pudo abrir el documento.", ex, rep.Encontrado.Folio);
        }
    }

    void btnImprimir_Click(object? sender, System.EventArgs e)
    {
        var rep = _actual;
        if (rep is null)
        {
            XtraMessageBox.Show(this, "Primero consulte un documento.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // The link is disposed when the method leaves, after the preview dialog has closed.
            using var link = ArmarImpresion();
            link.CreateDocument();
            link.ShowPreviewDialog();
        }
        catch (System.Exception ex)
        {
            ErroresUi.Mostrar(this, $"{nameof(FrmReportePorDocumento)}.Imprimir",
                "No se pudo armar el documento para imprimir.", ex, rep.Encontrado.Folio);
        }
    }

    // ---------------- Diseño ----------------

    private System.ComponentModel.IContainer? components = null;
    private System.Windows.Forms.TableLayoutPanel tlpRaiz;
    private System.Windows.Forms.FlowLayoutPanel flpBarra;
    private LabelControl lblFolio;
    private TextEdit txtFolio;
    private SimpleButton btnConsultar;
    private SimpleButton btnBuscar;
    private LabelControl lblFacturaBuscar;
    private TextEdit txtFactura;
    private SimpleButton btnFactura;
    private SimpleButton btnAbrir;
    private SimpleButton btnImprimir;
    private SimpleButton btnLimpiar;
    private System.Windows.Forms.TableLayoutPanel tlpRespuesta;
    private System.Windows.Forms.TableLayoutPanel tlpBanda;
    private LabelControl lblTitulo;
    private LabelControl lblEstado;
    private LabelControl lblTotal;
    private LabelControl lblLinea;
    private LabelControl lblAvisos;
    private System.Windows.Forms.TableLayoutPanel tlpBloques;
    private LabelControl lblDocumento;
    private LabelControl lblContraparte;
    private LabelControl lblFactura;
    private GroupControl grpArticulos;
    private DevExpress.XtraGrid.GridControl gcPartidas;
    private GridView gvPartidas;
    private System.Windows.Forms.TableLayoutPanel tlpAbajo;
    private DevExpress.XtraTab.XtraTabControl tabSecciones;
    private DevExpress.XtraTab.XtraTabPage tabCobro;
    private DevExpress.XtraGrid.GridControl gcCobro;
    private GridView gvCobro;
    private DevExpress.XtraTab.XtraTabPage tabEstadoCuenta;
    private DevExpress.XtraGrid.GridControl gcEstadoCuenta;
    private GridView gvEstadoCuenta;
    private DevExpress.XtraTab.XtraTabPage tabComision;
    private LabelControl lblComision;
    private GroupControl grpTotales;
    private LabelControl lblTotales;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
        flpBarra = new System.Windows.Forms.FlowLayoutPanel();
        lblFolio = new LabelControl();
        txtFolio = new TextEdit();
        btnConsultar = new SimpleButton();
        btnBuscar = new SimpleButton();
        lblFacturaBuscar = new LabelControl();
        txtFactura = new TextEdit();
        btnFactura = new SimpleButton();
        btnAbrir = new SimpleButton();
        btnImprimir = new SimpleButton();
        btnLimpiar = new SimpleButton();
        tlpRespuesta = new System.Windows.Forms.TableLayoutPanel();
        tlpBanda = new System.Windows.Forms.TableLayoutPanel();
        lblTitulo = new LabelControl();
        lblEstado = new LabelControl();
        lblTotal = new LabelControl();
        lblLinea = new LabelControl();
        lblAvisos = new LabelControl();
        tlpBloques = new System.Windows.Forms.TableLayoutPanel();
        lblDocumento = new LabelControl();
        lblContraparte = new LabelControl();
        lblFactura = new LabelControl();
        grpArticulos = new GroupControl();
        gcPartidas = new DevExpress.XtraGrid.GridControl();
        gvPartidas = new GridView();
        tlpAbajo = new System.Windows.Forms.TableLayoutPanel();
        tabSecciones = new DevExpress.XtraTab.XtraTabControl();
        tabCobro = new DevExpress.XtraTab.XtraTabPage();
        gcCobro = new DevExpress.XtraGrid.GridControl();
        gvCobro = new GridView();
        tabEstadoCuenta = new DevExpress.XtraTab.XtraTabPage();
        gcEstadoCuenta = new DevExpress.XtraGrid.GridControl();
        gvEstadoCuenta = new GridView();
        tabComision = new DevExpress.XtraTab.XtraTabPage();
        lblComision = new LabelControl();
        grpTotales = new GroupControl();
        lblTotales = new LabelControl();
        tlpRaiz.SuspendLayout();
        flpBarra.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtFolio.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)txtFactura.Properties).BeginInit();
        tlpRespuesta.SuspendLayout();
        tlpBanda.SuspendLayout();
        tlpBloques.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)grpArticulos).BeginInit();
        grpArticulos.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)gcPartidas).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gvPartidas).BeginInit();
        tlpAbajo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)tabSecciones).BeginInit();
        tabSecciones.SuspendLayout();
        tabCobro.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)gcCobro).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gvCobro).BeginInit();
        tabEstadoCuenta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)gcEstadoCuenta).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gvEstadoCuenta).BeginInit();
        tabComision.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)grpTotales).BeginInit();
        grpTotales.SuspendLayout();
        SuspendLayout();
        //
        // tlpRaiz
        //
        tlpRaiz.ColumnCount = 1;
        tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpRaiz.Controls.Add(flpBarra, 0, 0);
        tlpRaiz.Controls.Add(tlpRespuesta, 0, 1);
        tlpRaiz.Controls.Add(grpArticulos, 0, 2);
        tlpRaiz.Controls.Add(tlpAbajo, 0, 3);
        tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpRaiz.Location = new System.Drawing.Point(0, 0);
        tlpRaiz.Name = "tlpRaiz";
        tlpRaiz.RowCount = 4;
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 220F));
        tlpRaiz.Size = new System.Drawing.Size(1084, 701);
        tlpRaiz.TabIndex = 0;
        //
        // flpBarra
        //
        flpBarra.AutoSize = true;
        flpBarra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpBarra.Controls.Add(lblFolio);
        flpBarra.Controls.Add(txtFolio);
        flpBarra.Controls.Add(btnConsultar);
        flpBarra.Controls.Add(btnBuscar);
        flpBarra.Controls.Add(lblFacturaBuscar);
        flpBarra.Controls.Add(txtFactura);
        flpBarra.Controls.Add(btnFactura);
        flpBarra.Controls.Add(btnAbrir);
        flpBarra.Controls.Add(btnImprimir);
        flpBarra.Controls.Add(btnLimpiar);
        flpBarra.Dock = System.Windows.Forms.DockStyle.Fill;
        flpBarra.Name = "flpBarra";
        flpBarra.Padding = new System.Windows.Forms.Padding(6, 6, 6, 2);
        flpBarra.TabIndex = 0;
        //
        // lblFolio
        //
        lblFolio.Margin = new System.Windows.Forms.Padding(3, 9, 3, 3);
        lblFolio.Name = "lblFolio";
        lblFolio.TabIndex = 0;
        lblFolio.Text = "Folio:";
        //
        // txtFolio
        //
        txtFolio.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
        txtFolio.Name = "txtFolio";
        txtFolio.Properties.MaxLength = 60;
        txtFolio.Properties.NullValuePrompt = "Escriba o escanee el folio";
        txtFolio.Size = new System.Drawing.Size(220, 26);
        txtFolio.TabIndex = 1;
        txtFolio.KeyDown += txtFolio_KeyDown;
        //
        // btnConsultar
        //
        btnConsultar.Name = "btnConsultar";
        btnConsultar.Size = new System.Drawing.Size(100, 32);
        btnConsultar.TabIndex = 2;
        btnConsultar.Text = "Consultar";
        btnConsultar.Click += btnConsultar_Click;
        //
        // btnBuscar
        //
        btnBuscar.Name = "btnBuscar";
        btnBuscar.Size = new System.Drawing.Size(170, 32);
        btnBuscar.TabIndex = 3;
        btnBuscar.Text = "Buscar ticket… (Ctrl+B)";
        btnBuscar.Click += btnBuscar_Click;
        //
        // lblFacturaBuscar
        //
        lblFacturaBuscar.Margin = new System.Windows.Forms.Padding(15, 9, 3, 3);
        lblFacturaBuscar.Name = "lblFacturaBuscar";
        lblFacturaBuscar.TabIndex = 4;
        lblFacturaBuscar.Text = "Factura:";
        //
        // txtFactura
        //
        txtFactura.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
        txtFactura.Name = "txtFactura";
        txtFactura.Properties.MaxLength = 60;
        txtFactura.Properties.NullValuePrompt = "Serie y folio, o UUID";
        txtFactura.Size = new System.Drawing.Size(200, 26);
        txtFactura.TabIndex = 5;
        txtFactura.KeyDown += txtFactura_KeyDown;
        //
        // btnFactura
        //
        btnFactura.Name = "btnFactura";
        btnFactura.Size = new System.Drawing.Size(120, 32);
        btnFactura.TabIndex = 6;
        btnFactura.Text = "Buscar factura";
        btnFactura.Click += btnFactura_Click;
        //
        // btnAbrir
        //
        btnAbrir.Margin = new System.Windows.Forms.Padding(15, 3, 3, 3);
        btnAbrir.Name = "btnAbrir";
        btnAbrir.Size = new System.Drawing.Size(130, 32);
        btnAbrir.TabIndex = 7;
        btnAbrir.Text = "Abrir documento";
        btnAbrir.Click += btnAbrir_Click;
        //
        // btnImprimir
        //
        btnImprimir.Name = "btnImprimir";
        btnImprimir.Size = new System.Drawing.Size(100, 32);
        btnImprimir.TabIndex = 8;
        btnImprimir.Text = "Imprimir";
        btnImprimir.Click += btnImprimir_Click;
        //
        // btnLimpiar
        //
        btnLimpiar.Name = "btnLimpiar";
        btnLimpiar.Size = new System.Drawing.Size(90, 32);
        btnLimpiar.TabIndex = 9;
        btnLimpiar.Text = "Limpiar";
        btnLimpiar.Click += btnLimpiar_Click;
        //
        // tlpRespuesta
        //
        tlpRespuesta.AutoSize = true;
        tlpRespuesta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpRespuesta.ColumnCount = 1;
        tlpRespuesta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpRespuesta.Controls.Add(tlpBanda, 0, 0);
        tlpRespuesta.Controls.Add(tlpBloques, 0, 1);
        tlpRespuesta.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpRespuesta.Margin = new System.Windows.Forms.Padding(0);
        tlpRespuesta.Name = "tlpRespuesta";
        tlpRespuesta.RowCount = 2;
        tlpRespuesta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpRespuesta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpRespuesta.TabIndex = 1;
        //
        // tlpBanda
        //
        tlpBanda.AutoSize = true;
        tlpBanda.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpBanda.ColumnCount = 3;
        tlpBanda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpBanda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpBanda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpBanda.Controls.Add(lblTitulo, 0, 0);
        tlpBanda.Controls.Add(lblEstado, 1, 0);
        tlpBanda.Controls.Add(lblTotal, 2, 0);
        tlpBanda.Controls.Add(lblLinea, 0, 1);
        tlpBanda.Controls.Add(lblAvisos, 0, 2);
        tlpBanda.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpBanda.Margin = new System.Windows.Forms.Padding(0);
        tlpBanda.Name = "tlpBanda";
        tlpBanda.Padding = new System.Windows.Forms.Padding(12, 8, 12, 8);
        tlpBanda.RowCount = 3;
        tlpBanda.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpBanda.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpBanda.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpBanda.TabIndex = 0;
        //
        // lblTitulo
        //
        lblTitulo.Appearance.FontSizeDelta = 5;
        lblTitulo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblTitulo.Appearance.Options.UseFont = true;
        lblTitulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblTitulo.Dock = System.Windows.Forms.DockStyle.Fill;
        lblTitulo.Name = "lblTitulo";
        lblTitulo.TabIndex = 0;
        lblTitulo.Text = TextoInicial;
        //
        // lblEstado
        //
        lblEstado.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblEstado.Appearance.Options.UseFont = true;
        lblEstado.Appearance.Options.UseTextOptions = true;
        lblEstado.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
        lblEstado.Margin = new System.Windows.Forms.Padding(12, 6, 12, 3);
        lblEstado.Name = "lblEstado";
        lblEstado.Padding = new System.Windows.Forms.Padding(10, 3, 10, 3);
        lblEstado.TabIndex = 1;
        //
        // lblTotal
        //
        lblTotal.Appearance.FontSizeDelta = 6;
        lblTotal.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblTotal.Appearance.Options.UseFont = true;
        lblTotal.Appearance.Options.UseTextOptions = true;
        lblTotal.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
        lblTotal.Margin = new System.Windows.Forms.Padding(3);
        lblTotal.Name = "lblTotal";
        tlpBanda.SetRowSpan(lblTotal, 2);
        lblTotal.TabIndex = 2;
        //
        // lblLinea
        //
        lblLinea.Appearance.FontSizeDelta = 1;
        lblLinea.Appearance.Options.UseFont = true;
        lblLinea.AutoSizeMode = LabelAutoSizeMode.Vertical;
        tlpBanda.SetColumnSpan(lblLinea, 2);
        lblLinea.Dock = System.Windows.Forms.DockStyle.Fill;
        lblLinea.Name = "lblLinea";
        lblLinea.TabIndex = 3;
        //
        // lblAvisos
        //
        lblAvisos.AutoSizeMode = LabelAutoSizeMode.Vertical;
        tlpBanda.SetColumnSpan(lblAvisos, 3);
        lblAvisos.Dock = System.Windows.Forms.DockStyle.Fill;
        lblAvisos.Name = "lblAvisos";
        lblAvisos.TabIndex = 4;
        lblAvisos.Visible = false;
        //
        // tlpBloques
        //
        tlpBloques.AutoSize = true;
        tlpBloques.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpBloques.ColumnCount = 3;
        tlpBloques.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33F));
        tlpBloques.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33F));
        tlpBloques.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.34F));
        tlpBloques.Controls.Add(lblDocumento, 0, 0);
        tlpBloques.Controls.Add(lblContraparte, 1, 0);
        tlpBloques.Controls.Add(lblFactura, 2, 0);
        tlpBloques.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpBloques.Margin = new System.Windows.Forms.Padding(0);
        tlpBloques.Name = "tlpBloques";
        tlpBloques.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
        tlpBloques.RowCount = 1;
        tlpBloques.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpBloques.TabIndex = 1;
        //
        // lblDocumento
        //
        lblDocumento.AllowHtmlString = true;
        lblDocumento.Appearance.Options.UseTextOptions = true;
        lblDocumento.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
        lblDocumento.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblDocumento.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblDocumento.Dock = System.Windows.Forms.DockStyle.Fill;
        lblDocumento.Name = "lblDocumento";
        lblDocumento.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
        lblDocumento.TabIndex = 0;
        //
        // lblContraparte
        //
        lblContraparte.AllowHtmlString = true;
        lblContraparte.Appearance.Options.UseTextOptions = true;
        lblContraparte.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
        lblContraparte.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblContraparte.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblContraparte.Dock = System.Windows.Forms.DockStyle.Fill;
        lblContraparte.Name = "lblContraparte";
        lblContraparte.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
        lblContraparte.TabIndex = 1;
        //
        // lblFactura
        //
        lblFactura.AllowHtmlString = true;
        lblFactura.Appearance.Options.UseTextOptions = true;
        lblFactura.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
        lblFactura.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblFactura.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblFactura.Dock = System.Windows.Forms.DockStyle.Fill;
        lblFactura.Name = "lblFactura";
        lblFactura.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
        lblFactura.TabIndex = 2;
        //
        // grpArticulos
        //
        grpArticulos.Controls.Add(gcPartidas);
        grpArticulos.Dock = System.Windows.Forms.DockStyle.Fill;
        grpArticulos.Name = "grpArticulos";
        grpArticulos.TabIndex = 2;
        grpArticulos.Text = "Artículos";
        //
        // gcPartidas
        //
        gcPartidas.Dock = System.Windows.Forms.DockStyle.Fill;
        gcPartidas.MainView = gvPartidas;
        gcPartidas.Name = "gcPartidas";
        gcPartidas.TabIndex = 0;
        gcPartidas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvPartidas });
        //
        // gvPartidas
        //
        gvPartidas.GridControl = gcPartidas;
        gvPartidas.Name = "gvPartidas";
        gvPartidas.OptionsBehavior.Editable = false;
        gvPartidas.OptionsView.ShowFooter = true;
        gvPartidas.OptionsView.ShowGroupPanel = false;
        gvPartidas.CustomDrawEmptyForeground += gvPartidas_CustomDrawEmptyForeground;
        //
        // tlpAbajo
        //
        tlpAbajo.ColumnCount = 2;
        tlpAbajo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpAbajo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 280F));
        tlpAbajo.Controls.Add(tabSecciones, 0, 0);
        tlpAbajo.Controls.Add(grpTotales, 1, 0);
        tlpAbajo.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpAbajo.Margin = new System.Windows.Forms.Padding(0);
        tlpAbajo.Name = "tlpAbajo";
        tlpAbajo.RowCount = 1;
        tlpAbajo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpAbajo.TabIndex = 3;
        //
        // tabSecciones
        //
        tabSecciones.Dock = System.Windows.Forms.DockStyle.Fill;
        tabSecciones.Name = "tabSecciones";
        tabSecciones.SelectedTabPage = tabCobro;
        tabSecciones.TabIndex = 0;
        tabSecciones.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] { tabCobro, tabEstadoCuenta, tabComision });
        //
        // tabCobro
        //
        tabCobro.Controls.Add(gcCobro);
        tabCobro.Name = "tabCobro";
        tabCobro.Text = "Cobro";
        //
        // gcCobro
        //
        gcCobro.Dock = System.Windows.Forms.DockStyle.Fill;
        gcCobro.MainView = gvCobro;
        gcCobro.Name = "gcCobro";
        gcCobro.TabIndex = 0;
        gcCobro.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvCobro });
        //
        // gvCobro
        //
        gvCobro.GridControl = gcCobro;
        gvCobro.Name = "gvCobro";
        gvCobro.OptionsBehavior.Editable = false;
        gvCobro.OptionsView.ShowGroupPanel = false;
        //
        // tabEstadoCuenta
        //
        tabEstadoCuenta.Controls.Add(gcEstadoCuenta);
        tabEstadoCuenta.Name = "tabEstadoCuenta";
        tabEstadoCuenta.Text = "Estado de cuenta";
        //
        // gcEstadoCuenta
        //
        gcEstadoCuenta.Dock = System.Windows.Forms.DockStyle.Fill;
        gcEstadoCuenta.MainView = gvEstadoCuenta;
        gcEstadoCuenta.Name = "gcEstadoCuenta";
        gcEstadoCuenta.TabIndex = 0;
        gcEstadoCuenta.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvEstadoCuenta });
        //
        // gvEstadoCuenta
        //
        gvEstadoCuenta.GridControl = gcEstadoCuenta;
        gvEstadoCuenta.Name = "gvEstadoCuenta";
        gvEstadoCuenta.OptionsBehavior.Editable = false;
        gvEstadoCuenta.OptionsView.ShowGroupPanel = false;
        //
        // tabComision
        //
        tabComision.Controls.Add(lblComision);
        tabComision.Name = "tabComision";
        tabComision.Text = "Comisión";
        //
        // lblComision
        //
        lblComision.AllowHtmlString = true;
        lblComision.Appearance.Options.UseTextOptions = true;
        lblComision.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
        lblComision.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblComision.AutoSizeMode = LabelAutoSizeMode.None;
        lblComision.Dock = System.Windows.Forms.DockStyle.Fill;
        lblComision.Name = "lblComision";
        lblComision.Padding = new System.Windows.Forms.Padding(10);
        lblComision.TabIndex = 0;
        //
        // grpTotales
        //
        grpTotales.Controls.Add(lblTotales);
        grpTotales.Dock = System.Windows.Forms.DockStyle.Fill;
        grpTotales.Name = "grpTotales";
        grpTotales.TabIndex = 1;
        grpTotales.Text = "Totales";
        //
        // lblTotales
        //
        lblTotales.AllowHtmlString = true;
        lblTotales.Appearance.FontSizeDelta = 1;
        lblTotales.Appearance.Options.UseFont = true;
        lblTotales.Appearance.Options.UseTextOptions = true;
        lblTotales.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
        lblTotales.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
        lblTotales.AutoSizeMode = LabelAutoSizeMode.None;
        lblTotales.Dock = System.Windows.Forms.DockStyle.Fill;
        lblTotales.Name = "lblTotales";
        lblTotales.Padding = new System.Windows.Forms.Padding(10, 6, 10, 6);
        lblTotales.TabIndex = 0;
        //
        // FrmReportePorDocumento
        //
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(1084, 701);
        Controls.Add(tlpRaiz);
        Name = "FrmReportePorDocumento";
        Text = "Reporte por documento";
        Load += FrmReportePorDocumento_Load;
        tlpRaiz.ResumeLayout(false);
        tlpRaiz.PerformLayout();
        flpBarra.ResumeLayout(false);
        flpBarra.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)txtFolio.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)txtFactura.Properties).EndInit();
        tlpRespuesta.ResumeLayout(false);
        tlpRespuesta.PerformLayout();
        tlpBanda.ResumeLayout(false);
        tlpBanda.PerformLayout();
        tlpBloques.ResumeLayout(false);
        tlpBloques.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)grpArticulos).EndInit();
        grpArticulos.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)gcPartidas).EndInit();
        ((System.ComponentModel.ISupportInitialize)gvPartidas).EndInit();
        tlpAbajo.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)tabSecciones).EndInit();
        tabSecciones.ResumeLayout(false);
        tabCobro.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)gcCobro).EndInit();
        ((System.ComponentModel.ISupportInitialize)gvCobro).EndInit();
        tabEstadoCuenta.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)gcEstadoCuenta).EndInit();
        ((System.ComponentModel.ISupportInitialize)gvEstadoCuenta).EndInit();
        tabComision.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)grpTotales).EndInit();
        grpTotales.ResumeLayout(false);
        ResumeLayout(false);
    }
}
