namespace IxriZo.Core.Cajas;

/// <summary>
/// Lo que una caja debe ofrecer al elegir forma de pago: el catálogo filtrado por lo asignado a
/// su tienda y, si se indica, a la propia caja.
///
/// <para>Una forma sin ninguna asignación se ofrece en todas; con asignaciones, solo donde está
/// asignada. Si el filtrado dejara a la caja sin ninguna forma, se ofrecen todas.</para>
/// </summary>
public static class FormasPagoTienda
{
    /// <summary>
    /// El plan para una caja determinada.
    ///
    /// <para><paramref name="catalogo"/> es el catálogo completo, sin filtro de tienda: el
    /// recorte se mide sobre él.</para>
    /// </summary>
    public static PlanFormasTienda Filtrar(
        IEnumerable<int> catalogo,
        IEnumerable<(int IdFormaPago, int IdTienda)> asignaciones,
        int idTienda,
        Func<int, bool>? esEfectivo = null,
        IEnumerable<(int IdFormaPago, int IdCaja)>? cajasDeLaTienda = null,
        int idCaja = 0)
    {
        // Both inputs are materialized once because they are enumerated several times below.
        var forma = (catalogo ?? Enumerable.Empty<int>()).ToList();
        var filas = (asignaciones ?? Enumerable.Empty<(int IdFormaPago, int IdTienda)>()).ToList();

        // An empty catalog returns an empty list. Unlike the fallback further down, there is
        // nothing to offer.
        if (forma.Count == 0)
            return new PlanFormasTienda(
                forma,
                SeRecorto: false,
                SinEfectivo: false,
                "El catálogo no tiene formas de pago activas.");

        // Sin tienda asignada la caja no tiene de dónde tomarlas: se ofrece todo lo que hay.
        if (idTienda <= 0)
            return new PlanFormasTienda(forma, false, false,
                "Esta caja no dice de qué tienda es, así que se ofrecen todas las formas.");

        // Una forma sin ninguna fila de tienda se ofrece en todas: tratarla como «en ninguna»
        // dejaría a todas las tiendas sin ella.
        var acotadas = filas.Select(a => a.IdFormaPago).ToHashSet();
        // suyas is always a subset of acotadas. A form is hidden only when it has rows and none of
        // them are for this store.
        var suyas = filas.Where(a => a.IdTienda == idTienda).Select(a => a.IdFormaPago).ToHashSet();

        // Catalog order is kept. For example, form 3 with rows for stores 1 and 2 is shown in
        // store 2 and hidden in store 5, while form 4 with no rows is shown everywhere.
        var visibles = forma.Where(f => !acotadas.Contains(f) || suyas.Contains(f)).ToList();

        // Segundo escalón, por caja, con el mismo criterio: una forma sin filas de caja se
        // ofrece en todas las cajas de la tienda.
        var recortoCaja = false;
        // The register step runs only with a positive idCaja and rows to apply. A null or empty
        // list means no restriction by register.
        if (idCaja > 0 && cajasDeLaTienda is not null)
        {
            var listaDeCaja = cajasDeLaTienda.ToList();
            if (listaDeCaja.Count > 0)
            {
                var limitadasPorCaja = listaDeCaja.Select(p => p.IdFormaPago).ToHashSet();
                var deEstaCaja = listaDeCaja.Where(p => p.IdCaja == idCaja)
                                            .Select(p => p.IdFormaPago).ToHashSet();
                // recortoCaja only changes the wording of the message. SeRecorto is computed
                // against the full catalog.
                var antes = visibles.Count;
                visibles = visibles.Where(f => !limitadasPorCaja.Contains(f) || deEstaCaja.Contains(f)).ToList();
                recortoCaja = visibles.Count < antes;
            }
        }

        // The fallback returns the whole catalog with SeRecorto false. Only the message tells this
        // case apart from a store with no restrictions.
        if (visibles.Count == 0)
        {
            return new PlanFormasTienda(
                forma,
                SeRecorto: false,
                SinEfectivo: false,
                "La configuración por tienda y por caja dejaría a esta caja SIN una sola forma de pago, " +
                "así que se ofrecen todas. Revise las tiendas y las cajas asignadas a cada forma.");
        }

        // The comparison is against the catalog count, so it reflects both the store cut and the
        // register cut.
        var seRecorto = !visibles.Count.Equals(forma.Count);

        // El catálogo tiene alguna forma de efectivo y ninguna quedó a la vista: el cajón de
        // esta caja saldría en cero en el corte. Es mensaje y no efecto.
        bool sinEfectivo;
        // Without a predicate there is no way to tell which forms are cash, so no warning is
        // raised.
        if (esEfectivo is null)
            sinEfectivo = false;
        else
            sinEfectivo = forma.Any(esEfectivo) && !visibles.Any(esEfectivo);

        // Message precedence: no cut, then missing cash, then the plain count, with the register
        // mentioned only if it cut something.
        var nol =
            !seRecorto ? "Esta tienda ofrece todas las formas del catálogo." :
            sinEfectivo ?
                $"Se ofrecen {visibles.Count} de {forma.Count} formas. Aviso: ninguna es de EFECTIVO, " +
                "así que el corte de esta caja no tendrá qué contar en el cajón." :
                $"Se ofrecen {visibles.Count} de {forma.Count} formas, según lo asignado a esta tienda" +
                (recortoCaja ? " y a esta caja." : ".");

        return new PlanFormasTienda(visibles, seRecorto, sinEfectivo, nol);
    }

    /// <summary>
    /// El conjunto de tiendas a guardar cuando se cambia UN tic de una forma.
    ///
    /// <para>Una forma sin tiendas asignadas se ofrece en todas, así que la lista vacía cuenta
    /// como todas las tiendas existentes. Si tras el cambio quedan todas, no se guarda ninguna
    /// fila; si no queda ninguna, el cambio se rechaza.</para>
    /// </summary>
    public static CambioAsignacion TiendasAlCambiar(
        IReadOnlyCollection<int> asignadas,
        IReadOnlyCollection<int> todasLasTiendas,
        int idTienda,
        bool seOfrece)
    {
        // Ids of zero or less are discarded as non-existent stores.
        var existentes = (todasLasTiendas ?? Array.Empty<int>()).Where(t => t > 0).ToHashSet();
        var marcadas = (asignadas ?? Array.Empty<int>()).ToList();
        // An empty assignment means "all stores", matching Filtrar. Assigned ids that no longer
        // exist are dropped.
        var conjunto = marcadas.Count == 0
            ? new HashSet<int>(existentes)
            : marcadas.Where(existentes.Contains).ToHashSet();

        // An unknown or non-positive idTienda leaves the set unchanged, yet the result is still
        // saved.
        if (idTienda > 0 && existentes.Contains(idTienda))
        {
            if (seOfrece) conjunto.Add(idTienda);
            else conjunto.Remove(idTienda);
        }

        // A form with no store would be offered nowhere, but an empty row list would mean
        // everywhere, so this case is rejected instead.
        if (conjunto.Count == 0)
            return new CambioAsignacion(false, Array.Empty<int>(),
                "quedaría sin ninguna tienda que la ofrezca. Para dejar de usarla, desactívela " +
                "en Catálogos → Formas de Pago.");

        // Ticking every store is stored as no rows, which Filtrar reads as all stores.
        if (conjunto.SetEquals(existentes))
            return new CambioAsignacion(true, Array.Empty<int>(), string.Empty);

        // Sorted so the saved list does not depend on HashSet order.
        return new CambioAsignacion(true, conjunto.OrderBy(t => t).ToList(), string.Empty);
    }

    /// <summary>
    /// Las cajas a guardar para una forma, a partir de las marcadas y de las cajas leídas de
    /// <paramref name="cajasDeLaTienda"/>.
    /// </summary>
    public static CambioAsignacion CajasAlGuardar(
        IReadOnlyCollection<int> marcadas,
        IReadOnlyCollection<int> cajasDeLaTienda)
    {
        // Sin cajas en la tienda no hay nada que cambiar.
        var existentes = (cajasDeLaTienda ?? Array.Empty<int>()).Where(c => c > 0).ToHashSet();
        // Valid with empty Ids, meaning no register rows are written.
        if (existentes.Count == 0) return new CambioAsignacion(true, Array.Empty<int>(), string.Empty);

        // Unknown register ids are dropped. Unlike stores, empty marks here are rejected rather
        // than read as "all".
        var conjunto = (marcadas ?? Array.Empty<int>()).Where(existentes.Contains).ToHashSet();
        if (conjunto.Count == 0)
            return new CambioAsignacion(false, Array.Empty<int>(),
                "quedaría sin ninguna caja que la ofrezca. Marque al menos una caja, o desmarque la tienda.");

        // Igual que con las tiendas: marcar TODAS las cajas no significa acotada a todas,
        // significa ninguna fila.
        if (conjunto.SetEquals(existentes)) return new CambioAsignacion(true, Array.Empty<int>(), string.Empty);

        return new CambioAsignacion(true, conjunto.OrderBy(c => c).ToList(), string.Empty);
    }
}

/// <summary>
/// Lo que toca guardar cuando se cambia la asignación de una forma a tiendas o a cajas.
/// </summary>
/// <param name="Valido">Si el cambio se puede guardar. Con <c>false</c> no toca nada.</param>
/// <param name="Ids">
/// La lista definitiva de tiendas o cajas; vacía cuando la forma se ofrece en todas.
/// </param>
/// <param name="Motivo">Por qué no se guarda; vacío si el cambio es válido.</param>
public readonly record struct CambioAsignacion(bool Valido, IReadOnlyCollection<int> Ids, string Motivo);

/// <summary>
/// Las formas de pago que se le ofrecen a una caja, y lo que el filtrado tiene que avisar.
/// </summary>
/// <param name="Visibles">Las formas que se ofrecen.</param>
/// <param name="SeRecorto">Se ofrecen menos formas que las del catálogo.</param>
/// <param name="SinEfectivo">
/// El catálogo marca alguna forma como efectivo y ninguna de las ofrecidas lo es: el cajón de
/// esta caja saldría en cero en el corte.
/// </param>
/// <param name="Motivo">El mensaje que explica el plan.</param>
public readonly record struct PlanFormasTienda(
    IReadOnlyList<int> Visibles,
    bool SeRecorto,
    bool SinEfectivo,
    string Motivo);
