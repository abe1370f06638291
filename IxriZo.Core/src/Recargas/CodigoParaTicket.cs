namespace IxriZo.Core.Recargas;

/// <summary>Un código entregado al cliente, con lo que lo acompaña en el ticket.</summary>
public readonly record struct CodigoParaTicket(string Producto, string Codigo, string Instrucciones, string Folio);
