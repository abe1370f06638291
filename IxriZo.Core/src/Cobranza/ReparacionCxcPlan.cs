using System.Globalization;

namespace IxriZo.Core.Cobranza;

/// <summary>
/// Los estados contables que dejaron movimientos colgados en el Estado de Cuenta: qué clase de caso
/// es cada uno y cuánto de deuda trajo consigo.
/// </summary>
public static class ReparacionCxcPlan
{
    /// <summary>Margen de tolerancia: un centavo de diferencia entre redondeos no es deuda real.</summary>
    public const decimal Umbral = 0.01m;

    public enum Tipo
    {
        /// <summary>Ticket cancelado cuyos movimientos siguen activos en el estado de cuenta.</summary>
        VentaCanceladaConAsientosVivos,

        /// <summary>Devolución de un ticket a crédito que nunca regresó su valor al estado de cuenta.</summary>
        DevolucionSinAbono,

        /// <summary>
        /// Complemento de pago cuyo abono no quedó ligado a la venta que ampara, y por eso el ticket
        /// sigue viéndose pendiente.
        /// </summary>
        ComplementoSinVenta,

        /// <summary>
        /// Venta a crédito que sigue viéndose pendiente, aunque el estado de cuenta de su cliente ya
        /// no la cobra.
        /// </summary>
        PendienteSinDeuda,
    }

    /// <summary>Un estado contable sospechoso y la deuda que su reparación le devuelve al cliente.</summary>
    public readonly struct Caso
    {
        public Caso(Tipo clase, decimal importe, string motivo)
        {
            Clase = clase;
            Importe = importe;
            Motivo = motivo ?? string.Empty;
        }

        public Tipo Clase { get; }

        /// <summary>Cuánto se regresa al saldo del cliente.</summary>
        public decimal Importe { get; }

        public string Motivo { get; }

        /// <summary>Hay algo que reparar: importe que alcanza el umbral de tolerancia.</summary>
        public bool Aplica => Importe >= Umbral;

        /// <summary>
        /// The class is irrelevant for a zero-amount case, since Aplica is false.
        /// </summary>
        public static Caso Ninguno(string motivo) => new(Tipo.DevolucionSinAbono, 0m, motivo);
    }

    /// <summary>Ticket con saldo pendiente, su fecha y su importe por cobrar.</summary>
    public readonly struct TicketPendiente
    {
        public TicketPendiente(int idVenta, DateTime? fecha, decimal pendiente)
        {
            IdVenta = idVenta;
            Fecha = fecha;
            Pendiente = pendiente;
        }

        public int IdVenta { get; }

        public DateTime? Fecha { get; }

        public decimal Pendiente { get; }
    }

    /// <summary>
    /// Ticket cancelado al que le quedaron asientos activos en el estado de cuenta.
    /// </summary>
    public static Caso VentaCancelada(bool ventaEstaCancelada, IEnumerable<ReversaSaldoPlan.Asiento>? asientosDeLaVenta)
    {
        if (!ventaEstaCancelada)
            return Caso.Ninguno("La venta no está cancelada.");

        decimal adeudo = 0m;
        bool tieneActivos = false;
        if (asientosDeLaVenta != null)
            foreach (var a in asientosDeLaVenta)
            {
                // Inactive entries are already reversed and add nothing to the debt.
                if (!a.Activo)
                    continue;
                tieneActivos = true;
                // Entries are folded with the same balance rule used for receipts, so charges add
                // and payments subtract per concept.
                adeudo = CobranzaSaldoCalculo.NuevoSaldo(adeudo, a.Concepto, a.Monto);
            }

        // Checked before the sum so the message distinguishes no active entries from entries that
        // net to nothing.
        if (!tieneActivos)
            return Caso.Ninguno("La venta cancelada ya no tiene asientos activos.");
        if (adeudo < Umbral)
            return Caso.Ninguno("Los asientos activos de la venta cancelada no suman deuda.");

        return new Caso(
            Tipo.VentaCanceladaConAsientosVivos,
            adeudo,
            "Venta CANCELADA cuyos movimientos siguen activos en el estado de cuenta.");
    }

    /// <summary>
    /// Ticket NO cancelado con devolución activa cuyo valor nunca regresó al estado de cuenta.
    /// </summary>
    public static Caso DevolucionSinAbono(bool ventaEstaCancelada, int idCliente,
        decimal valorDevuelto, decimal yaAbonado)
        => DevolucionSinAbono(ventaEstaCancelada, idCliente, valorDevuelto, yaAbonado, 0m);

    /// <summary>
    /// Ídem, pero descontando también lo que se le regresó por caja (efectivo) o vale de descuento.
    /// </summary>
    public static Caso DevolucionSinAbono(bool ventaEstaCancelada, int idCliente,
        decimal valorDevuelto, decimal yaAbonado, decimal yaRegresado)
    {
        // Ids of zero or below mean a walk-in sale with no account to credit.
        if (idCliente <= 0)
            return Caso.Ninguno("La devolución no tiene cliente al que abonar (público en general).");
        if (ventaEstaCancelada)
            return Caso.Ninguno("El ticket está cancelado: la cancelación ya revierte el cargo completo.");
        if (valorDevuelto < Umbral)
            return Caso.Ninguno("La devolución no tiene valor de venta registrado.");

        // Negative cash or voucher refunds are treated as zero so they cannot inflate the
        // shortfall.
        decimal regresado = Math.Max(0m, yaRegresado);
        decimal cubierto = yaAbonado + regresado;
        // E.g. 500 returned, 300 credited, 150 cash gives a 50 shortfall.
        decimal faltante = Math.Round(valorDevuelto - cubierto, 2);
        bool ahorroEnEfectivo = regresado >= Umbral;
        // Over-refunds are only reported; the repair never removes credits.
        if (faltante <= -Umbral)
            return Caso.Ninguno(ahorroEnEfectivo
                ? $"Ya se le regresó de MÁS ({yaAbonado.ToString("N2")} abonado a su cuenta y {regresado.ToString("N2")} por caja o vale, "
                    + $"contra {valorDevuelto.ToString("N2")} devueltos): revisar a mano, la reparación no quita abonos."
                : "Ya se abonó de MÁS (" + yaAbonado.ToString("N2")
                    + " contra " + valorDevuelto.ToString("N2")
                    + " devueltos): revisar a mano, la reparación no quita abonos.");
        // Shortfalls under a cent are rounding, not a pending return.
        if (faltante < Umbral)
            return Caso.Ninguno(ahorroEnEfectivo
                ? "La devolución ya se le regresó por completo (abono a su cuenta, caja o vale)."
                : "La devolución ya está abonada por completo.");

        return new Caso(
            Tipo.DevolucionSinAbono,
            faltante,
            ahorroEnEfectivo
                ? $"Devolución regresada solo en parte ({yaAbonado.ToString("N2")} abonado a su cuenta y {regresado.ToString("N2")} por caja "
                    + $"o vale, de {valorDevuelto.ToString("N2")})."
                : yaAbonado >= Umbral
                    ? "Devolución abonada solo en parte ("
                        + yaAbonado.ToString("N2") + " de "
                        + valorDevuelto.ToString("N2") + ")."
                    : "Mercancía devuelta que nunca se abonó al estado de cuenta.");
    }

    /// <summary>
    /// Complemento de pago que quedó huérfano: su abono se aplicó sin ligar a la venta que ampara.
    /// </summary>
    /// <param name="ventaEstaCancelada">Si el ticket está cancelado.</param>
    /// <param name="clienteCoincide">El cliente del ticket es el del abono.</param>
    /// <param name="ventasDeLaFactura">Tickets que ampara la factura: más de uno es ambiguo y no se ligan a ciegas.</param>
    /// <param name="saldoPendiente">Lo que sigue pendiente en su Estado de Cuenta.</param>
    /// <param name="adeudoLibroTrasLigar">
    /// Lo que el libro dice que el ticket todavía debe ya con el abono anclado a él.
    /// Es el número que hay que poner como pendiente.
    /// </param>
    public static Caso ComplementoSinVenta(
        bool ventaEstaCancelada,
        bool clienteCoincide,
        int ventasDeLaFactura,
        decimal saldoPendiente,
        decimal? adeudoLibroTrasLigar)
    {
        // Only exactly one ticket can receive the payment; zero or several would need guessing.
        if (ventasDeLaFactura != 1)
            return fyp(ventasDeLaFactura <= 0
                ? "La factura del complemento no se liga a ningún ticket."
                : $"La factura del complemento ampara {ventasDeLaFactura} tickets: no se puede decidir de cuál es el abono.");
        if (ventaEstaCancelada)
            return fyp("El ticket está cancelado: su pendiente no se regulariza por aquí.");
        if (!clienteCoincide)
            return fyp("El abono es de otro cliente que el del ticket (cesión o dato cruzado): revisar a mano.");
        if (saldoPendiente < Umbral)
            return fyp("El ticket ya no aparece pendiente.");
        if (!adeudoLibroTrasLigar.HasValue)
            return fyp("No se pudo medir lo que el ticket debe en el libro.");

        // The ledger debt is clamped to 0..saldoPendiente; e.g. 1000 pending, ledger 300 gives 300
        // kept pending and 700 to clear.
        decimal aplicado = Math.Min(saldoPendiente, Math.Max(0m, adeudoLibroTrasLigar.Value));
        decimal faltante = Math.Round(saldoPendiente - aplicado, 2);
        if (faltante < Umbral)
            return fyp("El libro dice que el ticket todavía debe lo que marca: no hay qué regularizar.");

        return new Caso(
            Tipo.ComplementoSinVenta,
            faltante,
            aplicado < Umbral
                ? "El complemento ya pagó el ticket: se liga el abono a su venta y el ticket deja de verse pendiente."
                : $"El complemento pagó parte del ticket: se liga el abono y el pendiente queda en {aplicado:N2}.");
    }

    /// <summary>
    /// Non-applicable result for complement checks: zero amount, so Aplica is false.
    /// </summary>
    internal static Caso fyp(string m) => new(Tipo.ComplementoSinVenta, 0m, m);

    /// <summary>
    /// Tickets a crédito que siguen pendientes aunque su cliente ya no los debe en el estado de
    /// cuenta. Se recorren del más antiguo al más nuevo y a cada uno se le quita lo que sobra entre
    /// la suma de pendientes y lo que el cliente debe.
    /// </summary>
    public static List<(int, Caso)> PendienteSinDeuda(
        decimal? saldoLibro,
        bool tieneCesiones,
        IEnumerable<TicketPendiente>? tickets)
    {
        var casos = new List<(int, Caso)>();
        // With no ledger balance, with assignments between customers, or with no tickets, nothing
        // can be matched to the ledger, so no cases result.
        if (!saldoLibro.HasValue || tieneCesiones || tickets == null)
            return casos;

        var candidatos = new List<TicketPendiente>();
        foreach (var t in tickets)
            if (t.IdVenta > 0 && t.Pendiente >= Umbral)
                candidatos.Add(t);
        // Del más antiguo al más nuevo; los empates de fecha se deciden por la venta.
        candidatos.Sort((x, y) =>
        {
            // Tickets without a date sort as newest, so dated tickets are cleared first.
            int c = (x.Fecha ?? DateTime.MaxValue).CompareTo(y.Fecha ?? DateTime.MaxValue);
            return c != 0 ? c : x.IdVenta.CompareTo(y.IdVenta);
        });

        decimal sumaPendientes = 0m;
        foreach (var t in candidatos)
            sumaPendientes += t.Pendiente;

        // A credit balance counts as owing zero, so every pending amount is surplus.
        decimal debe = Math.Max(0m, saldoLibro.Value);
        // E.g. pending 400 and 300 with ledger 500 leaves 200 to clear, all from the oldest
        // ticket.
        decimal sobra = Math.Round(sumaPendientes - debe, 2);
        if (sobra < Umbral)
            return casos;

        decimal corte = sobra;
        foreach (var t in candidatos)
        {
            if (corte < Umbral)
                break;
            // A cada ticket solo se le quita lo que sobra; el resto sigue pendiente.
            decimal aquitar = Math.Round(Math.Min(t.Pendiente, corte), 2);
            if (aquitar < Umbral)
                continue;
            decimal restante = t.Pendiente - aquitar;
            string enBase = saldoLibro.Value < 0
                ? "tiene " + (-saldoLibro.Value).ToString("N2", CultureInfo.InvariantCulture) + " a favor"
                : "debe " + saldoLibro.Value.ToString("N2", CultureInfo.InvariantCulture);
            casos.Add((
                t.IdVenta,
                new Caso(Tipo.PendienteSinDeuda, aquitar,
                restante < Umbral
                    ? "El estado de cuenta del cliente ya no lo cobra (el cliente " + enBase
                        + "): el ticket deja de verse pendiente."
                    : $"El estado de cuenta del cliente ya no cobra todo (el cliente {enBase}): el pendiente queda en {restante.ToString("N2", CultureInfo.InvariantCulture)}.")));
            // Cuts never sum to more than the surplus, and the ledger-covered part of the newer
            // tickets stays pending.
            corte -= aquitar;
        }

        return casos;
    }

    /// <summary>
    /// Las reparaciones que solo mueven el documento, sin tocar abonos ni cargos: el total del
    /// cliente se queda tal cual.
    /// </summary>
    public static bool MueveSoloElDocumento(Tipo clase) =>
        clase == Tipo.ComplementoSinVenta || clase == Tipo.PendienteSinDeuda;

    /// <summary>
    /// Saldo del cliente simulando que las reparaciones que aplican ya se hicieron: al saldo se le
    /// resta su importe, salvo las que solo mueven el documento.
    /// </summary>
    public static decimal SaldoTrasReparar(decimal saldoActual, IEnumerable<Caso> casos)
    {
        decimal saldo = saldoActual;
        // A null list leaves the balance unchanged.
        if (casos != null)
            foreach (var c in casos)
                if (c.Aplica && !MueveSoloElDocumento(c.Clase))
                    saldo -= c.Importe;
        return saldo;
    }
}
