/*
 * Windows form that issues a CFDI credit note against a stamped invoice, either for chosen invoice
 * lines with quantities to return or for a single amount split into base and taxes read from the
 * origin XML. On Load it checks the CFDI 4.0 fields, fills the SAT combos and the invoice lookup
 * with the already credited and available balance. When the form was opened from a return, it then
 * preloads the invoice, the matched lines and the reason. Changing the invoice clears the line
 * selection, rereads the origin taxes and proposes the available amount; choosing lines zeroes the
 * amount, and selected lines take precedence over any amount. Stamping first generates the note
 * through CfdiService and then stamps it; a generated but unstamped id is kept for this form
 * instance, so a retry only stamps it again instead of creating another note.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Helpers;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Sealed form that keeps two kinds of state across clicks of the stamp button for as long as
    /// the instance lives: the line selection in _detalleSeleccionado and the retry pair
    /// _idNcPendienteTimbrado/_idFacturaNcPendiente.
    /// </summary>
    public sealed class FrmNotaCredito : XtraForm
    {
        // Fiscal.4: un id_nc sin timbrar se REUTILIZA en reintentos (no se genera otra NC ni se
        // re-abona al cliente). Se reinicia al abrir el formulario y al tener éxito.
        private int _idNcPendienteTimbrado = 0;
        /// <summary>
        /// Invoice the pending note was generated for. A retry reuses the pending id only when the
        /// selected invoice equals this value; otherwise the user is asked before a new note is
        /// generated.
        /// </summary>
        private int _idFacturaNcPendiente = 0;

        // Devolución → NC: factura origen precargada (si se abrió desde una devolución).
        private readonly int _idFacturaPrecargada;
        /// <summary>
        /// Set only by the return constructor; AplicarPrecargaDevolucion copies it into the reason
        /// box when it is not blank.
        /// </summary>
        private readonly string _motivoPrecargado;

        // Importe-only: impuestos de la factura origen para calcular base+IVA (IEPS si aplica).
        private Fiscal.NotaCreditoImporte.Lectura _impuestosOrigen;
        /// <summary>
        /// Cache key for _impuestosOrigen: the invoice id whose XML was read last, or 0 when no
        /// invoice is selected, in which case the breakdown label stays empty.
        /// </summary>
        private int _idFacturaImpuestos;

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.LabelControl lblFactura;
        private DevExpress.XtraEditors.LookUpEdit _cmbFactura;
        private DevExpress.XtraEditors.LabelControl lblMotivo;
        private DevExpress.XtraEditors.MemoEdit _txtMotivo;
        private DevExpress.XtraEditors.CheckEdit _chkRegresarArticulos;
        private DevExpress.XtraEditors.SimpleButton _btnPartidas;
        private DevExpress.XtraEditors.LabelControl _lblPartidas;
        private DevExpress.XtraEditors.LabelControl lblMonto;
        private DevExpress.XtraEditors.SpinEdit _spnMonto;
        private DevExpress.XtraEditors.CheckEdit _chkMontoIncluyeIva;
        private DevExpress.XtraEditors.LabelControl _lblMontoDisponible;
        private DevExpress.XtraEditors.LabelControl _lblDesgloseMonto;
        private DevExpress.XtraEditors.LabelControl lblFormaPago;
        private DevExpress.XtraEditors.ComboBoxEdit _cmbFormaPago;
        private DevExpress.XtraEditors.LabelControl lblMetodoPago;
        private DevExpress.XtraEditors.ComboBoxEdit _cmbMetodoPago;
        private DevExpress.XtraEditors.LabelControl lblUsoCfdi;
        private DevExpress.XtraEditors.ComboBoxEdit _cmbUsoCfdi;
        private DevExpress.XtraEditors.LabelControl _lblEstado;
        private DevExpress.XtraEditors.SimpleButton _btnTimbrar;
        private DevExpress.XtraEditors.SimpleButton _btnCerrar;

        /// <summary>
        /// Serves both steps of the stamping flow, GenerarNotaCredito and TimbrarFactura.
        /// </summary>
        private readonly CfdiService _cfdiService = new CfdiService();
        /// <summary>
        /// Lines to credit. An empty list means the note is issued by amount. SeleccionarPartidas
        /// and AplicarPrecargaDevolucion replace it with a new list, and invoice changes clear it.
        /// </summary>
        private List<CfdiService.NotaCreditoDetalleInput> _detalleSeleccionado = new();

        public FrmNotaCredito()
        {
            // InitializeComponent must run first because ConfigurarUi writes to labels it creates.
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// Abre el formulario precargado para timbrar la nota de crédito de una DEVOLUCIÓN:
        /// factura origen, partidas (con las CANTIDADES DEVUELTAS) y motivo listos. El usuario
        /// revisa y presiona "Timbrar nota de crédito".
        /// </summary>
        public FrmNotaCredito(int idFacturaOrigen, IEnumerable<(int IdArticulo, string ClaveProdServ, string Descripcion, decimal CantidadDevolver)> partidasDevueltas, string motivo) : this()
        {
            // This body runs after this(), so ConfigurarUi has already run; the preloaded data is
            // applied only later, in FrmNotaCredito_Load, once the invoice lookup is filled.
            _idFacturaPrecargada = idFacturaOrigen;
            if (partidasDevueltas != null)
            {
                // Field initializers run before any constructor body, so _partidasDevueltas exists
                // here even though it is declared below. Lines with zero or negative returned
                // quantity are dropped, and a null sequence leaves the list empty.
                _partidasDevueltas.AddRange(partidasDevueltas.Where(p => p.CantidadDevolver > 0));
            }
            _motivoPrecargado = motivo;
        }

        // Partidas del ticket devuelto (ya agregadas por artículo y producto). Se casan contra los
        // detalles de la factura por IdArticulo o por concepto y se cargan en la selección con la
        // cantidad DEVUELTA; así la NC ampara lo devuelto y no la factura completa.
        private readonly List<(int IdArticulo, string ClaveProdServ, string Descripcion, decimal CantidadDevolver)> _partidasDevueltas = new();

        /// <summary>
        /// Key for matching return lines against invoice lines by description: null becomes empty,
        /// then the text is trimmed and upper-cased invariantly, so " caja chica " and "CAJA CHICA"
        /// match.
        /// </summary>
        internal static string NormalizarConcepto(string s) => (s ?? string.Empty).Trim().ToUpperInvariant();

        private void AplicarPrecargaDevolucion()
        {
            // Nothing to preload when the form came from the parameterless constructor, because
            // the id stays 0.
            if (_idFacturaPrecargada <= 0) return;
            try
            {
                // Validar que la factura precargada exista y NO esté cancelada (no timbrar NC
                // contra factura cancelada ni facturas con UUID pendiente).
                if (!(_cmbFactura.Properties.DataSource is DataTable disponibles) || disponibles.Select($"IdFactura = {_idFacturaPrecargada}").Length == 0)
                {
                    _lblEstado.Text = $"La factura {_idFacturaPrecargada} del ticket devuelto no está disponible para NC (¿cancelada?).";
                    return;
                }
                // Assigning EditValue fires CmbFactura_EditValueChanged, which clears the
                // selection and proposes the available amount. This must happen before the matched
                // lines are built below, or the handler would wipe them.
                _cmbFactura.EditValue = _idFacturaPrecargada;
                _chkRegresarArticulos.Checked = false; // el regreso a inventario ya lo hizo la devolución
                // Disabled as well as unchecked, so GenerarNotaCredito receives
                // regresarArticulosInventario = false for notes issued from this instance.
                _chkRegresarArticulos.Enabled = false;
                if (!string.IsNullOrWhiteSpace(_motivoPrecargado)) _txtMotivo.Text = _motivoPrecargado;

                // With no returned lines, the invoice and reason stay preloaded and the user
                // captures an amount or selects lines by hand; the proposal made by the change
                // handler is kept.
                if (_partidasDevueltas.Count == 0) return; // sin detalle: monto manual / reintento

                // Devuelto neto por artículo (solo partidas con IdArticulo > 0; las de descripción
                // libre —ej. ajuste "Facturable"— se casan DIRECTO a la partida por concepto).
                var devueltoPorArticulo = _partidasDevueltas.Where(p => p.IdArticulo > 0)
                                                            .GroupBy(p => p.IdArticulo)
                                                            .ToDictionary(g => g.Key, g => g.Sum(x => x.CantidadDevolver));
                // Devuelto neto por CONCEPTO (fallback descripción libre).
                var devueltoPorConcepto = _partidasDevueltas.GroupBy(p => NormalizarConcepto(p.Descripcion))
                                                            .Where(g => g.Key.Length > 0)
                                                            .ToDictionary(g => g.Key, g => g.Sum(x => x.CantidadDevolver));
                // The total includes lines with IdArticulo 0, which can match only by description;
                // after the loop it is compared with what was matched.
                decimal totalDevuelto = _partidasDevueltas.Sum(p => p.CantidadDevolver);

                // Detail rows come back in IdFacturaDetalle order with positive quantities, so
                // matching uses up the returned quantity from the first invoice lines onward.
                var factura = CargarDetalleFactura(_idFacturaPrecargada);
                var nueva = new List<CfdiService.NotaCreditoDetalleInput>();
                foreach (DataRow r in factura.Rows)
                {
                    // A null IdArticulo reads as 0, which sends the row to the description branch
                    // below.
                    int idArt = r["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdArticulo"]);
                    decimal cantFact = r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]);
                    // CargarDetalleFactura already filters zero quantities; this guard also
                    // protects the per-unit divisions below.
                    if (cantFact <= 0) continue;
                    string concepto = NormalizarConcepto(r["Descripcion"]?.ToString());
                    // aplicar is how much of this invoice line the return covers. Example: 3 units
                    // of article 7 returned against invoice rows of article 7 with 2 and 2 units:
                    // the first row takes 2 and leaves 1, the second takes 1 and leaves 0.
                    decimal aplicar = 0m;
                    // 1) Mismo artículo
                    if (idArt > 0 && devueltoPorArticulo.TryGetValue(idArt, out var devuelto) && devuelto > 0)
                    {
                        aplicar = Math.Min(devuelto, cantFact);
                        // Lowers the article remainder so a later row of the same article gets
                        // only what is left. The concept remainder drops by the same amount,
                        // floored at 0, so a row with that description but no article cannot
                        // credit those units again.
                        devueltoPorArticulo[idArt] = devuelto - aplicar;
                        // …manteniendo el crédito por concepto en sintonía (evita doble acreditacion).
                        if (devueltoPorConcepto.TryGetValue(concepto, out var devC))
                            devueltoPorConcepto[concepto] = Math.Max(0, devC - aplicar);
                    }
                    else if (concepto.Length > 0 && devueltoPorConcepto.TryGetValue(concepto, out var devuelto2) && devuelto2 > 0)
                    {
                        // Description-only match, used when the row has no article or its article
                        // has nothing left. It takes at most the invoiced quantity and lowers the
                        // concept remainder.
                        aplicar = Math.Min(devuelto2, cantFact);
                        devueltoPorConcepto[concepto] = devuelto2 - aplicar;
                    }
                    // Rows the return does not cover are left out of the note.
                    if (aplicar <= 0) continue;
                    // Null amounts read as 0, and Math.Abs below keeps unit amounts non-negative.
                    decimal vu = r["ValorUnitario"] == DBNull.Value ? 0m : Convert.ToDecimal(r["ValorUnitario"]);
                    decimal des = r["Descuento"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Descuento"]);
                    decimal iva = r["IVA"] == DBNull.Value ? 0m : Convert.ToDecimal(r["IVA"]);
                    decimal tot = r["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Total"]);
                    // Unit amounts are the row amounts divided by the invoiced quantity, not by
                    // the returned one. Example: a row of 4 units with IVA 64 and Total 464 gives
                    // IvaUnitario 16 and TotalUnitario 116, sent with CantidadDevolver equal to
                    // the matched quantity.
                    nueva.Add(new CfdiService.NotaCreditoDetalleInput
                    {
                        IdArticulo = idArt,
                        ClaveProdServ = r["ClaveProdServ"]?.ToString() ?? "01010101",
                        ClaveUnidad = r["ClaveUnidad"]?.ToString() ?? "H87",
                        Descripcion = r["Descripcion"]?.ToString() ?? "Concepto",
                        CantidadDevolver = aplicar,
                        ValorUnitario = Math.Abs(vu),
                        DescuentoUnitario = cantFact > 0 ? Math.Abs(des) / cantFact : 0m,
                        IvaUnitario = cantFact > 0 ? Math.Abs(iva) / cantFact : 0m,
                        TotalUnitario = cantFact > 0 ? Math.Abs(tot) / cantFact : 0m
                    });
                }
                // Replaces the selection rather than merging with it; the change handler has
                // already cleared it.
                _detalleSeleccionado = nueva;
                // Also zeroes the amount box, because lines now take precedence over a manual
                // amount.
                ActualizarResumenPartidas();

                // Devuelto NO casado (por remanente): podría ser facturación PARCIAL (solo se
                // facturaron unidades de un día y las devoluciones cubren otros) o datos
                // desalineados. NO se inventa nada: se avisa para revisar las partidas.
                decimal noCasado = totalDevuelto - nueva.Sum(s => s.CantidadDevolver);
                // When no row matched, the selection stays empty and the form stays in amount mode
                // until lines are chosen by hand.
                if (nueva.Count == 0)
                {
                    _lblEstado.Text = "No se pudieron casar los artículos devueltos con la factura; use \"Seleccionar artículos...\".";
                }
                else if (noCasado > 0.0001m)
                {
                    _lblEstado.Text = $"AVISO: {noCasado:N2} unidad(es) devueltas no están en esta factura (¿facturación parcial?); revise las partidas.";
                }
                else
                {
                    _lblEstado.Text = "Partidas de la devolución precargadas. Revise y presione Timbrar.";
                }
            }
            catch (Exception ex)
            {
                // Any failure, database or conversion, is logged and reported in the status label;
                // the form stays usable for manual selection.
                IxriZo.Helpers.AppLogger.Debug("[FrmNotaCredito.PrecargaDevolucion] " + ex.Message);
                _lblEstado.Text = "No se pudo precargar la devolución; seleccione las partidas manualmente.";
            }
        }

        private void ConfigurarUi()
        {
            // Monto disponible en verde y con fuente pequeña.
            _lblMontoDisponible.Appearance.ForeColor = System.Drawing.Color.SeaGreen;
            _lblMontoDisponible.Appearance.Font = new System.Drawing.Font("Tahoma", 8F);
            // The list is still empty here, so this shows the message that one service for the
            // captured amount will be used.
            ActualizarResumenPartidas();
        }

        /// <summary>
        /// Runs whenever the lookup value changes, including the assignments made in
        /// CargarFacturasTimbradas and AplicarPrecargaDevolucion.
        /// </summary>
        private void CmbFactura_EditValueChanged(object sender, EventArgs e)
        {
            // The lines belong to the previous invoice, so they are discarded. Clearing first also
            // lets ProponerMontoDeLaFactura run, since it returns early while lines exist.
            _detalleSeleccionado.Clear();
            LeerImpuestosDelOrigen(); // impuestos del origen (base+IVA, IEPS trasladado)
            ActualizarResumenPartidas();
            ProponerMontoDeLaFactura(); // importe original para un reintento del mismo origen
            // Runs last so the breakdown uses both the fresh taxes and the proposed amount.
            ActualizarDesgloseMonto();
        }

        private void SpnMonto_EditValueChanged(object sender, EventArgs e)
        {
            ActualizarDesgloseMonto();
        }

        private void ChkMontoIncluyeIva_CheckedChanged(object sender, EventArgs e)
        {
            ActualizarDesgloseMonto();
        }

        // ========================================================================
        //  Nota de crédito por IMPORTE — IEPS trasladado + IVA
        // ========================================================================

        private Fiscal.NotaCreditoImporte.Lectura LeerImpuestosDelOrigen()
        {
            // Reads the selected invoice id; a null, DBNull or non-numeric value leaves 0.
            int idOrigen = 0;
            if (_cmbFactura.EditValue != null && _cmbFactura.EditValue != DBNull.Value)
                int.TryParse(_cmbFactura.EditValue.ToString(), out idOrigen);

            // With no origin, the cache key is reset to 0 and the result of LeerDelOrigen(null) is
            // stored, so ActualizarDesgloseMonto leaves its label empty.
            if (idOrigen <= 0)
            {
                _idFacturaImpuestos = 0;
                return _impuestosOrigen = Fiscal.NotaCreditoImporte.LeerDelOrigen(null);
            }
            // Returns the cached read when this invoice was the last one read. Callers that need a
            // fresh read set _impuestosOrigen to null first, as TimbrarNotaCreditoInternoAsync
            // does.
            if (_impuestosOrigen != null && _idFacturaImpuestos == idOrigen) return _impuestosOrigen;

            string xml;
            // A failure reading the stamped XML is logged and an empty string is passed on. The
            // returned Lectura, through Puede and Motivo, then decides whether an amount note is
            // allowed.
            try { xml = Fiscal.CFDIService.LeerXmlTimbradoFactura(idOrigen); }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[FrmNotaCredito] XML origen {idOrigen}: {ex.Message}"); xml = string.Empty; }

            // The key is set before the read so the result below is cached for this invoice.
            _idFacturaImpuestos = idOrigen;
            return _impuestosOrigen = Fiscal.NotaCreditoImporte.LeerDelOrigen(xml);
        }

        private void ActualizarDesgloseMonto()
        {
            // A null EditValue reads as 0.
            decimal monto = Convert.ToDecimal(_spnMonto.EditValue ?? 0m);
            bool partidas = _detalleSeleccionado.Count > 0;
            // The breakdown belongs to amount mode only. It is blank when lines are selected or
            // when no origin invoice has been read.
            if (partidas || _impuestosOrigen is null || _idFacturaImpuestos <= 0)
            {
                _lblDesgloseMonto.Text = string.Empty;
                return;
            }
            // If the origin does not allow an amount note, or the amount is 0, Motivo is shown
            // instead of a breakdown. Otherwise Resumen receives the amount and whether it already
            // includes IVA.
            _lblDesgloseMonto.Text = !_impuestosOrigen.Puede
                ? _impuestosOrigen.Motivo
                : monto > 0m
                    ? Fiscal.NotaCreditoImporte.Resumen(monto, _chkMontoIncluyeIva.Checked, _impuestosOrigen)
                    : _impuestosOrigen.Motivo;
        }

        private void BtnPartidas_Click(object sender, EventArgs e)
        {
            SeleccionarPartidas();
        }

        /// <summary>
        /// async void is the form an event handler takes; the awaited method turns the stamp button
        /// back on in its finally block.
        /// </summary>
        private async void BtnTimbrar_Click(object sender, EventArgs e)
        {
            await TimbrarNotaCreditoAsync();
        }

        private void BtnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void FrmNotaCredito_Load(object sender, EventArgs e)
        {
            // The order matters: the schema check runs first, and the lookup must be filled before
            // AplicarPrecargaDevolucion looks up the preloaded invoice in its DataSource.
            DatabaseSetup.AsegurarCamposCFDI40();
            // Los dropdowns SAT (Forma pago / Método pago / Uso CFDI) se cargan desde el catálogo SAT.
            CargarCatalogosNc();
            CargarFacturasTimbradas();
            // Devolución → NC: si se abrió desde una devolución, precargar factura + partidas
            // (cantidades DEVUELTAS) + motivo para que solo se revise y se timbre.
            AplicarPrecargaDevolucion();
        }

        private void CargarCatalogosNc()
        {
            // Each SAT combo gets a catalog reader, a fallback list, a preferred key and the keys
            // passed as allowed. The chosen item is later reduced to its key by ExtraerClaveSat,
            // and an empty key falls back to 15, PUE or G02 when the note is generated.
            SatComboHelper.Cargar(_cmbFormaPago, s => s.ObtenerFormasPago(),
                fallback: new object[] { "15 - Condonación", "30 - Aplicación de anticipos" },
                clavePreferida: "15",
                clavesPermitidas: new[] { "15", "30" });

            SatComboHelper.Cargar(_cmbMetodoPago, s => s.ObtenerMetodosPago(),
                fallback: new object[] { "PUE - Pago en una sola exhibición" },
                clavePreferida: "PUE",
                clavesPermitidas: new[] { "PUE" });

            SatComboHelper.Cargar(_cmbUsoCfdi, s => s.ObtenerUsosCfdi(),
                fallback: new object[] { "G02 - Devoluciones, descuentos o bonificaciones", "G01 - Adquisición de mercancías", "G03 - Gastos en general", "S01 - Sin efectos fiscales" },
                clavePreferida: "G02",
                clavesPermitidas: new[] { "G01", "G02", "G03", "S01" });
        }

        private void CargarFacturasTimbradas()
        {
            // One connection serves both the table check and the invoice query; it is disposed
            // when the method ends.
            using var cnn = SqlConnectionFactory.OpenNew();
            // Descuenta el monto ya acreditado por notas de crédito (TipoRel 01/02, no canceladas).
            // RelacionCFDI puede no existir en BDs aún no migradas -> sin descuento.
            string subAcreditado = TablaExiste(cnn, "RelacionCFDI")
                ? @"ISNULL((SELECT SUM(ABS(ISNULL(nc.Total,0)))
                            FROM dbo.RelacionCFDI r
                            INNER JOIN dbo.Facturas nc ON nc.IdFactura = r.IdFacturaRelacionada
                            WHERE r.IdFacturaOrigen = f.IdFactura
                              AND ISNULL(nc.Cancelada,0) = 0), 0)"
                : "CAST(0 AS DECIMAL(18,2))";
            // The subquery text appears three times: once for Acreditado and twice for Disponible.
            // Example: Total 1000 with 300 credited gives Disponible 700, and 1200 credited gives
            // 0, never a negative value. WHERE keeps stamped invoices (UUID present and not
            // PEND-...), not cancelled, whose trimmed series does not start with NC.
            string sql = $@"
SELECT f.IdFactura,
       CONCAT(ISNULL(f.Serie,''), TRY_CONVERT(NVARCHAR(20),f.Folio)) AS Folio,
       CONCAT(f.Serie, TRY_CONVERT(NVARCHAR(20),f.Folio), ' | ', ISNULL(c.Nombre,'Cliente'), ' | UUID: ', LEFT(f.UUID, 8), '...') AS Descripcion,
       ISNULL(f.Total,0)                                  AS TotalFactura,
       {subAcreditado}                                       AS Acreditado,
       CASE WHEN ISNULL(f.Total,0) - {subAcreditado} < 0 THEN 0
            ELSE ISNULL(f.Total,0) - {subAcreditado} END      AS Disponible
FROM Facturas f
LEFT JOIN Clientes c ON c.IdCliente = f.IdCliente
WHERE ISNULL(f.UUID,'') <> '' AND f.UUID NOT LIKE 'PEND-%'
  AND ISNULL(f.Cancelada, 0) = 0
  AND UPPER(LTRIM(ISNULL(f.Serie,''))) NOT LIKE 'NC%'
ORDER BY f.Fecha DESC, f.IdFactura DESC";

            var dt = new DataTable();
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cnn))
            using (var da = new Microsoft.Data.SqlClient.SqlDataAdapter(cmd))
                da.Fill(dt);

            _cmbFactura.Properties.DataSource = dt;
            _cmbFactura.Properties.DisplayMember = "Descripcion";
            _cmbFactura.Properties.ValueMember = "IdFactura";
            // PopulateColumns builds the lookup columns from the DataTable, so the visibility and
            // caption changes below must come after it.
            _cmbFactura.Properties.PopulateColumns();

            if (_cmbFactura.Properties.Columns["IdFactura"] != null)
                _cmbFactura.Properties.Columns["IdFactura"].Visible = false;

            if (_cmbFactura.Properties.Columns["Folio"] != null)
            {
                _cmbFactura.Properties.Columns["Folio"].Caption = "Folio";
                _cmbFactura.Properties.Columns["Folio"].Visible = true;
                _cmbFactura.Properties.Columns["Folio"].Width = 120;
            }
            if (_cmbFactura.Properties.Columns["Descripcion"] != null)
            {
                _cmbFactura.Properties.Columns["Descripcion"].Caption = "Descripción";
                _cmbFactura.Properties.Columns["Descripcion"].Visible = true;
            }
            // Columnas auxiliares de saldo disponible (se usan en código, no se muestran)
            foreach (var col in new[] { "TotalFactura", "Acreditado", "Disponible" })
                if (_cmbFactura.Properties.Columns[col] != null)
                    _cmbFactura.Properties.Columns[col].Visible = false;

            // Selecting the first row, the newest by Fecha and then IdFactura, fires
            // CmbFactura_EditValueChanged. With no rows the value is null and the status label
            // says so.
            _cmbFactura.EditValue = dt.Rows.Count > 0 ? dt.Rows[0]["IdFactura"] : null;
            if (dt.Rows.Count == 0)
                _lblEstado.Text = "No hay facturas timbradas disponibles para nota de crédito.";
        }

        private void SeleccionarPartidas()
        {
            if (_cmbFactura.EditValue == null || !int.TryParse(_cmbFactura.EditValue.ToString(), out int idFactura))
            {
                XtraMessageBox.Show("Seleccione la factura origen.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The detail is read again on every open, so the dialog starts from database values,
            // with quantities restored from the current selection below.
            var dt = CargarDetalleFactura(idFactura);
            if (dt.Rows.Count == 0)
            {
                XtraMessageBox.Show("La factura no tiene partidas disponibles.", "CFDI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Each row's quantity is prefilled from the current selection when a line matches on
            // article, product key, description (both case-insensitive) and unit value. Otherwise
            // the full invoiced quantity is proposed.
            foreach (DataRow r in dt.Rows)
            {
                int idArticulo = r["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdArticulo"]);
                string claveProdServ = r["ClaveProdServ"]?.ToString() ?? "01010101";
                string descripcion = r["Descripcion"]?.ToString() ?? string.Empty;
                decimal valorUnitario = Convert.ToDecimal(r["ValorUnitario"]);

                var ya = _detalleSeleccionado.FirstOrDefault(x =>
                    x.IdArticulo == idArticulo &&
                    string.Equals(x.ClaveProdServ, claveProdServ, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.Descripcion, descripcion, StringComparison.OrdinalIgnoreCase) &&
                    x.ValorUnitario == valorUnitario);

                r["CantidadDevolver"] = ya?.CantidadDevolver ?? Convert.ToDecimal(r["Cantidad"]);
            }

            // The using declaration disposes the dialog, with its grid and buttons, when the
            // method returns.
            using var frm = new XtraForm
            {
                Text = "Seleccionar artículos para nota de crédito",
                StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ClientSize = new System.Drawing.Size(980, 460)
            };

            // The grid is bound directly to dt, so edits to CantidadDevolver land in the DataRows
            // that are read back after OK.
            var grid = new System.Windows.Forms.DataGridView
            {
                Parent = frm,
                Location = new System.Drawing.Point(10, 10),
                Size = new System.Drawing.Size(960, 390),
                DataSource = dt,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false
            };

            // Only CantidadDevolver stays editable. IdArticulo is hidden but is still read from
            // the rows.
            if (grid.Columns.Contains("IdArticulo")) grid.Columns["IdArticulo"].Visible = false;
            if (grid.Columns.Contains("Cantidad")) grid.Columns["Cantidad"].ReadOnly = true;
            if (grid.Columns.Contains("ClaveProdServ")) grid.Columns["ClaveProdServ"].ReadOnly = true;
            if (grid.Columns.Contains("ClaveUnidad")) grid.Columns["ClaveUnidad"].ReadOnly = true;
            if (grid.Columns.Contains("Descripcion")) grid.Columns["Descripcion"].ReadOnly = true;
            if (grid.Columns.Contains("ValorUnitario")) grid.Columns["ValorUnitario"].ReadOnly = true;
            if (grid.Columns.Contains("Descuento")) grid.Columns["Descuento"].ReadOnly = true;
            if (grid.Columns.Contains("IVA")) grid.Columns["IVA"].ReadOnly = true;
            if (grid.Columns.Contains("Total")) grid.Columns["Total"].ReadOnly = true;
            if (grid.Columns.Contains("CantidadDevolver"))
            {
                grid.Columns["CantidadDevolver"].HeaderText = "Cantidad a devolver";
                grid.Columns["CantidadDevolver"].ReadOnly = false;
            }

            var btnOk = new System.Windows.Forms.Button
            {
                Parent = frm,
                Text = "Aceptar",
                Location = new System.Drawing.Point(770, 415),
                Size = new System.Drawing.Size(95, 30),
                DialogResult = System.Windows.Forms.DialogResult.OK
            };
            var btnCancel = new System.Windows.Forms.Button
            {
                Parent = frm,
                Text = "Cancelar",
                Location = new System.Drawing.Point(875, 415),
                Size = new System.Drawing.Size(95, 30),
                DialogResult = System.Windows.Forms.DialogResult.Cancel
            };
            // Enter accepts and Esc cancels through the buttons' DialogResult values.
            frm.AcceptButton = btnOk;
            frm.CancelButton = btnCancel;

            // Cancelling keeps the previous selection as it was.
            if (frm.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;

            var lista = new List<CfdiService.NotaCreditoDetalleInput>();
            foreach (DataRow r in dt.Rows)
            {
                decimal cantOriginal = r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]);
                decimal cantDev = r["CantidadDevolver"] == DBNull.Value ? 0m : Convert.ToDecimal(r["CantidadDevolver"]);

                // One out-of-range row aborts the whole acceptance with a message and keeps the
                // previous selection. Valid quantities run from 0 to the invoiced quantity.
                if (cantDev < 0 || cantDev > cantOriginal)
                {
                    XtraMessageBox.Show($"Cantidad a devolver inválida para '{r["Descripcion"]}'.\nDebe ser entre 0 y {cantOriginal:N4}.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Rows set to 0 are skipped. If every row is 0, the new list is empty and the note
                // switches to amount mode.
                if (cantDev <= 0) continue;

                decimal vu = r["ValorUnitario"] == DBNull.Value ? 0m : Convert.ToDecimal(r["ValorUnitario"]);
                decimal des = r["Descuento"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Descuento"]);
                decimal iva = r["IVA"] == DBNull.Value ? 0m : Convert.ToDecimal(r["IVA"]);
                decimal tot = r["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Total"]);

                // Example: 3 units with Descuento 30 gives DescuentoUnitario 10, whatever quantity
                // is returned.
                decimal desUnit = cantOriginal > 0 ? Math.Abs(des) / cantOriginal : 0m;
                decimal ivaUnit = cantOriginal > 0 ? Math.Abs(iva) / cantOriginal : 0m;
                decimal totUnit = cantOriginal > 0 ? Math.Abs(tot) / cantOriginal : 0m;

                lista.Add(new CfdiService.NotaCreditoDetalleInput
                {
                    IdArticulo = (r["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdArticulo"])),
                    ClaveProdServ = r["ClaveProdServ"]?.ToString() ?? "01010101",
                    ClaveUnidad = r["ClaveUnidad"]?.ToString() ?? "H87",
                    Descripcion = r["Descripcion"]?.ToString() ?? "Concepto",
                    CantidadDevolver = cantDev,
                    ValorUnitario = Math.Abs(vu),
                    DescuentoUnitario = desUnit,
                    IvaUnitario = ivaUnit,
                    TotalUnitario = totUnit
                });
            }

            // The new list replaces the selection only after every row has passed validation.
            _detalleSeleccionado = lista;
            ActualizarResumenPartidas();
        }

        private DataTable CargarDetalleFactura(int idFactura)
        {
            // The column check runs first, so databases without FacturasDetalle.IdArticulo get a
            // constant 0 instead of a reference to a column that does not exist.
            bool hasIdArticulo = ExisteColumna("FacturasDetalle", "IdArticulo");
            // Amounts come back as absolute values, and rows with zero quantity are excluded.
            // CantidadDevolver is a 0 placeholder that SeleccionarPartidas fills and the grid
            // edits.
            string sql = $@"
SELECT
    {(hasIdArticulo ? "ISNULL(IdArticulo,0)" : "0")} AS IdArticulo,
    ISNULL(ClaveProdServ,'01010101') AS ClaveProdServ,
    ISNULL(ClaveUnidad,'H87') AS ClaveUnidad,
    ISNULL(Descripcion,'') AS Descripcion,
    ABS(CONVERT(DECIMAL(18,4), ISNULL(Cantidad,0))) AS Cantidad,
    ABS(CONVERT(DECIMAL(18,6), ISNULL(ValorUnitario,0))) AS ValorUnitario,
    ABS(CONVERT(DECIMAL(18,2), ISNULL(Descuento,0))) AS Descuento,
    ABS(CONVERT(DECIMAL(18,2), ISNULL(IVA,0))) AS IVA,
    ABS(CONVERT(DECIMAL(18,2), ISNULL(Total,0))) AS Total,
    CAST(0 AS DECIMAL(18,4)) AS CantidadDevolver
FROM FacturasDetalle
WHERE IdFactura = @IdFactura
  AND ABS(CONVERT(DECIMAL(18,4), ISNULL(Cantidad,0))) > 0
ORDER BY IdFacturaDetalle";

            var dt = new DataTable();
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cnn);
            // The id goes in as a parameter; only the IdArticulo expression is spliced into the
            // text, and it comes from fixed strings.
            cmd.Parameters.AddWithValue("@IdFactura", idFactura);
            using var da = new Microsoft.Data.SqlClient.SqlDataAdapter(cmd);
            da.Fill(dt);
            return dt;
        }

        private static bool ExisteColumna(string tabla, string columna)
        {
            // Opens its own connection on each call.
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@Tabla, @Columna) IS NULL THEN 0 ELSE 1 END", cnn);
            // The dbo prefix gives COL_LENGTH a schema-qualified name. A missing table or column
            // yields NULL, which reads as false.
            cmd.Parameters.AddWithValue("@Tabla", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@Columna", columna);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        private void ActualizarResumenPartidas()
        {
            // With no lines, the label explains amount mode and the amount is left as it is.
            if (_detalleSeleccionado.Count == 0)
            {
                _lblPartidas.Text = "Sin partidas seleccionadas: se usará un solo servicio por el monto capturado.";
                return;
            }

            decimal totalCant = _detalleSeleccionado.Sum(x => x.CantidadDevolver);
            _lblPartidas.Text = $"Partidas seleccionadas: {_detalleSeleccionado.Count} | Cantidad total a devolver: {totalCant:N4}";

            // Choosing lines resets the amount to 0 and clears the available and breakdown labels.
            // Setting the value also fires SpnMonto_EditValueChanged, which finds lines selected
            // and leaves the breakdown empty.
            _spnMonto.EditValue = 0m;
            _lblMontoDisponible.Text = string.Empty;
            _lblDesgloseMonto.Text = string.Empty;
        }

        /// <summary>
        /// Holds the amount proposal. Olvidar is called when no valid invoice is selected, and
        /// Proponer when one is.
        /// </summary>
        private readonly ImportePropuesto _montoPropuesto = new();

        private void ProponerMontoDeLaFactura()
        {
            try
            {
                // No proposal is made while lines are selected, since the amount is not used then.
                if (_detalleSeleccionado.Count > 0) return;
                _lblMontoDisponible.Text = string.Empty;
                if (_cmbFactura.EditValue == null || _cmbFactura.EditValue == DBNull.Value)
                {
                    _montoPropuesto.Olvidar();
                    return;
                }
                if (!int.TryParse(_cmbFactura.EditValue.ToString(), out int idFactura) || idFactura <= 0)
                {
                    _montoPropuesto.Olvidar();
                    return;
                }

                // El monto propuesto es el DISPONIBLE para acreditar (total factura − NC ya timbradas),
                // NO el total completo: proponer el total invitaba a acreditar de nuevo lo ya acreditado.
                if (!(_cmbFactura.Properties.DataSource is DataTable origen) || !origen.Columns.Contains("Disponible"))
                    return;
                var fila = origen.Select($"IdFactura = {idFactura}");
                if (fila.Length == 0) return;
                decimal disponible = fila[0]["Disponible"] == DBNull.Value ? 0m : Convert.ToDecimal(fila[0]["Disponible"]);
                decimal acreditado = fila[0]["Acreditado"] == DBNull.Value ? 0m : Convert.ToDecimal(fila[0]["Acreditado"]);
                decimal total = fila[0]["TotalFactura"] == DBNull.Value ? 0m : Convert.ToDecimal(fila[0]["TotalFactura"]);
                // The proposal is keyed as "F" plus the invoice id, for example F42, and carries
                // the available balance.
                _montoPropuesto.Proponer(_spnMonto, $"F{idFactura}", disponible);
                // Example: an invoice of 1000 with 300 credited shows all three figures; with
                // nothing credited, only the available amount is shown.
                _lblMontoDisponible.Text = acreditado > 0
                    ? $"Factura {total:C2} · ya acreditado {acreditado:C2} · disponible {disponible:C2}"
                    : $"Disponible para acreditar: {disponible:C2}";
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the box keeps whatever amount it held.
                AppLogger.Debug("[FrmNotaCredito] proponer monto: " + ex.Message);
            }
        }

        private static bool TablaExiste(Microsoft.Data.SqlClient.SqlConnection cnn, string tabla)
        {
            try
            {
                // OBJECT_ID with type U matches user tables only; any error reads as the table not
                // existing.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
            catch { return false; }
        }

        private async Task TimbrarNotaCreditoAsync()
        {
            // Disabling the button during the awaited work stops a second click from starting a
            // parallel generation. The finally block turns it back on at every exit, including
            // validation returns and exceptions.
            _btnTimbrar.Enabled = false;
            try { await TimbrarNotaCreditoInternoAsync(); }
            finally { _btnTimbrar.Enabled = true; }
        }

        private async Task TimbrarNotaCreditoInternoAsync()
        {
            if (_cmbFactura.EditValue == null || !int.TryParse(_cmbFactura.EditValue.ToString(), out int idFactura))
            {
                XtraMessageBox.Show("Seleccione la factura origen.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Devolución sin partidas ni monto: la NC ampararía la factura completa.
            if (_idFacturaPrecargada > 0 && _detalleSeleccionado.Count == 0
                && Convert.ToDecimal(_spnMonto.EditValue ?? 0m) <= 0)
            {
                // A note from a return with neither lines nor an amount is refused here, before
                // the general amount check below.
                XtraMessageBox.Show(
                    "No hay partidas seleccionadas para la nota de crédito de la devolución.\n\n" +
                    "Use \"Seleccionar artículos...\" y capture las CANTIDADES DEVUELTAS (o capture un monto). " +
                    "Sin esto, la NC ampararía la factura COMPLETA, no lo devuelto.",
                    "Devolución → Nota de crédito",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The reason is required and is checked after trimming.
            string motivo = (_txtMotivo.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(motivo))
            {
                XtraMessageBox.Show("Capture el motivo de la nota de crédito.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            decimal monto = Convert.ToDecimal(_spnMonto.EditValue ?? 0m);
            // In amount mode the amount must be positive; with lines selected the amount box is
            // ignored.
            if (_detalleSeleccionado.Count == 0 && monto <= 0)
            {
                XtraMessageBox.Show("Capture un monto mayor a cero cuando no seleccione partidas.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _spnMonto.Focus();
                return;
            }

            // Importe-only: traslado SIEMPRE calculado (base+IVA, +IEPS si la origen lo gravó).
            CfdiService.NotaCreditoMontoInput montoInput = null;
            if (_detalleSeleccionado.Count == 0)
            {
                // Forces LeerImpuestosDelOrigen past its cache, so the taxes match the invoice
                // selected now.
                _impuestosOrigen = null; // relee por si cambió el origen
                var imp = LeerImpuestosDelOrigen();
                // When the origin cannot back an amount note, Motivo explains why and nothing is
                // generated.
                if (!imp.Puede)
                {
                    XtraMessageBox.Show(imp.Motivo, "Nota de crédito por importe", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The single amount concept gets fixed product and unit keys; the tax split comes
                // from imp.
                montoInput = new CfdiService.NotaCreditoMontoInput
                {
                    Monto = monto,
                    Impuestos = imp,
                    MontoIncluyeIva = _chkMontoIncluyeIva.Checked,
                    ClaveProdServ = "84111506",
                    ClaveUnidad = "ACT"
                };
            }

            // Assigned either from the pending retry id or from the newly generated note.
            int idNotaCredito;

            // Fiscal.4 — si quedó un id_nc SIN TIMBRAR de esta misma factura, NO se genera
            // otro (se re-abonaría el saldo del cliente): se reintenta SOLO su timbrado.
            // El estado vive en _idNcPendienteTimbrado (por instancia del formulario).
            if (_idNcPendienteTimbrado > 0 && _idFacturaNcPendiente == idFactura)
            {
                // Retry path: the current lines, amount and reason are not sent again, and only
                // the stamping below is repeated for the note that already exists.
                idNotaCredito = _idNcPendienteTimbrado;
                _lblEstado.Text = $"Reintentando el timbrado de la nota de crédito {idNotaCredito}...";
                Application.DoEvents();
            }
            else
            {
                // A pending note for a different invoice exists, so the user must confirm before
                // another note, with its own balance credit, is generated.
                if (_idNcPendienteTimbrado > 0)
                {
                    var resp = XtraMessageBox.Show(
                        $"Quedó una nota de crédito SIN TIMBRAR (ID: {_idNcPendienteTimbrado}) de la factura anterior, " +
                            "y su abono al saldo del cliente YA está registrado.\n\n" +
                            "Si continúa se generará una nota de crédito NUEVA para la factura seleccionada; " +
                            "la anterior hay que timbrarla o cancelarla aparte.\n\n" +
                            "¿Desea continuar?", "Nota de crédito pendiente", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    // Declining keeps the pending pair so it can still be retried on its own
                    // invoice.
                    if (resp != DialogResult.Yes)
                    {
                        _lblEstado.Text = "Operación cancelada: la nota de crédito " + _idNcPendienteTimbrado + " sigue sin timbrar.";
                        return;
                    }
                }

                _lblEstado.Text = "Generando nota de crédito...";
                Application.DoEvents();

                // Takes the key before the dash from the selected item, or from the combo text
                // when EditValue is null.
                string formaPagoClave = ExtraerClaveSat(_cmbFormaPago.EditValue?.ToString() ?? _cmbFormaPago.Text);
                string metodoPagoClave = ExtraerClaveSat(_cmbMetodoPago.EditValue?.ToString() ?? _cmbMetodoPago.Text);
                string usoCfdiClave = ExtraerClaveSat(_cmbUsoCfdi.EditValue?.ToString() ?? _cmbUsoCfdi.Text);

                // Empty keys fall back to 15, PUE and G02.
                if (string.IsNullOrWhiteSpace(formaPagoClave)) formaPagoClave = "15";
                if (string.IsNullOrWhiteSpace(metodoPagoClave)) metodoPagoClave = "PUE";
                if (string.IsNullOrWhiteSpace(usoCfdiClave)) usoCfdiClave = "G02";

                // Lines are sent when any are selected, otherwise montoInput. The customer balance
                // credit is registered only when the form was not opened from a return.
                var gen = await _cfdiService.GenerarNotaCredito(
                    idFacturaOrigen: idFactura,
                    motivo: motivo,
                    retencionResico: 0m,
                    regresarArticulosInventario: _chkRegresarArticulos.Checked,
                    detalleSeleccionado: _detalleSeleccionado.Count > 0 ? _detalleSeleccionado : null,
                    montoManual: montoInput,
                    formaPago: formaPagoClave,
                    metodoPago: metodoPagoClave,
                    usoCfdi: usoCfdiClave,
                    registrarAbonoCliente: _idFacturaPrecargada <= 0); // devolución → la caja ya descontó

                // A failed generation stores no pending id, so the next click generates again.
                if (!gen.Exitoso || gen.IdGenerado == null)
                {
                    XtraMessageBox.Show(gen.Error ?? "No se pudo generar la nota de crédito.", "CFDI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _lblEstado.Text = "Error al generar la nota de crédito.";
                    return;
                }
                // Recorded before stamping, so a stamping failure below leaves a note to retry.
                idNotaCredito = gen.IdGenerado.Value;
                _idNcPendienteTimbrado = idNotaCredito;
                _idFacturaNcPendiente = idFactura;
            }

            _lblEstado.Text = "Timbrando nota de crédito...";
            Application.DoEvents();

            var timbrado = await _cfdiService.TimbrarFactura(idNotaCredito);
            // On failure the pending pair stays set, and the next click for the same invoice takes
            // the retry path.
            if (!timbrado.Exitoso)
            {
                XtraMessageBox.Show(
                    $"Nota de crédito generada (ID: {idNotaCredito}), pero no se pudo timbrar:\n{timbrado.Error}" +
                        "\n\nLa nota de crédito YA está registrada con su abono al cliente. Al presionar de nuevo" +
                        " \"Timbrar nota de crédito\" se REINTENTARÁ el timbrado de ESTA misma nota; no se creará otra.",
                    "CFDI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _lblEstado.Text = $"Nota de crédito {idNotaCredito} generada con timbrado pendiente.";
                return;
            }
            _idNcPendienteTimbrado = 0; // timbrada: libera el guard de reintento
            _idFacturaNcPendiente = 0;

            // The pending pair is already cleared, so a later click for this invoice generates a
            // new note.
            _lblEstado.Text = "Nota de crédito timbrada. UUID: " + timbrado.UUID;
            XtraMessageBox.Show(
                "Nota de crédito timbrada correctamente.\n\n" +
                "ID: " + idNotaCredito + "\n" +
                "UUID: " + timbrado.UUID,
                "CFDI",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            // After the success message, the user is offered to send the stamped note by email.
            await CfdiCorreoUi.OfrecerEnviarAsync(this, CfdiCorreoUi.TipoCfdi.NotaCredito, idNotaCredito);
        }

        private static string ExtraerClaveSat(string valor)
        {
            // Returns an empty string for null or blank input. Example: in "15 - Condonación" the
            // dash is at index 3, which gives "15"; "PUE" has no dash and stays "PUE"; a dash at
            // index 0 keeps the whole upper-cased string.
            if (string.IsNullOrWhiteSpace(valor)) return string.Empty;
            string s = valor.Trim();
            int idx = s.IndexOf('-');
            return (idx > 0 ? s[..idx] : s).Trim().ToUpperInvariant();
        }

        // Selecciona en el combo el elemento cuya clave SAT coincide; si ninguno coincide, el primero.
        private static void SeleccionarComboPorClave(DevExpress.XtraEditors.ComboBoxEdit combo, string clave)
        {
            // An empty combo or a blank key leaves the selection untouched.
            if (combo.Properties.Items.Count == 0 || string.IsNullOrWhiteSpace(clave))
                return;

            // Both the key and each item pass through upper-casing, so "g02" matches an item "G02
            // - ...".
            string buscar = clave.Trim().ToUpperInvariant();
            foreach (object item in combo.Properties.Items)
            {
                string itemStr = item?.ToString() ?? string.Empty;
                if (ExtraerClaveSat(itemStr) == buscar)
                {
                    combo.SelectedItem = item;
                    return;
                }
            }

            combo.SelectedIndex = 0;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the component container when it is set, then lets the base form release the
            // controls.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the controls, sets their positions, tab order and captions, and wires the event
        /// handlers. _chkMontoIncluyeIva starts checked, and _spnMonto starts at 0 with a minimum
        /// of 0 and a two-decimal mask.
        /// </summary>
        private void InitializeComponent()
        {
            lblFactura = new DevExpress.XtraEditors.LabelControl();
            _cmbFactura = new DevExpress.XtraEditors.LookUpEdit();
            lblMotivo = new DevExpress.XtraEditors.LabelControl();
            _txtMotivo = new DevExpress.XtraEditors.MemoEdit();
            _chkRegresarArticulos = new DevExpress.XtraEditors.CheckEdit();
            _btnPartidas = new DevExpress.XtraEditors.SimpleButton();
            _lblPartidas = new DevExpress.XtraEditors.LabelControl();
            lblMonto = new DevExpress.XtraEditors.LabelControl();
            _spnMonto = new DevExpress.XtraEditors.SpinEdit();
            _chkMontoIncluyeIva = new DevExpress.XtraEditors.CheckEdit();
            _lblMontoDisponible = new DevExpress.XtraEditors.LabelControl();
            _lblDesgloseMonto = new DevExpress.XtraEditors.LabelControl();
            lblFormaPago = new DevExpress.XtraEditors.LabelControl();
            _cmbFormaPago = new DevExpress.XtraEditors.ComboBoxEdit();
            lblMetodoPago = new DevExpress.XtraEditors.LabelControl();
            _cmbMetodoPago = new DevExpress.XtraEditors.ComboBoxEdit();
            lblUsoCfdi = new DevExpress.XtraEditors.LabelControl();
            _cmbUsoCfdi = new DevExpress.XtraEditors.ComboBoxEdit();
            _lblEstado = new DevExpress.XtraEditors.LabelControl();
            _btnTimbrar = new DevExpress.XtraEditors.SimpleButton();
            _btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)_cmbFactura.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtMotivo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkRegresarArticulos.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spnMonto.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkMontoIncluyeIva.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbFormaPago.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbMetodoPago.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbUsoCfdi.Properties).BeginInit();
            SuspendLayout();
            // 
            // lblFactura
            // 
            lblFactura.Location = new System.Drawing.Point(20, 25);
            lblFactura.Name = "lblFactura";
            lblFactura.Size = new System.Drawing.Size(72, 13);
            lblFactura.TabIndex = 0;
            lblFactura.Text = "Factura origen:";
            // 
            // _cmbFactura
            // 
            _cmbFactura.Location = new System.Drawing.Point(130, 22);
            _cmbFactura.Name = "_cmbFactura";
            _cmbFactura.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cmbFactura.Properties.NullText = "Seleccione factura timbrada";
            _cmbFactura.Size = new System.Drawing.Size(610, 22);
            _cmbFactura.TabIndex = 1;
            _cmbFactura.EditValueChanged += CmbFactura_EditValueChanged;
            // 
            // lblMotivo
            // 
            lblMotivo.Location = new System.Drawing.Point(20, 66);
            lblMotivo.Name = "lblMotivo";
            lblMotivo.Size = new System.Drawing.Size(36, 13);
            lblMotivo.TabIndex = 2;
            lblMotivo.Text = "Motivo:";
            // 
            // _txtMotivo
            // 
            _txtMotivo.Location = new System.Drawing.Point(130, 63);
            _txtMotivo.Name = "_txtMotivo";
            _txtMotivo.Size = new System.Drawing.Size(610, 120);
            _txtMotivo.TabIndex = 3;
            // 
            // _chkRegresarArticulos
            // 
            _chkRegresarArticulos.Location = new System.Drawing.Point(130, 285);
            _chkRegresarArticulos.Name = "_chkRegresarArticulos";
            _chkRegresarArticulos.Properties.Caption = "Regresar artículos al inventario";
            _chkRegresarArticulos.Size = new System.Drawing.Size(260, 22);
            _chkRegresarArticulos.TabIndex = 10;
            // 
            // _btnPartidas
            // 
            _btnPartidas.Location = new System.Drawing.Point(430, 282);
            _btnPartidas.Name = "_btnPartidas";
            _btnPartidas.Size = new System.Drawing.Size(150, 28);
            _btnPartidas.TabIndex = 11;
            _btnPartidas.Text = "Seleccionar artículos...";
            _btnPartidas.Click += BtnPartidas_Click;
            // 
            // _lblPartidas
            // 
            _lblPartidas.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblPartidas.Location = new System.Drawing.Point(130, 317);
            _lblPartidas.Name = "_lblPartidas";
            _lblPartidas.Size = new System.Drawing.Size(610, 20);
            _lblPartidas.TabIndex = 12;
            // 
            // lblMonto
            // 
            lblMonto.Location = new System.Drawing.Point(20, 340);
            lblMonto.Name = "lblMonto";
            lblMonto.Size = new System.Drawing.Size(160, 13);
            lblMonto.TabIndex = 13;
            lblMonto.Text = "Monto (si no selecciona partidas):";
            // 
            // _spnMonto
            // 
            _spnMonto.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spnMonto.Location = new System.Drawing.Point(230, 337);
            _spnMonto.Name = "_spnMonto";
            _spnMonto.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.SpinDown),
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.SpinUp)
            });
            _spnMonto.Properties.IsFloatValue = true;
            _spnMonto.Properties.Mask.EditMask = "n2";
            _spnMonto.Properties.MinValue = 0m;
            _spnMonto.Size = new System.Drawing.Size(140, 22);
            _spnMonto.TabIndex = 14;
            _spnMonto.EditValueChanged += SpnMonto_EditValueChanged;
            // 
            // _chkMontoIncluyeIva
            // 
            _chkMontoIncluyeIva.EditValue = true;
            _chkMontoIncluyeIva.Location = new System.Drawing.Point(390, 338);
            _chkMontoIncluyeIva.Name = "_chkMontoIncluyeIva";
            _chkMontoIncluyeIva.Properties.Caption = "El monto capturado incluye IVA";
            _chkMontoIncluyeIva.Size = new System.Drawing.Size(250, 22);
            _chkMontoIncluyeIva.TabIndex = 15;
            _chkMontoIncluyeIva.CheckedChanged += ChkMontoIncluyeIva_CheckedChanged;
            // 
            // _lblMontoDisponible
            // 
            _lblMontoDisponible.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblMontoDisponible.Location = new System.Drawing.Point(230, 362);
            _lblMontoDisponible.Name = "_lblMontoDisponible";
            _lblMontoDisponible.Size = new System.Drawing.Size(510, 16);
            _lblMontoDisponible.TabIndex = 16;
            // 
            // _lblDesgloseMonto
            // 
            _lblDesgloseMonto.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblDesgloseMonto.Location = new System.Drawing.Point(230, 380);
            _lblDesgloseMonto.Name = "_lblDesgloseMonto";
            _lblDesgloseMonto.Size = new System.Drawing.Size(510, 16);
            _lblDesgloseMonto.TabIndex = 20;
            // 
            // _lblEstado
            // 
            _lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblEstado.Location = new System.Drawing.Point(20, 400);
            _lblEstado.Name = "_lblEstado";
            _lblEstado.Size = new System.Drawing.Size(720, 35);
            _lblEstado.TabIndex = 17;
            // 
            // lblFormaPago
            // 
            lblFormaPago.Location = new System.Drawing.Point(20, 196);
            lblFormaPago.Name = "lblFormaPago";
            lblFormaPago.Size = new System.Drawing.Size(71, 13);
            lblFormaPago.TabIndex = 4;
            lblFormaPago.Text = "Forma de pago:";
            // 
            // _cmbFormaPago
            // 
            _cmbFormaPago.Location = new System.Drawing.Point(130, 193);
            _cmbFormaPago.Name = "_cmbFormaPago";
            _cmbFormaPago.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cmbFormaPago.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            _cmbFormaPago.Size = new System.Drawing.Size(240, 22);
            _cmbFormaPago.TabIndex = 5;
            // 
            // lblMetodoPago
            // 
            lblMetodoPago.Location = new System.Drawing.Point(20, 226);
            lblMetodoPago.Name = "lblMetodoPago";
            lblMetodoPago.Size = new System.Drawing.Size(76, 13);
            lblMetodoPago.TabIndex = 6;
            lblMetodoPago.Text = "Método de pago:";
            // 
            // _cmbMetodoPago
            // 
            _cmbMetodoPago.Location = new System.Drawing.Point(130, 223);
            _cmbMetodoPago.Name = "_cmbMetodoPago";
            _cmbMetodoPago.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cmbMetodoPago.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            _cmbMetodoPago.Size = new System.Drawing.Size(240, 22);
            _cmbMetodoPago.TabIndex = 7;
            // 
            // lblUsoCfdi
            // 
            lblUsoCfdi.Location = new System.Drawing.Point(20, 256);
            lblUsoCfdi.Name = "lblUsoCfdi";
            lblUsoCfdi.Size = new System.Drawing.Size(47, 13);
            lblUsoCfdi.TabIndex = 8;
            lblUsoCfdi.Text = "Uso CFDI:";
            // 
            // _cmbUsoCfdi
            // 
            _cmbUsoCfdi.Location = new System.Drawing.Point(130, 253);
            _cmbUsoCfdi.Name = "_cmbUsoCfdi";
            _cmbUsoCfdi.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cmbUsoCfdi.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            _cmbUsoCfdi.Size = new System.Drawing.Size(420, 22);
            _cmbUsoCfdi.TabIndex = 9;
            // 
            // _btnTimbrar
            // 
            _btnTimbrar.Location = new System.Drawing.Point(430, 442);
            _btnTimbrar.Name = "_btnTimbrar";
            _btnTimbrar.Size = new System.Drawing.Size(160, 32);
            _btnTimbrar.TabIndex = 18;
            _btnTimbrar.Text = "Timbrar nota de crédito";
            _btnTimbrar.Click += BtnTimbrar_Click;
            // 
            // _btnCerrar
            // 
            _btnCerrar.Location = new System.Drawing.Point(610, 442);
            _btnCerrar.Name = "_btnCerrar";
            _btnCerrar.Size = new System.Drawing.Size(130, 32);
            _btnCerrar.TabIndex = 19;
            _btnCerrar.Text = "Cerrar";
            _btnCerrar.Click += BtnCerrar_Click;
            // 
            // FrmNotaCredito
            // 
            ClientSize = new System.Drawing.Size(760, 487);
            Controls.Add(lblFactura);
            Controls.Add(_cmbFactura);
            Controls.Add(lblMotivo);
            Controls.Add(_txtMotivo);
            Controls.Add(_chkRegresarArticulos);
            Controls.Add(_btnPartidas);
            Controls.Add(_lblPartidas);
            Controls.Add(lblMonto);
            Controls.Add(_spnMonto);
            Controls.Add(_chkMontoIncluyeIva);
            Controls.Add(_lblMontoDisponible);
            Controls.Add(_lblDesgloseMonto);
            Controls.Add(lblFormaPago);
            Controls.Add(_cmbFormaPago);
            Controls.Add(lblMetodoPago);
            Controls.Add(_cmbMetodoPago);
            Controls.Add(lblUsoCfdi);
            Controls.Add(_cmbUsoCfdi);
            Controls.Add(_lblEstado);
            Controls.Add(_btnTimbrar);
            Controls.Add(_btnCerrar);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmNotaCredito";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Nota de crédito CFDI";
            Load += FrmNotaCredito_Load;
            ((System.ComponentModel.ISupportInitialize)_cmbFactura.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtMotivo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkRegresarArticulos.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spnMonto.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkMontoIncluyeIva.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbFormaPago.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbMetodoPago.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbUsoCfdi.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
