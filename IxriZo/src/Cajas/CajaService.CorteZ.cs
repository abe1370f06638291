using System;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Notificaciones;
using IxriZo.Helpers;
using IxriZo.Servicios;
using IxriZo.Core.Cajas;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Servicio de gestión de caja y corte Z:
    ///   1. Resolver día operativo
    ///   2. Validar caja abierta/cerrada
    ///   3. Registrar retiros de caja
    ///   4. Calcular ventas por forma de pago
    ///   5. Calcular efectivo esperado = fondo + ventas_efectivo + incrementos - retiros
    ///   6. Guardar corte Z en BD
    /// </summary>
    public static partial class CajaService
    {
        // ==========================================================
        // GENERAR CORTE Z
        // ==========================================================

        /// <summary>
        /// Ejecuta el flujo completo de cierre de caja y genera el corte Z.
        /// Este flujo es atómico: si falla cualquier paso, el día no se cierra.
        /// </summary>
        public static CorteZResultado GenerarCorteZ(
            int idTienda, int idCajero,
            decimal efectivoReal, string observaciones,
            int? idCaja = null)
        {
            using var _perf = PerfTimer.Medir("Caja.GenerarCorteZ");

            var cajaEf = idCaja ?? CajaActual;

            // CANDADO DEL CORTE ("Corte Z = acto de dinero"). Mismo mecanismo que el
            // del retiro y que CancelarVenta: si cancelan una venta mientras una caja
            // cuenta su efectivo, la caja espera (o se le avisa), nunca se cierra una
            // foto más vieja. Se toma por tienda fuera de la TRX, como lock de sesión
            // sobre su propia conexión; ver AdquirirCandadoCorte.
            SqlConnection? candado = AdquirirCandadoCorte(idTienda, out var estadoCandado);
            try
            {
                // Contention makes the close fail with nothing written. Going on would count a
                // snapshot while a cancellation is moving money.
                if (estadoCandado == EstadoCandadoCorte.Ocupado)
                {
                    throw new InvalidOperationException(
                        "En este momento se está cerrando otra caja de esta tienda o cancelando una venta.\n\n" +
                        "No se hizo el corte ni se movió nada. Espere unos segundos y vuelva a intentarlo: " +
                        "cerrar ahora podría dejar el corte con ventas contadas de más o de menos.");
                }
                // Only a technical failure lets the close go on without the lock, and it leaves a
                // log entry so the unguarded close can be traced.
                if (estadoCandado == EstadoCandadoCorte.NoDisponible)
                {
                    // Fallo técnico (permisos de sp_getapplock, red), no contención: se
                    // calcula como antes, dejando rastro. NO se fuerza el corte.
                    AppLogger.Warn($"[CajaService] Corte Z de la tienda {idTienda} calculado SIN el candado de corte: " +
                        "no se pudo adquirir (no por contención). Revisar permisos de sp_getapplock.");
                }

            // Detectar columnas opcionales para compatibilidad con esquemas sin migración
            bool tieneIncrementos    = ColumnaExiste("CorteCaja", "Incrementos");
            bool tieneDiferencia     = ColumnaExiste("CorteCaja", "Diferencia");
            bool tieneRangosFolios   = ColumnaExiste("CorteCaja", "FolioVentaInicial");
            bool tieneVentasHora     = ColumnaExiste("Ventas", "Hora");
            bool tienePagosFecha     = ColumnaExiste("Pagos", "Fecha");
            bool tieneComprasHora    = ColumnaExiste("Compras", "Hora");

            // The open shift is looked up before the connection and transaction below, so an open
            // shift is still needed at the guarded UPDATE, which checks Estatus again.
            int? idCorteCajaActual = ObtenerIdCorteCajaActual(idTienda, cajaEf);
            // fechaHoraInicio is the persisted opening instant. Every per-shift query below is
            // scoped by it together with the shift id, so both reads cover the same period.
            DateTime? fechaHoraInicio = ObtenerFechaHoraInicioOperacion(idTienda, cajaEf);
            if (idCorteCajaActual == null)
                throw new InvalidOperationException(
                    "No hay una caja abierta para realizar el Corte Z.\nDebe habilitar la caja primero.");

            // Obtener fondo del corte
            decimal fondoInicial = 0;
            string folio = "";
            // IdFormaPagoFondo sólo existe tras migrar dbo.CorteCaja.
            bool tieneIdFormaPagoFondo = ColumnaExiste("CorteCaja", "IdFormaPagoFondo");
            string sqlFondo = tieneIdFormaPagoFondo
                ? "SELECT Folio, FondoInicial, IdFormaPagoFondo FROM CorteCaja WHERE IdCorteCaja = @Id"
                : "SELECT Folio, FondoInicial FROM CorteCaja WHERE IdCorteCaja = @Id";
            using (var cnn = SqlConnectionFactory.OpenNew("GenerarCorteZ"))
            {
                // Forma en que entró el fondo.
                // null = el fondo se contó en efectivo (forma predeterminada del sistema).
                int? idFormaFondo = null;
                using (var cmd = new SqlCommand(sqlFondo, cnn))
                {
                    cmd.Parameters.AddWithValue("@Id", idCorteCajaActual.Value);
                    using var r = cmd.ExecuteReader();
                    // If the corte row is not found, folio stays empty and fondoInicial stays 0,
                    // so no fondo enters the expected cash.
                    if (r.Read())
                    {
                        folio = r["Folio"]?.ToString() ?? "";
                        fondoInicial = Convert.ToDecimal(r["FondoInicial"]);
                        if (tieneIdFormaPagoFondo && r["IdFormaPagoFondo"] != DBNull.Value)
                            idFormaFondo = Convert.ToInt32(r["IdFormaPagoFondo"]);
                    }
                }

                // Sin forma registrada, el fondo se toma como efectivo.
                bool fondoEnEfectivo = true;
                // Without a recorded payment form the fondo is taken as cash. Only a recorded form
                // that is not cash zeroes it.
                if (idFormaFondo != null)
                {
                    using var cmd = new SqlCommand(
                        "SELECT CASE WHEN " + FormasPagoFlags.ExprEsEfectivo() + " THEN 1 ELSE 0 END AS EsEfectivo " +
                        "FROM FormasPago WHERE IdFormaPago=@Id", cnn);
                    cmd.Parameters.AddWithValue("@Id", idFormaFondo.Value);
                    object? o = cmd.ExecuteScalar();
                    // A missing row or a NULL flag for the fondo's payment form counts as
                    // non-cash, so the fondo drops out of the expected cash.
                    fondoEnEfectivo = o != null && o != DBNull.Value && Convert.ToBoolean(o);
                }
                // Si el fondo entró en efectivo cuenta completo; si entró por otra forma
                // no existe físicamente en la caja → 0.
                decimal fondoEfectivo = fondoEnEfectivo ? fondoInicial : 0;

                // Calcular ventas por desglose de forma (servidor)
                decimal ventasEfectivo = 0, ventasTarjeta = 0, ventasTransferencia = 0, ventasOtros = 0;
                // Desglose scopeado al turno: usa la apertura persistida (fechaHoraInicio)
                // y el IdCorteCaja del turno abierto.
                DataTable desglose = ObtenerDesgloseCobrosPorForma(
                    cnn, idTienda, cajaEf, fechaHoraInicio, tieneVentasHora, tienePagosFecha,
                    null, null, idCorteCajaActual);
                foreach (DataRow row in desglose.Rows)
                {
                    string forma = row["FormaPago"]?.ToString();
                    decimal total = Convert.ToDecimal(row["Total"]);

                    CategoriaFormaPago cat = Clasificar(
                        LeerBitNullable(row, "EsEfectivo"),
                        LeerBitNullable(row, "EsTarjeta"),
                        LeerBitNullable(row, "EsTransferencia"));

                    switch (cat)
                    {
                        case CategoriaFormaPago.Efectivo:      ventasEfectivo += total; break;
                        case CategoriaFormaPago.Tarjeta:       ventasTarjeta += total; break;
                        case CategoriaFormaPago.Transferencia: ventasTransferencia += total; break;
                        default:                               ventasOtros += total; break;
                    }
                }

                // La venta a crédito no aparece en M.pago: se suma a "otros" y jamás toca el esperado.
                decimal creditoOtorgado = ObtenerCreditoOtorgadoTurno(cnn, idTienda, cajaEf, fechaHoraInicio, tieneVentasHora, ColumnaExiste("Ventas", "IdCaja"), tienePagosFecha, null, idCorteCajaActual).Credito;
                // Credit is not a payment row, so it is added here, and totalVentas then includes
                // sales not yet collected.
                ventasOtros += creditoOtorgado;

                decimal totalVentas = ventasEfectivo + ventasTarjeta + ventasTransferencia + ventasOtros;

                // Calcular egresos por compras en efectivo de la tienda
                decimal egresosComprasEfectivo = ObtenerEgresosCompras(idTienda, fechaHoraInicio, tieneComprasHora).Item1;

                // Una sola LECTURA calcula retiros e incrementos (no lee por separado).
                var (retiros, incrementos) = ObtenerTotalesMovimientosDia(idTienda, cajaEf);

                // Folios/IDs de este corte, SIEMPRE en la tienda del corte (idTienda).
                var (folioVentaInicial, folioVentaFinal, folioFacturaInicial, folioFacturaFinal,
                     folioMovInicial, folioMovFinal) = ObtenerFoliosPeriodo(
                        cnn, idTienda, cajaEf, fechaHoraInicio, idCorteCajaActual.Value);

                // Efectivo de cobranza rescatada en este mismo corte: se suma al esperado.
                decimal cobranzaRescatadaEfectivo = CobranzaRescatadaEfectivo(
                    cnn, idTienda, cajaEf, fechaHoraInicio, tieneVentasHora, tienePagosFecha,
                    null, idCorteCajaActual.Value);

                // Expected cash in the drawer: fondo counted only if it came in as cash, plus cash
                // sales, top-ups and rescued cash collections, minus withdrawals. Example: fondo
                // 500, cash sales 3,200, top-ups 100, rescued 0, withdrawals 1,000 gives 2,800
                // expected.
                decimal efectivoEsperado = fondoEfectivo + ventasEfectivo + incrementos + cobranzaRescatadaEfectivo - retiros;
                // Positive means more cash was counted than expected, negative means a shortfall;
                // with 2,800 expected and 2,750 counted the difference is -50.
                decimal diferencia = efectivoReal - efectivoEsperado;

                // The automatic withdrawal takes out exactly the expected cash, not the counted
                // amount, so the closing movement matches the figures stored on the corte.
                decimal retiroAutomatico = efectivoEsperado;

                // ==========================================================
                // TRANSACCIÓN ATÓMICA — Corte Z
                //
                // El corte es DOCUMENTO CONTABLE: un crash a mitad no puede dejar
                // el movimiento de cierre guardado y el corte abierto (cuadre
                // incoherente y volver a imprimir generaría un cierre en falso).
                //
                // El retiro automático del corte va en la misma transacción.
                // ==========================================================
                using SqlTransaction trx = cnn.BeginTransaction();
                // La hora de cierre se lee del servidor (reloj único) y es la que lleva TODO el
                // corte: el traspaso al cierre, HoraFin y FechaCierreReal.
                DateTime fechaHoraCierre = IxriZo.Configuracion.HorarioSistema.AhoraServidor(cnn, trx);

                string? avisoTraspasos = null;
                try
                {
                // Bloquea la fila del turno contra traspasos o retiros simultáneos.
                using (var candadoTurno = new SqlCommand(
                    "SELECT 1 FROM CorteCaja WITH (UPDLOCK, ROWLOCK) WHERE IdCorteCaja=@Id AND Estatus='Abierta'", cnn, trx))
                {
                    candadoTurno.Parameters.AddWithValue("@Id", idCorteCajaActual.Value);
                    // The result is discarded because the point is the lock. If the shift is
                    // already closed, nothing is locked and the guarded UPDATE below catches it.
                    _ = candadoTurno.ExecuteScalar();
                }

                // Se recalcula todo dentro de la transacción, con la misma apertura del turno,
                // para que lo guardado coincida con lo que se cierra.
                {
                    // The earlier reads ran outside the transaction, and sales or payments may
                    // have landed since. This second read under the row lock is the one that gets
                    // saved.
                    DataTable desChk = ObtenerDesgloseCobrosPorForma(
                        cnn, idTienda, cajaEf, fechaHoraInicio,
                        tieneVentasHora, tienePagosFecha, trx, null, idCorteCajaActual.Value);
                    decimal nEf = 0, nTa = 0, nTr = 0, nOt = 0;
                    foreach (DataRow rowC in desChk.Rows)
                    {
                        decimal totalC = Convert.ToDecimal(rowC["Total"]);
                        switch (Clasificar(
                            LeerBitNullable(rowC, "EsEfectivo"),
                            LeerBitNullable(rowC, "EsTarjeta"),
                            LeerBitNullable(rowC, "EsTransferencia")))
                        {
                            case CategoriaFormaPago.Efectivo:      nEf += totalC; break;
                            case CategoriaFormaPago.Tarjeta:       nTa += totalC; break;
                            case CategoriaFormaPago.Transferencia: nTr += totalC; break;
                            default:                               nOt += totalC; break;
                        }
                    }
                    // Credit sold is added to "otros" only. It never enters efectivoEsperado
                    // because the customer paid no cash.
                    creditoOtorgado = ObtenerCreditoOtorgadoTurno(cnn, idTienda, cajaEf, fechaHoraInicio, tieneVentasHora, ColumnaExiste("Ventas", "IdCaja"), tienePagosFecha, trx, idCorteCajaActual).Credito;
                    nOt += creditoOtorgado;
                    (decimal reC, decimal incC) = ObtenerTotalesMovimientosDia(cnn, trx, idTienda, cajaEf, fechaHoraInicio, idCorteCajaActual.Value);
                    (string fvI, string fvF, string ffI, string ffF, string fmI, string fmF) =
                        ObtenerFoliosPeriodo(cnn, idTienda, cajaEf, fechaHoraInicio, idCorteCajaActual.Value, trx);
                    decimal cobC = CobranzaRescatadaEfectivo(
                        cnn, idTienda, cajaEf, fechaHoraInicio, tieneVentasHora, tienePagosFecha,
                        trx, idCorteCajaActual.Value);
                    // The values measured inside the transaction replace the earlier ones, so the
                    // saved corte, the returned result and the alert all use the same figures as
                    // the row being closed.
                    ventasEfectivo = nEf; ventasTarjeta = nTa; ventasTransferencia = nTr;
                    ventasOtros = nOt; totalVentas = nEf + nTa + nTr + nOt;
                    retiros = reC; incrementos = incC;
                    folioVentaInicial = fvI; folioVentaFinal = fvF;
                    folioFacturaInicial = ffI; folioFacturaFinal = ffF;
                    folioMovInicial = fmI; folioMovFinal = fmF;
                    cobranzaRescatadaEfectivo = cobC;
                    // Same formula as before the transaction. Keep both in step, or the preview
                    // and the saved corte will disagree.
                    efectivoEsperado = fondoEfectivo + ventasEfectivo + incrementos + cobranzaRescatadaEfectivo - retiros;
                    diferencia = efectivoReal - efectivoEsperado;
                    retiroAutomatico = efectivoEsperado;
                }

                // The closing transfer gets the recalculated expected cash and the same closing
                // instant, and it runs in this transaction, so a later failure undoes it too.
                TraspasoCajaCierre.AlCerrar traspasoCierre = TraspasoCajaCierre.AplicarAlCerrar(
                    cnn, trx, idTienda, cajaEf, idCorteCajaActual.Value, efectivoEsperado,
                    idCajero, fechaHoraCierre, folio);
                avisoTraspasos = traspasoCierre.Aviso;
                if (traspasoCierre.Observacion != null)
                {
                    observaciones = TraspasoCajaCierre.ConConstancia(
                        cnn, trx, observaciones, traspasoCierre.Observacion);
                }

                // The UPDATE is built column by column so older schemas without migrated columns
                // still close. Every optional block ends with a comma because Observaciones and
                // Estatus always come last.
                string sql = @"
                    UPDATE CorteCaja SET
                        HoraFin              = @HoraOperacion,
                        VentasEfectivo       = @VentasEfectivo,
                        VentasTarjeta        = @VentasTarjeta,
                        VentasTransferencia  = @VentasTransferencia,
                        VentasOtros          = @VentasOtros,
                        TotalVentas          = @TotalVentas,
                        Retiros              = @Retiros,";
                if (tieneIncrementos)
                    sql += @"
                        Incrementos          = @Incrementos,";
                sql += @"
                        EfectivoEsperado     = @EfectivoEsperado,
                        EfectivoReal         = @EfectivoReal,";
                if (tieneDiferencia)
                    sql += @"
                        Diferencia           = @Diferencia,";
                // Candado de cierre: máximos IDs de los documentos que existían al congelar
                // el corte. Si las columnas no existen, el corte se guarda igual.
                bool tieneIdVentaAlCerrar = ColumnaExiste("CorteCaja", "IdVentaAlCerrar");
                if (tieneIdVentaAlCerrar)
                    sql += @"
                        IdVentaAlCerrar      = @IdVentaAlCerrar,";
                bool tieneIdPedidoAlCerrar = ColumnaExiste("CorteCaja", "IdPedidoAlCerrar");
                if (tieneIdPedidoAlCerrar)
                    sql += @"
                        IdFacturaAlCerrar    = @IdFacturaAlCerrar,
                        IdMovInvAlCerrar     = @IdMovInvAlCerrar,
                        IdPedidoAlCerrar     = @IdPedidoAlCerrar,
                        IdCotizacionAlCerrar = @IdCotizacionAlCerrar,";
                if (tieneRangosFolios)
                    sql += @"
                        FolioVentaInicial    = @FolioVentaInicial,
                        FolioVentaFinal      = @FolioVentaFinal,
                        FolioFacturaInicial  = @FolioFacturaInicial,
                        FolioFacturaFinal    = @FolioFacturaFinal,
                        FolioMovInicial      = @FolioMovInicial,
                        FolioMovFinal        = @FolioMovFinal,";
                // Trazabilidad: instante REAL del cierre. HoraFin es sólo la hora-del-día
                // sin fecha.
                bool tieneFechaCierreReal = ColumnaExiste("CorteCaja", "FechaCierreReal");
                if (tieneFechaCierreReal)
                    sql += @"
                        FechaCierreReal      = @FechaHoraCierre,";
                sql += @"
                        Observaciones        = @Observaciones,
                        Estatus              = 'Cerrada'
                    WHERE IdCorteCaja = @IdCorteCaja
                      AND Estatus = 'Abierta'";

                using (var cmdCierre = new SqlCommand(sql, cnn, trx))
                {
                // HoraFin keeps only the time of day. The full instant goes to FechaCierreReal
                // when that column exists.
                cmdCierre.Parameters.AddWithValue("@HoraOperacion", fechaHoraCierre.TimeOfDay);
                if (tieneFechaCierreReal)
                    cmdCierre.Parameters.AddWithValue("@FechaHoraCierre", fechaHoraCierre);
                cmdCierre.Parameters.AddWithValue("@VentasEfectivo", ventasEfectivo);
                cmdCierre.Parameters.AddWithValue("@VentasTarjeta", ventasTarjeta);
                cmdCierre.Parameters.AddWithValue("@VentasTransferencia", ventasTransferencia);
                cmdCierre.Parameters.AddWithValue("@VentasOtros", ventasOtros);
                cmdCierre.Parameters.AddWithValue("@TotalVentas", totalVentas);
                cmdCierre.Parameters.AddWithValue("@Retiros", retiros);
                // @Incrementos and @Diferencia are always added even when their columns are
                // missing. SQL Server ignores parameters the text does not reference.
                cmdCierre.Parameters.AddWithValue("@Incrementos", incrementos);
                cmdCierre.Parameters.AddWithValue("@EfectivoEsperado", efectivoEsperado);
                cmdCierre.Parameters.AddWithValue("@EfectivoReal", efectivoReal);
                cmdCierre.Parameters.AddWithValue("@Diferencia", diferencia);

                // The max-ID snapshots and folio ranges are added whenever any of their columns
                // exist. Parameters the UPDATE text does not reference are ignored, so each
                // column gets its value whether or not the others were migrated.
                if (tieneRangosFolios || tieneIdVentaAlCerrar || tieneIdPedidoAlCerrar)
                {
                    if (tieneIdVentaAlCerrar)
                        cmdCierre.Parameters.AddWithValue("@IdVentaAlCerrar", MaxIdVentaActual(cnn, trx));
                    if (tieneIdPedidoAlCerrar)
                    {
                        // Todas las máximas se leen en esta misma trx. Si el esquema no
                        // tiene tabla de movimientos de almacén, su columna queda en 0.
                        (string Tabla, string Columna, string, string) movInv = EsquemaMovimientoAlmacen(cnn, trx);
                        cmdCierre.Parameters.AddWithValue("@IdFacturaAlCerrar", MaxIdActual(cnn, trx, "Facturas", "IdFactura"));
                        // An empty table name means the schema has no warehouse-movement table, so
                        // 0 is stored instead of querying a table that does not exist.
                        cmdCierre.Parameters.AddWithValue("@IdMovInvAlCerrar", movInv.Tabla.Length == 0 ? 0L : MaxIdActual(cnn, trx, movInv.Tabla, movInv.Columna));
                        cmdCierre.Parameters.AddWithValue("@IdPedidoAlCerrar", MaxIdActual(cnn, trx, "Pedidos", "IdPedido"));
                        cmdCierre.Parameters.AddWithValue("@IdCotizacionAlCerrar", MaxIdActual(cnn, trx, "Cotizaciones", "IdCotizacion"));
                    }
                    // Empty folio strings are stored as NULL, so a shift with no documents leaves
                    // its ranges unset instead of holding blanks.
                    cmdCierre.Parameters.AddWithValue("@FolioVentaInicial", (object?)NullSiVacio(folioVentaInicial) ?? DBNull.Value);
                    cmdCierre.Parameters.AddWithValue("@FolioVentaFinal", (object?)NullSiVacio(folioVentaFinal) ?? DBNull.Value);
                    cmdCierre.Parameters.AddWithValue("@FolioFacturaInicial", (object?)NullSiVacio(folioFacturaInicial) ?? DBNull.Value);
                    cmdCierre.Parameters.AddWithValue("@FolioFacturaFinal", (object?)NullSiVacio(folioFacturaFinal) ?? DBNull.Value);
                    cmdCierre.Parameters.AddWithValue("@FolioMovInicial", (object?)NullSiVacio(folioMovInicial) ?? DBNull.Value);
                    cmdCierre.Parameters.AddWithValue("@FolioMovFinal", (object?)NullSiVacio(folioMovFinal) ?? DBNull.Value);
                }
                cmdCierre.Parameters.AddWithValue("@Observaciones", observaciones);
                cmdCierre.Parameters.AddWithValue("@IdCorteCaja", idCorteCajaActual.Value);

                    // Guarda de transición: si el turno ya no estaba 'Abierta' (otro proceso lo cerró
                    // entre el SELECT inicial y este UPDATE) no se ha congelado nada: se revierte y se
                    // aborta el cierre.
                    if (cmdCierre.ExecuteNonQuery() == 0)
                        throw new InvalidOperationException(
                            "La caja ya fue cerrada por otro proceso. No se realizó el corte.");

                    // A zero or negative expected cash (withdrawals greater than what came in)
                    // records no automatic withdrawal.
                    if (retiroAutomatico > 0m)
                    {
                        RegistrarRetiroAutomaticoCorteZ(
                            trx, idTienda, cajaEf, idCorteCajaActual.Value, retiroAutomatico, idCajero);
                    }

                    trx.Commit();
                }
                }
                catch
                {
                    // Any failure, including the closed-by-another-process guard, rolls back the
                    // transfer, the close and the automatic withdrawal together.
                    trx.Rollback();
                    throw;
                }

                var resultado = new CorteZResultado
                {
                    IdCorteCaja = idCorteCajaActual.Value,
                    Folio = folio,
                    FondoInicial = fondoInicial,
                    VentasEfectivo = ventasEfectivo,
                    VentasTarjeta = ventasTarjeta,
                    VentasTransferencia = ventasTransferencia,
                    VentasOtros = ventasOtros,
                    TotalVentas = totalVentas,
                    CreditoOtorgado = creditoOtorgado,
                    EgresosComprasEfectivo = egresosComprasEfectivo,
                    Retiros = retiros,
                    Incrementos = incrementos,
                    EfectivoEsperado = efectivoEsperado,
                    EfectivoReal = efectivoReal,
                    Diferencia = diferencia,
                    RetiroAutomatico = retiroAutomatico,
                    FolioVentaInicial = folioVentaInicial,
                    FolioVentaFinal = folioVentaFinal,
                    FolioFacturaInicial = folioFacturaInicial,
                    FolioFacturaFinal = folioFacturaFinal,
                    FolioMovInicial = folioMovInicial,
                    FolioMovFinal = folioMovFinal,
                    AvisoTraspasos = avisoTraspasos
                };

                // Alerts and notifications go out only after commit. If one fails, the exception
                // reaches the caller even though the corte is already closed.
                string titAlertaCorte = "CORTE_Z";
                string msgAlertaCorte = $"Corte Z {folio}";
                string detAlertaCorte =
                    $"Tienda {idTienda}{(cajaEf.HasValue ? $" · Caja {cajaEf}" : "")} · {fechaHoraCierre:dd/MM HH:mm}\n" +
                    $"Ventas: {totalVentas:C2} (efectivo {ventasEfectivo:C2}, tarjeta {ventasTarjeta:C2})\n" +
                    $"Efectivo esperado: {efectivoEsperado:C2} · contado: {efectivoReal:C2} · diferencia: {diferencia:C2}\n" +
                    $"Retiros: {retiros:C2} · Incrementos: {incrementos:C2}";
                IxriZo.Notificaciones.AlertasService.Encolar(titAlertaCorte, msgAlertaCorte, detAlertaCorte, totalVentas, idTienda);

                IxriZo.Servicios.ToGoNotifier.NotificarCorte(idTienda);

                return resultado;
            }
            }
            finally
            {
                // Disposing the lock connection releases the per-store lock whether the close
                // succeeded or failed.
                candado?.Dispose();
            }
        }

        // ==========================================================
        // MOVIMIENTOS DE CAJA (Retiros / Incrementos)
        // ==========================================================

        /// <summary>
        /// Registra un movimiento de efectivo en la caja (Retiro o Incremento).
        /// </summary>
        /// <param name="tipoMovimiento">"Retiro", "Incremento" o "Devuelto".</param>
        /// <param name="monto">Monto del movimiento.</param>
        /// <param name="motivo">Descripción del movimiento.</param>
        /// <param name="idTienda">Tienda (default: TiendaActual).</param>
        /// <param name="idCaja">Caja (default: CajaActual).</param>
        public static MovimientoCajaResultado RegistrarMovimientoCaja(
            string tipoMovimiento, decimal monto, string motivo,
            int? idTienda = null, int? idCaja = null,
            int? idFormaPago = null, int? idDocumento = null, string? origenDocumento = null,
            // Quien YA tomó el candado del corte de esta tienda para todo su acto
            // (CancelarVenta: él cancela Y saca el retiro) no debe intentarlo de nuevo:
            // dos conexiones no pueden tomar el mismo candado y se bloquearían entre sí.
            bool candadoCorteYaTomado = false,
            int? idRepartidor = null,
            bool retiroManual = false,
            Action<SqlConnection, SqlTransaction, int>? enLaMismaTransaccion = null)
        {
            int tienda = idTienda ?? TiendaActual;
            int? caja = idCaja ?? CajaActual;
            // Retiro MANUAL del botón del panel de cajero: única clase con política de
            // "no exceder el efectivo disponible" (RetiroPolitica). Lo interno —incrementos,
            // devueltos, retiros automáticos— conserva su conducta sin cambios. Las
            // políticas se leen antes de la trx; el juicio se decide DENTRO de la transacción.
            RetiroPolitica.Politicas? politicasRetiro = (retiroManual && tipoMovimiento == "Retiro")
                ? RetiroPolitica.LeerPoliticas() : (RetiroPolitica.Politicas?)null;

            // Si candadoCorteYaTomado, el candado lo adquirió quien llama.
            SqlConnection? candado = candadoCorteYaTomado ? null : AdquirirCandadoCorte(tienda);
            try
            {
                // Validar caja abierta — OBLIGATORIO
                if (!ValidarCajaAbierta(tienda, caja))
                    throw new InvalidOperationException(
                        "La caja está CERRADA.\nDebe habilitar la caja antes de registrar movimientos.");

                // Validation runs after the lock is taken. An invalid request still waits for or
                // contends with a close in progress.
                if (tipoMovimiento != "Retiro" && tipoMovimiento != "Incremento"
                    && tipoMovimiento != "Devuelto")
                    throw new ArgumentException(
                        "El tipo de movimiento debe ser 'Retiro', 'Incremento' o 'Devuelto'.");

                if (monto <= 0)
                    throw new ArgumentException("El monto debe ser mayor a cero.");

                // With no logged-in user the movement is recorded under user 1.
                int userId = Program.UsuarioActual?.IdUsuario ?? 1;

                // El folio del movimiento depende del corte abierto: se resuelve ANTES de la transacción.
                int? idCorteCajaActual = ObtenerIdCorteCajaActual(tienda, caja);

                int idMovimiento;
                int? folioForma;
                DateTime fecha;

                // Retiro + M.pago + Movimientos en UNA sola transacción serializable:
                // si algo falla, no queda ningún registro.
                using var cnn = SqlConnectionFactory.OpenNew("RegistrarMovimientoCaja");
                // Serializable stays on the pooled connection after commit. The wrapper restores
                // the isolation level so later users of the connection do not inherit it.
                using (SqlConnectionFactory.RestablecerAislamientoAlSalir(cnn))
                using (var trx = cnn.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        // La política del retiro manual se juzga dentro de la transacción serializable.
                        if (politicasRetiro != null)
                            ValidarRetiroManualEnTrx(cnn, trx, tienda, caja, idFormaPago, monto, politicasRetiro.Value);

                        // La fecha del movimiento es la del servidor, leída dentro de la transacción.
                        fecha = IxriZo.Configuracion.HorarioSistema.AhoraServidor(cnn, trx);
                        (idMovimiento, folioForma) = InsertarMovimientoCajaEnTrx(
                            cnn, trx, tipoMovimiento, monto, motivo, tienda, caja, idCorteCajaActual,
                            userId, fecha,
                            idFormaPago, idDocumento, origenDocumento, idRepartidor);

                        // Lo que quien llama deba escribir junto con el movimiento va en esta
                        // misma transacción.
                        enLaMismaTransaccion?.Invoke(cnn, trx, idMovimiento);

                        trx.Commit();
                    }
                    catch
                    {
                        trx.Rollback();
                        throw;
                    }
                }

                var ret = new MovimientoCajaResultado
                {
                    IdMovimiento = idMovimiento,
                    FolioForma = folioForma,
                    TipoMovimiento = tipoMovimiento,
                    Monto = monto,
                    Fecha = fecha
                };

                // El movimiento YA quedó guardado. El saldo es informativo: si su lectura
                // falla NO debe hacer que un acto terminado parezca fallido → se avisa y el
                // resultado vuelve con SaldoDisponible=false.
                try
                {
                    // This read runs after the commit and outside the transaction, so a failure
                    // here only leaves SaldoDisponible false.
                    var saldo = ObtenerSaldoEsperado(tienda, caja);
                    ret.TotalRetirosDia = saldo.TotalRetiros;
                    ret.TotalIncrementosDia = saldo.TotalIncrementos;
                    ret.SaldoEsperado = saldo.SaldoEsperado;
                    ret.SaldoDisponible = true;
                }
                catch (Exception exSaldo)
                {
                    AppLogger.Warn($"[CajaService] el movimiento {idMovimiento} se registró correctamente, pero el saldo " +
                        $"del corte no se pudo leer para mostrarlo: {exSaldo.Message}");
                }
                return ret;
            }
            finally { candado?.Dispose(); }
        }

        /// <summary>
        /// Política de retiro MANUAL dentro de su TRX: toma el candado del turno y, cuando hay
        /// efectivo apartado por traspasos, vuelve a juzgar el retiro contra el saldo de la forma
        /// de pago descontando lo apartado. Si no cubre, la excepción revierte la TRX. El juicio
        /// y el texto salen de RetiroPolitica (Core).
        /// </summary>
        private static void ValidarRetiroManualEnTrx(SqlConnection cnn, SqlTransaction trx,
            int idTienda, int? idCaja, int? idFormaPago, decimal monto, RetiroPolitica.Politicas politicas)
        {
            // Sin apertura, sin turno: no hay corte que cuadre.
            var idApertura = ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
            // With no open shift there is nothing to lock or judge, and the withdrawal goes on to
            // the insert.
            if (idApertura == null) return;
            int turno = idApertura.Value;
            // Candado del turno, compartido con traspasos y otros retiros.
            if (!TraspasoCajaService.TomarCandadoTurno(cnn, trx, turno))
                throw new RetiroNoPermitidoException(
                    "Esta caja tiene en curso un traspaso entre cajas u otro retiro, y el retiro tiene que esperar a que termine: " +
                    "vuelva a intentarlo en unos segundos. No se registró nada.");

            // Sólo aplica con bloqueo activo, forma de pago y caja identificadas.
            if (!politicas.BloquearSiExcede || idFormaPago is not (> 0) || idCaja == null)
                return;

            SaldoCajaForma saldoBrutoTransaccion;
            try
            {
                decimal apartado = HayTablaTraspasos(cnn, trx)
                    ? SumaApartada(cnn, trx, turno, idFormaPago.Value) : 0m;
                // With nothing set aside by transfers the re-check is skipped, because the window
                // judgment already covered the gross balance.
                if (apartado <= 0m)
                    return;
                // The balance is measured inside the transaction and reduced by the amount set
                // aside. Example: gross cash 1,000 with 300 set aside leaves 700 against which the
                // withdrawal is judged.
                saldoBrutoTransaccion = DescontarApartado(
                    ObtenerSaldoBrutoPorForma(cnn, trx, idFormaPago.Value, idTienda, idCaja.Value), apartado);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[CajaService] el retiro manual de {monto:N2} no pudo volver a medir el disponible del turno {turno} dentro de su " +
                    $"transacción; se registra con el juicio de la ventana: {ex.Message}");
                // Sin esta medición no hay con qué juzgar: se conserva el juicio previo
                // en lugar de bloquear por una lectura fallida.
                return;
            }

            // A blocked judgment throws, and the caller's catch rolls back the transaction, so the
            // withdrawal is not recorded.
            var juicio = RetiroPolitica.Juzgar(monto, idFormaPago, true, true, saldoBrutoTransaccion, politicas);
            if (juicio.EsBloqueado) throw new RetiroNoPermitidoException(juicio.Motivo);
        }

        /// <summary>Misma regla de "caja abierta" de ValidarCajaAbierta, leída dentro de la TRX.</summary>
        internal static int? ObtenerAperturaEnTrx(SqlConnection cnn, SqlTransaction trx, int idTienda, int? idCaja)
        {
            // The dynamic SQL keeps the batch compiling on schemas without CorteCaja.IdCaja. When
            // the register is unknown or the column is missing, the newest open shift of the whole
            // store is used.
            const string sql = @"
IF @c IS NOT NULL AND COL_LENGTH('dbo.CorteCaja','IdCaja') IS NOT NULL
    EXEC sp_executesql N'SELECT TOP 1 IdCorteCaja FROM CorteCaja WHERE IdTienda=@t AND IdCaja=@c AND Estatus=''Abierta'' ORDER BY IdCorteCaja DESC',
                       N'@t INT, @c INT', @t = @t, @c = @c;
ELSE
    SELECT TOP 1 IdCorteCaja FROM CorteCaja WHERE IdTienda=@t AND Estatus='Abierta' ORDER BY IdCorteCaja DESC;";

            using var cmd = new SqlCommand(sql, cnn, trx);
            cmd.Parameters.Add("@t", SqlDbType.Int).Value = idTienda;
            // A null register is sent as DBNull, which sends the query down the store-wide branch.
            cmd.Parameters.Add("@c", SqlDbType.Int).Value = idCaja.HasValue ? (object)idCaja.Value : DBNull.Value;
            object? o = cmd.ExecuteScalar();
            return (o != null && o != DBNull.Value) ? Convert.ToInt32(o) : (int?)null;
        }

    }
}
