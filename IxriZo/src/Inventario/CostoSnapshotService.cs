using System.Collections.Concurrent;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario;

/// <summary>
/// Captura de costo del artículo al momento exacto del movimiento.
///
/// <para>Fuentes de costo en orden:
///   1) <c>Existencias.CostoPromedio</c> del artículo en el almacén (costo actual);
///   2) <c>Existencias.CostoUltimo</c> (última compra);
///   3) <c>Articulos.Costo</c> (catálogo, fallback).
/// Si el artículo es compuesto, el costo se deriva de los insumos de su receta. Aparte
/// se calcula el costo PEPS de las capas de <c>CapasCosto</c> que cubren la cantidad.</para>
/// </summary>
public static class CostoSnapshotService
{
    /// <summary>
    /// Captura el costo unitario VIGENTE del artículo. Se llama desde los servicios que
    /// insertan <c>movimientos_inventario</c>, para guardar el costo del momento del
    /// movimiento y no el del día del reporte.
    ///
    /// <para><c>consumirPeps</c> indica si las capas cubiertas se descuentan de
    /// <c>CapasCosto</c> (solo dentro de una transacción); con <c>false</c> las capas
    /// solo se costean.</para>
    /// </summary>
    public static CostoSnapshot Capturar(SqlConnection cnn, SqlTransaction? trx, int idArticulo, int idAlmacen, decimal cantidad, bool consumirPeps)
    {
        // A non-positive article id yields the default snapshot, without any query or PEPS
        // consumption.
        if (idArticulo <= 0) return default;

        var ultimo = 0m;
        var promedio = 0m;
        // ultimo and promedio stay at 0 when nothing is found or the read fails.
        LeerExistencias(cnn, trx, idArticulo, idAlmacen, ref ultimo, ref promedio);

        // Si el artículo vendido es compuesto, su costo se deriva de los insumos de la receta.
        var snap = DerivarDeReceta(cnn, trx, idArticulo, idAlmacen, cantidad, ref ultimo, ref promedio);

        // Costo PEPS de las capas que cubren la cantidad.
        var peps = CostearPeps(cnn, trx, idArticulo, idAlmacen, cantidad, consumirPeps);
        // Recipe derivation overwrites ultimo and promedio before they are stored. PEPS is
        // computed independently from the layers of the article itself.
        return new CostoSnapshot(ultimo, promedio, peps, snap);
    }

    /// <summary>
    /// Reingresa una capa PEPS (origen "Devolucion") con la cantidad y el costo unitario
    /// dados. Requiere transacción; con datos no positivos no hace nada.
    /// </summary>
    public static void Reingresar(SqlConnection cnn, SqlTransaction? trx, int idArticulo, int idAlmacen, decimal cantidad, decimal costoUnitario)
    {
        // Without a transaction nothing is inserted, so a layer is never added outside one.
        if (idArticulo <= 0 || idAlmacen <= 0 || cantidad <= 0m || costoUnitario <= 0m || trx is null)
        {
            return;
        }
        CapasCostoService.AgregarCapa(idArticulo, idAlmacen, cantidad, costoUnitario, trx, "Devolucion");
    }

    /// <summary>
    /// Variante de <see cref="Reingresar"/> que resuelve el costo cuando no se conoce.
    ///
    /// <para>Cuando el costo sugerido es mayor que cero se usa directamente. Si no, se
    /// reingresa el costo capturado del artículo en esa sucursal: el CostoPromedio de
    /// Existencias y, si es cero, el CostoUltimo (o el costo del artículo). Sin costo no
    /// se agrega ninguna capa.</para>
    /// </summary>
    public static void ReingresarResolviendoCosto(SqlConnection cnn, SqlTransaction? trx, int idArticulo, int idAlmacen, decimal cantidad, decimal costoSugerido = 0m)
    {
        if (idArticulo <= 0 || idAlmacen <= 0 || cantidad <= 0m || trx is null)
        {
            return;
        }
        try
        {
            var costo = costoSugerido;
            // A suggested cost of zero or below means unknown.
            if (costo <= 0m)
            {
                var ult = 0m;
                var prom = 0m;
                LeerExistencias(cnn, trx, idArticulo, idAlmacen, ref ult, ref prom);
                // el promedio capturado y, si es cero, el último costo.
                costo = prom > 0m ? prom : ult;
                if (costo <= 0m)
                {
                    return; // sin costo capturado, no hay entrada nueva que poner
                }
            }
            Reingresar(cnn, trx, idArticulo, idAlmacen, cantidad, costo);
        }
        catch (Exception ex)
        {
            // Errors are swallowed after logging so a failed reinsertion does not abort the
            // caller's transaction.
            AppLogger.Debug("[CostoSnapshotService.ReingresarResolviendoCosto] " + ex.Message);
        }
    }

    /// <summary>
    /// Deriva el costo de un platillo vendido a partir del costo de sus ingredientes
    /// vía receta (artículos compuestos). Devuelve true si el costo se derivó.
    /// </summary>
    private static bool DerivarDeReceta(SqlConnection cnn, SqlTransaction? trx, int idArticulo, int idAlmacen, decimal cantidad, ref decimal ultimo, ref decimal promedio)
    {
        try
        {
            if (!CostoRecetaVentaConfig.Activo)
            {
                return false;
            }

            // The cache check avoids planning an explosion for articles with no recipe rows.
            if (!TieneRecetaCapturada(cnn, trx, idArticulo))
            {
                return false; // artículo sin renglón en ArticulosCompuestos → no explota
            }

            // El platillo vendido es compuesto: planear la explosión de la receta.
            var plan = InventarioService.PlanearExplosionReceta(cnn, trx, idArticulo, cantidad);
            if (!plan.Exploto || plan.Consumos.Count == 0)
            {
                return false;
            }

            // Los costos vigentes de los insumos: último y promedio.
            var costoUltimoHojas = new Dictionary<int, decimal>();
            var costoPromedioHojas = new Dictionary<int, decimal>();
            // Leaf costs come from the sale's warehouse when idAlmacen is positive, and from all
            // warehouses otherwise.
            LeerCostosDeHojas(cnn, trx, plan, idAlmacen, costoUltimoHojas, costoPromedioHojas);
            if (costoUltimoHojas.Count == 0 && costoPromedioHojas.Count == 0)
            {
                return false;
            }

            // The article's own cost is passed in, presumably as the value kept when derivation
            // does not apply; CostoUnitario is assigned regardless of SeDerivo.
            var costoUltimoPlato = CostoRecetaVenta.Resolver(ultimo, plan, cantidad, costoUltimoHojas, true);
            var costoPromedioPlato = CostoRecetaVenta.Resolver(promedio, plan, cantidad, costoPromedioHojas, true);
            ultimo = costoUltimoPlato.CostoUnitario;
            promedio = costoPromedioPlato.CostoUnitario;
            if (costoUltimoPlato.SeDerivo || costoPromedioPlato.SeDerivo)
            {
                // Only the average's reason is logged, even when only the last-cost side was
                // derived.
                AppLogger.Debug($"[CostoRecetaVenta] articulo {idArticulo}: {costoPromedioPlato.Motivo}");
            }
            return costoUltimoPlato.SeDerivo || costoPromedioPlato.SeDerivo;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[CostoSnapshotService.DerivarDeReceta] " + ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Caché de los artículos con receta capturada; se vuelve a leer cada
    /// <see cref="SegundosCacheReceta"/> segundos para no consultar las recetas en cada
    /// cierre de ticket.
    /// </summary>
    private static DateTime _conRecetaAl = DateTime.MinValue;
    private static readonly object _lockReceta = new object();
    private const int SegundosCacheReceta = 60;

    internal static bool TieneRecetaCapturada(SqlConnection cnn, SqlTransaction? trx, int idArticulo)
    {
        try
        {
            lock (_lockReceta)
            {
                // The set is rebuilt when it is missing or older than 60 seconds, so new recipes
                // may go unseen for up to a minute unless RefrescarRecetas is called.
                if (_conReceta is null || (DateTime.UtcNow - _conRecetaAl).TotalSeconds > SegundosCacheReceta)
                {
                    var conjunto = new HashSet<int>();
                    // The query runs on the caller's transaction, so rows added by that
                    // transaction are visible.
                    using var cmd = new SqlCommand("SELECT DISTINCT IdArticuloCompuesto FROM dbo.ArticulosCompuestos;", cnn, trx);
                    using var rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        if (rdr[0] != DBNull.Value)
                        {
                            conjunto.Add(Convert.ToInt32(rdr[0]));
                        }
                    }
                    _conReceta = conjunto;
                    _conRecetaAl = DateTime.UtcNow;
                }
                return _conReceta.Contains(idArticulo);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[CostoSnapshotService.TieneRecetaCapturada] " + ex.Message);
            // On error, true is returned so derivation is still attempted; PlanearExplosionReceta
            // then decides.
            return true;
        }
    }

    /// <summary>Invalida el caché de artículos con receta (al guardar una fórmula).</summary>
    public static void RefrescarRecetas()
    {
        lock (_lockReceta)
        {
            _conReceta = null;
            _conRecetaAl = DateTime.MinValue;
        }
    }

    /// <summary>Costos vigentes por hoja del plan: último y promedio.</summary>
    private static void LeerCostosDeHojas(
        SqlConnection cnn,
        SqlTransaction? trx,
        PlanExplosion plan,
        int idAlmacen,
        Dictionary<int, decimal> costoUltimo,
        Dictionary<int, decimal> costoPromedio)
    {
        var hojas = new List<int>();
        foreach (var c in plan.Consumos)
        {
            if (c.IdArticulo > 0)
            {
                hojas.Add(c.IdArticulo);
            }
        }
        if (hojas.Count == 0)
        {
            return;
        }
        // Without CostoPromedio the query below would fail, so no leaf costs are read.
        if (!Columna(cnn, trx, "Existencias", "CostoPromedio"))
        {
            return;
        }
        // hojas may contain duplicates; IN tolerates them.
        var lista = string.Join(",", hojas); // hojas son enteros del plan, sin riesgo de inyección
        var whereAlm = idAlmacen > 0 ? " AND e.IdAlmacen = @alm" : "";
        using var cmd = new SqlCommand(
            $@"SELECT e.IdArticulo,
                                   ISNULL(MAX(NULLIF(e.CostoUltimo,0)),0)   AS CU,
                                   ISNULL(MAX(NULLIF(e.CostoPromedio,0)),0) AS CP
                            FROM dbo.Existencias e
                            WHERE e.IdArticulo IN ({lista}){whereAlm}
                            GROUP BY e.IdArticulo", cnn, trx);
        if (idAlmacen > 0)
        {
            cmd.Parameters.AddWithValue("@alm", idAlmacen);
        }
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read())
        {
            var idArt = Convert.ToInt32(rdr["IdArticulo"]);
            var cu = rdr["CU"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["CU"]);
            var cp = rdr["CP"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["CP"]);
            // Each leaf is resolved once per method, and only positive costs are kept, so a leaf
            // missing from the dictionaries has no usable cost.
            var unitUltimo = CostoCompuesto.Insumo(MetodoCosteo.Ultimo, cu, cp, 0m).Unitario;
            var unitPromedio = CostoCompuesto.Insumo(MetodoCosteo.Promedio, cu, cp, 0m).Unitario;
            if (unitUltimo > 0m)
            {
                costoUltimo[idArt] = unitUltimo;
            }
            if (unitPromedio > 0m)
            {
                costoPromedio[idArt] = unitPromedio;
            }
        }
    }

    private static void LeerExistencias(SqlConnection cnn, SqlTransaction? trx, int idArticulo, int idAlmacen, ref decimal ultimo, ref decimal promedio)
    {
        try
        {
            // If the column is missing, both costs remain 0 and even the Articulos fallback is
            // skipped.
            if (!Columna(cnn, trx, "Existencias", "CostoPromedio"))
            {
                return;
            }
            // Con almacén se toma la fila con costo promedio positivo primero; sin almacén,
            // el mayor costo positivo de todos los almacenes.
            using var cmd = new SqlCommand(
                idAlmacen > 0
                    ? @"SELECT TOP 1 ISNULL(CostoUltimo,0), ISNULL(CostoPromedio,0)
                        FROM dbo.Existencias WHERE IdArticulo=@a AND IdAlmacen=@alm
                        ORDER BY CASE WHEN ISNULL(CostoPromedio,0) > 0 THEN 0
                                      WHEN ISNULL(CostoUltimo,0) > 0 THEN 1 ELSE 2 END"
                    : @"SELECT ISNULL(MAX(NULLIF(CostoUltimo,0)),0), ISNULL(MAX(NULLIF(CostoPromedio,0)),0)
                        FROM dbo.Existencias WHERE IdArticulo=@a", cnn, trx);
            cmd.Parameters.AddWithValue("@a", idArticulo);
            if (idAlmacen > 0)
            {
                cmd.Parameters.AddWithValue("@alm", idAlmacen);
            }
            using var rdr = cmd.ExecuteReader();
            if (rdr.Read())
            {
                ultimo = rdr.IsDBNull(0) ? 0m : Convert.ToDecimal(rdr.GetValue(0));
                promedio = rdr.IsDBNull(1) ? 0m : Convert.ToDecimal(rdr.GetValue(1));
            }
            // The reader must be closed before cmd2 runs on the same connection, unless MARS is
            // enabled.
            rdr.Close();

            // Caída: el costo del catálogo de artículos.
            if (ultimo <= 0m && promedio <= 0m)
            {
                // Catalog cost is used only when both are non-positive and fills both.
                using var cmd2 = new SqlCommand("SELECT ISNULL(Costo,0) FROM dbo.Articulos WHERE IdArticulo=@a", cnn, trx);
                cmd2.Parameters.AddWithValue("@a", idArticulo);
                var c = Convert.ToDecimal(cmd2.ExecuteScalar() ?? 0m);
                if (c > 0)
                {
                    ultimo = c;
                    promedio = c;
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[CostoSnapshotService.LeerExistencias] " + ex.Message);
        }
    }

    /// <summary>
    /// Costo unitario de las capas PEPS que cubren la cantidad, de la más antigua a la
    /// más reciente. Si <paramref name="consumir"/> y hay transacción, las capas se leen
    /// con bloqueo y se descuentan. Sin capas devuelve 0.
    /// </summary>
    private static decimal CostearPeps(
        SqlConnection cnn, SqlTransaction? trx, int idArticulo, int idAlmacen, decimal cantidad, bool consumir)
    {
        // A non-positive warehouse id yields 0 and never consumes layers, unlike LeerExistencias,
        // which accepts it.
        if (cantidad <= 0m || idAlmacen <= 0)
        {
            return 0m;
        }
        var consumido = false;
        try
        {
            if (!CapasExiste(cnn, trx))
            {
                return 0m;
            }
            var capas = new List<ConsumoFifoCalc.CapaConId>();
            // Consumption requires a transaction; otherwise layers are only read for costing.
            var descontar = consumir && trx is not null;
            // Al descontar, las capas quedan bloqueadas hasta el fin de la transacción.
            var bloqueo = descontar ? " WITH (UPDLOCK, HOLDLOCK)" : string.Empty;
            using (var cmd = new SqlCommand(@"
SELECT IdCapa, CostoUnitario, CantidadRestante
FROM dbo.CapasCosto" + bloqueo + @"
WHERE IdArticulo=@a AND IdAlmacen=@alm AND ISNULL(CantidadRestante,0) > 0
ORDER BY Fecha, IdCapa", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@a", idArticulo);
                cmd.Parameters.AddWithValue("@alm", idAlmacen);
                using var rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    capas.Add(new ConsumoFifoCalc.CapaConId(
                        Convert.ToInt32(rdr.GetValue(0)),
                        Convert.ToDecimal(rdr.GetValue(1)),
                        Convert.ToDecimal(rdr.GetValue(2))));
                }
            }
            if (capas.Count == 0)
            {
                return 0m;
            }
            var plan = ConsumoFifoCalc.Planear(capas, cantidad);
            if (plan.Consumos.Count == 0)
            {
                return 0m;
            }
            if (descontar)
            {
                foreach (var cap in plan.Consumos)
                {
                    using var upd = new SqlCommand(@"
UPDATE dbo.CapasCosto
SET CantidadRestante = CASE WHEN ISNULL(CantidadRestante,0) - @cant < 0 THEN 0
                            ELSE ISNULL(CantidadRestante,0) - @cant END
WHERE IdCapa = @id", cnn, trx);
                    upd.Parameters.AddWithValue("@cant", cap.Cantidad);
                    upd.Parameters.AddWithValue("@id", cap.IdCapa);
                    upd.ExecuteNonQuery();
                    consumido = true;
                }
                // An incomplete plan is only logged; the uncovered quantity still returns the
                // plan's unit cost.
                if (plan.Incompleto)
                {
                    AppLogger.Warn(
                        $"[CostoSnapshotService] PEPS incompleto: artículo {idArticulo} almacén {idAlmacen}, " +
                        $"pedidas {plan.CantidadPedida}, cubiertas por capas {plan.CantidadCubierta}.");
                }
            }
            return plan.CostoUnitario;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[CostoSnapshotService.CostearPeps] " + ex.Message);
            // Once layers have been decremented, the error propagates so the caller's
            // transaction is not committed with partial consumption.
            if (consumido)
            {
                throw;
            }
            // Any other error yields 0, the same value as having no layers.
            return 0m;
        }
    }

    /// <summary>Indica si existe la tabla dbo.CapasCosto; se consulta una sola vez.</summary>
    private static bool CapasExiste(SqlConnection cnn, SqlTransaction? trx)
    {
        // The cache is process-wide and is never reset, so a table created later is not seen until
        // restart. It is also unsynchronized; concurrent first calls may each query.
        if (_capasExiste.HasValue)
        {
            return _capasExiste.Value;
        }
        try
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.CapasCosto','U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            // A failure is also cached permanently as false.
            _capasExiste = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch
        {
            _capasExiste = false;
        }
        return _capasExiste.Value;
    }

    private static bool? _capasExiste;
    private static readonly ConcurrentDictionary<string, bool> _columnaSabida = new(StringComparer.OrdinalIgnoreCase);
    private static HashSet<int>? _conReceta;

    private static bool Columna(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
    {
        // Una vez confirmada, la columna no se vuelve a consultar.
        if (_columnaSabida.ContainsKey(tabla + "." + columna))
        {
            return true;
        }
        try
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            var ok = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            if (ok)
            {
                // Only positive results are cached, so a missing column is queried again on every
                // call.
                _columnaSabida[tabla + "." + columna] = true;
            }
            return ok;
        }
        catch
        {
            return false;
        }
    }

    public static bool TablaTieneSnapshot(SqlConnection cnn, SqlTransaction? trx, string tabla)
    {
        // Whether the table can store snapshots is decided only by the presence of
        // CostoPromedioSnap.
        return Columna(cnn, trx, tabla, "CostoPromedioSnap");
    }
}
