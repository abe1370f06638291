using System.Collections.Generic;

namespace IxriZo.Core.Nomina;

/// <summary>Un trabajador que participa en el reparto de la PTU.</summary>
/// <param name="Dias">Días laborados en el ejercicio.</param>
/// <param name="SalarioDiario">Salario diario para el tope de confianza.</param>
/// <param name="PtuAnteriores">PTU recibidas en ejercicios anteriores.</param>
public sealed record TrabajadorPtu(
    int Id,
    int Dias,
    decimal Salario,
    decimal SalarioDiario,
    bool NoParticipa,
    bool Confianza,
    bool Eventual,
    IReadOnlyList<decimal> PtuAnteriores);

/// <summary>Una línea del reparto: base, ambas fórmulas y el tope aplicado.</summary>
public sealed record LineaPtu(
    int Id,
    bool Excluido,
    string? MotivoExclusion,
    decimal SalarioBase,
    bool SalarioTopadoConfianza,
    decimal PorDias,
    decimal PorSalario,
    decimal Calculado,
    decimal? Tope,
    string? TopeOrigen,
    decimal Monto,
    decimal Excedente);

/// <summary>
/// Result of the whole split, holding every line, the total handed out, the amount left unpaid
/// because of caps, and any warnings raised along the way.
/// </summary>
public sealed record ResultadoRepartoPtu(
    IReadOnlyList<LineaPtu> Lineas,
    decimal Repartido,
    decimal NoRepartidoPorTope,
    IReadOnlyList<string> Avisos);
