using System.Collections.Generic;

namespace IxriZo.Ventas
{
    /// <summary>Lo que hizo la cancelación de una venta: reversión del cliente, reintegros a caja y avisos.</summary>
    public sealed class CancelacionVentaResultado
    {
        public int IdVenta { get; set; }
        public bool Cancelada { get; set; }
        public string Folio { get; set; } = string.Empty;
        public decimal Total { get; set; }
        public int IdTienda { get; set; }
        public int IdCliente { get; set; }
        public bool SaldoClienteAfectado { get; set; }
        public decimal SaldoClienteAnterior { get; set; }
        public decimal SaldoClienteNuevo { get; set; }
        public decimal CargoCreditoRevertido { get; set; }
        public decimal AbonosDelClienteRevertidos { get; set; }
        public List<CancelacionVentaReintegro> Reintegros { get; set; } = new();
        public bool ReintegroOmitidoPorTurnoAbierto { get; set; }
        public bool ReintegroOmitidoPorElLlamador { get; set; }
        /// <summary>Formas cuyo reintegro no se pudo registrar (hay que asentarlo a mano).</summary>
        public List<string> ReintegrosFallidos { get; set; } = new();
        public List<string> Advertencias { get; set; } = new();
    }
}
