namespace IxriZo.Core.Contabilidad;

/// <summary>Estado de un activo fijo; el número es el que guarda la tabla (0 en uso, 1 vendido, 2 baja).</summary>
public enum EstadoActivo
{
    EnUso = 0,
    Vendido = 1,
    DeBaja = 2
}
