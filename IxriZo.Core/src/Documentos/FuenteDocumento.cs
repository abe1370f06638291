namespace IxriZo.Core.Documentos;

/// <summary>De dónde vienen los datos de un tipo de documento.</summary>
public enum FuenteDocumento
{
    Encabezado,
    Kardex,
    MovimientoInventario,
    ComprobanteFiscal,
}
