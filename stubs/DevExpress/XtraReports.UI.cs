// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
// Reports keep what is set and draw or print nothing.
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Drawing;
using DevExpress.XtraReports.Parameters;

namespace DevExpress.XtraReports.UI
{
    /// <summary>Informe: bandas, parámetros y página; no genera documento.</summary>
    public partial class XtraReport : Band, IReport, ISupportInitialize
    {
        public BandCollection Bands { get; } = new BandCollection();
        public ParameterCollection Parameters { get; } = new ParameterCollection();
        public DXMargins Margins { get; set; } = new DXMargins(100, 100, 100, 100);
        public DXPaperKind PaperKind { get; set; }
        public int PageWidth { get; set; } = 850;
        public int PageHeight { get; set; } = 1100;
        public bool Landscape { get; set; }
        public bool RollPaper { get; set; }
        public ReportUnit ReportUnit { get; set; }
        public bool RequestParameters { get; set; } = true;
        public object DataSource { get; set; }
        public string DataMember { get; set; }
        public string DisplayName { get; set; }
        public XRWatermark Watermark { get; } = new XRWatermark();
        public VerticalContentSplitting VerticalContentSplitting { get; set; }
        public XRControlStyleSheet StyleSheet { get; } = new XRControlStyleSheet();
        public PrintingSystemBase PrintingSystem { get; } = new PrintingSystemBase();
        public PageList Pages => PrintingSystem.Pages;

        public XtraReport() { Bands.Owner = this; }

        /// <summary>Todos los controles del tipo pedido dentro de las bandas.</summary>
        public IEnumerable<T> AllControls<T>() where T : XRControl
        {
            foreach (Band b in Bands)
                foreach (var c in Recorrer(b)) if (c is T t) yield return t;
        }

        static IEnumerable<XRControl> Recorrer(XRControl c)
        {
            foreach (XRControl h in c.Controls) { yield return h; foreach (var n in Recorrer(h)) yield return n; }
            if (c is Band b) foreach (Band s in b.SubBands) { yield return s; foreach (var n in Recorrer(s)) yield return n; }
        }

        /// <summary>Valor del renglón en curso al imprimir; sin documento generado no hay renglón.</summary>
        public object GetCurrentColumnValue(string fieldName) => null;

        /// <summary>
        /// CreateDocument, the preview, Print and the stream exports do nothing here, and the path
        /// exports write an empty file, whereas the library builds the pages, opens a preview
        /// window, sends pages to a printer and writes real PDF, XLSX or image content.
        /// </summary>
        public void CreateDocument() { }
        public void CreateDocument(bool buildPagesInBackground) { }
        public void ShowPreviewDialog() { }
        public void Print() { }
        public void Print(string printerName) { }
        public void ExportToPdf(string path) { File.WriteAllBytes(path, new byte[0]); }
        public void ExportToPdf(Stream stream) { }
        public void ExportToXlsx(string path) { File.WriteAllBytes(path, new byte[0]); }
        public void ExportToXlsx(Stream stream) { }
        public void ExportToText(Stream stream, TextExportOptions options) { }
        public void ExportToImage(string path) { File.WriteAllBytes(path, new byte[0]); }
        public void ExportToImage(Stream stream) { }

        /// <summary>Guarda el diseño como XML con los nombres de las bandas y controles.</summary>
        public void SaveLayoutToXml(Stream stream)
        {
            // The stub writes only one root element carrying the report's Name, with no bands,
            // controls or settings, whereas the library serializes the whole layout.
            var w = new StreamWriter(stream);
            w.Write("<XtraReport Name=\"" + Name + "\"/>");
            w.Flush();
        }
        public void SaveLayoutToXml(string path) { using (var fs = File.Create(path)) SaveLayoutToXml(fs); }
        /// <summary>
        /// Loading a layout leaves the report as it was here, whereas the library rebuilds its
        /// bands, controls and settings from the XML.
        /// </summary>
        public void LoadLayoutFromXml(Stream stream) { }
        public void LoadLayoutFromXml(Stream stream, bool validate) { }
        public void LoadLayoutFromXml(string path) { }

        public void BeginInit() { }
        public void EndInit() { }

        /// <summary>
        /// OnBeforePrint is empty and nothing in the stub calls it, since no document is built,
        /// whereas the library calls it before the report prints.
        /// </summary>
        protected virtual void OnBeforePrint(CancelEventArgs e) { }
    }

    /// <summary>Informe como lo ve la herramienta de impresión.</summary>
    public partial interface IReport { }

    /// <summary>Marca de agua del informe.</summary>
    public partial class XRWatermark : Watermark { }

    public enum VerticalContentSplitting { Exact, Smart }

    /// <summary>Herramienta de vista previa e impresión; no muestra nada.</summary>
    public partial class ReportPrintTool : PrintTool
    {
        public IReport Report { get; }
        public ReportPrintTool(IReport report) { Report = report; }
        /// <summary>
        /// The autoShowParametersPanel argument is dropped here, whereas in the library it decides
        /// whether the parameters panel opens with the preview.
        /// </summary>
        public ReportPrintTool(IReport report, bool autoShowParametersPanel) { Report = report; }
    }

    /// <summary>Diseñador de informes; no abre nada y deja el informe como estaba.</summary>
    public partial class ReportDesignTool : System.IDisposable
    {
        public ReportDesignTool(XtraReport report) { Report = report; }
        public XtraReport Report { get; }
        /// <summary>
        /// No designer opens and the call returns at once with Report untouched, whereas the
        /// library shows the modal ribbon End-User Report Designer.
        /// </summary>
        public void ShowRibbonDesignerDialog() { }
        public void Dispose() { }
    }

    /// <summary>Control de informe: posición, tamaño, texto y estilo.</summary>
    public partial class XRControl : Component
    {
        public XRControl() { Controls = new XRControlCollection(this); }
        public string Name { get; set; }
        public virtual string Text { get; set; }
        public DXFont Font { get; set; }
        public Color ForeColor { get; set; }
        public Color BackColor { get; set; }
        public Color BorderColor { get; set; }
        public BorderSide Borders { get; set; }
        public float BorderWidth { get; set; }
        public PaddingInfo Padding { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public bool Visible { get; set; } = true;
        public bool CanGrow { get; set; } = true;
        public bool CanShrink { get; set; }
        public bool Multiline { get; set; }
        public bool WordWrap { get; set; } = true;
        public bool KeepTogether { get; set; }
        public string TextFormatString { get; set; }
        public TextFitMode TextFitMode { get; set; }
        public AnchorStyles Anchor { get; set; }
        public int TabIndex { get; set; }
        public object Tag { get; set; }
        public float Dpi { get; set; } = 100f;
        public XRControl Parent { get; internal set; }
        public XRControlCollection Controls { get; }
        public ExpressionBindingCollection ExpressionBindings { get; } = new ExpressionBindingCollection();
        public XRBindingCollection DataBindings { get; } = new XRBindingCollection();
        public PointFloat LocationFloat { get; set; } = new PointFloat(0f, 0f);
        public PointF LocationF { get => new PointF(LocationFloat.X, LocationFloat.Y); set => LocationFloat = new PointFloat(value.X, value.Y); }
        public SizeF SizeF { get; set; }
        public float HeightF { get => SizeF.Height; set => SizeF = new SizeF(SizeF.Width, value); }
        public float WidthF { get => SizeF.Width; set => SizeF = new SizeF(value, SizeF.Height); }
        public float LeftF { get => LocationFloat.X; set => LocationFloat = new PointFloat(value, LocationFloat.Y); }
        public float TopF { get => LocationFloat.Y; set => LocationFloat = new PointFloat(LocationFloat.X, value); }
        public float BottomF => TopF + HeightF;
        public RectangleF BoundsF { get => new RectangleF(LeftF, TopF, WidthF, HeightF); set { LocationFloat = new PointFloat(value.X, value.Y); SizeF = value.Size; } }
        public Band Band { get { var p = this; while (p != null && !(p is Band)) p = p.Parent; return p as Band; } }
        public XtraReport Report { get { var p = Parent; while (p != null && !(p is XtraReport)) p = p.Parent; return p as XtraReport; } }
        public void SendToBack() { var c = Parent?.Controls; if (c == null) return; c.Remove(this); c.Insert(0, this); }
        /// <summary>
        /// The stub never raises this event, whereas in the library it fires for the control before
        /// it is printed, while the document is being created.
        /// </summary>
        public event System.Drawing.Printing.PrintEventHandler BeforePrint;

        /// <summary>Busca un control hijo por nombre (en toda la rama si <paramref name="recursive"/>).</summary>
        public XRControl FindControl(string name, bool recursive)
        {
            foreach (XRControl c in Controls)
            {
                if (c.Name == name) return c;
                var h = recursive ? c.FindControl(name, true) : null;
                if (h != null) return h;
            }
            if (recursive && this is XtraReport r)
                foreach (Band b in r.Bands) { if (b.Name == name) return b; var h = b.FindControl(name, true); if (h != null) return h; }
            return null;
        }
    }

    /// <summary>Controles hijos de un control de informe.</summary>
    public partial class XRControlCollection : CollectionBase
    {
        readonly XRControl _owner;
        public XRControlCollection(XRControl owner) { _owner = owner; }
        public XRControl this[int index] => (XRControl)List[index];
        public XRControl this[string name] => List.Cast<XRControl>().FirstOrDefault(c => c.Name == name);
        public int Add(XRControl c) { c.Parent = _owner; return List.Add(c); }
        public void AddRange(XRControl[] controls) { foreach (var c in controls) Add(c); }
        public void Remove(XRControl c) { List.Remove(c); c.Parent = null; }
        public bool Contains(XRControl c) => List.Contains(c);
        public int IndexOf(XRControl c) => List.IndexOf(c);
        public void Insert(int index, XRControl c) { c.Parent = _owner; List.Insert(index, c); }
    }

    /// <summary>Enlace de una propiedad a una expresión.</summary>
    public partial class ExpressionBinding
    {
        public ExpressionBinding() { }
        public ExpressionBinding(string propertyName, string expression) : this("BeforePrint", propertyName, expression) { }
        public ExpressionBinding(string eventName, string propertyName, string expression)
        { EventName = eventName; PropertyName = propertyName; Expression = expression; }
        public string EventName { get; set; }
        public string PropertyName { get; set; }
        public string Expression { get; set; }
    }

    public partial class ExpressionBindingCollection : System.Collections.ObjectModel.Collection<ExpressionBinding>
    {
        public void AddRange(ExpressionBinding[] items) { foreach (var i in items) Add(i); }
    }

    /// <summary>Enlace de datos clásico (propiedad, origen, miembro).</summary>
    public partial class XRBinding
    {
        public XRBinding(string propertyName, object dataSource, string dataMember) : this(propertyName, dataSource, dataMember, null) { }
        public XRBinding(string propertyName, object dataSource, string dataMember, string formatString)
        { PropertyName = propertyName; DataSource = dataSource; DataMember = dataMember; FormatString = formatString; }
        public string PropertyName { get; }
        public object DataSource { get; }
        public string DataMember { get; }
        public string FormatString { get; set; }
    }

    public partial class XRBindingCollection : System.Collections.ObjectModel.Collection<XRBinding>
    {
        public XRBinding Add(string propertyName, object dataSource, string dataMember)
        { var b = new XRBinding(propertyName, dataSource, dataMember); Add(b); return b; }
        public XRBinding Add(string propertyName, object dataSource, string dataMember, string formatString)
        { var b = new XRBinding(propertyName, dataSource, dataMember, formatString); Add(b); return b; }
    }

    public enum PageBreak { None = 0, BeforeBand = 1, AfterBand = 2 }

    /// <summary>Banda del informe.</summary>
    public partial class Band : XRControl
    {
        public SubBandCollection SubBands { get; }
        public PageBreak PageBreak { get; set; }
        public Band() { SubBands = new SubBandCollection(this); }
    }

    public partial class SubBandCollection : CollectionBase
    {
        readonly Band _owner;
        public SubBandCollection(Band owner) { _owner = owner; }
        public SubBand this[int index] => (SubBand)List[index];
        public int Add(SubBand b) { b.Parent = _owner; return List.Add(b); }
        public void AddRange(SubBand[] bands) { foreach (var b in bands) Add(b); }
        public void Remove(SubBand b) => List.Remove(b);
    }

    /// <summary>Bandas de un informe.</summary>
    public partial class BandCollection : CollectionBase
    {
        internal XtraReport Owner;
        public Band this[int index] => (Band)List[index];
        public Band this[string name] => List.Cast<Band>().FirstOrDefault(b => b.Name == name);
        public int Add(Band b) { b.Parent = Owner; return List.Add(b); }
        public void AddRange(Band[] bands) { foreach (var b in bands) Add(b); }
        public void Remove(Band b) => List.Remove(b);
        public bool Contains(Band b) => List.Contains(b);
        public Band GetBandByType(System.Type bandType) => List.Cast<Band>().FirstOrDefault(b => bandType.IsInstanceOfType(b));
    }

    public partial class DetailBand : Band
    {
        public MultiColumn MultiColumn { get; } = new MultiColumn();
        public string EvenStyleName { get; set; }
    }
    public partial class SubBand : Band { }
    public partial class TopMarginBand : Band { }
    public partial class BottomMarginBand : Band { }
    public partial class ReportHeaderBand : Band { }
    public partial class ReportFooterBand : Band { }
    public partial class PageHeaderBand : Band { public PrintOnPages PrintOn { get; set; } }
    public partial class PageFooterBand : Band { public PrintOnPages PrintOn { get; set; } }

    [System.Flags]
    public enum PrintOnPages { AllPages = 0, NotOnFirstPage = 4 }

    /// <summary>Varias columnas en la banda de detalle.</summary>
    public partial class MultiColumn
    {
        public MultiColumnMode Mode { get; set; }
        public int ColumnCount { get; set; } = 1;
        public float ColumnSpacing { get; set; }
        public ColumnLayout Layout { get; set; }
    }

    public enum ColumnLayout { DownThenAcross, AcrossThenDown }

    public enum MultiColumnMode { None, UseColumnCount }

    public partial class GroupHeaderBand : Band
    {
        public GroupFieldCollection GroupFields { get; } = new GroupFieldCollection();
        public GroupUnion GroupUnion { get; set; }
        public int Level { get; set; }
        public bool RepeatEveryPage { get; set; }
    }
    public partial class GroupFooterBand : Band
    {
        public int Level { get; set; }
    }
    /// <summary>Informe de detalle anidado.</summary>
    public partial class DetailReportBand : Band
    {
        public BandCollection Bands { get; } = new BandCollection();
        public object DataSource { get; set; }
        public string DataMember { get; set; }
        public int Level { get; set; }
    }

    public enum GroupUnion { None, WithFirstDetail }

    /// <summary>Campo de agrupación u orden.</summary>
    public partial class GroupField
    {
        public GroupField() { }
        public GroupField(string fieldName) { FieldName = fieldName; }
        public GroupField(string fieldName, XRColumnSortOrder sortOrder) { FieldName = fieldName; SortOrder = sortOrder; }
        public string FieldName { get; set; }
        public XRColumnSortOrder SortOrder { get; set; } = XRColumnSortOrder.Ascending;
    }
    public partial class GroupFieldCollection : System.Collections.ObjectModel.Collection<GroupField>
    {
        public void AddRange(GroupField[] items) { foreach (var i in items) Add(i); }
    }

    public enum XRColumnSortOrder { None, Ascending }

    public enum TextFitMode { None, ShrinkOnly }

    public enum ReportUnit { HundredthsOfAnInch, TenthsOfAMillimeter, Pixels }

    /// <summary>Etiqueta de texto.</summary>
    public partial class XRLabel : XRControl
    {
        public XRSummary Summary { get; set; } = new XRSummary();
    }

    /// <summary>Resumen calculado por una etiqueta.</summary>
    public partial class XRSummary
    {
        public SummaryRunning Running { get; set; }
        public SummaryFunc Func { get; set; }
        public bool IgnoreNullValues { get; set; }
        public string FormatString { get; set; }
    }

    public enum SummaryRunning { None, Group }
    public enum SummaryFunc { Sum }

    public partial class XRPanel : XRControl { }

    /// <summary>Línea.</summary>
    public partial class XRLine : XRControl
    {
        public float LineWidth { get; set; } = 1f;
    }

    /// <summary>Número de página, fecha o usuario impresos.</summary>
    public partial class XRPageInfo : XRControl
    {
        public PageInfo PageInfo { get; set; }
        public string Format { get => TextFormatString; set => TextFormatString = value; }
        public Band RunningBand { get; set; }
    }

    /// <summary>Imagen.</summary>
    public partial class XRPictureBox : XRControl
    {
        public ImageSource ImageSource { get; set; }
        public Image Image { get => ImageSource?.Image; set => ImageSource = value == null ? null : new ImageSource(value); }
        public ImageSizeMode Sizing { get; set; }
        public ImageAlignment ImageAlignment { get; set; }
        public string ImageUrl { get; set; }
    }

    public enum ImageAlignment { Default, MiddleLeft, MiddleCenter }

    /// <summary>Código de barras.</summary>
    public partial class XRBarCode : XRControl
    {
        public DevExpress.XtraPrinting.BarCode.BarCodeGeneratorBase Symbology { get; set; }
        public bool ShowText { get; set; } = true;
        public bool AutoModule { get; set; }
        public float Module { get; set; } = 2f;
    }

    /// <summary>Tabla: renglones de celdas.</summary>
    public partial class XRTable : XRControl
    {
        public XRTableRowCollection Rows { get; }
        public XRTable() { Rows = new XRTableRowCollection(this); }
        public void BeginInit() { }
        public void EndInit() { }
        public void AdjustSize() { }
    }

    public partial class XRTableRowCollection : CollectionBase
    {
        readonly XRTable _owner;
        public XRTableRowCollection(XRTable owner) { _owner = owner; }
        public XRTableRow this[int index] => (XRTableRow)List[index];
        public int Add(XRTableRow r) { r.Parent = _owner; _owner.Controls.Add(r); return List.Add(r); }
        public void AddRange(XRTableRow[] rows) { foreach (var r in rows) Add(r); }
        public void Remove(XRTableRow r) { List.Remove(r); _owner.Controls.Remove(r); }
    }

    /// <summary>Renglón de tabla.</summary>
    public partial class XRTableRow : XRControl
    {
        public XRTableCellCollection Cells { get; }
        public double Weight { get; set; } = 1d;
        public XRTable Table => Parent as XRTable;
        public XRTableRow() { Cells = new XRTableCellCollection(this); }
    }

    public partial class XRTableCellCollection : CollectionBase
    {
        readonly XRTableRow _owner;
        public XRTableCellCollection(XRTableRow owner) { _owner = owner; }
        public XRTableCell this[int index] => (XRTableCell)List[index];
        public int Add(XRTableCell c) { _owner.Controls.Add(c); return List.Add(c); }
        public void AddRange(XRTableCell[] cells) { foreach (var c in cells) Add(c); }
        public void Remove(XRTableCell c) { List.Remove(c); _owner.Controls.Remove(c); }
    }

    /// <summary>Celda de tabla.</summary>
    public partial class XRTableCell : XRLabel
    {
        public double Weight { get; set; } = 1d;
        public XRTableRow Row => Parent as XRTableRow;
    }

    /// <summary>Estilo con nombre.</summary>
    public partial class XRControlStyle
    {
        public string Name { get; set; }
        public DXFont Font { get; set; }
        public Color ForeColor { get; set; }
        public Color BackColor { get; set; }
        public Color BorderColor { get; set; }
        public BorderSide Borders { get; set; }
        public PaddingInfo Padding { get; set; }
        public TextAlignment TextAlignment { get; set; }
    }

    public partial class XRControlStyleSheet : System.Collections.ObjectModel.Collection<XRControlStyle>
    {
        public XRControlStyle this[string name] => this.FirstOrDefault(s => s.Name == name);
        public void AddRange(XRControlStyle[] styles) { foreach (var s in styles) Add(s); }
    }
}
