using System.Globalization;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// El método de pago de la factura sale del SALDO del ticket, no del nombre de
/// la forma con la que se cobró: si una «Tarjeta (venta)» cobró todo el ticket,
/// el cliente ya pagó y la factura es PUE; si solo enganchó una parte y debe el
/// resto, es una factura a crédito (PPD) y el resto se reporta con complemento
/// de pago cuando él liquide.
/// </summary>
public static class MetodoPagoTicket
{
    /// <summary>La forma que el SAT reserva para cuando el pago no está integrado todavía.</summary>
    public const string FormaPorDefinir = "99";

    public const string PUE = "PUE";
    public const string PPD = "PPD";

    /// <summary>Ingreso: el ticket normal (I).</summary>
    public const string Ingreso = "I";

    /// <summary>Egreso: el ticket de devolución que acredita a un ticket anterior (E).</summary>
    public const string Egreso = "E";

    public const string MensajeSaldoIlegible =
        "No se pudo leer cuánto debe el ticket, y sin ese dato no se sabe si la "
        + "factura va como pagada (PUE) o a crédito (PPD). Revise la conexión y "
        + "vuelva a elegir el ticket.";

    public const string MensajePueSinForma =
        "Una factura ya cobrada (PUE) no puede llevar la forma de pago 99 "
        + "«Por definir» ni ir sin forma: la 99 solo va con PPD (regla 2.7.1.29 "
        + "de la RMF). Elija la forma con la que se cobró.\n\n"
        + "Si se cobró con una forma que no tiene clave SAT —o la tiene en 99—, "
        + "capture su clave en Catálogos → Del negocio → Formas de Pago para que "
        + "no se vuelva a preguntar.";

    public const string MensajeSinMetodoNiForma =
        "La factura no tiene método ni forma de pago, y no hay de dónde saber si "
        + "ya se cobró: si se cobró, es PUE con la forma con la que se cobró; si "
        + "queda saldo, PPD con la forma 99 «Por definir».";

    public const string MensajePpdConForma =
        "Una factura PPD (pago en parcialidades o diferido) lleva la forma 99 "
        + "«Por definir»: sus pagos se declaran después con el complemento de "
        + "pago. Si ya se cobró, es PUE con la forma con la que se cobró.";

    public const string MensajeEgresoSoloPue =
        "Una nota de crédito (egreso) va siempre con el método PUE (guía de "
        + "llenado del Anexo 20, Apéndice 5).";

    public const string MensajeEgresoSinForma =
        "Una nota de crédito (egreso) no lleva la forma 99 «Por definir» ni puede "
        + "ir sin forma: lleva la de la factura que acredita —o la de la "
        + "devolución—, o 15 «Condonación» si esa factura no se ha pagado (guía "
        + "de llenado del Anexo 20, Apéndice 5).";

    public const string DondeSeCorrigePendiente =
        "No se mandó al PAC: el comprobante queda pendiente con su folio. Corrija "
        + "el método o la forma de pago —al volver a facturar el ticket, o con "
        + "«Re-timbrar» en la factura— y vuelva a timbrarlo.";

    /// <summary>
    /// Decide el método de un ticket timbrado en venta.
    ///
    /// El saldo manda sobre cualquier otra cosa: lo que el cliente no ha
    /// liquidado de la venta es una factura a crédito (PPD, forma 99). Solo
    /// cuando el saldo es cero —el ticket quedó liquidado— la factura va en PUE,
    /// con la forma que más monto cobró de <paramref name="cobros"/> o, si no
    /// hay ninguna, con <paramref name="formaSatPorOmision"/>.
    /// </summary>
    public static Decision Decidir(
        decimal saldoPendiente,
        IEnumerable<Cobro> cobros,
        string formaSatPorOmision = "")
    {
        // Any positive balance, however small, forces PPD with form 99; zero or a negative balance
        // counts as settled and falls through to PUE.
        if (saldoPendiente > 0m)
            return new Decision(PPD, FormaPorDefinir, liquidado: false);

        // Credit-account, keyless, 99 and non-positive charges are ignored, so a sale paid only on
        // customer credit reaches the fallback here.
        var forma = FormaPredominante(cobros);
        if (string.IsNullOrWhiteSpace(forma))
            forma = (formaSatPorOmision ?? string.Empty).Trim();
        // Con saldo cero la factura va en PUE, y el catálogo de cfdi40 ya no
        // admite la «99 Por definir» con PUE. Si no quedó una clave real no se
        // inventa otra: se deja el campo capturable en vez de armar un CFDI que
        // el timbrado va a rechazar.
        if (!FormaValidaParaPue(forma))
            forma = string.Empty;
        return new Decision(PUE, forma, liquidado: true);
    }

    /// <summary>
    /// El por qué contra un ticket con saldo, o "" si el par se puede timbrar.
    /// </summary>
    public static string MotivoContraSaldo(string metodo, decimal? saldoPendiente)
    {
        // A null balance means it could not be read, and that blocks stamping even when the method
        // is PPD.
        if (saldoPendiente is null)
            return MensajeSaldoIlegible;
        // Only PUE with a positive balance is rejected; PPD with a zero balance passes this check.
        if (string.Equals(metodo?.Trim(), PUE, StringComparison.OrdinalIgnoreCase)
            && saldoPendiente > 0m)
        {
            return
                $"El ticket todavía debe ${saldoPendiente.Value.ToString(
                    "N2", CultureInfo.InvariantCulture)}, así que no se puede facturar como pagado (PUE): el SAT lo daría por cobrado y ya no admitiría el complemento de pago. Se factura con método PPD y forma 99; cuando el cliente pague, se emite su complemento.";
        }
        return string.Empty;
    }

    /// <summary>
    /// ¿La clave sirve para una factura PUE? PUE pide una forma de pago real:
    /// la «99 Por definir» quedó fuera por la regla 2.7.1.29 de la RMF y el
    /// catálogo de cfdi40. El vacío tampoco sirve: no es una forma.
    /// </summary>
    public static bool FormaValidaParaPue(string formaSat) =>
        !string.IsNullOrWhiteSpace(formaSat) && !EsPorDefinir(formaSat);

    public static bool EsPorDefinir(string claveSat) =>
        string.Equals(claveSat?.Trim(), FormaPorDefinir, StringComparison.Ordinal);

    /// <summary>
    /// El par de la factura, método y forma, ya contra catálogo, o el motivo
    /// de rechazo.
    ///
    /// SOLO completa los campos vacíos, según lo que la propia factura ya
    /// afirma: una factura PPD es a plazos y «99 Por definir» es la forma que
    /// el SAT reserva para esos pagos, así que se completa con ella. Un método
    /// PUE con forma en blanco o 99 queda rechazado, igual que un PPD que traiga
    /// una forma real o un método que no está en el catálogo.
    /// </summary>
    public static ParTimbrado ParaTimbrar(string tipoComprobante, string metodoPago,
                                          string formaPago)
    {
        // The method is upper-cased so later comparisons against PUE and PPD can be ordinal.
        var metodo = (metodoPago ?? string.Empty).Trim().ToUpperInvariant();
        // A single digit such as "3" becomes "03" here, so "9" is also treated as 99 by every
        // check below.
        var forma = NormalizarClave(formaPago);

        // Egreso is checked before the method branches because a credit note has its own rules:
        // PPD is rejected for it, and 99 is never completed.
        if (string.Equals((tipoComprobante ?? string.Empty).Trim(), Egreso,
                          StringComparison.OrdinalIgnoreCase))
        {
            // Nota de crédito: el SAT la exige PUE (guía de llenado del Anexo
            // 20, Apéndice 5) y la forma de pago la trae la factura que
            // acredita —o la devolución—. Sin ella, o con la 99, se rechaza.
            if (!string.IsNullOrEmpty(metodo) && metodo != PUE)
                return Rechazar(MensajeEgresoSoloPue);
            if (string.IsNullOrEmpty(forma) || EsPorDefinir(forma))
                return Rechazar(MensajeEgresoSinForma);
            // A blank method is the only thing filled in for a credit note, and Motivo records
            // that it was filled.
            return string.IsNullOrEmpty(metodo)
                ? Completar(PUE, forma, "La nota de crédito venía sin método de pago: un egreso va siempre en PUE.")
                : new ParTimbrado(true, PUE, forma, string.Empty);
        }

        // With no method, the form decides it: 99 implies PPD, any other non-empty key implies
        // PUE.
        if (string.IsNullOrEmpty(metodo))
        {
            // Una factura sin método ni es impecable ni imposible: con forma de
            // pago ya cobrada (PUE), con la forma 99 queda abierta a complemento
            // (PPD), y solo sin ninguna no se sabe.
            if (string.IsNullOrEmpty(forma))
                return Rechazar(MensajeSinMetodoNiForma);
            return EsPorDefinir(forma)
                ? Completar(PPD, FormaPorDefinir, "La factura venía sin método de pago: con la forma 99 «Por definir» solo puede ir PPD.")
                : Completar(PUE, forma, "La factura venía sin método de pago: con una forma de pago real ya está cobrada (PUE).");
        }
        if (metodo == PPD)
        {
            // PPD manda forma 99 «Por definir». Si la factura PPD viene sin
            // forma se autollena con ella; con una forma real se rechaza.
            if (string.IsNullOrEmpty(forma))
                return Completar(PPD, FormaPorDefinir,
                    "La factura PPD venía sin forma de pago: con PPD la forma es 99 «Por definir».");
            // A PPD invoice that already carries 99 passes with an empty Motivo, so Completado
            // stays false.
            return EsPorDefinir(forma)
                ? new ParTimbrado(true, PPD, FormaPorDefinir, string.Empty)
                : Rechazar(MensajePpdConForma);
        }
        if (metodo == PUE)
        {
            // PUE con forma imposible se rechaza en vez de dejarlo al PAC: la
            // regla 2.7.1.29 de la RMF prohíbe 99.
            if (!FormaValidaParaPue(forma))
                return Rechazar(MensajePueSinForma);
            return new ParTimbrado(true, PUE, forma, string.Empty);
        }
        // The message shows the method already trimmed and upper-cased, not as it was typed.
        return Rechazar(
            $"El método de pago «{metodo}» no está en el catálogo del SAT: es PUE si ya se cobró, o PPD si queda saldo.");
    }

    /// <summary>
    /// Rejections carry an empty method and form, so callers must read Motivo, not the pair.
    /// </summary>
    private static ParTimbrado Rechazar(string motivo) => new(false, string.Empty, string.Empty, motivo);

    /// <summary>
    /// Completar is Timbrable with a non-empty Motivo; that is what ParTimbrado.Completado tests.
    /// </summary>
    private static ParTimbrado Completar(string metodo, string forma, string motivo) =>
        new(true, metodo, forma, motivo);

    /// <summary>
    /// La forma de pago del SAT a declarar, para una venta ya liquidada:
    /// la que suma más monto cobrado. Una venta mixta de $10 efectivo + $5
    /// tarjeta declara la 01. En un empate gana la que apareció primero.
    /// Los cobros a crédito del cliente, los que no traen clave SAT, los de
    /// la genérica 99 y los de monto cero o negativo no participan; una venta
    /// sin cobros válidos declara forma vacía.
    /// </summary>
    public static string FormaPredominante(IEnumerable<Cobro> cobros)
    {
        if (cobros == null)
            return string.Empty;
        var porForma = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var orden = new List<string>();
        // The order list remembers when each key first appears, so the tie-break does not depend
        // on dictionary order.
        foreach (var cobro in cobros)
        {
            if (cobro.EsCreditoClientes)
                continue; // a cuenta de crédito: el cliente queda a deber, no entrega nada
            if (string.IsNullOrWhiteSpace(cobro.ClaveSat)
                || EsPorDefinir(cobro.ClaveSat)
                || cobro.Monto <= 0m)
            {
                // These skipped charges leave no entry at all, not a zero total.
                continue; // sin clave SAT, la genérica 99 o sin monto
            }
            if (!porForma.ContainsKey(cobro.ClaveSat))
            {
                porForma[cobro.ClaveSat] = 0m;
                orden.Add(cobro.ClaveSat);
            }
            porForma[cobro.ClaveSat] += cobro.Monto;
        }
        var mejor = string.Empty;
        // Starting at zero with a strict comparison means ties keep the earlier key. Example: 01
        // $10 then 04 $10 gives 01.
        var mejorMonto = 0m;
        foreach (var clave in orden)
        {
            if (porForma[clave] > mejorMonto)
            {
                mejorMonto = porForma[clave];
                mejor = clave;
            }
        }
        return mejor;
    }

    /// <summary>Frase corta para la caja y la ventana de facturación.</summary>
    public static string Explicar(Decision d)
    {
        // Liquidado is checked first, so an unsettled decision never shows a form even if one was
        // set.
        if (!d.Liquidado)
            return "Ticket con saldo pendiente: se factura en PPD con forma 99, y sus pagos se reportan con complemento de pago.";
        if (!string.IsNullOrWhiteSpace(d.FormaSat))
            return $"Ticket liquidado: se factura en PUE con la forma de pago {d.FormaSat} (con la que se cobró).";
        return "Ticket liquidado: se factura en PUE. Seleccione la forma de pago con la que se cobró.";
    }

    private static string NormalizarClave(string clave)
    {
        var k = (clave ?? string.Empty).Trim();
        // Only a single digit is padded; "1" becomes "01", while "001" or "A" are left as they
        // are.
        return k.Length == 1 && char.IsDigit(k[0]) ? "0" + k : k;
    }

    public readonly struct Cobro
    {
        public Cobro(string claveSat, decimal monto, bool esCreditoClientes = false)
        {
            // The key is normalized on construction, so "1" and "01" add into the same total in
            // FormaPredominante.
            ClaveSat = NormalizarClave(claveSat);
            Monto = monto;
            EsCreditoClientes = esCreditoClientes;
        }

        public string ClaveSat { get; }
        public decimal Monto { get; }

        /// <summary>
        /// Cobro a cargo de la cuenta del cliente (crédito a clientes): no
        /// compite en la ponderación de <see cref="FormaPredominante"/>.
        /// </summary>
        public bool EsCreditoClientes { get; }
    }

    public readonly struct Decision
    {
        public Decision(string metodo, string formaSat, bool liquidado)
        {
            Metodo = metodo;
            FormaSat = formaSat;
            Liquidado = liquidado;
        }

        /// <summary>PUE si está liquidado, PPD si queda saldo.</summary>
        public string Metodo { get; }

        /// <summary>Clave SAT sugerida: predominante al liquidar, «99» si queda saldo.</summary>
        public string FormaSat { get; }

        /// <summary>True cuando la venta ya no deja saldo en el ticket.</summary>
        public bool Liquidado { get; }

        public bool EsPue => string.Equals(Metodo, PUE, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>El par de la factura después de <see cref="ParaTimbrar"/>.</summary>
    public readonly struct ParTimbrado
    {
        public ParTimbrado(bool timbrable, string metodo, string forma, string motivo)
        {
            Timbrable = timbrable;
            Metodo = metodo;
            Forma = forma;
            Motivo = motivo;
        }

        /// <summary>False si el par no se puede corregir solo y hay que rechazar.</summary>
        public bool Timbrable { get; }

        /// <summary>PPD o PUE ya en forma de CFDI; vacío si faltaba con qué decidir.</summary>
        public string Metodo { get; }

        /// <summary>La forma tal como queda para timbrar: puede haberse completado sola.</summary>
        public string Forma { get; }

        /// <summary>Por qué se completó o se rechazó; vacío si venía válido.</summary>
        public string Motivo { get; }

        /// <summary>
        /// Completado means it was filled in automatically; a pair that arrived valid has an empty
        /// Motivo.
        /// </summary>
        public bool Completado => Timbrable && Motivo.Length > 0;
    }
}
