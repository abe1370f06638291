using System.Text;
using IxriZo.Core.Plataformas;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Plataformas de reparto: comisión estimada, centavos del menú, pausa y firma de Deliverect.</summary>
    public class PlataformasTests
    {
        // Job #82: Delivery platforms (Deliverect/Rappi): read order, map to tab, menu export, order states, pause
        [Fact]
        public void ComisionEstimadaPlataforma()
        {
            Assert.Equal(30m, VentaPlataforma.ComisionEstimada(199.99m, 15m)); // 199.99 * 15% = 29.9985 -> 30.00
            Assert.Equal(0m, VentaPlataforma.ComisionEstimada(199.99m, 120m)); // fuera de (0, 100]: sin comisión
            Assert.Equal(12346L, MenuDeliverect.Centavos(123.455m));          // 12345.5 centavos -> 12346
            Assert.Equal(16000, MenuDeliverect.Tasa(0.16m));                  // 0.16 * 100000
        }

        [Fact]
        public void Pausa_LimitesYRegreso()
        {
            var ahora = new DateTime(2024, 5, 1, 10, 0, 0, 750, DateTimeKind.Utc);

            Assert.Equal(new DateTime(2024, 5, 1, 11, 30, 0), PausaPlataformas.Regreso(ahora, 90).ReanudarUtc); // sin milisegundos
            Assert.False(PausaPlataformas.Regreso(ahora, 0).Valido);
            Assert.False(PausaPlataformas.Regreso(ahora, 24 * 60 + 1).Valido);
            Assert.False(PausaPlataformas.EstaPausada(true, ahora, ahora)); // termina justo en el instante de regreso
        }

        [Fact]
        public void FirmaHmacDeliverect()
        {
            var cuerpo = Encoding.UTF8.GetBytes("{\"a\":1}");
            const string firma = "d42927434049e0b8c73ce887062238cc1c6bb6644bfe66e66d8dd0f30b85679e"; // HMAC-SHA256 calculado aparte

            Assert.Equal(firma, FirmaDeliverect.Calcular(cuerpo, "s3cr3t"));
            Assert.True(FirmaDeliverect.Verificar(cuerpo, "s3cr3t", firma.ToUpperInvariant()));
            Assert.False(FirmaDeliverect.Verificar(cuerpo, "otro", firma));
        }
    }
}
