/*
 * Drives the laundry screens through their private members: each test builds a form, reaches
 * controls or fields by name with Campo, plants data tables with Poner, runs private methods with
 * Llamar and collects the warnings they raise with Avisos. Most tests check that an incomplete
 * order, payment, claim, tariff, period or status catalogue is refused with a given message. The
 * unpicked-clothes tests share the RopaSinRecoger builder, which loads three ready orders and
 * reclassifies them before export, sorting and search are checked. Tests that need permissions run
 * inside ComoAdministrador, disposed when the test ends.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Lavanderia;
using IxriZo.Reportes;
using OfficeOpenXml;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Lavandería: recepción, entrega, seguimiento, reclamos y tarifas.</summary>
    public class LavanderiaFormTests
    {
        // Job: LAV-01 Receive garments (open an order)
        [Fact]
        public void RecepcionSinClienteNoSeGuarda()
        {
            using var admin = ComoAdministrador();
            using var frm = new FrmRecepcionLavanderia();
            Campo<TextEdit>(frm, "_txtCliente").Text = "  ";
            // Assert.Single demands exactly one warning from Guardar, and the two-space name
            // counts as no client at all.
            var aviso = Assert.Single(Avisos(() => Llamar(frm, "Guardar")));
            Assert.StartsWith("Falta el cliente: Capture a nombre de quién queda la orden.", aviso);
        }

        // Job: LAV-02 Deliver garments and charge the balance (el pago con monedero lleva su código al cobro)
        [Fact]
        public void PagoConMonederoLlevaSuCodigoAlCobro()
        {
            // The payment-form catalogue stays in effect until disposal; its second entry, id 9,
            // is the one flagged EsMonedero.
            using var formas = RestauranteFormTests.ConFormasDePago(RestauranteFormTests.Forma(1, "Efectivo", f => f.EsEfectivo = true),
                RestauranteFormTests.Forma(9, "Monedero", f => f.EsMonedero = true));
            using var frm = Mostrar(new IxriZo.Restaurante.FrmCobroComanda(80m));
            // Index 1 picks the second form given above, the wallet, so the reference typed next
            // is treated as a wallet code.
            Campo<ComboBoxEdit>(frm, "cboForma").SelectedIndex = 1;
            Campo<TextEdit>(frm, "txtMonto").Text = "80";
            Campo<TextEdit>(frm, "txtReferencia").Text = "MON-77";
            Campo<SimpleButton>(frm, "btnAgregar").PerformClick();
            // Así lo lee LavanderiaService al cobrar la orden: el código del monedero que se consume.
            Assert.Equal("MONEDERO:MON-77", Assert.Single(frm.Pagos).referencia);
            // Mostrar shows the form, so it is closed explicitly besides being disposed by using.
            frm.Close();
        }

        // Job: LAV-02 Deliver garments and charge the balance
        [Fact]
        public void EntregaYCobroPidenElegirLaOrden()
        {
            using var frm = new FrmEntregaLavanderia();
            // With no order selected, Cobrar and Entregar each raise a single warning, with
            // different wording.
            Assert.Equal(new[] { "Lavandería: Elija primero una orden de la lista." },
                Avisos(() => Llamar(frm, "Cobrar")));
            Assert.Equal(new[] { "Lavandería: Busque la orden por folio, nombre o teléfono y selecciónela en la lista." },
                Avisos(() => Llamar(frm, "Entregar")));
        }

        // Job: LAV-03 Track orders (consulta de órdenes por periodo)
        [Fact]
        public void ConsultaDeOrdenesRechazaPeriodoAlReves()
        {
            using var frm = new FrmConsultaOrdenesLavanderia();
            var filtros = Campo<IxriZo.Consultas.FiltroMovimientosBar>(frm, "_filtros");
            // Desde is 10 March and Hasta 1 March, nine days earlier, so CargarDatos must warn
            // instead of querying.
            filtros.Desde.EditValue = new DateTime(2026, 3, 10);
            filtros.Hasta.EditValue = new DateTime(2026, 3, 1);
            var aviso = Assert.Single(Avisos(() => Llamar(frm, "CargarDatos")));
            // Only the text after the colon is checked, leaving the prefix free.
            Assert.EndsWith(": La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.", aviso);
        }

        // Job: LAV-04 Handle garment claims (raise)
        [Fact]
        public void ReclamoSinOrdenOSinDescripcionNoSeLevanta()
        {
            using var frm = new FrmLevantarReclamoLavanderia();
            Assert.Equal(new[] { "Reclamo: Elija la orden del cliente." }, Avisos(() => Llamar(frm, "Aceptar")));

            // Al elegir la orden la pantalla consulta su total en la base: aquí no hay base, se suelta.
            var orden = Campo<LookUpEdit>(frm, "_lkpOrden");
            // CreateDelegate binds the private LkpOrden_EditValueChanged to this same form, and
            // delegates with equal target and method compare equal, so -= detaches the handler the
            // form subscribed.
            orden.EditValueChanged -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), frm, "LkpOrden_EditValueChanged");
            // With the handler off, setting order 7 only fills the lookup, which gets past the
            // first check.
            orden.EditValue = 7;
            // Even a non-blank three-letter description draws the missing-description warning, so
            // the check asks for more than non-blank text.
            Campo<MemoEdit>(frm, "_txtDescripcion").Text = " mal ";
            var aviso = Assert.Single(Avisos(() => Llamar(frm, "Aceptar")));
            Assert.StartsWith("Falta la descripción: Escriba QUÉ está reclamando el cliente.", aviso);
        }

        // Job: LAV-05 Laundry services, tariffs and catalogues
        [Fact]
        public void TarifaSinArticuloOConEscalonQueNoEmpiezaEnCeroSeRechaza()
        {
            using var frm = new FrmServiciosLavanderia();
            // One service, id 3, with DBNull in IdArticulo, which Validar reports as having no
            // article.
            var srv = new DataTable();
            srv.Columns.Add("IdTipoServicio", typeof(int));
            srv.Columns.Add("Nombre", typeof(string));
            srv.Columns.Add("Activo", typeof(bool));
            srv.Columns.Add("IdArticulo", typeof(int));
            srv.Rows.Add(3, "Lavado por kilo", true, DBNull.Value);
            Poner(frm, "_dtSrv", srv);
            // Validar returns the first problem found as text, or null when all is right.
            Assert.StartsWith("«Lavado por kilo» no tiene artículo.", (string)Llamar(frm, "Validar"));

            // With article 40 set, the next rule reached is the price ladder.
            srv.Rows[0]["IdArticulo"] = 40;
            var rangos = new DataTable();
            rangos.Columns.Add("DesdeCantidad", typeof(decimal));
            rangos.Rows.Add(5m);
            // Ladders are keyed by IdTipoServicio, so key 3 ties this table to «Lavado por kilo».
            Campo<Dictionary<int, DataTable>>(frm, "_rangosPorServicio")[3] = rangos;
            Assert.StartsWith("«Lavado por kilo»: el primer escalón de precio debe empezar en 0.", (string)Llamar(frm, "Validar"));

            // Rows are now 5 then 0 and validation passes, so the first step is judged by its
            // value, not by row position.
            rangos.Rows.Add(0m);
            Assert.Null(Llamar(frm, "Validar"));
        }

        // Job: LAV-05 Laundry services, tariffs and catalogues (eliminar el único estatus «Entregado» dejaría el flujo sin cierre)
        [Fact]
        public void EliminarElUnicoEstatusEntregadoSeRechaza()
        {
            using var admin = ComoAdministrador();
            using var frm = new FrmCatalogosLavanderia();
            // The first sheet is the status catalogue, which the columns built below match.
            var hoja = Campo<System.Collections.IList>(frm, "_hojas")[0];
            var dt = new DataTable();
            dt.Columns.Add("IdEstatus", typeof(int));
            dt.Columns.Add("Nombre", typeof(string));
            dt.Columns.Add("Orden", typeof(int));
            foreach (var c in new[] { "EsInicial", "EsListo", "EsEntregado", "EsCancelado" }) dt.Columns.Add(c, typeof(bool));
            dt.Columns.Add("Color", typeof(string));
            dt.Columns.Add("Activo", typeof(bool));
            dt.Rows.Add(1, "Recibida", 1, true, false, false, false, DBNull.Value, true);
            dt.Rows.Add(2, "Entregada", 2, false, false, true, false, DBNull.Value, true);
            // AcceptChanges marks both rows unchanged, as if read from the database.
            dt.AcceptChanges();
            Poner(hoja, "_dt", dt);
            Poner(hoja, "_leido", true);
            Campo<GridControl>(hoja, "_grid").DataSource = dt;
            // Row handle 1 is «Entregada», the only row with EsEntregado true, so deleting it
            // would leave no final status.
            Campo<GridView>(hoja, "_view").FocusedRowHandle = 1;
            var aviso = Assert.Single(Avisos(() => Llamar(hoja, "Eliminar")));
            Assert.Equal("Revise el catálogo: Marque «Entregado» en el estatus final que cobra la orden.", aviso);
            // Both rows remain: the deletion was refused, not just warned about.
            Assert.Equal(2, dt.Rows.Count);
        }

        // Ropa sin recoger con tres órdenes listas hace 10, 40 y 3 días (en ese orden en la tabla).
        private static FrmRopaSinRecogerLavanderia RopaSinRecoger()
        {
            var frm = new FrmRopaSinRecogerLavanderia();
            // The system clock is the reference, so the day counts below line up with what
            // Reclasificar computes.
            var ahora = IxriZo.Configuracion.HorarioSistema.Ahora();
            var dt = new DataTable();
            dt.Columns.Add("IdOrden", typeof(int));
            dt.Columns.Add("Folio", typeof(string));
            dt.Columns.Add("NombreCliente", typeof(string));
            foreach (var c in new[] { "FechaRecepcion", "FechaLista", "FechaPrometida", "FechaUltimoAviso" }) dt.Columns.Add(c, typeof(DateTime));
            dt.Columns.Add("EsListo", typeof(bool));
            dt.Columns.Add("Saldo", typeof(decimal));
            dt.Columns.Add("AvisosEnviados", typeof(int));
            foreach (var (id, folio, cliente, dias, saldo) in new[] { (1, "L-001", "Ana Pérez", 10, 50m), (2, "L-002", "Beto Ruiz", 40, 80m), (3, "L-003", "Carla Pérez", 3, 0m) })
                dt.Rows.Add(id, folio, cliente, ahora.AddDays(-dias - 1), ahora.AddDays(-dias), DBNull.Value, DBNull.Value, true, saldo, 0);
            Poner(frm, "_datos", dt);
            // Reclasificar runs after the table is planted so the grid shows the derived rows.
            Llamar(frm, "Reclasificar");
            return frm;
        }

        // «Exportar» a Excel y a CSV escribe las columnas visibles y las filas como se ven
        [Fact]
        public void RopaSinRecogerSeExportaConSusFilas()
        {
            using var frm = RopaSinRecoger();
            var grid = Campo<GridControl>(frm, "_grid");
            // A GUID in the name keeps parallel or repeated runs from sharing a file.
            string xlsx = Path.Combine(Path.GetTempPath(), "ropa-" + Guid.NewGuid().ToString("N") + ".xlsx");
            string csv = Path.ChangeExtension(xlsx, ".csv");
            try
            {
                PdfExportHelper.ExportarXlsx(grid, xlsx, frm.Text);
                using (var libro = new ExcelPackage(new FileInfo(xlsx)))
                {
                    var hoja = libro.Workbook.Worksheets.Single();
                    // Row 1 of the sheet holds the column captions.
                    var titulos = Enumerable.Range(1, hoja.Dimension.End.Column).Select(c => hoja.Cells[1, c].Text).ToList();
                    Assert.Contains("Cliente", titulos);
                    // The hidden Id column must not be exported.
                    Assert.DoesNotContain("Id", titulos);
                    // IndexOf is zero-based while Excel columns start at 1, hence +1; «Por cobrar»
                    // is the caption of Saldo.
                    int folio = titulos.IndexOf("Folio") + 1, saldo = titulos.IndexOf("Por cobrar") + 1;
                    // Data rows run from 2 to the last row, in screen order: 40, 10, then 3 days
                    // waiting.
                    Assert.Equal(new[] { "L-002", "L-001", "L-003" }, Enumerable.Range(2, hoja.Dimension.End.Row - 1).Select(r => hoja.Cells[r, folio].Text));
                    // The first data row is Beto Ruiz's order with 80 still owed.
                    Assert.Equal(80m, Convert.ToDecimal(hoja.Cells[2, saldo].Value));
                }
                PdfExportHelper.ExportarCsv(grid, csv);
                var lineas = File.ReadAllLines(csv);
                // One header line plus three data lines.
                Assert.Equal(4, lineas.Length);
                Assert.Contains("Beto Ruiz", lineas[1]);
            }
            finally { File.Delete(xlsx); File.Delete(csv); }
        }

        // La orden más demorada va arriba (la rejilla ordena por «Dias») y la caja de búsqueda deja las que traen lo tecleado
        [Fact]
        public void RopaSinRecogerOrdenaYBusca()
        {
            using var frm = RopaSinRecoger();
            var view = Campo<GridView>(frm, "_view");
            // Reads folios in the view's current order, so sorting and filtering both show in the
            // result.
            string Folios() => string.Join(",", Enumerable.Range(0, view.RowCount).Select(h => view.GetRowCellValue(h, "Folio")));
            Assert.Equal("L-002,L-001,L-003", Folios());
            // The search box is the only TextBox inside the grid; lowercase «pérez» still matches
            // both Pérez clients, keeping their day order.
            Campo<GridControl>(frm, "_grid").Controls.OfType<TextBox>().Single().Text = "pérez";
            Assert.Equal("L-001,L-003", Folios());
        }
    }
}
