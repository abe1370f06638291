using System;
using System.Threading;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// «Hora de la caja» guardada en memoria: se siembra de la configuración general al arrancar y
    /// solo se vuelve a leer de la base de datos con <see cref="Recargar"/> o
    /// <see cref="IntentarRecargar"/>.
    /// </summary>
    internal static class HoraCajaInstantanea
    {
        /// <summary>
        /// Seeded from the general configuration, so a value exists before the database is
        /// reachable; a seed failure leaves SinConfigurar.
        /// </summary>
        private static volatile HoraCajaConfig _actual = SembrarDelConexionIni();

        /// <summary>
        /// La configuración vigente de la hora de esta caja.
        /// Volatile: la leen varios hilos.
        /// </summary>
        public static HoraCajaConfig Actual => _actual;

        /// <summary>
        /// La caja para la que quedó leída <see cref="Actual"/>, o <c>null</c> si todavía no se leyó ninguna.
        /// </summary>
        internal static int? LeidaParaCaja => System.Threading.Volatile.Read(ref _leidaParaCaja) is > 0 and var c ? c : null;

        /// <summary>
        /// 1 while a read failure has already been logged, so repeated failures log a warning only
        /// once and the next success logs the recovery.
        /// </summary>
        private static int _falloAnotado;

        /// <summary>
        /// Caja para la que se leyó <see cref="Actual"/>; <c>0</c> mientras no haya ninguna.
        /// </summary>
        private static int _leidaParaCaja;

        /// <summary>
        /// Vuelve a leer lo configurado en la base de datos y se queda con ello. Si la base de datos
        /// no responde, la instantánea actual se queda como está.
        /// </summary>
        public static void Recargar()
        {
            IntentarRecargar(out _);
        }

        /// <summary>
        /// Igual que <see cref="Recargar"/>, pero indica si se pudo leer la base de datos y, cuando no,
        /// el motivo. La instantánea solo cambia si la lectura se logra.
        /// </summary>
        internal static bool IntentarRecargar(out string motivo)
        {
            // Kept to describe the previous state in messages and to detect whether anything
            // changed.
            var anterior = _actual;

            HoraCajaConfig nuevo;
            // The scope is read before and after the database read; if it changes in between, the
            // box is recorded as 0 because the values may belong to the other box.
            var cajaElegida = CajaDelAlcance();
            try
            {
                nuevo = IxriZo.Core.Configuracion.HoraCajaConfig.Desde(
                    clave => ConfigCaja.GetOLanza(clave, string.Empty));
            }
            catch (Exception ex)
            {
                // Sigue la instantánea anterior; el fallo queda anotado una sola vez.
                motivo = $"no se pudo leer la hora de esta caja en la base de datos ({ex.Message}); " +
                         $"sigue con la que tenía: {Describir(anterior)}.";
                // Exchange makes the warning appear once per run of failures even with concurrent
                // reloads.
                if (Interlocked.Exchange(ref _falloAnotado, 1) == 0)
                    AppLogger.Warn("[HoraCaja] " + motivo);
                return false;
            }

            // Se anota la caja leída solo si el alcance no cambió durante la lectura.
            Volatile.Write(ref _leidaParaCaja, cajaElegida is > 0 and var c && CajaDelAlcance() == c ? c : 0);
            // Written only after a successful read, so readers never see a partial configuration.
            _actual = nuevo;
            motivo = string.Empty;
            if (Interlocked.Exchange(ref _falloAnotado, 0) == 1)
                AppLogger.Info("[HoraCaja] la hora de esta caja se volvió a leer de la base de datos.");
            // Compared with !=, which for a record means value equality; an identical reread logs
            // nothing.
            if (nuevo != anterior)
                AppLogger.Info($"[HoraCaja] la hora de esta caja cambió: antes {Describir(anterior)}; ahora {Describir(nuevo)}.");
            return true;
        }

        /// <summary>
        /// La instantánea de arranque, leída de la configuración general. Si no se puede leer,
        /// <see cref="HoraCajaConfig.SinConfigurar"/>.
        /// </summary>
        private static HoraCajaConfig SembrarDelConexionIni()
        {
            try
            {
                return IxriZo.Core.Configuracion.HoraCajaConfig.Desde(k => AppConfig.GetGeneral(k, string.Empty));
            }
            catch
            {
                return HoraCajaConfig.SinConfigurar;
            }
        }

        /// <summary>
        /// La caja efectiva del alcance de configuración actual, o <c>null</c> si no se puede obtener.
        /// </summary>
        private static int? CajaDelAlcance()
        {
            // Any failure counts as an unknown box, which leaves LeidaParaCaja at null.
            try { return ConfigService.ContextoScope().Item2; }
            catch { return null; }
        }

        /// <summary>
        /// Texto para el registro: qué quedó configurado en la hora de esta caja.
        /// </summary>
        private static string Describir(HoraCajaConfig h)
        {
            string azure = h.AzureHabilitado
                ? $"«Servidor Azure» marcado con {h.AzureHoras.ToString(System.Globalization.CultureInfo.InvariantCulture)} h"
                : "«Servidor Azure» desmarcado";
            string zona = h.ZonaId.Length > 0 ? ", zona " + h.ZonaId : ", sin zona";
            string offset = h.OffsetMinutos is int m
                ? ", desfase " + m.ToString(System.Globalization.CultureInfo.InvariantCulture) + " min"
                : "";
            return azure + zona + offset;
        }
    }
}
