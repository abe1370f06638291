/*
 * Immutable records for billing reports; the three record types share an IdFactura field that ties
 * each of them to one invoice.
 */
using System;

namespace IxriZo.Core.Reportes;

/// <summary>
/// Trailing parameters have defaults (null, false or empty strings), so callers may leave them out.
/// </summary>
public sealed record FacturaCliente(
    int IdFactura,
    int IdCliente,
    string Cliente,
    string TipoCliente,
    string Documento,
    DateTime Fecha,
    decimal Total,
    string MetodoPago,
    string FormaPago,
    EstadoFiscalFactura Estado,
    DateTime? FechaCancelacion = null,
    bool EsGlobal = false,
    string Tienda = "",
    string Tickets = "",
    string Uuid = "",
    string Rfc = "");

/// <summary>
/// Fecha and Parcialidad are nullable and may be absent.
/// </summary>
public sealed record AbonoFactura(
    int IdFactura,
    TipoAbonoFactura Tipo,
    int IdDocumento,
    string Documento,
    DateTime? Fecha,
    decimal Importe,
    string Uuid,
    bool Cancelado = false,
    DateTime? FechaCancelacion = null,
    bool CancelacionEnProceso = false,
    string FormaPago = "",
    string Referencia = "",
    int? Parcialidad = null);

/// <summary>
/// Importe is stored as given; nothing here derives it from Cantidad, Precio or Descuento.
/// </summary>
public sealed record ArticuloFactura(
    int IdFactura,
    string Clave,
    string Nombre,
    decimal Cantidad,
    decimal Precio,
    decimal Descuento,
    decimal Importe);
