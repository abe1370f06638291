using IxriZo.Core.Correo;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Correo: tope de adjuntos de Graph, destinatarios y si el documento se imprime o se manda.</summary>
    public class CorreoTests
    {
        // Job #91: Send documents by e-mail (Microsoft 365/Graph) or WhatsApp
        [Fact]
        public void AdjuntosCabenEnUnEnvioGraph()
        {
            Assert.True(GraphSendMail.CabeEnUnEnvio(new[] { 2359296L }, out long justo)); // 2359296 / 3 * 4 = 3145728 = 3 MB exactos
            Assert.Equal(3145728L, justo);
            Assert.False(GraphSendMail.CabeEnUnEnvio(new[] { 2000000L, 359297L }, out long junto)); // separados caben, juntos no
            Assert.Equal(2666668L + 479064L, junto); // ceil(2000000/3)*4 + ceil(359297/3)*4
            Assert.Equal(4L, GraphSendMail.TamanoBase64(1));
        }

        [Fact]
        public void Destinatarios_Y_PlanDeEnvio()
        {
            Assert.Equal(new[] { "a@x.com", "b@y.com" }, CorreoDestinatarios.Separar(" a@x.com; A@X.com,\n b@y.com ;"));

            var sinCorreo = EnvioDocumento.Resolver(ModoEnvioDocumento.SoloCorreo, hayDestinatario: false, correoConfigurado: true, esReimpresion: false);
            Assert.True(sinCorreo.Imprime);   // sin destinatario se degrada a imprimir
            Assert.True(sinCorreo.Degradado);
            var soloCorreo = EnvioDocumento.Resolver(ModoEnvioDocumento.SoloCorreo, true, true, false);
            Assert.False(soloCorreo.Imprime);
            Assert.True(soloCorreo.Envia);
        }
    }
}
