/*
 * Immutable records for catalog items, modifiers and kit slots; OpcionesCatalogo groups modifiers
 * and slots keyed by integer id.
 */
namespace IxriZo.Core.Plataformas;

public sealed record ArticuloCatalogo(int IdArticulo, string Nombre, bool Activo);

public sealed record ModificadorCatalogo(int IdModificador, string Nombre, byte Tipo, bool Activo);

public sealed record RanuraCatalogo(int IdKitSlot, int IdArticuloKit, string Etiqueta);

public sealed record OpcionesCatalogo(
    IReadOnlyDictionary<int, ModificadorCatalogo> Modificadores,
    IReadOnlyDictionary<int, RanuraCatalogo> Ranuras)
{
    /// <summary>
    /// A shared empty instance to use when an item has no options.
    /// </summary>
    public static readonly OpcionesCatalogo Ninguna = new(new Dictionary<int, ModificadorCatalogo>(),
                                                         new Dictionary<int, RanuraCatalogo>());
}
