using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Compras;

/// <summary>
/// Reparto del salto de inventario al cancelar una compra.
/// </summary>
/// <remarks>
/// El faltante total se reparte entre los almacenes, en orden de almacén, llenando el
/// primero hasta donde le faltaba salida y siguiendo con el siguiente.
/// </remarks>
public static class CancelacionCompraInventario
{
    /// <summary>Decimales de <c>stock</c>.</summary>
    public const int Decimales = 4;

    public readonly record struct RenglonAlmacen(
        int IdAlmacen, decimal Entradas, decimal Salidas, decimal Reingresos);

    /// <summary>Cuánto falta por sacar: ingresos sin sus salidas, más lo ya repuesto.</summary>
    public static decimal PorSacar(decimal entradas, decimal salidas, decimal reingresos)
    {
        decimal por = Math.Max(0m, entradas) - Math.Max(0m, salidas) + Math.Max(0m, reingresos);
        // Midpoints round away from zero, so 0.00005 becomes 0.0001. A negative net returns zero.
        return Math.Max(0m, Math.Round(por, Decimales, MidpointRounding.AwayFromZero));
    }

    /// <summary>Almacén y cantidad, llenando en orden hasta cubrir el total.</summary>
    public static IReadOnlyList<(int IdAlmacen, decimal Cantidad)> Repartir(
        IEnumerable<RenglonAlmacen> renglones)
    {
        // A null input counts as empty and returns an empty list. Sorting by warehouse id fixes
        // the fill order.
        var lista = (renglones ?? [])
            .OrderBy(r => r.IdAlmacen)
            .ToList();

        // The total nets all warehouses together, so excess exits in one lower what the others
        // give. For example, A with 10 in and B with 4 out gives 6, all taken from A.
        decimal falta = PorSacar(
            lista.Sum(r => Math.Max(0m, r.Entradas)),
            lista.Sum(r => Math.Max(0m, r.Salidas)),
            lista.Sum(r => Math.Max(0m, r.Reingresos)));

        var reparto = new List<(int, decimal)>();
        foreach (var r in lista)
        {
            if (falta <= 0) break;
            decimal porSacar = PorSacar(r.Entradas, r.Salidas, r.Reingresos);
            // Warehouses that owe nothing get no row.
            if (porSacar <= 0) continue;

            decimal toma = Math.Min(porSacar, falta);
            reparto.Add((r.IdAlmacen, toma));
            falta -= toma;
        }
        return reparto;
    }
}
