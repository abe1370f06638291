/*
 * Cancels an invoice's CFDI before the PAC and mirrors the outcome in the local invoice, sales,
 * inventory, collections and cash tables. CancelarFacturaAsync runs its checks first: missing or
 * already cancelled invoice, a request already pending, motive 01 without a substitute UUID, an
 * ambiguous stamping attempt, cash that cannot be returned, and the issuer RFC. Only then does it
 * call the PAC. An EN PROCESO answer is stored and checked with the SAT at once, while unstamped
 * invoices and any other PAC state go straight to FinalizarCancelacion.
 * ReconciliarCancelacionAsync and ForzarFinalizacionCancelacionAdmin later close requests left EN
 * PROCESO, by asking the SAT again or on an administrator's word. FinalizarCancelacion takes the
 * cut locks, opens one transaction and lets FinalizarCancelacionEnTx undo everything the invoice
 * moved, with most SQL assembled from whichever columns and tables the database has.
 */
using System.Data;
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using IxriZo;
using IxriZo.Cajas;
using IxriZo.CFDI;
using IxriZo.Configuracion;
using IxriZo.Inventario;
using IxriZo.Helpers;
using IxriZo.Core.Cobranza;
using IxriZo.Core.Fiscal;

namespace IxriZo.Fiscal
{
    /// <summary>
    /// Cancelación de CFDI 4.0 ante el PAC y su reflejo en la BD local.
    /// </summary>
    internal sealed class CFDICancelService
    {
        /// <summary>
        /// PAC client built from the same config, used both to request the cancellation and to
        /// query the CFDI status.
        /// </summary>
        private readonly PACService _pacService;
        /// <summary>
        /// _config.RFC is the terminal RFC: it goes to the issuer review and is the fallback issuer
        /// RFC when the XML gives none.
        /// </summary>
        private readonly FiscalConfig _config;

        /// <summary>
        /// Uses a default FiscalConfig, so the RFC and PAC settings come from whatever that type
        /// loads.
        /// </summary>
        public CFDICancelService()
            : this(new FiscalConfig())
        {
        }

        /// <summary>
        /// The same config instance feeds both the issuer checks here and the PACService.
        /// </summary>
        public CFDICancelService(FiscalConfig config)
        {
            _config = config;
            _pacService = new PACService(config);
        }

        /// <summary>
        /// Snapshot of one invoice read once by ObtenerDatosFacturaCancelacion; a default instance
        /// (IdFactura 0) means the row was not found.
        /// </summary>
        private sealed class DatosCancelacion
        {
            public int IdFactura { get; init; }
            /// <summary>
            /// Stored trimmed; whether it counts as stamped depends only on Timbrada.
            /// </summary>
            public string Uuid { get; init; } = string.Empty;
            public string Estatus { get; init; } = string.Empty;
            public string Documento { get; init; } = string.Empty;
            public bool Cancelada { get; init; }
            public string EstatusCancelacion { get; init; } = string.Empty;
            /// <summary>
            /// Null when the column is missing or no request was recorded;
            /// ConfirmacionCancelacionCfdi.Decidir receives it to judge how old a pending request
            /// is.
            /// </summary>
            public DateTime? FechaSolicitud { get; init; }

            // Datos del COMPROBANTE, no de la fila: el RFC y el importe que el SAT guarda son los del CFDI.
            public string RfcEmisor { get; init; } = string.Empty;
            /// <summary>
            /// Taken from the stamped XML when it can be read, otherwise from the client's RFC on
            /// the row.
            /// </summary>
            public string RfcReceptor { get; init; } = string.Empty;
            /// <summary>
            /// XML total when available, else the row's Total (0 when null).
            /// </summary>
            public decimal Total { get; init; }
            /// <summary>
            /// Sales linked to the invoice; left empty if reading them threw.
            /// </summary>
            public IReadOnlyList<int> Ventas { get; init; } = Array.Empty<int>();

            /// <summary>
            /// True only when Uuid parses as a GUID, so an empty value or a placeholder such as one
            /// starting with "PEND-" counts as not stamped.
            /// </summary>
            public bool Timbrada
            {
                get
                {
                    return Guid.TryParse((Uuid ?? string.Empty).Trim(), out _);
                }
            }

            /// <summary>
            /// Only decides the wording of messages about the ticket being free to invoice again.
            /// </summary>
            public bool DeTicket => Ventas.Count > 0;

            /// <summary>
            /// Trimmed, case-insensitive match against "EnProceso", the value
            /// RegistrarCancelacionEnProceso writes; "Rechazada" or "Cancelado" both give false.
            /// </summary>
            public bool CancelacionEnProceso
            {
                get
                {
                    return string.Equals(
                        (EstatusCancelacion ?? string.Empty).Trim(),
                        "EnProceso",
                        StringComparison.OrdinalIgnoreCase);
                }
            }

            /// <summary>
            /// The XML issuer RFC wins; otherwise the trimmed terminal RFC, which may still be
            /// empty if both are missing.
            /// </summary>
            public string RfcEmisorParaSat(string rfcTerminal)
            {
                if (!string.IsNullOrWhiteSpace(RfcEmisor))
                    return RfcEmisor;
                return (rfcTerminal ?? string.Empty).Trim();
            }
        }

        /// <summary>
        /// Takes the first two characters of the motive text when they are "01" to "04". For
        /// example "01 | texto" gives "01", while "05 otro", "1" or blank text all give the default
        /// "02".
        /// </summary>
        private static string ExtraerClaveMotivoSat(string motivo)
        {
            string texto = (motivo ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(texto))
                return "02";

            // Texts shorter than two characters cannot carry a code and fall through to the
            // default.
            if (texto.Length >= 2)
            {
                var dos = texto.Substring(0, 2);
                if (dos == "01" || dos == "02" || dos == "03" || dos == "04")
                    return dos;
            }

            return "02";
        }

        /// <summary>
        /// Finds the first GUID-shaped token after the word "UUID" (any case) in free text. For
        /// "Motivo 01, UUID=&lt;guid&gt;" the split on '=' isolates the GUID and returns it; a GUID
        /// written before the word is ignored.
        /// </summary>
        private static string? ExtraerFolioSustitucion(string? texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return null;

            var t = texto.Trim();
            // Search starts at the word itself, so text before it never contributes tokens.
            var idx = t.IndexOf("UUID", StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                return null;

            var resto = t.Substring(idx);
            // Hyphens are not separators, so a hyphenated GUID stays in one token; empty pieces
            // are dropped.
            var tokens = resto.Split(new[] { ' ', ':', '=', '|', ';', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var tk in tokens)
            {
                if (Guid.TryParse(tk, out _))
                    return tk;
            }

            // Null both when "UUID" is absent and when no token after it parses as a GUID.
            return null;
        }

        /// <summary>
        /// Cancels one invoice end to end. Exitoso with EnProceso means the request is registered
        /// but nothing was freed yet. Exitoso alone means the invoice was finished locally. Exitoso
        /// false carries the reason in Error. Every exception is turned into an Error result rather
        /// than thrown.
        /// </summary>
        public async Task<CancelacionResult> CancelarFacturaAsync(
            int idFactura,
            string motivoCancelacion,
            string? folioSustitucion = null,
            CancelacionVentaPendienteService.Solicitud? ventasPorCancelar = null)
        {
            try
            {
                // One read for all later decisions; the checks below do not reread the row.
                var datos = ObtenerDatosFacturaCancelacion(idFactura);
                // A missing row yields the default snapshot whose IdFactura is 0.
                if (datos.IdFactura <= 0)
                {
                    return new CancelacionResult
                    {
                        Exitoso = false,
                        Error = $"No existe la factura {idFactura}."
                    };
                }

                if (datos.Cancelada)
                {
                    return new CancelacionResult
                    {
                        Exitoso = false,
                        Error = "La factura ya está cancelada."
                    };
                }

                // While a request awaits the SAT, no new PAC request is made; the message sends
                // the user to reconciliation instead.
                if (datos.CancelacionEnProceso)
                {
                    return new CancelacionResult
                    {
                        Exitoso = false,
                        Error = "La factura ya tiene una solicitud de cancelación EN PROCESO. Use «Reconciliar cancelación» para preguntarle al SAT si ya es efectiva."
                    };
                }

                // Motive text reduced to its SAT key, "02" when no valid key leads the text.
                var claveMotivoSat = ExtraerClaveMotivoSat(motivoCancelacion);
                // An explicit folio argument wins; only when it is blank is the UUID searched for
                // inside the motive text.
                var folioSustitucionFinal = string.IsNullOrWhiteSpace(folioSustitucion)
                    ? ExtraerFolioSustitucion(motivoCancelacion)
                    : folioSustitucion;

                // Motive 01 without a substitute UUID is rejected here, before any network call or
                // database write.
                if (string.Equals(claveMotivoSat, "01", StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrWhiteSpace(folioSustitucionFinal))
                {
                    return new CancelacionResult
                    {
                        Exitoso = false,
                        Error = "Para motivo 01 se requiere Folio Sustitución (UUID relacionado)."
                    };
                }

                // Todo se revisa ANTES de cancelar en el PAC.
                var timbrada = datos.Timbrada;

                // Una factura sin UUID que dejó un intento de timbrado ambiguo no se cancela a ciegas.
                if (!timbrada)
                {
                    // Only unstamped invoices are checked for a stamping attempt with an unknown
                    // outcome; a non-null text is the reason to refuse.
                    var motivoBloqueo = CfdiService.MotivoBloqueoPorIntentoAmbiguo(idFactura, string.Empty);
                    if (motivoBloqueo != null)
                        return new CancelacionResult { Exitoso = false, Error = motivoBloqueo };
                }

                // Reduces to "no valid UUID but Estatus says Timbrada": with Uuid "" and Estatus "
                // timbrada " the request is refused, while a valid UUID makes the trailing
                // !timbrada false.
                if ((timbrada || string.Equals(datos.Estatus?.Trim(), "Timbrada", StringComparison.OrdinalIgnoreCase)) && !timbrada)
                {
                    return new CancelacionResult
                    {
                        Exitoso = false,
                        Error = "La factura está marcada como timbrada pero no tiene UUID válido para cancelar en PAC."
                    };
                }

                // Si el dinero cobrado no se puede devolver en esta terminal, no se cancela nada.
                var dineroBloqueado = MotivoSinCajaParaDevolver(idFactura);
                // Checked before the PAC call so the SAT is never asked to cancel while this
                // terminal cannot refund the cash.
                if (dineroBloqueado != null)
                {
                    return new CancelacionResult
                    {
                        Exitoso = false,
                        Error = dineroBloqueado
                    };
                }

                // Unstamped invoices skip the whole PAC block and are finished locally at the end.
                if (timbrada)
                {
                    // El RFC del EMISOR tambien se revisa antes de ir al PAC.
                    var revisionEmisor = EmisorFacturaRepo.RevisarCancelacionFactura(_config.RFC, idFactura, datos.Uuid);
                    // A refusal from the issuer review stops everything before contacting the PAC.
                    if (!revisionEmisor.Permite)
                    {
                        return new CancelacionResult { Exitoso = false, Error = revisionEmisor.Motivo };
                    }

                    // Assigned only when the PAC call returns; the catch block returns in every
                    // path.
                    CancelacionPacResultado desenlace;
                    try
                    {
                        // Receiver RFC and total come from the stamped XML when it could be read,
                        // matching what the SAT holds.
                        desenlace = await _pacService.CancelarAsync(
                            datos.Uuid,
                            claveMotivoSat,
                            folioSustitucionFinal,
                            datos.RfcReceptor,
                            datos.Total);
                    }
                    catch (Exception exPac)
                    {
                        // Si el SAT ya la tiene cancelada, se termina en IxriZo como una respuesta positiva.
                        // Si el PAC no contestó, la solicitud pudo haber llegado: se deja EN PROCESO para reconciliar.
                        var consultaTrasRechazo = await ConsultarAlSatAsync(datos, recienSolicitada: false, timeoutSegundos: 8);
                        // One status query with an 8-second timeout and recienSolicitada false, so
                        // the outcome is judged as for an older request.
                        if (consultaTrasRechazo.Desenlace == ConfirmacionCancelacionCfdi.Desenlace.Firme)
                        {
                            AppLogger.Info(
                                $"[CFDICancelService] factura {datos.Documento} (IdFactura={idFactura}): el PAC rechazó la " +
                                $"solicitud ({exPac.Message}) pero el SAT ya la tiene CANCELADA; se termina en IxriZo.");
                            // The invoice is finished directly here; no EN PROCESO state is
                            // written and ventasPorCancelar is not stored.
                            var terminada = FinalizarCancelacion(idFactura, motivoCancelacion);
                            return new CancelacionResult
                            {
                                Exitoso = true,
                                Mensaje = "El PAC no aceptó la solicitud, pero el SAT YA tiene este CFDI como CANCELADO (se canceló por otro medio). Se canceló también en IxriZo." +
                                    (datos.DeTicket
                                        ? " El ticket queda libre para volver a facturarse."
                                        : string.Empty) + terminada.Aviso
                            };
                        }

                        // TimbradoAmbiguo.EsAmbiguo decides whether the exception means "no
                        // answer" rather than a clear rejection.
                        if (TimbradoAmbiguo.EsAmbiguo(exPac))
                        {
                            // A synthetic EnProceso result carries only the message; its Acuse is
                            // empty, so the stored acuse becomes NULL.
                            var pendientesConfirmada = RegistrarCancelacionEnProceso(
                                idFactura,
                                motivoCancelacion,
                                new CancelacionPacResultado
                                {
                                    Estado = EstadoCancelacionPac.EnProceso,
                                    MensajePac = $"sin respuesta del PAC: {exPac.Message}"
                                },
                                ventasPorCancelar);
                            AppLogger.Warn(
                                $"[CFDICancelService] factura {datos.Documento} (IdFactura={idFactura}): la solicitud de " +
                                $"cancelación quedó sin respuesta del PAC ({exPac.GetType().Name}: {exPac.Message}); se registra EN PROCESO.");
                            return new CancelacionResult
                            {
                                Exitoso = true,
                                EnProceso = true,
                                VentasPendientesGuardadas = pendientesConfirmada,
                                Mensaje = "El PAC no contestó a tiempo, así que no se sabe si recibió la solicitud de cancelación. Se dejó EN PROCESO y no se liberó nada: " +
                                    "«Reconciliar cancelación» le pregunta al SAT y, si allá se cancela, la termina aquí. Si el SAT la sigue viendo vigente " +
                                    "pasado el plazo, quedará como rechazada y podrá volver a solicitarla."
                            };
                        }

                        // Any other PAC error is returned as is; nothing is written locally.
                        return new CancelacionResult { Exitoso = false, Error = exPac.Message };
                    }

                    // Any state other than EnProceso skips this block and is finished locally
                    // below.
                    if (desenlace.Estado == EstadoCancelacionPac.EnProceso)
                    {
                        // Recorded before asking the SAT, so a request that is interrupted here
                        // can still be found by PendientesDeReconciliar.
                        var pendientes = RegistrarCancelacionEnProceso(idFactura, motivoCancelacion, desenlace, ventasPorCancelar);

                        // EN PROCESO no significa cancelada: se registra y se confirma con el SAT en el momento.
                        // Si el SAT ya la reporta cancelada, se termina aquí; si no, queda para reconciliar después.
                        var confirmacion = await ConfirmarConElSatAsync(datos);
                        // Libera decides which SAT outcomes are enough to finish the cancellation
                        // now.
                        if (ConfirmacionCancelacionCfdi.Libera(confirmacion.Desenlace))
                        {
                            var terminada = FinalizarCancelacion(idFactura, motivoCancelacion);
                            return new CancelacionResult
                            {
                                Exitoso = true,
                                Mensaje = ConfirmacionCancelacionCfdi.Describir(confirmacion.Desenlace, confirmacion.Detalle, datos.DeTicket) + terminada.Aviso
                            };
                        }

                        // Still EN PROCESO; the admin confirmation button is offered only for
                        // outcomes OfreceConfirmacionAdmin accepts.
                        return new CancelacionResult
                        {
                            Exitoso = true,
                            EnProceso = true,
                            VentasPendientesGuardadas = pendientes,
                            PuedeConfirmarAdmin = ConfirmacionCancelacionCfdi.OfreceConfirmacionAdmin(confirmacion.Desenlace),
                            Mensaje = "El PAC aceptó la solicitud de cancelación.\n\n"
                                + ConfirmacionCancelacionCfdi.Describir(confirmacion.Desenlace, confirmacion.Detalle, datos.DeTicket)
                        };
                    }
                }

                // Reached for unstamped invoices and for PAC states other than EnProceso.
                var terminadaPorDefecto = FinalizarCancelacion(idFactura, motivoCancelacion);
                return new CancelacionResult
                {
                    Exitoso = true,
                    Mensaje = string.IsNullOrEmpty(terminadaPorDefecto.Aviso) ? null : terminadaPorDefecto.Aviso.TrimStart()
                };
            }
            catch (Exception ex)
            {
                // Also catches exceptions from FinalizarCancelacion, so a database error after the
                // PAC call surfaces as an Error result.
                return new CancelacionResult
                {
                    Exitoso = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Le pregunta al SAT si una cancelación EN PROCESO ya se hizo efectiva, con consultas escalonadas
        /// dentro de un presupuesto total de tiempo.
        /// </summary>
        private async Task<(ConfirmacionCancelacionCfdi.Desenlace Desenlace, string Detalle)> ConfirmarConElSatAsync(DatosCancelacion datos)
        {
            // Polls the SAT inside a 15-second budget. Each round asks EsperaAntesDeConsulta how
            // long to wait and subtracts that wait from what remains. It stops when Reintentar
            // says so, or, after the first query, when less than 2 seconds would be left.
            var sw = Stopwatch.StartNew();
            var consultas = 0;
            var desenlace = ConfirmacionCancelacionCfdi.Desenlace.SinRespuesta;
            var detalle = string.Empty;

            while (true)
            {
                // Escalonada y con un presupuesto total.
                var espera = ConfirmacionCancelacionCfdi.EsperaAntesDeConsulta(consultas + 1);

                // Lo que queda del presupuesto ya descuenta la espera que sigue.
                var quedaDePresupuesto = TimeSpan.FromSeconds(15)
                    - sw.Elapsed - espera;
                // The first query always runs whatever the budget; later ones need at least 2
                // seconds left after their wait, e.g. 15 − 11.5 elapsed − 2 wait = 1.5 s ends the
                // loop.
                if (consultas > 0 && quedaDePresupuesto < TimeSpan.FromSeconds(2))
                    break;

                // Zero or negative waits run the query immediately.
                if (espera > TimeSpan.Zero)
                    await Task.Delay(espera);

                // First query gets 8 s; later ones get the remaining budget floored and clamped to
                // 2–8, e.g. 4.7 s left gives 4, 12 s left gives 8.
                var timeout = consultas == 0
                    ? 8
                    : Math.Max(2, Math.Min(8, (int)Math.Floor(quedaDePresupuesto.TotalSeconds)));

                (desenlace, detalle) = await ConsultarAlSatAsync(datos, recienSolicitada: true, timeoutSegundos: timeout);
                // Counted after the query so Reintentar sees the number already done.
                consultas++;

                // Reintentar looks at the outcome, the count and the elapsed time to decide
                // whether another round is worth it.
                if (!ConfirmacionCancelacionCfdi.Reintentar(desenlace, consultas, sw.Elapsed))
                    break;
            }

            // Cuánto tardó en decidir sale en el log.
            AppLogger.Info(
                $"[CFDICancelService] factura {datos.Documento} (IdFactura={datos.IdFactura}): confirmación con el SAT " +
                $"en {sw.Elapsed.TotalSeconds:0.0} s y {consultas} consulta(s) → {desenlace} ({detalle}).");
            // At least one query always runs, so the initial SinRespuesta is returned only if the
            // SAT itself gave no answer.
            return (desenlace, detalle);
        }

        /// <returns>
        /// Lo que el SAT dijo del comprobante y el detalle de la consulta.
        /// </returns>
        private async Task<(ConfirmacionCancelacionCfdi.Desenlace Desenlace, string Detalle)> ConsultarAlSatAsync(
            DatosCancelacion datos, bool recienSolicitada, int timeoutSegundos)
        {
            // Without a valid UUID there is nothing to query, so SinRespuesta is returned without
            // a network call.
            if (!datos.Timbrada)
                return (ConfirmacionCancelacionCfdi.Desenlace.SinRespuesta, "la factura no tiene un UUID válido para consultar en el SAT");

            // Issuer RFC from the XML or, failing that, the terminal RFC; receiver RFC and total
            // as read from the XML or row.
            var consulta = await _pacService.ConsultarEstatusCfdiAsync(
                datos.Uuid,
                datos.RfcEmisorParaSat(_config.RFC),
                datos.RfcReceptor,
                datos.Total,
                timeoutSegundos);

            // Decidir combines whether the query got through, the CFDI state, its cancellation
            // status, whether the request is fresh, the request date and the current time.
            var desenlace = ConfirmacionCancelacionCfdi.Decidir(
                consulta.Consultado,
                consulta.Estado,
                consulta.EstatusCancelacion,
                recienSolicitada,
                datos.FechaSolicitud,
                HorarioSistema.Ahora());

            // A null detail becomes empty so callers can interpolate it directly.
            return (desenlace, consulta.Detalle ?? string.Empty);
        }

        /// <summary>
        /// Reintenta una cancelación EN PROCESO preguntándole al SAT. Si el SAT confirma que el CFDI quedó
        /// cancelado, la termina aquí mismo. Si el receptor la rechazó, la marca rechazada; si sigue en proceso, solo informa.
        /// </summary>
        public async Task<ReconciliacionResult> ReconciliarCancelacionAsync(int idFactura, bool puedeMoverCaja = true)
        {
            // Each exception becomes a message with the admin confirmation offered, since the SAT
            // answer is unknown.
            try
            {
                var datos = ObtenerDatosFacturaCancelacion(idFactura);
                // Only invoices whose EstatusCancelacion is EnProceso are reconciled; anything
                // else just gets an explanatory message.
                if (!datos.CancelacionEnProceso)
                {
                    return new ReconciliacionResult { Mensaje = "La factura no tiene una cancelación EN PROCESO por reconciliar." };
                }

                // Without a UUID the SAT cannot be asked, so only an administrator's confirmation
                // can close it.
                if (!datos.Timbrada)
                {
                    return new ReconciliacionResult
                    {
                        Mensaje = "La factura no tiene un UUID válido para consultar en el SAT.",
                        PuedeConfirmarAdmin = true
                    };
                }

                // A single query with a 20-second timeout and no retries, treated as an older
                // request.
                var (desenlace, detalle) = await ConsultarAlSatAsync(datos, recienSolicitada: false, timeoutSegundos: 20);

                switch (desenlace)
                {
                    case ConfirmacionCancelacionCfdi.Desenlace.Firme:
                        // El SAT ya confirmó. Antes de liberar nada se revisa que esta terminal pueda devolver el dinero.
                        var motivoDinero = MotivoSinCajaParaDevolver(idFactura, puedeMoverCaja);
                        if (motivoDinero != null)
                        {
                            // The status stays EnProceso, so a later reconciliation with the cash
                            // box open tries again.
                            return new ReconciliacionResult
                            {
                                PudoConsultar = true,
                                EsperaCajaAbierta = true,
                                Mensaje = "El SAT YA confirmó la cancelación, pero todavía no se termina en IxriZo:\n\n"
                                    + motivoDinero
                            };
                        }

                        // Reuses the motive stored when the request was registered, or "02" if
                        // none was saved.
                        var terminada = FinalizarCancelacion(idFactura, ObtenerMotivoCancelacionOrDefault(idFactura));
                        return new ReconciliacionResult
                        {
                            Confirmada = true,
                            PudoConsultar = true,
                            Mensaje = ConfirmacionCancelacionCfdi.Describir(desenlace, detalle, datos.DeTicket) + terminada.Aviso
                        };

                    case ConfirmacionCancelacionCfdi.Desenlace.Rechazada:
                        // Only changes a row still EnProceso; MarcarRechazada logs and swallows
                        // its own errors, so the result reports the rejection either way.
                        MarcarRechazada(idFactura, detalle);
                        AppLogger.Info(
                            $"[CFDICancelService] factura {datos.Documento} (IdFactura={idFactura}): el receptor RECHAZÓ la " +
                            $"cancelación ({detalle}).");
                        return new ReconciliacionResult
                        {
                            PudoConsultar = true,
                            Rechazada = true,
                            Mensaje = ConfirmacionCancelacionCfdi.Describir(desenlace, detalle, datos.DeTicket)
                        };

                    // Any other outcome leaves the invoice EN PROCESO untouched.
                    default:
                        return new ReconciliacionResult
                        {
                            // Solo la falta de respuesta cuenta como consulta fallida.
                            PudoConsultar = desenlace != ConfirmacionCancelacionCfdi.Desenlace.SinRespuesta,
                            PuedeConfirmarAdmin = ConfirmacionCancelacionCfdi.OfreceConfirmacionAdmin(desenlace),
                            Mensaje = ConfirmacionCancelacionCfdi.Describir(desenlace, detalle, datos.DeTicket)
                        };
                }
            }
            catch (Exception ex)
            {
                // A failure here offers admin confirmation because nothing was learned from the
                // SAT.
                return new ReconciliacionResult
                {
                    Mensaje = ex.Message,
                    PuedeConfirmarAdmin = true
                };
            }
        }

        /// <summary>
        /// Administrator path that finishes an EN PROCESO cancellation without asking the SAT; it
        /// still requires the request to exist and the cash to be returnable.
        /// </summary>
        public CancelacionResult ForzarFinalizacionCancelacionAdmin(int idFactura)
        {
            try
            {
                var datos = ObtenerDatosFacturaCancelacion(idFactura);
                if (!datos.CancelacionEnProceso)
                {
                    return new CancelacionResult
                    {
                        Exitoso = false,
                        Error = "La factura no tiene una cancelación en proceso pendiente de confirmar."
                    };
                }

                // Mismo criterio que la reconciliación: sin dinero movible en esta terminal no se libera el ticket.
                var motivoDinero = MotivoSinCajaParaDevolver(idFactura);
                // Uses the default puedeMoverCaja true, so only an open turn in this terminal lets
                // it proceed.
                if (motivoDinero != null)
                {
                    return new CancelacionResult { Exitoso = false, Error = motivoDinero };
                }

                // The confirming user's id is logged, or "(sin sesión)" when none is logged in.
                AppLogger.Info(
                    $"[CFDICancelService] factura {datos.Documento} (IdFactura={idFactura}): cancelación CONFIRMADA A MANO " +
                    $"por el usuario {Program.UsuarioActual?.IdUsuario.ToString() ?? "(sin sesión)"}.");

                // Motive comes from the stored value, "02" when blank.
                var terminada = FinalizarCancelacion(idFactura, ObtenerMotivoCancelacionOrDefault(idFactura));

                return new CancelacionResult
                {
                    Exitoso = true,
                    Mensaje = string.IsNullOrEmpty(terminada.Aviso) ? null : terminada.Aviso.TrimStart()
                };
            }
            catch (Exception ex)
            {
                return new CancelacionResult { Exitoso = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Resultado de cerrar una cancelacion: si el RETIRO DEL CAJON quedo o no pendiente. La cancelacion de la
        /// FACTURA ya quedo hecha; esto es solo si la caja alcanzo a devolverse en el acto.
        /// </summary>
        internal sealed class Finalizacion
        {
            /// <summary>Una linea por cada forma de cobro que NO se retiro del cajon (vacio = todo al dia).</summary>
            public List<string> DineroPendiente { get; } = new();

            /// <summary>
            /// Empty when nothing is pending; otherwise it starts with two newlines so callers can
            /// append it to another message.
            /// </summary>
            public string Aviso => DineroPendiente.Count == 0
                ? string.Empty
                : "\n\nLa FACTURA sí quedó cancelada, pero el retiro de su dinero de la caja quedó INCOMPLETO:" +
                  "\n\n• " + string.Join("\n• ", DineroPendiente) +
                  "\n\nRegístrelo a mano como un retiro de caja con esa forma, o el corte va a esperar un dinero que ya no está en el cajón.";
        }

        /// <summary>
        /// Termina una cancelacion en su propia transaccion, tomando antes los candados de corte de las cajas
        /// involucradas.
        /// </summary>
        private static Finalizacion FinalizarCancelacion(
            int idFactura,
            string motivoCancelacion)
        {
            // Owns its connection and transaction; callers that already hold a transaction use
            // FinalizarCancelacionEnTx instead.
            using var cnn = SqlConnectionFactory.OpenNew(
                nameof(FinalizarCancelacion),
                "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDICancelService.cs");

            // Los candados de corte se toman en un orden estable, antes de abrir la transaccion. La tienda de origen
            // se lee sin transaccion solo para decidir que cajas candar.
            int tiendaLocal = CajaService.TiendaActual;
            int? tiendaOrigen = null;
            try
            {
                // The origin store comes from the turn where the invoice was collected; the null
                // transaction means this read is outside any transaction.
                tiendaOrigen = CajaServiceFacturaDirecta.LeerTurnoOrigen(cnn, null, idFactura)?.Item1.IdTienda;
            }
            catch (Exception ex)
            {
                // A read error only logs; tiendaOrigen stays null.
                AppLogger.Debug($"[CFDICancelService] turno de origen de {idFactura}: {ex.Message}");
            }
            // En orden ascendente de tienda.
            int? primera = tiendaOrigen.HasValue ? Math.Min(tiendaOrigen.Value, tiendaLocal) : null;
            // When origin and local store are equal only one lock is taken, so the same lock is
            // never requested twice.
            int? segunda = tiendaOrigen.HasValue && tiendaOrigen.Value != tiendaLocal
                ? Math.Max(tiendaOrigen.Value, tiendaLocal)
                : null;

            // using var releases these at method exit in reverse order, after the commit and the
            // logging below.
            using var candadoPrimero = primera.HasValue ? CajaService.AdquirirCandadoCorte(primera.Value) : null;
            using var candadoSegundo = segunda.HasValue ? CajaService.AdquirirCandadoCorte(segunda.Value) : null;

            // The transaction begins only after both locks are held.
            using var tx = cnn.BeginTransaction();
            Finalizacion resultado;
            try
            {
                // Cash is returned to the current store and to Program.IdCaja, which may be null.
                resultado = FinalizarCancelacionEnTx(
                    cnn,
                    tx,
                    idFactura,
                    motivoCancelacion,
                    CajaService.TiendaActual,
                    Program.IdCaja);

                // Nothing written by FinalizarCancelacionEnTx is kept unless this commit runs.
                tx.Commit();
            }
            catch
            {
                // A rollback error is swallowed so the original exception is the one rethrown.
                try { tx.Rollback(); } catch { }
                throw;
            }

            // Un retiro incompleto no invalida la cancelación, pero tampoco puede quedar invisible.
            foreach (var pendiente in resultado.DineroPendiente)
            {
                // One error entry per form of payment left in the drawer; the reference is read on
                // a new connection after the commit.
                AppLogger.Error(
                    $"[CFDICancelService] factura {ObtenerReferenciaFactura(idFactura)} (IdFactura={idFactura}) cancelada, " +
                    $"pero su dinero no se devolvió de la caja: {pendiente}");
            }

            // The invoice is cancelled even when DineroPendiente is not empty.
            return resultado;
        }

        /// <summary>
        /// Todo lo que aplica al cancelar una factura, sobre una transaccion que el llamador YA abrio.
        /// Este metodo NO hace commit ni rollback: el que abrio la tx decide que asentar.
        /// </summary>
        internal static Finalizacion FinalizarCancelacionEnTx(
            SqlConnection cnn,
            SqlTransaction trx,
            int idFactura,
            string motivoCancelacion,
            int idTienda,
            int? idCaja)
        {
            // Callers must pass an open transaction; every step below writes through it and
            // nothing is committed here.
            var resultado = new Finalizacion();

            // El folio se LEE antes de marcar la factura cancelada: con él se arma la referencia del retiro de caja.
            string referencia;
            // UPDLOCK with ROWLOCK keeps the invoice row locked for the rest of the transaction.
            // No row gives a null scalar and an exception; a DBNull gives an empty reference.
            using (var cmdFolio = new SqlCommand(
                @"
SELECT TOP 1 LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(30), Serie), '') + ISNULL(CONVERT(NVARCHAR(30), Folio), '')))
FROM dbo.Facturas WITH (UPDLOCK, ROWLOCK) WHERE IdFactura = @id", cnn, trx))
            {
                cmdFolio.Parameters.AddWithValue("@id", idFactura);
                var refObj = cmdFolio.ExecuteScalar();
                if (refObj == null)
                    throw new InvalidOperationException($"No existe la factura {idFactura} para cancelar.");
                referencia = refObj != DBNull.Value ? refObj.ToString() ?? string.Empty : string.Empty;
            }

            // UNA lectura de las ventas ligadas, antes de liberarlas: la reversión de cobranza la necesita.
            var ventasAnterioresCancelacion = VentaFacturadaService.VentasDeFactura(cnn, trx, idFactura);

            // Runs after the linked sales are read, because LiberarVentasDeFactura below unlinks
            // them; an invoice row that does not update throws and aborts the transaction.
            MarcarFacturaCancelada(idFactura, motivoCancelacion, cnn, trx);

            // Una factura parcial libera sus renglones.
            FacturaParcialService.LiberarRenglonesDeFacturaCancelada(idFactura, cnn, trx);
            // Y la(s) venta(s) ligadas a la factura regresan a Pendiente.
            VentaFacturadaService.LiberarVentasDeFactura(cnn, trx, idFactura);
            // Inventory is reversed under document type "FacturaDirecta" with a fixed concept,
            // using only the transaction.
            InventarioService.RegistrarReversionPorDocumento(
                idFactura,
                "FacturaDirecta",
                "Entrada por cancelación de factura",
                trx);

            // La nota de crédito revierte su movimiento de inventario y desactiva el abono que aplicó
            // en la cobranza del cliente.
            if (EsNotaCreditoEnTx(idFactura, cnn, trx))
            {
                // User id 1 stands in when no session is active.
                InventarioService.RevertirNotaCreditoEnTx(idFactura, Program.UsuarioActual?.IdUsuario ?? 1, trx);
                DesactivarAbonoNotaCreditoEnTx(idFactura, cnn, trx);

                // Ticket links to a global invoice tied to this credit note are deactivated with
                // the same motive.
                TicketEnGlobalService.DesactivarPorNotaCanceladaEnTx(cnn, trx, idFactura, motivoCancelacion);
            }

            // Receives the sales list read before they were freed, which decides whether the
            // direct charge search by folio runs.
            AplicarReversionCobranzaFactura(idFactura, ventasAnterioresCancelacion, cnn, trx);

            // Si la factura traía un descuento pactado, se revierte en esta misma tx.
            DescuentoPactadoService.RevertirEnTx(trx, idFactura);

            // El dinero cobrado de contado se retira de la caja; lo que no se alcance a retirar queda como pendiente.
            resultado.DineroPendiente.AddRange(CajaServiceFacturaDirecta.Revertir(trx, idFactura, referencia, idTienda, idCaja));

            // Written last; once the status is no longer EnProceso, PendientesDeReconciliar stops
            // listing the invoice.
            ActualizarEstatusCancelacion(idFactura, "Cancelado", cnn, trx);

            // Carries only the payment lines that could not be taken out of the drawer.
            return resultado;
        }

        /// <summary>
        /// Devuelve por qué esta terminal no podría devolver el dinero cobrado de contado al cancelar, o null si
        /// no hay dinero en juego o la caja está disponible.
        /// </summary>
        private static string? MotivoSinCajaParaDevolver(
            int idFactura,
            bool puedeMoverCaja = true)
        {
            // Opens its own connection and checks against the current store and Program.IdCaja,
            // outside any transaction.
            using var cnn = SqlConnectionFactory.OpenNew(
                nameof(MotivoSinCajaParaDevolver),
                "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDICancelService.cs");

            return MotivoSinCajaParaDevolver(cnn, null, idFactura, CajaService.TiendaActual, Program.IdCaja, puedeMoverCaja);
        }

        /// <summary>
        /// Null means no cash refund is due or an eligible turn is open; any other value is a full
        /// sentence for the user.
        /// </summary>
        internal static string? MotivoSinCajaParaDevolver(
            SqlConnection cnn,
            SqlTransaction? trx,
            int idFactura,
            int idTienda,
            int? idCaja,
            bool puedeMoverCaja)
        {
            // PlanearReversa turns the recorded income into the refunds due; none (e.g. a credit
            // invoice) means nothing blocks.
            var pago = FacturaDirectaPlan.PlanearReversa(CajaServiceFacturaDirecta.LeerIngresos(cnn, trx, idFactura));
            if (pago.Devoluciones.Count == 0)
                return null;

            // Each refund is listed as payment name plus amount; with no name it reads like "forma
            // 3 $250.00", using the current culture's currency format.
            var devuelto = string.Join(", ", pago.Devoluciones.Select(d =>
                $"{(string.IsNullOrWhiteSpace(d.NombreForma) ? $"forma {d.IdFormaPago}" : d.NombreForma)} {d.Monto:C2}"));

            var detalle = $"Esta factura directa se cobró de contado: al cancelarla hay que retirar {pago.Total:C2} de la " +
                $"caja ({devuelto})";

            // With no session nobody can move the drawer, so the turn is not even looked up.
            if (!puedeMoverCaja)
            {
                return detalle + ", y en esta terminal nadie ha iniciado sesión. Se termina cuando alguien entre con la caja abierta, o desde Cancelación de facturas con «Reconciliar cancelación».";
            }

            // ElegirTurno picks a turn able to take the refund; any turn returned clears the
            // block.
            var turno = CajaServiceFacturaDirecta.ElegirTurno(cnn, trx, idFactura, idTienda, idCaja);
            if (turno.Turno != null)
                return null;

            // The closed-turn note is added only when ElegirTurno's reason contains "ya cerró".
            return detalle + ", y esta caja no está abierta" +
                (turno.Motivo.Contains("ya cerró") ? " (y el turno donde se cobró ya cerró)" : string.Empty) +
                ". Abra la caja (Habilitar caja) y vuelva a intentarlo.";
        }

        /// <summary>Guarda la cancelacion EN PROCESO y, si hay, la solicitud de cancelacion de las ventas ligadas,
        /// en una sola transaccion. Devuelve cuantas ventas quedaron guardadas.</summary>
        private static int RegistrarCancelacionEnProceso(
            int idFactura,
            string motivoCancelacion,
            CancelacionPacResultado desenlace,
            CancelacionVentaPendienteService.Solicitud? ventasPorCancelar)
        {
            // Opens its own connection; a transaction is used only when sales are also being
            // stored.
            using var cnn = SqlConnectionFactory.OpenNew(
                nameof(RegistrarCancelacionEnProceso),
                "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDICancelService.cs");

            // With no sales to store, the invoice update runs alone without a transaction and 0 is
            // returned.
            if (ventasPorCancelar == null || ventasPorCancelar.IdsVenta.Count == 0)
            {
                RegistrarCancelacionEnProceso(cnn, null, idFactura, motivoCancelacion, desenlace);
                return 0;
            }

            // Las dos operaciones juntas: o la factura queda marcada en espera Y las ventas ligadas piden
            // su cancelacion, o no queda nada.
            using var tx = cnn.BeginTransaction();
            // Both writes share one transaction, so a failure in either leaves neither.
            try
            {
                RegistrarCancelacionEnProceso(cnn, tx, idFactura, motivoCancelacion, desenlace);
                // Returns however many sales RegistrarEnTx reports as saved.
                var guardadas = CancelacionVentaPendienteService.RegistrarEnTx(cnn, tx, idFactura, motivoCancelacion, ventasPorCancelar);
                tx.Commit();
                return guardadas;
            }
            catch
            {
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Writes the pending state using only the columns that exist; each probe runs on its own
        /// connection outside the given transaction.
        /// </summary>
        internal static void RegistrarCancelacionEnProceso(
            SqlConnection cnn,
            SqlTransaction? trx,
            int idFactura,
            string motivoCancelacion,
            CancelacionPacResultado desenlace)
        {
            var estatusDisponible = ColumnaExiste("Facturas", "EstatusCancelacion");
            var fechaDisponible = ColumnaExiste("Facturas", "FechaSolicitudCancelacion");
            var acuseDisponible = ColumnaExiste("Facturas", "AcuseCancelacion");
            var motivoDisponible = ColumnaExiste("Facturas", "MotivoCancelacion");

            // Sin ninguna columna para marcar la espera (BD sin migrar V313) solo queda dejarlo en el log.
            if (!estatusDisponible && !fechaDisponible && !acuseDisponible)
            {
                // MotivoCancelacion alone is not enough to mark the wait, so without the other
                // three columns nothing is written.
                AppLogger.Warn(
                    $"[CFDICancelService] Cancelación EN PROCESO de la factura {idFactura} sin columna " +
                    $"EstatusCancelacion (BD sin migrar V313): el ticket NO se libera; reconciliar manualmente.");
                return;
            }

            // At least one of the three columns is present here, so the SET list is never empty.
            var sets = new List<string>();
            if (estatusDisponible)
                sets.Add("EstatusCancelacion = @Est");
            // The timestamp comes from HorarioSistema as SQL text, not from a parameter.
            if (fechaDisponible)
                sets.Add("FechaSolicitudCancelacion = " + HorarioSistema.SqlAhora());
            if (acuseDisponible)
                sets.Add("AcuseCancelacion = @Acuse");
            if (motivoDisponible)
                sets.Add("MotivoCancelacion = @Motivo");

            // Only column names from the fixed list above are concatenated into the SQL; values go
            // as parameters.
            using var cmd = new SqlCommand(
                "UPDATE dbo.Facturas SET " + string.Join(", ", sets) + " WHERE IdFactura = @Id",
                cnn,
                trx);
            cmd.Parameters.AddWithValue("@Id", idFactura);
            if (estatusDisponible) cmd.Parameters.AddWithValue("@Est", "EnProceso");
            // A blank or missing acuse is stored as NULL rather than an empty string.
            if (acuseDisponible) cmd.Parameters.AddWithValue("@Acuse", !string.IsNullOrWhiteSpace(desenlace?.Acuse) ? desenlace.Acuse : DBNull.Value);
            // A null motive is stored as an empty string.
            if (motivoDisponible) cmd.Parameters.AddWithValue("@Motivo", motivoCancelacion ?? string.Empty);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Commits on its own connection; any error is only logged, so callers never see it.
        /// </summary>
        private static void MarcarRechazada(int idFactura, string detalle)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(MarcarRechazada),
                    "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDICancelService.cs");

                using var tx = cnn.BeginTransaction();
                try
                {
                    // Run inside a transaction because the rejection and the discarding of pending
                    // sale requests must land together.
                    MarcarRechazada(cnn, tx, idFactura, detalle);
                    tx.Commit();
                }
                catch
                {
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[CFDICancelService.MarcarRechazada] {ex.Message}");
            }
        }

        /// <summary>
        /// Cancelación RECHAZADA por el receptor: el CFDI sigue vigente.
        /// Se registra (estatus «Rechazada») solo desde EN PROCESO.
        /// </summary>
        internal static void MarcarRechazada(SqlConnection cnn, SqlTransaction? trx, int idFactura, string detalle)
        {
            // Sin la columna (V313 sin migrar) no hay como registrarlo.
            if (!ColumnaExiste("Facturas", "EstatusCancelacion")) return;

            // When AcuseCancelacion is missing the status still changes but no note is kept.
            var hayAcuse = ColumnaExiste("Facturas", "AcuseCancelacion");

            // The WHERE keeps the change to rows still EnProceso, so calling twice does nothing
            // the second time. The note goes in as the acuse when it is empty, or is appended
            // after a CRLF.
            using var cmd = new SqlCommand(
                "UPDATE dbo.Facturas SET EstatusCancelacion = @rech"
                    + (hayAcuse ? ", AcuseCancelacion = CASE WHEN ISNULL(AcuseCancelacion, '') = '' THEN @nota " +
                                  "ELSE AcuseCancelacion + CHAR(13) + CHAR(10) + @nota END" : string.Empty)
                    + " WHERE IdFactura = @id AND ISNULL(EstatusCancelacion, '') = @enProceso",
                cnn, trx);

            cmd.Parameters.AddWithValue("@rech", "Rechazada");
            cmd.Parameters.AddWithValue("@enProceso", "EnProceso");
            cmd.Parameters.AddWithValue("@id", idFactura);

            if (hayAcuse)
            {
                // Stamped note such as "[yyyy-MM-dd HH:mm] ..."; blank detail is recorded as
                // "Vigente".
                cmd.Parameters.AddWithValue("@nota", $"[{HorarioSistema.Ahora():yyyy-MM-dd HH:mm}] El receptor rechazó la cancelación; " +
                    $"el SAT reporta: {(string.IsNullOrWhiteSpace(detalle) ? "Vigente" : detalle.Trim())}");
            }

            // Pending sale cancellations are discarded only when a row actually moved to
            // Rechazada.
            if (cmd.ExecuteNonQuery() > 0)
                CancelacionVentaPendienteService.DescartarPorRechazoEnTx(cnn, trx, idFactura, detalle);
        }

        /// <summary>
        /// Unlike ColumnaExiste, this probe runs on the caller's connection and transaction.
        /// </summary>
        private static void ActualizarEstatusCancelacion(
            int idFactura,
            string estatus,
            SqlConnection cnn,
            SqlTransaction? trx)
        {
            using var cmdValida = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Facturas','EstatusCancelacion') IS NULL THEN 0 ELSE 1 END",
                cnn,
                trx);
            var existe = Convert.ToInt32(cmdValida.ExecuteScalar() ?? 0);
            // Missing column means nothing is written.
            if (existe != 1) return;

            using var cmd = new SqlCommand(
                "UPDATE dbo.Facturas SET EstatusCancelacion = @E WHERE IdFactura = @Id",
                cnn,
                trx);
            cmd.Parameters.AddWithValue("@E", estatus ?? string.Empty);
            cmd.Parameters.AddWithValue("@Id", idFactura);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the stored motive, empty when the column is missing; reads on a new connection
        /// outside any transaction.
        /// </summary>
        private static string ObtenerMotivoCancelacion(int idFactura)
        {
            if (!ColumnaExiste("Facturas", "MotivoCancelacion"))
                return string.Empty;

            using var cnn = SqlConnectionFactory.OpenNew(
                nameof(ObtenerMotivoCancelacion),
                "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDICancelService.cs");
            using var cmd = new SqlCommand(
                "SELECT ISNULL(MotivoCancelacion,'') FROM dbo.Facturas WHERE IdFactura = @Id",
                cnn);
            cmd.Parameters.AddWithValue("@Id", idFactura);

            return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// "02" is the same default key ExtraerClaveMotivoSat uses for blank text.
        /// </summary>
        private static string ObtenerMotivoCancelacionOrDefault(int idFactura)
        {
            var m = ObtenerMotivoCancelacion(idFactura);
            return string.IsNullOrWhiteSpace(m) ? "02" : m;
        }

        /// <summary>
        /// Referencia legible de la factura para los recados de error (Serie + Folio, p. ej. "A1320").
        /// Nunca lanza: si la consulta falla o no hay serie, cae al id.
        /// </summary>
        private static string ObtenerReferenciaFactura(int idFactura)
        {
            // Any error here returns the id as text, so the error log after a commit always gets a
            // reference.
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(ObtenerReferenciaFactura),
                    "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDICancelService.cs");
                // Same Serie + Folio concatenation as elsewhere, trimmed; e.g. Serie "A" and Folio
                // 1320 give "A1320".
                using var cmd = new SqlCommand(
                    "SELECT TOP 1 LTRIM(RTRIM(ISNULL(Serie, '') + ISNULL(CONVERT(NVARCHAR(30), Folio), ''))) FROM dbo.Facturas WHERE IdFactura = @id",
                    cnn);
                cmd.Parameters.AddWithValue("@id", idFactura);
                var obj = cmd.ExecuteScalar();
                var txt = obj?.ToString() ?? string.Empty;
                // Blank results fall back to the numeric id, e.g. "45".
                return string.IsNullOrWhiteSpace(txt) ? idFactura.ToString() : txt;
            }
            catch
            {
                return idFactura.ToString();
            }
        }

        /// <summary>
        /// Datos de la factura LOCAL, todos leidos por NOMBRE de columna.
        ///
        /// Los RFC y el total se toman del XML TIMBRADO cuando se puede leer; la fila es solo el respaldo.
        /// </summary>
        private static DatosCancelacion ObtenerDatosFacturaCancelacion(int idFactura)
        {
            // Reads the row on one connection with no transaction; the XML and linked sales use
            // the same connection.
            using var cnn = SqlConnectionFactory.OpenNew(
                nameof(ObtenerDatosFacturaCancelacion),
                "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDICancelService.cs");

            // Las columnas de cancelación pueden faltar en BDs sin migrar.
            bool tieneCancelada, tieneEstatusCancelacion, tieneFechaSolicitud;
            // One round trip probes the three optional columns; each flag is 1 when COL_LENGTH
            // finds the column.
            using (var cmdColumnas = new SqlCommand(
                @"
SELECT CASE WHEN COL_LENGTH('dbo.Facturas','Cancelada') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','EstatusCancelacion') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','FechaSolicitudCancelacion') IS NULL THEN 0 ELSE 1 END",
                cnn))
            using (var rColumnas = cmdColumnas.ExecuteReader())
            {
                rColumnas.Read();
                tieneCancelada = rColumnas.GetInt32(0) == 1;
                tieneEstatusCancelacion = rColumnas.GetInt32(1) == 1;
                tieneFechaSolicitud = rColumnas.GetInt32(2) == 1;
            }

            // Without a Cancelada column the flag is derived from Estatus = 'Cancelada'.
            var selectCancelada = tieneCancelada ? "CAST(ISNULL(f.Cancelada, 0) AS INT)" : "CASE WHEN ISNULL(f.Estatus, '') = 'Cancelada' THEN 1 ELSE 0 END";
            // Missing status column reads as empty, so CancelacionEnProceso is false.
            var selectEnProcMarca = tieneEstatusCancelacion
                ? "ISNULL(f.EstatusCancelacion, '')"
                : "CAST('' AS NVARCHAR(30))";
            // Typed NULL keeps the result column shape the same whether or not the column exists.
            var selectFechaSol = tieneFechaSolicitud ? "f.FechaSolicitudCancelacion" : "CAST(NULL AS DATETIME)";

            // LEFT JOIN keeps the invoice when its client row is missing; the receiver RFC then
            // reads as empty.
            var sql = $@"
SELECT TOP 1
    f.IdFactura,
    ISNULL(CONVERT(NVARCHAR(100), f.UUID), '') AS UUID,
    ISNULL(c.RFC, '') AS RFCReceptor,
    ISNULL(f.Total, 0) AS Total,
    ISNULL(f.Estatus, '') AS Estatus,
    LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(30), f.Serie), '') + ISNULL(CONVERT(NVARCHAR(30), f.Folio), ''))) AS Documento,
    {selectCancelada} AS Cancelada,
    {selectEnProcMarca} AS EstatusCancelacion,
    {selectFechaSol} AS FechaSolicitud
FROM dbo.Facturas f
LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente
WHERE f.IdFactura = @id";

            // Defaults used only by the reader block below; a missing row returns before they are
            // used.
            int id = 0;
            string uuid = string.Empty;
            string rfcLocal = string.Empty;
            string estatus = string.Empty;
            string documento = string.Empty;
            string estatusCancelacion = string.Empty;
            bool cancelada = false;
            DateTime? fechaSolicitud = null;
            decimal totalLocal = 0m;

            using (var cmd = new SqlCommand(sql, cnn))
            {
                cmd.Parameters.AddWithValue("@id", idFactura);
                using var rd = cmd.ExecuteReader();
                // No row returns the default snapshot with IdFactura 0, which the callers treat as
                // "not found".
                if (!rd.Read()) return new DatosCancelacion();

                id = Convert.ToInt32(rd["IdFactura"]);
                uuid = rd["UUID"]?.ToString() ?? string.Empty;
                rfcLocal = rd["RFCReceptor"]?.ToString() ?? string.Empty;
                // A NULL total reads as 0, although the ISNULL in the query already covers it.
                totalLocal = rd["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Total"]);
                estatus = rd["Estatus"]?.ToString() ?? string.Empty;
                documento = rd["Documento"]?.ToString() ?? string.Empty;
                // The SELECT always produces 0 or 1 here, whichever branch built it.
                cancelada = Convert.ToInt32(rd["Cancelada"]) == 1;
                estatusCancelacion = rd["EstatusCancelacion"]?.ToString() ?? string.Empty;
                // NULL becomes a null DateTime, meaning no recorded request date.
                fechaSolicitud = rd["FechaSolicitud"] == DBNull.Value ? null : Convert.ToDateTime(rd["FechaSolicitud"]);
            }

            // El comprobante manda sobre la fila, en los tres datos que el SAT checa al cancelar: los RFC y el
            // importe. La fila solo responde cuando no se pudo leer el XML.
            var xml = string.Empty;
            var rfcEmisorXml = string.Empty;
            IReadOnlyList<int> ventasLigadas = Array.Empty<int>();
            // One try for all three reads: a throw at any point leaves the later values at their
            // defaults and the row values stand in.
            try
            {
                xml = EmisorFacturaRepo.LeerXmlTimbrado(cnn, null, idFactura);
                // El RFC con que se timbró la factura.
                rfcEmisorXml = EmisorFacturaRepo.RfcDeFactura(cnn, null, idFactura, false);
                // Las ventas ligadas a la factura.
                ventasLigadas = VentaFacturadaService.VentasDeFactura(cnn, null, idFactura);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[CFDICancelService] datos del comprobante {idFactura}: {ex.Message}");
            }

            // An empty result (no XML or no receiver) falls back to the client's RFC.
            var rfcXml = ConfirmacionCancelacionCfdi.RfcReceptorDelXml(xml);
            // A null XML total falls back to the row total.
            var totalXml = ConfirmacionCancelacionCfdi.TotalDelXml(xml);

            // Documento falls back to "#id", e.g. "#45", so log lines always name the invoice.
            return new DatosCancelacion
            {
                IdFactura = id,
                Uuid = uuid.Trim(),
                Estatus = estatus,
                Documento = string.IsNullOrWhiteSpace(documento) ? $"#{id}" : documento,
                Cancelada = cancelada,
                EstatusCancelacion = estatusCancelacion,
                FechaSolicitud = fechaSolicitud,
                RfcEmisor = rfcEmisorXml,
                RfcReceptor = rfcXml.Length > 0 ? rfcXml : rfcLocal.Trim(),
                Total = totalXml ?? totalLocal,
                Ventas = ventasLigadas
            };
        }

        /// <summary>
        /// New connection per call and no transaction; COL_LENGTH is NULL when the table or the
        /// column is missing, so both read as false.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string columna)
        {
            using var cnn = SqlConnectionFactory.OpenNew(
                nameof(ColumnaExiste),
                "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDICancelService.cs");
            using var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH(@tb, @col) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@tb", $"dbo.{tabla}");
            cmd.Parameters.AddWithValue("@col", columna);

            var scalar = cmd.ExecuteScalar();
            var existe = Convert.ToInt32(scalar ?? 0);
            return existe == 1;
        }

        /// <summary>Las cancelaciones EN PROCESO pendientes de confirmar con el SAT, solicitadas hace al menos
        /// `minutosMinimos` minutos; como máximo `tope`. Nunca lanza.</summary>
        internal static List<int> PendientesDeReconciliar(int minutosMinimos, int tope)
        {
            // Each exception is logged at debug level and an empty list is returned.
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(PendientesDeReconciliar),
                    "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDICancelService.cs");
                return PendientesDeReconciliar(cnn, null, minutosMinimos, tope);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[CFDICancelService.PendientesDeReconciliar] {ex.Message}");
                return new List<int>();
            }
        }

        /// <summary>Igual que la anterior, sobre una conexión dada. Sin las columnas necesarias devuelve la lista vacía.</summary>
        internal static List<int> PendientesDeReconciliar(SqlConnection cnn, SqlTransaction? trx, int minutosMinimos, int tope)
        {
            // The overload also catches its own errors, so partial reads still return what was
            // collected.
            var lista = new List<int>();
            try
            {
                bool tieneEstatus, tieneFecha, tieneUuid;
                using (var cmdCols = new SqlCommand(
                    @"
SELECT CASE WHEN COL_LENGTH('dbo.Facturas','EstatusCancelacion') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','FechaSolicitudCancelacion') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','UUID') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                using (var rCols = cmdCols.ExecuteReader())
                {
                    rCols.Read();
                    tieneEstatus = rCols.GetInt32(0) == 1;
                    tieneFecha = rCols.GetInt32(1) == 1;
                    tieneUuid = rCols.GetInt32(2) == 1;
                }

                // Without status or UUID columns there is nothing to reconcile.
                if (!tieneEstatus || !tieneUuid) return lista;

                // Rows with no request date are included, as are those requested at or before the
                // limit.
                var filtroFecha = tieneFecha
                    ? " AND (f.FechaSolicitudCancelacion IS NULL OR f.FechaSolicitudCancelacion <= @limite)"
                    : string.Empty;

                // Picks EnProceso rows with a real UUID, skips placeholders starting with "PEND-",
                // in ascending id order, at most @tope rows.
                using var cmd = new SqlCommand(@"
SELECT TOP (@tope) f.IdFactura
FROM dbo.Facturas f
WHERE ISNULL(f.EstatusCancelacion, '') = @enProceso
  AND ISNULL(f.UUID, '') <> ''
  AND f.UUID NOT LIKE 'PEND-%'" + filtroFecha + @"
ORDER BY f.IdFactura", cnn, trx)
                {
                    CommandTimeout = 60
                };
                // Tope is at least 1, so 0 or negative returns up to one invoice.
                cmd.Parameters.AddWithValue("@tope", Math.Max(1, tope));
                cmd.Parameters.AddWithValue("@enProceso", "EnProceso");
                // The sign of minutosMinimos is dropped: both 30 and -30 mean requested at least
                // 30 minutes ago.
                if (tieneFecha)
                    cmd.Parameters.AddWithValue("@limite", HorarioSistema.Ahora().AddMinutes(-Math.Abs(minutosMinimos)));

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    lista.Add(Convert.ToInt32(reader[0]));
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[CFDICancelService.PendientesDeReconciliar] {ex.Message}");
            }

            return lista;
        }

        /// <summary>Marca la factura como cancelada en las columnas que existan.</summary>
        private static void MarcarFacturaCancelada(
            int idFactura,
            string motivoCancelacion,
            SqlConnection cnn,
            SqlTransaction? trx)
        {
            // Five probes, each on its own connection outside the transaction passed in.
            var hayCancelada = ColumnaExiste("Facturas", "Cancelada");
            var hayEstatus = ColumnaExiste("Facturas", "Estatus");
            var hayEstatusSAT = ColumnaExiste("Facturas", "EstatusSAT");
            var hayFechaCancel = ColumnaExiste("Facturas", "FechaCancelacion");
            var hayMotivo = ColumnaExiste("Facturas", "MotivoCancelacion");

            var sets = new List<string>();
            if (hayCancelada) sets.Add("Cancelada = 1");
            if (hayEstatus)  sets.Add("Estatus = 'Cancelada'");
            if (hayEstatusSAT) sets.Add("EstatusSAT = 'Cancelada'");
            if (hayFechaCancel) sets.Add("FechaCancelacion = " + HorarioSistema.SqlAhora());
            if (hayMotivo) sets.Add("MotivoCancelacion = @MotivoCancelacion");

            // With none of the columns present the cancellation cannot be recorded, so it throws
            // and the caller's transaction rolls back.
            if (sets.Count == 0)
                throw new InvalidOperationException("No existen columnas de cancelación configuradas en la tabla Facturas.");

            // Only fixed column assignments are concatenated; the motive goes as a parameter.
            var sql = @"
UPDATE dbo.Facturas
SET " + string.Join(", ", sets) + @"
WHERE IdFactura = @IdFactura";

            using var cmd = new SqlCommand(sql, cnn, trx);
            cmd.Parameters.AddWithValue("@IdFactura", idFactura);
            if (hayMotivo) cmd.Parameters.AddWithValue("@MotivoCancelacion", motivoCancelacion ?? string.Empty);

            // Zero affected rows means the invoice is gone, which aborts the whole finalization.
            var filas = cmd.ExecuteNonQuery();
            if (filas == 0)
                throw new InvalidOperationException($"No existe la factura {idFactura} para cancelar.");
        }

        private static bool EsNotaCreditoEnTx(int idFactura, SqlConnection cnn, SqlTransaction? trx)
        {
            var hayTipo = ColumnaExiste("Facturas", "TipoComprobante");
            // Column 0 is the series and column 1 the type, empty when TipoComprobante does not
            // exist; EsEgreso takes them in the order (type, series).
            using var cmd = new SqlCommand(
                "SELECT ISNULL(CONVERT(NVARCHAR(30), Serie),''), " +
                (hayTipo ? "ISNULL(CONVERT(NVARCHAR(5), TipoComprobante),'')" : "CAST('' AS NVARCHAR(5))") +
                " FROM dbo.Facturas WHERE IdFactura = @id", cnn, trx);
            cmd.Parameters.AddWithValue("@id", idFactura);
            using var rd = cmd.ExecuteReader();
            // Un CFDI de Egreso es nota de crédito; la clasificación la decide TimbradoUnicoTicket.EsEgreso
            // a partir del tipo de comprobante y la serie.
            return rd.Read() && TimbradoUnicoTicket.EsEgreso(rd.GetString(1), rd.GetString(0));
        }

        /// <summary>
        /// Desactiva el abono que la nota de crédito aplicó en la cobranza del cliente y recalcula su saldo.
        /// </summary>
        private static void DesactivarAbonoNotaCreditoEnTx(
            int idNotaCredito,
            SqlConnection cnn,
            SqlTransaction? trx)
        {
            // Works only on the movements table that exists in this database; the required columns
            // are probed on separate connections.
            var tabla = ResolverTablaMovimientosClientes();
            if (string.IsNullOrWhiteSpace(tabla) ||
                !ColumnaExiste(tabla, "Observaciones") ||
                !ColumnaExiste(tabla, "IdCliente") ||
                !ColumnaExiste(tabla, "Activo"))
                return;

            int idCliente;
            using (var cmdCli = new SqlCommand(
                "SELECT ISNULL(IdCliente, 0) FROM dbo.Facturas WHERE IdFactura = @id",
                cnn, trx))
            {
                cmdCli.Parameters.AddWithValue("@id", idNotaCredito);
                // A NULL client reads as 0.
                idCliente = Convert.ToInt32(cmdCli.ExecuteScalar() ?? 0);
            }

            // Without a client there is no account to adjust.
            if (idCliente <= 0)
                return;

            var sets = new List<string> { "m.Activo = 0" };
            if (ColumnaExiste(tabla, "Estatus"))
                sets.Add("m.Estatus = 'Cancelado'");

            // The Concepto filter is added only when that column exists.
            var filtroConcepto = ColumnaExiste(tabla, "Concepto") ? " AND m.Concepto = 'NotaCredito'" : string.Empty;
            // A NULL Activo counts as active, so such rows are also turned off.
            using var cmd = new SqlCommand(
                $@"
UPDATE m SET {string.Join(", ", sets)}
FROM dbo.[{tabla}] m
WHERE m.IdCliente = @c AND ISNULL(m.Activo, 1) = 1{filtroConcepto}
  AND m.Observaciones LIKE @pat",
                cnn, trx);
            cmd.Parameters.AddWithValue("@c", idCliente);
            // El '%' es comodín de LIKE: basta con el prefijo exacto del abono.
            cmd.Parameters.AddWithValue("@pat", $"Abono por nota de crédito #{idNotaCredito} (%");
            // The balance is recalculated only when at least one movement changed, through the
            // same transaction.
            if (cmd.ExecuteNonQuery() > 0)
                IxriZo.Clientes.MovimientosClientesService.RecalcularSaldo(idCliente, trx);
        }


        /// <summary>
        /// Undoes the collection entries this invoice created: a direct charge found by folio, its
        /// unstamped payment drafts, and loose entries tied to its payments or debt transfer. Every
        /// client touched is recalculated once at the end.
        /// </summary>
        private static void AplicarReversionCobranzaFactura(
            int idFactura,
            IReadOnlyList<int> ventasAnterioresCancelacion,
            SqlConnection cnn,
            SqlTransaction? trx)
        {
            // Stays null for client 0 or a missing row, which skips the folio search.
            int? idClienteFactura = null;
            var folioFactura = string.Empty;

            // Read inside the transaction, after MarcarFacturaCancelada, on the still-locked row.
            using (var cmdFactura = new SqlCommand(@"
SELECT TOP 1
    ISNULL(f.IdCliente, 0) AS IdCliente,
    ISNULL(f.Serie, '') AS Serie,
    ISNULL(CAST(f.Folio AS NVARCHAR(30)), '') AS Folio
FROM dbo.Facturas f
WHERE f.IdFactura = @IdFactura", cnn, trx))
            {
                cmdFactura.Parameters.AddWithValue("@IdFactura", idFactura);
                using var rd = cmdFactura.ExecuteReader();
                if (rd.Read())
                {
                    var idCliente = Convert.ToInt32(rd["IdCliente"]);
                    var serie = rd["Serie"]?.ToString()?.Trim() ?? string.Empty;
                    var folio = rd["Folio"]?.ToString()?.Trim() ?? string.Empty;
                    // Serie "A" and Folio "1320" give "A1320".
                    folioFactura = (serie + folio).Trim();

                    if (idCliente > 0)
                        idClienteFactura = idCliente;
                }
            }

            // Los clientes cuyo saldo se mueve con esta cancelación, para recalcular al final.
            var clientesTocados = new HashSet<int>();

            // Caso clásico: cargo directo por referencia exacta (serie+folio) en factura sin ventas ligadas.
            var sinVentas = ventasAnterioresCancelacion == null || ventasAnterioresCancelacion.Count == 0;
            // The first name found among the known table names, or null when neither exists.
            var tablaCobranza = ResolverTablaMovimientosClientes();
            // Only invoices without linked sales are searched by folio; invoices from tickets
            // reach their entries through the loose-entry pass below.
            if (sinVentas && !string.IsNullOrWhiteSpace(tablaCobranza) && idClienteFactura.HasValue && !string.IsNullOrWhiteSpace(folioFactura))
            {
                // Each probe opens a separate connection.
                var hayActivo = ColumnaExiste(tablaCobranza, "Activo");
                var hayEstatus = ColumnaExiste(tablaCobranza, "Estatus");
                var hayObs = ColumnaExiste(tablaCobranza, "Observaciones");
                var hayIdCliente = ColumnaExiste(tablaCobranza, "IdCliente");
                var hayReferencia = ColumnaExiste(tablaCobranza, "Referencia");

                var updates = new List<string>();
                if (hayActivo)
                    updates.Add("m.Activo = 0");
                if (hayEstatus)
                    updates.Add("m.Estatus = 'Cancelado'");
                // Observaciones gets a cancellation note once; a row already mentioning it
                // (accent- and case-insensitive) keeps its text.
                if (hayObs)
                    updates.Add(@"
        m.Observaciones =
        CASE
            WHEN ISNULL(m.Observaciones, '') = '' THEN 'Cancelado por cancelación de factura'
            WHEN m.Observaciones LIKE '%cancelación de factura%' COLLATE Latin1_General_CI_AI THEN m.Observaciones
            ELSE m.Observaciones + ' | Cancelado por cancelación de factura'
        END");

                // Needs the client and reference columns plus at least one assignment; otherwise
                // the folio search is skipped.
                if (hayIdCliente && hayReferencia && updates.Count > 0)
                {
                    // When IdVenta exists, the prefix-stripped reference only matches entries with
                    // no sale, so sale entries that happen to share the bare number are left
                    // alone.
                    var filtroAbonoCredito = ColumnaExiste(tablaCobranza, "IdVenta")
                        ? " AND ISNULL(m.IdVenta, 0) = 0"
                        : string.Empty;

                    // The table name comes only from the two fixed candidates; the references go
                    // as parameters.
                    using var cmdAnular = new SqlCommand(
                    $@"
UPDATE m
SET {string.Join(", ", updates)}
FROM dbo.[{tablaCobranza}] m
WHERE m.IdCliente = @IdCliente
  AND (LTRIM(RTRIM(ISNULL(m.Referencia, ''))) = @Ref1
       OR (LTRIM(RTRIM(ISNULL(m.Referencia, ''))) = @Ref2{filtroAbonoCredito}))", cnn, trx);

                    cmdAnular.Parameters.AddWithValue("@IdCliente", idClienteFactura.Value);
                    cmdAnular.Parameters.AddWithValue("@Ref1", folioFactura);
                    // Strips every leading 'A' or 'a': "A1320" becomes "1320", "AA5" becomes "5",
                    // while "B77" stays "B77" and equals @Ref1.
                    cmdAnular.Parameters.AddWithValue("@Ref2", folioFactura.TrimStart('A', 'a'));

                    // The client is recalculated later only if some entry actually changed.
                    if (cmdAnular.ExecuteNonQuery() > 0)
                        clientesTocados.Add(idClienteFactura.Value);
                }
            }

            // Payment drafts are handled only when PagosCFDI exists with an IdFactura column.
            if (TablaExiste("PagosCFDI") && ColumnaExiste("PagosCFDI", "IdFactura"))
            {
                var hayEstatusPago = ColumnaExiste("PagosCFDI", "Estatus");
                var hayEstatusSAT = ColumnaExiste("PagosCFDI", "EstatusSAT");
                var hayActivoPago = ColumnaExiste("PagosCFDI", "Activo");
                // When present, the UUID column limits the update to payments that were never
                // stamped.
                var hayUuidPago 	 = ColumnaExiste("PagosCFDI", "UUID");

                var updatesPago = new List<string>();
                if (hayEstatusPago)
                    updatesPago.Add("p.Estatus = 'Cancelado'");
                if (hayEstatusSAT)
                    updatesPago.Add("p.EstatusSAT = 'Cancelado'");
                if (hayActivoPago)
                    updatesPago.Add("p.Activo = 0");
                if (ColumnaExiste("PagosCFDI", "Cancelada"))
                    updatesPago.Add("p.Cancelada = 1");
                // An existing cancellation date is kept; only a NULL is filled in.
                if (ColumnaExiste("PagosCFDI", "FechaCancelacion"))
                    updatesPago.Add("p.FechaCancelacion = ISNULL(p.FechaCancelacion, " + HorarioSistema.SqlAhora() + ")");
                // An existing non-empty motive is kept; NULLIF turns '' into NULL so the default
                // text fills it.
                if (ColumnaExiste("PagosCFDI", "MotivoCancelacion"))
                    updatesPago.Add("p.MotivoCancelacion = ISNULL(NULLIF(p.MotivoCancelacion, ''), N'Borrador sin timbrar: se canceló su factura')");

                if (updatesPago.Count > 0)
                {
                    // Without the UUID column every payment of the invoice is cancelled, stamped
                    // or not.
                    using var cmdPago = new SqlCommand(
                    @"
UPDATE p
SET " + string.Join(", ", updatesPago) + @"
FROM dbo.PagosCFDI p
WHERE p.IdFactura = @IdFactura" + (hayUuidPago ? " AND ISNULL(p.UUID, '') = ''" : string.Empty), cnn, trx);
                    cmdPago.Parameters.AddWithValue("@IdFactura", idFactura);
                    cmdPago.ExecuteNonQuery();
                }
            }

            // A null sales list is passed as empty, so only the debt-transfer reference can match
            // then.
            DesactivarAsientosSueltosDeLaFactura(idFactura, ventasAnterioresCancelacion ?? Array.Empty<int>(), cnn, trx, clientesTocados);

            // Las cuentas que se movieron en esta cancelación se recalculan completas una vez al final.
            foreach (var idClienteTocado in clientesTocados)
                IxriZo.Clientes.MovimientosClientesService.RecalcularSaldo(idClienteTocado, trx);
        }

        /// <summary>
        /// Desactiva los asientos de cobranza que quedaron sueltos de la factura: los ligados a sus pagos
        /// (IdVenta → PagosCFDI.IdFactura) y los que llevan la referencia de cesión de la factura.
        /// Los clientes afectados caen en `clientesTocados` para recalcular al final.
        /// </summary>
        private static void DesactivarAsientosSueltosDeLaFactura(
            int idFactura,
            IReadOnlyList<int> ventas,
            SqlConnection cnn,
            SqlTransaction? trx,
            HashSet<int> clientesTocados)
        {
            // Deactivates entries matching either rule with OR; does nothing if neither rule can
            // be built or no status column exists.
            var tabla = ResolverTablaMovimientosClientes();
            if (string.IsNullOrWhiteSpace(tabla))
                return;

            var hayActivo = ColumnaExiste(tabla, "Activo");
            var hayEstatus = ColumnaExiste(tabla, "Estatus");
            var hayIdPago = ColumnaExiste(tabla, "IdPago");
            var hayIdVenta = ColumnaExiste(tabla, "IdVenta");
            var hayReferencia = ColumnaExiste(tabla, "Referencia");
            // Needs Activo or Estatus to have something to change.
            if (!hayActivo && !hayEstatus)
                return;

            var sets = new List<string>();
            if (hayActivo) sets.Add("m.Activo = 0");
            if (hayEstatus) sets.Add("m.Estatus = 'Cancelado'");

            // Asientos de pagos de la factura ligados a sus ventas.
            var condiciones = new List<string>();
            var parametrosVenta = new List<(string Nombre, int Valor)>();
            // The payment rule needs IdPago, IdVenta, at least one sale and the PagosCFDI table
            // with IdFactura.
            if (hayIdPago && hayIdVenta && ventas.Count > 0 && TablaPagosExiste())
            {
                // One parameter per sale: sales 12 and 15 become "@v0, @v1" with those values.
                for (var i = 0; i < ventas.Count; i++)
                    parametrosVenta.Add(($"@v{i}", ventas[i]));

                condiciones.Add(
@"(ISNULL(m.IdPago,0) > 0
                                   AND m.IdVenta IN (" + string.Join(", ", parametrosVenta.Select(p => p.Nombre)) + @")
                                   AND ISNULL(m.IdPago,0) IN (SELECT p.IdPagoCFDI FROM dbo.PagosCFDI p WHERE p.IdFactura = @IdFactura))");
            }

            // Both the SELECT and the UPDATE receive the same parameters, so they match the same
            // rows.
            void Parametros(SqlCommand c)
            {
                c.Parameters.AddWithValue("@IdFactura", idFactura);
                // CesionDeudaPlan builds the reference string that debt-transfer entries of this
                // invoice carry.
                c.Parameters.AddWithValue("@RefCesion", Core.Cobranza.CesionDeudaPlan.ReferenciaDe(idFactura));
                foreach (var (nombre, valor) in parametrosVenta)
                    c.Parameters.AddWithValue(nombre, valor);
            }

            // Asientos con la referencia de cesión de la factura.
            if (hayReferencia)
                condiciones.Add("(LTRIM(RTRIM(ISNULL(m.Referencia,''))) = @RefCesion)");
            // No usable rule means no query is run.
            if (condiciones.Count == 0)
                return;

            var filtro = string.Join(" OR ", condiciones);
            // With an Activo column only live entries are selected, so entries already off are
            // neither counted nor rewritten.
            if (hayActivo)
                filtro = "ISNULL(m.Activo,1) = 1 AND (" + filtro + ")";

            // Qué clientes tienen asientos vivos que esta UPDATE va a desactivar. Se lee ANTES del UPDATE
            // porque la misma condición deja de cumplirse enseguida.
            using (var cmdClientes = new SqlCommand(
                $"SELECT DISTINCT ISNULL(m.IdCliente,0) FROM dbo.[{tabla}] m WHERE {filtro}",
                cnn, trx))
            {
                // Read before the UPDATE because afterwards these rows no longer match the Activo
                // filter.
                Parametros(cmdClientes);
                using var rdClientes = cmdClientes.ExecuteReader();
                while (rdClientes.Read())
                {
                    // NULL or 0 clients are skipped.
                    var idCliente = rdClientes.IsDBNull(0) ? 0 : Convert.ToInt32(rdClientes[0]);
                    if (idCliente > 0)
                        clientesTocados.Add(idCliente);
                }
            }

            // Same filter and parameters as the SELECT above; the caller recalculates the
            // collected clients.
            using var cmd = new SqlCommand(
                $"UPDATE m SET {string.Join(", ", sets)} FROM dbo.[{tabla}] m WHERE {filtro}",
                cnn, trx);
            Parametros(cmd);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Same test AplicarReversionCobranzaFactura uses before touching PagosCFDI.
        /// </summary>
        private static bool TablaPagosExiste()
        {
            return TablaExiste("PagosCFDI") && ColumnaExiste("PagosCFDI", "IdFactura");
        }

        /// <summary>Nombre de la tabla de movimientos de clientes en esta BD (prueba el nombre actual y el
        /// antiguo); null si no existe ninguna.</summary>
        private static string? ResolverTablaMovimientosClientes()
        {
            // The current name is tried first; the older one only if the first is missing.
            foreach (var tabla in new[] { "MovimientosClientes", "MovimientosCliente" })
                if (TablaExiste(tabla))
                    return tabla;

            return null;
        }

        private static bool TablaExiste(string tabla)
        {
            // OBJECT_ID with type 'U' matches user tables only, so a view with that name reads as
            // missing; runs on its own connection.
            using var cnn = SqlConnectionFactory.OpenNew(
                nameof(TablaExiste),
                "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDICancelService.cs");
            using var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(@obj, 'U') IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@obj", $"dbo.{tabla}");

            var scalar = cmd.ExecuteScalar();
            var existe = Convert.ToInt32(scalar ?? 0);
            return existe == 1;
        }

        /// <summary>Ventas ligadas a una factura que todavía existen en dbo.Ventas. Nunca lanza.</summary>
        internal static IReadOnlyList<int> ResolverVentasLigadas(int idFactura)
        {
            // Returns only ids that both appear in the invoice's sales link and still exist in
            // dbo.Ventas, ascending.
            var lista = new List<int>();
            // Ids of 0 or below return an empty list without touching the database.
            if (idFactura <= 0)
                return lista;

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(ResolverVentasLigadas),
                    "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDICancelService.cs");
                // No linked sales means the second query is skipped.
                var enFactura = VentaFacturadaService.VentasDeFactura(cnn, null, idFactura);
                if (enFactura.Count == 0)
                    return lista;
                // The IN list is built from integers, e.g. sales 12 and 15 give "IN (12,15)".
                using var cmd = new SqlCommand(
                    "SELECT IdVenta FROM dbo.Ventas WHERE IdVenta IN (" + string.Join(",", enFactura) + ") ORDER BY IdVenta", cnn);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    lista.Add(Convert.ToInt32(rd[0]));
            }
            catch (Exception ex)
            {
                // Errors are logged at debug level; whatever was read before the error is still
                // returned.
                AppLogger.Debug($"[CFDICancelService.ResolverVentasLigadas] {ex.Message}");
            }

            return lista;
        }
    }
}
