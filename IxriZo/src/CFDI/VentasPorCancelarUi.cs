using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo;
using IxriZo.Cajas;
using IxriZo.Core.Ventas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Lo que solo muestra la pantalla: los textos de los avisos de la cancelación
    /// diferida y el cierre del viaje «pendiente → cancelación». Aquí no se calcula
    /// nada: la cancelación en sí está en <see cref="CancelacionVentaService"/> y la
    /// decisión de qué hacer con una venta que se quedó pendiente, en
    /// <see cref="CancelacionDiferida"/>.
    /// </summary>
    internal static class VentasPorCancelarUi
    {
        /// <summary>Renglones que cabe mostrar antes de agrupar lo que sobra.</summary>
        internal const int TopeLista = 10;

        /// <summary>
        /// Una línea de resumen por venta que se va a cancelar: folio, fecha, total y
        /// el dinero que vuelve. El tope es el mismo de las demás listas, para que la
        /// confirmación no se salga de la pantalla.
        /// </summary>
        internal static List<string> LineasResumen(IReadOnlyList<CancelacionVentaConsulta> porCancelar)
        {
            List<string> lineas = new List<string>();
            foreach (CancelacionVentaConsulta c in porCancelar.Take(TopeLista))
            {
                // Dates are shown as day/month/year, for example 03/07/2024. A sale without a date
                // shows "sin fecha" instead.
                string fecha = c.Fecha.HasValue ? c.Fecha.Value.ToString("dd/MM/yyyy") : "sin fecha";
                lineas.Add($"• Se cancelará la venta {c.Folio} ({fecha}, {c.Total:C2}).");

                if (c.ReintegroPrevisto.Count > 0)
                    lineas.Add("    Reintegro a caja: " + string.Join(" · ",
                        c.ReintegroPrevisto.Select(r => $"{r.FormaPago} {r.Monto:C2}")) + ".");

                // Only a positive credit charge produces a line. Zero or negative amounts are
                // omitted.
                if (c.CargoCredito > 0)
                    lineas.Add($"    Crédito: se revierte el cargo de {c.CargoCredito:C2} en la cuenta de {c.NombreCliente}.");
            }

            // Only the per-sale lines are cut. For example, 13 sales show 10 lines plus "… y 3
            // ventas más", while the totals below still add up all 13.
            if (porCancelar.Count > TopeLista)
                lineas.Add($"• … y {porCancelar.Count - TopeLista} ventas más.");

            // El total y el reintegro de todas juntas: el resumen de cuánto vuelve a caja
            // sí conviene verlo completo.
            if (porCancelar.Count > 1)
            {
                lineas.Add(string.Empty);
                lineas.Add($"En total: {porCancelar.Count} ventas por {porCancelar.Sum(c => c.Total):C2}.");

                List<string> porForma = porCancelar
                    .SelectMany(c => c.ReintegroPrevisto)
                    .GroupBy(r => (r.FormaPago ?? string.Empty).Trim() is { Length: > 0 } f ? f : "(forma sin nombre)")
                    .Select(g => $"{g.Key} {g.Sum(r => r.Monto):C2}")
                    .ToList();
                if (porForma.Count > 0)
                    lineas.Add("    Reintegro a caja: " + string.Join(" · ", porForma) + ".");

                decimal credito = porCancelar.Sum(c => c.CargoCredito);
                // As in the per-sale lines, a total that is zero or negative is not shown.
                if (credito > 0)
                    lineas.Add($"    Crédito que se revierte: {credito:C2}.");
            }

            return lineas;
        }

        /// <summary>
        /// Los avisos de las ventas que se van a cancelar, sin repetir: agrupados por
        /// TEXTO y con la lista de las ventas a las que aplica. Si varias ventas traen
        /// la misma advertencia sale un solo mensaje, y la lista de folios dice a
        /// cuáles se refiere.
        /// </summary>
        internal static List<string> Avisos(IReadOnlyList<CancelacionVentaConsulta> porCancelar, out bool corteCerrado)
        {
            // Set before the loop so the out value is defined even with an empty list.
            corteCerrado = false;

            // Texto del aviso → las ventas a las que aplica, en el ORDEN en que vienen.
            List<(string Texto, List<string> Folios)> agrupados = new List<(string, List<string>)>();
            foreach (CancelacionVentaConsulta c in porCancelar)
            {
                // corteCerrado becomes true if any sale belongs to a closed cash cut. It even
                // counts sales that bring no warnings.
                corteCerrado |= c.PerteneceACorteCerrado;
                foreach (string aviso in c.Advertencias)
                {
                    // Linear search by exact text, keeping first-appearance order. Texts that
                    // differ only in spaces or case stay as separate notices.
                    int indice = agrupados.FindIndex(x => x.Texto == aviso);
                    if (indice < 0)
                        agrupados.Add((aviso, new List<string> { c.Folio }));
                    else if (!agrupados[indice].Folios.Contains(c.Folio))
                        agrupados[indice].Folios.Add(c.Folio);
                }
            }

            // With a single sale the notice is shown as is. With several, a text for one sale gets
            // "Venta F:" in front. A text shared by several drops its final period before ".
            // Aplica a las ventas …" so it does not end up with two.
            List<string> avisos = agrupados
                .Select(x => porCancelar.Count > 1
                    ? (x.Folios.Count == 1
                        ? "Venta " + x.Folios[0] + ": " + x.Texto
                        : x.Texto.TrimEnd().TrimEnd('.') + ". Aplica a las ventas "
                          + CancelacionDiferida.ListaCorta(x.Folios, 5) + ".")
                    : x.Texto)
                .ToList();

            // The cut is applied after grouping. For example, 14 grouped notices show 10 plus "… y
            // 4 avisos más …".
            if (avisos.Count > TopeLista)
            {
                int sobran = avisos.Count - TopeLista;
                avisos = avisos.Take(TopeLista).ToList();
                avisos.Add($"… y {sobran} avisos más del mismo tipo en las demás ventas.");
            }

            return avisos;
        }

        /// <summary>El título del cuadro de confirmación, según los avisos del que se trate.</summary>
        internal static string TituloAvisos(bool corteCerrado, int ventas)
        {
            if (ventas == 1)
                return corteCerrado
                    ? "El corte de caja de esa venta YA ESTÁ CERRADO"
                    : "Antes de cancelar la venta";
            return corteCerrado
                ? "Hay ventas de un corte de caja YA CERRADO"
                : "Antes de cancelar las ventas";
        }

        /// <summary>
        /// Cancela cada venta ligada de una factura cancelada ante el SAT, siguiendo el
        /// orden correcto: primero el SAT —imposible de revertir—, después el sistema.
        ///
        /// El CFDI YA está cancelado ante el SAT sea cual sea el resultado de cada
        /// venta. Por eso cada fallo se reporta aparte y se apunta en la bitácora: una
        /// venta que no se pudo cancelar queda en «Ventas por cancelar» o se termina a
        /// mano, nunca se da por cancelada sin confirmación.
        /// </summary>
        internal static string CancelarVentas(IWin32Window owner, string referencia, int idFactura,
            string motivoCancelacion, IReadOnlyList<CancelacionVentaConsulta> ventas)
        {
            // Each entry pairs the id with the folio, because the folio alone can be empty or
            // repeated across invoices.
            List<string> folios = ventas.Select(c => $"{c.IdVenta} ({c.Folio})").ToList();
            AuditLogService.Log(
                "CFDI",
                "CancelarVentaLigada.Inicio",
                $"Factura {referencia} (Id={idFactura}) cancelada ante el SAT. " +
                $"Se procede a cancelar la(s) venta(s): {string.Join(", ", folios)}. Motivo: {motivoCancelacion}",
                entidadTipo: "Factura",
                entidadId: idFactura.ToString(),
                severidad: "Warning",
                origen: nameof(VentasPorCancelarUi));

            List<string> canceladas = new List<string>();
            List<string> sinCancelar = new List<string>();
            bool algunoSePuedeTerminar = false;
            // Both flags can end up true in the same run when some failures were queued and others
            // were not. The choice of instructions below depends on which combination occurred.
            bool ningunoSePuedeTerminar = false;
            // Sigue en true mientras toda venta que falle sea porque otra factura todavía
            // la ampara: entonces la indicación es cancelar esa otra factura.
            bool soloIdsDeVenta = true;

            // Reintegros que no se pudieron registrar y avisos del saldo del cliente de
            // las ventas que sí se cancelaron.
            List<string> rechazadas = new List<string>();
            List<string> advertencias = new List<string>();
            foreach (CancelacionVentaConsulta item in ventas)
            {
                try
                {
                    // Each sale is cancelled on its own. An exception stops only that sale, and
                    // the loop continues with the next.
                    CancelacionVentaResultado resultado = CancelacionVentaService.Cancelar(
                        item.IdVenta,
                        $"Cancelación de factura {referencia} | {motivoCancelacion}",
                        null,
                        true);

                    // The folio is taken from the result, not from the query, so the list shows
                    // what the service reports.
                    canceladas.Add(resultado.Folio);
                    foreach (string descripcion in resultado.ReintegrosFallidos)
                        rechazadas.Add($"Venta {resultado.Folio} — {descripcion}");
                    foreach (string advertencia in resultado.Advertencias)
                        advertencias.Add(ventas.Count > 1 ? $"Venta {resultado.Folio}: {advertencia}" : advertencia);

                    AuditLogService.Log(
                        "CFDI",
                        "CancelarVentaLigada.OK",
                        $"Venta {resultado.Folio} (Id={resultado.IdVenta}) cancelada por cancelación de la factura {referencia}. " +
                        $"Reintegros: {resultado.Reintegros.Count}. Saldo cliente {resultado.SaldoClienteAnterior:C2} → {resultado.SaldoClienteNuevo:C2}.",
                        entidadTipo: "Venta",
                        entidadId: resultado.IdVenta.ToString(),
                        severidad: "Warning",
                        origen: nameof(VentasPorCancelarUi));
                }
                catch (Exception ex)
                {
                    // Esta venta no se canceló, pero el CFDI ante el SAT YA quedó
                    // cancelado. Tiene que salir en la bitácora; el mensaje de pantalla
                    // se puede perder. Si se puede, la venta queda en «Ventas por
                    // cancelar» para terminarla después.
                    bool quedoPendiente =
                        ex is not CancelacionCompletaBloqueadaException and not VentaConFacturaVigenteException
                        && GuardarComoPendiente(idFactura, item.IdVenta, motivoCancelacion);

                    if (quedoPendiente)
                        algunoSePuedeTerminar = true;
                    else
                        ningunoSePuedeTerminar = true;

                    if (ex is VentaConFacturaVigenteException vigente)
                        sinCancelar.Add($"{item.Folio} (Id {item.IdVenta}): {vigente.Motivo}");
                    else
                    {
                        soloIdsDeVenta = false;
                        sinCancelar.Add($"{item.Folio} (Id {item.IdVenta}): {ex.Message}");
                    }

                    AuditLogService.Log(
                        "CFDI",
                        "CancelarVentaLigada.Fallo",
                        $"La factura {referencia} (Id={idFactura}) SÍ quedó cancelada ante el SAT, pero la venta " +
                        $"{item.Folio} (Id={item.IdVenta}) NO se pudo cancelar: {ex.Message}. " +
                        (quedoPendiente
                            ? "Quedó en «Ventas por cancelar»."
                            : ex is VentaConFacturaVigenteException
                                ? "Primero se cancela la otra factura."
                                : "Terminar a mano en Ventas → Eliminar venta."),
                        entidadTipo: "Venta",
                        entidadId: item.IdVenta.ToString(),
                        severidad: "Critical",
                        origen: nameof(VentasPorCancelarUi));
                    // Besides the audit log, the exception goes to the error log with the stack
                    // that the audit message leaves out.
                    ErroresUi.Registrar("VentasPorCancelarUi.CancelarVentas", ex);
                }
            }

            string resumen;
            // Success is judged only by sinCancelar. Failed refunds or balance warnings still lead
            // to the success message and are shown afterwards in their own dialogs.
            if (sinCancelar.Count == 0)
            {
                resumen = canceladas.Count > 1
                    ? $"Factura y {canceladas.Count} ventas canceladas correctamente."
                    : "Factura y venta canceladas correctamente.";
                XtraMessageBox.Show(
                    owner,
                    canceladas.Count > 1
                        ? $"Factura cancelada correctamente.\n\nTambién se cancelaron {canceladas.Count} ventas: {CancelacionDiferida.ListaCorta(canceladas, TopeLista)}."
                        : $"Factura cancelada correctamente.\n\nTambién se canceló la venta {string.Join(", ", canceladas)}.",
                    "Cancelación Exitosa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else
            {
                resumen = "Factura cancelada; la venta NO se pudo cancelar.";
                // soloIdsDeVenta stays true only when every failure was a
                // VentaConFacturaVigenteException. That case takes priority over the queue flags.
                // Those sales are never queued, so the user is told to cancel the remaining
                // invoice instead.
                string indicacion = soloIdsDeVenta
                    ? "La venta se cancela cuando ya no la ampare ninguna factura: al cancelar la que queda, marque «Cancelar también la venta asociada»."
                    : algunoSePuedeTerminar && !ningunoSePuedeTerminar
                        ? "Quedó en «Ventas por cancelar» (botón de Cancelación de facturas): termínela ahí cuando se resuelva lo que la detuvo."
                        : algunoSePuedeTerminar
                            ? "Las que se pueden terminar quedaron en «Ventas por cancelar» (botón de Cancelación de facturas); "
                              + "las demás, en Ventas → Eliminar venta con su folio."
                            : "Termínela a mano en Ventas → Eliminar venta con ese folio: ahí se hace la cancelación completa.";
                // With a partial result the summary gives both counts instead of the generic
                // sentence.
                if (canceladas.Count > 0)
                    resumen = $"Factura cancelada; {canceladas.Count} venta(s) canceladas y {sinCancelar.Count} sin cancelar.";

                // The dialog shows at most TopeLista failures. The rest are referred to the audit
                // log, where each one was recorded inside the loop.
                List<string> acotada = sinCancelar.Take(TopeLista).ToList();
                if (sinCancelar.Count > TopeLista)
                    acotada.Add($"… y {sinCancelar.Count - TopeLista} ventas más (cada una con su motivo en la bitácora).");

                XtraMessageBox.Show(
                    owner,
                    (canceladas.Count > 0
                        ? $"La FACTURA quedó cancelada ante el SAT y se cancelaron {canceladas.Count} venta(s), pero NO se pudo cancelar:\n\n• "
                        : "La FACTURA quedó cancelada ante el SAT (eso ya no se puede deshacer), pero NO se pudo cancelar:\n\n• ")
                    + string.Join("\n• ", acotada)
                    + "\n\nEsa venta sigue ACTIVA: no se reintegró su dinero a la caja ni se ajustó el saldo del cliente.\n\n"
                    + indicacion
                    + " Queda registrado en la bitácora (Auditoría → categoría CFDI).",
                    "Cancelación incompleta",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }

            // Refunds that could not be recorded only exist in this message. Closing it without
            // recording the refund by hand leaves the cash cut short by that amount.
            if (rechazadas.Count > 0)
            {
                XtraMessageBox.Show(
                    owner,
                    "La venta SÍ quedó cancelada, pero el reintegro a caja quedó INCOMPLETO:\n\n• "
                    + string.Join("\n• ", Acotar(rechazadas))
                    + "\n\nRegístrelo a mano como movimiento de caja tipo 'Devuelto', o el corte va a reportar un faltante por ese monto.",
                    "Reintegro pendiente",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            if (advertencias.Count > 0)
            {
                XtraMessageBox.Show(
                    owner,
                    "• " + string.Join("\n• ", Acotar(advertencias)),
                    "Saldo del cliente",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            return resumen;
        }

        /// <summary>Los primeros renglones de una lista, con una línea final para los que sobran.</summary>
        internal static List<string> Acotar(IReadOnlyList<string> renglones)
        {
            // For example, 15 lines give the first 10 plus "… y 5 más del mismo tipo.". With 10 or
            // fewer, the list is copied unchanged.
            List<string> acotados = renglones.Take(TopeLista).ToList();
            if (renglones.Count > TopeLista)
                acotados.Add($"… y {renglones.Count - TopeLista} más del mismo tipo.");
            return acotados;
        }

        private static bool GuardarComoPendiente(int idFactura, int idVenta, string motivo)
        {
            // Deja la venta en «Ventas por cancelar» para terminarla cuando se pueda.
            try
            {
                using Microsoft.Data.SqlClient.SqlConnection cnx = SqlConnectionFactory.OpenNew();
                using Microsoft.Data.SqlClient.SqlTransaction tx = cnx.BeginTransaction();
                // If the pending table is missing, the transaction is rolled back and false is
                // returned, so the failure is handled as non-queueable and the user is sent to
                // finish it by hand.
                if (!CancelacionVentaPendienteService.TablaExiste(cnx, tx))
                {
                    tx.Rollback();
                    return false;
                }
                // The request stores the current user, store and cash register, so whoever
                // finishes it later can see where it came from.
                CancelacionVentaPendienteService.RegistrarEnTx(
                    cnx, tx, idFactura, motivo,
                    new CancelacionVentaPendienteService.Solicitud(
                        new[] { idVenta },
                        Program.UsuarioActual?.IdUsuario, null,
                        CajaService.TiendaActual, Program.IdCaja));
                tx.Commit();
                return true;
            }
            catch (Exception ex)
            {
                // Sin la lista la cancelación sigue siendo posible, solo que a mano.
                AppLogger.Warn($"[VentasPorCancelarUi] no se pudo dejar la venta {idVenta} en «Ventas por cancelar»: {ex.Message}");
                // Any failure, including opening the connection, becomes false. It does not
                // replace the original cancellation error.
                return false;
            }
        }

        /// <summary>
        /// Termina la cancelación diferida. Solo se cancelan las ventas pendientes de
        /// una factura ya cancelada ante el SAT; las de una factura todavía en proceso
        /// esperan a que el SAT la confirme. Las que se cancelan van agrupadas por
        /// factura, cada grupo con su propio resumen.
        /// </summary>
        internal static bool Terminar(Form owner, IReadOnlyList<CancelacionVentaPendienteService.Pendiente> pendientes)
        {
            // FacturaCancelada splits the list in two. Sales whose invoice is not yet cancelled
            // before the SAT are never offered here. They are only mentioned when nothing else can
            // be processed.
            List<CancelacionVentaPendienteService.Pendiente> delSat = pendientes.Where(p => !p.FacturaCancelada).ToList();
            List<CancelacionVentaPendienteService.Pendiente> permitidas = pendientes.Where(p => p.FacturaCancelada).ToList();

            if (permitidas.Count == 0)
            {
                if (delSat.Count > 0)
                    XtraMessageBox.Show(owner,
                        "La factura todavía está en proceso de cancelación ante el SAT: su venta se cancela "
                        + "cuando el SAT la confirme (con «Reconciliar cancelación» o con la revisión automática). "
                        + "Antes no se puede: el CFDI sigue vigente y la cancelación podría acabar rechazada.",
                        "Ventas por cancelar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Returning false means nothing changed in the list, so the caller has nothing to
                // refresh.
                return false;
            }

            // Permission is checked only after filtering. A list that holds only items still in
            // progress with the SAT shows its notice without asking for permission.
            if (!RoleGuard.RequirePermission(owner, "FUNC_CANCELAR_VENTA", "cancelar ventas"))
                return false;

            // El estado de cada venta antes de preguntar: las que ya no hace falta
            // cancelar se cierran como omitidas y las que no se pueden cancelar se avisan.
            List<(CancelacionVentaPendienteService.Pendiente Pend, CancelacionVentaConsulta Consulta)> procesables = new();
            List<string> quitadas = new();
            List<string> avisoQuitadas = new();
            bool quitada = false;
            try
            {
                foreach (CancelacionVentaPendienteService.Pendiente p in permitidas)
                {
                    (CancelacionDiferida.Situacion situacion, CancelacionVentaConsulta? consulta) = CancelacionVentaPendienteService.LeerSituacion(p.IdVenta);
                    CancelacionDiferida.Decision decision = CancelacionDiferida.Decidir(situacion);
                    // Imposible with PersonaPuedeCancelar true does not hit continue. The sale
                    // falls through into procesables and the user is asked about it like any
                    // other.
                    if (decision.Accion == CancelacionDiferida.Accion.EsperarPersona)
                    {
                        // Sales that no one can cancel are left out of the list and only mentioned
                        // in the first notice. Their pending item is not closed.
                        if (!decision.PersonaPuedeCancelar)
                        {
                            avisoQuitadas.Add(decision.Motivo);
                            continue;
                        }
                    }
                    else if (decision.Accion == CancelacionDiferida.Accion.Omitir)
                    {
                        // Termina SIN cancelar: se cierra como omitida con su motivo.
                        if (CancelacionVentaPendienteService.Cerrar(p.Id, "Omitida", decision.Motivo, Program.UsuarioActual?.IdUsuario))
                            quitada = true;
                        quitadas.Add(decision.Motivo);
                        continue;
                    }

                    // Only sales whose decision is neither Desmarcar nor a blocked Imposible reach
                    // this point. Consulta is assumed non-null for them, and it is later used for
                    // the summary and for the cancellation.
                    procesables.Add((p, consulta!));
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(owner, "VentasPorCancelarUi.Terminar",
                    "No se pudo leer el estado de la venta. No se canceló nada.", ex);
                // Some pending items may already have been closed as omitted before the failure.
                // Returning quitada reports that change to the caller even though nothing was
                // cancelled.
                return quitada;
            }

            string avisoInicial =
                (quitadas.Count > 0 ? "• " + string.Join("\n• ", Acotar(quitadas)) + "\n\n" : string.Empty)
                + (avisoQuitadas.Count > 0
                    ? "No se puede cancelar:\n• " + string.Join("\n• ", Acotar(avisoQuitadas)) + "\n\n"
                    : string.Empty);

            // When nothing is left to cancel, the notices are shown alone and there is no
            // confirmation question.
            if (procesables.Count == 0)
            {
                if (avisoInicial.Length > 0)
                    XtraMessageBox.Show(owner, avisoInicial.TrimEnd(),
                        "Ventas por cancelar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return quitada;
            }

            List<CancelacionVentaConsulta> porCancelar = procesables.Select(x => x.Consulta).ToList();
            // Distinct removes identical lines. Several sales requested by the same user, at the
            // same minute and for the same invoice, produce a single "La pidió…" line.
            string detallePedidas = string.Join("\n", procesables
                // Quién pidió la cancelación, cuándo y con qué factura.
                .Select(x => $"    La pidió {CancelacionVentaPendienteService.Quien(x.Pend)} el {x.Pend.FechaSolicitud:dd/MM/yyyy HH:mm}, al cancelar la factura {x.Pend.Factura}.")
                .Distinct());

            DialogResult resp = XtraMessageBox.Show(
                owner,
                avisoInicial
                + string.Join("\n", LineasResumen(porCancelar))
                + "\n" + detallePedidas
                + "\n\n¿Cancelar ahora? El reintegro se registra en la caja de esta computadora: entréguele el dinero al cliente.",
                "Ventas por cancelar",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            // Answering No leaves every pending sale untouched, except those already closed as
            // omitted above.
            if (resp != DialogResult.Yes)
                return quitada;

            // Antes de ejecutar, los avisos —los mismos que muestra un cancelar directo,
            // sin repetir por cada venta— con un No que deja la pendiente donde estaba.
            List<string> avisos = Avisos(porCancelar, out bool corteCerrado);
            // The second confirmation appears only when there are warnings. Without them,
            // cancellation starts right after the first Yes.
            if (avisos.Count > 0)
            {
                DialogResult confirma = XtraMessageBox.Show(
                    owner,
                    "• " + string.Join("\n\n• ", avisos)
                    + (porCancelar.Count == 1
                        ? "\n\n¿Continuar y cancelar la venta?\n\nSi responde No, la venta sigue en «Ventas por cancelar»."
                        : $"\n\n¿Continuar y cancelar las {porCancelar.Count} ventas?\n\nSi responde No, las ventas siguen en «Ventas por cancelar»."),
                    TituloAvisos(corteCerrado, porCancelar.Count),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (confirma != DialogResult.Yes)
                    return quitada;
            }

            // Por factura: a cada grupo le va su propio resumen con el folio y la fecha.
            foreach (IGrouping<int, (CancelacionVentaPendienteService.Pendiente Pend, CancelacionVentaConsulta Consulta)> grupo in
                procesables.GroupBy(x => x.Pend.IdFactura))
            {
                // Invoice reference, id and reason come from the first pending item in each group.
                // Every sale in the group is cancelled under that invoice's reason, even if
                // another item in the group recorded a different one.
                CancelacionVentaPendienteService.Pendiente referencia = grupo.First().Pend;
                CancelarVentas(owner, referencia.Factura, referencia.IdFactura,
                    referencia.Motivo, grupo.Select(x => x.Consulta).ToList());
            }
            // Returns true once any cancellation was attempted, even if every sale failed. Each
            // failure was already reported and recorded by CancelarVentas.
            return true;
        }

        /// <summary>
        /// Quita a UNA venta de «Ventas por cancelar» sin cancelarla. Es la salida
        /// para una cancelación pedida por error: la venta sigue activa, con su cobro
        /// y su saldo.
        /// </summary>
        internal static bool Descartar(Form owner, CancelacionVentaPendienteService.Pendiente p)
            => Descartar(owner, new[] { p });

        internal static bool Descartar(Form owner, IReadOnlyList<CancelacionVentaPendienteService.Pendiente> pendientes)
        {
            // An empty list returns false before asking for permission or a reason.
            if (pendientes.Count == 0)
                return false;

            if (!RoleGuard.RequirePermission(owner, "FUNC_CANCELAR_VENTA", "quitar una venta de «Ventas por cancelar»"))
                return false;

            // With several pending items, the text uses the first item's invoice. It assumes they
            // all belong to the same invoice.
            string pregunta = pendientes.Count == 1
                ? $"La venta {Venta(pendientes[0])} ya no se cancelará: sigue activa, con su cobro y su saldo. ¿Por qué? (obligatorio)"
                : $"Las {pendientes.Count} ventas de la factura {pendientes[0].Factura} ya no se cancelarán: siguen activas, con su " +
                  $"cobro y su saldo. ¿Por qué? (obligatorio; el mismo motivo queda en cada una)";
            string? motivo = XtraInputBox.Show(owner, pregunta, "Quitar de «Ventas por cancelar»", string.Empty);
            // Null means the user cancelled the input box. Nothing is closed and nothing is
            // recorded.
            if (motivo is null)
                return false;

            motivo = motivo.Trim();
            // A reason made only of spaces counts as empty and is rejected.
            if (motivo.Length == 0)
            {
                XtraMessageBox.Show(owner, "Escriba el motivo: queda en el registro de la venta.",
                    "Quitar de «Ventas por cancelar»", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // The user name goes into the close text so the reason shows who removed the item even
            // outside the audit log.
            string usuario = Program.UsuarioActual?.Usuario ?? "(sin usuario)";
            int quitadas = 0;
            List<string> yaNo = new List<string>();
            foreach (CancelacionVentaPendienteService.Pendiente p in pendientes)
            {
                // Cerrar returning false is taken to mean the item was no longer pending. It is
                // counted apart and not logged as removed.
                if (!CancelacionVentaPendienteService.Cerrar(p.Id, "Descartada",
                        "Quitada de pendientes por " + usuario + ": " + motivo, Program.UsuarioActual?.IdUsuario))
                {
                    yaNo.Add(Venta(p));
                    continue;
                }
                quitadas++;
                AuditLogService.Log("CFDI", "CancelarVentaLigada.Descartada",
                    $"La venta {Venta(p)} (Id={p.IdVenta}), pedida al cancelar la factura {p.Factura} (Id={p.IdFactura}), se quitó de " +
                    $"«Ventas por cancelar» y no se cancelará. Motivo: {motivo}",
                    entidadTipo: "Venta", entidadId: p.IdVenta.ToString(), severidad: "Warning", origen: nameof(VentasPorCancelarUi));
            }

            // Alguien pudo terminarla entre que se abrió la pantalla y este clic; no
            // se avisa como si todo hubiera salido bien.
            if (yaNo.Count > 0)
                XtraMessageBox.Show(owner,
                    quitadas == 0
                        ? (pendientes.Count == 1
                            ? "Esa venta ya no estaba pendiente: alguien la terminó o la quitó primero."
                            : "Esas ventas ya no estaban pendientes: alguien las terminó o las quitó primero.")
                        : $"Se quitaron {quitadas} de pendientes. {yaNo.Count} ya no lo estaban (alguien las terminó o las quitó " +
                          $"primero): {CancelacionDiferida.ListaCorta(yaNo, TopeLista)}.",
                    "Quitar de «Ventas por cancelar»", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Returns true even if no item was actually closed, so the caller refreshes the list
            // anyway.
            return true;
        }

        /// <summary>
        /// When the sale folio is empty or blank, the id is shown as "Id N" instead.
        /// </summary>
        private static string Venta(CancelacionVentaPendienteService.Pendiente p)
            => string.IsNullOrWhiteSpace(p.FolioVenta) ? $"Id {p.IdVenta}" : p.FolioVenta!;
    }
}
