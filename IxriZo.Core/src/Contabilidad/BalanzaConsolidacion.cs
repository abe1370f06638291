using System;
using System.Collections.Generic;

namespace IxriZo.Core.Contabilidad;

/// <summary>La balanza de una razón social que entra a la consolidación.</summary>
public sealed record BalanzaDeRazon(int IdRazonSocial, string Nombre, Balanza Balanza);

/// <summary>Un renglón del consolidado.</summary>
/// <param name="Suma">Lo que suman las razones.</param>
public sealed record RenglonConsolidado(
    string Cuenta,
    string Nombre,
    NaturalezaCuenta Naturaleza,
    string CodigoAgrupador,
    IReadOnlyList<decimal> SaldoPorRazon,
    decimal Suma,
    decimal Eliminacion,
    decimal Consolidado);

/// <summary>
/// Emite also requires an empty Motivo, so any non-empty reason blocks issuing even when the
/// consolidated trial balance could be issued.
/// </summary>
public sealed record Consolidacion(
    IReadOnlyList<string> Razones,
    IReadOnlyList<RenglonConsolidado> Renglones,
    Balanza Consolidada,
    decimal DeudoresPartesRelacionadas,
    decimal AcreedoresPartesRelacionadas,
    decimal Eliminado,
    IReadOnlyList<string> Avisos,
    string Motivo)
{
    /// <summary>Solo se emite si no hay motivo en contra y la consolidada se puede emitir.</summary>
    public bool Emite => Motivo.Length == 0 && Consolidada.Emite;

    /// <summary>Lo que les queda a las partes relacionadas sin eliminar.</summary>
    public decimal SinEliminar => Math.Round(DeudoresPartesRelacionadas - AcreedoresPartesRelacionadas, 2);
}
