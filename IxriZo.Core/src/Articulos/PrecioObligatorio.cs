namespace IxriZo.Core.Articulos;

/// <summary>
/// La cifra que dice si un artículo se puede guardar sin precio.
///
/// Es REGLA DE NEGOCIO: un cálculo sin efectos que la fija junto con los textos que maneja
/// el diálogo de Artículos, para que se pruebe en la suite sin levantar el Form.
///
/// Política:
///   Exige precio = hay niveles por cantidad OR (NO es insumo AND NO precio siempre libre).
/// </summary>
public static class PrecioObligatorio
{
    /// <summary>
    /// Si el guardado exige un precio capturado.
    /// <paramref name="esInsumo"/>: el artículo no se vende.
    /// <paramref name="precioSiempreLibre"/>: el precio se captura libre al vender.
    /// <paramref name="hayNiveles"/>: hay por lo menos un nivel capturado.
    /// </summary>
    public static bool Exige(bool esInsumo, bool precioSiempreLibre, bool hayNiveles)
    {
        // Levels force a price even for a supply item or a free-price item, because the first
        // quantity level needs a base price to start from.
        return hayNiveles || (!esInsumo && !precioSiempreLibre);
    }

    /// <summary>
    /// El texto del error cuando falta precio de venta.
    /// <paramref name="capturaConImpuestos"/>: el precio se captura con impuestos.
    /// <paramref name="conCasilla"/>: hay niveles por cantidad capturados.
    /// Elegir el texto según la convención evita el «incluye impuestos le faltan impuestos».
    /// </summary>
    public static string TextoFalta(bool capturaConImpuestos, bool conCasilla)
    {
        // The levels message takes priority over the tax wording, since with levels the missing
        // piece is the first-unit price whatever the tax convention.
        if (conCasilla)
        {
            // Con niveles por cantidad el precio lo funda el primer nivel.
            return "Precio de venta: hay niveles por cantidad capturados; capture también el precio desde la " +
                   "primera unidad o elimine los niveles.";
        }

        return (capturaConImpuestos
            ? "Precio de venta: capture lo que paga el cliente, con impuestos."
            : "Precio de venta: capture el precio por unidad sin impuestos (o marque que ya los incluye).") +
               " Si el artículo no se vende —un insumo—, marque «Es insumo» en la pestaña Configuración.";
    }
}
