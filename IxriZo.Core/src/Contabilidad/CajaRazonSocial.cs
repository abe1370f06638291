namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Una caja vista desde la asignación de razones sociales.
/// </summary>
public readonly record struct CajaRazonSocial(int IdCaja, string Nombre, int? IdTienda, int? IdAlmacen, bool Activa);
