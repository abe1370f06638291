/*
 * Decides whether a customer counts as the anonymous counter customer, and stores each customer's
 * fixed-discount rules. EsAnonimo treats non-positive ids as anonymous. For any other id it passes
 * the configured default customer id and the customer's name from dbo.Clientes to
 * PuntosCalculo.ClienteAcumula. DescuentoClienteRepo checks once whether dbo.ClienteDescuento
 * exists and caches each customer's rules under a shared lock. Guardar replaces a customer's rules
 * in one transaction and then clears both the cache and the existence flag. Read paths turn
 * failures into empty results, while Guardar rethrows after rolling back.
 */
using System;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Clientes;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Clientes
{
    /// <summary>
    /// Bootstrap mínimo de Clientes: detección del anónimo y del predeterminado.
    /// El cliente de mostrador es configurable. Reconocimiento por id (frontera) y por nombre
    /// que NO acumula (red de datos existentes).
    /// </summary>
    public static class ClienteMostrador
    {
        /// <summary>¿Es anónimo? Por id (frontera) o por nombre que no acumula
        /// (cubre el punto/anónimo aunque se sintetice otro id).</summary>
        public static bool EsAnonimo(int idCliente, SqlTransaction trx = null)
        {
            // Ids of zero or below are anonymous without touching configuration or the database.
            if (idCliente <= 0) return true;
            try
            {
                // A customer is anonymous when it does not accumulate points. Any exception here
                // also answers true.
                return !PuntosCalculo.ClienteAcumula(idCliente, ClientePredeterminado(), NombreDe(idCliente, trx), true);
            }
            catch (Exception ex) { AppLogger.Debug("[ClienteMostrador] " + ex.Message); return true; }
        }

        /// <summary>
        /// Returns 0 when no valid positive default is configured.
        /// </summary>
        public static int IdPredeterminado() => ClientePredeterminado();

        private static int ClientePredeterminado()
        {
            try
            {
                // A missing key becomes an empty string, which fails to parse and yields 0. For
                // example, " 15 " trims to "15" and returns 15, while "-3" or "abc" returns 0.
                var s = (new ConfigService().Get("CLI_CLIENTE_PREDETERMINADO") ?? string.Empty).Trim();
                return int.TryParse(s, out var i) && i > 0 ? i : 0; // 0 = sin predeterminado
            }
            catch { return 0; }
        }

        private static string NombreDe(int idCliente, SqlTransaction trx)
        {
            try
            {
                // With a transaction, the query runs on that transaction's connection, so it is
                // not blocked by locks the caller holds and can see the caller's uncommitted rows.
                if (trx != null)
                {
                    using var q = new SqlCommand("SELECT ISNULL(Nombre,'') FROM dbo.Clientes WHERE IdCliente = @id", trx.Connection, trx);
                    q.Parameters.AddWithValue("@id", idCliente);
                    // When no row matches, ExecuteScalar returns null, which becomes an empty
                    // string. ISNULL in the query handles a NULL name.
                    return Convert.ToString(q.ExecuteScalar() ?? string.Empty) ?? string.Empty;
                }
                using var cn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand("SELECT ISNULL(Nombre,'') FROM dbo.Clientes WHERE IdCliente = @id", cn);
                cmd.Parameters.AddWithValue("@id", idCliente);
                return Convert.ToString(cmd.ExecuteScalar() ?? string.Empty) ?? string.Empty;
            }
            catch { return string.Empty; }
        }
    }

    /// <summary>
    /// Persistencia de las reglas de descuento fijo por cliente. FALLA-CERRADO: si la
    /// tabla no existe o la consulta falla, se trata como SIN reglas descuento 0% (no
    /// bloquea ventas, no crea tablas).
    /// </summary>
    public static class DescuentoClienteRepo
    {
        /// <summary>
        /// Guards _cache and the reset in Invalidar. Disponible reads and writes _disponible
        /// without taking the lock.
        /// </summary>
        private static readonly object _lock = new();
        private static readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<ReglaDescuentoCliente>> _cache = new();
        /// <summary>
        /// Null means not checked yet. A failed check is cached as false until Invalidar clears it.
        /// </summary>
        private static bool? _disponible;

        /// <summary>¿Existe la tabla de reglas por cliente? Cacheado; falla-cerrado.</summary>
        public static bool Disponible()
        {
            if (_disponible.HasValue) return _disponible.Value;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(N'dbo.ClienteDescuento',N'U') IS NULL THEN 0 ELSE 1 END", cnn);
                // OBJECT_ID with type 'U' is NULL unless a user table with that name exists.
                _disponible = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[DescuentoClienteRepo.Disponible] " + ex.Message);
                _disponible = false;
            }
            return _disponible.Value;
        }

        /// <summary>Invalida la caché (tras guardar reglas).</summary>
        public static void Invalidar()
        {
            // Also resets _disponible, so the next call checks again whether the table exists.
            lock (_lock) { _cache.Clear(); _disponible = null; }
        }

        /// <summary>
        /// Lee las reglas activas del cliente (abre su propia conexión). FALLA-CERRADO:
        /// cualquier error devuelve vacío + falloConsulta=true. Cachea.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<ReglaDescuentoCliente> Leer(int idCliente, out bool falloConsulta)
        {
            falloConsulta = false;
            // A non-positive id or a missing table returns empty with falloConsulta left false.
            // Only a query error sets it true.
            if (idCliente <= 0 || !Disponible())
                return Array.Empty<ReglaDescuentoCliente>();
            lock (_lock)
            {
                // The cached list is returned as is, typed as read-only.
                if (_cache.TryGetValue(idCliente, out var hit))
                    return hit;
            }
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                var lista = Leer(cnn, null, idCliente, out falloConsulta);
                if (!falloConsulta)
                {
                    // Only successful reads are cached, so a failed query is retried on the next
                    // call. The cache keeps its own copy of the list rather than the instance
                    // returned to the caller.
                    lock (_lock) _cache[idCliente] = new System.Collections.Generic.List<ReglaDescuentoCliente>(lista);
                }
                return lista;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[DescuentoClienteRepo.Leer] " + ex.Message);
                falloConsulta = true;
                return Array.Empty<ReglaDescuentoCliente>();
            }
        }

        /// <summary>Lee con una conexión/transacción existente (flujo de venta). No cachea.</summary>
        public static System.Collections.Generic.List<ReglaDescuentoCliente> Leer(
            Microsoft.Data.SqlClient.SqlConnection cnn, Microsoft.Data.SqlClient.SqlTransaction trx,
            int idCliente, out bool falloConsulta)
        {
            falloConsulta = false;
            var lista = new System.Collections.Generic.List<ReglaDescuentoCliente>();
            // A null connection or non-positive id gives an empty list without flagging a failure.
            if (cnn == null || idCliente <= 0) return lista;
            try
            {
                // A NULL Activo counts as active, and NULL columns get defaults. Ordering by id
                // keeps rules in insertion order.
                const string sql = "SELECT IdClienteDescuento, ISNULL(Ambito,''), ISNULL(IdAmbito,0), ISNULL(Porcentaje,0) " +
                                   "FROM dbo.ClienteDescuento WHERE IdCliente = @c AND ISNULL(Activo,1) = 1 " +
                                   "ORDER BY IdClienteDescuento";
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cnn, trx);
                cmd.Parameters.AddWithValue("@c", idCliente);
                using var rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    var amb = DeTexto(rdr.GetString(1));
                    // Rows whose scope text is not recognised are skipped instead of failing the
                    // read.
                    if (amb == AmbitoDescuento.Ninguno) continue;
                    lista.Add(new ReglaDescuentoCliente(rdr.GetInt32(0), amb, rdr.GetInt32(2), rdr.GetDecimal(3)));
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[DescuentoClienteRepo.Leer] " + ex.Message);
                // Rows read before the error stay in the returned list, so the list can be partial
                // when falloConsulta is true.
                falloConsulta = true;
            }
            return lista;
        }

        /// <summary>
        /// Reemplaza las reglas del cliente: desactiva las activas previas y crea las que
        /// vengan en la lista (Porcentaje normalizado, Activo=1).
        /// </summary>
        public static void Guardar(int idCliente, System.Collections.Generic.IEnumerable<ReglaDescuentoCliente> reglas)
        {
            if (idCliente <= 0) return;
            // There is no Disponible check here. If the table is missing, the exception propagates
            // after rollback.
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                // Earlier rules are kept as inactive rows rather than deleted.
                using (var cmdOff = new Microsoft.Data.SqlClient.SqlCommand(
                    "UPDATE dbo.ClienteDescuento SET Activo = 0 WHERE IdCliente = @c AND ISNULL(Activo,1) = 1", cnn, trx))
                {
                    cmdOff.Parameters.AddWithValue("@c", idCliente);
                    cmdOff.ExecuteNonQuery();
                }
                foreach (var r in reglas ?? Array.Empty<ReglaDescuentoCliente>())
                {
                    // Rules with scope Ninguno or General, or without a positive target id, are
                    // not stored. Passing only such rules leaves the customer with no active
                    // rules.
                    if (r.Ambito == AmbitoDescuento.Ninguno || r.Ambito == AmbitoDescuento.General || r.IdAmbito <= 0) continue;
                    // The stored percentage is whatever DescuentoClienteArticulo.Normalizar
                    // returns for the rule's value.
                    var pct = DescuentoClienteArticulo.Normalizar(r.Porcentaje);
                    using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                        "INSERT INTO dbo.ClienteDescuento (IdCliente, Ambito, IdAmbito, Porcentaje, Activo) " +
                        "VALUES (@c, @a, @i, @p, 1)", cnn, trx);
                    cmd.Parameters.AddWithValue("@c", idCliente);
                    cmd.Parameters.AddWithValue("@a", Texto(r.Ambito));
                    cmd.Parameters.AddWithValue("@i", r.IdAmbito);
                    cmd.Parameters.AddWithValue("@p", pct);
                    cmd.ExecuteNonQuery();
                }
                // The commit happens after every insert, so a failure anywhere also undoes the
                // deactivation. The finally block clears the cache whether the save succeeds or
                // fails.
                trx.Commit();
            }
            catch { try { trx.Rollback(); } catch { } throw; }
            finally { Invalidar(); }
        }

        /// <summary>
        /// The stored scope names read back through DeTexto. General and Ninguno map to an empty
        /// string, which DeTexto turns into Ninguno.
        /// </summary>
        public static string Texto(AmbitoDescuento a) => a switch
        {
            AmbitoDescuento.Categoria => "Categoria",
            AmbitoDescuento.Familia   => "Familia",
            AmbitoDescuento.Subfamilia=> "Subfamilia",
            AmbitoDescuento.Articulo  => "Articulo",
            _ => string.Empty,
        };

        /// <summary>
        /// Matching trims the input and ignores case, and accepts accented spellings. For example,
        /// " artículo " gives Articulo, and "General" or an empty value gives Ninguno.
        /// </summary>
        public static AmbitoDescuento DeTexto(string s)
        {
            var v = (s ?? string.Empty).Trim();
            if (v.Equals("Articulo", StringComparison.OrdinalIgnoreCase) || v.Equals("Artículo", StringComparison.OrdinalIgnoreCase)) return AmbitoDescuento.Articulo;
            if (v.Equals("Subfamilia", StringComparison.OrdinalIgnoreCase) || v.Equals("SubFamilia", StringComparison.OrdinalIgnoreCase)) return AmbitoDescuento.Subfamilia;
            if (v.Equals("Familia", StringComparison.OrdinalIgnoreCase)) return AmbitoDescuento.Familia;
            if (v.Equals("Categoria", StringComparison.OrdinalIgnoreCase) || v.Equals("Categoría", StringComparison.OrdinalIgnoreCase)) return AmbitoDescuento.Categoria;
            return AmbitoDescuento.Ninguno;
        }
    }

    /// <summary>Rechazo controlado de una devolución que abona saldo a un cliente.</summary>
    internal sealed class DevolucionSaldoRechazadaException : Exception
    {
        /// <summary>
        /// The message passed in carries the reason for the rejection.
        /// </summary>
        public DevolucionSaldoRechazadaException(string motivo) : base(motivo) { }
    }
}
