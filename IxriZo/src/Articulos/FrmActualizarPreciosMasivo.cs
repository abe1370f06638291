/*
 * Lets a user raise or lower, in bulk, the quantity-one price of the active articles (all, or one
 * family) in a chosen price list. On load the list and family lookups are filled. The preview step
 * reads current prices, computes a new price per row from the adjustment type, amount and
 * rounding, and binds the rows to an editable grid. Applying takes those rows, including hand
 * corrections, and upserts each positive price inside one transaction, then rebuilds the preview.
 * Both steps share _preview and _idListaPreview, so applying writes to the list the preview was
 * built for and refuses to run until a preview has rows.
 */
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Articulos;

/// <summary>
/// Actualización masiva de precios de una lista: se edita la lista de precios ACTUAL
/// (Precios, CantidadMinima=1, Activo=1) y el cambio rige de inmediato.
/// Sólo Precios*, en transacción. La pantalla muestra una vista previa editable antes de actualizar.
/// Nada se guarda hasta confirmar.
/// </summary>
public sealed class FrmActualizarPreciosMasivo : XtraForm
{
    private System.ComponentModel.IContainer? components;
    private FlowLayoutPanel flpFiltros = null!;
    private TableLayoutPanel tlpCeldaLista = null!;
    private LabelControl lblLista = null!;
    private LookUpEdit _lkpLista = null!;
    private TableLayoutPanel tlpCeldaFamilia = null!;
    private LabelControl lblFamilia = null!;
    private LookUpEdit _lkpFamilia = null!;
    private TableLayoutPanel tlpCeldaAjuste = null!;
    private LabelControl lblAjuste = null!;
    private RadioGroup _rgTipo = null!;
    private TableLayoutPanel tlpCeldaValor = null!;
    private LabelControl lblValor = null!;
    private SpinEdit _spnValor = null!;
    private TableLayoutPanel tlpCeldaRedondeo = null!;
    private LabelControl lblRedondeo = null!;
    private ComboBoxEdit _cmbRedondeo = null!;
    private SimpleButton btnVistaPrevia = null!;
    private LabelControl _lblInfo = null!;
    private GridControl _grid = null!;
    private GridView _view = null!;
    private FlowLayoutPanel flpBotones = null!;
    private SimpleButton btnCerrar = null!;
    private SimpleButton btnAplicar = null!;

    /// <summary>
    /// Grid data source, replaced by a new table on every preview and emptied when a preview fails;
    /// Aplicar reads its IdArticulo and PrecioNuevo columns.
    /// </summary>
    private DataTable _preview = new();
    /// <summary>
    /// Captured when the preview runs, so changing the list selector afterwards does not redirect
    /// Aplicar.
    /// </summary>
    private int _idListaPreview;

    public FrmActualizarPreciosMasivo()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        TemaTouch.AccionPrincipal(btnAplicar);
        IxriZo.Helpers.UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    private void FrmActualizarPreciosMasivo_Load(object sender, EventArgs e) => CargarCombos();

    private void btnCerrar_Click(object sender, EventArgs e) => Close();

    private void CargarCombos()
    {
        try
        {
            // One connection serves both lookup queries.
            using var cnn = SqlConnectionFactory.OpenNew();

            var dtLista = new DataTable();
            using (var da = new SqlDataAdapter("SELECT IdListaPrecio, Nombre FROM ListasPrecios WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cnn))
                da.Fill(dtLista);
            _lkpLista.Properties.DataSource = dtLista;
            _lkpLista.Properties.NullText = "(Seleccione lista)";
            // Preselects the first list by name so a preview can run without touching the
            // selector.
            if (dtLista.Rows.Count > 0) _lkpLista.EditValue = dtLista.Rows[0]["IdListaPrecio"];

            var dtFam = new DataTable();
            dtFam.Columns.Add("IdFamilia", typeof(int));
            dtFam.Columns.Add("Nombre", typeof(string));
            using (var da = new SqlDataAdapter("SELECT IdFamilia, Nombre FROM Familias WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cnn))
                da.Fill(dtFam);
            _lkpFamilia.Properties.DataSource = dtFam;
            // A null family shows "(Todas)" and makes the preview query skip the family filter.
            _lkpFamilia.EditValue = null;
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, $"{nameof(FrmActualizarPreciosMasivo)}.{nameof(CargarCombos)}",
                "No se pudieron cargar las listas de precios y las familias.", ex);
            _lblInfo.Text = "No se pudieron cargar las listas de precios. Revise la conexión y vuelva a abrir la ventana.";
        }
    }

    private void btnVistaPrevia_Click(object sender, EventArgs e) => GenerarVistaPrevia();

    private void GenerarVistaPrevia()
    {
        // Null or DBNull means nothing is selected in the lookup.
        if (_lkpLista.EditValue is null || _lkpLista.EditValue is DBNull)
        {
            XtraMessageBox.Show("Elija una lista de precios.", "Vista previa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        int idLista = Convert.ToInt32(_lkpLista.EditValue);
        _idListaPreview = idLista;
        int? idFam = _lkpFamilia.EditValue is null || _lkpFamilia.EditValue is DBNull ? null : Convert.ToInt32(_lkpFamilia.EditValue);

        try
        {
            Cursor = Cursors.WaitCursor;
            _preview = new DataTable();

            using var cnn = SqlConnectionFactory.OpenNew();
            // The LEFT JOIN keeps articles with no price row in this list; they show PrecioActual
            // 0. Only the row with CantidadMinima 1 (NULL counts as 1) is read. A blank or
            // whitespace Nombre falls back to Descripcion.
            using var da = new SqlDataAdapter(@"
SELECT a.IdArticulo, a.Clave, ISNULL(NULLIF(LTRIM(RTRIM(a.Nombre)),''), a.Descripcion) AS Nombre,
       CAST(ISNULL(p.Precio, 0) AS DECIMAL(18,2)) AS PrecioActual
FROM Articulos a
LEFT JOIN Precios p ON p.ArticuloId = a.IdArticulo AND p.ListaPrecioId = @lista AND ISNULL(p.CantidadMinima,1) = 1
WHERE ISNULL(a.Activo,1) = 1
  AND (@fam IS NULL OR a.IdFamilia = @fam)
ORDER BY a.Clave", cnn);
            da.SelectCommand!.Parameters.AddWithValue("@lista", idLista);
            da.SelectCommand.Parameters.AddWithValue("@fam", (object?)idFam ?? DBNull.Value);
            da.Fill(_preview);

            // Added after Fill as a plain column, so it holds the computed value and takes the
            // user's edits without touching PrecioActual.
            _preview.Columns.Add("PrecioNuevo", typeof(decimal));
            foreach (DataRow r in _preview.Rows)
            {
                decimal actual = r["PrecioActual"] is DBNull ? 0m : Convert.ToDecimal(r["PrecioActual"]);
                // The adjustment controls are read here, at preview time; changing them later has
                // no effect until the next preview.
                r["PrecioNuevo"] = CalcularNuevo(actual);
            }

            _grid.DataSource = _preview;
            ConfigurarColumnas();
            _lblInfo.Text = _preview.Rows.Count == 0
                ? "Ningún artículo activo cumple el filtro."
                : $"{_preview.Rows.Count} artículo(s). Revise el «Precio nuevo» (se puede corregir) y presione «Aplicar cambios».";
        }
        catch (Exception ex)
        {
            // Leaving an empty table makes Aplicar refuse to write anything from a half-loaded
            // preview.
            _preview = new DataTable();
            _grid.DataSource = null;
            _lblInfo.Text = "No se pudo generar la vista previa; la lista quedó vacía.";
            Diagnostico.ErroresUi.Mostrar(this, $"{nameof(FrmActualizarPreciosMasivo)}.{nameof(GenerarVistaPrevia)}",
                "No se pudo generar la vista previa de los precios.", ex);
        }
        finally { Cursor = Cursors.Default; }
    }

    private decimal CalcularNuevo(decimal actual)
    {
        decimal valor = Convert.ToDecimal(_spnValor.EditValue ?? 0m);
        // Any value other than "PCT" (including "MONTO" or null) is treated as a fixed amount
        // added to the price.
        bool esPct = string.Equals(_rgTipo.EditValue?.ToString(), "PCT", StringComparison.OrdinalIgnoreCase);

        // Example: 80 with 10 as a percentage gives 80 × 1.10 = 88; with 10 as an amount it gives
        // 90. An article with no price row starts at 0, so a percentage leaves it at 0 while an
        // amount gives it the amount itself.
        decimal nuevo = esPct ? actual * (1m + valor / 100m) : actual + valor;   // decrease: valor < 0
        // Zero or negative results, such as 80 minus 100, return 0 before rounding; Aplicar skips
        // rows whose price is 0.
        if (nuevo <= 0) return 0m;

        // Indices follow the order of the combo's items. Example with 123.456: index 1 gives 123,
        // index 2 gives 123.90, index 3 gives 123.50, and index 0 or no selection gives 123.46.
        switch (_cmbRedondeo.SelectedIndex)
        {
            case 1: nuevo = decimal.Round(nuevo, 0, MidpointRounding.AwayFromZero); break;
            // The fraction is discarded before the ending is added, so 12.95 becomes 12.90 and
            // 12.10 also becomes 12.90.
            case 2: nuevo = Math.Floor(nuevo) + 0.90m; break;
            case 3: nuevo = Math.Floor(nuevo) + 0.50m; break;
            default: nuevo = decimal.Round(nuevo, 2, MidpointRounding.AwayFromZero); break;
        }
        return nuevo;
    }

    private void ConfigurarColumnas()
    {
        // Columns are rebuilt from the newly bound table on each preview. IdArticulo stays in the
        // data for Aplicar but is hidden.
        _view.Columns.Clear();
        _view.PopulateColumns();
        if (_view.Columns["IdArticulo"] is GridColumn cId) cId.Visible = false;

        ConfigurarColumna("Clave", "Clave", false);
        ConfigurarColumna("Nombre", "Descripción", false);
        ConfigurarColumna("PrecioActual", "Precio actual", false, "$#,##0.00");
        ConfigurarColumna("PrecioNuevo", "Precio nuevo", true, "$#,##0.00");

        if (_view.Columns["PrecioNuevo"] is GridColumn cPN) cPN.VisibleIndex = 3;
    }

    private void ConfigurarColumna(string name, string caption, bool editable, string fmt = "")
    {
        // A missing column is silently skipped. Only PrecioNuevo is made editable.
        var col = _view.Columns[name];
        if (col is null) return;
        col.Caption = caption;
        col.OptionsColumn.AllowEdit = editable;
        col.OptionsColumn.ReadOnly = !editable;
        if (fmt.Length > 0)
        {
            col.DisplayFormat.FormatType = FormatType.Numeric;
            col.DisplayFormat.FormatString = fmt;
        }
    }

    private void btnAplicar_Click(object sender, EventArgs e) => Aplicar();

    private void Aplicar()
    {
        if (_preview is null || _preview.Rows.Count == 0)
        {
            XtraMessageBox.Show("Primero genere la vista previa.", "Aplicar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Both the permission check and the user's confirmation happen before anything is written.
        if (!IxriZo.Security.RoleGuard.RequirePermissionOSupervisor(this, "FUNC_ART_EDITAR_PRECIO", "Actualización masiva de precios")) return;

        // Pushes a cell still being edited into _preview; without this the last typed price could
        // be left out of the loop.
        _view.CloseEditor();
        _view.UpdateCurrentRow();
        // The list id is the one the preview was generated for, not the selector's current value.
        int idLista = _idListaPreview;

        // The count includes rows that will later be skipped because their price is 0.
        if (XtraMessageBox.Show($"Se actualizarán los precios de {_preview.Rows.Count} artículo(s) en la lista seleccionada.\n¿Continuar?",
            "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        int aplicados = 0, omitidos = 0;
        try
        {
            Cursor = Cursors.WaitCursor;
            using var cnn = SqlConnectionFactory.OpenNew();
            // All upserts share this transaction. If any one fails, the inner catch rolls back and
            // rethrows to the outer catch, which reports the error and returns before the success
            // message.
            using var trx = cnn.BeginTransaction();
            try
            {
                foreach (DataRow r in _preview.Rows)
                {
                    int idArticulo = Convert.ToInt32(r["IdArticulo"]);
                    decimal nuevo = r["PrecioNuevo"] is DBNull ? 0m : Convert.ToDecimal(r["PrecioNuevo"]);
                    // Hand-edited prices of 0 or less, and empty cells, are counted as skipped
                    // rather than written.
                    if (nuevo <= 0) { omitidos++; continue; }
                    // Every positive row is written, even if unchanged. Math.Round on a decimal
                    // rounds a midpoint to even, so an edited 10.125 is saved as 10.12.
                    UpsertPrecio(cnn, trx, idArticulo, idLista, Math.Round(nuevo, 2));
                    aplicados++;
                }
                trx.Commit();
            }
            catch { trx.Rollback(); throw; }
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, $"{nameof(FrmActualizarPreciosMasivo)}.{nameof(Aplicar)}",
                "No se aplicaron los precios. Los cambios se guardan todos juntos o ninguno; genere de nuevo la vista " +
                "previa para ver cómo quedó la lista.", ex, $"lista={idLista} renglones={_preview.Rows.Count}");
            return;
        }
        finally { Cursor = Cursors.Default; }

        XtraMessageBox.Show($"Precios actualizados: {aplicados}" + (omitidos > 0 ? $"\nOmitidos (precio 0): {omitidos}" : ""),
            "Listo", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Reloads from the database, so "Precio actual" shows the saved prices and "Precio nuevo"
        // applies the adjustment again on top of them.
        GenerarVistaPrevia();
    }

    /// <summary>Sólo Precios*: Precio de la lista, CantidadMinima=1 y Activo=1.</summary>
    private static void UpsertPrecio(SqlConnection cnn, SqlTransaction trx, int idArticulo, int idLista, decimal precio)
    {
        // Updates the quantity-one row if it exists, reactivating it; otherwise inserts one with
        // CantidadMinima 1. Article, list and price are parameters, while the timestamp expression
        // from SqlAhora is placed into the SQL text.
        string upd = $@"
IF EXISTS (SELECT 1 FROM Precios WHERE ArticuloId = @A AND ListaPrecioId = @L AND ISNULL(CantidadMinima,1) = 1)
    UPDATE Precios SET Precio = @P, Activo = 1, FechaUltimaModificacion = {Configuracion.HorarioSistema.SqlAhora()}
    WHERE ArticuloId = @A AND ListaPrecioId = @L AND ISNULL(CantidadMinima,1) = 1
ELSE
    INSERT INTO Precios (ArticuloId, ListaPrecioId, CantidadMinima, Precio, Activo, FechaUltimaModificacion)
    VALUES (@A, @L, 1, @P, 1, {Configuracion.HorarioSistema.SqlAhora()})";
        // Runs on the caller's connection and transaction, so each call is part of Aplicar's
        // all-or-nothing batch.
        using var c = new SqlCommand(upd, cnn, trx);
        c.Parameters.AddWithValue("@A", idArticulo);
        c.Parameters.AddWithValue("@L", idLista);
        c.Parameters.AddWithValue("@P", precio);
        c.ExecuteNonQuery();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Places a label and its editor side by side in a one-row, two-column auto-sized table, so
    /// each filter moves as one unit in the wrapping filter panel.
    /// </summary>
    private static void ConfigurarCelda(TableLayoutPanel celda, Control etiqueta, Control editor, string nombre, int tabIndex)
    {
        celda.Anchor = AnchorStyles.Left;
        celda.AutoSize = true;
        celda.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        celda.ColumnCount = 2;
        celda.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        celda.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        celda.Controls.Add(etiqueta, 0, 0);
        celda.Controls.Add(editor, 1, 0);
        celda.Margin = new Padding(0, 3, 12, 3);
        celda.Name = nombre;
        celda.RowCount = 1;
        celda.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        celda.TabIndex = tabIndex;
    }

    private static void ConfigurarEtiqueta(LabelControl etiqueta, string nombre, string texto)
    {
        etiqueta.Anchor = AnchorStyles.Left;
        etiqueta.Margin = new Padding(0, 3, 6, 3);
        etiqueta.Name = nombre;
        etiqueta.TabIndex = 0;
        etiqueta.Text = texto;
    }

    /// <summary>
    /// The radio values "PCT" and "MONTO" are the strings CalcularNuevo compares, and the rounding
    /// items' order gives the indices its switch uses. The controls are added with the grid first,
    /// so docking places flpFiltros at the top, _lblInfo below it and flpBotones at the bottom, and
    /// the grid fills the rest. The amount editor allows values from -100000 to 1000000.
    /// </summary>
    private void InitializeComponent()
    {
        flpFiltros = new FlowLayoutPanel();
        tlpCeldaLista = new TableLayoutPanel();
        lblLista = new LabelControl();
        _lkpLista = new LookUpEdit();
        tlpCeldaFamilia = new TableLayoutPanel();
        lblFamilia = new LabelControl();
        _lkpFamilia = new LookUpEdit();
        tlpCeldaAjuste = new TableLayoutPanel();
        lblAjuste = new LabelControl();
        _rgTipo = new RadioGroup();
        tlpCeldaValor = new TableLayoutPanel();
        lblValor = new LabelControl();
        _spnValor = new SpinEdit();
        tlpCeldaRedondeo = new TableLayoutPanel();
        lblRedondeo = new LabelControl();
        _cmbRedondeo = new ComboBoxEdit();
        btnVistaPrevia = new SimpleButton();
        _lblInfo = new LabelControl();
        _grid = new GridControl();
        _view = new GridView();
        flpBotones = new FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        btnAplicar = new SimpleButton();
        flpFiltros.SuspendLayout();
        tlpCeldaLista.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_lkpLista.Properties).BeginInit();
        tlpCeldaFamilia.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_lkpFamilia.Properties).BeginInit();
        tlpCeldaAjuste.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_rgTipo.Properties).BeginInit();
        tlpCeldaValor.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_spnValor.Properties).BeginInit();
        tlpCeldaRedondeo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_cmbRedondeo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
        flpBotones.SuspendLayout();
        SuspendLayout();

        // flpFiltros
        flpFiltros.AutoSize = true;
        flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpFiltros.Controls.Add(tlpCeldaLista);
        flpFiltros.Controls.Add(tlpCeldaFamilia);
        flpFiltros.Controls.Add(tlpCeldaAjuste);
        flpFiltros.Controls.Add(tlpCeldaValor);
        flpFiltros.Controls.Add(tlpCeldaRedondeo);
        flpFiltros.Controls.Add(btnVistaPrevia);
        flpFiltros.Dock = DockStyle.Top;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Padding = new Padding(6, 4, 6, 0);
        flpFiltros.TabIndex = 0;

        // Lista de precios
        ConfigurarCelda(tlpCeldaLista, lblLista, _lkpLista, "tlpCeldaLista", 0);
        ConfigurarEtiqueta(lblLista, "lblLista", "Lista de precios:");
        _lkpLista.Anchor = AnchorStyles.Left;
        _lkpLista.Margin = new Padding(0, 3, 0, 3);
        _lkpLista.Name = "_lkpLista";
        _lkpLista.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
        _lkpLista.Properties.DisplayMember = "Nombre";
        _lkpLista.Properties.NullText = "(Seleccione lista)";
        _lkpLista.Properties.ShowHeader = false;
        _lkpLista.Properties.ValueMember = "IdListaPrecio";
        _lkpLista.Size = new Size(230, 20);
        _lkpLista.TabIndex = 1;

        // Familia
        ConfigurarCelda(tlpCeldaFamilia, lblFamilia, _lkpFamilia, "tlpCeldaFamilia", 1);
        ConfigurarEtiqueta(lblFamilia, "lblFamilia", "Familia:");
        _lkpFamilia.Anchor = AnchorStyles.Left;
        _lkpFamilia.Margin = new Padding(0, 3, 0, 3);
        _lkpFamilia.Name = "_lkpFamilia";
        _lkpFamilia.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
        _lkpFamilia.Properties.DisplayMember = "Nombre";
        _lkpFamilia.Properties.NullText = "(Todas)";
        _lkpFamilia.Properties.ShowHeader = false;
        _lkpFamilia.Properties.ValueMember = "IdFamilia";
        _lkpFamilia.Size = new Size(230, 20);
        _lkpFamilia.TabIndex = 1;

        // Ajuste
        ConfigurarCelda(tlpCeldaAjuste, lblAjuste, _rgTipo, "tlpCeldaAjuste", 2);
        ConfigurarEtiqueta(lblAjuste, "lblAjuste", "Ajuste:");
        _rgTipo.Anchor = AnchorStyles.Left;
        _rgTipo.EditValue = "PCT";
        _rgTipo.Margin = new Padding(0, 3, 0, 3);
        _rgTipo.Name = "_rgTipo";
        _rgTipo.Properties.GlyphAlignment = HorzAlignment.Near;
        _rgTipo.Properties.Items.AddRange(new[]
        {
            new RadioGroupItem("PCT", "Porcentaje (%)"),
            new RadioGroupItem("MONTO", "Monto ($)")
        });
        _rgTipo.Size = new Size(260, 26);
        _rgTipo.TabIndex = 1;

        // Valor
        ConfigurarCelda(tlpCeldaValor, lblValor, _spnValor, "tlpCeldaValor", 3);
        ConfigurarEtiqueta(lblValor, "lblValor", "Valor:");
        _spnValor.Anchor = AnchorStyles.Left;
        _spnValor.EditValue = 10m;
        _spnValor.Margin = new Padding(0, 3, 0, 3);
        _spnValor.Name = "_spnValor";
        _spnValor.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
        _spnValor.Properties.IsFloatValue = true;
        _spnValor.Properties.MaskSettings.Set("mask", "n2");
        _spnValor.Properties.MaxValue = 1000000m;
        _spnValor.Properties.MinValue = -100000m;
        _spnValor.Size = new Size(110, 20);
        _spnValor.TabIndex = 1;

        // Redondeo
        ConfigurarCelda(tlpCeldaRedondeo, lblRedondeo, _cmbRedondeo, "tlpCeldaRedondeo", 4);
        ConfigurarEtiqueta(lblRedondeo, "lblRedondeo", "Redondeo:");
        _cmbRedondeo.Anchor = AnchorStyles.Left;
        _cmbRedondeo.EditValue = "2 decimales";
        _cmbRedondeo.Margin = new Padding(0, 3, 0, 3);
        _cmbRedondeo.Name = "_cmbRedondeo";
        _cmbRedondeo.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
        _cmbRedondeo.Properties.Items.AddRange(new object[] { "2 decimales", "Entero (.00)", "Terminar en .90", "Terminar en .50" });
        _cmbRedondeo.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        _cmbRedondeo.Size = new Size(140, 20);
        _cmbRedondeo.TabIndex = 1;

        // btnVistaPrevia
        btnVistaPrevia.Anchor = AnchorStyles.Left;
        btnVistaPrevia.Margin = new Padding(0, 3, 12, 3);
        btnVistaPrevia.Name = "btnVistaPrevia";
        btnVistaPrevia.Size = new Size(120, 28);
        btnVistaPrevia.TabIndex = 5;
        btnVistaPrevia.Text = "Vista previa";
        btnVistaPrevia.Click += btnVistaPrevia_Click;

        // _lblInfo
        _lblInfo.Appearance.Options.UseTextOptions = true;
        _lblInfo.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        _lblInfo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _lblInfo.Dock = DockStyle.Top;
        _lblInfo.Name = "_lblInfo";
        _lblInfo.Padding = new Padding(10, 2, 10, 4);
        _lblInfo.TabIndex = 1;
        _lblInfo.Text = "Elija la lista y el ajuste, y presione «Vista previa». El precio nuevo se puede corregir renglón por renglón.";

        // _grid / _view
        _grid.Dock = DockStyle.Fill;
        _grid.MainView = _view;
        _grid.Name = "_grid";
        _grid.TabIndex = 2;
        _grid.ViewCollection.AddRange(new BaseView[] { _view });
        _view.GridControl = _grid;
        _view.Name = "_view";
        _view.OptionsBehavior.Editable = true;
        _view.OptionsView.ShowGroupPanel = false;

        // flpBotones
        flpBotones.AutoSize = true;
        flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpBotones.Controls.Add(btnCerrar);
        flpBotones.Controls.Add(btnAplicar);
        flpBotones.Dock = DockStyle.Bottom;
        flpBotones.FlowDirection = FlowDirection.RightToLeft;
        flpBotones.Name = "flpBotones";
        flpBotones.Padding = new Padding(6, 4, 6, 6);
        flpBotones.TabIndex = 3;

        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(120, 30);
        btnCerrar.TabIndex = 1;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += btnCerrar_Click;

        btnAplicar.Name = "btnAplicar";
        btnAplicar.Size = new Size(140, 30);
        btnAplicar.TabIndex = 0;
        btnAplicar.Text = "Aplicar cambios";
        btnAplicar.Click += btnAplicar_Click;

        // Formulario
        ClientSize = new Size(820, 560);
        Controls.Add(_grid);
        Controls.Add(flpBotones);
        Controls.Add(_lblInfo);
        Controls.Add(flpFiltros);
        MinimumSize = new Size(560, 400);
        Name = "FrmActualizarPreciosMasivo";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Actualización masiva de precios";
        Load += FrmActualizarPreciosMasivo_Load;

        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        tlpCeldaLista.ResumeLayout(false);
        tlpCeldaLista.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_lkpLista.Properties).EndInit();
        tlpCeldaFamilia.ResumeLayout(false);
        tlpCeldaFamilia.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_lkpFamilia.Properties).EndInit();
        tlpCeldaAjuste.ResumeLayout(false);
        tlpCeldaAjuste.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_rgTipo.Properties).EndInit();
        tlpCeldaValor.ResumeLayout(false);
        tlpCeldaValor.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_spnValor.Properties).EndInit();
        tlpCeldaRedondeo.ResumeLayout(false);
        tlpCeldaRedondeo.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_cmbRedondeo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)_view).EndInit();
        flpBotones.ResumeLayout(false);
        flpBotones.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
