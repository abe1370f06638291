/*
 * Exercises the cash-register rules: the credit granted during a shift, the balance rebuilt at a
 * withdrawal, and withdrawal verdicts against the amount available. It also covers card fees from
 * a frozen or catalogue rate, the opening float, and transfers between registers, including
 * pending ones when a shift closes. Each test builds plain inputs and checks the computed figures,
 * with the arithmetic traced in the trailing comments.
 */
using System;
using IxriZo.Core.Cajas;
using Xunit;
using static IxriZo.Core.Cajas.TraspasoCajaReglas;

namespace IxriZo.Tests.Core
{
    /// <summary>Cajas: cifras del corte, retiros y saldos, comisiones bancarias y traspasos entre cajas.</summary>
    public class CajasTests
    {
        // Job #39: Cash-shift close (corte) figures
        [Fact]
        public void CorteCreditoOtorgado()
        {
            // Only sales 1 and 5 count as credit. Sale 1 leaves 100 - 40 = 60 unpaid and sale 2 is
            // fully paid. Sale 3 is cancelled, and sale 4 collected 35 on a total of 30, so both
            // are discarded rather than counted. Sale 5 has nothing collected and a padded
            // lowercase form, and its 200.004 is expected to round to 200.00.
            var r = CreditoOtorgadoCalculo.Calcular(new[]
            {
                new CreditoOtorgadoCalculo.VentaTurno { IdVenta = 1, Total = 100m, CobradoEnTurno = 40m },
                new CreditoOtorgadoCalculo.VentaTurno { IdVenta = 2, Total = 50m, CobradoEnTurno = 50m },
                new CreditoOtorgadoCalculo.VentaTurno { IdVenta = 3, Total = 80m, Cancelada = true },
                new CreditoOtorgadoCalculo.VentaTurno { IdVenta = 4, Total = 30m, CobradoEnTurno = 35m },
                new CreditoOtorgadoCalculo.VentaTurno { IdVenta = 5, Total = 200.004m, FormaPagoCredito = " crédito " },
            });

            Assert.Equal(260m, r.Credito);           // 60 (venta 1) + 200.00 (venta 5)
            Assert.Equal(2, r.NumVentas);
            Assert.Single(r.PorForma);               // "Crédito" y " crédito " son el mismo rubro
            Assert.Equal(2, r.Descartes.Count);      // la cancelada y la cobrada de más
        }

        [Fact]
        public void SaldoAlMomentoDelRetiro()
        {
            // The Retiros figure already includes this 300 withdrawal, so SaldoAnterior is
            // expected to add it back.
            var e = new SaldoMomentoCaja.Entrada
            {
                Tipo = "Retiro", Monto = 300m, TurnoResuelto = true,
                FondoInicial = 500m, FondoEsDeEstaForma = true, Ventas = 1200m, Retiros = 300m,
            };

            var r = SaldoMomentoCaja.Calcular(e);
            Assert.Equal(1400m, r.SaldoFinal);       // 500 + 1200 - 300
            Assert.Equal(1700m, r.SaldoAnterior);    // antes del retiro de 300

            // The same Entrada object is mutated, so every other figure stays the same. Without
            // the float, the balance drops by 500.
            e.FondoEsDeEstaForma = false;
            Assert.Equal(900m, SaldoMomentoCaja.Calcular(e).SaldoFinal);  // el fondo de otra forma no cuenta
            // Any type other than a withdrawal is expected to skip the reconstruction, even with a
            // resolved shift.
            e.Tipo = "Venta";
            Assert.False(SaldoMomentoCaja.Calcular(e).Reconstruido);
        }

        // Job #40: Cash movements: opening float, withdrawals, running balance, payment methods per store, card fees
        [Fact]
        public void RetiroContraLoDisponible()
        {
            // The local helper fixes payment form 1 and 100 available, so only the amount varies.
            RetiroCaptura Captura(decimal monto) => new RetiroCaptura { Monto = monto, IdFormaPago = 1, Disponible = 100m };

            Assert.Equal(VeredictoRetiro.Permitido, RetiroDisponible.Evaluar(Captura(100.004m)).Veredicto); // holgura de 0.005
            // One full cent over the 100 available is beyond the tolerance and blocks.
            Assert.Equal(VeredictoRetiro.Bloqueado, RetiroDisponible.Evaluar(Captura(100.01m)).Veredicto);
        }

        [Fact]
        public void Retiro_CasosQueNoBloquean()
        {
            // Each capture reaches Confirmar by a different route: blocking switched off, an
            // amount above the warning threshold, or no available figure at all. A zero amount is
            // blocked outright.
            var sobregiro = new RetiroCaptura { Monto = 150m, IdFormaPago = 1, Disponible = 100m, BloquearSiExcede = false };
            var umbral = new RetiroCaptura { Monto = 90m, IdFormaPago = 1, Disponible = 100m, UmbralAviso = 50m };
            var sinSaldo = new RetiroCaptura { Monto = 90m, IdFormaPago = 1 };
            var cero = new RetiroCaptura { Monto = 0m, IdFormaPago = 1, Disponible = 100m };

            Assert.Equal(VeredictoRetiro.Confirmar, RetiroDisponible.Evaluar(sobregiro).Veredicto);
            Assert.Equal(VeredictoRetiro.Confirmar, RetiroDisponible.Evaluar(umbral).Veredicto);  // 90 > aviso 50
            Assert.Equal(VeredictoRetiro.Confirmar, RetiroDisponible.Evaluar(sinSaldo).Veredicto); // saldo no consultado
            Assert.Equal(VeredictoRetiro.Bloqueado, RetiroDisponible.Evaluar(cero).Veredicto);
        }

        [Fact]
        public void ComisionBancaria_TasaCongeladaYDeCatalogo()
        {
            // On this day the first catalogue rate is already in force and the second has expired,
            // so only the 3.5 % entry can apply.
            var dia = new DateTime(2026, 3, 10);
            var catalogo = new[]
            {
                new TasaComisionBancaria { Id = 1, IdFormaPago = 3, PlazoMeses = 0, TasaPct = 3.5m, VigenteDesde = new DateTime(2026, 1, 1) },
                new TasaComisionBancaria { Id = 2, IdFormaPago = 3, PlazoMeses = 0, TasaPct = 9m, VigenteHasta = new DateTime(2025, 12, 31) },
            };
            // The first charge carries its own snapshot rate of 2.90 and is expected to use it
            // instead of the catalogue. The second has no snapshot and falls back to the
            // catalogue. The cash row is not a card and adds nothing. "Visa" and "visa" share
            // payment form 3 and end up in one group.
            var cobros = new[]
            {
                new CobroConTarjeta { IdFormaPago = 3, EsTarjeta = true, Importe = 1000m, TasaSnapshot = 2.90m, NombreForma = "Visa" },
                new CobroConTarjeta { IdFormaPago = 3, EsTarjeta = true, Importe = 500m, NombreForma = "visa" },
                new CobroConTarjeta { IdFormaPago = 1, EsTarjeta = false, Importe = 700m, NombreForma = "Efectivo" },
            };

            var r = ComisionBancariaCalculo.Calcular(true, cobros, catalogo, dia);

            Assert.Single(r.PorForma);
            Assert.Equal(46.50m, r.TotalComision);   // 1000*2.90% = 29 + 500*3.5% = 17.50 (la de 9 % ya venció)
            Assert.Equal(1453.50m, r.TotalNetoEstimado); // 1500 - 46.50
            Assert.Equal(3.1m, r.PorForma[0].TasaEfectivaPct); // 46.50*100/1500
        }

        [Fact]
        public void ComisionBancaria_TasaAbsurdaNoSeEstima()
        {
            // No catalogue is passed, so the only rate available is the snapshot. The test expects
            // a zero fee, a net equal to the gross, and a warning.
            var cobros = new[] { new CobroConTarjeta { IdFormaPago = 3, EsTarjeta = true, Importe = 1000m, TasaSnapshot = 290m, NombreForma = "Visa" } };

            var r = ComisionBancariaCalculo.Calcular(true, cobros, null, new DateTime(2026, 3, 10));

            Assert.Equal(0m, r.TotalComision);       // 290 % > 100 %: se deja en cero
            Assert.Equal(1000m, r.TotalNetoEstimado);
            Assert.NotEmpty(r.Avisos);
        }

        [Fact]
        public void FondoDeApertura()
        {
            // The argument order follows the cases: first the allow-zero checkbox, then the float
            // amount, then whether the float is cash.
            Assert.False(FondoAperturaCaja.Evaluar(true, -1m, true, true).Permite);   // negativo aun con la casilla
            Assert.True(FondoAperturaCaja.Evaluar(true, 0m, true, true).Permite);     // casilla: abre en cero
            Assert.False(FondoAperturaCaja.Evaluar(false, 0m, true, true).Permite);   // sin casilla: exige fondo
            Assert.False(FondoAperturaCaja.Evaluar(false, 500m, false, true).Permite); // fondo no efectivo
        }

        // Job #41: Cash transfers between registers
        [Fact]
        public void TraspasoEntreCajas_SaldoInsuficiente()
        {
            var disponible = TraspasoCajaReglas.Disponible(1000m, 300m);   // 1000 - 300 apartados = 700
            // Every flag in the situation is true, so only the amount and the register ids can
            // fail. The first two numbers of EnvioPropuesto are the source and target registers,
            // as the MismaCaja case with 2 and 2 shows.
            var s = new SituacionEnvio(true, true, true, true, true, true, true, disponible, true);

            // 700.01 is one cent over 700 and fails. Exactly 700 returns null, which means no
            // error.
            Assert.Equal(Codigos.SaldoInsuficiente, ValidarEnvio(new EnvioPropuesto(1, 2, 1, 700.01m), s)!.Codigo);
            Assert.Null(ValidarEnvio(new EnvioPropuesto(1, 2, 1, 700m), s));
            // Amounts with more than two decimals are rejected rather than rounded.
            Assert.Equal(Codigos.MontoInvalido, ValidarEnvio(new EnvioPropuesto(1, 2, 1, 10.505m), s)!.Codigo); // 3 decimales
            Assert.Equal(Codigos.MismaCaja, ValidarEnvio(new EnvioPropuesto(2, 2, 1, 10m), s)!.Codigo);
        }

        [Fact]
        public void TraspasoEntreCajas_PendientesAlCerrar()
        {
            var pendientes = new[]
            {
                new PendienteTurno(1, "TC1", true, 100m, "Efectivo", "Caja 2"),
                new PendienteTurno(2, "TC2", false, 50m, "Efectivo", "Caja 3"),
            };

            // Under automatic cancellation, the third PendienteTurno flag sorts each pending
            // transfer: true goes to Cancelar, false goes to Rechazar, and the close is allowed.
            var d = DecidirCierre(pendientes, AccionAlCerrar.CancelarAutomatico, 0, false, 0m);
            Assert.False(d.Bloquea);
            Assert.Equal(new[] { 1 }, d.Cancelar);   // el saliente se cancela
            Assert.Equal(new[] { 2 }, d.Rechazar);   // el entrante se rechaza

            Assert.True(DecidirCierre(pendientes, AccionAlCerrar.BloquearCierre, 0, false, 0m).Bloquea);
            // With no pending transfers, the flag and the remaining amount decide: 0.006 left
            // blocks the close and 0.004 does not, so the cut sits at half a cent.
            Assert.True(DecidirCierre(null, AccionAlCerrar.CancelarAutomatico, 0, true, 0.006m).Bloquea);   // queda efectivo
            Assert.False(DecidirCierre(null, AccionAlCerrar.CancelarAutomatico, 0, true, 0.004m).Bloquea);  // medio centavo de holgura
        }
    }
}
