// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
// Charts keep their series, titles and options and draw nothing.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;

namespace DevExpress.XtraCharts
{
    /// <summary>Gráfica: series, títulos, leyenda y diagrama; no dibuja.</summary>
    public partial class ChartControl : Control, ISupportInitialize
    {
        XYDiagram _xy;
        SimpleDiagram _simple;

        public SeriesCollection Series { get; } = new SeriesCollection();
        public ChartTitleCollection Titles { get; } = new ChartTitleCollection();
        public Legend Legend { get; } = new Legend();
        public Series SeriesTemplate { get; } = new Series();
        public EmptyChartText EmptyChartText { get; } = new EmptyChartText();
        object _datos;
        /// <summary>Datos enlazados; al cambiarlos se avisa con BoundDataChanged.</summary>
        public object DataSource { get => _datos; set { _datos = value; BoundDataChanged?.Invoke(this, System.EventArgs.Empty); } }
        public string SeriesDataMember { get; set; }
        public DefaultBoolean ToolTipEnabled { get; set; }
        public BorderOptions BorderOptions { get; } = new BorderOptions();
        public event System.EventHandler BoundDataChanged;

        /// <summary>Series del diseñador.</summary>
        public Series[] SeriesSerializable
        {
            get => Series.ToArray();
            set { Series.Clear(); foreach (var s in value) Series.Add(s); }
        }

        /// <summary>Diagrama según la vista de las series: circular para pastel, XY para las demás.</summary>
        public Diagram Diagram
        {
            get
            {
                if (Series.Count == 0 && SeriesTemplate.View == null) return null;
                var primera = Series.Count > 0 ? Series[0].View : SeriesTemplate.View;
                if (primera is PieSeriesView) return _simple ??= new SimpleDiagram();
                return _xy ??= new XYDiagram();
            }
            set { if (value is XYDiagram x) _xy = x; else if (value is SimpleDiagram s) _simple = s; }
        }

        /// <summary>
        /// This overload writes an empty file in this stub. DevExpress writes the chart as a PDF
        /// document.
        /// </summary>
        public void ExportToPdf(string path) { File.WriteAllBytes(path, new byte[0]); }
        /// <summary>
        /// This overload writes nothing to the stream in this stub. DevExpress writes a PDF of the
        /// chart.
        /// </summary>
        public void ExportToPdf(Stream stream) { }
        /// <summary>Exporta la imagen del control tal como se ve.</summary>
        public void ExportToImage(string path, System.Drawing.Imaging.ImageFormat format)
        {
            // This stub's chart draws nothing, so the saved bitmap holds only the plain control
            // surface. DevExpress renders the series, axes and titles into the image.
            using (var bmp = new Bitmap(System.Math.Max(1, Width), System.Math.Max(1, Height)))
            {
                DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                bmp.Save(path, format);
            }
        }
        public void ExportToImage(Stream stream, System.Drawing.Imaging.ImageFormat format)
        {
            using (var bmp = new Bitmap(System.Math.Max(1, Width), System.Math.Max(1, Height)))
            {
                DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                bmp.Save(stream, format);
            }
        }
        /// <summary>
        /// This method writes an empty file. DevExpress saves the chart to an Excel workbook.
        /// </summary>
        public void ExportToXlsx(string path) { File.WriteAllBytes(path, new byte[0]); }
        /// <summary>
        /// ShowPrintPreview and Print do nothing here. DevExpress opens a preview window or sends
        /// the chart to a printer.
        /// </summary>
        public void ShowPrintPreview() { }
        public void Print() { }
        /// <summary>
        /// This method does nothing, and no points are rebuilt from DataSource. DevExpress reloads
        /// the bound data.
        /// </summary>
        public void RefreshData() { }
        public void BeginInit() { }
        public void EndInit() { }
    }

    public partial class BorderOptions
    {
        public DefaultBoolean Visibility { get; set; }
        public Color Color { get; set; }
        public int Thickness { get; set; } = 1;
    }

    /// <summary>Texto que se muestra sin datos.</summary>
    public partial class EmptyChartText
    {
        public string Text { get; set; }
        public Color TextColor { get; set; }
        public Font Font { get; set; }
    }


    public partial class SeriesCollection : Collection<Series>
    {
        public Series this[string name] => this.FirstOrDefault(s => s.Name == name);
        public void AddRange(Series[] series) { foreach (var s in series) Add(s); }
    }

    public partial class ChartTitleCollection : Collection<ChartTitle>
    {
        public void AddRange(ChartTitle[] titles) { foreach (var t in titles) Add(t); }
    }

    /// <summary>Serie: puntos o datos enlazados y su vista.</summary>
    public partial class Series
    {
        public Series() { }
        public Series(string name, ViewType viewType) { Name = name; ChangeView(viewType); }

        public string Name { get; set; }
        public SeriesViewBase View { get; set; }
        public ScaleType ArgumentScaleType { get; set; }
        public ScaleType ValueScaleType { get; set; }
        public string ArgumentDataMember { get; set; }
        public ValueDataMemberCollection ValueDataMembers { get; } = new ValueDataMemberCollection();
        /// <summary>
        /// The data source is only stored, and no points are generated from it through
        /// ArgumentDataMember and ValueDataMembers, so Points holds only what code adds. DevExpress
        /// fills the series from the bound data.
        /// </summary>
        public object DataSource { get; set; }
        public SeriesPointCollection Points { get; } = new SeriesPointCollection();
        public DefaultBoolean LabelsVisibility { get; set; }
        public SeriesLabelBase Label { get; } = new SeriesLabelBase();
        public string LegendTextPattern { get; set; }
        public bool ShowInLegend { get; set; } = true;
        public bool Visible { get; set; } = true;
        public DefaultBoolean ToolTipEnabled { get; set; }
        public string ToolTipPointPattern { get; set; }
        public object Tag { get; set; }

        /// <summary>Cambia la vista por la del tipo pedido.</summary>
        public void ChangeView(ViewType viewType)
        {
            switch (viewType)
            {
                case ViewType.Line: View = new LineSeriesView(); break;
                case ViewType.Pie: View = new PieSeriesView(); break;
                case ViewType.Area: View = new AreaSeriesView(); break;
                default: View = new BarSeriesView(); break;
            }
        }
    }

    public partial class ValueDataMemberCollection : List<string>
    {
        public new void AddRange(IEnumerable<string> members) => base.AddRange(members);
    }

    /// <summary>Punto: argumento y valores.</summary>
    public partial class SeriesPoint
    {
        public SeriesPoint() { }
        public SeriesPoint(object argument, params double[] values) { Argument = argument?.ToString(); Values = values; }
        public SeriesPoint(System.DateTime argument, params double[] values) : this((object)argument, values) { }
        public string Argument { get; set; }
        public double[] Values { get; set; }
        public Color Color { get; set; }
        public object Tag { get; set; }
    }

    public partial class SeriesPointCollection : Collection<SeriesPoint>
    {
        public void AddRange(SeriesPoint[] points) { foreach (var p in points) Add(p); }
    }

    /// <summary>Etiquetas de los puntos.</summary>
    public partial class SeriesLabelBase
    {
        public string TextPattern { get; set; }
        public Color TextColor { get; set; }
        public Font Font { get; set; }
        public Color BackColor { get; set; }
        public int MaxWidth { get; set; }
        public int MaxLineCount { get; set; }
        public ResolveOverlappingOptions ResolveOverlappingOptions { get; } = new ResolveOverlappingOptions();
    }

    public partial class ResolveOverlappingOptions
    {
        public bool AllowHide { get; set; } = true;
        public bool AllowRotate { get; set; } = true;
        public bool AllowStagger { get; set; } = true;
    }

    /// <summary>Vista de una serie.</summary>
    public partial class SeriesViewBase
    {
        public Color Color { get; set; }
    }

    /// <summary>Vista sobre un diagrama XY.</summary>
    public partial class XYDiagramSeriesViewBase : SeriesViewBase
    {
        public AxisYBase AxisY { get; set; }
        public AxisXBase AxisX { get; set; }
        public string AxisYName { get; set; }
    }

    public partial class BarSeriesView : XYDiagramSeriesViewBase { }

    public partial class LineSeriesView : XYDiagramSeriesViewBase
    {
        public LineStyle LineStyle { get; } = new LineStyle();
    }

    public partial class AreaSeriesView : XYDiagramSeriesViewBase { }

    /// <summary>Vista circular.</summary>
    public partial class PieSeriesView : SeriesViewBase
    {
        public PieExplodeMode ExplodeMode { get; set; }
        public List<SeriesPoint> ExplodedPoints { get; } = new List<SeriesPoint>();
    }

    public enum PieExplodeMode { None, UsePoints }

    public enum ViewType { Bar, Line, Area, Pie }

    public enum ScaleType { Auto, Qualitative, Numerical, DateTime }

    public enum DashStyle { Solid, Dash }

    public enum DateTimeMeasureUnit { Day }

    public enum DateTimeGridAlignment { Day }

    public enum NumericFormat { General, Currency, Percent, Number }

    public enum AxisAlignment { Near, Far }

    public enum ChartTitleDockStyle { Top }

    /// <summary>Título de la gráfica.</summary>
    public partial class ChartTitle
    {
        public string Text { get; set; }
        public Font Font { get; set; }
        public Color TextColor { get; set; }
        public ChartTitleDockStyle Dock { get; set; }
        public StringAlignment Alignment { get; set; } = StringAlignment.Center;
        public DefaultBoolean Visibility { get; set; }
        public bool WordWrap { get; set; }
        public int MaxLineCount { get; set; }
    }

    /// <summary>Leyenda.</summary>
    public partial class Legend
    {
        public string Name { get; set; }
        public DefaultBoolean Visibility { get; set; }
        public Font Font { get; set; }
        public Color TextColor { get; set; }
        public Color BackColor { get; set; }
    }


    /// <summary>Diagrama de la gráfica.</summary>
    public partial class Diagram { }
    public partial class SimpleDiagram : Diagram { }

    /// <summary>Diagrama con ejes X y Y.</summary>
    public partial class XYDiagram : Diagram
    {
        public AxisX AxisX { get; } = new AxisX();
        public AxisY AxisY { get; } = new AxisY();
        public Collection<SecondaryAxisY> SecondaryAxesY { get; } = new Collection<SecondaryAxisY>();
    }

    /// <summary>Eje.</summary>
    public partial class AxisBase
    {
        public AxisTitle Title { get; } = new AxisTitle();
        public AxisLabel Label { get; } = new AxisLabel();
        public DateTimeScaleOptions DateTimeScaleOptions { get; } = new DateTimeScaleOptions();
        public NumericOptions NumericOptions { get; } = new NumericOptions();
        public WholeAxisRange WholeRange { get; } = new WholeAxisRange();
        public GridLines GridLines { get; } = new GridLines();
        public Tickmarks Tickmarks { get; } = new Tickmarks();
        public Collection<ConstantLine> ConstantLines { get; } = new Collection<ConstantLine>();
        public AxisAlignment Alignment { get; set; }
        public DefaultBoolean Visibility { get; set; }
        public bool Visible { get; set; } = true;
        public Color Color { get; set; }
        public bool Reverse { get; set; }
    }

    public partial class AxisXBase : AxisBase { }
    public partial class AxisYBase : AxisBase { }
    public partial class AxisX : AxisXBase { }
    public partial class AxisY : AxisYBase { }

    /// <summary>Eje Y secundario con nombre.</summary>
    public partial class SecondaryAxisY : AxisYBase
    {
        public SecondaryAxisY() { }
        public SecondaryAxisY(string name) { Name = name; }
        public string Name { get; set; }
    }

    public partial class AxisTitle
    {
        public string Text { get; set; }
        public DefaultBoolean Visibility { get; set; }
        public bool Visible { get => Visibility == DefaultBoolean.True; set => Visibility = value ? DefaultBoolean.True : DefaultBoolean.False; }
        public Font Font { get; set; }
        public Color TextColor { get; set; }
    }

    public partial class AxisLabel
    {
        public int Angle { get; set; }
        public string TextPattern { get; set; }
        public DefaultBoolean EnableAntialiasing { get; set; }
        public Font Font { get; set; }
        public Color TextColor { get; set; }
        public int MaxWidth { get; set; }
        public int MaxLineCount { get; set; }
        public bool Visible { get; set; } = true;
        public bool Staggered { get; set; }
        public NumericOptions NumericOptions { get; } = new NumericOptions();
        public ResolveOverlappingOptions ResolveOverlappingOptions { get; } = new ResolveOverlappingOptions();
    }

    public partial class DateTimeScaleOptions
    {
        public DateTimeMeasureUnit MeasureUnit { get; set; }
        public DateTimeGridAlignment GridAlignment { get; set; }
    }

    public partial class NumericOptions
    {
        public NumericFormat Format { get; set; }
        public int Precision { get; set; }
    }

    /// <summary>Rango de un eje.</summary>
    public partial class AxisRange
    {
        public object MinValue { get; set; }
        public object MaxValue { get; set; }
        public bool Auto { get; set; } = true;
        public bool AlwaysShowZeroLevel { get; set; } = true;
        public void SetMinMaxValues(object min, object max) { MinValue = min; MaxValue = max; Auto = false; }
    }
    public partial class WholeAxisRange : AxisRange { }

    public partial class GridLines
    {
        public bool Visible { get; set; } = true;
        public bool MinorVisible { get; set; }
        public Color Color { get; set; }
    }

    public partial class Tickmarks
    {
        public bool Visible { get; set; } = true;
        public bool MinorVisible { get; set; } = true;
    }

    /// <summary>Línea fija sobre un eje.</summary>
    public partial class ConstantLine
    {
        public ConstantLine() { }
        public ConstantLine(string name) { Name = name; }
        public ConstantLine(string name, object axisValue) { Name = name; AxisValue = axisValue; }
        public string Name { get; set; }
        public object AxisValue { get; set; }
        public Color Color { get; set; }
        public LineStyle LineStyle { get; } = new LineStyle();
        public ConstantLineTitle Title { get; } = new ConstantLineTitle();
        public bool ShowInLegend { get; set; } = true;
        public bool ShowBehind { get; set; }
    }

    public partial class ConstantLineTitle
    {
        public string Text { get; set; }
        public Color TextColor { get; set; }
        public Font Font { get; set; }
        public bool Visible { get; set; } = true;
    }

    public partial class LineStyle
    {
        public DashStyle DashStyle { get; set; }
        public int Thickness { get; set; } = 1;
    }
}
