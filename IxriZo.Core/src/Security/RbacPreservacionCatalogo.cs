namespace IxriZo.Core.Security;

/// <summary>
/// Catálogo de preservación del RBAC: la regla ÚNICA que decide qué claves
/// se siembran como roles no-admin en un tenant legacy y qué permisos
/// recibe cada arquetipo.
///
/// Cada arquetipo recibe un piso operativo mínimo y explícito; la
/// administración del sistema y las funciones de tesorería quedan vetadas,
/// y las acciones destructivas/fiscales se vetan al rol no reconocido.
/// </summary>
/// <remarks>
/// La función es pura: no I/O, no DB, no estado externo. Toda la lógica
/// vive en las constantes y tablas de abajo.
/// </remarks>
public static class RbacPreservacionCatalogo
{
    // ─────────────────────────────────────────────────────────────────
    // Claves y arquetipos
    // ─────────────────────────────────────────────────────────────────

    /// <summary>Rol administrador canónico.</summary>
    public const string Admin = "ADMIN";

    /// <summary>Rol administrador alternativo.</summary>
    public const string AdminLegacy = "ADMINISTRADOR";

    /// <summary>Gerente/supervisor: cancelaciones + reportes finos + hereda el resto de arquetipos.</summary>
    public const string Gerente = "GERENTE";

    /// <summary>Operador de caja: cobra, abre/cierra su caja, emite cortes.</summary>
    public const string Cajero = "CAJERO";

    /// <summary>Asesor de mostrador: vende, devoluciones, CxC.</summary>
    public const string Vendedor = "VENDEDOR";

    /// <summary>Almacén + abastecimiento de compras.</summary>
    public const string Almacenista = "ALMACENISTA";

    /// <summary>Ventas + emisión fiscal.</summary>
    public const string Facturista = "FACTURISTA";

    /// <summary>Reporteo y consulta contable.</summary>
    public const string Contador = "CONTADOR";

    /// <summary>Operación de mesas.</summary>
    public const string Mesero = "MESERO";

    /// <summary>Producción.</summary>
    public const string Produccion = "PRODUCCION";

    /// <summary>Arquetipo de reserva: rol sin emparejamiento por clave ni por nombre.</summary>
    public const string NoReconocido = "NO_RECONOCIDO";

    /// <summary>Todas las claves directas.</summary>
    public static readonly IReadOnlyList<string> ClavesDirectas = new[]
    {
        Admin, AdminLegacy, Gerente, Cajero, Vendedor,
        Almacenista, Facturista, Contador, Mesero, Produccion,
    };

    /// <summary>Arquetipos no-admin que reciben piso + plantilla.</summary>
    public static readonly IReadOnlyList<string> ArquetipoNoAdmin = new[]
    {
        Gerente, Cajero, Vendedor, Almacenista, Facturista, Contador, Mesero, Produccion, NoReconocido,
    };

    // ─────────────────────────────────────────────────────────────────
    // Reglas de nombre — secundario, ordenado por especificidad
    // ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Reglas de coincidencia parcial sobre el <c>NOMBRE</c> del rol preservado
    /// cuando la clave no es directa. El primer match gana.
    /// </summary>
    /// <remarks>
    /// La regla por nombre es DEFENSIVA: solo se aplica a roles que no
    /// coinciden por clave directa (p. ej. roles con clave UUID pero
    /// nombre canónico; sin este paso caerían a NO_RECONOCIDO).
    /// </remarks>
    public static readonly IReadOnlyList<ReglaNombre> ReglasPorNombre = new[]
    {
        new ReglaNombre("GEREN", Gerente),       // GERENTE, GERENTE DE TIENDA, GERENTE DE ZONA
        new ReglaNombre("SUPERV", Gerente),      // SUPERVISOR, SUPERVISORA DE TIENDAS
        new ReglaNombre("ENCARG", Gerente),      // ENCARGADO DE TIENDA
        new ReglaNombre("JEFE", Gerente),        // JEFE DE TURNO

        new ReglaNombre("CAJ", Cajero),          // CAJA, CAJERO, CAJERA
        new ReglaNombre("VEND", Vendedor),       // VENDEDOR, VENDEDORA
        new ReglaNombre("MOSTR", Vendedor),      // MOSTRADOR
        new ReglaNombre("ALMAC", Almacenista),   // ALMACEN, ALMACENISTA, ALMACENES
        new ReglaNombre("BODEG", Almacenista),   // BODEGA, BODEGUERO

        new ReglaNombre("FACTUR", Facturista),   // FACTURACION
        new ReglaNombre("CONTA", Contador),      // CONTABLE, CONTADOR

        new ReglaNombre("MESER", Mesero),        // MESERO, MESERA, MESEROS
        new ReglaNombre("GARZ", Mesero),         // GARZON, GARZONA
        new ReglaNombre("CAPIT", Mesero),        // CAPITAN

        new ReglaNombre("PRODUC", Produccion),   // PRODUCCION, PRODUCTIVIDAD, PRODUCTOR
    };

    // ─────────────────────────────────────────────────────────────────
    // Piso operativo por arquetipo
    // ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Todo arquetipo recibe siempre estas claves operativas, además de
    /// la plantilla del producto.
    /// </summary>
    public static readonly IReadOnlyList<string> PisoOperativo = new[]
    {
        // Mostrador básico que el cliente puede ocupar el día 0.
        "FUNC_VENTA_NUEVA",
        "FUNC_CAJA_HABILITAR",
        "FUNC_MOV_CAJA",
        "FUNC_VENTA_COTIZACION",
        "FUNC_CLI_VER_SALDO",
        "FUNC_RPT_CAJA",
    };

    /// <summary>
    /// Claves reservadas al arquetipo ADMIN: ningún arquetipo no-admin
    /// las recibe.
    /// </summary>
    public static readonly IReadOnlyList<string> AdministracionDelSistema = new[]
    {
        "FUNC_CFG_SISTEMA",
        "FUNC_CFG_USUARIOS",
        "FUNC_CFG_ROLES",
        "FUNC_CFG_FACTURA_E",
        "FUNC_CFG_RESPALDO",
        "FUNC_CFG_ZONA_HORARIA",
        DivergenciaDeliberadaContraDefaults,
        "FUNC_CONT_SEMBRAR_CATALOGO",
        "FUNC_CONT_FECHA_INICIO",
        ModuloConfig,
        "FUNC_ADMIN_TOGO",
    };

    /// <summary>
    /// Permiso que no se adopta como default de rol: nace reservado al
    /// arquetipo ADMIN (<see cref="AdministracionDelSistema"/>).
    /// </summary>
    public const string DivergenciaDeliberadaContraDefaults = "FUNC_CONT_CONFIG_CUENTAS";

    /// <summary>
    /// Conjunto exacto de las divergencias deliberadas contra los defaults,
    /// para fijarlas en tests sin depender de reglas implícitas.
    /// </summary>
    public static readonly IReadOnlyList<string> DivergenciasDeliberadasContraDefaults = new[]
    {
        DivergenciaDeliberadaContraDefaults,
        "FUNC_CONT_SEMBRAR_CATALOGO",
        "FUNC_CONT_FECHA_INICIO",
    };

    // ─────────────────────────────────────────────────────────────────
    // Catálogo destructivo/fiscal/multi-tienda
    // ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Autorizaciones que afectan facturación, caja formal o el efectivo.
    /// Se vetan al arquetipo no reconocido.
    /// </summary>
    public static readonly IReadOnlyList<string> DestructivoYFiscal = new[]
    {
        "FUNC_CORTE_Z",                    // cierre oficial fiscal y borrado del ticket X acumulado
        "FUNC_CFDI_TIMBRAR",
        "FUNC_CFDI_CANCELAR",
        "FUNC_VENTA_DEVOLUCION",           // reingreso a stock + corte-contra
        "FUNC_CANCELAR_VENTA",             // cierre absoluto (sin devolver a stock)
        "FUNC_VENTA_ELIMINAR",
        "FUNC_RETIRO_CAJA",
        "FUNC_CAJA_TRASPASO_ENVIAR",
    };

    /// <summary>
    /// Funciones de tesorería + contabilidad: separación de mandos estricta.
    /// Fuera del conjunto de TODOS los arquetipos.
    /// </summary>
    public static readonly IReadOnlyList<string> SoloPorConcesion = new[]
    {
        "FUNC_BANCOS_CUENTAS",             // CRUD de cuentas bancarias
        "FUNC_BANCOS_CHEQUE_EMITIR",
        "FUNC_BANCOS_CHEQUE_CANCELAR",
        "FUNC_BANCOS_CHEQUE_SIN_LEYENDA",
        "FUNC_BANCOS_DEPOSITO",
        "FUNC_BANCOS_COMPRA_SALDO",
        "FUNC_BANCOS_CONCILIACION",
        "FUNC_BANCOS_CONCILIA_SALDO",
        "FUNC_CONT_APROBAR_BORRADOR",
    };

    // ─────────────────────────────────────────────────────────────────
    // Puertas de módulo
    // ─────────────────────────────────────────────────────────────────

    public const string ModuloPos = "FUNC_MODULO_POS";
    /// <summary>
    /// The single gate for inventory, catalogue, purchasing, CxP, accounting, traceability,
    /// pharmacy, waybill and franchises (see PuertaDeModulo).
    /// </summary>
    public const string ModuloAdmin = "FUNC_MODULO_ADMIN";
    /// <summary>
    /// Listed in AdministracionDelSistema, so it is never granted to a non-admin archetype.
    /// </summary>
    public const string ModuloConfig = "FUNC_MODULO_CONFIG";
    public const string ModuloRestaurante = "FUNC_MODULO_RESTAURANTE";
    public const string ModuloProduccion = "FUNC_MODULO_PRODUCCION";
    public const string ModuloEstacionamiento = "FUNC_MODULO_ESTACIONAMIENTO";
    public const string ModuloLavanderia = "FUNC_MODULO_LAVANDERIA";
    public const string ModuloVerificador = "FUNC_MODULO_VERIFICADOR";
    /// <summary>
    /// ModulosDe uses this prefix to recognise explicit gates inside a template. Any new
    /// FUNC_MODULO_* key must keep it.
    /// </summary>
    public const string PrefijoModulo = "FUNC_MODULO_";

    /// <summary>
    /// Puertas de mostrador que recibe un arquetipo sin puerta alguna
    /// pero con <c>FUNC_VENTA_NUEVA</c>.
    /// </summary>
    private static readonly string[] PisoDeModulosMostrador = new[] { ModuloPos, ModuloVerificador };

    /// <summary>Funciones multi-tienda que se retiran a los roles emparejados solo por nombre.</summary>
    public static readonly IReadOnlyList<string> AlcanceMultiTiendaSoloDirecto = new[]
    {
        "FUNC_ADMIN_TODAS_TIENDAS",
    };

    /// <summary>Arquetipos cuyo conjunto se hereda completo.</summary>
    private static readonly Dictionary<string, string[]> _hereda = new(StringComparer.Ordinal)
    {
        [Gerente] = new[]
        {
            Cajero, Vendedor, Almacenista, Facturista, Contador, Mesero, Produccion,
        },
    };

    /// <summary>Permisos finos propios de cada arquetipo.</summary>
    private static readonly Dictionary<string, string[]> _finos = new(StringComparer.Ordinal)
    {
        [Gerente] = new[]
        {
            // Acciones de reversa / cancelación.
            "FUNC_CANCELAR_VENTA",
            "FUNC_VENTA_DEVOLUCION",
            // Override de venta sobre la venta activa.
            "FUNC_VENTA_ARTICULO_LIBRE",
            "FUNC_VENTA_REASIGNAR_CLIENTE",
            // Cierres de caja.
            "FUNC_CORTE_X",
            "FUNC_CORTE_Z",
            "FUNC_ARQUEO_CAJA",
            "FUNC_CIERRE_CAJA",
            // Operaciones económicas del cliente.
            "FUNC_PUNTOS_CANJE",
            // Multi-tienda: el gerente elige ver consolidado.
            "FUNC_ADMIN_TODAS_TIENDAS",
            "FUNC_PUNTOS_AJUSTE",
            // Inventario finos.
            "FUNC_INV_KARDEX",
            "FUNC_INV_COSTOS",
            "FUNC_INV_CONTEO_ELIMINAR",
            // Catálogo — operaciones no de mostrador.
            "FUNC_ART_TALLAS",
            "FUNC_FRANQUICIAS",
            // Configuración — no debe caer sobre CAJERO/VENDEDOR.
            "FUNC_CFG_VISTAS",
            "FUNC_CFG_MODULOS",
            "FUNC_CFG_FORMAS_PAGO",
            "FUNC_CFG_PRECIOS",
            "FUNC_RPT_ESTADISTICAS",
            "FUNC_CFG_IMPRESORAS",
            "FUNC_CFG_CORREO",
            // Contabilidad de consulta.
            "FUNC_CONT_VER_POLIZAS",
            "FUNC_CONT_EXPORTAR",
            "FUNC_CONT_ACTIVOS_FIJOS",
            // Trazabilidad.
            "FUNC_TRZ_CONFIG",
            "FUNC_TRZ_VER_LOTES",
            "FUNC_TRZ_AJUSTAR_LOTE",
            // Farmacia.
            "FUNC_FARM_RECETA",
            "FUNC_FARM_CONTROLADOS",
            "FUNC_FARM_LIBRO_COFEPRIS",
            // Producción.
            "FUNC_PROD_RECETAS",
            "FUNC_PROD_ORDEN_CREAR",
            "FUNC_PROD_ORDEN_APLICAR",
            "FUNC_PROD_ORDEN_CANCELAR",
            "FUNC_PROD_ORDEN_ESTADO",
            "FUNC_PROD_CENTROS",
            "FUNC_PROD_ETAPAS",
            "FUNC_PROD_COSTOS",
            "FUNC_PROD_SUBPRODUCTOS",
            "FUNC_PROD_MRP",
            "FUNC_PROD_REPORTE",
            // Restaurante.
            "FUNC_REST_COMANDA",
            "FUNC_REST_ABRIR_MESA",
            "FUNC_REST_CERRAR_MESA",
            "FUNC_REST_TRANSFERIR_MESA",
            "FUNC_REST_JUNTAR_CUENTA",
            "FUNC_REST_DIVIDIR_CUENTA",
            "FUNC_REST_CANCELAR_COMANDA",
            "FUNC_REST_MESEROS",
            "FUNC_REST_KITS",
            "FUNC_REST_MODIFICADORES",
            "FUNC_REST_PROPINA",
            "FUNC_REST_REIMPRIMIR",
            "FUNC_REST_EDITAR_LINEA",
            "FUNC_REST_CANCELAR_LINEA",
            "FUNC_REST_ELIMINAR_LINEA",
            "FUNC_REST_ORDENAR",
            "FUNC_REST_SURTIR",
            "FUNC_REST_DEVOLVER_PLATILLO",
            "FUNC_REST_REPORTE_ACCIONES",
            "FUNC_REST_PRECIOS_MESA",
            "FUNC_REST_PLATAFORMAS",
            // Estacionamiento.
            "FUNC_EST_TARIFAS",
            "FUNC_EST_REPORTE",
            // Lavandería.
            "FUNC_LAV_TARIFAS",
            "FUNC_LAV_CATALOGOS",
            "FUNC_LAV_RECLAMO_INDEMNIZAR",
        },
        [Cajero] = new[]
        {
            "FUNC_CORTE_X",
            "FUNC_CORTE_Z",
            "FUNC_ARQUEO_CAJA",
            "FUNC_CIERRE_CAJA",
            "FUNC_VENTA_DEVOLUCION",
            "FUNC_CLI_CREAR",
            "FUNC_PUNTOS_CANJE",
            "FUNC_CFDI_TIMBRAR",
            "FUNC_CXC_REGISTRAR_ABONO",
            "FUNC_EST_ENTRADA",
            "FUNC_EST_SALIDA",
            "FUNC_EST_EXTRAVIADO",
            "FUNC_LAV_RECEPCION",
            "FUNC_LAV_ENTREGA",
            "FUNC_LAV_ESTATUS",
        },
        [Vendedor] = new[]
        {
            "FUNC_VENTA_ARTICULO_LIBRE",
            "FUNC_VENTA_DEVOLUCION",
            "FUNC_VENTA_PEDIDO",
            "FUNC_CLI_CREAR",
            "FUNC_CLI_EDITAR",
            "FUNC_CXC_REGISTRAR_ABONO",
            "FUNC_RPT_VENTAS",
            "FUNC_RPT_ESTADISTICAS",
        },
        [Mesero] = new[]
        {
            "FUNC_REST_COMANDA",
            "FUNC_REST_ABRIR_MESA",
            "FUNC_REST_CERRAR_MESA",
            "FUNC_REST_TRANSFERIR_MESA",
            "FUNC_REST_JUNTAR_CUENTA",
            "FUNC_REST_DIVIDIR_CUENTA",
            "FUNC_REST_PROPINA",
            "FUNC_REST_EDITAR_LINEA",
            "FUNC_REST_ORDENAR",
            "FUNC_REST_SURTIR",
            "FUNC_REST_REIMPRIMIR",
            "FUNC_REST_ELIMINAR_LINEA",
        },
        [Almacenista] = new[]
        {
            "FUNC_INV_ENTRADA",
            "FUNC_INV_SALIDA",
            "FUNC_INV_TRANSFERENCIA",
            "FUNC_INV_AJUSTE",
            "FUNC_INV_CONTEO_FISICO",
            "FUNC_INV_CONTEO_ELIMINAR",
            "FUNC_INV_KARDEX",
            "FUNC_INV_COSTOS",
            "FUNC_ART_TALLAS",
            "FUNC_ART_EDITAR",
            "FUNC_COMPRAS_RECIBIR",
            "FUNC_TRZ_VER_LOTES",
            "FUNC_TRZ_AJUSTAR_LOTE",
            "FUNC_PROD_RECETAS",
            "FUNC_PROD_ORDEN_CREAR",
            "FUNC_PROD_ORDEN_APLICAR",
            "FUNC_PROD_ORDEN_ESTADO",
            "FUNC_PROD_SUBPRODUCTOS",
            "FUNC_PROD_MRP",
            "FUNC_PROD_REPORTE",
            "FUNC_RPT_INVENTARIO",
        },
        [Produccion] = new[]
        {
            "FUNC_PROD_RECETAS",
            "FUNC_PROD_ORDEN_CREAR",
            "FUNC_PROD_ORDEN_APLICAR",
            "FUNC_PROD_ORDEN_CANCELAR",
            "FUNC_PROD_ORDEN_ESTADO",
            "FUNC_PROD_CENTROS",
            "FUNC_PROD_ETAPAS",
            "FUNC_PROD_COSTOS",
            "FUNC_PROD_SUBPRODUCTOS",
            "FUNC_PROD_MRP",
            "FUNC_PROD_REPORTE",
            "FUNC_INV_ENTRADA",
            "FUNC_INV_SALIDA",
            "FUNC_INV_CONTEO_FISICO",
            "FUNC_INV_KARDEX",
            "FUNC_INV_COSTOS",
            "FUNC_RPT_INVENTARIO",
            "FUNC_TRZ_VER_LOTES",
            "FUNC_TRZ_AJUSTAR_LOTE",
        },
        [Facturista] = new[]
        {
            "FUNC_CLI_CREAR",
            "FUNC_CLI_EDITAR",
            "FUNC_CXC_VER_ESTADOS",
            "FUNC_CFDI_TIMBRAR",
            "FUNC_CFDI_CANCELAR",
            "FUNC_CFDI_COMPLEMENTO_PAGO",
            "FUNC_CFDI_NOTA_CREDITO",
            "FUNC_CARTA_PORTE_GENERAR",
            "FUNC_CARTA_PORTE_TIMBRAR",
            "FUNC_RPT_VENTAS",
        },
        [Contador] = new[]
        {
            "FUNC_CONT_VER_POLIZAS",
            "FUNC_CONT_EXPORTAR",
            "FUNC_INV_KARDEX",
            "FUNC_INV_COSTOS",
            "FUNC_ART_EDITAR_COSTO",
            "FUNC_PROD_REPORTE",
            "FUNC_RPT_ESTADISTICAS",
            "FUNC_CXP_VER_ESTADOS",
            "FUNC_CXC_VER_ESTADOS",
            "FUNC_RPT_VENTAS",
            "FUNC_RPT_INVENTARIO",
            "FUNC_RPT_COBRANZA",
            "FUNC_RPT_ABC",
            "FUNC_RPT_UTILIDAD",
            "FUNC_RPT_COMPRAS",
        },
    };

    /// <summary>
    /// Permisos cuya pantalla requiere además una vista de consulta: si el
    /// conjunto del arquetipo contiene la clave, recibe también el valor.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> AperturaReal =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["FUNC_CLI_CREAR"] = "FUNC_CLI_EDITAR",
            ["FUNC_CXC_REGISTRAR_ABONO"] = "FUNC_CXC_VER_ESTADOS",
            ["FUNC_CXP_REGISTRAR_PAGO"] = "FUNC_CXP_VER_ESTADOS",
            ["FUNC_INV_ENTRADA"] = "FUNC_RPT_INVENTARIO",
            ["FUNC_INV_SALIDA"] = "FUNC_RPT_INVENTARIO",
            ["FUNC_INV_AJUSTE"] = "FUNC_RPT_INVENTARIO",
            ["FUNC_GASTO_CANCELAR"] = "FUNC_RPT_GASTOS",
        };

    /// <summary>Indica si el arquetipo es uno de los administradores.</summary>
    public static bool EsAdmin(string? arquetipo)
    {
        // Normalised so that " admin" or "Administrador" also count as admin.
        var a = Normalizar(arquetipo);
        // Only the two admin keys; GERENTE is not admin.
        return a == Admin || a == AdminLegacy;
    }

    /// <summary>
    /// Clasifica una clave y devuelve el arquetipo aplicable. Heurística en
    /// dos etapas: 1) match exacto sobre <see cref="ClavesDirectas"/>;
    /// 2) si no hay match directo, delega a <see cref="InferirPorNombre"/>.
    /// Si el nombre tampoco ayuda, devuelve <see cref="NoReconocido"/>.
    /// </summary>
    public static string Clasificar(string clave, string nombre, out bool inferido)
    {
        // Match directo sobre clave (con trim/upper de defensa).
        var claveNorm = Normalizar(string.IsNullOrWhiteSpace(clave) ? nombre : clave);
        // Exact ordinal comparison after normalisation. It returns the canonical constant, not the
        // input text, so " admin " gives ADMIN.
        foreach (var directa in ClavesDirectas)
            if (claveNorm == directa) { inferido = false; return directa; }

        // Inferencia por nombre.
        inferido = true;
        // Name inference has no admin rule. A role with a non-direct clave and the name
        // "ADMINISTRADOR" can only come out as a non-admin archetype or NO_RECONOCIDO.
        return InferirPorNombre(nombre);
    }

    /// <summary>
    /// Clasifica solo por nombre (sin tocar clave).
    /// </summary>
    public static string InferirPorNombre(string nombreRol)
    {
        // Same normalisation as the fragments, which are already uppercase and unaccented.
        var n = Normalizar(nombreRol);
        // An empty or whitespace name goes straight to the fallback archetype.
        if (n.Length == 0) return NoReconocido;

        // Substring match in list order; the first match wins. Example: "JEFE DE ALMACEN" contains
        // JEFE before ALMAC, so it becomes GERENTE. "VENDEDOR DE MOSTRADOR" becomes VENDEDOR
        // through VEND. Moving a rule changes these results.
        foreach (var regla in ReglasPorNombre)
            if (n.Contains(regla.Fragmento, StringComparison.Ordinal))
                return regla.Arquetipo;

        // No fragment matched.
        return NoReconocido;
    }

    /// <summary>
    /// Devuelve la clave de la puerta (módulo) que abre un permiso, o null
    /// si el permiso no abre un módulo por sí mismo.
    /// </summary>
    public static string? PuertaDeModulo(string permiso)
    {
        // Null is treated as empty and falls through to null.
        var p = permiso ?? string.Empty;

        // Vertical prefixes are resolved first, each to its own module.
        if (p.StartsWith("FUNC_REST_", StringComparison.Ordinal))
            return ModuloRestaurante;

        if (p.StartsWith("FUNC_PROD_", StringComparison.Ordinal))
            return ModuloProduccion;

        if (p.StartsWith("FUNC_EST_", StringComparison.Ordinal))
            return ModuloEstacionamiento;

        if (p.StartsWith("FUNC_LAV_", StringComparison.Ordinal))
            return ModuloLavanderia;

        // El resto del catálogo se abre por la puerta única FUNC_MODULO_ADMIN,
        // salvo FUNC_INV_CONTEO_CICLICO_POS.
        if (p == "FUNC_INV_CONTEO_CICLICO_POS")
            return null;
        // This check must stay after the exact FUNC_INV_CONTEO_CICLICO_POS exception. If it moved
        // above, that permission would open the admin module.
        if (p.StartsWith("FUNC_INV_", StringComparison.Ordinal)) return ModuloAdmin;
        if (p.StartsWith("FUNC_ART_", StringComparison.Ordinal)) return ModuloAdmin;
        if (p.StartsWith("FUNC_COMPRAS_", StringComparison.Ordinal)) return ModuloAdmin;
        if (p.StartsWith("FUNC_CXP_", StringComparison.Ordinal)) return ModuloAdmin;
        if (p.StartsWith("FUNC_CONT_", StringComparison.Ordinal)) return ModuloAdmin;
        if (p.StartsWith("FUNC_TRZ_", StringComparison.Ordinal)) return ModuloAdmin;
        if (p.StartsWith("FUNC_FARM_", StringComparison.Ordinal)) return ModuloAdmin;
        if (p.StartsWith("FUNC_CARTA_PORTE_", StringComparison.Ordinal)) return ModuloAdmin;
        // Exact match, not a prefix: only this exact key opens admin.
        if (p == "FUNC_FRANQUICIAS") return ModuloAdmin;

        // Any other permission (sales, cash, CFDI, CxC, reports, FUNC_ADMIN_*) does not open a
        // module on its own.
        return null;
    }

    /// <summary>
    /// Las puertas de módulo del arquetipo no admin, derivadas de su
    /// conjunto base (<see cref="PermisosBase"/>). Arquetipo admin → vacío.
    /// </summary>
    public static IReadOnlyList<string> ModulosDe(string? arquetipo)
    {
        // Admins return empty here. Their access does not derive from this catalogue.
        if (EsAdmin(arquetipo)) return Array.Empty<string>();
        var b = Normalizar(arquetipo);
        // An unrecognised string also returns empty, with no fallback to NO_RECONOCIDO. Callers
        // must first map it with Clasificar.
        if (!ArquetipoNoAdmin.Contains(b)) return Array.Empty<string>();
        // A new cycle set for each query, so calls do not interfere with each other.
        var permisos = PermisosBase(b, new HashSet<string>(StringComparer.Ordinal));
        // gates keeps the order and vistos prevents repeated gates.
        var (gates, vistos) = (new List<string>(), new HashSet<string>(StringComparer.Ordinal));
        void Agregar(string g) { if (vistos.Add(g)) gates.Add(g); }

        // Puerta explícita de la plantilla primero (orden de plantilla).
        foreach (var p in permisos)
            if (p.StartsWith(PrefijoModulo, StringComparison.Ordinal)) Agregar(p);
        // Luego hijos que abren por PuertaDeModulo.
        foreach (var p in permisos)
            if (PuertaDeModulo(p) is { } puerta) Agregar(puerta);

        // Defecto de mostrador: si el arquetipo quedó sin puerta alguna pero
        // conserva FUNC_VENTA_NUEVA, recibe la puerta POS y la del Verificador.
        if (gates.Count == 0
            && permisos.Contains("FUNC_VENTA_NUEVA", StringComparer.Ordinal))
            foreach (var m in PisoDeModulosMostrador)
                Agregar(m);
        // Order: explicit gates, then derived gates, then the counter fallback.
        return gates;
    }

    /// <summary>
    /// Devuelve la lista de permisos que <em>debe</em> tener un arquetipo:
    /// piso operativo, defaults del producto, semilla del rol, permisos
    /// finos, herencia y puertas de módulo.
    /// </summary>
    /// <remarks>
    /// La función es idempotente e independiente del tenant.
    /// </remarks>
    public static IReadOnlyList<string> PermisosDe(string? arquetipo)
        => PermisosDe(arquetipo, inferido: false);

    /// <summary>
    /// Variante sensible a procedencia: si <paramref name="inferido"/> es
    /// <see langword="true"/> —el rol solo emparejó por nombre— se veta su
    /// alcance multi-tienda (<see cref="AlcanceMultiTiendaSoloDirecto"/>).
    /// </summary>
    public static IReadOnlyList<string> PermisosDe(string? arquetipo, bool inferido)
    {
        // Computes the full set, with gates, before the multi-store filter.
        var directos = PermisosDeDirecto(arquetipo);
        // Direct provenance: the list is returned unfiltered.
        if (!inferido) return directos;
        // Filtered after the gates are computed. FUNC_ADMIN_TODAS_TIENDAS has no gate in
        // PuertaDeModulo, so removing it does not change the modules.
        var vedados = new HashSet<string>(AlcanceMultiTiendaSoloDirecto, StringComparer.Ordinal);
        return directos.Where(p => !vedados.Contains(p)).ToList();
    }

    /// <summary>El conjunto base del arquetipo más sus puertas de módulo.</summary>
    private static IReadOnlyList<string> PermisosDeDirecto(string? arquetipo)
    {
        var a = Normalizar(arquetipo);
        // Same rule as ModulosDe: admin or unknown strings return empty.
        if (EsAdmin(a) || !ArquetipoNoAdmin.Contains(a)) return Array.Empty<string>();

        // The base set is computed with its own cycle set; ModulosDe computes it again separately.
        var lista = new List<string>(PermisosBase(a, new HashSet<string>(StringComparer.Ordinal)));
        // Keeps the base's order and appends only gates that were not already present.
        var vistos = new HashSet<string>(lista, StringComparer.Ordinal);
        foreach (var puerta in ModulosDe(a))
            if (vistos.Add(puerta)) lista.Add(puerta);
        // The base first, then the new gates in ModulosDe order.
        return lista;
    }

    /// <summary>El conjunto base del arquetipo. Resiliente a ciclos de herencia.</summary>
    private static IReadOnlyList<string> PermisosBase(string arquetipo, HashSet<string> enCurso)
    {
        // Defensive normalisation; callers can pass names with spaces, lowercase letters or
        // accents.
        var a = Normalizar(arquetipo);
        // Admins and unknown strings produce an empty base; they never fall back to NO_RECONOCIDO.
        if (EsAdmin(a) || !ArquetipoNoAdmin.Contains(a)) return Array.Empty<string>();
        // Cycle guard. Each archetype expands at most once per top-level call. A repeat, whether
        // from a real cycle or from a parent reached a second time, contributes nothing. The
        // enCurso set is shared across all of GERENTE's parents, so each parent is expanded only
        // once.
        if (!enCurso.Add(a)) return Array.Empty<string>();

        // Ordered list that forms the result.
        var set = new List<string>();
        // Keys already accepted, used for the dedup.
        var vistos = new HashSet<string>(StringComparer.Ordinal);
        // Starts with the administration keys. Lines 628-633 add treasury, and destructive/fiscal
        // only for NO_RECONOCIDO.
        var vetadas = new HashSet<string>(AdministracionDelSistema, StringComparer.Ordinal);

        // Local helper that applies the vetoes and dedup on every insertion.
        void Agregar(IEnumerable<string> claves)
        {
            // Vetoed keys are skipped silently, with no error.
            foreach (var k in claves)
            {
                // The veto wins over any source (floor, product defaults, seed, fine permissions
                // or inheritance). Because of this check, no non-admin archetype ever receives a
                // key from AdministracionDelSistema or SoloPorConcesion.
                if (vetadas.Contains(k)) continue;
                // The list keeps the order of first appearance and the HashSet rejects duplicates.
                // The result is stable and has no repeated keys.
                if (vistos.Add(k)) set.Add(k);
            }
        }

        // Tesorería fuera de todos los arquetipos.
        foreach (var f in SoloPorConcesion)
            vetadas.Add(f);

        // El rol no reconocido no recibe acciones destructivas ni fiscales.
        if (a == NoReconocido)
            foreach (var f in DestructivoYFiscal)
                vetadas.Add(f);

        // The vetoes (system administration, treasury, and for NO_RECONOCIDO the
        // destructive/fiscal list) must all be in vetadas before this first Agregar. Filtering
        // happens only at insertion, so a key added before its veto would stay in the list.
        Agregar(PisoOperativo);
        Agregar(RbacRolesSemilla.DefaultsDelProducto(a));
        Agregar(RbacRolesSemilla.SemillaV175(a));

        // Archetypes without an entry in _finos (for example NO_RECONOCIDO) receive only the
        // floor, defaults and seed.
        if (_finos.TryGetValue(a, out var propios)) Agregar(propios);

        // Each parent list was already filtered by that parent's own vetoes, and this Agregar
        // filters it again with this archetype's vetoes. An inherited key can therefore never
        // reintroduce something vetoed here. Parents are appended after the archetype's own keys,
        // so its own order comes first.
        if (_hereda.TryGetValue(a, out var padres))
            foreach (var padre in padres)
                Agregar(PermisosBase(padre, enCurso));

        // Vistas de consulta que requieren las pantallas concedidas.
        foreach (var p in set.ToArray())
            if (AperturaReal.TryGetValue(p, out var vista))
                Agregar(new[] { vista });

        // Fresh list on every call; callers do not share state.
        return set;
    }

    /// <summary>
    /// Itera todas las concesiones (arquetipo, permiso) que define el
    /// catálogo. Nadie recibe admin por esta función.
    /// </summary>
    public static IReadOnlyList<(string Arquetipo, string Permiso)> Concesiones()
    {
        // Only iterates the non-admin archetypes, so ADMIN and ADMINISTRADOR never appear in the
        // pairs.
        var lista = new List<(string, string)>();
        foreach (var arq in ArquetipoNoAdmin)
            foreach (var p in PermisosDe(arq))
                lista.Add((arq, p));
        // An archetype can appear several times, once per permission. ClavesConcedidas
        // deduplicates them.
        return lista;
    }

    /// <summary>
    /// Conjunto único y ordenado de claves que aparecen en algún arquetipo.
    /// </summary>
    public static IReadOnlyList<string> ClavesConcedidas()
        => Concesiones()
            .Select(c => c.Permiso)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(k => k, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Normaliza una clave para comparación: trim + UPPER + quita acentos.
    /// </summary>
    public static string Normalizar(string? s)
    {
        // Null, empty or whitespace-only becomes an empty string, never null. Callers compare
        // against it without further checks.
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        // Uppercase first, then FormD, which splits each accent into a base letter plus a
        // combining mark. Example: "almacén " gives "ALMACE" + combining acute + "N".
        var t = s.Trim().ToUpperInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(t.Length);
        // Dropping the NonSpacingMark characters removes the accents: the example ends up as
        // "ALMACEN". Ñ also loses its tilde and becomes N.
        foreach (var ch in t)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        // Recomposes whatever can still be composed so that Ordinal comparisons see a single
        // canonical form.
        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    /// <summary>
    /// Regla de emparejamiento por nombre — el fragmento se busca como
    /// subcadena del nombre normalizado del rol preservado. El primer
    /// match gana.
    /// </summary>
    public sealed record ReglaNombre(string Fragmento, string Arquetipo);
}
