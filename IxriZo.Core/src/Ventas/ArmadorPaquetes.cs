/*
 * Immutable value records carrying per-index actions, per-identifier count sets, and an
 * integer-to-integer lookup, grouped together in one plan.
 */
using System.Collections.Generic;

namespace IxriZo.Core.Ventas;

public readonly record struct AccionPaquete(int Indice, TipoAccionPaquete Tipo, int IdPaquete, decimal EnPaquete, decimal Fuera, string Motivo);

public sealed record JuegoPaquete(int IdPaquete, int Pedidos, int Concedidos, int Armados)
{
    /// <summary>
    /// True only when Concedidos is strictly below Pedidos; equal or larger values yield false.
    /// </summary>
    public bool Recortado => Concedidos < Pedidos;
}

public sealed record PlanPaquetes(
    IReadOnlyList<AccionPaquete> Acciones,
    IReadOnlyList<JuegoPaquete> Juegos,
    IReadOnlyDictionary<int, int> PaquetePorIndice);
