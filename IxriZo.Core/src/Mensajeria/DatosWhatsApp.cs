namespace IxriZo.Core.Mensajeria
{
    /// <summary>
    /// Los datos del documento — lista de precios o cotización — que se ponen en el mensaje de WhatsApp.
    /// </summary>
    /// <param name="Tipo">El nombre del documento — «cotización», «LISTA DE PRECIOS».</param>
    /// <param name="Folio">El folio del documento.</param>
    /// <param name="Total">El total del documento.</param>
    /// <param name="Vigencia">La vigencia del documento.</param>
    /// <param name="Negocio">El nombre del negocio que envía.</param>
    public readonly record struct DatosWhatsApp(string Tipo, string Folio, decimal Total, string Vigencia, string Negocio);
}
