namespace IxriZo.Core.Inventario;

/// <summary>
/// El costo con el que un informe valúa un movimiento de inventario.
/// </summary>
public readonly struct CosteoRenglon
{
    public CosteoRenglon(decimal costoUnitario, bool congelado)
    {
        CostoUnitario = costoUnitario;
        Congelado = congelado;
    }

    public decimal CostoUnitario { get; }

    /// <summary>
    /// True cuando salió del snapshot guardado al registrar el movimiento y es, por
    /// tanto, el costo que esa mercancía tenía el día del movimiento.
    /// </summary>
    public bool Congelado { get; }
}

public static class CosteoReporte
{
    /// <summary>
    /// Costo de un movimiento para un informe.
    ///
    /// • Lo primero que gana es el SNAPSHOT del renglón: es el dato auditable.
    /// • Si no trae costo para el método, se usa el costo de hoy como aproximación y
    ///   se marca que no es un costo de ese día.
    /// </summary>
    public static CosteoRenglon Resolver(CostoSnapshot snapshot, MetodoCosteo metodo, decimal costoDeHoy)
    {
        if (snapshot.Hay)
        {
            var guardado = snapshot.Por(metodo);
            // Defensive check: when Hay is true, Por always finds some positive value, so zero
            // only comes from an empty snapshot.
            if (guardado > 0m)
                return new CosteoRenglon(guardado, congelado: true);
        }

        // Today's cost is only an approximation, so it is marked as not frozen. A negative value
        // is written as zero.
        return new CosteoRenglon(Math.Max(0m, costoDeHoy), congelado: false);
    }
}
