using System;
using System.Collections.Generic;
using IxriZo.Core.Fiscal;

namespace IxriZo.Core.Contabilidad
{
    /// <summary>
    /// Cuentas contables que usa la póliza automática de gasto.
    /// </summary>
    public sealed record CuentasGasto(
        string Gastos,
        string Caja,
        string Bancos,
        string Proveedores,
        string? IvaAcreditable            = null,
        string? IvaPendienteAcreditar     = null,
        string? IvaRetenido               = null,
        string? IsrRetenidoHonorarios     = null,
        string? IsrRetenidoArrendamiento  = null,
        string? IvaNoAcreditable          = null,
        string? IsrRetenidoOtros          = null,
        string? LocalRetenido             = null,
        string? RetencionesPorEfectuar    = null);

    /// <summary>Plan de la póliza contable automática de un gasto (CFDI 4.0).</summary>
    public sealed record PlanPolizaGasto(
        IReadOnlyList<PartidaIngreso> Partidas,
        decimal TotalCargos,
        decimal TotalAbonos,
        string Motivo)
    {
        /// <summary>
        /// The entry is posted only when it has at least one line; the totals are not checked here.
        /// An empty plan with both totals at 0 has Descuadre 0 and so Cuadra true, yet Emite stays
        /// false, so callers need both checks before posting.
        /// </summary>
        public bool Emite => Partidas.Count > 0;

        /// <summary>Descuadre (debe−haber) redondeado a centavos. 0 ⇒ cuadra.</summary>
        public decimal Descuadre => Math.Round(TotalCargos - TotalAbonos, 2);

        /// <summary>
        /// El plan cuadra por partida doble: el descuadre, ya redondeado a
        /// centavos, es menor a medio centavo.
        /// </summary>
        public bool Cuadra => Math.Abs(Descuadre) < 0.005m;
    }
}
