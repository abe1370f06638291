/*
 * Immutable snapshot of one company's annual calculation for a fiscal year: its inputs, results,
 * inflation adjustment, manual items, warnings and an optional rejection reason.
 */
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

public sealed record CalculoAnualPreparado(
    int IdRazonSocial,
    string RazonSocial,
    int Ejercicio,
    int MesInicio,
    DatosEjercicioIsr Datos,
    RegimenPagoProvisional? Regimen,
    EntradaCalculoAnual Entrada,
    ResultadoCalculoAnual Resultado,
    ResultadoAjusteInflacion Ajuste,
    IReadOnlyList<PartidaConciliacionManual> PartidasManuales,
    decimal RetencionesAdicionales,
    IReadOnlyList<string> Avisos,
    string? Rechazo)
{
  /// <summary>
  /// True only when no rejection is set and the result is present and valid; a null Resultado gives
  /// false.
  /// </summary>
  public bool SePuedeGuardar => Rechazo is null && Resultado?.EsValido == true;
}
