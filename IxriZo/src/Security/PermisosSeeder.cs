using System;
using System.Collections.Generic;
using IxriZo.Configuracion;
using IxriZo.Core.Security;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Security
{
    /// <summary>
    /// Sincronización de la infraestructura RBAC:
    /// tablas <c>FuncionesPermiso</c> y <c>RolPermisos</c> más el catálogo del código.
    /// Es IDEMPOTENTE: puede ejecutarse en cada arranque.
    ///
    ///   • Crea las tablas si no existen (una BD recién restaurada desde un respaldo
    ///     puede no incluir tablas creadas después de ese respaldo).
    ///   • Inserta las funciones del catálogo del código que todavía no existan y actualiza
    ///     módulo y descripción de las que ya existen.
    ///   • Concede a cada rol de fábrica las funciones del seed que se acaban de crear.
    ///
    /// REGLA FIRME: ningún rol existente pierde acceso. Esto concede, no revoca.
    /// </summary>
    public static class PermisosSeeder
    {
        private const int TamanoLote = 500;

        public static void Sincronizar()
        {
            using var cnn = SqlConnectionFactory.OpenNew();

            AsegurarTablas(cnn);
            SincronizarVistas(cnn);
            var nuevas = SincronizarCatalogoFunciones(cnn);

            foreach (var (rol, clavesRol) in Permisos.PermisosPorRolDefault)
            {
                // El rol Admin no se siembra.
                if (string.Equals(rol, "Admin", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Solo las funciones que realmente se crearon ahora: lo ya existente no se vuelve a tocar
                // y, en especial, no se le devuelve nada a quien un administrador haya quitado a propósito.
                var sembradas = new List<string>();
                foreach (var k in clavesRol) if (nuevas.Contains(k)) sembradas.Add(k);
                if (sembradas.Count == 0) continue;

                // Se resuelve (o se crea) el puesto de fábrica; 0 si no se pudo o fue dado de baja.
                var idRol = AsegurarRolFabrica(cnn, null, rol);
                if (idRol > 0) InsertarRolPermisosSiFaltan(cnn, idRol, sembradas);
            }
        }

        /// <summary>
        /// El catálogo de grupos de vistas (<c>FuncionesPermiso</c> con módulo «Vistas») se calca de los
        /// módulos definidos en <c>VistasPersonalizadas</c>: cada grupo del menú tiene su función
        /// <c>FUNC_VISTA_*</c> para poder asignarlo a los roles.
        /// </summary>
        public static void SincronizarVistas(SqlConnection cnn)
        {
            // 1) Nombre de cada grupo definido en la base.
            var grupos = new List<string>();
            try
            {
                using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.VistasPersonalizadas', N'U') IS NOT NULL
BEGIN
    SELECT DISTINCT LTRIM(RTRIM(modulo))
    FROM dbo.VistasPersonalizadas
    WHERE ISNULL(modulo, N'') <> N'';
END
ELSE
BEGIN
    SELECT CAST(NULL AS NVARCHAR(150)) AS modulo WHERE 1 = 0;
END;", cnn);
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) if (!rd.IsDBNull(0)) grupos.Add(rd.GetString(0));
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[PermisosSeeder] grupos de vistas: " + ex.Message);
                return;
            }

            // 2) Los que todavía no existen se insertan; los que ya están se quedan como están.
            var existentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var nuevas     = new List<(string Clave, string Descripcion)>();
            foreach (var g in grupos)
            {
                var clave = "FUNC_VISTA_" + VistasClaveHelper.GenerarClave(g);
                if (existentes.Add(clave))
                    nuevas.Add((clave, Truncar(AreasPermiso.TextoGrupoVista(g), 200)));
            }
            if (nuevas.Count > 0)
            {
                try
                {
                    for (int lo = 0; lo < nuevas.Count; lo += TamanoLote)
                    {
                        int hi = Math.Min(lo + TamanoLote, nuevas.Count);
                        InsertarLoteVistas(cnn, nuevas, lo, hi);
                    }
                }
                catch (Exception ex) { AppLogger.Debug("[PermisosSeeder] alta de grupos de vistas: " + ex.Message); }
            }

            // 3) Las descripciones con el formato antiguo pasan al actual.
            try
            {
                using var cmd = new SqlCommand(@"
UPDATE dbo.FuncionesPermiso
SET Descripcion = LEFT(N'Acceso al grupo de menú «' + LTRIM(RTRIM(SUBSTRING(Descripcion, 25, 200))) + N'»', 200)
WHERE Clave LIKE N'FUNC[_]VISTA[_]%' AND Descripcion LIKE N'Ver el grupo de vistas: %';", cnn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { AppLogger.Debug("[PermisosSeeder] texto de grupos de vistas: " + ex.Message); }

            // Concesión inicial de los grupos de vistas a los roles, una sola vez por base.
            if (grupos.Count > 0) ConcederGruposBaseUnaVez(cnn);

            // 4) Los grupos que ya no están activos en el menú se desactivan, y se reactivan si vuelven.
            try { AjustarVigenciaGruposVista(cnn); }
            catch (Exception ex) { AppLogger.Debug("[PermisosSeeder] vigencia de grupos de vistas: " + ex.Message); }
        }

        /// <summary>
        /// Desactiva (<c>Activo = 0</c>, sin borrar) las funciones <c>FUNC_VISTA_*</c> cuyo grupo ya no
        /// está activo en <c>VistasPersonalizadas</c>, y reactiva las que vuelven a estarlo.
        /// </summary>
        /// <returns>(bajados, subidos): filas desactivadas y reactivadas.</returns>
        public static (int Bajados, int Subidos) AjustarVigenciaGruposVista(SqlConnection cnn, SqlTransaction tx = null)
        {
            // Sin las tablas o columnas necesarias no hay nada que ajustar.
            using (var cvPru = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.VistasPersonalizadas', N'U') IS NOT NULL
             AND COL_LENGTH('dbo.VistasPersonalizadas', 'activo') IS NOT NULL
             AND OBJECT_ID(N'dbo.FuncionesPermiso', N'U') IS NOT NULL
             AND COL_LENGTH('dbo.FuncionesPermiso', 'Activo') IS NOT NULL
        THEN 1 ELSE 0 END", cnn, tx))
            {
                if (Convert.ToInt32(cvPru.ExecuteScalar() ?? 0) != 1) return (0, 0);
            }

            var vigentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SqlCommand(
                "SELECT DISTINCT LTRIM(RTRIM(modulo)) FROM dbo.VistasPersonalizadas WHERE activo = 1 AND ISNULL(modulo, N'') <> N''", cnn, tx))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read())
                    if (!rd.IsDBNull(0)) vigentes.Add("FUNC_VISTA_" + VistasClaveHelper.GenerarClave(rd.GetString(0)));

            if (vigentes.Count == 0) return (0, 0);

            // Un solo lote: primero se desactivan los que ya no están y luego se reactivan los que volvieron.
            using var cmd2 = new SqlCommand { Connection = cnn, Transaction = tx };
            var pars = new List<string>(vigentes.Count);
            int iPar = 0;
            foreach (var c in vigentes)
            {
                var p = "@v" + (iPar++);
                cmd2.Parameters.AddWithValue(p, c);
                pars.Add(p);
            }
            var lista = string.Join(", ", pars);
            cmd2.CommandText = $@"
UPDATE dbo.FuncionesPermiso SET Activo = 0
WHERE Clave LIKE N'FUNC[_]VISTA[_]%' AND ISNULL(Activo, 1) = 1 AND Clave NOT IN ({lista});
SELECT @@ROWCOUNT;
UPDATE dbo.FuncionesPermiso SET Activo = 1
WHERE Clave IN ({lista}) AND Activo = 0;
SELECT @@ROWCOUNT;";
            int bajados = 0, subidos = 0;
            using (var rd = cmd2.ExecuteReader())
            {
                if (rd.Read()) bajados = Convert.ToInt32(rd.GetValue(0));
                if (rd.NextResult() && rd.Read()) subidos = Convert.ToInt32(rd.GetValue(0));
            }
            return (bajados, subidos);
        }

        private static void InsertarLoteVistas(
            SqlConnection cnn, List<(string Clave, string Descripcion)> filas, int inicio, int fin)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(@"INSERT INTO dbo.FuncionesPermiso (Clave, Modulo, Descripcion, Activo)
SELECT v.Clave, @m, v.Descripcion, 1
FROM (VALUES ");
            using var cmd = new SqlCommand { Connection = cnn };
            cmd.Parameters.AddWithValue("@m", "Vistas");
            for (int i = inicio; i < fin; i++)
            {
                if (i > inicio) sb.Append(',');
                sb.Append($"(@c{i},@d{i})");
                cmd.Parameters.AddWithValue($"@c{i}", filas[i].Clave);
                cmd.Parameters.AddWithValue($"@d{i}", filas[i].Descripcion);
            }
            sb.Append(@") AS v (Clave, Descripcion)
WHERE NOT EXISTS (SELECT 1 FROM dbo.FuncionesPermiso WHERE Clave = v.Clave);");
            cmd.CommandText = sb.ToString();
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Concesión inicial de los grupos de vistas a los roles.
        ///
        /// <para>
        /// Solo se corre UNA vez en la base —marca en ConfiguracionSistema—: después un administrador puede
        /// haber quitado grupos a un rol a propósito y no hay que volvérselos a dar en cada arranque.
        /// </para>
        /// </summary>
        private static void ConcederGruposBaseUnaVez(SqlConnection cnn)
        {
            try
            {
                using (var mark = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.ConfiguracionSistema', N'U') IS NOT NULL "
                        + " AND EXISTS (SELECT 1 FROM dbo.ConfiguracionSistema WHERE Clave = @k) THEN 1 ELSE 0 END", cnn))
                {
                    mark.Parameters.AddWithValue("@k", ClaveVistasBase);
                    if (Convert.ToInt32(mark.ExecuteScalar() ?? 0) == 1) return;
                }

                ConcederGruposVista(cnn);

                using (var setM = new SqlCommand($@"
IF OBJECT_ID(N'dbo.ConfiguracionSistema', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.ConfiguracionSistema WHERE Clave = @k)
    INSERT INTO dbo.ConfiguracionSistema (Clave, Valor)
    VALUES (@k, CONVERT(NVARCHAR(30), {HorarioSistema.SqlAhora()}, 126));", cnn))
                {
                    setM.Parameters.AddWithValue("@k", ClaveVistasBase);
                    setM.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("[PermisosSeeder] concesión inicial de grupos de vistas", ex);
            }
        }

        internal const string ClaveVistasBase = "RBAC_VISTAS_GRUPOS_APLICADO";

        /// <summary>
        /// Sentencia que concede los grupos de vistas a los roles, salvo los administradores: los grupos
        /// no restringidos a todos los roles y los restringidos solo al puesto que les corresponde.
        /// Idempotente.
        /// </summary>
        internal static string SqlConcederGruposVista()
        {
            string puestos = GruposVistaRestringidos.SqlValores();
            string nuevos  = GruposVistaRestringidos.SqlLista();

            string sql =
                $@"
INSERT INTO dbo.RolPermisos (IdRol, Permiso)
SELECT r.IdRol, f.Clave
FROM dbo.Roles r
CROSS JOIN dbo.FuncionesPermiso f
WHERE f.Clave LIKE N'FUNC[_]VISTA[_]%'
  {(nuevos.Length == 0 ? "" : $"AND f.Clave NOT IN ({nuevos})")}
  AND NOT ({Roles.SqlEsAdmin("r")})
  AND NOT EXISTS (SELECT 1 FROM dbo.RolPermisos rp
                  WHERE rp.IdRol = r.IdRol
                    AND rp.Permiso COLLATE DATABASE_DEFAULT = f.Clave COLLATE DATABASE_DEFAULT);";

            string puesto = puestos.Length == 0 ? "" : $@"
INSERT INTO dbo.RolPermisos (IdRol, Permiso)
SELECT r.IdRol, f.Clave
FROM (VALUES {puestos}) AS g (Clave, Puesto)
JOIN dbo.FuncionesPermiso f ON f.Clave COLLATE DATABASE_DEFAULT = g.Clave COLLATE DATABASE_DEFAULT
JOIN dbo.Roles r ON {Roles.SqlClaveEfectiva("r")} COLLATE DATABASE_DEFAULT = g.Puesto COLLATE DATABASE_DEFAULT
WHERE NOT ({Roles.SqlEsAdmin("r")})
  AND NOT EXISTS (SELECT 1 FROM dbo.RolPermisos rp
                  WHERE rp.IdRol = r.IdRol
                    AND rp.Permiso COLLATE DATABASE_DEFAULT = f.Clave COLLATE DATABASE_DEFAULT);";

            return
$@"
IF OBJECT_ID(N'dbo.RolPermisos', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.Roles', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.FuncionesPermiso', N'U') IS NOT NULL
BEGIN{sql}{puesto}
END;";
        }

        internal static void ConcederGruposVista(SqlConnection cnn, SqlTransaction tx = null)
        {
            using var cmd = new SqlCommand(SqlConcederGruposVista(), cnn, tx);
            cmd.ExecuteNonQuery();
        }

        private static string Truncar(string s, int max)
        {
            return s.Length > max ? s.Substring(0, max) : s;
        }

        // ─────────────────────────────────────────────────────────
        // DDL idempotente
        // ─────────────────────────────────────────────────────────

        private static void AsegurarTablas(SqlConnection cnn)
        {
            Exec(cnn, @"
IF OBJECT_ID(N'dbo.FuncionesPermiso', N'U') IS NULL
CREATE TABLE dbo.FuncionesPermiso (
    Clave       NVARCHAR(80)  NOT NULL PRIMARY KEY,
    Modulo      NVARCHAR(50)  NOT NULL,
    Descripcion NVARCHAR(200) NOT NULL,
    Activo      BIT           NOT NULL DEFAULT 1
);
-- Con la FK ON DELETE CASCADE, igual que la migración que crea esta tabla: al borrar un rol no
-- quedan permisos huérfanos que luego reviven si el IDENTITY reutiliza el IdRol.
IF OBJECT_ID(N'dbo.Roles', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.RolPermisos', N'U') IS NULL
CREATE TABLE dbo.RolPermisos (
    IdRol   INT          NOT NULL,
    Permiso NVARCHAR(80) NOT NULL,
    CONSTRAINT PK_RolPermisos PRIMARY KEY (IdRol, Permiso),
    CONSTRAINT FK_RolPermisos_Rol FOREIGN KEY (IdRol)
        REFERENCES dbo.Roles (IdRol) ON DELETE CASCADE
);");
        }

        // ─────────────────────────────────────────────────────────
        // Catálogo de funciones
        // ─────────────────────────────────────────────────────────

        /// <returns>Claves que realmente se insertaron en esta corrida.</returns>
        private static HashSet<string> SincronizarCatalogoFunciones(SqlConnection cnn)
        {
            var nuevas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var catalogo = Permisos.Catalogo;

            for (int lo = 0; lo < catalogo.Count; lo += TamanoLote)
            {
                int hi = Math.Min(lo + TamanoLote, catalogo.Count);
                MergeLoteFunciones(cnn, catalogo, lo, hi, nuevas);
            }
            return nuevas;
        }

        private static void MergeLoteFunciones(SqlConnection cnn, IReadOnlyList<Permisos.FuncionDef> catalogo,
                                               int inicio, int fin, HashSet<string> nuevas)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("MERGE dbo.FuncionesPermiso AS tgt USING (VALUES ");

            using var cmd = new SqlCommand { Connection = cnn };
            for (int i = inicio; i < fin; i++)
            {
                if (i > inicio) sb.Append(',');
                sb.Append($"(@c{i},@m{i},@d{i})");
                cmd.Parameters.AddWithValue($"@c{i}", catalogo[i].Clave);
                cmd.Parameters.AddWithValue($"@m{i}", catalogo[i].Modulo);
                cmd.Parameters.AddWithValue($"@d{i}", catalogo[i].Descripcion);
            }

            sb.Append(@") AS src (Clave, Modulo, Descripcion)
ON tgt.Clave = src.Clave
WHEN MATCHED THEN
    UPDATE SET Modulo = src.Modulo, Descripcion = src.Descripcion
WHEN NOT MATCHED THEN
    INSERT (Clave, Modulo, Descripcion, Activo) VALUES (src.Clave, src.Modulo, src.Descripcion, 1)
OUTPUT $action, inserted.Clave;");

            cmd.CommandText = sb.ToString();
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Solo las altas cuentan como funciones nuevas.
                if (string.Equals(rd.GetString(0), "INSERT", StringComparison.OrdinalIgnoreCase))
                    nuevas.Add(rd.GetString(1));
            }
        }

        // ─────────────────────────────────────────────────────────
        // Auto-semilla de roles
        // ─────────────────────────────────────────────────────────

        /// <summary>
        /// Devuelve el IdRol del puesto de fábrica <paramref name="rol"/>, creándolo si todavía no existe.
        ///
        /// <para>
        /// Si el puesto ya existe se usa tal cual, sin tocar su clave ni sus permisos.
        /// </para>
        /// <para>
        /// Devuelve 0 si ya hay otro rol con ese nombre que no corresponde a la clave, si la clave figura
        /// en <c>BitacoraAutorizaciones</c> como <c>ROL_BAJA</c> (baja deliberada) o si ocurre un error.
        /// </para>
        /// </summary>
        internal static int AsegurarRolFabrica(SqlConnection cnn, SqlTransaction tx, string rol)
        {
            try
            {
                // Se averigua si Roles ya tiene la columna Clave y si existe la bitácora de bajas.
                bool conClave, conBajas;
                using (var pru = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.Roles','Clave') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN OBJECT_ID(N'dbo.BitacoraAutorizaciones', N'U') IS NULL THEN 0 ELSE 1 END;", cnn, tx))
                using (var rd = pru.ExecuteReader())
                {
                    rd.Read();
                    conClave = rd.GetInt32(0) == 1;
                    conBajas = rd.GetInt32(1) == 1;
                }

                var claveEfectiva = Roles.SqlClaveEfectiva("r", conClave);
                // Un puesto dado de baja a propósito no se vuelve a crear.
                var guardaBaja = conBajas
                    ? " AND NOT EXISTS (SELECT 1 FROM dbo.BitacoraAutorizaciones b WHERE b.Tipo = N'ROL_BAJA' AND b.Clave COLLATE Latin1_General_CI_AI = @c COLLATE Latin1_General_CI_AI)"
                    : string.Empty;
                // Sin la columna Clave el puesto se crea solo con su nombre.
                var insertarPuesto = conClave
                    ? "EXEC sp_executesql N'INSERT INTO dbo.Roles (Nombre, Clave) VALUES (@n, @c)', N'@n NVARCHAR(100), @c NVARCHAR(50)', @n = @n, @c = @c;"
                    : "INSERT INTO dbo.Roles (Nombre) VALUES (@n);";
                using var cmd = new SqlCommand($@"
DECLARE @id INT = (SELECT TOP 1 r.IdRol FROM dbo.Roles r
                    WHERE {claveEfectiva} COLLATE Latin1_General_CI_AI = @c COLLATE Latin1_General_CI_AI
                    ORDER BY r.IdRol);
IF @id IS NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.Roles r WHERE r.Nombre COLLATE Latin1_General_CI_AI = @n COLLATE Latin1_General_CI_AI){guardaBaja}
BEGIN
    {insertarPuesto}
    SET @id = (SELECT TOP 1 r.IdRol FROM dbo.Roles r WHERE r.Nombre = @n ORDER BY r.IdRol DESC);
END
SELECT ISNULL(@id, 0);", cnn, tx);

                cmd.Parameters.Add("@n", System.Data.SqlDbType.NVarChar, 100).Value = rol;
                cmd.Parameters.Add("@c", System.Data.SqlDbType.NVarChar, 50).Value = Roles.ClaveDe(rol);

                var id = cmd.ExecuteScalar();
                return id == null || id == DBNull.Value ? 0 : Convert.ToInt32(id);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[PermisosSeeder] AsegurarRolFabrica(" + rol + ") no pudo resolver ni crear el puesto de fábrica", ex);
                return 0;
            }
        }

        // ─────────────────────────────────────────────────────────
        // Concesión por rol
        // ─────────────────────────────────────────────────────────

        private static void InsertarRolPermisosSiFaltan(SqlConnection cnn, int idRol, List<string> permisos)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(@"INSERT INTO dbo.RolPermisos (IdRol, Permiso)
SELECT @r, v.Permiso
FROM (VALUES ");
            using var cmd = new SqlCommand { Connection = cnn };
            cmd.Parameters.AddWithValue("@r", idRol);
            for (int i = 0; i < permisos.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append($"(@p{i})");
                cmd.Parameters.AddWithValue($"@p{i}", permisos[i]);
            }
            sb.Append(@") AS v (Permiso)
WHERE NOT EXISTS (SELECT 1 FROM dbo.RolPermisos WHERE IdRol = @r AND Permiso = v.Permiso);");
            cmd.CommandText = sb.ToString();
            cmd.ExecuteNonQuery();
        }

        private static void Exec(SqlConnection cnn, string sql)
        {
            using var cmd = new SqlCommand(sql, cnn);
            cmd.ExecuteNonQuery();
        }
    }
}
