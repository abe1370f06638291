using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Consolidates several trial balances for one period: sums each account across companies, then
/// eliminates related-party balances up to the smaller side and rebuilds a balanced consolidated
/// trial balance.
/// </summary>
public static class ConsolidacionContable
{
    public static Consolidacion Consolidar(
        IReadOnlyList<BalanzaDeRazon> balanzas,
        IReadOnlyCollection<string> cuentasDeudoresPr,
        IReadOnlyCollection<string> cuentasAcreedoresPr)
    {
        var razones = (balanzas ?? Array.Empty<BalanzaDeRazon>()).Where(b => b != null).ToList();
        var nombres = razones.Select(b => b.Nombre).ToList();
        var avisos = new List<string>();

        if (razones.Count == 0)
            return Vacia(nombres, avisos, "Elija al menos una razón social.");

        foreach (var r in razones)
        {
            if (!r.Balanza.Emite && r.Balanza.Motivo.Length > 0)
                avisos.Add(r.Nombre + ": " + r.Balanza.Motivo);
            if (r.Balanza.Emite && !r.Balanza.Cuadra)
                avisos.Add(r.Nombre + ": su balanza NO cuadra; la consolidada tampoco va a cuadrar hasta corregirla.");
            foreach (var d in r.Balanza.Descartes)
                avisos.Add($"{r.Nombre}: movimiento a «{d.Cuenta}» fuera de la balanza — {d.Motivo}");
        }

        // 1) SUMA. Saldo final, saldo inicial y movimientos por cuenta, de cada razón social. Solo se
        //    cruza por la clave de la cuenta; el nombre es lectura, nunca identidad.
        var porCuenta = new Dictionary<string, (RenglonBalanza Ren, decimal[] PorRazon, decimal Inicial, decimal Debe, decimal Haber)>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < razones.Count; i++)
        {
            foreach (var ren in razones[i].Balanza.Renglones)
            {
                // Accumulated rows are skipped so that only detail accounts are summed and nothing
                // is counted twice.
                if (ren.Acumulada) continue;
                var clave = ren.Cuenta.Trim();
                if (!porCuenta.TryGetValue(clave, out var acc))
                    acc = (ren, new decimal[razones.Count], 0m, 0m, 0m);
                // The final balance is kept per company index so each column lines up with the
                // names list; the first row seen for a key supplies name, nature and grouping
                // code.
                acc.PorRazon[i] += ren.SaldoFinal;
                porCuenta[clave] = (acc.Ren, acc.PorRazon, acc.Inicial + ren.SaldoInicial, acc.Debe + ren.Debe, acc.Haber + ren.Haber);
            }
        }
        if (porCuenta.Count == 0)
            return Vacia(nombres, avisos, "Ninguna de las razones sociales elegidas tiene saldo ni movimiento en el periodo.");

        var deudores = new HashSet<string>((cuentasDeudoresPr ?? Array.Empty<string>())
            .Select(c => (c ?? "").Trim()).Where(c => c.Length > 0), StringComparer.OrdinalIgnoreCase);
        var acreedores = new HashSet<string>((cuentasAcreedoresPr ?? Array.Empty<string>())
            .Select(c => (c ?? "").Trim()).Where(c => c.Length > 0), StringComparer.OrdinalIgnoreCase);

        // El mismo código no puede estar del lado de deudores y del de acreedores a la vez: sería
        // eliminar lo que se acaba de declarar que se conserva. Se avisa y no se toca nada de esa cuenta.
        foreach (var c in deudores.Intersect(acreedores, StringComparer.OrdinalIgnoreCase))
            avisos.Add($"La cuenta {c} está declarada a la vez como deudores y como acreedores partes relacionadas; no se elimina nada de ella. Corrija los roles del catálogo.");
        // The intersection is materialized first because removing from the sets while enumerating
        // the live intersection would throw.
        foreach (var c in deudores.Intersect(acreedores, StringComparer.OrdinalIgnoreCase).ToList())
        {
            deudores.Remove(c);
            acreedores.Remove(c);
        }

        if (razones.Count > 1 && deudores.Count == 0 && acreedores.Count == 0)
            avisos.Add("El catálogo no tiene declaradas las cuentas de partes relacionadas (Deudores 107.03 y Acreedores 205.04): la consolidación suma sin eliminar nada.");

        decimal Saldo(string c) => porCuenta.TryGetValue(c, out var a) ? R(a.PorRazon.Sum()) : 0m;
        decimal Positivo(string c) => Math.Max(0m, Saldo(c));
        // Only positive balances count as eliminable; a debtor set of 100 and 40 with a creditor
        // at 60 gives 140 against 60.
        decimal deudoresEnSaldo = R(deudores.Sum(Positivo));
        decimal acreedoresEnSaldo = R(acreedores.Sum(Positivo));

        // Una cuenta de partes relacionadas con saldo contrario a su naturaleza no entra en la
        // eliminación; se avisa para que no pase en silencio.
        foreach (var c in deudores.Concat(acreedores))
            if (Saldo(c) < 0m)
                avisos.Add($"La cuenta de partes relacionadas {c} trae saldo contrario a su naturaleza " +
                           $"({Saldo(c):N2}); no se elimina y conviene revisarla.");

        // 2) ELIMINACIÓN de saldos recíprocos: se elimina el menor de los dos lados.
        decimal eliminar = razones.Count > 1 ? Math.Min(deudoresEnSaldo, acreedoresEnSaldo) : 0m;

        // Con una sola razón social no hay nada que eliminar y no se ofrece.
        if (razones.Count == 1 && (deudoresEnSaldo != 0 || acreedoresEnSaldo != 0))
            avisos.Add("Con UNA sola razón social no hay nada que eliminar: el saldo de partes " +
                       "relacionadas es con otra razón social que no se eligió.");

        if (razones.Count > 1 && deudoresEnSaldo != acreedoresEnSaldo)
            avisos.Add($"Las partes relacionadas NO cuadran: deudores {deudoresEnSaldo:N2} contra " +
                       $"acreedores {acreedoresEnSaldo:N2}. Se eliminan {eliminar:N2} y la diferencia de " +
                       $"{Math.Abs(deudoresEnSaldo - acreedoresEnSaldo):N2} queda en la " +
                       "consolidada. Suele ser un cruce que solo se asentó en uno de los dos libros, o una " +
                       "razón social que no se eligió.");

        var elim = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        if (eliminar > 0m)
        {
            // Spreads the amount over accounts in ordinal key order, taking from each at most its
            // positive balance until the amount runs out, so repeated runs eliminate from the same
            // accounts.
            void Distribuir(IEnumerable<string> ctas)
            {
                var por = eliminar;
                foreach (var c in ctas.OrderBy(x => x, StringComparer.Ordinal))
                {
                    if (por <= 0m) break;
                    var alDia = Math.Min(Math.Max(0m, Saldo(c)), por);
                    if (alDia > 0m) { elim[c] = alDia; por -= alDia; }
                }
            }
            // Both sides receive the same total, so the debits and credits added to the
            // consolidation net to zero.
            Distribuir(deudores);
            Distribuir(acreedores);
        }

        // 3) Las cuentas de siempre quedan fuera del eliminar: las partes relacionadas no se mezclan con
        //    el gasto, el ingreso, el costo ni la mercancía.

        // 4) La consolidada es una balanza MÁS: se cuadra exactamente como la de una razón social
        //    cualquiera, SaldoFinal = SaldoInicial + Debe − Haber por construcción. El eliminar se aplica
        //    a Debe/Haber para que esa identidad no se rompa.
        var cuentasCons = new List<CuentaBalanza>();
        var consolidado = new List<MovimientoBalanza>();
        foreach (var kv in porCuenta)
        {
            var ren = kv.Value.Ren;
            var total = R(kv.Value.PorRazon.Sum());
            cuentasCons.Add(new CuentaBalanza(kv.Key, ren.Nombre, ren.Naturaleza, R(kv.Value.Inicial), ren.CodigoAgrupador));

            var debe = kv.Value.Debe;
            var haber = kv.Value.Haber;
            if (elim.TryGetValue(kv.Key, out var e))
            {
                // Deudores: la cuenta deudora se ABONA; Acreedores: la acreedora se CARGA. Así el saldo
                // baja justo lo eliminado y el cuadre de la consolidada no se toca.
                if (deudores.Contains(kv.Key)) haber += e; else debe += e;
            }
            // Accounts with no movement are still listed in the catalog with their opening
            // balance; they only get no movement row.
            if (debe != 0m || haber != 0m)
                consolidado.Add(new MovimientoBalanza(kv.Key, debe, haber));
        }

        var bal = BalanzaCalculo.Construir(cuentasCons, consolidado);

        // Cada columna por razón, alineada con Razones y sumada igual que la consolidada (Suma=Saldo).
        var lineas = porCuenta.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv =>
        {
            var saldo = R(kv.Value.PorRazon.Sum());
            elim.TryGetValue(kv.Key, out var e);
            return new RenglonConsolidado(kv.Key, kv.Value.Ren.Nombre, kv.Value.Ren.Naturaleza, kv.Value.Ren.CodigoAgrupador,
                kv.Value.PorRazon.Select(R).ToList(), saldo, R(-e), R(saldo - e));
        }).ToList();

        // An empty reason marks a successful result; Vacia passes the same reason both to the
        // balance and to the result.
        return new Consolidacion(nombres, lineas, bal, deudoresEnSaldo, acreedoresEnSaldo, R(eliminar), avisos, "");
    }

    private static Consolidacion Vacia(List<string> razones, List<string> avisos, string motivo) =>
        new(razones, Array.Empty<RenglonConsolidado>(), new Balanza(Array.Empty<RenglonBalanza>(), 0m, 0m, 0m, 0m, Array.Empty<DescarteBalanza>(), motivo), 0m, 0m, 0m, avisos, motivo);

    /// <summary>
    /// Two-decimal rounding with midpoint away from zero: 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
