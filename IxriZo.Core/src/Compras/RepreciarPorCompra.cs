namespace IxriZo.Core.Compras;

/// <summary>
/// Repreciado de salida por margen conservado cuando el costo cambia.
/// </summary>
/// <remarks>
/// <para>Decide el precio de salida que un artículo debe llevar en indirecta después de una compra.
/// Conserva el margen que ya tenía sobre el costo y lo reproyecta sobre el costo nuevo, respetando
/// el margen mínimo configurado.</para>
/// <para><b>Conservar el margen, no el precio.</b> La base es el precio vigente en
/// indirecta (<c>COSTOIND.PrecioBase</c>): lo que ya tenía fijo, sin IVA.</para>
/// <para>Una baja de costo también se reprecia y queda marcada en <see cref="PropuestaPrecio.EsBaja"/>.
/// Esta clase es de dominio puro, sin E/S ni estado: recibe números y devuelve un veredicto;
/// el porqué queda en <see cref="PropuestaPrecio.Motivo"/>.</para>
/// </remarks>
public static class RepreciarPorCompra
{
    /// <summary>Decimales a los que se redondea el precio que se propone.</summary>
    public const int Decimales = 2;

    /// <summary>
    /// Margen real del precio sobre el costo, en porcentaje, redondeando a cuatro
    /// decimales. <c>0</c> cuando el costo no es positivo.
    /// </summary>
    public static decimal Margen(decimal precioBase, decimal costo)
    {
        // Margin over cost, not over price: base 120 on cost 100 gives 20.0000.
        if (costo <= 0m) return 0m;
        return Math.Round((precioBase - costo) / costo * 100m, 4, MidpointRounding.AwayFromZero);
    }

    /// <param name="costoAnterior">Costo con el que el artículo estaba valuado antes de la compra (<c>Existencia.CostoCom</c>).</param>
    /// <param name="costoNuevo">Costo del que deja la compra (<c>COSTOS.PrecioCom</c>).</param>
    /// <param name="precioBaseVigente">Precio de salida con el que va indirecto ahora (<c>COSTOIND.PrecioBase</c>); el margen que se conserva se mide contra este precio.</param>
    /// <param name="margenMinimoPct">Margen mínimo que no debe perderse, en porcentaje (p. ej. 2.5). Si el producto de conservar el margen cae por debajo, se sube el precio hasta el piso.</param>
    /// <param name="redondear">Redondeo de salida del precio propuesto (<c>Utils.RedondearDinero</c>, p. ej. a múltiplos de 0.50). <c>null</c> para decimales a secas.</param>
    /// <param name="decimales">
    /// Decimales del redondeo: todo el precio propuesto queda a esta precisión y el piso se
    /// redondea hacia arriba a la misma. Acotado de 0 a 6.
    /// </param>
    public static PropuestaPrecio Calcular(
        decimal costoAnterior, decimal costoNuevo, decimal precioBaseVigente,
        decimal margenMinimoPct = 0m,
        Func<decimal, decimal>? redondear = null,
        int decimales = Decimales)
    {
        // Precision clamped to 0..6 so the ceiling factor in RedondearArribaA stays small.
        var dec = decimales < 0 ? 0 : decimales > 6 ? 6 : decimales;
        decimal AlDecimal(decimal v) => Math.Round(v, dec, MidpointRounding.AwayFromZero);

        // Hacia arriba a la precisión de la moneda: un piso recortado (3.9995 → 3.99) pondría
        // el precio por debajo del costo, que es justo lo que el piso debe impedir.
        decimal AlDecimalArriba(decimal v) => RedondearArribaA(v, dec);

        // Each early exit returns price 0 and names why; callers check the verdict before using
        // the price.
        if (costoNuevo <= 0m)
            return Nada(VeredictoRepreciar.SinMargenPrevio, 0m,
                "Esta compra no dejó costo para este artículo.");

        if (costoAnterior <= 0m || precioBaseVigente <= 0m)
            return Nada(VeredictoRepreciar.SinMargenPrevio, 0m,
                "No hay con qué saber qué margen tenía: falta el costo anterior o el precio vigente.");

        // Past the previous checks both cost and price are positive, so the margin is well
        // defined.
        var margenAnterior = Margen(precioBaseVigente, costoAnterior);
        if (margenAnterior <= 0m)
            return Nada(VeredictoRepreciar.MargenNoPositivo, margenAnterior,
                "Se vendía a costo o por debajo ({0}). Repreciar no lo arregla: revise el precio de este artículo a mano.");

        // Exact decimal equality; a change of any size, even 0.0001, is repriced.
        if (costoNuevo == costoAnterior)
            return Nada(VeredictoRepreciar.CostoNoSeMovio, margenAnterior,
                "El costo no se movió: el precio se queda como está.");

        // Una baja de costo SÍ recalcula: el margen vigente sobre el costo viejo ya no existe
        // y conservarlo dejaría el precio armado sobre un costo que ya no compra el artículo.
        // Sólo se declara el signo y el motivo lo aclara.
        var costoBajo = costoNuevo < costoAnterior;

        // Costo × (1 + margen): exactamente el margen porcentual que tenía, sobre el costo nuevo.
        // El punto de partida es el porcentaje vigente, no un multiplicador guardado: repetir la
        // operación con el mismo costo siempre da el mismo precio.
        var propuesto = costoNuevo * (1m + margenAnterior / 100m);
        // The caller's rounding runs first and its result is then cut to dec decimals, so a
        // rounding that returns more decimals is still trimmed.
        propuesto = redondear != null ? AlDecimal(redondear(propuesto)) : AlDecimal(propuesto);

        var subido = false;

        // Nunca bajo el costo, y nunca bajo el margen mínimo.
        if (propuesto < costoNuevo)
        {
            // The caller's rounding can go below cost; the floor goes up to cost. Cost 3.9995 at 2
            // decimals gives 4.00.
            propuesto = AlDecimalArriba(costoNuevo);
            subido = true;
        }

        // Checked after the cost floor, so a minimum margin always wins over a price that only
        // equals cost.
        if (margenMinimoPct > 0m && Margen(propuesto, costoNuevo) < margenMinimoPct)
        {
            // Cost 100 with minimum 2.5 gives floor 102.50; rounding up keeps the measured margin
            // at or above the minimum.
            propuesto = AlDecimalArriba(costoNuevo * (1m + margenMinimoPct / 100m));
            subido = true;
        }

        // Measured on the final price, so it reflects every rounding and floor applied above.
        var margenNuevo = Margen(propuesto, costoNuevo);

        // Compared with the current price rounded the same way, so 6.254 against a proposal of
        // 6.25 counts as no change.
        if (propuesto == AlDecimal(precioBaseVigente))
            return new PropuestaPrecio(VeredictoRepreciar.SinCambio, propuesto,
                margenAnterior, margenNuevo, subido, "El precio propuesto es el que ya tiene.",
                costoBajo);

        // {0} and {1} are filled later with the old and new margin as text over the base chosen in
        // MotivoEn.
        var motivoBase = costoBajo
            ? "El costo BAJÓ. "
            : string.Empty;
        var plantilla = subido
            ? motivoBase + "Conservar el margen que tenía ({0}) dejaba el precio bajo el mínimo; se subió al piso ({1})."
            : motivoBase + "Conserva el margen que tenía ({0}), ahora con el costo nuevo.";

        return new PropuestaPrecio(VeredictoRepreciar.Proponer, propuesto,
            margenAnterior, margenNuevo, subido, plantilla, costoBajo);
    }

    /// <summary>
    /// <see cref="Calcular"/>, pero con el redondeo aplicado al precio neto, que es el que se
    /// cobra, y no a la base.
    /// </summary>
    /// <param name="margenMinimoPct">Margen mínimo respetado, en porcentaje.</param>
    public static SugerenciaNeta SugerirNeto(
        decimal costoAnterior, decimal costoNuevo, decimal precioBaseVigente,
        decimal margenMinimoPct,
        Func<decimal, decimal> netoDesdeBase, Func<decimal, decimal> baseDesdeNeto,
        Func<decimal, decimal>? redondearNeto = null)
    {
        // El redondeo a la moneda va sobre el NETO, que es lo que se paga; redondearlo sobre
        // la base y reconvertir da un decimal distinto.
        var red = redondearNeto ?? (n => Math.Round(n, 2, MidpointRounding.AwayFromZero));

        // Four decimals so the base that comes back from a rounded net is not cut to cents before
        // being turned back into a net.
        var p = Calcular(costoAnterior, costoNuevo, precioBaseVigente, margenMinimoPct,
            b => baseDesdeNeto(red(netoDesdeBase(b))), decimales: 4);

        // No price to suggest: net and margin are 0, and HaySugerido is false.
        if ((p.Veredicto != VeredictoRepreciar.Proponer &&
             p.Veredicto != VeredictoRepreciar.SinCambio)
            || p.PrecioPropuesto <= 0)
            return new SugerenciaNeta(p, 0m, 0m);

        // Rounded to cents: the net is what gets charged.
        var neto = Math.Round(netoDesdeBase(p.PrecioPropuesto), 2, MidpointRounding.AwayFromZero);

        // Si el precio se subió al piso y la base reconvertida del neto queda por debajo de
        // la propuesta, se sube un centavo en el neto.
        if (p.SubidoAlPiso && baseDesdeNeto(neto) < p.PrecioPropuesto)
            neto += 0.01m;

        // The real margin is measured on the base rebuilt from the final net, not on the proposed
        // base.
        return new SugerenciaNeta(p, neto, Margen(baseDesdeNeto(neto), costoNuevo));
    }

    /// <summary>
    /// <see cref="SugerirNeto(decimal, decimal, decimal, decimal, Func{decimal, decimal}, Func{decimal, decimal}, Func{decimal, decimal})"/>
    /// sobre un <see cref="ConversionNeto"/> ya armado.
    /// </summary>
    public static SugerenciaNeta SugerirNeto(
        decimal costoAnterior, decimal costoNuevo, decimal precioBaseVigente,
        decimal margenMinimoPct,
        ConversionNeto conversion, Func<decimal, decimal>? redondearNeto = null)
    {
        // Checked here so a missing conversion fails with its own name instead of inside the
        // delegates.
        if (conversion == null) throw new ArgumentNullException(nameof(conversion));
        return SugerirNeto(costoAnterior, costoNuevo, precioBaseVigente, margenMinimoPct,
            conversion.Neto, conversion.Base, redondearNeto);
    }

    /// <summary>
    /// Precio que <b>fija</b> un margen sobre un costo, redondeado a
    /// <see cref="Decimales"/>. <c>0</c> cuando el costo no es positivo (no hay sobre qué
    /// calcular) o cuando el margen no deja precio posible.
    /// </summary>
    public static decimal PrecioConMargen(decimal costo, decimal margenPct)
    {
        // A margin of -100 % or less gives a price of zero or below, so it returns 0 like a
        // missing cost.
        if (costo <= 0m || margenPct <= -100m) return 0m;
        return Redondear(costo * (1m + margenPct / 100m));
    }

    /// <summary>
    /// Revisa un precio tecleado a mano contra el costo, el precio vigente y el margen
    /// mínimo: dice si vale y qué le falta.
    /// </summary>
    public static RevisionPrecioManual RevisarManual(
        decimal costoNuevo, decimal precioVigente, decimal precioTecleado,
        decimal margenMinimoPct = 0m)
    {
        // Only this case gives Valido false; every other typed price is valid and carries
        // warnings.
        if (precioTecleado <= 0m)
            return new RevisionPrecioManual(false, 0m, 0m, false, false, false,
                "Un precio en cero o negativo no se puede guardar.");

        // El precio es dinero: se trabaja redondeado a centavos.
        var tecleado = Redondear(precioTecleado);
        // Margin from the rounded price, so the warnings match what will be stored; 0 when there
        // is no cost.
        var margen = Margen(tecleado, costoNuevo);
        // Without a positive cost there is nothing to be below, so neither warning fires.
        var bajoCosto = costoNuevo > 0m && tecleado < costoNuevo;

        // Bajo el costo es un caso aparte del margen mínimo: bajo la utilidad mínima puede ser
        // una oferta a propósito. El punto exacto de la utilidad SÍ se acepta.
        var bajoPiso = !bajoCosto
            && costoNuevo > 0m && margenMinimoPct > 0m
            && margen < margenMinimoPct;

        // La comparación se hace sobre precios redondeados: un 6.254 tecleado sobre un
        // 6.25 vigente no es un precio nuevo.
        var igualAlVigente = tecleado == Redondear(precioVigente);

        // Equal to the current price comes first, so an unchanged price below cost reports no
        // change rather than below cost.
        var motivo = igualAlVigente
            ? "Es el precio que ya tiene: no cambia nada."
            : bajoCosto
                ? "Precio tecleado POR DEBAJO del costo ({0})."
                : bajoPiso
                    ? "Precio tecleado bajo la utilidad mínima ({0} contra {1})."
                    : costoNuevo <= 0m
                        ? "Precio tecleado a mano (sin costo para medir la utilidad)."
                        : "Precio tecleado a mano: margen de {0}.";

        return new RevisionPrecioManual(true, tecleado, margen, bajoCosto, bajoPiso,
            igualAlVigente, motivo, margenMinimoPct);
    }

    /// <summary>
    /// No proposal: price and new margin at 0, never raised to the floor, never marked as a drop.
    /// </summary>
    private static PropuestaPrecio Nada(VeredictoRepreciar v, decimal margenAnt, string motivo)
        => new(v, 0m, margenAnt, 0m, false, motivo);

    private static decimal Redondear(decimal v)
        => Math.Round(v, Decimales, MidpointRounding.AwayFromZero);

    /// <summary>
    /// <paramref name="v"/> hacia arriba a <paramref name="decimales"/> decimales.
    /// </summary>
    private static decimal RedondearArribaA(decimal v, int decimales)
    {
        // Factor is 10^decimales; at 2, 3.991 × 100 = 399.1, ceiling 400, result 4.00.
        decimal factor = 1m;
        for (var i = 0; i < decimales; i++) factor *= 10m;
        return Math.Ceiling(v * factor) / factor;
    }
}

/// <summary>Resultado de <see cref="RepreciarPorCompra.Calcular"/>.</summary>
public readonly struct PropuestaPrecio
{
    private readonly string? _plantilla;

    /// <summary>Qué decidió el repreciado.</summary>
    public VeredictoRepreciar Veredicto { get; }

    /// <summary>Precio base propuesto; <c>0</c> si no hay nada que proponer.</summary>
    public decimal PrecioPropuesto { get; }

    /// <summary>Margen que tenía sobre el costo anterior, en porcentaje.</summary>
    public decimal MargenAnteriorPct { get; }

    /// <summary>Margen que deja el precio propuesto sobre el costo nuevo, en porcentaje.</summary>
    public decimal MargenPropuestoPct { get; }

    /// <summary>El precio se subió al costo o al margen mínimo.</summary>
    public bool SubidoAlPiso { get; }

    /// <summary>El costo nuevo es menor que el anterior.</summary>
    public bool EsBaja { get; }

    /// <summary>Por qué se propone lo que se propone, con los márgenes medidos sobre el costo.</summary>
    public string Motivo => MotivoEn(BaseMargen.SobreCosto);

    /// <summary>Igual que <see cref="Motivo"/>, con los márgenes mostrados sobre la base indicada.</summary>
    public string MotivoEn(BaseMargen b)
        => string.Format(
            _plantilla ?? string.Empty,
            MargenBase.Texto(MargenAnteriorPct, b),
            MargenBase.Texto(MargenPropuestoPct, b));

    /// <summary>
    /// The template is kept unformatted so MotivoEn can show margins over another base.
    /// </summary>
    internal PropuestaPrecio(VeredictoRepreciar v, decimal precio, decimal margenAnt,
        decimal margenNuevo, bool subido, string plantilla, bool esBaja = false)
    {
        Veredicto = v;
        PrecioPropuesto = precio;
        MargenAnteriorPct = margenAnt;
        MargenPropuestoPct = margenNuevo;
        SubidoAlPiso = subido;
        _plantilla = plantilla;
        EsBaja = esBaja;
    }

    /// <summary>Hay un precio nuevo que proponer.</summary>
    public bool HayQueProponer => Veredicto == VeredictoRepreciar.Proponer;
}

/// <summary>Resultado de <see cref="RepreciarPorCompra.SugerirNeto(decimal, decimal, decimal, decimal, Func{decimal, decimal}, Func{decimal, decimal}, Func{decimal, decimal})"/>.</summary>
public readonly struct SugerenciaNeta
{
    /// <summary>El repreciado: la base propuesta y todo lo que se dijo de ella.</summary>
    public PropuestaPrecio Propuesta { get; }

    /// <summary>Precio neto propuesto, en la moneda del redondeo. <c>0</c> si no hay nada que proponer.</summary>
    public decimal Neto { get; }

    /// <summary>Margen real que deja el neto sobre el costo nuevo.</summary>
    public decimal MargenRealPct { get; }

    /// <summary>Hay un precio sugerido de verdad, y no sólo un veredicto suelto.</summary>
    public bool HaySugerido => Neto > 0m;

    /// <summary>
    /// Net 0 means no suggestion; HaySugerido reads that.
    /// </summary>
    internal SugerenciaNeta(PropuestaPrecio propuesta, decimal neto, decimal margenRealPct)
    {
        Propuesta = propuesta;
        Neto = neto;
        MargenRealPct = margenRealPct;
    }
}

/// <summary>Resultado de <see cref="RepreciarPorCompra.RevisarManual"/>: precio tecleado, margen y avisos.</summary>
public readonly struct RevisionPrecioManual
{
    private readonly decimal _piso;
    private readonly string? _plantilla;

    /// <summary>Hay precio tecleado; falso en cero o negativo.</summary>
    public bool Valido { get; }

    /// <summary>Precio tecleado, redondeado a centavos (<see cref="RepreciarPorCompra.Decimales"/>): lo que se guarda.</summary>
    public decimal Precio { get; }

    /// <summary>Margen que deja sobre el costo; <c>0</c> si no hay costo. En porcentaje (2.5 = 2.5&nbsp;%).</summary>
    public decimal MargenPct { get; }

    /// <summary>El precio queda bajo el costo.</summary>
    public bool BajoCosto { get; }

    /// <summary>
    /// Queda bajo el piso del margen, sin estar bajo el costo: el vendedor puede tener un
    /// motivo (cerrar un stock).
    /// </summary>
    public bool BajoPiso { get; }

    /// <summary>Es el mismo precio que ya tenía: el guardado no tiene nada que cambiar.</summary>
    public bool IgualAlVigente { get; }

    /// <summary>Por qué se acepta o avisa, con el margen (<c>{0}</c>) y el piso (<c>{1}</c>) medidos sobre el costo.</summary>
    public string Motivo => MotivoEn(BaseMargen.SobreCosto);

    /// <summary>Igual que <see cref="Motivo"/>, con los márgenes mostrados sobre la base indicada.</summary>
    public string MotivoEn(BaseMargen b)
        => string.Format(
            _plantilla ?? string.Empty,
            MargenBase.Texto(MargenPct, b),
            MargenBase.Texto(_piso, b));

    /// <summary>
    /// The margin floor is kept only to fill {1} in the message.
    /// </summary>
    internal RevisionPrecioManual(bool valido, decimal precio, decimal margen,
        bool bajoCosto, bool bajoPiso, bool igual, string plantilla, decimal pisoMargenPct = 0m)
    {
        Valido = valido;
        Precio = precio;
        MargenPct = margen;
        BajoCosto = bajoCosto;
        BajoPiso = bajoPiso;
        IgualAlVigente = igual;
        _plantilla = plantilla;
        _piso = pisoMargenPct;
    }
}
