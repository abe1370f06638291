using System.Collections.Generic;
using System.Linq;
using IxriZo.Core.Restaurante;

namespace IxriZo.Restaurante;

/// <summary>
/// Configuración de ruteo que el repositorio le entrega al motor y a la vista.
/// <see cref="Estado"/> es el motor preparado, materializado una sola vez.
/// </summary>
internal sealed class ConfigRuteo
{
    /// <summary>
    /// One shared empty map used whenever no forced assignments are given, so ForzadosPorCaja is
    /// never null.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, IReadOnlyDictionary<int, int>> SinForzados =
        new Dictionary<int, IReadOnlyDictionary<int, int>>();

    /// <summary>
    /// Shared empty configuration with no rules, points or cash-register column. Its Estado is also
    /// built only once and then shared.
    /// </summary>
    public static readonly ConfigRuteo Vacia = new([], new HashSet<int>(), new Dictionary<int, string>(), false);

    public ConfigRuteo(
        IReadOnlyList<ReglaRuteo> reglas,
        HashSet<int> puntosActivos,
        IReadOnlyDictionary<int, string> nombresPunto,
        bool hayColumnaCaja,
        IReadOnlyDictionary<int, IReadOnlyDictionary<int, int>>? forzadosPorCaja = null,
        IReadOnlyList<AsignacionCuenta>? cuenta = null,
        bool hayForzadoPorCaja = false,
        bool hayCuenta = false,
        IReadOnlyDictionary<int, string>? impresorasPunto = null)
    {
        Reglas = reglas;
        PuntosActivos = puntosActivos;
        NombresPunto = nombresPunto;
        HayColumnaCaja = hayColumnaCaja;
        // Optional arguments default to empty collections, so readers need no null checks. The
        // Hay* flags stay independent of whether those collections have content.
        ForzadosPorCaja = forzadosPorCaja ?? SinForzados;
        Cuenta = cuenta ?? [];
        HayForzadoPorCaja = hayForzadoPorCaja;
        HayCuenta = hayCuenta;
        ImpresorasPunto = impresorasPunto ?? new Dictionary<int, string>();
    }

    /// <summary>Impresora asignada a cada punto.</summary>
    public IReadOnlyDictionary<int, string> ImpresorasPunto { get; }

    /// <summary>Forzados por caja. Vacío = sin forzados.</summary>
    public IReadOnlyDictionary<int, IReadOnlyDictionary<int, int>> ForzadosPorCaja { get; }

    /// <summary>Forzado por caja de un artículo, o null si no tiene.</summary>
    public IReadOnlyDictionary<int, int>? ForzadosDe(int idArticulo) =>
        ForzadosPorCaja.TryGetValue(idArticulo, out var m) ? m : null;

    /// <summary>Asignaciones de cuenta.</summary>
    public IReadOnlyList<AsignacionCuenta> Cuenta { get; }

    /// <summary>
    /// Set by the caller and not derived from ForzadosPorCaja. An empty map can still come with
    /// true.
    /// </summary>
    public bool HayForzadoPorCaja { get; }

    public bool HayCuenta { get; }

    /// <summary>Reglas de ruteo efectivas.</summary>
    public IReadOnlyList<ReglaRuteo> Reglas { get; }

    /// <summary>Puntos de preparación activos (por IdPunto).</summary>
    public HashSet<int> PuntosActivos { get; }

    /// <summary>Nombre visible de cada punto activo.</summary>
    public IReadOnlyDictionary<int, string> NombresPunto { get; }

    /// <summary>Si las ventas tienen la columna de caja.</summary>
    public bool HayColumnaCaja { get; }

    /// <summary>Estado del motor, construido una vez.</summary>
    public EstadoRuteo Estado => _estado ??= new EstadoRuteo(
        Reglas,
        ForzadosPorCaja.SelectMany(kv => kv.Value.Select(c => new ForzadoCaja(kv.Key, c.Key, c.Value))).ToList(),
        Cuenta);

    /// <summary>
    /// Cached on first access to Estado. Reglas, ForzadosPorCaja and Cuenta are read only at that
    /// moment, and the lazy fill is not synchronized across threads. For example, outer key 7
    /// holding {2→5, 3→1} flattens into ForzadoCaja(7,2,5) and ForzadoCaja(7,3,1).
    /// </summary>
    private EstadoRuteo? _estado;
}
