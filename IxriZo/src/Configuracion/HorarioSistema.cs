using System;
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    internal static class HorarioSistema
    {
        /// <summary>Patrón de fecha corta con que las rejillas muestran una fecha (dd/MM/yyyy).</summary>
        public const string FormatoFechaCorta = IxriZo.Core.Impresion.FormatoFechaDocumento.PatronSoloFecha;

        public static DateTime Ahora()
        {
            return AhoraOffset().DateTime;
        }

        public static string SqlAhora()
        {
            try
            {
                // In local mode the Azure hour shift is never applied to the SQL expression.
                if (Sincronizacion.ConexionRouter.EnModoLocal)
                    return "GETDATE()";

                // A shift of 0 hours gives plain GETDATE() so as not to generate a redundant
                // DATEADD; with 3 it gives DATEADD(HOUR, 3, GETDATE()).
                if (ServidorAzure(out int horas) && horas != 0)
                    return $"DATEADD(HOUR, {horas}, GETDATE())";
            }
            catch
            {
                // Default a GETDATE si no se puede leer la configuración
            }

            return "GETDATE()";
        }

        /// <summary>
        /// La hora del servidor SQL, con el mismo desfase que <see cref="SqlAhora"/>.
        /// Dentro de una transacción se consulta una sola vez y se reutiliza en toda ella,
        /// de modo que todas las comparaciones usan el mismo instante del servidor.
        /// Si la consulta falla se lanza la excepción.
        /// </summary>
        internal static DateTime AhoraServidor(SqlConnection cnn, SqlTransaction? tx = null)
        {
            // Without a transaction every call queries the server again.
            if (tx is null) return LeerAhoraServidor(cnn, null);

            // Keyed weakly on the transaction: the entry disappears when the transaction is
            // collected, and a class wrapper is needed because ConditionalWeakTable only takes
            // reference values.
            if (_horaPorTransaccion.TryGetValue(tx, out var instante))
                return instante.Valor;

            var ahora = LeerAhoraServidor(cnn, tx);
            _horaPorTransaccion.AddOrUpdate(tx, new Instante(ahora));
            return ahora;
        }

        private static DateTime LeerAhoraServidor(SqlConnection cnn, SqlTransaction? tx)
        {
            using var cmd = new SqlCommand("SELECT " + SqlAhora(), cnn, tx)
            {
                CommandTimeout = 10,
            };
            // Any non-DateTime result, NULL included, is turned into an exception so callers never
            // receive a default date.
            return cmd.ExecuteScalar() is DateTime dt
                ? dt
                : throw new InvalidOperationException("El servidor no devolvió la hora del sistema.");
        }

        internal static DateTime AhoraServidor()
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            return AhoraServidor(cnn);
        }

        internal static bool TryAhoraServidor(out DateTime ahora)
        {
            try
            {
                ahora = AhoraServidor();
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[HorarioSistema] no se pudo leer la hora del servidor: " + ex.Message);
                ahora = default;
                return false;
            }
        }

        internal static DateTime AhoraDelServidorOLocal()
        {
            // If the server cannot be read, the local business time calculated by Ahora is used
            // instead.
            return TryAhoraServidor(out var ahora)
                ? ahora
                : Ahora();
        }
        private static readonly ConditionalWeakTable<SqlTransaction, Instante> _horaPorTransaccion = new();

        private sealed class Instante(DateTime valor)
        {
            public DateTime Valor { get; } = valor;
        }

        public static DateTimeOffset AhoraOffset()
        {
            var utc = DateTimeOffset.UtcNow;

            // El desfase de «Servidor Azure» tiene prioridad sobre la zona y el
            // desfase capturado.
            if (ServidorAzure(out int forzadoHoras) && forzadoHoras != 0)
            {
                try { return utc.ToOffset(TimeSpan.FromHours(forzadoHoras)); }
                catch { /* desfase fuera de rango: se sigue por el campo siguiente */ }
            }

            var zona = ZonaDeEstaCaja().Encontrada;
            if (zona != null)
            {
                // The zone accounts for daylight saving time, which the fixed offset below cannot.
                return TimeZoneInfo.ConvertTime(utc, zona);
            }

            if (TryGetOffsetMinutes(out int fallbackOffsetMinutes))
            {
                return utc.ToOffset(TimeSpan.FromMinutes(fallbackOffsetMinutes));
            }

            // With nothing configured, the time falls back to the Windows clock and zone of this
            // computer.
            return DateTimeOffset.Now;
        }

        internal static bool ServidorAzure(out int horas)
        {
            var h = HoraCajaInstantanea.Actual;
            // Hours are reported as 0 when Azure is unchecked, so callers may use the value
            // without checking the result.
            horas = h.AzureHabilitado ? h.AzureHoras : 0;
            return h.AzureHabilitado;
        }

        private sealed record ZonaRecordada(string Valor, Core.Configuracion.ZonaHorariaTienda.Resolucion Resolucion);

        private static ZonaRecordada? _zona;

        internal static Core.Configuracion.ZonaHorariaTienda.Resolucion ZonaDeEstaCaja()
        {
            var id = HoraCajaInstantanea.Actual.ZonaId;

            // Cached by zone ID with an ordinal comparison; the zone is resolved again and the
            // warning logged again only when the configured ID changes, and a concurrent race at
            // most resolves twice.
            var anterior = _zona;
            if (anterior != null && string.Equals(anterior.Valor, id, StringComparison.Ordinal))
            {
                return anterior.Resolucion;
            }

            // Resuelve el ID de zona guardado con las zonas de esta computadora.
            Core.Configuracion.ZonaHorariaTienda.Resolucion resolucion =
                Core.Configuracion.ZonaHorariaTienda.Resolver(id, Core.Configuracion.ZonaHorariaTienda.BuscarEnEstaComputadora);

            _zona = new ZonaRecordada(id, resolucion);

            // Si la zona no se resuelve, AhoraOffset sigue con el desfase capturado
            // o con la hora de Windows; el aviso solo va al registro.
            if (!resolucion.Resuelta)
            {
                AppLogger.Warn($"[HorarioSistema] {resolucion.Motivo} " +
                    "Esta caja fecha con el desfase capturado o con la hora de Windows de esta computadora.");
            }

            return resolucion;
        }

        /// <summary>
        /// Expresión SQL que devuelve la hora actual del servidor SIN aplicarle el
        /// desfase de Azure: GETDATE() puro del servidor.
        /// </summary>
        internal static string SqlRelojCrudoServidor()
        {
            return "GETDATE()";
        }

        /// <summary>
        /// Desfase del servidor SQL respecto de UTC, en minutos (negativo en zonas occidentales),
        /// o <c>null</c> si no se pudo leer.
        /// </summary>
        internal static int? MinutosDelServidorSql()
        {
            try
            {
                using var cnn =
                    IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT DATEDIFF(MINUTE, GETUTCDATE(), GETDATE())", cnn)
                { CommandTimeout = 10 };
                var raw = cmd.ExecuteScalar();
                // DATEDIFF in minutes between the server's local and UTC time; for example UTC-6
                // gives -360.
                return raw is null or System.DBNull
                    ? null
                    : Convert.ToInt32(raw, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[HorarioSistema] no se pudo leer la hora del servidor SQL: " + ex.Message);
                return null;
            }
        }

        private static bool TryGetOffsetMinutes(out int offsetMinutes)
        {
            var m = HoraCajaInstantanea.Actual.OffsetMinutos;
            // Returns false when no offset was captured, so an explicit offset of 0 still counts
            // as configured.
            offsetMinutes = m ?? 0;
            return m != null;
        }
    }
}
