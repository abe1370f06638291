namespace IxriZo.Core.Compras;

/// <summary>Una compra ya capturada del proveedor, para compararla con la nueva.</summary>
public sealed record CompraRegistrada(int IdCompra, string Folio, string Referencia, DateTime Fecha, decimal Total, bool Cancelada);
