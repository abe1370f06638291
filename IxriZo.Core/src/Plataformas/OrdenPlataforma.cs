namespace IxriZo.Core.Plataformas;

/// <summary>Lo que hace la orden en el restaurante.</summary>
public enum TipoOrdenPlataforma
{
    /// <summary>Recoger en sucursal - la persona llega por ella.</summary>
    Pickup,
    /// <summary>Envío a domicilio - un repartidor la lleva.</summary>
    Delivery,
    /// <summary>Comer aquí.</summary>
    Dinein,
    /// <summary>
    /// Its value is 3, since members are numbered from 0 in the order written. Putting a new member
    /// above this one, or reordering the list, would shift the number of every member after it
    /// wherever the type is kept or compared as an integer. Appending at the end leaves existing
    /// numbers as they are.
    /// </summary>
    Comanda,
    /// <summary>Tipo ausente o que no se reconoce.</summary>
    Desconocido = 4,
    /// <summary>Se entrega en el auto, afuera de la sucursal.</summary>
    CurbsidePickup = 5,
    /// <summary>Otro nombre de <see cref="Dinein"/>.</summary>
    DineIn = Dinein,
}

/// <summary>
/// Lo que necesitamos de una orden ya convertida. Sin dinero en flotante, sin fechas como texto - los números ya
/// vienen como decimales, para que la suma y la comparación contra su total den justo,
/// y las fechas ya regresan en UTC.
/// </summary>
public sealed record OrdenPlataforma(
    string IdExterno,
    string? IdOrdenCanal,
    string? FolioCanal,
    int? Canal,
    string? IdEnlaceCanal,
    string? IdUbicacion,
    string? IdCuenta,
    int EstadoCanal,
    TipoOrdenPlataforma Tipo,
    DateTime? RecogerUtc,
    DateTime? EntregaUtc,
    bool EntregaInmediata,
    IReadOnlyList<ArticuloOrden> Articulos,
    IReadOnlyList<DescuentoOrden> Descuentos,
    decimal DescuentoRestaurante,
    CargosOrden Cargos,
    decimal TotalCobrado,
    decimal PorCobrar,
    decimal RebajaPlataforma,
    int? TipoPago,
    bool Pagada,
    decimal ImpuestosAparte,
    string? Cliente,
    string? Telefono,
    string? Nota,
    bool EsPrueba)
{
    /// <summary>
    /// Una cancelación no es una venta nueva: <c>estado = 100</c>. Los demás estados son venta.
    /// </summary>
    public bool EsCancelacion => EstadoCanal == 100;
}
