namespace IxriZo.Core.Contabilidad
{
    /// <summary>Un tramo de la tabla de tasas del RESICO.</summary>
    public readonly record struct TramoResico(decimal LimiteSuperior, decimal Tasa);
}
