using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using System.Collections.Generic;
using System.Windows.Forms;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Ctrl+C en un grid del POS copia el <b>texto visible</b> de la celda enfocada,
    /// no el valor que guarde el modelo.
    /// </summary>
    public static class GridClipboardHelper
    {
        public static void HabilitarCopiaCelda(Control raiz)
        {
            if (raiz is null) return;
            var grids = new List<GridControl>();
            RecolectarGrids(raiz, grids);
            foreach (var gc in grids)
                ConfigurarGridControl(gc);
        }

        private static void RecolectarGrids(Control raiz, List<GridControl> destino)
        {
            foreach (Control hijo in raiz.Controls)
            {
                // A grid's own children are not searched.
                if (hijo is GridControl gc) destino.Add(gc);
                else if (hijo.HasChildren) RecolectarGrids(hijo, destino);
            }
        }

        /// <summary>
        /// Keeps each grid hooked only once. The entry is removed when the grid is disposed.
        /// </summary>
        private static readonly HashSet<GridControl> _enganchados = new HashSet<GridControl>();

        private static void ConfigurarGridControl(GridControl gc)
        {
            if (!_enganchados.Add(gc)) return;   // las pantallas pueden construirse más de una vez
            gc.KeyDown += GridControl_KeyDown;
            gc.Disposed += (_, __) => { gc.KeyDown -= GridControl_KeyDown; _enganchados.Remove(gc); };
            // La copia del GridView queda activa en cada vista, también en las que se registren después.
            foreach (BaseView v in gc.Views) DeshabilitarCopiaNativa(v);
            gc.ViewRegistered += (_, e) => DeshabilitarCopiaNativa(e.View);
        }

        private static void DeshabilitarCopiaNativa(BaseView view)
        {
            if (view is GridView gv) gv.OptionsClipboard.AllowCopy = DevExpress.Utils.DefaultBoolean.True;
        }

        private static void GridControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (!e.Control || e.KeyCode != Keys.C) return;
            if (!(sender is GridControl gc) || !(gc.FocusedView is GridView view)) return;
            var handle = view.FocusedRowHandle;
            var column = view.FocusedColumn;
            // Negative handles are group or special rows. Then nothing is copied and the key
            // reaches the grid unchanged.
            if (column is null || handle < 0) return;
            // The formatted text the user sees, not the underlying value.
            var texto = view.GetRowCellDisplayText(handle, column) ?? string.Empty;
            try
            {
                // Una celda sin texto deja el portapapeles vacío.
                if (texto.Length == 0) System.Windows.Forms.Clipboard.Clear();
                else System.Windows.Forms.Clipboard.SetText(texto);
            }
            catch { /* el portapapeles puede estar ocupado por otro programa */ }
            // Marked handled even if the clipboard call failed, so the grid's own copy does not
            // also run.
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }
}
