namespace IxriZo.Core.Ventas;

/// <summary>
/// El juicio del margen de un precio: el veredicto, el markup logrado y el mínimo pedido (en %), y el
/// texto para el cajero (vacío cuando no hay nada que decir).
/// </summary>
public sealed record ResultadoMargen(VeredictoMargen Veredicto, decimal MarkUp, decimal MinimoPct, string Motivo)
{
    /// <summary>Hay que avisar: la venta queda bajo el mínimo o bajo el costo.</summary>
    public bool Alerta => Veredicto is VeredictoMargen.BajoMinimo or VeredictoMargen.BajoCosto;

    /// <summary>El markup logrado, para redactarlo en la base que se muestra.</summary>
    public PorcentajeMargen MargenPct => new(MarkUp);
}
