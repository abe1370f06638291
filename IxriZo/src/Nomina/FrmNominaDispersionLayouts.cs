/*
 * Keeps the catalogue of bank dispersion layouts. The left list is filled from
 * NominaDispersionService. Choosing a layout, or pressing Nuevo, puts that layout in the property
 * grid and its fields in an editable grid. The field grid is bound to _camposActuales, which is
 * the state shared between showing a layout and saving it. Guardar first runs Validar, then saves
 * the layout to get its id, saves the fields under that id and reloads the list.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Diagnostico;

namespace IxriZo.Nomina;

/// <summary>
/// Catálogo de layouts bancarios de dispersión: el layout (nombre, ancho fijo o delimitado,
/// encabezado, salto de línea) y sus campos en orden.
/// </summary>
public class FrmNominaDispersionLayouts : XtraForm
{
    private const string Titulo = "Layouts de dispersión";

    /// <summary>
    /// DisplayMember makes the list show each layout's Nombre; the items arrive through DataSource
    /// in Cargar.
    /// </summary>
    private readonly ListBox _lista = new() { Dock = DockStyle.Left, Width = 220, DisplayMember = "Nombre" };
    private readonly PropertyGrid _layout = new() { Dock = DockStyle.Top, Height = 190, ToolbarVisible = false };
    private readonly DataGridView _campos = new() { Dock = DockStyle.Fill, AutoGenerateColumns = true };
    private readonly Button _nuevo = new() { Text = "Nuevo", Width = 100 };
    private readonly Button _guardar = new() { Text = "Guardar", Width = 100 };
    /// <summary>
    /// Holds the fields of the layout on screen. Mostrar replaces it on every selection, the grid
    /// edits it in place, and Validar and Guardar read it.
    /// </summary>
    private BindingList<NominaDispersionService.Campo> _camposActuales = new();

    public FrmNominaDispersionLayouts()
    {
        Text = Titulo;
        StartPosition = FormStartPosition.CenterParent;
        Width = 980;
        Height = 560;
        var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36 };
        botones.Controls.Add(_nuevo);
        botones.Controls.Add(_guardar);
        var derecha = new Panel { Dock = DockStyle.Fill };
        derecha.Controls.Add(_campos);
        derecha.Controls.Add(_layout);
        // WinForms docks the last-added control first, so botones takes the bottom, then _lista
        // takes the left, and derecha fills the rest; inside derecha, _layout docks to the top
        // before _campos fills what is left.
        Controls.Add(derecha);
        Controls.Add(_lista);
        Controls.Add(botones);

        // SelectedItem is null when the list is empty, and Mostrar(null) then clears both the grid
        // and the fields.
        _lista.SelectedIndexChanged += (_, _) => Mostrar(_lista.SelectedItem as NominaDispersionService.Layout);
        _nuevo.Click += (_, _) => Mostrar(new NominaDispersionService.Layout());
        _guardar.Click += (_, _) => Guardar();
        Load += (_, _) => Cargar();
    }

    private void Cargar()
    {
        try
        {
            _lista.DataSource = NominaDispersionService.ListarLayouts();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmNominaDispersionLayouts.Cargar", "No se pudieron leer los layouts de dispersión.", ex);
        }
    }

    private void Mostrar(NominaDispersionService.Layout? l)
    {
        _layout.SelectedObject = l;
        // Only a stored layout (IdLayout > 0) reads its fields; a new Layout() from Nuevo, or
        // null, gets an empty list, so a new layout starts with no fields.
        _camposActuales = new BindingList<NominaDispersionService.Campo>(
            l is { IdLayout: > 0 } ? NominaDispersionService.ListarCampos(l.IdLayout) : new());
        _campos.DataSource = _camposActuales;
    }

    /// <summary>Revisa el layout antes de guardarlo; regresa el motivo o null si está completo.</summary>
    internal string? Validar()
    {
        // Guardar depends on this check, because it casts SelectedObject to Layout once Validar
        // returns null.
        if (_layout.SelectedObject is not NominaDispersionService.Layout l) return "Elija o cree un layout.";
        if (string.IsNullOrWhiteSpace(l.Nombre)) return "Escriba el nombre del layout.";
        // The delimiter is required only when the layout is not fixed width.
        if (!l.AnchoFijo && string.IsNullOrEmpty(l.Delimitador)) return "Un layout delimitado necesita su delimitador.";
        // A field passes if it carries a ValorFijo or if its NombreCampo is in CamposDisponibles;
        // a null name is compared as "". Only the first failing field is reported, for example a
        // field with a name that is not in the list and no fixed value.
        var desconocido = _camposActuales.FirstOrDefault(c => string.IsNullOrEmpty(c.ValorFijo)
            && !NominaDispersionService.CamposDisponibles.Contains(c.NombreCampo ?? ""));
        return desconocido is null ? null : $"El campo «{desconocido.NombreCampo}» no es un dato de la nómina ni trae valor fijo.";
    }

    private void Guardar()
    {
        var motivo = Validar();
        if (motivo != null)
        {
            XtraMessageBox.Show(this, motivo, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            // Validar returned null, so SelectedObject holds a Layout here.
            var l = (NominaDispersionService.Layout)_layout.SelectedObject;
            // The returned id is used for the fields, so the fields of a new layout go under its
            // new id.
            int id = NominaDispersionService.GuardarLayout(l);
            NominaDispersionService.GuardarCampos(id, _camposActuales);
            // Reloading the list shows a new or renamed layout.
            Cargar();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmNominaDispersionLayouts.Guardar", "No se pudo guardar el layout.", ex);
        }
    }
}
