namespace IxriZo.Core.Inventario
{
    /// <summary>
    /// Una capa de costo: costo unitario y cantidad.
    /// </summary>
    public readonly record struct CapaCosto(decimal CostoUnitario, decimal Cantidad);
}
