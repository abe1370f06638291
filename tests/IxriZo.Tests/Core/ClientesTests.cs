using System;
using IxriZo.Core.Clientes;
using Xunit;
using Lote = IxriZo.Core.Clientes.PuntosCaducidadCalculo.Acumulacion;

namespace IxriZo.Tests.Core
{
    /// <summary>Clientes: puntos (acumular, canjear, vencer), vales y monedero, y credencial del cliente.</summary>
    public class ClientesTests
    {
        // Job #46: Loyalty points (earn, redeem, expire, group)
        [Fact]
        public void PuntosGanadosYCanjeables()
        {
            // 500 de venta, 120 pagados con puntos, 200 a crédito excluidos: base 500-120-200 = 180.
            var baseAcum = PuntosCalculo.BaseAcumulable(500m, 120m, 200m, 0m, excluirCredito: true, excluirConDescuento: false);

            Assert.Equal(180m, baseAcum);
            Assert.Equal(3m, PuntosCalculo.PuntosPorCompra(baseAcum, 50m));     // 180/50 = 3.6 -> 3
            Assert.Equal(9m, PuntosCalculo.MaximoCanjeable(100m, 95m, 10m, 0m)); // 95/10 -> 9 puntos ($90)
            Assert.Equal(1.01m, PuntosCalculo.PuntosAPesos(3m, 0.335m));        // 1.005 -> 1.01
        }

        [Fact]
        public void Puntos_CanjeMinimoYAbonoPorPuntosCompletos()
        {
            Assert.Equal(0m, PuntosCalculo.MaximoCanjeable(100m, 40m, 10m, 5m));  // caben 4 < mínimo 5
            Assert.Equal(0m, PuntosCalculo.CanjeDeAbono(25m, 100m, 10m, 0m).Puntos); // 25 no es múltiplo de 10
            Assert.Equal(0m, PuntosCalculo.CanjeDeAbono(50m, 4.9m, 10m, 0m).Puntos); // pide 5, hay 4 completos
            Assert.Equal((2m, ""), PuntosCalculo.CanjeDeAbono(20m, 100m, 10m, 0m));
            Assert.Equal(0m, PuntosCalculo.BaseAcumulable(100m, 150m));          // pagado de más con puntos: base 0
        }

        [Fact]
        public void Puntos_VencenLosLotesMasViejosQueNoSeGastaron()
        {
            var hoy = new DateTime(2024, 6, 1);
            var lotes = new[]
            {
                new Lote(new DateTime(2024, 1, 10), 100m),        // vencido (antes del 2024-03-03)
                new Lote(new DateTime(2024, 2, 1), 50m, 365),     // su propia vigencia: no vence
                new Lote(new DateTime(2024, 5, 1), 70m),          // vigente
            };

            // 30 consumidos salen del lote más viejo: vencen 100 - 30 = 70.
            Assert.Equal(70m, PuntosCaducidadCalculo.PuntosAVencerPorLote(lotes, 30m, hoy, 90));
            Assert.Equal(0m, PuntosCaducidadCalculo.PuntosAVencerPorLote(lotes, 30m, hoy, 0)); // vigencia 0: no vencen
        }

        // Job #47: Customer wallet and voucher payments
        [Fact]
        public void PagoConVale()
        {
            var vale = new ValeLeido(1, "V-10", 100m, true, 5, "Ana");

            var r = ValeAbonoPlan.Validar(vale, "V-10", 80.005m, 250m);

            Assert.True(r.Procede);
            Assert.Equal(80.01m, r.Monto);                       // redondeado a centavos
            Assert.False(ValeAbonoPlan.Validar(vale, "V-10", 100.01m, 250m).Procede); // más que el saldo
            Assert.False(ValeAbonoPlan.Validar(vale, "V-10", 60m, 50m).Procede);      // no da cambio
            Assert.False(ValeAbonoPlan.Validar(vale with { Activo = false }, "V-10", 10m, 50m).Procede);
            Assert.Equal(50m, ValeAbonoPlan.Propuesto(100m, 50m));                     // min(saldo, por pagar)
        }

        [Fact]
        public void Vale_RecortaLosImportesAlMonto()
        {
            Assert.Equal(new[] { 50m, 50m, 0m }, ValeAbonoPlan.Recortar(new[] { 50m, 80m, 20m }, 100m));
            Assert.Equal(new[] { 0m, 0m }, ValeAbonoPlan.Recortar(new[] { 10m, 20m }, -5m));
        }

        // Job #48: Customer identity and master data (card lookup, key, type, address text)
        [Fact]
        public void CredencialDelCliente()
        {
            var r = TarjetaCliente.Reconocer(true, " cl-35289 ", "CL", 5, false);

            Assert.True(r.BuscarCliente);
            Assert.Equal("35289", r.Clave);
            Assert.False(TarjetaCliente.Reconocer(true, "CL-352890", "CL", 5, false).BuscarCliente);  // mide 6
            Assert.False(TarjetaCliente.Reconocer(true, "CL35289", "CL", 5, true).BuscarCliente);     // es artículo
            Assert.False(TarjetaCliente.Reconocer(true, "CL-", "CL", 0, false).BuscarCliente);        // sin clave
        }
    }
}
