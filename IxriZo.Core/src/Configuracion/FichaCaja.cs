namespace IxriZo.Core.Configuracion;

/// <summary>
/// Lo que se sabe de una caja del catálogo de <c>PuntoVenta</c>: su tienda,
/// su almacén, si está activa, la tienda a la que pertenece el almacén y si
/// se permite que el almacén sea de otra tienda.
/// </summary>
public sealed record FichaCaja(
    int IdCaja,
    int? IdTienda,
    int? IdAlmacen,
    bool Activa,
    int? TiendaDelAlmacen = null,
    bool PermiteAlmacenOtraTienda = false);
