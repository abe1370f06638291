namespace IxriZo.Core.Datos;

/// <summary>Un lote que falló: su número (desde 1), la clase de falla, el mensaje y el principio del lote.</summary>
public sealed record FalloLote(int Numero, ClaseFalloLote Clase, string Mensaje, string Inicio);
