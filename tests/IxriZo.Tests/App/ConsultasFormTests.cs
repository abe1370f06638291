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
using DevExpress.XtraPivotGrid;
using IxriZo.Consultas;
using IxriZo.Consultas.Clientes;
using IxriZo.Consultas.Estadisticas;
using IxriZo.Consultas.Gastos;
using IxriZo.Consultas.Proveedores;
using IxriZo.Consultas.Ventas;
using OfficeOpenXml;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Consultas, reportes y Análisis y Estadísticas: lo que calculan sin base y el periodo que piden.</summary>
    public class ConsultasFormTests
    {
        private const string SinFechas = "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.";
        private const string AlReves = "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.";
        private static readonly DateTime Hoy = new DateTime(2026, 3, 15);

        // Abre la ventana; lo que su Load avise sin base se cierra y no cuenta.
        private static T Abrir<T>() where T : Form, new() => Abrir(() => new T());

        private static T Abrir<T>(Func<T> crear) where T : Form
        {
            T frm = null;
            Avisos(() => frm = Mostrar(crear()));
            return frm;
        }

        // Pone el periodo en los dos editores (null = vacío) y presiona Consultar.
        private static List<string> Consultar(Form frm, object dueno, string desde, string hasta, DateTime? d, DateTime? h)
        {
            Editor(dueno, desde).EditValue = d;
            Editor(dueno, hasta).EditValue = h;
            return Avisos(() => Llamar(frm, "Consultar"));
        }

        private static DateEdit Editor(object dueno, string nombre) =>
            dueno is FiltroMovimientosBar barra ? (nombre == "Desde" ? barra.Desde : barra.Hasta) : Campo<DateEdit>(dueno, nombre);

        // Job: ADM-24 Executive dashboards, KPIs (FrmReporteDashboardKPIs): tarjetas y comparaciones del mes
        [Fact]
        public void IndicadoresDelMesComparanContraElMesAnterior()
        {
            using var frm = Abrir<FrmReporteDashboardKPIs>();
            var tipo = typeof(FrmReporteDashboardKPIs).GetNestedType("Lectura", System.Reflection.BindingFlags.NonPublic);
            var lectura = Activator.CreateInstance(tipo, Hoy, new DateTime(2026, 3, 1), 10, false,
                500m, 10000m, 40, 0m, 8000m, 40, 0m, new DataTable());
            Llamar(frm, "Pintar", lectura);

            string Texto(string label) => Campo<LabelControl>(frm, label).Text;
            Assert.Equal("$10,000", Texto("lblMesValor"));
            Assert.Equal("▲ 25.0 % vs mes anterior", Texto("lblMesDelta"));
            Assert.Equal("$250.00", Texto("lblPromedioValor"));
            Assert.Equal("▲ 25.0 % vs mes anterior", Texto("lblPromedioDelta"));
            Assert.Equal("▼ 50.0 % vs promedio diario", Texto("lblHoyDelta"));
            Assert.Equal("—", Texto("lblMargenValor"));
            Assert.Equal("sin costo capturado", Texto("lblMargenDelta"));
        }

        // Job: ADM-25 Sales over time (EstadisticaMensualFrm, top de artículos por serie): una columna por serie y el total
        [Fact]
        public void EstadisticaPivoteaPorSerieYTotaliza()
        {
            var crudo = new DataTable();
            foreach (var c in new[] { "Serie", "Clave", "Nombre" }) crudo.Columns.Add(c, typeof(string));
            foreach (var c in new[] { "CantidadVendida", "MontoTotal", "NumeroVentas" }) crudo.Columns.Add(c, typeof(decimal));
            crudo.Rows.Add("Centro", "A1", "Azúcar", 10m, 200m, 4m);
            crudo.Rows.Add("Norte", "A1", "Azúcar", 5m, 100m, 2m);
            crudo.Rows.Add("Centro", "B2", "Café", 3m, 450m, 3m);

            var (tabla, formatos) = EstadisticasPivote.TablaTop(crudo);

            Assert.Equal(3, tabla.Rows.Count);
            var azucar = tabla.Rows[0];
            Assert.Equal("Azúcar", azucar["Nombre"]);
            Assert.Equal(200m, azucar["Total en dinero (Centro)"]);
            Assert.Equal(100m, azucar["Total en dinero (Norte)"]);
            Assert.Equal(0m, tabla.Rows[1]["Total en dinero (Norte)"]);
            var total = tabla.Rows[2];
            Assert.Equal("TOTAL", total["Clave"]);
            Assert.Equal(650m, total["Total en dinero (Centro)"]);
            Assert.Equal(7m, total["Número de ventas (Centro)"]);
            Assert.Equal("c2", formatos["Total en dinero (Norte)"]);
        }

        // Job: ADM-26 Profitability and customer analytics (FrmReporteABC): el periodo al revés no se consulta
        [Fact]
        public void AbcRechazaPeriodoAlReves()
        {
            using var frm = Abrir<FrmReporteABC>();
            var avisos = Consultar(frm, frm, "dtpDesde", "dtpHasta", Hoy, Hoy.AddDays(-1));
            Assert.Equal(new[] { "Productos que más dejan (ABC): " + AlReves }, avisos);
        }

        // Job: ADM-01 Sales and invoicing analysis reports (FrmReportePromedioVentasArticulo): promedios por artículo
        [Fact]
        public void PromedioDeVentasPorArticulo()
        {
            var crudo = new DataTable();
            crudo.Columns.Add("Clave", typeof(string));
            crudo.Columns.Add("Articulo", typeof(string));
            foreach (var c in new[] { "UnidadesVendidas", "UnidadesDevueltas", "ImporteVendido", "ImporteDevuelto", "PiezasEnCombos", "TotalPiezas" })
                crudo.Columns.Add(c, typeof(decimal));
            crudo.Columns.Add("Tickets", typeof(int));
            crudo.Columns.Add("DiasConVenta", typeof(int));
            crudo.Rows.Add("A1", "Azúcar", 32m, 2m, 3200m, 200m, 0m, 30m, 10, 5);
            crudo.Rows.Add("C9", "Vaso", 0m, 0m, 0m, 0m, 6m, 6m, 0, 0);

            var dt = FrmReportePromedioVentasArticulo.Promediar(crudo, 30, restarDevoluciones: true);

            var azucar = dt.Rows[0];
            Assert.Equal(30m, azucar["Unidades"]);
            Assert.Equal(3000m, azucar["Importe"]);
            Assert.Equal(1m, azucar["UnidadesPorDia"]);
            Assert.Equal(6m, azucar["UnidadesPorDiaConVenta"]);
            Assert.Equal(3m, azucar["UnidadesPorTicket"]);
            Assert.Equal(100m, azucar["PrecioPromedio"]);
            Assert.Equal(700m, azucar["ImportePorSemana"]);
            Assert.Equal("", azucar["Aviso"]);
            var vaso = dt.Rows[1];
            Assert.Equal(6m, vaso["TotalPiezas"]);
            Assert.Equal(DBNull.Value, vaso["PrecioPromedio"]);
            Assert.Equal(FrmReportePromedioVentasArticulo.AvisoSoloEnCombos, vaso["Aviso"]);
        }

        // Job: ADM-05 Run customer receivables, aging (FrmReporteAgingCxC → AntiguedadSaldoUi): tramos por cliente
        [Fact]
        public void AntiguedadDeSaldosPorCliente()
        {
            var crudo = new DataTable();
            crudo.Columns.Add("IdCliente", typeof(int));
            crudo.Columns.Add("Cliente", typeof(string));
            crudo.Columns.Add("IdMovimiento", typeof(long));
            crudo.Columns.Add("Fecha", typeof(DateTime));
            crudo.Columns.Add("Monto", typeof(decimal));
            crudo.Columns.Add("Concepto", typeof(string));
            crudo.Columns.Add("TipoMovimiento", typeof(string));
            crudo.Rows.Add(1, "Ana", 1L, Hoy.AddDays(-45), 1000m, "Venta", "Cargo");
            crudo.Rows.Add(1, "Ana", 2L, Hoy.AddDays(-10), 400m, "Pago", "Abono");
            crudo.Rows.Add(1, "Ana", 3L, Hoy.AddDays(-5), 200m, "Venta", "Cargo");
            crudo.Rows.Add(2, "Beto", 4L, Hoy.AddDays(-20), 100m, "Venta", "Cargo");
            crudo.Rows.Add(2, "Beto", 5L, Hoy.AddDays(-2), 100m, "Pago", "Abono");
            crudo.Rows.Add(3, "Ciro", 6L, Hoy.AddDays(-3), 50m, "Pago", "Abono");

            var dt = AntiguedadSaldoUi.Envejecer(crudo, Hoy, "IdCliente", "Cliente", "Cliente", "IdMovimiento",
                AntiguedadSaldoUi.Libro.Clientes);

            Assert.Equal(new[] { "Ana", "Ciro" }, dt.Rows.Cast<DataRow>().Select(r => (string)r["Cliente"]));
            var ana = dt.Rows[0];
            Assert.Equal(800m, ana["Saldo"]);
            Assert.Equal(200m, ana["0-30"]);
            Assert.Equal(600m, ana["31-60"]);
            Assert.Equal(0m, ana["Mas de 90"]);
            Assert.Equal(50m, dt.Rows[1]["A favor"]);
        }

        // Job: ADM-11 See stock on hand, stock at a date (FrmInventarioAFecha): sin fecha no se consulta
        [Fact]
        public void InventarioAFechaPideLaFecha()
        {
            using var frm = Abrir<FrmInventarioAFecha>();
            var avisos = Avisos(() => { Campo<DateEdit>(frm, "dtFecha").EditValue = null; Llamar(frm, "Consultar"); });
            Assert.Equal(new[] { frm.Text + ": Elija la fecha de la existencia y vuelva a presionar Consultar." }, avisos);
        }

        // Job: ADM-13 Stock analytics (FrmReporteRotacion): el periodo al revés no se consulta
        [Fact]
        public void RotacionRechazaPeriodoAlReves()
        {
            using var frm = Abrir<FrmReporteRotacion>();
            var avisos = Consultar(frm, frm, "dtDesde", "dtHasta", Hoy, Hoy.AddDays(-30));
            Assert.Equal(new[] { "Rotación de Inventario: " + AlReves }, avisos);
        }

        // Job: ADM-19 Maintain price lists, price-change log (FrmReporteCambiosPrecio): sin periodo no se consulta
        [Fact]
        public void CambiosDePrecioPidenElPeriodo()
        {
            using var frm = Abrir<FrmReporteCambiosPrecio>();
            var avisos = Consultar(frm, frm, "dtDesde", "dtHasta", null, Hoy);
            Assert.Equal(new[] { "Cambios de precio: " + SinFechas }, avisos);
        }

        // Job: ADM-21 Monitor tills, cut reports (FrmReporteCortesCaja): el periodo al revés no se consulta
        [Fact]
        public void CortesDeCajaRechazanPeriodoAlReves()
        {
            using var frm = Abrir<FrmReporteCortesCaja>();
            var avisos = Consultar(frm, frm, "_dtDesde", "_dtHasta", Hoy, Hoy.AddDays(-1));
            Assert.Equal(new[] { "Corte de Caja: La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a consultar." }, avisos);
        }

        // Job: POS-28 Till reports, over/short (FrmReporteDiferenciasCaja): sin periodo no se consulta
        [Fact]
        public void SobrantesYFaltantesPidenElPeriodo()
        {
            using var frm = Abrir<FrmReporteDiferenciasCaja>();
            var avisos = Consultar(frm, frm, "dtDesde", "dtHasta", Hoy, null);
            Assert.Equal(new[] { "Sobrantes y faltantes de caja: " + SinFechas }, avisos);
        }

        // Job: POS-27 POS sales reports, top items (FrmReporteTopVentas): el periodo al revés no se consulta
        [Fact]
        public void TopDeVentasRechazaPeriodoAlReves()
        {
            using var frm = Abrir<FrmReporteTopVentas>();
            var avisos = Consultar(frm, frm, "dtDesde", "dtHasta", Hoy, Hoy.AddDays(-7));
            Assert.Equal(new[] { "Top de Ventas: " + AlReves }, avisos);
        }

        // Job: POS-25 Register and consult purchases (FrmReporteCompras): sin periodo no se consulta
        [Fact]
        public void ComprasPidenElPeriodo()
        {
            using var frm = Abrir<FrmReporteCompras>();
            var avisos = Consultar(frm, Campo<FiltroMovimientosBar>(frm, "_filtros"), "Desde", "Hasta", null, null);
            Assert.Equal(new[] { frm.Text + ": " + SinFechas }, avisos);
        }

        // Job: ADM-23 Manage expenses, report (FrmReporteGastos): sin periodo no se consulta
        [Fact]
        public void GastosPidenElPeriodo()
        {
            using var frm = Abrir<FrmReporteGastos>();
            var avisos = Consultar(frm, Campo<FiltroMovimientosBar>(frm, "_filtros"), "Desde", "Hasta", Hoy, null);
            Assert.Equal(new[] { frm.Text + ": " + SinFechas }, avisos);
        }

        // Job: ADM-02 Sales commissions, per salesperson (ComisionesVendedoresFrm): sin periodo no se consulta
        [Fact]
        public void ComisionesPidenElPeriodo()
        {
            using var frm = Abrir<ComisionesVendedoresFrm>();
            var avisos = Consultar(frm, frm, "dtDesde", "dtHasta", null, Hoy);
            Assert.Equal(new[] { "Comisiones por Vendedor: " + SinFechas }, avisos);
        }

        // Job: ADM-07 Maintain suppliers, purchases per supplier (FrmReporteComprasProveedor): el periodo al revés no se consulta
        [Fact]
        public void ComprasPorProveedorRechazanPeriodoAlReves()
        {
            using var frm = Abrir<FrmReporteComprasProveedor>();
            var avisos = Consultar(frm, frm, "dtDesde", "dtHasta", Hoy, Hoy.AddDays(-1));
            Assert.Equal(new[] { "Compras por Proveedor: " + AlReves }, avisos);
        }

        // Job: ADM-06 Loyalty points, adjustments (FrmAjustePuntos): una fracción de punto no es un ajuste
        [Fact]
        public void AjusteDePuntosSinPuntosEnterosSeRechaza()
        {
            using var frm = Abrir(() => new FrmAjustePuntos(0));
            var avisos = Avisos(() =>
            {
                Campo<LookUpEdit>(frm, "lueCliente").EditValue = 5;
                Campo<SpinEdit>(frm, "spnPuntos").EditValue = 0.7m;
                Llamar(frm, "Aceptar");
            });
            Assert.Equal("Puntos: Capture cuántos puntos se ajustan.", avisos.Last());
        }

        // Job: POS-23 Look up invoices (FrmConsultaFacturas): una factura ya timbrada no se vuelve a timbrar
        [Fact]
        public void FacturaTimbradaNoSeVuelveATimbrar()
        {
            using var frm = Abrir<FrmConsultaFacturas>();
            var dt = new DataTable();
            dt.Columns.Add("IdFactura", typeof(int));
            dt.Columns.Add("Estatus", typeof(string));
            dt.Rows.Add(41, "TIMBRADA");
            Campo<DevExpress.XtraGrid.GridControl>(frm, "gridControl1").DataSource = dt;
            Campo<DevExpress.XtraGrid.Views.Grid.GridView>(frm, "gridView1").PopulateColumns();

            var avisos = Avisos(() => Llamar(frm, "TimbrarFacturaSeleccionada"));
            Assert.Equal(new[] { "Consulta: La factura seleccionada ya está timbrada." }, avisos);
        }

        // Job: POS-12 Find, reprint a sales note (FrmConsultaNotasVenta): consultar sin nota elegida
        [Fact]
        public void NotasDeVentaPidenElegirUnRegistro()
        {
            using var frm = Abrir<FrmConsultaNotasVenta>();
            var avisos = Avisos(() => Llamar(frm, "AbrirCaptura", ModoCapturaConsulta.Consultar));
            Assert.Equal(new[] { "Consulta: Seleccione un registro." }, avisos);
        }

        // Job: ADM-10 Manage accounts payable, supplier payments (PagosDetalladaProveedoresFrm): cancelar un pago con la lista vacía
        [Fact]
        public void CancelarPagoConListaVaciaPideConsultar()
        {
            using var frm = Abrir<PagosDetalladaProveedoresFrm>();
            var avisos = Avisos(() => Campo<SimpleButton>(frm, "_btnCancelarPago").PerformClick());
            Assert.Equal(new[] { "Cancelar pago: La lista está vacía. Elija el periodo y los filtros, presione Consultar y seleccione un renglón." }, avisos);
        }

        // Job: ADM-27 Find a reference (FrmBuscarReferencia): sin referencia no se busca y se dice por qué
        [Fact]
        public void BuscarReferenciaVaciaExplicaQueFalta()
        {
            using var frm = Abrir<IxriZo.Cobranza.FrmBuscarReferencia>();
            Campo<TextEdit>(frm, "txtReferencia").Text = "   ";
            var avisos = Avisos(() => Llamar(frm, "Buscar"));
            Assert.Empty(avisos);
            Assert.Equal("Teclee la referencia que trae el depósito, el cheque o la factura.", Campo<LabelControl>(frm, "lblEstado").Text);
            Assert.Null(Campo<DevExpress.XtraGrid.GridControl>(frm, "gridResultados").DataSource);
        }

        // Job: POS-24 Record and consult warehouse movements (DetalleMovimientosAlmacenFrm): el rango al revés no se consulta
        [Fact]
        public void MovimientosDeAlmacenRechazanRangoAlReves()
        {
            using var frm = Abrir<IxriZo.Consultas.Movimientos.DetalleMovimientosAlmacenFrm>();
            var barra = Campo<FiltroMovimientosBar>(frm, "_filtros");
            barra.Desde.EditValue = Hoy;
            barra.Hasta.EditValue = Hoy.AddDays(-1);
            var avisos = Avisos(() => barra.LanzarConsulta());
            Assert.Equal(new[] { "Rango de fechas: La fecha inicial no puede ser posterior a la final." }, avisos);
        }

        // Job: POS-26 Transfers (TransferenciasFrm): se filtra por fechas y almacenes; el vendedor, que el traspaso no lleva, no se ofrece
        [Fact]
        public void TraspasosNoOfrecenFiltroDeVendedor()
        {
            using var frm = Abrir<IxriZo.Consultas.Movimientos.TransferenciasFrm>();
            var barra = Campo<FiltroMovimientosBar>(frm, "_filtros");
            Assert.True(barra.Desde.Visible && barra.Hasta.Visible && barra.Almacenes.Visible);
            Assert.False(barra.Vendedores.Visible);
        }

        // Job: POS-20 Issue CFDI credit notes, consult (FrmConsultaNotasCredito): imprimir sin nota elegida
        [Fact]
        public void NotasDeCreditoPidenElegirUnaParaImprimir()
        {
            using var frm = Abrir<FrmConsultaNotasCredito>();
            var avisos = Avisos(() => Llamar(frm, "ImprimirNotaSeleccionada"));
            Assert.Equal(new[] { "Consulta: Seleccione una nota de crédito." }, avisos);
        }

        // Job: ADM-01 Sales and invoicing analysis reports (FrmReporteCostoVentas): el periodo al revés no se consulta
        [Fact]
        public void CostosDeVentasPorDiaRechazanPeriodoAlReves()
        {
            using var frm = Abrir<FrmReporteCostoVentas>();
            var avisos = Consultar(frm, frm, "_dtDesde", "_dtHasta", Hoy, Hoy.AddDays(-1));
            Assert.Equal(new[] { "Costos de ventas por día: " + AlReves }, avisos);
        }

        // Job: ADM-14/19/20/25 renglones del menú sobre una vista o función (CompuestosFrm, ListaPreciosFrm, PreciosEnOfertaFrm,
        // EstadisticaAnualFrm, EstadisticaPeriodoFrm): abren la consulta genérica sobre su fuente; las de ventas piden el periodo
        [Theory]
        [InlineData(typeof(IxriZo.Consultas.Articulos.CompuestosFrm), "Artículos Compuestos", "vw_compuestos", false)]
        [InlineData(typeof(IxriZo.Consultas.Precios.ListaPreciosFrm), "Lista de Precios", "vw_listas_precios", false)]
        [InlineData(typeof(IxriZo.Consultas.Precios.PreciosEnOfertaFrm), "Artículos en Oferta", "vw_articulos_en_oferta", false)]
        [InlineData(typeof(EstadisticaAnualFrm), "Estadística Anual", "vw_ventas_anuales", true)]
        [InlineData(typeof(EstadisticaPeriodoFrm), "Estadística por Período", "fn_ventas_periodo", true)]
        public void ConsultaDelMenuAbreSuFuente(Type tipo, string titulo, string fuente, bool pidePeriodo)
        {
            using var frm = Abrir(() => (Form)Activator.CreateInstance(tipo));
            Assert.Equal(titulo, frm.Text);
            Assert.Contains(fuente, Campo<string>(frm, "querySQL"));
            Assert.Equal(pidePeriodo, Campo<Control>(frm, "panelFechas").Visible);
        }

        // Job: ADM-37 Design custom views (ConsultaVistasLayoutHelper): los filtros fijos de una vista, en palabras
        [Fact]
        public void FiltrosFijosDeUnaVistaSeDescriben()
        {
            var textos = ConsultaVistasLayoutHelper.DescribirFiltrosFijos(
                "[{\"Campo\":\"Total\",\"Operador\":\"entre\",\"Valor\":\"10\",\"Valor2\":\"20\"},{\"Campo\":\"\",\"Operador\":\"igual\",\"Valor\":\"x\"}]");
            Assert.Equal(new[] { "Total  ·  entre  10  y  20" }, textos);
            Assert.Empty(ConsultaVistasLayoutHelper.DescribirFiltrosFijos(""));
            Assert.Null(ConsultaVistasLayoutHelper.DescribirFiltrosFijos("{no es json"));
        }

        // Job: POS-27 POS sales reports (totales de ventas: los minutos del corte y los almacenes van como parámetros)
        [Fact]
        public void TotalesDeVentasLlevanCorteYAlmacenesComoParametros()
        {
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand();
            var sql = TotalesVentasSql.Construir(new TotalesVentasSql.Opciones
            {
                TieneMovInv = true, TieneMovAlmacen = true, MinutosCorte = 4713, Almacenes = { 4711, 4712 }, CompararAnioAnterior = true
            }, cmd, out _);

            Assert.DoesNotContain("471", sql);
            Assert.Contains("DATEADD(MINUTE, -@MinutosCorte, v.Fecha)", sql);
            Assert.Contains("alm.id_almacen IN (@Almacen0,@Almacen1)", sql);
            Assert.Equal(new object[] { 4713, 4711, 4712 }, cmd.Parameters.Cast<Microsoft.Data.SqlClient.SqlParameter>().Select(p => p.Value));
        }

        // Job: POS-27 POS sales reports (ventas por forma de pago: sin columna Hora, las ventas del día inicial entran aunque «Desde» traiga hora)
        [Fact]
        public void VentasSinColumnaHoraCuentanDesdeLaMedianocheDelDiaInicial()
        {
            var sql = VentaInstanteSql.Where("v", tieneHora: false);

            Assert.Contains("CAST(CAST(v.Fecha AS date) AS datetime) >= CAST(CAST(@desde AS date) AS datetime)", sql);
        }

        // Job: POS-27 POS sales reports (piezas vendidas: con el respaldo forzado, la fila del renglón no lee la vista)
        [Fact]
        public void RenglonConRespaldoForzadoNoLeeLaVista()
        {
            bool habilitada = PiezasVendidasSql.VistaHabilitada, forzar = PiezasVendidasSql.ForzarRespaldo;
            PiezasVendidasSql.VistaHabilitada = true;
            PiezasVendidasSql.ForzarRespaldo = true;
            try
            {
                using var cn = new Microsoft.Data.SqlClient.SqlConnection();
                var sql = PiezasVendidasSql.UnirRenglon(cn, null, "dv.IdVenta", "dv.Linea", "dv.IdArticulo", "dv.Cantidad");
                Assert.DoesNotContain("vw_PiezasVendidas", sql);
                Assert.Contains("CAST(0 AS BIT) AS EsCombo", sql);
            }
            finally
            {
                PiezasVendidasSql.VistaHabilitada = habilitada;
                PiezasVendidasSql.ForzarRespaldo = forzar;
            }
        }

        // La vista guardada, al abrir la pantalla otra vez, trae la columna movida, su ancho y la oculta
        [Fact]
        public void VistaGuardadaConservaLaColumnaMovida()
        {
            var dt = new DataTable();
            foreach (var c in new[] { "Articulo", "Familia", "Importe" }) dt.Columns.Add(c);
            GridView Rejilla(TopArticulosVendidosFrm frm)
            {
                Campo<GridControl>(frm, "gridControl1").DataSource = dt;
                return Campo<GridView>(frm, "gridView1");
            }

            string layout;
            using (var frm = new TopArticulosVendidosFrm())
            {
                var gv = Rejilla(frm);
                gv.Columns["Familia"].Visible = false;
                gv.Columns["Importe"].VisibleIndex = 0;
                gv.Columns["Articulo"].VisibleIndex = 1;
                gv.Columns["Importe"].Width = 140;
                layout = ConsultaVistasLayoutHelper.LayoutParaGuardar(gv);
            }
            using (var frm = new TopArticulosVendidosFrm())
            {
                var gv = Rejilla(frm);
                Assert.Equal(new[] { "Articulo", "Familia", "Importe" }, gv.VisibleColumns.Select(c => c.FieldName));
                ConsultaVistasLayoutHelper.AplicarSobreRejilla(gv, layout, null, true, false);
                Assert.Equal(new[] { "Importe", "Articulo" }, gv.VisibleColumns.Select(c => c.FieldName));
                Assert.Equal(140, gv.Columns["Importe"].Width);
            }
        }

        // Presiona el botón aunque la ventana no se vea y devuelve las casillas de la lista de columnas o campos que abre.
        private static CheckedListBox ListaQueAbre(Control boton)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(boton, new object[] { EventArgs.Empty });
            return Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.OfType<CheckedListBox>()).Single();
        }

        // «Columnas» abre la lista de columnas; la que se desmarca se oculta y «Guardar Vista» la guarda oculta
        [Fact]
        public void ColumnasOcultaLaColumnaQueGuardarVistaGuarda()
        {
            var dt = new DataTable();
            foreach (var c in new[] { "Articulo", "Familia", "Importe" }) dt.Columns.Add(c);
            using var frm = new TopArticulosVendidosFrm();
            Campo<GridControl>(frm, "gridControl1").DataSource = dt;
            var gv = Campo<GridView>(frm, "gridView1");
            var lista = ListaQueAbre(Todos(frm).Single(b => b.Name == "pnlGuardarVistaHelper_Columnas"));
            try { lista.SetItemChecked(lista.Items.IndexOf("Familia"), false); }
            finally { lista.FindForm().Close(); }
            Assert.Equal(new[] { "Articulo", "Importe" }, gv.VisibleColumns.Select(c => c.FieldName));
            Assert.Contains("Campo=\"Familia\" Indice=\"-1\"", ConsultaVistasLayoutHelper.LayoutParaGuardar(gv));
        }

        // Ventas de marzo y abril de dos familias para la tabla dinámica de ventas cruzadas.
        private static DataTable VentasCruzadas()
        {
            var dt = new DataTable();
            dt.Columns.Add("Fecha", typeof(DateTime));
            dt.Columns.Add("Familia", typeof(string));
            dt.Columns.Add("Categoria", typeof(string));
            dt.Columns.Add("Importe", typeof(decimal));
            dt.Columns.Add("Cantidad", typeof(decimal));
            dt.Rows.Add(new DateTime(2026, 3, 2), "Abarrotes", "Granos", 100m, 2m);
            dt.Rows.Add(new DateTime(2026, 4, 1), "Abarrotes", "Granos", 30m, 1m);
            dt.Rows.Add(new DateTime(2026, 3, 5), "Bebidas", "Refrescos", 20m, 4m);
            dt.Rows.Add(new DateTime(2026, 3, 10), "Abarrotes", "Granos", 50m, 1m);
            return dt;
        }

        // Ventas cruzadas suman importe y cantidad por familia y categoría (renglones) y por año y mes (columnas)
        [Fact]
        public void VentasCruzadasSumanPorRenglonYColumna()
        {
            using var frm = new FrmVentasCruzadas();
            Llamar(frm, "Mostrar", VentasCruzadas(), false);

            var tabla = Campo<PivotGridControl>(frm, "pivot").Controls.OfType<DataGridView>().Single();
            string Celda(int renglon, params string[] columna) => Convert.ToString(tabla[tabla.Columns.Cast<DataGridViewColumn>()
                .Single(c => columna.All(c.HeaderText.Contains)).Index, renglon].Value);
            int Renglon(string familia) => tabla.Rows.Cast<DataGridViewRow>().Single(r => Equals(r.Cells[0].Value, familia)).Index;
            int ultimo = tabla.Rows.Count - 1;

            Assert.Equal("$ 150.00", Celda(Renglon("Abarrotes"), "Marzo", "Importe"));
            Assert.Equal("$ 30.00", Celda(Renglon("Abarrotes"), "Abril", "Importe"));
            Assert.Equal("4", Celda(Renglon("Bebidas"), "Marzo", "Cantidad"));
            Assert.Equal("$ 170.00", Celda(ultimo, "Marzo", "Importe"));
            Assert.Equal("$ 200.00", Convert.ToString(tabla[tabla.Columns.Count - 2, ultimo].Value));
        }

        // «Participación %», encendida en «Campos…», es la parte de cada renglón en el total de su columna
        [Fact]
        public void VentasCruzadasParticipacionEsDelTotalDeSuColumna()
        {
            using var frm = new FrmVentasCruzadas();
            var dt = VentasCruzadas();
            dt.Rows.Add(new DateTime(2026, 3, 3), "Abarrotes", "Granos", 95.50m, 1m);
            dt.Rows.Add(new DateTime(2026, 3, 4), "Bebidas", "Refrescos", 160m, 1m);
            Llamar(frm, "Mostrar", dt, false);
            var lista = ListaQueAbre(Campo<SimpleButton>(frm, "btnCampos"));
            try { lista.SetItemChecked(lista.Items.IndexOf("Participación %"), true); }
            finally { lista.FindForm().Close(); }

            var tabla = Campo<PivotGridControl>(frm, "pivot").Controls.OfType<DataGridView>().Single();
            int marzo = tabla.Columns.Cast<DataGridViewColumn>().Single(c => c.HeaderText.Contains("Marzo") && c.HeaderText.Contains("Participación %")).Index;
            int abarrotes = tabla.Rows.Cast<DataGridViewRow>().Single(r => Equals(r.Cells[0].Value, "Abarrotes")).Index;
            Assert.Equal("57.70 %", tabla[marzo, abarrotes].Value);
        }

        // «Exportar» de ventas cruzadas (tras su cuadro de guardar) escribe la tabla que muestra, con las sumas como números
        [Fact]
        public void VentasCruzadasExportaLaTablaQueMuestra()
        {
            using var frm = new FrmVentasCruzadas();
            Llamar(frm, "Mostrar", VentasCruzadas(), false);
            string xlsx = Path.Combine(Path.GetTempPath(), "cruzadas-" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                Campo<PivotGridControl>(frm, "pivot").ExportToXlsx(xlsx);
                using var libro = new ExcelPackage(new FileInfo(xlsx));
                var hoja = libro.Workbook.Worksheets.First();
                int marzo = Enumerable.Range(1, hoja.Dimension.Columns).Single(c => new[] { "Marzo", "Importe" }.All(Convert.ToString(hoja.Cells[1, c].Value).Contains));
                int abarrotes = Enumerable.Range(2, hoja.Dimension.Rows - 1).Single(r => Equals(hoja.Cells[r, 1].Value, "Abarrotes"));
                Assert.Equal(150d, hoja.Cells[abarrotes, marzo].Value);
                Assert.Equal(170d, hoja.Cells[hoja.Dimension.Rows, marzo].Value);
            }
            finally { File.Delete(xlsx); }
        }

        // Doble clic en una celda de ventas cruzadas abre el detalle con las partidas que la forman
        [Fact]
        public void VentasCruzadasDetalleDeCeldaMuestraSusPartidas()
        {
            using var frm = Mostrar(new FrmVentasCruzadas());
            Llamar(frm, "Mostrar", VentasCruzadas(), false);
            var tabla = Campo<PivotGridControl>(frm, "pivot").Controls.OfType<DataGridView>().Single();
            int marzo = tabla.Columns.Cast<DataGridViewColumn>().Single(c => c.HeaderText.Contains("Marzo") && c.HeaderText.Contains("Importe")).Index;
            int abarrotes = tabla.Rows.Cast<DataGridViewRow>().Single(r => Equals(r.Cells[0].Value, "Abarrotes")).Index;
            int partidas = -1;
            var reloj = new System.Windows.Forms.Timer { Interval = 50 };
            reloj.Tick += (_, _) =>
            {
                var detalle = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Controls.OfType<GridControl>().Any());
                if (detalle == null) return;
                partidas = ((GridView)detalle.Controls.OfType<GridControl>().Single().MainView).RowCount;
                detalle.Close();
            };
            reloj.Start();
            try
            {
                Assert.Empty(Avisos(() => typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(tabla, new object[] { new DataGridViewCellEventArgs(marzo, abarrotes) })));
            }
            finally { reloj.Stop(); reloj.Dispose(); }
            Assert.Equal(2, partidas);
        }

        // Job: ADM-14 Article images (ArticulosImagenesFrm): sin el permiso de costos el detalle no muestra el costo
        [Fact]
        public void ImagenesDeArticulosSinPermisoDeCostosNoMuestranElCosto()
        {
            // Un usuario sin FUNC_INV_COSTOS (su caché de permisos, como la dejaría la base).
            var antes = Program.UsuarioActual;
            Program.UsuarioActual = new UsuarioActual { IdUsuario = 903, Usuario = "mostrador" };
            var cache = (System.Collections.IDictionary)typeof(IxriZo.Security.RoleGuard)
                .GetField("_cachePorUsuario", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            cache[903] = new HashSet<string>();
            try
            {
                using var frm = new IxriZo.Consultas.Articulos.ArticulosImagenesFrm();
                var dt = new DataTable();
                dt.Columns.Add("IdArticulo", typeof(int));
                foreach (var c in new[] { "Clave", "Nombre" }) dt.Columns.Add(c, typeof(string));
                foreach (var c in new[] { "PrecioVenta", "Costo" }) dt.Columns.Add(c, typeof(decimal));
                dt.Rows.Add(3, "A3", "Azúcar", 25m, 18.5m);
                Campo<GridControl>(frm, "gridArticulos").DataSource = dt;
                Campo<GridView>(frm, "viewArticulos").PopulateColumns();
                Avisos(() => Llamar(frm, "ActualizarDetalle"));

                Assert.Equal("Azúcar", Campo<LabelControl>(frm, "lblNombreValor").Text);
                Assert.Equal("", Campo<LabelControl>(frm, "lblCostoValor").Text);
            }
            finally
            {
                IxriZo.Security.RoleGuard.InvalidarCache();
                Program.UsuarioActual = antes;
            }
        }

        // Job: POS-25 Purchase orders (OrdenesCompraFrm): una orden recibida no se cancela aunque su estatus venga en mayúsculas
        [Fact]
        public void OrdenRecibidaNoSeCancelaConEstatusEnMayusculas()
        {
            using var frm = new IxriZo.Consultas.Compras.OrdenesCompraFrm();
            var dt = new DataTable();
            dt.Columns.Add("IdOrdenCompra", typeof(int));
            dt.Columns.Add("Folio", typeof(string));
            dt.Columns.Add("Estatus", typeof(string));
            dt.Rows.Add(12, "OC-12", "RECIBIDA");
            Campo<GridControl>(frm, "gridOrdenes").DataSource = dt;
            Campo<GridView>(frm, "viewOrdenes").PopulateColumns();

            var avisos = Avisos(() => Llamar(frm, "AnularOrden"));
            Assert.Equal(new[] { "Cancelar Orden: No se puede cancelar una orden ya recibida." }, avisos);
        }

        // Job: ADM-37 Design custom views (FrmEncabezadosPantallas): si no se leen las columnas de otra pantalla,
        // las de la anterior ya no quedan para guardarse con la clave nueva
        [Fact]
        public void EncabezadosSinColumnasLeidasNoConservanLasDeOtraPantalla()
        {
            using var frm = new FrmEncabezadosPantallas();
            var columnas = Campo<System.Collections.IList>(frm, "_columnas");
            columnas.Add(Activator.CreateInstance(columnas.GetType().GetGenericArguments()[0], true));
            Campo<GridControl>(frm, "gridColumnas").DataSource = columnas;
            Poner(frm, "_clave", "OtraPantalla");

            // Sin base la lectura de las columnas de la otra pantalla falla.
            var avisos = Avisos(() => Llamar(frm, "CargarDetalle"));

            Assert.NotEmpty(avisos);
            Assert.Empty(Campo<System.Collections.IList>(frm, "_columnas"));
            Assert.Null(Campo<GridControl>(frm, "gridColumnas").DataSource);
        }

        // Job: ADM-26 Profitability (EstadisticaUtilVentasFrm): sin costo en la base la venta no se presenta como utilidad
        [Fact]
        public void UtilidadSinCostoNoSePresentaComoUtilidad()
        {
            using var frm = new EstadisticaUtilVentasFrm();
            var dt = new DataTable();
            foreach (var c in new[] { "VentaNeta", "Costo", "Utilidad" }) dt.Columns.Add(c, typeof(decimal));
            dt.Rows.Add(1000m, 0m, 1000m);
            Poner(frm, "_hayCosto", false);

            Avisos(() => Llamar(frm, "ActualizarUtilidadNeta", dt, Hoy.AddDays(-14), Hoy));

            Assert.Equal("Utilidad bruta: no disponible (sin costo)   ·   Utilidad NETA: no disponible",
                Campo<LabelControl>(frm, "_lblCierre").Text);
        }
    }
}
