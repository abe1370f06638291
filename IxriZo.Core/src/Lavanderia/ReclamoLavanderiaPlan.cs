namespace IxriZo.Core.Lavanderia;

/// <summary>
/// Lo que SE HACE con un reclamo, y lo que le cuesta al negocio.
///
/// La decisión vale POR LO QUE CUESTA:
///
///   • REPROCESO    → sin costo. La prenda vuelve a entrar y el cliente no paga.
///   • BONIFICAR    → rebaja lo que el cliente TODAVÍA debe. Pérdida de VENTA: es el negocio el que deja de cobrar.
///                   No toca el cajón: nadie se lleva nada.
///   • INDEMNIZAR   → se le paga dinero real. Sale del cajón como gasto del negocio.
///   • NO PROCEDE   → sin costo; queda registrado con su motivo.
///
/// Una bonificación nunca rebasa el saldo pendiente, y sobre una orden ya cobrada no procede: ahí sólo queda
/// indemnizar o reprocesar. Ver <see cref="Planear"/>.
/// </summary>
public static class ReclamoLavanderiaPlan
{
    public enum Resolucion
    {
        Pendiente = 0,
        Reproceso = 1,
        Bonificacion = 2,
        Indemnizacion = 3,
        Rechazado = 4
    }

    /// <summary>
    /// Inputs to Planear taken from the order and the shop's state. Only Bonificacion reads
    /// SaldoPendiente and YaCobrada; only Indemnizacion reads the expense-category and open-till
    /// flags. YaEntregada is not read by Planear.
    /// </summary>
    public readonly struct ContextoReclamo
    {
        /// <summary>Total original de la orden (antes de descuentos).</summary>
        public decimal TotalOrden { get; init; }

        /// <summary>
        /// Cuánto falta todavía por cobrarle al cliente. Es el tope de la bonificación: ninguna puede bajar la orden
        /// de ahí.
        /// </summary>
        public decimal SaldoPendiente { get; init; }

        /// <summary>La orden ya está pagada de punta a punta: no queda saldo que bonificar.</summary>
        public bool YaCobrada { get; init; }
        public bool YaEntregada { get; init; }
        public bool YaResuelto { get; init; }
        public bool HayCategoriaGasto { get; init; }
        public bool HayCajaAbierta { get; init; }
    }

    /// <summary>
    /// Outcome of Planear. When Permitida is false, Monto is 0, every flag is false and Motivo
    /// holds the reason to show.
    /// </summary>
    public readonly struct PlanReclamo
    {
        public bool Permitida { get; init; }
        public Resolucion Resolucion { get; init; }
        public decimal Monto { get; init; }

        /// <summary>La bonificación pidió más de lo que el cliente todavía debe y se rebajó hasta cubrirlo justo.</summary>
        public bool Recortado { get; init; }

        /// <summary>La INDEMNIZACIÓN, y sólo ella: es la única que sale del cajón. La BONIFICACIÓN no lo toca — es pérdida de venta, y se refleja reduciendo la deuda del cliente, no entregándole un billete.</summary>
        public bool SacaDinero { get; init; }

        /// <summary>La BONIFICACIÓN: rebaja lo que el cliente todavía debe.</summary>
        public bool BajaElSaldo { get; init; }

        /// <summary>La resolución necesita autorización: la indemnización siempre, el reproceso y la bonificación cuando lo exige el tipo de reclamo.</summary>
        public bool RequiereAutorizacion { get; init; }

        /// <summary>
        /// Text for the user: on refusal one of the Motivo constants, on success a sentence with
        /// the amount formatted as currency for the current culture.
        /// </summary>
        public string Motivo { get; init; }
    }

    public const string MotivoYaResuelto = "Este reclamo ya se resolvió. Para cambiar la decisión hay que cancelarlo y levantar uno nuevo.";
    public const string MotivoSinResolucion = "Elija qué se va a hacer con el reclamo.";
    public const string MotivoBonificarCobrada = "La orden ya se cobró, así que no queda saldo que rebajar. Lo que procede es indemnizar —devolverle dinero— o reprocesar la prenda.";
    public const string MotivoBonificarSinSaldo = "La orden no tiene saldo pendiente: no hay nada que rebajar.";
    public const string MotivoMontoNoPositivo = "Capture cuánto se le va a reconocer al cliente.";
    public const string MotivoSinCategoria = "Falta la categoría de gasto de las indemnizaciones (de fábrica «Reclamos e indemnizaciones»), o está desactivada. Sin ella el dinero saldría del cajón sin concepto y no restaría de la utilidad del mes. Actívela en Catálogos → Categorías de gastos; si se borró, «Verificar/Reparar tablas» la vuelve a crear.";
    public const string MotivoSinCaja = "No hay una caja abierta a la que cargar la salida de efectivo.";

    /// <summary>
    /// Checks run in a fixed order and the first failure wins. A resolved claim is refused before
    /// its resolution is even looked at, so a resolved claim with Pendiente reports
    /// MotivoYaResuelto, not MotivoSinResolucion.
    /// </summary>
    public static PlanReclamo Planear(Resolucion resolucion, decimal montoPedido, ContextoReclamo ctx,
                                      bool tipoExigeAutorizacion)
    {
        // No se reescribe la resolución de un reclamo ya cerrado: se cancela y se levanta uno nuevo.
        if (ctx.YaResuelto)
            return No(resolucion, MotivoYaResuelto);

        switch (resolucion)
        {
            case Resolucion.Pendiente:
                return No(resolucion, MotivoSinResolucion);

            case Resolucion.Reproceso:
                // No toca dinero ni saldo: la prenda vuelve a procesarse y la cuenta no se mueve.
                // No se niega por estar la orden ya cobrada.
                return new PlanReclamo
                {
                    Permitida = true, Resolucion = resolucion, Monto = 0,
                    RequiereAutorizacion = tipoExigeAutorizacion,
                    Motivo = "Se vuelve a procesar sin costo para el cliente."
                };

            case Resolucion.Rechazado:
                return new PlanReclamo
                {
                    Permitida = true, Resolucion = resolucion, Monto = 0,
                    RequiereAutorizacion = false,
                    Motivo = "No procede. Queda registrado con su motivo."
                };

            case Resolucion.Bonificacion:
            {
                // BONIFICAR rebaja LO QUE EL CLIENTE TODAVÍA DEBE, nunca más que eso.
                // Una orden cobrada no tiene saldo que rebajar, y el monto pedido se capa al saldo pendiente.
                if (ctx.YaCobrada)
                    return No(resolucion, MotivoBonificarCobrada);

                // YaCobrada is checked first and separately, so an order flagged as paid is
                // refused with its own message even if SaldoPendiente is still positive.
                if (ctx.SaldoPendiente <= 0)
                    return No(resolucion, MotivoBonificarSinSaldo);

                if (montoPedido <= 0)
                    return No(resolucion, MotivoMontoNoPositivo);

                // Cap at the outstanding balance, e.g. a request of 150.00 on a balance of 120.00
                // gives Monto 120.00 with Recortado true. Recortado compares before rounding, so a
                // request only a fraction of a cent over the balance still counts as trimmed.
                decimal capado = Math.Min(montoPedido, ctx.SaldoPendiente);
                bool recortado = capado < montoPedido;

                // No va al cajón ni al banco: sólo baja el saldo de la orden.
                return new PlanReclamo
                {
                    Permitida = true, Resolucion = resolucion, Monto = Redondear(capado),
                    Recortado = recortado,
                    SacaDinero = false, BajaElSaldo = true,
                    RequiereAutorizacion = tipoExigeAutorizacion,
                    Motivo = recortado
                        ? $"Se rebaja {Redondear(capado):C2}, que es todo lo que la orden todavía " +
                          $"debe (se pidieron {montoPedido:C2})."
                        : $"Se rebajan {Redondear(capado):C2} de lo que el cliente debe."
                };
            }

            // Unlike Bonificacion, neither YaCobrada nor SaldoPendiente is checked here and the
            // amount has no upper limit: compensation can exceed the order total.
            case Resolucion.Indemnizacion:
                // INDEMNIZAR es dinero real que sale del cajón como gasto del negocio: necesita la categoría de gasto
                // y una caja abierta, y siempre requiere autorización.
                if (montoPedido <= 0)
                    return No(resolucion, MotivoMontoNoPositivo);
                // The amount check comes before the category and till checks, so a zero request
                // reports the missing amount even when there is no open till.
                if (!ctx.HayCategoriaGasto)
                    return No(resolucion, MotivoSinCategoria);
                if (!ctx.HayCajaAbierta)
                    return No(resolucion, MotivoSinCaja);

                // RequiereAutorizacion is always true here, whatever tipoExigeAutorizacion says.
                return new PlanReclamo
                {
                    Permitida = true, Resolucion = resolucion, Monto = Redondear(montoPedido),
                    SacaDinero = true, BajaElSaldo = false,
                    RequiereAutorizacion = true,
                    Motivo = $"Se le pagan {Redondear(montoPedido):C2} al cliente. Sale como gasto " +
                             "del negocio, así que resta de la utilidad del mes."
                };

            // Values outside the enum get the same refusal as Pendiente.
            default:
                return No(resolucion, MotivoSinResolucion);
        }
    }

    /// <summary>
    /// A refusal never carries an amount or side-effect flags, so callers can rely on Monto being 0
    /// whenever Permitida is false.
    /// </summary>
    private static PlanReclamo No(Resolucion r, string motivo) =>
        new() { Permitida = false, Resolucion = r, Monto = 0, Motivo = motivo };

    /// <summary>Lo que de verdad sale del cajón. Hoy solo la indemnización.</summary>
    public static decimal CostoEnEfectivo(Resolucion r, decimal monto) =>
        r == Resolucion.Indemnizacion ? Redondear(monto) : 0m;

    /// <summary>Lo que el negocio deja de cobrar pero NO es dinero que salga del cajón: la venta que deja de hacer. Hoy solo la bonificación.</summary>
    public static decimal VentaSacrificada(Resolucion r, decimal monto) =>
        r == Resolucion.Bonificacion ? Redondear(monto) : 0m;

    /// <summary>
    /// Labels for display; an undefined value yields an empty string rather than an exception.
    /// </summary>
    public static string Nombre(Resolucion r) => r switch
    {
        Resolucion.Pendiente => "Pendiente",
        Resolucion.Reproceso => "Se reprocesa",
        Resolucion.Bonificacion => "Bonificación",
        Resolucion.Indemnizacion => "Indemnización",
        Resolucion.Rechazado => "No procede",
        _ => ""
    };

    /// <summary>
    /// Two decimals, ties away from zero: 10.005 gives 10.01 and -10.005 gives -10.01, unlike the
    /// default banker's rounding, which would give 10.00.
    /// </summary>
    private static decimal Redondear(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
