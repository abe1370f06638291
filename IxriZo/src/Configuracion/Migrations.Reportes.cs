/*
 * These migration steps add the SQL Server reporting objects: views and inline table-valued
 * functions for collections, sales, inventory, purchasing, promotions and stock counts. The last
 * step also adds one article column. Each step takes an open connection and its transaction and
 * passes DDL to Exec. Most steps first call TablaExisteMig and skip objects whose tables are
 * absent; some make that check inside the T-SQL. Every object is written as CREATE OR ALTER, so
 * running a step again replaces the definition instead of failing. Where a column name differs
 * between databases, the step looks it up in sys.columns, splices it into a SQL string and runs
 * that string dynamically.
 */
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion;

internal static partial class Migrations
{
    // ReSharper disable StringLiteralTypo

    // ═══════════╗
    //    V281    ║
    // ═══════════╝
    internal static void V281_VistasCobranza(SqlConnection c, SqlTransaction tx)
    {
        // If either Ventas or Clientes is missing, the method returns at once and creates none of
        // its five views. vw_limites_credito is built only when Clientes has a LimiteCredito or
        // limite_credito column; the name found is put into the bracketed placeholder by REPLACE
        // and the text is run with EXEC. That view drops clients whose limit is not above zero.
        // CreditoDisponible is the limit minus the unpaid balance of that client's non-cancelled
        // sales. For example, a limit of 5000 with 1200 owed gives 3800.
        if (!TablaExisteMig(c, tx, "Ventas") || !TablaExisteMig(c, tx, "Clientes")) return;

        // Estado de cuenta: una fila por venta con saldo pendiente.
        Exec(c, tx, @"CREATE OR ALTER VIEW dbo.vw_estado_cuenta AS
SELECT c.Clave AS Clave, c.Nombre AS Nombre,
       v.Folio AS Folio, v.Fecha AS Fecha, v.Total AS Total,
       v.SaldoPendiente AS Saldo,
       DATEDIFF(day, v.Fecha, GETDATE()) AS DiasVencidos
FROM dbo.Ventas v
JOIN dbo.Clientes c ON v.IdCliente = c.IdCliente
WHERE ISNULL(v.Cancelada, 0) = 0 AND v.SaldoPendiente > 0;");

        // This view reads vw_estado_cuenta, so it must be created after it. DiasVencidos counts
        // day boundaries from the sale date to GETDATE() when the view is queried. Because the
        // test is strictly above 30, a sale 30 days old is left out and one 31 days old is listed.
        Exec(c, tx, @"CREATE OR ALTER VIEW dbo.vw_cartera_vencida AS
SELECT * FROM dbo.vw_estado_cuenta WHERE DiasVencidos > 30;");

        // SaldoInicial no existe como columna; se deriva cero (el saldo actual lo lleva Clientes.SaldoActual).
        Exec(c, tx, @"CREATE OR ALTER VIEW dbo.vw_saldos_clientes AS
SELECT c.Clave AS ClaveCliente, c.Nombre AS Nombre,
       ISNULL(c.SaldoActual, 0) AS SaldoActual,
       CAST(0 AS DECIMAL(18,2)) AS SaldoInicial,
       ISNULL(c.RFC, '') AS RFC,
       ISNULL(c.Telefono, '') AS Telefono,
       ISNULL(c.Email, '') AS Email,
       ISNULL(c.Direccion, '') AS Direccion
FROM dbo.Clientes c
WHERE ISNULL(c.Activo, 1) = 1;");

        // Límite de crédito: el nombre de la columna varía; se detecta y se inyecta como identificador.
        Exec(c, tx, @"
DECLARE @lc SYSNAME = (SELECT TOP 1 name FROM sys.columns
    WHERE object_id = OBJECT_ID('dbo.Clientes') AND name IN ('LimiteCredito','limite_credito'));
IF @lc IS NOT NULL
BEGIN
    DECLARE @sqlLC NVARCHAR(MAX) = 'CREATE OR ALTER VIEW dbo.vw_limites_credito AS
SELECT c.Clave AS Clave, c.Nombre AS Nombre, CAST('''' AS NVARCHAR(100)) AS TipoCredito,
       c.[~LC~] AS LimiteCredito,
       ISNULL(SUM(CASE WHEN ISNULL(v.Cancelada,0)=0 THEN v.SaldoPendiente ELSE 0 END), 0) AS SaldoActual,
       c.[~LC~] - ISNULL(SUM(CASE WHEN ISNULL(v.Cancelada,0)=0 THEN v.SaldoPendiente ELSE 0 END), 0) AS CreditoDisponible
FROM dbo.Clientes c LEFT JOIN dbo.Ventas v ON c.IdCliente = v.IdCliente
WHERE c.[~LC~] > 0
GROUP BY c.Clave, c.Nombre, c.[~LC~]';
    SET @sqlLC = REPLACE(@sqlLC, '~LC~', @lc);
    EXEC(@sqlLC);
END");

        // Abonos: en este motor los abonos son los Pagos ligados a una venta.
        Exec(c, tx, @"CREATE OR ALTER VIEW dbo.vw_abonos_clientes AS
SELECT c.Clave AS Clave, c.Nombre AS Nombre,
       a.Fecha AS Fecha, a.Monto AS Monto,
       fp.Nombre AS FormaPago, a.Referencia AS Referencia
FROM dbo.Pagos a
LEFT JOIN dbo.Ventas v ON a.IdVenta = v.IdVenta
JOIN dbo.Clientes c ON v.IdCliente = c.IdCliente
LEFT JOIN dbo.FormasPago fp ON a.IdFormaPago = fp.IdFormaPago;");
    }

    // ═══════════╗
    //    V282    ║
    // ═══════════╝
    internal static void V282_ReportesRibbon(SqlConnection c, SqlTransaction tx)
    {
        // The first function is built only when all three tables exist. All the filtered functions
        // below follow one rule: a NULL @IdTienda, @IdCategoria, @IdFamilia or @IdSubfamilia
        // switches that condition off, so passing all four as NULL covers every store and article.
        // The dates use BETWEEN, so both bounds are inclusive. Joining detail lines repeats each
        // sale once per line, which is why Tickets uses COUNT(DISTINCT v.IdVenta). Unidades and
        // Importe add up the line values for each calendar day.
        if (!TablaExisteMig(c, tx, "Ventas") || !TablaExisteMig(c, tx, "DetalleVentas") || !TablaExisteMig(c, tx, "Articulos")) return;

        // ── Ventas ──────────────────────────────────────────────
        Exec(c, tx, @"CREATE OR ALTER FUNCTION dbo.fn_reporte_ventas_periodo
    (@FechaInicio DATETIME, @FechaFin DATETIME, @IdTienda INT, @IdCategoria INT, @IdFamilia INT, @IdSubfamilia INT)
RETURNS TABLE AS RETURN
(
    SELECT CAST(v.Fecha AS DATE) AS Fecha, COUNT(DISTINCT v.IdVenta) AS Tickets,
           SUM(dv.Cantidad) AS Unidades, SUM(dv.Total) AS Importe
    FROM dbo.DetalleVentas dv
    JOIN dbo.Ventas v ON dv.IdVenta = v.IdVenta
    JOIN dbo.Articulos a ON dv.IdArticulo = a.IdArticulo
    WHERE v.Fecha BETWEEN @FechaInicio AND @FechaFin AND ISNULL(v.Cancelada,0)=0
      AND (@IdTienda IS NULL OR v.IdTienda = @IdTienda)
      AND (@IdCategoria IS NULL OR a.IdCategoria = @IdCategoria)
      AND (@IdFamilia IS NULL OR a.IdFamilia = @IdFamilia)
      AND (@IdSubfamilia IS NULL OR a.IdSubfamilia = @IdSubfamilia)
    GROUP BY CAST(v.Fecha AS DATE)
);");

        // This function returns one row per sale, with no aggregation. The article filters work
        // through EXISTS: a sale is kept when at least one of its lines matches. Total is still
        // the whole ticket, not only the matching lines. Sales without a client are kept through
        // the LEFT JOIN and show an empty Cliente.
        Exec(c, tx, @"CREATE OR ALTER FUNCTION dbo.fn_reporte_ventas_diarias_detalle
    (@FechaInicio DATETIME, @FechaFin DATETIME, @IdTienda INT, @IdCategoria INT, @IdFamilia INT, @IdSubfamilia INT)
RETURNS TABLE AS RETURN
(
    SELECT CAST(v.Fecha AS DATE) AS Fecha, v.Folio AS Folio, ISNULL(c.Nombre,'') AS Cliente, v.Total AS Total
    FROM dbo.Ventas v
    LEFT JOIN dbo.Clientes c ON v.IdCliente = c.IdCliente
    WHERE v.Fecha BETWEEN @FechaInicio AND @FechaFin AND ISNULL(v.Cancelada,0)=0
      AND (@IdTienda IS NULL OR v.IdTienda = @IdTienda)
      AND ((@IdCategoria IS NULL AND @IdFamilia IS NULL AND @IdSubfamilia IS NULL)
           OR EXISTS (SELECT 1 FROM dbo.DetalleVentas _dv JOIN dbo.Articulos _a ON _dv.IdArticulo = _a.IdArticulo
                      WHERE _dv.IdVenta = v.IdVenta
                        AND (@IdCategoria IS NULL OR _a.IdCategoria = @IdCategoria)
                        AND (@IdFamilia IS NULL OR _a.IdFamilia = @IdFamilia)
                        AND (@IdSubfamilia IS NULL OR _a.IdSubfamilia = @IdSubfamilia)))
);");

        // This function filters only by date, not by store or category. It applies no ordering or
        // TOP, so ranking is left to the query that calls it. Rows are grouped by Clave and
        // Nombre, so articles sharing both values are merged.
        Exec(c, tx, @"CREATE OR ALTER FUNCTION dbo.fn_reporte_top_articulos
    (@FechaInicio DATETIME, @FechaFin DATETIME)
RETURNS TABLE AS RETURN
(
    SELECT a.Clave AS Clave, a.Nombre AS Nombre, SUM(dv.Cantidad) AS Unidades, SUM(dv.Total) AS Importe
    FROM dbo.DetalleVentas dv
    JOIN dbo.Ventas v ON dv.IdVenta = v.IdVenta
    JOIN dbo.Articulos a ON dv.IdArticulo = a.IdArticulo
    WHERE v.Fecha BETWEEN @FechaInicio AND @FechaFin AND ISNULL(v.Cancelada,0)=0
    GROUP BY a.Clave, a.Nombre
);");

        // This function lists articles that were never sold, or whose latest non-cancelled sale
        // falls before @FechaInicio. For example, a last sale on 1 March with @FechaInicio of 1
        // April is listed, while a sale on 5 April removes the article. Cancelled sales turn into
        // NULL in the CASE and so do not count as a last sale. The store test sits in both the ON
        // clause and the WHERE clause. A sale from another store therefore yields a NULL sale row,
        // which the WHERE clause keeps through v.IdVenta IS NULL. Existencia adds stock from every
        // warehouse for all Articulos rows with the same Clave and Nombre, without the store
        // filter.
        Exec(c, tx, @"CREATE OR ALTER FUNCTION dbo.fn_reporte_articulos_baja_rotacion
    (@FechaInicio DATETIME, @IdTienda INT, @IdCategoria INT, @IdFamilia INT, @IdSubfamilia INT)
RETURNS TABLE AS RETURN
(
    SELECT a.Clave AS Clave, a.Nombre AS Nombre,
           ISNULL((SELECT SUM(ex.Existencia) FROM dbo.Existencias ex JOIN dbo.Articulos ax ON ex.IdArticulo = ax.IdArticulo
                   WHERE ax.Clave = a.Clave AND ax.Nombre = a.Nombre), 0) AS Existencia,
           MAX(CASE WHEN ISNULL(v.Cancelada,0)=0 THEN v.Fecha END) AS UltimaVenta
    FROM dbo.Articulos a
    LEFT JOIN dbo.DetalleVentas dv ON a.IdArticulo = dv.IdArticulo
    LEFT JOIN dbo.Ventas v ON dv.IdVenta = v.IdVenta AND (@IdTienda IS NULL OR v.IdTienda = @IdTienda)
    WHERE (@IdTienda IS NULL OR v.IdTienda = @IdTienda OR v.IdVenta IS NULL)
      AND (@IdCategoria IS NULL OR a.IdCategoria = @IdCategoria)
      AND (@IdFamilia IS NULL OR a.IdFamilia = @IdFamilia)
      AND (@IdSubfamilia IS NULL OR a.IdSubfamilia = @IdSubfamilia)
    GROUP BY a.Clave, a.Nombre
    HAVING MAX(CASE WHEN ISNULL(v.Cancelada,0)=0 THEN v.Fecha END) IS NULL
        OR MAX(CASE WHEN ISNULL(v.Cancelada,0)=0 THEN v.Fecha END) < @FechaInicio
);");

        // Cost is CostoUnitario times Cantidad, and a NULL unit cost counts as zero, which makes
        // Utilidad equal to Venta. For example, a line with Total 150, Cantidad 3 and
        // CostoUnitario 40 gives Costo 120 and Utilidad 30.
        Exec(c, tx, @"CREATE OR ALTER FUNCTION dbo.fn_reporte_utilidad_periodo
    (@FechaInicio DATETIME, @FechaFin DATETIME, @IdTienda INT, @IdCategoria INT, @IdFamilia INT, @IdSubfamilia INT)
RETURNS TABLE AS RETURN
(
    SELECT a.Clave AS Clave, a.Nombre AS Nombre, SUM(dv.Total) AS Venta,
           SUM(ISNULL(dv.CostoUnitario,0) * dv.Cantidad) AS Costo,
           SUM(dv.Total - (ISNULL(dv.CostoUnitario,0) * dv.Cantidad)) AS Utilidad
    FROM dbo.DetalleVentas dv
    JOIN dbo.Ventas v ON dv.IdVenta = v.IdVenta
    JOIN dbo.Articulos a ON dv.IdArticulo = a.IdArticulo
    WHERE v.Fecha BETWEEN @FechaInicio AND @FechaFin AND ISNULL(v.Cancelada,0)=0
      AND (@IdTienda IS NULL OR v.IdTienda = @IdTienda)
      AND (@IdCategoria IS NULL OR a.IdCategoria = @IdCategoria)
      AND (@IdFamilia IS NULL OR a.IdFamilia = @IdFamilia)
      AND (@IdSubfamilia IS NULL OR a.IdSubfamilia = @IdSubfamilia)
    GROUP BY a.Clave, a.Nombre
);");

        // The inner join to Clientes drops sales that have no client. The article filters use the
        // same EXISTS test as the daily detail function, so Importe and TicketPromedio are based
        // on whole-ticket totals. For example, tickets of 100 and 300 give Tickets 2, Importe 400
        // and TicketPromedio 200.
        Exec(c, tx, @"CREATE OR ALTER FUNCTION dbo.fn_reporte_ventas_cliente
    (@FechaInicio DATETIME, @FechaFin DATETIME, @IdTienda INT, @IdCategoria INT, @IdFamilia INT, @IdSubfamilia INT)
RETURNS TABLE AS RETURN
(
    SELECT c.Clave AS Clave, c.Nombre AS Cliente, COUNT(v.IdVenta) AS Tickets,
           SUM(v.Total) AS Importe, AVG(v.Total) AS TicketPromedio
    FROM dbo.Ventas v
    JOIN dbo.Clientes c ON v.IdCliente = c.IdCliente
    WHERE v.Fecha BETWEEN @FechaInicio AND @FechaFin AND ISNULL(v.Cancelada,0)=0
      AND (@IdTienda IS NULL OR v.IdTienda = @IdTienda)
      AND ((@IdCategoria IS NULL AND @IdFamilia IS NULL AND @IdSubfamilia IS NULL)
           OR EXISTS (SELECT 1 FROM dbo.DetalleVentas _dv JOIN dbo.Articulos _a ON _dv.IdArticulo = _a.IdArticulo
                      WHERE _dv.IdVenta = v.IdVenta
                        AND (@IdCategoria IS NULL OR _a.IdCategoria = @IdCategoria)
                        AND (@IdFamilia IS NULL OR _a.IdFamilia = @IdFamilia)
                        AND (@IdSubfamilia IS NULL OR _a.IdSubfamilia = @IdSubfamilia)))
    GROUP BY c.Clave, c.Nombre
);");

        // ── Cobranza ────────────────────────────────────────────
        Exec(c, tx, @"CREATE OR ALTER VIEW dbo.vw_reporte_cartera_antiguedad AS
SELECT c.Clave AS Clave, c.Nombre AS Cliente,
       SUM(CASE WHEN DATEDIFF(day, v.Fecha, GETDATE()) BETWEEN 0 AND 30  THEN v.SaldoPendiente ELSE 0 END) AS [0_30],
       SUM(CASE WHEN DATEDIFF(day, v.Fecha, GETDATE()) BETWEEN 31 AND 60 THEN v.SaldoPendiente ELSE 0 END) AS [31_60],
       SUM(CASE WHEN DATEDIFF(day, v.Fecha, GETDATE()) BETWEEN 61 AND 90 THEN v.SaldoPendiente ELSE 0 END) AS [61_90],
       SUM(CASE WHEN DATEDIFF(day, v.Fecha, GETDATE()) > 90              THEN v.SaldoPendiente ELSE 0 END) AS [Mas_90],
       SUM(v.SaldoPendiente) AS SaldoTotal
FROM dbo.Ventas v
JOIN dbo.Clientes c ON v.IdCliente = c.IdCliente
WHERE ISNULL(v.Cancelada,0)=0 AND v.SaldoPendiente > 0
GROUP BY c.Clave, c.Nombre;");

        // ── Inventarios ─────────────────────────────────────────
        Exec(c, tx, @"CREATE OR ALTER VIEW dbo.vw_reporte_existencias_criticas AS
SELECT a.Clave AS Clave, a.Nombre AS Nombre, SUM(ISNULL(e.Existencia,0)) AS Existencia,
       CASE WHEN SUM(ISNULL(e.Existencia,0)) < 0 THEN 'NEGATIVA'
            WHEN SUM(ISNULL(e.Existencia,0)) = 0 THEN 'CERO' ELSE 'OK' END AS Estatus
FROM dbo.Articulos a
LEFT JOIN dbo.Existencias e ON a.IdArticulo = e.IdArticulo
GROUP BY a.Clave, a.Nombre
HAVING SUM(ISNULL(e.Existencia,0)) <= 0;");

        // Because of the inner join, articles with no Existencias rows do not appear. Stock is
        // added across warehouses, but the minimum and maximum are the smallest values found among
        // those rows. An article is listed when total stock is at or below that minimum. Sugerido
        // is the maximum minus stock, floored at zero. For example, stock of 2 and 3 with minimums
        // 5 and 8 and maximums 20 and 30 gives Existencia 5, Minimo 5 and Sugerido 15.
        Exec(c, tx, @"CREATE OR ALTER VIEW dbo.vw_reporte_pedido_sugerido AS
SELECT a.Clave AS Clave, a.Nombre AS Nombre, SUM(e.Existencia) AS Existencia,
       MIN(e.ExistenciaMinima) AS Minimo, MIN(e.ExistenciaMaxima) AS Maximo,
       CASE WHEN MIN(e.ExistenciaMaxima) - SUM(e.Existencia) > 0
            THEN MIN(e.ExistenciaMaxima) - SUM(e.Existencia) ELSE 0 END AS Sugerido
FROM dbo.Articulos a
JOIN dbo.Existencias e ON a.IdArticulo = e.IdArticulo
GROUP BY a.Clave, a.Nombre
HAVING SUM(e.Existencia) <= MIN(e.ExistenciaMinima);");

        // Stock is valued at the article-level Costo, not a per-warehouse cost. a.Costo is in the
        // GROUP BY because it is selected without aggregation. Articles with no stock rows still
        // appear, with Existencia 0 because of the LEFT JOIN. For example, stock of 4 and 6 at a
        // cost of 12.5 gives Existencia 10 and CostoTotal 125.
        Exec(c, tx, @"CREATE OR ALTER VIEW dbo.vw_reporte_costo_existencias AS
SELECT a.Clave AS Clave, a.Nombre AS Nombre, SUM(ISNULL(e.Existencia,0)) AS Existencia,
       a.Costo AS CostoUnitario, SUM(ISNULL(e.Existencia,0) * a.Costo) AS CostoTotal
FROM dbo.Articulos a
LEFT JOIN dbo.Existencias e ON a.IdArticulo = e.IdArticulo
GROUP BY a.Clave, a.Nombre, a.Costo;");

        // ── Compras (tablas pueden no existir) ─────────────────
        if (TablaExisteMig(c, tx, "Compras"))
        {
            // This function produces one row per day and supplier name. Purchases with no matching
            // supplier are grouped under a NULL name, which is shown as an empty string.
            Exec(c, tx, @"CREATE OR ALTER FUNCTION dbo.fn_reporte_compras_periodo
    (@FechaInicio DATETIME, @FechaFin DATETIME)
RETURNS TABLE AS RETURN
(
    SELECT CAST(cm.Fecha AS DATE) AS Fecha, ISNULL(p.Nombre,'') AS Proveedor,
           COUNT(cm.IdCompra) AS Compras, SUM(cm.Total) AS Importe
    FROM dbo.Compras cm
    LEFT JOIN dbo.Proveedores p ON cm.IdProveedor = p.IdProveedor
    WHERE cm.Fecha BETWEEN @FechaInicio AND @FechaFin
    GROUP BY CAST(cm.Fecha AS DATE), p.Nombre
);");
        }

        // The view is created only if OrdenesCompra has one of the listed status columns. TOP 1
        // without ORDER BY takes whichever match SQL Server returns first when several exist. If
        // none is found, nothing is created and no error is raised. Inside the dynamic string, the
        // doubled quotes become ordinary quotes around SIN_ESTATUS. That label collects orders
        // whose status is NULL, and a NULL Total counts as zero.
        if (TablaExisteMig(c, tx, "OrdenesCompra"))
        {
            // El nombre de la columna de estatus varía; se detecta y se resuelve con SQL dinámico.
            Exec(c, tx, @"
DECLARE @est SYSNAME = (SELECT TOP 1 name FROM sys.columns
    WHERE object_id = OBJECT_ID('dbo.OrdenesCompra')
      AND name IN ('Estado','estado','Estatus','estatus','EstadoOrden','Status'));
IF @est IS NOT NULL
BEGIN
    DECLARE @sqlOC NVARCHAR(MAX) = 'CREATE OR ALTER VIEW dbo.vw_reporte_ordenes_compra_estatus AS
SELECT ISNULL(CAST(oc.[~EST~] AS NVARCHAR(60)), ''SIN_ESTATUS'') AS Estatus,
       COUNT(oc.IdOrdenCompra) AS Ordenes, SUM(ISNULL(oc.Total,0)) AS Importe
FROM dbo.OrdenesCompra oc GROUP BY ISNULL(CAST(oc.[~EST~] AS NVARCHAR(60)), ''SIN_ESTATUS'')';
    SET @sqlOC = REPLACE(@sqlOC, '~EST~', @est);
    EXEC(@sqlOC);
END");
        }

        // This function is created only when the PagosProveedores table exists.
        if (TablaExisteMig(c, tx, "PagosProveedores"))
        {
            // Payments are added per calendar day and supplier name. Payments without a matching
            // supplier show an empty Proveedor.
            Exec(c, tx, @"CREATE OR ALTER FUNCTION dbo.fn_reporte_pagos_proveedores
    (@FechaInicio DATETIME, @FechaFin DATETIME)
RETURNS TABLE AS RETURN
(
    SELECT CAST(pg.Fecha AS DATE) AS Fecha, ISNULL(p.Nombre,'') AS Proveedor, SUM(pg.Monto) AS Monto
    FROM dbo.PagosProveedores pg
    LEFT JOIN dbo.Proveedores p ON pg.IdProveedor = p.IdProveedor
    WHERE pg.Fecha BETWEEN @FechaInicio AND @FechaFin
    GROUP BY CAST(pg.Fecha AS DATE), p.Nombre
);");
        }
    }

    // ═══════════╗
    //    V283    ║
    // ═══════════╝
    internal static void V283_VistaPromocionesVigentes(SqlConnection c, SqlTransaction tx)
    {
        // Here the table check is done in T-SQL with OBJECT_ID and type 'U' instead of
        // TablaExisteMig. CREATE VIEW must begin its own batch, so it is wrapped in EXEC to sit
        // under the IF. A promotion is current when GETDATE() lies between its two dates, both
        // inclusive. A NULL Activo counts as active, and a NULL discount shows as 0.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Ofertas','U') IS NOT NULL
    EXEC('CREATE OR ALTER VIEW dbo.vw_reporte_promociones_vigentes AS
    SELECT p.Nombre AS Promocion, p.FechaInicio AS FechaInicio, p.FechaFin AS FechaFin,
           ISNULL(p.PorcentajeDescuento, 0) AS Descuento
    FROM dbo.Ofertas p
    WHERE GETDATE() BETWEEN p.FechaInicio AND p.FechaFin AND ISNULL(p.Activo, 1) = 1');");
    }

    // ═══════════╗
    //    V284    ║
    // ═══════════╝
    internal static void V284_VistaHistorialConteos(SqlConnection c, SqlTransaction tx)
    {
        // Both count tables are checked, and CREATE VIEW is wrapped in EXEC for the same batch
        // reason as above. Because the detail table is LEFT JOINed, a count with no lines still
        // appears with zeros. Total Art. counts detail rows, Contados counts rows with a counted
        // quantity, and Diferencias counts those that differ from ExistenciaSistema. For example,
        // 10 lines with 7 counted and 2 mismatched give 10, 7 and 2.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.ConteosInventario','U') IS NOT NULL AND OBJECT_ID('dbo.ConteoInventarioDetalle','U') IS NOT NULL
    EXEC('CREATE OR ALTER VIEW dbo.vw_historial_conteos AS
    SELECT c.Folio AS Folio, a.Nombre AS Almacen, c.Estado AS Estado,
           c.FechaInicio AS Inicio, c.FechaCierre AS Cierre,
           COUNT(d.IdDetalle) AS [Total Art.],
           SUM(CASE WHEN d.CantidadContada IS NOT NULL THEN 1 ELSE 0 END) AS Contados,
           SUM(CASE WHEN d.CantidadContada IS NOT NULL AND d.CantidadContada <> d.ExistenciaSistema THEN 1 ELSE 0 END) AS Diferencias
    FROM dbo.ConteosInventario c
    INNER JOIN dbo.Almacenes a ON c.IdAlmacen = a.IdAlmacen
    LEFT JOIN dbo.ConteoInventarioDetalle d ON c.IdConteo = d.IdConteo
    GROUP BY c.Folio, a.Nombre, c.Estado, c.FechaInicio, c.FechaCierre');");
    }

    // ═══════════╗
    //    V285    ║
    // ═══════════╝
    internal static void V285_TvfInventarioAFecha(SqlConnection c, SqlTransaction tx)
    {
        // The function gives a cost-valued stock report per warehouse and article. Movements dated
        // after @FechaFin are dropped first. qini is the signed sum of movements before
        // @FechaInicio, and qfin is the signed sum of all remaining movements. Each per-column q
        // value is an unsigned quantity from @FechaInicio onward. For example, 10 units on hand,
        // then 5 bought and 3 sold in the period, at a cost of 2, give CostoInicial 20, Compras
        // 10, Ventas 6 and CostoFinal 24.
        if (!TablaExisteMig(c, tx, "movimientos_inventario") || !TablaExisteMig(c, tx, "Articulos")) return;

        Exec(c, tx, @"CREATE OR ALTER FUNCTION dbo.fn_inventario_a_fecha
    (@FechaInicio DATETIME, @FechaFin DATETIME, @IdAlmacen INT)
RETURNS TABLE AS RETURN
(
    WITH cls AS (
        SELECT mi.id_almacen, mi.id_articulo, mi.fecha, mi.cantidad,
               CASE WHEN mi.tipo_movimiento IN ('C','D','P','E','I') THEN 1 ELSE -1 END AS signo,
               CASE
                   WHEN ISNULL(mi.origen_documento,'') = 'Compra'      AND mi.tipo_movimiento IN ('C','D','P','E','I') THEN 'CO'
                   WHEN ISNULL(mi.origen_documento,'') = 'Compra'      THEN 'DP'
                   WHEN ISNULL(mi.origen_documento,'') = 'NotaVenta'   THEN 'VE'
                   WHEN ISNULL(mi.origen_documento,'') = 'Devolucion'  THEN 'DC'
                   -- El RESURTIDO cuenta como traspaso: sale del mismo CrearTransferencia y mueve
                   -- lo mismo, solo que respondiendo a una orden. Sin este IN caeria en 'OE'/'OS'
                   -- y desapareceria de la columna de traspasos sin un solo error.
                   WHEN ISNULL(mi.origen_documento,'') IN ('Transferencia','Resurtido') AND mi.tipo_movimiento IN ('C','D','P','E','I') THEN 'TE'
                   WHEN ISNULL(mi.origen_documento,'') IN ('Transferencia','Resurtido') THEN 'TS'
                   -- La ORDEN DE PRODUCCION (V584, 16-sep-2026) tiene columnas propias: su sello no empieza con
                   -- «Ajuste», asi que sin estos WHEN caeria en 'OE'/'OS'. El tipo 'P' de los historicos
                   -- migrados que asi la registraban tambien es produccion.
                   WHEN ISNULL(mi.origen_documento,'') = 'OrdenProduccion' AND mi.tipo_movimiento IN ('C','D','P','E','I') THEN 'PE'
                   WHEN ISNULL(mi.origen_documento,'') = 'OrdenProduccion' THEN 'PS'
                   WHEN ISNULL(mi.origen_documento,'') LIKE 'Ajuste%Entrada%' THEN 'AE'
                   WHEN ISNULL(mi.origen_documento,'') LIKE 'Ajuste%Salida%'  THEN 'AS'
                   WHEN ISNULL(mi.origen_documento,'') LIKE 'Ajuste%' AND mi.tipo_movimiento IN ('C','D','P','E','I') THEN 'AE'
                   WHEN ISNULL(mi.origen_documento,'') LIKE 'Ajuste%' THEN 'AS'
                   WHEN mi.tipo_movimiento = 'P' THEN 'PE'
                   WHEN mi.tipo_movimiento IN ('C','D','P','E','I') THEN 'OE'
                   ELSE 'OS'
               END AS col
        FROM dbo.movimientos_inventario mi
        WHERE (@IdAlmacen IS NULL OR mi.id_almacen = @IdAlmacen)
          AND mi.fecha <= @FechaFin
    ),
    agg AS (
        SELECT id_almacen, id_articulo,
            SUM(CASE WHEN fecha < @FechaInicio THEN signo*cantidad ELSE 0 END) AS qini,
            SUM(signo*cantidad) AS qfin,
            SUM(CASE WHEN fecha >= @FechaInicio AND col='CO' THEN cantidad ELSE 0 END) AS qCO,
            SUM(CASE WHEN fecha >= @FechaInicio AND col='AE' THEN cantidad ELSE 0 END) AS qAE,
            SUM(CASE WHEN fecha >= @FechaInicio AND col='TE' THEN cantidad ELSE 0 END) AS qTE,
            SUM(CASE WHEN fecha >= @FechaInicio AND col='DC' THEN cantidad ELSE 0 END) AS qDC,
            SUM(CASE WHEN fecha >= @FechaInicio AND col='OE' THEN cantidad ELSE 0 END) AS qOE,
            SUM(CASE WHEN fecha >= @FechaInicio AND col='VE' THEN cantidad ELSE 0 END) AS qVE,
            SUM(CASE WHEN fecha >= @FechaInicio AND col='AS' THEN cantidad ELSE 0 END) AS qAS,
            SUM(CASE WHEN fecha >= @FechaInicio AND col='TS' THEN cantidad ELSE 0 END) AS qTS,
            SUM(CASE WHEN fecha >= @FechaInicio AND col='DP' THEN cantidad ELSE 0 END) AS qDP,
            SUM(CASE WHEN fecha >= @FechaInicio AND col='OS' THEN cantidad ELSE 0 END) AS qOS,
            SUM(CASE WHEN fecha >= @FechaInicio AND col='PE' THEN cantidad ELSE 0 END) AS qPE,
            SUM(CASE WHEN fecha >= @FechaInicio AND col='PS' THEN cantidad ELSE 0 END) AS qPS
        FROM cls
        GROUP BY id_almacen, id_articulo
    )
    SELECT
        g.id_almacen AS IdAlmacen,
        ISNULL(alm.Nombre, CAST(g.id_almacen AS NVARCHAR(20))) AS Almacen,
        g.id_articulo AS IdArticulo, art.Clave AS Clave, art.Nombre AS Articulo,
        CAST(g.qini * c.costo AS DECIMAL(18,2)) AS CostoInicial,
        CAST(g.qCO  * c.costo AS DECIMAL(18,2)) AS Compras,
        CAST(g.qAE  * c.costo AS DECIMAL(18,2)) AS AjusteEntrada,
        CAST(g.qTE  * c.costo AS DECIMAL(18,2)) AS TransEntrada,
        CAST(g.qDC  * c.costo AS DECIMAL(18,2)) AS DevCliente,
        CAST(g.qOE  * c.costo AS DECIMAL(18,2)) AS OtrasEntradas,
        CAST((g.qCO+g.qAE+g.qTE+g.qDC+g.qOE+g.qPE) * c.costo AS DECIMAL(18,2)) AS CostoEntradas,
        CAST(g.qVE  * c.costo AS DECIMAL(18,2)) AS Ventas,
        CAST(g.qAS  * c.costo AS DECIMAL(18,2)) AS AjusteSalida,
        CAST(g.qTS  * c.costo AS DECIMAL(18,2)) AS TransSalida,
        CAST(g.qDP  * c.costo AS DECIMAL(18,2)) AS DevProveedor,
        CAST(g.qOS  * c.costo AS DECIMAL(18,2)) AS OtrasSalidas,
        CAST((g.qVE+g.qAS+g.qTS+g.qDP+g.qOS+g.qPS) * c.costo AS DECIMAL(18,2)) AS CostoSalidas,
        CAST(g.qfin * c.costo AS DECIMAL(18,2)) AS CostoFinal,
        CAST(g.qPE  * c.costo AS DECIMAL(18,2)) AS ProduccionEntrada,
        CAST(g.qPS  * c.costo AS DECIMAL(18,2)) AS ProduccionSalida
    FROM agg g
    JOIN dbo.Articulos art ON art.IdArticulo = g.id_articulo
    LEFT JOIN dbo.Almacenes alm ON alm.IdAlmacen = g.id_almacen
    CROSS APPLY (
        SELECT ISNULL(
                 (SELECT ISNULL(e.CostoPromedio, ISNULL(e.CostoUltimo, art.Costo))
                  FROM dbo.Existencias e WHERE e.IdArticulo = g.id_articulo AND e.IdAlmacen = g.id_almacen),
                 ISNULL(art.Costo, 0)) AS costo
    ) c
    WHERE g.qini <> 0 OR g.qfin <> 0
       OR g.qCO<>0 OR g.qAE<>0 OR g.qTE<>0 OR g.qDC<>0 OR g.qOE<>0
       OR g.qVE<>0 OR g.qAS<>0 OR g.qTS<>0 OR g.qDP<>0 OR g.qOS<>0
       OR g.qPE<>0 OR g.qPS<>0
);");
    }

    // ═══════════╗
    //    V286    ║
    // ═══════════╝
    // Bandera por artículo para venderlo siempre a precio libre.
    internal static void V286_ArticulosPrecioSiempreLibre(SqlConnection c, SqlTransaction tx)
    {
        // If Articulos is missing, the step does nothing.
        if (!TablaExisteMig(c, tx, "Articulos")) return;
        // COL_LENGTH returns NULL only when the column is absent, so the column is added just
        // once. The NOT NULL column has a named default of 0, so rows that already exist start
        // with the flag off.
        Exec(c, tx, @"IF COL_LENGTH('dbo.Articulos','PrecioSiempreLibre') IS NULL
    ALTER TABLE dbo.Articulos ADD PrecioSiempreLibre BIT NOT NULL CONSTRAINT DF_Articulos_PrecioSiempreLibre DEFAULT(0);");
    }
}
