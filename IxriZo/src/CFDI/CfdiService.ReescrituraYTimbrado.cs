/*
 * Reworks and stamps payment complements (CFDI) and stamps invoices, keeping every write behind
 * fresh reads of the stored state. Rewriting a complement has four steps. It plans outside any
 * transaction, then locks the complement row and re-checks its UUID and cancellation. It then
 * locks each invoice and re-plans, comparing the result with the plan the user saw. Only after
 * that does it delete and rewrite the detail rows and update the header. Stamping a complement
 * calls the fiscal service under a lock and then runs three follow-ups, each failing on its own
 * into a warning: the receivable credit, the cash-drawer entry and the invoice status. SQL is
 * built at run time around optional columns and tables, so it adapts to older schemas.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Core.Fiscal;
using IxriZo.Fiscal;
using CfdiClient = IxriZo.Fiscal.CFDIService;

namespace IxriZo.CFDI;

internal sealed partial class CfdiService
{
    /// <summary>
    /// Runs synchronously and wraps the result in a completed Task. Every early exit after the
    /// transaction opens rolls it back explicitly; the finally block disposes the transaction and
    /// connection on every path, including the first returns where both are still null.
    /// </summary>
    public Task<CfdiOperacionResult> ReescribirComplementoPagoVariosPagos(int idPagoCfdi, int idCliente, IReadOnlyList<ComplementoPagoInput> pagos, DateTime? fechaComprobante = null)
    {
        SqlConnection cnn = null; SqlTransaction trx = null;
        try
        {
            if (idPagoCfdi <= 0) return Task.FromResult(new CfdiOperacionResult { Exitoso = false, Error = "Id de complemento inválido." });
            AsegurarEsquemaComplementos();
            AsegurarEsquemaVariosPagos();

            // Si ya está timbrado o cancelado NO se toca: ni se vuelve a planear ni se actualiza.
            var existente = LeerComplementoGuardado(idPagoCfdi);
            // A read error here does not block the call: only a successful read of a non-pending
            // complement stops it, and the locked query below repeats the check anyway.
            if (existente.Error == null && existente.Estado != EstadoComplemento.Pendiente)
                return Task.FromResult(new CfdiOperacionResult { Exitoso = false,
                    Error = existente.Estado == EstadoComplemento.Cancelado
                        ? "Este complemento está cancelado ante el SAT: no se puede modificar ni timbrar."
                        : "Este complemento YA está timbrado (UUID " + existente.Uuid + "). Un CFDI timbrado no se modifica: para corregirlo hay que cancelarlo ante el SAT y emitir uno nuevo." });

            // PLANEO primero, FUERA de la transacción: toda la lógica de negocio se valida ANTES
            // de tomar el candado, y una validación fallida no deja una transacción abierta.
            var planeado = PlanearComplementoVariosPagos(idCliente, pagos);
            // A successful plan with no Plan object is treated as a failure, so later code can
            // index plan.Pagos safely.
            if (!planeado.Exitoso || planeado.Plan == null)
                return Task.FromResult(new CfdiOperacionResult { Exitoso = false, Error = planeado.Error });
            var plan = planeado.Plan;

            cnn = SqlConnectionFactory.OpenNew();
            trx = cnn.BeginTransaction();

            // CANDADO: leer el UUID y la cancelación bajo UPDLOCK, HOLDLOCK, para que dos cambios
            // a la vez no lean el mismo estado.
            string uuidActual = "";
            bool canceladoEnSat = false;
            // Each column is probed inside the transaction; a missing UUID column reads as an
            // empty string and a missing Cancelada column as false. UPDLOCK with HOLDLOCK keeps
            // the row locked until commit or rollback.
            using (var cmd = new SqlCommand($@"SELECT TOP 1 {(ExisteColumna("PagosCFDI","UUID",trx) ? "ISNULL(UUID,'')" : "''")} AS UUID,
                              {(ExisteColumna("PagosCFDI","Cancelada",trx) ? "ISNULL(Cancelada,0)" : "CAST(0 AS BIT)")} AS Cancelada
                       FROM dbo.PagosCFDI WITH (UPDLOCK, HOLDLOCK)
                       WHERE IdPagoCFDI = @id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idPagoCfdi);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) { trx.Rollback(); return Task.FromResult(new CfdiOperacionResult { Exitoso = false, Error = $"No existe el complemento de pago {idPagoCfdi}." }); }
                uuidActual = rd["UUID"]?.ToString() ?? string.Empty;
                // A NULL Cancelada value counts as not cancelled.
                canceladoEnSat = rd["Cancelada"] != DBNull.Value && Convert.ToBoolean(rd["Cancelada"]);
            }
            // This locked re-check catches a complement that another session stamped after the
            // unlocked read above.
            if (EsUuidReal(uuidActual))
            {
                trx.Rollback();
                return Task.FromResult(new CfdiOperacionResult { Exitoso = false,
                    Error = "Este complemento YA está timbrado (UUID " + uuidActual + "). Un CFDI timbrado no se modifica: para corregirlo hay que cancelarlo ante el SAT y emitir uno nuevo." });
            }
            if (canceladoEnSat)
            {
                trx.Rollback();
                return Task.FromResult(new CfdiOperacionResult { Exitoso = false,
                    Error = "Este complemento está cancelado ante el SAT: no se puede modificar ni timbrar." });
            }

            // Re-planeo BAJO el candado y comparo con lo que vio el usuario: si el estado cambió
            // mientras tanto, sale el mensaje claro y no se escribe nada.
            var replan = ReplanearBajoCandado(cnn, trx, idCliente, pagos, plan, out string errorReplan);
            // A null result means either the re-plan failed or it differs from what the user saw;
            // errorReplan holds the message in both cases.
            if (replan == null)
            {
                trx.Rollback();
                return Task.FromResult(new CfdiOperacionResult { Exitoso = false, Error = errorReplan });
            }
            // From here on the fresh plan is used, not the one built before the lock.
            plan = replan;

            // Detail rows are replaced, not merged: all old rows for this complement go first and
            // EscribirPagosDelComplemento writes the new set in the same transaction, so a failure
            // between them rolls back both.
            using (var cmd = new SqlCommand("DELETE FROM dbo.PagosCFDIDetalle WHERE IdPagoCFDI = @id", cnn, trx))
            { cmd.Parameters.AddWithValue("@id", idPagoCfdi); cmd.ExecuteNonQuery(); }
            // The per-payment table is optional and is only cleared when it exists in this
            // database.
            if (TablaExiste("PagosCFDIPago", trx))
                using (var cmd = new SqlCommand("DELETE FROM dbo.PagosCFDIPago WHERE IdPagoCFDI = @id", cnn, trx))
                { cmd.Parameters.AddWithValue("@id", idPagoCfdi); cmd.ExecuteNonQuery(); }

            // The header reflects only the first planned payment and its first document. The
            // capture row is found by OrdenCaptura and can be null, in which case the optional
            // bank fields are written as NULL.
            var primero = plan.Pagos[0]; var docPrincipal = primero.Documentos[0];
            var capturaPrimero = pagos.FirstOrDefault(p => p.OrdenCaptura == primero.OrdenCaptura);
            ActualizarEncabezadoComplemento(cnn, trx, idPagoCfdi, plan, primero, docPrincipal, capturaPrimero, fechaComprobante ?? HorarioSistema.Ahora());
            EscribirPagosDelComplemento(cnn, trx, idPagoCfdi, plan, pagos);
            trx.Commit();
            // The message differs only by payment count, e.g. three payments give "actualizado con
            // 3 pagos".
            return Task.FromResult(new CfdiOperacionResult { Exitoso = true, IdGenerado = idPagoCfdi,
                Mensaje = plan.Pagos.Count == 1 ? "Complemento de pago actualizado."
                        : $"Complemento de pago actualizado con {plan.Pagos.Count} pagos." });
        }
        catch (Exception ex)
        {
            // Rollback is itself guarded, since the transaction may already be finished or the
            // connection broken, and its failure must not hide the original exception.
            try { trx?.Rollback(); } catch { }
            AppLogger.Error($"[CfdiService.ReescribirComplementoPagoVariosPagos] Complemento {idPagoCfdi}.", ex);
            return Task.FromResult(new CfdiOperacionResult { Exitoso = false, Error = ex.Message });
        }
        finally { trx?.Dispose(); cnn?.Dispose(); }
    }

    /// <summary>
    /// Builds the UPDATE column by column. Five columns are always set; each optional column is
    /// appended only if PagosCFDI has it, so the parameter list and the SET list grow together.
    /// </summary>
    private static void ActualizarEncabezadoComplemento(SqlConnection cnn, SqlTransaction trx,
        int idPagoCfdi, IxriZo.Core.Fiscal.ComplementoPagoPlan.Plan plan,
        IxriZo.Core.Fiscal.ComplementoPagoPlan.PagoPlaneado primero,
        IxriZo.Core.Fiscal.ComplementoPagoPlan.DocumentoPlaneado docPrincipal,
        ComplementoPagoInput capturaPrimero, DateTime fechaComprobante)
    {
        // Monto takes the total of all payments in the plan, while date, payment form and currency
        // come from the first payment only.
        var sets = new List<string> {
            "IdFactura = @IdFactura", "UUIDFactura = @UUIDFactura", "FechaPago = @FechaPago",
            "Monto = @Monto", "FormaPago = @FormaPago" };
        using var cmd = new SqlCommand { Connection = cnn, Transaction = trx };
        // Skips both the SET clause and its parameter when the column is absent, so no unused
        // parameter is sent.
        void SetOpcional(string columna, object valor)
        {
            if (!ExisteColumna("PagosCFDI", columna, trx)) return;
            sets.Add(columna + " = @" + columna); cmd.Parameters.AddWithValue("@" + columna, valor);
        }
        cmd.Parameters.AddWithValue("@IdFactura", docPrincipal.IdFactura);
        cmd.Parameters.AddWithValue("@UUIDFactura", docPrincipal.Uuid);
        cmd.Parameters.AddWithValue("@FechaPago", primero.FechaPago);
        cmd.Parameters.AddWithValue("@Monto", plan.MontoTotalPagos);
        cmd.Parameters.AddWithValue("@FormaPago", primero.FormaPago);
        SetOpcional("FechaComprobante", fechaComprobante);
        // A blank currency defaults to MXN, and a zero or negative exchange rate is stored as 1,
        // e.g. TipoCambio 0 gives 1.
        SetOpcional("Moneda", string.IsNullOrWhiteSpace(primero.Moneda) ? "MXN" : primero.Moneda);
        SetOpcional("TipoCambioP", primero.TipoCambio > 0 ? primero.TipoCambio : 1m);
        // A missing capture row or an IdFormaPago of zero or less both become NULL: (null ?? 0) >
        // 0 is false.
        SetOpcional("IdFormaPago", (capturaPrimero?.IdFormaPago ?? 0) > 0 ? capturaPrimero!.IdFormaPago : (object)DBNull.Value);
        SetOpcional("NumOperacion", TextoOpcional(capturaPrimero?.NumOperacion));
        SetOpcional("RfcEmisorCtaOrd", TextoOpcional(capturaPrimero?.RfcEmisorCtaOrd));
        SetOpcional("NomBancoOrdExt", TextoOpcional(capturaPrimero?.NomBancoOrdExt));
        SetOpcional("CtaOrdenante", TextoOpcional(capturaPrimero?.CtaOrdenante));
        SetOpcional("RfcEmisorCtaBen", TextoOpcional(capturaPrimero?.RfcEmisorCtaBen));
        SetOpcional("CtaBeneficiario", TextoOpcional(capturaPrimero?.CtaBeneficiario));
        cmd.CommandText = "UPDATE dbo.PagosCFDI SET " + string.Join(", ", sets) + " WHERE IdPagoCFDI = @id";
        // The @id parameter is added last, but SQL Server binds parameters by name, so order does
        // not matter.
        cmd.Parameters.AddWithValue("@id", idPagoCfdi);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Null, empty or whitespace becomes DBNull; any other text is stored trimmed, e.g. " 123 " is
    /// stored as "123".
    /// </summary>
    private static object TextoOpcional(string valor)
        => string.IsNullOrWhiteSpace(valor) ? (object)DBNull.Value : valor.Trim();

    /// <summary>
    /// Segunda pasada del complemento, ya con el candado tomado sobre cada factura: vuelve a
    /// calcular el plan. Devuelve null y deja el motivo si el estado cambió respecto a lo que se
    /// le mostró al usuario.
    /// </summary>
    private static IxriZo.Core.Fiscal.ComplementoPagoPlan.Plan ReplanearBajoCandado(
        SqlConnection cnn, SqlTransaction trx, int idCliente,
        IReadOnlyList<ComplementoPagoInput> pagos,
        IxriZo.Core.Fiscal.ComplementoPagoPlan.Plan visto, out string error)
    {
        error = null;
        // Invoices are locked one by one in ascending id order with duplicates removed. Two
        // transactions sharing invoices then take their locks in the same sequence, which avoids
        // deadlocks between them.
        foreach (int idFactura in visto.Pagos.SelectMany(p => p.Documentos).Select(d => d.IdFactura).Distinct().OrderBy(x => x))
            using (var cmd = new SqlCommand("SELECT 1 FROM dbo.Facturas WITH (UPDLOCK, HOLDLOCK) WHERE IdFactura = @f", cnn, trx))
            { cmd.Parameters.AddWithValue("@f", idFactura); cmd.ExecuteScalar(); }

        // The re-plan runs on the same connection and transaction, so it reads the rows that are
        // now locked.
        var fresco = PlanearComplementoVariosPagos(cnn, trx, idCliente, pagos);
        if (!fresco.Exitoso || fresco.Plan == null)
        {
            error = fresco.Error ?? "No se pudo volver a calcular el complemento.";
            return null;
        }
        // Diferencia returns null when the fresh plan matches the one shown; any text is a
        // mismatch and becomes the error.
        error = IxriZo.Core.Fiscal.ComplementoPlanVigente.Diferencia(visto, fresco.Plan);
        return error == null ? fresco.Plan : null;
    }

    /// <summary>
    /// Any exception becomes a failed result carrying only its message; nothing is logged here.
    /// </summary>
    private async Task<TimbradoResult> TimbrarFacturaInterno(int idFactura)
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // Columna Cancelada puede no existir en BDs viejas: se trata como 0.
            bool hayCanceladaCol;
            // Probes the schema first so the SELECT below never names a column that is missing.
            using (var cmdCol = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Facturas','Cancelada') IS NULL THEN 0 ELSE 1 END", cnn))
                hayCanceladaCol = Convert.ToInt32(cmdCol.ExecuteScalar() ?? 0) == 1;
            // Lee la factura para conocer su método de pago y, de paso, comprobar si ya está timbrada.
            using var cmdVal = new SqlCommand(
                $"SELECT ISNULL(UUID,''), ISNULL(MetodoPago,''), ISNULL(Estatus,''), " +
                $"{(hayCanceladaCol ? "CAST(ISNULL(Cancelada,0) AS INT)" : "0")} " +
                $"FROM Facturas WHERE IdFactura = @id", cnn);
            cmdVal.Parameters.AddWithValue("@id", idFactura);
            string uuidActual, metodoPago, estatusActual; bool canceladaEnDb;
            using (var dr = cmdVal.ExecuteReader())
            {
                if (!dr.Read())
                    return new TimbradoResult { Exitoso = false, Error = $"No existe la factura {idFactura}." };
                uuidActual = dr.GetString(0).Trim();
                metodoPago = dr.GetString(1).Trim().ToUpperInvariant();
                estatusActual = dr.GetString(2).Trim();
                int canVal = Convert.ToInt32(dr.GetValue(3)); // 0/1 gracias al CAST/0 del SELECT
                // An invoice counts as cancelled if either the flag is 1 or the status text is
                // "Cancelada", in any case.
                canceladaEnDb = canVal == 1 || string.Equals(estatusActual, "Cancelada", StringComparison.OrdinalIgnoreCase);
                dr.Close();
            }

            if (canceladaEnDb)
                return new TimbradoResult { Exitoso = false, UUID = uuidActual, Error = "La factura está CANCELADA: no se vuelve a timbrar. Para facturar su ticket, genere una factura nueva." };

            // Ya timbrada y no está cancelada → no retimbrar.
            if (EsUuidTimbrado(uuidActual) && !EsEstatusPendienteTimbrado(estatusActual))
                return new TimbradoResult { Exitoso = false, UUID = uuidActual, Error = "No se puede timbrar de nuevo: el CFDI ya tiene UUID." };

            // No se timbra si el ticket ya tiene otra factura viva.
            var veredicto = RevisarTicketSinOtraFacturaViva(cnn, idFactura);
            if (!veredicto.Procede)
                return new TimbradoResult { Exitoso = false, UUID = uuidActual, Error = veredicto.Motivo };

            // The invoice lock that TimbrarFactura takes before calling this method is held from
            // the checks through the stamping call, so a second request is turned away meanwhile.
            var result = await _timbradoFiscal.TimbrarFactura(idFactura);
            // Only a failed stamp writes the 'Error' status; an exception thrown by the stamping
            // call skips this line and is caught below.
            if (!result.Exitoso)
            {
                // Si el timbrado falla, la factura queda marcada en 'Error'.
                ActualizarEstatusSat(idFactura, "Error");
                return new TimbradoResult { Exitoso = false, Error = result.Error };
            }

            // Estatus post-timbrado: PPD va a 'VigentePPD' (sigue esperando su(s) complemento(s));
            // el resto a 'Vigente'.
            ActualizarEstatusSat(idFactura, metodoPago == "PPD" ? "VigentePPD" : "Vigente");
            // Stamping links the invoice to any related UUID once the new UUID is known.
            SincronizarRelacionUuidRelacionado(idFactura, result.UUID);

            return new TimbradoResult { Exitoso = true, UUID = result.UUID, XmlTimbrado = result.XmlTimbrado };
        }
        catch (Exception ex)
        {
            return new TimbradoResult { Exitoso = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Fills Serie only when it is NULL or blank, so an existing series is never overwritten.
    /// Invalid ids or blank series return at once, and any failure, including a missing column, is
    /// ignored.
    /// </summary>
    private static void EstablecerSeriePago(SqlConnection cnn, SqlTransaction trx, int idPagoCfdi, string serie)
    {
        if (idPagoCfdi <= 0 || string.IsNullOrWhiteSpace(serie)) return;
        try
        {
            // Uses the transaction-aware column check when a transaction is given, so the probe
            // runs in the same transaction as the update.
            if (!(trx != null ? ExisteColumna("PagosCFDI", "Serie", trx) : ExisteColumna("PagosCFDI", "Serie"))) return;
            using var cmd = new SqlCommand("UPDATE dbo.PagosCFDI SET Serie=@s WHERE IdPagoCFDI=@id AND (Serie IS NULL OR LTRIM(RTRIM(Serie))='')", cnn, trx);
            cmd.Parameters.AddWithValue("@s", serie); cmd.Parameters.AddWithValue("@id", idPagoCfdi);
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    public async Task<CfdiOperacionResult> TimbrarComplementoPago(int idPagoCfdi)
    {
        // Declared outside the try so the follow-up steps can read the UUID and the invoice id
        // after the lock is released.
        CFDIProcessResult resultado;
        try
        {
            if (idPagoCfdi <= 0)
                return new CfdiOperacionResult { Exitoso = false, Error = "Id de complemento inválido." };

            // Se toma el candado del complemento y se revisa antes de timbrar.
            using (var candado = CandadoYRevisionComplemento(idPagoCfdi, out string error))
            {
                // A null lock means the complement failed its review; the returned error, or a
                // generic one, explains why.
                if (candado == null)
                    return new CfdiOperacionResult { Exitoso = false, Error = error ?? "No se pudo revisar el complemento." };
                // Stamping happens while the lock is held; the using block releases it before the
                // follow-ups.
                resultado = await _timbradoFiscal.TimbrarComplementoPago(idPagoCfdi);
                if (!resultado.Exitoso)
                    return new CfdiOperacionResult { Exitoso = false, Error = resultado.Error ?? "No se pudo timbrar el complemento de pago." };
            }
        }
        catch (Exception ex)
        {
            return new CfdiOperacionResult { Exitoso = false, Error = ex.Message };
        }

        // Failures from the follow-ups below are collected in this text and never turn the overall
        // result into a failure.
        string avisosAbono = string.Empty;
        // El abono en cobranza va en su propio try/catch: el CFDI ya está timbrado, así que un
        // error aquí sólo se avisa.
        try
        {
            var resultadoAbono = AplicarComplementoEnCobranza(idPagoCfdi);
            // Si el abono no se registró hay que AVISAR, porque el CFDI ya está timbrado.
            // Volver a timbrar duplicaría el complemento ante el SAT.
            if (resultadoAbono.SinAbono)
            {
                AppLogger.Error($"[CfdiService.TimbrarComplementoPago] Complemento {idPagoCfdi} TIMBRADO (UUID {resultado.UUID}) pero NO se registró abono al cliente. {resultadoAbono.Detalle}");
                avisosAbono += "\n\nATENCIÓN: el complemento SÍ se timbró, pero NO se registró el abono al saldo del cliente (" + resultadoAbono.Detalle + ").\nNO vuelva a timbrar este pago (duplicaría el CFDI ante el SAT). Registre el abono desde Cobranza o avise a soporte.";
            }
        }
        catch (Exception exAbono)
        {
            AppLogger.Error($"[CfdiService.TimbrarComplementoPago] Complemento {idPagoCfdi} TIMBRADO (UUID {resultado.UUID}) pero falló la aplicación del abono en cobranza.", exAbono);
            avisosAbono += "\n\nATENCIÓN: el complemento SÍ se timbró, pero NO se pudo aplicar el abono al saldo del cliente:\n" + exAbono.Message + "\nNO vuelva a timbrar este pago (duplicaría el CFDI ante el SAT). Aplique el abono desde Cobranza o avise a soporte.";
        }

        // El dinero entra a la caja, cada pago con su forma de pago.
        string avisosCaja = string.Empty;
        try
        {
            var caja = AplicarComplementoEnCaja(idPagoCfdi);
            // The total is shown with two decimals and group separators from the current culture,
            // and only when at least one movement was recorded.
            if (caja.Movimientos > 0)
                avisosCaja = $"\n\nEntraron ${caja.Total:N2} a la caja ({caja.Movimientos} movimiento(s), " +
                    "cada uno por su forma de pago).";
            // A closed drawer and the per-payment warnings are not exclusive; both can be added to
            // the message.
            if (caja.CajaCerrada)
                avisosAbono += "\n\nATENCIÓN: el complemento se timbró y el abono quedó aplicado, pero el dinero NO entró a la caja porque está CERRADA." +
                    "\nEl corte va a salir descuadrado por ese importe: con la caja abierta, capture un INCREMENTO por cada pago, con su forma de " +
                    $"pago, con el motivo «Complemento de pago {idPagoCfdi}».";
            if (caja.Avisos.Count > 0)
                avisosAbono += "\n\nAviso: hay pagos de este complemento que NO entraron a la caja:\n  • " +
                    string.Join("\n  • ", caja.Avisos) +
                    "\nSi ese dinero está en este cajón, regístrelo como incremento con su forma de pago.";
        }
        catch (Exception exCaja)
        {
            // El complemento ya está timbrado: el aviso pide capturar el dinero a mano.
            AppLogger.Error($"[CfdiService.TimbrarComplementoPago] Complemento {idPagoCfdi} TIMBRADO (UUID {resultado.UUID}) pero falló el registro del dinero en la caja.", exCaja);
            avisosAbono += "\n\nATENCIÓN: el complemento se timbró y el abono quedó aplicado, pero NO se pudo registrar el dinero en la caja:\n" +
                exCaja.Message + "\nRegístrelo a mano como incremento, con su forma de pago, o el corte saldrá descuadrado.";
        }

        // La factura relacionada queda marcada como 'PagoEnParcialidades'.
        try
        {
            // The status update is skipped when the fiscal result carries no invoice id.
            if (resultado.IdFactura > 0)
                ActualizarEstatusSat(resultado.IdFactura, "PagoEnParcialidades");
        }
        catch (Exception exEstatus)
        {
            AppLogger.Error($"[CfdiService.TimbrarComplementoPago] Complemento {idPagoCfdi} TIMBRADO (UUID {resultado.UUID}) pero no se pudo actualizar EstatusSAT de la factura {resultado.IdFactura}.", exEstatus);
            avisosAbono += "\n\nAviso: el complemento se timbró, pero no se pudo marcar la factura como 'PagoEnParcialidades': " + exEstatus.Message;
        }

        // Cash text comes before the warnings, so in the message a successful cash entry appears
        // ahead of any failure notices.
        return new CfdiOperacionResult { Exitoso = true, IdGenerado = idPagoCfdi,
            Mensaje = "Complemento timbrado correctamente. UUID: " + resultado.UUID + avisosCaja + avisosAbono };
    }
}
