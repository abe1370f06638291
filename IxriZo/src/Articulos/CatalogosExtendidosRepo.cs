using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Articulos;
using IxriZo.Helpers;

namespace IxriZo.Articulos;

/// <summary>
/// Catálogo de catálogos extendidos ("campos cuando es necesario") y la liga de cada artículo con
/// sus valores — tablas <c>CatalogosExtendidos</c>, <c>CatalogosExtendidosValores</c> y
/// <c>ArticuloCatalogoExtendido</c>. Cada catálogo puede acotarse por un catálogo padre y cada
/// valor por un valor padre.
/// </summary>
public static class CatalogosExtendidosRepo
{
    private const string Origen = "CatalogosExtendidosRepo";
    private const int SegundosDeCache = 60;

    /// <summary>
    /// Caché de catálogos y valores (activos e inactivos), vigente <see cref="SegundosDeCache"/>
    /// segundos. La existencia del esquema solo se recuerda cuando se encontró.
    /// </summary>
    private static IReadOnlyList<CatalogoExt>? _catalogos;
    private static long _catalogosEn;
    private static IReadOnlyList<ValorExt>? _valores;
    private static long _valoresEn;
    private static bool _esquemaDisponible;
    /// <summary>Veces que se leyó la lista de valores — para que las pruebas vean el caché.</summary>
    private static int _lecturasDeValores;

    private static readonly object _lock = new();

    internal static Func<SqlConnection> AbrirConexion { get; set; } = () => SqlConnectionFactory.OpenNew();

    /// <summary>
    /// Escrituras entre cajas: un candado de aplicación por transacción pone en turno los guardados
    /// y borrados de catálogos y valores. El tiempo de espera de abajo debe caber dentro del timeout
    /// de comando.
    /// </summary>
    internal const string RecursoCandado = "IxriZo:CatalogosExtendidos";
    /// <summary>
    /// Mutable so tests can shorten the wait; this is in milliseconds, while CommandTimeout is in
    /// seconds.
    /// </summary>
    internal static int EsperaCandadoMs = 15000;
    internal const string MotivoCandado =
        "En otra caja están guardando catálogos extendidos. Vuelva a guardar en unos segundos.";

    /// <summary>Resultado de guardar cuando otra persona cambió el registro desde que se leyó: no
    /// se escribe nada.</summary>
    public const int CambioDeOtraPersona = -1;

    /// <summary>Descarta la caché; la siguiente lectura vuelve a la base.</summary>
    public static void Invalidar()
    {
        lock (_lock)
        {
            _catalogos = null;
            _valores = null;
        }
    }

    internal static int LecturasDeValores => Volatile.Read(ref _lecturasDeValores);

    /// <summary>Toma el candado de aplicación dentro de la transacción; false si no se concedió.</summary>
    private static bool TomarCandado(SqlConnection cnn, SqlTransaction? trx)
    {
        // With no transaction, the lock owner 'Transaction' cannot be used. The write then
        // proceeds with no serialization between stations.
        if (trx is null) return true; // sin trx no hay candado que guarde nada
        // Resultado: 0 o 1 si se concedió (1 tras esperar); <0 falló — si se ignora el valor de
        // retorno, el guardado sigue adelante sin estar protegido de nada.
        using var cmd = new SqlCommand(
            "DECLARE @rc INT; EXEC @rc = sp_getapplock @Resource = @res, @LockMode = 'Exclusive', " +
            "@LockOwner = 'Transaction', @LockTimeout = @espera; SELECT @rc;", cnn, trx);
        cmd.Parameters.Add("@res", SqlDbType.NVarChar, 255).Value = RecursoCandado;
        // A negative wait is clamped to 0, which means "fail at once if held" rather than the
        // server's meaning of -1, which is to wait forever.
        cmd.Parameters.Add("@espera", SqlDbType.Int).Value = Math.Max(0, EsperaCandadoMs);
        // The command has to outlive the lock wait, otherwise the client times out before the
        // server reports. With the default 15000 ms this gives max(30, 15 + 15) = 30 s; with 60000
        // ms it gives 75 s.
        cmd.CommandTimeout = Math.Max(30, EsperaCandadoMs / 1000 + 15);
        // sp_getapplock returns 0 (granted at once) or 1 (granted after waiting); negative codes
        // mean timeout, cancel, deadlock victim or error. A null scalar maps to -999 so it counts
        // as not granted, and the caller must then write nothing.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? -999) >= 0;
    }

    internal static ResultadoSonda SondearEsquema()
    {
        lock (_lock)
            if (_esquemaDisponible) return ResultadoSonda.Si;
        // The probe runs outside the lock to avoid holding it during I/O. Like HayEsquema, only
        // the "yes" answer is remembered.
        var r = SondaEsquema.Preguntar(Origen, SqlEsquema);
        if (r.Disponible) lock (_lock) _esquemaDisponible = true;
        return r;
    }
    // Sonda: OBJECT_ID es metadato puro, no abre cursor ni toma locks.
    private const string SqlEsquema =
        "\r\nSELECT CASE WHEN OBJECT_ID(N'dbo.CatalogosExtendidos', N'U') IS NOT NULL\r\n" +
        "             AND OBJECT_ID(N'dbo.CatalogosExtendidosValores', N'U') IS NOT NULL\r\n" +
        "             AND OBJECT_ID(N'dbo.ArticuloCatalogoExtendido', N'U') IS NOT NULL\r\n" +
        "            THEN 1 ELSE 0 END;";

    private const string SelectValores =
        "SELECT IdValorExt, IdCatalogoExt, Clave, Descripcion, IdValorPadre, Orden, Activo " +
        "FROM dbo.CatalogosExtendidosValores";

    private const string ArticuloDeLaLigaExiste =
        "EXISTS (SELECT 1 FROM dbo.Articulos a WHERE a.IdArticulo = l.IdArticulo)";

    public static bool EsquemaDisponible(SqlConnection cnn, SqlTransaction? trx)
    {
        using var cmd = new SqlCommand(SqlEsquema, cnn, trx);
        var r = cmd.ExecuteScalar();
        // A null or DBNull result counts as "no schema".
        return r is not null && r != DBNull.Value && Convert.ToInt32(r) == 1;
    }

    public static IReadOnlyList<CatalogoExt> Catalogos(SqlConnection cnn, SqlTransaction? trx, bool soloActivos)
    {
        var lista = new List<CatalogoExt>();
        using var cmd = new SqlCommand(
            "SELECT IdCatalogoExt, Clave, Descripcion, IdCatalogoPadre, Obligatorio, Orden, Activo " +
            "FROM dbo.CatalogosExtendidos" + (soloActivos ? " WHERE Activo = 1" : string.Empty) +
            " ORDER BY Orden, Descripcion, IdCatalogoExt", cnn, trx);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            lista.Add(new CatalogoExt(rd.GetInt32(0), rd.GetString(1), rd.GetString(2),
                                      rd.IsDBNull(3) ? null : rd.GetInt32(3),
                                      rd.GetBoolean(4), rd.GetInt32(5), rd.GetBoolean(6)));
        return lista;
    }

    public static IReadOnlyList<ValorExt> Valores(SqlConnection cnn, SqlTransaction? trx, int? idCatalogo = null)
    {
        using var cmd = new SqlCommand(
            SelectValores +
            (idCatalogo.HasValue ? " WHERE IdCatalogoExt = @k" : string.Empty) +
            " ORDER BY IdCatalogoExt, Orden, Descripcion, IdValorExt", cnn, trx);
        if (idCatalogo.HasValue) cmd.Parameters.Add("@k", SqlDbType.Int).Value = idCatalogo.Value;
        return LeerValores(cmd);
    }

    /// <summary>Un solo recorrido del lector para todas las lecturas de valores.</summary>
    private static List<ValorExt> LeerValores(SqlCommand cmd)
    {
        var lista = new List<ValorExt>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            lista.Add(new ValorExt(rd.GetInt32(0), rd.GetInt32(1), rd.GetString(2), rd.GetString(3),
                                   rd.IsDBNull(4) ? null : rd.GetInt32(4), rd.GetInt32(5),
                                   rd.GetBoolean(6)));
        return lista;
    }

    // Los valores candidatos del dictamen NO se cargan enteros: se piden únicamente los elegidos y
    // los de los catálogos que se revisan completos.

    /// <summary>Valores por identificador y todos los de los catálogos indicados, en una sola
    /// consulta dentro de la transacción. Los identificadores que ya no existen simplemente no
    /// aparecen en el resultado.</summary>
    internal static IReadOnlyList<ValorExt> ValoresParaRevisar(SqlConnection cnn, SqlTransaction? trx,
        IReadOnlyCollection<int> idsValor, IReadOnlyCollection<int> idsCatalogoCompleto)
    {
        // Ids of zero or below are dropped and duplicates merged before building parameters. Two
        // requests for value 7 produce one @v0, not two.
        var ids = (idsValor ?? []).Where(id => id > 0).Distinct().ToList();
        var catalogos = (idsCatalogoCompleto ?? []).Where(id => id > 0).Distinct().ToList();
        // With nothing to look up, no query runs. This also avoids emitting "WHERE " with an empty
        // condition.
        if (ids.Count == 0 && catalogos.Count == 0) return [];
        using var cmd = new SqlCommand { Connection = cnn, Transaction = trx };
        var partes = new List<string>(2);
        // One parameter per id (@v0, @v1, …). A very long list runs into SQL Server's limit of
        // about 2100 parameters per command.
        if (ids.Count > 0) partes.Add("IdValorExt IN (" + ParametrosDeIds(cmd, "@v", ids) + ")");
        if (catalogos.Count > 0) partes.Add("IdCatalogoExt IN (" + ParametrosDeIds(cmd, "@k", catalogos) + ")");
        cmd.CommandText =
            "SELECT IdValorExt, IdCatalogoExt, Clave, Descripcion, IdValorPadre, Orden, Activo " +
            "FROM dbo.CatalogosExtendidosValores WHERE " + string.Join(" OR ", partes);
        return LeerValores(cmd);
    }

    private static string ParametrosDeIds(SqlCommand cmd, string prefijo, IReadOnlyList<int> ids)
    {
        var nombres = new string[ids.Count];
        for (int i = 0; i < ids.Count; i++)
        {
            nombres[i] = prefijo + i.ToString(CultureInfo.InvariantCulture);
            cmd.Parameters.Add(nombres[i], SqlDbType.Int).Value = ids[i];
        }
        return string.Join(", ", nombres);
    }

    /// <summary>Activos y en su orden estable de captura; nada si la tabla no existe o el botón no
    /// está encendido.</summary>
    public static IReadOnlyList<CatalogoExt> ActivosParaConsumo(
        SqlConnection cnn, SqlTransaction? trx, bool encendido)
        => !encendido || !EsquemaDisponible(cnn, trx)
            ? [] : CatalogosExtendidos.OrdenDeCaptura(Catalogos(cnn, trx, soloActivos: true));

    /// <summary>Lo guardado de un artículo: catálogo → valor. Puede traer más catálogos de los que
    /// la configuración muestra hoy — desactivarlos no borra la liga.</summary>
    public static IReadOnlyDictionary<int, int> DeArticulo(SqlConnection cnn, SqlTransaction? trx, int idArticulo)
    {
        var r = new Dictionary<int, int>();
        // Ids of zero or below mean an article not yet saved, which has no links, so no query is
        // run.
        if (idArticulo <= 0) return r;
        using var cmd = new SqlCommand(
            "SELECT IdCatalogoExt, IdValorExt FROM dbo.ArticuloCatalogoExtendido WHERE IdArticulo = @a", cnn, trx);
        cmd.Parameters.Add("@a", SqlDbType.Int).Value = idArticulo;
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) r[rd.GetInt32(0)] = rd.GetInt32(1);
        return r;
    }

    public static int ValoresCapturados(SqlConnection cnn, SqlTransaction? trx, int idCatalogo)
        => Contar(cnn, trx, "SELECT COUNT(*) FROM dbo.CatalogosExtendidosValores WHERE IdCatalogoExt = @id", idCatalogo);

    public static int ArticulosQueUsanCatalogo(SqlConnection cnn, SqlTransaction? trx, int idCatalogo)
        => Contar(cnn, trx,
            "SELECT COUNT(*) FROM dbo.ArticuloCatalogoExtendido l " +
            "WHERE l.IdCatalogoExt = @id AND EXISTS (SELECT 1 FROM dbo.Articulos a WHERE a.IdArticulo = l.IdArticulo)",
            idCatalogo);

    /// <summary>Cuenta la liga DEL VALOR EN SU CATÁLOGO: el mismo identificador numérico de un
    /// catálogo en el que no está capturado no aparece — así la advertencia y el resguardo del que
    /// borra un valor nunca se fijan en lo que usa otro valor con el mismo id.</summary>
    internal const string SqlArticulosQueUsanValor =
        "SELECT COUNT(*) FROM dbo.ArticuloCatalogoExtendido l " +
        "WHERE l.IdCatalogoExt = (SELECT v.IdCatalogoExt FROM dbo.CatalogosExtendidosValores v WHERE v.IdValorExt = @id) " +
        "AND l.IdValorExt = @id AND EXISTS (SELECT 1 FROM dbo.Articulos a WHERE a.IdArticulo = l.IdArticulo)";

    public static int ArticulosQueUsanValor(SqlConnection cnn, SqlTransaction? trx, int idValor)
        => Contar(cnn, trx, SqlArticulosQueUsanValor, idValor);

    public static int HijosDeValor(SqlConnection cnn, SqlTransaction? trx, int idValor)
        => Contar(cnn, trx, "SELECT COUNT(*) FROM dbo.CatalogosExtendidosValores WHERE IdValorPadre = @id", idValor);

    /// <summary>Revisa la selección contra los catálogos activos y lo guardado hoy.</summary>
    public static DictamenSeleccion RevisarParaGuardar(SqlConnection cnn, SqlTransaction? trx,
        int idArticulo, IReadOnlyDictionary<int, int>? seleccion)
        => RevisarParaGuardar(cnn, trx, idArticulo, seleccion, null, out _);

    /// <summary>
    /// Como la anterior, y devuelve en <paramref name="vigentes"/> los catálogos que se revisaron.
    /// <paramref name="catalogosEnPantalla"/> acota la revisión a los que de veras llevaron su
    /// cuadro a la forma.
    /// </summary>
    public static DictamenSeleccion RevisarParaGuardar(SqlConnection cnn, SqlTransaction? trx,
        int idArticulo, IReadOnlyDictionary<int, int>? seleccion,
        IReadOnlyCollection<int>? catalogosEnPantalla, out IReadOnlyCollection<int> vigentes)
    {
        var catalogos = Catalogos(cnn, trx, soloActivos: true);
        if (catalogosEnPantalla is not null)
            catalogos = catalogos.Where(c => catalogosEnPantalla.Contains(c.Id)).ToList();
        vigentes = catalogos.Select(c => c.Id).ToList();
        var elegido = seleccion ?? new Dictionary<int, int>();

        // Only mandatory catalogs with no choice need every value loaded. Elsewhere only the
        // chosen ids are fetched, per the note above ValoresParaRevisar.
        var pedir = catalogos.Where(c => c.Obligatorio && !elegido.ContainsKey(c.Id))
                             .Select(c => c.Id).ToList();
        var valores = ValoresParaRevisar(cnn, trx, elegido.Values.ToList(), pedir)
            .ToDictionary(v => v.Id);
        return CatalogosExtendidos.RevisarSeleccion(catalogos, valores, elegido, DeArticulo(cnn, trx, idArticulo));
    }

    /// <summary>
    /// Guardado del catálogo extendido del artículo dentro de su transacción: por cada catálogo en
    /// pantalla se asigna el valor elegido o se borra la liga si no hay ninguno. No abre ni cierra
    /// la transacción.
    /// </summary>
    public static void GuardarDeArticulo(SqlTransaction? trx, int idArticulo,
        IReadOnlyDictionary<int, int>? seleccion, IReadOnlyCollection<int>? catalogosEnPantalla)
    {
        var cnn = trx?.Connection;
        // With no connection, no valid article or no list of catalogs on screen, nothing is
        // written. A null list is not the same as an empty one: a null list leaves every link
        // untouched, and an empty one loops zero times.
        if (cnn is null || idArticulo <= 0 || catalogosEnPantalla is null) return;
        // La liga del artículo pudo ganarla un valor que se acaba de borrar: entonces el INSERT
        // viola la llave foránea.
        try
        {
            // Only catalogs shown on screen are touched. Links to catalogs that are hidden or now
            // inactive survive the save.
            foreach (var idCatalogo in catalogosEnPantalla)
            {
            // A catalog on screen with no entry in the selection means "cleared", so its link is
            // deleted rather than kept.
            if (seleccion != null && seleccion.TryGetValue(idCatalogo, out var idValor))
            {
                Asignar(cnn, trx, idArticulo, idCatalogo, idValor);
                continue;
            }
            using var cmd = new SqlCommand(
                "DELETE FROM dbo.ArticuloCatalogoExtendido WHERE IdArticulo = @a AND IdCatalogoExt = @k",
                cnn, trx);
            cmd.Parameters.Add("@a", SqlDbType.Int).Value = idArticulo;
            cmd.Parameters.Add("@k", SqlDbType.Int).Value = idCatalogo;
            cmd.ExecuteNonQuery();
            }
        }
        catch (SqlException ex) when (ex.Number == 547)
        {
            // 547: el valor elegido ya no existe; otra caja pudo borrarlo.
            AppLogger.Debug($"[{Origen}] liga rechazada al guardar el artículo {idArticulo}: {ex.Message}");
            // The caller must roll back its transaction. Statements already run in this loop may
            // have written links before the failing one.
            throw new CatalogoExtendidoCambioException(
                "Un valor elegido en los catálogos extendidos dejó de existir mientras se guardaba: otra " +
                "persona pudo borrarlo. El artículo no se guardó y la captura sigue en pantalla. " +
                "Presione Guardar otra vez: el aviso dirá cuál hay que volver a elegir.", ex);
        }
    }

    /// <summary>
    /// Asigna los valores dados dentro de la transacción recibida — SIN tocar el artículo, que es
    /// de quien llama — y borra las ligas que quedan huérfanas; devuelve las que se retiraron.
    /// No abre ni cierra la TRX que recibe.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<int, int>> AsignarEnTx(
        SqlConnection cnn, SqlTransaction trx, int idArticulo,
        IReadOnlyDictionary<int, int>? asignar, IReadOnlyCollection<CatalogoExt> catalogos,
        IReadOnlyDictionary<int, ValorExt> valoresPorId)
    {
        // An empty or null assignment does not read or remove anything, not even orphans.
        if (idArticulo <= 0 || asignar is null || asignar.Count == 0)
            return System.Array.Empty<KeyValuePair<int, int>>();
        // The plan is computed from the links as they were before any Asignar runs. Running
        // Asignar first would make the plan see the new values and miss what they orphan.
        var plan = CatalogosExtendidos.AlAsignar(DeArticulo(cnn, trx, idArticulo),
            asignar, catalogos, valoresPorId);
        foreach (var kv in asignar)
            Asignar(cnn, trx, idArticulo, kv.Key, kv.Value);
        // Removals come after assignments. A catalog present in both sets therefore ends up
        // deleted, so AlAsignar is expected not to list assigned catalogs in Quitados.
        foreach (var kv in plan.Quitados)
        {
            using var dc = new SqlCommand(
                "DELETE FROM dbo.ArticuloCatalogoExtendido WHERE IdArticulo = @a AND IdCatalogoExt = @k",
                cnn, trx);
            dc.Parameters.Add("@a", SqlDbType.Int).Value = idArticulo;
            dc.Parameters.Add("@k", SqlDbType.Int).Value = kv.Key;
            dc.ExecuteNonQuery();
        }
        return plan.Quitados;
    }

    /// <summary>De los artículos indicados, cuántos no tienen valor en el catálogo.</summary>
    public static int ArticulosSinValor(SqlConnection cnn, SqlTransaction? trx, int idCatalogo,
        IReadOnlyCollection<int>? idsArticulos)
    {
        // An empty or null list answers 0 without a round trip.
        if (idsArticulos is null || idsArticulos.Count == 0) return 0;
        var xml = new StringBuilder(idsArticulos.Count * 14);
        foreach (var id in idsArticulos.Distinct())
            xml.Append("<i>").Append(id.ToString(CultureInfo.InvariantCulture)).Append("</i>");
        using var cmd = new SqlCommand(
            "\r\nSELECT COUNT(*)\r\n" +
            "FROM (SELECT DISTINCT n.x.value('.', 'int') AS IdArticulo FROM @ids.nodes('/i') AS n(x)) a\r\n" +
            "WHERE NOT EXISTS (SELECT 1 FROM dbo.ArticuloCatalogoExtendido l\r\n" +
            "                  WHERE l.IdArticulo = a.IdArticulo AND l.IdCatalogoExt = @k);", cnn, trx);
        // Ids go as an XML list so any number fits in one parameter, avoiding the parameter limit.
        // Distinct here and DISTINCT in SQL both ensure an article is counted once.
        cmd.Parameters.Add("@ids", SqlDbType.Xml).Value = xml.ToString();
        cmd.Parameters.Add("@k", SqlDbType.Int).Value = idCatalogo;
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    /// <summary>Alta o cambio de un catálogo bajo el candado; devuelve su id, 0 si no se guardó o
    /// <see cref="CambioDeOtraPersona"/> si cambió desde que se leyó.</summary>
    public static int GuardarCatalogo(SqlConnection cnn, SqlTransaction? trx, CatalogoExt catalogo,
        out string error, CatalogoExt? comoSeLeyo = null)
    {
        error = string.Empty;
        if (catalogo is null)
        {
            error = "No se recibió el catálogo.";
            return 0;
        }
        if (!TomarCandado(cnn, trx))
        {
            error = MotivoCandado;
            return 0;
        }
        var todos = Catalogos(cnn, trx, soloActivos: false);
        // Inactive catalogs are included, so editing an inactive one is found. The full list also
        // feeds the uniqueness and parent checks.
        var actual = catalogo.Id > 0 ? todos.FirstOrDefault(c => c.Id == catalogo.Id) : null;
        if (catalogo.Id > 0 && actual is null)
        {
            error = "El catálogo ya no existe: otro usuario pudo borrarlo. Vuelva a consultar.";
            return 0;
        }
        // Concurrency check by record equality against the copy first read. Any changed field
        // counts, and it only works if the caller passes comoSeLeyo.
        if (actual is not null && comoSeLeyo is not null && actual != comoSeLeyo)
        {
            error = "Otra persona cambió este catálogo mientras se editaba. No se guardó nada: revise cómo quedó y capture de nuevo el cambio.";
            // -1 is not positive, so Escribir rolls back; the user keeps the typed edit and is
            // told to reconcile.
            return CambioDeOtraPersona;
        }
        var limpio = catalogo with
        {
            Clave = CatalogosExtendidos.NormalizarClave(catalogo.Clave),
            Descripcion = (catalogo.Descripcion ?? string.Empty).Trim()
        };
        // The count of captured values is only read for an existing catalog; a new one has none.
        int valores = catalogo.Id > 0 ? ValoresCapturados(cnn, trx, catalogo.Id) : 0;
        var dictamen = CatalogosExtendidos.RevisarCatalogo(limpio, todos, valores);
        if (!dictamen.Valido)
        {
            error = dictamen.Motivo;
            return 0;
        }
        // Extra rule only on the active→inactive transition. Reactivating or saving an already
        // inactive catalog skips it.
        if (actual is not null && actual.Activo && !limpio.Activo)
        {
            var desactivar = CatalogosExtendidos.RevisarDesactivarCatalogo(actual, todos);
            if (!desactivar.Valido)
            {
                error = desactivar.Motivo;
                return 0;
            }
        }
        try
        {
            using var cmd = new SqlCommand(catalogo.Id > 0
                ? "UPDATE dbo.CatalogosExtendidos\r\n" +
                  "   SET Clave = @c, Descripcion = @d, IdCatalogoPadre = @p, Obligatorio = @ob, Orden = @or, Activo = @ac\r\n" +
                  " WHERE IdCatalogoExt = @id;\r\n" +
                  "SELECT @id;"
                : "INSERT INTO dbo.CatalogosExtendidos (Clave, Descripcion, IdCatalogoPadre, Obligatorio, Orden, Activo)\r\n" +
                  "VALUES (@c, @d, @p, @ob, @or, @ac);\r\n" +
                  "SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx);
            cmd.Parameters.Add("@c", SqlDbType.NVarChar, 20).Value = limpio.Clave;
            cmd.Parameters.Add("@d", SqlDbType.NVarChar, 60).Value = limpio.Descripcion;
            cmd.Parameters.Add("@p", SqlDbType.Int).Value = (object?)limpio.IdPadre ?? DBNull.Value;
            cmd.Parameters.Add("@ob", SqlDbType.Bit).Value = limpio.Obligatorio;
            cmd.Parameters.Add("@or", SqlDbType.Int).Value = limpio.Orden;
            cmd.Parameters.Add("@ac", SqlDbType.Bit).Value = limpio.Activo;
            if (catalogo.Id > 0) cmd.Parameters.Add("@id", SqlDbType.Int).Value = catalogo.Id;
            // The UPDATE returns @id even if no row matched. Existence was already checked under
            // the lock, which keeps another station from deleting it in between.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
        {
            error = "Ya existe un catálogo con esa clave o con esa descripción: otro usuario pudo darlo de alta. Vuelva a consultar.";
            return 0;
        }
    }

    /// <summary>Alta o cambio de un valor bajo el candado; devuelve su id, 0 si no se guardó o
    /// <see cref="CambioDeOtraPersona"/> si cambió desde que se leyó.</summary>
    public static int GuardarValor(SqlConnection cnn, SqlTransaction? trx, ValorExt valor,
        out string error, ValorExt? comoSeLeyo = null)
    {
        error = string.Empty;
        if (valor is null)
        {
            error = "No se recibió el valor.";
            return 0;
        }
        if (!TomarCandado(cnn, trx))
        {
            error = MotivoCandado;
            return 0;
        }
        var todos = Catalogos(cnn, trx, soloActivos: false);
        var catalogo = todos.FirstOrDefault(c => c.Id == valor.IdCatalogo);
        if (catalogo is null)
        {
            error = "El catálogo de este valor ya no existe: otro usuario pudo borrarlo. Vuelva a consultar.";
            return 0;
        }
        var padre = catalogo.IdPadre is int idPadre ? todos.FirstOrDefault(c => c.Id == idPadre) : null;
        // Siblings are read with the lock held; they drive both the existence check and the
        // per-catalog key uniqueness in RevisarValor.
        var hermanos = Valores(cnn, trx, catalogo.Id);
        if (valor.Id > 0 && hermanos.All(v => v.Id != valor.Id))
        {
            error = "El valor ya no existe: otro usuario pudo borrarlo. Vuelva a consultar.";
            return 0;
        }
        // The parent catalog's values are loaded only when the catalog has a parent, so that
        // IdValorPadre can be checked to belong to it.
        var delPadre = padre is null ? Array.Empty<ValorExt>() : Valores(cnn, trx, padre.Id);
        var limpio = valor with
        {
            Clave = CatalogosExtendidos.NormalizarClave(valor.Clave),
            Descripcion = (valor.Descripcion ?? string.Empty).Trim()
        };
        var actual = valor.Id > 0 ? hermanos.FirstOrDefault(v => v.Id == valor.Id) : null;
        if (actual is not null && comoSeLeyo is not null && actual != comoSeLeyo)
        {
            error = "Otra persona cambió este valor mientras se editaba. No se guardó nada: revise cómo quedó y capture de nuevo el cambio.";
            return CambioDeOtraPersona;
        }
        // Usage is only counted when the parent value changes. Moving a value under a different
        // parent may break articles whose parent choice no longer matches.
        int usos = actual is not null && actual.IdValorPadre != limpio.IdValorPadre
            ? ArticulosQueUsanValor(cnn, trx, valor.Id)
            : 0;
        var dictamen = CatalogosExtendidos.RevisarValor(limpio, catalogo, padre, hermanos, delPadre, usos);
        if (!dictamen.Valido)
        {
            error = dictamen.Motivo;
            return 0;
        }
        try
        {
            using var cmd = new SqlCommand(valor.Id > 0
                ? "UPDATE dbo.CatalogosExtendidosValores\r\n" +
                  "   SET Clave = @c, Descripcion = @d, IdValorPadre = @p, Orden = @or, Activo = @ac\r\n" +
                  " WHERE IdValorExt = @id;\r\n" +
                  "SELECT @id;"
                : "INSERT INTO dbo.CatalogosExtendidosValores (IdCatalogoExt, Clave, Descripcion, IdValorPadre, Orden, Activo)\r\n" +
                  "VALUES (@k, @c, @d, @p, @or, @ac);\r\n" +
                  "SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx);
            // @k is added even for UPDATE, which does not reference it. Values are never moved
            // between catalogs here.
            cmd.Parameters.Add("@k", SqlDbType.Int).Value = catalogo.Id;
            cmd.Parameters.Add("@c", SqlDbType.NVarChar, 20).Value = limpio.Clave;
            cmd.Parameters.Add("@d", SqlDbType.NVarChar, 100).Value = limpio.Descripcion;
            cmd.Parameters.Add("@p", SqlDbType.Int).Value = (object?)limpio.IdValorPadre ?? DBNull.Value;
            cmd.Parameters.Add("@or", SqlDbType.Int).Value = limpio.Orden;
            cmd.Parameters.Add("@ac", SqlDbType.Bit).Value = limpio.Activo;
            if (valor.Id > 0) cmd.Parameters.Add("@id", SqlDbType.Int).Value = valor.Id;
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
        {
            error = $"Ya existe la clave «{limpio.Clave}» en «{catalogo.Descripcion}»: otro usuario pudo darla de alta. Vuelva a consultar.";
            return 0;
        }
    }

    /// <summary>Borra el catálogo, sus valores y las ligas de artículos que ya no existen.</summary>
    public static bool BorrarCatalogo(SqlConnection cnn, SqlTransaction? trx, int idCatalogo, out string error)
    {
        error = string.Empty;
        if (!TomarCandado(cnn, trx))
        {
            error = MotivoCandado;
            return false;
        }
        var todos = Catalogos(cnn, trx, soloActivos: false);
        var catalogo = todos.FirstOrDefault(c => c.Id == idCatalogo);
        if (catalogo is null)
        {
            error = "El catálogo ya no existe. Vuelva a consultar.";
            return false;
        }
        var dictamen = CatalogosExtendidos.RevisarBorradoCatalogo(catalogo, todos,
            ArticulosQueUsanCatalogo(cnn, trx, idCatalogo));
        if (!dictamen.Valido)
        {
            error = dictamen.Motivo;
            return false;
        }
        // Only links whose article no longer exists are deleted first. Links of live articles
        // stay, so if RevisarBorradoCatalogo allowed a catalog still in use, the later deletes
        // fail on the foreign key.
        using (var cmd = new SqlCommand(
            "DELETE l FROM dbo.ArticuloCatalogoExtendido l WHERE l.IdCatalogoExt = @id AND NOT " +
            ArticuloDeLaLigaExiste, cnn, trx))
        {
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = idCatalogo;
            cmd.ExecuteNonQuery();
        }
        // Order matters: links, then values, then the catalog, so that each delete runs after its
        // dependents are gone.
        using (var cmd = new SqlCommand(
            "DELETE FROM dbo.CatalogosExtendidosValores WHERE IdCatalogoExt = @id", cnn, trx))
        {
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = idCatalogo;
            cmd.ExecuteNonQuery();
        }
        using (var cmd = new SqlCommand(
            "DELETE FROM dbo.CatalogosExtendidos WHERE IdCatalogoExt = @id", cnn, trx))
        {
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = idCatalogo;
            cmd.ExecuteNonQuery();
        }
        return true;
    }

    /// <summary>Borra el valor y las ligas de artículos que ya no existen.</summary>
    public static bool BorrarValor(SqlConnection cnn, SqlTransaction? trx, int idValor, out string error)
    {
        error = string.Empty;
        if (!TomarCandado(cnn, trx))
        {
            error = MotivoCandado;
            return false;
        }
        // Reads the value through the same path used for checks, with the lock already held, so
        // the count and the delete see the same state.
        var valor = ValoresParaRevisar(cnn, trx, new[] { idValor }, Array.Empty<int>()).FirstOrDefault();
        if (valor is null)
        {
            error = "El valor ya no existe. Vuelva a consultar.";
            return false;
        }
        var dictamen = CatalogosExtendidos.RevisarBorradoValor(valor,
            ArticulosQueUsanValor(cnn, trx, idValor), HijosDeValor(cnn, trx, idValor));
        if (!dictamen.Valido)
        {
            error = dictamen.Motivo;
            return false;
        }
        // Scoped to the value's own catalog, matching SqlArticulosQueUsanValor, so links in
        // another catalog that happen to share the id number are not touched.
        using (var cmd = new SqlCommand(
            "DELETE l FROM dbo.ArticuloCatalogoExtendido l WHERE l.IdCatalogoExt = @k AND l.IdValorExt = @id AND NOT " +
            ArticuloDeLaLigaExiste, cnn, trx))
        {
            cmd.Parameters.Add("@k", SqlDbType.Int).Value = valor.IdCatalogo;
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = idValor;
            cmd.ExecuteNonQuery();
        }
        using (var cmd = new SqlCommand(
            "DELETE FROM dbo.CatalogosExtendidosValores WHERE IdValorExt = @id", cnn, trx))
        {
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = idValor;
            cmd.ExecuteNonQuery();
        }
        return true;
    }

    /// <summary>Asigna el valor del catálogo al artículo: si la liga existe (tomada con
    /// UPDLOCK/HOLDLOCK) se actualiza, si no se inserta.</summary>
    private static void Asignar(SqlConnection cnn, SqlTransaction? trx, int idArticulo,
        int idCatalogo, int idValor)
    {
        // The article/catalog pair holds at most one value, so the statement overwrites the value
        // instead of adding a second link.
        using var cmd = new SqlCommand(
            "\r\nIF EXISTS (SELECT 1 FROM dbo.ArticuloCatalogoExtendido WITH (UPDLOCK, HOLDLOCK) WHERE IdArticulo = @a AND IdCatalogoExt = @k)\r\n" +
            "    UPDATE dbo.ArticuloCatalogoExtendido SET IdValorExt = @v WHERE IdArticulo = @a AND IdCatalogoExt = @k;\r\n" +
            "ELSE\r\n    INSERT INTO dbo.ArticuloCatalogoExtendido (IdArticulo, IdCatalogoExt, IdValorExt) VALUES (@a, @k, @v);",
            cnn, trx);
        cmd.Parameters.Add("@a", SqlDbType.Int).Value = idArticulo;
        cmd.Parameters.Add("@k", SqlDbType.Int).Value = idCatalogo;
        cmd.Parameters.Add("@v", SqlDbType.Int).Value = idValor;
        cmd.ExecuteNonQuery();
    }

    private static int Contar(SqlConnection cnn, SqlTransaction? trx, string sql, int id)
    {
        using var cmd = new SqlCommand(sql, cnn, trx);
        cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    /// <summary>Conteo con su propia conexión. Si falla devuelve int.MaxValue, para que quien
    /// pregunta lo trate como en uso.</summary>
    private static int ContarSinLanzar(Func<SqlConnection, int> contar)
    {
        // int.MaxValue rather than 0, so that on a failed count callers treat the item as in use
        // and refuse to delete.
        try { using var cnn = AbrirConexion(); return contar(cnn); }
        catch (Exception ex) { AppLogger.Debug($"[CatalogosExtendidosRepo] conteo: {ex.Message}"); return int.MaxValue; }
    }

    /// <summary>
    /// Escritura con su propia conexión y transacción corta: si el resultado es positivo se
    /// confirma y se invalida la caché; si no, se revierte (0 nada se guardó ·
    /// <see cref="CambioDeOtraPersona"/> otra persona había cambiado el registro).
    /// </summary>
    private static int Escribir(Func<SqlConnection, SqlTransaction, (int Id, string Error)> escribir, out string error)
    {
        try
        {
            using var cnn = AbrirConexion();
            using var trx = cnn.BeginTransaction();
            var (id, msg) = escribir(cnn, trx);
            error = msg;
            // Only a positive id commits. Zero and CambioDeOtraPersona both roll back, which
            // releases the app lock because it is owned by the transaction.
            if (id > 0)
            {
                trx.Commit();
                // The cache is invalidated only after the commit, so a reader never caches data
                // that could still be rolled back.
                Invalidar();
                return id;
            }
            trx.Rollback();
            return id;
        }
        catch (Exception ex)
        {
            // Any exception, whether opening, locking or running SQL, reports 0 with a generic
            // message. Disposing the transaction without a commit rolls it back.
            error = MotivoDeFalla(ex);
            return 0;
        }
    }

    private static string MotivoDeFalla(Exception ex)
    {
        AppLogger.Debug($"[{Origen}] escritura: {ex.Message}");
        return "No se pudo guardar en la base de datos. No se pudo consultar la base de datos. " +
               "Revise la red de la tienda o que el servidor esté encendido, y vuelva a intentarlo.";
    }

    /// <summary>
    /// TickCount64 is monotonic, so clock changes do not extend or cut the 60 s lifetime; 60 × 1000
    /// = 60000 ms.
    /// </summary>
    private static bool Vigente(long leidoEn) => Environment.TickCount64 - leidoEn < SegundosDeCache * 1000L;

    private static bool HayEsquema(SqlConnection cnn)
    {
        // Only a positive result is remembered. A missing schema is checked again on every read,
        // so tables created later are picked up without a restart.
        lock (_lock) if (_esquemaDisponible) return true;
        var disponible = EsquemaDisponible(cnn, trx: null);
        if (disponible) lock (_lock) _esquemaDisponible = true;
        return disponible;
    }

    private static IReadOnlyList<CatalogoExt> CatalogosLeidos(out bool fallo)
    {
        fallo = false;
        // The check and the database read happen outside the lock. Two threads may both reload;
        // the last write wins, and both results are full lists.
        lock (_lock) if (_catalogos is not null && Vigente(_catalogosEn)) return _catalogos;
        try
        {
            using var cnn = AbrirConexion();
            // A missing schema returns empty and is not cached, unlike a real read.
            if (!HayEsquema(cnn)) return Array.Empty<CatalogoExt>();
            var r = Catalogos(cnn, trx: null, soloActivos: false);
            // Everything is cached, active and inactive. Callers filter, so one cached list serves
            // both uses.
            lock (_lock) { _catalogos = r; _catalogosEn = Environment.TickCount64; }
            return r;
        }
        catch (Exception ex)
        {
            fallo = true;
            AppLogger.Debug($"[CatalogosExtendidosRepo] lectura de catálogos: {ex.Message}");
            return Array.Empty<CatalogoExt>();
        }
    }

    private static IReadOnlyList<ValorExt> ValoresLeidos(out bool fallo)
    {
        fallo = false;
        lock (_lock) if (_valores is not null && Vigente(_valoresEn)) return _valores;
        try
        {
            using var cnn = AbrirConexion();
            if (!HayEsquema(cnn)) return Array.Empty<ValorExt>();
            var r = Valores(cnn, trx: null);
            // Counted only on real database reads, never on cache hits, which lets tests check
            // that the cache works.
            Interlocked.Increment(ref _lecturasDeValores);
            lock (_lock) { _valores = r; _valoresEn = Environment.TickCount64; }
            return r;
        }
        catch (Exception ex)
        {
            fallo = true;
            AppLogger.Debug($"[CatalogosExtendidosRepo] lectura de valores: {ex.Message}");
            return Array.Empty<ValorExt>();
        }
    }

    public static IReadOnlyList<CatalogoExt> Catalogos(bool soloActivos)
    {
        var todos = CatalogosLeidos(out _);
        return soloActivos ? todos.Where(c => c.Activo).ToList() : todos;
    }

    public static IReadOnlyList<ValorExt> Valores(int idCatalogo, bool soloActivos)
        => ValoresLeidos(out _).Where(v => v.IdCatalogo == idCatalogo && (!soloActivos || v.Activo)).ToList();

    public static IReadOnlyList<ValorExt> TodosLosValores() => ValoresLeidos(out _);

    public static (IReadOnlyList<CatalogoExt> Catalogos, IReadOnlyList<ValorExt> Valores) LeerAhora(out bool fallo)
    {
        fallo = false;
        try
        {
            using var cnn = AbrirConexion();
            if (!HayEsquema(cnn))
            {
                // With no tables, the cache is cleared so that stale lists from before cannot be
                // served.
                Invalidar();
                return (Array.Empty<CatalogoExt>(), Array.Empty<ValorExt>());
            }
            var catalogos = Catalogos(cnn, null, soloActivos: false);
            var valores = Valores(cnn, null);
            Interlocked.Increment(ref _lecturasDeValores);
            lock (_lock)
            {
                _catalogos = catalogos;
                _valores = valores;
                // Both timestamps are set together so catalogs and values expire as one consistent
                // snapshot.
                _catalogosEn = _valoresEn = Environment.TickCount64;
            }
            return (catalogos, valores);
        }
        catch (Exception ex)
        {
            fallo = true;
            AppLogger.Debug($"[CatalogosExtendidosRepo] lectura al momento: {ex.Message}");
            return (Array.Empty<CatalogoExt>(), Array.Empty<ValorExt>());
        }
    }

    public static IReadOnlyList<CatalogoExt> ActivosParaConsumo()
    {
        try
        {
            // If reading fails, CatalogosLeidos returns empty, so consumers simply see no extra
            // catalogs.
            return CatalogosExtendidosConfig.Activo
                ? CatalogosExtendidos.OrdenDeCaptura(CatalogosLeidos(out _))
                : Array.Empty<CatalogoExt>();
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[CatalogosExtendidosRepo] compuerta: {ex.Message}");
            return Array.Empty<CatalogoExt>();
        }
    }

    public static IReadOnlyDictionary<int, int> DeArticulo(int idArticulo, out bool fallo)
    {
        fallo = false;
        try { using var cnn = AbrirConexion(); return DeArticulo(cnn, null, idArticulo); }
        catch (Exception ex)
        {
            fallo = true;
            AppLogger.Debug($"[CatalogosExtendidosRepo] de artículo: {ex.Message}");
            return new Dictionary<int, int>();
        }
    }

    public static DictamenSeleccion RevisarParaGuardar(int idArticulo,
        IReadOnlyDictionary<int, int>? seleccion)
        => RevisarParaGuardar(idArticulo, seleccion, null, out _);

    /// <summary>Revisa la selección contra lo guardado hoy con su propia conexión;
    /// <paramref name="vigentes"/> son los catálogos que se revisaron.</summary>
    public static DictamenSeleccion RevisarParaGuardar(int idArticulo,
        IReadOnlyDictionary<int, int>? seleccion, IReadOnlyCollection<int>? catalogosEnPantalla,
        out IReadOnlyCollection<int> vigentes)
    {
        vigentes = Array.Empty<int>();
        try { using var cnn = AbrirConexion(); return RevisarParaGuardar(cnn, null, idArticulo, seleccion, catalogosEnPantalla, out vigentes); }
        catch (Exception ex)
        {
            AppLogger.Debug($"[CatalogosExtendidosRepo] revisar: {ex.Message}");
            // An invalid ruling with this message blocks the save when the database cannot be
            // checked; a failure never lets the save through.
            return new DictamenSeleccion(false, 0,
                "No se pudieron revisar los catálogos extendidos contra la base de datos. " +
                "No se pudo consultar la base de datos. Revise la red de la tienda o que el servidor esté encendido, y vuelva a intentarlo.");
        }
    }

    public static int ValoresCapturados(int idCatalogo)
        => ContarSinLanzar(c => ValoresCapturados(c, null, idCatalogo));

    public static int ArticulosQueUsanCatalogo(int idCatalogo)
        => ContarSinLanzar(c => ArticulosQueUsanCatalogo(c, null, idCatalogo));

    public static int ArticulosQueUsanValor(int idValor)
        => ContarSinLanzar(c => ArticulosQueUsanValor(c, null, idValor));

    public static int HijosDeValor(int idValor)
        => ContarSinLanzar(c => HijosDeValor(c, null, idValor));

    public static int GuardarCatalogo(CatalogoExt catalogo, out string error, CatalogoExt? comoSeLeyo = null)
        => Escribir((cnn, trx) => (GuardarCatalogo(cnn, trx, catalogo, out var m, comoSeLeyo), m), out error);

    public static int GuardarValor(ValorExt valor, out string error, ValorExt? comoSeLeyo = null)
        => Escribir((cnn, trx) => (GuardarValor(cnn, trx, valor, out var m, comoSeLeyo), m), out error);

    /// <summary>
    /// Maps success to id 1 so that Escribir commits; false maps to 0 and rolls back.
    /// </summary>
    public static bool BorrarCatalogo(int idCatalogo, out string error)
        => Escribir((cnn, trx) => (BorrarCatalogo(cnn, trx, idCatalogo, out var m) ? 1 : 0, m), out error) == 1;

    public static bool BorrarValor(int idValor, out string error)
        => Escribir((cnn, trx) => (BorrarValor(cnn, trx, idValor, out var m) ? 1 : 0, m), out error) == 1;
}
