using System;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Reportes;

namespace IxriZo.Consultas;

/// <summary>Texto del contador de renglones de una rejilla de consulta.</summary>
internal static class GridNavegacion
{
    /// <summary>Contador en blanco mientras la rejilla termina de filtrar.</summary>
    internal const string CadenaVacia = "";

    /// <summary>Registros visibles (de cuántos, si hay filtro), el renglón donde está parado el
    /// usuario y la nota de copiado pendiente.</summary>
    internal static string Texto(GridView gv, string? copiado)
    {
        int visibles = gv.DataRowCount;
        string texto = ConteoRegistros.Texto(visibles, gv.DataController?.ListSourceRowCount ?? visibles);
        int indice = gv.FocusedRowHandle >= 0 ? gv.GetVisibleIndex(gv.FocusedRowHandle) : -1;
        if (indice >= 0 && visibles > 0) texto += $" · renglón {indice + 1}";
        if (!string.IsNullOrWhiteSpace(copiado)) texto += " · " + copiado;
        return texto;
    }

    /// <summary>Pinta cuando la rejilla termina su trabajo actual (en el hilo de la interfaz).</summary>
    internal static void RefrescarAlFinalizar(GridView gv, Action pintar)
    {
        var grid = gv.GridControl;
        if (grid is null || grid.IsDisposed || !grid.IsHandleCreated) { pintar(); return; }
        try { grid.BeginInvoke(pintar); } catch { }
    }
}
