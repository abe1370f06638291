/*
 * Works out which price list and level a client is charged under, decides whether a save must be
 * written, and builds the change text. Resolver ranks the client record's list above the
 * assignment's list. DespuesDeGuardar writes the same list and level into both slots.
 * CambiaLoQueSeCobra compares an earlier Resolver result against that post-save result.
 */
namespace IxriZo.Core.Clientes;

public static class ListaNivelCliente
{
    public const int NivelNormal = 1;

    /// <summary>
    /// A record list wins whenever it is non-null, even zero. An assignment list counts only when
    /// above zero. Example: record list null, record level 1, assignment list 5, assignment level 3
    /// gives list 5, level 3, origin Asignacion.
    /// </summary>
    public static ListaNivelResuelto Resolver(
        int? listaFicha, int? nivelFicha, int? listaAsignacion, int? nivelAsignacion)
    {
        // Levels of 1 or lower count as unset, so a record level of 1 does not hide a higher
        // assignment level.
        int? nivelReal = (nivelFicha is > NivelNormal) ? nivelFicha : null;

        if (listaFicha is not null)
            return new ListaNivelResuelto(listaFicha, nivelReal ?? NivelNormal, OrigenListaCliente.Ficha);

        if (listaAsignacion is > 0)
            return new ListaNivelResuelto(listaAsignacion,
                nivelReal ?? ((nivelAsignacion is > NivelNormal) ? nivelAsignacion : null) ?? NivelNormal,
                OrigenListaCliente.Asignacion);

        return new ListaNivelResuelto(null, nivelReal ?? NivelNormal, OrigenListaCliente.SinLista);
    }

    public static int NormalizarNivel(int nivel) => nivel < NivelNormal ? NivelNormal : nivel;

    /// <summary>
    /// Returns true only if a slot differs. When the new list is null, the assignment slot must
    /// also be null and its level is not compared.
    /// </summary>
    public static bool NecesitaEscribir(EstadoListaCliente? guardado, int? listaNueva, int nivelNuevo)
    {
        if (guardado is null) return true;
        int n = NormalizarNivel(nivelNuevo);
        bool fichaIgual = guardado.ListaFicha == listaNueva
                          && NormalizarNivel(guardado.NivelFicha ?? NivelNormal) == n;
        bool asignIgual = listaNueva is null
            ? guardado.ListaAsignacionGuardada is null
            : (guardado.ListaAsignacionGuardada == listaNueva
               && NormalizarNivel(guardado.NivelAsignacionGuardada ?? NivelNormal) == n);
        return !(fichaIgual && asignIgual);
    }

    public static ListaNivelResuelto DespuesDeGuardar(int? listaNueva, int nivelNuevo)
    {
        int n = NormalizarNivel(nivelNuevo);
        // The same list and level go to both slots, so the record branch of Resolver decides the
        // result.
        return Resolver(listaNueva, n, listaNueva, n);
    }

    public static bool CambiaLoQueSeCobra(ListaNivelResuelto antes, int? listaNueva, int nivelNuevo)
    {
        var despues = DespuesDeGuardar(listaNueva, nivelNuevo);
        return antes.IdLista != despues.IdLista || antes.Nivel != despues.Nivel;
    }

    public static string Detalle(string nombreListaAntes, int nivelAntes,
                                 string nombreListaDespues, int nivelDespues, bool esAlta)
    {
        if (esAlta)
            return $"Alta del cliente: lista {NombreDe(nombreListaDespues)}, nivel {Niv(nivelDespues)}.";
        return $"Lista: {NombreDe(nombreListaAntes)} → {NombreDe(nombreListaDespues)}" +
               $" · Nivel: {Niv(nivelAntes)} → {Niv(nivelDespues)}";
    }

    /// <summary>
    /// Blank or whitespace names show as "(sin lista)". Other names are trimmed and put in
    /// guillemets.
    /// </summary>
    internal static string NombreDe(string? nombre)
        => string.IsNullOrWhiteSpace(nombre) ? "(sin lista)" : "«" + nombre.Trim() + "»";

    internal static string Niv(int n)
        => NormalizarNivel(n).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
