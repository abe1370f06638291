using IxriZo.Actualizacion;
using Xunit;

namespace IxriZo.Tests.App
{
    /// <summary>Actualización del programa.</summary>
    public class ActualizacionFormTests
    {
        // Job: CFG-06 Check for and install program updates: sólo se baja por https de un host permitido
        [Fact]
        public void ActualizacionSoloDeUnHostPermitidoPorHttps()
        {
            Assert.True(ActualizacionService.UrlConfiable(" https://update.vendor.example/ixrizo/manifiesto.json ", out _));
            Assert.False(ActualizacionService.UrlConfiable("http://update.vendor.example/m.json", out var motivo));
            Assert.Equal("el esquema debe ser https (llegó 'http')", motivo);
            Assert.False(ActualizacionService.UrlConfiable("https://otro.example/m.json", out motivo));
            Assert.Equal("el host 'otro.example' no está en la lista de hosts permitidos", motivo);
        }
    }
}
