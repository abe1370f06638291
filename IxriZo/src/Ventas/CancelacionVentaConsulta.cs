using System;
using System.Collections.Generic;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Vista previa de la cancelación de una venta: qué se revertiría y qué se reintegraría,
    /// con los avisos para quien cancela. No toca nada.
    /// </summary>
    public sealed class CancelacionVentaConsulta
    {
        public int IdVenta { get; set; }
        public bool Existe { get; set; }
        public bool YaCancelada { get; set; }
        public string Folio { get; set; } = string.Empty;
        public DateTime? Fecha { get; set; }
        public decimal Total { get; set; }
        public int IdTienda { get; set; }
        public int IdCliente { get; set; }
        public string NombreCliente { get; set; } = string.Empty;
        public bool EsCredito { get; set; }
        public decimal CargoCredito { get; set; }
        public decimal SaldoPendiente { get; set; }
        public decimal AbonadoALaVenta { get; set; }
        public decimal SaldoClienteActual { get; set; }
        /// <summary>La venta está en un corte ya cerrado (o no se pudo determinar).</summary>
        public bool PerteneceACorteCerrado { get; set; }
        public bool CorteIndeterminado { get; set; }
        public List<CancelacionVentaReintegro> ReintegroPrevisto { get; set; } = new();
        public List<string> Advertencias { get; set; } = new();
        /// <summary>Por qué no se puede cancelar completa, o null.</summary>
        public string? MotivoNoSeCancelaCompleta { get; set; }
        /// <summary>Por qué la factura vigente la bloquea, o null.</summary>
        public string? MotivoFacturaVigente { get; set; }
        public string? AvisoMarcaFacturado { get; set; }
    }
}
