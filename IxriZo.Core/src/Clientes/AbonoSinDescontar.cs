namespace IxriZo.Core.Clientes;

/// <summary>
/// La parte de un abono que no se descontó de ningún lado.
/// </summary>
public readonly record struct AbonoSinDescontar(
    long    IdMovimiento,
    int     IdCliente,
    decimal Monto,
    decimal SinDescontar);
