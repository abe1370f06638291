using IxriZo.Fiscal;
using IxriZo.Core.Inventario;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Una nota de crédito emitida a un cliente sobre sus ventas, con lo que necesita su póliza:<list type="bullet">
/// <item>Si <see cref="Abono"/> &gt; 0, la nota achica el ingreso de la venta en la parte que
/// abonó a la cuenta del cliente, con sus impuestos en la misma proporción.</item>
/// <item>Cada ticket de <see cref="Mercancia"/> regresa su costo al inventario.</item>
/// </list></summary>
public sealed record NotaCreditoClienteContable(
    /// <summary>Id del comprobante de la nota.</summary>
    int IdFactura,
    /// <summary>SERIE+FOLIO, que lleva la póliza y sus renglones.</summary>
    string Folio,
    DateTime Fecha,
    /// <summary>Código de tienda de la nota (cfdi40_factura.tienda), que segmenta la contabilidad.</summary>
    int? IdTienda,
    /// <summary>Los tickets de la venta original que amparó la nota.</summary>
    string FoliosVenta,
    /// <summary>Total de la nota.</summary>
    decimal Total,
    /// <summary>IVA trasladado de la nota, por tasa.</summary>
    IReadOnlyList<ImpuestoTrasladado> Iva,
    /// <summary>IEPS trasladado de la nota, por tasa.</summary>
    IReadOnlyList<ImpuestoTrasladado> Ieps,
    /// <summary>Dinero que esta nota abonó a la cuenta del cliente. Cero cuando la nota solo
    /// regresó mercancía.</summary>
    decimal Abono,
    /// <summary>Crédito vivo del cliente; se pasa a la reversa del ingreso.</summary>
    decimal CreditoVivo,
    /// <summary>
    /// Los tickets cuya mercancía regresó con la nota; vacía si no regresó mercancía.
    /// </summary>
    IReadOnlyList<TicketDeNota> Mercancia,
    /// <summary>
    /// Las bases gravadas y exentas de IVA de la nota, por tasa; se escalan a lo que la nota
    /// abonó. null cuando no se conocen.
    /// </summary>
    IReadOnlyList<BaseClaseIva>? Clases = null);
