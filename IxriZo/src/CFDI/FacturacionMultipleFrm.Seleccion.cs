/*
 * Drives ticket selection for the consolidated invoice: it sets up the sales grid, lets the user
 * pick a client through a modal search, keeps running totals and live global-invoice validation as
 * rows are checked, and runs the generation click. The click filters the selected sale ids through
 * several rules, each of which may remove tickets or abort, then builds a consolidated batch,
 * applies any agreed discount and resolves payment method. After the user confirms a summary, it
 * saves and stamps the invoice. `_clienteIdSeleccionado`, `_dtVentas` and
 * `_operacionFacturaEnCurso` are shared across these steps.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using IxriZo.Helpers;

namespace IxriZo.CFDI
{  public partial class FacturacionMultipleFrm : DevExpress.XtraEditors.XtraForm
  {    

    private int ContarTicketsConRemanentePendiente(SqlConnection cnn)
    {
      try
      {
        // When detail tracking is off there is nothing to look up, so the count is zero without
        // touching the database.
        if (!_usaFacturasVentasDetalle) return 0;
        string sql = @"
SELECT COUNT(*)
FROM (
    SELECT DISTINCT fvd.IdVenta
    FROM dbo.FacturasVentasDetalle fvd
    JOIN Ventas v ON v.IdVenta = fvd.IdVenta
    WHERE v.Cancelada = 0";
        // Each date clause is appended only when its editor has a value, and the same conditions
        // gate the parameters below, so the SQL and parameter list must stay in step.
        if (dtFechaDesde.EditValue != null && dtFechaDesde.EditValue != DBNull.Value)
          sql += " AND v.Fecha >= @FechaDesde";
        if (dtFechaHasta.EditValue != null && dtFechaHasta.EditValue != DBNull.Value)
          sql += " AND v.Fecha <= @FechaHasta";
        // The billability condition comes from the recharge rules with alias "a"; the LEFT JOIN
        // means lines without an article still reach that condition.
        sql += @"
      AND EXISTS (
          SELECT 1 FROM DetalleVentas dv
          LEFT JOIN Articulos a ON a.IdArticulo = dv.IdArticulo
          WHERE dv.IdVenta = fvd.IdVenta
            AND " + Core.Recargas.FacturaRecarga.CondicionSeFacturaSql("a") + @"
            AND NOT EXISTS (
                SELECT 1 FROM dbo.FacturasVentasDetalle m
                WHERE m.IdVenta = dv.IdVenta AND m.LineaVenta = dv.Linea)
      )
) q";
        using var cmd = new SqlCommand(sql, cnn);
        if (dtFechaDesde.EditValue != null && dtFechaDesde.EditValue != DBNull.Value)
          cmd.Parameters.AddWithValue("@FechaDesde", Convert.ToDateTime(dtFechaDesde.EditValue).Date);
        if (dtFechaHasta.EditValue != null && dtFechaHasta.EditValue != DBNull.Value)
          cmd.Parameters.AddWithValue("@FechaHasta", Convert.ToDateTime(dtFechaHasta.EditValue).Date);
        // A null scalar is turned into 0 before conversion.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
      }
      catch
      {
        // Any failure, including a missing table, is reported as zero pending tickets rather than
        // raised.
        return 0;
      }
    }

    /// <summary>
    /// Field names must match the columns of the bound sales table; names that are not present are
    /// silently skipped by ConfigurarColumna.
    /// </summary>
    private void ConfigurarColumnasGrid() {
            // Width 0 together with visible false keeps the id columns in the data for later
            // lookups while hiding them from the user.
            ConfigurarColumna("IdVenta", "",0,false,"" );
            ConfigurarColumna("IdCliente", "",0,false,"" );
            ConfigurarColumna("Folio", "Folio", 110, true);
            ConfigurarColumna("Fecha", "Fecha", 90,true, "dd/MM/yyyy");
            ConfigurarColumna("Hora", "Hora", 65);
            ConfigurarColumna("Cliente", "Cliente", 200);
            ConfigurarColumna("Subtotal", "Subtotal", 100,true, "N2");
            ConfigurarColumna("IVA", "IVA", 80,true, "N2");
            ConfigurarColumna("Total", "Total", 110,true, "N2");
            ConfigurarColumna("EstatusFactura", "Estatus", 90);

            gridViewVentas.OptionsBehavior.Editable = false;
            gridViewVentas.OptionsView.ShowGroupPanel = false;
            gridViewVentas.OptionsView.ShowFooter = true;
            // Checkbox multi-select is what feeds GetSelectedRows in the totals and the generation
            // click.
            gridViewVentas.OptionsSelection.MultiSelect = true;
            gridViewVentas.OptionsSelection.MultiSelectMode = GridMultiSelectMode.CheckBoxRowSelect;
                 // The footer sum covers all grid rows, not just the checked ones; the
                 // checked-only totals are shown in the text boxes.
                 var colTotal = gridViewVentas.Columns["Total"];
            if (colTotal != null)
            {
                colTotal.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.Sum;
                colTotal.SummaryItem.DisplayFormat = "Total: {0:N2}";
            }
        }

    private void ConfigurarColumna(string fieldName, string caption, int width,  
                                  bool visible = true, string format = "")
        {
            var column = gridViewVentas.Columns[fieldName];
            if (column != null) {
                column.Caption = caption;
                column.Width = width;
                // A column is shown only if it is requested visible and has positive width, so
                // ("IdVenta", width 0) stays hidden even if visible were true.
                column.Visible = visible && width > 0;

                if (!string.IsNullOrEmpty(format))
                {
                    // Formats starting with N or C are numeric; anything else, such as
                    // "dd/MM/yyyy", is treated as a date pattern. An empty format leaves the
                    // column's display format untouched.
                    if (format.StartsWith("N") || format.StartsWith("C")) {
                        column.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                        column.DisplayFormat.FormatString = format;
                    } else { 
                        column.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime; 
                        column.DisplayFormat.FormatString = format;
                    }
                }
            }
        }

    private void btnBuscarCliente_Click(object sender, EventArgs e)
    {
      MostrarBuscadorClientes();
    }

    /// <summary>
    /// Builds a modal client search dialog in code; choosing a row stores the client id and fills
    /// the receptor fields on this form.
    /// </summary>
    private void MostrarBuscadorClientes()
    {
      var frm = new DevExpress.XtraEditors.XtraForm {
            Text = "Buscar Cliente",
            Size = new Size(860, 480),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };

        var txtQ = new DevExpress.XtraEditors.TextEdit { Location = new Point(70, 12), Width = 480 };
        var lbl = new DevExpress.XtraEditors.LabelControl { Text = "Buscar:", Location = new Point(12, 15) };
        var btn = new DevExpress.XtraEditors.SimpleButton { Text = "Buscar", Location = new Point(560, 10), Width = 90 };

        var grid = new DataGridView {
            Location = new Point(12, 45),
            Size = new Size(820, 380),
            ReadOnly = true,
            AllowUserToAddRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };

        frm.Controls.AddRange(new Control[] { lbl, txtQ, btn, grid });

        // Runs the search on a fresh connection each time and rebinds the grid; IdCliente is kept
        // in the data for selection but hidden.
        Action cargar = () => {
            var dt = new DataTable();
            using (var cnn = SqlConnectionFactory.OpenNew("CFDI.FacturacionMultipleFrm.MostrarBuscadorClientes", IxriZo.Diagnostico.RutaArchivoFuente.Relativa()))
            {
                string sql = @"SELECT IdCliente, Nombre, rfc, email, Telefono, Domicilio, UsoCFDI 
                       FROM Clientes 
                       WHERE (@q = '' OR Nombre LIKE @q OR rfc LIKE @q) 
                       ORDER BY Nombre";
                using var adapter = new SqlDataAdapter(sql, cnn);
                // The typed text is trimmed and wrapped in wildcards, so it matches anywhere in
                // the name or RFC.
                adapter.SelectCommand.Parameters.AddWithValue("@q", "%" + txtQ.Text.Trim() + "%");
                adapter.Fill(dt);
            }
            grid.DataSource = dt;
            if (grid.Columns["IdCliente"] != null) grid.Columns["IdCliente"].Visible = false;
        };

        btn.Click += (s, x) => cargar();
        // Enter in the text box goes through the button so both paths share the same search.
        txtQ.KeyDown += (s, x) => { if (x.KeyCode == Keys.Enter) { x.SuppressKeyPress = true; btn.PerformClick(); } };
        // The dialog closes even when no valid row is current, leaving the previous client
        // selection untouched.
        Action elegir = () => {
            if (grid.CurrentRow?.DataBoundItem is DataRowView drv && drv["IdCliente"] != DBNull.Value)
            {
                _clienteIdSeleccionado = Convert.ToInt32(drv["IdCliente"]);
                CargarDatosClienteSeleccionado();
            }
            frm.Close();
        };
        grid.DoubleClick += (s, x) => elegir();
        grid.KeyDown += (s, x) => { if (x.KeyCode == Keys.Enter) { x.SuppressKeyPress = true; elegir(); } };

        // The list loads once before the dialog is shown, with whatever text the box holds, which
        // is empty at this point.
        cargar();
        frm.ShowDialog(this);
    }

    /// <summary>
    /// Selects the first combo item whose text begins with the given code; with no match, the
    /// previous selection stays.
    /// </summary>
    private void SeleccionarRegimen(string codigo)
    {
      if (string.IsNullOrWhiteSpace(codigo)) return;

      foreach (var item in cmbRegimenReceptor.Properties.Items)
      {
        if (item.ToString().StartsWith(codigo))
        {
          cmbRegimenReceptor.SelectedItem = item;
          break;
        }
      }
    }

    private void CargarDatosClienteSeleccionado()
    {
      // Works only with a positive client id; otherwise the receptor fields keep their current
      // values.
      if (!_clienteIdSeleccionado.HasValue || _clienteIdSeleccionado <= 0) return;

      // Optional columns are probed first so the query works on schemas with or without
      // RazonSocial and RegimenFiscalReceptor. When the regime is missing, an empty string is
      // returned, which SeleccionarRegimen ignores.
      bool tieneRazonSocial = ColumnaExiste("Clientes", "RazonSocial");
      bool tieneRegimen = ColumnaExiste("Clientes", "RegimenFiscalReceptor");
      string cpExpr = CfdiSchemaResolver.ObtenerExpresionCodigoPostalCliente();
      // El nombre designado para factura manda sobre el comercial.
      string sql = @"SELECT " + (tieneRazonSocial ? "ISNULL(NULLIF(RazonSocial, ''), Nombre)" : "Nombre") + @" AS NombreFacturacion, rfc, email, " + cpExpr + @" AS CodigoPostalFiscal, " +
                   (tieneRegimen ? "RegimenFiscalReceptor" : "CAST('' AS varchar(10))") +
                   " AS RegimenFiscalReceptor FROM Clientes WHERE IdCliente = @Id";

      using var cnn = SqlConnectionFactory.OpenNew();
      using var cmd = new SqlCommand(sql, cnn);
      cmd.Parameters.AddWithValue("@Id", _clienteIdSeleccionado.Value);

      using var rd = cmd.ExecuteReader();
      // An id with no matching row leaves the fields as they were.
      if (!rd.Read()) return;

      // Database nulls come back as DBNull, whose ToString is empty, so each box gets an empty
      // string rather than failing.
      txtClienteNombre.Text = rd["NombreFacturacion"]?.ToString() ?? "";
      txtRFC.Text = rd["rfc"]?.ToString() ?? "";
      txtEmail.Text = rd["email"]?.ToString() ?? "";
      txtCP.Text = rd["CodigoPostalFiscal"]?.ToString() ?? "";
      string regimen = rd["RegimenFiscalReceptor"]?.ToString() ?? "";
      SeleccionarRegimen(regimen);
    }

    private void gridViewVentas_SelectionChanged(object sender, DevExpress.Data.SelectionChangedEventArgs e)
    {
      ActualizarTotales();
    }

    /// <summary>
    /// Sums Subtotal, IVA and Total over checked data rows; negative handles are group rows and are
    /// skipped. With two tickets of 116.00 each, Total shows $232.00.
    /// </summary>
    private void ActualizarTotales()
    {
      var selectedRows = gridViewVentas.GetSelectedRows();
      
      decimal subtotal = 0;
      decimal iva = 0;
      decimal total = 0;
      int ticketCount = 0;

      foreach (int handle in selectedRows)
      {
        if (handle >= 0)
        {
          DataRow row = gridViewVentas.GetDataRow(handle);
          if (row != null)
          {
            subtotal += ToDecimal(row["Subtotal"]);
            iva += ToDecimal(row["IVA"]);
            total += ToDecimal(row["Total"]);
            ticketCount++;
          }
        }
      }

      txtTicketsSeleccionados.Text = ticketCount.ToString();
      txtSubtotal.Text = $"${subtotal:N2}";
      txtIVA.Text = $"${iva:N2}";
      txtTotal.Text = $"${total:N2}";

      // Revalidates the global invoice after every selection change so the generate button
      // reflects the current choice.
      ActualizarValidacionGlobalEnVivo(ticketCount, selectedRows.Length > 0);
    }

/// <summary>
/// Retroalimentación inmediata al elegir tickets:
///   global válida, a la espera de tickets, o bloqueada con su causa.
/// </summary>
private void ActualizarValidacionGlobalEnVivo(int ticketsSeleccionados, bool haySeleccion)
{
      // Outside a public-general global invoice, there is no period check; the label just reports
      // how many tickets are loaded, and generating stays enabled.
      if (!EsFacturaGlobalPublicoGeneral())
  {
                lblMensaje.Appearance.ForeColor = Color.DarkBlue;
                lblMensaje.Text = $"{_dtVentas.Rows.Count} ticket(s) disponible(s).";
                btnGenerarFactura.Enabled = true;
                return;
            }

    // With nothing checked, the button is left enabled; the other checks in the click handler
    // handle empty selections.
    if (!haySeleccion || ticketsSeleccionados <= 0)
    {
        lblMensaje.Appearance.ForeColor = Color.DarkBlue;
        lblMensaje.Text = "Factura global: seleccione tickets para validar el periodo fiscal.";
        btnGenerarFactura.Enabled = true;
        return;
    }

    // Only the reason is used here; when the period check fails, the button is disabled and the
    // reason is shown in red.
    var ids = ObtenerVentasSeleccionadas();
    bool esGlobal = ValidarPeriodoFiscalGlobal(
        ids, out _, out _, out _, out string motivo);

    if (esGlobal)
    {
        lblMensaje.Appearance.ForeColor = Color.DarkGreen;
        lblMensaje.Text =
            $"Factura global válida ({cmbPeriodicidadGlobal.Text}).";
        btnGenerarFactura.Enabled = true;
    }
    else
    {
        lblMensaje.Appearance.ForeColor = Color.DarkRed;
        lblMensaje.Text = "Factura global: " + motivo;
        btnGenerarFactura.Enabled = false;
    }
}

    /// <summary>
    /// Collects IdVenta from checked data rows, skipping group rows, in selection order; later
    /// rules may shrink this list.
    /// </summary>
    private List<int> ObtenerVentasSeleccionadas()
    {
      var ids = new List<int>();
      foreach (int handle in gridViewVentas.GetSelectedRows())
      {
        if (handle >= 0)
        {
          DataRow row = gridViewVentas.GetDataRow(handle);
          if (row != null)
          {
            ids.Add(Convert.ToInt32(row["IdVenta"]));
          }
        }
      }
      return ids;
    }

    /// <summary>
    /// Each guard returns before the try, so an abort here never reaches the save, stamping or
    /// state reset.
    /// </summary>
    private async void btnGenerarFactura_Click(object sender, EventArgs e)
    {
            // Anti-doble-clic
            if (_operacionFacturaEnCurso)
            {
                return;
            }

            if (!ValidarDatos()) return;

            var ventaIds = ObtenerVentasSeleccionadas();

            // Both rules may remove tickets from ventaIds by reference; the no-tax rule can cancel
            // the whole operation, and the recharge rule only reports what it dropped.
            if (!AplicarReglaSinImpuestos(ref ventaIds, out List<string> avisosSinImpuestos)) return;
            AplicarReglaRecargas(ref ventaIds, out string avisoRecargas, out bool hayRecargas);
    // If every ticket was filtered out, the recharge notice is shown when one exists, since that
    // is the usual cause.
    if (ventaIds.Count == 0) {
                    lblMensaje.Text = "Ningún ticket de la selección tiene qué facturar.";
                    DevExpress.XtraEditors.XtraMessageBox.Show(avisoRecargas.Length > 0
                            ? avisoRecargas : "Ningún ticket de la selección tiene qué facturar.",
                        "Recargas y pagos de servicio",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
    // Discount and line checks run on the already filtered list and can each cancel.
    if (!RevisarDescuentoPactado(ventaIds)) return;
    if (!RevisarPartidasDelLote(ventaIds)) return;

    // Plazo de timbrado de la factura global tras el cierre del periodo.
    if (Reemision == null && EsFacturaGlobalPublicoGeneral()
        && ValidarPeriodoFiscalGlobal(ventaIds, out string periodicidad, out _, out _, out _))
    {
        // For a new global invoice whose period validates, an invoice date more than 24 hours
        // after the period end asks for confirmation; if the end is 31/01 00:00, a date of 01/02
        // 01:00 is 25 hours later and triggers the prompt. MinValue skips the check.
        const int plazoHoras = 24;
        // Without an invoice date in the editor, the system clock stands in for the invoice time.
        DateTime fechaFactura = txtFechaFactura.EditValue != null
            ? Convert.ToDateTime(txtFechaFactura.EditValue)
            : IxriZo.Configuracion.HorarioSistema.Ahora();
        DateTime finPeriodo = CalcularFinPeriodo(ventaIds, periodicidad);
        if (finPeriodo != DateTime.MinValue && fechaFactura > finPeriodo.AddHours(plazoHoras))
        {
            if (DevExpress.XtraEditors.XtraMessageBox.Show(
                $"La fecha de la factura ({fechaFactura:dd/MM/yyyy HH:mm}) excede el plazo de {plazoHoras} h posteriores al cierre del periodo " +
                $"({finPeriodo:dd/MM/yyyy}).\n\nEl SAT exige emitir la factura global dentro de ese plazo. ¿Continuar de todos modos?",
                "Plazo de timbrado (global)",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
        }
    }

    // The batch is built before the discount so the discount can be applied per ticket, and the
    // receptor is confirmed before any credit is computed.
    var lote = ArmarLoteConsolidado(ventaIds);
    if (!ConfirmarReceptorConsolidado(lote, EsFacturaGlobalPublicoGeneral())) return;

    var reparto = RepartoDelDescuento(ventaIds);
    string avisoDescuento = string.Empty;
    decimal descuentoAbonado = 0;
    if (reparto != null && reparto.Count > 0)
    {
        int receptor = _clienteIdSeleccionado.GetValueOrDefault();
        // Discount entries are summed per sale; two entries of 10 and 15 for sale 5 become 25 for
        // that ticket.
        var porTicket = reparto
            .GroupBy(d => d.IdVenta)
            .ToDictionary(g => g.Key, g => g.Sum(d => d.Total));
        lote = lote
            .Select(t => IxriZo.Core.Fiscal.DescuentoFacturaConsolidada.AplicarAlTicket(t, receptor, porTicket))
            .ToList();
        decimal totalDescuento = porTicket.Values.Sum();
        descuentoAbonado = totalDescuento;
        avisoDescuento = $"Descuento pactado: se abonan ${totalDescuento:N2} a la cuenta de {txtClienteNombre.Text.Trim()} en este " +
                         "momento. Lo que corresponde a tickets ya pagados le queda a su favor. Si la factura se cancela, el abono se deshace.";
    }

    // A null decision means the user cancelled method selection; the chosen decision is stored for
    // the later save.
    var decisionResuelta = ResolverMetodoConsolidado(lote, EsFacturaGlobalPublicoGeneral());
    if (!decisionResuelta.HasValue) return;
    var decision = decisionResuelta.Value;
    _decisionConsolidada = decision;

    // When no ticket was removed, the on-screen total already matches, so it is reused after
    // stripping the dollar sign. Otherwise the total is recomputed from the remaining rows. The
    // credited discount is then subtracted.
    decimal totalResumen = avisosSinImpuestos.Count == 0 && !hayRecargas
        ? ToDecimal(txtTotal.Text.Replace("$", ""))
        : _dtVentas.AsEnumerable()
            .Where(r => ventaIds.Contains(Convert.ToInt32(r["IdVenta"])))
            .Sum(r => ToDecimal(r["Total"]));
    totalResumen -= descuentoAbonado;

    // Mostrar resumen antes de facturar
    var sbResumen = new StringBuilder();
    sbResumen.Append("¿Generar factura consolidada?\n\n");
    sbResumen.Append($"Cliente:  {txtClienteNombre.Text}\n");
    sbResumen.Append($"RFC:      {txtRFC.Text}\n");
    sbResumen.Append($"Tickets:  {ventaIds.Count}\n");
    sbResumen.Append($"Folios:   {string.Join(", ", ventaIds.Select(id => id.ToString()))}\n");
    sbResumen.Append($"Total:    ${totalResumen:N2}\n");
    sbResumen.Append($"Método:   {decision.Metodo}");
    if (!string.IsNullOrWhiteSpace(decision.FormaSat))
        sbResumen.Append("   Forma: " + decision.FormaSat);
    sbResumen.Append("\n\n");
    sbResumen.Append(decision.Motivo);
    if (avisosSinImpuestos.Count > 0)
    {
        sbResumen.Append("\n\n");
        sbResumen.Append(IxriZo.Core.Fiscal.TicketSinImpuestos
            .AvisoGlobalSinEllos(avisosSinImpuestos));
    }
    if (avisoRecargas.Length > 0)
    {
        sbResumen.Append("\n\n");
        sbResumen.Append(avisoRecargas);
    }
    if (avisoDescuento.Length > 0)
    {
        sbResumen.Append("\n\n");
        sbResumen.Append(avisoDescuento);
    }

    // Anything but Yes stops here, before anything is written.
    if (DevExpress.XtraEditors.XtraMessageBox.Show(
        sbResumen.ToString(),
        "Confirmar Facturación",
        MessageBoxButtons.YesNo,
        MessageBoxIcon.Question) != DialogResult.Yes)
    {
        return;
    }

            try {
				// The try starts at the first write, so the finally always resets the busy state
				// even if saving or stamping throws.
				CambiarEstadoOperacion(true, "Generando factura consolidada...");

                int idFactura = GuardarFacturaConsolidada(ventaIds);
                bool timbradaOk = await TimbrarFacturaAsync(idFactura);

                // In reissue mode, the new invoice id and stamping result are handed back through
                // properties and the form closes with OK instead of refreshing.
                if (Reemision != null)
                {
                    // Reemisión global: se entrega lo emitido y se cierra la forma.
                    IdFacturaEmitida = idFactura;
                    GlobalNuevaTimbrada = timbradaOk;
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }

                // Reloading the tickets removes those just invoiced and resets the selection and
                // totals.
                BuscarTickets();
            } catch (Exception ex) {
                    // Errors are logged and shown, but an invoice saved before the failure is not
                    // rolled back here.
                    IxriZo.Diagnostico.ErroresUi.Registrar("FacturacionMultipleFrm.btnGenerarFactura_Click", ex, null);
                    lblMensaje.Text = "Error al generar factura";

                 DevExpress.XtraEditors.XtraMessageBox.Show(
                            $"Error al generar factura: {ex.Message}",
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
            }
			finally
			{
				CambiarEstadoOperacion(false);
			}
        }
  }
}
