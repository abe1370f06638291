/*
 * Lets the user find a sale ticket and set the receiver and SAT fiscal data needed to invoice it
 * as a CFDI. On load, the form fills the SAT catalog combos and wires RFC and régimen changes so
 * dependent lists reload. BuscarTickets finds tickets in a fixed order: a sale id preset through
 * PreseleccionarVenta, then an exact folio match, then date, partial-folio, pending and
 * cash-register filters. It binds the results to the tickets grid and selects the first row, which
 * loads that ticket's data through SeleccionarTicket. The _recargandoCatalogosFiscales flag stops
 * the catalog reload handlers from re-entering each other. Ctrl+O edits free-text observations
 * kept in _observacionesDocumento.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Core.Cobranza;
using IxriZo.Core.Datos;
using IxriZo.Diagnostico;
using IxriZo.Fiscal;
using IxriZo.Ventas;
using IxriZo.Core.Fiscal;
using IxriZo.Reportes;

namespace IxriZo.CFDI
{
    public partial class FrmFacturarTicket : XtraForm
    {
        // ── Servicios ──
        private CfdiService? _cfdiServiceCreado;
        /// <summary>
        /// The service is created on first use and the same instance is reused afterwards, so the
        /// form never builds one it does not use.
        /// </summary>
        private CfdiService _cfdiService => _cfdiServiceCreado ??= new CfdiService();

        // ── Estado actual ──
        private int? _ventaIdSeleccionada = null;

        // Venta de arranque (se estampa desde el toast de cobro). 
        private int? _idVentaInicial = null;
        /// <summary>
        /// Takes effect only if called before Load, because Load reads _idVentaInicial to decide
        /// whether to search at once. BuscarTickets clears the value after its first use.
        /// </summary>
        public void PreseleccionarVenta(int idVenta)
        {
            // A zero or negative id clears any earlier preselection instead of storing an invalid
            // sale id.
            _idVentaInicial = idVenta > 0 ? idVenta : (int?)null;
        }
        private int? _clienteIdSeleccionado = null;
        private int? _clienteIdVenta = null;
        /// <summary>
        /// Starts at zero rather than null.
        /// </summary>
        private decimal? _saldoPendienteVentaSeleccionada = 0m;
        private IxriZo.Core.Cobranza.CesionDeudaPlan.Deudor? _deudorElegido;
        private decimal _subtotal = 0, _iva = 0, _total = 0;
        private string _motivoSinFacturar = string.Empty;
        private string _avisoRecarga = string.Empty;
        // Estatus del ticket en la Factura Global, consultado al seleccionarlo.
        private TicketEnGlobalService.Situacion _ticketEnGlobal;
        /// <summary>
        /// Holds the pending validation message for each receiver field; typing in a field removes
        /// its entry through QuitarError.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<IxriZo.Core.Fiscal.ReceptorFactura.Campo, string> _errores = new();
        private string _observacionesDocumento = string.Empty;
        private bool _cpPuestoPorGenerico;
        private bool _columnasTicketsConfiguradas = false;
        private bool _columnasDetalleConfiguradas = false;
        private bool _usaFacturasVentasDetalle = false;
        private bool? _usaRegimenFiscalReceptorClientes = null;
        private bool? _usaUsoCfdiClientes = null;
        private bool _operacionFacturaEnCurso = false;
        /// <summary>
        /// Starts as 'x' rather than null, so an RFC whose computed person type is null still
        /// differs from it and triggers the first catalog reload.
        /// </summary>
        private char? _ultimoTipoPersonaRfc = 'x';
        /// <summary>
        /// Set while catalogs reload, so the change events raised by the reload do not start
        /// another reload.
        /// </summary>
        private bool _recargandoCatalogosFiscales = false;
        private IxriZo.Core.Fiscal.ReceptorFactura.Datos? _clienteCargado;

        // ── Controles ──
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tlpRaiz;
        private GroupControl grpFiltros;
        private System.Windows.Forms.TableLayoutPanel tlpFiltros;
        private LabelControl lblFechaDesde;
        private DateEdit dtFechaDesde;
        private LabelControl lblFechaHasta;
        private DateEdit dtFechaHasta;
        private LabelControl lblFolioBuscar;
        private TextEdit txtFolioBuscar;
        private CheckEdit chkSoloPendientes;
        private CheckEdit chkSoloEstaCaja;
        private SimpleButton btnBuscar;
        private GridControl gridControlTickets;
        private GridView gridViewTickets;
        private System.Windows.Forms.TableLayoutPanel tlpMedio;
        private GroupControl grpDetalle;
        private GridControl gridControlDetalle;
        private GridView gridViewDetalle;
        private GroupControl grpCliente;
        private System.Windows.Forms.TableLayoutPanel tlpCliente;
        private LabelControl lblClienteNombreLbl;
        private TextEdit txtClienteNombre;
        private LabelControl lblRFCLbl;
        private TextEdit txtRFC;
        private LabelControl lblEmailLbl;
        private TextEdit txtEmail;
        private LabelControl lblCPLbl;
        private TextEdit txtCP;
        private SimpleButton btnBuscarCliente;
        private SimpleButton btnAltaRapidaCliente;
        private MemoEdit txtErrores;
        private GroupControl grpFactura;
        private System.Windows.Forms.TableLayoutPanel tlpFactura;
        private LabelControl lblUsoCFDI;
        private ComboBoxEdit cmbUsoCFDI;
        private LabelControl lblFormaPago;
        private ComboBoxEdit cmbFormaPago;
        private LabelControl lblMetodoPago;
        private ComboBoxEdit cmbMetodoPago;
        private LabelControl lblRegimenReceptor;
        private ComboBoxEdit cmbRegimenReceptor;
        private LabelControl lblLugarExpedicion;
        private TextEdit txtLugarExpedicion;
        private System.Windows.Forms.TableLayoutPanel tlpTotales;
        private LabelControl lblFolioLbl;
        private LabelControl txtFolio;
        private LabelControl lblSubtotalLbl;
        private LabelControl txtSubtotal;
        private LabelControl lblIVALbl;
        private LabelControl txtIVA;
        private LabelControl lblTotalLbl;
        private LabelControl txtTotal;
        private System.Windows.Forms.TableLayoutPanel tlpPie;
        private LabelControl lblMensaje;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private SimpleButton btnCerrar;
        private SimpleButton btnFacturar;
        private SimpleButton btnFacturarPartidas;

        /// <summary>
        /// KeyPreview lets the form see Enter and Ctrl+O before the focused control handles them.
        /// </summary>
        public FrmFacturarTicket()
        {
            InitializeComponent();
            this.KeyPreview = true;
            this.KeyDown += FrmFacturarTicket_KeyDown;
        }

        private void FrmFacturarTicket_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter dispara la búsqueda al escanear o teclear el folio en el campo Folio.
            if (e.KeyCode == Keys.Enter && !e.Control && !e.Alt && txtFolioBuscar.ContainsFocus)
            {
                BuscarTickets();
                // Marking the key handled and suppressing it stops the editor from also processing
                // the Enter, for example beeping or moving focus.
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            // Any key other than Ctrl+O passes through untouched.
            if (!e.Control || e.KeyCode != Keys.O)
            {
                return;
            }

            AbrirModalObservacionesDocumento();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        /// <summary>
        /// Builds a small dialog in code with a memo preloaded with the current observations.
        /// Aceptar and Cancelar are bound to the form's accept and cancel buttons, so Enter and Esc
        /// also close it.
        /// </summary>
        private void AbrirModalObservacionesDocumento()
        {
            using var modal = new XtraForm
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
                Location = new System.Drawing.Point(12, 12),
                Size = new System.Drawing.Size(520, 265),
                Text = _observacionesDocumento
            };
            var btnAceptar = new SimpleButton
            {
                Text = "Aceptar",
                Location = new System.Drawing.Point(376, 290),
                Width = 75,
                DialogResult = DialogResult.OK
            };
            var btnCancelar = new SimpleButton
            {
                Text = "Cancelar",
                Location = new System.Drawing.Point(457, 290),
                Width = 75,
                DialogResult = DialogResult.Cancel
            };

            modal.Controls.Add(memo);
            modal.Controls.Add(btnAceptar);
            modal.Controls.Add(btnCancelar);
            modal.AcceptButton = btnAceptar;
            modal.CancelButton = btnCancelar;

            // Only OK stores the text. It is trimmed, and null becomes empty, so cancelling keeps
            // the earlier observations unchanged.
            if (modal.ShowDialog(this) == DialogResult.OK)
            {
                _observacionesDocumento = memo.Text?.Trim() ?? string.Empty;
            }
        }

        // ══════════════════════════════════════════
        // LOAD
        // ══════════════════════════════════════════

        private void FrmFacturarTicket_Load(object? sender, EventArgs e)
        {
            // Runs first so later steps know whether the partial-invoice detail storage exists
            // before any ticket is selected.
            _usaFacturasVentasDetalle = FacturaParcialService.Existe();
            ConfigurarEdicionDatosCliente();

            // Catálogos SAT
            txtLugarExpedicion.Text = ObtenerLugarExpedicionPredeterminado();
            // Uses are loaded before the régimen combo is filled, so this first load reads
            // whatever text the régimen combo holds at this moment.
            CargarUsoCFDI();
            CargarFormasPago();
            CargarMetodoPago();
            // Subscribed after the combo is filled, so the handler does not run for the initial
            // fill.
            cmbMetodoPago.SelectedIndexChanged += cmbMetodoPago_SelectedIndexChanged;
            CargarRegimenFiscal();

            // Con RFC válido, recargar las listas segun su tipo persona (PM vs PF).
            txtRFC.TextChanged += (_, _) => RecargarCatalogosFiscalesPorRfc();
            // Al cambiar el RFC se actualiza el CP predeterminado.
            txtRFC.TextChanged += (_, _) => AplicarCodigoPostalDelGenerico();
            // Changing the régimen reloads Uses. During an RFC-driven reload the guard flag is
            // already set, so Uses are not loaded a second time here.
            cmbRegimenReceptor.SelectedIndexChanged += (_, _) => RecargarUsosPorRegimen();

            // Los campos fiscales se llenan solos; solo el usuario los corrige si hace falta.
            ConfigurarCamposFiscalesAutomaticos();

            // Both date bounds default to today's date from the system clock helper, so a plain
            // Buscar lists today's tickets.
            var hoy = HorarioSistema.Ahora();
            dtFechaDesde.EditValue = hoy.Date;
            dtFechaHasta.EditValue = hoy.Date;

            // Diseño/conducta del grid unificados en GridViewHelper.
            GridViewHelper.ReforzarSeleccion(gridViewTickets, SeleccionarTicket);

            // Shown until the first search replaces it with a result count or a folio message.
            lblMensaje.Text = "Escanee o escriba el folio del ticket y presione Enter, o elija las fechas y presione «Buscar».";

            // Si llegamos desde el toast de cobro ("Facturar ticket"), la venta recién cobrada
            // se busca de inmediato; si no, el foco queda en el folio.
            try
            {
                // The "only this cash register" filter is offered only when this station has a
                // cash register id above zero and the Ventas table has an IdCaja column. Any error
                // while probing turns the filter off and hides the checkbox, so the form still
                // opens.
                _filtroCajaDisponible = Program.IdCaja.GetValueOrDefault() > 0 && ColumnaExiste("Ventas", "IdCaja");
            }
            catch (Exception exCaja)
            {
                _filtroCajaDisponible = false;
                AppLogger.Debug($"[FacturarTicket] sonda de Ventas.IdCaja: {exCaja.Message}");
                // Sondeo best-effort de la columna Ventas.IdCaja.
            }
            chkSoloEstaCaja.Visible = _filtroCajaDisponible;
            // A preset sale is searched at once; otherwise focus goes to the folio box, ready for
            // a scan.
            if (_idVentaInicial.HasValue)
            {
                BuscarTickets();
            }
            else
            {
                ActiveControl = txtFolioBuscar;
            }
        }

        /// <summary>
        /// Deja editables los datos del receptor (nombre, RFC, correo y CP) y,
        /// al teclear en cualquiera de ellos, limpia el error de ese campo.
        /// </summary>
        private void ConfigurarEdicionDatosCliente()
        {
            txtClienteNombre.Properties.ReadOnly = false;
            txtRFC.Properties.ReadOnly = false;
            txtEmail.Properties.ReadOnly = false;
            txtCP.Properties.ReadOnly = false;
            // The RFC is forced to upper case and capped at 13 characters as it is typed.
            txtRFC.Properties.CharacterCasing = CharacterCasing.Upper;
            txtRFC.Properties.MaxLength = 13;
            // Tope SAT del CP: 5 dígitos.
            txtCP.Properties.MaxLength = 5;

            // Todo campo del receptor editable limpia su error al teclear.
            foreach (var editor in EditoresDelReceptor())
            {
                // One handler is shared by all receiver editors. It clears the visible error on
                // the editor that changed and removes the matching entry from _errores.
                editor.EditValueChanged += (s, _) =>
                {
                    if (s is not BaseEdit fuente)
                    {
                        return;
                    }
                    fuente.ErrorText = string.Empty;
                    QuitarError(CampoDe(fuente));
                };
            }
        }

        private void CargarUsoCFDI()
        {
            // Uses are filtered by the person type derived from the RFC and by the key of the
            // selected régimen. A blank régimen key is passed as null instead of an empty string.
            char? tipo = SatCatalogService.TipoPersonaPorRfc(txtRFC.Text);
            string regimen = SatComboHelper.ClaveDe(cmbRegimenReceptor.Text);
            SatComboHelper.Cargar(cmbUsoCFDI,
                s => s.ObtenerUsosCfdi(tipo, string.IsNullOrWhiteSpace(regimen) ? null : regimen),
                new object[] { "G01 - Adquisición de mercancías", "G02 - Devoluciones, descuentos o bonificaciones", "G03 - Gastos en general", "S01 - Sin efectos fiscales" }, "G01");
        }

        private void CargarFormasPago()
        {
            // Loads the payment forms from the SAT catalog service, with a fixed list of entries
            // and the key "01" also given to the helper.
            SatComboHelper.Cargar(cmbFormaPago, s => s.ObtenerFormasPago(),
                new object[] { "01 - Efectivo", "02 - Cheque nominativo", "03 - Transferencia electrónica de fondos",
                    "04 - Tarjeta de crédito", "28 - Tarjeta de débito", "99 - Por definir" }, "01");
        }

        private void CargarMetodoPago()
        {
            // Same pattern for payment methods, with "PUE" as the key given to the helper.
            SatComboHelper.Cargar(cmbMetodoPago, s => s.ObtenerMetodosPago(),
                new object[] { "PUE - Pago en una sola exhibición", "PPD - Pago en parcialidades o diferido" }, "PUE");
        }

        /// <summary>Carga los regímenes fiscales permitidos para el tipo persona del RFC.</summary>
        private void CargarRegimenFiscal()
        {
            char? tipo = SatCatalogService.TipoPersonaPorRfc(txtRFC.Text);
            SatComboHelper.Cargar(cmbRegimenReceptor, s => s.ObtenerRegimenesFiscales(tipo),
                new object[]
                {
                    "601 - General de Ley Personas Morales",
                    "603 - Personas Morales con Fines no Lucrativos",
                    "606 - Arrendamiento",
                    "608 - Demás ingresos",
                    "612 - Personas Físicas con Actividades Empresariales y Profesionales",
                    "616 - Sin obligaciones fiscales",
                    "621 - Incorporación Fiscal",
                    "626 - Régimen Simplificado de Confianza"
                }, "612");
        }

        /// <summary>
        /// Con un RFC válido las listas deben mostrar solo lo permitido para su tipo
        /// persona. Se recarga Régimen y, después, los Usos que dependen de él. Solo
        /// recarga cuando cambia el tipo persona (PF↔PM): evita que cada tecla del RFC
        /// reinicie la captura.
        /// </summary>
        private void RecargarCatalogosFiscalesPorRfc()
        {
            // Skips the reload when another catalog reload is already running.
            if (_recargandoCatalogosFiscales)
            {
                return;
            }
            char? tipo = SatCatalogService.TipoPersonaPorRfc(txtRFC.Text);
            // Every keystroke that leaves the computed person type unchanged returns here, so the
            // user's current régimen and Uses choices survive while the RFC is typed.
            if (tipo == _ultimoTipoPersonaRfc)
            {
                return;
            }
            _ultimoTipoPersonaRfc = tipo;
            // The flag is raised before the régimen combo reloads. The régimen change event it
            // raises then returns early instead of loading Uses as well, and finally lowers the
            // flag even if a load throws.
            _recargandoCatalogosFiscales = true;
            try
            {
                // Régimen goes first because CargarUsoCFDI reads the selected régimen key.
                CargarRegimenFiscal();
                CargarUsoCFDI();
            }
            finally
            {
                _recargandoCatalogosFiscales = false;
            }
        }

        /// <summary>
        /// La lista de Usos también depende del Régimen fiscal receptor: se recarga
        /// al cambiar el régimen.
        /// </summary>
        private void RecargarUsosPorRegimen()
        {
            if (_recargandoCatalogosFiscales)
            {
                return;
            }

            // Guarded the same way, so any combo events raised while Uses reload cannot re-enter.
            _recargandoCatalogosFiscales = true;
            try
            {
                CargarUsoCFDI();
            }
            finally
            {
                _recargandoCatalogosFiscales = false;
            }
        }

        private void btnBuscar_Click(object? sender, EventArgs e)
        {
            BuscarTickets();
        }

        /// <summary>
        /// Set once in Load; BuscarTickets reads it to decide whether the cash-register filter may
        /// apply.
        /// </summary>
        private bool _filtroCajaDisponible;

        
/// <summary>
/// Builds and runs a single ticket query on one connection. When a specific sale id is known, from
/// a preselection or an exact folio match, the date, partial-folio, pending and cash-register
/// filters are all turned off. Every parameter is added under the same flag that told
/// BusquedaTicketsSql to emit it, so the SQL and its parameters stay in step.
/// </summary>
private void BuscarTickets()
{
    try
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // Candado de sesión reutilizado; ver BusquedaTicketsSql.
        string candadoSesion = BusquedaTicketsSql.CandadoDeLaSesion(cnn);
        string folio = txtFolioBuscar.Text.Trim();
        int? idVentaBuscada = _idVentaInicial;
        bool ventaRecienCobrada = idVentaBuscada.HasValue;
        // The preselected id is consumed here, so later Buscar clicks use the filters on screen
        // again.
        _idVentaInicial = null;
        // Hit exacto de folio: una lectura de pistola localiza la venta con el resultset mínimo.
        if (!idVentaBuscada.HasValue && folio.Length > 0)
        {
            // Tried only when no sale was preselected. It returns an id only for a folio that
            // matches exactly one sale; otherwise the search falls back to a partial folio match.
            idVentaBuscada = IdVentaPorFolioExacto(cnn, folio, candadoSesion);
        }
        // Each date bound is applied on its own. An empty "from" or "to" picker leaves that end of
        // the range open.
        bool usaRango = !idVentaBuscada.HasValue
            && dtFechaDesde.EditValue != null && dtFechaDesde.EditValue != DBNull.Value;
        bool usaRangoHasta = !idVentaBuscada.HasValue
            && dtFechaHasta.EditValue != null && dtFechaHasta.EditValue != DBNull.Value;

        int idCajaActual = Program.IdCaja ?? 0;
        // Applies only when no specific sale is sought, the filter is available, the box is
        // checked and this station's cash register id is above zero.
        bool soloEstaCaja = !idVentaBuscada.HasValue && _filtroCajaDisponible && chkSoloEstaCaja.Checked && idCajaActual > 0;
        // A partial folio clause is built only when the folio box has text and no exact match was
        // found. It uses the folio column form detected for this database, with "v" as the alias
        // and @Folio as the parameter.
        string? foliosWhere = (idVentaBuscada.HasValue || string.IsNullOrEmpty(folio)) ? null
            : FolioVentaBusquedaSql.Clausula(FolioVentaBusquedaSql.Detectar(cnn), "v", "@Folio");
        // A sale found by id is shown even if it is already invoiced, so the user sees its status
        // instead of an empty grid.
        bool soloPendientes = chkSoloPendientes.Checked && !idVentaBuscada.HasValue;

        string sql = BusquedaTicketsSql.FacturarUnTicket(
            BusquedaTicketsSql.TraeOrigenPedido(cnn),
            BusquedaTicketsSql.DetectarFacturacion(cnn),
            usaRango, usaRangoHasta, foliosWhere, soloPendientes, candadoSesion, soloEstaCaja, idVentaBuscada.HasValue);
        using var cmd = new SqlCommand(sql, cnn);
        // Extended timeout for wide date ranges; the error message below tells the user to shorten
        // the range when the query fails.
        cmd.CommandTimeout = 120;
        if (usaRango)
        {
            cmd.Parameters.AddWithValue("@FechaDesde", Convert.ToDateTime(dtFechaDesde.EditValue).Date);
        }
        if (usaRangoHasta)
        {
            cmd.Parameters.AddWithValue("@FechaHasta", Convert.ToDateTime(dtFechaHasta.EditValue).Date);
        }
        if (foliosWhere != null)
        {
            // The folio text is wrapped as a "contains" LIKE pattern by TextoBusqueda.
            cmd.Parameters.AddWithValue("@Folio", TextoBusqueda.ParametroLikeContiene(folio));
        }
        if (soloEstaCaja)
        {
            cmd.Parameters.AddWithValue("@IdCaja", idCajaActual);
        }
        if (idVentaBuscada.HasValue)
        {
            cmd.Parameters.AddWithValue("@IdVenta", idVentaBuscada.Value);
        }

        using var adapter = new SqlDataAdapter(cmd);
        var dt = new DataTable("Tickets");
        adapter.Fill(dt);
        // The grid creates its columns from the first DataTable bound to it.
        gridControlTickets.DataSource = dt;

        // Configurar columnas solo una vez
        if (!_columnasTicketsConfiguradas && gridViewTickets.Columns.Count > 0)
        {
            // Captions, widths and formats are applied only once. Later searches return the same
            // column set, so the settings are kept.
            ConfigurarColumnasTickets();
            _columnasTicketsConfiguradas = true;
        }

        // With a sale id, the message depends on whether a row came back and how the id was
        // obtained. For example, a scanned folio that returns no row says the folio was not found,
        // while a preselected sale says the just-charged ticket was not found. Otherwise it shows
        // the row count, adding a hint when the cash-register filter narrowed the results.
        lblMensaje.Text = idVentaBuscada.HasValue
            ? (dt.Rows.Count > 0
                ? $"Ticket {dt.Rows[0]["Folio"]} cargado. Revise los datos del cliente y presione «Facturar»."
                : ventaRecienCobrada
                    ? "No se encontró el ticket que se acaba de cobrar. Búsquelo por su folio o por fechas."
                    : "No se encontró ese folio. Revise el folio o busque por fechas.")
            : $"{dt.Rows.Count} ticket(s) encontrado(s)" + (soloEstaCaja ? " en esta caja; quite «Solo esta caja» para ver las demás." : ".");

        // Limpiar detalle
        gridControlDetalle.DataSource = null;
        // The detail grid may be bound to a different table next time, so its columns must be
        // configured again.
        _columnasDetalleConfiguradas = false;
        LimpiarDatosCliente();
        LimpiarDatosTicket();

        // Seleccionar el primer registro automáticamente y cargar sus datos.
        if (gridViewTickets.RowCount > 0)
        {
            // The first ticket is selected so one result, such as a scanner hit, is ready to
            // invoice without a click. Calling SeleccionarTicket directly does not depend on
            // FocusedRowChanged firing, which may not happen if row 0 was already focused.
            gridViewTickets.FocusedRowHandle = 0;
            SeleccionarTicket();
        }
    }
    catch (Exception ex)
    {
        // Any failure in connecting, probing or querying ends here, with a message that suggests a
        // narrower search.
        ErroresUi.Mostrar(this, "FrmFacturarTicket.BuscarTickets",
            "No se pudieron consultar los tickets. Si buscó un rango de fechas amplio, acórtelo o busque por folio y vuelva a presionar «Buscar».", ex);
    }
}

        /// <summary>Hit exacto de folio para la lectura de pistola: el SELECT mínimo (IdVenta).
        /// Null si el folio no existe o no es único.</summary>
        private static int? IdVentaPorFolioExacto(SqlConnection cnn, string folio, string candadoSesion)
        {
            // The folio is sent as a VarChar(60) parameter. Two or more matching rows count as
            // ambiguous: after reading the first id, a successful second Read returns null.
            using var cmd = new SqlCommand(BusquedaTicketsSql.IdPorFolioExacto(candadoSesion), cnn);
            cmd.Parameters.Add("@Folio", System.Data.SqlDbType.VarChar, 60).Value = folio;
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return null;
            // Converts with the invariant culture so the id does not depend on the machine's
            // regional settings.
            int id = Convert.ToInt32(rd[0], System.Globalization.CultureInfo.InvariantCulture);
            return rd.Read() ? null : id;
        }

        private void ConfigurarColumnasTickets()
        {
            // IdVenta and IdCliente stay in the DataTable for selection logic but are hidden from
            // the user.
            ConfigCol(gridViewTickets, "IdVenta", "", 0, false);
            ConfigCol(gridViewTickets, "IdCliente", "", 0, false);
            ConfigCol(gridViewTickets, "Folio", "Folio", 110, true);
            ConfigCol(gridViewTickets, "Fecha", "Fecha", 90, true, "dd/MM/yyyy");
            ConfigCol(gridViewTickets, "Hora", "Hora", 65, true);
            ConfigCol(gridViewTickets, "Cliente", "Cliente", 200, true);
            ConfigCol(gridViewTickets, "Subtotal", "Subtotal", 90, true, "N2");
            ConfigCol(gridViewTickets, "IVA", "IVA", 80, true, "N2");
            ConfigCol(gridViewTickets, "Total", "Total", 100, true, "N2");
            ConfigCol(gridViewTickets, "EstatusFactura", "Estatus", 80, true);

            gridViewTickets.OptionsBehavior.Editable = false;
            gridViewTickets.OptionsView.ShowGroupPanel = false;
            gridViewTickets.OptionsSelection.MultiSelect = false;

            // Footer “Total”
            var colTotal = gridViewTickets.Columns["Total"];
            // The footer sum of Total is set only if the query returned a Total column.
            if (colTotal != null)
            {
                colTotal.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.Sum;
                colTotal.SummaryItem.DisplayFormat = "Total: {0:N2}";
            }
        }

        /// <summary>
        /// Columns the query did not return are skipped silently. A format starting with N or C is
        /// applied as numeric and any other non-empty format as a date: "N2" shows 1234.5 as
        /// 1,234.50, and "dd/MM/yyyy" shows dates as day/month/year.
        /// </summary>
        private static void ConfigCol(GridView view, string fieldName, string caption, int width, bool visible, string format = "")
        {
            var col = view.Columns[fieldName];
            if (col == null) return;
            col.Caption = caption;
            col.Width = width;
            col.Visible = visible;
            if (!string.IsNullOrEmpty(format))
            {
                if (format.StartsWith("N") || format.StartsWith("C"))
                {
                    col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    col.DisplayFormat.FormatString = format;
                }
                else
                {
                    col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                    col.DisplayFormat.FormatString = format;
                }
            }
        }

        /// <summary>
        /// Each change of focused row loads that ticket's detail and receiver data.
        /// </summary>
        private void gridViewTickets_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e)
        {
            SeleccionarTicket();
        }
    }
}
