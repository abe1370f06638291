using System.Data;
using IxriZo.Consultas;
using IxriZo.Core.Reportes;

namespace IxriZo.Consultas;

/// <summary>Salida ya cocinada de las consultas de KITS, lista para pintar.</summary>
internal sealed class ResultadoKits
{
    // — Tarjetas del resumen
    public IReadOnlyList<Indicador> Indicadores { get; init; } = Array.Empty<Indicador>();
    /// <summary>
    /// Null when no combo was chosen for the chart.
    /// </summary>
    public int? IdComboGrafica { get; init; }
    public string ComboGrafica { get; init; }
    /// <summary>
    /// Empty when there is no finding to show.
    /// </summary>
    public string Hallazgo { get; init; } = "";
    public IReadOnlyList<BloqueGrafica> Grafica { get; init; } = Array.Empty<BloqueGrafica>();

    // — Qué tan adoptados están los combos
    public DataTable PorCombo { get; init; } = new();
    /// <summary>
    /// Every table and list starts empty, never null, so the display can bind them even when a
    /// query produced nothing.
    /// </summary>
    public DataTable QueSeElige { get; init; } = new();

    // — Adopción general
    public DataTable PiezasSueltasYEnCombos { get; init; } = new();
    public DataTable PorDia { get; init; } = new();
    public DataTable PorCanal { get; init; } = new();
    public DataTable PorMesero { get; init; } = new();
    public DataTable PorHora { get; init; } = new();

    // — Auditoría
    public IReadOnlyList<(string Titulo, string Sql)> SqlEjecutado { get; init; } =
        Array.Empty<(string, string)>();
}
