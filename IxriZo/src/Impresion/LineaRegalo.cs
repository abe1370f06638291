namespace IxriZo.Impresion;

/// <summary>Un renglón del ticket de regalo: cantidad y descripción; el precio nunca va al papel.</summary>
public sealed record LineaRegalo(decimal Cantidad, decimal? Precio, string Descripcion);
