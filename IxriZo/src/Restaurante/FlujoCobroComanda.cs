/*
 * Charges a restaurant bill and turns it into a sale. Cobrar checks the register context and
 * permission, optionally sends pending items to the kitchen, and shows the payment dialog. It then
 * converts the dialog's payments into net payments with the tip split per payment method, closes
 * the comanda, links the approved card transactions to the new sale and prints the ticket. If
 * closing fails after card charges were approved, ManejarCierreFallido either asks for manual
 * reconciliation or reverses them. PostCierre reads the loyalty and stock notices left on the same
 * ComandaService instance.
 */
using DevExpress.XtraEditors;
using IxriZo.Bancario;
using IxriZo.Cajas;
using IxriZo.Clientes;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Security;
using IxriZo.Sincronizacion;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace IxriZo.Restaurante;

/// <summary>
/// Cobro de la cuenta (comandas y habitaciones) — compartido para no duplicar la forma de cobro.
/// </summary>
internal static class FlujoCobroComanda
{
    /// <summary>El vendedor es el mesero de la comanda; el ticket sale y el cajón se abre si corresponde.</summary>
    /// Devuelve true si el cobro se concretó (la terminal ya cobró si aplica).
    public static bool Cobrar(
        Form owner, ComandaService service, int idComanda, decimal tasaIva,
        int idClienteLealtad, string vendedor, out int idVenta)
    {
        // Set first so the out parameter holds 0 on every early return and on failure.
        idVenta = 0;
        // A null context ends the charge before anything is sent to the kitchen or charged. Its
        // IdTienda, IdCaja and IdAlmacen are later read with .Value.
        var ctx = IxriZo.Configuracion.ContextoCaja.EfectivoOAvisar(owner);
        if (ctx == null) return false;
        // Needs the permission or a supervisor override. A refusal returns before the kitchen
        // send.
        if (!IxriZo.Security.RoleGuard.RequirePermissionOSupervisor(owner, "FUNC_REST_CERRAR_MESA", "Cobrar la cuenta")) return false;
        // Runs before the total is read. Its own errors are shown as warnings and never stop the
        // charge.
        OrdenarPendientesAlCobrar(owner, service, idComanda);
        decimal subtotal = service.TotalParaCobro(idComanda);
        // A zero or negative total stops here, so the dialog never opens for an empty bill.
        if (subtotal <= 0m)
        {
            XtraMessageBox.Show("La cuenta no tiene importe por cobrar.", "Cobro",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // Used only to decide whether the suggested tip is preloaded.
        var cfg = new IxriZo.Configuracion.ConfigService();

        int idForma;
        decimal recibido, cambio;
        string observaciones;
        // These lists live outside the dialog's using block so the approved charges can still be
        // linked or reversed after the dialog is disposed.
        var ordenesTerminalAprobadas = new List<string>();
        var txnNetPayAprobados = new List<string>();
        var ordenesNetPayAprobadas = new List<string>();
        List<ComandaService.PagoVenta> pagos;
        using (var dlg = new FrmCobroComanda(subtotal, idClienteLealtad))
        {
            // The reference is COMANDA: plus the id, e.g. COMANDA:57.
            dlg.EstablecerReferenciaCobro($"COMANDA:{idComanda}");
            if (OpcionesRestauranteConfig.Casilla("REST_PROPINA_OCULTA"))
                dlg.OcultarPropina();
            // The tip is preloaded unless the setting, trimmed, equals FALSE in any case. A
            // missing key or "0" still preloads, while " false " does not.
            if (!string.Equals((cfg.Get("REST_PROPINA_PRECARGA") ?? "").Trim(), "FALSE", StringComparison.OrdinalIgnoreCase))
                dlg.EstablecerPropina(service.CalcularPropinaSugerida(idComanda));
            // Cancelling returns false with no sale created.
            if (dlg.ShowDialog(owner) != DialogResult.OK)
                return false;
            idForma = dlg.IdFormaPagoPrincipal;
            recibido = dlg.Recibido;
            cambio = dlg.Cambio;
            observaciones = dlg.Observaciones;
            ordenesTerminalAprobadas.AddRange(dlg.OrdenesTerminalAprobadas);
            txnNetPayAprobados.AddRange(dlg.TxnNetPayAprobados);
            ordenesNetPayAprobadas.AddRange(dlg.OrdenesNetPayAprobadas);
            // The dialog's total (subtotal) is the base against which the tip is separated from
            // each payment.
            pagos = ConstruirPagosNetos(dlg.Pagos, subtotal);
            if (dlg.Cambio > 0)
                XtraMessageBox.Show($"Cambio: {dlg.Cambio:C2}", "Cambio",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // Without a loyalty client, the sale goes to the default counter client.
        int idCliente = idClienteLealtad > 0 ? idClienteLealtad : ClienteMostrador.IdPredeterminado();
        try
        {
            // Arguments are evaluated left to right, so the over-limit credit prompt appears
            // before CerrarComanda runs. A null context id throws here and falls into the catch
            // like any other closing failure.
            idVenta = service.CerrarComanda(idComanda, idForma, idCliente,
                Program.UsuarioActual?.IdUsuario ?? 1, ctx.IdTienda.Value, ctx.IdCaja.Value, ctx.IdAlmacen.Value,
                tasaIva, pagos, observaciones,
                AutorizarCreditoSobreLimiteSiHaceFalta(owner, idCliente, pagos));
            // Linking happens only once the sale id exists.
            foreach (var referencia in ordenesTerminalAprobadas)
                TransaccionTerminalRepo.VincularVentaPorReferencia(idVenta, referencia);
            foreach (var transaccion in txnNetPayAprobados)
                IxriZo.Pagos.NetPay.NetPayPagoService.VincularVenta(transaccion, idVenta);
            // ImprimirTicket catches its own errors, so a printing problem never reaches the catch
            // below.
            ImprimirTicket(idVenta, vendedor, recibido, cambio);
            // Surte al cerrar si la casilla local lo pide (distinto del envío a cocina).
            if (OpcionesRestauranteConfig.Casilla("REST_SURTE_AL_CERRAR"))
            {
                // A dispensing failure is only logged; the charge still counts as done.
                try { service.SurtirAlCerrar(idComanda); }
                catch (Exception ex) { AppLogger.Debug("[FlujoCobro] surtir al cerrar: " + ex.Message); }
            }
            return true;
        }
        catch (Exception ex)
        {
            // Decides what happens to card charges already approved in the dialog.
            ManejarCierreFallido(owner, idComanda, ex, ordenesTerminalAprobadas, ordenesNetPayAprobadas);
            return false;
        }
    }

    /// <summary>Tras el cobro: impresión de puntos y avisos de lealtad / existencia.</summary>
    public static void PostCierre(ComandaService service, int idComanda)
    {
        // Prints only when the setting is true and the id is positive. Print errors are logged,
        // never shown.
        try
        {
            if (EsTrue(new ConfigService().Get("REST_IMPRIMIR_PUNTOS_AL_COBRAR")) && idComanda > 0)
                new ComandaPrintService().ImprimirComanda(idComanda, false, true, null);
        }
        catch (Exception ex) { AppLogger.Debug($"[FlujoCobro] impresión puntos al cobrar: {ex.Message}"); }
        // The notices are shown after the points printout attempt, whether or not it succeeded.
        string pts = service.AvisoPuntos;
        if (!string.IsNullOrEmpty(pts))
            XtraMessageBox.Show(pts, "Puntos de lealtad", MessageBoxButtons.OK, MessageBoxIcon.Information);
        string neg = service.AvisoExistencia;
        if (!string.IsNullOrEmpty(neg))
            XtraMessageBox.Show(neg, "Existencia en negativo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Autoriza o rehúsa la venta a crédito sobre el límite del cliente. Sin pagos a crédito
    /// nada cambia. Con crédito: si el límite no requiere autorización sigue solo; si la
    /// requiere, pide permiso o supervisor.
    /// </summary>
    internal static bool AutorizarCreditoSobreLimiteSiHaceFalta(
        Form owner, int idCliente, List<ComandaService.PagoVenta> pagos)
    {
        try
        {
            // Adds up the positive credit-method amounts, skipping room charges. Example: 300 on
            // credit, 200 on credit with reference HABITACION:12, and 100 cash gives credito =
            // 300.
            decimal credito = 0m;
            foreach (var p in pagos ?? new List<ComandaService.PagoVenta>())
            {
                if (p.Monto <= 0m)
                    continue;
                if ((p.Referencia ?? "").StartsWith("HABITACION:", StringComparison.Ordinal))
                    continue;
                if (FormasPagoFlags.EsCreditoClientes(p.IdFormaPago))
                    credito += p.Monto;
            }
            // The result is the authorization flag given to CerrarComanda. With no credit, or when
            // the limit needs no authorization, false is returned without prompting.
            if (credito <= 0m)
                return false;
            var ver = LimiteCreditoCliente.Revisar(idCliente, credito);
            if (!ver.RequiereAutorizacion)
                return false;
            // The reason from the limit check is shown as the prompt text.
            return RoleGuard.RequirePermissionOSupervisor(owner, "FUNC_VENTA_CREDITO_SOBRE_LIMITE", ver.Motivo);
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[FlujoCobro] autorización crédito sobre límite: {ex.Message}");
            // Any error counts as not authorized.
            return false;
        }
    }

    /// <summary>
    /// Convierte los pagos del diálogo en pagos netos, con la propina repartida por forma de pago.
    /// </summary>
    internal static List<ComandaService.PagoVenta> ConstruirPagosNetos(
        System.Collections.Generic.IReadOnlyList<(int idForma, string nombre, decimal monto, string referencia, decimal recibido)> pagos,
        decimal totalVenta)
    {
        // Each line is marked as cash or not, so the split can treat cash payments differently.
        var lineas = new List<CobroPropinaPorPago.Linea>(pagos.Count);
        foreach (var p in pagos)
            lineas.Add(new CobroPropinaPorPago.Linea(
                p.idForma, p.monto, p.recibido, CajaService.EsFormaPagoEfectivo(p.idForma)));

        var netos = new List<ComandaService.PagoVenta>();
        // Each result's Indice points back to its original dialog payment, which is where the
        // trimmed reference comes from.
        foreach (var n in CobroPropinaPorPago.RepartirNetos(totalVenta, lineas))
            netos.Add(new ComandaService.PagoVenta
            {
                IdFormaPago = n.IdFormaPago,
                Monto = n.Monto,
                Referencia = (pagos[n.Indice].referencia ?? string.Empty).Trim(),
                Propina = n.Propina,
                PropinaPorForma = true
            });
        return netos;
    }

    /// <summary>Al cobrar, envía a cocina lo pendiente si la casilla local lo pide.</summary>
    private static void OrdenarPendientesAlCobrar(Form owner, ComandaService service, int idComanda)
    {
        try
        {
            // Both the local checkbox and the permission are required. Lacking either, the step is
            // skipped silently.
            if (!OpcionesRestauranteConfig.Casilla("REST_ORDENA_AL_COBRAR"))
                return;
            if (!RoleGuard.HasPermission("FUNC_REST_ORDENAR"))
                return;
            // The send returns the items sent and the items held back for lack of stock.
            var r = service.EnviarConExistencia(idComanda, IxriZo.Configuracion.ContextoCaja.IdAlmacenRequerido, AlcanceEnvioCocina.TiemposLlamados);
            var enviados = r.Enviados;
            if (enviados.Count > 0)
            {
                // Only the items just sent are printed. Result lines starting with ✗ are the ones
                // that failed to print.
                var fallaron = new ComandaPrintService().ImprimirComanda(idComanda, true, false, enviados)
                    .FindAll(x => x.StartsWith("✗", StringComparison.Ordinal));
                if (fallaron.Count > 0)
                    XtraMessageBox.Show(owner,
                        "Lo pendiente se envió a cocina al cobrar, pero el papel no salió completo:\n\n" +
                        string.Join("\n", fallaron),
                        "Enviar a cocina", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Held items are reported, but the charge goes on.
            if (r.Retenidos.Count > 0)
                XtraMessageBox.Show(owner, r.AvisoRetenidos("al cobrar") + "\n\nEl cobro continúa.",
                    "Sin inventario suficiente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            // Any error in the send or print is shown, and the charge continues.
            XtraMessageBox.Show(owner,
                "No se pudo enviar a cocina lo pendiente: " + ex.Message + "\n\nEl cobro continúa.",
                "Enviar a cocina", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Reprints the stored sale on its own connection: header totals, item lines, then a payment
    /// summary. It opens the cash drawer and prints. Any error ends in a warning that the sale was
    /// saved.
    /// </summary>
    internal static void ImprimirTicket(int idVenta, string vendedor,
        decimal recibidoCliente = 0m, decimal cambioDevuelto = 0m)
    {
        try
        {
            using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
            cnn.Open();
            string folio = ""; decimal subtotal = 0, descuento = 0, iva = 0, ieps = 0, total = 0;
            // When the Ventas table has no IEPS column, the query selects a literal 0 instead.
            bool tieneIeps = ColExiste(cnn, "Ventas", "IEPS");
            using (var cmd = new SqlCommand(
                "SELECT ISNULL(CONVERT(nvarchar(30),Folio),'') AS Folio, ISNULL(Subtotal,0) AS Subtotal, " +
                "ISNULL(Descuento,0) AS Descuento, ISNULL(IVA,0) AS IVA, " +
                (tieneIeps ? "ISNULL(IEPS,0)" : "0") + " AS IEPS, ISNULL(Total,0) AS Total FROM dbo.Ventas WHERE IdVenta=@id", cnn))
            {
                cmd.Parameters.AddWithValue("@id", idVenta);
                using var rd = cmd.ExecuteReader();
                // If the sale row is missing, the folio stays empty and all totals stay 0.
                if (rd.Read())
                {
                    folio = rd["Folio"]?.ToString() ?? "";
                    subtotal = Convert.ToDecimal(rd["Subtotal"]); descuento = Convert.ToDecimal(rd["Descuento"]);
                    iva = Convert.ToDecimal(rd["IVA"]); ieps = Convert.ToDecimal(rd["IEPS"]); total = Convert.ToDecimal(rd["Total"]);
                }
            }
            var partidas = new DataTable();
            using (var da = new SqlDataAdapter(
                "SELECT ISNULL(a.Nombre,'Producto') AS Descripcion, dv.Cantidad, dv.PrecioUnitario, dv.Total, dv.Linea " +
                "FROM dbo.DetalleVentas dv LEFT JOIN dbo.Articulos a ON a.IdArticulo = dv.IdArticulo " +
                "WHERE dv.IdVenta=@id ORDER BY dv.Linea", cnn))
            { da.SelectCommand.Parameters.AddWithValue("@id", idVenta); da.Fill(partidas); }
            // Completar also fills partidas further and returns the language passed to the
            // printer.
            string idioma = TicketRestauranteDatos.Completar(cnn, idVenta, partidas, string.Empty);
            decimal pagado = 0; string formas = "";
            try
            {
                // Sums the sale's payments and lists distinct method names joined by ", ". STUFF
                // drops the leading separator. Errors are only logged and leave pagado at 0.
                using var cmdPago = new SqlCommand(
                    "SELECT ISNULL(SUM(pv.Monto),0) AS Pagado, " +
                    "ISNULL(STUFF((SELECT DISTINCT ', ' + ISNULL(fp.Nombre,'') FROM dbo.PagosVenta pv2 " +
                    "  LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = pv2.IdFormaPago " +
                    "  WHERE pv2.IdVenta=@id FOR XML PATH('')),1,2,''),'') AS Formas FROM dbo.PagosVenta pv WHERE pv.IdVenta=@id", cnn);
                cmdPago.Parameters.AddWithValue("@id", idVenta);
                using var rdPago = cmdPago.ExecuteReader();
                if (rdPago.Read()) { pagado = Convert.ToDecimal(rdPago["Pagado"]); formas = rdPago["Formas"]?.ToString() ?? ""; }
            }
            catch (Exception ex) { AppLogger.Debug("[FlujoCobro] pagos ticket: " + ex.Message); }
            // With no stored payments, the total is treated as paid and the change is 0.
            if (pagado <= 0m) pagado = total;
            decimal cambio = Math.Max(0m, pagado - total);
            // Cash handed over beyond the stored payments replaces them. Example: total 450,
            // stored 450, recibidoCliente 500 and cambioDevuelto 50 give pagado 500 and cambio 50.
            if (recibidoCliente > pagado) { pagado = recibidoCliente; cambio = cambioDevuelto; }
            // A drawer failure is logged and does not stop the print.
            try { FrmDocumentoVentaBase.AbrirCajonPostVentaSiCorresponde(); }
            catch (Exception ex) { AppLogger.Debug("[FlujoCobro] cajon: " + ex.Message); }
            new TicketPrintService().ImprimirNotaVenta(folio,
                TicketPrintService.FechaHoraTicket(HorarioSistema.Ahora()),
                Program.UsuarioActual?.NombreCaja ?? Program.IdCaja.GetValueOrDefault().ToString(),
                Program.UsuarioActual?.NombreCompleto ?? "", subtotal, descuento, iva, total, pagado, cambio, partidas, formas, idioma, idVenta, vendedor, ieps);
        }
        catch (Exception ex) { XtraMessageBox.Show("La venta se guardó, pero no fue posible imprimir el ticket: " + ex.Message, "Impresión", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// With no approved card charges, only the error message is shown.
    /// </summary>
    internal static void ManejarCierreFallido(Form owner, int idComanda, Exception ex,
        List<string> ordenesTerminal, List<string> ordenesNetPay)
    {
        if (ordenesTerminal.Count == 0 && ordenesNetPay.Count == 0)
        {
            XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Si la cuenta ya tiene venta registrada, los cargos aprobados no se reversan:
        // se avisa para conciliarlos a mano.
        int? ventaPrevia = LeerVentaDeComanda(idComanda);
        // The comanda counts as already charged if it holds a sale id or the error says "ya fue
        // cobrada". The charges are then logged for manual reconciliation instead of being
        // reversed.
        if (ventaPrevia.HasValue || (ex is InvalidOperationException
            && ex.Message.Contains("ya fue cobrada", StringComparison.OrdinalIgnoreCase)))
        {
            AppLogger.Error($"[FlujoCobro] cuenta ya cobrada: cargos aprobados NO se reversan y NO quedaron en dbo.Pagos — " +
                $"conciliar a mano (comanda {idComanda}, venta previa {(ventaPrevia.HasValue ? "#" + ventaPrevia.Value : "desconocida")}, " +
                $"órdenes: {string.Join(", ", ordenesNetPay)} {string.Join(", ", ordenesTerminal)}). {ex.Message}", ex);
            XtraMessageBox.Show("Esta cuenta YA tiene una venta registrada. Los cargos de tarjeta de " +
                "este intento NO se reversaron (la venta existe y es válida) y NO quedaron ligados a ella:\n" +
                "concíliaos a mano contra el corte.\n\n" + ex.Message,
                "Cuenta ya cobrada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // ReversarOrdenes returns the charges whose reversal failed. These are listed so they can
        // be cancelled by hand.
        var fallidos = FrmCobroComanda.ReversarOrdenes(owner, ordenesTerminal, ordenesNetPay, "cierre de venta falló");
        XtraMessageBox.Show(fallidos.Count == 0
            ? "No se pudo registrar la venta; los cargos de tarjeta aprobados fueron REVERSADOS.\n\n" + ex.Message
            : "No se pudo registrar la venta y el REVERSO de estos cargos FALLÓ:\n  "
              + string.Join("\n  ", fallidos) + "\n\nCancélelos manualmente en el portal del banco.\n\n" + ex.Message,
            "Error", MessageBoxButtons.OK, fallidos.Count == 0 ? MessageBoxIcon.Error : MessageBoxIcon.Error);
    }

    /// <summary>
    /// Returns the sale id stored on the comanda. It returns null for no row, a NULL value or any
    /// query error.
    /// </summary>
    private static int? LeerVentaDeComanda(int idComanda)
    {
        try
        {
            using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
            cnn.Open();
            using var cmd = new SqlCommand("SELECT IdVenta FROM dbo.MaestroComandas WHERE IdComanda = @c", cnn);
            cmd.Parameters.AddWithValue("@c", idComanda);
            var v = cmd.ExecuteScalar();
            return v == null || v == DBNull.Value ? (int?)null : Convert.ToInt32(v);
        }
        catch { return null; }
    }

    /// <summary>
    /// COL_LENGTH returns NULL for a missing column. A query error also counts as missing.
    /// </summary>
    private static bool ColExiste(SqlConnection cnn, string tabla, string col)
    {
        try
        {
            using var cmd = new SqlCommand("SELECT COL_LENGTH(@t,@c)", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", col);
            object? v = cmd.ExecuteScalar();
            return v != null && v != DBNull.Value;
        }
        catch { return false; }
    }

    /// <summary>
    /// Accepts TRUE, 1, SI or SÍ after trimming, case-insensitive. Anything else, including null or
    /// blank, is false.
    /// </summary>
    private static bool EsTrue(string? v) =>
        !string.IsNullOrWhiteSpace(v) &&
        (v.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase) || v.Trim() == "1"
         || v.Trim().Equals("SI", StringComparison.OrdinalIgnoreCase) || v.Trim().Equals("SÍ", StringComparison.OrdinalIgnoreCase));
}
