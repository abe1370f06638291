/*
 * Reads four global-invoice settings through ConfigService the first time each is requested. Each
 * value is cached in a nullable static field, and one lock guards all four. Later reads return the
 * cached value until Refrescar clears them. The three readers differ only in their default: Leer
 * turns on, LeerApagadaPorOmision turns off, and LeerEntero gives 0, meaning no limit.
 */
using System;
using IxriZo.Helpers;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Configuración de la factura global (CFDI 4.0). Los valores se leen una vez
    /// y se guardan hasta llamar a <see cref="Refrescar"/>.
    /// </summary>
    public static class ConsolidadaConfig
    {
        /// <summary>
        /// Keys looked up in the configuration store.
        /// </summary>
        public const string ClaveMetodoAuto = "CFDI_CONSOLIDADA_METODO_AUTO";
        public const string ClaveAvisaOtroCliente = "CFDI_CONSOLIDADA_AVISA_OTRO_CLIENTE";
        public const string ClaveJuntaRenglones = "CFDI_CONSOLIDADA_JUNTA_RENGLONES";
        public const string ClaveMaxPartidas = "CFDI_CONSOLIDADA_MAX_PARTIDAS";

        /// <summary>
        /// Null means not read yet, or cleared by Refrescar.
        /// </summary>
        private static bool? _metodoAuto;
        private static bool? _avisaOtroCliente;
        private static bool? _juntaRenglones;
        private static int? _maxPartidas;
        private static readonly object _lock = new object();

        public static bool MetodoAutomatico
        {
            get
            {
                // The read and the assignment both happen inside the lock, so concurrent first
                // reads query the configuration only once.
                lock (_lock) { return _metodoAuto ?? (_metodoAuto = Leer(ClaveMetodoAuto)).Value; }
            }
        }

        public static bool AvisaTicketDeOtroCliente
        {
            get
            {
                lock (_lock) { return _avisaOtroCliente ?? (_avisaOtroCliente = Leer(ClaveAvisaOtroCliente)).Value; }
            }
        }

        /// <summary>
        /// APAGADA por omisión.
        /// </summary>
        public static bool JuntaRenglonesRepetidos
        {
            get
            {
                lock (_lock) { return _juntaRenglones ?? (_juntaRenglones = LeerApagadaPorOmision(ClaveJuntaRenglones)).Value; }
            }
        }

        /// <summary>
        /// Renglones máximos que se entregan a una global.
        /// Sin valor, 0, negativo o que no sea número = SIN tope.
        /// </summary>
        public static int MaximoPartidas
        {
            get
            {
                lock (_lock) { return _maxPartidas ?? (_maxPartidas = LeerEntero(ClaveMaxPartidas)).Value; }
            }
        }

        /// <summary>
        /// The next access to each property reads the store again. Call this after changing a
        /// setting so the new value is seen.
        /// </summary>
        public static void Refrescar()
        {
            lock (_lock) { _metodoAuto = null; _avisaOtroCliente = null; _juntaRenglones = null; _maxPartidas = null; }
        }

        private static bool LeerApagadaPorOmision(string clave)
        {
            try
            {
                var v = (new Configuracion.ConfigService().Get(clave)?.Trim() ?? "");
                if (string.IsNullOrWhiteSpace(v)) return false;   // sin valor: apagada
                // Only TRUE, 1 or SI turn the setting on, in any letter case. Any other text, such
                // as "yes", turns it off.
                return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("1", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ConsolidadaConfig] {clave}: {ex.Message}");
                return false;
            }
        }

        private static int LeerEntero(string clave)
        {
            try
            {
                var v = (new Configuracion.ConfigService().Get(clave)?.Trim() ?? "");
                if (string.IsNullOrWhiteSpace(v)) return 0;        // sin valor sin tope
                // "250" gives 250. "0", "-5", "1.5" and "abc" all give 0, which means no limit.
                return int.TryParse(v, System.Globalization.NumberStyles.Integer,
                           System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0
                    ? n : 0;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ConsolidadaConfig] {clave}: {ex.Message}");
                return 0;
            }
        }

        private static bool Leer(string clave)
        {
            try
            {
                var v = (new Configuracion.ConfigService().Get(clave)?.Trim() ?? "");
                // An empty value or a failed read turns the setting on. Text other than TRUE, 1 or
                // SI turns it off.
                if (string.IsNullOrWhiteSpace(v)) return true;     // sin valor: activada
                return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("1", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ConsolidadaConfig] {clave}: {ex.Message}");
                return true;
            }
        }
    }
}
