namespace IxriZo.Core.Devoluciones;

/// <summary>
/// Datos para planear el reembolso de una devolución: cuánto vuelve a Lanvevik y
/// por qué canal sale el resto.
/// </summary>
public sealed record ReembolsoDatos(decimal ImporteDevuelto, decimal CargoLanvevikDevolvible, bool HayCliente);

public sealed record ReembolsoPlan(bool Valido, decimal ALanvevik, decimal PorCanal, CanalReembolso Canal, string Motivo)
{
    /// <summary>
    /// Mixed means a valid plan that splits the refund between Lanvevik and the chosen channel.
    /// </summary>
    public bool EsMixto => Valido && ALanvevik > 0 && PorCanal > 0;
}

public static class ReembolsoDevolucion
{
    public static decimal Redondear(decimal m) => Math.Round(m, 2, MidpointRounding.AwayFromZero);

    public static ReembolsoPlan Planear(ReembolsoDatos? datos, bool regresarALanvevik, CanalReembolso canal)
    {
        if (datos is null)
        {
            return new ReembolsoPlan(false, 0m, 0m, canal, "Sin datos de la devolución.");
        }

        decimal devuelto = Redondear(Math.Max(0m, datos.ImporteDevuelto));
        if (devuelto <= 0m)
        {
            return new ReembolsoPlan(false, 0m, 0m, canal, "La devolución no tiene importe que regresar.");
        }

        // The Lanvevik part is capped at the refund amount, so porCanal is never negative.
        decimal aLanvevik = regresarALanvevik ? Math.Min(Redondear(Math.Max(0m, datos.CargoLanvevikDevolvible)), devuelto) : 0m;
        decimal porCanal = Redondear(devuelto - aLanvevik);

        // Account credit is only rejected when something is actually left for the channel. A
        // refund that goes entirely to Lanvevik stays valid without a customer.
        if (porCanal > 0m && canal == CanalReembolso.AbonoCuenta && !datos.HayCliente)
        {
            return new ReembolsoPlan(false, aLanvevik, porCanal, canal,
                "El ticket no tiene cliente al que abonarle. Entregue el resto como vale interno o como retiro de efectivo.");
        }

        return new ReembolsoPlan(true, aLanvevik, porCanal, canal, string.Empty);
    }

    /// <summary>
    /// El canal que se le propone de entrada al cajero. No decide: solo adelanta
    /// la opción que casi siempre va a elegir, para que no tenga que buscarla.
    /// - Con cliente: se abona a su cuenta.
    /// - Sin cliente no hay a qué cuenta abonarle: se propone el vale interno.
    /// - Con cobros del ticket se propone regresar por la forma de pago original.</summary>
    /// <param name="hayCobrosDelTicket">Indica si se conocen los cobros del ticket.</param>
    public static CanalReembolso CanalSugerido(bool hayCliente, bool hayCobrosDelTicket = false)
    {
        // Whenever the ticket's payments are known, the original method is suggested regardless of
        // whether there is a customer.
        if (!hayCobrosDelTicket)
        {
            return hayCliente ? CanalReembolso.AbonoCuenta : CanalReembolso.ValeInterno;
        }

        return CanalReembolso.FormaOriginal;
    }

    /// <summary>El canal tiene que poder usarse hoy, no solo existir en la lista.</summary>
    public static bool CanalDisponible(CanalReembolso canal, bool hayCliente)
    {
        // Account credit is the only channel that needs a customer. Every other channel is always
        // available.
        return canal != CanalReembolso.AbonoCuenta || hayCliente;
    }
}
