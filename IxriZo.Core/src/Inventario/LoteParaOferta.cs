namespace IxriZo.Core.Inventario;

/// <summary>Un lote por caducar con la promoción recomendada: artículo, almacén donde está (si se sabe), descuento y caducidad.</summary>
public readonly record struct LoteParaOferta(
    int IdArticulo,
    string Nombre,
    int? IdAlmacen,
    decimal DescuentoPct,
    DateTime? FechaCaducidad);
