namespace IxriZo.Core.Contabilidad;

/// <summary>
/// La razón social que se resolvió para un documento, o el error que lo impidió, con un aviso opcional.
/// </summary>
public readonly record struct ResolucionRazonSocial(int? IdRazonSocial, string? Error = null, string? Aviso = null)
{
    /// <summary>Se resolvió cuando no hay error.</summary>
    public bool Resuelta => Error is null;
}
