/*
 * Value-compared record for one kit option: an article id, name and charge.
 */
namespace IxriZo.Core.Plataformas;

public sealed record MenuOpcionKit(
    int IdArticulo,
    string Nombre,
    decimal Cargo);
