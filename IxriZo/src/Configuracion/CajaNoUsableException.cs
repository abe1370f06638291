namespace IxriZo.Configuracion;

/// <summary>
/// La caja de esta computadora no puede usarse. Permite distinguir "no hay caja usable" de un error de conexión.
/// </summary>
internal sealed class CajaNoUsableException : System.InvalidOperationException
{
    /// <summary>
    /// A blank or whitespace reason falls back to the default message, so the exception text is
    /// never empty.
    /// </summary>
    public CajaNoUsableException(string motivo)
        : base(string.IsNullOrWhiteSpace(motivo)
            ? "Esta computadora no tiene una caja usable."
            : motivo)
    {
    }
}
