namespace IxriZo.Cajas;

/// <summary>
/// Desglosa el FLUJO REAL DE EFECTIVO de un turno de caja.
///
/// Recibe los movimientos de caja ya leídos, los agrupa con
/// <see cref="CorteCajaCalculo.Clasificar"/> y reparte los importes entre las
/// entradas y las salidas de efectivo. No consulta la base.
///
/// Los cobros de venta en efectivo y el cambio entregado los aporta el llamador
/// como <c>cobrosEfectivo</c> y <c>cambioEntregado</c>, porque viven en la venta
/// y no en los movimientos de caja.
/// </summary>
public static class FlujoEfectivoCalculo
{
    /// <summary>El movimiento de caja es INGRESO de efectivo: entra en la caja.</summary>
    public const string Entrada = "Entrada";

    /// <summary>El movimiento de caja es RETIRO de efectivo: sale de la caja.</summary>
    public const string Salida = "Salida";

    /// <summary>
    /// El movimiento NO suma al efectivo (sin forma de pago o tipo no leído).
    /// Se incluye como renglón para que el desglose explique por qué la
    /// pila total no cuadra con el neto.
    /// </summary>
    public const string NoSeSuma = "No se suma";

    /// <summary>
    /// Un concepto del desglose: cuántos movimientos tuvo y cuánto importó.
    /// Los renglones con Movimientos=0 y Monto=0 no se incluyen (solo ensucian la tabla).
    /// </summary>
    /// <param name="Concepto">Nombre legible del concepto.</param>
    /// <param name="Sentido">Entrada, Salida o NoSeSuma.</param>
    /// <param name="Movimientos">Cuántos movimientos componen el renglón.</param>
    /// <param name="Monto">Importe del renglón.</param>
    public sealed record Renglon(string Concepto, string Sentido, int Movimientos, decimal Monto);

    /// <summary>
    /// Resultado del cálculo del flujo de efectivo.
    /// </summary>
    public sealed class Resultado
    {
        /// <summary>
        /// Total de entradas de efectivo. Incluye las ventas cobradas en efectivo
        /// que vienen de <c>cobrosEfectivo</c>.
        /// </summary>
        public decimal Entradas { get; internal set; }

        /// <summary>Total de salidas de efectivo. Incluye el cambio entregado en efectivo.</summary>
        public decimal Salidas { get; internal set; }

        /// <summary>
        /// Neto = Entradas - Salidas. ES EL NÚMERO A COMPARAR CONTRA EL EFECTIVO
        /// CONTADO EN FÍSICO.
        /// </summary>
        public decimal Neto => Entradas - Salidas;

        /// <summary>
        /// Renglones de desglose en el orden de lectura del usuario final:
        /// entradas primero (venta, ingresos de caja), salidas después (cambio,
        /// retiros, traspasos, devoluciones) y al final los que no se suman
        /// (sin forma, tipo no leído).
        /// </summary>
        public List<Renglon> Renglones { get; } = [];

        /// <summary>
        /// Movimientos que NO se pudieron ligar a ninguna forma de pago.
        /// No entran en el neto; se cuentan para que el admin pueda verlos.
        /// </summary>
        public int SinForma { get; internal set; }

        /// <summary>
        /// Movimientos de un tipo que el corte no sabe leer.
        /// Se reflejan aquí para que el admin sepa que el neto NO los incluye,
        /// en vez de descubrirlo por diferencia.
        /// </summary>
        public int TipoNoLeido { get; internal set; }
    }

    /// <summary>
    /// Arma el desglose de efectivo reutilizando la clasificación de
    /// <see cref="CorteCajaCalculo"/>, para que un movimiento caiga EXACTAMENTE
    /// en el mismo rubro que en el corte.
    /// </summary>
    /// <param name="cobrosEfectivo">
    /// Cobros de venta en efectivo leídos por el llamador desde la venta.
    /// </param>
    /// <param name="cambioEntregado">
    /// Cambio entregado al cliente en efectivo.
    /// </param>
    /// <param name="movimientos">
    /// Movimientos de caja ya leídos del turno.
    /// </param>
    /// <param name="catalogo">
    /// Catálogo de formas de pago (<see cref="CorteCajaCalculo.FormaConfig"/>)
    /// con que se clasifica cada movimiento.
    /// </param>
    /// <returns>El desglose completo con el neto.</returns>
    public static Resultado Armar(
        (int Movimientos, decimal Monto) cobrosEfectivo,
        (int Movimientos, decimal Monto) cambioEntregado,
        IEnumerable<CorteCajaCalculo.MovtoCaja> movimientos,
        IEnumerable<CorteCajaCalculo.FormaConfig> catalogo)
    {
        // A null catalog is read as empty. Then no movement is likely to resolve a payment method,
        // and most will land in the "No se suma" row.
        var formas = catalogo?.ToList() ?? [];
        var r = new Resultado();

        // Acumula por rubro cuántos movimientos hubo y cuánto suman.
        var cuenta = new Dictionary<CorteCajaCalculo.RubroMovimiento, (int N, decimal Monto)>();
        // The counters for unlinked and unread movements stay outside the per-category dictionary
        // because they never count toward Entradas or Salidas.
        int sinForma = 0, tipoNoLeido = 0;
        decimal montoSinForma = 0m, montoTipoNoLeido = 0m;

        // Clasifica movimiento por movimiento, reutilizando la misma regla del corte.
        // Los que NO resuelven forma y los de TIPO NO LEÍDO NO se suman al efectivo:
        // se llevan aparte para mostrarlos en el desglose y que el admin vea por qué
        // el neto no cuadra con la pila total, en vez de descubrirlo con la diferencia.
        foreach (var mov in movimientos ?? [])
        {
            // Null entries in the sequence are skipped without a count, so they show up in no row.
            if (mov is null) continue;
            var c = CorteCajaCalculo.Clasificar(mov, formas);
            // The unread type is checked before the payment method. A movement that is both goes
            // only into TipoNoLeido and is never counted twice.
            if (c.Rubro == CorteCajaCalculo.RubroMovimiento.NoLoLeeElCorte)
            {
                tipoNoLeido++;
                montoTipoNoLeido += mov.Monto;
                continue;
            }
            if (!c.FormaResuelta)
            {
                sinForma++;
                montoSinForma += mov.Monto;         // firmado: el usuario ve el monto real
                continue;
            }
            // Only movements whose resolved method is cash reach the dictionary. The rest are
            // dropped from the breakdown entirely, with no row of their own.
            if (!c.EsEfectivo) continue;            // el cobro con tarjeta no suma al efectivo
            // When the key is missing, acc is the default (0, 0m), so the first movement of a
            // category starts at N=1.
            cuenta.TryGetValue(c.Rubro, out var acc);
            cuenta[c.Rubro] = (acc.N + 1, acc.Monto + mov.Monto);   // conserva el signo del monto
        }

        r.SinForma = sinForma;
        r.TipoNoLeido = tipoNoLeido;

        // El sentido del renglón decide si su importe va a entradas o a salidas.
        void Add(string concepto, string sentido, int n, decimal monto)
        {
            // A row is dropped only if both count and amount are zero. A row with 3 movements that
            // sum to 0 is still shown, and so is an amount with 0 movements.
            if (n == 0 && monto == 0m) return;
            r.Renglones.Add(new Renglon(concepto, sentido, n, monto));
            // NoSeSuma rows fall through both checks, so they are listed but change neither
            // Entradas nor Salidas.
            if (sentido == Entrada) r.Entradas += monto; else if (sentido == Salida) r.Salidas += monto;
        }

        // El cobro de la venta en efectivo entra y el cambio entregado sale:
        // son dos importes aparte que el llamador lee de la venta.
        Add("Cobros de venta en efectivo", Entrada, cobrosEfectivo.Movimientos, cobrosEfectivo.Monto);
        (int N, decimal Monto) Cuenta(CorteCajaCalculo.RubroMovimiento rb)
            => cuenta.TryGetValue(rb, out var v) ? v : (0, 0m);

        // Cada rubro mantiene su nombre y se suma a entradas o a salidas según
        // sea ingreso o retiro de caja.
        var inc = Cuenta(CorteCajaCalculo.RubroMovimiento.Incremento);
        // The order of these Add calls is the order in which the rows appear. Entries come before
        // exits and "No se suma" comes last.
        Add("Incrementos en efectivo", Entrada, inc.N, inc.Monto);
        var cob = Cuenta(CorteCajaCalculo.RubroMovimiento.Cobranza);
        Add("Cobranza a clientes en efectivo", Entrada, cob.N, cob.Monto);
        var ant = Cuenta(CorteCajaCalculo.RubroMovimiento.Anticipo);
        Add("Anticipos en efectivo", Entrada, ant.N, ant.Monto);
        var mon = Cuenta(CorteCajaCalculo.RubroMovimiento.Monedero);
        Add("Recargas de monedero en efectivo", Entrada, mon.N, mon.Monto);
        var trc = Cuenta(CorteCajaCalculo.RubroMovimiento.TraspasoRecibido);
        Add("Traspasos recibidos en efectivo", Entrada, trc.N, trc.Monto);

        // El cambio entregado NO viene en la pila: vive en la venta y se resta como
        // salida, en magnitud. Por eso el llamador lo pasa como importe aparte.
        Add("Cambio entregado", Salida, cambioEntregado.Movimientos, Math.Abs(cambioEntregado.Monto));
        // Exit categories are added with the sign they carry, unlike the change given, which uses
        // Math.Abs. A retiro stored as -300 makes Salidas go down by 300, and Neto goes up by 300.
        var ret = Cuenta(CorteCajaCalculo.RubroMovimiento.Retiro);
        Add("Retiros en efectivo", Salida, ret.N, ret.Monto);
        var tre = Cuenta(CorteCajaCalculo.RubroMovimiento.TraspasoEnviado);
        Add("Traspasos enviados en efectivo", Salida, tre.N, tre.Monto);
        var dev = Cuenta(CorteCajaCalculo.RubroMovimiento.Devuelto);
        Add("Devoluciones en efectivo", Salida, dev.N, dev.Monto);

        // Los que no se sumaron al neto van al final, marcados "No se suma", para
        // que el admin entienda por qué la pila total no es la del efectivo.
        Add("Movimientos sin forma de pago (asígnela desde el corte)", NoSeSuma, sinForma, montoSinForma);
        // Amounts here keep their sign and add up as they come, so 500 and -200 show as 300 over 2
        // movements.
        Add("Movimientos de un tipo que el corte no lee", NoSeSuma, tipoNoLeido, montoTipoNoLeido);

        // Worked example: cash sales 1000, change 150 and retiros 200 give Entradas 1000, Salidas
        // 350 and Neto 650, which is compared with the cash counted by hand.
        return r;
    }
}
