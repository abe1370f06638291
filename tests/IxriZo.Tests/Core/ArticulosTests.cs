/*
 * Tests item calculations through static helpers called with literal inputs: converting a unit of
 * entry into base quantity and price, planning size and colour variants, checking a numeric custom
 * field, and building the cost price-list query. Each test checks the returned values directly.
 * The culture test changes the thread culture and restores it in a finally block, so the change
 * does not reach later tests.
 */
using System.Linq;
using IxriZo.Core.Articulos;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Artículos: unidades de entrada y variantes.</summary>
    public class ArticulosTests
    {
        // Job #64: Item units of entry and barcode equivalents
        [Fact]
        public void UnidadDeEntrada_CajaDeDoce()
        {
            // 2 cajas de 12 = 24 piezas; desde 24 piezas el precio por pieza baja a 9.
            var l = UnidadEntradaCalculo.Resolver(2m, true, 12m, 10m, cant => cant >= 24m ? 9m : 10m);

            Assert.Equal(24m, l.CantidadBase);
            // The price delegate is called with the base quantity of 24, not the 2 boxes, so it
            // returns the lower price of 9.
            Assert.Equal(9m, l.PrecioBase);
            Assert.Equal(108m, l.PrecioUnidad);          // 9 * 12
            Assert.Equal(216m, l.Importe);               // 24 * 9
        }

        [Fact]
        public void UnidadDeEntrada_PrecioManualYFactorInvalido()
        {
            // One box of 12 at a manual price of 100 gives a base price rounded to two decimals.
            // Because of that rounding, the amount comes back as 99.96 rather than 100.
            var manual = UnidadEntradaCalculo.ResolverPrecioManual(1m, true, 12m, 100m);
            Assert.Equal(8.33m, manual.PrecioBase);      // 100 / 12 = 8.333
            Assert.Equal(99.96m, manual.Importe);        // 12 * 8.33

            // The price delegate is null here. The expected results show that the line still
            // resolves to a plain quantity of 3.
            var sinFactor = UnidadEntradaCalculo.Resolver(3m, true, 0m, 10m, null);
            Assert.False(sinFactor.EsEntrada);           // factor 0 se trata como 1: línea normal
            Assert.Equal(3m, sinFactor.CantidadBase);
            Assert.Equal(0.8333m, UnidadEntradaCalculo.CostoABase(10m, 12m, true));   // 10 / 12 a 4 decimales
            // The unit name is trimmed before the factor is appended.
            Assert.Equal("Caja x2.5", UnidadEntradaCalculo.Etiqueta(" Caja ", 2.5m));
        }

        // Job #65: Item catalog extensions: custom fields, extended catalogs, variants, store availability, grouping filter
        [Fact]
        public void VariantesDeTallaYColor()
        {
            // The existing key is passed in lower case, yet it still matches the generated
            // PLY-M-ROJO and ends up among the discarded variants.
            var plan = VariantesArticulo.Planear("PLY", "Playera", new[]
            {
                new EjeVariante("Talla", new[] { "CH", "M", " ", "m" }),      // vacío y repetido se ignoran
                new EjeVariante("Color", new[] { "Rojo", "Azul Marino" }),
            }, new[] { "ply-m-rojo" });

            Assert.False(plan.Bloqueado);
            // 2 tallas x 2 colores = 4; PLY-M-ROJO ya existe
            Assert.Equal(new[] { "PLY-CH-ROJO", "PLY-CH-AZULMARINO", "PLY-M-AZULMARINO" }, plan.Crear.Select(v => v.Clave));
            Assert.Equal("PLY-M-ROJO", Assert.Single(plan.Descartadas).Clave);
            // Names keep each value's spacing and case, while keys drop the spaces and use upper
            // case.
            Assert.Equal("Playera CH Azul Marino", plan.Crear[1].Nombre);
        }

        [Fact]
        public void Variantes_TopeYClavesQueChocan()
        {
            var mil = Enumerable.Range(1, 40).Select(i => i.ToString()).ToArray();
            var tope = VariantesArticulo.Planear("A", "A", new[] { new EjeVariante("X", mil), new EjeVariante("Y", mil) }, null);
            Assert.True(tope.Bloqueado);                  // 40 x 40 = 1600 > 1000

            var choque = VariantesArticulo.Planear("A", "A", new[] { new EjeVariante("Color", new[] { "Café", "Cafe" }) }, null);
            Assert.Single(choque.Crear);                  // "Café" y "Cafe" dan la misma clave A-CAFE
            Assert.Single(choque.Descartadas);
            // Normalizing removes the space and turns Ñ into N.
            Assert.Equal("ROJON", VariantesArticulo.NormalizarClave("Rojo Ñ"));
            // A blank base key blocks the plan even when there is only one valid value.
            Assert.True(VariantesArticulo.Planear(" ", "A", new[] { new EjeVariante("X", new[] { "1" }) }, null).Bloqueado);
        }

        [Fact]
        public void CampoNumericoConComaDecimalNoSeGuardaCienVecesMayor()
        {
            // The current culture is saved first so that the finally block can restore it. Under
            // es-ES, the comma is the decimal separator.
            var antes = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-ES");
            try
            {
                var campo = new DefinicionCampoArticulo { Nombre = "Peso", Tipo = TipoCampoArticulo.Numero };
                // The stored value uses a dot and two decimals, so "1234,50" is not kept as
                // 123450.
                Assert.Equal("1234.50", CampoLibreArticulo.Revisar(campo, "1234,50").Valor);
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = antes; }
        }

        // Job: ADM-19 Lista con costo: las listas marcadas van como parámetros, no en el texto
        [Fact]
        public void ListaConCosto_ListasComoParametros()
        {
            var ps = new System.Collections.Generic.Dictionary<string, int>();
            // The callback receives each parameter name and list id. The test collects them to
            // check their names and order.
            var sql = ListaPreciosCosto.Consulta(new ListaPreciosCosto.Esquema(null, false, false), new[] { 4711, 4712 },
                false, null, null, null, (nombre, id) => ps.Add(nombre, id));

            Assert.Contains("lp.IdListaPrecio IN (@lista0,@lista1)", sql);
            // The list ids must not appear literally anywhere in the SQL text.
            Assert.DoesNotContain("471", sql);
            Assert.Equal(new[] { ("@lista0", 4711), ("@lista1", 4712) }, ps.Select(p => (p.Key, p.Value)));
        }
    }
}
