using System.IO;
using IxriZo.Migracion;
using Xunit;

namespace IxriZo.Tests.App
{
    /// <summary>Migración asistida de catálogos desde archivos.</summary>
    public class MigracionFormTests
    {
        // Job: ADM-17 SAT keys and AI-assisted catalogue migration: un CSV con punto y coma se lee con sus comillas y renglones cortos
        [Fact]
        public void CsvConPuntoYComaSeLeePorColumnas()
        {
            var ruta = Path.Combine(Path.GetTempPath(), "t5-migracion-" + System.Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(ruta, "Clave;Descripción;Precio\n A1 ;\"Tornillo \"\"3/8\"\"; acero\";12.50\n\nB2;Tuerca\n");
            try
            {
                var fuente = new CsvFuente();
                Assert.True(fuente.Soporta(ruta));
                var datos = fuente.Leer(ruta);
                Assert.Equal(new[] { "Clave", "Descripción", "Precio" }, datos.Encabezados);
                Assert.Equal(2, datos.Filas.Count);
                Assert.Equal(new[] { "A1", "Tornillo \"3/8\"; acero", "12.50" }, datos.Filas[0]);
                Assert.Equal(new[] { "B2", "Tuerca", "" }, datos.Filas[1]);
            }
            finally { File.Delete(ruta); }
        }
    }
}
