/*
 * Checks that the Carta Porte transport complement is added to a bare CFDI 4.0 document with the
 * expected XML tree: header attributes, locations with a nested address, the goods with the
 * vehicle block after them, and the transport figures. The builder is then called a second time on
 * the same document to check that neither the Complemento element nor the namespace declaration is
 * duplicated.
 */
using System.Linq;
using System.Xml.Linq;
using IxriZo.CartaPorte;
using Xunit;

namespace IxriZo.Tests.App
{
    /// <summary>Carta Porte: el complemento que se le pega al CFDI antes de sellarlo.</summary>
    public class CartaPorteFormTests
    {
        /// <summary>
        /// Both namespaces come from the builder's own constants, so element lookups match whatever
        /// URIs it writes.
        /// </summary>
        private static readonly XNamespace Cfdi = CartaPorteXmlBuilder.NS_CFDI;
        private static readonly XNamespace Cp = CartaPorteXmlBuilder.NS_CARTAPORTE;

        // Job: POS-22 Issue a Carta Porte (transport complement)
        [Fact]
        public void ComplementoSePegaAlCfdiConUbicacionesMercanciasYFiguras()
        {
            // The starting document is just a Comprobante root with no Complemento child, so the
            // first call has to create one.
            var cfdi = new XDocument(new XElement(Cfdi + "Comprobante", new XAttribute("Version", "4.0"), new XAttribute("Total", "1160.00")));
            var datos = new CartaPorteFull
            {
                Header = new CartaPorteHeader { IdCCP = "CCC12345-1234-1234-1234-123456789012", TotalDistRec = 120.5m },
                Ubicaciones =
                {
                    new CartaPorteUbicacion { TipoUbicacion = "Origen", IDUbicacion = "OR000001", RFC = "EKU9003173C9", Estado = "NLE", CodigoPostal = "64000", DistanciaRecorrida = 5m },
                    new CartaPorteUbicacion { TipoUbicacion = "Destino", IDUbicacion = "DE000002", RFC = "XAXX010101000", Estado = " JAL ", CodigoPostal = "44100", DistanciaRecorrida = 120.5m },
                },
                Mercancias =
                {
                    new CartaPorteMercancia { BienesTransp = "50202306", Descripcion = "Refresco", Cantidad = 10, ClaveUnidad = "XBX", PesoEnKg = 10.5m, ValorMercancia = 1000m },
                    new CartaPorteMercancia { BienesTransp = "12352104", Descripcion = "Solvente", Cantidad = 2, PesoEnKg = 4.25m, MaterialPeligroso = true, CveMaterialPeligroso = "1993", Embalaje = "4G" },
                },
                Autotransporte = new CartaPorteAutotransporte { PermSCT = "TPAF01", NumPermisoSCT = "123", ConfigVehicular = "C2", PlacaVM = "ABC1234", AnioModeloVM = "2020", NombreAseg = "Seguros SA", NumPolizaSegur = "P-1" },
                Figuras = { new CartaPorteFigura { TipoFigura = "01", NombreFigura = "Juan Chofer", RFCFigura = "XEXX010101000", NumLicencia = "L-9" } },
            };

            CartaPorteXmlBuilder.AgregarComplemento(cfdi, datos);

            var cp = cfdi.Root.Element(Cfdi + "Complemento").Element(Cp + "CartaPorte");
            // Version 3.1, TranspInternac "No" and ViaTransporte "01" are not set in the input, so
            // the builder supplies them; 120.5m is written with three decimals as "120.500".
            Assert.Equal(new[] { "3.1", "CCC12345-1234-1234-1234-123456789012", "No", "01", "120.500" },
                new[] { "Version", "IdCCP", "TranspInternac", "ViaTransporte", "TotalDistRec" }.Select(a => (string)cp.Attribute(a)));
            var ubicaciones = cp.Element(Cp + "Ubicaciones").Elements(Cp + "Ubicacion").ToList();
            // The origin was given 5m but is written without the attribute.
            Assert.Null(ubicaciones[0].Attribute("DistanciaRecorrida"));            // sólo el destino lleva distancia
            Assert.Equal("120.500", (string)ubicaciones[1].Attribute("DistanciaRecorrida"));
            // " JAL " comes out trimmed as "JAL", and Pais is filled with "MEX" although the input
            // has no country.
            Assert.Equal(new[] { "JAL", "MEX", "44100" }, new[] { "Estado", "Pais", "CodigoPostal" }.Select(a => (string)ubicaciones[1].Element(Cp + "Domicilio").Attribute(a)));

            var merc = cp.Element(Cp + "Mercancias");
            // Gross weight is the sum of the goods' weights: 10.5 + 4.25 = 14.75, written as
            // "14.750".
            Assert.Equal("14.750", (string)merc.Attribute("PesoBrutoTotal"));
            // The count equals the two Mercancia entries, not their quantities (10 and 2).
            Assert.Equal("2", (string)merc.Attribute("NumTotalMercancias"));
            // Order matters: the Autotransporte block is written inside Mercancias, after every
            // Mercancia.
            Assert.Equal(new[] { "Mercancia", "Mercancia", "Autotransporte" }, merc.Elements().Select(e => e.Name.LocalName));
            var refresco = merc.Elements(Cp + "Mercancia").First();
            // The value gets two decimals, Moneda defaults to "MXN", and a false hazardous flag is
            // written as "No".
            Assert.Equal(new[] { "1000.00", "MXN", "No" }, new[] { "ValorMercancia", "Moneda", "MaterialPeligroso" }.Select(a => (string)refresco.Attribute(a)));
            var solvente = merc.Elements(Cp + "Mercancia").Last();
            // A true hazardous flag is written as "Sí", together with its material key and
            // packaging.
            Assert.Equal(new[] { "Sí", "1993", "4G" }, new[] { "MaterialPeligroso", "CveMaterialPeligroso", "Embalaje" }.Select(a => (string)solvente.Attribute(a)));
            Assert.Equal("Seguros SA", (string)merc.Element(Cp + "Autotransporte").Element(Cp + "Seguros").Attribute("AseguraRespCivil"));
            Assert.Equal("Juan Chofer", (string)cp.Element(Cp + "FiguraTransporte").Element(Cp + "TiposFigura").Attribute("NombreFigura"));

            // Una segunda llamada reutiliza el cfdi:Complemento y no repite el prefijo.
            CartaPorteXmlBuilder.AgregarComplemento(cfdi, datos);
            Assert.Single(cfdi.Root.Elements(Cfdi + "Complemento"));
            // Only one namespace declaration for the Carta Porte URI remains on the root after two
            // calls.
            Assert.Single(cfdi.Root.Attributes().Where(a => a.IsNamespaceDeclaration && a.Value == CartaPorteXmlBuilder.NS_CARTAPORTE));
        }
    }
}
