using System.Collections.Generic;
using IxriZo.Core.Impresion;

namespace IxriZo.Core.Impresion;

/// <summary>
/// La condición de pago que el ticket declara, con el origen que la
/// sostiene.
/// </summary>
/// <param name="Texto">El texto de la condición de pago.</param>
/// <param name="DelDocumento"><i>true</i> si <c>Texto</c> viene del
/// documento; <i>false</i> si se armó.</param>
public readonly record struct CondicionPagoPropuesta(string Texto, bool DelDocumento);

/// <summary>Los impuestos de cada renglón visto aparte, alineados con los
/// renglones del documento.</summary>
/// <param name="Impuestos">El impuesto de cada renglón.</param>
/// <param name="Prorrateado"><i>true</i> si el impuesto por renglón se
/// prorrateó a partir de la suma de todos.</param>
public sealed record ImpuestosRenglones(
    IReadOnlyList<decimal> Impuestos, bool Prorrateado);

/// <summary>
/// Un grupo de renglones tal y como los pinta el impreso: el título -la
/// descripción de una línea de forma, o nada- y los renglones que le
/// pertenecen, como índices 0-based dentro de los de la cotización.
/// </summary>
/// <param name="SinCapturar">El grupo se queda con las piezas que no se
/// capturaron.</param>
public sealed record GrupoPropuesta(
    string? Titulo, bool SinCapturar, IReadOnlyList<int> Renglones);
