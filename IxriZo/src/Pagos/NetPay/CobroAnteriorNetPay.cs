using System;
using System.Globalization;

namespace IxriZo.Pagos.NetPay;

/// <summary>
/// Cobro anterior de NetPay localizado para el mismo intento de pago.<br/>
/// Cuando sigue aprobado, el POS puede reutilizar la aprobación de ese cobro
/// en lugar de pasar nuevamente por la terminal.
/// </summary>
public sealed record CobroAnteriorNetPay(
    Guid ZaltanexTxnId,
    string Estatus,
    decimal MontoSolicitado,
    DateTime FechaAltaUtc,
    string AuthCode,
    string OrderId,
    string Marca,
    string Ultimos4,
    string TipoTarjeta,
    string ResponseCode,
    string MontoCobrado,
    string Propina,
    string Mensaje,
    string? Folio = null,
    decimal? PropinaSolicit = null,
    byte? MsiSolicit = null)
{
    /// <summary>
    /// Only an exact "APROBADA" counts, ignoring case and surrounding spaces; a null Estatus yields
    /// false, so any other status means the earlier charge cannot be reused and the card must go
    /// through the terminal again.
    /// </summary>
    public bool Aprobado => Estatus?.Trim().Equals("APROBADA", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Monto cobrado efectivo: el que reportó la terminal y, si no venía
    /// (o venía en cero), el monto solicitado al iniciar el cobro.
    /// </summary>
    public decimal Monto
        => decimal.TryParse(MontoCobrado, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v > 0
            ? v
            : MontoSolicitado;

    /// <summary>
    /// Traduce el cobro recuperado al mismo <see cref="NetPayCobroResult"/> que produciría
    /// un cobro recién hecho en la terminal, conservando el folio que ya traía el cobro.
    /// </summary>
    public NetPayCobroResult ComoResultado()
        => new()
        {
            Aprobada = true,
            Estatus = "APROBADA",
            ZaltanexTxnId = ZaltanexTxnId.ToString("N"),
            ResponseCode = ResponseCode ?? "",
            AuthCode = AuthCode ?? "",
            OrderId = OrderId ?? "",
            Folio = Folio ?? "",
            Marca = Marca ?? "",
            Ultimos4 = Ultimos4 ?? "",
            TipoTarjeta = TipoTarjeta ?? "",
            MontoCobrado = Monto,
            Propina = IxriZo.Core.Bancario.NetPayPromocion.PropinaDeMas(
                decimal.TryParse(Propina, NumberStyles.Number, CultureInfo.InvariantCulture, out var p) && p > 0 ? p : 0m,
                PropinaSolicit ?? 0m),
            PropinaEnviada = (PropinaSolicit is { } ps && ps > 0) ? ps : 0m,
            Meses = MsiSolicit is > 1 ? MsiSolicit.Value : 0,
            Mensaje = "Pago aprobado (cobro anterior confirmado por NetPay).",
        };
}
