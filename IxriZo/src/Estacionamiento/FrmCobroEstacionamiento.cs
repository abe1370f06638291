/*
 * Shows what the parking module charged in a chosen period, grouped by the axis picked in a combo,
 * in a read-only DevExpress grid with footer totals. The constructor builds the controls and then
 * mounts a shared filter bar, whose Consultar event runs CargarDatos and whose Limpiado event
 * empties the grid. CargarDatos checks the schema first, then builds the SQL from the filter bar's
 * WHERE text and the chosen axis, binds a fresh DataTable and sets captions and sums. The
 * _yaConsulto flag links querying, clearing and empty-grid drawing, and decides which hint is
 * shown.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;

namespace IxriZo.Estacionamiento;

/// <summary>
/// Lo COBRADO por el estacionamiento en el periodo elegido, y cómo agrupar dentro.
/// </summary>
public class FrmCobroEstacionamiento : XtraForm
{
    private IxriZo.Consultas.FiltroMovimientosBar _filtros = null!;
    private System.ComponentModel.IContainer? components = null;
    private GridControl gridControl1 = null!;
    private GridView gridView1 = null!;
    private ComboBoxEdit cboEje = null!;
    /// <summary>
    /// Becomes true only after a successful fill and returns to false on Limpiado, so an empty grid
    /// shows either the initial prompt or the no-results message.
    /// </summary>
    private bool _yaConsulto;

    public FrmCobroEstacionamiento()
    {
        InitializeComponent();
        IxriZo.Consultas.ConsultaVistasLayoutHelper.Attach(this);
        // Runs after InitializeComponent because it uses gridControl1 and cboEje.
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        _filtros = IxriZo.Consultas.FiltroMovimientosBar.Montar(this);
        // Puts the Fill-docked grid at the front of the z-order so it is laid out last and takes
        // the space left by whatever the filter bar docked.
        gridControl1.BringToFront();

        foreach (EjeCobroEstacionamiento eje in Enum.GetValues(typeof(EjeCobroEstacionamiento)))
            cboEje.Properties.Items.Add(new EjeItem(eje));
        // Selects the first enum value, so a query never starts without an axis.
        cboEje.SelectedIndex = 0;

        _filtros.AgregarCampos(UiReflujo.Campo("Agrupar por:", cboEje, 160, 80));
        _filtros.Consultar += CargarDatos;
        _filtros.Limpiado += () =>
        {
            gridControl1.DataSource = null;
            _yaConsulto = false;
        };
        // Only the store and cashier filters are shown.
        _filtros.MostrarFiltros(tienda: true, almacen: false, caja: false, cajero: true,
            vendedor: false);

        gridView1.CustomDrawEmptyForeground += GridVacio_Dibujar;
    }

    private void FrmCobroEstacionamiento_Load(object sender, EventArgs e) => _filtros.CargarCatalogos();

    private EjeCobroEstacionamiento EjeElegido()
        => cboEje.SelectedItem is EjeItem item ? item.Eje : EjeCobroEstacionamiento.Dia;

    private void GridVacio_Dibujar(object? sender, CustomDrawEventArgs e)
    {
        // Draws only when the view has no data rows.
        if (gridView1.DataRowCount > 0) return;
        var msg = _yaConsulto
            ? "No hay boletos COBRADOS con esos filtros (la fecha es la de SALIDA, cuando se cobró)."
            : "Elija las fechas y cómo agrupar, y presione Consultar.";
        using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // Insets 16 px on each side and 24 px from the top, 64 px tall: an 800 px wide grid gives
        // a 768 px box, and Math.Max stops the width going negative below 32 px.
        var rect = new Rectangle(e.Bounds.X + 16, e.Bounds.Y + 24, Math.Max(0, e.Bounds.Width - 32), 64);
        e.Graphics.DrawString(msg, gridControl1.Font, SystemBrushes.GrayText, rect, fmt);
    }

    private void CargarDatos()
    {
        try
        {
            var sonda = EstacionamientoService.SondearEsquema();
            // When the tables are missing, this warns and returns without touching the grid or the
            // flag, so earlier results stay on screen.
            if (!sonda.Disponible)
            {
                SondaEsquema.Avisar(this, sonda, $"{nameof(FrmCobroEstacionamiento)}.Esquema", "Esta caja todavía no tiene las tablas del módulo de estacionamiento. Corra Administración → Verificar y reparar tablas.", Text);
                return;
            }

            var eje = EjeElegido();

            using var cn = SqlConnectionFactory.OpenNew(nameof(CargarDatos), "Estacionamiento/FrmCobroEstacionamiento.cs");
            // The WHERE text and the parameters added below both come from _filtros, so they are
            // built from the same filter values; the axis decides the grouping in the SQL.
            using var cmd = new SqlCommand(
                EstacionamientoConsultaSql.Cobrado(_filtros.ConstruirWhere(EstacionamientoConsultaSql.ColumnasCobro), eje), cn)
            { CommandTimeout = 120 };
            _filtros.AgregarParametros(cmd);

            var dt = new DataTable("Cobrado");
            using (var da = new SqlDataAdapter(cmd)) da.Fill(dt);

            // Set before binding, so an empty result shows the no-results message instead of the
            // prompt.
            _yaConsulto = true;
            // Clearing DataSource and Columns makes the grid build new columns from the new table
            // instead of keeping the previous query's columns.
            gridControl1.DataSource = null;
            gridView1.Columns.Clear();
            gridControl1.DataSource = dt;
            ConfigurarColumnas(eje);
            Reportes.GridViewHelper.AplicarTodasMejoras(gridView1);
        }
        catch (Exception ex)
        {
            // Errors are logged and shown, and the grid and flag keep their state from before the
            // query.
            Diagnostico.ErroresUi.Registrar($"{nameof(FrmCobroEstacionamiento)}.Consultar", ex);
            XtraMessageBox.Show(this, $"No fue posible consultar lo cobrado:\n{ex.Message}", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ConfigurarColumnas(EjeCobroEstacionamiento eje)
    {
        // The Grupo caption uses the same axis label that the combo shows.
        Columna("Grupo", EstacionamientoConsultaSql.RotuloEje(eje));
        Columna("Boletos", "Boletos cobrados", sumar: true);
        Columna("Extraviados", "Extraviados", sumar: true);
        Columna("MinutosPromedio", "Estancia promedio (min)");
        Columna("ImporteTiempo", "Tiempo", "$#,##0.00", sumar: true);
        Columna("ImporteServicios", "Servicios", "$#,##0.00", sumar: true);
        Columna("Total", "Total", "$#,##0.00", sumar: true);
        gridView1.BestFitColumns();
    }

    private void Columna(string campo, string titulo, string? formato = null, bool sumar = false)
    {
        var c = gridView1.Columns[campo];
        // A field missing from the result is skipped with no error.
        if (c == null) return;
        c.Caption = titulo;
        if (formato != null)
        {
            c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            c.DisplayFormat.FormatString = formato;
        }
        if (sumar)
        {
            c.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.Sum;
            // With "$#,##0.00" the footer format becomes "{0:$#,##0.00}", and without a format it
            // becomes "{0:N0}", which gives whole-number counts such as Boletos.
            c.SummaryItem.DisplayFormat = formato != null ? "{0:" + formato + "}" : "{0:N0}";
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        gridControl1 = new GridControl();
        gridView1 = new GridView();
        cboEje = new ComboBoxEdit();
        ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
        ((System.ComponentModel.ISupportInitialize)cboEje.Properties).BeginInit();
        SuspendLayout();
        gridControl1.Dock = DockStyle.Fill;
        gridControl1.Location = new Point(0, 0);
        gridControl1.MainView = gridView1;
        gridControl1.Name = "gridControl1";
        gridControl1.Size = new Size(800, 450);
        gridControl1.TabIndex = 0;
        gridControl1.ViewCollection.AddRange(new BaseView[] { gridView1 });
        gridView1.GridControl = gridControl1;
        gridView1.Name = "gridView1";
        gridView1.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
        gridView1.OptionsBehavior.Editable = false;
        gridView1.OptionsBehavior.ReadOnly = true;
        gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
        gridView1.OptionsView.ShowGroupPanel = false;
        gridView1.OptionsView.ShowIndicator = false;
        gridView1.OptionsView.ShowFooter = true;
        cboEje.Name = "cboEje";
        cboEje.Size = new Size(160, 22);
        cboEje.TabIndex = 1;
        cboEje.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        cboEje.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        AutoScaleDimensions = new SizeF(6F, 13F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(800, 450);
        Controls.Add(gridControl1);
        Name = "FrmCobroEstacionamiento";
        Text = "Lo que cobró el estacionamiento";
        WindowState = FormWindowState.Maximized;
        Load += FrmCobroEstacionamiento_Load;
        ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
        ((System.ComponentModel.ISupportInitialize)cboEje.Properties).EndInit();
        ResumeLayout(false);
    }

    /// <summary>Elemento de la lista para elegir el eje.</summary>
    private sealed class EjeItem
    {
        /// <summary>
        /// Wraps the enum value so the combo displays the RotuloEje text through ToString and still
        /// returns the value itself.
        /// </summary>
        public EjeItem(EjeCobroEstacionamiento eje) => Eje = eje;
        public EjeCobroEstacionamiento Eje { get; }
        public override string ToString() => EstacionamientoConsultaSql.RotuloEje(Eje);
    }
}
