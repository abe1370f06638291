using IxriZo.Core.Etiquetas;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Etiquetas: milímetros a puntos de la impresora y dígito del EAN-13.</summary>
    public class EtiquetasTests
    {
        // Job #90: Peripherals: labels (EPL/ZPL), scale PLU export, customer display, cash drawer, POS footer layout
        [Fact]
        public void PuntosDeEtiqueta()
        {
            Assert.Equal(400, EtiquetaComandos.Puntos(50f, 203));  // 50 * 203 / 25.4 = 399.6 -> 400
            Assert.Equal(591, EtiquetaComandos.Puntos(50f, 300));  // 50 * 300 / 25.4 = 590.55 -> 591
            Assert.Equal(400, EtiquetaComandos.Puntos(50f, 50));   // dpi fuera de rango -> 203
            Assert.Equal(0, EtiquetaComandos.Puntos(-1f, 203));
        }

        [Fact]
        public void Ean13_DigitoVerificador()
        {
            // pesos 1,3 alternos: 4+0+0+18+3+24+1+9+3+9+9+9 = 89 -> (10 - 9) % 10 = 1
            Assert.True(EtiquetaTexto.EsEan13Valido("4006381333931"));
            Assert.False(EtiquetaTexto.EsEan13Valido("4006381333932"));
            Assert.True(EtiquetaTexto.EsEan13Valido("400638133393")); // 12 dígitos: falta el verificador
            Assert.False(EtiquetaTexto.EsEan13Valido("40063813339A1"));
        }
    }
}
