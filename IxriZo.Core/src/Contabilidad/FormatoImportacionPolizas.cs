namespace IxriZo.Core.Contabilidad;

/// <summary>Formato del archivo de pólizas que se importa.</summary>
public enum FormatoImportacionPolizas
{
    /// <summary>XML de pólizas del SAT.</summary>
    Xml,
    /// <summary>TXT de CONTPAQi.</summary>
    Contpaqi,
    /// <summary>La hoja de captura.</summary>
    Plantilla,
    XmlSat = Xml,
    ContpaqiTxt = Contpaqi
}
