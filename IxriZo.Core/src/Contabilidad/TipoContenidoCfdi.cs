namespace IxriZo.Core.Contabilidad;

/// <summary>Qué se descarga: los XML de los CFDI o solo sus metadatos.</summary>
public enum TipoContenidoCfdi
{
    Cfdi,
    Metadata,
    Xml = Cfdi
}
