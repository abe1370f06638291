namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Un movimiento (renglón) del Mayor de una cuenta real, tal como lo presenta la
/// pantalla de Ligar Aplicaciones de Microsip.
///
/// Conceptos heredados del modelo de Microsip:
///  - Cargo  = lado DEBE (SALDO_DEUDOR en PAPELES_CONTABLES): entradas en Caja/Banco.
///  - Abono  = lado HABER (SALDO_ACREEDOR en PAPELES_CONTABLES): salidas.
///  - "Ya ligado" = cuánto ya está aplicado a otros documentos.
/// </summary>
public sealed record MovimientoParaLigar(
    long Id,
    DateTime Fecha,
    decimal Cargo,
    decimal Abono,
    decimal YaLigado)
{
    /// <summary>El lado del movimiento que tiene valor (Cargo o Abono).</summary>
    public decimal Monto => Cargo > 0 ? Cargo : Abono;

    /// <summary>True si el movimiento tiene valor en el lado Abono.</summary>
    public bool Entra => Abono > 0;

    /// <summary>Lo que aún queda por ligar.</summary>
    public decimal PorLigar => Math.Max(0m, Monto - YaLigado);
}
