using IxriZo.Core.Ventas;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// Lo que hay que saber cuando una venta puede facturarse y se cobró <b>sin impuestos</b>.
///
/// Son reglas puras, sin SQL ni PAC: la lista de ids a facturar, la frase al usuario, si un ticket se timbra.
/// </summary>
public static class TicketSinImpuestos
{
    /// <summary>Clave de Configuracion: qué hacer con un ticket sin impuestos en la factura global.</summary>
    public const string ClaveGlobal = "CFDI_GLOBAL_TICKET_SIN_IMPUESTOS";

    /// <summary>Cómo se resuelve un ticket cobrado sin impuestos que se quiere facturar.</summary>
    public const string ComoSeResuelve =
        "Para facturarlo, cancele el ticket y vuelva a cobrarlo con los impuestos encendidos (el cliente paga la diferencia). " +
        "Si la caja está configurada para cobrar sin impuestos, revise esa configuración o el impuesto del artículo.";

    /// <summary>El aviso en caja cuando una venta que se va a facturar va sin impuestos.</summary>
    public const string MotivoCaja =
        "Esta venta se va a facturar y va SIN impuestos: un ticket cobrado sin impuestos no se factura, porque la factura " +
        "diría un importe distinto del cobrado. Encienda los impuestos (combo «Tasa») o cambie el documento a «Nota».";

    /// <summary>Los tres destinos de un ticket cobrado sin impuestos en una factura global.</summary>
    public enum EnLaGlobal
    {
        /// <summary>Se quita de la global: esa venta se queda sin CFDI.</summary>
        Quitar,
        /// <summary>No se hace la global.</summary>
        Detener,
        /// <summary>Se incluye en la global junto con los demás tickets.</summary>
        Incluir,
    }

    /// <summary>La clave de Configuracion como texto. Un valor desconocido —o vacío— es «Quitar».</summary>
    public static EnLaGlobal LeerEnLaGlobal(string valor)
    {
        // Null and whitespace both fall to the default arm, so a missing or blank setting behaves
        // as Quitar; matching ignores case, so "incluir" reads as Incluir.
        return (valor ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "DETENER" => EnLaGlobal.Detener,
            "INCLUIR" => EnLaGlobal.Incluir,
            _ => EnLaGlobal.Quitar,
        };
    }

    /// <summary>El texto del modo tal como lo lee <see cref="LeerEnLaGlobal"/>.</summary>
    public static string Texto(EnLaGlobal modo) => modo switch
    {
        EnLaGlobal.Detener => "DETENER",
        EnLaGlobal.Incluir => "INCLUIR",
        _ => "QUITAR",
    };

    /// <summary>
    /// Si un renglón lleva impuesto: IVA o IEPS por tasa mayor que cero, o un IEPS por cuota con importe. Exento y los
    /// objetos de impuesto <c>01</c> y <c>03</c> no llevan impuesto.
    /// </summary>
    public static bool EsGravado(string objetoImp, bool exento,
        decimal? tasaIva, decimal? tasaIeps, string iepsTipoFactor, decimal? iepsCuota)
    {
        // Exempt wins over any rate: an exempt line with a positive IVA rate still counts as not
        // taxed.
        if (exento) return false;

        // Trim so a padded "01 " or " 03" from storage still matches the two no-tax object codes.
        var objeto = (objetoImp ?? string.Empty).Trim();
        if (objeto == "01" || objeto == "03") return false;

        // Según el IEPS puede ser por Tasa o por Cuota: con los dos campos se cubren los dos casos.
        var cuota = string.Equals((iepsTipoFactor ?? string.Empty).Trim(), "Cuota", StringComparison.OrdinalIgnoreCase);

        // Nullable comparisons are false when the rate is null, so a missing rate never makes a
        // line taxed. The IEPS rate only counts for Tasa and the quota only for Cuota, so a stale
        // value in the other field is ignored.
        return (tasaIva > 0m) || (!cuota && tasaIeps > 0m) || (cuota && iepsCuota > 0m);
    }

    /// <summary>
    /// ¿Se cobró este renglón <b>sin impuestos</b> aunque su artículo sí los lleva? Solo cuando tiene importe, no se cobró
    /// impuesto, la tasa de IVA cobrada es cero y el artículo es gravado según <see cref="EsGravado"/>.
    /// </summary>
    public static bool SeCobroSinImpuestos(Renglon r)
    {
        // Zero or negative amounts (returns, discounts, empty lines) are never flagged.
        if (r.Importe <= 0m) return false;
        // Half a cent is the tolerance: tax charged of 0.004 still counts as charged without
        // taxes, 0.005 does not.
        if (Math.Abs(r.ImpuestoCobrado) >= 0.005m) return false;   // cobrado CON impuesto: no se cobró sin impuestos
        if (r.TasaIvaCobrada is null) return false;                // sin datos de tasa: no se decide

        // Any nonzero IVA rate charged means taxes were on, even if the tax amount rounded to
        // zero.
        if (r.TasaIvaCobrada.Value == 0m)
            return EsGravado(r.ObjetoImp, r.Exento, r.TasaIva, r.TasaIeps, r.IepsTipoFactor, r.IepsCuota);

        return false;
    }

    /// <summary>
    /// Lo que queda de un importe cobrado cuando se le quita el impuesto incluido. Con IEPS por cuota se usa la cuota;
    /// si no, la tasa de IEPS.
    /// </summary>
    public static decimal BaseIncluida(decimal importe, decimal cantidad,
        decimal tasaIva, decimal tasaIeps, decimal? iepsCuota)
    {
        // Zero or negative amounts yield a base of 0 without calling QuitarAlImporte.
        if (importe <= 0m) return 0m;
        // A positive quota switches IEPS to Cuota whatever the rate says; negative rates are
        // clamped to 0 before the call.
        var porCuota = iepsCuota is > 0m;
        return ImpuestoIncluido.QuitarAlImporte(importe, cantidad,
            Math.Max(0m, tasaIva), porCuota ? "Cuota" : "Tasa", porCuota ? iepsCuota!.Value : Math.Max(0m, tasaIeps));
    }

    /// <summary>
    /// Qué va a la factura, qué se queda fuera, y por qué si no se arma.
    /// </summary>
    public static DecisionLote DecidirLote(
        IReadOnlyList<int> lote,
        IReadOnlyDictionary<int, string> sinImpuestos,
        bool esGlobal,
        EnLaGlobal modo)
    {
        // A null batch is treated as empty, which ends with nothing to invoice and no message.
        lote ??= [];

        // Distinct por seguridad; el orden del lote se conserva.
        var malos = lote.Where(id => sinImpuestos is not null && sinImpuestos.ContainsKey(id))
                        .Distinct().ToList();

        // No flagged tickets: the batch passes through unchanged, duplicates included.
        if (malos.Count == 0)
            return new DecisionLote(lote, [], string.Empty);

        // Tickets without a folio show as "#id" in the message, e.g. sale 57 becomes "#57".
        var folios = malos.Select(id => Folio(sinImpuestos![id], id)).ToList();

        // Fuera de la global, un ticket sin impuestos detiene el lote entero.
        if (!esGlobal)
            return new DecisionLote([], [], MotivoNoSeFactura(folios));

        // Detener and the non-global case both return an empty list with a reason, so SeFactura is
        // false.
        if (modo == EnLaGlobal.Detener)
            return new DecisionLote([], [], MotivoGlobalDetenida(folios));

        // Incluir keeps the whole batch and reports no removed tickets.
        if (modo == EnLaGlobal.Incluir)
            return new DecisionLote(lote, [], string.Empty);

        // Quitar removes every occurrence of a flagged id, including repeats in the batch.
        var quedan = lote.Where(id => !malos.Contains(id)).ToList();
        return quedan.Count == 0
            ? new DecisionLote([], malos, MotivoGlobalVacia(folios))
            : new DecisionLote(quedan, malos, string.Empty);
    }

    static string Folio(string folio, int idVenta) =>
        string.IsNullOrWhiteSpace(folio) ? $"#{idVenta}" : folio.Trim();

    static string Lista(IReadOnlyCollection<string> folios)
    {
        // The cap keeps cashier messages short: 15 folios print the first 12 and then "y 3 más".
        var distintos = (folios ?? []).Where(f => !string.IsNullOrWhiteSpace(f)).Distinct().ToList();
        if (distintos.Count == 0) return "sin folio";
        return distintos.Count > 12
            ? $"{string.Join(", ", distintos.Take(12))} y {distintos.Count - 12} más"
            : string.Join(", ", distintos);
    }

    /// <summary>
    /// Singular wording only when exactly one folio is passed; the count is taken before blanks and
    /// duplicates are dropped.
    /// </summary>
    public static string MotivoNoSeFactura(IReadOnlyCollection<string> folios) =>
        ((folios ?? []).Count == 1
            ? $"El ticket {Lista(folios)} se cobró"
            : $"Los tickets {Lista(folios)} se cobraron")
            + " sin impuestos (IVA e IEPS en cero) y sus artículos sí los llevan: la factura diría un importe"
            + " distinto del que se cobró, así que no se factura. Para facturarlo, cancele el ticket y vuelva a"
            + " cobrarlo con los impuestos encendidos (el cliente paga la diferencia). Si la caja está configurada"
            + " para cobrar sin impuestos, revise esa configuración o el impuesto del artículo.";

    public static string MotivoGlobalDetenida(IReadOnlyCollection<string> folios) =>
        "La factura global no se generó: la selección trae tickets cobrados sin impuestos ("
        + Lista(folios) + "), y la configuración dice «Detener» (Configuración → Documentos y precios → "
        + "«Ticket cobrado sin impuestos, en la factura global»). Quítelos de la selección —esas ventas se "
        + "quedan sin CFDI— o cancélelos y vuelva a cobrarlos con impuestos.";

    public static string MotivoGlobalVacia(IReadOnlyCollection<string> folios) =>
        "No queda nada que facturar: todos los tickets elegidos se cobraron sin impuestos ("
        + Lista(folios) + ") y la configuración los deja fuera de la factura global (Configuración → "
        + "Documentos y precios → «Ticket cobrado sin impuestos, en la factura global»).";

    public static string AvisoGlobalSinEllos(IReadOnlyCollection<string> folios)
    {
        // The count includes blank folios that Lista leaves out, so the number can exceed the
        // folios listed.
        var quitados = (folios ?? []).Distinct().Count();
        return $"Fuera de la factura global: {quitados} ticket(s) cobrados sin impuestos ({Lista(folios ?? [])}). Esas ventas quedan "
             + "sin CFDI.";
    }

    /// <summary>
    /// Por qué una factura pendiente que ampara tickets cobrados sin impuestos no se timbra, en la global o en una
    /// factura normal.
    /// </summary>
    public static string MotivoTimbrado(bool esGlobal, IReadOnlyCollection<string> folios) =>
        (esGlobal
            ? "No se timbra: la factura global incluye tickets cobrados sin impuestos ("
              + Lista(folios) + ") y la configuración no los admite (Configuración → Documentos y precios → "
              + "«Ticket cobrado sin impuestos, en la factura global»). "
            : $"No se timbra: la factura ampara tickets cobrados sin impuestos ({Lista(folios)}) cuyos artículos sí los llevan, y el CFDI diría un "
              + "importe distinto del que se cobró. ")
        + "Esta factura pendiente no se va a timbrar. Para facturarlo, cancele el ticket y vuelva a cobrarlo con los impuestos "
        + "encendidos (el cliente paga la diferencia). Si la caja está configurada para cobrar sin impuestos, revise esa configuración o el impuesto del artículo.";

    /// <summary>Los datos de un renglón que la regla del cobro sin impuestos necesita.</summary>
    public readonly record struct Renglon(
        decimal Importe, decimal ImpuestoCobrado, decimal? TasaIvaCobrada,
        string ObjetoImp, bool Exento, decimal? TasaIva, decimal? TasaIeps, string IepsTipoFactor, decimal? IepsCuota);

    /// <summary>Lo que se hace con un lote: qué se factura, qué se deja fuera y el mensaje (vacío si no hay nada que contar).</summary>
    public readonly record struct DecisionLote(IReadOnlyList<int> Facturar, IReadOnlyList<int> Quitados, string Motivo)
    {
        /// <summary>Hay algo que facturar y ningún motivo que lo impida.</summary>
        public bool SeFactura => Motivo.Length == 0 && Facturar.Count > 0;
    }
}
