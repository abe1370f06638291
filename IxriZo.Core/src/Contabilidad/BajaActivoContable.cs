namespace IxriZo.Core.Contabilidad;

/// Datos de la baja de un activo fijo para su póliza.
public sealed record BajaActivoContable(
    int IdActivo,
    string Descripcion,
    DateTime Fecha,
    EstadoActivo Estado,
    decimal Moi,
    decimal Acumulada,
    decimal Precio = 0m,
    decimal TasaIva = 0m,
    Cobro? Cobro = null,
    int? IdTienda = null);
