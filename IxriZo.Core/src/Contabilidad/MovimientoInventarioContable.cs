using IxriZo.Core.Inventario;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Un movimiento del kardex, en la forma en que el plan de pólizas lo consume. Es deliberadamente
/// plana: la lee el plan, los renglones no la conocen.
/// </summary>
public sealed record MovimientoInventarioContable(
    long Id,
    DateTime Fecha,
    int IdAlmacen,
    int? IdTienda,
    /// <summary>«E» entrada o «S» salida.</summary>
    char Tipo,
    /// <summary>El sello del movimiento («Merma», «Ajuste Entrada», «Importacion», …).</summary>
    string Origen,
    /// <summary>En la unidad de consumo; el kardex almacena la cantidad en esa unidad.</summary>
    decimal Cantidad,
    /// <summary>Costo promedio en MXN; cero en la entrada por conteo, null si jamás se costeó.</summary>
    decimal? CostoPromedio,
    decimal? CostoUltimo,
    string Folio = null,
    /// <summary>Verdadero cuando el movimiento no trae un costo congelado con el cual valuarse.</summary>
    bool SinCostoCongelado = false);

/// <summary>
/// Las cuentas a las que el plan de pólizas da las contrapartidas del inventario. Se leen del
/// catálogo por rol.
/// </summary>
public sealed record CuentasInventario(
    /// <summary>La cuenta de almacén; si falta, el asiento no sale aunque las otras cuentas sí.</summary>
    string Inventarios,
    /// <summary>El gasto de mermas y desperdicios.</summary>
    string Mermas,
    /// <summary>Para lo que el inventario corrige: los ajustes y el conteo físico.</summary>
    string Diferencias,
    /// <summary>Las mermas y desperdicios NORMALES, que son parte del costo. Sin esta cuenta no
    /// hay asiento de las salidas declaradas como normales.</summary>
    string MermasNormales = null,
    /// <summary>Los sellos de salida que son una merma NORMAL.</summary>
    System.Collections.Generic.IReadOnlyCollection<string> SellosNormales = null,
    /// <summary>
    /// Contrapartida de la apertura de existencia (sellos "SaldoInicial" e "Importacion").
    /// </summary>
    string SaldosIniciales = null) {

    /// <summary>Si la salida «sello» es de las mermas NORMALES.</summary>
    public bool EsNormal(string sello) =>
        SellosNormales is not null
        && System.Linq.Enumerable.Any(SellosNormales,
            s => string.Equals(s, (sello ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Los sellos de captura del inventario y la forma en que cada uno se contabiliza.
/// </summary>
public static class PolizaInventarioPlan {
    // Los sellos tal como se capturan en el kardex.
    public const string SelloMerma = "Merma";
    /// <summary>
    /// These seals are compared trimmed and case-insensitively, so changing the capitalisation of a
    /// constant does not break matching of stored rows.
    /// </summary>
    public const string SelloDesperdicio = "Desperdicio";
    public const string SelloCancelacionComanda = "CancelacionComanda";
    // Naturaleza: Diferencia (nivela existencia).
    public const string SelloAjusteEntrada = "Ajuste Entrada";
    public const string SelloAjusteSalida = "Ajuste Salida";
    /// <summary>
    /// The accented "Conteo Físico" must match the kardex text exactly apart from case, so the
    /// accent cannot be dropped.
    /// </summary>
    public const string SelloConteoMovil = "Conteo Físico";
    public const string SelloSaldoInicial = "SaldoInicial";
    public const string SelloImportacion = "Importacion";

    /// <summary>
    /// These three seals belong to no nature. Construir rejects them, and their postings come from
    /// the document in the other warehouse.
    /// </summary>
    public const string SelloTraspasoFranquicia = "TraspasoFranquicia";
    public const string SelloDevolucionConsigna = "DevolucionConsigna";
    public const string SelloRepartoTalla = "RepartoTalla";

    public const string ConceptoMermas = "Mermas y desperdicios";
    public const string ConceptoMermasNormales = "Mermas y desperdicios normales (parte del costo)";
    public const string ConceptoDiferencias = "Diferencias de inventario";
    public const string ConceptoApertura = "Existencia inicial y carga masiva de inventario";

    /// <summary>
    /// Every seal here is valued against Mermas or MermasNormales. Adding one sends its exits to
    /// the waste expense.
    /// </summary>
    public static IReadOnlyList<string> SellosMerma { get; } = new[] {
        SelloMerma, SelloDesperdicio, SelloCancelacionComanda
    };

    /// <summary>
    /// Los sellos de ajuste a la existencia física, que se contabilizan por diferencias.
    /// </summary>
    public static IReadOnlyList<string> SellosDiferencia { get; } = new[] {
        SelloAjusteEntrada, SelloAjusteSalida, SelloConteoMovil
    };

    /// <summary>
    /// Sellos que entran por carga de saldo inicial o importación. Contrapartida: la cuenta de
    /// SALDOS INICIALES.
    /// </summary>
    public static IReadOnlyList<string> SellosApertura { get; } = new[] {
        SelloSaldoInicial, SelloImportacion
    };

    /// <summary>
    /// Sellos cuyo registro nace sin costo porque el conteo físico o la importación no lo conocen
    /// al momento de la carga.
    /// </summary>
    public static IReadOnlyList<string> SellosSinCostoCongelado { get; } = new[] {
        SelloConteoMovil, SelloImportacion
    };

    /// <summary>
    /// Los patrones de observación de los movimientos cuyo documento del otro lado está en otro
    /// almacén.
    /// </summary>
    public static IReadOnlyList<string> ObservacionesDeOtroDocumento { get; } = new[] {
        "Traspaso % (salida fábrica)%",
        "Traspaso % (entrada destino)%",
        "Devolución consigna %",
        "Reparto por talla de existencia sin clasificar (%"
    };

    /// <summary>
    /// El folio de la póliza de apertura de un día y un almacén.
    /// </summary>
    public static string FolioDiaApertura(DateTime dia, int idAlmacen) =>
        "APE-" + dia.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "-A" + idAlmacen.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Si el sello es de una merma, de una diferencia o de una apertura; null si de ninguna.</summary>
    public static NaturalezaInventario? Naturaleza(string origen) {
        // Null origin is treated as empty. Empty matches no seal, so the result is null.
        string o = (origen ?? "").Trim();
        // The order of the checks matters only if a seal appears in two lists. The lists are
        // disjoint today, so each seal has exactly one nature.
        if (SellosMerma.Any(s => string.Equals(s, o, StringComparison.OrdinalIgnoreCase))) return NaturalezaInventario.Merma;
        if (SellosDiferencia.Any(s => string.Equals(s, o, StringComparison.OrdinalIgnoreCase))) return NaturalezaInventario.Diferencia;
        if (SellosApertura.Any(s => string.Equals(s, o, StringComparison.OrdinalIgnoreCase))) return NaturalezaInventario.Apertura;
        return null;
    }

    /// <summary>
    /// El folio de la póliza de un renglón del kardex.
    /// </summary>
    public static string Folio(long idMovimiento) =>
        "KDX-" + idMovimiento.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Day folios share the format of FolioDiaApertura but use a different prefix. For example, 2
    /// March in warehouse 7 gives INV-…-A7 beside APE-…-A7, so the two never collide.
    /// </summary>
    public static string FolioDia(DateTime dia, int idAlmacen) =>
        "INV-" + dia.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "-A" + idAlmacen.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Redondeo a dos decimales: la póliza no guarda los cuatro decimales del costo promedio.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// El costo promedio o, en su defecto, el último. Sin ninguno de los dos, cero; y
    /// <c>null</c> cuando el movimiento tampoco trae un costo congelado: no se valúa con el de hoy.
    /// </summary>
    public static decimal? CostoUnitario(MovimientoInventarioContable m) {
        if (m is null) return null;
        // Only positive costs count. A zero or negative average falls through to the last cost.
        if (m.CostoPromedio is > 0m and var p) return p;
        if (m.CostoUltimo is > 0m and var u) return u;
        // With no usable cost, zero is returned unless the row lacks a frozen cost, in which case
        // null is returned so today's cost is never used.
        return m.SinCostoCongelado ? null : 0m;
    }

    /// <summary>
    /// El asiento de contabilizar el kardex. Determinista: la pantalla solo lo pinta y lo manda,
    /// no toma ninguna decisión propia.
    /// </summary>
    public static PlanPolizaIngresos Construir(MovimientoInventarioContable m, CuentasInventario cuentas) {
        PartidaIngreso[] vacio = Array.Empty<PartidaIngreso>();
        // Plan totals are the rounded sums of the lines. Discards and extra ids are always empty
        // for inventory entries.
        PlanPolizaIngresos Plan(IReadOnlyList<PartidaIngreso> p, string motivo) => new(
            p,
            R(p.Sum(x => x.Cargo)), R(p.Sum(x => x.Abono)),
            Array.Empty<int>(), Array.Empty<DescarteIngreso>(), motivo);
        // A failure is a plan with no lines, zero totals and a non-empty reason. Callers tell
        // success from failure by the reason text.
        PlanPolizaIngresos Falla(string x) => Plan(vacio, x);

        // The Id must fit in an int because the ledger stores it that way. Zero and negatives are
        // rejected too.
        if (m is null) return Falla("No se recibió el movimiento.");
        if (cuentas is null) return Falla("No se recibió el catálogo de cuentas.");
        // El número del renglón debe caber en un entero.
        if (m.Id is <= 0 or > int.MaxValue)
            return Falla("El número del renglón del kardex no cabe en el libro de pólizas; capture su póliza a mano.");

        // Transfer, consignment and size-split seals are not in any list, so they fail here on
        // purpose rather than post.
        var nat = Naturaleza(m.Origen);
        if (nat is null)
            return Falla($"El sello «{m.Origen}» no es de una merma ni de un ajuste de inventario.");

        // El signo decide el debe (entrada) o el haber (salida).
        int? signo = TipoMovimientoInventario.Signo(m.Tipo);
        // A type that is neither entry nor exit gets no sign, and the caller must post it by hand.
        if (signo is null)
            return Falla($"El renglón del kardex tiene el tipo «{m.Tipo}», que no dice si entró o salió mercancía. Capture su póliza a mano.");

        // Que el catálogo no tenga la cuenta NO es lo mismo que no saber el costo: salen fallos
        // distintos.
        if (string.IsNullOrWhiteSpace(cuentas.Inventarios))
            return Falla("Falta la cuenta contable de INVENTARIOS. Captúrela en el catálogo.");

        // Only a waste-type seal can be a normal waste. An adjustment or opening seal listed in
        // SellosNormales still goes to its own account.
        bool normal = nat == NaturalezaInventario.Merma && cuentas.EsNormal(m.Origen);

        // A normal waste posts to MermasNormales and never falls back to Mermas. If that account
        // is blank, the entry fails.
        string nCuenta = normal
            ? cuentas.MermasNormales
            : (nat switch {
                NaturalezaInventario.Merma => cuentas.Mermas,
                NaturalezaInventario.Apertura => cuentas.SaldosIniciales,
                _ => cuentas.Diferencias
            });

        // This check comes after the inventory-account check. When several accounts are missing,
        // the message names inventory first.
        if (string.IsNullOrWhiteSpace(nCuenta))
            return Falla(normal
                ? $"La salida «{m.Origen}» está declarada como merma NORMAL (parte del costo) y falta su cuenta: la de MERMAS NORMALES (rol MERMAS_NORMALES, 501-03-000 del catálogo base). Captúrela en el catálogo o quite la casilla en Configuración → Movimientos."
                : nat switch {
                    NaturalezaInventario.Merma => "Falta la cuenta contable de MERMAS (el gasto por la mercancía que se perdió). Captúrela en el catálogo.",
                    NaturalezaInventario.Apertura => "Falta la cuenta contable de SALDOS INICIALES (rol SALDOS_INICIALES, 304-01-000 del catálogo base): la existencia inicial y la carga masiva son mercancía que ya existía y no estaba en el libro. Captúrela en el catálogo.",
                    _ => "Falta la cuenta contable de DIFERENCIAS DE INVENTARIO (lo que corrigen los ajustes y el conteo físico). Captúrela en el catálogo."
                });

        // Valuation happens only after every account is confirmed. A missing account is therefore
        // reported before a missing cost, as separate failures.
        var unitario = CostoUnitario(m);
        // A null cost means the row has neither cost nor a frozen cost. This differs from zero,
        // which posts nothing.
        if (unitario is null)
            return Falla("El renglón del kardex no trae el costo que tenía el almacén al registrarse (se escribió antes de que el kardex lo guardara): no se valúa con el de hoy. Capture su póliza a mano.");

        // Signo is +1 for an entry and −1 for an exit, so the sign of the amount selects the side.
        // Example: exit of 3 units at 12.345 gives −37.035, rounded away from zero to −37.04.
        decimal importe = R((decimal)signo.Value * m.Cantidad * unitario!.Value);
        // A zero amount is not a failure: the plan comes back with no lines and an empty reason.
        // This covers a zero quantity, and a count entry whose average cost is zero and has no
        // last cost.
        if (importe == 0m)
            return Plan(vacio, "");

        string concepto = normal
            ? ConceptoMermasNormales
            : (nat switch {
                NaturalezaInventario.Merma => ConceptoMermas,
                NaturalezaInventario.Apertura => ConceptoApertura,
                _ => ConceptoDiferencias
            });

        // Both lines carry the same rounded magnitude, so charges always equal credits and the
        // plan balances.
        decimal mag = Math.Abs(importe);
        // A negative amount is an exit: the counter account is charged and inventory is credited.
        // A positive amount debits inventory and credits the counter account.
        var partidas = importe < 0m
            ? new[] {
                new PartidaIngreso(nCuenta, concepto, mag, 0m),
                new PartidaIngreso(cuentas.Inventarios, concepto, 0m, mag),
            }
            : new[] {
                new PartidaIngreso(cuentas.Inventarios, concepto, mag, 0m),
                new PartidaIngreso(nCuenta, concepto, 0m, mag),
            };
        return Plan(partidas, "");
    }
}
