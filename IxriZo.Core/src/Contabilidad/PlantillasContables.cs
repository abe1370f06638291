/*
 * A static, read-only catalog of accounting entry templates. Each row is built through the R
 * helper into the Renglones array, keyed by one of the operation label constants and naming one of
 * the account role constants. De scans every row for an exact operation label and sorts the
 * matches by Orden, so rows declared out of sequence come back in numeric order; for example, the
 * sale's orders 12–15 are declared before 6. De also builds a new list on every call. Declara runs
 * De, then matches the role either exactly or, for rows flagged PorTasa, by prefix. Operaciones is
 * computed once from Renglones, after Renglones by textual initializer order, so it lists only
 * operations that own at least one row.
 */
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Contabilidad
{
    /// <summary>
    /// Catálogo de solo lectura de los asientos que el sistema contabiliza. Declara,
    /// por cada operación, los renglones posibles, el lado con que va cada uno y, sobre
    /// todo, POR QUÉ la regla decide cargo o abono — la misma pregunta que la pantalla
    /// "Mapeo de cuentas y reglas" contesta en voz alta, aquí hecha datos
    /// (docs/flujo-contabilidad-y-cuentas.md, Plantillas contables).
    ///
    /// Esto NO contabiliza: el constructor de cada póliza sigue siendo el único que
    /// arma los movimientos que se guardan. El catálogo describe lo que ESOS
    /// constructores ya hacen, y una prueba lo amarra a ellos con polizas reales — si un
    /// constructor cambia de lado o de regla y el catálogo no, la prueba se rompe. Lo que
    /// estaba escrito solo en los comentarios de cada constructor hoy también está aquí,
    /// con su condición y su origen.
    /// </summary>
    public static class PlantillasContables
    {
        // ========================================================================== //
        // Operaciones. Los valores son las polizas.Operacion con que cada constructor
        // asienta: la prueba los usa como llave contra el catálogo, no solo como
        // etiqueta, así que un constructor nuevo sin plantilla se ve de inmediato.
        // ========================================================================== //
        public const string OpVenta = "Venta (ingresos)";
        /// <summary>
        /// Its two rows are a dynamic, mandatory charge to CostoVentas at order 1 and a credit to
        /// Inventarios at order 2. They are keyed apart from OpVenta, so De(OpVenta) returns only
        /// the 19 sale rows (orders 1 through 19, declared out of sequence) and never this pair.
        /// Getting both the sale and its cost takes two calls.
        /// </summary>
        public const string OpCostoVenta = "Venta (costo de lo vendido)";
        /// <summary>
        /// Eighteen rows, orders 1 through 18, that mirror the sale. The returned base and its
        /// per-rate IVA, unpaid IVA and IEPS are charged, and each way the money went back is
        /// credited: cash, bank, card, platform, customer account, wallet, advance, or either
        /// points role. Orders 15 and 16 hold an optional cost reversal, Inventarios charged and
        /// CostoVentas credited, the opposite of the OpCostoVenta pair.
        /// </summary>
        public const string OpDevolucionVenta = "Devolución de venta";
        /// <summary>
        /// Fifteen rows, orders 1 through 15, shaped like the sale but with the cost pair inside
        /// the same template: CostoVentas charged at order 12 and Inventarios credited at 13, both
        /// optional. There are no Anticipos, Monedero, points, SaldoRecargas or PropinasPorPagar
        /// rows, so Declara returns false for those roles here.
        /// </summary>
        public const string OpFacturaDirecta = "Factura directa (sin ticket)";
        /// <summary>
        /// Ten rows, orders 1 through 10. Its only credits are Clientes, mandatory and conditioned
        /// "Siempre", and the optional CostoVentas reversal at order 8. The base, its per-rate tax
        /// rows and the optional 0 % and exempt splits are all charges, and Redondeo takes its side
        /// from the sign.
        /// </summary>
        public const string OpNotaCreditoCliente = "Nota de crédito a cliente";
        /// <summary>
        /// Seven rows: five dynamic charges for the means of collection, one Monedero credit, and
        /// an optional sign-driven Redondeo row. The Monedero credit is mandatory and not dinamica,
        /// and its condition says nothing is posted without that account. The template declares no
        /// Ventas or tax role at all.
        /// </summary>
        public const string OpRecargaMonedero = "Recarga de monedero cobrada";
        /// <summary>
        /// Three rows. PuntosOtorgados and PuntosPorRedimir are both SegunSigno, so the side comes
        /// from the signed event: granting charges the first and credits the second, and a
        /// cancellation reverses both. PuntosCaducados is a fixed credit. The method name inside
        /// the label is part of the key, so a lookup must pass the label exactly as written,
        /// guillemets included.
        /// </summary>
        public const string OpPuntosLealtad = "Puntos de lealtad (método «pasivo al otorgar»)";
        /// <summary>
        /// Five rows, where only Caja, sign-driven and dinamica, is mandatory. The surplus goes to
        /// SobrantesPorAclarar at order 3, or to Sobrantes at order 5 only when that pending
        /// account is absent. Both are listed as credits, so the template shows the alternatives
        /// rather than two postings of one surplus.
        /// </summary>
        public const string OpCorteCaja = "Corte de caja (Corte Z)";
        /// <summary>
        /// Both rows carry the role Caja, one charged for the receiving store and one credited for
        /// the sending store. Declara(OpTraspasoCaja, Caja) is therefore true through either row
        /// and cannot tell the sides apart; code that needs the side must inspect the rows De
        /// returns.
        /// </summary>
        public const string OpTraspasoCaja = "Traspaso entre cajas";
        /// <summary>
        /// Four rows, of which only the full SobrantesPorAclarar charge is mandatory. The three
        /// optional credits are alternatives by outcome: Sobrantes when unclaimed, Boveda when
        /// returned to its owner, and Caja only when there is no Boveda account.
        /// </summary>
        public const string OpAclaracionSobrante = "Aclaración de un sobrante de caja";
        /// <summary>
        /// Six rows, all SegunSigno, because one template covers both receiving and returning an
        /// advance. Money in charges the means of payment and credits Anticipos, and a refund flips
        /// both. The IVA row is the optional per-rate IvaTrasladado, so Declara(OpAnticipoCliente,
        /// "IVA_TRASLADADO_16") matches it by prefix.
        /// </summary>
        public const string OpAnticipoCliente = "Anticipo de cliente (recibo o devolución)";
        /// <summary>
        /// Six sign-driven rows. Clientes is charged on a refund and credited when the refund is
        /// cancelled; here it is not dinamica, while Caja, Bancos, Tpv and Monedero are. Redondeo
        /// is the only optional row.
        /// </summary>
        public const string OpDevolucionSaldo = "Devolución de saldo a favor";
        /// <summary>
        /// Four sign-driven rows, none dinamica. Mermas and Diferencias take the loss or the count
        /// correction, and Inventarios takes the same value on the opposite side. MermasNormales is
        /// optional and receives only outflows configured as normal.
        /// </summary>
        public const string OpMermaDiferencia = "Merma y diferencia de inventario";
        /// <summary>
        /// Two mandatory, non-dinamica rows: PropinasPorPagar is charged for what was handed out,
        /// and Caja is credited by the same amount. The liability itself is credited in the OpVenta
        /// template at order 17, so the two operations together carry it from collection to payout.
        /// </summary>
        public const string OpRepartoPropina = "Reparto de propinas al personal";
        /// <summary>
        /// Its single row uses a parenthesized description as Rol instead of a role constant, with
        /// PorTasa false. Declara for this operation is therefore true only for that exact text and
        /// false for any account role such as "CAJA". The row stands for the stored entry of that
        /// ticket, net of its returns and credit notes, inverted.
        /// </summary>
        public const string OpCancelacionVenta = "Cancelación de una venta ya contabilizada";
        /// <summary>
        /// Eleven rows declared with orders 1–5, 8–11, 6, 7. De sorts them, so the per-rate pair at
        /// 6 and 7 (IvaNoCobrado charged, IvaTrasladado credited) comes right after the mandatory
        /// Clientes credit at 5. That pair is the only optional part, and it moves unpaid IVA to
        /// collected IVA in proportion to the payment.
        /// </summary>
        public const string OpCobro = "Cobro a cliente";
        /// <summary>
        /// Five rows, none dinamica or per rate. Inventarios and Proveedores are mandatory. The
        /// purchase IVA goes to IvaPendiente at order 2, or to IvaAcreditable at order 3 only when
        /// there is no pending account. IepsAcreditable is optional, and without it the IEPS is
        /// added to inventory.
        /// </summary>
        public const string OpCompra = "Compra";
        /// <summary>
        /// Five rows. Proveedores is always charged, and Caja or Bancos is credited depending on
        /// the form of payment. An optional pair at orders 4 and 5 moves the purchase IVA from
        /// IvaPendiente to IvaAcreditable in proportion to what was paid; it is the counterpart of
        /// the OpCompra order 2 row.
        /// </summary>
        public const string OpPagoProveedor = "Pago a proveedor";
        /// <summary>
        /// Six rows. Proveedores, Inventarios, both purchase IVA roles and IepsAcreditable are
        /// SegunSigno, so a cancelled return reverses them. DescuentosCompras is a fixed, mandatory
        /// credit for discount notes. The IVA is split by its state in each purchase: IVA still
        /// pending comes off IvaPendiente, and IVA already credited comes off IvaAcreditable.
        /// </summary>
        public const string OpCreditoProveedor = "Devolución o nota de crédito de proveedor";
        /// <summary>
        /// Six rows. Gastos is charged, and a category's own account takes precedence. The IVA is
        /// charged to IvaAcreditable when paid or to IvaPendiente when on credit, both optional.
        /// The total is credited to Caja, Bancos or Proveedores depending on how it was paid.
        /// Proveedores is dinamica here, unlike in the purchase and supplier templates.
        /// </summary>
        public const string OpGasto = "Gasto";
        /// <summary>
        /// Three rows. Bancos is always charged. The credit goes to Boveda when that account exists
        /// and otherwise to Caja, both optional, following where the cash count left the money.
        /// </summary>
        public const string OpDepositoBanco = "Depósito al banco";
        /// <summary>
        /// Four rows: the mandatory SaldoRecargas charge and three optional credits chosen by how
        /// the balance was paid, namely Bancos, Boveda, or Caja when cash is used without a Boveda
        /// account. SaldoRecargas is credited in OpVenta at order 16, so this operation and the
        /// sale move that balance in opposite directions.
        /// </summary>
        public const string OpCompraSaldo = "Compra de saldo de recargas";
        /// <summary>
        /// Five rows. The net deposit to Bancos plus the optional commission and its IVA add up to
        /// the gross, which is credited to Tpv for a terminal or to Plataforma for the platform;
        /// both credits are mandatory, but each applies to its own settlement. Example: 1,000 gross
        /// with 30 commission and 4.80 IVA credits Tpv 1,000, charges 30 and 4.80, and charges
        /// Bancos 965.20.
        /// </summary>
        public const string OpLiquidacion = "Liquidación de la terminal o de la plataforma (conciliación)";
        /// <summary>
        /// Three rows: optional charges for the commission and its IVA, and the row total credited
        /// to Bancos, so Bancos takes the sum of both charges. As in OpLiquidacion, the IVA role is
        /// IvaAcreditable rather than a per-rate prefix, so Declara needs its exact name.
        /// </summary>
        public const string OpCargoBanco = "Cargo del banco (conciliación)";

        // ------------------------------------------------------------------ //
        // Roles de cuenta: el NOMBRE que un renglón declara, no el código. El
        // código lo pone cada instalación (SugerenciasContables), y por eso la
        // prueba de amarre declara el código SUGERIDO de cada rol: así un código
        // corrido en las Sugerencias se nota, sin amarrar el catálogo a un plan
        // de cuentas único que no existe (cada instalación tiene el suyo).
        // ------------------------------------------------------------------ //
        public const string Caja = "CAJA";
        /// <summary>
        /// Appears in thirteen operations, and every one of those rows is dinamica. It is charged
        /// when money comes in (sale, direct invoice, top-up, collection, deposit, settlement) and
        /// credited when money goes out (return, supplier payment, expense, balance purchase, bank
        /// charge). In advances and balance refunds it is sign-driven.
        /// </summary>
        public const string Bancos = "BANCOS";
        /// <summary>
        /// Charged when a card is used to collect, credited on card returns, and credited when the
        /// terminal settles in OpLiquidacion. That settlement row is the only Tpv row not marked
        /// dinamica.
        /// </summary>
        public const string Tpv = "TPV_POR_COBRAR";
        /// <summary>
        /// Charged for credit sales, direct invoices and top-ups; credited by returns, credit notes
        /// and collections; sign-driven in OpDevolucionSaldo. In OpCobro and OpDevolucionSaldo it
        /// is not dinamica, and in the other five templates it is.
        /// </summary>
        public const string Clientes = "CLIENTES";
        /// <summary>
        /// Charged when collecting with the external platform's balance, and credited on returns
        /// and by OpLiquidacion when the platform settles. As with Tpv, the settlement row is the
        /// only one not marked dinamica.
        /// </summary>
        public const string Plataforma = "PLATAFORMA_EXTERNA";
        /// <summary>
        /// Only OpVenta and OpFacturaDirecta declare it, both at order 7 as a mandatory credit. The
        /// optional VentasTasa0 and VentasExentas rows of those same operations take part of what
        /// would otherwise land here.
        /// </summary>
        public const string Ventas = "VENTAS";
        /// <summary>
        /// An optional charge at order 6 in OpVenta and OpFacturaDirecta. Without the account the
        /// discount is netted against Ventas, which is why the Ventas rows describe their amount as
        /// gross only when the discount is booked separately.
        /// </summary>
        public const string Descuentos = "DESCUENTOS_VENTAS";
        /// <summary>
        /// A prefix rather than a full role: rows using it set PorTasa, and Declara matches any
        /// role that starts with it by ordinal comparison. So "IVA_TRASLADADO_16" matches, a
        /// lowercase spelling does not, and a null role becomes the empty string and matches none.
        /// </summary>
        public const string IvaTrasladado = "IVA_TRASLADADO_";      // + tasa
        /// <summary>
        /// A per-rate prefix. Every row using it is optional, and by those conditions its amount
        /// falls back to IvaTrasladado when the account is absent. This prefix does not start with
        /// IvaTrasladado's, so Declara never confuses the two.
        /// </summary>
        public const string IvaNoCobrado = "IVA_NO_COBRADO_";       // + tasa
        /// <summary>
        /// A per-rate prefix used by OpVenta, OpDevolucionVenta, OpFacturaDirecta and
        /// OpNotaCreditoCliente, mandatory in each. It is credited on the sale side and charged
        /// when the sale is returned or credited.
        /// </summary>
        public const string IepsTrasladado = "IEPS_TRASLADADO_";    // + tasa
        /// <summary>
        /// Every row with this role is SegunSigno and optional, across seven operations, because a
        /// cent difference can go either way. The conditions cap it at a tolerance. For the sale,
        /// the return and the credit note, the entry is not posted without the account.
        /// </summary>
        public const string Redondeo = "AJUSTE_REDONDEO";
        /// <summary>
        /// Charged in OpCostoVenta and OpFacturaDirecta, credited in OpDevolucionVenta and
        /// OpNotaCreditoCliente. Each time it is paired with Inventarios on the other side for the
        /// same frozen cost.
        /// </summary>
        public const string CostoVentas = "COSTO_VENTAS";
        /// <summary>
        /// Used in seven operations: the four sale-side cost pairs, the purchase charge, and the
        /// sign-driven merma and supplier-return rows. In OpCompra, OpMermaDiferencia and
        /// OpCreditoProveedor it is not dinamica, while in the four sale-side templates it is.
        /// </summary>
        public const string Inventarios = "INVENTARIOS";
        /// <summary>
        /// Credited by OpCompra and by OpGasto on credit, charged by OpPagoProveedor, and
        /// sign-driven in OpCreditoProveedor.
        /// </summary>
        public const string Proveedores = "PROVEEDORES";
        /// <summary>
        /// Not per rate: no row with this role sets PorTasa, so Declara compares the full name.
        /// Each of its six rows is optional, in OpCompra, OpPagoProveedor, OpCreditoProveedor,
        /// OpGasto, OpLiquidacion and OpCargoBanco.
        /// </summary>
        public const string IvaAcreditable = "IVA_ACREDITABLE";
        /// <summary>
        /// Holds purchase and expense IVA until payment. It is charged in OpCompra and OpGasto,
        /// credited in OpPagoProveedor when the payment moves the amount to IvaAcreditable, and
        /// sign-driven in OpCreditoProveedor. Every row with this role is optional.
        /// </summary>
        public const string IvaPendiente = "IVA_PENDIENTE_ACREDITAR";
        /// <summary>
        /// Optional in both of its templates, OpCompra and OpCreditoProveedor; by their conditions,
        /// without it the IEPS stays with the inventory base.
        /// </summary>
        public const string IepsAcreditable = "IEPS_ACREDITABLE";
        /// <summary>
        /// Declared only by OpGasto, as a dinamica charge whose account a category can replace.
        /// </summary>
        public const string Gastos = "GASTOS";
        /// <summary>
        /// Charged when a sale or collection is paid by applying an advance, credited when a return
        /// goes back to it, and sign-driven in OpAnticipoCliente. That OpAnticipoCliente row is the
        /// only one for this role not marked dinamica.
        /// </summary>
        public const string Anticipos = "ANTICIPOS_CLIENTES";
        /// <summary>
        /// Credited by OpRecargaMonedero and by returns, charged when a sale or collection spends
        /// it, and sign-driven in OpDevolucionSaldo. The top-up row is the only Monedero row not
        /// marked dinamica.
        /// </summary>
        public const string Monedero = "MONEDERO_CLIENTES";
        /// <summary>
        /// Used by OpVenta, OpDevolucionVenta and OpCobro under the «descuento al canjear» method.
        /// Each of those operations also declares PuntosPorRedimir for the other method, so Declara
        /// is true for both roles there, and the conditions pick one.
        /// </summary>
        public const string PuntosCanjeados = "PUNTOS_CANJEADOS";
        /// <summary>
        /// Besides the three payment templates, it appears in OpPuntosLealtad as a sign-driven row:
        /// credited when points are granted, and charged when they are removed or expire.
        /// </summary>
        public const string PuntosPorRedimir = "PUNTOS_POR_REDIMIR";
        /// <summary>
        /// Declared by OpDevolucionVenta and OpNotaCreditoCliente as the mandatory base charge.
        /// Their optional 0 % and exempt rows fall back to it when those accounts are absent.
        /// </summary>
        public const string Devoluciones = "DEVOLUCIONES_VENTAS";
        /// <summary>
        /// Appears only in OpPuntosLealtad, sign-driven at order 1 against PuntosPorRedimir.
        /// </summary>
        public const string PuntosOtorgados = "PUNTOS_OTORGADOS";
        /// <summary>
        /// Only OpPuntosLealtad uses it, as a fixed credit at order 3, the counterpart of the
        /// PuntosPorRedimir charge on expiry.
        /// </summary>
        public const string PuntosCaducados = "PUNTOS_CADUCADOS";
        /// <summary>
        /// Optional in each of its four templates. Where it is absent, OpAclaracionSobrante,
        /// OpDepositoBanco and OpCompraSaldo fall back to Caja, and OpCorteCaja discards the
        /// transfers with a reason.
        /// </summary>
        public const string Boveda = "BOVEDA";
        /// <summary>
        /// Credited in OpCorteCaja only when the pending-surplus account is absent, and in
        /// OpAclaracionSobrante when nobody claims the surplus; optional in both.
        /// </summary>
        public const string Sobrantes = "SOBRANTES_CAJA";
        /// <summary>
        /// Credited by the cash count, and charged in full by OpAclaracionSobrante, where it is
        /// that template's single mandatory row.
        /// </summary>
        public const string SobrantesPorAclarar = "SOBRANTES_POR_ACLARAR";
        /// <summary>
        /// Only OpCorteCaja declares it, as an optional charge; without the account the shortage is
        /// discarded with a reason.
        /// </summary>
        public const string Faltantes = "FALTANTES_CAJA";
        /// <summary>
        /// An optional credit in OpVenta (order 18) and OpFacturaDirecta (order 14), net of its own
        /// discount; without it the amount stays in Ventas.
        /// </summary>
        public const string VentasTasa0 = "VENTAS_TASA_0";
        /// <summary>
        /// Placed like VentasTasa0, at orders 19 and 15 of the same two templates.
        /// </summary>
        public const string VentasExentas = "VENTAS_EXENTAS";
        /// <summary>
        /// An optional charge in OpDevolucionVenta (order 17) and OpNotaCreditoCliente (order 9),
        /// the return-side counterpart of VentasTasa0.
        /// </summary>
        public const string DevolucionesTasa0 = "DEVOLUCIONES_VENTAS_TASA_0";
        /// <summary>
        /// The counterpart of VentasExentas, at orders 18 and 10 of those same two templates.
        /// </summary>
        public const string DevolucionesExentas = "DEVOLUCIONES_VENTAS_EXENTAS";
        /// <summary>
        /// Mandatory and sign-driven in OpMermaDiferencia. Outflows not configured as normal go
        /// here rather than to MermasNormales.
        /// </summary>
        public const string Mermas = "MERMAS";
        /// <summary>
        /// An optional, sign-driven row at order 4 of OpMermaDiferencia.
        /// </summary>
        public const string MermasNormales = "MERMAS_NORMALES";
        /// <summary>
        /// Takes count and adjustment corrections in OpMermaDiferencia: a shortage is charged and
        /// an overage is credited.
        /// </summary>
        public const string Diferencias = "DIFERENCIAS_INVENTARIO";
        /// <summary>
        /// Only OpCreditoProveedor uses it, as that template's one fixed-side row: a mandatory
        /// credit for discount, adjustment or rebate notes.
        /// </summary>
        public const string DescuentosCompras = "DESCUENTOS_COMPRAS";
        /// <summary>
        /// Credited by a sale for the approved top-up amounts, which the Ventas row leaves out.
        /// Charged by OpCompraSaldo, whose condition says nothing is posted without the account.
        /// </summary>
        public const string SaldoRecargas = "SALDO_RECARGAS";
        /// <summary>
        /// Credited by the sale at order 17 and charged by OpRepartoPropina for what was handed
        /// out, so whatever is not distributed remains as this role's balance.
        /// </summary>
        public const string PropinasPorPagar = "PROPINAS_POR_PAGAR";
        /// <summary>
        /// An optional charge in OpLiquidacion and OpCargoBanco. In both templates it is paired
        /// with an optional IvaAcreditable row for its IVA.
        /// </summary>
        public const string ComisionesBancarias = "COMISIONES_BANCARIAS";

        /// <summary>Los renglones de una operación, en el orden de presentación.</summary>
        public static IReadOnlyList<RenglonPlantilla> De(string operacion) =>
            Renglones.Where(r => r.Operacion == operacion).OrderBy(r => r.Orden).ToList();

        /// <summary>
        /// ¿El catálogo declara ese rol en esa operación? El rol es el nombre registrado
        /// ("VENTAS"), o el prefijo dinámico de un renglón por tasa ("IVA_TRASLADADO_"
        /// cubre el 16), igual que en la contabilización.
        /// </summary>
        public static bool Declara(string operacion, string rol) =>
            De(operacion).Any(r => r.PorTasa
                ? (rol ?? "").StartsWith(r.Rol, System.StringComparison.Ordinal)
                : string.Equals(r.Rol, rol, System.StringComparison.Ordinal));

        // ========================================================================= //

        static RenglonPlantilla R(string op, int orden, LadoPlantilla lado, string rol,
            bool porTasa, bool dinamica, string origen, string condicion, bool obligatorio) =>
            new RenglonPlantilla(op, orden, lado, rol, porTasa, dinamica, origen, condicion, obligatorio);

        /// <summary>Todos los renglones, de todas las operaciones.</summary>
        public static IReadOnlyList<RenglonPlantilla> Renglones { get; } = new[]
        {
            // =============================== VENTA ===============================
            R(OpVenta, 1, LadoPlantilla.Cargo, Caja, false, true, "Lo cobrado en efectivo", "Si se cobró con una forma marcada como efectivo", true),
            R(OpVenta, 2, LadoPlantilla.Cargo, Bancos, false, true, "Lo cobrado por transferencia o depósito", "Si se cobró así; con cuenta bancaria en la forma de pago, a SU cuenta contable", true),
            R(OpVenta, 3, LadoPlantilla.Cargo, Tpv, false, true, "Lo cobrado con tarjeta", "Si se cobró con una forma marcada como tarjeta", true),
            R(OpVenta, 4, LadoPlantilla.Cargo, Plataforma, false, true, "Lo cobrado con saldo de la plataforma externa", "Si se cobró con la forma de la plataforma", true),
            R(OpVenta, 5, LadoPlantilla.Cargo, Clientes, false, true, "Lo que quedó a crédito (libro de clientes)", "Si la venta fue a crédito o con cargo a la habitación", true),
            R(OpVenta, 12, LadoPlantilla.Cargo, Anticipos, false, true, "Lo pagado aplicando un anticipo", "Si se cobró con una forma de aplicación de anticipo", true),
            R(OpVenta, 13, LadoPlantilla.Cargo, Monedero, false, true, "Lo pagado con monedero o con un vale", "Si se cobró con una forma de monedero", true),
            R(OpVenta, 14, LadoPlantilla.Cargo, PuntosCanjeados, false, true, "Lo pagado con puntos de lealtad", "Si se cobró con puntos y el método del ejercicio es «descuento al canjear»", true),
            R(OpVenta, 15, LadoPlantilla.Cargo, PuntosPorRedimir, false, true, "Lo pagado con puntos de lealtad", "Si se cobró con puntos y el método del ejercicio es «pasivo al otorgar»", true),
            R(OpVenta, 6, LadoPlantilla.Cargo, Descuentos, false, false, "El descuento concedido", "Opcional: sin la cuenta, el descuento se netea contra Ventas", false),
            R(OpVenta, 7, LadoPlantilla.Abono, Ventas, false, true, "El subtotal (bruto si el descuento va aparte), sin el monto de las recargas", "Siempre", true),
            R(OpVenta, 16, LadoPlantilla.Abono, SaldoRecargas, false, false, "El monto de las recargas y pagos de servicio aprobados del ticket", "Si el ticket cobró una recarga: es dinero del proveedor, no venta (la comisión sí es venta)", true),
            R(OpVenta, 17, LadoPlantilla.Abono, PropinasPorPagar, false, false, "Las propinas cobradas, por pagar al personal (la propina entra por la cuenta de SU forma de pago)", "Si el ticket cobró propina y su fecha es desde el inicio de las propinas: es del personal, no venta", true),
            R(OpVenta, 18, LadoPlantilla.Abono, VentasTasa0, false, true, "Lo vendido al 0 %, neto de su descuento", "Opcional: sin la cuenta va a Ventas (auditoría NIF M6)", false),
            R(OpVenta, 19, LadoPlantilla.Abono, VentasExentas, false, true, "Lo vendido exento, neto de su descuento", "Opcional: sin la cuenta va a Ventas", false),
            R(OpVenta, 8, LadoPlantilla.Abono, IvaTrasladado, true, false, "El IVA de la venta, por tasa", "Si la venta trae IVA; una cuenta por tasa", true),
            R(OpVenta, 9, LadoPlantilla.Abono, IvaNoCobrado, true, false, "El IVA de la parte a crédito, por tasa", "Opcional: sin la cuenta, va al IVA trasladado", false),
            R(OpVenta, 10, LadoPlantilla.Abono, IepsTrasladado, true, false, "El IEPS de la venta, por tasa", "Si la venta causa IEPS; una cuenta por tasa", true),
            R(OpVenta, 11, LadoPlantilla.SegunSigno, Redondeo, false, false, "La diferencia de centavos del ticket", "Solo con diferencia de redondeo y dentro del tope; sin la cuenta, el ticket no se asienta", false),

            // ================== VENTA: COSTO DE LO VENDIDO (su propia póliza) ==================
            // Lo cobrado solo se acredita; el costo nace de lo SURTIDO, y se prorratea entre
            // las partidas por la cantidad cobrada acumulada: al liquidar todas, la póliza
            // salda exacto y quedan cobertas las recargas (un renglón sin producto, su comisión).
            R(OpCostoVenta, 1, LadoPlantilla.Cargo, CostoVentas, false, true, "El costo congelado de cada renglón vendido", "Solo renglones con costo congelado; sin costo no se asienta en cero", true),
            R(OpCostoVenta, 2, LadoPlantilla.Abono, Inventarios, false, true, "El mismo costo, que sale del almacén", "Siempre que haya costo", true),

            // ============================ DEVOLUCIÓN ============================
            R(OpDevolucionVenta, 1, LadoPlantilla.Cargo, Devoluciones, false, false, "La base de lo devuelto, según el ticket", "Siempre que regrese dinero; sin la cuenta no se asienta", true),
            R(OpDevolucionVenta, 2, LadoPlantilla.Cargo, IvaTrasladado, true, false, "El IVA de lo devuelto, por tasa", "Si lo devuelto causó IVA; una cuenta por tasa", true),
            R(OpDevolucionVenta, 3, LadoPlantilla.Cargo, IvaNoCobrado, true, false, "El IVA de la parte que el ticket todavía debía", "Si se abonó a la cuenta de un ticket a crédito", false),
            R(OpDevolucionVenta, 4, LadoPlantilla.Cargo, IepsTrasladado, true, false, "El IEPS de lo devuelto, por tasa", "Si lo devuelto causó IEPS", true),
            R(OpDevolucionVenta, 5, LadoPlantilla.Abono, Caja, false, true, "Lo que salió del cajón", "Si se regresó con una forma marcada como efectivo", true),
            R(OpDevolucionVenta, 6, LadoPlantilla.Abono, Bancos, false, true, "Lo regresado por transferencia", "Con cuenta bancaria en la forma de pago, a SU cuenta contable", true),
            R(OpDevolucionVenta, 7, LadoPlantilla.Abono, Tpv, false, true, "Lo regresado a la tarjeta", "Si se regresó con una forma marcada como tarjeta", true),
            R(OpDevolucionVenta, 8, LadoPlantilla.Abono, Plataforma, false, true, "Lo regresado al saldo de la plataforma externa", "Si se regresó con la forma de la plataforma", true),
            R(OpDevolucionVenta, 9, LadoPlantilla.Abono, Clientes, false, true, "Lo abonado a su cuenta", "Si se le abonó a la cuenta (baja su deuda o le deja saldo a favor)", true),
            R(OpDevolucionVenta, 10, LadoPlantilla.Abono, Monedero, false, true, "El vale que se le dio", "Si se le regresó en vale o al monedero", true),
            R(OpDevolucionVenta, 11, LadoPlantilla.Abono, Anticipos, false, true, "Lo regresado al anticipo", "Si se regresó con una forma de aplicación de anticipo", true),
            R(OpDevolucionVenta, 12, LadoPlantilla.Abono, PuntosCanjeados, false, true, "Lo regresado en puntos", "Con puntos y método «descuento al canjear»", true),
            R(OpDevolucionVenta, 13, LadoPlantilla.Abono, PuntosPorRedimir, false, true, "Lo regresado en puntos", "Con puntos y método «pasivo al otorgar»", true),
            R(OpDevolucionVenta, 14, LadoPlantilla.SegunSigno, Redondeo, false, false, "La diferencia de centavos", "Solo dentro del tope; sin la cuenta, no se asienta", false),
            R(OpDevolucionVenta, 15, LadoPlantilla.Cargo, Inventarios, false, true, "El costo congelado al vender de lo que regresó", "Si el costo de su venta está en el libro y el renglón trae costo", false),
            R(OpDevolucionVenta, 16, LadoPlantilla.Abono, CostoVentas, false, true, "El mismo costo, que deja de ser costo de ventas", "Igual que el renglón anterior", false),
            R(OpDevolucionVenta, 17, LadoPlantilla.Cargo, DevolucionesTasa0, false, false, "La base de lo devuelto que se vendió al 0 %", "Opcional: sin la cuenta va a la de devoluciones", false),
            R(OpDevolucionVenta, 18, LadoPlantilla.Cargo, DevolucionesExentas, false, false, "La base de lo devuelto que se vendió exento", "Opcional: sin la cuenta va a la de devoluciones", false),

            // ============================ FACTURA DIRECTA ============================
            R(OpFacturaDirecta, 1, LadoPlantilla.Cargo, Caja, false, true, "Lo que metió al cajón en efectivo", "Si es de contado y entró a la caja con una forma marcada como efectivo", true),
            R(OpFacturaDirecta, 2, LadoPlantilla.Cargo, Bancos, false, true, "Lo cobrado por transferencia o depósito", "Si entró así a la caja o, sin caja, si la forma del comprobante es de transferencia; a la cuenta contable de SU banco", true),
            R(OpFacturaDirecta, 3, LadoPlantilla.Cargo, Tpv, false, true, "Lo cobrado con tarjeta", "Si entró a la caja con una forma marcada como tarjeta", true),
            R(OpFacturaDirecta, 4, LadoPlantilla.Cargo, Plataforma, false, true, "Lo cobrado con saldo de la plataforma externa", "Si entró con la forma de la plataforma", true),
            R(OpFacturaDirecta, 5, LadoPlantilla.Cargo, Clientes, false, true, "El total de la factura a crédito", "Si el método de pago es PPD", true),
            R(OpFacturaDirecta, 6, LadoPlantilla.Cargo, Descuentos, false, false, "El descuento del comprobante", "Opcional: sin la cuenta, el descuento se netea contra Ventas", false),
            R(OpFacturaDirecta, 7, LadoPlantilla.Abono, Ventas, false, true, "El subtotal del XML (bruto si el descuento va aparte)", "Siempre", true),
            R(OpFacturaDirecta, 8, LadoPlantilla.Abono, IvaTrasladado, true, false, "El IVA del XML, por tasa", "Si la factura trae IVA y es de contado", true),
            R(OpFacturaDirecta, 9, LadoPlantilla.Abono, IvaNoCobrado, true, false, "El IVA de la factura PPD, por tasa", "Opcional: sin la cuenta, va al IVA trasladado; pasa a trasladado con su complemento de pago", false),
            R(OpFacturaDirecta, 10, LadoPlantilla.Abono, IepsTrasladado, true, false, "El IEPS del XML, por tasa", "Si la factura causa IEPS", true),
            R(OpFacturaDirecta, 11, LadoPlantilla.SegunSigno, Redondeo, false, false, "La diferencia de centavos", "Solo dentro del tope", false),
            R(OpFacturaDirecta, 12, LadoPlantilla.Cargo, CostoVentas, false, true, "El costo que congeló el kardex de lo que salió", "Si la factura sacó mercancía del almacén con costo congelado", false),
            R(OpFacturaDirecta, 13, LadoPlantilla.Abono, Inventarios, false, true, "El mismo costo, del inventario de su almacén", "Igual que el renglón anterior", false),
            R(OpFacturaDirecta, 14, LadoPlantilla.Abono, VentasTasa0, false, true, "Los conceptos al 0 % del XML, netos de su descuento", "Opcional: sin la cuenta van a Ventas", false),
            R(OpFacturaDirecta, 15, LadoPlantilla.Abono, VentasExentas, false, true, "Los conceptos exentos del XML, netos de su descuento", "Opcional: sin la cuenta van a Ventas", false),

            // ======================== NOTA DE CRÉDITO A CLIENTE ========================
            R(OpNotaCreditoCliente, 1, LadoPlantilla.Cargo, Devoluciones, false, false, "La base de lo que abonó la nota (del XML timbrado)", "Siempre que la nota abone la cuenta; sin la cuenta no se asienta", true),
            R(OpNotaCreditoCliente, 2, LadoPlantilla.Cargo, IvaTrasladado, true, false, "El IVA de la nota, por tasa", "Si la nota trae IVA y el ticket no se debía", true),
            R(OpNotaCreditoCliente, 3, LadoPlantilla.Cargo, IvaNoCobrado, true, false, "El IVA de la parte que el ticket todavía debía", "Si el ticket estaba a crédito", false),
            R(OpNotaCreditoCliente, 4, LadoPlantilla.Cargo, IepsTrasladado, true, false, "El IEPS de la nota, por tasa", "Si la nota trae IEPS", true),
            R(OpNotaCreditoCliente, 5, LadoPlantilla.Abono, Clientes, false, true, "Lo que la nota abonó a su cuenta", "Siempre", true),
            R(OpNotaCreditoCliente, 6, LadoPlantilla.SegunSigno, Redondeo, false, false, "La diferencia de centavos", "Solo dentro del tope; sin la cuenta, no se asienta", false),
            R(OpNotaCreditoCliente, 7, LadoPlantilla.Cargo, Inventarios, false, true, "El costo congelado al vender de lo que regresó con ella", "Si se marcó «Regresar artículos» y el costo de su venta está en el libro", false),
            R(OpNotaCreditoCliente, 8, LadoPlantilla.Abono, CostoVentas, false, true, "El mismo costo, que deja de ser costo de ventas", "Igual que el renglón anterior", false),
            R(OpNotaCreditoCliente, 9, LadoPlantilla.Cargo, DevolucionesTasa0, false, false, "La base al 0 % de lo que abonó la nota (del XML)", "Opcional: sin la cuenta va a la de devoluciones", false),
            R(OpNotaCreditoCliente, 10, LadoPlantilla.Cargo, DevolucionesExentas, false, false, "La base exenta de lo que abonó la nota (del XML)", "Opcional: sin la cuenta va a la de devoluciones", false),

            // ========================= RECARGA DE MONEDERO COBRADA =========================
            R(OpRecargaMonedero, 1, LadoPlantilla.Cargo, Caja, false, true, "Lo cobrado en efectivo", "Si se cobró con una forma marcada como efectivo", true),
            R(OpRecargaMonedero, 2, LadoPlantilla.Cargo, Bancos, false, true, "Lo cobrado por transferencia", "Con cuenta bancaria en la forma de pago, a SU cuenta contable", true),
            R(OpRecargaMonedero, 3, LadoPlantilla.Cargo, Tpv, false, true, "Lo cobrado con tarjeta", "Si se cobró con una forma marcada como tarjeta", true),
            R(OpRecargaMonedero, 4, LadoPlantilla.Cargo, Plataforma, false, true, "Lo cobrado con saldo de la plataforma", "Si se cobró con la forma de la plataforma", true),
            R(OpRecargaMonedero, 5, LadoPlantilla.Cargo, Clientes, false, true, "Lo que quedó a crédito", "Si se cobró con una forma de crédito", true),
            R(OpRecargaMonedero, 6, LadoPlantilla.Abono, Monedero, false, false, "El saldo que se le debe al cliente", "Siempre; sin la cuenta no se asienta", true),
            R(OpRecargaMonedero, 7, LadoPlantilla.SegunSigno, Redondeo, false, false, "La diferencia de centavos", "Solo dentro del tope", false),

            // ===================== PUNTOS DE LEALTAD (método «pasivo al otorgar») =====================
            // El pasivo vigente NO lleva el cobro parcial: el devengo de SEIS NIIF (M3) es un
            // evento contable, no un cálculo que cada póliza retome. El lado lo trae el evento
            // firmado, invertido al cancelar.
            R(OpPuntosLealtad, 1, LadoPlantilla.SegunSigno, PuntosOtorgados, false, true, "Los puntos otorgados (o quitados), al valor de canje", "Cargo al otorgarlos; abono si se cancela o se devuelve la venta que los dio", true),
            R(OpPuntosLealtad, 2, LadoPlantilla.SegunSigno, PuntosPorRedimir, false, true, "El pasivo con el cliente", "Abono al otorgar; cargo al quitarlos o al caducar", true),
            R(OpPuntosLealtad, 3, LadoPlantilla.Abono, PuntosCaducados, false, true, "Los puntos que caducaron sin canjearse", "Si caducaron puntos cuyo otorgamiento se asentó", true),

            // ============================== CORTE DE CAJA (Corte Z) ==============================
            R(OpCorteCaja, 1, LadoPlantilla.SegunSigno, Caja, false, true, "El efectivo que entra o sale del cajón", "Fondo e incrementos: cargo; retiros y Corte Z (por lo contado): abono", true),
            R(OpCorteCaja, 2, LadoPlantilla.SegunSigno, Boveda, false, false, "La contrapartida de la bóveda", "Opcional: sin la cuenta, los traspasos se descartan con motivo", false),
            R(OpCorteCaja, 3, LadoPlantilla.Abono, SobrantesPorAclarar, false, false, "El sobrante del arqueo: un PASIVO hasta aclararlo", "Si se contó más de lo esperado; se aclara en «Sobrantes de caja por aclarar»", false),
            R(OpCorteCaja, 4, LadoPlantilla.Cargo, Faltantes, false, false, "El faltante del arqueo, por aclarar (NO es un gasto)", "Si se contó menos de lo esperado; sin la cuenta se descarta con motivo", false),
            R(OpCorteCaja, 5, LadoPlantilla.Abono, Sobrantes, false, false, "El sobrante, directo a otros productos", "Solo sin la cuenta por aclarar (como antes); sin ninguna de las dos se descarta con motivo", false),

            // ================================ TRASPASO ENTRE CAJAS ================================
            R(OpTraspasoCaja, 1, LadoPlantilla.Cargo, Caja, false, true, "El efectivo que recibió la caja destino",
                "Caja de la tienda que RECIBE (por su categoría); con la misma cuenta que la que envía, no hay póliza", true),
            R(OpTraspasoCaja, 2, LadoPlantilla.Abono, Caja, false, true, "El efectivo que salió de la caja origen",
                "Caja de la tienda que ENVÍA (por su categoría); solo formas marcadas como efectivo", true),

            // ============================= ACLARACIÓN DE UN SOBRANTE =============================
            // La póliza vigente vuelve a cargar el pasivo y reparte lo que hoy está libre
            // (regla de SEIS NIIF M3).
            R(OpAclaracionSobrante, 1, LadoPlantilla.Cargo, SobrantesPorAclarar, false, false, "El pasivo del sobrante que se aclara", "Siempre: el sobrante completo del corte", true),
            R(OpAclaracionSobrante, 2, LadoPlantilla.Abono, Sobrantes, false, false, "Es de la tienda: otros productos", "Si nadie lo reclamó", false),
            R(OpAclaracionSobrante, 3, LadoPlantilla.Abono, Boveda, false, false, "Se le devolvió a su dueño: sale de la bóveda", "Si apareció su dueño", false),
            R(OpAclaracionSobrante, 4, LadoPlantilla.Abono, Caja, false, false, "Se le devolvió a su dueño: sale de la caja", "Solo sin cuenta de bóveda", false),

            // ======================= ANTICIPO DE CLIENTE (recibo o devolución) =======================
            // En el recibo va la parte que NO es IVA: el neto que es pasivo con el cliente. El IVA
            // causado por el cobro (sin la cuenta de IVA no cobrado) se abona aparte. Sale en los
            // NETOS de la captura, sin importar el signo del recibo.
            R(OpAnticipoCliente, 1, LadoPlantilla.SegunSigno, Caja, false, true, "El dinero recibido o devuelto", "En efectivo: cargo al recibir, abono al devolver", true),
            R(OpAnticipoCliente, 2, LadoPlantilla.SegunSigno, Bancos, false, true, "El dinero recibido o devuelto", "Transferencia o depósito; con cuenta bancaria en la forma, a SU cuenta", true),
            R(OpAnticipoCliente, 3, LadoPlantilla.SegunSigno, Tpv, false, true, "El dinero recibido o devuelto", "Con tarjeta", true),
            R(OpAnticipoCliente, 4, LadoPlantilla.SegunSigno, Anticipos, false, false, "La parte SIN IVA: el pasivo con el cliente", "Abono al recibir; cargo al devolver", true),
            R(OpAnticipoCliente, 5, LadoPlantilla.SegunSigno, IvaTrasladado, true, false, "La parte de IVA, en la proporción del documento", "Si el documento lleva IVA: se causa al cobrar el anticipo", false),
            R(OpAnticipoCliente, 6, LadoPlantilla.SegunSigno, Redondeo, false, false, "La diferencia de centavos", "Solo dentro del tope", false),

            // ======================= DEVOLUCIÓN DE SALDO A FAVOR =======================
            R(OpDevolucionSaldo, 1, LadoPlantilla.SegunSigno, Clientes, false, false, "El saldo a favor que se devuelve", "Cargo al devolver; abono si la devolución se cancela", true),
            R(OpDevolucionSaldo, 2, LadoPlantilla.SegunSigno, Caja, false, true, "Por donde salió el dinero", "En efectivo", true),
            R(OpDevolucionSaldo, 3, LadoPlantilla.SegunSigno, Bancos, false, true, "Por donde salió el dinero", "Transferencia; con cuenta bancaria en la forma, a SU cuenta", true),
            R(OpDevolucionSaldo, 4, LadoPlantilla.SegunSigno, Tpv, false, true, "Por donde salió el dinero", "Reembolso a la tarjeta", true),
            R(OpDevolucionSaldo, 5, LadoPlantilla.SegunSigno, Monedero, false, true, "El saldo que pasó al monedero", "Si se devolvió al monedero o en un vale", true),
            R(OpDevolucionSaldo, 6, LadoPlantilla.SegunSigno, Redondeo, false, false, "La diferencia de centavos", "Solo dentro del tope", false),

            // ======================= MERMA Y DIFERENCIA DE INVENTARIO =======================
            R(OpMermaDiferencia, 1, LadoPlantilla.SegunSigno, Mermas, false, false, "El valor de lo que se perdió, al costo promedio congelado", "Merma, desperdicio o platillo preparado cancelado: cargo; lo que regresa con esa merma: abono", true),
            R(OpMermaDiferencia, 2, LadoPlantilla.SegunSigno, Diferencias, false, false, "El valor de lo que corrigió el ajuste o el conteo físico", "Faltante: cargo; sobrante: abono", true),
            R(OpMermaDiferencia, 3, LadoPlantilla.SegunSigno, Inventarios, false, false, "El mismo valor, del lado contrario", "Lo que sale: abono; lo que entra: cargo", true),
            R(OpMermaDiferencia, 4, LadoPlantilla.SegunSigno, MermasNormales, false, false, "La merma NORMAL, parte del costo (NIF C-4)", "Solo las salidas declaradas normales en Configuración → Movimientos; las demás, a Mermas", false),

            // ============================= REPARTO DE PROPINAS =============================
            R(OpRepartoPropina, 1, LadoPlantilla.Cargo, PropinasPorPagar, false, false, "Lo que el reparto le entregó al personal (la suma de su detalle)", "Siempre que el reparto entregue algo; lo no repartido sigue en el pasivo", true),
            R(OpRepartoPropina, 2, LadoPlantilla.Abono, Caja, false, false, "El mismo importe, que sale del cajón", "Siempre: el reparto se entrega en efectivo", true),

            // ============================= CANCELACIÓN DE UNA VENTA =============================
            // Genérica: trae las líneas que ESA venta asentó. Cada persona se cancela por su
            // propia línea, que es la regla de quién debe (SEIS N1); lo cobrado de más, por la
            // línea opuesta, y caja y bancos por la cuenta de cada forma de pago. Los impuestos
            // y los puntos van condicionados al trato del XML y al «Ganados (sin XML)».
            R(OpCancelacionVenta, 1, LadoPlantilla.SegunSigno, "(lo asentado por esa venta)", false, true,
                "El asiento que se guardó de ESE ticket, menos lo que sus devoluciones y sus notas de crédito ya regresaron, invertido", "Si la venta se canceló después de contabilizarse", true),

            // ============================= COBRO A CLIENTE =============================
            R(OpCobro, 1, LadoPlantilla.Cargo, Caja, false, true, "El importe cobrado", "Según la forma de pago del cobro", true),
            R(OpCobro, 2, LadoPlantilla.Cargo, Bancos, false, true, "El importe cobrado", "Transferencia o depósito; con cuenta bancaria en la forma, a SU cuenta", true),
            R(OpCobro, 3, LadoPlantilla.Cargo, Tpv, false, true, "El importe cobrado", "Tarjeta", true),
            R(OpCobro, 4, LadoPlantilla.Cargo, Plataforma, false, true, "El importe cobrado", "Saldo de la plataforma externa", true),
            R(OpCobro, 5, LadoPlantilla.Abono, Clientes, false, false, "El importe cobrado", "Siempre", true),
            R(OpCobro, 8, LadoPlantilla.Cargo, Anticipos, false, true, "El importe aplicado", "Si la deuda se pagó aplicando un anticipo", true),
            R(OpCobro, 9, LadoPlantilla.Cargo, Monedero, false, true, "El importe aplicado", "Si la deuda se pagó con monedero o con un vale", true),
            R(OpCobro, 10, LadoPlantilla.Cargo, PuntosCanjeados, false, true, "El importe pagado con puntos", "Con puntos y método «descuento al canjear»", true),
            R(OpCobro, 11, LadoPlantilla.Cargo, PuntosPorRedimir, false, true, "El importe pagado con puntos", "Con puntos y método «pasivo al otorgar»", true),
            R(OpCobro, 6, LadoPlantilla.Cargo, IvaNoCobrado, true, false, "El IVA no cobrado que este cobro causa", "Si la venta dejó IVA no cobrado: en proporción, y el resto al liquidarla", false),
            R(OpCobro, 7, LadoPlantilla.Abono, IvaTrasladado, true, false, "El mismo IVA, ya cobrado", "Igual que el renglón anterior", false),

            // ============================= COMPRA =============================
            // El IVA va a «pendiente de acreditar» mientras haya cuenta capturada: el pago (que
            // lo mueve a acreditable) es el único generador del acreditamiento mensual. Sin la
            // cuenta pendiente, el catálogo anterior va a «acreditable» de una vez, para no
            // detener la contabilidad de nadie.
            R(OpCompra, 1, LadoPlantilla.Cargo, Inventarios, false, false, "El subtotal de las partidas (con el IEPS si no se acredita)", "Siempre", true),
            R(OpCompra, 2, LadoPlantilla.Cargo, IvaPendiente, false, false, "El IVA de la compra", "Si la cuenta está capturada: el IVA espera al pago para acreditarse", false),
            R(OpCompra, 3, LadoPlantilla.Cargo, IvaAcreditable, false, false, "El IVA de la compra", "Solo si NO hay cuenta de IVA pendiente (catálogo anterior)", false),
            R(OpCompra, 4, LadoPlantilla.Cargo, IepsAcreditable, false, false, "El IEPS de la compra", "Opcional: sin la cuenta, el IEPS es costo y va al inventario", false),
            R(OpCompra, 5, LadoPlantilla.Abono, Proveedores, false, false, "El total de las partidas", "Siempre", true),

            // ============================= PAGO A PROVEEDOR =============================
            R(OpPagoProveedor, 1, LadoPlantilla.Cargo, Proveedores, false, false, "El importe pagado", "Siempre", true),
            R(OpPagoProveedor, 2, LadoPlantilla.Abono, Caja, false, true, "El importe pagado", "Si se pagó con una forma de efectivo", true),
            R(OpPagoProveedor, 3, LadoPlantilla.Abono, Bancos, false, true, "El importe pagado", "Si no es efectivo; con cuenta bancaria, a SU cuenta contable", true),
            R(OpPagoProveedor, 4, LadoPlantilla.Cargo, IvaAcreditable, false, false, "El IVA de la compra en proporción a lo pagado", "Si la compra dejó IVA pendiente", false),
            R(OpPagoProveedor, 5, LadoPlantilla.Abono, IvaPendiente, false, false, "El mismo IVA, que deja de estar pendiente", "Igual que el renglón anterior", false),

            // ======================= DEVOLUCIÓN O NOTA DE CRÉDITO DE PROVEEDOR =======================
            R(OpCreditoProveedor, 1, LadoPlantilla.SegunSigno, Proveedores, false, false, "Lo que el proveedor acreditó, con impuestos", "Cargo; la cancelación de una devolución: abono", true),
            R(OpCreditoProveedor, 2, LadoPlantilla.SegunSigno, Inventarios, false, false, "La base de lo devuelto, al precio de su compra (con el IEPS si no se acredita)", "Devolución: abono; su cancelación: cargo", true),
            R(OpCreditoProveedor, 3, LadoPlantilla.Abono, DescuentosCompras, false, false, "La base de la nota (con el IEPS si no se acredita)", "Nota de descuento, ajuste o bonificación (503.01)", true),
            R(OpCreditoProveedor, 4, LadoPlantilla.SegunSigno, IvaPendiente, false, false, "El IVA que todavía estaba pendiente en su compra", "Por la regla del IVA de cada compra: lo pendiente sale de aquí", false),
            R(OpCreditoProveedor, 5, LadoPlantilla.SegunSigno, IvaAcreditable, false, false, "El IVA que ya se había acreditado al pagar", "El resto del IVA del documento; lo no aplicado a una compra, completo", false),
            R(OpCreditoProveedor, 6, LadoPlantilla.SegunSigno, IepsAcreditable, false, false, "El IEPS del documento", "Opcional: sin la cuenta, el IEPS va con la base", false),

            // ============================= GASTO =============================
            R(OpGasto, 1, LadoPlantilla.Cargo, Gastos, false, true, "La base (deducible) o el total (no deducible)", "Siempre; si la categoría del gasto tiene su propia cuenta, esa manda", true),
            R(OpGasto, 2, LadoPlantilla.Cargo, IvaAcreditable, false, false, "El IVA del gasto", "Solo si el gasto es deducible, ya se pagó (caja o banco) y la cuenta existe", false),
            R(OpGasto, 3, LadoPlantilla.Cargo, IvaPendiente, false, false, "El IVA del gasto, que espera al pago", "Deducible y a crédito, si la cuenta está capturada: se acredita en el mes del pago", false),
            R(OpGasto, 4, LadoPlantilla.Abono, Caja, false, true, "El total", "Pagado en efectivo de la caja", true),
            R(OpGasto, 5, LadoPlantilla.Abono, Bancos, false, true, "El total", "Pagado por banco", true),
            R(OpGasto, 6, LadoPlantilla.Abono, Proveedores, false, true, "El total", "A crédito", true),

            // ======================= DEPÓSITO AL BANCO =======================
            R(OpDepositoBanco, 1, LadoPlantilla.Cargo, Bancos, false, true, "El importe depositado", "Siempre; con cuenta contable en la cuenta bancaria, a SU cuenta", true),
            R(OpDepositoBanco, 2, LadoPlantilla.Abono, Boveda, false, false, "El mismo importe, que sale de la tienda", "Si la cuenta de Bóveda está capturada", false),
            R(OpDepositoBanco, 3, LadoPlantilla.Abono, Caja, false, false, "El mismo importe, que sale de la tienda", "Sin cuenta de Bóveda: el corte dejó el efectivo en Caja", false),

            // ======================= COMPRA DE SALDO DE RECARGAS =======================
            R(OpCompraSaldo, 1, LadoPlantilla.Cargo, SaldoRecargas, false, false, "El saldo comprado al proveedor", "Siempre; sin la cuenta no se asienta", true),
            R(OpCompraSaldo, 2, LadoPlantilla.Abono, Bancos, false, true, "Lo pagado desde el banco", "Si se pagó desde una cuenta bancaria; con cuenta contable en ella, a SU cuenta", false),
            R(OpCompraSaldo, 3, LadoPlantilla.Abono, Boveda, false, false, "Lo pagado con el efectivo de la tienda", "Si se pagó en efectivo y la cuenta de Bóveda está capturada", false),
            R(OpCompraSaldo, 4, LadoPlantilla.Abono, Caja, false, false, "Lo pagado con el efectivo de la tienda", "En efectivo y sin cuenta de Bóveda", false),

            // ================= LIQUIDACIÓN DE LA TERMINAL O DE LA PLATAFORMA (conciliación) =================
            R(OpLiquidacion, 1, LadoPlantilla.Cargo, Bancos, false, true, "Lo que la liquidación depositó (neto)", "Siempre; con cuenta contable en la cuenta bancaria, a SU cuenta", true),
            R(OpLiquidacion, 2, LadoPlantilla.Cargo, ComisionesBancarias, false, false, "La comisión que la terminal o la plataforma retuvo", "Si hubo comisión", false),
            R(OpLiquidacion, 3, LadoPlantilla.Cargo, IvaAcreditable, false, false, "El IVA de esa comisión, capturado del estado de cuenta", "Si hubo IVA de la comisión", false),
            R(OpLiquidacion, 4, LadoPlantilla.Abono, Tpv, false, false, "El bruto liquidado (depósito + comisión + IVA)", "Liquidación de la terminal", true),
            R(OpLiquidacion, 5, LadoPlantilla.Abono, Plataforma, false, false, "El bruto liquidado (depósito + comisión + IVA)", "Liquidación de la plataforma externa", true),

            // ================= CARGO DEL BANCO (conciliación) =================
            R(OpCargoBanco, 1, LadoPlantilla.Cargo, ComisionesBancarias, false, false, "La comisión del banco", "Si el renglón trae comisión", false),
            R(OpCargoBanco, 2, LadoPlantilla.Cargo, IvaAcreditable, false, false, "Su IVA, capturado del estado de cuenta", "Si el renglón trae IVA", false),
            R(OpCargoBanco, 3, LadoPlantilla.Abono, Bancos, false, true, "El total del renglón", "Siempre", true),
        };

        /// <summary>Las operaciones que el catálogo encierra, en el orden de presentación.</summary>
        public static IReadOnlyList<string> Operaciones { get; } =
            Renglones.Select(r => r.Operacion).Distinct().ToList();
    }
}
