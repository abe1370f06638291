/*
 * Positional record whose value equality compares all eight properties; these are init-only.
 */
namespace IxriZo.Core.Crm;

public sealed record EtapaDef(
    int Id, string Nombre, int Orden,
    decimal ProbabilidadDefault,
    bool EsGanada, bool EsPerdida, bool AvanzaAlCotizar, bool Activo);
