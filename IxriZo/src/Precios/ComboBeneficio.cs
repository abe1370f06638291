namespace IxriZo.Precios;

/// <summary>Beneficio de un combo: tipo, valor, límite de artículos y cantidad que lo dispara.</summary>
public sealed class ComboBeneficio
{
    public int IdCombo { get; set; }
    public char Tipo { get; set; }
    public decimal Valor { get; set; }
    public int? LimiteArticulos { get; set; }
    /// <summary>
    /// Defaults to 1, matching CantidadDisparador in ComboInfo and dbo.Combos.
    /// </summary>
    public decimal CantidadDisparador { get; set; } = 1m;
}
