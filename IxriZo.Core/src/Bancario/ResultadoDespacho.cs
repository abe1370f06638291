namespace IxriZo.Core.Bancario;

/// <summary>Qué se sabe de una orden mandada a la terminal NetPay.</summary>
public enum ResultadoDespacho
{
    /// <summary>El módulo nunca recibió la orden: se puede repetir.</summary>
    NoEnviado,
    /// <summary>Pudo haber llegado: no se repite hasta confirmarla.</summary>
    SinConfirmar
}
