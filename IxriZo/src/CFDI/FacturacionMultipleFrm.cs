/*
 * Lets a cashier search sales tickets by date range or folio, select several of them and prepare
 * one invoice for them, either normal or global. On load, the SAT catalog combos are filled from
 * the catalog service, with built-in lists used when the service fails. The default dates come
 * from the business clock, the change handlers are wired, and reissue or counter mode preselects
 * tickets. BuscarTickets fills _dtVentas through the generated SQL. AjustarListaPorRecargas then
 * subtracts recharge amounts in memory, and only after that is the table bound to the grid and the
 * totals recomputed. The _recargandoCatalogosFiscales flag is shared by the RFC and regime
 * handlers so that one cascading catalog reload cannot trigger another.
 */
using System.Data;
using DevExpress.XtraEditors.Controls;
using DevExpress.Utils;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Core.Datos;
using IxriZo.Core.Security;
using IxriZo.Ventas;
using IxriZo.Clientes;
using IxriZo.Diagnostico;

namespace IxriZo.CFDI
{
    public partial class FacturacionMultipleFrm : XtraForm
    {
        /// <summary>
        /// These two captions tell the invoice-data group apart in normal mode and in global mode.
        /// </summary>
        private const string TituloFacturaNormal = "Datos de la Factura";
        private const string TituloFacturaGlobal = "Datos de la Factura (MODO GLOBAL ACTIVO)";

        private int? _clienteIdSeleccionado;
        private bool _columnasConfiguradas;
        /// <summary>
        /// Set once on load from FacturaParcialService.Existe(); when false, BuscarTickets skips
        /// the query that counts tickets with unbilled remainder lines.
        /// </summary>
        private bool _usaFacturasVentasDetalle;
        private bool _operacionFacturaEnCurso;
        /// <summary>
        /// Reentrancy guard: it is true while a catalog reload is running, so the regime
        /// SelectedIndexChanged handler does not reload Uso CFDI again in the middle of the
        /// cascade.
        /// </summary>
        private bool _recargandoCatalogosFiscales;
        private LabelControl _lblDescuentoLote;
        private TextEdit _txtDescuentoLote;
        private System.ComponentModel.IContainer components;
        private LabelControl lblTitulo;
        private GroupControl grpFiltros;
        private LabelControl lblFechaDesde;
        private DateEdit dtFechaDesde;
        private LabelControl lblFechaHasta;
        private DateEdit dtFechaHasta;
        private LabelControl lblFolioBuscar;
        private TextEdit txtFolioBuscar;
        private CheckEdit chkSoloPendientes;
        private SimpleButton btnBuscarTickets;
        private GroupControl grpCliente;
        private LabelControl lblClienteNombre;
        private TextEdit txtClienteNombre;
        private SimpleButton btnBuscarCliente;
        private LabelControl lblRFC;
        private TextEdit txtRFC;
        private LabelControl lblEmail;
        private TextEdit txtEmail;
        private LabelControl lblCP;
        private TextEdit txtCP;
        private LabelControl lblRegimen;
        private ComboBoxEdit cmbRegimenReceptor;
        private GroupControl grpVentas;
        private DevExpress.XtraGrid.GridControl gridControlVentas;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewVentas;
        private GroupControl grpFactura;
        private LabelControl lblUsoCFDI;
        private ComboBoxEdit cmbUsoCFDI;
        private LabelControl lblFormaPago;
        private ComboBoxEdit cmbFormaPago;
        private LabelControl lblLugarExpedicion;
        private TextEdit txtLugarExpedicion;
        private LabelControl lblFechaFactura;
        private DateEdit txtFechaFactura;
        private LabelControl lblPeriodicidadGlobal;
        private ComboBoxEdit cmbPeriodicidadGlobal;
        private GroupControl grpTotales;
        private LabelControl lblTicketsSeleccionados;
        private LabelControl txtTicketsSeleccionados;
        private LabelControl lblSubtotal;
        private LabelControl txtSubtotal;
        private LabelControl lblIVA;
        private LabelControl txtIVA;
        private LabelControl lblTotal;
        private LabelControl lblDescuentoLote;
        private TextEdit txtDescuentoLote;
        private LabelControl txtTotal;
        private SimpleButton btnGenerarFactura;
        private SimpleButton btnCerrar;
        private LabelControl lblMensaje;
        private IxriZo.Core.Fiscal.DecisionConsolidada? _decisionConsolidada;
        private bool _saldoIlegible;
        private bool _cobrosIlegibles;
        /// <summary>
        /// Replaced by a new table on every search and bound as the grid's data source; its amounts
        /// are already net of recharges when the grid shows them.
        /// </summary>
        private DataTable _dtVentas = new DataTable();
        /// <summary>
        /// Edited only through the Ctrl+O dialog; it keeps its value between searches and starts
        /// empty.
        /// </summary>
        private string _observacionesDocumento = string.Empty;

        /// <summary>
        /// En modo mostrador se seleccionan de entrada todos los tickets listados
        /// y el foco inicial va a «Generar Factura».
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public bool ModoMostrador { get; init; }

        /// <summary>
        /// Reemisión de una global cancelada: al buscar se marcan exactamente los tickets
        /// que cubría.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        internal ReemisionGlobal? Reemision { get; init; }

        /// <summary>Id de la factura GENERADA (normal o global).</summary>
        internal int? IdFacturaEmitida { get; private set; }

        /// <summary>true cuando la generación emitió una factura GLOBAL NUEVA.</summary>
        internal bool GlobalNuevaTimbrada { get; private set; }

        public FacturacionMultipleFrm()
        {
            // KeyPreview lets the form see keys before the focused editor does, which is what
            // makes Ctrl+O work from any control and Enter work inside the folio box.
            InitializeComponent();
            KeyPreview = true;
            KeyDown += FacturacionMultipleFrm_KeyDown;
        }

        private void FacturacionMultipleFrm_KeyDown(object? sender, KeyEventArgs e)
        {
            // ContainsFocus rather than Focused is used because the TextEdit hosts an inner editor
            // that actually holds the focus; Ctrl+Enter and Alt+Enter are left to the default
            // handling.
            if (e.KeyCode == Keys.Enter && !e.Control && !e.Alt && txtFolioBuscar.ContainsFocus)
            {
                BuscarTickets();
                // Marking the key handled and suppressed stops the Enter from reaching the editor
                // or a default button and avoids the system beep.
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.Control && e.KeyCode == Keys.O)
            {
                AbrirModalObservacionesDocumento();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }
        private void AbrirModalObservacionesDocumento()
        {
            // The dialog is built in code and disposed by the using declaration; the controls
            // added to it are disposed along with it.
            using var frm = new XtraForm
            {
                Text = "Observaciones del documento",
                Width = 560,
                Height = 360,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            var memo = new MemoEdit
            {
                Location = new Point(12, 12),
                Size = new Size(520, 265),
                Text = _observacionesDocumento
            };
            var btnOk = new SimpleButton { Text = "Aceptar", Location = new Point(376, 290), Width = 75, DialogResult = DialogResult.OK };
            var btnCancel = new SimpleButton { Text = "Cancelar", Location = new Point(457, 290), Width = 75, DialogResult = DialogResult.Cancel };

            frm.Controls.Add(memo);
            frm.Controls.Add(btnOk);
            frm.Controls.Add(btnCancel);
            frm.AcceptButton = btnOk;
            frm.CancelButton = btnCancel;

            // Only Aceptar replaces the notes, trimmed, with null stored as an empty string;
            // Cancelar or closing the window keeps the previous text.
            if (frm.ShowDialog(this) == DialogResult.OK)
            {
                _observacionesDocumento = memo.Text?.Trim() ?? "";
            }
        }

        private void FacturacionMultipleFrm_Load(object? sender, EventArgs e)
        {
            // Detected on every load, so the form adapts to databases with or without partial
            // invoicing by line.
            _usaFacturasVentasDetalle = FacturaParcialService.Existe();
            this.txtLugarExpedicion.Text = ConfigFacturacion.LugarExpedicion();
            // The combos are filled before their change handlers are attached below, so these
            // initial loads trigger no cascading reload.
            CargarUsoCFDI();
            CargarFormasPago();
            CargarRegimenFiscal();
            CargarPeriodicidadGlobal();
            txtFechaFactura.EditValue = HorarioSistema.Ahora();
            // El "hoy" sale del calendario del NEGOCIO, no del reloj de la PC.
            dtFechaDesde.EditValue = HorarioSistema.Ahora().Date.AddDays(-30);
            // The default window runs from 30 days before today to today; for example, a business
            // date of March 31 gives March 1 through March 31.
            dtFechaHasta.EditValue = HorarioSistema.Ahora().Date;
            // By default only pending tickets are searched; the flag is passed as-is to the SQL
            // builder.
            chkSoloPendientes.Checked = true;
            lblMensaje.Text = "";
            // Reaccionar a cambios de selección
            gridViewVentas.SelectionChanged += gridViewVentas_SelectionChanged;
            // The periodicity feeds the totals area, so changing it recomputes the totals for the
            // current selection.
            cmbPeriodicidadGlobal.SelectedIndexChanged += (_, _) => ActualizarTotales();
            // This fires on every keystroke, but RecargarCatalogosFiscalesPorRfc returns early
            // unless the person type derived from the RFC has changed.
            txtRFC.TextChanged += (_, _) => RecargarCatalogosFiscalesPorRfc();
            cmbRegimenReceptor.SelectedIndexChanged += (_, _) =>
            {
                // When the regime change comes from RecargarCatalogosFiscalesPorRfc, the flag is
                // already set and this handler does nothing, because that method reloads Uso CFDI
                // itself right afterwards.
                if (!_recargandoCatalogosFiscales)
                {
                    _recargandoCatalogosFiscales = true;
                    try { CargarUsoCFDI(); }
                    finally { _recargandoCatalogosFiscales = false; }
                }
            };
            InicializarDescuentoLote();
            lblMensaje.Text = "Elija el rango de fechas (o escriba el folio) y presione «Buscar».";
            ActualizarModoFacturaGlobal();

            // Reissue takes precedence: when both Reemision and ModoMostrador are set, only the
            // reissue preparation runs.
            if (Reemision != null) PrepararReemision(Reemision);
            else if (ModoMostrador) PrepararVentasDeMostrador();

            // Con mostrador o reemisión el foco va a «Generar Factura»; si no, al buscador de folio.
            Control foco = (ModoMostrador || Reemision != null) ? btnGenerarFactura : txtFolioBuscar;
            // Assigned last so that no step above can move the focus away again.
            ActiveControl = foco;
        }

        /// <summary>Último tipo de persona (M/F) considerado, para que los catálogos SAT se recarguen
        /// SOLO al cambiar el tipo de persona y no con cada letra capturada del RFC.</summary>
        private char? _ultimoTipoPersonaRfc = 'x';

        /// <summary>
        /// The field starts at 'x', a value the person-type lookup is compared against, so the
        /// first call reloads the catalogs. After that, typing more characters of the same RFC
        /// leaves the type unchanged and the method returns.
        /// </summary>
        private void RecargarCatalogosFiscalesPorRfc()
        {
            if (_recargandoCatalogosFiscales) return;
            var tipoCapturado = SatCatalogService.TipoPersonaPorRfc(txtRFC.Text);
            // La igualdad cubre null == null.
            if (tipoCapturado == _ultimoTipoPersonaRfc) return;
            _ultimoTipoPersonaRfc = tipoCapturado;
            // The flag is set before reloading so that the regime combo's SelectedIndexChanged
            // skips its own Uso CFDI reload; finally clears it even when a load throws.
            _recargandoCatalogosFiscales = true;
            try
            {
                // The regime is reloaded first because CargarUsoCFDI reads the selected regime key
                // to filter the uses.
                CargarRegimenFiscal();
                CargarUsoCFDI();
            }
            finally { _recargandoCatalogosFiscales = false; }
        }

        private void CargarUsoCFDI()
        {
            // The uses are filtered by the RFC's person type and by the selected regime key; a
            // blank key is passed as null rather than as an empty filter.
            var tipo = SatCatalogService.TipoPersonaPorRfc(txtRFC.Text);
            var regimen = SatComboHelper.ClaveDe(cmbRegimenReceptor.Text);
            // G03 is proposed when present; otherwise the first item is selected, as
            // CargarComboSat does.
            CargarComboSat(cmbUsoCFDI,
                s => s.ObtenerUsosCfdi(tipo, string.IsNullOrWhiteSpace(regimen) ? null : regimen),
                new[] { "G01 - Adquisición de mercancías", "G02 - Devoluciones, descuentos o bonificaciones", "G03 - Gastos en general", "S01 - Sin efectos fiscales" },
                "G03");
        }
        private void CargarFormasPago()
        {
            // Cash (01) is the proposed payment form.
            CargarComboSat(cmbFormaPago, s => s.ObtenerFormasPago(),
                new[] { "01 - Efectivo", "02 - Cheque nominativo", "03 - Transferencia electrónica de fondos", "04 - Tarjeta de crédito", "28 - Tarjeta de débito", "99 - Por definir" },
                "01");
        }
        private void CargarRegimenFiscal()
        {
            // El régimen se filtra por tipo de persona del RFC y se propone el 612.
            var tipo = SatCatalogService.TipoPersonaPorRfc(txtRFC.Text);
            // The regimes depend only on the person type, not on the current use, so this reload
            // never needs the Uso CFDI combo.
            CargarComboSat(cmbRegimenReceptor, s => s.ObtenerRegimenesFiscales(tipo),
                new[] { "601 - General de Ley Personas Morales", "603 - Personas Morales con Fines no Lucrativos", "606 - Arrendamiento", "608 - Demás ingresos", "612 - Personas Físicas con Actividades Empresariales y Profesionales", "616 - Sin obligaciones fiscales", "621 - Incorporación Fiscal", "626 - Régimen Simplificado de Confianza" },
                "612");
        }

        /// <summary>
        /// Fills a SAT combo from the service, falls back to the given list when the table is null,
        /// empty or the call throws, and then selects the first item whose text starts with the
        /// preferred key, or the first item otherwise.
        /// </summary>
        private static void CargarComboSat(ComboBoxEdit combo, Func<SatCatalogService, System.Data.DataTable> obtener, string[] fallback, string clavePreferida)
        {
            // Clearing first means a reload replaces the items instead of appending duplicates;
            // the previous selection is lost and chosen again below.
            combo.Properties.Items.Clear();
            try
            {
                var tabla = obtener(new SatCatalogService());
                if (tabla != null && tabla.Rows.Count > 0)
                {
                    foreach (System.Data.DataRow row in tabla.Rows)
                        combo.Properties.Items.Add($"{row["clave"]} - {row["descripcion"]}");
                }
                else
                {
                    // The fallback is also used when the service answers with zero rows, so the
                    // combo is never left empty by an empty catalog.
                    combo.Properties.Items.AddRange(fallback);
                }
            }
            catch (Exception ex)
            {
                // The failure is only logged at debug level; the user sees the fallback list with
                // no message.
                AppLogger.Debug($"[FacturacionMultiple] catalogo SAT: {ex.Message}");
                combo.Properties.Items.AddRange(fallback);
            }
            for (int i = 0; i < combo.Properties.Items.Count; i++)
            {
                // This is a case-insensitive prefix match and the first match wins; for example,
                // "612" selects "612 - Personas Físicas…".
                if ((combo.Properties.Items[i]?.ToString() ?? "").StartsWith(clavePreferida, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            // If no item matches, the first one is chosen; an empty combo keeps no selection.
            if (combo.Properties.Items.Count > 0) combo.SelectedIndex = 0;
        }
        private void CargarPeriodicidadGlobal()
        {
            cmbPeriodicidadGlobal.Properties.Items.Clear();
            cmbPeriodicidadGlobal.Properties.Items.AddRange(new object[]
            {
                "01 - Diario", "02 - Semanal", "03 - Quincenal", "04 - Mensual", "05 - Bimestral"
            });
            // A fixed list whose first entry, Diario, is the default.
            cmbPeriodicidadGlobal.SelectedIndex = 0;
        }

        private void btnBuscarTickets_Click(object? sender, EventArgs e)
        {
            BuscarTickets();
        }

        private void BuscarTickets()
        {
            try
            {
                // One connection serves the schema detections, the search query, the recharge read
                // and the remainder count.
                using var cn = SqlConnectionFactory.OpenNew("BuscarTickets");
                // A null or DBNull date drops that bound from the SQL. The parameters below are
                // added only when their flag is true, so they match the clauses the builder emits.
                var usarDesde = dtFechaDesde.EditValue != null && dtFechaDesde.EditValue != DBNull.Value;
                var usarHasta = dtFechaHasta.EditValue != null && dtFechaHasta.EditValue != DBNull.Value;
                // Enter facilita buscar por folio; vacío = sin filtro de folio.
                var tokenFolio = txtFolioBuscar.Text.Trim();
                // An empty folio box adds no folio clause; otherwise the clause form depends on
                // the folio layout detected on this connection.
                var cFolio = string.IsNullOrEmpty(tokenFolio)
                    ? null
                    : FolioVentaBusquedaSql.Clausula(FolioVentaBusquedaSql.Detectar(cn), "v", "@Folio");

                var sql = BusquedaTicketsSql.FacturarVarios(
                        BusquedaTicketsSql.DetectarFacturacion(cn), usarDesde, usarHasta, cFolio,
                        chkSoloPendientes.Checked,
                        BusquedaTicketsSql.CandadoDeLaSesion(cn));

                // The 120-second timeout allows for wide date ranges without a folio filter.
                using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 120 };
                if (usarDesde) cmd.Parameters.AddWithValue("@FechaDesde", Convert.ToDateTime(dtFechaDesde.EditValue).Date);
                if (usarHasta) cmd.Parameters.AddWithValue("@FechaHasta", Convert.ToDateTime(dtFechaHasta.EditValue).Date);
                // The folio is sent as a "contains" LIKE pattern, so a partial folio matches.
                if (cFolio != null) cmd.Parameters.AddWithValue("@Folio", TextoBusqueda.ParametroLikeContiene(tokenFolio));

                _dtVentas = new DataTable("Ventas");
                using var adapter = new SqlDataAdapter(cmd);
                // The query result is loaded in full before AjustarListaPorRecargas modifies the
                // rows.
                adapter.Fill(_dtVentas);

                // Una venta con recarga se factura EXCLUYENDO la recarga (su monto
                // es del proveedor y no debe viajar a la factura); solo tickets sin
                // renglones facturables se quitan de la lista.
                var (recargasOmitidas, recargasTotal) = AjustarListaPorRecargas(cn);

                // The table is bound only after the recharge adjustment, so the grid never shows
                // gross amounts.
                gridControlVentas.DataSource = _dtVentas;

                // The column setup runs at most once per form, guarded by _columnasConfiguradas.
                if (!_columnasConfiguradas && gridViewVentas.Columns.Count > 0)
                {
                    gridViewVentas.PopulateColumns();
                    ConfigurarColumnasGrid();
                    _columnasConfiguradas = true;
                }

                // Only the reissue path sets this count; in the other modes it stays 0.
                int seleccionados = 0;
                if (Reemision != null)
                {
                    seleccionados = SeleccionarSolo(Reemision.IdsVenta);
                }
                else if (ModoMostrador)
                {
                    // En mostrador la pantalla nace con TODOS los tickets seleccionados.
                    if (_dtVentas.Rows.Count > 0) gridViewVentas.SelectAll();
                }
                // Totals are computed after the selection is applied, so a preselected reissue or
                // counter batch shows its totals at once.
                ActualizarTotales();

                lblMensaje.Appearance.ForeColor = Color.DarkBlue;
                lblMensaje.Text = $"{_dtVentas.Rows.Count} ticket(s) disponible(s).";

                // The recharge note is appended only when the adjustment subtracted a positive
                // amount.
                if (recargasTotal > 0m)
                {
                    lblMensaje.Text += " El monto de las recargas y pagos de servicio (" +
                                       Core.Recargas.CapturaRecarga.Pesos(recargasTotal) +
                                       ") es del proveedor y no entra a la factura.";
                }
                if (recargasOmitidas > 0)
                {
                    lblMensaje.Text += $" {recargasOmitidas} ticket(s) solo traen recargas y no se listan: " +
                                       $"no hay nada que facturar.";
                }
                // In reissue mode, the message is rebuilt from scratch, which discards the count
                // and the recharge notes added above; it turns dark red when seleccionados is
                // above zero.
                if (Reemision != null)
                {
                    // Se marcaron los tickets que cubría la global cancelada; los que no
                    // aparecen en la lista se avisan.
                    var no = Reemision.IdsVenta.Count - seleccionados;
                    lblMensaje.Text = $"Se marcaron los {no} ticket(s) de la global {Reemision.DocumentoCancelado}: presione «Generar Factura» " +
                                      $"para volver a emitirla.";
                    if (seleccionados > 0)
                    {
                        lblMensaje.Appearance.ForeColor = Color.DarkRed;
                        lblMensaje.Text += $" {seleccionados} no aparecen en la lista " +
                                           $"(ya tienen otra factura, se cancelaron o son de otro periodo).";
                    }
                }

                // Aviso de tickets con renglones sin facturar (remanente): no entran a la global.
                var conRemanente = _usaFacturasVentasDetalle ? ContarTicketsConRemanentePendiente(cn) : 0;
                // The remainder warning is appended after any reissue text, and it runs only when
                // the partial-invoicing table exists.
                if (conRemanente > 0)
                {
                    lblMensaje.Appearance.ForeColor = Color.DarkRed;
                    lblMensaje.Text += $"   AVISO: {conRemanente} ticket(s) con facturación en partidas tienen " +
                                       "renglones SIN facturar (remanente): NO entran a la global; complételos en 'Facturar en partidas'.";
                }
            }
            catch (Exception ex)
            {
                // Failures are logged with context and shown to the user; the grid keeps whatever
                // was bound before.
                ErroresUi.Registrar("FacturacionMultipleFrm.BuscarTickets", ex, null);
                XtraMessageBox.Show($"Error al buscar tickets: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Ajusta la lista a los tickets FACTURABLES (recarga EXCLUIDA).
        /// Un ticket SIN más renglones que la recarga se quita; a los demás se les
        /// restan en memoria los montos de la recarga. Devuelve: (tickets que NO se listan
        /// por traer solo recargas, suma de las recargas).
        /// </summary>
        private (int omitidos, decimal recargas) AjustarListaPorRecargas(SqlConnection cnn)
        {
            // With an empty table or no IdVenta column, no rows are touched and zeros are
            // returned.
            if (_dtVentas == null || _dtVentas.Rows.Count == 0) return (0, 0m);
            if (!_dtVentas.Columns.Contains("IdVenta")) return (0, 0m);
            // The query is lazy, so the ids are read when FacturaRecargaService.Leer enumerates
            // them; null ids are skipped.
            IEnumerable<int> ids = from r in _dtVentas.AsEnumerable()
                                   where r["IdVenta"] != DBNull.Value
                                   select Convert.ToInt32(r["IdVenta"]);
            Dictionary<int, FacturaRecargaService.Montos> recargas;
            // If the read fails, the list stays unadjusted and the search goes on with gross
            // amounts.
            try { recargas = FacturaRecargaService.Leer(cnn, null, ids); }
            catch (Exception ex)
            {
                AppLogger.Debug($"[FacturacionMultipleFrm.AjustarListaPorRecargas] {ex.Message}");
                return (0, 0m);
            }
            if (recargas.Count == 0) return (0, 0m);

            int omitidos = 0;
            decimal importe = 0m;
            // A snapshot copy is enumerated because rows are removed from the table inside the
            // loop.
            foreach (var row in _dtVentas.AsEnumerable().ToList())
            {
                if (row["IdVenta"] == DBNull.Value) continue;
                if (!recargas.TryGetValue(Convert.ToInt32(row["IdVenta"]), out var r)) continue;
                // A ticket whose only lines are recharges has nothing to invoice, so it is dropped
                // and counted.
                if (r.RenglonesFacturables <= 0)
                {
                    _dtVentas.Rows.Remove(row);
                    omitidos++;
                    continue;
                }
                // The values are subtracted per row. For example, Subtotal 129.31, IVA 20.69 and
                // Total 150 with a recharge of Subtotal 0, IVA 0 and MontoProveedor 100 leave
                // Total at 50, and 100 is added to importe.
                row["Subtotal"] = ToDecimal(row["Subtotal"]) - r.Subtotal;
                row["IVA"] = ToDecimal(row["IVA"]) - r.Iva;
                row["Total"] = ToDecimal(row["Total"]) - r.MontoProveedor;
                importe += r.MontoProveedor;
            }
            // Committing the edits marks the adjusted rows as Unchanged, so the net amounts become
            // the table's baseline values.
            _dtVentas.AcceptChanges();
            return (omitidos, importe);
        }

        /// <summary>
        /// Works on a list of sale ids before generation. The list is replaced by a filtered copy
        /// only when tickets are removed; aviso and quito keep their defaults when the read fails
        /// or no ticket has a recharge.
        /// </summary>
        private void AplicarReglaRecargas(ref List<int> ventaIds, out string aviso, out bool quito)
        {
            // Quita de la lista los tickets que la regla de recargas deja fuera y deja
            // en «aviso» la explicación para el cajero.
            aviso = string.Empty;
            quito = false;
            Dictionary<int, FacturaRecargaService.Montos> recargas;
            Dictionary<int, decimal> saldos;
            bool falloSaldos = false;
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("AplicarReglaRecargas");
                recargas = FacturaRecargaService.Leer(cn, null, ventaIds);
                // Balances are fetched only for the tickets that have recharges. When that lookup
                // reports a failure, each ticket gets a null balance; an id missing from the
                // result gets 0.
                saldos = recargas.Count == 0
                    ? new Dictionary<int, decimal>()
                    : SaldosVentaSql.Obtener(recargas.Keys.ToList(), out falloSaldos, out _);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[FacturacionMultipleFrm.AplicarReglaRecargas] {ex.Message}");
                // A read or connection failure leaves the list untouched and the notice empty,
                // without telling the user.
                return;
            }
            if (recargas.Count == 0) return;
            var decision = Core.Recargas.FacturaRecarga.DecidirLote(recargas.Select(
                kv => new Core.Recargas.FacturaRecarga.TicketConRecarga(
                    kv.Key, kv.Value.Folio, kv.Value.MontoProveedor, kv.Value.RenglonesFacturables,
                    falloSaldos ? (decimal?)null
                        : (saldos.TryGetValue(kv.Key, out var s) ? s : 0m))));
            // Quitados holds tuples whose first item is the ticket; only their ids are collected,
            // to filter the list.
            var fuera = decision.Quitados.Select(q => q.Item1.IdVenta).ToHashSet();
            if (fuera.Count > 0)
            {
                // The filter keeps the original order of the remaining ids.
                ventaIds = ventaIds.Where(id => !fuera.Contains(id)).ToList();
                quito = true;
            }
            // The notice comes from the decision even when no ticket was removed.
            aviso = decision.Aviso;
        }

        private static void MarcarConceptosDelDetalle(SqlTransaction trx, int idFactura)
        {
            // The update runs in the caller's transaction and is skipped when the column does not
            // exist. It goes through sp_executesql because an UPDATE naming a missing column would
            // fail when SQL Server compiles the batch.
            using var cmd = new SqlCommand(
                "IF COL_LENGTH('dbo.Facturas', 'ConceptosDelDetalle') IS NOT NULL " +
                "EXEC sp_executesql N'UPDATE dbo.Facturas SET ConceptosDelDetalle = 1 WHERE IdFactura = @f', " +
                "N'@f INT', @f = @f", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@f", idFactura);
            cmd.ExecuteNonQuery();
        }
    }
}
