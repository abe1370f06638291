namespace IxriZo.Core.Restaurante;

/// <summary>
/// Qué le pide la carta a la base al elegir una familia o una subfamilia: la
/// columna por la que filtra y el id. Subfamilias (<c>IdSubfamilia</c>) o
/// familias (<c>IdFamilia</c>), según el ordenador, con dos particularidades:
/// las TARJETAS "Todas" y "Frecuentes" no filtran por columna.
///
/// Es lo bastante aparte como para que no dependa de la base ni de la vista y
/// se pruebe sin instalar nada (<c>CartaFamiliasTests</c>).
/// </summary>
public static class CartaFamilias
{
    /// <summary>
    /// A zero or negative Id is only kept when there is a column; default(Filtro) has no column, no
    /// id and no Frequent flag.
    /// </summary>
    public readonly struct Filtro
    {
        /// <summary>
        /// The Frequent flag only survives without a column, and the id is zeroed whenever there is
        /// no column, so a filter never carries a stray id.
        /// </summary>
        public Filtro(string? columna, int id, bool frecuentes = false)
        {
            // Frecuentes no es una familia: no lleva columna ni id.
            Frecuentes = frecuentes && columna is null;
            Columna = Frecuentes ? null : columna;
            Id = Columna is null ? 0 : id;
        }

        /// <summary>La columna por la que se acota; null cuando la carta no
        /// acota (tarjetas «Todas» y «Frecuentes») o no conoce el modo de la
        /// clave.</summary>
        public string? Columna { get; }

        /// <summary>El id elegido; sólo cuenta cuando hay columna.</summary>
        public int Id { get; }

        /// <summary>Hay filtro: si no, los artículos no se piden.</summary>
        public bool Acotado => Columna is not null;

        /// <summary>Es la tarjeta «Frecuentes»: quien carga los artículos la
        /// atiende por la bandera, no por una columna.</summary>
        public bool Frecuentes { get; }
    }

    /// <summary>
    /// Id de la tarjeta «Todas».
    /// </summary>
    public const int IdTodas = -1;

    /// <summary>
    /// Id de la tarjeta «Frecuentes».
    /// </summary>
    public const int IdFrecuentes = -2;

    /// <summary>Columna por la que se filtra cuando lo elegido es una
    /// familia.</summary>
    public const string ColumnaFamilia = "IdFamilia";

    /// <summary>Columna que recibe cuando lo elegido es una subfamilia.</summary>
    public const string ColumnaSubfamilia = "IdSubfamilia";

    /// <summary>
    /// La columna por la que se filtra. Con una familia abierta, una tarjeta
    /// sin id positivo trae toda la familia y lo demás filtra por la
    /// subfamilia elegida. Sin familia abierta, «Frecuentes» lleva la
    /// bandera y cualquier otro id positivo filtra por la columna del modo.
    /// </summary>
    public static Filtro FiltroArticulos(string? columnaDelModo, int? idFamiliaAbierta,
        int idElegido)
    {
        // An open family takes priority over the mode column and over Frequent: a non-positive
        // card (All, Frequent) brings the whole family.
        if (idFamiliaAbierta is > 0)
            return idElegido <= 0
                ? new Filtro(ColumnaFamilia, idFamiliaAbierta.Value)
                : new Filtro(ColumnaSubfamilia, idElegido);
        // Without an open family, Frequent is the only negative id that is not left unfiltered.
        if (idElegido == IdFrecuentes) return new Filtro(null, 0, frecuentes: true);
        // All, any other non-positive id, or an unknown mode column all give an unfiltered filter,
        // and articles are not requested.
        if (idElegido <= 0 || string.IsNullOrWhiteSpace(columnaDelModo))
            return new Filtro();
        return new Filtro(columnaDelModo.Trim(), idElegido);
    }

    /// <summary>
    /// Si al elegir una familia la carta debe abrir sus subfamilias: sólo
    /// agrupando por familias, sin una familia ya abierta (no se reabre al
    /// elegir los artículos, sin ciclo), con subfamilias ligadas a la
    /// familia y al menos una visible.
    /// </summary>
    public static bool AbreSubfamilias(bool agrupaPorFamilias, bool yaHayFamiliaAbierta,
        bool subfamiliaLigadaAFamilia, int subfamiliasVisibles)
        => agrupaPorFamilias && !yaHayFamiliaAbierta
           && subfamiliaLigadaAFamilia
           && subfamiliasVisibles > 0;
}
