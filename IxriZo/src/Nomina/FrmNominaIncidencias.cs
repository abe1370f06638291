/*
 * Edits the incapacities and the absences or permissions of one payment receipt in two parallel
 * grids. Each grid is bound to an in-memory DataTable filled from NominaIncidenciasService when
 * the form loads. A flag per list records whether that read succeeded, and only then are that
 * list's add, delete and save buttons enabled. Added rows carry id 0 and live only in the table
 * until saved, while deleting a row with a positive id calls the service at once. Saving first
 * checks every remaining row, then sends them one by one and rereads the list. A close requested
 * by the user warns while added or modified rows are unsaved.
 */
using System.ComponentModel;
using System.Data;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Ventas;

namespace IxriZo.Nomina;

/// <summary>
/// Captura de las incapacidades y de las faltas/permisos (sin goce o con goce) de un recibo de pago.
///
/// Qué sí y qué no viaja en el CFDI:
/// - las incapacidades viajan en el recibo y el IMSS las subsidia según el tipo,
/// - las faltas y los permisos NO viajan: solo los que son sin goce reducen los días pagados.
/// Eso lo muestra la propia pantalla, junto a cada lista.
///
/// Cada renglón se escribe por separado al guardar. Si algo falla a media captura, lo que ya se
/// había escrito queda guardado: se vuelve a leer de la base y se le muestra al usuario qué quedó.
/// Lo que falló se le explica con el folio de diagnóstico.
/// </summary>
public class FrmNominaIncidencias : XtraForm
{
    // Catálogos de las listas desplegables de la columna Tipo.
    private static readonly Opcion[] TiposIncapacidad =
    [
        new("01", "01 - Enfermedad general"),
        new("02", "02 - Riesgo de trabajo"),
        new("03", "03 - Maternidad"),
        new("04", "04 - Paternidad"),
    ];

    /// <summary>
    /// Keys stored in the Tipo column of the absence grid; a new row starts with "Falta", the first
    /// key.
    /// </summary>
    private static readonly Opcion[] TiposFaltaPermiso =
    [
        new("Falta", "Falta"),
        new("PermisoConGoce", "Permiso con goce de sueldo"),
        new("PermisoSinGoce", "Permiso sin goce de sueldo"),
        new("Vacaciones", "Vacaciones (días gozados, pagados)"),
    ];

    /// <summary>
    /// Caption of the window and of every message box this form shows directly.
    /// </summary>
    private const string Titulo = "Incidencias del recibo";
    /// <summary>
    /// Section headings; each successful load puts its text back, because a failed read replaces it
    /// with an error message and folio.
    /// </summary>
    private const string TextoIncapacidades = "Incapacidades (viajan en el CFDI; el IMSS subsidia según el tipo):";
    private const string TextoFaltas = "Faltas y permisos (NO viajan en el CFDI; solo los que son sin goce reducen los días pagados):";

    /// <summary>
    /// Receipt whose lists are read at load and to which every saved row is attached through
    /// IdRecibo.
    /// </summary>
    private readonly int _idRecibo;
    /// <summary>
    /// True only while the last read of the incapacity list succeeded; it gates that list's buttons
    /// and the add and save methods.
    /// </summary>
    private bool _incapacidadesLeidas;
    /// <summary>
    /// Same role as _incapacidadesLeidas, for the absence and permission list.
    /// </summary>
    private bool _faltasLeidas;

    /// <summary>
    /// InitializeComponent does not create this container, so Dispose skips it while it stays null.
    /// </summary>
    private IContainer? components = null;
    private LabelControl _lblEmpleado;
    private TableLayoutPanel _tlpSecciones;
    private Panel _pnlIncapacidades;
    /// <summary>
    /// Bound to the table built in CargarIncapacidades; it gets a new table on each reload and is
    /// set to null when the read fails.
    /// </summary>
    private DataGridView _gridIncapacidades;
    private FlowLayoutPanel _flpIncapacidades;
    private SimpleButton _btnAgregarInc;
    private SimpleButton _btnEliminarInc;
    private SimpleButton _btnGuardarInc;
    private LabelControl _lblIncapacidades;
    private Panel _pnlFaltas;
    /// <summary>
    /// Bound to the table built in CargarFaltasPermisos, with the same reload and failure handling
    /// as the incapacity grid.
    /// </summary>
    private DataGridView _gridFaltas;
    private FlowLayoutPanel _flpFaltas;
    private SimpleButton _btnAgregarFalta;
    private SimpleButton _btnEliminarFalta;
    private SimpleButton _btnGuardarFalta;
    private LabelControl _lblFaltas;
    private FlowLayoutPanel _flpBotones;
    private SimpleButton _btnCerrar;

    /// <param name="idRecibo">Recibo de pago al que se le capturan las incapacidades y faltas/permisos.</param>
    /// <param name="nombreEmpleado">Nombre a mostrar arriba (informativo; no afecta los datos).</param>
    public FrmNominaIncidencias(int idRecibo, string nombreEmpleado)
    {
        // Controls must exist first, since ConfigurarUi writes to the label and buttons created
        // here.
        InitializeComponent();
        // Set before Load fires, which is when both lists are read with this id.
        _idRecibo = idRecibo;
        ConfigurarUi(nombreEmpleado);
    }

    /// <summary>
    /// Runs once from the constructor; both read flags are still false here, so HabilitarAcciones
    /// keeps every list button disabled until Load reads the lists.
    /// </summary>
    private void ConfigurarUi(string nombreEmpleado)
    {
        // A blank or missing name shows a dash; otherwise the name is shown with surrounding
        // spaces trimmed.
        _lblEmpleado.Text = "Empleado: " + (string.IsNullOrWhiteSpace(nombreEmpleado) ? "—" : nombreEmpleado.Trim());

        // Los botones de eliminar llevan el estilo de acción peligrosa.
        TemaTouch.AccionPeligrosa(_btnEliminarInc);
        TemaTouch.AccionPeligrosa(_btnEliminarFalta);
        HabilitarAcciones();
    }

    /// <summary>
    /// Each list is read on its own: each load catches its own exception and sets only its own
    /// flag, so a failure in one leaves the other usable.
    /// </summary>
    private void FrmNominaIncidencias_Load(object? sender, EventArgs e)
    {
        CargarIncapacidades();
        CargarFaltasPermisos();
    }

    /// <summary>
    /// The button handlers only forward to the methods below, which make their own checks.
    /// </summary>
    private void BtnAgregarInc_Click(object? sender, EventArgs e) => AgregarIncapacidad();

    private void BtnEliminarInc_Click(object? sender, EventArgs e) => EliminarIncapacidad();

    private void BtnGuardarInc_Click(object? sender, EventArgs e) => GuardarIncapacidades();

    private void BtnAgregarFalta_Click(object? sender, EventArgs e) => AgregarFaltaPermiso();

    private void BtnEliminarFalta_Click(object? sender, EventArgs e) => EliminarFaltaPermiso();

    private void BtnGuardarFalta_Click(object? sender, EventArgs e) => GuardarFaltasPermisos();

    /// <summary>
    /// Goes through FormClosing just like the window's X and the Escape key (CancelButton), so
    /// unsaved rows still bring up the warning.
    /// </summary>
    private void BtnCerrar_Click(object? sender, EventArgs e) => Close();

    /// <summary>
    /// Asks before losing added or edited rows; deleted rows don't count, because removing a saved
    /// row already happened in the database and removing a new one only drops it.
    /// </summary>
    private void FrmNominaIncidencias_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Solo avisa cuando el cierre lo pide el usuario (la X, Alt+F4, Escape o el botón Cerrar).
        if (e.CloseReason != CloseReason.UserClosing)
        {
            // Closes started by the application or by Windows proceed without a prompt.
            return;
        }

        // Commits any cell being typed in so that a value not yet left still counts as a change; a
        // grid that won't commit is ignored here.
        try
        {
            ConfirmarEdicion(_gridIncapacidades);
            ConfirmarEdicion(_gridFaltas);
        }
        catch
        {
            // Si la captura no confirma, lo decide el usuario en el aviso de abajo.
        }

        // A grid whose read failed has no DataTable and counts as unchanged.
        if (!HayCambiosSinGuardar(_gridIncapacidades) && !HayCambiosSinGuardar(_gridFaltas))
        {
            return;
        }

        // The default button is No, so pressing Enter keeps the form open.
        var preg = XtraMessageBox.Show(this,
            "Hay incapacidades, faltas o permisos capturados o corregidos que no se han guardado. ¿Cerrar sin guardarlos?",
            Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (preg != DialogResult.Yes)
        {
            // Cancelling keeps the form open with its pending rows intact.
            e.Cancel = true;
        }
    }

    /// <summary>Altas y eliminaciones solo están disponibles si su lista se leyó bien de la base.</summary>
    private void HabilitarAcciones()
    {
        // All three buttons of a list follow its flag, so a list that failed to read can't be
        // edited or saved over.
        _btnAgregarInc.Enabled = _incapacidadesLeidas;
        _btnEliminarInc.Enabled = _incapacidadesLeidas;
        _btnGuardarInc.Enabled = _incapacidadesLeidas;
        _btnAgregarFalta.Enabled = _faltasLeidas;
        _btnEliminarFalta.Enabled = _faltasLeidas;
        _btnGuardarFalta.Enabled = _faltasLeidas;
    }

    /// <summary>
    /// Confirma lo que el usuario esté escribiendo en la celda para que el clic de Guardar lo
    /// vea completo. Si la grilla no confirma la edición, no se guarda nada hasta que se corrija.
    /// </summary>
    /// <returns>False si no se pudo confirmar la captura.</returns>
    private static bool ConfirmarEdicion(DataGridView grid)
    {
        // EndEdit returns false when the grid cannot commit the current cell value; the caller
        // then saves nothing.
        if (!grid.EndEdit())
        {
            return false;
        }

        if (grid.DataSource != null && grid.BindingContext != null)
        {
            // Pushes the pending edit from the bound row view into the DataRow, so its values and
            // RowState are final before they are read.
            grid.BindingContext[grid.DataSource].EndCurrentEdit();
        }

        return true;
    }

    /// <summary>True si hay renglones capturados o corregidos que no se han guardado todavía.</summary>
    private static bool HayCambiosSinGuardar(DataGridView grid)
    {
        // Only Added and Modified rows count; GetChanges returns null when there are none of
        // those, and a grid without a DataTable yields false.
        return grid.DataSource is DataTable tabla
               && tabla.GetChanges(DataRowState.Added | DataRowState.Modified) != null;
    }

    // -------------------------------------------------------------------------------------
    // Columnas: la de Tipo con lista desplegable y encabezados en español. Los datos se
    // cargan en una DataTable en memoria que sirve de DataSource de la grilla.
    // -------------------------------------------------------------------------------------

    private static void PonerLista(DataGridView grid, string campo, string encabezado, Opcion[] opciones)
    {
        var columna = grid.Columns[campo];
        if (columna == null)
        {
            return;
        }

        // The index is taken before removal so the combo column lands where the text column was.
        var posicion = columna.Index;
        grid.Columns.Remove(columna);
        var lista = new DataGridViewComboBoxColumn
        {
            Name = campo,
            HeaderText = encabezado,
            DataPropertyName = campo,
            DataSource = opciones,
            ValueMember = nameof(Opcion.Clave),
            DisplayMember = nameof(Opcion.Texto)
        };
        grid.Columns.Insert(posicion, lista);
    }

    /// <summary>
    /// Sets the header text and optionally a display format and an input limit; largoMaximo 0 sets
    /// no limit, and the limit only applies to text box columns.
    /// </summary>
    private static void Encabezar(DataGridView grid, string columna, string texto,
        string? formato = null, int largoMaximo = 0)
    {
        var c = grid.Columns[columna];
        if (c == null)
        {
            return;
        }

        c.HeaderText = texto;
        if (formato != null)
        {
            // "d" is the short date pattern of the current culture, so the time part isn't shown.
            c.DefaultCellStyle.Format = formato;
        }

        if (largoMaximo > 0 && c is DataGridViewTextBoxColumn caja)
        {
            caja.MaxInputLength = largoMaximo;
        }
    }

    // --- Incapacidades --------------------------------------------------------------------

    private void CargarIncapacidades()
    {
        try
        {
            // Columns are declared with fixed types, so the grid still shows typed, empty columns
            // when the receipt has no incapacities.
            var tabla = new DataTable();
            tabla.Columns.Add("IdIncapacidad", typeof(int));
            tabla.Columns.Add("Tipo", typeof(string));
            tabla.Columns.Add("FechaInicio", typeof(DateTime));
            tabla.Columns.Add("FechaFin", typeof(DateTime));
            tabla.Columns.Add("Dias", typeof(int));
            tabla.Columns.Add("Porcentaje", typeof(decimal));
            tabla.Columns.Add("FolioIMSS", typeof(string));
            foreach (var i in NominaIncidenciasService.ListarIncapacidades(_idRecibo))
            {
                // A DataRow can't hold null, so a missing percentage or IMSS folio goes in as
                // DBNull; saving turns DBNull back into null.
                tabla.Rows.Add(i.IdIncapacidad, i.Tipo, i.FechaInicio, i.FechaFin, i.Dias,
                    i.Porcentaje ?? (object)DBNull.Value, i.FolioIMSS ?? (object)DBNull.Value);
            }

            // Marks the loaded rows Unchanged so that HayCambiosSinGuardar sees only rows added or
            // edited afterwards.
            tabla.AcceptChanges();

            // Binding generates one column per table column; the calls below then adjust those
            // columns by name.
            _gridIncapacidades.DataSource = tabla;
            var ocultaId = _gridIncapacidades.Columns["IdIncapacidad"];
            if (ocultaId != null)
            {
                // The id stays in the table to tell saved rows (positive) from new ones (0), but
                // it isn't shown.
                ocultaId.Visible = false;
            }

            PonerLista(_gridIncapacidades, "Tipo", "Tipo", TiposIncapacidad);
            Encabezar(_gridIncapacidades, "FechaInicio", "Fecha de inicio", formato: "d");
            Encabezar(_gridIncapacidades, "FechaFin", "Fecha de fin", formato: "d");
            Encabezar(_gridIncapacidades, "Dias", "Días");
            Encabezar(_gridIncapacidades, "Porcentaje", "Porcentaje");
            Encabezar(_gridIncapacidades, "FolioIMSS", "Folio IMSS", largoMaximo: 30);
            // The flag is set only after every earlier step succeeded; the finally block then
            // enables the buttons.
            _incapacidadesLeidas = true;
            _lblIncapacidades.Text = TextoIncapacidades;
        }
        catch (Exception ex)
        {
            // Clears the grid so that rows from an earlier read can't be edited or saved after a
            // failed read.
            _incapacidadesLeidas = false;
            _gridIncapacidades.DataSource = null;
            // The returned folio goes into the section label so the user can quote it.
            var folio = ErroresUi.Mostrar(this, "FrmNominaIncidencias.CargarIncapacidades",
                "No se pudieron leer las incapacidades del recibo.", ex, $"recibo {_idRecibo}");
            _lblIncapacidades.Text = $"No se pudieron leer las incapacidades de este recibo (folio {folio}). " +
                                     "Cierre y vuelva a abrir la ventana.";
        }
        finally
        {
            // Runs on both paths so the buttons always match the flag that was just set.
            HabilitarAcciones();
        }
    }

    /// <summary>
    /// Adds a row with id 0, type 01, today as both start and end, 1 day, and no percentage or
    /// folio; nothing reaches the database until the save.
    /// </summary>
    private void AgregarIncapacidad()
    {
        if (!_incapacidadesLeidas || _gridIncapacidades.DataSource is not DataTable tabla)
        {
            return;
        }

        // Only the date part of HorarioSistema.Ahora() is kept, so the time is dropped.
        var hoy = HorarioSistema.Ahora().Date;
        tabla.Rows.Add(0, "01", hoy, hoy, 1, DBNull.Value, DBNull.Value);
    }

    /// <summary>
    /// Works on the grid's current row; without a bound row it only asks the user to pick one.
    /// </summary>
    private void EliminarIncapacidad()
    {
        if (_gridIncapacidades.CurrentRow?.DataBoundItem is not DataRowView vista)
        {
            XtraMessageBox.Show(this, "Elija en la lista la incapacidad que desea eliminar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var renglon = vista.Row;
        // The id picks the path: a positive id means the row exists in the database, and 0 means
        // it was added in this session.
        var id = Convert.ToInt32(renglon["IdIncapacidad"]);
        if (id > 0)
        {
            // Lo que existe en la base se borra de inmediato, previa confirmación. Quitar de la
            // lista un renglón que aún no se guarda (id 0) es solo visual.
            var preg = XtraMessageBox.Show(this,
                "¿Eliminar esta incapacidad? El recibo deja de considerarla al recalcularlo, y el borrado queda en la bitácora con quién lo hizo y lo que decía.",
                Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (preg != DialogResult.Yes)
            {
                return;
            }

            try
            {
                // If this throws, the method returns before Delete, so the row stays in the list
                // as it still is in the database.
                NominaIncidenciasService.EliminarIncapacidad(id);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaIncidencias.EliminarIncapacidad", "No se eliminó la incapacidad.", ex,
                    $"recibo {_idRecibo}, incapacidad {id}");
                return;
            }
        }

        // A saved row becomes Deleted, which the save and the close check skip; an Added row is
        // removed from the table entirely by Delete.
        renglon.Delete();
    }

    /// <summary>
    /// Guarda renglón por renglón: lo que se escribe antes de una falla no se deshace.
    /// Termina releyendo para mostrar lo que quedó en la base, y si algo no se guardó lo dice con
    /// folio.
    /// </summary>
    private void GuardarIncapacidades()
    {
        // Commits the open cell first; if the grid rejects that value, nothing is saved.
        if (!_incapacidadesLeidas || !ConfirmarEdicion(_gridIncapacidades) ||
            _gridIncapacidades.DataSource is not DataTable tabla)
        {
            return;
        }

        // Revisión completa ANTES de escribir nada: si algún renglón está a medio capturar, se
        // corrige o se elimina y ya después se guardan todos juntos.
        foreach (DataRow r in tabla.Rows)
        {
            if (r.RowState == DataRowState.Deleted)
            {
                continue; // lo marcado para borrar ya no se revisa ni se guarda
            }

            // Only these three fields are required; Porcentaje and FolioIMSS may stay empty.
            if (r["FechaInicio"] == DBNull.Value || r["FechaFin"] == DBNull.Value || r["Dias"] == DBNull.Value)
            {
                XtraMessageBox.Show(this,
                    "Hay una incapacidad sin fecha de inicio, sin fecha de fin o sin días: " +
                    "complétela o elimínela antes de guardar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }

        // Counts only rows with id 0 or less that the service accepted; rows with a positive id
        // are sent as well but not counted.
        var escritos = 0;
        try
        {
            // Every remaining row is sent in table order, Unchanged ones included, each in its own
            // call; the first exception stops the loop.
            foreach (DataRow r in tabla.Rows)
            {
                if (r.RowState == DataRowState.Deleted)
                {
                    continue; // ya se borró de la base al eliminarlo
                }

                var id = Convert.ToInt32(r["IdIncapacidad"]);
                var i = new NominaIncidenciasService.Incapacidad
                {
                    IdIncapacidad = id,
                    IdRecibo = _idRecibo,
                    Tipo = r["Tipo"]?.ToString() ?? "01",
                    FechaInicio = Convert.ToDateTime(r["FechaInicio"]),
                    FechaFin = Convert.ToDateTime(r["FechaFin"]),
                    Dias = Convert.ToInt32(r["Dias"]),
                    Porcentaje = r["Porcentaje"] == DBNull.Value ? null : Convert.ToDecimal(r["Porcentaje"]),
                    FolioIMSS = r["FolioIMSS"] == DBNull.Value ? null : r["FolioIMSS"].ToString()
                };
                NominaIncidenciasService.GuardarIncapacidad(i);
                // Example: for rows with ids 5, 0 and 0, a failure on the third row leaves
                // escritos at 1, so the partial message is shown and the list is reread; a failure
                // on the first row leaves it at 0.
                if (id <= 0)
                {
                    escritos++; // en la base siempre será un renglón nuevo
                }
            }
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmNominaIncidencias.GuardarIncapacidades",
                escritos > 0
                    ? "No se guardaron todas las incapacidades. Lo que sí se guardó se vuelve a leer: " +
                      "revise la lista y capture de nuevo lo que falte."
                    : "No se guardaron las incapacidades.",
                ex, $"recibo {_idRecibo}, incapacidades nuevas ya escritas antes de la falla: {escritos}");
            // The reread happens only when new rows were written, so those rows come back with
            // their database ids instead of id 0.
            if (escritos > 0)
            {
                CargarIncapacidades();
            }

            // Without a reread the grid keeps its rows and their pending state, so the user can
            // correct them and save again.
            return;
        }

        // The reread replaces the table, which gives new rows their database ids and clears the
        // pending state.
        CargarIncapacidades();
        // The reread can fail too; its own error has then been shown, so no success message
        // follows.
        if (_incapacidadesLeidas)
        {
            XtraMessageBox.Show(this, "Incapacidades guardadas.", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    // --- Faltas y permisos ----------------------------------------------------------------

    private void CargarFaltasPermisos()
    {
        try
        {
            // Mismo criterio que en las incapacidades: DataTable en memoria como DataSource.
            var tabla = new DataTable();
            tabla.Columns.Add("IdFaltaPermiso", typeof(int));
            tabla.Columns.Add("Tipo", typeof(string));
            tabla.Columns.Add("FechaInicio", typeof(DateTime));
            tabla.Columns.Add("FechaFin", typeof(DateTime));
            tabla.Columns.Add("Dias", typeof(int));
            tabla.Columns.Add("Motivo", typeof(string));
            foreach (var f in NominaIncidenciasService.ListarFaltasPermisos(_idRecibo))
            {
                // A missing reason goes in as DBNull, since a DataRow can't hold null.
                tabla.Rows.Add(f.IdFaltaPermiso, f.Tipo, f.FechaInicio, f.FechaFin, f.Dias,
                    f.Motivo ?? (object)DBNull.Value);
            }

            // Marks the loaded rows Unchanged so that only later edits count as pending.
            tabla.AcceptChanges();

            _gridFaltas.DataSource = tabla;
            var ocultaId = _gridFaltas.Columns["IdFaltaPermiso"];
            if (ocultaId != null)
            {
                // The hidden id tells saved rows (positive) from rows added in this session (0).
                ocultaId.Visible = false;
            }

            PonerLista(_gridFaltas, "Tipo", "Tipo", TiposFaltaPermiso);
            Encabezar(_gridFaltas, "FechaInicio", "Fecha de inicio", formato: "d");
            Encabezar(_gridFaltas, "FechaFin", "Fecha de fin", formato: "d");
            Encabezar(_gridFaltas, "Dias", "Días");
            Encabezar(_gridFaltas, "Motivo", "Motivo", largoMaximo: 200);
            // Set only after every earlier step succeeded; the finally block then enables the
            // buttons.
            _faltasLeidas = true;
            _lblFaltas.Text = TextoFaltas;
        }
        catch (Exception ex)
        {
            _faltasLeidas = false;
            // Clears the grid so that rows from an earlier read can't be edited or saved after a
            // failed read.
            _gridFaltas.DataSource = null;
            var folio = ErroresUi.Mostrar(this, "FrmNominaIncidencias.CargarFaltasPermisos",
                "No se pudieron leer las faltas y los permisos del recibo.", ex, $"recibo {_idRecibo}");
            _lblFaltas.Text = $"No se pudieron leer las faltas y los permisos de este recibo (folio {folio}). " +
                              "Cierre y vuelva a abrir la ventana.";
        }
        finally
        {
            HabilitarAcciones();
        }
    }

    /// <summary>
    /// Adds a row with id 0, type Falta, today as both start and end, 1 day and no reason; it is
    /// written only when the user saves.
    /// </summary>
    private void AgregarFaltaPermiso()
    {
        if (!_faltasLeidas || _gridFaltas.DataSource is not DataTable tabla)
        {
            return;
        }

        var hoy = HorarioSistema.Ahora().Date;
        tabla.Rows.Add(0, "Falta", hoy, hoy, 1, DBNull.Value);
    }

    /// <summary>
    /// Same steps as EliminarIncapacidad: a positive id is deleted in the database after
    /// confirmation, while id 0 is only dropped from the table.
    /// </summary>
    private void EliminarFaltaPermiso()
    {
        if (_gridFaltas.CurrentRow?.DataBoundItem is not DataRowView vista)
        {
            XtraMessageBox.Show(this, "Elija en la lista la falta o el permiso que desea eliminar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var renglon = vista.Row;
        var id = Convert.ToInt32(renglon["IdFaltaPermiso"]);
        if (id > 0)
        {
            // Lo que existe en la base se borra de inmediato, previa confirmación. Quitar de la
            // lista un renglón que aún no se guarda (id 0) es solo visual.
            var preg = XtraMessageBox.Show(this,
                "¿Eliminar esta falta o permiso? El recibo deja de considerarla al recalcularlo, y el borrado queda en la bitácora con quién lo hizo y lo que decía.",
                Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (preg != DialogResult.Yes)
            {
                return;
            }

            try
            {
                // If this throws, the method returns before Delete, so the row stays listed as it
                // still is in the database.
                NominaIncidenciasService.EliminarFaltaPermiso(id);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaIncidencias.EliminarFaltaPermiso", "No se eliminó la falta o el permiso.", ex,
                    $"recibo {_idRecibo}, falta o permiso {id}");
                return;
            }
        }

        // A saved row becomes Deleted and is skipped later; a row added in this session is removed
        // from the table entirely.
        renglon.Delete();
    }

    /// <summary>
    /// Guarda renglón por renglón: lo que se escribe antes de una falla no se deshace.
    /// Termina releyendo para mostrar lo que quedó en la base, y si algo no se guardó lo dice con
    /// folio.
    /// </summary>
    private void GuardarFaltasPermisos()
    {
        // Commits the open cell first; if the grid rejects that value, nothing is saved.
        if (!_faltasLeidas || !ConfirmarEdicion(_gridFaltas) || _gridFaltas.DataSource is not DataTable tabla)
        {
            return;
        }

        // Revisión completa ANTES de escribir nada: si algún renglón está a medio capturar, se
        // corrige o se elimina y ya después se guardan todos juntos.
        foreach (DataRow r in tabla.Rows)
        {
            if (r.RowState == DataRowState.Deleted)
            {
                continue; // lo marcado para borrar ya no se revisa ni se guarda
            }

            // Motivo is optional; only the dates and the days are required.
            if (r["FechaInicio"] == DBNull.Value || r["FechaFin"] == DBNull.Value || r["Dias"] == DBNull.Value)
            {
                XtraMessageBox.Show(this,
                    "Hay una falta o un permiso sin fecha de inicio, sin fecha de fin o sin días: " +
                    "complételo o elimínelo antes de guardar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }

        // Counts only accepted rows with id 0 or less; it decides both the message and whether the
        // list is reread.
        var escritos = 0;
        try
        {
            foreach (DataRow r in tabla.Rows)
            {
                if (r.RowState == DataRowState.Deleted)
                {
                    continue; // ya se borró de la base al eliminarlo
                }

                var id = Convert.ToInt32(r["IdFaltaPermiso"]);
                var f = new NominaIncidenciasService.FaltaPermiso
                {
                    IdFaltaPermiso = id,
                    IdRecibo = _idRecibo,
                    Tipo = r["Tipo"]?.ToString() ?? "Falta",
                    FechaInicio = Convert.ToDateTime(r["FechaInicio"]),
                    FechaFin = Convert.ToDateTime(r["FechaFin"]),
                    Dias = Convert.ToInt32(r["Dias"]),
                    Motivo = r["Motivo"] == DBNull.Value ? null : r["Motivo"].ToString()
                };
                // Each row is its own call, so rows written before a later failure stay in the
                // database.
                NominaIncidenciasService.GuardarFaltaPermiso(f);
                if (id <= 0)
                {
                    escritos++; // en la base siempre será un renglón nuevo
                }
            }
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmNominaIncidencias.GuardarFaltasPermisos",
                escritos > 0
                    ? "No se guardaron todas las faltas y los permisos. Lo que sí se guardó se vuelve a leer: " +
                      "revise la lista y capture de nuevo lo que falte."
                    : "No se guardaron las faltas y los permisos.",
                ex, $"recibo {_idRecibo}, renglones nuevos ya escritos antes de la falla: {escritos}");
            if (escritos > 0)
            {
                // The reread shows the new rows with their database ids so they aren't captured
                // twice.
                CargarFaltasPermisos();
            }

            return;
        }

        // The reread replaces the table and clears the pending state; if it fails, its own error
        // has already been shown.
        CargarFaltasPermisos();
        if (_faltasLeidas)
        {
            XtraMessageBox.Show(this, "Faltas y permisos guardados.", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Disposes the components container when present, then lets the base form dispose its
    /// controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout: the employee label on top, two equal table rows each holding a panel with
    /// a label, a grid and a button strip, and the Close strip at the bottom. In each container the
    /// Fill control is added before the Top and Bottom ones so it takes only the space they leave.
    /// Both grids disallow user-added and user-deleted rows, so rows come only from the Agregar
    /// buttons and leave only through Eliminar; the list buttons start disabled.
    /// </summary>
    private void InitializeComponent()
    {
        _lblEmpleado = new LabelControl();
        _tlpSecciones = new TableLayoutPanel();
        _pnlIncapacidades = new Panel();
        _gridIncapacidades = new DataGridView();
        _flpIncapacidades = new FlowLayoutPanel();
        _btnAgregarInc = new SimpleButton();
        _btnEliminarInc = new SimpleButton();
        _btnGuardarInc = new SimpleButton();
        _lblIncapacidades = new LabelControl();
        _pnlFaltas = new Panel();
        _gridFaltas = new DataGridView();
        _flpFaltas = new FlowLayoutPanel();
        _btnAgregarFalta = new SimpleButton();
        _btnEliminarFalta = new SimpleButton();
        _btnGuardarFalta = new SimpleButton();
        _lblFaltas = new LabelControl();
        _flpBotones = new FlowLayoutPanel();
        _btnCerrar = new SimpleButton();
        _tlpSecciones.SuspendLayout();
        _pnlIncapacidades.SuspendLayout();
        ((ISupportInitialize)_gridIncapacidades).BeginInit();
        _flpIncapacidades.SuspendLayout();
        _pnlFaltas.SuspendLayout();
        ((ISupportInitialize)_gridFaltas).BeginInit();
        _flpFaltas.SuspendLayout();
        _flpBotones.SuspendLayout();
        SuspendLayout();
        //
        // _lblEmpleado
        //
        _lblEmpleado.Appearance.FontStyleDelta = FontStyle.Bold;
        _lblEmpleado.Appearance.Options.UseFont = true;
        _lblEmpleado.Appearance.Options.UseTextOptions = true;
        _lblEmpleado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblEmpleado.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _lblEmpleado.Dock = DockStyle.Top;
        _lblEmpleado.Name = "_lblEmpleado";
        _lblEmpleado.Padding = new Padding(2, 2, 2, 6);
        _lblEmpleado.TabIndex = 0;
        _lblEmpleado.Text = "Empleado: —";
        //
        // _tlpSecciones
        //
        _tlpSecciones.ColumnCount = 1;
        _tlpSecciones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _tlpSecciones.Controls.Add(_pnlIncapacidades, 0, 0);
        _tlpSecciones.Controls.Add(_pnlFaltas, 0, 1);
        _tlpSecciones.Dock = DockStyle.Fill;
        _tlpSecciones.Name = "_tlpSecciones";
        _tlpSecciones.RowCount = 2;
        _tlpSecciones.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        _tlpSecciones.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        _tlpSecciones.Size = new Size(744, 440);
        _tlpSecciones.TabIndex = 1;
        //
        // _pnlIncapacidades
        //
        _pnlIncapacidades.Controls.Add(_gridIncapacidades);
        _pnlIncapacidades.Controls.Add(_flpIncapacidades);
        _pnlIncapacidades.Controls.Add(_lblIncapacidades);
        _pnlIncapacidades.Dock = DockStyle.Fill;
        _pnlIncapacidades.Margin = new Padding(0, 0, 0, 6);
        _pnlIncapacidades.Name = "_pnlIncapacidades";
        _pnlIncapacidades.Size = new Size(744, 214);
        _pnlIncapacidades.TabIndex = 0;
        //
        // _gridIncapacidades
        //
        _gridIncapacidades.AllowUserToAddRows = false;
        _gridIncapacidades.AllowUserToDeleteRows = false;
        _gridIncapacidades.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _gridIncapacidades.Dock = DockStyle.Fill;
        _gridIncapacidades.MultiSelect = false;
        _gridIncapacidades.Name = "_gridIncapacidades";
        _gridIncapacidades.RowHeadersVisible = false;
        _gridIncapacidades.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _gridIncapacidades.Size = new Size(744, 140);
        _gridIncapacidades.TabIndex = 1;
        //
        // _flpIncapacidades
        //
        _flpIncapacidades.AutoSize = true;
        _flpIncapacidades.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _flpIncapacidades.Controls.Add(_btnAgregarInc);
        _flpIncapacidades.Controls.Add(_btnEliminarInc);
        _flpIncapacidades.Controls.Add(_btnGuardarInc);
        _flpIncapacidades.Dock = DockStyle.Bottom;
        _flpIncapacidades.Name = "_flpIncapacidades";
        _flpIncapacidades.Padding = new Padding(0, 4, 0, 0);
        _flpIncapacidades.TabIndex = 2;
        //
        // _btnAgregarInc
        //
        _btnAgregarInc.Enabled = false;
        _btnAgregarInc.Name = "_btnAgregarInc";
        _btnAgregarInc.Size = new Size(160, 28);
        _btnAgregarInc.TabIndex = 0;
        _btnAgregarInc.Text = "Agregar incapacidad";
        _btnAgregarInc.Click += BtnAgregarInc_Click;
        //
        // _btnEliminarInc
        //
        _btnEliminarInc.Enabled = false;
        _btnEliminarInc.Name = "_btnEliminarInc";
        _btnEliminarInc.Size = new Size(160, 28);
        _btnEliminarInc.TabIndex = 1;
        _btnEliminarInc.Text = "Eliminar la seleccionada";
        _btnEliminarInc.Click += BtnEliminarInc_Click;
        //
        // _btnGuardarInc
        //
        _btnGuardarInc.Enabled = false;
        _btnGuardarInc.Margin = new Padding(18, 3, 3, 3);
        _btnGuardarInc.Name = "_btnGuardarInc";
        _btnGuardarInc.Size = new Size(170, 28);
        _btnGuardarInc.TabIndex = 2;
        _btnGuardarInc.Text = "Guardar incapacidades";
        _btnGuardarInc.Click += BtnGuardarInc_Click;
        //
        // _lblIncapacidades
        //
        _lblIncapacidades.Appearance.Options.UseTextOptions = true;
        _lblIncapacidades.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblIncapacidades.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _lblIncapacidades.Dock = DockStyle.Top;
        _lblIncapacidades.Name = "_lblIncapacidades";
        _lblIncapacidades.Padding = new Padding(2, 0, 2, 4);
        _lblIncapacidades.TabIndex = 0;
        _lblIncapacidades.Text = TextoIncapacidades;
        //
        // _pnlFaltas
        //
        _pnlFaltas.Controls.Add(_gridFaltas);
        _pnlFaltas.Controls.Add(_flpFaltas);
        _pnlFaltas.Controls.Add(_lblFaltas);
        _pnlFaltas.Dock = DockStyle.Fill;
        _pnlFaltas.Margin = new Padding(0, 6, 0, 0);
        _pnlFaltas.Name = "_pnlFaltas";
        _pnlFaltas.Size = new Size(744, 214);
        _pnlFaltas.TabIndex = 1;
        //
        // _gridFaltas
        //
        _gridFaltas.AllowUserToAddRows = false;
        _gridFaltas.AllowUserToDeleteRows = false;
        _gridFaltas.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _gridFaltas.Dock = DockStyle.Fill;
        _gridFaltas.MultiSelect = false;
        _gridFaltas.Name = "_gridFaltas";
        _gridFaltas.RowHeadersVisible = false;
        _gridFaltas.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _gridFaltas.Size = new Size(744, 140);
        _gridFaltas.TabIndex = 1;
        //
        // _flpFaltas
        //
        _flpFaltas.AutoSize = true;
        _flpFaltas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _flpFaltas.Controls.Add(_btnAgregarFalta);
        _flpFaltas.Controls.Add(_btnEliminarFalta);
        _flpFaltas.Controls.Add(_btnGuardarFalta);
        _flpFaltas.Dock = DockStyle.Bottom;
        _flpFaltas.Name = "_flpFaltas";
        _flpFaltas.Padding = new Padding(0, 4, 0, 0);
        _flpFaltas.TabIndex = 2;
        //
        // _btnAgregarFalta
        //
        _btnAgregarFalta.Enabled = false;
        _btnAgregarFalta.Name = "_btnAgregarFalta";
        _btnAgregarFalta.Size = new Size(160, 28);
        _btnAgregarFalta.TabIndex = 0;
        _btnAgregarFalta.Text = "Agregar falta o permiso";
        _btnAgregarFalta.Click += BtnAgregarFalta_Click;
        //
        // _btnEliminarFalta
        //
        _btnEliminarFalta.Enabled = false;
        _btnEliminarFalta.Name = "_btnEliminarFalta";
        _btnEliminarFalta.Size = new Size(160, 28);
        _btnEliminarFalta.TabIndex = 1;
        _btnEliminarFalta.Text = "Eliminar la seleccionada";
        _btnEliminarFalta.Click += BtnEliminarFalta_Click;
        //
        // _btnGuardarFalta
        //
        _btnGuardarFalta.Enabled = false;
        _btnGuardarFalta.Margin = new Padding(18, 3, 3, 3);
        _btnGuardarFalta.Name = "_btnGuardarFalta";
        _btnGuardarFalta.Size = new Size(190, 28);
        _btnGuardarFalta.TabIndex = 2;
        _btnGuardarFalta.Text = "Guardar faltas y permisos";
        _btnGuardarFalta.Click += BtnGuardarFalta_Click;
        //
        // _lblFaltas
        //
        _lblFaltas.Appearance.Options.UseTextOptions = true;
        _lblFaltas.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblFaltas.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _lblFaltas.Dock = DockStyle.Top;
        _lblFaltas.Name = "_lblFaltas";
        _lblFaltas.Padding = new Padding(2, 0, 2, 4);
        _lblFaltas.TabIndex = 0;
        _lblFaltas.Text = TextoFaltas;
        //
        // _flpBotones
        //
        _flpBotones.AutoSize = true;
        _flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _flpBotones.Controls.Add(_btnCerrar);
        _flpBotones.Dock = DockStyle.Bottom;
        _flpBotones.FlowDirection = FlowDirection.RightToLeft;
        _flpBotones.Name = "_flpBotones";
        _flpBotones.Padding = new Padding(0, 6, 0, 0);
        _flpBotones.TabIndex = 2;
        //
        // _btnCerrar
        //
        _btnCerrar.Name = "_btnCerrar";
        _btnCerrar.Size = new Size(90, 30);
        _btnCerrar.TabIndex = 0;
        _btnCerrar.Text = "Cerrar";
        _btnCerrar.Click += BtnCerrar_Click;
        //
        // FrmNominaIncidencias
        //
        CancelButton = _btnCerrar;
        ClientSize = new Size(760, 546);
        Controls.Add(_tlpSecciones);
        Controls.Add(_flpBotones);
        Controls.Add(_lblEmpleado);
        Name = "FrmNominaIncidencias";
        Padding = new Padding(8);
        StartPosition = FormStartPosition.CenterParent;
        Text = Titulo;
        FormClosing += FrmNominaIncidencias_FormClosing;
        Load += FrmNominaIncidencias_Load;
        _tlpSecciones.ResumeLayout(false);
        _tlpSecciones.PerformLayout();
        _pnlIncapacidades.ResumeLayout(false);
        _pnlIncapacidades.PerformLayout();
        ((ISupportInitialize)_gridIncapacidades).EndInit();
        _flpIncapacidades.ResumeLayout(false);
        _flpIncapacidades.PerformLayout();
        _pnlFaltas.ResumeLayout(false);
        _pnlFaltas.PerformLayout();
        ((ISupportInitialize)_gridFaltas).EndInit();
        _flpFaltas.ResumeLayout(false);
        _flpFaltas.PerformLayout();
        _flpBotones.ResumeLayout(false);
        _flpBotones.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>Renglón de una lista desplegable: clave guardada y texto mostrado.</summary>
    private sealed record Opcion(string Clave, string Texto);
}
