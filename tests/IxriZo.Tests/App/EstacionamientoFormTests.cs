/*
 * Covers three layers of parking billing: the service refuses a ticket with no usable plate,
 * prices an exit by started time fractions with a lost-ticket override, and the tariffs screen's
 * test run rejects a tariff that skips minute zero and otherwise prints the total.
 */
using System;
using System.Data;
using System.Reflection;
using IxriZo.Core.Estacionamiento;
using IxriZo.Estacionamiento;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Estacionamiento: entrada, salida y cobro, tarifas.</summary>
    public class EstacionamientoFormTests
    {
        // Job: EST-01 Register a vehicle entry (ticket)
        [Fact]
        public void EntradaSinPlacaNiMarcaSinPlacaSeRechazaAntesDeLaBase()
        {
            // " - " se normaliza a vacío: cuenta como sin placa y no se abre boleto.
            var ex = Assert.Throws<InvalidOperationException>(() => new EstacionamientoService()
                .AbrirBoleto(" - ", false, "", "", "", "", 0m, 1, 1, 1));
            // Only the prefix is checked, so any wording after the required sentence may change
            // without breaking the test.
            Assert.StartsWith("Capture la placa del vehículo.", ex.Message);
        }

        // Job: EST-02 Vehicle exit and charge (incl. lost ticket)
        [Fact]
        public void SalidaCobraPorFraccionYElBoletoExtraviadoCobraElMayor()
        {
            var entrada = new DateTime(2026, 3, 2, 10, 0, 0);
            var boleto = new Boleto
            {
                FechaEntrada = entrada,
                Tarifa = new TarifaEstacionamiento(new[] { new TramoTarifa(0, 60, 20m) },
                    importeBoletoExtraviado: 150m, modoExtraviado: ModoBoletoExtraviado.Mayor),
            };
            var svc = new EstacionamientoService();

            // 90 minutes against 60-minute fractions at 20 counts two started fractions, so 2 × 20
            // = 40.
            var normal = svc.CalcularCobro(boleto, entrada.AddMinutes(90));
            Assert.Equal(40m, normal.Importe);

            // In Mayor mode the lost ticket charges the larger of the time charge (40) and the
            // lost-ticket amount (150), which is 150.
            var extraviado = svc.CalcularCobro(boleto, entrada.AddMinutes(90), boletoExtraviado: true);
            Assert.Equal(150m, extraviado.Importe);
            // The lost-ticket charge replaces the time lines: exactly one line is expected, and it
            // carries the lost-ticket flag.
            Assert.True(Assert.Single(extraviado.Renglones).EsBoletoExtraviado);
        }

        // Job: EST-03 Parking tariffs (la prueba de la tarifa en la pantalla Tarifas)
        [Fact]
        public void TarifasPruebaLaTarifaYAvisaSiNoArrancaEnElMinutoCero()
        {
            using var frm = new FrmTarifasEstacionamiento();
            var tramos = new DataTable();
            tramos.Columns.Add("DesdeMinuto", typeof(int));
            tramos.Columns.Add("MinutosFraccion", typeof(int));
            tramos.Columns.Add("ImporteFraccion", typeof(decimal));
            // The only segment starts at minute 15, so minutes 0 to 14 would have no price and
            // Probar has to refuse the tariff.
            tramos.Rows.Add(15, 60, 20m);
            // The segment table is handed to the form's private field, as if the screen had loaded
            // it itself.
            Poner(frm, "_dtTramos", tramos);
            var spn = Campo<DevExpress.XtraEditors.SpinEdit>(frm, "_spnPruebaMinutos");
            var memo = Campo<DevExpress.XtraEditors.MemoEdit>(frm, "_memoPrueba");

            Llamar(frm, "Probar");
            Assert.StartsWith("No cobraría: El primer tramo de la tarifa no arranca en el minuto 0", memo.Text);

            // The row is edited in place on the table handed over above, so the second run sees
            // the corrected start without another Poner.
            tramos.Rows[0]["DesdeMinuto"] = 0;
            spn.Value = 90;
            Llamar(frm, "Probar");
            // The regex tolerates any padding between the label and the amount; 90 minutes gives
            // two 60-minute fractions at 20, so 40.00.
            Assert.Matches(@"TOTAL\s+40\.00", memo.Text);
        }
    }
}
