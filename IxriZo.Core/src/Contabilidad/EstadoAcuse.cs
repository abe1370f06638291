namespace IxriZo.Core.Contabilidad;

/// <summary>Respuesta del SAT a un envío de contabilidad electrónica.</summary>
public enum EstadoAcuse
{
    /// <summary>Todavía no se captura el acuse.</summary>
    SinAcuse,
    Aceptado,
    Rechazado,
    Pendiente = SinAcuse
}
