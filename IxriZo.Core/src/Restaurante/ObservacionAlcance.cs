namespace IxriZo.Core.Restaurante;

/// <summary>Liga de una frase con un plano de producto (articulo / categoria / familia / subfamilia).</summary>
public readonly struct LigaObservacion
{
    /// <summary>Frase a la que aplica la liga.</summary>
    public int IdObservacion { get; }

    /// <summary>Plano de producto de la liga.</summary>
    public AmbitoObservacion Ambito { get; }

    /// <summary>El id del plano; 0 o menos = liga que no casa con nada.</summary>
    public int IdReferencia { get; }

    /// <summary>La liga NIEGA la frase para los productos que casan.</summary>
    public bool Excluir { get; }

    public LigaObservacion(int idObservacion, AmbitoObservacion ambito, int idReferencia, bool excluir)
    {
        IdObservacion = idObservacion;
        Ambito = ambito;
        IdReferencia = idReferencia;
        Excluir = excluir;
    }
}

/// <summary>El articulo en venta con los id de sus planos.</summary>
public readonly struct ArticuloObservable
{
    public int IdArticulo { get; }
    public int IdCategoria { get; }
    public int IdFamilia { get; }
    public int IdSubfamilia { get; }

    public ArticuloObservable(int idArticulo, int idCategoria, int idFamilia, int idSubfamilia)
    {
        IdArticulo = idArticulo;
        IdCategoria = idCategoria;
        IdFamilia = idFamilia;
        IdSubfamilia = idSubfamilia;
    }
}

/// <summary>Regla pura de a cuales productos les aplica cada frase.
/// <para>Sin ligas = aplica sin importar el producto. Con ligas:</para>
/// <list type="bullet">
///   <item>una afirmacion en ARTICULO que casa gana y aplica;</item>
///   <item>si no, una exclusion que casa oculta la frase;</item>
///   <item>si no, con afirmaciones aplica solo si alguna casa; sin afirmaciones, aplica.</item>
/// </list>
/// Una liga con id de referencia 0 o menos no casa con nada.</summary>
public static class ObservacionAlcance
{
    /// <summary>¿Aplica la frase con estas ligas a este producto?</summary>
    public static bool Aplica(System.Collections.Generic.IReadOnlyList<LigaObservacion> ligasDeLaFrase, ArticuloObservable articulo)
    {
        // A null list is treated like an empty one: the phrase applies to every product.
        if (ligasDeLaFrase is null || ligasDeLaFrase.Count == 0) return true;

        bool hayMenu = false, corroMenu = false, negoMenu = false, hayEspecifica = false;
        foreach (var liga in ligasDeLaFrase)
        {
            // A liga that doesn't match only still counts toward hayMenu if it's an affirmation,
            // which makes unmatched affirmations restrict the phrase.
            var casa = Casa(liga, articulo);
            if (liga.Excluir)
            { if (casa) negoMenu = true; }
            else
            {
                // Any affirmation, matched or not, turns the phrase into "only where some
                // affirmation matches".
                hayMenu = true; // afirmacion
                if (casa)
                {
                    corroMenu = true;
                    if (liga.Ambito == AmbitoObservacion.Articulo) hayEspecifica = true;
                }
            }
        }

        // Order matters: an Articulo affirmation beats any matching exclusion, and an exclusion
        // beats category, family or subfamily affirmations. E.g. affirm family 3 plus exclude
        // article 10 hides the phrase for article 10 of family 3.
        if (hayEspecifica) return true;   // la liga en ese producto ganadora: afirma y aplica
        if (negoMenu) return false;       // una negacion que casa manda
        if (hayMenu) return corroMenu;    // aplica si alguna afirmacion casa
        return true;                      // sin afirmaciones ni negacion que case: aplica
    }

    /// <summary>Filtra las frases que aplican a este producto, buscando las ligas por el id de cada frase; los textos repetidos (sin
    /// distinguir mayusculas) salen una sola vez. Una frase sin ligas cargadas aplica.</summary>
    public static System.Collections.Generic.List<string> Filtrar(System.Collections.Generic.IReadOnlyList<(int Id, string Texto)> frases,
        System.Collections.Generic.IReadOnlyDictionary<int, System.Collections.Generic.IReadOnlyList<LigaObservacion>> ligasPorFrase,
        ArticuloObservable articulo)
    {
        var resultado = new System.Collections.Generic.List<string>();
        if (frases is null) return resultado;
        var unicos = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var (id, texto) in frases)
        {
            System.Collections.Generic.IReadOnlyList<LigaObservacion>? ligas = null;
            // A missing dictionary or a phrase id with no entry leaves ligas null, which Aplica
            // treats as "applies".
            ligasPorFrase?.TryGetValue(id, out ligas);
            // Dedup runs only on phrases that apply, so an excluded duplicate doesn't block a
            // later applying one with the same text ignoring case; the first spelling seen is
            // kept.
            if (Aplica(ligas!, articulo) && unicos.Add(texto)) resultado.Add(texto);
        }
        return resultado;
    }

    /// <summary>
    /// Both sides must be positive, so a product with id 0 in some plane never matches a liga on
    /// that plane.
    /// </summary>
    private static bool Casa(LigaObservacion liga, ArticuloObservable a) => liga.IdReferencia > 0 && liga.Ambito switch
    {
        AmbitoObservacion.Articulo => a.IdArticulo > 0 && a.IdArticulo == liga.IdReferencia,
        AmbitoObservacion.Categoria => a.IdCategoria > 0 && a.IdCategoria == liga.IdReferencia,
        AmbitoObservacion.Familia => a.IdFamilia > 0 && a.IdFamilia == liga.IdReferencia,
        AmbitoObservacion.Subfamilia => a.IdSubfamilia > 0 && a.IdSubfamilia == liga.IdReferencia,
        _ => false,
    };

    /// <summary>¿Es obligatoria la frase para este producto? Solo cuentan las reglas que CASAN: una afirmacion en ARTICULO gana; si no,
    /// una exclusion la deja sin exigir; si no, exige si alguna afirmacion casa.</summary>
    public static bool Exige(System.Collections.Generic.IReadOnlyList<LigaObservacion> reglas, ArticuloObservable articulo)
    {
        // Unlike Aplica, no rules means not required.
        if (reglas is null || reglas.Count == 0) return false;
        bool exige = false, niega = false, especifica = false;
        foreach (var r in reglas)
        {
            // Unmatched affirmations are ignored here, whereas Aplica uses them to restrict where
            // the phrase shows.
            if (!Casa(r, articulo)) continue;
            if (r.Excluir) niega = true; else { exige = true; if (r.Ambito == AmbitoObservacion.Articulo) especifica = true; }
        }
        if (especifica) return true;
        if (niega) return false;
        return exige;
    }
}
