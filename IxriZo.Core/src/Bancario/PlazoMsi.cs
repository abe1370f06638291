namespace IxriZo.Core.Bancario;

/// <summary>Un plazo de meses sin intereses que ofrece la tienda, con el monto mínimo de compra.</summary>
public readonly record struct PlazoMsi(int Meses, decimal MontoMinimo);
