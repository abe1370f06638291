namespace IxriZo.Core.Basculas;

/// <summary>Qué se le ajustó a un artículo al mandarlo a la báscula.</summary>
public enum TipoAviso
{
    DescripcionSaneada,
    DescripcionTruncada,
    PrecioRedondeado,
}
