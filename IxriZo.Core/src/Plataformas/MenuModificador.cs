/*
 * Value-compared record for a modifier with a byte type, extra price and active flag.
 */
namespace IxriZo.Core.Plataformas;

public sealed record MenuModificador(
    int IdModificador,
    string Nombre,
    byte Tipo,
    decimal PrecioExtra,
    bool Activo);
