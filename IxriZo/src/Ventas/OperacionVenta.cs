using System;
using System.Collections.Generic;
using System.Data;

namespace IxriZo.Ventas;

/// <summary>
/// El contexto de la caja para la operación en curso.
/// </summary>
public sealed record ContextoCaja(
    int IdTienda, int? IdCaja, int NumeroCajaFolio, int IdAlmacen,
    int IdUsuario, string Usuario, DateTime Ahora);

/// <summary>El renglón ya resuelto: tasa de IVA y precio.</summary>
public sealed record RenglonResuelto(
    decimal TasaIva, int? NivelPrecio, int? IdListaPrecio);

/// <summary>
/// Lo que se captura y que un guardado llevará al comprobante.
/// </summary>
public sealed class VentaPorGuardar {
    /// <summary>
    /// Every required member must be set in the initializer, so a sale cannot be built with these
    /// fields missing.
    /// </summary>
    public required int IdCliente { get; init; }
    public required string NombreCliente { get; init; }
    public required string TipoCliente { get; init; }
    public required int IdFormaPagoPrincipal { get; init; }
    public required int IdVendedor { get; init; }
    public required string Observaciones { get; init; }
    /// <summary>
    /// Nullable; a sale with no source document leaves it null.
    /// </summary>
    public required int? IdDocumentoOrigen { get; init; }
    public required string TipoDocumentoOrigen { get; init; }
    /// <summary>
    /// Nullable; it may be null when no capture start time was recorded.
    /// </summary>
    public required DateTime? InicioCaptura { get; init; }
    public required string FolioReservado { get; init; }
    public required decimal Subtotal { get; init; }
    public required decimal Descuento { get; init; }
    public required decimal Iva { get; init; }
    public required decimal Ieps { get; init; }
    public required decimal Total { get; init; }
    /// <summary>
    /// Carried as an amount separate from Total, so it does not have to equal Total.
    /// </summary>
    public required decimal SaldoPendiente { get; init; }
    public required decimal DescuentoFormaPago { get; init; }
    /// <summary>
    /// Paired with CreditoSobreLimiteAutorizado; both are captured at sale time and passed along as
    /// they are.
    /// </summary>
    public required bool HayFormaCredito { get; init; }
    public required bool CreditoSobreLimiteAutorizado { get; init; }
    /// <summary>
    /// Quantity of points and their value in pesos are stored separately; neither one is derived
    /// from the other here.
    /// </summary>
    public required decimal PuntosCanjeadosCantidad { get; init; }
    public required decimal PuntosCanjeadosPesos { get; init; }

    /// <summary>Suma de IVA + IEPS independientemente de si se desglosan o no.</summary>
    public decimal ImpuestoTrasladado => Iva + Ieps;

    /// <summary>
    /// Keyed by payment method id; a method missing from the dictionary has no entry to look up.
    /// </summary>
    public required IReadOnlyDictionary<int, bool> EsEfectivoPorForma { get; init; }
    /// <summary>
    /// Expected to have the layout from VentaDocumentoEsquema.CrearDetalle, and Pagos the layout
    /// from CrearPagos.
    /// </summary>
    public required DataTable Detalle { get; init; }
    public required DataTable Pagos { get; init; }
    /// <summary>
    /// One resolved line for each line item, holding the VAT rate and the price level or price list
    /// used.
    /// </summary>
    public required IReadOnlyList<RenglonResuelto> PorRenglon { get; init; }

    /// <summary>
    /// Recargas pendientes de ligar al folio.
    /// </summary>
    public IReadOnlyList<IxriZo.Core.Recargas.RecargaPorLigar> Recargas { get; init; } =
        Array.Empty<IxriZo.Core.Recargas.RecargaPorLigar>();
}

/// <summary>Lo que el guardado devuelve: el folio definitivo y qué se le debe avisar al usuario.</summary>
public sealed record VentaGuardada(
    int IdVenta,
    string Folio,
    IReadOnlyList<string> AvisosLote,
    string AvisoPuntos);
