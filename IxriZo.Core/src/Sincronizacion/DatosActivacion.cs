using System;
using System.Collections.Generic;

namespace IxriZo.Core.Sincronizacion;

/// <summary>
/// Una caja de la tienda, con lo que dice sobre su almacén.
/// </summary>
/// <param name="IdCaja">Llave de la caja en <c>IXRIZO_TIENDA_CAJA</c>.</param>
/// <param name="Numero">Número de la caja dentro de su tienda.</param>
/// <param name="IdAlmacen">Almacén que usa la caja; <c>null</c> si no tiene.</param>
/// <param name="TiendaDelAlmacen">Tienda a la que pertenece el almacén; <c>null</c> si no tiene.</param>
public sealed record CajaActivacion(
    int IdCaja,
    int Numero,
    int? IdAlmacen,
    int? TiendaDelAlmacen);

/// <summary>
/// Lo que la validación de la activación necesita leer de la tienda, de Azure y
/// de las otras tiendas. Es valor puro: no conoce SQL.
/// </summary>
public sealed class DatosActivacion
{
    /// <summary>Tienda que se valida.</summary>
    public int IdTienda { get; init; }

    /// <summary>La tienda es la base de Azure misma: las lecturas serían una sola.</summary>
    public bool MismaBase { get; init; }

    /// <summary>Cajas de la tienda con su almacén.</summary>
    public IReadOnlyList<CajaActivacion> Cajas { get; init; } = Array.Empty<CajaActivacion>();

    /// <summary>
    /// Cajas de otras tiendas, como (StorePosLocalId, IdTienda que dice su caja).
    /// </summary>
    public IReadOnlyList<(int IdCaja, int IdTienda)> CajasDeOtrasTiendas { get; init; }
        = Array.Empty<(int, int)>();

    /// <summary>Almacenes que pertenecen a otras tiendas.</summary>
    public IReadOnlyCollection<int> AlmacenesDeOtrasTiendas { get; init; } = Array.Empty<int>();

    /// <summary>Tiendas con su nombre.</summary>
    public IReadOnlyList<(int IdTienda, string Serie)> Tiendas { get; init; }
        = Array.Empty<(int, string)>();

    /// <summary><c>version</c> de cada tabla de catálogo en Azure.</summary>
    public IReadOnlyCollection<string> VersionesCentral { get; init; } = Array.Empty<string>();

    /// <summary><c>version</c> de cada tabla de catálogo en la tienda.</summary>
    public IReadOnlyCollection<string> VersionesTienda { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Modo de sincronización vigente en Azure y el alcance guardado con él.
    /// </summary>
    public IReadOnlyList<(int? IdTienda, int? IdCaja, string Valor)>
        ModoConAlcance { get; init; } = Array.Empty<(int?, int?, string)>();

    /// <summary>
    /// Renglones de la historia de versiones fuera del rango que corresponde,
    /// como (tabla, valor, dónde están).
    /// </summary>
    public IReadOnlyList<(string Tabla, long Valor, string DondeEsta)> FueraDeBanda { get; init; }
        = Array.Empty<(string, long, string)>();

    /// <summary>
    /// Renglones donde Azure y la tienda coinciden en la tabla y la versión pero
    /// guardaron cosas distintas, como (tabla, valor, dónde están).
    /// </summary>
    public IReadOnlyList<(string Tabla, long Valor, string DondeEsta)> HistoriaDistinta { get; init; }
        = Array.Empty<(string, long, string)>();
}
