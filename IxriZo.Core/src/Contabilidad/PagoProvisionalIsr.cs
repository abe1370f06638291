using System.Globalization;
using IxriZo.Core.Nomina;
using static IxriZo.Core.Nomina.IsrCalculo;

namespace IxriZo.Core.Contabilidad;

public static class PagoProvisionalIsr
{
        public static RegimenPagoProvisional? RegimenDe(string claveRegimen, string rfc, out string motivo)
        {
                motivo = "";
                       // A null regime code or RFC is treated as empty rather than throwing.
                       var clave = (claveRegimen ?? "").Trim();
                       // Only the length of the RFC is used: 12 characters for a legal entity and
                       // 13 for an individual; no other length identifies either one.
                       var len = (rfc ?? "").Trim().Length;
                       if (clave.Length == 0)
                       {
                           motivo = "La razón social no tiene capturado su régimen fiscal del ejercicio. Captúrelo en «Datos del ejercicio…» de esta pantalla.";
                           return null;
                       }
                       switch (clave)
                       {
                           // Guarded cases must come before the plain "601" and "612" cases,
                           // because a switch takes the first pattern that matches.
                           case "601" when len == 13:
                               motivo = "El régimen 601 es de personas morales y el RFC es de persona física (13 caracteres). Revise la razón social.";
                               return null;
                           case "612" when len == 12:
                               motivo = "El régimen 612 es de personas físicas y el RFC es de persona moral (12 caracteres). Revise la razón social.";
                               return null;
                           case "601":
                               return RegimenPagoProvisional.PersonaMoralGeneral;
                           case "612":
                               return RegimenPagoProvisional.PersonaFisicaEmpresarial;
                           case "626" when len == 12: // RESICO PF o PM: el RFC decide cuál.
                               return RegimenPagoProvisional.ResicoPersonaMoral;
                           case "626" when len == 13:
                               return RegimenPagoProvisional.ResicoPersonaFisica;
                           // This is reached for RESICO when the RFC length is neither 12 nor 13,
                           // including an empty RFC.
                           case "626":
                               motivo = "El régimen 626 (RESICO) se calcula distinto para persona física y moral, y el RFC capturado no permite saber cuál es.";
                               return null;
                           default:
                               motivo = $"El pago provisional del régimen {clave} no se calcula en el sistema (solo 601, 612 y 626). Calcúlelo con su contador.";
                               return null;
                       }
        }

    /// <summary>Texto corto del régimen, para mostrar junto al resultado.
    /// </summary>
    public static string Texto(RegimenPagoProvisional r) => r switch
    {
        RegimenPagoProvisional.PersonaMoralGeneral => "Persona moral, régimen general (art. 14 LISR)",
        RegimenPagoProvisional.PersonaFisicaEmpresarial => "Persona física con actividad empresarial (art. 106 LISR)",
        RegimenPagoProvisional.ResicoPersonaFisica => "RESICO persona física (art. 113-E LISR)",
        _ => "RESICO persona moral (art. 207 LISR)",
    };

    /// <summary>¿Los ingresos se acumulan a la base del pago? El RESICO de personas físicas no acumula: paga la tasa del tramo del mes sobre los cobros del mes.
    /// </summary>
    public static bool Acumula(RegimenPagoProvisional r) => r != RegimenPagoProvisional.ResicoPersonaFisica;
    /// <summary>¿El régimen permite restar deducciones y pérdidas?
    /// </summary>
    public static bool Deduce(RegimenPagoProvisional r) => r is RegimenPagoProvisional.PersonaFisicaEmpresarial or RegimenPagoProvisional.ResicoPersonaMoral;

    /// <summary>De dónde se sugiere tomar los importes del cálculo: del libro para la persona moral del régimen general, de los CFDI para los demás regímenes.
    /// </summary>
    public static FuentePagoProvisional FuenteSugerida(RegimenPagoProvisional r) => r == RegimenPagoProvisional.PersonaMoralGeneral
        ? FuentePagoProvisional.Libro
        : FuentePagoProvisional.Cfdi;

    /// <summary>La tarifa anual acumulada para el número de meses del ejercicio: cada límite se multiplica por los meses transcurridos y la cuota fija también (art. 96 LISR para personas físicas, art. 14 para personas morales).
    /// </summary>
    public static IReadOnlyList<Rango> TarifaAcumulada(IReadOnlyList<Rango> mensual, int meses)
    {
                // Only 1 to 12 months are accepted, since the table is accumulated within a single
                // fiscal year.
                if (meses is < 1 or > 12) throw new ArgumentOutOfRangeException(nameof(meses));
                       // Sorting by lower limit lets each tier start one cent above the previous
                       // scaled upper limit, so the input order of the monthly table does not
                       // matter.
                       var baseOrdenada = mensual.OrderBy(r => r.LimiteInferior).ToList();
                           var acumulada = new List<Rango>(baseOrdenada.Count);
                           decimal? limiteAnterior = null;
                           foreach (var r in baseOrdenada)
                           {
                               // El último tramo abierto (límite superior null) se queda abierto.
                               var inferior = limiteAnterior is { } ant ? ant + 0.01m : r.LimiteInferior;
                               // Each upper limit is scaled by the months elapsed; with a monthly
                               // limit of 10,000.00 and meses = 3 it becomes 30,000.00, and the
                               // next tier then starts at 30,000.01.
                               decimal? superior = r.LimiteSuperior is { } s ? s * meses : null;
                               // The fixed fee scales with the months as well, while the
                               // percentage on the excess stays the same as in the monthly table.
                               acumulada.Add(new Rango(inferior, superior, r.CuotaFija * meses, r.PorcentajeExcedente));
                               limiteAnterior = superior;
                           }
                           return acumulada;
    }

    /// <summary>La tasa del tramo de la tabla del RESICO de personas físicas donde cae el ingreso del mes, o null si el ingreso pasa del último tramo.
    /// </summary>
    public static decimal? TasaResico(decimal ingresoMes, IReadOnlyList<TramoResico> tabla)
    {
                // Tiers are checked from the lowest upper limit upward, so the first one that
                // covers the income wins; an income exactly on a limit takes that tier's rate.
                foreach (var t in tabla.OrderBy(t => t.LimiteSuperior))
                    if (ingresoMes <= t.LimiteSuperior) return t.Tasa;
                       // An empty table also ends up here, so null means either "over the last
                       // tier" or "no tiers".
                       return null;
    }



    // --- Tabla del RESICO de personas físicas (art. 113-E LISR): tramos de ingreso fijos y tasa sobre lo cobrado en el mes.
    /// <summary>La tabla del RESICO de personas físicas como valor de respaldo.
    /// </summary>
    public static IReadOnlyList<TramoResico> TablaResicoLey { get; } =
                [
                    // Art. 113-E LISR. La tasa la define el ingreso del MES y se aplica a todo el mes.
                    new TramoResico(25_000.00m, 0.0100m),
                    new TramoResico(50_000.00m, 0.0110m),
                    new TramoResico(83_333.33m, 0.0150m),
                    new TramoResico(208_333.33m, 0.0200m),
                    new TramoResico(3_500_000.00m, 0.0250m),
                ];

    /// <summary>Tope anual para aplicar el RESICO (la tabla llega hasta 3.5 millones al año).
    /// </summary>
    public const decimal TopeAnualResico = 3_500_000.00m;

    // --- Cálculo completo: toma la entrada, decide el régimen y devuelve el resultado. Nunca adivina límites: lo que falta en la base se reporta.
    /// <summary>El cálculo del pago provisional del mes. Devuelve el resultado encadenado y la memoria de cálculo; si falta un dato (el coeficiente de utilidad es el caso normal de las empresas), el campo Motivo lo dice y ningún número se llena.
    /// </summary>
    public static ResultadoPagoProvisional Calcular(EntradaPagoProvisional e)
    {
                // Validation runs before dispatch, so no regime calculation ever sees a month
                // outside 1 to 12 or a negative amount.
                if (e.Mes is < 1 or > 12) return No("El mes del pago tiene que estar entre 1 y 12.");
                       if (e.Ingresos < 0 || e.Deducciones < 0 || e.PtuPagada < 0 || e.PerdidasPorAmortizar < 0 || e.PagosAnteriores < 0 || e.Retenciones < 0)
                           return No("Ningún importe del cálculo puede ser negativo; revise los datos del ejercicio.");
                       // The PTU month is optional; it is only checked when it is given.
                       if (e.MesPagoPtu is { } m && m is < 1 or > 12) return No("El mes de pago de la PTU tiene que estar entre 1 y 12.");
                       // Any regime value other than the three named ones falls through to the
                       // legal-entity RESICO calculation.
                       return e.Regimen switch
                           {
                               RegimenPagoProvisional.PersonaMoralGeneral => PersonaMoral(e),
                               RegimenPagoProvisional.PersonaFisicaEmpresarial => PersonaFisica(e),
                               RegimenPagoProvisional.ResicoPersonaFisica => ResicoPf(e),
                               _ => ResicoPm(e),
                           };
    }

    // --- Persona moral, art. 14 LISR. Utilidad fiscal = ingresos × coeficiente; a eso se le restan la PTU que se alcanza a deducir y las pérdidas.
    private static ResultadoPagoProvisional PersonaMoral(EntradaPagoProvisional e)
    {
                if (e.CoeficienteUtilidad is not { } coef)
                    return No("Sin coeficiente de utilidad no hay pago provisional: es el primer ejercicio (art. 14 LISR) o no se ha capturado el de la última declaración anual. Captúrelo en los datos del ejercicio.");
                       // The coefficient is a fraction, so 0.0823 means 8.23 % of income is the
                       // estimated profit.
                       if (coef < 0 || coef > 1) return No("El coeficiente de utilidad tiene que estar entre 0 y 1 (por ejemplo, 0.0823).");
                       var r = new List<RenglonPagoProvisional>();
            var avisos = new List<string>();
            r.Add(new("Ingresos nominales acumulados", R(e.Ingresos)));
            r.Add(new("Coeficiente de utilidad", coef));
                       // For example, income of 1,000,000.00 with a coefficient of 0.0823 gives an
                       // estimated profit of 82,300.00.
                       var utilidad = R(e.Ingresos * coef);
                       r.Add(new("Utilidad fiscal estimada", utilidad));

                       // La PTU pagada se resta por octavos de mayo a diciembre (art. 14 LISR); de enero a abril no se resta nada.
                       var ptu = 0m;
                       if (e.PtuPagada > 0)
                           {
                               // Unlike the flow-based regimes, this one still deducts PTU when
                               // the month is missing, and only adds a warning.
                               if (e.MesPagoPtu is null) avisos.Add("La PTU del ejercicio está capturada sin su mes de pago; se resta de mayo a diciembre de todos modos.");
                               // The PTU is deducted in eighths from May: in July (month 7) 3/8 of
                               // the paid PTU is deducted, and in December all of it.
                               if (e.Mes >= 5)
                                   ptu = R(e.PtuPagada * (e.Mes - 4) / 8m);
                           }
                           // The PTU deduction is capped at the profit, so it never turns the base
                           // negative.
                           ptu = Math.Min(ptu, utilidad);
                           if (ptu > 0) r.Add(new("PTU pagada en el ejercicio (la parte de mayo a este mes)", -ptu));

                   var despuesPtu = utilidad - ptu;
                       // Losses are applied only up to what remains after PTU, and never below
                       // zero.
                       var perdida = Math.Min(e.PerdidasPorAmortizar, Math.Max(0, despuesPtu));
                       if (perdida > 0) r.Add(new("Pérdidas fiscales por amortizar", -perdida));

                   var baseGravable = Math.Max(0, despuesPtu - perdida);
                       r.Add(new("Resultado fiscal (base del pago)", baseGravable));

                       var isr = R(baseGravable * e.TasaPersonaMoral);
                       r.Add(new($"ISR del periodo ({e.TasaPersonaMoral:P0})", isr));

                       return Cerrar(r, avisos, baseGravable, isr, e, perdida, ptu);
    }

    // --- Persona física, art. 106 LISR. La base acumulada a la fecha se grava con la tarifa del art. 96 acumulada a los meses transcurridos (ver TarifaAcumulada).
    private static ResultadoPagoProvisional PersonaFisica(EntradaPagoProvisional e)
    {
                if (e.TarifaMensual is not { Count: > 0 } tarifaMensual)
                    return No("Falta la tarifa mensual del ISR (art. 96) del ejercicio. Captúrela en Nómina → Tablas fiscales.");
                       var r = new List<RenglonPagoProvisional>();
            var avisos = new List<string>();
            r.Add(new("Ingresos cobrados acumulados", R(e.Ingresos)));
            r.Add(new("Deducciones autorizadas pagadas acumuladas", -R(e.Deducciones)));
                       var utilidad = R(e.Ingresos - e.Deducciones);
                       r.Add(new(utilidad >= 0 ? "Utilidad acumulada" : "Pérdida acumulada", utilidad));

                       // La PTU se resta desde el mes en que se pagó; sin mes de pago no se resta y se deja el aviso.
                       var ptu = PtuDeFlujo(e, Math.Max(0, utilidad), avisos);
                       if (ptu > 0) r.Add(new("PTU pagada en el ejercicio", -ptu));

                   // The accumulated loss is floored at zero here, so the base and the losses
                   // applied are never negative.
                   var despuesPtu = Math.Max(0, utilidad - ptu);
                       var perdida = Math.Min(e.PerdidasPorAmortizar, despuesPtu);
                       if (perdida > 0) r.Add(new("Pérdidas fiscales por amortizar", -perdida));

                   var baseGravable = despuesPtu - perdida;
                       r.Add(new("Base gravable acumulada", baseGravable));

                       // The year-to-date base is taxed with the monthly table scaled to e.Mes
                       // months, not with the monthly table itself.
                       var isr = IxriZo.Core.Nomina.IsrCalculo.CalcularRetencion(baseGravable, TarifaAcumulada(tarifaMensual, e.Mes));
            r.Add(new($"ISR con la tarifa acumulada a {e.Mes} {(e.Mes == 1 ? "mes" : "meses")}", isr));

                       return Cerrar(r, avisos, baseGravable, isr, e, perdida, ptu);
    }

    // --- RESICO persona física, art. 113-E LISR. La tasa del tramo sobre lo cobrado en el mes, sin acumular. La tabla viene en e.TablaResico.
    private static ResultadoPagoProvisional ResicoPf(EntradaPagoProvisional e)
    {
                if (e.TablaResico is not { Count: > 0 } tabla)
                    return No("Falta la tabla de tasas del RESICO de personas físicas. Captúrela en los datos del ejercicio.");
                       var r = new List<RenglonPagoProvisional>();
            var avisos = new List<string>();
            // Here Ingresos is the income collected in the month only, not year-to-date, and the
            // same figure picks the rate and is taxed.
            var ingreso = R(e.Ingresos);
            r.Add(new("Ingresos cobrados en el mes", ingreso));

                   var tasa = TasaResico(ingreso, tabla);
                       if (tasa is not { } t)
                           return No($"Los ingresos del mes ({ingreso.ToString("N2", Mx)}) pasan del último tramo de la tabla del RESICO. Quien pasa de 3.5 millones al año deja el RESICO; revise el régimen con su contador.");
                       r.Add(new("Tasa aplicable", t));

                       var isr = R(ingreso * t);
                       r.Add(new("ISR del mes", isr));

                       // El RESICO de persona física no acumula ni se compensa contra pagos del ejercicio: lo ya pagado no se resta.
                       return Cerrar(r, avisos, ingreso, isr, e with { PagosAnteriores = 0 }, 0, 0);
    }

    // --- RESICO persona moral, art. 207 LISR: paga sobre la utilidad acumulada del ejercicio.
    private static ResultadoPagoProvisional ResicoPm(EntradaPagoProvisional e)
    {
                // No coefficient or table is required; the legal-entity rate is applied to the
                // accumulated profit just as in the general regime.
                var r = new List<RenglonPagoProvisional>();
            var avisos = new List<string>();
            r.Add(new("Ingresos cobrados acumulados", R(e.Ingresos)));
            r.Add(new("Deducciones autorizadas pagadas acumuladas", -R(e.Deducciones)));
                       var utilidad = R(e.Ingresos - e.Deducciones);
                       r.Add(new(utilidad >= 0 ? "Utilidad acumulada" : "Pérdida acumulada", utilidad));
                       var ptu = PtuDeFlujo(e, Math.Max(0, utilidad), avisos);
                       if (ptu > 0) r.Add(new("PTU pagada en el ejercicio", -ptu));
                       var despuesPtu = Math.Max(0, utilidad - ptu);
                       var perdida = Math.Min(e.PerdidasPorAmortizar, despuesPtu);
                       if (perdida > 0) r.Add(new("Pérdidas fiscales por amortizar", -perdida));
                       var baseGravable = despuesPtu - perdida;
                       r.Add(new("Utilidad fiscal (base del pago)", baseGravable));

                       var isr = R(baseGravable * e.TasaPersonaMoral);
                       r.Add(new($"ISR del periodo ({e.TasaPersonaMoral:P0})", isr));

                       return Cerrar(r, avisos, baseGravable, isr, e, perdida, ptu);
    }

    /// <summary>La PTU pagada en el ejercicio que se alcanza a restar en el flujo acumulado (art. 106/207 LISR): solo desde el mes en que se pagó; antes de su mes aún no es deducible. Sin mes capturado no se resta, con aviso.
    /// </summary>
    private static decimal PtuDeFlujo(EntradaPagoProvisional e, decimal utilidad, List<string> avisos)
    {
                if (e.PtuPagada <= 0) return 0;
                       if (e.MesPagoPtu is not { } mes) { avisos.Add("La PTU del ejercicio está capturada sin su mes de pago; no se resta hasta que se capture."); return 0; }
                       // Before the month in which it was paid, the PTU is not deducted at all;
                       // from that month on it is deducted in full, up to the profit.
                       if (e.Mes < mes) return 0;
                       return Math.Min(R(e.PtuPagada), utilidad);
    }

    // --- Cierra el régimen aplicando los pagos anteriores y las retenciones, igual en todos: el pago del mes no baja de cero y se lleva a pesos.
    private static ResultadoPagoProvisional Cerrar(List<RenglonPagoProvisional> r, List<string> avisos, decimal baseGravable, decimal isr, EntradaPagoProvisional e, decimal perdida, decimal ptu)
    {
                if (e.PagosAnteriores > 0) r.Add(new("Pagos provisionales anteriores del ejercicio", -R(e.PagosAnteriores)));
                       if (e.Retenciones > 0) r.Add(new(Acumula(e.Regimen) ? "ISR retenido acumulado" : "ISR retenido en el mes", -R(e.Retenciones)));
                       // Raw amounts are subtracted here even though the breakdown rows show
                       // rounded ones, so the two can differ by cents.
                       var aPagar = isr - e.PagosAnteriores - e.Retenciones;
                       if (aPagar < 0) avisos.Add("Lo ya pagado y lo retenido superan al ISR del periodo: el pago del mes es cero (un pago provisional no da saldo a favor).");
                       // A negative result becomes zero before the peso adjustment, so the amount
                       // due is never negative and no credit balance carries over.
                       var aCargo = DiotCalculo.AjustePesos(Math.Max(0, aPagar));
                       r.Add(new("ISR a cargo (en pesos, art. 20 CFF)", aCargo));
                       // A null reason marks success; No() is the only path that fills it, and it
                       // leaves every amount at zero and the breakdown empty.
                       return new(null, r, baseGravable, isr, aCargo, perdida, ptu, avisos);
    }

    private static ResultadoPagoProvisional No(string motivo) => new(motivo, [], 0, 0, 0, 0, 0, []);
    /// <summary>
    /// Cent rounding uses away-from-zero, so 0.005 becomes 0.01 instead of the default banker's
    /// rounding to even.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Used only to format the income with thousands separators in the out-of-table message.
    /// </summary>
    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");
}
