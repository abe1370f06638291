using IxriZo.Core.Impresion;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Impresión: ahorro del ticket, cobro impreso, renglón sin impuestos y ruteo de impresoras.</summary>
    public class ImpresionTests
    {
        // Job #87: Sales ticket and invoice/note printing (header, payments, totals, savings, signature)
        [Fact]
        public void AhorroImpresoEnTicket()
        {
            var lineas = new[]
            {
                new LineaAhorro(2m, 50m, 90m),
                new LineaAhorro(1m, 100m, 100m),
                new LineaAhorro(1m, 30m, 0m, EsRegalo: true), // el regalo no cuenta
                new LineaAhorro(1m, 0m, 25m),                 // sin precio de lista no se compara
            };

            var r = AhorroTicket.Calcular(lineas);

            Assert.Equal(200m, r.Referencia); // 2*50 + 100
            Assert.Equal(10m, r.Ahorro);      // 200 - (90 + 100)
            Assert.Equal(5m, r.Porcentaje);   // 10 / 200
            Assert.Equal("USTED AHORRO: $10.00  (5%)", AhorroTicket.Texto(r));
        }

        [Fact]
        public void Ahorro_MinimoYTopeDesdeTotales_CambioImpreso()
        {
            Assert.False(AhorroTicket.Calcular(new[] { new LineaAhorro(1m, 100m, 99m) }, 5m).SeImprime); // ahorro 1 < mínimo 5
            Assert.Equal(80m, AhorroTicket.DesdeTotales(130m, 150m, 50m).Ahorro); // referencia 130-50 = 80; ahorro min(100, 80)

            Assert.Equal((220m, 20m), CobroImpreso.Reimpresion(200m, 20m, 180m, false)); // la propina no agranda el cambio
            Assert.Equal((0m, 0m), CobroImpreso.Reimpresion(200m, 0m, 180m, true));      // crédito total
        }

        // Job #88: Document papers: warehouse receipts, picking list, production, commercial proposal
        [Fact]
        public void RenglonSinImpuestosAjustadoAlGuardado()
        {
            var r = RenglonSinImpuestos.Valuar(10m, 100m, 100m, 810m);

            // esperado 1000 - 100 = 900; guardado 810 -> factor 0.9
            Assert.True(r.Convertido);
            Assert.Equal(90m, r.PrecioUnitario); // 100 * 0.9
            Assert.Equal(90m, r.Descuento);      // 100 * 0.9
            Assert.Equal(900m, r.Importe);       // 810 + 90
            Assert.Equal(810m, r.Neto);
            Assert.False(RenglonSinImpuestos.Valuar(10m, 100m, 0m, 999.5m).Convertido); // dentro de la tolerancia de 1.00
        }

        // Job #89: Printer routing and paper model (which printer, structured paper, font, watermark)
        [Fact]
        public void RuteoImpresoraComoAntes()
        {
            Assert.Equal(new[] { new PasoLegado("Corte", "Corte"), new PasoLegado("Ticket", "Ticket") },
                DestinoImpresora.ComoAntes("corte", esTermico: true));
            Assert.Equal(new[] { new PasoLegado("Pedido", "Pedido"), new PasoLegado("Cotizacion", "Pedido") },
                DestinoImpresora.ComoAntes("PEDIDO", esTermico: false)); // Cotización de respaldo con las copias del pedido
            Assert.Empty(DestinoImpresora.ComoAntes("DESCONOCIDO", true));
            Assert.Equal(1, DestinoImpresora.CopiasValidas(11));
            Assert.Equal("COTIZACION", DestinoImpresora.ClaveSinAcentos(" Cotización "));
        }
    }
}
