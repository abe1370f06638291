/*
 * Shows, for a chosen date range, which purchases, supplier payments and cancelled documents still
 * need an accounting entry, and posts them on request. A saved start date bounds the work:
 * Consultar builds a read-only preview from the two preparation services, clipping purchases to
 * that date. It also passes the pending VAT of purchases not yet posted into the payment preview.
 * The preview fills three grids, a warnings memo and a status line, and the register button is
 * enabled only when something is pending. BtnRegistrar_Click posts over the last previewed range,
 * reports the results by document type and then runs Consultar again.
 */
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using System.Data;
using System.Linq;
using Control = System.Windows.Forms.Control;
namespace IxriZo.Contabilidad;

/// <summary>
/// Pólizas del PAGO a proveedores y de la COMPRA, una por documento, a demanda.
/// </summary>
public class FrmPolizasComprasPagos : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Purchase preview from the last Consultar; stays null when the range ends before the start
    /// date, and Limpiar also clears it.
    /// </summary>
    private PolizaCompraService.ResultadoCompras _compras;
    /// <summary>
    /// Payment and cancellation preview from the last Consultar; Limpiar clears it.
    /// </summary>
    private PolizaPagoProveedorService.ResultadoPagos _pagos;

    private System.ComponentModel.IContainer components = null;

    private BandaContable _banda = null;

    private DevExpress.XtraTab.XtraTabControl _tabs = null;
    private DevExpress.XtraTab.XtraTabPage _tabCompras = null;
    private DevExpress.XtraGrid.GridControl _gridCompras = null;
    private DevExpress.XtraGrid.Views.Grid.GridView _vistaCompras = null;
    private DevExpress.XtraTab.XtraTabPage _tabPagos = null;
    private DevExpress.XtraGrid.GridControl _gridPagos = null;
    private DevExpress.XtraGrid.Views.Grid.GridView _vistaPagos = null;
    private DevExpress.XtraTab.XtraTabPage _tabAnulaciones = null;
    private DevExpress.XtraGrid.GridControl _gridAnulaciones = null;

    private DevExpress.XtraGrid.Views.Grid.GridView _vistaAnulaciones = null;

    private DevExpress.XtraEditors.PanelControl _pie = null;
    private DevExpress.XtraEditors.MemoEdit _memoAvisos = null;
    private DevExpress.XtraEditors.LabelControl _lblEstado = null;

    /// <summary>
    /// Maps a purchase id to the id of its current entry, for purchases in the preview that are
    /// already posted; ComprasRegistrables and PintarCompras use it to skip or label them.
    /// </summary>
    private Dictionary<int, int> _comprasYaContabilizadas = new Dictionary<int, int>();
    /// <summary>
    /// Range of the last query that passed validation; registering reuses these values rather than
    /// whatever the date pickers show at that moment.
    /// </summary>
    private DateTime _desdeConsultado;
    private DateTime _hastaConsultado;
    private System.Windows.Forms.FlowLayoutPanel _piezaInicio = null;
    private DevExpress.XtraEditors.LabelControl _lblInicio = null;
    private DevExpress.XtraEditors.DateEdit _dtInicio = null;
    private DevExpress.XtraEditors.SimpleButton _btnGuardarInicio = null;

    private System.Windows.Forms.FlowLayoutPanel _piezaDesde = null;
    private DevExpress.XtraEditors.LabelControl _lblDesde = null;
    private DevExpress.XtraEditors.DateEdit _dtDesde = null;

    private System.Windows.Forms.FlowLayoutPanel _piezaHasta = null;
    private DevExpress.XtraEditors.LabelControl _lblHasta = null;
    private DevExpress.XtraEditors.DateEdit _dtHasta = null;

    private DevExpress.XtraEditors.SimpleButton _btnConsultar = null;
    private DevExpress.XtraEditors.SimpleButton _btnRegistrar = null;
    // ===================== Método para inicializar =====================
    public FrmPolizasComprasPagos()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it needs the three grid views to exist already.
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        foreach (var v in new[] { _vistaCompras, _vistaPagos, _vistaAnulaciones })
        {
            GridViewHelper.AplicarTodasMejoras(v);
        }


    }

    private void FrmPolizasComprasPagos_Load(object sender, EventArgs e)
    {
        // When the access check closes the form, the method returns early so the date fields are
        // not filled.
        if (ContabilidadAcceso.CerrarSiFranquicia(this))
        {
            return;
        }
        var hoy = HorarioSistema.Ahora().Date;
        // The default range runs from day 1 of the current month to today.
        _dtDesde.DateTime = new DateTime(hoy.Year, hoy.Month, 1);
        _dtHasta.DateTime = hoy;
        var inicio = ComprasPagosContables.FechaInicio();
        if (inicio.HasValue)
        {
            _dtInicio.DateTime = inicio.Value;
        }
        else
        {
            // A null EditValue makes the editor show its "Sin capturar" text.
            _dtInicio.EditValue = null;
        }
        _lblEstado.Text = inicio.HasValue
            ? $"Contabiliza desde el {inicio:dd/MM/yyyy}. Elija el periodo y presione Consultar."
            : "Capture primero la FECHA DE INICIO: desde ella el sistema contabiliza compras y pagos por documento.";
    }

    /// <summary>
    /// Lo único que se escribe es la fecha de inicio.
    /// </summary>
    private void BtnGuardarInicio_Click(object sender, EventArgs e)
    {
        // Needs its own permission because changing the start date decides which documents become
        // eligible for generation.
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_FECHA_INICIO",
            "Cambiar la fecha de inicio de las pólizas de compras y pagos"))
        {
            return;
        }
        // An empty editor means the start date is being removed, which is stored as null.
        DateTime? nueva = _dtInicio.EditValue != null ? _dtInicio.DateTime.Date : null;
        var actual = ComprasPagosContables.FechaInicio();
        // Nullable comparison, so an empty editor with no saved date also counts as unchanged and
        // nothing is written.
        if (nueva == actual)
        {
            _lblEstado.Text = "La fecha de inicio no cambió.";
            return;
        }
        string msg;
        if (nueva != null)
        {
            msg =
                $"Desde el {nueva:dd/MM/yyyy} el sistema contabilizará cada COMPRA y cada PAGO a proveedor con su propia póliza.\n\n" +
                "Lo anterior a esa fecha NO se genera: se da por capturado a mano. " +
                "Si alguna compra posterior ya la capturó a mano, generarla aquí la DUPLICARÍA — " +
                "elija la fecha a partir de la cual dejó de capturarlas.\n\n" +
                (actual.HasValue && nueva < actual.Value
                    ? $"ATENCIÓN: la fecha se mueve HACIA ATRÁS (antes era el {actual:dd/MM/yyyy}). " +
                      "Las compras de en medio se volverán generables.\n\n"
                    : "") +
                "¿Guardar?";
        }
        else
        {
            msg =
                "Se va a QUITAR la fecha de inicio.\n\n" +
                "El sistema dejará de generar pólizas de compras y de pagos por documento, " +
                "y los pagos los volverá a asentar la póliza mensual de proveedores. " +
                "Lo ya registrado no se toca.";
        }
        if (XtraMessageBox.Show(this, msg, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
            != DialogResult.Yes)
        {
            return;
        }
        // Written only after the user confirms with Yes; a null value removes the start date.
        ComprasPagosContables.GuardarFechaInicio(nueva);
        _lblEstado.Text = nueva != null
            ? $"Contabiliza desde el {nueva:dd/MM/yyyy}."
            : "Fecha de inicio retirada.";
        // The preview was built under the old start date, so it is discarded and the register
        // button is disabled until a new query runs.
        Limpiar();
    }

    private void BtnConsultar_Click(object sender, EventArgs e)
    {
        Consultar();
    }

    /// <summary>
    /// Resets the preview state and disables registering; called before every query and after the
    /// start date changes, so an outdated preview can't be posted.
    /// </summary>
    private void Limpiar()
    {
        _compras = null;
        _pagos = null;
        _gridCompras.DataSource = null;
        _gridPagos.DataSource = null;
        _gridAnulaciones.DataSource = null;
        _memoAvisos.Text = "";
        _btnRegistrar.Enabled = false;
    }

    // ===================== Consultar =====================

    /// <summary>
    /// Lee compras y pagos sin tocar nada.
    /// </summary>
    private void Consultar()
    {
        // Reads data only; every early exit below leaves the form cleared by Limpiar.
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_VER_POLIZAS",
            "Consultar las pólizas de compras y pagos"))
        {
            return;
        }
        var inicio = ComprasPagosContables.FechaInicio();
        var desde = _dtDesde.DateTime.Date;
        var hasta = _dtHasta.DateTime.Date;
        Limpiar();
        if (!inicio.HasValue)
        {
            _lblEstado.Text = "Falta la FECHA DE INICIO: sin ella no se genera ninguna póliza de compras ni de pagos.";
            return;
        }

        if (hasta < desde)
        {
            _lblEstado.Text = "El rango está al revés: «Hasta» es anterior a «Desde».";
            return;
        }
        // Stored only once both checks pass; registering relies on these values.
        _desdeConsultado = desde;
        _hastaConsultado = hasta;
        try
        {
            Cursor = Cursors.WaitCursor;
            // Purchases are never read from before the start date. Example: Desde is the 1st and
            // the start date is the 15th of the same month, so purchases are read from the 15th
            // and a warning explains the gap.
            var desdeEfectivo = desde < inicio.Value ? inicio.Value : desde;
            var avisos = new List<string>();
            if (desde < inicio.Value)
            {
                avisos.Add($"Lo anterior al {inicio:dd/MM/yyyy} no se genera aquí: se capturó a mano (compras) o lo " +
                           "asienta la póliza mensual de proveedores (pagos).");
            }
            // If Hasta also falls before the start date there are no purchases to prepare, so
            // _compras stays null and the code below handles that with empty sequences.
            _compras = hasta >= desdeEfectivo
                ? PolizaCompraService.Preparar(desdeEfectivo, hasta)
                : null;
            // Checks which previewed purchases already have a current entry, keyed by purchase id.
            _comprasYaContabilizadas = _compras == null
                ? new Dictionary<int, int>()
                : PolizaPagoProveedorService.PolizasVigentes(
                    "Compras", "Compra", _compras.Compras.Select(c => c.Compra.IdCompra));

            // El IVA que cada compra pone como recuperable sigue pendiente hasta que se
            // pague; cuando la compra ya está contabilizada, es la póliza del pago la
            // que lo reclasifica.
            var pendientes = new Dictionary<int, PolizaPagoProveedorService.PendienteDeCompra>();
            // Only purchases this run would post are added; posted ones are skipped. Each one adds
            // the account and charge of its pending VAT line.
            foreach (var c in _compras?.Emitibles ?? Enumerable.Empty<PolizaCompraService.CompraConPlan>())
            {
                if (_comprasYaContabilizadas.ContainsKey(c.Compra.IdCompra))
                {
                    continue;
                }
                // Matched by the exact concept text; a missing line or a charge of zero or less
                // adds no entry.
                PartidaIngreso? iva = c.Plan.Partidas.FirstOrDefault(x => x.Concepto == "IVA pendiente de acreditar");
                if (iva?.Cargo > 0) { pendientes[c.Compra.IdCompra] = new PolizaPagoProveedorService.PendienteDeCompra(iva.Cuenta, iva.Cargo); }
            }
            // Unlike purchases, payments get the full Desde value and the start date, so the
            // payment service applies its own cutoff.
            _pagos = PolizaPagoProveedorService.Preparar(
                desde, hasta, inicio, pendientes);
            PintarCompras();
            PintarPagos();
            PintarAnulaciones();

            if (!string.IsNullOrWhiteSpace(_compras?.Aviso)) { avisos.Add("Compras: " + _compras.Aviso); }
            if (!string.IsNullOrWhiteSpace(_pagos.Aviso)) { avisos.Add("Pagos: " + _pagos.Aviso); }
            // Groups skipped purchases by reason, so three purchases with the same reason produce
            // one line, "· 3 compra(s) no se asientan: …".
            foreach (var grupo in (_compras?.Descartadas ?? Enumerable.Empty<PolizaCompraService.CompraConPlan>())
                .GroupBy(x => x.Plan.Motivo))
            {
                avisos.Add($"· {grupo.Count()} compra(s) no se asientan: {grupo.Key}");
            }
            _memoAvisos.Text = string.Join(Environment.NewLine, avisos);

            var porCrear = ComprasRegistrables().Count();
            var pagosPorCrear = (_pagos?.Pagos.Count(x => x.Registrable)) ?? 0;
            var anuladosPorCrear = _pagos?.Anulaciones.Count ?? 0;
            // Counts payments held by a block that are neither cancelled nor already posted; they
            // are reported, not added to the register count.
            var esperan = _pagos?.Pagos.Count(x => x.Bloqueo != null && !x.Cancelado && !x.IdPolizaExistente.HasValue)
                           ?? 0;
            _lblEstado.Text = $"Por registrar: {porCrear} compra(s), {pagosPorCrear} pago(s), {anuladosPorCrear} cancelación(es)." +
                              (esperan > 0 ? $" {esperan} pago(s) esperan a que su compra se contabilice." : "");
            // Enabled only when at least one purchase, payment or cancellation can be posted.
            _btnRegistrar.Enabled = porCrear + pagosPorCrear + anuladosPorCrear > 0;
        }
        catch (Exception ex)
        {
            // A failure is logged and shown, and the grids keep whatever was painted before the
            // exception.
            AppLogger.Error($"[FrmPolizasComprasPagos] {ex.Message}", ex);
            XtraMessageBox.Show(this, "No se pudieron leer las compras y los pagos.\n\n" + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Eligible purchases from the preview minus those already posted; the status line and the
    /// confirmation both use this count.
    /// </summary>
    private IEnumerable<PolizaCompraService.CompraConPlan> ComprasRegistrables()
    {
        return (_compras?.Emitibles ?? Enumerable.Empty<PolizaCompraService.CompraConPlan>())
            .Where(c => !_comprasYaContabilizadas.ContainsKey(c.Compra.IdCompra));
    }

    private void PintarCompras()
    {
        var tabla = new DataTable();
        tabla.Columns.Add("Folio", typeof(string));
        tabla.Columns.Add("Fecha", typeof(DateTime));
        tabla.Columns.Add("Proveedor", typeof(string));
        tabla.Columns.Add("Total", typeof(decimal));
        tabla.Columns.Add("IVA pendiente", typeof(decimal));
        tabla.Columns.Add("Estado", typeof(string));
        foreach (var c in _compras?.Compras ?? Array.Empty<PolizaCompraService.CompraConPlan>())
        {
            // Priority order: already posted (with its entry id), then planned to post, otherwise
            // the plan's reason for skipping it.
            var estado = _comprasYaContabilizadas.TryGetValue(c.Compra.IdCompra, out var idPoliza)
                ? $"Ya contabilizada (póliza #{idPoliza})"
                : c.Plan.Emite ? "Se asienta" : c.Plan.Motivo;
            tabla.Rows.Add(c.Compra.Folio, c.Compra.Fecha, c.Compra.Proveedor, c.Compra.TotalEncabezado,
                c.Plan.IvaPendiente, estado);
        }
        _gridCompras.DataSource = tabla;
        _vistaCompras.BestFitColumns();
        GridViewHelper.AplicarFormatoPorNaturaleza(_vistaCompras);
        _tabCompras.Text = $"Compras ({tabla.Rows.Count})";
    }

    private void PintarPagos()
    {
        var tabla = new DataTable();
        tabla.Columns.Add("Folio", typeof(string));
        tabla.Columns.Add("Fecha", typeof(DateTime));
        tabla.Columns.Add("Proveedor", typeof(string));
        tabla.Columns.Add("Forma de pago", typeof(string));
        tabla.Columns.Add("Sale de", typeof(string));
        tabla.Columns.Add("Importe", typeof(decimal));
        tabla.Columns.Add("IVA que se acredita", typeof(decimal));
        tabla.Columns.Add("Estado", typeof(string));
        foreach (var c in _pagos?.Pagos ?? Array.Empty<PolizaPagoProveedorService.PagoConPlan>())
        {
            // Any destination not named here, including an unlisted value, shows as "Sin forma de
            // pago".
            tabla.Rows.Add(c.Pago.Folio, c.Pago.Fecha, c.Pago.Proveedor, c.Pago.FormaPago,
                c.Pago.Destino switch
                {
                    DestinoPagoProveedor.Caja => "Caja",
                    DestinoPagoProveedor.Bancos => "Bancos",
                    DestinoPagoProveedor.NoEsDinero => "No salió dinero",
                    _ => "Sin forma de pago"
                },
                c.Pago.ImporteMxn, c.Plan.IvaReclasificado, c.Estado);
        }
        _gridPagos.DataSource = tabla;
        _vistaPagos.BestFitColumns();
        GridViewHelper.AplicarFormatoPorNaturaleza(_vistaPagos);
        _tabPagos.Text = $"Pagos a proveedores ({tabla.Rows.Count})";
    }

    private void PintarAnulaciones()
    {
        var tabla = new DataTable();
        tabla.Columns.Add("Documento", typeof(string));
        tabla.Columns.Add("Folio", typeof(string));
        tabla.Columns.Add("Cancelado el", typeof(DateTime));
        tabla.Columns.Add("Póliza a deshacer", typeof(int));
        foreach (var a in _pagos?.Anulaciones ?? Array.Empty<PolizaPagoProveedorService.AnulacionPendiente>())
        {
            // A DataTable cell can't hold a null date, so a missing cancellation date is stored as
            // DBNull.
            tabla.Rows.Add(a.Documento, a.Folio, a.FechaCancelacion ?? (object)DBNull.Value, a.IdPoliza);
        }
        _gridAnulaciones.DataSource = tabla;
        _vistaAnulaciones.BestFitColumns();
        GridViewHelper.AplicarFormatoPorNaturaleza(_vistaAnulaciones);
        _tabAnulaciones.Text = $"Documentos cancelados ({tabla.Rows.Count})";
    }

    // ===================== Registrar =====================
    private void BtnRegistrar_Click(object sender, EventArgs e)
    {
        // No preview exists yet, or it was cleared after the start date changed.
        if (_compras == null && _pagos == null)
        {
            return;
        }
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_CAPTURA",
            "Registrar pólizas de compras y pagos"))
        {
            return;
        }
        // These counts come from the last preview and are used only in the confirmation text. The
        // actual posting below runs again over the dates of that same preview.
        var porCompra = ComprasRegistrables().ToList();
        var porPago = _pagos?.Pagos.Count(x => x.Registrable) ?? 0;
        var porAnulacion = _pagos?.Anulaciones.Count ?? 0;
        var res = XtraMessageBox.Show(this,
            $"Se van a registrar {porCompra.Count} póliza(s) de compra, {porPago} de pago y {porAnulacion} contra-asiento(s) " +
            "de documentos cancelados.\n\n" +
            "Primero las compras y después los pagos, para que cada pago encuentre el IVA pendiente de su compra. " +
            "Volver a correrlo es seguro: lo que ya tiene su póliza no se duplica.\n\n¿Continuar?",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (res != DialogResult.Yes)
        {
            return;
        }
        var informe = new List<string>();
        try
        {
            Cursor = Cursors.WaitCursor;
            var motivosNoDisponibles = new List<string>();
            // Posting is recomputed by ComprasPagosContables over the stored range; the returned
            // rows carry type, folio, result and reason.
            var tEnvio = ComprasPagosContables.Contabilizar(
                _desdeConsultado, _hastaConsultado, true, motivosNoDisponibles);

            // Builds one report section per document type: counts created and already-existing
            // rows and lists each failure with folio and reason; types with no rows add nothing.
            void Etapa(string tipo, string etiqueta, string verbo)
            {
                var renglones = tEnvio.Where(x => x.TipoDocumento == tipo).ToList();
                var creadas = renglones.Count(x => x.Resultado == ResultadoRenglon.Contabilizado);
                var existentes = renglones.Count(x => x.Resultado == ResultadoRenglon.YaEstaba);
                var problemas = renglones.Where(x => x.Resultado == ResultadoRenglon.Fallido).ToList();
                if (creadas + existentes + problemas.Count == 0)
                {
                    return;
                }

                informe.Add($"{etiqueta}: {creadas} {verbo}, {existentes} ya estaban.");
                informe.AddRange(problemas.Select(x => "   NO: " + x.Folio + ": " + x.Motivo));
            }

            // These type strings must match the TipoDocumento values Contabilizar returns, or that
            // section is left out of the report.
            Etapa("Compra", "Compras", "registrada(s)");
            Etapa("PagoProveedor", "Pagos", "registrado(s)");
            Etapa("DocumentoCancelado", "Cancelaciones", "contra-asiento(s) registrado(s)");
        }
        catch (Exception ex)
        {
            AppLogger.Error("[FrmPolizasComprasPagos.Registrar] " + ex.Message, ex);
            // An exception ends the report early, but sections already added stay in the message.
            informe.Add("Se detuvo por un error: " + ex.Message + "\nLo que alcanzó a registrarse quedó registrado; " +
                        "volver a correrlo es seguro.");
        }
        finally
        {
            Cursor = Cursors.Default;
        }
        // When no section was added, the message says there was nothing to register.
        XtraMessageBox.Show(this,
            informe.Count == 0 ? "No había nada que registrar." : string.Join("\n", informe),
            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Refreshes grids and counts after posting; this query uses the current pickers and checks
        // the view permission again.
        Consultar();
    }

    protected override void Dispose(bool disposing)
    {
        // Only the components container is disposed here; the base form disposes its child
        // controls.
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the top band with the start date, range pickers and buttons, three tabs each holding
    /// a read-only grid, and a footer with a status label above a read-only warnings memo. The
    /// register button starts disabled, and Load, Click and grid settings are wired here.
    /// </summary>
    private void InitializeComponent()
    {
        _banda = new BandaContable();
        _piezaInicio = new System.Windows.Forms.FlowLayoutPanel();
        _lblInicio = new DevExpress.XtraEditors.LabelControl();
        _dtInicio = new DevExpress.XtraEditors.DateEdit();
        _btnGuardarInicio = new DevExpress.XtraEditors.SimpleButton();
        _piezaDesde = new System.Windows.Forms.FlowLayoutPanel();
        _lblDesde = new DevExpress.XtraEditors.LabelControl();
        _dtDesde = new DevExpress.XtraEditors.DateEdit();
        _piezaHasta = new System.Windows.Forms.FlowLayoutPanel();
        _lblHasta = new DevExpress.XtraEditors.LabelControl();
        _dtHasta = new DevExpress.XtraEditors.DateEdit();
        _btnConsultar = new DevExpress.XtraEditors.SimpleButton();
        _btnRegistrar = new DevExpress.XtraEditors.SimpleButton();
        _tabs = new DevExpress.XtraTab.XtraTabControl();
        _tabCompras = new DevExpress.XtraTab.XtraTabPage();
        _gridCompras = new DevExpress.XtraGrid.GridControl();
        _vistaCompras = new DevExpress.XtraGrid.Views.Grid.GridView();
        _tabPagos = new DevExpress.XtraTab.XtraTabPage();
        _gridPagos = new DevExpress.XtraGrid.GridControl();
        _vistaPagos = new DevExpress.XtraGrid.Views.Grid.GridView();
        _tabAnulaciones = new DevExpress.XtraTab.XtraTabPage();
        _gridAnulaciones = new DevExpress.XtraGrid.GridControl();
        _vistaAnulaciones = new DevExpress.XtraGrid.Views.Grid.GridView();
        _pie = new DevExpress.XtraEditors.PanelControl();
        _memoAvisos = new DevExpress.XtraEditors.MemoEdit();
        _lblEstado = new DevExpress.XtraEditors.LabelControl();
        _banda.SuspendLayout();
        _piezaInicio.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_dtInicio.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dtInicio.Properties.CalendarTimeProperties).BeginInit();
        _piezaDesde.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties.CalendarTimeProperties).BeginInit();
        _piezaHasta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_tabs).BeginInit();
        _tabs.SuspendLayout();
        _tabCompras.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_gridCompras).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_vistaCompras).BeginInit();
        _tabPagos.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_gridPagos).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_vistaPagos).BeginInit();
        _tabAnulaciones.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_gridAnulaciones).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_vistaAnulaciones).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_pie).BeginInit();
        _pie.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_memoAvisos.Properties).BeginInit();
        SuspendLayout();
        // _banda
        _banda.Controls.Add(_piezaInicio);
        _banda.Controls.Add(_btnGuardarInicio);
        _banda.Controls.Add(_piezaDesde);
        _banda.Controls.Add(_piezaHasta);
        _banda.Controls.Add(_btnConsultar);
        _banda.Controls.Add(_btnRegistrar);
        _banda.Location = new System.Drawing.Point(0, 0);
        _banda.Name = "_banda";
        _banda.Size = new System.Drawing.Size(1000, 41);
        _banda.TabIndex = 0;
        // _piezaInicio
        _piezaInicio.AutoSize = true;
        _piezaInicio.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _piezaInicio.Controls.Add(_lblInicio);
        _piezaInicio.Controls.Add(_dtInicio);
        _piezaInicio.Location = new System.Drawing.Point(8, 6);
        _piezaInicio.Margin = new System.Windows.Forms.Padding(0, 0, 4, 4);
        _piezaInicio.Name = "_piezaInicio";
        _piezaInicio.Size = new System.Drawing.Size(232, 25);
        _piezaInicio.TabIndex = 0;
        _piezaInicio.WrapContents = false;
        // _lblInicio
        _lblInicio.Location = new System.Drawing.Point(0, 5);
        _lblInicio.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
        _lblInicio.Name = "_lblInicio";
        _lblInicio.Size = new System.Drawing.Size(110, 15);
        _lblInicio.TabIndex = 0;
        _lblInicio.Text = "Contabilizar desde:";
        // _dtInicio
        _dtInicio.EditValue = null;
        _dtInicio.Location = new System.Drawing.Point(116, 2);
        _dtInicio.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
        _dtInicio.Name = "_dtInicio";
        _dtInicio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        _dtInicio.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        _dtInicio.Properties.NullText = "Sin capturar";
        _dtInicio.Size = new System.Drawing.Size(116, 20);
        _dtInicio.TabIndex = 1;
        // _btnGuardarInicio
        _btnGuardarInicio.Location = new System.Drawing.Point(244, 8);
        _btnGuardarInicio.Margin = new System.Windows.Forms.Padding(0, 2, 16, 4);
        _btnGuardarInicio.Name = "_btnGuardarInicio";
        _btnGuardarInicio.Size = new System.Drawing.Size(104, 23);
        _btnGuardarInicio.TabIndex = 1;
        _btnGuardarInicio.Text = "Guardar fecha";
        _btnGuardarInicio.Click += BtnGuardarInicio_Click;
        // _piezaDesde
        _piezaDesde.AutoSize = true;
        _piezaDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _piezaDesde.Controls.Add(_lblDesde);
        _piezaDesde.Controls.Add(_dtDesde);
        _piezaDesde.Location = new System.Drawing.Point(364, 6);
        _piezaDesde.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
        _piezaDesde.Name = "_piezaDesde";
        _piezaDesde.Size = new System.Drawing.Size(160, 25);
        _piezaDesde.TabIndex = 2;
        _piezaDesde.WrapContents = false;
        // _lblDesde
        _lblDesde.Location = new System.Drawing.Point(0, 5);
        _lblDesde.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
        _lblDesde.Name = "_lblDesde";
        _lblDesde.Size = new System.Drawing.Size(38, 15);
        _lblDesde.TabIndex = 0;
        _lblDesde.Text = "Desde:";
        // _dtDesde
        _dtDesde.EditValue = null;
        _dtDesde.Location = new System.Drawing.Point(44, 2);
        _dtDesde.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
        _dtDesde.Name = "_dtDesde";
        _dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        _dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        _dtDesde.Size = new System.Drawing.Size(116, 20);
        _dtDesde.TabIndex = 1;
        // _piezaHasta
        _piezaHasta.AutoSize = true;
        _piezaHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _piezaHasta.Controls.Add(_lblHasta);
        _piezaHasta.Controls.Add(_dtHasta);
        _piezaHasta.Location = new System.Drawing.Point(534, 6);
        _piezaHasta.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
        _piezaHasta.Name = "_piezaHasta";
        _piezaHasta.Size = new System.Drawing.Size(158, 25);
        _piezaHasta.TabIndex = 3;
        _piezaHasta.WrapContents = false;
        // _lblHasta
        _lblHasta.Location = new System.Drawing.Point(0, 5);
        _lblHasta.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
        _lblHasta.Name = "_lblHasta";
        _lblHasta.Size = new System.Drawing.Size(36, 15);
        _lblHasta.TabIndex = 0;
        _lblHasta.Text = "Hasta:";
        // _dtHasta
        _dtHasta.EditValue = null;
        _dtHasta.Location = new System.Drawing.Point(42, 2);
        _dtHasta.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
        _dtHasta.Name = "_dtHasta";
        _dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        _dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        _dtHasta.Size = new System.Drawing.Size(116, 20);
        _dtHasta.TabIndex = 1;
        // _btnConsultar
        _btnConsultar.Location = new System.Drawing.Point(702, 8);
        _btnConsultar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
        _btnConsultar.Name = "_btnConsultar";
        _btnConsultar.Size = new System.Drawing.Size(96, 23);
        _btnConsultar.TabIndex = 4;
        _btnConsultar.Text = "Consultar";
        _btnConsultar.Click += BtnConsultar_Click;
        // _btnRegistrar
        _btnRegistrar.Enabled = false;
        _btnRegistrar.Location = new System.Drawing.Point(806, 8);
        _btnRegistrar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
        _btnRegistrar.Name = "_btnRegistrar";
        _btnRegistrar.Size = new System.Drawing.Size(130, 23);
        _btnRegistrar.TabIndex = 5;
        _btnRegistrar.Text = "Registrar pólizas";
        _btnRegistrar.Click += BtnRegistrar_Click;
        // _tabs
        _tabs.Dock = System.Windows.Forms.DockStyle.Fill;
        _tabs.Location = new System.Drawing.Point(0, 41);
        _tabs.Name = "_tabs";
        _tabs.SelectedTabPage = _tabCompras;
        _tabs.Size = new System.Drawing.Size(1000, 437);
        _tabs.TabIndex = 1;
        _tabs.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] { _tabCompras, _tabPagos, _tabAnulaciones });
        // _tabCompras
        _tabCompras.Controls.Add(_gridCompras);
        _tabCompras.Name = "_tabCompras";
        _tabCompras.Size = new System.Drawing.Size(998, 412);
        _tabCompras.Text = "Compras";
        // _gridCompras
        _gridCompras.Dock = System.Windows.Forms.DockStyle.Fill;
        _gridCompras.Location = new System.Drawing.Point(0, 0);
        _gridCompras.MainView = _vistaCompras;
        _gridCompras.Name = "_gridCompras";
        _gridCompras.Size = new System.Drawing.Size(998, 412);
        _gridCompras.TabIndex = 0;
        _gridCompras.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vistaCompras });
        // _vistaCompras
        _vistaCompras.GridControl = _gridCompras;
        _vistaCompras.Name = "_vistaCompras";
        _vistaCompras.OptionsBehavior.Editable = false;
        // _tabPagos
        _tabPagos.Controls.Add(_gridPagos);
        _tabPagos.Name = "_tabPagos";
        _tabPagos.Size = new System.Drawing.Size(998, 412);
        _tabPagos.Text = "Pagos a proveedores";
        // _gridPagos
        _gridPagos.Dock = System.Windows.Forms.DockStyle.Fill;
        _gridPagos.Location = new System.Drawing.Point(0, 0);
        _gridPagos.MainView = _vistaPagos;
        _gridPagos.Name = "_gridPagos";
        _gridPagos.Size = new System.Drawing.Size(998, 412);
        _gridPagos.TabIndex = 0;
        _gridPagos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vistaPagos });
        // _vistaPagos
        _vistaPagos.GridControl = _gridPagos;
        _vistaPagos.Name = "_vistaPagos";
        _vistaPagos.OptionsBehavior.Editable = false;
        // _tabAnulaciones
        _tabAnulaciones.Controls.Add(_gridAnulaciones);
        _tabAnulaciones.Name = "_tabAnulaciones";
        _tabAnulaciones.Size = new System.Drawing.Size(998, 412);
        _tabAnulaciones.Text = "Documentos cancelados";
        // _gridAnulaciones
        _gridAnulaciones.Dock = System.Windows.Forms.DockStyle.Fill;
        _gridAnulaciones.Location = new System.Drawing.Point(0, 0);
        _gridAnulaciones.MainView = _vistaAnulaciones;
        _gridAnulaciones.Name = "_gridAnulaciones";
        _gridAnulaciones.Size = new System.Drawing.Size(998, 412);
        _gridAnulaciones.TabIndex = 0;
        _gridAnulaciones.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vistaAnulaciones });
        // _vistaAnulaciones
        _vistaAnulaciones.GridControl = _gridAnulaciones;
        _vistaAnulaciones.Name = "_vistaAnulaciones";
        _vistaAnulaciones.OptionsBehavior.Editable = false;
        // _pie
        _pie.Controls.Add(_memoAvisos);
        _pie.Controls.Add(_lblEstado);
        _pie.Dock = System.Windows.Forms.DockStyle.Bottom;
        _pie.Location = new System.Drawing.Point(0, 478);
        _pie.Name = "_pie";
        _pie.Size = new System.Drawing.Size(1000, 122);
        _pie.TabIndex = 2;
        // _memoAvisos
        _memoAvisos.Dock = System.Windows.Forms.DockStyle.Fill;
        _memoAvisos.Location = new System.Drawing.Point(2, 26);
        _memoAvisos.Name = "_memoAvisos";
        _memoAvisos.Properties.ReadOnly = true;
        _memoAvisos.Size = new System.Drawing.Size(996, 94);
        _memoAvisos.TabIndex = 1;
        // _lblEstado
        _lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        _lblEstado.Dock = System.Windows.Forms.DockStyle.Top;
        _lblEstado.Location = new System.Drawing.Point(2, 2);
        _lblEstado.Name = "_lblEstado";
        _lblEstado.Padding = new System.Windows.Forms.Padding(6, 4, 6, 0);
        _lblEstado.Size = new System.Drawing.Size(996, 24);
        _lblEstado.TabIndex = 0;
        _lblEstado.Text = "Capture la fecha de inicio, elija el periodo y presione Consultar.";
        // FrmPolizasComprasPagos
        ClientSize = new System.Drawing.Size(1000, 600);
        Controls.Add(_tabs);
        Controls.Add(_pie);
        Controls.Add(_banda);
        MinimumSize = new System.Drawing.Size(560, 400);
        Name = "FrmPolizasComprasPagos";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Pólizas de compras y pagos a proveedores";
        Load += FrmPolizasComprasPagos_Load;
        _banda.ResumeLayout(false);
        _banda.PerformLayout();
        _piezaInicio.ResumeLayout(false);
        _piezaInicio.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_dtInicio.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dtInicio.Properties).EndInit();
        _piezaDesde.ResumeLayout(false);
        _piezaDesde.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties).EndInit();
        _piezaHasta.ResumeLayout(false);
        _piezaHasta.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_tabs).EndInit();
        _tabs.ResumeLayout(false);
        _tabCompras.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_gridCompras).EndInit();
        ((System.ComponentModel.ISupportInitialize)_vistaCompras).EndInit();
        _tabPagos.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_gridPagos).EndInit();
        ((System.ComponentModel.ISupportInitialize)_vistaPagos).EndInit();
        _tabAnulaciones.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_gridAnulaciones).EndInit();
        ((System.ComponentModel.ISupportInitialize)_vistaAnulaciones).EndInit();
        ((System.ComponentModel.ISupportInitialize)_pie).EndInit();
        _pie.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_memoAvisos.Properties).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
