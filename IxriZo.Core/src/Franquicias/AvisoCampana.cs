namespace IxriZo.Core.Franquicias;

/// <summary>
/// Piezas de las consultas de la campaña: la cláusula que no deja entrar
/// ninguna fila, de dónde sale la meta mensual y cómo se resuelve el almacén
/// de un lote.
/// </summary>
public static class AvisoCampana
{
    /// <summary>
    /// Lo que AÑADE la consulta para que NO entre ninguna fila. Se escribe
    /// literal para que se pueda comprobar si está.
    /// </summary>
    public const string Niega = " AND 1=0";

    /// <summary>¿Alguna de las cláusulas que ya trae la consulta no deja entrar ninguna fila?</summary>
    public static bool SeCalla(params string[] clausulas)
    {
        foreach (string clausula in clausulas ?? Array.Empty<string>())
        {
            // Ordinal match on the exact literal, including the leading space, so the clause must
            // be written exactly as in Niega to be detected; null clauses are skipped.
            if (clausula != null && clausula.Contains(Niega, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    public static string DeSusTiendas(bool restringido) => restringido ? " de sus tiendas" : string.Empty;

    /// <summary>
    /// De dónde se toma la meta mensual: del catálogo si lo tiene; si no, de la
    /// casilla, salvo para un usuario limitado o sin meta en la casilla.
    /// </summary>
    public static FuenteMeta FuenteMetaMensual(bool catalogoTieneMetasMensuales, bool restringido, decimal metaCasilla)
    {
        if (catalogoTieneMetasMensuales)
        {
            return FuenteMeta.Catalogo;
        }

        // Without a catalog, a restricted user never falls back to the box, and a box value of
        // zero or below counts as no target.
        if (restringido || metaCasilla <= decimal.Zero)
        {
            return FuenteMeta.Ninguna;
        }

        return FuenteMeta.Casilla;
    }

    public static string Llave(string colTienda, string colAlmacen)
    {
        return (colTienda ?? string.Empty) + "|" + (colAlmacen ?? string.Empty);
    }

    /// <summary>
    /// El almacén de un lote: su id si la tabla lo trae, y si no, el único
    /// almacén con ese nombre.
    /// </summary>
    public static string ExpresionAlmacenLote(bool hayIdAlmacen)
    {
        // Matches by trimmed name and returns an id only when exactly one warehouse has that name;
        // with no match or several, COUNT is not 1 and the CASE yields NULL.
        const string porNombre =
            "(SELECT CASE WHEN COUNT(*) = 1 THEN MIN(w.IdAlmacen) END FROM dbo.Almacenes w WHERE LTRIM(RTRIM(w.Nombre)) = LTRIM(RTRIM(l.Almacen)))";

        // With an id column, a NULL id falls back to the name lookup.
        return hayIdAlmacen ? "ISNULL(l.IdAlmacen, " + porNombre + ")" : porNombre;
    }

    public enum FuenteMeta
    {
        Ninguna = 0,
        Catalogo = 1,
        Casilla = 2,
    }
}
