/*
 * Tests for TraspasoCalculo: the totals of a factory-to-franchise transfer, VAT grouped by rate,
 * the transfer price from a percent or fixed markup, and the transfer type picked from destination
 * and sale mode.
 */
using IxriZo.Core.Franquicias;
using Xunit;
using Linea = IxriZo.Core.Franquicias.TraspasoCalculo.LineaTraspaso;

namespace IxriZo.Tests.Core
{
    /// <summary>Franquicias: traspaso de fábrica a franquicia, precio de transferencia e IVA.</summary>
    public class FranquiciasTests
    {
        // Job #83: Franchise scope, promotion reach and factory-to-franchise transfers
        [Fact]
        public void TotalesTraspasoFabricaFranquicia()
        {
            // Each line gives quantity, real cost, transfer price and VAT rate in that order, as
            // the traced totals below show.
            var lineas = new[] { new Linea(3m, 10m, 12m, 0.16m), new Linea(2m, 5m, 7.5m, 0m) };

            var t = TraspasoCalculo.Totales(lineas);

            Assert.Equal(40m, t.CostoReal);   // 3*10 + 2*5
            Assert.Equal(51m, t.Subtotal);    // 3*12 + 2*7.5
            Assert.Equal(5.76m, t.Iva);       // 36 * 16%
            Assert.Equal(56.76m, t.Total);    // 41.76 + 15
            Assert.Equal(11m, t.Utilidad);    // 51 - 40
            Assert.Equal(new TraspasoPoliza.IvaTasa(0.16m, 5.76m), TraspasoCalculo.IvaPorTasa(lineas).Single()); // la tasa 0 no sale
        }

        [Fact]
        public void PrecioTransferenciaYTipoDeTraspaso()
        {
            Assert.Equal(12m, TraspasoCalculo.PrecioTransferencia(10m, 20m, true));   // 10 * 1.20
            Assert.Equal(12.5m, TraspasoCalculo.PrecioTransferencia(10m, 2.5m, false)); // 10 + 2.5
            Assert.Equal(0m, TraspasoCalculo.PrecioTransferencia(10m, -15m, false));   // nunca negativo
            Assert.Equal(TraspasoPoliza.TipoTraspaso.VentaConsignacion, TraspasoCalculo.DeterminarTipo("franquicia", "consignacion"));
            // With no sale mode, a franchise destination yields a firm sale, and the destination
            // matches regardless of case.
            Assert.Equal(TraspasoPoliza.TipoTraspaso.VentaFirme, TraspasoCalculo.DeterminarTipo("FRANQUICIA", null));
            // An own store gives an internal transfer even when the mode says firm.
            Assert.Equal(TraspasoPoliza.TipoTraspaso.TraspasoInterno, TraspasoCalculo.DeterminarTipo("TIENDA_PROPIA", "FIRME"));
        }
    }
}
