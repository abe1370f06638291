/*
 * Keeps system settings in a case-insensitive in-memory cache, scoped by the current store and
 * cash register, and writes changes back through ConfigService. Load must run first, because Get
 * only reads the cache and returns an empty string for anything not loaded. Load prefers the
 * scoped table, picking the register value, then the store value, then the global one. Only when
 * that yields no keys does it read the per-module table, filling gaps from SISTEMA. Set writes at
 * the current scope and updates the cache, so later Gets see the value without a reload.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion
{
    public sealed class SystemConfigService
    {
        private const string MODULO_SISTEMA = "SISTEMA";
        private readonly string _connectionString;

        public SystemConfigService() : this(Sincronizacion.ConexionRouter.CadenaActiva())
        {
        }

        /// <summary>
        /// Filled only by Load and Set. Keys differing only in letter case share one entry.
        /// </summary>
        private readonly Dictionary<string, string> _cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public SystemConfigService(string connectionString)
        {
            _connectionString = connectionString;
        }

        public void Load()
        {
            ConfiguracionSchemaHelper.AsegurarTablas();
            var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var (idTiendaScope, idCajaScope) = ObtenerContextoActual();

            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();

                // OBJECT_ID with type 'U' only matches a user table, so a view or other object
                // with this name counts as missing.
                if (TablaExiste(connection, "ConfiguracionSistemaScope"))
                {
                    using (var command = new SqlCommand(@"
SELECT Clave, Valor
FROM dbo.ConfiguracionSistemaScope
WHERE
    (@IdCaja IS NOT NULL AND IdCaja = @IdCaja)
    OR (@IdTienda IS NOT NULL AND IdCaja IS NULL AND IdTienda = @IdTienda)
    OR (IdCaja IS NULL AND IdTienda IS NULL)
ORDER BY
    CASE
        WHEN @IdCaja IS NOT NULL AND IdCaja = @IdCaja THEN 0
        WHEN @IdTienda IS NOT NULL AND IdCaja IS NULL AND IdTienda = @IdTienda THEN 1
        ELSE 2
    END,
    IdConfiguracionScope DESC", connection))
                    {
                        // A zero or negative id is sent as NULL, so that scope level is skipped
                        // and only global rows, plus the other level if set, can match.
                        command.Parameters.AddWithValue("@IdTienda", idTiendaScope.HasValue && idTiendaScope.Value > 0 ? (object)idTiendaScope.Value : DBNull.Value);
                        command.Parameters.AddWithValue("@IdCaja", idCajaScope.HasValue && idCajaScope.Value > 0 ? (object)idCajaScope.Value : DBNull.Value);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var clave = reader["Clave"]?.ToString() ?? string.Empty;
                                // Rows arrive most specific first, and within a level by highest
                                // IdConfiguracionScope. So the first row seen per key wins. With
                                // register 3, a key set for register 3 and globally takes the
                                // register 3 value.
                                if (string.IsNullOrWhiteSpace(clave) || data.ContainsKey(clave))
                                    continue;

                                var valor = reader["Valor"]?.ToString() ?? string.Empty;
                                data[clave] = valor;
                            }
                        }
                    }
                }

                // The per-module table is read only when the scoped table is missing or gave no
                // rows at all, never to complete a partial scoped result.
                if (data.Count == 0)
                {
                    // Register 3 gives "SISTEMA_CAJA_3". With no register, or an id of 0 or less,
                    // this gives "SISTEMA".
                    var moduloActual = ObtenerModuloActual();

                    using (var command = new SqlCommand(@"
SELECT clave, valor
FROM configuracion_sistema
WHERE modulo = @modulo", connection))
                    {
                        command.Parameters.AddWithValue("@modulo", moduloActual);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var clave = reader["clave"]?.ToString() ?? string.Empty;
                                if (string.IsNullOrWhiteSpace(clave))
                                    continue;

                                var valor = reader["valor"]?.ToString() ?? string.Empty;
                                data[clave] = valor;
                            }
                        }

                        if (!string.Equals(moduloActual, MODULO_SISTEMA, StringComparison.OrdinalIgnoreCase))
                        {
                            // The same command is reused, so its parameter must be cleared before
                            // "@modulo" is added again.
                            command.Parameters.Clear();
                            command.Parameters.AddWithValue("@modulo", MODULO_SISTEMA);
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    var clave = reader["clave"]?.ToString() ?? string.Empty;
                                    // Keys already read for the register's module are kept, and
                                    // SISTEMA only supplies the missing ones.
                                    if (string.IsNullOrWhiteSpace(clave) || data.ContainsKey(clave))
                                        continue;

                                    var valor = reader["valor"]?.ToString() ?? string.Empty;
                                    data[clave] = valor;
                                }
                            }
                        }
                    }
                }
            }

            // The cache is replaced only after every read succeeds. If a query throws, the earlier
            // contents stay in place.
            _cache.Clear();
            foreach (var item in data)
                _cache[item.Key] = item.Value;
        }

        public string Get(string clave)
        {
            if (string.IsNullOrWhiteSpace(clave))
                return string.Empty;

            // An absent key and a stored empty value both come back as an empty string.
            return _cache.TryGetValue(clave, out var valor) ? valor : string.Empty;
        }

        public void Set(string clave, string valor)
        {
            if (string.IsNullOrWhiteSpace(clave))
                throw new ArgumentException("La clave es obligatoria.", nameof(clave));

            ConfigService.InvalidarCache();

            ConfiguracionSchemaHelper.AsegurarTablas();
            // The write uses the same store/register context that Load uses to read.
            var (idTiendaScope, idCajaScope) = ObtenerContextoActual();
            new ConfigService(_connectionString).SetScoped(clave, valor ?? string.Empty, idTiendaScope, idCajaScope);
            // A null value is stored and cached as an empty string.
            _cache[clave] = valor ?? string.Empty;
        }

        private static string ObtenerModuloActual()
        {
            var idCaja = Program.IdCaja;
            if (!idCaja.HasValue || idCaja.Value <= 0)
                return MODULO_SISTEMA;

            return $"{MODULO_SISTEMA}_CAJA_{idCaja.Value}";
        }

        private static bool TablaExiste(SqlConnection connection, string nombreTabla)
        {
            using (var command = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@obj, 'U') IS NULL THEN 0 ELSE 1 END", connection))
            {
                command.Parameters.AddWithValue("@obj", "dbo." + nombreTabla);
                return Convert.ToInt32(command.ExecuteScalar()) == 1;
            }
        }

        private static (int? IdTienda, int? IdCaja) ObtenerContextoActual()
        {
            return ConfigService.ContextoScope();
        }
    }
}
