using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Core.Inventario;

namespace IxriZo.Inventario;

/// <summary>Un pendiente de reparto: existencia sin clasificar por talla en un almacén.</summary>
public sealed class RepartoPendiente
{
    public int IdArticulo { get; init; }
    public string Clave { get; init; } = "";
    public string Nombre { get; init; } = "";
    public int IdAlmacen { get; init; }
    public string Almacen { get; init; } = "";
    /// <summary>Existencia con id de talla NULL (lo que hay que repartir).</summary>
    public decimal Existencia { get; init; }
}

/// <summary>
/// Reparto de existencia sin clasificar (id talla NULL) en las tallas vendibles del artículo.
/// Mueve la existencia dentro del almacén: salida del renglón NULL + entradas a
/// cada id de talla con IdArticuloTalla y TallaDeArticulo, un solo movimiento por lado.
/// Tolera el esquema ausente (sin ManejaTallas / IdArticuloTalla / ArticulosTalla: sin
/// pendientes), así no se rompe hasta aplicar las migraciones.
/// </summary>
public static class RepartoTallaService
{
    /// <summary>Sonda del esquema: ¿existen ManejaTallas, IdArticuloTalla y ArticulosTalla?</summary>
    internal static ResultadoSonda SondearEsquema()
    {
        const string sql = @"
                    SELECT CASE WHEN COL_LENGTH('dbo.Articulos','ManejaTallas') IS NOT NULL
                                 AND COL_LENGTH('dbo.Existencias','IdArticuloTalla') IS NOT NULL
                                 AND OBJECT_ID('dbo.ArticulosTalla','U') IS NOT NULL
                                THEN 1 ELSE 0 END";
        // The check is delegated to SondaEsquema under this service's name; the query yields 1
        // only when all three schema pieces exist.
        return SondaEsquema.Preguntar(nameof(RepartoTallaService), sql);
    }

    /// <summary>¿Está el esquema de tallas aplicado?</summary>
    public static bool EsquemaDisponible() => SondearEsquema().Disponible;

    public static List<RepartoPendiente> ListarPendientes(int? idAlmacen = null)
    {
        var lista = new List<RepartoPendiente>();
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
                SELECT a.IdArticulo, ISNULL(a.Clave,'') AS Clave, ISNULL(a.Nombre,'') AS Nombre,
                       e.IdAlmacen, ISNULL(al.Nombre, CONCAT(N'Almacén ', e.IdAlmacen)) AS Almacen,
                       e.Existencia
                FROM dbo.Existencias e
                INNER JOIN dbo.Articulos a ON a.IdArticulo = e.IdArticulo
                LEFT  JOIN dbo.Almacenes al ON al.IdAlmacen = e.IdAlmacen
                WHERE ISNULL(a.ManejaTallas, 0) = 1
                  AND e.IdArticuloTalla IS NULL
                  AND ISNULL(e.Existencia, 0) <> 0
                  AND (@Alm IS NULL OR e.IdAlmacen = @Alm)
                ORDER BY a.Clave, e.IdAlmacen", cnn);
            // A null almacen parameter lists pending rows across every warehouse.
            cmd.Parameters.Add("@Alm", System.Data.SqlDbType.Int).Value = (object?)idAlmacen ?? DBNull.Value;
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                lista.Add(new RepartoPendiente
                {
                    IdArticulo = Convert.ToInt32(rd["IdArticulo"]),
                    Clave = rd["Clave"]?.ToString() ?? "",
                    Nombre = rd["Nombre"]?.ToString() ?? "",
                    IdAlmacen = Convert.ToInt32(rd["IdAlmacen"]),
                    Almacen = rd["Almacen"]?.ToString() ?? "",
                    Existencia = rd["Existencia"] == DBNull.Value ? 0 : Convert.ToDecimal(rd["Existencia"]),
                });
        }
        // La excepción se registra y sube al llamador. Esta pantalla es
        // solo lectura y reintentable desde el botón Actualizar; el llamador (frmRepartoTalla)
        // avisa al usuario — no dejar nada vacío silencioso.
        catch (Exception ex)
        {
            AppLogger.Error("[RepartoTallaService.ListarPendientes]", ex);
            // Rethrown after logging so the screen reports the failure instead of showing an empty
            // list as if nothing were pending.
            throw;
        }
        return lista;
    }

    /// <summary>Existencia fuera de tallas (id talla NULL) de un artículo en un almacén.</summary>
    public static decimal ExistenciaSinTalla(int idArticulo, int idAlmacen)
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
                    SELECT ISNULL(Existencia, 0) FROM dbo.Existencias
                    WHERE IdArticulo = @a AND IdAlmacen = @al AND IdArticuloTalla IS NULL", cnn);
            cmd.Parameters.AddWithValue("@a", idArticulo);
            cmd.Parameters.AddWithValue("@al", idAlmacen);
            object? v = cmd.ExecuteScalar();
            // No unsized row, a NULL stock or any exception all read as 0, which the plan then
            // treats as nothing to spread.
            return v != null && v != DBNull.Value ? Convert.ToDecimal(v) : 0m;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[RepartoTallaService] ExistenciaSinTalla: " + ex.Message);
            return 0m;
        }
    }

    /// <summary>
    /// Aplica el reparto en UNA transacción: salida del renglón NULL + entradas por talla.
    /// Si algo falla, se revierte todo. Devuelve el resultado calculado.
    /// </summary>
    public static RepartoTallaResultado Aplicar(int idArticulo, string clave, string nombre,
                                                int idAlmacen,
                                                IEnumerable<RepartoTallaCaptura> capturado)
    {
        // The plan is computed from stock read on a separate connection before the transaction
        // starts, so it reflects the amount at that moment, not a locked value.
        var res = RepartoTallaPlan.Planear(ExistenciaSinTalla(idArticulo, idAlmacen), capturado);
        // Returns without touching the database when the plan has nothing to move.
        if (!res.HayAlgoQueAplicar) return res;

        string referencia = $"Reparto por talla de existencia sin clasificar ({clave} - {nombre})";
        using var cnn = SqlConnectionFactory.OpenNew();
        using var tx = cnn.BeginTransaction();
        try
        {
            // Salida del pendiente (sin talla) — negativa es legítima aquí por definición.
            var salida = new List<InventarioService.LineaMovimiento>
            {
                new() { IdArticulo = idArticulo, Clave = clave, Nombre = nombre, Cantidad = res.SalidaDeArticulo }
            };
            // Both movements share tx, so the outflow from the unsized row and the inflows per
            // size commit or roll back together.
            InventarioService.RegistrarMovimiento("Ajuste Salida", idAlmacen, salida, referencia, tx,
                null, null, null, true, null, "RepartoTalla", false);

            var entradas = new List<InventarioService.LineaMovimiento>();
            // Each inflow line carries IdArticuloTalla, and the size is appended to the name so
            // the movement names which size received it.
            foreach (RepartoTallaLinea l in res.Entradas)
                entradas.Add(new InventarioService.LineaMovimiento
                {
                    IdArticulo = idArticulo, Clave = clave, Nombre = nombre + " - Talla " + l.Talla,
                    Cantidad = l.Cantidad, IdArticuloTalla = l.IdArticuloTalla,
                });
            InventarioService.RegistrarMovimiento("Ajuste Entrada", idAlmacen, entradas, referencia, tx,
                null, null, null, false, null, "RepartoTalla", true);

            tx.Commit();
        }
        catch
        {
            // A rollback failure is only logged; the original exception is what propagates.
            try { tx.Rollback(); } catch (Exception rbx) { AppLogger.Debug("[RepartoTallaService] " + rbx.Message); }
            throw;
        }

        // The size cache is cleared only after a successful commit, so a failed spread leaves it
        // untouched.
        InventarioService.InvalidarCacheTallas();
        return res;
    }
}
