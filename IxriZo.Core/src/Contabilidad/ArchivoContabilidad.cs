namespace IxriZo.Core.Contabilidad;

/// <summary>Un XML de contabilidad electrónica generado, o vacío con el motivo de por qué no se generó.</summary>
public sealed record ArchivoContabilidad(string Xml, string NombreArchivo, string Motivo = "")
{
    /// <summary>Hay XML.</summary>
    public bool Generado => Xml.Length > 0;

    /// <summary>Lo que hay que saber de un archivo que sí se generó (vacío si nada).</summary>
    public string Aviso { get; init; } = "";
}
