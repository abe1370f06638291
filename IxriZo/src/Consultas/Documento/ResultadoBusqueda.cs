using System;
using System.Collections.Generic;
using IxriZo.Core.Documentos;

namespace IxriZo.Consultas.Documento
{
    /// <summary>
    /// Documento encontrado por la busqueda por folio. PorKardex cuando se
    /// hallo por su impacto (DOCTO_REL_CONTPAQ / ENTRADAMERC) y no por el
    /// folio con el que lo capturo el usuario. Origen = de donde salio
    /// (ORIGEN_SISTEMA) para el boton gris de la busqueda.
    /// </summary>
    internal sealed record DocumentoEncontrado(
        TipoDocumento Tipo, long Id, string? Folio, DateTime? Fecha, string? Tienda,
        decimal? Total, bool PorKardex = false, string? Origen = null);

    /// <summary>
    /// Lo que encontro la busqueda documental: 0/1/N documentos como filas del
    /// grid, el aviso automatico que explica el cero (o el destino de veras
    /// del KARDEX) y, si hay razon para sospecharlo, una factura candidata
    /// (folio numerico que no cuadro con nada — el documento quiza vive en
    /// facturacion). La busqueda solo SUGIERE; abrir la requisicion del
    /// maestro facturas integrado arranca con el usuario, deliberadamente.
    /// </summary>
    internal sealed record ResultadoBusqueda(
        IReadOnlyList<DocumentoEncontrado> Documentos, string? Aviso, FacturaBuscada? SugerirFactura);
}
