namespace IxriZo.Core.Franquicias;

/// <summary>
/// Los textos con los que los avisos nombran una promoción.
///
/// La palabra se escribe en UN sitio. Cada promoción tiene un
/// <see cref="TextoPromocion"/>, y de ahí salen sus tres expresiones:
/// <see cref="ConArticulo"/> para abrir la frase («El combo …»),
/// <see cref="ComoSeMarca"/>, que dice dónde se marca el alcance, y
/// <see cref="Pronombre"/>, del género de la palabra, para volver a nombrarla.
/// Así el artículo y el pronombre siempre concuerdan con la palabra.
/// </summary>
public sealed record TextoPromocion(string ConArticulo, string ComoSeMarca, string Pronombre)
{
    /// <summary>La oferta.</summary>
    public static TextoPromocion Oferta { get; } = new(
        ConArticulo: "La oferta",
        ComoSeMarca: "en «Dónde aplica…»",
        Pronombre: "la");

    /// <summary>La promoción por artículo y cantidad. Femenino.</summary>
    public static TextoPromocion PromocionAxB { get; } = new(
        ConArticulo: "La promoción",
        ComoSeMarca: "en «Dónde aplica…»",
        Pronombre: "la");

    /// <summary>El combo. Masculino.</summary>
    public static TextoPromocion Combo { get; } = new(
        ConArticulo: "El combo",
        ComoSeMarca: "en la lista de tiendas",
        Pronombre: "lo");

    /// <summary>El paquete. Masculino, como el combo.</summary>
    public static TextoPromocion Paquete { get; } = new(
        ConArticulo: "El paquete",
        ComoSeMarca: "en «Dónde aplica…»",
        Pronombre: "lo");
}
