/*
 * Drives the depreciation screen on three tabs: the monthly run, the year's tax deduction, and
 * capture of the INPC values that tax deduction uses. Load probes the schema, seeds year and month
 * pickers, and loads the INPC grid. Calcular asks ActivosFijosService for the month's plan, joins
 * it with asset names into a grid, and keeps the result in _ultimo. BtnAsentar_Click posts exactly
 * that stored result, so Calcular must run first. The fiscal and INPC tabs call the service
 * directly and only display or save what it returns.
 */
using System.Data;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Contabilidad;

/// <summary>
/// Depreciación de activos fijos: la corrida mensual, la deducción fiscal del
/// ejercicio y la captura de los valores del INPC que actualizan esa deducción.
/// </summary>
/// <remarks>
/// Aquí sólo hay pantalla. Calcular y asentar viven en
/// <see cref="ActivosFijosService"/>.
/// </remarks>
public partial class FrmDepreciacion : XtraForm
{
    /// <summary>
    /// Position i holds month i + 1, which is why every month is read as SelectedIndex + 1 and
    /// written back as Month - 1; both month combos take this same list.
    /// </summary>
    private static readonly string[] Meses =
    {
        "01 Enero", "02 Febrero", "03 Marzo", "04 Abril", "05 Mayo", "06 Junio",
        "07 Julio", "08 Agosto", "09 Septiembre", "10 Octubre", "11 Noviembre", "12 Diciembre"
    };

    // Lo último que se calculó: de ahí salen el ejercicio, el mes y el total
    // que se confirman al asentar.
    private ActivosFijosService.ResultadoMes _ultimo;

    /// <summary>
    /// InitializeComponent must come first so the three grid views exist before ConfigurarUi
    /// touches them.
    /// </summary>
    public FrmDepreciacion()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        GridViewHelper.AplicarTodasMejoras(_vistaMes);
        GridViewHelper.AplicarTodasMejoras(_vistaFiscal);
        GridViewHelper.AplicarTodasMejoras(_vistaInpc);
    }

    private void FrmDepreciacion_Load(object sender, EventArgs e)
    {
        // When this returns true, Load stops here and no combo, spin or grid is filled.
        if (ContabilidadAcceso.CerrarSiFranquicia(this)) return;

        _cmbMes.Properties.Items.AddRange(Meses);
        _cmbInpcMes.Properties.Items.AddRange(Meses);

        // If the schema is missing, all three button bands are disabled, so none of the handlers
        // below can run without the tables.
        var sonda = ActivosFijosService.SondearEsquema();
        if (!sonda.Disponible)
        {
            _lblMesEstado.Text = SondaEsquema.Texto(sonda,
                "Esta base todavía no tiene el esquema de activos fijos. Se crea con " +
                "Administración → Verificar/Reparar tablas (migración V637).");
            _bandaMes.Enabled = false;
            _bandaFiscal.Enabled = false;
            _bandaInpc.Enabled = false;
            return;
        }

        // El mes por defecto es el ANTERIOR al actual: se cierra el mes que
        // acaba de terminar, no el que todavía está corriendo. El año y el mes
        // salen del reloj del horario, no del de la máquina: una caja con la
        // fecha adelantada (o atrasada) no debe llevar la depreciación al mes
        // equivocado.
        var hoy = HorarioSistema.Ahora().Date;
        // AddMonths(-1) also rolls the year: when today is in January, the year spin gets the
        // previous year and the combo gets index 11.
        var anterior = hoy.AddMonths(-1);
        _spnEjercicio.Value = anterior.Year;
        _cmbMes.SelectedIndex = anterior.Month - 1;

        // The fiscal and INPC tabs start on the current year, unlike the monthly run, which starts
        // on the month just closed.
        _spnEjFiscal.Value = hoy.Year;

        _spnInpcEj.Value = hoy.Year;
        _cmbInpcMes.SelectedIndex = hoy.Month - 1;

        _lblMesEstado.Text = "Elija el mes y presione Calcular. El cálculo NO " +
                             "escribe nada: enseña cuánto deprecia cada bien y qué " +
                             "póliza saldría. Asentarla es el otro botón.";
        _lblFiscalEstado.Text = "La deducción FISCAL del ejercicio, bien por bien, " +
                                "con los porcentajes máximos de la Ley del ISR y " +
                                "actualizada por inflación (art. 31). ESTO NO GENERA " +
                                "PÓLIZA: es lo que se deduce en el cálculo del ISR, y " +
                                "asentarlo además de la depreciación contable " +
                                "duplicaría el gasto del ejercicio.";
        // Runs only after the schema probe succeeded, so a missing schema never reaches the INPC
        // read.
        CargarInpc();
    }

    private int EjercicioMes => (int)_spnEjercicio.Value;

    /// <summary>
    /// Yields 0 when no month is selected (-1 + 1), which is why Calcular checks SelectedIndex
    /// before using it.
    /// </summary>
    private int MesElegido => _cmbMes.SelectedIndex + 1;

    // -------------------------------------------------------- corrida del mes

    private void BtnCalcular_Click(object sender, EventArgs e) => Calcular();

    /// <summary>
    /// Saca la corrida del mes y la deja en la cuadrícula y en el aviso de la
    /// base, sin escribir nada.
    /// </summary>
    private void Calcular()
    {
        // Stops with a message and leaves the grid and _ultimo untouched.
        if (_cmbMes.SelectedIndex < 0)
        {
            _lblMesEstado.Text = "Elija el mes que se va a depreciar.";
            return;
        }

        var ej = ActivosFijosService.Preparar(EjercicioMes, MesElegido);
        // Stored before the name lookup, so _ultimo always reflects the latest Preparar call even
        // if the names then fail.
        _ultimo = ej;

        var nombres = new Dictionary<int, (string Desc, string Tipo, decimal Moi)>();
        var avisoNombres = "";
        try
        {
            // Indexer assignment means a repeated IdActivo keeps its last row; a null Moi becomes
            // 0.
            foreach (DataRow r in ActivosFijosService.ActivosParaCaptura().Rows)
                nombres[Convert.ToInt32(r["IdActivo"])] =
                    (r["Descripcion"]?.ToString() ?? "",
                     r["Tipo"]?.ToString() ?? "",
                     r["Moi"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Moi"]));
        }
        catch (Exception ex)
        {
            // A failed read leaves the dictionary empty or partial, and the text set here later
            // blocks posting.
            var folio = ErroresUi.Registrar("FrmDepreciacion.Nombres", ex);
            avisoNombres = $"No se pudieron leer los nombres de los bienes (folio {folio}): " +
                           "vuelva a presionar Calcular antes de asentar.";
        }

        var tabla = new DataTable();
        tabla.Columns.Add("Bien", typeof(string));
        tabla.Columns.Add("Tipo", typeof(string));
        tabla.Columns.Add("MOI", typeof(decimal));
        tabla.Columns.Add("Depreciación del mes", typeof(decimal));
        tabla.Columns.Add("Meses de uso", typeof(int));
        tabla.Columns.Add("Acumulada al cierre", typeof(decimal));
        tabla.Columns.Add("Valor en libros", typeof(decimal));
        tabla.Columns.Add("Motivo", typeof(string));

        if (ej.Plan is not null)
        {
            foreach (var d in ej.Plan.Detalle)
            {
                // On a miss the tuple stays default: the name falls back to "(bien #id)", type is
                // null and MOI 0, so book value shows as minus the accumulated amount.
                nombres.TryGetValue(d.IdActivo, out var n);
                tabla.Rows.Add(
                    string.IsNullOrEmpty(n.Desc) ? $"(bien #{d.IdActivo})" : n.Desc,
                    n.Tipo, n.Moi,
                    d.Importe, d.MesesTranscurridos, d.AcumuladaAlCierre,
                    n.Moi - d.AcumuladaAlCierre, d.Motivo);
            }
        }
        // Replaces the grid with a new table each run; with no plan the table has only its
        // columns.
        _gridMes.DataSource = tabla;

        var aviso = ej.Aviso;

        if (avisoNombres.Length > 0)
        {
            // Sin nombres no se puede mostrar nada y asentar con las columnas
            // vacías sería ciego: se detiene con el aviso a la vista.
            _btnAsentar.Enabled = false;
            // The service's own notice, if any, is appended below the name error.
            _lblMesEstado.Text = avisoNombres + (string.IsNullOrWhiteSpace(aviso) ? "" : "\r\n" + aviso);
            return;
        }

        if (ej.Plan is null)
        {
            // No plan: nothing to post, and ej.Aviso alone explains why.
            _btnAsentar.Enabled = false;
        }
        else if (!ej.Plan.Emite)
        {
            _btnAsentar.Enabled = false;
            // El motivo del plan es el que sirve ("no hay bienes", "no los
            // alcanza", ...).
            aviso = $"No hay nada que asentar en {MesElegido:00}/{EjercicioMes}: {ej.Plan.Motivo}";
        }
        else
        {
            // Sólo se puede asentar UNA vez. Si la integridad de los datos no
            // da para asentar ni el mes, el contador se entera aquí y no
            // cuando ya quedó escrito.
            _btnAsentar.Enabled = ej.Plan.Cuadra && ej.YaCorrido == 0;

            // Appends to ej.Aviso, so a null notice simply leaves a leading line break.
            aviso += $"\r\nLa póliza saldría con {ej.Plan.Partidas.Count} partida(s): " +
                     $"cargos {ej.Plan.TotalCargos:C2} contra abonos {ej.Plan.TotalAbonos:C2}.";
            // Posting stays disabled in this case, since the enable line above requires Cuadra.
            if (!ej.Plan.Cuadra)
                aviso += $" NO CUADRA por {ej.Plan.Descuadre:C2}, así que no se puede asentar: " +
                         "revise que cada tipo de bien tenga sus tres cuentas contables capturadas.";

            // The total adds every detail line, while the count takes only those flagged Deprecia,
            // so lines that carry an amount but are not flagged still add to the total.
            var gasto = ej.Plan.Detalle.Sum(d => d.Importe);
            var conGasto = ej.Plan.Detalle.Count(d => d.Deprecia);
            aviso += $"\r\nGasto del mes {gasto:C2} repartido en {conGasto} bien(es).";
        }

        _lblMesEstado.Text = aviso;
    }

    /// <summary>
    /// Calcular and the fiscal tab need no permission here; only posting and the INPC edits check
    /// one.
    /// </summary>
    private void BtnAsentar_Click(object sender, EventArgs e)
    {
        // Asentar la póliza requiere su propio permiso.
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_ASENTAR_DEPRECIACION",
                                         "asentar la póliza de depreciación del mes")) return;

        // Covers both a form never calculated and a month whose plan does not post.
        if (_ultimo?.Plan is null || !_ultimo.Plan.Emite)
        {
            _lblMesEstado.Text = "Primero presione Calcular: no hay un mes calculado que asentar.";
            return;
        }

        // Year, month and total come from _ultimo, not from the pickers, so changing the combo
        // after Calcular does not change what gets posted.
        var ejercicio = _ultimo.Ejercicio;
        var mes = _ultimo.Mes;
        var cargos = _ultimo.Plan.TotalCargos;

        var confirma = XtraMessageBox.Show(
            $"¿Asentar la depreciación de {mes:00}/{ejercicio} por {cargos:C2}?\n\n" +
            "Entra al libro único: cuenta en la balanza, en el libro mayor, en los estados " +
            "financieros y en el XML del Anexo 24, y toma su número de póliza.\n\n" +
            "Después se corrige con un contra-asiento, nunca editando el renglón.",
            "Asentar la póliza del mes",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Any answer other than Yes leaves everything as it was.
        if (confirma != DialogResult.Yes) return;

        // A null id means nothing was posted; msg carries the service's reason.
        var id = ActivosFijosService.Asentar(ejercicio, mes, out var msg);
        if (id is null)
        {
            XtraMessageBox.Show(msg, "No se asentó",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _lblMesEstado.Text = msg;
            return;
        }

        // Se vuelve a calcular desde la base para que la corrida muestre ya los
        // acumulados nuevos y el botón quede apagado (un mes sólo se asienta una
        // vez).
        Calcular();
        // Calcular rewrote the label, so the posting message is put in front of it; Calcular reads
        // the pickers again, so it recalculates whatever month they show now.
        _lblMesEstado.Text = msg + "\r\n" + _lblMesEstado.Text;
    }

    // ----------------------------------------- deducción fiscal del ejercicio

    private void BtnFiscal_Click(object sender, EventArgs e)
    {
        // Reads the fiscal tab's own year spin, independent of the monthly tab.
        var ejercicio = (int)_spnEjFiscal.Value;
        // The service returns the rows plus an optional reason; both are shown, with the reason
        // replacing the summary when there are no rows.
        var (filas, motivo) = ActivosFijosService.Fiscal(ejercicio);

        var tabla = new DataTable();
        tabla.Columns.Add("Bien", typeof(string));
        tabla.Columns.Add("Tipo", typeof(string));
        tabla.Columns.Add("MOI", typeof(decimal));
        tabla.Columns.Add("Adquisición", typeof(DateTime));
        tabla.Columns.Add("Deducción histórica", typeof(decimal));
        tabla.Columns.Add("Factor de actualización", typeof(decimal));
        tabla.Columns.Add("Deducción actualizada", typeof(decimal));
        tabla.Columns.Add("Motivo", typeof(string));

        // Rows come out in the service's order, one per asset, with no name join as in the monthly
        // run.
        foreach (var f in filas)
            tabla.Rows.Add(f.Descripcion, f.Tipo, f.Moi, f.Adquisicion,
                           f.Historica, f.Factor, f.Actualizada, f.Motivo);
        _gridFiscal.DataSource = tabla;

        // With no rows, an empty reason falls back to a generic message naming the year.
        if (filas.Count == 0)
        {
            _lblFiscalEstado.Text = string.IsNullOrWhiteSpace(motivo)
                ? $"Ningún bien tuvo deducción fiscal en {ejercicio}." : motivo;
            return;
        }

        var historica = filas.Sum(f => f.Historica);
        var actualizada = filas.Sum(f => f.Actualizada);
        // A factor of 0 marks an asset left without inflation update; for example, three such rows
        // add a line asking for the missing INPC months.
        var sinInpc = filas.Count(f => f.Factor == 0m);

        _lblFiscalEstado.Text =
            $"Deducción del ejercicio {ejercicio}: {historica:C2} histórica, {actualizada:C2} actualizada por " +
            $"inflación, en {filas.Count} bien(es).\r\n" +
            "ESTO NO GENERA PÓLIZA: es la deducción del cálculo del ISR. La depreciación que va " +
            "al libro es la CONTABLE, la de la primera pestaña." +
            (sinInpc > 0
                ? $"\r\n{sinInpc} bien(es) salieron SIN actualizar porque falta el INPC de su mes: " +
                  "captúrelo en la pestaña INPC y vuelva a calcular."
                : "") +
            (string.IsNullOrWhiteSpace(motivo) ? "" : "\r\n" + motivo);
    }

    // ------------------------------------------------------------------ INPC

    /// <summary>
    /// Carga los valores del INPC. Si la lectura falla, la cuadrícula queda
    /// VACÍA y el motivo a la vista, en vez de seguir mostrando los meses de
    /// antes como si estuvieran al día.
    /// </summary>
    private void CargarInpc()
    {
        // Any exception from the read is caught here, so a failed load never reaches the caller.
        DataTable tabla;
        try
        {
            tabla = ActivosFijosService.InpcParaCaptura();
        }
        catch (Exception ex)
        {
            // Clearing the source is what keeps months from an earlier load off the screen.
            _gridInpc.DataSource = null;
            var folio = ErroresUi.Registrar("FrmDepreciacion.Inpc", ex);
            _lblInpcEstado.Text = "No se pudo leer el INPC capturado (folio " + folio +
                                  "). Cierre y vuelva a abrir esta ventana.";
            return;
        }

        _gridInpc.DataSource = tabla;

        // The row count chooses between the capture instructions and the correction hint.
        _lblInpcEstado.Text = tabla.Rows.Count == 0
            ? "No hay INPC capturado. Sin él, la deducción fiscal sale SIN ACTUALIZAR por " +
              "inflación y lo dice en su motivo. Los valores los publica el INEGI en el Diario " +
              "Oficial; se capturan el del mes de adquisición de cada bien y el del mes de la " +
              "primera mitad del periodo de uso (art. 31 de la Ley del ISR)."
            : $"{tabla.Rows.Count} valor(es) de INPC capturado(s). Seleccione uno para corregirlo.";
    }

    /// <summary>
    /// Copies the focused row into the editors, so Guardar on an existing month overwrites that
    /// value.
    /// </summary>
    private void VistaInpc_FocusedRowChanged(object sender,
        DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
    {
        var fila = e.FocusedRowHandle;
        // Negative handles are not data rows, so there is nothing to copy.
        if (fila < 0) return;

        // The column names must match the table InpcParaCaptura returns; a missing or null year
        // stops the copy before any editor changes.
        var ej = _vistaInpc.GetRowCellValue(fila, "Ejercicio");
        var mes = _vistaInpc.GetRowCellValue(fila, "Mes");
        var valor = _vistaInpc.GetRowCellValue(fila, "Valor");
        if (ej is null || ej == DBNull.Value) return;

        _spnInpcEj.Value = Convert.ToInt32(ej);
        // A null month falls back to January; a value outside 1 to 12 leaves the combo where it
        // was.
        var m = mes is null || mes == DBNull.Value ? 1 : Convert.ToInt32(mes);
        if (m is >= 1 and <= 12) _cmbInpcMes.SelectedIndex = m - 1;
        _spnInpcValor.Value = valor is null || valor == DBNull.Value ? 0m : Convert.ToDecimal(valor);
    }

    /// <summary>
    /// Year, month and value go to the service as the editors show them; whether a month already
    /// exists is left to GuardarInpc.
    /// </summary>
    private void BtnInpcGuardar_Click(object sender, EventArgs e)
    {
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_ACTIVOS_FIJOS",
                                         "capturar el Índice Nacional de Precios al Consumidor")) return;

        if (_cmbInpcMes.SelectedIndex < 0)
        {
            _lblInpcEstado.Text = "Elija el mes del INPC que va a capturar.";
            return;
        }

        if (ActivosFijosService.GuardarInpc((int)_spnInpcEj.Value,
                                            _cmbInpcMes.SelectedIndex + 1,
                                            _spnInpcValor.Value, out var msg))
        {
            // Reloading rewrites the label, so the success message is set afterwards.
            CargarInpc();
            _lblInpcEstado.Text = msg;
        }
        else
        {
            XtraMessageBox.Show(msg, "No se guardó",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _lblInpcEstado.Text = msg;
        }
    }

    /// <summary>
    /// Deletes whatever year and month the editors show, not necessarily the focused grid row.
    /// </summary>
    private void BtnInpcBorrar_Click(object sender, EventArgs e)
    {
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_ACTIVOS_FIJOS",
                                         "borrar un valor del Índice Nacional de Precios al Consumidor")) return;

        if (_cmbInpcMes.SelectedIndex < 0)
        {
            _lblInpcEstado.Text = "Elija el mes del INPC que va a borrar.";
            return;
        }

        var ej = (int)_spnInpcEj.Value;
        var mes = _cmbInpcMes.SelectedIndex + 1;
        var confirma = XtraMessageBox.Show(
            $"¿Borrar el INPC de {mes:00}/{ej}?\n\n" +
            "La deducción fiscal de los bienes que lo usaban volverá a salir SIN ACTUALIZAR " +
            "por inflación, y lo dirá en su motivo.",
            "Borrar INPC",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirma != DialogResult.Yes) return;

        // The result is not checked: the grid is reloaded and the service message shown either
        // way.
        ActivosFijosService.BorrarInpc(ej, mes, out var msg);
        CargarInpc();
        _lblInpcEstado.Text = msg;
    }
}
