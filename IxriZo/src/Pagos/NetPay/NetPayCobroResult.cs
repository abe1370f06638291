/*
 * Holds the outcome of one NetPay terminal charge as an immutable record set through init
 * properties, where strings default to empty and the status starts as "PENDIENTE"; SinConfirmar is
 * computed from Aprobada and Estatus.
 */
using IxriZo.Core.Bancario;

namespace IxriZo.Pagos.NetPay;

/// <summary>
/// Resultado de un cobro con la terminal NetPay.
/// </summary>
public sealed record NetPayCobroResult
{
    public bool Aprobada { get; init; }

    public string Estatus { get; init; } = "PENDIENTE";

    public string ZaltanexTxnId { get; init; } = string.Empty;

    public string ResponseCode { get; init; } = string.Empty;

    public string AuthCode { get; init; } = string.Empty;

    public string OrderId { get; init; } = string.Empty;

    public string Folio { get; init; } = string.Empty;

    public string Marca { get; init; } = string.Empty;

    public string Ultimos4 { get; init; } = string.Empty;

    public string TipoTarjeta { get; init; } = string.Empty;

    public decimal MontoCobrado { get; init; }

    public decimal Propina { get; init; }

    public decimal PropinaEnviada { get; init; }

    public int Meses { get; init; }

    public string Mensaje { get; init; } = string.Empty;

    /// <summary>
    /// An approved result is never reported as unconfirmed, whatever Estatus holds; only unapproved
    /// ones are checked by NetPayDespacho.EsSinConfirmar.
    /// </summary>
    public bool SinConfirmar => !Aprobada && NetPayDespacho.EsSinConfirmar(Estatus);
}
