namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Es lo que puede cubrir un pago de proveedor: una compra o una nota, con su total, lo
/// que ya se le pagó y el IVA que queda pendiente sobre el documento.
/// </summary>
public sealed record DocumentoPorPagar(
    // TIPO: 'COMPRA' o 'NOTA'. El Id es el del documento en su propia tabla.
    string Tipo,
    int Id,
    string Folio,
    DateTime Fecha,

    decimal Total,

    // Lo ya aplicado a ESTE documento. Es el tope de lo que se le puede aplicar otra vez.
    decimal PagadoAntes,

    // Lo que le queda de IVA por acreditar al documento.
    decimal IvaPendiente,

    // La cuenta a la que se reclasifica IvaPendiente.
    string CuentaIvaPendiente)
{
    /// <summary>Lo que queda por aplicar del documento. Nunca negativo.</summary>
    public decimal Pendiente
        => Math.Max(0, Math.Round(Total - PagadoAntes, 2, MidpointRounding.AwayFromZero));
}
