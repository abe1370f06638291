namespace IxriZo.Core.Basculas;

/// <summary>Por qué un artículo no se manda a la báscula.</summary>
public enum MotivoDescarte
{
    CodigoVacio,
    CodigoNoNumerico,
    CodigoNoCabeEnLaClave,
    PluFueraDeRango,
    PluDuplicado,
    DescripcionVacia,
    PrecioNoPositivo,
    PrecioExcedeMaximo,
    NoCupo,
}
