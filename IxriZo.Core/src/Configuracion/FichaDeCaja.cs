/*
 * Immutable records that carry results between callers: a context outcome with an optional warning
 * and read-failure flag, a validation outcome, an autofill pair and an ini comparison.
 */
using System.Text.Json;

namespace IxriZo.Core.Configuracion;

public sealed record ResultadoContextoCaja(
    EstadoCaja Estado,
    int? IdCaja,
    int? IdTienda,
    int? IdAlmacen,
    string Motivo)
{
    public string? Aviso { get; init; }

    public bool LecturaFallida { get; init; }
}

public sealed record AlmacenDeLaFicha(
    int IdAlmacen,
    int? IdTienda,
    string? Nombre = null,
    string? NombreTienda = null);

public sealed record ValidacionFichaCaja(FaltaFichaCaja Falta, string Mensaje)
{
    /// <summary>
    /// Valid only when Falta is Ninguna; every other value counts as invalid.
    /// </summary>
    public bool Valida => Falta == FaltaFichaCaja.Ninguna;
}

public sealed record AutocompletadoFicha(int? Tienda, int? Almacen)
{
    /// <summary>
    /// True when at least one of the two values is non-null.
    /// </summary>
    public bool Hay => Tienda is not null || Almacen is not null;
}

public sealed record DiferenciaIni(
    bool HayClavesViejas,
    bool Difiere,
    int? TiendaIni,
    int? AlmacenIni);
