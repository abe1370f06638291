using System;
using System.Collections.Concurrent;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Lector de la configuración que se movió del conexion.ini a la base de
    /// datos, resuelta por cadena de conexión.
    ///
    /// Tras una falla de lectura, la cadena cae al respaldo (conexion.ini y
    /// dllconfig) durante <see cref="VentanaCaidaMs"/>; vuelta la conexión, la
    /// base manda.
    /// </summary>
    internal static class ConfigCaja
    {
        /// <summary>
        /// Set to 1 by the first failed read only. Later failures are not logged again for the life
        /// of the process, even after the connection recovers.
        /// </summary>
        private static int _avisado = 0;

        /// <summary>
        /// Hasta cuándo (en <see cref="System.Environment.TickCount64"/>) se
        /// recuerda la caída de cada cadena.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _caidaHasta =
            new System.Collections.Concurrent.ConcurrentDictionary<string, long>(System.StringComparer.Ordinal);

        /// <summary>
        /// Las combinaciones cadena‑caja que ya se sabe que están migradas.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _migradas =
            new System.Collections.Concurrent.ConcurrentDictionary<string, bool>(System.StringComparer.Ordinal);

        /// <summary>Lo que se recuerda una caída: un minuto.</summary>
        internal const long VentanaCaidaMs = 60000L;

        /// <summary>
        /// Olvida que alguna cadena estuvo caída.
        /// </summary>
        internal static void OlvidarCaidas()
        {
            _caidaHasta.Clear();
        }

        /// <summary>
        /// Deja recordada la caída de la cadena actual.
        /// </summary>
        internal static void RecordarCaida()
        {
            _caidaHasta[CadenaActual()] = System.Environment.TickCount64 + VentanaCaidaMs;
        }

        /// <summary>
        /// Hay una caída recordada de la cadena actual y todavía no vence su
        /// ventana de <see cref="VentanaCaidaMs"/>.
        /// </summary>
        internal static bool CaidaVigente()
        {
            return _caidaHasta.TryGetValue(CadenaActual(), out long hasta) && System.Environment.TickCount64 < hasta;
        }

        /// <summary>
        /// Lee una clave de configuración de la base de la cadena actual. Si la
        /// lectura falla, o la cadena sigue dentro de su ventana de caída, se usa
        /// el respaldo.
        /// </summary>
        public static string Get(string clave, string valorPorOmision = "")
        {
            ValidarClave(clave);

            string cs = CadenaActual();

            // Mientras dure la ventana de la caída no se vuelve a consultar la
            // base: se sirve el respaldo.
            if (_caidaHasta.TryGetValue(cs, out long hasta) && System.Environment.TickCount64 < hasta)
            {
                return Respaldo(clave, valorPorOmision);
            }

            try
            {
                string valor = Leer(cs, clave, valorPorOmision);
                // A successful read clears the fall, so the database governs again as soon as it
                // answers.
                _caidaHasta.TryRemove(cs, out _);
                return valor;
            }
            catch (Exception ex)
            {
                // Example: a failure at tick 1,000,000 serves the fallback until tick 1,060,000.
                // Each new failure restarts the window.
                _caidaHasta[cs] = System.Environment.TickCount64 + VentanaCaidaMs;

                if (System.Threading.Interlocked.Exchange(ref _avisado, 1) == 0)
                {
                    IxriZo.Helpers.AppLogger.Warn(
                        "[ConfigCaja] no se pudo leer la base; se usa el conexion.ini (" + ex.Message + ")");
                }
                return Respaldo(clave, valorPorOmision);
            }
        }

        /// <summary>
        /// La cadena efectiva ahora mismo; vacía si no se puede obtener.
        /// </summary>
        private static string CadenaActual()
        {
            try
            {
                // An empty string is a valid key, so all reads without a connection string share
                // one fall entry.
                return IxriZo.Sincronizacion.ConexionRouter.CadenaActiva() ?? string.Empty;
            }
            catch
            {
                // Sin cadena no hay base que vigilar: se sigue con los respaldos.
                return string.Empty;
            }
        }

        private static string Respaldo(string clave, string valorPorOmision)
        {
            // Keys that did not come from dllconfig fall back only to the general configuration
            // and its default.
            if (!ClavesMovidas.DelDllConfig.Contains(clave))
            {
                return AppConfig.GetGeneral(clave, valorPorOmision);
            }

            // Una clave que salió del dllconfig: primero la configuración general,
            // luego el dllconfig y al final el valor por omisión.
            string enBase = AppConfig.GetGeneral(clave, string.Empty) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(enBase))
            {
                return enBase;
            }

            string enArchivo = MigracionIniService.LeerDllConfig(clave);
            if (!string.IsNullOrWhiteSpace(enArchivo))
            {
                return enArchivo;
            }

            return valorPorOmision;
        }

        /// <summary>
        /// Como <see cref="Get"/>, pero sin respaldo: la falla de lectura se
        /// propaga para que el llamador pueda volver a intentar.
        /// </summary>
        internal static string GetOLanza(string clave, string valorPorOmision = "")
        {
            ValidarClave(clave);

            // Igual que en Get, una falla deja recordada la caída de la cadena.
            string cs = CadenaActual();
            try
            {
                string valor = Leer(cs, clave, valorPorOmision);
                _caidaHasta.TryRemove(cs, out _);
                return valor;
            }
            catch
            {
                // This records the fall but does not check the window first, so callers of this
                // method always reach the database.
                _caidaHasta[cs] = System.Environment.TickCount64 + VentanaCaidaMs;
                throw;
            }
        }

        /// <summary>
        /// Lee una clave contra una cadena de conexión dada. Lanza al fallar la
        /// lectura: la decisión es de quien llama.
        /// </summary>
        internal static string GetDe(string cadenaConexion, string clave, string valorPorOmision = "")
        {
            ValidarClave(clave);
            // This does not touch _caidaHasta: a failure against an explicit string is never
            // remembered.
            return Leer(cadenaConexion, clave, valorPorOmision);
        }

        private static void ValidarClave(string clave)
        {
            // Una clave que sigue viviendo en el conexion.ini no se lee por aquí.
            if (!ClavesMovidas.Es(clave))
            {
                throw new System.ArgumentException(
                    "La clave «" + clave + "» no salió del conexion.ini: no se lee por ConfigCaja " +
                    "(ver ClavesMovidas).", nameof(clave));
            }
        }

        private static string Leer(string cs, string clave, string valorPorOmision)
        {
            ConfigService cfg = new ConfigService(cs);
            (int? tiendaScope, int? cajaScope) = ConfigService.ContextoScope();

            bool tiene = cfg.TryGetScoped(clave, tiendaScope, cajaScope, out string valor);

            // Only looked up when the key is missing, and never for dllconfig keys. Those keys
            // keep falling back even on a migrated register.
            bool migrada = !tiene && !ClavesMovidas.DelDllConfig.Contains(clave) && EstaMigrada(cfg, cs, cajaScope);

            return LecturaConfigCaja.Decidir(
                tiene,
                valor,
                migrada,
                () => Respaldo(clave, valorPorOmision),
                valorPorOmision);
        }

        /// <summary>
        /// ¿Ya está migrada esta caja en esta cadena? Un resultado positivo se
        /// recuerda por par cadena‑caja.
        /// </summary>
        private static bool EstaMigrada(ConfigService cfg, string cs, int? idCaja)
        {
            // Without a positive register id nothing counts as migrated, so a missing key goes to
            // the fallback.
            if (!idCaja.HasValue || idCaja.Value <= 0)
            {
                return false;
            }

            // The key joins string and register id, so the same register id on another database is
            // checked separately.
            string llave = cs + "|" + idCaja.Value.ToString();
            // Only positive answers are cached. A register not yet migrated is asked again on each
            // read, so migration is picked up without a restart.
            if (_migradas.ContainsKey(llave))
            {
                return true;
            }

            if (!cfg.EstaCajaMigrada(idCaja))
            {
                return false;
            }

            _migradas[llave] = true;
            return true;
        }
    }

}
