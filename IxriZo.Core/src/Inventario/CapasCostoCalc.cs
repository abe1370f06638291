using System;
using System.Collections.Generic;

namespace IxriZo.Core.Inventario;

/// <summary>Cálculo del valor del stock a partir de las capas de costo (PEPS)
/// y del costo de una salida por FIFO. Función pura, sin acceso a datos.</summary>
public static class CapasCostoCalc
{
    /// <summary>
    /// Values the stock on hand by walking the layers from newest to oldest; stock beyond the sum
    /// of all layers is left unvalued. Example: layers 10@2 and 5@3, existence 12 gives 5×3 + 7×2 =
    /// 29.
    /// </summary>
    public static decimal ValorPeps(IReadOnlyList<CapaCosto> capasViejaANueva, decimal existencia)
    {
        if (existencia <= 0 || capasViejaANueva == null) return 0;
        decimal aConsumir = existencia, valor = 0;
        // Las más recientes primero (PEPS).
        for (int i = capasViejaANueva.Count - 1; i >= 0 && aConsumir > 0; i--)
        {
            decimal usa = Math.Min(aConsumir, capasViejaANueva[i].Cantidad);
            // Skips empty or negative layers so they neither add value nor reduce what is left to
            // consume.
            if (usa <= 0) continue;
            valor += usa * capasViejaANueva[i].CostoUnitario;
            aConsumir -= usa;
        }
        return Math.Round(valor, 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>Costo de una salida de <paramref name="cantidad"/> sobre las
    /// capas vigentes, consumiendo las MÁS VIEJAS primero (FIFO).</summary>
    public static decimal CostoSalidaFifo(IReadOnlyList<CapaCosto> capasViejaANueva, decimal cantidad)
    {
        // Walks oldest first. Example: layers 10@2 and 5@3, output 12 costs 10×2 + 2×3 = 26; any
        // quantity beyond all layers adds no cost.
        if (cantidad <= 0 || capasViejaANueva == null) return 0;
        decimal aConsumir = cantidad, costo = 0;
        for (int i = 0; i < capasViejaANueva.Count && aConsumir > 0; i++)
        {
            decimal usa = Math.Min(aConsumir, capasViejaANueva[i].Cantidad);
            if (usa <= 0) continue;
            costo += usa * capasViejaANueva[i].CostoUnitario;
            aConsumir -= usa;
        }
        return Math.Round(costo, 4, MidpointRounding.AwayFromZero);
    }
}
