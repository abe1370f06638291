namespace IxriZo.Core.Recargas;

/// <summary>
/// El recibo que el proveedor manda para el cliente: el código (PIN) y sus instrucciones, un
/// renglón por línea. Vacíos cuando la respuesta no trae recibo.
/// </summary>
public sealed record ReciboRecarga(string Codigo, string Instrucciones);
