namespace IxriZo.Core.Correo;

/// <summary>
/// Lo que se hace con un documento al cerrarse. <see cref="Motivo"/> explica por qué el plan no es el que pedía el modo.
/// </summary>
public sealed record PlanEnvioDocumento(bool Imprime, bool Envia, bool Pregunta, string Motivo)
{
    /// <summary>El plan se apartó del modo configurado (hay motivo).</summary>
    public bool Degradado => Motivo.Length > 0;
}

/// <summary>
/// Decide qué hace <em>este</em> documento al cerrarse: si se imprime, si sale por correo o si se le pregunta al cajero.
///
/// Sin ninguna dependencia: la misma función sirve para enseñar el plan antes del envío y para
/// ejecutarlo, de modo que la vista previa y lo que pasa no se contradigan.
/// </summary>
public static class EnvioDocumento
{
    /// <summary>Valor del catálogo que conserva la conducta de siempre: imprime (<see cref="ModoEnvioDocumento.Imprimir"/>).</summary>
    public const string ValorImprimir = "";

    /// <summary>Se le pregunta al cajero si quiere mandarlo por correo; si no, sigue impreso.</summary>
    public const string ValorPreguntar = "PREGUNTAR";

    /// <summary>El documento no se imprime: se manda.</summary>
    public const string ValorSoloCorreo = "CORREO";

    /// <summary>Imprime y manda, sin preguntar.</summary>
    public const string ValorAmbos = "AMBOS";

    /// <summary>
    /// Los documentos para los que el envío por correo está cableado.
    /// </summary>
    public static IReadOnlyList<string> Cableados { get; } =
    [
        "TICKET_VENTA", "COTIZACION", "FACTURA", "COMPLEMENTO_PAGO",
    ];

    /// <summary>¿Hay cableado de envío para este documento? Indiferente de mayúsculas.</summary>
    public static bool EstaCableado(string? idDocumento)
    {
        // Null or blank ids are never wired, which also keeps them out of the comparison loop.
        if (string.IsNullOrWhiteSpace(idDocumento)) return false;
        foreach (string d in Cableados)
            if (string.Equals(d, idDocumento, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Lo que el catálogo trae de fábrica: <see cref="ModoEnvioDocumento.Preguntar"/> para factura y complemento de pago, e
    /// <see cref="ModoEnvioDocumento.Imprimir"/> para el resto.
    /// </summary>
    public static ModoEnvioDocumento ModoDeFabrica(string? idDocumento)
    {
        // Null and padded ids are normalised before comparing, so " factura " still gets the
        // Preguntar default.
        string id = (idDocumento ?? string.Empty).Trim();
        return id.Equals("FACTURA", StringComparison.OrdinalIgnoreCase)
            || id.Equals("COMPLEMENTO_PAGO", StringComparison.OrdinalIgnoreCase)
                ? ModoEnvioDocumento.Preguntar
                : ModoEnvioDocumento.Imprimir;
    }

    /// <summary>
    /// Traducción del ajuste. Vacío o un valor que esta versión no conoce caen a <paramref name="defecto"/>, no a error.
    /// </summary>
    /// <param name="capturado">El valor guardado del ajuste.</param>
    public static ModoEnvioDocumento Modo(string? capturado, ModoEnvioDocumento defecto = ModoEnvioDocumento.Imprimir)
    {
        // Trimming first means a stored value of spaces behaves like the empty Imprimir value and
        // returns the default.
        string v = (capturado ?? string.Empty).Trim();
        if (v.Length == 0) return defecto;
        if (v.Equals(ValorPreguntar, StringComparison.OrdinalIgnoreCase)) return ModoEnvioDocumento.Preguntar;
        if (v.Equals(ValorSoloCorreo, StringComparison.OrdinalIgnoreCase)) return ModoEnvioDocumento.SoloCorreo;
        if (v.Equals(ValorAmbos, StringComparison.OrdinalIgnoreCase))      return ModoEnvioDocumento.ImprimirYEnviar;
        // An unknown word returns the caller's default rather than Imprimir, so values written by
        // a newer catalogue degrade to whatever the caller considers safe.
        return defecto;
    }

    /// <summary>El valor con que se guarda un modo; <see cref="ModoEnvioDocumento.Imprimir"/> es <c>""</c>, no una palabra.</summary>
    public static string Valor(ModoEnvioDocumento modo) => modo switch
    {
        ModoEnvioDocumento.Preguntar       => ValorPreguntar,
        ModoEnvioDocumento.SoloCorreo      => ValorSoloCorreo,
        ModoEnvioDocumento.ImprimirYEnviar => ValorAmbos,
        _                                   => ValorImprimir,
    };

    /// <summary>
    /// Resuelve qué se hace con un documento que acaba de guardarse.
    /// </summary>
    /// <param name="modo">El modo ya traducido con <see cref="Modo"/>.</param>
    /// <param name="hayDestinatario">Hay un correo al cual mandarlo. Sin correo no hay adónde mandarlo.</param>
    /// <param name="correoConfigurado">La salida de correo del sistema está configurada. Sin eso, ni ofrecer ni mandar.</param>
    /// <param name="esReimpresion">El documento ya había salido antes: el correo se ofrece en vez de mandarse solo.</param>
    public static PlanEnvioDocumento Resolver(ModoEnvioDocumento modo, bool hayDestinatario, bool correoConfigurado, bool esReimpresion)
    {
        // Imprimir never looks at recipient or mail setup, so it never carries a motive and is
        // never reported as degraded.
        if (modo == ModoEnvioDocumento.Imprimir)
            return new PlanEnvioDocumento(Imprime: true, Envia: false, Pregunta: false, Motivo: string.Empty);

        // This check must come before the Preguntar branch and the impediment check: a reprint in
        // SoloCorreo or Ambos is turned into asking, which still prints, so a reprint never leaves
        // the document unprinted.
        if (esReimpresion && modo != ModoEnvioDocumento.Preguntar)
            return ResolverPreguntar(hayDestinatario, correoConfigurado, "Es una reimpresión: el documento sale en papel y el correo se ofrece en vez de mandarse solo, para no dejarle al cliente un segundo comprobante que no pidió.");

        // Plain Preguntar carries no motive because asking is exactly what the mode requested.
        if (modo == ModoEnvioDocumento.Preguntar) return ResolverPreguntar(hayDestinatario, correoConfigurado, string.Empty);

        // Without a recipient or mail setup, SoloCorreo and Ambos both fall back to print only,
        // and the motive marks the plan as degraded.
        string? impedimento = Impedimento(hayDestinatario, correoConfigurado);
        if (impedimento is not null)
            return new PlanEnvioDocumento(Imprime: true, Envia: false, Pregunta: false,
                Motivo: impedimento + " El documento se imprime.");

        // Only Ambos prints here; SoloCorreo sends without paper.
        return new PlanEnvioDocumento(
            Imprime: modo == ModoEnvioDocumento.ImprimirYEnviar,
            Envia:   true,
            Pregunta: false,
            Motivo:  string.Empty);
    }

    /// <summary>
    /// Even when asking, the document always prints; the question only decides whether a mail is
    /// added.
    /// </summary>
    private static PlanEnvioDocumento ResolverPreguntar(bool hayDestinatario, bool correoConfigurado, string motivoPrevio)
    {
        string? impedimento = Impedimento(hayDestinatario, correoConfigurado);
        // An impediment replaces any earlier reprint motive, because the reason the mail cannot go
        // matters more than why it was not automatic.
        if (impedimento is not null)
            return new PlanEnvioDocumento(Imprime: true, Envia: false, Pregunta: false, Motivo: impedimento);

        return new PlanEnvioDocumento(Imprime: true, Envia: false, Pregunta: true, Motivo: motivoPrevio);
    }

    /// <summary>Por qué no se puede mandar, o <c>null</c> si hay con qué. El orden importa: no tiene sentido culpar al correo por un cliente sin mail.</summary>
    private static string? Impedimento(bool hayDestinatario, bool correoConfigurado)
    {
        // The recipient is checked first, so with both missing the cashier is sent to the customer
        // record.
        if (!hayDestinatario)       return "No hay correo a quién mandarlo: captúrelo en la ficha del cliente.";
        if (!correoConfigurado)     return "La salida de correo del sistema no está configurada (Configuración → Correo electrónico).";
        return null;
    }
}
