/*
 * Shows the restaurant cut broken down by waiter, from a CorteRestauranteDatos that the
 * constructor receives already computed, along with the date range and an optional cash-close id.
 * ConfigurarUi builds the header from the totals and shows the distribution button only when there
 * is a saved cut. On Load, each warning is shown first, then Cargar turns _datos.Meseros into a
 * DataTable bound to the grid. Double-click opens the sheet of the focused waiter. The
 * distribution button leads either to a first distribution or, if one already exists, to an
 * adjustment, each behind its own permission check.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Cajas;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Corte POR MESERO del restaurante.
    ///
    /// Una fila por mesero: qué vendió SU mesa (cobrado, comensales, cuentas) y la propina que le
    /// salió por el peso de esos comensales.
    ///
    /// Doble clic abre la hoja de firma de ESE mesero: el documento con su propina, desglosada por
    /// cuenta, de todo el corte.
    /// </summary>
    public sealed class FrmMeserosCorte : XtraForm
    {
        /// <summary>
        /// Read-only data from the constructor; nothing in this form recomputes or reloads it.
        /// </summary>
        private readonly CorteRestauranteDatos _datos;
        private readonly DateTime _desde;
        /// <summary>
        /// Null means an open cut: the header shows "desde … (corte abierto)", and the same null
        /// goes on to CorteMeseroFrm.
        /// </summary>
        private readonly DateTime? _hasta;
        /// <summary>
        /// Null means no saved cut: btnReparto is hidden and btnReparto_Click returns at once.
        /// </summary>
        private readonly int? _idCierreCaja;
        private System.ComponentModel.IContainer? components;
        private LabelControl lblEncabezado = null!;
        private GridControl _grid = null!;
        private GridView _view = null!;
        private PanelControl pnlPie = null!;
        private LabelControl lblPie = null!;
        private SimpleButton btnReparto = null!;
        private SimpleButton btnCerrar = null!;

        internal FrmMeserosCorte(CorteRestauranteDatos datos, DateTime desde, DateTime? hasta,
            string titulo, int? idCierreCaja)
        {
            _datos = datos;
            _desde = desde;
            _hasta = hasta;
            _idCierreCaja = idCierreCaja;

            // Must run before ConfigurarUi, since the labels and buttons that ConfigurarUi writes
            // are only created here; the fields start as null!.
            InitializeComponent();
            ConfigurarUi(titulo);
        }

        private void ConfigurarUi(string titulo)
        {
            Text = "Corte — por mesero · " + titulo;
            string rango = _hasta.HasValue
                ? FormatoFechaDocumento.FechaHora(_desde) + " → " + FormatoFechaDocumento.FechaHora(_hasta.Value)
                : "desde " + FormatoFechaDocumento.FechaHora(_desde) + " (corte abierto)";
            // When PropinaLegible is false, TotalPropinas is never printed and the header reads
            // "NO SE PUDO LEER" in its place.
            string propinas = _datos.PropinaLegible ? _datos.TotalPropinas.ToString("C2") : "NO SE PUDO LEER";
            lblEncabezado.Text = rango + "\r\n" +
                $"Cuentas: {_datos.TotalCuentas}   ·   Comensales: {_datos.TotalComensales}   ·   " +
                $"Cobrado: {_datos.TotalCobrado:C2}   ·   Propinas: {propinas}";

            // El reparto solo tiene sentido dentro de un corte grabado.
            btnReparto.Visible = _idCierreCaja.HasValue;

            Diseno.Rotulo(lblEncabezado, Diseno.Tipo.Realce);
            Diseno.Rotulo(lblPie, Diseno.Tipo.Cuerpo, Diseno.Paleta.TextoSecundario);
            Diseno.Boton(btnReparto, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnCerrar, EstiloBoton.Neutro);
        }

        private void FrmMeserosCorte_Load(object? sender, EventArgs e)
        {
            // Each warning is its own modal box before the grid is filled; three warnings mean
            // three boxes to close.
            foreach (string aviso in _datos.Avisos)
            {
                XtraMessageBox.Show(this, aviso, "Corte — por mesero",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            Cargar();
        }

        private void Cargar()
        {
            // These column names are looked up again by string in the summary loops and in
            // AbrirHojaDelMesero, so renaming one here means renaming it there too.
            DataTable tabla = new DataTable();
            tabla.Columns.Add("IdMesero", typeof(int));
            tabla.Columns.Add("Mesero", typeof(string));
            tabla.Columns.Add("Cuentas", typeof(int));
            tabla.Columns.Add("Mesas", typeof(int));
            tabla.Columns.Add("Comensales", typeof(int));
            tabla.Columns.Add("Cobrado", typeof(decimal));
            tabla.Columns.Add("Propina", typeof(decimal));

            foreach (CorteRestauranteDatos.RenglonMesero m in _datos.Meseros)
            {
                // A null IdMesero is stored as DBNull; that is the value AbrirHojaDelMesero checks
                // to refuse a sheet for accounts with no waiter.
                tabla.Rows.Add(m.IdMesero ?? (object)DBNull.Value, m.Nombre, m.Cuentas,
                    m.Mesas, m.Comensales, m.Cobrado, m.Propina);
            }

            _grid.DataSource = tabla;
            // The grid generates its columns from the table on binding; IdMesero stays in the data
            // for the double-click lookup but is hidden.
            if (_view.Columns["IdMesero"] != null)
            {
                _view.Columns["IdMesero"].Visible = false;
            }

            // Money columns get currency format and a footer sum; the footer is visible because
            // ShowFooter is set in InitializeComponent.
            foreach (string moneda in new[] { "Cobrado", "Propina" })
            {
                if (_view.Columns[moneda] == null) { continue; }
                _view.Columns[moneda].DisplayFormat.FormatString = "C2";
                _view.Columns[moneda].Summary.Add(SummaryItemType.Sum, moneda, "{0:C2}");
            }
            // Only Cuentas and Comensales are summed as plain counts; Mesas gets no footer total.
            foreach (string cuenta in new[] { "Cuentas", "Comensales" })
            {
                if (_view.Columns[cuenta] == null) { continue; }
                _view.Columns[cuenta].Summary.Add(SummaryItemType.Sum, cuenta, "{0}");
            }
            _view.BestFitColumns();
        }

        private void _view_DoubleClick(object? sender, EventArgs e)
        {
            AbrirHojaDelMesero();
        }

        /// <summary>
        /// La hoja de firma del mesero seleccionado: el documento con su propina desglosada por
        /// cuenta, de todo el corte.
        /// </summary>
        private void AbrirHojaDelMesero()
        {
            try
            {
                // A negative handle means no data row has focus, for example on an empty grid, so
                // the double-click does nothing.
                int fila = _view.FocusedRowHandle;
                if (fila < 0) { return; }

                object? valor = _view.GetRowCellValue(fila, "IdMesero");
                if (valor == null || valor == DBNull.Value)
                {
                    XtraMessageBox.Show(this, "Estas cuentas no tienen mesero atribuido: no hay hoja que firmar.",
                        "Corte — por mesero", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The name only labels the sheet; a null cell becomes an empty string.
                string nombre = _view.GetRowCellValue(fila, "Mesero")?.ToString() ?? string.Empty;
                using CorteMeseroFrm hoja = new CorteMeseroFrm(Convert.ToInt32(valor), nombre, _desde, _hasta);
                // Modal; the using disposes the sheet when it closes. It receives the same
                // _desde/_hasta range this form shows.
                hoja.ShowDialog(this);
            }
            catch (Exception ex)
            {
                // Any failure while opening the sheet is shown as a warning, and this form stays
                // open.
                XtraMessageBox.Show(this, ex.Message, "Corte del mesero",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Reparto de la propina de este corte. Sobre lo ya repartido no se repite el reparto: se
        /// abre la pantalla de AJUSTE, que deja el reparto original tal como salió y registra encima
        /// solo la diferencia, cada una con su motivo.
        /// </summary>
        private void btnReparto_Click(object? sender, EventArgs e)
        {
            // Repeats the visibility rule in case the handler is reached without a saved cut.
            if (_idCierreCaja == null)
            {
                return;
            }

            try
            {
                // The checks run in order: readability, then a positive amount, then any existing
                // distribution, then permission. An unreadable tip stops first because the header
                // shows no figure for it.
                if (!_datos.PropinaLegible)
                {
                    XtraMessageBox.Show(this, "La propina de este corte NO se pudo leer, así que no hay " +
                        "cifra que repartir. Reintente más tarde; si sigue igual, avise a soporte.",
                        "Reparto de propinas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // A total of 0.00 or less only shows an information message; no form opens.
                if (_datos.TotalPropinas <= 0m)
                {
                    XtraMessageBox.Show(this, "Este corte no tiene propinas que repartir.",
                        "Reparto de propinas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // If a distribution already exists for this id, the flow goes to adjustment and
                // never reaches FrmRepartoPropinas. Button2 (No) is the default, so Enter cancels.
                if (RepartoPropinaService.ExisteRepartoParaCorte(_idCierreCaja.Value))
                {
                    DialogResult pregunta = XtraMessageBox.Show(this,
                        "La propina de este corte YA se repartió. Un reparto no se repite: si hay " +
                        "que corregirlo, se registra un AJUSTE (a favor o en contra de cada " +
                        "empleado, con su motivo) y el reparto original se conserva.\n\n" +
                        "¿Ajustar el reparto de este corte?",
                        "Reparto de propinas", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2);
                    if (pregunta != DialogResult.Yes) { return; }

                    // Adjusting asks for FUNC_REST_AJUSTE_PROPINAS, separate from the distribution
                    // permission, and only after the user confirms.
                    if (!IxriZo.Security.RoleGuard.RequirePermissionOSupervisor(this,
                            "FUNC_REST_AJUSTE_PROPINAS",
                            "Ajustar el reparto de propinas del corte")) { return; }

                    using FrmAjusteRepartoPropinas ajuste = new FrmAjusteRepartoPropinas(_idCierreCaja.Value);
                    ajuste.ShowDialog(this);
                    return;
                }

                // A first distribution needs FUNC_REST_REPARTO_PROPINAS; the form then gets the
                // cut id and TotalPropinas as the amount to split.
                if (!IxriZo.Security.RoleGuard.RequirePermissionOSupervisor(this,
                        "FUNC_REST_REPARTO_PROPINAS", "Repartir la propina del corte"))
                { return; }

                using FrmRepartoPropinas reparto = new FrmRepartoPropinas(_idCierreCaja.Value, _datos.TotalPropinas);
                reparto.ShowDialog(this);
            }
            catch (Exception ex)
            {
                // Errors from any step, including ExisteRepartoParaCorte, end up here as an error
                // box.
                XtraMessageBox.Show(this, ex.Message, "Reparto de propinas",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container when one exists; base.Dispose then releases the
            // child controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Properties are set between BeginInit/SuspendLayout and EndInit/ResumeLayout. The grid is
        /// added first with Fill, so it takes whatever space the bottom panel and top label leave.
        /// </summary>
        private void InitializeComponent()
        {
            lblEncabezado = new LabelControl();
            _grid = new GridControl();
            _view = new GridView();
            pnlPie = new PanelControl();
            lblPie = new LabelControl();
            btnReparto = new SimpleButton();
            btnCerrar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pnlPie).BeginInit();
            pnlPie.SuspendLayout();
            SuspendLayout();

            // lblEncabezado
            lblEncabezado.Appearance.Options.UseTextOptions = true;
            lblEncabezado.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblEncabezado.AutoSizeMode = LabelAutoSizeMode.None;
            lblEncabezado.Dock = DockStyle.Top;
            lblEncabezado.Location = new Point(0, 0);
            lblEncabezado.Name = "lblEncabezado";
            lblEncabezado.Padding = new Padding(12, 8, 8, 0);
            lblEncabezado.Size = new Size(880, 64);
            lblEncabezado.TabIndex = 2;

            // _grid
            _grid.Dock = DockStyle.Fill;
            _grid.Location = new Point(0, 64);
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.Size = new Size(880, 338);
            _grid.TabIndex = 0;
            _grid.ViewCollection.AddRange(new BaseView[] { _view });

            // _view
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowFooter = true;
            _view.OptionsView.ShowGroupPanel = false;
            _view.DoubleClick += _view_DoubleClick;

            // pnlPie
            pnlPie.Controls.Add(lblPie);
            pnlPie.Controls.Add(btnReparto);
            pnlPie.Controls.Add(btnCerrar);
            pnlPie.Dock = DockStyle.Bottom;
            pnlPie.Location = new Point(0, 402);
            pnlPie.Name = "pnlPie";
            pnlPie.Padding = new Padding(8);
            pnlPie.Size = new Size(880, 58);
            pnlPie.TabIndex = 1;

            // lblPie
            lblPie.Appearance.Options.UseTextOptions = true;
            lblPie.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblPie.AutoSizeMode = LabelAutoSizeMode.None;
            lblPie.Dock = DockStyle.Fill;
            lblPie.Name = "lblPie";
            lblPie.TabIndex = 2;
            lblPie.Text = "Informativo: lo cobrado ya va dentro de las ventas del corte y la propina no es venta. " +
                "Doble clic sobre un mesero abre la hoja que firma.";

            // btnReparto
            btnReparto.Dock = DockStyle.Right;
            btnReparto.Name = "btnReparto";
            btnReparto.Size = new Size(170, 42);
            btnReparto.TabIndex = 0;
            btnReparto.Text = "Repartir propinas…";
            btnReparto.ToolTip = "Reparte la propina de ESTE corte entre el personal presente. Solo sobre un corte " +
                "ya grabado: la propina de un corte abierto todavía cambia.";
            btnReparto.Click += btnReparto_Click;

            // btnCerrar
            btnCerrar.DialogResult = DialogResult.Cancel;
            btnCerrar.Dock = DockStyle.Right;
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(100, 42);
            btnCerrar.TabIndex = 1;
            btnCerrar.Text = "Cerrar";

            // FrmMeserosCorte
            ClientSize = new Size(880, 460);
            Controls.Add(_grid);
            Controls.Add(pnlPie);
            Controls.Add(lblEncabezado);
            MinimumSize = new Size(480, 320);
            Name = "FrmMeserosCorte";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Corte — por mesero";
            Load += FrmMeserosCorte_Load;

            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_view).EndInit();
            ((System.ComponentModel.ISupportInitialize)pnlPie).EndInit();
            pnlPie.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
