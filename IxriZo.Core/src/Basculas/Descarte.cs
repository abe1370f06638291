namespace IxriZo.Core.Basculas;

/// <summary>
/// Artículo rechazado, con el motivo del descarte.
/// </summary>
public readonly record struct Descarte(
    int IdArticulo,
    string Codigo,
    MotivoDescarte Motivo,
    string Texto);
