namespace IxriZo.Core.Contabilidad;

/// <summary>Lado del libro de un tercero en que cae un movimiento.</summary>
public enum DireccionLibro
{
    Cargo,
    Abono
}
