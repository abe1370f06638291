namespace IxriZo.Core.Ventas
{
    /// <summary>Qué hacer cuando el precio rebasa el máximo del artículo.</summary>
    public enum ModoPrecioMaximo
    {
        Apagado,
        Avisar,
        Recortar,
    }
}
