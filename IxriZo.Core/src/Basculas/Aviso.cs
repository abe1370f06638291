namespace IxriZo.Core.Basculas;

/// <summary>
/// Aviso de "el artículo se incluyó pero con un valor difícil/ambiguo".
/// </summary>
public readonly record struct Aviso(
    int IdArticulo,
    TipoAviso Tipo,
    string Texto);
