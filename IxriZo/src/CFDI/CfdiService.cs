/*
 * Applies a CFDI payment complement to customer collections inside one SQL transaction. It reads
 * the complement's applications, preferring the PagosCFDIDetalle rows and falling back to the
 * PagosCFDI header, together with each application's payment date and payment form. It then
 * resolves each invoice to a customer and sale, caps each amount with the debt ledger through
 * ComplementoAbonoPlan, and writes one customer movement per planned credit, or lowers
 * Ventas.SaldoPendiente when no movements table exists. Optional tables and columns are probed
 * first, so the same code runs on older and newer schemas.
 */
using Dapper;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Core;
using IxriZo.Core.Cobranza;
using IxriZo.Helpers;

namespace IxriZo.CFDI;

internal sealed partial class CfdiService
{
    /// <summary>
    /// Aplica a la cobranza del cliente el abono de un complemento de pago: un movimiento
    /// OrigenCaja='ComplementoPago' por aplicación, con referencia = el Folio del complemento
    /// (o 'CP-{id}' si no tiene folio).
    ///
    /// Si no existe la tabla de movimientos de clientes, se baja Ventas.SaldoPendiente.
    /// </summary>
    internal static ResultadoAbonoComplemento AplicarComplementoEnCobranza(int idPagoCfdi)
    {
        // A non-positive id returns an empty result before any connection is opened.
        if (idPagoCfdi <= 0)
            return new ResultadoAbonoComplemento(0, 0m, false, "id de complemento inválido");

        // The connection and transaction are declared outside the try so that the catch can roll
        // back and the finally can dispose whatever was actually created.
        SqlConnection? cnn = null;
        SqlTransaction? trx = null;
        try
        {
            cnn = SqlConnectionFactory.OpenNew();
            trx = cnn.BeginTransaction();

            // The detail and header sources each get their own three lists: applications, dates
            // and payment forms. The three lists share positions, so index i in each one describes
            // the same source row.
            var aplicacionesDetalle = new List<ComplementoAbonoPlan.Aplicacion>();
            var aplicacionesEncabezado = new List<ComplementoAbonoPlan.Aplicacion>();

            // Fecha real del pago por aplicación, paralela a cada lista.
            var fechasDetalle = new List<DateTime?>();
            var fechasEncabezado = new List<DateTime?>();

            // Forma de cobro por aplicación, en su misma posición, leída del renglón del pago.
            var pagosDetalle = new List<ComplementoFormaPago.PagoDelComplemento>();
            var pagosEncabezado = new List<ComplementoFormaPago.PagoDelComplemento>();

            // Fuente preferida: PagosCFDIDetalle (un complemento puede liquidar varias facturas).
            // Si no hay detalle, el encabezado (PagosCFDI.Monto) es la fuente.
            if (TablaExiste("PagosCFDIDetalle", trx))
            {
                // The join to PagosCFDIPago is used only when that table exists and the detail row
                // carries the IdPagoCFDIPago link; otherwise no date or payment form can be
                // reached from a detail row.
                bool hasPagoCfdiPago = TablaExiste("PagosCFDIPago", trx)
                    && ExisteColumna("PagosCFDIDetalle", "IdPagoCFDIPago", trx);
                // A missing payment-form column is replaced by a constant 0 or N''. This keeps the
                // IdFormaCat and FormaSat aliases present, so the reader's column checks still
                // pass.
                string colFormaCatDet = hasPagoCfdiPago && ExisteColumna("PagosCFDIPago", "IdFormaPago", trx)
                    ? "ISNULL(pg.IdFormaPago, 0)" : "0";
                string colFormaSatDet = hasPagoCfdiPago && ExisteColumna("PagosCFDIPago", "FormaPago", trx)
                    ? "ISNULL(pg.FormaPago, N'')" : "N''";

                // Without the join, the query returns a NULL FechaPago and no payment-form
                // columns. LeerAplicaciones then records a null date, form id 0 and an empty SAT
                // key for each row.
                using (var cmd = new SqlCommand(hasPagoCfdiPago
                    ? $@"
SELECT d.IdFactura,
       CONVERT(DECIMAL(18,2), ISNULL(d.Monto, 0)) AS MontoAplicado,
       pg.FechaPago AS FechaPago,
       {colFormaCatDet} AS IdFormaCat,
       {colFormaSatDet} AS FormaSat
FROM dbo.PagosCFDIDetalle d
LEFT JOIN dbo.PagosCFDIPago pg ON pg.IdPagoCFDIPago = d.IdPagoCFDIPago
WHERE d.IdPagoCFDI = @IdPagoCFDI
  AND ISNULL(d.Monto, 0) > 0
ORDER BY d.IdPagoCFDIDetalle"
                    : @"
SELECT d.IdFactura,
       CONVERT(DECIMAL(18,2), ISNULL(d.Monto, 0)) AS MontoAplicado,
       CAST(NULL AS DATETIME) AS FechaPago
FROM dbo.PagosCFDIDetalle d
WHERE d.IdPagoCFDI = @IdPagoCFDI
  AND ISNULL(d.Monto, 0) > 0
ORDER BY d.IdPagoCFDIDetalle", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@IdPagoCFDI", idPagoCfdi);
                    LeerAplicaciones(cmd, aplicacionesDetalle, fechasDetalle, pagosDetalle);
                }
            }

            // The header is queried only when the detail produced no rows with a positive amount,
            // which includes the case where the detail table does not exist. In all other cases
            // the header lists stay empty.
            if (aplicacionesDetalle.Count == 0)
            {
                string colFormaCat = ExisteColumna("PagosCFDI", "IdFormaPago", trx)
                    ? "ISNULL(p.IdFormaPago, 0)" : "0";
                string colFormaSat = ExisteColumna("PagosCFDI", "FormaPago", trx)
                    ? "ISNULL(p.FormaPago, N'')" : "N''";
                using (var cmd = new SqlCommand($@"
SELECT p.IdFactura,
       CONVERT(DECIMAL(18,2), ISNULL(p.Monto, 0)) AS MontoAplicado,
       p.FechaPago AS FechaPago,
       {colFormaCat} AS IdFormaCat,
       {colFormaSat} AS FormaSat
FROM dbo.PagosCFDI p
WHERE p.IdPagoCFDI = @IdPagoCFDI
  AND ISNULL(p.Monto, 0) > 0", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@IdPagoCFDI", idPagoCfdi);
                    LeerAplicaciones(cmd, aplicacionesEncabezado, fechasEncabezado, pagosEncabezado);
                }
            }

            // The parallel date and form lists are chosen by checking which list instance
            // ElegirFuente returned. This keeps them aligned by index with the chosen
            // applications.
            var aplicaciones = ComplementoAbonoPlan.ElegirFuente(aplicacionesDetalle, aplicacionesEncabezado);
            var fechasAplicacion = ReferenceEquals(aplicaciones, aplicacionesDetalle)
                ? fechasDetalle
                : fechasEncabezado;
            var pagosCobro = ReferenceEquals(aplicaciones, aplicacionesDetalle)
                ? pagosDetalle
                : pagosEncabezado;

            // Catálogo FormaPago por clave SAT — se carga una vez para resolver FormaSat -> Id.
            var mapaFormasSat = FormaPagoSat.Mapa(cnn, trx);

            // With nothing to apply, the commit only closes a transaction that wrote nothing, and
            // the result reports no credits.
            if (aplicaciones.Count == 0)
            {
                trx.Commit();
                return new ResultadoAbonoComplemento(0, 0m, false, "el complemento no tiene aplicaciones con importe (ni en el detalle ni en el encabezado)");
            }

            string? tablaMovCliente = ResolverTablaMovimientosClientes(trx);
            bool ventasTieneSaldo = ExisteColumna("Ventas", "SaldoPendiente", trx);

            // Folio del complemento: es la referencia del movimiento de cobranza.
            string folioComplemento = string.Empty;
            // The folio is read only when the column exists. Otherwise, or when it is blank, the
            // reference falls back to the id, so complement 57 gets "CP-57".
            if (ExisteColumna("PagosCFDI", "Folio", trx))
            {
                using var cmd = new SqlCommand(
                    "SELECT ISNULL(Folio,'') FROM dbo.PagosCFDI WHERE IdPagoCFDI=@id",
                    cnn, trx);
                cmd.Parameters.AddWithValue("@id", idPagoCfdi);
                folioComplemento = cmd.ExecuteScalar()?.ToString() ?? string.Empty;
            }
            string referenciaComplemento = !string.IsNullOrWhiteSpace(folioComplemento)
                ? folioComplemento.Trim()
                : $"CP-{idPagoCfdi}";

            // Copia de las aplicaciones con el cliente y la venta de cada factura.
            var porCobrar = new List<ComplementoAbonoPlan.Aplicacion>(aplicaciones.Count);

            // El abono de cada factura se topa a su saldo en el libro de adeudos. La fecha del
            // pago y la forma de cobro viajan por índice con cada aplicación.
            var pagosFormaSatPorClave = new Dictionary<ComplementoAbonoPlan.Aplicacion, DateTime?>();
            var pagosFormaPorClave = new Dictionary<ComplementoAbonoPlan.Aplicacion, int?>();
            // Each application is enriched with its customer, its sale and the ledger balance that
            // ConCliente uses as a cap. The date and the form are keyed by the enriched instance
            // so they can be found again from ap.Original after planning.
            for (int i = 0; i < aplicaciones.Count; i++)
            {
                var o = aplicaciones[i];
                var (idClienteAp, idVentaAp) = ResolverClienteYVentaDeFactura(o.IdFactura, cnn, trx);
                // El tope viene del libro de adeudos (AdeudoDocumento), no de Ventas.SaldoPendiente.
                var saldoLibro = IxriZo.Clientes.AdeudoDocumento.DeLaVenta(
                    cnn, trx, tablaMovCliente, idVentaAp, out var diagSaldo);
                // Only a failed ledger read produces a warning. The null balance is still passed
                // on, so that application goes into the plan without a cap.
                if (!saldoLibro.HasValue && diagSaldo.StartsWith("no se pudo leer el libro", StringComparison.Ordinal))
                {
                    // No se pudo leer el libro: se abona sin topar y queda en el log.
                    AppLogger.Warn(
                        $"[CfdiService.AplicarComplementoEnCobranza] Complemento {idPagoCfdi}, factura {o.IdFactura}: " +
                        $"se abona sin topar porque {diagSaldo}.");
                }
                var ap = o.ConCliente(idClienteAp, idVentaAp, saldoLibro);
                porCobrar.Add(ap);
                // The index guards return null when a parallel list is shorter than the
                // applications list. Lists filled by LeerAplicaciones always have the same length,
                // so the guards only matter for a source that filled fewer lists.
                pagosFormaSatPorClave[ap] = i < fechasAplicacion.Count ? fechasAplicacion[i] : null;
                pagosFormaPorClave[ap] = i < pagosCobro.Count
                    ? IxriZo.Core.Cobranza.ComplementoFormaPago.DePago(
                        pagosCobro[i], FormaCatalogoValida, mapaFormasSat)
                    : null;
            }

            // The duplicate check runs before planning. When it returns true, Planear receives the
            // flag, so a complement that is processed again should not produce a second credit.
            bool yaTieneAbono = ComplementoYaTieneAbono(
                idPagoCfdi, referenciaComplemento, tablaMovCliente, porCobrar, cnn, trx);
            var plan = ComplementoAbonoPlan.Planear(porCobrar, yaTieneAbono);

            // Omitted and trimmed applications are only logged here. Their amounts are summed
            // later for the user message.
            foreach (var omitida in plan.Omitidos)
                AppLogger.Warn(
                    $"[CfdiService.AplicarComplementoEnCobranza] Complemento {idPagoCfdi}, factura {omitida.Aplicacion.IdFactura} " +
                    $"({omitida.Aplicacion.Monto:N2}): sin abono porque {ComplementoAbonoPlan.DescribirOmision(omitida.Motivo)}.");

            foreach (var recorte in plan.Recortes)
                AppLogger.Warn(
                    $"[CfdiService.AplicarComplementoEnCobranza] Complemento {idPagoCfdi}: " +
                    $"{ComplementoAbonoPlan.DescribirRecorte(recorte)}.");

            foreach (var ap in plan.Abonos)
            {
                // When a movements table exists, every credit becomes a movement. Otherwise
                // SaldoPendiente is lowered, and only for credits that have a sale; credits
                // without a sale are skipped without a log entry.
                if (!string.IsNullOrWhiteSpace(tablaMovCliente))
                {
                    // Cobranza por movimiento: el abono baja el saldo del cliente.
                    pagosFormaSatPorClave.TryGetValue(ap.Original, out var fechaPagoComplemento);
                    pagosFormaPorClave.TryGetValue(ap.Original, out var idFormaPagoCobro);
                    // The transaction is passed to RegistrarMovimiento so the movement commits or
                    // rolls back together with everything else. The complement id and the
                    // reference are stored so that ComplementoYaTieneAbono can find this movement
                    // on a later run.
                    IxriZo.Clientes.MovimientosClientesService.RegistrarMovimiento(
                        ap.IdCliente,
                        OrigenCajaComplemento,
                        ap.Monto,
                        ap.IdVenta > 0 ? ap.IdVenta : null,
                        idPagoCfdi,
                        idFormaPagoCobro,
                        referenciaComplemento,
                        $"Abono por complemento de pago {referenciaComplemento} (factura {ap.IdFactura}"
                            + (fechaPagoComplemento.HasValue
                                ? $", pago del {fechaPagoComplemento.Value:dd/MM/yyyy HH:mm}"
                                : string.Empty)
                            + ")",
                        null,
                        trx,
                        // La fecha real del pago de la aplicación.
                        fechaPagoComplemento,
                        true,
                        null);
                }
                else if (ventasTieneSaldo && ap.IdVenta > 0)
                {
                    // The subtraction treats NULL as 0 and never goes below zero. A balance of 100
                    // with a credit of 150 ends at 0, while 300 with 120 ends at 180.
                    using var cmd = new SqlCommand(@"
UPDATE Ventas
SET SaldoPendiente = CASE
    WHEN ISNULL(SaldoPendiente, 0) - @Monto < 0 THEN 0
    ELSE ISNULL(SaldoPendiente, 0) - @Monto
END
WHERE IdVenta = @IdVenta", cnn, trx);
                    cmd.Parameters.AddWithValue("@Monto", ap.Monto);
                    cmd.Parameters.AddWithValue("@IdVenta", ap.IdVenta);
                    cmd.ExecuteNonQuery();
                }
            }

            trx.Commit();

            // The deferred amount is the sum of amounts omitted because the document had no debt,
            // plus every trim difference. For example, an omitted 50 and a trim of 30 add a note
            // for 80.00. It is computed after the commit and only affects the message.
            decimal diferido = 0m;
            foreach (var omitida in plan.Omitidos)
                if (omitida.Motivo == ComplementoAbonoPlan.Omision.DocumentoSinAdeudo)
                    diferido += omitida.Aplicacion.Monto;
            foreach (var recorte in plan.Recortes)
                diferido += recorte.Diferencia;
            string nota = diferido > 0m
                ? $" · {diferido:N2} no se abonó al estado de cuenta porque esa factura ya no debía tanto (su venta se cobró al momento)"
                : string.Empty;

            // The message priority is: credits made, then an existing credit, then the first
            // omission reason, then the generic text.
            string mensaje = plan.Abonos.Count > 0
                ? $"{plan.Abonos.Count} abono(s) por {plan.TotalAbonado:N2}{nota}"
                : yaTieneAbono ? "el complemento ya tenía su abono registrado"
                : plan.Omitidos.Count > 0
                    ? ComplementoAbonoPlan.DescribirOmision(plan.Omitidos[0].Motivo)
                    : "sin aplicaciones";

            return new ResultadoAbonoComplemento(plan.Abonos.Count, plan.TotalAbonado, yaTieneAbono, mensaje);
        }
        catch
        {
            // The rollback is wrapped so that a failure during rollback cannot replace the
            // original exception, which the bare throw rethrows with its stack trace.
            try { trx?.Rollback(); } catch { }
            throw;
        }
        finally
        {
            // The transaction is disposed before the connection that owns it, on both success and
            // failure.
            trx?.Dispose();
            cnn?.Dispose();
        }
    }

    /// <summary>
    /// Lee aplicaciones (idFactura, monto, fecha real del pago, forma de cobro) de una consulta y
    /// las acumula en las listas paralelas — misma posición por índice.
    /// </summary>
    private static void LeerAplicaciones(SqlCommand cmd,
                                         List<ComplementoAbonoPlan.Aplicacion> destino,
                                         List<DateTime?>? fechas = null,
                                         List<ComplementoFormaPago.PagoDelComplemento>? pagos = null)
    {
        // The rows are buffered into a DataTable before reading. Because the columns differ
        // between queries, each optional column is checked with Contains before it is read.
        var dt = new DataTable();
        new SqlDataAdapter(cmd).Fill(dt);
        foreach (DataRow row in dt.Rows)
        {
            // A NULL invoice id becomes 0, which ResolverClienteYVentaDeFactura later maps to
            // customer 0 and sale 0.
            int idFactura = row["IdFactura"] == DBNull.Value ? 0 : Convert.ToInt32(row["IdFactura"]);
            decimal monto = row["MontoAplicado"] == DBNull.Value
                ? 0m : Convert.ToDecimal(row["MontoAplicado"]);
            // The customer and sale start at 0 and the balance cap at null. The caller fills them
            // in later through ConCliente.
            destino.Add(new ComplementoAbonoPlan.Aplicacion(idFactura, monto, 0, 0, null));
            DateTime? fechaPago = dt.Columns.Contains("FechaPago") && row["FechaPago"] != DBNull.Value
                ? Convert.ToDateTime(row["FechaPago"])
                : null;
            // The date and form lists are optional, but when they are given they receive exactly
            // one entry per row, which keeps them aligned with destino.
            fechas?.Add(fechaPago);

            // Forma de cobro del mismo renglón, para viajar por índice con la fecha.
            pagos?.Add(new ComplementoFormaPago.PagoDelComplemento(
                fechaPago,
                dt.Columns.Contains("IdFormaCat") && row["IdFormaCat"] != DBNull.Value
                    ? Convert.ToInt32(row["IdFormaCat"]) : 0,
                dt.Columns.Contains("FormaSat") ? row["FormaSat"]?.ToString() ?? "" : ""));
        }
    }

    /// <summary>
    /// Resuelve el cliente deudor y la venta de una factura. Factura inválida = (0, 0).
    /// </summary>
    private static (int Cliente, int Venta) ResolverClienteYVentaDeFactura(
        int idFactura, SqlConnection cnn, SqlTransaction trx)
    {
        // Ids 0 and below never reach the lookup service.
        if (idFactura <= 0)
            return (0, 0);

        // The customer returned is the Deudor that CesionFacturaService reports for the invoice,
        // together with its sale id.
        var partes = Cobranza.CesionFacturaService.Resolver(idFactura, cnn, trx);
        return (partes.Deudor, partes.IdVenta);
    }

    /// <summary>
    /// ¿El complemento ya tiene su abono en el libro de la cobranza? Se busca:
    ///   1. por el id del complemento (IdPago);
    ///   2. por cliente + referencia del complemento.
    /// Sólo cuentan los movimientos activos con Concepto='ComplementoPago' (si existen esas columnas).
    /// </summary>
    private static bool ComplementoYaTieneAbono(
        int idPagoCfdi, string referenciaComplemento, string? tablaMovCliente,
        IReadOnlyList<ComplementoAbonoPlan.Aplicacion> aplicaciones,
        SqlConnection cnn, SqlTransaction trx)
    {
        // Without a movements table there is no ledger to search, so the Ventas fallback runs with
        // no duplicate check.
        if (string.IsNullOrWhiteSpace(tablaMovCliente))
            return false;

        // The Concept and Activo filters are added only when their columns exist. ISNULL(Activo,
        // 1) counts rows with a NULL Activo as active.
        bool tieneActivo = ExisteColumna(tablaMovCliente, "Activo", trx);
        string filtroConceptoCobranza = ExisteColumna(tablaMovCliente, "Concepto", trx) ? " AND ISNULL(Concepto,'') = 'ComplementoPago'" : string.Empty;

        if (ExisteColumna(tablaMovCliente, "IdPago", trx))
        {
            using var cmd = new SqlCommand(
                $"SELECT TOP 1 1 FROM dbo.[{tablaMovCliente}] WHERE ISNULL(IdPago,0) = @IdPago{filtroConceptoCobranza}{(tieneActivo ? " AND ISNULL(Activo, 1) = 1" : string.Empty)}",
                cnn, trx);
            cmd.Parameters.AddWithValue("@IdPago", idPagoCfdi);
            // ExecuteScalar returns null when no row matches, and ?? 0 turns that into false.
            if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1)
                return true;
        }

        if (!ExisteColumna(tablaMovCliente, "Referencia", trx))
            return false;

        // The second search looks for the complement's reference under each resolved customer.
        // Applications without a customer are skipped, and the first match ends the search.
        foreach (var ap in aplicaciones)
        {
            if (ap.IdCliente <= 0)
                continue;
            using var cmd = new SqlCommand(
                $@"SELECT TOP 1 1 FROM dbo.[{tablaMovCliente}]
WHERE IdCliente = @IdCliente AND ISNULL(Referencia,'') = @Referencia{filtroConceptoCobranza}{(tieneActivo ? " AND ISNULL(Activo, 1) = 1" : string.Empty)}",
                cnn, trx);
            cmd.Parameters.AddWithValue("@IdCliente", ap.IdCliente);
            cmd.Parameters.AddWithValue("@Referencia", referenciaComplemento);
            if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1)
                return true;
        }
        return false;
    }

    /// <summary>Primera tabla de movimientos de cliente que exista (clave moderna, legado).</summary>
    private static string? ResolverTablaMovimientosClientes(SqlTransaction trx)
    {
        // The array order sets the priority: if both tables exist, MovimientosClientes wins.
        foreach (var tabla in new[] { "MovimientosClientes", "MovimientosCliente" })
        {
            if (TablaExiste(tabla, trx))
                return tabla;
        }
        return null;
    }

    /// <summary>
    /// This shortest overload uses an empty reason and does not return items to inventory.
    /// </summary>
    public Task<CfdiOperacionResult> GenerarNotaCredito(int idFacturaOrigen, decimal retencionResico = 0m)
            => GenerarNotaCredito(idFacturaOrigen, string.Empty, retencionResico, false);

    public Task<CfdiOperacionResult> GenerarNotaCredito(
        int idFacturaOrigen,
        string motivo,
        decimal retencionResico,
        bool regresarArticulosInventario,
        IReadOnlyCollection<NotaCreditoDetalleInput>? detalleSeleccionado)
        => GenerarNotaCredito(idFacturaOrigen, motivo, retencionResico, regresarArticulosInventario, detalleSeleccionado, null, null);

    public Task<CfdiOperacionResult> GenerarNotaCredito(
        int idFacturaOrigen,
        string motivo,
        decimal retencionResico,
        bool regresarArticulosInventario,
        IReadOnlyCollection<NotaCreditoDetalleInput>? detalleSeleccionado,
        NotaCreditoMontoInput? montoManual)
        => GenerarNotaCredito(idFacturaOrigen, motivo, retencionResico, regresarArticulosInventario, detalleSeleccionado, montoManual, null);

    /// <summary>
    /// The loose payment-form, payment-method and usage arguments are bundled into a
    /// NotaCreditoOpcionesInput. The customer credit is registered unless the caller passes false.
    /// </summary>
    public Task<CfdiOperacionResult> GenerarNotaCredito(
        int idFacturaOrigen,
        string motivo,
        decimal retencionResico,
        bool regresarArticulosInventario,
        IReadOnlyCollection<NotaCreditoDetalleInput>? detalleSeleccionado,
        NotaCreditoMontoInput? montoManual,
        string? formaPago,
        string? metodoPago,
        string? usoCfdi,
        bool registrarAbonoCliente = true)
        => GenerarNotaCredito(idFacturaOrigen, motivo, retencionResico, regresarArticulosInventario, detalleSeleccionado, montoManual,
            new NotaCreditoOpcionesInput { FormaPago = formaPago, MetodoPago = metodoPago, UsoCfdi = usoCfdi, RegistrarAbonoCliente = registrarAbonoCliente });
}
