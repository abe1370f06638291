namespace IxriZo.Core.Pagares;

/// <summary>A quién se le paga el pagaré: la empresa (razón social, RFC y domicilio).</summary>
public sealed class PagareBeneficiario
{
    public string Nombre { get; set; } = "";
    public string RFC { get; set; } = "";
    public string Domicilio { get; set; } = "";

    /// <summary>El nombre del beneficiario es requisito del título (art. 170 fr. III LGTOC).</summary>
    public bool EstaCompleto => !string.IsNullOrWhiteSpace(Nombre);
}
