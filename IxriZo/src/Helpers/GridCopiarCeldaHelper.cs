using DevExpress.XtraGrid.Views.Grid;
using System.Windows.Forms;

namespace IxriZo.Helpers
{
    /// <summary>
    /// La nota de copia que muestra el contador de una rejilla: si el portapapeles tiene ahora
    /// mismo el texto de la celda enfocada, se avisa que está copiada y lista para pegar.
    /// </summary>
    public static class GridCopiarCeldaHelper
    {
        /// <summary>"Celda copiada" cuando el portapapeles trae el texto de la celda enfocada; si no, vacío.</summary>
        public static string NotaPendiente(GridView gv)
        {
            if (gv == null || gv.FocusedRowHandle < 0 || gv.FocusedColumn == null) return string.Empty;
            try
            {
                string celda = gv.GetRowCellDisplayText(gv.FocusedRowHandle, gv.FocusedColumn) ?? string.Empty;
                if (celda.Length == 0 || !Clipboard.ContainsText()) return string.Empty;
                return Clipboard.GetText() == celda ? "Celda copiada" : string.Empty;
            }
            catch
            {
                // El portapapeles puede estar ocupado por otro programa: sin nota.
                return string.Empty;
            }
        }
    }
}
