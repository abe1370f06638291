namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Las cuentas a las que se lleva el resultado al cerrar un ejercicio.
/// </summary>
public sealed record CuentasCierre(string ResultadoDelEjercicio);
