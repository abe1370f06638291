using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante;

/// <summary>
/// Catálogo de frases rápidas de la comanda y su alcance, leído UNA sola vez por sesión.
/// El flujo de captura de una comanda pasa por aquí en cada artículo, así que leer el
/// catálogo completo cada vez sería un viaje a SQL Server por click en restaurante.
/// </summary>
internal static class ObservacionesRapidasCache
{
    /// <summary>
    /// One lock guards every cached field; SQL reads happen outside it, so two threads can load the
    /// catalogue at once and the last to publish wins.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Null means not loaded yet: CargarCatalogo only skips the database when this is non-null.
    /// </summary>
    private static List<(int IdObservacion, string Texto)> _frases;
    private static Dictionary<int, IReadOnlyList<LigaObservacion>> _ligas;
    private static List<LigaObservacion>? _obligatorias;
    /// <summary>
    /// Per-article category, family and subfamily, filled on demand and never evicted except by
    /// Invalidar.
    /// </summary>
    private static readonly Dictionary<int, ArticuloObservable> _articulos = new();

    /// <summary>Borrar tras editar el catálogo en el catálogo de frases.</summary>
    public static void Invalidar()
    {
        lock (_lock)
        {
            // Clearing _frases alone is what forces the next reader to reload; the other fields
            // are reset so a failed reload leaves no stale rules.
            _frases = null;
            _ligas = null;
            _obligatorias = null;
            _articulos.Clear();
        }
    }

    /// <summary>
    /// ¿La regla de la casa exige AL MENOS una observación para este artículo?
    /// Lo consume el flujo de captura: antes de confirmar la línea, si esto es cierto
    /// y no se eligió ninguna, no deja seguir (no avisa, no sugiere: no deja).
    /// </summary>
    public static bool EsObligatoria(int idArticulo)
    {
        // Ids of zero or below never require a note and never reach the database.
        if (idArticulo <= 0)
            return false;

        CargarCatalogo();

        // The reference is copied under the lock and used outside it; a concurrent Invalidar swaps
        // the field, not this list.
        List<LigaObservacion>? obligatorias;
        lock (_lock)
        {
            obligatorias = _obligatorias;
        }
        // Null here means the load failed; like an empty rule table, it lets every line through.
        if (obligatorias == null || obligatorias.Count == 0)
            return false;

        return ObservacionAlcance.Exige(obligatorias, ResolverArticulo(idArticulo));
    }

    /// <summary>
    /// Frases VIGENTES para este artículo, en su orden. Lo consume el flujo de captura
    /// de una comanda: una frase fuera de su lugar no es una sugerencia, es un mal dato.
    /// </summary>
    public static IReadOnlyList<string> Frases(int idArticulo)
    {
        CargarCatalogo();

        List<(int IdObservacion, string Texto)> frases;
        Dictionary<int, IReadOnlyList<LigaObservacion>> ligas;
        lock (_lock)
        {
            // After a failed load _frases stays null, so an empty list yields no suggestions
            // instead of throwing.
            frases = _frases ?? new();
            ligas = _ligas;
        }

        var articulo = ResolverArticulo(idArticulo);
        // ligas may be null after a failed load; Filtrar receives it as is.
        return ObservacionAlcance.Filtrar(
            frases.ConvertAll(f => (f.IdObservacion, f.Texto)), ligas, articulo);
    }

    private static void CargarCatalogo()
    {
        lock (_lock)
        {
            // Only the check is locked; the queries below run without holding the lock so readers
            // are not blocked behind SQL Server.
            if (_frases != null)
                return;
        }

        var frases = new List<(int, string)>();
        var ligas = new Dictionary<int, IReadOnlyList<LigaObservacion>>();
        var obligatorias = new List<LigaObservacion>();
        try
        {
            using var cn = new SqlConnection(ConexionRouter.CadenaActiva());
            cn.Open();

            // IF OBJECT_ID lets a database without the table return no result set, so the reader
            // yields zero rows instead of failing.
            using (var cmd = new SqlCommand(@"
                    IF OBJECT_ID('dbo.ObservacionesRapidas','U') IS NOT NULL
                        SELECT IdObservacion, Texto FROM dbo.ObservacionesRapidas
                        WHERE ISNULL(Activo,1) = 1 ORDER BY Orden, Texto", cn))
            using (var dr = cmd.ExecuteReader())
                while (dr.Read())
                    frases.Add((Convert.ToInt32(dr["IdObservacion"]),
                                dr["Texto"]?.ToString() ?? ""));

            // Scope rows are grouped by note id so Filtrar can look up all rules of one note in
            // one step.
            var temporales = new Dictionary<int, List<LigaObservacion>>();
            using (var cmd = new SqlCommand(@"
                    IF OBJECT_ID('dbo.ObservacionesRapidasAlcance','U') IS NOT NULL
                        SELECT IdObservacion, Ambito, IdReferencia, Excluir
                        FROM dbo.ObservacionesRapidasAlcance", cn))
            using (var dr = cmd.ExecuteReader())
                while (dr.Read())
                {
                    int idObs = Convert.ToInt32(dr["IdObservacion"]);
                    if (!temporales.TryGetValue(idObs, out var lista))
                        temporales[idObs] = lista = new();
                    lista.Add(new LigaObservacion(idObs,
                        (AmbitoObservacion)Convert.ToByte(dr["Ambito"]),
                        Convert.ToInt32(dr["IdReferencia"]),
                        Convert.ToBoolean(dr["Excluir"])));
                }
            foreach (var kv in temporales)
                ligas[kv.Key] = kv.Value;

            using (var cmd = new SqlCommand(@"
                    IF OBJECT_ID('dbo.ObservacionesObligatorias','U') IS NOT NULL
                        SELECT Ambito, IdReferencia, Excluir
                        FROM dbo.ObservacionesObligatorias", cn))
            using (var dr = cmd.ExecuteReader())
                while (dr.Read())
                    obligatorias.Add(new LigaObservacion(0,
                        (AmbitoObservacion)Convert.ToByte(dr["Ambito"]),
                        Convert.ToInt32(dr["IdReferencia"]),
                        Convert.ToBoolean(dr["Excluir"])));
        }
        catch (Exception ex)
        {
            // Sin catálogo no hay sugerencias: la comanda absorbe el fallo y captura igual.
            AppLogger.Debug("[ObservacionesRapidas] " + ex.Message);
            // Returning before the publish keeps _frases null, so the next call retries the whole
            // load.
            return;
        }

        // All three collections are published together, so a reader never sees phrases from one
        // load with rules from another.
        lock (_lock)
        {
            _frases = frases;
            _ligas = ligas;
            _obligatorias = obligatorias;
        }
    }

    /// <summary>
    /// El artículo aporta su categoría, familia y subfamilia. Las tres columnas son
    /// OPCIONALES en el esquema: se detectan antes de leerlas, porque en una base sobre
    /// la que el migrador no corrió la columna no existe y el `SELECT IdCategoria` mataría
    /// toda la carga de sugerencias.
    /// </summary>
    private static ArticuloObservable ResolverArticulo(int idArticulo)
    {
        // Non-positive ids get an all-zero article and are not cached.
        if (idArticulo <= 0)
            return new ArticuloObservable(0, 0, 0, 0);

        lock (_lock)
        {
            if (_articulos.TryGetValue(idArticulo, out var ya))
                return ya;
        }

        int idCategoria = 0, idFamilia = 0, idSubfamilia = 0;
        try
        {
            using var cn = new SqlConnection(ConexionRouter.CadenaActiva());
            cn.Open();

            bool tieneCategoria, tieneFamilia, tieneSubfamilia;
            // COL_LENGTH returns NULL for a missing column; each flag decides whether the query
            // below reads the column or a literal 0.
            using (var cmd = new SqlCommand(@"
                    SELECT CASE WHEN COL_LENGTH('dbo.Articulos','IdCategoria')  IS NULL THEN 0 ELSE 1 END,
                           CASE WHEN COL_LENGTH('dbo.Articulos','IdFamilia')    IS NULL THEN 0 ELSE 1 END,
                           CASE WHEN COL_LENGTH('dbo.Articulos','IdSubfamilia') IS NULL THEN 0 ELSE 1 END", cn))
            using (var dr = cmd.ExecuteReader())
            {
                dr.Read();
                tieneCategoria = Convert.ToInt32(dr.GetValue(0)) == 1;
                tieneFamilia = Convert.ToInt32(dr.GetValue(1)) == 1;
                tieneSubfamilia = Convert.ToInt32(dr.GetValue(2)) == 1;
            }

            // The interpolated text comes only from the fixed strings above; the article id still
            // goes as a parameter.
            using var q = new SqlCommand($@"
                    SELECT {(tieneCategoria ? "ISNULL(IdCategoria,0)" : "0")},
                           {(tieneFamilia ? "ISNULL(IdFamilia,0)" : "0")},
                           {(tieneSubfamilia ? "ISNULL(IdSubfamilia,0)" : "0")}
                    FROM dbo.Articulos WHERE IdArticulo = @a", cn);
            q.Parameters.AddWithValue("@a", idArticulo);
            using var dr2 = q.ExecuteReader();
            // An article not found keeps all three ids at 0 and is still cached as such.
            if (dr2.Read())
            {
                idCategoria = Convert.ToInt32(dr2.GetValue(0));
                idFamilia = Convert.ToInt32(dr2.GetValue(1));
                idSubfamilia = Convert.ToInt32(dr2.GetValue(2));
            }
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[ObservacionesRapidas] artículo: " + ex.Message);
        }

        // Even after a failed query the zero result is cached, so that article is not retried
        // until Invalidar.
        var art = new ArticuloObservable(idArticulo, idCategoria, idFamilia, idSubfamilia);
        lock (_lock)
        {
            _articulos[idArticulo] = art;
        }
        return art;
    }
}
