using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;

namespace IxriZo.Precios
{
    /// <summary>
    /// Grupo con nombre visible y miembros (catálogo dbo.GruposVolumen /
    /// dbo.GruposVolumenMiembro). La unión de los miembros de los grupos activos es la
    /// "clave" de agrupado de <see cref="VolumenAgrupado"/>: Clave(artículo, tipo) devuelve
    /// el Id del grupo, de forma que todo artículo del mismo grupo cae en el mismo tramo.
    ///
    /// La consulta del lector (<see cref="AgrupadorArticulosRepo.Construir"/>) lee estas
    /// tablas: cambiar un grupo bastaba para cambiar el agrupado, sin programa.
    ///
    /// Caches con invalidación: leer el catálogo en cada arranque del lector es el mismo
    /// golpe a la BD que se evita.
    /// </summary>
    public sealed class GrupoVolumen
    {
        public int Id { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public int Orden { get; set; }
        public bool Activo { get; set; } = true;
        public List<VolumenAgrupado.Miembro> Miembros { get; set; } = new();
    }

    // Traslape entre grupos: la configuración
    // POS_VOLUMEN_TRASLAPE decide qué pasa si un artículo está en dos grupos activos:
    // 'Programa' lo deja al programa, 'Permitir' lo deja acumular en
    // los dos grupos (la compra cuenta en ambos tramos), 'Error' rechaza.
    public static class GruposVolumenRepo
    {
        /// <summary>Clave de configuración con el criterio de traslape.</summary>
        public const string ClaveTraslape = "POS_VOLUMEN_TRASLAPE";

        private static readonly object _lock = new();
        private static (DateTime ts, List<GrupoVolumen> grupos)? _vigentes;
        private static TraslapeVolumen? _traslape;

        /// <summary>Invalida el cache. Lo llama el ABM de grupos y el de configuración.</summary>
        public static void Invalidar()
        {
            lock (_lock)
            {
                _vigentes = null;
                _traslape = null;
            }
            // Runs outside the lock. Clearing the groups alone would leave the grouper holding the
            // old membership.
            AgrupadorArticulosRepo.Invalidar();
        }

        /// <summary>Cómo resolver un artículo que está en dos grupos activos.</summary>
        public static TraslapeVolumen Traslape
        {
            get
            {
                // The setting is read outside the lock. Two threads may both read it at the same
                // moment, and whichever finishes last stores the result.
                lock (_lock) { if (_traslape.HasValue) return _traslape.Value; }
                TraslapeVolumen t = TraslapeVolumen.MayorSuma;
                // If the setting can't be read, the result falls back to Programa. That fallback
                // stays cached until Invalidar, just like a value that was read successfully.
                try { t = VolumenAgrupado.LeerTraslape(new ConfigService().Get(ClaveTraslape)); }
                catch (Exception ex) { AppLogger.Debug("[GruposVolumenRepo] traslape: " + ex.Message); }
                lock (_lock) { _traslape = t; }
                return t;
            }
        }

        // TTL corto como tope; el ABM invalida. Entre cajas convive con el TTL del cache del
        // agrupador (ConsultasBloqueo.TtlPreciosSeg), que es el que acota la coherencia.
        public static List<GrupoVolumen> Vigentes()
        {
            // A cache hit within 60 seconds returns the same list instance to every caller, so
            // callers must not modify it. Saves made from this process call Invalidar, so the
            // cache is dropped right away instead of waiting for the TTL.
            lock (_lock) { if (_vigentes.HasValue && (DateTime.UtcNow - _vigentes.Value.ts).TotalSeconds < 60) return _vigentes.Value.grupos; }
            var r = new List<GrupoVolumen>();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("Vigentes");
                // Active groups that have no members are dropped here, so they never reach the
                // grouping key.
                r = Leer(cnn, null, soloActivos: true).Where(g => g.Miembros.Count > 0).ToList();
            }
            catch (Exception ex) { AppLogger.Debug("[GruposVolumenRepo.Vigentes] " + ex.Message); }
            // A failed read is cached too. After a database error, callers get an empty list for
            // up to 60 seconds, and price grouping runs without groups until the TTL expires or
            // Invalidar runs.
            lock (_lock) { _vigentes = (DateTime.UtcNow, r); }
            return r;
        }

        public static bool HayTabla(SqlConnection cnn, SqlTransaction? tx = null)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.GruposVolumen',N'U') IS NULL "
              + "OR OBJECT_ID(N'dbo.GruposVolumenMiembro',N'U') IS NULL THEN 0 ELSE 1 END", cnn, tx);
            // A null scalar counts as 0, so the method reports that the tables are missing.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        // ------------------------------------------------------------------
        // Lectura
        // ------------------------------------------------------------------

        /// <summary>Todos los grupos con sus miembros (también inactivos, para el ABM).</summary>
        public static List<GrupoVolumen> Listar()
        {
            using var cnn = SqlConnectionFactory.OpenNew("Listar");
            return Leer(cnn, null, false);
        }

        public static List<GrupoVolumen> Leer(SqlConnection cnn, SqlTransaction? tx, bool soloActivos)
        {
            var r = new List<GrupoVolumen>();
            // A database without the catalog gives an empty list, not an error. Vigentes and
            // Listar then behave as if no groups exist.
            if (!HayTabla(cnn, tx)) return r;
            var porId = new Dictionary<int, GrupoVolumen>();
            string sqlG = "SELECT IdGrupoVolumen, Nombre, Orden, Activo FROM dbo.GruposVolumen"
                        + (soloActivos ? " WHERE Activo = 1" : "") + " ORDER BY Orden, IdGrupoVolumen";
            using (var cmd = new SqlCommand(sqlG, cnn, tx))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read())
                {
                    var g = new GrupoVolumen
                    {
                        Id = rd.GetInt32(0),
                        Nombre = Convert.ToString(rd.GetValue(1)) ?? "",
                        Orden = rd.IsDBNull(2) ? 0 : Convert.ToInt32(rd.GetValue(2)),
                        Activo = !rd.IsDBNull(3) && Convert.ToBoolean(rd.GetValue(3)),
                    };
                    r.Add(g);
                    porId[g.Id] = g;
                }
            // With no groups there is nothing to attach members to, so the member query is
            // skipped.
            if (r.Count == 0) return r;
            using (var cmd = new SqlCommand("SELECT IdGrupoVolumen, Ambito, IdAmbito, Texto FROM dbo.GruposVolumenMiembro ORDER BY IdMiembro", cnn, tx))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read())
                {
                    int gid = rd.GetInt32(0);
                    // With soloActivos, rows belonging to inactive groups are skipped here,
                    // because those groups were never loaded.
                    if (!porId.TryGetValue(gid, out var g)) continue;
                    g.Miembros.Add(new VolumenAgrupado.Miembro(gid,
                        Convert.ToString(rd.GetValue(1)) ?? "",
                        rd.IsDBNull(2) ? (int?)null : Convert.ToInt32(rd.GetValue(2)),
                        rd.IsDBNull(3) ? null : Convert.ToString(rd.GetValue(3))));
                }
            return r;
        }

        // ------------------------------------------------------------------
        // Escritura (transacción única + bitácora + invalidación)
        // ------------------------------------------------------------------

        public static int Guardar(GrupoVolumen g)
        {
            if (string.IsNullOrWhiteSpace(g.Nombre))
                throw new InvalidOperationException("El grupo necesita un nombre.");
            // Unknown ambits are discarded. A "Tipo" member needs non-blank text, and every other
            // ambit needs IdAmbito > 0. Duplicates are compared by ambit, id and normalized text,
            // and the first one is kept. Example: "Tipo" members with texts "abc" and " ABC "
            // count as one only if NormalizarTexto makes them equal.
            var miembros = g.Miembros
                .Where(m => VolumenAgrupado.Ambitos.Contains(m.Ambito)
                         && (m.Ambito == "Tipo" ? !string.IsNullOrWhiteSpace(m.Texto) : m.IdAmbito > 0))
                .GroupBy(m => (m.Ambito, m.IdAmbito, Texto: VolumenAgrupado.NormalizarTexto(m.Texto)))
                .Select(x => x.First()).ToList();             // sin duplicados

            // Criterio de traslape: un artículo en dos grupos con miembros que
            // sí existen y el grupo activo. Solo el grupo que se arma (o se reactiva) revisa
            // contra los demás; si hay traslape, el criterio manda. Se consulta la base ANTES
            // de guardar: un grupo ya traslapado nunca se guarda en la política Error.
            if (g.Activo && Traslape == TraslapeVolumen.Prohibido)
            {
                // Only an active group is checked, and only under the Error policy. This check
                // runs on its own connections before the save transaction opens.
                string enc = Traslapes(g.Id, miembros, out bool falloConsulta);
                // If the overlap check can't run, the save is refused instead of stored without
                // the check.
                if (falloConsulta)
                    throw new InvalidOperationException(
                        "No se pudo revisar si el grupo se encima con otro; no se guardó.");
                if (enc.Length > 0) throw new InvalidOperationException(enc);
            }

            using var cnn = SqlConnectionFactory.OpenNew("Guardar");
            // The table check comes after the overlap check. Under Error, a missing catalog is
            // reported as a failed check.
            if (!HayTabla(cnn)) throw new InvalidOperationException(
                "Esta base no tiene el catálogo de grupos de volumen (migración 1.9.320.99): "
              + "aplíquela en Administración → Verificar tablas.");
            using var tx = cnn.BeginTransaction();
            try
            {
                int id = g.Id;
                if (id <= 0)
                {
                    using var cmd = new SqlCommand(
                        "INSERT INTO dbo.GruposVolumen (Nombre, Orden, Activo) OUTPUT INSERTED.IdGrupoVolumen VALUES (@n, @o, @a)", cnn, tx);
                    cmd.Parameters.AddWithValue("@n", g.Nombre.Trim());
                    cmd.Parameters.AddWithValue("@o", g.Orden);
                    cmd.Parameters.AddWithValue("@a", g.Activo);
                    id = Convert.ToInt32(cmd.ExecuteScalar());
                }
                else
                {
                    using (var cmd = new SqlCommand(
                        "UPDATE dbo.GruposVolumen SET Nombre=@n, Orden=@o, Activo=@a WHERE IdGrupoVolumen=@id", cnn, tx))
                    {
                        cmd.Parameters.AddWithValue("@n", g.Nombre.Trim());
                        cmd.Parameters.AddWithValue("@o", g.Orden);
                        cmd.Parameters.AddWithValue("@a", g.Activo);
                        cmd.Parameters.AddWithValue("@id", id);
                        cmd.ExecuteNonQuery();
                    }
                    // On update, the member list is replaced as a whole: every old row is deleted
                    // and the filtered list is inserted again. An empty list leaves the group with
                    // no members.
                    using var del = new SqlCommand("DELETE FROM dbo.GruposVolumenMiembro WHERE IdGrupoVolumen=@id", cnn, tx);
                    del.Parameters.AddWithValue("@id", id);
                    del.ExecuteNonQuery();
                }
                foreach (var m in miembros)
                {
                    using var cmd = new SqlCommand(
                        "INSERT INTO dbo.GruposVolumenMiembro (IdGrupoVolumen, Ambito, IdAmbito, Texto) VALUES (@g, @a, @i, @t)", cnn, tx);
                    cmd.Parameters.AddWithValue("@g", id);
                    cmd.Parameters.AddWithValue("@a", m.Ambito);
                    cmd.Parameters.AddWithValue("@i", m.Ambito == "Tipo" ? (object?)null ?? DBNull.Value : (object)m.IdAmbito!);
                    cmd.Parameters.AddWithValue("@t", m.Ambito == "Tipo" ? (object)m.Texto.Trim() : DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
                string det = $"Grupo de volumen «{g.Nombre.Trim()}» ({(g.Activo ? "activo" : "inactivo")}, orden {g.Orden}): "
                           + string.Join("; ", miembros.Select(m => VolumenAgrupado.Describir(m, null)));
                // The original g.Id, not the new id, decides between "Alta" and "Cambio". The
                // audit entry shares the transaction, so it is rolled back along with the data.
                AuditLogService.LogEnTrx(cnn, tx, "Precios",
                    g.Id <= 0 ? "Alta de grupo de volumen" : "Cambio de grupo de volumen", det,
                    "GruposVolumen", id.ToString(), "Info", "FrmGruposVolumen");
                tx.Commit();
                // The caches are cleared only after the commit, so a rolled-back save leaves them
                // untouched.
                Invalidar();
                return id;
            }
            catch { try { tx.Rollback(); } catch { } throw; }
        }

        public static void Eliminar(int id, string nombre)
        {
            using var cnn = SqlConnectionFactory.OpenNew("Eliminar");
            using var tx = cnn.BeginTransaction();
            try
            {
                // Members are deleted before the group row, inside one transaction. Either both go
                // or neither does.
                string[] sqls = { "DELETE FROM dbo.GruposVolumenMiembro WHERE IdGrupoVolumen=@id",
                                  "DELETE FROM dbo.GruposVolumen WHERE IdGrupoVolumen=@id" };
                foreach (string s in sqls)
                {
                    using var cmd = new SqlCommand(s, cnn, tx);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
                AuditLogService.LogEnTrx(cnn, tx, "Precios", "Baja de grupo de volumen",
                    "Se eliminó el grupo de volumen «" + nombre + "».", "GruposVolumen", id.ToString(), "Info", "FrmGruposVolumen");
                tx.Commit();
                Invalidar();
            }
            catch { try { tx.Rollback(); } catch { } throw; }
        }

        /// <summary>
        /// Grupos ACTIVOS distintos de <paramref name="idGrupo"/> que comparten
        /// al menos un artículo con los miembros dados (resuelto contra
        /// <see cref="AgrupadorArticulosRepo.ArticulosDe"/>). String vacío si no hay traslape.
        /// Solo se mira el criterio Error; en Programa y Permitir el programa trata el traslape
        /// y la pantalla no tiene por qué molestarse.
        /// </summary>
        public static string Traslapes(int idGrupo, IEnumerable<VolumenAgrupado.Miembro> miembros, out bool falloConsulta)
        {
            falloConsulta = false;
            // Any failed article lookup aborts the whole check with falloConsulta set. An empty
            // result never gets mistaken for "no overlap".
            var propios = AgrupadorArticulosRepo.ArticulosDe(miembros, out bool fa);
            if (fa) { falloConsulta = true; return ""; }
            // A group whose members resolve to no articles can't overlap anything.
            if (propios.Count == 0) return "";
            List<GrupoVolumen> otros;
            // Listar includes inactive groups, so they are filtered out here. The group itself is
            // excluded by Id, which means a new group (Id 0 or less) is compared against all of
            // them.
            try { otros = Listar().Where(x => x.Activo && x.Id != idGrupo && x.Miembros.Count > 0).ToList(); }
            catch { falloConsulta = true; return ""; }   // catálogo ausente / error
            var enc = new List<string>();
            var propiosSet = new HashSet<int>(propios);
            foreach (var x in otros)
            {
                var de = AgrupadorArticulosRepo.ArticulosDe(x.Miembros, out bool fb);
                if (fb) { falloConsulta = true; return ""; }
                // Example: own articles {1, 2, 3} and the other group's {3, 4} give 1 article in
                // common.
                int comun = de.Count(propiosSet.Contains);
                if (comun > 0) enc.Add($"«{x.Nombre}» ({comun} artículo(s) en común)");
            }
            // An empty string means no overlap. Otherwise the message lists every overlapping
            // group with its count.
            return enc.Count == 0 ? ""
                : "La configuración no permite que un artículo esté en dos grupos (Configuración → "
                + "Punto de venta → «Artículo en dos grupos de volumen»), y este grupo se encima con: "
                + string.Join(", ", enc) + ".";
        }
    }
}
