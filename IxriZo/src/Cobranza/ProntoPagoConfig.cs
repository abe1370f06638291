using System;
using System.Globalization;
using IxriZo.Configuracion;
using IxriZo.Core.Cobranza;
using IxriZo.Helpers;

namespace IxriZo.Cobranza
{
    /// <summary>
    /// Lee (y cachea una vez) la política de cobranza desde la configuración:
    /// descuento por pronto pago y mora.
    ///
    /// Defensivo: cualquier error o valor inválido da Días = 0 / % = 0, es decir «sin
    /// política» — el sistema se comporta EXACTO como antes mientras no se capturen los
    /// parámetros en Configuracion (cero regresión), incluido quedarse sin leyenda.
    /// </summary>
    public static class ProntoPagoConfig
    {
        public const string ClaveDias = "CXC_PRONTO_PAGO_DIAS";   // p.ej. 30
        public const string ClavePct = "CXC_PRONTO_PAGO_PCT";    // p.ej. 0.05
        public const string ClaveMoraPct = "CXC_MORA_PCT_MENSUAL";  // p.ej. 0.05
        public const string ClaveMoraGracia = "CXC_MORA_DIAS_GRACIA"; // p.ej. 0

        private static readonly object _lock = new object();
        private static int? _dias;
        private static decimal? _pct;
        private static decimal? _moraPct;
        private static int? _gracia;

        /// <summary>Días para el pronto pago; 0 = desactivado.</summary>
        public static int DiasProntoPago
        {
            // The value is cached as soon as it is first read, including 0 from a failed read, so
            // a fixed setting is only picked up after Refrescar.
            get { lock (_lock) { if (_dias == null) _dias = Entero(ClaveDias); return _dias.Value; } }
        }

        /// <summary>Porcentaje de descuento: 0.05 = 5%; 0 = desactivado.</summary>
        public static decimal PctProntoPago
        {
            get { lock (_lock) { if (_pct == null) _pct = Decimal_(ClavePct); return _pct.Value; } }
        }

        public static decimal PctMoraMensual
        {
            get { lock (_lock) { if (_moraPct == null) _moraPct = Decimal_(ClaveMoraPct); return _moraPct.Value; } }
        }

        public static int DiasGracia
        {
            get { lock (_lock) { if (_gracia == null) _gracia = Entero(ClaveMoraGracia); return _gracia.Value; } }
        }

        /// <summary>¿Hay política de pronto pago o de mora? Sin ninguna la leyenda no aparece.</summary>
        public static bool HayPolitica => DiasProntoPago > 0 && PctProntoPago > 0 || PctMoraMensual > 0;

        /// <summary>Descarta lo cacheado para que un cambio de Configuración aplique sin reiniciar.</summary>
        public static void Refrescar()
        {
            lock (_lock)
            {
                // All four are cleared together under the lock so the next read never mixes old
                // and new values.
                _dias = null; _pct = null; _moraPct = null; _gracia = null;
            }
        }

        /// <summary>Leyenda para imprimir en un documento emitido <paramref name="fechaDocumento"/>;
        /// vacía si ocurre un error.</summary>
        public static string Leyenda(DateTime fechaDocumento)
        {
            try
            {
                return ProntoPagoYMora.Leyenda(
                    fechaDocumento, DiasProntoPago, PctProntoPago, PctMoraMensual, DiasGracia);
            }
            catch (Exception ex)
            {
                // Errors from the calculation or from reading settings fall back to an empty
                // legend so printing the document goes on.
                AppLogger.Debug("[ProntoPagoConfig.Leyenda] " + ex.Message, null);
                return string.Empty;
            }
        }

        private static int Entero(string clave)
        {
            try
            {
                // A new ConfigService per read; it only runs on the first read after startup or
                // Refrescar.
                string v = (new ConfigService().Get(clave) ?? string.Empty).Trim();
                if (v.Length == 0) return 0;
                // Only a positive whole number in invariant format counts; "0", "-5", "30.5" or
                // "30 días" all yield 0, which disables the policy.
                return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 0 ? n : 0;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[ProntoPagoConfig] " + clave + ": " + ex.Message, null);
                return 0;
            }
        }

        private static decimal Decimal_(string clave)
        {
            try
            {
                string v = (new ConfigService().Get(clave) ?? string.Empty).Trim();
                if (v.Length == 0) return 0;
                // A comma is taken as the decimal separator, so "0.05" and "0,05" are both 5%;
                // the percentage must be a fraction below 1, otherwise it yields 0.
                v = v.Replace(',', '.');
                return decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) && d > 0 && d < 1 ? d : 0;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[ProntoPagoConfig] " + clave + ": " + ex.Message, null);
                return 0;
            }
        }
    }
}
