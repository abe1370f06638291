using System.Collections.Generic;

namespace IxriZo.Contabilidad;

/// <summary>
/// Roles de cuenta del plan contable a los que las partidas del ERP se liquidan.
///
/// Un <b>rol</b> es el papel que una cuenta del plan cumple al asentarse en las pólizas: el
/// efectivo en caja, el ingreso por ventas, el IVA trasladado… Ponerle el rol a una cuenta le
/// dice al sistema <i>a dónde mandar</i> cada movimiento.
/// </summary>
public static class RolesCuenta
{
    /// <summary>
    /// The catch-all sales role. Sales at 0 % and exempt sales also land here when VentasTasa0 or
    /// VentasExentas has no account, and discounts are netted against it when DescuentosVentas has
    /// none, as the descriptions in Fijos state.
    /// </summary>
    public const string Ventas = "VENTAS";

    /// <summary>Ventas gravadas a la tasa 0 % — opcional; sin ella van a <see cref="Ventas"/>.</summary>
    public const string VentasTasa0 = "VENTAS_TASA_0";

    /// <summary>Ventas exentas de IVA — opcional; sin ella van a <see cref="Ventas"/>.</summary>
    public const string VentasExentas = "VENTAS_EXENTAS";

    /// <summary>Descuentos sobre ventas — cuenta derivada que resta, opcional.</summary>
    public const string DescuentosVentas = "DESCUENTOS_VENTAS";

    /// <summary>Devoluciones y notas de crédito sobre ventas — la mercancía que el cliente regresa y sus notas de crédito; sin ella no se contabilizan.</summary>
    public const string DevolucionesVentas = "DEVOLUCIONES_VENTAS";

    /// <summary>Devoluciones y notas de crédito sobre ventas gravadas al 0 %. Sin ella, a la de <see cref="DevolucionesVentas"/>.</summary>
    public const string DevolucionesVentasTasa0 = "DEVOLUCIONES_VENTAS_TASA_0";

    /// <summary>Devoluciones y notas de crédito sobre ventas exentas de IVA. Sin ella, a la de <see cref="DevolucionesVentas"/>.</summary>
    public const string DevolucionesVentasExentas = "DEVOLUCIONES_VENTAS_EXENTAS";

    /// <summary>
    /// Cash received at the register. The vault role (Boveda) is separate, and without it the float
    /// and withdrawals leave no entry.
    /// </summary>
    public const string Caja = "CAJA";
    /// <summary>
    /// Transfers and deposits. Card sales do not come here directly; they go through TpvPorCobrar
    /// until the bank pays out, net of its fee.
    /// </summary>
    public const string Bancos = "BANCOS";

    /// <summary>Ventas pagadas con tarjeta en terminal bancaria: el banco deposita después y
    /// descuenta su comisión (<see cref="ComisionesBancarias"/>), así que entran aquí primero.</summary>
    public const string TpvPorCobrar = "TPV_POR_COBRAR";
    /// <summary>
    /// Credit sales and their collection. The fixed asset buyer who owes money is tracked in
    /// DeudoresActivoFijo, not here.
    /// </summary>
    public const string Clientes = "CLIENTES";

    /// <summary>Plataforma externa por cobrar (el saldo de la plataforma).</summary>
    public const string PlataformaExterna = "PLATAFORMA_EXTERNA";
    /// <summary>
    /// A liability that is cancelled when the advance is applied to a sale or a collection,
    /// according to its description in Fijos.
    /// </summary>
    public const string AnticiposClientes = "ANTICIPOS_CLIENTES";
    /// <summary>
    /// A liability that is cancelled when the customer pays with the wallet balance or with a
    /// voucher.
    /// </summary>
    public const string MonederoClientes = "MONEDERO_CLIENTES";
    /// <summary>
    /// Used only with the factory default loyalty method, "descuento al canjear". The three PUNTOS
    /// roles that follow apply only to the "pasivo al otorgar" method, so a given setup uses one
    /// group or the other.
    /// </summary>
    public const string PuntosCanjeados = "PUNTOS_CANJEADOS";

    /// <summary>Puntos de lealtad por redimir — pasivo del programa de puntos; SOLO con el método «Pasivo al otorgar».</summary>
    public const string PuntosPorRedimir = "PUNTOS_POR_REDIMIR";

    /// <summary>Puntos de lealtad otorgados — contra-cuenta de ventas; SOLO con el método «Pasivo al otorgar».</summary>
    public const string PuntosOtorgados = "PUNTOS_OTORGADOS";

    /// <summary>Puntos de lealtad caducados — otros ingresos; SOLO con el método «Pasivo al otorgar».</summary>
    public const string PuntosCaducados = "PUNTOS_CADUCADOS";

    /// <summary>Utilidad en venta de activos fijos — lo cobrado por encima de su valor en libros.</summary>
    public const string UtilidadActivoFijo = "UTILIDAD_ACTIVO_FIJO";

    /// <summary>Pérdida en venta o baja de activos fijos — su valor en libros que no se recuperó.</summary>
    public const string PerdidaActivoFijo = "PERDIDA_ACTIVO_FIJO";

    /// <summary>Deudores por venta de activos fijos — lo que el comprador queda a deber de un bien vendido a crédito.</summary>
    public const string DeudoresActivoFijo = "DEUDORES_ACTIVO_FIJO";

    /// <summary>Ajuste por redondeo de centavos; derivada, opcional.</summary>
    public const string AjusteRedondeo = "AJUSTE_REDONDEO";

    /// <summary>Saldo de recargas y pago de servicios con el proveedor — un activo que la recarga
    /// vendida consume; <see cref="Ventas"/> solo recibe la comisión.</summary>
    public const string SaldoRecargas = "SALDO_RECARGAS";

    /// <summary>Bonificaciones del proveedor de recargas — el ajuste a favor que propone la
    /// conciliación del saldo. Derivada, opcional.</summary>
    public const string BonificacionRecargas = "BONIFICACION_RECARGAS";

    /// <summary>Diferencias con el proveedor de recargas — el ajuste en contra
    /// que propone la conciliación del saldo, para cuadrarlo. Derivada, opcional.</summary>
    public const string DiferenciaRecargas = "DIFERENCIA_RECARGAS";

    /// <summary>Propinas por pagar al personal — la propina cobrada con cada ticket, hasta que se
    /// reparte en efectivo.</summary>
    public const string PropinasPorPagar = "PROPINAS_POR_PAGAR";

    /// <summary>Comisiones bancarias — la comisión de la terminal al liquidar su venta
    /// (<see cref="TpvPorCobrar"/>) y los cargos del banco al conciliar el estado de cuenta.</summary>
    public const string ComisionesBancarias = "COMISIONES_BANCARIAS";

    /// <summary>Utilidad cambiaria — lo que una compra en otra moneda costó de menos al pagarla o
    /// al revaluarla al cierre del mes.</summary>
    public const string UtilidadCambiaria = "UTILIDAD_CAMBIARIA";

    /// <summary>Pérdida cambiaria — lo que una compra en otra moneda costó de más al pagarla o al
    /// revaluarla al cierre del mes.</summary>
    public const string PerdidaCambiaria = "PERDIDA_CAMBIARIA";

    /// <summary>
    /// The cost side of a sale. Normal shrinkage (MermasNormales) is also treated as part of cost,
    /// and other shrinkage goes to Mermas as an expense.
    /// </summary>
    public const string CostoDeVentas = "COSTO_VENTAS";
    /// <summary>
    /// Goods held in the warehouse. Goods shipped on consignment to a franchise move to
    /// MercanciasEnTerceros at cost until they are sold.
    /// </summary>
    public const string Inventarios = "INVENTARIOS";

    /// <summary>Mercancía en poder de terceros — lo embarcado a una franquicia en consignación,
    /// al costo, hasta que la vende.</summary>
    public const string MercanciasEnTerceros = "MERCANCIAS_EN_TERCEROS";

    /// <summary>Mermas y desperdicios — gasto por mercancía que sale sin venderse: merma,
    /// desperdicio, y el platillo preparado que se canceló.</summary>
    public const string Mermas = "MERMAS";

    /// <summary>Mermas y desperdicios normales — parte del costo; solo las salidas declaradas
    /// normales (Configuración → Movimientos) llegan aquí.</summary>
    public const string MermasNormales = "MERMAS_NORMALES";

    /// <summary>Diferencias de inventario — lo que los ajustes y el conteo físico corrigen: el
    /// faltante carga y el sobrante abona.</summary>
    public const string DiferenciasInventario = "DIFERENCIAS_INVENTARIO";

    /// <summary>Descuentos y bonificaciones sobre compras — la nota de crédito del proveedor sin
    /// mercancía (descuento, ajuste).</summary>
    public const string DescuentosCompras = "DESCUENTOS_COMPRAS";

    /// <summary>Bóveda / caja fuerte — opcional: sin ella el fondo fijo y los retiros NO dejan
    /// asiento.</summary>
    public const string Boveda = "BOVEDA";

    /// <summary>Sobrantes de caja por aclarar — pasivo: el sobrante del arqueo se queda aquí
    /// mientras el supervisor lo aclara. Opcional; sin ella el
    /// sobrante del arqueo va directo a <see cref="SobrantesDeCaja"/>.</summary>
    public const string SobrantesPorAclarar = "SOBRANTES_POR_ACLARAR";

    /// <summary>Sobrantes de caja aclarados — otros productos.</summary>
    public const string SobrantesDeCaja = "SOBRANTES_CAJA";

    /// <summary>Faltantes de caja por aclarar — opcional; no es un gasto.</summary>
    public const string FaltantesDeCaja = "FALTANTES_CAJA";
    /// <summary>
    /// The default expense role. Its description in Fijos says an expense category can carry its
    /// own account, and that account takes precedence over this one.
    /// </summary>
    public const string Gastos = "GASTOS";
    /// <summary>
    /// Payables for purchases. Bought-on-credit VAT sits in IvaPendienteAcreditar until payment,
    /// and withholdings on credit expenses wait in RetencionesPorEfectuar.
    /// </summary>
    public const string Proveedores = "PROVEEDORES";
    /// <summary>
    /// Optional. Without it, a deductible expense is posted in full to expenses, with no VAT split,
    /// as its description in Fijos says.
    /// </summary>
    public const string IvaAcreditable = "IVA_ACREDITABLE";

    /// <summary>IVA pendiente de acreditar — el IVA de lo comprado a crédito, que pasa a IVA
    /// acreditable al PAGAR.</summary>
    public const string IvaPendienteAcreditar = "IVA_PENDIENTE_ACREDITAR";

    /// <summary>IVA no acreditable — el IVA de una compra que la proporción del mes no deja
    /// acreditar (art. 5 LIVA) y el de los gastos de uso exclusivo en actividades exentas o no
    /// objeto.</summary>
    public const string IvaNoAcreditable = "IVA_NO_ACREDITABLE";

    /// <summary>IVA retenido por pagar — lo que se le retuvo a un proveedor en un gasto pagado;
    /// se entera en la declaración mensual.</summary>
    public const string IvaRetenido = "IVA_RETENIDO";

    /// <summary>ISR retenido por servicios profesionales — pasivo hasta enterarlo: el de un gasto
    /// pagado de honorarios.</summary>
    public const string IsrRetenidoHonorarios = "ISR_RETENIDO_HONORARIOS";

    /// <summary>ISR retenido por arrendamiento — pasivo hasta enterarlo: el de una renta pagada a
    /// una persona física.</summary>
    public const string IsrRetenidoArrendamiento = "ISR_RETENIDO_ARRENDAMIENTO";

    /// <summary>ISR retenido por otros pagos — pasivo hasta enterarlo: el ISR que se le retiene a un proveedor en un gasto pagado que no es de honorarios ni de arrendamiento (el 1.25 % del RESICO, el de intereses, el de plataformas).</summary>
    public const string IsrRetenidoOtros = "ISR_RETENIDO_OTROS";

    /// <summary>Impuestos locales retenidos por pagar — pasivo hasta enterarlo: los cedulares estatales y el 5 al millar, retenidos en un gasto pagado a un proveedor, se enteran a la tesorería local.</summary>
    public const string ImpuestosLocalesRetenidos = "IMPUESTOS_LOCALES_RETENIDOS";

    /// <summary>Retenciones por efectuar al pagar un documento a crédito — pasivo puente: lo que
    /// un gasto a crédito va a retener queda aquí hasta que se paga, y la póliza del pago lo pasa
    /// al 216 en proporción a lo pagado.</summary>
    public const string RetencionesPorEfectuar = "RETENCIONES_POR_EFECTUAR";

    /// <summary>Deudores partes relacionadas — lo que otra razón social de la base le debe a ésta
    /// por un pago, un cobro o mercancía que cruzó los dos libros.</summary>
    public const string DeudoresPartesRelacionadas = "DEUDORES_PARTES_RELACIONADAS";

    /// <summary>Acreedores partes relacionadas — lo que ésta le debe a otra razón social de la base
    /// por un pago, un cobro o mercancía que cruzó los dos libros.</summary>
    public const string AcreedoresPartesRelacionadas = "ACREEDORES_PARTES_RELACIONADAS";

    /// <summary>Pagos provisionales de ISR — activo: el ISR que se paga cada mes anticipando el anual; se acredita con el del ejercicio al cierre.</summary>
    public const string IsrPagosProvisionales = "ISR_PAGOS_PROVISIONALES";

    /// <summary>ISR por pagar — el pago provisional del mes hasta que se paga con la
    /// declaración.</summary>
    public const string IsrPorPagar = "ISR_POR_PAGAR";

    /// <summary>ISR del ejercicio — el impuesto del cálculo anual contra el que se acreditan los pagos provisionales.</summary>
    public const string IsrDelEjercicio = "ISR_DEL_EJERCICIO";

    /// <summary>ISR a favor — lo que el cálculo anual deja a favor cuando lo pagado provisionalmente supera al ISR del ejercicio.</summary>
    public const string IsrAFavor = "ISR_A_FAVOR";

    /// <summary>IVA acreditable de importación pagado — el que se pagó en la aduana con el
    /// pedimento de una compra importada.</summary>
    public const string IvaAcreditableImportacion = "IVA_ACREDITABLE_IMPORTACION";

    /// <summary>IEPS acreditable — opcional: sin ella el IEPS pagado es costo y entra al
    /// inventario.</summary>
    public const string IepsAcreditable = "IEPS_ACREDITABLE";

    /// <summary>Saldos iniciales — la contrapartida del saldo con que entran los clientes, los
    /// proveedores y la existencia al sistema (saldo inicial de un artículo y carga masiva).</summary>
    public const string SaldosIniciales = "SALDOS_INICIALES";

    /// <summary>Otros cargos del estado de cuenta (deudores diversos) — opcional: sin ella esos
    /// movimientos se descartan.</summary>
    public const string OtrosCargos = "OTROS_CARGOS";
    /// <summary>
    /// Optional, like OtrosCargos. Without it, those statement movements are discarded. It also
    /// serves as the fallback for OtrosAbonosClientes and OtrosAbonosProveedores when those have no
    /// account.
    /// </summary>
    public const string OtrosAbonos = "OTROS_ABONOS";

    /// <summary>Otros cargos a un cliente — los intereses o comisiones que se le cargan en su estado de cuenta: otros productos. Sin ella es la misma de otros cargos.</summary>
    public const string OtrosCargosClientes = "OTROS_CARGOS_CLIENTES";

    /// <summary>Bonificaciones a clientes — los abonos que se capturan a mano en el estado de cuenta de un cliente: resta a las ventas. Sin ella es la de otros abonos.</summary>
    public const string OtrosAbonosClientes = "OTROS_ABONOS_CLIENTES";

    /// <summary>Cargos de proveedores — las notas de débito o cargos que le hace a la empresa: intereses o fletes, gasto. Sin ella es la de otros cargos.</summary>
    public const string OtrosCargosProveedores = "OTROS_CARGOS_PROVEEDORES";

    /// <summary>Bonificaciones de proveedores — los abonos que se capturan a mano en el estado de cuenta de un proveedor: baja el costo. Sin ella es la de otros abonos.</summary>
    public const string OtrosAbonosProveedores = "OTROS_ABONOS_PROVEEDORES";

    /// <summary>Resultado del ejercicio — donde aterriza la utilidad o la pérdida al cerrar el período.</summary>
    public const string ResultadoEjercicio = "RESULTADO_EJERCICIO";

    /// <summary>Cuotas patronales al IMSS — gasto de la nómina, con su pasivo, en la póliza
    /// patronal del período.</summary>
    public const string NominaImssPatronal = "NOMINA_IMSS_PATRONAL";

    /// <summary>Cuotas patronales al IMSS por pagar — hasta que se paga el SUA.</summary>
    public const string NominaImssPorPagar = "NOMINA_IMSS_POR_PAGAR";

    /// <summary>Aportaciones patronales al SAR (retiro, cesantía y vejez) — gasto de la nómina,
    /// con su pasivo en la póliza patronal.</summary>
    public const string NominaSar = "NOMINA_SAR";

    /// <summary>Aportaciones al SAR por pagar — hasta que se paga el SUA.</summary>
    public const string NominaSarPorPagar = "NOMINA_SAR_POR_PAGAR";

    /// <summary>Aportación patronal al INFONAVIT (5 %) — gasto de la nómina, con su pasivo en la
    /// póliza patronal.</summary>
    public const string NominaInfonavit = "NOMINA_INFONAVIT";

    /// <summary>Aportaciones al INFONAVIT por pagar — hasta que se paga el SUA.</summary>
    public const string NominaInfonavitPorPagar = "NOMINA_INFONAVIT_POR_PAGAR";

    /// <summary>Impuesto estatal sobre nóminas — gasto, a la tasa del estado.</summary>
    public const string NominaIsn = "NOMINA_ISN";

    /// <summary>Impuesto estatal sobre nóminas por pagar — hasta su declaración mensual.</summary>
    public const string NominaIsnPorPagar = "NOMINA_ISN_POR_PAGAR";

    /// <summary>Aguinaldo — gasto que se provisiona período a período.</summary>
    public const string NominaAguinaldo = "NOMINA_AGUINALDO";

    /// <summary>Provisión de aguinaldo por pagar — se carga al pagar el aguinaldo.</summary>
    public const string NominaProvisionAguinaldo = "NOMINA_PROVISION_AGUINALDO";

    /// <summary>Vacaciones — gasto que se provisiona período a período.</summary>
    public const string NominaVacaciones = "NOMINA_VACACIONES";

    /// <summary>Provisión de vacaciones por pagar — se carga con los días de vacaciones gozados
    /// (incidencia «Vacaciones» de la nómina).</summary>
    public const string NominaProvisionVacaciones = "NOMINA_PROVISION_VACACIONES";

    /// <summary>Prima vacacional — gasto que se provisiona período a período.</summary>
    public const string NominaPrimaVacacional = "NOMINA_PRIMA_VACACIONAL";

    /// <summary>Provisión de prima vacacional por pagar — se carga al pagar la prima vacacional.</summary>
    public const string NominaProvisionPrimaVacacional = "NOMINA_PROVISION_PRIMA_VACACIONAL";

    // Las claves por tasa: IVA trasladado (ventas), IVA no cobrado (ventas a crédito sin
    // recibir el pago) e IEPS trasladado.

    /// <summary>Clave del IVA trasladado por su tasa: IVA_TRASLADADO_16, IVA_TRASLADADO_8,
    /// IVA_TRASLADADO_0. Las tasas con fracción llevan _ en lugar del punto.</summary>
    public static string IvaTrasladado(decimal tasa) => "IVA_TRASLADADO_" + Pct(tasa);

    /// <summary>La de IVA no cobrado (ventas a crédito) por tasa, IVA_NO_COBRADO_16.</summary>
    public static string IvaNoCobrado(decimal tasa) => "IVA_NO_COBRADO_" + Pct(tasa);

    /// <summary>La de IEPS trasladado por tasa (IEPS_TRASLADADO_160), en el mismo formato que el IVA.</summary>
    public static string IepsTrasladado(decimal tasa) => "IEPS_TRASLADADO_" + Pct(tasa);

    /// <summary>Tasa como porcentaje para el sufijo: entero, o con _ si trae fracción (el .NET
    /// sale con punto y las cuentas del sufijo no lo aceptan).</summary>
    private static string Pct(decimal tasa)
    {
        // The rate comes in as a fraction and is turned into a percent, so 0.16 gives 16, 0.08
        // gives 8 and an IEPS rate of 1.6 gives 160. Decimal equality ignores scale, so 16.00
        // still counts as whole and takes the integer branch.
        decimal p = tasa * 100m;
        // Whole percents go through int so the suffix is "16" and not "16.00". A value outside the
        // int range makes the cast throw OverflowException. Fractional percents are formatted with
        // at most two decimals, rounded, so 0.0265 gives "2_65" and 0.265 gives "26_5". Two rates
        // that differ only past the hundredth of a percent therefore produce the same key. A
        // negative rate keeps its sign, so -0.16 gives "-16". InvariantCulture pins the separator
        // to a point. Under a culture that uses a comma, the Replace would not find it and the
        // comma would stay in the key.
        return p == decimal.Truncate(p)
            ? ((int)p).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : p.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture).Replace('.', '_');
    }

    /// <summary>Roles fijos con su descripción. Los de IVA por tasa no van aquí — se derivan.</summary>
    public static IReadOnlyList<(string Clave, string Descripcion)> Fijos { get; } =
    [
        (Ventas, "Ventas (ingreso) — las gravadas a la tasa general; y todas, si no hay cuenta para las de 0 % y exentas"),
        (VentasTasa0, "Ventas gravadas al 0 % — opcional; sin ella van a Ventas"),
        (VentasExentas, "Ventas exentas — opcional; sin ella van a Ventas"),
        (DescuentosVentas, "Descuentos sobre ventas — opcional; sin ella el descuento se netea contra Ventas"),
        (DevolucionesVentas, "Devoluciones y notas de crédito sobre ventas — la mercancía que el cliente regresa y sus notas de crédito; sin ella no se contabilizan"),
        (DevolucionesVentasTasa0, "Devoluciones y notas de crédito sobre ventas al 0 % — opcional; sin ella, a la de devoluciones"),
        (DevolucionesVentasExentas, "Devoluciones y notas de crédito sobre ventas exentas — opcional; sin ella, a la de devoluciones"),
        (Caja, "Caja y efectivo"),
        (Bancos, "Bancos (transferencias y depósitos)"),
        (TpvPorCobrar, "Deudores por terminal bancaria — el banco deposita después y menos comisión"),
        (Clientes, "Clientes (ventas a crédito y su cobranza)"),
        (PlataformaExterna, "Plataforma externa por cobrar (saldo Vantoro)"),
        (AnticiposClientes, "Anticipos de clientes — el pasivo que se cancela al aplicar el anticipo en una venta o en un cobro"),
        (MonederoClientes, "Monedero y vales de clientes — el pasivo que se cancela al pagar con monedero o con un vale"),
        (PuntosCanjeados, "Descuentos por canje de puntos — el canje con el método «descuento al canjear» (el de fábrica)"),
        (PuntosPorRedimir, "Puntos de lealtad por redimir — solo con el método «pasivo al otorgar»"),
        (PuntosOtorgados, "Puntos de lealtad otorgados — contra-ventas al otorgarlos; solo con el método «pasivo al otorgar»"),
        (PuntosCaducados, "Puntos de lealtad caducados — otros ingresos; solo con el método «pasivo al otorgar»"),
        (UtilidadActivoFijo, "Utilidad en venta de activo fijo — lo cobrado por encima de su valor en libros"),
        (PerdidaActivoFijo, "Pérdida en venta o baja de activo fijo — su valor en libros que no se recuperó"),
        (DeudoresActivoFijo, "Deudores por venta de activo fijo — lo que el comprador queda a deber de un bien vendido a crédito"),
        (SaldoRecargas, "Saldo de recargas y pago de servicios con el proveedor — la recarga vendida lo consume; solo la comisión es venta"),
        (BonificacionRecargas, "Bonificaciones del proveedor de recargas — opcional; el ajuste a favor que propone la conciliación del saldo"),
        (DiferenciaRecargas, "Diferencias con el proveedor de recargas — opcional; el ajuste en contra que propone la conciliación del saldo"),
        (PropinasPorPagar, "Propinas por pagar al personal — la propina cobrada con cada ticket, hasta que se reparte en efectivo"),
        (ComisionesBancarias, "Comisiones bancarias — la de la terminal al liquidar y los cargos del banco, al conciliar el estado de cuenta"),
        (UtilidadCambiaria, "Utilidad cambiaria — lo que una compra en otra moneda costó de menos al pagarla o al revaluarla al cierre del mes"),
        (PerdidaCambiaria, "Pérdida cambiaria — lo que una compra en otra moneda costó de más al pagarla o al revaluarla al cierre del mes"),
        (AjusteRedondeo, "Ajuste por redondeo — opcional; sin ella una diferencia de centavos impide emitir"),
        (CostoDeVentas, "Costo de ventas"),
        (Inventarios, "Inventarios (almacén)"),
        (MercanciasEnTerceros, "Mercancías en poder de terceros — lo embarcado a una franquicia en consignación, al costo, hasta que la vende"),
        (Mermas, "Mermas y desperdicios — gasto por la mercancía que salió sin venderse (merma, desperdicio, platillo preparado que se canceló)"),
        (MermasNormales, "Mermas y desperdicios normales — parte del costo; solo las salidas declaradas normales en Configuración → Movimientos"),
        (DiferenciasInventario, "Diferencias de inventario — lo que corrigen los ajustes y el conteo físico: el faltante carga y el sobrante abona"),
        (DescuentosCompras, "Descuentos y bonificaciones sobre compras — la nota de crédito del proveedor sin mercancía (descuento, ajuste)"),
        (Boveda, "Bóveda / caja fuerte — opcional; sin ella el fondo y los retiros no dejan asiento"),
        (SobrantesPorAclarar, "Sobrantes de caja por aclarar — pasivo: el sobrante del arqueo hasta que el supervisor lo aclara"),
        (SobrantesDeCaja, "Sobrantes de caja aclarados — otros productos; sin la cuenta por aclarar, el sobrante del arqueo va aquí directo"),
        (FaltantesDeCaja, "Faltantes de caja por aclarar — opcional; NO es un gasto"),
        (Gastos, "Gastos generales — la categoría del gasto puede tener su propia cuenta y esa manda"),
        (Proveedores, "Proveedores (cuentas por pagar)"),
        (IvaAcreditable, "IVA acreditable — opcional; sin ella el gasto deducible se asienta completo a gastos"),
        (IvaPendienteAcreditar, "IVA pendiente de acreditar — el IVA de lo comprado a crédito; pasa a acreditable al PAGAR"),
        (IvaNoAcreditable, "IVA no acreditable — el que la proporción del mes no deja acreditar y el de los gastos de uso exclusivo en actividades exentas o no objeto"),
        (IvaRetenido, "IVA retenido por pagar — lo que se le retuvo a un proveedor en un gasto pagado; se entera al SAT en la declaración del mes"),
        (IsrRetenidoHonorarios, "ISR retenido por servicios profesionales — el de un gasto pagado de honorarios (tipo de operación 03); se entera al SAT"),
        (IsrRetenidoArrendamiento, "ISR retenido por arrendamiento — el de una renta pagada a una persona física (tipo de operación 06); se entera al SAT"),
        (IsrRetenidoOtros, "ISR retenido por otros pagos — el de un gasto pagado que no es de honorarios ni de renta (por ejemplo, el 1.25 % del RESICO); se entera al SAT"),
        (ImpuestosLocalesRetenidos, "Impuestos locales retenidos por pagar — los cedulares estatales o el 5 al millar retenidos en un gasto pagado; se enteran a la tesorería local"),
        (RetencionesPorEfectuar, "Retenciones por efectuar al pagar — lo que un gasto a crédito va a retener; la póliza del pago lo pasa al 216 en proporción a lo pagado"),
        (DeudoresPartesRelacionadas, "Deudores partes relacionadas — lo que otra razón social de la base le debe a ésta por un pago, un cobro o mercancía que cruzó los dos libros"),
        (AcreedoresPartesRelacionadas, "Acreedores partes relacionadas — lo que ésta le debe a otra razón social de la base por un pago, un cobro o mercancía que cruzó los dos libros"),
        (IsrPagosProvisionales, "Pagos provisionales de ISR — el ISR del pago provisional de cada mes; se acredita en la declaración anual"),
        (IsrPorPagar, "ISR por pagar — el pago provisional calculado, hasta que se paga con la declaración del mes"),
        (IsrDelEjercicio, "ISR del ejercicio — el impuesto del cálculo anual; contra él se acreditan los pagos provisionales"),
        (IsrAFavor, "ISR a favor — lo que el cálculo anual deja a favor cuando lo pagado supera al ISR del ejercicio"),
        (IvaAcreditableImportacion, "IVA acreditable de importación pagado — el que se pagó en la aduana con el pedimento de una compra importada"),
        (IepsAcreditable, "IEPS acreditable — opcional; sin ella el IEPS pagado es COSTO y entra al inventario"),
        (SaldosIniciales, "Saldos iniciales — la contrapartida del saldo con que entraron al sistema los clientes, los proveedores y la existencia (saldo inicial de un artículo y carga masiva)"),
        (OtrosCargos, "Otros cargos del estado de cuenta (deudores diversos) — opcional; sin ella esos movimientos se descartan"),
        (OtrosAbonos, "Otros abonos del estado de cuenta (acreedores diversos) — opcional; sin ella esos movimientos se descartan"),
        (OtrosCargosClientes, "Cargos a clientes (intereses, comisiones) — otros productos; sin ella, la de otros cargos"),
        (OtrosAbonosClientes, "Bonificaciones a clientes (abonos a mano en su estado de cuenta) — resta a las ventas; sin ella, la de otros abonos"),
        (OtrosCargosProveedores, "Cargos de proveedores (notas de débito: intereses, fletes) — gasto; sin ella, la de otros cargos"),
        (OtrosAbonosProveedores, "Bonificaciones de proveedores (abonos a mano en su estado de cuenta) — baja el costo; sin ella, la de otros abonos"),
        (ResultadoEjercicio, "Resultado del ejercicio — donde aterriza la utilidad o la pérdida al cerrar"),
        (NominaImssPatronal, "Cuotas patronales al IMSS — gasto de la nómina; con su pasivo, en la póliza patronal del período"),
        (NominaImssPorPagar, "Cuotas patronales al IMSS por pagar — hasta que se paga el SUA"),
        (NominaSar, "Aportaciones patronales al SAR (retiro, cesantía y vejez) — gasto de la nómina"),
        (NominaSarPorPagar, "Aportaciones al SAR por pagar — hasta que se paga el SUA"),
        (NominaInfonavit, "Aportación patronal al INFONAVIT (5 %) — gasto de la nómina"),
        (NominaInfonavitPorPagar, "Aportaciones al INFONAVIT por pagar — hasta que se paga el SUA"),
        (NominaIsn, "Impuesto estatal sobre nóminas — gasto, a la tasa del estado"),
        (NominaIsnPorPagar, "Impuesto estatal sobre nóminas por pagar — hasta su declaración"),
        (NominaAguinaldo, "Aguinaldo — gasto que se provisiona período a período"),
        (NominaProvisionAguinaldo, "Provisión de aguinaldo por pagar — se carga al pagar el aguinaldo"),
        (NominaVacaciones, "Vacaciones — gasto que se provisiona período a período"),
        (NominaProvisionVacaciones, "Provisión de vacaciones por pagar — se carga con las vacaciones gozadas (incidencia «Vacaciones»)"),
        (NominaPrimaVacacional, "Prima vacacional — gasto que se provisiona período a período"),
        (NominaProvisionPrimaVacacional, "Provisión de prima vacacional por pagar — se carga al pagar la prima vacacional")
    ];
}
