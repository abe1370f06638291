namespace IxriZo.Ventas;

/// <summary>
/// Tipo de cantidad embebida en el código de barras de balanza/empacado.
/// </summary>
public enum TipoCantidadEmbebida
{
    /// <summary>El código lleva el peso.</summary>
    Peso,

    /// <summary>El código lleva las piezas.</summary>
    Piezas,

    /// <summary>El código lleva el importe.</summary>
    Monto,
}
