using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Core.Vistas;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas
{
    /// <summary>Escritura de las dos tablas de las vistas nombradas. Una vista se "crea"
    /// con tres pasos que deben ser uno solo: da de alta la entidad, la publica en cada
    /// caja y, si arranca de una existente, copia el renglón del menú. Se dejan los tres
    /// en una transacción: si algo falla a la mitad, ninguna caja recibe una vista que
    /// todavía no existe en `VistasNombradas` (foto colgada).</summary>
    public sealed class VistasNombradasService
    {
        internal const string AccionCrearVista = "CrearVista";
        internal const string AccionDesactivarVista = "DesactivarVista";
        internal const string AccionReactivarVista = "ReactivarVista";

        /// <summary>Escritura de la entidad: no solo INSERTa esta tabla, PUBLICA la
        /// vista en cada caja, así que es escritura a VPA de todas las cajas.</summary>
        public (int IdVistaNombrada, int? IdRenglonMenu) Crear(
            string claveBase,
            string nombre,
            int? idVistaMenuOrigen,
            IReadOnlyList<(string Rejilla, string Json, IReadOnlyDictionary<string, string>? Anchos)> rejillas,
            int idUsuario,
            int? idCaja)
        {
            // The central check runs before any connection is opened, so a non-central caller
            // never starts a transaction.
            VistasPublicadasService.ExigirCentral();

            using var cnn = SqlConnectionFactory.OpenNew("Crear");
            using var tx = cnn.BeginTransaction();
            try
            {
                // The existence of the menu table is probed through its id column. When the table
                // is absent, no module is looked up and no menu row is copied, and the view is
                // still created and published.
                var hayVps = Escalar(cnn, tx,
                    "SELECT CASE WHEN COL_LENGTH(N'dbo.VistasPersonalizadas', N'id') IS NULL THEN 0 ELSE 1 END") == 1;

                // El módulo dueño del menú de donde se copia, y los nombres ya en uso.
                string? moduloOrigen = null;
                if (idVistaMenuOrigen.HasValue && hayVps)
                {
                    using var siguiente = new SqlCommand(
                        "SELECT modulo FROM dbo.VistasPersonalizadas WHERE id = @id;", cnn, tx);
                    siguiente.Parameters.AddWithValue("@id", idVistaMenuOrigen.Value);
                    moduloOrigen = siguiente.ExecuteScalar() as string;
                }

                // These locks are held until Commit or Rollback. A second creation for the same
                // ClaveBase blocks here until the first one finishes, so the names both of them
                // validate against are current.
                var enUso = Nombres(cnn, tx, "SELECT Nombre FROM dbo.VistasNombradas WITH (UPDLOCK, HOLDLOCK) WHERE ClaveBase = @p;", claveBase);
                var enGrupo = moduloOrigen is null
                    ? new List<string>()
                    : Nombres(cnn, tx, "SELECT nombre_item FROM dbo.VistasPersonalizadas WITH (UPDLOCK, HOLDLOCK) WHERE modulo = @p;", moduloOrigen);

                var (valido, nombreNormalizado, mensaje) = NombreVistaNueva.Validar(
                    nombre, moduloOrigen ?? "de esta pantalla", enGrupo.Concat(enUso));
                // The transaction is still open at this point, so the catch below rolls it back
                // before the rejection reaches the caller.
                if (!valido) throw new VistaRechazadaException(mensaje ?? "El nombre no es válido.");

                int nuevaVista;
                using (var insert = new SqlCommand($@"
INSERT INTO dbo.VistasNombradas (ClaveBase, Nombre, IdVistaMenuOrigen, Activo, IdUsuario, Fecha)
OUTPUT INSERTED.IdVistaNombrada
VALUES (@b, @n, @o, 1, @u, {Configuracion.HorarioSistema.SqlAhora()});", cnn, tx))
                {
                    insert.Parameters.AddWithValue("@b", claveBase);
                    insert.Parameters.AddWithValue("@n", nombreNormalizado);
                    // A view created without a source stores NULL in IdVistaMenuOrigen, not zero.
                    insert.Parameters.AddWithValue("@o", (object?)idVistaMenuOrigen ?? DBNull.Value);
                    insert.Parameters.AddWithValue("@u", idUsuario);
                    nuevaVista = Convert.ToInt32(insert.ExecuteScalar());
                }

                var claveVista = ClaveVista.DeNombrada(claveBase, nuevaVista);

                new VistasPublicadasService().PublicarEnTx(cnn, tx,
                    rejillas.Select(r => (string.IsNullOrEmpty(r.Rejilla) ? claveVista : ClaveVista.DeRejilla(claveVista, r.Rejilla), r.Json, r.Anchos)).ToList(),
                    idUsuario, idCaja);

                int? idRenglon = null;
                // The module is null when the source row was not found or its module is NULL. In
                // that case nothing is copied, even though an origin id was given.
                if (idVistaMenuOrigen.HasValue && hayVps && moduloOrigen is not null)
                {
                    idRenglon = CopiarRenglon(cnn, tx, idVistaMenuOrigen.Value, moduloOrigen,
                        nombreNormalizado!, idUsuario);
                }
                // idRenglon is also null when CopiarRenglon finds no source row, and then
                // IdVistaMenu is left unset.
                if (idRenglon.HasValue)
                {
                    using var enlazar = new SqlCommand(
                        "UPDATE dbo.VistasNombradas SET IdVistaMenu = @m WHERE IdVistaNombrada = @v;", cnn, tx);
                    enlazar.Parameters.AddWithValue("@m", idRenglon.Value);
                    enlazar.Parameters.AddWithValue("@v", nuevaVista);
                    enlazar.ExecuteNonQuery();
                }

                VistasPublicadasService.Bitacora(cnn, tx, claveVista, AccionCrearVista, null, null, nombreNormalizado, idUsuario, idCaja);

                // Publishing, the menu copy and the log entry all become visible together at this
                // point or not at all.
                tx.Commit();
                return (nuevaVista, idRenglon);
            }
            catch
            {
                // Rollback errors are swallowed so that the exception that caused the failure is
                // the one rethrown.
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>Copia el renglón de origen a una fila nueva con la MISMA ruta y el
        /// módulo y subgrupo de origen, con el nombre de esta vista. Tres decisiones:
        /// la ruta no se toca, el módulo no se pide y el subgrupo no se inventa. `id` e
        /// incluso `clave` (si ya está tomada por otro renglón) quedan por su lado.
        /// Devuelve el id del renglón nuevo, o null si el origen no existe.</summary>
        private static int? CopiarRenglon(SqlConnection cnn, SqlTransaction tx,
            int idOrigen, string modulo, string nombre, int idUsuario)
        {
            // Todas las columnas salvo `id` se copian del renglón de origen.
            var columnas = PlanRenglonMenu.Columnas(Nombres(cnn, tx,
                "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.VistasPersonalizadas') AND name <> @p;", "id"));

            // `clave` es UNIQUE y se deriva del nombre: crear dos vistas del mismo
            // grupo al mismo tiempo puede chocar.
            var claveDeseada = Helpers.VistasClaveHelper.GenerarClave(modulo, nombre);
            var claveTomada = false;
            if (columnas.Any(p => p.columna == "clave"))
            {
                // The UPDLOCK/HOLDLOCK on the clave lookup keeps that key range locked until
                // commit. A concurrent creation that derives the same clave then waits here
                // instead of colliding on the insert.
                using var existe = new SqlCommand(
                    "SELECT COUNT(*) FROM dbo.VistasPersonalizadas WITH (UPDLOCK, HOLDLOCK) WHERE clave = @c;", cnn, tx);
                existe.Parameters.AddWithValue("@c", claveDeseada);
                claveTomada = Convert.ToInt32(existe.ExecuteScalar()) > 0;
            }

            var columnasSql = string.Join(", ", columnas.Select(p => $"[{p.columna}]"));
            var seleccion = string.Join(", ", columnas.Select(p =>
                p.columna == "clave" && claveTomada ? "NULL" : p.valorSql));

            using var ins = new SqlCommand($@"
INSERT INTO dbo.VistasPersonalizadas ({columnasSql})
OUTPUT INSERTED.id
SELECT {seleccion} FROM dbo.VistasPersonalizadas WHERE id = @origen;", cnn, tx);
            ins.Parameters.AddWithValue("@origen", idOrigen);
            // The column expressions in seleccion may refer to @Nombre, @IdUsuario and @Clave, so
            // all three are always supplied.
            ins.Parameters.AddWithValue("@Nombre", nombre);
            ins.Parameters.AddWithValue("@IdUsuario", idUsuario);
            ins.Parameters.AddWithValue("@Clave", claveDeseada);
            var nuevo = ins.ExecuteScalar();
            // If the source id does not exist, the INSERT...SELECT inserts nothing, ExecuteScalar
            // yields null and no row is created.
            if (nuevo is null || nuevo is DBNull) return null;
            var idNuevo = Convert.ToInt32(nuevo);

            // This is only reached after the insert has returned an id, because ClaveDesempatada
            // needs that id to build the suffix.
            if (claveTomada)
            {
                using var arreglar = new SqlCommand(
                    "UPDATE dbo.VistasPersonalizadas SET clave = @c WHERE id = @id;", cnn, tx);
                arreglar.Parameters.AddWithValue("@c", ClaveDesempatada(claveDeseada, idNuevo));
                arreglar.Parameters.AddWithValue("@id", idNuevo);
                arreglar.ExecuteNonQuery();
            }

            return idNuevo;
        }

        /// <summary>Grupo de un renglón del menú y su subgrupo real.</summary>
        public (string grupo, string? ventana)? GrupoDeRenglon(int idVistaMenu)
        {
            using var cnn = SqlConnectionFactory.OpenNew("GrupoDeRenglon");
            // Un SELECT que nombra una columna que no existe falla aunque el IF la pida
            // antes: el texto se compila entero. Por eso dos sentencias.
            var hayCatSubgrupo = Escalar(cnn, null,
                "SELECT CASE WHEN COL_LENGTH(N'dbo.VistasPersonalizadas', N'subgrupo') IS NULL THEN 0 ELSE 1 END") == 1;
            using var cmd = new SqlCommand(hayCatSubgrupo
                ? "EXEC sp_executesql N'SELECT modulo, subgrupo FROM dbo.VistasPersonalizadas WHERE id = @m', N'@m INT', @m = @m;"
                : "SELECT modulo, CAST(NULL AS NVARCHAR(120)) FROM dbo.VistasPersonalizadas WHERE id = @m;", cnn);
            cmd.Parameters.AddWithValue("@m", idVistaMenu);
            using var rd = cmd.ExecuteReader();
            // A row whose module is NULL is treated the same as a missing row.
            if (!rd.Read() || rd.IsDBNull(0)) return null;
            return (rd.GetString(0), rd.IsDBNull(1) ? null : rd.GetString(1));
        }

        /// <summary>La clave con el sufijo `_{id}`. Se recorta la base si el total se
        /// pasara de 60.</summary>
        internal static string ClaveDesempatada(string clave, int id)
        {
            var sufijo = "_" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Example: for id 123 the suffix is "_123" (4 characters), so the base may keep 56
            // characters and the result never exceeds 60. Math.Max keeps Substring from getting a
            // negative length.
            var cabe = 60 - sufijo.Length;
            var baseClave = clave.Length <= cabe
                ? clave
                : clave.Substring(0, Math.Max(0, cabe)).TrimEnd('_');
            return baseClave + sufijo;
        }

        /// <summary>Nombres en uso dentro de un módulo del menú.</summary>
        public IReadOnlyList<string> NombresDelGrupo(string modulo)
        {
            using var cnn = SqlConnectionFactory.OpenNew("NombresDelGrupo");
            return Nombres(cnn, null,
                "SELECT nombre_item FROM dbo.VistasPersonalizadas WHERE modulo = @p;", modulo ?? string.Empty);
        }

        /// <summary>Vista nombrada activa que usa un renglón del menú, si hay una.</summary>
        public (int IdVistaNombrada, string ClaveBase)? VistaNombradaDeRenglon(int idVistaMenu)
        {
            // Non-positive ids skip the round trip to the database.
            if (idVistaMenu <= 0) return null;
            using var cnn = SqlConnectionFactory.OpenNew("VistaNombradaDeRenglon");
            // When the table is absent, the batch returns no result set, Read returns false and
            // the method returns null.
            using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.VistasNombradas', N'U') IS NOT NULL
    SELECT TOP 1 IdVistaNombrada, ClaveBase FROM dbo.VistasNombradas WHERE IdVistaMenu = @m AND Activo = 1;", cnn);
            cmd.Parameters.AddWithValue("@m", idVistaMenu);
            using var rd = cmd.ExecuteReader();
            return rd.Read() ? (rd.GetInt32(0), rd.GetString(1)) : null;
        }

        /// <summary>Vistas nombradas activas de una pantalla.</summary>
        public IReadOnlyList<(int IdVistaNombrada, string Nombre)> DeClaveBase(string claveBase)
        {
            var rows = new List<(int, string)>();
            using var cnn = SqlConnectionFactory.OpenNew("DeClaveBase");
            // El nombre de la vista es el de su renglón del menú (puntero IdVistaMenu);
            // el Nombre guardado es la copia de arranque. LEFT JOIN, no JOIN: un renglón
            // borrado no debe esconder la vista.
            var hayVps = Escalar(cnn, null,
                "SELECT CASE WHEN COL_LENGTH(N'dbo.VistasPersonalizadas', N'id') IS NULL THEN 0 ELSE 1 END") == 1;
            // Views are ordered by the stored Nombre, not by the menu name that is displayed, so
            // the list can look out of alphabetical order after a rename in the menu.
            var sql = hayVps
                ? @"SELECT n.IdVistaNombrada, ISNULL(v.nombre_item, n.Nombre) FROM dbo.VistasNombradas n
                    LEFT JOIN dbo.VistasPersonalizadas v ON v.id = n.IdVistaMenu
                    WHERE n.ClaveBase = @b AND n.Activo = 1 ORDER BY n.Nombre;"
                : "SELECT IdVistaNombrada, Nombre FROM dbo.VistasNombradas WHERE ClaveBase = @b AND Activo = 1 ORDER BY Nombre;";
            using var cmd = new SqlCommand(sql, cnn);
            // A null ClaveBase is queried as an empty string.
            cmd.Parameters.AddWithValue("@b", claveBase ?? string.Empty);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) rows.Add((rd.GetInt32(0), rd.GetString(1)));
            return rows;
        }

        /// <summary>Desactiva la vista en `VistasNombradas` y baja su renglón del
        /// menú por el puntero `IdVistaMenu`. Una sola transacción.</summary>
        public void Desactivar(int idVistaNombrada, int idUsuario, int? idCaja)
            => CambiarEstado(idVistaNombrada, activar: false, idUsuario, idCaja, AccionDesactivarVista);

        /// <summary>El simétrico de Desactivar: vuelve a encender la vista nombrada y
        /// su renglón del menú que estaban apagados.</summary>
        public void Reactivar(int idVistaNombrada, int idUsuario, int? idCaja)
            => CambiarEstado(idVistaNombrada, activar: true, idUsuario, idCaja, AccionReactivarVista);

        private void CambiarEstado(int idVistaNombrada, bool activar,
            int idUsuario, int? idCaja, string accion)
        {
            // The same central restriction as creation applies to activating and deactivating.
            VistasPublicadasService.ExigirCentral();
            using var cnn = SqlConnectionFactory.OpenNew(activar ? "Reactivar" : "Desactivar");
            using var tx = cnn.BeginTransaction();
            try
            {
                string? clave = null;
                int? renglon = null;
                // UPDLOCK serializes concurrent activations and deactivations of the same view
                // until commit.
                using (var sel = new SqlCommand(
                    "SELECT ClaveBase, IdVistaMenu FROM dbo.VistasNombradas WITH (UPDLOCK) WHERE IdVistaNombrada = @v;",
                    cnn, tx))
                {
                    sel.Parameters.AddWithValue("@v", idVistaNombrada);
                    using var rd = sel.ExecuteReader();
                    if (rd.Read())
                    {
                        clave = rd.GetString(0);
                        renglon = rd.IsDBNull(1) ? (int?)null : rd.GetInt32(1);
                    }
                }
                // An unknown id rolls back and returns without an error and without a log entry.
                if (clave is null) { tx.Rollback(); return; }

                var siNo = activar ? 1 : 0;
                using (var upd = new SqlCommand(
                    "UPDATE dbo.VistasNombradas SET Activo = @s WHERE IdVistaNombrada = @v;", cnn, tx))
                {
                    upd.Parameters.AddWithValue("@s", siNo);
                    upd.Parameters.AddWithValue("@v", idVistaNombrada);
                    upd.ExecuteNonQuery();
                }
                // A view with no linked menu row only changes its own Activo flag.
                if (renglon.HasValue)
                {
                    using var cmd = new SqlCommand(
                        "UPDATE dbo.VistasPersonalizadas SET activo = @s WHERE id = @m;", cnn, tx);
                    cmd.Parameters.AddWithValue("@s", siNo);
                    cmd.Parameters.AddWithValue("@m", renglon.Value);
                    cmd.ExecuteNonQuery();
                }

                VistasPublicadasService.Bitacora(cnn, tx,
                    ClaveVista.DeNombrada(clave, idVistaNombrada),
                    accion, null, null, null, idUsuario, idCaja);
                tx.Commit();
            }
            catch
            {
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>Estado de las vistas nombradas, indexado por el id de su renglón del
        /// menú: id, ClaveBase, Activo y Nombre.</summary>
        public IReadOnlyDictionary<int, (int IdVistaNombrada, string ClaveBase, bool Activo, string? Nombre)> PorRenglonDelMenu()
        {
            var map = new Dictionary<int, (int, string, bool, string?)>();
            using var cnn = SqlConnectionFactory.OpenNew("PorRenglonDelMenu");
            using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.VistasNombradas', N'U') IS NOT NULL
    SELECT IdVistaMenu, IdVistaNombrada, ClaveBase, CAST(Activo AS INT), Nombre
    FROM dbo.VistasNombradas
    WHERE IdVistaMenu IS NOT NULL
    ORDER BY Activo, IdVistaNombrada;", cnn);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Rows come ordered by Activo and then by id, and each later row overwrites the
                // earlier one for the same menu row. So an active view wins over inactive ones,
                // and among views with the same state the highest IdVistaNombrada wins.
                map[rd.GetInt32(0)] = (rd.GetInt32(1), rd.GetString(2), rd.GetInt32(3) == 1, rd.GetString(4));
            }
            return map;
        }

        /// <summary>Nombres existentes en una lista. `WITH (UPDLOCK, HOLDLOCK)` serializa
        /// la validación de unicidad contra el INSERT que viene después, que sin el
        /// candado dejaba ventana a un alta duplicada entre dos cajas.</summary>
        private static List<string> Nombres(SqlConnection cnn, SqlTransaction? tx, string sql, string parametro)
        {
            var lista = new List<string>();
            using var cmd = new SqlCommand(sql, cnn, tx);
            cmd.Parameters.AddWithValue("@p", parametro);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) if (!rd.IsDBNull(0)) lista.Add(rd.GetString(0));
            return lista;
        }

        private static int Escalar(SqlConnection cnn, SqlTransaction? tx, string sql)
        {
            using var cmd = new SqlCommand(sql, cnn, tx);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }
}
