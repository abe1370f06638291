/*
 * Seeds menu entries into dbo.VistasPersonalizadas, where each row places one item (nombre_item)
 * in a menu group (modulo) and names what it opens in formulario_consulta: a form name, or
 * 'ACCION:Token' for an action. Two SQL batches run in order. The first inserts each item only if
 * its (modulo, nombre_item) pair is missing, and it also moves, deletes, renames or hides some
 * rows. The second adds the «Usuarios y permisos» item, building its column list to match
 * whichever optional columns exist. An error in the first batch reaches the caller, while an error
 * in the second is logged and swallowed.
 */
#nullable enable
using System;
using Microsoft.Data.SqlClient;
using Dapper;
using IxriZo.Helpers;

namespace IxriZo
{
    /// <summary>SEEDS del menú «Acceso Directo» (carga única) + canonicalización de menús/permisos. <i>partial class DatabaseSetup.</i></summary>
    public partial class DatabaseSetup
    {
        /// <summary>Crea entradas de VistasPersonalizadas para los formularios de Estadísticas y Administración
        /// que se abren por nombre (CrearFormularioDesdeNombre) y aún no aparecían en el menú. Idempotente:
        /// sólo inserta si el nombre_item no existe.</summary>
        private static void SembrarModulosCodigoEnVistas()
        {
            // The whole batch does nothing unless the table and its formulario_consulta column
            // exist. Every insert is keyed on (modulo, nombre_item), and activo is not checked, so
            // a hidden row (activo=0) still counts as present and is never recreated. The Tablero
            // Ejecutivo move deletes before it updates so that only one row can end up in
            // 'Análisis BI'. If both rows exist, the DELETE removes the 'Estadísticas' copy and
            // the UPDATE then matches nothing. If only that copy exists, the DELETE skips it and
            // the UPDATE moves it. The two blocks guarded by the 'Catalogos' / 'Compras y
            // Proveedores' / 'Analisis y Estadisticas' check run only when no such group exists.
            ExecuteNonQuery(@"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','formulario_consulta') IS NOT NULL
BEGIN
    -- ── Análisis BI (grupo nuevo, debajo de Estadísticas): dashboard + KPIs + analítica avanzada ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Análisis BI' AND nombre_item=N'Tablero Ejecutivo (BI)')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Análisis BI',N'Tablero Ejecutivo (BI)',N'',N'CONSULTA',1,7,10,N'TableroEjecutivoFrm');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Análisis BI' AND nombre_item=N'Tablero de Indicadores (KPIs)')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Análisis BI',N'Tablero de Indicadores (KPIs)',N'',N'CONSULTA',1,7,20,N'Estadisticas.FrmBiKpis');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Análisis BI' AND nombre_item=N'Rentabilidad por Cliente (RFM)')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Análisis BI',N'Rentabilidad por Cliente (RFM)',N'',N'CONSULTA',1,7,30,N'Estadisticas.FrmBiRentabilidadClientes');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Análisis BI' AND nombre_item=N'Ventas por Día y Hora')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Análisis BI',N'Ventas por Día y Hora',N'',N'CONSULTA',1,7,40,N'Estadisticas.FrmBiVentasDiaHora');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Análisis BI' AND nombre_item=N'Análisis de Canasta')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Análisis BI',N'Análisis de Canasta',N'',N'CONSULTA',1,7,50,N'Estadisticas.FrmBiCanasta');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Análisis BI' AND nombre_item=N'Pronóstico de Ventas')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Análisis BI',N'Pronóstico de Ventas',N'',N'CONSULTA',1,7,60,N'Estadisticas.FrmBiPronostico');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Análisis BI' AND nombre_item=N'Descuentos y Promociones')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Análisis BI',N'Descuentos y Promociones',N'',N'CONSULTA',1,7,70,N'Estadisticas.FrmBiImpactoPromos');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Análisis BI' AND nombre_item=N'Alertas y Acciones')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Análisis BI',N'Alertas y Acciones',N'',N'CONSULTA',1,7,80,N'Estadisticas.FrmBiAlertas');
    -- Mover el Tablero Ejecutivo si quedó en Estadísticas de una versión previa (seguro vs índice único).
    DELETE FROM dbo.VistasPersonalizadas
     WHERE formulario_consulta=N'TableroEjecutivoFrm' AND modulo COLLATE Latin1_General_CI_AI = N'Estadisticas'
       AND EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas t WHERE t.modulo=N'Análisis BI' AND t.formulario_consulta=N'TableroEjecutivoFrm');
    UPDATE dbo.VistasPersonalizadas SET modulo=N'Análisis BI'
     WHERE formulario_consulta=N'TableroEjecutivoFrm' AND modulo COLLATE Latin1_General_CI_AI = N'Estadisticas';

    -- ── Estadísticas (los abre CrearFormularioDesdeNombre por nombre de form) ──

    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Estadísticas' AND nombre_item=N'Estadística Mensual')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Estadísticas',N'Estadística Mensual',N'',N'CONSULTA',1,6,20,N'EstadisticaMensualFrm');

    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Estadísticas' AND nombre_item=N'Estadística Anual')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Estadísticas',N'Estadística Anual',N'',N'CONSULTA',1,6,30,N'EstadisticaAnualFrm');

    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Estadísticas' AND nombre_item=N'Estadística por Período')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Estadísticas',N'Estadística por Período',N'',N'CONSULTA',1,6,40,N'EstadisticaPeriodoFrm');

    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Estadísticas' AND nombre_item=N'Precio vs Costo (Margen)')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Estadísticas',N'Precio vs Costo (Margen)',N'',N'CONSULTA',1,6,50,N'EstadisticaMargenFrm');

    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Estadísticas' AND nombre_item=N'Utilidad por Ventas')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Estadísticas',N'Utilidad por Ventas',N'',N'CONSULTA',1,6,60,N'EstadisticaUtilVentasFrm');

    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Estadísticas' AND nombre_item=N'Análisis ABC')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Estadísticas',N'Análisis ABC',N'',N'CONSULTA',1,6,70,N'FrmReporteABC');

    -- ── Inventarios: conteo físico (antes en su propio grupo Inventario Físico) ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Inventarios' AND nombre_item=N'Conteo de Inventario Físico')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Inventarios',N'Conteo de Inventario Físico',N'',N'CONSULTA',1,3,60,N'Inventario.FrmConteoFisico');

    -- ── Cajas ─────────────────────────────────────────────────────────────
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Cajas' AND nombre_item=N'Total en Cajas')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Cajas',N'Total en Cajas',N'',N'CONSULTA',1,40,10,N'Consultas.Ventas.CorteCajaFrm');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Cajas' AND nombre_item=N'Movimientos de Caja')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Cajas',N'Movimientos de Caja',N'',N'CONSULTA',1,40,20,N'Cajas.FrmMovimientosCajaReport');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Cajas' AND nombre_item=N'Retiros Programados')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Cajas',N'Retiros Programados',N'',N'CONSULTA',1,40,30,N'Notificaciones.FrmRetirosProgramados');

    -- ── Trazabilidad ──────────────────────────────────────────────────────
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Trazabilidad' AND nombre_item=N'Configuración de Artículos')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Trazabilidad',N'Configuración de Artículos',N'',N'CONSULTA',1,50,10,N'Trazabilidad.FrmTrazabilidadConfig');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Trazabilidad' AND nombre_item=N'Lotes y Caducidades')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Trazabilidad',N'Lotes y Caducidades',N'',N'CONSULTA',1,50,20,N'Trazabilidad.FrmLotes');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Trazabilidad' AND nombre_item=N'Números de Serie')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Trazabilidad',N'Números de Serie',N'',N'CONSULTA',1,50,30,N'Trazabilidad.FrmNumerosSerie');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Trazabilidad' AND nombre_item=N'Importar desde Excel')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Trazabilidad',N'Importar desde Excel',N'',N'CONSULTA',1,50,40,N'Trazabilidad.Importacion.FrmImportarTrazabilidad');

    -- ── Farmacia ──────────────────────────────────────────────────────────
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Farmacia' AND nombre_item=N'Catálogo de Médicos')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Farmacia',N'Catálogo de Médicos',N'',N'CONSULTA',1,52,10,N'Farmacia.FrmMedicos');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Farmacia' AND nombre_item=N'Artículos Controlados')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Farmacia',N'Artículos Controlados',N'',N'CONSULTA',1,52,20,N'Farmacia.FrmArticulosControlados');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Farmacia' AND nombre_item=N'Recetas')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Farmacia',N'Recetas',N'',N'CONSULTA',1,52,30,N'Farmacia.FrmRecetas');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Farmacia' AND nombre_item=N'Reporte COFEPRIS')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Farmacia',N'Reporte COFEPRIS',N'',N'CONSULTA',1,52,40,N'Farmacia.FrmReporteCOFEPRIS');

    -- ── Proveedores: Cuentas por Pagar + Órdenes de Compra (data-driven) ───
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Proveedores' AND nombre_item=N'Cuentas por Pagar')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Proveedores',N'Cuentas por Pagar',N'',N'CONSULTA',1,10,910,N'CuentasPorPagar.FrmCuentasPorPagar');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Proveedores' AND nombre_item=N'Órdenes de Compra')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Proveedores',N'Órdenes de Compra',N'',N'CONSULTA',1,10,920,N'Compras.OrdenesCompraFrm');

    -- ── Clientes: Estado de Cuenta / Cobranza (antes grupo 'Cobranza') ─────
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Clientes' AND nombre_item=N'Estado de Cuenta / Cobranza')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Clientes',N'Estado de Cuenta / Cobranza',N'',N'CONSULTA',1,7,940,N'Cobranza.FrmCobranza');

    -- ── Servicios de Venta (Carta Porte): grupo OCULTO del menú (activo=0); los formularios siguen
    --    existiendo. Si se quiere reubicar Carta Porte en otro grupo, cambiar 'modulo' y activo=1.
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Servicios de Venta' AND nombre_item=N'Generar Carta Porte')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Servicios de Venta',N'Generar Carta Porte',N'',N'CONSULTA',0,58,10,N'CartaPorte.FrmGenerarCartaPorte');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Servicios de Venta' AND nombre_item=N'Consulta Carta Porte')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Servicios de Venta',N'Consulta Carta Porte',N'',N'CONSULTA',0,58,20,N'CartaPorte.FrmConsultaCartaPorte');

    -- GARANTÍA: ocultar SIEMPRE del menú (antes de construir el acordeón, e independiente de las
    -- migraciones) los grupos que NO van en estas vistas, aceptando variantes de nombre
    -- (acentos/mayúsculas/plural): 'Servicios de Venta(s)' (pertenece a Punto de Venta) e 'Impuestos'.
    UPDATE dbo.VistasPersonalizadas SET activo = 0
     WHERE activo = 1
       AND ( modulo COLLATE Latin1_General_CI_AI LIKE N'Servicio% Venta%'
          OR modulo COLLATE Latin1_General_CI_AI LIKE N'Impuesto%' );

    -- ── Administración (data-driven; cada ítem usa una ACCIÓN especial registrada en el shell) ──
    -- Antes estos ítems se inyectaban por código (AgregarCrudUniversalAlMenu). Ahora viven en la BD
    -- para poder administrarlos/ordenarlos/clonarlos; el shell sólo los agrega como respaldo si la BD
    -- no los trae. formulario_consulta = 'ACCION:Token' -> _accionesEspeciales[Token].
    -- CRUD Universal: RETIRADO del menú (se reemplaza por pantallas dedicadas, p.ej. Retiros Programados).
    DELETE FROM dbo.VistasPersonalizadas WHERE nombre_item=N'CRUD Universal' OR formulario_consulta=N'ACCION:CrudUniversal';
    -- «Consulta de Usuarios» ya no se siembra: la sustituye «Usuarios y permisos» (V629, más abajo; la V630 retira el renglón viejo).
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Administración' AND nombre_item=N'Puestos y permisos')
       AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Administración' AND nombre_item=N'Roles y Permisos')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Administración',N'Puestos y permisos',N'',N'CONSULTA',1,14,30,N'ACCION:RolesPermisos');
    -- «Permisos por Persona (usuario)» tampoco: la sustituye «Usuarios y permisos» (V629/V630). Quien siga con su renglón lo tiene
    -- desactivado por la V630 (o redirigido, si lo capturó el dueño), y la clave (modulo, nombre_item) que deja ocupada es su lápida.
    -- «Permisos por Rol» ya no se siembra: abría la MISMA ventana que «Puestos y permisos» (V620; antes «Roles y Permisos»).
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Administración' AND nombre_item=N'Folios de Factura')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Administración',N'Folios de Factura',N'',N'CONSULTA',1,14,60,N'ACCION:AdminFolios');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Administración' AND nombre_item=N'Empresas (Multi-empresa)')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Administración',N'Empresas (Multi-empresa)',N'',N'CONSULTA',1,14,70,N'ACCION:Empresas');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Administración' AND nombre_item=N'IxriZo ToGo')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Administración',N'IxriZo ToGo',N'',N'CONSULTA',1,14,75,N'ACCION:IxriZoToGo');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Administración' AND nombre_item=N'Telemetría de errores')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Administración',N'Telemetría de errores',N'',N'CONSULTA',1,14,80,N'ACCION:Telemetria');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Administración' AND nombre_item=N'Configuración del Sistema')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Administración',N'Configuración del Sistema',N'',N'CONSULTA',1,14,90,N'ACCION:ConfiguracionSistema');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Administración' AND nombre_item=N'Centro de Notificaciones')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Administración',N'Centro de Notificaciones',N'',N'CONSULTA',1,14,100,N'Notificaciones.FrmCentroNotificaciones');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Administración' AND nombre_item=N'Configurar Notificaciones')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Administración',N'Configurar Notificaciones',N'',N'CONSULTA',1,14,110,N'Notificaciones.FrmConfigNotificaciones');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Administración' AND nombre_item=N'Alertas al dueño')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Administración',N'Alertas al dueño',N'',N'CONSULTA',1,14,112,N'Notificaciones.FrmAlertasDueno');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Ventas' AND nombre_item=N'Modo Kiosko (autoservicio)')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Ventas',N'Modo Kiosko (autoservicio)',N'',N'CONSULTA',1,6,930,N'ACCION:ModoKiosko');

    -- ── Precios: gestión de ofertas/promos/combos ─────────────────────────
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Precios' AND nombre_item=N'Gestión de Ofertas')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Precios',N'Gestión de Ofertas',N'',N'CONSULTA',1,7,40,N'Precios.FrmOfertas');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Precios' AND nombre_item=N'Alta Promociones A×B')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Precios',N'Alta Promociones A×B',N'',N'CONSULTA',1,7,50,N'Precios.FrmPromocionesAxB');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Precios' AND nombre_item=N'Combos')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Precios',N'Combos',N'',N'CONSULTA',1,7,60,N'Precios.FrmCombos');

    -- ── Artículos: imágenes / catálogo / tallas ───────────────────────────
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Artículos' AND nombre_item=N'Artículos Imágenes')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Artículos',N'Artículos Imágenes',N'',N'CONSULTA',1,2,40,N'Consultas.Articulos.ArticulosImagenesFrm');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Artículos' AND nombre_item=N'Catálogo de Artículos')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Artículos',N'Catálogo de Artículos',N'',N'CONSULTA',1,2,50,N'Consultas.Articulos.ArticulosCatalogoFrm');
    -- Tallas vive en CATÁLOGOS desde la V438 (es el catálogo con el que se clasifica la ropa, no
    -- una pantalla de la operación diaria). Se siembra ahí: dejarlo en Artículos haría que este
    -- sembrado —que corre DESPUÉS de las migraciones— lo recreara en el grupo viejo cada arranque.
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Catálogos' AND nombre_item=N'Tallas')
       AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Artículos' AND nombre_item=N'Tallas' AND ISNULL(activo,1)=1)
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Catálogos',N'Tallas',N'',N'CONSULTA',1,2,60,N'Inventario.TallasFrm');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Artículos' AND nombre_item=N'Migración asistida (IA)')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Artículos',N'Migración asistida (IA)',N'',N'CONSULTA',1,2,70,N'Migracion.FrmMigracionCatalogo');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Artículos' AND nombre_item=N'Sugerir claves SAT (IA)')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Artículos',N'Sugerir claves SAT (IA)',N'',N'CONSULTA',1,2,75,N'Migracion.FrmSugerirClavesSat');

    -- ── Clientes: movimientos / puntos ────────────────────────────────────
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Clientes' AND nombre_item=N'Movimientos de Clientes')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Clientes',N'Movimientos de Clientes',N'',N'CONSULTA',1,5,20,N'Clientes.FrmMovimientosClientes');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Clientes' AND nombre_item=N'Puntos de Clientes')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Clientes',N'Puntos de Clientes',N'',N'CONSULTA',1,5,30,N'Consultas.Clientes.FrmPuntosClientes');

    -- ── Proveedores: movimientos / estado de cuenta (acción) / carga XML / saldo ──
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Proveedores' AND nombre_item=N'Movimientos de Proveedores')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Proveedores',N'Movimientos de Proveedores',N'',N'CONSULTA',1,8,40,N'Proveedores.FrmMovimientosProveedor');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Proveedores' AND nombre_item=N'Estado de Cuenta')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Proveedores',N'Estado de Cuenta',N'',N'CONSULTA',1,8,50,N'ACCION:EstadoCuentaProveedor');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Proveedores' AND nombre_item=N'Importar XML CFDI')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Proveedores',N'Importar XML CFDI',N'',N'CONSULTA',1,8,60,N'Compras.CfdiXml.FrmCargaXML');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Proveedores' AND nombre_item=N'Verificación de Saldo')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Proveedores',N'Verificación de Saldo',N'',N'CONSULTA',1,8,70,N'Proveedores.FrmVerificacionSaldoProveedor');

    -- ── Inventarios: alertas / tab. existencias ───────────────────────────
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Inventarios' AND nombre_item=N'Alertas de Stock e IA')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Inventarios',N'Alertas de Stock e IA',N'',N'CONSULTA',1,3,40,N'Inventario.FrmAlertasStock');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Inventarios' AND nombre_item=N'Tab. Existencias')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Inventarios',N'Tab. Existencias',N'',N'CONSULTA',1,3,50,N'Consultas.Articulos.FrmTabExistencias');

    -- ── Movimientos de Inventarios: reportes ──────────────────────────────
    -- Fusionar grupos casi homónimos (p.ej. 'Movimientos Inventario', 'Movimientos de Inventario',
    -- 'Movimiento de Inventarios'…) en un solo grupo canónico. Idempotente; no toca 'Movimientos de
    -- Caja/Clientes/Proveedores' porque exige la palabra 'Inventario'.
    -- SOLO sobre un menú de ANTES de la consolidación (V395). En el de hoy esos grupos son LÁPIDAS: el Excel del
    -- menú vuelve a sembrar «Movimientos Inventario / Entradas», y este UPDATE lo empujaba encima de la lápida
    -- (Movimientos de Inventarios, Entradas). En las bases con el índice único UX_VistasPersonalizadas_modulo_item
    -- eso truena y el sembrado ENTERO se abandonaba —en cada arranque de Administración y en cada «Verificar/Reparar
    -- tablas»— sin que nadie lo viera (medido contra una copia de IxriZo_200426). Sobre el menú de hoy esas variantes
    -- las funde ReconsolidarMenuAcordeon, al final de este mismo sembrado, con la misma condición LIKE.
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                    WHERE modulo COLLATE Latin1_General_CI_AI IN (N'Catalogos', N'Compras y Proveedores', N'Analisis y Estadisticas'))
    BEGIN
        UPDATE dbo.VistasPersonalizadas SET modulo = N'Movimientos de Inventarios'
         WHERE modulo LIKE N'Movimiento% Inventario%' AND modulo <> N'Movimientos de Inventarios';
        -- Mover compras del grupo 'Inventarios' al grupo canónico (idempotente).
        UPDATE dbo.VistasPersonalizadas SET modulo=N'Movimientos de Inventarios'
         WHERE modulo=N'Inventarios' AND nombre_item IN (N'Compras por Documento', N'Compras por Artículo');
    END
    -- (El orden del grupo lo fija NormalizarGruposMenu, al final del seeding.)

    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Movimientos de Inventarios' AND nombre_item=N'Compras por Documento')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Movimientos de Inventarios',N'Compras por Documento',N'',N'CONSULTA',1,3,10,N'Consultas.FrmReporteCompras');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Movimientos de Inventarios' AND nombre_item=N'Compras por Artículo')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Movimientos de Inventarios',N'Compras por Artículo',N'',N'CONSULTA',1,3,11,N'Consultas.FrmReporteComprasArticulo');
    -- ── Inventario a una fecha: DOS reportes (por almacén / por artículo) ───────────────
    -- Repunta cualquier entrada vieja (la sencilla 'Inventario a una fecha' o una que apuntara al stub
    -- sin filtros Consultas.Articulos.InventarioFechaFrm) al formulario COMPLETO POR ALMACÉN.
    -- Mismo candado que arriba: sobre el menú consolidado, renombrar la lápida vieja la hacía chocar con la del
    -- nombre nuevo en el índice único.
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                    WHERE modulo COLLATE Latin1_General_CI_AI IN (N'Catalogos', N'Compras y Proveedores', N'Analisis y Estadisticas'))
    UPDATE dbo.VistasPersonalizadas
       SET nombre_item = N'Inventario a una fecha por almacén',
           formulario_consulta = N'Consultas.FrmInventarioAFecha',
           orden_item = 20
     WHERE modulo=N'Movimientos de Inventarios'
       AND (nombre_item = N'Inventario a una fecha' OR formulario_consulta LIKE N'%InventarioFechaFrm%');
    -- POR ALMACÉN: una fila por artículo+almacén.
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Movimientos de Inventarios' AND nombre_item=N'Inventario a una fecha por almacén')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Movimientos de Inventarios',N'Inventario a una fecha por almacén',N'',N'CONSULTA',1,3,20,N'Consultas.FrmInventarioAFecha');
    -- POR ARTÍCULO: una fila por artículo, sumando todos los almacenes.
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Movimientos de Inventarios' AND nombre_item=N'Inventario a una fecha por artículo')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Movimientos de Inventarios',N'Inventario a una fecha por artículo',N'',N'CONSULTA',1,3,21,N'Consultas.FrmInventarioAFechaArticulo');

    -- ── Ventas: reportes ──────────────────────────────────────────────────
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Ventas' AND nombre_item=N'Asistente del negocio (IA)')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Ventas',N'Asistente del negocio (IA)',N'',N'CONSULTA',1,4,45,N'Asistente.FrmAsistente');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Ventas' AND nombre_item=N'Ventas por Documento')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Ventas',N'Ventas por Documento',N'',N'CONSULTA',1,4,80,N'Consultas.FrmReporteVentas');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Ventas' AND nombre_item=N'Ventas por Artículo')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Ventas',N'Ventas por Artículo',N'',N'CONSULTA',1,4,81,N'Consultas.FrmReporteVentasArticulo');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Ventas' AND nombre_item=N'Notas de Venta sin Facturar')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Ventas',N'Notas de Venta sin Facturar',N'',N'CONSULTA',1,4,50,N'Consultas.Ventas.FrmNotasNoFacturadas');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Ventas' AND nombre_item=N'Ventas y Devoluciones')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Ventas',N'Ventas y Devoluciones',N'',N'CONSULTA',1,4,60,N'Consultas.Ventas.FrmVentasDevoluciones');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Ventas' AND nombre_item=N'Ventas Artículo Libre')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Ventas',N'Ventas Artículo Libre',N'',N'CONSULTA',1,4,70,N'Consultas.Ventas.FrmVentasArticuloLibre');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Ventas' AND nombre_item=N'Productividad Vendedores')
        INSERT INTO dbo.VistasPersonalizadas (modulo,nombre_item,nombre_vista,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta)
        VALUES (N'Ventas',N'Productividad Vendedores',N'',N'CONSULTA',1,4,80,N'Consultas.Ventas.ProductividadVendedoresFrm');
END");
            // The second batch runs in its own ExecuteNonQuery call inside this try, so a failure
            // here is logged by the catch below. It does not undo what the first batch did, and it
            // does not stop this method from returning.
            try
            {
                // The target group is the first existing modulo equal to 'Administracion',
                // compared without regard to case or accents. An exact 'Administración' is
                // preferred, and 'Administración' is used when none exists. The insert is skipped
                // if any row, in any group, already points to ACCION:UsuariosPermisos, or if the
                // name already exists in that group. @orden places the item one slot before the
                // group's active Autorizaciones row: with that row at 25, @orden is 24, and with
                // no such row it is 21 - 1 = 20. The INSERT is assembled as a string so that
                // subgrupo and permiso are named only when those columns exist; values are passed
                // as parameters to sp_executesql.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
BEGIN
    DECLARE @modulo NVARCHAR(200) = ISNULL((SELECT TOP 1 modulo FROM dbo.VistasPersonalizadas
                                             WHERE modulo COLLATE Latin1_General_CI_AI = N'Administracion' COLLATE Latin1_General_CI_AI
                                             ORDER BY CASE WHEN modulo = N'Administración' THEN 0 ELSE 1 END), N'Administración');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE formulario_consulta = N'ACCION:UsuariosPermisos')
       AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo = @modulo AND nombre_item = N'Usuarios y permisos')
    BEGIN
        DECLARE @orden INT = ISNULL((SELECT MIN(orden_item) FROM dbo.VistasPersonalizadas
                                      WHERE modulo = @modulo AND formulario_consulta = N'ACCION:Autorizaciones'
                                        AND ISNULL(activo, 1) = 1), 21) - 1;
        DECLARE @ordenModulo INT = ISNULL((SELECT MIN(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = @modulo), 14);
        DECLARE @cols NVARCHAR(MAX) = N'modulo, nombre_item, nombre_vista, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta';
        DECLARE @vals NVARCHAR(MAX) = N'@modulo, N''Usuarios y permisos'', N'''', N''CONSULTA'', 1, @ordenModulo, @orden, N''ACCION:UsuariosPermisos''';
        IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
        BEGIN
            SET @cols += N', subgrupo';
            SET @vals += N', N''Usuarios y permisos''';
        END
        IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
        BEGIN
            SET @cols += N', permiso';
            SET @vals += N', N''FUNC_CFG_USUARIOS''';
        END
        DECLARE @sql NVARCHAR(MAX) = N'INSERT INTO dbo.VistasPersonalizadas (' + @cols + N') VALUES (' + @vals + N')';
        EXEC sp_executesql @sql, N'@modulo NVARCHAR(200), @ordenModulo INT, @orden INT', @modulo, @ordenModulo, @orden;
    END
END");
            }
            catch (Exception ex)
            {
                // The message tags which seed failed. The exception goes no further, so the method
                // returns normally and the item is simply missing until a later run succeeds.
                AppLogger.Error("[DatabaseSetup] sembrar «Usuarios y permisos» (V629)", ex);
            }
        }
    }
}
