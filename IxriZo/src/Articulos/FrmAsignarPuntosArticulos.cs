/*
 * Lets an operator pick a filtered list of active articles and bulk-set their loyalty-point
 * factor, their "no points" flag, or both. On load, Inicializar checks that the two point columns
 * exist and records the result in _esquemaListo. Consultar builds a filtered SELECT into _dt and
 * binds it to the grid. Aplicar updates exactly the articles held in _dt, in one transaction, only
 * after schema, list, choice, permission and user confirmation checks pass. The rest of the file
 * builds the filter bar, grid, status label and action bar in code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Consultas;
using IxriZo.Core.Datos;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;

namespace IxriZo.Articulos;

public sealed class FrmAsignarPuntosArticulos : XtraForm
{
    /// <summary>
    /// Shared result set of the last Consultar. Aplicar takes its target ids from here, so rows
    /// hidden by the grid's auto-filter row are still updated.
    /// </summary>
    private readonly DataTable _dt = new();

    // True solo cuando tenemos CONFIRMADO que las dos columnas nuevas de puntos existen. Si no está
    // confirmado (columnas sin migrar, error de conexión al comprobar, etc.) la pantalla da la explicación
    // una sola vez y no deja guardar.
    private bool _esquemaListo;

    private System.ComponentModel.IContainer? components;
    private FlowLayoutPanel flpFiltros;
    private TableLayoutPanel tlpCeldaCategoria;
    private LabelControl lblCategoria;
    private CheckedComboBoxEdit _cboCategoria;
    private TableLayoutPanel tlpCeldaFamilia;
    private LabelControl lblFamilia;
    private CheckedComboBoxEdit _cboFamilia;
    private TableLayoutPanel tlpCeldaSubfamilia;
    private LabelControl lblSubfamilia;
    private CheckedComboBoxEdit _cboSubfamilia;
    private TableLayoutPanel tlpCeldaTipo;
    private LabelControl lblTipo;
    private CheckedComboBoxEdit _cboTipo;
    private TableLayoutPanel tlpCeldaProveedor;
    private LabelControl lblProveedor;
    private CheckedComboBoxEdit _cboProveedor;
    private TableLayoutPanel tlpCeldaBuscar;
    private LabelControl lblBuscar;
    private TextEdit _txtBuscar;
    private SimpleButton _btnConsultar;
    private DevExpress.XtraGrid.GridControl _grid;
    private GridView _view;
    private LabelControl _lblEstado;
    private FlowLayoutPanel flpAccion;
    private TableLayoutPanel tlpCeldaFactor;
    private CheckEdit _chkCambiarFactor;
    private SpinEdit _spnFactor;
    private TableLayoutPanel tlpCdaldaZaDa;
    private CheckEdit _chkCambiarNoDa;
    private ComboBoxEdit _cboNoDa;
    private SimpleButton _btnAplicar;

    public FrmAsignarPuntosArticulos()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        TemaTouch.AccionPrincipal(_btnAplicar);
        Helpers.UiReflujo.ScrollCuandoNoCabe(this, 160);
    }

    private void FrmAsignarPuntosArticulos_Load(object? sender, EventArgs e) => Inicializar();
    private void _btnConsultar_Click(object? sender, EventArgs e) => Consultar();
    private void _btnAplicar_Click(object? sender, EventArgs e) => Aplicar();

    /// <summary>
    /// Runs on Load. It first confirms the schema and then fills the filter combos, all on one
    /// connection.
    /// </summary>
    private void Inicializar()
    {
        var esquemaComprobado = false;
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            _esquemaListo = ReporteFiltros.ColExiste(cn, "Articulos", "FactorPuntos")
                            && ReporteFiltros.ColExiste(cn, "Articulos", "NoDaPuntos");
            // Marks that the column probe finished. The catch block relies on this to tell "schema
            // unknown" apart from "filters failed after the schema was known".
            esquemaComprobado = true;

            if (!_esquemaListo)
            {
                _lblEstado.Text = "Esta base todavía no tiene las columnas de puntos por artículo (migración V507). "
                                  + "Abra Administración → Verificar tablas y vuelva a intentar.";
                _btnAplicar.Enabled = false;
            }

            ReporteFiltros.CargarCategorias(_cboCategoria);
            ReporteFiltros.CargarFamilias(_cboFamilia);
            ReporteFiltros.CargarSubfamilias(_cboSubfamilia, Array.Empty<int>());
            ReporteFiltros.CargarProveedores(_cboProveedor);
            // Subfamilies are reloaded from whatever families are checked, so the subfamily list
            // always follows the family choice.
            _cboFamilia.EditValueChanged += (_, _) =>
                ReporteFiltros.CargarSubfamilias(_cboSubfamilia, ReporteFiltros.Seleccionados(_cboFamilia));

            // Tipo se arma con DISTINCT sobre Articulos.Tipo, igual que la consulta de filtro.
            var dtTipo = new DataTable();
            dtTipo.Columns.Add("Id", typeof(string));
            dtTipo.Columns.Add("Nombre", typeof(string));
            // When Articulos has no Tipo column, the type combo is left empty and gets disabled
            // below.
            if (ReporteFiltros.ColExiste(cn, "Articulos", "Tipo"))
            {
                var dtRaw = new DataTable();
                new SqlDataAdapter("SELECT DISTINCT LTRIM(RTRIM(Tipo)) AS Tipo FROM dbo.Articulos "
                                   + "WHERE Tipo IS NOT NULL AND LTRIM(RTRIM(Tipo))<>'' ORDER BY 1", cn).Fill(dtRaw);
                foreach (DataRow r in dtRaw.Rows)
                    dtTipo.Rows.Add(r["Tipo"].ToString(), r["Tipo"].ToString());
            }
            _cboTipo.Properties.DataSource = dtTipo;
            _cboTipo.Properties.DisplayMember = "Nombre";
            _cboTipo.Properties.ValueMember = "Id";
            _cboTipo.Enabled = dtTipo.Rows.Count > 0;
        }
        catch (Exception ex)
        {
            // Three outcomes are possible. If the schema was never checked, saving is blocked. If
            // it was confirmed, only the filter warning is shown. If it was checked and found
            // missing, the earlier message stays. The error dialog appears in every case.
            if (!esquemaComprobado)
            {
                // No se pudo comprobar el esquema: no sabemos si las columnas existen, así que no se arma el
                // UPDATE (sería pegarle a una columna que a lo mejor no existe).
                _esquemaListo = false;
                _btnAplicar.Enabled = false;
                _lblEstado.Text = "No se pudo comprobar si esta base tiene las columnas de puntos por artículo. "
                                  + "Revise la conexión y vuelva a abrir la ventana.";
            }
            else if (_esquemaListo)
            {
                // Confirmado que sí existen, pero los filtros cayeron antes — no bloqueamos.
                _lblEstado.Text = "No se pudieron leer todos los filtros; los que aparezcan vacíos "
                                  + "no se pudieron cargar.";
            }
            ErroresUi.Mostrar(this, "FrmAsignarPuntosArticulos.Inicializar", "No se pudieron cargar los filtros de artículos.", ex);
        }
    }

    /// <summary>
    /// Reads the checked items of the type combo and drops empty values. If reading throws,
    /// whatever was gathered before the exception is still returned, which may be an empty list.
    /// </summary>
    private List<string> TiposSeleccionados()
    {
        var list = new List<string>();
        try
        {
            var items = _cboTipo.Properties.GetItems();
            if (items is null) return list;
            foreach (var item in items)
                if (item is DevExpress.XtraEditors.Controls.CheckedListBoxItem { CheckState: CheckState.Checked } ci
                    && ci.Value is not null)
                    list.Add(ci.Value.ToString() ?? string.Empty);
        }
        catch { /* sin selección */ }
        return list.Where(t => t.Length > 0).ToList();
    }

    /// <summary>
    /// Rebuilds the list from scratch on every call. Each optional column and table is probed
    /// again, so the query adapts to the current database.
    /// </summary>
    private void Consultar()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            var tieneTipo  = ReporteFiltros.ColExiste(cn, "Articulos", "Tipo");
            var tieneCat   = ReporteFiltros.ColExiste(cn, "Articulos", "IdCategoria");
            var tieneFam   = ReporteFiltros.ColExiste(cn, "Articulos", "IdFamilia");
            // The subfamily column name is accepted in either casing. If neither exists, the
            // subfamily filter is skipped.
            var colSub     = ReporteFiltros.ColExiste(cn, "Articulos", "IdSubFamilia") ? "IdSubFamilia"
                           : ReporteFiltros.ColExiste(cn, "Articulos", "IdSubfamilia") ? "IdSubfamilia" : "";
            var tieneProv  = ReporteFiltros.ColExiste(cn, "Articulos", "IdProveedor");
            var tieneFamTb = ReporteFiltros.TablaExiste(cn, "Familias") && tieneFam;
            // Without confirmed point columns, the query still returns FactorPuntos (a typed NULL)
            // and NoDaPuntos (false). This keeps the grid's column set the same either way.
            var tieneFactor = _esquemaListo ? "a.FactorPuntos" : "CAST(NULL AS DECIMAL(9,4))";
            var tieneNoda = _esquemaListo ? "CAST(ISNULL(a.NoDaPuntos,0) AS BIT)" : "CAST(0 AS BIT)";

            // A NULL Activo counts as active, so only rows explicitly marked inactive are
            // excluded.
            var where = new StringBuilder("WHERE ISNULL(a.Activo,1) = 1");
            var cmd = new SqlCommand { Connection = cn };

            if (tieneCat) where.Append(ReporteFiltros.InClause("a.IdCategoria", ReporteFiltros.Seleccionados(_cboCategoria)));
            if (tieneFam) where.Append(ReporteFiltros.InClause("a.IdFamilia", ReporteFiltros.Seleccionados(_cboFamilia)));
            if (colSub.Length > 0)
                where.Append(ReporteFiltros.InClause($"a.[{colSub}]", ReporteFiltros.Seleccionados(_cboSubfamilia)));

            var tipos = TiposSeleccionados();
            // Each checked type becomes its own parameter. For example, two types give "IN
            // (@tp0,@tp1)" with matching values added to cmd.
            if (tieneTipo && tipos.Count > 0)
            {
                var pl = new List<string>();
                for (var i = 0; i < tipos.Count; i++)
                {
                    pl.Add("@tp" + i);
                    cmd.Parameters.AddWithValue("@tp" + i, tipos[i]);
                }
                where.Append($" AND LTRIM(RTRIM(a.Tipo)) IN ({string.Join(",", pl)})");
            }

            var prov = ReporteFiltros.Seleccionados(_cboProveedor);
            // The provider filter uses the article's own IdProveedor column when it exists.
            // Otherwise it uses an EXISTS against ArticulosProveedor. If neither is available, the
            // provider choice is ignored.
            if (prov.Count > 0)
            {
                if (tieneProv) where.Append(ReporteFiltros.InClause("a.IdProveedor", prov));
                else if (ReporteFiltros.TablaExiste(cn, "ArticulosProveedor"))
                    where.Append($" AND EXISTS (SELECT 1 FROM dbo.ArticulosProveedor ap "
                                 + $"WHERE ap.IdArticulo = a.IdArticulo AND ap.IdProveedor IN ({string.Join(",", prov)}))");
            }

            var texto = (_txtBuscar.EditValue?.ToString() ?? string.Empty).Trim();
            // A blank search box adds no condition. Otherwise one @busca parameter is matched
            // against both Clave and Nombre.
            if (texto.Length > 0)
            {
                where.Append(" AND (a.Clave LIKE @busca OR a.Nombre LIKE @busca)");
                cmd.Parameters.AddWithValue("@busca", TextoBusqueda.ParametroLikeContiene(texto));
            }

            cmd.CommandText = $@"
SELECT a.IdArticulo,
       a.Clave,
       a.Nombre,
       {(tieneFamTb ? "ISNULL(f.Nombre,'')" : "''")} AS Familia,
       {(tieneTipo  ? "ISNULL(a.Tipo,'')"   : "''")} AS Tipo,
       {tieneFactor} AS FactorPuntos,
       {tieneNoda}   AS NoDaPuntos
FROM dbo.Articulos a
{(tieneFamTb ? "LEFT JOIN dbo.Familias f ON f.IdFamilia = a.IdFamilia" : "")}
{where}
ORDER BY a.Nombre";
            cmd.CommandTimeout = 120;

            // Columns are cleared as well as rows because the selected expressions can vary
            // between runs. Fill then recreates the schema from the query.
            _dt.Clear();
            _dt.Columns.Clear();
            new SqlDataAdapter(cmd).Fill(_dt);
            _grid.DataSource = _dt;
            // Grid columns are regenerated from _dt, so captions, formats and the count summary
            // must be reapplied after every query.
            _view.PopulateColumns();

            var cId = _view.Columns["IdArticulo"];
            if (cId is not null) cId.Visible = false;

            var cFactor = _view.Columns["FactorPuntos"];
            if (cFactor is not null)
            {
                cFactor.Caption = "Factor de puntos";
                cFactor.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                cFactor.DisplayFormat.FormatString = "n2";
            }
            var cNoda = _view.Columns["NoDaPuntos"];
            if (cNoda is not null) cNoda.Caption = "No da puntos";

            var cNombre = _view.Columns["Nombre"];
            if (cNombre is not null)
            {
                cNombre.Width = 320;
                cNombre.Summary.Add(DevExpress.Data.SummaryItemType.Count, "Nombre", "Artículos: {0}");
            }
            _view.BestFitColumns();

            _lblEstado.Text = _dt.Rows.Count == 0
                ? "Ningún artículo cumple los filtros."
                : $"{_dt.Rows.Count:N0} artículo(s) en la lista. Marque qué cambiar y presione Aplicar.";
        }
        catch (Exception ex)
        {
            // On failure the list is emptied. This makes Aplicar refuse to act on rows from an
            // earlier query.
            _grid.DataSource = null;
            _dt.Clear();
            _dt.Columns.Clear();
            _lblEstado.Text = "No se pudo consultar la lista de artículos; quedó vacía y no hay nada que aplicar.";
            ErroresUi.Mostrar(this, "FrmAsignarPuntosArticulos.Consultar", "No se pudo consultar la lista de artículos.", ex);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// The guards run in a fixed order: schema ready, list not empty, at least one change chosen,
    /// then permission. Only after all four does the confirmation dialog appear.
    /// </summary>
    private void Aplicar()
    {
        if (!_esquemaListo)
        {
            XtraMessageBox.Show("No se puede aplicar: esta base no tiene las columnas de puntos por "
                + "artículo (migración V507) o no se pudo comprobar. Abra Administración → Verificar tablas, o "
                + "revise la conexión, y vuelva a abrir la ventana.", "Asignar puntos",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_dt.Rows.Count == 0)
        {
            XtraMessageBox.Show("Primero consulte: la lista es lo que se va a cambiar.",
                "Asignar puntos", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!_chkCambiarFactor.Checked && !_chkCambiarNoDa.Checked)
        {
            XtraMessageBox.Show("Marque qué se va a cambiar: el factor de puntos, la casilla "
                + "«No da puntos», o los dos.", "Asignar puntos", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_ART_EDITAR", "Asignar puntos de lealtad a artículos"))
            return;

        // An unchecked factor becomes 0. That only feeds the flag below and is never written,
        // because the SET clause omits FactorPuntos in that case.
        var factor = _chkCambiarFactor.Checked ? Convert.ToDecimal(_spnFactor.Value) : 0m;
        // Both 0 and 1 mean the general rate and are stored as NULL. A value of 1.5 is stored as
        // 1.5 and shown as "1.50 (más puntos…)", while 0.5 is shown as "menos".
        var noSePuedeFactor = factor <= 0 || factor == 1m; // 0 o 1 = tarifa general tal cual, se guarda vacío
        // Index 0 is the first item, "Sí (no dan puntos)", so choosing it sets NoDaPuntos to true.
        var nodaNueva = _cboNoDa.SelectedIndex == 0;

        var texto = new StringBuilder();
        texto.AppendLine($"Se van a cambiar {_dt.Rows.Count:N0} artículo(s):");
        if (_chkCambiarFactor.Checked)
            texto.AppendLine(noSePuedeFactor
                ? " • Factor de puntos → tarifa general (sin factor)"
                : $" • Factor de puntos → {factor:N2} ({(factor > 1 ? "más" : "menos")} puntos que la tarifa general)");
        if (_chkCambiarNoDa.Checked)
            texto.AppendLine(nodaNueva
                ? " • «No da puntos» → SÍ (dejan de acumular)"
                : " • «No da puntos» → NO (vuelven a acumular)");
        texto.AppendLine();
        texto.Append("Los tickets ya cobrados no cambian. ¿Continuar?");
        // The default button is No, so pressing Enter cancels.
        if (XtraMessageBox.Show(texto.ToString(), "Asignar puntos",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        // Ids are deduplicated so the same article is not sent twice in one batch.
        var ids = _dt.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["IdArticulo"])).Distinct().ToList();
        var afectados = 0;
        var confirmado = false;
        try
        {
            Cursor = Cursors.WaitCursor;
            using var cn = SqlConnectionFactory.OpenNew();
            // All batches share this transaction. If any batch throws, the transaction is disposed
            // without Commit and nothing is saved.
            using var tran = cn.BeginTransaction();
            var sets = new List<string>();
            if (_chkCambiarFactor.Checked) sets.Add("FactorPuntos = @factor");
            if (_chkCambiarNoDa.Checked) sets.Add("NoDaPuntos = @noda");

            // Por tandas de 500 ids en vez de uno por fila: un WHERE IN por tanda.
            for (var i = 0; i < ids.Count; i += 500)
            {
                var tanda = ids.Skip(i).Take(500).ToList();
                using var cmd = new SqlCommand { Connection = cn, Transaction = tran, CommandTimeout = 120 };
                var pids = new List<string>();
                for (var j = 0; j < tanda.Count; j++)
                {
                    pids.Add("@id" + j);
                    cmd.Parameters.AddWithValue("@id" + j, tanda[j]);
                }
                // factor 1 o 0 = tarifa general SIN factor: se guarda vacío.
                cmd.Parameters.AddWithValue("@factor", noSePuedeFactor ? DBNull.Value : factor);
                cmd.Parameters.AddWithValue("@noda", nodaNueva);
                cmd.CommandText = $"UPDATE dbo.Articulos SET {string.Join(", ", sets)} "
                                  + $"WHERE IdArticulo IN ({string.Join(",", pids)})";
                // The affected counts are summed across batches, and this total is what the log
                // and the final message report.
                afectados += cmd.ExecuteNonQuery();
            }

            tran.Commit();
            confirmado = true; // el cambio ya está guardado: lo que siga (log, refresco de caché) no revierte nada
            // The article cache is cleared only after commit, so it is never invalidated for a
            // change that was not saved.
            ArticuloCache.Limpiar();

            AppLogger.Info($"[AsignarPuntosArticulos] {Program.UsuarioActual?.Usuario ?? "?"} cambió {afectados} "
                           + "artículo(s): "
                           + (_chkCambiarFactor.Checked
                               ? (noSePuedeFactor ? "factor=NULL " : "factor=" + factor.ToString(CultureInfo.InvariantCulture) + " ")
                               : "")
                           + (_chkCambiarNoDa.Checked ? $"NoDaPuntos={(nodaNueva ? 1 : 0)} " : "")
                           + $"filtros: cat={string.Join("/", ReporteFiltros.Seleccionados(_cboCategoria))} "
                           + $"fam={string.Join("/", ReporteFiltros.Seleccionados(_cboFamilia))} "
                           + $"sub={string.Join("/", ReporteFiltros.Seleccionados(_cboSubfamilia))} "
                           + $"prov={string.Join("/", ReporteFiltros.Seleccionados(_cboProveedor))} "
                           + $"tipo={string.Join("/", TiposSeleccionados())} texto='{_txtBuscar.EditValue}'");
            XtraMessageBox.Show($"Listo: se actualizaron {afectados:N0} artículo(s).",
                "Asignar puntos", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Re-querying reloads _dt, so the grid shows the stored values.
            Consultar(); // así queda visible cómo quedó
        }
        catch (Exception ex)
        {
            // The message depends on confirmado. After a commit it says the points were applied
            // and that a later step failed; before a commit it says nothing was saved.
            ErroresUi.Mostrar(this, "FrmAsignarPuntosArticulos.Aplicar", confirmado
                ? "Los puntos SÍ se aplicaron (" + afectados.ToString("N0") + " artículo(s)), pero falló lo que sigue "
                  + "(avisar a la caja o volver a consultar). Presione Consultar para ver cómo quedaron."
                : "No se aplicaron los puntos. El cambio va en UNA transacción: se guarda completo o no se guarda.",
                ex, $"articulos={ids.Count} confirmado={confirmado}");
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Lays out one two-column, one-row auto-sized cell with a caption control on the left and an
    /// editor on the right. The right margin of 12 separates consecutive cells in the flow panels.
    /// </summary>
    private static TableLayoutPanel ArmarCelda(TableLayoutPanel celda, Control izquierda, Control derecha, string nombre, int tabIndex)
    {
        celda.Anchor = AnchorStyles.Left;
        celda.AutoSize = true;
        celda.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        celda.ColumnCount = 2;
        celda.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        celda.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        celda.Controls.Add(izquierda, 0, 0);
        celda.Controls.Add(derecha, 1, 0);
        celda.Margin = new Padding(0, 3, 12, 3);
        celda.Name = nombre;
        celda.RowCount = 1;
        celda.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        celda.TabIndex = tabIndex;
        return celda;
    }

    /// <summary>
    /// Sets up a caption label. Its TabIndex of 0 places it before the editor in the same cell.
    /// </summary>
    private static void ArmarEtiqueta(LabelControl etiqueta, string nombre, string texto)
    {
        etiqueta.Anchor = AnchorStyles.Left;
        etiqueta.Margin = new Padding(0, 3, 6, 3);
        etiqueta.Name = nombre;
        etiqueta.TabIndex = 0;
        etiqueta.Text = texto;
    }

    /// <summary>
    /// Sets up a multi-select filter combo with a "select all" entry. Its TabIndex of 1 places it
    /// after its label within the cell.
    /// </summary>
    private static void ArmarCombo(CheckedComboBoxEdit combo, string nombre)
    {
        combo.Anchor = AnchorStyles.Left;
        combo.Margin = new Padding(0, 3, 0, 3);
        combo.Name = nombre;
        combo.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
        combo.Properties.SelectAllItemVisible = true;
        combo.Size = new System.Drawing.Size(190, 20);
        combo.TabIndex = 1;
    }

    /// <summary>
    /// Builds the whole UI in code. Layout and initialization are suspended first and resumed in
    /// the same pairs at the end.
    /// </summary>
    private void InitializeComponent()
    {
        flpFiltros = new FlowLayoutPanel();
        tlpCeldaCategoria = new TableLayoutPanel();
        lblCategoria = new LabelControl();
        _cboCategoria = new CheckedComboBoxEdit();
        tlpCeldaFamilia = new TableLayoutPanel();
        lblFamilia = new LabelControl();
        _cboFamilia = new CheckedComboBoxEdit();
        tlpCeldaSubfamilia = new TableLayoutPanel();
        lblSubfamilia = new LabelControl();
        _cboSubfamilia = new CheckedComboBoxEdit();
        tlpCeldaTipo = new TableLayoutPanel();
        lblTipo = new LabelControl();
        _cboTipo = new CheckedComboBoxEdit();
        tlpCeldaProveedor = new TableLayoutPanel();
        lblProveedor = new LabelControl();
        _cboProveedor = new CheckedComboBoxEdit();
        tlpCeldaBuscar = new TableLayoutPanel();
        lblBuscar = new LabelControl();
        _txtBuscar = new TextEdit();
        _btnConsultar = new SimpleButton();
        _grid = new DevExpress.XtraGrid.GridControl();
        _view = new GridView();
        _lblEstado = new LabelControl();
        flpAccion = new FlowLayoutPanel();
        tlpCeldaFactor = new TableLayoutPanel();
        _chkCambiarFactor = new CheckEdit();
        _spnFactor = new SpinEdit();
        tlpCdaldaZaDa = new TableLayoutPanel();
        _chkCambiarNoDa = new CheckEdit();
        _cboNoDa = new ComboBoxEdit();
        _btnAplicar = new SimpleButton();
        flpFiltros.SuspendLayout();
        tlpCeldaCategoria.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_cboCategoria.Properties).BeginInit();
        tlpCeldaFamilia.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_cboFamilia.Properties).BeginInit();
        tlpCeldaSubfamilia.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_cboSubfamilia.Properties).BeginInit();
        tlpCeldaTipo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_cboTipo.Properties).BeginInit();
        tlpCeldaProveedor.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_cboProveedor.Properties).BeginInit();
        tlpCeldaBuscar.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_txtBuscar.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
        flpAccion.SuspendLayout();
        tlpCeldaFactor.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_chkCambiarFactor.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_spnFactor.Properties).BeginInit();
        tlpCdaldaZaDa.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_chkCambiarNoDa.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_cboNoDa.Properties).BeginInit();
        SuspendLayout();

        // flpFiltros
        flpFiltros.AutoSize = true;
        flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpFiltros.Controls.Add(tlpCeldaCategoria);
        flpFiltros.Controls.Add(tlpCeldaFamilia);
        flpFiltros.Controls.Add(tlpCeldaSubfamilia);
        flpFiltros.Controls.Add(tlpCeldaTipo);
        flpFiltros.Controls.Add(tlpCeldaProveedor);
        flpFiltros.Controls.Add(tlpCeldaBuscar);
        flpFiltros.Controls.Add(_btnConsultar);
        flpFiltros.Dock = DockStyle.Top;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Padding = new Padding(8, 4, 8, 4);
        flpFiltros.TabIndex = 0;

        // Celdas de filtro
        ArmarCelda(tlpCeldaCategoria, lblCategoria, _cboCategoria, "tlpCeldaCategoria", 0);
        ArmarEtiqueta(lblCategoria, "lblCategoria", "Categoría:");
        ArmarCombo(_cboCategoria, "_cboCategoria");

        ArmarCelda(tlpCeldaFamilia, lblFamilia, _cboFamilia, "tlpCeldaFamilia", 1);
        ArmarEtiqueta(lblFamilia, "lblFamilia", "Familia:");
        ArmarCombo(_cboFamilia, "_cboFamilia");

        ArmarCelda(tlpCeldaSubfamilia, lblSubfamilia, _cboSubfamilia, "tlpCeldaSubfamilia", 2);
        ArmarEtiqueta(lblSubfamilia, "lblSubfamilia", "Subfamilia:");
        ArmarCombo(_cboSubfamilia, "_cboSubfamilia");

        ArmarCelda(tlpCeldaTipo, lblTipo, _cboTipo, "tlpCeldaTipo", 3);
        ArmarEtiqueta(lblTipo, "lblTipo", "Tipo:");
        ArmarCombo(_cboTipo, "_cboTipo");

        ArmarCelda(tlpCeldaProveedor, lblProveedor, _cboProveedor, "tlpCeldaProveedor", 4);
        ArmarEtiqueta(lblProveedor, "lblProveedor", "Proveedor:");
        ArmarCombo(_cboProveedor, "_cboProveedor");

        ArmarCelda(tlpCeldaBuscar, lblBuscar, _txtBuscar, "tlpCeldaBuscar", 5);
        ArmarEtiqueta(lblBuscar, "lblBuscar", "Buscar:");
        _txtBuscar.Anchor = AnchorStyles.Left;
        _txtBuscar.Margin = new Padding(0, 3, 0, 3);
        _txtBuscar.Name = "_txtBuscar";
        _txtBuscar.Properties.NullValuePrompt = "clave o nombre";
        _txtBuscar.Size = new System.Drawing.Size(190, 20);
        _txtBuscar.TabIndex = 1;

        // _btnConsultar
        _btnConsultar.Anchor = AnchorStyles.Left;
        _btnConsultar.Margin = new Padding(0, 3, 12, 3);
        _btnConsultar.Name = "_btnConsultar";
        _btnConsultar.Size = new System.Drawing.Size(110, 26);
        _btnConsultar.TabIndex = 6;
        _btnConsultar.Text = "Consultar";
        _btnConsultar.Click += _btnConsultar_Click;

        // _grid
        _grid.Dock = DockStyle.Fill;
        _grid.MainView = _view;
        _grid.Name = "_grid";
        _grid.TabIndex = 1;
        _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });

        // _view
        _view.GridControl = _grid;
        _view.Name = "_view";
        _view.OptionsBehavior.Editable = false;
        _view.OptionsView.ShowAutoFilterRow = true;
        _view.OptionsView.ShowFooter = true;
        _view.OptionsView.ShowGroupPanel = false;

        // _lblEstado
        _lblEstado.Appearance.Options.UseTextOptions = true;
        _lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _lblEstado.Dock = DockStyle.Bottom;
        _lblEstado.Name = "_lblEstado";
        _lblEstado.Padding = new Padding(10, 4, 10, 2);
        _lblEstado.TabIndex = 2;
        _lblEstado.Text = "Elija filtros y presione Consultar. La lista es lo que se va a cambiar.";

        // flpAccion
        flpAccion.AutoSize = true;
        flpAccion.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpAccion.Controls.Add(tlpCeldaFactor);
        flpAccion.Controls.Add(tlpCdaldaZaDa);
        flpAccion.Controls.Add(_btnAplicar);
        flpAccion.Dock = DockStyle.Bottom;
        flpAccion.Name = "flpAccion";
        flpAccion.Padding = new Padding(8, 2, 8, 6);
        flpAccion.TabIndex = 3;

        // tlpCeldaFactor
        ArmarCelda(tlpCeldaFactor, _chkCambiarFactor, _spnFactor, "tlpCeldaFactor", 0);

        // _chkCambiarFactor
        _chkCambiarFactor.Anchor = AnchorStyles.Left;
        _chkCambiarFactor.Margin = new Padding(0, 3, 6, 3);
        _chkCambiarFactor.Name = "_chkCambiarFactor";
        _chkCambiarFactor.Properties.Caption = "Cambiar el factor de puntos a:";
        _chkCambiarFactor.Size = new System.Drawing.Size(226, 20);
        _chkCambiarFactor.TabIndex = 0;

        // _spnFactor
        _spnFactor.Anchor = AnchorStyles.Left;
        _spnFactor.EditValue = 1m;
        _spnFactor.Margin = new Padding(0, 3, 0, 3);
        _spnFactor.Name = "_spnFactor";
        _spnFactor.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
        _spnFactor.Properties.EditMask = "n2";
        _spnFactor.Properties.Increment = 0.5m;
        _spnFactor.Properties.IsFloatValue = true;
        _spnFactor.Properties.MaxValue = 100m;
        _spnFactor.Properties.MinValue = 0m;
        _spnFactor.Size = new System.Drawing.Size(110, 20);
        _spnFactor.TabIndex = 1;
        _spnFactor.ToolTip = "Multiplica la tarifa general: 2 = el doble de puntos, 0.5 = la mitad. 1 o 0 = tarifa general tal cual (se guarda vacío). Para que NO den puntos use la casilla de abajo.";

        // tlpCdaldaZaDa
        ArmarCelda(tlpCdaldaZaDa, _chkCambiarNoDa, _cboNoDa, "tlpCdaldaZaDa", 1);

        // _chkCambiarNoDa
        _chkCambiarNoDa.Anchor = AnchorStyles.Left;
        _chkCambiarNoDa.Margin = new Padding(0, 3, 6, 3);
        _chkCambiarNoDa.Name = "_chkCambiarNoDa";
        _chkCambiarNoDa.Properties.Caption = "Cambiar «No da puntos» a:";
        _chkCambiarNoDa.Size = new System.Drawing.Size(226, 20);
        _chkCambiarNoDa.TabIndex = 0;

        // _cboNoDa
        _cboNoDa.Anchor = AnchorStyles.Left;
        _cboNoDa.EditValue = "Sí (no dan puntos)";
        _cboNoDa.Margin = new Padding(0, 3, 0, 3);
        _cboNoDa.Name = "_cboNoDa";
        _cboNoDa.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
        _cboNoDa.Properties.Items.AddRange(new object[] { "Sí (no dan puntos)", "No (sí dan puntos)" });
        _cboNoDa.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        _cboNoDa.Size = new System.Drawing.Size(190, 20);
        _cboNoDa.TabIndex = 1;

        // _btnAplicar
        _btnAplicar.Anchor = AnchorStyles.Left;
        _btnAplicar.Margin = new Padding(0, 3, 12, 3);
        _btnAplicar.Name = "_btnAplicar";
        _btnAplicar.Size = new System.Drawing.Size(280, 28);
        _btnAplicar.TabIndex = 2;
        _btnAplicar.Text = "Aplicar a los artículos de la lista";
        _btnAplicar.Click += _btnAplicar_Click;

        // FrmAsignarPuntosArticulos
        ClientSize = new System.Drawing.Size(1180, 680);
        Controls.Add(_grid);
        Controls.Add(_lblEstado);
        Controls.Add(flpAccion);
        Controls.Add(flpFiltros);
        Name = "FrmAsignarPuntosArticulos";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Asignar puntos a artículos";
        WindowState = FormWindowState.Maximized;
        Load += FrmAsignarPuntosArticulos_Load;

        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        tlpCeldaCategoria.ResumeLayout(false);
        tlpCeldaCategoria.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_cboCategoria.Properties).EndInit();
        tlpCeldaFamilia.ResumeLayout(false);
        tlpCeldaFamilia.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_cboFamilia.Properties).EndInit();
        tlpCeldaSubfamilia.ResumeLayout(false);
        tlpCeldaSubfamilia.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_cboSubfamilia.Properties).EndInit();
        tlpCeldaTipo.ResumeLayout(false);
        tlpCeldaTipo.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_cboTipo.Properties).EndInit();
        tlpCeldaProveedor.ResumeLayout(false);
        tlpCeldaProveedor.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_cboProveedor.Properties).EndInit();
        tlpCeldaBuscar.ResumeLayout(false);
        tlpCeldaBuscar.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_txtBuscar.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)_view).EndInit();
        flpAccion.ResumeLayout(false);
        flpAccion.PerformLayout();
        tlpCeldaFactor.ResumeLayout(false);
        tlpCeldaFactor.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_chkCambiarFactor.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_spnFactor.Properties).EndInit();
        tlpCdaldaZaDa.ResumeLayout(false);
        tlpCdaldaZaDa.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_chkCambiarNoDa.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_cboNoDa.Properties).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
