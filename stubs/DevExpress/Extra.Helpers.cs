// Stand-in for DevExpress (not served by any registry here): members that the Helpers files of IxriZo call.
using System;
using DevExpress.Data.Filtering;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.BandedGrid.ViewInfo;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;

namespace DevExpress.XtraGrid.Views.BandedGrid
{
    public partial class BandedGridView
    {
        /// <summary>Qué hay bajo el punto, con las bandas (el sustituto no dibuja bandas aparte).</summary>
        public new BandedGridHitInfo CalcHitInfo(System.Drawing.Point pt)
        {
            GridHitInfo h = base.CalcHitInfo(pt);
            return new BandedGridHitInfo
            {
                HitPoint = h.HitPoint, View = h.View, RowHandle = h.RowHandle, Column = h.Column,
                HitTest = h.HitTest switch
                {
                    GridHitTest.Column => BandedGridHitTest.Column,
                    GridHitTest.RowCell => BandedGridHitTest.RowCell,
                    GridHitTest.RowIndicator => BandedGridHitTest.RowIndicator,
                    GridHitTest.EmptyRow => BandedGridHitTest.EmptyRow,
                    _ => BandedGridHitTest.None,
                },
            };
        }
    }
}

namespace DevExpress.XtraGrid.Views.BandedGrid.ViewInfo
{
    /// <summary>Qué parte de una vista con bandas hay bajo un punto.</summary>
    public partial class BandedGridHitInfo : GridHitInfo
    {
        public new BandedGridHitTest HitTest { get; set; } = BandedGridHitTest.None;
        public GridBand? Band { get; set; }
    }

    public enum BandedGridHitTest { None, Column, Band, RowCell, RowIndicator, EmptyRow }
}

namespace DevExpress.XtraGrid.Views.Base
{
    public partial class ColumnView
    {
        /// <summary>Permite reemplazar cómo se interpreta el texto del panel de búsqueda.</summary>
        public event EventHandler<ParseFindPanelTextEventArgs>? ParseFindPanelText;
    }

    /// <summary>El texto tecleado en el panel de búsqueda y el criterio que lo reemplaza.</summary>
    public partial class ParseFindPanelTextEventArgs : EventArgs
    {
        public ParseFindPanelTextEventArgs(string findPanelText) { FindPanelText = findPanelText; }
        public string FindPanelText { get; }
        public CriteriaOperator? Criteria { get; private set; }
        public Func<string, DevExpress.Data.DisplayTextHighlightRange[]>? HighlightedRangesGetter { get; private set; }
        public bool Handled { get; set; }

        public void SetFindCriteriaAndHighlightedRangesGetterFromDisplayText(CriteriaOperator criteria, Func<string, DevExpress.Data.DisplayTextHighlightRange[]> getter)
        {
            Criteria = criteria;
            HighlightedRangesGetter = getter;
            Handled = true;
        }
    }
}
