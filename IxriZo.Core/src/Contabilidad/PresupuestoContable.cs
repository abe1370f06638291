using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Contabilidad
{
    /// <summary>
    /// Presupuesto contable: las reglas que no dependen de la base de datos.
    /// 12 meses por cuenta (y centro de costo).
    /// </summary>
    public static class PresupuestoContable
    {
        /// <summary>Errores bloqueantes antes de guardar el presupuesto: mes fuera de rango, cuenta
        /// repetida del mismo mes y del mismo centro. Vacío = OK.</summary>
        public static string Validar(IEnumerable<RenglonPresupuesto> renglones)
        {
            // Keys compare the account upper-cased, so "a101" and "A101" in the same month and
            // cost centre count as duplicates; a null centre is its own bucket, distinct from any
            // numbered centre.
            var vistos = new HashSet<(string Cuenta, int? Centro, int Mes)>();
            // A null input validates as empty and returns "", so an empty budget passes.
            foreach (var r in renglones ?? Array.Empty<RenglonPresupuesto>())
            {
                string cuenta = (r.Cuenta ?? "").Trim();
                if (cuenta.Length == 0) return "Hay un renglón sin cuenta contable.";
                // Only the first problem found is reported; later rows are not checked once one
                // fails.
                if (r.Mes < 1 || r.Mes > 12) return $"La cuenta {cuenta} trae el mes {r.Mes}; el mes va del 1 al 12.";
                if (!vistos.Add((cuenta.ToUpperInvariant(), r.IdCentroCosto, r.Mes)))
                    return $"La cuenta {cuenta} está dos veces en el mes {r.Mes} para el mismo centro de costo.";
            }
            return "";
        }

        /// <summary>"Copiar del Real": el real queda como propuesta, mes por mes y centro por centro.
        /// Un <paramref name="porcentajeAjuste"/> de +5 captura el ejercicio como 105 % de lo real.
        /// Los renglones en cero o sin cuenta se omiten.</summary>
        public static IReadOnlyList<RenglonPresupuesto> CopiarDeReal(
            IEnumerable<RealPresupuesto> real, decimal porcentajeAjuste)
        {
            // +5 gives factor 1.05 and -100 gives 0, which drops every row through the zero filter
            // below; rounding happens after summing, so 3 × 33.333 at +0 yields 100.00, not 99.99.
            decimal factor = 1 + porcentajeAjuste / 100m;
            // Rows of the same trimmed account, centre and month are summed into one, and grouping
            // is case-sensitive here, unlike in Validar.
            return (real ?? Array.Empty<RealPresupuesto>())
                .GroupBy(r => (Cuenta: (r.Cuenta ?? "").Trim(), r.IdCentroCosto, r.Mes))
                .Select(g => new RenglonPresupuesto(g.Key.Cuenta, g.Key.IdCentroCosto, g.Key.Mes, R(g.Sum(x => x.Importe) * factor)))
                .Where(r => r.Importe != 0m && r.Cuenta.Length > 0)
                .OrderBy(r => r.Cuenta, StringComparer.Ordinal).ThenBy(r => r.IdCentroCosto ?? 0).ThenBy(r => r.Mes)
                .ToList();
        }

        /// <summary>Aplica un ajuste porcentual a un presupuesto ya capturado: el mismo motor de
        /// "Copiar del Real" se usa con el presupuesto como base (+5 % = 1.05).</summary>
        public static IReadOnlyList<RenglonPresupuesto> Ajustar(
            IEnumerable<RenglonPresupuesto> origen, decimal porcentajeAjuste)
            => CopiarDeReal(
                (origen ?? Array.Empty<RenglonPresupuesto>()).Select(r => new RealPresupuesto(r.Cuenta, r.IdCentroCosto, r.Mes, r.Importe)),
                porcentajeAjuste);

        /// <summary>Comparativo Presupuesto vs Real acumulado en un rango de meses (1–12). La desviación
        /// absoluta es Real − Presupuesto; la relativa, sobre el absoluto del presupuestado. Eficacia
        /// favorable cuando la desviación es positiva en un ingreso o negativa en un gasto.
        /// <paramref name="cuenta"/> da nombre y carácter de la cuenta; sin ella, la cuenta se toma como
        /// gasto con su clave por nombre. <paramref name="porCentro"/> true (default) compara por
        /// cuenta+centro de costo; false compara por cuenta sumando todos los centros. Devuelve los
        /// renglones que tienen presupuesto o real.</summary>
        public static IReadOnlyList<ComparacionPresupuesto> Comparar(
            IEnumerable<RenglonPresupuesto> presupuesto, IEnumerable<RealPresupuesto> real,
            int desdeMes, int hastaMes, Func<string, CuentaPresupuesto?>? cuenta, bool porCentro = true)
        {
            // Out-of-range limits are clamped, but desdeMes greater than hastaMes is left alone
            // and yields an empty result.
            if (desdeMes < 1) desdeMes = 1;
            if (hastaMes > 12) hastaMes = 12;
            var presu = new Dictionary<(string Cuenta, int? Centro), decimal>();
            var realD = new Dictionary<(string Cuenta, int? Centro), decimal>();
            foreach (var p in presupuesto ?? Array.Empty<RenglonPresupuesto>())
                if (p.Mes >= desdeMes && p.Mes <= hastaMes)
                {
                    // With porCentro false the centre becomes null, so every centre of an account
                    // lands in one key and is summed.
                    var k = ((p.Cuenta ?? "").Trim(), porCentro ? p.IdCentroCosto : null);
                    presu[k] = presu.TryGetValue(k, out var pp) ? pp + p.Importe : p.Importe;
                }
            foreach (var rr in real ?? Array.Empty<RealPresupuesto>())
                if (rr.Mes >= desdeMes && rr.Mes <= hastaMes)
                {
                    var k = ((rr.Cuenta ?? "").Trim(), porCentro ? rr.IdCentroCosto : null);
                    realD[k] = realD.TryGetValue(k, out var rp) ? rp + rr.Importe : rr.Importe;
                }

            var filas = new List<ComparacionPresupuesto>();
            // Union keeps accounts that have only budget or only actual, so unbudgeted spending
            // still shows up.
            foreach (var k in presu.Keys.Union(realD.Keys))
            {
                // Rounding each side before subtracting keeps the deviation consistent with the
                // two displayed amounts.
                decimal pres = R(presu.TryGetValue(k, out var pv) ? pv : 0m);
                decimal rea = R(realD.TryGetValue(k, out var rv) ? rv : 0m);
                // Keys whose amounts cancel out to zero on both sides are dropped, even if they
                // had movements.
                if (pres == 0m && rea == 0m) continue;                    // ni presupuesto ni real: renglón vacío
                // Without a lookup, or when it returns null, the account's name is its key and it
                // is treated as an expense.
                var cu = cuenta?.Invoke(k.Cuenta) ?? new CuentaPresupuesto(k.Cuenta, false);
                decimal desv = R(rea - pres);
                // Budget 200, actual 150: deviation -50, relative -25.0 %; dividing by the
                // absolute budget keeps the sign of the deviation with a negative budget. No
                // budget gives null, not infinity.
                decimal? desvP = pres != 0m ? Math.Round(desv / Math.Abs(pres) * 100m, 1, MidpointRounding.AwayFromZero) : (decimal?)null;
                // A zero deviation is neither favourable nor unfavourable, so it stays null.
                bool? efic = desv != 0m ? (cu.EsIngreso ? desv > 0m : desv < 0m) : null;
                filas.Add(new ComparacionPresupuesto(k.Cuenta, cu.Nombre, k.Centro, cu.EsIngreso, pres, rea, desv, desvP, efic));
            }
            // Orden por cuenta y luego por centro de costo.
            return filas.OrderBy(x => x.Cuenta, StringComparer.Ordinal).ThenBy(x => x.IdCentroCosto ?? 0).ToList();
        }

        /// <summary>Utilidad del comparativo: los ingresos suman y los demás renglones restan.
        /// (presupuesto, real).</summary>
        public static (decimal Presupuesto, decimal Real) Utilidad(IEnumerable<ComparacionPresupuesto> renglones)
        {
            decimal p = 0m, r = 0m;
            foreach (var x in renglones ?? Array.Empty<ComparacionPresupuesto>())
            {
                // Any row not flagged as income subtracts, including ones resolved as expense by
                // default.
                p += x.EsIngreso ? x.Presupuesto : -x.Presupuesto;
                r += x.EsIngreso ? x.Real : -x.Real;
            }
            return (R(p), R(r));
        }

        /// <summary>
        /// All amounts are rounded to cents with halves away from zero: 2.345 becomes 2.35, -2.345
        /// becomes -2.35.
        /// </summary>
        private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    }
}
