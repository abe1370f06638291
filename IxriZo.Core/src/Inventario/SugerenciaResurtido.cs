using System;

namespace IxriZo.Core.Inventario;

/// <summary>
/// Lo que el programa propone pedir para un artículo, con la razón.
/// </summary>
public readonly record struct Sugerencia(bool Hay, decimal Cantidad, string Motivo);

/// <summary>
/// Política de la "sugerencia de resurtido": cuánto se lleva pedir para
/// regresar un artículo a su máximo.
///
/// No genera ni pide nada solo: solo calcula la propuesta con su razón.
/// El cálculo es determinista sobre las cantidades recibidas.
/// </summary>
public static class SugerenciaResurtido
{
    /// <summary>
    /// La base del resurtido es lo que hay + lo que viene en camino + lo ya
    /// pedido (los dos últimos nunca cuentan en negativo). Si la base está por
    /// encima del punto de reorden (el mínimo, o el máximo cuando no hay
    /// mínimo), no se sugiere nada; si no, se sugiere lo que falta para
    /// llegar al máximo.
    /// </summary>
    public static Sugerencia Calcular(decimal existencia, decimal minimo, decimal maximo,
                                     decimal enCamino = 0m, decimal yaPedido = 0m)
    {
        // Without a maximum there is no target, so this check comes before any use of minimo.
        if (maximo <= 0m)
            return new Sugerencia(false, 0m,
                "Este artículo no tiene existencia máxima capturada, así que no hay hasta dónde " +
                "pedir. Se captura en la ficha del artículo.");

        // Negative in-transit or ordered quantities are clamped to 0; existencia is not clamped,
        // so negative stock enlarges the suggestion.
        decimal enRed = Math.Max(0m, enCamino);
        decimal solicitado = Math.Max(0m, yaPedido);
        decimal baseResurtido = existencia + enRed + solicitado;

        // El mínimo determina cuándo se dispara el resurtido. Si el mínimo
        // está capturado y la base está por arriba de él, no se sugiere
        // todavía; sin mínimo, el punto de reorden es el máximo.
        decimal disparar = minimo > 0m ? minimo : maximo;
        // Strictly greater: stock exactly at the minimum triggers a suggestion. Example:
        // existencia 4, minimo 5, maximo 20, enCamino 3 gives base 7 > 5, so nothing is suggested.
        if (baseResurtido > disparar)
        {
            string razon = enRed > 0m || solicitado > 0m
                ? $"Con lo que hay ({existencia:0.####}) más lo que viene ({enRed + solicitado:0.####}) " +
                  "ya está por encima del punto de reorden."
                : $"Lo que hay ({existencia:0.####}) todavía está por encima del punto de reorden.";
            return new Sugerencia(false, 0m, razon);
        }

        // Example: existencia 2, minimo 5, maximo 20, yaPedido 1 gives base 3 and a suggestion of
        // 17.
        decimal cantidad = maximo - baseResurtido;
        // Reachable only when minimo exceeds maximo or base equals maximo without a minimum, since
        // otherwise the base is at or below a trigger under the maximum.
        if (cantidad <= 0m)  // ya está en máximo o por arriba con lo en camino/pedido
            return new Sugerencia(false, 0m,
                "Ya se llegó al máximo con lo que hay y lo que viene.");

        string tail = enRed + solicitado > 0m
            ? $"Hay {existencia:0.####}, vienen {enRed + solicitado:0.####} y el máximo es {maximo:0.####}."
            : $"Hay {existencia:0.####} y el máximo es {maximo:0.####}.";
        return new Sugerencia(true, cantidad, $"Se sugiere pedir {cantidad:0.####}. {tail}");
    }
}
