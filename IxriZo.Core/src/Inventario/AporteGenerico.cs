namespace IxriZo.Core.Inventario;

/// <summary>
/// Una lectura escaneada para el traspaso por artículo genérico, con lo que hay en el origen.
/// </summary>
/// <param name="PermiteSinExistencia">El artículo se puede sacar sin existencia.</param>
public readonly record struct AporteGenerico(
    int IdArticulo,
    decimal Cantidad,
    decimal DisponibleOrigen,
    decimal CostoUnitario,
    int IdCategoria,
    string Descripcion,
    bool PermiteSinExistencia);
