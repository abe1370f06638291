/*
 * Lets the user create, adjust and turn into pay receipts the yearly PTU distributions that
 * NominaPtuService stores: the upper grid lists distributions and the focused one fills the
 * editable per-employee grid below. On Load, CargarRepartos binds the list while _enlazando is
 * set, then calls SeleccionarReparto(forzar: true), which calls CargarDetalle. CargarDetalle
 * rebuilds the detail table and sets _ejercicioDetalle, the _anteriores snapshot and
 * _detalleLeido, all from the same read. GuardarAjustesYRecalcular compares the grid's prior-year
 * cells with that snapshot, asks for a reason when any changed, sends the base values of lines
 * without a receipt, recalculates and reloads both grids. GenerarRecibo turns the focused detail
 * line into a receipt and reloads the detail.
 */
using System.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Nomina;

/// <summary>
/// "Reparto de PTU" (solo nómina): el reparto anual de la PTU, ligado a un
/// ejercicio. Arriba los repartos; al elegir uno, abajo su detalle por empleado
/// (días, salario, salario diario y PTU de años anteriores editables); el monto
/// por empleado lo calcula el servicio con su fórmula.
/// </summary>
public class FrmNominaPtu : XtraForm
{
    /// <summary>
    /// Used both as the window caption and as the caption of every message box the form shows.
    /// </summary>
    private const string Titulo = "Reparto de PTU";
    private const string TituloRepartos = "Repartos";
    /// <summary>
    /// CargarDetalle restores this title on each read, so an earlier error title with its folio
    /// never stays on a later successful read.
    /// </summary>
    private const string TituloDetalle = "Detalle del reparto elegido (días, salario, salario diario y PTU de años anteriores editables)";

    // Reparto del que se muestra el detalle (0 = ninguno elegido).
    private int _idRepartoSel;
    // Al enlazar el DataSource de los repartos el grid mueve el foco: mientras
    // estemos enlazando, los cambios de foco no cargan el detalle (CargarRepartos
    // lo carga al terminar).
    private bool _enlazando;
    /// <summary>Si el detalle de este reparto se leyó bien: guardar los ajustes
    /// y generar recibos exigen tenerlo, no el DataSource del grid, que lo deja
    /// vacío el try/catch de CargarDetalle.</summary>
    private bool _detalleLeido;
    /// <summary>Ejercicio del reparto que se muestra (2024 → columnas de 2023, 2022 y 2021).
    /// Es un campo porque lo necesitan el guardado de las PTU de años anteriores
    /// y los encabezados de sus columnas.</summary>
    private int _ejercicioDetalle;
    // Una entrada por renglón leído: si cada PTU anterior sale de los recibos de
    // IxriZo y su monto tal como se leyó.
    private readonly Dictionary<int, (bool[] AnteriorDeZaltanex, decimal?[] Cantidad)> _anteriores = new();

    /// <summary>
    /// InitializeComponent has to run first, because ConfigurarUi sets values and formats on the
    /// controls created there.
    /// </summary>
    public FrmNominaPtu()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Only the date part is kept. For example, if the system date falls in 2025, the year box
        // starts at 2024; InitializeComponent limits that box to 2000 through 2100.
        var hoy = HorarioSistema.Ahora().Date;
        // Por defecto el ejercicio anterior.
        spnEjercicio.Value = hoy.Year - 1;
        // The payment date starts as today; GenerarRecibo refuses to run when this editor holds no
        // DateTime.
        dtPago.DateTime = hoy;

        // Montos en $ en los dos grids.
        foreach (var col in new[] { colRepMontoTotal, colRepNoRepartido,
                                    colDetSalario, colDetSalarioDiario, colDetSalarioBase,
                                    colDetAnt1, colDetAnt2, colDetAnt3,
                                    colDetCalculado, colDetTope, colDetExcedente,
                                    colDetMontoPorDias, colDetMontoPorSalario, colDetMontoTotal })
        {
            // The pattern shows a dollar sign, thousands separators and two decimals, so 12345.6
            // displays as $12,345.60. Only the display changes; the decimal stored in the
            // DataTable does not.
            col.DisplayFormat.FormatType = FormatType.Numeric;
            col.DisplayFormat.FormatString = "$#,##0.00";
        }

        // Reflujo: en resolución baja los botones no caben en su fila y se
        // desbordaban por la derecha.
        UiReflujo.ScrollCuandoNoCabe(this, 340);
    }

    /// <summary>
    /// The lookup is filled before the distributions are loaded, so CargarRepartos can read its
    /// Visible state to show or hide the company column.
    /// </summary>
    private void FrmNominaPtu_Load(object? sender, EventArgs e)
    {
        // La razón social del reparto es obligatoria y se captura aquí.
        SelectorRazonSocial.Cargar(lkpRazon, tlpCeldaRazon, soloActivas: true);

        // Qué celdas del detalle se pueden editar se decide antes de que el grid
        // abra su editor.
        viewDetalle.ShowingEditor += viewDetalle_ShowingEditor;

        // _idRepartoSel is still 0 here, so no row is focused on purpose and the grid's own
        // initial focus decides which distribution's detail is read.
        CargarRepartos();
    }

    /// <summary>Una línea que ya tiene recibo no se edita. Las PTU de años
    /// anteriores son editables, salvo las que salen de los recibos de IxriZo.</summary>
    private void viewDetalle_ShowingEditor(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Null when the detail grid has no rows or no focused data row; the editor then opens
        // without any checks.
        var fila = viewDetalle.GetFocusedDataRow();
        if (fila is null) return;
        // A line that already has a receipt is read-only in every column, not only in the
        // prior-year columns.
        if (fila["IdRecibo"] != DBNull.Value) { e.Cancel = true; return; }
        // Only columns named "Ant" followed by a number count as prior-year shares; any other
        // editable column passes. "Ant1".."Ant3" map to positions 0..2, so position 1 in the name
        // is index 0 in AnteriorDeZaltanex.
        var columna = viewDetalle.FocusedColumn?.FieldName ?? "";
        // The text after "Ant" is parsed as the one-based year position. For example, "Ant2" gives
        // pos 2 and checks flag [1], which is the share of two years before. Columns such as
        // "Dias" or "Salario" fail this test and stay editable; columns with AllowEdit set to
        // false never reach this handler as editable.
        if (!columna.StartsWith("Ant", StringComparison.Ordinal)
            || !int.TryParse(columna[3..], out var pos)) return;             // no es una PTU anterior
        // A line that is missing from _anteriores stays editable, because no flag can be read for
        // it.
        if (_anteriores.TryGetValue(Convert.ToInt32(fila["IdDetallePtu"]), out var det)
            && det.AnteriorDeZaltanex[pos - 1]) e.Cancel = true;                // de IxriZo: de solo lectura
    }

    /// <summary>
    /// Assigning a DataSource moves the focus and fires this event. The flag keeps that focus
    /// change from reading the detail a second time, because CargarRepartos reads it once binding
    /// ends.
    /// </summary>
    private void viewRepartos_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e)
    {
        if (_enlazando) return;
        // Without forzar, SeleccionarReparto does nothing when the user refocuses the same
        // distribution.
        SeleccionarReparto();
    }

    private void btnCrear_Click(object? sender, EventArgs e) => CrearReparto();

    /// <summary>
    /// Saving and recalculating are one action; there is no separate button that only saves.
    /// </summary>
    private void btnRecalcular_Click(object? sender, EventArgs e) => GuardarAjustesYRecalcular();

    private void btnGenerarRecibo_Click(object? sender, EventArgs e) => GenerarRecibo();

    private void btnCerrar_Click(object? sender, EventArgs e) => Close();

    /// <summary>
    /// Recarga los repartos en el grid y vuelve a leer el detalle. Si se pasa
    /// enfocarReparto (el reparto recién creado o recalculado), enfoca ese; en
    /// otro caso conserva el que estaba elegido (o el primero).
    /// </summary>
    private void CargarRepartos(int? enfocarReparto = null)
    {
        // Priority: first the explicit id, then the current selection, then nothing. For example,
        // after CrearReparto returns 57, idRep is 57. On Load _idRepartoSel is 0, so idRep is null
        // and Enfocar is skipped.
        var idRep = enfocarReparto ?? (_idRepartoSel > 0 ? _idRepartoSel : null);

        // The table is rebuilt on each call; its column names must match the FieldName values of
        // the colRep* columns or those cells show empty.
        var dt = new DataTable();
        dt.Columns.Add("Id", typeof(int));
        dt.Columns.Add("Ejercicio", typeof(int));
        dt.Columns.Add("MontoTotal", typeof(decimal));
        dt.Columns.Add("Estado", typeof(string));
        dt.Columns.Add("RazonSocial", typeof(string));
        dt.Columns.Add("NoRepartido", typeof(decimal));

        try
        {
            // When the service reports that receipts exist, the status column shows "Con recibos"
            // in place of the stored status.
            foreach (var rep in NominaPtuService.ListarRepartos())
                dt.Rows.Add(rep.IdReparto, rep.Ejercicio, rep.MontoTotalARepartir,
                            rep.ConRecibos ? "Con recibos" : rep.Estado,
                            rep.RazonSocial, rep.NoRepartidoPorTope);

            // The company column is shown exactly when the company lookup is visible, so both
            // appear or hide together.
            colRepRazon.Visible = lkpRazon.Visible;
            // Restores the plain title so an error folio from an earlier failed read does not stay
            // on screen.
            grpRepartos.Text = TituloRepartos;
        }
        catch (Exception ex)
        {
            // La falla se dice en el título de la hoja, con su folio.
            dt.Rows.Clear();
            // Mostrar returns a folio that is also written into the group title, so the failure
            // stays visible after the message box closes.
            var folio = ErroresUi.Mostrar(this, "FrmNominaPtu.CargarRepartos",
                "No se pudieron consultar los repartos de PTU.", ex);
            grpRepartos.Text = "Repartos — no se pudieron consultar (folio " + folio + ")";
        }

        // Both the binding and the refocus below change the focused row; the finally block clears
        // the flag even if either one throws.
        _enlazando = true;
        try
        {
            gridRepartos.DataSource = dt;
            if (idRep.HasValue) Enfocar(viewRepartos, idRep.Value, "Id");
        }
        finally { _enlazando = false; }

        // forzar makes SeleccionarReparto reread the detail even when the focused id equals
        // _idRepartoSel, which is the usual case after a recalculation, when the values changed
        // but the id did not.
        SeleccionarReparto(forzar: true);
    }

    /// <summary>
    /// El reparto enfocado en la hoja Repartos manda su detalle a la hoja Detalle.
    /// Sin forzar no vuelve a leer el detalle si seguimos en el mismo reparto.
    /// </summary>
    private void SeleccionarReparto(bool forzar = false)
    {
        // With no rows, or a failed read, fila is null and id becomes 0, so CargarDetalle binds an
        // empty table and leaves _detalleLeido false.
        var fila = viewRepartos.GetFocusedDataRow();
        var id = fila is null ? 0 : Convert.ToInt32(fila["Id"]);
        if (!forzar && id == _idRepartoSel) return;
        // This must be set before CargarDetalle, which reads _idRepartoSel to decide what to
        // query.
        _idRepartoSel = id;
        CargarDetalle();
    }

    /// <summary>
    /// Crea el reparto con la razón social elegida y el detalle que el servicio
    /// sugiere a partir de los recibos del mismo ejercicio, para que quien
    /// captura revise los días y salarios antes de generar los recibos.
    /// </summary>
    private void CrearReparto()
    {
        try
        {
            // Permite returns false when no valid company is chosen; nothing is created in that
            // case.
            if (!SelectorRazonSocial.Permite(lkpRazon, this, Titulo)) return;
            // The spin editor holds a decimal; because it is set to whole numbers, the cast to int
            // does not drop any fraction. The amount goes through as a decimal.
            int id = NominaPtuService.CrearReparto((int)spnEjercicio.Value, spnMontoTotal.Value,
                                                   SelectorRazonSocial.Elegida(lkpRazon), null);
            // Passing the new id focuses the new distribution and, through SeleccionarReparto,
            // shows its suggested detail.
            CargarRepartos(id);
            XtraMessageBox.Show(this,
                "Reparto creado con el detalle sugerido a partir del historial de recibos del ejercicio. "
                + "Revise y ajuste los días y el salario de cada empleado antes de generar los recibos.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // The extra text adds the chosen year to the error report.
            ErroresUi.Mostrar(this, "FrmNominaPtu.CrearReparto",
                "No se pudo crear el reparto de PTU.", ex, $"Ejercicio={spnEjercicio.Value}");
        }
    }

    /// <summary>
    /// Lee el detalle del reparto elegido arriba y lo enlaza en la hoja Detalle;
    /// si se pasa enfocarDetalle, vuelve a enfocar esa línea.
    /// </summary>
    private void CargarDetalle(int? enfocarDetalle = null)
    {
        // Rows are added by position below, so the order of these Add calls must match the order
        // of the values passed to dt.Rows.Add.
        var dt = new DataTable();
        dt.Columns.Add("IdDetallePtu", typeof(int));
        dt.Columns.Add("Empleado", typeof(string));
        dt.Columns.Add("Dias", typeof(int));
        dt.Columns.Add("Salario", typeof(decimal));
        dt.Columns.Add("MontoPorDias", typeof(decimal));
        dt.Columns.Add("MontoPorSalario", typeof(decimal));
        dt.Columns.Add("MontoTotal", typeof(decimal));
        dt.Columns.Add("IdRecibo", typeof(int));
        dt.Columns.Add("SalarioDiario", typeof(decimal));         // salario diario usado = tope; vacío = sin tope
        dt.Columns.Add("SalarioBase", typeof(decimal));           // salario base para el reparto (tope aplicado)
        dt.Columns.Add("MontoCalculado", typeof(decimal));        // PTU que le habría tocado sin el tope
        dt.Columns.Add("Tope", typeof(decimal));                  // tope individual del art. 127 LFT
        dt.Columns.Add("TopeOrigen", typeof(string));             // de dónde sale: 3 meses o promedio
        dt.Columns.Add("Excedente", typeof(decimal));             // lo que el tope deja: NO se redistribuye
        dt.Columns.Add("MotivoExclusion", typeof(string));        // director/admin, eventual
        dt.Columns.Add("Ant1", typeof(decimal));                  // PTU pagada a este empleado 1, 2 y 3 ejercicios
        dt.Columns.Add("Ant2", typeof(decimal));                  //   antes del reparto: tope del art. 127 LFT (tres
        dt.Columns.Add("Ant3", typeof(decimal));                  //   años); las que no salen de IxriZo se capturan aquí
        // Las llaves salen del detalle releído, nunca se arrastran de una lectura anterior.
        _anteriores.Clear();

        // Los encabezados de las columnas de años anteriores siguen al ejercicio del
        // reparto que toca: 2024 → 2023, 2022 y 2021.
        var repartoSel = viewRepartos.GetFocusedDataRow();
        // The year comes from the focused row of the upper grid. When nothing is focused it is 0,
        // and the column captions keep whatever they held before.
        _ejercicioDetalle = repartoSel is null ? 0 : Convert.ToInt32(repartoSel["Ejercicio"]);
        if (_ejercicioDetalle > 0)
        {
            // For example, year 2024 gives the captions "PTU de 2023", "PTU de 2022" and "PTU de
            // 2021"; GuardarAjustesYRecalcular uses the same subtraction when it saves.
            colDetAnt1.Caption = $"PTU de {_ejercicioDetalle - 1}";
            colDetAnt2.Caption = $"PTU de {_ejercicioDetalle - 2}";
            colDetAnt3.Caption = $"PTU de {_ejercicioDetalle - 3}";
        }

        // Set to false before the read, so a query that throws leaves saving and receipt
        // generation blocked.
        _detalleLeido = false;   // sin reparto elegido o con la lectura fallida, el DataSource queda vacío
        grpDetalle.Text = TituloDetalle;

        if (_idRepartoSel > 0)
        {
            try
            {
                // Only runs when a distribution is focused; with id 0 the empty table is bound as
                // is.
                foreach (var l in NominaPtuService.ListarDetalle(_idRepartoSel))
                {
                    // Nullable values are stored as DBNull, so the grid shows empty cells and the
                    // DBNull.Value checks in the other methods work. A line that is not excluded
                    // gets an empty reason.
                    dt.Rows.Add(l.IdDetallePtu, l.EmpleadoNombre, l.DiasTrabajadosEjercicio,
                                l.SalarioDevengadoEjercicio, l.MontoPorDias, l.MontoPorSalario, l.MontoTotal,
                                (object?)l.IdRecibo ?? DBNull.Value,
                                (object?)l.SalarioDiarioTope ?? DBNull.Value,
                                (object?)l.SalarioBase ?? DBNull.Value,
                                (object?)l.MontoCalculado ?? DBNull.Value,
                                (object?)l.Tope ?? DBNull.Value,
                                l.TopeOrigen,
                                l.Excedente,
                                l.Excluido ? l.MotivoExclusion : "",
                                (object?)l.PtuAnteriores[0] ?? DBNull.Value,
                                (object?)l.PtuAnteriores[1] ?? DBNull.Value,
                                (object?)l.PtuAnteriores[2] ?? DBNull.Value);
                    // The amounts are cloned so that later edits in the grid cannot change the
                    // values kept for comparison; the AnteriorDeZaltanex array is kept as returned.
                    _anteriores[l.IdDetallePtu] = (l.AnteriorDeZaltanex, (decimal?[])l.PtuAnteriores.Clone());
                }
                // Reached only after every line was added, so a failure partway through the list
                // leaves the flag false.
                _detalleLeido = true;
            }
            catch (Exception ex)
            {
                // Drops the rows added before the failure, so the grid never shows part of a
                // detail.
                dt.Rows.Clear();
                var folio = ErroresUi.Mostrar(this, "FrmNominaPtu.CargarDetalle",
                    "No se pudo consultar el detalle del reparto de PTU.", ex, $"IdReparto={_idRepartoSel}");
                grpDetalle.Text = "Detalle del reparto elegido — no se pudo consultar (folio " + folio + ")";
            }
        }
        // Binding a new table throws away any edits in the old one that were not saved.
        gridDetalle.DataSource = dt;
        // Refocusing happens after binding, because the row handles only exist once the new table
        // is bound.
        if (enfocarDetalle.HasValue) Enfocar(viewDetalle, enfocarDetalle.Value, "IdDetallePtu");
    }

    /// <summary>
    /// Guarda las PTU de años anteriores que se cambiaron (con la razón para la
    /// bitácora) y los días, salario y salario diario de cada línea sin recibo;
    /// después recalcula el reparto.
    /// </summary>
    private void GuardarAjustesYRecalcular()
    {
        // A _idRepartoSel of 0 means no distribution is focused.
        if (_idRepartoSel <= 0)
        {
            XtraMessageBox.Show(this, "Elija un reparto.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Sin detalle leído no hay nada que guardar ni de dónde sacar las llaves
        // de las PTU de años anteriores.
        if (!_detalleLeido || gridDetalle.DataSource is not DataTable dt)
        {
            XtraMessageBox.Show(this, "El detalle de este reparto no se pudo consultar, así que no hay ajustes "
                + "que guardar. Vuelva a elegir el reparto.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Se cierra el editor en curso antes de leer: si no, el valor que se está
        // capturando no llega a la tabla.
        viewDetalle.CloseEditor();
        // Together with CloseEditor, this pushes the value being typed into the DataRow, so the
        // comparisons below see the value on screen.
        viewDetalle.UpdateCurrentRow();   // termina la edición pendiente del grid
        // Taken before any reload, so the same line can be focused again after CargarDetalle
        // rebuilds the grid.
        var enfLinea = IdDetalleElegido();
        // Si se cambió una PTU de años anteriores se pide la razón antes de
        // guardar; si no se da, no se guarda nada.
        Dictionary<int, int> leido;
        try
        {
            // Maps each detail id to its employee id, which GuardarAnterior needs. ToDictionary
            // throws if the service returns the same detail id twice.
            leido = NominaPtuService.ListarDetalle(_idRepartoSel)
                .ToDictionary(l => l.IdDetallePtu, l => l.IdEmpleado);   // el leído para comparar viene de la BD, no del grid
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmNominaPtu.GuardarAjustesYRecalcular",
                "No se pudo consultar el detalle del reparto de PTU.", ex, $"IdReparto={_idRepartoSel}");
            return;
        }

        // Los cambios reales se sacan del grid antes de pedir la razón.
        var cambiadas = new List<(int IdEmpleado, int Ejercicio, decimal? Monto)>();
        // The comparison runs over all the grid rows before anything is saved, so a missing reason
        // cancels the whole save.
        foreach (DataRow r in dt.Rows)
        {
            if (r.RowState == DataRowState.Deleted) continue;
            var id = Convert.ToInt32(r["IdDetallePtu"]);
            // Rows that are missing from the snapshot or from the fresh database read are skipped
            // without saving their prior-year cells.
            if (!_anteriores.TryGetValue(id, out var det) || !leido.TryGetValue(id, out var idEmpl)) continue;
            for (var pos = 0; pos < 3; pos++)
            {
                // Amounts that come from IxriZo receipts are read-only and are never saved from
                // here, even if the grid holds another value.
                if (det.AnteriorDeZaltanex[pos]) continue;
                // Ant1, Ant2 and Ant3 are read as pos 0, 1 and 2; an empty cell becomes null.
                decimal? v = r[$"Ant{pos + 1}"] != DBNull.Value ? Convert.ToDecimal(r[$"Ant{pos + 1}"]) : (decimal?)null;
                // Nullable equality treats null and null as equal, but null and 0 as different, so
                // clearing a cell that held 0 counts as a change.
                if (v == det.Cantidad[pos]) continue;   // no se tocó esta celda
                // The year is derived from the position. For example, with _ejercicioDetalle 2024,
                // pos 0 saves for 2023 and pos 2 saves for 2021.
                cambiadas.Add((idEmpl, _ejercicioDetalle - 1 - pos, v));
            }
        }
        string? razon = null;
        if (cambiadas.Count > 0)
        {
            // The prompt states how many changes were found, one per changed cell, although the
            // text says rows. A blank answer stops the method before any prior-year or base value
            // is sent.
            razon = XtraInputBox.Show(this,
                $"Se cambió la PTU de años anteriores de {cambiadas.Count} renglón(es): cuenta para el tope de "
                + "tres años. ¿De dónde sale el dato? (queda en la bitácora)",
                Titulo, "");
            if (string.IsNullOrWhiteSpace(razon))
                return;
        }
        try
        {
            // Cada celda cambiada se guarda con la razón que se escribió (vacía la borra).
            foreach (var (idEmpl, ej, monto) in cambiadas)
                NominaPtuService.GuardarAnterior(idEmpl, ej, monto, razon!);

            // Base values are sent for every line without a receipt, whether or not it changed;
            // the recalculation then works from all of them.
            foreach (DataRow row in dt.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                if (row["IdRecibo"] != DBNull.Value) continue;   // ya tiene recibo: queda como está
                var idDet = Convert.ToInt32(row["IdDetallePtu"]);
                // An empty days or salary cell makes Convert throw, and the error lands in the
                // catch below with the distribution id.
                var dias = Convert.ToInt32(row["Dias"]);
                var salario = Convert.ToDecimal(row["Salario"]);
                // An empty daily salary is sent as null, which per the column note means the line
                // has no cap.
                decimal? diario = row["SalarioDiario"] != DBNull.Value ? Convert.ToDecimal(row["SalarioDiario"]) : null;
                // El monto calculado y el tope no se mandan: salen del recálculo.
                NominaPtuService.ActualizarBaseLinea(idDet, dias, salario, diario, conSalarioDiario: true);
            }
            // Runs after every line is updated, so the recalculation sees all the new base values.
            NominaPtuService.Recalcular(_idRepartoSel);
            // Reloads the totals and the not-distributed amounts. This call already rereads the
            // detail; the next call rereads it again only to refocus the line the user was on.
            CargarRepartos(_idRepartoSel);
            CargarDetalle(enfLinea);
            XtraMessageBox.Show(this,
                "Reparto recalculado con las reglas de la ley. Lo que el tope individual dejó sin pagar se ve en «No repartido por el tope» y no se redistribuye.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmNominaPtu.GuardarAjustesYRecalcular",
                "No se pudieron guardar los ajustes ni recalcular el reparto.", ex, $"IdReparto={_idRepartoSel}");
        }
    }

    /// <summary>
    /// Genera, sin timbrar, el recibo de la línea elegida; después, en
    /// "Periodos y recibos" se calculan los conceptos (ISR e IMSS) y se timbra.
    /// </summary>
    private void GenerarRecibo()
    {
        // When the detail was not read, this is handled as if no line were chosen.
        var fila = _detalleLeido ? viewDetalle.GetFocusedDataRow() : null;
        if (fila is null || fila["IdDetallePtu"] == DBNull.Value)
        {
            XtraMessageBox.Show(this, "Elija una línea del detalle.", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // EditValue is null when the user clears the date, which the DateTime pattern rejects.
        if (dtPago.EditValue is not DateTime _) { XtraMessageBox.Show(this, "Capture la fecha de pago del recibo.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        // Taken before the try, so the id is available for the error context.
        var idDetalle = Convert.ToInt32(fila["IdDetallePtu"]);
        try
        {
            // The receipt is created with the chosen payment date; the service returns the id
            // shown in the message.
            var idRecibo = NominaPtuService.AplicarLineaARecibo(idDetalle, dtPago.DateTime);
            // Rereading fills IdRecibo, which makes the line read-only through ShowingEditor, and
            // keeps the focus on that line.
            CargarDetalle(idDetalle);
            XtraMessageBox.Show(this,
                $"Recibo generado (Id {idRecibo}). Para calcular el ISR y el IMSS y timbrarlo, vaya a «Periodos y recibos».",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmNominaPtu.GenerarRecibo",
                "No se pudo generar el recibo de la línea elegida.", ex, $"IdDetallePtu={idDetalle}");
        }
    }

    /// <summary>Id de la línea bajo el foco del grid de detalle (para volver a enfocarla).</summary>
    private int? IdDetalleElegido()
    {
        // Returns null when no row is focused or the row has no id; the reload then refocuses
        // nothing.
        var fila = viewDetalle.GetFocusedDataRow();
        return fila is not null && fila["IdDetallePtu"] != DBNull.Value ? Convert.ToInt32(fila["IdDetallePtu"]) : (int?)null;
    }

    /// <summary>
    /// Pone el foco del grid en el renglón cuyo campo indicado valga id (recién
    /// cargados). Si no lo encuentra y todavía no hay foco en ninguna parte, cae
    /// al primero.
    /// </summary>
    private static void Enfocar(GridView vista, int id, string campo = "Id")
    {
        // i serves both as the handle passed to GetDataRow and as the handle that gets focused, so
        // the row that matches is the row that gets the focus. Rows whose field is empty are never
        // matched.
        for (int i = 0; i < vista.DataRowCount; i++)
        {
            var row = vista.GetDataRow(i);
            if (row != null && row[campo] != DBNull.Value && Convert.ToInt32(row[campo]) == id)
            {
                vista.FocusedRowHandle = i;
                return;
            }
        }
        // If the id is not found and a row already has the focus, that row keeps it.
        if (vista.DataRowCount > 0 && vista.FocusedRowHandle == GridControl.InvalidRowHandle)
            vista.FocusedRowHandle = 0;
    }

    /// <summary>
    /// When disposing is true, the components container is released before the base class disposes
    /// the child controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Only released in Dispose, and only when it is not null.
    /// </summary>
    private System.ComponentModel.IContainer? components = null;
    private FlowLayoutPanel flpReparto;
    private TableLayoutPanel tlpCeldaEjercicio;
    private LabelControl lblEjercicio;
    private SpinEdit spnEjercicio;
    private TableLayoutPanel tlpCeldaMonto;
    private LabelControl lblMonto;
    private SpinEdit spnMontoTotal;
    private SimpleButton btnCrear;
    private LabelControl lblAyudaReparto;
    private TableLayoutPanel tlpCuerpo;
    private GroupControl grpRepartos;
    private GridControl gridRepartos;
    /// <summary>
    /// The distributions grid is read-only; its FocusedRowChanged drives which detail is shown.
    /// </summary>
    private GridView viewRepartos;
    private GridColumn colRepEjercicio;
    private GridColumn colRepMontoTotal;
    private GridColumn colRepEstado;
    private GroupControl grpDetalle;
    private GridControl gridDetalle;
    /// <summary>
    /// The detail grid is editable, row deletion is turned off, and ShowingEditor adds the per-row
    /// and per-cell locks.
    /// </summary>
    private GridView viewDetalle;
    private GridColumn colDetEmpleado;
    private GridColumn colDetDias;
    private GridColumn colDetSalario;
    private GridColumn colDetMontoPorDias;
    private GridColumn colDetMontoPorSalario;
    private GridColumn colDetMontoTotal;
    private GridColumn colDetIdRecibo;
    private GridColumn colDetSalarioDiario;
    private GridColumn colDetSalarioBase;
    private GridColumn colDetCalculado;
    private GridColumn colDetTope;
    private GridColumn colDetTopeOrigen;
    private GridColumn colDetExcedente;
    private GridColumn colDetMotivo;
    /// <summary>
    /// The three prior-year columns get new captions on each detail read, based on the
    /// distribution's year.
    /// </summary>
    private GridColumn colDetAnt1;
    private GridColumn colDetAnt2;
    private GridColumn colDetAnt3;
    private GridColumn colRepRazon;
    private GridColumn colRepNoRepartido;
    private TableLayoutPanel tlpCeldaRazon;
    private LabelControl lblRazon;
    /// <summary>
    /// Filled by SelectorRazonSocial.Cargar on Load, and read by Permite and Elegida when a
    /// distribution is created.
    /// </summary>
    private LookUpEdit lkpRazon;
    private FlowLayoutPanel flpDetalleArriba;
    private SimpleButton btnRecalcular;
    private FlowLayoutPanel flpDetalleAbajo;
    private TableLayoutPanel tlpCeldaPago;
    private LabelControl lblPago;
    /// <summary>
    /// Its value is the payment date sent with each generated receipt.
    /// </summary>
    private DateEdit dtPago;
    private SimpleButton btnGenerarRecibo;
    private LabelControl lblNota;
    private FlowLayoutPanel flpPie;
    private SimpleButton btnCerrar;

    /// <summary>
    /// Builds and lays out every control between paired Suspend and Resume calls and paired
    /// BeginInit and EndInit calls. The form adds tlpCuerpo first and flpReparto last, and WinForms
    /// docks the most recently added control first. So the top bar sits above the help label, the
    /// close bar sits below the note, and the two-grid body fills what is left, split 32 to 68
    /// percent. Columns without AllowEdit set to false are the editable ones: days, salary, daily
    /// salary and the three prior-year columns.
    /// </summary>
    private void InitializeComponent()
    {
        flpReparto = new FlowLayoutPanel();
        tlpCeldaEjercicio = new TableLayoutPanel();
        lblEjercicio = new LabelControl();
        spnEjercicio = new SpinEdit();
        tlpCeldaMonto = new TableLayoutPanel();
        lblMonto = new LabelControl();
        spnMontoTotal = new SpinEdit();
        btnCrear = new SimpleButton();
        lblAyudaReparto = new LabelControl();
        tlpCuerpo = new TableLayoutPanel();
        grpRepartos = new GroupControl();
        gridRepartos = new GridControl();
        viewRepartos = new GridView();
        colRepEjercicio = new GridColumn();
        colRepMontoTotal = new GridColumn();
        colRepEstado = new GridColumn();
        grpDetalle = new GroupControl();
        gridDetalle = new GridControl();
        viewDetalle = new GridView();
        colDetEmpleado = new GridColumn();
        colDetDias = new GridColumn();
        colDetSalario = new GridColumn();
        colDetMontoPorDias = new GridColumn();
        colDetMontoPorSalario = new GridColumn();
        colDetMontoTotal = new GridColumn();
        colDetIdRecibo = new GridColumn();
        colDetSalarioDiario = new GridColumn();
        colDetSalarioBase = new GridColumn();
        colDetCalculado = new GridColumn();
        colDetTope = new GridColumn();
        colDetTopeOrigen = new GridColumn();
        colDetExcedente = new GridColumn();
        colDetMotivo = new GridColumn();
        colDetAnt1 = new GridColumn();
        colDetAnt2 = new GridColumn();
        colDetAnt3 = new GridColumn();
        colRepRazon = new GridColumn();
        colRepNoRepartido = new GridColumn();
        tlpCeldaRazon = new TableLayoutPanel();
        lblRazon = new LabelControl();
        lkpRazon = new LookUpEdit();
        flpDetalleArriba = new FlowLayoutPanel();
        btnRecalcular = new SimpleButton();
        flpDetalleAbajo = new FlowLayoutPanel();
        tlpCeldaPago = new TableLayoutPanel();
        lblPago = new LabelControl();
        dtPago = new DateEdit();
        btnGenerarRecibo = new SimpleButton();
        lblNota = new LabelControl();
        flpPie = new FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        flpReparto.SuspendLayout();
        tlpCeldaRazon.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)lkpRazon.Properties).BeginInit();
        tlpCeldaEjercicio.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)spnEjercicio.Properties).BeginInit();
        tlpCeldaMonto.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)spnMontoTotal.Properties).BeginInit();
        tlpCuerpo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)grpRepartos).BeginInit();
        grpRepartos.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)gridRepartos).BeginInit();
        ((System.ComponentModel.ISupportInitialize)viewRepartos).BeginInit();
        ((System.ComponentModel.ISupportInitialize)grpDetalle).BeginInit();
        grpDetalle.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)gridDetalle).BeginInit();
        ((System.ComponentModel.ISupportInitialize)viewDetalle).BeginInit();
        flpDetalleArriba.SuspendLayout();
        flpDetalleAbajo.SuspendLayout();
        tlpCeldaPago.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dtPago.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtPago.Properties).BeginInit();
        flpPie.SuspendLayout();
        SuspendLayout();
        //
        // flpReparto
        //
        flpReparto.AutoSize = true;
        flpReparto.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpReparto.Controls.Add(tlpCeldaRazon);
        flpReparto.Controls.Add(tlpCeldaEjercicio);
        flpReparto.Controls.Add(tlpCeldaMonto);
        flpReparto.Controls.Add(btnCrear);
        flpReparto.Dock = DockStyle.Top;
        flpReparto.Name = "flpReparto";
        flpReparto.Padding = new System.Windows.Forms.Padding(6, 4, 6, 2);
        flpReparto.TabIndex = 0;
        //
        // tlpCeldaRazon
        //
        tlpCeldaRazon.Anchor = AnchorStyles.Left;
        tlpCeldaRazon.AutoSize = true;
        tlpCeldaRazon.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaRazon.ColumnCount = 2;
        tlpCeldaRazon.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaRazon.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaRazon.Controls.Add(lblRazon, 0, 0);
        tlpCeldaRazon.Controls.Add(lkpRazon, 1, 0);
        tlpCeldaRazon.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaRazon.Name = "tlpCeldaRazon";
        tlpCeldaRazon.RowCount = 1;
        tlpCeldaRazon.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaRazon.TabIndex = 0;
        //
        // lblRazon
        //
        lblRazon.Anchor = AnchorStyles.Left;
        lblRazon.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblRazon.Name = "lblRazon";
        lblRazon.TabIndex = 0;
        lblRazon.Text = "Razón social:";
        //
        // lkpRazon
        //
        lkpRazon.Anchor = AnchorStyles.Left;
        lkpRazon.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        lkpRazon.Name = "lkpRazon";
        lkpRazon.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        lkpRazon.Size = new Size(240, 20);
        lkpRazon.TabIndex = 1;
        //
        // tlpCeldaEjercicio
        //
        tlpCeldaEjercicio.Anchor = AnchorStyles.Left;
        tlpCeldaEjercicio.AutoSize = true;
        tlpCeldaEjercicio.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaEjercicio.ColumnCount = 2;
        tlpCeldaEjercicio.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaEjercicio.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaEjercicio.Controls.Add(lblEjercicio, 0, 0);
        tlpCeldaEjercicio.Controls.Add(spnEjercicio, 1, 0);
        tlpCeldaEjercicio.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaEjercicio.Name = "tlpCeldaEjercicio";
        tlpCeldaEjercicio.RowCount = 1;
        tlpCeldaEjercicio.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaEjercicio.TabIndex = 0;
        //
        // lblEjercicio
        //
        lblEjercicio.Anchor = AnchorStyles.Left;
        lblEjercicio.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblEjercicio.Name = "lblEjercicio";
        lblEjercicio.TabIndex = 0;
        lblEjercicio.Text = "Ejercicio:";
        //
        // spnEjercicio
        //
        spnEjercicio.Anchor = AnchorStyles.Left;
        spnEjercicio.EditValue = 2000m;
        spnEjercicio.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        spnEjercicio.Name = "spnEjercicio";
        spnEjercicio.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spnEjercicio.Properties.IsFloatValue = false;
        spnEjercicio.Properties.MaxValue = 2100m;
        spnEjercicio.Properties.MinValue = 2000m;
        spnEjercicio.Size = new Size(80, 20);
        spnEjercicio.TabIndex = 1;
        //
        // tlpCeldaMonto
        //
        tlpCeldaMonto.Anchor = AnchorStyles.Left;
        tlpCeldaMonto.AutoSize = true;
        tlpCeldaMonto.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaMonto.ColumnCount = 2;
        tlpCeldaMonto.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaMonto.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaMonto.Controls.Add(lblMonto, 0, 0);
        tlpCeldaMonto.Controls.Add(spnMontoTotal, 1, 0);
        tlpCeldaMonto.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaMonto.Name = "tlpCeldaMonto";
        tlpCeldaMonto.RowCount = 1;
        tlpCeldaMonto.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaMonto.TabIndex = 1;
        //
        // lblMonto
        //
        lblMonto.Anchor = AnchorStyles.Left;
        lblMonto.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblMonto.Name = "lblMonto";
        lblMonto.TabIndex = 0;
        lblMonto.Text = "Monto total a repartir:";
        //
        // spnMontoTotal
        //
        spnMontoTotal.Anchor = AnchorStyles.Left;
        spnMontoTotal.EditValue = 0m;
        spnMontoTotal.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        spnMontoTotal.Name = "spnMontoTotal";
        spnMontoTotal.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spnMontoTotal.Properties.Mask.EditMask = "n2";
        spnMontoTotal.Properties.MaxValue = 999999999m;
        spnMontoTotal.Size = new Size(140, 20);
        spnMontoTotal.TabIndex = 1;
        //
        // btnCrear
        //
        btnCrear.Anchor = AnchorStyles.Left;
        btnCrear.Name = "btnCrear";
        btnCrear.Size = new Size(130, 28);
        btnCrear.TabIndex = 2;
        btnCrear.Text = "Crear reparto";
        btnCrear.Click += btnCrear_Click;
        //
        // lblAyudaReparto
        //
        lblAyudaReparto.Appearance.Options.UseTextOptions = true;
        lblAyudaReparto.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblAyudaReparto.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblAyudaReparto.Dock = DockStyle.Top;
        lblAyudaReparto.Name = "lblAyudaReparto";
        lblAyudaReparto.Padding = new System.Windows.Forms.Padding(10, 0, 10, 6);
        lblAyudaReparto.TabIndex = 1;
        lblAyudaReparto.Text = "El monto total a repartir es el 10 % de la renta gravable del ejercicio: lo propone Contabilidad → Cálculo anual del ISR («Mandar la PTU a Nómina») o lo captura el contador. El reparto se crea con los días y el salario de cada empleado sugeridos por sus recibos del ejercicio: revíselos antes de generar los recibos.";
        //
        // tlpCuerpo
        //
        tlpCuerpo.ColumnCount = 1;
        tlpCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tlpCuerpo.Controls.Add(grpRepartos, 0, 0);
        tlpCuerpo.Controls.Add(grpDetalle, 0, 1);
        tlpCuerpo.Dock = DockStyle.Fill;
        tlpCuerpo.Name = "tlpCuerpo";
        tlpCuerpo.Padding = new System.Windows.Forms.Padding(3, 0, 3, 0);
        tlpCuerpo.RowCount = 2;
        tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 32f));
        tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 68f));
        tlpCuerpo.TabIndex = 2;
        //
        // grpRepartos
        //
        grpRepartos.Controls.Add(gridRepartos);
        grpRepartos.Dock = DockStyle.Fill;
        grpRepartos.Name = "grpRepartos";
        grpRepartos.TabIndex = 0;
        grpRepartos.Text = TituloRepartos;
        //
        // gridRepartos
        //
        gridRepartos.Dock = DockStyle.Fill;
        gridRepartos.MainView = viewRepartos;
        gridRepartos.Name = "gridRepartos";
        gridRepartos.TabIndex = 0;
        gridRepartos.ViewCollection.AddRange(new BaseView[] { viewRepartos });
        //
        // viewRepartos
        //
        viewRepartos.Columns.AddRange(new GridColumn[] { colRepRazon, colRepEjercicio, colRepMontoTotal, colRepNoRepartido, colRepEstado });
        viewRepartos.GridControl = gridRepartos;
        viewRepartos.Name = "viewRepartos";
        viewRepartos.OptionsBehavior.Editable = false;
        viewRepartos.OptionsSelection.EnableAppearanceFocusedCell = false;
        viewRepartos.OptionsView.ShowGroupPanel = false;
        viewRepartos.FocusedRowChanged += viewRepartos_FocusedRowChanged;
        //
        // colRepEjercicio
        //
        colRepEjercicio.Caption = "Ejercicio";
        colRepEjercicio.FieldName = "Ejercicio";
        colRepEjercicio.Name = "colRepEjercicio";
        colRepEjercicio.Visible = true;
        colRepEjercicio.VisibleIndex = 1;
        colRepEjercicio.Width = 90;
        //
        // colRepMontoTotal
        //
        colRepMontoTotal.Caption = "Monto a repartir";
        colRepMontoTotal.FieldName = "MontoTotal";
        colRepMontoTotal.Name = "colRepMontoTotal";
        colRepMontoTotal.Visible = true;
        colRepMontoTotal.VisibleIndex = 2;
        colRepMontoTotal.Width = 140;
        //
        // colRepEstado
        //
        colRepEstado.Caption = "Estado";
        colRepEstado.FieldName = "Estado";
        colRepEstado.Name = "colRepEstado";
        colRepEstado.Visible = true;
        colRepEstado.VisibleIndex = 4;
        colRepEstado.Width = 110;
        //
        // colRepRazon
        //
        colRepRazon.Caption = "Razón social";
        colRepRazon.FieldName = "RazonSocial";
        colRepRazon.Name = "colRepRazon";
        colRepRazon.OptionsColumn.AllowEdit = false;
        colRepRazon.Visible = true;
        colRepRazon.VisibleIndex = 0;
        colRepRazon.Width = 160;
        //
        // colRepNoRepartido
        //
        colRepNoRepartido.Caption = "No repartido por el tope";
        colRepNoRepartido.FieldName = "NoRepartido";
        colRepNoRepartido.Name = "colRepNoRepartido";
        colRepNoRepartido.OptionsColumn.AllowEdit = false;
        colRepNoRepartido.Visible = true;
        colRepNoRepartido.VisibleIndex = 3;
        colRepNoRepartido.Width = 130;
        //
        // grpDetalle
        //
        grpDetalle.Controls.Add(gridDetalle);
        grpDetalle.Controls.Add(flpDetalleArriba);
        grpDetalle.Controls.Add(flpDetalleAbajo);
        grpDetalle.Dock = DockStyle.Fill;
        grpDetalle.Name = "grpDetalle";
        grpDetalle.TabIndex = 1;
        grpDetalle.Text = TituloDetalle;
        //
        // gridDetalle
        //
        gridDetalle.Dock = DockStyle.Fill;
        gridDetalle.MainView = viewDetalle;
        gridDetalle.Name = "gridDetalle";
        gridDetalle.TabIndex = 0;
        gridDetalle.ViewCollection.AddRange(new BaseView[] { viewDetalle });
        //
        // viewDetalle
        //
        viewDetalle.Columns.AddRange(new GridColumn[] { colDetEmpleado, colDetDias, colDetSalario, colDetMontoPorDias, colDetMontoPorSalario, colDetSalarioDiario, colDetSalarioBase, colDetAnt1, colDetAnt2, colDetAnt3, colDetCalculado, colDetTope, colDetTopeOrigen, colDetExcedente, colDetMontoTotal, colDetMotivo, colDetIdRecibo });
        viewDetalle.GridControl = gridDetalle;
        viewDetalle.Name = "viewDetalle";
        viewDetalle.OptionsBehavior.AllowDeleteRows = DefaultBoolean.False;
        viewDetalle.OptionsView.ShowGroupPanel = false;
        //
        // colDetEmpleado
        //
        colDetEmpleado.Caption = "Empleado";
        colDetEmpleado.FieldName = "Empleado";
        colDetEmpleado.Name = "colDetEmpleado";
        colDetEmpleado.OptionsColumn.AllowEdit = false;
        colDetEmpleado.Visible = true;
        colDetEmpleado.VisibleIndex = 0;
        colDetEmpleado.Width = 200;
        //
        // colDetDias
        //
        colDetDias.Caption = "Días trabajados";
        colDetDias.FieldName = "Dias";
        colDetDias.Name = "colDetDias";
        colDetDias.Visible = true;
        colDetDias.VisibleIndex = 1;
        colDetDias.Width = 100;
        //
        // colDetSalario
        //
        colDetSalario.Caption = "Salario devengado";
        colDetSalario.FieldName = "Salario";
        colDetSalario.Name = "colDetSalario";
        colDetSalario.Visible = true;
        colDetSalario.VisibleIndex = 2;
        colDetSalario.Width = 120;
        //
        // colDetMontoPorDias
        //
        colDetMontoPorDias.Caption = "Por días";
        colDetMontoPorDias.FieldName = "MontoPorDias";
        colDetMontoPorDias.Name = "colDetMontoPorDias";
        colDetMontoPorDias.OptionsColumn.AllowEdit = false;
        colDetMontoPorDias.Visible = true;
        colDetMontoPorDias.VisibleIndex = 8;
        colDetMontoPorDias.Width = 110;
        //
        // colDetMontoPorSalario
        //
        colDetMontoPorSalario.Caption = "Por salario";
        colDetMontoPorSalario.FieldName = "MontoPorSalario";
        colDetMontoPorSalario.Name = "colDetMontoPorSalario";
        colDetMontoPorSalario.OptionsColumn.AllowEdit = false;
        colDetMontoPorSalario.Visible = true;
        colDetMontoPorSalario.VisibleIndex = 9;
        colDetMontoPorSalario.Width = 110;
        //
        // colDetMontoTotal
        //
        colDetMontoTotal.Caption = "PTU total";
        colDetMontoTotal.FieldName = "MontoTotal";
        colDetMontoTotal.Name = "colDetMontoTotal";
        colDetMontoTotal.OptionsColumn.AllowEdit = false;
        colDetMontoTotal.Visible = true;
        colDetMontoTotal.VisibleIndex = 14;
        colDetMontoTotal.Width = 110;
        //
        // colDetIdRecibo
        //
        colDetIdRecibo.Caption = "Recibo";
        colDetIdRecibo.FieldName = "IdRecibo";
        colDetIdRecibo.Name = "colDetIdRecibo";
        colDetIdRecibo.OptionsColumn.AllowEdit = false;
        colDetIdRecibo.Visible = true;
        colDetIdRecibo.VisibleIndex = 16;
        colDetIdRecibo.Width = 80;
        //
        // colDetSalarioDiario
        //
        colDetSalarioDiario.Caption = "Salario diario (tope)";
        colDetSalarioDiario.FieldName = "SalarioDiario";
        colDetSalarioDiario.Name = "colDetSalarioDiario";
        colDetSalarioDiario.Visible = true;
        colDetSalarioDiario.VisibleIndex = 3;
        colDetSalarioDiario.Width = 110;
        //
        // colDetSalarioBase
        //
        colDetSalarioBase.Caption = "Salario para el reparto";
        colDetSalarioBase.FieldName = "SalarioBase";
        colDetSalarioBase.Name = "colDetSalarioBase";
        colDetSalarioBase.OptionsColumn.AllowEdit = false;
        colDetSalarioBase.Visible = true;
        colDetSalarioBase.VisibleIndex = 4;
        colDetSalarioBase.Width = 120;
        //
        // colDetCalculado
        //
        colDetCalculado.Caption = "Calculado";
        colDetCalculado.FieldName = "MontoCalculado";
        colDetCalculado.Name = "colDetCalculado";
        colDetCalculado.OptionsColumn.AllowEdit = false;
        colDetCalculado.Visible = true;
        colDetCalculado.VisibleIndex = 10;
        colDetCalculado.Width = 100;
        //
        // colDetTope
        //
        colDetTope.Caption = "Tope";
        colDetTope.FieldName = "Tope";
        colDetTope.Name = "colDetTope";
        colDetTope.OptionsColumn.AllowEdit = false;
        colDetTope.Visible = true;
        colDetTope.VisibleIndex = 11;
        colDetTope.Width = 100;
        //
        // colDetTopeOrigen
        //
        colDetTopeOrigen.Caption = "De dónde sale el tope";
        colDetTopeOrigen.FieldName = "TopeOrigen";
        colDetTopeOrigen.Name = "colDetTopeOrigen";
        colDetTopeOrigen.OptionsColumn.AllowEdit = false;
        colDetTopeOrigen.Visible = true;
        colDetTopeOrigen.VisibleIndex = 12;
        colDetTopeOrigen.Width = 160;
        //
        // colDetExcedente
        //
        colDetExcedente.Caption = "No repartido por el tope";
        colDetExcedente.FieldName = "Excedente";
        colDetExcedente.Name = "colDetExcedente";
        colDetExcedente.OptionsColumn.AllowEdit = false;
        colDetExcedente.Visible = true;
        colDetExcedente.VisibleIndex = 13;
        colDetExcedente.Width = 120;
        //
        // colDetMotivo
        //
        colDetMotivo.Caption = "No participa porque";
        colDetMotivo.FieldName = "MotivoExclusion";
        colDetMotivo.Name = "colDetMotivo";
        colDetMotivo.OptionsColumn.AllowEdit = false;
        colDetMotivo.Visible = true;
        colDetMotivo.VisibleIndex = 15;
        colDetMotivo.Width = 200;
        //
        // colDetAnt1
        //
        colDetAnt1.Caption = "PTU del año anterior";
        colDetAnt1.FieldName = "Ant1";
        colDetAnt1.Name = "colDetAnt1";
        colDetAnt1.Visible = true;
        colDetAnt1.VisibleIndex = 5;
        colDetAnt1.Width = 100;
        //
        // colDetAnt2
        //
        colDetAnt2.Caption = "PTU de hace dos años";
        colDetAnt2.FieldName = "Ant2";
        colDetAnt2.Name = "colDetAnt2";
        colDetAnt2.Visible = true;
        colDetAnt2.VisibleIndex = 6;
        colDetAnt2.Width = 100;
        //
        // colDetAnt3
        //
        colDetAnt3.Caption = "PTU de hace tres años";
        colDetAnt3.FieldName = "Ant3";
        colDetAnt3.Name = "colDetAnt3";
        colDetAnt3.Visible = true;
        colDetAnt3.VisibleIndex = 7;
        colDetAnt3.Width = 100;
        //
        // flpDetalleArriba
        //
        flpDetalleArriba.AutoSize = true;
        flpDetalleArriba.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpDetalleArriba.Controls.Add(btnRecalcular);
        flpDetalleArriba.Dock = DockStyle.Top;
        flpDetalleArriba.Name = "flpDetalleArriba";
        flpDetalleArriba.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
        flpDetalleArriba.TabIndex = 1;
        //
        // btnRecalcular
        //
        btnRecalcular.Name = "btnRecalcular";
        btnRecalcular.Size = new Size(220, 28);
        btnRecalcular.TabIndex = 0;
        btnRecalcular.Text = "Guardar ajustes y recalcular";
        btnRecalcular.Click += btnRecalcular_Click;
        //
        // flpDetalleAbajo
        //
        flpDetalleAbajo.AutoSize = true;
        flpDetalleAbajo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpDetalleAbajo.Controls.Add(tlpCeldaPago);
        flpDetalleAbajo.Controls.Add(btnGenerarRecibo);
        flpDetalleAbajo.Dock = DockStyle.Bottom;
        flpDetalleAbajo.Name = "flpDetalleAbajo";
        flpDetalleAbajo.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
        flpDetalleAbajo.TabIndex = 2;
        //
        // tlpCeldaPago
        //
        tlpCeldaPago.Anchor = AnchorStyles.Left;
        tlpCeldaPago.AutoSize = true;
        tlpCeldaPago.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaPago.ColumnCount = 2;
        tlpCeldaPago.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaPago.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaPago.Controls.Add(lblPago, 0, 0);
        tlpCeldaPago.Controls.Add(dtPago, 1, 0);
        tlpCeldaPago.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaPago.Name = "tlpCeldaPago";
        tlpCeldaPago.RowCount = 1;
        tlpCeldaPago.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaPago.TabIndex = 0;
        //
        // lblPago
        //
        lblPago.Anchor = AnchorStyles.Left;
        lblPago.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblPago.Name = "lblPago";
        lblPago.TabIndex = 0;
        lblPago.Text = "Fecha de pago (para el recibo):";
        //
        // dtPago
        //
        dtPago.Anchor = AnchorStyles.Left;
        dtPago.EditValue = null;
        dtPago.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        dtPago.Name = "dtPago";
        dtPago.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        dtPago.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
        dtPago.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        dtPago.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        dtPago.Size = new Size(115, 20);
        dtPago.TabIndex = 1;
        //
        // btnGenerarRecibo
        //
        btnGenerarRecibo.Anchor = AnchorStyles.Left;
        btnGenerarRecibo.Name = "btnGenerarRecibo";
        btnGenerarRecibo.Size = new Size(260, 28);
        btnGenerarRecibo.TabIndex = 1;
        btnGenerarRecibo.Text = "Generar recibo de la línea seleccionada";
        btnGenerarRecibo.Click += btnGenerarRecibo_Click;
        //
        // lblNota
        //
        lblNota.Appearance.Options.UseTextOptions = true;
        lblNota.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblNota.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblNota.Dock = DockStyle.Bottom;
        lblNota.Name = "lblNota";
        lblNota.Padding = new System.Windows.Forms.Padding(10, 6, 10, 2);
        lblNota.TabIndex = 3;
        lblNota.Text = "El reparto aplica la ley: no participan el director o administrador general ni el eventual con menos de 60 días; el de confianza reparte con su salario topado al del no confianza mejor pagado más 20 %; y nadie recibe más que su tope (tres meses de salario o el promedio de la PTU de los tres años anteriores, el más favorable; art. 127 LFT). Lo que el tope deja NO se redistribuye. La PTU de años que IxriZo no tiene se captura en las columnas de años anteriores.";
        //
        // flpPie
        //
        flpPie.AutoSize = true;
        flpPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpPie.Controls.Add(btnCerrar);
        flpPie.Dock = DockStyle.Bottom;
        flpPie.FlowDirection = FlowDirection.RightToLeft;
        flpPie.Name = "flpPie";
        flpPie.Padding = new System.Windows.Forms.Padding(6, 2, 6, 6);
        flpPie.TabIndex = 4;
        //
        // btnCerrar
        //
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(90, 30);
        btnCerrar.TabIndex = 0;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += btnCerrar_Click;
        //
        // FrmNominaPtu
        //
        ClientSize = new Size(940, 640);
        Controls.Add(tlpCuerpo);
        Controls.Add(lblNota);
        Controls.Add(flpPie);
        Controls.Add(lblAyudaReparto);
        Controls.Add(flpReparto);
        Name = "FrmNominaPtu";
        StartPosition = FormStartPosition.CenterParent;
        Text = Titulo;
        Load += FrmNominaPtu_Load;
        ((System.ComponentModel.ISupportInitialize)lkpRazon.Properties).EndInit();
        tlpCeldaRazon.ResumeLayout(false);
        tlpCeldaRazon.PerformLayout();
        flpReparto.ResumeLayout(false);
        flpReparto.PerformLayout();
        tlpCeldaEjercicio.ResumeLayout(false);
        tlpCeldaEjercicio.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)spnEjercicio.Properties).EndInit();
        tlpCeldaMonto.ResumeLayout(false);
        tlpCeldaMonto.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)spnMontoTotal.Properties).EndInit();
        tlpCuerpo.ResumeLayout(false);
        tlpCuerpo.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)grpRepartos).EndInit();
        grpRepartos.ResumeLayout(false);
        grpRepartos.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)gridRepartos).EndInit();
        ((System.ComponentModel.ISupportInitialize)viewRepartos).EndInit();
        ((System.ComponentModel.ISupportInitialize)grpDetalle).EndInit();
        grpDetalle.ResumeLayout(false);
        grpDetalle.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)gridDetalle).EndInit();
        ((System.ComponentModel.ISupportInitialize)viewDetalle).EndInit();
        flpDetalleArriba.ResumeLayout(false);
        flpDetalleArriba.PerformLayout();
        flpDetalleAbajo.ResumeLayout(false);
        flpDetalleAbajo.PerformLayout();
        tlpCeldaPago.ResumeLayout(false);
        tlpCeldaPago.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)dtPago.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dtPago.Properties).EndInit();
        flpPie.ResumeLayout(false);
        flpPie.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
