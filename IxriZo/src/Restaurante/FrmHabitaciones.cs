/*
 * Lists the hotel's rooms in a read-only grid and lets the user add, edit or switch rooms on and
 * off. Data comes from HabitacionesService.ObtenerCatalogo on load and again after each successful
 * change. New and edited rooms are captured with two input boxes and saved through
 * GuardarHabitacion, where a null id means a new room. The toggle reads the focused row's Activo
 * flag and sends its opposite.
 */
using IxriZo.Helpers;

namespace IxriZo.Restaurante;

/// <summary>Catálogo de habitaciones del hotel. Sólo WinForms + DevExpress; lógica en <see cref="HabitacionesService"/>.</summary>
public sealed partial class FrmHabitaciones : DevExpress.XtraEditors.XtraForm
{
    public FrmHabitaciones()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        Diseno.Boton(btnNuevo, EstiloBoton.Relleno, Diseno.Paleta.Verde);
        Diseno.Boton(btnToggle, EstiloBoton.Tinte, Diseno.Paleta.Naranja);
        Diseno.Boton(btnCerrar, EstiloBoton.Neutro);
        flpBarra.BackColor = Diseno.Paleta.Fondo;
    }

    private void FrmHabitaciones_Load(object? sender, EventArgs e)
    {
        Cargar();
    }

    private void btnNuevo_Click(object? sender, EventArgs e)
    {
        Alta();
    }

    private void btnToggle_Click(object? sender, EventArgs e)
    {
        Toggle();
    }

    private void btnCerrar_Click(object? sender, EventArgs e)
    {
        Close();
    }

    private void _view_DoubleClick(object? sender, EventArgs e)
    {
        Editar();
    }

    private void Cargar()
    {
        _grid.DataSource = HabitacionesService.ObtenerCatalogo();
        // The grid is rebound on each reload, so the id column is hidden again each time, and only
        // if the data source exposes it.
        if (_view.Columns["IdHabitacion"] is not null) { _view.Columns["IdHabitacion"].Visible = false; }
    }

    private (int id, string numero, string descripcion)? Sel()
    {
        int h = _view.FocusedRowHandle;
        // A negative handle means no data row has focus, so Editar and Toggle do nothing.
        if (h < 0) { return null; }
        return (Convert.ToInt32(_view.GetRowCellValue(h, "IdHabitacion")),
                _view.GetRowCellValue(h, "Numero")?.ToString() ?? "",
                _view.GetRowCellValue(h, "Descripcion")?.ToString() ?? "");
    }

    private void Alta()
    {
        CapturarYGuardar(null, "", "");
    }

    private void Editar()
    {
        var s = Sel();
        if (s is null) { return; }
        CapturarYGuardar(s.Value.id, s.Value.numero, s.Value.descripcion);
    }

    private void CapturarYGuardar(int? idHabitacion, string numeroActual, string descripcionActual)
    {
        string num = DevExpress.XtraEditors.XtraInputBox.Show("Número de habitación:", "Habitación", numeroActual);
        // An empty or blank number cancels the whole capture; the description may be empty, and
        // null becomes "".
        if (string.IsNullOrWhiteSpace(num)) { return; }
        string desc = DevExpress.XtraEditors.XtraInputBox.Show("Descripción (opcional):", "Habitación", descripcionActual) ?? "";
        try
        {
            HabitacionesService.GuardarHabitacion(idHabitacion, num, desc);
            Cargar();
        }
        catch (Exception ex)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(ex.Message, "Error",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }

    private void Toggle()
    {
        var s = Sel();
        if (s is null) { return; }
        int h = _view.FocusedRowHandle;
        // If Activo is true, ActivarHabitacion(id, false) is sent, and then the grid is reloaded.
        bool activo = Convert.ToBoolean(_view.GetRowCellValue(h, "Activo"));
        HabitacionesService.ActivarHabitacion(s.Value.id, !activo);
        Cargar();
    }
}
