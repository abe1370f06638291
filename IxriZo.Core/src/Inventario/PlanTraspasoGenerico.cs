namespace IxriZo.Core.Inventario;

/// <summary>
/// El plan del traspaso por artículo genérico: salidas, descartes, resultado y avisos.
/// </summary>
public sealed class PlanTraspasoGenerico
{
    /// <summary>Artículo al que entra la mercancía.</summary>
    public int IdArticuloGenerico { get; set; }

    public ResultadoTraspasoGenerico Resultado { get; set; }

    public List<SalidaGenerico> Salidas { get; } = new List<SalidaGenerico>();

    public List<DescarteGenerico> Descartes { get; } = new List<DescarteGenerico>();

    public List<string> Avisos { get; } = new List<string>();

    /// <summary>Cantidad total que entra al genérico.</summary>
    public decimal TotalGenerico { get; set; }

    public decimal ImporteTotal { get; set; }

    /// <summary>Algún artículo salió sin costo: el importe queda corto.</summary>
    public bool TieneCostoIncompleto { get; set; }

    /// <summary>Costo ponderado por unidad del genérico.</summary>
    public decimal CostoUnitarioGenerico => TotalGenerico > 0 ? ImporteTotal / TotalGenerico : 0m;

    /// <summary>Hay renglones que asentar.</summary>
    public bool HayQueAsentar => Salidas.Count > 0;
}
