/*
 * Reads and caches the point-of-sale settings for suggesting cyclic inventory counts: whether
 * suggestion is on, the days, a time window, and whether to show stock and cost. Each property
 * reads its key through ConfigService on first use and keeps the value in a static field guarded
 * by one shared lock. Refrescar clears every cached field so that the next read goes back to
 * configuration. Failures are logged at debug level and fall back to false, an empty day set or no
 * hours, and those fallbacks stay cached until Refrescar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Ventas
{
    public static class ConteoCiclicoPosConfig
    {
        public const string ClaveHabilitado = "POS_SUGIERE_CONTEO_CICLICO";
        public const string ClaveDias = "POS_CONTEO_CICLICO_DIAS";
        public const string ClaveHoraDesde = "POS_CONTEO_CICLICO_HORA_DESDE";
        public const string ClaveHoraHasta = "POS_CONTEO_CICLICO_HORA_HASTA";
        public const string ClaveMuestraExistencia = "POS_CONTEO_CICLICO_MUESTRA_EXISTENCIA";
        public const string ClaveMuestraCosto = "POS_CONTEO_CICLICO_MUESTRA_COSTO";

        /// <summary>
        /// One lock guards all cached fields, including both hours, which LeerHoras loads together.
        /// </summary>
        private static readonly object _lock = new object();
        private static bool? _habilitado;
        /// <summary>
        /// Null until the first read; SugerenciaConteoCiclicoPos.ParseDias turns the raw setting
        /// into this set.
        /// </summary>
        private static HashSet<int> _dias;
        private static TimeSpan? _horaDesde;
        private static TimeSpan? _horaHasta;
        /// <summary>
        /// This separate flag is needed because both hours can legitimately be null after a read;
        /// without it, a missing hour would cause a new configuration read on every access.
        /// </summary>
        private static bool _horaLeida;
        private static bool? _muestraExistencia;
        private static bool? _muestraCosto;

        public static bool Habilitado
        {
            get
            {
                lock (_lock)
                {
                    if (_habilitado.HasValue) return _habilitado.Value;
                    var v = LeerBool(ClaveHabilitado, false);
                    _habilitado = v;
                    return v;
                }
            }
        }

        public static IReadOnlyCollection<int> Dias
        {
            get
            {
                lock (_lock)
                {
                    // Every call returns the same cached set, exposed as a read-only collection.
                    if (_dias != null) return _dias;
                    try
                    {
                        _dias = SugerenciaConteoCiclicoPos.ParseDias(new ConfigService().Get(ClaveDias));
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Debug("[ConteoCiclicoPosConfig] POS_CONTEO_CICLICO_DIAS: " + ex.Message);
                        // An empty set is cached on failure, so a failed read is not repeated
                        // until Refrescar.
                        _dias = new HashSet<int>();
                    }
                    return _dias;
                }
            }
        }

        /// <summary>
        /// Null when the key is blank or cannot be parsed. HoraDesde and HoraHasta are filled by
        /// the same LeerHoras call.
        /// </summary>
        public static TimeSpan? HoraDesde
        {
            get
            {
                LeerHoras();
                return _horaDesde;
            }
        }

        public static TimeSpan? HoraHasta
        {
            get
            {
                LeerHoras();
                return _horaHasta;
            }
        }

        public static bool MuestraExistencia
        {
            get
            {
                lock (_lock)
                {
                    if (_muestraExistencia.HasValue) return _muestraExistencia.Value;
                    var v = LeerBool(ClaveMuestraExistencia, false);
                    _muestraExistencia = v;
                    return v;
                }
            }
        }

        /// <summary>
        /// False when the key is blank or unrecognized, or when the read fails.
        /// </summary>
        public static bool MuestraCostoConfigurado
        {
            get
            {
                lock (_lock)
                {
                    if (_muestraCosto.HasValue) return _muestraCosto.Value;
                    var v = LeerBool(ClaveMuestraCosto, false);
                    _muestraCosto = v;
                    return v;
                }
            }
        }

        /// <summary>
        /// Call this after settings change; the next access to each property reads configuration
        /// again.
        /// </summary>
        public static void Refrescar()
        {
            lock (_lock)
            {
                _habilitado = null;
                _dias = null;
                _horaDesde = null;
                _horaHasta = null;
                _horaLeida = false;
                _muestraExistencia = null;
                _muestraCosto = null;
            }
        }

        /// <summary>
        /// Reads both hour keys in one pass under the lock. If either read throws, both hours are
        /// left null. _horaLeida is set in every case, so nothing is retried until Refrescar.
        /// </summary>
        private static void LeerHoras()
        {
            lock (_lock)
            {
                if (_horaLeida) return;
                try
                {
                    var cfg = new ConfigService();
                    _horaDesde = ParseHora(cfg.Get(ClaveHoraDesde));
                    _horaHasta = ParseHora(cfg.Get(ClaveHoraHasta));
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("[ConteoCiclicoPosConfig] horas: " + ex.Message);
                    _horaDesde = null;
                    _horaHasta = null;
                }
                _horaLeida = true;
            }
        }

        /// <summary>
        /// Tries the listed exact formats first, then general TimeSpan parsing with the invariant
        /// culture. For example, "7:30" gives 07:30:00; a blank or unparseable value gives null.
        /// </summary>
        private static TimeSpan? ParseHora(string v)
        {
            var s = (v ?? string.Empty).Trim();
            if (s.Length == 0) return null;
            if (TimeSpan.TryParseExact(s, new[] { @"h\:mm", @"hh\:mm", @"HH\:mm" }, CultureInfo.InvariantCulture, out var t))
                return t;
            if (TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out t))
                return t;
            return null;
        }

        /// <summary>
        /// A blank value or a read failure returns porOmision. Otherwise the value is true only for
        /// TRUE, 1, SI or SÍ in any case, so any other text is false even when porOmision is true.
        /// </summary>
        private static bool LeerBool(string clave, bool porOmision)
        {
            try
            {
                var s = (new ConfigService().Get(clave) ?? string.Empty).Trim();
                if (s.Length == 0) return porOmision;
                return s.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || s.Equals("1", StringComparison.OrdinalIgnoreCase)
                    || s.Equals("SI", StringComparison.OrdinalIgnoreCase)
                    || s.Equals("SÍ", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[ConteoCiclicoPosConfig] " + clave + ": " + ex.Message);
                return porOmision;
            }
        }
    }
}
