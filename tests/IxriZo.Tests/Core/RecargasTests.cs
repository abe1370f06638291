using IxriZo.Core.Recargas;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Recargas: veredicto del proveedor, folio y conciliación del saldo.</summary>
    public class RecargasTests
    {
        // Job #77: Phone top-ups and bill payments (Emida): validate, send safely, classify result, pending queue
        [Fact]
        public void VeredictoRecargaEmida()
        {
            var aprobada = ResultadoRecarga.Clasificar("00", "0000");

            Assert.Equal(EstadoRecarga.Aprobada, aprobada.Estado); // 0000 -> "0": aprobada
            Assert.True(aprobada.Cobrable);
        }

        [Fact]
        public void Veredicto_SoloSeCobraConCodigoInterno()
        {
            Assert.Equal(EstadoRecarga.Indeterminada, ResultadoRecarga.Clasificar(" ", "0").Estado);  // sin respuesta
            Assert.False(ResultadoRecarga.Clasificar("00", "").Cobrable);                              // 00 sin código interno
            Assert.True(ResultadoRecarga.Clasificar("00", "0294").Cobrable);                           // duplicado en reintento: ya se entregó
            Assert.False(ResultadoRecarga.Clasificar("00", "294", null, OrigenRespuestaRecarga.PrimerEnvio).Cobrable); // folio ya usado
            Assert.Equal(EstadoRecarga.Rechazada, ResultadoRecarga.Clasificar("00", "77").Estado);     // código fuera de la tabla
        }

        [Fact]
        public void FolioEmida_DaLaVueltaYNoBaja()
        {
            Assert.Equal(501, FolioEmida.Siguiente(null, 100, 500));           // el mayor registrado gana a la semilla
            Assert.Equal(1, FolioEmida.Siguiente(FolioEmida.Maximo, null, null)); // en el tope vuelve a 1
            Assert.False(FolioEmida.AjusteManual(400, 500).Aplica);
            Assert.Equal(799, FolioEmida.AjusteManual(800, 500).UltimoUsado);  // se guarda el anterior al tecleado
        }

        // Job #78: Top-up balance reconciliation, deposits, invoicing and shift summary
        [Fact]
        public void ConciliacionSaldoRecargas()
        {
            var grupos = new[]
            {
                new GrupoRecargas(OrigenAsientoRecargas.TicketSinContabilizar, 1, 120m, 0, 0m, 0m),
                new GrupoRecargas(OrigenAsientoRecargas.TicketCancelado, 1, 30m, 0, 0m, 0m),
            };
            var e = new EntradaConciliacion(880m, 1000m, grupos, 1, 50m, 0, 0m, 0, 0m, 1, 0);

            var r = IxriZo.Core.Recargas.ConciliacionSaldoRecargas.Conciliar(e);

            Assert.Equal(900m, r.SaldoEsperado); // 1000 - 120 - 30 + 50
            Assert.Equal(-20m, r.Diferencia);    // 880 - 900
            Assert.True(r.Concluyente);
            Assert.Equal(-20m, r.AjusteSugerido); // sin preliminares: toda la diferencia
        }

        [Fact]
        public void Conciliacion_SinCuentaDelLibroODosCuentasNoConcluye()
        {
            var sinLibro = new EntradaConciliacion(880m, null, Array.Empty<GrupoRecargas>(), 0, 0m, 0, 0m, 0, 0m, 1, 0);
            var dosCuentas = new EntradaConciliacion(880m, 880m, Array.Empty<GrupoRecargas>(), 0, 0m, 0, 0m, 0, 0m, 2, 0);

            Assert.Null(IxriZo.Core.Recargas.ConciliacionSaldoRecargas.Conciliar(sinLibro).Diferencia);
            Assert.False(IxriZo.Core.Recargas.ConciliacionSaldoRecargas.Conciliar(dosCuentas).Concluyente);
        }
    }
}
