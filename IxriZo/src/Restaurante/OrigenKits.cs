namespace IxriZo.Restaurante;

/// <summary>De dónde salen las ventas del reporte de kits: todas, las de comanda o las de mostrador.</summary>
public enum OrigenKits
{
    Todos,
    Restaurante,
    Mostrador,
}
