using System;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Core.Franquicias;
using IxriZo.Core.Inventario;
using IxriZo.Franquicias;
using IxriZo.Helpers;

namespace IxriZo.Trazabilidad;

/// <summary>
/// Tablero de caducidades y lotes: acceso a datos y clasificación en
/// semáforo.
/// </summary>
public static class CaducidadTableroService
{
    /// <summary>
    /// El tablero y, si no se muestran lotes, el motivo (<paramref name="SinLotes"/>).
    /// <see cref="MotivoSinCifras.Ninguno"/> si el tablero se armó o si no
    /// hay tabla de lotes.
    /// </summary>
    public sealed record LecturaCaducidades(
        List<LoteCaducidadDetalle> Lotes, MotivoSinCifras SinLotes);

    /// <summary>
    /// Reads the board for a franchise lock. An unrestricted lock goes straight to the unfiltered
    /// board. A restricted one first checks the schema and can return an empty list with the reason
    /// it holds no figures.
    /// </summary>
    public static LecturaCaducidades Consultar(int diasRango, CandadoLotes candado)
    {
        ArgumentNullException.ThrowIfNull(candado);
        if (!candado.Restringido)
            return new LecturaCaducidades(ObtenerTablero(diasRango), MotivoSinCifras.Ninguno);

        // The schema probe uses its own short connection. It is closed before ObtenerTablero opens
        // another one.
        bool hay, hayAlmacen;
        using (var cnn = SqlConnectionFactory.OpenNew())
        {
            hay = ReporteFiltros.TablaExiste(cnn, "Lotes");
            hayAlmacen = hay && ReporteFiltros.ColExiste(cnn, "Lotes", "Almacen");
        }

        // With no Lotes table, the result is an empty board with reason Ninguno, not a lock
        // reason. This matches the record's summary.
        if (!hay)
            return new LecturaCaducidades(new List<LoteCaducidadDetalle>(), MotivoSinCifras.Ninguno);
        // The lock decides on the presence of Lotes.Almacen alone. If it returns any reason other
        // than Ninguno, the query never runs.
        var motivo = candado.Motivo(hayAlmacen);
        if (motivo != MotivoSinCifras.Ninguno)
            return new LecturaCaducidades(new List<LoteCaducidadDetalle>(), motivo);

        // The lock clause is passed as a delegate so it can be chosen after ObtenerTablero learns
        // whether Lotes.IdAlmacen exists.
        return new LecturaCaducidades(
            ObtenerTablero(diasRango, null, candado.AlmacenDelLote), MotivoSinCifras.Ninguno);
    }

    /// <returns>
    /// Una fila por LOTE (no por artículo). DiasRestantes puede ser
    /// negativo (ya caducado). Sin almacén no se filtra por almacén; el
    /// candado de franquicia lo pasa <see cref="Consultar"/>.
    /// </returns>
    public static List<LoteCaducidadDetalle> ObtenerTablero(
        int diasRango, string? almacen = null, Func<bool, string>? candadoAlmacenLote = null)
    {
        // Builds the SQL from the columns that exist. A missing Costo becomes 0 and a missing
        // Marca becomes ''. The query then still runs on older schemas.
        var lista = new List<LoteCaducidadDetalle>();
        var config = ObtenerConfig();

        using var cnn = SqlConnectionFactory.OpenNew();

        bool hayCosto = ReporteFiltros.ColExiste(cnn, "Articulos", "Costo");
        bool hayMarca = ReporteFiltros.ColExiste(cnn, "Articulos", "Marca");
        // Both columns are probed on the same connection. sqlAlmacen and the lock clause must
        // agree on which almacén expression they use.
        bool hayIdAlmacen = ReporteFiltros.ColExiste(cnn, "Lotes", "IdAlmacen");
        bool hayAlmacenLote = ReporteFiltros.ColExiste(cnn, "Lotes", "Almacen");
        string costo = hayCosto ? "ISNULL(a.Costo,0)" : "0";
        string marca = hayMarca ? "ISNULL(a.Marca,'')" : "''";
        string almacenCol = hayAlmacenLote ? "l.Almacen" : "''";

        // Almacén del lote: `Almacen` (texto) en cualquier sistema; si ni
        // eso existe (versión muy vieja), `IdAlmacen`; si tampoco, NULL.
        string sqlAlmacen = hayAlmacenLote
            ? AvisoCampana.ExpresionAlmacenLote(hayIdAlmacen)
            : hayIdAlmacen ? "l.IdAlmacen" : "CAST(NULL AS INT)";

        // El texto va al WHERE con parámetro.
        string filtroAlmacen = string.IsNullOrWhiteSpace(almacen)
            ? string.Empty
            : " AND l.Almacen = @Almacen";

        // El candado de franquicia del operador.
        string candadoAlm = candadoAlmacenLote == null ? "" : candadoAlmacenLote(hayIdAlmacen);

        // The clauses spliced into the string (costo, marca, sqlAlmacen, filtroAlmacen,
        // candadoAlm) come only from fixed text or helpers. The user values @Dias and @Almacen go
        // in as parameters.
        using var cmd = new SqlCommand($@"
SELECT l.IdLote, l.IdArticulo,
       ISNULL(a.Clave,'')  AS Clave,
       ISNULL(a.Nombre,'') AS Nombre,
       {marca}          AS Marca,
       l.NumeroLote, l.FechaCaducidad,
       DATEDIFF(DAY, CAST({HorarioSistema.SqlAhora()} AS DATE), l.FechaCaducidad) AS DiasRestantes,
       l.CantidadActual    AS Cantidad,
       {costo}          AS Costo,
       {almacenCol} AS Almacen,
       {sqlAlmacen} AS IdAlmacenLote,
       l.IdProveedor,
       ISNULL(p.Nombre,'') AS Proveedor
FROM dbo.Lotes l
LEFT JOIN dbo.Articulos   a ON a.IdArticulo  = l.IdArticulo
LEFT JOIN dbo.Proveedores p ON p.IdProveedor = l.IdProveedor
WHERE {LoteCaducado.CondicionEstadoEnCaducidadSql("l")}
  AND l.CantidadActual > 0
  AND l.FechaCaducidad IS NOT NULL
  AND DATEDIFF(DAY, CAST({HorarioSistema.SqlAhora()} AS DATE), l.FechaCaducidad) <= @Dias
  {filtroAlmacen}{candadoAlm}
ORDER BY l.FechaCaducidad", cnn)
        {
            CommandTimeout = 60
        };
        // The range is an upper bound only, so lots already expired (negative days) always come
        // back. For example, @Dias = 30 returns everything that expires within 30 days, plus the
        // lots already past.
        cmd.Parameters.AddWithValue("@Dias", diasRango);
        // @Almacen is only added when filtroAlmacen references it. The two conditions must stay
        // identical, or the command fails for lack of a parameter.
        if (!string.IsNullOrWhiteSpace(almacen))
            cmd.Parameters.AddWithValue("@Almacen", almacen);
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            decimal cant = dr["Cantidad"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["Cantidad"]);
            decimal costoVal = dr["Costo"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["Costo"]);
            // 9999 is a fallback when days is NULL. The WHERE clause already drops NULL dates, so
            // it should not happen in practice.
            int dias = dr["DiasRestantes"] == DBNull.Value ? 9999 : Convert.ToInt32(dr["DiasRestantes"]);

            lista.Add(new LoteCaducidadDetalle
            {
                IdLote = Convert.ToInt32(dr["IdLote"]),
                IdArticulo = Convert.ToInt32(dr["IdArticulo"]),
                Clave = dr["Clave"]?.ToString() ?? "",
                Nombre = dr["Nombre"]?.ToString() ?? "",
                Marca = dr["Marca"]?.ToString() ?? "",
                NumeroLote = dr["NumeroLote"]?.ToString() ?? "",
                FechaCaducidad = dr["FechaCaducidad"] == DBNull.Value ? null : Convert.ToDateTime(dr["FechaCaducidad"]),
                DiasRestantes = dias,
                Cantidad = cant,
                Costo = costoVal,
                ValorEnRiesgo = Math.Round(cant * costoVal, 2),
                Almacen = dr["Almacen"]?.ToString() ?? "",
                IdAlmacen = dr["IdAlmacenLote"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["IdAlmacenLote"]),
                IdProveedor = dr["IdProveedor"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["IdProveedor"]),
                Proveedor = dr["Proveedor"]?.ToString() ?? "",
                Semaforo = Clasificar(dias, config)
            });
        }
        return lista;
    }

    /// <summary>
    /// The thresholds come from ObtenerConfig. The actual bands are decided by
    /// LoteCaducado.Clasificar.
    /// </summary>
    private static SemaforoCaducidad Clasificar(int dias, ConfiguracionCaducidad c)
        => Lote.SemaforoDe(LoteCaducado.Clasificar(dias, c.DiasAlertaRojo, c.DiasAlertaAmarillo));

    /// <summary>
    /// Reads the first configuration row by IdConfig. With no row or on any error, the defaults of
    /// ConfiguracionCaducidad stay in place, and the failure is only logged.
    /// </summary>
    public static ConfiguracionCaducidad ObtenerConfig()
    {
        var config = new ConfiguracionCaducidad();
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand("SELECT TOP 1 DiasAlertaVerde, DiasAlertaAmarillo, DiasAlertaRojo FROM dbo.ConfiguracionCaducidad ORDER BY IdConfig", cnn);
            using var dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                config.DiasAlertaVerde = Convert.ToInt32(dr["DiasAlertaVerde"]);
                config.DiasAlertaAmarillo = Convert.ToInt32(dr["DiasAlertaAmarillo"]);
                config.DiasAlertaRojo = Convert.ToInt32(dr["DiasAlertaRojo"]);
            }
        }
        catch (Exception ex) { AppLogger.Debug($"[CaducidadTableroService] config: {ex.Message}"); }
        return config;
    }
}

/// <summary>
/// El candado de los LOTES: un lote es de UN almacén (su <c>Almacen</c>
/// texto) y al restringir deja ver los de los almacenes del operador. Sin
/// restricción devuelve un candado vacío y cada consulta queda como estaba.
///
/// USO: <c>candado.AlmacenDelLote(hayIdAlmacen)</c> (la cláusula del
/// almacén del lote) o <c>candado.Para(cnn)</c> (la cláusula con su motivo).
/// </summary>
public sealed class CandadoLotes
{
    /// <summary>Sin restricción: todo igual que antes.</summary>
    public static readonly CandadoLotes SinRestriccion
        = new(restringido: false, conIdAlmacen: string.Empty,
            sinIdAlmacen: string.Empty, almacenesPermitidos: 0);

    /// <summary>
    /// These are the two precomputed variants of the clause, one with IdAlmacen and one without.
    /// Both are empty when there is no restriction.
    /// </summary>
    private readonly string _conIdAlmacen;
    private readonly string _sinIdAlmacen;

    public bool Restringido { get; }

    /// <summary>Almacenes que el operador alcanza (0 si el aviso se calla).</summary>
    public int AlmacenesPermitidos { get; }

    private CandadoLotes(bool restringido, string conIdAlmacen,
        string sinIdAlmacen, int almacenesPermitidos)
    {
        Restringido = restringido;
        _conIdAlmacen = conIdAlmacen;
        _sinIdAlmacen = sinIdAlmacen;
        AlmacenesPermitidos = almacenesPermitidos;
    }

    /// <summary>
    /// El candado de los lotes con el alcance de almacenes del operador.
    /// </summary>
    public static CandadoLotes Armar()
    {
        // Both clauses are built once, up front. AlmacenDelLote then only has to pick one, without
        // touching the database.
        var (restringido, permitidos) = FranquiciaReportGuard.AlcanceAlmacenes();
        if (!restringido) return SinRestriccion;
        string conIdAlmacen = ReporteFiltros.CandadoFranquicia(
            null, null, AvisoCampana.ExpresionAlmacenLote(true));
        string sinIdAlmacen = ReporteFiltros.CandadoFranquicia(
            null, null, AvisoCampana.ExpresionAlmacenLote(false));
        // If the campaign notice is silenced for these clauses, the count is stored as 0. That 0
        // feeds FranquiciaAlcance.SinLotes through Motivo.
        int conteo = AvisoCampana.SeCalla(new[] { conIdAlmacen, sinIdAlmacen })
            ? 0 : permitidos.Count;
        return new CandadoLotes(true, conIdAlmacen, sinIdAlmacen, conteo);
    }

    /// <summary>
    /// La cláusula del candado sobre el almacén del lote, según exista o no
    /// la columna <c>IdAlmacen</c>; vacía sin restricción.
    /// </summary>
    public string AlmacenDelLote(bool hayIdAlmacen)
    {
        if (!Restringido) return string.Empty;
        return hayIdAlmacen ? _conIdAlmacen : _sinIdAlmacen;
    }

    /// <summary>
    /// El motivo de no enseñar lotes a este operador, o <c>Ninguno</c> si
    /// sí le toca verlos.
    /// </summary>
    public MotivoSinCifras Motivo(bool hayAlmacenLote)
        => FranquiciaAlcance.SinLotes(Restringido, AlmacenesPermitidos, hayAlmacenLote);

    /// <summary>El candado como cláusula parametrizada.</summary>
    public (string Where, MotivoSinCifras Motivo) Para(SqlConnection cnn)
    {
        if (!Restringido) return (string.Empty, MotivoSinCifras.Ninguno);
        var motivo = Motivo(ReporteFiltros.ColExiste(cnn, "Lotes", "Almacen"));
        // A restricted operator with a reason returns a clause that matches no row. A caller that
        // ignores the reason still sees no lots.
        if (motivo != MotivoSinCifras.Ninguno) return (" AND 1=0", motivo);
        return (AlmacenDelLote(ReporteFiltros.ColExiste(cnn, "Lotes", "IdAlmacen")),
            MotivoSinCifras.Ninguno);
    }

    /// <summary>
    /// El pie "de sus tiendas" de este candado.
    /// </summary>
    public string DeSusTiendas => AvisoCampana.DeSusTiendas(Restringido);
}
