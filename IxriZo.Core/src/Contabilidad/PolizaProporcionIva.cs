using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>IVA acreditable de un mes de una cuenta de IVA por acreditar, con lo ya ajustado para no duplicar.</summary>
public readonly record struct IvaAcreditableMes(string Cuenta, decimal Acreditado, decimal YaAjustado);

/// <summary>IVA propio de un documento, con la proporción propia del documento que manda sobre esa cuenta en ese mes.</summary>
public readonly record struct IvaPropioMes(string Cuenta, decimal Iva, decimal Proporcion);

/// <summary>Plan de la póliza del ajuste de IVA por proporción: para el mes fiscal elegido, parte del IVA de
/// cada cuenta de IVA por acreditar que la tasa del mes no deja acreditar y lo suma a la cuenta de IVA no
/// acreditable; en la misma póliza se abona la cuenta del IVA por acreditar y se carga la de no acreditable.
/// Se arma de las cuentas con su IVA del mes y lo ya ajustado para no duplicar, la proporción general y las
/// de los documentos que la tengan propia. Función pura; si no cambia nada o falta la cuenta de cargo, no hay
/// póliza (partidas vacías y el motivo).</summary>
public sealed record PlanPolizaProporcionIva(IReadOnlyList<PartidaIngreso> Partidas, decimal NoAcreditable, string Motivo, string Aviso)
{
    public bool Emite => Partidas.Count > 0;
}

public static class PolizaProporcionIvaPlan
{
    public const string Origen = "ProporcionIva";

    public static string Folio(int ejercicio, int mes) => $"PIVA-{ejercicio:0000}-{mes:00}";

    public static PlanPolizaProporcionIva Construir(IEnumerable<IvaAcreditableMes> cuentas, decimal? proporcion,
        int ejercicio, int mes, string cuentaNoAcreditable, string cuentaGastos)
        => Construir(cuentas, proporcion, ejercicio, mes, cuentaNoAcreditable, cuentaGastos, null);

    /// <param name="cuentas">IVA acreditable del mes por cuenta de IVA por acreditar, y lo ya ajustado por el
    /// ajuste de ese mes (o los meses que cubrió, si la póliza se emitió en uno después).</param>
    /// <param name="proporcion">Proporción del mes (0-1) para el IVA sin proporción propia; null si no está fijada.</param>
    /// <param name="propios">IVA propio de los documentos con su proporción propia (0-1); null o vacío si este
    /// mes no hubo alguno.</param>
    /// <param name="cuentaNoAcreditable">Cuenta de cargo del IVA que no se acredita (rol IVA_NO_ACREDITABLE).</param>
    /// <param name="cuentaGastos">Alternativa de cargo (Gastos) si el catálogo no tiene la cuenta no acreditable; la póliza avisa.</param>
    public static PlanPolizaProporcionIva Construir(IEnumerable<IvaAcreditableMes> cuentas, decimal? proporcion,
        int ejercicio, int mes, string cuentaNoAcreditable, string cuentaGastos,
        IEnumerable<IvaPropioMes>? propios)
    {
        // El IVA con proporción propia se acredita a la propia tasa, no a la general del mes: ese IVA no suma
        // al general.
        var propiosPorCuenta = (propios ?? Enumerable.Empty<IvaPropioMes>())
            .Where(x => !string.IsNullOrWhiteSpace(x.Cuenta) && x.Iva > 0)
            .GroupBy(x => x.Cuenta.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        // A document proportion outside 0-1 rejects the whole month rather than being clamped.
        if (propiosPorCuenta.Values.SelectMany(x => x).Any(x => x.Proporcion < 0 || x.Proporcion > 1))
            return Vacio("La proporción de un documento es un porcentaje entre 0 % y 100 %.");
        var filas = (cuentas ?? Enumerable.Empty<IvaAcreditableMes>())
            .Where(c => !string.IsNullOrWhiteSpace(c.Cuenta))
            .GroupBy(c => c.Cuenta.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => new IvaAcreditableMes(g.Key, g.Sum(x => x.Acreditado), g.Sum(x => x.YaAjustado)))
            .OrderBy(c => c.Cuenta, StringComparer.Ordinal)
            .ToList();
        // A null proportion means none is set and is treated as 100 %; only a set value outside
        // 0-1 is rejected.
        if (proporcion is { } pr0 && (pr0 < 0 || pr0 > 1))
            return Vacio("La proporción es un porcentaje entre 0 % y 100 %.");
        string mesTxt = $"{mes:00}/{ejercicio:0000}";
        // Values at or above 1 collapse to 1, so with no document proportions every account yields
        // zero before subtracting what was already adjusted.
        decimal prop = proporcion is { } prv && prv < 1 ? prv : 1m;
        string pctTxt = (prop * 100).ToString("0.00", CultureInfo.InvariantCulture) + " %";
        var emitidas = new List<(string Cuenta, decimal No)>();
        foreach (var c in filas)
        {
            // Negative credited VAT counts as zero, so an account with a negative balance only
            // reverses what was already adjusted.
            decimal use = Math.Max(0m, c.Acreditado);
            // Lo propio de los documentos con proporción propia se acredita a su tasa, no a la general: el general es lo que sobra.
            decimal noProp = 0m, propUsado = 0m;
            if (propiosPorCuenta.TryGetValue(c.Cuenta, out var ps))
                foreach (var ip in ps)
                {
                    // Document VAT is capped at what remains of the account's credited VAT, in
                    // input order; e.g. use 100, documents 70 and 50 take 70 then 30.
                    var parte = R(Math.Min(ip.Iva, Math.Max(0m, use - propUsado)));
                    propUsado += parte;
                    // Each document contributes its own non-creditable part; e.g. part 30 at 0.4
                    // gives 30 - 12 = 18.
                    noProp += R(parte - R(parte * ip.Proporcion));
                }
            decimal rem = Math.Max(0m, use - propUsado);
            // General part plus document part, less what earlier entries already adjusted; e.g.
            // rem 70, prop 0.8, noProp 18, ya 10 gives 14 + 18 - 10 = 22. A negative result
            // reverses an earlier over-adjustment.
            decimal ni = R(R(rem - R(rem * prop) + noProp) - c.YaAjustado);
            if (ni != 0) emitidas.Add((c.Cuenta, ni));
        }
        // Nothing changed for any account, so no entry is produced and only the reason is
        // returned.
        if (emitidas.Count == 0)
            return Vacio(prop >= 1 && propiosPorCuenta.Count == 0
                ? "Con la proporción de " + mesTxt + " en 100 % todo el IVA del mes se acredita: no hay ajuste que proponer."
                : "El libro ya tiene el IVA no acreditable de " + mesTxt + " por la proporción de " + pctTxt + (propiosPorCuenta.Count > 0 ? " y la de cada documento con proporción propia" : "") + ": no hay ajuste que proponer.");
        var aviso = "";
        string cuenta = (cuentaNoAcreditable ?? "").Trim();
        if (cuenta.Length == 0)
        {
            // Falling back to the expense account still produces the entry, with a warning telling
            // the user.
            cuenta = (cuentaGastos ?? "").Trim();
            if (cuenta.Length == 0)
                return Vacio("Falta la cuenta de IVA no acreditable (rol IVA_NO_ACREDITABLE) y la de Gastos: no hay dónde cargar el IVA que la proporción no deja acreditar. Agréguela con «Sembrar catálogo base».");
            aviso = "El IVA no acreditable se cargó a la cuenta de Gastos porque el catálogo no tiene la de IVA no acreditable (rol IVA_NO_ACREDITABLE): agréguela con «Sembrar catálogo base» para verlo aparte.";
        }
        string texto = "IVA no acreditable por proporción " + mesTxt + " (" + pctTxt + (propiosPorCuenta.Count > 0 ? ", con la propia de cada documento que la tiene)" : ")");
        var partidas = new List<PartidaIngreso>();
        decimal cuentaTotal = 0m;
        foreach (var (cta, am) in emitidas)
        {
            // A positive amount credits the VAT-to-credit account, a negative one debits it for
            // the absolute value.
            partidas.Add(am > 0 ? new PartidaIngreso(cta, texto, 0m, am) : new PartidaIngreso(cta, texto, -am, 0m));
            cuentaTotal += am;
        }
        cuentaTotal = R(cuentaTotal);
        // The charge line goes first and balances the account lines; when they net to zero after
        // rounding it is left out and NoAcreditable is 0.
        if (cuentaTotal != 0)
            partidas.Insert(0, cuentaTotal > 0 ? new PartidaIngreso(cuenta, texto, cuentaTotal, 0m) : new PartidaIngreso(cuenta, texto, 0m, -cuentaTotal));
        return new PlanPolizaProporcionIva(partidas, cuentaTotal, "", aviso);
    }

    private static PlanPolizaProporcionIva Vacio(string motivo) => new(Array.Empty<PartidaIngreso>(), 0m, motivo, "");

    /// <summary>
    /// All amounts are rounded to cents with halves away from zero at each step, so totals match
    /// the rounded lines.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
