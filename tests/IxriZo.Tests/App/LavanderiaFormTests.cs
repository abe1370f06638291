using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using DevExpress.XtraEditors;
using IxriZo.Lavanderia;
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
            var aviso = Assert.Single(Avisos(() => Llamar(frm, "Guardar")));
            Assert.StartsWith("Falta el cliente: Capture a nombre de quién queda la orden.", aviso);
        }

        // Job: LAV-02 Deliver garments and charge the balance (el pago con monedero lleva su código al cobro)
        [Fact]
        public void PagoConMonederoLlevaSuCodigoAlCobro()
        {
            using var formas = RestauranteFormTests.ConFormasDePago(RestauranteFormTests.Forma(1, "Efectivo", f => f.EsEfectivo = true),
                RestauranteFormTests.Forma(9, "Monedero", f => f.EsMonedero = true));
            using var frm = Mostrar(new IxriZo.Restaurante.FrmCobroComanda(80m));
            Campo<ComboBoxEdit>(frm, "cboForma").SelectedIndex = 1;
            Campo<TextEdit>(frm, "txtMonto").Text = "80";
            Campo<TextEdit>(frm, "txtReferencia").Text = "MON-77";
            Campo<SimpleButton>(frm, "btnAgregar").PerformClick();
            // Así lo lee LavanderiaService al cobrar la orden: el código del monedero que se consume.
            Assert.Equal("MONEDERO:MON-77", Assert.Single(frm.Pagos).referencia);
            frm.Close();
        }

        // Job: LAV-02 Deliver garments and charge the balance
        [Fact]
        public void EntregaYCobroPidenElegirLaOrden()
        {
            using var frm = new FrmEntregaLavanderia();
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
            filtros.Desde.EditValue = new DateTime(2026, 3, 10);
            filtros.Hasta.EditValue = new DateTime(2026, 3, 1);
            var aviso = Assert.Single(Avisos(() => Llamar(frm, "CargarDatos")));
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
            orden.EditValueChanged -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), frm, "LkpOrden_EditValueChanged");
            orden.EditValue = 7;
            Campo<MemoEdit>(frm, "_txtDescripcion").Text = " mal ";
            var aviso = Assert.Single(Avisos(() => Llamar(frm, "Aceptar")));
            Assert.StartsWith("Falta la descripción: Escriba QUÉ está reclamando el cliente.", aviso);
        }

        // Job: LAV-05 Laundry services, tariffs and catalogues
        [Fact]
        public void TarifaSinArticuloOConEscalonQueNoEmpiezaEnCeroSeRechaza()
        {
            using var frm = new FrmServiciosLavanderia();
            var srv = new DataTable();
            srv.Columns.Add("IdTipoServicio", typeof(int));
            srv.Columns.Add("Nombre", typeof(string));
            srv.Columns.Add("Activo", typeof(bool));
            srv.Columns.Add("IdArticulo", typeof(int));
            srv.Rows.Add(3, "Lavado por kilo", true, DBNull.Value);
            Poner(frm, "_dtSrv", srv);
            Assert.StartsWith("«Lavado por kilo» no tiene artículo.", (string)Llamar(frm, "Validar"));

            srv.Rows[0]["IdArticulo"] = 40;
            var rangos = new DataTable();
            rangos.Columns.Add("DesdeCantidad", typeof(decimal));
            rangos.Rows.Add(5m);
            Campo<Dictionary<int, DataTable>>(frm, "_rangosPorServicio")[3] = rangos;
            Assert.StartsWith("«Lavado por kilo»: el primer escalón de precio debe empezar en 0.", (string)Llamar(frm, "Validar"));

            rangos.Rows.Add(0m);
            Assert.Null(Llamar(frm, "Validar"));
        }
    }
}
