using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.CFDI
{
    /// <summary>
    /// CFDI 4.0 + complemento de pago 2.0 — el store lee una UNICA fuente de verdad: la tabla
    /// configuracion_sistema.
    ///
    /// Esquema de modulo:
    ///   - modulo = 'CFDI'                 → datos fiscales generales aplicables a todas las cajas.
    ///   - modulo = 'CFDI_CAJA_{idCaja}'   → ajustes particulares de una caja.
    ///
    /// Get(clave) resuelve primero la caja actual y, si no existe, cae a CFDI.
    /// </summary>
    public static class CfdiConfigStore
    {
        public const string ModuloGlobal = "CFDI";

        /// <summary>
        /// Snapshot lifetime is 10,000 ms, measured with Environment.TickCount64. A change made by
        /// another process can therefore take up to 10 seconds to be seen here.
        /// </summary>
        private const long InstantaneaTtlMs = 10000L;

        public static string ModuloCaja(int idCaja) => $"CFDI_CAJA_{idCaja}";

        /// <summary>
        /// Null when there is no IdCaja or it is zero or negative, so Get falls back to the global
        /// CFDI module.
        /// </summary>
        public static int? CajaActual
        {
            get
            {
                if (!Program.IdCaja.HasValue || Program.IdCaja.Value <= 0) return null;
                return Program.IdCaja.Value;
            }
        }

        public static void ComprobarLectura()
        {
            using (var cn = SqlConnectionFactory.OpenNew())
            using (var cmd = new SqlCommand("SELECT TOP 1 1 FROM configuracion_sistema", cn))
                cmd.ExecuteScalar();
        }

        /// <summary>
        /// Returns defaultValue when the key is missing, when the stored value is NULL, or when
        /// both the snapshot and the live read fail. It never throws.
        /// </summary>
        public static string Get(string clave, string defaultValue = "", int? idCaja = null)
        {
            try
            {
                // Antes de leer: que el esquema ya exista. AsegurarTablas es idempotente.
                ConfiguracionSchemaHelper.AsegurarTablas();
                idCaja ??= CajaActual;
                // With no register, both @moduloCaja and @moduloGlobal end up as 'CFDI', and only
                // global rows are considered.
                string modulo = idCaja.HasValue ? ModuloCaja(idCaja.Value) : ModuloGlobal;

                // A true result ends the lookup even when the key is absent. In that case valor is
                // null and the default is returned without a live query.
                if (DeInstantanea(clave, modulo, out string? desdeInstantanea))
                    return desdeInstantanea ?? defaultValue;

                // RESPALDO: si la instantánea no se pudo usar, se lee en vivo; si también falla,
                // se conserva el default.
                using var cn = SqlConnectionFactory.OpenNew();
                // TOP 1 with the register module ordered first (0) gives the register row
                // precedence over the global row.
                using var cmd = new SqlCommand(@"
SELECT TOP 1 valor
FROM configuracion_sistema
WHERE clave = @clave AND modulo IN (@moduloCaja, @moduloGlobal)
ORDER BY CASE WHEN modulo = @moduloCaja THEN 0 ELSE 1 END", cn);
                cmd.Parameters.AddWithValue("@clave", clave);
                cmd.Parameters.AddWithValue("@moduloCaja", modulo);
                cmd.Parameters.AddWithValue("@moduloGlobal", ModuloGlobal);
                var value = cmd.ExecuteScalar();
                return value != null && value != DBNull.Value ? value.ToString() ?? defaultValue : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        private static readonly ConcurrentDictionary<string, Instantanea> _instantaneas = new();

        private sealed class Instantanea
        {
            public required Dictionary<string, string?> Valores { get; init; }
            public required HashSet<string> Largos { get; init; }
            public required long Vence { get; init; }
        }

        internal static void InvalidarCache() => _instantaneas.Clear();

        // Tope de lo que guarda la instantánea; más allá la fila se marca en Largos y se lee en vivo.
        private const int LargoMaximoInstantanea = 4000;

        /// <summary>
        /// Intenta despachar la lectura desde la instantánea local de <c>configuracion_sistema</c>.
        /// Devuelve false (y el caller cae al SQL en vivo) cuando la clave es vacía, tiene espacios
        /// alrededor o caracteres fuera de ASCII, cuando la instantánea no se pudo leer, o cuando el
        /// valor excede <see cref="LargoMaximoInstantanea"/> caracteres.
        /// </summary>
        private static bool DeInstantanea(string clave, string moduloCaja, out string? valor)
        {
            valor = null;
            // Claves vacías, con espacios alrededor o fuera de ASCII se leen en vivo.
            if (string.IsNullOrEmpty(clave) || clave.Length != clave.Trim().Length)
                return false;
            foreach (char c in clave)
            {
                if (c > 127)
                    return false;
            }

            // Llave por sucursal: sin esto, cambiar de sucursal dejaba sirviendo los datos
            // fiscales de la anterior hasta que venciera la instantánea.
            string llave = ConexionRouter.CadenaActiva() + "|" + moduloCaja;

            // A snapshot is rebuilt when it is missing or expired. Concurrent callers may rebuild
            // it at the same time; the last write to the dictionary wins.
            if (!_instantaneas.TryGetValue(llave, out var fotografia) ||
                Environment.TickCount64 >= fotografia.Vence)
            {
                try
                {
                    // Se lee primero el global y después la caja, para que la caja pise al global.
                    var valores = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                    // Keys whose value is longer than LargoMaximoInstantanea. Both sets ignore
                    // case, so "Rfc" and "RFC" are treated as the same key.
                    var largos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // The ordering here is the reverse of Get's live query. Register rows come
                    // last (1) so they overwrite global rows as the reader loops. Changing either
                    // ORDER BY breaks register-over-global precedence.
                    string Sql = $@"
SELECT clave,
       CASE WHEN LEN(valor) > {LargoMaximoInstantanea} THEN NULL ELSE valor END,
       CASE WHEN LEN(valor) > {LargoMaximoInstantanea} THEN 1 ELSE 0 END
FROM configuracion_sistema
WHERE modulo IN (@moduloCaja, @moduloGlobal)
ORDER BY CASE WHEN modulo = @moduloCaja THEN 1 ELSE 0 END";
                    using (var cn = SqlConnectionFactory.OpenNew())
                    using (var cmd = new SqlCommand(Sql, cn))
                    {
                        cmd.Parameters.AddWithValue("@moduloCaja", moduloCaja);
                        cmd.Parameters.AddWithValue("@moduloGlobal", ModuloGlobal);
                        using var dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            string actual = dr.GetString(0);
                            // A long register value also removes a short global value for the same
                            // key. That forces a live read, which then returns the register row.
                            if (Convert.ToInt32(dr.GetValue(2)) == 1)
                            {
                                // Valor demasiado largo: se marca para leerlo en vivo.
                                largos.Add(actual);
                                valores.Remove(actual);
                            }
                            else
                            {
                                // A short register value clears a long global mark, so the key is
                                // answered from the snapshot again.
                                largos.Remove(actual);
                                // A NULL value is stored as null, so Get returns the default for
                                // it.
                                valores[actual] = dr.IsDBNull(1) ? null : dr.GetString(1);
                            }
                        }
                        // Example: built at tick 50,000, the snapshot expires at tick 60,000.
                        fotografia = new Instantanea { Valores = valores, Largos = largos, Vence = Environment.TickCount64 + InstantaneaTtlMs };
                        _instantaneas[llave] = fotografia;
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("[CfdiConfigStore] instantánea: " + ex.Message);
                    return false;   // red hacia la sucursal caída → SQL en vivo
                }
            }

            // Truncada: hay que leer en vivo.
            if (fotografia.Largos.Contains(clave))
                return false;

            // Una fila presente con valor vacío gana; si la clave no está, se devuelve null
            // y el caller usa su default.
            fotografia.Valores.TryGetValue(clave, out valor);
            return true;
        }

        /// <summary>
        /// Helper para escribir un valor en configuracion_sistema. Por default usa modulo = 'CFDI'
        /// (global) salvo que el caller pase un idCaja para escribir en CFDI_CAJA_{idCaja}.
        /// </summary>
        public static void Set(string clave, string valor, string descripcion, int? idCaja)
        {
            // valor is passed through as is; GuardarVarios stores null as an empty string.
            GuardarVarios(new[] { (clave, valor, descripcion) }, idCaja);
        }

        /// <summary>
        /// PUNTO ÚNICO DE ESCRITURA de la configuración CFDI: guarda varias claves en una sola
        /// transacción.
        /// </summary>
        public static void GuardarVarios(IReadOnlyList<(string Clave, string? Valor, string Descripcion)> claves, int? idCaja)
        {
            ConfiguracionSchemaHelper.AsegurarTablas();
            // The cache is invalidated both before and after the write. Readers that refill it
            // while the write is in progress are cleared again once it finishes.
            ConfigService.InvalidarCache();
            string modulo = idCaja.HasValue ? ModuloCaja(idCaja.Value) : ModuloGlobal;

            string sql = @"
MERGE configuracion_sistema AS target
USING (SELECT @modulo AS modulo, @clave AS clave) AS source
ON target.modulo = source.modulo AND target.clave = source.clave
WHEN MATCHED THEN
    UPDATE SET valor = @valor, descripcion = @descripcion, fecha_modificacion = " + HorarioSistema.SqlAhora() + @"
WHEN NOT MATCHED THEN
    INSERT (modulo, clave, valor, descripcion)
    VALUES (@modulo, @clave, @valor, @descripcion);";

            using var cn = SqlConnectionFactory.OpenNew();
            using var tx = cn.BeginTransaction();
            try
            {
                foreach (var (clave, valorRaw, descripcion) in claves)
                {
                    // A null value is stored as an empty string. An empty register row still wins
                    // over the global value, so it does not restore the fallback.
                    string valor = valorRaw ?? string.Empty;
                    using var cmd = new SqlCommand(sql, cn, tx);
                    cmd.Parameters.AddWithValue("@modulo", modulo);
                    cmd.Parameters.AddWithValue("@clave", clave);
                    cmd.Parameters.AddWithValue("@valor", valor);
                    cmd.Parameters.AddWithValue("@descripcion", descripcion ?? string.Empty);
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            catch
            {
                // A failed rollback is swallowed so that the original exception is the one
                // rethrown.
                try { tx.Rollback(); } catch { }
                throw;
            }
            finally
            {
                ConfigService.InvalidarCache();
            }
        }

        /// <summary>
        /// Limpia todos los registros de la caja indicada en la tabla configuracion_sistema.
        /// Se usa cuando se elimina la caja para no dejar configuraciones huérfanas.
        /// </summary>
        public static void EliminarConfigCaja(int idCaja)
        {
            // Errors are swallowed. The caller cannot tell whether the register's rows were
            // actually deleted.
            ConfigService.InvalidarCache();
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand("DELETE FROM configuracion_sistema WHERE modulo = @m", cn);
                cmd.Parameters.AddWithValue("@m", ModuloCaja(idCaja));
                cmd.ExecuteNonQuery();
            }
            catch
            {
                // Silencio: si falla limpiar no debe impedir borrar la caja.
            }
        }

        /// <summary>
        /// Determina si una caja ya tiene configuración específica de CFDI guardada.
        /// </summary>
        public static bool ExisteConfigCaja(int idCaja)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    "SELECT COUNT(1) FROM configuracion_sistema WHERE modulo = @m",
                    cn);
                cmd.Parameters.AddWithValue("@m", ModuloCaja(idCaja));
                // Returns false both when no rows exist and when the query fails.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
