/*
 * Provider exception carrying the response codes and two flags: the request never left, or it may
 * have been delivered. Clasificar turns any exception into a FalloIntento from those flags.
 */
using System;
using IxriZo.Core.Recargas;

namespace IxriZo.Recargas;

public sealed class EmidaException : Exception
{
    public string? ResponseCode { get; }
    public string? H2HResultCode { get; }

    public bool EsFalloDeTransporte { get; }

    public bool PudoEntregarse { get; }

    public EmidaException(
        string message,
        string? responseCode = null,
        string? h2hResultCode = null,
        Exception? innerException = null,
        bool esFalloDeTransporte = false,
        bool pudoEntregarse = false)
        : base(message, innerException)
    {
        ResponseCode = responseCode;
        H2HResultCode = h2hResultCode;
        EsFalloDeTransporte = esFalloDeTransporte;
        // A transport failure forces this to false, so the two flags are never both true.
        PudoEntregarse = pudoEntregarse && !esFalloDeTransporte;
    }

    public string TextoParaCajero()
    {
        // With a provider response code the message is translated through
        // ErroresEmida.MotivoDeFalla; otherwise the raw message is shown.
        if (!string.IsNullOrWhiteSpace(ResponseCode))
            return ErroresEmida.MotivoDeFalla(Message);

        return Message;
    }

    /// <summary>
    /// Transport failure gives NoSalio, possible delivery gives PosibleEnvio, and any other
    /// EmidaException gives RechazoProveedor. Exceptions of any other type count as PosibleEnvio.
    /// </summary>
    public static FalloIntento Clasificar(Exception ex) => ex is EmidaException emida
        ? emida.EsFalloDeTransporte
            ? FalloIntento.NoSalio
            : emida.PudoEntregarse ? FalloIntento.PosibleEnvio : FalloIntento.RechazoProveedor
        : FalloIntento.PosibleEnvio;
}
