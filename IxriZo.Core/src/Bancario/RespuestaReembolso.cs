namespace IxriZo.Core.Bancario;

/// <summary>Cómo respondió Mercado Pago a una petición de reembolso.</summary>
public enum RespuestaReembolso
{
    Aceptado,
    EnProceso,
    Reintentar,
    YaReembolsado,
    Rechazado,
    Devuelto = Aceptado,
    Procesando = EnProceso,
    Transitorio = Reintentar,
    YaDevuelto = YaReembolsado
}
