namespace IxriZo.Contabilidad;

/// <summary>
/// La solicitud del SAT que acompaña a las pólizas y a los auxiliares: su tipo y el número de orden
/// (fiscalización y compulsa) o de trámite (devolución y compensación).
/// </summary>
public sealed class SolicitudContabilidad
{
    public SolicitudContabilidad(TipoSolicitudContabilidad tipo, string? numeroOrden = null, string? numero = null)
    {
        Tipo = tipo;
        NumOrden = string.IsNullOrWhiteSpace(numeroOrden) ? null : numeroOrden!.Trim();
        NumTramite = string.IsNullOrWhiteSpace(numero) ? null : numero!.Trim();
    }

    public TipoSolicitudContabilidad Tipo { get; }

    /// <summary>Número de orden (AF / FC), o null.</summary>
    public string? NumOrden { get; }

    /// <summary>Número de trámite (DE / CO), o null.</summary>
    public string? NumTramite { get; }
}
