/*
 * Windows form for a direct invoice: the customer, the SAT usage, payment form and method, and
 * hand-typed line items held in an in-memory table whose edits refresh the totals label. Facturar
 * validates the form, then saves the header with a new series folio and the line items in one
 * transaction as "Pendiente Timbrado", then stamps the invoice through CFDIService. _idFactura is
 * shared by showing, saving and stamping, so once an invoice is saved or loaded every later click
 * only stamps it again. The mode setters and PrecargarVentaPorFolio must run before the form is
 * shown, because OnLoad reads _administrar and OnShown reads _folioVenta. A preset sale folio
 * sends the user to the ticket-invoicing screen and then closes this form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Servicios;
using Microsoft.Data.SqlClient;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Factura directa (sin ticket): el cliente, la forma, el método y el uso del CFDI, y los
    /// conceptos capturados a mano. Se guarda «Pendiente Timbrado» con su folio y se timbra.
    /// También enseña una factura guardada (solo consulta), lista las facturas para administrarlas
    /// y, con el folio de una venta, manda a facturar ese ticket.
    /// </summary>
    public class FacturaCFDIFrm : XtraForm
    {
        private const string Titulo = "Factura directa";

        /// <summary>
        /// ValueMember makes SelectedValue the IdCliente that Validar checks and Guardar writes.
        /// </summary>
        private readonly ComboBox _cliente = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360, DisplayMember = "Nombre", ValueMember = "IdCliente" };
        private readonly ComboBoxEdit _uso = new() { Width = 260 };
        private readonly ComboBoxEdit _forma = new() { Width = 260 };
        private readonly ComboBoxEdit _metodo = new() { Width = 260 };
        private readonly DataGridView _conceptos = new() { Dock = DockStyle.Fill };
        private readonly Label _totales = new() { Dock = DockStyle.Bottom, Height = 24 };
        private readonly Button _facturar = new() { Text = "Facturar", Width = 120 };
        private readonly Button _cerrar = new() { Text = "Cerrar", Width = 120 };
        /// <summary>
        /// Backing table for the captured line items; Renglones, the totals and Guardar all read
        /// it, but only while it is the grid's data source.
        /// </summary>
        private readonly DataTable _tabla = new();
        private string? _folioVenta;
        /// <summary>La factura guardada que enseña la ventana: «Facturar» timbra ésa.</summary>
        private int? _idFactura;
        /// <summary>
        /// Set only by ConfigurarModoAdministrarFacturas; OnLoad then lists invoices instead of
        /// line items, and double-click opens one of them.
        /// </summary>
        private bool _administrar;

        public FacturaCFDIFrm()
        {
            Text = Titulo;
            StartPosition = FormStartPosition.CenterParent;
            Width = 960;
            Height = 600;

            _tabla.Columns.Add("Descripcion", typeof(string));
            _tabla.Columns.Add("ClaveProdServ", typeof(string));
            // These defaults fill new rows, so a fresh row already has quantity 1, rate 0.16 and
            // price 0, and it fails validation until a positive price is typed.
            _tabla.Columns.Add("ClaveUnidad", typeof(string)).DefaultValue = "H87";
            _tabla.Columns.Add("Cantidad", typeof(decimal)).DefaultValue = 1m;
            _tabla.Columns.Add("PrecioUnitario", typeof(decimal)).DefaultValue = 0m;
            _tabla.Columns.Add("TasaIva", typeof(decimal)).DefaultValue = 0.16m;
            _conceptos.DataSource = _tabla;
            // Fires on every row add or change, so the label follows each committed edit.
            _tabla.RowChanged += (_, _) => MostrarTotales();

            var datos = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 70 };
            datos.Controls.AddRange(new Control[] {
                new Label { Text = "Cliente:", AutoSize = true }, _cliente,
                new Label { Text = "Uso CFDI:", AutoSize = true }, _uso,
                new Label { Text = "Forma de pago:", AutoSize = true }, _forma,
                new Label { Text = "Método:", AutoSize = true }, _metodo });
            var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            // With RightToLeft flow, the first control added sits at the far right, so Cerrar ends
            // up to the right of Facturar.
            botones.Controls.Add(_cerrar);
            botones.Controls.Add(_facturar);
            // Docking is laid out in reverse order of addition, so the Fill grid, added first,
            // takes whatever space the top, bottom and totals strips leave.
            Controls.Add(_conceptos);
            Controls.Add(_totales);
            Controls.Add(datos);
            Controls.Add(botones);

            _facturar.Click += async (_, _) => await FacturarAsync();
            _cerrar.Click += (_, _) => Close();
            _conceptos.CellDoubleClick += (_, e) =>
            {
                // Only the invoice list has an int IdFactura cell, so the double-click does
                // nothing in capture mode.
                if (_administrar && e.RowIndex >= 0 && _conceptos.Rows[e.RowIndex].Cells["IdFactura"].Value is int id)
                    CargarFacturaExistente(id);
            };
        }

        /// <summary>Con el folio de una venta, al abrirse se manda a facturar ese ticket.</summary>
        public void PrecargarVentaPorFolio(string folioVenta) => _folioVenta = folioVenta?.Trim();

        /// <summary>Solo consulta: nada se edita ni se factura.</summary>
        public void ConfigurarModoSoloConsulta()
        {
            // Also blocks adding rows, so an empty new-row line cannot appear under a loaded
            // invoice.
            _conceptos.ReadOnly = true;
            _conceptos.AllowUserToAddRows = false;
            _cliente.Enabled = _uso.Enabled = _forma.Enabled = _metodo.Enabled = false;
            _facturar.Visible = false;
        }

        /// <summary>Buscar y administrar facturas: lista las últimas; doble clic abre una.</summary>
        public void ConfigurarModoAdministrarFacturas()
        {
            // Must be set before the form loads; OnLoad is where the list replaces the line-item
            // grid.
            _administrar = true;
            Text = "Buscar y administrar facturas";
            ConfigurarModoSoloConsulta();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                SatComboHelper.Cargar(_uso, s => s.ObtenerUsosCfdi(), new object[] { "G03 - Gastos en general" }, "G03");
                SatComboHelper.Cargar(_forma, s => s.ObtenerFormasPago(), new object[] { "01 - Efectivo" }, "01");
                SatComboHelper.Cargar(_metodo, s => s.ObtenerMetodosPago(), new object[] { "PUE - Pago en una sola exhibición" }, "PUE");
                // The catalogs, customers and invoice list share one catch that only logs, so the
                // form still opens with whatever loaded before the error.
                using var cnn = SqlConnectionFactory.OpenNew();
                var clientes = new DataTable();
                new SqlDataAdapter("SELECT IdCliente, ISNULL(Nombre, N'') + N' · ' + ISNULL(RFC, N'') AS Nombre FROM dbo.Clientes ORDER BY Nombre", cnn).Fill(clientes);
                _cliente.DataSource = clientes;
                // Clears the selection so that no customer is chosen by default and Validar makes
                // the user pick one.
                _cliente.SelectedIndex = -1;
                if (_administrar)
                {
                    var lista = new DataTable();
                    // Newest 200 invoices by id, with the customer left-joined so invoices without
                    // a customer still appear.
                    new SqlDataAdapter(@"SELECT TOP 200 f.IdFactura, ISNULL(f.Serie, N'') + CAST(f.Folio AS NVARCHAR(20)) AS Folio, f.Fecha,
       c.Nombre AS Cliente, f.Total, f.UUID FROM dbo.Facturas f LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente
 ORDER BY f.IdFactura DESC", cnn).Fill(lista);
                    // From here on, the grid no longer shows _tabla, so its rows and totals are
                    // not what the user sees.
                    _conceptos.DataSource = lista;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[FacturaCFDIFrm] no se pudieron leer los catálogos: " + ex.Message);
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Without a preset sale folio the form works as normal; otherwise it only forwards to
            // ticket invoicing.
            if (string.IsNullOrEmpty(_folioVenta)) return;
            // Un ticket se factura en su propia pantalla: así queda ligado a su venta.
            int? idVenta = null;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // When several sales share a folio, the one with the highest IdVenta is used.
                using var cmd = new SqlCommand("SELECT TOP 1 IdVenta FROM dbo.Ventas WHERE Folio = @f ORDER BY IdVenta DESC", cnn);
                cmd.Parameters.AddWithValue("@f", _folioVenta);
                if (cmd.ExecuteScalar() is { } v and not DBNull) idVenta = Convert.ToInt32(v);
            }
            catch (Exception ex) { AppLogger.Warn("[FacturaCFDIFrm] venta " + _folioVenta + ": " + ex.Message); }
            // A failed lookup is logged and also ends here, so the user sees the same "not found"
            // message.
            if (idVenta is null)
            {
                XtraMessageBox.Show(this, $"No se encontró la venta con folio {_folioVenta}.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (var frm = new FrmFacturarTicket())
            {
                frm.PreseleccionarVenta(idVenta.Value);
                frm.ShowDialog(this);
            }
            // The form closes after the ticket dialog whatever its result, because it was opened
            // only to forward.
            Close();
        }

        /// <summary>Enseña una factura guardada: su cliente, su folio y sus conceptos.</summary>
        public void CargarFacturaExistente(int idFactura)
        {
            // Set before the read, so later Facturar clicks skip validation and saving and stamp
            // this id even if the query below finds no row.
            _idFactura = idFactura;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(@"SELECT ISNULL(f.Serie, N'') + CAST(f.Folio AS NVARCHAR(20)), f.IdCliente, f.UsoCFDI, f.FormaPago, f.MetodoPago
  FROM dbo.Facturas f WHERE f.IdFactura = @id", cnn);
                cmd.Parameters.AddWithValue("@id", idFactura);
                using (var rd = cmd.ExecuteReader())
                {
                    // A missing invoice leaves the title, fields and grid unchanged.
                    if (!rd.Read()) return;
                    Text = "Factura " + rd.GetValue(0);
                    if (!rd.IsDBNull(1)) _cliente.SelectedValue = rd.GetValue(1);
                    SatComboHelper.Seleccionar(_uso, Convert.ToString(rd.GetValue(2)) ?? "");
                    SatComboHelper.Seleccionar(_forma, Convert.ToString(rd.GetValue(3)) ?? "");
                    SatComboHelper.Seleccionar(_metodo, Convert.ToString(rd.GetValue(4)) ?? "");
                }
                var detalle = new DataTable();
                using var da = new SqlDataAdapter(@"SELECT Descripcion, ClaveProdServ, ClaveUnidad, Cantidad, ValorUnitario AS PrecioUnitario,
       Importe, IVA, Total FROM dbo.FacturasDetalle WHERE IdFactura = @id", cnn);
                da.SelectCommand.Parameters.AddWithValue("@id", idFactura);
                da.Fill(detalle);
                _conceptos.DataSource = detalle;
                // These totals add the stored Importe, IVA and Total columns as they are and do
                // not recompute them from quantity and price.
                _totales.Text = $"Subtotal {detalle.AsEnumerable().Sum(r => Convert.ToDecimal(r["Importe"])):C2}   " +
                                $"IVA {detalle.AsEnumerable().Sum(r => Convert.ToDecimal(r["IVA"])):C2}   " +
                                $"Total {detalle.AsEnumerable().Sum(r => Convert.ToDecimal(r["Total"])):C2}";
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FacturaCFDIFrm.CargarFacturaExistente", "No se pudo leer la factura.", ex, "IdFactura=" + idFactura);
            }
        }

        /// <summary>
        /// Deleted rows are skipped because reading values from a deleted DataRow throws.
        /// </summary>
        private IEnumerable<DataRow> Renglones() => _tabla.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted);

        /// <summary>
        /// Rounds half away from zero to cents: 3 × 10.335 = 31.005 becomes 31.01, where banker's
        /// rounding would give 31.00.
        /// </summary>
        private static decimal Importe(DataRow r) => Math.Round((decimal)r["Cantidad"] * (decimal)r["PrecioUnitario"], 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Tax is taken from the already rounded amount and rounded again: 31.01 × 0.16 = 4.9616
        /// becomes 4.96.
        /// </summary>
        private static decimal Iva(DataRow r) => Math.Round(Importe(r) * (decimal)r["TasaIva"], 2, MidpointRounding.AwayFromZero);

        private void MostrarTotales()
        {
            // Rows with an empty numeric cell are left out so the casts in Importe and Iva cannot
            // fail while a row is half typed.
            decimal sub = Renglones().Where(r => r["Cantidad"] is decimal && r["PrecioUnitario"] is decimal && r["TasaIva"] is decimal).Sum(Importe);
            decimal iva = Renglones().Where(r => r["Cantidad"] is decimal && r["PrecioUnitario"] is decimal && r["TasaIva"] is decimal).Sum(Iva);
            _totales.Text = $"Subtotal {sub:C2}   IVA {iva:C2}   Total {sub + iva:C2}";
        }

        /// <summary>Lo que falta para facturar, antes de tocar la base; null si está completa.</summary>
        internal string? Validar()
        {
            // Checks run in order and return the first problem found, so the user fixes one thing
            // at a time.
            if (_cliente.SelectedValue is null) return "Elija el cliente de la factura.";
            if (SatComboHelper.ClaveDe(_uso.Text).Length == 0) return "Elija el uso del CFDI.";
            if (SatComboHelper.ClaveDe(_forma.Text).Length == 0) return "Elija la forma de pago.";
            if (SatComboHelper.ClaveDe(_metodo.Text).Length == 0) return "Elija el método de pago.";
            var renglones = Renglones().ToList();
            if (renglones.Count == 0) return "Capture al menos un concepto.";
            foreach (var r in renglones)
            {
                if (string.IsNullOrWhiteSpace(r["Descripcion"] as string)) return "Cada concepto necesita su descripción.";
                var clave = (r["ClaveProdServ"] as string ?? "").Trim();
                // The key is trimmed and must be exactly eight digits; "1234567" or "12A45678" are
                // rejected.
                if (clave.Length != 8 || !clave.All(char.IsDigit)) return $"La clave de producto o servicio «{clave}» debe tener 8 dígitos.";
                if (string.IsNullOrWhiteSpace(r["ClaveUnidad"] as string)) return "Cada concepto necesita su clave de unidad.";
                if (r["Cantidad"] is not decimal c || c <= 0m) return "La cantidad de cada concepto debe ser mayor que cero.";
                if (r["PrecioUnitario"] is not decimal p || p <= 0m) return "El precio de cada concepto debe ser mayor que cero.";
                // A zero rate passes; only quantity and price must be strictly positive.
                if (r["TasaIva"] is not decimal t || t < 0m) return "La tasa de IVA no puede ser negativa.";
            }
            return null;
        }

        private async System.Threading.Tasks.Task FacturarAsync()
        {
            // Commits the cell being edited so its value is in _tabla before validation and
            // saving.
            _conceptos.EndEdit();
            // A loaded or already saved invoice is not validated, because its data is not in
            // _tabla.
            var motivo = _idFactura.HasValue ? null : Validar();
            if (motivo != null)
            {
                XtraMessageBox.Show(this, motivo, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            int idFactura;
            try
            {
                // ??= saves only once: after a failed stamp, the next click stamps the same
                // invoice again without inserting another one.
                idFactura = _idFactura ??= Guardar();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FacturaCFDIFrm.Guardar", "No se pudo guardar la factura; no se timbró nada.", ex);
                return;
            }
            // Disabled during the await so a second click cannot start a parallel stamp.
            _facturar.Enabled = false;
            var r = await new IxriZo.Fiscal.CFDIService().TimbrarFactura(idFactura);
            _facturar.Enabled = true;
            // On failure the invoice stays saved and _idFactura stays set, so the form remains
            // open for a retry.
            if (r.Exitoso)
            {
                XtraMessageBox.Show(this, $"Factura timbrada. UUID {r.UUID}.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            else
                XtraMessageBox.Show(this, "La factura quedó guardada, pendiente de timbrar: " + r.Error, Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>Guarda encabezado (con su folio) y conceptos en una transacción; regresa el IdFactura.</summary>
        private int Guardar()
        {
            var renglones = Renglones().ToList();
            // Header totals use the same per-row rounding as the detail rows, so the header equals
            // the sum of its rows.
            decimal sub = renglones.Sum(Importe), iva = renglones.Sum(Iva);
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            var serie = FolioService.ResolverSerieTienda(Program.IdTienda);
            // The folio is taken inside the same transaction as the inserts that use it.
            var folio = new FolioService().GenerarFolioFacturaSerieEnTx(cnn, trx, serie, false);

            // Only the Facturas columns that exist in this database are written; names are
            // compared without regard to case.
            var columnas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var c = new SqlCommand("SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.Facturas')", cnn, trx))
            using (var rd = c.ExecuteReader())
                while (rd.Read()) columnas.Add(rd.GetString(0));
            // The PEND- prefix plus a 32-hex-digit GUID gives each unstamped invoice a distinct
            // UUID value until it is stamped.
            var valores = new Dictionary<string, object>
            {
                ["Serie"] = serie, ["Folio"] = folio, ["Fecha"] = HorarioSistema.Ahora(), ["IdCliente"] = _cliente.SelectedValue!,
                ["Subtotal"] = sub, ["IVA"] = iva, ["Total"] = sub + iva,
                ["FormaPago"] = SatComboHelper.ClaveDe(_forma.Text), ["MetodoPago"] = SatComboHelper.ClaveDe(_metodo.Text),
                ["UsoCFDI"] = SatComboHelper.ClaveDe(_uso.Text), ["LugarExpedicion"] = CfdiConfigStore.Get("EMISOR_CODIGO_POSTAL").Trim(),
                ["Moneda"] = "MXN", ["TipoCambio"] = 1m, ["Estatus"] = "Pendiente Timbrado", ["UUID"] = $"PEND-{Guid.NewGuid():N}",
            }.Where(kv => columnas.Contains(kv.Key)).ToList();
            // Column names and @pN parameters come from the same ordered list, so each value meets
            // its column; SCOPE_IDENTITY returns the new IdFactura.
            using var ins = new SqlCommand(
                $"INSERT INTO dbo.Facturas ({string.Join(", ", valores.Select(kv => "[" + kv.Key + "]"))}) " +
                $"VALUES ({string.Join(", ", valores.Select((_, i) => "@p" + i))}); SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx);
            for (int i = 0; i < valores.Count; i++) ins.Parameters.AddWithValue("@p" + i, valores[i].Value);
            int idFactura = Convert.ToInt32(ins.ExecuteScalar());

            foreach (var r in renglones)
            {
                decimal importe = Importe(r), impuesto = Iva(r), tasa = (decimal)r["TasaIva"];
                FacturacionMultipleFrm.InsertarRenglonFacturaDetalle(trx, idFactura, null,
                    ((string)r["ClaveProdServ"]).Trim(), ((string)r["ClaveUnidad"]).Trim(), ((string)r["Descripcion"]).Trim(),
                    (decimal)r["Cantidad"], (decimal)r["PrecioUnitario"], 0m, importe, impuesto, importe + impuesto, "02", tasa);
            }
            // De contado, el cobro entra al turno de la caja en su forma de pago (la cancelación lo retira).
            string forma = SatComboHelper.ClaveDe(_forma.Text);
            // Cash is posted only when the setting is on, the method and form do not count as
            // credit, and the SAT form key maps to an internal payment form; otherwise nothing is
            // posted and no message is shown.
            if (Cajas.FacturaDirectaCajaConfig.EntraACaja() && !Core.Fiscal.FacturaDirectaPlan.EsCredito(SatComboHelper.ClaveDe(_metodo.Text), forma)
                && FormaPagoSat.Mapa(cnn, trx).TryGetValue(forma, out int idFormaPago))
                Cajas.CajaServiceFacturaDirecta.Asentar(Cajas.CajaService.TiendaActual, Program.IdCaja, idFactura, sub + iva,
                    idFormaPago, serie + folio, trx);
            // Nothing is committed until header, rows and cash entry are all written; an exception
            // before this point disposes the transaction uncommitted, which rolls it back.
            trx.Commit();
            return idFactura;
        }
    }
}
