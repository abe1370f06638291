namespace IxriZo.Core.Contabilidad;

/// <summary>
/// El plan de una importación de pólizas: las que entran, las que se omiten por ya importadas,
/// los errores que la bloquean y cómo se resolvió cada cuenta.
/// </summary>
public sealed record PlanImportacionPolizas(
    IReadOnlyList<PolizaImportada> Entran,
    IReadOnlyList<PolizaOmitida> Omitidas,
    IReadOnlyList<string> Bloqueos,
    IReadOnlyDictionary<string, CuentaResuelta> Cuentas)
{
    /// <summary>Sin errores y con al menos una póliza que entra.</summary>
    public bool SePuedeImportar => Bloqueos.Count == 0 && Entran.Count > 0;
}
