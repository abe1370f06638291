namespace IxriZo.Core.Documentos;

/// <summary>Estado de un documento, leído de su estatus.</summary>
public enum EstadoDocumento
{
    Vigente,
    Pendiente,
    Abierta,
    EnCamino,
    CancelacionEnProceso,
    Cancelada,
    Rechazada,
    Otro,
}
