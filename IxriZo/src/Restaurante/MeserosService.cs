using System.Data;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante;

/// <summary>
/// Meseros del restaurante.
///
/// Modelo V246 — un mesero y un usuario son la MISMA persona:
///   • <c>Usuarios</c> guarda la credencial (login, PIN del restaurante)
///   • <c>Meseros</c> guarda lo de la operación
///
/// Eran dos libros con un mesero dado de alta en ambos; ahora hay uno solo.
/// </summary>
public static class MeserosService
{
    // ------- Modelo V246 con el que se leen las meseras --------------------------------------
    // En una tienda que todavía no aplicó la migración no existe `dbo.Usuarios.EsMesero`; la
    // consulta se arma sin mencionarlo y se clasifica por el modelo viejo.

    private static readonly object _cacheLock = new();
    /// <summary>
    /// DateTime.MinValue makes the first sync call run immediately; InvalidarCaches resets the
    /// value to this so the next call syncs again.
    /// </summary>
    private static DateTime _sincronizadoEn = DateTime.MinValue;

    // Resolver el mesero de un usuario consulta la base; el guardián y el login lo preguntan cada
    // pocos segundos mientras el mesero trabaja. La asociación sólo cambia cuando alguien edita la
    // ficha, así que se recuerda un minuto y se invalida al guardar.
    // Se cachea también el «no es mesero»: sin memoria negativa se volvería a preguntar en cada
    // operación de caja.
    private sealed record MeseroResuelto(bool EsMesero, int? IdMesero, DateTime Hasta);
    /// <summary>
    /// Keyed by IdUsuario, with one entry per user that has been resolved. Entries expire on their
    /// own after 60 seconds and are all dropped by InvalidarCaches.
    /// </summary>
    private static readonly Dictionary<int, MeseroResuelto> _meseroPorUsuario = new();

    private static SqlConnection Abrir()
    {
        var cnn = new SqlConnection(Sincronizacion.ConexionRouter.CadenaActiva());
        cnn.Open();
        return cnn;
    }

    /// <summary>Olvida el estado de los meseros en memoria.</summary>
    public static void InvalidarCaches()
    {
        // Everything is cleared under one lock so a reader never sees a fresh login list together
        // with a stale user-to-waiter map.
        lock (_cacheLock)
        {
            _meseroPorUsuario.Clear();
            // Clearing the list alone is enough; ListarParaLogin checks for null before it looks
            // at the expiry time.
            _loginCache = null;
            _sincronizadoEn = DateTime.MinValue;
        }
    }

    // V246 se marca verdad una vez true en toda la vida del proceso: una base no pierde sus columnas.
    private static bool? _modeloV246;
    private static DateTime _modeloV246Hasta;

    internal static bool ModeloUsuariosDisponible(SqlConnection cnn, SqlTransaction? tx = null)
    {
        lock (_cacheLock)
        {
            // A true answer is kept for the life of the process. A false answer expires after five
            // minutes, so a migration applied while the application is running is picked up
            // without a restart.
            if (_modeloV246 == true) return true;
            if (_modeloV246 == false && DateTime.UtcNow < _modeloV246Hasta) return false;
        }

        // All three columns must exist together. A database with only some of them is treated as
        // the old model, because the queries that follow use all three.
        using var cmd = new SqlCommand(
            @"SELECT CASE WHEN COL_LENGTH('dbo.Usuarios','EsMesero') IS NOT NULL
                          AND COL_LENGTH('dbo.Usuarios','PinRestaurante') IS NOT NULL
                          AND COL_LENGTH('dbo.Meseros','IdUsuario') IS NOT NULL THEN 1 ELSE 0 END", cnn, tx);
        // The query is run outside the lock, so two threads may both query on a cache miss. Both
        // write the same answer, so the last write wins harmlessly.
        var ok = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        lock (_cacheLock)
        {
            _modeloV246 = ok;
            _modeloV246Hasta = DateTime.UtcNow.AddMinutes(5);
        }
        return ok;
    }

    /// <summary>
    /// Bajo cada usuario marcado «es mesero» existe su mesero, y cada uno apunta a su usuario.
    /// Se hace a lo más cada cinco minutos (salvo que se fuerce) y nunca lanza: un fallo sólo
    /// queda en la bitácora.
    /// </summary>
    public static void SincronizarDesdeUsuarios(bool forzar = false)
    {
        lock (_cacheLock)
        {
            // The timestamp is taken inside the lock before the work starts. Concurrent callers
            // within the five-minute window return at once instead of all running the batch, and a
            // failed run still waits out the window unless the call forces it.
            if (!forzar && DateTime.UtcNow - _sincronizadoEn < TimeSpan.FromMinutes(5)) return;
            _sincronizadoEn = DateTime.UtcNow;
        }
        try
        {
            // Una base que siempre es local de la tienda no se sincroniza aquí. Ver SiempreLocalTienda.
            if (Sincronizacion.SiempreLocalTienda.EstaBaseLoEs()) return;
            using var cnn = Abrir();
            if (!MeserosService.ModeloUsuariosDisponible(cnn)) return;

            // Both statements run as one batch and are idempotent. Step 1 inserts only users with
            // no Meseros row yet, and step 2 overwrites name and Activo from Usuarios, so running
            // it every few minutes converges instead of piling up rows. A user who stops being a
            // waiter, or is deactivated, keeps the row with Activo = 0, because step 2 computes
            // the flag rather than deleting.
            using var cmd = new SqlCommand(
                @"
-- 1) Crear Mesero para cada Usuario-mesero sin vínculo.
--    Sin `Codigo`: lo llena su DEFAULT ('' = sin PIN). Nombrarlo con NULL explícito violaba el
--    NOT NULL de la columna, y esta consulta corre SOLA —cada cinco minutos por sesión y al
--    entrar— dentro de un catch que solo deja línea en la bitácora: el usuario marcado como
--    mesero simplemente no aparecía nunca en la lista, sin un solo error en pantalla.
INSERT INTO dbo.Meseros (Nombre, Apellidos, Activo, IdUsuario)
SELECT u.Nombre, '', 1, u.IdUsuario
FROM   dbo.Usuarios u
WHERE  ISNULL(u.EsMesero,0) = 1 AND ISNULL(u.Activo,1) = 1
  AND  NOT EXISTS (SELECT 1 FROM dbo.Meseros m WHERE m.IdUsuario = u.IdUsuario);

-- 2) Sincronizar nombre y estado de los ya vinculados (mesero activo sólo si el usuario lo es y sigue siéndolo)
UPDATE m
SET    m.Nombre = u.Nombre,
       m.Activo = CASE WHEN ISNULL(u.EsMesero,0) = 1 AND ISNULL(u.Activo,1) = 1 THEN 1 ELSE 0 END
FROM   dbo.Meseros m
INNER JOIN dbo.Usuarios u ON u.IdUsuario = m.IdUsuario;", cnn);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Error("MeserosService.SincronizarDesdeUsuarios", ex); }
    }

    /// <summary>Meseros para el selector de la mesa (login + nombre, con su estado de PIN).</summary>
    public static List<MeseroSeleccion> ListarParaSeleccion()
    {
        // The throttled sync runs first so a user just marked as waiter can show up in this list.
        SincronizarDesdeUsuarios();

        var lista = new List<MeseroSeleccion>();
        using var cnn = Abrir();
        bool modelo = MeserosService.ModeloUsuariosDisponible(cnn);
        // El kiosko es un mesero virtual (EsKiosko, V556): no es un dependiente y no debe salir
        // en el selector de «¿quién te atiende?» —meterlo hacía que un cajero eligiera al fantasma—.
        bool kioskoOculto = ColumnaKioskoDisponible(cnn, null);
        // Plataformas también es virtual: la bandeja de caja la atribuye a una sola persona.
        bool plataformasOculto = ColumnaPlataformasDisponible(cnn, null);
        // ¿Hay algún mesero activo vinculado a su usuario? Sin ninguno se lee el catálogo viejo
        // de `Meseros`.
        bool soportaTodas = false;
        // This probe decides between models. With the V246 columns present but no active waiter
        // linked to a user, the list still comes from the old Meseros catalog, so a freshly
        // migrated store does not show an empty selector.
        if (modelo)
        {
            using var cmdT = new SqlCommand(
                @"
SELECT CASE WHEN EXISTS (
    SELECT 1 FROM dbo.Meseros m
    INNER JOIN dbo.Usuarios u ON u.IdUsuario = m.IdUsuario
    WHERE ISNULL(u.EsMesero,0)=1 AND ISNULL(u.Activo,1)=1 AND ISNULL(m.Activo,1)=1" + SinMeserosVirtuales(kioskoOculto, plataformasOculto) + @"
) THEN 1 ELSE 0 END", cnn);
            soportaTodas = Convert.ToInt32(cmdT.ExecuteScalar() ?? 0) == 1;
        }
        // Store filtering, the any-store flag and the admin flag are only computed on the user
        // model. On the old catalog they come out as null or 0.
        bool meserosUsuario = modelo && soportaTodas;
        // La tienda se lee del usuario sólo si la columna existe.
        bool filtradoPorTienda = meserosUsuario && ColExiste(cnn, "Usuarios", "IdTienda");
        bool casillaEnLibro = filtradoPorTienda && MeserosService.ColumnaTodasTiendasDisponible(cnn, null);
        string esAdmin = meserosUsuario ? ColumnaEsAdministrador(cnn) : "0";

        using var cmd = new SqlCommand(SqlListaSeleccion(meserosUsuario, kioskoOculto, plataformasOculto, filtradoPorTienda, esAdmin, casillaEnLibro), cnn);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // BaseConTienda carries the same value on every item. That is how SeleccionDeLaTienda
            // later knows whether filtering applies at all.
            lista.Add(new MeseroSeleccion(
                Convert.ToInt32(r["IdMesero"]),
                r["NombreCompleto"]?.ToString() ?? "",
                Convert.ToInt32(r["TienePin"]) == 1,
                r["IdTienda"] == DBNull.Value ? null : Convert.ToInt32(r["IdTienda"]),
                Convert.ToInt32(r["EsAdmin"]) == 1,
                filtradoPorTienda,
                Convert.ToInt32(r["EnTodas"]) == 1));
        }
        return lista;
    }

    /// <summary>
    /// Llegó la migración que trae la casilla «Disponible en cualquier tienda». Está aparte de
    /// V246 a propósito: una base con V246 no necesariamente tiene ya esta columna.
    /// </summary>
    internal static bool ColumnaTodasTiendasDisponible(SqlConnection cnn, SqlTransaction? tx)
    {
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.Usuarios', @c) IS NULL THEN 0 ELSE 1 END", cnn, tx);
        // The column name is passed as a parameter to COL_LENGTH, not spliced into the SQL.
        cmd.Parameters.AddWithValue("@c", "MeseroTodasTiendas");
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    public static bool ColumnaTodasTiendasDisponible()
    {
        try
        {
            using var cnn = Abrir();
            // The any-store column only counts when the V246 model is also present, because both
            // are read through the Usuarios join.
            return ModeloUsuariosDisponible(cnn) && ColumnaTodasTiendasDisponible(cnn, null);
        }
        catch (Exception ex) { AppLogger.Debug("[MeserosService] ¿casilla de cualquier tienda?: " + ex.Message); return false; }
    }

    /// <summary>La caja pregunta por los meseros de SU tienda.</summary>
    public static List<MeseroSeleccion> SeleccionDeLaTienda(IEnumerable<MeseroSeleccion> meseros, int idTienda)
    {
        // A null input is treated as an empty list. Filtering is switched on only if at least one
        // item came from a database with store columns; an empty list disables it.
        var lista = new List<MeseroSeleccion>(meseros ?? Array.Empty<MeseroSeleccion>());
        bool soportaTodas = lista.Exists(m => m.BaseConTienda);
        return MeserosPorTienda.Filtrar(lista, m => m.IdTienda, m => m.EsAdministrador, m => m.EnTodas, idTienda, soportaTodas);
    }

    public static string AvisoDeLaSeleccion(IEnumerable<MeseroSeleccion> meseros, int idTienda, string nombreTienda)
    {
        var lista = new List<MeseroSeleccion>(meseros ?? Array.Empty<MeseroSeleccion>());
        bool soportaTodas = lista.Exists(m => m.BaseConTienda);
        // Without store support no notice is shown, so the screen looks as it did before stores
        // existed.
        if (!soportaTodas) return string.Empty;
        var c = MeserosPorTienda.Contar(lista, m => m.IdTienda, m => m.EsAdministrador, m => m.EnTodas, idTienda, soportaTodas);
        return MeserosPorTienda.AvisoLista(nombreTienda, c.Visibles, c.SinTienda, c.DeOtrasTiendas);
    }

    internal static string SqlListaSeleccion(bool meserosUsuario, bool hayColumnaKiosko,
        bool hayColumnaPlataformas = false, bool hayTiendaUsuario = false, string condicionAdmin = "0", bool hayTodas = false)
    {
        string exclusion = SinMeserosVirtuales(hayColumnaKiosko, hayColumnaPlataformas);

        // La tienda se lee del USUARIO, que es donde vive en V246. En el modelo viejo no se lee
        // tienda alguna.
        string exprTienda = (meserosUsuario && hayTiendaUsuario) ? "u.IdTienda" : "CAST(NULL AS INT)";
        // A blank admin expression falls back to the literal 0, so the generated SELECT always has
        // a valid EsAdmin column.
        string exprAdmin = meserosUsuario && !string.IsNullOrWhiteSpace(condicionAdmin) ? condicionAdmin : "0";
        string exprTodas = meserosUsuario && hayTodas ? "CAST(ISNULL(u.MeseroTodasTiendas,0) AS INT)" : "0";

        // The old query reads the PIN from Meseros.Codigo and returns fixed values for store,
        // admin and any-store, so both queries give the reader the same columns.
        if (!meserosUsuario)
        {
            // Las altas viejas guardan PIN en `Meseros.Codigo`; en V246 vive en el usuario.
            // Los meseros virtuales (kiosko, plataformas) tampoco salen aquí.
            return @"SELECT m.IdMesero, RTRIM(m.Nombre + ' ' + ISNULL(m.Apellidos,'')) AS NombreCompleto,
                           CASE WHEN NULLIF(LTRIM(RTRIM(ISNULL(m.Codigo,''))),'') IS NULL THEN 0 ELSE 1 END AS TienePin,
                           CAST(NULL AS INT) AS IdTienda,
                           0 AS EsAdmin,
                           0 AS EnTodas
                    FROM   dbo.Meseros m
                    WHERE  ISNULL(m.Activo,1)=1" + exclusion + @"
                    ORDER  BY m.Nombre";
        }

        // An INNER JOIN is used here, so waiter rows with no user never appear on the user model.
        return $@"SELECT m.IdMesero, u.Nombre AS NombreCompleto,
                           CASE WHEN NULLIF(LTRIM(RTRIM(ISNULL(u.PinRestaurante,''))),'') IS NULL THEN 0 ELSE 1 END AS TienePin,
                           {exprTienda} AS IdTienda,
                           {exprAdmin} AS EsAdmin,
                           {exprTodas} AS EnTodas
                    FROM   dbo.Meseros m
                    INNER JOIN dbo.Usuarios u ON u.IdUsuario = m.IdUsuario
                    WHERE  ISNULL(u.EsMesero,0)=1 AND ISNULL(u.Activo,1)=1 AND ISNULL(m.Activo,1)=1{exclusion}
                    ORDER  BY u.Nombre";
    }

    /// <summary>
    /// Expresión SQL: ¿el usuario <c>u</c> tiene un rol de administrador? El administrador no se
    /// esconde en ninguna tienda. Sin las tablas de roles se responde 0.
    /// </summary>
    private static string ColumnaEsAdministrador(SqlConnection cnn)
    {
        // Without both role tables the expression is the literal 0, so every user is treated as
        // non-admin rather than the query failing.
        if (!ColExiste(cnn, "UsuariosRoles", "IdUsuario")
         || !ColExiste(cnn, "Roles", "IdRol")) return "0";

        // The returned text refers to alias u, so it can only be used inside queries that alias
        // Usuarios as u.
        return "CASE WHEN EXISTS (SELECT 1 FROM dbo.UsuariosRoles ur INNER JOIN dbo.Roles r ON r.IdRol = ur.IdRol\r\n" +
               "                                      WHERE ur.IdUsuario = u.IdUsuario\r\n" +
               "                                        AND " + IxriZo.Security.Roles.SqlEsAdmin("r", ColExiste(cnn, "Roles", "Clave")) + ")\r\n" +
               "                         THEN 1 ELSE 0 END";
    }

    /// <summary>El usuario de un mesero — es la cuenta con la que se identifica en la caja y en el POS.</summary>
    public static int? ObtenerIdUsuario(int idMesero)
    {
        using var cnn = Abrir();
        // On the old model there is no IdUsuario column to read, so the answer is null.
        if (!ModeloUsuariosDisponible(cnn)) return null;
        using var cmd = new SqlCommand("SELECT IdUsuario FROM dbo.Meseros WHERE IdMesero = @id", cnn);
        cmd.Parameters.AddWithValue("@id", idMesero);
        var res = cmd.ExecuteScalar();
        // null covers both a missing waiter and a waiter row that has no user linked.
        return (res == null || res == DBNull.Value) ? null : Convert.ToInt32(res);
    }

    /// <summary>
    /// Existe la columna que marca al mesero KIOSKO (V556). Una vez vista se recuerda; sin ella
    /// el kiosko sigue al modo antiguo, por NOMBRE.
    /// </summary>
    private static bool ColumnaKioskoDisponible(SqlConnection cnn, SqlTransaction? tx)
    {
        // Once the column has been seen it is remembered without expiry, since a column is not
        // expected to disappear. A missing column is checked again on every call.
        if (_columnaKiosko) return true;
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.Meseros','EsKiosko') IS NULL THEN 0 ELSE 1 END", cnn, tx);
        bool existe = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        if (existe) _columnaKiosko = true;
        return existe;
    }

    /// <summary>Nombre con el que la sucursal fue enseñada a operar el kiosko, en toda la vida del sistema.</summary>
    internal const string NombreKiosko = "KIOSKO";

    private const string SqlKioskoPorClave = "SELECT TOP 1 IdMesero FROM dbo.Meseros WITH (UPDLOCK, HOLDLOCK) WHERE EsKiosko = 1";
    private const string SqlAltaKioskoPorClave = @"
INSERT INTO dbo.Meseros (Nombre, Apellidos, Activo, EsKiosko)
OUTPUT INSERTED.IdMesero
VALUES (N'KIOSKO', N'', 1, 1)";
    private const string SqlKioskoPorNombreLegado = "SELECT TOP 1 IdMesero FROM dbo.Meseros WITH (UPDLOCK, HOLDLOCK) WHERE Nombre = N'KIOSKO'";
    private const string SqlAltaKioskoLegado = @"
INSERT INTO dbo.Meseros (Nombre, Apellidos, Activo)
OUTPUT INSERTED.IdMesero
VALUES (N'KIOSKO', N'', 1)";

    private static volatile bool _columnaKiosko;
    private static volatile bool _avisoKioskoPorNombre;

    /// <summary>
    /// El mesero «del kiosko». Si no existe lo crea, una sola vez.
    ///
    /// Desde V556 se busca por la BANDERA, no por el nombre: el nombre es solo lo que se le
    /// enseña a la gente. La búsqueda toma UPDLOCK,HOLDLOCK y el INSERT corre en la misma
    /// transacción; si aun así otra alta gana la carrera (2601/2627), se reintenta una vez y
    /// entonces se encuentra al que ya quedó.
    /// </summary>
    public static int AsegurarMeseroKiosko()
    {
        // The loop runs at most twice. Only a duplicate-key error (2601 or 2627) on the first
        // attempt leads to a retry; any other error, or a duplicate on the second attempt, is
        // rethrown after rollback.
        for (int intento = 1; ; intento++)
        {
            using var cnn = Abrir();
            // Each attempt uses its own connection and transaction, so the retry does not inherit
            // the rolled-back state of the first attempt.
            using var tx = cnn.BeginTransaction();
            try
            {
                int id = AsegurarMeseroKiosko(cnn, tx);
                tx.Commit();
                return id;
            }
            catch (SqlException ex) when (intento == 1 && (ex.Number == 2601 || ex.Number == 2627))
            {
                // A failure during rollback is only logged, so the retry still goes ahead.
                try { tx.Rollback(); } catch (Exception rbEx) { IxriZo.Helpers.AppLogger.Debug("[MeserosService] kiosko: " + rbEx.Message); }
                // La carrera se perdió: lo que corrió a la vez ya dejó a la tienda con su
                // mesero; se reintenta y ahora si lo encuentra.
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }
    }

    internal static int AsegurarMeseroKiosko(SqlConnection cnn, SqlTransaction tx)
    {
        // Inside the transaction the flag column decides the lookup. Without it the kiosk is found
        // and created by the fixed name KIOSKO.
        bool porClave = ColumnaKioskoDisponible(cnn, tx);
        // The warning is written once per process, guarded by a volatile flag. Two threads racing
        // here may both log it, which only means a repeated line.
        if (!porClave && !_avisoKioskoPorNombre)
        {
            _avisoKioskoPorNombre = true;
            IxriZo.Helpers.AppLogger.Warn("[MeserosService] Esta base no tiene Meseros.EsKiosko (V556): el kiosko resuelve su mesero POR NOMBRE hasta que se aplique la migración.");
        }

        // Se busca con bloqueo y, si no existe, se crea dentro de la misma transacción.
        string sql    = porClave ? SqlKioskoPorClave    : SqlKioskoPorNombreLegado;
        string sqlAlt = porClave ? SqlAltaKioskoPorClave : SqlAltaKioskoLegado;

        // UPDLOCK with HOLDLOCK keeps the range locked until commit, so a concurrent caller blocks
        // here instead of inserting a second kiosk row.
        using (var cmd = new SqlCommand(sql, cnn, tx))
        {
            var ex = cmd.ExecuteScalar();
            if (ex != null && ex != DBNull.Value) return Convert.ToInt32(ex);
        }
        // The INSERT runs in the same transaction right after the locked lookup, and OUTPUT
        // returns the new id without a second query.
        using (var cmdAlt = new SqlCommand(sqlAlt, cnn, tx))
            return Convert.ToInt32(cmdAlt.ExecuteScalar());
    }

    /// <summary>¿Es el mesero del kiosko y no tiene usuario?</summary>
    internal static bool EsMeseroKioskoSinUsuario(SqlConnection cnn, SqlTransaction? tx, int idMesero, bool modeloUsuarios)
        => EsKiosko(cnn, tx, idMesero, modeloUsuarios ? " AND IdUsuario IS NULL" : "");

    /// <summary>
    /// Lectura aparte de la misma pregunta, sin exigir transacción: la usa la pantalla de
    /// meseros. Si no se puede averiguar (conexión caída, base vieja) contesta que NO —preferible
    /// dejarlo editar de más a bloquear a un mesero de verdad por un error de red—.
    /// </summary>
    internal static bool EsMeseroKioskoSinUsuario(int idMesero)
    {
        // Ids of zero or less never match a row, so they answer no without opening a connection.
        if (idMesero <= 0) return false;
        try
        {
            using var cnn = Abrir();
            bool modeloUsuarios = ModeloUsuariosDisponible(cnn);
            // Sin la bandera (base vieja, V556 sin aplicar) se reconoce por el nombre, como
            // siempre: el fantasma que salió de ahí lleva exactamente ese nombre.
            if (ColumnaKioskoDisponible(cnn, null)) return EsMeseroKioskoSinUsuario(cnn, null, idMesero, modeloUsuarios);
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.Meseros WHERE IdMesero = @id AND Nombre = @n"
                + (modeloUsuarios ? " AND IdUsuario IS NULL" : "") + ") THEN 1 ELSE 0 END", cnn);
            cmd.Parameters.AddWithValue("@id", idMesero);
            cmd.Parameters.AddWithValue("@n", NombreKiosko);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[MeserosService] ¿kiosko sin usuario?: " + ex.Message); return false; }
    }

    internal static bool EsMeseroDelKiosko(SqlConnection cnn, SqlTransaction? tx, int idMesero)
        => EsKiosko(cnn, tx, idMesero, "");

    private static bool EsKiosko(SqlConnection cnn, SqlTransaction? tx, int idMesero, string condicionExtra)
    {
        if (idMesero <= 0) return false;
        // Without the flag column this answers false, even for a row named KIOSKO; only the
        // parameterless overload falls back to the name.
        if (!ColumnaKioskoDisponible(cnn, tx)) return false;

        using var cmd = new SqlCommand(
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.Meseros WHERE IdMesero = @id AND EsKiosko = 1"
            + condicionExtra + ") THEN 1 ELSE 0 END", cnn, tx);
        cmd.Parameters.AddWithValue("@id", idMesero);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>
    /// La ficha del kiosko se llama como dicta la sucursal, no KIOSKO: el kiosko se identifica
    /// por la bandera.
    /// </summary>
    internal static void RenombrarMeseroKiosko(SqlConnection cnn, SqlTransaction? tx, int idMesero, string nombre, string apellidos)
    {
        // The AND EsKiosko = 1 condition makes this a no-op on any row that is not the kiosk, even
        // if it is called with the wrong id.
        using var cmd = new SqlCommand(
            "UPDATE dbo.Meseros SET Nombre = @n, Apellidos = @a WHERE IdMesero = @id AND EsKiosko = 1", cnn, tx);
        cmd.Parameters.AddWithValue("@n", nombre);
        cmd.Parameters.AddWithValue("@a", apellidos ?? "");
        cmd.Parameters.AddWithValue("@id", idMesero);
        cmd.ExecuteNonQuery();
    }

    // Los meseros virtuales nacen con su bandera (V556/V582) para no salir en el selector de
    // «¿quién te atiende?». Cada bandera se filtra aparte (detrás de su COL_LENGTH): una base sin
    // migrar todavía no tiene la columna.
    private static string SinMeserosVirtuales(bool hayColumnaKiosko, bool hayColumnaPlataformas)
        => (hayColumnaKiosko ? " AND m.EsKiosko = 0" : "")
         + (hayColumnaPlataformas ? " AND m.EsPlataformas = 0" : "");

    /// <summary>
    /// ¿Existe ya la bandera del mesero de PLATAFORMAS (V582)? Sin ella la caja no puede aceptar
    /// las órdenes de plataforma. Una vez vista se recuerda.
    /// </summary>
    internal static bool ColumnaPlataformasDisponible(SqlConnection cnn, SqlTransaction? tx)
    {
        if (_columnaPlataformas) return true;
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.Meseros','EsPlataformas') IS NULL THEN 0 ELSE 1 END", cnn, tx);
        bool existe = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        if (existe) _columnaPlataformas = true;
        return existe;
    }

    /// <summary>Nombre del mesero virtual de plataformas, tal como lo ve la caja.</summary>
    internal const string NombrePlataformas = "PLATAFORMAS";

    private static volatile bool _columnaPlataformas;

    /// <summary>
    /// El mesero «de la caja receptora», igual que el del kiosko: busca por bandera
    /// (<c>EsPlataformas = 1</c>) y lo crea la primera vez que se acepta una orden. Sin bandera
    /// (base sin migrar) no se crea NADA: mejor no aceptar la orden que llenar la carta de
    /// fantasmas — la actualización de IxriZo se aplica desde Administración.
    /// </summary>
    internal static int AsegurarMeseroPlataformas(SqlConnection cnn, SqlTransaction tx)
    {
        // Without the flag column no row is created at all, unlike the kiosk, which can fall back
        // to its name.
        if (!ColumnaPlataformasDisponible(cnn, tx))
            throw new InvalidOperationException(
                "Esta base todavía no tiene la bandeja de órdenes de plataforma: falta aplicar la actualización de IxriZo (Administración → Verificar/Reparar tablas). Mientras tanto la orden no se puede aceptar desde la caja.");

        // This uses the same UPDLOCK and HOLDLOCK plus INSERT pattern as the kiosk. The caller
        // owns the transaction and any retry.
        using (var cmd = new SqlCommand(
            "SELECT TOP 1 IdMesero FROM dbo.Meseros WITH (UPDLOCK, HOLDLOCK) WHERE EsPlataformas = 1", cnn, tx))
        {
            var ex = cmd.ExecuteScalar();
            if (ex != null && ex != DBNull.Value) return Convert.ToInt32(ex);
        }
        // El INSERT corre bajo la misma transacción y justo detrás del SELECT con bloqueo de arriba.
        using var cmdNuevo = new SqlCommand(
            "INSERT INTO dbo.Meseros (Nombre, Apellidos, Activo, EsPlataformas) OUTPUT INSERTED.IdMesero VALUES (@n, N'', 1, 1)",
            cnn, tx);
        cmdNuevo.Parameters.AddWithValue("@n", NombrePlataformas);
        return Convert.ToInt32(cmdNuevo.ExecuteScalar());
    }

    internal static bool EsMeseroDePlataformas(SqlConnection cnn, SqlTransaction? tx, int idMesero)
        => EsPlataformas(cnn, tx, idMesero, "");

    /// <summary>
    /// ¿Es el mesero de la caja receptora y NO tiene usuario de su cuenta? La pantalla de
    /// meseros no deja editarlo, por el mismo motivo del kiosko: un clic sin querer «lo
    /// convierte» en cajero. Cambiarle el nombre sí está permitido.
    /// </summary>
    internal static bool EsMeseroPlataformasSinUsuario(SqlConnection cnn, SqlTransaction? tx, int idMesero, bool modeloUsuarios)
        => EsPlataformas(cnn, tx, idMesero, modeloUsuarios ? " AND IdUsuario IS NULL" : "");

    /// <summary>Lectura aparte, sin exigir transacción — misma regla de base vieja que el kiosko.</summary>
    internal static bool EsMeseroPlataformasSinUsuario(int idMesero)
    {
        // Like the kiosk check, any failure answers no. Unlike the kiosk, there is no lookup by
        // name, so a database without the flag column always answers no.
        if (idMesero <= 0) return false;
        try
        {
            using var cnn = Abrir();
            return EsMeseroPlataformasSinUsuario(cnn, null, idMesero, ModeloUsuariosDisponible(cnn));
        }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[MeserosService] ¿plataformas sin usuario?: " + ex.Message); return false; }
    }

    private static bool EsPlataformas(SqlConnection cnn, SqlTransaction? tx, int idMesero, string condicionExtra)
    {
        if (idMesero <= 0) return false;
        if (!ColumnaPlataformasDisponible(cnn, tx)) return false;

        using var cmd = new SqlCommand(
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.Meseros WHERE IdMesero = @id AND EsPlataformas = 1"
            + condicionExtra + ") THEN 1 ELSE 0 END", cnn, tx);
        cmd.Parameters.AddWithValue("@id", idMesero);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>
    /// La ficha del mesero de la caja se puede llamar como se quiera (igual que la del kiosko):
    /// lo que lo identifica es la bandera, y el nombre solo se le enseña a la gente.
    /// </summary>
    internal static void RenombrarMeseroPlataformas(SqlConnection cnn, SqlTransaction? tx, int idMesero, string nombre, string apellidos)
    {
        // The flag condition limits the rename to the platforms row, whatever id is passed in.
        using var cmd = new SqlCommand(
            "UPDATE dbo.Meseros SET Nombre = @n, Apellidos = @a WHERE IdMesero = @id AND EsPlataformas = 1", cnn, tx);
        cmd.Parameters.AddWithValue("@n", nombre);
        cmd.Parameters.AddWithValue("@a", apellidos ?? "");
        cmd.Parameters.AddWithValue("@id", idMesero);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Valida el PIN que se teclea en la selección de mesero.</summary>
    public static bool ValidarPin(int idMesero, string? pinIngresado)
    {
        // The waiter row is joined to its user with a LEFT JOIN, so rows without a user fall back
        // to Codigo. A non-blank user PIN takes priority over Codigo.
        using var cnn = Abrir();
        // El PIN es el del usuario; las fichas viejas lo guardaron en `Codigo` y ése es el
        // respaldo. Un mesero sin PIN en ningún lado entra sin él.
        string sqlPin = ModeloUsuariosDisponible(cnn)
            ? @"SELECT COALESCE(NULLIF(LTRIM(RTRIM(u.PinRestaurante)),''), NULLIF(LTRIM(RTRIM(m.Codigo)),''))
                    FROM dbo.Meseros m LEFT JOIN dbo.Usuarios u ON u.IdUsuario = m.IdUsuario
                    WHERE m.IdMesero = @id"
            : "SELECT NULLIF(LTRIM(RTRIM(ISNULL(Codigo,''))),'') FROM dbo.Meseros WHERE IdMesero = @id";

        using var cmd = new SqlCommand(sqlPin, cnn);
        cmd.Parameters.AddWithValue("@id", idMesero);
        var res = cmd.ExecuteScalar();
        string? pinReal = (res == null || res == DBNull.Value) ? null : res.ToString();

        // No PIN anywhere, or an unknown idMesero, lets any input through. This matches the
        // selector, which shows such waiters without a PIN.
        if (string.IsNullOrEmpty(pinReal)) return true;

        // The stored PIN is already trimmed by the query and only the typed input is trimmed here.
        // The comparison is ordinal, so it is exact and case-sensitive.
        return string.Equals(pinReal, (pinIngresado ?? "").Trim(), StringComparison.Ordinal);
    }

    /// <summary>¿El mesero tiene un PIN configurado?</summary>
    public static bool MeseroTienePin(int idMesero)
    {
        try
        {
            using var cnn = Abrir();
            string sqlPin = ModeloUsuariosDisponible(cnn)
                ? @"SELECT COALESCE(NULLIF(LTRIM(RTRIM(u.PinRestaurante)),''), NULLIF(LTRIM(RTRIM(m.Codigo)),''))
                        FROM dbo.Meseros m LEFT JOIN dbo.Usuarios u ON u.IdUsuario = m.IdUsuario
                        WHERE m.IdMesero = @id"
                : "SELECT NULLIF(LTRIM(RTRIM(ISNULL(Codigo,''))),'') FROM dbo.Meseros WHERE IdMesero = @id";
            using var cmd = new SqlCommand(sqlPin, cnn);
            cmd.Parameters.AddWithValue("@id", idMesero);
            var res = cmd.ExecuteScalar();
            // This uses the same trimmed, user-first lookup as ValidarPin, so both agree on which
            // waiters have a PIN. Errors answer false.
            return res != null && res != DBNull.Value && !string.IsNullOrEmpty(res.ToString());
        }
        catch { return false; }
    }

    /// <summary>Wrapper sin conexión para llamadores de UI: cacheado como el resto de las lecturas.</summary>
    public static bool ModeloUsuariosDisponible()
    {
        // The lock covers only the cache check; the database query runs outside it.
        lock (_cacheLock)
            if (_modeloV246 == true) return true;
            else if (_modeloV246 == false && DateTime.UtcNow < _modeloV246Hasta) return false;
        try { using var cnn = Abrir(); return ModeloUsuariosDisponible(cnn); }
        catch (Exception ex) { AppLogger.Debug("[MeserosService] modelo: " + ex.Message); return false; }
    }

    public static bool EsMesero(int idUsuario)
        => ResolverMesero(idUsuario).EsMesero;

    /// <summary>El mesero ligado al usuario, si lo tiene.</summary>
    public static int? ObtenerIdMeseroDeUsuario(int idUsuario)
        => ResolverMesero(idUsuario).IdMesero;

    public static (bool EsMesero, int? IdMesero) ResolverMesero(int idUsuario)
    {
        if (idUsuario <= 0) return (false, null);

        // A cached negative answer (EsMesero false) is served the same way as a positive one until
        // it expires.
        lock (_cacheLock)
            if (_meseroPorUsuario.TryGetValue(idUsuario, out var hit) && DateTime.UtcNow < hit.Hasta)
                return (hit.EsMesero, hit.IdMesero);

        // Un usuario recién creado en la pantalla de permisos no tiene ficha de mesero todavía;
        // sin esto la caja lo deja pasar aunque ya lo marcaron como tal.
        SincronizarDesdeUsuarios();

        try
        {
            using var cnn = Abrir();
            // On the old model no user counts as a waiter, and this answer is deliberately not
            // cached.
            if (!MeserosService.ModeloUsuariosDisponible(cnn)) return (false, null);

            var (es, mesero) = LeerMesero(cnn, idUsuario);
            // A user marked as waiter but with no active waiter row means the throttled sync has
            // not reached them yet. A forced sync followed by a second read usually fills
            // IdMesero. If it still does not, the result is cached as it stands for 60 seconds.
            if (es && mesero == null)
            {
                // Mesero recién marcado sin ficha todavía: se fuerza la sincronización y se
                // vuelve a leer.
                SincronizarDesdeUsuarios(forzar: true);
                (es, mesero) = LeerMesero(cnn, idUsuario);
            }

            // The expiry is 60 seconds from now. For example, a resolve at 12:00:00 UTC is served
            // from memory until 12:01:00.
            lock (_cacheLock)
                _meseroPorUsuario[idUsuario] = new MeseroResuelto(es, mesero, DateTime.UtcNow.AddSeconds(60));
            return (es, mesero);
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[MeserosService] resolver mesero: " + ex.Message);
            return (false, null);
        }
    }

    /// <summary>
    /// A missing user gives (false, null). When several active waiter rows point at the same user,
    /// the lowest IdMesero wins.
    /// </summary>
    private static (bool esMesero, int? idMesero) LeerMesero(SqlConnection cnn, int idUsuario)
    {
        // El mesero se identifica POR SU USUARIO; `Meseros.Codigo` ya no decide nada.
        using var cmd = new SqlCommand(@"
SELECT CASE WHEN ISNULL(u.EsMesero,0) = 1 AND ISNULL(u.Activo,1) = 1 THEN 1 ELSE 0 END AS EsMesero,
       (SELECT TOP 1 m.IdMesero FROM dbo.Meseros m
         WHERE m.IdUsuario = u.IdUsuario AND ISNULL(m.Activo,1) = 1
         ORDER BY m.IdMesero) AS IdMesero
FROM   dbo.Usuarios u
WHERE  u.IdUsuario = @id", cnn);
        cmd.Parameters.AddWithValue("@id", idUsuario);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return (false, null);
        bool esMesero  = Convert.ToInt32(r["EsMesero"]) == 1;
        int? idMesero  = r["IdMesero"] == DBNull.Value ? null : Convert.ToInt32(r["IdMesero"]);
        return (esMesero, idMesero);
    }

    /// <summary>¿Existe el login? (para mostrar un mensaje claro en vez del «contraseña incorrecta»).</summary>
    public static bool ExisteUsuario(string? login)
    {
        // The login is trimmed before the lookup. Null or blank input answers false without
        // touching the database.
        string? u = login?.Trim();
        if (string.IsNullOrEmpty(u)) return false;
        try
        {
            using var cnn = Abrir();
            using var cmd = new SqlCommand("SELECT TOP 1 1 FROM dbo.Usuarios WHERE Usuario = @u", cnn);
            cmd.Parameters.AddWithValue("@u", u);
            return cmd.ExecuteScalar() != null;
        }
        catch (Exception ex) { AppLogger.Debug("[MeserosService] existe usuario: " + ex.Message); return false; }
    }

    /// <summary>Login de un mesero (para el auto-login de PIN en el kiosko/mesero). null si no se puede resolver.</summary>
    public static string? ObtenerLoginDeMesero(int idMesero)
    {
        try
        {
            using var cnn = Abrir();
            if (!MeserosService.ModeloUsuariosDisponible(cnn)) return null; // modelo no listo: login por contraseña
            using var cmd = new SqlCommand(
                "SELECT u.Usuario FROM dbo.Meseros m INNER JOIN dbo.Usuarios u ON u.IdUsuario = m.IdUsuario WHERE m.IdMesero = @id AND ISNULL(u.Activo,1) = 1", cnn);
            cmd.Parameters.AddWithValue("@id", idMesero);
            var u = cmd.ExecuteScalar();
            var s = u == null || u == DBNull.Value ? null : u.ToString();
            // A blank login is returned as null, so the caller falls back to password entry.
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
        catch (Exception ex) { AppLogger.Debug("[MeserosService] login de mesero: " + ex.Message); return null; }
    }

    // ====================================================================
    // Clasificación de los meseros de la pantalla de entrada, por tienda
    // ====================================================================

    /// <summary>Un mesero tal como lo ve la pantalla de entrada.</summary>
    public sealed record MeseroLogin(int IdUsuario, string Usuario, string Nombre, int Numero,
        int? IdTienda, string Tienda, bool EsAdministrador = false, bool BaseConTienda = false,
        bool EnTodas = false);

    /// <summary>
    /// Cachado entre las entradas: 60s alcanza para que la ventanita de la pantalla inicial se
    /// llene al instante sin volver a la base cada vez. Se invalida al guardar un mesero.
    /// </summary>
    private static List<MeseroLogin>? _loginCache;
    private static DateTime _loginCacheHasta = DateTime.MinValue;

    /// <summary>
    /// TODOS los meseros activos, con su tienda, para la pantalla de entrada.
    /// </summary>
    public static List<MeseroLogin> ListarParaLogin(bool forzar = false)
    {
        // A copy is returned every time, so callers can sort or filter the list without changing
        // the shared cache.
        lock (_cacheLock)
            if (!forzar && _loginCache != null && DateTime.UtcNow < _loginCacheHasta)
                return new List<MeseroLogin>(_loginCache);

        // The read runs outside the lock, so two callers that miss at the same time both query and
        // the last one overwrites the cache. An empty list from a failure is cached for 60 seconds
        // as well.
        var fresco = LeerMeserosParaLogin();
        lock (_cacheLock)
        {
            _loginCache = fresco;
            _loginCacheHasta = DateTime.UtcNow.AddSeconds(60);
        }
        return new List<MeseroLogin>(fresco);
    }

    private static List<MeseroLogin> LeerMeserosParaLogin()
    {
        var lista = new List<MeseroLogin>();
        try
        {
            using var cnn = Abrir();
            // On the old model the login list is empty, since there are no waiter users yet.
            if (!MeserosService.ModeloUsuariosDisponible(cnn)) return lista;

            bool hayTienda = ColExiste(cnn, "Usuarios", "IdTienda");
            // El nombre de la tienda se lee aparte si la tabla existe; sin ella sólo se tiene
            // la clave.
            bool hayTabla = hayTienda
                && ColExiste(cnn, "Tiendas", "IdTienda")
                && ColExiste(cnn, "Tiendas", "Nombre");

            string exprTienda = hayTienda ? "u.IdTienda" : "CAST(NULL AS INT)";
            string exprNombre = hayTabla
                ? "(SELECT TOP 1 ISNULL(t.Nombre,'') FROM dbo.Tiendas t WHERE t.IdTienda = u.IdTienda)"
                : "CAST(NULL AS NVARCHAR(100))";
            string esAdmin    = ColumnaEsAdministrador(cnn);
            string exprTodas  = hayTienda && ColumnaTodasTiendasDisponible(cnn, null)
                ? "CAST(ISNULL(u.MeseroTodasTiendas,0) AS INT)"
                : "0";

            // El número es el IdMesero activo ligado al usuario (0 si todavía no tiene ficha).
            using var cmd = new SqlCommand($@"
SELECT u.IdUsuario, u.Usuario, u.Nombre,
       (SELECT TOP 1 m.IdMesero FROM dbo.Meseros m
         WHERE m.IdUsuario = u.IdUsuario AND ISNULL(m.Activo,1) = 1
         ORDER BY m.IdMesero) AS Numero,
       {exprTienda} AS IdTienda,
       {exprNombre} AS Tienda,
       {esAdmin} AS EsAdmin,
       {exprTodas} AS EnTodas
FROM   dbo.Usuarios u
WHERE  ISNULL(u.EsMesero,0) = 1 AND ISNULL(u.Activo,1) = 1
ORDER  BY u.Nombre, u.Usuario", cnn);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                string usuario = r["Usuario"]?.ToString() ?? "";
                // Users with a blank login are skipped because they cannot sign in; a blank
                // display name falls back to the login.
                if (string.IsNullOrWhiteSpace(usuario)) continue;
                string nombre = r["Nombre"]?.ToString() ?? "";
                lista.Add(new MeseroLogin(
                    Convert.ToInt32(r["IdUsuario"]),
                    usuario,
                    string.IsNullOrWhiteSpace(nombre) ? usuario : nombre,
                    r["Numero"] == DBNull.Value ? 0 : Convert.ToInt32(r["Numero"]),
                    r["IdTienda"] == DBNull.Value ? null : Convert.ToInt32(r["IdTienda"]),
                    r["Tienda"]?.ToString() ?? "",
                    Convert.ToInt32(r["EsAdmin"]) == 1,
                    hayTienda,
                    Convert.ToInt32(r["EnTodas"]) == 1));
            }
        }
        catch (Exception ex) { AppLogger.Debug("[MeserosService] meseros para el login: " + ex.Message); }
        return lista;
    }

    /// <summary>Los meseros que ve la caja de una tienda: los suyos, los disponibles en todas y
    /// los que están sin tienda asignada. El administrador nunca se esconde.</summary>
    public static List<MeseroLogin> DeLaTienda(IEnumerable<MeseroLogin> meseros, int idTienda)
    {
        var lista = new List<MeseroLogin>(meseros ?? Array.Empty<MeseroLogin>());
        // Filtering is switched on only when the data came from a database with the store column;
        // otherwise every waiter is shown.
        bool soportaTodas = lista.Exists(m => m.BaseConTienda);
        return MeserosPorTienda.Filtrar(lista, m => m.IdTienda, m => m.EsAdministrador, m => m.EnTodas, idTienda, soportaTodas);
    }

    /// <summary>
    /// El aviso para la pantalla de la tienda: cuántos meseros se ven, cuántos no tienen tienda
    /// y cuántos están asignados a otra sucursal.
    /// </summary>
    public static string AvisoDeLaTienda(IEnumerable<MeseroLogin> meseros, int idTienda, string? nombreTienda)
    {
        var lista = new List<MeseroLogin>(meseros ?? Array.Empty<MeseroLogin>());
        bool soportaTodas = lista.Exists(m => m.BaseConTienda);
        var c = MeserosPorTienda.Contar(lista, m => m.IdTienda, m => m.EsAdministrador, m => m.EnTodas, idTienda, soportaTodas);
        return MeserosPorTienda.AvisoLista(nombreTienda, c.Visibles, c.SinTienda, c.DeOtrasTiendas);
    }

    /// <summary>
    /// ¿La base ya tiene la tienda del usuario? Sin la columna (migración V246 sin aplicar) la
    /// caja NO filtra —va al modo de antes— y el aviso de la pantalla inicial no aparece.
    /// </summary>
    internal static bool TiendaDeMeseroDisponible(SqlConnection cnn)
        => MeserosService.ModeloUsuariosDisponible(cnn)
        && ColExiste(cnn, "Usuarios", "IdTienda");

    public static bool TiendaDeMeseroDisponible()
    {
        try { using var cnn = Abrir(); return TiendaDeMeseroDisponible(cnn); }
        catch (Exception ex) { AppLogger.Debug("[MeserosService] ¿tienda del mesero?: " + ex.Message); return false; }
    }

    /// <summary>La tienda a la que el mesero fue asignado. <c>null</c> = no tiene una (todos
    /// lo ven igual que antes que existiera la casilla).</summary>
    public static int? LeerTiendaDeMesero(int idMesero)
    {
        // Without the model or the store column the answer is null, which means the waiter is not
        // tied to any store.
        using var cnn = Abrir();
        if (!TiendaDeMeseroDisponible(cnn)) return null;
        using var cmd = new SqlCommand(
            "SELECT u.IdTienda FROM dbo.Meseros m INNER JOIN dbo.Usuarios u ON u.IdUsuario = m.IdUsuario WHERE m.IdMesero = @id", cnn);
        cmd.Parameters.AddWithValue("@id", idMesero);
        var r = cmd.ExecuteScalar();
        return (r == null || r == DBNull.Value) ? null : Convert.ToInt32(r);
    }

    /// <summary>
    /// Cuántos meseros-usuario activos no tienen tienda (ni la casilla de cualquier tienda). Con
    /// <paramref name="incluirSinUsuario"/> se suman los meseros activos sin cuenta que no son
    /// virtuales.
    /// </summary>
    internal static int ContarMeserosSinTienda(SqlConnection cnn, bool incluirSinUsuario)
    {
        int total;
        // Users marked for any store are not counted as storeless. This clause is added only when
        // the column exists.
        string exCasilla = MeserosService.ColumnaTodasTiendasDisponible(cnn, null) ? " AND ISNULL(u.MeseroTodasTiendas,0) = 0" : "";
        using (var cmd = new SqlCommand(
            "SELECT COUNT(*) FROM dbo.Usuarios u WHERE ISNULL(u.EsMesero,0) = 1 AND ISNULL(u.Activo,1) = 1 AND u.IdTienda IS NULL" + exCasilla, cnn))
            total = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);

        if (!incluirSinUsuario) return total;
        // Rows without a user are counted only if they are not virtual, so the kiosk and platforms
        // rows never inflate the total.
        string exVirtuales = SinMeserosVirtuales(ColumnaKioskoDisponible(cnn, null), ColumnaPlataformasDisponible(cnn, null));
        using (var cmd = new SqlCommand(
            "SELECT COUNT(*) FROM dbo.Meseros m WHERE m.IdUsuario IS NULL AND ISNULL(m.Activo,1) = 1" + exVirtuales, cnn))
            total += Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        return total;
    }

    /// <summary>
    /// Cuántos meseros-usuario activos están marcados «disponible en cualquier tienda».
    /// </summary>
    internal static int ContarMeserosTodasTiendas(SqlConnection cnn)
    {
        // Without the column the count is 0 rather than an error.
        if (!MeserosService.ColumnaTodasTiendasDisponible(cnn, null)) return 0;
        using var cmd = new SqlCommand(
            "SELECT COUNT(*) FROM dbo.Usuarios u WHERE ISNULL(u.EsMesero,0) = 1 AND ISNULL(u.Activo,1) = 1 AND ISNULL(u.MeseroTodasTiendas,0) = 1", cnn);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    // ====================================================================
    // Catálogo: gestión de los meseros (CRUD) — V246
    // ====================================================================

    /// <summary>Datos para crear o modificar un mesero operativo (desde «Desde Usuarios…» o Editar).</summary>
    /// <param name="IdMesero">null = crear; con valor = editar.</param>
    /// <param name="Contrasena">
    /// La contraseña que usará para ENTRAR al punto de venta. Por eso es obligatoria al crear: un
    /// mesero es un usuario del sistema y si no puede iniciar sesión no sirve de nada. Al editar
    /// se deja vacía para conservar la que ya tiene.
    /// </param>
    public sealed record DatosMesero(int? IdMesero, string Nombre, string? Apellidos, bool Activo,
        string Usuario, string? Contrasena, string? CodigoPinLegado);

    /// <summary>
    /// Ficha de edición de un mesero. Se lee de `Meseros` y, si tiene usuario, también de
    /// `Usuarios` — el login vive allí, no en la ficha.
    /// </summary>
    public static FichaMesero? LeerFicha(int idMesero)
    {
        using var cnn = Abrir();
        bool modeloUsuarios = ModeloUsuariosDisponible(cnn);
        // Sin la columna (base antigua) la ficha viaja con la opción apagada, como siempre.
        string exprKiosko = ColumnaKioskoDisponible(cnn, null) ? "m.EsKiosko" : "CAST(0 AS BIT)";
        string exprPlataformas = ColumnaPlataformasDisponible(cnn, null) ? "m.EsPlataformas" : "CAST(0 AS BIT)";
        // A LEFT JOIN keeps waiters without a user, whose Usuario comes out null.
        using var cmd = new SqlCommand(modeloUsuarios
            ? $"SELECT m.IdMesero, m.Nombre, m.Apellidos, m.Codigo, m.Activo, m.IdUsuario, u.Usuario, {exprKiosko} AS EsKiosko, {exprPlataformas} AS EsPlataformas\r\n" +
              "                    FROM dbo.Meseros m LEFT JOIN dbo.Usuarios u ON u.IdUsuario = m.IdUsuario\r\n" +
              "                    WHERE m.IdMesero = @id"
            : $"SELECT m.IdMesero, m.Nombre, m.Apellidos, m.Codigo, m.Activo, CAST(NULL AS INT) AS IdUsuario, CAST(NULL AS NVARCHAR(50)) AS Usuario, {exprKiosko} AS EsKiosko, {exprPlataformas} AS EsPlataformas\r\n" +
              "                    FROM dbo.Meseros m WHERE m.IdMesero = @id", cnn);
        cmd.Parameters.AddWithValue("@id", idMesero);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new FichaMesero(
            Convert.ToInt32(r["IdMesero"]),
            r["Nombre"]?.ToString() ?? "",
            r["Apellidos"]?.ToString() ?? "",
            r["Activo"] != DBNull.Value && Convert.ToBoolean(r["Activo"]),
            r["Codigo"] == DBNull.Value ? null : r["Codigo"]?.ToString(),
            r["IdUsuario"] == DBNull.Value ? null : Convert.ToInt32(r["IdUsuario"]),
            r["Usuario"] == DBNull.Value ? null : r["Usuario"]?.ToString(),
            r["EsKiosko"] != DBNull.Value && Convert.ToBoolean(r["EsKiosko"]),
            r["EsPlataformas"] != DBNull.Value && Convert.ToBoolean(r["EsPlataformas"]));
    }

    /// <summary>Ficha de un mesero, para la pantalla de edición.</summary>
    public sealed record FichaMesero(int IdMesero, string Nombre, string Apellidos, bool Activo,
        string? CodigoPinLegado, int? IdUsuario, string? Usuario, bool EsKiosko = false,
        bool EsPlataformas = false);

    /// <summary>
    /// Alta o edición desde la pantalla de meseros (V246). Un mesero nuevo entra como USUARIO
    /// marcado — si no tiene cuenta, la crea con su login y su contraseña. Uno existente se
    /// renombra y, si se escribió una, se le cambia la contraseña; su login no se toca.
    /// </summary>
    public static int GuardarMesero(DatosMesero d, int? idTienda = null, bool? enTodas = null)
    {
        // Every cache is cleared only after a successful save. A thrown exception leaves the
        // caches as they were.
        int id = GuardarMeseroInterno(d, idTienda, enTodas);
        InvalidarCaches();
        return id;
    }

    /// <summary>La casilla del mesero. Sin las columnas (migración no aplicada) se lee
    /// apagada.</summary>
    public static bool LeerTodasTiendasDeMesero(int idMesero)
    {
        using var cnn = Abrir();
        if (!ModeloUsuariosDisponible(cnn) || !ColumnaTodasTiendasDisponible(cnn, null)) return false;

        using var cmd = new SqlCommand(
            "SELECT ISNULL(u.MeseroTodasTiendas,0) FROM dbo.Meseros m INNER JOIN dbo.Usuarios u ON u.IdUsuario = m.IdUsuario WHERE m.IdMesero = @id", cnn);
        cmd.Parameters.AddWithValue("@id", idMesero);
        var v = cmd.ExecuteScalar();
        return v != null && v != DBNull.Value && Convert.ToBoolean(v);
    }

    private static void EscribirTodasTiendas(SqlConnection cnn, SqlTransaction tx, int idUsuario, bool? enTodas)
    {
        // A null enTodas means "leave as is", and a missing column is skipped silently.
        if (enTodas is null || !ColumnaTodasTiendasDisponible(cnn, tx)) return;
        using var cmd = new SqlCommand(
            "UPDATE dbo.Usuarios SET MeseroTodasTiendas = @v WHERE IdUsuario = @u", cnn, tx);
        cmd.Parameters.AddWithValue("@v", enTodas.Value);
        cmd.Parameters.AddWithValue("@u", idUsuario);
        cmd.ExecuteNonQuery();
    }

    private static int GuardarMeseroInterno(DatosMesero d, int? idTienda, bool? enTodas)
    {
        if (d is null) throw new ArgumentNullException(nameof(d));

        // Name and surname are trimmed before validation, so a name of only spaces is rejected as
        // empty.
        string nombre    = (d.Nombre ?? "").Trim();
        string apellidos = (d.Apellidos ?? "").Trim();
        if (nombre.Length == 0) throw new ArgumentException("El nombre es obligatorio.");

        using var cnn = Abrir();
        using var tx  = cnn.BeginTransaction();
        try
        {
            // El kiosko es un mesero virtual, no una dependienta ordinaria: un clic sin querer
            // lo convertiría en cajero. Aquí sólo se le cambia el nombre.
            bool modeloUsuarios = ModeloUsuariosDisponible(cnn, tx);
            if (d.IdMesero.HasValue)
            {
                int idViejo = d.IdMesero.Value;
                // Virtual rows without a user only get a rename and commit here, so none of the
                // account, role or store logic below touches them.
                if (EsMeseroKioskoSinUsuario(cnn, tx, idViejo, modeloUsuarios))
                {
                    RenombrarMeseroKiosko(cnn, tx, idViejo, nombre, apellidos);
                    tx.Commit();
                    return idViejo;
                }

                // Igual que el kiosko: es operativo, no un usuario con login; sólo se renombra.
                if (EsMeseroPlataformasSinUsuario(cnn, tx, idViejo, modeloUsuarios))
                {
                    RenombrarMeseroPlataformas(cnn, tx, idViejo, nombre, apellidos);
                    tx.Commit();
                    return idViejo;
                }
            }

            // Sin migrar: el alta sigue siendo como estaba antes — una ficha con PIN en `Codigo`.
            if (!modeloUsuarios)
            {
                int idLegado = GuardarMeseroLegado(cnn, tx, d, nombre, apellidos);
                tx.Commit();
                return idLegado;
            }

            // Ya vinculado → se actualiza el MISMO usuario (no se crea otro con el mismo login).
            int? idUsuario = null;
            if (d.IdMesero.HasValue)
            {
                // Editing a waiter that has no user goes through the account-creation branch below
                // and links the new account to the existing row.
                using var cmdV = new SqlCommand("SELECT IdUsuario FROM dbo.Meseros WHERE IdMesero = @id", cnn, tx);
                cmdV.Parameters.AddWithValue("@id", d.IdMesero.Value);
                var existing = cmdV.ExecuteScalar();
                idUsuario = (existing == null || existing == DBNull.Value) ? null : Convert.ToInt32(existing);
            }

            // The full name becomes the user's name, and Meseros keeps it in Nombre with an empty
            // Apellidos from here on.
            string nombreCompleto = string.IsNullOrEmpty(apellidos) ? nombre : nombre + " " + apellidos;

            if (idUsuario is null)
            {
                // Mesero nuevo: se abre su cuenta con su login y su contraseña, en la misma
                // transacción que crea su ficha de mesero — un mesero con usuario a medias no existe.
                string usuario = (d.Usuario ?? "").Trim();
                string? contrasena = d.Contrasena;
                if (usuario.Length == 0)
                    throw new ArgumentException("Capture el usuario con el que va a entrar: un mesero es un usuario del sistema.");

                // The password is required on creation: a null password is checked as an empty
                // string, so it fails the rules.
                string? malaContrasena = IxriZo.Core.Security.ReglasUsuarios.ProblemaContrasena(contrasena ?? "");
                if (malaContrasena != null)
                    throw new ArgumentException(malaContrasena + " El mesero la cambia al entrar por primera vez.");

                // This duplicate check runs inside the transaction; the catch below covers a
                // concurrent insert that slips in between.
                using var chkU = new SqlCommand("SELECT TOP 1 IdUsuario FROM dbo.Usuarios WHERE Usuario = @u", cnn, tx);
                chkU.Parameters.AddWithValue("@u", usuario);
                if (chkU.ExecuteScalar() != null)
                    throw new ArgumentException($"El usuario «{usuario}» ya existe. Elija otro, o márquelo como mesero desde «Desde Usuarios…».");

                var (hash, salt) = IxriZo.Security.PasswordHasher.HashPassword(contrasena ?? "");
                using var cmdU = new SqlCommand(@"
INSERT INTO dbo.Usuarios (Usuario, Nombre, Password, PasswordHash, PasswordSalt, PasswordAlgo,
                          PasswordResetRequired, PasswordUpdatedAt, Activo, IdTienda, EsMesero)
OUTPUT INSERTED.IdUsuario
VALUES (@u, @n, '', @hash, @salt, 'PBKDF2-SHA256', 1, @ahora, @activo, @tienda, 1)", cnn, tx);
                cmdU.Parameters.AddWithValue("@u", usuario);
                cmdU.Parameters.AddWithValue("@n", nombreCompleto);
                cmdU.Parameters.AddWithValue("@hash", hash);
                cmdU.Parameters.AddWithValue("@salt", salt);
                cmdU.Parameters.AddWithValue("@ahora", IxriZo.Configuracion.HorarioSistema.Ahora());
                cmdU.Parameters.AddWithValue("@activo", d.Activo);
                // A positive idTienda argument wins, then Program.IdTienda, and zero or negative
                // values store NULL. For example, idTienda null with Program.IdTienda 3 gives 3;
                // both at 0 gives NULL.
                int tiendaNueva = idTienda is > 0 ? idTienda.Value : Program.IdTienda;
                cmdU.Parameters.AddWithValue("@tienda", tiendaNueva > 0 ? tiendaNueva : DBNull.Value);
                try
                {
                    idUsuario = Convert.ToInt32(cmdU.ExecuteScalar());
                }
                catch (SqlException ex) when (IxriZo.Security.UsuariosPermisosService.EsUsuarioRepetido(ex))
                {
                    // Otra alta tomó el mismo login entre la revisión y el INSERT.
                    throw new ArgumentException($"El usuario «{usuario}» ya existe. Elija otro, o márquelo como mesero desde «Desde Usuarios…».", ex);
                }
                EscribirTodasTiendas(cnn, tx, idUsuario.Value, enTodas);
                AsegurarRolMesero(cnn, tx, idUsuario.Value, d.Activo);

                if (d.IdMesero.HasValue)
                {
                    int idMeseroExistente = d.IdMesero.Value;
                    using var cmdLink = new SqlCommand(@"
UPDATE dbo.Meseros SET Nombre = @n, Apellidos = '', Activo = @activo, IdUsuario = @u WHERE IdMesero = @id", cnn, tx);
                    cmdLink.Parameters.AddWithValue("@n", nombreCompleto);
                    cmdLink.Parameters.AddWithValue("@activo", d.Activo);
                    cmdLink.Parameters.AddWithValue("@u", idUsuario.Value);
                    cmdLink.Parameters.AddWithValue("@id", idMeseroExistente);
                    cmdLink.ExecuteNonQuery();
                    tx.Commit();
                    return idMeseroExistente;
                }
                using var cmd = new SqlCommand(@"
INSERT INTO dbo.Meseros (Nombre, Apellidos, Activo, IdUsuario)
OUTPUT INSERTED.IdMesero
VALUES (@n, '', @activo, @u)", cnn, tx);
                cmd.Parameters.AddWithValue("@n", nombreCompleto);
                cmd.Parameters.AddWithValue("@activo", d.Activo);
                cmd.Parameters.AddWithValue("@u", idUsuario.Value);
                int idNuevo = Convert.ToInt32(cmd.ExecuteScalar());
                tx.Commit();
                return idNuevo;
            }

            // Editar existente: nombre y marca de mesero en el usuario, y la tienda sólo si se
            // eligió una y la columna existe.
            bool hayColTienda = false;
            // Only a positive idTienda is written; null or zero keeps the user's current store.
            if (idTienda is > 0)
            {
                using var cmdCol = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Usuarios','IdTienda') IS NULL THEN 0 ELSE 1 END", cnn, tx);
                hayColTienda = Convert.ToInt32(cmdCol.ExecuteScalar()) == 1;
            }
            // In this UPDATE, EsMesero follows the Activo checkbox, so unticking Activo also stops
            // the user being a waiter.
            using (var cmdUsr = new SqlCommand(
                "UPDATE dbo.Usuarios SET Nombre = @n, EsMesero = @activo" + (hayColTienda ? ", IdTienda = @t" : "") + " WHERE IdUsuario = @u", cnn, tx))
            {
                cmdUsr.Parameters.AddWithValue("@n", nombreCompleto);
                cmdUsr.Parameters.AddWithValue("@activo", d.Activo);
                cmdUsr.Parameters.AddWithValue("@u", idUsuario.Value);
                if (hayColTienda) cmdUsr.Parameters.AddWithValue("@t", idTienda!.Value);
                cmdUsr.ExecuteNonQuery();
            }
            EscribirTodasTiendas(cnn, tx, idUsuario.Value, enTodas);
            AsegurarRolMesero(cnn, tx, idUsuario.Value, d.Activo);

            // La contraseña sólo cambia si se escribió una; el mesero la cambia al entrar.
            if (!string.IsNullOrEmpty(d.Contrasena))
            {
                string? problema = IxriZo.Core.Security.ReglasUsuarios.ProblemaContrasena(d.Contrasena);
                if (problema != null) throw new ArgumentException(problema);

                var (hashNuevo, saltNuevo) = IxriZo.Security.PasswordHasher.HashPassword(d.Contrasena);
                using var cmdPwd = new SqlCommand(@"
UPDATE dbo.Usuarios
SET Password = '', PasswordHash = @hash, PasswordSalt = @salt, PasswordAlgo = 'PBKDF2-SHA256',
    PasswordResetRequired = 1, PasswordUpdatedAt = @ahora
WHERE IdUsuario = @u", cnn, tx);
                cmdPwd.Parameters.AddWithValue("@hash", hashNuevo);
                cmdPwd.Parameters.AddWithValue("@salt", saltNuevo);
                cmdPwd.Parameters.AddWithValue("@ahora", IxriZo.Configuracion.HorarioSistema.Ahora());
                cmdPwd.Parameters.AddWithValue("@u", idUsuario.Value);
                cmdPwd.ExecuteNonQuery();
            }

            using (var cmd = new SqlCommand(@"
UPDATE dbo.Meseros
SET    Nombre = @n, Apellidos = '', Activo = @activo
WHERE  IdMesero = @id", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@n", nombreCompleto);
                cmd.Parameters.AddWithValue("@activo", d.Activo);
                cmd.Parameters.AddWithValue("@id", d.IdMesero!.Value);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return d.IdMesero!.Value;
        }
        catch
        {
            // Any failure rolls back the user, role and waiter rows together, so no half-created
            // waiter is left behind.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// El alta en una base donde los meseros todavía viven en su propia tabla. Mismo
    /// comportamiento de antes de V246 — una ficha con su PIN en <c>Codigo</c>.
    /// </summary>
    private static int GuardarMeseroLegado(SqlConnection cnn, SqlTransaction tx, DatosMesero d, string nombre, string apellidos)
    {
        // A null legacy PIN is stored as an empty string, which reads as "no PIN".
        string codigo = (d.CodigoPinLegado ?? "").Trim();
        using var cmd = d.IdMesero.HasValue
            ? new SqlCommand("UPDATE dbo.Meseros SET Nombre=@n, Apellidos=@a, Codigo=@c, Activo=@act WHERE IdMesero=@id", cnn, tx)
            : new SqlCommand("INSERT INTO dbo.Meseros (Nombre, Apellidos, Codigo, Activo) OUTPUT INSERTED.IdMesero VALUES (@n, @a, @c, @act)", cnn, tx);
        cmd.Parameters.AddWithValue("@n", nombre);
        cmd.Parameters.AddWithValue("@a", apellidos);
        cmd.Parameters.AddWithValue("@c", codigo);
        cmd.Parameters.AddWithValue("@act", d.Activo);
        if (d.IdMesero.HasValue)
        {
            cmd.Parameters.AddWithValue("@id", d.IdMesero.Value);
            cmd.ExecuteNonQuery();
            return d.IdMesero.Value;
        }
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Da de baja a un mesero operativo: si tiene usuario le quita la marca de mesero (y apaga
    /// su ficha); si no, sólo apaga la ficha. El kiosko y el de plataformas no se dan de baja.
    /// </summary>
    public static void DarDeBaja(int idMesero)
    {
        using var cnn = Abrir();
        // Virtual rows are checked before anything is written, so the throw leaves the database
        // untouched.
        if (EsMeseroKioskoSinUsuario(cnn, null, idMesero, ModeloUsuariosDisponible(cnn)))
            throw new InvalidOperationException(
                "Es el mesero del kiosko de autoservicio: a él se le atribuyen las órdenes que los clientes hacen en el kiosko, así que no se da de baja —el kiosko lo seguiría usando igual—. Para dejar de usar el kiosko basta con no abrirlo; el nombre sí se le puede cambiar desde Editar.");

        if (EsMeseroPlataformasSinUsuario(cnn, null, idMesero, ModeloUsuariosDisponible(cnn)))
            throw new InvalidOperationException(
                "Es el mesero de PLATAFORMAS: a él se le atribuyen las órdenes de Rappi, DiDi Food y Uber Eats que la caja acepta, así que no se da de baja —la siguiente orden lo seguiría usando igual—. Para dejar de recibir órdenes basta con apagar la caja receptora; el nombre sí se le puede cambiar desde Editar.");

        int? idUsuario = null;
        if (ModeloUsuariosDisponible(cnn))
        {
            using var cmdV = new SqlCommand("SELECT IdUsuario FROM dbo.Meseros WHERE IdMesero = @id", cnn);
            cmdV.Parameters.AddWithValue("@id", idMesero);
            var o = cmdV.ExecuteScalar();
            idUsuario = o == null || o == DBNull.Value ? null : Convert.ToInt32(o);
        }

        // Removing a waiter with a user clears EsMesero, removes the role and deactivates the row
        // in one transaction; that path clears the caches itself.
        if (idUsuario is int u)
        {
            GuardarUsuarioMesero(u, esMesero: false, pin: null); // apaga EsMesero + desactiva el Mesero ligado
            return;
        }

        // A row without a user is only deactivated, never deleted.
        using var cmd = new SqlCommand("UPDATE dbo.Meseros SET Activo = 0 WHERE IdMesero = @id", cnn);
        cmd.Parameters.AddWithValue("@id", idMesero);
        cmd.ExecuteNonQuery();
        InvalidarCaches();
    }

    /// <summary>Lista de usuarios con su estado de mesero (para la pantalla de gestión rápida).</summary>
    public static List<UsuarioMesero> ListarUsuariosParaGestion()
    {
        var lista = new List<UsuarioMesero>();
        using var cnn = Abrir();
        if (!ModeloUsuariosDisponible(cnn)) return lista;
        bool hayColPuesto = ColExiste(cnn, "Usuarios", "IdPuestoOperativo");
        string exprPuesto = hayColPuesto ? "u.IdPuestoOperativo, ISNULL(po.Nombre, '') AS PuestoNombre" : "CAST(NULL AS INT) AS IdPuestoOperativo, '' AS PuestoNombre";
        string joinPuesto = hayColPuesto ? "LEFT JOIN dbo.PuestosOperativos po ON po.IdPuesto = u.IdPuestoOperativo" : "";
        // Tienda aparte, detrás del COL_LENGTH como todas las lecturas de este módulo —una sucursal
        // sin la migración al día NO tiene IdTienda en Usuarios y la consulta se caía sola.
        string exprTienda = ColExiste(cnn, "Usuarios", "IdTienda") ? "u.IdTienda" : "CAST(NULL AS INT)";
        string exprTodas = ColumnaTodasTiendasDisponible(cnn, null) ? "CAST(ISNULL(u.MeseroTodasTiendas,0) AS INT)" : "0";
        using var cmd = new SqlCommand($@"
SELECT u.IdUsuario, u.Usuario, u.Nombre,
       ISNULL(u.EsMesero,0) AS EsMesero,
       CASE WHEN NULLIF(LTRIM(RTRIM(ISNULL(u.PinRestaurante,''))),'') IS NULL THEN 0 ELSE 1 END AS TienePin,
       ISNULL(u.Activo,1) AS Activo,
       {exprPuesto},
       {exprTienda} AS IdTienda,
       {exprTodas} AS EnTodas
FROM   dbo.Usuarios u
{joinPuesto}
WHERE  ISNULL(u.Activo,1) = 1
ORDER  BY u.EsMesero DESC, u.Nombre", cnn);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            lista.Add(new UsuarioMesero(
                Convert.ToInt32(r["IdUsuario"]),
                r["Usuario"]?.ToString() ?? "",
                r["Nombre"]?.ToString() ?? "",
                Convert.ToInt32(r["EsMesero"]) == 1,
                Convert.ToInt32(r["TienePin"]) == 1,
                Convert.ToInt32(r["Activo"]) == 1,
                r["IdPuestoOperativo"] == DBNull.Value ? null : Convert.ToInt32(r["IdPuestoOperativo"]),
                r["PuestoNombre"]?.ToString() ?? "",
                r["IdTienda"] == DBNull.Value ? null : Convert.ToInt32(r["IdTienda"]),
                Convert.ToInt32(r["EnTodas"]) == 1));
        }
        return lista;
    }

    /// <summary>
    /// Lista de meseros para llenar el catálogo (V246: cada mesero lleva su cuenta de usuario,
    /// así que el login y la tienda salen del Usuarios). <paramref name="conUsuarios"/> dice si
    /// la base ya tiene el modelo nuevo.
    /// </summary>
    public static System.Data.DataTable ListarParaCatalogo(out bool conUsuarios)
    {
        var dt = new System.Data.DataTable();
        using var cnn = Abrir();

        // Here conUsuarios depends only on Meseros.IdUsuario, not on the full three-column model
        // check.
        conUsuarios        = ColExiste(cnn, "Meseros", "IdUsuario");
        // La tienda vive en el usuario; en una base sin V246 sale vacía.
        bool hayTiendaUsuario = conUsuarios && ColExiste(cnn, "Usuarios", "IdTienda");

        var condVirtual = new List<string>();
        if (ColumnaKioskoDisponible(cnn, null))       condVirtual.Add("m.EsKiosko = 1");
        if (ColumnaPlataformasDisponible(cnn, null))  condVirtual.Add("m.EsPlataformas = 1");

        // On the user model a row counts as virtual only when it also has no user. With no flag
        // columns, nothing is virtual.
        string esVirtualExpr = condVirtual.Count == 0 ? "0"
            : "CASE WHEN " + (conUsuarios ? "m.IdUsuario IS NULL AND " : "")
              + "(" + string.Join(" OR ", condVirtual) + ") THEN 1 ELSE 0 END";

        string tiendaExpr = hayTiendaUsuario ? "u.IdTienda" : "CAST(NULL AS INT)";
        string todasExpr  = hayTiendaUsuario && ColumnaTodasTiendasDisponible(cnn, null)
            ? "CAST(ISNULL(u.MeseroTodasTiendas,0) AS INT)" : "0";
        using var cmd = new SqlCommand(conUsuarios
            ? $@"SELECT m.IdMesero, m.Nombre, m.Apellidos, ISNULL(u.Usuario, '(sin usuario: no puede entrar)') AS Usuario, m.Codigo, m.Activo,
       {tiendaExpr} AS IdTienda, {esVirtualExpr} AS EsVirtual, {todasExpr} AS EnTodas
FROM   dbo.Meseros m LEFT JOIN dbo.Usuarios u ON u.IdUsuario = m.IdUsuario
ORDER  BY m.Nombre, m.Apellidos"
            : $@"SELECT m.IdMesero, m.Nombre, m.Apellidos, m.Codigo, m.Activo,
       CAST(NULL AS INT) AS IdTienda, {esVirtualExpr} AS EsVirtual, 0 AS EnTodas
FROM   dbo.Meseros m
ORDER  BY m.Nombre, m.Apellidos", cnn);

        using var da = new SqlDataAdapter(cmd);
        da.Fill(dt);
        return dt;
    }

    /// <summary>
    /// The table name is always prefixed with dbo., and both names are passed as parameters.
    /// </summary>
    private static bool ColExiste(SqlConnection cnn, string tabla, string col)
    {
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", col);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    public static DataTable ObtenerPuestosOperativos()
    {
        var dt = new DataTable();
        using var cnn = Abrir();
        // Without the column an empty table is returned, so the list shows no positions.
        if (!ColExiste(cnn, "Usuarios", "IdPuestoOperativo")) return dt;
        using var cmd = new SqlCommand("SELECT IdPuesto, Nombre FROM dbo.PuestosOperativos WHERE Activo = 1 ORDER BY Nombre", cnn);
        new SqlDataAdapter(cmd).Fill(dt); return dt;
    }

    public static void GuardarPuestoOperativo(int idUsuario, int? idPuesto)
    {
        using var cnn = Abrir();
        if (!ColExiste(cnn, "Usuarios", "IdPuestoOperativo"))
            throw new InvalidOperationException("La migración de puestos operativos no está aplicada todavía.");
        using var cmd = new SqlCommand("UPDATE dbo.Usuarios SET IdPuestoOperativo = @p WHERE IdUsuario = @id", cnn);
        // A null position clears the assignment in the database.
        cmd.Parameters.AddWithValue("@p", (object?)idPuesto ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", idUsuario);
        cmd.ExecuteNonQuery();
    }

    public static void GuardarUsuarioMesero(int idUsuario, bool esMesero, string? pin)
    {
        using var cnn = Abrir();
        using var tx  = cnn.BeginTransaction();
        try
        {
            // Sin el modelo V246 (p.ej. un cliente ya desplegado con un servidor viejo) hay que
            // fallar EXPLÍCITO: el UPDATE sobre una columna que no existe daría un "Invalid column"
            // crudo, y el cajero no sabría que se trata de la migración pendiente.
            if (!ModeloUsuariosDisponible(cnn, tx))
                throw new InvalidOperationException("El modelo de meseros-usuario no está disponible (migración pendiente).");

            GuardarUsuarioMeseroEnTx(cnn, tx, idUsuario, esMesero, pin);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
        // Caches are cleared only after a successful commit, because the catch rethrows before
        // reaching this line.
        InvalidarCaches();
    }

    /// <summary>
    /// Lo mismo que <see cref="GuardarUsuarioMesero"/>, para varios usuarios a la vez y en una
    /// sola transacción: si uno falla, ninguno del lote queda a medias. Devuelve cuántos se
    /// procesaron.
    /// </summary>
    public static int GuardarUsuariosMeseros(IReadOnlyCollection<int> idsUsuario, bool esMesero,
        int? tiendaParaSinTienda, bool todasParaSinTienda)
    {
        if (idsUsuario is null) throw new ArgumentNullException(nameof(idsUsuario));

        // Se descartan los inválidos y los repetidos antes de abrir nada: un Id 0 o negativo no
        // puede ser un usuario y no queremos hacerle un UPDATE a nadie por error.
        var ids = new List<int>();
        // Ids of zero or less and duplicates are dropped, keeping their first order. For example,
        // {5, 0, 5, 7} becomes [5, 7] and the method returns 2.
        foreach (var id in idsUsuario) if (id > 0 && !ids.Contains(id)) ids.Add(id);
        if (ids.Count == 0) return 0;

        using var cnn = Abrir();
        using var tx  = cnn.BeginTransaction();
        try
        {
            int n = GuardarUsuariosMeserosEnTx(cnn, tx, ids, esMesero, tiendaParaSinTienda, todasParaSinTienda);
            tx.Commit();
            // Caches are cleared only after the commit succeeds.
            InvalidarCaches();
            return n;
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// La misma operación que <see cref="GuardarUsuariosMeseros(IReadOnlyCollection{int},bool,int?,bool)"/>, pero
    /// DENTRO de una transacción que ya tiene el que llama.
    /// </summary>
    internal static int GuardarUsuariosMeserosEnTx(SqlConnection cnn, SqlTransaction tx,
        IReadOnlyList<int> ids, bool esMesero, int? tiendaParaSinTienda, bool todasParaSinTienda)
    {
        if (!ModeloUsuariosDisponible(cnn, tx))
            throw new InvalidOperationException("El modelo de meseros-usuario no está disponible (migración pendiente).");

        // Las columnas de tienda y de «cualquier tienda» llegaron en migraciones propias: se
        // revisan antes de escribir en ellas.
        bool hayColEsMesero;
        bool hayColTodas;
        // Both columns are read in one round trip: the first flag covers IdTienda, the second
        // MeseroTodasTiendas.
        using (var cmdCol = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.Usuarios','IdTienda') IS NULL THEN 0 ELSE 1 END, " +
            "CASE WHEN COL_LENGTH('dbo.Usuarios','MeseroTodasTiendas') IS NULL THEN 0 ELSE 1 END", cnn, tx))
        using (var rCol = cmdCol.ExecuteReader())
        {
            rCol.Read();
            hayColEsMesero = rCol.GetInt32(0) == 1;
            hayColTodas = rCol.GetInt32(1) == 1;
        }

        // Pedir «cualquier tienda» sin la columna se rechaza antes de tocar nada.
        if (esMesero && todasParaSinTienda && !hayColTodas)
            throw new InvalidOperationException(
                "La base todavía no tiene la casilla «Disponible en cualquier tienda» (migración 1.9.320.76 pendiente): elija una tienda.");

        int conFecha = 0;

        foreach (int idUsuario in ids)
        {
            // Marca o desmarca al usuario, su rol y su ficha de mesero.
            GuardarUsuarioMeseroEnTx(cnn, tx, idUsuario, esMesero, pin: null);
            conFecha++;

            if (esMesero)
            {
                if (hayColEsMesero)
                {
                    // Sólo se asigna a quien no tiene tienda ni la casilla de cualquier tienda;
                    // un mesero que ya traía tienda NO se mueve.
                    string condLab = "IdUsuario = @u AND IdTienda IS NULL"
                        + (hayColTodas ? " AND ISNULL(MeseroTodasTiendas,0) = 0" : "");

                    // When the any-store option is chosen, tiendaParaSinTienda is ignored.
                    if (todasParaSinTienda)
                    {
                        using var cmdLab = new SqlCommand(
                            "UPDATE dbo.Usuarios SET MeseroTodasTiendas = 1 WHERE " + condLab, cnn, tx);
                        cmdLab.Parameters.AddWithValue("@u", idUsuario);
                        cmdLab.ExecuteNonQuery();
                    }
                    else if (tiendaParaSinTienda is > 0)
                    {
                        using var cmdLab = new SqlCommand(
                            "UPDATE dbo.Usuarios SET IdTienda = @t WHERE " + condLab, cnn, tx);
                        cmdLab.Parameters.AddWithValue("@t", tiendaParaSinTienda.Value);
                        cmdLab.Parameters.AddWithValue("@u", idUsuario);
                        cmdLab.ExecuteNonQuery();
                    }
                }
            }
        }

        // Every id in the list is counted, whether or not it got a store.
        return conFecha;
    }

    private static void GuardarUsuarioMeseroEnTx(SqlConnection cnn, SqlTransaction tx, int idUsuario, bool esMesero, string? pin)
    {
        // `Meseros.Codigo` queda congelado: el PIN único vive en `Usuarios.PinRestaurante`.
        if (pin is null)
        {
            using var cmd = new SqlCommand(
                "UPDATE dbo.Usuarios SET EsMesero = @e WHERE IdUsuario = @id", cnn, tx);
            cmd.Parameters.AddWithValue("@e", esMesero);
            cmd.Parameters.AddWithValue("@id", idUsuario);
            cmd.ExecuteNonQuery();
        }
        else
        {
            string pinTrim = pin.Trim();
            using var cmd = new SqlCommand(
                "UPDATE dbo.Usuarios SET EsMesero = @e, PinRestaurante = @p WHERE IdUsuario = @id", cnn, tx);
            cmd.Parameters.AddWithValue("@e", esMesero);
            cmd.Parameters.AddWithValue("@p", string.IsNullOrEmpty(pinTrim) ? (object)DBNull.Value : pinTrim);
            cmd.Parameters.AddWithValue("@id", idUsuario);
            cmd.ExecuteNonQuery();
        }

        AsegurarRolMesero(cnn, tx, idUsuario, esMesero);

        if (esMesero)
        {
            // This creates or reactivates the waiter row, with its name copied from the user. For
            // an id with no user row, the INSERT ... SELECT adds nothing.
            using var cmd = new SqlCommand(@"
IF EXISTS (SELECT 1 FROM dbo.Meseros WHERE IdUsuario = @id)
    UPDATE dbo.Meseros SET Nombre = (SELECT Nombre FROM dbo.Usuarios WHERE IdUsuario = @id), Activo = 1 WHERE IdUsuario = @id;
ELSE
    INSERT INTO dbo.Meseros (Nombre, Apellidos, Activo, IdUsuario)
    SELECT Nombre, '', 1, IdUsuario FROM dbo.Usuarios WHERE IdUsuario = @id;", cnn, tx);
            cmd.Parameters.AddWithValue("@id", idUsuario);
            cmd.ExecuteNonQuery();
        }
        else
        {
            // Unmarking deactivates every waiter row for the user and keeps them for history.
            using var cmd = new SqlCommand("UPDATE dbo.Meseros SET Activo = 0 WHERE IdUsuario = @id", cnn, tx);
            cmd.Parameters.AddWithValue("@id", idUsuario);
            cmd.ExecuteNonQuery();
        }
    }

    internal static void AsegurarRolMesero(SqlConnection cnn, SqlTransaction tx, int idUsuario, bool asignar)
    {
        // Sin las tablas de roles no hay nada que asignar.
        using (var cmdT = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID('dbo.Roles','U') IS NOT NULL AND OBJECT_ID('dbo.UsuariosRoles','U') IS NOT NULL THEN 1 ELSE 0 END", cnn, tx))
            if (Convert.ToInt32(cmdT.ExecuteScalar() ?? 0) != 1) return;

        // El rol del mesero se busca por Clave cuando la columna existe; en una base que aún no
        // la tiene (V562) se busca por Nombre.
        bool tieneClave;
        using (var cmdC = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.Roles','Clave') IS NULL THEN 0 ELSE 1 END;", cnn, tx))
            tieneClave = Convert.ToInt32(cmdC.ExecuteScalar() ?? 0) == 1;

        // This subquery gives the lowest IdRol whose effective key matches MESERO under
        // Latin1_General_CI_AI, so "mesero", "Mesero" and "MESERO" all resolve to the same role.
        // It is spliced into the SQL twice, before and after the optional insert.
        string clienteValido = $"(SELECT TOP 1 r.IdRol FROM dbo.Roles r WHERE {IxriZo.Security.Roles.SqlClaveEfectiva("r", tieneClave)} COLLATE Latin1_General_CI_AI = N'MESERO' ORDER BY r.IdRol)";

        if (asignar)
        {
            // With a Clave column the INSERT goes through sp_executesql so the batch compiles even
            // where the column does not exist; without it only Nombre is written. The doubled
            // quotes are the escaping needed inside the N'...' literal.
            string bloqueNuevo = tieneClave
                ? "EXEC sp_executesql N'INSERT INTO dbo.Roles (Nombre, Clave) VALUES (N''Mesero'', N''MESERO'')';"
                : "INSERT INTO dbo.Roles (Nombre) VALUES (N'Mesero');";
            // The role is looked up first and created only when missing, then looked up again by
            // the same accent- and case-insensitive key, so a role stored as "Mesero" or "MESERO"
            // is reused instead of duplicated. The link row is inserted only if it is not already
            // there, so calling this twice for the same user leaves exactly one link.
            using var cmdR = new SqlCommand($@"
DECLARE @idRol INT = {clienteValido};
IF @idRol IS NULL
BEGIN
    {bloqueNuevo}
    SET @idRol = {clienteValido};
END
IF @idRol IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.UsuariosRoles WHERE IdUsuario = @id AND IdRol = @idRol)
    INSERT INTO dbo.UsuariosRoles (IdUsuario, IdRol) VALUES (@id, @idRol);", cnn, tx);
            cmdR.Parameters.AddWithValue("@id", idUsuario);
            cmdR.ExecuteNonQuery();
        }
        else
        {
            // Removing the role only deletes this user's link row. The role itself stays in place
            // for other users, and nothing happens when no such role exists.
            using var cmdR = new SqlCommand(@"
DECLARE @idRol INT = " + clienteValido + @";
IF @idRol IS NOT NULL
    DELETE FROM dbo.UsuariosRoles WHERE IdUsuario = @id AND IdRol = @idRol;", cnn, tx);
            cmdR.Parameters.AddWithValue("@id", idUsuario);
            cmdR.ExecuteNonQuery();
        }
    }
}
