using IxriZo.Core.Sincronizacion;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Sincronización: bandas de identidad por tienda.</summary>
    public class SincronizacionTests
    {
        // Job #95: Store/central database synchronisation (plan, SQL, watermarks, identity bands, balances)
        [Fact]
        public void BandaDeIdentidadPorTienda()
        {
            Assert.Equal(1_062_000_000L, SyncBandas.Inicio(3, false));  // 1,050,000,000 + 3 * 4,000,000
            Assert.Equal(1_065_999_999L, SyncBandas.Fin(3, false));     // + 4,000,000 - 1
            Assert.Equal(3, SyncBandas.TiendaDe(1_065_999_999L, false));
            Assert.Equal(4, SyncBandas.TiendaDe(1_066_000_000L, false));
            Assert.Equal(1_003_000_000_000L, SyncBandas.Inicio(3, true)); // 10^12 + 3 * 10^9
        }

        [Fact]
        public void Bandas_LimiteIntYMayoria()
        {
            Assert.Equal(2_145_999_999L, SyncBandas.Fin(273, false));    // 1,050,000,000 + 273*4,000,000 + 3,999,999 <= int.MaxValue
            Assert.Throws<ArgumentException>(() => SyncBandas.Inicio(274, false));
            Assert.Throws<ArgumentException>(() => SyncBandas.Inicio(0, false));
            Assert.Null(SyncBandas.TiendaDe(1_050_000_000L, false));    // la banda 0 no es de ninguna tienda
            Assert.Null(SyncBandas.TiendaPorMayoria(new[] { 1, 1, 2, 2 })); // empate
            Assert.Equal(1, SyncBandas.TiendaPorMayoria(new[] { 1, 1, 2 }));
            Assert.Equal(1_065_999_999L, SyncBandas.ObjetivoReclampLocal(1_070_000_000L, 1_065_999_999L, 3, false)); // identidad fuera de su banda
        }
    }
}
