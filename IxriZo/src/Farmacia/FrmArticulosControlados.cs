/*
 * Lets a user view and edit the controlled-medicine settings of pharmacy articles: a searchable
 * grid on one side and an edit panel on the other. On load, the classifications that are offered
 * are fetched first and then the article list. Focusing a grid row or picking an article in the
 * search dialog fills the panel. Saving validates the input, writes the settings, records an
 * initial-balance adjustment in the control ledger and reloads the grid. The selected article id
 * and the cached classification list are shared by these handlers. A width check rearranges the
 * two panels whenever the root container is resized.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;
using IxriZo.Reportes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Farmacia
{
    public sealed class FrmArticulosControlados : XtraForm
    {
        /// <summary>
        /// Single service instance used for every read and write on this form.
        /// </summary>
        private readonly RecetasService _svc = new RecetasService();
        private ArticuloControlado? _actual;
        /// <summary>
        /// Cache of the offered classifications. It feeds both the lookup and the rule labels. It
        /// stays empty until the load finishes, so until then no id can be matched and the rule
        /// labels stay blank.
        /// </summary>
        private List<ClasificacionControlado> _clasificaciones = new();
        /// <summary>
        /// Article that a save will write. It is set from the focused grid row or from the search
        /// dialog, and 0 means none chosen, which the save rejects.
        /// </summary>
        private int _idArticuloSeleccionado;

        // Ancho mínimo para dejar lista y panel de detalle LADO A LADO.
        // Es el mínimo legible de los dos paneles juntos; por debajo
        // (monitores chicos) la lista queda arriba y el detalle abajo.
        private const int AnchoParaLadoALado = 760;

        private IContainer? components;
        private TableLayoutPanel tlpRaiz;
        private TableLayoutPanel tlpLista;
        private FlowLayoutPanel flpBarra;
        private SimpleButton _btnNuevo;
        private SearchControl _search;
        private DevExpress.XtraGrid.GridControl _grid;
        private GridView _view;
        private GridColumn colClave;
        private GridColumn colArticulo;
        private GridColumn colClasificacion;
        private GridColumn colGrupo;
        private TableLayoutPanel tlpDetalle;
        private LabelControl lblTitulo;
        private LabelControl lblArticuloEtiqueta;
        private FlowLayoutPanel flpArticulo;
        private LabelControl _lblArticulo;
        private SimpleButton _btnBuscarArt;
        private LabelControl lblClasificacionEtiqueta;
        private LookUpEdit _cmbClasif;
        private LabelControl lblTipoRecetaEtiqueta;
        private LabelControl _lblTipoReceta;
        private LabelControl lblRegSanEtiqueta;
        private TextEdit _txtRegSan;
        private LabelControl lblClaveProdEtiqueta;
        private TextEdit _txtClaveProd;
        private LabelControl lblMaxUnidEtiqueta;
        private SpinEdit _spnMaxUnid;
        private LabelControl _lblTopeClasificacion;
        private CheckEdit _chkRequiere;
        private SimpleButton _btnGuardar;

        public FrmArticulosControlados()
        {
            // Must run before ConfigurarUi, which wires events and columns on controls created
            // here.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            GridViewHelper.ReforzarSeleccion(_view, CargarDetalleSeleccionado);

            // The dropdown list shows only the Nombre column, while the stored value is
            // IdClasificacion.
            _cmbClasif.Properties.Columns.Add(
                new LookUpColumnInfo("Nombre", "Clasificación"));

            _lblTipoReceta.Appearance.ForeColor = ColorSemantico.Malo;
            _lblTipoReceta.Appearance.Options.UseForeColor = true;
            _lblTipoReceta.Text = " ";
            _lblTopeClasificacion.Text = " ";

            // Lado a lado en ventana ancha; APILADO cuando el ancho
            // mínimo de las dos columnas no cabe.
            tlpRaiz.SizeChanged += TlpRaiz_SizeChanged;
            // Applied once at startup so the initial width decides the mode before any resize
            // happens.
            AcomodarRaiz();
        }

        private void TlpRaiz_SizeChanged(object? sender, EventArgs e)
        {
            AcomodarRaiz();
        }

        private void AcomodarRaiz()
        {
            var apilar = tlpRaiz.Width < AnchoParaLadoALado;
            // The current mode is read from ColumnCount, where 1 means stacked, so repeated
            // SizeChanged events return early unless the 760 threshold is crossed. For example, at
            // width 700 apilar is true, and if the root already has one column nothing is redone.
            if (apilar == (tlpRaiz.ColumnCount == 1))
                return; // ya está en el modo correcto: nada que rehacer

            // Se suspenden el contenedor raíz y el detalle: el layout
            // se recalcula una única vez al finalizar el reordenamiento.
            tlpRaiz.SuspendLayout();
            tlpDetalle.SuspendLayout();
            // This is the last row of the detail table, the Percent filler row after the ten
            // AutoSize rows. It is switched to AutoSize when stacked so the detail shrinks to its
            // content, and back to Percent 100 when side by side so it absorbs extra height.
            var filaDetalle = tlpDetalle.RowStyles[tlpDetalle.RowStyles.Count - 1];
            if (apilar)
            {
                // Modo estrecho: la lista OCUPA ARRIBA todo el alto
                // disponible y el detalle queda ABAJO con su alto natural.
                filaDetalle.SizeType = SizeType.AutoSize;
                tlpDetalle.Dock = DockStyle.Top;
                tlpDetalle.AutoSize = true;
                tlpDetalle.AutoSizeMode = AutoSizeMode.GrowAndShrink;

                // Row 1 is created before the detail is moved into it, and the detail leaves
                // column 1 before the column count drops to one.
                tlpRaiz.RowCount = 2;
                tlpRaiz.SetCellPosition(tlpDetalle, new TableLayoutPanelCellPosition(0, 1));
                tlpRaiz.ColumnCount = 1;
                tlpRaiz.ColumnStyles.Clear();
                tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                tlpRaiz.RowStyles.Clear();
                // The list row takes all remaining height, and the detail row below it takes only
                // what its content needs.
                tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            else
            {
                filaDetalle.SizeType = SizeType.Percent;
                filaDetalle.Height = 100f;
                tlpDetalle.AutoSize = false;
                tlpDetalle.Dock = DockStyle.Fill;

                tlpRaiz.ColumnCount = 2;
                tlpRaiz.SetCellPosition(tlpDetalle, new TableLayoutPanelCellPosition(1, 0));
                tlpRaiz.RowCount = 1;
                tlpRaiz.ColumnStyles.Clear();
                tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
                tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
                tlpRaiz.RowStyles.Clear();
                tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            }
            // Detail first, then root, so the root lays out against the detail's final size.
            tlpDetalle.ResumeLayout(true);
            tlpRaiz.ResumeLayout(true);
        }

        /// <summary>
        /// Errors are handled inside CargarDatosAsync, so this async void handler has no try of its
        /// own.
        /// </summary>
        private async void FrmArticulosControlados_Load(object? sender, EventArgs e)
            => await CargarDatosAsync();

        private async void Search_EditValueChanged(object? sender, EventArgs e)
        {
            try
            {
                // Every text change queries with the trimmed text and replaces the grid source. A
                // failure is only logged, and the grid keeps its previous rows.
                _grid.DataSource = await _svc.ObtenerArticulosControladosAsync(_search.Text.Trim());
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmArticulosControlados] buscar: " + ex.Message);
            }
        }

        private void View_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e)
            => CargarDetalleSeleccionado();

        private void View_CustomDrawCell(object? sender, RowCellCustomDrawEventArgs e)
        {
            if (_view.GetRow(e.RowHandle) is not ArticuloControlado fila) return;
            // The group is trimmed and upper-cased, so " psicotropico_iii " matches
            // PSICOTROPICO_III and gets Alerta. A null or unknown group returns early with the
            // default cell look.
            Color? color = (fila.GrupoClasificacion ?? string.Empty).Trim().ToUpperInvariant() switch
            {
                "ESTUPEFACIENTE" or "PSICOTROPICO_I" or "PSICOTROPICO_II" => ColorSemantico.Malo,
                "PSICOTROPICO_III" => ColorSemantico.Alerta,
                "PSICOTROPICO_IV" => ColorSemantico.Neutro,
                _ => null
            };
            if (color is null) return;
            var (fondo, letra) = ColorSemantico.Suave(color.Value);
            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = letra;
        }

        private async Task CargarDatosAsync()
        {
            try
            {
                // Classifications are loaded before the grid, so the lookup can resolve ids when
                // rows get focus. Both loads share one try, so a failure here skips the grid load.
                _clasificaciones = await _svc.ObtenerClasificacionesAsync(soloQueSeOfrecen: true);
                _cmbClasif.Properties.DataSource = _clasificaciones;
                _grid.DataSource = await _svc.ObtenerArticulosControladosAsync();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al cargar datos:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CargarDetalleSeleccionado()
        {
            // Negative handles, which are not data rows, and rows of another type leave the panel
            // unchanged.
            if (_view.FocusedRowHandle < 0) return;
            _actual = _view.GetRow(_view.FocusedRowHandle) as ArticuloControlado;
            if (_actual is null) return;

            _idArticuloSeleccionado = _actual.IdArticulo;
            _lblArticulo.Text = $"[{_actual.ClaveArticulo}] {_actual.NombreArticulo}";
            _cmbClasif.EditValue = _actual.IdClasificacion;
            _txtRegSan.Text = _actual.RegistroSanitario;
            _txtClaveProd.Text = _actual.ClaveProducto;
            // A null limit shows as 0, which the tope label explains as taking the
            // classification's limit.
            _spnMaxUnid.Value = _actual.MaxUnidadesReceta ?? 0;
            _chkRequiere.Checked = _actual.RequiereReceta;
            MostrarReglaDeLaClasificacion();
        }

        private void CmbClasif_Changed(object? sender, EventArgs e) => MostrarReglaDeLaClasificacion();

        private void MostrarReglaDeLaClasificacion()
        {
            // EditValue must be a boxed int to match. Null, as after BtnNuevo, or an id missing
            // from the cache clears both labels.
            var cl = _cmbClasif.EditValue is int id
                ? _clasificaciones.Find(x => x.IdClasificacion == id)
                : null;
            if (cl == null)
            {
                _lblTipoReceta.Text = string.Empty;
                _lblTopeClasificacion.Text = string.Empty;
                return;
            }
            // Preference order: the readable prescription type name, then the raw
            // RequiereTipoReceta value, then a fixed note.
            _lblTipoReceta.Text = !string.IsNullOrWhiteSpace(cl.NombreTipoRecetaRequerida)
                ? cl.NombreTipoRecetaRequerida
                : (!string.IsNullOrWhiteSpace(cl.RequiereTipoReceta)
                    ? cl.RequiereTipoReceta : "(su clasificación no exige un tipo de receta)");
            // A classification limit of 10 gives "…: 10 por receta.". A null or 0 limit gives the
            // no-limit message.
            _lblTopeClasificacion.Text = (cl.MaxUnidadesPorReceta.HasValue && cl.MaxUnidadesPorReceta.Value > 0)
                ? $"En 0 toma el de su clasificación: {cl.MaxUnidadesPorReceta} por receta."
                : "En 0 no tiene tope: su clasificación tampoco lo tiene.";
        }

        /// <summary>
        /// Clears the panel for a new entry. The requires-prescription box defaults to checked.
        /// Saving stays blocked until an article is picked with the search button.
        /// </summary>
        private void BtnNuevo_Click(object? sender, EventArgs e)
        {
            _actual = null;
            _idArticuloSeleccionado = 0;
            _lblArticulo.Text = "(Seleccione un artículo)";
            _cmbClasif.EditValue = null;
            _txtRegSan.Text = _txtClaveProd.Text = string.Empty;
            _spnMaxUnid.Value = 0;
            _chkRequiere.Checked = true;
            MostrarReglaDeLaClasificacion();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+B anywhere in the form opens the article search. Returning true stops further
            // handling of the key.
            if (keyData == (Keys.Control | Keys.B))
            {
                BtnBuscarArticulo_Click(this, EventArgs.Empty);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private async void BtnBuscarArticulo_Click(object? sender, EventArgs e)
        {
            using var dlg = new FrmBuscarArticuloFarmacia();
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            // The id and label are set before the lookup, so if the lookup fails the chosen
            // article stays selected with the previous field values.
            _idArticuloSeleccionado = dlg.IdArticuloSeleccionado;
            _lblArticulo.Text = $"[{dlg.ClaveArticulo}] {dlg.NombreArticulo}";

            ArticuloControlado? existente;
            try
            {
                existente = await _svc.ObtenerControlPorArticuloAsync(_idArticuloSeleccionado);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al cargar datos:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // When the article has no saved configuration, the edit fields are left as they were.
            if (existente != null)
            {
                _actual = existente;
                _cmbClasif.EditValue = existente.IdClasificacion;
                _txtRegSan.Text = existente.RegistroSanitario;
                _txtClaveProd.Text = existente.ClaveProducto;
                _spnMaxUnid.Value = existente.MaxUnidadesReceta ?? 0;
                _chkRequiere.Checked = existente.RequiereReceta;
                MostrarReglaDeLaClasificacion();
            }
        }

        private async void BtnGuardar_Click(object? sender, EventArgs e)
        {
            if (_idArticuloSeleccionado <= 0)
            {
                XtraMessageBox.Show("Seleccione un artículo primero.",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The cast relies on the lookup's ValueMember being the int IdClasificacion.
            if (_cmbClasif.EditValue == null || (int)_cmbClasif.EditValue <= 0)
            {
                XtraMessageBox.Show("Seleccione una clasificación COFEPRIS.",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                var ac = new ArticuloControlado
                {
                    IdArticulo = _idArticuloSeleccionado,
                    IdClasificacion = (int)_cmbClasif.EditValue,
                    RegistroSanitario = _txtRegSan.Text.Trim(),
                    ClaveProducto = _txtClaveProd.Text.Trim(),
                    MaxUnidadesReceta = (int)_spnMaxUnid.Value == 0 ? null : (int)_spnMaxUnid.Value,
                    RequiereReceta = _chkRequiere.Checked,
                };

                // Settings are saved first. The ledger call then runs on a worker thread with the
                // current user name, or an empty string when there is none. If it throws, the
                // settings are already saved but the save error is still shown.
                await _svc.GuardarArticuloControladoAsync(ac);
                // Registra el ajuste de saldo inicial del artículo en el libro de control.
                await Task.Run(() => LibroControlCofepris.RegistrarAjusteSaldoInicial(
                    ac.IdArticulo, Program.UsuarioActual?.Usuario ?? string.Empty));
                XtraMessageBox.Show("Configuración guardada correctamente.",
                    "Guardado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloads the grid so the new or changed row and its group colouring appear.
                _grid.DataSource = await _svc.ObtenerArticulosControladosAsync();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al guardar:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components is only disposed when it is not null. The base class then disposes the
            // child controls.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls in the side-by-side layout: two 50% columns, with the list and the
        /// detail in row 0. The detail table has ten AutoSize rows plus a final Percent filler row,
        /// which AcomodarRaiz relies on. The max-units spinner accepts whole numbers up to 9999,
        /// and the two text boxes accept at most 50 characters.
        /// </summary>
        private void InitializeComponent()
        {
            tlpRaiz = new TableLayoutPanel();
            tlpLista = new TableLayoutPanel();
            flpBarra = new FlowLayoutPanel();
            _btnNuevo = new SimpleButton();
            _search = new SearchControl();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new GridView();
            colClave = new GridColumn();
            colArticulo = new GridColumn();
            colClasificacion = new GridColumn();
            colGrupo = new GridColumn();
            tlpDetalle = new TableLayoutPanel();
            lblTitulo = new LabelControl();
            lblArticuloEtiqueta = new LabelControl();
            flpArticulo = new FlowLayoutPanel();
            _lblArticulo = new LabelControl();
            _btnBuscarArt = new SimpleButton();
            lblClasificacionEtiqueta = new LabelControl();
            _cmbClasif = new LookUpEdit();
            lblTipoRecetaEtiqueta = new LabelControl();
            _lblTipoReceta = new LabelControl();
            lblRegSanEtiqueta = new LabelControl();
            _txtRegSan = new TextEdit();
            lblClaveProdEtiqueta = new LabelControl();
            _txtClaveProd = new TextEdit();
            lblMaxUnidEtiqueta = new LabelControl();
            _spnMaxUnid = new SpinEdit();
            _lblTopeClasificacion = new LabelControl();
            _chkRequiere = new CheckEdit();
            _btnGuardar = new SimpleButton();
            tlpRaiz.SuspendLayout();
            tlpLista.SuspendLayout();
            flpBarra.SuspendLayout();
            ((ISupportInitialize)_search.Properties).BeginInit();
            ((ISupportInitialize)_grid).BeginInit();
            ((ISupportInitialize)_view).BeginInit();
            tlpDetalle.SuspendLayout();
            flpArticulo.SuspendLayout();
            ((ISupportInitialize)_cmbClasif.Properties).BeginInit();
            ((ISupportInitialize)_txtRegSan.Properties).BeginInit();
            ((ISupportInitialize)_txtClaveProd.Properties).BeginInit();
            ((ISupportInitialize)_spnMaxUnid.Properties).BeginInit();
            ((ISupportInitialize)_chkRequiere.Properties).BeginInit();
            SuspendLayout();

            // tlpRaiz
            tlpRaiz.ColumnCount = 2;
            tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tlpRaiz.Controls.Add(tlpLista, 0, 0);
            tlpRaiz.Controls.Add(tlpDetalle, 1, 0);
            tlpRaiz.Dock = DockStyle.Fill;
            tlpRaiz.Location = new Point(0, 0);
            tlpRaiz.Name = "tlpRaiz";
            tlpRaiz.RowCount = 1;
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpRaiz.Size = new Size(1000, 600);
            tlpRaiz.TabIndex = 0;

            // tlpLista
            tlpLista.ColumnCount = 1;
            tlpLista.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpLista.Controls.Add(flpBarra, 0, 0);
            tlpLista.Controls.Add(_grid, 0, 1);
            tlpLista.Dock = DockStyle.Fill;
            tlpLista.Location = new Point(3, 3);
            tlpLista.Name = "tlpLista";
            tlpLista.RowCount = 2;
            tlpLista.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpLista.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpLista.Size = new Size(494, 594);
            tlpLista.TabIndex = 0;

            // flpBarra
            flpBarra.AutoSize = true;
            flpBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpBarra.Controls.Add(_btnNuevo);
            flpBarra.Controls.Add(_search);
            flpBarra.Dock = DockStyle.Fill;
            flpBarra.Location = new Point(3, 3);
            flpBarra.Name = "flpBarra";
            flpBarra.Size = new Size(488, 36);
            flpBarra.TabIndex = 0;

            // _btnNuevo
            _btnNuevo.Location = new Point(3, 3);
            _btnNuevo.Name = "_btnNuevo";
            _btnNuevo.Size = new Size(140, 30);
            _btnNuevo.TabIndex = 0;
            _btnNuevo.Text = "Agregar artículo";
            _btnNuevo.Click += BtnNuevo_Click;

            // _search
            _search.Location = new Point(149, 6);
            _search.Margin = new Padding(3, 6, 3, 3);
            _search.Name = "_search";
            _search.Properties.NullValuePrompt = "Buscar artículo...";
            _search.Size = new Size(240, 24);
            _search.TabIndex = 1;
            _search.EditValueChanged += Search_EditValueChanged;

            // _grid
            _grid.Dock = DockStyle.Fill;
            _grid.Location = new Point(3, 45);
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.Size = new Size(488, 546);
            _grid.TabIndex = 1;
            _grid.ViewCollection.AddRange(new BaseView[] { _view });

            // _view
            _view.Columns.AddRange(new GridColumn[] { colClave, colArticulo, colClasificacion, colGrupo });
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ColumnAutoWidth = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.FocusedRowChanged += View_FocusedRowChanged;
            _view.CustomDrawCell += View_CustomDrawCell;

            // colClave
            colClave.Caption = "Clave";
            colClave.FieldName = "ClaveArticulo";
            colClave.Name = "colClave";
            colClave.Visible = true;
            colClave.VisibleIndex = 0;
            colClave.Width = 90;

            // colArticulo
            colArticulo.Caption = "Artículo";
            colArticulo.FieldName = "NombreArticulo";
            colArticulo.Name = "colArticulo";
            colArticulo.Visible = true;
            colArticulo.VisibleIndex = 1;
            colArticulo.Width = 200;

            // colClasificacion
            colClasificacion.Caption = "Clasificación";
            colClasificacion.FieldName = "NombreClasificacion";
            colClasificacion.Name = "colClasificacion";
            colClasificacion.Visible = true;
            colClasificacion.VisibleIndex = 2;
            colClasificacion.Width = 170;

            // colGrupo
            colGrupo.Caption = "Grupo";
            colGrupo.FieldName = "GrupoClasificacion";
            colGrupo.Name = "colGrupo";
            colGrupo.Visible = true;
            colGrupo.VisibleIndex = 3;
            colGrupo.Width = 130;

            // tlpDetalle
            tlpDetalle.AutoScroll = true;
            tlpDetalle.ColumnCount = 2;
            tlpDetalle.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
            tlpDetalle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpDetalle.Controls.Add(lblTitulo, 0, 0);
            tlpDetalle.Controls.Add(lblArticuloEtiqueta, 0, 1);
            tlpDetalle.Controls.Add(flpArticulo, 1, 1);
            tlpDetalle.Controls.Add(lblClasificacionEtiqueta, 0, 2);
            tlpDetalle.Controls.Add(_cmbClasif, 1, 2);
            tlpDetalle.Controls.Add(lblTipoRecetaEtiqueta, 0, 3);
            tlpDetalle.Controls.Add(_lblTipoReceta, 1, 3);
            tlpDetalle.Controls.Add(lblRegSanEtiqueta, 0, 4);
            tlpDetalle.Controls.Add(_txtRegSan, 1, 4);
            tlpDetalle.Controls.Add(lblClaveProdEtiqueta, 0, 5);
            tlpDetalle.Controls.Add(_txtClaveProd, 1, 5);
            tlpDetalle.Controls.Add(lblMaxUnidEtiqueta, 0, 6);
            tlpDetalle.Controls.Add(_spnMaxUnid, 1, 6);
            tlpDetalle.Controls.Add(_lblTopeClasificacion, 1, 7);
            tlpDetalle.Controls.Add(_chkRequiere, 1, 8);
            tlpDetalle.Controls.Add(_btnGuardar, 1, 9);
            tlpDetalle.Dock = DockStyle.Fill;
            tlpDetalle.Location = new Point(503, 3);
            tlpDetalle.Name = "tlpDetalle";
            tlpDetalle.Padding = new Padding(8);
            tlpDetalle.RowCount = 11;
            for (int fila = 0; fila < 10; fila++)
                tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDetalle.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpDetalle.SetColumnSpan(lblTitulo, 2);
            tlpDetalle.Size = new Size(494, 594);
            tlpDetalle.TabIndex = 1;

            // lblTitulo
            lblTitulo.Appearance.FontSizeDelta = 1;
            lblTitulo.Appearance.FontStyleDelta = FontStyle.Bold;
            lblTitulo.Appearance.Options.UseFont = true;
            lblTitulo.Margin = new Padding(3, 3, 3, 12);
            lblTitulo.Name = "lblTitulo";
            lblTitulo.TabIndex = 0;
            lblTitulo.Text = "CONFIGURACIÓN DEL ARTÍCULO";

            // lblArticuloEtiqueta
            lblArticuloEtiqueta.Anchor = AnchorStyles.Left;
            lblArticuloEtiqueta.Name = "lblArticuloEtiqueta";
            lblArticuloEtiqueta.TabIndex = 1;
            lblArticuloEtiqueta.Text = "Artículo (*):";

            // flpArticulo
            flpArticulo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            flpArticulo.AutoSize = true;
            flpArticulo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpArticulo.Controls.Add(_lblArticulo);
            flpArticulo.Controls.Add(_btnBuscarArt);
            flpArticulo.Name = "flpArticulo";
            flpArticulo.Size = new Size(290, 36);
            flpArticulo.TabIndex = 2;

            // _lblArticulo
            _lblArticulo.Appearance.FontStyleDelta = FontStyle.Bold;
            _lblArticulo.Appearance.Options.UseFont = true;
            _lblArticulo.Margin = new Padding(3, 9, 8, 3);
            _lblArticulo.Name = "_lblArticulo";
            _lblArticulo.TabIndex = 0;
            _lblArticulo.Text = "(Seleccione un artículo)";

            // _btnBuscarArt
            _btnBuscarArt.Name = "_btnBuscarArt";
            _btnBuscarArt.Size = new Size(120, 28);
            _btnBuscarArt.TabIndex = 1;
            _btnBuscarArt.Text = "Buscar (Ctrl+B)";
            _btnBuscarArt.Click += BtnBuscarArticulo_Click;

            // lblClasificacionEtiqueta
            lblClasificacionEtiqueta.Anchor = AnchorStyles.Left;
            lblClasificacionEtiqueta.Name = "lblClasificacionEtiqueta";
            lblClasificacionEtiqueta.TabIndex = 3;
            lblClasificacionEtiqueta.Text = "Clasificación (*):";

            // _cmbClasif
            _cmbClasif.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _cmbClasif.Name = "_cmbClasif";
            _cmbClasif.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _cmbClasif.Properties.DisplayMember = "Nombre";
            _cmbClasif.Properties.NullText = "-- Seleccione --";
            _cmbClasif.Properties.ValueMember = "IdClasificacion";
            _cmbClasif.Size = new Size(280, 20);
            _cmbClasif.TabIndex = 4;
            _cmbClasif.EditValueChanged += CmbClasif_Changed;

            // lblTipoRecetaEtiqueta
            lblTipoRecetaEtiqueta.Anchor = AnchorStyles.Left;
            lblTipoRecetaEtiqueta.Name = "lblTipoRecetaEtiqueta";
            lblTipoRecetaEtiqueta.TabIndex = 5;
            lblTipoRecetaEtiqueta.Text = "Tipo de receta requerida:";

            // _lblTipoReceta
            _lblTipoReceta.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _lblTipoReceta.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblTipoReceta.Name = "_lblTipoReceta";
            _lblTipoReceta.Size = new Size(280, 13);
            _lblTipoReceta.TabIndex = 6;

            // lblRegSanEtiqueta
            lblRegSanEtiqueta.Anchor = AnchorStyles.Left;
            lblRegSanEtiqueta.Name = "lblRegSanEtiqueta";
            lblRegSanEtiqueta.TabIndex = 7;
            lblRegSanEtiqueta.Text = "Registro Sanitario:";

            // _txtRegSan
            _txtRegSan.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _txtRegSan.Name = "_txtRegSan";
            _txtRegSan.Properties.MaxLength = 50;
            _txtRegSan.Size = new Size(280, 20);
            _txtRegSan.TabIndex = 8;

            // lblClaveProdEtiqueta
            lblClaveProdEtiqueta.Anchor = AnchorStyles.Left;
            lblClaveProdEtiqueta.Name = "lblClaveProdEtiqueta";
            lblClaveProdEtiqueta.TabIndex = 9;
            lblClaveProdEtiqueta.Text = "Clave COFEPRIS:";

            // _txtClaveProd
            _txtClaveProd.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _txtClaveProd.Name = "_txtClaveProd";
            _txtClaveProd.Properties.MaxLength = 50;
            _txtClaveProd.Size = new Size(280, 20);
            _txtClaveProd.TabIndex = 10;

            // lblMaxUnidEtiqueta
            lblMaxUnidEtiqueta.Anchor = AnchorStyles.Left;
            lblMaxUnidEtiqueta.Name = "lblMaxUnidEtiqueta";
            lblMaxUnidEtiqueta.TabIndex = 11;
            lblMaxUnidEtiqueta.Text = "Máx. unidades por receta:";

            // _spnMaxUnid
            _spnMaxUnid.Anchor = AnchorStyles.Left;
            _spnMaxUnid.EditValue = 0m;
            _spnMaxUnid.Name = "_spnMaxUnid";
            _spnMaxUnid.Properties.IsFloatValue = false;
            _spnMaxUnid.Properties.MaxValue = 9999m;
            _spnMaxUnid.Size = new Size(100, 20);
            _spnMaxUnid.TabIndex = 12;
            _spnMaxUnid.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });

            // _lblTopeClasificacion
            _lblTopeClasificacion.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _lblTopeClasificacion.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblTopeClasificacion.Name = "_lblTopeClasificacion";
            _lblTopeClasificacion.Size = new Size(280, 13);
            _lblTopeClasificacion.TabIndex = 13;

            // _chkRequiere
            _chkRequiere.Anchor = AnchorStyles.Left;
            _chkRequiere.EditValue = true;
            _chkRequiere.Name = "_chkRequiere";
            _chkRequiere.Properties.Caption = "Requiere receta obligatoriamente";
            _chkRequiere.Size = new Size(260, 20);
            _chkRequiere.TabIndex = 14;

            // _btnGuardar
            _btnGuardar.Anchor = AnchorStyles.Left;
            _btnGuardar.Margin = new Padding(3, 12, 3, 3);
            _btnGuardar.Name = "_btnGuardar";
            _btnGuardar.Size = new Size(180, 30);
            _btnGuardar.TabIndex = 15;
            _btnGuardar.Text = "Guardar configuración";
            _btnGuardar.Click += BtnGuardar_Click;

            // FrmArticulosControlados
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1000, 600);
            Controls.Add(tlpRaiz);
            Name = "FrmArticulosControlados";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Configuración de Medicamentos Controlados";
            WindowState = FormWindowState.Maximized;
            Load += FrmArticulosControlados_Load;

            tlpRaiz.ResumeLayout(false);
            tlpLista.ResumeLayout(false);
            tlpLista.PerformLayout();
            flpBarra.ResumeLayout(false);
            ((ISupportInitialize)_search.Properties).EndInit();
            ((ISupportInitialize)_grid).EndInit();
            ((ISupportInitialize)_view).EndInit();
            tlpDetalle.ResumeLayout(false);
            tlpDetalle.PerformLayout();
            flpArticulo.ResumeLayout(false);
            flpArticulo.PerformLayout();
            ((ISupportInitialize)_cmbClasif.Properties).EndInit();
            ((ISupportInitialize)_txtRegSan.Properties).EndInit();
            ((ISupportInitialize)_txtClaveProd.Properties).EndInit();
            ((ISupportInitialize)_spnMaxUnid.Properties).EndInit();
            ((ISupportInitialize)_chkRequiere.Properties).EndInit();
            ResumeLayout(false);
        }
    }
}
