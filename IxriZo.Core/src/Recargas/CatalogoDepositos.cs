namespace IxriZo.Core.Recargas;

/// <summary>
/// Item del catálogo de bancos del depósito (<c>BankList</c>).
/// </summary>
public sealed record BancoDeposito(string Id, string Descripcion);

/// <summary>
/// Tipo de depósito de RndD (código y nombre del campo que lo guarda).
/// </summary>
public sealed record TipoDeposito(
    string BankId,
    string Code,
    string DepositTypeId,
    string Descripcion,
    bool TransferAccount,
    int FieldLength,
    string FieldType,
    string FieldPrefix)
{
    /// <summary>Catálogo de logos del banco; el inventario RndD no lo provee.</summary>
    public string UrlImagen { get; init; } = string.Empty;
}

/// <summary>
/// Tipo de factura aceptado (<c>TypeBill</c>).
/// </summary>
public sealed record TipoFactura(string Code, string Descripcion);

/// <summary>
/// Catálogo de RndD99 para poblar el formulario del depósito.
/// </summary>
public sealed record CatalogoDepositos(
    IReadOnlyList<BancoDeposito> Bancos,
    IReadOnlyList<TipoDeposito> Tipos,
    IReadOnlyList<TipoFactura> Facturas)
{
    /// <summary>
    /// Empty when no code is set; it is not filled from the lists.
    /// </summary>
    public string Codigo { get; init; } = string.Empty;

    public string Mensaje { get; init; } = string.Empty;

    /// <summary>
    /// Tipos aplicables al banco indicado (un banco habilita solo algunos tipos).
    /// </summary>
    public IReadOnlyList<TipoDeposito> TiposDeBanco(string bankId) =>
        Tipos.Where(t => string.Equals(t.BankId, (bankId ?? string.Empty).Trim(), StringComparison.Ordinal)).ToList();
}

/// <summary>
/// Respuesta del envío del aviso (<c>BankDepositReqMov</c>).
/// </summary>
public readonly record struct RespuestaAviso(bool Aceptado, bool Duplicado, string PaymentRequestId, string Motivo);

/// <summary>
/// Estado de un depósito reportado (<c>BankDepositReqQry</c>).
/// </summary>
public sealed record EstadoDeposito(
    string RequestId,
    DateTime? Fecha,
    decimal? Monto,
    string Banco,
    string Estatus,
    string Motivo)
{
    /// <summary>
    /// Any status that is neither rejected nor applied, including an empty or unknown one, counts
    /// as under review.
    /// </summary>
    public bool EnRevision => !Final;

    public bool Rechazado => DepositoEmida.EsRechazo(Estatus);

    public bool Aplicado => DepositoEmida.EsAplicado(Estatus);

    /// <summary>
    /// A status counts as final once it is either rejected or applied; if both checks matched, it
    /// is still just final.
    /// </summary>
    public bool Final => Rechazado || Aplicado;
}
