using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Restaurante;

/// <summary>
/// Un grupo de modificadores que SÍ aplica a un artículo, con el origen por el que aplica
/// (propio del artículo o heredado de su categoría).
/// </summary>
public readonly struct ModificadorAplicable
{
    public ModificadorAplicable(int idModificador, OrigenModificador origen)
    {
        IdModificador = idModificador;
        Origen = origen;
    }

    public int IdModificador { get; }

    public OrigenModificador Origen { get; }
}

/// <summary>
/// La UNIÓN de los grupos de modificadores que aplican a un artículo: los de su categoría
/// y los propios. Se lista por GRUPO, porque la excepción es por grupo.
/// </summary>
public static class ModificadorResolucion
{
    /// <param name="porArticulo">Grupos que el artículo trae suyos.</param>
    /// <param name="porCategoria">Grupos de su categoria.</param>
    /// <param name="desactivados">Grupos a los que el artículo les apagó la herencia.</param>
    /// <param name="excluidosDelArticulo">
    /// Grupos que la <b>categoria</b> le presta pero que el artículo excluye solo para sí.
    /// Un grupo EXPLÍCITO del propio artículo prevalece.
    /// </param>
    public static IReadOnlyList<ModificadorAplicable> Resolver(
        IReadOnlyList<int> porArticulo,
        IReadOnlyList<int> porCategoria,
        IReadOnlyCollection<int>? desactivados = null,
        IReadOnlyCollection<int>? excluidosDelArticulo = null)
    {
        // Se acumula por id para que un grupo prestado dos veces —por la categoria y por
        // el articulo, que trae uno propio encima— salga una sola vez.
        // SortedDictionary: el orden es determinista por id de grupo.
        var porId = new SortedDictionary<int, OrigenModificador>();

        // Category groups are loaded first, so a group the item also lists is overwritten with
        // origin Articulo. Exclusions filter only category groups, so an item's explicit group
        // survives its own exclusion.
        if (porCategoria != null)
        {
            foreach (var id in porCategoria)
            {
                if (id > 0 && (excluidosDelArticulo == null || !excluidosDelArticulo.Contains(id)))
                {
                    porId[id] = OrigenModificador.Categoria;
                }
            }
        }

        if (porArticulo != null)
        {
            foreach (var id in porArticulo)
            {
                // Ids of 0 or less are dropped from both sources.
                if (id > 0)
                {
                    porId[id] = OrigenModificador.Articulo;
                }
            }
        }

        var lista = new List<ModificadorAplicable>(porId.Count);
        foreach (var kv in porId)
        {
            // Disabled groups are removed last, whatever their origin, including the item's own.
            // Example: category {2,5}, item {5,7}, excluded {2}, disabled {7} gives only [5
            // Articulo].
            if (desactivados == null || !desactivados.Contains(kv.Key))
            {
                lista.Add(new ModificadorAplicable(kv.Key, kv.Value));
            }
        }

        return lista;
    }
}
