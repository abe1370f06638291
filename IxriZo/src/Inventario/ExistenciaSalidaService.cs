/*
 * Works out, before a sale is posted, which articles would be short of stock in a warehouse. Lines
 * are filtered and turned into requirements: kits spread into their components, recipes explode
 * into ingredients and equivalences are added. The requirements are then grouped and compared
 * against stock read in a single query. Shortages finally get readable names. The helpers for
 * stock per size, article names and the size-column check are also used by the posting-side types.
 * Recipe explosions are cached process-wide for a minute when no transaction is involved. Whether
 * Existencias has a size column is checked once and kept.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario;

public static class ExistenciaSalidaService
{
    /// <summary>
    /// One sale line. When SalidasKit has entries, those entries are what leaves and
    /// IdArticulo/Cantidad are ignored. A positive IdArticuloTalla or SinExplotar keeps the line as
    /// a direct requirement with no recipe or equivalences.
    /// </summary>
    public sealed class RenglonSalida
    {
        public int IdArticulo { get; init; }
        public string Descripcion { get; init; } = string.Empty;
        public decimal Cantidad { get; init; }
        public int? IdArticuloTalla { get; init; }
        public IReadOnlyList<(int IdArticulo, decimal Cantidad)>? SalidasKit { get; init; }
        public bool SinExplotar { get; init; }
    }

    /// <summary>
    /// Keyed by article and requested quantity, so the same article at another quantity is a
    /// separate entry. HechaUtc is checked against SegundosCacheReceta on each read.
    /// </summary>
    private static readonly ConcurrentDictionary<(int Id, decimal Cantidad),
        (DateTime HechaUtc, List<(int Id, decimal K)> Consumos)> _cacheReceta = new();

    private const int SegundosCacheReceta = 60;
    /// <summary>
    /// When the cache reaches this many entries it is emptied completely before the new one is
    /// added.
    /// </summary>
    private const int MaximoCacheReceta = 2000;

    /// <param name="soloDe">Si viene, solo son de la venta los faltantes que salen de aquí.</param>
    public static IReadOnlyList<FaltanteExistencia> Faltantes(
        int idAlmacen, IEnumerable<RenglonSalida> renglones,
        IEnumerable<RenglonSalida>? soloDe, out bool falloConsulta)
    {
        falloConsulta = false;
        // With negatives allowed at the register nothing is checked, and falloConsulta stays
        // false.
        if (ExistenciaSalidaConfig.CajaPermiteNegativo) return Array.Empty<FaltanteExistencia>();

        List<RenglonSalida> validos = Validos(renglones);
        if (validos.Count == 0) return Array.Empty<FaltanteExistencia>();

        try
        {
            using SqlConnection con = SqlConnectionFactory.OpenNew();
            List<RequerimientoSalida> reqs = Requerimientos(con, trx: null, validos);
            List<RequerimientoSalida>? soloReqs = soloDe == null
                ? null
                : Requerimientos(con, trx: null, Validos(soloDe));

            // Only articles whose decision demands stock have their stock read.
            var porDescubrir = ExistenciaSalida.Agrupar(reqs)
                .Where(r => ExistenciaSalidaConfig.Decidir(r.IdArticulo).Exige)
                .ToList();

            var existencias = LeerExistencias(con, trx: null, idAlmacen, porDescubrir);

            IReadOnlyList<FaltanteExistencia> todos = ExistenciaSalida.Faltantes(
                reqs,
                (id, talla) => existencias.TryGetValue((id, ExistenciasTieneTalla(con, null) ? talla : null), out decimal d) ? d : 0m,
                id => ExistenciaSalidaConfig.Decidir(id),
                soloReqs);

            return ConNombres(con, null, todos);
        }
        catch (Exception ex)
        {
            // The caller gets no shortages but falloConsulta is true, which tells a failed check
            // apart from a clean one.
            falloConsulta = true;
            AppLogger.Warn("[ExistenciaSalidaService.Faltantes] " + ex.Message);
            return Array.Empty<FaltanteExistencia>();
        }
    }

    /// <summary>
    /// Keeps lines with a positive article id that have either a non-zero quantity or at least one
    /// kit entry. Negative quantities pass.
    /// </summary>
    private static List<RenglonSalida> Validos(IEnumerable<RenglonSalida> renglones)
        => (renglones ?? Enumerable.Empty<RenglonSalida>())
            .Where(r => r is not null && r.IdArticulo > 0
                        && (r.Cantidad != 0 || (r.SalidasKit?.Count ?? 0) > 0))
            .ToList();

    /// <summary>
    /// Convierte los renglones en requerimientos: con talla o sin explotar van tal cual; lo demás
    /// se acumula por artículo, se explota su receta si la tiene capturada y, si no, se agregan
    /// sus equivalencias.
    /// </summary>
    internal static List<RequerimientoSalida> Requerimientos(
        SqlConnection? cnn, SqlTransaction? trx, IReadOnlyList<RenglonSalida> renglones)
    {
        var salida = new List<RequerimientoSalida>();
        // comoArticulo holds the running total per article, and orden keeps first-seen order so
        // the output follows the input.
        var comoArticulo = new Dictionary<int, (decimal Cantidad, string Descripcion)>();
        var orden = new List<int>();

        // Skips non-positive ids and zero amounts and keeps the first non-empty trimmed
        // description. For example, (7, 2, "Pan ") then (7, 3, "Bollo") gives 7 → (5, "Pan").
        void Acumular(int id, decimal q, string? desc)
        {
            if (id <= 0 || q == 0) return;
            if (!comoArticulo.TryGetValue(id, out var previo))
            {
                orden.Add(id);
                previo = (0m, string.Empty);
            }
            comoArticulo[id] = (previo.Cantidad + q,
                previo.Descripcion.Length > 0 ? previo.Descripcion : (desc ?? string.Empty).Trim());
        }

        foreach (RenglonSalida r in renglones)
        {
            if (r.SalidasKit is { Count: > 0 })
            {
                // Kit components are summed with no description, and the kit line's own article is
                // not added.
                foreach (var (id, q) in r.SalidasKit) Acumular(id, q, null);
                continue;
            }

            if (r.IdArticuloTalla is > 0 || r.SinExplotar)
                salida.Add(new RequerimientoSalida(r.IdArticulo, r.Cantidad, r.IdArticuloTalla, r.Descripcion));
            else
                Acumular(r.IdArticulo, r.Cantidad, r.Descripcion);
        }

        // Equivalences are read in one query for every accumulated article, including those that
        // later explode by recipe.
        Dictionary<int, List<(int Id, decimal Q)>> equivalencias = LeerEquivalencias(cnn, trx, orden);

        foreach (int id in orden)
        {
            var (cantidad, descripcion) = comoArticulo[id];
            // A net total of zero or less, for example returns outweighing sales, passes through
            // unchanged with no recipe and no equivalences.
            if (cantidad <= 0)
            {
                salida.Add(new RequerimientoSalida(id, cantidad, null, descripcion));
                continue;
            }

            if (CostoSnapshotService.TieneRecetaCapturada(cnn, trx, id))
            {
                // A null result means the recipe did not explode, so the code falls through to the
                // article itself plus its equivalences. A non-null but empty list adds nothing.
                List<(int Id, decimal K)>? consumos = ConsumosDeReceta(cnn, trx, id, cantidad);
                if (consumos != null)
                {
                    foreach (var (insumo, q) in consumos)
                        salida.Add(new RequerimientoSalida(insumo, q, null, null));
                    continue;
                }
            }

            salida.Add(new RequerimientoSalida(id, cantidad, null, descripcion));
            if (equivalencias.TryGetValue(id, out var lista))
            {
                foreach (var (insumo, factor) in lista)
                {
                    // An equivalence pointing to the article itself is skipped so it is not
                    // counted twice.
                    if (insumo == id) continue;
                    // A factor of zero or less counts as 1, and the result is rounded to 4
                    // decimals. For example, quantity 3 with factor 0.3333 gives 0.9999, and with
                    // factor 0 it gives 3.
                    decimal q = Math.Round(cantidad * (factor <= 0 ? 1m : factor), 4, MidpointRounding.AwayFromZero);
                    if (q > 0) salida.Add(new RequerimientoSalida(insumo, q, null, null));
                }
            }
        }
        return salida;
    }

    private static List<(int Id, decimal K)>? ConsumosDeReceta(
        SqlConnection? cnn, SqlTransaction? trx, int idArticulo, decimal cantidad)
    {
        var clave = (idArticulo, cantidad);
        // The cache is read and written only outside a transaction. Inside one, the plan is always
        // recomputed.
        if (trx == null && _cacheReceta.TryGetValue(clave, out var visto)
            && (DateTime.UtcNow - visto.HechaUtc).TotalSeconds < SegundosCacheReceta)
            return visto.Consumos;

        PlanExplosion plan = InventarioService.PlanearExplosionReceta(cnn, trx, idArticulo, cantidad);
        if (!plan.Exploto || plan.Consumos.Count == 0) return null;

        List<(int Id, decimal K)> consumos = new();
        foreach (ConsumoReceta c in plan.Consumos)
        {
            // Drops entries with no valid article, entries pointing to the exploded article
            // itself, and non-positive amounts.
            if (c.IdArticulo <= 0 || c.IdArticulo == idArticulo || c.Cantidad <= 0) continue;
            consumos.Add((c.IdArticulo, c.Cantidad));
        }

        if (trx == null)
        {
            if (_cacheReceta.Count >= MaximoCacheReceta) _cacheReceta.Clear();
            _cacheReceta[clave] = (DateTime.UtcNow, consumos);
        }
        return consumos;
    }

    private static Dictionary<int, List<(int Id, decimal Q)>> LeerEquivalencias(
        SqlConnection? cnn, SqlTransaction? trx, List<int> ids)
    {
        Dictionary<int, List<(int Id, decimal Q)>> resultado = new();
        if (ids.Count == 0) return resultado;

        try
        {
            using SqlCommand cExiste = new(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.ArticulosEquivalentes', N'U') IS NULL THEN 0 ELSE 1 END",
                cnn, trx);
            // If the equivalences table does not exist, an empty map is returned and no
            // equivalences apply.
            if (Convert.ToInt32(cExiste.ExecuteScalar() ?? 0) == 0) return resultado;

            using SqlCommand c = new(@"
SELECT ae.IdArticuloEquivalente, ae.IdArticulo, ISNULL(ae.Factor, 1) AS Factor
FROM dbo.ArticulosEquivalentes ae
WHERE ae.IdArticuloEquivalente IN (" + string.Join(",", ids) + @")
  AND ISNULL(ae.Activo, 1) = 1
ORDER BY ae.IdArticuloEquivalente, ae.IdArticulo", cnn, trx);
            using SqlDataReader rd = c.ExecuteReader();
            while (rd.Read())
            {
                // Rows are grouped under IdArticuloEquivalente, the sold article, and list
                // IdArticulo with its factor. A null factor becomes 1.
                int antecesor = rd[0] == DBNull.Value ? 0 : Convert.ToInt32(rd[0]);
                int insumo = rd[1] == DBNull.Value ? 0 : Convert.ToInt32(rd[1]);
                decimal f = rd[2] == DBNull.Value ? 1m : Convert.ToDecimal(rd[2]);
                if (antecesor <= 0 || insumo <= 0) continue;
                if (!resultado.TryGetValue(antecesor, out var lista))
                    resultado[antecesor] = lista = new();
                lista.Add((insumo, f));
            }
        }
        catch (Exception ex)
        {
            // On error, the equivalences read so far are still returned.
            AppLogger.Debug("[ExistenciaSalidaService] equivalencias: " + ex.Message);
        }
        return resultado;
    }

    internal static bool ExistenciasTieneTalla(SqlConnection? cnn, SqlTransaction? trx)
    {
        // The check runs on the first call and is reused for the rest of the process.
        if (_existenciasTieneTalla.HasValue) return _existenciasTieneTalla.Value;
        using var c = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.Existencias','IdArticuloTalla') IS NULL THEN 0 ELSE 1 END",
            cnn, trx);
        _existenciasTieneTalla = Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
        return _existenciasTieneTalla.Value;
    }

    private static bool? _existenciasTieneTalla;

    /// <summary>
    /// Existencia por artículo en el almacén, y también por su talla donde la hay.
    /// Lo que no responde queda en cero.
    /// </summary>
    /// <remarks>
    /// Con talla, hay un renglón por (id, talla) y otro de suma por id. Sin talla, todo va a la
    /// clave con talla en nulo.
    /// </remarks>
    private static Dictionary<(int Id, int? Talla), decimal> LeerExistencias(
        SqlConnection? cnn, SqlTransaction? trx, int idAlmacen,
        IReadOnlyList<RequerimientoSalida> reqs)
    {
        var res = new Dictionary<(int Id, int? Talla), decimal>();
        if (reqs.Count == 0) return res;

        bool conTalla = ExistenciasTieneTalla(cnn, trx);
        var ids = reqs.Select(r => r.IdArticulo).Distinct().ToList();
        string sql = (conTalla
            ? @"SELECT IdArticulo, IdArticuloTalla, SUM(ISNULL(Existencia,0))
                     FROM dbo.Existencias
                     WHERE IdAlmacen = @alm AND IdArticulo IN (" + string.Join(",", ids) + @")
                     GROUP BY IdArticulo, IdArticuloTalla"
            : @"SELECT IdArticulo, CAST(NULL AS INT), SUM(ISNULL(Existencia,0))
                     FROM dbo.Existencias
                     WHERE IdAlmacen = @alm AND IdArticulo IN (" + string.Join(",", ids) + @")
                     GROUP BY IdArticulo");

        // Every requested id starts at zero under (id, null), so articles with no rows count as
        // zero available.
        foreach (int id in ids) res[(id, null)] = 0;

        using SqlCommand c = new(sql, cnn, trx);
        c.Parameters.Add("@alm", SqlDbType.Int).Value = idAlmacen;
        using SqlDataReader rd = c.ExecuteReader();
        while (rd.Read())
        {
            int id = Convert.ToInt32(rd[0]);
            int? talla = rd[1] == DBNull.Value ? (int?)null : Convert.ToInt32(rd[1]);
            decimal q = rd[2] == DBNull.Value ? 0 : Convert.ToDecimal(rd[2]);
            // Con talla y sin talla, todo suma a la clave del artículo.
            res[(id, null)] = res.TryGetValue((id, null), out decimal a) ? a + q : q;
            // Per-size keys hold only that size's sum. For example, rows (4, 10, 2) and (4, 11, 3)
            // give (4, null)=5, (4, 10)=2 and (4, 11)=3.
            if (talla.HasValue) res[(id, talla)] = q;
        }
        return res;
    }

    /// <summary>
    /// Existencia por talla cuando viene. Sin leer Existencias.IdArticuloTalla en
    /// instalaciones que no tienen esa columna.
    /// </summary>
    internal static decimal ExistenciaEn(SqlConnection? cnn, SqlTransaction? trx,
        int idArticulo, int? idArticuloTalla, int idAlmacen, bool conTalla)
    {
        // Filters by size only when the column exists and a positive size is given. Otherwise it
        // sums the whole article in the warehouse.
        bool porTalla = conTalla && idArticuloTalla is > 0;
        const string donde = " WHERE IdArticulo=@a AND IdAlmacen=@w";
        string sql = porTalla
            ? "SELECT ISNULL(SUM(Existencia),0) FROM dbo.Existencias" + donde + " AND IdArticuloTalla=@t"
            : "SELECT ISNULL(SUM(Existencia),0) FROM dbo.Existencias" + donde;

        using SqlCommand c = new(sql, cnn, trx);
        c.Parameters.Add("@a", SqlDbType.Int).Value = idArticulo;
        c.Parameters.Add("@w", SqlDbType.Int).Value = idAlmacen;
        if (porTalla) c.Parameters.Add("@t", SqlDbType.Int).Value = idArticuloTalla!.Value;
        object o = c.ExecuteScalar();
        return o == null || o == DBNull.Value ? 0 : Convert.ToDecimal(o);
    }

    /// <summary>Clave + descripción del artículo, y la talla si el faltante es de una.</summary>
    internal static string Nombre(SqlConnection? cnn, SqlTransaction? trx, int idArticulo, int? idArticuloTalla = null)
    {
        // This fallback is returned when no name is found or the lookup fails.
        string nombre = $"Artículo {idArticulo}";
        try
        {
            using SqlConnection? propia = cnn == null ? SqlConnectionFactory.OpenNew() : null;
            SqlConnection? c = cnn ?? propia;
            // The caller's transaction is used only with the caller's connection. A newly opened
            // connection runs without one.
            SqlTransaction? t = cnn == null ? null : trx;

            using (SqlCommand ca = new("SELECT LTRIM(RTRIM(ISNULL(Clave,'') + ' - ' + ISNULL(NULLIF(Descripcion,''), ISNULL(Nombre,'')))) FROM dbo.Articulos WHERE IdArticulo = @id", c, t))
            {
                ca.Parameters.Add("@id", SqlDbType.Int).Value = idArticulo;
                string? n = ca.ExecuteScalar()?.ToString()?.Trim();
                // When both key and description are empty, the query yields "-", so the fallback
                // name is kept.
                if (!string.IsNullOrEmpty(n) && n != "-") nombre = n!;
            }

            if (idArticuloTalla is > 0)
            {
                using SqlCommand ct = new(
                    "SELECT t.Valor FROM dbo.ArticulosTalla at INNER JOIN dbo.Tallas t ON t.IdTalla = at.IdTalla WHERE at.IdArticuloTalla = @iat", c, t);
                ct.Parameters.Add("@iat", SqlDbType.Int).Value = idArticuloTalla.Value;
                string? v = ct.ExecuteScalar()?.ToString()?.Trim();
                // The size is appended only when its value is found, for example "… - Talla 28".
                if (!string.IsNullOrEmpty(v)) nombre += " - Talla " + v;
            }
        }
        catch (Exception ex)
        {
            // An error here keeps whatever was built before it, such as the article name without
            // the size.
            AppLogger.Debug($"[ExistenciaSalidaService] nombre de {idArticulo}: {ex.Message}");
        }
        return nombre;
    }

    private static IReadOnlyList<FaltanteExistencia> ConNombres(
        SqlConnection? cnn, SqlTransaction? trx, IReadOnlyList<FaltanteExistencia> faltantes)
    {
        // When every shortage already has a description, the same list is returned without
        // queries.
        if (faltantes.Count == 0 || faltantes.All(f => f.Descripcion.Length > 0)) return faltantes;
        var conNombre = new List<FaltanteExistencia>(faltantes.Count);
        foreach (var f in faltantes)
            conNombre.Add(f.Descripcion.Length > 0
                ? f
                : new FaltanteExistencia(f.IdArticulo, f.IdArticuloTalla,
                    Nombre(cnn, trx, f.IdArticulo, f.IdArticuloTalla), f.Disponible, f.Requerido));
        return conNombre;
    }
}
