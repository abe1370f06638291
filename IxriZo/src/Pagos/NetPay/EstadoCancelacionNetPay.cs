namespace IxriZo.Pagos.NetPay;

/// <summary>Cómo terminó la petición de cancelación de un cobro NetPay; sólo Confirmada la da por hecha.</summary>
public enum EstadoCancelacionNetPay
{
    NoEnviada,
    SinRespuesta,
    Rechazada,
    Confirmada
}
