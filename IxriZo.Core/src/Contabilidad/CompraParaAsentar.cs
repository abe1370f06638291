namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Una línea de una compra: el artículo, lo que cuesta y los impuestos con que vino.
/// </summary>
public readonly record struct LineaCompra(
    int IdArticulo,
    decimal Subtotal,
    decimal Iva,
    decimal Ieps,
    decimal Total);

/// <summary>
/// Todo lo que la póliza de entrada por compra necesita: el encabezado y los renglones con su desglose.
/// </summary>
public sealed record CompraParaAsentar(
    int IdCompra,
    string Folio,
    DateTime Fecha,
    string Proveedor,
    decimal SubtotalEncabezado,
    decimal ImpuestosEncabezado,
    decimal TotalEncabezado,
    bool Cancelada,
    IReadOnlyList<LineaCompra> Lineas,
    decimal IvaImportacion = 0m,
    decimal ImpuestosImportacion = 0m,
    string? Pedimento = null);
