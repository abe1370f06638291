/*
 * Shows a read-only grid of an opportunity's stage changes under a title label: the constructor
 * links the grid and its view, and Mostrar binds the table, formats any Fecha column and fits the
 * column widths.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Crm;

/// <summary>El historial de etapas de una oportunidad, de sólo lectura.</summary>
public sealed class FrmCrmHistorial : XtraForm
{
    private readonly GridControl grid = new() { Dock = DockStyle.Fill };
    private readonly GridView vista = new();
    private readonly LabelControl lblTitulo = new() { Dock = DockStyle.Top, Padding = new Padding(8) };

    public FrmCrmHistorial()
    {
        Text = "Historial de etapas";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(760, 420);
        grid.MainView = vista;
        vista.GridControl = grid;
        vista.OptionsBehavior.Editable = false;
        Controls.Add(grid);
        // The label is added after the filling grid so docking gives it the top strip and the grid
        // the rest.
        Controls.Add(lblTitulo);
    }

    /// <summary>Enseña los cambios de etapa de la oportunidad <paramref name="descripcion"/>.</summary>
    public void Mostrar(DataTable historial, string descripcion)
    {
        lblTitulo.Text = descripcion;
        grid.DataSource = historial;
        // Columns come from the bound table, so the format is set only when it has a Fecha column.
        if (vista.Columns["Fecha"] is { } c)
        {
            c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            c.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
        }
        vista.BestFitColumns();
    }
}
