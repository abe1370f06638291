/*
 * Handles card refunds for a merchandise return tied to a sale ticket, and reprices the return's
 * grid rows from that ticket. DevolverTarjetasNetPay takes the amounts to give back per payment
 * form and splits those paid with terminal-linked forms across the ticket's NetPay charges. It
 * asks the NetPay service to register those refunds after a permission check, and returns whatever
 * must still be paid back from the cash register. MostrarAvisosTarjeta then reports the outcome to
 * the cashier. RevaluarPreciosDevolucion reads the original ticket into _ticketValuacion, which
 * OlvidarTicketValuacion clears, and writes per-row prices while holding _suppressCellChange. All
 * of them rely on the form's _idVentaDevolucion and _folioVentaDevolucion.
 */
using System.Collections;
using System.Transactions;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Core.Compras;
using Microsoft.Data.SqlClient;
using System.Collections.Concurrent;
using System.Data;

using IxriZo.Cajas;
using IxriZo.Inventario;

namespace IxriZo.Inventario
{
    public partial class FrmMovimientoInventario : DevExpress.XtraEditors.XtraForm
    {
        private readonly record struct LoteCapturado(
            string Numero,
            DateTime? Cad,
            decimal Cant,
            string Tono,
            decimal Ancho,
            bool EsPieza);

        private static readonly Dictionary<int, System.Collections.Generic.IReadOnlyList<string>> _tallasCache = [];

        private static readonly Dictionary<int, System.Collections.Generic.IReadOnlyList<string>> _lotesCache = [];

        private static readonly ConcurrentDictionary<string, bool> _colsDetalleVenta = [];

        /// <summary>
        /// Returns the amounts that stay as 'Devuelto' in the cash register. On any early exit or
        /// failed lookup that is the full input, so the caller can always settle the returned list
        /// with the cash register.
        /// </summary>
        private System.Collections.Generic.List<IxriZo.Core.Devoluciones.ReintegroForma> DevolverTarjetasNetPay(
            System.Collections.Generic.IReadOnlyList<IxriZo.Core.Devoluciones.ReintegroForma> retiros,
            string folioDevolucion, int? idRepartidor)
        {
            // ToList gives a new list, so every early return hands back a list the caller owns
            // rather than the retiros argument itself.
            var reintegros = retiros.ToList();
            if (_idVentaDevolucion <= 0 || reintegros.Count == 0) return reintegros;

            // Sin NetPay disponible o configurado, la devolución con tarjeta se queda como hasta ahora: la forma va a
            // 'Devuelto' dentro de la caja y la tarjeta se regresa en la terminal o el portal.
            if (!IxriZo.Pagos.NetPay.NetPayDevolucionService.EsquemaDisponible()) return reintegros;
            var servicio = IxriZo.Pagos.NetPay.NetPayDevolucionService.DesdeConfiguracion();
            if (!servicio.Configurada) return reintegros;

            var avisos = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<IxriZo.Pagos.NetPay.CobroNetPayDevolvible> cobros;
            System.Collections.Generic.HashSet<int> formasConTerminal;
            try
            {
                // Carga los cobros ANTES de mandar nada a NetPay (si la consulta falla, no hay solicitudes a medias).
                cobros = IxriZo.Pagos.NetPay.NetPayDevolucionService.CobrosDeVenta(_idVentaDevolucion);
                // A ticket with no NetPay charges has nothing to refund through NetPay.
                if (cobros.Count == 0) return reintegros;

                // Only payment forms in this set are split across NetPay charges; every other form
                // keeps its full amount for the cash register.
                formasConTerminal = IxriZo.Pagos.NetPay.NetPayDevolucionService.FormasConTerminal();
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Warn("[Devolución] cobros NetPay del ticket " + _folioVentaDevolucion + ": " + ex.Message);
                DevExpress.XtraEditors.XtraMessageBox.Show(this,
                    "La devolución SÍ se registró, pero no se pudo consultar si el ticket se cobró con NetPay:\n\n" + ex.Message +
                    "\n\nLo de tarjeta quedó como 'Devuelto' de la caja, como antes: regréselo al cliente en la terminal o desde el portal de NetPay.",
                    "Devolución con tarjeta", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return reintegros;
            }

            // Each charge becomes a CobroDevolvible keyed by its ZaltanexTxnId text, carrying the
            // amount still available to refund.
            var disponibles = cobros.Select(c => new IxriZo.Core.Bancario.CobroDevolvible(c.ZaltanexTxnId.ToString(), c.TransactionId, c.Disponible)).ToList();
            var pedidas = new System.Collections.Generic.List<(System.Guid IdTransaccion, decimal Monto, int IdFormaPago, string Nombre)>();
            var restantes = new System.Collections.Generic.List<IxriZo.Core.Devoluciones.ReintegroForma>();
            foreach (var r in retiros)
            {
                // A form not linked to a terminal goes back unchanged, with its whole amount.
                if (!formasConTerminal.Contains(r.IdFormaPago)) { restantes.Add(r); continue; }

                // Repartir spreads this form's amount over the remaining charges; Partes holds the
                // amount taken from each charge, and SinCubrir and Motivo hold what could not be
                // placed and why.
                var rep = IxriZo.Core.Bancario.NetPayDevolucion.Repartir(r.Monto, disponibles);
                foreach (var parte in rep.Partes)
                {
                    // The reference was built from ZaltanexTxnId.ToString() a few lines above, so
                    // parsing it back gives the original transaction id.
                    pedidas.Add((System.Guid.Parse(parte.Cobro.Referencia), parte.Monto, r.IdFormaPago, r.Nombre));
                    // The charge's available balance is reduced and rounded so later forms cannot
                    // reuse it. For example, a 300 charge that gives 200 to the first form has
                    // only 100 left for the next one.
                    disponibles = disponibles.Select(c => c.Referencia == parte.Cobro.Referencia
                        ? c with { Disponible = IxriZo.Core.Bancario.NetPayDevolucion.Redondear(c.Disponible - parte.Monto) }
                        : c).ToList();
                }
                if (rep.SinCubrir > 0m)
                {
                    // Lo que ya no cabe en ningún cobro no se le puede pedir a NetPay: se reintegra manualmente.
                    restantes.Add(new IxriZo.Core.Devoluciones.ReintegroForma(r.IdFormaPago, r.Nombre, rep.SinCubrir));
                    avisos.Add($"{rep.SinCubrir:C2} de {NombreForma(r)} no se pidieron a NetPay: {rep.Motivo} " +
                        "Quedaron como 'Devuelto' de la caja: regréselos al cliente en la terminal o desde el portal de NetPay.");
                }
            }
            // With nothing to send, no permission prompt is shown; any leftover warnings are still
            // displayed.
            if (pedidas.Count == 0) { MostrarAvisosTarjeta(avisos, null, null); return restantes; }

            // Devolver a la tarjeta por NetPay pide permiso propio o la autorización de quien lo tenga;
            // sin él la solicitud se registra sin enviarse.
            var (ok, idAutoriza) = IxriZo.Security.RoleGuard.RequirePermissionConAutorizante(
                this, "FUNC_CAJA_DEVOLUCION_TARJETA",
                $"Devolver {pedidas.Sum(p => p.Monto):C2} a la tarjeta del cliente por NetPay");
            // Null means the requests are really sent; otherwise this text is passed as
            // sinEnviarPorque to every request.
            var sinEnviar = ok ? null
                : "No se mandó a NetPay: quien registró la devolución no tiene permiso para devolver con tarjeta y nadie lo autorizó.";
            var motivo = "Devolución de mercancía del ticket " + _folioVentaDevolucion;
            // These values are captured as locals so the async work below uses fixed values and
            // does not read form or user state after ConfigureAwait(false) may move it off the UI
            // thread.
            int idTienda = IxriZo.Cajas.CajaService.TiendaActual;
            int? idCaja = Program.UsuarioActual?.IdCaja ?? IxriZo.Cajas.CajaService.CajaActual;
            int? idUsuario = Program.UsuarioActual?.IdUsuario;
            var idVenta = _idVentaDevolucion;
            var folioVenta = _folioVentaDevolucion;

            // Requests run one at a time in the order of pedidas, while Esperar shows the waiting
            // message and returns the collected list.
            var resultados = IxriZo.Pagos.NetPay.NetPayDevolucionUi.Esperar(async () =>
            {
                var lista = new System.Collections.Generic.List<(IxriZo.Pagos.NetPay.ResultadoDevolucionNetPay Resultado, int IdFormaPago, string Nombre)>();
                foreach (var p in pedidas)
                {
                    IxriZo.Pagos.NetPay.ResultadoDevolucionNetPay res;
                    try
                    {
                        res = await servicio.SolicitarAsync(new IxriZo.Pagos.NetPay.PeticionDevolucionNetPay(
                            p.IdTransaccion, p.Monto, motivo, Origen: "DEVOLUCION",
                            IdVenta: idVenta, FolioVenta: folioVenta, FolioDevolucion: folioDevolucion,
                            IdFormaPago: p.IdFormaPago, IdTienda: idTienda, IdCaja: idCaja, IdUsuario: idUsuario,
                            IdUsuarioAutoriza: idAutoriza, IdRepartidor: idRepartidor), sinEnviarPorque: sinEnviar).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        IxriZo.Helpers.AppLogger.Error("[Devolución] no se registró la devolución NetPay del ticket " + folioVenta, ex);
                        // A thrown error becomes a denied result for the same amount, so the loop
                        // goes on with the other parts and this amount returns to the cash
                        // register below.
                        res = IxriZo.Pagos.NetPay.ResultadoDevolucionNetPay.Negada(p.Monto, "No se pudo registrar la solicitud: " + ex.Message);
                    }
                    lista.Add((res, p.IdFormaPago, p.Nombre));
                }
                return lista;
            }, "Pidiendo a NetPay que regrese el dinero a la tarjeta…");

            // Each unregistered part is added separately, so one payment form can appear several
            // times in restantes.
            foreach (var (res, idFormaPago, nombre) in resultados.Where(x => !x.Resultado.Registrada))
            {
                restantes.Add(new IxriZo.Core.Devoluciones.ReintegroForma(idFormaPago, nombre, res.Monto));
                avisos.Add($"{res.Monto:C2} no se pidieron a NetPay ({res.Mensaje}). Quedaron como 'Devuelto' de la caja: " +
                    "regréselos al cliente en la terminal o desde el portal de NetPay.");
            }
            // Only registered results are described, together with who authorized them.
            MostrarAvisosTarjeta(avisos, resultados.Where(x => x.Resultado.Registrada).Select(x => x.Resultado).ToList(), idAutoriza);
            return restantes;
        }

        /// <summary>
        /// Falls back to a generic name when the form has no usable name.
        /// </summary>
        private static string NombreForma(IxriZo.Core.Devoluciones.ReintegroForma r) => string.IsNullOrWhiteSpace(r.Nombre) ? "la tarjeta" : r.Nombre;

        /// <summary>
        /// Le dice a la cajera cómo quedó lo de tarjeta: lo que NetPay registró (y quién lo autorizó)
        /// y lo que quedó como 'Devuelto' de la caja. Sin nada que decir no muestra nada.
        /// </summary>
        private void MostrarAvisosTarjeta(System.Collections.Generic.List<string> avisos,
            System.Collections.Generic.List<IxriZo.Pagos.NetPay.ResultadoDevolucionNetPay>? enviados, int? idAutoriza)
        {
            // Messages are ordered as follows: registered refunds first, then the authorizer line
            // (only when something was registered), then warnings. Any warning switches the icon
            // to Warning.
            var lineas = (enviados ?? new System.Collections.Generic.List<IxriZo.Pagos.NetPay.ResultadoDevolucionNetPay>())
                .Select(IxriZo.Pagos.NetPay.NetPayDevolucionUi.Describir).ToList();
            if (lineas.Count > 0 && idAutoriza.HasValue)
                lineas.Add($"Autorizó la devolución a la tarjeta el usuario {idAutoriza.Value}.");
            lineas.AddRange(avisos);
            if (lineas.Count == 0) return;
            DevExpress.XtraEditors.XtraMessageBox.Show(this, string.Join("\n\n", lineas), "Devolución con tarjeta",
                System.Windows.Forms.MessageBoxButtons.OK,
                avisos.Count > 0 ? System.Windows.Forms.MessageBoxIcon.Warning : System.Windows.Forms.MessageBoxIcon.Information);
        }

        /// <summary>
        /// Maps each movement line one to one to its article, size and quantity.
        /// </summary>
        private static System.Collections.Generic.List<IxriZo.Core.Devoluciones.PiezasDevueltas> PiezasDeLasLineas(
            System.Collections.Generic.IEnumerable<InventarioService.LineaMovimiento> lineas)
            => lineas.Select(l => new IxriZo.Core.Devoluciones.PiezasDevueltas(l.IdArticulo, l.IdArticuloTalla, l.Cantidad)).ToList();

        // Olvida el ticket revaluado.
        private void OlvidarTicketValuacion() => _ticketValuacion = null;

        /// <summary>
        /// Rewrites PrecioVendido on each row with the price the original ticket gives for it.
        /// Passing releer forces a fresh read of the ticket.
        /// </summary>
        private void RevaluarPreciosDevolucion(bool releer = false)
        {
            // Solo devoluciones anudadas a un ticket; sin él se deja el precio capturado.
            if (_idVentaDevolucion <= 0 || !EsDevolucion(cmbTipoMovimiento.Text ?? string.Empty)) return;
            if (!_dtDetalle.Columns.Contains("PrecioVendido")) return;

            try
            {
                // The cached ticket is reused unless a reread is requested or the return now
                // points at a different sale.
                if (releer || _ticketValuacion == null || _ticketValuacion.IdVenta != _idVentaDevolucion)
                {
                    using var conV = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                    _ticketValuacion = DevolucionValuacionService.LeerTicket(conV, trx: null, idVenta: _idVentaDevolucion);
                }

                var conTalla = _dtDetalle.Columns.Contains("IdArticuloTalla");
                // Deleted and detached rows are dropped because their values can't be read as
                // current. The fixed list also keeps the order, so valor[i] matches
                // filasValidas[i].
                var filasValidas = _dtDetalle.Rows.Cast<DataRow>()
                    .Where(r => r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached).ToList();
                // A null IdArticulo becomes 0. A missing size column or a null size becomes no
                // size.
                var piezas = filasValidas.Select(r => new IxriZo.Core.Devoluciones.PiezasDevueltas(
                    r["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdArticulo"]),
                    conTalla && r["IdArticuloTalla"] != DBNull.Value ? Convert.ToInt32(r["IdArticuloTalla"]) : (int?)null,
                    ToDecimal(r["Cantidad"]))).ToList();

                // yaAsentada is false because the return being captured has not been posted yet.
                var valor = DevolucionValuacionService.Valuar(_ticketValuacion!, piezas, yaAsentada: false);

                // Pieza-a-pieza (como el orden de las filas): el mismo código puede estar 2 veces a distinto precio
                // y se respeta cada una. SuppressCellChange: el evento del grid no debe disparar otra revaluación.
                var guardScope = _suppressCellChange;
                _suppressCellChange = true;
                try
                {
                    // A row is written only when a price came back and differs from the current
                    // one, so unchanged rows are left alone.
                    for (var i = 0; i < filasValidas.Count; i++)
                        if (valor[i].PrecioUnitario is { } precio && ToDecimal(filasValidas[i]["PrecioVendido"]) != precio)
                            filasValidas[i]["PrecioVendido"] = precio;
                }
                finally
                {
                    // The previous flag is restored rather than false, so a caller that had
                    // already suppressed cell changes stays suppressed.
                    _suppressCellChange = guardScope;
                }
            }
            catch (Exception ex)
            {
                // La valuación es deseable, no imprescindible: si la BD no responde se conserva lo capturado.
                IxriZo.Helpers.AppLogger.Debug($"[Devolucion.Valuacion] ticket {_idVentaDevolucion}: {ex.Message}");
            }
        }

        /// <summary>
        /// Holds an exchange rate, a total in that currency and the detail table that goes with it.
        /// </summary>
        private sealed record CapturaEnMoneda(IxriZo.Core.Compras.MonedaProveedor.TipoCambioCompra Tc, decimal TotalMoneda, DataTable Detalle);

        /// <summary>
        /// Holds one batch entry being captured: the partida, its position, warehouse, key, type,
        /// name and raw row values.
        /// </summary>
        private sealed class PartidaEnCaptura
        {
            public required IxriZo.Core.Inventario.CorreccionPartida.Partida Partida { get; init; }
            public required int Indice { get; init; }
            public required int IdAlmacen { get; init; }
            public required string Clave { get; init; }
            public required string Tipo { get; init; }
            public required string Nombre { get; init; }
            public required object[] Valores { get; init; }
        }
    }
}
