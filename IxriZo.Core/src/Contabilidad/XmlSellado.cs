namespace IxriZo.Core.Contabilidad;

/// <summary>Resultado del sellado: el XML sellado, o vacío con el motivo de por qué no se selló.</summary>
public sealed record XmlSellado(string Xml, string NombreArchivo, string Sello, string Motivo, string CadenaOriginal = "")
{
    /// <summary>
    /// True only when both the XML and the signature are non-empty; every failure path returns both
    /// empty with a Motivo.
    /// </summary>
    public bool Sellado => Xml.Length > 0 && Sello.Length > 0;
}
