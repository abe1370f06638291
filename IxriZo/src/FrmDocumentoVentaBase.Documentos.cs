/*
 * Loads a saved quotation into the sale being edited and persists quotation, payment and origin
 * data inside an open SqlTransaction. CargarCotizacionEnVenta drives the load:
 * ObtenerDetalleCotizacionParaVenta finds the detail rows, each row is copied into dtDetalle, and
 * then the header, the price level, a recalculation and the expiry check run in that order.
 * Loading sets _documentoOrigenId and _tipoDocumentoOrigen. AplicarOrigenDocumento later writes
 * them onto the saved document, and LimpiarOrigenDocumento clears them. Most save helpers check
 * that an optional column exists before writing, and log failures instead of throwing, so older
 * database layouts still work.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using System.Drawing.Printing;
using System.Runtime.Versioning;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views;
using DevExpress.XtraGrid.Views.BandedGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraReports.UI;
using System.Globalization;
using System.Text;
using DevExpress.XtraEditors.Controls;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Recargas;
using IxriZo.Servicios;
using IxriZo.Ventas;
using IxriZo.Cajas;
using DevExpress.Utils;

namespace IxriZo
{
    /// <summary>
    /// Cotizaciones y origen de documentos: cargar una cotización en la venta en
    /// curso, guardar sus datos y enlazar pagos y documentos con su origen.
    /// </summary>
    public partial class FrmDocumentoVentaBase
    {
        /// <summary>
        /// Writes the requested (pending) and the granted general discount percentages as two
        /// separate updates. Each update is skipped on the server through COL_LENGTH when its
        /// column is absent. On load, CargarEncabezadoCotizacionEnVenta reads back only the granted
        /// value.
        /// </summary>
        private static void GuardarDescuentoGeneralEnCotizacion(
            SqlTransaction trx, int idCotizacion, decimal pctPendiente, decimal pctOtorgado)
        {
            try
            {
                using var cmd = new SqlCommand(
                    @"IF COL_LENGTH('dbo.Cotizaciones','DescuentoGeneralPct') IS NOT NULL
                      UPDATE dbo.Cotizaciones SET DescuentoGeneralPct = @Pct WHERE IdCotizacion = @Id",
                    trx.Connection, trx);
                cmd.Parameters.AddWithValue("@Pct", pctPendiente);
                cmd.Parameters.AddWithValue("@Id", idCotizacion);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message);
            }

            // This has its own try so that a failure writing the pending percentage does not
            // prevent the granted percentage from being written.
            try
            {
                using var cmd = new SqlCommand(
                    @"IF COL_LENGTH('dbo.Cotizaciones','DescuentoGeneralPctOtorgado') IS NOT NULL
                      UPDATE dbo.Cotizaciones SET DescuentoGeneralPctOtorgado = @Pct WHERE IdCotizacion = @Id",
                    trx.Connection, trx);
                cmd.Parameters.AddWithValue("@Pct", pctOtorgado);
                cmd.Parameters.AddWithValue("@Id", idCotizacion);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message);
            }
        }

        /// <summary>
        /// The table and key column names are placed in brackets inside the SQL text, while the
        /// level and id travel as parameters.
        /// </summary>
        private static void GuardarNivelPrecioDocumento(
            SqlTransaction trx, string tabla, string columnaId, int id, int? nivelForzado)
        {
            // Así el documento se vuelve a cargar al nivel de precio con que se abrió.
            try
            {
                // The column check runs on the transaction's connection. When the table has no
                // NivelPrecio column, nothing is written.
                if (!ColumnaExisteTrx(trx, tabla, "NivelPrecio")) return;
                using var cmd = new SqlCommand(
                    $"UPDATE dbo.[{tabla}] SET NivelPrecio = @Nivel WHERE [{columnaId}] = @Id",
                    trx.Connection, trx);
                // A null or non-positive level is stored as NULL. For example, nivelForzado 0
                // clears the column instead of saving 0.
                cmd.Parameters.AddWithValue("@Nivel",
                    nivelForzado.HasValue && nivelForzado.Value > 0
                        ? (object)nivelForzado.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@Id", id);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first candidate name that exists as a user table ('U'), in the fixed order
        /// shown, and throws when none exists. This differs from ObtenerDetalleCotizacionParaVenta,
        /// which chooses by which table actually holds rows.
        /// </summary>
        private string ResolverTablaDetalleCotizacion(SqlTransaction trx)
        {
            foreach (var candidata in new[] { "DetalleCotizaciones", "CotizacionesDetalle", "DetailCotizaciones" })
            {
                using var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(@tb, 'U') IS NULL THEN 0 ELSE 1 END;", trx.Connection, trx);
                cmd.Parameters.AddWithValue("@tb", "dbo." + candidata);
                if (Convert.ToInt32(cmd.ExecuteScalar()) == 1)
                    return candidata;
            }

            throw new InvalidOperationException("No existe tabla de detalle de cotizaciones.");
        }

        /// <summary>
        /// Resolves a payment method's display name and falls back to the id as text. For example,
        /// id 5 with no matching row, or any exception, yields "5".
        /// </summary>
        private string ObtenerNombreFormaPago(int idFormaPago, SqlTransaction trx = null)
        {
            try
            {
                // With a transaction, the lookup reuses its connection and transaction; without
                // one, it opens a short-lived connection of its own.
                if (trx != null)
                {
                    using var cmd = new SqlCommand(
                        "SELECT TOP 1 Nombre FROM FormasPago WHERE IdFormaPago = @IdFormaPago",
                        trx.Connection, trx);
                    cmd.Parameters.AddWithValue("@IdFormaPago", idFormaPago);
                    // ExecuteScalar gives null when there is no row, which triggers the fallback.
                    // A row whose Nombre is NULL gives DBNull, whose text is empty, so the result
                    // is an empty string rather than the id.
                    var scalar = cmd.ExecuteScalar()?.ToString();
                    return scalar ?? idFormaPago.ToString();
                }

                using var conn = SqlConnectionFactory.OpenNew("ObtenerNombreFormaPago");
                using var cmd2 = new SqlCommand(
                    "SELECT TOP 1 Nombre FROM FormasPago WHERE IdFormaPago = @IdFormaPago",
                    conn);
                cmd2.Parameters.AddWithValue("@IdFormaPago", idFormaPago);
                var scalar2 = cmd2.ExecuteScalar()?.ToString();
                return scalar2 ?? idFormaPago.ToString();
            }
            catch
            {
                return idFormaPago.ToString();
            }
        }

        /// <summary>
        /// Inserts one payment row for the sale. The first insert uses the
        /// VentaId/FormaPago-name/CajaId layout. If it throws, a second insert is tried with the
        /// IdVenta/IdFormaPago/IdCaja layout. A failure of the second attempt is only logged.
        /// </summary>
        private void RegistrarPagoVentaEnVentasPagos(
            SqlTransaction trx,
            int idVenta,
            int idFormaPago,
            decimal importe)
        {
            // The register comes from Program.IdCaja. When it has no value, NULL is stored in the
            // register column.
            int? cajaId = Program.IdCaja;
            // The name is resolved before either insert and is used only by the first layout; the
            // fallback stores the numeric id instead.
            string formaPago = ObtenerNombreFormaPago(idFormaPago, trx);

            try
            {
                using var cmd = new SqlCommand(@"
INSERT INTO VentasPagos (VentaId, FormaPago, Importe, CajaId, Fecha)
VALUES (@VentaId, @FormaPago, @Importe, @CajaId, @Fecha)",
                    trx.Connection, trx);

                cmd.Parameters.AddWithValue("@VentaId", idVenta);
                cmd.Parameters.AddWithValue("@FormaPago", formaPago);
                cmd.Parameters.AddWithValue("@Importe", importe);
                cmd.Parameters.AddWithValue("@CajaId", cajaId.HasValue ? cajaId.Value : (object)DBNull.Value);
                // The date is the server time, read through the same transaction, so the payment
                // row's time does not depend on the workstation clock.
                cmd.Parameters.AddWithValue("@Fecha", HorarioSistema.AhoraServidor(trx.Connection, trx));

                cmd.ExecuteNonQuery();
            }
            catch
            {
                try
                {
                    using var cmd = new SqlCommand(@"
INSERT INTO VentasPagos (IdVenta, IdFormaPago, Importe, IdCaja, Fecha)
VALUES (@VentaId, @IdFormaPago, @Importe, @CajaId, @Fecha)",
                        trx.Connection, trx);

                    cmd.Parameters.AddWithValue("@VentaId", idVenta);
                    cmd.Parameters.AddWithValue("@IdFormaPago", idFormaPago);
                    cmd.Parameters.AddWithValue("@Importe", importe);
                    cmd.Parameters.AddWithValue("@CajaId", cajaId.HasValue ? cajaId.Value : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@Fecha", HorarioSistema.AhoraServidor(trx.Connection, trx));

                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message); }
            }
        }

        /// <summary>
        /// After this runs, AplicarOrigenDocumento returns without writing, because both origin
        /// fields are empty.
        /// </summary>
        private void LimpiarOrigenDocumento()
        {
            _documentoOrigenId = null;
            _tipoDocumentoOrigen = null;

            SoltarVendedorDeOrigen();
        }

        /// <summary>Cerrar la cotización: ya convirtió en venta y el CRM la cuenta.</summary>
        private static void MarcarCotizacionVendida(int idCotizacion, int idVenta)
        {
            // Uses its own connection rather than a sale transaction, so the Vendida flag is
            // written independently of whether that transaction later commits. Databases without
            // the column skip the update through COL_LENGTH.
            try
            {
                using var conn = SqlConnectionFactory.OpenNew("MarcarCotizacionVendida");
                using var cmd = new SqlCommand(
                    @"IF COL_LENGTH('dbo.Cotizaciones','Vendida') IS NOT NULL
                      UPDATE dbo.Cotizaciones SET Vendida = 1 WHERE IdCotizacion = @Id", conn);
                cmd.Parameters.AddWithValue("@Id", idCotizacion);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message);
            }

            // This call sits outside the try, so the CRM is notified even when the flag update
            // failed and was only logged.
            if (CrmEncendido()) IxriZo.Crm.CrmService.TrasVenderCotizacion(idCotizacion, idVenta);
        }

        /// <summary>
        /// Writes the remembered origin onto a saved document row. It does nothing unless both
        /// origin fields are set and the table has both origin columns.
        /// </summary>
        private void AplicarOrigenDocumento(
            SqlTransaction trx,
            string tabla,
            string campoId,
            int idDocumento)
        {
            if (!_documentoOrigenId.HasValue || string.IsNullOrWhiteSpace(_tipoDocumentoOrigen))
                return;

            if (!ColumnaExiste(tabla, "DocumentoOrigenId", trx) ||
                !ColumnaExiste(tabla, "TipoDocumentoOrigen", trx))
                return;

            // The table and key names are inserted into the SQL without brackets. This method has
            // no try, so a database error reaches the caller and its transaction, unlike the
            // logging helpers above.
            using var cmd = new SqlCommand(
                $@"UPDATE {tabla}
SET DocumentoOrigenId = @OrigenId,
    TipoDocumentoOrigen = @TipoOrigen
WHERE {campoId} = @Id",
                trx.Connection,
                trx);

            cmd.Parameters.AddWithValue("@OrigenId", _documentoOrigenId.Value);
            cmd.Parameters.AddWithValue("@TipoOrigen", _tipoDocumentoOrigen);
            cmd.Parameters.AddWithValue("@Id", idDocumento);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Tags one payment of the sale with the sale itself as origin (type "VENTA"). It returns
        /// early when the origin columns are missing, or when there is neither a Monto nor an
        /// Importe column; Monto is preferred when both exist.
        /// </summary>
        private void ActualizarOrigenPago(SqlTransaction trx, int idVenta, decimal monto)
        {
            if (!ColumnaExiste("Pagos", "DocumentoOrigenId", trx) ||
                !ColumnaExiste("Pagos", "TipoDocumentoOrigen", trx))
                return;

            string columnaMonto = ColumnaExiste("Pagos", "Monto", trx)
                ? "Monto"
                : ColumnaExiste("Pagos", "Importe", trx) ? "Importe" : null;

            if (string.IsNullOrWhiteSpace(columnaMonto))
                return;

            // The payment movement type is set only when Pagos has an IdTipoMovimiento column;
            // otherwise the SET clause stays without it.
            int? idTipoMov = ColumnaExiste("Pagos", "IdTipoMovimiento", trx)
                ? (int?)TiposMovimientoCajaRepo.PagoVenta(trx.Connection, trx)
                : null;
            string setTipoMov = idTipoMov.HasValue
                ? ", p.IdTipoMovimiento = @IdTipoMov" : string.Empty;

            // The subquery picks the newest untagged payment of this sale whose amount equals
            // monto. For example, payments 101 and 102, both 100.00 and untagged: a call with 100
            // tags 102, and a second call tags 101. When nothing matches, the subquery yields NULL
            // and no row is updated. Because of ISNULL, a monto of 0 also matches payments with a
            // NULL amount.
            using var cmd = new SqlCommand(
                $@"
UPDATE p
SET p.DocumentoOrigenId = @IdVenta,
    p.TipoDocumentoOrigen = @TipoDocumento{setTipoMov}
FROM Pagos p
WHERE p.IdPago = (
    SELECT TOP (1) p2.IdPago
    FROM Pagos p2
    WHERE p2.IdVenta = @IdVenta
      AND (p2.DocumentoOrigenId IS NULL OR p2.DocumentoOrigenId = 0)
      AND p2.TipoDocumentoOrigen IS NULL
      AND ISNULL(p2.[{columnaMonto}], 0) = @Monto
    ORDER BY p2.IdPago DESC
);",
                trx.Connection,
                trx);

            cmd.Parameters.AddWithValue("@IdVenta", idVenta);
            cmd.Parameters.AddWithValue("@TipoDocumento", "VENTA");
            cmd.Parameters.AddWithValue("@Monto", monto);
            if (idTipoMov.HasValue) cmd.Parameters.AddWithValue("@IdTipoMov", idTipoMov.Value);

            cmd.ExecuteNonQuery();
        }

        private void CargarCotizacionEnVenta(int idCotizacion)
        {
            // Both this cash-limit gate and the discard authorization on the next line can stop
            // the load before anything changes.
            if (TopeEfectivoImpideVender()) return;

            if (!AutorizarDescartarTicket("Reemplazar la venta en curso por una cotización", out int? pedidoAdoptado)) return;

            OfrecerConvertirProspectoDeCotizacion(idCotizacion);

            // The detail is read before the current ticket is cleared. An empty result still
            // clears the ticket and sets the origin, which leaves a sale with no lines.
            DataTable detalle = ObtenerDetalleCotizacionParaVenta(idCotizacion);
            // The discard is recorded and the trail reset only when the ticket actually had lines.
            if (dtDetalle.Rows.Count > 0)
            {
                AnotarTicketDescartado(pedidoAdoptado);
                // Es una operación aparte: no hereda nada del rastro del ticket
                // anterior (quién pidió, cuál fue la originaria, el descuento que
                // trajera puesto).
                ReiniciarRastro();
            }
            DescartarRecargasDelTicket();
            dtDetalle.Clear();
            // These two fields are what AplicarOrigenDocumento later writes onto the saved sale.
            _documentoOrigenId = idCotizacion;
            _tipoDocumentoOrigen = "COTIZACION";
            AplicarVendedorDeOrigen(ObtenerVendedorDeCotizacion(idCotizacion), "cotización");

            // El descuento propio se guardó en la cotización: se trae tal cual.
            // El auto-aplicado no, porque el motor recalcula aparte; en versiones
            // viejas que no tenían la columna, se usa el bruto como antes.
            bool traeDescuentoPropio = detalle.Columns.Contains("DescuentoPropio")
                && detalle.Rows.Count > 0
                && detalle.Rows.Cast<DataRow>().All(r => r["DescuentoPropio"] != DBNull.Value);

            foreach (DataRow row in detalle.Rows)
            {
                DataRow newRow = dtDetalle.NewRow();

                // ArticuloId is converted without a NULL check, unlike the numeric fields below,
                // which fall back to 0.
                newRow["ArticuloId"] = Convert.ToInt32(row["ArticuloId"]);
                newRow["SKU"] = row["SKU"]?.ToString() ?? string.Empty;
                newRow["Descripcion"] = row["Descripcion"]?.ToString() ?? string.Empty;
                newRow["Cantidad"] = row["Cantidad"] == DBNull.Value ? 0 : Convert.ToDecimal(row["Cantidad"]);
                newRow["Unidad"] = row["Unidad"]?.ToString() ?? string.Empty;
                newRow["PrecioUnitario"] = row["PrecioUnitario"] == DBNull.Value ? 0 : Convert.ToDecimal(row["PrecioUnitario"]);
                newRow["Descuento"] = row["Descuento"] == DBNull.Value ? 0 : Convert.ToDecimal(row["Descuento"]);
                newRow["DescPropioLinea"] = traeDescuentoPropio && row["DescuentoPropio"] != DBNull.Value
                    ? Convert.ToDecimal(row["DescuentoPropio"])
                    : newRow["Descuento"] == DBNull.Value ? 0 : Convert.ToDecimal(newRow["Descuento"]);
                newRow["Impuesto"] = row["Impuesto"] == DBNull.Value ? 0 : Convert.ToDecimal(row["Impuesto"]);
                newRow["Total"] = row["Total"] == DBNull.Value ? 0 : Convert.ToDecimal(row["Total"]);
                // Si el precio venía fijado (negociación / OC), al recargar la
                // cotización ya no se vuelve a consultar la lista por cliente.
                newRow["PrecioManual"] = PrecioManualDe(row);
                // Base y tasa se recuperan del propio Total×Impuesto guardados
                // (exactos). Así CFDI/nota/ticket replican el importe aunque la
                // tasa del artículo haya cambiado después de cotizar.
                RecuperarRenglonGuardadoSinImpuestos(newRow);
                // Total and Impuesto are read back from newRow after
                // RecuperarRenglonGuardadoSinImpuestos has run.
                decimal totalRecibo = newRow["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(newRow["Total"]);
                decimal impRecibo = newRow["Impuesto"] == DBNull.Value ? 0m : Convert.ToDecimal(newRow["Impuesto"]);
                decimal bruto = totalRecibo - impRecibo;
                // The line rate is the tax divided by the net amount. For example, Total 116 and
                // Impuesto 16 give a net of 100 and a rate of 0.160000. A net of zero or less
                // gives a rate of 0.
                newRow["TasaIvaLinea"] = bruto > 0m ? Math.Round(impRecibo / bruto, 6) : 0m;
                // Lines carrying tax are marked "02" and lines without tax are marked "01".
                newRow["ObjetoImpuesto"] = impRecibo > 0m ? "02" : "01";
                // Every loaded line is marked as not weighed, whatever the article is.
                newRow["EsPesable"] = false;
                // Cargar una cotización de medicamento no la vuelve venta libre:
                // exige la receta igual que la venta en caja.
                EscribirRecetaEnFila(newRow,
                    RequiereRecetaAlCargar(Convert.ToInt32(row["ArticuloId"])), false, string.Empty, null);

                // La nota de renglón viaja con la partida.
                if (dtDetalle.Columns.Contains("ObservacionLinea") && row.Table.Columns.Contains("ObservacionLinea"))
                    newRow["ObservacionLinea"] = row["ObservacionLinea"];

                dtDetalle.Rows.Add(newRow);
            }

            // Capturado ANTES del recálculo.
            var descCot = DescuentoGuardadoDeLasFilas(dtDetalle);

            // The header is loaded after the lines. The flag makes it restore the granted general
            // discount only when the lines carry their own saved discount.
            CargarEncabezadoCotizacionEnVenta(idCotizacion, traeDescuentoPropio);

            // Al cargar la cotización se sigue cobrando al nivel en el que se
            // abrió, sin preguntar de nuevo.
            RestaurarNivelPrecioDocumento(
                ObtenerNivelPrecioDocumento("Cotizaciones", "IdCotizacion", idCotizacion),
                string.IsNullOrWhiteSpace(txtDocumento.Text) ? "La cotización" : "La cotización " + txtDocumento.Text);

            // The order matters here. The recalculation runs first, then AsegurarDescuentoGuardado
            // compares against descCot, which was captured before it, and the totals are refreshed
            // last.
            RecalcularDetalleConTasa();
            AsegurarDescuentoGuardado(
                string.IsNullOrWhiteSpace(txtDocumento.Text) ? "La cotización" : "La cotización " + txtDocumento.Text,
                descCot);
            ActualizarTotales();

            ReevaluarOfertasDelDocumentoCargado();

            // Se ofrece DESPUÉS de cargar el detalle: si no, la carga pisaba los
            // precios que se acababan de actualizar.
            OfrecerActualizarPreciosSiVencio(idCotizacion);
        }

        /// <summary>
        /// Ofrece recotizar todo a HOY cuando la cotización ya venció.
        /// </summary>
        private void OfrecerActualizarPreciosSiVencio(int idCotizacion)
        {
            try
            {
                // A configured validity of zero or fewer days turns the expiry check off.
                int dias = VigenciaCotizacionConfig.Dias;
                if (dias <= 0) return;

                DateTime? fecha = ObtenerFechaCotizacion(idCotizacion);
                // Sin fecha no se evalúa: se respeta el precio que venía.
                if (!fecha.HasValue) return;

                // The age is measured against the server time, or the local time when the server
                // time cannot be read.
                var plan = IxriZo.Core.Ventas.VigenciaCotizacion.Evaluar(
                    fecha.Value, HorarioSistema.AhoraDelServidorOLocal(), dias);
                if (!plan.Vencida) return;

                // The default button is No (Button2), so pressing Enter keeps the quoted prices.
                if (XtraMessageBox.Show(plan.Motivo + Environment.NewLine + Environment.NewLine
                        + "¿Actualizar las partidas a los precios de HOY?" + Environment.NewLine
                        + "Si el cliente trae el papel con el precio anterior, responda No y se respeta.",
                        "Cotización vencida",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;

                ActualizarPreciosDelDetalleAHoy();
            }
            catch (Exception ex)
            {
                // Any error is logged as a warning and the loaded prices stay as they were.
                AppLogger.Warn("[VentasFrm] vigencia de cotización: " + ex.Message);
            }
        }

        /// <summary>
        /// Fija la fecha de creación de la cotización con la hora del servidor,
        /// dentro de la misma transacción.
        /// </summary>
        private void SellarFechaCreacionCotizacion(SqlTransaction trx, int idCotizacion)
        {
            // A failure is logged and not rethrown, so the surrounding transaction continues.
            try { IxriZo.Ventas.CotizacionFechaCreacion.Sellar(trx, idCotizacion); }
            catch (Exception ex) { AppLogger.Warn("[Cotizacion] sello de FechaCreacion: " + ex.Message); }
        }

        /// <summary>Fecha en que se generó la cotización (día del servidor).</summary>
        private DateTime? ObtenerFechaCotizacion(int idCotizacion)
        {
            try
            {
                // Runs on a separate connection, outside any transaction.
                using var conn = SqlConnectionFactory.OpenNew("ObtenerFechaCotizacion");

                // When Cotizaciones has no FechaCreacion column, null is passed for it and only
                // Fecha is given to the expression builder.
                string expr = IxriZo.Core.Ventas.VigenciaCotizacion.ExpresionFechaSql(
                    ColumnaExiste("Cotizaciones", "FechaCreacion") ? "FechaCreacion" : null,
                    "Fecha");

                using var cmd = new SqlCommand(
                    "SELECT TOP 1 " + expr + " FROM dbo.Cotizaciones WHERE IdCotizacion = @id", conn);
                cmd.Parameters.AddWithValue("@id", idCotizacion);
                var valor = cmd.ExecuteScalar();
                // Both a missing row and a NULL value return null, and the caller then skips the
                // expiry check.
                return valor == null || valor == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(valor);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm] fecha de cotización: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Vuelve a consultar el precio vigente de cada partida; las de precio
        /// negociado no se tocan.
        /// </summary>
        private void ActualizarPreciosDelDetalleAHoy()
        {
            var ps = _precioService;
            // These three counters feed the summary shown at the end.
            int cambiados = 0, manuales = 0, sinPrecio = 0;

            foreach (DataRow row in dtDetalle.Rows)
            {
                // Deleted rows are skipped because their current values cannot be read.
                if (row.RowState == DataRowState.Deleted) continue;

                // Lines flagged PrecioManual are counted and keep their price.
                if (row["PrecioManual"] != DBNull.Value && Convert.ToBoolean(row["PrecioManual"]))
                {
                    manuales++;
                    continue; // precio negociado / de OC: no se toca
                }

                int id = row["ArticuloId"] == DBNull.Value ? 0 : Convert.ToInt32(row["ArticuloId"]);
                // Lines without a valid article are skipped and not counted in any total.
                if (id <= 0) continue;

                // A NULL quantity counts as 1, and a non-positive quantity is sent as 1 to the
                // price lookup. A client id of 0 is passed as null.
                decimal cant = row["Cantidad"] == DBNull.Value ? 1 : Convert.ToDecimal(row["Cantidad"]);

                decimal? nuevo = ps.ObtenerPrecio(
                    id,
                    _clienteIdSeleccionado > 0 ? _clienteIdSeleccionado : (int?)null,
                    Program.IdCaja,
                    Program.IdTienda,
                    cant > 0 ? cant : 1m,
                    _nivelPrecioManual);

                // Sin precio vigente no se toca: queda el cotizado.
                if (!nuevo.HasValue || nuevo.Value <= 0m) { sinPrecio++; continue; }

                // A new price equal to the current effective price is neither changed nor counted.
                decimal actual = PrecioEfectivoDe(row);
                if (nuevo.Value == actual) continue;

                FijarPrecioPartida(row, nuevo.Value);
                cambiados++;
            }

            // The recalculation and the totals run once, after all lines have been priced.
            RecalcularDetalleConTasa();
            ActualizarTotales();

            // The changed count is always shown, even when it is 0. For example, 3 changed and 1
            // negotiated produce two lines; 0 changed and 2 without a current price also produce
            // two lines.
            var partes = new List<string> { $"{cambiados} partida(s) actualizada(s)" };
            if (manuales > 0) partes.Add($"{manuales} con precio negociado (no se tocaron)");
            if (sinPrecio > 0) partes.Add($"{sinPrecio} sin precio vigente (se conservó el cotizado)");

            XtraMessageBox.Show(string.Join(Environment.NewLine, partes),
                "Precios actualizados", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Editar un documento ya emitido abre su cotización (el origen), que sí es
        /// editable.
        /// </summary>
        protected void CargarCotizacionParaEdicion(int idCotizacion)
            => CargarCotizacionEnVenta(idCotizacion);

        /// <summary>
        /// Reads the client and the folio, then sets the general discount box from the granted
        /// percentage.
        /// </summary>
        private void CargarEncabezadoCotizacionEnVenta(
            int idCotizacion,
            bool traeDescuentoPropio)
        {
            // Cliente y número de documento: son de la cotización.
            try
            {
                using var conn = SqlConnectionFactory.OpenNew("CargarEncabezadoCotizacionEnVenta");
                using var cmd = new SqlCommand(@"
SELECT TOP 1 c.Folio,
       c.Observaciones,
       ISNULL(c.IdCliente, 0) AS IdCliente,
       ISNULL(cl.Nombre, 'PUBLICO EN GENERAL') AS Cliente
FROM Cotizaciones c
LEFT JOIN Clientes cl ON c.IdCliente = cl.IdCliente
WHERE c.IdCotizacion = @IdCotizacion", conn);

                cmd.Parameters.AddWithValue("@IdCotizacion", idCotizacion);

                using var rd = cmd.ExecuteReader();
                // This return leaves the whole method, so when the quotation row is missing the
                // general discount box is not touched. A thrown exception, by contrast, is caught
                // and the discount step still runs.
                if (!rd.Read()) return;

                // The query already maps a NULL client to 0, so 0 means the general-public client.
                _clienteIdSeleccionado = rd["IdCliente"] == DBNull.Value
                    ? 0
                    : Convert.ToInt32(rd["IdCliente"]);

                txtClienteNombre.Text = rd["Cliente"]?.ToString() ?? "PUBLICO EN GENERAL";

                string doc = rd["Folio"]?.ToString() ?? string.Empty;
                // An empty folio keeps whatever document number was already in the box.
                if (!string.IsNullOrWhiteSpace(doc))
                    txtDocumento.Text = doc;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message);
            }

            // Descuento general: solo se restaura lo otorgado
            // (DescuentoGeneralPctOtorgado). El pendiente que pidió el cajero y
            // se salió de su límite NO se restaura: al abrir otra venta no debe
            // quedar puesto un descuento que nadie autorizó.
            decimal pctOtorgado = 0m;
            // Only the granted percentage is read, and only when the lines brought their own
            // discount and the column exists.
            if (traeDescuentoPropio && ColumnaExiste("Cotizaciones", "DescuentoGeneralPctOtorgado"))
            {
                try
                {
                    using var conn = SqlConnectionFactory.OpenNew("CargarEncabezadoCotizacionEnVenta");
                    using var cmd = new SqlCommand(
                        "SELECT ISNULL(DescuentoGeneralPctOtorgado, 0) FROM dbo.Cotizaciones WHERE IdCotizacion = @Id",
                        conn);
                    cmd.Parameters.AddWithValue("@Id", idCotizacion);
                    var escalar = cmd.ExecuteScalar();
                    // The value is parsed with the invariant culture and kept only when it is
                    // positive.
                    if (escalar != null && escalar != DBNull.Value
                        && decimal.TryParse(Convert.ToString(escalar, CultureInfo.InvariantCulture), NumberStyles.Any,
                                            CultureInfo.InvariantCulture, out decimal v)
                        && v > 0m)
                        pctOtorgado = v;
                }
                catch (Exception ex)
                {
                    IxriZo.Helpers.AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message);
                }
            }
            // The box is always written, with "0" when nothing was granted, so a general discount
            // from the previous ticket does not carry over.
            txtDescuentoGeneral.Text = pctOtorgado.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Picks the first candidate table that returns rows for this quotation, not merely the
        /// first table that exists. If none returns rows, the result is an empty table with no
        /// columns, and the load then adds no lines.
        /// </summary>
        private DataTable ObtenerDetalleCotizacionParaVenta(int idCotizacion)
        {
            // Se prueban los nombres de tabla por separado.
            foreach (var objeto in new[] { "DetalleCotizaciones", "CotizacionesDetalle", "DetailCotizaciones" })
            {
                DataTable t = LeerDetalleCotizacionObjeto(objeto, idCotizacion);
                if (t.Rows.Count > 0)
                    return NormalizarDetalleCotizacion(t);
            }

            return new DataTable();
        }

        /// <summary>
        /// Returns the quotation's rows from one candidate table, or an empty table when the table
        /// is missing, has no key column, or any error occurs. In those cases the caller moves on
        /// to the next candidate name.
        /// </summary>
        private DataTable LeerDetalleCotizacionObjeto(string objeto, int idCotizacion)
        {
            try
            {
                using var conn = SqlConnectionFactory.OpenNew("LeerDetalleCotizacionObjeto");

                // Solo se busca el nombre de la llave.
                string columna = null;
                // A table that does not exist yields no column names, which leads to the empty-key
                // return below.
                using (var cmdCols = new SqlCommand(
                    "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@tb, 'U')", conn))
                {
                    cmdCols.Parameters.AddWithValue("@tb", "dbo." + objeto);
                    using var rdCols = cmdCols.ExecuteReader();
                    var columnas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    while (rdCols.Read()) columnas.Add(rdCols.GetString(0));
                    // The first key name that the table has, from the three listed, is used to
                    // filter the rows. The lookup ignores case.
                    columna = BuscarColumna(columnas, "IdCotizacion", "id_cotizacion", "CotizacionId");
                }

                // Sin llave de cotización no hay filas que leer.
                if (string.IsNullOrWhiteSpace(columna)) return new DataTable();

                // The key column is bracketed and the id is passed as a parameter. SELECT * brings
                // every column, so NormalizarDetalleCotizacion receives the table's own layout.
                using var cmd = new SqlCommand(
                    $"SELECT * FROM {objeto} WHERE [{columna}] = @id", conn);
                cmd.Parameters.AddWithValue("@id", idCotizacion);
                var t = new DataTable();
                new SqlDataAdapter(cmd).Fill(t);
                return t;
            }
            catch
            {
                return new DataTable();
            }
        }
    }
}
