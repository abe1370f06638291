using System.Data;
using IxriZo.Ventas;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

namespace IxriZo.Nomina;

/// <summary>
/// Plantilla de conceptos recurrentes del empleado: las percepciones y deducciones que casi siempre lleva su
/// nómina. Al abrir una nómina nueva de este empleado, el sistema copia esta plantilla a las líneas del
/// recibo para que el operador solo ajuste los importes.
/// NO toma asistencia ni es el historial de nóminas cerradas: es el conjunto estable que se precarga.
/// </summary>
public partial class FrmEmpleadoConceptos : XtraForm
{
    private const string Titulo = "Nóminas";
    private readonly int _idEmpleado;
    private readonly string _nombreEmpleado;
    private List<NominaConceptosService.Concepto> _conceptos = new();

    // Candado fail-safe: si leer la plantilla falla, se deshabilita TODA la captura y el guardado (no se
    // ofrecen como si la lista estuviera vacía), evitando el escape que ofrecía y luego borraba
    // silenciosamente la plantilla.
    private bool _plantillaLeida;

    // Instantánea de la plantilla ya guardada (huella normalizada: líneas + importes). Sirve para que
    // FrmEmpleadoConceptos_FormClosing detecte cambios pendientes y pregunte antes de cerrar.
    private string _huella = string.Empty;

    public FrmEmpleadoConceptos(int idEmpleado, string nombreEmpleado)
    {
        InitializeComponent();
        _idEmpleado = idEmpleado;
        _nombreEmpleado = nombreEmpleado ?? string.Empty;
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        _lblEmpleado.Text = "Empleado: " + (string.IsNullOrWhiteSpace(_nombreEmpleado) ? "—" : _nombreEmpleado.Trim());
        TemaTouch.AccionPrincipal(_btnGuardar);
        HabilitarAcciones();
    }

    private void FrmEmpleadoConceptos_Load(object? sender, EventArgs e)
    {
        try
        {
            // A catalogue failure here does not block the template: Cargar still runs, only the
            // picker list stays empty.
            _conceptos = NominaConceptosService.Listar(soloActivos: true);
            _luConcepto.Properties.DataSource = _conceptos;
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, nameof(FrmEmpleadoConceptos) + ".Load",
                "No se pudo cargar el catálogo de conceptos de nómina: la lista para agregar líneas queda vacía.", ex, null);
        }

        // Runs after the catalogue attempt so a template load failure is reported on its own.
        Cargar();
    }

    private void BtnAgregar_Click(object? sender, EventArgs e) => AgregarLinea();
    private void BtnQuitar_Click(object? sender, EventArgs e) => QuitarLinea();
    private void BtnGuardar_Click(object? sender, EventArgs e) => Guardar();
    private void BtnCerrar_Click(object? sender, EventArgs e) => Close();

    // El operador teclea el importe con teclado cualquiera; si un valor no se convierte, el grid aborta
    // el commit de la fila SILENCIOSAMENTE. Se avisa al operador en vez de descartar su captura sin
    // explicación.
    private void Grid_DataError(object? sender, DataGridViewDataErrorEventArgs e)
    {
        e.ThrowException = false;
        // Parsing and Commit errors come from the operator's typing and get a message; other
        // contexts are only logged and the grid carries on.
        if ((e.Context & (DataGridViewDataErrorContexts.Parsing
            | DataGridViewDataErrorContexts.Commit)) == 0)
        {
            if (e.Exception != null)
            {
                Diagnostico.ErroresUi.Registrar(nameof(FrmEmpleadoConceptos) + ".Grid",
                    e.Exception, "Contexto=" + e.Context);
            }

            return;
        }

        // Cancelling keeps the cell in edit mode with the bad text, so the operator can correct it
        // or press Esc.
        e.Cancel = true;
        XtraMessageBox.Show(this,
            "El importe capturado no es un número válido. Corríjalo, o presione Esc para dejar el valor anterior.",
            Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // La plantilla no toma una respuesta del botón Guardar como única salida segura: si el operador cierra
    // con la X después de modificar algo, se avisa de los cambios sin guardar antes de perderlos.
    private void FrmEmpleadoConceptos_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Only user closes (or an unspecified reason) get the prompt; shutdown or owner-close pass
        // through. If the template never loaded there is nothing editable to lose, so no question
        // is asked.
        if (e.Cancel || (e.CloseReason != CloseReason.UserClosing && e.CloseReason != CloseReason.None) || !_plantillaLeida)
        {
            return;
        }

        // Commits the cell being typed so the fingerprint includes it; without this a pending edit
        // would compare equal and close silently.
        _grid.EndEdit();
        if (string.Equals(Huella(), _huella, StringComparison.Ordinal))
        {
            return;
        }

        if (XtraMessageBox.Show(this,
            "La plantilla de conceptos recurrentes tiene cambios sin guardar.\n\n¿Cerrar sin guardarlos?",
            Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            // Default button is No, so Enter keeps the window open; anything other than an
            // explicit Yes cancels the close.
            e.Cancel = true;
        }
    }

    private void HabilitarAcciones()
    {
        _btnAgregar.Enabled = _plantillaLeida;
        _btnQuitar.Enabled = _plantillaLeida;
        _btnGuardar.Enabled = _plantillaLeida;
    }

    private void Cargar()
    {
        try
        {
            var t = new DataTable();
            t.Columns.Add("IdConcepto", typeof(int));
            t.Columns.Add("Concepto", typeof(string));
            t.Columns.Add("EsPercepcion", typeof(bool));
            t.Columns.Add("Gravado", typeof(decimal));
            t.Columns.Add("Exento", typeof(decimal));
            t.Columns.Add("Importe", typeof(decimal));
            foreach (var d in EmpleadoConceptosService.Listar(_idEmpleado))
            {
                t.Rows.Add(d.IdConcepto, d.ConceptoNombre, d.EsPercepcion, d.ImporteGravado, d.ImporteExento, d.Importe);
            }

            _grid.DataSource = t;
            // La definición del concepto manda: se ocultan su id y su naturaleza (percepción/deducción) y
            // el nombre queda de solo lectura; solo se capturan los importes.
            if (_grid.Columns["IdConcepto"] != null)
            {
                _grid.Columns["IdConcepto"]!.Visible = false;
            }

            if (_grid.Columns["EsPercepcion"] != null)
            {
                _grid.Columns["EsPercepcion"]!.Visible = false;
            }

            if (_grid.Columns["Concepto"] != null)
            {
                _grid.Columns["Concepto"]!.ReadOnly = true;
            }

            foreach (var col in new[] { "Gravado", "Exento", "Importe" })
            {
                if (_grid.Columns[col] != null)
                {
                    _grid.Columns[col]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
            }

            // Set only after the table is bound and styled, so any failure above leaves the lock
            // closed. The fingerprint is taken from this fresh table, which also resets it after a
            // save.
            _plantillaLeida = true;
            _huella = Huella();
        }
        catch (Exception ex)
        {
            _plantillaLeida = false;
            // Unbinding the grid makes AgregarLinea, Guardar and Huella see no DataTable, a second
            // guard besides the flag.
            _grid.DataSource = null;
            // Mostrar el load-error EXACTO (no generico): sin BD / sin migracion / cadena de conexion invalida.
            Diagnostico.ErroresUi.Mostrar(this, nameof(FrmEmpleadoConceptos) + ".Cargar",
                "No se pudo leer la plantilla de conceptos recurrentes del empleado. Para no reemplazarla con una lista vacía, no se puede agregar ni guardar; cierre y vuelva a abrir esta ventana cuando haya conexión.", ex, "IdEmpleado=" + _idEmpleado);
        }
        finally
        {
            // Runs on success and failure alike, so the buttons always match _plantillaLeida.
            HabilitarAcciones();
        }
    }

    private void AgregarLinea()
    {
        if (!_plantillaLeida || _grid.DataSource is not DataTable t)
        {
            return;
        }

        if (_luConcepto.EditValue == null)
        {
            XtraMessageBox.Show(this, "Elija un concepto de la lista y vuelva a presionar «Agregar línea».", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var id = Convert.ToInt32(_luConcepto.EditValue);
        // Deleted rows are skipped because reading their fields throws; a concept removed and
        // re-added in the same session is therefore allowed.
        if (t.AsEnumerable().Where(r => r.RowState != DataRowState.Deleted).Any(r => Convert.ToInt32(r["IdConcepto"]) == id))
        {
            XtraMessageBox.Show(this, "Ese concepto ya está en la plantilla. Corrija su importe directamente en la tabla.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The picker's value may not be in the active catalogue list; in that case nothing is
        // added.
        var cat = _conceptos.Find(c => c.IdConcepto == id);
        if (cat == null)
        {
            return;
        }

        // New lines start at zero in all three amounts; the operator types the real values in the
        // grid.
        t.Rows.Add(cat.IdConcepto, cat.Nombre, cat.EsPercepcion, 0m, 0m, 0m);
        _luConcepto.EditValue = null;
    }

    private void QuitarLinea()
    {
        if (!_plantillaLeida)
        {
            return;
        }

        var row = _grid.CurrentRow?.DataBoundItem as DataRowView;
        if (row == null)
        {
            XtraMessageBox.Show(this, "Elija en la tabla la línea que desea quitar.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Cancels any in-progress cell edit before deleting, so an invalid pending value does not
        // raise DataError on the removed row.
        _grid.CancelEdit();
        // An Added row vanishes entirely; a loaded row stays as Deleted and is filtered out by
        // Guardar and Huella.
        row.Row.Delete();
    }

    private void Guardar()
    {
        // Candado: si la plantilla no se leyó bien, NO se puede guardar (no se debe reescribir la plantilla
        // con los datos cargados por un error de lectura). Se cierra y reintenta.
        if (!_plantillaLeida)
        {
            return;
        }

        if (!_grid.EndEdit())
        {
            return;
        }

        try
        {
            if (_grid.DataSource is not DataTable t)
            {
                return;
            }

            // Sends every visible line with empty amounts as 0, e.g. a percepción with Gravado 150
            // and blank Exento saves as 150/0/0. The list replaces the whole template, so an empty
            // list means no lines.
            var detalles = t.AsEnumerable().Where(r => r.RowState != DataRowState.Deleted).Select(r => new EmpleadoConceptosService.LineaPlantilla
            {
                IdConcepto = Convert.ToInt32(r["IdConcepto"]),
                EsPercepcion = Convert.ToBoolean(r["EsPercepcion"]),
                ImporteGravado = r["Gravado"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Gravado"]),
                ImporteExento = r["Exento"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Exento"]),
                Importe = r["Importe"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Importe"])
            }).ToList();

            EmpleadoConceptosService.Guardar(_idEmpleado, detalles);
            // Reloading rebuilds the table from storage and refreshes _huella, so closing right
            // after a save asks nothing.
            Cargar();
            XtraMessageBox.Show(this, "La plantilla de conceptos recurrentes se guardó.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, nameof(FrmEmpleadoConceptos) + ".Guardar",
                "No se pudo guardar la plantilla de conceptos recurrentes.", ex, "IdEmpleado=" + _idEmpleado);
        }
    }

    // Huella estable de la plantilla: cada línea vigente (concepto + tres importes) en el orden de la tabla.
    // Las líneas quitadas no entran, así que quitar una línea también cambia la huella y se detecta al
    // intentar cerrar.
    private string Huella()
    {
        if (_grid.DataSource is not DataTable t)
        {
            return string.Empty;
        }

        // Each line becomes "id|gravado|exento|importe" joined by newlines, e.g. "7|150|0|0".
        // Reordering rows also counts as a change.
        return string.Join("\n", t.Rows.Cast<DataRow>()
            .Where(r => r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached)
            .Select(r => string.Join("|", r["IdConcepto"], r["Gravado"], r["Exento"], r["Importe"])));
    }
}
