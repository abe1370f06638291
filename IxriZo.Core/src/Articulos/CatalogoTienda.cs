namespace IxriZo.Core.Articulos;

/// <summary>
/// Disponibilidad de artículos por tienda, guardada en
/// <c>ArticulosTienda(IdArticulo, IdTienda, Disponible)</c>: ausencia de fila
/// = disponible, presencia con <c>Disponible = 0</c> = desactivado en esa
/// tienda.
/// </summary>
public static class CatalogoTienda
{
    /// <summary>
    /// Motivos del veredicto. Los valores se mantienen estables.
    /// </summary>
    public enum Motivo
    {
        /// <summary>
        /// Numeric values are fixed explicitly; reordering members must not change them.
        /// </summary>
        Disponible = 0,
        NoDisponibleEnTienda = 1,
        SinTiendaConfigurada = 2 // idTienda nulo/<=0 → no se acota el catálogo
    }

    /// <summary>Veredicto único de disponibilidad por artículo. Empaqueta
    /// "disponible" junto con el motivo y la explicación.</summary>
    public readonly struct Veredicto
    {
        public Veredicto(bool disponible, Motivo motivo, string explicacion)
        {
            Disponible = disponible;
            Motivo = motivo;
            Explicacion = explicacion ?? string.Empty;
        }

        public bool Disponible { get; }
        public Motivo Motivo { get; }

        /// <summary>
        /// Mensaje listo para mostrarle al cajero (vacío si
        /// <see cref="Disponible"/> = true), en español simple.
        /// </summary>
        public string Explicacion { get; }
    }

    /// <summary>Par (artículo, tienda) con excepción de disponibilidad.</summary>
    public readonly struct Excepcion
    {
        public Excepcion(int idArticulo, int idTienda)
        {
            IdArticulo = idArticulo;
            IdTienda = idTienda;
        }

        public int IdArticulo { get; }
        public int IdTienda { get; }
    }

    /// <summary>
    /// Predicado SQL reutilizable: "este artículo no está desactivado en la
    /// tienda actual", pensado para agregarse con AND a los WHERE de los
    /// queries de artículos.
    /// </summary>
    /// <remarks>
    /// Devuelve una expresión NOT EXISTS sin el AND envolvente; el que arma
    /// el query la pega donde corresponde.
    /// </remarks>
    /// <param name="aliasArticulo">
    /// Alias que apunta a <c>dbo.Articulos</c> en el query (<c>a</c>,
    /// <c>art</c>, …); vacío → sin alias.
    /// </param>
    /// <param name="paramTienda">
    /// Nombre del parámetro SQL con la tienda actual. Default
    /// <c>@idTienda</c>, también si viene vacío.
    /// </param>
    public static string PredicadoSql(string aliasArticulo, string paramTienda = "@idTienda")
    {
        // A trailing dot is trimmed and added back, so "a" and "a." both give "a.IdArticulo".
        var alias = string.IsNullOrWhiteSpace(aliasArticulo) ? "" : aliasArticulo.Trim().TrimEnd('.') + ".";
        // The parameter name is inserted unescaped into the SQL text.
        var idTienda = string.IsNullOrWhiteSpace(paramTienda) ? "@idTienda" : paramTienda.Trim();
        // Only rows with Disponible = 0 exclude; a missing row or Disponible = 1 keeps the item,
        // matching the rule that absence means available.
        return $"NOT EXISTS (SELECT 1 FROM dbo.ArticulosTienda ct " +
               $"WHERE ct.IdArticulo = {alias}IdArticulo AND ct.IdTienda = {idTienda} AND ct.Disponible = 0)";
    }

    /// <summary>
    /// Veredicto único de disponibilidad para un artículo, con motivo y
    /// explicación, a partir de la tienda y de las excepciones recibidas.
    /// </summary>
    /// <param name="idArticulo">Artículo a evaluar.</param>
    /// <param name="idTienda">
    /// Tienda actual. <c>null</c> o ≤0 → <see cref="Motivo.SinTiendaConfigurada"/>
    /// con <see cref="Veredicto.Disponible"/> = <c>true</c> (no se traba la
    /// operación).
    /// </param>
    /// <param name="excepciones">
    /// Pares (artículo, tienda) con excepción de disponibilidad.
    /// </param>
    public static Veredicto Resolver(int idArticulo, int? idTienda, IEnumerable<Excepcion> excepciones)
    {
        // With no store configured, everything counts as available so the sale is not blocked.
        if (!idTienda.HasValue || idTienda.Value <= 0)
            return new Veredicto(true, Motivo.SinTiendaConfigurada, "La caja no tiene tienda configurada; no se acota el catálogo.");

        // A null exception list is treated as having no exceptions.
        if (excepciones is not null)
        {
            foreach (var e in excepciones)
            {
                // The first matching pair ends the search; duplicate exceptions do not change the
                // result.
                if (e.IdArticulo == idArticulo && e.IdTienda == idTienda.Value)
                    return new Veredicto(false, Motivo.NoDisponibleEnTienda,
                        "Este artículo no está disponible en esta tienda.");
            }
        }

        return new Veredicto(true, Motivo.Disponible, string.Empty);
    }

    /// <summary>
    /// Filtrado en memoria de una lista de artículos por disponibilidad en la
    /// tienda actual. Si <paramref name="idTienda"/> es nula o ≤0 o no hay
    /// excepciones que aplicar, devuelve todos tal cual (no se traba la
    /// operación). Solo el disponible pasa; el que está desactivado en esa
    /// tienda queda fuera.
    /// </summary>
    public static List<int> Filtrar(IEnumerable<int> idsArticulo, int? idTienda, IEnumerable<Excepcion> excepciones)
    {
        var resultado = new List<int>();
        // Null input gives a new empty list, never null.
        if (idsArticulo is null) return resultado;

        HashSet<int>? desactivados = null;
        // Without a valid store or with no exception list, desactivados stays null and every Id
        // passes through.
        if (idTienda is { } t && t > 0 && excepciones is not null)
        {
            // Only exceptions for this store are collected, so pairs for other stores are ignored.
            desactivados = new HashSet<int>();
            foreach (var e in excepciones)
                if (e.IdTienda == t) desactivados.Add(e.IdArticulo);
        }

        // Input order and duplicates are kept; only deactivated Ids are removed.
        foreach (var id in idsArticulo)
        {
            if (desactivados is null || !desactivados.Contains(id))
                resultado.Add(id);
        }
        return resultado;
    }

    /// <summary>
    /// El filtro de disponibilidad acota la captura, no las consultas de
    /// histórico (las devoluciones conservan la tienda de la venta original).
    /// </summary>
    public static bool AplicaACaptura(bool esConsultaDeHistorico) => !esConsultaDeHistorico;
}
