namespace IxriZo.Core.Articulos;

/// <summary>
/// El resultado de construir la condición: el fragmento SQL, si acota y la razón en castellano.
///
/// El <paramref name="Motivo"/> cubre los dos lados: acotada, dice por qué sí; no acotada, explica por qué no.
/// </summary>
public readonly record struct FiltroAgrupacion(string Sql, bool Acota, string Motivo);
