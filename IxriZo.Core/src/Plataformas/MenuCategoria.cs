/*
 * Immutable record pairing a category's integer id with its name.
 */
namespace IxriZo.Core.Plataformas;

public sealed record MenuCategoria(
    int IdCategoria,
    string Nombre);
