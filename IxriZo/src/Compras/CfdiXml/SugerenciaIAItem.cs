namespace IxriZo.Compras.CfdiXml;

/// <summary>Una sugerencia de IA (resultado por línea) con el artículo ya resuelto.</summary>
internal sealed class SugerenciaIAItem
{
    /// <summary>
    /// Confianza is on the same 0 to 1 scale as the minimum confidence set in the settings window.
    /// </summary>
    public int Indice { get; set; }
    public int IdArticulo { get; set; }
    public double Confianza { get; set; }
    public string Razon { get; set; } = string.Empty;
}
