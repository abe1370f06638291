using System.Globalization;
using IxriZo.Core.Compras;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Revaluación cambiaria de cierre de mes. El saldo en dólares de una factura en otra moneda no
/// se mueve, pero su equivalente en pesos sí: sube si la moneda subió y baja si bajó. Esto es
/// lo que corrige el tipo de cambio fijado al día de cada factura.
///
/// Es <b>no realizada</b>: se revierte el día siguiente y el siguiente cierre vuelve a calcularse
/// sobre el saldo de ese día.
/// </summary>
public static class PolizaRevaluacionPlan
{
    /// <summary>
    /// Días de cierre de mes en el rango: el último día de cada mes, en orden.
    /// </summary>
    public static IEnumerable<DateTime> CierresEn(DateTime desde, DateTime hasta)
    {
        // Starts at the end of the month of desde; a range beginning mid-month still counts that
        // month's close, and the check below drops it only if it falls before desde.
        var fin = new DateTime(desde.Year, desde.Month, 1).AddMonths(1).AddDays(-1);
        while(fin <= hasta.Date)
        {
            if(fin >= desde.Date) yield return fin;
            // Jumps from the first of the current month two months ahead and back one day, so each
            // step lands on the true last day even after a 28- or 30-day month; adding one month
            // to the 31st could not do that.
            fin = new DateTime(fin.Year, fin.Month, 1).AddMonths(2).AddDays(-1);
        }
    }

    /// <summary>Documento de la póliza de revaluación del cierre <paramref name="cierre"/>.</summary>
    /// <remarks>
    /// Se forma con el año, el mes y la tienda; devuelve <c>null</c> si la tienda no cabe en tres dígitos.
    /// </remarks>
    public static int? Documento(DateTime cierre, int? idTienda)
    {
        var t = idTienda ?? 0;
        // Example: a close on 31/03/2025 at store 7 gives (202503)*1000+7 = 202503007. A missing
        // store counts as 0; negative or four-digit ids return null.
        return t is >= 0 and <= 999 ? (cierre.Year * 100 + cierre.Month) * 1000 + t : null;
    }

    public static string Folio(DateTime cierre, int? idTienda, bool reversa) =>
        (reversa ? "RRV-" : "RV-") + cierre.ToString("yyyyMM", CultureInfo.InvariantCulture) +
        (idTienda is int t ? "-T" + t.ToString("D3", CultureInfo.InvariantCulture) : "");

    /// <summary>
    /// Póliza de revaluación del cierre al <paramref name="cierre"/>.
    /// </summary>
    /// <param name="tipoCambioCierre">Tipo de cambio que el catálogo tiene capturado <b>ese día</b> en cada moneda. <c>null</c> si falta.</param>
    public static PlanRevaluacion Calcular(IEnumerable<SaldoEnMonedaCompra> saldos,
        Func<string, decimal?> tipoCambioCierre, CuentasRevaluacion? cuentas, DateTime cierre)
    {
        var vacia = Array.Empty<PartidaIngreso>();
        var faltantes = new List<string>();
        var sinTc = new List<string>();
        var cambios = new List<(SaldoEnMonedaCompra S, decimal Tc, decimal Reval)>();
        var tcPorMoneda = new Dictionary<string, decimal?>(StringComparer.OrdinalIgnoreCase);

        // Ordering by IdCompra keeps the supplier lines in a stable order between runs.
        foreach(var s in (saldos ?? Enumerable.Empty<SaldoEnMonedaCompra>()).OrderBy(x => x.IdCompra))
        {
            var moneda = MonedaProveedor.Normalizar(s.Moneda);
            // Lo que está en pesos o ya no tiene saldo no cambia de valor.
            if(MonedaProveedor.EsPesos(moneda) || Math.Abs(s.SaldoMoneda) < 0.005m) continue;

            // The rate is looked up once per currency and cached, including a null answer, so a
            // missing rate is asked for only once and reported once.
            if(!tcPorMoneda.TryGetValue(moneda, out var tc)) tcPorMoneda[moneda] = tc = tipoCambioCierre(moneda);
            if(tc is null or <= 0)
            {
                if(!sinTc.Contains(moneda)) sinTc.Add(moneda);
                continue;   // No se inventa un tipo de cambio: la factura queda como está.
            }
            var reval = MonedaProveedor.Revaluacion(s.SaldoMoneda, s.SaldoPesos, tc.Value);
            if(reval != 0) cambios.Add((s, tc.Value, reval));
        }

        // A positive revaluation means the debt grew in pesos, which is a loss; a negative one is
        // a gain, so the gain is summed with its sign flipped to stay positive.
        var pNeta = R2(cambios.Where(x => x.Reval > 0).Sum(x => x.Reval));
        var uNeta = R2(-cambios.Where(x => x.Reval < 0).Sum(x => x.Reval));

        // The supplier account is needed only when some invoice actually changes value; the loss
        // and gain accounts only when their side is nonzero.
        if(string.IsNullOrWhiteSpace(cuentas?.Proveedores) && cambios.Count > 0) faltantes.Add("PROVEEDORES");
        if(pNeta > 0 && string.IsNullOrWhiteSpace(cuentas?.PerdidaCambiaria)) faltantes.Add("PERDIDA_CAMBIARIA");
        if(uNeta > 0 && string.IsNullOrWhiteSpace(cuentas?.UtilidadCambiaria)) faltantes.Add("UTILIDAD_CAMBIARIA");

        var avisoTc = sinTc.Count == 0 ? "" :
            $" Sin tipo de cambio de {string.Join(", ", sinTc)} al {cierre:dd/MM/yyyy} en el catálogo: esas facturas no se revalúan " +
            "(capture el tipo de cambio de ese día en Tipos de cambio y vuelva a contabilizar).";

        // Nothing to post comes before the missing-account check, so an empty close never
        // complains about accounts.
        if(cambios.Count == 0)
            return new PlanRevaluacion(vacia, 0, 0, faltantes, sinTc,
                (sinTc.Count == 0 ? $"Al {cierre:dd/MM/yyyy} no hay deuda en otra moneda que cambie de valor." : "No hay qué revaluar.") + avisoTc);
        // With any account missing no lines are produced at all, rather than a partial entry.
        if(faltantes.Count > 0)
            return new PlanRevaluacion(vacia, 0, 0, faltantes, sinTc,
                "Falta capturar en el catálogo la cuenta de " + string.Join(", ", faltantes) +
                ". Sin ella la revaluación no tiene contra qué asentarse; no se manda a otra cuenta «mientras tanto».");

        var pp = new List<PartidaIngreso>();
        foreach(var (s, tc, reval) in cambios)
        {
            var msg = $"Revaluación {s.Folio}: {s.SaldoMoneda.ToString("N2", CultureInfo.InvariantCulture)} {s.Moneda} a " +
                      tc.ToString("0.0000", CultureInfo.InvariantCulture);
            // Si la factura vale más en pesos el pasivo sube (abono); si vale menos, baja (cargo).
            // La otra pata es la pérdida o la utilidad agregadas abajo.
            pp.Add(reval > 0 ? new PartidaIngreso(cuentas!.Proveedores!, msg, 0, reval)
                             : new PartidaIngreso(cuentas!.Proveedores!, msg, -reval, 0));
        }
        // Loss goes in as a debit and gain as a credit, balancing the per-invoice supplier lines.
        if(pNeta > 0) pp.Add(new PartidaIngreso(cuentas!.PerdidaCambiaria!, $"Pérdida cambiaria no realizada al {cierre:dd/MM/yyyy}", pNeta, 0));
        if(uNeta > 0) pp.Add(new PartidaIngreso(cuentas!.UtilidadCambiaria!, $"Utilidad cambiaria no realizada al {cierre:dd/MM/yyyy}", 0, uNeta));

        return new PlanRevaluacion(pp, pNeta, uNeta, faltantes, sinTc,
            $"Revaluación al {cierre:dd/MM/yyyy} de {cambios.Count} factura(s) en otra moneda: " +
            (pNeta > 0 ? $"pérdida {pNeta:N2}" : "") + (pNeta > 0 && uNeta > 0 ? ", " : "") +
            (uNeta > 0 ? $"utilidad {uNeta:N2}" : "") + ". Se revierte el día siguiente." + avisoTc);
    }

    /// <summary>Partidas que deshacen una póliza: el inverso de cargos y abonos, con un concepto «Reversa: …».</summary>
    public static IReadOnlyList<PartidaIngreso> Reversa(IEnumerable<PartidaIngreso> partidas) =>
        (partidas ?? Enumerable.Empty<PartidaIngreso>())
            .Select(p => new PartidaIngreso(p.Cuenta, "Reversa: " + p.Concepto, p.Abono, p.Cargo)).ToList();

    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
