/*
 * Parsed PLU; IdArticulo is nonzero only for kit options, default means unrecognized.
 */
namespace IxriZo.Core.Plataformas;

public readonly record struct PluInterpretado(TipoPlu Tipo, int Id, int IdArticulo);
