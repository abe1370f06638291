/*
 * Holds one NetPay refund request row as settable properties, covering its sale, amounts,
 * cash-register link, status and resolution, and derives from them the SolicitudDevolucion that
 * the Solicitud property exposes.
 */
using IxriZo.Core.Bancario;

namespace IxriZo.Pagos.NetPay;

/// <summary>
/// Una fila de solicitud de devolución NetPay con su venta y su motivo.
/// </summary>
public sealed class FilaDevolucionNetPay
{
    public int IdNetPayDevolucion { get; set; }
    public int? IdVenta { get; set; }

    /// <summary>
    /// Origen, TransactionIdNetPay, Motivo and Estatus start as empty strings, so a newly built row
    /// never has them null.
    /// </summary>
    public string Origen { get; set; } = string.Empty;
    public string? FolioVenta { get; set; }
    public string? FolioDevolucion { get; set; }
    public string TransactionIdNetPay { get; set; } = string.Empty;
    public Guid? ZaltanexTxnId { get; set; }
    public decimal Monto { get; set; }
    public decimal? MontoCobro { get; set; }
    public string? Codigo { get; set; }
    public string? Mensaje { get; set; }
    public int? IdFormaPago { get; set; }
    public int? IdTienda { get; set; }
    public int? IdCaja { get; set; }
    public int? IdUsuario { get; set; }
    public DateTime FechaSolicitud { get; set; }
    public DateTime? FechaRespuesta { get; set; }
    public int? IdMovimientoCaja { get; set; }
    public int? IdFormaPagoLiquida { get; set; }
    public string? FolioVale { get; set; }
    public string Motivo { get; set; } = string.Empty;
    public string Estatus { get; set; } = string.Empty;
    public string? Resolucion { get; set; }
    public string? MotivoResolucion { get; set; }
    public DateTime? FechaResolucion { get; set; }
    public int? IdSolicitudAnterior { get; set; }

    /// <summary>
    /// Each read builds a new SolicitudDevolucion. A missing IdFormaPago is passed as 0, and only
    /// whether IdMovimientoCaja is set is passed, so IdMovimientoCaja = 57 gives true.
    /// </summary>
    public SolicitudDevolucion Solicitud => new(
        Origen,
        Estatus,
        Resolucion,
        Monto,
        IdFormaPago ?? 0,
        IdFormaPagoLiquida,
        IdMovimientoCaja.HasValue,
        Codigo,
        FechaSolicitud);
}
