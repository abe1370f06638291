/*
 * Immutable heat-map records hold cells keyed by store, row and an optional column, and tables
 * with their position, size, shape code and value.
 */
namespace IxriZo.Core.Restaurante
{
    public sealed record CeldaCalor(
        string Tienda,
        string LlaveFila,
        string Fila,
        string Zona,
        int? IdCol,
        string Col,
        decimal Valor
    );

    public sealed record MesaCalor(
        string Tienda,
        string LlaveZona,
        string Zona,
        int IdMesa,
        string Mesa,
        int PosX, int PosY, int Ancho, int Alto, int Forma,
        decimal Valor
    );

    public readonly record struct RectCalor(int X, int Y, int Ancho, int Alto);
}
