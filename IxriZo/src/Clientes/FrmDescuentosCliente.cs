/*
 * Edits a client's negotiated discount rules in a grid and saves them as one complete set. On load
 * it builds the editors, reads the client's existing rules into an in-memory table bound to the
 * grid, and wires grid events so the concept column's editor follows each row's scope. Adding and
 * removing rows only touches that table. Saving checks the rows, stops if two rows target the same
 * scope and concept, and sends the whole list to DescuentoClienteRepo.Guardar.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Clientes;
using IxriZo.Helpers;

namespace IxriZo.Clientes;

public sealed class FrmDescuentosCliente : XtraForm
{
    private readonly int _idCliente;
    private System.ComponentModel.IContainer? components;
    private DevExpress.XtraGrid.GridControl _grid = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView _view = null!;
    /// <summary>
    /// Backing table with columns Ambito (the AmbitoDescuento value as int), IdAmbito and
    /// Porcentaje, created in InitializeComponent; the grid is bound to it, so grid edits land
    /// here.
    /// </summary>
    private DataTable _dt = null!;
    private LabelControl _lblAviso = null!;
    private PanelControl pie = null!;
    private SimpleButton btnAgregar = null!;
    private SimpleButton btnQuitar = null!;
    private SimpleButton btnGuardar = null!;
    private SimpleButton btnCerrar = null!;

    /// <summary>
    /// Shared editor for the Ambito column, filled by ArmarEditores with the four scopes.
    /// </summary>
    private readonly RepositoryItemLookUpEdit _cboAmbito = new();
    /// <summary>
    /// One concept lookup per scope, keyed by AmbitoDescuento; the CustomRowCellEdit handler picks
    /// from it row by row.
    /// </summary>
    private readonly Dictionary<AmbitoDescuento, RepositoryItemLookUpEdit> _cboConcepto = new();

    public FrmDescuentosCliente(int idCliente)
    {
        InitializeComponent();
        _idCliente = idCliente;
        btnAgregar.Click += (_, _) => Agregar();
        btnQuitar.Click += (_, _) => Quitar();
        btnGuardar.Click += (_, _) => Guardar();
        btnCerrar.Click += (_, _) => Close();
        // Cargar runs on Load, once InitializeComponent has already created _dt, _view and the
        // grid.
        Load += (_, _) => Cargar();
    }

    private void Cargar()
    {
        try
        {
            // Editors are built before rows are added so that loaded scope and concept ids already
            // have lists to show their names from.
            ArmarEditores();
            _dt.Rows.Clear();

            var reglas = DescuentoClienteRepo.Leer(_idCliente, out bool error);

            // On a read error the load goes on with whatever reglas holds, so the user is warned
            // before saving over the stored rules.
            if (error)
                XtraMessageBox.Show(
                    "No se pudo leer el convenio de este cliente. Guardar desde aquí REEMPLAZA lo que haya, " +
                    "así que revise antes de guardar.",
                    "Descuentos del cliente", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            foreach (var r in reglas)
                _dt.Rows.Add((int)r.Ambito, r.IdAmbito, r.Porcentaje);

            var cAmbito = _view.Columns["Ambito"];
            if (cAmbito is not null)
            {
                cAmbito.Caption = "Se pacta por";
                cAmbito.Width = 130;
                cAmbito.ColumnEdit = _cboAmbito;
            }
            var cId = _view.Columns["IdAmbito"];
            if (cId is not null) { cId.Caption = "Concepto"; cId.Width = 320; }
            var cPct = _view.Columns["Porcentaje"];
            if (cPct is not null)
            {
                cPct.Caption = "Descuento %";
                cPct.Width = 110;
                cPct.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                cPct.DisplayFormat.FormatString = "n2";
                cPct.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            }

            // For a row whose Ambito is Familia, the concept cell gets the Familias lookup; an
            // empty Ambito becomes 0, and if that value has no entry the column keeps its default
            // editor.
            _view.CustomRowCellEdit += (_, e) =>
            {
                if (e.Column?.FieldName != "IdAmbito") return;
                var v = _view.GetRowCellValue(e.RowHandle, "Ambito");
                var amb = v is null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
                if (_cboConcepto.TryGetValue((AmbitoDescuento)amb, out var rep))
                    e.RepositoryItem = rep;
            };
            // A concept id belongs to one scope's table, so changing the scope clears it rather
            // than leaving an id that would point into another list.
            _view.CellValueChanged += (_, e) =>
            {
                if (e.Column?.FieldName == "Ambito")
                    _view.SetRowCellValue(e.RowHandle, "IdAmbito", DBNull.Value);
            };
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, "FrmDescuentosCliente.Cargar",
                "No se pudieron cargar los descuentos pactados. La lista de abajo NO es el convenio de este cliente.",
                ex);
        }
    }

    private void ArmarEditores()
    {
        var lkAmbito = new DataTable();
        lkAmbito.Columns.Add("Id", typeof(int));
        lkAmbito.Columns.Add("Nombre", typeof(string));
        // Scope options appear in this fixed order, from most specific to least, matching the
        // notice shown above the grid.
        foreach (var a in new[] { AmbitoDescuento.Articulo, AmbitoDescuento.Subfamilia,
                                   AmbitoDescuento.Familia, AmbitoDescuento.Categoria })
            lkAmbito.Rows.Add((int)a, Capitalizar(DescuentoClienteArticulo.Texto(a)));

        _cboAmbito.DataSource = lkAmbito;
        _cboAmbito.ValueMember = "Id";
        _cboAmbito.DisplayMember = "Nombre";
        _cboAmbito.NullText = "(elija)";
        _cboAmbito.Columns.Clear();
        _cboAmbito.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Se pacta por"));

        // One connection serves all four queries and is disposed when the method ends.
        using var cnn = SqlConnectionFactory.OpenNew("ArmarEditores");
        // Articles show Clave and Nombre joined by two spaces; unlike the other three lists, this
        // query does not filter on Activo.
        _cboConcepto[AmbitoDescuento.Articulo]    = Lookup(cnn, "SELECT IdArticulo AS Id, ISNULL(Clave,'') + '  ' + ISNULL(Nombre,'') AS Nombre FROM dbo.Articulos ORDER BY Nombre");
        _cboConcepto[AmbitoDescuento.Familia]     = Lookup(cnn, "SELECT IdFamilia AS Id, ISNULL(Nombre,'') AS Nombre FROM dbo.Familias WHERE ISNULL(Activo,1) = 1 ORDER BY Nombre");
        _cboConcepto[AmbitoDescuento.Subfamilia]  = Lookup(cnn, "SELECT IdSubFamilia AS Id, ISNULL(Nombre,'') AS Nombre FROM dbo.Subfamilias WHERE ISNULL(Activo,1) = 1 ORDER BY Nombre");
        _cboConcepto[AmbitoDescuento.Categoria]   = Lookup(cnn, "SELECT IdCategoria AS Id, ISNULL(Nombre,'') AS Nombre FROM dbo.Categorias WHERE ISNULL(Activo,1) = 1 ORDER BY Nombre");
    }

    private static RepositoryItemLookUpEdit Lookup(SqlConnection cnn, string sql)
    {
        var rep = new RepositoryItemLookUpEdit
        {
            ValueMember = "Id",
            DisplayMember = "Nombre",
            NullText = "(elija)",
            BestFitMode = DevExpress.XtraEditors.Controls.BestFitMode.BestFitResizePopup
        };
        rep.Columns.Clear();
        rep.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Concepto"));
        var dt = new DataTable();
        // A failed query is only logged, so that scope's dropdown ends up empty instead of
        // stopping the form from loading.
        try { using var da = new SqlDataAdapter(sql, cnn); da.Fill(dt); }
        catch (Exception ex) { AppLogger.Debug($"[FrmDescuentosCliente] {ex.Message}"); }
        rep.DataSource = dt;
        return rep;
    }

    /// <summary>
    /// Upper-cases only the first character, e.g. "familia" becomes "Familia"; an empty string is
    /// returned as is.
    /// </summary>
    private static string Capitalizar(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private void Agregar()
    {
        // A new row starts with no scope, no concept and 0 %; Guardar skips it until both are
        // chosen.
        _dt.Rows.Add(DBNull.Value, DBNull.Value, 0m);
    }

    private void Quitar()
    {
        // Commits any open cell edit before deleting; a negative handle means no real data row is
        // focused, so nothing is removed.
        _view.CloseEditor();
        var h = _view.FocusedRowHandle;
        if (h >= 0) _view.DeleteRow(h);
    }

    private void Guardar()
    {
        // Both calls push the value still being typed into _dt, otherwise the last edit would be
        // missed by the loop below.
        _view.CloseEditor();
        _view.UpdateCurrentRow();

        var reglas = new List<ReglaDescuentoCliente>();
        var vistos = new HashSet<string>();
        foreach (DataRow r in _dt.Rows)
        {
            if (r.RowState == DataRowState.Deleted) continue;
            if (r["Ambito"] == DBNull.Value || r["IdAmbito"] == DBNull.Value) continue;
            var amb = (AmbitoDescuento)Convert.ToInt32(r["Ambito"]);
            var idA = Convert.ToInt32(r["IdAmbito"]);
            var pct = r["Porcentaje"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Porcentaje"]);
            // Rows with a concept id of zero or less are dropped without notice.
            if (idA <= 0) continue;
            // The key joins scope and id, e.g. "Familia|12"; the first repeat aborts the whole
            // save before anything is written.
            if (!vistos.Add(amb + "|" + idA))
            {
                XtraMessageBox.Show(
                    $"Hay dos renglones para el mismo concepto ({DescuentoClienteArticulo.Texto(amb)}). " +
                    "Deje uno solo: dos pactos para lo mismo no se suman, y el sistema tendría que elegir por su cuenta cuál cobrar.",
                    "Descuentos del cliente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            reglas.Add(new ReglaDescuentoCliente(0, amb, idA, pct));
        }

        try
        {
            // The full list goes out in one call, and an empty list is allowed: per the message,
            // the client then falls back to the fixed discount on their record.
            DescuentoClienteRepo.Guardar(_idCliente, reglas);
            XtraMessageBox.Show(
                reglas.Count == 0
                    ? "Se quitó el convenio. Este cliente vuelve a cobrarse con el descuento fijo de su ficha."
                    : $"Se guardaron {reglas.Count} descuento(s) pactado(s).",
                "Descuentos del cliente", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Lets the caller see that a save went through.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, "FrmDescuentosCliente.Guardar",
                "No se pudo guardar el convenio. El cliente sigue con los descuentos que ya tenía.",
                ex);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The grid is added before the label and the panel, so WinForms docks the top label and bottom
    /// panel first and the grid fills the space left between them.
    /// </summary>
    private void InitializeComponent()
    {
        _grid = new DevExpress.XtraGrid.GridControl();
        _view = new DevExpress.XtraGrid.Views.Grid.GridView();
        _dt = new DataTable();
        _lblAviso = new LabelControl();
        this.Text = "Descuentos pactados con el cliente";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.ClientSize = new Size(720, 520);
        this.MinimumSize = new Size(560, 380);

        pie = new PanelControl { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 46 };
        btnAgregar = new SimpleButton { Text = "Agregar", Width = 100, Left = 10, Top = 8 };
        btnQuitar = new SimpleButton { Text = "Quitar", Width = 100, Left = 118, Top = 8 };
        btnGuardar = new SimpleButton { Text = "Guardar", Width = 110, Left = 470, Top = 8 };
        btnCerrar = new SimpleButton { Text = "Cancelar", Width = 100, Left = 588, Top = 8 };
        pie.Controls.AddRange(new System.Windows.Forms.Control[] { btnAgregar, btnQuitar, btnGuardar, btnCerrar });

        _lblAviso.Dock = System.Windows.Forms.DockStyle.Top;
        _lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        _lblAviso.Height = 56;
        _lblAviso.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
        _lblAviso.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblAviso.Text = "Gana la regla MÁS ESPECÍFICA y las reglas NO se suman: si pacta 10 % en una familia " +
                         "y 3 % en un artículo de esa familia, ese artículo se cobra al 3 %, no al 13 %. " +
                         "Lo que no alcance ninguna regla se cobra con el descuento fijo de la ficha del cliente.";

        _dt.Columns.Add("Ambito", typeof(int));
        _dt.Columns.Add("IdAmbito", typeof(int));
        _dt.Columns.Add("Porcentaje", typeof(decimal));
        _grid.Dock = System.Windows.Forms.DockStyle.Fill;
        _grid.MainView = _view;
        _view.GridControl = _grid;
        _view.OptionsView.ShowGroupPanel = false;
        _grid.DataSource = _dt;

        this.Controls.Add(_grid);
        this.Controls.Add(_lblAviso);
        this.Controls.Add(pie);
    }
}
