/*
 * Keeps the database objects behind several catalog queries in place, and each step can run again
 * without harm. Two methods build views that join articles to active offers and to active A×B
 * promotions. Before each view, they add any missing Articulos columns it reads and drop the view
 * if its source tables are gone. The offer view's price formula is assembled from whichever
 * Ofertas columns exist. The other three methods upsert rows in dbo.VistasPersonalizadas that
 * register a query by module, item, view name and form, after adding the optional columns those
 * rows fill.
 */
using IxriZo.Consultas;
using System;
using Microsoft.Data.SqlClient;

namespace IxriZo
{
    public partial class DatabaseSetup
    {
        /// <summary>
        /// Adds the Articulos columns the two article views select or join on (PrecioBase,
        /// IdUnidadSalida, IdUnidadEntrada) plus SKU, each only when COL_LENGTH reports it absent,
        /// so a second run changes nothing. If dbo.Articulos itself does not exist the whole batch
        /// is skipped.
        /// </summary>
        private static void AsegurarColumnasArticulosVistas()
        {
            // Every added column is nullable, so the ALTER succeeds on a table that already has
            // rows without needing a default value.
            ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Articulos','SKU') IS NULL
        ALTER TABLE dbo.Articulos ADD SKU NVARCHAR(50) NULL;
    IF COL_LENGTH('dbo.Articulos','PrecioBase') IS NULL
        ALTER TABLE dbo.Articulos ADD PrecioBase DECIMAL(18,2) NULL;
    IF COL_LENGTH('dbo.Articulos','IdUnidadSalida') IS NULL
        ALTER TABLE dbo.Articulos ADD IdUnidadSalida INT NULL;
    IF COL_LENGTH('dbo.Articulos','IdUnidadEntrada') IS NULL
        ALTER TABLE dbo.Articulos ADD IdUnidadEntrada INT NULL;
END");
        }

        /// <summary>
        /// Rebuilds vw_articulos_en_oferta: one row per pair of article and active offer, with
        /// catalog names, unit names and a computed PrecioConDescuento. The SQL text is assembled
        /// in C# from which Ofertas columns and which grouping tables are present, then run once.
        /// The view name is then passed to VistasPrecioNetoHelper.AplicarA.
        /// </summary>
        private static void AsegurarVistaArticulosEnOferta()
        {
            // Must run before the CREATE OR ALTER below, which references a.PrecioBase and the two
            // unit id columns; on a database lacking them the view would fail to compile.
            AsegurarColumnasArticulosVistas();

            // The create step below is guarded by both source tables existing, so without this
            // drop an old view would survive after Ofertas or OfertasDetalle is removed and would
            // fail whenever it is queried. DROP is wrapped in EXEC so the batch still compiles
            // when the view is absent.
            ExecuteNonQuery(@"
IF OBJECT_ID('dbo.vw_articulos_en_oferta','V') IS NOT NULL
   AND (OBJECT_ID('dbo.Ofertas','U') IS NULL OR OBJECT_ID('dbo.OfertasDetalle','U') IS NULL)
    EXEC('DROP VIEW dbo.vw_articulos_en_oferta');");

            // Expresión de precio con descuento. Si el catálogo aún no conoce TipoDescuento/
            // NivelPrecioDestino, conserva la fórmula por porcentaje original.
            bool conDescuentoMonto = TableExists("Ofertas")
                && ColumnaExists("Ofertas", "TipoDescuento");
            // Only checked when TipoDescuento exists, so the 'N' branch is never emitted without
            // the 'M' branch and the CASE that holds it.
            bool conNivelDestino = conDescuentoMonto
                && ColumnaExists("Ofertas", "NivelPrecioDestino");
            // Inside EXEC('...') the doubled quotes become 'M' and 'N'. Worked cases: type 'M',
            // PrecioBase 100, MontoDescuento 30 gives 70.00, and a discount of 120 is clamped to
            // 0. Type 'N' takes the lowest active price in dbo.Precios at NivelPrecioDestino; a
            // NULL Activo counts as active and a NULL NivelPrecio as level 1. Any other type uses
            // the percentage: 100 with 15 gives 85.00. The fallback formula has no ISNULL, so a
            // NULL PrecioBase or PorcentajeDescuento yields a NULL price.
            string precioMonto = conDescuentoMonto
                ? "CAST(CASE WHEN o.TipoDescuento = ''M''\r\n                              THEN CASE WHEN ISNULL(a.PrecioBase,0) - ISNULL(o.MontoDescuento,0) < 0\r\n                                        THEN 0 ELSE ISNULL(a.PrecioBase,0) - ISNULL(o.MontoDescuento,0) END\r\n                              " +
                  (conNivelDestino
                      ? "WHEN o.TipoDescuento = ''N''\r\n                              THEN (SELECT MIN(p.Precio) FROM dbo.Precios p\r\n                                     WHERE p.ArticuloId = a.IdArticulo\r\n                                       AND ISNULL(p.Activo,1) = 1\r\n                                       AND ISNULL(p.NivelPrecio,1) = o.NivelPrecioDestino)\r\n                              "
                      : "") +
                  "ELSE ISNULL(a.PrecioBase,0) * (1.0 - ISNULL(o.PorcentajeDescuento,0) / 100.0)\r\n                         END AS DECIMAL(18,2))"
                : "CAST(a.PrecioBase * (1.0 - o.PorcentajeDescuento / 100.0) AS DECIMAL(18,2))";
            // Each piece ends with a comma and indentation so that it sits directly before
            // precioMonto in the SELECT list. When TipoDescuento is absent it is empty and the
            // view exposes only PorcentajeDescuento.
            string columnasMonto = conDescuentoMonto
                ? "o.TipoDescuento,\r\n        o.MontoDescuento,\r\n        " + (conNivelDestino ? "o.NivelPrecioDestino,\r\n        " : "")
                : "";

            // Oferta por agrupación comercial (categoría o categoría
            // general) sin artículos individuales: la condición SQL
            // (con alias) añade los artículos que entran por esa vía.
            string orAgrupacion = string.Empty;
            // Without the OfertasAgrupacion table, orAgrupacion stays empty and an article joins
            // an offer only through an OfertasDetalle row.
            if (TableExists("OfertasAgrupacion"))
            {
                // Maps each grouping scope to the Articulos column that stores it, as given by
                // AgrupacionCatalogoRepo.ColumnaEnArticulos. CondicionSql uses these names to
                // build its condition.
                var nombresA = new System.Collections.Generic.Dictionary<Core.Articulos.AgrupacionBusqueda, string>();
                // Every scope listed in OfertaAgrupacion.Ambitos gets an entry, so the condition
                // can reference any of them.
                foreach (var ambito in Core.Ventas.OfertaAgrupacion.Ambitos)
                    nombresA[ambito] = IxriZo.Articulos.AgrupacionCatalogoRepo.ColumnaEnArticulos(ambito);
                // The alias "o" and the expression "a.IdArticulo" must match the names used in the
                // view's FROM clause, because the returned SQL is pasted into its join unchanged
                // except for quote doubling.
                Core.Ventas.CondicionAgrupacionOferta condicion =
                    Core.Ventas.OfertaAgrupacion.CondicionSql("o", "a.IdArticulo", nombresA, true);
                // Quotes are doubled because the condition ends up inside the EXEC string literal;
                // a single quote left as-is would end that literal early. When the condition does
                // not apply, nothing is appended.
                if (condicion.Aplica)
                    orAgrupacion = " OR " + condicion.Sql.Replace("'", "''");
            }

            // The INNER JOIN with EXISTS lists an article once per active offer that names it in
            // OfertasDetalle or matches it through orAgrupacion. An article in two offers
            // therefore appears twice. An article matched both ways appears once, since EXISTS and
            // OR test the pair only once. Only o.Activo is filtered; TipoVigencia, dates and
            // quantity limits are returned for the caller to evaluate. Empty-string and zero
            // ISNULL defaults keep the catalog columns non-null when a family, category or unit is
            // missing.
            ExecuteNonQuery($"\r\nIF OBJECT_ID('dbo.Ofertas','U') IS NOT NULL\r\n   AND OBJECT_ID('dbo.OfertasDetalle','U') IS NOT NULL\r\nBEGIN\r\n    EXEC('CREATE OR ALTER VIEW dbo.vw_articulos_en_oferta AS\r\n    SELECT\r\n        a.IdArticulo,\r\n        a.Clave AS SKU,\r\n        a.Nombre,\r\n        a.Descripcion,\r\n        ISNULL(a.CodigoBarras, N'''') AS CodigoBarras,\r\n        ISNULL(a.Costo, 0)           AS Costo,\r\n        ISNULL(a.PrecioBase, 0)      AS PrecioBase,\r\n        -- Familia\r\n        ISNULL(f.Clave,  N'''') AS FamiliaClave,\r\n        ISNULL(f.Nombre, N'''') AS FamiliaNombre,\r\n        -- Subfamilia\r\n        ISNULL(sf.Clave,  N'''') AS SubfamiliaClave,\r\n        ISNULL(sf.Nombre, N'''') AS SubfamiliaNombre,\r\n        -- Categoría\r\n        ISNULL(c.Clave,  N'''') AS CategoriaClave,\r\n        ISNULL(c.Nombre, N'''') AS CategoriaNombre,\r\n        -- Unidad de salida (venta)\r\n        ISNULL(us.Nombre,       N'''') AS UnidadVentaNombre,\r\n        ISNULL(us.Abreviatura,  N'''') AS UnidadVentaAbrev,\r\n        -- Unidad de entrada (compra)\r\n        ISNULL(ue.Nombre,       N'''') AS UnidadCompraNombre,\r\n        ISNULL(ue.Abreviatura,  N'''') AS UnidadCompraAbrev,\r\n        -- Datos de la oferta\r\n        o.IdOferta,\r\n        o.Nombre                  AS OfertaNombre,\r\n        o.PorcentajeDescuento,\r\n        {columnasMonto}{precioMonto}\r\n                                  AS PrecioConDescuento,\r\n        o.TipoVigencia,\r\n        o.FechaInicio,\r\n        o.FechaFin,\r\n        o.CantidadLimite,\r\n        o.CantidadVendida,\r\n        o.Activo                  AS OfertaActiva,\r\n        o.FechaCreacion           AS OfertaCreada\r\n    FROM dbo.Articulos a\r\n    INNER JOIN dbo.Ofertas        o  ON (EXISTS (SELECT 1 FROM dbo.OfertasDetalle od\r\n                                                  WHERE od.IdOferta = o.IdOferta AND od.IdArticulo = a.IdArticulo){orAgrupacion})\r\n    LEFT JOIN  dbo.Familias    f  ON a.IdFamilia    = f.IdFamilia\r\n    LEFT JOIN  dbo.Subfamilias sf ON a.IdSubfamilia = sf.IdSubfamilia\r\n    LEFT JOIN  dbo.Categorias  c  ON a.IdCategoria  = c.IdCategoria\r\n    LEFT JOIN  dbo.Unidades    us ON a.IdUnidadSalida  = us.IdUnidad\r\n    LEFT JOIN  dbo.Unidades    ue ON a.IdUnidadEntrada = ue.IdUnidad\r\n    WHERE o.Activo = 1');\r\nEND");
            // Runs even when the guard above skipped the view because a source table was missing.
            VistasPrecioNetoHelper.AplicarA("vw_articulos_en_oferta");
        }

        /// <summary>
        /// Rebuilds vw_articulos_en_promocion in the same way as the offer view, but from
        /// PromocionesAxB and its detail table. This view has a fixed price-free shape, so its SQL
        /// is not assembled conditionally. The view name is then passed to the same helper.
        /// </summary>
        private static void AsegurarVistaArticulosEnPromocion()
        {
            // Same prerequisite as for the offer view: the unit and price columns must exist
            // before the view text compiles.
            AsegurarColumnasArticulosVistas();

            // Drops a leftover view when either promotion table is gone, mirroring the offer view
            // so that the stale definition does not outlive its sources.
            ExecuteNonQuery(@"
IF OBJECT_ID('dbo.vw_articulos_en_promocion','V') IS NOT NULL
   AND (OBJECT_ID('dbo.PromocionesAxB','U') IS NULL OR OBJECT_ID('dbo.PromocionesAxBDetalle','U') IS NULL)
    EXEC('DROP VIEW dbo.vw_articulos_en_promocion');");

            // Joins through PromocionesAxBDetalle only, giving one row per pair of article and
            // active promotion. UnidadesRegaladas is CantidadA minus CantidadB. PorcentajeEfectivo
            // divides that by CantidadA: a 3x2 promotion (A=3, B=2) gives 1 free unit and 33.33.
            // The DECIMAL(5,2) cast rounds to two places.
            ExecuteNonQuery("\r\nIF OBJECT_ID('dbo.PromocionesAxB','U') IS NOT NULL\r\n   AND OBJECT_ID('dbo.PromocionesAxBDetalle','U') IS NOT NULL\r\nBEGIN\r\n    EXEC('CREATE OR ALTER VIEW dbo.vw_articulos_en_promocion AS\r\n    SELECT\r\n        a.IdArticulo,\r\n        a.Clave AS SKU,\r\n        a.Nombre,\r\n        a.Descripcion,\r\n        ISNULL(a.CodigoBarras, N'''') AS CodigoBarras,\r\n        ISNULL(a.Costo, 0)           AS Costo,\r\n        ISNULL(a.PrecioBase, 0)      AS PrecioBase,\r\n        -- Familia\r\n        ISNULL(f.Clave,  N'''') AS FamiliaClave,\r\n        ISNULL(f.Nombre, N'''') AS FamiliaNombre,\r\n        -- Subfamilia\r\n        ISNULL(sf.Clave,  N'''') AS SubfamiliaClave,\r\n        ISNULL(sf.Nombre, N'''') AS SubfamiliaNombre,\r\n        -- Categoría\r\n        ISNULL(c.Clave,  N'''') AS CategoriaClave,\r\n        ISNULL(c.Nombre, N'''') AS CategoriaNombre,\r\n        -- Unidad de salida (venta)\r\n        ISNULL(us.Nombre,       N'''') AS UnidadVentaNombre,\r\n        ISNULL(us.Abreviatura,  N'''') AS UnidadVentaAbrev,\r\n        -- Unidad de entrada (compra)\r\n        ISNULL(ue.Nombre,       N'''') AS UnidadCompraNombre,\r\n        ISNULL(ue.Abreviatura,  N'''') AS UnidadCompraAbrev,\r\n        -- Datos de la promoción A×B\r\n        p.IdPromocion,\r\n        p.Nombre                                                 AS PromocionNombre,\r\n        p.CantidadA,\r\n        p.CantidadB,\r\n        p.CantidadA - p.CantidadB                               AS UnidadesRegaladas,\r\n        CAST((p.CantidadA - p.CantidadB) * 100.0 / p.CantidadA AS DECIMAL(5,2))\r\n                                                                 AS PorcentajeEfectivo,\r\n        p.TipoVigencia,\r\n        p.FechaInicio,\r\n        p.FechaFin,\r\n        p.CantidadLimite,\r\n        p.VecesUsada,\r\n        p.Activo                                                 AS PromocionActiva,\r\n        p.FechaCreacion                                          AS PromocionCreada\r\n    FROM dbo.Articulos a\r\n    INNER JOIN dbo.PromocionesAxBDetalle pd ON a.IdArticulo   = pd.IdArticulo\r\n    INNER JOIN dbo.PromocionesAxB        p  ON pd.IdPromocion = p.IdPromocion\r\n    LEFT JOIN  dbo.Familias    f  ON a.IdFamilia    = f.IdFamilia\r\n    LEFT JOIN  dbo.Subfamilias sf ON a.IdSubfamilia = sf.IdSubfamilia\r\n    LEFT JOIN  dbo.Categorias  c  ON a.IdCategoria  = c.IdCategoria\r\n    LEFT JOIN  dbo.Unidades    us ON a.IdUnidadSalida  = us.IdUnidad\r\n    LEFT JOIN  dbo.Unidades    ue ON a.IdUnidadEntrada = ue.IdUnidad\r\n    WHERE p.Activo = 1');\r\nEND");
            // Applied after the create step, as for the offer view, whether or not the guard let
            // the view be created.
            VistasPrecioNetoHelper.AplicarA("vw_articulos_en_promocion");
        }

        /// <summary>
        /// Despite its name, creates no view. It upserts ten query registrations, five under
        /// Clientes and five under Proveedores, each keyed by modulo plus nombre_item.
        /// </summary>
        private static void AsegurarVistaCobranzaClientes()
        {
            // The guard needs the table and its three key columns, and the four optional columns
            // are added before any INSERT names them. On an existing row, the UPDATE rewrites only
            // nombre_vista, tabla_origen, tipo_consulta and formulario_consulta, so activo,
            // orden_modulo, orden_item and formulario_edicion keep whatever values the row already
            // has.
            ExecuteNonQuery(@"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','modulo') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','nombre_item') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','nombre_vista') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.VistasPersonalizadas','formulario_consulta') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD formulario_consulta NVARCHAR(200) NULL;
    IF COL_LENGTH('dbo.VistasPersonalizadas','formulario_edicion') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD formulario_edicion NVARCHAR(200) NULL;
    IF COL_LENGTH('dbo.VistasPersonalizadas','orden_modulo') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD orden_modulo INT NULL;
    IF COL_LENGTH('dbo.VistasPersonalizadas','orden_item') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD orden_item INT NULL;

    IF NOT EXISTS (
        SELECT 1 FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Clientes' AND nombre_item = N'Cobranza'
    )
    BEGIN
        INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta, formulario_edicion)
        VALUES
        (N'Clientes', N'Cobranza', N'vw_clientes_cobranza', N'Clientes', N'CONSULTA', 1, 8, 950, N'CobranzaClientesFrm', NULL);
    END
    ELSE
    BEGIN
        UPDATE dbo.VistasPersonalizadas
        SET nombre_vista = N'vw_clientes_cobranza',
            tabla_origen = N'Clientes',
            tipo_consulta = N'CONSULTA',
            formulario_consulta = N'CobranzaClientesFrm'
        WHERE modulo = N'Clientes' AND nombre_item = N'Cobranza';
    END

    IF NOT EXISTS (
        SELECT 1 FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Clientes' AND nombre_item = N'Cobranza Detallada'
    )
    BEGIN
        INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta, formulario_edicion)
        VALUES
        (N'Clientes', N'Cobranza Detallada', N'vw_cobranza_detallada', N'Ventas', N'CONSULTA', 1, 8, 951, N'CobranzaDetalladaFrm', NULL);
    END
    ELSE
    BEGIN
        UPDATE dbo.VistasPersonalizadas
        SET nombre_vista = N'vw_cobranza_detallada',
            tabla_origen = N'Ventas',
            tipo_consulta = N'CONSULTA',
            formulario_consulta = N'CobranzaDetalladaFrm'
        WHERE modulo = N'Clientes' AND nombre_item = N'Cobranza Detallada';
    END

    IF NOT EXISTS (
        SELECT 1 FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Clientes' AND nombre_item = N'Estado de Cuenta'
    )
    BEGIN
        INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta, formulario_edicion)
        VALUES
        (N'Clientes', N'Estado de Cuenta', N'vw_estado_cuenta_clientes', N'MovimientosClientes', N'CONSULTA', 1, 8, 952, N'CobranzaDetalladaFrm', NULL);
    END
    ELSE
    BEGIN
        UPDATE dbo.VistasPersonalizadas
        SET nombre_vista = N'vw_estado_cuenta_clientes',
            tabla_origen = N'MovimientosClientes',
            tipo_consulta = N'CONSULTA',
            formulario_consulta = N'CobranzaDetalladaFrm'
        WHERE modulo = N'Clientes' AND nombre_item = N'Estado de Cuenta';
    END

    IF NOT EXISTS (
        SELECT 1 FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Clientes' AND nombre_item = N'Saldos'
    )
    BEGIN
        INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta, formulario_edicion)
        VALUES
        (N'Clientes', N'Saldos', N'vw_saldos_clientes', N'MovimientosClientes', N'CONSULTA', 1, 8, 953, N'CobranzaClientesFrm', NULL);
    END
    ELSE
    BEGIN
        UPDATE dbo.VistasPersonalizadas
        SET nombre_vista = N'vw_saldos_clientes',
            tabla_origen = N'MovimientosClientes',
            tipo_consulta = N'CONSULTA',
            formulario_consulta = N'CobranzaClientesFrm'
        WHERE modulo = N'Clientes' AND nombre_item = N'Saldos';
    END

    IF NOT EXISTS (
        SELECT 1 FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Clientes' AND nombre_item = N'Antigüedad de Saldos'
    )
    BEGIN
        INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta, formulario_edicion)
        VALUES
        (N'Clientes', N'Antigüedad de Saldos', N'vw_antiguedad_saldos_clientes', N'MovimientosClientes', N'CONSULTA', 1, 5, 954, N'CobranzaDetalladaFrm', NULL);
    END
    ELSE
    BEGIN
        UPDATE dbo.VistasPersonalizadas
        SET nombre_vista = N'vw_antiguedad_saldos_clientes',
            tabla_origen = N'MovimientosClientes',
            tipo_consulta = N'CONSULTA',
            formulario_consulta = N'CobranzaDetalladaFrm'
        WHERE modulo = N'Clientes' AND nombre_item = N'Antigüedad de Saldos';
    END

    IF NOT EXISTS (
        SELECT 1 FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Proveedores' AND nombre_item = N'Pagos'
    )
    BEGIN
        INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta, formulario_edicion)
        VALUES
        (N'Proveedores', N'Pagos', N'vw_proveedores_pagos', N'Proveedores', N'CONSULTA', 1, 6, 950, N'PagosProveedoresFrm', NULL);
    END
    ELSE
    BEGIN
        UPDATE dbo.VistasPersonalizadas
        SET nombre_vista = N'vw_proveedores_pagos',
            tabla_origen = N'Proveedores',
            tipo_consulta = N'CONSULTA',
            formulario_consulta = N'PagosProveedoresFrm'
        WHERE modulo = N'Proveedores' AND nombre_item = N'Pagos';
    END

    IF NOT EXISTS (
        SELECT 1 FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Proveedores' AND nombre_item = N'Pagos Detallada'
    )
    BEGIN
        INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta, formulario_edicion)
        VALUES
        (N'Proveedores', N'Pagos Detallada', N'vw_pagos_proveedores_detallada', N'Compras', N'CONSULTA', 1, 6, 951, N'PagosDetalladaProveedoresFrm', NULL);
    END
    ELSE
    BEGIN
        UPDATE dbo.VistasPersonalizadas
        SET nombre_vista = N'vw_pagos_proveedores_detallada',
            tabla_origen = N'Compras',
            tipo_consulta = N'CONSULTA',
            formulario_consulta = N'PagosDetalladaProveedoresFrm'
        WHERE modulo = N'Proveedores' AND nombre_item = N'Pagos Detallada';
    END

    IF NOT EXISTS (
        SELECT 1 FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Proveedores' AND nombre_item = N'Estado de Cuenta'
    )
    BEGIN
        INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta, formulario_edicion)
        VALUES
        (N'Proveedores', N'Estado de Cuenta', N'vw_estado_cuenta_proveedores', N'MovimientosProveedores', N'CONSULTA', 1, 6, 952, N'PagosDetalladaProveedoresFrm', NULL);
    END
    ELSE
    BEGIN
        UPDATE dbo.VistasPersonalizadas
        SET nombre_vista = N'vw_estado_cuenta_proveedores',
            tabla_origen = N'MovimientosProveedores',
            tipo_consulta = N'CONSULTA',
            formulario_consulta = N'PagosDetalladaProveedoresFrm'
        WHERE modulo = N'Proveedores' AND nombre_item = N'Estado de Cuenta';
    END

    IF NOT EXISTS (
        SELECT 1 FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Proveedores' AND nombre_item = N'Saldos'
    )
    BEGIN
        INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta, formulario_edicion)
        VALUES
        (N'Proveedores', N'Saldos', N'vw_saldos_proveedores', N'MovimientosProveedores', N'CONSULTA', 1, 6, 953, N'PagosProveedoresFrm', NULL);
    END
    ELSE
    BEGIN
        UPDATE dbo.VistasPersonalizadas
        SET nombre_vista = N'vw_saldos_proveedores',
            tabla_origen = N'MovimientosProveedores',
            tipo_consulta = N'CONSULTA',
            formulario_consulta = N'PagosProveedoresFrm'
        WHERE modulo = N'Proveedores' AND nombre_item = N'Saldos';
    END

    IF NOT EXISTS (
        SELECT 1 FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Proveedores' AND nombre_item = N'Antigüedad de Saldos'
    )
    BEGIN
        INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta, formulario_edicion)
        VALUES
        (N'Proveedores', N'Antigüedad de Saldos', N'vw_antiguedad_saldos_proveedores', N'MovimientosProveedores', N'CONSULTA', 1, 6, 954, N'PagosDetalladaProveedoresFrm', NULL);
    END
    ELSE
    BEGIN
        UPDATE dbo.VistasPersonalizadas
        SET nombre_vista = N'vw_antiguedad_saldos_proveedores',
            tabla_origen = N'MovimientosProveedores',
            tipo_consulta = N'CONSULTA',
            formulario_consulta = N'PagosDetalladaProveedoresFrm'
        WHERE modulo = N'Proveedores' AND nombre_item = N'Antigüedad de Saldos';
    END
END");
        }

        /// <summary>
        /// Registers one query, Comisiones por Vendedor under Ventas at module order 4 and item
        /// order 990. It uses the same guard, column additions and insert-or-update pattern as the
        /// cobranza registrations.
        /// </summary>
        private static void AsegurarVistaComisionesVendedores()
        {
            // Like the other registrations, the UPDATE branch leaves activo and both order columns
            // alone, so an existing row keeps its current placement and active flag.
            ExecuteNonQuery(@"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','modulo') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','nombre_item') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','nombre_vista') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.VistasPersonalizadas','formulario_consulta') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD formulario_consulta NVARCHAR(200) NULL;
    IF COL_LENGTH('dbo.VistasPersonalizadas','formulario_edicion') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD formulario_edicion NVARCHAR(200) NULL;
    IF COL_LENGTH('dbo.VistasPersonalizadas','orden_modulo') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD orden_modulo INT NULL;
    IF COL_LENGTH('dbo.VistasPersonalizadas','orden_item') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD orden_item INT NULL;

    IF NOT EXISTS (
        SELECT 1
        FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Ventas'
          AND nombre_item = N'Comisiones por Vendedor'
    )
    BEGIN
        INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta, formulario_edicion)
        VALUES
        (N'Ventas', N'Comisiones por Vendedor', N'vw_comisiones_vendedores', N'Ventas', N'CONSULTA', 1, 4, 990, N'ComisionesVendedoresFrm', NULL);
    END
    ELSE
    BEGIN
        UPDATE dbo.VistasPersonalizadas
        SET nombre_vista = N'vw_comisiones_vendedores',
            tabla_origen = N'Ventas',
            tipo_consulta = N'CONSULTA',
            formulario_consulta = N'ComisionesVendedoresFrm'
        WHERE modulo = N'Ventas'
          AND nombre_item = N'Comisiones por Vendedor';
    END
END");
        }

        /// <summary>
        /// Moves the Compuestos query registration from module Inventario to module Inventarios,
        /// then makes sure exactly that registration exists. It is the only registration here that
        /// sets a formulario_edicion.
        /// </summary>
        private static void AsegurarConsultaCompuestosInventario()
        {
            // If an Inventarios row already exists, any Inventario duplicate is deleted; otherwise
            // the Inventario row, if any, is renamed. The final insert then fires only when
            // neither step left an Inventarios row. On a second run the first EXISTS is true and
            // the DELETE finds nothing to remove. The values 3, 999 and FrmArticulo are written
            // only on insert and are never refreshed afterwards.
            ExecuteNonQuery(@"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','modulo') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','nombre_item') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','nombre_vista') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.VistasPersonalizadas','formulario_consulta') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD formulario_consulta NVARCHAR(200) NULL;
    IF COL_LENGTH('dbo.VistasPersonalizadas','formulario_edicion') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD formulario_edicion NVARCHAR(200) NULL;
    IF COL_LENGTH('dbo.VistasPersonalizadas','orden_modulo') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD orden_modulo INT NULL;
    IF COL_LENGTH('dbo.VistasPersonalizadas','orden_item') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD orden_item INT NULL;

    IF EXISTS (
        SELECT 1
        FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Inventarios'
          AND nombre_item = N'Compuestos'
    )
    BEGIN
        DELETE FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Inventario'
          AND nombre_item = N'Compuestos';
    END
    ELSE
    BEGIN
        UPDATE dbo.VistasPersonalizadas
        SET modulo = N'Inventarios'
        WHERE modulo = N'Inventario'
          AND nombre_item = N'Compuestos';
    END

    IF NOT EXISTS (
        SELECT 1
        FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Inventarios'
          AND nombre_item = N'Compuestos'
    )
    BEGIN
        INSERT INTO dbo.VistasPersonalizadas
        (
            modulo,
            nombre_item,
            nombre_vista,
            tabla_origen,
            tipo_consulta,
            activo,
            orden_modulo,
            orden_item,
            formulario_consulta,
            formulario_edicion
        )
        VALUES
        (
            N'Inventarios',
            N'Compuestos',
            N'vw_compuestos',
            N'Articulos',
            N'CONSULTA',
            1,
            3,
            999,
            N'CompuestosFrm',
            N'FrmArticulo'
        )
    END
END");
        }
    }
}
