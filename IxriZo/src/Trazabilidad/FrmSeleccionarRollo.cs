/*
 * A DevExpress dialog for choosing which fabric rolls to cut so a requested number of metres can
 * be sold, with the cut plan recomputed as the user works. The constructor wraps each Lote in a
 * FilaRollo grid row and builds the cut-ready list with RolloService.ADisponibles. Marks, metre
 * changes, focus moves and the auto button all go through Replanear, which picks one of three
 * RolloCorteCalculo planners and then repaints the plan label, the notes memo and the "Se lleva"
 * column. _iniciando blocks recalculation until ConfigurarUi finishes, and _actualizandoMarcas
 * mutes cell events while marks are set from code. Aceptar or VenderPiezaCompleta closes with OK,
 * and the caller then reads Plan.
 */
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Inventario;

namespace IxriZo.Trazabilidad;

/// <summary>
/// Selección de rollos para vender. El usuario marca las piezas que
/// quiere cortar y el sistema calcula y muestra, en vivo, el corte
/// resultante — metros y sobrante de cada rollo.
///
/// Si no marca ninguna, el sistema planea el corte por su cuenta.
/// </summary>
public sealed class FrmSeleccionarRollo : XtraForm
{
    /// <summary>
    /// Source lots; a null argument becomes an empty list, so the later LINQ calls never see null.
    /// </summary>
    private readonly List<Lote> _rollos;
    /// <summary>
    /// One row per lot, in the same order, always unfiltered; the rows carry the Marcado and
    /// SeLleva state, so filtering never loses marks.
    /// </summary>
    private readonly List<FilaRollo> _filas;
    /// <summary>
    /// The list bound to the grid: the same instance as _filas when the filter is empty, otherwise
    /// a new filtered list.
    /// </summary>
    private List<FilaRollo> _filtradas;

    /// <summary>Disponibles con los campos de corte.</summary>
    private readonly List<RolloDisponible> _disponibles;
    /// <summary>
    /// Passed unchanged to every planner call.
    /// </summary>
    private readonly OpcionesCorte _opciones;

    /// <summary>
    /// Replaced on every Replanear and by VenderPiezaCompleta; PintarPlan, PintarSeLleva,
    /// MarcaCambiada and Aceptar all read it.
    /// </summary>
    private PlanCorte _plan;
    private decimal _solicitado;
    private readonly string _descripcion;

    /// <summary>Plan vigente. Lo recoge quien llamó para saber exactamente
    /// qué piezas cortar y cuánto sale de cada una.</summary>
    public PlanCorte Plan => _plan;

    /// <summary>True cuando lo marcó el usuario y no el cálculo automático —
    /// entonces no se aplica la condición de una sola pieza.</summary>
    private bool _planManual;

    /// <summary>Ventana lista desde que carga. Antes de eso los eventos del
    /// control no deben recalcular nada, porque todavía no existen ni la
    /// tabla de rollos ni la etiqueta del plan.</summary>
    private bool _iniciando = true;
    /// <summary>
    /// Set while code changes Marcado itself, so VistaRollos_CellValueChanged does not call
    /// MarcaCambiada for those changes.
    /// </summary>
    private bool _actualizandoMarcas;
    /// <summary>Orden en que se marcaron las piezas: es el orden en que se cortan.</summary>
    private readonly List<int> _ordenMarcado = new();

    private System.ComponentModel.IContainer components = null;
    private LabelControl lblTitulo;
    private FlowLayoutPanel flujoAcciones;
    private LabelControl lblBuscar;
    private TextEdit txtBuscar;
    private SimpleButton btnAuto;
    private SimpleButton btnCompleto;
    private LabelControl lblMetros;
    private SpinEdit spnMetros;
    private GridControl gridRollos;
    private GridView vistaRollos;
    private RepositoryItemCheckEdit repMarcado;
    private Panel panelPie;
    private MemoEdit memoAvisos;
    private TableLayoutPanel tablaBotones;
    private SimpleButton btnAceptar;
    private SimpleButton btnCancelar;
    private LabelControl lblPlan;
    private LabelControl lblSeleccion;

    /// <param name="idRolloPreseleccionado">Rollo que ya marcó la caja antes
    /// de pedir metros — se aplica el plan de ese rollo en lugar del automático.</param>
    public FrmSeleccionarRollo(List<Lote> rollos, decimal solicitado, OpcionesCorte opciones, string descripcion, int idRolloPreseleccionado = 0)
    {
        _rollos = rollos ?? new();
        _filas = _rollos.Select(l => new FilaRollo(l)).ToList();
        _filtradas = _filas;
        _disponibles = RolloService.ADisponibles(_rollos);
        _opciones = opciones;
        _solicitado = solicitado;
        _descripcion = descripcion ?? string.Empty;

        // Must run before ConfigurarUi, which writes to controls created here.
        InitializeComponent();
        ConfigurarUi();

        // The list index is used as the grid row handle; moving focus can fire
        // VistaRollos_FocusedRowChanged, which already replans with that roll.
        if (idRolloPreseleccionado > 0)
        {
            // Lleva la fila al rollo preseleccionado.
            var fila = _filtradas.FindIndex(f => f.L.IdLote == idRolloPreseleccionado);
            if (fila >= 0) vistaRollos.FocusedRowHandle = fila;
        }
        // Runs even when no row was found: an id of 0, or one missing from _disponibles, falls
        // back to the automatic plan.
        Replanear(idRolloPreseleccionado);
    }

    /// <summary>
    /// Arma el encabezado, las columnas y los datos una sola vez, al
    /// construir la ventana.
    /// </summary>
    private void ConfigurarUi()
    {
        lblTitulo.Text = $"{_descripcion}     ·     se piden {_solicitado:N2} m";

        // Only the mark column is editable; columns appear in call order because Agregar sets
        // VisibleIndex to the current column count.
        var colMarca = Agregar("Marcado", "Se va", 50, "", editable: true);
        colMarca.ColumnEdit = repMarcado;
        Agregar("NumeroLote", "N° de rollo", 115);
        Agregar("Tono", "Tono / tina", 90);
        Agregar("Ancho", "Ancho", 60, "n2");
        Agregar("CantidadActual", "Disponible", 85, "n2");
        Agregar("SeLleva", "Se lleva", 85, "n2");
        Agregar("EstadoApertura", "Pieza", 75);
        Agregar("Estado", "Estado", 80);
        Agregar("Almacen", "Almacén", 115);

        gridRollos.DataSource = _filtradas;
        // Set while _iniciando is still true, so the spin handler returns early instead of
        // replanning before the constructor's own Replanear.
        spnMetros.Value = _solicitado;

        _iniciando = false;
    }

    private void FrmSeleccionarRollo_Shown(object sender, EventArgs e)
    {
        txtBuscar.Focus();
    }

    private void TxtBuscar_EditValueChanged(object sender, EventArgs e) => Filtrar();

    private void BtnCompleto_Click(object sender, EventArgs e) => VenderPiezaCompleta();

    private void BtnAceptar_Click(object sender, EventArgs e) => Aceptar();

    private void BtnCancelar_Click(object sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private void VistaRollos_DoubleClick(object sender, EventArgs e) => Aceptar();

    /// <summary>Cambiar los metros re-planea, para decir de una vez si la
    /// pieza marcada alcanza o si conviene completar con otra de la misma tela.</summary>
    private void SpnMetros_EditValueChanged(object sender, EventArgs e)
    {
        if (_iniciando) return;
        // Negative input is clamped to 0 before planning.
        _solicitado = spnMetros.Value < 0 ? 0 : spnMetros.Value;

        // El encabezado también refleja los metros.
        lblTitulo.Text = $"{_descripcion}     ·     se piden {_solicitado:N2} m";

        // Prefers the focused roll; with no focused row the id is 0 and the system chooses. When
        // pieces are marked, Replanear ignores this id.
        var idPreferido = vistaRollos.FocusedRowHandle >= 0
            ? (vistaRollos.GetRow(vistaRollos.FocusedRowHandle) as FilaRollo)?.L.IdLote ?? 0
            : 0;
        Replanear(idPreferido);
    }

    /// <summary>Quita todas las marcas y deja que el sistema elija el corte.</summary>
    private void BtnAuto_Click(object sender, EventArgs e)
    {
        // Clearing marks is flagged so no per-row cell event re-enters MarcaCambiada.
        _actualizandoMarcas = true;
        foreach (var f in _filas)
            f.Marcado = false;
        _ordenMarcado.Clear();
        _actualizandoMarcas = false;

        // Removing focus keeps a focused row from steering the new plan toward a single roll, so
        // Replanear(0) plans over all available rolls.
        vistaRollos.FocusedRowHandle = GridControl.InvalidRowHandle;
        Replanear(0);
    }

    private void VistaRollos_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
    {
        // Al mover la selección con el teclado se recalcula el corte — así
        // se ve de inmediato si una pieza sola cubre los metros, sin tener
        // que marcarla primero. Mientras haya algo marcado a mano, no.
        if (_ordenMarcado.Count > 0) return;
        // Negative handles such as the invalid handle are skipped.
        if (e.FocusedRowHandle >= 0 && vistaRollos.GetRow(e.FocusedRowHandle) is FilaRollo f)
            Replanear(f.L.IdLote);
    }

    /// <summary>
    /// Confirma la palomita en cuanto cambia, para que
    /// <see cref="VistaRollos_CellValueChanged"/> recalcule sin esperar a
    /// que el usuario salga de la celda.
    /// </summary>
    private void VistaRollos_CellValueChanging(object sender, CellValueChangedEventArgs e)
    {
        // Posting the editor writes the new check state to FilaRollo.Marcado at once, which raises
        // CellValueChanged immediately.
        if (e.Column?.FieldName == "Marcado")
            vistaRollos.PostEditor();
    }

    private void VistaRollos_CellValueChanged(object sender, CellValueChangedEventArgs e)
    {
        if (_actualizandoMarcas || e.Column?.FieldName != "Marcado") return;
        if (vistaRollos.GetRow(e.RowHandle) is FilaRollo f)
            MarcaCambiada(f);
    }

    private void VistaRollos_RowStyle(object sender, RowStyleEventArgs e)
    {
        if (e.RowHandle < 0 || vistaRollos.GetRow(e.RowHandle) is not FilaRollo f) return;

        // Marked rows are green. With nothing marked, rolls whose current quantity is below the
        // request are greyed, e.g. 15 m available against 20 m requested.
        if (f.Marcado)
        {
            e.Appearance.BackColor = Color.FromArgb(220, 240, 225);
        }
        else if (_ordenMarcado.Count== 0 && f.L.CantidadActual < _solicitado)
        {
            // Rollos que ni alcanzan aparecen claramente atenuados.
            e.Appearance.ForeColor = Color.FromArgb(150, 150, 150);
        }

        // Retazos resaltados — el usuario puede preferir vender eso en vez
        // de partir un rollo sano.
        if (string.Equals(f.L.Estado, "RETAZO", StringComparison.OrdinalIgnoreCase) && !f.Marcado)
            e.Appearance.BackColor = Color.FromArgb(255, 243, 205);
    }

    /// <summary>Recalcula el plan con exactamente lo que hay marcado y
    /// repinta la columna "Se lleva" con los metros que sale de cada rollo.</summary>
    private void MarcaCambiada(FilaRollo f)
    {
        // Marking appends the id once, so the list keeps first-mark order, which is the cut order;
        // unmarking removes it.
        if (f.Marcado)
        {
            if (!_ordenMarcado.Contains(f.L.IdLote)) _ordenMarcado.Add(f.L.IdLote);
        }
        else
        {
            _ordenMarcado.Remove(f.L.IdLote);
        }

        // El orden de marcado se respeta — es como se va a cortar.
        Replanear(0);

        // Si marcó y NO tuvo que cortar, esa pieza estorba: se quita y se
        // avisa en vez de sumar otra pieza al corte sin que el usuario lo note.
        if (f.Marcado && _planManual
            && _plan.Cortes.All(c => c.IdLote != f.L.IdLote))
        {
            _actualizandoMarcas = true;
            f.Marcado = false;
            _ordenMarcado.Remove(f.L.IdLote);
            _actualizandoMarcas = false;
            Replanear(0);

            // Overwrites the text PintarSeLleva just wrote during the second Replanear.
            lblSeleccion.Text =
                $"Ya está cubierto con las piezas marcadas: el rollo {f.L.NumeroLote} no se marcó. "
                + "Desmarque otra pieza si quiere cambiarla por ésta.";
            lblSeleccion.Appearance.ForeColor = Color.FromArgb(200, 60, 40);
        }
    }

    private void Filtrar()
    {
        // Trimmed so stray spaces from a scanner or typing do not affect matching.
        var filtro = txtBuscar.Text.Trim();

        // Un código de rollo leído con la pistola se reconoce y se MARCA el
        // rollo correspondiente en vez de meterlo al filtro como texto. Así
        // se escanean varias piezas sin cerrar el formulario.
        var leido = Ventas.CodigoRolloConfig.Leer(filtro);
        // Recognised roll codes never reach the text filter.
        if (leido.EsRollo)
        {
            // Searches _filas rather than _filtradas, so a scan finds rows hidden by the current
            // filter.
            var fila = _filas.FirstOrDefault(x => x.L.IdLote == leido.IdLote);
            if (fila == null)
            {
                lblSeleccion.Text = $"La pieza escaneada (#{leido.IdLote}) no está en esta lista: " +
                    "es de otro almacén, ya se tomó en esta partida o no tiene metros.";
                lblSeleccion.Appearance.ForeColor = Color.FromArgb(200, 60, 40);
            }
            else if (!fila.Marcado)
            {
                // Setting the property directly raises no grid event, so MarcaCambiada is called
                // explicitly, and the grid is refreshed to repaint the check box.
                fila.Marcado = true;
                MarcaCambiada(fila);
                vistaRollos.RefreshData();
            }
            // Clearing the box raises EditValueChanged and re-enters Filtrar with empty text,
            // ready for the next scan.
            txtBuscar.Text = string.Empty;
            return;
        }

        // Case-insensitive substring match on roll number or tone; e.g. "az" keeps a row whose
        // tone is "Azul". Filtering never replans.
        _filtradas = filtro.Length == 0
            ? _filas
            : _filas.Where(f => f.L.NumeroLote.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                                f.L.Tono.Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();
        gridRollos.DataSource = _filtradas;
        vistaRollos.RefreshData();
    }

    /// <summary>Vende el rollo enfocado ENTERO — todos sus metros. No se
    /// pregunta cuántos metros: el cliente se lleva el rollo.</summary>
    private void VenderPiezaCompleta()
    {
        var handle = vistaRollos.FocusedRowHandle;
        if (handle < 0 || vistaRollos.GetRow(handle) is not FilaRollo f)
        {
            XtraMessageBox.Show("Elija primero el rollo que se va a vender completo.", "Aviso",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var lote = f.L;
        // A plan with no cuts is treated as a refusal, and its Motivo is shown.
        var plan = RolloCorteCalculo.PlanearRolloCompleto(
            _disponibles.FirstOrDefault(r => r.IdLote == lote.IdLote), _opciones);

        if (plan.Cortes.Count == 0)
        {
            XtraMessageBox.Show(plan.Motivo, "No se puede vender completo",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // When the roll's metres differ from the request, the prompt states the change, e.g. 10.00
        // m requested and a 37.50 m roll gives "cambia de 10.00 m a 37.50 m".
        if (XtraMessageBox.Show(
                $"Se van a vender los {plan.Cubierto:N2} m completos del rollo {lote.NumeroLote}" +
                (lote.EstaAbierto ? " (pieza ya empezada)" : " (pieza cerrada)") + ".\r\n\r\n" +
                (_solicitado != plan.Cubierto
                    ? $"La cantidad cambia de {_solicitado:N2} m a {plan.Cubierto:N2} m.\r\n\r\n"
                    : string.Empty) +
                "¿Continuar?",
                "Vender rollo completo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // The form closes at once, so the new plan is not repainted.
        _plan = plan;
        _planManual = false;   // ya no es elección a mano — la decidió el rollo
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Replanear(int idRolloPreferido)
    {
        // Marked pieces override both the focused roll and the automatic choice.
        if (_ordenMarcado.Count > 0)
        {
            // Se respeta el ORDEN en que se marcaron — y no se publican como
            // candidatas las piezas que NO se marcaron.
            var marcados = _ordenMarcado
                .Select(id => _disponibles.FirstOrDefault(d => d.IdLote == id))
                .Where(d => d.IdLote > 0)
                .ToList();
            _plan = RolloCorteCalculo.PlanearSeleccion(_solicitado, marcados, _opciones);
            // A manual plan skips the multi-piece confirmation in Aceptar and enables the
            // already-covered check in MarcaCambiada.
            _planManual = true;
        }
        else
        {
            // Nada marcado: se planea con el rollo enfocado, o el sistema
            // elige entre todos los disponibles.
            if (idRolloPreferido > 0
                && _disponibles.Any(d => d.IdLote == idRolloPreferido))
            {
                _plan = RolloCorteCalculo.PlanearRolloElegido(
                    _solicitado, _disponibles.First(d => d.IdLote == idRolloPreferido), _opciones);
                _planManual = false;
            }
            else
            {
                _plan = RolloCorteCalculo.Planear(_solicitado, _disponibles, _opciones, 0);
                _planManual = false;
            }
        }

        // PintarPlan runs first so the plan label and Accept button are current before the grid
        // refresh in PintarSeLleva.
        PintarPlan();
        PintarSeLleva();
    }

    /// <summary>Cuánto sale de cada rollo, según el plan vigente.</summary>
    private void PintarSeLleva()
    {
        // Sums every cut for a lot, so a lot cut 4 m and 3 m shows 7; lots absent from the plan
        // get 0. Hidden rows are updated too.
        foreach (var f in _filas)
            f.SeLleva = _plan.Cortes.Where(c => c.IdLote == f.L.IdLote).Sum(c => c.Metros);

        vistaRollos.RefreshData();

        var n = _ordenMarcado.Count;
        if (n == 0)
        {
            lblSeleccion.Text = "Marque con la palomita las piezas que se van, o deje que el sistema elija.";
            lblSeleccion.Appearance.ForeColor = Color.DimGray;
            return;
        }

        // Any positive shortfall turns the selection line red and asks for another piece; no
        // shortfall is reported as exactly covered.
        var cobertura = _plan.Faltante > 0
            ? $"faltan {_plan.Faltante:N2} m — marque otra pieza"
            : "cubierto exacto";
        lblSeleccion.Text = $"Marcadas: {n} pieza(s) · {_plan.Cubierto:N2} m de {_solicitado:N2} m · {cobertura}.";
        lblSeleccion.Appearance.ForeColor = _plan.Faltante > 0
            ? Color.FromArgb(200, 60, 40) : Color.FromArgb(0, 110, 50);
    }

    /// <summary>El plan que se le muestra al usuario antes de aceptar.</summary>
    private void PintarPlan()
    {
        switch (_plan.Resultado)
        {
            case ResultadoCorte.Ok:
                // A single cut shows its metres and the remnant; several cuts show the total
                // followed by each roll's share, joined with "+".
                lblPlan.Text = _plan.NumeroDeCortes == 1
                    ? $"Se cortan {_plan.Cortes[0].Metros:N2} m del rollo {_plan.Cortes[0].NumeroRollo}"
                      + $"  →  le quedan {_plan.Cortes[0].RemanenteResultante:N2} m"
                    : $"Se cortan {_plan.Cubierto:N2} m de {_plan.NumeroDeCortes} rollos:  "
                      + string.Join("   +   ",
                            _plan.Cortes.Select(c => $"{c.Metros:N2} m del {c.NumeroRollo}"));
                lblPlan.Appearance.ForeColor = Color.FromArgb(0, 110, 50);
                btnAceptar.Enabled = true;
                btnAceptar.Text = "Cortar";
                break;

            case ResultadoCorte.Parcial:
                lblPlan.Text = $"NO ALCANZA:  se pueden cortar {_plan.Cubierto:N2} m de los {_plan.Solicitado:N2} m pedidos.  "
                               + $"Faltan {_plan.Faltante:N2} m.";
                lblPlan.Appearance.ForeColor = Color.FromArgb(200, 60, 40);
                // A partial plan can still be accepted as long as some metres are covered.
                btnAceptar.Enabled = _plan.Cubierto > 0;
                btnAceptar.Text = "Cortar lo que hay";
                break;

            // Any other result disables Accept and shows only the planner's reason.
            default:
                lblPlan.Text = _plan.Motivo;
                lblPlan.Appearance.ForeColor = Color.FromArgb(200, 60, 40);
                btnAceptar.Enabled = false;
                btnAceptar.Text = "Cortar";
                break;
        }

        var avisos = new List<string>();
        // The notes list the plan's reason (only when not Ok), then the planner's own notices,
        // then one line per cut; "se agota" is shown in preference to "queda retazo".
        if (_plan.Motivo.Length > 0 && _plan.Resultado != ResultadoCorte.Ok)
            avisos.Add(_plan.Motivo);
        avisos.AddRange(_plan.Avisos);
        foreach (var c in _plan.Cortes)
            avisos.Add($"· Rollo {c.NumeroRollo}: salen {c.Metros:N2} m, quedan {c.RemanenteResultante:N2} m"
                       + (c.AgotaRollo ? "  (se agota)" : c.DejaRetazo ? "  (queda retazo)" : string.Empty));

        memoAvisos.Text = avisos.Count > 0 ? string.Join(Environment.NewLine, avisos) : "Sin observaciones.";
    }

    /// <summary>
    /// Acepta el corte. Antes avisa de dos cosas que el cajero tiene que
    /// saber: la tela saldría en más de un pedazo, y no se pudieron cubrir
    /// los metros pedidos.
    /// </summary>
    private void Aceptar()
    {
        // Double-clicking a row calls this even while the Accept button is disabled, so an empty
        // plan is checked here again.
        if (_plan.Cortes.Count == 0)
        {
            XtraMessageBox.Show(_plan.Motivo.Length > 0 ? _plan.Motivo : "No hay de dónde cortar.",
                "No se puede cortar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Cuando el sistema eligió varias piezas, se le advierte al cajero
        // que la tela va a salir de rollos distintos. Si las marcó él mismo,
        // ya lo sabe.
        if (_plan.NumeroDeCortes > 1 && !_planManual)
        {
            var msg =
                $"No hay una sola pieza con {_plan.Solicitado:N2} m.\r\n\r\n"
                + $"La tela saldría en {_plan.NumeroDeCortes} pedazos:\r\n"
                + string.Join("\r\n", _plan.Cortes.Select(c => $"   · {c.Metros:N2} m del rollo {c.NumeroRollo}"))
                + "\r\n\r\n¿El cliente lo acepta?";

            if (XtraMessageBox.Show(msg, "La tela sale en varios pedazos",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
        }

        // The short-quantity warning applies to manual and automatic plans alike.
        if (_plan.Resultado == ResultadoCorte.Parcial)
        {
            var msg =
                $"Solo se van a cobrar {_plan.Cubierto:N2} m en vez de los {_plan.Solicitado:N2} m " +
                $"capturados: faltan {_plan.Faltante:N2} m.\r\n\r\n¿Continuar?";

            if (XtraMessageBox.Show(msg, "No alcanza",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
        }

        // The caller reads the accepted plan through Plan.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Adds a grid column bound by field name to a FilaRollo property; a non-empty format such as
    /// "n2" shows the value as a number with two decimals.
    /// </summary>
    private GridColumn Agregar(string fieldName, string caption, int width, string format = "", bool editable = false)
    {
        var col = new GridColumn
        {
            FieldName = fieldName,
            Caption = caption,
            Width = width,
            VisibleIndex = vistaRollos.Columns.Count,
        };
        col.OptionsColumn.AllowEdit = editable;
        if (format.Length > 0)
        {
            col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            col.DisplayFormat.FormatString = format;
        }
        vistaRollos.Columns.Add(col);
        return col;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Docked controls are added in reverse: title and action bar at the top, footer at the bottom,
    /// and the grid filling what remains.
    /// </summary>
    private void InitializeComponent()
    {
        lblTitulo = new LabelControl();
        flujoAcciones = new FlowLayoutPanel();
        lblBuscar = new LabelControl();
        txtBuscar = new TextEdit();
        btnAuto = new SimpleButton();
        btnCompleto = new SimpleButton();
        lblMetros = new LabelControl();
        spnMetros = new SpinEdit();
        gridRollos = new GridControl();
        vistaRollos = new GridView();
        repMarcado = new RepositoryItemCheckEdit();
        panelPie = new Panel();
        memoAvisos = new MemoEdit();
        tablaBotones = new TableLayoutPanel();
        btnAceptar = new SimpleButton();
        btnCancelar = new SimpleButton();
        lblPlan = new LabelControl();
        lblSeleccion = new LabelControl();
        flujoAcciones.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)spnMetros.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridRollos).BeginInit();
        ((System.ComponentModel.ISupportInitialize)vistaRollos).BeginInit();
        ((System.ComponentModel.ISupportInitialize)repMarcado).BeginInit();
        panelPie.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)memoAvisos.Properties).BeginInit();
        tablaBotones.SuspendLayout();
        SuspendLayout();

        // lblTitulo
        lblTitulo.Appearance.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        lblTitulo.Appearance.ForeColor = Color.FromArgb(0, 90, 158);
        lblTitulo.Appearance.Options.UseFont = true;
        lblTitulo.Appearance.Options.UseForeColor = true;
        lblTitulo.Appearance.Options.UseTextOptions = true;
        lblTitulo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblTitulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblTitulo.Dock = DockStyle.Top;
        lblTitulo.Location = new Point(0, 0);
        lblTitulo.Name = "lblTitulo";
        lblTitulo.Padding = new Padding(12, 10, 12, 4);
        lblTitulo.Size = new Size(820, 33);
        lblTitulo.TabIndex = 0;
        lblTitulo.Text = "¿De qué rollo se corta?";

        // flujoAcciones
        flujoAcciones.AutoSize = true;
        flujoAcciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flujoAcciones.Controls.Add(lblBuscar);
        flujoAcciones.Controls.Add(txtBuscar);
        flujoAcciones.Controls.Add(btnAuto);
        flujoAcciones.Controls.Add(btnCompleto);
        flujoAcciones.Controls.Add(lblMetros);
        flujoAcciones.Controls.Add(spnMetros);
        flujoAcciones.Dock = DockStyle.Top;
        flujoAcciones.Location = new Point(0, 33);
        flujoAcciones.Name = "flujoAcciones";
        flujoAcciones.Padding = new Padding(9, 2, 9, 2);
        flujoAcciones.Size = new Size(820, 36);
        flujoAcciones.TabIndex = 1;

        // lblBuscar
        lblBuscar.Location = new Point(12, 12);
        lblBuscar.Margin = new Padding(3, 10, 3, 3);
        lblBuscar.Name = "lblBuscar";
        lblBuscar.Size = new Size(40, 13);
        lblBuscar.TabIndex = 0;
        lblBuscar.Text = "Buscar:";

        // txtBuscar
        txtBuscar.Location = new Point(58, 8);
        txtBuscar.Margin = new Padding(3, 6, 3, 3);
        txtBuscar.Name = "txtBuscar";
        txtBuscar.Properties.NullValuePrompt = "N° de rollo o tono…";
        txtBuscar.Properties.NullValuePromptShowForEmptyValue = true;
        txtBuscar.Size = new Size(240, 20);
        txtBuscar.TabIndex = 1;
        txtBuscar.EditValueChanged += TxtBuscar_EditValueChanged;

        // btnAuto
        btnAuto.Location = new Point(304, 5);
        btnAuto.Name = "btnAuto";
        btnAuto.Size = new Size(150, 26);
        btnAuto.TabIndex = 2;
        btnAuto.Text = "Que el sistema elija";
        btnAuto.Click += BtnAuto_Click;

        // btnCompleto
        btnCompleto.Appearance.BackColor = Color.FromArgb(0, 140, 90);
        btnCompleto.Appearance.ForeColor = Color.White;
        btnCompleto.Appearance.Options.UseBackColor = true;
        btnCompleto.Appearance.Options.UseForeColor = true;
        btnCompleto.Location = new Point(460, 5);
        btnCompleto.Name = "btnCompleto";
        btnCompleto.Size = new Size(160, 26);
        btnCompleto.TabIndex = 3;
        btnCompleto.Text = "Vender rollo COMPLETO";
        btnCompleto.Click += BtnCompleto_Click;

        // lblMetros
        lblMetros.Location = new Point(632, 12);
        lblMetros.Margin = new Padding(9, 10, 3, 3);
        lblMetros.Name = "lblMetros";
        lblMetros.Size = new Size(84, 13);
        lblMetros.TabIndex = 4;
        lblMetros.Text = "Metros a cortar:";

        // spnMetros
        spnMetros.Location = new Point(722, 8);
        spnMetros.Margin = new Padding(3, 6, 3, 3);
        spnMetros.Name = "spnMetros";
        spnMetros.Properties.IsFloatValue = true;
        spnMetros.Properties.Mask.EditMask = "n2";
        spnMetros.Properties.MaxValue = 9999999m;
        spnMetros.Properties.MinValue = 0m;
        spnMetros.Size = new Size(90, 20);
        spnMetros.TabIndex = 5;
        spnMetros.EditValueChanged += SpnMetros_EditValueChanged;
        spnMetros.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });

        // gridRollos
        gridRollos.Dock = DockStyle.Fill;
        gridRollos.Location = new Point(0, 69);
        gridRollos.MainView = vistaRollos;
        gridRollos.Name = "gridRollos";
        gridRollos.Padding = new Padding(12, 4, 12, 4);
        gridRollos.RepositoryItems.AddRange(new RepositoryItem[] { repMarcado });
        gridRollos.Size = new Size(820, 281);
        gridRollos.TabIndex = 2;
        gridRollos.ViewCollection.AddRange(new BaseView[] { vistaRollos });

        // vistaRollos
        vistaRollos.Appearance.EvenRow.BackColor = Color.FromArgb(245, 248, 252);
        vistaRollos.Appearance.EvenRow.Options.UseBackColor = true;
        vistaRollos.FocusRectStyle = DrawFocusRectStyle.RowFocus;
        vistaRollos.GridControl = gridRollos;
        vistaRollos.Name = "vistaRollos";
        vistaRollos.OptionsBehavior.Editable = true;
        vistaRollos.OptionsSelection.EnableAppearanceFocusedCell = false;
        vistaRollos.OptionsView.EnableAppearanceEvenRow = true;
        vistaRollos.OptionsView.ShowGroupPanel = false;
        vistaRollos.RowHeight = 23;
        vistaRollos.RowStyle += VistaRollos_RowStyle;
        vistaRollos.FocusedRowChanged += VistaRollos_FocusedRowChanged;
        vistaRollos.CellValueChanged += VistaRollos_CellValueChanged;
        vistaRollos.CellValueChanging += VistaRollos_CellValueChanging;
        vistaRollos.DoubleClick += VistaRollos_DoubleClick;

        // repMarcado
        repMarcado.AutoHeight = false;
        repMarcado.Caption = "";
        repMarcado.Name = "repMarcado";

        // panelPie
        panelPie.Controls.Add(memoAvisos);
        panelPie.Controls.Add(tablaBotones);
        panelPie.Controls.Add(lblPlan);
        panelPie.Controls.Add(lblSeleccion);
        panelPie.Dock = DockStyle.Bottom;
        panelPie.Location = new Point(0, 350);
        panelPie.Name = "panelPie";
        panelPie.Padding = new Padding(12, 4, 12, 8);
        panelPie.Size = new Size(820, 206);
        panelPie.TabIndex = 3;

        // memoAvisos
        memoAvisos.Dock = DockStyle.Fill;
        memoAvisos.Location = new Point(12, 62);
        memoAvisos.Name = "memoAvisos";
        memoAvisos.Properties.Appearance.BackColor = Color.FromArgb(252, 250, 240);
        memoAvisos.Properties.Appearance.Options.UseBackColor = true;
        memoAvisos.Properties.ReadOnly = true;
        memoAvisos.Properties.ScrollBars = ScrollBars.Vertical;
        memoAvisos.Size = new Size(796, 96);
        memoAvisos.TabIndex = 2;

        // tablaBotones
        tablaBotones.ColumnCount = 3;
        tablaBotones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tablaBotones.ColumnStyles.Add(new ColumnStyle());
        tablaBotones.ColumnStyles.Add(new ColumnStyle());
        tablaBotones.Controls.Add(btnAceptar, 1, 0);
        tablaBotones.Controls.Add(btnCancelar, 2, 0);
        tablaBotones.Dock = DockStyle.Bottom;
        tablaBotones.Location = new Point(12, 158);
        tablaBotones.Name = "tablaBotones";
        tablaBotones.RowCount = 1;
        tablaBotones.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        tablaBotones.Size = new Size(796, 40);
        tablaBotones.TabIndex = 3;

        // btnAceptar
        btnAceptar.Anchor = AnchorStyles.Right;
        btnAceptar.Appearance.BackColor = Color.FromArgb(0, 120, 215);
        btnAceptar.Appearance.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        btnAceptar.Appearance.ForeColor = Color.White;
        btnAceptar.Appearance.Options.UseBackColor = true;
        btnAceptar.Appearance.Options.UseFont = true;
        btnAceptar.Appearance.Options.UseForeColor = true;
        btnAceptar.Location = new Point(591, 4);
        btnAceptar.Margin = new Padding(3, 4, 3, 4);
        btnAceptar.Name = "btnAceptar";
        btnAceptar.Size = new Size(100, 32);
        btnAceptar.TabIndex = 0;
        btnAceptar.Text = "Cortar";
        btnAceptar.Click += BtnAceptar_Click;

        // btnCancelar
        btnCancelar.Anchor = AnchorStyles.Right;
        btnCancelar.Location = new Point(697, 4);
        btnCancelar.Margin = new Padding(3, 4, 3, 4);
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new Size(96, 32);
        btnCancelar.TabIndex = 1;
        btnCancelar.Text = "Cancelar";
        btnCancelar.Click += BtnCancelar_Click;

        // lblPlan
        lblPlan.Appearance.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        lblPlan.Appearance.Options.UseFont = true;
        lblPlan.Appearance.Options.UseTextOptions = true;
        lblPlan.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblPlan.AutoSizeMode = LabelAutoSizeMode.None;
        lblPlan.Dock = DockStyle.Top;
        lblPlan.Location = new Point(12, 22);
        lblPlan.Name = "lblPlan";
        lblPlan.Size = new Size(796, 40);
        lblPlan.TabIndex = 1;

        // lblSeleccion
        lblSeleccion.Appearance.ForeColor = Color.DimGray;
        lblSeleccion.Appearance.Options.UseForeColor = true;
        lblSeleccion.AutoSizeMode = LabelAutoSizeMode.None;
        lblSeleccion.Dock = DockStyle.Top;
        lblSeleccion.Location = new Point(12, 4);
        lblSeleccion.Name = "lblSeleccion";
        lblSeleccion.Size = new Size(796, 18);
        lblSeleccion.TabIndex = 0;
        lblSeleccion.Text = "Marque con la palomita las piezas que se van, o deje que el sistema elija.";

        // FrmSeleccionarRollo
        ClientSize = new Size(820, 556);
        Controls.Add(gridRollos);
        Controls.Add(panelPie);
        Controls.Add(flujoAcciones);
        Controls.Add(lblTitulo);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = false;
        MinimumSize = new Size(560, 420);
        Name = "FrmSeleccionarRollo";
        StartPosition = FormStartPosition.CenterParent;
        Text = "¿De qué rollo se corta?";
        Shown += FrmSeleccionarRollo_Shown;

        flujoAcciones.ResumeLayout(false);
        flujoAcciones.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)spnMetros.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridRollos).EndInit();
        ((System.ComponentModel.ISupportInitialize)vistaRollos).EndInit();
        ((System.ComponentModel.ISupportInitialize)repMarcado).EndInit();
        panelPie.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)memoAvisos.Properties).EndInit();
        tablaBotones.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// A grid row wrapper: column FieldNames in ConfigurarUi bind to these property names, so
    /// renaming one breaks its column. Only Marcado and SeLleva hold state; the rest read straight
    /// from the Lote.
    /// </summary>
    private sealed class FilaRollo
    {
        public FilaRollo(Lote l) { L = l; }

        public Lote L { get; }
        public bool Marcado { get; set; }

        /// <summary>Metros que se llevaría de esta pieza según el plan vigente.</summary>
        public decimal SeLleva { get; set; }

        public string NumeroLote => L.NumeroLote;
        public string Tono => L.Tono;
        public decimal Ancho => L.Ancho;

        public decimal CantidadActual => L.CantidadActual;

        public string EstadoApertura => L.EstadoApertura;
        public string Estado => L.Estado;
        public string Almacen => L.Almacen;
    }
}
