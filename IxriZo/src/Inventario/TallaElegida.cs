namespace IxriZo.Inventario
{
    /// <summary>La talla que el operador eligió para una partida, con su existencia en el almacén.</summary>
    public sealed class TallaElegida
    {
        public int IdArticuloTalla { get; set; }
        public string Talla { get; set; } = string.Empty;
        public decimal Existencia { get; set; }
    }
}
