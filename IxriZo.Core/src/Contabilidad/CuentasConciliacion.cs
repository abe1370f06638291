namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Cuentas reales que la conciliación de plataformas usa al cerrar la venta.
/// No están verificadas como configurables desde Microsip (CONFIGURACION_GENERAL
/// no expone estos códigos), así que viajan como parámetros en vez de hardcodearse.
/// </summary>
public sealed record CuentasConciliacion(
    string? Banco,
    string? TpvPorCobrar,
    string? Plataforma,
    string? Comisiones,
    string? IvaAcreditable);
