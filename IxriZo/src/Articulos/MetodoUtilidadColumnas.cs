using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Compras;
using static IxriZo.Core.Compras.MargenBase;

namespace IxriZo.Articulos;

/// <summary>Acomoda las dos columnas de utilidad <b>en un informe de artículos</b>: las rotula según el
/// método y las deja una al lado de la otra.</summary>
public static class MetodoUtilidadColumnas
{
    /// <summary>Rotula las dos columnas de utilidad y, si las dos están visibles, pone primero la del método
    /// con que se lee el informe (<see cref="MetodoUtilidadConfig.ParaReporte"/>) y la otra a su derecha.</summary>
    public static void Acomodar(GridView? vista, string campoMarkUp, string campoMarkDown,
        BaseMargen historico, string? comoSeCalculaMarkUp = null, string? comoSeCalculaMarkDown = null,
        string sufijo = "")
    {
        if (vista == null) return;
        var columnaMarkUp   = vista.Columns.ColumnByFieldName(campoMarkUp);
        var columnaMarkDown = vista.Columns.ColumnByFieldName(campoMarkDown);
        Rotular(columnaMarkUp,   BaseMargen.SobreVenta, comoSeCalculaMarkUp,   sufijo);
        Rotular(columnaMarkDown, BaseMargen.SobreCosto,  comoSeCalculaMarkDown, sufijo);

        // Both columns are captioned even if one is hidden, but they are reordered only when both
        // exist and are visible.
        if (columnaMarkUp == null || columnaMarkDown == null
            || columnaMarkUp.VisibleIndex < 0 || columnaMarkDown.VisibleIndex < 0) return;

        // With no company decision, historico decides which column goes on the left.
        var izquierda = MetodoUtilidadConfig.ParaReporte(historico) == BaseMargen.SobreVenta ? columnaMarkUp : columnaMarkDown;
        var derecha   = ReferenceEquals(izquierda, columnaMarkUp) ? columnaMarkDown : columnaMarkUp;
        // The pair takes the leftmost of their two current positions, e.g. indexes 5 and 2 become
        // 2 and 3.
        var indice = Math.Min(columnaMarkUp.VisibleIndex, columnaMarkDown.VisibleIndex);
        izquierda.VisibleIndex = indice;
        derecha.VisibleIndex   = indice + 1;
    }

    /// <summary>El rótulo de la columna de utilidad de un informe, tal como lo arma <c>MargenBase</c>;
    /// <c>sufijo</c> se le agrega al final.</summary>
    public static string Rotulo(BaseMargen metodo, string sufijo = "")
        => MargenBase.Rotulo(metodo) + sufijo;

    private static void Rotular(GridColumn? c, BaseMargen metodo, string? comoSeCalcula, string sufijo)
    {
        if (c == null) return;
        c.Caption = Rotulo(metodo, sufijo);
        // Without an explanation the tooltip ends at the long name with a period.
        c.ToolTip = NombreLargo(metodo) + (string.IsNullOrWhiteSpace(comoSeCalcula) ? "." : ": " + comoSeCalcula);
    }
}
