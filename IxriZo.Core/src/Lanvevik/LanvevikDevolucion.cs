namespace IxriZo.Core.Lanvevik;

/// <summary>
/// Qué hay que hacer al devolver el saldo de una venta con Lanvevik Mivimex.
///
/// <para>
/// La devolución es TOTAL o no la da Lanvevik Mivimex: la única opción es
/// <see cref="Devolver"/> por el total del cargo. No existe devolución parcial.
/// </para>
/// </summary>
public enum LanvevikDevolucionAccion
{
    /// <summary>Nada que devolver (o ya se devolvió por completo).</summary>
    NadaQueHacer,

    /// <summary>Se hace la devolución total por el importe del cargo.</summary>
    Devolver,

    /// <summary>
    /// No se puede proceder de forma automática y se explica el motivo. Entre ellos:
    /// <c>is_refundable = false</c> no se salta jamás.
    /// </summary>
    Bloqueada,
}

/// <summary>
/// Plan de una devolución. <see cref="Monto"/> es lo que se manda a devolver a
/// Lanvevik Mivimex (siempre el total, sin monto parcial).
///
/// <para>
/// Se separa la PLANEACIÓN (pura, aquí) de la ACCIÓN para poder probarla sin pegarle
/// a Lanvevik Mivimex: la lógica de "cuánto se puede regresar y si Lanvevik Mivimex lo acepta" es
/// lo que más importa y lo que más tiende a equivocarse.
/// </para>
/// </summary>
public sealed record LanvevikDevolucion(
    LanvevikDevolucionAccion Accion,
    decimal Monto,
    string Motivo);

/// <summary>
/// Decide una devolución a partir del estado del cargo.
///
/// <para>
/// Puro: no abre BD ni habla con Lanvevik Mivimex, así que se prueba con casos directos y
/// no puede dejar una devolución a medias.
/// </para>
/// </summary>
public static class LanvevikDevolucionPlan
{
    public static LanvevikDevolucion Planear(
        decimal cargoTotal,
        decimal yaDevuelto,
        decimal montoADevolver,
        bool esRefundable,
        bool cargoConfirmado)
    {
        // Negative inputs are clamped to zero and every amount is rounded before it is compared,
        // so stray decimals cannot make a full refund look partial.
        var total = LanvevikSaldoCalculo.Redondear(Math.Max(0m, cargoTotal));
        var devuelto = LanvevikSaldoCalculo.Redondear(Math.Max(0m, yaDevuelto));
        var pedido = LanvevikSaldoCalculo.Redondear(Math.Max(0m, montoADevolver));

        if (total <= 0m)
            return new(LanvevikDevolucionAccion.NadaQueHacer, 0m, "El cargo no tiene importe.");

        // Un cargo sin confirmar pudo NO haberse aplicado en Lanvevik Mivimex (la respuesta
        // se perdió). Devolverlo le acreditaría saldo a alguien que no lo usó. El
        // sistema no puede decidir eso solo: se verifica antes de intentar nada.
        if (!cargoConfirmado)
            return new(LanvevikDevolucionAccion.Bloqueada, 0m,
                "El cargo con Lanvevik Mivimex quedó SIN CONFIRMAR. Verifique con Lanvevik Mivimex si se aplicó "
                + "antes de devolver el saldo; el sistema no lo hará solo para no devolver algo que nunca se cobró.");

        // This check runs after the unconfirmed check, so an unconfirmed charge is always
        // Bloqueada, even when it already shows as fully refunded.
        if (devuelto >= total)
            return new(LanvevikDevolucionAccion.NadaQueHacer, 0m, "El cargo ya fue devuelto por completo.");

        if (pedido <= 0m)
            return new(LanvevikDevolucionAccion.NadaQueHacer, 0m, "No hay importe que devolver.");

        // A non-refundable charge is blocked only once there is a real amount to return; an empty
        // request ends earlier as NadaQueHacer.
        if (!esRefundable)
            return new(LanvevikDevolucionAccion.Bloqueada, 0m,
                "Lanvevik Mivimex marca este cargo como no devolvible. Contacte a Lanvevik Mivimex para regresar "
                + "el saldo al socio.");

        // Lanvevik Mivimex no admite devolución parcial: no se intenta un cuadre parcial que
        // vaya a rechazarse.
        if (pedido < total)
            return new(LanvevikDevolucionAccion.Bloqueada, 0m,
                $"Lanvevik Mivimex solo admite devolución TOTAL del cargo ({total:N2}), y aquí se están "
                + $"devolviendo {pedido:N2}. Cancele la venta completa, o regrese el importe al "
                + "cliente por otra forma de pago.");

        // The rounded total is sent, not the requested amount, so a request above the total, such
        // as 600 on 500, still returns exactly 500.
        return new(LanvevikDevolucionAccion.Devolver, total, string.Empty);
    }
}
