namespace IxriZo.Core.Gastos;

/// <summary>Lo mínimo del gasto que le hace falta a la nota, para que la
/// regla se pruebe sin base de datos.</summary>
/// <param name="Retenciones">Retenciones totales guardadas del gasto a acreditar.</param>
/// <param name="NotasPrevias">Devoluciones del efecto en efectivo ya guardadas contra el gasto.</param>
/// <param name="NotasDeudaPrevias">Devoluciones del efecto a crédito ya guardadas contra el gasto.</param>
/// <param name="PagadoCredito">Lo ya pagado del gasto a crédito contra su cuenta por pagar.</param>
public sealed record GastoParaNota(
    decimal Total,
    decimal Iva,
    bool Activo,
    bool EsCredito,
    bool SalioDeCaja,
    decimal PagadoCredito,
    decimal Retenciones,
    decimal NotasPrevias,
    decimal NotasDeudaPrevias = 0m,
    decimal IvaRetenido = 0m,
    decimal IsrRetenido = 0m,
    decimal LocalRetenido = 0m);

/// <summary>La decisión de la nota sobre un gasto ya guardado: a dónde vuelve el dinero.</summary>
/// <param name="Total">El total de la nota.</param>
/// <param name="Iva">El IVA de esta nota.</param>
/// <param name="Aviso">Lo que se le avisa a la cajera.</param>
public sealed record PlanNotaGasto(
    string? Rechazo,
    DestinoNotaGasto Destino,
    decimal Total,
    decimal Iva,
    decimal IvaRetenido = 0m,
    decimal IsrRetenido = 0m,
    decimal LocalRetenido = 0m,
    string Aviso = "")
{
    /// <summary>
    /// Any non-null rejection, even an empty string, makes the plan invalid.
    /// </summary>
    public bool EsValido => Rechazo is null;

    /// <summary>
    /// Subtotal is the amount before IVA, with withholdings not subtracted.
    /// </summary>
    public decimal Subtotal => Total - Iva;

    /// <summary>Total de retenciones de la nota.</summary>
    public decimal Retenciones => IvaRetenido + IsrRetenido + LocalRetenido;

    /// <summary>Lo que vuelve a la caja o se le abona al proveedor: el total menos lo retenido.</summary>
    public decimal Neto => Total - Retenciones;

    /// <summary>
    /// Invalid plans never post entries, whatever Destino says.
    /// </summary>
    public bool AsientaCaja => EsValido && Destino == DestinoNotaGasto.Caja;
    /// <summary>
    /// Both supplier destinations post to accounts payable. Only Caja posts to the till.
    /// </summary>
    public bool AsientaCxp => EsValido && Destino is DestinoNotaGasto.SaldoAFavor or DestinoNotaGasto.DeudaProveedor;
}
