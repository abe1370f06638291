namespace IxriZo.Core.Articulos;

/// <summary>
/// Qué hacer con el artículo en memoria: si se vuelve a leer, con la razón en castellano.
/// </summary>
public readonly record struct DecisionArticulo(bool Recargar, string Motivo);
