using System.Globalization;
using IxriZo.Core.Nomina;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Cálculo ANUAL del ISR del ejercicio. Persona moral: utilidad contable + partidas de conciliación ± ajuste anual por
/// inflación + lo no deducible por exentos a trabajadores = utilidad fiscal antes de la PTU; menos la PTU pagada y las
/// pérdidas amortizables aplicadas = resultado fiscal. Flujo de efectivo (persona física empresarial o PM RESICO):
/// ingresos cobrados − deducciones pagadas. PF RESICO: ingresos × tasa de su tabla anual (art. 113-F).
///
/// Al ISR se le restan pagos provisionales y retenciones; el saldo se ajusta al peso. La renta gravable para la PTU es
/// la utilidad antes de la PTU menos lo no deducible por exentos, y la PTU es el 10 % de ella.
/// </summary>
public static class CalculoAnualIsr
{
    /// <summary>Tasa de PTU (art. 10-I y 122 Ley ISR).</summary>
    public const decimal TasaPtu = 0.10m;

    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>
    /// «Lo no deducible por exentos a trabajadores» (art. 28-XXX): 47 % de las PRESTACIONES EXENTAS cuando el total de
    /// prestaciones exentas del ejercicio NO disminuye respecto del ejercicio anterior; si disminuye, o si no se conoce
    /// el del ejercicio anterior, el 53 %.
    /// </summary>
    public static decimal NoDeducibleExentos(
        decimal exentosEjercicio, decimal? exentosAnterior, out decimal factor, out string explicacion)
    {
        // A negative amount of exempt benefits is treated as zero, so the non-deductible part is
        // never negative and the comparison with the prior year uses the floored figure.
        exentosEjercicio = Math.Max(0m, exentosEjercicio);
        // An equal total counts as "did not decrease" and takes the 47 % factor; a missing
        // prior-year total falls to 53 %.
        if (exentosAnterior is { } ea && exentosEjercicio >= ea)
        {
            factor = 0.47m;
            explicacion = $"47 % de {exentosEjercicio.ToString("N2", Mx)} exentos: las prestaciones exentas no disminuyeron " +
                          $"respecto del ejercicio anterior ({ea.ToString("N2", Mx)}).";
        }
        else
        {
            factor = 0.53m;
            explicacion = exentosAnterior is { } ea53
                ? $"53 % de {exentosEjercicio.ToString("N2", Mx)} exentos: las prestaciones exentas disminuyeron respecto del ejercicio " +
                  $"anterior ({ea53.ToString("N2", Mx)})."
                : $"53 % de {exentosEjercicio.ToString("N2", Mx)} exentos: no hay nómina del ejercicio anterior para saber si disminuyeron.";
        }
        // Example: 100,000.00 exempt with a prior year of 90,000.00 gives 47,000.00; with no prior
        // year it gives 53,000.00.
        return R(exentosEjercicio * factor);
    }

    /// <summary>
    /// Tasa anual del RESICO de persona física según <paramref name="tabla"/>, con la misma lógica de
    /// <see cref="PagoProvisionalIsr.TasaResico"/>; null cuando los ingresos pasan del último tramo.
    /// </summary>
    public static decimal? TasaResicoAnual(decimal ingresoAnual, IReadOnlyList<TramoResico> tabla)
        => PagoProvisionalIsr.TasaResico(ingresoAnual, tabla);

    /// <summary>Tabla anual del RESICO de personas físicas (art. 113-F): límite de ingresos y tasa.</summary>
    public static IReadOnlyList<TramoResico> TablaResicoAnualLey { get; } = new TramoResico[]
    {
        new TramoResico(300000.00m, 0.0100m),
        new TramoResico(600000.00m, 0.0110m),
        new TramoResico(1000000.00m, 0.0150m),
        new TramoResico(2500000.00m, 0.0200m),
        new TramoResico(3500000.00m, 0.0250m),
    };

    public static ResultadoCalculoAnual Calcular(EntradaCalculoAnual e)
    {
        // Every amount is checked before any regime runs, so a rejected input returns the empty
        // result from No with the reason and no rows.
        if (e.PtuPagada < 0 || e.PerdidasPorAmortizar < 0 || e.PagosProvisionales < 0 || e.Retenciones < 0 ||
            e.AjusteInflacionAcumulable < 0 || e.AjusteInflacionDeducible < 0 || e.NoDeducibleExentos < 0 ||
            e.OtrosIngresosPersona < 0 || e.DeduccionesPersonales < 0 || e.Deducciones < 0)
            return No("Ningún importe del cálculo (PTU, pérdidas, pagos, retenciones, ajuste, exentos, deducciones) puede ser negativo.");
        // Both adjustments are summed with opposite signs later; accepting both at once would let
        // one silently cancel the other.
        if (e.AjusteInflacionAcumulable > 0 && e.AjusteInflacionDeducible > 0)
            return No("El ajuste anual por inflación es acumulable o deducible, no las dos cosas.");

        // Any regime not listed, including an unexpected value, is calculated as individual
        // RESICO.
        return e.Regimen switch
        {
            RegimenPagoProvisional.PersonaMoralGeneral            => PersonaMoral(e),
            RegimenPagoProvisional.PersonaFisicaEmpresarial       => DeFlujo(e, true),
            RegimenPagoProvisional.ResicoPersonaMoral             => DeFlujo(e, false),
            _                                                     => ResicoPf(e),
        };
    }

    /// <summary>Persona moral: contable — conciliación — fiscal — ISR a la tasa de persona moral — PTU.</summary>
    private static ResultadoCalculoAnual PersonaMoral(EntradaCalculoAnual e)
    {
        var renglones = new List<RenglonPagoProvisional>();
        var avisos = new List<string>();

        renglones.Add(new RenglonPagoProvisional("Utilidad contable antes del ISR", R(e.UtilidadContable)));
        foreach (PartidaConciliacion p in e.Partidas)
            renglones.Add(new RenglonPagoProvisional((p.Automatica ? "" : "A mano — ") + p.Concepto, R(p.Importe)));
        if (e.AjusteInflacionAcumulable > 0)
            renglones.Add(new RenglonPagoProvisional("Ajuste anual por inflación acumulable (art. 44)", R(e.AjusteInflacionAcumulable)));
        if (e.AjusteInflacionDeducible > 0)
            renglones.Add(new RenglonPagoProvisional("Ajuste anual por inflación deducible (art. 44)", -R(e.AjusteInflacionDeducible)));
        if (e.NoDeducibleExentos > 0)
            renglones.Add(new RenglonPagoProvisional("No deducible de los pagos exentos a los trabajadores (art. 28-XXX)", R(e.NoDeducibleExentos)));

        // The manual and automatic reconciliation items are added with their own sign, so
        // deductions must come in as negative amounts.
        decimal antesPtu = R(e.UtilidadContable
            + e.Partidas.Sum(p => p.Importe)
            + e.AjusteInflacionAcumulable - e.AjusteInflacionDeducible + e.NoDeducibleExentos);
        renglones.Add(new RenglonPagoProvisional("Utilidad fiscal antes de la PTU", antesPtu));

        // Coeficiente de utilidad para el año que viene: utilidad fiscal entre ingresos nominales del ejercicio.
        decimal ingresos = R(e.IngresosNominales + e.Partidas.Where(p => p.EsIngreso).Sum(p => p.Importe));
        decimal? coeficiente = null;
        // The coefficient divides by these income figures, so zero or negative income leaves it
        // null and only adds a warning.
        if (ingresos <= 0)
            avisos.Add("Los ingresos nominales del ejercicio salieron en cero o negativos: no se propone coeficiente de utilidad.");
        else if (antesPtu <= 0)
            avisos.Add("Sin utilidad fiscal no hay coeficiente de utilidad: para los pagos provisionales del ejercicio siguiente se usa el del último ejercicio que sí lo tuvo, sin que sea anterior a cinco años (art. 14-I).");
        else
            coeficiente = Math.Truncate(antesPtu / ingresos * 10000m) / 10000m;   // 4 decimales, a la baja

        return Cerrar(renglones, avisos, e, antesPtu, ptuSobre: antesPtu, coeficiente: coeficiente,
                     isrDe: b => R(b * e.TasaPersonaMoral),
                     conceptoIsr: $"ISR del ejercicio ({e.TasaPersonaMoral:P0})");
    }

    /// <summary>Flujo de efectivo: persona física actividad empresarial (tarifa ANUAL) o PM RESICO (tasa de persona moral).</summary>
    private static ResultadoCalculoAnual DeFlujo(EntradaCalculoAnual e, bool personaFisica)
    {
        // The individual branch needs the annual tariff; an empty list is rejected here rather
        // than producing zero tax.
        if (personaFisica && (e.TarifaAnual is null || e.TarifaAnual.Count == 0))
            return No("Falta la tarifa ANUAL del ISR (art. 152) del ejercicio. Captúrela en Nómina → Tablas fiscales, periodicidad «ANUAL».");

        var renglones = new List<RenglonPagoProvisional>();
        var avisos = new List<string>();
        renglones.Add(new RenglonPagoProvisional("Ingresos cobrados del ejercicio", R(e.IngresosNominales)));
        renglones.Add(new RenglonPagoProvisional("Deducciones autorizadas pagadas del ejercicio", -R(e.Deducciones)));
        foreach (PartidaConciliacion p in e.Partidas)
            renglones.Add(new RenglonPagoProvisional((p.Automatica ? "" : "A mano — ") + p.Concepto, R(p.Importe)));
        if (e.NoDeducibleExentos > 0)
            renglones.Add(new RenglonPagoProvisional("No deducible de los pagos exentos a los trabajadores (art. 28-XXX)", R(e.NoDeducibleExentos)));

        decimal antesPtu = R(e.IngresosNominales - e.Deducciones + e.Partidas.Sum(p => p.Importe) + e.NoDeducibleExentos);
        renglones.Add(new RenglonPagoProvisional("Utilidad fiscal antes de la PTU", antesPtu));
        // The inflation adjustment is accepted by Calcular for every regime but never enters the
        // cash-flow sum; it only raises a warning.
        if (e.AjusteInflacionAcumulable > 0 || e.AjusteInflacionDeducible > 0)
            avisos.Add("El ajuste anual por inflación es de las personas morales del régimen general: en este régimen no se suma.");

        if (!personaFisica)   // PM RESICO: tasa de persona moral sobre el flujo
            return Cerrar(renglones, avisos, e, antesPtu, ptuSobre: antesPtu, coeficiente: null,
                          isrDe: b => R(b * e.TasaPersonaMoral),
                          conceptoIsr: $"ISR del ejercicio ({e.TasaPersonaMoral:P0})");

        // Persona física actividad empresarial: tarifa ANUAL del art. 152.
        return Cerrar(renglones, avisos, e, antesPtu, ptuSobre: antesPtu, coeficiente: null,
                      isrDe: b => Nomina.IsrCalculo.CalcularRetencion(b, e.TarifaAnual!),
                      conceptoIsr: "ISR con la tarifa anual (art. 152)", personaFisica: true);
    }

    /// <summary>Persona física RESICO: ingresos × tasa de la tabla anual del art. 113-F. Sin deducciones, sin pérdidas, sin PTU.</summary>
    private static ResultadoCalculoAnual ResicoPf(EntradaCalculoAnual e)
    {
        IReadOnlyList<TramoResico>? tabla = e.TablaResicoAnual;
        if (tabla is null || tabla.Count == 0)
            return No("Falta la tabla anual del RESICO de personas físicas (art. 113-F). Captúrela en los datos del ejercicio.");

        var renglones = new List<RenglonPagoProvisional>();
        var avisos = new List<string>();
        renglones.Add(new RenglonPagoProvisional("Ingresos cobrados del ejercicio", R(e.IngresosNominales)));
        foreach (PartidaConciliacion p in e.Partidas)
            renglones.Add(new RenglonPagoProvisional((p.Automatica ? "" : "A mano — ") + p.Concepto, R(p.Importe)));

        // Manual items can push income below zero; the base is floored at zero before the rate
        // lookup.
        decimal baseAnual = R(Math.Max(0m, e.IngresosNominales + e.Partidas.Sum(p => p.Importe)));
        if (e.Partidas.Count > 0)
            renglones.Add(new RenglonPagoProvisional("Ingresos del ejercicio para la tabla", baseAnual));
        decimal? tasa = TasaResicoAnual(baseAnual, tabla);
        // A null rate means income is above the last bracket, here 3,500,000.00, and the
        // calculation stops without a result.
        if (tasa is null)
            return No("Los ingresos del año (" + baseAnual.ToString("N2", Mx) +
                      ") pasan del último tramo de la tabla anual del RESICO: quien pasa de 3.5 millones deja el régimen. Revíselo con su contador.");
        renglones.Add(new RenglonPagoProvisional("Tasa aplicable (tabla anual)", tasa.Value));
        decimal isr = R(baseAnual * tasa.Value);
        renglones.Add(new RenglonPagoProvisional("ISR del ejercicio", isr));

        if (e.Deducciones > 0 || e.PtuPagada > 0 || e.PerdidasPorAmortizar > 0 || e.NoDeducibleExentos > 0)
            avisos.Add("El RESICO de persona física no resta deducciones, PTU ni pérdidas: esos datos no se usan.");
        avisos.Add("El RESICO de persona física no calcula aquí la renta gravable de la PTU: si tiene trabajadores, su contador la determina.");

        // PTU paid and losses are zeroed on a copy because Cerrar's RESICO branch skips them, yet
        // they must not leak into the returned figures; ptuSobre null suppresses the
        // profit-sharing block.
        return Cerrar(renglones, avisos, e with { PtuPagada = 0, PerdidasPorAmortizar = 0 }, antesPtu: baseAnual,
                      ptuSobre: null, coeficiente: null, isrDe: _ => isr, conceptoIsr: null);
    }

    /// <summary>
    /// Tramo común: <paramref name="conceptoIsr"/> null = la carga la da el régimen y no hay conciliación contable (RESICO PF).
    /// </summary>
    private static ResultadoCalculoAnual Cerrar(List<RenglonPagoProvisional> r, List<string> avisos,
        EntradaCalculoAnual e, decimal antesPtu, decimal? ptuSobre, decimal? coeficiente,
        Func<decimal, decimal> isrDe, string? conceptoIsr, bool personaFisica = false)
    {
        // These defaults are what RESICO returns, since its branch below never touches gravable,
        // pagada or perdidasAplicadas.
        decimal gravable = antesPtu;
        decimal pagada = 0, perdidasAplicadas = 0, fiscal = antesPtu, isr;

        if (conceptoIsr is not null)
        {
            // ─── Resultado fiscal: quito la PTU pagada y aplico pérdidas amortizables. ───────────
            if (e.PtuPagada > 0)
                r.Add(new RenglonPagoProvisional("PTU pagada en el ejercicio", -R(e.PtuPagada)));
            gravable = R(antesPtu - e.PtuPagada);
            if (gravable < 0)
            {
                // Despite the name, pagada holds the year's tax loss as a positive amount;
                // gravable stays negative.
                pagada = -gravable;
                r.Add(new RenglonPagoProvisional("Pérdida fiscal del ejercicio", gravable));
                avisos.Add("El ejercicio dejó una pérdida fiscal de " + pagada.ToString("N2", Mx) +
                           ": se amortiza en los diez ejercicios siguientes. Súmela, actualizada, a las pérdidas por " +
                           "amortizar de los datos del ejercicio siguiente.");
            }
            else r.Add(new RenglonPagoProvisional("Utilidad fiscal", gravable));

            // Losses are applied only up to a positive profit, so a loss year applies none.
            // Example: profit 80,000, losses 120,000 → applies 80,000, result 0.
            perdidasAplicadas = Math.Min(e.PerdidasPorAmortizar, Math.Max(0m, gravable));
            if (perdidasAplicadas > 0) r.Add(new RenglonPagoProvisional("Pérdidas fiscales de ejercicios anteriores", -perdidasAplicadas));
            fiscal = Math.Max(0m, gravable - perdidasAplicadas);
            r.Add(new RenglonPagoProvisional(personaFisica ? "Resultado fiscal de la actividad empresarial" : "Resultado fiscal", fiscal));

            // Persona física: se le suman los ingresos de otros capítulos y se le restan las deducciones personales.
            if (personaFisica)
            {
                if (e.OtrosIngresosPersona > 0)
                    r.Add(new RenglonPagoProvisional("Ingresos de otros capítulos (capturados)", R(e.OtrosIngresosPersona)));
                if (e.DeduccionesPersonales > 0)
                    r.Add(new RenglonPagoProvisional("Deducciones personales (capturadas)", -R(e.DeduccionesPersonales)));
                // Other income and personal deductions apply after the business losses, and the
                // base is floored at zero.
                fiscal = Math.Max(0m, R(fiscal + e.OtrosIngresosPersona - e.DeduccionesPersonales));
                r.Add(new RenglonPagoProvisional("Base gravable", fiscal));
            }

            isr = isrDe(fiscal);
            r.Add(new RenglonPagoProvisional(conceptoIsr, isr));
        }
        else
        {
            // RESICO PF: la carga viene sola y no hay resultado fiscal que mostrar.
            fiscal = antesPtu;
            isr = isrDe(fiscal);
        }

        // ─── Pagos provisionales y retenciones a favor del contribuyente. ─────────────────────────────────
        if (e.PagosProvisionales > 0) r.Add(new RenglonPagoProvisional("Pagos provisionales del ejercicio", -R(e.PagosProvisionales)));
        if (e.Retenciones > 0)        r.Add(new RenglonPagoProvisional("ISR retenido en el ejercicio", -R(e.Retenciones)));

        // The balance uses the unrounded payments and withholdings; only the final due or refund
        // amount is adjusted to whole pesos.
        decimal saldo = isr - e.PagosProvisionales - e.Retenciones;
        // Cifras en PESOS (art. 20 CFF): el saldo a cargo o a favor se ajusta al peso.
        decimal aCargo = DiotCalculo.AjustePesos(Math.Max(0m, saldo));
        // At most one of the two amounts is above zero, so a single row is added: refund as a
        // negative figure, otherwise tax due, which may be zero.
        decimal aFavor = DiotCalculo.AjustePesos(Math.Max(0m, -saldo));
        r.Add(aFavor > 0
            ? new RenglonPagoProvisional("Saldo a favor (en pesos, art. 20 CFF)", -aFavor)
            : new RenglonPagoProvisional("ISR a cargo (en pesos, art. 20 CFF)", aCargo));

        // ─── PTU: renta gravable = utilidad antes de la PTU pagada y de pérdidas, menos lo no deducible de exentos. ───
        decimal? baseRga = null, ptu = null;
        if (ptuSobre is { } sobre)
        {
            // The profit-sharing base uses the profit before PTU paid and losses, so those two
            // never reduce it. Example: 500,000 minus 47,000 non-deductible gives 453,000 and PTU
            // 45,300.
            baseRga = Math.Max(0m, R(sobre - e.NoDeducibleExentos));
            ptu = R(baseRga.Value * TasaPtu);
            r.Add(new RenglonPagoProvisional("Renta gravable para la PTU (sin la PTU pagada ni las pérdidas, menos lo no deducible de los exentos)", baseRga.Value));
            r.Add(new RenglonPagoProvisional("PTU a repartir (10 %)", ptu.Value));
        }

        if (coeficiente is { } c) r.Add(new RenglonPagoProvisional("Coeficiente de utilidad propuesto para el ejercicio siguiente", c));

        return new ResultadoCalculoAnual(null, r, antesPtu, gravable, pagada, perdidasAplicadas, fiscal, isr, aCargo, aFavor, baseRga, ptu, coeficiente, avisos);
    }

    private static ResultadoCalculoAnual No(string motivo)
        => new(motivo, Array.Empty<RenglonPagoProvisional>(), 0, 0, 0, 0, 0, 0, 0, 0, null, null, null, Array.Empty<string>());

    /// <summary>
    /// Every partial amount is rounded to cents with halves away from zero, so 0.125 becomes 0.13
    /// and −0.125 becomes −0.13.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
