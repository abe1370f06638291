using IxriZo.Core.Vistas;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Vistas: claves de vistas nombradas y de rejilla dentro del largo de la columna.</summary>
    public class VistasTests
    {
        // Job #99: Screen customisation: custom views/menu publishing, column editing, catalog delete and form change detection
        [Fact]
        public void ClaveDeVistaNombradaYRejilla()
        {
            Assert.Equal("FrmVentas#v7", ClaveVista.DeNombrada("FrmVentas#v3|grid1", 7)); // reemplaza la marca, no la apila
            Assert.Equal("FrmVentas#v7|grid1", ClaveVista.DeRejilla("FrmVentas#v7", "grid1"));
            Assert.Equal("FrmVentas", ClaveVista.BaseDe("FrmVentas#v7|grid1"));
        }

        [Fact]
        public void ClaveLarga_SeAcotaA200()
        {
            string base150 = new string('a', 150), control = new string('c', 60);

            var k = ClaveVista.DeRejilla(base150, control);

            Assert.Equal(200, k.Length);                                        // 150 + "|" + 40 + "~" + 8 hex
            Assert.StartsWith(base150 + "|" + new string('c', 40) + "~", k);
            Assert.Equal(150, ClaveVista.BaseDe(new string('b', 300)).Length);  // 141 + "~" + 8 hex
        }
    }
}
