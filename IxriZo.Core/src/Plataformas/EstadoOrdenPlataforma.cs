namespace IxriZo.Core.Plataformas;

/// <summary>
/// Las transiciones de estado de una orden de plataforma en la bandeja y los avisos
/// de estado que faltan por mandar a Deliverect.
/// </summary>
/// <remarks>
/// <para>Una orden recibida que nadie atiende vence a los minutos configurados
/// (cinco si no hay configuración válida).</para>
/// </remarks>
public static class EstadoOrdenPlataforma
{
    /// <summary>Minutos de espera por omisión antes de que una orden recibida venza.</summary>
    public const int MinutosVencimientoPorOmision = 5;

    /// <returns>Si el estado no admite ninguna transición y la orden se cerró para siempre.</returns>
    public static bool EsFinal(EstadoBandeja estado) =>
        estado is EstadoBandeja.Rechazada or EstadoBandeja.Vencida or EstadoBandeja.Cancelada or EstadoBandeja.Fallida;

    /// <summary>
    /// Acepta una orden que estaba esperando. Solo si no la canceló la plataforma en
    /// el ínterin y el plan todavía avala prometer la entrega.
    /// </summary>
    public static Transicion Aceptar(EstadoBandeja actual, bool canceladaPorPlataforma, bool planAceptable)
    {
        if (actual != EstadoBandeja.Recibida)
            return No(actual, YaNoEspera(actual));

        if (canceladaPorPlataforma)
            return No(actual, "La plataforma ya canceló esta orden: no se puede aceptar.");

        if (!planAceptable)
            return No(actual, "El plan de entrega ya venció: la plataforma no avala prometer la orden.");

        return new Transicion(true, EstadoBandeja.Aceptada, "Orden aceptada.");
    }

    /// <summary>
    /// Rechaza una orden que estaba esperando. Exige un motivo porque es información
    /// que se le entrega al cliente: «no podemos» no le dice nada.
    /// </summary>
    public static Transicion Rechazar(EstadoBandeja actual, string motivo)
    {
        if (actual != EstadoBandeja.Recibida)
            return No(actual, YaNoEspera(actual));

        if (string.IsNullOrWhiteSpace(motivo))
            return No(actual, "Indica el motivo: la plataforma lo muestra al cliente.");

        return new Transicion(true, EstadoBandeja.Rechazada, motivo.Trim());
    }

    /// <summary>
    /// Cierra como fallida una orden que estaba esperando y no se pudo procesar.
    /// Sin motivo, se consigna que no se pudo leer.
    /// </summary>
    public static Transicion Fallar(EstadoBandeja actual, string motivo)
    {
        if (actual != EstadoBandeja.Recibida)
            return No(actual, YaNoEspera(actual));

        var detalle = string.IsNullOrWhiteSpace(motivo) ? "No se pudo leer la orden." : motivo.Trim();
        return new Transicion(true, EstadoBandeja.Fallida, detalle);
    }

    /// <summary>
    /// Vence una orden que llegó y nadie la atendió dentro de los minutos de espera.
    /// Una orden que la plataforma ya canceló no se vence.
    /// </summary>
    public static Transicion Vencer(
        EstadoBandeja actual,
        bool canceladaPorPlataforma,
        System.DateTime recibidaUtc,
        System.DateTime ahoraUtc,
        int minutos)
    {
        if (actual != EstadoBandeja.Recibida)
            return No(actual, YaNoEspera(actual));

        if (canceladaPorPlataforma)
            return No(actual, "La plataforma ya le notificó la cancelación: vencerla ahora la transformaría en una falsa.");

        var limite = MinutosEfectivos(minutos);
        if (!Vencio(recibidaUtc, ahoraUtc, minutos))
            return No(actual, $"Todavía está a tiempo: vence a los {limite} minutos de haber llegado.");

        return new Transicion(true, EstadoBandeja.Vencida, $"Nadie la atendió en {limite} minutos.");
    }

    /// <summary>
    /// La plataforma canceló la orden: antes de que alguien la atendiera se cierra sola;
    /// ya estando en curso con comanda, solo hay que avisar a la caja para que la resuelvan. Si la
    /// comanda ya está cobrada, solo se señala y queda intacta: la venta se cancela desde
    /// el punto de venta y no desde aquí.
    /// </summary>
    public static DecisionCancelacion CancelacionDeLaPlataforma(
        EstadoBandeja actual, bool tieneComanda, bool comandaCobrada)
    {
        switch (actual)
        {
            case EstadoBandeja.Recibida:
                return new DecisionCancelacion(EstadoBandeja.Cancelada, false,
                    "La plataforma canceló la orden antes de que alguien la atendiera.");
            case EstadoBandeja.Aceptada when comandaCobrada:
                return new DecisionCancelacion(EstadoBandeja.Aceptada, true,
                    "La plataforma canceló una orden que ya se cobró: la venta se cancela desde el punto de venta.");
            case EstadoBandeja.Aceptada when tieneComanda:
                return new DecisionCancelacion(EstadoBandeja.Aceptada, true,
                    "La plataforma canceló una orden que ya está en cocina: hay que cancelar la comanda.");
            case EstadoBandeja.Aceptada:
                return new DecisionCancelacion(EstadoBandeja.Cancelada, false,
                    "La plataforma canceló la orden; no tenía comanda.");
            default:
                // Una orden ya cerrada no se toca —ni siquiera se señala—: es historia.
                return new DecisionCancelacion(actual, false, "La orden ya estaba cerrada: " + YaNoEspera(actual));
        }
    }

    /// <summary>
    /// Cierra como cancelada una orden aceptada cuya cancelación pidió la plataforma,
    /// una vez que en la caja se canceló su comanda.
    /// </summary>
    public static Transicion MarcarCancelada(
        EstadoBandeja actual, bool canceladaPorPlataforma, bool comandaCancelada)
    {
        if (actual != EstadoBandeja.Aceptada)
            return No(actual, actual == EstadoBandeja.Recibida ? "Esta orden todavía no se acepta." : YaNoEspera(actual));

        if (!canceladaPorPlataforma)
            return No(actual, "Las órdenes en curso solo se cancelan si la plataforma canceló desde la suya.");

        if (!comandaCancelada)
            return No(actual, "Falta la comanda: una orden aceptada siempre la tiene.");

        return new Transicion(true, EstadoBandeja.Cancelada, "Cancelación de la plataforma atendida en la caja.");
    }

    /// <summary>
    /// El restaurante cancela por su lado la comanda de una orden ya aceptada.
    /// Si una cancelación de la plataforma la precedió, la comanda se cierra por
    /// ella y el motivo dice eso, sin importar lo que se haya escrito; si no, el
    /// motivo del restaurante se antepone para que el cliente lea quién canceló.
    /// Una comanda cobrada no se mueve: cancelarla es un reembolso, no un aviso a
    /// la plataforma.
    /// </summary>
    public static Transicion CancelarPorRestaurante(
        EstadoBandeja actual, bool canceladaPorPlataforma, bool comandaCobrada, string motivo)
    {
        if (actual != EstadoBandeja.Aceptada)
            return No(actual, actual == EstadoBandeja.Recibida ? "Esta orden todavía no se acepta." : YaNoEspera(actual));

        if (comandaCobrada)
            return No(actual, "La comanda ya se cobró: canceldal desde el punto de venta, no desde aquí.");

        if (canceladaPorPlataforma)
            return new Transicion(true, EstadoBandeja.Cancelada, "Cancelación de la plataforma atendida en la caja.");

        if (string.IsNullOrWhiteSpace(motivo))
            return No(actual, "Indica el motivo: la plataforma lo muestra al cliente.");

        return new Transicion(true, EstadoBandeja.Cancelada, "Cancelada por el restaurante: " + motivo.Trim());
    }

    /// <summary>Los minutos de vencimiento en uso: los configurados, o los de omisión si quedó un valor inservible.</summary>
    public static int MinutosEfectivos(int minutos) => minutos >= 1 ? minutos : MinutosVencimientoPorOmision;

    /// <summary>
    /// Si ya se le acabaron los minutos de espera. En el límite exacto ya vence.
    /// </summary>
    public static bool Vencio(System.DateTime recibidaUtc, System.DateTime ahoraUtc, int minutos)
    {
        if (ahoraUtc < recibidaUtc)
            return false;

        return ahoraUtc - recibidaUtc >= System.TimeSpan.FromMinutes(MinutosEfectivos(minutos));
    }

    /// <summary>Cuánto lleva esperando la orden. Reloj atrasado no es espera negativa.</summary>
    public static System.TimeSpan Espera(System.DateTime recibidaUtc, System.DateTime ahoraUtc) =>
        ahoraUtc <= recibidaUtc ? System.TimeSpan.Zero : ahoraUtc - recibidaUtc;

    /// <summary>
    /// Los avisos con los que falta contarle a la plataforma la vida de una orden:
    /// únicamente, y en ese orden, los que el último confirmado no cubre.
    /// <para>Si el último aviso confirmado ya fue 110 o 120, no se manda ninguno más.</para>
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<EstadoDeliverect> AvisosPendientes(
        EstadoBandeja estado, bool comandaLista, bool comandaCobrada, int? ultimoAvisado)
    {
        var ultimo = ultimoAvisado ?? 0;
        var yaCancelado = ultimo is 110 or 120;
        var pendientes = new System.Collections.Generic.List<EstadoDeliverect>(4);

        void Agregar(EstadoDeliverect estadoFaltante)
        {
            if ((int)estadoFaltante > ultimo)
                pendientes.Add(estadoFaltante);
        }

        switch (estado)
        {
            case EstadoBandeja.Aceptada:
                if (!yaCancelado)
                {
                    Agregar(EstadoDeliverect.Aceptada);
                    if (comandaLista || comandaCobrada) Agregar(EstadoDeliverect.ListaParaRecoger);
                    if (comandaCobrada) Agregar(EstadoDeliverect.Finalizada);
                }
                break;
            case EstadoBandeja.Rechazada:
            case EstadoBandeja.Cancelada:
                if (!yaCancelado && ultimo < 90)
                    pendientes.Add(EstadoDeliverect.Cancelada);
                break;
            case EstadoBandeja.Vencida:
            case EstadoBandeja.Fallida:
                if (!yaCancelado && ultimo < 20)
                    pendientes.Add(EstadoDeliverect.Fallida);
                break;
        }

        return pendientes;
    }

    private static Transicion No(EstadoBandeja actual, string motivo) => new(false, actual, motivo);

    private static string YaNoEspera(EstadoBandeja estado) => estado switch
    {
        EstadoBandeja.Aceptada => "Esta orden ya se aceptó.",
        EstadoBandeja.Rechazada => "Esta orden ya se rechazó.",
        EstadoBandeja.Vencida => "Esta orden ya venció: la plataforma ya no la espera.",
        EstadoBandeja.Cancelada => "La plataforma canceló esta orden.",
        EstadoBandeja.Fallida => "Esta orden no se pudo leer y se cerró como fallida.",
        _ => "Esta orden ya no está esperando.",
    };
}
