/*
 * Exercises the payroll calculators with tiny tariffs and literal inputs: the ordinary receipt
 * (ISR withholding, IMSS worker quota, overtime), severance ISR and its exempt split, profit
 * sharing, the annual adjustment, the accounting entry built from receipt totals, and the
 * TasaCesantiaYVejez rate. Each assert compares a rounded result against a figure traced in the
 * comments beside it. A change in rounding, bracket boundaries or caps in the core code shows up
 * here as a mismatch.
 */
using IxriZo.Core.Nomina;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Nómina: recibo ordinario, finiquito, PTU, ajuste anual y póliza.</summary>
    public class NominaTests
    {
        /// <summary>
        /// One open-ended bracket from 0 with no fixed fee at 10 percent, so ISR is a tenth of the
        /// base; shared by the severance and annual tests.
        /// </summary>
        private static readonly IsrCalculo.Rango[] Tarifa10 = { new IsrCalculo.Rango(0m, null, 0m, 10m) };

        // Job #66: Ordinary payroll receipt (salary, ISR, IMSS, overtime, periods, loans, vacation premium)
        [Fact]
        public void ReciboNominaOrdinaria()
        {
            // The first amount is taxed and the second exempt; only the taxed 10000 reaches the
            // ISR base, while both count in total perceptions.
            var percepciones = new[] { new NominaCalculo.LineaPercepcion(10000m, 500m) };
            var deducciones = new[] { new NominaCalculo.LineaDeduccion(200m) };
            // One bracket from 8000 with a fixed fee of 500 plus 10 percent on the excess over
            // 8000.
            var tarifa = new[] { new IsrCalculo.Rango(8000m, null, 500m, 10m) };

            // 500 is the daily base for the IMSS quota over 15 days, and 100 is the value whose
            // triple (300) is subtracted in the first IMSS term.
            var r = NominaCalculo.Calcular(percepciones, deducciones, 500m, 15, 100m, tarifa);

            Assert.Equal(700m, r.IsrRetenido);        // 500 + (10000 - 8000) * 10% = 700
            // (500-300)*15*0.4% = 12.00; 500*15*0.25% = 18.75; *0.375% = 28.13; *0.625% = 46.88; *1.125% = 84.38
            Assert.Equal(190.14m, r.ImssCuotaObrera);  // 12 + 18.75 + 28.13 + 46.88 + 84.38 = 190.14
            Assert.Equal(10500m, r.TotalPercepciones); // 10000 gravado + 500 exento
            Assert.Equal(9409.86m, r.Neto);            // 10500 - (200 + 700 + 190.14) = 9409.86
        }

        [Fact]
        public void Isr_LimiteCompartidoCaeEnRangoInferior_YSubsidioNoDaNegativo()
        {
            // Both brackets share the 5000 limit, and the asserts show a base equal to it is taxed
            // in the lower one.
            var tarifa = new[] { new IsrCalculo.Rango(0m, 5000m, 0m, 10m), new IsrCalculo.Rango(5000m, null, 500m, 20m) };
            // A flat subsidy of 800 for any base exceeds the 700 computed for 6000, which shows
            // the withholding is clamped at zero.
            var subsidio = new[] { new IsrCalculo.RangoSubsidio(0m, null, 800m) };

            Assert.Equal(500m, IsrCalculo.CalcularRetencion(5000m, tarifa));          // 5000 en el primer rango: 5000 * 10% = 500
            Assert.Equal(700m, IsrCalculo.CalcularRetencion(6000m, tarifa));          // 500 + 1000 * 20% = 700
            Assert.Equal(0m, IsrCalculo.CalcularRetencion(6000m, tarifa, subsidio));  // 700 - 800 < 0 -> 0
            Assert.Equal(0m, IsrCalculo.CalcularRetencion(-10m, tarifa));             // base negativa no retiene
        }

        [Fact]
        public void Imss_TopeVeinticincoUma_YPeriodoExtraordinarioSinSueldo()
        {
            // SBC 5000 topado a 25 * 100 = 2500; 10 días
            // (2500-300)*10*0.4% = 88.00; 2500*10*0.25% = 62.50; 0.375% = 93.75; 0.625% = 156.25; 1.125% = 281.25
            Assert.Equal(681.75m, ImssCalculo.CalcularCuota(5000m, 100m, 10)); // 88 + 62.5 + 93.75 + 156.25 + 281.25
            // With the first flag set, the receipt counts no contribution days even for a 15-day
            // period.
            Assert.Equal(0, ImssCalculo.DiasCotizadosRecibo(true, false, 15, 0, 0));
            // With the second flag set, the two trailing counts are subtracted from the period's
            // days.
            Assert.Equal(11, ImssCalculo.DiasCotizadosRecibo(false, true, 15, 3, 1)); // 15 - 3 - 1
        }

        /// <summary>
        /// The hourly rate is the salary divided by 8 (400 gives 50, 250 gives 31.25), and 12 hours
        /// split into 9 double and 3 triple.
        /// </summary>
        [Theory]
        [InlineData(400, 900, 450, 450, 900)]       // 50/h: 9h*2*50 = 900, 3h*3*50 = 450; exento min(900*50%, 5*300) = 450; gravado 1350-450
        [InlineData(250, 562.50, 281.25, 562.50, 281.25)] // 31.25/h: 9*2*31.25 = 562.50; 3*3*31.25 = 281.25; salario <= mínimo: exento todo el doble
        public void HorasExtra_DobleTripleYExento(decimal salario, decimal doble, decimal triple, decimal exento, decimal gravado)
        {
            // 300 is the minimum against which the salary is compared, and five times it caps the
            // exempt part.
            var r = HorasExtraCalculo.Calcular(salario, 12m, 300m);

            Assert.Equal(doble, r.MontoDoble);
            Assert.Equal(triple, r.MontoTriple);
            Assert.Equal(exento, r.ImporteExento);
            Assert.Equal(gravado, r.ImporteGravado);
        }

        // Job #67: Severance (finiquito / liquidación) and its ISR
        [Fact]
        public void IsrFiniquitoSeparado()
        {
            // The 001 line goes through the ordinary tariff and the 022 line is taxed at the
            // separation rate; neither has an exempt amount.
            var percepciones = new[]
            {
                new IsrSeparacion.Percepcion("001", 10000m, 0m),
                new IsrSeparacion.Percepcion("022", 30000m, 0m),
            };

            // 500 is the last daily salary; ISR of 1520 on the 15200 monthly figure gives the 10
            // percent rate used for the separation amount.
            var r = IsrSeparacion.Calcular(percepciones, null, 0m, 0, 100m, Tarifa10, 500m);

            Assert.Equal(15200m, r.UltimoSueldoMensual);  // 500 * 30.4
            Assert.Equal(0.1m, r.Tasa);                   // 1520 / 15200
            Assert.Equal(1000m, r.IsrOrdinario);          // 10000 * 10%
            Assert.Equal(3000m, r.IsrSeparacion);         // 30000 * 0.10
            Assert.Equal(4000m, r.Recibo.IsrRetenido);    // 1000 + 3000
        }

        [Fact]
        public void Separacion_AniosFraccionYRepartoExentoConCentavo()
        {
            var ingreso = new DateTime(2019, 1, 10);
            // A leftover fraction adds a year only when it exceeds six months.
            Assert.Equal(5, IsrSeparacion.AniosServicio(ingreso, new DateTime(2024, 7, 10)));  // 5 años y 6 meses justos: no suma
            Assert.Equal(6, IsrSeparacion.AniosServicio(ingreso, new DateTime(2024, 7, 11)));  // más de 6 meses: cuenta año
            // The exempt cap is 90 times the first argument per year of service.
            Assert.Equal(27000m, IsrSeparacion.TopeExento(100m, 3));                           // 90 * 100 * 3

            // 2 entre tres montos iguales: 0.67 * 3 = 2.01, el centavo sobrante se quita al primero (mayor por empate)
            Assert.Equal(new[] { 0.66m, 0.67m, 0.67m }, IsrSeparacion.RepartirExento(2m, new[] { 1m, 1m, 1m }));
            // When the cap covers the whole sum, every amount stays exempt in full.
            Assert.Equal(new[] { 50m, 20m }, IsrSeparacion.RepartirExento(1000m, new[] { 50m, 20m })); // tope cubre todo
        }

        // Job #68: Profit sharing (PTU) and annual ISR adjustment
        [Fact]
        public void RepartoPtu()
        {
            // Three employees with equal days and equal salary, so any difference in their shares
            // comes from rounding.
            var empleados = Enumerable.Range(1, 3)
                .Select(i => new PtuCalculo.EmpleadoPtuInput { IdEmpleado = i, DiasTrabajadosEjercicio = 100, SalarioDevengadoEjercicio = 1000m })
                .ToList();

            // Half of the 1000 is split by days and half by salary, each half as 500 among three.
            var r = PtuCalculo.Repartir(1000m, empleados);

            Assert.Equal(333.34m, r[0].MontoTotal);          // 500/3 = 166.67 por días + 166.67 por salario
            Assert.Equal(333.32m, r[2].MontoTotal);          // el último: (500 - 333.34) * 2 = 166.66 * 2
            Assert.Equal(1000m, r.Sum(x => x.MontoTotal));   // cuadra al centavo
        }

        [Fact]
        public void AjusteAnual_LimiteYSaldoAFavor()
        {
            var ingreso = new DateTime(2023, 6, 1);
            // Hired before the year and not terminated, with income exactly at the 400000 limit,
            // so the annual calculation applies.
            Assert.True(AjusteAnualCalculo.AplicaCalculoAnual(ingreso, null, 2024, 400000m, false));       // el tope es inclusivo
            Assert.False(AjusteAnualCalculo.AplicaCalculoAnual(ingreso, null, 2024, 400000.01m, false));
            Assert.False(AjusteAnualCalculo.AplicaCalculoAnual(ingreso, new DateTime(2024, 11, 30), 2024, 1000m, false)); // baja antes de diciembre

            // Annual income of 100000 against 12000 already withheld during the year.
            var r = AjusteAnualCalculo.Calcular(100000m, 12000m, Tarifa10);

            Assert.Equal(10000m, r.IsrAnualCausado); // 100000 * 10%
            Assert.Equal(-2000m, r.Diferencia);      // 10000 - 12000
            Assert.True(r.EsAFavor);
            Assert.False(r.EsACargo);
            // The three-month cap is 90 times the daily amount.
            Assert.Equal(31500m, PtuCalculo.CalcularTopeTresMeses(350m)); // 350 * 90
        }

        // Job #69: Payroll accounting (receipt entry, employer contributions and provisions)
        [Fact]
        public void PolizaReciboNomina()
        {
            // As the asserts show, the perceptions total is charged to the first account and the
            // net is credited to the last.
            var cuentas = new CuentasNomina("601", "216-ISR", "216-IMSS", "205", "210");
            var totales = new NominaPoliza.TotalesRecibo(10500m, 700m, 190.14m, 200m, 9409.86m);

            var p = NominaPoliza.Construir(totales, cuentas);

            Assert.Equal(10500m, p.Partidas.Single(x => x.Cuenta == "601").Cargo);
            Assert.Equal(9409.86m, p.Partidas.Single(x => x.Cuenta == "210").Abono);
            Assert.Equal(10500m, p.TotalAbonos); // 700 + 190.14 + 200 + 9409.86
            // The entry balances because charges of 10500 equal the sum of the credits.
            Assert.True(p.Cuadra);
        }

        [Fact]
        public void PolizaNomina_AplicacionContraProvisionSeRecortaDesdeLaUltima()
        {
            var cuentas = new CuentasNomina("601", "216-ISR", "216-IMSS", "205", "210");
            // The last six accounts come in pairs, and PV-P receives the charge for the third
            // provision.
            var patronal = new CuentasNominaPatronal("a", "b", "c", "d", "e", "f", "g", "h", "AG-G", "AG-P", "VA-G", "VA-P", "PV-G", "PV-P");
            var totales = new NominaPoliza.TotalesRecibo(1000m, 0m, 0m, 0m, 1000m);

            // Provisions of 600, 300 and 200 are applied against a receipt of only 1000.
            var p = NominaPoliza.Construir(totales, cuentas, new ProvisionesNomina(600m, 300m, 200m), patronal);

            // 600 + 300 + 200 = 1100 > 1000: sobran 100, la prima baja de 200 a 100; sueldos queda en 0 y no sale
            Assert.Equal(100m, p.Partidas.Single(x => x.Cuenta == "PV-P").Cargo);
            // Once the provisions absorb all 1000, the salary expense charge drops to zero and no
            // 601 line is emitted.
            Assert.DoesNotContain(p.Partidas, x => x.Cuenta == "601");
            Assert.True(p.Cuadra);
        }

        [Fact]
        public void CuotasPatronales_TasaCesantiaPorRango()
        {
            // 250 is the base and 100 the value dividing it, giving 2.5, and 200 is the minimum
            // below which the lowest rate is used.
            Assert.Equal(4.954m, CuotasPatronalesCalculo.TasaCesantiaYVejez(2025, 250m, 100m, 200m)); // 2.5 UMA: tercer rango de 2025
            Assert.Equal(3.150m, CuotasPatronalesCalculo.TasaCesantiaYVejez(2025, 200m, 100m, 200m)); // SBC <= mínimo
            // For 2022 the rate is 3.150 even with a high base.
            Assert.Equal(3.150m, CuotasPatronalesCalculo.TasaCesantiaYVejez(2022, 900m, 100m, 200m)); // antes de la reforma
        }
    }
}
