using IxriZo.Core.Datos;

using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
namespace IxriZo.Trazabilidad;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;
using System.Data;
/// <summary>
/// Selector de artículos SIN configuración de trazabilidad.
/// Usado para asignar una especificación a un artículo que aún no tiene config.
/// </summary>
internal sealed class FrmSeleccionarArticuloSinConfig : XtraForm
{
    private System.ComponentModel.IContainer components = null;
    public int IdArticuloSeleccionado { get; private set; }
    public string ClaveArticulo { get; private set; } = "";
    public string NombreArticulo { get; private set; } = "";

    private SearchControl _search;
    private DevExpress.XtraGrid.GridControl _grid;
    private DevExpress.XtraGrid.Views.Grid.GridView _gridView;
    private SimpleButton _btnOk;
    private SimpleButton _btnCan;
    DataTable _dt = new DataTable();

    public FrmSeleccionarArticuloSinConfig()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        _search.EditValueChanged += (_, _) => FiltrarGrid();
        _btnCan.Click            += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // Double-click reuses the OK path, so it gets the same empty-selection warning and the
        // same return values.
        _gridView.DoubleClick    += (_, _) => BtnOk_Click(null, EventArgs.Empty);

        // On a query failure the error is only logged and the grid stays empty, so the dialog
        // still opens.
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            // Artículos activos que NO tienen registro en TrazabilidadConfig
            const string ql = @"
                    SELECT a.IdArticulo, a.Clave, a.Nombre
                    FROM Articulos a
                    WHERE ISNULL(a.Activo,1)=1
                      AND NOT EXISTS (SELECT 1 FROM TrazabilidadConfig tc WHERE tc.IdArticulo=a.IdArticulo)
                    ORDER BY a.Nombre";
            using var cmd2 = new SqlCommand(ql, cn);
            using var rd = cmd2.ExecuteReader();
            // The table is replaced before loading so the grid binds to exactly this result.
            _dt = new DataTable();
            _dt.Load(rd);
            _grid.DataSource = _dt;
        }
        catch (Exception ex) { AppLogger.Debug("[FrmSeleccionarArticuloSinConfig] " + ex.Message); }
    }

    private void FiltrarGrid()
    {
        // Split: cada palabra (separada por espacios) debe aparecer en Clave o en Nombre.
        // "llanta 4270" y "4270 llanta" encuentran lo mismo.
        var partes = TextoBusqueda.Partes(_search.Text);

        // Builds the condition for one word in one field, compared in upper case so matching
        // ignores case.
        DevExpress.Data.Filtering.CriteriaOperator Columna(string campo, string p) =>
            new DevExpress.Data.Filtering.FunctionOperator(
                DevExpress.Data.Filtering.FunctionOperatorType.Contains,
                new DevExpress.Data.Filtering.FunctionOperator(
                    DevExpress.Data.Filtering.FunctionOperatorType.Upper,
                    new DevExpress.Data.Filtering.OperandProperty(campo)),
                new DevExpress.Data.Filtering.OperandValue(p.ToUpperInvariant()));

        _gridView.ActiveFilter.Clear();
        // Clearing first means an empty or all-space search shows every row again; with no words,
        // And over an empty set would be meaningless, so it returns here before building a
        // criteria.
        if (partes.Count == 0) return;
        // And over the words, each an Or of the two fields: a row passes when every word is in
        // Clave or in Nombre, so one word may be in Clave and another in Nombre.
        _gridView.ActiveFilterCriteria = DevExpress.Data.Filtering.CriteriaOperator.And(
            partes.Select(p => DevExpress.Data.Filtering.CriteriaOperator.Or(
                Columna("Clave", p), Columna("Nombre", p))));
    }

    private void BtnOk_Click(object? s, EventArgs e)
    {
        var row = _gridView.FocusedRowHandle;

        // A negative handle means no data row has focus, including an empty list or a double-click
        // with nothing selected; the dialog stays open.
        if (row < 0)
        {
            XtraMessageBox.Show("Seleccione un artículo.", "Aviso",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // IdArticulo is read from the row though no column shows it; it comes from the query.
        IdArticuloSeleccionado = Convert.ToInt32(_gridView.GetRowCellValue(row, "IdArticulo"));
        // A null Clave or Nombre comes back as an empty string, never null.
        ClaveArticulo = _gridView.GetRowCellValue(row, "Clave")?.ToString() ?? "";
        NombreArticulo = _gridView.GetRowCellValue(row, "Nombre")?.ToString() ?? "";
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this._search = new DevExpress.XtraEditors.SearchControl();
        this._grid = new DevExpress.XtraGrid.GridControl();
        this._gridView = new DevExpress.XtraGrid.Views.Grid.GridView();
        this._btnOk = new DevExpress.XtraEditors.SimpleButton();
        this._btnCan = new DevExpress.XtraEditors.SimpleButton();
        this.Text = "Seleccionar Artículo";
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.StartPosition = FormStartPosition.CenterParent;
        this.Size = new Size(600, 440);
        this._search.Location = new Point(12, 12);
        this._search.Size = new Size(555, 22);
        this._grid.Location = new Point(12, 42);
        this._grid.Size = new Size(555, 320);
        this._grid.MainView = this._gridView;
        this._gridView.OptionsView.ShowGroupPanel = false;
        this._gridView.OptionsBehavior.Editable = false;
        this.gridColumn1 = new DevExpress.XtraGrid.Columns.GridColumn();
        this.gridColumn1.FieldName = "Clave";
        this.gridColumn1.Caption = "Clave";
        this.gridColumn1.Width = 100;
        this.gridColumn1.VisibleIndex = 0;
        this._gridView.Columns.Add(this.gridColumn1);
        this.gridColumn2 = new DevExpress.XtraGrid.Columns.GridColumn();
        this.gridColumn2.FieldName = "Nombre";
        this.gridColumn2.Caption = "Artículo";
        this.gridColumn2.Width = 400;
        this.gridColumn2.VisibleIndex = 1;
        this._gridView.Columns.Add(this.gridColumn2);
        this._btnOk.Text = "Seleccionar";
        this._btnOk.Location = new Point(380, 375);
        this._btnOk.Size = new Size(90, 28);
        this._btnOk.Appearance.BackColor = Color.FromArgb(0, 120, 215);
        this._btnOk.Appearance.ForeColor = Color.White;
        this._btnCan.Text = "Cancelar";
        this._btnCan.Location = new Point(478, 375);
        this._btnCan.Size = new Size(80, 28);
        this.Controls.AddRange(new System.Windows.Forms.Control[] { this._search, this._grid, this._btnOk, this._btnCan });
        this._btnOk.Click += new System.EventHandler(this.BtnOk_Click);
    }

    #endregion

    private GridColumn gridColumn1;
    private GridColumn gridColumn2;
}
