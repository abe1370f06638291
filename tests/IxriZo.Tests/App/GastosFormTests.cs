/*
 * Checks how an expense is filled from a supplier's CFDI 4.0 XML: a dollar invoice is converted to
 * pesos with its transferred and withheld taxes split out, and a credit note is refused as an
 * expense. The app's internal parser and expense service are reached by reflection and chained:
 * parse the text, then derive the amounts.
 */
using System.Reflection;
using IxriZo.Core.Gastos;
using Xunit;

namespace IxriZo.Tests.App
{
    /// <summary>Gastos: reporte, categorías, CFDI del gasto y notas de crédito del gasto.</summary>
    public class GastosFormTests
    {
        /// <summary>
        /// Builds an invoice of 1000 plus 160 transferred tax, minus withholdings of 106.67 (tax
        /// 002) and 100.00 (tax 001), giving 953.33, in USD at an exchange rate of 20; only the
        /// voucher type changes between calls.
        /// </summary>
        private static string Factura(string tipo) =>
            "<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\" xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\" " +
            $"Version=\"4.0\" TipoDeComprobante=\"{tipo}\" Moneda=\"USD\" TipoCambio=\"20\" MetodoPago=\"PPD\" SubTotal=\"1000.00\" Total=\"953.33\" Fecha=\"2024-03-01T10:00:00\">" +
            "<cfdi:Emisor Rfc=\"EKU9003173C9\" Nombre=\"DESPACHO\" RegimenFiscal=\"612\"/><cfdi:Receptor Rfc=\"XAXX010101000\" Nombre=\"NEGOCIO\"/>" +
            "<cfdi:Conceptos><cfdi:Concepto ClaveProdServ=\"80111600\" Cantidad=\"1\" ClaveUnidad=\"E48\" Descripcion=\"Asesoría\" ValorUnitario=\"1000.00\" Importe=\"1000.00\"/></cfdi:Conceptos>" +
            "<cfdi:Impuestos TotalImpuestosTrasladados=\"160.00\" TotalImpuestosRetenidos=\"206.67\">" +
            "<cfdi:Retenciones><cfdi:Retencion Impuesto=\"002\" Importe=\"106.67\"/><cfdi:Retencion Impuesto=\"001\" Importe=\"100.00\"/></cfdi:Retenciones>" +
            "<cfdi:Traslados><cfdi:Traslado Base=\"1000.00\" Impuesto=\"002\" TipoFactor=\"Tasa\" TasaOCuota=\"0.160000\" Importe=\"160.00\"/></cfdi:Traslados></cfdi:Impuestos>" +
            "<cfdi:Complemento><tfd:TimbreFiscalDigital UUID=\"6F8E1C2A-1111-4222-8333-944455556666\" FechaTimbrado=\"2024-03-01T10:05:00\"/></cfdi:Complemento>" +
            "</cfdi:Comprobante>";

        // GastosService y el lector de XML son internos de IxriZo (sus InternalsVisibleTo no se generan).
        private static ImportesGasto ImportesDelXml(string xml)
        {
            // Any public type of the app assembly serves to locate the assembly that holds the
            // internal classes.
            var a = typeof(IxriZo.Gastos.FrmCategoriasGastos).Assembly;
            // Looks up a static method, public or not, and invokes it with one argument; a wrong
            // type or method name fails with a null reference, and an exception inside the target
            // arrives wrapped by reflection.
            object Llamar(string tipo, string metodo, object arg) =>
                a.GetType(tipo).GetMethod(metodo, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, new[] { arg });
            // The parser's result is passed untouched into the expense calculation, so the two
            // steps run in this order.
            return (ImportesGasto)Llamar("IxriZo.Gastos.GastosService", "ImportesDelXml", Llamar("IxriZo.Compras.CfdiXml.CfdiXmlService", "ParsearXmlTexto", xml));
        }

        // Job: ADM-23 Manage expenses (link CFDI): los importes del gasto salen del XML del proveedor, en pesos
        [Fact]
        public void XmlDelProveedorLlenaElGastoEnPesosYUnaNotaDeCreditoNoEsGasto()
        {
            // "I" is a regular income invoice, which has to be accepted as an expense.
            var imp = ImportesDelXml(Factura("I"));

            Assert.True(imp.Procede, imp.Motivo);
            // Every amount is multiplied by 20: total 1160 → 23200, tax 160 → 3200, 106.67 →
            // 2133.40, 100 → 2000, and the net 953.33 → 19066.60, so Total is the figure before
            // withholdings and Pagado the one after.
            Assert.Equal(new object[] { "USD", 20m, 23200.00m, 3200.00m, 2133.40m, 2000.00m, 19066.60m, true },
                new object[] { imp.Moneda, imp.TipoCambio, imp.Total, imp.Iva, imp.IvaRetenido, imp.IsrRetenido, imp.Pagado, imp.SugiereCredito });

            // "E" marks the same document as a credit note, which must be refused with a reason
            // that says so.
            var nota = ImportesDelXml(Factura("E"));
            Assert.False(nota.Procede);
            Assert.Contains("nota de crédito", nota.Motivo);
        }
    }
}
