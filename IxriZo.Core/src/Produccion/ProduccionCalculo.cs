namespace IxriZo.Core.Produccion;

/// <summary>
/// Cálculos puros de producción a menor escala (funciones estáticas, sin estado,
/// montos en decimal). La explosión de insumos aplica el factor de escala y las
/// pérdidas declaradas por línea, es decir, producir más trae más pérdida.
/// </summary>
public static class ProduccionCalculo
{
    /// <summary>
    /// Explota los insumos que se requieren para producir
    /// <paramref name="cantidadProducir"/> a partir de la receta de
    /// <paramref name="rendimientoBase"/> unidades. El factor de escala escala cada
    /// cantidad base y, con pérdida definida ([0,100)), se le suma la cantidad
    /// perdida: requerido = base * factorEscala / (1 - mermaPct/100). Sin
    /// redondeo.
    /// Fórmula: factorEscala = cantidadProducir / rendimientoBase.
    /// </summary>
    /// <exception cref="System.ArgumentNullException">
    /// <paramref name="receta"/> es null.
    /// </exception>
    /// <exception cref="System.ArgumentOutOfRangeException">
    /// Rendimiento base menor o igual a cero, cantidad a producir negativa o
    /// MermaPct fuera de [0,100).
    /// </exception>
    public static IReadOnlyList<InsumoRequerido> ExplotarReceta(
        IEnumerable<InsumoReceta> receta,
        decimal rendimientoBase,
        decimal cantidadProducir)
    {
        // Each line's waste is checked inside the loop, so a bad MermaPct throws only after the
        // earlier lines have been processed, and no partial list is returned.
        if (receta == null) throw new System.ArgumentNullException(nameof(receta));
        if (rendimientoBase <= 0m)
            throw new System.ArgumentOutOfRangeException(
                nameof(rendimientoBase), "El rendimiento base debe ser mayor que cero.");
        if (cantidadProducir < 0m)
            throw new System.ArgumentOutOfRangeException(
                nameof(cantidadProducir), "La cantidad a producir no puede ser negativa.");

        // Zero to produce is allowed and gives a factor of 0, so every line comes out as zero but
        // is still listed.
        var factorEscala = cantidadProducir / rendimientoBase;
        var requeridos = new List<InsumoRequerido>();
        foreach (var linea in receta)
        {
            // Waste of 100% or more is rejected because the divisor 1 - fraction would be zero or
            // negative.
            var mermaFraccion = linea.MermaPct / 100m;
            if (mermaFraccion < 0m || mermaFraccion >= 1m)
                throw new System.ArgumentOutOfRangeException(
                    nameof(receta), $"MermaPct fuera de rango [0,100) para el insumo {linea.IdArticulo}.");

            // Dividing by (1 - waste) grosses the quantity up so the usable part still covers the
            // need. Example: base 2 for a yield of 10, producing 25 gives a factor of 2.5, and
            // with 20% waste 2 * 2.5 / 0.8 = 6.25.
            var cantidad = (linea.CantidadBase * factorEscala) / (1m - mermaFraccion);
            // Repeated IdArticulo lines are not merged here and each keeps its own entry, unlike
            // ExplotarArbol.
            requeridos.Add(new InsumoRequerido(linea.IdArticulo, cantidad));
        }

        return requeridos;
    }

    /// <summary>
    /// This depth is the only cycle guard, so a cycle in the recipe tree throws after this many
    /// levels instead of recursing without end.
    /// </summary>
    private const int MaxProfundidadReceta = 32;

    /// <summary>
    /// Explota un árbol de receta (insumos + sub-recetas anidadas). Cada sub-receta
    /// aporta su cantidad escalada; los insumos repetidos se suman al consolidar.
    /// Protege contra ciclos A-&gt;B-&gt;A limitando la profundidad.
    /// </summary>
    public static IReadOnlyList<InsumoRequerido> ExplotarArbol(RecetaNodo nodo, decimal cantidadProducir)
    {
        if (nodo is null) throw new System.ArgumentNullException(nameof(nodo));
        if (cantidadProducir < 0m)
            throw new System.ArgumentOutOfRangeException(
                nameof(cantidadProducir), "La cantidad a producir no puede ser negativa.");

        // The results are keyed by IdArticulo, so the same raw material reached through several
        // branches ends up as one summed quantity.
        var acc = new Dictionary<int, decimal>();
        ExplotarNodo(nodo, cantidadProducir, acc, 0);

        var resultado = new List<InsumoRequerido>();
        foreach (var par in acc) resultado.Add(new InsumoRequerido(par.Key, par.Value));
        // The output is sorted by article id, so it is deterministic whatever order the tree is
        // walked in.
        resultado.Sort((a, b) => a.IdArticulo.CompareTo(b.IdArticulo));
        return resultado;
    }

    private static void ExplotarNodo(RecetaNodo nodo, decimal cantidad,
        Dictionary<int, decimal> acc, int profundidad)
    {
        if (nodo is null) throw new System.ArgumentNullException(nameof(nodo));
        // The root is depth 0, so a chain of at most MaxProfundidadReceta + 1 nested levels
        // succeeds.
        if (profundidad > MaxProfundidadReceta)
            throw new System.InvalidOperationException(
                "La receta tiene sub-recetas demasiado anidadas (¿ciclo?).");

        if (nodo.RendimientoBase <= 0m)
            throw new System.ArgumentOutOfRangeException(
                nameof(nodo), "El rendimiento base debe ser mayor que cero.");
        // Each sub-recipe scales against its own RendimientoBase, using the quantity its parent
        // passed down.
        var factorEscala = cantidad / nodo.RendimientoBase;

        // Null Insumos or SubRecetas lists are treated as empty rather than rejected.
        foreach (var linea in nodo.Insumos ?? System.Array.Empty<InsumoReceta>())
        {
            var merma = MermaFraccion(linea.MermaPct);
            var requerido = (linea.CantidadBase * factorEscala) / (1m - merma);
            acc[linea.IdArticulo] = acc.TryGetValue(linea.IdArticulo, out var prev) ? prev + requerido : requerido;
        }

        foreach (var sub in nodo.SubRecetas ?? System.Array.Empty<SubReceta>())
        {
            var merma = MermaFraccion(sub.MermaPct);
            // The sub-recipe quantity is grossed up by that sub-recipe's own waste before being
            // exploded, so waste compounds down the tree.
            var cantidadSub = (sub.CantidadBase * factorEscala) / (1m - merma);
            ExplotarNodo(sub.Receta, cantidadSub, acc, profundidad + 1);
        }
    }

    private static decimal MermaFraccion(decimal mermaPct)
    {
        var f = mermaPct / 100m;
        if (f < 0m || f >= 1m)
            throw new System.ArgumentOutOfRangeException(nameof(mermaPct), "MermaPct fuera de rango [0,100).");
        return f;
    }

    /// <summary>
    /// Desglosa la variación entre lo estándar y lo real de una producción en
    /// precio y en cantidad. Función pura; cada monto se redondea a cuatro decimales.
    /// PrecioDif = (PrecioEstándar - PrecioReal) * CantidadReal;
    /// CantidadDif = (CantidadEstándar - CantidadReal) * PrecioEstándar;
    /// Total = PrecioDif + CantidadDif.
    /// </summary>
    public static VarianzaCosto VariacionDetalle(
        decimal cantidadEstandar, decimal cantidadReal,
        decimal precioEstandar, decimal precioReal)
    {
        // Price variance is valued at the real quantity, and quantity variance at the standard
        // price. Example: standard 10 units at 5, real 12 units at 6, gives price -12, quantity
        // -10, total -22.
        decimal precioDif = (precioEstandar - precioReal) * cantidadReal;
        decimal cantidadDif = (cantidadEstandar - cantidadReal) * precioEstandar;
        return new VarianzaCosto(
            decimal.Round(precioDif, 4, System.MidpointRounding.AwayFromZero),
            decimal.Round(cantidadDif, 4, System.MidpointRounding.AwayFromZero),
            decimal.Round(precioDif + cantidadDif, 4, System.MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Consolida el costo de una producción: el costo total incurrido (material +
    /// mano de obra + indirectos) se reparte entre la cantidad buena producida y se
    /// resta el valor de los subproductos para obtener el costo unitario. Si la
    /// cantidad es cero el unitario se reporta cero (evita dividir entre cero).
    /// Función pura en decimal, sin redondeo.
    /// </summary>
    public static CostoProduccion CalcularCosto(decimal costoMaterial, decimal costoManoObra,
        decimal costoIndirectos, decimal cantidadProducida, decimal valorSubproductos = 0m)
    {
        // Only the three costs are range-checked; the byproduct value and the quantity are not
        // validated.
        if (costoMaterial < 0m || costoManoObra < 0m || costoIndirectos < 0m)
            throw new System.ArgumentOutOfRangeException(
                nameof(costoMaterial), "Los costos no pueden ser negativos.");

        var total = costoMaterial + costoManoObra + costoIndirectos;
        // The byproduct value reduces only the unit cost, while the reported total stays gross.
        var neto = total - valorSubproductos;
        // A zero or negative produced quantity yields a unit cost of 0 instead of a division.
        var unitario = cantidadProducida > 0m ? neto / cantidadProducida : 0m;

        return new CostoProduccion(costoMaterial, costoManoObra, costoIndirectos, total, unitario);
    }

    /// <summary>
    /// Costo de material de una producción: la suma de cantidad * costo de lo que
    /// realmente se consumió.
    /// </summary>
    public static decimal CostoMaterial(IEnumerable<ConsumoInsumo> consumos)
    {
        if (consumos is null) throw new System.ArgumentNullException(nameof(consumos));

        decimal total = 0m;
        foreach (var consumo in consumos)
            total += consumo.Cantidad * consumo.CostoUnitario;

        return decimal.Round(total, 4, System.MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Costo de mano de obra de una producción: la suma de horas * costo por hora
    /// de lo que se capturó contra la orden.
    /// </summary>
    public static decimal CostoManoObra(IEnumerable<ManoObra> manoObra)
    {
        if (manoObra is null) throw new System.ArgumentNullException(nameof(manoObra));

        decimal total = 0m;
        foreach (var operacion in manoObra)
            total += operacion.Horas * operacion.CostoHora;

        return decimal.Round(total, 4, System.MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Suma limpia de montos. Siempre redondea a cuatro decimales.
    /// </summary>
    public static decimal Sumar(IEnumerable<decimal> montos)
    {
        if (montos is null) throw new System.ArgumentNullException(nameof(montos));

        decimal total = 0m;
        foreach (var monto in montos)
            total += monto;

        return decimal.Round(total, 4, System.MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Variación de costo: la diferencia entre lo que costaba reponer lo producido
    /// (costo estándar) y lo que realmente costó (costo real). Función pura, sin
    /// redondeo: el monto se reporta con la precisión con que se calculó.
    /// </summary>
    public static decimal Variacion(decimal costoEstandar, decimal costoReal)
    {
        return costoEstandar - costoReal;
    }

    /// <summary>
    /// Rendimiento de una producción: la cantidad producida menos la planeada. Un
    /// valor positivo indica sobreproducción y uno negativo, faltante. Función
    /// pura y sin redondeo.
    /// </summary>
    public static decimal Rendimiento(decimal cantidadPlaneada, decimal cantidadProducida)
    {
        // This is the quantity difference, not a percentage.
        return cantidadProducida - cantidadPlaneada;
    }

    /// <summary>
    /// Porcentaje de merma de una producción: la fracción de lo planeado que no se
    /// recuperó, comparada con lo planeado. Si lo planeado es cero el porcentaje es
    /// cero (evita dividir entre cero).
    /// </summary>
    public static decimal MermaPorcentaje(decimal cantidadPlaneada, decimal cantidadProducida)
    {
        if (cantidadPlaneada <= 0m) return 0m;
        // Overproduction gives a negative waste percentage. Example: 100 planned and 110 produced
        // gives -10.
        return decimal.Round((cantidadPlaneada - cantidadProducida) / cantidadPlaneada * 100m, 4, System.MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Porcentaje de margen sobre precio de venta: la parte del precio que queda
    /// después de cubrir el costo unitario, comparada con el precio. Si el precio
    /// de venta es cero el margen es cero (evita dividir entre cero).
    /// </summary>
    public static decimal MargenPorcentaje(decimal precioVenta, decimal costoUnitario)
    {
        if (precioVenta <= 0m) return 0m;
        // The margin is negative when the cost exceeds the price.
        return decimal.Round((precioVenta - costoUnitario) / precioVenta * 100m, 4, System.MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Sugerencia de reposición por mínimo/máximo: cuando la existencia está bajo el
    /// mínimo se pide lo necesario para alcanzar el máximo; si no hay mínimo
    /// declarado (cero o menos) no se sugiere nada.
    /// </summary>
    public static decimal SugerenciaReposicion(decimal existencia, decimal minimo, decimal maximo)
    {
        // Stock exactly at the minimum suggests nothing.
        if (minimo <= 0m || existencia >= minimo) return 0m;
        // If the maximum is not above the minimum, the minimum is used as the target. Example:
        // minimum 10, maximum 5, stock 4 suggests 6.
        var objetivo = maximo > minimo ? maximo : minimo;
        return decimal.Round(System.Math.Max(0m, objetivo - existencia), 4, System.MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Faltante de materia prima: lo que se requiere para producir
    /// menos la existencia, sin bajar de cero.
    /// </summary>
    public static decimal Faltante(decimal requerido, decimal existencia)
    {
        return decimal.Round(System.Math.Max(0m, requerido - existencia), 4, System.MidpointRounding.AwayFromZero);
    }
    /// <summary>Acumulado de inventario en proceso por etapa de ruta (WIP).</summary>
    public readonly record struct EtapaWip(
        string Nombre,
        decimal ValorAgregado,
        decimal WipAcumulado,
        bool Completada);

    /// <summary>
    /// Valor de inventario en proceso por etapa de ruta. El material entra al
    /// inicio y se conserva; al completarse cada operación se agrega su mano
    /// de obra. El total WIP es el valor de la pieza en su punto actual.
    /// </summary>
    public static IReadOnlyList<EtapaWip> WipPorEtapa(
        decimal valorMaterial,
        IReadOnlyList<(string Operacion, decimal ValorMo, bool Completada)> operaciones)
    {
        var resultado = new List<EtapaWip>();
        if (operaciones is null) return resultado;

        decimal moAcum = 0m;
        // An operation that is not completed still reports its own labour value, but the running
        // WIP total does not include it.
        foreach (var (operacion, valorMo, completada) in operaciones)
        {
            // Only completed operations add to the running total, even if they appear after an
            // incomplete one.
            if (completada) moAcum += valorMo;
            resultado.Add(new EtapaWip(
                operacion,
                decimal.Round(valorMo, 4, System.MidpointRounding.AwayFromZero),
                decimal.Round(valorMaterial + moAcum, 4, System.MidpointRounding.AwayFromZero),
                completada));
        }
        return resultado;
    }

    /// <summary>
    /// Costo de una operación de ruta: minutos reales o estándar convertidos a
    /// horas y multiplicados por el costo/hora del recurso. Función pura.
    /// </summary>
    public static decimal CostoOperacion(decimal minutos, decimal costoHora)
        => decimal.Round(minutos / 60m * costoHora, 4, System.MidpointRounding.AwayFromZero);

    /// <summary>
    /// Consumo diario promedio sobre un periodo dado en días. Jamás divide
    /// entre cero: si días es menor o igual a 0 regresa cero.
    /// </summary>
    public static decimal ConsumoDiarioPromedio(decimal totalPeriodo, int dias)
    {
        if (dias <= 0) return 0m;
        // Six decimals are kept because this value feeds the coverage and demand calculations.
        return decimal.Round(totalPeriodo / dias, 6, System.MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Días de cobertura: existencia despejada por consumo diario. Si el consumo
    /// es cero o negativo el cálculo no procede y regresa "sin datos" como -1.
    /// </summary>
    public static decimal DiasCobertura(decimal existencia, decimal consumoDiario)
    {
        // A result of -1 means "no data" and must not be read as a day count.
        if (consumoDiario <= 0m) return -1m;
        return decimal.Round(existencia / consumoDiario, 2, System.MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Sugerencia de compra por demanda: consumo diario por el horizonte más el
    /// lead time (días negativos cuentan como cero), menos existencia y menos lo
    /// que ya viene en camino. Si el lote mínimo es mayor que cero la sugerencia
    /// se redondea hacia arriba al múltiplo siguiente de ese lote. Sin datos de
    /// consumo no hay sugerencia.
    /// </summary>
    public static decimal SugerenciaPorDemanda(decimal existencia, decimal consumoDiario,
        int diasHorizonte, int diasLeadTime, decimal enCamino = 0m, decimal loteMinimo = 0m)
    {
        if (consumoDiario <= 0m) return 0m;

        // Negative day counts are clamped separately, so a negative lead time cannot shorten the
        // horizon.
        var dias = System.Math.Max(0, diasHorizonte) + System.Math.Max(0, diasLeadTime);
        // Stock in transit is subtracted before the lot rounding. Example: consumption 3 over 7 +
        // 3 days is 30, less stock 8 and 4 in transit gives 18, which with a lot of 5 becomes 20.
        var requerido = consumoDiario * dias - existencia - enCamino;
        if (requerido <= 0m) return 0m;

        if (loteMinimo > 0m)
            requerido = System.Math.Ceiling(requerido / loteMinimo) * loteMinimo;

        return decimal.Round(requerido, 4, System.MidpointRounding.AwayFromZero);
    }
}
