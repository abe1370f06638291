/*
 * Lets a user search past cash movements and reprint the receipt of the one they pick. The
 * constructor builds the controls and hooks a filter bar to them. On load the form checks the
 * user's permission and closes if it is refused. It then offers "Gastos" only when an expense
 * ledger exists, and loads the filter lists. Each query builds a WHERE clause from the bar, asks
 * CajaService for at most LimiteResultados rows and binds them to the grid. Changing the type or
 * clearing the filters empties the results, and a double click or the button reprints the focused
 * row.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Consultas;
using IxriZo.Core.Cajas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using IxriZo.Ventas;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace IxriZo.Cajas
{
    /// <summary>Busca un movimiento de caja (retiro, incremento o gasto) REIMPRIMIBLE y vuelve a sacar
    /// su comprobante marcado como "REIMPRESIÓN", con el fondo que había en caja en el momento.</summary>
    public sealed class FrmReimprimirMovimientoCaja : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Row cap for each search. The summary treats a count that reaches it as possibly cut
        /// short, so exactly 500 rows still shows the "narrow the dates" notice.
        /// </summary>
        private const int LimiteResultados = 500;

        /// <summary>
        /// Set in ConfigurarUi, which is why Load and Consultar use it with the null-forgiving
        /// operator.
        /// </summary>
        private FiltroMovimientosBar? _filtros;
        /// <summary>
        /// Tells "never queried" apart from "queried and got no rows", and picks the grid's
        /// empty-state text and the summary text.
        /// </summary>
        private bool _yaConsulto;

        // El tipo con el que sale, para que "volver a consultar" sea la misma acción.
        private readonly CajaService.TipoBusquedaMovimiento _tipoInicial;

        private System.ComponentModel.IContainer? components = null;
        private TableLayoutPanel _tlpCabecera;
        private LabelControl _lblTipo;
        private ImageComboBoxEdit _cmbTipo;
        private LabelControl _lblPista;
        private GridControl _grid;
        private GridView _view;
        private TableLayoutPanel _tlpPie;
        private LabelControl _lblResumen;
        private SimpleButton _btnReimprimir;
        private SimpleButton _btnCerrar;

        /// <summary>
        /// Rows of the last successful query, and also the grid's data source. Emptying it assigns
        /// a new list rather than clearing the one that is bound.
        /// </summary>
        private List<CajaService.MovimientoReimprimible> _resultado = new List<CajaService.MovimientoReimprimible>();

        public FrmReimprimirMovimientoCaja(CajaService.TipoBusquedaMovimiento? tipoInicial = null)
        {
            // The controls must exist before ConfigurarUi touches them.
            InitializeComponent();
            TablaAcomodo.AjustarRenglonesAlEditor(this);
            // A null argument becomes the enum's default value. It must be stored before
            // ConfigurarUi reads it.
            _tipoInicial = tipoInicial.GetValueOrDefault();
            ConfigurarUi();
        }

        /// <summary>
        /// Only Retiros and Incrementos exist in the combo at this point, so an initial Gasto falls
        /// back to Retiro here. OfrecerGastosSiHayLibro selects Gasto later, once that item has
        /// been added.
        /// </summary>
        private void ConfigurarUi()
        {
            // Los gastos se buscan aquí y no entre los retiros: el libro de caja los asienta como
            // retiro, pero llevan su propio folio y su categoría.
            // Si no hay libro, "Gastos" no se ofrece: no hay ningún gasto que consultar.
            _cmbTipo.EditValue = _tipoInicial == CajaService.TipoBusquedaMovimiento.Gasto
                ? CajaService.TipoBusquedaMovimiento.Retiro : _tipoInicial;

            // Docking follows z-order. The header goes to the back so it docks first along the
            // top, and the grid comes to the front so its Fill takes only the space that is left.
            _filtros = FiltroMovimientosBar.Montar(this);
            _tlpCabecera.SendToBack();
            _grid.BringToFront();

            _filtros.MostrarFiltros(tienda: false, almacen: false, caja: true, cajero: true,
                vendedor: false);
            // The bar's Consultar event runs the search, and clearing the bar drops the old rows
            // so they cannot be reprinted.
            _filtros.Consultar += Consultar;
            _filtros.Limpiado += VaciarResultado;

            _lblPista.Appearance.ForeColor = TemaTouch.TextoTenue;
            _lblPista.Appearance.Options.UseForeColor = true;

            TemaTouch.AccionPrincipal(_btnReimprimir);
            // Doble clic sobre el renglón reimprime.
            GridAccionesHelper.DobleClicPropio(_view);

            ActualizarResumen();
        }

        private void FrmReimprimirMovimientoCaja_Load(object? sender, EventArgs e)
        {
            bool autorizado;
            try
            {
                autorizado = RoleGuard.RequirePermission(this, "FUNC_MOV_CAJA");
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReimprimirMovimientoCaja.Permiso",
                    "No se pudo comprobar el permiso para ver los movimientos de caja, así que la ventana se cierra. " +
                    "No se imprimió ni se modificó nada.", ex);
                autorizado = false;
            }

            if (!autorizado)
            {
                // Close is posted so it runs after this Load handler returns, not in the middle of
                // it. An exception during the check counts as no permission.
                BeginInvoke(new Action(Close));
                return;
            }

            try
            {
                // If this or the filter load throws, the form stays open with the error shown and
                // nothing queried.
                OfrecerGastosSiHayLibro();
                _filtros!.Cargar();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReimprimirMovimientoCaja.Load",
                    "No se pudieron cargar los filtros de la búsqueda (tipos, tiendas, cajas y cajeros). " +
                    "No se imprimió ni se modificó nada; cierre la ventana y vuelva a abrirla.", ex);
            }
        }

        /// <summary>El tipo de gasto solo aparece si el libro está instalado y, por tanto, si hay de dónde sacarlo.</summary>
        private void OfrecerGastosSiHayLibro()
        {
            if (!CajaService.HayLibroDeGastos)
                return;

            _cmbTipo.Properties.Items.Add(new ImageComboBoxItem(
                "Gastos", CajaService.TipoBusquedaMovimiento.Gasto));

            // Setting EditValue fires CmbTipo_EditValueChanged, which calls VaciarResultado. That
            // is harmless here because nothing has been queried yet.
            if (_tipoInicial == CajaService.TipoBusquedaMovimiento.Gasto)
                _cmbTipo.EditValue = CajaService.TipoBusquedaMovimiento.Gasto;
        }

        private void CmbTipo_EditValueChanged(object? sender, EventArgs e)
        {
            // Cambiar el tipo deja los resultados del anterior; se vacían para no reimprimir de más.
            VaciarResultado();
        }

        private void VaciarResultado()
        {
            _grid.DataSource = null;
            _resultado = new List<CajaService.MovimientoReimprimible>();
            _yaConsulto = false;
            ActualizarResumen();
        }

        private void View_CustomDrawEmptyForeground(object? sender, CustomDrawEventArgs e)
        {
            string mensaje = _yaConsulto
                ? "No hay movimientos de ese tipo en el periodo y filtros elegidos."
                : "Elija el tipo y el periodo, y presione Consultar.";
            e.Appearance.DrawString(e.Cache, mensaje, e.Bounds);
        }

        /// <summary>
        /// The double click, the button and the bar all reach Reimprimir or Consultar, so each path
        /// behaves the same.
        /// </summary>
        private void View_DoubleClick(object? sender, EventArgs e) => Reimprimir();
        private void BtnReimprimir_Click(object? sender, EventArgs e) => Reimprimir();
        private void BtnCerrar_Click(object? sender, EventArgs e) => Close();

        /// <summary>
        /// Falls back to Retiro when EditValue is not the enum, for example when it is null.
        /// </summary>
        private CajaService.TipoBusquedaMovimiento TipoElegido
            => _cmbTipo.EditValue is CajaService.TipoBusquedaMovimiento t
                ? t : CajaService.TipoBusquedaMovimiento.Retiro;

        private void Consultar()
        {
            try
            {
                Cursor = Cursors.WaitCursor;

                // Tells the filter bar which SQL expression each filter applies to. Date and
                // cashier use the mc-prefixed columns as written, while store and register
                // expressions come from CajaService.
                var columnas = new FiltroMovimientosColumnas
                {
                    ColFecha  = "mc.fecha",
                    ColTienda = CajaService.ExprTiendaMovimiento,
                    ColCaja   = CajaService.ExprCajaMovimiento,
                    ColCajero = "mc.usuario_id"
                };

                string where = _filtros!.ConstruirWhere(columnas);

                // The callback lets the same filter bar that wrote the WHERE text add its
                // parameter values to the command the service runs.
                _resultado = CajaService.BuscarMovimientosReimprimibles(
                    TipoElegido, where, cmd => _filtros.AgregarParametros(cmd), LimiteResultados);

                // The grid creates its columns from this data source, so AplicarColumnas must come
                // after it. _yaConsulto must be true before ActualizarResumen so the summary shows
                // counts.
                _grid.DataSource = _resultado;
                _yaConsulto = true;
                AplicarColumnas();
                ActualizarResumen();
            }
            catch (Exception ex)
            {
                // _resultado is assigned only on success, so after a failure the previous rows
                // stay on screen.
                ErroresUi.Mostrar(this, "FrmReimprimirMovimientoCaja.Consultar",
                    "No se pudieron consultar los movimientos. No se imprimió ni se modificó nada.", ex);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Every column is hidden first, so any property of the row that is not listed below stays
        /// hidden.
        /// </summary>
        private void AplicarColumnas()
        {
            // Se ocultan todas las columnas y se muestran sólo las que se configuran abajo, con su
            // título, su ancho y su formato.
            foreach (GridColumn columna in _view.Columns)
                columna.Visible = false;

            Col(nameof(CajaService.MovimientoReimprimible.Fecha), "Fecha y hora", 130, "dd/MM/yyyy HH:mm");
            Col(nameof(CajaService.MovimientoReimprimible.IdMovimiento), "Folio", 70);
            Col(nameof(CajaService.MovimientoReimprimible.Tipo), "Tipo", 90);
            Col(nameof(CajaService.MovimientoReimprimible.Monto), "Importe", 100, "N2");
            Col(nameof(CajaService.MovimientoReimprimible.FormaPago), "Forma de pago", 130);
            // The expense folio and category columns show only while the combo is on Gastos.
            Col(nameof(CajaService.MovimientoReimprimible.FolioGasto), "Folio gasto", 90,
                visible: TipoElegido == CajaService.TipoBusquedaMovimiento.Gasto);
            Col(nameof(CajaService.MovimientoReimprimible.CategoriaGasto), "Categoría", 140,
                visible: TipoElegido == CajaService.TipoBusquedaMovimiento.Gasto);
            Col(nameof(CajaService.MovimientoReimprimible.Motivo), "Motivo", 260);
            Col(nameof(CajaService.MovimientoReimprimible.Usuario), "Usuario", 130);
            Col(nameof(CajaService.MovimientoReimprimible.Tienda), "Tienda", 120);
            Col(nameof(CajaService.MovimientoReimprimible.Caja), "Caja", 100);

            if (_view.Columns[nameof(CajaService.MovimientoReimprimible.Monto)] is { } m)
                m.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;

            GridViewHelper.AplicarTodasMejoras(_view);
        }

        private void ActualizarResumen()
        {
            if (!_yaConsulto)
            {
                _lblResumen.Text = "Elija el tipo y el periodo, y presione Consultar.";
                return;
            }

            // Sums every row of the last query; for example, rows of 100, 250.50 and 49.50 give
            // "Importe: $400.00".
            decimal total = 0;
            foreach (CajaService.MovimientoReimprimible fila in _resultado)
                total += fila.Monto;

            string aviso = _resultado.Count >= LimiteResultados
                ? $"   |   Se muestran los {LimiteResultados} más recientes: acote las fechas para ver los demás."
                : "";

            _lblResumen.Text =
                $"Movimientos: {_resultado.Count}   |   Importe: ${total:N2}   |   " +
                "Doble clic sobre el renglón para reimprimir su comprobante." + aviso;
        }

        private void Reimprimir()
        {
            // Null when the grid is empty or no row has focus.
            var m = _view.GetFocusedRow() as CajaService.MovimientoReimprimible;
            if (m == null)
            {
                XtraMessageBox.Show(this, "Seleccione el movimiento que desea reimprimir.", "Reimprimir",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                Cursor = Cursors.WaitCursor;
                // The receipt is printed even when the balance at that moment cannot be rebuilt.
                // Reconstruido false means the balance block was left out, and Motivo explains
                // why.
                SaldoMomentoCaja.Resultado r = ReimpresionMovimientoCajaService.Reimprimir(m);

                if (!r.Reconstruido)
                {
                    // Tells the user the balance block is missing and gives the service's reason.
                    XtraMessageBox.Show(this,
                        "El comprobante se imprimió marcado como REIMPRESIÓN, pero SIN el bloque de saldos.\n\n" +
                        $"{r.Motivo}\n\n" +
                        "Los datos del movimiento (folio, fecha, importe, motivo, usuario y caja) sí son los del original.",
                        "Saldos no disponibles", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // The message says retrying is fine because reprinting neither moves money nor
                // touches the cash count.
                ErroresUi.Mostrar(this, "FrmReimprimirMovimientoCaja.Reimprimir",
                    "No se pudo reimprimir el comprobante. Nada se modificó: reimprimir no mueve dinero ni toca " +
                    "el corte, así que puede volver a intentarlo sin riesgo.", ex);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// A column missing from the view is ignored. An empty formato leaves the display format
        /// alone, a format starting with "N" is numeric (for example "N2"), and anything else is
        /// treated as a date (for example "dd/MM/yyyy HH:mm").
        /// </summary>
        private void Col(string campo, string titulo, int ancho, string formato = "", bool visible = true)
        {
            GridColumn? columna = _view.Columns[campo];
            if (columna == null)
                return;

            columna.Caption = titulo;
            columna.Width = ancho;
            columna.Visible = visible;
            if (formato.Length > 0)
            {
                columna.DisplayFormat.FormatString = formato;
                columna.DisplayFormat.FormatType = formato.StartsWith("N")
                    ? DevExpress.Utils.FormatType.Numeric
                    : DevExpress.Utils.FormatType.DateTime;
            }
        }

        /// <summary>
        /// Only the components container is disposed here; the base class handles the child
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Header columns are an auto-sized label, a 200-pixel combo and the rest, with the hint
        /// spanning row two. The footer gives the summary the free width and fixes the buttons at
        /// 206 and 126 pixels. The header is added last so it sits at the back and docks before the
        /// grid fills. Cerrar is the CancelButton, so Esc closes the form.
        /// </summary>
        private void InitializeComponent()
        {
            _tlpCabecera = new TableLayoutPanel();
            _lblTipo = new LabelControl();
            _cmbTipo = new ImageComboBoxEdit();
            _lblPista = new LabelControl();
            _grid = new GridControl();
            _view = new GridView();
            _tlpPie = new TableLayoutPanel();
            _lblResumen = new LabelControl();
            _btnReimprimir = new SimpleButton();
            _btnCerrar = new SimpleButton();
            _tlpCabecera.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_cmbTipo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
            _tlpPie.SuspendLayout();
            SuspendLayout();
            //
            // _tlpCabecera
            //
            _tlpCabecera.ColumnCount = 3;
            _tlpCabecera.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _tlpCabecera.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200F));
            _tlpCabecera.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _tlpCabecera.Controls.Add(_lblTipo, 0, 0);
            _tlpCabecera.Controls.Add(_cmbTipo, 1, 0);
            _tlpCabecera.Controls.Add(_lblPista, 0, 1);
            _tlpCabecera.Dock = DockStyle.Top;
            _tlpCabecera.Name = "_tlpCabecera";
            _tlpCabecera.Padding = new Padding(9, 6, 9, 2);
            _tlpCabecera.RowCount = 2;
            _tlpCabecera.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _tlpCabecera.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _tlpCabecera.Size = new Size(1080, 72);
            _tlpCabecera.TabIndex = 0;
            //
            // _lblTipo
            //
            _lblTipo.Anchor = AnchorStyles.Left;
            _lblTipo.Name = "_lblTipo";
            _lblTipo.TabIndex = 0;
            _lblTipo.Text = "Tipo de movimiento:";
            //
            // _cmbTipo
            //
            _cmbTipo.Dock = DockStyle.Fill;
            _cmbTipo.Name = "_cmbTipo";
            _cmbTipo.Properties.Buttons.AddRange(new EditorButton[]
            {
                new EditorButton(ButtonPredefines.Combo)
            });
            _cmbTipo.Properties.Items.AddRange(new ImageComboBoxItem[]
            {
                new ImageComboBoxItem("Retiros", CajaService.TipoBusquedaMovimiento.Retiro, -1),
                new ImageComboBoxItem("Incrementos", CajaService.TipoBusquedaMovimiento.Incremento, -1)
            });
            _cmbTipo.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            _cmbTipo.TabIndex = 1;
            _cmbTipo.EditValueChanged += CmbTipo_EditValueChanged;
            //
            // _lblPista
            //
            _lblPista.Appearance.Options.UseTextOptions = true;
            _lblPista.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
            _lblPista.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblPista.AutoSizeMode = LabelAutoSizeMode.None;
            _tlpCabecera.SetColumnSpan(_lblPista, 3);
            _lblPista.Dock = DockStyle.Fill;
            _lblPista.Name = "_lblPista";
            _lblPista.TabIndex = 2;
            _lblPista.Text = "Los gastos se buscan aquí, no entre los retiros: en el libro de caja se asientan como retiro, pero llevan su propio folio y su categoría.";
            //
            // _grid
            //
            _grid.Dock = DockStyle.Fill;
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.TabIndex = 1;
            _grid.ViewCollection.AddRange(new BaseView[] { _view });
            //
            // _view
            //
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ColumnAutoWidth = false;
            _view.OptionsView.ShowFooter = false;
            _view.CustomDrawEmptyForeground += View_CustomDrawEmptyForeground;
            _view.DoubleClick += View_DoubleClick;
            //
            // _tlpPie
            //
            _tlpPie.ColumnCount = 3;
            _tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 206F));
            _tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126F));
            _tlpPie.Controls.Add(_lblResumen, 0, 0);
            _tlpPie.Controls.Add(_btnReimprimir, 1, 0);
            _tlpPie.Controls.Add(_btnCerrar, 2, 0);
            _tlpPie.Dock = DockStyle.Bottom;
            _tlpPie.Name = "_tlpPie";
            _tlpPie.Padding = new Padding(9, 4, 9, 4);
            _tlpPie.RowCount = 1;
            _tlpPie.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _tlpPie.Size = new Size(1080, 62);
            _tlpPie.TabIndex = 2;
            //
            // _lblResumen
            //
            _lblResumen.Appearance.Options.UseTextOptions = true;
            _lblResumen.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblResumen.AutoSizeMode = LabelAutoSizeMode.None;
            _lblResumen.Dock = DockStyle.Fill;
            _lblResumen.Name = "_lblResumen";
            _lblResumen.TabIndex = 0;
            _lblResumen.Text = "Elija el tipo y el periodo, y presione Consultar.";
            //
            // _btnReimprimir
            //
            _btnReimprimir.Dock = DockStyle.Fill;
            _btnReimprimir.Name = "_btnReimprimir";
            _btnReimprimir.TabIndex = 1;
            _btnReimprimir.Text = "Reimprimir comprobante";
            _btnReimprimir.ToolTip = "Vuelve a imprimir el comprobante del movimiento seleccionado, marcado como REIMPRESIÓN.";
            _btnReimprimir.Click += BtnReimprimir_Click;
            //
            // _btnCerrar
            //
            _btnCerrar.DialogResult = DialogResult.Cancel;
            _btnCerrar.Dock = DockStyle.Fill;
            _btnCerrar.Name = "_btnCerrar";
            _btnCerrar.TabIndex = 2;
            _btnCerrar.Text = "Cerrar";
            _btnCerrar.Click += BtnCerrar_Click;
            //
            // FrmReimprimirMovimientoCaja
            //
            CancelButton = _btnCerrar;
            ClientSize = new Size(1080, 600);
            Controls.Add(_grid);
            Controls.Add(_tlpPie);
            Controls.Add(_tlpCabecera);
            MinimumSize = new Size(900, 480);
            Name = "FrmReimprimirMovimientoCaja";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Reimprimir comprobante de movimiento de caja";
            Load += FrmReimprimirMovimientoCaja_Load;
            _tlpCabecera.ResumeLayout(false);
            _tlpCabecera.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_cmbTipo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_view).EndInit();
            _tlpPie.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
