using System;

namespace IxriZo.Ventas
{
    /// <summary>La venta no se puede cancelar completa (p. ej. una recarga aprobada): no se canceló nada.</summary>
    public sealed class CancelacionCompletaBloqueadaException : InvalidOperationException
    {
        public CancelacionCompletaBloqueadaException(string folio, string motivo) : base(motivo)
        {
            Folio = folio ?? string.Empty;
            Motivo = motivo;
        }

        public string Folio { get; }
        public string Motivo { get; }
    }
}
