namespace IxriZo.Core.Compras;

/// <summary>
/// Las casillas del catálogo de formas de pago que deciden si una forma sirve para una compra
/// o para un pago a un proveedor.
/// </summary>
public readonly record struct CasillasPagoProveedor(
    bool CreditoProveedores = false,
    bool CreditoClientes = false,
    bool EsAplicacionAnticipo = false,
    bool EsMonedero = false,
    bool PorPuntos = false,
    bool EsHabitacion = false,
    bool EsCreditoDevolucionProveedor = false);

/// <summary>
/// Con qué uso queda una forma de pago para un proveedor y, si se rechaza, por qué.
/// </summary>
public readonly record struct VeredictoFormaProveedor(UsoFormaProveedor Uso, string Motivo)
{
    public bool EsRechazo => Uso == UsoFormaProveedor.Rechazada;

    public bool EsCredito => Uso == UsoFormaProveedor.CreditoDelProveedor;
}

/// <summary>
/// Las formas de pago de una compra se dividen en dos sentidos, y un cobro NO es el otro.
///   · Forma de <b>cobro</b>: el dinero entra a la venta (Efectivo, Tarjeta, Cheque…) —
///     lo que hay que cobrarle al cliente.
///   · Forma de <b>pago</b> de una compra: con lo que SALE el dinero de nuestra caja.
/// </summary>
public static class FormaPagoProveedor
{
    /// <summary>
    /// ¿La forma puede capturarse en una compra a un proveedor, y con cuál uso?
    /// El NOMBRE es solo para el mensaje. <paramref name="casillas"/>: la fila del catálogo;
    /// <see langword="null"/> = el catálogo no respondió → se rechaza y se explica.
    /// </summary>
    public static VeredictoFormaProveedor AlCapturarCompra(string? nombre, CasillasPagoProveedor? casillas)
    {
        string etq = Nombre(nombre);

        // A null row means the catalog gave no answer; the purchase is refused, because guessing
        // could leave it paid without payment or on credit without a debt.
        if (casillas is not { } f)
            return No(
                $"No se pudo consultar qué es la forma de pago {etq} (las casillas del catálogo de formas de pago). " +
                $"Sin saberlo, la compra podría quedar pagada sin haberse pagado, o a crédito sin deberse.\n\n" +
                $"Vuelva a intentarlo; si persiste, revise la conexión con la base de datos.");

        // Supplier credit is checked before the customer-balance flags, so a row that also marks a
        // customer flag still counts as a purchase owed to the supplier rather than being refused.
        if (f.CreditoProveedores)
            return new VeredictoFormaProveedor(UsoFormaProveedor.CreditoDelProveedor, string.Empty);

        // Reached only when supplier credit is off: a form marked as credit for customers alone
        // would record the purchase as paid, so it is refused instead of treated as debt.
        if (f.CreditoClientes)
            return No(
                $"La forma de pago {etq} está marcada como crédito a CLIENTES, no como crédito a proveedores. " +
                $"Con ella la compra quedaría como PAGADA: no aparecería en el estado de cuenta del " +
                $"proveedor ni en Cuentas por pagar, aunque se le debe.\n\n" +
                $"Para comprar a crédito, marque también «Crédito a proveedores» {EnLaForma(nombre)} (Catálogos → Formas de pago) " +
                $"o elija la forma que ya la tenga. Si la compra sí se pagó, elija la forma con la que " +
                $"salió el dinero.");

        // Advances, wallets, points and room charges move a customer's balance, not our cash, so
        // any one of them rules the form out; the text returned names which one it is.
        if (SaldoDeCliente(f) is { } damero)
            return No(
                $"La forma de pago {etq} {damero}: con ella no sale dinero hacia el proveedor, y la compra quedaría " +
                $"como pagada sin haberse pagado.\n\n" +
                $"Elija la forma con la que se pagó o, si la compra queda a deber, la de crédito a proveedores.");

        // A supplier's return credit is accepted when capturing, but callers that record the
        // purchase map this use to a refusal through MotivoNoSirveParaLaCompra.
        if (f.EsCreditoDevolucionProveedor)
            return new VeredictoFormaProveedor(UsoFormaProveedor.CreditoAFavorNuestro, string.Empty);

        return new VeredictoFormaProveedor(UsoFormaProveedor.Dinero, string.Empty);
    }

    /// <summary>
    /// Lo que se muestra cuando el usuario pone como forma el CRÉDITO QUE EL PROVEEDOR YA DEBE.
    /// </summary>
    public static string MotivoCreditoAFavorNoEsPago(string? nombre) =>
        $"La forma de pago {Nombre(nombre)} es el CRÉDITO QUE EL PROVEEDOR YA DEBE por una devolución de " +
        $"mercancía: no es dinero que salga del cajón. Registrarla como pago bajaría lo que se le debe " +
        $"sin que hubiera salido un peso, y la caja cerraría con faltante.\n\n" +
        $"No se registró nada. El crédito de una devolución se aplica al pagarle al proveedor, no se " +
        $"captura como forma de pago. Para este movimiento, elija la forma con la que salió el dinero " +
        $"(efectivo, transferencia, cheque…).";

    /// <summary>
    /// El motivo para <b>registrar la compra</b>, o <see langword="null"/> si la forma sirve.
    /// </summary>
    public static string? MotivoNoSirveParaLaCompra(string? nombre, CasillasPagoProveedor? casillas)
    {
        var v = AlCapturarCompra(nombre, casillas);
        // Only a refusal or the return credit yields a message; debt or money yields null.
        return v.Uso switch
        {
            UsoFormaProveedor.Rechazada           => v.Motivo,
            UsoFormaProveedor.CreditoAFavorNuestro => MotivoCreditoAFavorNoEsPago(nombre),
            _ => null,
        };
    }

    /// <summary>
    /// ¿La forma puede registrarse como un PAGO a un proveedor, y con cuál uso?
    /// A diferencia de <see cref="AlCapturarCompra"/>, aquí una forma de crédito se rechaza:
    /// con ella no sale dinero.
    /// </summary>
    public static VeredictoFormaProveedor AlPagar(string? nombre, CasillasPagoProveedor? casillas)
    {
        string etq = Nombre(nombre);

        if (casillas is not { } f)
            return No(
                $"No se pudo consultar qué es la forma de pago {etq} (las casillas del catálogo de formas de pago). " +
                $"Sin saberlo, el pago podría bajar lo que se le debe al proveedor sin que haya salido dinero.\n\n" +
                $"No se registró nada. Vuelva a intentarlo; si persiste, revise la conexión con la base de datos.");

        // Unlike capture, any credit flag refuses a payment, since no money leaves the till and
        // the debt would drop without being paid.
        if (f.CreditoProveedores || f.CreditoClientes)
            return No(
                $"La forma de pago {etq} es de CRÉDITO: con ella no sale dinero, así que no paga nada. " +
                $"Registrar este pago bajaría lo que se le debe al proveedor sin haberle pagado, y la " +
                $"contabilidad seguiría diciendo que se le debe.\n\n" +
                $"No se registró nada. Elija la forma con la que salió el dinero (efectivo, transferencia, cheque…).");

        if (SaldoDeCliente(f) is { } damero)
            return No(
                $"La forma de pago {etq} {damero}: con ella no sale dinero hacia el proveedor, y el pago bajaría " +
                $"lo que se le debe sin haberle pagado.\n\n" +
                $"No se registró nada. Elija la forma con la que salió el dinero (efectivo, transferencia, cheque…).");

        // The return credit comes back as its own use, not as money, so SeOfreceAlPagar hides it
        // and each caller decides how to treat it.
        if (f.EsCreditoDevolucionProveedor)
            return new VeredictoFormaProveedor(UsoFormaProveedor.CreditoAFavorNuestro, string.Empty);

        return new VeredictoFormaProveedor(UsoFormaProveedor.Dinero, string.Empty);
    }

    /// <summary>
    /// ¿La forma se ofrece en el combo de la compra? Sin casillas se ofrece y se decide al guardar.
    /// </summary>
    public static bool SeOfreceAlCapturarCompra(CasillasPagoProveedor? casillas) =>
        casillas is not { } f || f.CreditoProveedores || SaldoDeCliente(f) is null;

    /// <summary>
    /// ¿La forma se ofrece al pagarle al proveedor? Solo las que entregan dinero.
    /// </summary>
    public static bool SeOfreceAlPagar(CasillasPagoProveedor? casillas) =>
        casillas is null || AlPagar(null, casillas).Uso == UsoFormaProveedor.Dinero;

    /// <summary>
    /// El motivo para no guardar una compra que queda a deber sin proveedor, o
    /// <see langword="null"/> si tiene proveedor o no queda a deber.
    /// </summary>
    public static string? MotivoCreditoSinProveedor(decimal quedaADeber, bool tieneProveedor)
    {
        // Debts of half a cent or less count as settled, so rounding leftovers such as 0.004 never
        // block the save.
        if (tieneProveedor || quedaADeber <= 0.005m)
            return null;

        return $"Esta compra queda a deber ${quedaADeber:N2} y no tiene proveedor: la deuda quedaría a nombre del " +
               $"«PROVEEDOR GENERAL», que no es nadie a quien pagarle ni con quien conciliar su estado de cuenta.\n\n" +
               $"Elija el proveedor o, si la compra se pagó completa, capture en los pagos todo lo que se pagó.";
    }

    /// <summary>
    /// Checked in a fixed order, so a row with several flags is described by the first match, e.g.
    /// advance before wallet.
    /// </summary>
    static string? SaldoDeCliente(CasillasPagoProveedor f)
    {
        if (f.EsAplicacionAnticipo) return "aplica el ANTICIPO que dejó un cliente";
        if (f.EsMonedero) return "descuenta el MONEDERO de un cliente";
        if (f.PorPuntos) return "canjea los PUNTOS de lealtad de un cliente";
        if (f.EsHabitacion) return "carga el importe a la HABITACIÓN de un huésped";
        return null;
    }

    /// <summary>
    /// A blank name gives the fallback word so the messages still read correctly; other names are
    /// trimmed and quoted.
    /// </summary>
    static string Nombre(string? nombre) =>
        string.IsNullOrWhiteSpace(nombre) ? "elegida" : "«" + nombre.Trim() + "»";

    static string EnLaForma(string? nombre) =>
        string.IsNullOrWhiteSpace(nombre) ? "en esa forma" : "en «" + nombre.Trim() + "»";

    static VeredictoFormaProveedor No(string motivo) =>
        new VeredictoFormaProveedor(UsoFormaProveedor.Rechazada, motivo);
}
