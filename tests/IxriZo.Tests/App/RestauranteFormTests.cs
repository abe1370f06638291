using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Restaurante;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Restaurante: comanda, domicilio, cocina, plano, carta, reservaciones, mermas, comisiones.</summary>
    public class RestauranteFormTests
    {
        // Job: RST-01 Serve a table (corregir una partida pide motivo)
        [Fact]
        public void CorregirPartidaPideMotivo()
        {
            using var frm = new FrmCorregirPartida(2m, 45.5m);
            Assert.Equal(new[] { "Motivo: Escriba el motivo de la corrección." },
                Avisos(() => Llamar(frm, "btnGuardar_Click", null, EventArgs.Empty)));
            Assert.Equal(DialogResult.None, frm.DialogResult);

            Campo<MemoEdit>(frm, "txtMotivo").Text = "Se capturó doble";
            Assert.Empty(Avisos(() => Llamar(frm, "btnGuardar_Click", null, EventArgs.Empty)));
            Assert.Equal(DialogResult.OK, frm.DialogResult);
        }

        // Job: RST-02 Charge a comanda (cuentas por cobrar de la caja)
        [Fact]
        public void CuentaCerradaSinCobrarNoSeCobra()
        {
            using var frm = new FrmPagosCaja();
            Assert.Equal(new[] { ": Seleccione una cuenta para cobrar." }, Avisos(() => Llamar(frm, "CobrarSeleccionada")));

            var cuentas = new DataTable();
            cuentas.Columns.Add("IdComanda", typeof(int));
            cuentas.Columns.Add("Status", typeof(int));
            cuentas.Columns.Add("Mesero", typeof(string));
            cuentas.Rows.Add(31, 5, "Luis");
            Campo<DevExpress.XtraGrid.GridControl>(frm, "_grid").DataSource = cuentas;
            Campo<DevExpress.XtraGrid.Views.Grid.GridView>(frm, "_view").FocusedRowHandle = 0;
            var aviso = Assert.Single(Avisos(() => Llamar(frm, "CobrarSeleccionada")));
            Assert.StartsWith("Cuenta cerrada: Esta cuenta está CERRADA sin cobrar.", aviso);
        }

        // Job: RST-03 Takeaway, delivery and delivery-platform orders (domicilio)
        [Fact]
        public void DomicilioSinDireccionNoSeAcepta()
        {
            using var frm = new FrmCapturaDomicilio();
            Campo<TextEdit>(frm, "_txtCliente").Text = "Ana";
            Assert.Equal(new[] { "Domicilio: Capture la dirección de entrega." },
                Avisos(() => Llamar(frm, "btnOk_Click", null, EventArgs.Empty)));
        }

        // Job: RST-04 Kitchen display (KDS): un kit se ve como un solo renglón con su desglose
        [Fact]
        public void CocinaJuntaLosComponentesDeUnKit()
        {
            var dt = new DataTable();
            dt.Columns.Add("IdDetalleComanda", typeof(int));
            dt.Columns.Add("KitRef", typeof(string));
            dt.Columns.Add("KitCantidad", typeof(decimal));
            dt.Columns.Add("Articulo", typeof(string));
            dt.Columns.Add("Cantidad", typeof(decimal));
            dt.Columns.Add("Notas", typeof(string));
            dt.Rows.Add(9, "Combo Clásico", 2m, "Hamburguesa", 2m, "sin cebolla");
            dt.Rows.Add(9, "Combo Clásico", 2m, "Papas", 4m, "");
            dt.Rows.Add(10, "", DBNull.Value, "Café", 1m, "");

            typeof(FrmKDS).GetMethod("ColapsarKits", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(null, new object[] { dt, null });

            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal("Combo Clásico", dt.Rows[0]["Articulo"]);
            Assert.Equal(2m, dt.Rows[0]["Cantidad"]);
            Assert.Equal("Hamburguesa, 2 Papas · sin cebolla", dt.Rows[0]["Notas"]);
            Assert.Equal("Café", dt.Rows[1]["Articulo"]);
        }

        // Job: RST-05 Waiter cut and tip sharing (reparto de la propina del corte)
        [Fact]
        public void RepartoDePropinaPorPuestoEntreLosPresentes()
        {
            using var frm = new FrmRepartoPropinas(7, 300m);
            var emp = Campo<DataTable>(frm, "_dtEmp");
            emp.Columns.Add("IdUsuario", typeof(int));
            emp.Columns.Add("Nombre", typeof(string));
            emp.Columns.Add("IdPuesto", typeof(int));
            emp.Columns.Add("Presente", typeof(bool));
            emp.Rows.Add(1, "Ana", 1, false);
            emp.Rows.Add(2, "Luis", 1, false);
            emp.Rows.Add(3, "Rosa", 2, false);
            var reglas = Campo<DataTable>(frm, "_dtReglas");
            reglas.Columns.Add("IdPuesto", typeof(int));
            reglas.Columns.Add("Porcentaje", typeof(decimal));

            Assert.Equal(new[] { "Reparto de propinas: Marque al menos un empleado presente en el corte." },
                Avisos(() => Llamar(frm, "Confirmar")));

            // Por puesto (lo que la pantalla propone): 60 % a meseros (puesto 1), 40 % a cocina (puesto 2).
            reglas.Rows.Add(1, 60m);
            reglas.Rows.Add(2, 40m);
            foreach (DataRow r in emp.Rows) r["Presente"] = true;
            Llamar(frm, "ActualizarPreview");
            var vista = Campo<DataTable>(frm, "_dtPreview");
            Assert.Equal(3, vista.Rows.Count);
            foreach (DataRow r in vista.Rows)
                Assert.Equal((string)r["Empleado"] == "Rosa" ? 120m : 90m, (decimal)r["Importe"]);
        }

        // Job: RST-06 Set up the floor (zonas)
        [Fact]
        public void ZonaSinNombreNoSeGuarda()
        {
            using var frm = Nueva("FrmEditarZona", (int?)null);
            Assert.Equal(new[] { "Nueva Zona: El nombre de la zona es obligatorio." },
                Avisos(() => Llamar(frm, "btnGuardar_Click", null, EventArgs.Empty)));
        }

        // Job: RST-07 Set up the menu (modificadores)
        [Fact]
        public void ModificadorSinNombreNoSeGuarda()
        {
            using var frm = Nueva("FrmEditarModificador", (int?)null);
            var aviso = Assert.Single(Avisos(() => Llamar(frm, "btnGuardar_Click", null, EventArgs.Empty)));
            Assert.EndsWith("Nombre obligatorio.", aviso);
        }

        // Job: RST-08 Reservations and hotel rooms/stays
        [Fact]
        public void ReservacionSinMesaOSinClienteNoSeGuarda()
        {
            using var frm = Nueva("FrmEditarReservacion", (int?)null);
            Assert.Equal(new[] { "Nueva Reservación: Seleccione una mesa." },
                Avisos(() => Llamar(frm, "btnGuardar_Click", null, EventArgs.Empty)));
            Campo<LookUpEdit>(frm, "lueMesa").EditValue = 4;
            Assert.Equal(new[] { "Nueva Reservación: Nombre del cliente obligatorio." },
                Avisos(() => Llamar(frm, "btnGuardar_Click", null, EventArgs.Empty)));
        }

        // Job: RST-09 Customer wallets (monedero): una recarga pide un importe mayor que cero
        [Fact]
        public void RecargaDeMonederoRechazaImporteQueNoEsDinero()
        {
            using var frm = new FrmMonederoMovimiento(5);
            // Primero teclea «abc»; al volver a preguntar, cancela.
            var avisos = Contestando(new[] { "abc", null }, () => Llamar(frm, "btnRecargar_Click", null, EventArgs.Empty));
            Assert.Equal(new[] { "Recargar monedero: «abc» no es un importe válido mayor que cero." }, avisos);
        }

        // Job: RST-09 Customer wallets (monedero): con coma decimal en la estación, «12.50» sigue siendo 12.50
        [Fact]
        public void ImporteDelMonederoConPuntoEnEstacionConComaDecimal()
        {
            var antes = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-ES");
            try
            {
                using var frm = new FrmMonederoMovimiento(5);
                object importe = null;
                Contestando(new[] { "12.50" }, () => importe = Llamar(frm, "PedirImporte", null, "Recargar monedero", false));
                Assert.Equal(12.50m, importe);
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = antes; }
        }

        // Job: plano de mesas: una mesa arrastrada y soltada sobre sí misma (Click llega antes que MouseUp)
        // no pierde su nueva posición: se guarda o queda pendiente
        [Fact]
        public void MesaArrastradaNoPierdeSuPosicionPorElClic()
        {
            MapaMesasEditorFrm frm = null;
            Avisos(() => frm = Mostrar(new MapaMesasEditorFrm()));   // sin base, la carga avisa y sigue
            using var cerrar = frm;
            var lienzo = Campo<Panel>(frm, "pnlLienzo");
            var mesa = new MesaShape { IdMesa = 7, Numero = "7", Location = new System.Drawing.Point(0, 0), Size = new System.Drawing.Size(60, 60) };
            lienzo.Controls.Add(mesa);
            Application.DoEvents();

            Llamar(frm, "Shape_MouseDown", mesa, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            Cursor.Position = lienzo.PointToScreen(new System.Drawing.Point(125, 85));
            Llamar(frm, "pnlLienzo_MouseMove", mesa, new MouseEventArgs(MouseButtons.Left, 0, 5, 5, 0));
            Assert.Equal(new System.Drawing.Point(120, 80), mesa.Location);

            // WinForms levanta Click y después MouseUp al soltar sobre la misma mesa.
            Avisos(() =>
            {
                Llamar(frm, "Shape_Click", mesa, EventArgs.Empty);
                Llamar(frm, "pnlLienzo_MouseUp", mesa, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            });
            // Sin base la posición no se graba, pero queda pendiente en lugar de perderse.
            Assert.StartsWith("⚠ 1 posición(es) sin guardar", Campo<LabelControl>(frm, "lblPie").Text);
        }

        // Job: RST-10 Record kitchen waste
        [Fact]
        public void MermaPideArticuloYCantidadPositiva()
        {
            using var frm = new FrmRegistrarMerma();
            Assert.Equal(new[] { "Registrar merma: Seleccione un artículo primero." },
                Avisos(() => Llamar(frm, "btnGuardar_Click", null, EventArgs.Empty)));
            Poner(frm, "_idArticulo", 5);
            Campo<SpinEdit>(frm, "_spnCantidad").EditValue = -1m;
            Assert.Equal(new[] { "Registrar merma: La cantidad debe ser mayor a cero." },
                Avisos(() => Llamar(frm, "btnGuardar_Click", null, EventArgs.Empty)));
        }

        // Job: RST-11 Self-service ordering kiosk (el cliente no cierra el kiosko)
        [Fact]
        public void KioskoNoSeCierraPorElUsuarioSinAutorizacion()
        {
            using var frm = new FrmKiosko();
            var delUsuario = new FormClosingEventArgs(CloseReason.UserClosing, false);
            Llamar(frm, "OnFormClosing", delUsuario);
            Assert.True(delUsuario.Cancel);

            var deLaAplicacion = new FormClosingEventArgs(CloseReason.ApplicationExitCall, false);
            Llamar(frm, "OnFormClosing", deLaAplicacion);
            Assert.False(deLaAplicacion.Cancel);
        }

        // Job: ADM-02 Sales commissions (reglas)
        [Fact]
        public void ReglaDeComisionConVigenciaAlRevesNoSeGuarda()
        {
            using var frm = Nueva("FrmComisionReglaEdicion", (int?)null);
            Campo<TextEdit>(frm, "_txtNombre").Text = "Meseros de noche";
            Campo<DateEdit>(frm, "_dtDesde").EditValue = new DateTime(2026, 3, 10);
            Campo<DateEdit>(frm, "_dtHasta").EditValue = new DateTime(2026, 3, 1);
            Assert.Equal(new[] { "Vigencia inválida: La fecha 'desde' es posterior a 'hasta': la tarifa nunca aplicaría." },
                Avisos(() => Llamar(frm, "btnOk_Click", null, EventArgs.Empty)));
        }

        // Job: ADM-44 Dish availability and touch menu per till (imagen de un botón del menú táctil)
        [Fact]
        public void MenuTactilPoneImagenSoloAGruposYConRenglonElegido()
        {
            using var frm = new FrmMenuTouchCaja();
            var tabs = Campo<DevExpress.XtraTab.XtraTabControl>(frm, "_tabs");
            tabs.SelectedTabPage = Campo<DevExpress.XtraTab.XtraTabPage>(frm, "_pgArt");
            var aviso = Assert.Single(Avisos(() => Llamar(frm, "PonerImagen", false)));
            Assert.StartsWith("Menú táctil por caja: La imagen se pone a los botones de categoría, familia o subfamilia", aviso);

            tabs.SelectedTabPage = Campo<DevExpress.XtraTab.XtraTabPage>(frm, "_pgCat");
            Assert.Equal(new[] { "Menú táctil por caja: Elija primero el renglón al que se le pone la imagen." },
                Avisos(() => Llamar(frm, "PonerImagen", false)));
        }

        // Job: ADM-45 Restaurant reports (imprimir el reporte del mesero pide consultarlo antes)
        [Fact]
        public void ReporteDelMeseroSeImprimeSoloTrasConsultarlo()
        {
            using var frm = new ReportesRestauranteFrm();
            var aviso = Assert.Single(Avisos(() => Llamar(frm, "BtnImprimirMesero_Click", null, EventArgs.Empty)));
            Assert.Equal("Reporte del mesero: Primero consulte «Ventas por mesero» y elija el mesero (o varios) en la lista.", aviso);
        }

        // Job: ADM-45 Restaurant reports (la comisión del reporte del mesero: sus ventas van como parámetros)
        [Fact]
        public void ComisionDelMeseroLlevaLasVentasComoParametros()
        {
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand();
            var sql = ReporteMeseroSql.Comision(cmd, new List<int> { 4711, 4712, 4711 });

            Assert.Contains("IdDocumento IN (@v0,@v1)", sql);
            Assert.DoesNotContain("471", sql);
            Assert.Equal(new object[] { 4711, 4712 }, cmd.Parameters.Cast<Microsoft.Data.SqlClient.SqlParameter>().Select(p => p.Value));
        }

        // Job: ADM-44 Touch menu per till (la caja de la estación va como parámetro del menú táctil)
        [Fact]
        public void MenuTactilLlevaLaCajaComoParametro()
        {
            // La caja 4711 ya resuelta y su tabla ArticulosCaja vista, lo que se leería de la base.
            var privado = BindingFlags.Static | BindingFlags.NonPublic;
            typeof(IxriZo.Configuracion.ContextoCaja).GetField("_actual", privado).SetValue(null,
                new IxriZo.Core.Configuracion.ResultadoContextoCaja(IxriZo.Core.Configuracion.EstadoCaja.Usable, 4711, 1, 1, ""));
            typeof(IxriZo.Configuracion.ContextoCaja).GetField("_vence", privado).SetValue(null, long.MaxValue);
            var esquema = (System.Collections.Concurrent.ConcurrentDictionary<string, bool>)typeof(MenuTouchCajaConfig).GetField("_esquema", privado).GetValue(null);
            esquema["ArticulosCaja."] = true;
            try
            {
                var cfg = MenuTouchCajaConfig.ParaArticulos("a", "a.ColorBoton");
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(MenuTouchSql.Articulos(false, "", "", "", cfg, "a.PrecioVenta"));
                cfg.AgregarParametros(cmd);

                Assert.Contains("mtc.IdCaja = @IdCajaMenu", cmd.CommandText);
                Assert.DoesNotContain("471", cmd.CommandText);
                Assert.Equal(4711, cmd.Parameters["@IdCajaMenu"].Value);
            }
            finally
            {
                MenuTouchCajaConfig.Invalidar();
                IxriZo.Configuracion.ContextoCaja.Invalidar();
            }
        }

        // Job: RST-02 Charge a comanda (el cierre entrega sus pagos al guardado de la venta, una vez)
        [Fact]
        public void CierreEntregaLosPagosDeLaCuentaAlGuardado()
        {
            using var formas = ConFormasDePago(Forma(1, "Efectivo", f => f.EsEfectivo = true), Forma(4, "Tarjeta", f => f.EsTarjeta = true),
                Forma(7, "Crédito", f => f.CreditoClientes = true));
            using var articulos = ConArticulos((10, 0.16m, false));
            var lineas = new[] { (1, 10, 1m, 100m, 0m, 86.21m, 13.79m, 100m) };

            // 100.00 pagados con 60 en efectivo y 40 con tarjeta, más 10 de propina en la tarjeta.
            var venta = ComandaService.VentaDelCierre(lineas, 12, 1, 5, 3, new List<ComandaService.PagoVenta>
            {
                new() { IdFormaPago = 1, Monto = 60m },
                new() { IdFormaPago = 4, Monto = 40m, Propina = 10m, PropinaPorForma = true, Referencia = "AUT-1" },
            }, null, false);
            Assert.Equal(new[] { "1:60:", "4:40:AUT-1" },
                venta.Pagos.Rows.Cast<DataRow>().Select(r => $"{r["IdFormaPago"]}:{r["Monto"]:0.##}:{r["Autorizacion"]}"));
            Assert.Equal(0m, venta.SaldoPendiente);
            // Con MonederoId (y su código) en la tabla, el guardado consume los pagos con monedero.
            Assert.True(venta.Pagos.Columns.Contains("MonederoId") && venta.Pagos.Columns.Contains("MonederoCodigo"));
            Assert.True(venta.EsEfectivoPorForma[1]);
            Assert.False(venta.EsEfectivoPorForma[4]);

            // 70 en efectivo y 30 a crédito del cliente: queda debiendo 30, no la cuenta entera.
            venta = ComandaService.VentaDelCierre(lineas, 12, 1, 5, 3, new List<ComandaService.PagoVenta>
            {
                new() { IdFormaPago = 1, Monto = 70m },
                new() { IdFormaPago = 7, Monto = 30m },
            }, null, false);
            Assert.Equal(30m, venta.SaldoPendiente);
            Assert.Equal(2, venta.Pagos.Rows.Count);
        }

        // Job: RST-05 Waiter cut and tip sharing (la cuenta cobrada queda cerrada y su mesa libre)
        [Fact]
        public void CuentaCobradaQuedaConHoraDeCierreYLiberaSuMesa()
        {
            var sql = ComandaService.SqlComandaCobrada;
            Assert.Contains("UPDATE dbo.MaestroComandas SET Status = @s, IdVenta = @v, FechaCierre = ", sql);
            Assert.Contains("UPDATE m SET Status = @libre", sql);
            Assert.Contains("WHERE  m.IdMesa = cm.IdMesa OR m.IdGrupoMesa = cm.IdGrupoMesa", sql);
        }

        // Job: RST-05 Waiter cut and tip sharing (la venta de la cuenta lleva su comanda, que leen los cortes)
        [Fact]
        public void CuentaCobradaDejaSuComandaEnLaVenta()
            => Assert.Contains("UPDATE dbo.Ventas SET IdComanda = @c WHERE IdVenta = @v;", ComandaService.SqlComandaCobrada);

        // Job: RST-02 Charge a comanda (cada platillo con su tasa de IVA)
        [Fact]
        public void CierreLlevaLaTasaDeIvaDeCadaPlatillo()
        {
            using var formas = ConFormasDePago(Forma(1, "Efectivo", f => f.EsEfectivo = true));
            using var articulos = ConArticulos((10, 0.16m, false), (11, 0.16m, true));
            var venta = ComandaService.VentaDelCierre(new[]
            {
                (1, 10, 1m, 116m, 0m, 100m, 16m, 116m),
                (2, 11, 2m, 25m, 0m, 50m, 0m, 50m),
            }, 12, 1, 5, 3, null, null, false);
            Assert.Equal(new[] { 0.16m, 0m }, venta.PorRenglon.Select(r => r.TasaIva));
            Assert.Equal(new[] { 0.16m, 0m }, venta.Detalle.Rows.Cast<DataRow>().Select(r => (decimal)r["TasaIvaLinea"]));
        }

        // Job: RST-01 Serve a table (al cerrar la comanda, el mesero deja de ser quien actúa)
        [Fact]
        public void ComandaCerradaSueltaAlMeseroQueActuaba()
        {
            var mesero = new UsuarioActual { IdUsuario = 9, Usuario = "luis" };
            try
            {
                var frm = new FrmComanda(0, 12, "Para llevar") { MeseroIdentificado = new IdentidadMesero.Mesero(4, "Luis", 9, mesero) };
                Avisos(() => Mostrar(frm));
                Assert.Same(mesero, IxriZo.Security.RoleGuard.Actor);
                frm.Close();
                frm.Dispose();
                Assert.Null(IxriZo.Security.RoleGuard.Actor);
            }
            finally { IxriZo.Security.RoleGuard.LimpiarActor(); }
        }

        // Job: RST-01 Serve a table (una cuenta con dueño no se retoma sin su mesero o un supervisor)
        [Fact]
        public void CuentaDeOtroMeseroPideAutorizacionParaRetomarla()
        {
            var frm = new FrmComanda(0, 12, "Para llevar");
            Poner(frm, "_idMesero", 4);
            Poner(frm, "_nombreMesero", "Luis");
            var pedidos = new List<string>();
            using (var reloj = new System.Windows.Forms.Timer { Interval = 50 })
            {
                // Quien abre no se identifica: cada ventana que se le ponga enfrente se cierra.
                reloj.Tick += (_, _) =>
                {
                    foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        pedidos.Add(f.Text);
                        f.Close();
                    }
                };
                reloj.Start();
                frm.Show();
                for (int i = 0; i < 20 && !frm.IsDisposed; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            }
            Assert.Equal(new[] { "Autorización del supervisor" }, pedidos);
            Assert.True(frm.IsDisposed);
        }

        // Job: RST-01 Serve a table (la comanda lee sus casillas: notas por partida y comensales)
        [Fact]
        public void ComandaAplicaLasCasillasDeNotasYComensales()
        {
            // REST_PEDIR_CANTIDAD guardada en TRUE (en la caché de la configuración, con su tabla ya revisada).
            var (tienda, caja) = IxriZo.Configuracion.ConfigService.ContextoScope();
            object Cache(string nombre) => typeof(IxriZo.Configuracion.ConfigService).GetField(nombre, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var esquema = (System.Collections.Concurrent.ConcurrentDictionary<string, bool>)Cache("_esquemaListo");
            bool revisada = !esquema.TryAdd(IxriZo.Sincronizacion.ConexionRouter.CadenaActiva(), true);
            ((System.Collections.Concurrent.ConcurrentDictionary<string, (string, long)>)Cache("_cache"))[$"{IxriZo.Sincronizacion.ConexionRouter.CadenaActiva()}|REST_PEDIR_CANTIDAD|{tienda}|{caja}"] = ("TRUE", long.MaxValue);
            try
            {
                using var frm = new FrmComanda(0, 12, "Para llevar") { MeseroIdentificado = new IdentidadMesero.Mesero(4, "Luis", null) };
                Avisos(() => Mostrar(frm));
                // Sin valor guardado valen lo que propone la configuración: preguntar notas y agregar comensales.
                Assert.True(Campo<bool>(frm, "_pedirNotas"));
                Assert.True(Campo<bool>(frm, "_agregaComensales"));
                Assert.True(Campo<bool>(frm, "_pedirCantidad"));
                frm.Close();
            }
            finally
            {
                IxriZo.Configuracion.ConfigService.InvalidarCache();
                if (!revisada) esquema.TryRemove(IxriZo.Sincronizacion.ConexionRouter.CadenaActiva(), out _);
            }
        }

        // Job: RST-02 Charge a comanda (un cargo de la terminal que sale del cobro se reversa)
        [Fact]
        public void CargoDeTerminalQueSaleDelCobroSeReversa()
        {
            var archivo = System.IO.Path.GetTempFileName();
            IxriZo.Bancario.ReversosPendientes.RutaDePrueba = archivo;
            try
            {
                var frm = Mostrar(new FrmCobroComanda(100m));
                // Dos pagos que la terminal ya aprobó (órdenes T-1 y T-2), como los deja AgregarPago.
                var pagos = Campo<List<(int, string, decimal, string, decimal)>>(frm, "_pagos");
                pagos.Add((4, "Tarjeta", 60m, "A1", 0m));
                pagos.Add((4, "Tarjeta", 40m, "A2", 0m));
                Campo<List<string>>(frm, "_ordenDePago").AddRange(new[] { "T-1", "T-2" });
                Campo<List<string>>(frm, "_ordenesTerminal").AddRange(new[] { "T-1", "T-2" });
                Llamar(frm, "Refrescar");

                // Se quita el segundo: su cargo se reversa (aquí no hay terminal: queda pendiente y se avisa).
                Campo<ListBoxControl>(frm, "lstPagos").SelectedIndex = 1;
                var aviso = Assert.Single(Avisos(() => Campo<SimpleButton>(frm, "btnQuitar").PerformClick()));
                Assert.Contains("T-2", aviso);
                Assert.Equal(new[] { "T-1" }, frm.OrdenesTerminalAprobadas);

                // Se cierra sin cobrar: el cargo que quedaba también se reversa.
                Avisos(() => frm.Close());
                Assert.Equal(new[] { "T-2", "T-1" }, IxriZo.Bancario.ReversosPendientes.Listar().Select(p => p.OrderId));
                frm.Dispose();
            }
            finally
            {
                IxriZo.Bancario.ReversosPendientes.RutaDePrueba = null;
                System.IO.File.Delete(archivo);
            }
        }

        // Job: RST-07 Set up the menu (un modificador ya creado se edita y se asigna desde el salón)
        [Fact]
        public void SalonOfreceEditarYAsignarModificadores()
        {
            var pantallas = ((Array)typeof(FrmMesas).GetField("Configuraciones", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))
                .Cast<object>().Select(t => (string)t.GetType().GetField("Item1").GetValue(t)).ToList();
            Assert.Contains("Editar modificador", pantallas);
            Assert.Contains("Modificador a artículos", pantallas);
            Assert.Contains("Modificador a categorías", pantallas);
        }

        // Job: RST-07 Set up the menu (sin la lista leída, guardar borraría todas las asignaciones)
        [Fact]
        public void ModificadorAArticulosSinListaLeidaNoSeGuarda()
        {
            using var frm = Nueva("FrmAsignarModificadorArticulos", 7);
            var aviso = Assert.Single(Avisos(() => Llamar(frm, "Cargar")));
            Assert.StartsWith("Error: No se pudieron cargar los artículos:", aviso);
            Assert.False(Campo<SimpleButton>(frm, "btnGuardar").Enabled);
        }

        // Job: RST-07 Set up the menu (sin la lista leída, guardar borraría todas las asignaciones)
        [Fact]
        public void ModificadorACategoriasSinListaLeidaSeCierra()
        {
            using var frm = Nueva("FrmAsignarModificadorCategorias", 7);
            Assert.Single(Avisos(() => Llamar(frm, "Cargar")));
            Assert.True(frm.IsDisposed);
        }

        /// <summary>Una forma de pago del catálogo.</summary>
        internal static IxriZo.Cajas.FormasPagoFlags.Flags Forma(int id, string nombre, Action<IxriZo.Cajas.FormasPagoFlags.Flags> casillas)
        {
            var f = new IxriZo.Cajas.FormasPagoFlags.Flags { Id = id, Nombre = nombre };
            casillas(f);
            return f;
        }

        /// <summary>El catálogo de formas de pago (lo que se leería de la base) hasta el Dispose.</summary>
        internal static IDisposable ConFormasDePago(params IxriZo.Cajas.FormasPagoFlags.Flags[] formas)
        {
            typeof(IxriZo.Cajas.FormasPagoFlags).GetField("_cache", BindingFlags.Static | BindingFlags.NonPublic)
                .SetValue(null, formas.ToList());
            return new Deshacer(IxriZo.Cajas.FormasPagoFlags.Invalidar);
        }

        /// <summary>Artículos en la caché (id, tasa de IVA del esquema, exento) hasta el Dispose.</summary>
        private static IDisposable ConArticulos(params (int Id, decimal Tasa, bool Exento)[] articulos)
        {
            var cache = (System.Collections.IDictionary)typeof(IxriZo.Articulos.ArticuloCache)
                .GetField("_cache", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var entrada = typeof(IxriZo.Articulos.ArticuloCache).GetNestedType("Entrada", BindingFlags.NonPublic);
            foreach (var a in articulos)
            {
                var e = Activator.CreateInstance(entrada, true);
                entrada.GetField("Snap").SetValue(e, new IxriZo.Articulos.ArticuloSnapshot { IdArticulo = a.Id, TasaIvaEsquema = a.Tasa, Exento = a.Exento });
                entrada.GetField("ValidadoTicks").SetValue(e, DateTime.UtcNow.Ticks);
                cache[a.Id] = e;
            }
            return new Deshacer(() => { foreach (var a in articulos) cache.Remove(a.Id); });
        }

        private sealed class Deshacer : IDisposable
        {
            private readonly Action _accion;
            public Deshacer(Action accion) => _accion = accion;
            public void Dispose() => _accion();
        }

        /// <summary>
        /// Como Ventanas.Avisos, pero a cada cuadro que pide un dato (XtraInputBox) le da la siguiente
        /// respuesta (null = Cancelar). Devuelve los cuadros de mensaje como «título: texto».
        /// </summary>
        private static List<string> Contestando(IEnumerable<string> respuestas, Action accion)
        {
            var cola = new Queue<string>(respuestas);
            var vistos = new List<string>();
            using var reloj = new System.Windows.Forms.Timer { Interval = 50 };
            reloj.Tick += (_, _) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    var dato = f.Controls.OfType<TextEdit>().FirstOrDefault();
                    if (dato != null && f.GetType() == typeof(Form))
                    {
                        var r = cola.Count > 0 ? cola.Dequeue() : null;
                        if (r != null) dato.EditValue = r;
                        f.DialogResult = r != null ? DialogResult.OK : DialogResult.Cancel;
                    }
                    else if (Ventanas.EsCuadroDeMensaje(f))
                    {
                        vistos.Add(f.Text + ": " + Ventanas.TextoDe(f));
                        f.Close();
                    }
                }
            };
            reloj.Start();
            accion();
            return vistos;
        }

        /// <summary>Una ventana interna de IxriZo, por su nombre.</summary>
        private static Form Nueva(string clase, params object[] args) =>
            (Form)Activator.CreateInstance(typeof(FrmKDS).Assembly.GetType("IxriZo.Restaurante." + clase, true),
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
    }
}
