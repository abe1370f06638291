using System.Globalization;

namespace IxriZo.Core.Cobranza;

/// <summary>
/// La regla del descuento y la bonificación posteriores a la venta: van contra un ticket del
/// mismo cliente, vivo y sin facturar, y no pueden pasar de lo que el ticket vale menos lo ya
/// devuelto y lo ya rebajado. Lo que baja del saldo pendiente se topa a ese saldo.
/// </summary>
public static class RebajaTicketCliente
{
    /// <summary>El descuento y la bonificación son rebajas de un ticket; los demás conceptos no lo necesitan.</summary>
    public static bool ExigeTicket(string? concepto)
    {
        var c = (concepto ?? string.Empty).Trim();
        return c == "Descuento" || c == "Bonificacion";
    }

    /// <summary>Cómo se le dice al concepto en los mensajes.</summary>
    public static string Nombre(string? concepto)
        => (concepto ?? string.Empty).Trim() == "Bonificacion" ? "la bonificación" : "el descuento";

    /// <summary>Lo que queda por rebajar del ticket; nunca negativo.</summary>
    public static decimal Disponible(decimal total, decimal devuelto, decimal yaRebajado)
        => R(Math.Max(0m, total - Math.Max(0m, devuelto) - Math.Max(0m, yaRebajado)));

    /// <summary>El veredicto para una rebaja contra un ticket, con su motivo.</summary>
    public static DecisionRebaja Decidir(
        string concepto, decimal monto, int? idVenta, bool existe, string folio,
        int idClienteTicket, int idCliente, bool cancelado, bool facturado, string? motivoFacturado,
        decimal total, decimal devuelto, decimal yaRebajado, decimal? saldoPendiente)
    {
        var que = Nombre(concepto);
        if (monto <= 0m)
            return No("El importe de " + que + " tiene que ser mayor que cero.");
        if (idVenta is not > 0)
            return No("Elija el ticket al que corresponde " + que + ": se aplica sobre una venta de este cliente.");
        var quien = string.IsNullOrWhiteSpace(folio) ? $"#{idVenta}" : folio.Trim();
        if (!existe)
            return No("El ticket " + quien + " ya no está en la base: elija otro.");
        if (idClienteTicket != idCliente)
            return No($"El ticket {quien} es de otro cliente: {que} sólo se aplica a un ticket de este cliente.");
        if (cancelado)
            return No("El ticket " + quien + " está cancelado: ya no hay venta que rebajar.");
        if (facturado)
            return No($"El ticket {quien} ya está facturado"
                      + (string.IsNullOrWhiteSpace(motivoFacturado) ? "" : " (" + motivoFacturado!.Trim() + ")")
                      + $": {que} se hace con una nota de crédito de la factura.");

        var disponible = Disponible(total, devuelto, yaRebajado);
        if (R(monto) > disponible)
            return new DecisionRebaja(false, disponible, 0m,
                $"Al ticket {quien} le quedan {F(disponible)} por rebajar (su total {F(total)} menos lo devuelto "
                + $"{F(Math.Max(0m, devuelto))} y lo ya rebajado {F(Math.Max(0m, yaRebajado))}): {que} de {F(monto)} lo pasaría.");

        var reducido = R(Math.Max(0m, Math.Min(R(monto), saldoPendiente ?? 0m)));
        var pico = R(monto) - reducido > 0m
            ? " " + F(R(monto) - reducido) + " quedan a favor del cliente."
            : string.Empty;
        return new DecisionRebaja(true, disponible, reducido, $"Baja {F(reducido)} del saldo del ticket {quien}.{pico}");
    }

    private static DecisionRebaja No(string motivo) => new(false, 0m, 0m, motivo);

    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    private static string F(decimal v) => "$" + v.ToString("N2", CultureInfo.InvariantCulture);
}
