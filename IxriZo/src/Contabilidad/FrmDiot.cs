/*
 * Builds the monthly DIOT supplier-operations declaration from the paid documents of a period,
 * shows it, and writes the bulk-upload text file. When the base report runs a query, Consultar
 * reads the documents and, for a single month, the VAT proportion. It then computes the
 * declaration, keeps the result and the settings used, and returns a master table of 54-field rows
 * linked to a detail table of documents. DespuesDeConsultar formats both grids, and ResumenDe and
 * MotivoDelVacio explain the result. GenerarArchivo writes the file only from that stored result,
 * and saving a monthly or per-document proportion re-runs the query so the grid picks up the new
 * value.
 */
using System.Data;
using System.Globalization;
using System.Text;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

/// <summary>
/// DIOT — la declaración de operaciones con terceros del mes.
/// </summary>
/// <remarks>
/// El criterio está escrito en <see cref="DiotCalculo"/>: se declara lo PAGADO en el periodo, en pesos enteros, con el
/// UUID de la factura de cada documento a la vista. La proporción del IVA acreditable del mes (art. 5 de la Ley del IVA)
/// se aplica solo cuando la consulta es de un mes entero.
/// </remarks>
public sealed class FrmDiot : FrmReporteContableBase
{
    /// <summary>
    /// Detail view for each supplier's documents. It is created in ConfigurarUi and gets its
    /// columns again after every query.
    /// </summary>
    private GridView _vistaDocumentos = null!;
    /// <summary>
    /// One name is used for the detail DataTable, the DataSet relation and the grid level node. All
    /// three must match or the grid will not show the documents under each supplier.
    /// </summary>
    private const string Relacion = "Documentos";

    /// <summary>El cálculo completo de la consulta que está en la pantalla: el archivo sale de aquí.</summary>
    private Diot? _ultima;

    /// <summary>
    /// Year of the query, passed to the file generator so the file matches the grid.
    /// </summary>
    private int _ejercicioConsultado;
    /// <summary>
    /// Start of the queried period. It gives the year and month in the file name.
    /// </summary>
    private DateTime _desdeConsultado;
    /// <summary>
    /// Documents left out, combining those dropped while reading with those dropped by the
    /// calculation. Both the empty-grid reason and the summary list them.
    /// </summary>
    private List<DescarteDiot> _fuera = new();
    private List<string> _avisos = new();
    /// <summary>
    /// Count of paid documents that belong to another company. It is used only to explain an empty
    /// grid.
    /// </summary>
    private int _deOtraRazon;
    /// <summary>
    /// RFC of the queried company. When it is empty, the file name leaves the RFC out.
    /// </summary>
    private string _rfcConsultado = "";

    /// <summary>Con cuál región consta el 8 % de la grilla — el archivo se genera con ella.</summary>
    private RegionTasa8 _regionConsultada;

    /// <summary>Con cuál criterio se declaran los efectos fiscales — el archivo se genera con él.</summary>
    private bool _manifiestoConsultado = true;

    /// <summary>
    /// La proporción del mes (la que se leyó y la que de verdad se aplicó en la consulta). Nula cuando la consulta no
    /// es de un mes entero: la grilla muestra todo el IVA.
    /// </summary>
    private ProporcionMesDiot? _proporcionMes;
    /// <summary>
    /// Proportion as a fraction, for example 0.8753 for 87.53 %. It is null when the query covers
    /// more than one month or the proportion could not be read.
    /// </summary>
    private decimal? _proporcionAplicada;
    /// <summary>
    /// Explanation text added to the summary. For multi-month queries it says why no proportion was
    /// applied.
    /// </summary>
    private string _proporcionTexto = "";

    private int _documentos;
    /// <summary>
    /// Documents other than "Gasto" that have no UUID. They are counted apart from expenses because
    /// the summary sends each kind to a different screen to fix.
    /// </summary>
    private int _sinUuid;
    private int _gastosSinUuid;

    private System.ComponentModel.IContainer? components;
    private FlowLayoutPanel _piezaRegion = null!;
    private LabelControl _lblRegion = null!;
    /// <summary>
    /// Index 1 means the southern border region. Any other index, including none selected, means
    /// northern.
    /// </summary>
    private ComboBoxEdit _region = null!;
    private FlowLayoutPanel _piezaManifiesto = null!;
    private LabelControl _lblManifiesto = null!;
    /// <summary>
    /// Index 1 ("No") means false. Index 0 or no selection means true.
    /// </summary>
    private ComboBoxEdit _manifiesto = null!;
    private SimpleButton _btnArchivo = null!;
    private FlowLayoutPanel _piezaProporcion = null!;
    private LabelControl _lblProporcion = null!;
    /// <summary>
    /// Shows the proportion as a percentage from 0 to 100, which is the stored fraction times 100.
    /// </summary>
    private SpinEdit _proporcion = null!;
    private SimpleButton _btnProporcion = null!;
    private SimpleButton _btnProporcionDocumento = null!;

    /// <summary>
    /// Designer controls are created first. ConfigurarUi then attaches the detail view to the
    /// inherited grid.
    /// </summary>
    public FrmDiot()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // The view is read-only and registered both as a level node and in the view collection, so
        // the grid uses it for the relation's child rows.
        _vistaDocumentos = new GridView(Grid) { Name = "VistaDocumentosDiot" };
        _vistaDocumentos.OptionsBehavior.Editable = false;
        _vistaDocumentos.OptionsView.ShowGroupPanel = false;
        _vistaDocumentos.OptionsView.ColumnAutoWidth = false;
        _vistaDocumentos.OptionsView.ShowViewCaption = true;
        _vistaDocumentos.ViewCaption = "Documentos del proveedor, con el folio fiscal (UUID) de su factura";
        Grid.LevelTree.Nodes.Add(Relacion, _vistaDocumentos);
        Grid.ViewCollection.Add(_vistaDocumentos);

        // Como es una declaración: imprimir también el detalle de cada proveedor, desplegado.
        Vista.OptionsPrint.PrintDetails = true;
        // Printing expands every supplier so the printed declaration also lists each one's
        // documents.
        Vista.OptionsPrint.ExpandAllDetails = true;
        Vista.OptionsDetail.ShowDetailTabs = false;
    }

    /// <summary>
    /// Permission key checked before saving either kind of proportion and before generating the
    /// file.
    /// </summary>
    protected override string Permiso => "FUNC_CONT_SAT";

    private void BtnArchivo_Click(object? sender, EventArgs e) => GenerarArchivo();
    private void BtnProporcion_Click(object? sender, EventArgs e) => GuardarProporcion();
    private void BtnProporcionDocumento_Click(object? sender, EventArgs e) => AsignarProporcionDocumento();

    /// <summary>
    /// Reads the period, computes the declaration and saves every value that the summary, the file
    /// and the proportion buttons rely on later. It returns only the master table; the detail table
    /// is reached through its DataSet.
    /// </summary>
    protected override DataTable Consultar(int ejercicio, DateTime desde, DateTime hasta)
    {
        // The read returns the documents, refunds, discarded documents, notices and the count of
        // documents from another company.
        var lectura = ContabilidadDiotService.Leer(desde, hasta, RazonSocialElegida);
        _deOtraRazon = lectura.DeOtraRazonSocial;
        _rfcConsultado = SelectorRazonSocial.Rfc(RazonSocial);
        // Region captured at query time. GenerarArchivo compares it with the combo so the file
        // always matches the grid.
        _regionConsultada = _region.SelectedIndex == 1 ? RegionTasa8.Sur : RegionTasa8.Norte;

        var avisos = new List<string>();
        // Reset first so a proportion from an earlier single-month query is not reused on a
        // multi-month one.
        _proporcionMes = null;
        _proporcionAplicada = null;
        _proporcionTexto = "";
        // Only year and month are compared. 1 to 31 March qualifies, and so does 1 to 15 March,
        // but 15 March to 14 April does not.
        if (desde.Year == hasta.Year && desde.Month == hasta.Month)
        {
            try
            {
                _proporcionMes = DiotProporcionService.Leer(ejercicio, desde, RazonSocialElegida);
                // Aplicada returns the fraction actually used. A non-empty motivo explains why it
                // differs from what was read and becomes a notice.
                _proporcionAplicada = _proporcionMes.Aplicada(out var motivo);
                if (motivo.Length > 0) avisos.Add(motivo);
                if (_proporcionMes.Lectura.Length > 0) avisos.Add("Ventas del libro para la proporción: " + _proporcionMes.Lectura);
                _proporcionTexto = _proporcionMes.Explicacion;
            }
            catch (Exception ex)
            {
                // No abortar la DIOT ni perder el detalle por un problema de la proporción (art. 5): sale con el IVA completo y el error queda registrado.
                string folio = ErroresUi.Registrar("FrmDiot.Proporcion", ex);
                // The logger's folio is shown in the notice so the logged error can be found.
                avisos.Add("No se pudo leer la proporción del IVA del mes (folio " + folio + "): la DIOT sale sin proporción, con todo el IVA como exclusivo de actividades gravadas.");
            }
        }
        else
        {
            // La proporción es DEL mes (art. 5 de la Ley del IVA): una consulta de varios meses no pertenece a ninguno.
            _proporcionTexto = "La DIOT se declara por mes: con un rango de varios meses no se aplica la proporción del IVA.";
        }
        // Null shows 100. A stored 0.8753 shows 87.53.
        _proporcion.EditValue = (_proporcionAplicada ?? 1m) * 100m;
        // Both proportion buttons work only when a single month's proportion was read. They stay
        // disabled after a multi-month query or a failed read.
        _btnProporcion.Enabled = _proporcionMes is not null;
        _btnProporcionDocumento.Enabled = _proporcionMes is not null;

        // A null proportion makes the calculation declare all VAT in full.
        var det = DiotCalculo.Construir(lectura.Documentos, lectura.Devoluciones, _proporcionAplicada);
        _ultima = det;
        _ejercicioConsultado = ejercicio;
        _desdeConsultado = desde;
        _fuera = lectura.Descartes.Concat(det.Descartes).ToList();
        // Notices are kept in this order: reading, period calculation, then proportion.
        _avisos = lectura.Avisos.Concat(det.AvisosDelPeriodo).Concat(avisos).ToList();
        // The file can be generated only when the calculation says it can be issued.
        // GenerarArchivo checks this again.
        _btnArchivo.Enabled = det.Emite;

        // Captured with the region so the file is generated with the same criterion shown in the
        // grid.
        var manifiesto = _manifiesto.SelectedIndex != 1;
        _manifiestoConsultado = manifiesto;

        // La rejilla muestra los 54 campos en pesos COMPLETOS (sin decimales), como exige la carga masiva del SAT.
        var dt = new DataTable("Diot");
        dt.Columns.Add("Clave", typeof(string));
        dt.Columns.Add("Proveedor", typeof(string));
        // Columns are named C01 to C54. Amount fields are decimal so they can be summed, and the
        // rest are text.
        for (int c = 1; c <= 54; c++)
            dt.Columns.Add(Campo(c), DiotCalculo.EsImporte(c) ? typeof(decimal) : typeof(string));

        foreach (var r in det.Renglones)
        {
            // Renglon54 returns 54 invariant-culture strings, so field c is at index c − 1.
            var v = DiotCalculo.Renglon54(r, _regionConsultada, manifiesto);
            var fila = dt.NewRow();
            fila["Clave"] = r.Clave;
            fila["Proveedor"] = r.Proveedor;
            for (int c = 1; c <= 54; c++)
            {
                var texto = v[c - 1];
                // An empty amount becomes DBNull, so it shows blank rather than 0. Otherwise
                // "1234" parses to 1234. Text that is not invariant would throw here.
                fila[Campo(c)] = DiotCalculo.EsImporte(c)
                    ? (texto.Length == 0
                        ? (object)DBNull.Value
                        : decimal.Parse(texto, CultureInfo.InvariantCulture))
                    : texto;
            }
            dt.Rows.Add(fila);
        }

        // Detail table. Its name must equal Relacion because DespuesDeConsultar looks it up by
        // that name.
        var pedidos = new DataTable(Relacion);
        pedidos.Columns.Add("Clave", typeof(string));
        pedidos.Columns.Add("Documento", typeof(string));
        pedidos.Columns.Add("Folio", typeof(string));
        pedidos.Columns.Add("Fecha", typeof(DateTime));
        pedidos.Columns.Add("UUID", typeof(string));
        pedidos.Columns.Add("UUIDNotaCredito", typeof(string));
        pedidos.Columns.Add("TotalDocumento", typeof(decimal));
        pedidos.Columns.Add("PagadoEnPeriodo", typeof(decimal));
        pedidos.Columns.Add("Valor16", typeof(decimal));
        pedidos.Columns.Add("Devoluciones16", typeof(decimal));
        pedidos.Columns.Add("IvaAcreditable16", typeof(decimal));
        pedidos.Columns.Add("Valor8", typeof(decimal));
        pedidos.Columns.Add("Devoluciones8", typeof(decimal));
        pedidos.Columns.Add("IvaAcreditable8", typeof(decimal));
        pedidos.Columns.Add("IvaNoAcreditable16", typeof(decimal));
        pedidos.Columns.Add("IvaNoAcreditable8", typeof(decimal));
        pedidos.Columns.Add("ValorImportacion", typeof(decimal));
        pedidos.Columns.Add("DevolucionImportacion", typeof(decimal));
        pedidos.Columns.Add("IvaImportacion", typeof(decimal));
        pedidos.Columns.Add("ValorServiciosExtranjero", typeof(decimal));
        pedidos.Columns.Add("IvaServiciosExtranjero", typeof(decimal));
        pedidos.Columns.Add("IvaNoAcreditableServicios", typeof(decimal));
        pedidos.Columns.Add("ImportacionExenta", typeof(decimal));
        pedidos.Columns.Add("NoObjeto", typeof(decimal));
        pedidos.Columns.Add("IvaNoAcreditableExentas", typeof(decimal));
        pedidos.Columns.Add("IvaNoAcreditableNoObjeto", typeof(decimal));
        pedidos.Columns.Add("Tasa0", typeof(decimal));
        pedidos.Columns.Add("Exento", typeof(decimal));
        pedidos.Columns.Add("IvaRetenido", typeof(decimal));
        pedidos.Columns.Add("ProporcionPropia", typeof(decimal));
        pedidos.Columns.Add("IdDocumento", typeof(int));
        // Los importes del detalle de cada documento se redondean a centavos.
        decimal C(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
        // Values are added by position, so their order must match the columns above. Null dates
        // and UUIDs become DBNull, and the document's own proportion is stored as a percentage
        // (0.5 becomes 50).
        foreach (var d in det.DocumentosDelPeriodo)
            pedidos.Rows.Add(d.Clave, d.Documento, d.Folio,
                (object?)d.Fecha ?? DBNull.Value, (object?)d.Uuid ?? DBNull.Value, (object?)d.UuidNota ?? DBNull.Value,
                C(d.Total), C(d.Pagado),
                C(d.Valor16), C(d.Devolucion16), C(d.Iva16), C(d.Valor8), C(d.Devolucion8), C(d.Iva8),
                C(d.NoAcreditable16), C(d.NoAcreditable8), C(d.Importacion), C(d.DevolucionImportacion), C(d.IvaImportacion),
                C(d.Intangible), C(d.IvaIntangible), C(d.NoAcreditableIntangible),
                C(d.ImportacionExenta), C(d.NoObjeto), C(d.NoAcreditableExentas), C(d.NoAcreditableNoObjeto), C(d.Tasa0), C(d.Exento), C(d.IvaRetenido), (object?)(d.ProporcionPropia is { } ppd ? ppd * 100m : null) ?? DBNull.Value, d.IdDocumento);
        // Whitespace counts as missing. Documents of kind "Gasto" are counted separately in the
        // next line.
        _sinUuid = det.DocumentosDelPeriodo.Count(x => string.IsNullOrWhiteSpace(x.Uuid) && x.Documento != "Gasto");
        _gastosSinUuid = det.DocumentosDelPeriodo.Count(x => string.IsNullOrWhiteSpace(x.Uuid) && x.Documento == "Gasto");
        _documentos = det.DocumentosDelPeriodo.Count;

        var ds = new DataSet("DIOT");
        ds.Tables.Add(dt);
        ds.Tables.Add(pedidos);
        // False means no constraints are created, so a detail row whose Clave has no master row
        // does not throw.
        ds.Relations.Add(Relacion, dt.Columns["Clave"]!, pedidos.Columns["Clave"]!, false);
        return dt;
    }

    /// <summary>
    /// Zero-padded field name: 7 gives "C07" and 54 gives "C54". The grid columns are created and
    /// looked up through this.
    /// </summary>
    internal static string Campo(int c) => "C" + c.ToString("00", CultureInfo.InvariantCulture);

    // -----------------------------
    // La proporción del IVA del mes (art. 5 de la Ley del IVA)
    // -----------------------------
    private void GuardarProporcion()
    {
        if (_proporcionMes is null)
        {
            XtraMessageBox.Show(this, "La proporción es del mes: consulte un solo mes y vuelva a intentarlo.", TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, Permiso, "Guardar la proporción del IVA de la DIOT")) return;

        // The editor holds a percentage. A null value is taken as 100.
        var porcentaje = Convert.ToDecimal(_proporcion.EditValue ?? 100m);
        if (!ProporcionIvaDiot.PorcentajeValido(porcentaje, out var motivo))
        {
            XtraMessageBox.Show(this, motivo, TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var motivoCapturado = XtraInputBox.Show(this,
            $"Proporción del IVA acreditable de {_proporcionMes.Mes:00}/{_proporcionMes.Ejercicio}: {porcentaje:0.00} %.\n{_proporcionMes.Explicacion}\n\n¿Por qué se guarda esta proporción? (queda en la bitácora)",
            TituloReporte, "");
        // Cancelling or leaving the reason blank stops without saving.
        if (string.IsNullOrWhiteSpace(motivoCapturado)) return;

        string folio;
        try
        {
            // Stored as a fraction: 87.53 becomes 0.8753. With no current user, the user id 1 is
            // sent.
            folio = DiotProporcionService.Guardar(_proporcionMes, porcentaje / 100m, motivoCapturado, Program.UsuarioActual?.IdUsuario ?? 1);
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException carries a rejection message meant for the user, shown
            // as a warning. Any other exception is logged and reported by folio.
            XtraMessageBox.Show(this, ex.Message, TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        catch (Exception ex)
        {
            string id = ErroresUi.Registrar("FrmDiot.GuardarProporcion", ex);
            XtraMessageBox.Show(this, "No se pudo guardar la proporción (folio " + id + "). No se guardó nada.", TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        XtraMessageBox.Show(this, $"Se guardó la proporción de {porcentaje:0.00} %.\n\n{folio}", TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // The new query reads the saved proportion again, so the grid and the file use it.
        EjecutarConsulta();
    }

    /// <summary>
    /// Proporción del IVA acreditable de UN documento del mes, en porcentaje, y el motivo (queda en la bitácora). La
    /// deja en blanco para que vuelva a usar la del mes.
    /// </summary>
    private void AsignarProporcionDocumento()
    {
        if (_proporcionMes is null)
        {
            XtraMessageBox.Show(this, "La proporción es del mes: consulte un solo mes y vuelva a intentarlo.", TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The focused row must be in the detail level, be a data row (handle ≥ 0) and have an int
        // IdDocumento. Otherwise the user is told where to pick one.
        var vista = Grid.FocusedView as GridView;
        if (vista is null || vista.LevelName != Relacion || vista.FocusedRowHandle < 0
            || vista.GetFocusedRowCellValue("IdDocumento") is not int idDocumento)
        {
            XtraMessageBox.Show(this, "Despliegue el detalle de un proveedor y elija la compra o el gasto en la lista de sus documentos.", TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        string documento = vista.GetFocusedRowCellValue("Documento")?.ToString() ?? "";
        string folio = vista.GetFocusedRowCellValue("Folio")?.ToString() ?? "";
        // The grid keeps the document's proportion as a percentage. DBNull gives null, meaning it
        // uses the month's.
        decimal? actual = vista.GetFocusedRowCellValue("ProporcionPropia") is decimal ppv ? ppv : null;

        // Solo ciertos documentos pueden llevar una proporción propia.
        var motivoBd = ProporcionIvaDiot.RevisarDocumento(documento, false, null, 0.5m, "-");
        // A non-empty reason means this kind of document cannot carry its own proportion.
        if (motivoBd.Length > 0)
        {
            XtraMessageBox.Show(this, motivoBd, TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, Permiso, "Cambiar la proporción del IVA de un documento")) return;

        var enCastellano = CultureInfo.GetCultureInfo("es-MX");
        string entrada = XtraInputBox.Show(this,
            $"{documento} {folio}: proporción del IVA acreditable de ESTE documento, en porcentaje (0 a 100).\n" +
            $"Hoy: {(actual is { } pp ? pp.ToString("0.00", enCastellano) + " %" : "la del mes")}. " +
            "Déjelo vacío para usar la del mes.\n\n" +
            "Sirve, por ejemplo, para la inversión que se acredita con la proporción del año anterior (art. 5-B de la Ley del IVA) o para lo que se usa solo en actividades gravadas (100).",
            TituloReporte,
            actual is { } pa ? pa.ToString("0.00", enCastellano) : "");
        // Null means the box was cancelled. An empty answer is valid and clears the document's own
        // proportion.
        if (entrada is null) return;

        decimal? propiaPropuesta = null;
        if (entrada.Trim().Length > 0)
        {
            // Se acepta con coma o con punto (el cuadro se abre con el formato de esta cultura).
            if (!decimal.TryParse(entrada.Trim().TrimEnd('%').Trim().Replace(',', '.'), NumberStyles.Number, enCastellano, out decimal en)
                && !decimal.TryParse(entrada.Trim().TrimEnd('%').Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out en))
            {
                XtraMessageBox.Show(this, "Escriba el porcentaje con número (por ejemplo, 87.53), o déjelo vacío.", TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!ProporcionIvaDiot.PorcentajeValido(en, out var motivoPorcentaje))
            {
                XtraMessageBox.Show(this, motivoPorcentaje, TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Sent as a fraction, 87.53 becomes 0.8753. Null returns the document to the month's
            // proportion.
            propiaPropuesta = en / 100m;
        }

        string? motivoCapturado = XtraInputBox.Show(this,
            $"{documento} {folio}: ¿por qué cambia la proporción de este documento? (queda en la bitácora)", TituloReporte, "");
        if (string.IsNullOrWhiteSpace(motivoCapturado)) return;

        string resumen;
        try
        {
            // Same error handling as GuardarProporcion: business rejections are shown as warnings,
            // and other errors are logged with a folio.
            resumen = DiotProporcionService.AsignarProporcionDocumento(_proporcionMes, documento, idDocumento, propiaPropuesta, motivoCapturado, Program.UsuarioActual?.IdUsuario ?? 1);
        }
        catch (InvalidOperationException ex)
        {
            XtraMessageBox.Show(this, ex.Message, TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        catch (Exception ex)
        {
            string id = ErroresUi.Registrar("FrmDiot.ProporcionDocumento", ex);
            XtraMessageBox.Show(this, "No se pudo guardar la proporción del documento (folio " + id + "). No se guardó nada.", TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        XtraMessageBox.Show(this, $"{documento} {folio}: se guardó la proporción {(propiaPropuesta is { } pro ? (pro * 100m).ToString("0.00", enCastellano) + " %" : "del mes")}.\n\n{resumen}", TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Information);
        EjecutarConsulta();
    }

    /// <summary>
    /// Formats the master grid and rebuilds the detail grid after each query.
    /// </summary>
    protected override void DespuesDeConsultar(DataTable dt)
    {
        var clave = Vista.Columns["Clave"];
        if (clave is not null) clave.Visible = false;

        // Los 54 campos llevan el nombre del campo del formato del SAT (DiotCalculo.NombresCampos54).
        for (int c = 1; c <= 54; c++)
        {
            // Missing columns are skipped. Amount columns show whole numbers and get a sum footer,
            // which is cleared first so repeated queries do not stack duplicate sums.
            var gc = Vista.Columns[Campo(c)];
            if (gc is null) continue;
            gc.Caption = $"{c} · {DiotCalculo.NombresCampos54[c - 1]}";
            if (DiotCalculo.EsImporte(c))
            {
                gc.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                gc.DisplayFormat.FormatString = "N0";
                gc.Summary.Clear();
                gc.Summary.Add(DevExpress.Data.SummaryItemType.Sum, Campo(c), "{0:N0}");
            }
        }
        Vista.OptionsView.ShowFooter = true;

        // El detalle de los proveedores: sus documentos del mes, con su UUID (la DIOT no los manda, pero el contador sí los necesita).
        var detalle = dt.DataSet?.Tables[Relacion];
        // The detail table is reached through the returned table's DataSet, so nothing is done
        // when there is no DataSet.
        if (detalle is null) return;
        // Las columnas del detalle se vuelven a generar desde su tabla en cada consulta.
        _vistaDocumentos.Columns.Clear();
        _vistaDocumentos.PopulateColumns(detalle);
        var c0 = _vistaDocumentos.Columns["Clave"];
        if (c0 is not null) c0.Visible = false;
        // IdDocumento is hidden but stays in the row. AsignarProporcionDocumento reads it from the
        // focused row.
        if (_vistaDocumentos.Columns["IdDocumento"] is { } idColumna) idColumna.Visible = false;
        // Sets caption and width. A column that does not exist is ignored.
        void Rotulo(string campo, string texto, int ancho)
        {
            var c = _vistaDocumentos.Columns[campo];
            if (c is null) return;
            c.Caption = texto;
            c.Width = ancho;
        }
        Rotulo("Documento", "Documento", 110);
        Rotulo("Folio", "Folio", 110);
        Rotulo("Fecha", "Fecha", 90);
        Rotulo("UUID", "Folio fiscal (UUID) de la factura", 270);
        Rotulo("UUIDNotaCredito", "UUID de la nota de crédito", 270);
        Rotulo("TotalDocumento", "Total del documento", 110);
        Rotulo("PagadoEnPeriodo", "Pagado en el periodo", 110);
        Rotulo("DevolucionImportacion", "Devolución de importación", 110);
        Rotulo("ValorServiciosExtranjero", "Servicios del extranjero", 110);
        Rotulo("IvaServiciosExtranjero", "IVA de servicios del extranjero", 110);
        Rotulo("IvaNoAcreditableServicios", "IVA no acreditable de servicios", 110);
        Rotulo("ImportacionExenta", "Importación exenta", 110);
        Rotulo("NoObjeto", "No objeto del IVA", 110);
        Rotulo("IvaNoAcreditableExentas", "IVA no acreditable: uso exclusivo en exentas", 130);
        Rotulo("IvaNoAcreditableNoObjeto", "IVA no acreditable: uso exclusivo en no objeto", 130);
        Rotulo("ProporcionPropia", "Proporción propia (%)", 110);
        // The general formatting runs first so the two specific formats set after it take effect.
        IxriZo.Reportes.GridViewHelper.AplicarFormatoPorNaturaleza(_vistaDocumentos);
        // La proporción propia es un porcentaje con dos decimales.
        if (_vistaDocumentos.Columns["ProporcionPropia"] is { } pp)
        { pp.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric; pp.DisplayFormat.FormatString = "0.00"; }
        // La fecha va sin hora.
        if (_vistaDocumentos.Columns["Fecha"] is { } f)
        { f.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime; f.DisplayFormat.FormatString = "dd/MM/yyyy"; }
    }

    /// <summary>
    /// Explains an empty grid in order of priority: first discarded documents (only the first 12
    /// listed), then documents of another company, then the service's own reason.
    /// </summary>
    protected override string MotivoDelVacio(DateTime desde, DateTime hasta)
    {
        if (_fuera.Count > 0)
            return $"Ninguno de los {_fuera.Count} documento(s) del periodo llegó a la declaración. " +
                   "Motivos:\n    " + string.Join("\n    ", _fuera.Select(x => (x.Folio.Length > 0 ? x.Folio + ": " : "") + x.Motivo).Take(12));
        if (_deOtraRazon > 0)
            return $"Los {_deOtraRazon} documento(s) pagados del periodo son de otra razón social: van en la DIOT de su " +
                   "RFC. Elija esa razón social arriba y vuelva a consultar.";
        return ContabilidadDiotService.PorQueVacio(desde, hasta);
    }

    /// <summary>
    /// Before any query this returns the base summary. After one, it describes the declared total,
    /// the proportion, the documents missing a UUID, the notices and the discarded documents.
    /// </summary>
    protected override string ResumenDe(DataTable dt)
    {
        if (_ultima is null) return base.ResumenDe(dt);
        var s = new StringBuilder();
        s.Append($"{dt.Rows.Count} renglón(es) de 54 campos · valor declarado {_ultima.TotalDeclarado:N0} en pesos enteros. ");
        s.Append("Se declara lo PAGADO en el periodo, no lo facturado.");
        if (_proporcionTexto.Length > 0)
            s.Append("\n").Append(_proporcionTexto).Append(_proporcionAplicada is { } p && p < 1 ? $" Se aplicó {p * 100m:0.00} % a todo el IVA del mes (campos 19, 21, 23, 25 y 27; lo demás, a 28, 32, 36, 40 y 44)." : "");
        if (_documentos > 0)
            s.Append($"\nDespliegue cada proveedor (+) para ver sus {_documentos} documento(s) con el folio fiscal (UUID) de su factura")
             .Append(_sinUuid > 0 ? $"; {_sinUuid} documento(s) de compra sin UUID: se asigna en Consulta de compras → «Folio fiscal y XML…»" : "")
             .Append(_gastosSinUuid > 0 ? $"; {_gastosSinUuid} gasto(s) sin UUID: se asigna en el reporte de gastos → «Folio fiscal y XML…»" : "")
             .Append('.');
        if (_avisos.Count > 0)
            s.Append("\nAVISOS:\n    ").Append(string.Join("\n    ", _avisos));
        if (_fuera.Count > 0)
            s.Append($"\nQUEDARON FUERA ({_fuera.Count}):\n    ")
             .Append(string.Join("\n    ", _fuera.Select(x => (x.Folio.Length > 0 ? x.Folio + ": " : "") + x.Motivo)));
        return s.ToString();
    }

    /// <summary>
    /// Writes the upload file. The checks run in order: permission, accounting access, an issuable
    /// stored result, then unchanged region and tax-effect settings since the query.
    /// </summary>
    private void GenerarArchivo()
    {
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, Permiso, "Generar el archivo de la DIOT")) return;
        if (!ContabilidadAcceso.Permite(this, TituloReporte)) return;
        if (_ultima is null || !_ultima.Emite)
        {
            XtraMessageBox.Show(this, "Primero consulte el periodo: el archivo sale de lo que se ve en la rejilla.", TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // El archivo se genera con la región y los efectos CON los que se consultó: si se cambiaron después, lo
        // que está en la pantalla ya no dice lo mismo.
        var enPantalla = _region.SelectedIndex == 1 ? RegionTasa8.Sur : RegionTasa8.Norte;
        var manifiestoPantalla = _manifiesto.SelectedIndex != 1;
        // If either combo changed after the query, the user must query again before the file can
        // be written.
        if (enPantalla != _regionConsultada || manifiestoPantalla != _manifiestoConsultado)
        {
            XtraMessageBox.Show(this,
                "Cambió la región de la tasa del 8 % o los efectos fiscales después de consultar: " +
                "presione Consultar para que la rejilla y el archivo digan lo mismo.",
                TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The file is built from the stored result and the captured settings. Empty content means
        // failure, with the reason in motivo.
        string contenido = DiotCalculo.GenerarTxt2025(_ultima, _ejercicioConsultado, _regionConsultada, _manifiestoConsultado, out string motivo);
        if (contenido.Length == 0)
        {
            XtraMessageBox.Show(this, "No se generó el archivo.\n\n" + motivo, TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var dlg = new SaveFileDialog
        {
            Title = "Guardar el archivo de carga masiva de la DIOT",
            Filter = "Archivo de texto (*.txt)|*.txt",
            FileName = _rfcConsultado.Length > 0
                ? $"DIOT_{_rfcConsultado}_{_desdeConsultado:yyyyMM}.txt"
                : $"DIOT_{_desdeConsultado:yyyyMM}.txt"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // Written as UTF-8 without a byte-order mark.
            System.IO.File.WriteAllText(dlg.FileName, contenido, new UTF8Encoding(false));
            XtraMessageBox.Show(this,
                $"Archivo guardado:\n    {dlg.FileName}\n\n{_ultima.Renglones.Count} renglón(es) de 54 campos. Súbalo en el aplicativo de la DIOT " +
                "(carga masiva) y revise ahí lo que quedó fuera. " +
                (_ultima.Proporcion is { } pr ? $"El IVA acreditable lleva la proporción de {pr * 100m:0.00} %, aplicada a todo el IVA del mes." : "El IVA acreditable va completo como «exclusivamente de actividades gravadas»."),
                TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            AppLogger.Error("[FrmDiot.GenerarArchivo] " + ex.Message, ex);
            XtraMessageBox.Show(this, "No se pudo guardar el archivo.\n\n" + ex.Message, TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Disposes the designer container when one exists, then the base form.
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout: adds the region, tax-effect and proportion panels and two buttons to the
    /// inherited Banda. The file and proportion buttons start disabled until a query enables them,
    /// and the combos start on northern region and "Sí".
    /// </summary>
    private void InitializeComponent()
    {
        _piezaRegion = new FlowLayoutPanel();
        _lblRegion = new LabelControl();
        _region = new ComboBoxEdit();
        _piezaManifiesto = new FlowLayoutPanel();
        _lblManifiesto = new LabelControl();
        _manifiesto = new ComboBoxEdit();
        _btnArchivo = new SimpleButton();
        _piezaProporcion = new FlowLayoutPanel();
        _lblProporcion = new LabelControl();
        _proporcion = new SpinEdit();
        _btnProporcion = new SimpleButton();
        _btnProporcionDocumento = new SimpleButton();
        Banda.SuspendLayout();
        _piezaRegion.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_region.Properties).BeginInit();
        _piezaManifiesto.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_manifiesto.Properties).BeginInit();
        _piezaProporcion.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_proporcion.Properties).BeginInit();
        SuspendLayout();
        //
        // Banda
        //
        Banda.Controls.Add(_piezaRegion);
        Banda.Controls.Add(_piezaManifiesto);
        Banda.Controls.Add(_piezaProporcion);
        Banda.Controls.Add(_btnProporcionDocumento);
        Banda.Controls.Add(_btnArchivo);
        //
        // _piezaRegion
        //
        _piezaRegion.AutoSize = true;
        _piezaRegion.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _piezaRegion.Controls.Add(_lblRegion);
        _piezaRegion.Controls.Add(_region);
        _piezaRegion.Location = new Point(640, 6);
        _piezaRegion.Margin = new Padding(0, 0, 10, 4);
        _piezaRegion.Name = "_piezaRegion";
        _piezaRegion.Size = new Size(230, 25);
        _piezaRegion.TabIndex = 5;
        _piezaRegion.WrapContents = false;
        //
        // _lblRegion
        //
        _lblRegion.Location = new Point(0, 5);
        _lblRegion.Margin = new Padding(0, 5, 6, 0);
        _lblRegion.Name = "_lblRegion";
        _lblRegion.Size = new Size(54, 15);
        _lblRegion.TabIndex = 0;
        _lblRegion.Text = "Tasa 8 %:";
        //
        // _region
        //
        _region.EditValue = "Región fronteriza norte";
        _region.Location = new Point(60, 2);
        _region.Margin = new Padding(0, 2, 0, 0);
        _region.Name = "_region";
        _region.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _region.Properties.Items.AddRange(new object[] { "Región fronteriza norte", "Región fronteriza sur" });
        _region.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        _region.Size = new Size(170, 20);
        _region.TabIndex = 1;
        //
        // _piezaManifiesto
        //
        _piezaManifiesto.AutoSize = true;
        _piezaManifiesto.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _piezaManifiesto.Controls.Add(_lblManifiesto);
        _piezaManifiesto.Controls.Add(_manifiesto);
        _piezaManifiesto.Location = new Point(8, 35);
        _piezaManifiesto.Margin = new Padding(0, 0, 10, 4);
        _piezaManifiesto.Name = "_piezaManifiesto";
        _piezaManifiesto.Size = new Size(156, 25);
        _piezaManifiesto.TabIndex = 6;
        _piezaManifiesto.WrapContents = false;
        //
        // _lblManifiesto
        //
        _lblManifiesto.Location = new Point(0, 5);
        _lblManifiesto.Margin = new Padding(0, 5, 6, 0);
        _lblManifiesto.Name = "_lblManifiesto";
        _lblManifiesto.Size = new Size(90, 15);
        _lblManifiesto.TabIndex = 0;
        _lblManifiesto.Text = "Efectos fiscales:";
        //
        // _manifiesto
        //
        _manifiesto.EditValue = "Sí";
        _manifiesto.Location = new Point(96, 2);
        _manifiesto.Margin = new Padding(0, 2, 0, 0);
        _manifiesto.Name = "_manifiesto";
        _manifiesto.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _manifiesto.Properties.Items.AddRange(new object[] { "Sí", "No" });
        _manifiesto.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        _manifiesto.Size = new Size(60, 20);
        _manifiesto.TabIndex = 1;
        //
        // _piezaProporcion
        //
        _piezaProporcion.AutoSize = true;
        _piezaProporcion.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _piezaProporcion.Controls.Add(_lblProporcion);
        _piezaProporcion.Controls.Add(_proporcion);
        _piezaProporcion.Controls.Add(_btnProporcion);
        _piezaProporcion.Location = new Point(174, 35);
        _piezaProporcion.Margin = new Padding(0, 0, 10, 4);
        _piezaProporcion.Name = "_piezaProporcion";
        _piezaProporcion.Size = new Size(330, 27);
        _piezaProporcion.TabIndex = 7;
        _piezaProporcion.WrapContents = false;
        //
        // _lblProporcion
        //
        _lblProporcion.Location = new Point(0, 5);
        _lblProporcion.Margin = new Padding(0, 5, 6, 0);
        _lblProporcion.Name = "_lblProporcion";
        _lblProporcion.Size = new Size(98, 15);
        _lblProporcion.TabIndex = 0;
        _lblProporcion.Text = "Proporción IVA %:";
        //
        // _proporcion
        //
        _proporcion.EditValue = 100m;
        _proporcion.Location = new Point(104, 2);
        _proporcion.Margin = new Padding(0, 2, 6, 0);
        _proporcion.Name = "_proporcion";
        _proporcion.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _proporcion.Properties.DisplayFormat.FormatString = "0.00";
        _proporcion.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        _proporcion.Properties.EditFormat.FormatString = "0.00";
        _proporcion.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        _proporcion.Properties.Increment = 1m;
        _proporcion.Properties.IsFloatValue = true;
        _proporcion.Properties.MaxValue = 100m;
        _proporcion.Properties.MinValue = 0m;
        _proporcion.Size = new Size(70, 20);
        _proporcion.TabIndex = 1;
        _proporcion.ToolTip = "La proporción del IVA acreditable del mes (art. 5 de la Ley del IVA): las ventas gravadas entre el total, del libro. Sin ventas exentas es 100 %.";
        //
        // _btnProporcion
        //
        _btnProporcion.Enabled = false;
        _btnProporcion.Location = new Point(180, 0);
        _btnProporcion.Margin = new Padding(0, 0, 0, 0);
        _btnProporcion.Name = "_btnProporcion";
        _btnProporcion.Size = new Size(150, 23);
        _btnProporcion.TabIndex = 2;
        _btnProporcion.Text = "Guardar proporción…";
        _btnProporcion.Click += BtnProporcion_Click;
        //
        // _btnProporcionDocumento
        //
        _btnProporcionDocumento.Enabled = false;
        _btnProporcionDocumento.Location = new Point(514, 35);
        _btnProporcionDocumento.Margin = new Padding(0, 0, 10, 4);
        _btnProporcionDocumento.Name = "_btnProporcionDocumento";
        _btnProporcionDocumento.Size = new Size(175, 23);
        _btnProporcionDocumento.TabIndex = 9;
        _btnProporcionDocumento.Text = "Proporción del documento…";
        _btnProporcionDocumento.Click += BtnProporcionDocumento_Click;
        //
        // _btnArchivo
        //
        _btnArchivo.Enabled = false;
        _btnArchivo.Location = new Point(174, 37);
        _btnArchivo.Margin = new Padding(0, 2, 8, 4);
        _btnArchivo.Name = "_btnArchivo";
        _btnArchivo.Size = new Size(130, 23);
        _btnArchivo.TabIndex = 8;
        _btnArchivo.Text = "Generar archivo…";
        _btnArchivo.Click += BtnArchivo_Click;
        //
        // FrmDiot
        //
        ClientSize = new Size(980, 600);
        Name = "FrmDiot";
        Text = "DIOT — operaciones con terceros";
        Banda.ResumeLayout(false);
        Banda.PerformLayout();
        _piezaRegion.ResumeLayout(false);
        _piezaRegion.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_region.Properties).EndInit();
        _piezaManifiesto.ResumeLayout(false);
        _piezaManifiesto.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_manifiesto.Properties).EndInit();
        _piezaProporcion.ResumeLayout(false);
        _piezaProporcion.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_proporcion.Properties).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
