using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Sincronizacion;
using IxriZo.Helpers;

namespace IxriZo.Sincronizacion
{
    /// <summary>
    /// Lee del catálogo de SQL Server y ENTREGA datos y metadatos. No toma decisiones, no genera SQL, no escribe
    /// nada.
    /// </summary>
    public static class SyncDescubrimiento
    {
        /// <summary>
        /// Todas las tablas del esquema dbo del origen, con su llave primaria, si ésta es una única columna
        /// identity, y las tablas padre a las que apuntan sus llaves foráneas.
        /// </summary>
        public static List<TablaEsquema> Descubrir(string cadenaConexion)
        {
            // The four collections share keys compared case-insensitively, so the names coming
            // back from the FK query match however their casing is written.
            var pks = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var identity = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var padres = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var ordenTablas = new List<string>();

            using (var con = new SqlConnection(cadenaConexion))
            {
                con.Open();

                // 1) Llaves primarias y columnas identity de una pasada; las tablas salen por nombre, y las
                // columnas de cada PK en el orden de la llave.
                using (var cmd = new SqlCommand(@"
SELECT  t.name                                              AS Tabla,
        c.name                                              AS Columna,
        ic.key_ordinal                                      AS Orden,
        CASE WHEN idc.object_id IS NULL THEN 0 ELSE 1 END    AS EsIdentity
FROM        sys.tables  t
JOIN        sys.schemas s   ON s.schema_id = t.schema_id AND s.name = 'dbo'
LEFT JOIN   sys.indexes i   ON i.object_id = t.object_id AND i.is_primary_key = 1
LEFT JOIN   sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
LEFT JOIN   sys.columns c   ON c.object_id = t.object_id AND c.column_id = ic.column_id
LEFT JOIN   sys.identity_columns idc ON idc.object_id = t.object_id AND idc.column_id = c.column_id
WHERE   t.is_ms_shipped = 0
  AND   t.temporal_type <> 1
ORDER BY t.name, ic.key_ordinal", con))
                {
                    cmd.CommandTimeout = 120;
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            var tabla = r.GetString(0);
                            // A table with an N-column PK comes back in N rows; only the first one
                            // creates its entries, so each table appears once in ordenTablas, in
                            // the query's name order.
                            if (!pks.ContainsKey(tabla))
                            {
                                pks[tabla] = new List<string>();
                                identity[tabla] = false;
                                padres[tabla] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                ordenTablas.Add(tabla);
                            }

                            // Una tabla sin PK entrega NULL acá: queda registrada con la llave vacía.
                            if (!r.IsDBNull(1))
                            {
                                pks[tabla].Add(r.GetString(1));
                                // Any PK column that is identity sets the flag; the result at the
                                // return still requires a single-column key, so a two-column PK
                                // with one identity column ends up false.
                                if (r.GetInt32(3) == 1) identity[tabla] = true;
                            }
                        }
                    }
                }

                // 2) Llaves foráneas del mismo espacio: hijo → padre, tablas del dbo en las dos puntas (eso lo
                // garantiza el WHERE del propio query). Las cruzadas a otro esquema no entran.
                using (var cmd = new SqlCommand(@"
SELECT DISTINCT hijo.name AS Hijo, padre.name AS Padre
FROM        sys.foreign_keys fk
JOIN        sys.tables hijo  ON hijo.object_id  = fk.parent_object_id
JOIN        sys.tables padre ON padre.object_id = fk.referenced_object_id
WHERE hijo.schema_id  = SCHEMA_ID('dbo')
  AND padre.schema_id = SCHEMA_ID('dbo')", con))
                {
                    cmd.CommandTimeout = 120;
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            var hijo  = r.GetString(0);
                            var padre = r.GetString(1);
                            // Una FK cuyo hijo no es una tabla que el descubrimiento conozca (p.ej. una tabla
                            // de historial temporal) no tiene dónde pegarse y no mueve nada a este lado.
                            if (padres.TryGetValue(hijo, out var set)) set.Add(padre);
                        }
                    }
                }
            }

            // The output keeps the order in which the first query returned the tables (by name),
            // not the dictionary order.
            return ordenTablas
                .Select(t => new TablaEsquema(t,
                                             pks[t],
                                             pks[t].Count == 1 && identity[t],
                                             padres[t].ToList()))
                .ToList();
        }

        /// <summary>
        /// Todas las llaves foráneas nativas del origen, con sus columnas ordenadas y agrupadas por llave.
        ///
        /// <para>Sólo entran las FK con tablas del dbo en las dos puntas y que no estén deshabilitadas.</para>
        /// </summary>
        public static List<SyncBajadaLlaves.LlaveForanea> LlavesForaneas(string cadenaConexion)
        {
            var porLlave = new Dictionary<int, (string Nombre, string Hijo, string Padre,
                                                List<string> Cols, List<string> ColsPadre, bool NulasOK)>();
            var ordenLlaves = new List<int>();

            using (var con = new SqlConnection(cadenaConexion))
            {
                con.Open();
                using (var cmd = new SqlCommand(@"
SELECT  fk.object_id, fk.name, hijo.name, padre.name, ch.name, cp.name, ch.is_nullable
FROM        sys.foreign_keys fk
JOIN        sys.tables hijo  ON hijo.object_id  = fk.parent_object_id
JOIN        sys.tables padre ON padre.object_id = fk.referenced_object_id
JOIN        sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id
JOIN        sys.columns ch ON ch.object_id = fkc.parent_object_id     AND ch.column_id = fkc.parent_column_id
JOIN        sys.columns cp ON cp.object_id = fkc.referenced_object_id AND cp.column_id = fkc.referenced_column_id
WHERE hijo.schema_id  = SCHEMA_ID('dbo')
  AND padre.schema_id = SCHEMA_ID('dbo')
  AND fk.is_disabled  = 0
ORDER BY fk.object_id, fkc.constraint_column_id", con))
                {
                    cmd.CommandTimeout = 120;
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            var id = r.GetInt32(0);
                            // Rows come ordered by fk.object_id and constraint_column_id, so a
                            // key's columns arrive together and Cols and ColsPadre stay paired
                            // position by position.
                            if (!porLlave.TryGetValue(id, out var llave))
                            {
                                llave = (r.GetString(1), r.GetString(2), r.GetString(3),
                                         new List<string>(), new List<string>(), true);
                                // ordenLlaves keeps the order in which keys first appear; the
                                // dictionary alone does not guarantee it.
                                ordenLlaves.Add(id);
                            }
                            llave.Cols.Add(r.GetString(4));
                            llave.ColsPadre.Add(r.GetString(5));
                            // En una llave multicolumna alcanza con UNA columna hijo NOT NULL para que la llave
                            // quede marcada como no anulable.
                            llave.NulasOK &= r.GetBoolean(6);
                            // The tuple is a value copy, so the changes to NulasOK above live only
                            // in the local; writing it back keeps the flag. The column lists are
                            // references and are already shared.
                            porLlave[id] = llave;
                        }
                    }
                }
            }

            return ordenLlaves.Select(id => porLlave[id])
                .Select(l => new SyncBajadaLlaves.LlaveForanea(l.Nombre, l.Hijo, l.Cols, l.Padre, l.ColsPadre, l.NulasOK))
                .ToList();
        }

        /// <summary>
        /// Descubre el esquema del origen, resuelve el plan de sincronización y deja en el log lo incluido, lo
        /// excluido por motivo, las tablas sin llave primaria y los ciclos de llaves foráneas.
        /// </summary>
        public static PlanSync PlanificarYRegistrar(string cadenaOrigen)
        {
            var esquema = Descubrir(cadenaOrigen);
            var plan = SyncEsquema.Resolver(esquema);

            AppLogger.Info($"[SyncDescubrimiento] esquema: {esquema.Count} tablas · espejo: {plan.Incluidas.Count} · fuera: {plan.Excluidas.Count}");
            foreach (var grupo in plan.Excluidas.GroupBy(e => e.Motivo))
                AppLogger.Info($"[SyncDescubrimiento] fuera por {grupo.Key}: {string.Join(", ", grupo.Select(e => e.Nombre))}");

            // Besides the per-reason line, tables without a PK are repeated as a warning because
            // no migration can mirror them until one is added.
            var sinPk = plan.Excluidas.Where(e => e.Motivo == MotivoExclusion.SinLlavePrimaria).ToList();
            if (sinPk.Count > 0)
                AppLogger.Warn($"[SyncDescubrimiento] {sinPk.Count} tabla(s) SIN LLAVE PRIMARIA no se pueden espejar: " +
                    $"{string.Join(", ", sinPk.Select(e => e.Nombre))}. Requieren PK en una migración.");

            // A cycle means no parent-before-child order satisfies every FK; it is only reported
            // here, and the plan is returned just the same.
            if (plan.CiclosDetectados.Count > 0)
                AppLogger.Warn("[SyncDescubrimiento] ciclo de llaves foráneas entre: " +
                    $"{string.Join(", ", plan.CiclosDetectados)}. Ningún orden satisface todas las FKs; " +
                    "la subida de esas tablas puede requerir orden manual.");

            return plan;
        }
    }
}
