using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using IxriZo.Helpers;
using IxriZo.Core.Ayuda;
using IxriZo.Core.Security;              // AreasPermiso  

namespace IxriZo.Security;

/// <summary>
/// Static gate for role and permission checks. The actor field and the permission cache are
/// process-wide statics with no thread affinity, so ComoActor changes what every caller sees until
/// its scope is disposed.
/// </summary>
internal static class RoleGuard
{
    // ---------------------------------------------------------------
    //  AMBITO DE ACTOR
    //  HasAny / EsAdmin evaluan el usuario actual. Si un
    //  servicio necesita evaluar otro usuario diferente al logueado,
    //  puede envolver la llamada con ComoActor(otroUsuario) y dejar
    //  que el using libere: la evaluacion vuelve a usar Program.UsuarioActual.
    //  El ambito es por llamada, no por hilo ni por sesion.
    // ---------------------------------------------------------------
    private static UsuarioActual? _actor;

    /// <summary>¿El usuario MOSTRADO (actor indicado o sesión vigente) tiene al menos uno de los roles?</summary>
    public static bool HasAny(params string[] roles)
    {
        // UsuarioEvaluado en vez de Program.UsuarioActual: si un servicio abrió
        // un ambito ComoActor(...) las pantallas ven el mismo actor. Sin ambito = idéntico a antes.
        var u = UsuarioEvaluado;
        // No evaluated user means no roles, so every role check fails closed.
        if (u is null) return false;
        // An empty role list grants nothing rather than everything.
        if (roles is null || roles.Length == 0) return false;

        // Role names compare case-insensitively, so "cajero" matches Cajero.
        var userRoles = new HashSet<string>(u.Roles, StringComparer.OrdinalIgnoreCase);
        return roles.Any(r => userRoles.Contains(r));
    }

    // ---------------------------------------------------------------
    //  Admin por CLAVE, no por nombre.
    //  "Es admin" = El usuario tiene un rol cuya clave es ADMIN (o el heredado de
    //  nombre, por compatibilidad).
    // ---------------------------------------------------------------
    public static bool EsAdmin()
    {
        // Solo se usa la prueba booleana de clave de rol.
        var u = UsuarioEvaluado;
        // Without a user there is no admin; HasPermission then falls through to its id check and
        // denies.
        if (u is null) return false;
        // Any one admin-key role is enough. Each entry is tested with the same rule as
        // Roles.SqlEsAdmin, so "ADMIN" and the legacy "Administrador" both qualify.
        foreach (var rol in u.Roles)
            if (Roles.EsClaveAdmin(rol)) return true;
        return false;
    }

    /// <summary>Actor del ComoActor activo, o null si no hay ambito abierto.</summary>
    public static UsuarioActual? Actor => _actor;

    /// <summary>Usuario sobre el que el menú y las páginas deben comportarse.</summary>
    public static UsuarioActual? UsuarioEvaluado => _actor ?? Program.UsuarioActual;

    // ---------------------------------------------------------------
    //  AMBITO DE ACTOR
    //  HasAny / EsAdmin evaluan el usuario actual. Si un servicio necesita
    //  evaluar otro usuario diferente al logueado, puede envolver la llamada con
    //  ComoActor(otroUsuario) y dejar que el using libere: La evaluacion vuelve a usar
    //  Program.UsuarioActual. El ambito es por llamada, no por hilo ni por sesion.
    // ---------------------------------------------------------------
    public static IDisposable ComoActor(UsuarioActual? actor)
    {
        // The previous actor is captured before overwriting so that nested scopes restore in
        // reverse order.
        var previo = _actor;
        // A null actor leaves the current scope untouched, and the returned handle then does
        // nothing on dispose.
        if (actor != null) _actor = actor;
        return new AmbitoActor(previo, actor != null);
    }

    /// <summary>
    /// Drops any active scope regardless of nesting; pending AmbitoActor handles will later restore
    /// their own saved previous actor.
    /// </summary>
    public static void LimpiarActor() => _actor = null;

    // ---------------------------------------------------------------
    //  Motor de permisos.
    //  HasPermission y RequirePermission consultan rol y marcas efectivas.
    //
    //  Modelo DENY-WINS: si un administrador marca explícitamente la negativa de una 
    //  operación, un usuario con ese rol queda bloqueado; si no hay marca,
    //  decide el rol.
    // ---------------------------------------------------------------
    private static readonly object _cacheLock = new();
    /// <summary>
    /// Keyed by user id. Entries live until InvalidarCache, so permission edits made elsewhere are
    /// not seen until it is called.
    /// </summary>
    private static readonly Dictionary<int, HashSet<string>> _cachePorUsuario = new();

    /// <summary>Invalida la caché de permisos. Llamar tras Guardar/Eliminar un rol.</summary>
    public static void InvalidarCache()
    {
        // Clears every user's entry, not just the one edited, because a role change affects
        // everyone holding that role.
        lock (_cacheLock) _cachePorUsuario.Clear();
    }

    /// <summary>
    /// Devuelve el conjunto de permisos efectivos de un usuario.
    /// Abre una conexión si la caché no tiene esta entrada.
    /// Retorna null si no se pudo cargar.
    /// </summary>
    private static HashSet<string>? ObtenerCache(int idUsuario)
    {
        // The lock is released before the database load, so two threads can load the same user at
        // once; the later write simply overwrites with an equivalent set.
        lock (_cacheLock)
            if (_cachePorUsuario.TryGetValue(idUsuario, out var existente))
                return existente;

        HashSet<string> efectivo;
        try
        {
            // Each load opens its own connection and disposes it, independent of any caller's
            // transaction.
            using var cnn = SqlConnectionFactory.OpenNew();
            efectivo  = CargarPermisosEfectivos(idUsuario, cnn);
        }
        catch (Exception ex)
        {
            // A load failure is logged and not cached, so the next call retries the database.
            AppLogger.Error($"RoleGuard: no se pudo cargar la caché de permisos del usuario {idUsuario}", ex);
            // Null signals HasPermission to try the direct per-permission query.
            return null;
        }

        lock (_cacheLock)
            _cachePorUsuario[idUsuario] = efectivo;

        return efectivo;
    }

    /// <summary>
    /// Carga el conjunto de permisos efectivos de un usuario.
    /// Se calcula en dos fases para poder aplicar deny-wins correctamente:
    ///   1. Acumula rol y marcas activas de negativa por separado.
    ///   2. Resuelve con 'Efectivo' del núcleo: la negativa explícita gana al rol.
    /// Compatibilidad: si RolPermisos o Autorizaciones no existen, conjunto vacío.
    /// </summary>
    private static HashSet<string> CargarPermisosEfectivos(int idUsuario, SqlConnection cnn)
    {
        // Role grants and individual marks are kept apart so an explicit denial can override a
        // role grant in the resolution step.
        var permisosDeRol = new List<string>();
        // Mark keys ignore case, so "func_x" and "FUNC_X" rows merge into one entry.
        var marcas        = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // Each table is checked for existence so older schemas still return two result sets, empty
        // ones, instead of failing. A missing table yields no grants and no marks.
        const string sql = @"
IF OBJECT_ID(N'dbo.RolPermisos', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.UsuariosRoles', N'U') IS NOT NULL
BEGIN
    SELECT rp.Permiso
    FROM dbo.RolPermisos rp
    INNER JOIN dbo.UsuariosRoles ur ON ur.IdRol = rp.IdRol
    WHERE ur.IdUsuario = @id;
END
ELSE
BEGIN
    SELECT CAST(NULL AS NVARCHAR(120)) AS Permiso WHERE 1 = 0;
END;

IF OBJECT_ID(N'dbo.Autorizaciones', N'U') IS NOT NULL
BEGIN
    SELECT Permiso, CAST(ISNULL(Activo, 1) AS BIT) AS Activo
    FROM dbo.Autorizaciones
    WHERE IdUsuario = @id;
END
ELSE
BEGIN
    SELECT CAST(NULL AS NVARCHAR(120)) AS Permiso, CAST(1 AS BIT) AS Activo WHERE 1 = 0;
END;";

        using var cmd = new SqlCommand(sql, cnn);
        cmd.Parameters.AddWithValue("@id", idUsuario);

        using var r = cmd.ExecuteReader();

        // Primera tabla: habilitaciones por rol.
        while (r.Read())
            if (!r.IsDBNull(0)) permisosDeRol.Add(r.GetString(0));

        // Segunda tabla: marcas individuales del usuario.
        // Acumulación deny-wins: si hay varias filas con el mismo permiso, Activo=0 siempre gana.
        if (r.NextResult())
        {
            // Example: rows (P,1),(P,0),(P,1) fold to 1 AND 0 AND 1 = false, so P is denied.
            while (r.Read())
            {
                // Rows with a null permission name carry no meaning and are skipped.
                if (r.IsDBNull(0)) continue;
                var permiso = r.GetString(0).Trim();
                // A null Activo counts as inactive here, though the SQL's ISNULL(Activo,1) already
                // turns nulls into 1.
                var activo  = !r.IsDBNull(1) && Convert.ToInt32(r.GetValue(1)) == 1;

                if (marcas.TryGetValue(permiso, out var previo))
                    marcas[permiso] = previo && activo; // Deny-wins: AND de todos los estados.
                else
                    marcas[permiso] = activo;
            }
        }

        // Resolución: la negativa explícita tiene prioridad sobre el rol (deny-wins).
        return RbacResolucion.ConjuntoEfectivo(permisosDeRol, marcas);
    }

    /// <summary>
    /// Decides only on the evaluated user's own rights, with no dialog. Admins short-circuit before
    /// any database access.
    /// </summary>
    public static bool HasPermission(string permiso)
    {
        // A blank permission name is never granted.
        if (string.IsNullOrWhiteSpace(permiso)) return false;

        // Administrador: acceso total, sin consultar la base.
        if (EsAdmin()) return true;

        // Actor del ambito (si hay) o usuario de la sesión.
        var idUsuario = UsuarioEvaluado?.IdUsuario ?? 0;
        // An id of 0 or below means no logged-in user or an unsaved one; deny without querying.
        if (idUsuario <= 0) return false;

        // Consultar caché: evita una query por cada gatillo durante el uso normal de la app.
        var cache = ObtenerCache(idUsuario);
        // The admin flag is passed as false because admins already returned above.
        if (cache != null)
            return RbacResolucion.Tiene(false, cache, permiso); // El caso admin ya se resolvió arriba.

        // Fallback: caché no disponible por error de BD → query directa.
        try
        {
            // This fallback runs only when the cache load failed. It is one query per check and
            // nothing is cached.
            using var cnn = SqlConnectionFactory.OpenNew();
            return UsuarioTienePermiso(idUsuario, permiso, cnn);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"RoleGuard.HasPermission error al verificar '{permiso}' para usuario {idUsuario}", ex);
            // Any database error here denies the permission.
            return false; // Fail closed: ante error, denegar.
        }
    }

    /// <summary>
    /// Evalúa un permiso de un usuario con la conexión indicada (login, administración, supervisor).
    /// Respeta deny-wins: si hay marca explícita en Autorizaciones, esa marca decide aunque el rol diga otra cosa.
    /// Si no hay marca, decide el rol; sin tabla RolPermisos, false.
    /// </summary>
    internal static bool UsuarioTienePermiso(int idUsuario, string permiso, SqlConnection cnn)
    {
        // The same input guards as HasPermission, since this is also called directly by the
        // supervisor dialog with a foreign id.
        if (string.IsNullOrWhiteSpace(permiso) || idUsuario <= 0) return false;
        // An explicit mark decides on its own, in either direction, before the role is consulted.
        var excepcion = PermisoExplicito(idUsuario, permiso, cnn);
        if (excepcion.HasValue) return excepcion.Value;
        // The table check runs first so that older schemas answer false instead of throwing.
        return TablaExiste("dbo.RolPermisos", cnn) && PermisoHeredado(idUsuario, permiso, cnn);
    }

    /// <summary>
    /// Patrón recomendado de uso en un gatillo que no tiene su propia gestión de permisos:
    /// <code>if (!RoleGuard.RequirePermission(this, Permisos.Vent.FACTURAR)) return;</code>
    /// Si el usuario no tiene el permiso, ofrece autorización de supervisor.
    /// Retorna true si el usuario tiene el permiso o si un supervisor lo autorizó.
    /// </summary>
    public static bool RequirePermission(Form owner, string permiso, string? descripcion = null)
    {
        // Discards who authorised; use RequirePermissionConAutorizante when that id must be
        // recorded.
        return RequirePermissionConAutorizante(owner, permiso, descripcion).Permitido;
    }

    /// <summary>
    /// Igual que RequirePermission
    /// pero Item2 carga el id del supervisor si hubo que pedir la contraseña.
    /// si el permiso lo tiene el empleado en curso, Item2 = null
    /// </summary>
    public static (bool Permitido, int? IdUsuarioAutorizante) RequirePermissionConAutorizante(Form owner, string permiso, string? descripcion = null)
    {
        // A null authoriser means the current user's own permission sufficed, with no prompt.
        if (HasPermission(permiso)) return (true, null);

        // A caller-supplied description wins; otherwise it comes from the catalogue.
        var desc = string.IsNullOrWhiteSpace(descripcion) ? DescripcionDe(permiso) : descripcion;
        var evaluado = UsuarioEvaluado;
        // Name shown in the prompt: full name, then login, then a generic label when no user is
        // evaluated.
        var quien = evaluado is null
            ? "Este usuario"
            : (string.IsNullOrWhiteSpace(evaluado.NombreCompleto)
                ? evaluado.Usuario
                : evaluado.NombreCompleto);
        // The supervisor is checked through UsuarioTienePermiso, so deny-wins marks and admin-free
        // rules apply to them too. Admin role alone does not bypass it there.
        var idAut = SupervisorAuthDialog.AutorizarConUsuario(owner, permiso, desc,
            $"{quien} no tiene permiso para: {desc}.");
        // A cancelled dialog or a failed check gives (false, null).
        return (idAut != null, idAut);
    }

    /// <summary>Flujo de apertura confirmado por permiso.</summary>
    internal static bool RequirePermissionAlAbrir(Form owner, string permiso, string? descripcion = null)
    {
        // A form opened under an already-confirmed permission skips a second prompt. The match
        // ignores case.
        if (owner is IAperturaAutorizada a
            && string.Equals(a.PermisoAutorizadoAlAbrir, permiso, StringComparison.OrdinalIgnoreCase))
        {
            // The pass is cleared before returning true so it is consumed once; a later call on
            // the same form prompts again.
            a.PermisoAutorizadoAlAbrir = null;
            return true;
        }
        // A mismatched or absent pass falls back to the normal flow with supervisor override.
        return RequirePermission(owner, permiso, descripcion);
    }

    /// <summary>Alias explícito de RequirePermission: permiso o autorización por supervisor.</summary>
    public static bool RequirePermissionOSupervisor(Form owner, string permiso, string? descripcion = null)
        => RequirePermission(owner, permiso, descripcion);

    /// <summary>Autorización estricta: solo el permiso propio resuelve, sin supervisor.</summary>
    public static bool RequirePermissionEstricto(Form owner, string permiso, string? descripcion = null)
    {
        // Only the user's own permission counts; no supervisor dialog is offered.
        if (HasPermission(permiso)) return true;

        var desc = string.IsNullOrWhiteSpace(descripcion) ? DescripcionDe(permiso) : descripcion;
        // The warning is shown modally over the owner, and the caller just gets false.
        XtraMessageBox.Show(owner,
            $"No tiene permisos para: {desc}.\n\n" +
            "Esta función no admite autorización por supervisor. Solicite al administrador que le habilite el permiso correspondiente.",
            "Acceso denegado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // Callers should abort the action on false.
        return false;
    }

    // Estricto si el permiso es de los que no admiten supervisor;
    // en cualquier otro caso: Igual a RequirePermission.

    public static bool RequirePermissionSalvoEstricta(Form owner, string permiso, string? descripcion = null)
        => AyudaPermiso.EsEstrictaConocida(permiso)
            ? RequirePermissionEstricto(owner, permiso, descripcion)
            : RequirePermission(owner, permiso, descripcion);

    /// <summary>Descripción legible de un permiso. Resuelve contra el catálogo central.</summary>
    public static string DescripcionDe(string? permiso)
    {
        // A blank code gets the generic text rather than an empty string in messages.
        if (string.IsNullOrWhiteSpace(permiso)) return "esta función";
        // Catalogue entries take priority over the area-based fallback text.
        var def = PermisosPresentacion.Buscar(permiso);
        if (def != null) return def.Descripcion;
        // Y si no está en el catálogo, lo resuelve la fuente única de áreas
        if (permiso.StartsWith("FUNC_VISTA_",
                System.StringComparison.OrdinalIgnoreCase))
            return IxriZo.Core.Security.AreasPermiso.TextoSinCatalogo(permiso, null);
        // Unknown codes outside the FUNC_VISTA_ family fall back to generic wording.
        return "esta función";
    }

    /// <summary>
    /// Consulta si el usuario tiene una marca explícita en la tabla Autorizaciones.
    /// Devuelve null si la tabla no existe o no hay marca para este permiso.
    /// </summary>
    private static bool? PermisoExplicito(int idUsuario, string permiso, SqlConnection cnn)
    {
        // Null here means "no opinion", letting the role decide.
        if (!TablaExiste("dbo.Autorizaciones", cnn)) return null;
        // MIN over the matching rows applies deny-wins: a single Activo=0 row makes the result 0.
        // A null Activo counts as 1. With no rows, MIN yields NULL, which becomes null below.
        using var cmd = new SqlCommand(@"
SELECT MIN(CAST(ISNULL(Activo, 1) AS INT))
FROM dbo.Autorizaciones
WHERE IdUsuario = @id AND UPPER(Permiso) = UPPER(@p)", cnn);
        cmd.Parameters.AddWithValue("@id", idUsuario);
        cmd.Parameters.AddWithValue("@p", permiso);
        var v = cmd.ExecuteScalar();
        // Example: rows 1,0 give MIN 0, which becomes false; no rows give DBNull, which becomes
        // null.
        return v is null or DBNull ? null : Convert.ToInt32(v) == 1;
    }

    /// <summary>
    /// True if any of the user's roles grants the permission. Callers must check first that
    /// RolPermisos exists.
    /// </summary>
    private static bool PermisoHeredado(int idUsuario, string permiso, SqlConnection cnn)
    {
        using var cmd = new SqlCommand(@"
SELECT TOP 1 1
FROM dbo.RolPermisos rp
INNER JOIN dbo.UsuariosRoles ur ON ur.IdRol = rp.IdRol
WHERE ur.IdUsuario = @id AND UPPER(rp.Permiso) = UPPER(@p)", cnn);
        cmd.Parameters.AddWithValue("@id", idUsuario);
        cmd.Parameters.AddWithValue("@p", permiso);
        // TOP 1 1 returns null when nothing matches, so a non-null result means granted.
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// This checks user tables only ('U'); views with the same name count as absent.
    /// </summary>
    private static bool TablaExiste(string tabla, SqlConnection cnn)
    {
        using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn);
        cmd.Parameters.AddWithValue("@t", tabla);
        // A null scalar is treated as 0, meaning absent.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>
    /// Valida que el usuario actual sea el admin, tenga acceso a todas las tiendas
    /// o pertenezca a la tienda idTienda.
    /// </summary>
    public static bool ValidarTiendaUsuario(int idTienda)
    {
        // Admins and users with all-store access bypass the store match.
        if (EsAdmin()) return true;
        if (HasPermission("FUNC_ADMIN_TODAS_TIENDAS")) return true;
        // This compares the session user, not an active ComoActor actor, unlike the two checks
        // above. A user with no store (0) matches only idTienda 0.
        return (Program.UsuarioActual?.IdTienda ?? 0) == idTienda;
    }

    /// <summary>
    /// Verifica si un usuario tiene acceso a una caja específica.
    /// Consulta la tabla UsuarioCajas.
    /// </summary>
    public static bool UsuarioTieneAccesoCaja(int idUsuario, int idCaja)
    {
        // Connection or query errors deny access to the register.
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // With no UsuarioCajas table, every user may use every register; once the table
            // exists, only active links count, with a null Activo counted as active.
            using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.UsuarioCajas','U') IS NULL SELECT 1
ELSE SELECT CASE WHEN EXISTS(
    SELECT 1 FROM dbo.UsuarioCajas
    WHERE IdUsuario=@u AND IdCaja=@c AND ISNULL(Activo,1)=1
) THEN 1 ELSE 0 END", cnn);
            cmd.Parameters.AddWithValue("@u", idUsuario);
            cmd.Parameters.AddWithValue("@c", idCaja);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"RoleGuard.UsuarioTieneAccesoCaja error (usuario {idUsuario}, caja {idCaja})", ex);
            return false;
        }
    }

    // ---------------------------------------------------------------
    //  Helper IDisposable del ambito.
    //  Restaura al actor original al liberarse. Soporta anidado (apila sobre _actor
    //  y restaura el previo).
    // ---------------------------------------------------------------
    private sealed class AmbitoActor : IDisposable
    {
        /// <summary>
        /// The actor to restore, which may be null when no outer scope existed.
        /// </summary>
        private readonly UsuarioActual? _previo;
        private readonly bool _cambio;            // false = ComoActor(null), no toco _actor
        /// <summary>
        /// This guards against double dispose, which would otherwise restore a stale actor over a
        /// newer scope.
        /// </summary>
        private bool _cerrado;
        public AmbitoActor(UsuarioActual? previo, bool cambio) { _previo = previo; _cambio = cambio; }
        public void Dispose()
        {
            // Scopes opened with a null actor never changed _actor, so they must not reset it.
            if (_cerrado || !_cambio) return;
            _cerrado = true;
            RoleGuard._actor = _previo;
        }
    }
}

/// <summary>
/// Identificadores de roles del sistema. Mantenerlos en constantes evita typos en los chequeos.
/// </summary>
public static class Roles
{
    /// <summary>
    /// Display names; checks of power use the Clave constants, not these.
    /// </summary>
    public const string Admin        = "Admin";
    /// <summary>
    /// In SQL, SqlAsegurarAdmin renames this to Admin when no Admin row exists.
    /// </summary>
    public const string AdminLegacy  = "Administrador"; // nombre heredado en BDs antiguas

    /// <summary>
    /// Gerente.
    /// </summary>
    public const string Gerente      = "Gerente";

    public const string Cajero       = "Cajero";
    public const string Vendedor     = "Vendedor";

    // ---- Roles que faltaban -------------------------
    public const string Almacenista  = "Almacenista";
    public const string Facturista   = "Facturista";
    public const string Contador     = "Contador";
    public const string Mesero       = "Mesero";

    // ---- Claves estables de rol ----
    // El administrador redacta el Nombre como quiere; la prueba de poder depende de
    // la clave: ADMIN, GERENTE, CAJERO, VENDEDOR, ALMACENISTA, FACTURISTA, CONTADOR, MESERO.
    // Si mañana renombra el rol, la prueba sobrevive.
    public const string ClaveAdmin       = "ADMIN";
    public const string ClaveGerente     = "GERENTE";
    public const string ClaveCajero      = "CAJERO";
    public const string ClaveVendedor    = "VENDEDOR";
    public const string ClaveAlmacenista = "ALMACENISTA";
    public const string ClaveFacturista  = "FACTURISTA";
    public const string ClaveContador    = "CONTADOR";
    public const string ClaveMesero      = "MESERO";

    /// <summary>Clave de rol a partir del nombre cuando el rol todavía no tiene Clave:
    /// los ocho roles semilla se llaman igual que sus claves.</summary>
    public static string ClaveDe(string nombre)
        => (nombre ?? string.Empty).Trim().ToUpperInvariant();

    // ---- SQL de evaluación de admin por clave (rol alias r) ------------
    // Si la BD aún no tiene Roles.Clave, se evalúa por el nombre en mayúsculas
    // (tieneColumnaClave = false) para no romper.
    /// <summary>Expresión SQL de la clave efectiva de un rol (alias r): la Clave cuando existe,
    /// el nombre pasado a mayúsculas mientras tanto.
    /// </summary>
    public static string SqlClaveEfectiva(string alias = "r", bool tieneColumnaClave = true)
        => tieneColumnaClave
            ? $"ISNULL(NULLIF(LTRIM(RTRIM({alias}.Clave)), N''), UPPER(LTRIM(RTRIM({alias}.Nombre))))"
            : $"UPPER(LTRIM(RTRIM({alias}.Nombre)))";

    /// <summary>Predicado SQL de "este rol es admin": ADMIN o el nombre heredado.</summary>
    public static string SqlEsAdmin(string alias = "r", bool tieneColumnaClave = true)
        => $"{SqlClaveEfectiva(alias, tieneColumnaClave)} IN (N'{ClaveAdmin}', N'{ClaveDe(AdminLegacy)}')";

    /// <summary>Prueba de admin en C#, con la misma semántica que SqlEsAdmin.</summary>
    public static bool EsClaveAdmin(string? claveRol)
    {
        // Trimmed, case-insensitive match: " admin " and "administrador" both count as admin.
        var c = (claveRol ?? string.Empty).Trim();
        return c.Equals(ClaveAdmin, StringComparison.OrdinalIgnoreCase)
            || c.Equals(ClaveDe(AdminLegacy), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Roles que el seed crea por defecto.</summary>
    public static readonly string[] Semilla = { Admin, Gerente, Cajero, Vendedor, Almacenista, Facturista, Contador, Mesero };
}

/// <summary>
/// Garantía de acceso de administrador.
/// El usuario admin se vincula al rol Admin en cada arranque mientras no haya ningún administrador activo.
/// Además, renombra el viejo rol Administrador a Admin y asegura que exista el rol Admin.
/// </summary>
public static class RoleSeed
{
    /// <summary>
    /// The login name that receives the Admin role when no active admin exists.
    /// </summary>
    public const string UsuarioAdmin = "admin";
    public const string OperacionAdminRestituido = "puesto Administrador asignado automáticamente al usuario admin: " +
        "no había ningún administrador activo";

    /// <summary>
    /// Builds one idempotent batch: running it on every start changes nothing once an active admin
    /// exists. Single quotes are doubled because the predicates are embedded inside N'...' literals
    /// of dynamic SQL.
    /// </summary>
    public static string SqlAsegurarAdmin()
    {
        // The two variants cover schemas with and without Roles.Clave; the batch chooses one at
        // runtime via COL_LENGTH.
        var esAdmin = Roles.SqlEsAdmin("r", true).Replace("'", "''");
        var oldEsAdmin = Roles.SqlEsAdmin("r", false).Replace("'", "''");
        // The log text is also embedded in an SQL literal and needs the same escaping.
        var operacion = OperacionAdminRestituido.Replace("'", "''");

        // The steps run in order: rename legacy, ensure Admin exists, then link only if the user
        // lacks that link and no active user holds any admin-key role. Dynamic SQL is used so the
        // batch compiles on databases missing Activo, Clave or IdUsuarioAfectado columns.
        return $@"
IF EXISTS (SELECT 1 FROM dbo.Roles WHERE Nombre = N'{Roles.AdminLegacy}')
   AND NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE Nombre = N'{Roles.Admin}')
    UPDATE dbo.Roles SET Nombre = N'{Roles.Admin}' WHERE Nombre = N'{Roles.AdminLegacy}';
IF NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE Nombre = N'{Roles.Admin}')
    INSERT INTO dbo.Roles (Nombre) VALUES (N'{Roles.Admin}');

DECLARE @u INT = (SELECT TOP 1 IdUsuario FROM dbo.Usuarios WHERE Usuario = '{UsuarioAdmin}');
DECLARE @r INT = (SELECT TOP 1 IdRol     FROM dbo.Roles    WHERE Nombre  = N'{Roles.Admin}');
IF @u IS NOT NULL AND @r IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.UsuariosRoles WHERE IdUsuario = @u AND IdRol = @r)
BEGIN
    DECLARE @hayAdminActivo INT = 0;
    DECLARE @sqlHayAdmin NVARCHAR(MAX) = N'SELECT @h = CASE WHEN EXISTS (SELECT 1 FROM dbo.UsuariosRoles ur
        INNER JOIN dbo.Roles r ON r.IdRol = ur.IdRol
        INNER JOIN dbo.Usuarios u ON u.IdUsuario = ur.IdUsuario
        WHERE ' + CASE WHEN COL_LENGTH('dbo.Usuarios', 'Activo') IS NULL THEN N'1 = 1' ELSE N'ISNULL(u.Activo, 1) = 1' END
              + N' AND ' + CASE WHEN COL_LENGTH('dbo.Roles', 'Clave') IS NULL THEN N'{oldEsAdmin}' ELSE N'{esAdmin}' END
              + N') THEN 1 ELSE 0 END;';
    EXEC sp_executesql @sqlHayAdmin, N'@h INT OUTPUT', @h = @hayAdminActivo OUTPUT;
    IF @hayAdminActivo = 0
    BEGIN
        INSERT INTO dbo.UsuariosRoles (IdUsuario, IdRol) VALUES (@u, @r);
        IF OBJECT_ID(N'dbo.BitacoraAutorizaciones', N'U') IS NOT NULL
        BEGIN
            DECLARE @conAfectado BIT = CASE WHEN COL_LENGTH('dbo.BitacoraAutorizaciones', 'IdUsuarioAfectado') IS NULL THEN 0 ELSE 1 END;
            DECLARE @sqlBitacora NVARCHAR(MAX) =
                N'INSERT INTO dbo.BitacoraAutorizaciones (Fecha, Tipo, Clave, Operacion, Equipo'
                + CASE WHEN @conAfectado = 1 THEN N', IdUsuarioAfectado' ELSE N'' END
                + N') VALUES ({IxriZo.Configuracion.HorarioSistema.SqlAhora()}, @tipo, @clave, @op, LEFT(HOST_NAME(), 120)'
                + CASE WHEN @conAfectado = 1 THEN N', @afectado' ELSE N'' END + N');';
            EXEC sp_executesql @sqlBitacora, N'@tipo NVARCHAR(20), @clave NVARCHAR(120), @op NVARCHAR(200), @afectado INT',
                 @tipo = N'PERMISO_USUARIO', @clave = N'{UsuarioAdmin}', @op = N'{operacion}', @afectado = @u;
        END
    END
END";
    }

    /// <summary>
    /// Se ejecuta como migración al arrancar.
    /// </summary>
    public static void AsegurarAdmin(SqlConnection cnn, SqlTransaction? tx = null)
    {
        // This runs inside the caller's transaction when one is given, so the whole migration can
        // roll back together.
        using var cmd = new SqlCommand(SqlAsegurarAdmin(), cnn, tx);
        cmd.ExecuteNonQuery();
    }
}
