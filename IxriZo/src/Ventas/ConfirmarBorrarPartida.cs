/*
 * Decides whether the point of sale asks for confirmation before deleting a line from a sale, and
 * builds the text of that question. Habilitado reads the POS_CONFIRMAR_BORRAR_PARTIDA setting
 * once, parses it with EsVerdadero and keeps the result under a lock until Refrescar clears it.
 * NombreDePartida picks a label for the line, and Pregunta puts that label into the question.
 */
using System;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Ventas
{
    public static class ConfirmarBorrarPartida
    {
        public const string ClaveConfig = "POS_CONFIRMAR_BORRAR_PARTIDA";
        private const string SinNombre = "";

        private static readonly object _lock = new object();
        /// <summary>
        /// Null means the setting has not been read yet. The first Habilitado read sets it, and
        /// Refrescar resets it to null.
        /// </summary>
        private static bool? _cache;

        public static bool Habilitado
        {
            get
            {
                lock (_lock)
                {
                    if (_cache.HasValue) return _cache.Value;

                    var valor = false;
                    // A failed read is logged and cached as false, so it is not retried until
                    // Refrescar is called.
                    try
                    {
                        valor = EsVerdadero(new ConfigService().Get(ClaveConfig));
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Debug("[ConfirmarBorrarPartida] " + ex.Message);
                    }

                    _cache = valor;
                    return valor;
                }
            }
        }

        public static void Refrescar()
        {
            lock (_lock)
            {
                _cache = null;
            }
        }

        /// <summary>
        /// Trims the value, then accepts TRUE, SI, SÍ or YES in any case, or exactly 1; null, blank
        /// or any other text is false. For example, " si " gives true and "0" gives false.
        /// </summary>
        public static bool EsVerdadero(string valorConfig)
        {
            var s = (valorConfig ?? string.Empty).Trim();
            return s.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || s.Equals("1", StringComparison.Ordinal)
                || s.Equals("SI", StringComparison.OrdinalIgnoreCase)
                || s.Equals("SÍ", StringComparison.OrdinalIgnoreCase)
                || s.Equals("YES", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers the trimmed description, falls back to the trimmed SKU, and returns SinNombre
        /// when both are null or blank.
        /// </summary>
        public static string NombreDePartida(string descripcion, string sku)
        {
            var desc = (descripcion ?? string.Empty).Trim();
            if (desc.Length > 0) return desc;

            var skuTrim = (sku ?? string.Empty).Trim();
            return skuTrim.Length > 0 ? skuTrim : SinNombre;
        }

        /// <summary>
        /// A non-blank name is quoted inside the question; otherwise the question asks about "this
        /// line" without naming it.
        /// </summary>
        public static string Pregunta(string nombreArticulo)
        {
            var nombre = (nombreArticulo ?? string.Empty).Trim();
            return nombre.Length > 0
                ? "¿Desea borrar el artículo \"" + nombre + "\" de la venta?"
                : "¿Desea borrar esta partida de la venta?";
        }
    }
}
