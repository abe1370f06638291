namespace IxriZo.Core.Impresion
{
    /// <summary>Cómo se trata la imagen antes de imprimirla.</summary>
    public enum TratamientoImagen
    {
        Original,
        BlancoNegro,
        Grises,
    }
}
