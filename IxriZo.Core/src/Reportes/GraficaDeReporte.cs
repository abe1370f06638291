namespace IxriZo.Core.Reportes;

/// <summary>
/// El plano que lee el editor para graficar un reporte.
///
/// El editor no decide nada; lee este arbol ya hecho y lo pinta.
/// </summary>
public sealed class ColumnaGrafica
{
    public string Nombre { get; init; } = string.Empty;
    public string Titulo { get; init; } = string.Empty;

    /// <summary>
    /// Naturaleza comes from FormatoColumna.Detectar and decides how values of this column are
    /// formatted.
    /// </summary>
    public NaturalezaDato Naturaleza { get; init; }
    public PapelColumna Papel { get; init; }

    /// <summary>Una escala de 0 a 100, no algo que se acumule.</summary>
    public bool Promedia { get; init; }
}

/// <summary>
/// Una fila ya leida del DataTable.
/// </summary>
public readonly record struct FilaGrafica(string Etiqueta, IComparable? Orden, decimal? Valor);

public sealed class PuntoGrafica
{
    /// <summary>
    /// When EsOtros is set this point stands for several categories and Renglones tells how many
    /// rows it gathers.
    /// </summary>
    public string Etiqueta { get; init; } = string.Empty;
    public decimal Valor { get; init; }

    /// <summary>Cuantos renglones se juntaron en este punto.</summary>
    public int Renglones { get; init; }

    /// <summary>&quot;Otros&quot;: la cola que se junto para no volver un grupo de mil.</summary>
    public bool EsOtros { get; init; }
}

public sealed class PlanGrafica
{
    /// <summary>
    /// When Promedia is set this holds a value to be read as a 0-100 scale, not a running sum.
    /// </summary>
    public decimal Total { get; init; }
    public bool Promedia { get; init; }

    public IReadOnlyList<PuntoGrafica> Puntos { get; init; } = [];

    /// <summary>Si no es null, el reporte no se puede graficar y este texto lo dice.</summary>
    public string? Motivo { get; init; }
    /// <summary>
    /// Plotting needs both no Motivo and at least one point; an empty plan with no Motivo still
    /// cannot be drawn.
    /// </summary>
    public bool SePuede => Motivo is null && Puntos.Count > 0;

    // ---- lo que el editor DICE que se le achico, para que nadie lo crea completo ----
    public int CategoriasJuntadas { get; init; }
    /// <summary>
    /// Rows whose Valor was null are counted here and left out of Puntos instead of being plotted
    /// as zero.
    /// </summary>
    public int RenglonesSinValor { get; init; }
    public IReadOnlyList<string> Avisos { get; init; } = [];
}
