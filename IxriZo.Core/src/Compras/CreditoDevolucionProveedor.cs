namespace IxriZo.Core.Compras;

/// <summary>
/// Reglas y textos de la devolución a proveedor por sus tres vías: nota de crédito, forma de pago y
/// saldo a favor.
/// </summary>
public static class CreditoDevolucionProveedor
{
    /// <summary>Tipo de aplicación «PAGO».</summary>
    public const string TipoPago = "PAGO";

    /// <summary>Tipo de aplicación «COMPRA».</summary>
    public const string TipoCompra = "COMPRA";

    /// <summary>Tipo de aplicación «NOTA».</summary>
    public const string TipoNota = "NOTA";

    /// <summary>
    /// El texto de <see cref="MotivoFacturaAbierta"/> cuando no se pudo comprobar lo que todavía debe la
    /// factura de la compra.
    /// </summary>
    public const string NoSeComproboElAdeudo = "No se pudo comprobar cuánto debe todavía la factura de esta compra, y el reembolso en efectivo solo procede sobre una factura que ya se pagó. Registre la devolución como NOTA DE CRÉDITO —si va a emitir su CFDI— o como SALDO A FAVOR.";

    /// <summary>El texto para cuando ninguna forma de pago del catálogo recibe dinero.</summary>
    public const string SinFormasQueRecibanDinero = "Ninguna forma de pago puede recibir el dinero que entrega el proveedor: ninguna tiene marcada «Se puede usar en retiros e incrementos de caja». Se marca en Catálogos → Formas de Pago. Mientras tanto, registre la devolución como nota de crédito o como saldo a favor.";

    /// <summary>El texto para cuando el catálogo de formas de pago no se pudo leer o está vacío.</summary>
    public const string CatalogoFormasIlegible = "No se pudo leer el catálogo de formas de pago —o no hay ninguna capturada—, así que no se sabe por dónde podría entrar el dinero que entrega el proveedor. Registre la devolución como nota de crédito o como saldo a favor, o cierre este cuadro y vuelva a intentarlo.";

    /// <summary>Frase para la forma de pago que no aplica a retiros e incrementos.</summary>
    internal const string SinRetiros = "La forma de pago seleccionada no aplica a retiros e incrementos, por lo que no puede recibir dinero del proveedor.";

    /// <summary>El camino de recuperación que se le sugiere al cajero.</summary>
    internal const string Camino = " Elija una forma de pago que sí pueda recibirlo, o use la nota de crédito.";

    /// <summary>Compara un tipo de aplicación contra el esperado, sin importar espacios ni mayúsculas.</summary>
    public static bool EsTipoAplicacion(string tipo, string esperado) =>
        string.Equals((tipo ?? string.Empty).Trim(), esperado, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Si el canal elegido no puede usarse, el texto que se le va a decir al cajero en pantalla;
    /// <see langword="null"/> si sí puede. Solo aplica al canal de la forma de pago.
    /// </summary>
    public static string MotivoNoUsable(CanalCreditoProveedor canal, bool formaAplicaRetiros, bool cajaDescuentaCompras, decimal? adeudoCompra)
    {
        // Only the FormaPago channel moves cash. Nota de crédito and saldo a favor never get a
        // reason here.
        if (canal != CanalCreditoProveedor.FormaPago) return null;

        // La factura abierta se revisa antes que la forma y la caja.
        if (MotivoFacturaAbierta(adeudoCompra) is { } abierta) return abierta;

        // When both the payment method and the cash box fail, both problems are reported together.
        // This way the cashier does not fix one and then hit the other.
        if (!formaAplicaRetiros && !cajaDescuentaCompras)
            return "La forma de pago seleccionada no aplica a retiros e incrementos, por lo que no puede recibir dinero del proveedor. " + SinCajaQueDescuenta + Camino;

        // The text is the same as SinRetiros + Camino but is written inline. Keep the two in step
        // if either one changes.
        if (!formaAplicaRetiros)
            return "La forma de pago seleccionada no aplica a retiros e incrementos, por lo que no puede recibir dinero del proveedor. Elija una forma de pago que sí pueda recibirlo, o use la nota de crédito.";

        // The payment method is usable but the cash box does not discount purchases. Only the
        // credit note is suggested, because changing the payment method would not help.
        if (!cajaDescuentaCompras)
            return SinCajaQueDescuenta + " Mientras tanto, use la nota de crédito.";

        return null;
    }

    /// <summary>
    /// El motivo de no reembolsar en efectivo sobre esta compra; <see langword="null"/> si el reembolso procede.
    /// </summary>
    /// <param name="adeudoCompra">Lo que la compra todavía debe; <see langword="null"/> si no se pudo comprobar.</param>
    public static string MotivoFacturaAbierta(decimal? adeudoCompra)
    {
        // A null debt means it could not be checked. That blocks the cash refund, just as an open
        // debt does.
        if (adeudoCompra is not { } adeudo) return NoSeComproboElAdeudo;
        // Medio centavo o menos no cuenta como adeudo.
        return adeudo > 0.005m
            ? TextoFacturaAbierta(adeudo)
            : null;
    }

    /// <summary>
    /// El texto para cuando la factura de la compra todavía tiene adeudo.
    /// </summary>
    public static string TextoFacturaAbierta(decimal adeudo) =>
        "La factura de esta compra todavía debe " + CreditoProveedorPlan.Pesos(adeudo) +
        ", así que el proveedor no reembolsa en efectivo: acredita la factura. Registre la devolución como NOTA DE CRÉDITO —si va a emitir su CFDI— o como SALDO A FAVOR. El reembolso en efectivo es para la factura que ya se le pagó.";

    /// <summary>El canal recomendado.</summary>
    public static CanalCreditoProveedor CanalSugerido() => CanalCreditoProveedor.NotaCredito;

    /// <summary>
    /// El motivo, en el idioma de la pantalla, de que no entre dinero al cajón por una devolución.
    /// </summary>
    public static string MotivoDineroNoEntro(MotivoSinAsientoCompra motivo, string nombreForma = null)
    {
        // Whitespace-only names count as missing, and the generic wording is used instead.
        string forma = (nombreForma ?? string.Empty).Trim();
        string quien = forma.Length > 0 ? "La forma «" + forma + "»" : "La forma de pago seleccionada";

        // Ninguno returns an empty string rather than null. Callers should test for emptiness, not
        // null.
        return motivo switch
        {
            MotivoSinAsientoCompra.Ninguno => string.Empty,

            MotivoSinAsientoCompra.InterruptorApagado =>
                SinCajaQueDescuenta + " Mientras tanto, use la nota de crédito.",

            MotivoSinAsientoCompra.FormaNoAplicaRetiros =>
                "La forma de pago seleccionada no aplica a retiros e incrementos, por lo que no puede recibir dinero del proveedor. " +
                "Elija una forma de pago que sí pueda recibirlo, o use la nota de crédito.",

            MotivoSinAsientoCompra.SinCajaAbierta =>
                "No hay una caja abierta donde registrar el dinero que entrega el proveedor, así que el reembolso no tiene dónde ingresar. " +
                "Habilite la caja de esta computadora y vuelva a intentarlo, o registre la devolución como nota de crédito o como saldo a favor del proveedor.",

            MotivoSinAsientoCompra.FormaEsCredito =>
                quien + " es el crédito que el proveedor nos otorga, no dinero que entregue, así que no hay nada que ingresar al cajón. " +
                "Elija una forma de pago que sí pueda recibirlo, o use la nota de crédito.",

            MotivoSinAsientoCompra.CreditoDeDevolucion =>
                quien + " es el crédito que el proveedor ya nos debe por una devolución: con ella el proveedor no entrega dinero, nos acredita mercancía, así que no hay nada que ingresar al cajón. " +
                "Elija una forma de pago que sí pueda recibirlo, o use la nota de crédito.",

            MotivoSinAsientoCompra.SinFormaDePago =>
                "No se eligió la forma de pago por la que el proveedor entrega el dinero: sin ella el corte lo clasificaría «SIN FORMA» y ninguna cuenta subiría. " +
                "Elija una forma de pago que sí pueda recibirlo, o use la nota de crédito.",

            MotivoSinAsientoCompra.MontoNegativo =>
                "El importe de la devolución no es positivo, así que no hay dinero que ingresar al cajón. Revise las cantidades que se devuelven.",

            MotivoSinAsientoCompra.NadaQueRevertir =>
                "El dinero de esta devolución ya está registrado en la caja: no se vuelve a ingresar.",

            _ => throw new ArgumentOutOfRangeException(nameof(motivo), motivo,
                "Motivo sin texto declarado para la devolución a proveedor.")
        };
    }

    /// <summary>
    /// Letra de un canal: «N» nota de crédito, «D» forma de pago, «S» saldo a favor.
    /// <see cref="CanalDeLetra"/> es la inversa.
    /// </summary>
    public static string LetraDe(CanalCreditoProveedor canal) => canal switch
    {
        CanalCreditoProveedor.NotaCredito => "N",
        CanalCreditoProveedor.FormaPago => "D",
        CanalCreditoProveedor.SaldoFavor => "S",
        _ => throw new ArgumentOutOfRangeException(nameof(canal), canal, "Canal de crédito sin letra declarada.")
    };

    /// <summary>Inversa de <see cref="LetraDe"/>.</summary>
    /// <returns><see langword="null"/> si la letra está ausente o es desconocida.</returns>
    public static CanalCreditoProveedor? CanalDeLetra(string letra) => (letra ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "N" => CanalCreditoProveedor.NotaCredito,
        "D" => CanalCreditoProveedor.FormaPago,
        "S" => CanalCreditoProveedor.SaldoFavor,
        _ => null
    };

    /// <summary>La ruta y la etiqueta de la casilla que hace que la caja descuente las compras.</summary>
    internal static readonly string SinCajaQueDescuenta = "La caja no descuenta las compras; el dinero devuelto no tiene dónde ingresar. Se activa en " + CasillaComprasCaja.Ruta + ", en la casilla «" + CasillaComprasCaja.Rotulo + "».";
}
