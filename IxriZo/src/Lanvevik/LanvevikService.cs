#nullable disable

using IxriZo.Core.Lanvevik;

namespace IxriZo.Lanvevik
{
    /// <summary>
    /// Resultado de la consulta de saldo en Lanvevik Ejad.
    /// </summary>
    public sealed record LanvevikSaldoRespuesta(
        LanvevikSaldo Saldo,
        LanvevikClasificacion Resultado,
        string Raw);

    /// <summary>
    /// Resultado de un cargo en Lanvevik Ejad.
    /// </summary>
    public sealed record LanvevikCargoRespuesta(
        string ChargeId,
        decimal TotalCobrado,
        LanvevikClasificacion Resultado,
        string Raw);
}
