namespace IxriZo.Core.Contabilidad;

/// <summary>Naturaleza contable de un movimiento de inventario por su origen.</summary>
public enum NaturalezaInventario
{
    Merma,
    Diferencia,
    Apertura
}
