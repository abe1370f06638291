namespace IxriZo.Core.Basculas;

/// <summary>Un problema de la configuración de la báscula o del punto de venta.</summary>
public enum ProblemaConfig
{
    LongClaveInvalida,
    PrefijoPesoNoDeclaradoEnPos,
    PrefijoPiezaNoDeclaradoEnPos,
    PrefijosColisionan,
    TipoSinCapturar,
}
