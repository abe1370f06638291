/*
 * Runs a two-tab check screen over one date range: a queue of supplier payments whose payment form
 * is a check but which have no check yet, and a register of checks already issued. Consultar loads
 * only the selected tab from ChequeService and binds the result through Enlazar. ActualizarBotones
 * recomputes which actions are enabled after each load, tab change and focused-row change.
 * Emitting and cancelling open FrmEmitirCheque and FrmCancelarCheque, and printing goes through
 * ChequePrintService. Each of these actions, except a preview, passes a RoleGuard permission check
 * first, and a successful result reloads the grid with Consultar.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using IxriZo.Configuracion;
using IxriZo.Contabilidad;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Reportes;
using IxriZo.Security;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace IxriZo.Bancos
{
    // Cheques — emite cheques de pagos con forma de pago «Es cheque», los
    // imprime y los cancela.
    //
    // Dos pestañas sobre el mismo periodo: primero la cola de lo que falta por
    // emitir —pagos con «Es cheque» sin su cheque— y aparte el registro de lo emitido.
    public class FrmCheques : XtraForm
    {
        private BandaContable _banda;
        private FlowLayoutPanel _piezaDesde, _piezaHasta, _piezaCuenta;
        private LabelControl _lblDesde, _lblHasta, _lblCuenta;
        private DateEdit _dtDesde, _dtHasta;
        private LookUpEdit _lkpCuenta;
        private SimpleButton _btnConsultar, _btnEmitir, _btnImprimir, _btnVistaPrevia, _btnCancelar;
        private DevExpress.XtraTab.XtraTabControl _tabs;
        private DevExpress.XtraTab.XtraTabPage _tabPendientes, _tabEmitidos;
        private DevExpress.XtraGrid.GridControl _gridPendientes, _gridEmitidos;
        private DevExpress.XtraGrid.Views.Grid.GridView _vistaPendientes, _vistaEmitidos;
        private LabelControl _lblEstado;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// InitializeComponent must run first, because ConfigurarUi works on the grid views and the
        /// lookup that it creates.
        /// </summary>
        public FrmCheques()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// Maps column names returned by ChequeService.PendientesDeEmitir to captions, ignoring
        /// case. A column whose name is not a key here keeps its field name as its caption.
        /// </summary>
        private static readonly Dictionary<string, string> TitulosPendientes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["FolioPago"] = "Pago", ["Fecha"] = "Fecha", ["Proveedor"] = "Proveedor", ["Importe"] = "Importe",
            ["Moneda"] = "Moneda", ["FormaPago"] = "Forma de pago", ["Referencia"] = "Referencia capturada",
            ["CuentaBancaria"] = "Cuenta bancaria"
        };

        /// <summary>
        /// Captions for the columns of ChequeService.Emitidos. The keys must match that table's
        /// column names, or the raw field name shows instead.
        /// </summary>
        private static readonly Dictionary<string, string> TitulosEmitidos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["CuentaBancaria"] = "Cuenta bancaria", ["Numero"] = "Cheque", ["Fecha"] = "Fecha",
            ["Beneficiario"] = "Beneficiario", ["Importe"] = "Importe", ["Moneda"] = "Moneda",
            ["Estatus"] = "Estatus", ["ParaAbonoEnCuenta"] = "Para abono en cuenta",
            ["FolioPago"] = "Pago", ["Concepto"] = "Concepto", ["Impresiones"] = "Impresiones",
            ["FechaEmision"] = "Emitido el", ["EmitidoPor"] = "Emitido por",
            ["FechaCancelacion"] = "Cancelado el", ["CanceladoPor"] = "Cancelado por",
            ["MotivoCancelacion"] = "Motivo", ["RepuestoConCheque"] = "Repuesto con el cheque"
        };

        /// <summary>
        /// The account items from ChequeService.Cuentas must expose Etiqueta and IdCuentaBancaria
        /// for the lookup to show and return them.
        /// </summary>
        private void ConfigurarUi()
        {
            foreach (var v in new[] { _vistaPendientes, _vistaEmitidos })
                GridViewHelper.AplicarTodasMejoras(v);

            _lkpCuenta.Properties.DisplayMember = "Etiqueta";
            _lkpCuenta.Properties.ValueMember = "IdCuentaBancaria";
            _lkpCuenta.Properties.Columns.Add(new LookUpColumnInfo("Etiqueta", "Cuenta"));
            // «Todas» = ninguna elección: la cuenta puede quedar vacía.
            _lkpCuenta.Properties.AllowNullInput = DefaultBoolean.True;
        }

        /// <summary>
        /// CerrarSiNoProcede is checked before anything else, and a true result stops the load. The
        /// default range is the last 30 days ending today, so a Hasta on the 31st gives a Desde on
        /// the 1st. If the account list fails, the error is only logged and the lookup stays empty,
        /// leaving just "(todas)". No query runs until the user presses Consultar.
        /// </summary>
        private void FrmCheques_Load(object sender, EventArgs e)
        {
            if (BancosAcceso.CerrarSiNoProcede(this)) return;

            var today = HorarioSistema.Ahora().Date;
            _dtDesde.DateTime = today.AddDays(-30);
            _dtHasta.DateTime = today;

            try { _lkpCuenta.Properties.DataSource = ChequeService.Cuentas(false); }
            catch (Exception ex) { AppLogger.Debug($"[FrmCheques] cuentas: {ex.Message}"); }

            ActualizarBotones();
        }

        /// <summary>
        /// Decides which grid Consultar fills, which service it calls and which buttons can be
        /// enabled.
        /// </summary>
        private bool EnPendientes => _tabs.SelectedTabPage == _tabPendientes;

        private void Tabs_SelectedPageChanged(object sender, DevExpress.XtraTab.TabPageChangedEventArgs e)
        {
            // El filtro de cuenta solo aplica a emitidos.
            _piezaCuenta.Visible = !EnPendientes;
            ActualizarBotones();
        }

        private void Vista_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
            => ActualizarBotones();

        /// <summary>
        /// A negative FocusedRowHandle means no data row is focused, so nothing counts as selected.
        /// On the emitted tab, a row also counts only when its Estatus equals "Emitido", ignoring
        /// case. Any other status therefore disables Reimprimir, Vista previa and Cancelar for that
        /// row.
        /// </summary>
        private void ActualizarBotones()
        {
            bool haySel = EnPendientes
                ? _vistaPendientes.FocusedRowHandle >= 0 && _gridPendientes.DataSource != null
                : _vistaEmitidos.FocusedRowHandle >= 0 && _gridEmitidos.DataSource != null
                  && string.Equals(Convert.ToString(_vistaEmitidos.GetFocusedRowCellValue("Estatus")),
                      "Emitido", StringComparison.OrdinalIgnoreCase);
            // Emitir solo en la cola; imprimir/cancelar solo a un cheque vigente.
            _btnEmitir.Enabled = EnPendientes && haySel;
            _btnImprimir.Enabled = !EnPendientes && haySel;
            _btnVistaPrevia.Enabled = !EnPendientes && haySel;
            _btnCancelar.Enabled = !EnPendientes && haySel;
        }

        private void BtnConsultar_Click(object sender, EventArgs e) => Consultar();

        /// <summary>
        /// Only the dates are compared, so Desde equal to Hasta queries a single day. A reversed
        /// range returns before the try block, so the grids, the cursor and the buttons are left as
        /// they were. Only the tab that is showing is reloaded, and the other tab keeps its last
        /// results.
        /// </summary>
        private void Consultar()
        {
            var desde = _dtDesde.DateTime.Date;
            var hasta = _dtHasta.DateTime.Date;
            if (hasta < desde)
            {
                _lblEstado.Text = "El rango está al revés: «Hasta» es anterior a «Desde».";
                return;
            }

            try
            {
                Cursor = Cursors.WaitCursor;
                if (EnPendientes)
                {
                    var dt = ChequeService.PendientesDeEmitir(desde, hasta);
                    Enlazar(_gridPendientes, _vistaPendientes, dt, TitulosPendientes, "IdPagoProveedor");
                    _lblEstado.Text = dt.Rows.Count == 0
                        ? "No hay pagos con forma «Es cheque» sin su cheque en ese periodo."
                        : $"{dt.Rows.Count} pago(s) con forma «Es cheque» sin su cheque. Elija uno y presione «Emitir cheque…».";
                    return;
                }

                // The lookup's EditValue is an account id only when it holds an int. Null, or any
                // other value, becomes null, which asks Emitidos for all accounts.
                int? idCuenta = _lkpCuenta.EditValue is int c ? c : (int?)null;
                var dtE = ChequeService.Emitidos(desde, hasta, idCuenta);
                Enlazar(_gridEmitidos, _vistaEmitidos, dtE, TitulosEmitidos, "IdCheque");
                _lblEstado.Text = dtE.Rows.Count == 0
                    ? "No hay cheques con fecha en ese periodo."
                    : $"{dtE.Rows.Count} cheque(s), vigentes y cancelados. Un cancelado conserva su número: no se reusa.";
            }
            catch (Exception ex)
            {
                // Whether the query succeeds or fails, the finally block restores the cursor and
                // re-evaluates the buttons for the new grid contents.
                XtraMessageBox.Show(this, "No se pudo consultar:\n" + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
                ActualizarBotones();
            }
        }

        // Enlaza la tabla, oculta la columna `Id…` y pone títulos y el formato del importe.
        private static void Enlazar(DevExpress.XtraGrid.GridControl grid,
            DevExpress.XtraGrid.Views.Grid.GridView vista, DataTable dt,
            Dictionary<string, string> titulos, string columnaId)
        {
            // PopulateColumns rebuilds the columns from each new table, so the captions and
            // formats are reapplied on every load. The id column stays in the data source, only
            // hidden, so GetFocusedRowCellValue can still read IdPagoProveedor or IdCheque. With
            // N2, an Importe of 1234.5 shows two decimals, for example 1,234.50 under the current
            // culture.
            grid.DataSource = dt;
            vista.PopulateColumns();
            foreach (DevExpress.XtraGrid.Columns.GridColumn col in vista.Columns)
            {
                if (string.Equals(col.FieldName, columnaId, StringComparison.OrdinalIgnoreCase))
                {
                    col.Visible = false;
                    continue;
                }
                if (titulos.TryGetValue(col.FieldName, out var titulo)) col.Caption = titulo;
                if (string.Equals(col.FieldName, "Importe", StringComparison.OrdinalIgnoreCase))
                {
                    col.DisplayFormat.FormatType = FormatType.Numeric;
                    col.DisplayFormat.FormatString = "N2";
                }
            }
            vista.BestFitColumns();
        }

        /// <summary>
        /// The payment id is read from the focused row before the permission prompt. The dialog
        /// opens only after permission is granted, and only an OK result reloads the queue.
        /// </summary>
        private void BtnEmitir_Click(object sender, EventArgs e)
        {
            if (_vistaPendientes.FocusedRowHandle < 0) return;
            int idPago = Convert.ToInt32(_vistaPendientes.GetFocusedRowCellValue("IdPagoProveedor"));
            if (!RoleGuard.RequirePermission(this, "FUNC_BANCOS_CHEQUE_EMITIR", "Emitir un cheque")) return;

            using (var dlg = new FrmEmitirCheque(idPago))
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    Consultar();   // el cheque ya existe: sale de la cola y entra a emitidos
        }

        private void BtnImprimir_Click(object sender, EventArgs e) => Imprimir(false);

        private void BtnVistaPrevia_Click(object sender, EventArgs e) => Imprimir(true);

        /// <summary>
        /// A preview skips both the permission check and the reprint warning, and does not reload
        /// the grid. For a real print, Impresiones comes from the row as last loaded. When it is
        /// null, DBNull or 0, printing goes ahead without asking. When it is 2, for example, the
        /// user is warned that the check was printed 2 times, and No is the default button, so
        /// pressing Enter cancels. ChequeRechazadoException is caught before the general handler,
        /// so it shows its own text as a warning rather than as an error.
        /// </summary>
        private void Imprimir(bool vistaPrevia)
        {
            if (_vistaEmitidos.FocusedRowHandle < 0) return;
            int id = Convert.ToInt32(_vistaEmitidos.GetFocusedRowCellValue("IdCheque"));
            // La vista previa no consume el cheque: se deja ver sin pedir clave.
            if (!vistaPrevia && !RoleGuard.RequirePermission(this, "FUNC_BANCOS_CHEQUE_EMITIR", "Reimprimir un cheque")) return;

            // Reimprimir un cheque ya impreso es la salida común de un papel mal metido.
            if (!vistaPrevia)
            {
                var yaImpresiones = _vistaEmitidos.GetFocusedRowCellValue("Impresiones");
                if (yaImpresiones != null && yaImpresiones != DBNull.Value && Convert.ToInt32(yaImpresiones) > 0
                    && XtraMessageBox.Show(this,
                        $"Este cheque ya se imprimió {Convert.ToInt32(yaImpresiones)} vez/veces. Reimprimir el MISMO número solo "
                        + "procede si el papel anterior no salió (se atoró, salió en blanco). Si el papel anterior existe, cancélelo con «Cancelar y reponer».\n\n¿Reimprimir?",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
            }

            try
            {
                ChequePrintService.Imprimir(id, vistaPrevia);
                if (!vistaPrevia) Consultar();   // el contador de impresiones subió
            }
            catch (ChequeRechazadoException ex)
            {
                // Un cheque rechazado es un mensaje normal del sistema, no un
                // volcado de excepción.
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se pudo imprimir el cheque:\n" + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Cancelling needs FUNC_BANCOS_CHEQUE_CANCELAR, a different permission from the one used
        /// for emitting and reprinting. Only an OK result from the dialog reloads the register.
        /// </summary>
        private void BtnCancelar_Click(object sender, EventArgs e)
        {
            if (_vistaEmitidos.FocusedRowHandle < 0) return;
            int id = Convert.ToInt32(_vistaEmitidos.GetFocusedRowCellValue("IdCheque"));
            if (!RoleGuard.RequirePermission(this, "FUNC_BANCOS_CHEQUE_CANCELAR", "Cancelar un cheque")) return;

            using (var dlg = new FrmCancelarCheque(id))
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    Consultar();
        }

        /// <summary>
        /// The designer container is disposed only on an explicit dispose, not when called from a
        /// finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout: each control is suspended or put in BeginInit before its properties
        /// are set, and resumed with EndInit afterwards. Emitir, Reimprimir, Vista previa and
        /// Cancelar start disabled until ActualizarBotones enables them. The form opens on the
        /// pending tab, so the first query fills the queue. WinForms docks controls from the last
        /// one added to the first, so _lblEstado takes the bottom strip before _tabs fills the
        /// remaining space.
        /// </summary>
        private void InitializeComponent()
        {
            this._banda = new IxriZo.Contabilidad.BandaContable();
            this._piezaDesde = new System.Windows.Forms.FlowLayoutPanel();
            this._lblDesde = new DevExpress.XtraEditors.LabelControl();
            this._dtDesde = new DevExpress.XtraEditors.DateEdit();
            this._piezaHasta = new System.Windows.Forms.FlowLayoutPanel();
            this._lblHasta = new DevExpress.XtraEditors.LabelControl();
            this._dtHasta = new DevExpress.XtraEditors.DateEdit();
            this._piezaCuenta = new System.Windows.Forms.FlowLayoutPanel();
            this._lblCuenta = new DevExpress.XtraEditors.LabelControl();
            this._lkpCuenta = new DevExpress.XtraEditors.LookUpEdit();
            this._btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            this._btnEmitir = new DevExpress.XtraEditors.SimpleButton();
            this._btnImprimir = new DevExpress.XtraEditors.SimpleButton();
            this._btnVistaPrevia = new DevExpress.XtraEditors.SimpleButton();
            this._btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            this._tabs = new DevExpress.XtraTab.XtraTabControl();
            this._tabPendientes = new DevExpress.XtraTab.XtraTabPage();
            this._gridPendientes = new DevExpress.XtraGrid.GridControl();
            this._vistaPendientes = new DevExpress.XtraGrid.Views.Grid.GridView();
            this._tabEmitidos = new DevExpress.XtraTab.XtraTabPage();
            this._gridEmitidos = new DevExpress.XtraGrid.GridControl();
            this._vistaEmitidos = new DevExpress.XtraGrid.Views.Grid.GridView();
            this._lblEstado = new DevExpress.XtraEditors.LabelControl();
            this._banda.SuspendLayout();
            this._piezaDesde.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties.CalendarTimeProperties)).BeginInit();
            this._piezaHasta.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties.CalendarTimeProperties)).BeginInit();
            this._piezaCuenta.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._lkpCuenta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._tabs)).BeginInit();
            this._tabs.SuspendLayout();
            this._tabPendientes.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._gridPendientes)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._vistaPendientes)).BeginInit();
            this._tabEmitidos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._gridEmitidos)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._vistaEmitidos)).BeginInit();
            this.SuspendLayout();
            // 
            // _banda
            // 
            this._banda.Controls.Add(this._piezaDesde);
            this._banda.Controls.Add(this._piezaHasta);
            this._banda.Controls.Add(this._piezaCuenta);
            this._banda.Controls.Add(this._btnConsultar);
            this._banda.Controls.Add(this._btnEmitir);
            this._banda.Controls.Add(this._btnImprimir);
            this._banda.Controls.Add(this._btnVistaPrevia);
            this._banda.Controls.Add(this._btnCancelar);
            this._banda.Location = new System.Drawing.Point(0, 0);
            this._banda.Name = "_banda";
            this._banda.Size = new System.Drawing.Size(1000, 41);
            this._banda.TabIndex = 0;
            // 
            // _piezaDesde
            // 
            this._piezaDesde.AutoSize = true;
            this._piezaDesde.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this._piezaDesde.Controls.Add(this._lblDesde);
            this._piezaDesde.Controls.Add(this._dtDesde);
            this._piezaDesde.WrapContents = false;
            this._piezaDesde.Location = new System.Drawing.Point(8, 6);
            this._piezaDesde.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            this._piezaDesde.Name = "_piezaDesde";
            this._piezaDesde.Size = new System.Drawing.Size(162, 25);
            this._piezaDesde.TabIndex = 0;
            // 
            // _lblDesde
            // 
            this._lblDesde.Location = new System.Drawing.Point(0, 5);
            this._lblDesde.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            this._lblDesde.Name = "_lblDesde";
            this._lblDesde.Size = new System.Drawing.Size(36, 15);
            this._lblDesde.TabIndex = 0;
            this._lblDesde.Text = "Desde:";
            // 
            // _dtDesde
            // 
            this._dtDesde.EditValue = null;
            this._dtDesde.Location = new System.Drawing.Point(42, 2);
            this._dtDesde.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            this._dtDesde.Name = "_dtDesde";
            this._dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._dtDesde.Size = new System.Drawing.Size(116, 20);
            this._dtDesde.TabIndex = 1;
            // 
            // _piezaHasta
            // 
            this._piezaHasta.AutoSize = true;
            this._piezaHasta.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this._piezaHasta.Controls.Add(this._lblHasta);
            this._piezaHasta.Controls.Add(this._dtHasta);
            this._piezaHasta.WrapContents = false;
            this._piezaHasta.Location = new System.Drawing.Point(180, 6);
            this._piezaHasta.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            this._piezaHasta.Name = "_piezaHasta";
            this._piezaHasta.Size = new System.Drawing.Size(158, 25);
            this._piezaHasta.TabIndex = 1;
            // 
            // _lblHasta
            // 
            this._lblHasta.Location = new System.Drawing.Point(0, 5);
            this._lblHasta.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            this._lblHasta.Name = "_lblHasta";
            this._lblHasta.Size = new System.Drawing.Size(33, 15);
            this._lblHasta.TabIndex = 0;
            this._lblHasta.Text = "Hasta:";
            // 
            // _dtHasta
            // 
            this._dtHasta.EditValue = null;
            this._dtHasta.Location = new System.Drawing.Point(39, 2);
            this._dtHasta.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            this._dtHasta.Name = "_dtHasta";
            this._dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._dtHasta.Size = new System.Drawing.Size(116, 20);
            this._dtHasta.TabIndex = 1;
            // 
            // _piezaCuenta
            // 
            this._piezaCuenta.AutoSize = true;
            this._piezaCuenta.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this._piezaCuenta.Controls.Add(this._lblCuenta);
            this._piezaCuenta.Controls.Add(this._lkpCuenta);
            this._piezaCuenta.WrapContents = false;
            this._piezaCuenta.Location = new System.Drawing.Point(348, 6);
            this._piezaCuenta.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            this._piezaCuenta.Name = "_piezaCuenta";
            this._piezaCuenta.Size = new System.Drawing.Size(270, 25);
            this._piezaCuenta.TabIndex = 2;
            // 
            // _lblCuenta
            // 
            this._lblCuenta.Location = new System.Drawing.Point(0, 5);
            this._lblCuenta.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            this._lblCuenta.Name = "_lblCuenta";
            this._lblCuenta.Size = new System.Drawing.Size(40, 15);
            this._lblCuenta.TabIndex = 0;
            this._lblCuenta.Text = "Cuenta:";
            // 
            // _lkpCuenta
            // 
            this._lkpCuenta.Location = new System.Drawing.Point(46, 2);
            this._lkpCuenta.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            this._lkpCuenta.Name = "_lkpCuenta";
            this._lkpCuenta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._lkpCuenta.Properties.NullText = "(todas)";
            this._lkpCuenta.Properties.ShowHeader = false;
            this._lkpCuenta.Size = new System.Drawing.Size(220, 20);
            this._lkpCuenta.TabIndex = 1;
            // 
            // _btnConsultar
            // 
            this._btnConsultar.Location = new System.Drawing.Point(628, 8);
            this._btnConsultar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            this._btnConsultar.Name = "_btnConsultar";
            this._btnConsultar.Size = new System.Drawing.Size(90, 23);
            this._btnConsultar.TabIndex = 3;
            this._btnConsultar.Text = "Consultar";
            this._btnConsultar.Click += new System.EventHandler(this.BtnConsultar_Click);
            // 
            // _btnEmitir
            // 
            this._btnEmitir.Enabled = false;
            this._btnEmitir.Location = new System.Drawing.Point(726, 8);
            this._btnEmitir.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            this._btnEmitir.Name = "_btnEmitir";
            this._btnEmitir.Size = new System.Drawing.Size(110, 23);
            this._btnEmitir.TabIndex = 4;
            this._btnEmitir.Text = "Emitir cheque…";
            this._btnEmitir.Click += new System.EventHandler(this.BtnEmitir_Click);
            // 
            // _btnImprimir
            // 
            this._btnImprimir.Enabled = false;
            this._btnImprimir.Location = new System.Drawing.Point(844, 8);
            this._btnImprimir.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            this._btnImprimir.Name = "_btnImprimir";
            this._btnImprimir.Size = new System.Drawing.Size(90, 23);
            this._btnImprimir.TabIndex = 5;
            this._btnImprimir.Text = "Reimprimir";
            this._btnImprimir.Click += new System.EventHandler(this.BtnImprimir_Click);
            // 
            // _btnVistaPrevia
            // 
            this._btnVistaPrevia.Enabled = false;
            this._btnVistaPrevia.Location = new System.Drawing.Point(8, 39);
            this._btnVistaPrevia.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            this._btnVistaPrevia.Name = "_btnVistaPrevia";
            this._btnVistaPrevia.Size = new System.Drawing.Size(90, 23);
            this._btnVistaPrevia.TabIndex = 6;
            this._btnVistaPrevia.Text = "Vista previa";
            this._btnVistaPrevia.Click += new System.EventHandler(this.BtnVistaPrevia_Click);
            // 
            // _btnCancelar
            // 
            this._btnCancelar.Enabled = false;
            this._btnCancelar.Location = new System.Drawing.Point(106, 39);
            this._btnCancelar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            this._btnCancelar.Name = "_btnCancelar";
            this._btnCancelar.Size = new System.Drawing.Size(120, 23);
            this._btnCancelar.TabIndex = 7;
            this._btnCancelar.Text = "Cancelar cheque…";
            this._btnCancelar.Click += new System.EventHandler(this.BtnCancelar_Click);
            // 
            // _tabs
            // 
            this._tabs.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tabs.Location = new System.Drawing.Point(0, 41);
            this._tabs.Name = "_tabs";
            this._tabs.SelectedTabPage = this._tabPendientes;
            this._tabs.Size = new System.Drawing.Size(1000, 527);
            this._tabs.TabIndex = 1;
            this._tabs.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] {
            this._tabPendientes,
            this._tabEmitidos});
            this._tabs.SelectedPageChanged += new DevExpress.XtraTab.TabPageChangedEventHandler(this.Tabs_SelectedPageChanged);
            // 
            // _tabPendientes
            // 
            this._tabPendientes.Controls.Add(this._gridPendientes);
            this._tabPendientes.Name = "_tabPendientes";
            this._tabPendientes.Size = new System.Drawing.Size(998, 502);
            this._tabPendientes.Text = "Pagos por emitir";
            // 
            // _gridPendientes
            // 
            this._gridPendientes.Dock = System.Windows.Forms.DockStyle.Fill;
            this._gridPendientes.Location = new System.Drawing.Point(0, 0);
            this._gridPendientes.MainView = this._vistaPendientes;
            this._gridPendientes.Name = "_gridPendientes";
            this._gridPendientes.Size = new System.Drawing.Size(998, 502);
            this._gridPendientes.TabIndex = 0;
            this._gridPendientes.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this._vistaPendientes});
            // 
            // _vistaPendientes
            // 
            this._vistaPendientes.GridControl = this._gridPendientes;
            this._vistaPendientes.Name = "_vistaPendientes";
            this._vistaPendientes.OptionsBehavior.Editable = false;
            this._vistaPendientes.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.Vista_FocusedRowChanged);
            // 
            // _tabEmitidos
            // 
            this._tabEmitidos.Controls.Add(this._gridEmitidos);
            this._tabEmitidos.Name = "_tabEmitidos";
            this._tabEmitidos.Size = new System.Drawing.Size(998, 502);
            this._tabEmitidos.Text = "Cheques emitidos";
            // 
            // _gridEmitidos
            // 
            this._gridEmitidos.Dock = System.Windows.Forms.DockStyle.Fill;
            this._gridEmitidos.Location = new System.Drawing.Point(0, 0);
            this._gridEmitidos.MainView = this._vistaEmitidos;
            this._gridEmitidos.Name = "_gridEmitidos";
            this._gridEmitidos.Size = new System.Drawing.Size(998, 502);
            this._gridEmitidos.TabIndex = 0;
            this._gridEmitidos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this._vistaEmitidos});
            // 
            // _vistaEmitidos
            // 
            this._vistaEmitidos.GridControl = this._gridEmitidos;
            this._vistaEmitidos.Name = "_vistaEmitidos";
            this._vistaEmitidos.OptionsBehavior.Editable = false;
            this._vistaEmitidos.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.Vista_FocusedRowChanged);
            // 
            // _lblEstado
            // 
            this._lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
            this._lblEstado.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._lblEstado.Location = new System.Drawing.Point(0, 568);
            this._lblEstado.Name = "_lblEstado";
            this._lblEstado.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
            this._lblEstado.Size = new System.Drawing.Size(1000, 32);
            this._lblEstado.TabIndex = 2;
            this._lblEstado.Text = "Elija el periodo y presione Consultar.";
            // 
            // FrmCheques
            // 
            this.ClientSize = new System.Drawing.Size(1000, 600);
            this.Controls.Add(this._tabs);
            this.Controls.Add(this._lblEstado);
            this.Controls.Add(this._banda);
            this.MinimumSize = new System.Drawing.Size(560, 400);
            this.Name = "FrmCheques";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Cheques";
            this.Load += new System.EventHandler(this.FrmCheques_Load);
            this._banda.ResumeLayout(false);
            this._banda.PerformLayout();
            this._piezaDesde.ResumeLayout(false);
            this._piezaDesde.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties)).EndInit();
            this._piezaHasta.ResumeLayout(false);
            this._piezaHasta.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties)).EndInit();
            this._piezaCuenta.ResumeLayout(false);
            this._piezaCuenta.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._lkpCuenta.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._tabs)).EndInit();
            this._tabs.ResumeLayout(false);
            this._tabPendientes.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._gridPendientes)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._vistaPendientes)).EndInit();
            this._tabEmitidos.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._gridEmitidos)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._vistaEmitidos)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
