/*
 * Tests the purchase-order and supplier-calendar forms, the purchases form's UUID check, and the
 * reader for supplier CFDI XML. The forms are built directly, and their private fields and methods
 * are reached through Campo, Poner and Llamar. Each test sets the state a user search would leave,
 * then calls the step under test. The XML test parses an inline stamped invoice and then changes
 * single attributes to reach the rejection paths.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using DevExpress.XtraEditors;
using IxriZo.Compras;
using IxriZo.Compras.CfdiXml;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Compras: órdenes de compra y la importación de facturas XML del proveedor.</summary>
    public class ComprasFormTests
    {
        // Job: ADM-08 Manage purchase orders (FrmOrdenCompra): renglones de la orden, cantidad > 0 y artículo repetido sumado
        [Fact]
        public void OrdenCompraAgregaYSumaRenglones()
        {
            using var frm = new FrmOrdenCompra();
            var cantidad = Campo<SpinEdit>(frm, "spnCantidad");
            var precio = Campo<SpinEdit>(frm, "spnPrecio");
            // Elegir fills the three fields a product search leaves behind, and it runs before
            // every add so each attempt starts from the same chosen article, id 10.
            void Elegir() { Poner(frm, "_idArticuloBusq", 10); Poner(frm, "_claveBusq", "LEC-1"); Poner(frm, "_nombreBusq", "Leche"); }

            Elegir(); cantidad.EditValue = 0m;
            // A zero quantity is refused with a warning and adds no row.
            Assert.Equal(new[] { "Validación: Ingrese una cantidad mayor a cero." }, Avisos(() => Llamar(frm, "AgregarArticulo")));

            Elegir(); cantidad.EditValue = 2m; precio.EditValue = 10m;
            Assert.Empty(Avisos(() => Llamar(frm, "AgregarArticulo")));
            // Adding the same article again with quantity 3 and price 0 must merge into the
            // existing row rather than add a second one.
            Elegir(); cantidad.EditValue = 3m; precio.EditValue = 0m;
            Assert.Empty(Avisos(() => Llamar(frm, "AgregarArticulo")));

            var r = Assert.Single(Campo<DataTable>(frm, "_dtDetalle").Rows.Cast<DataRow>());
            // Merged row: quantity 2 + 3 = 5; the price stays 10 because the later 0 did not
            // replace it; subtotal 5 × 10 = 50.
            Assert.Equal((5m, 10m, 50m), ((decimal)r["CantidadSolicitada"], (decimal)r["PrecioUnitario"], (decimal)r["Subtotal"]));
            // The label counts rows, not units, so the merged row reads as one article.
            Assert.Equal("1 artículo", Campo<LabelControl>(frm, "lblRenglones").Text);
        }


        // Job: ADM-07 Maintain suppliers (FrmCalendarioProveedores): el que pasa hoy va primero, se ven sus días, y sin proveedor no se guarda
        [Fact]
        public void CalendarioDeProveedoresPoneAlDeHoyPrimero()
        {
            // hoy is the calendar day for the current system time; the asserts use it as hoy - 1
            // into seven-entry arrays, so it runs from 1 to 7.
            int hoy = IxriZo.Core.Compras.CalendarioProveedor.DiaDe(IxriZo.Configuracion.HorarioSistema.Ahora());
            var otro = new ProveedorConCalendario { IdProveedor = 1, Nombre = "Abarrotes" };
            // The other supplier's delivery day is the next day, wrapping around: if hoy is 7, hoy
            // % 7 + 1 gives 1, so it never equals hoy.
            otro.Dias.Add(new IxriZo.Core.Compras.DiaProveedor { Dia = hoy % 7 + 1, Entrega = true });
            var deHoy = new ProveedorConCalendario { IdProveedor = 2, Nombre = "Lácteos" };
            deHoy.Dias.Add(new IxriZo.Core.Compras.DiaProveedor { Dia = hoy, Visita = true });
            using var frm = new FrmCalendarioProveedores();
            Avisos(() => Mostrar(frm));

            // The supplier for today is passed second on purpose; the grid must still show it in
            // row 0.
            Llamar(frm, "Mostrar", new System.Collections.Generic.List<ProveedorConCalendario> { otro, deHoy });
            var vista = Campo<DevExpress.XtraGrid.Views.Grid.GridView>(frm, "_view");
            Assert.Equal("Lácteos", vista.GetRowCellValue(0, "Proveedor"));
            Assert.Equal("Visita", vista.GetRowCellValue(0, "Hoy"));
            // The check boxes are zero-based, so day hoy sits at index hoy - 1 and shows the visit
            // of the supplier in row 0.
            Assert.True(Campo<CheckEdit[]>(frm, "_visita")[hoy - 1].Checked);
            // Index hoy % 7 is the other supplier's delivery day (day hoy % 7 + 1); it stays
            // unchecked because the boxes show only the first supplier's days.
            Assert.False(Campo<CheckEdit[]>(frm, "_entrega")[hoy % 7].Checked);

            Llamar(frm, "Mostrar", new System.Collections.Generic.List<ProveedorConCalendario>());
            // After the list is emptied no supplier is selected, so Guardar only warns.
            Assert.Equal(new[] { "Calendario de proveedores (quién pasa hoy): Seleccione un proveedor." }, Avisos(() => Llamar(frm, "Guardar")));
        }

        // Job: ADM-09 Import supplier CFDI XML into purchases: lectura del comprobante timbrado
        [Fact]
        public void CfdiXmlSeLeeYSoloVersion4()
        {
            // A minimal stamped CFDI 4.0 whose amounts agree: 10 × 20.00 = 200.00, 16% VAT is
            // 32.00, and the total is 232.00.
            const string xml = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<cfdi:Comprobante xmlns:cfdi=""http://www.sat.gob.mx/cfd/4"" xmlns:tfd=""http://www.sat.gob.mx/TimbreFiscalDigital""
  Version=""4.0"" Serie=""A"" Folio=""17"" Fecha=""2026-03-01T10:00:00"" SubTotal=""200.00"" Total=""232.00"" Moneda=""MXN"" FormaPago=""03"" MetodoPago=""PUE"" TipoDeComprobante=""I"">
  <cfdi:Emisor Rfc=""AAA010101AAA"" Nombre=""PROVEEDORA DEL NORTE"" RegimenFiscal=""601""/>
  <cfdi:Receptor Rfc=""BBB010101BBB"" Nombre=""MI TIENDA"" UsoCFDI=""G01""/>
  <cfdi:Conceptos>
    <cfdi:Concepto ClaveProdServ=""50131700"" NoIdentificacion=""LEC-1"" Cantidad=""10"" ClaveUnidad=""H87"" Descripcion=""LECHE 1L"" ValorUnitario=""20.00"" Importe=""200.00""/>
  </cfdi:Conceptos>
  <cfdi:Impuestos TotalImpuestosTrasladados=""32.00"">
    <cfdi:Traslados><cfdi:Traslado Base=""200.00"" Impuesto=""002"" TipoFactor=""Tasa"" TasaOCuota=""0.160000"" Importe=""32.00""/></cfdi:Traslados>
  </cfdi:Impuestos>
  <cfdi:Complemento><tfd:TimbreFiscalDigital UUID=""6F1C2A3B-1111-2222-3333-444455556666"" FechaTimbrado=""2026-03-01T10:05:00"" NoCertificadoSAT=""30001000000500003416""/></cfdi:Complemento>
</cfdi:Comprobante>";
            var cfdi = CfdiXmlService.ParsearXmlTexto(xml);
            Assert.Equal("AAA010101AAA", cfdi.EmisorRFC);
            Assert.Equal("6F1C2A3B-1111-2222-3333-444455556666", cfdi.UUID);
            // The VAT is read from the comprobante-level TotalImpuestosTrasladados, 32.
            Assert.Equal(32m, cfdi.IvaTrasladadoComprobante);
            Assert.Equal(232m, cfdi.Total);
            var c = Assert.Single(cfdi.Conceptos);
            Assert.Equal(("LEC-1", 10m, 200m), (c.NoIdentificacion, c.Cantidad, c.Importe));

            // Changing only the version to 3.3 must throw, with a message that names the accepted
            // version 4.0.
            var ex = Assert.Throws<InvalidOperationException>(() => CfdiXmlService.ParsearXmlTexto(xml.Replace(@"Version=""4.0""", @"Version=""3.3""")));
            Assert.Contains("4.0", ex.Message);
            // Renaming the stamp's UUID attribute leaves the document with no UUID, which is also
            // refused.
            ex = Assert.Throws<InvalidOperationException>(() => CfdiXmlService.ParsearXmlTexto(xml.Replace("UUID=", "X=")));
            Assert.Contains("UUID", ex.Message);
        }

        // Job: POS-25 Register and consult purchases (ComprasFrm): el folio fiscal capturado se revisa antes de guardar
        [Fact]
        public void CompraRevisaLaFormaDelUuid()
        {
            using var frm = new ComprasFrm();
            var uuid = Campo<TextEdit>(frm, "_txtUuidCfdi");
            // Revisar returns what RevisarUuidCapturado reports and hands back the warnings it
            // raised along the way.
            bool Revisar(out System.Collections.Generic.List<string> avisos)
            {
                bool r = false;
                avisos = Avisos(() => r = (bool)Llamar(frm, "RevisarUuidCapturado"));
                return r;
            }

            // Three groups instead of five do not have UUID form, so the check fails and quotes
            // the typed text.
            uuid.Text = "6F1C2A3B-1111-2222-3333";
            Assert.False(Revisar(out var avisos));
            Assert.Single(avisos, a => a.StartsWith("Folio fiscal (UUID): El folio fiscal (UUID) «6F1C2A3B-1111-2222-3333» no tiene la forma de un UUID"));

            // A value of only blanks passes with no warning, so leaving the UUID empty does not
            // block saving.
            uuid.Text = "   ";
            Assert.True(Revisar(out avisos));
            Assert.Empty(avisos);
        }
    }
}
