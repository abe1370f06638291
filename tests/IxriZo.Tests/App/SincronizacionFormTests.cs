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

        // Job: BG-01 Store ↔ cloud data sync: de un lote subido salen los pares artículo-almacén (origen y destino) cuyo saldo se recalcula
        [Fact]
        public void LoteSubidoDaLosParesDeInventarioARecalcular()
        {
            var lote = new System.Data.DataTable();
            lote.Columns.Add("id_articulo", typeof(int));
            lote.Columns.Add("id_almacen", typeof(int));
            lote.Columns.Add("id_almacen_destino", typeof(int));
            lote.Rows.Add(10, 1, 2);
            lote.Rows.Add(11, 1, DBNull.Value);
            lote.Rows.Add(DBNull.Value, 3, 4);
            var pares = new System.Collections.Generic.List<(int, int)>();
            SyncSubidaService.RecolectarParesInventario(lote, pares);
            Assert.Equal(new[] { (10, 1), (10, 2), (11, 1) }, pares);
        }
    }
}
