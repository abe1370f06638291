/*
 * Reads the grid font size from the POS_GRID_FONT_SIZE setting and applies it, bold by default, to
 * the row states of a DevExpress GridView, scaling row height with it. Tamano falls back to 9 when
 * the value is missing, unparsable, below 6, or the read throws. Aplicar chains Tamano into
 * AplicarTamano, which can also take a size straight from the caller.
 */
using DevExpress.XtraGrid.Views.Grid;
using System;
using System.Globalization;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Tamaño de letra de los grids del POS, configurable con POS_GRID_FONT_SIZE.
    /// Por omisión, 9.
    /// </summary>
    public static class FuenteGridPos
    {
        /// <summary>Tamaño que se usa a falta de configuración.</summary>
        public const float TamanoPorOmision = 9f;

        public static float Tamano()
        {
            try
            {
                var raw = new IxriZo.Configuracion.ConfigService().Get("POS_GRID_FONT_SIZE");
                // Invariant culture so "10.5" parses the same everywhere; values above 36 are
                // capped at 36.
                if (!string.IsNullOrWhiteSpace(raw)
                    && decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)
                    && d >= 6)
                    return (float)Math.Min(d, 36m);
            }
            catch (Exception ex) { AppLogger.Debug("[FuenteGridPos] " + ex.Message); }
            return TamanoPorOmision;
        }

        public static void Aplicar(GridView vista, bool negrita = true)
        {
            if (vista is null) return;
            AplicarTamano(vista, Tamano(), negrita);
        }

        /// <summary>Recibe el tamaño en vez de leerlo de la configuración.</summary>
        public static void AplicarTamano(GridView vista, float sz, bool negrita = true)
        {
            if (vista is null) return;
            // Unlike Tamano, which caps, an out-of-range size here falls back to 9.
            if (sz < 6 || sz > 36) sz = TamanoPorOmision;
            // One font shared by the four row states, so focusing or selecting a row does not
            // change its size.
            var font = new System.Drawing.Font("Segoe UI", sz,
                negrita ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular);
            vista.Appearance.Row.Font = font;
            vista.Appearance.Row.Options.UseFont = true;
            vista.Appearance.FocusedRow.Font = font;
            vista.Appearance.FocusedRow.Options.UseFont = true;
            vista.Appearance.SelectedRow.Font = font;
            vista.Appearance.SelectedRow.Options.UseFont = true;
            vista.Appearance.EvenRow.Font = font;
            vista.Appearance.EvenRow.Options.UseFont = true;
            // 2.4 times the size, at least 22: size 9 gives 21, raised to 22; size 12 gives 28.
            vista.RowHeight = Math.Max(22, (int)(sz * 2.4f));
        }
    }
}
