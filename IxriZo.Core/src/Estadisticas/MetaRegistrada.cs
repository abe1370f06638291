namespace IxriZo.Core.Estadisticas;

/// <summary>
/// Una meta de ventas registrada. La interpretacion del tipo de periodo y del
/// monto vive en <see cref="MetaVentasCalculo"/>.
/// </summary>
public sealed record MetaRegistrada(
    int IdMeta,
    int? IdTienda,
    string TipoPeriodo,
    decimal Monto,
    DateTime FechaAlta,
    DateTime? FechaBaja,
    bool Activo);
