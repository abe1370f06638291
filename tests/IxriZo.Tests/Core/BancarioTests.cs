using IxriZo.Core.Bancario;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Bancario: propina y meses sin intereses de NetPay, CLABE.</summary>
    public class BancarioTests
    {
        // Job #79: External payment channels: card terminals (NetPay, Mercado Pago Point, kiosk) and Lanvevik member balance
        [Fact]
        public void PropinaEnTerminalNetPay()
        {
            var dentro = NetPayPromocion.PlanearPropina(115m, 15m, true, 25m);
            var fuera = NetPayPromocion.PlanearPropina(120m, 30m, true, 25m);

            Assert.Equal(100m, dentro.Importe); // 115 - 15 de consumo; tope 25% de 100 = 25 >= 15
            Assert.Equal(15m, dentro.Propina);
            Assert.Equal(120m, fuera.Importe);  // tope 25% de 90 = 22.50 < 30: todo en un importe
            Assert.Null(fuera.Propina);
        }

        [Fact]
        public void Msi_PlazosPorMontoMinimo_YTopePorOmision()
        {
            var ofrecidos = new[] { new PlazoMsi(12, 3000m), new PlazoMsi(3, 300m), new PlazoMsi(6, 600m) };

            Assert.Equal(new[] { 3, 6 }, NetPayPromocion.PlazosPara(ofrecidos, 600m).Select(p => p.Meses)); // 600 alcanza el mínimo de 6 (inclusivo)
            Assert.Empty(NetPayPromocion.PlazosPara(ofrecidos, 0m));
            Assert.Equal(25m, NetPayPromocion.LeerTope("-3"));   // inválido -> 25
            Assert.Equal(100m, NetPayPromocion.LeerTope("150")); // topado a 100
        }

        [Fact]
        public void Clabe_DigitoVerificador()
        {
            // pesos 3,7,1 (unidades): 0+0+2+0+7+0+0+9+7+1+9+7+1+9+7+1+9 = 69 -> (10 - 9) % 10 = 1
            Assert.True(ClabeValidador.EsValida("002010077777777771"));
            Assert.False(ClabeValidador.EsValida("002010077777777772"));
            Assert.Equal("002", ClabeValidador.Banco("002010077777777772")); // el banco sale aunque el dígito falle
            Assert.False(ClabeValidador.EsValida("00201007777777777"));     // 17 dígitos
        }
    }
}
