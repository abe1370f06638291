using System;
using System.Net;
using IxriZo.Core.Bancario;

namespace IxriZo.Pagos.NetPay;

/// <summary>
/// Error de una operación de NetPay, con el código HTTP y el acuse del despacho cuando los hay.
/// </summary>
public sealed class NetPayException : Exception
{
    public NetPayException(
        string operacion,
        string mensaje,
        HttpStatusCode? statusCode = null,
        Exception? inner = null,
        AcuseDespacho? acuse = null)
        : base(mensaje, inner)
    {
        // A null operation name is stored as empty so readers of Operacion never need a null
        // check.
        Operacion = operacion ?? string.Empty;
        StatusCode = statusCode;
        Acuse = acuse;
    }

    public HttpStatusCode? StatusCode { get; }
    public string Operacion { get; }

    /// <summary>
    /// Null when the failure happened before any dispatch acknowledgement existed.
    /// </summary>
    public AcuseDespacho? Acuse { get; }
}
