namespace IxriZo.Core.Pagares;

/// <summary>Un pagaré de la serie, con los datos que exige el art. 170 LGTOC.</summary>
public sealed class PagareDocumento
{
    /// <summary>Vacío hasta que se emite (serie de folios del pagaré).</summary>
    public string Folio { get; set; } = "";
    public int Parcialidad { get; set; } = 1;
    public int TotalParcialidades { get; set; } = 1;
    public DateTime FechaSuscripcion { get; set; }
    public string LugarSuscripcion { get; set; } = "";
    public DateTime FechaVencimiento { get; set; }
    public string LugarPago { get; set; } = "";
    public decimal Importe { get; set; }
    public string ImporteLetra { get; set; } = "";
    public string Moneda { get; set; } = "MXN";
    public string BeneficiarioNombre { get; set; } = "";
    public string BeneficiarioRFC { get; set; } = "";
    public string BeneficiarioDomicilio { get; set; } = "";
    public string SuscriptorNombre { get; set; } = "";
    public string SuscriptorRFC { get; set; } = "";
    public string SuscriptorDomicilio { get; set; } = "";
    public string SuscriptorTelefono { get; set; } = "";
    /// <summary>Mensual; null si no se pactan moratorios.</summary>
    public decimal? InteresMoratorioPct { get; set; }
    public bool NoNegociable { get; set; }
}
