/*
 * Reads and changes job positions stored in dbo.Roles, along with their granted permissions in
 * dbo.RolPermisos, and adapts every query to the columns the database actually has. Reads open
 * their own connection, probe the schema with LeerEsquema and build their SQL around the flags it
 * returns. Each public mutation runs its work through EnTransaccion. That work rereads the schema
 * and the position list under update locks, validates against that fresh state, writes, and
 * records an audit entry in the same transaction. The RoleGuard cache is invalidated only after
 * commit.
 */
using System.Data;
using System.Linq;
using IxriZo.Core.Security;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Security;

/// <summary>
/// Puestos (roles) y su nómina de permisos granulares, en la tabla existente
/// <c>dbo.Roles</c> / <c>dbo.RolPermisos</c>.
///
/// <para><b>Esquema.</b> Las bases incompletas pueden carecer de dbo.Roles.Clave,
/// Activo o Descripcion, o de dbo.Usuarios.IdRol / Activo / Nombre: toda lectura
/// adapta sus columnas con <see cref="LeerEsquema"/>; la escritura las exige.</para>
///
/// <para><b>Transacciones.</b> Cada mutación corre en una transacción propia y, al
/// confirmarse, invalida la caché de RoleGuard.</para>
/// </summary>
public static class PuestosService
{
    /// <summary>
    /// Shared message for every mutation that cannot find the requested IdRol in the locked list,
    /// which happens when another session deleted the row after it was listed.
    /// </summary>
    private const string NoExiste = "El puesto ya no existe; otra terminal pudo haberlo eliminado. Vuelva a abrir la lista.";

    /// <summary>Plantillas ofrecidas: los roles en código, menos «admin».</summary>
    public static IReadOnlyList<string> Plantillas =>
        Permisos.PermisosPorRolDefault.Keys
            .Where(k => !Roles.EsClaveAdmin(Roles.ClaveDe(k)))
            .ToList();

    /// <summary>
    /// Permisos del catálogo DISPONIBLES para conceder: las filas activas de
    /// <c>dbo.FuncionesPermiso</c> (si la tabla existe) unidas al catálogo de código.
    /// </summary>
    public static IReadOnlyList<PermisosPorArea.Funcion> FuncionesDelCatalogo()
    {
        var resultado = new List<PermisosPorArea.Funcion>();
        // Keys are deduplicated case-insensitively across both sources. Database rows are read
        // first, so a key in dbo.FuncionesPermiso wins over the same key from Permisos.Catalogo,
        // even when only the letter case differs.
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cnn = SqlConnectionFactory.OpenNew();
        // The OBJECT_ID guard means a database without the table returns no result set, so the
        // loop reads no rows and only the code catalog is used. ISNULL(Activo, 1) treats a null
        // flag as active.
        using (var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.FuncionesPermiso', N'U') IS NOT NULL
    SELECT Clave, Modulo, Descripcion FROM dbo.FuncionesPermiso WHERE ISNULL(Activo, 1) = 1;", cnn))
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
            {
                var clave = r.GetString(0);
                if (!vistos.Add(clave)) continue;
                // A null Modulo becomes an empty string, while a null Descripcion stays null so
                // that Funcion falls back on the presentation text.
                resultado.Add(Funcion(clave, r.IsDBNull(1) ? string.Empty : r.GetString(1),
                    r.IsDBNull(2) ? null : r.GetString(2)));
            }
        }
        // Code catalog entries only fill in keys the table did not already supply.
        foreach (var def in Permisos.Catalogo)
            if (vistos.Add(def.Clave)) resultado.Add(Funcion(def.Clave, def.Modulo, def.Descripcion));
        return resultado;
    }

    /// <summary>
    /// Area, display text and sensitivity always come from PermisosPresentacion. The module from
    /// PermisosPresentacion.Buscar takes precedence, and the passed-in modulo is used only when
    /// Buscar returns null.
    /// </summary>
    private static PermisosPorArea.Funcion Funcion(string clave, string modulo, string? texto)
        => new(clave, PermisosPresentacion.AreaDe(clave).Clave,
            PermisosPresentacion.TextoDe(clave, texto),
            PermisosPresentacion.Buscar(clave)?.Modulo ?? modulo,
            PermisosPresentacion.EsSensible(clave));

    #region Esquema

    /// <summary>Columnas de dbo.Roles y dbo.Usuarios que esta instalación realmente
    /// tiene: toda lectura se adapta; la escritura las exige.</summary>
    public sealed record EsquemaPuestos(bool TieneClave,
                                        bool TieneActivo,
                                        bool TieneDescripcion,
                                        bool TieneUsuariosIdRol,
                                        bool TieneUsuariosActivo,
                                        bool TieneUsuariosNombre);

    /// <summary>
    /// COL_LENGTH is null for an absent column, so each CASE yields 0 or 1. The record's
    /// constructor arguments follow the SELECT order, so a new probe must go at the same position
    /// in both. The optional transaction lets mutations probe on their own locked connection.
    /// </summary>
    internal static EsquemaPuestos LeerEsquema(SqlConnection cnn, SqlTransaction? tx)
    {
        using var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.Roles','Clave') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Roles','Activo') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Roles','Descripcion') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Usuarios','IdRol') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Usuarios','Activo') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Usuarios','Nombre') IS NULL THEN 0 ELSE 1 END;", cnn, tx);
        using var r = cmd.ExecuteReader();
        // The SELECT has no FROM clause, so it always yields exactly one row and a single Read is
        // enough.
        r.Read();
        return new EsquemaPuestos(r.GetInt32(0) == 1, r.GetInt32(1) == 1, r.GetInt32(2) == 1,
            r.GetInt32(3) == 1, r.GetInt32(4) == 1, r.GetInt32(5) == 1);
    }

    /// <summary>Subconsulta de las personas de un puesto: el puente dbo.UsuariosRoles
    /// unido, si existe la columna, a la asignación principal Usuarios.IdRol. Una
    /// persona con las dos cuenta una vez.</summary>
    private static string SqlUsuariosDe(EsquemaPuestos e, string idRol)
        => "SELECT ur.IdUsuario FROM dbo.UsuariosRoles ur WHERE ur.IdRol = " + idRol
           + (e.TieneUsuariosIdRol
               ? " UNION SELECT u.IdUsuario FROM dbo.Usuarios u WHERE u.IdRol = " + idRol
               : string.Empty);

    #endregion

    #region Lecturas

    /// <summary>
    /// Lightweight entry point with one connection, no transaction and no locks. It returns the
    /// schema with the list, so the flags that shaped the query travel with its rows.
    /// </summary>
    public static (EsquemaPuestos Esquema, IReadOnlyList<PuestoResumen> Puestos) Listar()
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        var esquema = LeerEsquema(cnn, null);
        return (esquema, Listar(cnn, null, esquema, bloquear: false));
    }

    /// <summary>
    /// Shared by this public overload and every mutation. With bloquear inside a transaction,
    /// UPDLOCK plus HOLDLOCK keep the scanned Roles rows and their range locked until commit. That
    /// lets name, existence and user-count checks rely on a list no other session can change before
    /// the write.
    /// </summary>
    internal static List<PuestoResumen> Listar(SqlConnection cnn, SqlTransaction? tx,
        EsquemaPuestos e, bool bloquear)
    {
        // Missing columns are replaced by constants: Descripcion by a typed null, Activo by 1, and
        // a null Activo also counts as active. The Usuarios count uses the UNION from
        // SqlUsuariosDe, so a person linked both through dbo.UsuariosRoles and through
        // Usuarios.IdRol counts once.
        string sql = $@"
SELECT r.IdRol, r.Nombre, {Roles.SqlClaveEfectiva("r", e.TieneClave)} AS Clave,
       {(e.TieneDescripcion ? "r.Descripcion" : "CAST(NULL AS NVARCHAR(300))")} AS Descripcion,
       {(e.TieneActivo ? "CAST(ISNULL(r.Activo, 1) AS BIT)" : "CAST(1 AS BIT)")} AS Activo,
       (SELECT COUNT(*) FROM ({SqlUsuariosDe(e, "r.IdRol")}) x) AS Usuarios
FROM dbo.Roles r{(bloquear ? " WITH (UPDLOCK, HOLDLOCK)" : string.Empty)}
ORDER BY r.Nombre;";
        var puestos = new List<PuestoResumen>();
        using var cmd = new SqlCommand(sql, cnn, tx);
        using var r = cmd.ExecuteReader();
        // Nombre and the effective Clave are read with GetString, so they are expected to be
        // non-null. Descripcion is the only column read as nullable.
        while (r.Read())
            puestos.Add(new PuestoResumen(r.GetInt32(0), r.GetString(1), r.GetString(2),
                r.IsDBNull(3) ? null : r.GetString(3), r.GetBoolean(4), r.GetInt32(5)));
        return puestos;
    }

    /// <summary>Permisos CONCEDIDOS del puesto (RolPermisos).</summary>
    public static HashSet<string> PermisosDe(int idRol)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return PermisosDe(cnn, null, idRol, bloquear: false);
    }

    internal static HashSet<string> PermisosDe(SqlConnection cnn, SqlTransaction? tx,
        int idRol, bool bloquear)
    {
        // A case-insensitive set makes later Contains checks treat "A.B" and "a.b" as the same
        // permission, which the diff in GuardarPermisosEnTx relies on.
        var permisos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = new SqlCommand("SELECT Permiso FROM dbo.RolPermisos"
            + (bloquear ? " WITH (UPDLOCK, HOLDLOCK)" : string.Empty) + " WHERE IdRol = @r;", cnn, tx);
        cmd.Parameters.Add("@r", SqlDbType.Int).Value = idRol;
        using var r = cmd.ExecuteReader();
        while (r.Read()) permisos.Add(r.GetString(0));
        return permisos;
    }

    /// <summary>Personas de un puesto, activas e inactivas, sin secretos.</summary>
    public static IReadOnlyList<UsuarioDePuesto> UsuariosDe(int idRol)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        var e = LeerEsquema(cnn, null);
        // The same subquery builder is given the parameter name @r instead of a column, so the IN
        // list resolves against the bound idRol. Missing Nombre or Activo columns read as empty
        // text and as active.
        string sql = $@"
SELECT u.Usuario,
       {(e.TieneUsuariosNombre ? "ISNULL(u.Nombre, N'')" : "N''")} AS Nombre,
       {(e.TieneUsuariosActivo ? "CAST(ISNULL(u.Activo, 1) AS BIT)" : "CAST(1 AS BIT)")} AS Activo
FROM dbo.Usuarios u
WHERE u.IdUsuario IN ({SqlUsuariosDe(e, "@r")})
ORDER BY u.Usuario;";
        var lista = new List<UsuarioDePuesto>();
        using var cmd = new SqlCommand(sql, cnn);
        cmd.Parameters.Add("@r", SqlDbType.Int).Value = idRol;
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(new UsuarioDePuesto(r.GetString(0), r.GetString(1), r.GetBoolean(2)));
        return lista;
    }

    #endregion

    #region Mutaciones

    /// <summary>
    /// Runs one unit of work on a fresh connection and transaction: commit, then invalidate the
    /// RoleGuard cache, then return the result. Any exception from the work or from Commit leads to
    /// a rollback, and the cache is left untouched.
    /// </summary>
    private static T EnTransaccion<T>(Func<SqlTransaction, T> trabajo)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        using var tx = cnn.BeginTransaction();
        try
        {
            var resultado = trabajo(tx);
            tx.Commit();
            RoleGuard.InvalidarCache();
            return resultado;
        }
        catch
        {
            // A failing rollback is swallowed so that the original exception is the one rethrown;
            // a bare throw keeps its stack trace.
            try { tx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Origen de un puesto NUEVO: copiar una plantilla del catálogo de código, copiar
    /// los permisos de un puesto existente o partir en blanco (inactivo si el esquema
    /// guarda el estado).
    /// </summary>
    public sealed record OrigenPuesto(TipoOrigen Tipo, int? IdRol = null,
        string? Plantilla = null);

    /// <summary>
    /// Puesto uses OrigenPuesto.IdRol, Plantilla uses OrigenPuesto.Plantilla, and EnBlanco ignores
    /// both.
    /// </summary>
    public enum TipoOrigen { Puesto, Plantilla, EnBlanco }

    /// <summary>
    /// Carries user-facing messages for each rule the mutations reject. The two-argument
    /// constructor keeps the SqlException when a delete conflicts.
    /// </summary>
    public sealed class PuestoException : Exception
    {
        public PuestoException(string mensaje) : base(mensaje) { }
        public PuestoException(string mensaje, Exception interna) : base(mensaje, interna) { }
    }

    /// <summary>Crea el puesto con su nómina inicial, todo en una transacción.
    /// Devuelve el IdRol creado. Un puesto en blanco nace INACTIVO cuando el esquema
    /// puede guardar el estado.</summary>
    public static int Crear(string nombre, string? descripcion, OrigenPuesto origen)
        => EnTransaccion(tx => CrearEnTx(tx, nombre, descripcion, origen));

    /// <summary>Creación dentro de una transacción ya abierta. Mismas reglas que
    /// <see cref="Crear"/>.</summary>
    internal static int CrearEnTx(SqlTransaction tx, string nombre, string? descripcion,
                                  OrigenPuesto origen)
    {
        // Every read below reuses the transaction's connection, so it sees and locks the same
        // state the insert will change.
        var cnn = tx.Connection!;
        var esquema = LeerEsquema(cnn, tx);
        // The whole list is locked before the name check, so two concurrent creations cannot both
        // pass the duplicate test.
        var puestos = Listar(cnn, tx, esquema, bloquear: true);
        // A null name is treated as empty and then goes through ProblemaNombre against every
        // existing name and key, like any other input.
        string n = (nombre ?? string.Empty).Trim();
        string? problema = ReglasPuestos.ProblemaNombre(n,
            puestos.Select(p => new ReglasPuestos.Otro(p.Nombre, p.Clave)));
        if (problema != null) throw new PuestoException(problema);

        var permisos = new List<string>();
        // rol only holds a phrase describing the origin for the audit text; it is not a role key.
        string rol;
        switch (origen.Tipo)
        {
            case TipoOrigen.Puesto:
                // The source is looked up among the locked rows, so a source deleted concurrently
                // produces the message below rather than an empty copy.
                var fuente = puestos.FirstOrDefault(p => p.IdRol == origen.IdRol)
                             ?? throw new PuestoException("El puesto de origen ya no existe; vuelva a abrir la lista.");
                if (ReglasPuestos.EsAdministrador(fuente.Clave))
                    throw new PuestoException("El puesto Administrador no tiene permisos que copiar: su acceso es total. Elija otro puesto o una plantilla.");
                // La MISMA conexión y transacción que crea el puesto.
                permisos = PermisosDe(cnn, tx, fuente.IdRol, bloquear: false).ToList();
                rol = "a partir de «" + fuente.Nombre + "»";
                break;

            case TipoOrigen.Plantilla:
                // The template must be in Plantillas, which excludes the admin key, and also exist
                // in PermisosPorRolDefault. Naming the admin template directly is therefore
                // rejected even though its dictionary entry exists.
                if (origen.Plantilla == null || !Plantillas.Contains(origen.Plantilla)
                    || !Permisos.PermisosPorRolDefault.TryGetValue(origen.Plantilla, out var req))
                    throw new PuestoException("La plantilla elegida no existe.");
                // Duplicates are removed case-insensitively because each string becomes one
                // inserted row.
                permisos = req.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                rol = "plantilla «" + origen.Plantilla + "»";
                break;

            default:
                rol = "sin permisos";
                break;
        }

        // Only existing columns are listed in the INSERT. The @c and @d parameters are always
        // bound but referenced only when their columns exist.
        var columnas = new List<string> { "Nombre" };
        var valores = new List<string> { "@n" };
        if (esquema.TieneClave) { columnas.Add("Clave"); valores.Add("@c"); }
        if (esquema.TieneDescripcion) { columnas.Add("Descripcion"); valores.Add("@d"); }
        // A blank role is stored with Activo = 0 when the column exists. Without the column it is
        // created with no state, and inactivo stays false for the audit text.
        bool inactivo = origen.Tipo == TipoOrigen.EnBlanco && esquema.TieneActivo;
        if (esquema.TieneActivo) { columnas.Add("Activo"); valores.Add(inactivo ? "0" : "1"); }

        // SCOPE_IDENTITY returns the identity generated by this INSERT in this batch, and the cast
        // makes ExecuteScalar yield the new IdRol as an int.
        string sql = $"INSERT INTO dbo.Roles ({string.Join(", ", columnas)}) " +
                     $"VALUES ({string.Join(", ", valores)}); SELECT CAST(SCOPE_IDENTITY() AS INT);";
        int idRol;
        using (var cmd = new SqlCommand(sql, cnn, tx))
        {
            cmd.Parameters.Add("@n", SqlDbType.NVarChar, 100).Value = n;
            // The stored key is derived from the trimmed name with Roles.ClaveDe, and the same
            // call supplies the audit key below.
            cmd.Parameters.Add("@c", SqlDbType.NVarChar, 50).Value = Roles.ClaveDe(n);
            // Recortar turns blank text into null, stored as DBNull, and cuts longer text to 300
            // characters to match the parameter size.
            cmd.Parameters.Add("@d", SqlDbType.NVarChar, 300).Value = (object?)Recortar(descripcion, 300) ?? DBNull.Value;
            idRol = Convert.ToInt32(cmd.ExecuteScalar());
        }
        // Also called for a blank role. An empty list produces no Chunk batches, so no command is
        // sent.
        InsertarPermisos(cnn, tx, idRol, permisos);
        // The summary names the origin and then either the permission count, like "3 permisos", or
        // for a blank role whether it was stored inactive. When Unir returns null, the plain
        // creation text is logged instead.
        string? rastro = BitacoraPermisos.Unir(200, "alta del puesto «" + n + "»", rol,
            origen.Tipo == TipoOrigen.EnBlanco
                ? (inactivo ? "inactivo hasta tener acceso a un módulo" : null)
                : Plural(permisos.Count, "permiso", "permisos"));
        // Continuation entries get no previous set and the granted list, and they are written
        // inside the same transaction, so they roll back with the creation.
        AutorizacionAuditoria.RegistrarConContinuacionesEnTx(tx, "ROL_ALTA", Roles.ClaveDe(n),
            rastro ?? "alta del puesto «" + n + "»",
            BitacoraPermisos.Continuaciones(BitacoraPermisos.Piezas(null, permisos), 200, null));
        return idRol;
    }

    /// <summary>Renombra el puesto; exige que la base guarde la clave estable.</summary>
    public static void Renombrar(int idRol, string nombreNuevo)
        => EnTransaccion(tx => { RenombrarEnTx(tx, idRol, nombreNuevo); return 0; });

    internal static void RenombrarEnTx(SqlTransaction tx, int idRol, string nombreNuevo)
    {
        var cnn = tx.Connection!;
        var esquema = LeerEsquema(cnn, tx);
        var puestos = Listar(cnn, tx, esquema, bloquear: true);
        var fila = puestos.FirstOrDefault(x => x.IdRol == idRol)
                   ?? throw new PuestoException(NoExiste);
        string n = (nombreNuevo ?? string.Empty).Trim();
        // ProblemaRenombrar is checked on the stored key first. Only if it passes is the new name
        // compared against the other roles, leaving this row out so the role does not collide with
        // its own current name.
        string? problema = ReglasPuestos.ProblemaRenombrar(fila.Clave)
            ?? ReglasPuestos.ProblemaNombre(n,
                puestos.Where(x => x.IdRol != idRol).Select(x => new ReglasPuestos.Otro(x.Nombre, x.Clave)));
        if (problema != null) throw new PuestoException(problema);
        // Rule checks run before the schema check, so a rule violation is reported even on a
        // database without Clave.
        if (!esquema.TieneClave)
            throw new PuestoException("Esta base todavía no guarda la clave estable de los puestos; ejecute «Verificar/Reparar tablas» antes de renombrar.");
        // The comparison is ordinal, so a change of case only, such as "caja" to "Caja", is still
        // saved.
        if (string.Equals(n, fila.Nombre, StringComparison.Ordinal)) return;     // nada que guardar

        // Before the name changes, a null or blank Clave is filled with the upper-cased, trimmed
        // current name, so the key keeps following the old name. For example, a row "Caja" with an
        // empty Clave ends with Clave "CAJA" and the new Nombre.
        using (var cmd = new SqlCommand(@"
UPDATE r SET r.Clave = ISNULL(NULLIF(LTRIM(RTRIM(r.Clave)), N''), UPPER(LTRIM(RTRIM(r.Nombre)))), r.Nombre = @n
FROM dbo.Roles r WHERE r.IdRol = @id;", cnn, tx))
        {
            cmd.Parameters.Add("@n", SqlDbType.NVarChar, 100).Value = n;
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = idRol;
            cmd.ExecuteNonQuery();
        }
        // Logged under the key read before the update, with plain-text fallbacks when Cambio or
        // Unir return null.
        AutorizacionAuditoria.RegistrarCambioEnTx(tx, "ROL_CAMBIO", fila.Clave,
            BitacoraPermisos.Unir(200, BitacoraPermisos.Cambio("nombre", fila.Nombre, n) ?? $"nombre: «{fila.Nombre}» → «{n}»") ?? "nombre");
    }

    /// <summary>Activa o desactiva el puesto. Activar exige que el puesto tenga
    /// permisos; desactivar respeta las reglas de los puestos fijos.</summary>
    public static void CambiarActivo(int idRol, bool activo)
        => EnTransaccion(tx => { CambiarActivoEnTx(tx, idRol, activo); return 0; });

    internal static void CambiarActivoEnTx(SqlTransaction tx, int idRol, bool activo)
    {
        var cnn = tx.Connection!;
        var esquema = LeerEsquema(cnn, tx);
        var fila = Listar(cnn, tx, esquema, bloquear: true).FirstOrDefault(x => x.IdRol == idRol)
                   ?? throw new PuestoException(NoExiste);
        // Reads treat a missing Activo column as always active, but this mutation needs the column
        // to exist.
        if (!esquema.TieneActivo)
            throw new PuestoException("Esta base todavía no permite desactivar puestos; ejecute «Verificar/Reparar tablas».");
        // Fixed-role rules are checked only when deactivating, and before the no-op test, so
        // deactivating an already inactive protected role still reports the rule.
        if (!activo)
        {
            string? problema = ReglasPuestos.ProblemaDesactivar(fila.Clave);
            if (problema != null) throw new PuestoException(problema);
        }
        // Requesting the current state writes and logs nothing, and it skips the permission check
        // for activation.
        if (fila.Activo == activo) return;                                       // nada que guardar
        if (activo)
        {
            // Activar exige que el puesto sirva para algo: sin un sólo permiso no se
            // puede asignar útilmente.
            string? incompleto = ReglasPuestos.ProblemaActivar(fila.Clave,
                PermisosDe(cnn, tx, idRol, bloquear: true));
            if (incompleto != null) throw new PuestoException(incompleto);
        }
        using (var cmd = new SqlCommand("UPDATE dbo.Roles SET Activo = @a WHERE IdRol = @id;", cnn, tx))
        {
            cmd.Parameters.Add("@a", SqlDbType.Bit).Value = activo;
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = idRol;
            cmd.ExecuteNonQuery();
        }
        // When deactivating a role that still has people, the audit notes how many keep it; for
        // example, Usuarios = 3 gives "3 usuarios lo conservan". The people are not unassigned.
        AutorizacionAuditoria.RegistrarCambioEnTx(tx, "ROL_CAMBIO", fila.Clave,
            BitacoraPermisos.Unir(200, "puesto «" + fila.Nombre + "»",
                BitacoraPermisos.Cambio("estado", fila.Activo ? "activo" : "inactivo",
                    activo ? "activo" : "inactivo"),
                !activo && fila.Usuarios > 0
                    ? (fila.Usuarios == 1 ? "1 usuario lo conserva" : $"{fila.Usuarios} usuarios lo conservan")
                    : null) ?? "estado");
    }

    /// <summary>Retira el puesto DEL TODO: su nómina y el registro de la lista, si las
    /// reglas de los puestos lo permiten.</summary>
    public static void Eliminar(int idRol)
        => EnTransaccion(tx => { EliminarEnTx(tx, idRol); return 0; });

    internal static void EliminarEnTx(SqlTransaction tx, int idRol)
    {
        var cnn = tx.Connection!;
        var esquema = LeerEsquema(cnn, tx);
        var fila = Listar(cnn, tx, esquema, bloquear: true).FirstOrDefault(x => x.IdRol == idRol)
                   ?? throw new PuestoException(NoExiste);
        // The rule receives the locked user count, which combines dbo.UsuariosRoles with
        // Usuarios.IdRol.
        string? problema = ReglasPuestos.ProblemaEliminar(fila.Clave, fila.Usuarios);
        if (problema != null) throw new PuestoException(problema);

        // Read before the delete only for the audit count and the continuation pieces.
        var permisos = PermisosDe(cnn, tx, idRol, bloquear: true);
        // Permissions are deleted first and the Roles row last, both in one batch within the
        // transaction.
        using (var cmd = new SqlCommand("DELETE FROM dbo.RolPermisos WHERE IdRol = @id; DELETE FROM dbo.Roles WHERE IdRol = @id;", cnn, tx))
        {
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = idRol;
            // If the second statement fails, the permissions already deleted by the first are
            // restored by EnTransaccion's rollback.
            try { cmd.ExecuteNonQuery(); }
            // 547: una asignación concurrente impide el borrado.
            catch (SqlException ex) when (ex.Number == 547)
            {
                throw new PuestoException("No es posible eliminar el puesto: quedó asignado a un usuario mientras tanto. Puede desactivarse para que deje de ofrecerse.", ex);
            }
        }
        AutorizacionAuditoria.RegistrarConContinuacionesEnTx(tx, "ROL_BAJA", fila.Clave,
            BitacoraPermisos.Unir(200, "eliminación del puesto «" + fila.Nombre + "»",
                Plural(permisos.Count, "permiso", "permisos")) ?? "eliminación del puesto",
            BitacoraPermisos.Continuaciones(BitacoraPermisos.Piezas(permisos, null), 200, null));
    }

    /// <summary>Resultado de guardar la nómina (para el aviso y la bitácora).</summary>
    public sealed record ResultadoGuardado(int Concedidos, int Retirados, bool DescripcionCambio);

    /// <summary>
    /// Guarda los permisos CONCEDIDOS del puesto: relee la nómina actual dentro de la
    /// transacción, aplica el plan POR DIFERENCIA y lo registra en la bitácora.
    /// «Administrador» no admite tocar su nómina (su acceso es total).
    /// </summary>
    public static ResultadoGuardado GuardarPermisos(int idRol, string? descripcion, PermisosPorArea.Plan plan)
        => EnTransaccion(tx => GuardarPermisosEnTx(tx, idRol, descripcion, plan));

    /// <summary>Guardar la nómina dentro de una transacción ya abierta.</summary>
    internal static ResultadoGuardado GuardarPermisosEnTx(SqlTransaction tx, int idRol,
        string? descripcion, PermisosPorArea.Plan plan)
    {
        var cnn = tx.Connection!;
        var esquema = LeerEsquema(cnn, tx);
        var fila = Listar(cnn, tx, esquema, bloquear: true).FirstOrDefault(x => x.IdRol == idRol)
                   ?? throw new PuestoException(NoExiste);
        if (ReglasPuestos.EsAdministrador(fila.Clave))
            throw new PuestoException("El puesto Administrador tiene acceso total; sus permisos no admiten restricciones.");

        // Revalidar contra lo que HAY AHORA, no contra una foto antigua:
        var actuales = PermisosDe(cnn, tx, idRol, bloquear: true);
        // Only requested permissions that are absent get granted, and only present ones get
        // retired. For example, with actuales {A,B} and a plan granting {B,C} and retiring {A,D},
        // conceder is {C} and retirar is {A}.
        var conceder = plan.Conceder.Where(c => !actuales.Contains(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var retirar = plan.Retirar.Where(actuales.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // aguardados is the expected set after the filtered plan. It drives both the rule check
        // and the audit diff, so both describe the same final state.
        var aguardados = PermisosPorArea.Resultado(actuales,
            new PermisosPorArea.Plan(conceder, retirar));
        // Sólo se revalida cuando este guardado añade o retira algo.
        if (conceder.Count + retirar.Count > 0)
        {
            // ProblemaPermisos receives the display name and the expected final set, not the
            // stored key.
            string? bloqueoPlan = ReglasPuestos.ProblemaPermisos(fila.Nombre, aguardados);
            if (bloqueoPlan != null) throw new PuestoException(bloqueoPlan);
        }

        // Without a Descripcion column, the stored value is kept and descripcionCambio stays
        // false.
        string? nuevaDescripcion = esquema.TieneDescripcion ? Recortar(descripcion, 300) : fila.Descripcion;
        // Null counts as empty and the stored value is trimmed, so stored " Caja " with new "Caja"
        // is no change, while any other edit is.
        bool descripcionCambio = esquema.TieneDescripcion
            && !string.Equals(nuevaDescripcion ?? string.Empty, (fila.Descripcion ?? string.Empty).Trim(),
                              StringComparison.Ordinal);

        // The two lists are disjoint after filtering against actuales, so running retirements
        // before insertions cannot affect the final set.
        if (retirar.Count > 0) RetirarPermisos(cnn, tx, idRol, retirar);
        if (conceder.Count > 0) InsertarPermisos(cnn, tx, idRol, conceder);
        if (descripcionCambio)
            using (var cmd = new SqlCommand("UPDATE dbo.Roles SET Descripcion = @d WHERE IdRol = @id;", cnn, tx))
            {
                cmd.Parameters.Add("@d", SqlDbType.NVarChar, 300).Value = (object?)nuevaDescripcion ?? DBNull.Value;
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = idRol;
                cmd.ExecuteNonQuery();
            }
        // A save with no permission or description change writes nothing, logs nothing and returns
        // zero counts.
        if (conceder.Count + retirar.Count > 0)
        {
            // La diferencia ANTES→DESPUÉS completa, en un solo evento.
            string? diferencia = BitacoraPermisos.Diferencia("permisos", actuales, aguardados);
            AutorizacionAuditoria.RegistrarConContinuacionesEnTx(tx, "PERMISO_ROL", fila.Clave,
                BitacoraPermisos.Unir(200, "puesto «" + fila.Nombre + "»", diferencia) ?? "permisos",
                BitacoraPermisos.Continuaciones(
                    BitacoraPermisos.Piezas(actuales, aguardados),
                    200, BitacoraPermisos.Juntar("puesto «" + fila.Nombre + "»", diferencia)));
        }
        // A description change is logged as its own event, separate from the permission diff.
        if (descripcionCambio)
            AutorizacionAuditoria.RegistrarCambioEnTx(tx, "ROL_CAMBIO", fila.Clave,
                BitacoraPermisos.Unir(200, "puesto «" + fila.Nombre + "»",
                    BitacoraPermisos.Cambio("descripción", TextoDescripcion(fila.Descripcion),
                        TextoDescripcion(nuevaDescripcion))
                    ?? "descripción: " + TextoDescripcion(fila.Descripcion)
                       + " → " + TextoDescripcion(nuevaDescripcion)) ?? "descripción");

        return new ResultadoGuardado(conceder.Count, retirar.Count, descripcionCambio);
    }

    /// <summary>Inserta por lotes cuidando el tope de 2100 parámetros de SQL Server.</summary>
    private static void InsertarPermisos(SqlConnection cnn, SqlTransaction? tx, int idRol,
        IEnumerable<string> permisos)
    {
        // Each batch of 200 rows uses 201 parameters (200 values plus @r), well under the 2100
        // limit. Parameter names restart at @p0 in every new command.
        foreach (var lote in permisos.Chunk(200))
        {
            var cmd = new SqlCommand { Connection = cnn, Transaction = tx };
            using (cmd)
            {
                cmd.Parameters.Add("@r", SqlDbType.Int).Value = idRol;
                var valores = new List<string>();
                for (int i = 0; i < lote.Length; i++)
                {
                    valores.Add($"(@r, @p{i})");
                    cmd.Parameters.Add($"@p{i}", SqlDbType.NVarChar, 80).Value = lote[i];
                }
                cmd.CommandText = "INSERT INTO dbo.RolPermisos (IdRol, Permiso) VALUES " + string.Join(", ", valores) + ";";
                cmd.ExecuteNonQuery();
            }
        }
    }

    private static void RetirarPermisos(SqlConnection cnn, SqlTransaction? tx, int idRol,
        IEnumerable<string> permisos)
    {
        // Each batch of 500 uses 501 parameters including @r, in a single IN list per statement.
        foreach (var lote in permisos.Chunk(500))
        {
            var cmd = new SqlCommand { Connection = cnn, Transaction = tx };
            using (cmd)
            {
                cmd.Parameters.Add("@r", SqlDbType.Int).Value = idRol;
                var marcas = new List<string>();
                for (int i = 0; i < lote.Length; i++)
                {
                    marcas.Add($"@p{i}");
                    cmd.Parameters.Add($"@p{i}", SqlDbType.NVarChar, 80).Value = lote[i];
                }
                cmd.CommandText = "DELETE FROM dbo.RolPermisos WHERE IdRol = @r AND Permiso IN (" + string.Join(", ", marcas) + ");";
                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>Singular cuando sirve: «1 permiso», «2 permisos».</summary>
    private static string Plural(int n, string singular, string plural)
        => n == 1 ? "1 " + singular : n + " " + plural;

    /// <summary>
    /// Blank or null descriptions appear as a fixed placeholder in the audit text.
    /// </summary>
    private static string TextoDescripcion(string? d)
        => string.IsNullOrWhiteSpace(d) ? "(sin descripción)" : d.Trim();

    /// <summary>
    /// Trims first, returns null for empty or whitespace-only text, then keeps at most largo
    /// characters; for example, 310 characters after trimming become the first 300.
    /// </summary>
    private static string? Recortar(string? texto, int largo)
    {
        string t = (texto ?? string.Empty).Trim();
        if (t.Length == 0) return null;
        return t.Length > largo ? t[..largo] : t;
    }

    #endregion

    /// <summary>Fila de la tabla de puestos con su conteo de usuarios asignados.</summary>
    public sealed record PuestoResumen(
        int IdRol,
        string Nombre,
        string Clave,
        string? Descripcion,
        bool Activo,
        int Usuarios);

    /// <summary>Usuario asignado a un puesto. Sin secretos.</summary>
    public sealed record UsuarioDePuesto(string Usuario, string Nombre, bool Activo);
}
