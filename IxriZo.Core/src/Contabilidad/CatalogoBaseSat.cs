/*
 * Holds a chart of accounts as one static array of CuentaBase entries, built through short factory
 * helpers. Each entry pairs an internal code and a name with a debit or credit nature, an SAT
 * grouping code and, optionally, an operational role. At type initialization the array is built
 * first. It is then scanned twice to derive the title-account codes and the roles, both kept in
 * table order. Those two derived lists depend on Cuentas being declared above them, because static
 * initializers run in textual order. Nothing in the class changes the data after initialization.
 */
namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Catálogo de cuentas base embebido en código, clasificado contra el Anexo 24 con el código
/// agrupador del SAT. Tenerlo embebido es deliberado: viaja siempre con el programa, en cualquier
/// despliegue, sin dependencias de archivos externos.
/// </summary>
/// <remarks>
/// Sin jerarquía explícita entre cuentas: el código lleva en sí mismo el nivel ("101-01").
/// </remarks>
public static class CatalogoBaseSat
{
    // Abreviaturas de uso interno para acortar la tabla.
    private static CatalogoBaseSat.CuentaBase D(string c, string n, string a, string rol = null) => new(c, n, NaturalezaCuenta.Deudora, a, rol);
    /// <summary>
    /// Same as D but with Acreedora nature. The nature comes from which helper a row uses, not from
    /// the section the row sits in. For example, "402" sits among income yet uses D, so it is
    /// Deudora, while "503" sits among costs and uses A, so it is Acreedora.
    /// </summary>
    private static CatalogoBaseSat.CuentaBase A(string c, string n, string a, string rol = null) => new(c, n, NaturalezaCuenta.Acreedora, a, rol);
    /// <summary>
    /// Builds a title account: DeTitulo is true and Rol is always null, so title accounts never
    /// reach RolesCubiertos. In the table, "100", "500" and "600" use TD, and "200", "300" and
    /// "400" use TA.
    /// </summary>
    private static CatalogoBaseSat.CuentaBase TD(string c, string n, string a) => new(c, n, NaturalezaCuenta.Deudora, a, null, true);
    /// <summary>
    /// The title helpers take no role argument at all, so a title account cannot be given a role
    /// through them.
    /// </summary>
    private static CatalogoBaseSat.CuentaBase TA(string c, string n, string a) => new(c, n, NaturalezaCuenta.Acreedora, a, null, true);

    /// <summary>
    /// Walks Cuentas in table order and keeps the Codigo of each entry flagged DeTitulo, which here
    /// yields "100", "200", "300", "400", "500", "600". It runs once, from the DeTitulo
    /// initializer. If it ran before Cuentas was assigned, the foreach would throw a
    /// NullReferenceException, which would surface as a TypeInitializationException for the whole
    /// class.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<string> ObtenerDeTitulo()
    {
        // A fresh list built on every call; callers see it only through IReadOnlyList.
        var codigos = new System.Collections.Generic.List<string>();
        // Only the flag counts, not the shape of the code. "101" has a three-digit code like the
        // title accounts, but D leaves DeTitulo false, so it is not collected.
        foreach (var cuenta in Cuentas)
            if (cuenta.DeTitulo) codigos.Add(cuenta.Codigo);
        // If no entry were flagged, this returns an empty list rather than throwing.
        return codigos;
    }

    /// <summary>
    /// Collects each non-blank Rol in table order, skipping title accounts and rows built without a
    /// role, such as "208-04-000" and "301-01-000". Nothing removes repeats: a role given to two
    /// accounts would appear twice, so callers that need a set must make it distinct themselves.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<string> ObtenerRoles()
    {
        // Sized by growth rather than by Cuentas.Count, since the number of roles is only known
        // after the scan.
        var roles = new System.Collections.Generic.List<string>();
        // IsNullOrWhiteSpace treats null, empty and whitespace-only roles alike, so a role of " "
        // is dropped. The ! only quiets nullable analysis after that check.
        foreach (var cuenta in Cuentas)
            if (!string.IsNullOrWhiteSpace(cuenta.Rol)) roles.Add(cuenta.Rol!);
        // The result preserves plan order, so an index here matches the relative position of the
        // role's account in Cuentas.
        return roles;
    }

    /// <summary>
    /// A readonly record struct, so two entries compare equal when all six fields match. Codigo is
    /// the internal code, while Agrupador is the SAT grouping code, and the two can start with
    /// different numbers: "106" groups under "107", "403" under "704", and "602" under "701".
    /// DeTitulo defaults to false, so only rows built with TD or TA carry true.
    /// </summary>
    public readonly record struct CuentaBase(
        string Codigo,
        string Nombre,
        NaturalezaCuenta Naturaleza,
        string Agrupador,
        string? Rol,
        bool DeTitulo = false);

    /// <summary>
    /// Plan completo siguiendo el Anexo 24: catálogo base y adicionales, sin omitir cuentas
    /// obligatorias del SAT aunque el negocio actualmente no las use. Los roles conservan las
    /// decisiones operativas del POS.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<CatalogoBaseSat.CuentaBase> Cuentas { get; } = new CuentaBase[]
    {
        TD("100", "Activo", "100"),
        D("101", "Caja", "101"),
        D("101-01", "Caja", "101.01"),
        D("101-01-000", "Caja general", "101.01", "CAJA"),
        D("101-02", "Bóveda", "101.01"),
        D("101-02-000", "Bóveda / caja fuerte", "101.01", "BOVEDA"),
        D("102", "Bancos", "102"),
        D("102-01", "Bancos nacionales", "102.01"),
        D("102-01-000", "Banco (cuenta principal)", "102.01", "BANCOS"),
        D("105", "Clientes", "105"),
        D("105-01", "Clientes nacionales", "105.01"),
        D("105-01-000", "Clientes", "105.01", "CLIENTES"),
        D("106", "Deudores diversos", "107"),
        D("106-01", "Deudores diversos", "107.05"),
        D("106-01-000", "Deudores por terminal bancaria (TPV)", "107.05", "TPV_POR_COBRAR"),
        D("106-02", "Plataformas externas", "107.05"),
        D("106-02-000", "Plataforma externa por cobrar", "107.05", "PLATAFORMA_EXTERNA"),
        D("106-03", "Otros deudores", "107.05"),
        D("106-03-000", "Otros cargos a clientes y proveedores", "107.05", "OTROS_CARGOS"),
        D("106-04", "Deudores por venta de activo fijo", "107.05"),
        D("106-04-000", "Deudores por venta de activo fijo", "107.05", "DEUDORES_ACTIVO_FIJO"),
        D("106-05", "Deudores partes relacionadas", "107.03"),
        D("106-05-000", "Deudores partes relacionadas (otra razón social)", "107.03", "DEUDORES_PARTES_RELACIONADAS"),
        D("106-09", "Faltantes por aclarar", "107.01"),
        D("106-09-000", "Faltantes de caja por aclarar", "107.01", "FALTANTES_CAJA"),
        D("113", "Impuestos a favor", "113"),
        D("113-01", "ISR a favor", "113.02"),
        D("113-01-000", "ISR a favor del ejercicio", "113.02", "ISR_A_FAVOR"),
        D("114", "Pagos provisionales", "114"),
        D("114-01", "Pagos provisionales de ISR", "114.01"),
        D("114-01-000", "Pagos provisionales de ISR", "114.01", "ISR_PAGOS_PROVISIONALES"),
        D("115", "Inventarios", "115"),
        D("115-01", "Mercancías", "115.01"),
        D("115-01-000", "Inventario de mercancías", "115.01", "INVENTARIOS"),
        D("115-06", "Mercancías en poder de terceros", "115.06"),
        D("115-06-000", "Mercancías en poder de terceros", "115.06", "MERCANCIAS_EN_TERCEROS"),
        D("118", "Impuestos acreditables", "118"),
        D("118-01", "IVA acreditable pagado", "118.01"),
        D("118-01-000", "IVA acreditable pagado", "118.01", "IVA_ACREDITABLE"),
        D("118-02", "IVA acreditable de importación pagado", "118.02"),
        D("118-02-000", "IVA acreditable de importación pagado", "118.02", "IVA_ACREDITABLE_IMPORTACION"),
        D("119", "Impuestos acreditables por pagar", "119"),
        D("119-01", "IVA pendiente de pago", "119.01"),
        D("119-01-000", "IVA pendiente de acreditar", "119.01", "IVA_PENDIENTE_ACREDITAR"),
        D("120", "Anticipo a proveedores", "120"),
        D("120-01", "Anticipo a proveedores nacional", "120.01"),
        D("120-01-000", "Saldo de recargas y pago de servicios con el proveedor", "120.01", "SALDO_RECARGAS"),

        TA("200", "Pasivo", "200"),
        A("201", "Proveedores", "201"),
        A("201-01", "Proveedores nacionales", "201.01"),
        A("201-01-000", "Proveedores", "201.01", "PROVEEDORES"),
        A("201-02", "Retenciones por efectuar al pagar", "201.01"),
        A("201-02-000", "Retenciones por efectuar al pagar", "201.01", "RETENCIONES_POR_EFECTUAR"),
        A("205", "Acreedores diversos", "205"),
        A("205-01", "Acreedores diversos", "205.06"),
        A("205-01-000", "Otros abonos a clientes y proveedores", "205.06", "OTROS_ABONOS"),
        A("205-02", "Sobrantes de caja por aclarar", "205.06"),
        A("205-02-000", "Sobrantes de caja por aclarar", "205.06", "SOBRANTES_POR_ACLARAR"),
        A("205-04", "Acreedores partes relacionadas", "205.04"),
        A("205-04-000", "Acreedores partes relacionadas (otra razón social)", "205.04", "ACREEDORES_PARTES_RELACIONADAS"),
        A("206", "Anticipo de cliente", "206"),
        A("206-01", "Anticipo de cliente nacional", "206.01"),
        A("206-01-000", "Anticipos de clientes", "206.01", "ANTICIPOS_CLIENTES"),
        A("208", "Impuestos trasladados", "208"),
        A("208-01", "IVA trasladado cobrado", "208.01"),
        A("208-01-000", "IVA trasladado 16%", "208.01", "IVA_TRASLADADO_16"),
        A("208-02", "IVA trasladado cobrado 8%", "208.01"),
        A("208-02-000", "IVA trasladado 8%", "208.01", "IVA_TRASLADADO_8"),
        A("208-03", "IVA trasladado cobrado 0%", "208.01"),
        A("208-03-000", "IVA trasladado 0%", "208.01", "IVA_TRASLADADO_0"),
        A("208-04", "IEPS trasladado cobrado", "208.02"),
        A("208-04-000", "IEPS trasladado", "208.02"),
        A("209", "Impuestos trasladados no cobrados", "209"),
        A("209-02", "IVA trasladado no cobrado", "209.01"),
        A("209-02-000", "IVA trasladado no cobrado 16%", "209.01", "IVA_NO_COBRADO_16"),
        A("209-03", "IVA trasladado no cobrado 8%", "209.01"),
        A("209-03-000", "IVA trasladado no cobrado 8%", "209.01", "IVA_NO_COBRADO_8"),
        A("210", "Provisión de sueldos y salarios por pagar", "210"),
        A("210-01", "Provisión de aguinaldo por pagar", "210.03"),
        A("210-01-000", "Provisión de aguinaldo por pagar", "210.03", "NOMINA_PROVISION_AGUINALDO"),
        A("210-02", "Provisión de vacaciones por pagar", "210.02"),
        A("210-02-000", "Provisión de vacaciones por pagar", "210.02", "NOMINA_PROVISION_VACACIONES"),
        A("210-03", "Provisión de prima vacacional por pagar", "210.02"),
        A("210-03-000", "Provisión de prima vacacional por pagar", "210.02", "NOMINA_PROVISION_PRIMA_VACACIONAL"),
        A("211", "Provisión de contribuciones de seguridad social por pagar", "211"),
        A("211-01", "Provisión de IMSS patronal por pagar", "211.01"),
        A("211-01-000", "Cuotas patronales al IMSS por pagar", "211.01", "NOMINA_IMSS_POR_PAGAR"),
        A("211-02", "Provisión de SAR por pagar", "211.02"),
        A("211-02-000", "Aportaciones al SAR por pagar (retiro, cesantía y vejez)", "211.02", "NOMINA_SAR_POR_PAGAR"),
        A("211-03", "Provisión de INFONAVIT por pagar", "211.03"),
        A("211-03-000", "Aportaciones al INFONAVIT por pagar", "211.03", "NOMINA_INFONAVIT_POR_PAGAR"),
        A("212", "Provisión de impuesto estatal sobre nómina por pagar", "212"),
        A("212-01", "Provisión de impuesto estatal sobre nómina por pagar", "212.01"),
        A("212-01-000", "Impuesto estatal sobre nóminas por pagar", "212.01", "NOMINA_ISN_POR_PAGAR"),
        A("213", "Impuestos y derechos por pagar", "213"),
        A("213-03", "ISR por pagar", "213.03"),
        A("213-03-000", "ISR por pagar", "213.03", "ISR_POR_PAGAR"),
        A("216", "Impuestos retenidos", "216"),
        A("216-03", "Impuestos retenidos de ISR por arrendamiento", "216.03"),
        A("216-03-000", "ISR retenido por arrendamiento", "216.03", "ISR_RETENIDO_ARRENDAMIENTO"),
        A("216-04", "Impuestos retenidos de ISR por servicios profesionales", "216.04"),
        A("216-04-000", "ISR retenido por servicios profesionales", "216.04", "ISR_RETENIDO_HONORARIOS"),
        A("216-10", "Impuestos retenidos de IVA", "216.10"),
        A("216-10-000", "IVA retenido por pagar", "216.10", "IVA_RETENIDO"),
        A("216-12", "Otros impuestos retenidos", "216.12"),
        A("216-12-000", "ISR retenido por otros pagos", "216.12", "ISR_RETENIDO_OTROS"),
        A("216-12-001", "Impuestos locales retenidos por pagar", "216.12", "IMPUESTOS_LOCALES_RETENIDOS"),
        A("218", "Otros pasivos a corto plazo", "218"),
        A("218-01", "Monedero y vales de clientes", "218.01"),
        A("218-01-000", "Monedero y vales de clientes", "218.01", "MONEDERO_CLIENTES"),
        A("218-02", "Puntos de lealtad por redimir", "218.01"),
        A("218-02-000", "Puntos de lealtad por redimir", "218.01", "PUNTOS_POR_REDIMIR"),
        A("218-03", "Propinas por pagar al personal", "218.01"),
        A("218-03-000", "Propinas por pagar al personal", "218.01", "PROPINAS_POR_PAGAR"),

        TA("300", "Capital contable", "300"),
        A("301", "Capital social", "301"),
        A("301-01", "Capital social", "301.01"),
        A("301-01-000", "Capital social", "301.01"),
        A("304", "Resultado de ejercicios anteriores", "304"),
        A("304-01", "Resultado de ejercicios anteriores", "304.01"),
        A("304-01-000", "Saldos iniciales de clientes y proveedores", "304.01", "SALDOS_INICIALES"),
        A("305", "Resultado del ejercicio", "305"),
        A("305-01", "Resultado del ejercicio", "305.01"),
        // La contrapartida del cierre de ejercicio. Nombre del Anexo 24.
        A("305-01-000", "Resultado del ejercicio", "305.01", "RESULTADO_EJERCICIO"),

        TA("400", "Ingresos", "400"),
        A("401", "Ventas y/o servicios gravados", "401"),
        A("401-01", "Ventas nacionales", "401.01"),
        A("401-01-000", "Ventas", "401.01", "VENTAS"),
        A("401-02", "Puntos de lealtad caducados", "401.01"),
        A("401-02-000", "Puntos de lealtad caducados", "401.01", "PUNTOS_CADUCADOS"),
        A("401-03", "Ventas a tasa 0%", "401.04"),
        A("401-03-000", "Ventas a tasa 0%", "401.04", "VENTAS_TASA_0"),
        A("401-04", "Ventas exentas", "401.07"),
        A("401-04-000", "Ventas exentas", "401.07", "VENTAS_EXENTAS"),
        D("402", "Devoluciones, descuentos o bonificaciones", "402"),
        D("402-01", "Descuentos sobre ventas", "402.01"),
        D("402-01-000", "Descuentos sobre ventas", "402.01", "DESCUENTOS_VENTAS"),
        D("402-02", "Descuentos por canje de puntos", "402.01"),
        D("402-02-000", "Descuentos por canje de puntos", "402.01", "PUNTOS_CANJEADOS"),
        D("402-03", "Devoluciones y notas de crédito sobre ventas", "402.01"),
        D("402-03-000", "Devoluciones y notas de crédito sobre ventas", "402.01", "DEVOLUCIONES_VENTAS"),
        D("402-04", "Puntos de lealtad otorgados", "402.01"),
        D("402-04-000", "Puntos de lealtad otorgados", "402.01", "PUNTOS_OTORGADOS"),
        D("402-05", "Bonificaciones a clientes", "402.01"),
        D("402-05-000", "Bonificaciones a clientes (abonos en su estado de cuenta)", "402.01", "OTROS_ABONOS_CLIENTES"),
        D("402-06", "Devoluciones sobre ventas a tasa 0%", "402.02"),
        D("402-06-000", "Devoluciones y notas de crédito sobre ventas a tasa 0%", "402.02", "DEVOLUCIONES_VENTAS_TASA_0"),
        D("402-07", "Devoluciones sobre ventas exentas", "402.03"),
        D("402-07-000", "Devoluciones y notas de crédito sobre ventas exentas", "402.03", "DEVOLUCIONES_VENTAS_EXENTAS"),
        A("403", "Otros ingresos", "704"),
        A("403-01", "Otros ingresos", "704.23"),
        A("403-01-000", "Sobrantes de caja aclarados", "704.23", "SOBRANTES_CAJA"),
        A("403-02", "Ajustes por redondeo", "704.23"),
        A("403-02-000", "Ajuste por redondeo", "704.23", "AJUSTE_REDONDEO"),
        A("403-04", "Utilidad en venta de activo fijo", "704.09"),
        A("403-04-000", "Utilidad en venta de activo fijo", "704.09", "UTILIDAD_ACTIVO_FIJO"),
        A("403-05", "Cargos a clientes", "704.23"),
        A("403-05-000", "Cargos a clientes (intereses, comisiones)", "704.23", "OTROS_CARGOS_CLIENTES"),
        A("403-06", "Bonificaciones del proveedor de recargas", "704.23"),
        A("403-06-000", "Bonificaciones del proveedor de recargas", "704.23", "BONIFICACION_RECARGAS"),
        D("404", "Otros gastos", "703"),
        D("404-01", "Pérdida en venta o baja de activo fijo", "703.09"),
        D("404-01-000", "Pérdida en venta o baja de activo fijo", "703.09", "PERDIDA_ACTIVO_FIJO"),
        D("404-02", "Diferencias con el proveedor de recargas", "703.21"),
        D("404-02-000", "Diferencias con el proveedor de recargas", "703.21", "DIFERENCIA_RECARGAS"),
        A("405", "Productos financieros", "702"),
        A("405-01", "Utilidad cambiaria", "702.01"),
        A("405-01-000", "Utilidad cambiaria", "702.01", "UTILIDAD_CAMBIARIA"),

        TD("500", "Costos", "500"),
        D("501", "Costo de venta", "501"),
        D("501-01", "Costo de venta", "501.01"),
        D("501-01-000", "Costo de ventas", "501.01", "COSTO_VENTAS"),
        D("501-02", "Diferencias de inventario", "501.01"),
        D("501-02-000", "Diferencias de inventario (ajustes y conteos)", "501.01", "DIFERENCIAS_INVENTARIO"),
        D("501-03", "Mermas normales", "501.08"),
        D("501-03-000", "Mermas y desperdicios normales (parte del costo)", "501.08", "MERMAS_NORMALES"),
        A("503", "Devoluciones, descuentos o bonificaciones sobre compras", "503"),
        A("503-01", "Descuentos sobre compras", "503.01"),
        A("503-01-000", "Descuentos y bonificaciones sobre compras", "503.01", "DESCUENTOS_COMPRAS"),
        A("503-02", "Bonificaciones de proveedores", "503.01"),
        A("503-02-000", "Bonificaciones de proveedores (abonos en su estado de cuenta)", "503.01", "OTROS_ABONOS_PROVEEDORES"),

        TD("600", "Gastos", "600"),
        D("601", "Gastos generales", "601"),
        D("601-01", "Gastos generales", "601.84"),
        D("601-01-000", "Gastos generales", "601.84", "GASTOS"),
        D("601-02", "Mermas y desperdicios", "601.84"),
        D("601-02-000", "Mermas y desperdicios", "601.84", "MERMAS"),
        D("601-03", "Cargos de proveedores", "601.84"),
        D("601-03-000", "Cargos de proveedores (notas de débito)", "601.84", "OTROS_CARGOS_PROVEEDORES"),
        D("601-04", "Aguinaldo", "601.12"),
        D("601-04-000", "Aguinaldo", "601.12", "NOMINA_AGUINALDO"),
        D("601-05", "Vacaciones", "601.06"),
        D("601-05-000", "Vacaciones", "601.06", "NOMINA_VACACIONES"),
        D("601-06", "Prima vacacional", "601.07"),
        D("601-06-000", "Prima vacacional", "601.07", "NOMINA_PRIMA_VACACIONAL"),
        D("601-07", "Cuotas al IMSS", "601.26"),
        D("601-07-000", "Cuotas patronales al IMSS", "601.26", "NOMINA_IMSS_PATRONAL"),
        D("601-08", "Aportaciones al INFONAVIT", "601.27"),
        D("601-08-000", "Aportaciones patronales al INFONAVIT", "601.27", "NOMINA_INFONAVIT"),
        D("601-09", "Aportaciones al SAR", "601.28"),
        D("601-09-000", "Aportaciones patronales al SAR (retiro, cesantía y vejez)", "601.28", "NOMINA_SAR"),
        D("601-10", "Impuesto estatal sobre nóminas", "601.29"),
        D("601-10-000", "Impuesto estatal sobre nóminas", "601.29", "NOMINA_ISN"),
        D("601-11", "IVA no acreditable", "601.84"),
        D("601-11-000", "IVA no acreditable", "601.84", "IVA_NO_ACREDITABLE"),
        D("602", "Gastos financieros", "701"),
        D("602-01", "Comisiones bancarias", "701.10"),
        D("602-01-000", "Comisiones bancarias y de terminal", "701.10", "COMISIONES_BANCARIAS"),
        D("602-02", "Pérdida cambiaria", "701.01"),
        D("602-02-000", "Pérdida cambiaria", "701.01", "PERDIDA_CAMBIARIA"),
        D("603", "Impuestos a la utilidad", "611"),
        D("603-01", "Impuesto sobre la renta", "611.01"),
        D("603-01-000", "ISR del ejercicio", "611.01", "ISR_DEL_EJERCICIO")
    };

    /// <summary>Códigos de las cuentas de título, que no aceptan movimiento.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> DeTitulo { get; } = ObtenerDeTitulo();

    /// <summary>
    /// Roles asignados a alguna cuenta del catálogo, en el orden del plan.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> RolesCubiertos { get; } = ObtenerRoles();
}
