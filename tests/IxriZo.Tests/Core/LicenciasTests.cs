using IxriZo.Core.Licencias;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Licencias: días que le quedan a la licencia y cuándo se avisa.</summary>
    public class LicenciasTests
    {
        private static readonly DateTime Ahora = new DateTime(2024, 5, 10, 12, 0, 0);

        // Job #100: License expiry notices and usage-contract acceptance
        [Fact]
        public void DiasRestantesYAvisoDiario()
        {
            Assert.Equal(3, AvisoLicencia.DiasRestantes(Ahora.AddDays(2).AddHours(1), Ahora)); // 2.04 días -> techo 3
            Assert.Equal(0, AvisoLicencia.DiasRestantes(Ahora.AddHours(-1), Ahora));           // -0.04 -> techo 0
            Assert.True(AvisoLicencia.MostrarAvisoDiario(Ahora.AddDays(10), Ahora, Ahora, null, 10));   // 10 <= 10
            Assert.False(AvisoLicencia.MostrarAvisoDiario(Ahora.AddDays(11), Ahora, Ahora, null, 10));
            Assert.False(AvisoLicencia.MostrarAvisoDiario(Ahora.AddDays(1), Ahora, Ahora, Ahora.Date.AddHours(8), 10)); // ya se avisó hoy
        }

        [Fact]
        public void ContratoVersionEnLaCabecera()
        {
            Assert.Equal("2.1", ContratoLicencia.Version("CONTRATO DE USO\r\nVersión 2.1\r\nTexto"));
            Assert.Null(ContratoLicencia.Version("   "));
        }
    }
}
