using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Los datos del lado de la FORMA DE PAGO que el asiento necesita para decidir el débito de un cobro.
/// La función pura de <see cref="NaturalezaFormaPago"/> decide con ellos el <see cref="DestinoCobro"/>.
/// </summary>
public readonly record struct CasillasFormaPago(
    bool CreditoClientes = false,
    bool EsLanvevikEjad = false,
    bool EsAplicacionAnticipo = false,
    bool EsMonedero = false,
    bool PorPuntos = false,
    bool EsHabitacion = false,
    bool EsTarjeta = false,
    bool EsTransferencia = false,
    bool EsEfectivo = false,
    bool EsCheque = false);

public static class NaturalezaFormaPago
{
    /// <summary>
    /// Naturaleza de una forma de pago por sus casillas, en orden de prioridad: crédito a clientes o
    /// habitación, plataforma externa, anticipo, monedero, puntos (según el método), tarjeta,
    /// transferencia y efectivo o cheque.
    ///
    /// Sin casillas, o sin ninguna marcada, devuelve <see cref="DestinoCobro.SinNaturaleza"/>:
    /// el cobro NO se asienta a Caja por omisión.
    /// </summary>
    public static DestinoCobro Destino(CasillasFormaPago? casillas, MetodoPuntos metodoPuntos = MetodoPuntos.Descuento)
    {
        // A null set of flags, like one with nothing marked, falls through to no destination
        // instead of cash.
        if (casillas is not { } c) return DestinoCobro.SinNaturaleza;
        // Order matters: a method marked as both card and customer credit goes to customers,
        // because earlier flags win.
        if (c.CreditoClientes || c.EsHabitacion) return DestinoCobro.Clientes;
        if (c.EsLanvevikEjad) return DestinoCobro.PlataformaExterna;
        if (c.EsAplicacionAnticipo) return DestinoCobro.AnticiposClientes;
        if (c.EsMonedero) return DestinoCobro.MonederoClientes;
        // Points follow the method argument, which defaults to discount, so only an explicit
        // liability method sends them to points to redeem.
        if (c.PorPuntos)
            return metodoPuntos == MetodoPuntos.Pasivo ? DestinoCobro.PuntosPorRedimir : DestinoCobro.PuntosDescuento;
        if (c.EsTarjeta) return DestinoCobro.TpvPorCobrar;
        if (c.EsTransferencia) return DestinoCobro.Bancos;
        if (c.EsEfectivo || c.EsCheque) return DestinoCobro.Caja;
        return DestinoCobro.SinNaturaleza;
    }

    /// <summary>
    /// Un cobro por puntos va a puntos por redimir solo bajo el método pasivo; bajo cualquier otro método
    /// es un descuento. Los demás destinos quedan igual.
    /// </summary>
    public static DestinoCobro AplicarMetodoPuntos(DestinoCobro destino, MetodoPuntos metodo) =>
        destino is DestinoCobro.PuntosDescuento or DestinoCobro.PuntosPorRedimir
            ? (metodo == MetodoPuntos.Pasivo ? DestinoCobro.PuntosPorRedimir : DestinoCobro.PuntosDescuento)
            : destino;

    /// <summary>
    /// Parte un cobro de puntos por redimir según el factor: la parte proporcional al factor sigue por
    /// redimir y el resto cae a <see cref="DestinoCobro.PuntosDescuento"/>. Con otro destino, un factor
    /// fuera de (0, 1), importe cero o sin diferencia tras redondear, el cobro queda entero.
    /// </summary>
    public static IReadOnlyList<Cobro> PartirCanje(Cobro c, decimal factor)
    {
        // A factor of exactly one or zero, or a zero amount, returns the payment unchanged instead
        // of producing a zero-amount part.
        if (c.Destino != DestinoCobro.PuntosPorRedimir || factor >= 1 || factor <= 0 || c.Importe == 0)
            return [c];
        // Redondeado a centavos, con los medios hacia arriba.
        decimal cli = decimal.Round(c.Importe * factor, 2, MidpointRounding.AwayFromZero);
        // The discount part is the remainder, not a second rounded product, so the two parts
        // always sum to the original: 10.01 with factor 0.5 splits into 5.01 and 5.00. If rounding
        // makes the customer part equal the whole, nothing is split.
        return cli == c.Importe ? [c] : [c with { Importe = cli }, c with { Destino = DestinoCobro.PuntosDescuento, Importe = c.Importe - cli }];
    }

    /// <summary>Parte cada cobro con <see cref="PartirCanje(Cobro, decimal)"/>.</summary>
    public static System.Collections.Generic.List<Cobro> PartirCanje(IEnumerable<Cobro> cobros, decimal factor) =>
        cobros.SelectMany(c => PartirCanje(c, factor)).ToList();

    /// <summary>
    /// El aviso en prosa para los cobros cuya forma de pago no tiene naturaleza: lista las formas de pago
    /// distintas y hasta tres ventas.
    /// </summary>
    /// <param name="cobros">Una fila por cobro sin naturaleza, con su venta y su forma de pago.</param>
    /// <returns>Cadena vacía si no hay cobros.</returns>
    public static string MotivoSinNaturaleza(IEnumerable<(string IdVenta, string FormaPago)> cobros)
    {
        var cs = (cobros ?? Enumerable.Empty<(string, string)>()).ToList();
        if (cs.Count == 0) return "";
        // Blank methods are grouped under one label and the others compared after trimming, so
        // "Vale" and " Vale " are listed once; comparison is case-sensitive.
        var ids = cs.Select(c => string.IsNullOrWhiteSpace(c.FormaPago) ? "(sin forma de pago)" : "«" + c.FormaPago.Trim() + "»")
                    .Distinct(System.StringComparer.Ordinal).ToList();
        // Blank or null sale ids are left out, and if none remain the parenthesised list is
        // dropped entirely.
        var ventas = cs.Select(c => (c.IdVenta ?? "").Trim()).Where(f => f.Length > 0).Distinct(System.StringComparer.Ordinal).ToList();
        // Only the first three distinct sales are named, in first-seen order; five sales show
        // three ids followed by "y 2 más".
        string donde = ventas.Count == 0 ? "" : " (" + string.Join(", ", ventas.Take(3)) +
            (ventas.Count > 3 ? $" y {ventas.Count - 3} más" : "") + ")";
        return "No se sabe a qué cuenta va lo cobrado con " + string.Join(", ", ids) + donde +
            ": la forma de pago no tiene marcada su naturaleza —efectivo, tarjeta, transferencia, crédito, " +
            "plataforma, anticipo, monedero o puntos—. Márquela en Catálogos → Formas de pago y vuelva a " +
            "contabilizar. El asiento no se escribe: cargarlo a Caja metería al libro dinero que el cajón no tiene.";
    }
}
