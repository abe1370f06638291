namespace IxriZo.Core.Produccion;

/// <summary>
/// Un producto capturado para ordenar su producción, con su caducidad si la maneja.
/// </summary>
public readonly record struct LineaCaptura(int IdArticuloPT, decimal Cantidad, DateTime? Caducidad);
