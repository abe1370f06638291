namespace IxriZo.Core.Estadisticas;

/// <summary>Si hay meta de ventas vigente para la consulta.</summary>
public enum EstadoMeta
{
    Hay,
    SinMeta,
    /// <summary>No se puede saber (por ejemplo, una tienda sin meta conocida).</summary>
    NoSeSabe
}
