using IxriZo.Core.Sincronizacion;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace IxriZo.Sincronizacion
{
    /// <summary>
    /// Ámbito del trabajo de esquema y datos: mientras está abierto, las conexiones se marcan en el
    /// contexto de sesión para que los triggers de sincronización las reconozcan, siempre que la base
    /// tenga el candado de los catálogos.
    /// </summary>
    public static class EscrituraDeEsquema
    {
        // Nivel de anidamiento del ámbito, propio de cada flujo asíncrono.
        private static readonly AsyncLocal<int> _nivel = new AsyncLocal<int>();

        // Si cada base (servidor|base) tiene el candado de los catálogos.
        private static readonly ConcurrentDictionary<string, bool> _conCandado =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set to 1 once, process-wide, so the warning is logged only on the first failure.
        /// </summary>
        private static int _avisado;
        private sealed class Cierre : IDisposable
        {
            private int _cerrado;
            public void Dispose()
            {
                // A second Dispose of the same handle must not decrement the level again. Math.Max
                // guards against the level going below zero.
                if (Interlocked.Exchange(ref _cerrado, 1) == 1) return;  // idempotente
                _nivel.Value = Math.Max(0, _nivel.Value - 1);
            }
        }

        /// <summary>Abre el ámbito; se cierra al desechar el objeto devuelto.</summary>
        public static IDisposable Abrir()
        {
            // The lock cache is cleared only on the outermost open. Nested scopes reuse what was
            // found, so a lock created mid-job is seen only by the next outermost scope.
            if (_nivel.Value == 0) _conCandado.Clear();              // al arrancar el trabajo: si el candado se creó durante él, toca reexaminar
            _nivel.Value = _nivel.Value + 1;
            return new Cierre();
        }

        /// <summary>True si hay un trabajo de esquema o restauración en curso.</summary>
        public static bool Activa => _nivel.Value > 0;

        /// <summary>
        /// Marca la conexión como del trabajo de esquema si la base tiene el candado de los catálogos.
        /// La existencia del candado se consulta una sola vez por servidor y base.
        /// </summary>
        public static bool MarcarSiHayCandado(SqlConnection cnn)
        {
            if (cnn == null) return false;
            try
            {
                // The key comes from the connection's live data source and current database, so it
                // needs an open connection. A closed one throws InvalidOperationException, which
                // is caught below.
                var clave = cnn.DataSource + "|" + cnn.Database;
                if (!_conCandado.TryGetValue(clave, out bool hayCandado))
                {
                    using (var cmd = new SqlCommand("SELECT CASE WHEN EXISTS (SELECT 1 FROM sys.triggers WHERE name LIKE @p ESCAPE N'\\') THEN 1 ELSE 0 END", cnn))
                    {
                        // Underscores are escaped, so the pattern matches the literal prefix
                        // followed by any suffix.
                        cmd.Parameters.AddWithValue("@p", "TR_SyncCandado_".Replace("_", "\\_") + "%");
                        hayCandado = Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                        // A negative result is cached too. A lock added later is noticed only
                        // after the cache is cleared.
                        _conCandado[clave] = hayCandado;
                    }
                }
                if (!hayCandado) return false;                            // sin candado no hace falta marcar
                using (var cmd = new SqlCommand(SyncCatalogoSql.SqlMarcarMotor, cnn))
                { cmd.ExecuteNonQuery(); return true; }
            }
            catch (Exception ex) when (ex is SqlException || ex is InvalidOperationException)
            {
                // aviso único
                if (Interlocked.Exchange(ref _avisado, 1) == 0)
                    Helpers.AppLogger.Warn($"[{nameof(EscrituraDeEsquema)}] no se pudo marcar la conexión del trabajo de esquema ante el candado de los catálogos; lo que escriba en un catálogo de la central puede rechazarse: {ex.Message}");
                return false;
            }
        }

        /// <summary>Retira la marca antes de devolver la conexión al pool: el contexto de sesión viaja con ella.</summary>
        public static void Desmarcar(SqlConnection cnn)
        {
            try
            {
                // The key must match the one set by SqlMarcarMotor, or the mark stays on pooled
                // connections.
                using (var cmd = new SqlCommand("EXEC sys.sp_set_session_context @key = N'ZaltanexSync', @value = NULL;", cnn))
                    cmd.ExecuteNonQuery();
            }
            catch (Exception ex) when (ex is SqlException || ex is InvalidOperationException)
            { Helpers.AppLogger.Debug($"[{nameof(EscrituraDeEsquema)}] no se pudo quitar la marca: {ex.Message}"); }
        }
    }
}
