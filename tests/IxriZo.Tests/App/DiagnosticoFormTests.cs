using System;
using System.IO;
using IxriZo.Diagnostico;
using Xunit;

namespace IxriZo.Tests.App
{
    /// <summary>Diagnóstico: la telemetría de errores.</summary>
    public class DiagnosticoFormTests
    {
        // Job: ADM-34 Error telemetry: un error queda en la bitácora del día con su origen y su cadena
        [Fact]
        public void ErrorQuedaEnLaBitacoraDelDia()
        {
            var marca = "prueba-" + Guid.NewGuid().ToString("N");
            Telemetria.RegistrarError("PruebaTelemetria", new InvalidOperationException("externa", new TimeoutException(marca)));
            var texto = File.ReadAllText(Path.Combine(Telemetria.Directorio, $"errores-{DateTime.Now:yyyyMMdd}.log"));
            var bloque = texto.Substring(texto.LastIndexOf("Origen   : PruebaTelemetria", StringComparison.Ordinal));
            Assert.Contains("externa", bloque);
            Assert.Contains(marca, bloque);
        }
    }
}
