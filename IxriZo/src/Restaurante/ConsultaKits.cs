
/*
 * Immutable query parameters: a WHERE clause, a date range and a kits source.
 */
namespace IxriZo.Restaurante
{
    internal sealed record ConsultaKits(
        string       Where,
        DateTime     Desde,
        DateTime     Hasta,
        OrigenKits   Origen);
}
