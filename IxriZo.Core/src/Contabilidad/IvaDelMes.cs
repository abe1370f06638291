using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// IVA del periodo (mensual), apoyado en las cuentas del catálogo que llevan el
/// código agrupador SAT 118.01 (IVA pagado: acreditable) y 208.01 (IVA trasladado
/// cobrado: causado). El trasladado, el acreditable y las retenciones salen de los
/// movimientos del periodo; los saldos pendientes, a favor y por pagar, de la balanza.
/// Es una pista para la declaración provisional: los montos se calculan, no los
/// captura el usuario, y nunca reemplazan el cálculo oficial del contador.
/// </summary>
public static class IvaDelMes
{
    // Códigos agrupadores SAT:
    //  208.01 / 207.01 IVA trasladado (cobrado / sin distinguir)  -> trasladado
    //  209.01          IVA trasladado no cobrado
    //  118.01 / 118.02 IVA acreditable pagado
    //  119.01 / 119.02 IVA pendiente de acreditar
    //  216.10          IVA retenido a enterar
    //  213.01          IVA por pagar
    //  113.01          IVA a favor
    //  216.03 / 216.04 ISR retenido (honorarios y arrendamiento)
    //  216.12          otras retenciones
    /// <summary>
    /// A qué concepto de la declaración provisional corresponde una cuenta, según su
    /// código agrupador SAT.
    /// </summary>
    public static ConceptoIva ConceptoDe(string? codigoAgrupador) => (codigoAgrupador ?? "").Trim() switch
    {
        "208.01" or "207.01" => ConceptoIva.Trasladado,   // 207.01 se cuenta por trasladado
        "209.01" => ConceptoIva.TrasladadoNoCobrado,
        "118.01" or "118.02" => ConceptoIva.Acreditable,
        "119.01" or "119.02" => ConceptoIva.PendienteAcreditar,
        "216.10" => ConceptoIva.Retenido,
        "213.01" => ConceptoIva.PorPagar,
        "113.01" => ConceptoIva.AFavor,
        // No son IVA: las retenciones de ISR (honorarios/arrendamiento) y las de otros
        // impuestos se cuentan por separado para no confundirlas con el IVA y para
        // enterarlas en la misma declaración.
        "216.03" or "216.04" => ConceptoIva.IsrRetenido,
        "216.12" => ConceptoIva.OtrasRetenciones,
        _ => ConceptoIva.Ninguno,
    };

    /// <summary>Nombre del concepto para la pantalla.</summary>
    public static string NombreConcepto(ConceptoIva c) => c switch
    {
        ConceptoIva.Trasladado => "IVA trasladado cobrado (causado)",
        ConceptoIva.TrasladadoNoCobrado => "IVA trasladado no cobrado",
        ConceptoIva.Acreditable => "IVA acreditable pagado",
        ConceptoIva.PendienteAcreditar => "IVA pendiente de acreditar",
        ConceptoIva.Retenido => "IVA retenido a enterar",
        ConceptoIva.PorPagar => "IVA por pagar",
        ConceptoIva.AFavor => "IVA a favor",
        ConceptoIva.IsrRetenido => "ISR retenido a enterar (no es IVA)",
        ConceptoIva.OtrasRetenciones => "Otros impuestos retenidos a enterar (no es IVA)",
        _ => "",
    };

    /// <summary>
    /// Póliza de reverso (de anulación o de cancelación), según su origen.
    /// </summary>
    public static bool EsOrigenReverso(string? origen)
    {
        var o = (origen ?? "").Trim();
        // Must match EsOrigenReversoSql exactly: "Anulacion" as a whole value, and "Cancelacion"
        // as a prefix, both case-sensitive.
        return o == "Anulacion" || o.StartsWith("Cancelacion", StringComparison.Ordinal);
    }

    /// <summary>"Es una póliza de reverso" como condición SQL, con el mismo criterio que <see cref="EsOrigenReverso"/>.</summary>
    public static string EsOrigenReversoSql(string alias) =>
        $"CASE WHEN {alias}.Origen = N'Anulacion' OR {alias}.Origen LIKE N'Cancelacion%' THEN 1 ELSE 0 END";

    /// <summary>Punto de entrada: arma el IVA de <paramref name="desde"/>..<paramref name="hasta"/>.</summary>
    public static EstadoIvaMes Construir(
        IEnumerable<PartidaIva> partidas, Balanza? balanza, ArbolCuentas? arbol,
        DateTime desde, DateTime hasta,
        IEnumerable<GastoIvaPendiente>? gastosPendientes = null)
    {
        // Pending expenses are sorted by date, then id, so the output is stable. They are returned
        // even when the state is empty.
        var gastos = (gastosPendientes ?? Enumerable.Empty<GastoIvaPendiente>())
            .OrderBy(g => g.Fecha).ThenBy(g => g.IdGasto).ToList();
        // Without a catalog no line can be classified, so an empty state is returned instead of
        // zeros that look like a real result.
        if (arbol == null || arbol.Cuentas.Count == 0)
            return Vacio("El catálogo de cuentas está vacío.", gastos);

        // Código de cuenta -> cuenta del arbol (para su codigo agrupador y su nombre).
        var cuentas = arbol.Cuentas.GroupBy(c => c.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
                                   .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Requires at least one output VAT or input VAT account. Otherwise every line would fall
        // into no concept and the month would come out as 0.
        if (!arbol.Cuentas.Any(c => ConceptoDe(c.CodigoAgrupador) is ConceptoIva.Trasladado or ConceptoIva.Acreditable))
            return Vacio("Ninguna cuenta del catálogo tiene el código agrupador del IVA trasladado cobrado (208.01) " +
                         "ni del acreditable pagado (118.01): sin ellos no se sabe dónde está el IVA. " +
                         "Captúrelo en el catálogo de cuentas.", gastos);

        // A null set of lines is treated as no movements, not as an error.
        var todos = partidas?.ToList() ?? new List<PartidaIva>();

        // Pólizas que mueven IVA por pagar o a favor (determinación y pago del IVA): se
        // APARTAN EN SU TOTALIDAD del cálculo y se devuelven para que la pantalla las
        // muestre con su importe. Así no se excluyen a mano.
        var apartadas = todos.GroupBy(p => p.IdPoliza)
            .Where(g => g.Any(p => Concepto(p.Cuenta) is ConceptoIva.PorPagar or ConceptoIva.AFavor))
            .Select(g => new PolizaDeterminacionIva(
                g.Key,
                g.First().Folio,
                g.First().Fecha,
                R(g.Where(p => Concepto(p.Cuenta) == ConceptoIva.PorPagar)
                   .Sum(p => p.Abono - p.Cargo)),
                R(g.Where(p => Concepto(p.Cuenta) == ConceptoIva.AFavor)
                   .Sum(p => p.Cargo - p.Abono)),
                // Es la determinación si además mueve el trasladado o el acreditable.
                g.Any(p => Concepto(p.Cuenta) is ConceptoIva.Trasladado or ConceptoIva.Acreditable)))
            .OrderBy(d => d.Fecha).ThenBy(d => d.IdPoliza)
            .ToList();
        var apartadasIds = apartadas.Select(d => d.IdPoliza).ToHashSet();

        // Impacto de cada movimiento, por concepto y cuenta, sin las pólizas apartadas
        // de arriba: cada una de ellas cuenta una sola vez, en la pantalla de determinación.
        var partidasConcepto = todos.Where(x => !apartadasIds.Contains(x.IdPoliza)).ToList();
        // Ledger lines are matched to the catalog by trimmed code, ignoring case. A line whose
        // account is not in the catalog counts as no concept and adds nothing.
        ConceptoIva Concepto(string cuenta) =>
            cuentas.TryGetValue((cuenta ?? "").Trim(), out var c) ? ConceptoDe(c.CodigoAgrupador) : ConceptoIva.Ninguno;
        string NombreCuenta(string cuenta) =>
            cuentas.TryGetValue((cuenta ?? "").Trim(), out var c) ? c.Nombre : "";

        // Only the concepts listed below reach this dictionary. Uncollected VAT and VAT pending
        // credit come from the trial balance, not from movements.
        var porCuenta = new Dictionary<(ConceptoIva Concepto, string Cuenta), decimal>();
        foreach (var p in partidasConcepto)
        {
            var concepto = Concepto(p.Cuenta);
            // The sign follows each account's normal side. Output VAT grows with credits, input
            // VAT grows with debits. Withholdings count credits only: a debit is subtracted only
            // on a reversal, so paying a withholding does not reduce the month's amount.
            var impacto = concepto switch
            {
                ConceptoIva.Trasladado => p.Abono - p.Cargo,
                ConceptoIva.Acreditable => p.Cargo - p.Abono,
                ConceptoIva.Retenido => p.Abono - (p.EsReverso ? p.Cargo : 0m),
                // Retenciones: cuentan los abonos; los cargos solo se restan cuando
                // la partida es de un reverso.
                ConceptoIva.IsrRetenido => p.Abono - (p.EsReverso ? p.Cargo : 0m),
                ConceptoIva.OtrasRetenciones => p.Abono - (p.EsReverso ? p.Cargo : 0m),
                _ => 0m
            };
            // Solo se acumulan los conceptos que entran al cálculo del mes.
            switch (concepto)
            {
                case ConceptoIva.Trasladado:
                case ConceptoIva.Acreditable:
                case ConceptoIva.Retenido:
                case ConceptoIva.IsrRetenido:
                case ConceptoIva.OtrasRetenciones:
                {
                    // Keyed by concept and trimmed account, so the same account written with
                    // different spacing adds into one row.
                    var k = (concepto, p.Cuenta.Trim());
                    porCuenta[k] = (porCuenta.TryGetValue(k, out var acc) ? acc : 0m) + impacto;
                    break;
                }
            }
        }
        // Rounded per account before filtering, so an account that nets to under half a cent is
        // dropped from the detail. The totals below add these already rounded rows.
        var detalle = porCuenta.Where(kv => R(kv.Value) != 0m)
            .Select(kv => new RenglonIvaMes(kv.Key.Concepto, kv.Key.Cuenta, NombreCuenta(kv.Key.Cuenta), R(kv.Value)))
            .OrderBy(r => (int)r.Concepto).ThenBy(r => r.Cuenta, StringComparer.Ordinal)
            .ToList();

        var avisos = new List<string>();
        // Warns only when a 207.01 account actually has movement in the detail, not merely because
        // it exists in the catalog.
        if (arbol.Cuentas.Any(c => (c.CodigoAgrupador ?? "").Trim() == "207.01" && detalle.Any(d => d.Cuenta == c.Codigo.Trim())))
            avisos.Add("Hay cuentas con el agrupador 207.01 (IVA trasladado, sin distinguir si se cobró): " +
                       "se cuentan como causadas. Si separa el cobrado (208.01) del no cobrado (209.01), " +
                       "el IVA se causa cuando se cobra.");

        // Un periodo debe ser un mes completo; si no lo es, avisa (no rompe).
        if (desde.Day != 1 || hasta != new DateTime(desde.Year, desde.Month, DateTime.DaysInMonth(desde.Year, desde.Month)))
            avisos.Add($"El periodo del {D(desde)} al {D(hasta)} no es un mes completo: el IVA se declara por mes.");

        if (apartadas.Count > 0)
            avisos.Add($"{apartadas.Count} póliza(s) del periodo mueven IVA por pagar o a favor (la determinación, su " +
                       "pago o una compensación): sus movimientos de IVA no entran al cálculo, que se arma con " +
                       "lo que se causó y se acreditó.");

        var acreditable = R(detalle.Where(d => d.Concepto == ConceptoIva.Acreditable).Sum(d => d.Importe));
        var retenido = R(detalle.Where(d => d.Concepto == ConceptoIva.Retenido).Sum(d => d.Importe));
        var trasladado = R(detalle.Where(d => d.Concepto == ConceptoIva.Trasladado).Sum(d => d.Importe));

        var estado = new EstadoIvaMes(
            detalle,
            trasladado,
            acreditable,
            retenido,
            ImporteConcepto(ConceptoIva.TrasladadoNoCobrado, alFinal: true),
            ImporteConcepto(ConceptoIva.PendienteAcreditar, alFinal: true),
            ImporteConcepto(ConceptoIva.Retenido, alFinal: true),
            ImporteConcepto(ConceptoIva.AFavor, alFinal: false),
            ImporteConcepto(ConceptoIva.PorPagar, alFinal: true),
            apartadas, gastos, avisos, "",
            R(detalle.Where(d => d.Concepto == ConceptoIva.IsrRetenido).Sum(d => d.Importe)),
            R(detalle.Where(d => d.Concepto == ConceptoIva.OtrasRetenciones).Sum(d => d.Importe)));

        // Compared against both the plain result and the result plus withheld VAT, because a
        // settlement entry may or may not fold the withheld VAT into the payable. The warning is
        // raised only when a settlement entry exists and neither figure matches. It is added after
        // the state is built, so it lands in the same warnings list the state already holds.
        if (apartadas.Any(d => d.EsDeterminacion) && estado.DeterminadoEnLibro != estado.Resultado &&
            estado.DeterminadoEnLibro != estado.Resultado + retenido)
            avisos.Add($"La póliza de determinación dejó {M(estado.DeterminadoEnLibro)} de resultado (IVA por pagar menos a " +
                       $"favor) y el cálculo da {M(estado.Resultado)}: revise la determinación.");
        return estado;

        // Saldo inicial o final de las cuentas de un concepto, tomado de la balanza.
        decimal ImporteConcepto(ConceptoIva c, bool alFinal = false) =>
            balanza is { Emite: true }
                ? R(balanza.Renglones.Where(r => !r.Acumulada && Concepto(r.Cuenta) == c)
                                      .Sum(r => alFinal ? r.SaldoFinal : r.SaldoInicial))
                : 0m;
    }

    /// <summary>
    /// IVA pendiente de pago de una cuenta por pagar tras haber pagado PARTE de ella:
    /// reparto proporcional del IVA de la cuenta entre el total y lo pagado.
    /// Con nada pagado devuelve el IVA completo; ya saldada, 0.
    /// Ej.: cuenta saldada → 0; sin pagos → IVA completo.
    /// </summary>
    /// <param name="iva">IVA de la cuenta por pagar.</param>
    /// <param name="total">Total de la cuenta por pagar.</param>
    /// <param name="pagado">Lo pagado contra la cuenta.</param>
    public static decimal IvaPendienteTrasPagos(decimal iva, decimal total, decimal pagado)
    {
        // With no VAT, no total or nothing paid, the full VAT is returned, with a floor of 0. This
        // also avoids dividing by a zero total.
        if (iva <= 0m || total <= 0m || pagado <= 0m)
            return Math.Max(0m, iva);
        var p = Math.Min(pagado, total);
        // Paid is capped at total, so an overpayment leaves 0 and not a negative. For example, VAT
        // 160, total 1,160 and paid 580 give 160 − 80.00 = 80.00 still pending.
        return Math.Max(0m, iva - Math.Round(iva * p / total, 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>Mensaje claro para la pantalla.</summary>
    public static string Diagnostico(EstadoIvaMes? e)
    {
        if (e == null) return "Sin cálculo.";
        if (!e.Emite) return e.Motivo;
        // A result of exactly 0 is shown as a charge.
        var t = e.Resultado >= 0
            ? $"IVA trasladado {M(e.Trasladado)} − acreditable {M(e.Acreditable)} = {M(e.ACargo)} A CARGO."
            : $"IVA trasladado {M(e.Trasladado)} − acreditable {M(e.Acreditable)} = {M(e.SaldoAFavor)} A FAVOR.";
        if (e.Retenido != 0m) t += " Más " + M(e.Retenido) + " de IVA retenido a enterar.";
        if (e.IsrRetenido != 0m) t += " Además se retuvieron " + M(e.IsrRetenido) + " de ISR (honorarios y arrendamiento): no es IVA, se entera en la misma declaración del mes.";
        if (e.OtrasRetenciones != 0m) t += " Y " + M(e.OtrasRetenciones) + " de otros impuestos retenidos (ISR de otros " +
            "pagos, como el RESICO, e impuestos locales): no es IVA; el ISR se entera al SAT y los locales a su tesorería.";
        if (e.AFavorAlInicio != 0m) t += " Saldo a favor de meses anteriores (113.01): " + M(e.AFavorAlInicio) + ".";
        if (e.NoCobradoAlFinal != 0m || e.PendienteAlFinal != 0m)
            t += $" Pendiente para meses siguientes: {M(e.NoCobradoAlFinal)} trasladado no cobrado y {M(e.PendienteAlFinal)} " +
                 "por acreditar.";
        // Expenses withheld upon are split off because their VAT is credited in the following
        // declaration, not when the expense is paid.
        var credito = e.GastosPendientes.Where(g => !g.PorRetencion).ToList();
        var porRetencion = e.GastosPendientes.Where(g => g.PorRetencion).ToList();
        if (credito.Count > 0)
            t += $" {credito.Count} gasto(s) a crédito con {M(credito.Sum(g => g.Iva))} de IVA esperan su pago: al " +
                 "pagarlos en Cuentas por pagar, la póliza del pago pasa su IVA a acreditable en el mes del pago.";
        if (porRetencion.Count > 0)
            t += $" {porRetencion.Count} gasto(s) con {M(porRetencion.Sum(g => g.Iva))} de IVA retenido: se acredita en la " +
                 "declaración siguiente a la que entera la retención; páselo a acreditable con una póliza en ese mes.";
        if (e.Avisos.Count > 0) t += " " + string.Join(" ", e.Avisos);
        return t;
    }

    /// <summary>Estado vacío con un mensaje (lo usa la pantalla y como Emite=false).</summary>
    public static EstadoIvaMes SinDatos(string motivo) => Vacio(motivo, Array.Empty<GastoIvaPendiente>());

    private static EstadoIvaMes Vacio(string motivo, IReadOnlyList<GastoIvaPendiente> gastos) => new(
        Array.Empty<RenglonIvaMes>(), 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m,
        Array.Empty<PolizaDeterminacionIva>(), gastos, Array.Empty<string>(), motivo, 0m, 0m);

    /// <summary>
    /// Half a cent rounds away from zero, as with money: 0.005 becomes 0.01.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Invariant culture gives a comma for thousands and a dot for decimals, whatever the machine's
    /// locale.
    /// </summary>
    private static string M(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);
    private static string D(DateTime f) => f.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
}
