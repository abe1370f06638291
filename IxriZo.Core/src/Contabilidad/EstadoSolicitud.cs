namespace IxriZo.Core.Contabilidad;

/// <summary>Estado de una solicitud de descarga masiva; el número es el código que da el SAT.</summary>
public enum EstadoSolicitud
{
    Desconocido = 0,
    Aceptada = 1,
    EnProceso = 2,
    Terminada = 3,
    Error = 4,
    Rechazada = 5,
    Vencida = 6
}
