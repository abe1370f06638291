// Stand-in for DevExpress (not served by any registry here): chart members that the composition chart of
// IxriZo (GraficaTajadas) calls. Panes and their axes are kept; nothing is drawn.
using System.Collections.ObjectModel;
using System.Drawing;
using DevExpress.Utils;

namespace DevExpress.XtraCharts
{
    public partial class XYDiagram
    {
        public bool Rotated { get; set; }
        public int PaneDistance { get; set; } = 10;
        public XYDiagramDefaultPane DefaultPane { get; } = new XYDiagramDefaultPane();
        public Collection<XYDiagramPane> Panes { get; } = new Collection<XYDiagramPane>();
        public Collection<SecondaryAxisX> SecondaryAxesX { get; } = new Collection<SecondaryAxisX>();
    }

    /// <summary>Panel del diagrama: su peso en la altura y su título.</summary>
    public partial class XYDiagramPaneBase
    {
        public string Name { get; set; }
        public double Weight { get; set; } = 1;
        public PaneTitle Title { get; } = new PaneTitle();
    }

    public partial class XYDiagramDefaultPane : XYDiagramPaneBase { }

    public partial class XYDiagramPane : XYDiagramPaneBase
    {
        public XYDiagramPane() { }
        public XYDiagramPane(string name) { Name = name; }
    }

    public partial class PaneTitle
    {
        public string Text { get; set; }
        public Font Font { get; set; }
        public DefaultBoolean Visibility { get; set; }
    }

    public partial class SecondaryAxisX : AxisXBase
    {
        public SecondaryAxisX() { }
        public SecondaryAxisX(string name) { Name = name; }
        public string Name { get; set; }
    }

    public partial class XYDiagramSeriesViewBase
    {
        public XYDiagramPaneBase Pane { get; set; }
    }

    public partial class BarSeriesView
    {
        public double BarWidth { get; set; } = 0.6;
    }
}
