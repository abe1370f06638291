/*
 * Lets a user view and bulk-edit two per-article preparation thresholds in minutes (amber and
 * red), plus an optional ordering-time choice, for active rows of dbo.Articulos. On load the
 * category filter is filled first, then Cargar queries the articles into a DataTable bound to the
 * grid. Before that query it checks that the threshold columns exist and closes the form if they
 * do not. AplicarEnBloque overwrites the thresholds of every loaded row in memory only. Guardar
 * writes the qualifying rows in one transaction and reloads; _hayTiempoOrden, set by Cargar,
 * decides whether the ordering-time column is shown and whether Guardar writes it.
 */
using System.ComponentModel;
using System.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Core.Restaurante;
using static IxriZo.Helpers.Diseno;

// ============================================================================
//  FrmTiemposPreparacion — MINUTOS de ámbar y rojo, y los captura EL DUEÑO.
//
//  DOS umbrales por artículo: MinutosPrepAmbar y MinutosPrepRojo. Ámbar =
//  avisa al 15; rojo = ya se pasó al 25.
//
//  Las dos columnas las agrega la migración V390; si la base todavía no la
//  tiene, la pantalla lo dice y se cierra.
// ============================================================================
namespace IxriZo.Restaurante;

/// <summary>Captura masiva de tiempos de preparación.</summary>
public sealed class FrmTiemposPreparacion : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Recomputed on every Cargar from the schema check. Guardar reads it to decide whether the
    /// UPDATE includes TiempoOrden, so it always reflects the last load.
    /// </summary>
    private bool _hayTiempoOrden;
    /// <summary>
    /// Built lazily on the first Cargar and reused on later reloads, so the repository item is
    /// registered with the grid only once.
    /// </summary>
    private RepositoryItemLookUpEdit? _editorTiempos;

    private IContainer? components = null;
    private FlowLayoutPanel flpFiltros;
    private LabelControl l1;
    private LookUpEdit _cboCategoria;
    private CheckEdit _chkSoloSin;
    private SimpleButton btnBuscar;
    private FlowLayoutPanel flpBloque;
    private LabelControl l2;
    private SpinEdit _spnAmbar;
    private LabelControl l3;
    private SpinEdit _spnRojo;
    private SimpleButton btnAplicar;
    private SimpleButton btnGuardar;
    private LabelControl _lblResumen;
    private GridControl _grid;
    private GridView _view;

    /// <summary>
    /// Replaced by each Cargar and shared by the grid, the bulk apply and the save. It starts
    /// empty, so before a load AplicarEnBloque returns at once and Guardar finds nothing to write.
    /// </summary>
    private DataTable _dt = new();

    public FrmTiemposPreparacion()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        flpBloque.BackColor = Paleta.SuperficieAlterna;

        Boton(btnGuardar, EstiloBoton.Relleno, Paleta.Verde);
        Boton(btnAplicar, EstiloBoton.Tinte, Paleta.Azul);
        Boton(btnBuscar, EstiloBoton.Neutro);
        Rotulo(_lblResumen, Tipo.Cuerpo, Paleta.TextoSecundario);
    }

    /// <summary>
    /// Categories must be loaded first: the combo's EditValue is still null at this point, so the
    /// first Cargar runs without a category filter.
    /// </summary>
    private void FrmTiemposPreparacion_Load(object? sender, EventArgs e)
    {
        CargarCategorias();
        Cargar();
    }

    private void btnBuscar_Click(object? sender, EventArgs e) => Cargar();

    private void btnAplicar_Click(object? sender, EventArgs e) => AplicarEnBloque();

    private void btnGuardar_Click(object? sender, EventArgs e) => Guardar();

    private void CargarCategorias()
    {
        try
        {
            using SqlConnection cnn = SqlConnectionFactory.OpenNew();
            // If this query fails, the error is only logged and the combo stays empty; Cargar then
            // runs unfiltered.
            var dt = new DataTable();
            new SqlDataAdapter(
                "SELECT IdCategoria, Nombre FROM dbo.Categorias ORDER BY Nombre", cnn)
                .Fill(dt);
            // Opción "(todas)" arriba
            var todas = dt.NewRow();
            // The "(todas)" row carries a DBNull id. When it is selected, Cargar sees DBNull and
            // leaves out the category condition.
            todas["IdCategoria"] = DBNull.Value;
            todas["Nombre"] = "(todas)";
            dt.Rows.InsertAt(todas, 0);

            _cboCategoria.Properties.DataSource = dt;
            _cboCategoria.Properties.DisplayMember = "Nombre";
            _cboCategoria.Properties.ValueMember = "IdCategoria";
            _cboCategoria.Properties.PopulateColumns();
            // PopulateColumns builds a column for each DataTable column; the id is hidden so the
            // dropdown shows names only.
            if (_cboCategoria.Properties.Columns.Count > 0)
                _cboCategoria.Properties.Columns["IdCategoria"].Visible = false;
        }
        catch (Exception exc) { AppLogger.Debug("[Tiempos] " + exc.Message); }
    }

    private void Cargar()
    {
        try
        {
            using SqlConnection cnn = SqlConnectionFactory.OpenNew();

            // Si la migración todavía no corrió en esta base: decirlo en vez de
            // mostrar una grilla sin las columnas que se usan.
            if (!ColumnaExiste(cnn, "MinutosPrepAmbar"))
            {
                // The form closes without building the grid. The check uses only the amber column
                // and assumes the red one arrives with it.
                XtraMessageBox.Show("Esta base todavía no tiene las columnas de tiempo de preparación.\n" +
                    "Se crean con la migración V390: actualice y vuelva a entrar.",
                    "Tiempos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
                return;
            }

            object? cat = _cboCategoria.EditValue;
            // The category id goes in as a parameter and is never concatenated. A null value or
            // the DBNull "(todas)" entry yields an empty filter.
            string filtroCat = cat is null || cat is DBNull ? "" : " AND a.IdCategoria = @cat";
            // Rows count as "without time" only when both thresholds are null or 0, so an article
            // with amber 15 and red unset is excluded.
            string filtroSin = _chkSoloSin.Checked
                ? " AND ISNULL(a.MinutosPrepAmbar,0) = 0 AND ISNULL(a.MinutosPrepRojo,0) = 0"
                : "";

            // TiempoOrden puede no existir todavía en esta base
            _hayTiempoOrden = ColumnaExiste(cnn, "TiempoOrden");
            // Selecting a constant 0 when the column is missing keeps the result shape the same,
            // so the grid setup and Guardar still find a TiempoOrden column.
            string selTiempo = _hayTiempoOrden
                ? "ISNULL(CAST(a.TiempoOrden AS INT), 0)" : "CAST(0 AS INT)";

            using var cmd = new SqlCommand($@"
                    SELECT a.IdArticulo,
                           a.Nombre                        AS Articulo,
                           ISNULL(c.Nombre, '')            AS Categoria,
                           ISNULL(a.MinutosPrepAmbar, 0)   AS Ambar,
                           ISNULL(a.MinutosPrepRojo, 0)    AS Rojo,
                           {selTiempo}                      AS TiempoOrden
                    FROM   dbo.Articulos a
                    LEFT   JOIN dbo.Categorias c ON c.IdCategoria = a.IdCategoria
                    WHERE  ISNULL(a.Activo, 1) = 1{filtroCat}{filtroSin}
                    ORDER  BY c.Nombre, a.Nombre", cnn);
            // The parameter is added only when the filter text references @cat.
            if (filtroCat.Length > 0) cmd.Parameters.AddWithValue("@cat", cat!);

            _dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(_dt);
            _grid.DataSource = _dt;
            // Columns are rebuilt from the new table on every load, which is why the captions,
            // widths and editors below are reapplied each time.
            _view.PopulateColumns();

            GridColumn? id = _view.Columns["IdArticulo"];
            if (id is not null) id.Visible = false;

            GridColumn? art = _view.Columns["Articulo"];
            if (art is not null)
            {
                art.OptionsColumn.AllowEdit = false;      // el artículo no se edita aquí
                art.Width = 320;
            }
            GridColumn? cat2 = _view.Columns["Categoria"];
            if (cat2 is not null) { cat2.OptionsColumn.AllowEdit = false; cat2.Width = 200; }

            GridColumn? amb = _view.Columns["Ambar"];
            if (amb is not null) { amb.Caption = "Ámbar (min)"; amb.Width = 100; }
            GridColumn? rojo = _view.Columns["Rojo"];
            if (rojo is not null) { rojo.Caption = "Rojo (min)"; rojo.Width = 100; }

            GridColumn? orden = _view.Columns["TiempoOrden"];
            if (orden is not null)
            {
                orden.Caption = "Tiempo de ordenado";
                orden.Width = 190;
                // Sin la columna en la base no hay nada que editar: se oculta.
                orden.Visible = _hayTiempoOrden;
                // A stored value of 0 matches the "(el que le toque)" row of the editor's list.
                orden.ColumnEdit = _editorTiempos ?? (_editorTiempos = EditorTiempos());
            }

            // Counts rows whose two thresholds are both 0; the query's ISNULL guarantees no DBNull
            // here. For example, 40 rows with 7 empty give "40 artículos · 7 sin tiempo
            // capturado".
            int sin = 0;
            foreach (DataRow r in _dt.Rows)
                if (Convert.ToInt32(r["Ambar"]) == 0 && Convert.ToInt32(r["Rojo"]) == 0) sin++;
            _lblResumen.Text =
                $"{_dt.Rows.Count} artículos · {sin} sin tiempo capturado (en cocina salen sin semáforo).\n" +
                "Ámbar = se está pasando.  Rojo = ya se pasó.  Con un solo umbral capturado el semáforo funciona igual.";
        }
        catch (Exception exc)
        {
            XtraMessageBox.Show(exc.Message, "Tiempos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Pone un mismo par de valores a todo lo que se está viendo (lo filtrado
    /// por categoría): el caso real es "a todas las pizzas ponles 15/25" y no
    /// se vale hacerlo artículo por artículo. No guarda: eso lo hace Guardar.
    /// </summary>
    private void AplicarEnBloque()
    {
        if (_dt.Rows.Count == 0) return;
        int ambar = Convert.ToInt32(_spnAmbar.EditValue ?? 0);
        int rojo = Convert.ToInt32(_spnRojo.EditValue ?? 0);
        // Zero means "not set", so ordering is enforced only when both values are positive: 15/25
        // passes, 30/20 is rejected, 0/20 passes.
        if (ambar > 0 && rojo > 0 && ambar > rojo)
        {
            XtraMessageBox.Show(
                "El ámbar debe ser MENOR que el rojo: primero se avisa, luego se declara tarde.",
                "Tiempos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (XtraMessageBox.Show(
                $"Se van a poner {ambar} / {rojo} minutos a los {_dt.Rows.Count} artículos listados.\n\n" +
                "Los que ya tenían tiempo se van a sobrescribir. ¿Continuar?",
                "Aplicar a todos", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // Posts any open cell edit first, so that edit is applied before the loop and the loop's
        // values are the last ones written.
        _view.CloseEditor();
        foreach (DataRow r in _dt.Rows) { r["Ambar"] = ambar; r["Rojo"] = rojo; }
        _view.RefreshData();
    }

    private void Guardar()
    {
        // Closing the editor and updating the current row push a typed but not yet committed cell
        // value into its DataRow before the rows are read.
        _view.CloseEditor();
        _view.UpdateCurrentRow();

        var lista = new List<(int id, int ambar, int rojo, int tiempo)>();
        CatalogoTiempos catalogo = TiemposOrdenadoService.Catalogo();
        foreach (DataRow r in _dt.Rows)
        {
            // A cell the user cleared becomes DBNull and is read as 0, meaning no threshold.
            int ambar = r["Ambar"] is DBNull ? 0 : Convert.ToInt32(r["Ambar"]);
            int rojo = r["Rojo"] is DBNull ? 0 : Convert.ToInt32(r["Rojo"]);
            int tiempo = !_dt.Columns.Contains("TiempoOrden") || r["TiempoOrden"] is DBNull
                ? 0 : Convert.ToInt32(r["TiempoOrden"]);
            // Only rows with non-negative thresholds are queued; others are left out of the save
            // without any message.
            if (ambar >= 0 && rojo >= 0)
            {
                // un id que ya no existe en el catálogo se guarda como NULL
                if (tiempo < 0 || catalogo.Buscar(tiempo) is null) tiempo = 0;
                lista.Add((Convert.ToInt32(r["IdArticulo"]), ambar, rojo, tiempo));
            }
        }
        // With nothing queued there is no message and no reload.
        if (lista.Count == 0) return;

        try
        {
            using SqlConnection cnn = SqlConnectionFactory.OpenNew();
            // All updates share one transaction. On any error it is rolled back and the exception
            // is rethrown to the outer catch, which shows the message; Cargar is not called, so
            // the user's edits stay in the grid.
            using var tx = cnn.BeginTransaction();
            try
            {
                foreach (var (id, ambar, rojo, tiempo) in lista)
                {
                    // One UPDATE per article. TiempoOrden is set only when Cargar found that
                    // column.
                    using var cmd = new SqlCommand(
                        "UPDATE dbo.Articulos SET MinutosPrepAmbar = @a, MinutosPrepRojo = @r " +
                        (_hayTiempoOrden ? ", TiempoOrden = @o " : "") +
                        "WHERE IdArticulo = @id", cnn, tx);
                    cmd.Parameters.AddWithValue("@a", ambar);
                    cmd.Parameters.AddWithValue("@r", rojo);
                    if (_hayTiempoOrden) cmd.Parameters.AddWithValue("@o", tiempo == 0 ? DBNull.Value : (object)tiempo);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            catch { tx.Rollback(); throw; }

            XtraMessageBox.Show($"Se guardaron {lista.Count} artículos.", "Tiempos",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Reloading refreshes the summary; with "Sólo los que no tienen tiempo" checked, rows
            // that were just filled drop out of the list.
            Cargar();
        }
        catch (Exception exc)
        {
            XtraMessageBox.Show(exc.Message, "Tiempos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Editor de celda con la lista de tiempos del catálogo.</summary>
    private RepositoryItemLookUpEdit EditorTiempos()
    {
        var dt = new DataTable();
        dt.Columns.Add("Id", typeof(int));
        dt.Columns.Add("Nombre", typeof(string));
        // Id 0 is the "none" entry that Guardar stores as NULL. Inactive catalog entries stay in
        // the list, with a suffix, so articles that already point to them still show a name.
        dt.Rows.Add(0, "(el que le toque)");
        foreach (TiempoCatalogo t in TiemposOrdenadoService.Catalogo().Todos)
            dt.Rows.Add(t.Id, t.Activo ? t.Nombre : t.Nombre + " (desactivado)");

        var lk = new RepositoryItemLookUpEdit
        {
            DataSource = dt,
            DisplayMember = "Nombre",
            ValueMember = "Id",
            ShowHeader = false,
            NullText = "(el que le toque)",
        };
        lk.Columns.Add(new LookUpColumnInfo("Nombre", "Tiempo"));
        _grid.RepositoryItems.Add(lk);   // sin esto la celda no abre el editor
        return lk;
    }

    /// <summary>La columna puede no existir todavía en una base sin migrar:
    /// se pregunta en vez de tronar.</summary>
    private static bool ColumnaExiste(SqlConnection cnn, string columna)
    {
        try
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Articulos', @c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@c", columna);
            // COL_LENGTH returns NULL when the table or column is missing. Any error is also
            // treated as "missing", which makes Cargar close the form when it happens on the amber
            // check.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch (Exception exc) { AppLogger.Debug("[Tiempos] " + exc.Message); return false; }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Top-docked panels dock in reverse order of addition: flpFiltros, added last, sits at the
    /// very top with flpBloque under it. The grid fills whatever space the summary label docked at
    /// the bottom leaves. The spinners accept whole minutes from 0 to 999 and default to 15 and 25.
    /// </summary>
    private void InitializeComponent()
    {
        flpFiltros = new FlowLayoutPanel();
        l1 = new LabelControl();
        _cboCategoria = new LookUpEdit();
        _chkSoloSin = new CheckEdit();
        btnBuscar = new SimpleButton();
        flpBloque = new FlowLayoutPanel();
        l2 = new LabelControl();
        _spnAmbar = new SpinEdit();
        l3 = new LabelControl();
        _spnRojo = new SpinEdit();
        btnAplicar = new SimpleButton();
        btnGuardar = new SimpleButton();
        _lblResumen = new LabelControl();
        _grid = new GridControl();
        _view = new GridView();
        flpFiltros.SuspendLayout();
        ((ISupportInitialize)_cboCategoria.Properties).BeginInit();
        ((ISupportInitialize)_chkSoloSin.Properties).BeginInit();
        flpBloque.SuspendLayout();
        ((ISupportInitialize)_spnAmbar.Properties).BeginInit();
        ((ISupportInitialize)_spnRojo.Properties).BeginInit();
        ((ISupportInitialize)_grid).BeginInit();
        ((ISupportInitialize)_view).BeginInit();
        SuspendLayout();
        //
        // flpFiltros
        //
        flpFiltros.AutoSize = true;
        flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpFiltros.Controls.Add(l1);
        flpFiltros.Controls.Add(_cboCategoria);
        flpFiltros.Controls.Add(_chkSoloSin);
        flpFiltros.Controls.Add(btnBuscar);
        flpFiltros.Dock = DockStyle.Top;
        flpFiltros.Location = new Point(0, 0);
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Padding = new Padding(4);
        flpFiltros.Size = new Size(940, 64);
        flpFiltros.TabIndex = 0;
        //
        // l1
        //
        l1.Margin = new Padding(6, 20, 3, 3);
        l1.Name = "l1";
        l1.TabIndex = 0;
        l1.Text = "Categoría:";
        //
        // _cboCategoria
        //
        _cboCategoria.Margin = new Padding(3, 17, 12, 3);
        _cboCategoria.Name = "_cboCategoria";
        _cboCategoria.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _cboCategoria.Size = new Size(220, 22);
        _cboCategoria.TabIndex = 1;
        //
        // _chkSoloSin
        //
        _chkSoloSin.Margin = new Padding(3, 17, 12, 3);
        _chkSoloSin.Name = "_chkSoloSin";
        _chkSoloSin.Properties.Caption = "Sólo los que no tienen tiempo";
        _chkSoloSin.Size = new Size(210, 22);
        _chkSoloSin.TabIndex = 2;
        //
        // btnBuscar
        //
        btnBuscar.Margin = new Padding(4);
        btnBuscar.Name = "btnBuscar";
        btnBuscar.Size = new Size(120, 48);
        btnBuscar.TabIndex = 3;
        btnBuscar.Text = "Consultar";
        btnBuscar.Click += btnBuscar_Click;
        //
        // flpBloque
        //
        flpBloque.AutoSize = true;
        flpBloque.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpBloque.Controls.Add(l2);
        flpBloque.Controls.Add(_spnAmbar);
        flpBloque.Controls.Add(l3);
        flpBloque.Controls.Add(_spnRojo);
        flpBloque.Controls.Add(btnAplicar);
        flpBloque.Controls.Add(btnGuardar);
        flpBloque.Dock = DockStyle.Top;
        flpBloque.Location = new Point(0, 64);
        flpBloque.Name = "flpBloque";
        flpBloque.Padding = new Padding(4);
        flpBloque.Size = new Size(940, 64);
        flpBloque.TabIndex = 1;
        //
        // l2
        //
        l2.Margin = new Padding(6, 20, 3, 3);
        l2.Name = "l2";
        l2.TabIndex = 0;
        l2.Text = "Aplicar a TODO lo listado →   Ámbar:";
        //
        // _spnAmbar
        //
        _spnAmbar.EditValue = new decimal(new int[] { 15, 0, 0, 0 });
        _spnAmbar.Margin = new Padding(3, 17, 12, 3);
        _spnAmbar.Name = "_spnAmbar";
        _spnAmbar.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _spnAmbar.Properties.IsFloatValue = false;
        _spnAmbar.Properties.MaxValue = new decimal(new int[] { 999, 0, 0, 0 });
        _spnAmbar.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
        _spnAmbar.Size = new Size(70, 22);
        _spnAmbar.TabIndex = 1;
        //
        // l3
        //
        l3.Margin = new Padding(3, 20, 3, 3);
        l3.Name = "l3";
        l3.TabIndex = 2;
        l3.Text = "Rojo:";
        //
        // _spnRojo
        //
        _spnRojo.EditValue = new decimal(new int[] { 25, 0, 0, 0 });
        _spnRojo.Margin = new Padding(3, 17, 12, 3);
        _spnRojo.Name = "_spnRojo";
        _spnRojo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _spnRojo.Properties.IsFloatValue = false;
        _spnRojo.Properties.MaxValue = new decimal(new int[] { 999, 0, 0, 0 });
        _spnRojo.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
        _spnRojo.Size = new Size(70, 22);
        _spnRojo.TabIndex = 3;
        //
        // btnAplicar
        //
        btnAplicar.Margin = new Padding(4);
        btnAplicar.Name = "btnAplicar";
        btnAplicar.Size = new Size(170, 48);
        btnAplicar.TabIndex = 4;
        btnAplicar.Text = "Aplicar a los listados";
        btnAplicar.Click += btnAplicar_Click;
        //
        // btnGuardar
        //
        btnGuardar.Margin = new Padding(4);
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new Size(180, 48);
        btnGuardar.TabIndex = 5;
        btnGuardar.Text = "💾  Guardar cambios";
        btnGuardar.Click += btnGuardar_Click;
        //
        // _lblResumen
        //
        _lblResumen.Appearance.Options.UseTextOptions = true;
        _lblResumen.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        _lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _lblResumen.Dock = DockStyle.Bottom;
        _lblResumen.Location = new Point(0, 558);
        _lblResumen.Name = "_lblResumen";
        _lblResumen.Padding = new Padding(8, 5, 8, 5);
        _lblResumen.Size = new Size(940, 42);
        _lblResumen.TabIndex = 3;
        _lblResumen.Text = "Ámbar = a partir de aquí se está pasando.  Rojo = ya se pasó del límite.\n" +
            "Un artículo sin tiempo NO se pinta de rojo en cocina: no se puede declarar tarde lo que nadie prometió.";
        //
        // _grid
        //
        _grid.Dock = DockStyle.Fill;
        _grid.Location = new Point(0, 128);
        _grid.MainView = _view;
        _grid.Name = "_grid";
        _grid.Size = new Size(940, 430);
        _grid.TabIndex = 2;
        _grid.ViewCollection.AddRange(new BaseView[] { _view });
        //
        // _view
        //
        _view.GridControl = _grid;
        _view.Name = "_view";
        _view.OptionsBehavior.Editable = true;
        _view.OptionsView.ShowGroupPanel = false;
        //
        // FrmTiemposPreparacion
        //
        ClientSize = new Size(940, 600);
        Controls.Add(_grid);
        Controls.Add(_lblResumen);
        Controls.Add(flpBloque);
        Controls.Add(flpFiltros);
        MinimumSize = new Size(480, 320);
        Name = "FrmTiemposPreparacion";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Restaurante — Tiempos de preparación";
        Load += FrmTiemposPreparacion_Load;
        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        ((ISupportInitialize)_cboCategoria.Properties).EndInit();
        ((ISupportInitialize)_chkSoloSin.Properties).EndInit();
        flpBloque.ResumeLayout(false);
        flpBloque.PerformLayout();
        ((ISupportInitialize)_spnAmbar.Properties).EndInit();
        ((ISupportInitialize)_spnRojo.Properties).EndInit();
        ((ISupportInitialize)_grid).EndInit();
        ((ISupportInitialize)_view).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
