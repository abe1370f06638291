/*
 * Creates a credit note (CFDI of type "E") against an invoice that has already been stamped, and
 * adds small helpers for SAT status, relation UUIDs and schema checks. GenerarNotaCredito reads
 * the origin invoice and works out negative totals in one of three modes: selected lines, a manual
 * amount, or a full copy of the origin detail. Inside one transaction it then checks the
 * cumulative credit limit, inserts the header, the detail and the RelacionCFDI row, can return
 * stock, and credits the customer. Optional columns are probed with ExisteColumna, so the same SQL
 * runs against older schemas.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Fiscal;
using IxriZo.Servicios;

namespace IxriZo.CFDI;

internal sealed partial class CfdiService
{
    /// <summary>
    /// Runs synchronously and wraps every outcome in Task.FromResult; errors come back as Exitoso =
    /// false with a message and are never thrown. Early returns before BeginTransaction write
    /// nothing, and the finally block still disposes the connection. Only the selected lines with
    /// CantidadDevolver &gt; 0 take part. A manual amount is used only when no line is selected.
    /// When neither is given, the whole origin invoice is credited.
    /// </summary>
    private Task<CfdiOperacionResult> GenerarNotaCredito(int idFacturaOrigen, string motivo, decimal retencionResico, bool regresarArticulosInventario, IReadOnlyCollection<NotaCreditoDetalleInput> detalleSeleccionado, NotaCreditoMontoInput montoManual, object extras)
    {
        // Declared outside the try so that both catch (rollback) and finally (dispose) can reach
        // them on every exit path.
        SqlConnection cn = null;
        SqlTransaction trx = null;
        try
        {
            AsegurarEsquemaComplementos();
            // The no-transaction overload opens a fresh connection for each probe, so these five
            // checks each run on their own connection before cn exists.
            bool tieneLugarExpedicion = ExisteColumna("Facturas", "LugarExpedicion");
            bool tieneMoneda = ExisteColumna("Facturas", "Moneda");
            bool tieneTipoCambio = ExisteColumna("Facturas", "TipoCambio");
            bool tieneRegimen = ExisteColumna("Facturas", "RegimenFiscal");
            bool tieneIdVenta = ExisteColumna("Facturas", "IdVenta");
            // Each optional column falls back to a typed constant when it is missing. This keeps
            // the reader's ordinal positions 0..11 fixed whatever the schema looks like.
            string sqlOrigen = $@"
SELECT TOP 1
       IdCliente,
       Subtotal,
       IVA,
       Total,
       ISNULL(UUID,''),
       ISNULL(FormaPago,''),
       ISNULL(UsoCFDI,'G02'),
       {(tieneLugarExpedicion ? "ISNULL(LugarExpedicion,'')" : "CAST('' AS NVARCHAR(20))")},
       {(tieneMoneda ? "ISNULL(Moneda,'MXN')" : "CAST('MXN' AS NVARCHAR(3))")},
       {(tieneTipoCambio ? "ISNULL(TipoCambio,1)" : "CAST(1 AS DECIMAL(18,6))")},
       {(tieneRegimen ? "ISNULL(RegimenFiscal,'')" : "CAST('' AS NVARCHAR(10))")},
       {(tieneIdVenta ? "ISNULL(IdVenta,0)" : "0")}
FROM Facturas
WHERE IdFactura = @id";

            cn = SqlConnectionFactory.OpenNew();
            using var cmdFactOrigen = new SqlCommand(sqlOrigen, cn);
            cmdFactOrigen.Parameters.AddWithValue("@id", idFacturaOrigen);

            using var rd = cmdFactOrigen.ExecuteReader();
            if (!rd.Read())
            {
                return Task.FromResult(new CfdiOperacionResult
                {
                    Exitoso = false,
                    Error = $"No existe la factura origen {idFacturaOrigen}."
                });
            }

            int idCliente = Convert.ToInt32(rd[0]);
            // Origin amounts are forced negative whatever sign they were stored with. For example,
            // a stored Total of 1160 or -1160 both become -1160. In full-copy mode these values
            // become the note's header.
            decimal subtotal = Math.Abs(Convert.ToDecimal(rd[1])) * -1m;
            decimal iva = Math.Abs(Convert.ToDecimal(rd[2])) * -1m;
            decimal total = Math.Abs(Convert.ToDecimal(rd[3])) * -1m;
            string uuidOrigen = rd[4]?.ToString() ?? string.Empty;
            string formaPago = rd[5]?.ToString() ?? string.Empty;
            // Starts empty so that, unless the options supply it, ParaTimbrar decides the payment
            // method for an egreso.
            string metodoPago = string.Empty;
            string usoCfdi = rd[6]?.ToString() ?? "G02";
            string lugarExpedicion = rd[7]?.ToString() ?? string.Empty;
            string moneda = rd[8]?.ToString() ?? "MXN";
            decimal tipoCambio = Convert.ToDecimal(rd[9]);
            string regimenFiscalOrigen = rd[10]?.ToString() ?? string.Empty;
            int idVentaOrigen = Convert.ToInt32(rd[11]);
            rd.Close();

            // Opciones opcionales (FormaPago / MétodoPago SAT / UsoCFDI) y abono al saldo del cliente.
            bool registrarAbono = true;
            // Options apply only when extras is a NotaCreditoOpcionesInput; blank fields keep the
            // values from the origin invoice. Any other extras object is ignored, and the customer
            // credit stays enabled.
            if (extras is NotaCreditoOpcionesInput opciones)
            {
                if (!string.IsNullOrWhiteSpace(opciones.FormaPago)) formaPago = opciones.FormaPago.Trim();
                if (!string.IsNullOrWhiteSpace(opciones.MetodoPago)) metodoPago = opciones.MetodoPago.Trim().ToUpperInvariant();
                if (!string.IsNullOrWhiteSpace(opciones.UsoCfdi)) usoCfdi = opciones.UsoCfdi.Trim().ToUpperInvariant();
                registrarAbono = opciones.RegistrarAbonoCliente;
            }

            // Catches an empty UsoCFDI stored on the origin row, which ISNULL does not replace
            // because it is not NULL.
            if (string.IsNullOrWhiteSpace(usoCfdi)) usoCfdi = "G02";
            // Método y forma de pago válidos para timbrar un comprobante de egreso.
            var mpTimbrado = IxriZo.Core.Fiscal.MetodoPagoTicket.ParaTimbrar("E", metodoPago, formaPago);
            // When the combination cannot be stamped, the note is refused before anything is
            // written, and the reason from ParaTimbrar is returned as the error.
            if (!mpTimbrado.Timbrable)
            {
                return Task.FromResult(new CfdiOperacionResult { Exitoso = false, Error = mpTimbrado.Motivo });
            }
            metodoPago = mpTimbrado.Metodo;
            formaPago = mpTimbrado.Forma;

            // Líneas seleccionadas para devolver, con valores en positivo y claves SAT por omisión.
            var seleccionados = (detalleSeleccionado ?? Array.Empty<NotaCreditoDetalleInput>())
                .Where(x => x != null && x.CantidadDevolver > 0)
                .Select(x => new NotaCreditoDetalleInput
                {
                    IdArticulo = x.IdArticulo,
                    ClaveProdServ = string.IsNullOrWhiteSpace(x.ClaveProdServ) ? "01010101" : x.ClaveProdServ,
                    ClaveUnidad = string.IsNullOrWhiteSpace(x.ClaveUnidad) ? "H87" : x.ClaveUnidad,
                    Descripcion = string.IsNullOrWhiteSpace(x.Descripcion) ? "Concepto" : x.Descripcion,
                    CantidadDevolver = Math.Abs(x.CantidadDevolver),
                    ValorUnitario = Math.Abs(x.ValorUnitario),
                    DescuentoUnitario = Math.Abs(x.DescuentoUnitario),
                    IvaUnitario = Math.Abs(x.IvaUnitario),
                    TotalUnitario = Math.Abs(x.TotalUnitario)
                })
                .ToList();

            // Nota de crédito por monto (sin líneas seleccionadas).
            bool creditoPorMonto = seleccionados.Count == 0 && montoManual != null && Math.Abs(montoManual.Monto) > 0m;

            // The header is rebuilt from the selected lines using the same per-line rounding that
            // the detail insert uses further down. This keeps the header equal to the sum of its
            // lines. Example: 3 × 10.005 = 30.015 rounds to 30.02, and 3 × 0.50 = 1.50, so the
            // subtotal is -28.52.
            if (seleccionados.Count > 0)
            {
                decimal subtotalSel = seleccionados.Sum(d =>
                    (Math.Round(d.CantidadDevolver * d.ValorUnitario, 2, MidpointRounding.AwayFromZero) -
                     Math.Round(d.CantidadDevolver * d.DescuentoUnitario, 2, MidpointRounding.AwayFromZero)));
                decimal ivaSel = seleccionados.Sum(d => Math.Round(d.CantidadDevolver * d.IvaUnitario, 2, MidpointRounding.AwayFromZero));
                decimal totalSel = seleccionados.Sum(d => Math.Round(d.CantidadDevolver * d.TotalUnitario, 2, MidpointRounding.AwayFromZero));

                // El encabezado se recalcula con las líneas seleccionadas.
                subtotal = -Math.Abs(subtotalSel);
                iva = -Math.Abs(ivaSel);
                total = -Math.Abs(totalSel);
            }
            else if (creditoPorMonto)
            {
                // The tax profile of the manual amount must be accepted before it is split into
                // base and VAT. Otherwise its Motivo is returned and nothing is written.
                if (!montoManual.Impuestos.Puede)
                {
                    return Task.FromResult(new CfdiOperacionResult { Exitoso = false, Error = montoManual.Impuestos.Motivo });
                }

                var d = NotaCreditoImporte.Desglosar(montoManual.Monto, montoManual.MontoIncluyeIva, montoManual.Impuestos);
                subtotal = -d.Base;
                iva = -d.Iva;
                total = subtotal + iva;
            }

            // A credit note must relate to a stamped origin. A blank UUID, including NULL mapped
            // to '' by the query, stops the process before any write.
            if (string.IsNullOrWhiteSpace(uuidOrigen))
            {
                return Task.FromResult(new CfdiOperacionResult
                {
                    Exitoso = false,
                    Error = "Regla SAT: la nota de crédito debe relacionarse con un CFDI timbrado (UUID origen)."
                });
            }

            // Serie de la nota de crédito según la tienda actual.
            string serieNc = FolioService.ResolverSerieDocumentoTienda(Program.IdTienda, "NC");

            // Every write from here on shares trx, so a failure at any point undoes the header,
            // detail, relation, inventory and customer movement together.
            trx = cn.BeginTransaction();

            // Tope acumulado de notas de crédito contra la factura origen; si no procede, se cancela.
            IxriZo.Core.Fiscal.NotaCreditoTope.Veredicto justificacionTope = RevisarTopeNotaCredito(cn, trx, idFacturaOrigen, total);
            // The check receives the note's negative total along with the origin id. When it
            // refuses, trx is rolled back and set to null so that catch and finally do not touch
            // it again.
            if (!justificacionTope.Procede)
            {
                trx.Rollback();
                trx = null;
                return Task.FromResult(new CfdiOperacionResult
                {
                    Exitoso = false,
                    Error = justificacionTope.Motivo
                });
            }

            // The folio is requested on the same connection and transaction as the insert that
            // uses it.
            int folioNC = new FolioService().GenerarFolioFacturaSerieEnTx(cn, trx, serieNc, true);

            const string TIPO_NOTA_CREDITO = "E";

            // The column and value lists are matched by position. Every optional column must be
            // added to both lists in the same step, and it needs a matching parameter below.
            // Estatus starts as 'Pendiente Timbrado' and UUID as NULL until stamping.
            var columnasInsert = new List<string> { "Serie", "Folio", "Fecha", "IdCliente", "Subtotal", "IVA", "Total", "FormaPago", "MetodoPago", "UsoCFDI", "Estatus", "UUID" };
            var valoresInsert = new List<string> { "@SerieNc", "@Folio", "@Fecha", "@IdCliente", "@Subtotal", "@IVA", "@Total", "@FormaPago", "@MetodoPago", "@UsoCFDI", "'Pendiente Timbrado'", "NULL" };
            if (tieneIdVenta) { columnasInsert.Add("IdVenta"); valoresInsert.Add("@IdVenta"); }
            if (tieneLugarExpedicion) { columnasInsert.Add("LugarExpedicion"); valoresInsert.Add("@LugarExpedicion"); }
            if (tieneMoneda) { columnasInsert.Add("Moneda"); valoresInsert.Add("@Moneda"); }
            if (tieneTipoCambio) { columnasInsert.Add("TipoCambio"); valoresInsert.Add("@TipoCambio"); }
            if (ExisteColumna("Facturas", "TipoComprobante", trx))
            {
                columnasInsert.Add("TipoComprobante");
                // The type is embedded as a literal from the constant, not as a parameter, which
                // is why no parameter is added for it.
                valoresInsert.Add("'" + TIPO_NOTA_CREDITO + "'");
            }

            // SCOPE_IDENTITY returns the identity produced by this INSERT in the same batch and
            // scope; the result becomes the note's IdFactura.
            using var cmdNc = new SqlCommand($@"
INSERT INTO Facturas
({string.Join(", ", columnasInsert)})
VALUES
({string.Join(", ", valoresInsert)});
SELECT CAST(SCOPE_IDENTITY() AS INT);", cn, trx);

            cmdNc.Parameters.AddWithValue("@SerieNc", serieNc);
            cmdNc.Parameters.AddWithValue("@Folio", folioNC);
            cmdNc.Parameters.AddWithValue("@Fecha", IxriZo.Configuracion.HorarioSistema.Ahora());
            cmdNc.Parameters.AddWithValue("@IdCliente", idCliente);
            cmdNc.Parameters.AddWithValue("@Subtotal", subtotal);
            cmdNc.Parameters.AddWithValue("@IVA", iva);
            cmdNc.Parameters.AddWithValue("@Total", total);
            if (tieneIdVenta)
            {
                // A missing origin sale is read as 0 and stored as NULL instead of zero.
                cmdNc.Parameters.AddWithValue("@IdVenta", idVentaOrigen > 0 ? idVentaOrigen : (object)DBNull.Value);
            }
            cmdNc.Parameters.AddWithValue("@FormaPago", formaPago);
            cmdNc.Parameters.AddWithValue("@MetodoPago", metodoPago);
            cmdNc.Parameters.AddWithValue("@UsoCFDI", usoCfdi);
            if (tieneLugarExpedicion) cmdNc.Parameters.AddWithValue("@LugarExpedicion", lugarExpedicion);
            if (tieneMoneda) cmdNc.Parameters.AddWithValue("@Moneda", moneda);
            if (tieneTipoCambio) cmdNc.Parameters.AddWithValue("@TipoCambio", tipoCambio);

            int nuevaIdFactura = Convert.ToInt32(cmdNc.ExecuteScalar());
            // The regime is copied from the origin invoice in a separate UPDATE after the insert.
            if (tieneRegimen && ExisteColumna("Facturas", "RegimenFiscal", trx))
            {
                using var cmdUpdRegimen = new SqlCommand("UPDATE Facturas SET RegimenFiscal = @RegimenFiscal WHERE IdFactura = @IdFactura", cn, trx);
                cmdUpdRegimen.Parameters.AddWithValue("@RegimenFiscal", regimenFiscalOrigen);
                cmdUpdRegimen.Parameters.AddWithValue("@IdFactura", nuevaIdFactura);
                cmdUpdRegimen.ExecuteNonQuery();
            }

            // The reason is stored trimmed, and only when it is not blank and the column exists.
            if (!string.IsNullOrWhiteSpace(motivo) && ExisteColumna("Facturas", "Observaciones", trx))
            {
                using var cmdMotivo = new SqlCommand("UPDATE Facturas SET Observaciones = @Observaciones WHERE IdFactura = @IdFactura", cn, trx);
                cmdMotivo.Parameters.AddWithValue("@Observaciones", motivo.Trim());
                cmdMotivo.Parameters.AddWithValue("@IdFactura", nuevaIdFactura);
                cmdMotivo.ExecuteNonQuery();
            }

            // Pendiente de timbrado hasta registrar UUID final
            if (ExisteColumna("Facturas", "EstatusSAT", trx))
            {
                using var cmdSat = new SqlCommand("UPDATE Facturas SET EstatusSAT = 'Pendiente' WHERE IdFactura = @IdFactura", cn, trx);
                cmdSat.Parameters.AddWithValue("@IdFactura", nuevaIdFactura);
                cmdSat.ExecuteNonQuery();
            }

            // Detalle en negativo: sin selección ni monto se copia el de la factura origen;
            // por monto, un solo concepto; con selección, una línea por artículo seleccionado.
            if (seleccionados.Count == 0 && !creditoPorMonto)
            {
                // Each optional detail column that exists is added in brackets. The same list is
                // used for both the INSERT columns and the SELECT columns, so values copy column
                // for column.
                List<string> columnasExtraDetalle = new();
                foreach (string colExtra in new[] { "IdArticulo", "NoIdentificacion", "ObjetoImp", "TasaTrasladoIva", "TasaTrasladoIeps", "IepsTipoFactor", "IepsCuota", "TasaRetencionIsr", "TasaRetencionIva", "Exento" })
                {
                    if (ExisteColumna("FacturasDetalle", colExtra, trx))
                    {
                        columnasExtraDetalle.Add("[" + colExtra + "]");
                    }
                }
                string colsSelectExtra = columnasExtraDetalle.Count > 0 ? ", " + string.Join(", ", columnasExtraDetalle) : string.Empty;
                // Quantity, Importe, IVA and Total are negated. ValorUnitario and Descuento are
                // copied unchanged, so they keep the origin's sign.
                using var cmdCopyDetalle = new SqlCommand($@"
INSERT INTO FacturasDetalle
(IdFactura, ClaveProdServ, ClaveUnidad, Descripcion, Cantidad, ValorUnitario, Descuento, Importe, IVA, Total{colsSelectExtra})
SELECT @IdFacturaDestino, ClaveProdServ, ClaveUnidad, Descripcion,
       (Cantidad * -1), ValorUnitario, Descuento,
       (Importe * -1), (IVA * -1), (Total * -1){colsSelectExtra}
FROM FacturasDetalle
WHERE IdFactura = @IdFacturaOrigen", cn, trx);
                cmdCopyDetalle.Parameters.AddWithValue("@IdFacturaDestino", nuevaIdFactura);
                cmdCopyDetalle.Parameters.AddWithValue("@IdFacturaOrigen", idFacturaOrigen);
                cmdCopyDetalle.ExecuteNonQuery();
            }
            else if (creditoPorMonto)
            {
                // Un concepto genérico por el importe acreditado, en negativo como el encabezado.
                bool ttTieneObjetoImp = ExisteColumna("FacturasDetalle", "ObjetoImp", trx);
                bool ttTieneTasaIva = ExisteColumna("FacturasDetalle", "TasaTrasladoIva", trx);
                bool ttTieneExento = ExisteColumna("FacturasDetalle", "Exento", trx);

                string colsBase = "IdFactura, ClaveProdServ, ClaveUnidad, Descripcion, Cantidad, ValorUnitario, Descuento, Importe, IVA, Total";
                string valsBase = "@IdFactura, @ClaveProdServ, @ClaveUnidad, @Descripcion, @Cantidad, @ValorUnitario, 0, @Importe, @IVA, @Total";
                if (ttTieneObjetoImp) { colsBase += ", ObjetoImp"; valsBase += ", @ObjetoImp"; }
                if (ttTieneTasaIva) { colsBase += ", TasaTrasladoIva"; valsBase += ", @TasaTrasladoIva"; }
                if (ttTieneExento) { colsBase += ", Exento"; valsBase += ", @Exento"; }

                var desgloseConcepto = NotaCreditoImporte.Desglosar(montoManual.Monto, montoManual.MontoIncluyeIva, montoManual.Impuestos);
                decimal montoConcepto = -desgloseConcepto.Base;
                decimal traslado = -desgloseConcepto.Iva;
                decimal totalConcepto = montoConcepto + traslado;

                using var cmdCreditoMonto = new SqlCommand(
                    $"INSERT INTO FacturasDetalle ({colsBase}) VALUES ({valsBase})", cn, trx);
                cmdCreditoMonto.Parameters.AddWithValue("@IdFactura", nuevaIdFactura);
                cmdCreditoMonto.Parameters.AddWithValue("@ClaveProdServ", string.IsNullOrWhiteSpace(montoManual.ClaveProdServ) ? "84111506" : montoManual.ClaveProdServ);
                cmdCreditoMonto.Parameters.AddWithValue("@ClaveUnidad", string.IsNullOrWhiteSpace(montoManual.ClaveUnidad) ? "ACT" : montoManual.ClaveUnidad);
                cmdCreditoMonto.Parameters.AddWithValue("@Descripcion", string.IsNullOrWhiteSpace(motivo) ? "Nota de crédito" : motivo.Trim());
                // The concept has quantity -1 and a positive unit value, which gives a negative
                // Importe equal to the negative base.
                cmdCreditoMonto.Parameters.AddWithValue("@Cantidad", -1m);
                cmdCreditoMonto.Parameters.AddWithValue("@ValorUnitario", Math.Abs(montoConcepto));
                cmdCreditoMonto.Parameters.AddWithValue("@Importe", montoConcepto);
                cmdCreditoMonto.Parameters.AddWithValue("@IVA", traslado);
                cmdCreditoMonto.Parameters.AddWithValue("@Total", totalConcepto);
                if (ttTieneObjetoImp) cmdCreditoMonto.Parameters.AddWithValue("@ObjetoImp", montoManual.Impuestos.ObjetoImp);
                // The VAT rate is written only when the tax profile carries a rate; otherwise the
                // column gets NULL.
                if (ttTieneTasaIva) cmdCreditoMonto.Parameters.AddWithValue("@TasaTrasladoIva", montoManual.Impuestos.LlevaTasa ? (object)montoManual.Impuestos.TasaIva!.Value : DBNull.Value);
                // Exento is true only when the object-of-tax code is "02" and the profile is
                // marked exempt.
                if (ttTieneExento) cmdCreditoMonto.Parameters.AddWithValue("@Exento", montoManual.Impuestos.ObjetoImp == "02" && montoManual.Impuestos.Exento);
                cmdCreditoMonto.ExecuteNonQuery();
            }
            else
            {
                foreach (var det in seleccionados)
                {
                    decimal cantidadNc = -Math.Abs(det.CantidadDevolver);
                    decimal descTotalLinea = Math.Round(det.CantidadDevolver * det.DescuentoUnitario, 2, MidpointRounding.AwayFromZero);
                    decimal importeLinea = -(Math.Round(det.CantidadDevolver * det.ValorUnitario, 2, MidpointRounding.AwayFromZero) - descTotalLinea);
                    decimal ivaLinea = -Math.Round(det.CantidadDevolver * det.IvaUnitario, 2, MidpointRounding.AwayFromZero);
                    decimal totalLinea = -Math.Round(det.CantidadDevolver * det.TotalUnitario, 2, MidpointRounding.AwayFromZero);

                    // Only the base detail columns are filled here. Optional tax columns keep
                    // their database defaults for lines that were selected.
                    using var cmdDetNc = new SqlCommand(@"
INSERT INTO FacturasDetalle
(IdFactura, ClaveProdServ, ClaveUnidad, Descripcion, Cantidad, ValorUnitario, Descuento, Importe, IVA, Total)
VALUES
(@IdFactura, @ClaveProdServ, @ClaveUnidad, @Descripcion, @Cantidad, @ValorUnitario, @Descuento, @Importe, @IVA, @Total)", cn, trx);
                    cmdDetNc.Parameters.AddWithValue("@IdFactura", nuevaIdFactura);
                    cmdDetNc.Parameters.AddWithValue("@ClaveProdServ", det.ClaveProdServ);
                    cmdDetNc.Parameters.AddWithValue("@ClaveUnidad", det.ClaveUnidad);
                    cmdDetNc.Parameters.AddWithValue("@Descripcion", det.Descripcion);
                    cmdDetNc.Parameters.AddWithValue("@Cantidad", cantidadNc);
                    cmdDetNc.Parameters.AddWithValue("@ValorUnitario", det.ValorUnitario);
                    cmdDetNc.Parameters.AddWithValue("@Descuento", descTotalLinea);
                    cmdDetNc.Parameters.AddWithValue("@Importe", importeLinea);
                    cmdDetNc.Parameters.AddWithValue("@IVA", ivaLinea);
                    cmdDetNc.Parameters.AddWithValue("@Total", totalLinea);
                    cmdDetNc.ExecuteNonQuery();
                }
            }

            // Tabla relacional
            using var cmdRelacion = new SqlCommand(@"
INSERT INTO RelacionCFDI (IdFacturaOrigen, IdFacturaRelacionada, UUIDOrigen, UUIDRelacionado, TipoRelacion, RetencionRESICO)
VALUES (@IdFacturaOrigen, @IdFacturaRelacionada, @UUIDOrigen, NULL, '01', @RetencionRESICO)", cn, trx);
            cmdRelacion.Parameters.AddWithValue("@IdFacturaOrigen", idFacturaOrigen);
            cmdRelacion.Parameters.AddWithValue("@IdFacturaRelacionada", nuevaIdFactura);
            cmdRelacion.Parameters.AddWithValue("@UUIDOrigen", uuidOrigen);
            cmdRelacion.Parameters.AddWithValue("@RetencionRESICO", retencionResico);
            cmdRelacion.ExecuteNonQuery();

            // Regresar artículos al inventario si se pidió y la nota no es por monto.
            if (regresarArticulosInventario && !creditoPorMonto)
            {
                // In full-copy mode seleccionados is empty, so the helper gets only the origin
                // invoice and sale ids to work from. It runs inside trx.
                RegresarArticulosInventario(idFacturaOrigen, nuevaIdFactura, idVentaOrigen, motivo, seleccionados, trx);
            }

            // Se descuenta primero lo que corresponde a devoluciones; solo el remanente se abona al cliente.
            decimal montoAbono = Math.Abs(total);
            if (registrarAbono && idCliente > 0 && montoAbono > 0m)
            {
                montoAbono = AbonoNotaTrasDevoluciones(cn, trx, idVentaOrigen, idFacturaOrigen, nuevaIdFactura, montoAbono, out string avisoAbono);
                if (!string.IsNullOrEmpty(avisoAbono)) AppLogger.Info($"[CfdiService] NC {nuevaIdFactura}: {avisoAbono}");
            }

            // Checked again because the remaining amount returned above can be zero, in which case
            // no customer movement is recorded.
            if (registrarAbono && idCliente > 0 && montoAbono > 0m)
            {
                IxriZo.Clientes.MovimientosClientesService.RegistrarMovimiento(
                    idCliente,
                    concepto: "NotaCredito",
                    monto: montoAbono,
                    idVenta: idVentaOrigen > 0 ? idVentaOrigen : (int?)null,
                    referencia: $"NC-{folioNC}",
                    observaciones: $"Abono por nota de crédito #{nuevaIdFactura} (factura {idFacturaOrigen})",
                    idUsuario: Program.UsuarioActual?.IdUsuario,
                    trx: trx);
            }

            // Commit is the only path that makes the note persistent; every earlier return either
            // wrote nothing or rolled back.
            trx.Commit();
            return Task.FromResult(new CfdiOperacionResult
            {
                Exitoso = true,
                IdGenerado = nuevaIdFactura,
                Mensaje = "Nota de crédito generada y relacionada."
            });
        }
        catch (Exception ex)
        {
            // Errors from the rollback are swallowed so that the original exception message is the
            // one reported.
            try { trx?.Rollback(); } catch { }
            return Task.FromResult(new CfdiOperacionResult
            {
                Exitoso = false,
                Error = ex.Message
            });
        }
        finally
        {
            trx?.Dispose();
            cn?.Dispose();
        }
    }

    /// <summary>
    /// Runs on its own connection outside any transaction. The COL_LENGTH guard turns it into a
    /// no-op on schemas that have no EstatusSAT column.
    /// </summary>
    private static void ActualizarEstatusSat(int idFactura, string estatus)
    {
        using var cn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.Facturas','EstatusSAT') IS NOT NULL
    UPDATE Facturas SET EstatusSAT = @EstatusSAT WHERE IdFactura = @IdFactura", cn);
        cmd.Parameters.AddWithValue("@EstatusSAT", estatus);
        cmd.Parameters.AddWithValue("@IdFactura", idFactura);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A blank UUID is ignored. The update touches only relation rows whose UUIDRelacionado is
    /// still NULL or empty, so a UUID already recorded is never overwritten. If the RelacionCFDI
    /// table is missing, nothing happens.
    /// </summary>
    private static void SincronizarRelacionUuidRelacionado(int idFacturaRelacionada, string uuidRelacionado)
    {
        if (string.IsNullOrWhiteSpace(uuidRelacionado))
        {
            return;
        }

        using var cn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.RelacionCFDI','U') IS NOT NULL
BEGIN
    UPDATE dbo.RelacionCFDI
    SET UUIDRelacionado = @UUIDRelacionado
    WHERE IdFacturaRelacionada = @IdFacturaRelacionada
      AND ISNULL(UUIDRelacionado,'') = ''
END", cn);
        cmd.Parameters.AddWithValue("@UUIDRelacionado", uuidRelacionado);
        cmd.Parameters.AddWithValue("@IdFacturaRelacionada", idFacturaRelacionada);
        cmd.ExecuteNonQuery();
    }

    private static void AsegurarEsquemaComplementos()
    {
        DatabaseSetup.AsegurarCamposCFDI40();
    }

    /// <summary>
    /// Treats a value as stamped only when it parses as a GUID and does not carry the "PEND-"
    /// prefix. For example, "PEND-123" is false, and a well-formed GUID string is true.
    /// </summary>
    private static bool EsUuidTimbrado(string uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return false;
        string limpio = uuid.Trim();
        if (limpio.StartsWith("PEND-", StringComparison.OrdinalIgnoreCase)) return false;
        return Guid.TryParse(limpio, out _);
    }

    /// <summary>
    /// Matches any status that starts with "Pendiente", ignoring case, such as the 'Pendiente
    /// Timbrado' written by GenerarNotaCredito.
    /// </summary>
    private static bool EsEstatusPendienteTimbrado(string estatus)
        => !string.IsNullOrWhiteSpace(estatus) && estatus.Trim().StartsWith("Pendiente", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs on the transaction's own connection and enlists in it, because SqlClient requires
    /// commands on a connection with an active transaction to be part of it. Table names are always
    /// looked up under the dbo schema.
    /// </summary>
    private static bool ExisteColumna(string tabla, string columna, SqlTransaction trx)
    {
        using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@Tabla, @Columna) IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
        cmd.Parameters.AddWithValue("@Tabla", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@Columna", columna);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// Opens and closes its own connection for every call, so it cannot be used while a transaction
    /// is pending on another connection's objects. For example, ExisteColumna("Facturas","Moneda")
    /// checks dbo.Facturas.
    /// </summary>
    private static bool ExisteColumna(string tabla, string columna)
    {
        using var cn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@Tabla, @Columna) IS NULL THEN 0 ELSE 1 END", cn);
        cmd.Parameters.AddWithValue("@Tabla", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@Columna", columna);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }
}
