using IxriZo.Core.Datos;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Datos: patrón LIKE de búsqueda con comodines escapados.</summary>
    public class DatosTests
    {
        // Job #96: Database helpers (search text/LIKE escaping, SQL retry, covering indexes, maintenance window)
        [Fact]
        public void PatronLikeDeBusqueda()
        {
            Assert.Equal("%coca%50[_]ml%", TextoBusqueda.ParametroLikeContiene(" coca % 50_ml "));  // % separa partes; _ va literal
            Assert.Equal("%[[]caja]%", TextoBusqueda.ParametroLikeContiene("[caja]"));
            Assert.Equal("%", TextoBusqueda.ParametroLikeContiene("  %  "));                       // vacía: todo
            Assert.True(TextoBusqueda.EsVacia(" % "));
        }
    }
}
