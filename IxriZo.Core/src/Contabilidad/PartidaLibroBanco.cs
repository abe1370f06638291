namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Un renglón de póliza tal como aparece en el Libro Banco de Microsip
/// (CONTABILIDAD_CAPTURADA + PARTIDAS_POLIZA). Asimétrico a propósito:
/// desde el lado del banco sí viene FOLIO y CONCEPTO (a diferencia del lado POS).
/// </summary>
public sealed record PartidaLibroBanco(
    int IdPartida,
    int IdPoliza,
    DateTime Fecha,
    string Folio,
    string Concepto,
    decimal Cargo,
    decimal Abono,
    decimal YaLigado)
{
    /// <summary>
    /// Cargo wins whenever it is positive; otherwise Abono is returned, even if zero or negative,
    /// so Cargo 0 and Abono 150 give 150.
    /// </summary>
    public decimal Monto => Cargo > 0 ? Cargo : Abono;

    /// <summary>True si es un cargo al banco (entrada de dinero a la cuenta).</summary>
    public bool Entra => Cargo > 0;

    /// <summary>
    /// Clamped at zero, so over-applied rows never go negative: Monto 100 with YaLigado 120 gives
    /// 0.
    /// </summary>
    public decimal PorLigar => Math.Max(0m, Monto - YaLigado);
}
