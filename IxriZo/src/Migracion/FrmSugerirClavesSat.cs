/*
 * Window that loads articles into an editable grid, asks the AI service for a ClaveProdServ per
 * distinct article name, and writes only the rows left checked. Cargar fills _dt through
 * SugerenciaSatService and adds the ClaveSugerida and Aplicar working columns. BtnSugerir_Click
 * fills those columns in batches, and BtnAplicar_Click sends the checked pairs to
 * SugerenciaSatService.Aplicar and then reloads. _dt is the state the three share, and _cts lets a
 * new suggestion run, or closing the form, cancel the previous run.
 */
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Migracion;

/// <summary>
/// Sugerir clave SAT (ClaveProdServ) para artículos existentes mediante IA.
/// Muestra propuestas editables y solo aplica las marcadas, validadas contra el catálogo SAT.
/// </summary>
public sealed class FrmSugerirClavesSat : XtraForm
{
    private CancellationTokenSource? _cts;

    private PanelControl _pnlTop = null!;
    private CheckEdit _chkSoloSin = null!;
    private SimpleButton _btnCargar = null!, _btnSugerir = null!, _btnAplicar = null!;
    private LabelControl _lblEstado = null!;
    private DevExpress.XtraGrid.GridControl _grid = null!;
    private GridView _view = null!;
    /// <summary>
    /// Starts empty so the suggest handler sees zero rows before the first load.
    /// </summary>
    private DataTable _dt = new();

    public FrmSugerirClavesSat()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Loading runs on form load, on the Cargar button and on every change of the filter box.
        // Each load replaces _dt, so any unapplied suggestions are discarded.
        _chkSoloSin.CheckedChanged += (_, _) => Cargar();
        _btnCargar.Click += (_, _) => Cargar();
        Load += (_, _) => Cargar();
    }

    private void Cargar()
    {
        // Without the column nothing is loaded, and the grid keeps its previous source.
        if (!SugerenciaSatService.HayColumnaClaveSat())
        {
            _lblEstado.Text = "Articulos no tiene columna ClaveProdServ.";
            return;
        }
        try
        {
            Cursor = Cursors.WaitCursor;
            _dt = SugerenciaSatService.ObtenerArticulos(_chkSoloSin.Checked);
            // The working columns are added only if the query did not return them. Their new cells
            // start as DBNull, which the apply step checks for before casting.
            if (!_dt.Columns.Contains("ClaveSugerida")) _dt.Columns.Add("ClaveSugerida", typeof(string));
            if (!_dt.Columns.Contains("Aplicar")) _dt.Columns.Add("Aplicar", typeof(bool));
            _grid.DataSource = _dt;
            ConfigurarColumnas();
            _lblEstado.Text = $"{_dt.Rows.Count} artículo(s).";
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show("Error al cargar: " + ex.Message, "SAT", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Cursor = Cursors.Default; }
    }

    private void ConfigurarColumnas()
    {
        // Columns are matched by field name. IdArticulo is hidden but is still read back when
        // applying.
        foreach (GridColumn c in _view.Columns)
        {
            switch (c.FieldName)
            {
                case "IdArticulo": c.Visible = false; break;
                case "Clave":      c.Caption = "Clave";           c.Width = 90;  c.OptionsColumn.AllowEdit = false; break;
                case "Nombre":     c.Caption = "Artículo";        c.Width = 320; c.OptionsColumn.AllowEdit = false; break;
                case "ClaveActual":c.Caption = "Clave SAT actual";c.Width = 120; c.OptionsColumn.AllowEdit = false; break;
                case "ClaveSugerida": c.Caption = "Clave SAT sugerida"; c.Width = 130; c.OptionsColumn.AllowEdit = true; break;
                case "Aplicar": c.Caption = "Aplicar"; c.Width = 60; c.OptionsColumn.AllowEdit = true;
                    c.ColumnEdit = new RepositoryItemCheckEdit(); _grid.RepositoryItems.Add(c.ColumnEdit); break;
            }
        }
    }

    private async void BtnSugerir_Click(object? sender, EventArgs e)
    {
        if (_dt.Rows.Count == 0)
        {
            XtraMessageBox.Show("No hay artículos cargados.", "SAT", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var ia = new IAMigracionService();
        if (!ia.EstaConfigurada)
        {
            XtraMessageBox.Show("La IA no está configurada (Configuración del sistema → Módulos). " +
                                "Sin IA no se pueden sugerir claves.",
                "IA no configurada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Cancelling the previous source stops an earlier run. The button also stays disabled
        // until this run ends.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        _btnSugerir.Enabled = false;
        Cursor = Cursors.WaitCursor;
        try
        {
            // Descripciones distintas (camadas por costo/tokens)
            var descripciones = _dt.Rows.Cast<DataRow>()
                .Select(r => (string)r["Nombre"])
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct()
                .ToList();

            var sugeridas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // With 120 names, the loop sends 0–49, 50–99 and 100–119, and the label shows 50/120,
            // 100/120 and 120/120.
            const int camada = 50;
            for (var i = 0; i < descripciones.Count; i += camada)
            {
                _lblEstado.Text = $"🤖 Sugiriendo... {Math.Min(i + camada, descripciones.Count)}/{descripciones.Count}";
                Application.DoEvents();
                var lote = descripciones.Skip(i).Take(camada).ToList();
                var resp = await ia.SugerirClaveProdServAsync(lote, _cts.Token);
                // The dictionary ignores case, so Tornillo and TORNILLO share one suggestion, and
                // later batches overwrite earlier keys.
                foreach (var kv in resp) sugeridas[kv.Key] = kv.Value;
            }

            // Mapear a las filas del grid (clave = Nombre tal cual)
            var aplicados = 0;
            foreach (DataRow r in _dt.Rows)
            {
                // Rows whose name got no answer keep their ClaveSugerida and Aplicar values
                // unchanged.
                if (sugeridas.TryGetValue((string)r["Nombre"], out var clave))
                {
                    r["ClaveSugerida"] = clave;
                    r["Aplicar"] = true;     // ven los propuestos ya marcados (revisan y desmarcan si algo)
                    aplicados++;
                }
            }
            _view.RefreshData();
            _lblEstado.Text = $"✔ {aplicados} sugerencia(s) (validadas contra el catálogo SAT).";
            if (aplicados == 0)
                XtraMessageBox.Show("La IA no devolvió claves válidas para estos artículos.",
                    "SAT", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (OperationCanceledException) { /* ignore */ }
        catch (Exception ex)
        {
            XtraMessageBox.Show("Error al sugerir: " + ex.Message, "SAT", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _btnSugerir.Enabled = true;
            Cursor = Cursors.Default;
        }
    }

    private void BtnAplicar_Click(object? sender, EventArgs e)
    {
        // Commits a checkbox or text still being edited, so the DataTable holds it before
        // filtering.
        _view.PostEditor();
        // A row is sent only if Aplicar is true and ClaveSugerida is not blank. The key is trimmed
        // and IdArticulo is converted to int.
        var marcados = _dt.Rows.Cast<DataRow>()
            .Where(r => r["Aplicar"] != DBNull.Value && (bool)r["Aplicar"]
                        && !string.IsNullOrWhiteSpace(r["ClaveSugerida"]?.ToString()))
            .Select(r => (IdArticulo: Convert.ToInt32(r["IdArticulo"]),
                          Clave: r["ClaveSugerida"].ToString()!.Trim()))
            .ToList();

        if (marcados.Count == 0)
        {
            XtraMessageBox.Show("No hay filas marcadas con clave sugerida.", "SAT",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (XtraMessageBox.Show($"Se aplicará la clave SAT a {marcados.Count} artículo(s). ¿Confirma?",
                "Aplicar claves SAT", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        try
        {
            Cursor = Cursors.WaitCursor;
            // A non-null error is reported as a rollback, and the grid is then not reloaded.
            var (aplicadas, omitidas, err) = SugerenciaSatService.Aplicar(marcados);
            if (err != null)
            {
                XtraMessageBox.Show("No se pudo aplicar (rollback): " + err, "SAT", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            XtraMessageBox.Show(
                $"✔ Se aplicaron {aplicadas} clave(s) SAT." + (omitidas > 0 ? $"\n{omitidas} omitida(s) por clave inválida/vacía." : ""),
                "SAT", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Reloading replaces _dt with a fresh query result.
            Cargar();
        }
        finally { Cursor = Cursors.Default; }
    }

    protected override void Dispose(bool disposing)
    {
        // Cancelling here stops a pending suggestion request when the form closes.
        if (disposing) { _cts?.Cancel(); _cts?.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Only the two button clicks are wired here. The load triggers are attached later in
    /// ConfigurarUi, so setting Checked to true below does not start a load.
    /// </summary>
    private void InitializeComponent()
    {
        _pnlTop = new PanelControl();
        _chkSoloSin = new CheckEdit();
        _btnCargar = new SimpleButton();
        _btnSugerir = new SimpleButton();
        _btnAplicar = new SimpleButton();
        _lblEstado = new LabelControl();
        _grid = new DevExpress.XtraGrid.GridControl();
        _view = new GridView();

        Text = "Sugerir claves del SAT a artículos (IA)  🏷\uFE0F";
        Width = 1000; Height = 660;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new System.Drawing.Size(800, 500);

        SuspendLayout();
        _pnlTop.Dock = DockStyle.Top;
        _pnlTop.Height = 46;
        _pnlTop.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
        _pnlTop.Padding = new System.Windows.Forms.Padding(8, 8, 8, 4);

        _chkSoloSin.Text = "Solo artículos SIN clave SAT";
        _chkSoloSin.Location = new System.Drawing.Point(8, 12);
        _chkSoloSin.Size = new System.Drawing.Size(210, 22);
        _chkSoloSin.Checked = true;
        _btnCargar.Text = "🔄 Cargar";
        _btnCargar.Location = new System.Drawing.Point(226, 8);
        _btnCargar.Size = new System.Drawing.Size(100, 30);
        _btnSugerir.Text = "🤖 Sugerir con IA";
        _btnSugerir.Location = new System.Drawing.Point(334, 8);
        _btnSugerir.Size = new System.Drawing.Size(160, 30);
        _btnSugerir.Appearance.BackColor = System.Drawing.Color.FromArgb(0, 90, 160);
        _btnSugerir.Appearance.ForeColor = System.Drawing.Color.White;
        _btnSugerir.Appearance.Options.UseBackColor = true;
        _btnSugerir.Appearance.Options.UseForeColor = true;
        _btnSugerir.Click += BtnSugerir_Click;
        _btnAplicar.Text = "✅ Aplicar marcadas";
        _btnAplicar.Location = new System.Drawing.Point(502, 8);
        _btnAplicar.Size = new System.Drawing.Size(160, 30);
        _btnAplicar.Appearance.BackColor = System.Drawing.Color.FromArgb(33, 115, 70);
        _btnAplicar.Appearance.ForeColor = System.Drawing.Color.White;
        _btnAplicar.Appearance.Options.UseBackColor = true;
        _btnAplicar.Appearance.Options.UseForeColor = true;
        _btnAplicar.Click += BtnAplicar_Click;
        _lblEstado.Location = new System.Drawing.Point(672, 15);
        _lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        _lblEstado.Size = new System.Drawing.Size(310, 20);
        _pnlTop.Controls.AddRange(new System.Windows.Forms.Control[] { _chkSoloSin, _btnCargar, _btnSugerir, _btnAplicar, _lblEstado });

        _grid.Dock = DockStyle.Fill;
        _grid.MainView = _view;
        _grid.ViewCollection.Add(_view);
        _view.OptionsView.ShowGroupPanel = false;
        _view.OptionsView.ColumnAutoWidth = false;
        _view.OptionsBehavior.Editable = true;

        Controls.Add(_grid);
        Controls.Add(_pnlTop);
        ResumeLayout();
    }
}
