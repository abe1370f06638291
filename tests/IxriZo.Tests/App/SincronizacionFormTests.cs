using System;
using IxriZo.Sincronizacion;
using Xunit;

namespace IxriZo.Tests.App
{
    /// <summary>Sincronización y modo híbrido (nube + servidor local de la tienda).</summary>
    public class SincronizacionFormTests
    {
        // Job: BG-02 Cloud/local failover in hybrid mode: sólo un fallo de red contra la nube lleva al servidor local
        [Fact]
        public void SoloUnFalloDeRedContraLaNubeConmutaAlLocal()
        {
            try
            {
                ConexionRouter.DeclararLocalParaPrueba("Server=tcp:127.0.0.1,1;Database=Tienda;Connect Timeout=1");
                var nube = ConexionRouter.CadenaActiva();
                Assert.False(ConexionRouter.EnModoLocal);
                Assert.True(ConexionRouter.EsCandidatoFailover(new Exception("A network-related error occurred while establishing a connection"), nube));
                Assert.False(ConexionRouter.EsCandidatoFailover(new Exception("Violation of PRIMARY KEY constraint 'PK_Ventas'"), nube));
                Assert.False(ConexionRouter.EsCandidatoFailover(new Exception("timeout"), "Server=otro;Database=Tienda"));
            }
            finally { ConexionRouter.RecargarConfiguracion(); }
            Assert.False(ConexionRouter.HibridoActivo);
        }
    }
}
