namespace IxriZo.Cajas;

/// <summary>
/// Una denominación de papel moneda (o moneda) usada para contar el efectivo.
/// </summary>
public sealed class DenominacionEfectivo
{
    /// <summary>Etiqueta legible, p. ej. "Billete 100" o "Moneda 5".</summary>
    public string Denominacion { get; set; } = string.Empty;

    /// <summary>Valor nominal en pesos de UN ejemplar de esta denominación.</summary>
    public decimal Valor { get; set; }

    /// <summary>Número de ejemplares que el cajero capturó.</summary>
    public int Cantidad { get; set; }

    /// <summary>Importe = Valor * Cantidad.</summary>
    public decimal Importe => Valor * Cantidad;
}
