using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Reportes;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Comisiones DEVENGADAS en un rango de fechas, por tienda y mesero.
    /// Desde aquí también se liquida lo pendiente de pago de un vendedor.
    /// </summary>
    public sealed class FrmComisionReporte : DevExpress.XtraEditors.XtraForm
    {
        // La lista de tiendas sale de MesasTiendaService: la MISMA que usa
        // el mapa de mesas.

        // Tienda efectiva — ver TiendaRestauranteUi / TiendaRestaurante.
        private IxriZo.Core.Restaurante.TiendaRestaurante.Alcance _alcanceTienda;
        /// <summary>
        /// Used only by Consultar to fetch the grid rows; the payout goes through the static
        /// ComisionLiquidacionService instead.
        /// </summary>
        private readonly ComisionService _service = new ComisionService();
        /// <summary>
        /// Backs the store combo item for item, so an index found in this list with FindIndex can
        /// be used directly as the combo's SelectedIndex.
        /// </summary>
        private readonly List<MesasTiendaService.OpcionTienda> _tiendas = new List<MesasTiendaService.OpcionTienda>();

        public FrmComisionReporte()
        {
            // InitializeComponent has to run first, because ConfigurarUi writes to the date
            // editors and buttons it creates.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Por defecto: últimos 30 días.
            _dtDesde.EditValue = HorarioSistema.Ahora().Date.AddDays(-30);
            // Both ends are cut to midnight with .Date. For example, at 15:40 today the range runs
            // from 00:00 thirty days ago to 00:00 today; whether that last day is fully included
            // is up to the service.
            _dtHasta.EditValue = HorarioSistema.Ahora().Date;
            Diseno.Boton(btnConsultar, EstiloBoton.Relleno, Diseno.Paleta.Azul);
            Diseno.Boton(btnLiquidar, EstiloBoton.Tinte, Diseno.Paleta.Verde);
        }

        private void FrmComisionReporte_Load(object sender, EventArgs e)
        {
            // CargarTiendas sets _alcanceTienda, which PuedeConsultar and TiendaElegida read, so
            // it must run before any query or payout.
            CargarTiendas();
            CargarMeseros();
        }

        private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

        private void btnLiquidar_Click(object sender, EventArgs e) => Liquidar();

        private void _cboTienda_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Setting SelectedIndex in CargarTiendas also raises this handler, which is why
            // CargarTiendas writes the scope's Motivo to the label only after making the
            // selection.
            _grid.DataSource = null;
            _lblResumen.Text = "Elija el rango y presione Consultar.";
        }

        // ═════════════════════════════════════════════════════════════════════
        //  ALCANCE POR TIENDA
        // ═════════════════════════════════════════════════════════════════════
        private void CargarTiendas()
        {
            _alcanceTienda = TiendaRestauranteUi.Alcance();
            _tiendas.Clear();

            // The all-stores entry carries a null store id and exists only when the scope lets the
            // user choose.
            if (_alcanceTienda.PermiteElegir)
                _tiendas.Add(new MesasTiendaService.OpcionTienda(null, "(Todas las tiendas)", true, true));

            try
            {
                foreach (var o in MesasTiendaService.TiendasParaSelector(MesasTiendaService.Catalogo.Mesas))
                {
                    // The service's own no-store and all-stores entries are dropped; the form adds
                    // its own all-stores entry above.
                    if (o.EsSinTienda || o.EsTodas) continue;

                    // With a scope that does not allow choosing, only the scope's own store gets
                    // through.
                    if (!_alcanceTienda.PermiteElegir
                        && o.IdTienda != _alcanceTienda.IdTienda)
                        continue;

                    _tiendas.Add(o);
                }
            }
            catch (Exception ex) { AppLogger.Debug("[Comisiones] tiendas: " + ex.Message); }

            // Defensa: si no se pudo cargar ninguna tienda, al menos dejar la del contexto.
            if (_alcanceTienda.Modo == Core.Restaurante.TiendaRestaurante.Modo.Fija
                && _tiendas.Count == 0)
                _tiendas.Add(new MesasTiendaService.OpcionTienda(
                    _alcanceTienda.IdTienda,
                    "Tienda " + _alcanceTienda.IdTienda.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    true,
                    false));

            _cboTienda.Properties.Items.Clear();
            foreach (var o in _tiendas)
                _cboTienda.Properties.Items.Add(o);

            // The initial selection is the store matching SeleccionInicial, never the all-stores
            // entry. With [Todas, 3, 7] and inicial 7, ix is 2. With inicial null, ix is -1 and
            // the fallback picks index 0, which is Todas. An empty list leaves -1.
            var inicial = Core.Restaurante.TiendaRestaurante.SeleccionInicial(_alcanceTienda);
            var ix = _tiendas.FindIndex(t => t.IdTienda == inicial && !t.EsTodas);
            _cboTienda.SelectedIndex = ix >= 0 ? ix : (_tiendas.Count > 0 ? 0 : -1);
            // A scope without choice shows its store but locks the combo.
            _cboTienda.Enabled = _alcanceTienda.PermiteElegir;

            // Tells the user up front why Consultar and Liquidar will refuse.
            if (!_alcanceTienda.PuedeConsultar)
                _lblResumen.Text = _alcanceTienda.Motivo;
        }

        /// <summary>
        /// Null when nothing is selected, which TiendaElegida passes on as a null store id.
        /// </summary>
        private MesasTiendaService.OpcionTienda OpcionElegida() => _cboTienda.SelectedItem as MesasTiendaService.OpcionTienda;

        private int? TiendaElegida()
        {
            // TiendaRestaurante decides the store id actually sent to the services, from the scope
            // and the selected option's id; the all-stores entry contributes null.
            return Core.Restaurante.TiendaRestaurante.TiendaParaConsultar(
                        _alcanceTienda, OpcionElegida()?.IdTienda);
        }

        /// <summary>
        /// Shared guard for Consultar and Liquidar; titulo only captions the message box shown when
        /// the scope blocks queries.
        /// </summary>
        private bool PuedeConsultar(string titulo)
        {
            if (_alcanceTienda.PuedeConsultar)
                return true;

            XtraMessageBox.Show(_alcanceTienda.Motivo, titulo,
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// Matches the text of the Tipo column; when a row has no value there, ?. yields null and
        /// the row keeps its default look.
        /// </summary>
        private void _view_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            // Las reversas por devolución o cancelación van resaltadas: su efecto
            // neto achica el total del mesero.
            if (_view.GetRowCellValue(e.RowHandle, "Tipo")?.ToString() == "Reversa")
            {
                e.Appearance.BackColor = Diseno.Tinte(Diseno.Paleta.Rojo, 0.12f);
                e.Appearance.ForeColor = Diseno.Profundo(Diseno.Paleta.Rojo, 0.22f);
            }
        }

        private void CargarMeseros()
        {
            try
            {
                using (var cn = SqlConnectionFactory.OpenNew(nameof(CargarMeseros)))
                {
                    var dt = new DataTable();
                    // Waiters come back sorted by name; the connection is disposed when the using
                    // block ends.
                    new SqlDataAdapter("SELECT IdMesero, Nombre FROM dbo.Meseros ORDER BY Nombre", cn).Fill(dt);
                    // Opción "(todos)" al inicio: sin filtro de mesero.
                    var todos = dt.NewRow();
                    todos["IdMesero"] = DBNull.Value;
                    todos["Nombre"] = "(todos)";
                    dt.Rows.InsertAt(todos, 0);
                    _cboMesero.Properties.DataSource = dt;
                    _cboMesero.Properties.DisplayMember = "Nombre";
                    _cboMesero.Properties.ValueMember = "IdMesero";
                    _cboMesero.Properties.PopulateColumns();
                    // PopulateColumns makes one column per table column; hiding IdMesero leaves
                    // only names visible in the dropdown.
                    if (_cboMesero.Properties.Columns.Count > 0)
                        _cboMesero.Properties.Columns["IdMesero"].Visible = false;
                }
            }
            catch (Exception ex) { AppLogger.Debug("[Comisiones] " + ex.Message); }
        }

        // ═════════════════════════════════════════════════════════════════════
        //  LIQUIDAR — planea con ComisionLiquidacionService y aplica tras confirmar
        // ═════════════════════════════════════════════════════════════════════
        /// <remarks>
        /// Liquidar es un movimiento con dinero pagado: va aparte de la consulta,
        /// se confirma con el monto exacto y deja recibo.
        /// </remarks>
        private void Liquidar()
        {
            if (!PuedeConsultar("Liquidar comisiones"))
                return;

            // Sin un vendedor concreto NO se liquida todo el equipo de golpe.
            if (_cboMesero.EditValue == null || _cboMesero.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show("Elija primero al vendedor: una liquidación es un pago a UNA persona, " +
                                    "con su recibo.", "Liquidar comisiones",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // After the guard, EditValue holds a real IdMesero, so the conversion gets a number.
            int idVend = Convert.ToInt32(_cboMesero.EditValue);
            // Same fallback range as Consultar, so the plan and the report cover identical dates
            // when an editor is empty.
            DateTime desde = _dtDesde.EditValue != null ? Convert.ToDateTime(_dtDesde.EditValue) : HorarioSistema.Ahora().Date.AddDays(-30);
            DateTime hasta = _dtHasta.EditValue != null ? Convert.ToDateTime(_dtHasta.EditValue) : HorarioSistema.Ahora().Date;
            int? tienda = TiendaElegida();
            // The same label describes the store scope in both the "nothing to pay" and the
            // confirmation messages.
            var etiquetaTienda = Core.Restaurante.TiendaRestaurante.DescripcionAlcance(tienda, OpcionElegida()?.Nombre);

            // ── Plan: lo que se pagaría en el rango, por renglón ──
            bool fail;
            // Planear signals failure through the out flag rather than an exception, so the form
            // can point the user to table verification.
            var corrida = ComisionLiquidacionService.Planear(desde, hasta, idVend, tienda, out fail);
            if (fail)
            {
                XtraMessageBox.Show("No se pudo calcular la liquidación. Si la base es anterior a esta " +
                                    "versión, ejecute Verificar/Reparar tablas.",
                                    "Liquidar comisiones", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The plan is searched for the row of the chosen seller only.
            var fila = System.Linq.Enumerable.FirstOrDefault(corrida, x => x.IdVendedor == idVend);
            // At zero or below, the first matching reason is shown, checked in order: pending
            // collection, then balance in the business's favour, then the generic text. For
            // example, PendienteDeCobro 0 and SaldoEnContra 50 gives the second reason.
            if (fila.APagar <= 0)
            {
                // Que el que va a autorizar el pago sepa POR QUÉ no hay nada: o ya
                // se liquidó, o lo que hay está a favor del negocio, o está por cobrar.
                var motivo = fila.PendienteDeCobro > 0
                    ? "\n\nHay " + fila.PendienteDeCobro.ToString("C2") + " devengados que todavía NO se " +
                      "pueden pagar: esos documentos no se han cobrado."
                    : fila.SaldoEnContra > 0
                        ? "\n\nAdemás quedan " + fila.SaldoEnContra.ToString("C2") + " a favor del negocio: se le pagó " +
                          "de más y después hubo una devolución."
                        : "\n\nO ya se liquidó todo lo de ese rango, o no generó comisión.";
                XtraMessageBox.Show("No hay nada que liquidar en ese rango " + etiquetaTienda + "." + motivo,
                                    "Liquidar comisiones", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // ── Confirmación con el monto exacto: esto SÍ mueve dinero ────────
            string msg = $"Se le van a entregar {fila.APagar.ToString("C2")} a {_cboMesero.Text} " +
                         $"por {fila.Renglones.Count(p => p.APagar > 0)} renglón(es), comisiones " +
                         $"{etiquetaTienda}.";
            // The row count in msg covers only plan rows with APagar above zero. A null store
            // widens the payout to the whole chain and to commissions not tied to a sale, so the
            // user is told.
            if (tienda == null)
                msg += "\n\nIncluye las comisiones de toda la cadena y las que no están ligadas a una venta.";
            // The pending and in-favour amounts are informational; the amount to hand over stays
            // fila.APagar.
            if (fila.PendienteDeCobro > 0)
                msg += "\n\nQuedan " + fila.PendienteDeCobro.ToString("C2") + " SIN pagar porque esos documentos " +
                       "todavía no se cobran. Se le pagarán conforme el cliente abone.";
            if (fila.SaldoEnContra > 0)
                msg += "\n\nY hay " + fila.SaldoEnContra.ToString("C2") + " a favor del negocio de pagos anteriores " +
                       "con devolución posterior. NO se descuentan solos: eso se decide en nómina.";
            msg += "\n\nUna vez liquidado, la siguiente corrida ya NO lo volverá a pagar." +
                   "\n\n¿Aplicar?";
            // Any answer other than Yes returns before Aplicar, so nothing is written.
            if (XtraMessageBox.Show(msg, "Liquidar comisiones", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes)
                return;

            try
            {
                // Aplicar gets the same seller, range and store as the plan, plus the register id
                // and the current user's id, which is null when no user is set. In the result,
                // Item2 is shown as the payout's label, Item3 as the amount paid and Item4 as the
                // row count.
                var res = ComisionLiquidacionService.Aplicar(
                    idVend, desde, hasta, tienda, Program.IdCaja, Program.UsuarioActual?.IdUsuario);

                XtraMessageBox.Show($"Liquidación {res.Item2} aplicada: {res.Item3.ToString("C2")} en " +
                                    $"{res.Item4} renglón(es).",
                                    "Liquidar comisiones", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Refrescar el reporte con lo ya liquidado.
                Consultar();
            }
            catch (Exception ex)
            {
                // Consultar catches its own errors, so exceptions reaching here come from Aplicar
                // or from building the result message.
                XtraMessageBox.Show(ex.Message, "Liquidar comisiones",
                                     MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Consultar()
        {
            if (!PuedeConsultar("Comisiones"))
                return;

            try
            {
                // The finally block restores the cursor even when the service throws.
                Cursor = Cursors.WaitCursor;

                DateTime desde = _dtDesde.EditValue != null ? Convert.ToDateTime(_dtDesde.EditValue) : HorarioSistema.Ahora().Date.AddDays(-30);
                DateTime hasta = _dtHasta.EditValue != null ? Convert.ToDateTime(_dtHasta.EditValue) : HorarioSistema.Ahora().Date;
                int? idMesero = (_cboMesero.EditValue != null && _cboMesero.EditValue != DBNull.Value)
                    ? (int?)Convert.ToInt32(_cboMesero.EditValue)
                    : null;

                var dt = _service.Consultar(desde, hasta, idMesero, TiendaElegida());

                _grid.DataSource = dt;
                // Formatting and best-fit run after binding, because the columns exist only once
                // DataSource is set.
                GridViewHelper.AplicarFormatoPorNaturaleza(_view);
                _view.BestFitColumns();

                // Resumen de pie. Lo que importa es el NETO a pagar, no el bruto:
                // las comisiones revertidas por devolución o cancelación traen importe
                // negativo y se RESTAN.
                decimal total = 0m;
                decimal restado = 0m;
                // Sums all rows, reversals included, into the net total, while negatives are also
                // collected in restado. Rows 100, 40 and -30 give total 110 and restado -30, so
                // the label mentions the reversals.
                foreach (DataRow r in dt.Rows)
                {
                    // A null commission counts as zero and affects neither sum.
                    decimal c = r["Comision"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Comision"]);
                    total += c;
                    if (c < 0m) restado += c;
                }
                _lblResumen.Text = restado < 0m
                    ? $"{dt.Rows.Count} renglones   ·   NETO {total:C2}   ·   incluye {restado:C2} de reversas por devolución o cancelación"
                    : $"{dt.Rows.Count} renglones   ·   NETO {total:C2}";
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Comisiones", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        #region Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components holds designer-created components; the controls added to Controls are
            // disposed by base.Dispose.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.Windows.Forms.FlowLayoutPanel flpFiltros;
        private DevExpress.XtraEditors.LabelControl lblDel;
        private DevExpress.XtraEditors.DateEdit _dtDesde;
        private DevExpress.XtraEditors.LabelControl lblAl;
        private DevExpress.XtraEditors.DateEdit _dtHasta;
        private DevExpress.XtraEditors.LabelControl lblTienda;
        /// <summary>
        /// Items are the OpcionTienda objects from CargarTiendas; text editing is disabled in
        /// InitializeComponent, so only list entries can be picked.
        /// </summary>
        private DevExpress.XtraEditors.ComboBoxEdit _cboTienda;
        private DevExpress.XtraEditors.LabelControl lblMesero;
        private DevExpress.XtraEditors.LookUpEdit _cboMesero;
        private DevExpress.XtraEditors.SimpleButton btnConsultar;
        private DevExpress.XtraEditors.SimpleButton btnLiquidar;
        private DevExpress.XtraEditors.LabelControl _lblResumen;
        private DevExpress.XtraGrid.GridControl _grid;
        /// <summary>
        /// Read-only view; its RowCellStyle handler highlights reversal rows.
        /// </summary>
        private DevExpress.XtraGrid.Views.Grid.GridView _view;

        #region Windows Form Designer generated methods

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
            this.lblDel = new DevExpress.XtraEditors.LabelControl();
            this._dtDesde = new DevExpress.XtraEditors.DateEdit();
            this.lblAl = new DevExpress.XtraEditors.LabelControl();
            this._dtHasta = new DevExpress.XtraEditors.DateEdit();
            this.lblTienda = new DevExpress.XtraEditors.LabelControl();
            this._cboTienda = new DevExpress.XtraEditors.ComboBoxEdit();
            this.lblMesero = new DevExpress.XtraEditors.LabelControl();
            this._cboMesero = new DevExpress.XtraEditors.LookUpEdit();
            this.btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            this.btnLiquidar = new DevExpress.XtraEditors.SimpleButton();
            this._lblResumen = new DevExpress.XtraEditors.LabelControl();
            this._grid = new DevExpress.XtraGrid.GridControl();
            this._view = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.flpFiltros.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._cboTienda.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._cboMesero.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._view)).BeginInit();
            this.SuspendLayout();
            this.flpFiltros.AutoSize = true;
            this.flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpFiltros.Controls.Add(this.lblDel);
            this.flpFiltros.Controls.Add(this._dtDesde);
            this.flpFiltros.Controls.Add(this.lblAl);
            this.flpFiltros.Controls.Add(this._dtHasta);
            this.flpFiltros.Controls.Add(this.lblTienda);
            this.flpFiltros.Controls.Add(this._cboTienda);
            this.flpFiltros.Controls.Add(this.lblMesero);
            this.flpFiltros.Controls.Add(this._cboMesero);
            this.flpFiltros.Controls.Add(this.btnConsultar);
            this.flpFiltros.Controls.Add(this.btnLiquidar);
            this.flpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpFiltros.Location = new System.Drawing.Point(0, 0);
            this.flpFiltros.Name = "flpFiltros";
            this.flpFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 2);
            this.flpFiltros.Size = new System.Drawing.Size(1060, 54);
            this.flpFiltros.TabIndex = 0;
            this.lblDel.Margin = new System.Windows.Forms.Padding(4, 16, 2, 3);
            this.lblDel.Name = "lblDel";
            this.lblDel.TabIndex = 0;
            this.lblDel.Text = "Del:";
            this._dtDesde.Margin = new System.Windows.Forms.Padding(2, 13, 8, 3);
            this._dtDesde.Name = "_dtDesde";
            this._dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this._dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this._dtDesde.Size = new System.Drawing.Size(110, 20);
            this._dtDesde.TabIndex = 1;
            this.lblAl.Margin = new System.Windows.Forms.Padding(4, 16, 2, 3);
            this.lblAl.Name = "lblAl";
            this.lblAl.TabIndex = 2;
            this.lblAl.Text = "al:";
            this._dtHasta.Margin = new System.Windows.Forms.Padding(2, 13, 8, 3);
            this._dtHasta.Name = "_dtHasta";
            this._dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this._dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this._dtHasta.Size = new System.Drawing.Size(110, 20);
            this._dtHasta.TabIndex = 3;
            this.lblTienda.Margin = new System.Windows.Forms.Padding(4, 16, 2, 3);
            this.lblTienda.Name = "lblTienda";
            this.lblTienda.TabIndex = 4;
            this.lblTienda.Text = "Tienda:";
            this._cboTienda.Margin = new System.Windows.Forms.Padding(2, 13, 8, 3);
            this._cboTienda.Name = "_cboTienda";
            this._cboTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this._cboTienda.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this._cboTienda.Size = new System.Drawing.Size(200, 20);
            this._cboTienda.TabIndex = 5;
            this._cboTienda.SelectedIndexChanged += new System.EventHandler(this._cboTienda_SelectedIndexChanged);
            this.lblMesero.Margin = new System.Windows.Forms.Padding(4, 16, 2, 3);
            this.lblMesero.Name = "lblMesero";
            this.lblMesero.TabIndex = 6;
            this.lblMesero.Text = "Mesero:";
            this._cboMesero.Margin = new System.Windows.Forms.Padding(2, 13, 8, 3);
            this._cboMesero.Name = "_cboMesero";
            this._cboMesero.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this._cboMesero.Size = new System.Drawing.Size(200, 20);
            this._cboMesero.TabIndex = 7;
            this.btnConsultar.Margin = new System.Windows.Forms.Padding(4);
            this.btnConsultar.Name = "btnConsultar";
            this.btnConsultar.Size = new System.Drawing.Size(120, 40);
            this.btnConsultar.TabIndex = 8;
            this.btnConsultar.Text = "Consultar";
            this.btnConsultar.Click += new System.EventHandler(this.btnConsultar_Click);
            this.btnLiquidar.Margin = new System.Windows.Forms.Padding(4);
            this.btnLiquidar.Name = "btnLiquidar";
            this.btnLiquidar.Size = new System.Drawing.Size(120, 40);
            this.btnLiquidar.TabIndex = 9;
            this.btnLiquidar.Text = "Liquidar…";
            this.btnLiquidar.Click += new System.EventHandler(this.btnLiquidar_Click);
            this._lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            this._lblResumen.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._lblResumen.Name = "_lblResumen";
            this._lblResumen.Padding = new System.Windows.Forms.Padding(8, 7, 0, 0);
            this._lblResumen.Size = new System.Drawing.Size(1060, 28);
            this._lblResumen.TabIndex = 2;
            this._lblResumen.Text = "Elija el rango y presione Consultar.";
            this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grid.Location = new System.Drawing.Point(0, 54);
            this._grid.MainView = this._view;
            this._grid.Name = "_grid";
            this._grid.Size = new System.Drawing.Size(1060, 518);
            this._grid.TabIndex = 1;
            this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._view });
            this._view.GridControl = this._grid;
            this._view.Name = "_view";
            this._view.OptionsBehavior.Editable = false;
            this._view.OptionsView.ShowGroupPanel = true;
            this._view.RowCellStyle += new RowCellStyleEventHandler(this._view_RowCellStyle);
            this.ClientSize = new System.Drawing.Size(1060, 600);
            this.Controls.Add(this._grid);
            this.Controls.Add(this._lblResumen);
            this.Controls.Add(this.flpFiltros);
            this.MinimumSize = new System.Drawing.Size(480, 320);
            this.Name = "FrmComisionReporte";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Restaurante — Comisiones devengadas";
            this.Load += new System.EventHandler(this.FrmComisionReporte_Load);
            this.flpFiltros.ResumeLayout(false);
            this.flpFiltros.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._cboTienda.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._cboMesero.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._view)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #endregion
    }
}
