namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Una partida del Libro Banco marcada como candidata para ligarse, con la razón
/// del match (qué tan fuerte es la coincidencia).
/// </summary>
public sealed record CandidatoLiga(
    PartidaLibroBanco Partida,
    bool ImporteExacto,
    int DiasDeDiferencia);
