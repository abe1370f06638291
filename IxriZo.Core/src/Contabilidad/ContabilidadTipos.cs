using System.Collections.Generic;

namespace IxriZo.Core.Contabilidad;

// -----------------------------------------------------------------------------
// Tipos compartidos por la contabilidad del cobro: cuentas, IVA no cobrado,
// reclasificacion de IVA y plan de poliza.
// -----------------------------------------------------------------------------

/// <summary>
/// Cuentas contables usadas al armar las partidas de ingreso de un cobro.
/// </summary>
public sealed record CuentasCobro(
   string Clientes,
   string Caja,
   string Bancos,
   string TpvPorCobrar,
   string PlataformaExterna,
   string? AnticiposClientes = null,
   string? MonederoClientes = null,
   string? PuntosCanjeados = null,
   string? PuntosPorRedimir = null
);

/// <summary>
/// IVA de una venta aun no cobrado, por tasa, con lo ya reclasificado.
/// </summary>
public readonly record struct IvaNoCobradoVenta(
   decimal Tasa,
   string CuentaNoCobrado,
   decimal Importe,
   decimal YaReclasificado
);

/// <summary>
/// Traspaso de IVA de la cuenta de no cobrado a la de trasladado, por tasa.
/// </summary>
public readonly record struct ReclasificacionIva(
   decimal Tasa,
   string CuentaNoCobrado,
   string CuentaTrasladado,
   decimal Importe
);

/// <summary>
/// Plan de contabilizacion de un cobro: las partidas de ingreso, el importe
/// total y el motivo de la poliza, mas la etiqueta de la cuenta de dinero.
/// </summary>
/// <param name="Importe">Total del cobro.</param>
/// <param name="Motivo">Motivo de la poliza.</param>
public sealed record PlanPolizaCobro(
   IReadOnlyList<PartidaIngreso> Partidas,
   decimal Importe,
   string Motivo
)
{
   /// <summary>Hay partidas que emitir.</summary>
   public bool Emite => Partidas.Count > 0;

   /// <summary>
   /// Cuenta de dinero del cobro, o <see langword="null"/> si no hay.
   /// </summary>
   public string? CuentaDinero { get; init; }
};
