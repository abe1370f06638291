/*
 * Reads and saves the two-level catalog of sanitary control groups and their subgroups (rows of
 * ClasificacionControlados) in SQL Server, and decides whether an article may be assigned to a
 * subgroup. Each save and each assignment check first takes one transaction-owned application lock
 * on a single resource name. Saves take it exclusive and assignment checks take it shared, so
 * checks can overlap each other but not a group or subgroup save. Before building SQL, the code
 * probes the schema: whether the groups table and the IdGrupo column exist, whether
 * ArticulosControlados exists, and how the prescription type is linked. The overloads that take a
 * connection leave commit and rollback to the caller, while the others open their own transaction
 * and commit only when an id comes back.
 */
namespace IxriZo.Farmacia {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using IxriZo.Core.Farmacia;
    using Microsoft.Data.SqlClient;

    internal static class GruposControlRepo {
        /// <summary>
        /// Every lock in this class uses this one resource, so all group and subgroup saves and all
        /// assignment checks contend on it.
        /// </summary>
        internal const string RecursoCandado = "IxriZo:GruposControlSanitario";
        /// <summary>
        /// Default lock wait of 15000 ms (15 seconds); when it runs out, TomarCandado returns false
        /// and the caller returns one of the two messages below.
        /// </summary>
        internal const int EsperaCandadoMs = 15000;

        /// <summary>
        /// Returned when the shared lock for an assignment check times out, which happens while
        /// another session holds it exclusive for a group or subgroup save.
        /// </summary>
        internal const string MotivoCandadoAlAsignar =
            "No se pudo revisar el subgrupo: en otra caja están cambiando los grupos de control " +
            "de medicamentos. Vuelva a guardar en unos segundos.";
        /// <summary>
        /// Returned by the save methods when the exclusive lock is not granted in time, because
        /// assignment checks hold it shared or another save holds it.
        /// </summary>
        internal const string MotivoCandadoAlCambiar =
            "En otra caja están asignando artículos controlados (o importándolos). " +
            "Vuelva a guardar en unos segundos.";

        /// <summary>
        /// Fundamento and Descripcion come back as empty strings and a NULL Activo as true, so
        /// CargarGrupo reads those columns with GetString and GetBoolean without DBNull checks.
        /// </summary>
        internal const string SqlCargarGrupo = @"
            SELECT g.Clave, g.Nombre, g.Regimen, ISNULL(g.Fundamento, N''), ISNULL(g.Descripcion, N''), g.Orden,
                   CAST(ISNULL(g.Activo, 1) AS BIT)
              FROM dbo.GruposControlSanitario g
             WHERE g.IdGrupo = @id";

        internal const string SqlDatosParaAsignar = @"
            SELECT c.Nombre, CAST(CASE WHEN c.IdGrupo IS NULL THEN 0 ELSE 1 END AS BIT), g.Nombre, g.Regimen,
                   CAST(ISNULL(g.Activo, 1) AS BIT),
                   CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.ArticulosControlados ac
                                           WHERE ac.IdArticulo = @idArt AND ac.IdClasificacion = c.IdClasificacion) THEN 1 ELSE 0 END AS BIT)
              FROM dbo.ClasificacionControlados c
              LEFT JOIN dbo.GruposControlSanitario g ON g.IdGrupo = c.IdGrupo
             WHERE c.IdClasificacion = @id";

        /// <summary>
        /// Counts articles across all subgroups of a group. The range locks on both tables stop
        /// rows from being added or moved into the group until the transaction ends, so the count
        /// stays true while the regime change is decided.
        /// </summary>
        internal const string SqlArticulosDelGrupoConCandado = @"
            SELECT COUNT(*)
              FROM dbo.ArticulosControlados ac WITH (UPDLOCK, HOLDLOCK)
              JOIN dbo.ClasificacionControlados c WITH (UPDLOCK, HOLDLOCK) ON c.IdClasificacion = ac.IdClasificacion
             WHERE c.IdGrupo = @id";

        /// <summary>
        /// Same locked count for a single subgroup, used when a subgroup moves to a group with
        /// another regime.
        /// </summary>
        internal const string SqlArticulosDelSubgrupoConCandado = @"
            SELECT COUNT(*) FROM dbo.ArticulosControlados WITH (UPDLOCK, HOLDLOCK) WHERE IdClasificacion = @id";

        /// <summary>¿Está la infraestructura de grupos?</summary>
        internal static bool GruposDisponibles(SqlConnection cnn, SqlTransaction trx = null) {
            using SqlCommand cmd = new(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.GruposControlSanitario', N'U') IS NOT NULL " +
                "AND COL_LENGTH('dbo.ClasificacionControlados', 'IdGrupo') IS NOT NULL THEN 1 ELSE 0 END",
                cnn, trx);
            // Returns true only when both the groups table and the IdGrupo column exist. A null
            // scalar counts as 0, and callers then build SQL without group columns.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        /// <summary>
        /// Callers use this to replace article counts with 0 and to skip checks that would name a
        /// missing table.
        /// </summary>
        internal static bool HayArticulosControlados(SqlConnection cnn, SqlTransaction trx = null) {
            using SqlCommand cmd = new(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.ArticulosControlados', N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>Toma el candado de aplicación dentro de la transacción. Devuelve false si no se obtuvo.</summary>
        internal static bool TomarCandado(SqlConnection cnn, SqlTransaction trx, bool exclusivo,
                                          int esperaMs = EsperaCandadoMs) {
            using SqlCommand cmd = new(
                "DECLARE @rc INT; EXEC @rc = sp_getapplock @Resource = @res, @LockMode = @modo, " +
                "@LockOwner = 'Transaction', @LockTimeout = @espera; SELECT @rc;",
                cnn, trx);
            Param(cmd, "@res", SqlDbType.NVarChar, RecursoCandado, 255);
            Param(cmd, "@modo", SqlDbType.VarChar, exclusivo ? "Exclusive" : "Shared", 32);
            // Negative waits are clamped to 0, so sp_getapplock tries once and fails at once
            // instead of waiting.
            Param(cmd, "@espera", SqlDbType.Int, Math.Max(0, esperaMs));
            // sp_getapplock returns 0 or 1 when the lock is granted and a negative code on
            // timeout, cancel, deadlock or error. A missing result maps to -999 and also counts as
            // failure. The lock is owned by the transaction, so a transaction is required and the
            // lock is released at commit or rollback.
            int rc = Convert.ToInt32(cmd.ExecuteScalar() ?? -999);
            return rc >= 0;
        }

        /// <summary>
        /// Column 6 counts the group's subgroups. Column 7 counts articles across those subgroups,
        /// or is a literal 0 when the articles table is absent, so CargarArbol reads it as an int
        /// either way. Sorting ends on IdGrupo so ties in Orden and Nombre keep a fixed order.
        /// </summary>
        internal static string SqlArbolGrupos(bool hayArticulos) => @"
            SELECT g.IdGrupo, g.Clave, g.Nombre, g.Regimen, CAST(ISNULL(g.Activo, 1) AS BIT), g.Orden,
                   (SELECT COUNT(*) FROM dbo.ClasificacionControlados cs WHERE cs.IdGrupo = g.IdGrupo),
                   " + (hayArticulos
                       ? "(SELECT COUNT(*) FROM dbo.ArticulosControlados ac JOIN dbo.ClasificacionControlados cx ON cx.IdClasificacion = ac.IdClasificacion WHERE cx.IdGrupo = g.IdGrupo)"
                       : "0") + @"
              FROM dbo.GruposControlSanitario g
             ORDER BY g.Orden, g.Nombre, g.IdGrupo";

        /// <summary>
        /// IdGrupo (column 3) is NULL for a subgroup outside any group. Column 5 is the Grupo text
        /// column, which the tree exposes as ListaLgs. Column 6 is the article count, or 0 when
        /// there are no articles.
        /// </summary>
        internal static string SqlArbolSubgrupos(bool hayArticulos) => @"
            SELECT c.IdClasificacion, c.Clave, c.Nombre, c.IdGrupo, CAST(ISNULL(c.Activo, 1) AS BIT), ISNULL(c.Grupo, ''),
                   " + (hayArticulos
                          ? "(SELECT COUNT(*) FROM dbo.ArticulosControlados ac WHERE ac.IdClasificacion = c.IdClasificacion)"
                          : "0") + @"
              FROM dbo.ClasificacionControlados c
             ORDER BY c.Nombre, c.IdClasificacion";

        /// <summary>
        /// porId picks the join to the required prescription type through RecetasService. conGrupos
        /// puts either IdGrupo or a typed NULL in column 9, so the reader's ordinals hold in both
        /// schemas.
        /// </summary>
        internal static string SqlCargarSubgrupo(bool porId, bool conGrupos) => $@"
            SELECT c.Clave, c.Nombre, ISNULL(c.Grupo, ''), tr.IdTipo, ISNULL(c.MaxUnidadesPorReceta, 0),
                   ISNULL(c.NormaAplicable, ''), ISNULL(c.Descripcion, ''), CAST(ISNULL(c.Activo, 1) AS BIT),
                   ISNULL(c.RequiereTipoReceta, ''), {(conGrupos ? "c.IdGrupo" : "CAST(NULL AS INT)")}
              FROM dbo.ClasificacionControlados c
              {RecetasService.JoinTipoRequerido(porId, "c", "tr")}
             WHERE c.IdClasificacion = @id";

        /// <summary>
        /// Lists only active subgroups. When groups exist, it also applies GruposControlSanitario's
        /// condition for whether a subgroup is offered, on alias c.
        /// </summary>
        internal static string SqlClasificacionesQueSeOfrecen(bool conGrupos) => @"
            SELECT c.IdClasificacion, c.Nombre
              FROM dbo.ClasificacionControlados c
             WHERE ISNULL(c.Activo, 1) = 1"
                + (conGrupos ? " AND " + GruposControlSanitario.CondicionSeOfreceSql("c", true) : "") + @"
             ORDER BY c.Nombre";

        /// <summary>Resuelve una clasificación por clave o nombre. Si hay varias, gana la que se ofrece.</summary>
        internal static string SqlResolverClasificacion(bool conGrupos) => @"
            SELECT TOP 1 x.IdClasificacion
              FROM (SELECT c.IdClasificacion,
                           " + (conGrupos ? (@"CASE WHEN " + GruposControlSanitario.CondicionSeOfreceSql("c", true) + " THEN 0 ELSE 1 END")
                                           : "0") + @" AS Prioridad
                      FROM dbo.ClasificacionControlados c
                     WHERE LTRIM(RTRIM(ISNULL(c.Clave, ''))) = @v
                        OR LTRIM(RTRIM(ISNULL(c.Nombre, ''))) = @v) x
             ORDER BY x.Prioridad, x.IdClasificacion";

        // ------- lectura --------------------------------------------------------

        internal sealed record Grupo(int IdGrupo, string Clave, string Nombre, string CodigoRegimen,
                                     bool Activo, int Orden, int Subgrupos, int Articulos) {
            /// <summary>
            /// Computed from the stored code on every read through RegimenEfectivo, while
            /// CodigoRegimen keeps the raw text as read.
            /// </summary>
            public GruposControlSanitario.Regimen Regimen =>
                GruposControlSanitario.RegimenEfectivo(CodigoRegimen);
        }
        /// <summary>
        /// A null IdGrupo means the subgroup belongs to no group. ListaLgs holds the raw text,
        /// which may be empty.
        /// </summary>
        internal sealed record Subgrupo(int IdClasificacion, string Clave, string Nombre, int? IdGrupo,
                                        bool Activo, string ListaLgs, int Articulos);
        internal sealed record Arbol(IReadOnlyList<Grupo> Grupos, IReadOnlyList<Subgrupo> Subgrupos);

        /// <summary>
        /// Loads the whole tree with two queries, groups first and then subgroups; consumers link
        /// them through Subgrupo.IdGrupo. The articles table is probed once, so both queries agree
        /// on whether counts are real.
        /// </summary>
        internal static Arbol CargarArbol(SqlConnection cnn, SqlTransaction trx = null) {
            bool hayArt = HayArticulosControlados(cnn, trx);
            List<Grupo> grupos = [];
            using (SqlCommand cmd = new(SqlArbolGrupos(hayArt), cnn, trx))
            using (SqlDataReader rd = cmd.ExecuteReader()) {
                while (rd.Read())
                    grupos.Add(new Grupo(rd.GetInt32(0), rd.GetString(1), rd.GetString(2), rd.GetString(3),
                                         rd.GetBoolean(4), rd.GetInt32(5), rd.GetInt32(6), rd.GetInt32(7)));
            }
            List<Subgrupo> subgrupos = [];
            using (SqlCommand cmd = new(SqlArbolSubgrupos(hayArt), cnn, trx))
            using (SqlDataReader rd = cmd.ExecuteReader()) {
                // Column 3 gets a DBNull check because a subgroup may have no group; the other
                // columns are coalesced or cast in the query.
                while (rd.Read())
                    subgrupos.Add(new Subgrupo(rd.GetInt32(0), rd.GetString(1), rd.GetString(2),
                                               rd.IsDBNull(3) ? null : rd.GetInt32(3), rd.GetBoolean(4),
                                               rd.GetString(5), rd.GetInt32(6)));
            }
            return new Arbol(grupos, subgrupos);
        }

        /// <summary>Para precargar la ficha. Devuelve null si el grupo ya no existe.</summary>
        internal static GrupoCaptura CargarGrupo(SqlConnection cnn, int idGrupo, SqlTransaction trx = null) {
            using SqlCommand cmd = new(SqlCargarGrupo, cnn, trx);
            Param(cmd, "@id", SqlDbType.Int, idGrupo);
            using SqlDataReader rd = cmd.ExecuteReader();
            // No row means the group no longer exists, and the caller gets null.
            if (!rd.Read()) return null;
            return new GrupoCaptura {
                IdGrupo = idGrupo,
                Clave = rd.GetString(0),
                Nombre = rd.GetString(1),
                Regimen = GruposControlSanitario.RegimenEfectivo(rd.GetString(2)),
                Fundamento = rd.GetString(3),
                Descripcion = rd.GetString(4),
                Orden = rd.GetInt32(5),
                Activo = rd.GetBoolean(6)
            };
        }

        /// <summary>Para precargar la ficha. Devuelve null si la clasificación ya no existe.
        /// Trae también el grupo.</summary>
        internal static SubgrupoCaptura CargarSubgrupo(SqlConnection cnn, int idClasificacion,
                                                       SqlTransaction trx = null) {
            // Both probes must run before the command is built, because the SQL text of
            // SqlCargarSubgrupo depends on them.
            bool porId = RecetasService.EnlaceTipoPorId(cnn, trx);
            bool conGrupos = GruposDisponibles(cnn, trx);
            using SqlCommand cmd = new(SqlCargarSubgrupo(porId, conGrupos), cnn, trx);
            Param(cmd, "@id", SqlDbType.Int, idClasificacion);
            using SqlDataReader rd = cmd.ExecuteReader();
            if (!rd.Read()) return null;
            // The list and the required type key are trimmed, and blank values become null. For
            // example, "   " becomes null.
            string lista = rd.GetString(2).Trim();
            string tipoClave = rd.GetString(8).Trim();
            // The query turns a NULL maximum into 0, and Math.Max also lifts any negative stored
            // value to 0.
            return new SubgrupoCaptura {
                IdClasificacion = idClasificacion,
                Clave = rd.GetString(0),
                Nombre = rd.GetString(1),
                ListaLgs = lista.Length == 0 ? null : lista,
                IdTipo = rd.IsDBNull(3) ? (int?)null : rd.GetInt32(3),
                MaxUnidades = Math.Max(0, rd.GetInt32(4)),
                Fundamento = rd.GetString(5),
                Descripcion = rd.GetString(6),
                Activo = rd.GetBoolean(7),
                ClaveTipo = tipoClave.Length == 0 ? null : tipoClave,
                IdGrupo = rd.IsDBNull(9) ? (int?)null : rd.GetInt32(9)
            };
        }

        // ------- el motivo al asignar -------------------------------------------

        /// <summary>Decide, bajo candado, si este artículo puede asignarse a este subgrupo. Null = sí puede.</summary>
        internal static string MotivoNoAsignar(SqlConnection cnn, SqlTransaction trx, int idArticulo,
                                               int idClasificacion, int esperaMs = EsperaCandadoMs,
                                               bool conReceta = true) {
            // Without the groups infrastructure or the articles table there is nothing to check,
            // so null (allowed) is returned without taking the lock.
            if (!GruposDisponibles(cnn, trx) || !HayArticulosControlados(cnn, trx))
                return null;
            return MotivoNoAsignarYaSondeado(cnn, trx, idArticulo, idClasificacion, esperaMs, conReceta);
        }

        /// <summary>Igual que MotivoNoAsignar, pero sin re-sondear la infraestructura, para quien ya la sondeó.</summary>
        internal static string MotivoNoAsignarYaSondeado(SqlConnection cnn, SqlTransaction trx, int idArticulo,
                                                         int idClasificacion, int esperaMs = EsperaCandadoMs,
                                                         bool conReceta = true) {
            // The shared lock lets several assignment checks run together but waits behind any
            // save holding it exclusive. It lasts until the caller's transaction ends, so no group
            // or subgroup save can run between this check and the caller's write.
            if (!TomarCandado(cnn, trx, false, esperaMs)) return MotivoCandadoAlAsignar;
            using SqlCommand cmd = new(SqlDatosParaAsignar, cnn, trx);
            Param(cmd, "@id", SqlDbType.Int, idClasificacion);
            Param(cmd, "@idArt", SqlDbType.Int, idArticulo);
            using SqlDataReader rd = cmd.ExecuteReader();
            if (!rd.Read()) return null;   // clasificación borrada al mismo tiempo

            // Column 5 tells whether the article already sits in this subgroup, for example when
            // an existing assignment is saved again.
            bool yaAsignado = rd.GetBoolean(5);
            string codigo = rd.IsDBNull(3) ? null : rd.GetString(3);
            // An existing assignment whose regime code DeCodigo maps to null is let through with
            // no further check.
            if (yaAsignado && GruposControlSanitario.DeCodigo(codigo) == null)
                return null;
            // The active flag is passed as true for an existing assignment, so the group's
            // deactivation is not weighed against an article already in it.
            return GruposControlSanitario.MotivoNoAsignar(
                rd.GetString(0), rd.GetBoolean(1), rd.IsDBNull(2) ? null : rd.GetString(2), codigo,
                rd.GetBoolean(4) || yaAsignado,
                conReceta);
        }

        // ------- el guardado bajo candado ---------------------------------------

        internal static int? GuardarGrupo(GrupoCaptura g, out string motivo) {
            using SqlConnection cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(
                "GuardarGrupo",
                @"C:\ixrizo-inst\IxriZo\Farmacia\GruposControlRepo.cs");
            using SqlTransaction trx = cnn.BeginTransaction();
            // Only a returned id leads to a commit; any refusal rolls back and releases the
            // exclusive lock and the row locks.
            int? id = GuardarGrupo(cnn, trx, g, out motivo);
            if (id == null) { trx.Rollback(); return null; }
            trx.Commit();
            return id;
        }

        /// <summary>
        /// Runs inside the caller's transaction and leaves commit to the caller. It returns the
        /// group id, or null with motivo set to a message for the user.
        /// </summary>
        internal static int? GuardarGrupo(SqlConnection cnn, SqlTransaction trx, GrupoCaptura g,
                                          out string motivo, int esperaMs = EsperaCandadoMs) {
            motivo = null;
            // The exclusive lock waits until no assignment check and no other save holds the
            // resource.
            if (!TomarCandado(cnn, trx, exclusivo: true, esperaMs)) { motivo = MotivoCandadoAlCambiar; return null; }

            // @id is NULL for a new group, so every row is checked; for an existing group its own
            // row is excluded. UPDLOCK with HOLDLOCK keeps another transaction from inserting the
            // same key until this one ends.
            using (SqlCommand cmd = new(
                @"SELECT TOP 1 1 FROM dbo.GruposControlSanitario WITH (UPDLOCK, HOLDLOCK)
                                               WHERE Clave = @clave AND (@id IS NULL OR IdGrupo <> @id)", cnn, trx)) {
                Param(cmd, "@clave", SqlDbType.VarChar, g.Clave, 20);
                Param(cmd, "@id", SqlDbType.Int, g.IdGrupo);
                if (cmd.ExecuteScalar() != null) { motivo = $"La clave «{g.Clave}» ya la usa otro grupo."; return null; }
            }

            // Existing group: it is updated after the regime check. A new group skips the check
            // because no subgroup can reference an id that does not exist yet.
            if (g.IdGrupo is int idG) {
                // El grupo y el régimen se releen bajo candado: mientras la ventana estuvo abierta, otra caja
                // pudo cambiarlo o borrarlo.
                GruposControlSanitario.Regimen regimenActual;
                using (SqlCommand cmd = new(
                    "SELECT Regimen FROM dbo.GruposControlSanitario WITH (UPDLOCK, HOLDLOCK) WHERE IdGrupo = @id",
                    cnn, trx)) {
                    Param(cmd, "@id", SqlDbType.Int, g.IdGrupo);
                    object avista = cmd.ExecuteScalar();
                    if (avista == null || avista == DBNull.Value) {
                        motivo = "El grupo ya no existe: otra caja lo borró. Cierre la pantalla y vuelva a abrirla.";
                        return null;
                    }
                    regimenActual = GruposControlSanitario.RegimenEfectivo(Convert.ToString(avista));
                }
                // Only a regime change needs a decision. The number passed is the article count
                // from SqlArticulosDelGrupoConCandado (0 without the articles table). For example,
                // two subgroups holding 3 and 4 articles give 7.
                if (regimenActual != g.Regimen) {
                    int subgruposQueAlbergan = HayArticulosControlados(cnn, trx)
                        ? Contar(cnn, trx, SqlArticulosDelGrupoConCandado, g.IdGrupo.Value) : 0;
                    motivo = GruposControlSanitario.MotivoNoCambiarRegimen(
                        g.Nombre, regimenActual, g.Regimen, subgruposQueAlbergan);
                    // A null motivo from GruposControlSanitario means the change is allowed, and
                    // the update goes ahead.
                    if (motivo != null) return null;
                }
                using SqlCommand upd = new(@"
                    UPDATE dbo.GruposControlSanitario
                       SET Clave = @clave, Nombre = @nombre, Regimen = @regimen, Fundamento = @fundamento, Descripcion = @descripcion,
                           Orden = @orden, Activo = @activo
                     WHERE IdGrupo = @id;", cnn, trx);
                // Uses the same parameter set as the insert, with @id added afterwards for the
                // WHERE clause.
                ParamsGrupo(upd, g);
                Param(upd, "@id", SqlDbType.Int, g.IdGrupo);
                upd.ExecuteNonQuery();
                return g.IdGrupo;
            }
            using SqlCommand ins = new(@"
                INSERT INTO dbo.GruposControlSanitario (Clave, Nombre, Regimen, Fundamento, Descripcion, Orden, Activo)
                OUTPUT inserted.IdGrupo
                VALUES (@clave, @nombre, @regimen, @fundamento, @descripcion, @orden, @activo);", cnn, trx);
            ParamsGrupo(ins, g);
            // OUTPUT inserted.IdGrupo returns the new identity as the scalar result.
            return Convert.ToInt32(ins.ExecuteScalar());
        }

        internal static int? GuardarSubgrupo(SubgrupoCaptura s, out string motivo) {
            using SqlConnection cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(
                "GuardarSubgrupo",
                @"C:\ixrizo-inst\IxriZo\Farmacia\GruposControlRepo.cs");
            using SqlTransaction trx = cnn.BeginTransaction();
            // Same contract as the group wrapper: it commits only on a returned id and rolls back
            // otherwise.
            int? id = GuardarSubgrupo(cnn, trx, s, out motivo);
            if (id == null) { trx.Rollback(); return null; }
            trx.Commit();
            return id;
        }

        internal static int? GuardarSubgrupo(SqlConnection cnn, SqlTransaction trx, SubgrupoCaptura s,
                                             out string motivo, int esperaMs = EsperaCandadoMs) {
            motivo = null;
            if (!TomarCandado(cnn, trx, exclusivo: true, esperaMs)) { motivo = MotivoCandadoAlCambiar; return null; }

            // Key uniqueness check in the subgroup table, with the same exclusion of the
            // subgroup's own row and the same range lock as for groups.
            using (SqlCommand cmd = new(
                @"SELECT TOP 1 1 FROM dbo.ClasificacionControlados WITH (UPDLOCK, HOLDLOCK)
                                               WHERE Clave = @clave AND (@id IS NULL OR IdClasificacion <> @id)", cnn, trx)) {
                Param(cmd, "@clave", SqlDbType.VarChar, s.Clave, 20);
                Param(cmd, "@id", SqlDbType.Int, s.IdClasificacion);
                if (cmd.ExecuteScalar() != null) { motivo = $"La clave «{s.Clave}» ya la usa otro subgrupo."; return null; }
            }

            bool conGrupos = GruposDisponibles(cnn, trx);
            // Without groups, IdGrupo is ignored and the regime is the default ControladoDeLey. A
            // null result means the chosen group row is gone.
            GruposControlSanitario.Regimen? regimenNuevo = RegimenDeGrupo(cnn, trx, conGrupos ? s.IdGrupo : null);
            if (regimenNuevo == null) {
                motivo = "El grupo elegido ya no existe: otra caja lo borró. Cierre la pantalla y vuelva a abrirla.";
                return null;
            }

            bool porId = RecetasService.EnlaceTipoPorId(cnn, trx);
            // deLey decides whether the list, prescription type and maximum units are written at
            // all.
            bool deLey = GruposControlSanitario.LlevaListaLgs(regimenNuevo.Value);

            if (s.IdClasificacion is int idClf) {
                // Grupo y régimen se releen bajo candado: entre abrir la ficha y guardar pudo cambiar.
                int? grupoActual;
                // Reads the stored group under a row lock. Without groups it reads a typed NULL,
                // so grupoActual is null.
                using (SqlCommand cmd = new(
                    $"SELECT {(conGrupos ? "IdGrupo" : "CAST(NULL AS INT)")}, 1 FROM dbo.ClasificacionControlados WITH (UPDLOCK, HOLDLOCK) WHERE IdClasificacion = @id",
                    cnn, trx)) {
                    Param(cmd, "@id", SqlDbType.Int, s.IdClasificacion);
                    using SqlDataReader rd = cmd.ExecuteReader();
                    if (!rd.Read()) {
                        motivo = "El subgrupo ya no existe: otra caja lo borró. Cierre la pantalla y vuelva a abrirla.";
                        return null;
                    }
                    grupoActual = rd.IsDBNull(0) ? (int?)null : rd.GetInt32(0);
                }
                // A move matters only if the regime differs. Without groups, grupoActual and the
                // new regime both come from a null group, so both are ControladoDeLey and no check
                // runs. Moving a subgroup with 5 articles from no group into a group with another
                // regime passes 5 to MotivoNoMoverSubgrupo.
                if (grupoActual != s.IdGrupo) {
                    // If the previous group's row is gone, RegimenDeGrupo returns null and the ??
                    // falls back to the default too.
                    GruposControlSanitario.Regimen regimenDeAntes = RegimenDeGrupo(cnn, trx, grupoActual)
                        ?? GruposControlSanitario.Regimen.ControladoDeLey;   // sin grupo: el default, como siempre
                    if (regimenDeAntes != regimenNuevo.Value) {
                        int articulos = HayArticulosControlados(cnn, trx)
                            ? Contar(cnn, trx, SqlArticulosDelSubgrupoConCandado, s.IdClasificacion.Value) : 0;
                        motivo = GruposControlSanitario.MotivoNoMoverSubgrupo(
                            s.Nombre, regimenDeAntes, regimenNuevo.Value, articulos);
                        if (motivo != null) return null;
                    }
                }

                // For a regime without a list, setGrupos is empty, so the update leaves the stored
                // list, type and maximum as they were instead of clearing them.
                string setGrupos = deLey ? ", Grupo = @lista, RequiereTipoReceta = @tipoClave"
                                           + (porId ? ", IdTipoRecetaRequerida = @idTipo" : "")
                                           + ", MaxUnidadesPorReceta = @max"
                                         : "";
                using SqlCommand upd = new($@"
                    UPDATE dbo.ClasificacionControlados
                       SET Clave = @clave, Nombre = @nombre{(conGrupos ? ", IdGrupo = @idGrupo" : "")}, NormaAplicable = @norma, Descripcion = @desc,
                           Activo = @activo{setGrupos}
                     WHERE IdClasificacion = @id;", cnn, trx);
                // ParamsSubgrupo binds every parameter, including ones this SQL text may not use,
                // such as @idGrupo without groups or @idTipo when porId is false.
                ParamsSubgrupo(upd, s, deLey);
                Param(upd, "@id", SqlDbType.Int, s.IdClasificacion);
                upd.ExecuteNonQuery();
                return s.IdClasificacion;
            }

            using SqlCommand ins = new(
                $@"
                INSERT INTO dbo.ClasificacionControlados
                    (Clave, Nombre, Grupo, RequiereTipoReceta{(porId ? ", IdTipoRecetaRequerida" : "")}, MaxUnidadesPorReceta,
                     NormaAplicable, Descripcion, Activo{(conGrupos ? ", IdGrupo" : "")})
                OUTPUT inserted.IdClasificacion
                VALUES (@clave, @nombre, @lista, @tipoClave{(porId ? ", @idTipo" : "")}, @max, @norma, @desc, @activo{(conGrupos ? ", @idGrupo" : "")});",
                cnn, trx);
            // On insert the list, type and maximum columns are always named. For a regime without
            // a list, ParamsSubgrupo sends NULL for them.
            ParamsSubgrupo(ins, s, deLey);
            return Convert.ToInt32(ins.ExecuteScalar());
        }

        /// <summary>
        /// A null id means no group and gives the default regime, and a missing row gives null.
        /// Otherwise it maps the stored code and keeps the row locked until the transaction ends,
        /// so the regime cannot change under the save.
        /// </summary>
        private static GruposControlSanitario.Regimen? RegimenDeGrupo(SqlConnection cnn, SqlTransaction trx,
                                                                        int? idGrupo) {
            if (idGrupo is null) return GruposControlSanitario.Regimen.ControladoDeLey;   // subgrupo suelto
            using SqlCommand cmd = new(
                "SELECT Regimen FROM dbo.GruposControlSanitario WITH (UPDLOCK, HOLDLOCK) WHERE IdGrupo = @id", cnn, trx);
            Param(cmd, "@id", SqlDbType.Int, idGrupo);
            object v = cmd.ExecuteScalar();
            return v == null || v == DBNull.Value ? null
                 : GruposControlSanitario.RegimenEfectivo(Convert.ToString(v));
        }

        private static int Contar(SqlConnection cnn, SqlTransaction trx, string sql, int id) {
            using SqlCommand cmd = new(sql, cnn, trx);
            Param(cmd, "@id", SqlDbType.Int, id);
            // A null scalar counts as 0; COUNT(*) itself always returns a row.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }

        /// <summary>
        /// Blank free-text fields become NULL through Nulo, and the regime is stored as its code
        /// via GruposControlSanitario.Codigo.
        /// </summary>
        private static void ParamsGrupo(SqlCommand cmd, GrupoCaptura g) {
            Param(cmd, "@clave", SqlDbType.VarChar, g.Clave, 20);
            Param(cmd, "@nombre", SqlDbType.NVarChar, g.Nombre, 100);
            Param(cmd, "@regimen", SqlDbType.VarChar, GruposControlSanitario.Codigo(g.Regimen), 20);
            Param(cmd, "@fundamento", SqlDbType.NVarChar, Nulo(g.Fundamento), 150);
            Param(cmd, "@descripcion", SqlDbType.NVarChar, Nulo(g.Descripcion), 300);
            Param(cmd, "@orden", SqlDbType.Int, g.Orden);
            Param(cmd, "@activo", SqlDbType.Bit, g.Activo);
        }

        private static void ParamsSubgrupo(SqlCommand cmd, SubgrupoCaptura s, bool deLey) {
            Param(cmd, "@clave", SqlDbType.VarChar, s.Clave, 20);
            Param(cmd, "@nombre", SqlDbType.NVarChar, s.Nombre, 100);
            // Always bound, even when the SQL has no IdGrupo column; a null group is sent as NULL.
            Param(cmd, "@idGrupo", SqlDbType.Int, s.IdGrupo);
            Param(cmd, "@norma", SqlDbType.NVarChar, Nulo(s.Fundamento), 100);
            Param(cmd, "@desc", SqlDbType.NVarChar, Nulo(s.Descripcion), 300);
            Param(cmd, "@activo", SqlDbType.Bit, s.Activo);
            // Sólo un régimen de ley lleva lista, tipo de receta y máximo de unidades.
            Param(cmd, "@lista", SqlDbType.VarChar, deLey ? Nulo(s.ListaLgs) : null, 50);
            Param(cmd, "@tipoClave", SqlDbType.VarChar, deLey ? Nulo(s.ClaveTipo) : null, 20);
            Param(cmd, "@idTipo", SqlDbType.Int, deLey ? s.IdTipo : (int?)null);
            Param(cmd, "@max", SqlDbType.Int, deLey ? s.MaxUnidades : null);
        }

        /// <summary>
        /// Whitespace-only text becomes null, and other text is trimmed. For example, "  abc "
        /// becomes "abc".
        /// </summary>
        private static string Nulo(string texto) =>
            string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();

        private static void Param(SqlCommand cmd, string nombre, SqlDbType tipo, object valor, int largo = 0) {
            // A length is set only when it is positive, so fixed-size types such as Int and Bit
            // use the overload without a length.
            SqlParameter p = largo > 0 ? cmd.Parameters.Add(nombre, tipo, largo) : cmd.Parameters.Add(nombre, tipo);
            // A null value becomes DBNull.Value so SQL Server receives NULL.
            p.Value = valor ?? DBNull.Value;
        }

        /// <summary>
        /// Form data for a group. A null IdGrupo makes GuardarGrupo insert, and a non-null one
        /// makes it update that row.
        /// </summary>
        internal sealed class GrupoCaptura {
            public int? IdGrupo { get; init; }
            public string Clave { get; init; } = "";
            public string Nombre { get; init; } = "";
            public GruposControlSanitario.Regimen Regimen { get; init; }
            public string Fundamento { get; init; } = "";
            public string Descripcion { get; init; } = "";
            public int Orden { get; init; }
            public bool Activo { get; init; } = true;
        }

        /// <summary>
        /// Form data for a subgroup. A null IdClasificacion means insert, and a null IdGrupo means
        /// no group, which takes the default regime ControladoDeLey.
        /// </summary>
        internal sealed class SubgrupoCaptura {
            public int? IdClasificacion { get; init; }
            public string Clave { get; init; } = "";
            public string Nombre { get; init; } = "";
            public int? IdGrupo { get; init; }
            public string ListaLgs { get; init; }
            public int? IdTipo { get; init; }
            public string ClaveTipo { get; init; }
            public int MaxUnidades { get; init; }
            public string Fundamento { get; init; } = "";
            public string Descripcion { get; init; } = "";
            public bool Activo { get; init; } = true;
        }
    }
}
