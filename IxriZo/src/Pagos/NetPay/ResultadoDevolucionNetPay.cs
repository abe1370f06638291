namespace IxriZo.Pagos.NetPay;

/// <summary>
/// Resultado de una solicitud de devolución a NetPay.
/// </summary>
public sealed record ResultadoDevolucionNetPay(
    int IdSolicitud,
    string Estatus,
    string? Codigo,
    string Mensaje,
    decimal Monto,
    bool Asentada = false,
    string? AvisoAsiento = null)
{
    /// <summary>
    /// ¿Se registró la solicitud? IdSolicitud = 0 marca una solicitud negada antes de llegar a NetPay.
    /// </summary>
    public bool Registrada => IdSolicitud > 0;

    /// <summary>
    /// Exact, case-sensitive match on "APROBADA". A result from Negada carries an empty Estatus and
    /// IdSolicitud 0, so it is neither Aprobada nor Registrada.
    /// </summary>
    public bool Aprobada => Estatus == "APROBADA";

    /// <summary>
    /// Negada ANTES de llegar a NetPay — no hay cargo que consultar (IdSolicitud = 0 = ninguna).
    /// </summary>
    public static ResultadoDevolucionNetPay Negada(decimal monto, string porque)
        => new(IdSolicitud: 0, Estatus: string.Empty, Codigo: null, Mensaje: porque, Monto: monto);
}
