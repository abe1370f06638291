/*
 * A modal dialog for picking one serial number from a list supplied by the caller. Typing in the
 * search box filters the list by serial number or supplier name, then rebinds the grid and updates
 * the count label. The Seleccionar button, a double-click on the grid and the callback passed to
 * BuscadorKeyboardHelper all run BtnAceptar_Click. It stores the focused row's id and serial
 * number and closes with OK. Cancel closes with Cancel and leaves both results empty.
 */
using System;
using System.ComponentModel;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using System.Collections.Generic;
using IxriZo.Helpers;
using System.Windows.Forms;
using DevExpress.XtraGrid.Views.Base;

namespace IxriZo.Trazabilidad
{
    public sealed class FrmSeleccionarSerie : XtraForm
    {
        private IContainer components = null;
        private TextEdit _txtBuscar;
        private GridControl _grid;
        private GridView _gridView;
        private LabelControl _lblTotal;
        private SimpleButton _btnAceptar;
        private SimpleButton _btnCancelar;
        private LabelControl lblBuscar;
        private List<NumeroSerie>   _series;
        private BuscadorKeyboardHelper? _keyboardHelper;

        /// <summary>
        /// These keep 0 and "" unless BtnAceptar_Click succeeds, so callers should read them only
        /// after an OK result.
        /// </summary>
        public int    IdSerieSeleccionado { get; private set; }
        public string SerieSeleccionada   { get; private set; } = "";

        public FrmSeleccionarSerie(List<NumeroSerie> seriesDisponibles)
        {
            InitializeComponent();
            _series = seriesDisponibles;
            AddCol("NumeroSerieVal",   "N° Serie",       200);
            AddCol("FechaEntrada",     "Fecha Entrada",   100);
            AddCol("NombreProveedor",  "Proveedor",       180);
            _lblTotal.Text = $"{_series.Count} serie(s) disponible(s)";

            // Matching ignores case because both sides are lowered. An empty trimmed text rebinds
            // the full list, while a search for "ab" keeps a serial such as "XAB-12".
            _txtBuscar.EditValueChanged += (_, _) =>
            {
                var txt = _txtBuscar.Text.Trim().ToLower();
                var filtrado = string.IsNullOrEmpty(txt)
                    ? _series
                    : _series.FindAll(s => s.NumeroSerieVal.ToLower().Contains(txt)
                                        || s.NombreProveedor.ToLower().Contains(txt));
                CargarGrid(filtrado);
            };

            _btnCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            _gridView.DoubleClick += (_, _) => BtnAceptar_Click(null!, EventArgs.Empty);
            _keyboardHelper = new BuscadorKeyboardHelper(_txtBuscar, _gridView, () => BtnAceptar_Click(null!, EventArgs.Empty), () => { DialogResult = DialogResult.Cancel; Close(); });
            // With no focused data row (negative handle), the label shows the bound list's count,
            // or 0 if the data source is not an ICollection.
            _gridView.FocusedRowChanged += (_, _) =>
                _lblTotal.Text = _gridView.FocusedRowHandle >= 0
                    ? "↑↓ Navegar  |  Enter Seleccionar  |  Esc Volver a buscar"
                    : $"{(_grid.DataSource as System.Collections.ICollection)?.Count ?? 0} serie(s) disponible(s)";
            Shown += (_, _) => _keyboardHelper.PonerFocoEnBusqueda();
            CargarGrid(_series);
        }

        private void CargarGrid(List<NumeroSerie> lista)
        {
            _grid.DataSource = lista;
            _lblTotal.Text   = $"{lista.Count} serie(s) disponible(s)";
        }

        private void BtnAceptar_Click(object? s, EventArgs e)
        {
            // A negative handle means no data row is focused, for example after a filter that
            // matches nothing, so the dialog stays open.
            var fh = _gridView.FocusedRowHandle;
            if (fh < 0) { XtraMessageBox.Show("Seleccione una serie.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The cast holds because CargarGrid only binds List<NumeroSerie>.
            var serie          = (NumeroSerie)_gridView.GetRow(fh);
            SerieSeleccionada  = serie.NumeroSerieVal;
            IdSerieSeleccionado = serie.IdSerie;
            DialogResult       = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _txtBuscar = new DevExpress.XtraEditors.TextEdit();
            _grid = new DevExpress.XtraGrid.GridControl();
            _gridView = new DevExpress.XtraGrid.Views.Grid.GridView();
            _lblTotal = new DevExpress.XtraEditors.LabelControl();
            _btnAceptar = new DevExpress.XtraEditors.SimpleButton();
            _btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            Text = "Seleccionar Número de Serie";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Size = new System.Drawing.Size(560, 440);
            lblBuscar = new DevExpress.XtraEditors.LabelControl();
            lblBuscar.Text = "Buscar serie:"; lblBuscar.Location = new System.Drawing.Point(12, 14);
            _txtBuscar.Location = new System.Drawing.Point(110, 11); _txtBuscar.Size = new System.Drawing.Size(300, 22);
            _grid.Location = new System.Drawing.Point(12, 42); _grid.Size = new System.Drawing.Size(520, 320);
            _grid.MainView = _gridView; _gridView.OptionsView.ShowGroupPanel = false;
            _gridView.OptionsBehavior.Editable = false; _gridView.FocusRectStyle = DrawFocusRectStyle.CellFocus;
            _lblTotal.Location = new System.Drawing.Point(12, 370); _lblTotal.ForeColor = System.Drawing.Color.Navy;
            _btnAceptar.Text = "Seleccionar"; _btnAceptar.Location = new System.Drawing.Point(330, 366);
            _btnAceptar.Size = new System.Drawing.Size(100, 28);
            _btnAceptar.Appearance.BackColor = System.Drawing.Color.FromArgb(0, 120, 215);
            _btnAceptar.Appearance.ForeColor = System.Drawing.Color.White;
            _btnCancelar.Text = "Cancelar"; _btnCancelar.Location = new System.Drawing.Point(440, 366);
            _btnCancelar.Size = new System.Drawing.Size(80, 28);
            Controls.AddRange(new System.Windows.Forms.Control[] { lblBuscar, _txtBuscar, _grid, _lblTotal, _btnAceptar, _btnCancelar });
            _btnAceptar.Click += BtnAceptar_Click;
        }

        private void AddCol(string fn, string cap, int w)
        {
            // Using the current column count as VisibleIndex shows columns in call order: serial
            // 0, date 1, supplier 2.
            _gridView.Columns.Add(new GridColumn
            {
                FieldName = fn, Caption = cap, Width = w,
                VisibleIndex = _gridView.Columns.Count
            });
        }
    }
}
