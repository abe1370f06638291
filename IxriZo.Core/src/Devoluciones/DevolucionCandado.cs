namespace IxriZo.Core.Devoluciones;

/// <summary>
/// El candado de la devolución.
///
/// La política admite estos modos:
///   – solo ticket       : ExigeTicket = true,  ExigeCliente = false
///   – cliente o ticket  : ExigeTicket = false, ExigeCliente = true
///   – sin exigencias    : ExigeTicket = false, ExigeCliente = false
///
/// Es contrato puro porque la decisión debe ser testeable sin ventana.
/// </summary>
public static class DevolucionCandado
{
    /// <summary>Lo que la caja ya tiene en la mano cuando intenta devolver.</summary>
    public readonly record struct Captura(
        bool TieneTicket,
        bool TieneCliente);

    /// <summary>La política de la tienda, con sus flags ya resueltos.</summary>
    public readonly record struct Politica(
        bool ExigeTicket,
        bool ExigeCliente)
    {
        public bool ExigeAlgo => ExigeTicket || ExigeCliente;

        /// <summary>La tienda no exige nada: el candado está abierto.</summary>
        public static readonly Politica SinExigencias = new(false, false);
    }

    /// <summary>
    /// El veredicto. Si <see cref="PuedeAutorizarse"/> es true el supervisor
    /// puede levantar el candado, y <see cref="Motivo"/> explica el bloqueo.
    /// </summary>
    public readonly record struct Veredicto(
        bool Permite,
        bool PuedeAutorizarse,
        string Motivo)
    {
        /// <summary>
        /// A free verdict has nothing to authorize, so PuedeAutorizarse is false and Motivo is
        /// empty.
        /// </summary>
        public static readonly Veredicto Libre = new(true, false, string.Empty);
    }

    public static Veredicto Revisar(Captura c, Politica p)
    {
        // With no requirement the captured data is never looked at; even an empty capture passes.
        if (!p.ExigeAlgo)
            return Veredicto.Libre;

        // Checked before the customer rule, so a till that requires both gets the ticket message
        // when the ticket is missing, even if the customer is also missing.
        if (p.ExigeTicket && !c.TieneTicket)
            return new Veredicto(
                false, true,
                "Esta caja exige el TICKET de la venta para devolver.\n\n" +
                "Sin él nadie puede comprobar que la mercancía salió de esta tienda " +
                "ni a qué precio se cobró: entra al almacén algo que quizá nunca se " +
                "vendió y sale del cajón el dinero que lo paga.\n\n" +
                "Busque el ticket con «Buscar folio», o pida autorización para " +
                "devolver sin él.");

        // A ticket also satisfies this rule, so with a ticket and no customer the return passes.
        // Both blocking verdicts allow supervisor override.
        if (p.ExigeCliente && !c.TieneCliente && !c.TieneTicket)
            return new Veredicto(
                false, true,
                "Esta caja exige saber A QUIÉN se le devuelve.\n\n" +
                "Sin cliente ni ticket, la devolución no deja a nadie a quien " +
                "preguntarle después de dónde salió esa mercancía, y de ese dato " +
                "dependen el abono a su cuenta y la reversa de sus puntos.\n\n" +
                "Elija el cliente, cargue el ticket de la venta, o pida autorización.");

        // Reached only when every active requirement is met.
        return Veredicto.Libre;
    }

    /// <summary>
    /// Convierte los dos permisos crudos de BD en la política del candado;
    /// un permiso ausente vale false.
    /// </summary>
    public static Politica Leer(bool? exigeTicket, bool? exigeCliente)
    {
        // A missing permission never tightens the lock: (null, null) gives SinExigencias.
        return new Politica(
            ExigeTicket: exigeTicket ?? false,
            ExigeCliente: exigeCliente ?? false);
    }
}
