using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Fiscal;
using IxriZo.Diagnostico;
using IxriZo.Fiscal;
using IxriZo.Helpers;
using IxriZo.Security;
using Microsoft.Data.SqlClient;

namespace IxriZo.CFDI;

/// <summary>
/// Lo que el cajero ve cuando un ticket ya está en una factura global, y cómo se saca de
/// ella antes de facturarlo al cliente.
/// </summary>
/// <remarks>
/// El camino a seguir sale de <see cref="TicketEnGlobal"/> (Core).
/// </remarks>
internal static class TicketEnGlobalUi
{
    /// <summary>
    /// Both the warning text and the removal call this with the configured path, so they agree only
    /// while that setting does not change between the two calls.
    /// </summary>
    internal static TicketEnGlobal.Plan Plan(TicketEnGlobalService.Situacion s)
        => TicketEnGlobal.Decidir(TicketEnGlobalConfig.Camino, s.Global, s.Ticket);

    /// <summary>Lo que se le explica antes de pedir la confirmación de facturar.</summary>
    internal static string Aviso(TicketEnGlobalService.Situacion s)
    {
        var plan = Plan(s);
        // A blank document number shows as "(sin folio)" so the message never has an empty gap.
        var folio = string.IsNullOrWhiteSpace(s.Global.Documento) ? "(sin folio)" : s.Global.Documento.Trim();

        // Any other action shows the plan's own message unchanged.
        return plan.Accion switch
        {
            TicketEnGlobal.Accion.Reexpedir =>
                $"Este ticket está en la factura global {folio}. Al presionar «Facturar» se explica cómo sacarlo " +
                "de ella: se cancela la global (motivo 04) y se vuelve a emitir sin él.",
            TicketEnGlobal.Accion.NotaCredito =>
                $"Este ticket está en la factura global {folio}. Al presionar «Facturar» se explica cómo sacarlo " +
                "de ella: una nota de crédito contra la global por lo que declaró de él.",
            _ => plan.Mensaje
        };
    }

    /// <summary>
    /// Saca el ticket de la global por el camino marcado y, si el plan lo pide, abre la
    /// reemisión de la global sin él.
    /// </summary>
    /// <returns>
    /// <c>true</c> si el ticket ya no está en la global y la venta puede seguir por el
    /// camino de siempre; <c>false</c> si hay que parar sin facturar nada.
    /// </returns>
    internal static async Task<bool> SacarDeLaGlobalAsync(Form owner, TicketEnGlobalService.Situacion s, TicketEnGlobal.Plan plan)
    {
        if (plan.Accion == TicketEnGlobal.Accion.NotaCredito)
        {
            return await ConNotaCreditoAsync(owner, s);
        }

        if (plan.Accion == TicketEnGlobal.Accion.Reexpedir)
        {
            return await ReexpidiendoAsync(owner, s, plan);
        }

        // The plan calls for neither a credit note nor a reissue. Its message explains why, and
        // nothing is invoiced.
        XtraMessageBox.Show(owner, plan.Mensaje, "Ticket en una factura global", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }

    /// <summary>La nota de crédito timbrada es la global corregida. No se cancela ni se vuelve a emitir nada.</summary>
    private static async Task<bool> ConNotaCreditoAsync(Form owner, TicketEnGlobalService.Situacion s)
    {
        // Without the credit-note permission nothing is issued and the sale stops.
        if (!RoleGuard.RequirePermission(owner, "FUNC_CFDI_NOTA_CREDITO", "Nota de crédito a la factura global"))
        {
            return false;
        }

        // Runs on a pool thread so the form stays responsive while the note is stamped.
        var resultado = await Task.Run(() => TicketEnGlobalService.SacarConNotaCreditoAsync(s));

        XtraMessageBox.Show(owner, resultado.Mensaje,
            resultado.Exitoso ? "Nota de crédito timbrada" : "El ticket sigue en la global",
            MessageBoxButtons.OK, resultado.Exitoso ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

        return resultado.Exitoso;
    }

    private static async Task<bool> ReexpidiendoAsync(Form owner, TicketEnGlobalService.Situacion s, TicketEnGlobal.Plan plan)
    {
        // Cancelling the global needs its own permission. A refusal stops the sale before anything
        // is cancelled.
        if (!RoleGuard.RequirePermission(owner, "FUNC_CFDI_CANCELAR", "Cancelar la factura global"))
        {
            return false;
        }

        var folio = string.IsNullOrWhiteSpace(s.Global.Documento) ? "(sin folio)" : s.Global.Documento.Trim();
        // Read before cancelling so the reissued global keeps the same customer. It falls back to
        // 0 if the read fails.
        var idCliente = LeerCliente(s.Global.IdFactura);
        var motivo = "04 - Operación nominativa relacionada en una factura global" +
                     " | Ticket " + s.Ticket.Folio + " facturado al cliente";

        CancelacionResult resultado;
        try
        {
            // If this throws, the state of the global is not known here, so the ticket is not
            // invoiced.
            resultado = await Task.Run(() => new CFDICancelService().CancelarFacturaAsync(s.Global.IdFactura, motivo));
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(owner, "TicketEnGlobalUi.CancelarGlobal",
                $"No se pudo cancelar la factura global {folio}. No se facturó el ticket.", ex);
            return false;
        }

        // Logged before the result is acted on, so failed and pending cancellations also leave a
        // trace.
        AuditLogService.Log("CFDI", "TicketEnGlobal.CancelarGlobal",
            $"Factura global {folio} (Id={s.Global.IdFactura}) cancelada con el motivo 04 para facturar el ticket " +
            $"{s.Ticket.Folio} (Id={s.Ticket.IdVenta}). Resultado: {(resultado.Exitoso ? (resultado.EnProceso ? "EN PROCESO" : "cancelada") : "error: " + resultado.Error)}.",
            "Factura", s.Global.IdFactura.ToString(System.Globalization.CultureInfo.InvariantCulture), "Warning", "TicketEnGlobal");

        if (!resultado.Exitoso)
        {
            XtraMessageBox.Show(owner, $"No se pudo cancelar la factura global {folio}:\n\n" +
                (resultado.Error ?? resultado.Mensaje) + "\n\nNo se facturó el ticket; la global sigue vigente.",
                "Cancelación de la global", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // While the cancellation is pending, the global still counts as valid. Reissuing now would
        // put its other tickets in two globals, so the sale stops until the cancellation is
        // confirmed.
        if (resultado.EnProceso)
        {
            XtraMessageBox.Show(owner, "La cancelación de la factura global " + folio + " quedó EN PROCESO ante el SAT: " +
                "todavía no la confirma.\n\nCuando la confirme (Facturación → Cancelar una factura → «Reconciliar cancelación», o la " +
                "revisión automática), vuelva a facturar este ticket: entonces se vuelve a emitir la global sin él. Mientras, no se facturó nada.",
                "Cancelación en proceso", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        // Si la global tenía otros tickets, se vuelve a emitir de inmediato SIN la venta
        // actual, y luego se sigue con la factura del cliente.
        if (plan.ReemitirGlobal && s.OtrosTickets.Count > 0)
        {
            // The reissue carries only the other tickets, with the old global's customer,
            // periodicity and first-ticket date.
            var reemision = new FacturacionMultipleFrm.ReemisionGlobal(s.Global.IdFactura, folio,
                (s.Global.Uuid ?? string.Empty).Trim(), idCliente, s.Global.Periodicidad,
                s.OtrosTickets, s.FechaPrimerTicket);

            int? idNueva;
            var globalNuevaTimbrada = false;
            using (var frm = new FacturacionMultipleFrm { Reemision = reemision })
            {
                frm.ShowDialog(owner);
                idNueva = frm.IdFacturaEmitida;
                globalNuevaTimbrada = frm.GlobalNuevaTimbrada;
            }

            // If the dialog closes without issuing, the cashier is warned but the sale still
            // continues. The ticket is already out of the cancelled global.
            if (idNueva == null)
            {
                XtraMessageBox.Show(owner,
                    $"La factura global {folio} quedó cancelada y NO se volvió a emitir: sus otros {s.OtrosTickets.Count} ticket(s) " +
                    "están sin factura.\n\nEmítala en Facturación → Facturar ventas de mostrador, con el periodo de esa global " +
                    "(la campana lo recuerda). Ahora se sigue con la factura del cliente.",
                    "Global sin volver a emitir", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (!globalNuevaTimbrada)
            {
                XtraMessageBox.Show(owner,
                    "La global nueva se guardó pero no se timbró: reintente su timbrado desde Consulta de facturas. " +
                    "Sus tickets ya están en ella. Ahora se sigue con la factura del cliente.",
                    "Global sin timbrar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        // Reached only after a confirmed cancellation, even if the reissue failed or was not
        // needed.
        return true;
    }

    private static int LeerCliente(int idFactura)
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand("SELECT ISNULL(IdCliente, 0) FROM dbo.Facturas WHERE IdFactura = @f", cnn);
            cmd.Parameters.AddWithValue("@f", idFactura);
            // A missing invoice row gives null, which becomes 0. ISNULL covers a null customer.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[TicketEnGlobalUi.LeerCliente] " + ex.Message);
            // Any failure gives 0 instead of blocking the cancellation.
            return 0;
        }
    }
}
