namespace IxriZo.Helpers;

/// <summary>
/// Lo que se supo de una pieza del esquema al sondearla: existe, falta, o no se pudo
/// preguntar (red, servidor apagado).
/// </summary>
internal enum EstadoEsquema
{
    Disponible = 0,
    Falta = 1,
    SinRespuesta = 2,
}
