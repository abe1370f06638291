using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Devoluciones;

/// <summary>Una forma de pago con la que se cobró la venta y a dónde vuelve su reintegro.</summary>
public sealed record CobroForma(
    int IdFormaPago,
    string Nombre,
    decimal Monto,
    DestinoReintegro Destino);

/// <summary>Un retiro por forma de pago.</summary>
public sealed record ReintegroForma(
    int IdFormaPago,
    string Nombre,
    decimal Monto);

/// <summary>
/// El reparto de una devolución: lo que se abona a la cuenta del cliente, los
/// retiros por forma, lo que corresponde a una plataforma externa y lo que no
/// se pudo aplicar.
/// </summary>
public sealed record PlanReintegro(
    decimal AbonoCuentaCliente,
    IReadOnlyList<ReintegroForma> Retiros,
    decimal PorPlataformaExterna,
    decimal NoAplicado,
    string Motivo)
{
    /// <summary>
    /// Rounded after summing, so per-line rounding differences do not build up.
    /// </summary>
    public decimal TotalRetiros =>
        DevolucionReintegroPlan.Redondear(Retiros.Sum(r => r.Monto));

    /// <summary>
    /// Only the customer account credit and the per-method withdrawals count; the external platform
    /// amount and NoAplicado stay out.
    /// </summary>
    public decimal TotalAsentado =>
        DevolucionReintegroPlan.Redondear(AbonoCuentaCliente + TotalRetiros);

    /// <summary>
    /// True even when PorPlataformaExterna or NoAplicado is nonzero, since neither enters
    /// TotalAsentado.
    /// </summary>
    public bool Vacio => TotalAsentado == 0m;
}
