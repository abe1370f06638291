namespace IxriZo.Fiscal;

/// <summary>
/// Estado de una factura en el servicio de consulta del SAT. En la respuesta viene como:
/// <code>
/// &lt;Estado&gt;Cancelado&lt;/Estado&gt;
/// &lt;EsCancelable&gt;Cancelable sin aceptación&lt;/EsCancelable&gt;
/// &lt;EstatusCancelacion&gt;Cancelado con aceptación&lt;/EstatusCancelacion&gt;
/// </code>
/// </summary>
public enum EstadoCfdiSat { Indeterminado, Vigente, Cancelado, NoEncontrado }
