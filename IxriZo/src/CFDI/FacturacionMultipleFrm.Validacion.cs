/*
 * Validates and prepares a consolidated invoice built from several sale tickets, then stamps it.
 * ValidarDatos checks the form and the selected tickets, and for a global invoice it uses
 * ValidarPeriodoFiscalGlobal to confirm that the ticket dates fit the chosen periodicity.
 * AplicarReglaSinImpuestos and RevisarPartidasDelLote filter or confirm the batch before saving.
 * The transaction-bound helpers (BloquearSiTicketYaFacturado, AplicarDatosFacturaGlobal,
 * CalcularRenglonesFiscalesDesdeVenta) run inside the caller's SqlTransaction. TimbrarFacturaAsync
 * handles stamping, printing and the email offer for an invoice that has already been saved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.CFDI
{
    public partial class FacturacionMultipleFrm : XtraForm
    {
        /// <summary>
        /// Checks that every selected ticket falls in one fiscal period for the chosen periodicity,
        /// and outputs the period's month code and year. It returns false with a user-facing
        /// message in error on the first rule broken. Unknown periodicity codes are rejected.
        /// </summary>
        private bool ValidarPeriodoFiscalGlobal(List<int> ventaIds, out string periodicidad, out string meses, out string anio, out string error)
        {
            // The periodicity is set before any check so callers get it even when validation
            // fails.
            periodicidad = ObtenerPeriodicidadSeleccionada();
            meses = string.Empty;
            anio = string.Empty;
            error = string.Empty;

            // Looks each id up in _dtVentas and silently drops ids with no row. Dates are
            // truncated to the day and sorted, so the first and last entries are the earliest and
            // latest dates.
            var fechas = ventaIds
                .Select(id => _dtVentas.AsEnumerable().FirstOrDefault(r => Convert.ToInt32(r["IdVenta"]) == id))
                .Where(r => r != null)
                .Select(r => Convert.ToDateTime(r!["Fecha"]).Date)
                .OrderBy(f => f)
                .ToList();

            // Empty happens when no id matched a loaded row. Without this return, First() and
            // Last() below would throw.
            if (fechas.Count == 0)
            {
                error = "No se pudieron determinar las fechas de los tickets seleccionados.";
                return false;
            }

            var primeraFecha = fechas.First();
            var ultimaFecha = fechas.Last();

            switch (periodicidad)
            {
                case "01":
                    // Because the dates are sorted, equal extremes mean every ticket is on the
                    // same day.
                    if (primeraFecha != ultimaFecha)
                    {
                        error = "Para periodicidad Diario, todos los tickets deben ser del mismo día.";
                        return false;
                    }
                    meses = primeraFecha.ToString("MM");
                    anio = primeraFecha.ToString("yyyy");
                    break;

                case "02":
                    var primeraSemana = System.Globalization.ISOWeek.GetWeekOfYear(primeraFecha);
                    var ultimaSemana = System.Globalization.ISOWeek.GetWeekOfYear(ultimaFecha);
                    // Both the calendar year and the ISO week number must match. A week that
                    // crosses a month boundary is rejected separately below, so the reported month
                    // is unambiguous.
                    if (primeraFecha.Year != ultimaFecha.Year || primeraSemana != ultimaSemana)
                    {
                        error = "Para periodicidad Semanal, todos los tickets deben pertenecer a la misma semana ISO y año.";
                        return false;
                    }
                    if (primeraFecha.Month != ultimaFecha.Month)
                    {
                        error = "Para periodicidad Semanal, los tickets no deben cruzar de mes.";
                        return false;
                    }
                    meses = primeraFecha.ToString("MM");
                    anio = primeraFecha.ToString("yyyy");
                    break;

                case "03":
                    // Days 1–15 are the first half and 16 onward the second. For example, tickets
                    // on the 10th and the 20th of the same month fail because their halves differ.
                    bool primeraQuincena = primeraFecha.Day <= 15;
                    // Every date is checked here, not only the extremes, and each must share the
                    // year and month of the earliest date.
                    bool todasMismaQuincena = fechas.All(f =>
                        f.Year == primeraFecha.Year &&
                        f.Month == primeraFecha.Month &&
                        ((f.Day <= 15) == primeraQuincena));
                    if (!todasMismaQuincena)
                    {
                        error = "Para periodicidad Quincenal, todos los tickets deben ser de la misma quincena (1-15 o 16-fin) del mismo mes y año.";
                        return false;
                    }
                    meses = primeraFecha.ToString("MM");
                    anio = primeraFecha.ToString("yyyy");
                    break;

                case "04":
                    if (primeraFecha.Year != ultimaFecha.Year || primeraFecha.Month != ultimaFecha.Month)
                    {
                        error = "Para periodicidad Mensual, todos los tickets deben pertenecer al mismo mes y año.";
                        return false;
                    }
                    meses = primeraFecha.ToString("MM");
                    anio = primeraFecha.ToString("yyyy");
                    break;

                case "05":
                    if (primeraFecha.Year != ultimaFecha.Year)
                    {
                        error = "Para periodicidad Bimestral, todos los tickets deben pertenecer al mismo año.";
                        return false;
                    }
                    // Maps a month to its two-month block, 1 to 6. For example, March gives
                    // (3-1)/2+1 = 2 and December gives 6.
                    int bimestreInicio = ((primeraFecha.Month - 1) / 2) + 1;
                    int bimestreFin = ((ultimaFecha.Month - 1) / 2) + 1;
                    if (bimestreInicio != bimestreFin)
                    {
                        error = "Para periodicidad Bimestral, todos los tickets deben pertenecer al mismo bimestre.";
                        return false;
                    }
                    // The month output for this periodicity is 12 plus the block number. March and
                    // April give block 2, which is written as "14".
                    meses = (12 + bimestreInicio).ToString("00");
                    anio = primeraFecha.ToString("yyyy");
                    break;

                default:
                    error = "Periodicidad de factura global no válida.";
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Takes the first two characters of the combo text as the periodicity code. Text shorter
        /// than two characters after trimming, including empty or null text, falls back to "01".
        /// </summary>
        private string ObtenerPeriodicidadSeleccionada()
        {
            string cmbValue = cmbPeriodicidadGlobal.Text?.Trim() ?? string.Empty;
            if (cmbValue.Length < 2) return "01";
            return cmbValue.Substring(0, 2);
        }

        /// <summary>
        /// Marks an already-inserted invoice as global and stores its period. This requires all
        /// four columns to exist in dbo.Facturas. If any column is missing, the method returns
        /// without writing anything and raises no error.
        /// </summary>
        private static void AplicarDatosFacturaGlobal(int idFactura, SqlTransaction trx, string periodicidad, string meses, string anio)
        {
            // The column checks use the caller's transaction, so they run on the same connection
            // and session as the pending insert.
            bool tieneColPeriodicidad = ColumnaExiste("Facturas", "EsFacturaGlobal", trx)
                && ColumnaExiste("Facturas", "GlobalPeriodicidad", trx)
                && ColumnaExiste("Facturas", "GlobalMeses", trx)
                && ColumnaExiste("Facturas", "GlobalAnio", trx);
            if (!tieneColPeriodicidad) return;

            string sql = @"
                UPDATE Facturas
                SET EsFacturaGlobal = 1,
                    GlobalPeriodicidad = @Periodicidad,
                    GlobalMeses = @Meses,
                    GlobalAnio = @Anio
                WHERE IdFactura = @IdFactura";
            using var cmdGlobal = new SqlCommand(sql, trx.Connection, trx);
            cmdGlobal.Parameters.AddWithValue("@Periodicidad", periodicidad);
            cmdGlobal.Parameters.AddWithValue("@Meses", meses);
            cmdGlobal.Parameters.AddWithValue("@Anio", anio);
            cmdGlobal.Parameters.AddWithValue("@IdFactura", idFactura);
            cmdGlobal.ExecuteNonQuery();
        }

        /// <summary>
        /// Stamps a saved invoice and reports the outcome on the label and in message boxes. It
        /// returns true only when stamping succeeded. On failure the invoice stays saved, and the
        /// message tells the user to retry from the Facturas module.
        /// </summary>
        private async Task<bool> TimbrarFacturaAsync(int idFactura)
        {
            var svc = new TimbradoService();
            lblMensaje.Text = "Factura guardada. Timbrando...";
            // The service call runs through Task.Run and the form awaits it.
            var resultado = await Task.Run(() => svc.TimbrarFacturaAsync(idFactura));

            if (resultado.Exitoso)
            {
                lblMensaje.Text = "Factura timbrada: UUID " + resultado.UUID;
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "Factura consolidada generada y timbrada correctamente.\n\nUUID: " + resultado.UUID,
                    "Timbrado Exitoso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Printing errors are logged and shown as a warning but do not change the result.
                // The invoice is already stamped, so the method still offers the email and returns
                // true.
                try
                {
                    new IxriZo.Impresion.FacturaPrintService().ImprimirFactura(idFactura, true);
                }
                catch (Exception ex)
                {
                    IxriZo.Diagnostico.ErroresUi.Registrar("FacturacionMultipleFrm.TimbrarFacturaAsync", ex);
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        "La factura se timbró correctamente, pero no se pudo generar la impresión:\n" + ex.Message,
                        "Impresión", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                await CfdiCorreoUi.OfrecerEnviarAsync(this, CfdiCorreoUi.TipoCfdi.Factura, idFactura);
                return true;
            }
            else
            {
                lblMensaje.Text = "Factura guardada – timbrado pendiente";
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "La factura se guardó pero el timbrado falló:\n" + resultado.Error + "\n\nPuede reintentarlo desde el módulo de Facturas.",
                    "Timbrado Pendiente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Runs the form checks in a fixed order and stops at the first failure. It shows a
        /// warning, focuses the offending control where it can, and returns false.
        /// </summary>
        private bool ValidarDatos()
        {
            if (!_clienteIdSeleccionado.HasValue)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Seleccione un cliente para la factura.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                btnBuscarCliente.Focus();
                return false;
            }

            var ventaIds = ObtenerVentasSeleccionadas();
            if (ventaIds.Count == 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Seleccione al menos un ticket para consolidar.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // The already-invoiced check runs only when the grid data carries an EstatusFactura
            // column. The status comparison ignores case.
            if (_dtVentas.Columns.Contains("EstatusFactura"))
            {
                bool algunoFacturado = ventaIds.Any(id =>
                {
                    var row = _dtVentas.AsEnumerable().FirstOrDefault(r => Convert.ToInt32(r["IdVenta"]) == id);
                    string status = row?["EstatusFactura"]?.ToString();
                    return string.Equals(status, "Facturado", StringComparison.OrdinalIgnoreCase);
                });
                if (algunoFacturado)
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show("Hay ticket(s) seleccionados que ya fueron facturados.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            bool esFacturaGlobal = EsFacturaGlobalPublicoGeneral();

            if (esFacturaGlobal)
            {
                // The periodicity combo must have a selection before the date rules are run.
                if (cmbPeriodicidadGlobal.SelectedIndex < 0)
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show("Seleccione la periodicidad para la factura global.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    cmbPeriodicidadGlobal.Focus();
                    return false;
                }

                // Only the error message is used here. The period values are recomputed later by
                // whoever saves the invoice.
                if (!ValidarPeriodoFiscalGlobal(ventaIds, out _, out _, out _, out string msgErrorFecha))
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(msgErrorFecha, "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            // The RFC is checked only for non-blank text of at least 12 characters. Its format is
            // not verified.
            if (string.IsNullOrWhiteSpace(txtRFC.Text) || txtRFC.Text.Length < 12)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("El cliente seleccionado no tiene un RFC válido (mínimo 12 caracteres).", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (string.IsNullOrWhiteSpace(txtClienteNombre.Text))
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Ingrese el nombre o razón social del cliente.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // The postal code must be exactly 5 characters long. Its digits are not checked.
            if (string.IsNullOrWhiteSpace(txtCP.Text) || txtCP.Text.Length != 5)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("El cliente seleccionado no tiene un código postal válido (5 dígitos).", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (cmbUsoCFDI.SelectedIndex < 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Seleccione el Uso de CFDI.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                cmbUsoCFDI.Focus();
                return false;
            }

            if (cmbFormaPago.SelectedIndex < 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Seleccione la Forma de Pago.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                cmbFormaPago.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(txtLugarExpedicion.Text) || txtLugarExpedicion.Text.Length != 5)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Ingrese el código postal del lugar de expedición (5 dígitos).", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtLugarExpedicion.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs inside the caller's transaction. It returns true when the ticket was reserved
        /// through VentaFacturadaService.Apartar, and false with a reason in motivo otherwise. A
        /// ticket that already has partial invoicing is refused before the reservation is
        /// attempted.
        /// </summary>
        private static bool BloquearSiTicketYaFacturado(int idVenta, SqlTransaction trx, out string motivo)
        {
            if (FacturaParcialService.TicketTieneParcial(idVenta, trx.Connection, trx))
            {
                motivo = "tiene renglones facturados en partidas; su remanente se completa desde \u00abFacturar en partidas\u00bb.";
                return false;
            }
            if (!VentaFacturadaService.Apartar(trx.Connection, trx, idVenta, out VentaFacturadaService.Estado st))
            {
                motivo = st.Motivo;
                return false;
            }
            motivo = string.Empty;
            return true;
        }

        /// <summary>
        /// Opens its own connection to test whether dbo.&lt;tabla&gt; has the column. COL_LENGTH
        /// yields NULL when the column or table is absent, which maps to 0 and false.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string columna)
        {
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END", cn);
            cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@columna", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Same test as above, run on the transaction's connection so it can be used
        /// mid-transaction without opening a second connection.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string columna, SqlTransaction trx)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END",
                trx.Connection, trx);
            cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@columna", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Applies the rule for tickets charged without taxes to the batch. It may shrink ventaIds
        /// to the tickets that will be invoiced and return the removed ones as labels in quitados.
        /// It returns false, after warning the user, when the rule blocks the whole batch.
        /// </summary>
        private bool AplicarReglaSinImpuestos(ref List<int> ventaIds, out List<string> quitados)
        {
            quitados = new List<string>();

            Dictionary<int, string> sinImpuestos;
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                sinImpuestos = TicketSinImpuestosService.TicketsSinImpuestos(cn, null, ventaIds);
            }
            catch (Exception ex)
            {
                // If the lookup fails, the error is only logged and the batch proceeds unchanged,
                // so a database problem never blocks invoicing here.
                IxriZo.Helpers.AppLogger.Debug("[FacturacionMultipleFrm.AplicarReglaSinImpuestos] " + ex.Message);
                return true;
            }

            var d = Core.Fiscal.TicketSinImpuestos.DecidirLote(
                ventaIds, sinImpuestos, EsFacturaGlobalPublicoGeneral(), TicketSinImpuestosConfig.EnLaGlobal);

            // A non-empty Motivo means the decision rejects the batch outright, and no ids are
            // changed.
            if (d.Motivo.Length > 0)
            {
                lblMensaje.Text = "Tickets cobrados sin impuestos en la selección.";
                DevExpress.XtraEditors.XtraMessageBox.Show(d.Motivo, "Tickets cobrados sin impuestos",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Labels each removed ticket with its text from the lookup, or with "#" plus its id
            // when the text is missing or blank, for example "#57".
            quitados = d.Quitados.Select(id => sinImpuestos.TryGetValue(id, out var t) && !string.IsNullOrWhiteSpace(t) ? t : $"#{id}").ToList();
            ventaIds = d.Facturar.ToList();
            return true;
        }

        /// <summary>
        /// Estimates how many concepts the consolidated invoice will have and compares the count
        /// with the configured maximum. It returns false only when the limit is exceeded and the
        /// user declines to stamp anyway.
        /// </summary>
        private bool RevisarPartidasDelLote(List<int> ventaIds)
        {
            int max = ConsolidadaConfig.MaximoPartidas;
            // A maximum of zero or less disables the check. Global invoices skip it entirely.
            if (max <= 0) return true;
            if (EsFacturaGlobalPublicoGeneral()) return true;

            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                // The transaction exists only so the line calculation can run with its
                // transaction-bound queries. It is always rolled back in finally, and rollback
                // errors are ignored.
                using var trx = cn.BeginTransaction();
                int conceptos;
                try
                {
                    var renglones = new List<RenglonFacturaFiscal>();
                    foreach (var idVenta in ventaIds)
                        renglones.AddRange(CalcularRenglonesFiscalesDesdeVenta(trx, idVenta));
                    var mapa = Core.Fiscal.PartidasFacturaConsolidada.Agrupar(
                        renglones.Select(r => new Core.Fiscal.ConceptoCfdi(r.IdArticulo, r.ClaveProdServ, r.ClaveUnidad, r.Descripcion,
                                                                           r.Cantidad, r.PrecioUnitario, r.Descuento, r.Base, r.Iva, r.ObjetoImp, r.TasaIva)),
                        ConsolidadaConfig.JuntaRenglonesRepetidos);
                    // Despues is used as the concept count, taken after grouping repeated lines
                    // when JuntaRenglonesRepetidos is on.
                    conceptos = mapa.Despues;
                }
                finally { try { trx.Rollback(); } catch { } }

                var dictamen = Core.Fiscal.PartidasFacturaConsolidada.Revisar(conceptos, max);
                if (dictamen.Cabe) return true;

                var r3 = XtraMessageBox.Show(dictamen.Motivo + Environment.NewLine + Environment.NewLine +
                                             "¿Timbrar de todos modos?", "Partidas de la factura",
                                             MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                return r3 == DialogResult.Yes;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[FacturacionMultipleFrm.RevisarPartidasDelLote] " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Reads a ticket's detail lines within the transaction and turns each into a fiscal line
        /// with a taxable base, VAT rate, tax object code and VAT amount. Only lines that pass the
        /// recharge filter in the WHERE clause are included, ordered by line number.
        /// </summary>
        private static List<RenglonFacturaFiscal> CalcularRenglonesFiscalesDesdeVenta(SqlTransaction trx, int idVenta)
        {
            // The product key and unit key SQL expressions are resolved against the current
            // schema, with "01010101" given as the default product key.
            string claveExpr = CfdiSchemaResolver.ObtenerExpresionColumnaArticulo(
                "a", "01010101", trx,
                "ClaveProdServSAT",
                "ClaveProdServ",
                "ClaveProductoSAT");
            string claveUnidadExpr = CfdiSchemaResolver.ObtenerExpresionClaveUnidad("a", trx);

            string sql = $@"
SELECT
    ISNULL(dv.IdArticulo, 0) AS IdArticulo,
    {claveExpr} AS ClaveProdServ,
    {claveUnidadExpr} AS ClaveUnidad,
    ISNULL(dv.Descripcion, a.Nombre) AS Descripcion,
    ISNULL(dv.Cantidad, 0) AS Cantidad,
    ISNULL(dv.PrecioUnitario, 0) AS PrecioUnitario,
    ISNULL(dv.Descuento, 0) AS Descuento,
    ISNULL(dv.Subtotal, 0) AS Subtotal,
    ISNULL(dv.IVA, 0) AS IVA,
    ISNULL(dv.Linea, 0) AS Linea
FROM DetalleVentas dv
LEFT JOIN Articulos a ON dv.IdArticulo = a.IdArticulo
WHERE dv.IdVenta = @IdVenta
  AND {IxriZo.Core.Recargas.FacturaRecarga.CondicionSeFacturaSql("a")}
ORDER BY dv.Linea";

            using var cmd = new SqlCommand(sql, trx.Connection, trx);
            cmd.Parameters.AddWithValue("@IdVenta", idVenta);
            var filas = new List<(int IdArticulo, string ClaveProdServ, string ClaveUnidad, string Descripcion, decimal Cantidad, decimal PrecioUnitario, decimal Descuento, decimal SubtotalDetalle, decimal IvaDetalle, int Linea)>();
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                    filas.Add((
                        Convert.ToInt32(reader["IdArticulo"]),
                        reader["ClaveProdServ"]?.ToString() ?? "01010101",
                        reader["ClaveUnidad"]?.ToString() ?? "H87",
                        reader["Descripcion"]?.ToString() ?? string.Empty,
                        Convert.ToDecimal(reader["Cantidad"]),
                        Convert.ToDecimal(reader["PrecioUnitario"]),
                        Convert.ToDecimal(reader["Descuento"]),
                        Convert.ToDecimal(reader["Subtotal"]),
                        Convert.ToDecimal(reader["IVA"]),
                        Convert.ToInt32(reader["Linea"])));
            }

            var renglones = new List<RenglonFacturaFiscal>();
            foreach (var f in filas)
            {
                // The stored subtotal is the base. When it is zero or negative, the base is
                // rebuilt as quantity × price − discount, floored at 0. For example, 2 × 50 − 10
                // gives 90.
                decimal baseRenglon = f.SubtotalDetalle;
                if (baseRenglon <= 0)
                    baseRenglon = Math.Max(0, f.Cantidad * f.PrecioUnitario - f.Descuento);

                // The effective rate is taken from the stored VAT over the base, to 6 decimals.
                // For example, 14.4 / 90 gives 0.16. When the base is 0 there is no rate.
                decimal? tasaIva = baseRenglon > 0
                    ? Math.Round(Math.Max(0, f.IvaDetalle) / baseRenglon, 6)
                    : (decimal?)null;

                // Lines tied to an article get their rate and tax object from the article lookups.
                // Lines without an article use the derived rate, or 0, and are treated as taxed
                // ("02") when either the rate or the stored VAT is positive.
                decimal tasa = f.IdArticulo > 0 ? ObtenerTasaIvaArticulo(f.IdArticulo, tasaIva, trx) : (tasaIva ?? 0m);
                string objImp = f.IdArticulo > 0
                    ? ObtenerObjetoImpuestoArticulo(f.IdArticulo, trx)
                    : (tasa > 0m || f.IvaDetalle > 0m ? "02" : "01");

                // If the article lookup returns a blank tax object, the same positive-rate-or-VAT
                // rule decides between "02" and "01".
                string objImpSAT = string.IsNullOrWhiteSpace(objImp) ? (tasa > 0m || f.IvaDetalle > 0m ? "02" : "01") : objImp;

                renglones.Add(new RenglonFacturaFiscal(
                    f.IdArticulo,
                    f.ClaveProdServ,
                    f.ClaveUnidad,
                    f.Descripcion,
                    f.Cantidad,
                    f.PrecioUnitario,
                    f.Descuento,
                    baseRenglon,
                    f.IvaDetalle > 0m ? Math.Round(f.IvaDetalle, 6) : (string.Equals(objImpSAT, "02", StringComparison.OrdinalIgnoreCase) ? Math.Round(baseRenglon * tasa, 6) : 0m),
                    objImpSAT,
                    tasa,
                    f.Linea));
            }

            return renglones;
        }

        /// <summary>
        /// Devuelve los renglones con el impuesto desglosado para las líneas del ticket cobradas
        /// sin impuestos; si el ticket no tiene tales líneas, los renglones se devuelven sin cambio.
        /// </summary>
        private static List<RenglonFacturaFiscal> ConImpuestoAdentro(SqlTransaction trx, int idVenta,
            List<RenglonFacturaFiscal> renglones)
        {
            var lineas = TicketSinImpuestosService.LineasSinImpuestos(trx.Connection, trx, idVenta, null);
            // The original list is returned as the same instance when the ticket has no tax-free
            // lines.
            if (lineas.Count == 0) return renglones;

            // Fiscal data is resolved only for lines with a positive article id, since lines
            // without an article have nothing to look up.
            var fiscal = IxriZo.Fiscal.DetalleFiscalSnapshot.Resolver(trx.Connection, trx,
                renglones.Where(r => r.IdArticulo > 0).Select(r => r.IdArticulo));

            return renglones.Select(r => IxriZo.Fiscal.DetalleFiscalSnapshot.ConImpuestoAdentro(r, lineas, fiscal)).ToList();
        }
    }
}
