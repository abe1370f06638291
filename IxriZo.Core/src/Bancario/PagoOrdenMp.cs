namespace IxriZo.Core.Bancario;

/// <summary>
/// Pago asociado a la orden en <c>PagosOrdenesMP</c>.
/// </summary>
public sealed record PagoOrdenMp(
    string Id,
    string Operacion,
    string Estado,
    decimal Importe,
    decimal Pagado,
    decimal Propina,
    int Meses,
    string Marca,
    string TipoTarjeta,
    string Ultimos4,
    string Autorizacion)
{
    /// <summary>
    /// Shared empty instance used in place of null when an order has no card payment; all fields
    /// are zero or empty.
    /// </summary>
    public static readonly PagoOrdenMp Vacio = new(
        "", "", "", 0m, 0m, 0m, 0, "", "", "", "");
}
