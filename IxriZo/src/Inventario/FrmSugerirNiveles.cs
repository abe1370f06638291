/*
 * Builds an editable grid of proposed minimum and maximum stock levels per article for one store
 * or for all stores, and saves only the rows the user leaves marked. Load fills the store combo.
 * The suggest button reads the article table from NivelesService, turns each row into an
 * ArticuloNivelInput and sends the list to IANivelesService. The returned suggestions are merged
 * by article id into _dt, the grid's data source. Apply sends the marked rows that have both
 * suggested values to NivelesService.Aplicar and reports either the saved count or the error.
 */
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Diagnostico;

namespace IxriZo.Inventario;

/// <summary>Niveles óptimos (IA): con la venta de los últimos 90 días se proponen el mínimo y el
/// máximo de cada artículo. La propuesta es editable y sólo se guarda lo que el usuario marca
/// en «Aplicar»; sin IA configurada la propuesta sale de la fórmula local.</summary>
internal sealed class FrmSugerirNiveles : XtraForm
{
    /// <summary>
    /// Shared by the window caption and the captions of the message boxes in Aplicar.
    /// </summary>
    private const string Titulo = "Niveles óptimos (IA)";

    private readonly ComboBoxEdit _cboTienda = new();
    private readonly SimpleButton _btnSugerir = new();
    private readonly GridControl _grid = new();
    private readonly GridView _view = new();
    private readonly LabelControl _lblAviso = new();
    /// <summary>
    /// Backs the grid; its rows exist only in memory until Aplicar sends the marked ones to
    /// NivelesService.
    /// </summary>
    private readonly DataTable _dt = new();
    /// <summary>
    /// Position i here matches combo item i + 1, because item 0 is "(Todas)".
    /// </summary>
    private List<(int Id, string Nombre)> _tiendas = new();

    public FrmSugerirNiveles()
    {
        Text = Titulo;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(980, 560);

        // The column order here is the order of the values passed positionally to _dt.Rows.Add in
        // SugerirAsync, so any column change must be made in both places.
        _dt.Columns.Add("Aplicar", typeof(bool));
        _dt.Columns.Add("IdArticulo", typeof(int));
        _dt.Columns.Add("Clave", typeof(string));
        _dt.Columns.Add("Nombre", typeof(string));
        _dt.Columns.Add("Existencia", typeof(decimal));
        _dt.Columns.Add("MinActual", typeof(decimal));
        _dt.Columns.Add("MaxActual", typeof(decimal));
        _dt.Columns.Add("MinSugerido", typeof(decimal));
        _dt.Columns.Add("MaxSugerido", typeof(decimal));
        _dt.Columns.Add("Justificacion", typeof(string));

        var lblTienda = new LabelControl { Text = "Tienda:", Location = new Point(12, 15) };
        _cboTienda.Location = new Point(70, 12);
        _cboTienda.Width = 240;
        // With text editing disabled, the user can only pick listed items, so SelectedIndex points
        // either at "(Todas)" or at a store in _tiendas.
        _cboTienda.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        _btnSugerir.Text = "Sugerir niveles";
        _btnSugerir.Location = new Point(320, 10);
        _btnSugerir.Width = 120;
        _lblAviso.Location = new Point(452, 15);
        _lblAviso.AutoSizeMode = LabelAutoSizeMode.None;
        _lblAviso.Width = 516;

        _grid.Location = new Point(12, 44);
        _grid.Size = new Size(956, 466);
        _grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _grid.MainView = _view;
        _view.GridControl = _grid;
        _view.OptionsView.ShowGroupPanel = false;
        // DataSource is set before PopulateColumns so the view creates one column per _dt column;
        // the Columns["..."] lookups below rely on those names.
        _grid.DataSource = _dt;
        _view.PopulateColumns();
        _view.Columns["IdArticulo"].Visible = false;
        // With IdArticulo hidden and these locked, only Aplicar, MinSugerido and MaxSugerido stay
        // editable, so the user can untick rows or adjust the proposal before applying.
        foreach (var col in new[] { "Clave", "Nombre", "Existencia", "MinActual", "MaxActual", "Justificacion" })
            _view.Columns[col].OptionsColumn.AllowEdit = false;
        _view.Columns["MinActual"].Caption = "Mínimo actual";
        _view.Columns["MaxActual"].Caption = "Máximo actual";
        _view.Columns["MinSugerido"].Caption = "Mínimo sugerido";
        _view.Columns["MaxSugerido"].Caption = "Máximo sugerido";
        _view.Columns["Justificacion"].Caption = "Por qué";

        var btnAplicar = new SimpleButton { Text = "Aplicar marcados", Location = new Point(752, 520), Width = 130, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        var btnCerrar = new SimpleButton { Text = "Cerrar", Location = new Point(888, 520), Width = 80, Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };

        // SugerirAsync catches its own exceptions, so awaiting it in this async handler does not
        // let errors escape the event.
        _btnSugerir.Click += async (_, _) => await SugerirAsync();
        btnAplicar.Click += (_, _) => Aplicar();

        Controls.AddRange(new Control[] { lblTienda, _cboTienda, _btnSugerir, _lblAviso, _grid, btnAplicar, btnCerrar });
        CancelButton = btnCerrar;
        Load += (_, _) => CargarTiendas();
    }

    private void CargarTiendas()
    {
        _tiendas = NivelesService.ObtenerTiendas();
        // Item 0 is the no-filter entry and stores follow in the order returned, so item k (k ≥ 1)
        // is _tiendas[k - 1].
        _cboTienda.Properties.Items.Add("(Todas)");
        foreach (var t in _tiendas) _cboTienda.Properties.Items.Add(t.Nombre);
        _cboTienda.SelectedIndex = 0;
    }

    /// <summary>
    /// Index 0 ("(Todas)") or -1 yields null, meaning no store filter; index 2 yields
    /// _tiendas[1].Id.
    /// </summary>
    private int? TiendaElegida() =>
        _cboTienda.SelectedIndex > 0 ? _tiendas[_cboTienda.SelectedIndex - 1].Id : (int?)null;

    /// <summary>Lee la venta de 90 días y pide la propuesta; cada renglón queda marcado para aplicar.</summary>
    private async Task SugerirAsync()
    {
        // The button stays disabled and the wait cursor stays on until finally restores both, even
        // when the call fails.
        _btnSugerir.Enabled = false;
        Cursor = Cursors.WaitCursor;
        try
        {
            var tabla = NivelesService.ObtenerArticulosConVentas(TiendaElegida());
            // DBNull fields fall back to defaults: consumption, units sold and days with sales
            // become 0, lead time becomes 7 and stock becomes 0m.
            var items = tabla.Rows.Cast<DataRow>().Select(r => new ArticuloNivelInput
            {
                IdArticulo = Convert.ToInt32(r["IdArticulo"]),
                Nombre = r["Nombre"]?.ToString() ?? "",
                ConsumoDiario = r["ConsumoDiario"] == DBNull.Value ? 0d : Convert.ToDouble(r["ConsumoDiario"]),
                Vendido90 = r["Vendido90"] == DBNull.Value ? 0d : Convert.ToDouble(r["Vendido90"]),
                DiasConVenta = r["DiasConVenta"] == DBNull.Value ? 0 : Convert.ToInt32(r["DiasConVenta"]),
                LeadTime = r["LeadTime"] == DBNull.Value ? 7 : Convert.ToInt32(r["LeadTime"]),
                Existencia = r["Existencia"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Existencia"]),
            }).ToList();

            // Returns the suggestions plus a flag saying whether they came from the AI; the flag
            // only changes the notice text.
            var (sugerencias, desdeIA) = await new IANivelesService().SugerirAsync(items);
            // ToDictionary throws on a repeated IdArticulo; that goes to the catch before
            // Rows.Clear, so the previous proposal stays on screen.
            var porId = sugerencias.ToDictionary(s => s.IdArticulo);

            // Rows are cleared only after the suggestions arrived, so a failed call leaves the
            // earlier grid intact.
            _dt.Rows.Clear();
            // Walks the source table rather than the suggestions, so the grid keeps the table's
            // order and skips articles that got no suggestion.
            foreach (DataRow r in tabla.Rows)
            {
                int id = Convert.ToInt32(r["IdArticulo"]);
                if (!porId.TryGetValue(id, out var s)) continue;
                // Each row starts with Aplicar = true; current levels come from the source columns
                // StockMinimo and StockMaximo.
                _dt.Rows.Add(true, id, r["Clave"], r["Nombre"], r["Existencia"], r["StockMinimo"], r["StockMaximo"],
                    s.MinSugerido, s.MaxSugerido, s.Justificacion);
            }
            // An empty item list shows the no-sales notice; otherwise desdeIA chooses between the
            // AI notice and the local-formula notice.
            _lblAviso.Text = items.Count == 0
                ? "No hay artículos con venta en los últimos 90 días."
                : desdeIA
                    ? "Propuesta de la IA: revísela antes de aplicar."
                    : "Sin IA: la propuesta sale de la fórmula local (consumo diario × tiempo de reabasto).";
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmSugerirNiveles.Sugerir", "No se pudieron calcular los niveles.", ex);
        }
        finally
        {
            Cursor = Cursors.Default;
            _btnSugerir.Enabled = true;
        }
    }

    private void Aplicar()
    {
        // Commits a pending cell edit, such as a checkbox just clicked, to _dt before it is read;
        // without this the last change could be ignored.
        _view.CloseEditor();
        _view.UpdateCurrentRow();
        // `is true` also rejects DBNull, and rows whose suggested minimum or maximum was cleared
        // are dropped, so only complete, marked rows are sent.
        var cambios = _dt.Rows.Cast<DataRow>()
            .Where(r => r["Aplicar"] is true && r["MinSugerido"] != DBNull.Value && r["MaxSugerido"] != DBNull.Value)
            .Select(r => ((int)r["IdArticulo"], Convert.ToDecimal(r["MinSugerido"]), Convert.ToDecimal(r["MaxSugerido"])))
            .ToList();
        // Nothing qualifies: the user gets a hint and NivelesService is not called.
        if (cambios.Count == 0)
        {
            XtraMessageBox.Show(this, "Marque en «Aplicar» los artículos cuyos niveles quiere guardar.", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // A null error means success and shows the saved count; otherwise the error text follows
        // "No se guardó nada".
        var (aplicados, error) = NivelesService.Aplicar(cambios);
        XtraMessageBox.Show(this,
            error == null ? $"Se guardaron los niveles de {aplicados} artículo(s)." : "No se guardó nada: " + error,
            Titulo, MessageBoxButtons.OK, error == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }
}
