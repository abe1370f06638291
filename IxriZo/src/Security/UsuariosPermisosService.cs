using System.Data;
using IxriZo.Cajas;
using IxriZo.Core.Security;
using static IxriZo.Core.Security.ReglasUsuarios;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Security;

/// <summary>
/// Acceso a los datos del CRUD de usuarios, los puestos que el usuario desempeña y sus
/// permisos (IXRIZO2-2310).
///
/// Qué se lee y para qué:
///     - <c>Usuarios</c>: el usuario, si está activo y el indicador de que debe renovar su
///       contraseña.
///     - <c>UsuariosRoles</c>: sus puestos. Un usuario puede tener varios; uno es el
///       visible.
///     - <c>RolPermisos</c>: la matriz de cada puesto.
///     - <c>Autorizaciones</c>: las excepciones por persona, sobre la matriz del puesto.
///     - <c>UsuarioCajas</c>: las cajas desde las que el usuario puede vender.
///
/// Cada lectura sondea primero el esquema de la base y solo pide las columnas que existen.
/// </summary>
public static partial class UsuariosPermisosService
{
    /// <summary>Mensaje cuando el usuario elegido ya no existe en la base.</summary>
    internal const string NoExiste =
        "El usuario ya no existe; otra terminal pudo haberlo retirado. Vuelva a abrir la lista.";

    private const string NoSeLeyeronLasCajas =
        "No fue posible leer las cajas; no se guardó nada.";

    /// <summary>
    /// Mensaje cuando el puesto que se le quiere asignar ya no existe (otra terminal lo
    /// eliminó o la base no tiene la tabla de puestos).
    /// </summary>
    internal const string PuestoNoExiste =
        "El puesto elegido ya no existe; otra terminal pudo haberlo eliminado. Seleccione otro puesto.";

    private const string SinTablaDeExcepciones =
        "Esta base todavía no tiene la tabla de excepciones por persona; no se guardó nada.";

    /// <summary>
    /// Mensaje cuando la base no admite denegar funciones a una persona: falta la columna
    /// de estado de las excepciones.
    /// </summary>
    private const string SinDenegaciones =
        "Esta base todavía no admite denegar funciones a una persona (falta la columna de estado de las excepciones); no se guardó nada.";

    private const string SinTablaDeCajas =
        "Esta base todavía no tiene la tabla de cajas por usuario; no se guardó nada.";

    private const string SinFranquiciatarios =
        "Esta base todavía no admite asignar un franquiciatario a un usuario; no se guardó nada.";

    /// <summary>
    /// Mensaje cuando la base no admite el almacenamiento cifrado de las contraseñas y el
    /// operador quiso capturar o cambiar una.
    /// </summary>
    public const string MensajeSinContrasenaCifrada =
        "La base de datos no tiene las columnas de contraseña cifrada; debe ejecutarse «Verificar/Reparar tablas» antes de capturar contraseñas.";

    /// <summary>
    /// Mensaje cuando una llave foránea no se cumple: la tienda, la caja o el vendedor
    /// ya no existe.
    /// </summary>
    public const string MensajeLlaveForanea =
        "La tienda, la caja o el vendedor elegidos ya no existen; debe elegirse otro.";

    /// <summary>
    /// Mensaje cuando un dato de «Otros datos» apunta a un registro que ya no existe.
    /// </summary>
    public const string MensajeLlaveForaneaOtrosDatos =
        "Un dato de «Otros datos» apunta a un registro que ya no existe; debe elegirse otro.";

    /// <summary>
    /// Mensaje cuando una columna del usuario que el guardado necesitaría no está en la base.
    /// </summary>
    internal static string MensajeSinColumna(string queFalta) =>
        $"Esta base todavía no tiene la columna de {queFalta} del usuario; debe ejecutarse «Verificar/Reparar tablas» antes de capturarla; no se guardó nada.";

    // El esquema reconocido de la base, sondeado en una sola consulta con la misma
    // conexión y transacción que el resto de las lecturas.
    private static Esquema Sondear(SqlConnection cnn, SqlTransaction tx)
    {
        // One SELECT with no FROM always returns exactly one row. Each CASE yields 1 or 0, and the
        // last two subqueries give column lengths in characters. nvarchar/nchar max_length is in
        // bytes, so it is halved (nvarchar(50) reports 100 and gives 50). MAX reports -1 and gives
        // 2147483647.
        const string sql = """
            SELECT CASE WHEN OBJECT_ID('dbo.Roles','U') IS NOT NULL AND OBJECT_ID('dbo.UsuariosRoles','U') IS NOT NULL THEN 1 ELSE 0 END,
                   CASE WHEN COL_LENGTH('dbo.Roles','Clave') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN OBJECT_ID('dbo.RolPermisos','U') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN OBJECT_ID('dbo.Autorizaciones','U') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN COL_LENGTH('dbo.Autorizaciones','Activo') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN OBJECT_ID('dbo.UsuarioCajas','U') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN COL_LENGTH('dbo.UsuarioCajas','Activo') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN COL_LENGTH('dbo.UsuarioCajas','FechaAsignacion') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN COL_LENGTH('dbo.Usuarios','Nombre') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN COL_LENGTH('dbo.Usuarios','Activo') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN COL_LENGTH('dbo.Usuarios','PasswordResetRequired') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN COL_LENGTH('dbo.Usuarios','EsMesero') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN COL_LENGTH('dbo.Usuarios','IdTienda') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN COL_LENGTH('dbo.Usuarios','IdFranquiciatario') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN COL_LENGTH('dbo.Tiendas','IdTienda') IS NOT NULL AND COL_LENGTH('dbo.Tiendas','Nombre') IS NOT NULL THEN 1 ELSE 0 END,
                   CASE WHEN COL_LENGTH('dbo.Usuarios','IdCaja') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN COL_LENGTH('dbo.Usuarios','IdVendedor') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN COL_LENGTH('dbo.Usuarios','EsRepartidor') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN COL_LENGTH('dbo.Usuarios','Password') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN COL_LENGTH('dbo.Usuarios','PasswordHash') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN COL_LENGTH('dbo.Usuarios','PasswordSalt') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN COL_LENGTH('dbo.Usuarios','PasswordAlgo') IS NULL THEN 0 ELSE 1 END,
                   CASE WHEN COL_LENGTH('dbo.Usuarios','PasswordUpdatedAt') IS NULL THEN 0 ELSE 1 END,
                   (SELECT CASE WHEN c.max_length = -1 THEN 2147483647 WHEN t.name IN (N'nvarchar', N'nchar') THEN c.max_length / 2 ELSE c.max_length END
                    FROM sys.columns c JOIN sys.types t ON t.user_type_id = c.user_type_id
                    WHERE c.object_id = OBJECT_ID(N'dbo.Usuarios') AND c.name = N'Usuario'),
                   (SELECT CASE WHEN c.max_length = -1 THEN 2147483647 WHEN t.name IN (N'nvarchar', N'nchar') THEN c.max_length / 2 ELSE c.max_length END
                    FROM sys.columns c JOIN sys.types t ON t.user_type_id = c.user_type_id
                    WHERE c.object_id = OBJECT_ID(N'dbo.Usuarios') AND c.name = N'Nombre');
            """;
        using (var cmd = new SqlCommand(sql, cnn, tx))
        using (var dr = cmd.ExecuteReader())
        {
            // Every probe flag is the integer 1 or 0. Anything other than 1 counts as absent.
            bool B(int i) => dr.GetInt32(i) == 1;
            // A missing Usuario or Nombre column makes its subquery return NULL. That becomes
            // int.MaxValue, so no length limit is applied.
            int L(int i) => dr.IsDBNull(i) ? int.MaxValue : dr.GetInt32(i);
            // The result is not checked because the query without FROM always produces one row.
            dr.Read();
            // The arguments are positional. Their order must match the SELECT column order
            // exactly, or flags land in the wrong Esquema members with no error.
            return new Esquema(
                B(0), B(1), B(2), B(3), B(4), B(5), B(6), B(7),
                B(8), B(9), B(10), B(11), B(12), B(13), B(14), B(15), B(16),
                B(17), B(18), B(19), B(20), B(21), B(22),
                L(23), L(24));
        }
    }

    // El nombre de la tienda, solo si la base tiene la columna del usuario y la tabla de tiendas.
    private static string SqlTienda(Esquema e) => e.UsuariosIdTienda && e.Tiendas
        ? "LTRIM(RTRIM(ISNULL(t.Nombre, N'')))"
        : "CAST(N'' AS NVARCHAR(400))";

    /// <summary>
    /// Emitted only together with the t.Nombre expression from SqlTienda. Both test the same
    /// condition, so the alias t is never referenced without its join.
    /// </summary>
    private static string SqlJoinTienda(Esquema e) => e.UsuariosIdTienda && e.Tiendas
        ? "LEFT JOIN dbo.Tiendas t ON t.IdTienda = u.IdTienda"
        : string.Empty;

    /// <summary>
    /// Los usuarios que responden al filtro, ordenados por nombre, cada uno con su puesto
    /// visible.
    /// </summary>
    public static IReadOnlyList<UsuarioResumen> Listar(FiltroEstado filtro)
    {
        // The connection lives only for this call. Passing a null transaction makes the reads run
        // without locks.
        using (var cnn = SqlConnectionFactory.OpenNew())
            return Listar(cnn, null, filtro);
    }

    /// <summary>
    /// Also called with the save's connection and transaction, so the list can be read inside that
    /// transaction.
    /// </summary>
    internal static IReadOnlyList<UsuarioResumen> Listar(SqlConnection cnn, SqlTransaction tx, FiltroEstado filtro)
    {
        var e = Sondear(cnn, tx);

        // Without an Activo column every user counts as active. So Inactivos must return nothing
        // (1 = 0), while Activos and the default need no filter.
        string filtroWhere = (filtro) switch
        {
            FiltroEstado.Activos => e.UsuariosActivo ? "WHERE ISNULL(u.Activo, 1) = 1" : string.Empty,
            FiltroEstado.Inactivos => e.UsuariosActivo ? "WHERE ISNULL(u.Activo, 1) = 0" : "WHERE 1 = 0",
            _ => string.Empty,
        };

        // Without a Nombre column the login name stands in as the display name. Sorting then uses
        // Usuario alone.
        string exprNombre = e.UsuariosNombre ? "ISNULL(u.Nombre, N'')" : "u.Usuario";
        string ordenar = e.UsuariosNombre ? exprNombre + ", u.Usuario" : "u.Usuario";

        // Rows are buffered first because the reader must be closed before the roles query can run
        // on the same connection.
        var filas = new List<(int IdUsuario, string Usuario, string Nombre, bool Activo, string Tienda)>();
        string loadSql = $"""
            SELECT u.IdUsuario, u.Usuario, {exprNombre} AS Nombre,
                   {(e.UsuariosActivo ? "CAST(ISNULL(u.Activo, 1) AS BIT)" : "CAST(1 AS BIT)")} AS Activo,
                   {SqlTienda(e)} AS Tienda
            FROM dbo.Usuarios u
            {SqlJoinTienda(e)}
            {filtroWhere}
            ORDER BY {ordenar};
            """;
        using (var cmd = new SqlCommand(loadSql, cnn, tx))
        using (var dr = cmd.ExecuteReader())
            while (dr.Read())
                filas.Add((dr.GetInt32(0), dr.GetString(1), dr.GetString(2), dr.GetBoolean(3), dr.GetString(4)));

        // Los puestos de todos los usuarios se leen en una sola consulta, no una por fila.
        var puestos = new Dictionary<int, List<AsignacionRolPersona.RolAsignado>>();
        // Skipped when the filter left no users, to avoid reading every role assignment for
        // nothing.
        if (e.Puestos && filas.Count > 0)
        {
            // Reads the assignments of all users, not only the filtered ones. Entries for users
            // outside the list are simply never looked up.
            string sqlPuestos = $"""
                SELECT ur.IdUsuario, r.IdRol, r.Nombre, {(e.RolesClave ? "r.Clave" : "CAST(NULL AS NVARCHAR(100))")} AS Clave
                FROM dbo.UsuariosRoles ur
                INNER JOIN dbo.Roles r ON r.IdRol = ur.IdRol;
                """;
            using (var cmd = new SqlCommand(sqlPuestos, cnn, tx))
            using (var dr = cmd.ExecuteReader())
                while (dr.Read())
                {
                    int idU = dr.GetInt32(0);
                    if (!puestos.TryGetValue(idU, out var lista))
                        puestos[idU] = lista = new List<AsignacionRolPersona.RolAsignado>();
                    lista.Add(new AsignacionRolPersona.RolAsignado(dr.GetInt32(1), dr.GetString(2), dr.IsDBNull(3) ? null : dr.GetString(3)));
                }
        }

        return filas.Select(f =>
        {
            // A user with no roles, or one for which RolVisible returns null, shows an empty role
            // rather than null.
            string rolVisible = puestos.TryGetValue(f.IdUsuario, out var lista)
                ? AsignacionRolPersona.RolVisible(lista)?.Nombre ?? string.Empty
                : string.Empty;
            return new UsuarioResumen(f.IdUsuario, f.Usuario, f.Nombre, rolVisible, f.Tienda, f.Activo);
        }).ToList();
    }

    /// <summary>
    /// Lee la ficha completa de un usuario. Todas las lecturas usan la misma conexión
    /// (y, si aplica, la transacción).
    /// </summary>
    public static FichaUsuario Leer(int idUsuario, int? puestoPreferido = null)
    {
        // Public entry point. It never locks, because there is no transaction to hold the locks.
        using (var cnn = SqlConnectionFactory.OpenNew())
            return Leer(cnn, null, idUsuario, bloquear: false, puestoPreferido);
    }

    /// <summary>
    /// Sobrecarga interna: dentro de la transacción del guardado puede bloquear al usuario,
    /// sus puestos, excepciones y cajas mientras se leen, para que otra terminal no los
    /// cambie a mitad del guardado.
    /// </summary>
    internal static FichaUsuario Leer(SqlConnection cnn, SqlTransaction? tx, int idUsuario, bool bloquear, int? puestoPreferido = null)
    {
        var e = Sondear(cnn, tx);
        // The stored EsMesero flag is trusted only if the column exists and the waiter model
        // reports itself available. Otherwise the flag is derived from the roles further down.
        bool admiteMesero = e.UsuariosEsMesero && IxriZo.Restaurante.MeserosService.ModeloUsuariosDisponible(cnn, tx);

        // HOLDLOCK detiene a un escritor de otra terminal hasta el final de la transacción;
        // solo se pide cuando se indica bloquear.
        string locks = bloquear ? " WITH (UPDLOCK, HOLDLOCK)" : string.Empty;

        // The column order of this SELECT is read by index below (0 to 11). Adding or moving a
        // column means updating every Get call.
        string sqlUsuario = $"""
            SELECT u.Usuario,
                   {(e.UsuariosNombre ? "ISNULL(u.Nombre, N'')" : "u.Usuario")},
                   {(e.UsuariosActivo ? "CAST(ISNULL(u.Activo, 1) AS BIT)" : "CAST(1 AS BIT)")},
                   {(e.UsuariosReset ? "CAST(ISNULL(u.PasswordResetRequired, 0) AS BIT)" : "CAST(0 AS BIT)")},
                   {SqlTienda(e)},
                   {(e.UsuariosIdFranquiciatario ? "u.IdFranquiciatario" : "CAST(NULL AS INT)")},
                   {(admiteMesero ? "CAST(ISNULL(u.EsMesero, 0) AS BIT)" : "CAST(0 AS BIT)")},
                   {(e.UsuariosIdTienda ? "u.IdTienda" : "CAST(NULL AS INT)")},
                   {(e.UsuariosIdCaja ? "u.IdCaja" : "CAST(NULL AS INT)")},
                   {(e.UsuariosIdVendedor ? "u.IdVendedor" : "CAST(NULL AS INT)")},
                   {(e.UsuariosEsRepartidor ? "CAST(ISNULL(u.EsRepartidor, 0) AS BIT)" : "CAST(0 AS BIT)")},
                   {(e.UsuariosFechaPassword ? "u.PasswordUpdatedAt" : "CAST(NULL AS DATETIME)")}
            FROM dbo.Usuarios u{locks}
            {SqlJoinTienda(e)}
            WHERE u.IdUsuario = @id;
            """;

        string usuario, nombre, tienda;
        bool activo, mustChange, esMesero, esRepartidor;
        int? idTienda, idFranquiciatario, idCaja, idVendedor;
        DateTime? fechaPassword;
        using (var cmd = new SqlCommand(sqlUsuario, cnn, tx))
        {
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = idUsuario;
            using var dr = cmd.ExecuteReader();
            // The user may have been removed from another terminal between listing and opening.
            // The operator gets the NoExiste message.
            if (!dr.Read())
                throw new InvalidOperationException(NoExiste);
            usuario = dr.GetString(0);
            nombre = dr.GetString(1);
            activo = dr.GetBoolean(2);
            mustChange = dr.GetBoolean(3);
            tienda = dr.GetString(4);
            idFranquiciatario = dr.IsDBNull(5) ? (int?)null : dr.GetInt32(5);
            esMesero = dr.GetBoolean(6);
            idTienda = dr.IsDBNull(7) ? (int?)null : dr.GetInt32(7);
            idCaja = dr.IsDBNull(8) ? (int?)null : dr.GetInt32(8);
            idVendedor = dr.IsDBNull(9) ? (int?)null : dr.GetInt32(9);
            esRepartidor = dr.GetBoolean(10);
            fechaPassword = dr.IsDBNull(11) ? (DateTime?)null : dr.GetDateTime(11);
        }

        // Los puestos, en orden estable (Nombre, Id) para que el puesto visible y la
        // presentación de la lista nunca dependan del orden interno de la consulta.
        var puestos = new List<AsignacionRolPersona.RolAsignado>();
        bool tieneAdministrador = false;
        if (e.Puestos)
        {
            // The lock hint goes on UsuariosRoles only, so the user's assignment rows are held
            // while the Roles catalog stays unlocked.
            string sqlPuestos = $"""
                SELECT r.IdRol, r.Nombre, {(e.RolesClave ? "r.Clave" : "CAST(NULL AS NVARCHAR(100))")} AS Clave,
                       CASE WHEN {Roles.SqlEsAdmin("r", e.RolesClave)} THEN 1 ELSE 0 END AS EsAdmin
                FROM dbo.UsuariosRoles ur{locks}
                INNER JOIN dbo.Roles r ON r.IdRol = ur.IdRol
                WHERE ur.IdUsuario = @id
                ORDER BY r.Nombre, r.IdRol;
                """;
            using var cmd = new SqlCommand(sqlPuestos, cnn, tx);
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = idUsuario;
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                puestos.Add(new AsignacionRolPersona.RolAsignado(dr.GetInt32(0), dr.GetString(1), dr.IsDBNull(2) ? null : dr.GetString(2)));
                // One administrator role is enough to mark the whole record as administrator.
                if (dr.GetInt32(3) == 1)
                    tieneAdministrador = true;
            }
        }

        // Las excepciones por persona: un solo permiso se agrega por el AND de sus filas,
        // porque un estado negativo gana siempre (IXRIZO2-2310).
        var excepciones = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (e.Autorizaciones)
        {
            // Permiso is grouped case-insensitively. MIN over Activo acts as an AND: if any row is
            // 0, the result is 0. Without an Activo column every exception is a grant (1).
            string sqlAut = $"""
                SELECT UPPER(Permiso), MIN(CAST({(e.AutorizacionesActivo ? "ISNULL(Activo, 1)" : "1")} AS INT))
                FROM dbo.Autorizaciones{locks}
                WHERE IdUsuario = @id
                GROUP BY UPPER(Permiso);
                """;
            using var cmd = new SqlCommand(sqlAut, cnn, tx);
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = idUsuario;
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                if (!dr.IsDBNull(0))
                {
                    // GetInt32 matches the CAST to INT in the query. A bit result would need
                    // GetBoolean.
                    string p = dr.GetString(0).Trim();
                    bool permitido = dr.GetInt32(1) == 1;
                    // Dos claves que difieren solo en espacios pueden coincidir tras recortarlas:
                    // se combinan con el mismo AND, así gana siempre el negativo.
                    excepciones[p] = excepciones.TryGetValue(p, out var prev) ? prev && permitido : permitido;
                }
        }

        var asignadas = new HashSet<int>();
        if (e.UsuarioCajas)
        {
            // Without an Activo column every row in UsuarioCajas counts as an assigned register.
            // With it, NULL is treated as active.
            string sqlCajas = $"""
                SELECT IdCaja
                FROM dbo.UsuarioCajas{locks}
                WHERE IdUsuario = @id{(e.UsuarioCajasActivo ? " AND ISNULL(Activo, 1) = 1" : string.Empty)};
                """;
            using var cmd = new SqlCommand(sqlCajas, cnn, tx);
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = idUsuario;
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                asignadas.Add(dr.GetInt32(0));
        }

        // Los permisos de los puestos: la unión de la matriz de sus roles.
        var delRol = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Skipped when the user has no roles. Otherwise the IN list would be empty, which is
        // invalid SQL.
        if (e.RolPermisos && puestos.Count > 0)
        {
            // One numbered parameter per role (@r0, @r1, …). No role ID is placed in the SQL text.
            // With three roles the clause is IN (@r0, @r1, @r2).
            using var cmd = new SqlCommand { Connection = cnn, Transaction = tx };
            var marcas = new List<string>(puestos.Count);
            for (int i = 0; i < puestos.Count; i++)
            {
                marcas.Add("@r" + i);
                cmd.Parameters.Add("@r" + i, SqlDbType.Int).Value = puestos[i].IdRol;
            }
            cmd.CommandText = "SELECT DISTINCT Permiso FROM dbo.RolPermisos WHERE IdRol IN (" + string.Join(", ", marcas) + ");";
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                if (!dr.IsDBNull(0))
                    delRol.Add(dr.GetString(0).Trim());
        }

        // Todo el catálogo de cajas, marcadas las que el usuario tiene asignadas. Si el
        // catálogo no se pudo leer, no se sigue.
        var catalogo = CatalogoCajas.Listar(cnn, tx, true, out bool fallaLectura);
        if (fallaLectura)
            throw new InvalidOperationException(NoSeLeyeronLasCajas);
        // c.ToString() supplies the register's display text. The assigned flag comes from the
        // active rows read above.
        var cajas = catalogo.Select(c => new CajaUsuario(c.IdCaja, c.ToString(), asignadas.Contains(c.IdCaja))).ToList();

        // El puesto preferido si el usuario lo tiene; si no, el visible.
        int pref = puestoPreferido ?? 0;
        // A preferred role the user does not hold is silently ignored and falls back to the
        // visible role. With no roles, asignado may be null.
        var asignado = puestoPreferido.HasValue && puestos.FirstOrDefault(r => r.IdRol == pref) is { } elegido
            ? elegido
            : AsignacionRolPersona.RolVisible(puestos);

        // Con la columna `EsMesero` disponible manda la casilla guardada; en una base sin
        // ella, se deduce de tener un puesto de mesero.
        bool esMeseroCapturado = admiteMesero
            ? esMesero
            : TienePuestoMesero(puestos);

        var datos = new DatosUsuario(usuario, nombre, activo, idTienda, idCaja, idVendedor, esRepartidor);
        var foto = new DatosFoto(usuario, nombre, activo, idTienda, idCaja, idVendedor, esRepartidor, fechaPassword);
        // Copies of the role, exception and register sets. This keeps the snapshot of the current
        // state separate from the collections the form will edit, so the save can compare against
        // what was read.
        var vigente = new FotoUsuario(
            new HashSet<int>(puestos.Select(r => r.IdRol)),
            new Dictionary<string, bool>(excepciones, StringComparer.OrdinalIgnoreCase),
            new HashSet<int>(asignadas),
            idFranquiciatario,
            esMeseroCapturado,
            foto);
        // Argument order must match the FichaUsuario constructor. Several neighbouring parameters
        // share a type, so a swap would still compile.
        return new FichaUsuario(
            idUsuario,
            usuario,
            nombre,
            activo,
            mustChange,
            tienda,
            tieneAdministrador,
            puestos,
            asignado,
            AsignacionRolPersona.OtrosRoles(puestos, asignado?.IdRol),
            esMeseroCapturado,
            delRol,
            excepciones,
            cajas,
            idFranquiciatario,
            vigente,
            ArmarDatosFicha(e, datos, foto));
    }

    // Los datos que el guardado edita, con los largos de columna de la base y las
    // capacidades del esquema sondeado.
    private static DatosFicha ArmarDatosFicha(Esquema e, DatosUsuario datos, DatosFoto foto) =>
        new(datos, foto, e.LargoUsuario, e.LargoNombre, e.UsuariosIdCaja, e.UsuariosIdVendedor, e.UsuariosEsRepartidor, e.AdmiteContrasenaCifrada);
}
