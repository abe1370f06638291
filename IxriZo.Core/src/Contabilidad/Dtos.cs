using System;
using System.Collections.Generic;

namespace IxriZo.Core.Contabilidad;

/// <summary>Factura directa, proyectada para generar pólizas y movimientos de inventario.</summary>
public sealed record FacturaDirectaContable(
    int IdFactura,
    string Folio,
    DateTime Fecha,
    int? IdTienda,
    bool Credito,
    decimal SubTotal,
    decimal Descuento,
    decimal Total,
    IReadOnlyList<ImpuestoTrasladado> Iva,
    IReadOnlyList<ImpuestoTrasladado> Ieps,
    IReadOnlyList<Cobro> EnCaja,
    Cobro? PorFormaSat,
    string? FormaSat,
    IReadOnlyList<BaseClaseIva>? Clases = null);

/// <summary>Una salida a inventario de la factura directa.</summary>
public readonly record struct SalidaFacturaDirecta(
    int IdArticulo,
    int? IdAlmacen,
    decimal Cantidad,
    decimal? CostoUnitario);
