using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Clientes;
using IxriZo.Core.Cobranza;
using IxriZo.Core.Fiscal;
using IxriZo.Fiscal;
using IxriZo.Helpers;
using Plan = IxriZo.Core.Cobranza.CancelacionComplementoPlan.Plan;
using CobroAsentado = IxriZo.Core.Cobranza.CancelacionComplementoPlan.CobroAsentado;

namespace IxriZo.CFDI;

/// <summary>
/// Servicio de la CANCELACIÓN de un complemento de pago (REP). Al cancelarse el comprobante ante el SAT
/// se revierte también el cobro que amparaba:
/// <list type="bullet">
///   <item><description><b>Abono</b>: se desactiva la partida en el libro de clientes (soft
///   delete, <c>Activo = 0</c>), se restituye el saldo pendiente de cada venta y se recalcula el saldo
///   del cliente.</description></item>
///   <item><description><b>Efectivo de caja</b>: se captura un RETIRO por cada forma de pago, solo por lo
///   que el contra-asiento aún no cubre (<see cref="CancelacionComplementoPlan"/>), así que no se
///   duplica.</description></item>
/// </list>
/// Si el SAT deja la cancelación EN PROCESO no se revierte nada; <see cref="ReconciliarAsync"/> consulta
/// el estatus y hace la reversa cuando el SAT confirma, o la da por rechazada al vencer el plazo de
/// aceptación.
/// </summary>
internal static class ComplementoCancelService
{
    /// <summary>
    /// Estatus de cancelación que se guarda cuando venció el plazo de aceptación y el SAT sigue
    /// reportando el complemento sin cancelar: el receptor rechazó la cancelación.
    /// </summary>
    internal const string EstatusRechazada = "Rechazada";

    /// <summary>Carga el plan de un complemento sin tocar nada: lo que se mostraría antes de confirmar.</summary>
    internal static (Plan? Plan, DatosComplemento? Datos, string Error) Planear(int idPagoCfdi)
    {
        if (idPagoCfdi <= 0) return (null, null, "id de complemento inválido");
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            var d = LeerDatos(cnn, idPagoCfdi);
            if (d == null) return (null, null, $"no existe el complemento {idPagoCfdi}");

            var cobros = LeerCobrosAsentados(cnn, idPagoCfdi, d.Folio);
            var posteriores = LeerComplementosPosteriores(cnn, idPagoCfdi);
            var plan = CancelacionComplementoPlan.Planear(cobros, d.Timbrado, d.Cancelado, posteriores);
            return (plan, d, string.Empty);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[ComplementoCancelService.Planear] complemento {idPagoCfdi}", ex);
            return (null, null, ex.Message);
        }
    }

    /// <summary>
    /// Cancela el complemento ante el SAT y revierte el cobro asentado.
    /// <para>El PAC va <b>primero, fuera de cualquier transacción</b>: si se rechaza o no contesta, no
    /// se ha movido nada. Solo cuando el SAT acepta se aplican la reversa del abono y el contra-asiento
    /// de caja.</para>
    /// </summary>
    internal static async Task<ResultadoCancelacion> CancelarAsync(int idPagoCfdi, string motivoSat,
        string? folioSustitucion = null)
    {
        var (plan, datos, error) = Planear(idPagoCfdi);
        if (plan == null || datos == null)
            return new ResultadoCancelacion { Exitoso = false, Error = error };

        if (!plan.SePuedeCancelar)
        {
            var bloqueos = string.Join("\n• ", plan.Bloqueos.Select(
                b => CancelacionComplementoPlan.DescribirBloqueo(b, plan.ComplementosPosteriores)));
            return new ResultadoCancelacion { Exitoso = false, Error = "No se puede cancelar:\n• " + bloqueos };
        }

        // El emisor configurado debe ser el mismo con que se selló el complemento.
        var config = new IxriZo.Fiscal.FiscalConfig();
        var revision = EmisorFactura.Revisar(DocumentoConEmisor.ComplementoPago, config.RFC,
            new[] { new EmisorOrigen(datos.Folio, IxriZo.Fiscal.EmisorFacturaRepo.RfcDeComplemento(idPagoCfdi)) });
        if (!revision.Permite)
            return new ResultadoCancelacion { Exitoso = false, Error = revision.Motivo };

        // ¡PRIMERO EL SAT! Si el PAC no acepta la cancelación, no ha pasado nada y se puede
        // reintentar desde este mismo punto.
        try
        {
            var pac = new PACService(config);
            var desenlace = await pac.CancelarAsync(datos.Uuid, motivoSat, folioSustitucion,
                datos.RfcReceptor, datos.Monto);
            if (desenlace.Estado == EstadoCancelacionPac.EnProceso)
            {
                // El SAT ACEPTÓ LA SOLICITUD pero dejó el timbre EN PROCESO: la cancelación será
                // efectiva hasta que el receptor la acepte, hasta 72 h. NO se revierte nada todavía
                // —ni el abono del cliente ni el dinero de la caja— y NO se marca Cancelada: si el
                // receptor la rechaza, el complemento sigue vigente y el cobro sigue bien hecho.
                RegistrarSolicitud(idPagoCfdi, motivoSat, folioSustitucion, desenlace);
                return new ResultadoCancelacion
                {
                    Exitoso = true,
                    EnProceso = true,
                    Mensaje = "La solicitud de cancelación fue ACEPTADA por el SAT, pero quedó EN PROCESO: " +
                              "requiere la aceptación del receptor y puede tardar hasta 72 h.\n\n" +
                              "NO se deshizo nada todavía —ni el abono al cliente ni el dinero de la caja—, " +
                              "a propósito: si el receptor la rechaza, el complemento sigue vigente. " +
                              "El sistema le pregunta al SAT solo, cada hora, y al vencer el plazo sin " +
                              "confirmación la da por RECHAZADA y deja de consultar. Cuando el SAT " +
                              "confirme el estado «Cancelado», vuelva a cancelarlo aquí para que se " +
                              "apliquen la reversa del abono y el retiro de caja."
                };
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[ComplementoCancelService] Falló la cancelación ante el SAT del complemento {idPagoCfdi}", ex);
            return new ResultadoCancelacion { Exitoso = false, Error = ex.Message };
        }

        return Finalizar(datos, plan, motivoSat, folioSustitucion);
    }

    /// <summary>
    /// Aplica la REVERSA tras una cancelación YA ACEPTADA por el SAT: bajo candado recalcula el
    /// contra-asiento, desactiva los abonos, retira el efectivo de cada forma de pago y marca el
    /// complemento como cancelado (<see cref="MarcarCancelado"/>).
    /// <para>Se llama al momento (<see cref="CancelarAsync"/>) si el SAT la acepta de inmediato,
    /// más tarde (<see cref="ReconciliarAsync"/>) cuando el SAT confirma una que estaba "en proceso",
    /// o con <paramref name="soloCaja"/> para completar solo el retiro de caja pendiente.</para>
    /// </summary>
    private static ResultadoCancelacion Finalizar(DatosComplemento datos, Plan plan,
        string motivoSat, string? folioSustitucion, bool soloCaja = false)
    {
        int idPagoCfdi = datos.IdPagoCFDI;

        // Importes que no se retiraron de la caja y avisos acumulados para el mensaje final.
        var fuera = new List<string>();
        string aviso = string.Empty;

        using var cnn = SqlConnectionFactory.OpenNew();

        // Candado de sesión: una sola caja a la vez deshace el abono y el dinero de este complemento.
        using (var cand = new SqlCommand(@"
DECLARE @r INT;
EXEC @r = sp_getapplock @Resource = @res, @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 15000;
SELECT @r;", cnn))
        {
            // The lock name is per complement, so reversals of different complements never block
            // each other; the session owner keeps it until the connection is disposed when this
            // method returns.
            cand.Parameters.AddWithValue("@res", $"IxriZo-REP-Reversa-{idPagoCfdi}");
            // sp_getapplock returns a negative code on timeout, deadlock or error; after 15
            // seconds of waiting the reversal gives up instead of withdrawing in parallel with
            // another till.
            if (Convert.ToInt32(cand.ExecuteScalar()) < 0)
            {
                return new ResultadoCancelacion
                {
                    Exitoso = false,
                    Error  = "Otra caja está deshaciendo en este momento el abono y el dinero de " +
                             "este complemento. Espere unos segundos y vuelva a consultar: el " +
                             "retiro se calcula por diferencia y no se duplica."
                };
            }
        }

        // Se vuelve a leer el plan ya bajo el candado: solo cuenta lo que aún falta por retirar.
        try
        {
            // A second connection is used because the first one holds the session lock; the plan
            // is read again here so that a withdrawal recorded by another till before the lock was
            // taken is subtracted and not repeated.
            using (var cnn2 = SqlConnectionFactory.OpenNew())
                plan = CancelacionComplementoPlan.Planear(LeerCobrosAsentados(cnn2, idPagoCfdi, datos.Folio), true, false, null);
        }
        catch (Exception ex)
        {
            // If the reread fails the caller's plan is used, which may count amounts another till
            // already withdrew.
            AppLogger.Warn($"[ComplementoCancelService] Complemento {idPagoCfdi}: no se pudo recalcular el contra-asiento bajo candado; se usa el plan recibido. {ex.Message}");
        }

        try
        {
            // With soloCaja the -1 skips the customer ledger entirely and never triggers the
            // notice; zero means no active entry was left to deactivate.
            if ((soloCaja ? -1 : DesactivarAbonos(idPagoCfdi, datos.IdCliente)) == 0)
                aviso += "\n\nAviso: este complemento no tenía abonos activos que deshacer (o ya se habían deshecho antes).";
        }
        catch (Exception ex)
        {
            // The SAT cancellation has already happened at this point, so a failure here is only
            // reported and the cash withdrawal still runs.
            AppLogger.Error($"[ComplementoCancelService] Complemento {idPagoCfdi} CANCELADO ante el SAT pero no se pudo deshacer el abono.", ex);
            aviso += "\n\nATENCIÓN: el complemento SÍ se canceló ante el SAT, pero NO se pudo deshacer el abono al saldo del cliente:\n" +
                     ex.Message + "\nNO vuelva a cancelarlo. Corrija el saldo desde Movimientos de clientes o avise a soporte.";
        }

        decimal retirado = 0m;
        int movimientos = 0;
        foreach (var omitido in plan.Omitidos)
        {
            string detalle = $"${omitido.Cobro.ImporteAsentado:N2}: {CancelacionComplementoPlan.DescribirMotivo(omitido)}";
            // Zero-amount and already-reversed entries need no action and are only logged at debug
            // level; any other omission reason is listed for the user as money left in the till.
            if (omitido.Motivo == CancelacionComplementoPlan.Motivo.ImporteNoPositivo
                || omitido.Motivo == CancelacionComplementoPlan.Motivo.YaReversado)
            {
                AppLogger.Debug($"[ComplementoCancelService] Complemento {idPagoCfdi}: {detalle}");
            }
            else
            {
                AppLogger.Warn($"[ComplementoCancelService] Complemento {idPagoCfdi}: {detalle}");
                fuera.Add(detalle);
            }
        }

        string motivoRetiro = CancelacionComplementoPlan.MotivoDelRetiro(datos.Folio, datos.Cliente);
        bool cajaCerrada = false;
        foreach (var mov in plan.Movimientos)
        {
            try
            {
                // Each movement is recorded with origin "CancelacionComplementoPago", its document id
                // and the reason naming the complement's folio, which is what LeerCobrosAsentados and
                // PendientesDeContraAsiento subtract as already reversed; changing that text or the
                // reason makes every later pass withdraw again.
                CajaService.RegistrarMovimientoCaja("Retiro", mov.Importe, motivoRetiro, null, null,
                    mov.IdFormaPago, mov.IdPago, "CancelacionComplementoPago", false, null, false, null);
                retirado += mov.Importe;
                movimientos++;
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException here is treated as a closed till: the amount stays
                // pending and can be completed later through CompletarContraAsiento.
                cajaCerrada = true;
                AppLogger.Warn($"[ComplementoCancelService] Complemento {idPagoCfdi}: no se pudo retirar ${mov.Importe:N2}. {ex.Message}");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[ComplementoCancelService] Complemento {idPagoCfdi}: falló el retiro de ${mov.Importe:N2}", ex);
                fuera.Add($"${mov.Importe:N2}: {ex.Message}");
            }
        }

        if (cajaCerrada)
        {
            aviso += "\n\nATENCIÓN: el complemento se canceló y el abono quedó deshecho, pero el dinero NO se retiró de la caja porque está CERRADA.\n" +
                     "El corte va a salir descuadrado por ese importe: con la caja abierta, capture un RETIRO por cada pago, con su forma, con el motivo «" +
                     motivoRetiro + "» — o vuelva a entrar aquí, que el retiro se calcula por diferencia y no se duplica.";
        }
        if (fuera.Count > 0)
            aviso += "\n\nAviso: hay importes de este complemento que NO se retiraron de la caja:\n  • " + string.Join("\n  • ", fuera);

        try
        {
            // In the cash-only pass the complement is already marked cancelled, so its
            // cancellation data is not overwritten.
            if (!soloCaja)
                MarcarCancelado(idPagoCfdi, motivoSat, folioSustitucion);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[ComplementoCancelService] Complemento {idPagoCfdi} cancelado ante el SAT pero no se pudo marcar localmente.", ex);
            aviso += "\n\nAviso: el complemento se canceló ante el SAT pero no se pudo marcar como cancelado en el sistema: " + ex.Message;
        }

        var resultado = new ResultadoCancelacion
        {
            Exitoso         = true,
            RetiradoDeCaja  = retirado,
            MovimientosCaja = movimientos,
            Mensaje         = "Complemento CANCELADO ante el SAT."
                              + (movimientos > 0
                                  ? $"\n\nSe retiraron ${retirado:N2} de la caja ({movimientos} movimiento(s), cada uno por su forma de pago)."
                                  : string.Empty)
                              + aviso
        };
        resultado.Avisos.AddRange(fuera);
        AppLogger.Info($"[ComplementoCancelService] Complemento {idPagoCfdi} ({datos.Folio}) CANCELADO. " +
                       $"Retiro de caja: ${retirado:N2} en {movimientos} movimiento(s).");
        return resultado;
    }

    /// <summary>
    /// Reconciliación con el SAT de un complemento QUE QUEDÓ "EN PROCESO": el SAT aceptó la solicitud
    /// pero el receptor todavía tiene plazo para aprobarla. Mientras no se confirme no se revierte nada.
    /// Cuando el SAT la da por cancelada se hace la reversa (<see cref="Finalizar"/>) sin volver a
    /// cancelar ante el SAT. Si venció el plazo y el SAT la sigue reportando sin cancelar, se da por
    /// rechazada y deja de consultarse; si todavía no vence, sigue pendiente y la próxima pasada lo
    /// reintenta.
    /// </summary>
    internal static async Task<ResultadoReconciliacion> ReconciliarAsync(int idPagoCfdi)
    {
        try
        {
            // Only complements left "EnProceso" by CancelarAsync are reconciled; any other status,
            // including an empty one, returns without contacting the SAT.
            if (!string.Equals(LeerEstatusCancelacion(idPagoCfdi), "EnProceso", StringComparison.OrdinalIgnoreCase))
                return new ResultadoReconciliacion { PudoConsultar = false, Mensaje = "Este complemento no tiene una cancelación EN PROCESO por reconciliar." };

            var (plan, datos, error) = Planear(idPagoCfdi);
            if (plan == null || datos == null)
                return new ResultadoReconciliacion { PudoConsultar = false, Mensaje = error };
            // A complement without a parseable UUID, such as a "PEND-" placeholder, cannot be
            // queried at the SAT.
            if (!Guid.TryParse(datos.Uuid, out _))
                return new ResultadoReconciliacion { PudoConsultar = false, Mensaje = "El complemento no tiene un UUID válido para consultar en el SAT." };

            var config = new IxriZo.Fiscal.FiscalConfig();
            var pac = new PACService(config);

            // Emisor, receptor y total se toman del XML timbrado; si no vienen, se usan los de la
            // configuración y los del complemento.
            var emisor   = ConfirmacionCancelacionCfdi.RfcEmisorDelXml(datos.Xml);
            if (string.IsNullOrEmpty(emisor)) emisor = config.RFC;
            var receptor = ConfirmacionCancelacionCfdi.RfcReceptorDelXml(datos.Xml);
            if (string.IsNullOrEmpty(receptor)) receptor = datos.RfcReceptor;
            // If the XML has no total, zero is sent to the status query.
            decimal total = ConfirmacionCancelacionCfdi.TotalDelXml(datos.Xml) ?? 0m;
            var cons = await pac.ConsultarEstatusCfdiAsync(datos.Uuid, emisor, receptor, total, 20);
            if (!cons.Consultado)
                return new ResultadoReconciliacion
                {
                    PudoConsultar = false,
                    Mensaje = "No se pudo consultar el estatus en el SAT (" + cons.Detalle +
                              "). La cancelación sigue EN PROCESO y no se deshizo nada."
                };
            // Not found or invalid does not count as a rejection: the status stays in process and
            // the next pass asks again.
            if (cons.Estado == EstadoCfdiSat.NoEncontrado || cons.Estado == EstadoCfdiSat.Indeterminado)
                return new ResultadoReconciliacion
                {
                    PudoConsultar = false,
                    Mensaje = "El SAT no encontró el complemento con su emisor, receptor y total (" +
                              cons.Detalle + "). La cancelación sigue EN PROCESO y no se deshizo nada; " +
                              "se volverá a consultar. Si se repite, revise en el portal del SAT el " +
                              "UUID " + datos.Uuid + "."
                };
            if (cons.Estado != EstadoCfdiSat.Cancelado)
            {
                // El SAT lo sigue reportando sin cancelar: mientras no venza el plazo de aceptación se
                // sigue esperando; vencido, el receptor la rechazó y se deja de consultar.
                if (!CancelacionComplementoPlan.VentanaAceptacionVencida(LeerFechaSolicitud(idPagoCfdi),
                        IxriZo.Configuracion.HorarioSistema.Ahora()))
                    return new ResultadoReconciliacion
                    {
                        PudoConsultar = true,
                        Mensaje = "El SAT reporta el complemento como \"" + cons.Detalle +
                                  "\": la cancelación todavía NO es efectiva. No se deshizo nada."
                    };

                MarcarRechazada(idPagoCfdi, cons.Detalle);
                AppLogger.Info($"[ComplementoCancelService] Complemento {idPagoCfdi} ({datos.Folio}): venció el plazo de " +
                               "aceptación y el SAT lo sigue reportando VIGENTE — el receptor rechazó la cancelación.");
                return new ResultadoReconciliacion
                {
                    PudoConsultar = true,
                    Rechazada = true,
                    Mensaje   = "El plazo que el receptor tenía para aceptar la cancelación YA VENCIÓ y el SAT " +
                                "sigue reportando el complemento como \"" + cons.Detalle + "\".\n\n" +
                                "Eso significa que el receptor la RECHAZÓ: el complemento sigue VIGENTE y no " +
                                "se deshizo nada (ni el abono ni el dinero de la caja).\n\n" +
                                "Deja de consultarse solo. Si aún hay que cancelarlo, hable con el cliente y " +
                                "vuelva a solicitar la cancelación desde esta misma pantalla."
                };
            }

            // El SAT lo dio por cancelado: NO se vuelve a cancelar, solo falta deshacer el cobro de
            // este lado.
            var r = Finalizar(datos, plan, LeerMotivoCancelacion(idPagoCfdi), null);
            AppLogger.Info($"[ComplementoCancelService] Complemento {idPagoCfdi} ({datos.Folio}): el SAT confirmó la " +
                           $"cancelación. Retiro de caja: ${r.RetiradoDeCaja:N2}.");
            return new ResultadoReconciliacion
            {
                Confirmada = true,
                PudoConsultar = true,
                Reversa = r,
                Mensaje = "El SAT confirmó la cancelación.\n\n" + r.Mensaje
            };
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[ComplementoCancelService.ReconciliarAsync] complemento {idPagoCfdi}", ex);
            return new ResultadoReconciliacion { PudoConsultar = false, Mensaje = ex.Message };
        }
    }

    /// <summary>
    /// IDs de los complementos con cancelación EN PROCESO cuya solicitud tiene al menos
    /// <paramref name="minutosMinimos"/> minutos, hasta <paramref name="tope"/> registros.
    /// </summary>
    internal static List<int> PendientesDeReconciliar(int minutosMinimos = 30, int tope = 25)
    {
        var pendientes = new List<int>();
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // Without the status column no complement can be in process, so an empty list is
            // returned.
            if (!Columna(cnn, "PagosCFDI", "EstatusCancelacion")) return pendientes;

            // Espera mínima medida con la hora del sistema.
            bool hayFecha = Columna(cnn, "PagosCFDI", "FechaSolicitudCancelacion");
            // Rows with no request date are included so they are never left waiting forever;
            // Math.Abs keeps a negative wait from pushing the limit into the future. Example: 30
            // minutes at 10:00 gives a limit of 09:30.
            string criterio = hayFecha
                ? " AND (p.FechaSolicitudCancelacion IS NULL OR p.FechaSolicitudCancelacion <= @limite)"
                : string.Empty;

            using var cmd = new SqlCommand($@"
SELECT TOP (@tope) p.IdPagoCFDI
FROM dbo.PagosCFDI p
WHERE ISNULL(p.EstatusCancelacion,'') = @enProceso
  AND ISNULL(p.UUID,'') <> ''
  AND p.UUID NOT LIKE 'PEND-%'{criterio}
ORDER BY p.IdPagoCFDI", cnn)
            { CommandTimeout = 60 };
            cmd.Parameters.AddWithValue("@tope", tope);
            cmd.Parameters.AddWithValue("@enProceso", "EnProceso");
            if (hayFecha)
                cmd.Parameters.AddWithValue("@limite",
                    IxriZo.Configuracion.HorarioSistema.Ahora().AddMinutes(-Math.Abs(minutosMinimos)));
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) pendientes.Add(Convert.ToInt32(rd[0]));
        }
        catch (Exception ex)
        {
            // Any failure yields an empty or partial list; the next scheduled pass tries again.
            AppLogger.Debug("[ComplementoCancelService.PendientesDeReconciliar] " + ex.Message);
        }
        return pendientes;
    }

    /// <summary>
    /// IDs de los complementos cancelados cuyo retiro de caja SIGUE CORTO: lo asentado en caja por
    /// su cobro supera lo ya revertido.
    /// </summary>
    internal static List<int> PendientesDeContraAsiento(int tope = 50)
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            return PendientesDeContraAsiento(cnn, null, tope);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[ComplementoCancelService.PendientesDeContraAsiento] " + ex.Message);
            return new List<int>();
        }
    }

    /// <summary>Igual que la sobrecarga anterior, sobre una conexión (y transacción) ya abiertas.</summary>
    internal static List<int> PendientesDeContraAsiento(SqlConnection cnn, SqlTransaction? trx, int tope)
    {
        var pendientes = new List<int>();
        // On databases without these columns there is nothing to compare, so nothing is reported
        // as pending.
        if (!Columna(cnn, "PagosCFDI", "Cancelada", trx)) return pendientes;
        if (!Columna(cnn, "movimientos_caja", "id_documento", trx)
            || !Columna(cnn, "movimientos_caja", "origen_documento", trx)) return pendientes;

        // Con detalle de pagos se cuenta por cada partida (ComplementoPago); los complementos sin
        // detalle se cuentan por la cabecera (ComplementoPagoHdr).
        string joinDocs = Tabla(cnn, "PagosCFDIPago", trx)
            ? @"
    SELECT p.IdPagoCFDI, pg.IdPagoCFDIPago AS IdPago, @origenDet AS Origen
    FROM dbo.PagosCFDI p
    INNER JOIN dbo.PagosCFDIPago pg ON pg.IdPagoCFDI = p.IdPagoCFDI
    WHERE ISNULL(p.Cancelada, 0) = 1
    UNION ALL
    SELECT p.IdPagoCFDI, p.IdPagoCFDI, @origenHdr
    FROM dbo.PagosCFDI p
    WHERE ISNULL(p.Cancelada, 0) = 1
      AND NOT EXISTS (SELECT 1 FROM dbo.PagosCFDIPago pg2 WHERE pg2.IdPagoCFDI = p.IdPagoCFDI)"
            : @"
    SELECT p.IdPagoCFDI, p.IdPagoCFDI, @origenHdr
    FROM dbo.PagosCFDI p
    WHERE ISNULL(p.Cancelada, 0) = 1";

        // El retiro de la cancelación se reconoce además por su motivo, el de MotivoDelRetiro con el
        // folio del complemento: el id de una cabecera puede ser el de la partida de otro complemento.
        bool haySerie = Columna(cnn, "PagosCFDI", "Serie", trx);
        bool hayFolio = Columna(cnn, "PagosCFDI", "Folio", trx);
        string folio = haySerie && hayFolio
            ? "ISNULL(pc.Serie,'') + ISNULL(CONVERT(NVARCHAR(30), pc.Folio),'')"
            : hayFolio ? "ISNULL(CONVERT(NVARCHAR(30), pc.Folio),'')" : "''";

        using var cmd = new SqlCommand($@"
SELECT TOP (@tope) x.IdPagoCFDI
FROM ({joinDocs}) AS x(IdPagoCFDI, IdPago, Origen)
CROSS APPLY (
    SELECT ISNULL(SUM(CONVERT(DECIMAL(18,2), ISNULL(mc.monto,0))), 0) AS Asentado
    FROM dbo.movimientos_caja mc
    WHERE mc.id_documento = x.IdPago AND mc.origen_documento = x.Origen
) AS a
CROSS APPLY (
    SELECT @motivoCanc + ISNULL(NULLIF(LTRIM(RTRIM({folio})), N''), N'(sin folio)') AS Motivo
    FROM dbo.PagosCFDI pc
    WHERE pc.IdPagoCFDI = x.IdPagoCFDI
) AS m
CROSS APPLY (
    SELECT ISNULL(SUM(CONVERT(DECIMAL(18,2), ISNULL(mc.monto,0))), 0) AS Reversado
    FROM dbo.movimientos_caja mc
    WHERE mc.id_documento = x.IdPago AND mc.origen_documento = @origenCanc
      AND (mc.motivo = m.Motivo OR LEFT(mc.motivo, LEN(m.Motivo) + 1) = m.Motivo + N' ')
) AS r
WHERE a.Asentado - r.Reversado > 0.005
GROUP BY x.IdPagoCFDI
ORDER BY x.IdPagoCFDI", cnn, trx);
        cmd.CommandTimeout = 90;
        cmd.Parameters.AddWithValue("@tope", tope);
        cmd.Parameters.AddWithValue("@origenDet", "ComplementoPago");
        cmd.Parameters.AddWithValue("@origenHdr", "ComplementoPagoHdr");
        cmd.Parameters.AddWithValue("@origenCanc", "CancelacionComplementoPago");
        cmd.Parameters.AddWithValue("@motivoCanc", "Cancelación de pago ");
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) pendientes.Add(Convert.ToInt32(rd[0]));
        return pendientes;
    }

    /// <summary>
    /// Completa el RETIRO PENDIENTE DE UN COMPLEMENTO YA CANCELADO.
    /// <para>NO toca el SAT ni el abono del cliente: retira solo lo que el contra-asiento de caja aún
    /// no cubre, por forma de pago. Si ya no hay nada pendiente devuelve Exitoso; si existe un retiro
    /// capturado a mano con el motivo de esta cancelación, no retira otra vez.</para>
    /// </summary>
    internal static ResultadoCancelacion CompletarContraAsiento(int idPagoCfdi)
    {
        // Only the data matters here; the plan is rebuilt below without the SAT checks, which
        // would block an already cancelled complement.
        var (plan, datos, error) = Planear(idPagoCfdi);
        if (datos == null) return new ResultadoCancelacion { Exitoso = false, Error = error };

        List<CobroAsentado> cobros;
        Plan planSinTope;
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            cobros = LeerCobrosAsentados(cnn, idPagoCfdi, datos.Folio);
        }
        catch (Exception ex)
        {
            return new ResultadoCancelacion { Exitoso = false, Error = ex.Message };
        }
        // Passing stamped = true and cancelled = false with no later complements leaves only the
        // pending cash amounts in the plan.
        planSinTope = CancelacionComplementoPlan.Planear(cobros, true, false, null);
        if (planSinTope.Movimientos.Count == 0)
        {
            // Ya no queda nada por retirar.
            return new ResultadoCancelacion { Exitoso = true, Mensaje = "No quedaba nada por retirar." };
        }
        try
        {
            // A manual withdrawal does not carry the cancellation origin, so the difference
            // calculation does not see it; it is checked here to avoid withdrawing the cash twice.
            if (HayRetiroManual(datos.Folio))
            {
                string m = $"El complemento {datos.Folio} tiene un retiro capturado a mano con el motivo «Cancelación de pago {datos.Folio}»: " +
                           $"no se retira otra vez. Si ese retiro no cubrió todo, la diferencia se captura a mano.";
                AppLogger.Warn("[ComplementoCancelService.CompletarContraAsiento] " + m);
                return new ResultadoCancelacion { Exitoso = false, Error = m };
            }
        }
        catch (Exception ex)
        {
            return new ResultadoCancelacion { Exitoso = false, Error = ex.Message };
        }
        // soloCaja = true: the customer credit was already reversed and the complement is already
        // marked cancelled.
        return Finalizar(datos, planSinTope, LeerMotivoCancelacion(idPagoCfdi), null, true);
    }

    /// <summary>
    /// ¿Ya hay un RETIRO de caja CAPTURADO A MANO con el motivo «Cancelación de pago {folio}»? Ese
    /// retiro, aunque no traiga el origen de documento de la cancelación, ya cubre esa cancelación:
    /// calcular otro por la diferencia asentada duplicaría la salida de efectivo. La comparación es
    /// insensible a acentos y mayúsculas, y también acepta el motivo seguido de texto adicional.
    /// </summary>
    internal static bool HayRetiroManual(string folioComplemento)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return HayRetiroManual(cnn, null, folioComplemento);
    }

    internal static bool HayRetiroManual(SqlConnection cnn, SqlTransaction? trx, string folioComplemento)
    {
        if (!Columna(cnn, "movimientos_caja", "motivo", trx)
            || !Columna(cnn, "movimientos_caja", "tipo_movimiento", trx)) return false;
        // When the origin column exists, withdrawals made by this service itself are excluded so
        // that only manual ones count.
        bool rastreo = Columna(cnn, "movimientos_caja", "origen_documento", trx);
        // El motivo exacto con que se registra el retiro y el prefijo con que queda si se le agrega texto.
        string exacto = CancelacionComplementoPlan.MotivoDelRetiro(folioComplemento);
        const string clausula = "(LTRIM(RTRIM(mc.motivo)) COLLATE Latin1_General_CI_AI = @exacto" +
                                " OR LTRIM(RTRIM(mc.motivo)) COLLATE Latin1_General_CI_AI LIKE @prefijo ESCAPE N'\\')";
        using var cmd = new SqlCommand($@"
SELECT CASE WHEN EXISTS (
    SELECT 1 FROM dbo.movimientos_caja mc
     WHERE mc.tipo_movimiento = N'Retiro'
       {(rastreo ? "AND ISNULL(mc.origen_documento, N'') <> @origenCanc" : string.Empty)}
       AND {clausula})
THEN 1 ELSE 0 END", cnn, trx);
        cmd.Parameters.Add("@exacto", System.Data.SqlDbType.NVarChar, 400).Value = exacto;
        // LIKE wildcards and the escape character are escaped so that a folio containing % or _
        // matches only literally. Example: folio "A_1" becomes "A\_1" and then the pattern "…A\_1
        // %".
        string escapado = exacto.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_")
                                                     .Replace("[", "\\[");
        // The space before % accepts the reason followed by extra text, but not a longer folio.
        // Example: folio 12 does not match the reason for folio 123.
        cmd.Parameters.Add("@prefijo", System.Data.SqlDbType.NVarChar, 400).Value = escapado + " %";
        if (rastreo)
            cmd.Parameters.AddWithValue("@origenCanc", "CancelacionComplementoPago");
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    private static DateTime? LeerFechaSolicitud(int idPagoCfdi)
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            if (!Columna(cnn, "PagosCFDI", "FechaSolicitudCancelacion")) return null;
            using var cmd = new SqlCommand("SELECT FechaSolicitudCancelacion FROM dbo.PagosCFDI WHERE IdPagoCFDI = @id", cnn);
            cmd.Parameters.AddWithValue("@id", idPagoCfdi);
            object? valor = cmd.ExecuteScalar();
            // Null means no request date is known; a read error also returns null.
            return valor != null && valor != DBNull.Value ? Convert.ToDateTime(valor) : null;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[ComplementoCancelService.LeerFechaSolicitud] " + ex.Message);
            return null;
        }
    }

    private static void MarcarRechazada(int idPagoCfdi, string? detalle)
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            if (!Columna(cnn, "PagosCFDI", "EstatusCancelacion")) return;
            var sets = new List<string> { "EstatusCancelacion = @est" };
            using var cmd = new SqlCommand { Connection = cnn };
            cmd.Parameters.AddWithValue("@est", EstatusRechazada);
            if (Columna(cnn, "PagosCFDI", "AcuseCancelacion"))
            {
                sets.Add("AcuseCancelacion = @acuse");
                cmd.Parameters.AddWithValue("@acuse",
                    $"[{IxriZo.Configuracion.HorarioSistema.Ahora():yyyy-MM-dd HH:mm}] Plazo de aceptación vencido; " +
                    $"el SAT sigue reportando: {detalle ?? "Vigente"}");
            }
            // AcuseCancelacion is written only where the column exists; marking the status
            // "Rechazada" takes the complement out of PendientesDeReconciliar.
            cmd.CommandText = "UPDATE dbo.PagosCFDI SET " + string.Join(", ", sets) + " WHERE IdPagoCFDI = @id";
            cmd.Parameters.AddWithValue("@id", idPagoCfdi);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[ComplementoCancelService.MarcarRechazada] " + ex.Message);
        }
    }

    private static string LeerEstatusCancelacion(int idPagoCfdi) => LeerTexto(idPagoCfdi, "EstatusCancelacion");

    internal static string EstatusCancelacionDe(int idPagoCfdi) => LeerEstatusCancelacion(idPagoCfdi);

    private static string LeerMotivoCancelacion(int idPagoCfdi)
    {
        string motivo = LeerTexto(idPagoCfdi, "MotivoCancelacion");
        if (!string.IsNullOrWhiteSpace(motivo)) return motivo;
        // Fallback reason used when no reason was stored at request time.
        return "02 - Comprobante emitido con errores sin relación";
    }

    private static string LeerTexto(int idPagoCfdi, string columna)
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            if (!Columna(cnn, "PagosCFDI", columna)) return string.Empty;
            // The column name is put straight into the SQL; it only ever comes from constants in
            // this class, and its existence is checked just above.
            using var cmd = new SqlCommand("SELECT ISNULL([" + columna + "],'') FROM dbo.PagosCFDI WHERE IdPagoCFDI = @id", cnn);
            cmd.Parameters.AddWithValue("@id", idPagoCfdi);
            return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[ComplementoCancelService.LeerTexto:" + columna + "] " + ex.Message);
            return string.Empty;
        }
    }

    private static DatosComplemento? LeerDatos(SqlConnection cnn, int idPagoCfdi)
    {
        bool haySerie = Columna(cnn, "PagosCFDI", "Serie");
        bool hayFolio = Columna(cnn, "PagosCFDI", "Folio");
        bool hayCancelada = Columna(cnn, "PagosCFDI", "Cancelada");
        bool hayRfc = Columna(cnn, "Clientes", "RFC");
        bool hayXml = Columna(cnn, "PagosCFDI", "XMLTimbrado");
        // Serie and Folio are joined without a separator. Example: "A" and 15 give "A15".
        string folio = haySerie && hayFolio
            ? "ISNULL(p.Serie,'') + ISNULL(CONVERT(NVARCHAR(30), p.Folio),'')"
            : hayFolio ? "ISNULL(CONVERT(NVARCHAR(30), p.Folio),'')" : "''";

        using var cmd = new SqlCommand($@"
SELECT TOP 1
    p.IdPagoCFDI,
    {folio} AS Folio,
    ISNULL(p.UUID,'') AS Uuid,
    CONVERT(DECIMAL(18,2), ISNULL(p.Monto,0)) AS Monto,
    ISNULL(f.IdCliente, 0) AS IdCliente,
    ISNULL(cl.Nombre,'') AS Cliente,
    {(hayRfc ? "ISNULL(cl.RFC,'')" : "''")} AS Rfc,
    {(hayCancelada ? "ISNULL(p.Cancelada, 0)" : "CAST(0 AS BIT)")} AS Cancelada,
    {(hayXml ? "ISNULL(CONVERT(NVARCHAR(MAX), p.XMLTimbrado), N'')" : "N''")} AS Xml
FROM dbo.PagosCFDI p
LEFT JOIN dbo.Facturas f ON f.IdFactura = p.IdFactura
LEFT JOIN dbo.Clientes cl ON cl.IdCliente = f.IdCliente
WHERE p.IdPagoCFDI = @Id", cnn);
        cmd.Parameters.AddWithValue("@Id", idPagoCfdi);
        using var rd = cmd.ExecuteReader();
        if (!rd.Read()) return null;

        string uuid = rd["Uuid"]?.ToString()?.Trim() ?? string.Empty;
        return new DatosComplemento
        {
            IdPagoCFDI  = Convert.ToInt32(rd["IdPagoCFDI"]),
            Folio       = rd["Folio"]?.ToString()?.Trim() ?? string.Empty,
            Uuid        = uuid,
            Monto       = Convert.ToDecimal(rd["Monto"]),
            IdCliente   = Convert.ToInt32(rd["IdCliente"]),
            Cliente     = rd["Cliente"]?.ToString()?.Trim() ?? string.Empty,
            RfcReceptor = rd["Rfc"]?.ToString()?.Trim() ?? string.Empty,
            Timbrado    = uuid.Length > 0 && !uuid.StartsWith("PEND-", StringComparison.OrdinalIgnoreCase),
            Cancelado   = Convert.ToBoolean(rd["Cancelada"]),
            Xml         = rd["Xml"]?.ToString() ?? string.Empty
        };
    }

    private static List<CobroAsentado> LeerCobrosAsentados(SqlConnection cnn, int idPagoCfdi, string folio)
    {
        var cobros = new List<CobroAsentado>();
        if (!Columna(cnn, "movimientos_caja", "id_documento")
            || !Columna(cnn, "movimientos_caja", "origen_documento")) return cobros;

        // Documentos de caja del complemento: cada partida de pago o, si no hay detalle, la cabecera.
        var documentos = new List<(int IdDocumento, string Origen)>();
        if (Tabla(cnn, "PagosCFDIPago"))
        {
            using var cmd = new SqlCommand("SELECT IdPagoCFDIPago FROM dbo.PagosCFDIPago WHERE IdPagoCFDI = @Id ORDER BY Orden, IdPagoCFDIPago", cnn);
            cmd.Parameters.AddWithValue("@Id", idPagoCfdi);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) documentos.Add((Convert.ToInt32(rd[0]), "ComplementoPago"));
        }
        if (documentos.Count == 0)
            documentos.Add((idPagoCfdi, "ComplementoPagoHdr"));

        // El id de una cabecera puede ser el mismo número que el de la partida de otro complemento:
        // el retiro de la cancelación se reconoce además por su motivo, que nombra el folio (solo o
        // seguido del cliente).
        string motivoCanc = CancelacionComplementoPlan.MotivoDelRetiro(folio);
        foreach (var (idDocumento, origen) in documentos)
        {
            using var cmd = new SqlCommand(@"
SELECT
    ISNULL(SUM(CASE WHEN mc.origen_documento = @origenCobro
                    THEN CONVERT(DECIMAL(18,2), ISNULL(mc.monto, 0)) ELSE 0 END), 0) AS Asentado,
    ISNULL(SUM(CASE WHEN mc.origen_documento = @origenCanc
                     AND (mc.motivo = @motivoCanc OR LEFT(mc.motivo, LEN(@motivoCanc) + 1) = @motivoCanc + N' ')
                    THEN CONVERT(DECIMAL(18,2), ISNULL(mc.monto, 0)) ELSE 0 END), 0) AS Reversado,
    MAX(CASE WHEN mc.origen_documento = @origenCobro THEN mc.id_forma_pago END) AS IdFormaPago
FROM dbo.movimientos_caja mc
WHERE mc.id_documento = @doc
  AND mc.origen_documento IN (@origenCobro, @origenCanc)", cnn);
            cmd.Parameters.AddWithValue("@doc", idDocumento);
            cmd.Parameters.AddWithValue("@origenCobro", origen);
            cmd.Parameters.AddWithValue("@origenCanc", "CancelacionComplementoPago");
            cmd.Parameters.AddWithValue("@motivoCanc", motivoCanc);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) continue;
            decimal asentado = rd.IsDBNull(0) ? 0m : Convert.ToDecimal(rd[0]);
            decimal reversado = rd.IsDBNull(1) ? 0m : Convert.ToDecimal(rd[1]);
            int idFormaPago = rd.IsDBNull(2) ? 0 : Convert.ToInt32(rd[2]);
            cobros.Add(new CobroAsentado(idDocumento, idFormaPago, asentado, reversado));
        }
        return cobros;
    }

    private static List<string> LeerComplementosPosteriores(SqlConnection cnn, int idPagoCfdi)
    {
        var folios = new List<string>();
        try
        {
            bool hayCancelada = Columna(cnn, "PagosCFDI", "Cancelada");
            bool haySerie = Columna(cnn, "PagosCFDI", "Serie");
            bool hayFolio = Columna(cnn, "PagosCFDI", "Folio");
            bool hayDetalle = Tabla(cnn, "PagosCFDIDetalle");
            string folio = haySerie && hayFolio
                ? "ISNULL(p2.Serie,'') + ISNULL(CONVERT(NVARCHAR(30), p2.Folio),'')"
                : hayFolio ? "ISNULL(CONVERT(NVARCHAR(30), p2.Folio),'')" : "CONVERT(NVARCHAR(30), p2.IdPagoCFDI)";
            string facturasPropias = hayDetalle
                ? @"(SELECT d.IdFactura FROM dbo.PagosCFDIDetalle d WHERE d.IdPagoCFDI = @Id
                         UNION SELECT p1.IdFactura FROM dbo.PagosCFDI p1 WHERE p1.IdPagoCFDI = @Id)"
                : "(SELECT p1.IdFactura FROM dbo.PagosCFDI p1 WHERE p1.IdPagoCFDI = @Id)";
            string facturasPosterior = hayDetalle
                ? @"(SELECT d2.IdFactura FROM dbo.PagosCFDIDetalle d2 WHERE d2.IdPagoCFDI = p2.IdPagoCFDI
                         UNION SELECT p2.IdFactura)"
                : "(SELECT p2.IdFactura)";

            using var cmd = new SqlCommand($@"
SELECT DISTINCT {folio} AS Folio
FROM dbo.PagosCFDI p2
WHERE p2.IdPagoCFDI > @Id
  AND ISNULL(p2.UUID,'') <> ''
  AND p2.UUID NOT LIKE 'PEND-%'
  {(hayCancelada ? "AND ISNULL(p2.Cancelada, 0) = 0" : string.Empty)}
  AND EXISTS (SELECT 1 FROM {facturasPosterior} AS x(IdFactura)
              WHERE x.IdFactura IN (SELECT y.IdFactura FROM {facturasPropias} AS y(IdFactura)))", cnn);
            cmd.Parameters.AddWithValue("@Id", idPagoCfdi);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                string f = rd[0]?.ToString()?.Trim() ?? string.Empty;
                if (f.Length > 0) folios.Add(f);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[ComplementoCancelService.LeerComplementosPosteriores] complemento {idPagoCfdi}: {ex.Message}");
            // If the check fails a placeholder entry is added, so the plan treats it as a later
            // complement and blocks the cancellation instead of allowing it unchecked.
            folios.Add("(no se pudo comprobar si hay complementos posteriores)");
        }
        return folios;
    }

    /// <summary>
    /// Desactiva los abonos del complemento en el libro de clientes, restituye el saldo pendiente de
    /// cada venta y recalcula el saldo de los clientes afectados, todo en una transacción.
    /// Devuelve cuántas partidas se desactivaron.
    /// </summary>
    private static int DesactivarAbonos(int idPagoCfdi, int idCliente)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        try
        {
            string? tabla = null;
            // Both table names are tried in this order; the first one that exists is used.
            foreach (string candidata in new[] { "MovimientosClientes", "MovimientosCliente" })
            {
                if (Tabla(cnn, candidata, trx))
                {
                    tabla = candidata;
                    break;
                }
            }
            // Without the ledger table or its columns nothing is reversed and zero is returned,
            // which shows the "no active credits" notice.
            if (tabla == null || !Columna(cnn, tabla, "Activo", trx) || !Columna(cnn, tabla, "IdPago", trx))
            {
                trx.Rollback();
                return 0;
            }

            var clientes = new List<int>();
            // The complement's customer is always recalculated, along with any other customer
            // found on its ledger entries.
            if (idCliente > 0) clientes.Add(idCliente);
            using (var cmd = new SqlCommand("SELECT DISTINCT ISNULL(IdCliente,0) FROM dbo.[" + tabla + "] WHERE IdPago = @Id AND ISNULL(Activo, 1) = 1", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@Id", idPagoCfdi);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    int id = rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd[0]);
                    if (id > 0 && !clientes.Contains(id)) clientes.Add(id);
                }
            }

            // Amounts are read before deactivating, because after the update the entries no longer
            // match Activo = 1.
            var ventas = new List<(int IdVenta, decimal Monto)>();
            if (Columna(cnn, tabla, "IdVenta", trx) && Columna(cnn, tabla, "Monto", trx))
            {
                using var cmd = new SqlCommand(@"SELECT ISNULL(IdVenta, 0), ISNULL(Monto, 0)
                           FROM dbo.[" + tabla + @"]
                           WHERE IdPago = @Id AND ISNULL(Activo, 1) = 1 AND IdVenta IS NOT NULL", cnn, trx);
                cmd.Parameters.AddWithValue("@Id", idPagoCfdi);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    int idVenta = rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd[0]);
                    decimal monto = rd.IsDBNull(1) ? 0m : Convert.ToDecimal(rd[1]);
                    // Entries with no sale or with a zero or negative amount do not restore any
                    // balance.
                    if (idVenta > 0 && monto > 0m) ventas.Add((idVenta, monto));
                }
            }

            using var upd = new SqlCommand("UPDATE dbo.[" + tabla + "] SET Activo = 0 WHERE IdPago = @Id AND ISNULL(Activo, 1) = 1", cnn, trx);
            upd.Parameters.AddWithValue("@Id", idPagoCfdi);
            int afectados = upd.ExecuteNonQuery();
            foreach (var (idVenta, monto) in ventas)
                MovimientosClientesService.RestituirSaldoPendienteVenta(idVenta, monto, trx);
            foreach (int id in clientes)
                MovimientosClientesService.RecalcularSaldo(id, trx);
            trx.Commit();
            return afectados;
        }
        catch
        {
            // If the rollback fails the original error is kept and rethrown.
            try { trx.Rollback(); } catch { }
            throw;
        }
    }

    private static void RegistrarSolicitud(int idPagoCfdi, string? motivo, string? folioSustitucion,
        CancelacionPacResultado? desenlace)
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            var sets = new List<string>();
            using var cmd = new SqlCommand { Connection = cnn };

            void Set(string col, object valor)
            {
                if (!Columna(cnn, "PagosCFDI", col)) return;
                sets.Add(col + " = @" + col);
                cmd.Parameters.AddWithValue("@" + col, valor);
            }

            Set("EstatusCancelacion", "EnProceso");
            Set("FechaSolicitudCancelacion", IxriZo.Configuracion.HorarioSistema.Ahora());
            Set("MotivoCancelacion", motivo ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(folioSustitucion))
                Set("FolioSustitucion", folioSustitucion.Trim());
            Set("AcuseCancelacion", desenlace?.Acuse ?? string.Empty);
            // If no column exists nothing is written, and the complement will not show up as in
            // process.
            if (sets.Count == 0) return;

            cmd.CommandText = "UPDATE dbo.PagosCFDI SET " + string.Join(", ", sets) + " WHERE IdPagoCFDI = @id";
            cmd.Parameters.AddWithValue("@id", idPagoCfdi);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[ComplementoCancelService.RegistrarSolicitud] " + ex.Message);
        }
    }

    private static void MarcarCancelado(int idPagoCfdi, string? motivo, string? folioSustitucion)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        var sets = new List<string>();
        using var cmd = new SqlCommand { Connection = cnn };

        void Set(string col, object valor)
        {
            if (!Columna(cnn, "PagosCFDI", col)) return;
            sets.Add(col + " = @" + col);
            cmd.Parameters.AddWithValue("@" + col, valor);
        }

        // Only columns that exist are written; Cancelada = 1 is what PendientesDeContraAsiento
        // uses to find cancelled complements.
        Set("Cancelada", true);
        Set("FechaCancelacion", IxriZo.Configuracion.HorarioSistema.Ahora());
        Set("MotivoCancelacion", motivo ?? string.Empty);
        Set("EstatusCancelacion", "Cancelado");
        Set("Estatus", "Cancelado");
        Set("EstatusSAT", "Cancelado");
        if (!string.IsNullOrWhiteSpace(folioSustitucion))
            Set("FolioSustitucion", folioSustitucion.Trim());
        if (sets.Count == 0) return;

        cmd.CommandText = "UPDATE dbo.PagosCFDI SET " + string.Join(", ", sets) + " WHERE IdPagoCFDI = @id";
        cmd.Parameters.AddWithValue("@id", idPagoCfdi);
        cmd.ExecuteNonQuery();
    }

    private static bool Tabla(SqlConnection cnn, string tabla, SqlTransaction? trx = null)
    {
        using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
        cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    private static bool Columna(SqlConnection cnn, string tabla, string columna, SqlTransaction? trx = null)
    {
        using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", columna);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    internal sealed class ResultadoCancelacion
    {
        public bool Exitoso { get; init; }
        public bool EnProceso { get; init; }
        public decimal RetiradoDeCaja { get; init; }
        public int MovimientosCaja { get; init; }
        public string Error { get; init; } = string.Empty;
        public string Mensaje { get; init; } = string.Empty;
        public List<string> Avisos { get; } = new List<string>();
    }

    internal sealed class DatosComplemento
    {
        public int IdPagoCFDI { get; init; }
        public int IdCliente { get; init; }
        public decimal Monto { get; init; }
        public bool Timbrado { get; init; }
        public bool Cancelado { get; init; }
        public string Folio { get; init; } = string.Empty;
        public string Uuid { get; init; } = string.Empty;
        public string Cliente { get; init; } = string.Empty;
        public string RfcReceptor { get; init; } = string.Empty;
        public string Xml { get; init; } = string.Empty;
    }

    internal sealed class ResultadoReconciliacion
    {
        public bool Confirmada { get; init; }
        public bool PudoConsultar { get; init; }
        public ResultadoCancelacion? Reversa { get; init; }
        public bool Rechazada { get; init; }
        public string Mensaje { get; init; } = string.Empty;
    }
}
