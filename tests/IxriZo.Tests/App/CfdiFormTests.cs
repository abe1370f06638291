using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.CFDI;
using IxriZo.Ventas;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Facturación (CFDI): facturar tickets, complementos de pago, cancelación y la configuración de la factura.</summary>
    public class CfdiFormTests
    {
        // Job: POS-17 Invoice tickets: sin ticket elegido no se factura
        [Fact]
        public void FacturarTicketSinTicketNoFactura()
        {
            using var frm = Mostrar(new FrmFacturarTicket());
            Assert.False(Campo<SimpleButton>(frm, "btnFacturar").Enabled);

            var avisos = Avisos(() => Llamar(frm, "btnFacturar_Click", null, EventArgs.Empty));

            Assert.Equal(new[] { "Validación: Seleccione un ticket para facturar." }, avisos);
        }

        // Job: POS-19 Issue payment complements (REP): sin cliente no se timbra ni se captura un pago
        [Fact]
        public void ComplementoDePagoSinClienteNoSeTimbra()
        {
            using var frm = Mostrar(new FrmPagosCFDI());

            var avisos = Avisos(() => Llamar(frm, "TimbrarComplementoAsync"));
            avisos.AddRange(Avisos(() => Llamar(frm, "AgregarPago")));

            Assert.Equal(new[] { "Validación: Seleccione un cliente.",
                "Complemento de pago: Elija primero al cliente que pagó: escriba su nombre en «Cliente» y elíjalo de la lista." }, avisos);
        }

        // Job: POS-21 Cancel an invoice before the SAT: los avisos de las ventas ligadas se juntan por texto antes de confirmar
        [Fact]
        public void AvisosDeVentasACancelarSeAgrupanYNoSeConfirmanSolos()
        {
            using var admin = ComoAdministrador();
            CancelacionFacturasFrm frm = null;
            Avisos(() => frm = Mostrar(new CancelacionFacturasFrm()));
            using var _ = frm;
            var ventas = new List<CancelacionVentaConsulta>
            {
                new() { Folio = "A-1", Advertencias = { "El cliente pagó con tarjeta.", "Sale efectivo de la caja." } },
                new() { Folio = "A-2", Advertencias = { "El cliente pagó con tarjeta." }, PerteneceACorteCerrado = true },
            };
            object confirmado = null;

            var avisos = Avisos(() => confirmado = Llamar(frm, "ConfirmarAdvertenciasDeVenta", ventas));

            var aviso = Assert.Single(avisos);
            Assert.StartsWith("Hay ventas de un corte de caja YA CERRADO: • El cliente pagó con tarjeta. Aplica a las ventas A-1, A-2.\n\n• Venta A-1: Sale efectivo de la caja.\n\n¿Continuar y cancelar la factura Y sus 2 ventas?", aviso);
            Assert.Equal(false, confirmado);
        }

        // Job: POS-31 Configure e-invoicing (CSD): revisar los sellos con un .cer que no existe dice que no sirven
        [Fact]
        public void ValidarSellosSinArchivosDiceQueNoSirven()
        {
            FrmFacturaElectronicaConfig frm = null;
            Avisos(() => frm = Mostrar(new FrmFacturaElectronicaConfig()));
            using var _ = frm;
            var cer = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cer");
            Campo<ButtonEdit>(frm, "txtCertificadoCER").Text = cer;
            Campo<ButtonEdit>(frm, "txtCertificadoKEY").Text = "";

            // El botón está en una pestaña que no se ve: PerformClick no dispara; se llama su manejador.
            var avisos = Avisos(() => Llamar(frm, "btnValidarSellos_Click", null, EventArgs.Empty));

            var aviso = Assert.Single(avisos);
            Assert.StartsWith("Los sellos NO sirven para timbrar: ", aviso);
            Assert.Contains("no existe en esta computadora: " + cer, aviso);
            Assert.Contains("no está capturada", Campo<MemoEdit>(frm, "memoDiagnosticoSellos").Text);
        }

        // Job: POS-31 Configure e-invoicing (CSD): un impuesto guardado como «NO» o «SI» se muestra como lo lee la facturación
        [Fact]
        public void ImpuestoGuardadoConPalabraSeMuestraComoLoLeeLaFacturacion()
        {
            FrmFacturaElectronicaConfig frm = null;
            Avisos(() => frm = Mostrar(new FrmFacturaElectronicaConfig()));
            using var _ = frm;

            Assert.Equal((false, true), ((bool)Llamar(frm, "ToBool", "NO", true), (bool)Llamar(frm, "ToBool", "si", false)));
        }

        // Job: POS-23 Look up invoices: «Facturar» en una factura pendiente abierta desde la consulta la timbra, sin pedir captura ni guardarla otra vez
        [Fact]
        public void FacturaPendienteAbiertaSeTimbraTalCual()
        {
            FacturaCFDIFrm frm = null;
            Avisos(() => frm = Mostrar(new FacturaCFDIFrm()));
            using var _ = frm;
            // Sin base la factura 5 no se puede leer, pero la ventana se abrió para ella (desde la consulta).
            Avisos(() => frm.CargarFacturaExistente(5));

            Task facturar = null;
            var avisos = Avisos(() =>
            {
                facturar = (Task)Llamar(frm, "FacturarAsync");
                while (!facturar.IsCompleted) Application.DoEvents();
            });

            // Ni se pide captura ni se guarda otra: se va directo al timbrado, que sin base no lee su configuración.
            Assert.Empty(avisos);
            Assert.Contains("CFDIService..ctor", facturar.Exception?.InnerException?.StackTrace);
        }

        // Job: POS-18 Direct invoice without a ticket: antes de guardar se revisan cliente, claves SAT y cada concepto
        [Fact]
        public void FacturaDirectaRevisaClienteYConceptosAntesDeGuardar()
        {
            Form frm = null;
            Avisos(() => frm = Mostrar((Form)Activator.CreateInstance(typeof(FrmFacturarTicket).Assembly.GetType("IxriZo.CFDI.FacturaCFDIFrm"))));
            using var _ = frm;
            string Validar() => (string)Llamar(frm, "Validar");

            var sinCliente = Validar();
            var clientes = new System.Data.DataTable();
            clientes.Columns.Add("IdCliente", typeof(int));
            clientes.Columns.Add("Nombre", typeof(string));
            clientes.Rows.Add(5, "Cliente de prueba");
            var cliente = Campo<System.Windows.Forms.ComboBox>(frm, "_cliente");
            cliente.DataSource = clientes;
            cliente.SelectedIndex = 0;
            Campo<ComboBoxEdit>(frm, "_uso").Text = "G03 Gastos en general";
            Campo<ComboBoxEdit>(frm, "_forma").Text = "01 Efectivo";
            Campo<ComboBoxEdit>(frm, "_metodo").Text = "PUE Pago en una sola exhibición";
            var sinConceptos = Validar();
            var tabla = Campo<System.Data.DataTable>(frm, "_tabla");
            var renglon = tabla.NewRow();
            renglon["Descripcion"] = "Asesoría";
            renglon["ClaveProdServ"] = "8011160";
            renglon["PrecioUnitario"] = 100m;
            renglon["TasaIva"] = 0.16m;
            tabla.Rows.Add(renglon);
            var claveCorta = Validar();
            renglon["ClaveProdServ"] = "80111600";

            Assert.Equal(new[] { "Elija el cliente de la factura.", "Capture al menos un concepto.", "La clave de producto o servicio «8011160» debe tener 8 dígitos.", null },
                new[] { sinCliente, sinConceptos, claveCorta, Validar() });
        }

        // Job: POS-19 Issue payment complements (REP): con pagos capturados, responder «No» a cambiar de cliente deja al cliente de esos pagos
        [Fact]
        public void ComplementoConPagosQueNoCambiaDeClienteConservaAlCliente()
        {
            using var frm = Mostrar(new FrmPagosCFDI());
            var cliente = Campo<LookUpEdit>(frm, "_cmbCliente");
            // Elegir al cliente 3 lee sus facturas, y sin base eso falla después de recordarlo.
            Avisos(() => { try { cliente.EditValue = 3; } catch (Exception) { } });
            Campo<List<CfdiService.ComplementoPagoInput>>(frm, "_pagos").Add(new CfdiService.ComplementoPagoInput { Monto = 100m });

            var avisos = Avisos(() => cliente.EditValue = 8);

            Assert.Equal(new[] { "Complemento de pago: Va a cambiar de cliente y ya hay pagos capturados.\n\nUn complemento ampara a UN solo " +
                "cliente, así que esos pagos se descartan. ¿Continuar?" }, avisos);
            Assert.Equal(3, cliente.EditValue);
            Assert.Single(Campo<List<CfdiService.ComplementoPagoInput>>(frm, "_pagos"));
        }

        // Job: POS-17 Invoice tickets: si los datos del cliente recién elegido no se leen, no quedan los del anterior para guardarse sobre él
        [Fact]
        public void ReceptorQueNoSeLeeNoConservaLosDatosDelClienteAnterior()
        {
            FrmDatosReceptorCfdi frm = null;
            Avisos(() => frm = Mostrar(new FrmDatosReceptorCfdi(null, "Facturar en partidas")));
            using var _ = frm;
            // Los datos que dejó el cliente 4; luego se elige al 9, que sin base no se puede leer.
            Campo<TextEdit>(frm, "_txtNombre").Text = "Cliente Cuatro";
            Campo<TextEdit>(frm, "_txtRFC").Text = "CUCU800101AB1";
            Campo<TextEdit>(frm, "_txtEmail").Text = "cuatro@ejemplo.mx";
            Campo<TextEdit>(frm, "_txtCP").Text = "44100";
            Poner(frm, "_idCliente", (int?)9);

            Llamar(frm, "CargarDatosCliente");

            Assert.Equal(new[] { "", "", "", "" }, new[] { "_txtNombre", "_txtRFC", "_txtEmail", "_txtCP" }.Select(c => Campo<TextEdit>(frm, c).Text));
        }

        // Job: POS-19 Issue payment complements (REP) and cancel them: tras «Consultar al SAT», la recarga que no deja cancelar deja el botón apagado
        [Fact]
        public void ConsultaAlSatQueRecargaSinPlanNoPrendeElBoton()
        {
            FrmCancelarComplementoPago frm = null;
            Avisos(() => frm = Mostrar(new FrmCancelarComplementoPago(7)));
            using var _ = frm;
            // La cancelación quedó EN PROCESO; sin base el SAT no confirma y la recarga no lee ningún plan.
            Poner(frm, "_enProceso", true);

            Avisos(() =>
            {
                var consulta = (Task)Llamar(frm, "ConsultarAlSatAsync");
                while (!consulta.IsCompleted) Application.DoEvents();
            });

            Assert.Equal("No se pudo leer el complemento.", Campo<LabelControl>(frm, "_lblEncabezado").Text);
            Assert.False(Campo<SimpleButton>(frm, "_btnCancelarCfdi").Enabled);
        }
    }
}
