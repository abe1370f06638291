namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Cómo se contabilizan los puntos de lealtad: como descuento al canjearlos o como pasivo
/// (puntos por redimir) al otorgarlos.
/// </summary>
public enum MetodoPuntos
{
    Descuento,
    Pasivo,
    DescuentoAlCanjear = Descuento,
    PasivoAlOtorgar = Pasivo
}
