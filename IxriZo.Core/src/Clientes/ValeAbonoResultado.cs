namespace IxriZo.Core.Clientes;

/// <summary>
/// El importe que le toca a un vale al cobrarlo, y por qué.
/// </summary>
public readonly record struct ValeAbonoResultado(
    bool Procede,
    decimal Monto,
    string Motivo);
