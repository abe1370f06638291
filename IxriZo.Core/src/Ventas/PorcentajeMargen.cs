using IxriZo.Core.Compras;

namespace IxriZo.Core.Ventas;

/// <summary>
/// Un porcentaje de utilidad guardado en su forma canónica (markup sobre costo), que se redacta en la
/// base que elija quien lo muestra.
/// </summary>
public readonly record struct PorcentajeMargen(decimal Markup)
{
    /// <summary>El porcentaje en la base dada: "6.53 % sobre venta" (ver <see cref="MargenBase.Texto"/>).</summary>
    public string Texto(BaseMargen b) => MargenBase.Texto(Markup, b);
}
