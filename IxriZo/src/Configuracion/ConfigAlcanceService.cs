/*
 * Reads the configuration rows for a set of keys, hands them to AlcanceConfiguracion to plan a
 * change, and then carries out that plan in SQL inside a transaction. Leer gathers the state,
 * which is the scope-table rows, the base-table values and the caja catalog. Aplicar, CopiarACajas
 * and GuardarSinPreguntar read it under update locks, so it cannot change before Escribir deletes
 * the retired rows and upserts the new ones. Each write is first queued for replication when
 * SyncConfiguracionService asks for it, and every saved key also gets an audit entry in the same
 * transaction. AplicarGlobales skips the planner: it writes the base table and clears every scope
 * row of the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Lee y escribe la configuración por alcance (caja, tienda, todas las cajas) en
    /// <c>dbo.ConfiguracionSistemaScope</c>, con el plan que arma <see cref="AlcanceConfiguracion"/>;
    /// las escrituras globales van a la tabla base <c>dbo.ConfiguracionSistema</c>.
    /// </summary>
    internal static class ConfigAlcanceService
    {
        // Lugar del renglón que se encola para la réplica (los de ConfigService).
        private const byte LugarAlcance = 1;
        private const byte LugarBase = 2;

        /// <summary>Dónde escribe una escritura global.</summary>
        internal enum ModoGlobal
        {
            /// <summary>En la tabla base, quitando los renglones de tienda/caja de la clave.</summary>
            TablaBase,
        }

        /// <summary>Un valor que se escribe para todas las cajas; <c>Oculta</c> no deja el valor en el rastro.</summary>
        internal sealed record EscrituraGlobal(string Clave, string Valor, ModoGlobal Modo, bool Oculta = false);

        /// <summary>Lo que hay en la base para las claves pedidas: filas por alcance, valores base y cajas.</summary>
        internal sealed class EstadoConfig
        {
            /// <summary>
            /// Scope-table rows whose trimmed key was requested. Each row keeps its key as stored,
            /// untrimmed, and keeps a NULL value as null.
            /// </summary>
            public List<AlcanceConfiguracion.Fila> Filas { get; } = new List<AlcanceConfiguracion.Fila>();
            /// <summary>
            /// Base-table values keyed by trimmed key with case-insensitive lookup; a NULL value is
            /// stored as an empty string.
            /// </summary>
            public Dictionary<string, string> ValoresBase { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Only cajas whose IdTienda is positive appear here. Cajas without a tienda are still
            /// listed in Cajas.
            /// </summary>
            public Dictionary<int, int> TiendaDeCaja { get; } = new Dictionary<int, int>();
            public HashSet<int> Cajas { get; } = new HashSet<int>();
        }

        /// <summary>
        /// Lee las filas de <paramref name="claves"/>; con <paramref name="bloquear"/> las deja
        /// bloqueadas hasta el fin de la transacción. Sin <paramref name="incluirGlobal"/> no lee la tabla base.
        /// </summary>
        internal static EstadoConfig Leer(SqlConnection cnn, SqlTransaction trx, IEnumerable<string> claves,
            bool bloquear = false, bool incluirGlobal = true)
        {
            // Requested keys are trimmed, nulls are dropped and duplicates collapse
            // case-insensitively. A null list gives an empty set, so no rows match, but both
            // tables are still scanned and the catalog is still listed.
            var pedidas = new HashSet<string>((claves ?? Enumerable.Empty<string>()).Where(c => c != null).Select(c => c.Trim()),
                StringComparer.OrdinalIgnoreCase);
            var estado = new EstadoConfig();
            // The SELECTs have no WHERE clause and filter in the loop, so with bloquear the lock
            // hint covers every row read, not only the requested keys, until the transaction ends.
            string candado = bloquear ? " WITH (UPDLOCK, HOLDLOCK)" : string.Empty;

            using (var cmd = new SqlCommand("SELECT IdConfiguracionScope, Clave, Valor, IdTienda, IdCaja FROM dbo.ConfiguracionSistemaScope" + candado, cnn, trx))
            using (var rd = cmd.ExecuteReader())
            {
                while (rd.Read())
                {
                    string clave = rd.GetString(1);
                    // The trim applies only to the comparison, so " X " and "x" both match a
                    // request for "X".
                    if (!pedidas.Contains(clave.Trim())) continue;
                    estado.Filas.Add(new AlcanceConfiguracion.Fila(Convert.ToInt32(rd.GetValue(0)), clave,
                        rd.IsDBNull(2) ? null : rd.GetString(2),
                        rd.IsDBNull(3) ? null : Convert.ToInt32(rd.GetValue(3)),
                        rd.IsDBNull(4) ? null : Convert.ToInt32(rd.GetValue(4))));
                }
            }

            if (incluirGlobal)
            {
                using var cmd = new SqlCommand("SELECT Clave, Valor FROM dbo.ConfiguracionSistema" + candado, cnn, trx);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    string clave = rd.GetString(0);
                    // If two stored keys trim to the same text, the last row read overwrites the
                    // earlier one.
                    if (pedidas.Contains(clave.Trim())) estado.ValoresBase[clave.Trim()] = rd.IsDBNull(1) ? string.Empty : rd.GetString(1);
                }
            }

            foreach (CajaDelCatalogo caja in CatalogoCajas.Listar(cnn, trx, false, out _))
            {
                estado.Cajas.Add(caja.IdCaja);
                // The pattern test skips a null or zero tienda, so such a caja counts as existing
                // but has no tienda.
                if (caja.IdTienda is int t && t > 0) estado.TiendaDeCaja[caja.IdCaja] = t;
            }
            return estado;
        }

        /// <summary>
        /// Planea y escribe la captura con el alcance dado dentro de la transacción del llamante. Un plan
        /// rechazado no escribe nada. Los valores de <paramref name="clavesSecretas"/> no quedan en el rastro.
        /// </summary>
        internal static AlcanceConfiguracion.Plan Aplicar(SqlConnection cnn, SqlTransaction trx,
            IEnumerable<KeyValuePair<string, string>> captura, AlcanceConfiguracion.Alcance alcance,
            int? idTienda, int? idCaja, string origen, ISet<string> clavesSecretas)
        {
            // The capture is materialized once because it is enumerated twice: once for its keys
            // and once by Planear.
            var lista = (captura ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToList();
            // Reading with locks inside the caller's transaction keeps the planned rows unchanged
            // until the writes below commit or roll back.
            EstadoConfig estado = Leer(cnn, trx, lista.Select(p => p.Key), bloquear: true);
            AlcanceConfiguracion.Plan plan = AlcanceConfiguracion.Planear(lista, idTienda, idCaja, alcance,
                estado.Filas, estado.ValoresBase, estado.TiendaDeCaja, estado.Cajas);
            // A rejected plan or one with no changes writes nothing. The plan is still returned so
            // the caller decides whether to commit or roll back.
            if (!plan.Rechazado && plan.HayCambios)
                Escribir(cnn, trx, plan, AlcanceConfiguracion.DescribirAlcance(alcance, idTienda, idCaja), origen, clavesSecretas);
            return plan;
        }

        /// <summary>
        /// Escribe los valores globales en la tabla base y quita los renglones de tienda/caja de cada
        /// clave, para que el valor nuevo rija en todas las cajas. Devuelve cuántos escribió.
        /// </summary>
        internal static int AplicarGlobales(SqlConnection cnn, SqlTransaction trx,
            IEnumerable<EscrituraGlobal> globales, string nombreDestino)
        {
            int escritas = 0;
            // Whether to queue for replication is decided once per call from the connection
            // string, not once per key.
            bool encolar = SyncConfiguracionService.DebeEncolar(cnn.ConnectionString);
            foreach (EscrituraGlobal g in globales ?? Enumerable.Empty<EscrituraGlobal>())
            {
                if (string.IsNullOrWhiteSpace(g.Clave)) continue;
                if (encolar)
                {
                    // The previous base value is read before the upsert below; read afterwards,
                    // the queue entry would record the new value as the old one.
                    var (existia, anterior) = SyncConfiguracionService.LeerLugar(cnn, trx, LugarBase, g.Clave, null, null);
                    SyncConfiguracionService.Encolar(cnn, trx, new SyncConfiguracionService.Entrada(LugarBase, g.Clave, null, null,
                        g.Valor, false, existia, anterior, g.Oculta,
                        SubidaConfig.TextoCambio(g.Clave, existia, anterior, false, g.Valor, "global (tabla base)",
                            SubidaConfig.EsSecreto(g.Clave, g.Oculta, anterior, g.Valor)), nombreDestino));
                    // Each scope row of the key is queued with a null new value and its current
                    // value, before the DELETE below removes it.
                    foreach (var (t, c, valor) in SyncConfiguracionService.RenglonesDeClave(cnn, trx, g.Clave))
                        SyncConfiguracionService.Encolar(cnn, trx, new SyncConfiguracionService.Entrada(LugarAlcance, g.Clave, t, c,
                            null, true, true, valor, g.Oculta, null, nombreDestino));
                }

                // UPDLOCK and HOLDLOCK on the existence check stop two writers from both seeing no
                // row and both inserting. The final DELETE clears every tienda and caja override,
                // so the base value applies everywhere.
                using (var cmd = new SqlCommand(@"
IF EXISTS (SELECT 1 FROM dbo.ConfiguracionSistema WITH (UPDLOCK, HOLDLOCK) WHERE Clave = @Clave)
    UPDATE dbo.ConfiguracionSistema SET Valor = @Valor WHERE Clave = @Clave;
ELSE
    INSERT INTO dbo.ConfiguracionSistema (Clave, Valor) VALUES (@Clave, @Valor);
DELETE FROM dbo.ConfiguracionSistemaScope WHERE Clave = @Clave;", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@Clave", g.Clave);
                    cmd.Parameters.AddWithValue("@Valor", g.Valor ?? string.Empty);
                    cmd.ExecuteNonQuery();
                }

                // When Oculta is set the audit text shows "(secreto)" instead of the value; the
                // destination name is cut to 120 characters.
                AuditLogService.LogEnTrx(cnn, trx, "Config", "Configuración global guardada",
                    g.Clave + ": " + (g.Oculta ? "(secreto)" : "«" + g.Valor + "»") + " · en todas las cajas (tabla base)",
                    "Configuracion", g.Clave, "Info", Recortar(nombreDestino));
                escritas++;
            }
            return escritas;
        }

        /// <summary>Olvida lo que las cachés de configuración guardan; se llama tras confirmar la escritura.</summary>
        internal static void InvalidarCaches() => ConfigService.InvalidarCache();

        /// <summary>Texto del alcance; con <paramref name="conNombreCaja"/> nombra la caja y la tienda del catálogo.</summary>
        internal static string DescribirAlcance(AlcanceConfiguracion.Alcance alcance, int? idTienda, int? idCaja,
            bool conNombreCaja = false)
        {
            string nombreCaja = null, nombreTienda = null;
            // Names are looked up only on request and for a positive caja id. On a failed lookup,
            // both names stay null and the description is built from the ids.
            if (conNombreCaja && idCaja is int caja && caja > 0)
            {
                try
                {
                    using var cnn = SqlConnectionFactory.OpenNew();
                    CajaDelCatalogo c = CatalogoCajas.Buscar(cnn, null, caja, out _);
                    nombreCaja = c?.Nombre;
                    // The tienda name is used only when the catalog puts the caja in the same
                    // tienda that was passed in.
                    if (c != null && c.IdTienda == idTienda) nombreTienda = c.Tienda;
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("[ConfigAlcanceService] nombre de la caja: " + ex.Message);
                }
            }
            return AlcanceConfiguracion.DescribirAlcance(alcance, idTienda, idCaja, nombreTienda, nombreCaja);
        }

        /// <summary>Lo que escribiría copiar <paramref name="valores"/> a <paramref name="cajas"/>; no escribe.</summary>
        internal static AlcanceConfiguracion.Plan PrevisualizarCopia(IReadOnlyList<KeyValuePair<string, string>> valores, List<int> cajas)
        {
            // No transaction and no locks are used, so the preview can differ from what
            // CopiarACajas later writes if the rows change in between.
            using var cnn = SqlConnectionFactory.OpenNew();
            EstadoConfig estado = Leer(cnn, null, valores.Select(p => p.Key));
            return AlcanceConfiguracion.PlanearCopia(valores, cajas, estado.Filas, estado.ValoresBase, estado.TiendaDeCaja);
        }

        /// <summary>Copia <paramref name="valores"/> a cada caja elegida, todo o nada.</summary>
        internal static AlcanceConfiguracion.Plan CopiarACajas(IReadOnlyList<KeyValuePair<string, string>> valores, List<int> cajas,
            string origen, ISet<string> clavesSecretas)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                // Planning uses the same locked read as Aplicar. Commit runs even when there are
                // no changes, which releases the locks. Caches are cleared only after a successful
                // commit.
                EstadoConfig estado = Leer(cnn, trx, valores.Select(p => p.Key), bloquear: true);
                AlcanceConfiguracion.Plan plan = AlcanceConfiguracion.PlanearCopia(valores, cajas, estado.Filas, estado.ValoresBase, estado.TiendaDeCaja);
                if (plan.HayCambios)
                    Escribir(cnn, trx, plan, "las cajas " + string.Join(", ", cajas), origen, clavesSecretas);
                trx.Commit();
                InvalidarCaches();
                return plan;
            }
            catch
            {
                // Errors from Rollback are swallowed, so the exception that is rethrown is the
                // original failure.
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>Guarda sin diálogo, en su propia transacción. Un plan rechazado no escribe y queda en el registro.</summary>
        internal static AlcanceConfiguracion.Plan GuardarSinPreguntar(IEnumerable<KeyValuePair<string, string>> captura,
            AlcanceConfiguracion.Alcance alcance, string origen)
        {
            new ConfigService();
            (int? tienda, int? caja) = ConfigService.ContextoScope();
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                // With a null set of secret keys, EsSecreta returns false for every key in this
                // path.
                AlcanceConfiguracion.Plan plan = Aplicar(cnn, trx, captura, alcance, tienda, caja, origen, null);
                if (plan.Rechazado)
                {
                    // Aplicar wrote nothing for a rejected plan. Rolling back only releases the
                    // locks Leer took, and the rejection is logged rather than thrown.
                    trx.Rollback();
                    AppLogger.Warn("[" + origen + "] no se guardó la configuración: " + plan.Rechazo);
                    return plan;
                }
                trx.Commit();
                InvalidarCaches();
                return plan;
            }
            catch
            {
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>Retira los renglones sobrantes y escribe los del plan, con su cola de réplica y su rastro.</summary>
        private static void Escribir(SqlConnection cnn, SqlTransaction trx, AlcanceConfiguracion.Plan plan,
            string descripcionAlcance, string origen, ISet<string> clavesSecretas)
        {
            bool encolar = SyncConfiguracionService.DebeEncolar(cnn.ConnectionString);
            // Retired rows are handled before the writes. Each one is queued with its current
            // value before its delete, so the queue still records what was removed.
            foreach (AlcanceConfiguracion.Retiro r in plan.Retiros)
            {
                if (encolar)
                    SyncConfiguracionService.Encolar(cnn, trx, new SyncConfiguracionService.Entrada(LugarAlcance, r.Fila.Clave,
                        r.Fila.IdTienda, r.Fila.IdCaja, null, true, true, r.Fila.Valor, EsSecreta(clavesSecretas, r.Fila.Clave), null, origen));
                using var cmd = new SqlCommand("DELETE FROM dbo.ConfiguracionSistemaScope WHERE IdConfiguracionScope = @Id", cnn, trx);
                cmd.Parameters.AddWithValue("@Id", r.Fila.Id);
                cmd.ExecuteNonQuery();
            }

            foreach (AlcanceConfiguracion.Escritura e in plan.Escrituras)
            {
                bool secreta = EsSecreta(clavesSecretas, e.Clave);
                if (encolar)
                {
                    // As in AplicarGlobales, the value at this exact place is read before the
                    // upsert, so the queue entry carries the old value.
                    var (existia, anterior) = SyncConfiguracionService.LeerLugar(cnn, trx, LugarAlcance, e.Clave, e.IdTienda, e.IdCaja);
                    SyncConfiguracionService.Encolar(cnn, trx, new SyncConfiguracionService.Entrada(LugarAlcance, e.Clave, e.IdTienda, e.IdCaja,
                        e.Valor, false, existia, anterior, secreta,
                        SubidaConfig.TextoCambio(e.Clave, existia, anterior, false, e.Valor, SubidaConfig.Lugar(e.IdTienda, e.IdCaja),
                            SubidaConfig.EsSecreto(e.Clave, secreta, anterior, e.Valor)), origen));
                }

                // ISNULL(..., 0) makes NULL and 0 the same place. For example, a write with tienda
                // null and caja 5 updates an existing row stored as (NULL, 5) or (0, 5) instead of
                // inserting a second one.
                using (var cmd = new SqlCommand(@"
IF EXISTS (SELECT 1 FROM dbo.ConfiguracionSistemaScope WITH (UPDLOCK, HOLDLOCK)
           WHERE Clave = @Clave AND ISNULL(IdTienda, 0) = ISNULL(@IdTienda, 0) AND ISNULL(IdCaja, 0) = ISNULL(@IdCaja, 0))
    UPDATE dbo.ConfiguracionSistemaScope SET Valor = @Valor, FechaModificacion = " + HorarioSistema.SqlAhora() + @"
     WHERE Clave = @Clave AND ISNULL(IdTienda, 0) = ISNULL(@IdTienda, 0) AND ISNULL(IdCaja, 0) = ISNULL(@IdCaja, 0);
ELSE
    INSERT INTO dbo.ConfiguracionSistemaScope (Clave, Valor, IdTienda, IdCaja) VALUES (@Clave, @Valor, @IdTienda, @IdCaja);", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@Clave", e.Clave);
                    cmd.Parameters.AddWithValue("@Valor", e.Valor ?? string.Empty);
                    // Null ids are sent as DBNull so the INSERT stores NULL, which the ISNULL
                    // match above treats as 0.
                    cmd.Parameters.AddWithValue("@IdTienda", (object)e.IdTienda ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@IdCaja", (object)e.IdCaja ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }

                AuditLogService.LogEnTrx(cnn, trx, "Config", "Configuración guardada",
                    AlcanceConfiguracion.TextoAuditoria(e, plan, descripcionAlcance, secreta),
                    "Configuracion", e.Clave, "Info", Recortar(origen));
            }
        }

        /// <summary>
        /// A null set means no key is secret.
        /// </summary>
        private static bool EsSecreta(ISet<string> clavesSecretas, string clave) =>
            clavesSecretas != null && clavesSecretas.Contains(clave);

        private static string Recortar(string origen)
        {
            // A null origin becomes empty. A 150-character origin keeps its first 120 characters.
            string o = origen ?? string.Empty;
            return o.Length > 120 ? o.Substring(0, 120) : o;
        }
    }
}
