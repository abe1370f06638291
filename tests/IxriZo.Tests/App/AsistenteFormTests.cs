/*
 * Checks that every assistant query tool and action gets a valid JSON schema from the private
 * EsquemaParametros, called by reflection, with parameter types mapped and the required list
 * matching the parameters marked required.
 */
using System.Linq;
using System.Reflection;
using System.Text.Json;
using IxriZo.Asistente;
using Xunit;

namespace IxriZo.Tests.App
{
    /// <summary>Asistente del negocio (IA): lo que arma aquí, sin llamar a la API.</summary>
    public class AsistenteFormTests
    {
        // Job: ADM-04 Ask the AI business assistant (cada herramienta se le describe al modelo con un esquema JSON)
        [Fact]
        public void CadaHerramientaSeDescribeConUnEsquemaJsonValido()
        {
            var esquema = typeof(IAAsistenteService).GetMethod("EsquemaParametros", BindingFlags.Static | BindingFlags.NonPublic);
            var todas = CatalogoConsultas.Herramientas.Select(h => (h.Nombre, h.Parametros))
                .Concat(CatalogoAcciones.Acciones.Select(a => (a.Nombre, a.Parametros))).ToList();
            Assert.NotEmpty(todas);
            // At least one "fecha" parameter must exist, so the date-format check below is
            // actually exercised.
            Assert.Contains(todas, t => t.Parametros.Any(p => p.Tipo == "fecha"));

            foreach (var (nombre, ps) in todas)
            {
                using var doc = JsonDocument.Parse((string)esquema.Invoke(null, new object[] { ps }));
                var raiz = doc.RootElement;
                Assert.Equal("object", raiz.GetProperty("type").GetString());
                var props = raiz.GetProperty("properties");
                foreach (var p in ps)
                {
                    var prop = props.GetProperty(p.Nombre);
                    // "entero" becomes integer; every other type, "fecha" included, becomes
                    // string.
                    Assert.Equal(p.Tipo == "entero" ? "integer" : "string", prop.GetProperty("type").GetString());
                    // Only "fecha" parameters may carry format "date".
                    Assert.Equal(p.Tipo == "fecha", prop.TryGetProperty("format", out var f) && f.GetString() == "date");
                }
                // Sequence comparison: required names must keep parameter order, and "required"
                // must be present even when empty.
                Assert.Equal(ps.Where(p => p.Requerido).Select(p => p.Nombre),
                    raiz.GetProperty("required").EnumerateArray().Select(e => e.GetString()));
            }
        }
    }
}
