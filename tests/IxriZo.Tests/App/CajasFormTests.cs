using System;
using System.Data;
using System.Linq;
using System.Reflection;
using DevExpress.XtraEditors;
using IxriZo.Bancario;
using IxriZo.Cajas;
using IxriZo.Pagos.NetPay;
using IxriZo.Ventas;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Cajas: apertura, movimientos, terminal, arqueo, corte y traspasos (sin base de datos).</summary>
    public class CajasFormTests
    {

        // Job: POS-01 Open the till (opening float)
        [Fact]
        public void HabilitarCajaRechazaFondoNegativo()
        {
            using var sesion = ComoAdministrador();
            using var frm = new HabilitarCajaFrm();
            Avisos(() => Mostrar(frm));
            Campo<TextEdit>(frm, "txtMontoInicial").Text = "-100";
            var avisos = Avisos(() => Llamar(frm, "btnHabilitar_Click", null, EventArgs.Empty));
            Assert.Equal(new[] { "Aviso: Capture un monto inicial válido." }, avisos);
        }

        // Job: POS-02 Record cash withdrawals, additions and expenses
        [Fact]
        public void MovimientoCajaPideTipoYMonto()
        {
            // Sin caja abierta la ventana se cierra al cargar: se prueba sin mostrarla.
            using var frm = new FrmMovimientoCaja();
            Assert.Equal(new[] { "Validación: Seleccione el tipo de movimiento." },
                Avisos(() => Llamar(frm, "btnGuardar_Click", null, EventArgs.Empty)));
            Campo<ComboBoxEdit>(frm, "cmbTipoMovimiento").Text = "Retiro";
            Campo<SpinEdit>(frm, "spnMonto").EditValue = 0m;
            Assert.Equal(new[] { "Validación: Ingrese un monto mayor a cero." },
                Avisos(() => Llamar(frm, "btnGuardar_Click", null, EventArgs.Empty)));
        }

        // Job: POS-03 Card-terminal operations (reprint voucher, reverse, status, card refunds)
        [Fact]
        public void TerminalPideTransaccionParaReimprimir()
        {
            using var frm = new FrmTerminalOperaciones();
            Avisos(() => Mostrar(frm));
            var avisos = Avisos(() => Llamar(frm, "btnReimprimir_Click", null, EventArgs.Empty));
            Assert.Equal(new[] { "Operaciones de terminal: Seleccione una transacción." }, avisos);
        }

        // Job: POS-04 Check the till mid-shift: cash count (arqueo) and X cut
        [Fact]
        public void ArqueoNoSeRegistraSinCalcular()
        {
            // Sin caja abierta la ventana se cierra al cargar: se prueba sin mostrarla.
            using var frm = new ArqueoCajaFrm();
            var avisos = Avisos(() => Llamar(frm, "btnGuardar_Click", null, EventArgs.Empty));
            Assert.Equal(new[] { "Aviso: Primero debe calcular el arqueo." }, avisos);
        }

        // Job: POS-05 Z cut / close the till
        [Fact]
        public void CorteCalculaEfectivoEsperado()
        {
            var r = CorteCajaCalculo.Calcular(50m, new[]
            {
                new CorteCajaCalculo.FormaMovto { Nombre = "Efectivo", EsEfectivo = true, SaldoInicial = 500m, Cobrado = 1000m, Retiros = 200m, Cobranza = 100m },
                new CorteCajaCalculo.FormaMovto { Nombre = "Tarjeta", Cobrado = 300m },
            });
            // 500 de fondo + 1000 cobrado + 100 de cobranza - 200 retirados - 50 de cambio.
            Assert.Equal(1350m, r.EfectivoEsperado);
            Assert.Equal(1300m, r.TotalCobrado);
            Assert.Equal(new[] { ("Efectivo", 1350m), ("Tarjeta", 300m) }, r.Filas.Select(f => (f.Nombre, f.Total)));
        }

        // Job: POS-05 Z cut (arqueo del cierre: la diferencia sin efectivo esperado)
        [Fact]
        public void DiferenciaGrandeSinEfectivoEsperadoEsCritica()
        {
            // Sin efectivo esperado no hay porcentaje: 500 de diferencia pesan por su monto.
            var alerta = CajaInsights.EvaluarDiferencia(0m, 500m);
            Assert.Equal(CajaInsights.NivelAlerta.Critico, alerta.Nivel);
        }

        // Job: POS-07 Charge the sale (cash, card terminal, vouchers, credit...)
        [Fact]
        public void CobroDaCambioSoloEnEfectivo()
        {
            // Tarjeta 100 + efectivo 200 sobre 250: el efectivo registra 150 y da 50 de cambio.
            var mixto = CalculadoraCambio.Planear(new[]
            {
                new CalculadoraCambio.LineaPago(2, 100m, false, false),
                new CalculadoraCambio.LineaPago(1, 200m, false, true),
            }, 250m);
            Assert.Equal(new[] { (2, 100m), (1, 150m) }, mixto.Lineas);
            Assert.Equal(50m, mixto.CambioEnEfectivo);

            // Tarjeta de más: no hay cambio; se registra el total y el excedente se avisa.
            var tarjeta = CalculadoraCambio.Planear(new[] { new CalculadoraCambio.LineaPago(2, 300m, false, false) }, 250m);
            Assert.Equal(new[] { (2, 250m) }, tarjeta.Lineas);
            Assert.Equal(0m, tarjeta.CambioEnEfectivo);
            Assert.Equal(50m, tarjeta.ExcedenteNoEfectivo);
        }

        // Job: POS-07 Charge the sale: «Exacto» del cobro táctil pone el total en el pago (el botón clásico está oculto)
        [Fact]
        public void ExactoDelCobroTactilPoneElTotal()
        {
            // Sin caja abierta la ventana se cierra al mostrarse: se arma su cobro táctil sin mostrarla.
            using var frm = new VentasFrm();
            var detalle = Campo<DataTable>(frm, "dtDetalle");
            var r = detalle.NewRow();
            r["Cantidad"] = 2m;
            r["PrecioUnitario"] = 60m;
            r["Descuento"] = 0m;
            detalle.Rows.Add(r);
            Llamar(frm, "ArmarCobroLateralTactil");
            var exacto = Todos(frm).OfType<SimpleButton>().Single(b => b.Text == "Exacto");

            // El toque (la ventana no se ve, así que PerformClick tampoco dispararía en éste).
            typeof(System.Windows.Forms.Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(exacto, new object[] { EventArgs.Empty });

            var pagos = Campo<DataTable>(frm, "dtPagos");
            Assert.Equal(120m, pagos.Rows[0]["Monto"]);
        }

        // Job: POS-07 Charge the sale (NetPay): antes de cobrar se revisan los cobros anteriores de la venta
        [Fact]
        public void NetPayRevisaLosCobrosAnterioresAntesDeCobrar()
        {
            Exception error = null;
            var ventanas = Avisos(() => error = Record.Exception(() => FrmCobroNetPay.Cobrar(null, 100m, null, "POS:prueba", 0m)));

            // Sin base no se pueden leer los cobros anteriores de la referencia, y no se abre la terminal.
            Assert.Empty(ventanas);
            Assert.Contains("ResolverCobrosAnteriores", error?.StackTrace);
        }

        // Job: POS-28 Till reports (removed lines: partidas quitadas)
        [Fact]
        public void PartidasQuitadasSeRepartenPorDestinoDelTicket()
        {
            var dt = new DataTable();
            dt.Columns.Add("Captura", typeof(string));
            dt.Columns.Add("Accion", typeof(string));
            dt.Columns.Add("IdVenta", typeof(int));
            dt.Columns.Add("FolioDocumento", typeof(string));
            dt.Columns.Add("Importe", typeof(decimal));
            // El renglón quitado de la captura A cuenta como descartado aunque el descarte venga después.
            dt.Rows.Add("A", "QUITADA", DBNull.Value, DBNull.Value, 30m);
            dt.Rows.Add("A", "DESCARTADA", DBNull.Value, DBNull.Value, 20m);
            dt.Rows.Add("B", "QUITADA", 9, "V-9", 15m);

            var tipo = typeof(CorteCajaCalculo).Assembly.GetType("IxriZo.Cajas.PartidasQuitadasConsultaSql");
            tipo.GetMethod("Armar", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { dt });

            Assert.Equal(new[] { "Descartada", "Descartada", "Cobrada" }, dt.Rows.Cast<DataRow>().Select(r => (string)r["DestinoClave"]));
            Assert.Equal("Se cobró: V-9", dt.Rows[2]["Destino"]);
        }

        // Job: POS-05 Z cut: el crédito otorgado se acota al turno por su apertura y sus ventas frontera
        [Fact]
        public void CreditoOtorgadoDelCorteSeAcotaAlTurno()
        {
            var filtro = CierreCajaReport.FiltroVentaDelTurno(true, true, ventasTieneCorte: true, hayFrontera: true, hayFronteraFin: true);

            Assert.Equal(" AND (v.IdCorteCaja = @AperturaTurno OR (v.IdCorteCaja IS NULL AND v.IdVenta > @IdVentaFrontera))" +
                         " AND (v.IdCorteCaja = @AperturaTurno OR (v.IdCorteCaja IS NULL AND v.IdVenta <= @IdVentaFronteraFin))", filtro);
        }

        // Job: ADM-21 Monitor tills (cash movements report)
        [Fact]
        public void MovimientosDeCajaSumanElNeto()
        {
            using var frm = new FrmMovimientosCajaReport();
            var dt = new DataTable();
            dt.Columns.Add("TipoMovimiento", typeof(string));
            dt.Columns.Add("Monto", typeof(decimal));
            dt.Rows.Add("Retiro", 300m);
            dt.Rows.Add("Incremento", 500m);
            dt.Rows.Add("Cobranza", 200m);
            dt.Rows.Add("Retiro", DBNull.Value);
            Llamar(frm, "ActualizarTotales", dt);
            var texto = Campo<LabelControl>(frm, "lblTotales").Text;
            Assert.Contains("Registros: 4", texto);
            Assert.Contains("Total Retiros: $300.00", texto);
            Assert.Contains("Neto: $400.00", texto);
        }

        // Job: ADM-22 Transfer money between tills (send / accept / reject)
        [Fact]
        public void TraspasoPideCajaDestino()
        {
            using var frm = new FrmTraspasosCaja();
            // El contexto de la caja (lo que la ventana lee al cargar), sin destinos ni formas elegibles.
            var asm = typeof(FrmTraspasosCaja).Assembly;
            var tipo = asm.GetType("IxriZo.Cajas.TraspasoCajaService+Contexto");
            var vacio = new Func<string, Array>(n => Array.CreateInstance(asm.GetType("IxriZo.Cajas.TraspasoCajaService+" + n), 0));
            var ctx = Activator.CreateInstance(tipo, 1, 10, "Caja 1", false, vacio("Destino"), vacio("FormaTraspaso"), 0);
            Poner(frm, "_contexto", ctx);

            var avisos = Avisos(() => Llamar(frm, "BtnEnviar_Click", null, EventArgs.Empty));
            Assert.Equal(new[] { "Traspaso entre cajas: Elija la caja que recibe el dinero." }, avisos);
        }

        // Job: POS-05 Z cut (la forma de pago de las devoluciones: sus ventas van como parámetros)
        [Fact]
        public void ReintegrosDelCorteLlevanLasVentasComoParametros()
        {
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand();
            var esquema = new CierreCajaReport.EsquemaFormaPagoDoc(false, false, false, false, false, false, false, false, true, true, false);
            var sql = CierreCajaReport.SqlReintegrosFormaPagoDoc(esquema, cmd, new System.Collections.Generic.List<int> { 4711, 4712, 4711 }, false);

            Assert.Contains("mc.id_documento IN (@v0,@v1)", sql);
            Assert.DoesNotContain("471", sql);
            Assert.Equal(new object[] { 4711, 4712 }, cmd.Parameters.Cast<Microsoft.Data.SqlClient.SqlParameter>().Select(p => p.Value));
        }
    }
}
