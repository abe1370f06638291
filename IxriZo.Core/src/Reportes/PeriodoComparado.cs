using System.Globalization;

namespace IxriZo.Core.Reportes;

/// <summary>
/// PERIODO ANTERIOR DEL MISMO LARGO — el corte contra el que se mide la variación de
/// los indicadores.
/// </summary>
public static class PeriodoComparado
{
    /// <summary>
    /// Del periodo pedido, el inmediato anterior que tiene el MISMO número de días:
    /// las ventas del 9 al 12 de junio se miden contra las del 5 al 8. Solo cuenta la
    /// fecha; si <paramref name="desde"/> viene después de <paramref name="hasta"/> se
    /// intercambian.
    /// </summary>
    public static (DateTime Desde, DateTime Hasta) Anterior(DateTime desde, DateTime hasta)
    {
        var ini = desde.Date;
        var fin = hasta.Date;
        // Swapped bounds are reordered instead of rejected, so the result never has a negative
        // length.
        if (ini > fin) (ini, fin) = (fin, ini);

        // The range counts both ends: 9 to 12 June is 4 days.
        var dias = (fin - ini).Days + 1;
        var finAnterior = ini.AddDays(-1);

        // The previous period ends the day before ini and spans the same number of days: from 9–12
        // June, finAnterior is 8 June and the start is 8 − 3 = 5 June.
        return (finAnterior.AddDays(-(dias - 1)), finAnterior);
    }
}

/// <summary>
/// INDICADOR — una cifra clave con su valor del periodo anterior, la variación entre
/// ambos y el juicio con el que se pinta.
/// </summary>
public sealed record Indicador(
    string Titulo,
    decimal Valor,
    decimal? Anterior,
    NaturalezaDato Naturaleza,
    // «Más vender es mejor», salvo en los indicadores de castigo (merma, ajustes).
    bool MasEsMejor = true)
{
    /// <summary>
    /// 0.005 is a relative change of under 0.5 %, which counts as no change.
    /// </summary>
    private const decimal UmbralIgual = 0.005m;
    /// <summary>
    /// Percentages use an absolute threshold of 0.05 points.
    /// </summary>
    private const decimal UmbralIgualPuntos = 0.05m;

    /// <summary>Un porcentaje se compara PUNTO contra PUNTO; el resto por diferencia relativa.</summary>
    private bool EnPuntos => Naturaleza == NaturalezaDato.Porcentaje;

    /// <summary>La variación contra el periodo anterior, o <c>null</c> si no se pudo sacar.</summary>
    public decimal? Variacion
    {
        get
        {
            if (Anterior is not { } anterior) return null;

            if (EnPuntos) return Valor - anterior;
            // From a zero base a relative change cannot be computed: 0 to 0 counts as unchanged,
            // anything else as not comparable.
            if (anterior == 0m) return Valor == 0m ? 0m : null;
            // Dividing by the absolute base keeps the sign meaning "went up": from -200 to -100
            // gives +0.5.
            return (Valor - anterior) / Math.Abs(anterior);
        }
    }

    /// <summary>El juicio con el que se pinta la insignia de la tarjeta.</summary>
    public JuicioIndicador Juicio
    {
        get
        {
            if (Variacion is not { } variacion) return JuicioIndicador.NoComparable;

            var umbral = EnPuntos ? UmbralIgualPuntos : UmbralIgual;
            if (Math.Abs(variacion) < umbral) return JuicioIndicador.Igual;

            var subio = variacion > 0m;
            // For penalty figures where MasEsMejor is false, a rise counts as worse.
            return subio == MasEsMejor ? JuicioIndicador.Mejora : JuicioIndicador.Empeora;
        }
    }

    /// <summary>Lo que dice la insignia: «+12.4 % contra el periodo anterior».</summary>
    public string TextoVariacion
    {
        get
        {
            if (Juicio is JuicioIndicador.NoComparable) return "Sin periodo anterior para comparar";
            if (Juicio is JuicioIndicador.Igual) return "Igual que el periodo anterior";

            // Variacion is non-null here because NoComparable was already returned when it was
            // null.
            var variacion = Variacion!.Value;

            if (EnPuntos)
                return Signado(variacion) + " puntos contra el periodo anterior";

            // The relative ratio is shown as a percentage: 0.124 becomes "+12.4 %".
            return Signado(variacion * 100m) + " % contra el periodo anterior";
        }
    }

    private static string Signado(decimal valor)
    {
        // The value is rounded to one decimal with halves going away from zero, and the format
        // always prints the sign: 2.45 becomes "+2.5".
        var redondo = Math.Round(valor, 1, MidpointRounding.AwayFromZero);
        return redondo.ToString("+0.0;-0.0", CultureInfo.InvariantCulture);
    }
}
