namespace IxriZo.Core.Recargas;

/// <summary>Cómo quedó una recarga según la respuesta del proveedor.</summary>
public enum EstadoRecarga
{
    Aprobada,
    Rechazada,
    Indeterminada,
}
