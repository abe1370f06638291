using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Restaurante;

namespace IxriZo.Restaurante;

/// <summary>
/// Acceso a datos del ruteo de impresión por consumo: puntos, reglas por categoría, excepciones
/// por artículo y puntos para las cuentas.
///
/// Tres reglas de diseño (explican algunas formas raras de este archivo):
///
/// 1) CERO MIGRACIONES. Estas tablas — <c>PuntosImpresion</c>, <c>PuntosImpresionCategorias</c>,
///    <c>ArticulosPuntoImpresionCaja</c>, <c>PuntosImpresionCuenta</c> — las crean las migraciones
///    V390/V555. Pero PUEDE pasar que la base de una sucursal todavía no esté al día: entonces TODA
///    consulta comprueba ANTES si existe lo que va a usar con <c>OBJECT_ID</c> /
///    <c>COL_LENGTH</c>. Las lecturas devuelven una configuración vacía si falta; los guardados
///    avisan con un error legible. Nunca se crea una tabla desde este archivo.
///
/// 2) MISMA CONEXIÓN, MISMA TRANSACCIÓN. Guardar la tabla de ruteo, por separado, en otra
///    conexión dejaría registros huérfanos ante un error o un segundo clic de Guardar. Por eso
///    este repositorio trabaja SIEMPRE con la conexión y la transacción que le pasa la pantalla.
///
/// 3) SIN CACHÉ, en separado. <see cref="Cargar"/> es una lectura pura sobre la conexión/
///    transacción que recibe. El caché es OTRO método, <see cref="CargarCacheado"/>, que abre y
///    cierra su propia conexión; <see cref="InvalidarCache"/> lo descarta.
/// </summary>
internal static class RuteoImpresionRepo
{
    /// <summary>
    /// Caché de la CONFIG COMPLETA de ruteo (las 4 tablas juntas) para <see cref="CargarCacheado"/>:
    /// vale hasta <c>_cacheHasta</c> o hasta <see cref="InvalidarCache"/>. Es local a este proceso.
    /// </summary>
    // Candado propio (no se bloquea sobre _cache: el método reasigna las referencias).
    private static readonly object _candado = new();
    private static ConfigRuteo? _cache;
    private static DateTime _cacheHasta = DateTime.MinValue;

    /// <summary>
    /// Carga la config completa de ruteo, sin caché, sobre la conexión/transacción recibida.
    /// Si la base no tiene la tabla de puntos devuelve <see cref="ConfigRuteo.Vacia"/>; las
    /// demás tablas que falten se leen como vacías.
    /// </summary>
    public static ConfigRuteo Cargar(SqlConnection cnn, SqlTransaction? tx = null)
    {
        // ¿Las migraciones V390/V555 ya corrieron en esta base? Hay que consultar ANTES de leer:
        // sobre tablas que no existen el error de SQL no es una lectura vacía, es una excepción.
        bool ruteo;
        bool categorias;
        bool categoriasConCaja;
        bool porArticuloCaja;
        bool cuenta;
        using (var cmdSoporte = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.PuntosImpresion','U') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN OBJECT_ID('dbo.PuntosImpresionCategorias','U') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.PuntosImpresionCategorias','IdCaja') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN OBJECT_ID('dbo.ArticulosPuntoImpresionCaja','U') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN OBJECT_ID('dbo.PuntosImpresionCuenta','U') IS NULL THEN 0 ELSE 1 END;", cnn, tx))
        using (var rs = cmdSoporte.ExecuteReader())
        {
            rs.Read();
            ruteo = rs.GetInt32(0) == 1;
            categorias = rs.GetInt32(1) == 1;
            categoriasConCaja = rs.GetInt32(2) == 1;
            porArticuloCaja = rs.GetInt32(3) == 1;
            cuenta = rs.GetInt32(4) == 1;
        }
        // Returns before any table is read, so none of the other flags matter when PuntosImpresion
        // is missing.
        if (!ruteo) return ConfigRuteo.Vacia;   // Base sin migrar: el impreso va por la impresora por defecto de siempre.

        // Puntos (nombre + impresora + activo) en una sola lectura.
        var activos = new HashSet<int>();
        var nombres = new Dictionary<int, string>();
        var impresoras = new Dictionary<int, string>();
        using (var cmd = new SqlCommand(
            @"SELECT IdPuntoImpresion, Nombre, Impresora, CAST(ISNULL(Activo, 0) AS BIT) AS Activo
              FROM dbo.PuntosImpresion", cnn, tx))
        using (var rs = cmd.ExecuteReader())
            while (rs.Read())
            {
                int idPunto = Convert.ToInt32(rs["IdPuntoImpresion"]);
                nombres[idPunto] = rs["Nombre"]?.ToString() ?? string.Empty;
                impresoras[idPunto] = rs["Impresora"]?.ToString() ?? string.Empty;
                if (Convert.ToBoolean(rs["Activo"])) activos.Add(idPunto);
            }

        // Reglas por categoría. Si falta la columna IdCaja, la consulta arma el NULL AS IdCaja a
        // mano (la regla queda universal, comportamiento de la V390).
        var reglas = new List<ReglaRuteo>();
        if (categorias)
        {
            // Without the IdCaja column the query still yields a column named IdCaja (always
            // NULL), so the loop below can read rs["IdCaja"] the same way on both schemas.
            string colCaja = categoriasConCaja ? "IdCaja" : "CAST(NULL AS INT) AS IdCaja";
            using var cmd = new SqlCommand(
                $"SELECT IdPuntoImpresion, IdCategoria, {colCaja} FROM dbo.PuntosImpresionCategorias", cnn, tx);
            using var rs = cmd.ExecuteReader();
            while (rs.Read())
            {
                // A NULL IdCaja means the rule applies to every register.
                int? idCaja = rs["IdCaja"] is DBNull ? null : Convert.ToInt32(rs["IdCaja"]);
                reglas.Add(new ReglaRuteo(
                    Convert.ToInt32(rs["IdPuntoImpresion"]),
                    Convert.ToInt32(rs["IdCategoria"]),
                    idCaja,
                    true));
            }
        }

        // Excepciones por artículo.
        var armadasPorArticulo = new Dictionary<int, IReadOnlyDictionary<int, int>>();
        if (porArticuloCaja)
        {
            var construido = new Dictionary<int, Dictionary<int, int>>();
            using (var cmd = new SqlCommand(
                "SELECT IdArticulo, IdCaja, IdPuntoImpresion FROM dbo.ArticulosPuntoImpresionCaja",
                cnn, tx))
            using (var rs = cmd.ExecuteReader())
                while (rs.Read())
                {
                    int idArt = Convert.ToInt32(rs["IdArticulo"]);
                    if (!construido.TryGetValue(idArt, out var porCaja))
                        construido[idArt] = porCaja = new Dictionary<int, int>();
                    // A repeated (article, register) pair overwrites the earlier row, so the last
                    // row read wins for that register.
                    porCaja[Convert.ToInt32(rs["IdCaja"])] = Convert.ToInt32(rs["IdPuntoImpresion"]);
                }
            // Copies the mutable inner dictionaries into the read-only shape that ConfigRuteo
            // takes; the inner dictionaries are the same instances, not copies.
            foreach (var kv in construido)
                armadasPorArticulo[kv.Key] = kv.Value;
        }

        // Punto para las cuentas.
        var cuentaAsig = new List<AsignacionCuenta>();
        if (cuenta)
        {
            using var cmd = new SqlCommand(
                "SELECT IdCaja, IdPuntoImpresion FROM dbo.PuntosImpresionCuenta", cnn, tx);
            using var rs = cmd.ExecuteReader();
            while (rs.Read())
                cuentaAsig.Add(new AsignacionCuenta(
                    rs["IdCaja"] is DBNull ? null : Convert.ToInt32(rs["IdCaja"]),
                    Convert.ToInt32(rs["IdPuntoImpresion"])));
        }

        // The support flags travel along with the data so callers can tell "table missing" apart
        // from "table empty".
        return new ConfigRuteo(reglas, activos, nombres, categoriasConCaja, armadasPorArticulo, cuentaAsig,
            porArticuloCaja, cuenta, impresoras);
    }

    /// <summary>
    /// <see cref="Cargar"/> con caché: abre y cierra su propia conexión con <paramref name="abrir"/>
    /// y guarda el resultado durante <paramref name="vida"/> (o hasta <see cref="InvalidarCache"/>).
    /// </summary>
    public static ConfigRuteo CargarCacheado(Func<SqlConnection> abrir, TimeSpan vida)
    {
        // The lock is held only to read and write the two fields, never during the database read,
        // so two threads that both miss can both call Cargar; the last one to finish wins the
        // cache.
        lock (_candado)
            if (_cache is not null && DateTime.UtcNow < _cacheHasta)
                return _cache;
        ConfigRuteo cfg;
        using (var cnn = abrir())
            cfg = Cargar(cnn);
        // The expiry is computed after the read, so a slow Cargar does not shorten the lifetime;
        // with vida = 5 minutes the entry is valid until five minutes after it was stored.
        lock (_candado) { _cache = cfg; _cacheHasta = DateTime.UtcNow + vida; }
        return cfg;
    }

    /// <summary>Descarta el caché en proceso: la próxima <see cref="CargarCacheado"/> vuelve a leer la base.</summary>
    public static void InvalidarCache()
    {
        lock (_candado)
        {
            _cache = null;
            _cacheHasta = DateTime.MinValue;
        }
    }

    /// <summary>Guarda los cambios de la grilla contra una transacción ya abierta por la pantalla.</summary>
    public static void GuardarCambios(
        SqlConnection cnn, SqlTransaction tx,
        int idPunto,
        IEnumerable<(int IdCategoria, int? IdCaja)> agregar,
        IEnumerable<(int IdCategoria, int? IdCaja)> quitar)
    {
        // ¿Tiene la base la columna IdCaja? Sin ella no se puede representar una regla de una sola
        // caja: no se fuerza el cambio a "todas" en silencio (sería escribir algo distinto a lo
        // que el catalogador eligió).
        bool categoriasConCaja;
        using (var cmd = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.PuntosImpresionCategorias','IdCaja') IS NULL THEN 0 ELSE 1 END",
            cnn, tx))
            categoriasConCaja = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;

        // DELETE/UPSERT con los DOS significados de "caja sin valor" en T-SQL:
        //   - @caja NO nulo y comparado con '=' (quitar UNA regla de UNA caja).
        //   - @caja NULO y comparado con IS NULL (quitar la regla de TODAS las cajas).
        // Mezclar '=' con un NULL real siempre falla y el quitar dejaría la regla intacta.
        string whereCaja = categoriasConCaja
            ? "IdPuntoImpresion = @p AND IdCategoria = @c AND (IdCaja = @caja OR (@caja IS NULL AND IdCaja IS NULL))"
            : "IdPuntoImpresion = @p AND IdCategoria = @c";

        // Removals run before additions, so a batch that removes and re-adds the same rule ends
        // with the rule present.
        foreach (var (idCategoria, idCaja) in quitar)
        {
            // Sobre una base SIN IdCaja las reglas por caja no existen: no hay nada que quitar.
            if (idCaja.HasValue && !categoriasConCaja) continue;
            using var cmd = new SqlCommand(
                $"DELETE dbo.PuntosImpresionCategorias WHERE {whereCaja}", cnn, tx);
            Parametros(cmd, idPunto, idCategoria, idCaja, categoriasConCaja);
            cmd.ExecuteNonQuery();
        }

        foreach (var (idCategoria, idCaja) in agregar)
        {
            // El "ya existe" se comprueba en la misma sentencia del INSERT: un doble clic sobre
            // la misma celda no duplica la regla.
            if (idCaja.HasValue && !categoriasConCaja)
                throw new InvalidOperationException(
                    "Esta base todavía no puede guardar puntos de impresión por caja (le falta la columna " +
                    "PuntosImpresionCategorias.IdCaja de la migración V390). Actualice la base desde " +
                    "Administración → Verificar/Reparar tablas, o guarde la regla para todas las cajas.");

            string sql = categoriasConCaja
                ? $@"IF NOT EXISTS (SELECT 1 FROM dbo.PuntosImpresionCategorias WHERE {whereCaja})
                         INSERT INTO dbo.PuntosImpresionCategorias (IdPuntoImpresion, IdCategoria, IdCaja)
                         VALUES (@p, @c, @caja);"
                : $@"IF NOT EXISTS (SELECT 1 FROM dbo.PuntosImpresionCategorias WHERE {whereCaja})
                         INSERT INTO dbo.PuntosImpresionCategorias (IdPuntoImpresion, IdCategoria)
                         VALUES (@p, @c);";
            using var cmd = new SqlCommand(sql, cnn, tx);
            Parametros(cmd, idPunto, idCategoria, idCaja, categoriasConCaja);
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SqlException ex) when (ex.Number is 2601 or 2627)
            {
                // Otro guardado insertó la misma regla entre el IF NOT EXISTS y el INSERT:
                // la regla ya está, no es un error.
            }
        }
    }

    private static void Parametros(SqlCommand cmd, int idPunto, int idCategoria, int? idCaja, bool hayCaja)
    {
        cmd.Parameters.Add(new SqlParameter("@p", SqlDbType.Int) { Value = idPunto });
        cmd.Parameters.Add(new SqlParameter("@c", SqlDbType.Int) { Value = idCategoria });
        // @caja is added only when the column exists, because whereCaja and the INSERT reference
        // it only in that case.
        if (hayCaja)
            cmd.Parameters.Add(new SqlParameter("@caja", SqlDbType.Int) { Value = (object?)idCaja ?? DBNull.Value });
    }

    /// <summary>
    /// Guarda las excepciones por artículo/caja. Cada cambio es un DELETE o un UPSERT
    /// (UPDATE + INSERT): el alta de una excepción la dispara un clic en una celda de la grilla y
    /// dos fuentes de Guardar pueden correr seguidas, y un INSERT "a secas" ahí fallaría por la PK.
    /// Un <see cref="CambioForzado.IdPunto"/> null revierte el artículo a la regla por categoría.
    /// </summary>
    public static void GuardarForzados(SqlConnection cnn, SqlTransaction tx, IEnumerable<CambioForzado> cambios)
    {
        bool porArticuloCaja;
        bool columnaForzado;
        using (var cmdSoporte = new SqlCommand(
            @"SELECT CASE WHEN OBJECT_ID('dbo.ArticulosPuntoImpresionCaja','U') IS NULL THEN 0 ELSE 1 END,
                     CASE WHEN COL_LENGTH('dbo.Articulos','IdPuntoImpresion') IS NULL THEN 0 ELSE 1 END;", cnn, tx))
        using (var rs = cmdSoporte.ExecuteReader())
        {
            rs.Read();
            porArticuloCaja = rs.GetInt32(0) == 1;
            columnaForzado = rs.GetInt32(1) == 1;
        }

        foreach (var c in cambios)
        {
            // A change with no register goes to the per-article column in Articulos (NULL clears
            // it); a change with a register goes to the per-register table.
            if (!c.IdCaja.HasValue)
            {
                if (!columnaForzado)
                    throw new InvalidOperationException(
                        "Esta base todavía no puede guardar el punto forzado de un artículo (le falta la columna " +
                        "Articulos.IdPuntoImpresion del módulo de restaurante). Actualice la base desde " +
                        "Administración → Verificar/Reparar tablas.");
                using var cmd = new SqlCommand(
                    "UPDATE dbo.Articulos SET IdPuntoImpresion = @p WHERE IdArticulo = @a", cnn, tx);
                cmd.Parameters.Add(new SqlParameter("@p", SqlDbType.Int) { Value = (object?)c.IdPunto ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@a", SqlDbType.Int) { Value = c.IdArticulo });
                cmd.ExecuteNonQuery();
            }
            else
            {
                if (!porArticuloCaja)
                    throw new InvalidOperationException(
                        "Esta base todavía no puede guardar el punto forzado POR CAJA (le falta la tabla " +
                        "ArticulosPuntoImpresionCaja de la migración V555). Actualice la base desde " +
                        "Administración → Verificar/Reparar tablas, o fuerce el artículo para todas las cajas.");
                // A null point for a specific register deletes that exception, so the article
                // falls back to the global or category rule for that register.
                if (!c.IdPunto.HasValue)
                {
                    using var cmd = new SqlCommand(
                        "DELETE dbo.ArticulosPuntoImpresionCaja WHERE IdArticulo = @a AND IdCaja = @c",
                        cnn, tx);
                    cmd.Parameters.Add(new SqlParameter("@a", SqlDbType.Int) { Value = c.IdArticulo });
                    cmd.Parameters.Add(new SqlParameter("@c", SqlDbType.Int) { Value = c.IdCaja.Value });
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    Upsert(cnn, tx, @"
UPDATE dbo.ArticulosPuntoImpresionCaja SET IdPuntoImpresion = @p WHERE IdArticulo = @a AND IdCaja = @c;
IF @@ROWCOUNT = 0
    INSERT INTO dbo.ArticulosPuntoImpresionCaja (IdArticulo, IdCaja, IdPuntoImpresion) VALUES (@a, @c, @p);",
                        cmd =>
                        {
                            cmd.Parameters.Add(new SqlParameter("@a", SqlDbType.Int) { Value = c.IdArticulo });
                            cmd.Parameters.Add(new SqlParameter("@c", SqlDbType.Int) { Value = c.IdCaja.Value });
                            // IdPunto is known to have a value here because of the branch above.
                            cmd.Parameters.Add(new SqlParameter("@p", SqlDbType.Int) { Value = c.IdPunto!.Value });
                        });
                }
            }
        }
    }

    /// <summary>
    /// Guarda qué punto imprime la cuenta: una fila global (IdCaja null) y/o una por caja.
    /// </summary>
    public static void GuardarCuenta(SqlConnection cnn, SqlTransaction tx,
        IEnumerable<(int? IdCaja, int? IdPunto)> cambios)
    {
        using (var cmdSoporte = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID('dbo.PuntosImpresionCuenta','U') IS NULL THEN 0 ELSE 1 END", cnn, tx))
            if (Convert.ToInt32(cmdSoporte.ExecuteScalar() ?? 0) != 1)
                throw new InvalidOperationException(
                    "Esta base todavía no puede guardar qué punto imprime la cuenta (le falta la tabla " +
                    "PuntosImpresionCuenta de la migración V555). Actualice la base desde " +
                    "Administración → Verificar/Reparar tablas.");

        foreach (var (caja, punto) in cambios)
        {
            // A null point removes the assignment; with a null register this deletes the
            // all-registers row.
            if (!punto.HasValue)
            {
                // WHERE con NULL y '=' nunca encuentra la fila NULL: por eso IS NULL.
                using var cmd = new SqlCommand(
                    "DELETE dbo.PuntosImpresionCuenta WHERE (IdCaja = @c OR (@c IS NULL AND IdCaja IS NULL))",
                    cnn, tx);
                cmd.Parameters.Add(new SqlParameter("@c", SqlDbType.Int) { Value = (object?)caja ?? DBNull.Value });
                cmd.ExecuteNonQuery();
            }
            else
            {
                Upsert(cnn, tx, @"
UPDATE dbo.PuntosImpresionCuenta SET IdPuntoImpresion = @p WHERE (IdCaja = @c OR (@c IS NULL AND IdCaja IS NULL));
IF @@ROWCOUNT = 0
    INSERT INTO dbo.PuntosImpresionCuenta (IdCaja, IdPuntoImpresion) VALUES (@c, @p);",
                    cmd =>
                    {
                        cmd.Parameters.Add(new SqlParameter("@c", SqlDbType.Int) { Value = (object?)caja ?? DBNull.Value });
                        cmd.Parameters.Add(new SqlParameter("@p", SqlDbType.Int) { Value = punto!.Value });
                    });
            }
        }
    }

    /// <summary>
    /// Upsert reintentable. El UPDATE + IF @@ROWCOUNT = 0 + INSERT tiene una carrera: dos
    /// guardados casi a la vez, los dos ven rowcount 0 y el segundo INSERT choca con la PK
    /// (2627) o con un índice único (2601). Reintentar una vez sobre el que "llegó tarde" hace
    /// que esta vez gane el UPDATE. La transacción sigue usable tras el error de una sentencia
    /// (XACT_ABORT OFF).
    /// </summary>
    private static void Upsert(SqlConnection cnn, SqlTransaction tx, string sql, Action<SqlCommand> parametros)
    {
        // Two attempts at most: the filter lets a 2601/2627 through to the caller on the second
        // try, so a conflict that keeps repeating surfaces instead of looping forever.
        for (int intento = 1; ; intento++)
        {
            using var cmd = new SqlCommand(sql, cnn, tx);
            parametros(cmd);
            try
            {
                cmd.ExecuteNonQuery();
                return;
            }
            catch (SqlException ex) when ((ex.Number == 2601 || ex.Number == 2627) && intento < 2)
            {
                // Ganó el otro guardado: se reintenta para que esta vez gane el UPDATE.
            }
        }
    }

    /// <summary>
    /// La impresora para la CUENTA de <paramref name="idCaja"/>: la del punto asignado a la
    /// cuenta (el de esta caja o el de todas) si tiene impresora; si no, la impresora de tickets
    /// de la propia caja. Un punto sin impresora no es destino válido. <c>Motivo</c> explica la
    /// elección; sin ninguna impresora devuelve <c>(null, "")</c>.
    /// </summary>
    public static (string? Impresora, string Motivo) ImpresoraCuenta(
        ConfigRuteo cfg, int? idCaja, Func<string> impresoraTicketsDeLaCaja)
    {
        // PuntoCuenta receives the active points, so an assignment to an inactive point is not
        // expected to count here.
        int? punto = RuteoImpresion.PuntoCuenta(idCaja, cfg.Cuenta, cfg.PuntosActivos);
        if (punto is int idPunto
            && cfg.ImpresorasPunto.TryGetValue(idPunto, out var impresora) && !string.IsNullOrWhiteSpace(impresora))
        {
            // Reports "esta caja" only when a row for this exact register points at the chosen
            // point; otherwise the choice came from the all-registers row.
            bool deEstaCaja = false;
            foreach (var asignacion in cfg.Cuenta)
                if (asignacion.IdCaja == idCaja && idCaja.HasValue && asignacion.IdPuntoImpresion == idPunto)
                    deEstaCaja = true;
            // An unnamed point shows as "Punto 7" for id 7.
            string nombre = cfg.NombresPunto.TryGetValue(idPunto, out var n) && n.Length > 0 ? n : $"Punto {idPunto}";
            return (impresora.Trim(), "punto «" + nombre + "», asignado a " + (deEstaCaja ? "esta caja" : "todas las cajas"));
        }

        // The delegate is called only when no point printer was usable, so the register's ticket
        // printer is looked up only when needed.
        string tickets = impresoraTicketsDeLaCaja();
        if (!string.IsNullOrWhiteSpace(tickets))
            return (tickets.Trim(), punto.HasValue
                ? $"la impresora de tickets de esta caja: el punto {punto.Value} asignado a la cuenta no tiene impresora"
                : "la impresora de tickets de esta caja: ningún punto tiene asignada la cuenta");
        // Returns (null, "") when neither the point nor the register has a non-blank printer name.
        return (null, string.Empty);
    }

    /// <summary>
    /// Catálogo de artículos + punto forzado para la grilla: los activos, y también los
    /// inactivos que tienen un punto forzado (global o por caja).
    /// </summary>
    public static DataTable ArticulosParaForzar(SqlConnection cnn, out bool hayColumnaForzado,
        SqlTransaction? tx = null)
    {
        // La columna IdPuntoImpresion, el flag Activo y la tabla de categorías pueden faltar en
        // bases sin el módulo de restaurante: se comprueban antes de armar la consulta.
        bool columnaForzado, hayActivo, hayCategorias, porArticuloCaja;
        using (var cmdSoporte = new SqlCommand(
            @"SELECT CASE WHEN COL_LENGTH('dbo.Articulos','IdPuntoImpresion') IS NULL THEN 0 ELSE 1 END,
                     CASE WHEN COL_LENGTH('dbo.Articulos','Activo') IS NULL THEN 0 ELSE 1 END,
                     CASE WHEN COL_LENGTH('dbo.Categorias','IdCategoria') IS NOT NULL
                           AND COL_LENGTH('dbo.Categorias','Nombre') IS NOT NULL THEN 1 ELSE 0 END,
                     CASE WHEN OBJECT_ID('dbo.ArticulosPuntoImpresionCaja','U') IS NULL THEN 0 ELSE 1 END;",
            cnn, tx))
        using (var rs = cmdSoporte.ExecuteReader())
        {
            rs.Read();
            columnaForzado = rs.GetInt32(0) == 1;
            hayActivo = rs.GetInt32(1) == 1;
            hayCategorias = rs.GetInt32(2) == 1;
            porArticuloCaja = rs.GetInt32(3) == 1;
        }
        hayColumnaForzado = columnaForzado;
        string colForz = columnaForzado ? "a.IdPuntoImpresion" : "CAST(NULL AS INT)";
        // A NULL Activo counts as active, as does every article when the column does not exist.
        string colActivo = hayActivo ? "CAST(ISNULL(a.Activo, 1) AS BIT)" : "CAST(1 AS BIT)";
        string colCat = hayCategorias ? "ISNULL(cat.Nombre, N'')" : "CAST(N'' AS NVARCHAR(100))";
        string joinCat = hayCategorias ? "LEFT JOIN dbo.Categorias cat ON cat.IdCategoria = a.IdCategoria" : string.Empty;

        // Sin columna Activo se lista todo; con ella, los activos más los que tienen un forzado.
        var condiciones = new List<string>();
        if (columnaForzado)
            condiciones.Add("a.IdPuntoImpresion IS NOT NULL");
        if (porArticuloCaja)
            condiciones.Add("EXISTS (SELECT 1 FROM dbo.ArticulosPuntoImpresionCaja x WHERE x.IdArticulo = a.IdArticulo)");
        // Example: with Activo and both exception sources present the filter is "active OR has
        // global point OR has per-register exception"; without the Activo column there is no
        // filter and every article is listed.
        string where = !hayActivo
            ? string.Empty
            : condiciones.Count == 0
                ? "WHERE ISNULL(a.Activo, 1) = 1"
                : "WHERE ISNULL(a.Activo, 1) = 1 OR " + string.Join(" OR ", condiciones);

        using var cmd = new SqlCommand($@"
SELECT a.IdArticulo, a.Clave, a.Nombre, ISNULL(a.IdCategoria, 0) AS IdCategoria,
       {colCat} AS Categoria, {colActivo} AS Activo, {colForz} AS IdPunto
FROM   dbo.Articulos a
{joinCat}
{where}
ORDER  BY a.Nombre;", cnn, tx);
        var dt = new DataTable();
        // Fill opens and closes the connection only if it was closed, so the caller's open
        // connection and transaction stay in use.
        new SqlDataAdapter(cmd).Fill(dt);
        return dt;
    }

    /// <summary>
    /// Categorías para la grilla de asignación: las activas, y también las inactivas que ya
    /// tienen una regla (del punto <paramref name="idPunto"/>, si se indica). Si la tabla no
    /// tiene columna de activo se listan todas.
    /// </summary>
    public static List<CategoriaRuteo> Categorias(SqlConnection cnn, SqlTransaction? tx = null,
        int? idPunto = null)
    {
        // Soporta también bases sin el módulo de restaurante: el activo NO siempre se llama
        // "Activo" (puede estar en minúsculas o en femenino, o directamente no existir → todas
        // cuentan como activas).
        bool categoriasOk, restauranteOk;
        string? colActivo;
        using (var cmdSoporte = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.Categorias','IdCategoria') IS NOT NULL
             AND COL_LENGTH('dbo.Categorias','Nombre') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN OBJECT_ID('dbo.PuntosImpresionCategorias','U') IS NULL THEN 0 ELSE 1 END,
       (SELECT TOP 1 name FROM sys.columns
        WHERE object_id = OBJECT_ID('dbo.Categorias') AND name IN ('Activo','activo','Activa','activa'));", cnn, tx))
        using (var rsSoporte = cmdSoporte.ExecuteReader())
        {
            rsSoporte.Read();
            categoriasOk = rsSoporte.GetInt32(0) == 1;
            restauranteOk = rsSoporte.GetInt32(1) == 1;
            // The column name comes from sys.columns and is limited by the IN list to four fixed
            // spellings before being put in brackets into the SQL below.
            colActivo = rsSoporte.IsDBNull(2) ? null : rsSoporte.GetString(2);
        }
        var lista = new List<CategoriaRuteo>();
        if (!categoriasOk) return lista;

        // Las inactivas entran igual si ya tienen una regla (sin tabla de reglas, ninguna la tiene).
        string conRegla = !restauranteOk
            ? string.Empty
            : idPunto.HasValue
                ? " OR EXISTS (SELECT 1 FROM dbo.PuntosImpresionCategorias pic WHERE pic.IdCategoria = c.IdCategoria AND pic.IdPuntoImpresion = @p)"
                : " OR EXISTS (SELECT 1 FROM dbo.PuntosImpresionCategorias pic WHERE pic.IdCategoria = c.IdCategoria)";
        // Without an activity column there is no WHERE, so every category is listed and the rule
        // filter is not needed.
        string where = colActivo != null
            ? "WHERE ISNULL(c.[" + colActivo + "], 1) = 1" + conRegla
            : string.Empty;
        string exprActiva = colActivo != null ? "CAST(ISNULL(c.[" + colActivo + "], 1) AS BIT)" : "CAST(1 AS BIT)";

        string sql = $@"
SELECT c.IdCategoria, c.Nombre, {exprActiva} AS Activa
FROM   dbo.Categorias c
{where}
ORDER  BY c.Nombre, c.IdCategoria;";

        using var cmd = new SqlCommand(sql, cnn, tx);
        // @p is added only when idPunto has a value, which is also the only case in which conRegla
        // references it.
        if (idPunto.HasValue) cmd.Parameters.Add(new SqlParameter("@p", SqlDbType.Int) { Value = idPunto.Value });
        using var rs = cmd.ExecuteReader();
        var vistos = new HashSet<int>();
        while (rs.Read())
        {
            int id = Convert.ToInt32(rs["IdCategoria"]);
            // Skips a repeated IdCategoria so the grid receives one row per category even if the
            // query returns duplicates.
            if (!vistos.Add(id)) continue;
            lista.Add(new CategoriaRuteo(
                id,
                rs["Nombre"]?.ToString() ?? string.Empty,
                Convert.ToBoolean(rs["Activa"])));
        }
        return lista;
    }

    /// <summary>
    /// Artículos por id (clave, nombre, categoría y punto forzado), para resolver los que no
    /// están en <see cref="ArticulosParaForzar"/>. Ids no positivos se ignoran.
    /// </summary>
    public static System.Collections.Generic.Dictionary<int, ArticuloRuteo> ArticulosPorId(
        SqlConnection cnn, SqlTransaction? tx, System.Collections.Generic.IEnumerable<int> ids)
    {
        var resultado = new System.Collections.Generic.Dictionary<int, ArticuloRuteo>();
        // IN con parámetros reales, en lotes de 500.
        var unicos = ids.Where(i => i > 0).Distinct().OrderBy(i => i).ToList();
        if (unicos.Count == 0) return resultado;

        // Sin la columna del ruteo de impresión (base sin módulo de restaurante) el punto forzado sale NULL.
        bool columna;
        using (var cmdSoporte = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.Articulos','IdPuntoImpresion') IS NULL THEN 0 ELSE 1 END", cnn, tx))
            columna = System.Convert.ToInt32(cmdSoporte.ExecuteScalar() ?? 0) == 1;
        string colForz = columna ? "a.IdPuntoImpresion" : "CAST(NULL AS INT)";

        // Batches of 500 keep each command well below SQL Server's limit of 2100 parameters; 1,234
        // ids run as 500 + 500 + 234.
        for (int i = 0; i < unicos.Count; i += 500)
        {
            var lote = unicos.Skip(i).Take(500).ToList();
            // Parameter names restart at @a0 in each batch because every batch is a new command.
            var parametros = lote.Select((_, k) => "@a" + k.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
            using var cmd = new SqlCommand($@"
SELECT a.IdArticulo, a.Clave, a.Nombre, ISNULL(a.IdCategoria, 0) AS IdCategoria, {colForz} AS IdPunto
FROM   dbo.Articulos a
WHERE  a.IdArticulo IN ({string.Join(", ", parametros)});", cnn, tx);
            for (int k = 0; k < lote.Count; k++)
                cmd.Parameters.Add(new SqlParameter(parametros[k], SqlDbType.Int) { Value = lote[k] });
            using var rs = cmd.ExecuteReader();
            while (rs.Read())
            {
                int id = Convert.ToInt32(rs["IdArticulo"]);
                resultado[id] = new ArticuloRuteo(
                    id,
                    rs["Clave"]?.ToString() ?? string.Empty,
                    rs["Nombre"]?.ToString() ?? string.Empty,
                    Convert.ToInt32(rs["IdCategoria"]),
                    rs["IdPunto"] is System.DBNull ? null : Convert.ToInt32(rs["IdPunto"]));
            }
        }
        return resultado;
    }

    // =========================================================================
    //  Copiar el ruteo de impresión entre cajas
    // =========================================================================
    /// <summary>
    /// Aplica una copia de ruteo de impresión, o nada (<c>false</c>) si la configuración cambió
    /// desde que el operador miró la pantalla: el plan se vuelve a calcular sobre la config
    /// actual y su firma debe coincidir con <paramref name="firmaEsperada"/>. Todo dentro de la
    /// <paramref name="tx"/> recibida.
    /// </summary>
    public static bool CopiarEntreCajas(
        SqlConnection cnn, SqlTransaction tx,
        int cajaOrigen, System.Collections.Generic.IReadOnlyCollection<int> cajasDestino,
        PartesRuteo partes, string firmaEsperada, out PlanCopiaRuteo aplicado)
    {
        // Reloads the configuration inside the same transaction, so the plan is compared and
        // applied against the same data.
        var cfg = Cargar(cnn, tx);
        aplicado = CopiaRuteoCajas.Planear(cajaOrigen, cajasDestino, partes, cfg.Estado, cfg.PuntosActivos,
            null, null);
        // A null expected signature is treated as empty, and the comparison is ordinal, so the
        // signatures must match exactly; on mismatch nothing is written.
        if (!string.Equals(aplicado.Firma, firmaEsperada ?? string.Empty, StringComparison.Ordinal))
            return false;
        AplicarPlan(cnn, tx, aplicado);
        return true;
    }

    /// <summary>
    /// Escribe el plan dentro de la transacción con los mismos guardados de la grilla
    /// (<see cref="GuardarCambios"/> por punto, en orden, <see cref="GuardarForzados"/> y
    /// <see cref="GuardarCuenta"/>).
    /// </summary>
    internal static void AplicarPlan(SqlConnection cnn, SqlTransaction tx, PlanCopiaRuteo plan)
    {
        // Points are processed in ascending id order, so two copies touching the same points write
        // in the same sequence.
        var puntos = plan.ReglasAlta.Select(r => r.IdPuntoImpresion)
            .Concat(plan.ReglasBaja.Select(r => r.IdPuntoImpresion)).Distinct().OrderBy(p => p);
        foreach (int punto in puntos)
            GuardarCambios(cnn, tx, punto,
                plan.ReglasAlta.Where(r => r.IdPuntoImpresion == punto)
                    .Select(r => (r.IdCategoria, r.IdCaja)).ToList(),
                plan.ReglasBaja.Where(r => r.IdPuntoImpresion == punto)
                    .Select(r => (r.IdCategoria, r.IdCaja)).ToList());
        // The forced-point and bill saves are skipped when there is nothing to write, so their
        // schema checks do not throw on a database without those tables when the plan does not
        // need them.
        if (plan.Forzados.Count > 0)
            GuardarForzados(cnn, tx, plan.Forzados.Select(
                f => new CambioForzado(f.IdArticulo, f.IdCaja, f.IdPuntoImpresion)).ToList());
        if (plan.Cuenta.Count > 0)
            GuardarCuenta(cnn, tx, plan.Cuenta.Select(
                c => ((int?)c.IdCaja, (int?)c.IdPuntoImpresion)).ToList());
    }
}
