/*
 * Keeps the catalog of posting types the system can take over and the logic around each type's
 * start date. Each TipoContabilizable pairs a key from the constants below with a display name, a
 * separate configuration key and a description, and De finds an entry by its key. A stored date
 * string is read with Interpretar and written back with Escribir, both fixed to yyyy-MM-dd.
 * Contabiliza then decides whether a document date falls on or after that start. AvisoCambio
 * builds the warning text meant to come before a start date is set, moved or removed.
 */
namespace IxriZo.Core.Contabilidad;

/// <summary>La fecha desde la que el sistema se hace cargo de un tipo de póliza que hasta entonces se generaba a mano.</summary>
/// <remarks>
/// <para>
/// La fecha es el inicio de la contabilidad de ese tipo: el sistema contabiliza lo que ocurre desde esa fecha y hacia adelante,
/// y los meses anteriores se dan por capturados a mano.
/// </para>
/// </remarks>
public sealed record TipoContabilizable(
    string Clave,
    string Nombre,
    string ClaveConfig,
    string Descripcion);

/// <summary>
/// Holds no state: every member is a constant, the fixed catalog or a pure function of its
/// arguments, so nothing has to be set up or called in a particular order.
/// </summary>
public static class InicioContabilizacion
{
    /// <summary>La fecha se guarda y se transporta como <c>yyyy-MM-dd</c>.</summary>
    /// <remarks>No se usa ShortDatePattern: depende de la cultura de la máquina y en 05/03/2026 no se sabe si es marzo o mayo.</remarks>
    public const string Formato = "yyyy-MM-dd";

    /// <summary>
    /// These strings are the keys that De compares against TipoContabilizable.Clave. The value must
    /// match, not the constant's name, and each value appears in exactly one entry of Tipos.
    /// </summary>
    public const string VentasCobrosGastos = "VENTAS_COBROS_GASTOS";
    public const string ComprasPagos = "COMPRAS_PAGOS";
    public const string DevolucionesVenta = "DEVOLUCIONES_VENTA";
    public const string NotasCreditoClientes = "NOTAS_CREDITO_CLIENTES";
    public const string RecargasMonedero = "RECARGAS_MONEDERO";
    public const string PuntosLealtad = "PUNTOS_LEALTAD";
    public const string CortesCaja = "CORTES_CAJA";
    public const string DevolucionesSaldoFavor = "DEVOLUCIONES_SALDO_FAVOR";
    public const string AnticiposClientes = "ANTICIPOS_CLIENTES";
    public const string MermasDiferencias = "MERMAS_DIFERENCIAS_INVENTARIO";
    /// <summary>
    /// The key stored here is DEVOLUCIONES_NOTAS_PROVEEDOR, which does not repeat the constant's
    /// name. Anything that saves or compares this key must use that value.
    /// </summary>
    public const string CreditosProveedor = "DEVOLUCIONES_NOTAS_PROVEEDOR";
    public const string Propinas = "PROPINAS";
    public const string FacturasDirectas = "FACTURAS_DIRECTAS";
    public const string NominaPatronal = "NOMINA_PATRONAL";
    public const string TraspasosCaja = "TRASPASOS_CAJA";
    public const string TraspasosInventario = "TRASPASOS_INVENTARIO";
    public const string AperturaInventario = "APERTURA_INVENTARIO";
    public const string OtrosCargosIva = "OTROS_CARGOS_IVA";
    public const string CreditosProveedorAplicados = "CREDITOS_PROVEEDOR_APLICADOS";

    /// <summary>
    /// There are nineteen entries, one per constant above, in the order listed. ClaveConfig is kept
    /// apart from Clave and cannot be derived from it: the first two entries use
    /// CONT_AUTOMATICA_DESDE and CONT_POLIZAS_COMPRAS_DESDE, while the rest start with CONT_DESDE_.
    /// A new type needs both a constant and an entry here, or De throws for its key.
    /// </summary>
    public static readonly IReadOnlyList<TipoContabilizable> Tipos =
    [
        new(VentasCobrosGastos, "Ventas, cobros a clientes y gastos",
            "CONT_AUTOMATICA_DESDE", "Cada día de ventas (ingreso y costo) y sus cancelaciones, cada cobro a cliente y los gastos que se quedaron sin póliza."),
        new(ComprasPagos, "Compras y pagos a proveedores",
            "CONT_POLIZAS_COMPRAS_DESDE", "Cada compra (inventario e IVA pendiente contra Proveedores) y cada pago (Proveedores contra Caja o Bancos, y el IVA que se acredita)."),
        new(DevolucionesVenta, "Devoluciones de venta",
            "CONT_DESDE_DEVOLUCIONES_VENTA", "Cada devolución de mercancía de un cliente: devoluciones sobre ventas e IVA contra el dinero que se regresó, y el costo que vuelve al inventario."),
        new(NotasCreditoClientes, "Notas de crédito a clientes",
            "CONT_DESDE_NOTAS_CREDITO_CLIENTES", "Cada nota de crédito timbrada a un cliente: devoluciones y notas de crédito sobre ventas e IVA contra su cuenta, y el costo de lo que regresó al inventario con ella."),
        new(RecargasMonedero, "Recargas de monedero",
            "CONT_DESDE_RECARGAS_MONEDERO", "Cada recarga de monedero COBRADA: el dinero que entró (Caja, Bancos o la terminal) contra el saldo que se le debe al cliente (Monedero y vales). Su consumo ya lo asienta la venta."),
        new(PuntosLealtad, "Puntos de lealtad (método «pasivo al otorgar»)",
            "CONT_DESDE_PUNTOS_LEALTAD", "Solo con el método «pasivo al otorgar»: los puntos que se otorgan (pasivo con el cliente al valor de canje), los que se quitan al cancelar o devolver su venta y los que caducan sin canjearse (otros ingresos). Su canje ya lo asienta la venta."),
        new(CortesCaja, "Cortes de caja",
            "CONT_DESDE_CORTES_CAJA", "Cada Corte Z cerrado: el fondo, los retiros e incrementos capturados a mano y el vaciado del cajón contra la bóveda, y la diferencia del arqueo a sobrantes o faltantes por aclarar. Lo demás del cajón ya lo asienta su póliza."),
        new(DevolucionesSaldoFavor, "Devoluciones de saldo a favor",
            "CONT_DESDE_DEVOLUCIONES_SALDO_FAVOR", "Cada devolución del saldo a favor de un cliente: Clientes contra la Caja, el banco, la terminal o el monedero por donde salió el dinero, y su cancelación al revés. Desde esta fecha la póliza de clientes ya no las asienta."),
        new(AnticiposClientes, "Anticipos de clientes",
            "CONT_DESDE_ANTICIPOS", "Cada anticipo de un pedido o de una orden de lavandería: el dinero que entró contra Anticipos de clientes y el IVA que se causa al cobrarlo, y su devolución al revés. Desde esta fecha la venta que lo aplica ya no vuelve a causar ese IVA."),
        new(MermasDiferencias, "Mermas y diferencias de inventario",
            "CONT_DESDE_MERMAS_DIFERENCIAS", "Cada día y almacén: las mermas y los desperdicios (también lo preparado que se canceló de la comanda) contra Mermas, y los ajustes y el conteo físico contra Diferencias de inventario, al costo promedio que congeló el kardex."),
        new(CreditosProveedor, "Devoluciones y notas de crédito de proveedores",
            "CONT_DESDE_CREDITOS_PROVEEDOR", "Cada devolución de mercancía al proveedor (Proveedores contra Inventarios a la base de su compra) y su cancelación al revés, y cada nota de crédito sin mercancía (contra Descuentos sobre compras), con el IVA que deja de estar pendiente o de ser acreditable. Desde esta fecha el pago de una compra con devoluciones acredita solo el IVA de lo que se quedó."),
        new(Propinas, "Propinas del personal",
            "CONT_DESDE_PROPINAS", "La propina de cada ticket, por la forma con que se cobró (Caja, la terminal o el banco) contra Propinas por pagar al personal, en la póliza de ventas del día; y cada reparto de propinas, que la entrega en efectivo (Propinas por pagar contra Caja). Lo no repartido sigue como pasivo."),
        new(FacturasDirectas, "Facturas directas (sin ticket)",
            "CONT_DESDE_FACTURAS_DIRECTAS", "Cada factura timbrada que no sale de un ticket: Ventas y el IVA e IEPS de su XML contra la forma con que entró a la caja (o contra Clientes si es PPD), y el costo de lo que salió del almacén; su cancelación al revés. Desde esta fecha el complemento de pago de una factura directa pasa su IVA a trasladado y su nota de crédito se asienta."),
        new(NominaPatronal, "Cuotas patronales, impuesto sobre nóminas y provisiones de nómina",
            "CONT_DESDE_NOMINA_PATRONAL", "Al generar la póliza de un período de nómina que termina desde esta fecha (Nóminas → Reportes de nómina → «Generar póliza»), una segunda póliza con las cuotas patronales al IMSS, al SAR y al INFONAVIT, el impuesto estatal sobre nóminas y las provisiones de aguinaldo, vacaciones y prima vacacional, cada una contra su pasivo; y la de los recibos carga a la provisión lo que se paga de aguinaldo, prima vacacional y vacaciones gozadas."),
        new(TraspasosCaja, "Traspasos entre cajas",
            "CONT_DESDE_TRASPASOS_CAJA", "Cada traspaso entre cajas ACEPTADO cuyo efectivo pasa a una tienda con otra cuenta de Caja: cargo a la Caja de la tienda que recibe y abono a la de la que envía. Entre cajas que asientan en la misma cuenta no hay nada que asentar, y los rechazados y cancelados nunca movieron dinero. La póliza del corte de cada caja no los cuenta: tienen esta póliza propia."),
        new(TraspasosInventario, "Traspasos de mercancía entre tiendas",
            "CONT_DESDE_TRASPASOS_INVENTARIO", "Cada traspaso de mercancía que llega a una tienda con otra cuenta de Inventarios: cargo al Inventarios de la que recibe y abono al de la que envía, al costo con que salió, en la fecha en que llegó; entre dos razones sociales, cada libro su mitad contra partes relacionadas. Lo perdido en el camino, a Mermas de la que lo envió al cerrarse el traspaso. Dentro de la misma tienda no hay nada que asentar."),
        new(AperturaInventario, "Existencia inicial y carga masiva de inventario",
            "CONT_DESDE_APERTURA_INVENTARIO", "Cada día y almacén: la mercancía que entra sin compra —el saldo inicial al dar de alta un artículo y la carga masiva de existencias— contra Saldos iniciales (no contra resultados: ya existía y no estaba en el libro), al costo que congeló el kardex o, en la carga masiva, al que tenía el artículo justo antes. Si la carga baja la existencia, al revés."),
        new(OtrosCargosIva, "Otros cargos y notas de débito con IVA",
            "CONT_DESDE_OTROS_CARGOS_IVA", "Cada «Otros cargos» a un cliente o nota de débito de un proveedor capturados con IVA: en clientes, Clientes contra la contrapartida de otros cargos por la base y el IVA trasladado NO cobrado (pasa a cobrado con el cobro a cuenta, a lo más antiguo); en proveedores, la contrapartida por la base y el IVA pendiente de acreditar contra Proveedores. Desde esta fecha el libro mensual de clientes y proveedores ya no los asienta."),
        new(CreditosProveedorAplicados, "Créditos de devolución aplicados a una compra",
            "CONT_DESDE_CREDITOS_PROVEEDOR_APLICADOS", "Cada vez que el crédito de una devolución a proveedor acaba de pagar OTRA compra —al capturarla, al asignar el saldo a favor o aplicando su folio en Cuentas por pagar—: el IVA de esa compra pasa de pendiente de acreditar a acreditable, porque la compensación extingue la deuda y el art. 1-B de la LIVA la cuenta como pago. Deshacer la aplicación lo asienta al revés. Sin esta fecha ese IVA se queda pendiente para siempre.")
    ];

    /// <summary>
    /// Searches the list in order with ordinal, case-sensitive equality and returns the first entry
    /// whose Clave matches. A key not in Tipos, such as "propinas" in lower case, throws an
    /// ArgumentException naming the parameter instead of returning null. Callers therefore always
    /// get either a TipoContabilizable or an exception.
    /// </summary>
    public static TipoContabilizable De(string clave) =>
        Tipos.FirstOrDefault(t => t.Clave == clave)
        ?? throw new ArgumentException($"No hay un tipo contabilizable con la clave «{clave}».", nameof(clave));

    /// <summary>Interpreta la fecha guardada. Lo vacío y lo que no tiene el formato dan null.</summary>
    /// <remarks>Solo acepta <c>yyyy-MM-dd</c>: si alguien escribe el día después en una cultura dd/MM, se rechaza en vez de leer mal.</remarks>
    public static DateTime? Interpretar(string? valor)
    {
        // Null becomes an empty string, which fails the exact parse and returns null. The Trim is
        // needed because DateTimeStyles.None rejects surrounding whitespace, so " 2026-03-05 "
        // parses to 5 March 2026 only after trimming. The invariant culture keeps the parse
        // independent of the machine. Input such as "05/03/2026", or an impossible date such as
        // "2026-02-30", yields null.
        if (!DateTime.TryParseExact((valor ?? "").Trim(),
                Formato, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var f))
            return null;
        // The format carries no time, so the parsed value is already midnight. Taking Date keeps
        // the result a plain date for the comparison in Contabiliza.
        return f.Date;
    }

    /// <summary>
    /// Does the reverse of Interpretar. The time of day is dropped, so 5 March 2026 at 14:30 is
    /// written as 2026-03-05. Null is written as an empty string, which Interpretar reads back as
    /// null, so a cleared date round-trips.
    /// </summary>
    public static string Escribir(DateTime? fecha) => fecha?.Date.ToString(Formato, System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>Si la fecha del documento cae desde la fecha de inicio.</summary>
    public static bool Contabiliza(DateTime? inicio, DateTime fechaDocumento) =>
        inicio is { } i && fechaDocumento.Date >= i.Date;

    /// <summary>El aviso previo a cambiar el inicio: si se quita la fecha, qué se contabilizará desde la nueva y si se mueve hacia atrás.</summary>
    public static string AvisoCambio(TipoContabilizable tipo, DateTime? antes, DateTime? nueva)
    {
        // A null new date means the start date is being removed. The previous date plays no part
        // in this message.
        if (nueva is null)
            return $"Se va a QUITAR la fecha de inicio de «{tipo.Nombre}».\n\nEl sistema dejará de contabilizarlo solo. Lo ya contabilizado no se toca.";

        // The date is shown day first for the reader, unlike the stored Formato. The paragraphs
        // are separated by blank lines made with \n.
        var t = $"Desde el {nueva:dd/MM/yyyy} el sistema contabilizará solo «{tipo.Nombre}»: {tipo.Descripcion}\n\n" +
                "Lo anterior a esa fecha NO se genera: se da por capturado a mano.";

        // The extra warning needs both a previous date and a strictly earlier new one. With antes
        // on 1 March 2026 and nueva on 15 January 2026, documents dated 15 January through 28
        // February start passing Contabiliza. With no previous date, or with an equal or later
        // one, nothing is added.
        if (antes is { } ant && nueva < ant)
            t += $"\n\nATENCIÓN: la fecha se mueve HACIA ATRÁS (antes era el {ant:dd/MM/yyyy}). Lo de en medio se volverá " +
                 "contabilizable, aunque caiga en meses ya declarados.";

        // The returned text always holds the description paragraph and the hand-captured notice,
        // plus the backward-move warning when it applies.
        return t;
    }
}
