/*
 * Shows one employee's loans in a read-only grid and lets the user grant a new loan or cancel an
 * active one. The Load event calls Cargar, which copies NominaPrestamosService.Listar results into
 * a DataTable, binds it and formats the columns. Otorgar and CancelarSeleccionado each call the
 * service and then call Cargar again to refresh the list. On any error they show it through
 * ErroresUi.Mostrar and return without refreshing. _idEmpleado, set once in the constructor, is
 * passed to every service call and included in every error detail.
 */
using System.Data;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Ventas;

namespace IxriZo.Nomina;

/// <summary>
/// Préstamos de un empleado: captura del préstamo (fecha, monto, parcialidades) y
/// consulta y cancelación de los préstamos otorgados.
/// </summary>
public partial class FrmNominaPrestamos : XtraForm
{
    /// <summary>
    /// Used by the designer as the window title and here as the caption of every message box.
    /// </summary>
    private const string Titulo = "Préstamos del empleado";
    /// <summary>
    /// Also the designer's initial label text; Cargar puts it back when rows exist, replacing any
    /// earlier empty-list text.
    /// </summary>
    private const string TextoPrestamos = "Préstamos otorgados a este empleado (elija uno para cancelarlo):";
    private readonly int _idEmpleado;

    /// <summary>Abre la pantalla de préstamos del empleado indicado. «nombreEmpleado» solo
    /// se muestra, para saber a quién corresponden estos préstamos.</summary>
    public FrmNominaPrestamos(int idEmpleado, string nombreEmpleado)
    {
        // Must run first, because ConfigurarUi writes to controls that InitializeComponent
        // creates.
        InitializeComponent();
        _idEmpleado = idEmpleado;
        ConfigurarUi(nombreEmpleado);
    }

    private void ConfigurarUi(string nombreEmpleado)
    {
        // A blank or whitespace name shows a dash; otherwise the name is trimmed, so "  Ana "
        // becomes "Empleado: Ana".
        _lblEmpleado.Text = "Empleado: " + (string.IsNullOrWhiteSpace(nombreEmpleado) ? "—" : nombreEmpleado.Trim());
        // The default grant date is today's date with the time part cleared.
        _dtOtorgamiento.DateTime = HorarioSistema.Ahora().Date;
        TemaTouch.AccionPrincipal(_btnOtorgar);
        TemaTouch.AccionPeligrosa(_btnCancelarPrestamo);
    }

    /// <summary>
    /// The list is read when the form loads, not in the constructor.
    /// </summary>
    private void FrmNominaPrestamos_Load(object? sender, EventArgs e) => Cargar();

    private void BtnCancelarPrestamo_Click(object? sender, EventArgs e) => CancelarSeleccionado();
    private void BtnOtorgar_Click(object? sender, EventArgs e) => Otorgar();
    private void BtnCerrar_Click(object? sender, EventArgs e) => Close();

    /// <summary>Lee los préstamos del empleado y refresca la lista. La grilla se alimenta
    /// con un DataTable armado aquí.</summary>
    private void Cargar()
    {
        try
        {
            // The column names "Id" and "Estado" must match what FormatearColumnas and
            // CancelarSeleccionado read back.
            var tabla = new DataTable();
            tabla.Columns.Add("Id", typeof(int));
            tabla.Columns.Add("Fecha", typeof(DateTime));
            tabla.Columns.Add("MontoTotal", typeof(decimal));
            tabla.Columns.Add("Parcialidades", typeof(int));
            tabla.Columns.Add("MontoParcialidad", typeof(decimal));
            tabla.Columns.Add("SaldoPendiente", typeof(decimal));
            tabla.Columns.Add("Estado", typeof(string));
            foreach (var p in NominaPrestamosService.Listar(_idEmpleado, false))
                tabla.Rows.Add(p.IdPrestamo, p.FechaOtorgamiento, p.MontoTotal, p.NumeroParcialidades,
                               p.MontoParcialidad, p.SaldoPendiente, p.Estado);
            // The grid builds its columns from the bound table, so FormatearColumnas has to run
            // after each binding.
            _grid.DataSource = tabla;
            FormatearColumnas();
            _lblPrestamos.Text = tabla.Rows.Count == 0
                ? "Este empleado no tiene préstamos registrados."
                : TextoPrestamos;
        }
        catch (Exception ex)
        {
            // Clearing the grid means no stale rows can be picked for cancellation. The label then
            // shows the folio that ErroresUi.Mostrar returned.
            _grid.DataSource = null;
            var folio = ErroresUi.Mostrar(this, $"{nameof(FrmNominaPrestamos)}.{nameof(Cargar)}",
                "No se pudieron leer los préstamos del empleado.", ex, $"empleado {_idEmpleado}");
            _lblPrestamos.Text = "No se pudieron leer los préstamos de este empleado (folio " + folio
                                 + "). Cierre y vuelva a abrir la ventana.";
        }
    }

    /// <summary>Oculta el Id y pone encabezados legibles.</summary>
    private void FormatearColumnas()
    {
        // Id stays in the table so CancelarSeleccionado can read it, but it is hidden from the
        // user.
        var columnaId = _grid.Columns["Id"];
        if (columnaId != null) columnaId.Visible = false;
        Encabezar("Fecha", "Fecha", "dd/MM/yyyy");
        Encabezar("MontoTotal", "Monto total", "$#,##0.00", alaDerecha: true);
        Encabezar("Parcialidades", "Parcialidades", alaDerecha: true);
        Encabezar("MontoParcialidad", "Parcialidad", "$#,##0.00", alaDerecha: true);
        Encabezar("SaldoPendiente", "Saldo pendiente", "$#,##0.00", alaDerecha: true);
        Encabezar("Estado", "Estado");
    }

    private void Encabezar(string columna, string texto, string? formato = null, bool alaDerecha = false)
    {
        var columnaGrid = _grid.Columns[columna];
        // A missing column is skipped rather than failing the refresh.
        if (columnaGrid == null) return;
        columnaGrid.HeaderText = texto;
        if (formato != null) columnaGrid.DefaultCellStyle.Format = formato;
        if (alaDerecha) columnaGrid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
    }

    /// <summary>Cancela el préstamo de la fila elegida, si está activo.</summary>
    private void CancelarSeleccionado()
    {
        // CurrentRow is null when the grid is empty or was cleared after a load error, so this
        // covers both cases.
        var vista = _grid.CurrentRow?.DataBoundItem as DataRowView;
        if (vista == null)
        {
            XtraMessageBox.Show(this, "Elija en la lista el préstamo que desea cancelar.", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var id = Convert.ToInt32(vista.Row["Id"]);
        // A null Estado becomes "", which fails the check below. The comparison ignores case, so
        // "ACTIVO" also passes.
        var estado = vista.Row["Estado"]?.ToString() ?? "";
        if (!string.Equals(estado, "Activo", StringComparison.OrdinalIgnoreCase))
        {
            XtraMessageBox.Show(this, $"Este préstamo está «{estado}»: solo se cancela un préstamo activo.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var resp = XtraMessageBox.Show(this,
            "¿Cancelar este préstamo? Ya no se le aplicarán más parcialidades.",
            Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Any answer other than Yes leaves the loan untouched.
        if (resp != DialogResult.Yes) return;
        try
        {
            NominaPrestamosService.Cancelar(id);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, $"{nameof(FrmNominaPrestamos)}.Cancelar",
                "No se canceló el préstamo.", ex, $"empleado {_idEmpleado}, préstamo {id}");
            return;
        }
        // The list is refreshed only after a successful cancel; a failure returns earlier.
        Cargar();
    }

    /// <summary>Otorga un préstamo nuevo a este empleado y refresca la lista. Valida la
    /// fecha y que el monto sea mayor que cero antes de tocar la base.</summary>
    private void Otorgar()
    {
        // EditValue is null when the user has cleared the date, so the pattern both checks for a
        // date and unwraps it.
        if (_dtOtorgamiento.EditValue is not DateTime fecha)
        {
            XtraMessageBox.Show(this, "Capture la fecha del préstamo.", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            _dtOtorgamiento.Focus();
            return;
        }
        // The designer sets no minimum on the amount, so this rejects both zero and negative
        // values.
        if (_spnMonto.Value <= 0)
        {
            XtraMessageBox.Show(this, "Capture el monto del préstamo: tiene que ser mayor que cero.", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            _spnMonto.Focus();
            return;
        }
        var monto = _spnMonto.Value;
        // The designer limits this spinner to whole values from 1 to 52.
        var parcialidades = (int)_spnParcialidades.Value;
        // Blank observations are sent to the service as null instead of an empty string.
        var observaciones = string.IsNullOrWhiteSpace(_txtObservaciones.Text)
            ? null
            : _txtObservaciones.Text.Trim();
        try
        {
            NominaPrestamosService.Otorgar(_idEmpleado, fecha, monto, parcialidades, observaciones);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, $"{nameof(FrmNominaPrestamos)}.{nameof(Otorgar)}",
                "No se otorgó el préstamo.", ex, $"empleado {_idEmpleado}, monto {monto}, parcialidades {parcialidades}");
            return;
        }
        // Inputs are reset only after success, so a failed entry stays on screen for retry. The
        // date is kept.
        _spnMonto.Value = 0m;
        _spnParcialidades.Value = 1;
        _txtObservaciones.Text = "";
        Cargar();
    }
}
