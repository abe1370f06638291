/*
 * Keeps the menu catalog table dbo.VistasPersonalizadas consistent by three separate routines: one
 * runs the accordion-menu migration inside its own connection and transaction, one deletes
 * duplicate menu rows, and one seeds the base menu entries and repairs a few stored view names.
 * Both SQL batches first check that the table and the columns they rely on exist, so on a database
 * lacking them they run nothing. Seeding matches (modulo, nombre_item) exactly, while
 * deduplication compares them trimmed and lower-cased, so rows that differ only in case or
 * surrounding spaces can pass seeding yet fall into one dedup group when their creada_por also
 * matches.
 */
using System;

namespace IxriZo;

public partial class DatabaseSetup
{
    /// <summary>
    /// Runs IxriZo.Configuracion.Migrations.ConsolidarMenuAcordeon on a freshly opened connection
    /// with a transaction created here, so everything that migration does through the given conn
    /// and tx is committed together or rolled back together. The method never throws: any
    /// exception, whether raised while opening the connection, starting the transaction, running
    /// the migration or committing, ends in the outer catch, where only its Message is written at
    /// debug level. Callers therefore cannot tell success from failure, and the rest of the setup
    /// keeps going either way.
    /// </summary>
    private static void ReconsolidarMenuAcordeon()
    {
        // This outer try also covers OpenNew and BeginTransaction, so a server that cannot be
        // reached or refuses a transaction is logged and swallowed the same way a failing
        // migration is, instead of stopping the setup.
        try
        {
            // The using declaration keeps the connection open until the method returns; because tx
            // is declared after it, tx is disposed first and conn last, in reverse order of
            // declaration.
            using var conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            // The transaction belongs to conn and is handed to the migration together with conn,
            // so the migration's work runs inside it; disposing an uncommitted transaction at the
            // end of the scope does not commit it.
            using var tx   = conn.BeginTransaction();
            // This inner try exists only so that a failure inside the migration or the commit
            // triggers an explicit rollback before the exception travels on to the outer handler.
            try
            {
                // The migration receives both objects; if it returns normally its changes are only
                // made permanent by the Commit that follows, never by this call alone.
                IxriZo.Configuracion.Migrations.ConsolidarMenuAcordeon(conn, tx);
                // Reached only when the migration returned without throwing; if Commit itself
                // throws, the catch below still attempts a rollback and the error is then logged
                // by the outer handler.
                tx.Commit();
            }
            catch
            {
                // The rollback is wrapped in its own empty try/catch so that a rollback failure,
                // for example on a connection that has already broken, cannot replace the original
                // exception; whatever happened in the migration is what the outer handler gets to
                // log.
                try { tx.Rollback(); } catch { }
                // The bare throw rethrows the original exception with its stack intact; it lands
                // in the outer catch, so the order is always rollback attempt first, then debug
                // log, then normal return to the caller.
                throw;
            }
        }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[DatabaseSetup] ReconsolidarMenuAcordeon: " + ex.Message, null); }
    }

    /// <summary>
    /// Elimina registros duplicados en VistasPersonalizadas.
    /// </summary>
    private static void EliminarVistasDuplicadas()
    {
        // Runs only when the table and both formulario_consulta and creada_por exist. Rows are
        // grouped by trimmed, lower-cased modulo and nombre_item plus creada_por, with NULL
        // counted as 0, so a NULL owner and owner 0 share a group. Within a group, rows whose
        // formulario_consulta is non-empty rank before NULL or empty ones, ties go to the lowest
        // id, and every row after the first is deleted. Example: id 5 ('Ventas ', no form) and id
        // 9 ('ventas', 'FrmX'), same item, creada_por NULL: id 9 gets rn 1, id 5 is deleted. Rows
        // with different creada_por values are all kept.
        ExecuteNonQuery(@"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','formulario_consulta') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','creada_por') IS NOT NULL
BEGIN
    ;WITH dup AS (
        SELECT id,
               ROW_NUMBER() OVER (
                   PARTITION BY LOWER(LTRIM(RTRIM(modulo))), LOWER(LTRIM(RTRIM(nombre_item))), ISNULL(creada_por,0)
                   ORDER BY CASE WHEN ISNULL(formulario_consulta,'') = '' THEN 1 ELSE 0 END, id
               ) AS rn
        FROM dbo.VistasPersonalizadas
    )
    DELETE FROM dbo.VistasPersonalizadas WHERE id IN (SELECT id FROM dup WHERE rn > 1);
END");
    }

    /// <summary>
    /// Garantiza que los catálogos maestros (Artículos, Clientes, Proveedores),
    /// documentos (Notas de Venta, Facturas, Pedidos, Cotizaciones), reportes y Precios
    /// aparezcan en el menú Acordeón.
    /// Inserta si no existe; también corrige nombre_vista de registros legacy de Precios.
    /// </summary>
    private static void AsegurarVistasCatalogosBase()
    {
        // One batch, run only when the table and formulario_consulta exist. Each entry is inserted
        // only if no row with exactly that modulo and nombre_item exists, and existing rows are
        // never updated, so editing a VALUES tuple here affects only databases that lack that row.
        // The two Precios exceptions use IF EXISTS/ELSE: Lista de Precios gets nombre_vista
        // rewritten only when it holds one of the four listed variants, and Artículos en Oferta
        // only when it holds the legacy name or NULL; any other value stays. Every inserted row
        // has tipo_consulta CONSULTA and activo 1, with orden_modulo and orden_item values spaced
        // so later items fit between (3,55 to 3,57).
        ExecuteNonQuery(@"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','formulario_consulta') IS NOT NULL
BEGIN
    -- ── Artículos ─────────────────────────────────────────────────────────
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Artículos' AND nombre_item=N'Artículos')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Artículos',N'Artículos',N'vw_articulos',N'Articulos',N'CONSULTA',1,2,10,N'FrmConsultaArticulos',N'FrmArticulo');

    -- ── Inventarios ───────────────────────────────────────────────────────
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Inventarios' AND nombre_item=N'Artículos Compuestos')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Inventarios',N'Artículos Compuestos',N'vw_compuestos',N'Articulos',N'CONSULTA',1,3,20,N'CompuestosFrm',N'FrmArticulo');

    -- ── Ventas ────────────────────────────────────────────────────────────
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Ventas' AND nombre_item=N'Notas de Venta')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Ventas',N'Notas de Venta',N'vw_notas_venta',N'Ventas',N'CONSULTA',1,4,10,N'FrmConsultaNotasVenta',NULL);

    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Ventas' AND nombre_item=N'Facturas')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Ventas',N'Facturas',N'vw_facturas',N'Facturas',N'CONSULTA',1,4,20,N'FrmConsultaFacturas',NULL);

    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Ventas' AND nombre_item=N'Pedidos')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Ventas',N'Pedidos',N'vw_pedidos',N'Pedidos',N'CONSULTA',1,4,30,N'FrmConsultaPedidos',NULL);

    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Ventas' AND nombre_item=N'Cotizaciones')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Ventas',N'Cotizaciones',N'vw_cotizaciones',N'Cotizaciones',N'CONSULTA',1,4,40,N'FrmConsultaCotizaciones',NULL);

    -- ── Cortes (reporte de cortes de caja con desglose por forma de pago) ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Cortes' AND nombre_item=N'Corte de Caja')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Cortes',N'Corte de Caja',N'vwCorteCaja',N'CorteCaja',N'CONSULTA',1,6,10,N'FrmReporteCortesCaja',NULL);

    -- ── Estadísticas: ventas por hora / día de semana ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Estadísticas' AND nombre_item=N'Ventas por Hora / Día')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Estadísticas',N'Ventas por Hora / Día',N'VentasHorario',N'Ventas',N'CONSULTA',1,9,60,N'FrmReporteVentasHorario',NULL);

    -- ── Ventas: Top-N (productos/clientes) y mix por forma de pago ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Ventas' AND nombre_item=N'Top de Ventas')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Ventas',N'Top de Ventas',N'TopVentas',N'Ventas',N'CONSULTA',1,4,50,N'FrmReporteTopVentas',NULL);

    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Ventas' AND nombre_item=N'Ventas por Forma de Pago')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Ventas',N'Ventas por Forma de Pago',N'VentasFormasPago',N'Pagos',N'CONSULTA',1,4,60,N'FrmReporteFormasPago',NULL);

    -- ── Inventarios: valorización ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Inventarios' AND nombre_item=N'Valorización de Inventario')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Inventarios',N'Valorización de Inventario',N'ValorizacionInv',N'Existencias',N'CONSULTA',1,3,50,N'FrmReporteValorizacionInventario',NULL);

    -- ── Clientes: antigüedad de saldos (aging CxC) ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Clientes' AND nombre_item=N'Antigüedad de Saldos (CxC)')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Clientes',N'Antigüedad de Saldos (CxC)',N'AgingCxC',N'Ventas',N'CONSULTA',1,5,20,N'FrmReporteAgingCxC',NULL);

    -- ── Ventas: cancelaciones de ventas (tasa por vendedor/día/artículo) ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Ventas' AND nombre_item=N'Cancelaciones de Ventas')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Ventas',N'Cancelaciones de Ventas',N'Cancelaciones',N'Ventas',N'CONSULTA',1,4,90,N'FrmReporteCancelaciones',NULL);

    -- ── Estadísticas: productos sin rotación (dead stock) ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Estadísticas' AND nombre_item=N'Productos sin Rotación')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Estadísticas',N'Productos sin Rotación',N'SinRotacion',N'Articulos',N'CONSULTA',1,9,70,N'FrmReporteSinRotacion',NULL);

    -- ── Cortes: diferencias de caja (sobrantes/faltantes) ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Cortes' AND nombre_item=N'Diferencias de Caja')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Cortes',N'Diferencias de Caja',N'DiferenciasCaja',N'CorteCaja',N'CONSULTA',1,6,20,N'FrmReporteDiferenciasCaja',NULL);

    -- ── Proveedores: compras por proveedor y antigüedad de saldos (CxP) ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Proveedores' AND nombre_item=N'Compras por Proveedor')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Proveedores',N'Compras por Proveedor',N'ComprasProveedor',N'Compras',N'CONSULTA',1,8,80,N'FrmReporteComprasProveedor',NULL);

    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Proveedores' AND nombre_item=N'Antigüedad de Saldos (CxP)')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Proveedores',N'Antigüedad de Saldos (CxP)',N'AgingCxP',N'Compras',N'CONSULTA',1,8,90,N'FrmReporteAgingCxP',NULL);

    -- ── Estadísticas: segmentación RFM de clientes ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Estadísticas' AND nombre_item=N'Segmentación RFM')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Estadísticas',N'Segmentación RFM',N'RFM',N'Ventas',N'CONSULTA',1,9,80,N'FrmReporteRFM',NULL);

    -- ── Clientes: clientes inactivos ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Clientes' AND nombre_item=N'Clientes Inactivos')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Clientes',N'Clientes Inactivos',N'ClientesInactivos',N'Ventas',N'CONSULTA',1,5,40,N'FrmReporteClientesInactivos',NULL);

    -- ── Inventarios: sugerido de compra y rotación ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Inventarios' AND nombre_item=N'Sugerido de Compra')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Inventarios',N'Sugerido de Compra',N'SugeridoCompra',N'Existencias',N'CONSULTA',1,3,55,N'FrmReporteSugeridoCompra',NULL);

    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Inventarios' AND nombre_item=N'Rotación de Inventario')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Inventarios',N'Rotación de Inventario',N'Rotacion',N'Existencias',N'CONSULTA',1,3,56,N'FrmReporteRotacion',NULL);

    -- ── Ventas: resumen de impuestos (IVA/IEPS) ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Ventas' AND nombre_item=N'Resumen de Impuestos')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Ventas',N'Resumen de Impuestos',N'ResumenImpuestos',N'Ventas',N'CONSULTA',1,4,100,N'FrmReporteImpuestos',NULL);

    -- ── Cajas: flujo de efectivo ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Cajas' AND nombre_item=N'Flujo de Efectivo')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Cajas',N'Flujo de Efectivo',N'FlujoEfectivo',N'movimientos_caja',N'CONSULTA',1,40,40,N'FrmReporteFlujoEfectivo',NULL);

    -- ── Estadísticas: dashboard de KPIs y comparativo de ventas ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Estadísticas' AND nombre_item=N'Dashboard de KPIs')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Estadísticas',N'Dashboard de KPIs',N'DashboardKPIs',N'Ventas',N'CONSULTA',1,9,5,N'FrmReporteDashboardKPIs',NULL);

    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Estadísticas' AND nombre_item=N'Comparativo de Ventas')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Estadísticas',N'Comparativo de Ventas',N'ComparativoVentas',N'Ventas',N'CONSULTA',1,9,90,N'FrmReporteComparativoVentas',NULL);

    -- ── Ventas: facturado vs no facturado ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Ventas' AND nombre_item=N'Facturado vs No Facturado')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Ventas',N'Facturado vs No Facturado',N'Facturado',N'Ventas',N'CONSULTA',1,4,110,N'FrmReporteFacturado',NULL);

    -- ── Inventarios: caducidades próximas ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Inventarios' AND nombre_item=N'Caducidades Próximas')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Inventarios',N'Caducidades Próximas',N'Caducidades',N'Lotes',N'CONSULTA',1,3,57,N'FrmReporteCaducidades',NULL);

    -- ── Clientes: puntos de lealtad ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Clientes' AND nombre_item=N'Puntos de Lealtad')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Clientes',N'Puntos de Lealtad',N'PuntosLealtad',N'PuntosClientes',N'CONSULTA',1,5,50,N'FrmReportePuntos',NULL);

    -- ── Estadísticas: mapa de calor hora × día ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Estadísticas' AND nombre_item=N'Mapa de Calor (Hora × Día)')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Estadísticas',N'Mapa de Calor (Hora × Día)',N'HeatmapHoraDia',N'Ventas',N'CONSULTA',1,9,65,N'FrmReporteHeatmap',NULL);

    -- ── Clientes ──────────────────────────────────────────────────────────
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Clientes' AND nombre_item=N'Clientes')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Clientes',N'Clientes',N'vw_clientes',N'Clientes',N'CONSULTA',1,5,10,N'FrmConsultaClientes',N'FrmCliente');

    -- ── Precios ───────────────────────────────────────────────────────────
    -- Corrección: el nombre correcto es vw_listas_precios (con 's' al final)
    IF EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Precios' AND nombre_item=N'Lista de Precios')
        UPDATE dbo.VistasPersonalizadas
            SET nombre_vista = N'vw_listas_precios'
        WHERE modulo=N'Precios' AND nombre_item=N'Lista de Precios'
          AND nombre_vista IN (N'vw_lista_precios', N'vw_listas_precio', N'ListaPrecios', N'ListasPrecios');
    ELSE
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Precios',N'Lista de Precios',N'vw_listas_precios',N'ListasPrecios',N'CONSULTA',1,7,10,N'ListaPreciosFrm',NULL);

    -- Corrección: el registro puede haber sido sembrado con nombre_vista = vw_precios_en_oferta
    -- (tabla legacy que ya no existe). Se actualiza a la vista nueva vw_articulos_en_oferta.
    IF EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Precios' AND nombre_item=N'Artículos en Oferta')
        UPDATE dbo.VistasPersonalizadas
            SET nombre_vista = N'vw_articulos_en_oferta'
        WHERE modulo=N'Precios' AND nombre_item=N'Artículos en Oferta'
          AND (nombre_vista = N'vw_precios_en_oferta' OR nombre_vista IS NULL);
    ELSE
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Precios',N'Artículos en Oferta',N'vw_articulos_en_oferta',N'Articulos',N'CONSULTA',1,7,20,N'PreciosEnOfertaFrm',NULL);

    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Precios' AND nombre_item=N'Artículos en Oferta (detalle)')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Precios',N'Artículos en Oferta (detalle)',N'vw_articulos_en_oferta',N'Articulos',N'CONSULTA',1,7,25,NULL,NULL);

    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Precios' AND nombre_item=N'Artículos en Promoción A×B')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Precios',N'Artículos en Promoción A×B',N'vw_articulos_en_promocion',N'Articulos',N'CONSULTA',1,7,30,NULL,NULL);

    -- ── Proveedores ───────────────────────────────────────────────────────
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Proveedores' AND nombre_item=N'Proveedores')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Proveedores',N'Proveedores',N'vw_proveedores',N'Proveedores',N'CONSULTA',1,8,10,N'FrmConsultaProveedores',N'FrmProveedor');

    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Proveedores' AND nombre_item=N'Pagos a Proveedores')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Proveedores',N'Pagos a Proveedores',N'vw_proveedores_pagos',N'Proveedores',N'CONSULTA',1,8,20,N'PagosProveedoresFrm',NULL);

    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Proveedores' AND nombre_item=N'Pagos Detallados')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Proveedores',N'Pagos Detallados',N'vw_pagos_proveedores_detallada',N'Proveedores',N'CONSULTA',1,8,30,N'PagosDetalladaProveedoresFrm',NULL);

    -- ── Vistas ────────────────────────────────────────────────────────────
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Vistas' AND nombre_item=N'Gestión de Vistas')
        INSERT INTO dbo.VistasPersonalizadas
            (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
        VALUES (N'Vistas',N'Gestión de Vistas',N'VistasPersonalizadas',N'VistasPersonalizadas',N'CONSULTA',1,99,10,N'GestorVistasFrm',NULL);
END");
    }
}
