using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Cajas;
using IxriZo.Core.Lavanderia;
using IxriZo.Restaurante;
using IxriZo.Helpers;

namespace IxriZo.Lavanderia
{
    public static class CobroLavanderia
    {
        /// <summary>
        /// Liquida la entrega: el resto después de los anticipos.
        /// <para><paramref name="total"/> es lo que se creía que quedaba; se vuelve a medir aquí, porque
        /// un anticipo registrado desde otra caja lo cambia.</para>
        /// </summary>
        public static int Cobrar(IWin32Window owner, int idOrden, decimal total, DataTable detalle)
        {
            // ANTES de abrir el diálogo de pago: sin una caja asignada la venta no se puede registrar.
            var cajaCobro = Configuracion.ContextoCaja.EfectivoOAvisar(owner);
            if (cajaCobro == null) return 0;

            // El saldo se vuelve a leer porque los anticipos pueden moverse desde otra caja.
            var saldo = LavanderiaService.SaldoDeOrden(idOrden);
            // When the server returns no balance, the caller's total is kept as is. The check
            // below then works on whichever value is left.
            if (saldo.HasValue) total = saldo.Value;
            if (total <= 0)
            {
                // Saldo cero, sin venta y con algo pagado: la orden quedó cubierta con anticipos y hay que
                // generar su venta sin pedir forma de pago.
                var ventaPrevia = LavanderiaService.VentaDeOrden(idOrden);
                // Zero balance only means "paid by advances" when nothing was sold yet and
                // something was paid. Otherwise an already delivered order would get a second
                // sale.
                if (ventaPrevia == null && AnticipoLavanderiaPlan.Anticipado(LavanderiaService.ObtenerAnticipos(idOrden)) > 0)
                {
                    return LiquidarConAnticipos(owner, idOrden, detalle);
                }
                XtraMessageBox.Show("Esta orden no tiene importe que cobrar.", "Lavandería",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            // The open-register check comes after the balance check, so an order with nothing to
            // collect, or one settled only by advances, never asks to open the register here.
            if (!CajaService.RequiereCajaAbierta(owner, cajaCobro.IdTienda.Value, cajaCobro.IdCaja.Value)) return 0;

            using var frm = new FrmCobroComanda(total);
            frm.Text = "Cobro de lavandería";
            frm.EstablecerReferenciaCobro("LAVANDERIA:" + idOrden);
            // La propina es del restaurante; en la entrega de lavandería no aplica.
            frm.OcultarPropina();
            // Qué formas se ofrecen al cobrar; el crédito a cliente solo si la orden no es de mostrador.
            var idAplicacion = LavanderiaService.FormaAplicacionAnticipo();
            int idClienteOrden = LavanderiaService.ClienteDeOrden(idOrden);
            // Customer credit is offered only to an identified, non-walk-in customer, because a
            // credit charge needs an account to land on.
            bool sePuedeFiar = idClienteOrden > 0
                && !Clientes.ClienteMostrador.EsAnonimo(idClienteOrden, null);
            // The tuple's fourth item always excludes the form. A customer-credit form is still
            // allowed when the third item is set, even if the customer can't take credit.
            frm.FormaSeOfrece = t => CobroLavanderiaPlan.SeOfreceAlCobrar(t.Item1, idAplicacion)
                && !t.Item4
                && (sePuedeFiar || !Cajas.FormasPagoFlags.EsCreditoClientes(t.Item1) || t.Item3);
            if (frm.ShowDialog(owner) != DialogResult.OK) return 0;

            var recibido = frm.Recibido;
            var cambio = frm.Cambio;
            // The approved charge lists are copied before the dialog is disposed at the end of the
            // using scope, because the failure path still needs them to reverse charges.
            var ordenesTerminalAprobadas = new List<string>(frm.OrdenesTerminalAprobadas);
            var ordenesNetPayAprobadas = new List<string>(frm.OrdenesNetPayAprobadas);
            var txnNetPayAprobados = new List<string>(frm.TxnNetPayAprobados);
            string observaciones = frm.Observaciones;
            // El NETO por forma (efectivo descontado del cambio) — lavandería es venta real: si quedara
            // el extendido los totales por forma del corte sumarían de más contra el cajón.
            var pagos = RepartirNeto(frm.Pagos, total);
            // Candado de crédito: el cargo a la cuenta de habitación no cuenta contra el límite del cliente.
            bool autorizado = AutorizarCreditoSobreLimite(owner, idOrden, frm.Pagos);
            int idVenta = LavanderiaService.CobrarOrden(idOrden, pagos,
                cajaCobro.IdTienda.Value, cajaCobro.IdCaja.Value,
                Program.UsuarioActual?.IdUsuario ?? 0, out var total2, out var folioVenta,
                out var advertencia, autorizado, observaciones);
            if (idVenta <= 0)
            {
                ManejarCobroFallido(owner, idOrden, advertencia, ordenesTerminalAprobadas, ordenesNetPayAprobadas);
                return 0;
            }

            // Only terminal references are linked here; NetPay is linked by transaction id, not by
            // the order list used for reversals.
            foreach (var refId in ordenesTerminalAprobadas)
            {
                try { Bancario.TransaccionTerminalRepo.VincularVentaPorReferencia(idVenta, refId); }
                catch (Exception ex) { AppLogger.Debug("[CobroLavanderia] terminal: " + ex.Message); }
            }
            // NetPay charges are tied to the sale through the transaction ids, while the NetPay
            // order ids were kept only for the reversal path.
            foreach (var order in txnNetPayAprobados)
            {
                try { Pagos.NetPay.NetPayPagoService.VincularVenta(order, idVenta); }
                catch (Exception ex) { AppLogger.Debug("[CobroLavanderia] netpay: " + ex.Message); }
            }

            if (cambio > 0)
                XtraMessageBox.Show($"Cambio: {cambio:C2}", "Cambio",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

            if (!string.IsNullOrWhiteSpace(advertencia))
                XtraMessageBox.Show(advertencia, "Lavandería — insumos", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            ImprimirTicket(idOrden, idVenta, folioVenta, total2, recibido, cambio, detalle, pagos, observaciones);
            return idVenta;
        }

        /// <summary>
        /// Entrega cuyo total ya quedó pagado TODO con anticipos: no hay nada que cobrar ni forma de pago que
        /// pedir, pero la venta tiene que CREARSE. Se registra con cero pagos.
        /// </summary>
        public static int LiquidarConAnticipos(IWin32Window owner, int idOrden, DataTable detalle)
        {
            var cajaCobro = Configuracion.ContextoCaja.EfectivoOAvisar(owner);
            if (cajaCobro == null) return 0;
            if (!CajaService.RequiereCajaAbierta(owner, cajaCobro.IdTienda.Value, cajaCobro.IdCaja.Value)) return 0;

            // The empty payment list is intentional. The sale closes against the advances already
            // recorded, and no change or tip applies.
            int idVenta = LavanderiaService.CobrarOrden(idOrden, [],
                cajaCobro.IdTienda.Value, cajaCobro.IdCaja.Value,
                Program.UsuarioActual?.IdUsuario ?? 0, out var total2, out var folioVenta,
                out var advertencia, false, null);
            if (idVenta <= 0)
            {
                XtraMessageBox.Show("La orden ya está pagada con anticipos, pero no se pudo generar su venta.\n\n" + advertencia,
                    "Lavandería", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 0;
            }
            if (!string.IsNullOrWhiteSpace(advertencia))
                XtraMessageBox.Show(advertencia, "Lavandería — insumos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Zero received and zero change, because no money moves at this counter in this path.
            ImprimirTicket(idOrden, idVenta, folioVenta, total2, 0m, 0m, detalle, [], string.Empty);
            return idVenta;
        }

        /// <summary>
        /// Registra un anticipo de la orden sin cerrarla como entregada; lo que falte se liquida al entregar.
        /// Aquí no se imprime ticket.
        /// </summary>
        public static bool RegistrarAnticipo(IWin32Window owner,
            int idOrden, string folio, decimal total, decimal monto)
        {
            // Zero or negative advances are rejected before any dialog or cash register check.
            if (monto <= 0) return false;

            // Sin forma de aplicación configurada se recibiría el dinero pero nadie sabría después cómo
            // descontarlo: mejor avisar de una vez.
            if (LavanderiaService.FormaAplicacionAnticipo() <= 0)
            {
                XtraMessageBox.Show(
                    "Todavía no está configurada la forma de pago con la que se aplican los anticipos.\n\n" +
                    "Vaya a Configuración del sistema → pestaña Lavandería y elija una (no puede ser de efectivo). " +
                    "Sin ella, el anticipo entraría al cajón y no habría cómo descontarlo al cobrar la orden.",
                    "Falta configurar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // This is a second gate: the form must exist and must also be flagged as an advance
            // application, or the advance could not be netted later.
            if (!Cajas.FormasPagoFlags.EsAplicacionAnticipo(LavanderiaService.FormaAplicacionAnticipo()))
            {
                XtraMessageBox.Show(
                    "La forma de pago con la que se aplican los anticipos no tiene la casilla «Es aplicación de anticipo».\n\n" +
                    "Márquela en Catálogos → Formas de pago, o elija en Configuración del sistema → pestaña Lavandería una " +
                    "forma que la tenga. Sin ella la contabilidad no sabe que esa forma cancela el anticipo.",
                    "Falta configurar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            var cajaCobro = Configuracion.ContextoCaja.EfectivoOAvisar(owner);
            if (cajaCobro == null) return false;
            if (!CajaService.RequiereCajaAbierta(owner, cajaCobro.IdTienda.Value, cajaCobro.IdCaja.Value)) return false;

            using var frm = new FrmCobroComanda(monto);
            frm.Text = "Anticipo de la orden " + folio;
            frm.EstablecerReferenciaCobro("LAVANDERIA:" + idOrden + ":ANTICIPO");
            // Sin propina del restaurante.
            frm.OcultarPropina();
            // Un anticipo no admite la forma con la que se aplican los anticipos.
            var idAplicacion = LavanderiaService.FormaAplicacionAnticipo();
            // An advance cannot be paid with the same form that later applies advances, or the
            // money would cancel itself out.
            frm.FormaSeOfrece = t => CobroLavanderiaPlan.MotivoFormaNoAdmitidaEnAnticipo(
                Cajas.FormasPagoFlags.EsCreditoClientes(t.Item1), t.Item2, t.Item3, t.Item4, t.Item1 == idAplicacion) == null;
            if (frm.ShowDialog(owner) != DialogResult.OK) return false;

            // Varios cargos pueden quedar aprobados en las tarjetas.
            var ordenesTerminalAprobadas = new List<string>(frm.OrdenesTerminalAprobadas);
            var ordenesNetPayAprobadas = new List<string>(frm.OrdenesNetPayAprobadas);
            var pagos = RepartirNeto(frm.Pagos, monto);

            int idVenta = LavanderiaService.RegistrarAnticipo(idOrden, pagos,
                cajaCobro.IdTienda.Value, cajaCobro.IdCaja.Value, Program.UsuarioActual?.IdUsuario ?? 0, out var advertencia);
            if (idVenta <= 0)
            {
                // El anticipo no se registró → reversar los cargos de tarjeta ya aprobados.
                var noRev = FrmCobroComanda.ReversarOrdenes(owner, ordenesTerminalAprobadas, ordenesNetPayAprobadas,
                    "anticipo de lavandería no registrado");
                // The reversal notice is added only when some card charge was approved; with cash
                // only, the plain failure message is enough.
                bool aprobados = ordenesTerminalAprobadas.Count > 0 || ordenesNetPayAprobadas.Count > 0;
                XtraMessageBox.Show("No se pudo registrar el anticipo; no entró nada al cajón.\n\n" + advertencia
                    + (!aprobados ? "" :
                       noRev.Count == 0
                            ? "\n\nLos cargos de tarjeta aprobados se REVERSARON."
                            : "\n\nNO se pudieron reversar estos cargos de tarjeta; cancélelos en el portal del banco:\n  "
                              + string.Join("\n  ", noRev)),
                    "Anticipo", MessageBoxButtons.OK, noRev.Count > 0 ? MessageBoxIcon.Error : MessageBoxIcon.Error);
                return false;
            }

            if (frm.Cambio > 0)
                XtraMessageBox.Show($"Cambio: {frm.Cambio:C2}", "Cambio",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

            // El ticket NO se imprime aquí.
            decimal entregado = 0;
            foreach (var p in pagos)
                if (p.Monto > 0) entregado += p.Monto;

            // total is the figure the caller passed in, not a fresh read of the order balance.
            // Earlier advances are not subtracted here.
            decimal saldo = Math.Max(0m, total - entregado);

            XtraMessageBox.Show(
                $"Anticipo de {entregado:C2} registrado.\n\nQueda un saldo de {saldo:C2} " +
                "que se cobra al entregar.",
                "Anticipo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        /// <summary>
        /// El cobro no se registró. Sin cargos de tarjeta solo se avisa. Si la orden ya tiene una venta, los
        /// cargos aprobados NO se reversan y quedan en el log para conciliar a mano; si no, se reversan.
        /// </summary>
        private static void ManejarCobroFallido(IWin32Window owner, int idOrden, string motivo,
            List<string> ordenesTerminal, List<string> ordenesNetPay)
        {
            if (ordenesTerminal.Count == 0 && ordenesNetPay.Count == 0)
            {
                XtraMessageBox.Show("No se pudo cobrar la orden.\n\n" + motivo,
                    "Lavandería", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // ¿Ya existe una venta de esta orden? (ya fue cobrada / otra caja cobró).
            int? ventaExistente = LavanderiaService.VentaDeOrden(idOrden);
            // A sale can be found by lookup or inferred from the service's message text. The text
            // match covers a race where another register charged the order after the lookup.
            bool ventaDuplicada = ventaExistente.HasValue
                || (motivo ?? "").Contains("ya fue cobrada", StringComparison.OrdinalIgnoreCase)
                || (motivo ?? "").Contains("Otra caja cobró", StringComparison.OrdinalIgnoreCase);

            // Reversing here would undo charges while a valid sale exists elsewhere, so they are
            // only logged for manual reconciliation.
            if (ventaDuplicada)
            {
                // La venta existente es válida: los cargos de este intento no se reversan ni quedan ligados a
                // ella; se registran en el log para conciliarlos a mano.
                AppLogger.Error(
                    $"[CobroLavanderia] orden {idOrden} ya cobrada (venta #{(ventaExistente.HasValue ? ventaExistente.Value.ToString() : "desconocida")}): cargos aprobados NO se reversan " +
                    $"y NO quedaron en dbo.Pagos — conciliar a mano ({string.Join(", ", ordenesNetPay)} {string.Join(", ", ordenesTerminal)}). {motivo}");
                string msgFolio = ventaExistente.HasValue
                    ? " (" + LavanderiaService.FolioDeVenta(ventaExistente.Value) + ")"
                    : "";
                XtraMessageBox.Show(
                    "Esta orden YA tiene una venta" + msgFolio + ". Los cargos de tarjeta de este intento NO se reversaron " +
                    "(esa venta es válida) y NO quedaron ligados a ella: concílielos a mano contra el corte.\n\n" + motivo,
                    "Orden ya cobrada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The returned list holds the charges that could not be reversed; an empty list means
            // every approved charge was reversed.
            var no = FrmCobroComanda.ReversarOrdenes(owner, ordenesTerminal, ordenesNetPay, "cobro de lavandería falló");
            XtraMessageBox.Show(no.Count == 0
                    ? "No se pudo cobrar la orden; los cargos de tarjeta aprobados se REVERSARON.\n\n" + motivo
                    : "No se pudo cobrar la orden y el REVERSO de estos cargos FALLÓ:\n  "
                      + string.Join("\n  ", no) + "\n\nCancélelos en el portal del banco.\n\n" + motivo,
                "Lavandería", MessageBoxButtons.OK, no.Count > 0 ? MessageBoxIcon.Error : MessageBoxIcon.Error);
        }

        /// <summary>
        /// Reparte el NETO entre las formas de pago capturadas — efectivo descontado del cambio, igual que
        /// en la impresión y en la venta. Así el extendido recibido no aparece como ingreso por esa forma.
        /// </summary>
        internal static List<PagoLavanderia> RepartirNeto(
            IEnumerable<(int IdFormaPago, string Forma, decimal Monto, string Referencia, decimal Propina)> capturados,
            decimal total)
        {
            var extendidas = new List<Cajas.CalculadoraCambio.LineaPago>();
            var refsPorFormaTemp = new Dictionary<int, Queue<string>>();
            // Each line is flagged as cash or not, so that RepartirNeto can take change only from
            // cash. For example, card 200 plus cash 100 on a total of 250 gives card 200 and cash
            // 50.
            foreach (var p in capturados)
            {
                extendidas.Add(new Cajas.CalculadoraCambio.LineaPago(p.IdFormaPago, p.Monto, false,
                    Cajas.CajaService.EsFormaPagoEfectivo(p.IdFormaPago)));
                string r = (p.Referencia ?? "").Trim();
                if (r.Length == 0) continue;
                // References are queued per form in capture order and handed out in that order to
                // the net lines of the same form. A form with more net lines than references gets
                // empty references.
                if (!refsPorFormaTemp.TryGetValue(p.IdFormaPago, out var q)) { q = new Queue<string>(); refsPorFormaTemp[p.IdFormaPago] = q; }
                q.Enqueue(r);
            }
            var netos = Cajas.CalculadoraCambio.RepartirConCambio(extendidas, total);
            var resultado = new List<PagoLavanderia>();
            foreach (var n in netos)
            {
                string refN = refsPorFormaTemp.TryGetValue(n.idFormaPago, out var rq) && rq.Count > 0
                    ? rq.Dequeue() : "";
                resultado.Add(new PagoLavanderia { IdFormaPago = n.idFormaPago, Monto = n.monto, Referencia = refN });
            }
            return resultado;
        }

        private static void ImprimirTicket(int idOrden, int idVenta, string folioVenta,
            decimal total, decimal recibido, decimal cambio, DataTable detalle, IReadOnlyList<PagoLavanderia> pagos,
            string observaciones)
        {
            // Printing happens after the sale is saved. Its errors are caught so a printer fault
            // never makes a recorded charge look failed.
            try
            {
                var (_, psub, _) = LavanderiaService.CalcularTotalesDeOrden(idOrden);
                // A single payment prints no label; zero payments (settled by advances) or several
                // payments print "Pago mixto".
                string desc = pagos.Count == 1 ? "" : "Pago mixto";
                var svc = new Impresion.TicketPrintService();
                svc.ImprimirNotaVenta(
                    folioVenta, Impresion.TicketPrintService.FechaHoraTicket(Configuracion.HorarioSistema.Ahora()),
                    Program.IdCaja?.ToString() ?? "", Program.UsuarioActual?.Usuario ?? "",
                    total - psub, 0, psub, total, recibido, cambio, detalle, desc,
                    observaciones ?? "", idVenta);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CobroLavanderia] ticket: " + ex.Message);
                XtraMessageBox.Show("El cobro quedó registrado, pero el ticket no se pudo imprimir.\n\n" + ex.Message,
                    "Ticket", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Candado de crédito. La orden entera es una sola venta, así que se suman TODOS sus pagos de crédito a
        /// cliente; los cargos a habitación quedan fuera. Si la suma excede el límite se pide autorización.
        /// </summary>
        private static bool AutorizarCreditoSobreLimite(IWin32Window owner, int idOrden,
            IEnumerable<(int IdFormaPago, string Forma, decimal Monto, string Referencia, decimal Propina)> capturados)
        {
            try
            {
                decimal sumaCredito = 0m;
                foreach (var p in capturados)
                    if (p.Monto > 0 && Cajas.FormasPagoFlags.EsCreditoClientes(p.IdFormaPago) && !LavanderiaService.EsCargoHabitacion(p.Referencia))
                        sumaCredito += p.Monto;
                // No customer-credit amount, or no customer on the order, means there is no limit
                // to check, so no authorization is requested.
                if (sumaCredito <= 0m) return false;

                int idCliente = LavanderiaService.ClienteDeOrden(idOrden);
                if (idCliente <= 0) return false;

                var veredicto = Clientes.LimiteCreditoCliente.Revisar(idCliente, sumaCredito);
                if (!veredicto.RequiereAutorizacion) return false;

                // The permission prompt needs a Form. A non-Form owner falls back to the active
                // window, which may be null.
                var act = owner as Form ?? Form.ActiveForm;
                return Security.RoleGuard.RequirePermission(act,
                    "FUNC_VENTA_CREDITO_SOBRE_LIMITE", veredicto.Motivo);
            }
            catch (Exception ex)
            {
                // Una consulta rota NO debe impedir cobrar.
                AppLogger.Debug("[CobroLavanderia] limite de credito: " + ex.Message);
                return false;
            }
        }
    }
}
