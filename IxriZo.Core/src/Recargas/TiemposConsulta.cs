namespace IxriZo.Core.Recargas;

/// <summary>
/// Los tiempos con que se le pregunta al proveedor por una recarga: la espera del envío (segundos), la
/// pausa entre consultas (segundos) y cuántas consultas se hacen.
/// </summary>
public sealed record TiemposConsulta(int EsperaSegundos, int IntervaloSegundos, int Consultas);
