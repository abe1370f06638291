using System.Collections.Generic;

namespace IxriZo.Core.Lanvevik;

/// <summary>
/// Saldo de un socio en Lanvevik Mivimex, con sus partidas.
/// </summary>
public sealed record LanvevikSaldo(
    string Socio,
    string Nombre,
    string CardNumber,
    string Estatus,
    DateOnly? Expira,
    decimal Total,
    IReadOnlyList<LanvevikTemplate> Templates)
{
    /// <summary>
    /// A single shared instance is safe to reuse because the record has no setters and its list is
    /// an empty array.
    /// </summary>
    public static LanvevikSaldo Vacio { get; } = new(
        "", "", "", "", null, 0m, System.Array.Empty<LanvevikTemplate>());
}
