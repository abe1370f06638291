using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using IxriZo;
using IxriZo.Consultas;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Ventas;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Ventas: punto de venta, cotizaciones, pedidos y tickets (sin base de datos).</summary>
    public class VentasFormTests
    {
        // Job: POS-08 Create and follow up quotations
        [Fact]
        public void CotizacionesPidenSeleccionParaEliminar()
        {
            using var frm = new BuscarCotizacionFrm();
            Avisos(() => Mostrar(frm));
            var avisos = Avisos(() => Llamar(frm, "EliminarCotizacionSeleccionada"));
            Assert.Equal(new[] { "Aviso: Seleccione una cotización." }, avisos);
        }

        // Job: POS-08 Create and follow up quotations: «Editar» abre la cotización elegida, con el permiso de cotizar, y F3 la consulta
        [Fact]
        public void CotizacionAbiertaDesdeLaConsultaCargaLaElegida()
        {
            // Un cajero que sólo puede cotizar (su caché de permisos, como la dejaría la base).
            var antes = Program.UsuarioActual;
            Program.UsuarioActual = new UsuarioActual { IdUsuario = 901, Usuario = "cotiza" };
            var cache = (IDictionary)typeof(RoleGuard).GetField("_cachePorUsuario", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            cache[901] = new HashSet<string> { "FUNC_VENTA_COTIZACION" };
            try
            {
                // Sin base la carga de la ventana falla después de revisar el permiso: se corren sus pasos sin mostrarla.
                using var frm = new FrmCotizacion(ModoCapturaConsulta.Editar, 7);
                var alCargar = Avisos(() => Record.Exception(() => Llamar(frm, "VentasFrm_Load", frm, EventArgs.Empty)));
                Avisos(() => Llamar(frm, "OnShown", EventArgs.Empty));
                var conF3 = Avisos(() => Campo<BarButtonItem>(frm, "bbF3Reimpresiones").PerformClick());

                Assert.DoesNotContain("FrmSupervisorAuth", alCargar);
                Assert.Equal((7, "COTIZACION"), (Campo<int?>(frm, "_documentoOrigenId"), Campo<string>(frm, "_tipoDocumentoOrigen")));
                Assert.Contains("FrmConsultaCotizaciones", conF3);
            }
            finally
            {
                RoleGuard.InvalidarCache();
                Program.UsuarioActual = antes;
            }
        }

        // Job: POS-09 Create customer orders: «Editar» en la consulta abre el pedido elegido
        [Fact]
        public void PedidoAbiertoDesdeLaConsultaCargaElElegido()
        {
            using var admin = ComoAdministrador();
            using var frm = new FrmPedido(ModoCapturaConsulta.Editar, 7);
            // Sin base la ventana no carga: se corre lo que hace al mostrarse.
            var avisos = Avisos(() => Llamar(frm, "OnShown", EventArgs.Empty));
            // Sin base el pedido 7 no trae partidas, y así lo dice al cargarlo.
            Assert.Contains("Pedido: Ese pedido no tiene partidas que cobrar.", avisos);
        }

        // Job: POS-09 Create customer orders: el pedido se abre con el permiso de pedidos, no con el de la venta
        [Fact]
        public void PedidoPideElPermisoDePedidos()
        {
            // Un usuario que sólo puede levantar pedidos (su caché de permisos, como la dejaría la base).
            var antes = Program.UsuarioActual;
            Program.UsuarioActual = new UsuarioActual { IdUsuario = 902, Usuario = "pedidos" };
            var cache = (IDictionary)typeof(RoleGuard).GetField("_cachePorUsuario", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            cache[902] = new HashSet<string> { "FUNC_VENTA_PEDIDO" };
            try
            {
                using var frm = new FrmPedido();
                var alCargar = Avisos(() => Record.Exception(() => Llamar(frm, "VentasFrm_Load", frm, EventArgs.Empty)));
                Assert.DoesNotContain("FrmSupervisorAuth", alCargar);
            }
            finally
            {
                RoleGuard.InvalidarCache();
                Program.UsuarioActual = antes;
            }
        }

        // Job: POS-28 Removed lines: descartar el ticket anota sus partidas como descartadas, no como quitadas
        [Fact]
        public void TicketDescartadoSeAnotaComoDescartado()
        {
            using var frm = new VentasFrm();
            var detalle = Campo<DataTable>(frm, "dtDetalle");
            var r = detalle.NewRow();
            r["ArticuloId"] = 7;
            r["SKU"] = "CAFE-7";
            r["Descripcion"] = "Café";
            r["Cantidad"] = 2m;
            r["Total"] = 60m;
            detalle.Rows.Add(r);
            var log = Path.Combine(AppLogger.Carpeta, $"{DateTime.Today:yyyy-MM-dd}.log");
            long largo = File.Exists(log) ? new FileInfo(log).Length : 0;

            Llamar(frm, "AnotarTicketDescartado", (int?)null);

            // Sin base el evento no se guarda: el aviso del rastro lo nombra con su acción.
            using var lector = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            lector.BaseStream.Seek(largo, SeekOrigin.Begin);
            Assert.Contains("[VentasFrm.Rastro] DescartarTodas de CAFE-7", lector.ReadToEnd());
        }

        // Job: POS-06 Ring up a sale (scan/search items, weight, quantity, discounts...)
        [Fact]
        public void VentaSumaPartidasConDescuento()
        {
            // Sin caja abierta la ventana se cierra al mostrarse: se prueba sin mostrarla.
            using var frm = new VentasFrm();
            var detalle = Campo<DataTable>(frm, "dtDetalle");
            foreach (var (cantidad, precio, descuento) in new[] { (2m, 50m, 0m), (1m, 30m, 10m) })
            {
                var r = detalle.NewRow();
                r["Cantidad"] = cantidad;
                r["PrecioUnitario"] = precio;
                r["Descuento"] = descuento;
                detalle.Rows.Add(r);
            }
            // Sin configuración de impuestos: (bruto, descuento, IVA, IEPS, total).
            var totales = ((decimal, decimal, decimal, decimal, decimal))Llamar(frm, "CalcularTotalesDocumento");
            Assert.Equal((130m, 10m, 0m, 0m, 120m), totales);
        }

        // Job: POS-07 Charge the sale: sin poder leer qué formas van por terminal, la venta con tarjeta no se graba sin cobrar
        [Fact]
        public void CobroConTarjetaNoSigueSinLeerLasFormasConTerminal()
        {
            using var frm = new VentasFrm();
            var pagos = Campo<DataTable>(frm, "dtPagos");
            var r = pagos.NewRow();
            r["IdFormaPago"] = 4;
            r["FormaPago"] = "Tarjeta";
            r["Monto"] = 250m;
            pagos.Rows.Add(r);

            // Sin base no se sabe si la forma 4 va por terminal: no se sigue a grabar la venta.
            object sigue = null;
            var avisos = Avisos(() => sigue = Llamar(frm, "CobrarTarjetasEnTerminal"));

            Assert.Equal(false, sigue);
            Assert.Contains("Terminal bancaria: No se pudieron leer las formas de pago con terminal.\nLa venta no se grabó. Intente de nuevo.", avisos);
        }

        // Job: POS-07 Charge the sale: con los pagos ordenados por una columna, cambiar la forma de pago o el monto de una fila no toca otra
        [Fact]
        public void FormaPagoCambiadaConPagosOrdenadosVaASuFila()
        {
            using var frm = new VentasFrm();
            var pagos = Campo<DataTable>(frm, "dtPagos");
            foreach (var (id, forma, monto) in new[] { (1, "1 - Efectivo", 100m), (4, "4 - Tarjeta", 50m) })
            {
                var r = pagos.NewRow();
                r["IdFormaPago"] = id;
                r["FormaPago"] = forma;
                r["Monto"] = monto;
                pagos.Rows.Add(r);
            }
            var vista = Campo<DevExpress.XtraGrid.Views.Grid.GridView>(frm, "gridViewPagos");
            // El cajero ordena por monto: la tarjeta (50) queda arriba, y le cambia la forma a vales.
            vista.Columns["Monto"].SortOrder = DevExpress.Data.ColumnSortOrder.Ascending;
            Avisos(() => vista.SetRowCellValue(0, "FormaPago", "2 - Vales"));

            Assert.Equal((1, 2), (Convert.ToInt32(pagos.Rows[0]["IdFormaPago"]), Convert.ToInt32(pagos.Rows[1]["IdFormaPago"])));

            // Con esa misma fila enfocada, el botón de $500 pone el monto en ella.
            vista.FocusedRowHandle = 0;
            Avisos(() => Llamar(frm, "btnDenominacion_Click", Campo<DevExpress.XtraEditors.SimpleButton>(frm, "btn500"), EventArgs.Empty));
            Assert.Equal((100m, 500m), (Convert.ToDecimal(pagos.Rows[0]["Monto"]), Convert.ToDecimal(pagos.Rows[1]["Monto"])));
        }

        // Job: POS-06 Ring up a sale: un descuento tecleado sin derecho a él no le quita a la partida su oferta
        [Fact]
        public void DescuentoSinDerechoConservaLaOferta()
        {
            using var frm = new VentasFrm();
            var detalle = Campo<DataTable>(frm, "dtDetalle");
            var r = detalle.NewRow();
            r["Cantidad"] = 1m;
            r["PrecioUnitario"] = 100m;
            r["OfertaId"] = 3;
            r["DescPropioLinea"] = 10m;
            r["Descuento"] = 10m;
            detalle.Rows.Add(r);
            var vista = Campo<DevExpress.XtraGrid.Views.Grid.GridView>(frm, "gridViewDetalle");
            // El descuento se aplica con BeginInvoke: la ventana necesita su handle.
            Assert.NotEqual(IntPtr.Zero, frm.Handle);

            // Sin base no se permite el descuento por partida: el cajero teclea 25 y no se le autoriza.
            r["Descuento"] = 25m;
            Avisos(() => Llamar(frm, "GridViewDetalle_CellValueChanged", vista,
                new DevExpress.XtraGrid.Views.Base.CellValueChangedEventArgs(vista.GetRowHandle(0), vista.Columns["Descuento"], 25m)));

            Assert.Equal((3, 10m), (Convert.ToInt32(r["OfertaId"]), Convert.ToDecimal(r["Descuento"])));
        }

        // Job: POS-06 Ring up a sale: al teclear «15.5» en el precio de la partida, el punto no le devuelve el de lista
        [Fact]
        public void PrecioTecleadoConPuntoNoVuelveAlDeLista()
        {
            using var frm = new VentasFrm();
            var detalle = Campo<DataTable>(frm, "dtDetalle");
            var r = detalle.NewRow();
            r["ArticuloId"] = 7;
            r["Cantidad"] = 1m;
            r["PrecioUnitario"] = 10m;
            detalle.Rows.Add(r);
            Assert.NotEqual(IntPtr.Zero, frm.Handle);

            // El cajero teclea el precio en el cuadro «Editar partida», letra por letra, y cancela.
            string visto = null;
            var reloj = new System.Windows.Forms.Timer { Interval = 50 };
            reloj.Tick += (_, _) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    if (f.Text == "Editar partida" && visto == null)
                    {
                        var precio = Campo<TextEdit>(frm, "txtPrecioEdit");
                        foreach (var texto in new[] { "1", "15", "15." }) precio.Text = texto;
                        visto = precio.Text;
                    }
                    f.Close();
                }
            };
            reloj.Start();
            try { Llamar(frm, "EditarPartidaSeleccionada"); }
            finally { reloj.Stop(); reloj.Dispose(); }

            Assert.Equal("15.", visto);
        }

        // Job: POS-09 Create customer orders (pedidos) with advance payments
        [Fact]
        public void AnticipoPideFormaDePago()
        {
            using var frm = new FrmAnticipoPedido(1, 1, 1000m);
            var avisos = Avisos(() => Llamar(frm, "BtnRecibir_Click", null, EventArgs.Empty));
            Assert.Equal(new[] { "Anticipo: Elija la forma de pago con la que el cliente entrega el anticipo. " +
                "Sin ella el corte no puede contarlo en su cuenta y el arqueo saldría corto." }, avisos);
        }

        // Job: POS-11 Undo a sale: delete/cancel a saved sale
        [Fact]
        public void VentaCanceladaNoSeEliminaOtraVez()
        {
            using var frm = Mostrar(new EliminarVentaFrm());
            var dt = new DataTable();
            dt.Columns.Add("IdVenta", typeof(int));
            dt.Columns.Add("Estado", typeof(string));
            dt.Rows.Add(7, "Cancelada");
            Campo<GridControl>(frm, "gridControl1").DataSource = dt;
            Application.DoEvents();
            var avisos = Avisos(() => Llamar(frm, "btnEliminar_Click", null, EventArgs.Empty));
            Assert.Equal(new[] { "Aviso: La venta ya está cancelada" }, avisos);
        }

        // Job: POS-12 Find, reprint or resend a ticket / sales note
        [Fact]
        public void TicketPideVentaParaReimprimir()
        {
            using var frm = new BuscarTicketFrm();
            Avisos(() => Mostrar(frm));
            var avisos = Avisos(() => Llamar(frm, "btnReimprimir_Click", null, EventArgs.Empty));
            Assert.Equal(new[] { "Aviso: Seleccione una venta para reimprimir" }, avisos);
        }
        // Job: POS-15 Check an item's price (price checker)
        [Fact]
        public void VerificadorAvisaCodigoNoEncontrado()
        {
            using var frm = Mostrar(new FrmVerificadorPrecios());
            Llamar(frm, "Procesar", "ABC-999");
            Assert.Equal("Producto no encontrado", Campo<LabelControl>(frm, "_lblNombre").Text);
            Assert.Equal("Código: ABC-999", Campo<LabelControl>(frm, "_lblClave").Text);
            Assert.Equal("—", Campo<LabelControl>(frm, "_lblPrecio").Text);
        }
    }
}
