namespace IxriZo.Core.Vistas;

/// <summary>
/// Una columna de una vista: su nombre y si es de fecha.
/// </summary>
public sealed record ColumnaVista(string Nombre, bool EsFecha);
