using System;

namespace IxriZo.Core.Inventario;

/// <summary>
/// El plan de re-costeo de UNA entrada: el costo unitario que TOCA a esta entrada, y la
/// decisión con la que se llegó.
/// </summary>
public readonly struct PlanCostoPromedio
{
    /// <summary>
    /// Costo promedio resultante, redondeado a <see cref="CostoPromedioEntrada.Decimales"/>
    /// decimales.
    /// </summary>
    public decimal Promedio { get; }

    /// <summary>
    /// Número de costos registrados después de esta entrada. Una entrada sin costo no
    /// lo incrementa.
    /// </summary>
    public int NumCostos { get; }

    /// <summary>
    /// Por qué se llegó a este costo, en plata.
    /// </summary>
    public string Motivo { get; }

    internal PlanCostoPromedio(decimal promedio, int numCostos, string motivo)
    {
        Promedio = promedio;
        NumCostos = numCostos;
        Motivo = motivo;
    }
}

/// <summary>
/// RE-COSTEO POR ENTRADA. Calcula el costo promedio que queda después de una entrada.
///
///  - Entrada sin costo: el promedio no se mueve.
///  - Método simple: promedio de los precios registrados, sin ponderar cantidades.
///  - Método ponderado:
///     - sin existencia previa, o existencia previa sin costo: manda el costo de la entrada;
///     - entrada sin cantidad: el promedio no se mueve;
///     - en otro caso:
///
///      costo_nuevo = (existencia_previa * costo_previo + cantidad_entrada * costo_entrada)
///                    / (existencia_previa + cantidad_entrada)
///
///       acotado entre el costo previo y el de la entrada.
/// </summary>
public static class CostoPromedioEntrada
{
    /// <summary>Decimales a los que se redondea cada costo.</summary>
    public const int Decimales = 4;

    /// <summary>
    /// Calcula el costo unitario que le toca a una entrada, a partir del método de
    /// costeo y de lo que ya estaba en el almacén antes de aplicarla.
    /// </summary>
    /// <param name="metodo">El método de costo promedio.</param>
    /// <param name="promedioAnterior">Costo promedio que estaba vigente en el almacén.</param>
    /// <param name="numCostosAnterior">NumCostos que estaba vigente en el almacén.</param>
    /// <param name="existenciaPrevia">Existencia del artículo en ese almacén antes de aplicar esta entrada.</param>
    /// <param name="cantidadEntrada">Cantidad de esta entrada.</param>
    /// <param name="costoNuevo">Costo unitario de esta entrada.</param>
    /// <returns>El plan de re-costeo con el costo que le toca a esta entrada.</returns>
    public static PlanCostoPromedio Calcular(MetodoCostoPromedio metodo,
        decimal promedioAnterior, int numCostosAnterior, decimal existenciaPrevia,
        decimal cantidadEntrada, decimal costoNuevo)
    {
        // Falta de costo o costo cero = la entrada NO opina: el promedio se queda como
        // estaba. Vale para cualquier método.
        if (costoNuevo <= 0m)
            return new PlanCostoPromedio(Redondear(promedioAnterior), Math.Max(0, numCostosAnterior),
                "Entrada sin costo: el promedio no se mueve.");

        // NumCostos nunca baja.
        int numCostosNuevo = Math.Max(0, numCostosAnterior) + 1;

        // El costo simple es un promedio de precios, no de cantidades.
        if (metodo == MetodoCostoPromedio.Simple)
        {
            // Simple ignores existence and quantity entirely, and has no min/max limits.
            return new PlanCostoPromedio(
                SimplePuro(promedioAnterior, numCostosAnterior, costoNuevo),
                numCostosNuevo,
                "Promedio de los precios registrados (no pondera cantidades).");
        }

        // Una existencia previa negativa no se pondera: cuenta como cero.
        decimal existenciaPrevia2 = existenciaPrevia > 0m ? existenciaPrevia : 0m;

        // Sin existencia previa no hay nada que ponderar: el costo es el de esta entrada.
        if (existenciaPrevia2 <= 0m)
            return new PlanCostoPromedio(Redondear(costoNuevo), numCostosNuevo,
                "No había existencia previa: el costo de esta entrada es el costo de lo que hay.");

        // Había existencia y CERO costo con que ponderar: manda la entrada.
        if (promedioAnterior <= 0m)
            return new PlanCostoPromedio(Redondear(costoNuevo), numCostosNuevo,
                "La existencia previa no tenía costo: manda el de esta entrada.");

        // Una entrada SIN cantidad no es evidencia de nada: deja el promedio donde estaba.
        if (cantidadEntrada <= 0m)
            return new PlanCostoPromedio(Redondear(promedioAnterior), numCostosNuevo,
                "La entrada no trae cantidad: el promedio no se mueve.");

        decimal valorPrevio = existenciaPrevia2 * promedioAnterior;
        decimal valorEntrada = cantidadEntrada * costoNuevo;
        decimal existenciaTotal = existenciaPrevia2 + cantidadEntrada;
        // Example: 10 at 5 plus 5 at 8 gives (50 + 40) / 15 = 6.0000; existenciaTotal is positive
        // here because both parts were checked above.
        decimal promedioNuevo = Redondear((valorPrevio + valorEntrada) / existenciaTotal);

        // Nunca bajo del menor entre previo y entrada, nunca encima del mayor: los topes
        // sólo absorben el arrastre de redondeo.
        decimal costoMin = Math.Min(promedioAnterior, costoNuevo);
        // The result is clamped because rounding the average can push it just past the lower or
        // higher of the two costs.
        decimal costoMax = Math.Max(promedioAnterior, costoNuevo);
        if (promedioNuevo < costoMin) promedioNuevo = Redondear(costoMin);
        if (promedioNuevo > costoMax) promedioNuevo = Redondear(costoMax);

        return new PlanCostoPromedio(promedioNuevo, numCostosNuevo,
            "Ponderado por existencia: lo que de verdad costó lo que hay en el almacén.");
    }

    /// <summary>
    /// Promedio de TODOS los precios registrados, sin topes. Sin precios previos no hay con
    /// qué promediar: manda el que se acaba de meter.
    /// </summary>
    public static decimal SimplePuro(decimal promedioAnterior, int numCostosAnterior, decimal costoNuevo)
    {
        // When there are no earlier prices, the new cost is returned without rounding, unlike the
        // branch below.
        if (numCostosAnterior <= 0) return costoNuevo;

        // Example: a previous average of 10 over 2 prices plus a new price of 13 gives (20 + 13) /
        // 3 = 11.0000.
        return Redondear((promedioAnterior * numCostosAnterior + costoNuevo) / (numCostosAnterior + 1));
    }

    private static decimal Redondear(decimal v) =>
        decimal.Round(v, Decimales, MidpointRounding.AwayFromZero);
}
