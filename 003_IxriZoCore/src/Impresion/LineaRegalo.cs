namespace IxriZo.Core.Impresion;

/// <summary>Un renglón del ticket de regalo: cantidad y descripción; el precio nunca se imprime.</summary>
public sealed record LineaRegalo(decimal Cantidad, decimal? Precio, string Descripcion);
