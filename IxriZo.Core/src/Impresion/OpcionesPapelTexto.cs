using System.Collections.Generic;
using IxriZo.Core.Impresion;

namespace IxriZo.Core.Impresion;

/// <summary>
/// El papel del documento -lo que lo distingue de una impresión
/// del mismo PDF: el <c>AVISO</c> centrado, las leyendas de
/// encabezado y pie, las firmas al estilo catálogo, el compacto y la
/// compensación de la cinta. Es de <i>presentación</i>: no toca los
/// datos del documento.
///
/// Un registro plano, <b>no discriminado</b>: así cada tipo de documento
/// -que arma sus opciones a su manera- las pasa sin disfrazarlas de
/// opciones de venta ni inflarlas de atributos que son suyos.
/// </summary>
public sealed record OpcionesPapelTexto(
    string? Aviso = null,
    string? LeyendaEncabezado = null,
    string? LeyendaPie = null,
    bool Compacto = false,
    int LineasFinales = 0,
    IReadOnlyList<string>? Firma = null)
{
    /// <summary>Sin nada que añadir: la decoración no toca el cuerpo.</summary>
    public static OpcionesPapelTexto Ninguna { get; } = new();
}
