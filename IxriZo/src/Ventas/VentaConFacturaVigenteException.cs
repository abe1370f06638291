using System;

namespace IxriZo.Ventas
{
    /// <summary>La venta tiene una factura vigente: no se canceló nada; primero se cancela la factura.</summary>
    public sealed class VentaConFacturaVigenteException : InvalidOperationException
    {
        public VentaConFacturaVigenteException(string folio, string motivo) : base(motivo)
        {
            Folio = folio ?? string.Empty;
            Motivo = motivo;
        }

        public string Folio { get; }
        public string Motivo { get; }
    }
}
