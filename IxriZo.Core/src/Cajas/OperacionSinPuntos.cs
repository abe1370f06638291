namespace IxriZo.Core.Cajas;

/// <summary>Operaciones de caja que no se pueden pagar con puntos.</summary>
public enum OperacionSinPuntos
{
    RecargaMonedero,
    Anticipo,
    DevolucionSaldoFavor
}
