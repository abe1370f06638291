namespace IxriZo.Clientes;

/// <summary>
/// Un monedero (vale) de cliente: su código, el cliente al que pertenece,
/// el saldo, si está activo y la fecha de alta.
/// </summary>
public sealed record MonederoRow(
    int IdMonedero,
    string Codigo,
    int? IdCliente,
    decimal Saldo,
    bool Activo,
    DateTime FechaAlta);

/// <summary>El vale no se puede aplicar; el mensaje explica el motivo.</summary>
public sealed class ValeNoAplicableException : InvalidOperationException
{
    public ValeNoAplicableException(string motivo) : base(motivo)
    {
    }
}
