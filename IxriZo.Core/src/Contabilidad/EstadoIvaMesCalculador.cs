namespace IxriZo.Core.Contabilidad;

/// <summary>Una póliza de determinación ya registrada en la contabilidad.</summary>
public sealed record PolizaDeterminacionIva(
    int IdPoliza,
    string Folio,
    DateTime Fecha,
    decimal PorPagar,
    decimal AFavor,
    bool EsDeterminacion);

/// <summary>Gasto pagado cuyo IVA no está en los cierres ya emitidos.</summary>
public sealed record GastoIvaPendiente(
    int IdGasto,
    string Folio,
    DateTime Fecha,
    string Proveedor,
    decimal Total,
    decimal Iva,
    bool PorRetencion = false);

/// <summary>Estado de IVA de un mes ya consolidado, lo que el contador necesita para emitir el cierre.</summary>
public sealed record EstadoIvaMes(
    IReadOnlyList<RenglonIvaMes> Detalle,
    decimal Trasladado,
    decimal Acreditable,
    decimal Retenido,
    decimal NoCobradoAlFinal,
    decimal PendienteAlFinal,
    decimal RetenidoAlFinal,
    decimal AFavorAlInicio,
    decimal PorPagarAlFinal,
    IReadOnlyList<PolizaDeterminacionIva> Determinaciones,
    IReadOnlyList<GastoIvaPendiente> GastosPendientes,
    IReadOnlyList<string> Avisos,
    string Motivo,
    decimal IsrRetenido = decimal.Zero,
    decimal OtrasRetenciones = decimal.Zero)
{
    /// <summary>
    /// Net VAT for the month, rounded to cents: charged minus creditable. Example: 1,500.00 charged
    /// and 1,820.50 creditable gives -320.50.
    /// </summary>
    public decimal Resultado => Math.Round(Trasladado - Acreditable, 2);
    /// <summary>
    /// Only one of ACargo and SaldoAFavor is nonzero; for -320.50 this is 0 and SaldoAFavor is
    /// 320.50.
    /// </summary>
    public decimal ACargo => Math.Max(Resultado, 0m);
    public decimal SaldoAFavor => Math.Max(-Resultado, 0m);

    public decimal IvaGastosPendientes =>
        Math.Round(GastosPendientes.Sum(g => g.Iva), 2);

    /// <summary>
    /// Only determination entries count; each adds its payable minus its in-favour amount, so
    /// entries in favour lower the total.
    /// </summary>
    public decimal DeterminadoEnLibro =>
        Math.Round(Determinaciones.Where(d => d.EsDeterminacion).Sum(d => d.PorPagar - d.AFavor), 2);

    /// <summary>
    /// Closing can be issued only when no reason blocks it, that is, Motivo is empty.
    /// </summary>
    public bool Emite => Motivo.Length == 0;
}
