namespace IxriZo.Core.Inventario;

/// <summary>
/// Lo que se puede hacer con un traspaso y el motivo.
/// </summary>
public readonly struct PlanAccionTraspaso
{
    public AccionTraspaso Accion { get; }
    public string Motivo { get; }
    /// <summary>
    /// Any action other than No counts as allowed, so new actions are allowed by default.
    /// </summary>
    public bool SePuede => Accion != AccionTraspaso.No;

    internal PlanAccionTraspaso(AccionTraspaso accion, string motivo)
    {
        Accion = accion;
        Motivo = motivo;
    }
}

/// <summary>
/// Un renglón del traspaso tal como llega a la recepción.
/// </summary>
public readonly struct RenglonRecepcion
{
    public decimal Enviado { get; }
    public decimal RecibidoAntes { get; }
    /// <summary>
    /// Null is a distinct value from zero here, kept separate from the other always-present
    /// amounts.
    /// </summary>
    public decimal? RecibeAhora { get; }
    public decimal MermaDeclarada { get; }
    public decimal DevueltoAlOrigen { get; }

    public RenglonRecepcion(decimal enviado, decimal recibidoAntes, decimal? recibeAhora,
                            decimal mermaDeclarada = 0m, decimal devueltoAlOrigen = 0m)
    {
        Enviado = enviado;
        RecibidoAntes = recibidoAntes;
        RecibeAhora = recibeAhora;
        MermaDeclarada = mermaDeclarada;
        DevueltoAlOrigen = devueltoAlOrigen;
    }
}

/// <summary>
/// Lo que le va a pasar a UN renglón del traspaso al recibirlo.
/// </summary>
public readonly struct PlanRenglonRecepcion
{
    public decimal AlDestino { get; }        // lo que entra al almacén destino
    public decimal Merma { get; }            // lo que se confirmó como MERMA
    public decimal AlOrigen { get; }         // lo devuelto: sale del tránsito y regresa al origen
    public decimal SigueEnTransito { get; }  // lo que TODAVÍA sigue en tránsito
    /// <summary>
    /// Set when the plan limited the received quantity, with the reason given in Motivo.
    /// </summary>
    public bool Recortado { get; }           // true si lo recibido se limitó
    public string Motivo { get; }

    /// <summary>
    /// The parameter order differs from the property order: in-transit comes third and the
    /// returned-to-origin amount last with a default of 0.
    /// </summary>
    internal PlanRenglonRecepcion(decimal alDestino, decimal merma, decimal enTransito,
                                  bool recortado, string motivo, decimal alOrigen = 0m)
    {
        AlDestino = alDestino;
        Merma = merma;
        SigueEnTransito = enTransito;
        Recortado = recortado;
        Motivo = motivo;
        AlOrigen = alOrigen;
    }
}

/// <summary>
/// Lo que se hace con un renglón del traspaso cuando el destino ya lo tenía
/// recibido.
/// </summary>
public readonly struct PlanRenglonYaEnDestino
{
    public decimal MarcarRecibido { get; } // lo que se marca como recibido
    public bool Rechaza { get; }           // el renglón se rechaza
    public string Motivo { get; }

    /// <summary>
    /// The received amount and the rejection flag are stored independently; this constructor does
    /// not enforce any relation between them.
    /// </summary>
    internal PlanRenglonYaEnDestino(decimal marcar, bool rechaza, string motivo)
    {
        MarcarRecibido = marcar;
        Rechaza = rechaza;
        Motivo = motivo;
    }
}
