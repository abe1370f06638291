/*
 * Brings the stock-alert stored procedures up to date in SQL Server. It first adds any missing
 * Articulos columns, then runs CREATE OR ALTER scripts whose table and column names are chosen by
 * probing the current database. AsegurarEsquema runs these steps under a lock and gathers each
 * step's error message into UltimoError. It sets the ready flag only when the column step and the
 * first two procedures succeed; after that, calls return at once until Resetear clears the flag.
 * The Cuerpo methods build script text from Sonda probes and switch to a dbo.vw_PiezasVendidas
 * variant when PiezasVendidasSql.VistaHabilitada is set and the view is found. Exec runs each
 * script on a new connection and returns any exception as a message.
 */
using System;
using IxriZo.Consultas;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Inventario;

/// <summary>
/// Crea (CREATE OR ALTER) los SPs de alertas de stock adaptando los nombres de
/// tabla/columna a la instalación actual. Se ejecuta una sola vez;
/// Resetear() fuerza nueva verificación.
/// </summary>
internal static class AlertasStockSchemaHelper
{
    /// <summary>
    /// Guards _ready, _errorColumnas and UltimoError during AsegurarEsquema; Resetear takes the
    /// same lock before clearing the flag.
    /// </summary>
    private static readonly object _sync = new();
    /// <summary>
    /// Set only at the end of a pass in which the column script and the first two procedures all
    /// succeeded. Once true, AsegurarEsquema returns without touching the database.
    /// </summary>
    private static bool _ready;
    /// <summary>
    /// Holds the message from the latest AgregarColumnasArticulos run, or null when its script
    /// succeeded. It is read right after that call, inside the same lock.
    /// </summary>
    private static string? _errorColumnas;

    /// <summary>
    /// Mensaje del último intento fallido (null si todo resultó bien).
    /// </summary>
    public static string? UltimoError { get; private set; }

    /// <summary>
    /// Clearing the flag makes the next AsegurarEsquema call repeat every step. The column script
    /// skips columns that already exist, and the procedures are replaced through CREATE OR ALTER.
    /// </summary>
    public static void Resetear() { lock (_sync) { _ready = false; } }

    /// <summary>
    /// Can be called repeatedly. The first caller does the work, and later callers return early
    /// once the flag is set. After a pass that left it unset, the next call tries every step again.
    /// </summary>
    public static void AsegurarEsquema()
    {
        // Quick exit without taking the lock. The same check is repeated inside the lock because
        // another thread may have finished the work while this one waited.
        if (_ready) return;
        lock (_sync)
        {
            if (_ready) return;
            // Cleared at the start so the message only describes this attempt; it stays null when
            // every step succeeds.
            UltimoError = null;
            // De paso se deja también el cálculo de horario en SQL al día: los SPs de
            // alertas y pedidos lo necesitan.
            HorarioSqlHelper.AsegurarFuncionSiFalta();
            // Runs before the SPs are built because their text reads StockMinimo, StockMaximo,
            // LeadTime and IdCategoria from Articulos. A failure here is reported in UltimoError
            // and keeps the routine from being marked ready.
            AgregarColumnasArticulos();
            // Every step below reports failure by returning a message instead of throwing. A
            // failed procedure therefore does not stop the remaining ones from being attempted.
            var fallos = new System.Collections.Generic.List<string>();
            if (_errorColumnas != null) fallos.Add("Articulos: " + _errorColumnas);
            var f1 = CrearSPAlertasStock();
            if (f1 != null) fallos.Add("SP_AlertasStock: " + f1);
            var f2 = CrearSPStockOCItems();
            if (f2 != null) fallos.Add("SP_StockOCItems: " + f2);
            var f3 = CrearSPHistorialVentasArticulo();
            if (f3 != null) fallos.Add("SP_HistorialVentasArticulo: " + f3);
            var f4 = CrearSPArticulosRelacionados();
            if (f4 != null) fallos.Add("SP_ArticulosRelacionados: " + f4);
            // Solo se da por lista la rutina si quedaron los dos SPs que dependen de las
            // columnas nuevas de Articulos. Los otros dos son accesorios del diálogo.
            if (_errorColumnas == null && f1 == null && f2 == null) _ready = true;
            // One line per failed step, joined with CRLF, each prefixed with the object name. This
            // can be set even when the flag was just turned on, if only SP_HistorialVentasArticulo
            // or SP_ArticulosRelacionados failed.
            if (fallos.Count > 0) UltimoError = string.Join("\r\n", fallos);
        }
    }

    /// <summary>
    /// Each column is added only when COL_LENGTH reports it missing, so reruns leave existing ones
    /// alone. The NOT NULL columns get named defaults (0, 0 and 7) so existing rows receive a
    /// value; IdCategoria is nullable with no default.
    /// </summary>
    private static void AgregarColumnasArticulos()
    {
        _errorColumnas = Exec(@"
IF COL_LENGTH('dbo.Articulos','StockMinimo') IS NULL
    ALTER TABLE dbo.Articulos ADD StockMinimo DECIMAL(18,4) NOT NULL CONSTRAINT DF_Articulos_StockMinimo DEFAULT 0;
IF COL_LENGTH('dbo.Articulos','StockMaximo') IS NULL
    ALTER TABLE dbo.Articulos ADD StockMaximo DECIMAL(18,4) NOT NULL CONSTRAINT DF_Articulos_StockMaximo DEFAULT 0;
IF COL_LENGTH('dbo.Articulos','LeadTime') IS NULL
    ALTER TABLE dbo.Articulos ADD LeadTime INT NOT NULL CONSTRAINT DF_Articulos_LeadTime DEFAULT 7;
IF COL_LENGTH('dbo.Articulos','IdCategoria') IS NULL
    ALTER TABLE dbo.Articulos ADD IdCategoria INT NULL;");
    }

    /// <summary>
    /// Builds the body without a connection, so each probe opens its own connection to the global
    /// database; Exec then runs the script on another new connection.
    /// </summary>
    private static string? CrearSPAlertasStock()
        => Exec(CuerpoAlertasStock());

    /// <summary>
    /// CREATE OR ALTER del SP_AlertasStock que usa DetalleVentas
    /// (tabla real del POS) en lugar de detalle_ventas.
    /// Actualiza los nombres al ejecutar en una instalación distinta.
    /// </summary>
    internal static string CuerpoAlertasStock(
        Microsoft.Data.SqlClient.SqlConnection? cnn = null,
        Microsoft.Data.SqlClient.SqlTransaction? tx = null,
        bool? conVista = null)
    {
        // Every probe in this method goes through this one Sonda. When cnn and tx are given, the
        // probes run inside that transaction; otherwise each probe opens a fresh connection.
        var s = new Sonda(cnn, tx);
        // Each choice below tries names in order and takes the first that exists. When none
        // exists, it falls back to a literal ('' here) or to the PascalCase name, so a script is
        // still produced.
        string colNombreAlmacen = s.ColExiste("Almacenes","Nombre")      ? "al.Nombre"      :
                                   s.ColExiste("Almacenes","DESCRIPCION") ? "al.DESCRIPCION" : "''";
        // When Articulos has Nombre, an empty or null Nombre falls back to Descripcion and then to
        // ''. For example, Nombre '' with Descripcion 'Tornillo' gives 'Tornillo'.
        string colDescripcionArt = s.ColExiste("Articulos","Nombre") ? "ISNULL(NULLIF(a.Nombre,''), ISNULL(a.Descripcion,''))" : "ISNULL(a.Descripcion,'')";
        // The table chosen here is the one the following column probes look in.
        string tablaDetVenta    = s.TablaExiste("DetalleVentas") ? "DetalleVentas" :
                                   s.TablaExiste("detalle_ventas") ? "detalle_ventas" : "DetalleVentas";
        string colCantVenta     = s.ColExiste(tablaDetVenta,"Cantidad") ? "Cantidad" :
                                   s.ColExiste(tablaDetVenta,"cantidad") ? "cantidad" : "Cantidad";
        string colArtVenta      = s.ColExiste(tablaDetVenta,"IdArticulo") ? "IdArticulo" :
                                   s.ColExiste(tablaDetVenta,"articulo_id") ? "articulo_id" :
                                   s.ColExiste(tablaDetVenta,"id_articulo") ? "id_articulo" : "IdArticulo";
        string colVentaId       = s.ColExiste(tablaDetVenta,"IdVenta") ? "IdVenta" :
                                   s.ColExiste(tablaDetVenta,"venta_id") ? "venta_id" :
                                   s.ColExiste(tablaDetVenta,"id_venta") ? "id_venta" : "IdVenta";
        // This is the Ventas column matched against the detail row's sale id in the join.
        string colVentaTable    = s.ColExiste("Ventas","IdVenta") ? "IdVenta" :
                                   s.ColExiste("Ventas","id") ? "id" : "IdVenta";
        string colFechaVenta    = s.ColExiste("Ventas","Fecha") ? "Fecha" :
                                   s.ColExiste("Ventas","fecha") ? "fecha" : "Fecha";
        string colCanceladaVenta = s.ColExiste("Ventas","Cancelada") ? "Cancelada" :
                                    s.ColExiste("Ventas","cancelada") ? "cancelada" : "Cancelada";
        // ISNULL makes a null stock read as 0, so it compares correctly against minimums and
        // divisions.
        string colExistencia    = s.ColExiste("Existencias","Existencia") ? "ISNULL(e.Existencia,0)" :
                                   s.ColExiste("Existencias","Cantidad")  ? "ISNULL(e.Cantidad,0)"  : "0";
        // Without an Activo column, every article counts as active.
        string colActivoArt     = s.ColExiste("Articulos","Activo") ? "ISNULL(a.Activo,1)" : "1";
        string colCatNombre     = s.ColExiste("Categorias","Nombre")
                                    ? "cat.Nombre"
                                    : s.ColExiste("Categorias","Descripcion")
                                        ? "cat.Descripcion" : "NULL";
        // Per-warehouse limits with an article-level fallback, built by PorAlmacenConRespaldo.
        string colMinimo        = MinimoPorAlmacen(s);
        string colMaximo        = MaximoPorAlmacen(s);
        // Defaults to 7 days both for null values and when the column is absent, matching the
        // default given to the column when AgregarColumnasArticulos adds it.
        string colLeadTime      = s.ColExiste("Articulos","LeadTime") ? "ISNULL(a.LeadTime,7)" : "7";
        // Without IdCategoria, the category join compares NULL and never matches. Categoria then
        // shows 'Sin categoría', and a non-null @IdCategoria filters out every row.
        string colCatFiltro     = s.ColExiste("Articulos","IdCategoria") ? "a.IdCategoria" : "NULL";

        // Con la vista, el consumo de las piezas de los combos se hereda: la alerta de stock
        // de un artículo cuenta lo que se vendió suelto más lo que se despachó dentro de un
        // combo. Sin vista, el SP conserva el cálculo de antes.
        bool usarVista = UsaVista(s, conVista, tablaDetVenta, colArtVenta, colVentaId, colCantVenta);
        // ConsumoDiario divides the units sold by the whole 90-day window. For example, 90 units
        // sold in the window gives 1 per day, however the sales are spread.
        string cte = usarVista
            ? $@"        -- Con dbo.vw_PiezasVendidas: lo que salió suelto más lo que salió dentro de un combo (no el renglón del combo)
        SELECT
            pv.IdArticulo AS IdArticulo,
            ISNULL(
                SUM(CAST(pv.Piezas AS DECIMAL(18,4))) / 90.0,
                0
            ) AS ConsumoDiario,
            COUNT(DISTINCT CAST(v.[{colFechaVenta}] AS DATE)) AS DiasConVenta,
            SUM(pv.Piezas) AS TotalVendido90Dias,
            SUM(CASE WHEN pv.EnCombo = 1 THEN pv.Piezas ELSE 0 END) AS PiezasEnCombos
        FROM dbo.{tablaDetVenta} vd
        {PiezasVendidasSql.Unir(true, "vd.[" + colVentaId + "]", "vd.[Linea]", "vd.[" + colArtVenta + "]", "vd.[" + colCantVenta + "]", "pv")}
        INNER JOIN dbo.Ventas v ON vd.[{colVentaId}] = v.[{colVentaTable}]
        WHERE v.[{colFechaVenta}] >= DATEADD(DAY, -90, dbo.fn_HoraLocal())
          AND ISNULL(v.[{colCanceladaVenta}], 0) = 0
          AND {PiezasVendidasSql.SoloMercancia("pv")}
        GROUP BY pv.IdArticulo"
            : $@"        SELECT
            vd.[{colArtVenta}] AS IdArticulo,
            ISNULL(
                SUM(CAST(vd.[{colCantVenta}] AS DECIMAL(18,4))) / 90.0,
                0
            ) AS ConsumoDiario,
            COUNT(DISTINCT CAST(v.[{colFechaVenta}] AS DATE)) AS DiasConVenta,
            SUM(vd.[{colCantVenta}]) AS TotalVendido90Dias
        FROM dbo.{tablaDetVenta} vd
        INNER JOIN dbo.Ventas v ON vd.[{colVentaId}] = v.[{colVentaTable}]
        WHERE v.[{colFechaVenta}] >= DATEADD(DAY, -90, dbo.fn_HoraLocal())
          AND ISNULL(v.[{colCanceladaVenta}], 0) = 0
        GROUP BY vd.[{colArtVenta}]";

        // The view variant's CTE supplies PiezasEnCombos. The leading comma and CRLF append it to
        // the select list after CantidadSugerida.
        string colPiezasCombos = usarVista
            ? ",\r\n        ISNULL(vd.PiezasEnCombos, 0)                           AS PiezasEnCombos"
            : "";

        // DiasRestantes is stock divided by daily use, or 9999 with no sales; the first matching
        // Alerta branch wins. Example with LeadTime 7 and use 2/day: stock 10 gives 5 days, which
        // is CRITICO; stock 20 gives 10 days, which is BAJO when 10 ≤ 10.5 and stock is above the
        // minimum. CantidadSugerida covers 30 days of use plus the minimum minus stock: 2*30 - 20
        // + 5 = 45. Rows sort CRITICO first, then by fewest days left.
        return $@"
CREATE OR ALTER PROCEDURE dbo.SP_AlertasStock
    @IdAlmacen   INT = NULL,
    @IdCategoria INT = NULL
AS
BEGIN
    SET NOCOUNT ON;

    -- Consumo diario promedio de los últimos 90 días (solo ventas no canceladas)
    ;WITH VentasDiarias AS (
{cte}
    )
    SELECT * FROM (
    SELECT
        a.IdArticulo,
        {colDescripcionArt}                               AS Descripcion,
        ISNULL(a.Clave,'')                                     AS Clave,
        ISNULL({colCatNombre}, 'Sin categoría')                      AS Categoria,
        e.IdAlmacen,
        {colNombreAlmacen}                               AS Almacen,
        {colExistencia}                                   AS StockActual,
        {colMinimo}                                 AS StockMinimo,
        {colMaximo}                                 AS StockMaximo,
        {colLeadTime}                                AS LeadTime,
        ISNULL(vd.ConsumoDiario, 0)                            AS ConsumoDiario,
        ISNULL(vd.TotalVendido90Dias, 0)                       AS TotalVendido90Dias,
        ISNULL(vd.DiasConVenta, 0)                             AS DiasConVenta,
        CASE
            WHEN ISNULL(vd.ConsumoDiario, 0) = 0 THEN 9999
            ELSE CAST({colExistencia} / NULLIF(vd.ConsumoDiario, 0) AS DECIMAL(10,1))
        END AS DiasRestantes,
        CASE
            WHEN {colExistencia} <= 0 AND ISNULL(vd.ConsumoDiario,0) = 0
                THEN 'CRITICO'
            WHEN ISNULL(vd.ConsumoDiario,0) > 0
                AND {colExistencia} / NULLIF(vd.ConsumoDiario,0) <= {colLeadTime}
                THEN 'CRITICO'
            WHEN {colExistencia} <= {colMinimo}
                THEN 'CRITICO'
            WHEN ISNULL(vd.ConsumoDiario,0) > 0
                AND {colExistencia} / NULLIF(vd.ConsumoDiario,0) <= {colLeadTime} * 1.5
                THEN 'BAJO'
            ELSE 'OK'
        END AS Alerta,
        CEILING(ISNULL(vd.ConsumoDiario,0) * 30 - {colExistencia} + {colMinimo}) AS CantidadSugerida{colPiezasCombos}
    FROM dbo.Articulos a
    INNER JOIN dbo.Existencias e  ON a.IdArticulo  = e.IdArticulo
    INNER JOIN dbo.Almacenes   al ON e.IdAlmacen   = al.IdAlmacen
    LEFT  JOIN dbo.Categorias cat ON {colCatFiltro} = cat.IdCategoria
    LEFT  JOIN VentasDiarias   vd ON a.IdArticulo  = vd.IdArticulo
    WHERE {colActivoArt} = 1
      AND (@IdAlmacen   IS NULL OR e.IdAlmacen = @IdAlmacen)
      AND (@IdCategoria IS NULL OR {colCatFiltro} = @IdCategoria)
      AND (
          {colExistencia} <= 0
          OR {colExistencia} <= {colMinimo}
          OR (ISNULL(vd.ConsumoDiario,0) > 0
              AND {colExistencia} / NULLIF(vd.ConsumoDiario,0) <= {colLeadTime} * 1.5)
      )
    ) q
    ORDER BY
        CASE q.Alerta WHEN 'CRITICO' THEN 1 WHEN 'BAJO' THEN 2 ELSE 3 END,
        q.DiasRestantes ASC;
END;";
    }

    /// <summary>
    /// Indica si el SP se arma con dbo.vw_PiezasVendidas: hace falta que la bandera
    /// PiezasVendidasSql.VistaHabilitada esté encendida, que no se haya pedido sin vista, que la
    /// vista exista y que la tabla de detalle sea DetalleVentas con sus columnas estándar
    /// (IdVenta, Linea); si no, se conserva el agrupado directo de siempre.
    /// </summary>
    private static bool UsaVista(Sonda s, bool? conVista, string tDet, string dArt, string dVta, string dCant)
        => PiezasVendidasSql.VistaHabilitada
           && conVista != false && s.VistaPiezasExiste()
           && tDet == "DetalleVentas" && dArt == "IdArticulo" && dVta == "IdVenta" && dCant == "Cantidad"
           && s.ColExiste("DetalleVentas", "Linea");

    /// <summary>
    /// Lower limit: ExistenciaMinima per warehouse, then StockMinimo per article.
    /// </summary>
    private static string MinimoPorAlmacen(Sonda s)
        => PorAlmacenConRespaldo(s, "ExistenciaMinima", "StockMinimo");

    /// <summary>
    /// Upper limit: ExistenciaMaxima per warehouse, then StockMaximo per article.
    /// </summary>
    private static string MaximoPorAlmacen(Sonda s)
        => PorAlmacenConRespaldo(s, "ExistenciaMaxima", "StockMaximo");

    /// <summary>
    /// Returns a SQL expression, not a value: the per-warehouse column when it is non-null and
    /// non-zero, else the Articulos column, else 0. For example, e.ExistenciaMinima 0 with
    /// a.StockMinimo 5 gives 5, and e.ExistenciaMinima 3 gives 3.
    /// </summary>
    private static string PorAlmacenConRespaldo(Sonda s, string colExistencias, string colArticulos)
    {
        string respaldo = s.ColExiste("Articulos", colArticulos)
            ? $"ISNULL(a.{colArticulos}, 0)"
            : "0";

        // NULLIF turns a per-warehouse 0 into NULL, so zero is treated as "not set" rather than as
        // a real limit.
        return s.ColExiste("Existencias", colExistencias)
            ? $"ISNULL(NULLIF(e.{colExistencias}, 0), {respaldo})"
            : respaldo;
    }

    // ── SP_StockOCItems: artículos en alerta agrupados por proveedor principal ─────────
    private static string? CrearSPStockOCItems()
        => Exec(CuerpoStockOCItems());

    /// <summary>
    /// CREATE OR ALTER del SP_StockOCItems con los nombres de columna reales del POS.
    /// </summary>
    internal static string CuerpoStockOCItems(
        Microsoft.Data.SqlClient.SqlConnection? cnn = null,
        Microsoft.Data.SqlClient.SqlTransaction? tx = null,
        bool? conVista = null)
    {
        // Repeats the same probing as CuerpoAlertasStock so this body can be built on its own,
        // with its own caller connection or none.
        var s = new Sonda(cnn, tx);
        string colDescArt    = s.ColExiste("Articulos","Nombre") ? "ISNULL(NULLIF(a.Nombre,''), ISNULL(a.Descripcion,''))" : "ISNULL(a.Descripcion,'')";
        // Delivery days default to 7, both for null values and when the column is missing.
        string colDiasEntrega= s.ColExiste("Proveedores","DiasEntrega") ? "ISNULL(p.DiasEntrega,7)" : "7";
        // Igual que en el SP de alertas: tabla real del POS + respaldos snake_case.
        string tablaDetVenta = s.TablaExiste("DetalleVentas") ? "DetalleVentas"
                              : s.TablaExiste("detalle_ventas") ? "detalle_ventas" : "DetalleVentas";
        string colCantVenta  = s.ColExiste(tablaDetVenta,"Cantidad") ? "Cantidad"  : s.ColExiste(tablaDetVenta,"cantidad") ? "cantidad" : "Cantidad";
        string colArtVenta   = s.ColExiste(tablaDetVenta,"IdArticulo") ? "IdArticulo"
                              : s.ColExiste(tablaDetVenta,"articulo_id") ? "articulo_id"
                              : s.ColExiste(tablaDetVenta,"id_articulo") ? "id_articulo" : "IdArticulo";
        string colVentaId    = s.ColExiste(tablaDetVenta,"IdVenta") ? "IdVenta"
                              : s.ColExiste(tablaDetVenta,"venta_id") ? "venta_id"
                              : s.ColExiste(tablaDetVenta,"id_venta") ? "id_venta" : "IdVenta";
        string colVentaTable = s.ColExiste("Ventas","IdVenta") ? "IdVenta" : s.ColExiste("Ventas","id") ? "id" : "IdVenta";
        string colFechaVenta = s.ColExiste("Ventas","Fecha") ? "Fecha" : s.ColExiste("Ventas","fecha") ? "fecha" : "Fecha";
        string colCanceladaV = s.ColExiste("Ventas","Cancelada") ? "Cancelada" : s.ColExiste("Ventas","cancelada") ? "cancelada" : "Cancelada";
        string colExistencia = s.ColExiste("Existencias","Existencia") ? "ISNULL(e.Existencia,0)" : s.ColExiste("Existencias","Cantidad") ? "ISNULL(e.Cantidad,0)" : "0";
        string colActivoArt  = s.ColExiste("Articulos","Activo") ? "ISNULL(a.Activo,1)" : "1";
        string colClave      = s.ColExiste("Articulos","Clave") ? "ISNULL(a.Clave,'')" : "''";
        string colMinimo     = MinimoPorAlmacen(s);
        string colMaximo     = MaximoPorAlmacen(s);
        // When both columns exist, Email wins and Correo is used only when Email is null; an empty
        // Email stays ''.
        string colEmail      = s.ColExiste("Proveedores","Email") && s.ColExiste("Proveedores","Correo")
                               ? "ISNULL(p.Email, ISNULL(p.Correo,''))"
                               : s.ColExiste("Proveedores","Email") ? "ISNULL(p.Email,'')"
                               : s.ColExiste("Proveedores","Correo") ? "ISNULL(p.Correo,'')" : "''";
        string colActivoProv = s.ColExiste("Proveedores","Activo") ? "ISNULL(p.Activo,1)" : "1";
        // The cost is read from the a2 alias joined in the final SELECT, trying Costo, then
        // CostoCompra, then Precio, and otherwise 0.
        string colCosto      = s.ColExiste("Articulos","Costo") ? "a2.Costo" : s.ColExiste("Articulos","CostoCompra") ? "a2.CostoCompra" : s.ColExiste("Articulos","Precio") ? "a2.Precio" : "0";
        // A typed NULL keeps the ISNULL chain valid when ArticulosProveedor has no Precio, so the
        // unit price falls to the article cost.
        string colPrecioProv = s.ColExiste("ArticulosProveedor","Precio") ? "ap.Precio" : "CAST(NULL AS DECIMAL(18,4))";
        // With EsPrincipal, only the main supplier row joins. Without it, every supplier linked to
        // the article joins, and the article appears once per supplier.
        string joinEsPrincipal = s.ColExiste("ArticulosProveedor","EsPrincipal") ? " AND ISNULL(ap.EsPrincipal,0) = 1" : "";
        // Unit price: supplier price, else article cost, else 0. The same expression is reused for
        // PrecioUnitario and ImporteEstimado.
        string colPrecioUnit = $"ISNULL({colPrecioProv}, ISNULL({colCosto}, 0))";

        // Uses the same rule as the alert procedure, so both procedures pick the view variant
        // under the same conditions.
        bool usarVista = UsaVista(s, conVista, tablaDetVenta, colArtVenta, colVentaId, colCantVenta);
        string cte = usarVista
            ? $@"        -- Con dbo.vw_PiezasVendidas: lo que salió suelto más lo que salió dentro de un combo (no el renglón del combo)
        SELECT
            pv.IdArticulo AS IdArticulo,
            ISNULL(
                SUM(CAST(pv.Piezas AS DECIMAL(18,4))) / 90.0,
                0
            ) AS ConsumoDiario,
            SUM(CASE WHEN pv.EnCombo = 1 THEN pv.Piezas ELSE 0 END) AS PiezasEnCombos
        FROM dbo.{tablaDetVenta} vd
        {PiezasVendidasSql.Unir(true, "vd.[" + colVentaId + "]", "vd.[Linea]", "vd.[" + colArtVenta + "]", "vd.[" + colCantVenta + "]", "pv")}
        INNER JOIN dbo.Ventas v ON vd.[{colVentaId}] = v.[{colVentaTable}]
        WHERE v.[{colFechaVenta}] >= DATEADD(DAY, -90, dbo.fn_HoraLocal())
          AND ISNULL(v.[{colCanceladaV}], 0) = 0
          AND {PiezasVendidasSql.SoloMercancia("pv")}
        GROUP BY pv.IdArticulo"
            : $@"        SELECT
            vd.[{colArtVenta}] AS IdArticulo,
            ISNULL(
                SUM(CAST(vd.[{colCantVenta}] AS DECIMAL(18,4))) / 90.0,
                0
            ) AS ConsumoDiario
        FROM dbo.{tablaDetVenta} vd
        INNER JOIN dbo.Ventas v ON vd.[{colVentaId}] = v.[{colVentaTable}]
        WHERE v.[{colFechaVenta}] >= DATEADD(DAY, -90, dbo.fn_HoraLocal())
          AND ISNULL(v.[{colCanceladaV}], 0) = 0
        GROUP BY vd.[{colArtVenta}]";

        // Added inside ArticulosCriticos, where cd comes from the view-based CTE that supplies
        // PiezasEnCombos.
        string colPiezasCombos = usarVista
            ? ",\r\n            ISNULL(cd.PiezasEnCombos, 0) AS PiezasEnCombos"
            : "";
        // Las columnas del CTE de críticos se devuelven también en el SELECT final.
        string colPiezasCombosSalida = usarVista ? ",\r\n        ac.PiezasEnCombos" : "";

        // An article is critical here when stock is at or below its minimum or not above zero;
        // there is no lead-time test. A suggested quantity below 1 is raised to 1: use 0, stock 5,
        // minimum 5 gives 0, which becomes 1. ImporteEstimado multiplies that quantity by the unit
        // price. @SoloActivos = 1 drops inactive suppliers but keeps rows without a supplier.
        return $@"
CREATE OR ALTER PROCEDURE dbo.SP_StockOCItems
    @IdAlmacen   INT = NULL,
    @SoloActivos BIT = 1
AS
BEGIN
    SET NOCOUNT ON;

    ;WITH ConsumoDiario AS (
{cte}
    ),
    ArticulosCriticos AS (
        SELECT
            a.IdArticulo,
            {colDescArt}            AS Descripcion,
            {colClave}             AS Clave,
            e.IdAlmacen,
            {colExistencia}                 AS StockActual,
            {colMinimo}               AS StockMinimo,
            {colMaximo}               AS StockMaximo,
            ISNULL(cd.ConsumoDiario, 0) AS ConsumoDiario,
            CEILING(ISNULL(cd.ConsumoDiario,0) * 30 - {colExistencia} + {colMinimo}) AS CantidadSugerida{colPiezasCombos}
        FROM dbo.Articulos a
        INNER JOIN dbo.Existencias e ON a.IdArticulo = e.IdArticulo
        LEFT  JOIN ConsumoDiario   cd ON a.IdArticulo = cd.IdArticulo
        WHERE {colActivoArt} = 1
          AND (@IdAlmacen IS NULL OR e.IdAlmacen = @IdAlmacen)
          AND ({colExistencia} <= {colMinimo} OR {colExistencia} <= 0)
    )
    SELECT
        ISNULL(p.IdProveedor, 0)              AS IdProveedor,
        ISNULL(p.Nombre, '(Sin proveedor)')   AS Proveedor,
        {colEmail}                  AS EmailProveedor,
        {colDiasEntrega}                   AS DiasEntrega,
        ac.IdArticulo,
        ac.Descripcion,
        ac.Clave,
        ac.StockActual,
        ac.StockMinimo,
        ac.ConsumoDiario,
        CASE WHEN ac.CantidadSugerida < 1 THEN 1 ELSE ac.CantidadSugerida END AS CantidadSugerida,
        {colPrecioUnit}                                                          AS PrecioUnitario,
        {colPrecioUnit} *
            CASE WHEN ac.CantidadSugerida < 1 THEN 1 ELSE ac.CantidadSugerida END AS ImporteEstimado,
        ac.IdAlmacen{colPiezasCombosSalida}
    FROM ArticulosCriticos ac
    INNER JOIN dbo.Articulos a2 ON ac.IdArticulo = a2.IdArticulo
    -- LEFT JOIN: incluir tambien articulos SIN proveedor principal (IdProveedor = 0).
    -- La UI permitira asignar proveedor al generar, o crear la OC sin proveedor.
    LEFT JOIN dbo.ArticulosProveedor ap
        ON ac.IdArticulo = ap.IdArticulo{joinEsPrincipal}
    LEFT JOIN dbo.Proveedores p ON ap.IdProveedor = p.IdProveedor
    WHERE (@SoloActivos = 0 OR p.IdProveedor IS NULL OR {colActivoProv} = 1)
      AND CASE WHEN ac.CantidadSugerida < 1 THEN 1 ELSE ac.CantidadSugerida END > 0
    ORDER BY ISNULL(p.Nombre, '(Sin proveedor)'), ac.Descripcion;
END;";
    }

    // ── SP_HistorialVentasArticulo ─────────────────────────────────────────────────────
    private static string? CrearSPHistorialVentasArticulo()
        => Exec(CuerpoHistorialVentasArticulo());

    internal static string CuerpoHistorialVentasArticulo(
        Microsoft.Data.SqlClient.SqlConnection? cnn = null,
        Microsoft.Data.SqlClient.SqlTransaction? tx = null,
        bool? conVista = null)
    {
        // Sin la vista, sigue el agrupado directo de siempre.
        bool usarVista = PiezasVendidasSql.VistaHabilitada
            && conVista != false && new Sonda(cnn, tx).VistaPiezasExiste();
        // The view variant filters on pv.IdArticulo, so pieces sold inside a combo count toward
        // this article. The plain variant filters on the detail row's own IdArticulo.
        if (usarVista)
        {
            // Fixed column names are passed here because this body does not probe DetalleVentas as
            // the other two do.
            string origen = PiezasVendidasSql.Unir(true, "vd.IdVenta", "vd.Linea", "vd.IdArticulo", "vd.Cantidad", "pv");
            return $@"
CREATE OR ALTER PROCEDURE dbo.SP_HistorialVentasArticulo
    @IdArticulo INT,
    @Semanas    INT = 12
AS
BEGIN
    SET NOCOUNT ON;
    -- Con dbo.vw_PiezasVendidas: lo que salió suelto más lo que salió dentro de un combo (no el renglón del combo)
    SELECT
        YEAR(v.Fecha)            AS Anio,
        DATEPART(WEEK,  v.Fecha) AS Semana,
        DATEPART(MONTH, v.Fecha) AS Mes,
        DATENAME(MONTH, v.Fecha) AS NombreMes,
        SUM(pv.Piezas)           AS CantidadVendida,
        COUNT(DISTINCT v.IdVenta) AS NumVentas,
        AVG(pv.Piezas)           AS PromedioPorVenta,
        SUM(CASE WHEN pv.EnCombo = 1 THEN pv.Piezas ELSE 0 END) AS PiezasEnCombos
    FROM dbo.DetalleVentas vd
    {origen}
    INNER JOIN dbo.Ventas v ON vd.IdVenta = v.IdVenta
    WHERE pv.IdArticulo = @IdArticulo
      AND v.Fecha >= DATEADD(WEEK, -@Semanas, dbo.fn_HoraLocal())
      AND ISNULL(v.Cancelada, 0) = 0
      AND {PiezasVendidasSql.SoloMercancia("pv")}
    GROUP BY
        YEAR(v.Fecha),
        DATEPART(WEEK,  v.Fecha),
        DATEPART(MONTH, v.Fecha),
        DATENAME(MONTH, v.Fecha)
    ORDER BY Anio, Semana;
END;";
        }

        // Rows are grouped by year, week number and month. A week that spans two months therefore
        // yields one row per month.
        return @"
CREATE OR ALTER PROCEDURE dbo.SP_HistorialVentasArticulo
    @IdArticulo INT,
    @Semanas    INT = 12
AS
BEGIN
    SET NOCOUNT ON;
    SELECT
        YEAR(v.Fecha)            AS Anio,
        DATEPART(WEEK,  v.Fecha) AS Semana,
        DATEPART(MONTH, v.Fecha) AS Mes,
        DATENAME(MONTH, v.Fecha) AS NombreMes,
        SUM(vd.Cantidad)         AS CantidadVendida,
        COUNT(DISTINCT v.IdVenta) AS NumVentas,
        AVG(vd.Cantidad)         AS PromedioPorVenta
    FROM dbo.DetalleVentas vd
    INNER JOIN dbo.Ventas v ON vd.IdVenta = v.IdVenta
    WHERE vd.IdArticulo = @IdArticulo
      AND v.Fecha >= DATEADD(WEEK, -@Semanas, dbo.fn_HoraLocal())
      AND ISNULL(v.Cancelada, 0) = 0
    GROUP BY
        YEAR(v.Fecha),
        DATEPART(WEEK,  v.Fecha),
        DATEPART(MONTH, v.Fecha),
        DATENAME(MONTH, v.Fecha)
    ORDER BY Anio, Semana;
END;";
    }

    // ── SP_ArticulosRelacionados (Análisis Cesta) ──────────────────────────────────────
    private static string? CrearSPArticulosRelacionados()
    {
        // Uses the static ColExiste, which probes through its own new connection.
        string colDesc = ColExiste("Articulos","Nombre") ? "ISNULL(NULLIF(a.Nombre,''), ISNULL(a.Descripcion,''))" : "ISNULL(a.Descripcion,'')";
        // For each other article, VecesJuntos counts joined detail-row pairs that share a sale
        // with the given article. The percentage divides that by the sales containing it: for
        // example, 10 pairs over 40 sales gives 25.0. NULLIF yields NULL instead of a division by
        // zero.
        return Exec($@"
CREATE OR ALTER PROCEDURE dbo.SP_ArticulosRelacionados
    @IdArticulo INT,
    @TopN       INT = 10
AS
BEGIN
    SET NOCOUNT ON;
    SELECT TOP (@TopN)
        a.IdArticulo,
        {colDesc}  AS Descripcion,
        COUNT(*)   AS VecesJuntos,
        COUNT(*) * 100.0 / NULLIF(
            (SELECT COUNT(DISTINCT vd0.IdVenta)
             FROM dbo.DetalleVentas vd0
             WHERE vd0.IdArticulo = @IdArticulo), 0
        ) AS PorcentajeCoincidencia
    FROM dbo.DetalleVentas dv1
    INNER JOIN dbo.DetalleVentas dv2
        ON  dv1.IdVenta    = dv2.IdVenta
        AND dv2.IdArticulo != @IdArticulo
    INNER JOIN dbo.Articulos a ON dv2.IdArticulo = a.IdArticulo
    WHERE dv1.IdArticulo = @IdArticulo
      AND ISNULL(a.Activo,1) = 1
    GROUP BY a.IdArticulo, {colDesc}
    ORDER BY VecesJuntos DESC;
END;");
    }

    /// <summary>
    /// default(Sonda) has a null connection and transaction, so the probe opens and disposes its
    /// own connection.
    /// </summary>
    private static bool ColExiste(string tabla, string columna)
    {
        var s = default(Sonda); return s.ColExiste(tabla, columna);
    }

    /// <summary>
    /// Runs one script with a 60-second timeout. It returns null on success or the exception
    /// message, which AsegurarEsquema prefixes with the object name.
    /// </summary>
    private static string? Exec(string sql)
    {
        try
        {
            // The using declarations dispose the command and connection when the method returns,
            // including on the exception path.
            using var cnn = SqlConnectionFactory.OpenNew("Exec");
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cnn) { CommandTimeout = 60 };
            cmd.ExecuteNonQuery();
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Qué tablas/columnas existen en la base donde corre el esquema. Con conexión y
    /// transacción, la sonda mira en esa misma base y ve también lo que esa transacción
    /// ya haya tocado. Sin conexión (diálogos de análisis) abre una conexión nueva
    /// contra la base global.
    ///
    /// Si la sonda falla, se registra el fallo y se contesta que no existe.
    /// </summary>
    private readonly struct Sonda
    {
        /// <summary>
        /// Null in standalone mode, in which Contesta opens a connection per probe.
        /// </summary>
        private readonly SqlConnection? _cnn;
        private readonly SqlTransaction? _tx;
        public Sonda(SqlConnection? cnn, SqlTransaction? tx) { _cnn = cnn; _tx = tx; }

        /// <summary>
        /// Table and column travel as parameters to COL_LENGTH. The interpolated first argument is
        /// only a label for the warning log.
        /// </summary>
        public bool ColExiste(string tabla, string columna)
            => Contesta($"COL_LENGTH(dbo.{tabla}.{columna})",
                "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END",
                ("@t", tabla), ("@c", columna));

        /// <summary>
        /// The 'U' type restricts the match to user tables, so a view with the same name does not
        /// count.
        /// </summary>
        public bool TablaExiste(string tabla)
            => Contesta($"OBJECT_ID(dbo.{tabla})",
                "SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END",
                ("@t", "dbo." + tabla));

        /// <summary>
        /// Se sonda con OBJECT_ID('dbo.vw_PiezasVendidas', 'V').
        /// </summary>
        public bool VistaPiezasExiste()
            => Contesta("OBJECT_ID(dbo.vw_PiezasVendidas)",
                $"SELECT CASE WHEN OBJECT_ID(@t,N'V') IS NULL THEN 0 ELSE 1 END",
                ("@t", "dbo.vw_PiezasVendidas"));

        /// <summary>
        /// With a caller connection, the probe runs in that transaction and sees its uncommitted
        /// changes. Otherwise it opens and disposes one connection per probe.
        /// </summary>
        private bool Contesta(string sonda, string sql, params (string, string)[] ps)
        {
            try
            {
                if (_cnn != null)
                    return Corre(_cnn, _tx, sql, ps);
                using var cnn = SqlConnectionFactory.OpenNew("Contesta");
                return Corre(cnn, null, sql, ps);
            }
            catch (Exception ex)
            {
                // Se registra y se conserva el resultado (no existe) para no tumbar el armado.
                IxriZo.Helpers.AppLogger.Warn(
                    $"[AlertasStockSchemaHelper] la sonda de esquema «{sonda}» falló y contestó que no: " +
                    $"el SP se arma con el cuerpo de siempre (sin las piezas de los combos).", ex);
                // Answering false sends callers to the fallback names or to the plain variant
                // without the view.
                return false;
            }
        }

        private static bool Corre(SqlConnection cnn, SqlTransaction? tx, string sql,
                                   (string n, string v)[] ps)
        {
            using var cmd = new SqlCommand(sql, cnn, tx);
            // AddWithValue sends each value as a string parameter.
            foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
            // A null scalar (no row) becomes 0; only 1 counts as present.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}
