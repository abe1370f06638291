namespace IxriZo.Core.Etiquetas;

/// <summary>Una partida de una entrada al almacén que podría llevar etiquetas: artículo, cantidad y si trae lote o talla.</summary>
public readonly record struct LineaEtiquetable(
    int IdArticulo,
    string Clave,
    string Nombre,
    decimal Cantidad,
    bool TieneLote,
    bool TieneTalla);
