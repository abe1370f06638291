namespace IxriZo.Core.Ventas;

/// <summary>Qué pasa con la referencia de un pago: no aplica, quedó capturada o hay que avisar antes del cobro.</summary>
public enum AccionReferenciaPago
{
    NoAplica,
    Capturada,
    Avisar,
}
