namespace IxriZo.Core.Inventario;

/// <summary>
/// Una lectura que no entra al traspaso por artículo genérico, con su motivo y explicación.
/// </summary>
public readonly record struct DescarteGenerico(
    int IdArticulo,
    string Descripcion,
    decimal Cantidad,
    MotivoDescarte Motivo,
    string Explicacion);
