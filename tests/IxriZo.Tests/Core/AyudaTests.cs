using IxriZo.Core.Ayuda;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Ayuda: índice de secciones del manual y su permiso.</summary>
    public class AyudaTests
    {
        // Job #101: In-app help search/permissions and assistant answer links
        [Fact]
        public void IndiceDelManual()
        {
            const string md = "# Ventas\r\nIntro del capítulo\n## Cobrar\nCómo cobrar\n**Permiso:** FUNC_VENTA\n## Vacía\n   \n# Caja\n## Corte\nCorte Z";

            var s = AyudaIndice.Parsear("ventas.md", md);

            Assert.Equal(new[] { "Ventas", "Cobrar", "Vacía", "Corte" }, s.Select(x => x.Titulo)); // la intro toma el título del capítulo
            Assert.Equal("FUNC_VENTA", s[1].Permiso);   // sin las negritas
            Assert.Equal("Caja", s[3].Capitulo);
        }
    }
}
