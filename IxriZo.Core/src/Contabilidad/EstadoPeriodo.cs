namespace IxriZo.Core.Contabilidad;

/// <summary>Estado de un periodo contable: abierto a pólizas o cerrado.</summary>
public enum EstadoPeriodo
{
    Abierto,
    Cerrado
}
