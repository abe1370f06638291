namespace IxriZo.Contabilidad;

/// <summary>Tipo de envío de la balanza de comprobación (Anexo 24): normal o complementaria.</summary>
public enum TipoEnvioContabilidad
{
    /// <summary>Primera entrega del mes («N»).</summary>
    Normal,

    /// <summary>Corrige una balanza ya entregada («C»); lleva la fecha de modificación.</summary>
    Complementaria,
}
