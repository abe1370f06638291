namespace IxriZo.Core.Devoluciones;

/// <summary>
/// Decide a qué formas de pago se regresa lo que el cliente pagó en una
/// devolución. <br/>
/// El reintegro vuelve por donde entró. La devolución PRIMERO baja la
/// "cuenta del cliente", es decir, el crédito a favor que le dejó el ticket.
/// Solo lo que exceda de esa cuenta se entrega de vuelta. <br/>
/// Orden del cálculo: <br/>
///   1. Sobre el importe a regresar, primero baja la cuenta del cliente. <br/>
///   2. El resto se reparte en proporción entre las formas de pago que el
///      cliente ya usó. A ninguna se le regresa más de lo que se le cobró. <br/>
///   3. A cada forma se le descuenta la parte que ya se le regresó antes en
///      otra devolución del mismo ticket. <br/>
/// Los cobros por "cuenta cliente" se EXCLUYEN del reparto. Los cobros externos
/// los devuelve su propia plataforma, así que solo se avisan.
/// </summary>
public static class DevolucionReintegroPlan
{
    /// <summary>Valor por omisión cuando no llegan cobros del ticket.</summary>
    static readonly CobroForma[] sinCobros = Array.Empty<CobroForma>();

    /// <summary>Valor por omisión cuando no llegan reintegros previos del ticket.</summary>
    static readonly ReintegroForma[] sinPrevios = Array.Empty<ReintegroForma>();

    /// <summary>Redondea a centavos y lleva los medios lejos de cero.</summary>
    public static decimal Redondear(decimal m)
    {
        // Rounding a midpoint away from zero sends 2.345 to 2.35 and -2.345 to -2.35, where
        // banker's rounding would give 2.34.
        return Math.Round(m, 2, MidpointRounding.AwayFromZero);
    }

    /// <param name="devueltoAcumulado">Total regresado en esta devolución y en
    /// las anteriores del mismo ticket.</param>
    /// <param name="creditoVivo">Lo que aún cubre la devolución en la cuenta del
    /// cliente (o sea, menos las anteriores).</param>
    /// <param name="cobros">Formas de pago del ticket y su monto.</param>
    public static PlanReintegro Calcular(decimal devueltoAcumulado, decimal creditoVivo, IReadOnlyList<CobroForma> cobros, decimal yaAbonado = 0m, IReadOnlyList<ReintegroForma>? yaReintegrado = null)
    {
        var plan = Array.Empty<ReintegroForma>();
        decimal devolver = Redondear(Math.Max(0m, devueltoAcumulado));
        if (devolver <= 0m)
        {
            return new PlanReintegro(0m, plan, 0m, 0m,
                "La devolución no tiene importe que regresar.");
        }

        // The customer's outstanding credit absorbs the refund first: returning 300 with 120 of
        // live credit leaves 120 pending and 180 for the payment methods.
        decimal pendiente = Math.Min(devolver, Redondear(Math.Max(0m, creditoVivo)));
        decimal paraCajas = Redondear(devolver - pendiente);
        // Null or zero entries and account-credit charges are dropped, so they never take a share
        // of the cash split.
        var cobrosDeCaja = (cobros ?? sinCobros)
            .Where(c => c is not null && c.Monto > 0m && c.Destino != DestinoReintegro.CuentaCliente)
            .ToList();
        // Lo que el ticket tuvo realmente en cobros "de caja".
        decimal totalEnCajas = Redondear(cobrosDeCaja.Sum(c => c.Monto));

        var avisos = new List<string>();
        decimal aExterno = 0m;
        decimal sinRastro = 0m;
        var enDetalle = new List<ReintegroForma>();

        // Lo que el cliente ya se llevó en devoluciones anteriores del mismo
        // ticket, desglosado por forma de pago. Sin esto, dos devoluciones
        // parciales entregarían el mismo dinero dos veces.
        var yaReintegradoPorForma = (yaReintegrado ?? sinPrevios)
            .Where(r => r is not null && r.Monto > 0m)
            .GroupBy(r => r.IdFormaPago)
            .ToDictionary(g => g.Key, g => Redondear(g.Sum(r => r.Monto)));

        if (paraCajas > 0m && totalEnCajas > 0m)
        {
            // Reparto proporcional por lo que realmente se le cobró al cliente en
            // cada forma: el importe que regresa es el de SU dinero, no uno
            // inventado, y la primera deja de ser el único destino posible.
            var ordenados = cobrosDeCaja.OrderByDescending(c => c.Monto).ThenBy(c => c.IdFormaPago).ToList();
            var repartidos = new decimal[ordenados.Count];
            decimal asignado = 0m;
            for (int i = 0; i < ordenados.Count; i++)
            {
                // Each share is paraCajas times this method's amount over the total. Splitting 100
                // over 200 and 100 gives 66.67 and 33.33.
                repartidos[i] = Redondear(paraCajas * ordenados[i].Monto / totalEnCajas);
                // Capped at what was charged, so when paraCajas exceeds the cash total, no method
                // is refunded more than it paid.
                if (repartidos[i] > ordenados[i].Monto)
                {
                    repartidos[i] = Redondear(ordenados[i].Monto);
                }
                asignado += repartidos[i];
            }

            // Lo que el redondeo dejó sin repartir se va a la forma de pago mayor
            // (la primera, ya ordenada por monto descendente), respetando siempre
            // cuánto se le cobró de verdad.
            decimal resto = Redondear(paraCajas - asignado);
            for (int i = 0; i < ordenados.Count && resto != 0m; i++)
            {
                decimal cabe = Redondear(ordenados[i].Monto - repartidos[i]);
                // A positive remainder fills each method only up to its room below what was
                // charged. A negative one takes back at most that method's own share, so no share
                // goes below zero.
                decimal extra = resto > 0m ? Math.Min(resto, cabe) : Math.Max(resto, -repartidos[i]);
                repartidos[i] = Redondear(repartidos[i] + extra);
                resto = Redondear(resto - extra);
            }

            for (int i = 0; i < ordenados.Count; i++)
            {
                if (repartidos[i] <= 0m)
                {
                    continue;
                }
                // Despite the name, this adds up everything placed, both external and in-store, so
                // the shortfall below is paraCajas minus all of it.
                sinRastro += repartidos[i];
                if (ordenados[i].Destino == DestinoReintegro.Externo)
                {
                    decimal yaExterno = yaReintegradoPorForma.GetValueOrDefault(ordenados[i].IdFormaPago);
                    decimal netoExterno = Redondear(repartidos[i] - yaExterno);
                    // External shares go only into the notice and the external total, net of what
                    // earlier returns already sent back through that platform. They never reach
                    // the detail.
                    if (netoExterno > 0m)
                    {
                        aExterno = Redondear(aExterno + netoExterno);
                        avisos.Add($"{netoExterno:N2} regresan al saldo de {NombreDe(ordenados[i])} (lo devuelve su plataforma).");
                    }
                }
                else
                {
                    enDetalle.Add(new ReintegroForma(ordenados[i].IdFormaPago, NombreDe(ordenados[i]), repartidos[i]));
                }
            }
        }

        sinRastro = Redondear(sinRastro);

        // Si el ticket no tuvo cobros que se puedan regresar, por ejemplo todo a
        // crédito, el importe se queda sin forma de pago y el cajero lo sabe.
        decimal faltante = Redondear(paraCajas - sinRastro);
        if (faltante > 0m)
        {
            avisos.Add(totalEnCajas <= 0m
                ? $"No hay cobros registrados en el ticket: quedan {faltante:N2} sin forma de pago a la cual reintegrar."
                : $"Las formas de pago del ticket no alcanzan a cubrir {faltante:N2}.");
        }

        // Earlier credit already applied is subtracted only from the credit part, and the result
        // never goes below zero.
        decimal aDinero = Redondear(Math.Max(0m, pendiente - Math.Max(0m, yaAbonado)));
        var detalle = enDetalle
            .Select(r =>
            {
                decimal ya = yaReintegradoPorForma.TryGetValue(r.IdFormaPago, out var v) ? v : 0m;
                decimal neto = Redondear(r.Monto - ya);
                // Methods already fully refunded in earlier returns drop out of the detail instead
                // of showing zero or a negative amount.
                return neto > 0m ? r with { Monto = neto } : (ReintegroForma?)null;
            })
            .Where(r => r is not null)
            .Select(r => r!)
            .ToList();

        // The closing message is added only when no other notice was produced, so it never
        // contradicts a shortfall or an external notice.
        if (avisos.Count == 0)
        {
            avisos.Add(aDinero == 0m && detalle.Count == 0
                ? "La devolución ya estaba reintegrada por completo: no hay nada que asentar."
                : "Se regresa por donde entró el dinero: el pendiente del ticket baja la deuda y lo cobrado sale por su forma de pago.");
        }

        return new PlanReintegro(aDinero, detalle, aExterno,
            faltante, string.Join(" ", avisos));
    }

    /// <summary>
    /// Arma la lista de cobros de un ticket en el que todo el monto entró por
    /// una única forma de pago.
    /// </summary>
    public static IReadOnlyList<CobroForma> CobroUnico(int idFormaPago, string nombre, decimal importe, DestinoReintegro destino)
    {
        // A non-positive id or amount yields an empty list, which Calcular treats as a ticket with
        // no payments.
        return idFormaPago > 0 && importe > 0m
            ? new[] { new CobroForma(idFormaPago, nombre ?? string.Empty, Redondear(importe), destino) }
            : Array.Empty<CobroForma>();
    }

    /// <summary>
    /// Deja fuera los cobros externos, que devuelve su propia plataforma.
    /// </summary>
    public static IReadOnlyList<CobroForma> SoloDelCanal(IReadOnlyList<CobroForma> cobros)
    {
        return (cobros ?? sinCobros).Where(c => c is not null && c.Destino != DestinoReintegro.Externo).ToList();
    }

    static string NombreDe(CobroForma c)
    {
        return string.IsNullOrWhiteSpace(c.Nombre) ? $"Forma {c.IdFormaPago}" : c.Nombre.Trim();
    }
}
