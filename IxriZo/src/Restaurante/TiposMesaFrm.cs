/*
 * Shows the active table types with their time-based tariff in a read-only grid. Each load turns
 * the service's raw columns into readable text columns, then hides the raw ones. Loading the form
 * fills the grid. New and Edit open an edit dialog and reload only when it returns OK. Deactivate
 * asks for confirmation, calls the service and reloads. TextoModo and NombreArticulo are internal
 * static, so other code can use them without a form instance.
 */
using System.Data;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using DevExpress.Drawing;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.Utils.Drawing;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Card;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Layout;
using DevExpress.XtraGrid.Views.WinExplorer;
using DevExpress.XtraPivotGrid;
using DevExpress.XtraPivotGrid.Selection;
using Microsoft.Extensions.DependencyInjection;

namespace IxriZo.Restaurante;

/// <summary>
/// Catálogo de tipos de mesa. Cada tipo trae su tarifa por tiempo
/// (cobro por fracción de tiempo transcurrido).
/// </summary>
public sealed class TiposMesaFrm : XtraForm
{
    /// <summary>
    /// This form creates and owns the service, and uses it both to load the list and to deactivate
    /// a type.
    /// </summary>
    private readonly TiempoMesaService _svc = new();

    public TiposMesaFrm()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        Diseno.Boton(btnNuevo, EstiloBoton.Relleno, Diseno.Paleta.Verde);
        Diseno.Boton(btnEditar, EstiloBoton.Tinte, Diseno.Paleta.Azul);
        Diseno.Boton(btnDesactivar, EstiloBoton.Destructivo);
        Diseno.Boton(btnCerrar, EstiloBoton.Neutro);
    }

    private void TiposMesaFrm_Load(object sender, EventArgs e) => Cargar();

    private void btnNuevo_Click(object sender, EventArgs e) => Editar(null);
    private void btnEditar_Click(object sender, EventArgs e) => EditarSel();
    private void btnDesactivar_Click(object sender, EventArgs e) => Desactivar();
    private void btnCerrar_Click(object sender, EventArgs e) => Close();
    private void _view_DoubleClick(object? sender, EventArgs e) => EditarSel();

    private void Cargar()
    {
        try
        {
            var dt = _svc.ObtenerTiposMesa(soloActivos: true);
            // The Contains checks keep Add from throwing if the returned table already has a
            // column with that name.
            if (!dt.Columns.Contains("Cobro")) dt.Columns.Add("Cobro", typeof(string));
            if (!dt.Columns.Contains("Redondeo")) dt.Columns.Add("Redondeo", typeof(string));
            if (!dt.Columns.Contains("Reglas")) dt.Columns.Add("Reglas", typeof(string));
            if (!dt.Columns.Contains("Servicio")) dt.Columns.Add("Servicio", typeof(string));

            foreach (DataRow r in dt.Rows)
            {
                // A null CobraTiempo counts as "does not bill time", so none of the tariff fields
                // below are read for that row.
                bool cobra = r["CobraTiempo"] != DBNull.Value && Convert.ToBoolean(r["CobraTiempo"]);
                // C2 formats the rate with the current culture's currency. For example, a rate of
                // 15 with MinutosFraccion 30 gives "$15.00 cada 30 min" under en-US.
                r["Cobro"] = cobra
                    ? $"{Convert.ToDecimal(r["TarifaFraccion"]):C2} cada {r["MinutosFraccion"]} min"
                    : "No cobra tiempo";
                // ModoRedondeo is stored as a byte and is cast directly to the enum.
                r["Redondeo"] = cobra ? TextoModo((ModoRedondeoTiempo)Convert.ToByte(r["ModoRedondeo"])) : "";

                string reglas = "";
                if (cobra)
                {
                    // Only positive values add a part, and parts are joined by " · ". For example,
                    // minimum 60, grace 0 and cap 240 give "mínimo …" and "tope …" with no grace
                    // part.
                    int minMin = Convert.ToInt32(r["MinutosMinimo"]);
                    int tol = Convert.ToInt32(r["ToleranciaMinutos"]);
                    int maxMin = Convert.ToInt32(r["MinutosMaximo"]);
                    if (minMin > 0) reglas += "mínimo " + TiempoMesaCalculo.FormatoDuracion(minMin);
                    if (tol > 0) reglas += (reglas.Length > 0 ? " · " : "") + $"gracia {tol} min";
                    if (maxMin > 0) reglas += (reglas.Length > 0 ? " · " : "") +
                        "tope " + TiempoMesaCalculo.FormatoDuracion(maxMin);
                }
                r["Reglas"] = reglas;

                // A missing service article is flagged only for types that bill time. A linked
                // article gets an extra warning when it tracks inventory.
                if (r["IdArticuloServicio"] == DBNull.Value)
                {
                    r["Servicio"] = cobra ? "⚠ SIN ARTÍCULO" : "";
                }
                else
                {
                    int idArt = Convert.ToInt32(r["IdArticuloServicio"]);
                    // This runs one database query per row that has an article.
                    r["Servicio"] = NombreArticulo(idArt)
                        + (TiempoMesaService.ArticuloEsInventariable(idArt) ? "   ⚠ maneja inventario" : "");
                }
            }

            _grid.DataSource = dt;
            string[] ocultas = { "IdTipoMesa", "CobraTiempo", "TarifaFraccion", "MinutosFraccion",
                "MinutosMinimo", "ToleranciaMinutos", "MinutosMaximo", "ModoRedondeo",
                "IdArticuloServicio", "Color" };
            // The null check skips any listed column that the result does not contain.
            foreach (var c in ocultas)
                if (_view.Columns[c] != null) _view.Columns[c].Visible = false;
            _view.BestFitColumns();
        }
        catch (Exception ex)
        {
            // On any error the message is shown and the grid keeps its previous data source.
            XtraMessageBox.Show(ex.Message, "Tipos de mesa");
        }
    }

    /// <summary>
    /// Any value other than Exacto or Cercano, including an undefined byte value, falls to the
    /// default text.
    /// </summary>
    internal static string TextoModo(ModoRedondeoTiempo m) => m switch
    {
        ModoRedondeoTiempo.Exacto => "Exacto (por minuto)",
        ModoRedondeoTiempo.Cercano => "A la fracción más cercana",
        _ => "Fracción iniciada se cobra completa"
    };

    internal static string NombreArticulo(int idArticulo)
    {
        // Non-positive ids return an empty string without touching the database.
        if (idArticulo <= 0) return "";
        try
        {
            using var cn = new SqlConnection(Sincronizacion.ConexionRouter.CadenaActiva());
            cn.Open();
            using var cmd = new SqlCommand("SELECT TOP 1 Nombre FROM dbo.Articulos WHERE IdArticulo = @id", cn);
            cmd.Parameters.AddWithValue("@id", idArticulo);
            // ExecuteScalar returns null when no row matches, so a missing article shows as "#id".
            // The catch gives the same text for any failure.
            return cmd.ExecuteScalar()?.ToString() ?? $"#{idArticulo}";
        }
        catch { return $"#{idArticulo}"; }
    }

    private void EditarSel()
    {
        // A negative handle means no data row is focused, so nothing happens.
        int row = _view.FocusedRowHandle;
        if (row < 0) return;
        object? v = _view.GetRowCellValue(row, "IdTipoMesa");
        if (v == null || v == DBNull.Value) return;
        Editar(Convert.ToInt32(v));
    }

    private void Editar(int? id)
    {
        // A null id opens the dialog in create mode.
        using var f = new FrmEditarTipoMesa(id);
        if (f.ShowDialog(this) == DialogResult.OK) Cargar();
    }

    private void Desactivar()
    {
        int row = _view.FocusedRowHandle;
        if (row < 0) return;
        object? v = _view.GetRowCellValue(row, "IdTipoMesa");
        if (v == null || v == DBNull.Value) return;
        int id = Convert.ToInt32(v);
        string nombre = _view.GetRowCellValue(row, "Nombre")?.ToString() ?? "";
        // If Mesas is null the count is 0, and the shorter prompt without the affected-table
        // warning is shown.
        int mesas = Convert.ToInt32(_view.GetRowCellValue(row, "Mesas") ?? 0);

        if (XtraMessageBox.Show(
                mesas > 0
                    ? $"¿Desactivar el tipo «{nombre}»?\n\n{mesas} mesa(s) lo tienen asignado y dejarán de cobrar tiempo."
                    : $"¿Desactivar el tipo «{nombre}»?",
                "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The reload runs only if deactivation succeeds. A failure shows the error and leaves the
        // grid as it was.
        try { _svc.DesactivarTipoMesa(id); Cargar(); }
        catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Error"); }
    }

    #region Diseñador

    private System.ComponentModel.IContainer? components = null;
    private FlowLayoutPanel flpBarra;
    private SimpleButton btnNuevo;
    private SimpleButton btnEditar;
    private SimpleButton btnDesactivar;
    private SimpleButton btnCerrar;
    private GridControl _grid;
    private GridView _view;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The toolbar docks at the top and the grid fills the rest. The view is non-editable with
    /// single selection, and double-clicking a row opens it for editing.
    /// </summary>
    private void InitializeComponent()
    {
        flpBarra = new FlowLayoutPanel();
        btnNuevo = new SimpleButton();
        btnEditar = new SimpleButton();
        btnDesactivar = new SimpleButton();
        btnCerrar = new SimpleButton();
        _grid = new GridControl();
        _view = new GridView();
        flpBarra.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
        SuspendLayout();
        // 
        // flpBarra
        // 
        flpBarra.AutoSize = true;
        flpBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpBarra.Controls.Add(btnNuevo);
        flpBarra.Controls.Add(btnEditar);
        flpBarra.Controls.Add(btnDesactivar);
        flpBarra.Controls.Add(btnCerrar);
        flpBarra.Dock = DockStyle.Top;
        flpBarra.Location = new Point(0, 0);
        flpBarra.Name = "flpBarra";
        flpBarra.Padding = new Padding(6, 6, 6, 2);
        flpBarra.Size = new Size(940, 58);
        flpBarra.TabIndex = 0;
        // 
        // btnNuevo
        //
        btnNuevo.Margin = new Padding(4);
        btnNuevo.Name = "btnNuevo";
        btnNuevo.Size = new Size(130, 44);
        btnNuevo.TabIndex = 0;
        btnNuevo.Text = "Nuevo tipo";
        btnNuevo.Click += btnNuevo_Click;
        // 
        // btnEditar
        // 
        btnEditar.Margin = new Padding(4);
        btnEditar.Name = "btnEditar";
        btnEditar.Size = new Size(110, 44);
        btnEditar.TabIndex = 1;
        btnEditar.Text = "Editar";
        btnEditar.Click += btnEditar_Click;
        // 
        // btnDesactivar
        // 
        btnDesactivar.Margin = new Padding(4);
        btnDesactivar.Name = "btnDesactivar";
        btnDesactivar.Size = new Size(120, 44);
        btnDesactivar.TabIndex = 2;
        btnDesactivar.Text = "Desactivar";
        btnDesactivar.Click += btnDesactivar_Click;
        // 
        // btnCerrar
        // 
        btnCerrar.Margin = new Padding(4);
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(110, 44);
        btnCerrar.TabIndex = 3;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += btnCerrar_Click;
        // 
        // _grid
        // 
        _grid.Dock = DockStyle.Fill;
        _grid.Location = new Point(0, 58);
        _grid.MainView = _view;
        _grid.Name = "_grid";
        _grid.Size = new Size(940, 402);
        _grid.TabIndex = 1;
        _grid.ViewCollection.AddRange(new BaseView[] { _view });
        // 
        // _view
        // 
        _view.GridControl = _grid;
        _view.Name = "_view";
        _view.OptionsBehavior.Editable = false;
        _view.OptionsSelection.MultiSelect = false;
        _view.OptionsView.ShowGroupPanel = false;
        _view.DoubleClick += _view_DoubleClick;
        // 
        // TiposMesaFrm
        // 
        ClientSize = new Size(940, 460);
        Controls.Add(_grid);
        Controls.Add(flpBarra);
        MinimumSize = new Size(480, 320);
        Name = "TiposMesaFrm";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Tipos de mesa y tarifa por tiempo";
        Load += TiposMesaFrm_Load;
        flpBarra.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)_view).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
    #endregion
}
