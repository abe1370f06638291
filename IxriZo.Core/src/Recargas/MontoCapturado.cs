namespace IxriZo.Core.Recargas;

/// <summary>
/// El monto que el cajero captura a mano al cobrar una tarjeta telefónica o un pago de servicio.
///
/// Es un valor inmutable que compara por su contenido, por eso es un <c>readonly record struct</c>.
/// </summary>
public readonly record struct MontoCapturado(decimal? Importe, string Motivo)
{
    /// <summary>Es válido cuando hay un importe.</summary>
    public bool Valido => Importe.HasValue;
}
