/*
 * Migration steps for the customizable menu table dbo.VistasPersonalizadas, plus one reporting
 * function and the performance indexes. Every step takes the migration connection and transaction.
 * The SQL steps first check that the table and columns exist and quietly do nothing when they are
 * missing, so they work on older schemas. Their updates only fill NULL or blank values, so running
 * them again leaves rows that are already set unchanged. V425 and V426 ignore the connection and
 * transaction and start index work on a background task instead.
 */
using Microsoft.Data.SqlClient;
using System;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Migrations.cs — versiones de esquema; el nombre del método es V&lt;número&gt;_&lt;desc&gt;.
    /// </summary>
    internal static partial class Migrations
    {
        /// <summary>
        /// Asigna subgrupo a las filas del menú personalizable de los grupos base
        /// (Clientes, Compras y Proveedores, Inventarios, Artículos, Precios, Cajas,
        /// Análisis y Estadísticas, Catálogos, Administración). Solo actualiza filas con
        /// subgrupo IS NULL; si existe la columna creada_por, solo las que no creó un usuario.
        /// </summary>
        internal static void V420_SubgruposDeLosDemasGrupos(SqlConnection c, SqlTransaction tx)
        {
            // If the table is missing the method returns before building any SQL, so the step
            // changes nothing on a database without the customizable menu.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            // COL_LENGTH yields NULL when the column is missing and also when the table is
            // missing. The CASE turns that into 0 or 1, so the probe never returns NULL.
            if (!EscalarBool(c, tx,
                    "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NULL THEN 0 ELSE 1 END;"))
                return;  // esquema sin columna subgrupo
            // The filter is one of two fixed strings appended to the UPDATE text. When creada_por
            // exists, a row with any non-NULL creada_por is never touched by this step.
            string filtroCreadaPor = EscalarBool(c, tx,
                    "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','creada_por') IS NULL THEN 0 ELSE 1 END;")
                ? " AND v.creada_por IS NULL"
                : string.Empty;  // sin columna creada_por: cuentan todas las filas

            // (grupo, subgrupo, nombre del formulario). Match por formulario_consulta
            // (con o sin prefijo de namespace) o por nombre_vista/nombre_item.
            var sql = @"
UPDATE v
   SET subgrupo = @s
  FROM dbo.VistasPersonalizadas v
 WHERE v.modulo COLLATE Latin1_General_CI_AI = @g COLLATE Latin1_General_CI_AI
   AND v.subgrupo IS NULL
   AND (v.formulario_consulta COLLATE Latin1_General_CI_AI = @k COLLATE Latin1_General_CI_AI
     OR v.formulario_consulta COLLATE Latin1_General_CI_AI LIKE N'%.' + @k COLLATE Latin1_General_CI_AI
     OR v.nombre_vista        COLLATE Latin1_General_CI_AI = @k COLLATE Latin1_General_CI_AI
     OR v.nombre_item         COLLATE Latin1_General_CI_AI = @k COLLATE Latin1_General_CI_AI)
" + filtroCreadaPor + ";";
            // The tuples run in array order, and every UPDATE requires subgrupo IS NULL, so a row
            // keeps the subgroup of the first tuple that matches it. For example, a Clientes row
            // matching both «FrmCliente» and «FrmCobranza» through different columns gets
            // «Clientes», and the later Cobranza tuple skips it. Keys such as «Artículos
            // Compuestos», «Categorias» or «ACCION:Empresas» are not form names; they can only
            // match through the equality branches on nombre_vista, nombre_item or
            // formulario_consulta.
            foreach (var (grupo, subgrupo, formulario) in new[]
            {
                ("Clientes", "Clientes", "FrmCliente"),
                ("Clientes", "Clientes", "FrmReporteClientesInactivos"),
                ("Clientes", "Cobranza", "CobranzaClientesFrm"),
                ("Clientes", "Cobranza", "CobranzaDetalladaFrm"),
                ("Clientes", "Cobranza", "FrmCobranza"),
                ("Clientes", "Cobranza", "FrmMovimientosClientes"),
                ("Clientes", "Cobranza", "FrmReporteAgingCxC"),
                ("Clientes", "Puntos de lealtad", "FrmPuntosClientes"),
                ("Clientes", "Puntos de lealtad", "FrmReportePuntos"),
                ("Compras y Proveedores", "Proveedores", "FrmProveedor"),
                ("Compras y Proveedores", "Proveedores", "FrmReporteComprasProveedor"),
                ("Compras y Proveedores", "Órdenes de compra", "OrdenesCompraFrm"),
                ("Compras y Proveedores", "Compras", "FrmCargaXML"),
                ("Compras y Proveedores", "Compras", "FrmReporteCompras"),
                ("Compras y Proveedores", "Compras", "FrmReporteComprasArticulo"),
                ("Compras y Proveedores", "Cuentas por pagar", "FrmCuentasPorPagar"),
                ("Compras y Proveedores", "Cuentas por pagar", "FrmMovimientosProveedor"),
                ("Compras y Proveedores", "Cuentas por pagar", "PagosProveedoresFrm"),
                ("Compras y Proveedores", "Cuentas por pagar", "PagosDetalladaProveedoresFrm"),
                ("Compras y Proveedores", "Cuentas por pagar", "FrmVerificacionSaldoProveedor"),
                ("Compras y Proveedores", "Cuentas por pagar", "FrmReporteAgingCxP"),
                ("Inventarios", "Existencias", "FrmTabExistencias"),
                ("Inventarios", "Existencias", "FrmInventarioAFecha"),
                ("Inventarios", "Existencias", "FrmInventarioAFechaArticulo"),
                ("Inventarios", "Existencias", "FrmReporteValorizacionInventario"),
                ("Inventarios", "Conteo físico", "FrmConteoFisico"),
                ("Inventarios", "Qué se mueve y qué no", "FrmReporteRotacion"),
                ("Inventarios", "Qué se mueve y qué no", "FrmReporteSinRotacion"),
                ("Inventarios", "Qué se mueve y qué no", "FrmReporteSugeridoCompra"),
                ("Inventarios", "Qué se mueve y qué no", "FrmReporteCaducidades"),
                ("Inventarios", "Qué se mueve y qué no", "FrmAlertasStock"),
                ("Inventarios", "Compuestos y rollos", "Artículos Compuestos"),
                ("Inventarios", "Compuestos y rollos", "FrmRollos"),
                ("Artículos", "Artículos", "FrmArticulo"),
                ("Artículos", "Artículos", "ArticulosCatalogoFrm"),
                ("Artículos", "Artículos", "ArticulosImagenesFrm"),
                ("Artículos", "Artículos", "TallasFrm"),
                ("Artículos", "Claves SAT y migración", "FrmClaveUnidadSat"),
                ("Artículos", "Claves SAT y migración", "FrmSugerirClavesSat"),
                ("Artículos", "Claves SAT y migración", "FrmMigracionCatalogo"),
                ("Precios", "Precios", "ListaPreciosFrm"),
                ("Precios", "Precios", "FrmModuloPrecios"),
                ("Precios", "Precios", "FrmReporteCambiosPrecio"),
                ("Precios", "Ofertas y promociones", "FrmOfertas"),
                ("Precios", "Ofertas y promociones", "FrmPromocionesAxB"),
                ("Precios", "Ofertas y promociones", "FrmCombos"),
                ("Precios", "Ofertas y promociones", "PreciosEnOfertaFrm"),
                ("Precios", "Ofertas y promociones", "Artículos en Oferta (detalle)"),
                ("Precios", "Ofertas y promociones", "Artículos en Promoción A×B"),
                ("Cajas", "Movimientos y cortes", "CorteCajaFrm"),
                ("Cajas", "Movimientos y cortes", "FrmMovimientosCajaReport"),
                ("Cajas", "Movimientos y cortes", "FrmRetirosProgramados"),
                ("Cajas", "Movimientos y cortes", "FrmReporteCortesCaja"),
                ("Cajas", "Movimientos y cortes", "FrmReporteDiferenciasCaja"),
                ("Cajas", "Movimientos y cortes", "FrmReporteFlujoEfectivo"),
                ("Cajas", "Gastos", "FrmReporteGastos"),
                ("Cajas", "Gastos", "FrmCategoriasGastos"),
                ("Análisis y Estadísticas", "Indicadores", "TableroEjecutivoFrm"),
                ("Análisis y Estadísticas", "Indicadores", "FrmReporteDashboardKPIs"),
                ("Análisis y Estadísticas", "Indicadores", "FrmBiKpis"),
                ("Análisis y Estadísticas", "Indicadores", "FrmBiAlertas"),
                ("Análisis y Estadísticas", "Estadísticas del periodo", "EstadisticaMensualFrm"),
                ("Análisis y Estadísticas", "Estadísticas del periodo", "EstadisticaAnualFrm"),
                ("Análisis y Estadísticas", "Estadísticas del periodo", "EstadisticaPeriodoFrm"),
                ("Análisis y Estadísticas", "Estadísticas del periodo", "FrmReporteComparativoVentas"),
                ("Análisis y Estadísticas", "Utilidad y margen", "EstadisticaUtilVentasFrm"),
                ("Análisis y Estadísticas", "Utilidad y margen", "EstadisticaMargenFrm"),
                ("Análisis y Estadísticas", "Utilidad y margen", "FrmReporteABC"),
                ("Análisis y Estadísticas", "Utilidad y margen", "FrmBiImpactoPromos"),
                ("Análisis y Estadísticas", "Quién me compra", "FrmReporteRFM"),
                ("Análisis y Estadísticas", "Quién me compra", "FrmBiRentabilidadClientes"),
                ("Análisis y Estadísticas", "Quién me compra", "FrmBiCanasta"),
                ("Análisis y Estadísticas", "Cuándo se vende", "FrmReporteVentasHorario"),
                ("Análisis y Estadísticas", "Cuándo se vende", "FrmBiVentasDiaHora"),
                ("Análisis y Estadísticas", "Cuándo se vende", "FrmReporteHeatmap"),
                ("Análisis y Estadísticas", "Cuándo se vende", "FrmBiPronostico"),
                ("Catálogos", "Del artículo", "vw_familias"),
                ("Catálogos", "Del artículo", "vw_subfamilias"),
                ("Catálogos", "Del artículo", "Categorias"),
                ("Catálogos", "Del artículo", "Unidades"),
                ("Catálogos", "Del artículo", "Esquemas de Impuestos"),
                ("Catálogos", "Del negocio", "Almacenes"),
                ("Catálogos", "Del negocio", "Tiendas"),
                ("Catálogos", "Del negocio", "Formas de Pago"),
                ("Catálogos", "Del negocio", "Tipos de Credito"),
                ("Catálogos", "Del negocio", "Categorias Gastos"),
                ("Catálogos", "Básculas", "Básculas etiquetadoras"),
                ("Catálogos", "Básculas", "Modelos de básculas"),
                ("Catálogos", "Básculas", "Números de PLU en básculas"),
                ("Administración", "Usuarios y permisos", "ACCION:ConsultaUsuarios"),
                ("Administración", "Usuarios y permisos", "ACCION:RolesPermisos"),
                ("Administración", "Usuarios y permisos", "ACCION:PermisosRol"),
                ("Administración", "Usuarios y permisos", AccionLapidaPersonal),
                ("Administración", "Usuarios y permisos", "FrmConsultaBitacoraAutorizaciones"),
                ("Administración", "Configuración", "ACCION:ConfiguracionSistema"),
                ("Administración", "Configuración", "ACCION:Empresas"),
                ("Administración", "Configuración", "ACCION:AdminFolios"),
                ("Administración", "Configuración", "ACCION:CrudUniversal"),
                ("Administración", "Avisos", "FrmCentroNotificaciones"),
                ("Administración", "Avisos", "FrmConfigNotificaciones"),
                ("Administración", "Avisos", "FrmAlertasDueno"),
                ("Administración", "Mantenimiento", "FrmDepuracionSistema"),
                ("Administración", "Mantenimiento", "ACCION:Telemetria"),
                ("Administración", "Mantenimiento", "ACCION:IxriZoToGo"),
                ("Administración", "Mantenimiento", "FrmPrototiposDevExpress"),
            })
            {
                // A new command is built for each tuple from the same SQL text, and `using var`
                // disposes it at the end of each iteration. The transaction must be attached
                // because SqlClient rejects a command on a connection that has a pending local
                // transaction unless the command is enlisted in it.
                using var u = new SqlCommand(sql, c, tx);
                // AddWithValue on a .NET string sends an nvarchar parameter, so accented values
                // such as «Análisis y Estadísticas» reach the CI_AI comparison intact.
                u.Parameters.AddWithValue("@g", grupo);
                u.Parameters.AddWithValue("@s", subgrupo);
                u.Parameters.AddWithValue("@k", formulario);
                // The affected-row count is discarded. A tuple that matches no row, for example a
                // form that is not installed, is not treated as an error, and the loop moves on.
                u.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Asigna subgrupo a las filas del menú personalizable de los módulos opcionales
        /// (Producción, Nómina, Lavandería, Farmacia, Trazabilidad). Solo actualiza filas
        /// con subgrupo IS NULL; si existe la columna creada_por, solo las que no creó un usuario.
        /// </summary>
        internal static void V421_SubgruposDeModulosOpcionales(SqlConnection c, SqlTransaction tx)
        {
            // Same guards as V420, so the step does nothing where the table or the subgrupo column
            // is missing.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            if (!EscalarBool(c, tx,
                    "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NULL THEN 0 ELSE 1 END;"))
                return;  // esquema sin columna subgrupo
            // With creada_por present, only rows whose creada_por is NULL can receive a subgroup
            // here.
            string filtroCreadaPor = EscalarBool(c, tx,
                    "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','creada_por') IS NULL THEN 0 ELSE 1 END;")
                ? " AND v.creada_por IS NULL"
                : string.Empty;  // sin columna creada_por: cuentan todas las filas

            // (grupo, subgrupo, formulario) — el formulario es la llave del UPDATE.
            var sql = @"
UPDATE v
   SET subgrupo = @s
  FROM dbo.VistasPersonalizadas v
 WHERE v.modulo COLLATE Latin1_General_CI_AI = @g COLLATE Latin1_General_CI_AI
   AND v.subgrupo IS NULL
   AND (v.nombre_vista        COLLATE Latin1_General_CI_AI = @k COLLATE Latin1_General_CI_AI
     OR v.formulario_consulta COLLATE Latin1_General_CI_AI = @k COLLATE Latin1_General_CI_AI
     OR v.formulario_consulta COLLATE Latin1_General_CI_AI LIKE N'%.' + @k COLLATE Latin1_General_CI_AI
     OR v.nombre_item         COLLATE Latin1_General_CI_AI = @k COLLATE Latin1_General_CI_AI)
" + filtroCreadaPor + ";";
            // Module, subgroup and key are compared accent- and case-insensitively, so
            // «Produccion» in the data still matches «Producción» here. The LIKE '%.' + key branch
            // lets a formulario_consulta stored with a namespace prefix, e.g.
            // «IxriZo.Nomina.NomPtu», match «NomPtu».
            foreach (var (grupo, subgrupo, formulario) in new[]
            {
                ("Producción", "Órdenes y planeación", "ProdOrdenes"),
                ("Producción", "Órdenes y planeación", "ProdTracker"),
                ("Producción", "Órdenes y planeación", "ProdMrp"),
                ("Producción", "Órdenes y planeación", "ProdDemanda"),
                ("Producción", "Recetas y centros", "ProdRecetas"),
                ("Producción", "Recetas y centros", "ProdCentros"),
                ("Producción", "Recetas y centros", "ProdEtapas"),
                ("Producción", "Costos y resultados", "ProdReportes"),
                ("Producción", "Costos y resultados", "ProdDashboard"),
                ("Producción", "Costos y resultados", "ProdContabilidad"),
                ("Nómina", "Empleados y recibos", "NomEmpleados"),
                ("Nómina", "Empleados y recibos", "NomPeriodos"),
                ("Nómina", "Empleados y recibos", "NomDispersion"),
                ("Nómina", "Empleados y recibos", "NomReportes"),
                ("Nómina", "Conceptos y tablas fiscales", "NomConceptos"),
                ("Nómina", "Conceptos y tablas fiscales", "NomTablasFisc"),
                ("Nómina", "Conceptos y tablas fiscales", "NomPtu"),
                ("Nómina", "Conceptos y tablas fiscales", "NomAjusteAnual"),
                ("Lavandería", "Mostrador", "LavRecepcion"),
                ("Lavandería", "Mostrador", "LavEntrega"),
                ("Lavandería", "Mostrador", "LavTablero"),
                ("Lavandería", "Mostrador", "LavConsultaOrdenes"),
                ("Lavandería", "Servicios y catálogos", "LavServicios"),
                ("Lavandería", "Servicios y catálogos", "LavCatalogos"),
                ("Farmacia", "Recetas", "FrmRecetas"),
                ("Farmacia", "Recetas", "FrmMedicos"),
                ("Farmacia", "Control sanitario", "FrmArticulosControlados"),
                ("Farmacia", "Control sanitario", "FrmReporteCOFEPRIS"),
                ("Trazabilidad", "Lotes y series", "FrmLotes"),
                ("Trazabilidad", "Lotes y series", "FrmNumerosSerie"),
                ("Trazabilidad", "Configuración", "FrmTrazabilidadConfig"),
                ("Trazabilidad", "Configuración", "FrmImportarTrazabilidad"),
            })
            {
                // Each tuple runs one parameterized UPDATE inside the migration transaction. In
                // array order, the earliest tuple that matches a still-NULL row sets its subgroup,
                // for example «NomPtu» under Nómina sets «Conceptos y tablas fiscales».
                using var u = new SqlCommand(sql, c, tx);
                u.Parameters.AddWithValue("@g", grupo);
                u.Parameters.AddWithValue("@s", subgrupo);
                u.Parameters.AddWithValue("@k", formulario);
                // Zero affected rows is normal when the optional module has no menu rows in this
                // database.
                u.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Agrega al menú de Ventas la fila «Costos de ventas por día»
        /// (FrmReporteCostoVentas), con permiso FUNC_RPT_UTILIDAD y subgrupo «Notas de venta».
        /// </summary>
        internal static void V422_MenuCostosDeVentas(SqlConnection c, SqlTransaction tx)
        {
            // The single batch inserts only when the table exists and no Ventas row named «Costos
            // de ventas por día» is present, so a rerun inserts nothing. The column list leaves
            // out permiso and subgrupo, so the INSERT works whether or not those columns exist.
            // The row goes in with tipo_consulta CONSULTA, activo 1, orden_modulo 2, orden_item
            // 305 and no edit form.
            const string segura = @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                   WHERE modulo = N'Ventas' AND nombre_item = N'Costos de ventas por día')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Ventas',N'Costos de ventas por día',N'vw_costo_ventas_dia',N'DetalleVentas',
            N'CONSULTA',1,2,305,N'FrmReporteCostoVentas',NULL);";
            // The INSERT has to run first so that the two UPDATEs below can find the row.
            Exec(c, tx, segura);
            // COL_LENGTH is NULL when either the table or the column is missing, so this guard
            // covers both cases. Only a NULL or whitespace-only permiso is replaced: «   » trims
            // to «» and becomes FUNC_RPT_UTILIDAD, while a permission set earlier stays as it is.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_RPT_UTILIDAD'
     WHERE modulo = N'Ventas' AND nombre_item = N'Costos de ventas por día'
       AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'');");
            // Unlike the permiso step, only NULL counts as unset here. An empty-string subgrupo is
            // kept. The match on modulo and nombre_item uses the column's default collation, not
            // the CI_AI collation that V420 and V421 apply.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET subgrupo = N'Notas de venta'
     WHERE modulo = N'Ventas' AND nombre_item = N'Costos de ventas por día'
       AND subgrupo IS NULL;");
        }

        /// <summary>
        /// Agrega al menú de Ventas la fila «Totales de ventas»
        /// (FrmReporteTotalesVentas), con permiso FUNC_RPT_VENTAS y subgrupo «Notas de venta».
        /// </summary>
        internal static void V423_MenuTotalesVentas(SqlConnection c, SqlTransaction tx)
        {
            // Same conditional INSERT pattern as V422, keyed on the Ventas row «Totales de
            // ventas». It uses orden_item 300, below the 305 that V422 gives «Costos de ventas por
            // día» within the same orden_modulo 2.
            const string segura = @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                   WHERE modulo = N'Ventas' AND nombre_item = N'Totales de ventas')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Ventas',N'Totales de ventas',N'vw_totales_ventas',N'DetalleVentas',
            N'CONSULTA',1,2,300,N'FrmReporteTotalesVentas',NULL);";
            // Runs before the UPDATEs so that they find the row, whether it was just inserted or
            // already existed.
            Exec(c, tx, segura);
            // Fills permiso with FUNC_RPT_VENTAS only when it is NULL or only spaces. The guard
            // makes the statement do nothing when the table or the permiso column is missing.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_RPT_VENTAS'
     WHERE modulo = N'Ventas' AND nombre_item = N'Totales de ventas'
       AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'');");
            // Sets «Notas de venta» only on a NULL subgrupo, so a subgroup a user already chose
            // for this row stays.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET subgrupo = N'Notas de venta'
     WHERE modulo = N'Ventas' AND nombre_item = N'Totales de ventas'
       AND subgrupo IS NULL;");
        }

        /// <summary>
        /// Recrea la función dbo.fn_reporte_articulos_baja_rotacion con el cuerpo de
        /// RotacionSql.BajaRotacionCuerpo, según exista o no Almacenes.IdTienda.
        /// </summary>
        internal static void V424_BajaRotacionSinCartesiano(SqlConnection c, SqlTransaction tx)
        {
            // DetectarCol's result is compared with null to give a true/false flag for whether
            // Almacenes has an IdTienda column. That flag and the fixed false are the two
            // arguments used to build the function body text.
            string cuerpoFuncion = IxriZo.Consultas.RotacionSql.BajaRotacionCuerpo(
                DetectarCol(c, tx, "Almacenes", "IdTienda") != null, false);
            // CREATE OR ALTER replaces an existing function of this name without a separate DROP,
            // so the step can run again. With RETURNS TABLE AS RETURN, the body inside the
            // parentheses must be a single query, and the five parameters must match the names the
            // body refers to. CREATE FUNCTION has to be the only statement in its batch, which is
            // why it is sent as one Exec call.
            Exec(c, tx, "CREATE OR ALTER FUNCTION dbo.fn_reporte_articulos_baja_rotacion\r\n" +
                "    (@FechaInicio DATETIME, @IdTienda INT, @IdCategoria INT, @IdFamilia INT, @IdSubfamilia INT)\r\n" +
                "RETURNS TABLE AS RETURN\r\n(" + cuerpoFuncion + "\r\n);");
        }

        /// <summary>
        /// Crea el índice IX_Ventas_Fecha (best-effort).
        /// </summary>
        internal static void V425_IndiceVentasFecha(SqlConnection c, SqlTransaction tx)
        {
            // Corre en segundo plano: la migración termina siempre y el índice
            // llega cuando se termine de crear.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                // The lambda does not use c or tx, so index creation runs outside this migration's
                // connection and transaction, and the method returns before it finishes.
                // Exceptions from CrearBestEffort are caught and only logged at debug level with
                // their message, so the discarded task does not end up faulted because of them.
                try { IndicesRendimiento.CrearBestEffort("IX_Ventas_Fecha"); }
                catch (Exception ex) { AppLogger.Debug($"[V425] IX_Ventas_Fecha: {ex.Message}"); }
            });
        }

        /// <summary>
        /// Reintenta crear todos los índices de rendimiento (best-effort).
        /// </summary>
        internal static void V426_ReintentarIndicesRendimiento(SqlConnection c, SqlTransaction tx)
        {
            // En segundo plano, igual que V425.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                // Same background pattern as V425, but for every performance index. A failure is
                // logged at debug level and is not passed back to the migration that started it.
                try { IndicesRendimiento.ConstruirTodosBestEffort(); }
                catch (Exception ex) { AppLogger.Debug($"[V426] índices: {ex.Message}"); }
            });
        }
    }

}
