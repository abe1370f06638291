using System.Data;
using IxriZo.Core.Ventas;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using static IxriZo.Configuracion.HorarioSistema;

namespace IxriZo.Precios;

/// <summary>
/// Promoción tipo A×B (lleva A, paga B).
///
/// Reglas mínimas:
///  1. Aplica a artículos listados en PromocionesAxBDetalle o cubiertos por sus agrupaciones.
///  2. Si VecesUsada >= CantidadLimite (vigencia por cantidad), no aplica.
/// </summary>
public static class PromocionesAxBService
{
    /// <summary>
    /// Promoción vigente para el artículo (A, B). Ventana de fechas cuando TipoVigencia='F' (BETWEEN
    /// FechaInicio/FechaFin sobre la fecha del sistema) y cupo cuando TipoVigencia='C' (VecesUsada &lt;
    /// CantidadLimite). Null si ninguna aplica o si la consulta falla.
    /// </summary>
    public static (int A, int B)? ObtenerPromocionAxB(int idArticulo,
                                                      int idTienda    = 0,
                                                      int idAlmacen   = 0,
                                                      int nivelPrecio = 0)
        => ObtenerPromocionAxB(idArticulo, idTienda, idAlmacen, nivelPrecio, out _);

    /// <summary>
    /// Igual que la sobrecarga anterior, pero avisa si la consulta FALLÓ.
    /// </summary>
    public static (int A, int B)? ObtenerPromocionAxB(int idArticulo, int idTienda, int idAlmacen,
                                                      int nivelPrecio, out bool falloConsulta)
    {
        var conId = ObtenerPromocionAxBConId(idArticulo, idTienda, idAlmacen, nivelPrecio, out falloConsulta);
        // Null covers both "no promotion" and "query failed"; falloConsulta is passed through so
        // the caller can tell which.
        if (conId is null) return null;
        return (conId.Value.A, conId.Value.B);
    }

    /// <summary>
    /// Igual que ObtenerPromocionAxB pero devuelve también el IdPromocion. falloConsulta indica
    /// que la consulta falló (el resultado es null en ese caso).
    /// </summary>
    public static (int IdPromocion, int A, int B)? ObtenerPromocionAxBConId(
                                    int idArticulo, int idTienda, int idAlmacen, int nivelPrecio,
                                    out bool falloConsulta)
    {
        falloConsulta = false;
        try
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            // The SQL text is built on an open connection because the agrupación, alcance and
            // nivel clauses depend on which tables exist in this database.
            using var cmd = new SqlCommand(SqlPromocionDeArticulo(cnn, "@IdArticulo"), cnn);
            cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
            cmd.Parameters.AddWithValue("@IdTienda",   idTienda);
            cmd.Parameters.AddWithValue("@IdAlmacen",  idAlmacen);
            cmd.Parameters.AddWithValue("@Nivel",      nivelPrecio);

            using var r = cmd.ExecuteReader();
            // No row means no promotion applies; falloConsulta stays false, so callers can tell
            // this apart from a failed query.
            if (!r.Read()) return null;

            return (Convert.ToInt32(r["IdPromocion"]),
                    Convert.ToInt32(r["CantidadA"]),
                    Convert.ToInt32(r["CantidadB"]));
        }
        catch (Exception ex)
        {
            // Any error, whether connection, SQL or conversion, is turned into a null result with
            // falloConsulta = true, so callers must check the flag to tell failure from absence.
            falloConsulta = true;
            AppLogger.Debug($"[PromocionesAxBService] {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// UN texto SQL: la promo A×B MEJOR para el artículo como fila
    /// (IdPromocion, CantidadA, CantidadB). El alcance de PromocionesAxBAgrupacion se
    /// expresa con EXISTS. exprArticulo es la expresión de artículo del llamador
    /// (parámetro @IdArticulo en el caso único; `a.IdArticulo` de una lista VALUES (...)
    /// en el de lote, donde un OUTER APPLY repite esta consulta por artículo).
    /// </summary>
    private static string SqlPromocionDeArticulo(SqlConnection cnn, string exprArticulo)
        => $@"
SELECT TOP 1 p.IdPromocion, p.CantidadA, p.CantidadB
FROM   PromocionesAxB p
WHERE  (EXISTS (SELECT 1 FROM PromocionesAxBDetalle pd WHERE pd.IdPromocion = p.IdPromocion AND pd.IdArticulo = {exprArticulo}){CondicionAgrupacion(cnn, null, exprArticulo)})
  AND  p.Activo = 1
  AND  p.CantidadA > p.CantidadB
  AND  (
       (p.TipoVigencia = 'F'
        AND p.FechaInicio IS NOT NULL AND p.FechaFin IS NOT NULL
        AND CAST({SqlAhora()} AS DATE) BETWEEN p.FechaInicio AND p.FechaFin)
    OR (p.TipoVigencia = 'C'
        AND p.CantidadLimite IS NOT NULL
        AND p.VecesUsada < p.CantidadLimite)
  )
  {OfertasService.ClausulaAlcance("PromocionesAxBAlcance", "IdPromocion", "p", OfertasService.TablaExisteCacheada(cnn, "PromocionesAxBAlcance"))}
  {OfertasService.ClausulaNivel("PromocionesAxBNivel", "IdPromocion", "p", OfertasService.TablaExisteCacheada(cnn, "PromocionesAxBNivel"))}
ORDER BY CAST(p.CantidadA - p.CantidadB AS DECIMAL(18,6)) / p.CantidadA DESC, p.IdPromocion";

    /// <summary>
    /// La misma consulta que ObtenerPromocionAxBConId para VARIOS artículos a la vez (lotes de 500):
    /// la promoción A×B mejor de CADA artículo pedido, con un trío (IdPromocion, A, B) o null
    /// cuando ninguna le aplica. Si la consulta falla, devuelve un diccionario vacío y
    /// falloConsulta = true.
    /// </summary>
    public static Dictionary<int, (int IdPromocion, int A, int B)?> ObtenerPromocionesAxBConId(IEnumerable<int> idsArticulo, int idTienda, int idAlmacen, int nivelPrecio, out bool falloConsulta)
    {
        falloConsulta = false;
        var res = new Dictionary<int, (int, int, int)?>();
        // Ids of zero or less are dropped and duplicates removed before batching, so each VALUES
        // row is a distinct positive article and the result holds one entry per id.
        var ids = idsArticulo.Where(i => i > 0).Distinct().ToList();
        if (ids.Count == 0) return res;
        try
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            // The SQL text is built once per call with `a.IdArticulo` as the article expression,
            // so the table-existence and column checks inside it run once, not once per batch.
            var sqlBase = SqlPromocionDeArticulo(cnn, "a.IdArticulo");
            // Batches of 500 keep the parameter count per command at 500 article parameters plus
            // @IdTienda, @IdAlmacen and @Nivel. For 1,234 ids this runs three commands: 500, 500
            // and 234.
            for (int bi = 0; bi < ids.Count; bi += 500)
            {
                var lote = ids.Skip(bi).Take(500).ToList();
                using var cmd = new SqlCommand($"" +
                    $"\r\nSELECT a.IdArticulo, x.IdPromocion, x.CantidadA, x.CantidadB" +
                    $"\r\nFROM   (VALUES {string.Join(",", lote.Select((_, k) => $"(@a{k})"))}) a(IdArticulo)" +
                    $"\r\nOUTER APPLY ({sqlBase}) x", cnn);
                // Parameter names @a0..@aN restart at zero in every batch because each batch uses
                // a fresh command.
                for (int k = 0; k < lote.Count; k++) cmd.Parameters.AddWithValue($"@a{k}", lote[k]);
                cmd.Parameters.AddWithValue("@IdTienda", idTienda);
                cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen);
                cmd.Parameters.AddWithValue("@Nivel", nivelPrecio);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    int a = Convert.ToInt32(r["IdArticulo"]);
                    // A null IdPromocion means OUTER APPLY found no promotion for that article; it
                    // is stored as a null value, not left out.
                    res[a] = r["IdPromocion"] == DBNull.Value ? null
                           : (Convert.ToInt32(r["IdPromocion"]), Convert.ToInt32(r["CantidadA"]), Convert.ToInt32(r["CantidadB"]));
                }
            }
            // Fills every requested id that got no row, so callers can tell "no promotion" (null
            // value) apart from "not asked" (missing key). OUTER APPLY already yields a null row
            // per article, so this is a guard for ids the reader never returned.
            foreach (var i in ids) if (!res.ContainsKey(i)) res[i] = null;   // sin promoción A×B
            return res;
        }
        catch (Exception ex)
        {
            falloConsulta = true;
            AppLogger.Debug($"[PromocionesAxBService.Lote] {ex.Message}");
            // On failure a new empty dictionary is returned, not the partly filled one, so results
            // from earlier batches are never handed back alongside falloConsulta = true.
            return new Dictionary<int, (int, int, int)?>();
        }
    }

    /// <summary>
    /// Condición con la que un SELECT de la familia SqlPromocionDeArticulo resuelve, además del
    /// vínculo por artículo, los ámbitos AGRUPADOS (familia / categoría / tipo): "" si la base no
    /// tiene la tabla; en otro caso " OR " + la condición de PromocionesAxBAgrupacion sobre las
    /// columnas del artículo.
    /// </summary>
    internal static string CondicionAgrupacion(SqlConnection cnn, SqlTransaction? tx = null,
                                               string exprArticulo = "@IdArticulo")
    {
        // Databases without the agrupación table match by PromocionesAxBDetalle only, so the same
        // query text works before and after that table is added.
        if (!OfertasService.TablaExisteCacheada(cnn, "PromocionesAxBAgrupacion")) return string.Empty;
        var probeAgr = IxriZo.Core.Ventas.AgrupadorSql.Condicion(
            "dbo.PromocionesAxBAgrupacion", "IdPromocion", "p", "IdPromocion", exprArticulo,
            AgrupadorArticulosRepo.Columnas(cnn, tx));
        // An empty condition from AgrupadorSql adds nothing, so the WHERE falls back to the
        // article-detail EXISTS alone. Otherwise the leading " OR " joins onto that EXISTS inside
        // the same parentheses.
        return probeAgr.Length == 0 ? string.Empty : " OR " + probeAgr;
    }

    /// <summary>
    /// CantidadA/CantidadB de la promoción; null si no existe o si la consulta falla.
    /// </summary>
    public static (int A, int B)? ObtenerAB(int idPromocion)
    {
        try
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand("SELECT CantidadA, CantidadB FROM dbo.PromocionesAxB WHERE IdPromocion=@id", cnn);
            cmd.Parameters.AddWithValue("@id", idPromocion);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            return (Convert.ToInt32(r[0]), Convert.ToInt32(r[1]));
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[PromocionesAxBService.ObtenerAB] {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// True si la base tiene la tabla dbo.PromocionesAxBAgrupacion (false también si la consulta falla).
    /// </summary>
    public static bool HayTablaAgrupacion()
    {
        try
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.PromocionesAxBAgrupacion',N'U') IS NULL THEN 0 ELSE 1 END", cnn);
            // A null scalar counts as 0, meaning the table is missing.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }

    /// <summary>
    /// Las agrupaciones de una PromocionesAxB como filas para el administrador (familia,
    /// categoría o tipo). Lista vacía si la promoción es nueva o la base no tiene la
    /// tabla de agrupación.
    /// </summary>
    public static System.Collections.Generic.List<IxriZo.Core.Ventas.VolumenAgrupado.Miembro>
        ObtenerAgrupaciones(int idPromocion)
    {
        var res = new System.Collections.Generic.List<IxriZo.Core.Ventas.VolumenAgrupado.Miembro>();
        // A new promotion (id <= 0) or a database without the table gives an empty list without
        // opening a query connection.
        if (idPromocion <= 0 || !HayTablaAgrupacion()) return res;
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(
            "SELECT Ambito, IdAmbito, Texto FROM dbo.PromocionesAxBAgrupacion WHERE IdPromocion=@id ORDER BY IdPromocionAgrupacion", cnn);
        cmd.Parameters.AddWithValue("@id", idPromocion);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            res.Add(new VolumenAgrupado.Miembro(idPromocion, Convert.ToString(r.GetValue(0)) ?? "",
                r.IsDBNull(1) ? (int?)null : Convert.ToInt32(r.GetValue(1)),
                r.IsDBNull(2) ? null : Convert.ToString(r.GetValue(2))));
        return res;
    }

    /// <summary>
    /// Guarda (en la transacción del Guardar) las agrupaciones de la promoción: delete-all +
    /// reinsert de los VolumenAgrupado.Miembro válidos sin duplicados. Falla explícito si la
    /// base no tiene PromocionesAxBAgrupacion y hay agrupaciones que guardar (si no hay nada
    /// que guardar, no hace nada).
    /// </summary>
    internal static void GuardarAgrupacionesEnTx(SqlConnection cnn, SqlTransaction tx, int idPromocion,
        System.Collections.Generic.IEnumerable<IxriZo.Core.Ventas.VolumenAgrupado.Miembro> reglas)
    {
        // Only Familia, Subfamilia, Categoria and Tipo are kept. Tipo needs non-blank text, and
        // the others need IdAmbito > 0. Duplicates are collapsed on (Ambito, IdAmbito, normalized
        // Texto), keeping the first occurrence.
        var validas = (reglas ?? System.Linq.Enumerable.Empty<IxriZo.Core.Ventas.VolumenAgrupado.Miembro>())
            .Where(m => (m.Ambito == "Familia" || m.Ambito == "Subfamilia" || m.Ambito == "Categoria" || m.Ambito == "Tipo")
                && (m.Ambito == "Tipo" ? !string.IsNullOrWhiteSpace(m.Texto) : m.IdAmbito > 0))
            .GroupBy(m => (m.Ambito, m.IdAmbito, Texto: VolumenAgrupado.NormalizarTexto(m.Texto)))
            .Select(g => g.First())
            .ToList();
        // The table check runs on the caller's transaction, so it sees the same state as the
        // delete and inserts that follow.
        using (var chk = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.PromocionesAxBAgrupacion',N'U') IS NULL THEN 0 ELSE 1 END", cnn, tx))
            if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0)
            {
                // With no table and nothing valid to save, the call returns quietly, so promotions
                // without agrupaciones still save on older databases.
                if (validas.Count == 0) return;
                throw new InvalidOperationException("Esta base no tiene la tabla de agrupaciones de promociones A×B (migración 1.9.320.99): la familia, categoría o tipo no se puede guardar hasta aplicarla (Administración → Verificar tablas).");
            }
        // Delete-all then reinsert: the final rows match `validas` exactly, and an empty list
        // clears every agrupación of the promotion.
        using (var del = new SqlCommand("DELETE FROM dbo.PromocionesAxBAgrupacion WHERE IdPromocion=@id", cnn, tx))
        { del.Parameters.AddWithValue("@id", idPromocion); del.ExecuteNonQuery(); }
        foreach (var m in validas)
        {
            using var ins = new SqlCommand(
                "INSERT INTO dbo.PromocionesAxBAgrupacion (IdPromocion, Ambito, IdAmbito, Texto) VALUES (@id, @a, @i, @t)", cnn, tx);
            ins.Parameters.AddWithValue("@id", idPromocion);
            ins.Parameters.AddWithValue("@a", m.Ambito);
            // Tipo rows store text and a null IdAmbito; the other kinds store IdAmbito and null
            // text. The filter above guarantees the value used here is present.
            ins.Parameters.AddWithValue("@i", m.Ambito == "Tipo" ? DBNull.Value : (object)m.IdAmbito!.Value);
            ins.Parameters.AddWithValue("@t", m.Ambito == "Tipo" ? m.Texto!.Trim() : DBNull.Value);
            ins.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Alcance TIENDA/ALMACÉN de la promoción A×B desde la tabla
    /// espejo PromocionesAxBAlcance.
    /// </summary>
    public static (List<int> Tiendas, List<int> Almacenes) ObtenerAlcance(int idPromocion)
        => AlcancePromocionesRepo.Leer(TablaAlcance.PromocionesAxB, idPromocion);

    /// <summary>
    /// Niveles que ven esta promoción (PromocionesAxBNivel).
    /// </summary>
    public static System.Collections.Generic.List<int> ObtenerNiveles(int idPromocion)
        => OfertasService.ObtenerNivelesGenerico("PromocionesAxBNivel", "IdPromocion", idPromocion);

    // ─── Fórmula mínima ──────────────────────────────────────
    // Descuento % = (piezas sin cobro / cantidad) * 100, con
    // piezas sin cobro = Floor(cantidad / A) * (A - B).
    public static decimal CalcularDescuentoAxB(int a, int b, decimal cantidad)
    {
        // A zero or negative quantity, A of zero or less, or B >= A gives 0%, which also rules out
        // division by zero. Example: A=3, B=2, cantidad=7 gives Floor(7/3)=2 free pieces, and 2 ×
        // 1 / 7 × 100 ≈ 28.57%.
        if (cantidad <= 0 || a <= 0 || b >= a) return 0m;
        return Math.Floor(cantidad / a) *
               (a - b) /
               cantidad *
               100m;
    }

    /// <summary>
    /// True si existe AL MENOS una promoción A×B activa con tope por CANTIDAD
    /// (TipoVigencia='C', CantidadLimite y VecesUsada&lt;CantidadLimite). Ante un error responde true.
    /// </summary>
    [System.Obsolete("El tope se consume DENTRO de la venta: PromocionesConsumoService.ConsumirEnTx (V602).", true)]
    public static bool HayPromocionesPorCantidadActivas()
    {
        try
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand("SELECT CASE WHEN EXISTS (SELECT 1 FROM PromocionesAxB WHERE Activo = 1 AND TipoVigencia = 'C' AND CantidadLimite IS NOT NULL AND VecesUsada < CantidadLimite) THEN 1 ELSE 0 END", cnn);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return true; }
    }

    /// <summary>
    /// Suma a VecesUsada los usos de promoción (TipoVigencia='C') que consumió la cantidad vendida
    /// del artículo, sin pasar del CantidadLimite. Best-effort: los errores solo se registran.
    /// </summary>
    [System.Obsolete("El tope se consume DENTRO de la venta: PromocionesConsumoService.ConsumirEnTx (V602).", true)]
    public static void RegistrarUsosPromocion(int idArticulo, decimal cantidad)
    {
        try
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            // a starts at 2 only as an initial value; it is always overwritten once a row is read.
            int idPromo = 0, a = 2;
            using (var sel = new SqlCommand(@"
SELECT TOP 1 p.IdPromocion, p.CantidadA
FROM   PromocionesAxB p
INNER JOIN PromocionesAxBDetalle pd ON pd.IdPromocion = p.IdPromocion
WHERE  pd.IdArticulo = @IdArticulo
  AND  p.Activo = 1
  AND  p.TipoVigencia = 'C'
  AND  p.CantidadLimite IS NOT NULL
  AND  p.VecesUsada < p.CantidadLimite", cnn))
            {
                sel.Parameters.AddWithValue("@IdArticulo", idArticulo);
                using var r = sel.ExecuteReader();
                if (!r.Read()) return;
                idPromo = Convert.ToInt32(r["IdPromocion"]);
                a       = Convert.ToInt32(r["CantidadA"]);
            }
            // Uses of the promotion are whole groups of A: selling 7 pieces with A=3 gives 2 uses,
            // and fewer than A gives 0 and no update.
            int usos = (int)Math.Floor((double)cantidad / a);
            if (usos <= 0) return;
            using var upd = new SqlCommand(@"
UPDATE PromocionesAxB
SET    VecesUsada = VecesUsada + @Usos
WHERE  IdPromocion = @Id
  AND  TipoVigencia = 'C'
  AND  CantidadLimite IS NOT NULL
  AND  VecesUsada + @Usos <= CantidadLimite", cnn);
            upd.Parameters.AddWithValue("@Usos", usos);
            upd.Parameters.AddWithValue("@Id", idPromo);
            // The WHERE re-checks the cap at update time, so a sale that would push VecesUsada
            // over CantidadLimite updates nothing and is only logged, not partly applied.
            if (upd.ExecuteNonQuery() == 0)
                IxriZo.Helpers.AppLogger.Debug(
                    $"[PromocionesAxBService] Límite de usos alcanzado — promo {idPromo} no registrada (concurrent cap).");
        }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[PromocionesAxBService] {ex.Message}"); }
    }

    // ─── Mantenimiento (Administración ▸ Promociones) ──────────────────

    /// <summary>
    /// Lista de promociones A×B con su cabecera (cantidades, vigencia y tope de uso) para el
    /// administrador; primero las activas, por nombre.
    /// </summary>
    public static DataTable ObtenerPromociones()
    {
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        var dt = new DataTable();
        using var cmd = new SqlCommand(@"
SELECT IdPromocion, Nombre, CantidadA, CantidadB, TipoVigencia,
       FechaInicio, FechaFin, CantidadLimite, VecesUsada, Activo
FROM   PromocionesAxB
ORDER  BY Activo DESC, Nombre", cnn);
        using var da = new SqlDataAdapter(cmd);
        da.Fill(dt);
        return dt;
    }

    /// <summary>
    /// Artículos de la promoción con su clave, nombre y precio de venta, ordenados por clave.
    /// </summary>
    public static DataTable ObtenerDetalle(int idPromocion)
    {
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        // Las columnas de Articulos varían entre bases: se toma la primera que exista.
        var colClave   = DetectarColumna("Articulos", "Clave", "Codigo", "SKU");
        var colNombre  = DetectarColumna("Articulos", "Descripcion", "Nombre");
        var colPrecio  = DetectarColumna("Articulos", "PrecioBase", "PrecioVenta", "Precio");
        var sql = $@"
SELECT pd.IdDetalle, pd.IdArticulo,
       a.{colClave}    AS Clave,
       a.{colNombre} AS NombreArticulo,
       ISNULL(a.{colPrecio}, 0) AS PrecioVenta
FROM   PromocionesAxBDetalle pd
INNER JOIN Articulos a ON a.IdArticulo = pd.IdArticulo
WHERE  pd.IdPromocion = @IdPromocion
ORDER  BY a.{colClave}";

        var dt = new DataTable();
        using var cmd = new SqlCommand(sql, cnn);
        cmd.Parameters.AddWithValue("@IdPromocion", idPromocion);
        using var da = new SqlDataAdapter(cmd);
        da.Fill(dt);
        return dt;
    }

    /// <summary>
    /// Persiste la promoción A×B con sus artículos (PromocionesAxBDetalle), agrupaciones, alcance
    /// y niveles en una sola transacción. Devuelve el id resultante.
    /// </summary>
    public static int GuardarConDetalle(
        int? idPromocion, string nombre, int cantidadA, int cantidadB, char tipoVigencia,
        DateTime? fechaInicio, DateTime? fechaFin, int? cantidadLimite, bool activo,
        IEnumerable<int> idsArticulos,
        IEnumerable<IxriZo.Core.Ventas.VolumenAgrupado.Miembro>? agrupaciones,
        IReadOnlyCollection<int> tiendas, IReadOnlyCollection<int> almacenes,
        IReadOnlyCollection<int> niveles,
        IxriZo.Core.Franquicias.UsuarioPromociones usuario)
    {
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        // Every write below shares this transaction; any exception rolls back everything,
        // including the audit entry, and is rethrown to the caller.
        using var tx  = cnn.BeginTransaction();
        try
        {
            // Promoción fuera del alcance de quien la edita
            // → revienta acá, antes de tocar nada.
            AlcancePromocionesRepo.ExigirPuedeGuardar(cnn, tx, TablaAlcance.PromocionesAxB,
                idPromocion, usuario, IxriZo.Core.Franquicias.TextoPromocion.PromocionAxB, tiendas, almacenes);
            // Any id that is null or not positive counts as a new promotion (alta); this decides
            // both INSERT vs UPDATE and the audit text.
            bool esAlta = idPromocion is not > 0;
            int IdPromo;
            if (idPromocion is > 0)
            {
                using var up = new SqlCommand(@"
UPDATE PromocionesAxB
SET    Nombre=@Nombre, CantidadA=@A, CantidadB=@B, TipoVigencia=@Tipo,
       FechaInicio=@Inicio, FechaFin=@Fin, CantidadLimite=@Limite, Activo=@Activo
WHERE  IdPromocion=@Id", cnn, tx);
                AgregarParams(up, nombre, cantidadA, cantidadB, tipoVigencia, fechaInicio, fechaFin, cantidadLimite, activo);
                up.Parameters.AddWithValue("@Id", idPromocion.Value);
                up.ExecuteNonQuery();
                IdPromo = idPromocion.Value;
            }
            else
            {
                using var ins = new SqlCommand(@"
INSERT INTO PromocionesAxB (Nombre, CantidadA, CantidadB, TipoVigencia,
                            FechaInicio, FechaFin, CantidadLimite, Activo)
VALUES (@Nombre, @A, @B, @Tipo, @Inicio, @Fin, @Limite, @Activo);
SELECT SCOPE_IDENTITY();", cnn, tx);
                AgregarParams(ins, nombre, cantidadA, cantidadB, tipoVigencia, fechaInicio, fechaFin, cantidadLimite, activo);
                // SCOPE_IDENTITY returns the id generated by this INSERT in this scope; it goes
                // through Convert because it comes back as a decimal.
                IdPromo = Convert.ToInt32(ins.ExecuteScalar());
            }

            // Article detail is replaced wholesale, so an empty idsArticulos leaves the promotion
            // with no direct articles.
            using (var del = new SqlCommand("DELETE FROM PromocionesAxBDetalle WHERE IdPromocion=@Id", cnn, tx))
            { del.Parameters.AddWithValue("@Id", IdPromo); del.ExecuteNonQuery(); }

            // One command is reused for every article, with only @Art changing. A duplicate id in
            // idsArticulos is inserted twice unless the table rejects it, and that would roll back
            // the whole save.
            using (var ins = new SqlCommand(@"INSERT INTO PromocionesAxBDetalle (IdPromocion, IdArticulo) VALUES (@P, @Art)", cnn, tx))
            {
                ins.Parameters.Add("@P", SqlDbType.Int).Value = IdPromo;
                ins.Parameters.Add("@Art", SqlDbType.Int);
                foreach (var a in idsArticulos)
                {
                    ins.Parameters["@Art"].Value = a;
                    ins.ExecuteNonQuery();
                }
            }

            // Ámbitos AGRUPADOS de la AxB (familia / categoría / tipo) en la misma transacción.
            if (agrupaciones is not null)
                GuardarAgrupacionesEnTx(cnn, tx, IdPromo, agrupaciones);

            // Alcance de la promoción por tiendas y por almacenes (tablas espejo), en la misma
            // transacción del Guardar.
            AlcancePromocionesRepo.Escribir(cnn, tx, TablaAlcance.PromocionesAxB, IdPromo, tiendas, almacenes);
            // Restricción por nivel.
            AlcancePromocionesRepo.EscribirNiveles(cnn, tx, "PromocionesAxBNivel", "IdPromocion", IdPromo, niveles);

            // Bitácora (política "todo queda registrado"): alta/cambio de
            // promoción con sus datos de PromocionesAxB + detalle.
            var cantArt = idsArticulos is null ? 0 : idsArticulos.Count();
            // The audit entry is written inside the same transaction, so it commits or rolls back
            // together with the promotion data.
            IxriZo.Helpers.AuditLogService.LogEnTrx(cnn, tx, "Precios",
                esAlta ? "Alta de promoción A×B" : "Cambio de promoción A×B",
                $"«{nombre}»: lleva {cantidadA}, paga {cantidadB}; {cantArt} artículo(s); {AlcancePromocionesRepo.Describir(tiendas, almacenes)}; {(activo ? "activa" : "inactiva")}.",
                "PromocionesAxB", IdPromo.ToString(System.Globalization.CultureInfo.InvariantCulture), severidad: "Info", origen: "FrmPromocionesAxB");
            tx.Commit();
            return IdPromo;
        }
        catch { try { tx.Rollback(); } catch (Exception rbEx) { IxriZo.Helpers.AppLogger.Debug($"[PromocionesAxBService] rollback: {rbEx.Message}"); } throw; }
    }

    /// <summary>
    /// Baja la PROMOCIÓN A×B por completo (artículos, agrupaciones, alcance, niveles y la
    /// promoción) en una transacción, con registro en la bitácora.
    /// </summary>
    public static void Eliminar(int idPromocion, IxriZo.Core.Franquicias.UsuarioPromociones usuario)
    {
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        using var tx  = cnn.BeginTransaction();
        try
        {
            // The permission check runs before any read or delete, so a user outside the
            // promotion's scope changes nothing.
            AlcancePromocionesRepo.ExigirPuedeCambiar(cnn, tx, TablaAlcance.PromocionesAxB, idPromocion,
                usuario, IxriZo.Core.Franquicias.TextoPromocion.PromocionAxB);
            string nombre;
            // The name and scope are read before deleting because the audit text needs them once
            // the rows are gone. A missing promotion logs an empty name.
            using (var lk = new SqlCommand("SELECT Nombre FROM PromocionesAxB WHERE IdPromocion=@Id", cnn, tx))
            { lk.Parameters.AddWithValue("@Id", idPromocion); nombre = Convert.ToString(lk.ExecuteScalar()) ?? string.Empty; }
            // Alcance para la bitácora: se lee antes de borrar las tablas más abajo.
            var (tiendasBaja, almacenesBaja) = AlcancePromocionesRepo.Leer(cnn, tx, TablaAlcance.PromocionesAxB, idPromocion);
            // Child tables are listed before PromocionesAxB so its rows are removed before the
            // header. Tables that do not exist in this database are skipped.
            foreach (var tbl in new[] { "PromocionesAxBDetalle", "PromocionesAxBAgrupacion", "PromocionesAxBAlcance", "PromocionesAxBNivel", "PromocionesAxB" })
            {
                using (var ex = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, 'U') IS NULL THEN 0 ELSE 1 END", cnn, tx))
                {
                    ex.Parameters.AddWithValue("@t", "dbo." + tbl);
                    if (Convert.ToInt32(ex.ExecuteScalar() ?? 0) == 0) continue;
                }
                // The table name is concatenated only from the fixed list above, never from input.
                using var del = new SqlCommand("DELETE FROM dbo.[" + tbl + "] WHERE IdPromocion=@Id", cnn, tx);
                del.Parameters.AddWithValue("@Id", idPromocion);
                del.ExecuteNonQuery();
            }
            IxriZo.Helpers.AuditLogService.LogEnTrx(cnn, tx, "Precios", "Baja de promoción A×B",
                $"«{nombre}»; {AlcancePromocionesRepo.Describir(tiendasBaja, almacenesBaja)}.",
                "PromocionesAxB", idPromocion.ToString(System.Globalization.CultureInfo.InvariantCulture), severidad: "Info", origen: "FrmPromocionesAxB");
            tx.Commit();
        }
        catch { try { tx.Rollback(); } catch { } throw; }
    }

    /// <summary>
    /// Opens its own connection outside any transaction. Each candidate is tried in order and the
    /// first one with a non-null COL_LENGTH wins.
    /// </summary>
    private static string DetectarColumna(string tabla, params string[] candidatas)
    {
        try
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            foreach (var col in candidatas)
            {
                using var cmd = new SqlCommand(
                    "SELECT COL_LENGTH(@tabla, @col)", cnn);
                cmd.Parameters.AddWithValue("@tabla", tabla);
                cmd.Parameters.AddWithValue("@col", col);
                var res = cmd.ExecuteScalar();
                if (res is not null && res != DBNull.Value) return col;
            }
        }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[PromocionesAxBService] {ex.Message}"); }
        // Fallback al primero si nada encontró columna: el SELECT fallará
        // luego, pero al menos no rompemos con null.
        return candidatas[0];
    }

    private static void AgregarParams(SqlCommand cmd, string nombre, int a, int b, char tipo,
                                      DateTime? inicio, DateTime? fin, int? limite, bool activo)
    {
        cmd.Parameters.AddWithValue("@Nombre", nombre);
        cmd.Parameters.AddWithValue("@A", a);
        cmd.Parameters.AddWithValue("@B", b);
        // The char goes in as a one-character string, to match the 'F'/'C' comparisons in the
        // queries.
        cmd.Parameters.AddWithValue("@Tipo", tipo.ToString());
        // Null dates and limit become DBNull; a 'F' promotion without both dates, or a 'C' one
        // without a limit, never matches the lookup query.
        cmd.Parameters.AddWithValue("@Inicio", (object?)inicio ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Fin",    (object?)fin    ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Limite", (object?)limite ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Activo", activo);
    }
}
