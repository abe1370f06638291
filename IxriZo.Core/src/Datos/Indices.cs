/*
 * Records that describe a table's columns, an existing index and a planned index. The plan's state
 * decides whether an index must be built and whether it takes the place of one already present.
 */
using System.Linq;

namespace IxriZo.Core.Datos;

public sealed record ColumnaTabla(string Nombre, string Tipo, int LargoMaximo, bool EsCalculada);

public sealed record IndiceActual(
    IReadOnlyList<string> Clave,
    IReadOnlyList<string> Incluidas,
    bool NoAgrupado,
    bool ClaveDescendente,
    bool EsUnico,
    bool TieneFiltro,
    bool Deshabilitado);

public sealed record ColumnaOmitida(string Nombre, string Motivo, bool QuedaCubierta);

public sealed class PlanIndice
{
    public required EstadoIndice Estado { get; init; }
    public IReadOnlyList<string> Clave { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Incluidas { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> FaltanEnElActual { get; init; } = Array.Empty<string>();
    public IReadOnlyList<ColumnaOmitida> Omitidas { get; init; } = Array.Empty<ColumnaOmitida>();
    public string Motivo { get; init; } = string.Empty;

    /// <summary>
    /// Incompleto and Inhabilitado both build and replace the current index, while Ausente builds
    /// without replacing anything.
    /// </summary>
    public bool HayQueConstruir => Estado is EstadoIndice.Ausente or EstadoIndice.Incompleto or EstadoIndice.Inhabilitado;
    public bool Reemplaza => Estado is EstadoIndice.Incompleto or EstadoIndice.Inhabilitado;
    /// <summary>
    /// Lists only the omitted columns whose QuedaCubierta flag is false.
    /// </summary>
    public IEnumerable<ColumnaOmitida> SinCubrir => Omitidas.Where(o => !o.QuedaCubierta);
}

public readonly record struct OpcionesServidor(bool Online, bool BajaPrioridad, string Motivo);
