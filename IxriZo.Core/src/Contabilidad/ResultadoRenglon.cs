namespace IxriZo.Core.Contabilidad;

/// <summary>Cómo terminó un renglón del lote de contabilización.</summary>
public enum ResultadoRenglon
{
    Contabilizado,
    YaEstaba,
    Fallido,
    Omitido,
    PorContabilizar
}
