/*
 * Plans and records one payment complement (REP) that covers several captured payments, each
 * applied to one or more invoices of a single client. Planning validates the capture and rejects
 * payments made with a voucher or a supplier credit. It then reads every distinct invoice with its
 * prior coverage and credit-note credit and hands invoices and payments to the domain calculator,
 * returning errors instead of throwing. Generation plans once on its own connection, then opens a
 * transaction and plans again there, draws a series and folio, inserts one PagosCFDI header built
 * from the first payment and its first document, writes each payment with its detail rows, and
 * then commits or rolls back. Optional tables and columns are probed at runtime, and the SQL is
 * shaped to match them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using CoreCfdi = IxriZo.Core.Fiscal.ComplementoPagoPlan;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Varios pagos amparados en un solo complemento de pago (REP): planeación, encabezado,
    /// cada pago y los documentos relacionados de cada uno.
    /// </summary>
    internal sealed partial class CfdiService
    {
        /// <summary>Planea el complemento con una conexión propia, sin transacción.</summary>
        internal static ComplementoPagoPlaneado PlanearComplementoVariosPagos(int idCliente, IReadOnlyList<ComplementoPagoInput> pagos)
        {
            try
            {
                // Planning gets a connection of its own and a null transaction. Any exception,
                // including a failure to open, becomes Error on the result instead of propagating.
                using var cnn = SqlConnectionFactory.OpenNew("PlanearComplementoVariosPagos", "C:\\ixrizo-inst\\IxriZo\\CFDI\\CfdiService.VariosPagos.cs");
                return PlanearComplementoVariosPagos(cnn, null, idCliente, pagos);
            }
            catch (Exception ex)
            {
                return new ComplementoPagoPlaneado { Error = ex.Message };
            }
        }

        /// <summary>
        /// Valida la captura, lee cada factura y lo que ya tiene amparado, y calcula el plan.
        /// No escribe nada.
        /// </summary>
        internal static ComplementoPagoPlaneado PlanearComplementoVariosPagos(SqlConnection cnn, SqlTransaction? trx,
            int idCliente, IReadOnlyList<ComplementoPagoInput> pagos)
        {
            try
            {
                // Checks run in this order and stop at the first failure: client id, empty
                // capture, voucher payments, supplier-credit payments, then the per-invoice reads.
                // Each failure returns a result with only Error set.
                if (idCliente <= 0)
                    return new ComplementoPagoPlaneado { Error = "Cliente inválido." };

                // A null list becomes empty and null entries are dropped, so a list holding only
                // nulls gets the "capture at least one" error. This filtered list, not the raw
                // one, feeds every later step of planning.
                var captura = (pagos ?? Array.Empty<ComplementoPagoInput>()).Where(p => p != null).ToList();
                if (captura.Count == 0)
                    return new ComplementoPagoPlaneado { Error = "Capture al menos un pago." };

                var motivoVale = MotivoPagosConVale(cnn, trx, captura);
                if (motivoVale != null)
                    return new ComplementoPagoPlaneado { Error = motivoVale };

                var motivoCredito = MotivoPagosConCreditoProveedor(cnn, trx, captura);
                if (motivoCredito != null)
                    return new ComplementoPagoPlaneado { Error = motivoCredito };

                // Invoices are gathered across all payments, skipping null entries and
                // non-positive ids, then de-duplicated. Example: payment 1 on invoices 10 and 11
                // and payment 2 on invoice 11 give one read each for 10 and 11.
                var queFacturas = captura
                    .SelectMany(p => p.Facturas ?? Array.Empty<ComplementoFacturaInput>())
                    .Where(f => f != null && f.IdFactura > 0)
                    .Select(f => f.IdFactura)
                    .Distinct().ToList();
                if (queFacturas.Count == 0)
                    return new ComplementoPagoPlaneado { Error = "Ningún pago tiene facturas seleccionadas." };

                // Both schema descriptors are detected once and reused for every invoice in the
                // loop, so each per-invoice query matches this database's columns.
                var esquemaAmparo       = ComplementoAmparoSql.Detectar(cnn, trx);
                var esquemaAcreditoNota = NotaCreditoAmparoSql.Detectar(cnn, trx);
                var documentos = new List<CoreCfdi.Documento>();
                foreach (var idFactura in queFacturas)
                {
                    // The first invoice that fails (missing, another client, unstamped, not PPD)
                    // aborts the whole plan with its message, and nothing partial is returned.
                    var (ok, uuid, monedaDr, total, error) = LeerFacturaParaComplemento(cnn, trx, idFactura, idCliente);
                    if (!ok) return new ComplementoPagoPlaneado { Error = error };

                    // Prior coverage and credit-note credit are read for each invoice, so the
                    // calculator gets both along with the invoice total.
                    var (pagado, parcialidades) = LeerAmparadoPrevio(cnn, trx, esquemaAmparo, idFactura);
                    documentos.Add(new CoreCfdi.Documento
                    {
                        IdFactura            = idFactura,
                        Uuid                 = uuid,
                        MonedaDR             = monedaDr,
                        TotalDocumento       = total,
                        PagadoPrevio         = pagado,
                        NotasCredito         = LeerAcreditadoPorNotas(cnn, trx, esquemaAcreditoNota, idFactura),
                        ParcialidadesPrevias = parcialidades
                    });
                }

                // Calcular receives the invoices and every payment with all of its applications.
                // Only emptiness and the omission list of its result are inspected here.
                var plan = CoreCfdi.Calcular(documentos, ADominio(captura));
                if (plan.Vacio)
                {
                    // With an empty plan, the message uses the reason of the first omission when
                    // there is one, otherwise a generic text.
                    var quien = plan.Omitidos.Count > 0
                        ? CoreCfdi.DescribirOmision(plan.Omitidos[0].Motivo)
                        : "no quedó ningún pago con facturas válidas";
                    return new ComplementoPagoPlaneado { Error = "No hay nada que timbrar: " + quien + "." };
                }

                return new ComplementoPagoPlaneado { Plan = plan };
            }
            catch (Exception ex)
            {
                // Failures in any read, including the schema probes, come back as Error, so
                // callers only check the result.
                return new ComplementoPagoPlaneado { Error = ex.Message };
            }
        }

        /// <summary>
        /// Registra en un solo complemento de pago todos los pagos capturados, cada uno con sus
        /// facturas, dentro de una transacción.
        /// </summary>
        public Task<CfdiOperacionResult> GenerarComplementoPagoVariosPagos(int idCliente, IReadOnlyList<ComplementoPagoInput> pagos, DateTime? fechaComprobante = null)
        {
            // Declared outside try so the catch can roll back and finally can dispose what was
            // opened. Both stay null if the failure happens before the write connection opens.
            SqlConnection cnn = null; SqlTransaction trx = null;
            try
            {
                // Schema preparation runs before planning and outside any transaction.
                AsegurarEsquemaComplementos();
                AsegurarEsquemaVariosPagos();

                // ① Plan para mostrar: no toca nada.
                var intencion = PlanearComplementoVariosPagos(idCliente, pagos);
                // A planning failure returns before the write connection or transaction exists, so
                // there is nothing to roll back.
                if (!intencion.Exitoso || intencion.Plan == null)
                    return Task.FromResult(new CfdiOperacionResult { Exitoso = false, Error = intencion.Error });

                // The write connection is separate from the one the first plan used. Everything
                // from here to Commit shares this transaction.
                cnn = SqlConnectionFactory.OpenNew("GenerarComplementoPagoVariosPagos", "C:\\ixrizo-inst\\IxriZo\\CFDI\\CfdiService.VariosPagos.cs"); trx = cnn.BeginTransaction();

                // ② Se vuelve a planear ya dentro de la transacción.
                var plan = ReplanearBajoCandado(cnn, trx, idCliente, pagos, intencion.Plan, out var motivoBaja);
                // A null plan means planning inside the transaction rejected the capture. The
                // transaction is rolled back explicitly and the reason is returned, and finally
                // still disposes both objects.
                if (plan == null)
                {
                    trx.Rollback();
                    return Task.FromResult(new CfdiOperacionResult { Exitoso = false, Error = motivoBaja });
                }

                // Indexing [0] relies on the plan from inside the transaction holding at least one
                // payment with at least one document.
                var pagoUno = plan.Pagos[0];                       // tiene al menos una factura
                var primera = pagoUno.Documentos[0];
                // Without an explicit date, the comprobante date is the system clock at generation
                // time.
                var fecha = fechaComprobante ?? IxriZo.Configuracion.HorarioSistema.Ahora();

                // ③ Serie y folio propios del pago.
                var seriePago = IxriZo.Servicios.FolioService.ResolverSerieDocumentoTienda(Program.IdTienda, "P");
                int folioPago = new IxriZo.Servicios.FolioService().GenerarFolioPagoSerieEnTx(cnn, trx, seriePago);

                // ④ Encabezado: amparado a la PRIMERA FACTURA; el monto es el TOTAL de todos los pagos juntos.
                bool tieneFolio       = ExisteColumna("PagosCFDI", "Folio", trx);
                bool tieneFechaComp   = ExisteColumna("PagosCFDI", "FechaComprobante", trx);
                bool tieneMoneda      = ExisteColumna("PagosCFDI", "Moneda", trx);

                string sqlIns = tieneFolio ? @"
INSERT INTO PagosCFDI (Folio, IdFactura, UUIDFactura, FechaComprobante, FechaPago, Monto, Moneda, FormaPago, RetencionRESICO, Estatus)
VALUES (@Folio, @IdFactura, @UUIDFactura, @FechaComprobante, @FechaPago, @Monto, 'MXN', @FormaPago, 0, 'Pendiente Timbrado');
SELECT CAST(SCOPE_IDENTITY() AS INT);" : @"
INSERT INTO PagosCFDI (IdFactura, UUIDFactura, FechaComprobante, FechaPago, Monto, Moneda, FormaPago, RetencionRESICO, Estatus)
VALUES (@IdFactura, @UUIDFactura, @FechaComprobante, @FechaPago, @Monto, 'MXN', @FormaPago, 0, 'Pendiente Timbrado');
SELECT CAST(SCOPE_IDENTITY() AS INT);";
                // The parameter form is removed first, because removing the bare name first would
                // leave a stray "@" from "@FechaComprobante, ". Example without the column:
                // "UUIDFactura, FechaComprobante, FechaPago" becomes "UUIDFactura, FechaPago", and
                // the VALUES list loses "@FechaComprobante, ".
                if (!tieneFechaComp) sqlIns = sqlIns.Replace("@FechaComprobante, ", "").Replace("FechaComprobante, ", "");
                // Without Moneda, both the column and its literal 'MXN' value are removed, so the
                // column and value lists stay the same length.
                if (!tieneMoneda)    sqlIns = sqlIns.Replace("Moneda, ", "").Replace("'MXN', ", "");

                int idPagoCfdi;
                using (var cmd = new SqlCommand(sqlIns, cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@IdFactura", primera.IdFactura);
                    cmd.Parameters.AddWithValue("@UUIDFactura", primera.Uuid);
                    cmd.Parameters.AddWithValue("@FechaPago", pagoUno.FechaPago);
                    // Optional parameters are added only for placeholders that survive the
                    // trimming above.
                    if (tieneFechaComp) cmd.Parameters.AddWithValue("@FechaComprobante", fecha);
                    cmd.Parameters.AddWithValue("@Monto", plan.MontoTotalPagos);

                    // La forma de pago de cada pago se escribe abajo, en PagosCFDIPago;
                    // el encabezado lleva la del primer pago.
                    cmd.Parameters.AddWithValue("@FormaPago", pagoUno.FormaPago);

                    if (tieneFolio) cmd.Parameters.AddWithValue("@Folio", folioPago);
                    // ExecuteScalar returns the SCOPE_IDENTITY selected after the insert. That is
                    // the new header id that every payment row and detail row below points to.
                    idPagoCfdi = Convert.ToInt32(cmd.ExecuteScalar());
                }
                // The series is stored against the header once its id is known, inside the same
                // transaction.
                EstablecerSeriePago(cnn, trx, idPagoCfdi, seriePago);

                // Datos bancarios y forma de pago del catálogo en el encabezado: se toman del PRIMER pago.
                var primer = pagos.FirstOrDefault(p => p.OrdenCaptura == pagoUno.OrdenCaptura);
                if (primer != null)
                {
                    GuardarDatosBancariosEncabezado(cnn, trx, idPagoCfdi, primer);
                    GuardarFormaCatalogoEncabezado(cnn, trx, idPagoCfdi, primer.IdFormaPago);
                }

                // ⑤ Los N pagos, y por cada uno sus renglones SAT.
                EscribirPagosDelComplemento(cnn, trx, idPagoCfdi, plan, pagos);

                trx.Commit();

                // Example: three planned payments give "Complemento de pago registrado con 3
                // pagos.", and a single payment gives the short message.
                string queQueda = plan.Pagos.Count == 1
                    ? "Complemento de pago registrado."
                    : $"Complemento de pago registrado con {plan.Pagos.Count} pagos.";

                // The work runs synchronously, and the result is wrapped in a completed task.
                return Task.FromResult(new CfdiOperacionResult { Exitoso = true, IdGenerado = idPagoCfdi, Mensaje = queQueda });
            }
            catch (Exception ex)
            {
                // Rollback errors are swallowed so that the original exception message is the one
                // returned.
                try { trx?.Rollback(); } catch { }
                return Task.FromResult(new CfdiOperacionResult { Exitoso = false, Error = ex.Message });
            }
            finally { trx?.Dispose(); cnn?.Dispose(); }
        }

        /// <summary>
        /// Escribe los N pagos bajo UN encabezado (PagosCFDIPago, si la tabla existe) y, por cada pago,
        /// sus documentos relacionados en PagosCFDIDetalle, ligados al pago cuando hay columna para ello.
        /// </summary>
        private static void EscribirPagosDelComplemento(SqlConnection cnn, SqlTransaction trx,
            int idPagoCfdi, CoreCfdi.Plan plan, IReadOnlyList<ComplementoPagoInput> captura)
        {
            // PagosCFDIPago is optional and PagosCFDIDetalle is required. Their columns are probed
            // once here instead of once per row.
            const string tablaPago = "PagosCFDIPago";
            bool hayTablaPago      = TablaExiste(tablaPago, trx);
            bool tieneFormaCatalogo = hayTablaPago && ExisteColumna(tablaPago, "IdFormaPago", trx);

            // Throwing here lands in the caller's catch, which rolls back the header already
            // inserted.
            if (!TablaExiste("PagosCFDIDetalle", trx))
                throw new InvalidOperationException("Esta base no tiene la tabla PagosCFDIDetalle: no puede amparar varios pagos en un complemento.");

            bool detalleTieneIdPago = ExisteColumna("PagosCFDIDetalle", "IdPagoCFDIPago", trx);
            bool detalleTieneSaldos = ExisteColumna("PagosCFDIDetalle", "ImpSaldoAnt", trx);

            foreach (var pago in plan.Pagos)
            {
                // The captured input is looked up by OrdenCaptura for the bank fields. If none
                // matches, those fields are written as NULL.
                var captura0 = captura.FirstOrDefault(p => p.OrdenCaptura == pago.OrdenCaptura);
                // Stays 0 when the payment table is absent, which later keeps detail rows from
                // being linked to a payment row.
                int idPagoPago = 0;

                if (hayTablaPago)
                {
                    using (var cmd = new SqlCommand($@"
INSERT INTO dbo.{tablaPago}
(IdPagoCFDI, Orden, FechaPago, FormaPago, Moneda, TipoCambio, Monto,
 NumOperacion, RfcEmisorCtaOrd, NomBancoOrdExt, CtaOrdenante, RfcEmisorCtaBen, CtaBeneficiario
 {(tieneFormaCatalogo ? ", IdFormaPago" : "")})
VALUES
(@IdPagoCFDI, @Orden, @FechaPago, @FormaPago, @Moneda, @TipoCambio, @Monto,
 @NumOperacion, @RfcEmisorCtaOrd, @NomBancoOrdExt, @CtaOrdenante, @RfcEmisorCtaBen, @CtaBeneficiario
 {(tieneFormaCatalogo ? ", @IdFormaPago" : "")});
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx))
                    {
                        cmd.Parameters.AddWithValue("@IdPagoCFDI",    idPagoCfdi);
                        cmd.Parameters.AddWithValue("@Orden",         pago.Orden);
                        cmd.Parameters.AddWithValue("@FechaPago",     pago.FechaPago);
                        cmd.Parameters.AddWithValue("@FormaPago",     pago.FormaPago);
                        cmd.Parameters.AddWithValue("@Moneda",        pago.Moneda);
                        cmd.Parameters.AddWithValue("@TipoCambio",    pago.TipoCambio);
                        cmd.Parameters.AddWithValue("@Monto",         pago.Monto);
                        cmd.Parameters.AddWithValue("@NumOperacion",      Texto(captura0?.NumOperacion));
                        cmd.Parameters.AddWithValue("@RfcEmisorCtaOrd",   Texto(captura0?.RfcEmisorCtaOrd));
                        cmd.Parameters.AddWithValue("@NomBancoOrdExt",    Texto(captura0?.NomBancoOrdExt));
                        cmd.Parameters.AddWithValue("@CtaOrdenante",      Texto(captura0?.CtaOrdenante));
                        cmd.Parameters.AddWithValue("@RfcEmisorCtaBen",   Texto(captura0?.RfcEmisorCtaBen));
                        cmd.Parameters.AddWithValue("@CtaBeneficiario",   Texto(captura0?.CtaBeneficiario));
                        // The catalog form id is written only when it is positive; zero or a
                        // missing input gives NULL.
                        if (tieneFormaCatalogo)
                            cmd.Parameters.AddWithValue("@IdFormaPago", (captura0?.IdFormaPago ?? 0) > 0 ? (object)captura0!.IdFormaPago : DBNull.Value);
                        idPagoPago = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                }

                foreach (var d in pago.Documentos)
                {
                    // Column and parameter lists grow in step so each column pairs with its
                    // parameter. The SQL is built per document from fixed names, and the values go
                    // in as parameters.
                    var cols = new List<string> { "IdPagoCFDI", "IdFactura", "UUIDFactura", "MonedaDR", "Monto" };
                    var vals = new List<string> { "@IdPagoCFDI", "@IdFactura", "@UUIDFactura", "@MonedaDR", "@Monto" };
                    // Detail rows link to their payment row only when the column exists and a
                    // payment row was actually inserted. Otherwise they point only at the header.
                    if (detalleTieneIdPago && idPagoPago > 0) { cols.Add("IdPagoCFDIPago"); vals.Add("@IdPagoCFDIPago"); }
                    // The three balance columns are added together, gated on ImpSaldoAnt alone.
                    if (detalleTieneSaldos)
                    {
                        cols.Add("NumParcialidad"); vals.Add("@NumParcialidad");
                        cols.Add("ImpSaldoAnt");    vals.Add("@ImpSaldoAnt");
                        cols.Add("ImpSaldoInsoluto"); vals.Add("@ImpSaldoInsoluto");
                    }

                    using var cmd = new SqlCommand($"INSERT INTO dbo.PagosCFDIDetalle ({string.Join(", ", cols)}) VALUES ({string.Join(", ", vals)})", cnn, trx);
                    cmd.Parameters.AddWithValue("@IdPagoCFDI",  idPagoCfdi);
                    cmd.Parameters.AddWithValue("@IdFactura",   d.IdFactura);
                    cmd.Parameters.AddWithValue("@UUIDFactura", d.Uuid);
                    cmd.Parameters.AddWithValue("@MonedaDR",    d.MonedaDR);
                    cmd.Parameters.AddWithValue("@Monto",       d.ImpPagado);         // el de este documento, no el total
                    if (detalleTieneIdPago && idPagoPago > 0) cmd.Parameters.AddWithValue("@IdPagoCFDIPago", idPagoPago);
                    if (detalleTieneSaldos)
                    {
                        cmd.Parameters.AddWithValue("@NumParcialidad",   d.NumParcialidad);
                        cmd.Parameters.AddWithValue("@ImpSaldoAnt",      d.ImpSaldoAnt);
                        cmd.Parameters.AddWithValue("@ImpSaldoInsoluto", d.ImpSaldoInsoluto);
                    }
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Motivo para rechazar el complemento cuando algún pago se hizo con monedero o vale de abono;
        /// null si no hay ninguno.
        /// </summary>
        private static string MotivoPagosConVale(SqlConnection cnn, SqlTransaction? trx,
            IReadOnlyList<ComplementoPagoInput> captura)
        {
            // The SAT form map is loaded once per call and shared by every payment in the loop.
            var formasSat = FormaPagoSat.Mapa(cnn, trx);
            var pagos = new List<(int Orden, string FormaPago)>();
            for (int i = 0; i < captura.Count; i++)
            {
                var pago = captura[i];
                var pagoInput = new Core.Cobranza.ComplementoFormaPago.PagoDelComplemento(
                    pago.FechaPago,
                    pago.IdFormaPago,
                    pago.FormaPago ?? string.Empty);
                // FormaDeVale gets the catalog validator, the SAT map and a predicate that marks
                // monedero forms. A non-null id means this payment used such a form.
                var idForma = Core.Cobranza.ComplementoFormaPago.FormaDeVale(
                    pagoInput,
                    FormaCatalogoValida,
                    formasSat,
                    id => IxriZo.Cajas.FormasPagoFlags.De(id)?.EsMonedero == true);
                // The order is the 1-based position in the filtered capture, not OrdenCaptura. The
                // name falls back to "forma N" when no flags are found; for example, a third
                // payment with unnamed form 7 adds (3, "forma 7").
                if (idForma != null)
                    pagos.Add((i + 1, IxriZo.Cajas.FormasPagoFlags.De(idForma.Value)?.Nombre ?? $"forma {idForma.Value}"));
            }
            // The list, empty or not, goes to the domain rule, which builds the rejection message.
            return Core.Clientes.ValeAbonoPlan.MotivoComplementoConVale(pagos);
        }

        /// <summary>
        /// Walks the capture like the voucher check, but resolves the written form with DePago and
        /// collects payments whose form is a supplier return credit, again numbered by 1-based
        /// position.
        /// </summary>
        private static string MotivoPagosConCreditoProveedor(SqlConnection cnn, SqlTransaction? trx,
            IReadOnlyList<ComplementoPagoInput> captura)
        {
            var formasSat = FormaPagoSat.Mapa(cnn, trx);
            var pagos = new List<(int Orden, string FormaPago)>();
            for (int i = 0; i < captura.Count; i++)
            {
                var pago = captura[i];
                var formaEscrita = Core.Cobranza.ComplementoFormaPago.DePago(
                    new Core.Cobranza.ComplementoFormaPago.PagoDelComplemento(
                        pago.FechaPago,
                        pago.IdFormaPago,
                        pago.FormaPago ?? string.Empty),
                    FormaCatalogoValida,
                    formasSat);
                if (formaEscrita != null && IxriZo.Cajas.FormasPagoFlags.EsCreditoDevolucionProveedor(formaEscrita.Value))
                    pagos.Add((i + 1, IxriZo.Cajas.FormasPagoFlags.De(formaEscrita.Value)?.Nombre
                        ?? $"forma {formaEscrita.Value}"));
            }
            return Core.Compras.CreditoProveedorPlan.MotivoComplementoConCredito(pagos);
        }

        /// <summary>
        /// Returns a tuple instead of throwing. ok is false with an error text for the first rule
        /// that fails, and the values read are returned even then.
        /// </summary>
        private static (bool ok, string uuid, string monedaDr, decimal total, string? error) LeerFacturaParaComplemento(SqlConnection cnn, SqlTransaction? trx, int idFactura, int idCliente)
        {
            // When Facturas has no Moneda column the currency is the literal MXN. HayColumna picks
            // the probe that fits whether or not a transaction is present.
            string colMoneda = HayColumna("Facturas", "Moneda", trx) ? "ISNULL(f.Moneda,'MXN')" : "'MXN'";
            using var cmd = new SqlCommand($@"
SELECT TOP 1
    ISNULL(f.UUID,'')               AS Uuid,
    UPPER(ISNULL(f.MetodoPago,''))  AS MetodoPago,
    ISNULL(f.IdCliente,0)           AS IdCliente,
    {colMoneda}                     AS Moneda,
    ISNULL(f.Total,0)               AS Total
FROM dbo.Facturas f
WHERE f.IdFactura = @IdFactura", cnn, trx);
            cmd.Parameters.AddWithValue("@IdFactura", idFactura);
            using var r = cmd.ExecuteReader();
            // A missing row reports the id, and the remaining tuple fields are placeholders.
            if (!r.Read()) return (false, "", "MXN", 0m, $"No existe la factura {idFactura}.");
            string uuid = (r["Uuid"]?.ToString() ?? "").Trim();
            string met  = (r["MetodoPago"]?.ToString() ?? "").Trim();
            int    cli  = Convert.ToInt32(r["IdCliente"]);
            string mon  = r["Moneda"]?.ToString() ?? "MXN";
            decimal tot = Convert.ToDecimal(r["Total"]);

            // Rules are checked in order: client, stamp, payment method. A NULL IdCliente reads as
            // 0 and never matches, because planning already requires a positive client id.
            if (cli != idCliente) return (false, uuid, mon, tot, "Todas las facturas del complemento deben ser del MISMO cliente (el SAT no admite un REP con receptores distintos).");
            // A blank UUID, or one starting with PEND- in any letter case, counts as not stamped.
            if (string.IsNullOrWhiteSpace(uuid) || uuid.StartsWith("PEND-", StringComparison.OrdinalIgnoreCase))
                return (false, uuid, mon, tot, $"La factura {idFactura} no está timbrada.");
            // MetodoPago is uppercased in SQL and compared ignoring case. Anything but PPD,
            // including a blank value, is rejected.
            if (!string.Equals(met, "PPD", StringComparison.OrdinalIgnoreCase))
                return (false, uuid, mon, tot, $"La factura {idFactura} no es PPD; un pago en una sola exhibición (PUE) no lleva complemento.");
            return (true, uuid, mon, tot, null);
        }

        /// <summary>Lo que ya amparan complementos PREVIOS de la factura.</summary>
        private static (decimal pagado, int parcialidades) LeerAmparadoPrevio(SqlConnection cnn, SqlTransaction? trx, ComplementoAmparoSql.Esquema esquema, int idFactura)
        {
            // The SQL text comes from the shared schema helper. No row means no prior complement,
            // giving zero paid and zero parcialidades.
            using var cmd = new SqlCommand(ComplementoAmparoSql.AmparadoDeUnaFactura(esquema, false), cnn, trx);
            cmd.Parameters.AddWithValue("@IdFactura", idFactura);
            using var r = cmd.ExecuteReader();
            return r.Read()
                ? (Convert.ToDecimal(r["Pagado"]), Convert.ToInt32(r["Parcialidades"]))
                : (0m, 0);
        }

        /// <summary>Cuánto acreditan ya las notas de crédito a esta factura.</summary>
        private static decimal LeerAcreditadoPorNotas(SqlConnection cnn, SqlTransaction? trx,
            NotaCreditoAmparoSql.Esquema esquema, int idFactura)
        {
            using var cmd = new SqlCommand(
                NotaCreditoAmparoSql.AcreditadoDeUnaFactura(esquema), cnn, trx);
            cmd.Parameters.AddWithValue("@IdFactura", idFactura);
            var valor = cmd.ExecuteScalar();
            // A NULL sum and a missing row both count as zero credit.
            return valor == null || valor is DBNull ? 0m : Convert.ToDecimal(valor);
        }

        /// <summary>
        /// Maps each captured payment and its invoice applications to the domain types. A null
        /// Facturas list becomes an empty application list.
        /// </summary>
        private static IReadOnlyList<CoreCfdi.Pago> ADominio(IEnumerable<ComplementoPagoInput> captura) =>
            captura.Select(p => new CoreCfdi.Pago
            {
                OrdenCaptura = p.OrdenCaptura,
                FechaPago    = p.FechaPago,
                FormaPago    = p.FormaPago,
                Moneda       = p.Moneda,
                TipoCambio   = p.TipoCambio,
                Aplicaciones = (p.Facturas ?? Array.Empty<ComplementoFacturaInput>())
                    .Select(f => new CoreCfdi.Aplicacion { IdFactura = f.IdFactura, Monto = f.Monto }).ToList()
            }).ToList();

        /// <summary>
        /// Blank or whitespace text becomes DB NULL, and any other text is trimmed before it is
        /// written.
        /// </summary>
        private static object Texto(string? valor) => string.IsNullOrWhiteSpace(valor) ? (object)DBNull.Value : valor.Trim();

        /// <summary>
        /// With no transaction the plain probe is used; with one, the probe runs inside it. This
        /// lets planning work both on its own and under the write transaction.
        /// </summary>
        private static bool HayColumna(string tabla, string columna, SqlTransaction? trx)
            => trx == null ? ExisteColumna(tabla, columna) : ExisteColumna(tabla, columna, trx);

        /// <summary>
        /// Datos bancarios y tipo de cambio en el encabezado, tomados del PRIMER pago. Sólo se
        /// escriben los que vienen capturados.
        /// </summary>
        private static void GuardarDatosBancariosEncabezado(SqlConnection cnn, SqlTransaction trx,
            int idPagoCfdi, ComplementoPagoInput pago)
        {
            // SET clauses and their parameters are collected together by the local Add, which
            // skips blank values. Example: with only NumOperacion captured, the command becomes
            // "UPDATE dbo.PagosCFDI SET NumOperacion=@NumOperacion WHERE IdPagoCFDI=@id".
            var sets = new List<string>();
            using var cmd = new SqlCommand { Connection = cnn, Transaction = trx };
            void Add(string col, string? val) { if (!string.IsNullOrWhiteSpace(val)) { sets.Add($"{col}=@{col}"); cmd.Parameters.AddWithValue("@" + col, val.Trim()); } }

            Add("NumOperacion",     pago.NumOperacion);
            Add("RfcEmisorCtaOrd",  pago.RfcEmisorCtaOrd);
            Add("NomBancoOrdExt",   pago.NomBancoOrdExt);
            Add("CtaOrdenante",     pago.CtaOrdenante);
            Add("RfcEmisorCtaBen",  pago.RfcEmisorCtaBen);
            Add("CtaBeneficiario",  pago.CtaBeneficiario);
            // The exchange rate is written only when it is positive, different from 1, and the
            // TipoCambioP column exists.
            if (pago.TipoCambio > 0 && pago.TipoCambio != 1m && ExisteColumna("PagosCFDI", "TipoCambioP", trx))
            { sets.Add("TipoCambioP=@TipoCambioP"); cmd.Parameters.AddWithValue("@TipoCambioP", pago.TipoCambio); }

            // When nothing was captured, no UPDATE is sent at all.
            if (sets.Count == 0) return;
            cmd.CommandText = "UPDATE dbo.PagosCFDI SET " + string.Join(",", sets) + " WHERE IdPagoCFDI=@id";
            cmd.Parameters.AddWithValue("@id", idPagoCfdi);
            cmd.ExecuteNonQuery();
        }
    }
}
