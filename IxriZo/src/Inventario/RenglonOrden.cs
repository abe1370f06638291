namespace IxriZo.Inventario
{
    /// <summary>
    /// Renglón de una orden para el modal de surtido rápido.
    /// </summary>
    public sealed class RenglonOrden
    {
        public int IdDetalle { get; set; }
        public int IdArticulo { get; set; }
        public string Clave { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;

        public decimal Pedido { get; set; }
        public decimal Surtido { get; set; }
        /// <summary>Recibido ya en el detalle.</summary>
        public decimal Recibido { get; set; }
        /// <summary>Enviado pero pendiente de ingreso en el almacén destino.</summary>
        public decimal EnCamino { get; set; }
        /// <summary>Pedido dado por perdido.</summary>
        public decimal Perdido { get; set; }
        public decimal Disponible { get; set; }
        public bool PermiteSinExistencia { get; set; }

        /// <summary>Pendiente = Pedido − Recibido − En camino (nunca negativo).</summary>
        public decimal Pendiente
            => System.Math.Max(0m, Pedido - Recibido - EnCamino);
        /// <summary>
        /// Cantidad a surtir AHORA. Null = dejarlo pendiente sin tocar lo escrito;
        /// 0 = blanqueado explícito (no surtir); &gt;0 = capturado por el operador.
        /// </summary>
        public decimal? SurteAhora { get; set; }
    }
}
