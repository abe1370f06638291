namespace IxriZo.Core.Ventas;

/// <summary>
/// El "después del cobro" del cajero: qué acciones se OFRECEN y cuáles se EJECUTAN.
/// </summary>
public static class DespuesDelCobro
{
    /// <summary>
    /// Cuál queda tildado por omisión: TODO menos factura. El cajero la tilda a mano cuando sí
    /// la piden.
    /// </summary>
    public static bool MarcadoPorOmision(Accion a) => a != Accion.Factura;

    /// <summary>
    /// Orden de las acciones: WhatsApp, Correo, Factura y al final la orden de surtido.
    /// Lo usan tanto <see cref="Armar"/> como <see cref="AEjecutar"/>.
    /// </summary>
    public static int OrdenDe(Accion a) => a switch
    {
        Accion.WhatsApp => 0,
        Accion.Correo => 1,
        Accion.Factura => 2,
        _ => 3, // OrdenSurtido
    };

    /// <summary>
    /// Lo que se OFRECE, con su tilde por omisión. Orden fijo: WhatsApp, Correo, Factura,
    /// orden de surtido.
    /// </summary>
    public static Plan Armar(IEnumerable<(Accion Accion, string Texto)> ofrecidos,
        IEnumerable<string> avisos)
    {
        // Se deduplica por acción (queda el primer ofrecimiento de cada una) y se ordena con
        // OrdenDe, sin depender del orden en que llegan los argumentos.
        var ofr = ofrecidos
            .GroupBy(o => o.Accion)
            .Select(g => g.First())
            .OrderBy(o => OrdenDe(o.Accion))
            .Select(o => new Ofrecimiento(o.Accion, o.Texto.Trim(), MarcadoPorOmision(o.Accion)))
            .ToList();
        // Blank or whitespace-only notices are dropped and the rest trimmed, so an empty notice
        // never makes the plan show.
        var avs = avisos
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => a.Trim())
            .ToList();
        return new Plan(ofr, avs);
    }

    /// <summary>
    /// Qué se EJECUTA: las acciones ofrecidas que están marcadas, en el orden de <see cref="OrdenDe"/>.
    /// </summary>
    public static IReadOnlyList<Accion> AEjecutar(Plan plan, IEnumerable<Accion> marcadas)
    {
        // A set makes duplicate ticks count once, and ticked actions that were never offered are
        // ignored by the filter below.
        var marc = new HashSet<Accion>(marcadas);
        // Ordering again with OrdenDe keeps the run order fixed even if a Plan is built by hand
        // with its offers out of order.
        return plan.Ofrecimientos
            .Where(o => marc.Contains(o.Accion))
            .Select(o => o.Accion)
            .OrderBy(OrdenDe)
            .ToList();
    }

    /// <summary>Una acción: lo que se ofrece, su texto y su tilde por omisión.</summary>
    public sealed record Ofrecimiento(Accion Accion, string Texto, bool MarcadoPorOmision);

    /// <summary>El plan de acciones del cobro: lo ofrecido y los avisos.</summary>
    public sealed record Plan(
        IReadOnlyList<Ofrecimiento> Ofrecimientos,
        IReadOnlyList<string> Avisos)
    {
        /// <summary>
        /// The plan is shown only when there is an offer or a notice; with neither the cashier sees
        /// nothing after payment.
        /// </summary>
        public bool Mostrar => Ofrecimientos.Count > 0 || Avisos.Count > 0;
    }

    /// <summary>
    /// OrdenDe maps any value other than the first three to the last slot, so a new member would
    /// run after Factura, tied with OrdenSurtido.
    /// </summary>
    public enum Accion { WhatsApp, Correo, Factura, OrdenSurtido }
}
