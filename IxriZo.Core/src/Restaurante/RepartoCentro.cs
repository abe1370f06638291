namespace IxriZo.Core.Restaurante;

/// <summary>Cómo se reparte entre los comensales lo que se pidió al centro de la mesa.</summary>
public enum RepartoCentro
{
    PartesIguales,
    /// <summary>En proporción a lo que consumió cada quien.</summary>
    ProporcionalAlConsumo,
}
