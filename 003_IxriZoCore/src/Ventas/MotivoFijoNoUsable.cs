namespace IxriZo.Core.Ventas;

/// <summary>Por qué un componente fijo de un kit no se puede usar.</summary>
public enum MotivoFijoNoUsable
{
}
