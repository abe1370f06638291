namespace IxriZo.Inventario
{
    /// <summary>Patrón de consumo que la IA detectó en el análisis de stock.</summary>
    internal sealed class PatronDetectado
    {
        public string Tipo        { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public double Magnitud    { get; set; }
    }
}
