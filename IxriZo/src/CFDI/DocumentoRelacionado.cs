using IxriZo.Core.Documentos;

namespace IxriZo.CFDI;

/// <summary>
/// Un documento al cual esta factura se liga.
/// </summary>
/// <param name="Clase">Cómo se relacionan.</param>
/// <param name="Id">El id del documento, en su propia tabla.</param>
/// <param name="Documento">Cómo lo conoce su dueño: folio y serie de la factura,
/// <c>NC-…</c>, <c>CP-…</c>.</param>
/// <param name="Fecha">Fecha de emisión, si el documento la guarda.</param>
/// <param name="Importe">Total, o el monto del complemento.</param>
/// <param name="Estado"><c>Vigente</c> o <c>Cancelada</c>.</param>
/// <param name="Detalle">Lo que distingue uno de otro.</param>
/// <param name="Uuid">El folio fiscal timbrado, cuando existe.</param>
internal sealed record DocumentoRelacionado(
    ClaseRelacionado Clase,
    int Id,
    string Documento,
    DateTime? Fecha,
    decimal? Importe,
    string Estado,
    string? Detalle,
    string? Uuid)
{
    /// <summary>El nombre del tipo de relación.</summary>
    public string Tipo => LigasFactura.Nombre(Clase);
}
