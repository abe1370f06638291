namespace IxriZo.Core.Basculas;

/// <summary>
/// Parámetros de un modelo de báscula según su formato.
/// </summary>
public readonly record struct ModeloBascula(
    string ClaveFormato,
    int CapacidadPlus,
    int LongDescripcion,
    decimal PrecioMaximo,
    string CodigoTipoPesable,
    string CodigoTipoPieza);
