/*
 * Reads the card settings (enabled flag, prefix and length) through ConfigService, each only on
 * its first access after start or after Refrescar, and keeps them in nullable fields guarded by
 * one shared lock. A read that throws is logged and gives false, an empty string or 0. That
 * fallback is cached like a real value until Refrescar clears all three fields.
 */
using System;
using System.Globalization;
using IxriZo.Configuracion;

namespace IxriZo.Clientes
{
    /// <summary>
    /// Configuración del número impreso de tarjeta de cliente: si está habilitada,
    /// su prefijo y su longitud. Se lee de Configuracion y queda en caché hasta
    /// <see cref="Refrescar"/>.
    /// </summary>
    public static class TarjetaClienteConfig
    {
        public const string ClaveActiva = "CLI_TARJETA_HABILITADA";
        public const string ClavePrefijo = "CLI_TARJETA_PREFIJO";
        public const string ClaveLongitud = "CLI_TARJETA_LONGITUD";

        /// <summary>
        /// One lock covers all three caches, so Refrescar cannot run in the middle of a property's
        /// read-and-store.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Null means "not read yet". A cached false, empty or 0 is not reread until Refrescar.
        /// </summary>
        private static bool? _activa;
        private static string? _prefijo;
        private static int? _longitud;

        /// <summary>El comprador cambió la configuración:
        /// la siguiente lectura debe tomar el prefijo y la longitud vigentes.</summary>
        public static void Refrescar()
        {
            lock (_lock)
            {
                _activa = null;
                _prefijo = null;
                _longitud = null;
            }
        }

        public static bool Activa
        {
            get
            {
                lock (_lock)
                    return _activa ??= LeerBool(ClaveActiva);
            }
        }

        public static string Prefijo
        {
            get
            {
                // LeerTexto never returns null, so after the first read this field stays filled
                // until Refrescar.
                lock (_lock)
                    return _prefijo ?? (_prefijo = LeerTexto(ClavePrefijo));
            }
        }

        public static int Longitud
        {
            get
            {
                lock (_lock)
                    return _longitud ??= LeerEntero(ClaveLongitud);
            }
        }

        private static bool LeerBool(string clave)
        {
            try
            {
                var v = (new ConfigService().Get(clave) ?? string.Empty).Trim();
                // The value is trimmed and then compared ignoring case: " si " or "1" give true.
                // "yes", "Sí" with an accent, or an empty value give false.
                return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("1", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug("[TarjetaClienteConfig] " + ex.Message);
                return false;
            }
        }

        private static string LeerTexto(string clave)
        {
            try
            {
                return (new ConfigService().Get(clave) ?? string.Empty).Trim();
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug("[TarjetaClienteConfig] " + ex.Message);
                return string.Empty;
            }
        }

        private static int LeerEntero(string clave)
        {
            try
            {
                var v = (new ConfigService().Get(clave) ?? string.Empty).Trim();
                // Only a positive invariant-culture integer counts: "8" gives 8, while "0", "-3",
                // "8.5" or "" give 0.
                return v.Length > 0 && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : 0;
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug("[TarjetaClienteConfig] " + ex.Message);
                return 0;
            }
        }
    }
}
