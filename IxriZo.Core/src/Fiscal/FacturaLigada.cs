namespace IxriZo.Core.Fiscal;

/// <summary>
/// Una factura que liga una venta, tal como la lee el caller desde
/// `facturas`.
/// </summary>
public readonly record struct FacturaLigada(
    int IdFactura,
    bool Cancelada,
    bool EsParcial);

/// <summary>
/// Si una venta ya está facturada, por qué razón y qué factura viva la ampara.
/// </summary>
public readonly record struct VeredictoFacturado(
    bool Facturado,
    RazonFacturado Razon,
    int IdFacturaViva);
