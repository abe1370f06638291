namespace IxriZo.Core.Inventario;

/// <summary>
/// Lo que quedo de explotar la receta: que se descuenta, y si la entrada 'explota' o el
/// articulo va directo como antes.
/// </summary>
public readonly struct PlanExplosion
{
    /// <summary>
    /// Consumos desencadenados por una ENTRADA (compra): los insumos reales de cada
    /// producto terminado. Vacio cuando no se exploto.
    /// </summary>
    public IReadOnlyList<ConsumoReceta> Consumos { get; }

    /// <summary>
    /// True si la entrada explota la receta y se descuentan los <see cref="Consumos"/>.
    /// False si se descuenta el articulo recibido tal cual (no tiene receta, es producto
    /// terminado o no hay nada que explotar).
    /// </summary>
    public bool Exploto { get; }

    /// <summary>
    /// Lo que paso al explotar y la persona deberia ver: componentes que no existen, un
    /// ciclo, una receta mas profunda que el tope, cantidades fuera de rango. Se anotan ahi
    /// y no se adivinan ni se frenan en silencio.
    /// </summary>
    public IReadOnlyList<string> Avisos { get; }

    /// <summary>
    /// Hubo al menos un ciclo en la definicion (p. ej. un articulo que se contiene a si
    /// mismo). El ciclo NUNCA se recorre de nuevo: se descuenta en ese nivel y se detiene.
    /// </summary>
    public bool HuboCiclo { get; }

    /// <summary>
    /// En la cadena hubo una definicion mas profunda que el recorrido. El recorrido se
    /// detiene en el tope y el descuento se queda en el nivel mas profundo al que se llego;
    /// <see cref="Avisos"/> dice donde.
    /// </summary>
    public bool PegoTopeProfundidad { get; }

    /// <summary>
    /// El recorrido alcanzo el tope de renglones visitados y lo que quedo debajo no se desconto.
    /// </summary>
    public bool PegoTopeNodos { get; }

    /// <summary>
    /// Crea una instancia de <see cref="PlanExplosion"/>.
    /// </summary>
    public PlanExplosion(
        IReadOnlyList<ConsumoReceta> consumos,
        bool exploto,
        IReadOnlyList<string> avisos,
        bool huboCiclo,
        bool pegoTopeProfundidad,
        bool pegoTopeNodos = false)
    {
        // A default-constructed struct bypasses this constructor, so Consumos and Avisos can still
        // be null there; Costear checks Consumos for that reason.
        Consumos = consumos ?? Array.Empty<ConsumoReceta>();
        Exploto = exploto;
        Avisos = avisos ?? Array.Empty<string>();
        HuboCiclo = huboCiclo;
        PegoTopeProfundidad = pegoTopeProfundidad;
        PegoTopeNodos = pegoTopeNodos;
    }
}

/// <summary>
/// Reglas de la receta: una entrada que compra un padre explota en sus componentes, y el
/// arbol se baja por la definicion ACTUAL del catalogo.
///
/// Es puro (no toca datos) para poderse probar sin base. Lo que necesita leer lo entrega
/// quien orquesta; el catalogo y las recetas se cargan UNA vez, asi que no se va una
/// consulta por renglon.
/// </summary>
public static class RecetaExplosion
{
    /// <summary>
    /// Tope de niveles del recorrido. Una receta que lo rebasa se descuenta en ese nivel
    /// y se nombra en los avisos.
    /// </summary>
    public const int ProfundidadMaxima = 64;

    /// <summary>
    /// Tope del recorrido, en renglones visitados. La profundidad sola no acota el trabajo:
    /// una receta ramificada visita anchura^profundidad nodos, y este presupuesto es el que
    /// la frena.
    /// </summary>
    public const int TopeNodos = 20000;

    /// <summary>
    /// Decimales de las cantidades que se descuentan. Un consumo positivo menor que la
    /// minima unidad representable se descuenta en esa unidad en vez de quedar en cero.
    /// </summary>
    public const int DecimalesCantidad = 4;

    /// <summary>
    /// Explota lo que una entrada compro en sus componentes crudos.
    ///
    /// La cantidad se multiplica descendiendo por la receta, paso por el factor del
    /// componente: sin el factor el inventario queda mal aunque la matematica cierre.
    ///
    /// Una cantidad no positiva no se explota. Una hoja que NO es insumo se descuenta A
    /// ESA PROFUNDIDAD y se nombra: un componente desconocido, un producto terminado, un
    /// ciclo o el tope de profundidad.
    /// </summary>
    public static PlanExplosion Explotar(
        int idArticulo,
        decimal cantidad,
        IReadOnlyDictionary<int, ArticuloReceta> catalogo,
        IReadOnlyDictionary<int, IReadOnlyList<ComponenteReceta>> componentes)
    {
        List<string> avisos = new List<string>();

        // Without the catalog or the recipes nothing can be checked, so the result says it did not
        // explode and the caller charges the article as it is.
        if (catalogo is null || componentes is null)
            return new PlanExplosion(Array.Empty<ConsumoReceta>(), false,
                new[] { "No se recibió el catálogo de artículos ni las recetas." }, false, false);

        if (cantidad <= 0m)
            return new PlanExplosion(Array.Empty<ConsumoReceta>(), false,
                new[] { $"Cantidad {cantidad} no positiva: no hay nada que explotar." }, false, false);

        // Exploto is false here, so the caller charges the article received as it is; no warning
        // is added, because a missing recipe is the normal case.
        if (!TieneReceta(idArticulo, catalogo, componentes))
            return new PlanExplosion(Array.Empty<ConsumoReceta>(), false, avisos, false, false);

        // Una entrada de producto TERMINADO NO explota, aunque el artículo tenga
        // receta: se descuenta su propio artículo.
        if (catalogo.TryGetValue(idArticulo, out ArticuloReceta receta) && receta.EsProductoTerminado)
            return new PlanExplosion(Array.Empty<ConsumoReceta>(), false, avisos, false, false);

        Dictionary<int, decimal> acumulado = new Dictionary<int, decimal>();
        Dictionary<int, int> profundidad = new Dictionary<int, int>();
        Dictionary<int, MotivoHoja> motivoHoja = new Dictionary<int, MotivoHoja>();
        bool huboCiclo = false;
        bool pegoTope = false;
        bool pegoNodos = false;
        int visitas = 0;

        // The root starts in the ancestor set, so a component that points back to the article
        // bought is caught as a cycle on the first level instead of expanding again.
        Bajar(idArticulo, cantidad, 0, new HashSet<int>() { idArticulo }, catalogo, componentes,
            acumulado, profundidad, motivoHoja, avisos, ref huboCiclo, ref pegoTope,
            ref pegoNodos, ref visitas);

        List<ConsumoReceta> consumos = new List<ConsumoReceta>(acumulado.Count);
        List<int> orden = new List<int>(acumulado.Keys);
        orden.Sort();   // determinista: la bitacora sale igual en cada corrida

        foreach (int id in orden)
        {
            decimal cruda = acumulado[id];
            // Rounding happens once, on the accumulated total, not on each path, so small amounts
            // from many branches are not lost one by one.
            decimal neta = Math.Round(cruda, DecimalesCantidad, MidpointRounding.AwayFromZero);

            // Un consumo positivo que al redondear queda en cero se conserva en la minima
            // unidad representable y se nombra; uno no positivo se omite.
            if (neta <= 0m)
            {
                if (cruda > 0m)
                {
                    // With DecimalesCantidad = 4 this minimum is 0.0001; a raw 0.00003 is charged
                    // as 0.0001 instead of 0.
                    decimal minimo = MinimoRepresentable();
                    neta = minimo;
                    avisos.Add(
                        $"El artículo {id} consume {cruda} — por debajo de la precisión de " +
                        $"la columna. Se descuenta {minimo} para no dejarlo en cero.");
                }
                else
                {
                    avisos.Add($"El artículo {id} quedó con consumo {cruda}: se omite.");
                    continue;
                }
            }

            consumos.Add(new ConsumoReceta(
                id,
                neta,
                profundidad.TryGetValue(id, out int nivel) ? nivel : 1,
                motivoHoja.TryGetValue(id, out MotivoHoja motivo) ? motivo : MotivoHoja.Insumo));
        }

        return new PlanExplosion(consumos, true, avisos, huboCiclo, pegoTope, pegoNodos);
    }

    /// <summary>
    /// Si el artículo dado tiene una receta con renglones y el catálogo lo declara como
    /// producto compuesto.
    /// </summary>
    public static bool TieneReceta(
        int idArticulo,
        IReadOnlyDictionary<int, ArticuloReceta> catalogo,
        IReadOnlyDictionary<int, IReadOnlyList<ComponenteReceta>> componentes)
    {
        if (catalogo is null || componentes is null)
            return false;

        // Components alone are not enough: the catalog must also mark the article as compound,
        // otherwise the recipe rows are ignored.
        if (!catalogo.TryGetValue(idArticulo, out ArticuloReceta producto) || !producto.EsCompuesto)
            return false;

        return componentes.TryGetValue(idArticulo, out IReadOnlyList<ComponenteReceta> hijos)
               && hijos is not null && hijos.Count > 0;
    }

    private static void Bajar(
        int idPadre,
        decimal cantidadPadre,
        int profundidad,
        HashSet<int> ancestros,
        IReadOnlyDictionary<int, ArticuloReceta> catalogo,
        IReadOnlyDictionary<int, IReadOnlyList<ComponenteReceta>> componentes,
        Dictionary<int, decimal> acumulado,
        Dictionary<int, int> profundidadMin,
        Dictionary<int, MotivoHoja> motivo,
        List<string> avisos,
        ref bool huboCiclo,
        ref bool pegoTope,
        ref bool pegoNodos,
        ref int visitas)
    {
        if (!componentes.TryGetValue(idPadre, out IReadOnlyList<ComponenteReceta> hijos) || hijos is null)
            return;

        int nivel = profundidad + 1;

        foreach (ComponenteReceta hijo in hijos)
        {
            int id = hijo.IdArticuloComponente;
            // Ids that are not positive are skipped before the node budget, so they neither count
            // as visits nor leave a warning.
            if (id <= 0)
                continue;

            // Tope de trabajo. Va ANTES de descender, para no seguir construyendo nodos
            // una vez reventado el presupuesto, y se reporta UNA vez. Lo que queda debajo
            // no se descuenta y el aviso lo dice.
            if (visitas >= TopeNodos)
            {
                if (!pegoNodos)
                {
                    pegoNodos = true;
                    avisos.Add(string.Concat($"La receta de {idPadre} pasa de {TopeNodos} renglones al ",
                                             "explotarla: se detuvo ahi. Revise como esta capturada; ",
                                             "lo que quedo por debajo NO se desconto."));
                }
                return;
            }
            visitas++;

            // Cantidad no positiva no baja la rama (descenderla la multiplicaria por cero o
            // por negativos encadenados) pero se nombra.
            if (hijo.Cantidad <= 0m)
            {
                avisos.Add($"La receta de {idPadre} pide {hijo.Cantidad} de {id}: no consume nada.");
                continue;
            }

            // Se baja por la DEFINICION ACTUAL del catalogo.
            bool conocido = catalogo.TryGetValue(id, out ArticuloReceta det);
            // An unknown component has no factor in the catalog, so 1 is used and it is charged in
            // the recipe's own units.
            decimal factor = conocido ? det.Factor : 1m;
            // Quantities multiply down the chain: buying 2 of a parent whose recipe asks 3 of a
            // child with factor 0.5 consumes 2 * 3 * 0.5 = 3 of the child, and that 3 is the
            // parent quantity for the next level.
            decimal cantidad = cantidadPadre * hijo.Cantidad * factor;

            if (!conocido)
            {
                Acumular(id, cantidad, nivel, MotivoHoja.Desconocido, acumulado, profundidadMin, motivo);
                avisos.Add($"El componente {id} (de {idPadre}) no está en el catálogo: " +
                           "se descuenta tal cual, sin explotar.");
                continue;
            }

            if (ancestros.Contains(id))
            {
                huboCiclo = true;
                Acumular(id, cantidad, nivel, MotivoHoja.Ciclo, acumulado, profundidadMin, motivo);
                avisos.Add($"Ciclo en la receta: {id} se contiene a sí mismo por debajo de " +
                           $"{idPadre}. Se detiene ahí para no quedarse dando vueltas.");
                continue;
            }

            if (det.EsProductoTerminado)
            {
                Acumular(id, cantidad, nivel, MotivoHoja.ProductoTerminado, acumulado, profundidadMin, motivo);
                continue;
            }

            if (!TieneReceta(id, catalogo, componentes))
            {
                Acumular(id, cantidad, nivel, MotivoHoja.Insumo, acumulado, profundidadMin, motivo);
                continue;
            }

            // The depth check runs only for components that still have a recipe, so a plain input
            // is always accumulated, even at the maximum level.
            if (nivel >= ProfundidadMaxima)
            {
                pegoTope = true;
                // Se descuenta A ESTE NIVEL y se reporta; el aviso lo nombra.
                Acumular(id, cantidad, nivel, MotivoHoja.TopeProfundidad, acumulado, profundidadMin, motivo);
                avisos.Add(string.Concat($"La receta de {id} pasa de {ProfundidadMaxima} niveles: se ",
                           "descuenta el artículo sin seguir bajando. Revise cómo está capturada."));
                continue;
            }

            // The id is added before recursing and removed after, so the set holds only the
            // current path; a component reached again through a sibling branch is a repeat, not a
            // cycle, and it is expanded again.
            ancestros.Add(id);
            Bajar(id, cantidad, nivel, ancestros, catalogo, componentes, acumulado, profundidadMin,
                  motivo, avisos, ref huboCiclo, ref pegoTope, ref pegoNodos, ref visitas);
            ancestros.Remove(id);
        }
    }

    private static void Acumular(
        int id,
        decimal cantidad,
        int nivel,
        MotivoHoja m,
        Dictionary<int, decimal> acumulado,
        Dictionary<int, int> profundidadMin,
        Dictionary<int, MotivoHoja> motivo)
    {
        // The same component reached from several parents adds up into one line, so each id gets
        // one consumption entry.
        acumulado[id] = acumulado.TryGetValue(id, out decimal actual) ? actual + cantidad : cantidad;

        // The level kept is the shallowest one at which the id appeared, even when its quantity
        // also came from deeper paths.
        if (!profundidadMin.TryGetValue(id, out int minima) || nivel < minima)
            profundidadMin[id] = nivel;

        // A non-insumo reason (unknown, cycle, finished product, depth cap) overwrites any earlier
        // reason and is never replaced by Insumo later, so the flagged cause survives when the
        // same id is reached by several paths.
        if (!motivo.ContainsKey(id) || m != MotivoHoja.Insumo)
            motivo[id] = m;
    }

    private static decimal MinimoRepresentable()
    {
        decimal unidad = 1m;
        for (int i = 0; i < DecimalesCantidad; i++)
            unidad /= 10m;
        return unidad;
    }

    /// <summary>
    /// Valor de una explosion a precio de COSTO. Los componentes sin costo unitario
    /// positivo no suman y salen en la lista de los que no tienen historial.
    /// </summary>
    public static (decimal valor, IReadOnlyList<int> sinHistorial) Costear(
        PlanExplosion plan,
        IReadOnlyDictionary<int, decimal> costoUnitario)
    {
        decimal total = 0m;
        List<int> sinHistorial = new List<int>();

        if (plan.Consumos is null || costoUnitario is null)
            return (0m, sinHistorial);

        foreach (ConsumoReceta c in plan.Consumos)
        {
            // A cost of zero or below is treated the same as a missing cost: it adds nothing and
            // the id is listed, so the total can come out lower than the real value.
            if (costoUnitario.TryGetValue(c.IdArticulo, out decimal costo) && costo > 0m)
                total += c.Cantidad * costo;
            else
                sinHistorial.Add(c.IdArticulo);
        }

        // The total is rounded to 6 decimals only at the end; each line's quantity is already
        // rounded to 4.
        return (Math.Round(total, 6, MidpointRounding.AwayFromZero), sinHistorial);
    }
}
