namespace IxriZo.Core.Pagares;

/// <summary>Lo necesario para generar la serie de pagarés de un crédito.</summary>
public sealed class PagareSolicitud
{
    /// <summary>El saldo a crédito que cubren todos los pagarés juntos.</summary>
    public decimal ImporteTotal { get; set; }
    public int NumeroParcialidades { get; set; } = 1;
    public int DiasEntreParcialidades { get; set; }
    public DateTime FechaSuscripcion { get; set; }
    /// <summary>Vencimiento del primer pagaré; los demás, cada <see cref="DiasEntreParcialidades"/> días.</summary>
    public DateTime PrimerVencimiento { get; set; }
    public string LugarSuscripcion { get; set; } = "";
    public string LugarPago { get; set; } = "";
    public string Moneda { get; set; } = "MXN";
    public decimal? InteresMoratorioPct { get; set; }
    public bool NoNegociable { get; set; }
    public string BeneficiarioNombre { get; set; } = "";
    public string BeneficiarioRFC { get; set; } = "";
    public string BeneficiarioDomicilio { get; set; } = "";
    public string SuscriptorNombre { get; set; } = "";
    public string SuscriptorRFC { get; set; } = "";
    public string SuscriptorDomicilio { get; set; } = "";
    public string SuscriptorTelefono { get; set; } = "";
}
