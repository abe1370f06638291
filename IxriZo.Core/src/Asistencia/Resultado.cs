
namespace IxriZo.Core.Asistencia;

/// <summary>Resultado de calcular un rango del calendario: por día, por semana y la matriz de incidencias.</summary>
public sealed record ResultadoAsistencia(
    string VersionCalculo,
    IReadOnlyList<DiaAsistencia> Dias,
    IReadOnlyList<SemanaHorasExtra> Semanas,
    IReadOnlyList<IncidenciaAplicable> Incidencias,
    int Retardos,
    bool GanaPuntualidad,
    bool GanaAsistencia,
    Devengado? Devengado,
    IReadOnlyList<MarcaDescartada> Descartadas,
    /// <summary>Avisos no bloqueantes (información que el capturista revisa antes de calcular).</summary>
    IReadOnlyList<string> Avisos,
    /// <summary>Alertas BLOQUEANTES: si hay alguna, no se aplica el cálculo al recibo.</summary>
    IReadOnlyList<string> Bloqueos)
{
    /// <summary>
    /// Any single blocking alert prevents applying the result to the pay slip, however many
    /// warnings there are; warnings never block. An empty Bloqueos list is the only state in which
    /// the calculation can be applied, so every blocking condition must add an entry here rather
    /// than only a warning.
    /// </summary>
    public bool BloqueaAplicar => Bloqueos.Count > 0;
}

/// <summary>
/// Devengado del rango: sueldo por días pagados (presentes + incidencias) y horas extra.
/// DERIVADO y PROVISIONAL — nunca escribe el recibo (§16, §18); lo revisa el contador.
/// </summary>
public sealed record Devengado(
    int DiasPagados,
    decimal Sueldo,
    decimal HorasExtraDoble,
    decimal HorasExtraTriple,
    decimal HorasExtraTotal,
    decimal BonoPuntualidad,
    decimal BonoAsistencia,
    decimal Total,
    bool Provisional);
