using System.Globalization;

namespace IxriZo.Core.Contabilidad;

public static class PolizaCobroClientePlan
{
    /// <summary>
    /// Cuánto de cada IVA no cobrado tiene que salir con ESTE cobro, dada la tajada de la venta a crédito
    /// que el cliente paga (<paramref name="cobro"/>).
    /// <para>
    /// Se reparte por la fracción que cada cobro representa de ESE crédito: con dos cobros parciales de
    /// 60/40, el IVA va en esa misma proporción. Si el cobro recoge todo lo que le falta a la venta, mueve
    /// el IVA entero que quede sin reclasificar de cada puente, así no queda un centavo pegado por el
    /// redondeo. Lo ya reclasificado se descuenta de lo que queda de cada puente.
    /// </para></summary>
    public static IReadOnlyList<(decimal Tasa, string CuentaTrasladado, decimal Importe)> IvaQueSeCobra(
        IEnumerable<IvaNoCobradoVenta> iva, decimal creditoVenta, decimal cobradoAntes, decimal cobro)
    {
        var partidas = new List<(decimal Tasa, string CuentaTrasladado, decimal Importe)>();
        // Returns an empty list when there is no tax data, no credit, or no payment, so the caller
        // moves no tax at all.
        if (iva is null || creditoVenta <= 0 || cobro <= 0) return partidas;

        // La invariante es LA del cobro: si con este cobro el crédito queda salvado, los impuestos del
        // crédito también, así que va TODO lo que quedó sin reclasificar de cada puente.
        var liquida = cobradoAntes + cobro >= creditoVenta - 0.005m;

        foreach (var trozo in iva)
        {
            // Lo pendiente de cada puente se parte con su misma fracción del crédito — y lo que un cobro
            // anterior ya dejó reclasificado se resta antes, para no mover un centavo dos veces. El residuo
            // (centavos de redondeo) se arrastra al último cobro, que es el que liquida la venta.
            var pendiente = decimal.Round(trozo.Importe - trozo.YaReclasificado, 2);
            // A tax slice that is already fully moved, or that has no bridge account, is skipped
            // quietly. The entry for this payment still goes ahead without it.
            if (pendiente <= 0 || string.IsNullOrWhiteSpace(trozo.CuentaNoCobrado)) continue;

            // Before the sale is settled, each share is Importe × cobro / creditoVenta, rounded
            // away from zero and capped at what is still pending. Example: 16.00 of tax on a 1000
            // credit with a 600 payment gives 9.60; the later 400 payment settles the sale and
            // takes the remaining 6.40, so no rounding cent is left behind.
            var monto = liquida
                ? pendiente
                : Math.Min(pendiente, decimal.Round(trozo.Importe * cobro / creditoVenta,
                    2, MidpointRounding.AwayFromZero));
            if (monto > 0) partidas.Add((trozo.Tasa, trozo.CuentaNoCobrado, monto));
        }
        return partidas;
    }

    /// <summary>
    /// El asiento del cobro. Débito al destino del dinero (caja / banco / TPV / plataforma externa) y
    /// crédito a Clientes. El IVA que este cobro causa se pasa de su puente «no cobrado» a la cuenta de
    /// IVA trasladado.
    ///
    /// Una cuenta mal resuelta es PEOR que sin asiento: mete un cobro en una cuenta que nadie eligió. Por
    /// eso, si falta la de algún destino, NO se arma nada y se devuelve el motivo.
    /// </summary>
    public static PlanPolizaCobro Calcular(CobroCliente c, CuentasCobro? cuentas,
        IEnumerable<ReclasificacionIva>? ivaQueSeCobra = null, decimal factorCanje = 1m)
    {
        PartidaIngreso[] sin = Array.Empty<PartidaIngreso>();
        if (cuentas is null)
            return new PlanPolizaCobro(sin, 0m, "No se recibió el catálogo de cuentas.");

        // The amount is rounded to cents once at this point. All later checks, the split, and the
        // receivables credit use this value, not the raw c.Monto.
        var monto = decimal.Round(c.Monto, 2, MidpointRounding.AwayFromZero);
        if (monto <= 0)
            return new PlanPolizaCobro(sin, 0m, "Importe en cero o negativo: no hay nada que asentar.");

        // Sin forma de pago no se puede saber si el cobro entró al cajón o al banco, y adivinar movería una
        // cuenta que nadie eligió: el cobro espera a que se asiente a mano.
        if (c.Destino is null)
            return new PlanPolizaCobro(sin, monto,
                "El cobro no tiene forma de pago: no se sabe si entró al cajón o al banco. Asentarlo contra " +
                "cualquiera movería una cuenta que nadie eligió; captúrelo a mano.");

        // This has to come after the null check, because it compares an existing value that has no
        // known account nature.
        if (c.Destino == DestinoCobro.SinNaturaleza)
            return new PlanPolizaCobro(sin, monto,
                NaturalezaFormaPago.MotivoSinNaturaleza(new[]
                { (Folio(c.IdMovimiento), c.FormaPago) }));

        // Un cobro por anticipo o por saldo de cliente no es dinero nuevo: no hay cobro que asentar.
        if (c.NoEsDinero)
            return new PlanPolizaCobro(sin, monto,
                "Se cobró con «" + c.FormaPago + "», que es una aplicación de anticipo o de saldo: hoy no entró " +
                "dinero, así que no hay cobro que asentar.");

        // Un cobro a crédito NO es dinero: no entró nada al cajón NI al banco — cambió de documento la
        // deuda que ya había. Hay que esperar al cobro real.
        if (c.Destino == DestinoCobro.Clientes)
            return new PlanPolizaCobro(sin, monto,
                "Se cobró con «" + c.FormaPago + "», que es una forma de CRÉDITO: no entró dinero, solo cambió de documento la deuda. " +
                "No hay cobro que asentar.");

        // Receivables are checked before the destination account, so a missing Clientes account is
        // reported even when the destination account is present too.
        if (string.IsNullOrWhiteSpace(cuentas.Clientes))
            return new PlanPolizaCobro(sin, monto, "Falta la cuenta contable de CLIENTES. Captúrela en el catálogo.");

        // Destinations not listed here, including Clientes and SinNaturaleza, which already
        // returned above, resolve to null and end up in the missing-account branch.
        var cuenta = c.Destino switch
        {
            DestinoCobro.Caja                 => cuentas.Caja,
            DestinoCobro.Bancos               => string.IsNullOrWhiteSpace(c.CuentaBanco) ? cuentas.Bancos : c.CuentaBanco,
            DestinoCobro.TpvPorCobrar         => cuentas.TpvPorCobrar,
            DestinoCobro.PlataformaExterna    => cuentas.PlataformaExterna,
            DestinoCobro.AnticiposClientes    => cuentas.AnticiposClientes,
            DestinoCobro.MonederoClientes     => cuentas.MonederoClientes,
            DestinoCobro.PuntosDescuento      => cuentas.PuntosCanjeados,
            DestinoCobro.PuntosPorRedimir     => cuentas.PuntosPorRedimir,
            _                                 => null
        };
        // Sin cuenta para el destino no se arma nada.
        if (string.IsNullOrWhiteSpace(cuenta))
            return new PlanPolizaCobro(sin, monto,
                "Falta la cuenta contable de " + NombreDestino(c.Destino.Value) + ". Captúrela en el catálogo.");

        // With no name available, the customer id is used so that the entry description is never
        // left blank.
        var cliente = string.IsNullOrWhiteSpace(c.Cliente) ? $"cliente {c.IdCliente}" : c.Cliente.Trim();

        // The comparison is exact and case-sensitive.
        var concepto = c.Concepto == "ComplementoPago" ? $"Complemento de pago de {cliente}" : $"Cobro a {cliente}";

        var descDestino = NombreDestino(c.Destino.Value)
                          + (c.Destino == DestinoCobro.Bancos && !string.IsNullOrWhiteSpace(c.NombreCuentaBancaria)
                             ? " · " + c.NombreCuentaBancaria!.Trim() : "");

        // Con un porcentaje de canje menor al 100 %, el cobro se parte: la parte de los puntos que no se
        // separó en el pasivo va a la cuenta de puntos canjeados.
        var partes = NaturalezaFormaPago.PartirCanje(
            new Cobro(c.Destino.Value, monto, c.FormaPago, null, null), factorCanje);
        // When the redemption factor splits the payment into more than one part, the extra part is
        // posted to the points account. With that account missing, the entry could not balance, so
        // nothing is built.
        if (partes.Count > 1 && string.IsNullOrWhiteSpace(cuentas.PuntosCanjeados))
            return new PlanPolizaCobro(sin, monto,
                "Falta la cuenta contable de " + NombreDestino(DestinoCobro.PuntosDescuento) + ": con un " +
                "porcentaje de canje esperado menor al 100 %, la parte de los puntos que no se separó en el " +
                "pasivo va ahí. Captúrela en el catálogo.");

        var partidas = new List<PartidaIngreso>();
        foreach (var parte in partes)
            partidas.Add(parte.Destino == c.Destino
                ? new PartidaIngreso(cuenta, descDestino, parte.Importe, 0m)
                : new PartidaIngreso(cuentas.PuntosCanjeados!, NombreDestino(parte.Destino), parte.Importe, 0m));
        // Receivables are credited with the full rounded amount. The debits from the split parts
        // should add up to this same amount.
        partidas.Add(new PartidaIngreso(cuentas.Clientes, concepto, 0m, monto));

        // El IVA que este cobro recoge se baja de su puente «no cobrado» y pasa al IVA trasladado.
        foreach (var r in ivaQueSeCobra ?? Array.Empty<ReclasificacionIva>())
        {
            if (r.Importe <= 0) continue;
            // A missing transferred-tax account cancels the whole entry, not just this line, so no
            // half-reclassified tax is ever posted. Lines with zero or negative amounts are
            // skipped before this check.
            if (string.IsNullOrWhiteSpace(r.CuentaTrasladado))
                return new PlanPolizaCobro(sin, monto,
                    "Falta la cuenta de IVA trasladado al " + (r.Tasa * 100).ToString("0.##", CultureInfo.InvariantCulture)
                    + "% para pasar a ella el IVA que este cobro causa. Captúrela en el catálogo.");

            partidas.Add(new PartidaIngreso(r.CuentaNoCobrado,
                PolizaIngresosPlan.ConceptoNoCobrado(r.Tasa), r.Importe, 0m));
            partidas.Add(new PartidaIngreso(r.CuentaTrasladado,
                PolizaIngresosPlan.ConceptoTrasladado(r.Tasa) + " (cobrado)", 0m, r.Importe));
        }

        // CuentaDinero is filled in only when the money actually came in. For a redemption
        // destination it stays null even though the entry is built.
        return new PlanPolizaCobro(partidas, monto, "") { CuentaDinero = LibroCobroCliente.EntraDinero(c.Destino) ? cuenta : null };
    }

    private static string NombreDestino(DestinoCobro d) => d switch
    {
        DestinoCobro.Caja               => "Efectivo en caja",
        DestinoCobro.Bancos             => "Bancos",
        DestinoCobro.TpvPorCobrar       => "Deudores por terminal (TPV)",
        DestinoCobro.PlataformaExterna  => "Plataforma externa por cobrar",
        DestinoCobro.Clientes           => "Clientes",
        DestinoCobro.AnticiposClientes  => "Anticipos de clientes aplicados",
        DestinoCobro.MonederoClientes   => "Monedero y vales de clientes aplicados",
        DestinoCobro.PuntosDescuento    => "Descuento por canje de puntos",
        DestinoCobro.PuntosPorRedimir   => "Puntos de lealtad canjeados",
        _                               => d.ToString()
    };

    /// <summary>
    /// Folio estable del cobro: <c>COB-{idMovimiento}</c>.
    /// </summary>
    public static string Folio(long idMovimiento) => "COB-" + idMovimiento.ToString(CultureInfo.InvariantCulture);
}
