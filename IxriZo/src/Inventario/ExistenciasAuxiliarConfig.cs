using System;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Config-only switch for the BETA "Unidad auxiliar" column shown next to each
    /// DISPONIBLE in Inventarios → Existencias. This decides whether the grid shows
    /// them. Off by default (config row absent).
    /// </summary>
    public static class ExistenciasAuxiliarConfig
    {
        /// <summary>
        /// Renaming this key hides the column until the stored setting row is renamed to match.
        /// </summary>
        public const string Clave = "INV_EXISTENCIAS_UNIDAD_AUXILIAR";

        public static bool Mostrar()
        {
            try
            {
                // A null or missing setting becomes empty after trimming and matches no accepted
                // value, so the column stays hidden. Surrounding spaces are ignored.
                string v = (new ConfigService().Get(Clave) ?? string.Empty).Trim();
                return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("1", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Any failure to read the setting is logged and treated as off, so the screen
                // still opens without the column.
                AppLogger.Debug("[ExistenciasAuxiliarConfig] " + ex.Message, null);
                return false;
            }
        }
    }
}
