/*
 * Computes the annual inflation adjustment from monthly account balances and an INPC table, with
 * no database or IO. Accounts are classed as credit, debt or outside, either by the SAT
 * grouping-code prefix table or by a marker value read from the account. Calcular checks the
 * period and the balance counts, gets the factor from FactorAnual, and averages the non-negative
 * monthly balances per class. It multiplies the difference of the averages by the factor to get an
 * accumulable or deductible amount. Any failed check returns a result whose Rechazo holds the
 * reason and whose figures are zero; Resumen turns either kind of result into one sentence.
 */
using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Resultado del ajuste anual por inflación (art. 44 y 45 LISR): lo que el contador
/// calcula cada año con sus bases.
/// </summary>
public sealed record ResultadoAjusteInflacion(
    /// <summary>Por qué no se calculó; null si el cálculo se hizo completo.</summary>
    string? Rechazo,
    int Meses,
    decimal? InpcFinal,
    decimal? InpcInicial,
    decimal Factor,
    decimal CreditosPromedio,
    decimal DeudasPromedio,
    /// <summary>Ajuste ACUMULABLE (deudas mayores que créditos): se reporta como ingreso.</summary>
    decimal AjusteAcumulable,
    /// <summary>Ajuste DEDUCIBLE (créditos mayores que deudas): se reporta como gasto.</summary>
    decimal AjusteDeducible,
    IReadOnlyList<RenglonAjusteInflacion> Detalle,
    IReadOnlyList<string> Avisos)
{
    /// <summary>
    /// Results built by Calcular's rejection helper always carry a reason; the complete result
    /// passes null, so this is the one test callers need before reading the figures.
    /// </summary>
    public bool EsValido => Rechazo is null;
}

/// <summary>Motor del ajuste anual por inflación. Sin base de datos, sin IO.</summary>
public static class AjusteAnualInflacion
{
    /// <summary>
    /// Clasifica un código agrupador del SAT. Importa el PREFIJO: una subcuenta
    /// hereda la clase de su raíz.
    ///
    /// Una cuenta que no reconoce queda FUERA.
    /// </summary>
    public static (ClaseAjusteInflacion Clase, string Motivo) ClasePorAgrupador(string? codigoAgrupador)
    {
        // Null and whitespace collapse to an empty code, which gets its own reason instead of
        // reaching the prefix table.
        var codigo = (codigoAgrupador ?? "").Trim();
        if (codigo.Length == 0)
            return (ClaseAjusteInflacion.Fuera, "sin código agrupador");

        // El más largo de cada grupo debe probarse antes que su raíz: 213.03 no es 213.
        foreach (var (raiz, clase, motivo) in ClasificacionAgrupador)
            if (Es(codigo, raiz)) return (clase, motivo);

        return (ClaseAjusteInflacion.Fuera, "no es un crédito ni una deuda en dinero");
    }

    /// <summary>
    /// Matches the exact code or the code followed by a dot, with ordinal comparison, so "102.01"
    /// falls under "102" but "1020" does not.
    /// </summary>
    static bool Es(string a, string raiz) =>
        a == raiz || a.StartsWith(raiz + ".", StringComparison.Ordinal);

    /// <summary>
    /// The first matching entry wins, so order matters: "213.03" sits before "213", which sends ISR
    /// payable and its subaccounts outside while the other 213 subaccounts stay as debt. Entries
    /// marked Fuera give a specific reason instead of the generic one.
    /// </summary>
    static readonly (string Raiz, ClaseAjusteInflacion Clase, string Motivo)[] ClasificacionAgrupador =
    [
        // ── Créditos: si superan a las deudas generan ajuste DEDUCIBLE ──────
        ("101", ClaseAjusteInflacion.Fuera, "efectivo en caja (art. 45 LISR)"),
        ("102", ClaseAjusteInflacion.Credito, "bancos"),
        ("103", ClaseAjusteInflacion.Credito, "inversiones"),
        ("104", ClaseAjusteInflacion.Credito, "instrumentos financieros"),
        ("105", ClaseAjusteInflacion.Credito, "clientes"),
        ("106", ClaseAjusteInflacion.Credito, "cuentas por cobrar"),
        ("107", ClaseAjusteInflacion.Credito, "deudores diversos"),
        ("108", ClaseAjusteInflacion.Fuera,
            "estimación de incobrables: no disminuye los créditos"),
        ("113", ClaseAjusteInflacion.Credito, "impuestos a favor"),
        ("114", ClaseAjusteInflacion.Fuera, "pagos provisionales (art. 45 LISR)"),
        ("120", ClaseAjusteInflacion.Fuera, "anticipo a proveedores: se recibe en bienes"),
        ("184", ClaseAjusteInflacion.Credito, "depósitos en garantía"),
        ("186", ClaseAjusteInflacion.Credito, "cuentas por cobrar a largo plazo"),
        ("190", ClaseAjusteInflacion.Credito, "instrumentos financieros a largo plazo"),

        // ── Deudas: si superan a los créditos generan ajuste ACUMULABLE ─────
        ("201", ClaseAjusteInflacion.Deuda, "proveedores"),
        ("202", ClaseAjusteInflacion.Deuda, "cuentas por pagar"),
        ("203", ClaseAjusteInflacion.Fuera, "cobros anticipados: se pagan en bienes o servicios"),
        ("204", ClaseAjusteInflacion.Deuda, "instrumentos financieros"),
        ("205", ClaseAjusteInflacion.Deuda, "acreedores diversos"),
        ("206", ClaseAjusteInflacion.Fuera, "anticipo de clientes: se paga en bienes"),
        ("207", ClaseAjusteInflacion.Fuera, "impuestos trasladados sin clasificar como cobrados"),
        ("208", ClaseAjusteInflacion.Deuda, "impuestos trasladados cobrados"),
        ("209", ClaseAjusteInflacion.Fuera, "impuestos trasladados no cobrados: todavía no se causan"),
        ("210", ClaseAjusteInflacion.Deuda, "sueldos y salarios por pagar"),
        ("211", ClaseAjusteInflacion.Deuda, "cuotas de seguridad social por pagar"),
        ("212", ClaseAjusteInflacion.Deuda, "impuesto sobre nómina por pagar"),
        ("213.03", ClaseAjusteInflacion.Fuera,
            "ISR por pagar: nace de una partida no deducible (art. 46 LISR)"),
        ("213", ClaseAjusteInflacion.Deuda, "impuestos y derechos por pagar"),
        ("214", ClaseAjusteInflacion.Deuda, "dividendos por pagar"),
        ("215", ClaseAjusteInflacion.Deuda, "PTU por pagar"),
        ("216", ClaseAjusteInflacion.Deuda, "impuestos retenidos"),
        ("217", ClaseAjusteInflacion.Deuda, "pagos por cuenta de terceros"),
        ("218", ClaseAjusteInflacion.Deuda, "otros pasivos"),
        ("251", ClaseAjusteInflacion.Deuda, "acreedores a largo plazo"),
        ("252", ClaseAjusteInflacion.Deuda, "cuentas por pagar a largo plazo"),
        ("253", ClaseAjusteInflacion.Fuera, "cobros anticipados a largo plazo"),
        ("254", ClaseAjusteInflacion.Deuda, "instrumentos financieros a largo plazo"),
        ("256", ClaseAjusteInflacion.Deuda, "otros pasivos a largo plazo"),
    ];

    /// <summary>Clase marcada en la casilla de una cuenta, o null si no hay.</summary>
    public static ClaseAjusteInflacion? ClaseDeCasilla(string? valor) =>
        (valor ?? "").Trim().ToUpperInvariant() switch
        {
            "CREDITO" => ClaseAjusteInflacion.Credito,
            "DEUDA" => ClaseAjusteInflacion.Deuda,
            "FUERA" => ClaseAjusteInflacion.Fuera,
            _ => null,
        };

    /// <summary>
    /// Inverse of ClaseDeCasilla: " credito" is parsed case-insensitively to Credito and written
    /// back as "Credito"; null or an unknown value gives null.
    /// </summary>
    public static string? ValorDeCasilla(ClaseAjusteInflacion? c) => c switch
    {
        ClaseAjusteInflacion.Credito => "Credito",
        ClaseAjusteInflacion.Deuda => "Deuda",
        ClaseAjusteInflacion.Fuera => "Fuera",
        _ => null,
    };

    /// <summary>
    /// Any value other than Credito or Deuda, Fuera included, is shown as "No entra".
    /// </summary>
    public static string Texto(ClaseAjusteInflacion c) => c switch
    {
        ClaseAjusteInflacion.Credito => "Crédito",
        ClaseAjusteInflacion.Deuda => "Deuda",
        _ => "No entra",
    };

    /// <summary>
    /// Used only by Resumen for N2 formatting, so amounts show with Mexican digit grouping and
    /// decimal point.
    /// </summary>
    static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>
    /// Factor anual: INPC del último mes entre el INPC del mes anterior al inicio
    /// del ejercicio. Para ejercicio regular 2025 son dic-2025 / dic-2024 (art. 44
    /// LISR). Truncado a diezmilésimas.
    /// </summary>
    public static decimal? FactorAnual(int ejercicio, int mesInicio, int mesFin,
        IReadOnlyDictionary<(int Anio, int Mes), decimal> inpc,
        out decimal? inpcFinal, out decimal? inpcInicial, out string motivo)
    {
        motivo = "";
        // For a January start in 2025 this is December 2024; for an April start it is March of the
        // same year. Calcular checks the month range first, so the DateTime constructor receives a
        // valid month.
        var mesAnterior = new DateTime(ejercicio, mesInicio, 1).AddMonths(-1);

        // Zero or negative INPC values count as missing, which also keeps the division below away
        // from zero.
        inpcFinal = inpc.TryGetValue((ejercicio, mesFin), out var f) && f > 0 ? f : null;
        inpcInicial = inpc.TryGetValue((mesAnterior.Year, mesAnterior.Month), out var i) && i > 0 ? i : null;

        var falta = new List<string>();
        if (inpcFinal is null) falta.Add($"{mesFin:00}/{ejercicio}");
        if (inpcInicial is null) falta.Add($"{mesAnterior.Month:00}/{mesAnterior.Year}");

        // Both missing months are named in a single message instead of failing on the first.
        if (falta.Count > 0)
        {
            motivo = "Falta el INPC de " + string.Join(" y de ", falta) +
                     ". Captúrelo en Contabilidad → Activos fijos → INPC (lo publica el INEGI): " +
                     "sin él no hay factor de ajuste anual.";
            return null;
        }

        // The factor is the ratio minus one, truncated toward zero: 140.0 / 135.0 = 1.037037…,
        // minus 1 and times 10000 gives 370.37, truncated to 370, so the factor is 0.0370. A
        // negative value such as -0.01234 becomes -0.0123.
        return Math.Truncate((inpcFinal!.Value / inpcInicial!.Value - 1m) * 10000m) / 10000m;
    }

    /// <summary>
    /// Calcula el ajuste anual a partir de los saldos mensuales de cada cuenta. Solo
    /// cuentan los saldos positivos: un mes de saldo contrario cuenta en cero.
    /// </summary>
    public static ResultadoAjusteInflacion Calcular(
        int ejercicio, int mesInicio, int mesFin,
        IEnumerable<SaldosCuentaAjuste> cuentas,
        IReadOnlyDictionary<(int Anio, int Mes), decimal> inpc)
    {
        RenglonAjusteInflacion[] vacio = [];
        // Rejection results carry the reason, zero figures and empty lists.
        ResultadoAjusteInflacion Mns(string m) => new(
            m, 0, null, null, 0m, 0m, 0m, 0m, 0m, vacio, []);

        // Besides keeping the period inside one year, this guarantees at least one month, so the
        // divisions by meses below never divide by zero.
        if (mesInicio < 1 || mesFin > 12 || mesInicio > mesFin)
            return Mns("El ejercicio tiene que ir de un mes a otro posterior dentro del mismo año.");

        var meses = mesFin - mesInicio + 1;
        // The sequence is materialized once because it is enumerated by Any and again by the loop.
        var lista = cuentas.ToList();

        // Every account, Fuera ones included, must have exactly one balance per month; an empty
        // account list passes and yields zero averages.
        if (lista.Any(c => c.SaldosMensuales.Count != meses))
            return Mns($"Cada cuenta necesita un saldo por cada uno de los {meses} meses del ejercicio.");

        var factor = FactorAnual(ejercicio, mesInicio, mesFin, inpc,
            out var inpcFin, out var inpcIni, out var motivoInpc);
        // The period and balance counts are checked before the INPC, so those errors are reported
        // even when an index is also missing.
        if (factor is null) return Mns(motivoInpc);

        var avisos = new List<string>();
        var detalle = new List<RenglonAjusteInflacion>();
        decimal sumaCreditos = 0m, sumaDeudas = 0m;
        var negativas = new List<string>();

        // Fuera accounts are skipped entirely and do not appear in Detalle.
        foreach (var c in lista.Where(c => c.Clase != ClaseAjusteInflacion.Fuera))
        {
            decimal total = 0m;
            bool hayNegativo = false;
            // A negative month adds nothing but still counts in the divisor: balances 100, -50 and
            // 200 over 3 months give a total of 300 and an average of 100.
            foreach (var s in c.SaldosMensuales)
            {
                if (s < 0m) hayNegativo = true;   // un mes de crédito pasado a deuda
                else total += s;
            }
            if (hayNegativo) negativas.Add($"{c.Cuenta} {c.Nombre}");

            // The rounded per-account average is only for the detail row; the class sums use
            // unrounded totals, so detail rows may not add up to the class averages to the cent.
            var promedio = R(total / meses);
            detalle.Add(new RenglonAjusteInflacion(
                c.Cuenta, c.Nombre, c.Clase, c.PorCasilla, promedio));

            // Every class other than Credito that reaches this point is summed as debt.
            if (c.Clase == ClaseAjusteInflacion.Credito) sumaCreditos += total;
            else sumaDeudas += total;
        }

        // At most 8 accounts are named; with 11, the first 8 are listed followed by "y 3 más".
        if (negativas.Count > 0)
            avisos.Add("Estas cuentas tuvieron en algún mes un saldo del lado contrario al de su " +
                       "clase y ese mes contó en cero: " +
                       string.Join("; ", negativas.Take(8)) +
                       (negativas.Count > 8 ? $" y {negativas.Count - 8} más" : "") +
                       ". Si un banco sobregirado fue una deuda, márquelo en la cuenta.");

        var creditos = R(sumaCreditos / meses);
        var deudas = R(sumaDeudas / meses);
        decimal acumulable = 0m, deducible = 0m;
        // Example: debts 1,500.00, credits 1,000.00 and factor 0.0370 give an accumulable
        // adjustment of 18.50. Equal averages leave both amounts at zero.
        if (deudas > creditos) acumulable = R((deudas - creditos) * factor.Value);
        else if (creditos > deudas) deducible = R((creditos - deudas) * factor.Value);

        // With a negative factor the product keeps the sign of the factor and stays in the field
        // chosen by comparing the averages; this warning flags that case.
        if (factor.Value < 0m)
            avisos.Add("El factor salió negativo (" + factor.Value.ToString("0.0000", CultureInfo.InvariantCulture) +
                       "): hubo deflación en el ejercicio. El ajuste cambia de signo; revise el resultado con su contador.");
        if (meses != 12)
            avisos.Add($"Ejercicio irregular de {meses} meses: el promedio se divide entre {meses} " +
                       "y el factor parte del INPC del mes anterior a su inicio.");

        // Detail rows are ordered by the class value, then by account code with ordinal
        // comparison.
        return new ResultadoAjusteInflacion(
            null, meses, inpcFin, inpcIni, factor.Value,
            creditos, deudas, acumulable, deducible,
            detalle.OrderBy(d => d.Clase).ThenBy(d => d.Cuenta, StringComparer.Ordinal).ToList(),
            avisos);
    }

    /// <summary>Una frase de lo que sale, para el resumen y para la pantalla.</summary>
    public static string Resumen(ResultadoAjusteInflacion r)
    {
        // A false EsValido means Rechazo is set, so the reason is returned as the whole summary.
        if (!r.EsValido) return r.Rechazo!;

        var f = r.Factor.ToString("0.0000", CultureInfo.InvariantCulture);
        // Calcular fills at most one of the two amounts, so the order of these checks only selects
        // the matching sentence.
        if (r.AjusteAcumulable > 0)
            return $"Deudas promedio {r.DeudasPromedio.ToString("N2", Mx)} mayores que créditos " +
                   $"{r.CreditosPromedio.ToString("N2", Mx)}: ajuste ACUMULABLE de " +
                   $"{r.AjusteAcumulable.ToString("N2", Mx)} (factor {f}).";
        if (r.AjusteDeducible > 0)
            return $"Créditos promedio {r.CreditosPromedio.ToString("N2", Mx)} mayores que deudas " +
                   $"{r.DeudasPromedio.ToString("N2", Mx)}: ajuste DEDUCIBLE de " +
                   $"{r.AjusteDeducible.ToString("N2", Mx)} (factor {f}).";
        return $"Créditos y deudas promedio iguales ({r.CreditosPromedio.ToString("N2", Mx)}): no hay ajuste (factor {f}).";
    }

    /// <summary>
    /// Rounds to cents with halves away from zero: 18.505 becomes 18.51 and -18.505 becomes -18.51.
    /// </summary>
    static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
