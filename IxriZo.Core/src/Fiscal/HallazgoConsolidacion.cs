namespace IxriZo.Core.Fiscal;

/// <summary>
/// Un aviso hallado al revisar un ticket consolidado: su tipo, la venta y el cliente a que se refiere
/// y el texto que se muestra.
/// </summary>
public readonly record struct HallazgoConsolidacion(
    AvisoConsolidacion Aviso, int IdVenta, string Folio, string? Cliente, string Texto);
