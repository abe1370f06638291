namespace IxriZo.Core.Contabilidad;

/// <summary>Una línea de venta reducida a lo que necesita la póliza de costo.</summary>
public readonly record struct LineaCosto(
    int IdDocumento,
    string Folio,
    /// <summary>Almacén del inventario (null = la empresa no maneja más de uno).</summary>
    int? IdAlmacen,
    /// <summary>Costo unitario al momento de la venta (lee ana_costo).</summary>
    decimal Costo,
    /// <summary>
    /// El costo estaba registrado. Es distinto a costo en cero: en IxriZo los
    /// documentos nuevos recién llegan sin costo y traen el campo en 0, que
    /// contablemente significa "todavía no se sabe", no "este artículo no
    /// costó nada". Confundirlos asentaría utilidad al 100% sin aviso.
    /// </summary>
    bool TieneCosto,
    decimal ImporteVenta);

/// <summary>Cuentas contables para la póliza de costo de ventas.</summary>
public sealed record CuentasCosto(
    string CostoDeVentas,
    string Inventarios,
    /// <summary>Inventario por almacén (SAT 115). Si falta el almacén, se usa <see cref="Inventarios"/>.</summary>
    IReadOnlyDictionary<int, string>? InventarioPorAlmacen = null);

/// <summary>Una línea de venta que no se pudo costear, y por qué.</summary>
public readonly record struct DescarteCosto(
    int IdDocumento, string Folio, string Motivo, decimal ImporteVenta);

/// <summary>Reparto del costo de ventas en partidas de póliza.</summary>
public sealed record PlanPolizaCosto(
    IReadOnlyList<PartidaIngreso> Partidas,
    decimal TotalCargos,
    decimal TotalAbonos,
    /// <summary>Líneas de venta que sí tenían costo congelado.</summary>
    int LineasConCosto,
    /// <summary>Líneas de venta que se quedaron sin costear.</summary>
    int LineasSinCosto,
    /// <summary>Importe (en venta) de las líneas sin costo: cuánto queda fuera del asiento.</summary>
    decimal VentaSinCostoConocido,
    /// <summary>Importe de venta total del periodo (líneas no devueltas).</summary>
    decimal VentaTotal,
    /// <summary>Líneas sin costo, con el motivo.</summary>
    IReadOnlyList<DescarteCosto> Descartes,
    /// <summary>Por qué no hay partidas que emitir (vacío si las hay).</summary>
    string Motivo)
{
    /// <summary>Hay partidas que emitir.</summary>
    public bool Emite => Partidas.Count > 0;

    /// <summary>Diferencia cargos − abonos. Tiene que ser cero.</summary>
    public decimal Descuadre => Math.Round(TotalCargos - TotalAbonos, 4);

    /// <summary>
    /// Tolerance of half a cent: totals are rounded to 2 decimals, so any real gap of one cent or
    /// more fails this test.
    /// </summary>
    public bool Cuadra => Math.Abs(Descuadre) < 0.005m;

    /// <summary>
    /// Fracción del costo que el asiento sí refleja (1 = toda la venta con
    /// costo conocido). Útil para decir "esta póliza cubre el 94% del periodo".
    /// </summary>
    public decimal Cobertura => VentaTotal == 0
        ? 1m
        : Math.Clamp(Math.Round(1m - VentaSinCostoConocido / VentaTotal, 4), 0m, 1m);
}

/// <summary>
/// Costo de ventas de un periodo, repartido en partidas de póliza.
/// Es la otra mitad del flujo: el asiento de venta lleva a ingreso contra
/// bancos/caja, y <em>esto</em> lleva a costo de venta contra inventario.
/// </summary>
public static class PolizaCostoPlan
{
    public static PlanPolizaCosto Construir(
        IEnumerable<LineaCosto> lineas,
        CuentasCosto? cuentas)
    {
        var descartes = new List<DescarteCosto>();

        // Each early exit passes the still-empty discard list, so the plan reports zero uncosted
        // lines when the catalog is incomplete.
        if (cuentas is null)
            return Vacio(descartes, "No se recibió el catálogo de cuentas.");

        if (string.IsNullOrWhiteSpace(cuentas.CostoDeVentas))
            return Vacio(descartes, "Falta la cuenta contable de Costo de ventas. Captúrela en el catálogo.");

        if (string.IsNullOrWhiteSpace(cuentas.Inventarios))
            return Vacio(descartes, "Falta la cuenta contable de Inventarios. Captúrela en el catálogo.");

        // A null sequence is treated as empty and gets the same "no lines" reason instead of
        // throwing.
        var lista = (lineas ?? []).ToList();
        if (lista.Count == 0)
            return Vacio(descartes, "No hay líneas vendidas en el periodo.");

        // Costo salido de cada almacén.
        var porAlmacen = new SortedDictionary<int, decimal>();
        decimal SinAlmacen = 0m;
        int conCosto = 0, sinCosto = 0;
        decimal ventaSinCosto = 0m, ventaTotal = 0m;

        foreach (var l in lista)
        {
            // Returns are negative amounts; Math.Abs counts them as volume in the sales total so
            // coverage measures all lines touched, not net sales.
            ventaTotal += Math.Abs(l.ImporteVenta);

            if (!l.TieneCosto)
            {
                sinCosto++;
                ventaSinCosto += Math.Abs(l.ImporteVenta);
                descartes.Add(new DescarteCosto(l.IdDocumento, l.Folio,
                    "Sin costo congelado: asentarlo como cero daría una utilidad del 100% en esa línea.",
                    l.ImporteVenta));
                continue;
            }

            conCosto++;
            if (l.IdAlmacen is { } idAlm)
                porAlmacen[idAlm] = porAlmacen.TryGetValue(idAlm, out var a) ? a + l.Costo : l.Costo;
            else
                SinAlmacen += l.Costo;
        }

        // Uncosted lines are still reported through the counts and discards even though nothing is
        // posted.
        if (conCosto == 0)
        {
            // Ninguna línea traía costo. Seguir daría un asiento simbólico que
            // registra ingresos sin costo: la utilidad aparece inflada en el
            // total de la venta. Es preferible no contabilizar y decirlo.
            return Vacio(descartes,
                "Ninguna línea del periodo trae costo congelado. No se emite un asiento simbólico: " +
                "dejaría la contabilidad con ingresos sin costo y la utilidad inflada por el total de la venta.",
                sinCosto, ventaSinCosto, ventaTotal);
        }

        // Costo neto del periodo: lo vendido menos lo devuelto (importe
        // negativo). Si ahí queda negativo, fue más lo que se devolvió que lo
        // que se vendió, y la partida se voltea: el costo vuelve a inventario.
        decimal total =
            porAlmacen.Values.Sum(v => Math.Round(v, 2, MidpointRounding.AwayFromZero))
            + Math.Round(SinAlmacen, 2, MidpointRounding.AwayFromZero);

        // Reaching here with a zero total but some nonzero warehouse means warehouses cancel each
        // other (e.g. +50 in 1, −50 in 2); the entry still moves cost between inventory accounts
        // with no cost-of-sales line.
        if (total == 0m)
        {
            // Todo neutro: vendido y devuelto del mismo costo, o costo en cero
            // en las líneas que sí traían congelado.
            bool costoCero = porAlmacen.Values.All(v => Math.Round(v, 2) == 0m)
                && Math.Round(SinAlmacen, 2) == 0m;
            if (costoCero)
                return Vacio(descartes,
                    "El costo neto del periodo es cero (lo devuelto iguala a lo vendido): no hay asiento que registrar.",
                    sinCosto, ventaSinCosto, ventaTotal);
        }

        var partidas = new List<PartidaIngreso>();

        // El costo neto siempre va a la misma cuenta.
        if (total > 0m)
            partidas.Add(new PartidaIngreso(cuentas.CostoDeVentas,
                "Costo de lo vendido en el periodo", total, 0m));
        else if (total < 0m)
            partidas.Add(new PartidaIngreso(cuentas.CostoDeVentas,
                "Costo de lo vendido (neto de devoluciones)", 0m, -total));

        // Salida de inventario, una partida por almacén real respetando su
        // cuenta 115-x; las líneas sin almacén van a "Inventarios".
        foreach (var (idAlm, soloCosto) in porAlmacen)
        {
            // Each warehouse is rounded on its own, the same way the total above adds them, so the
            // credits add up to the debit; e.g. 10.005 + 10.005 gives 10.01 + 10.01 = 20.02.
            decimal monto = Math.Round(soloCosto, 2, MidpointRounding.AwayFromZero);
            // A warehouse that nets to zero after rounding adds no line, which avoids entries with
            // both sides at zero.
            if (monto == 0m) continue;

            // The account falls back to Inventarios when the map has the key but a blank value,
            // while the concept below only checks the key, so such a line shows "Inventario
            // almacén n" on the general account.
            string cuenta = CuentaAlmacen(idAlm, cuentas);
            string concepto = cuentas.InventarioPorAlmacen != null
                              && cuentas.InventarioPorAlmacen.ContainsKey(idAlm)
                ? $"Inventario almacén {idAlm}"
                : "Inventarios";
            // A negative amount means more cost returned than sold for that warehouse, so
            // inventory is debited instead of credited.
            partidas.Add(monto > 0m
                ? new PartidaIngreso(cuenta, concepto, 0m, monto)
                : new PartidaIngreso(cuenta, concepto, -monto, 0m));
        }

        // Lines without a warehouse are gathered into one credit to the general inventory account,
        // after the per-warehouse lines.
        decimal inventarioResto = Math.Round(SinAlmacen, 2, MidpointRounding.AwayFromZero);
        if (inventarioResto != 0m)
        {
            partidas.Add(inventarioResto > 0m
                ? new PartidaIngreso(cuentas.Inventarios, "Inventarios", 0m, inventarioResto)
                : new PartidaIngreso(cuentas.Inventarios, "Inventarios", -inventarioResto, 0m));
        }

        decimal totalCargos = Math.Round(partidas.Sum(p => p.Cargo), 2);
        decimal totalAbonos = Math.Round(partidas.Sum(p => p.Abono), 2);

        // El total ya suma el costo redondeado de cada almacén, así que cargos y
        // abonos deben coincidir. Si se excede la tolerancia hay algo raro y no se
        // registra hasta revisar.
        if (Math.Abs(totalCargos - totalAbonos) >= 0.005m)
            return Vacio(descartes,
                "El reparto del costo por almacén no cuadra por " +
                (totalCargos - totalAbonos).ToString("N2", System.Globalization.CultureInfo.InvariantCulture) +
                ". No se registra.",
                sinCosto, ventaSinCosto, ventaTotal);

        // Motivo is empty only on this path; every empty plan carries a reason.
        return new PlanPolizaCosto(
            partidas, totalCargos, totalAbonos,
            conCosto, sinCosto, ventaSinCosto, ventaTotal,
            descartes,
            "");
    }

    /// <summary>
    /// Cuenta contable de inventario del almacén. Si el almacén no tiene cuenta
    /// propia en el catálogo, cae a la cuenta de Inventarios — así un catálogo
    /// sin 115-x no requiere que se dé de alta toda la malla, pero si existe
    /// cada almacén lleva la suya, que es como lo pide el SAT.
    /// </summary>
    private static string CuentaAlmacen(int idAlmacen, CuentasCosto c)
    {
        // Returning a blank account is avoided by requiring a non-blank value; Inventarios was
        // already checked non-blank in Construir.
        if (c.InventarioPorAlmacen != null
            && c.InventarioPorAlmacen.TryGetValue(idAlmacen, out var cuenta)
            && !string.IsNullOrWhiteSpace(cuenta))
            return cuenta;

        return c.Inventarios;
    }

    /// <summary>
    /// LineasConCosto is always 0 here even when costed lines existed, e.g. when the split fails to
    /// balance.
    /// </summary>
    private static PlanPolizaCosto Vacio(
        List<DescarteCosto> descartes, string motivo,
        int sinCosto = 0, decimal ventaSinCosto = 0m, decimal ventaTotal = 0m)
        => new([], 0m, 0m, 0, sinCosto, ventaSinCosto, ventaTotal, descartes, motivo);
}
