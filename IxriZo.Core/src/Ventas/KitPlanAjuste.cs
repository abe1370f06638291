namespace IxriZo.Core.Ventas;

/// <summary>
/// Hueco de un kit ya listo para mostrarse: los datos de la ranura y el estado
/// de su artículo fijo. <see cref="FijoEsKit"/> distingue el caso en que el
/// artículo fijo es a su vez un kit de un artículo simple.
/// </summary>
public sealed record HuecoKit(
    int IdKitSlot, int Orden, int IdCategoria, string Etiqueta, int Cantidad,
    bool Obligatorio, int? IdArticuloFijo, string NombreFijo,
    bool FijoExiste, bool FijoActivo, bool FijoEsKit)
{
    /// <summary>True cuando el hueco no viene amarrado a un artículo fijo y, por
    /// tanto, se le pregunta a la caja.</summary>
    public bool SePregunta => IdArticuloFijo is null;
}

/// <summary>
/// Artículo amarrado a un hueco que ya no puede salir en venta, con el motivo
/// para mostrárselo a la caja.
/// </summary>
public sealed record FijoNoUsable(
    int IdKitSlot, int IdArticulo, string Nombre, MotivoFijoNoUsable Motivo);

/// <summary>Una expansión terminada de un kit: sus componentes, y sus fijos
/// no usables aparte.</summary>
public sealed record KitCompleto(
    IReadOnlyList<ComponenteKit> Componentes,
    IReadOnlyList<FijoNoUsable> NoUsables);
