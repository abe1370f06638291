using IxriZo.Core.Asistencia;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Asistencia: devengado del rango, bonos y días de descanso obligatorio.</summary>
    public class AsistenciaTests
    {
        // Job #70: Time-clock attendance report and accruals
        [Fact]
        public void DevengadoAsistencia()
        {
            var d = AsistenciaDevengado.Calcular(300m, 250m, 6, Array.Empty<SemanaHorasExtra>(), 100.005m, 50m, true);

            Assert.Equal(1800m, d.Sueldo);             // 300 * 6
            Assert.Equal(100.01m, d.BonoPuntualidad);  // 100.005 a centavos, medio hacia arriba
            Assert.Equal(1950.01m, d.Total);           // 1800 + 100.01 + 50
            Assert.Equal(0, AsistenciaDevengado.Calcular(300m, 250m, -2, Array.Empty<SemanaHorasExtra>(), 0m, 0m, true).DiasPagados);
        }

        [Fact]
        public void ImporteBono_PorcentajeFijoYNegativo()
        {
            Assert.Equal(123.46m, AsistenciaPeriodo.ImporteBono(TipoBono.PorcentajeSalario, 10m, 1234.55m)); // 1234.55 * 10% = 123.455 -> 123.46
            Assert.Equal(80m, AsistenciaPeriodo.ImporteBono(TipoBono.Fijo, 80m, 1234.55m));
            Assert.Equal(0m, AsistenciaPeriodo.ImporteBono(TipoBono.Fijo, -5m, 1000m));                      // nunca negativo
        }

        [Fact]
        public void DescansoObligatorio_LunesMovilesYTransmision()
        {
            var dias = DiasDescansoObligatorio.DelAnio(2030);

            Assert.Equal(8, dias.Count);                                  // 7 fijos + Transmisión (2030 = 2024 + 6)
            Assert.Equal(new DateOnly(2030, 2, 4), dias[1].Fecha);       // primer lunes de febrero 2030
            Assert.Equal(new DateOnly(2030, 3, 18), dias[2].Fecha);      // tercer lunes de marzo 2030
            Assert.Equal(new DateOnly(2030, 11, 18), dias[6].Fecha);     // tercer lunes de noviembre 2030
            Assert.Equal(7, DiasDescansoObligatorio.DelAnio(2025).Count); // sin Transmisión
        }
    }
}
