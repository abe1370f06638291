using System;
using System.Collections.Generic;
using IxriZo.Core.Inventario;

namespace IxriZo.Core.Restaurante;

/// <summary>
/// Una opción de <b>modificadores digitales</b> ya resuelta para costear, con el costo
/// del insumo que se le gasta:<br/>
/// <para>
/// <see cref="Quita"/> — la opción QUITA el insumo (detrae).<br/>
/// <see cref="CantidadPorPieza"/> — cuánto del insumo lleva UNA pieza, en su UM receta.<br/>
/// <see cref="Insumo"/> — el costo (Ult/Prom/Peps) ya convertido a la misma UM que la cantidad.
/// </para>
/// </summary>
public readonly record struct ModificadorCosteado(bool Quita, decimal CantidadPorPieza, CostoSnapshot Insumo);

/// <summary>
/// Costea la RECETA COMPLETA de un platillo ya vendido: el costo de la RECETA EN EL MOMENTO
/// DE LA VENTA MÁS el de los MODIFICADORES DIGITALES elegidos, que MUTAN esa receta:<br/>
/// <para>
/// <term>«ADICIONAL»</term> — AGREGA el insumo a la COMPOSICIÓN del platillo
/// <term>(«EXTRA»/«QUITA»)</term> — cambian la cantidad/presencia de un ingrediente existente<br/>
/// </para>
/// En TODOS los casos el ajuste se SUMA al costo guardado en forma DIRECTA, igual que
/// «Diario Productos - Costeo Zaltanex».
/// </summary>
/// <remarks>
/// Cada cantidad del modificador se lleva a la MISMA unidad del snapshot (el que costea
/// convierte cada insumo a su UM receta antes de llamar aquí), igual que el resto de los
/// <see cref="Inventario.CostoSnapshot"/>. El delta puede ser negativo («QUITA»): el costo
/// se ACOTA a mínimo cero, nunca negativo.
/// </remarks>
public static class CostoModificadores
{
    /// <summary>
    /// Six decimals, with halves rounded away from zero, so 0.0000005 becomes 0.000001 and
    /// −0.0000005 becomes −0.000001.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 6, MidpointRounding.AwayFromZero);

    /// <summary>
    /// El delta POR PIEZA de los modificadores, en los tres costos: lo que SUMA (o resta,
    /// si es «QUITA») la opción elegida al costo de la RECETA GUARDADA en la venta.
    /// Costeo Zaltanex: EXTRA «Precio Base x Cantidad»; QUITA «Precio Base x Cantidad Negativa».
    /// </summary>
    /// <remarks>
    /// Si al insumo le falta el promedio se usa el último; si le falta el último o el PEPS, se
    /// usa el promedio (ver <see cref="CostoSnapshot"/>).
    /// </remarks>
    public static (decimal Ultimo, decimal Promedio, decimal Peps) DeltaPorPieza(IEnumerable<ModificadorCosteado>? modificadores)
    {
        decimal ultimo = 0m, promedio = 0m, peps = 0m;

        if (modificadores is null) return (0m, 0m, 0m);

        foreach (var m in modificadores)
        {
            // The sign comes only from `Quita`. A negative quantity is treated as its size, so it
            // never reverses an extra into a removal.
            decimal cant = Math.Abs(m.CantidadPorPieza);
            if (cant == 0m) continue;

            decimal signo = m.Quita ? -1m : 1m;
            // The average falls back to the last cost, and the last cost and FIFO fall back to the
            // resulting average. If all are zero, the modifier adds 0. For example, last 12,
            // average 0 and FIFO 0 give 12 in all three.
            decimal pr = m.Insumo.Promedio > 0 ? m.Insumo.Promedio : m.Insumo.Ultimo;
            decimal ult = m.Insumo.Ultimo > 0 ? m.Insumo.Ultimo : pr;
            decimal pe = m.Insumo.Peps > 0 ? m.Insumo.Peps : pr;

            // For example, a removal of 0.2 with an average of 50 adds −10 to the average delta.
            ultimo += signo * cant * ult;
            promedio += signo * cant * pr;
            peps += signo * cant * pe;
        }

        // Only the sums are rounded, not each product, so small terms don't lose precision one by
        // one.
        return (R(ultimo), R(promedio), R(peps));
    }

    /// <summary>
    /// Un costo del platillo AJUSTADO: el costo guardado MÁS el delta de los
    /// modificadores, ACOTADO a mínimo cero (nunca negativo): una opción «QUITA» que pesa más
    /// que el platillo baja el costo HASTA CERO. Se aplica sobre cada uno de los tres costos
    /// del snapshot.
    /// </summary>
    public static decimal Ajustar(decimal costoPlatillo, decimal delta)
    {
        // A zero delta returns the stored cost as it is, unrounded and unclamped, even if it was
        // negative.
        if (delta == 0m) return costoPlatillo;

        decimal c = costoPlatillo + delta;
        // For example, 30 + (−45) gives 0, and 30 + 4.1234567 gives 34.123457.
        return c < 0 ? 0m : R(c);
    }

    /// <summary>Aplica el delta de los modificadores a los tres costos del snapshot del platillo.</summary>
    public static CostoSnapshot Ajustar(CostoSnapshot platillo, IEnumerable<ModificadorCosteado>? modificadores)
    {
        var (du, dp, de) = DeltaPorPieza(modificadores);
        // With no effective delta the same snapshot is returned. When a delta exists, `DeReceta`
        // is carried over unchanged.
        if (du == 0m && dp == 0m && de == 0m) return platillo;

        return new CostoSnapshot(Ajustar(platillo.Ultimo, du), Ajustar(platillo.Promedio, dp),
            Ajustar(platillo.Peps, de), platillo.DeReceta);
    }
}
