using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Compras;

/// <summary>
/// Crédito de una devolución a proveedor, tal como se leyó al capturar el folio.
/// </summary>
/// <param name="Folio">El folio de la devolución.</param>
/// <param name="IdProveedor">El proveedor dueño de la devolución: su crédito no paga la deuda de otro proveedor.</param>
/// <param name="NombreProveedor">Solo para el mensaje.</param>
/// <param name="Saldo">El saldo de crédito vigente de la devolución, leído al capturar.</param>
/// <param name="Vigente">Si la devolución no está cancelada.</param>
/// <param name="Fecha">Fecha de la devolución.</param>
public readonly record struct CreditoLeido(
    string Folio,
    int IdProveedor,
    string NombreProveedor,
    decimal Saldo,
    bool Vigente,
    DateTime Fecha);

/// <summary>
/// El resultado de validar el crédito capturado: si procede, <see cref="Monto"/> es el importe que se aplica.
/// </summary>
/// <param name="Procede">Si el crédito se puede aplicar.</param>
/// <param name="Monto">El importe que se aplica; cero si no procede.</param>
/// <param name="Motivo">Si no procede, por qué; cadena vacía si procede. Texto listo para la ventana.</param>
public readonly record struct CreditoResultado(
    bool Procede,
    decimal Monto,
    string Motivo);

/// <summary>
/// Validación del crédito de una devolución a proveedor aplicado al pago de una compra, y sus textos.
/// </summary>
public static class CreditoProveedorPlan
{
    /// <summary>
    /// Fixed to es-MX so that amounts always show the Mexican separators, whatever the thread
    /// culture is.
    /// </summary>
    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>El monto en pesos, con dos decimales.</summary>
    public static string Pesos(decimal v) => "$" + v.ToString("N2", Mx);

    /// <summary>
    /// AwayFromZero, so 2.345 becomes 2.35. Banker's rounding, the Math.Round default, would give
    /// 2.34.
    /// </summary>
    public static decimal Redondear(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Por qué no se puede usar el folio, listo para mostrarlo en pantalla; <see langword="null"/> si sirve
    /// para este pago.
    /// </summary>
    public static string MotivoNoUsable(CreditoLeido? credito, string folioTecleado, int idProveedorDelPago)
    {
        string folio = (folioTecleado ?? string.Empty).Trim();
        if (folio.Length == 0) return "Capture el folio de la devolución a proveedor (el de su comprobante).";

        // The checks run in order: an empty folio, then a missing one, then a cancelled one, then
        // the wrong supplier, then no balance. Only the first failure is reported.
        if (credito is not { } c) return "No existe una devolución a proveedor con el folio «" + folio + "». Revise el folio impreso en el comprobante.";
        if (!c.Vigente) return "La devolución " + c.Folio + " está cancelada: su crédito no se puede usar para pagar.";
        if (c.IdProveedor != idProveedorDelPago)
            return $"La devolución {c.Folio} es del proveedor «{c.NombreProveedor}» (clave {c.IdProveedor.ToString(CultureInfo.InvariantCulture)}), " +
                   $"no del proveedor al que se paga (clave {idProveedorDelPago.ToString(CultureInfo.InvariantCulture)}): el crédito de un proveedor no paga la deuda de otro.";
        // This uses the balance read at capture time. A balance spent since then is handled
        // separately by MotivoGastadoEntreCapturaYGuardado.
        if (c.Saldo <= 0m) return "La devolución " + c.Folio + " ya no tiene crédito disponible.";

        return null;
    }

    /// <summary>
    /// El monto que se le propone al abrir el crédito: lo que falta por pagar, acotado a lo que el
    /// folio tiene vivo.
    /// </summary>
    public static decimal Propuesto(decimal saldo, decimal porPagar) =>
        Redondear(Math.Max(0m, Math.Min(saldo, porPagar)));

    /// <summary>
    /// Valida el folio (<see cref="MotivoNoUsable"/>) y el importe capturado contra el saldo del crédito y
    /// lo que falta por pagar.
    /// </summary>
    /// <param name="monto">El importe capturado.</param>
    /// <param name="porPagar">Lo que falta por pagar: el crédito no da cambio.</param>
    public static CreditoResultado Validar(CreditoLeido? credito, string folioTecleado, int idProveedorDelPago, decimal monto, decimal porPagar)
    {
        string queNo = MotivoNoUsable(credito, folioTecleado, idProveedorDelPago);
        if (queNo is not null) return new CreditoResultado(false, 0, queNo);
        // This is safe because MotivoNoUsable returns null only when credito has a value.
        var c = credito!.Value;

        // This is checked before the amount, so an amount typed with nothing owed gets this
        // message rather than an amount error.
        if (porPagar <= 0m)
            return new CreditoResultado(false, 0, "No hay nada por pagar: el crédito no da cambio ni deja saldo a favor con el proveedor.");

        // The amount is rounded to cents before the comparisons. For example, 10.004 becomes
        // 10.00, so it can fit a 10.00 balance.
        decimal termino = Redondear(monto);
        if (termino <= 0m)
            return new CreditoResultado(false, 0, "Capture el importe que se aplica del crédito.");
        // This compares against the unrounded balance and the unrounded pending amount as they
        // arrive.
        if (termino > c.Saldo)
            return new CreditoResultado(false, 0, $"La devolución {c.Folio} tiene {Pesos(c.Saldo)} de crédito: no se pueden aplicar {Pesos(termino)}.");
        // The credit gives no change. Anything above what is owed is rejected, not trimmed down.
        if (termino > porPagar)
            return new CreditoResultado(false, 0, $"Lo que hay por pagar es {Pesos(porPagar)}: el crédito no da cambio ni deja saldo a favor, así que se " +
                                                  $"aplican {Pesos(porPagar)} como máximo.");

        return new CreditoResultado(true, termino, string.Empty);
    }

    /// <summary>
    /// Reparte el monto del crédito entre los importes en orden, sin pasar de cada importe ni del monto.
    /// </summary>
    public static IReadOnlyList<decimal> Recortar(IReadOnlyList<decimal> importes, decimal monto)
    {
        // A null list gives an empty result. The output always has the same length as the input.
        var pendiente = new decimal[importes?.Count ?? 0];
        decimal por = Redondear(Math.Max(0m, monto));
        for (int i = 0; i < pendiente.Length; i++)
        {
            // Negative amounts count as zero. Each row takes what remains, in order, so for
            // amounts [30, 50] and a monto of 60 the result is [30, 30], and a monto of 100 gives
            // [30, 50].
            decimal x = Math.Min(Redondear(Math.Max(0m, importes![i])), por);
            pendiente[i] = x;
            por -= x;
        }
        return pendiente;
    }

    /// <summary>
    /// Si el abono del crédito le deja saldo a favor al proveedor, el texto para la pantalla;
    /// <see langword="null"/> si no.
    /// </summary>
    public static string MotivoSaldoAFavor(decimal saldoTrasAbono, decimal montoCredito)
    {
        // Only a negative balance after the payment means the supplier would end up in credit.
        // Exactly zero is accepted.
        if (saldoTrasAbono >= 0) return null;
        // This recovers the balance before the payment. For example, an after-payment balance of
        // −20 with a credit of 50 means 30 was owed.
        decimal estabaElSaldo = Redondear(Math.Max(0m, saldoTrasAbono + montoCredito));
        return string.Concat(
            $"Al proveedor se le debe {Pesos(estabaElSaldo)} en su estado de cuenta: el crédito no puede pagar {Pesos(montoCredito)}, porque ",
            "le dejaría saldo a favor. Aplique del crédito como máximo lo que se debe.");
    }

    /// <summary>El texto para cuando el crédito se gastó en otra caja entre la captura y el guardado.</summary>
    public static string MotivoGastadoEntreCapturaYGuardado(string folio, decimal saldoVivo, decimal monto)
    {
        string f = string.IsNullOrWhiteSpace(folio) ? "de la devolución elegida" : folio.Trim();
        string quedaba = saldoVivo <= 0 ? "ya no le queda crédito" : "solo le quedan " + Pesos(Redondear(saldoVivo));
        return string.Concat(
            $"El crédito {f} se gastó desde otra caja entre la captura y el guardado: {quedaba} y se le están " +
            $"aplicando {Pesos(Redondear(monto))}.\n\n",
            "La compra NO se guardó. Vuelva a elegir la forma de pago y capture el importe sobre el crédito que queda, o pague con la forma con la que salió el dinero.");
    }

    /// <summary>
    /// El texto para cuando el folio dejó de señalar al mismo renglón del estado de cuenta entre la captura y el guardado.
    /// </summary>
    public static string MotivoOtroRenglon(string folio)
    {
        string f = string.IsNullOrWhiteSpace(folio) ? "la devolución elegida" : folio.Trim();
        return "El folio " + f + " dejó de señalar al mismo renglón del estado de cuenta del proveedor entre la captura y el guardado.\n\n" +
               "La compra NO se guardó. Vuelva a elegir la forma de pago y consulte otra vez el folio del crédito.";
    }

    /// <summary>
    /// El crédito aplicado no puede superar lo que falta por pagar de la compra con las demás formas de pago;
    /// <see langword="null"/> si cabe.
    /// </summary>
    public static string MotivoCreditoNoCabeEnLaCompra(decimal total, decimal dinero, decimal credito)
    {
        decimal aplica = Redondear(credito);
        if (aplica <= 0) return null;
        // Negative money counts as zero, and the pending amount is never below zero. For example,
        // a total of 100 with 70 in money leaves 30, so a credit of 30 fits and 30.01 does not.
        decimal falta = Redondear(Math.Max(0m, Redondear(total) - Redondear(Math.Max(0m, dinero))));
        if (aplica <= falta) return null;
        return string.Concat(
            $"El crédito de devolución aplicado ({Pesos(aplica)}) es más de lo que falta por pagar de esta compra " +
            $"({Pesos(falta)} de un total de {Pesos(Redondear(total))}, con {Pesos(Redondear(Math.Max(0m, dinero)))} ",
            "capturados en otras formas de pago). El crédito no da cambio ni deja saldo a favor con el proveedor: el excedente se gastaría del crédito sin cubrir nada.\n\n" +
            "No se registró nada. Baje el importe del crédito o el de las otras formas de pago, y vuelva a elegir esta forma para capturar el importe del crédito en su ventana.");
    }

    /// <summary>
    /// El texto para una compra sin proveedor; <see langword="null"/> si tiene proveedor.
    /// </summary>
    public static string MotivoSinProveedor(int idProveedor)
    {
        // Zero and negative ids both count as having no supplier.
        if (idProveedor > 0) return null;
        return "Esta compra todavía no tiene proveedor, y el crédito de una devolución es de UN proveedor: solo paga lo que ese proveedor cobra.\n\n" +
               "Elija el proveedor de la compra y vuelva a elegir esta forma de pago.";
    }

    /// <summary>
    /// La parte del texto que dice en qué moneda está la factura.
    /// </summary>
    public static string MotivoOtraMoneda(string moneda)
    {
        string m = (moneda ?? string.Empty).Trim();
        return (m.Length > 0 ? "es en " + m : "es en otra moneda") +
               ": una factura en otra moneda se paga con dinero, para que su fluctuación quede asentada";
    }

    /// <summary>
    /// El texto para una compra en otra moneda: el crédito de una devolución está en pesos.
    /// </summary>
    public static string MotivoCompraEnOtraMoneda(string moneda) =>
        "Esta compra " + MotivoOtraMoneda(moneda) + ", y el crédito de una devolución está en pesos: bajarle el saldo con el crédito dejaría lo que debe en su moneda calculado al tipo de cambio equivocado y la diferencia sin póliza.\n\n" +
        "Pague esta factura con la forma con la que salió el dinero. El crédito sigue entero: se aplica a una factura en pesos, o se le paga al proveedor con él desde Compras y Proveedores → Cuentas por pagar → Aplicar pago a proveedor.";

    /// <summary>
    /// El texto para cuando un complemento de pago lleva pagos capturados con el crédito de una devolución
    /// a proveedor; <see langword="null"/> si no hay ninguno.
    /// </summary>
    public static string MotivoComplementoConCredito(IEnumerable<(int IdPago, string FormaPago)> pagosConCredito)
    {
        // Sorting by id keeps the list in the message stable, whatever order the payments arrive
        // in. A null input counts as empty.
        var filas = (pagosConCredito ?? Array.Empty<(int, string)>()).OrderBy(p => p.IdPago).ToList();
        if (filas.Count == 0) return null;
        string tratado = string.Join(", ",
            filas.Select(p => $"el pago {p.IdPago} («{(string.IsNullOrWhiteSpace(p.FormaPago) ? "sin nombre" : p.FormaPago.Trim())}»)"));
        return
            "No se puede timbrar: " + tratado + " se capturó con una forma marcada como «Es el crédito que el proveedor ya nos debe». " +
            "Ese crédito es dinero que un PROVEEDOR nos debe por una devolución de mercancía: no es dinero que el cliente haya entregado, así que el complemento de pago no ampararía ningún pago ante el SAT y la caja cerraría con sobrante. " +
            "Elija la forma con que el cliente entregó el dinero; si lo que regresó fue mercancía de esa factura, emita una nota de crédito.";
    }
}
