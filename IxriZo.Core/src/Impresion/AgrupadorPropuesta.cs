namespace IxriZo.Core.Impresion
{
    /// <summary>Por qué se agrupan los renglones de la propuesta económica.</summary>
    public enum AgrupadorPropuesta
    {
        Ninguno,
        Familia,
        Subfamilia,
        Categoria,
        Tipo,
    }
}
