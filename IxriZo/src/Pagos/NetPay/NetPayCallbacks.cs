using System;
using System.Text.Json.Serialization;

namespace IxriZo.Pagos.NetPay
{
    /// <summary>
    /// Cuerpo de la respuesta que NetPay espera de todo callback recibido.
    /// </summary>
    public sealed class CallbackAck
    {
        /// <summary>
        /// Every acknowledgment sends these defaults unless the handler changes them.
        /// </summary>
        [JsonPropertyName("code")]
        public string Code { get; set; } = "00";

        /// <summary>
        /// The text is fixed, so the same reply goes back for every callback.
        /// </summary>
        [JsonPropertyName("message")]
        public string Message { get; set; } = "Recibido";
    }

    /// <summary>
    /// Cobro cuya confirmación llegó después de cerrada la venta.
    /// </summary>
    public sealed record CobroTardio(
        Guid ZaltanexTxnId,
        string Folio,
        string OrderId,
        decimal Monto,
        string Referencia,
        DateTime FechaAltaUtc);
}
