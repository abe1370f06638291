namespace IxriZo.Core.Contabilidad;

/// <summary>Lado del renglón en la hoja: cargo (débito) o abono (crédito).
/// </summary>
public enum LadoPlantilla
{
    /// <summary>
    /// Cargo is the debit side of the entry.
    /// </summary>
    Cargo,
    /// <summary>
    /// Abono is the credit side of the entry.
    /// </summary>
    Abono,
    /// <summary>Cargo o abono según el signo del importe (la diferencia de redondeo).</summary>
    SegunSigno,
}


/// <summary>Un renglón de la plantilla de cada póliza: de dónde sale la cuenta (Rol), en qué lado cae y de dónde se toma el monto.
/// </summary>
public sealed record RenglonPlantilla(string Operacion, int Orden, LadoPlantilla Lado, string Rol, bool PorTasa, bool Dinamica, string OrigenMonto, string Condicion, bool Obligatorio);
