/*
 * Handles checkout and printing for a restaurant order. The order can be charged in one payment,
 * which is delegated to FlujoCobroComanda. It can be split into parts that are each charged in
 * their own payment dialog and then closed as a single sale. It can also be printed and closed
 * without payment, reprinted or cancelled. Line data lives in _dtDetalle, where rows with Status 5
 * are left out of every total. CompletarImportes fills Importe and Precio for each row, and
 * ActualizarTotales reads them to build the subtotal, discount or charge, and total labels. During
 * a split, approved terminal and NetPay orders pile up in lists that are handed for reversal if a
 * part is abandoned or the close throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Bancario;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Restaurante;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante;

public partial class FrmComanda : XtraForm
{
    /// <summary>
    /// Corte y cobro de una cuenta dividida: cada parte puede imprimir su subcuenta y se cobra por
    /// separado con su propia forma de pago; al final la comanda se cierra en una sola venta con los
    /// pagos de todas las partes.
    /// </summary>
    private void btnDividirCuenta_Click(object sender, EventArgs e)
    {
        // Permission to split is checked before anything else, so a refused user leaves the order
        // and its clock untouched.
        if (!Security.RoleGuard.RequirePermission(this, "FUNC_REST_DIVIDIR_CUENTA", "Separar la cuenta")) return;
        // A false result from the clock step aborts the whole split.
        if (!DetenerRelojAntesDeCobrar()) return;

        if (_dtDetalle.Rows.Count == 0)
        { XtraMessageBox.Show("La comanda está vacía.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        // Only rows whose Status is not 5 count toward the total offered to the split dialog.
        decimal totalComanda = ObtenerTotalComanda();
        using var frm = new FrmDividirCuenta(_idComanda, totalComanda);
        if (frm.ShowDialog(this) != DialogResult.OK) return;
        // The dialog can return OK with no parts; that case is treated like a cancel.
        if (frm.SubCuentas.Count == 0) return;

        // Confirmación del corte: qué partes van a cobrarse y por cuánto.
        var resumen = new StringBuilder();
        resumen.AppendLine("División confirmada:");
        foreach (var sc in frm.SubCuentas) resumen.AppendLine($"  · {sc.Etiqueta}: {sc.Total:C2}");
        resumen.AppendLine();
        resumen.AppendLine("¿Continuar al cobro? Cada parte se cobrará por separado.");
        if (XtraMessageBox.Show(resumen.ToString(), "Confirmar división",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // Charging the parts needs a separate permission, so a user may confirm the split and
        // still be stopped here before any money is taken.
        if (!Security.RoleGuard.RequirePermission(this, "FUNC_REST_CERRAR_MESA",
            "Cobrar las partes de la cuenta")) return;

        // The cash context must exist; its IdTienda, IdCaja and IdAlmacen are dereferenced with !
        // when the sale is closed.
        var ctx = ContextoCaja.EfectivoOAvisar(this);
        if (ctx == null) return;

        // The user is asked once about printing, and that answer applies to every part.
        bool imprimir = XtraMessageBox.Show("¿Imprimir un comprobante (no fiscal) por cada parte?",
            "Imprimir subcuentas", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

        // Cobro por parte: cada división se cobra por separado; los pagos se acumulan para el cierre.
        decimal recibidoTotal = 0m, cambioTotal = 0m;
        // Starts at 1 and is overwritten by each part's principal payment method, so the last part
        // decides it. With a cash part followed by a card part, the sale gets the card's method
        // id.
        int idFormaPago = 1;
        var pagosTodasPartes = new List<ComandaService.PagoVenta>();
        var ordenesCobradas = new List<string>(); // órdenes de terminal aprobadas: se reversan si se abandona la división
        var txnNetPay = new List<string>();       // NetPay aprobadas: para vincularlas a su venta
        var ordenesNetPay = new List<string>();   // órdenes NetPay aprobadas: se reversan si se abandona o falla el cierre
        var observacionesPartes = new List<string>();

        var imp = new ComandaPrintService();
        foreach (var sc in frm.SubCuentas)
        {
            if (imprimir)
            {
                // A print failure is only logged, so charging that part still goes ahead.
                try { imp.ImprimirSubCuenta(_idComanda, sc.Etiqueta, sc.Total, sc.IdsDetalle, null, null, sc.Compartido, "SUBCUENTA"); }
                catch (Exception ex) { AppLogger.Debug($"[FrmComanda] {ex.Message}"); }
            }

            // Each part gets its own payment dialog for that part's total, with the same loyalty
            // customer preselected.
            using var frmCobro = new FrmCobroComanda(sc.Total, idClienteInicial: _idClienteLealtad);
            // The reference includes the part label so each part's charge can be told apart. For
            // example, order 120 with part "Mesa A" gives "COMANDA:120:Mesa A".
            frmCobro.EstablecerReferenciaCobro($"COMANDA:{_idComanda}:{sc.Etiqueta}");
            // REST_PROPINA_OCULTA: el cobro no considera la propina.
            if (OpcionesRestauranteConfig.Casilla("REST_PROPINA_OCULTA"))
                frmCobro.OcultarPropina();
            frmCobro.Text = $"Cobro · {sc.Etiqueta} ({sc.Total:C2})";
            if (frmCobro.ShowDialog(this) != DialogResult.OK)
            {
                // El cobro de una parte no se concretó: se cancela el resto de la división y se reversan
                // los cargos de tarjeta ya aprobados de las partes anteriores.
                if (ordenesCobradas.Count > 0 || ordenesNetPay.Count > 0)
                {
                    // ReversarOrdenes returns the orders it could not reverse; an empty list means
                    // every approved card charge was undone.
                    var fallosDiv = FrmCobroComanda.ReversarOrdenes(this, ordenesCobradas, ordenesNetPay, "división abandonada");
                    if (fallosDiv.Count == 0)
                        XtraMessageBox.Show(
                            "División cancelada: los cargos de tarjeta de las partes ya cobradas fueron REVERSADOS.\n" +
                            "Si recibió efectivo de alguna parte, devuélvalo — la cuenta queda completa y sin cobrar.",
                            "División cancelada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else
                        XtraMessageBox.Show(
                            "División cancelada, pero NO se pudo reversar en la terminal:\n  " +
                            string.Join("\n  ", fallosDiv) +
                            "\n\nCancele esos cargos manualmente en el portal del banco. Si recibió efectivo, " +
                            "devuélvalo — la cuenta queda completa y sin cobrar.",
                            "División cancelada", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Returning here skips the cash-only warning below, because both messages
                    // above already tell the user to give back any cash.
                    return;
                }
                // No card charges exist, but earlier parts took cash. No sale has been recorded
                // yet, so the only step is to warn the user to return it.
                if (recibidoTotal > 0)
                    XtraMessageBox.Show(
                        "División cancelada. Si recibió efectivo de alguna parte, devuélvalo — la cuenta queda completa y sin cobrar.",
                        "División cancelada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Received and change add up over all parts. With part A receiving 500 with 50 change
            // and part B receiving 300 with none, the totals are 800 and 50, which feed the final
            // ticket and message.
            recibidoTotal += frmCobro.Recibido;
            cambioTotal += frmCobro.Cambio;
            idFormaPago = frmCobro.IdFormaPagoPrincipal;
            // Each part's notes carry its label; they are joined with " · " into the sale's
            // observations at close.
            if (frmCobro.Observaciones.Length > 0) observacionesPartes.Add($"{sc.Etiqueta}: {frmCobro.Observaciones}");
            ordenesCobradas.AddRange(frmCobro.OrdenesTerminalAprobadas);
            txnNetPay.AddRange(frmCobro.TxnNetPayAprobados);
            ordenesNetPay.AddRange(frmCobro.OrdenesNetPayAprobadas);
            // Each part's payments are converted against that part's own total, not the whole
            // order, before being merged with the other parts.
            pagosTodasPartes.AddRange(ConstruirPagosNetos(frmCobro.Pagos, sc.Total));

            // Change is shown right after each part is paid, while that customer is still present.
            if (frmCobro.Cambio > 0)
                XtraMessageBox.Show($"Cambio: {frmCobro.Cambio:C2}", sc.Etiqueta,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // Cierre: la comanda se cierra en una sola venta con los pagos de todas las partes.
        try
        {
            // All parts close into one sale. If no payments or notes were collected, null is
            // passed for them. The user id falls back to 1 when there is no current user, and
            // credit-over-limit approval is judged on the combined payments. Any exception here,
            // while linking or while printing goes to ManejarCierreFallido with the approved
            // orders.
            int idVenta = _service.CerrarComanda(_idComanda, idFormaPago, ClienteParaCierre(), Program.UsuarioActual?.IdUsuario ?? 1,
                ctx.IdTienda!.Value, ctx.IdCaja!.Value, ctx.IdAlmacen!.Value, _tasaIva,
                pagosTodasPartes.Count > 0 ? pagosTodasPartes : null,
                observacionesPartes.Count > 0 ? string.Join(" · ", observacionesPartes) : null,
                AutorizarCreditoSobreLimiteSiHaceFalta(pagosTodasPartes));

            // Cada cobro aprobado se vincula a la venta por su referencia.
            foreach (var refer in ordenesCobradas)
                TransaccionTerminalRepo.VincularVentaPorReferencia(idVenta, refer);
            // NetPay links take the reference first and then the sale id, the reverse of the
            // terminal repository call above; both need the sale id, so they run after the close.
            foreach (var refer in txnNetPay)
                IxriZo.Pagos.NetPay.NetPayPagoService.VincularVenta(refer, idVenta);

            // The ticket shows the combined received amount and change from all parts.
            ImprimirTicketComanda(idVenta, recibidoTotal, cambioTotal);
            FinalizarCobroExitoso(idVenta, $"Venta #{idVenta} generada.\nTotal cobrado: {recibidoTotal:C2}");
        }
        catch (Exception ex) { ManejarCierreFallido(ex, ordenesCobradas, ordenesNetPay); }
    }

    /// <summary>Cierra la cuenta sin cobrarla: se imprime y el cobro queda para el módulo de Pagos (caja).</summary>
    private void CerrarSinCobrar()
    {
        // If the account cannot be printed, nothing is closed.
        if (!CuentaSePuedeImprimir("Cerrar")) return;
        try
        {
            var config = new IxriZo.Configuracion.ConfigService();
            // Uses the same legend key as the print-account button, so both tickets carry the same
            // text.
            string leyenda = config.Get("REST_LEYENDA_CUENTA");
            var imp = new ComandaPrintService();
            var lineas = imp.ImprimirCuenta(_idComanda, leyenda: leyenda);
            // Marking the table logs its own errors and does not throw, so a failed status update
            // still lets the form close.
            MarcarMesaCuentaPedida();
            XtraMessageBox.Show("Cuenta cerrada e impresa.\nEl cobro se realiza en el módulo de Pagos (caja).\n\n" +
                string.Join("\n", lineas), "Cerrar", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // OK is returned to the caller even though no sale exists; the charge is left for the
            // Pagos module.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        { XtraMessageBox.Show(ex.Message, "Cerrar", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Runs both updates in one transaction and logs failures instead of showing them, so printing
    /// is never blocked by this status change.
    /// </summary>
    private void MarcarMesaCuentaPedida()
    {
        // Cuenta impresa: la comanda abierta pasa a Status 4 (cuenta pedida) y, si se actualizó,
        // también la mesa.
        try
        {
            using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
            cnn.Open();
            using var transaccion = cnn.BeginTransaction();
            try
            {
                // Only an order with no sale and a status other than 5 or 6 is changed, with a
                // NULL status counted as 1. The table is updated only when exactly one order row
                // changed, so a closed or cancelled order never marks its table.
                const string sql = @"
                        UPDATE dbo.MaestroComandas SET Status = 4
                        WHERE  IdComanda = @ic AND IdVenta IS NULL AND ISNULL(Status, 1) NOT IN (5, 6);
                        IF @@ROWCOUNT = 1
                            UPDATE dbo.Mesas SET Status = 4 WHERE IdMesa = @id;";
                using var cmd = new SqlCommand(sql, cnn, transaccion);
                cmd.Parameters.AddWithValue("@id", _idMesa);
                cmd.Parameters.AddWithValue("@ic", _idComanda);
                cmd.ExecuteNonQuery();
                // Both updates commit together. On error the rollback runs and the exception is
                // rethrown to the outer catch, which only logs it.
                transaccion.Commit();
            }
            catch { transaccion.Rollback(); throw; }
        }
        catch (Exception ex) { AppLogger.Debug($"[FrmComanda] {ex.Message}"); }
    }

    /// <summary>
    /// Received and change default to 0 when the caller has no amounts to show.
    /// </summary>
    private void ImprimirTicketComanda(int idVenta, decimal recibidoCliente = 0m, decimal cambioDevuelto = 0m)
    {
        FlujoCobroComanda.ImprimirTicket(idVenta, _nombreMesero, recibidoCliente, cambioDevuelto);
    }

    private void btnImprimirCuenta_Click(object sender, EventArgs e)
    {
        // This step uses the printing variant of the clock check; a false result aborts the print.
        if (!OfrecerDetenerRelojAntesDeImprimir()) return;
        if (_dtDetalle.Rows.Count == 0)
        { XtraMessageBox.Show("La comanda está vacía.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // This is the same printability gate as closing without payment, checked after the
        // empty-order test.
        if (!CuentaSePuedeImprimir("Cuenta")) return;
        try
        {
            // Leyenda configurable del ticket de cuenta (clave REST_LEYENDA_CUENTA).
            var config = new IxriZo.Configuracion.ConfigService();
            string leyenda = config.Get("REST_LEYENDA_CUENTA");
            var imp = new ComandaPrintService();
            var lineas = imp.ImprimirCuenta(_idComanda, leyenda: leyenda);
            MarcarMesaCuentaPedida();    // cuenta impresa → mesa "por cobrar" (indicador en el plano)
            XtraMessageBox.Show(string.Join("\n", lineas), "Cuenta",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        { XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void btnReimprimir_Click(object sender, EventArgs e)
    {
        // A supervisor can authorize the reprint when the user lacks the permission.
        if (!Security.RoleGuard.RequirePermissionOSupervisor(this, "FUNC_REST_REIMPRIMIR", "Reimprimir la comanda")) return;
        try
        {
            var imp = new ComandaPrintService();
            var lineas = imp.ImprimirComanda(_idComanda);
            XtraMessageBox.Show(string.Join("\n", lineas), "Reimpresión",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        { XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void btnCancelarComanda_Click(object sender, EventArgs e)
    {
        if (!Security.RoleGuard.RequirePermissionOSupervisor(this, "FUNC_REST_CANCELAR_COMANDA", "Cancelar la comanda completa")) return;
        if (XtraMessageBox.Show("¿Cancelar TODA la comanda de la mesa " + _numMesa + "?\nEsto libera la mesa.",
                "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        // A null reason means the prompt was dismissed, so nothing is cancelled.
        string? motivoCancelacion = PedirMotivoCancelarComanda();
        if (motivoCancelacion == null) return;

        try
        {
            _service.CancelarComanda(_idComanda, motivoCancelacion, IdUsuarioActor);
            XtraMessageBox.Show("Comanda cancelada y mesa liberada.", "OK",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Cancel is returned to the caller so a cancelled order is not taken as a completed
            // one.
            DialogResult = DialogResult.Cancel;
            Close();
        }
        catch (Exception ex)
        { XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void btnCobrar_Click(object sender, EventArgs e)
    {
        if (!DetenerRelojAntesDeCobrar()) return;

        if (_dtDetalle.Rows.Count == 0)
        { XtraMessageBox.Show("La comanda está vacía.", "Aviso",
            MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        // Con cobro en caja el mesero cierra la cuenta y el cobro se hace en Pagos; si el modo de
        // cobro permite cobrar directo, se pregunta. ForzarCobro salta esta decisión.
        if (_pagosEnCaja && !ForzarCobro)
        {
            // Decision table for this step. With payments at the register and no direct charging,
            // the account is always closed without payment. With direct charging allowed, Yes
            // charges here, No closes without payment, and Cancel or closing the box does nothing.
            if (!_cobroDirectoEnCaja)
            {
                CerrarSinCobrar();
                return;
            }
            var r = XtraMessageBox.Show(
                "¿Cobrar la cuenta AQUÍ?\n\nSí — cobrar ahora, en esta caja.\nNo — cerrar la cuenta y enviarla al módulo de Pagos.",
                "Cobro", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.No) { CerrarSinCobrar(); return; }
            if (r != DialogResult.Yes) return;
        }

        // The single-payment flow reports success and the new sale id; on failure nothing more
        // happens here.
        if (FlujoCobroComanda.Cobrar(this, _service, _idComanda, _tasaIva, _idClienteLealtad,
                                      _nombreMesero, out int idVenta))
            FinalizarCobroExitoso(idVenta, $"Venta #{idVenta} generada.");
    }

    /// <summary>
    /// Forwards the approved terminal and NetPay orders so the shared flow can reverse them for
    /// this order.
    /// </summary>
    private void ManejarCierreFallido(Exception ex, List<string> ordenesTerminal, List<string> ordenesNetPay)
    {
        FlujoCobroComanda.ManejarCierreFallido(this, _idComanda, ex, ordenesTerminal, ordenesNetPay);
    }

    /// <summary>Pagos del cobro → agregados netos; lógica delegada a FlujoCobroComanda.ConstruirPagosNetos.</summary>
    private static List<ComandaService.PagoVenta> ConstruirPagosNetos(
        IReadOnlyList<(int IdFormaPago, string NombreForma, decimal Monto, string TipoPago, decimal Comision)> pagos,
        decimal totalVenta)
        => FlujoCobroComanda.ConstruirPagosNetos(pagos, totalVenta);

    /// <summary>
    /// Adds up Total for rows whose Status is not 5. Rows of 100, 50 (status 5) and 30 give 130.
    /// </summary>
    private decimal ObtenerTotalComanda()
    {
        decimal total = 0;
        foreach (DataRow row in _dtDetalle.Rows)
            if (Convert.ToInt32(row["Status"]) != 5) // no cancelado
                total += Convert.ToDecimal(row["Total"]);
        return total;
    }

    /// <summary>
    /// Checks for a user table through OBJECT_ID with type 'U' on the caller's open connection; the
    /// bare name gets the dbo schema added in front.
    /// </summary>
    private static bool TablaExisteCnn(SqlConnection cnn, string nombre)
    {
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn);
        cmd.Parameters.AddWithValue("@o", "dbo." + nombre);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// Completa importe sin descuento y precio unitario de cada renglón. BeginLoadData suspende
    /// las notificaciones mientras se escriben las celdas.
    /// </summary>
    private void CompletarImportes()
    {
        // Preloads IEPS data only for rows that have an article and a nonzero discount. This
        // happens before the loop that calls ImporteSinDescuento for each row.
        _service.PrecargarIeps(_dtDetalle.Rows.Cast<DataRow>()
            .Where(r => r["DescuentoPartida"] != DBNull.Value
                     && Convert.ToDecimal(r["DescuentoPartida"]) != 0
                     && r["IdArticulo"] != DBNull.Value)
            .Select(r => Convert.ToInt32(r["IdArticulo"])));
        // The finally block ends load mode even if a row throws part way through.
        _dtDetalle.BeginLoadData();
        try
        {
            foreach (DataRow row in _dtDetalle.Rows)
            {
                // Missing values are read as 0, so a row with no article gets article id 0.
                decimal cant   = row["Cantidad"]        == DBNull.Value ? 0 : Convert.ToDecimal(row["Cantidad"]);
                decimal total  = row["Total"]           == DBNull.Value ? 0 : Convert.ToDecimal(row["Total"]);
                decimal desc   = row["DescuentoPartida"] == DBNull.Value ? 0 : Convert.ToDecimal(row["DescuentoPartida"]);
                decimal pGuard = row["PrecioGuardado"]  == DBNull.Value ? 0 : Convert.ToDecimal(row["PrecioGuardado"]);
                int idArt      = row["IdArticulo"]      == DBNull.Value ? 0 : Convert.ToInt32(row["IdArticulo"]);

                // The undiscounted amount also depends on whether this is a platform order.
                decimal importeSD = _service.ImporteSinDescuento(idArt, cant, pGuard, desc, total, _esOrdenPlataforma);
                row["Importe"] = importeSD;
                // The unit price comes from the undiscounted amount, the quantity and the saved
                // price.
                row["Precio"]  = Core.Restaurante.TotalesCuenta.PrecioUnitario(importeSD, cant, pGuard);
            }
        }
        finally { _dtDetalle.EndLoadData(); }
    }

    private void ActualizarTotales()
    {
        decimal subtotalDesc = 0, totalActual = 0;

        // MaestroComandas.Total: el total guardado de la comanda.
        try
        {
            // If the stored total cannot be read, the error is logged and the total stays at 0,
            // which triggers the fallback below.
            using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
            cnn.Open();
            using var cmd = new SqlCommand("SELECT ISNULL(Total,0) FROM dbo.MaestroComandas WHERE IdComanda = @id", cnn);
            cmd.Parameters.AddWithValue("@id", _idComanda);
            var result = cmd.ExecuteScalar();
            if (result != null && result != DBNull.Value)
                totalActual = Convert.ToDecimal(result);
        }
        catch (Exception ex) { AppLogger.Debug($"[FrmComanda] totales: {ex.Message}"); }

        decimal subtotalBrutoAgg = 0;
        foreach (DataRow row in _dtDetalle.Rows)
        {
            // For non-cancelled rows, the discounted subtotal uses Importe, or the row's Total
            // when Importe is null.
            if (Convert.ToInt32(row["Status"]) != 5) // excluir cancelados
            {
                decimal lineTotalCli = Convert.ToDecimal(row["Total"]);
                subtotalBrutoAgg += lineTotalCli;
                subtotalDesc += row["Importe"] == DBNull.Value ? lineTotalCli : Convert.ToDecimal(row["Importe"]);
            }
        }

        // A stored total of 0 or one that could not be read is replaced by the row sum.
        // Non-cancelled rows totalling 230 then show 230.
        if (totalActual == 0) totalActual = subtotalBrutoAgg; // fallback

        // Renglones returns the display rows; the last one holds the total.
        var r1 = Core.Restaurante.TotalesCuenta.Renglones(subtotalDesc, totalActual, "TOTAL:");
        var subRow   = r1.FirstOrDefault(r => r.Rotulo == "Subtotal:");
        var descRow  = r1.FirstOrDefault(r => r.Rotulo == "Descuento:" || r.Rotulo == "Cargo:");
        bool esCargo = descRow.Rotulo is not null;   // la fila existe sólo con la partida de cargo/descuento

        // The subtotal and discount labels show only when a discount or charge row exists.
        lblSubtotal.Visible = esCargo;
        lblDescuento.Visible = esCargo;

        if (esCargo)
        {
            lblSubtotal.Text = $"Subtotal: {subRow.Importe:C2}";
            lblDescuento.Text = descRow.Resta
                ? $"Descuento: -{descRow.Importe:C2}"
                : $"Cargo: {descRow.Importe:C2}";
        }

        // Always shows the last row's amount, whether or not a discount or charge row exists.
        lblTotal.Text = $"TOTAL:    {r1[r1.Count - 1].Importe:C2}";
        // The button is enabled whenever any row exists, even if every row is cancelled.
        btnCobrar.Enabled = _dtDetalle.Rows.Count > 0;
    }

    protected override void Dispose(bool disposing)
    {
        // Disposes the designer components only on explicit disposal and never from a finalizer.
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }
}
