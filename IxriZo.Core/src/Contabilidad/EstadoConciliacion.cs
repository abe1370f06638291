namespace IxriZo.Core.Contabilidad;

/// <summary>Cuánto de un movimiento del banco ya quedó ligado a la contabilidad.</summary>
public enum EstadoConciliacion
{
    Pendiente,
    Parcial,
    Conciliado
}
