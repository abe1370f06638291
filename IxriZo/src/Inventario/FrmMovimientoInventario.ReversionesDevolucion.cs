using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Layout;
using InventarioService = IxriZo.Inventario.InventarioService;

namespace IxriZo.Inventario
{
    public partial class FrmMovimientoInventario : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Reembolso de la mercancía devuelta. Si la pantalla de la devolución ya trae un plan
        /// (<c>FrmDevoluciones</c>), se usa ése; si no, se planea aquí a partir del valor devuelto
        /// y de si hay cliente. El reembolso va a la cuenta del cliente, a un vale o en efectivo.
        ///
        /// Después del dinero se ajustan los puntos del cliente, se liberan las reservas de
        /// promociones de la venta y se revierte la comisión de lo devuelto, todo dentro de la
        /// misma transacción.
        ///
        /// Esto solo se llama en devoluciones — una venta no consulta ningún monedero.
        /// </summary>
        private void AplicarReembolsoEnTrx(
            Microsoft.Data.SqlClient.SqlConnection cnnTrx,
            Microsoft.Data.SqlClient.SqlTransaction trxMov,
            string tipo, int idClienteDev,
            System.Collections.Generic.List<InventarioService.LineaMovimiento> lineas,
            string folioMov)
        {
            // Only returns move money, so any other movement type leaves without touching
            // balances, vouchers, points, reservations or commissions.
            if (!EsDevolucion(tipo)) return;

            // La clave de la devolución en Kardex: los movimientos del reembolso quedan ligados a ésta.
            _idDevolucionKardex = LeerClaveDevolucionEnTrx(cnnTrx, trxMov, folioMov);
            // A key of 0 means none was found, so the refund movements carry no return link
            // instead of a zero id.
            long? origenDev = _idDevolucionKardex > 0 ? _idDevolucionKardex : (long?)null;

            // A precio de venta, no a costo.
            decimal valorDev = ValorDevueltoEnTrx(cnnTrx, trxMov, lineas, true);
            // The value is kept on the form after this call, whether or not a refund follows.
            _valorDevolucionLanvevik = valorDev;

            // Sin valor devuelto no hay nada que reembolsar.
            if (valorDev <= 0) return;

            // The reference ties every refund movement together. With a ticket it is the sale
            // folio; without one it is the trimmed movement folio, or the current time to the
            // minute when there is no folio, so two folio-less returns in the same minute share a
            // reference.
            string refDev = _idVentaDevolucion > 0
                ? "DEV-" + _folioVentaDevolucion
                : (string.IsNullOrWhiteSpace(folioMov)
                    ? $"DEV-{IxriZo.Configuracion.HorarioSistema.Ahora():yyyyMMddHHmm}"
                    : "DEV-" + folioMov.Trim());
            string obsDev = _idVentaDevolucion > 0
                ? "Devolución de mercancía del ticket " + _folioVentaDevolucion
                : "Devolución de mercancía (sin ticket)";

            // A plan already built by the return screen wins over this one. The fallback plans
            // from the returned value alone, with 0 as the second amount and a suggested channel
            // that depends only on whether there is a customer.
            var plan = _planReembolso ?? IxriZo.Core.Devoluciones.ReembolsoDevolucion.Planear(
                new IxriZo.Core.Devoluciones.ReembolsoDatos(
                    valorDev,                                  // lo devuelto, a precio de venta
                    0m,
                    HayCliente: idClienteDev > 0),
                regresarALanvevik: false,
                canal: IxriZo.Core.Devoluciones.ReembolsoDevolucion
                    .CanalSugerido(idClienteDev > 0, false));

            // With nothing to pay through the channel, the money step is skipped, but points,
            // reservations and commission below still run.
            if (plan.PorCanal > 0m)
            {
                switch (plan.Canal)
                {
                    case IxriZo.Core.Devoluciones.CanalReembolso.AbonoCuenta:
                        AbonarDevolucionAlClienteEnTrx(trxMov, idClienteDev, plan.PorCanal, refDev, obsDev, origenDev);
                        break;

                    case IxriZo.Core.Devoluciones.CanalReembolso.ValeInterno:
                        var vale = IxriZo.Clientes.MonederoService.CrearValeDevolucion(
                            plan.PorCanal,
                            idClienteDev > 0 ? idClienteDev : (int?)null,
                            refDev, obsDev, Program.UsuarioActual?.IdUsuario, trxMov,
                            codigo: string.IsNullOrWhiteSpace(folioMov) ? null : folioMov,
                            idVentaDevolucion: _idVentaDevolucion > 0 ? _idVentaDevolucion : (int?)null,
                            idDevolucion: origenDev);

                        _valeGenerado = vale.Item2;
                        _valeImporte  = plan.PorCanal;
                        break;

                    case IxriZo.Core.Devoluciones.CanalReembolso.FormaOriginal:
                        // Si hay un reintegro planeado, solo se abona a la cuenta la parte que
                        // ese plan indica; si no, se abona todo lo del canal.
                        if (_reintegroPendiente != null)
                        {
                            // With a pending reintegration plan, the account gets only the part
                            // that plan assigns to it, which may be zero. Otherwise the whole
                            // channel amount is credited.
                            if (_reintegroPendiente.AbonoCuentaCliente > 0m)
                                AbonarDevolucionAlClienteEnTrx(trxMov, idClienteDev,
                                    _reintegroPendiente.AbonoCuentaCliente, refDev, obsDev, origenDev);
                        }
                        else
                        {
                            AbonarDevolucionAlClienteEnTrx(trxMov, idClienteDev, plan.PorCanal, refDev, obsDev, origenDev);
                        }
                        break;
                }
            }

            // Los puntos van DESPUÉS del dinero y no dependen del canal que se eligió.
            if (idClienteDev > 0)
                RevertirPuntosDevolucionEnTrx(trxMov, idClienteDev, valorDev, refDev);

            // ── RESERVAS: SE LIBERAN ───────────────────────────────────────────────────────
            //
            // Con ticket se liberan las reservas de promociones de la venta devuelta.
            //
            // Va formando parte de la MISMA transacción.
            if (_idVentaDevolucion > 0)
                IxriZo.Precios.PromocionesConsumoService.LiberarPorDevolucionEnTx(
                    trxMov, _idVentaDevolucion, refDev, Program.UsuarioActual?.IdUsuario);

            // The commission is reversed last, in the same transaction, after the money, points
            // and reservations.
            RevertirComisionDevolucionEnTrx(trxMov, lineas, refDev);
        }

        private void RevertirComisionDevolucionEnTrx(
            Microsoft.Data.SqlClient.SqlTransaction trxMov,
            System.Collections.Generic.List<InventarioService.LineaMovimiento> lineas,
            string refDev)
        {
            // Commission is tied to a sale, so a return without a ticket has nothing to reverse.
            if (_idVentaDevolucion <= 0 || lineas == null || lineas.Count == 0) return;

            var devueltos = new System.Collections.Generic.List<(int IdArticulo, decimal Cantidad, decimal TotalCobrado, decimal? Precio)>(lineas.Count);
            foreach (var l in lineas)
            {
                // Lines with no article or no positive quantity are left out. If none remain, the
                // service is not called.
                if (l.IdArticulo <= 0 || l.Cantidad <= 0) continue;
                // The charged total is rounded to cents with halves away from zero; 3 units at
                // 19.995 give 59.985, stored as 59.99. Precio is the total cost of the line, or
                // null when the line has no positive unit cost.
                devueltos.Add((l.IdArticulo, l.Cantidad,
                    TotalCobrado:  System.Math.Round(l.Cantidad * l.PrecioVenta, 2, MidpointRounding.AwayFromZero),
                    Precio:        l.CostoUnitario > 0 ? l.CostoUnitario * l.Cantidad : (decimal?)null));
            }
            if (devueltos.Count == 0) return;

            new IxriZo.Restaurante.ComisionService().RevertirPorDevolucion(
                _idVentaDevolucion,
                devueltos,
                $"Devolución {refDev}: se retira la comisión de lo que regresó.",
                Program.UsuarioActual?.IdUsuario,
                trxMov);
        }


        private static void RevertirRecetaDevolucionEnTrx(
            Microsoft.Data.SqlClient.SqlTransaction trxMov,
            int idVenta,
            System.Collections.Generic.List<InventarioService.LineaMovimiento> lineas)
        {
            if (idVenta <= 0 || lineas == null || lineas.Count == 0) return;

            // Lines for the same article are merged by adding their quantities. Two lines of
            // article 7 with 1 and 2 units become {7: 3}.
            var devueltos = lineas
                .Where(l => l.IdArticulo > 0 && l.Cantidad > 0)
                .GroupBy(l => l.IdArticulo)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Cantidad));
            if (devueltos.Count == 0) return;

            IxriZo.Ventas.RecetasPosPersistence.RevertirPorDevolucionEnTrx(
                trxMov, idVenta, devueltos);
        }

        /// <summary>
        /// El total de la devolución, a precio de venta.
        ///
        /// Con ticket se CALCULA desde el ticket — y NO desde la grilla
        /// (ver <see cref="ComputarValorDevolucionDesdeTicket"/>). Sin ticket se suma la grilla:
        /// cantidad por precio vendido o, si no lo hay, por costo.
        /// </summary>
        private decimal ValorDevueltoEnTrx(
            Microsoft.Data.SqlClient.SqlConnection cnnTrx,
            Microsoft.Data.SqlClient.SqlTransaction trxMov,
            System.Collections.Generic.List<InventarioService.LineaMovimiento> lineas,
            bool yaAsentada)
        {
            if (_idVentaDevolucion > 0)
                return ComputarValorDevolucionDesdeTicket(cnnTrx, trxMov, lineas, _idVentaDevolucion, yaAsentada);
            // Without a ticket the value comes from the grid. Rows marked deleted are excluded,
            // since reading their fields would throw.
            return _dtDetalle.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted)
                .Sum(r =>
                {
                    decimal cant  = ToDecimal(r["Cantidad"]);
                    decimal pVend = ToDecimal(r["PrecioVendido"]);
                    // A row with no sold price is valued at cost. For example, 2 units with cost
                    // 40 give 80.
                    if (pVend <= 0m) pVend = ToDecimal(r["Costo"]);
                    return cant * pVend;
                });
        }


        /// <summary>
        /// Qué precio se le congela a cada renglón en su KARDEX.
        ///
        /// Se toma el precio vendido de la grilla. Solo en una devolución sin ticket y sin
        /// precio vendido se usa el costo del renglón.
        /// </summary>
        private decimal PrecioQueSeCongela(DataRow r, string tipo)
        {
            decimal precio = _dtDetalle.Columns.Contains("PrecioVendido") ? ToDecimal(r["PrecioVendido"]) : 0m;

            // With a ticket, or for a movement that is not a return, the sold price is frozen as
            // read, even when it is 0. Cost is used only for a return without a ticket.
            if (_idVentaDevolucion > 0 || precio > 0m || !EsDevolucion(tipo)) return precio;

            // A grid without a Costo column freezes 0.
            if (!_dtDetalle.Columns.Contains("Costo")) return 0m;
            return ToDecimal(r["Costo"]);
        }



        /// <summary>
        /// El id del documento en cajas, según quién emitió la devolución: el del ticket cuando
        /// lo hay, y la clave de la devolución en el Kardex cuando no.
        /// </summary>
        private int? DocumentoDeCaja()
        {
            if (_idVentaDevolucion > 0) return _idVentaDevolucion;
            // origen_id del ticket es BIGINT en movimientos_inventario, int en la caja.
            return _idDevolucionKardex > 0 && _idDevolucionKardex <= int.MaxValue
                ? (int)_idDevolucionKardex : (int?)null;
        }

        /// <summary>El origen de la CAJA que corresponde al documento de <see cref="DocumentoDeCaja"/>.</summary>
        private string OrigenDeCaja()
        {
            if (_idVentaDevolucion > 0) return OrigenDevolucion;
            // With no cash document there is no origin either, so both values are null together.
            return DocumentoDeCaja().HasValue ? OrigenDevolucionSinTicket : null;
        }

        /// <summary>
        /// Clave de la devolución en Kardex (<c>BIGINT</c>): mínimo <c>id</c> entre los
        /// movimientos con ese <c>folio</c> y origen de devolución.
        /// </summary>
        private static long LeerClaveDevolucionEnTrx(
            Microsoft.Data.SqlClient.SqlConnection cnnTrx,
            Microsoft.Data.SqlClient.SqlTransaction trxMov,
            string folioMov)
        {
            if (string.IsNullOrWhiteSpace(folioMov)) return 0;
            // The key is the smallest id among the return's movements with this folio, so every
            // line of the same return resolves to the same key.
            string sql = "SELECT MIN(mi.id) FROM dbo.movimientos_inventario mi " +
                         "WHERE mi.folio = @f AND mi.origen_documento = @o " +
                         "AND mi.tipo_movimiento IN ('C','D','P','E','I')";
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cnnTrx, trxMov))
            {
                // The folio is trimmed here the same way the refund reference trims it.
                cmd.Parameters.Add("@f", System.Data.SqlDbType.NVarChar, 50).Value = folioMov.Trim();
                cmd.Parameters.Add("@o", System.Data.SqlDbType.NVarChar, 30).Value = OrigenDevolucion;
                object val = cmd.ExecuteScalar();
                // MIN over no rows gives NULL, which maps to 0, meaning "no key". Callers treat 0
                // as absent.
                return val == null || val == DBNull.Value ? 0L : Convert.ToInt64(val);
            }
        }

        /// <summary>
        /// Abona el reembolso a la cuenta del cliente. Si falla, el movimiento se reporta como
        /// fallido — porque el cliente se quedaría sin el reembolso.
        /// </summary>
        private void AbonarDevolucionAlClienteEnTrx(
            Microsoft.Data.SqlClient.SqlTransaction trxMov,
            int idClienteDev,
            decimal monto,
            string refDev,
            string obsDev,
            long? idDevolucion)
        {
            // Without a customer or a positive amount there is no account to credit, so nothing is
            // written and no error is raised.
            if (idClienteDev <= 0 || monto <= 0m) return;
            try
            {
                IxriZo.Clientes.MovimientosClientesService.RegistrarMovimiento(
                    idCliente:      idClienteDev,
                    concepto:       "Devolucion",
                    monto:          monto,
                    idVenta:        _idVentaDevolucion > 0 ? _idVentaDevolucion : (int?)null,
                    referencia:     refDev,
                    observaciones:  obsDev,
                    idUsuario:      Program.UsuarioActual?.IdUsuario,
                    trx:            trxMov,
                    idDevolucion:   idDevolucion);
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Error(
                    $"[SaldoCliente.Dev] no se pudo abonar {monto:C2} al cliente {idClienteDev} " +
                    $"por la devolución {refDev}", ex);
                // Rethrowing aborts the shared transaction, so the stock movement is not saved
                // without the customer's credit. The original error stays as the inner exception.
                throw new InvalidOperationException(
                    $"La devolución NO se registró: no se pudo abonar {monto:C2} a la cuenta del " +
                    $"cliente.\n\nDetalle: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Los PUNTOS que corresponden a la mercancía que se está devolviendo: primero se le
        /// regresan al cliente los puntos con los que pagó lo devuelto, y después se descuentan
        /// los puntos que la compra le hizo ganar.
        /// </summary>
        private void RevertirPuntosDevolucionEnTrx(
            Microsoft.Data.SqlClient.SqlTransaction trxMov,
            int idClienteDev, decimal valorDev, string refDev)
        {
            // The notice is cleared on each call, so a message from an earlier return never shows
            // up for this one.
            _avisoPuntosDevolucion = null;
            if (_idVentaDevolucion <= 0 || idClienteDev <= 0 || valorDev <= 0m) return;

            // PUNTOS QUE SE GASTARON PAGANDO LO QUE SE DEVUELVE
            //
            // Se restituyen ANTES que los ganados y en su propio `try`: si esto falla, la
            // devolución completa se aborta. La reversa de los ganados, en cambio, solo avisa.
            try
            {
                // Lo que se regresó en puntos según el plan de reintegro.
                decimal devueltoEnPuntos = _reintegroPendiente?.Retiros?
                    .Where(r => IxriZo.Clientes.PuntosClientesService.EsFormaPorPuntos(r.IdFormaPago))
                    .Sum(r => r.Monto) ?? 0m;

                // Restitution is attempted only when the plan actually returned something through
                // a points payment method.
                if (devueltoEnPuntos > 0m)
                {
                    // Cuánto de la venta fue cubierto por puntos canjeados.
                    decimal pagadoEnPuntos = 0m;

                    // Lo que ya se reintegró en puntos por este documento en la caja.
                    decimal devueltoAlCliente = IxriZo.Cajas.CajaService.ObtenerReintegradoPorDocumento(
                        _idVentaDevolucion, OrigenDevolucion).Where(r => IxriZo.Clientes.PuntosClientesService.EsFormaPorPuntos(r.IdFormaPago)).Sum(r => r.Monto);

                    foreach (var f in IxriZo.Cajas.VentasPagosHelper.ObtenerPagosPorVenta(_idVentaDevolucion))
                    {
                        int idFP = f.Item1;
                        decimal m = f.Item3;
                        if (IxriZo.Clientes.PuntosClientesService.EsFormaPorPuntos(idFP))
                            pagadoEnPuntos += m;
                    }

                    // The amount reintegrated counts both what this plan returns in points and
                    // what the register already returned in points for the same document. The
                    // service can then weigh that total against what the sale paid in points.
                    decimal creditoPuntos = IxriZo.Clientes.PuntosClientesService.RestituirCanjePorDevolucion(
                        _idVentaDevolucion, idClienteDev,
                        pesosPorPuntosAcumulado: devueltoEnPuntos + devueltoAlCliente,
                        pesosCobradosConPuntos: pagadoEnPuntos,
                        refDev, Program.UsuarioActual?.IdUsuario, trxMov);

                    if (creditoPuntos > 0m)
                        _avisoPuntosDevolucion =
                            $"Puntos de lealtad: se le regresaron al cliente {creditoPuntos:N0} puntos con los que pagó lo devuelto.";
                }
            }
            catch (Exception exCanje)
            {
                throw new InvalidOperationException(
                    "La devolución NO se registró: no se pudieron regresar los puntos con los que se pagó.\n\nDetalle: " + exCanje.Message, exCanje);
            }

            try
            {
                var plan = IxriZo.Clientes.PuntosClientesService.ReversarPorDevolucion(
                    idVenta:        _idVentaDevolucion,
                    idCliente:      idClienteDev,
                    importeDevueltoAhora: valorDev,
                    referencia:     refDev,
                    idUsuario:      Program.UsuarioActual?.IdUsuario,
                    trx:            trxMov);

                // This message is appended after any restitution message, and only when part of
                // the earned points could not be deducted. The total shown is the points deducted
                // plus the part not applied.
                if (plan.NoAplicado > 0m)
                    _avisoPuntosDevolucion =
                        (_avisoPuntosDevolucion == null ? "" : _avisoPuntosDevolucion + "\n\n") +
                        $"Puntos de lealtad: se descontaron {plan.Puntos:N0} de los {plan.Puntos + plan.NoAplicado:N0} " +
                        $"que correspondían a lo devuelto.\n\n{plan.Motivo}";
            }
            catch (Exception ex)
            {
                // Los puntos son lealtad, no el dinero: NO se aborta una devolución real por
                // un saldo de puntos que no cuadra — pero SÍ se avisa al cajero y se deja
                // huella, para no perder la trazabilidad de un error de cálculo.
                IxriZo.Helpers.AppLogger.Error(
                    $"[Puntos.Devolucion] venta {_idVentaDevolucion}, cliente {idClienteDev}, " +
                    $"devuelto {valorDev:C2} ({refDev}): NO se revirtieron los puntos. La devolución SÍ se guarda.", ex);
                // If reversing earned points fails, the return still commits. The cashier is told
                // to adjust the points by hand.
                _avisoPuntosDevolucion =
                    "No se pudieron descontar los puntos de lealtad de la mercancía devuelta.\n\n" +
                    $"Detalle: {ex.Message}" + "\n\n" +
                    "La devolución SÍ quedó registrada. Los puntos se pueden ajustar a mano " +
                    "desde Clientes → Puntos de Clientes.";
            }
        }

        /// <summary>
        /// El total a devolver, calculado desde la VENTA — no desde lo escrito en la grilla
        /// (ver <see cref="DevolucionValuacionService"/>).
        /// </summary>
        private static decimal ComputarValorDevolucionDesdeTicket(
            Microsoft.Data.SqlClient.SqlConnection cnn,
            Microsoft.Data.SqlClient.SqlTransaction trx,
            System.Collections.Generic.List<InventarioService.LineaMovimiento> lineas,
            int idVenta, bool yaAsentada)
        {
            // An empty return or a missing sale is worth 0, which makes the caller skip the
            // refund.
            if (lineas.Count == 0 || idVenta <= 0) return 0m;
            return DevolucionValuacionService.ValorDeLaDevolucion(
                cnn, trx, idVenta, PiezasDeLasLineas(lineas), yaAsentada);
        }

        /// <summary>
        /// El precio vendido para una devolución: sin ticket, el precio de lista del artículo;
        /// con ticket regresa 0.
        /// </summary>
        private decimal ObtenerPrecioVendidoParaDevolucion(int idArticulo)
        {
            if (_idVentaDevolucion <= 0)
                return ObtenerPrecioListaArticulo(idArticulo);

            // With a ticket, 0 is returned on purpose, because the value comes from the sale's own
            // valuation and not from a list price.
            return 0m;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }
    }
}
