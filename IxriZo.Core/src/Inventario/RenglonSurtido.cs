namespace IxriZo.Core.Inventario;

/// <summary>
/// Un renglón de la orden de resurtido al surtirlo: lo pedido, lo ya cubierto (recibido más lo
/// que va en camino), lo que hay en el almacén que surte, lo capturado ahora (null: no se manda)
/// y si el artículo puede salir sin existencia.
/// </summary>
public readonly record struct RenglonSurtido(
    decimal Pedido,
    decimal Cubierto,
    decimal Disponible,
    decimal? SurteAhora,
    bool PermiteSinExistencia);
