namespace IxriZo.Core.Ventas;

/// <summary>
/// Datos fiscales del artículo necesarios para calcular una oferta. Entrada pura: no escribe la base y no
/// mira ventas abiertas.
/// </summary>
public readonly record struct FiscalOferta(
    decimal TasaIva,
    decimal IepsTasa,
    decimal IepsCuota,
    bool PrecioIncluyeImpuesto);

/// <summary>Una oferta candidata para aplicarse a un artículo.</summary>
/// <param name="PrecioNivelBase">
/// Precio NETO unitario del nivel ORIGEN de la promoción. 0 = sin dato.
/// </param>
public sealed record OfertaCandidata(
    int IdOferta,
    string Nombre,
    TipoDescuentoOferta Tipo,
    decimal Porcentaje,
    decimal MontoNetoUnitario,
    int NivelDestino = 0,
    bool RespetaPrecioMejor = true,
    decimal PrecioNivelBase = 0m);
