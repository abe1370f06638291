/*
 * Saves one invoice that covers several sales tickets, and sets the form up for the two
 * global-invoice modes. GuardarFacturaConsolidada picks the method, payment form, series and
 * usage, then totals the chosen rows of _dtVentas. In one transaction it then locks each ticket,
 * reserves the folio, inserts the Facturas row, links the tickets, writes the detail and
 * recalculates the totals from it, and any exception rolls everything back. The Facturas row is
 * inserted through spFacturaCrear or through an insert built from the table's columns. The schema
 * helpers probe sys.columns, OBJECT_ID and COL_LENGTH, so optional columns are filled only where
 * they exist. The Preparar methods set the period, client and combos for counter sales and for
 * reissuing a cancelled global invoice.
 */
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Configuracion;
using IxriZo.Core.Fiscal;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace IxriZo.CFDI
{
    public partial class FacturacionMultipleFrm : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Returns the new IdFactura. An id in ventaIds with no row in _dtVentas adds nothing to
        /// the provisional totals, but it is still locked, linked and detailed. Every validation
        /// that throws before the connection opens leaves the database untouched.
        /// </summary>
        private int GuardarFacturaConsolidada(List<int> ventaIds)
        {
            bool esGlobal = EsFacturaGlobalPublicoGeneral();
            // A global invoice is always PUE. Otherwise MetodoAEstampar decides, and the PUE check
            // below then limits which payment forms are allowed.
            string metodoFactura = esGlobal ? "PUE" : MetodoAEstampar();

            // La forma de pago la decidió quien juntó los tickets (Core.Fiscal), una sola vez, con la regla
            // compartida. Sin esa decisión, la factura global va sin forma y la nominativa toma la del combo.
            string formaFactura = (_decisionConsolidada?.FormaSat) is { Length: > 0 } formaSat
                ? formaSat
                : esGlobal ? string.Empty : FormaDelCombo();

            // Red de seguridad antes de tocar la base: un PUE no puede llevar la 99 ni ir sin forma
            // (el SAT lo rechaza con el 1653); la 99 solo va con PPD (regla 2.7.1.29).
            if (string.Equals(metodoFactura, "PUE", StringComparison.OrdinalIgnoreCase)
                && !MetodoPagoTicket.FormaValidaParaPue(formaFactura))
            {
                // Thrown before any connection is opened, so there is nothing to roll back.
                throw new InvalidOperationException(
                    "Una factura ya cobrada (PUE) no puede llevar la forma de pago 99 «Por definir» ni ir sin forma: " +
                    "la 99 solo va con PPD (regla 2.7.1.29 de la RMF). Elija la forma con la que se cobró.\n\n" +
                    "Si se cobró con una forma que no tiene clave SAT —o la tiene en 99—, capture su clave en Catálogos → " +
                    "Del negocio → Formas de Pago para que no se vuelva a preguntar.");
            }

            // La serie de la sucursal (IdTienda) define la serie de la factura; de ahí sale el folio.
            string serieFactura = IxriZo.Servicios.FolioService.ResolverSerieTienda(Program.IdTienda);
            // For a nominative invoice the usage key is the first three characters of the combo
            // text, so the items must begin with the key. Text shorter than three characters
            // throws ArgumentOutOfRangeException here, still before any database work.
            string usoSeleccionado = esGlobal ? "S01" : cmbUsoCFDI.Text.Substring(0, 3);
            // These three stay null for a nominative invoice. ValidarPeriodoFiscalGlobal fills
            // them only when esGlobal, and they feed both the direct insert and
            // AplicarDatosFacturaGlobal.
            string? globalPeriodicidad = null;
            string? globalMeses = null;
            string? globalAnio = null;

            // En la factura global, el periodo fiscal se valida antes de tocar la base.
            if (esGlobal
                && !ValidarPeriodoFiscalGlobal(ventaIds, out globalPeriodicidad, out globalMeses, out globalAnio, out string motivoPeriodo))
            {
                throw new InvalidOperationException(motivoPeriodo);
            }

            // Los totales se calculan desde _dtVentas (lo cargado en el grid). Fuente única = el grid.
            decimal subtotal = 0, iva = 0, total = 0;
            // These sums only seed the Facturas row: RecalcularTotalesFacturaDesdeDetalle
            // overwrites them from the inserted detail before the commit. Each id is looked up in
            // _dtVentas with its own linear search.
            foreach (int ventaId in ventaIds)
            {
                DataRow? row = _dtVentas.AsEnumerable().FirstOrDefault(r => Convert.ToInt32(r["IdVenta"]) == ventaId);
                if (row == null) { continue; }
                subtotal += ToDecimal(row["Subtotal"]);
                iva      += ToDecimal(row["IVA"]);
                total    += ToDecimal(row["Total"]);
            }

            using SqlConnection conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(nameof(GuardarFacturaConsolidada));
            using SqlTransaction trx = conn.BeginTransaction();
            // Everything below uses conn and trx. The catch at the end rolls back the whole
            // transaction on any exception, including the ticket locks and the folio reservation.
            try
            {
                // El candado de cada ticket va ANTES de generar el folio, en orden de IdVenta.
                foreach (int ventaId in ventaIds.Distinct().OrderBy(x => x))
                {
                    // Distinct and ascending, so each ticket is locked once and two saves that
                    // share tickets ask for their locks in the same sequence, which keeps them
                    // from deadlocking each other.
                    FacturaParcialService.TomarCandadoTicket(conn, trx, ventaId);
                }

                // El folio se reserva dentro de la transacción.
                int folio = new IxriZo.Servicios.FolioService().GenerarFolioFacturaSerieEnTx(conn, trx, serieFactura);

                // Assigned on every path below: by the stored procedure, by its fallback, or by
                // the direct insert.
                int idFactura;

                // Si el SP falla por el índice único con <NULL> en Facturas, se vuelve al punto de guardado
                // y la factura se inserta directo.
                if (ProcedimientoExiste("spFacturaCrear", trx))
                {
                    // The savepoint is taken after the locks and the folio. Rolling back to it
                    // undoes only what spFacturaCrear did and keeps the rest of the transaction
                    // alive.
                    using (var sp = new SqlCommand("SAVE TRANSACTION SpFacturaCrearSave", conn, trx))
                    {
                        sp.ExecuteNonQuery();
                    }

                    try
                    {
                        using SqlCommand spCmd = new SqlCommand("spFacturaCrear", conn, trx);
                        spCmd.CommandType = System.Data.CommandType.StoredProcedure;
                        spCmd.Parameters.AddWithValue("@Serie", serieFactura);
                        spCmd.Parameters.AddWithValue("@Folio", folio);
                        spCmd.Parameters.AddWithValue("@Fecha", Convert.ToDateTime(txtFechaFactura.EditValue));
                        // With no client selected, IdCliente 1 is sent.
                        spCmd.Parameters.AddWithValue("@IdCliente", _clienteIdSeleccionado ?? 1);
                        // Null because one invoice spans several tickets; the tickets are linked
                        // through FacturasVentas further down.
                        spCmd.Parameters.AddWithValue("@IdVenta", DBNull.Value);
                        spCmd.Parameters.AddWithValue("@Subtotal", subtotal);
                        spCmd.Parameters.AddWithValue("@IVA", iva);
                        spCmd.Parameters.AddWithValue("@Total", total);
                        spCmd.Parameters.AddWithValue("@FormaPago", formaFactura);
                        spCmd.Parameters.AddWithValue("@MetodoPago", metodoFactura);
                        spCmd.Parameters.AddWithValue("@UsoCFDI", usoSeleccionado);
                        spCmd.Parameters.AddWithValue("@LugarExpedicion", txtLugarExpedicion.Text.Trim());
                        spCmd.Parameters.AddWithValue("@Moneda", "MXN");
                        // The procedure gets no global period fields. For a global invoice they
                        // are written afterwards by AplicarDatosFacturaGlobal.
                        spCmd.Parameters.AddWithValue("@TipoCambio", 1);

                        // The first column of the first row returned is taken as the new invoice
                        // id.
                        idFactura = Convert.ToInt32(spCmd.ExecuteScalar());
                    }
                    catch (SqlException ex) when (EsErrorUniquePorNullEnFacturas(ex))
                    {
                        // Rolling back only to the savepoint keeps the ticket locks and the
                        // reserved folio, so the fallback insert reuses the same folio number.
                        using (var rollback = new SqlCommand("ROLLBACK TRANSACTION SpFacturaCrearSave", conn, trx))
                        {
                            rollback.ExecuteNonQuery();
                        }

                        // Same values as the procedure call, plus the global period fields that
                        // the procedure does not take.
                        idFactura = CrearFacturaDirecta(
                            trx,
                            folio,
                            _clienteIdSeleccionado ?? 1,
                            subtotal,
                            iva,
                            total,
                            formaFactura,
                            metodoFactura,
                            usoSeleccionado,
                            txtLugarExpedicion.Text.Trim(),
                            Convert.ToDateTime(txtFechaFactura.EditValue),
                            esGlobal,
                            globalPeriodicidad,
                            globalMeses,
                            globalAnio,
                            serieFactura);
                    }
                }
                else
                {
                    // No spFacturaCrear in dbo: insert directly into whatever columns Facturas
                    // has.
                    idFactura = CrearFacturaDirecta(
                        trx,
                        folio,
                        _clienteIdSeleccionado ?? 1,
                        subtotal,
                        iva,
                        total,
                        formaFactura,
                        metodoFactura,
                        usoSeleccionado,
                        txtLugarExpedicion.Text.Trim(),
                        Convert.ToDateTime(txtFechaFactura.EditValue),
                        esGlobal,
                        globalPeriodicidad,
                        globalMeses,
                        globalAnio,
                        serieFactura);
                }

                if (esGlobal)
                {
                    // Runs after either insert path, so the global period data is set even when
                    // spFacturaCrear created the row.
                    AplicarDatosFacturaGlobal(idFactura, trx, globalPeriodicidad, globalMeses, globalAnio);
                }

                if (Reemision is not null)
                {
                    // Only when reissuing: stores the cancelled invoice's UUID on the new row. A
                    // missing column throws here and the whole save rolls back.
                    EscribirSustitucion(trx, idFactura, Reemision.UuidCancelada);
                }

                // Does nothing when Facturas has none of the candidate note columns.
                AplicarObservacionesFactura(idFactura, trx);

                // Each ticket is checked while the lock taken earlier is held. The first ticket
                // that fails aborts the save with its id in the message, and every link already
                // inserted is rolled back.
                foreach (int ventaId in ventaIds)
                {
                    // Derecho a facturar antes del ligado y del detalle.
                    if (!BloquearSiTicketYaFacturado(ventaId, trx, out string motivoDer))
                    {
                        throw new InvalidOperationException($"Ticket {ventaId}: {motivoDer}");
                    }

                    using SqlCommand linkCmd = new SqlCommand("INSERT INTO FacturasVentas (IdFactura, IdVenta) VALUES (@IdFactura, @IdVenta)", conn, trx);
                    linkCmd.Parameters.AddWithValue("@IdFactura", idFactura);
                    linkCmd.Parameters.AddWithValue("@IdVenta", ventaId);
                    // One FacturasVentas row is written for each entry in ventaIds.
                    linkCmd.ExecuteNonQuery();
                }

                // El descuento pactado entra como concepto de descuento en el detalle.
                decimal descuentoPct = esGlobal ? 0m : DescuentoPactado();
                // There are three detail modes. The agreed discount never applies to a global
                // invoice, because descuentoPct is forced to 0 there. A nominative invoice can
                // group repeated products when the configuration asks for it. Otherwise the detail
                // is copied ticket by ticket.
                if (descuentoPct > 0m)
                {
                    // descuentos is the per-ticket discount list that DescuentoPactadoService
                    // records. The document label passed to it is serieFactura + folio, so series
                    // A with folio 12 gives A12.
                    IReadOnlyList<DescuentoFacturaConsolidada.DescuentoDeTicket> descuentos =
                        InsertarDetalleConDescuento(trx, idFactura, ventaIds, descuentoPct);
                    // Both grouped modes mark the concepts after inserting them; the per-ticket
                    // mode below does not call MarcarConceptosDelDetalle.
                    MarcarConceptosDelDetalle(trx, idFactura);
                    // El descuento se registra en la misma transacción, por ticket, con la factura.
                    DescuentoPactadoService.RegistrarEnTx(
                        trx, idFactura, serieFactura + folio, _clienteIdSeleccionado ?? 0,
                        descuentos, Program.UsuarioActual?.IdUsuario);
                }
                else if (!esGlobal && ConsolidadaConfig.JuntaRenglonesRepetidos)
                {
                    // Los tickets de un mismo producto se pasan en un solo concepto, con la SUMA de lo que cada uno
                    // vendió (vendieron 200 del mismo producto y el XML pasa un renglón con 200).
                    InsertarDetalleNominativoAgrupado(trx, idFactura, ventaIds);
                    MarcarConceptosDelDetalle(trx, idFactura);
                }
                else
                {
                    // Tickets are processed in the order given. Global tickets get consolidated
                    // concepts, and nominative ones copy the ticket's lines.
                    foreach (int ventaId in ventaIds)
                    {
                        // La factura global usa conceptos consolidados: importe SIN impuesto y la base de IVA
                        // tomada del ticket (SAT, regla 2.7.1.47).
                        if (esGlobal)
                        {
                            InsertarDetalleGlobalConsolidado(trx, idFactura, ventaId);
                        }
                        else
                        {
                            InsertarDetalleFacturaDesdeVenta(trx, idFactura, ventaId);
                        }
                    }
                }

                // Los totales de Facturas se recalculan desde el detalle, para que coincidan con lo que
                // el PAC sella desde el XML.
                RecalcularTotalesFacturaDesdeDetalle(trx, idFactura);

                // The commit comes only after the totals are recalculated, so the stored totals
                // match the detail.
                trx.Commit();
                return idFactura;
            }
            catch
            {
                // Rolls back, then rethrows so the caller still gets the original exception.
                trx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Writes the form's document notes into the first note column that Facturas has. Null
        /// notes become an empty string, and surrounding spaces are trimmed.
        /// </summary>
        private void AplicarObservacionesFactura(int idFactura, SqlTransaction trx)
        {
            string? col = ObtenerColumnaObservacionesFactura(trx);
            if (string.IsNullOrWhiteSpace(col))
            {
                return;
            }

            // The column name is concatenated into the SQL, but it can only be one of the fixed
            // names returned by ObtenerColumnaObservacionesFactura, and it is bracketed.
            using var cmd = new SqlCommand(
                "UPDATE Facturas SET [" + col + "] = @Observaciones WHERE IdFactura = @IdFactura", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@Observaciones", (_observacionesDocumento ?? string.Empty).Trim());
            cmd.Parameters.AddWithValue("@IdFactura", idFactura);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Checks the names in order and returns the first that exists, so if both Observaciones
        /// and Notas exist, Observaciones wins. Returns null when none exists.
        /// </summary>
        private static string? ObtenerColumnaObservacionesFactura(SqlTransaction trx)
        {
            foreach (string candidata in new[] { "Observaciones", "Comentario", "Comentarios", "Notas", "Nota" })
            {
                if (ColumnaExiste("Facturas", candidata, trx))
                {
                    return candidata;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the INSERT from the live schema: only the columns present in dbo.Facturas are
        /// filled, so optional ones such as the global period fields are skipped on tables without
        /// them. serie is "A" when the caller omits it. The SCOPE_IDENTITY of the insert comes back
        /// as int.
        /// </summary>
        private static int CrearFacturaDirecta(
            SqlTransaction trx,
            int folio,
            int idCliente,
            decimal subtotal,
            decimal iva,
            decimal total,
            string formaPago,
            string metodoPago,
            string usoCfdi,
            string lugarExpedicion,
            DateTime fecha,
            bool esFacturaGlobal,
            string? globalPeriodicidad,
            string? globalMeses,
            string? globalAnio,
            string serie = "A")
        {
            var columnas = ObtenerColumnasTabla("Facturas", trx);
            var valores = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

            // Quietly drops any column the table lacks, and writes null values as DBNull.
            void Add(string col, object? val)
            {
                if (columnas.Contains(col))
                {
                    valores[col] = val ?? DBNull.Value;
                }
            }

            Add("Serie", serie);
            Add("Folio", folio);
            Add("Fecha", fecha);
            Add("IdCliente", idCliente);
            Add("IdVenta", DBNull.Value);
            Add("Subtotal", subtotal);
            Add("IVA", iva);
            Add("Total", total);
            Add("FormaPago", formaPago);
            Add("MetodoPago", metodoPago);
            Add("UsoCFDI", usoCfdi);
            Add("LugarExpedicion", lugarExpedicion);
            Add("Moneda", "MXN");
            Add("TipoCambio", 1m);
            Add("Estatus", "Pendiente Timbrado");
            // A placeholder made of the prefix PEND- and a new GUID as 32 hex digits, so each
            // pending row gets a distinct non-null UUID.
            Add("UUID", $"PEND-{Guid.NewGuid():N}");
            Add("EsFacturaGlobal", esFacturaGlobal);
            // The period fields are only stored for a global invoice; otherwise they are null and
            // written as DBNull.
            Add("GlobalPeriodicidad", esFacturaGlobal ? globalPeriodicidad : null);
            Add("GlobalMeses", esFacturaGlobal ? globalMeses : null);
            Add("GlobalAnio", esFacturaGlobal ? globalAnio : null);

            // Happens when dbo.Facturas does not exist or has none of these columns, since
            // ObtenerColumnasTabla then returns an empty set.
            if (valores.Count == 0)
            {
                throw new InvalidOperationException("No se pudo preparar inserción en tabla Facturas.");
            }

            string colsSql = string.Join(", ", valores.Keys.Select(c => "[" + c + "]"));
            // Parameters are named by position, @p0, @p1 and so on. The foreach below relies on
            // the dictionary enumerating its entries in the same order as the Keys used here.
            string paramsSql = string.Join(", ", valores.Keys.Select((_, i) => $"@p{i}"));
            string insertSql = $"INSERT INTO Facturas ({colsSql}) VALUES ({paramsSql}); SELECT CAST(SCOPE_IDENTITY() AS INT);";

            using var cmd = new SqlCommand(insertSql, trx.Connection, trx);
            int i = 0;
            foreach (var kv in valores)
            {
                cmd.Parameters.AddWithValue($"@p{i++}", kv.Value ?? DBNull.Value);
            }

            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Looks up a stored procedure in the dbo schema with OBJECT_ID and type 'P', on the
        /// transaction's own connection. Returns true only when it exists.
        /// </summary>
        private static bool ProcedimientoExiste(string nombre, SqlTransaction trx)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@sp, 'P') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@sp", $"dbo.{nombre}");
            var result = cmd.ExecuteScalar() ?? 0;
            return Convert.ToInt32(result) == 1;
        }

        /// <summary>
        /// Matching is by error number and by the text of the message. A duplicate-key error whose
        /// message does not mention both Facturas and (&lt;NULL&gt;) is not caught by the fallback
        /// and aborts the save.
        /// </summary>
        private static bool EsErrorUniquePorNullEnFacturas(SqlException ex)
        {
            // 2627/2601 son de índice único; aquí solo cuenta el que reporta el valor (<NULL>) en Facturas.
            if (ex.Number != 2627 && ex.Number != 2601)
            {
                return false;
            }

            string msg = ex.Message ?? string.Empty;
            return msg.Contains("Facturas", StringComparison.OrdinalIgnoreCase)
                && (msg.Contains("(<NULL>)", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the column names of dbo.&lt;tabla&gt;, compared case-insensitively. The set is
        /// empty when the table is missing, because OBJECT_ID then yields null.
        /// </summary>
        private static HashSet<string> ObtenerColumnasTabla(string tabla, SqlTransaction trx)
        {
            var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = new SqlCommand(
                "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@tb, 'U')",
                trx.Connection,
                trx);
            cmd.Parameters.AddWithValue("@tb", $"dbo.{tabla}");
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                cols.Add(rd.GetString(0));
            }
            return cols;
        }

        /// <summary>
        /// Global mode depends only on the RFC text box, so both the UI and
        /// GuardarFacturaConsolidada follow whatever RFC is currently loaded.
        /// </summary>
        private bool EsFacturaGlobalPublicoGeneral()
        {
            return IxriZo.Fiscal.CfdiPublicoGeneral.EsRfcGenerico(txtRFC.Text);
        }

        /// <summary>
        /// Uses the dates of the tickets found in _dtVentas; ids missing from the grid are ignored.
        /// With no dates found it returns DateTime.MinValue.
        /// </summary>
        private DateTime CalcularFinPeriodo(List<int> ventaIds, string periodicidad)
        {
            List<DateTime> fechas = ventaIds
                .Select(id => _dtVentas.AsEnumerable().FirstOrDefault(r => Convert.ToInt32(r["IdVenta"]) == id))
                .Where(r => r != null)
                .Select(r => Convert.ToDateTime(r!["Fecha"]).Date)
                .OrderBy(d => d)
                .ToList();

            int UltimoDiaMes(DateTime d) => DateTime.DaysInMonth(d.Year, d.Month);

            if (fechas.Count == 0)
            {
                return DateTime.MinValue;
            }

            DateTime primera = fechas.First();
            DateTime ultima = fechas.Last();

            DateTime fin;
            // "03" ends on the 15th or at month end depending on the first ticket's day, "04" at
            // the first ticket's month end, and "05" at the end of its two-month block. Any other
            // value, null included, ends on the last ticket's date. Example for "03": a first
            // ticket on day 20 ends on the month's last day, one on day 10 ends on the 15th.
            switch ((periodicidad ?? "").Trim())
            {
                case "03":
                    fin = primera.Day > 15
                        ? new DateTime(primera.Year, primera.Month, UltimoDiaMes(primera))
                        : new DateTime(primera.Year, primera.Month, 15);
                    break;
                case "04":
                    fin = new DateTime(primera.Year, primera.Month, UltimoDiaMes(primera));
                    break;
                case "05":
                    fin = UltimoDiaBimestre(primera);
                    break;
                default:
                    fin = ultima;
                    break;
            }

            // Adding one day and subtracting one second gives 23:59:59 of fin, so sales timed
            // during the end day fall inside the period.
            return fin.Date.AddDays(1).AddSeconds(-1);
        }

        /// <summary>
        /// Blocks start at odd months. Month 3 gives (2/2)*2+2 = 4, month 4 gives (3/2)*2+2 = 4,
        /// and month 12 gives 12. Returns the last day of that final month.
        /// </summary>
        private static DateTime UltimoDiaBimestre(DateTime d)
        {
            int mesFinal = (d.Month - 1) / 2 * 2 + 2;
            return new DateTime(d.Year, mesFinal, DateTime.DaysInMonth(d.Year, mesFinal));
        }

        /// <summary>
        /// Runs after a client is loaded. In global mode it disables the usage and payment combos
        /// and preselects S01 and 99 in them, though the save ignores both combos for a global
        /// invoice. There, usage is fixed at S01 and the form comes from the consolidation decision
        /// or stays empty.
        /// </summary>
        private void ActualizarModoFacturaGlobal()
        {
            bool esGlobal = EsFacturaGlobalPublicoGeneral();
            cmbPeriodicidadGlobal.Enabled = esGlobal;
            lblPeriodicidadGlobal.Enabled = esGlobal;
            cmbUsoCFDI.Enabled = !esGlobal;
            cmbFormaPago.Enabled = !esGlobal;
            grpFactura.Text = esGlobal ? TituloFacturaGlobal : TituloFacturaNormal;
            if (esGlobal)
            {
                SeleccionarComboPorClave(cmbUsoCFDI, "S01");
                SeleccionarComboPorClave(cmbFormaPago, "99");
            }
            ActualizarDisponibilidadDescuentoLote();
            ActualizarTotales();
        }

        /// <summary>
        /// Sets up counter-sales mode: the pending-only filter, the proposed period and the
        /// public-general client. If that client is not found or the lookup throws, the message
        /// turns red and asks the user to create or pick one.
        /// </summary>
        private void PrepararVentasDeMostrador()
        {
            Text = "Facturar ventas de mostrador (factura global)";
            chkSoloPendientes.Checked = true;
            // Mensual es la periodicidad propuesta al entrar.
            SeleccionarComboPorClave(cmbPeriodicidadGlobal, "04");
            AplicarPeriodoPropuesto();
            // Al cambiar la periodicidad se propone el periodo nuevo y el grid queda vacío hasta volver a buscar.
            cmbPeriodicidadGlobal.SelectedIndexChanged += (_, _) =>
            {
                AplicarPeriodoPropuesto();
                // Replacing the table instead of clearing it also drops its columns; the grid
                // stays empty until the next search.
                _dtVentas = new DataTable("Ventas");
                gridControlVentas.DataSource = _dtVentas;
                ActualizarTotales();
            };

            int idPublico;
            try { idPublico = BuscarClientePublicoGeneral(); }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar(nameof(FacturacionMultipleFrm) + "." + nameof(BuscarClientePublicoGeneral), ex);
                // A failed lookup is logged and then treated like no client found.
                idPublico = 0;
            }

            if (idPublico > 0)
            {
                _clienteIdSeleccionado = idPublico;
                CargarDatosClienteSeleccionado();
                ActualizarModoFacturaGlobal();
                var (d1, d2) = PeriodoActual();
                lblMensaje.Text = $"Factura global de {PeriodoGlobal.Describir(d1, d2)}. Presione «Buscar»: " +
                                  "se marcan todos los tickets sin factura del periodo.";
            }
            else
            {
                // Las ventas de mostrador se facturan SIEMPRE con PÚBLICO EN GENERAL, y ese cliente tiene que estar activo.
                lblMensaje.Appearance.ForeColor = Color.DarkRed;
                lblMensaje.Text = "No hay un cliente activo con RFC XAXX010101000 (PÚBLICO EN GENERAL). " +
                                  "Dé de alta uno en Catálogos → Clientes o elíjalo con el botón de cliente.";
            }
        }

        /// <summary>
        /// Prepara el reenvío de una factura global cancelada: misma periodicidad que la cancelada y el periodo
        /// que contiene su primer ticket.
        /// </summary>
        private void PrepararReemision(ReemisionGlobal r)
        {
            Text = $"Volver a emitir la factura global {r.DocumentoCancelado}";
            chkSoloPendientes.Checked = true;

            // La misma periodicidad que la cancelada.
            string periodicidad = r.Periodicidad is "01" or "02" or "03" or "04" or "05" ? r.Periodicidad : "04";
            SeleccionarComboPorClave(cmbPeriodicidadGlobal, periodicidad);

            // El periodo de la que se canceló, no el de hoy.
            var (desde, hasta) = PeriodoGlobal.QueContiene(r.FechaPrimerTicket ?? HorarioSistema.Ahora(), periodicidad);
            dtFechaDesde.EditValue = desde;
            dtFechaHasta.EditValue = hasta;

            int idCliente = r.IdCliente;
            // When r.IdCliente is zero or negative, the public-general client is looked up
            // instead. If that fails too, the client selection stays as it was.
            if (idCliente <= 0)
            {
                try { idCliente = BuscarClientePublicoGeneral(); }
                catch (Exception ex) { IxriZo.Diagnostico.ErroresUi.Registrar(nameof(FacturacionMultipleFrm) + "." + nameof(PrepararReemision), ex); }
            }
            if (idCliente > 0)
            {
                _clienteIdSeleccionado = idCliente;
                CargarDatosClienteSeleccionado();
                ActualizarModoFacturaGlobal();
            }

            // The search runs right away, with the cancelled invoice's period already set.
            BuscarTickets();
        }

        /// <summary>
        /// Selects exactly the grid rows whose IdVenta is in idsVenta and returns how many
        /// requested ids had no row. Asking for 5, 6 and 7 with only 5 and 7 loaded returns 1.
        /// Duplicate ids count once.
        /// </summary>
        private int SeleccionarSolo(IReadOnlyList<int> idsVenta)
        {
            var esperados = new HashSet<int>(idsVenta);
            var puestos = new HashSet<int>();

            gridViewVentas.ClearSelection();
            // DataRowCount and GetDataRow work on the view's data rows, so rows hidden by a filter
            // are not selected and count as missing.
            for (int i = 0; i < gridViewVentas.DataRowCount; i++)
            {
                DataRow? renglon = gridViewVentas.GetDataRow(i);
                if (renglon is null)
                {
                    continue;
                }

                int id = Convert.ToInt32(renglon["IdVenta"]);
                if (esperados.Contains(id))
                {
                    gridViewVentas.SelectRow(i);
                    puestos.Add(id);
                }
            }

            return esperados.Count - puestos.Count;
        }

        /// <summary>
        /// Liga la factura nueva con la cancelada (Facturas.UuidSustituye) dentro de la misma transacción.
        /// Si la columna no está, la operación se detiene aquí.
        /// </summary>
        private static void EscribirSustitucion(SqlTransaction trx, int idFactura, string uuid)
        {
            // A missing column throws, which makes GuardarFacturaConsolidada roll back the whole
            // invoice.
            if (!ColumnaExiste("Facturas", "UuidSustituye", trx))
            {
                throw new InvalidOperationException(
                    "Falta la columna Facturas.UuidSustituye (versión 1.9.357): ejecute «Verificar/Reparar tablas» antes " +
                    "de volver a emitir la global.");
            }
            // The update runs through sp_executesql with typed parameters, the UUID as
            // NVARCHAR(40).
            using var cmd = new SqlCommand(
                "EXEC sp_executesql N'UPDATE dbo.Facturas SET UuidSustituye = @u WHERE IdFactura = @f', " +
                "N'@u NVARCHAR(40), @f INT', @u = @u, @f = @f", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@u", uuid);
            cmd.Parameters.AddWithValue("@f", idFactura);
            cmd.ExecuteNonQuery();
        }

        private void AplicarPeriodoPropuesto()
        {
            // El periodo que toca hoy según la periodicidad seleccionada.
            var (desde, hasta) = PeriodoGlobal.Propuesto(HorarioSistema.Ahora(), ObtenerPeriodicidadSeleccionada());
            dtFechaDesde.EditValue = desde;
            dtFechaHasta.EditValue = hasta;
        }

        private (DateTime desde, DateTime hasta) PeriodoActual()
        {
            return (Convert.ToDateTime(dtFechaDesde.EditValue).Date, Convert.ToDateTime(dtFechaHasta.EditValue).Date);
        }

        /// <summary>
        /// Opens its own connection, outside any save transaction, and returns 0 when no client
        /// matches.
        /// </summary>
        private static int BuscarClientePublicoGeneral()
        {
            // Con varios PÚBLICO EN GENERAL activos se prefiere el cliente de mostrador predeterminado;
            // después, el de menor IdCliente.
            using SqlConnection conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(nameof(BuscarClientePublicoGeneral));
            bool tieneActivo;
            using (var colCmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Clientes','Activo') IS NULL THEN 0 ELSE 1 END", conn))
            {
                // When Clientes has no Activo column the active filter is left out. Where the
                // column exists, a null Activo counts as active.
                tieneActivo = Convert.ToInt32(colCmd.ExecuteScalar() ?? 0) == 1;
            }

            using SqlCommand cmd = new SqlCommand(
                "\r\nSELECT TOP 1 c.IdCliente\r\n"
                + "  FROM dbo.Clientes c\r\n"
                + " WHERE UPPER(LTRIM(RTRIM(ISNULL(c.RFC, '')))) = @rfc"
                + (tieneActivo ? " AND ISNULL(c.Activo, 1) = 1" : "") + "\r\n"
                + " ORDER BY CASE WHEN c.IdCliente = @pred THEN 0 ELSE 1 END, c.IdCliente",
                conn);
            // The RFC is compared after trimming and uppercasing, with a null RFC treated as
            // empty.
            cmd.Parameters.AddWithValue("@rfc", "XAXX010101000");
            cmd.Parameters.AddWithValue("@pred", IxriZo.Clientes.ClienteMostrador.IdPredeterminado());
            object? result = cmd.ExecuteScalar();
            return result == null || result == DBNull.Value ? 0 : Convert.ToInt32(result);
        }

        /// <summary>
        /// Selects the first item whose text starts with clave, ignoring case. With no match, the
        /// current selection is left as it was.
        /// </summary>
        private static void SeleccionarComboPorClave(DevExpress.XtraEditors.ComboBoxEdit combo, string clave)
        {
            foreach (var item in combo.Properties.Items)
            {
                var texto = item?.ToString() ?? string.Empty;
                if (texto.StartsWith(clave, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    break;
                }
            }
        }
    }
}
