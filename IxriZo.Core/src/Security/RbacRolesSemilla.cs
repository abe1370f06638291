/*
 * Holds two static catalogs that map role archetype keys such as "GERENTE" to arrays of permission
 * codes: the current product defaults and the V175 seed. It also holds a display name for each
 * archetype. Both lookups pass the caller's archetype through RbacPreservacionCatalogo.Normalizar
 * and then query a dictionary built with StringComparer.Ordinal, so a hit needs the returned text
 * to equal a key exactly. The two catalogs are independent. The defaults cover eight archetypes
 * and the V175 seed covers six, with no MESERO or PRODUCCION. One archetype can also hold codes in
 * one list that the other lacks: FUNC_CFDI_CANCELAR is in the V175 GERENTE list but not in its
 * defaults. All data is built once in static initializers, and no member writes to it afterwards.
 */
using System;
using System.Collections.Generic;

namespace IxriZo.Core.Security;

/// <summary>
/// Catálogo de permisos por arquetipo de rol: los defaults actuales del
/// producto y la semilla histórica V175.
/// </summary>
public static class RbacRolesSemilla
{
    /// <summary>
    /// Nombre visible de cada arquetipo del catálogo.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NombreVisible =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["GERENTE"] = "Gerente",
            ["CAJERO"] = "Cajero",
            ["VENDEDOR"] = "Vendedor",
            ["ALMACENISTA"] = "Almacenista",
            ["FACTURISTA"] = "Facturista",
            ["CONTADOR"] = "Contador",
            ["MESERO"] = "Mesero",
            ["PRODUCCION"] = "Producción",
        };

    /// <summary>
    /// Defaults actuales del producto por arquetipo.
    /// </summary>
    private static readonly Dictionary<string, string[]> _defaultsProducto =
        new(StringComparer.Ordinal)
        {
            ["GERENTE"] = new[]
            {
                "FUNC_CAJA_HABILITAR", "FUNC_CORTE_X", "FUNC_CORTE_Z",
                "FUNC_ARQUEO_CAJA", "FUNC_MOV_CAJA", "FUNC_RETIRO_CAJA",
                "FUNC_CIERRE_CAJA", "FUNC_CAJA_TRASPASO_ENVIAR",
                "FUNC_CAJA_TRASPASO_RECIBIR",
                "FUNC_CAJA_DESCARTAR_COBRO_TARJETA", "FUNC_CAJA_DEVOLUCION_TARJETA",
                "FUNC_VENTA_NUEVA", "FUNC_CANCELAR_VENTA",
                "FUNC_VENTA_REASIGNAR_CLIENTE", "FUNC_VENTA_ELIMINAR",
                "FUNC_VENTA_ELIMINAR_PARTIDA",
                "FUNC_VENTA_DESCUENTO_GLOBAL", "FUNC_VENTA_DESCUENTO_LINEA",
                "FUNC_VENTA_CAMBIO_PRECIO", "FUNC_VENTA_PRECIO_BAJO_MINIMO",
                "FUNC_VENTA_CAMBIAR_VENDEDOR", "FUNC_VENTA_SIN_IMPUESTOS",
                "FUNC_VENTA_CREDITO_SOBRE_LIMITE", "FUNC_SEG_DESBLOQUEAR_USUARIO",
                "FUNC_DEV_SIN_REQUISITOS", "FUNC_INV_SALIDA_ALTA",
                "FUNC_VENTA_COTIZACION", "FUNC_VENTA_PEDIDO",
                "FUNC_PEDIDO_ADMINISTRAR", "FUNC_RPT_REPARTOS",
                "FUNC_PEDIDO_DEVOLVER_ANTICIPO", "FUNC_RECARGA_VENDER",
                "FUNC_RECARGA_CONSULTAR", "FUNC_RECARGA_CONFIGURAR",
                "FUNC_RECARGA_VER_PIN", "FUNC_RECARGA_ACLARAR",
                "FUNC_VENTA_DEVOLUCION", "FUNC_VENTA_ARTICULO_LIBRE",
                "FUNC_PUNTOS_CANJE", "FUNC_ART_CREAR",
                "FUNC_ART_EDITAR", "FUNC_ART_EDITAR_COSTO",
                "FUNC_ART_EDITAR_PRECIO", "FUNC_ART_TALLAS",
                "FUNC_ART_PRECIO_DESHACER_AJENO",
                "FUNC_INV_ENTRADA", "FUNC_INV_SALIDA",
                "FUNC_INV_TRANSFERENCIA", "FUNC_INV_RESURTIDO_SURTIR",
                "FUNC_INV_AJUSTE", "FUNC_INV_CONTEO_FISICO", "FUNC_INV_CONTEO_ELIMINAR",
                "FUNC_INV_UBICACIONES", "FUNC_INV_CONTEO_CICLICO_POS",
                "FUNC_CLI_CREAR",
                "FUNC_CLI_EDITAR", "FUNC_CLI_VER_SALDO", "FUNC_PUNTOS_AJUSTE",
                "FUNC_CXC_REGISTRAR_ABONO", "FUNC_CXC_DESCUENTO", "FUNC_CXC_VER_ESTADOS",
                "FUNC_CXP_REGISTRAR_PAGO", "FUNC_CXP_VER_ESTADOS", "FUNC_CXP_CONDICIONES",
                "FUNC_CXP_CANCELAR_NOTA_CREDITO",
                "FUNC_CONSULTA_REFERENCIAS",
                "FUNC_COMPRAS_CREAR", "FUNC_COMPRAS_EDITAR",
                "FUNC_COMPRAS_RECIBIR",
                "FUNC_CFDI_TIMBRAR", "FUNC_CFDI_COMPLEMENTO_PAGO",
                "FUNC_CFDI_NOTA_CREDITO",
                "FUNC_CARTA_PORTE_GENERAR",
                "FUNC_RPT_VENTAS", "FUNC_RPT_POR_DOCUMENTO",
                "FUNC_RPT_INVENTARIO", "FUNC_RPT_COBRANZA", "FUNC_RPT_CAJA", "FUNC_RPT_ABC",
                "FUNC_RPT_UTILIDAD", "FUNC_RPT_PARTIDAS_QUITADAS",
                "FUNC_RPT_COMPRAS", "FUNC_RPT_ESTADISTICAS", "FUNC_RPT_METAS",
                "FUNC_RPT_GASTOS",
                "FUNC_GASTO_REGISTRAR", "FUNC_GASTO_CANCELAR", "FUNC_GASTO_CATALOGO",
                "FUNC_FALT_CAPTURAR", "FUNC_FALT_REPORTE",
                "FUNC_FALT_CATALOGO", "FUNC_BASCULA_CATALOGO",
                "FUNC_BASCULA_PLU", "FUNC_COMBANC_CATALOGO",
                "FUNC_BITACORA_IMPRESION", "FUNC_CFG_PRECIOS", "FUNC_CFG_MODULOS",
                "FUNC_CFG_VISTAS", "FUNC_CFG_FORMAS_PAGO", "FUNC_INV_KARDEX", "FUNC_INV_COSTOS",
                "FUNC_PROD_RECETAS", "FUNC_PROD_ORDEN_CREAR", "FUNC_PROD_ORDEN_APLICAR",
                "FUNC_PROD_ORDEN_CANCELAR", "FUNC_PROD_ORDEN_ESTADO", "FUNC_PROD_CENTROS", "FUNC_PROD_ETAPAS",
                "FUNC_PROD_COSTOS", "FUNC_PROD_SUBPRODUCTOS", "FUNC_PROD_MRP", "FUNC_PROD_REPORTE",
                "FUNC_FRANQUICIAS",
                "FUNC_REST_COMANDA", "FUNC_REST_ABRIR_MESA", "FUNC_REST_CERRAR_MESA",
                "FUNC_REST_TRANSFERIR_MESA", "FUNC_REST_JUNTAR_CUENTA", "FUNC_REST_DIVIDIR_CUENTA",
                "FUNC_REST_CANCELAR_COMANDA", "FUNC_REST_MESEROS", "FUNC_REST_KITS", "FUNC_REST_MODIFICADORES",
                "FUNC_REST_PROPINA", "FUNC_REST_REIMPRIMIR", "FUNC_REST_EDITAR_LINEA",
                "FUNC_REST_CANCELAR_LINEA", "FUNC_REST_ELIMINAR_LINEA", "FUNC_REST_ORDENAR",
                "FUNC_REST_SURTIR", "FUNC_REST_DEVOLVER_PLATILLO", "FUNC_REST_REPORTE_ACCIONES",
                "FUNC_REST_PRECIOS_MESA",
                "FUNC_REST_PLATAFORMAS", "FUNC_REST_ORDENES_PLATAFORMA", "FUNC_REST_REPARTO_PROPINAS",
                "FUNC_REST_AJUSTE_PROPINAS", "FUNC_REST_MERMA", "FUNC_REST_MONEDERO_ADMIN",
                "FUNC_REST_CORREGIR_ENVIADA", "FUNC_REST_CORTESIA", "FUNC_REST_MOTIVOS_AJUSTE",
                "FUNC_REST_DESCUENTO_CUENTA", "FUNC_REST_MOVER_PARTIDA", "FUNC_REST_CAMBIAR_MESERO",
                "FUNC_REST_REABRIR_COMANDA", "FUNC_REST_DIVIDIR_PLATILLO", "FUNC_REST_SUPERVISOR_MESA",
                "FUNC_REST_DISPONIBILIDAD", "FUNC_REST_COMISIONES", "FUNC_REST_HABITACIONES",
                "FUNC_REST_KDS", "FUNC_REST_PUNTOS_IMPRESION", "FUNC_REST_MESAS", "FUNC_REST_RESERVAS",
                "FUNC_REST_REPORTES", "FUNC_REST_DOMICILIO",
                "FUNC_MODULO_CRM", "FUNC_CRM_PROSPECTOS", "FUNC_CRM_VER_TODOS",
                "FUNC_CRM_CATALOGOS", "FUNC_CRM_REPORTES",
                "FUNC_TRZ_CONFIG", "FUNC_TRZ_VER_LOTES", "FUNC_TRZ_AJUSTAR_LOTE",
                "FUNC_TRZ_ROLLO_MERMA", "FUNC_TRZ_LOTE_CADUCADO",
                "FUNC_FARM_RECETA", "FUNC_FARM_CONTROLADOS", "FUNC_FARM_LIBRO_COFEPRIS",
                "FUNC_FARM_EXENCION_RECETA",
                "FUNC_CONT_VER_POLIZAS", "FUNC_CONT_EXPORTAR", "FUNC_CONT_REPORTES",
                "FUNC_NOM_EMPLEADOS", "FUNC_NOM_CONCEPTO_CONFIGURAR", "FUNC_NOM_CAPTURAR",
                "FUNC_NOM_TIMBRAR", "FUNC_NOM_CERRAR_PERIODO", "FUNC_NOM_REPORTES",
                "FUNC_LAV_RECEPCION", "FUNC_LAV_ENTREGA", "FUNC_LAV_ESTATUS", "FUNC_LAV_TARIFAS",
                "FUNC_LAV_CATALOGOS", "FUNC_LAV_RECLAMO_INDEMNIZAR",
                "FUNC_MODULO_ADMIN", "FUNC_MODULO_POS", "FUNC_MODULO_PRODUCCION",
                "FUNC_MODULO_RESTAURANTE", "FUNC_MODULO_NOMINA", "FUNC_MODULO_VERIFICADOR",
                "FUNC_MODULO_LAVANDERIA",
                "FUNC_ADMIN_TODAS_TIENDAS",
            },
            ["CAJERO"] = new[]
            {
                "FUNC_CAJA_HABILITAR", "FUNC_MOV_CAJA",
                "FUNC_CAJA_TRASPASO_RECIBIR",
                "FUNC_VENTA_NUEVA", "FUNC_VENTA_COTIZACION", "FUNC_VENTA_ELIMINAR_PARTIDA",
                "FUNC_RECARGA_VENDER", "FUNC_CLI_VER_SALDO",
                "FUNC_CXC_REGISTRAR_ABONO", "FUNC_RPT_CAJA",
                "FUNC_GASTO_REGISTRAR", "FUNC_FALT_CAPTURAR",
                "FUNC_LAV_RECEPCION", "FUNC_LAV_ENTREGA", "FUNC_LAV_ESTATUS",
                "FUNC_REST_ORDENES_PLATAFORMA", "FUNC_INV_CONTEO_CICLICO_POS",
                "FUNC_MODULO_POS", "FUNC_MODULO_RESTAURANTE",
                "FUNC_MODULO_VERIFICADOR", "FUNC_MODULO_LAVANDERIA",
            },
            ["VENDEDOR"] = new[]
            {
                "FUNC_VENTA_NUEVA", "FUNC_VENTA_COTIZACION", "FUNC_VENTA_PEDIDO",
                "FUNC_VENTA_ELIMINAR_PARTIDA",
                "FUNC_CLI_CREAR", "FUNC_CLI_EDITAR", "FUNC_CLI_VER_SALDO",
                "FUNC_CXC_REGISTRAR_ABONO",
                "FUNC_RPT_VENTAS", "FUNC_RPT_POR_DOCUMENTO",
                "FUNC_FALT_CAPTURAR",
                "FUNC_MODULO_POS", "FUNC_MODULO_VERIFICADOR",
                "FUNC_MODULO_CRM", "FUNC_CRM_PROSPECTOS",
            },
            ["ALMACENISTA"] = new[]
            {
                "FUNC_MODULO_ADMIN", "FUNC_MODULO_PRODUCCION", "FUNC_MODULO_VERIFICADOR",
                "FUNC_INV_ENTRADA", "FUNC_INV_SALIDA",
                "FUNC_INV_TRANSFERENCIA", "FUNC_INV_RESURTIDO_SURTIR",
                "FUNC_INV_AJUSTE", "FUNC_INV_CONTEO_FISICO", "FUNC_INV_CONTEO_ELIMINAR",
                "FUNC_INV_KARDEX", "FUNC_INV_COSTOS",
                "FUNC_INV_UBICACIONES",
                "FUNC_COMPRAS_RECIBIR",
                "FUNC_ART_EDITAR", "FUNC_ART_TALLAS", "FUNC_RPT_INVENTARIO",
                "FUNC_FALT_REPORTE",
                "FUNC_PROD_RECETAS",
                "FUNC_PROD_ORDEN_CREAR", "FUNC_PROD_ORDEN_APLICAR", "FUNC_PROD_ORDEN_ESTADO",
                "FUNC_PROD_SUBPRODUCTOS", "FUNC_PROD_MRP", "FUNC_PROD_REPORTE",
                "FUNC_TRZ_VER_LOTES", "FUNC_TRZ_AJUSTAR_LOTE", "FUNC_TRZ_ROLLO_MERMA",
            },
            ["PRODUCCION"] = new[]
            {
                "FUNC_PROD_RECETAS",
                "FUNC_PROD_ORDEN_CREAR", "FUNC_PROD_ORDEN_APLICAR", "FUNC_PROD_ORDEN_CANCELAR",
                "FUNC_PROD_ORDEN_ESTADO", "FUNC_PROD_CENTROS", "FUNC_PROD_ETAPAS",
                "FUNC_PROD_COSTOS", "FUNC_PROD_SUBPRODUCTOS", "FUNC_PROD_MRP", "FUNC_PROD_REPORTE",
                "FUNC_FRANQUICIAS",
                "FUNC_INV_ENTRADA", "FUNC_INV_SALIDA", "FUNC_INV_CONTEO_FISICO",
                "FUNC_INV_KARDEX", "FUNC_INV_COSTOS",
                "FUNC_TRZ_VER_LOTES", "FUNC_TRZ_AJUSTAR_LOTE",
                "FUNC_RPT_INVENTARIO",
                "FUNC_MODULO_ADMIN", "FUNC_MODULO_PRODUCCION",
            },
            ["MESERO"] = new[]
            {
                "FUNC_REST_COMANDA", "FUNC_REST_ABRIR_MESA", "FUNC_REST_CERRAR_MESA",
                "FUNC_REST_TRANSFERIR_MESA", "FUNC_REST_JUNTAR_CUENTA", "FUNC_REST_DIVIDIR_CUENTA",
                "FUNC_REST_PROPINA", "FUNC_REST_EDITAR_LINEA", "FUNC_REST_ORDENAR",
                "FUNC_REST_SURTIR", "FUNC_REST_DISPONIBILIDAD", "FUNC_REST_KDS",
                "FUNC_REST_RESERVAS", "FUNC_REST_ORDENES_PLATAFORMA",
                "FUNC_VENTA_NUEVA", "FUNC_VENTA_ELIMINAR_PARTIDA",
                "FUNC_MODULO_RESTAURANTE", "FUNC_MODULO_VERIFICADOR",
            },
            ["FACTURISTA"] = new[]
            {
                "FUNC_CFDI_TIMBRAR", "FUNC_CFDI_CANCELAR",
                "FUNC_CFDI_COMPLEMENTO_PAGO", "FUNC_CFDI_NOTA_CREDITO",
                "FUNC_CARTA_PORTE_GENERAR", "FUNC_CARTA_PORTE_TIMBRAR",
                "FUNC_RPT_VENTAS", "FUNC_RPT_POR_DOCUMENTO",
                "FUNC_MODULO_ADMIN",
            },
            ["CONTADOR"] = new[]
            {
                "FUNC_RPT_VENTAS", "FUNC_RPT_POR_DOCUMENTO", "FUNC_RPT_INVENTARIO",
                "FUNC_RPT_COBRANZA", "FUNC_RPT_CAJA", "FUNC_RPT_ABC",
                "FUNC_RPT_UTILIDAD", "FUNC_RPT_PARTIDAS_QUITADAS",
                "FUNC_RPT_COMPRAS", "FUNC_RPT_ESTADISTICAS", "FUNC_RPT_GASTOS",
                "FUNC_RECARGA_CONSULTAR",
                "FUNC_CXC_VER_ESTADOS", "FUNC_CXP_VER_ESTADOS",
                "FUNC_CONSULTA_REFERENCIAS", "FUNC_ART_EDITAR_COSTO",
                "FUNC_INV_COSTOS", "FUNC_PROD_REPORTE",
                "FUNC_CONT_VER_POLIZAS", "FUNC_CONT_CONFIG_CUENTAS", "FUNC_CONT_EXPORTAR",
                "FUNC_CONT_CAPTURA", "FUNC_CONT_PERIODOS", "FUNC_CONT_REPORTES",
                "FUNC_CONT_CIERRE", "FUNC_CONT_SAT",
                "FUNC_CONT_CERRAR_PERIODO", "FUNC_CONT_REABRIR_PERIODO",
                "FUNC_CONT_SALDOS_INICIALES", "FUNC_CONT_ANULAR_POLIZA",
                "FUNC_CONT_DESCARTAR_BORRADOR", "FUNC_CONT_ASENTAR_DEPRECIACION",
                "FUNC_CONT_SEMBRAR_CATALOGO", "FUNC_CONT_FECHA_INICIO",
                "FUNC_MODULO_ADMIN",
            },
        };

    /// <summary>
    /// Semilla histórica V175 por arquetipo.
    /// </summary>
    private static readonly Dictionary<string, string[]> _semillaV175 =
        new(StringComparer.Ordinal)
        {
            ["GERENTE"] = new[]
            {
                "FUNC_CAJA_HABILITAR", "FUNC_CORTE_X", "FUNC_CORTE_Z",
                "FUNC_ARQUEO_CAJA", "FUNC_MOV_CAJA", "FUNC_RETIRO_CAJA",
                "FUNC_CIERRE_CAJA",
                "FUNC_VENTA_NUEVA", "FUNC_CANCELAR_VENTA", "FUNC_VENTA_ELIMINAR",
                "FUNC_VENTA_DESCUENTO_GLOBAL", "FUNC_VENTA_DESCUENTO_LINEA",
                "FUNC_VENTA_CAMBIO_PRECIO", "FUNC_VENTA_COTIZACION", "FUNC_VENTA_PEDIDO",
                "FUNC_VENTA_NOTA_CREDITO", "FUNC_VENTA_DEVOLUCION",
                "FUNC_ART_CREAR", "FUNC_ART_EDITAR", "FUNC_ART_ELIMINAR",
                "FUNC_ART_EDITAR_COSTO", "FUNC_ART_EDITAR_PRECIO",
                "FUNC_INV_ENTRADA", "FUNC_INV_SALIDA", "FUNC_INV_TRANSFERENCIA",
                "FUNC_INV_AJUSTE", "FUNC_INV_CONTEO_FISICO",
                "FUNC_CLI_CREAR", "FUNC_CLI_EDITAR", "FUNC_CLI_ELIMINAR", "FUNC_CLI_VER_SALDO",
                "FUNC_CXC_REGISTRAR_ABONO", "FUNC_CXC_DESCUENTO", "FUNC_CXC_VER_ESTADOS",
                "FUNC_CXP_REGISTRAR_PAGO", "FUNC_CXP_DESCUENTO", "FUNC_CXP_VER_ESTADOS",
                "FUNC_COMPRAS_CREAR", "FUNC_COMPRAS_EDITAR", "FUNC_COMPRAS_CANCELAR",
                "FUNC_COMPRAS_RECIBIR",
                "FUNC_CFDI_TIMBRAR", "FUNC_CFDI_CANCELAR",
                "FUNC_CFDI_COMPLEMENTO_PAGO", "FUNC_CFDI_NOTA_CREDITO",
                "FUNC_CARTA_PORTE_GENERAR", "FUNC_CARTA_PORTE_TIMBRAR",
                "FUNC_RPT_VENTAS", "FUNC_RPT_INVENTARIO", "FUNC_RPT_COBRANZA",
                "FUNC_RPT_CAJA", "FUNC_RPT_ABC", "FUNC_RPT_UTILIDAD", "FUNC_RPT_COMPRAS",
                "FUNC_CFG_PRECIOS",
            },
            ["CAJERO"] = new[]
            {
                "FUNC_CAJA_HABILITAR", "FUNC_MOV_CAJA",
                "FUNC_VENTA_NUEVA", "FUNC_VENTA_COTIZACION",
                "FUNC_CLI_VER_SALDO", "FUNC_CXC_REGISTRAR_ABONO", "FUNC_RPT_CAJA",
            },
            ["VENDEDOR"] = new[]
            {
                "FUNC_VENTA_NUEVA", "FUNC_VENTA_COTIZACION", "FUNC_VENTA_PEDIDO",
                "FUNC_CLI_CREAR", "FUNC_CLI_EDITAR", "FUNC_CLI_VER_SALDO",
                "FUNC_CXC_REGISTRAR_ABONO", "FUNC_RPT_VENTAS",
            },
            ["ALMACENISTA"] = new[]
            {
                "FUNC_INV_ENTRADA", "FUNC_INV_SALIDA", "FUNC_INV_TRANSFERENCIA",
                "FUNC_INV_AJUSTE", "FUNC_INV_CONTEO_FISICO",
                "FUNC_COMPRAS_RECIBIR", "FUNC_ART_EDITAR", "FUNC_RPT_INVENTARIO",
            },
            ["FACTURISTA"] = new[]
            {
                "FUNC_CFDI_TIMBRAR", "FUNC_CFDI_CANCELAR",
                "FUNC_CFDI_COMPLEMENTO_PAGO", "FUNC_CFDI_NOTA_CREDITO",
                "FUNC_CARTA_PORTE_GENERAR", "FUNC_CARTA_PORTE_TIMBRAR",
                "FUNC_RPT_VENTAS",
            },
            ["CONTADOR"] = new[]
            {
                "FUNC_RPT_VENTAS", "FUNC_RPT_INVENTARIO", "FUNC_RPT_COBRANZA",
                "FUNC_RPT_CAJA", "FUNC_RPT_ABC", "FUNC_RPT_UTILIDAD", "FUNC_RPT_COMPRAS",
                "FUNC_CXC_VER_ESTADOS", "FUNC_CXP_VER_ESTADOS", "FUNC_ART_EDITAR_COSTO",
            },
        };

    /// <summary>Arquetipos que tienen defaults del producto.</summary>
    public static IReadOnlyCollection<string> ArquetiposConDefaults => _defaultsProducto.Keys;

    /// <summary>Arquetipos que tienen semilla V175.</summary>
    public static IReadOnlyCollection<string> ArquetiposConSemillaV175 => _semillaV175.Keys;

    /// <summary>
    /// Defaults del producto para el arquetipo (normalizado); lista vacía si
    /// no existe.
    /// </summary>
    public static IReadOnlyList<string> DefaultsDelProducto(string arquetipo)
    {
        // The comparison is ordinal and case-sensitive, so the result depends entirely on the text
        // Normalizar returns; it must match a key character for character, like "CAJERO", or the
        // lookup falls into the empty branch. Every key in NombreVisible also has an entry in this
        // dictionary, so any archetype that has a display name gets a non-empty list here.
        if (!_defaultsProducto.TryGetValue(RbacPreservacionCatalogo.Normalizar(arquetipo), out var permisos))
        {
            // An unknown archetype yields an empty list rather than null or an exception, so
            // callers can iterate or count the result without a null check. Array.Empty returns
            // one shared cached instance. No key in this catalog maps to an empty array, so an
            // empty result here always means the normalized archetype was not found.
            return Array.Empty<string>();
        }
        // The array stored in the static dictionary is returned directly, not copied, so every
        // call for the same archetype hands out the same instance. The IReadOnlyList return type
        // is what tells callers not to change it; any change would be seen by every later caller.
        // For example, DefaultsDelProducto("MESERO") yields the 18 codes listed for MESERO,
        // starting with FUNC_REST_COMANDA.
        return permisos;
    }

    /// <summary>
    /// Semilla V175 para el arquetipo (normalizado); lista vacía si no existe.
    /// </summary>
    public static IReadOnlyList<string> SemillaV175(string arquetipo)
    {
        // This uses the same normalize-then-ordinal-lookup path as DefaultsDelProducto, but
        // against the separate V175 dictionary. That dictionary has only six keys, so an archetype
        // can resolve in one method and not in the other.
        if (!_semillaV175.TryGetValue(RbacPreservacionCatalogo.Normalizar(arquetipo), out var permisos))
        {
            // Here the empty result also covers archetypes that exist elsewhere in this class.
            // SemillaV175("PRODUCCION") returns an empty list, while
            // DefaultsDelProducto("PRODUCCION") returns 22 codes and NombreVisible maps it to
            // "Producción". The same holds for MESERO.
            return Array.Empty<string>();
        }
        // As with the defaults, the stored array itself is returned and shared by all callers, so
        // it must be treated as read-only. For example, SemillaV175("CAJERO") returns 7 codes,
        // while DefaultsDelProducto("CAJERO") returns 21; all 7 seed codes for that archetype also
        // appear in its defaults.
        return permisos;
    }
}
