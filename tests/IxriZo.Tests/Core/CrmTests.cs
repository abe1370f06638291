using IxriZo.Core.Crm;
using IxriZo.Crm;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>CRM: embudo ponderado y alertas de seguimiento.</summary>
    public class CrmTests
    {
        // Job #86: CRM pipeline: prospects, stages, funnel, follow-up, board
        [Fact]
        public void EmbudoPonderado()
        {
            var etapas = new Dictionary<int, EtapaDef>
            {
                [1] = new EtapaDef(1, "Contacto", 1, 20m, false, false, false, true),
                [2] = new EtapaDef(2, "Ganada", 9, 100m, true, false, false, true),
            };
            var ops = new[]
            {
                new EmbudoCrm.Oportunidad(1, 1, 1000m, null, 33m),
                new EmbudoCrm.Oportunidad(2, 1, 5000m, 200.01m, 50m), // la cotización manda sobre el estimado
                new EmbudoCrm.Oportunidad(3, 2, 800m, null, 100m),
                new EmbudoCrm.Oportunidad(4, 99, 700m, null, 10m),    // etapa desconocida
            };

            var r = EmbudoCrm.Calcular(ops, etapas);

            Assert.Equal(1200.01m, r.MontoAbierto);     // 1000 + 200.01
            Assert.Equal(430.005m, r.PonderadoExacto);  // 1000*33% + 200.01*50% = 330 + 100.005
            Assert.Equal(430.01m, r.Ponderado);         // a centavos, medio hacia arriba
            Assert.Equal(1, r.Ganadas);
            Assert.Equal(1, r.SinEtapa);
            Assert.Equal(0m, r.PorEtapa.Single(c => c.IdEtapa == 2).PonderadoExacto); // cerrada no proyecta
        }

        [Fact]
        public void Seguimiento_DiasYAlerta()
        {
            var ahora = new DateTime(2024, 5, 10, 0, 1, 0);

            Assert.Equal(1, SeguimientoCrm.DiasSinActividad(new DateTime(2024, 5, 9, 23, 59, 0), ahora, ahora)); // días de calendario
            Assert.Equal(0, SeguimientoCrm.DiasSinActividad(null, ahora.AddDays(2), ahora));                       // futuro -> 0
            Assert.False(SeguimientoCrm.Alerta(7, 7, true));  // el umbral mismo no alerta
            Assert.True(SeguimientoCrm.Alerta(8, 7, true));
            Assert.Equal(365, SeguimientoCrm.LeerDiasAlerta("1000"));
            Assert.Equal(7, SeguimientoCrm.LeerDiasAlerta("abc"));
            Assert.Equal(0m, EmbudoCrm.PonderadoExacto(100m, -5m));
        }

        // Job: CRM-02 Manage prospects: la lista de prospectos para quien ve todos y para quien ve solo lo suyo
        [Fact]
        public void ListaDeProspectos_VisibilidadSinCondicionVacia()
        {
            var todos = CrmService.SqlProspectos(new CrmContexto(1, null, true, 1));
            var suyos = CrmService.SqlProspectos(new CrmContexto(2, 7, false, 1));

            foreach (var sql in new[] { todos, suyos })
                Assert.DoesNotMatch(@"\b(WHERE|AND|OR)\s+(AND|OR|ORDER)\b", sql);
            Assert.DoesNotContain("p.IdVendedor = ", todos);
            Assert.Contains("WHERE 1=1 AND p.IdVendedor = 7 AND ", suyos);
        }
    }
}
