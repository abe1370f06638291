namespace IxriZo.Restaurante
{
    /// <summary>
    /// Partida de la comanda leída para conciliar promociones: precio, descuento y marcas de regalo,
    /// cortesía, precio de lista y extras (modificadores o piezas de kit).
    /// </summary>
    internal sealed class PartidaPromo
    {
        public int Id { get; set; }
        public int IdArticulo { get; set; }
        public int Status { get; set; }
        public decimal Cantidad { get; set; }
        public decimal Precio { get; set; }
        public decimal Descuento { get; set; }
        public bool EsRegalo { get; set; }
        /// <summary>Promoción que regaló esta partida (0 = no es regalo de promoción).</summary>
        public int IdPromoRegalo { get; set; }
        /// <summary>Partida que originó el regalo (0 = ninguna).</summary>
        public int IdOrigen { get; set; }
        public bool PrecioDeLista { get; set; }
        public bool EsCortesia { get; set; }
        public bool ConExtras { get; set; }
        /// <summary>Recargo a domicilio en porcentaje (null = sin columna o sin recargo).</summary>
        public decimal? RecargoPct { get; set; }
    }
}
