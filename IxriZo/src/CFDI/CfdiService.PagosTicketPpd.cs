/*
 * Turns the payments recorded for a sale into pending payment-complement rows for a stamped PPD
 * invoice. It reads the invoice's UUID and payment method, checks which columns exist in Pagos,
 * FormasPago and PagosCFDI, and builds SQL to match. It then loads the qualifying payments in date
 * order and inserts each one in its own transaction with a newly generated folio and series. A
 * payment already present with the same invoice, date to the second, two-decimal amount and
 * payment form is skipped, so repeated calls add nothing twice. The two GenerarNotaCredito
 * overloads forward to the full overload with defaults.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using IxriZo.Configuracion;
using IxriZo.Servicios;
using Microsoft.Data.SqlClient;

namespace IxriZo.CFDI;

internal sealed partial class CfdiService
{
    /// <summary>
    /// Everything runs synchronously, and the result is wrapped in a completed Task. Failures come
    /// back inside the result instead of being thrown.
    /// </summary>
    public Task<CfdiOperacionResult> RegistrarPagosTicketParaComplementoPpd(int idFactura, int idVenta)
    {
        try
        {
            // This runs before the id checks, so even a call with invalid ids prepares the schema.
            AsegurarEsquemaComplementos();
            if (idFactura <= 0 || idVenta <= 0)
            {
                return Task.FromResult(new CfdiOperacionResult
                {
                    Exitoso = false,
                    Error = "Factura o venta inválida."
                });
            }

            using var cn = Helpers.SqlConnectionFactory.OpenNew();
            using var metaCmd = new SqlCommand(
                "SELECT ISNULL(UUID,''), UPPER(ISNULL(MetodoPago,'')) FROM Facturas WHERE IdFactura = @id", cn);
            metaCmd.Parameters.AddWithValue("@id", idFactura);
            using var metaReader = metaCmd.ExecuteReader();
            if (!metaReader.Read())
            {
                return Task.FromResult(new CfdiOperacionResult { Exitoso = false, Error = "No existe la factura indicada." });
            }

            var uuidOrigen = metaReader.GetString(0).Trim();
            var metodoPagoOrigen = metaReader.GetString(1).Trim();
            // The reader is closed before any other command uses this connection, because an open
            // reader blocks further commands unless multiple active result sets are enabled.
            metaReader.Close();

            if (string.IsNullOrWhiteSpace(uuidOrigen))
            {
                return Task.FromResult(new CfdiOperacionResult
                {
                    Exitoso = false,
                    Error = "La factura debe estar timbrada para registrar complementos."
                });
            }
            // A non-PPD invoice counts as a success with nothing registered, so callers can call
            // this for every invoice.
            if (!string.Equals(metodoPagoOrigen, "PPD", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(new CfdiOperacionResult
                {
                    Exitoso = true,
                    Mensaje = "La factura no es PPD. No se registraron complementos."
                });
            }

            // Monto is preferred over Importe. The chosen name is interpolated into the SQL, but
            // it can only be one of these two literals.
            var columnaMonto = ExisteColumna("Pagos", "Monto") ? "Monto" : ExisteColumna("Pagos", "Importe") ? "Importe" : null;
            if (string.IsNullOrWhiteSpace(columnaMonto))
            {
                return Task.FromResult(new CfdiOperacionResult { Exitoso = false, Error = "No existe columna de monto en Pagos." });
            }

            var tieneTipoPago = ExisteColumna("Pagos", "Tipo");
            var tieneFormaPagoId = ExisteColumna("Pagos", "IdFormaPago");
            var tieneFormasPagoSat = ExisteColumna("FormasPago", "c_FormaPago");
            // There are three cases: use the catalog code from FormasPago when it exists,
            // otherwise map IdFormaPago through the fixed CASE, and without IdFormaPago always use
            // '03'.
            var formaPagoSatExpr = tieneFormaPagoId
                ? tieneFormasPagoSat
                    ? "ISNULL(NULLIF(fp.[c_FormaPago], ''), '03')"
                    : "CASE ISNULL(p.[IdFormaPago], 0) WHEN 1 THEN '01' WHEN 2 THEN '04' WHEN 3 THEN '28' WHEN 4 THEN '03' ELSE '03' END"
                : "'03'";
            // A null Tipo is treated as 'Pago', so rows that were never typed are still included.
            var filtroTipo = tieneTipoPago ? " AND ISNULL(p.[Tipo], 'Pago') = 'Pago'" : string.Empty;
            var joinFormaPago = tieneFormaPagoId ? " LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago " : string.Empty;

            var sqlPagos = $@"
SELECT
    p.[Fecha] AS FechaPago,
    CONVERT(DECIMAL(18,2), ISNULL(p.[{columnaMonto}], 0)) AS Monto,
    {formaPagoSatExpr} AS FormaPagoSat
FROM dbo.Pagos p
{joinFormaPago}
WHERE p.IdVenta = @IdVenta
  AND ISNULL(p.[{columnaMonto}], 0) > 0
  {filtroTipo}
ORDER BY p.[Fecha], p.[IdPago]";

            DataTable tabla = new DataTable();
            using (var cmd = new SqlCommand(sqlPagos, cn))
            {
                cmd.Parameters.AddWithValue("@IdVenta", idVenta);
                new SqlDataAdapter(cmd).Fill(tabla);
            }

            int registrados = 0;
            foreach (DataRow row in tabla.Rows)
            {
                // A missing date falls back to the current system time.
                var fecha = row["FechaPago"] == DBNull.Value ? HorarioSistema.Ahora() : Convert.ToDateTime(row["FechaPago"]);
                var monto = row["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Monto"]);
                var formaSat = (row["FormaPagoSat"]?.ToString() ?? "03").Trim();
                if (string.IsNullOrWhiteSpace(formaSat))
                {
                    formaSat = "03";
                }

                // The SQL already drops non-positive amounts. This guard also skips rows whose
                // amount converted to zero.
                if (monto <= 0m)
                {
                    continue;
                }

                // The series and the column checks are the same for every row.
                var serieComplemento = FolioService.ResolverSerieDocumentoTienda(Program.IdTienda, "P");
                var tieneColumnaFolioComplemento = ExisteColumna("PagosCFDI", "Folio");
                var tieneColumnaMonedaComplemento = ExisteColumna("PagosCFDI", "Moneda");
                // The query returns the new PagosCFDI identity, or 0 when a matching row already
                // exists.
                var sqlInsert = @"
IF NOT EXISTS (
    SELECT 1
    FROM dbo.PagosCFDI
    WHERE IdFactura = @IdFactura
      AND CONVERT(datetime2(0), FechaPago) = CONVERT(datetime2(0), @FechaPago)
      AND CONVERT(decimal(18,2), Monto) = CONVERT(decimal(18,2), @Monto)
      AND ISNULL(FormaPago, '') = @FormaPago
)
BEGIN
    INSERT INTO dbo.PagosCFDI (Folio, IdFactura, UUIDFactura, FechaPago, Monto, Moneda, FormaPago, RetencionRESICO, Estatus)
    VALUES (@Folio, @IdFactura, @UUIDFactura, @FechaPago, @Monto, 'MXN', @FormaPago, 0, 'Pendiente Timbrado');
    SELECT CAST(SCOPE_IDENTITY() AS INT);
END
ELSE
    SELECT 0;";
                // "@Folio, " has to be removed first. Otherwise "Folio, " would match inside
                // "@Folio, @IdFactura" and leave a stray "@IdFactura" token with an extra @.
                if (!tieneColumnaFolioComplemento)
                {
                    sqlInsert = sqlInsert
                        .Replace("@Folio, ", string.Empty)
                        .Replace("Folio, ", string.Empty);
                }
                // The column and its 'MXN' value are removed together, so the column list and the
                // VALUES list stay the same length.
                if (!tieneColumnaMonedaComplemento)
                {
                    sqlInsert = sqlInsert
                        .Replace("Moneda, ", string.Empty)
                        .Replace("'MXN', ", string.Empty);
                }

                using (var tx = cn.BeginTransaction())
                {
                    // The folio is generated inside the same transaction, so the rollback taken
                    // for a duplicate also covers it.
                    var folioComplemento = new FolioService().GenerarFolioPagoSerieEnTx(cn, tx, serieComplemento);
                    using var cmd = new SqlCommand(sqlInsert, cn, tx);
                    cmd.Parameters.AddWithValue("@IdFactura", idFactura);
                    cmd.Parameters.AddWithValue("@UUIDFactura", uuidOrigen);
                    cmd.Parameters.AddWithValue("@FechaPago", fecha);
                    cmd.Parameters.AddWithValue("@Monto", monto);
                    cmd.Parameters.AddWithValue("@FormaPago", formaSat);
                    if (tieneColumnaFolioComplemento)
                    {
                        cmd.Parameters.AddWithValue("@Folio", folioComplemento);
                    }
                    // A result of 0 means a duplicate was detected.
                    var inserted = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                    if (inserted > 0)
                    {
                        // The series is written to the new row before the commit, so the row and
                        // its series are saved together or not at all.
                        EstablecerSeriePago(cn, tx, inserted, serieComplemento);
                        tx.Commit();
                        registrados++;
                    }
                    else
                    {
                        tx.Rollback();
                    }
                }
            }

            if (registrados > 0)
            {
                // The SAT status changes only when this call added at least one new complement.
                ActualizarEstatusSat(idFactura, "PagoEnParcialidades");
            }

            return Task.FromResult(new CfdiOperacionResult
            {
                Exitoso = true,
                Mensaje = registrados > 0
                    ? $"Se registraron {registrados} complemento(s) con pagos del ticket."
                    : "No hubo pagos nuevos del ticket para registrar como complemento."
            });
        }
        catch (Exception ex)
        {
            // If an exception leaves the transaction uncommitted, disposing it rolls it back. Rows
            // committed earlier in the loop stay saved.
            return Task.FromResult(new CfdiOperacionResult { Exitoso = false, Error = ex.Message });
        }
    }

    /// <summary>
    /// This overload never returns items to inventory.
    /// </summary>
    public Task<CfdiOperacionResult> GenerarNotaCredito(int idFacturaOrigen, string motivo, decimal retencionResico = 0m)
        => GenerarNotaCredito(idFacturaOrigen, motivo, retencionResico, false);

    /// <summary>
    /// No detail selection, manual amount or extras are passed, so the full overload works from the
    /// whole original invoice.
    /// </summary>
    public Task<CfdiOperacionResult> GenerarNotaCredito(
        int idFacturaOrigen,
        string motivo,
        decimal retencionResico,
        bool regresarArticulosInventario) =>
        GenerarNotaCredito(
            idFacturaOrigen,
            motivo,
            retencionResico,
            regresarArticulosInventario,
            detalleSeleccionado: null,
            montoManual: null,
            extras: null);
}
