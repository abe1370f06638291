using System;
using IxriZo.Core.Bancario;

namespace IxriZo.Pagos.NetPay;

/// <summary>Estatus de un folio/OrderId consultado en el servicio de reimpresión.</summary>
public sealed record NetPayEstatusFolio
{
    /// <summary>Folio que se pidió consultar.</summary>
    public string Folio { get; init; } = "";
    /// <summary>True si el servicio respondió con datos de ese folio.</summary>
    public bool Respondio { get; init; }
    /// <summary>True si el folio reportado por el servicio coincide con el local.</summary>
    public bool FolioCoincide { get; init; }
    /// <summary>Módulo de reimpresión reportado por el servicio.</summary>
    public string ReprintModule { get; init; } = "";
    /// <summary>Response code que trae el servicio para ese folio.</summary>
    public string ResponseCode { get; init; } = "";
    /// <summary>Mensaje del servicio o del recibo.</summary>
    public string Mensaje { get; init; } = "";
    /// <summary>Estatus del cobro tal como lo reporta el servicio.</summary>
    public string EstatusCobro { get; init; } = "";
    /// <summary>Descripción legible del estatus del cobro.</summary>
    public string Descripcion { get; init; } = "";
    /// <summary>Respuesta completa del servicio, para inspección diagnóstica.</summary>
    public NetPayResultado? Respuesta { get; init; }
}

/// <summary>Resultado explícito de un intento de cancelación NetPay.</summary>
public sealed record NetPayCancelacionResult
{
    /// <summary>True solo cuando el estado de la cancelación es Confirmada.</summary>
    public bool Confirmada => Estado == EstadoCancelacionNetPay.Confirmada;

    /// <summary>
    /// Confirmada derives from this value alone, so every state other than Confirmada, including
    /// the default, is reported as not confirmed and callers must treat the cancellation as
    /// unresolved.
    /// </summary>
    public EstadoCancelacionNetPay Estado { get; init; }
    public string OrderId { get; init; } = "";
    public string Folio { get; init; } = "";
    public string ZaltanexTxnId { get; init; } = "";
    public string ResponseCode { get; init; } = "";
    public string Mensaje { get; init; } = "";
}

/// <summary>
/// Row shape for the query that locates an earlier charge; Estatus, OrderId and Folio may come back
/// null, so readers must not assume the charge was approved or has a folio.
/// </summary>
internal sealed class CobroLocalizadoRow
{
    public Guid ZaltanexTxnId { get; set; }
    public string? Estatus { get; set; }
    public string? OrderId { get; set; }
    public string? Folio { get; set; }
}

/// <summary>
/// One stored NetPay response; ResponseCode and ReprintModule here are what a folio lookup compares
/// against, and Payload keeps the raw response text.
/// </summary>
internal sealed class RespuestaNetPayRow
{
    public long IdRespuesta { get; set; }
    public string? Clase { get; set; }
    public string? Folio { get; set; }
    public string? OrderId { get; set; }
    public string? ResponseCode { get; set; }
    public string? ReprintModule { get; set; }
    public string? Payload { get; set; }
}

/// <summary>
/// Card data of an earlier charge, with every column nullable; MontoCobrado and Propina stay as
/// text, and CobroAnteriorNetPay.Monto parses them with the invariant culture, falling back to the
/// requested amount when the value is empty or zero.
/// </summary>
internal sealed class PagoNetPayRow
{
    public string? Estatus { get; set; }
    public string? ResponseCode { get; set; }
    public string? AuthCode { get; set; }
    public string? OrderId { get; set; }
    public string? Marca { get; set; }
    public string? Ultimos4 { get; set; }
    public string? TipoTarjeta { get; set; }
    public string? MontoCobrado { get; set; }
    public string? Propina { get; set; }
    public string? Mensaje { get; set; }
}
