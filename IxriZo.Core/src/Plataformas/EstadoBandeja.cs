namespace IxriZo.Core.Plataformas;

/// <summary>Estado de una orden de plataforma en la bandeja de la caja.</summary>
public enum EstadoBandeja
{
    Recibida,
    Aceptada,
    Rechazada,
    Vencida,
    Cancelada,
    Fallida,
}
