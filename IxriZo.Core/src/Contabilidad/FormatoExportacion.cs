namespace IxriZo.Core.Contabilidad;

/// <summary>Formato al que se exportan las pólizas: CSV de Aspel COI o TXT de CONTPAQi.</summary>
public enum FormatoExportacion
{
    CoiCsv,
    ContpaqiTxt,
    AspelCoi = CoiCsv
}
