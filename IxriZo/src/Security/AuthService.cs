/*
 * Authenticates users against the Usuarios table and builds a UsuarioActual carrying store,
 * register, salesperson and role data. Login and LoginPorIdUsuario open their own connections,
 * read one active user row, let the local register configuration override the store, then load
 * roles and choose a starting register. IdentificarEn only checks the password and loads roles on
 * a connection the caller already holds. Passwords are checked with PBKDF2-SHA256 when hash, salt
 * and algorithm are all present, otherwise against the legacy plain-text column, and a plain-text
 * match rewrites the row in hashed form. A per-process dictionary records which optional Usuarios
 * columns exist, so queries can select NULL in place of a missing one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Security;

/// <summary>
/// Login, LoginPorIdUsuario and CambiarPassword are instance methods; every helper is static, and
/// most helpers open their own short-lived connection.
/// </summary>
internal sealed class AuthService
{
    /// <summary>
    /// Valida el login y carga usuario y rol(es) desde la BD.
    /// Migración transparente: si el usuario tiene PasswordHash -> PBKDF2, si no -> texto plano legado y se re-hashea.
    /// </summary>
    /// <param name="soloIdentificar">
    /// Cuando solo se usa para AUTORIZAR una acción concreta (validar la contraseña de un
    /// administrador ante un supervisor) y NO para iniciar sesión: se omite el auto-alta "Admin"
    /// y se respeta el catálogo de roles tal cual existe en la base. Ningún efecto en el login normal.
    /// </param>
    public (bool ok, string mensaje, UsuarioActual? usuario) Login(string usuario, string password, bool soloIdentificar = false)
    {
        // Whitespace-only input is rejected here, before any database access.
        if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(password))
            return (false, "Usuario y contraseña son requeridos.", null);

        // These are declared outside the using blocks so their values survive the connection's
        // disposal and can be used for role loading and building the user afterwards.
        int idUsuario;
        string nombreUsuario;
        string nombreCompleto;
        int idTienda;
        int? idCajaUsuario;
        int? idVendedorUsuario;
        string nombreTienda;
        byte[]? hash;
        byte[]? salt;
        string? algo;
        string? plain;
        bool resetReq;

        using (var cnn = SqlConnectionFactory.OpenNew("Login"))
        {
            // LEFT JOIN a Tiendas: resuelve el nombre de la tienda en la misma consulta.
            var sql = $@"
                SELECT u.IdUsuario, u.Usuario, u.Nombre, u.Password, u.PasswordHash, u.PasswordSalt, u.PasswordAlgo, u.PasswordResetRequired,
                       ISNULL(u.IdTienda, 1) AS IdTienda,
                       {ColUsuarioOExpr("IdCaja")} AS IdCajaUsuario,
                       {ColUsuarioOExpr("IdVendedor")} AS IdVendedorUsuario,
                       ISNULL(t.Nombre, '') AS NombreTienda
                FROM Usuarios u
                LEFT JOIN Tiendas t ON u.IdTienda = t.IdTienda
                WHERE u.Usuario = @usuario AND u.Activo = 1";
            using (var cmd = new SqlCommand(sql, cnn))
            {
                cmd.Parameters.AddWithValue("@usuario", usuario);
                // Only the first matching row is read.
                using (var dr = cmd.ExecuteReader(CommandBehavior.SingleRow))
                {
                    // An unknown or inactive user gets the same message as a wrong password.
                    if (!dr.Read())
                        return (false, "Usuario o contraseña inválidos.", null);

                    idUsuario = dr.GetInt32(dr.GetOrdinal("IdUsuario"));
                    nombreUsuario = dr["Usuario"]?.ToString() ?? string.Empty;
                    nombreCompleto = dr["Nombre"]?.ToString() ?? string.Empty;
                    // IdTienda cannot be DBNull here because of the ISNULL in the query.
                    idTienda = Convert.ToInt32(dr["IdTienda"]);
                    idCajaUsuario = LeerIntNullable(dr, "IdCajaUsuario");
                    idVendedorUsuario = LeerIntNullable(dr, "IdVendedorUsuario");
                    nombreTienda = dr["NombreTienda"]?.ToString() ?? string.Empty;
                    // Si la configuración local define el contexto de caja, su tienda
                    // prevalece sobre la asignada al usuario.
                    if (Configuracion.AppConfig.TryGetContextoCajaIni(out var _cajaIni, out var _tiendaIni, out var _vendIni, out var _dispIni))
                    {
                        idTienda = _tiendaIni;
                        nombreTienda = ObtenerNombreTiendaSeguro(_tiendaIni);
                    }
                    else if (string.IsNullOrWhiteSpace(nombreTienda))
                    {
                        nombreTienda = ObtenerNombreTiendaSeguro(idTienda);
                    }
                    // The 'as' cast turns DBNull into null, so a row without hash or salt falls
                    // through to the plain-text path in VerificarPassword.
                    hash = dr["PasswordHash"] as byte[];
                    salt = dr["PasswordSalt"] as byte[];
                    algo = dr["PasswordAlgo"]?.ToString();
                    plain = dr["Password"]?.ToString();
                    // A NULL reset flag counts as false.
                    resetReq = dr["PasswordResetRequired"] != DBNull.Value && Convert.ToBoolean(dr["PasswordResetRequired"]);
                    // The reader is closed once every field has been copied, before the password
                    // check and any update.
                    dr.Close();

                    // subirAHash comes back true only when the legacy plain-text column matched.
                    if (!VerificarPassword(password, hash, salt, algo, plain, out var subirAHash))
                        return (false, "Usuario o contraseña inválidos.", null);

                    // Migración transparente: cuentas legadas en texto plano se re-hashean
                    // solo después de validar la contraseña actual.
                    if (subirAHash)
                    {
                        // ActualizarHash opens a second connection while cnn is still open. It
                        // stores the new hash and salt and blanks the plain-text column, so the
                        // next login takes the PBKDF2 path.
                        var (newHash, newSalt) = PasswordHasher.HashPassword(password);
                        ActualizarHash(idUsuario, newHash, newSalt);
                    }
                }
            }
        }

        // Los roles cacheados se invalidan para que la sesión nueva parta con el catálogo
        // fresco. Al solo identificar no se toca la caché.
        if (!soloIdentificar)
            RoleGuard.InvalidarCache();

        // With soloIdentificar set, repararAdmin is false, so the admin self-repair in
        // AsegurarExisteAdmin runs only for a real session start.
        var roles = CargarRoles(idUsuario, repararAdmin: !soloIdentificar);

        var user = new UsuarioActual
        {
            IdUsuario = idUsuario,
            Usuario = nombreUsuario,
            NombreCompleto = nombreCompleto,
            Rol = roles.Count > 0 ? roles[0] : string.Empty,
            Roles = roles,
            IdTienda = idTienda,
            NombreTienda = nombreTienda,
            IdVendedor = idVendedorUsuario,
            PasswordResetRequired = resetReq
        };

        // When only identifying, no register is chosen and IdCaja and NombreCaja keep whatever
        // UsuarioActual starts with.
        if (!soloIdentificar)
            AplicarCajaInicialSegura(user, idCajaUsuario);

        return (true, string.Empty, user);
    }

    /// <summary>
    /// Same flow as Login, minus the password check: any active user with this id is accepted. Ids
    /// of zero or below are rejected without touching the database.
    /// </summary>
    public (bool ok, string mensaje, UsuarioActual? usuario) LoginPorIdUsuario(int idUsuario, bool soloIdentificar = false)
    {
        if (idUsuario <= 0)
            return (false, "Usuario inválido.", null);

        string nombreUsuario;
        string nombreCompleto;
        int idTienda;
        int? idCajaUsuario;
        int? idVendedorUsuario;
        string nombreTienda;
        bool resetReq;

        using (var cnn = SqlConnectionFactory.OpenNew("LoginPorIdUsuario"))
        {
            // No password columns are selected, so no legacy re-hashing can happen on this path.
            var sql = $@"
                SELECT u.IdUsuario, u.Usuario, u.Nombre, u.PasswordResetRequired,
                       ISNULL(u.IdTienda, 1) AS IdTienda,
                       {ColUsuarioOExpr("IdCaja")} AS IdCajaUsuario,
                       {ColUsuarioOExpr("IdVendedor")} AS IdVendedorUsuario,
                       ISNULL(t.Nombre, '') AS NombreTienda
                FROM Usuarios u
                LEFT JOIN Tiendas t ON u.IdTienda = t.IdTienda
                WHERE u.IdUsuario = @id AND u.Activo = 1";
            using (var cmd = new SqlCommand(sql, cnn))
            {
                cmd.Parameters.AddWithValue("@id", idUsuario);
                using (var dr = cmd.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (!dr.Read())
                        return (false, "El usuario no existe o está inactivo.", null);

                    nombreUsuario = dr["Usuario"]?.ToString() ?? string.Empty;
                    nombreCompleto = dr["Nombre"]?.ToString() ?? string.Empty;
                    idTienda = Convert.ToInt32(dr["IdTienda"]);
                    idCajaUsuario = LeerIntNullable(dr, "IdCajaUsuario");
                    idVendedorUsuario = LeerIntNullable(dr, "IdVendedorUsuario");
                    nombreTienda = dr["NombreTienda"]?.ToString() ?? string.Empty;
                    resetReq = dr["PasswordResetRequired"] != DBNull.Value && Convert.ToBoolean(dr["PasswordResetRequired"]);
                    dr.Close();

                    // This store override works the same way as in Login. The only difference is
                    // that the reader is already closed here.
                    if (Configuracion.AppConfig.TryGetContextoCajaIni(out var _cajaIni2, out var _tiendaIni2, out var _vendIni2, out var _dispIni2))
                    {
                        idTienda = _tiendaIni2;
                        nombreTienda = ObtenerNombreTiendaSeguro(_tiendaIni2);
                    }
                    else if (string.IsNullOrWhiteSpace(nombreTienda))
                    {
                        nombreTienda = ObtenerNombreTiendaSeguro(idTienda);
                    }
                }
            }
        }

        // El catálogo fresco sustituye al cacheado.
        if (!soloIdentificar)
            RoleGuard.InvalidarCache();

        var roles = CargarRoles(idUsuario, repararAdmin: !soloIdentificar);

        var user = new UsuarioActual
        {
            IdUsuario = idUsuario,
            Usuario = nombreUsuario,
            NombreCompleto = nombreCompleto,
            Rol = roles.Count > 0 ? roles[0] : string.Empty,
            Roles = roles,
            IdTienda = idTienda,
            NombreTienda = nombreTienda,
            IdVendedor = idVendedorUsuario,
            PasswordResetRequired = resetReq
        };

        if (!soloIdentificar)
            AplicarCajaInicialSegura(user, idCajaUsuario);

        return (true, string.Empty, user);
    }

    // ----------------------------------------------------
    //  Autorización puntual por contraseña de administrador
    // ----------------------------------------------------

    /// <summary>
    /// Igual que <see cref="Login"/> pero SOBRE UNA CONEXIÓN YA ABIERTA, en lugar de abrir una
    /// conexión nueva contra la base. La validación y el re-hasheo de contraseñas legadas son
    /// exactamente los mismos.
    /// </summary>
    internal static (bool ok, string mensaje, UsuarioActual? usuario) IdentificarEn(
        SqlConnection cnn, string usuario, string password)
    {
        // Everything runs on the caller's open connection: the lookup, the possible re-hash and
        // the role load. It does not invalidate the role cache, repair the admin, or fill in
        // store, register or salesperson.
        if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(password))
            return (false, "Usuario y contraseña son requeridos.", null);

        // There is no join to Tiendas, since the store is not returned.
        const string sql = @"
                SELECT u.IdUsuario, u.Usuario, u.Nombre, u.Password, u.PasswordHash, u.PasswordSalt, u.PasswordAlgo
                FROM Usuarios u
                WHERE u.Usuario = @usuario AND u.Activo = 1";

        int idUsuario;
        string nombreUsuario;
        string nombreCompleto;
        byte[]? hash;
        byte[]? salt;
        string? algo;
        string? plain;

        using (var cmd = new SqlCommand(sql, cnn))
        {
            cmd.Parameters.AddWithValue("@usuario", usuario);
            using (var dr = cmd.ExecuteReader(CommandBehavior.SingleRow))
            {
                if (!dr.Read())
                    return (false, "Usuario o contraseña inválidos.", null);

                idUsuario = dr.GetInt32(dr.GetOrdinal("IdUsuario"));
                nombreUsuario = dr["Usuario"]?.ToString() ?? string.Empty;
                nombreCompleto = dr["Nombre"]?.ToString() ?? string.Empty;
                hash = dr["PasswordHash"] as byte[];
                salt = dr["PasswordSalt"] as byte[];
                algo = dr["PasswordAlgo"]?.ToString();
                plain = dr["Password"]?.ToString();
            }
        }

        // The reader's using block has already ended by this point. That is required, because a
        // SqlConnection without multiple active result sets cannot run ActualizarHashEn while a
        // reader is still open.
        if (!VerificarPassword(password, hash, salt, algo, plain, out var subirAHash))
            return (false, "Usuario o contraseña inválidos.", null);

        // Cuentas legadas en texto plano: se re-hashean solo tras validar (mismo criterio que Login).
        if (subirAHash)
        {
            var (newHash, newSalt) = PasswordHasher.HashPassword(password);
            ActualizarHashEn(cnn, idUsuario, newHash, newSalt);
        }

        var roles = CargarRolesEn(cnn, idUsuario);
        return (true, string.Empty, new UsuarioActual
        {
            IdUsuario = idUsuario,
            Usuario = nombreUsuario,
            NombreCompleto = nombreCompleto,
            Rol = roles.Count > 0 ? roles[0] : string.Empty,
            Roles = roles,
        });
    }

    /// <summary>
    /// The algorithm name is compared case-insensitively, the plain-text password case-sensitively
    /// ("Abc" does not match "abc"). A row with hash and salt but no recognised algorithm is
    /// checked against the plain column instead, and once that column has been blanked by a re-hash
    /// the check returns false.
    /// </summary>
    private static bool VerificarPassword(string password, byte[]? hash, byte[]? salt, string? algo, string? plain, out bool subirAHash)
    {
        subirAHash = false;
        // Formato moderno: PBKDF2-SHA256 (hash + salt independientes).
        if (hash != null && salt != null && string.Equals(algo, "PBKDF2-SHA256", StringComparison.OrdinalIgnoreCase))
            return PasswordHasher.Verify(password, hash, salt);

        // Formato legado: texto plano. Migración transparente: se acepta y se marca para re-hasheo.
        if (string.IsNullOrEmpty(plain))
            return false;

        var valido = string.Equals(password, plain, StringComparison.Ordinal);
        subirAHash = valido;
        return valido;
    }

    /// <summary>
    /// Candidates are tried in order, the user's own register first, then IdCajaDefault from local
    /// configuration, and each goes through TryAplicarCaja. Validation uses usuario.IdTienda, which
    /// may already be the configured store rather than the user's. LeerIntNullable has turned zero
    /// into null, so a user with IdCaja 0 goes straight to the configured default.
    /// </summary>
    private static void AplicarCajaInicialSegura(UsuarioActual usuario, int? idCajaUsuario)
    {
        // 1) Candidata asignada en Usuarios.IdCaja, solo si sigue existiendo, está activa y
        //    pertenece a la misma tienda. Evita quedarse con ids borrados o cajas de otra sucursal.
        if (idCajaUsuario.HasValue && idCajaUsuario.Value > 0 && TryAplicarCaja(usuario, idCajaUsuario.Value))
            return;

        // 2) Respaldo explícito de configuración local (IdCaja=...), igualmente validado.
        var idCajaConfig = Configuracion.AppConfig.IdCajaDefault;
        if (idCajaConfig.HasValue && idCajaConfig.Value > 0 && TryAplicarCaja(usuario, idCajaConfig.Value))
            return;

        // 3) Sin caja válida: se deja explícitamente sin caja.
        usuario.IdCaja = null;
        usuario.NombreCaja = string.Empty;
    }

    private static bool TryAplicarCaja(UsuarioActual usuario, int idCajaCandidata)
    {
        // The local register context must report Usable before any database check is made.
        var ctx = Configuracion.ContextoCaja.Para(idCajaCandidata);
        if (ctx.Estado != Core.Configuracion.EstadoCaja.Usable)
            return false;

        int idCajaValida;
        // The register must exist, belong to the user's current store, and be active, with a NULL
        // Activo counting as active.
        using (var cnn = SqlConnectionFactory.OpenNew("TryAplicarCaja"))
        using (var cmd = new SqlCommand(@"
                SELECT TOP 1 IdCaja
                FROM Cajas
                WHERE IdCaja = @IdCaja
                  AND IdTienda = @IdTienda
                  AND ISNULL(Activo, 1) = 1", cnn))
        {
            cmd.Parameters.AddWithValue("@IdCaja", idCajaCandidata);
            cmd.Parameters.AddWithValue("@IdTienda", usuario.IdTienda);

            var res = cmd.ExecuteScalar();
            if (res == null || res is DBNull)
                return false;

            idCajaValida = Convert.ToInt32(res);
            // UsuarioPuedeUsarCaja opens a separate connection while this one is still open.
            if (!UsuarioPuedeUsarCaja(usuario.IdUsuario, idCajaValida))
                return false;

            usuario.IdCaja = idCajaValida;
            // The name lookup reuses this connection. If nothing is found the register is still
            // applied, with an empty name.
            usuario.NombreCaja = Cajas.CatalogoCajas.Buscar(cnn, null, idCajaValida, out _)?.Nombre ?? string.Empty;
            return true;
        }
    }

    /// <summary>
    /// The returned text is spliced straight into the SELECT of Login and LoginPorIdUsuario.
    /// </summary>
    private static string ColUsuarioOExpr(string col)
    {
        // Si la columna no existe (bases antiguas/limpias), retornamos NULL sin fallar.
        if (!ColumnaUsuariosExiste(col))
            return "CAST(NULL AS INT)";
        return $"u.[{col}]";
    }

    /// <summary>
    /// Keys are case-insensitive and entries live for the whole process, including false results.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, bool> _colUsuariosCache
        = new System.Collections.Generic.Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Se consulta una sola vez por proceso y columna.</summary>
    private static bool ColumnaUsuariosExiste(string col)
    {
        // Only the first call for a column queries the database; later calls return the stored
        // answer.
        if (_colUsuariosCache.TryGetValue(col, out var cacheada))
            return cacheada;
        bool existe;
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew("ColumnaUsuariosExiste");
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Usuarios', @c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@c", col);
            // COL_LENGTH returns NULL when either the table or the column is absent, and that maps
            // to false.
            existe = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch
        {
            // A failed check counts as a missing column, and because it is stored below, that
            // answer holds until the process restarts.
            existe = false;
        }
        _colUsuariosCache[col] = existe;
        return existe;
    }

    /// <summary>
    /// Zero and negative values are returned as null too, so an id of 0 behaves like no assignment.
    /// </summary>
    private static int? LeerIntNullable(SqlDataReader dr, string col)
    {
        var ord = dr.GetOrdinal(col);
        if (dr.IsDBNull(ord))
            return null;
        var v = Convert.ToInt32(dr.GetValue(ord));
        return v <= 0 ? null : v;
    }

    /// <summary>
    /// Access is decided in three steps. Without a UsuarioCajas table any register is allowed, and
    /// a user with no active rows there may use any register. Otherwise the register must be
    /// listed: with active rows for registers 2 and 5, asking for 3 returns false. Any exception
    /// returns true.
    /// </summary>
    private static bool UsuarioPuedeUsarCaja(int idUsuario, int idCaja)
    {
        if (idUsuario <= 0 || idCaja <= 0)
            return false;
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew("UsuarioPuedeUsarCaja");

            // Si no existe la tabla UsuarioCajas, no hay restricción.
            using (var chkT = new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.UsuarioCajas','U') IS NULL THEN 0 ELSE 1 END", cnn))
            {
                if (Convert.ToInt32(chkT.ExecuteScalar()) != 1)
                    return true;
            }

            // Si existe el usuario pero no tiene asignaciones, no se restringe (compatibilidad).
            using (var chkUser = new SqlCommand(@"
                    SELECT TOP 1 1
                    FROM UsuarioCajas
                    WHERE IdUsuario = @IdUsuario
                      AND ISNULL(Activo, 1) = 1", cnn))
            {
                chkUser.Parameters.AddWithValue("@IdUsuario", idUsuario);
                // ExecuteScalar returns null when the query yields no row.
                if (chkUser.ExecuteScalar() == null)
                    return true;
            }

            // Si tiene asignaciones, debe contener la caja.
            using (var cmd = new SqlCommand(@"
                    SELECT TOP 1 1
                    FROM UsuarioCajas
                    WHERE IdUsuario = @IdUsuario
                      AND IdCaja = @IdCaja
                      AND ISNULL(Activo, 1) = 1", cnn))
            {
                cmd.Parameters.AddWithValue("@IdUsuario", idUsuario);
                cmd.Parameters.AddWithValue("@IdCaja", idCaja);
                return cmd.ExecuteScalar() != null;
            }
        }
        catch
        {
            // En bases antiguas sin tabla, no restringir.
            return true;
        }
    }

    /// <summary>
    /// Opens its own connection for the re-hash issued from Login.
    /// </summary>
    private static void ActualizarHash(int idUsuario, byte[] hash, byte[] salt)
    {
        using var cnn = SqlConnectionFactory.OpenNew("ActualizarHash");
        ActualizarHashEn(cnn, idUsuario, hash, salt);
    }

    /// <summary>
    /// HorarioSistema.SqlAhora() is concatenated into the statement as SQL text for the timestamp.
    /// Unlike CambiarPassword, this leaves PasswordResetRequired unchanged.
    /// </summary>
    private static void ActualizarHashEn(SqlConnection cnn, int idUsuario, byte[] hash, byte[] salt)
    {
        var sql = @"
                UPDATE Usuarios
                SET PasswordHash = @hash,
                    PasswordSalt = @salt,
                    PasswordAlgo = 'PBKDF2-SHA256',
                    PasswordUpdatedAt = " + Configuracion.HorarioSistema.SqlAhora() + @",
                    Password = N''
                WHERE IdUsuario = @id";
        using var cmd = new SqlCommand(sql, cnn);
        cmd.Parameters.AddWithValue("@hash", hash);
        cmd.Parameters.AddWithValue("@salt", salt);
        cmd.Parameters.AddWithValue("@id", idUsuario);
        cmd.ExecuteNonQuery();
    }

    public bool CambiarPassword(int idUsuario, string nuevaPassword)
    {
        // A non-null result from ProblemaContrasena means the password breaks a rule, and nothing
        // is written.
        if (idUsuario <= 0 || Core.Security.ReglasUsuarios.ProblemaContrasena(nuevaPassword) != null)
            return false;

        // Activo is not checked, so inactive users can be updated too. The result is false when no
        // row has this id.
        var (hash, salt) = PasswordHasher.HashPassword(nuevaPassword);
        var sql = @"
                UPDATE Usuarios
                SET PasswordHash = @hash,
                    PasswordSalt = @salt,
                    PasswordAlgo = 'PBKDF2-SHA256',
                    PasswordUpdatedAt = " + Configuracion.HorarioSistema.SqlAhora() + @",
                    PasswordResetRequired = 0,
                    Password = N''
                WHERE IdUsuario = @id";

        using var cnn = SqlConnectionFactory.OpenNew("CambiarPassword");
        using var cmd = new SqlCommand(sql, cnn);
        cmd.Parameters.AddWithValue("@hash", hash);
        cmd.Parameters.AddWithValue("@salt", salt);
        cmd.Parameters.AddWithValue("@id", idUsuario);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Any failure, or an id of zero or below, yields an empty name rather than an exception. Names
    /// are trimmed.
    /// </summary>
    private static string ObtenerNombreTiendaSeguro(int idTienda)
    {
        if (idTienda <= 0)
            return string.Empty;

        try
        {
            using var cnn = SqlConnectionFactory.OpenNew("ObtenerNombreTiendaSeguro");
            using var cmd = new SqlCommand(
                "SELECT TOP 1 ISNULL(NULLIF(Nombre, ''), '') FROM Tiendas WHERE IdTienda = @IdTienda",
                cnn);
            cmd.Parameters.AddWithValue("@IdTienda", idTienda);
            return (cmd.ExecuteScalar()?.ToString() ?? string.Empty).Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Looks for at least one active user in a role that Roles.SqlEsAdmin counts as administrator.
    /// If there is none, it logs and runs RoleSeed.SqlAsegurarAdmin. Exceptions are logged and
    /// swallowed, so login carries on without the repair.
    /// </summary>
    private static void AsegurarExisteAdmin()
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew("AsegurarExisteAdmin");

            // Evalúa por bandera de sistema (r.Clave) cuando existe, no por texto del rol editable,
            // así un rol renombrado con clave de administrador no provoca recrear el "Admin" por defecto.
            bool tieneClave;
            // Unlike the Usuarios columns, the Clave check is not cached and runs on every call.
            using (var chkC = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Roles','Clave') IS NULL THEN 0 ELSE 1 END", cnn))
                tieneClave = Convert.ToInt32(chkC.ExecuteScalar() ?? 0) == 1;

            using (var chkAdmin = new SqlCommand(@"
SELECT TOP 1 1
FROM dbo.Usuarios u
INNER JOIN dbo.UsuariosRoles ur ON ur.IdUsuario = u.IdUsuario
INNER JOIN dbo.Roles r          ON r.IdRol      = ur.IdRol
WHERE ISNULL(u.Activo, 1) = 1 AND " + Roles.SqlEsAdmin("r", tieneClave), cnn))
            {
                if (chkAdmin.ExecuteScalar() != null) return;
            }

            AppLogger.Error("[AuthService] No existe usuario activo con rol Admin: se aplica la auto-reparación del administrador.");
            using var fix = new SqlCommand(RoleSeed.SqlAsegurarAdmin(), cnn);
            fix.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Error("[AuthService] falló la auto-reparación del administrador", ex); }
    }


    /// <summary>
    /// Runs the repair before reading roles and then loads them on a fresh connection of its own.
    /// </summary>
    private static List<string> CargarRoles(int idUsuario, bool repararAdmin = true)
    {
        // Auto-reparación ANTES de leer los roles: así la propia sesión que arranca con
        // el usuario administrador ya recibe effectivamente el rol y los privilegios.
        if (repararAdmin)
            AsegurarExisteAdmin();

        using var cnn = SqlConnectionFactory.OpenNew("CargarRoles");
        return CargarRolesEn(cnn, idUsuario);
    }

    private static List<string> CargarRolesEn(SqlConnection cnn, int idUsuario)
    {
        var roles = new List<string>();
        bool tieneClave;
        using (var chkC = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Roles','Clave') IS NULL THEN 0 ELSE 1 END", cnn))
            tieneClave = Convert.ToInt32(chkC.ExecuteScalar() ?? 0) == 1;
        // A non-blank Clave is used trimmed as stored. Otherwise the trimmed Nombre is
        // upper-cased, so Clave '' with Nombre ' cajero ' gives "CAJERO".
        var selNombre = tieneClave
            ? "ISNULL(NULLIF(LTRIM(RTRIM(r.Clave)),''), UPPER(LTRIM(RTRIM(r.Nombre))))"
            : "UPPER(LTRIM(RTRIM(r.Nombre)))";
        // The query has no ORDER BY, so the first role, which becomes Rol, follows the server's
        // row order. A role linked twice appears twice.
        using (var cmd = new SqlCommand($@"
                SELECT {selNombre}
                FROM UsuariosRoles ur
                INNER JOIN Roles r ON ur.IdRol = r.IdRol
                WHERE ur.IdUsuario = @id", cnn))
        {
            cmd.Parameters.AddWithValue("@id", idUsuario);
            using (var dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    // El nombre llega normalizado desde la consulta; se omiten los vacíos.
                    var nombreRol = dr[0]?.ToString() ?? string.Empty;
                    if (!string.IsNullOrEmpty(nombreRol)) roles.Add(nombreRol);
                }
            }
        }
        return roles;
    }
}
