using System.Collections.Generic;
using System.Linq;
using IxriZo.Core.Bancario;
using IxriZo.Nomina;
using Xunit;

namespace IxriZo.Tests.App
{
    /// <summary>Nómina: empleados, periodos, conceptos, PTU y ajuste anual, reportes y dispersión.</summary>
    public class NominaFormTests
    {
        // Job: NOM-05 Payroll reports and bank dispersion: el layout guardado se vuelve archivo para el banco
        [Fact]
        public void LayoutDeDispersionGuardadoArmaElArchivoDelBanco()
        {
            var layout = new NominaDispersionService.Layout { Nombre = "Banco", AnchoFijo = true, SaltoLinea = "LF" };
            var campos = new List<NominaDispersionService.Campo>
            {
                new() { Orden = 3, NombreCampo = "FechaPago", Tipo = "Fecha" },
                new() { Orden = 1, NombreCampo = "CLABE", Ancho = 18 },
                new() { Orden = 2, NombreCampo = "Monto", Tipo = "Numero", Ancho = 10, Alineacion = "Derecha", CaracterRelleno = '0', ImplicaPuntoDecimal = true },
            };
            var renglones = new[]
            {
                new Dictionary<string, string> { ["CLABE"] = "002010077777777771", ["Monto"] = "1234.5", ["FechaPago"] = "2024-03-15" },
                new Dictionary<string, string> { ["CLABE"] = "012180001234567897", ["Monto"] = "80", ["FechaPago"] = "2024-03-15" },
            };

            var archivo = DispersionLayoutBuilder.ConstruirArchivo(NominaDispersionService.ConvertirLayout(layout, campos),
                renglones.Select(r => (IReadOnlyDictionary<string, string>)r));

            Assert.Equal("002010077777777771000012345020240315\n012180001234567897000000800020240315\n", archivo);
        }
    }
}
