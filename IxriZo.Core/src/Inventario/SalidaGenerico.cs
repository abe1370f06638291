namespace IxriZo.Core.Inventario;

/// <summary>
/// Un artículo que sale del origen hacia el artículo genérico, agrupado de sus lecturas.
/// </summary>
/// <param name="AgotaOrigen">Se lleva todo lo que había en el origen.</param>
/// <param name="Escaneos">Lecturas que se juntaron en el renglón.</param>
public readonly record struct SalidaGenerico(
    int IdArticulo,
    string Descripcion,
    decimal Cantidad,
    decimal CostoUnitario,
    decimal Importe,
    bool AgotaOrigen,
    int Escaneos);
