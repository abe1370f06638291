namespace IxriZo.Cajas;

/// <summary>
/// La propina pegada a cada forma de cobro y lo que le toca a la cuenta.
/// </summary>
/// <remarks>
/// Cada forma de cobro trae su propia propina, que va dentro del monto de la línea.
/// Lo que la línea aporta a la cuenta es el monto sin la propina; el cambio se
/// calcula solo sobre ese aporte, y la propina queda repartida entre los pagos en
/// vez de pegada al primero.
/// </remarks>
public static class CobroPropinaPorPago
{
    /// <summary>
    /// Una forma de cobro admite propina por terminal. El crédito de clientes es una
    /// cuenta interna: el "cobro" descuenta deuda y no hay terminal. La habitación solo
    /// tiene sentido si realmente cobró adelanto, y entra cuando así queda explícito al
    /// llamar.
    /// </summary>
    public static bool AdmitePropina(bool esCreditoClientes, bool esHabitacion, bool esMonedero, bool esPorPuntos)
        => esHabitacion || (!esCreditoClientes && !esMonedero && !esPorPuntos);

    /// <summary>
    /// Diferencias de terminal contra lo solicitado. Menores a 0.005 son redondeo.
    /// </summary>
    private static readonly decimal Tolerancia = 0.005m;

    /// <summary>
    /// Monto already includes Propina. A negative tip is treated as zero, and Aporta never goes
    /// below zero.
    /// </summary>
    public readonly record struct Linea(int IdFormaPago, decimal Monto, decimal Propina, bool EsEfectivo)
    {
        /// <summary>Lo que cubre de la cuenta. La propina, si la hay, se le suma arriba.</summary>
        public decimal Aporta => Math.Max(0, Monto - Math.Max(0, Propina));
    }

    public sealed record Estado(decimal Recibido, decimal Aplicado, decimal Propina, decimal Falta, decimal Cambio)
    {
        /// <summary>
        /// A zero or negative total is never reported as covered.
        /// </summary>
        public bool Cubierto(decimal total) => total > 0 && Aplicado >= total;
    }

    public sealed record PagoNeto(int Indice, int IdFormaPago, decimal Monto, decimal Propina);

    public readonly record struct LecturaCargo(Cargo Tipo, decimal Diferencia, decimal Cobrado);

    /// <summary>Lo que le toca a la cuenta de lo que recibió de verdad.</summary>
    public static Estado Resumir(decimal total, IReadOnlyList<Linea>? lineas)
    {
        // A null list is treated as empty, which gives an all-zero state apart from what the
        // change calculation returns.
        lineas ??= Array.Empty<Linea>();
        decimal recibido = 0m, aplicado = 0m, propina = 0m;
        foreach (var l in lineas)
        {
            recibido += Math.Max(0, l.Monto);
            aplicado += l.Aporta;
            propina += Math.Max(0, l.Propina);
        }
        // Change is computed only on each line's contribution, so tips never produce change.
        var cambio  = CalculadoraCambio.PlanearPorLinea(LineasDeCambio(lineas), total).cambioEfectivo;
        // This value is stored in Falta: the part of the total not yet covered, floored at zero.
        var cubierto = Math.Max(0, total - aplicado);
        return new(recibido, aplicado, propina, cubierto, cambio);
    }

    public static decimal Exacto(decimal total, IReadOnlyList<Linea>? lineas, decimal propina)
        => Math.Max(0, total - Resumir(total, lineas).Aplicado) + Math.Max(0, propina);

    /// <summary>Si una línea nueva puede entrar a la cuenta. Rechazo.Ninguno cuando sí.</summary>
    public static Rechazo Validar(decimal total, IReadOnlyList<Linea>? previas, Linea nueva, bool admitePropina)
    {
        // The checks run in this order, so a line with several faults reports only the first one.
        if (nueva.Monto <= 0)
            return Rechazo.MontoEnCero;
        if (nueva.Propina < 0)
            return Rechazo.PropinaNegativa;
        if (nueva.Propina > 0 && !admitePropina)
            return Rechazo.FormaSinPropina;
        // A tip equal to the amount passes, leaving a contribution of zero.
        if (nueva.Propina > nueva.Monto)
            return Rechazo.PropinaMayorQueMonto;
        // Con la cuenta ya cubierta, una forma sin efectivo y sin propina no suma nada.
        if (!nueva.EsEfectivo && nueva.Propina <= 0 && Resumir(total, previas).Falta <= 0)
            return Rechazo.CuentaCubierta;
        return Rechazo.Ninguno;
    }

    /// <summary>
    /// La propina que le falta a la cuenta aunque ya se haya cobrado todo: el objetivo
    /// menos las propinas de todas las formas juntas.
    /// </summary>
    public static decimal PropinaPendiente(decimal objetivo, IReadOnlyList<Linea>? lineas)
        => Math.Max(0, objetivo - (lineas ?? Array.Empty<Linea>()).Sum(l => Math.Max(0, l.Propina)));

    /// <summary>
    /// Lo que de verdad queda de cada línea después del cambio, con su propina. Quedan
    /// fuera las líneas que no aportan nada ni dejan propina.
    /// </summary>
    public static List<PagoNeto> RepartirNetos(decimal total, IReadOnlyList<Linea>? lineas)
    {
        lineas ??= Array.Empty<Linea>();
        // The change list is read by position i, so each line's net amount stays tied to its own
        // index in the input list.
        var (cambios, _) = CalculadoraCambio.PlanearPorLinea(LineasDeCambio(lineas), total);
        var netos = new List<PagoNeto>();
        for (int i = 0; i < lineas.Count; i++)
        {
            var propina = Math.Max(0, lineas[i].Propina);
            if (cambios[i] <= 0 && propina <= 0)
                continue;
            netos.Add(new(i, lineas[i].IdFormaPago, cambios[i], propina));
        }
        return netos;
    }

    /// <summary>
    /// La propina la puede sumar el terminal, pero la respuesta dice cuánto quedó cobrado.
    /// La que se pidió sale de la cuenta; la de más, de la propina; cualquier otra
    /// cosa es un cobro por otro importe que el cajero tiene que ajustar a mano.
    /// </summary>
    public static LecturaCargo LeerCargo(decimal solicitado, decimal importeReportado, decimal propinaReportada)
    {
        // A reported amount of zero or less means the terminal gave no amount, so the requested
        // amount is taken as charged.
        var cobrado = importeReportado > 0 ? importeReportado : solicitado;

        if (propinaReportada > 0)
        {
            // In this branch the terminal charged exactly what was asked and reported a tip on
            // top. For example, asking 50 with a 5 tip reported gives a charge of 55.
            if (Math.Abs(cobrado - solicitado) < Tolerancia)
                return new LecturaCargo(Cargo.PropinaDeTerminal, propinaReportada, solicitado + propinaReportada);
            // Here the reported amount already includes the tip. For example, asking 50 with 55
            // charged and a tip of 5 is taken as consistent.
            if (Math.Abs(cobrado - (solicitado + propinaReportada)) < Tolerancia)
                return new LecturaCargo(Cargo.PropinaDeTerminal, propinaReportada, cobrado);
            return new LecturaCargo(Cargo.Incoherente, 0m, cobrado);
        }

        if (Math.Abs(cobrado - solicitado) < Tolerancia)
            return new LecturaCargo(Cargo.Exacto, 0m, solicitado);
        // Diferencia is signed: positive for an overcharge and negative for an undercharge.
        return cobrado > solicitado
            ? new LecturaCargo(Cargo.CobroMayor, cobrado - solicitado, cobrado)
            : new LecturaCargo(Cargo.CobroMenor, cobrado - solicitado, cobrado);
    }

    /// <summary>
    /// Con `aceptarComoPropina`: el cobro de más se toma como propina de la forma;
    /// el de menos baja el monto de la forma y su propina no pasa de ese monto.
    /// </summary>
    public static (decimal Monto, decimal Propina) AjustarPago(
        decimal monto, decimal propina, LecturaCargo lectura, bool aceptarComoPropina = false)
    {
        switch (lectura.Tipo)
        {
            case Cargo.PropinaDeTerminal:
                return (monto + lectura.Diferencia, propina + lectura.Diferencia);
            // Without aceptarComoPropina, an overcharge falls to the default case and leaves the
            // payment unchanged.
            case Cargo.CobroMayor when aceptarComoPropina:
                return (monto + lectura.Diferencia, propina + lectura.Diferencia);
            case Cargo.CobroMenor:
                // Diferencia is negative here. For example, an amount of 50 with a difference of
                // -10 becomes 40. The tip is then clipped so it never exceeds the new amount.
                var montoTerminal = Math.Max(0, monto + lectura.Diferencia);
                return (montoTerminal, Math.Min(propina, montoTerminal));
            // Exacto and Incoherente leave amount and tip as they were, which leaves Incoherente
            // to be adjusted by hand.
            default:
                return (monto, propina);
        }
    }

    /// <summary>
    /// Lines are passed to the change calculation with their contribution in place of the full
    /// amount. The third argument is always false.
    /// </summary>
    private static List<CalculadoraCambio.LineaPago> LineasDeCambio(IReadOnlyList<Linea> lineas)
        => lineas.Select(l => new CalculadoraCambio.LineaPago(l.IdFormaPago, l.Aporta, false, l.EsEfectivo)).ToList();

    public enum Cargo
    {
        Exacto,
        PropinaDeTerminal,
        CobroMayor,
        CobroMenor,
        /// <summary>Cobró distinto de lo pedido y no alcanza para explicarlo ni como propina.</summary>
        Incoherente,
    }

    public enum Rechazo
    {
        Ninguno,
        MontoEnCero,
        PropinaNegativa,
        PropinaMayorQueMonto,
        /// <summary>Propina en una forma de cobro que no la admite.</summary>
        FormaSinPropina,
        CuentaCubierta,
    }
}
