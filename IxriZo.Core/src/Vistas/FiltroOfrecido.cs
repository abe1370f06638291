namespace IxriZo.Core.Vistas;

/// <summary>
/// Un filtro que se ofrece: tipo, etiqueta, columna propuesta y si va marcado por omisión.
/// </summary>
public sealed record FiltroOfrecido(string Tipo, string Etiqueta, string ColumnaPropuesta, bool MarcadoPorOmision);
