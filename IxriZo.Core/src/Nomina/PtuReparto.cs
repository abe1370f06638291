using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Nomina
{
    /// <summary>
    /// Arma el REPARTO de PTU (art. 124-132 LFT) por cada trabajador con su tope individual del
    /// art. 127-VIII. Núcleo PURO y sin I/O.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Tope al trabajador de confianza (art. 127-II LFT)</b>: se calcula con el salario MÁS ALTO
    /// entre los trabajadores que NO son de confianza, aumentado en <see cref="MargenConfianza"/>. Al
    /// trabajador de confianza que gana más que eso se le reduce en proporción la base de salario.
    /// </para>
    /// <para>
    /// Lo que a un trabajador le sobra por el tope individual no se redistribuye entre los demás:
    /// queda como excedente de su línea y se avisa.
    /// </para>
    /// </remarks>
    public static class PtuReparto
    {
        /// <summary>Días mínimos para que un EVENTUAL cuente en el reparto (art. 127-VII LFT).</summary>
        public const int DiasMinimosEventual = 60;

        public const int DiasTope = 90;

        /// <summary>
        /// Aumento sobre el salario más alto de quienes NO son de confianza que fija el tope del
        /// trabajador de confianza (art. 127-II LFT): 20%.
        /// </summary>
        public const decimal MargenConfianza = 0.20m;

        private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

        /// <summary>
        /// ¿El contrato cuenta al trabajador como EVENTUAL? Todo lo que NO es tiempo indefinido lo es:
        /// obra determinada, temporada, capacitación inicial…
        /// </summary>
        public static bool EsEventual(string? tipoContratoSat)
        {
            // 01 = Contrato por tiempo indefinido; todos los demás son por obra, tiempo o temporada.
            string c = (tipoContratoSat ?? "").Trim();
            // A blank or null contract type is not treated as eventual; only a non-empty code
            // other than "01" is.
            return c.Length > 0 && c != "01";
        }

        /// <summary>
        /// Splits montoTotal among the workers and returns one line per input worker, excluded ones
        /// included. Money cut by the individual cap stays out of the total paid.
        /// </summary>
        public static ResultadoRepartoPtu Repartir(
            decimal montoTotal, IReadOnlyList<TrabajadorPtu> trabajadores)
        {
            var avisos = new List<string>();
            var excluidos = new Dictionary<int, string>();

            // The checks run in order, so the first matching reason is the one recorded. Entries
            // are keyed by Id, so a repeated Id keeps whatever reason its last occurrence set.
            foreach (var t in trabajadores)
            {
                if (t.NoParticipa)
                {
                    excluidos[t.Id] = "Director, administrador o gerente general (art. 127-I LFT)";
                    continue;
                }
                if (t.Eventual && t.Dias < DiasMinimosEventual)
                {
                    excluidos[t.Id] = $"Eventual con {t.Dias} días en el año: menos de {DiasMinimosEventual} (art. 127-VII LFT)";
                    continue;
                }
                // A worker is dropped here only when both days and salary are zero or less. Either
                // one alone still lets the worker take part.
                if (t.Dias <= 0 && t.Salario <= 0m)
                    excluidos[t.Id] = "No trabajó en el ejercicio";
            }

            // Quienes SÍ participan.
            var p = trabajadores.Where(t => !excluidos.ContainsKey(t.Id)).ToList();

            // Tope al trabajador de confianza (art. 127-II LFT): el salario más alto entre los
            // trabajadores QUE NO SON de confianza, aumentado en el margen.
            decimal? topeConfianza2 = null;
            // Only non-confidence workers with a positive daily salary set the cap. For example, a
            // top salary of 500 × 1.20 gives a cap of 600.00.
            var conSalarioNoConfianza = p.Where(t => !t.Confianza && t.SalarioDiario > 0m).ToList();
            if (conSalarioNoConfianza.Count > 0)
                topeConfianza2 = Math.Round(
                    conSalarioNoConfianza.Max(t => t.SalarioDiario) * (1m + MargenConfianza),
                    2, MidpointRounding.AwayFromZero);
            else if (p.Any(t => t.Confianza))
                avisos.Add("Todos los que participan son de confianza: no hay un trabajador que no lo sea contra el cual topar su salario (art. 127-II LFT).");

            // La parte de SALARIO usa el salario de cada uno; al de confianza que rebasa el tope se le
            // reduce en proporción.
            var bases = new Dictionary<int, (decimal Base, bool Rebasado)>();
            foreach (var t in p)
            {
                decimal salarioMensual = Math.Max(0m, t.Salario);
                var rebasado = false;

                // The monthly base is cut by the ratio of cap to daily salary. For example, a
                // daily salary of 800, a cap of 600 and a base of 24,000 give 24,000 × 600 / 800 =
                // 18,000.00.
                if (t.Confianza && topeConfianza2.HasValue && t.SalarioDiario > topeConfianza2.Value)
                {
                    salarioMensual = Math.Round(
                        salarioMensual * topeConfianza2.Value / t.SalarioDiario,
                        2, MidpointRounding.AwayFromZero);
                    rebasado = true;
                }

                bases[t.Id] = (salarioMensual, rebasado);
            }

            var calculo = PtuCalculo.Repartir(montoTotal, p.Select(t => new PtuCalculo.EmpleadoPtuInput
            {
                IdEmpleado                  = t.Id,
                DiasTrabajadosEjercicio     = Math.Max(0, t.Dias),
                SalarioDevengadoEjercicio   = bases[t.Id].Base,
            }).ToList())
               .GroupBy(r => r.IdEmpleado)
               .ToDictionary(g => g.Key, g => g.Last());

            var lineas = new List<LineaPtu>();
            var sinTope = 0;
            // This walks the original list, not p, so the lines keep the input order and excluded
            // workers still get a zero line.
            foreach (var t in trabajadores)
            {
                if (excluidos.TryGetValue(t.Id, out var motivo))
                {
                    lineas.Add(new LineaPtu(t.Id, true, motivo, 0m, false, 0m, 0m, 0m, null, "", 0m, 0m));
                    continue;
                }

                // A participant missing from the calculation gets a default result, and so gets
                // zero amounts.
                var c = calculo.TryGetValue(t.Id, out var r) ? r : new PtuCalculo.Resultado();
                var tope = Tope(t, out var origenTope);
                if (tope is null) sinTope++;
                // When no cap can be computed, the full calculated amount is paid. Otherwise the
                // pay is capped and the rest becomes this line's excess.
                var pagado = tope is null ? c.MontoTotal : Math.Min(c.MontoTotal, (decimal)tope);
                lineas.Add(new LineaPtu(t.Id, false, null, bases[t.Id].Base, bases[t.Id].Rebasado,
                    c.MontoPorDias, c.MontoPorSalario, c.MontoTotal, tope, origenTope, pagado,
                    c.MontoTotal - pagado));
            }

            if (sinTope > 0)
                avisos.Add($"{sinTope} trabajador(es) sin salario diario ni PTU de años anteriores: su tope no se puede calcular y no se les topó.");

            var recortado = lineas.Sum(l => l.Excedente);
            if (recortado > 0m)
                avisos.Add("No se repartieron " + recortado.ToString("C2", Mx)
                           + " por el tope individual (art. 127-VIII LFT). No se redistribuyen: así se decidió. Si su contador opina distinto, ajuste el reparto a mano.");

            // This warning only appears when there was money to split and nobody qualified.
            if (p.Count == 0 && montoTotal > 0m)
                avisos.Add("Nadie participa en el reparto: ningún trabajador cumple las reglas.");

            // The total is the sum actually paid, which can be below montoTotal by the capped
            // amount.
            return new ResultadoRepartoPtu(lineas, lineas.Sum(l => l.Monto), recortado, avisos);
        }

        /// <summary>
        /// Tope individual (art. 127-VIII LFT): el MAYOR entre tres meses de salario y el promedio de la
        /// PTU de hasta tres años anteriores. Sin ninguno de los dos, no hay tope.
        /// </summary>
        public static decimal? Tope(TrabajadorPtu t, out string origen)
        {
            // Tres meses de salario y el promedio de la PTU de años anteriores: gana el MAYOR.
            decimal? topeSalario = t.SalarioDiario > 0m
                                 ? PtuCalculo.CalcularTopeTresMeses(t.SalarioDiario)
                                 : (decimal?)null;

            // Negative amounts are dropped, and the first three remaining values are used in the
            // order given.
            var anteriores = (t.PtuAnteriores ?? Array.Empty<decimal>()).Where(v => v >= 0m).Take(3).ToList();

            decimal? topePtu = anteriores.Count > 0
                ? Math.Round(anteriores.Average(), 2, MidpointRounding.AwayFromZero)
                : (decimal?)null;

            if (topeSalario is null && topePtu is null)
            {
                origen = "sin salario ni historial";
                return null;
            }

            if (topePtu is decimal a)
            {
                var tope = a;
                // On a tie the three-month salary cap wins, because the average must be strictly
                // greater to be chosen.
                if (topeSalario is null || tope > topeSalario.Value)
                {
                    origen = $"promedio de {anteriores.Count} año(s) anterior(es)";
                    return tope;
                }
            }

            origen = "tres meses de salario";
            return topeSalario;
        }
    }
}
