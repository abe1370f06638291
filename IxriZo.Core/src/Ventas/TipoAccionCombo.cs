namespace IxriZo.Core.Ventas;

/// <summary>Qué se hace con una línea al armar combos.</summary>
public enum TipoAccionCombo
{
    Aplicar,
    Partir,
    Soltar,
}
