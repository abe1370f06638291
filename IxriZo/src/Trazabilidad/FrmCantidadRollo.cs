using System;
using IxriZo.Core.Inventario;

namespace IxriZo.Trazabilidad;

/// <summary>
/// Despacho: el operador indica <b>cuántos metros</b> va cortando de un rollo, y el
/// sistema lo convierte en el plan de cortes. Cubre las respuestas posibles:
///
///   1) El rollo da para esos metros — se muestra lo que le queda, si el corte lo deja
///      como retazo y si abre una pieza que estaba entera.
///   2) No da — ofrece <b>completar con otra pieza</b> lo que falta, o elegir otra pieza
///      entera en el selector.
/// </summary>
public sealed partial class FrmCantidadRollo : DevExpress.XtraEditors.XtraForm
{
    private readonly RolloDisponible _rollo;
    private readonly OpcionesCorte _opciones;
    private readonly string _rotulo;
    private readonly string _avisoInicial;

    /// <summary>Metros que se proponen al abrir la pantalla.</summary>
    private readonly decimal _propuesta;

    /// <summary>Plan actual. Se recalcula en cada cambio.</summary>
    private PlanCorte _plan;

    /// <summary>El operador eligió llevar lo que el rollo alcanza y completar el faltante con otra pieza.</summary>
    public bool CompletarConOtra { get; private set; }

    /// <summary>El operador pidió elegir otra <b>pieza entera</b> - no el plan del rollo.</summary>
    public bool PidioSelector { get; private set; }

    public FrmCantidadRollo(
        RolloDisponible rollo,
        OpcionesCorte opciones,
        CantidadRolloEscaneado.Pregunta pregunta)
    {
        _rollo = rollo;
        _opciones = opciones;
        _rotulo = pregunta.Rotulo;
        _avisoInicial = pregunta.Motivo;
        _propuesta = pregunta.Propuesta;

        InitializeComponent();
    }

    /// <summary>Metros que cubre el plan.</summary>
    public decimal Metros => _plan!.Cubierto;
    public PlanCorte Plan => _plan!;

    private void FrmCantidadRollo_Load(object? sender, EventArgs e)
    {
        lblRollo.Text = _rotulo;
        lblAviso.Text = _avisoInicial;
        // With no initial warning the orange label is hidden.
        lblAviso.Visible = _avisoInicial.Length > 0;

        spnMetros.Properties.MinValue = 0m;
        spnMetros.EditValue = _propuesta;

        // The flag is cleared only after MinValue and the proposal are in place, so the first plan
        // is calculated exactly once, for the proposed metres.
        _iniciando = false;
        Replanear();
        spnMetros.Focus();
        spnMetros.SelectAll();
    }

    private void FrmCantidadRollo_Shown(object? sender, EventArgs e)
    {
        // Se ponen en el campo al entrar: sin este detalle el operador tenía que dar
        // un clic antes de poder teclear su cantidad.
        spnMetros.Focus();
        spnMetros.SelectAll();
    }

    /// <summary>Mientras carga la pantalla no se replanea en cada cambio del valor.</summary>
    private bool _iniciando = true;


    // ----- Recálculo -----

    private void SpnMetros_EditValueChanged(object? sender, EventArgs e)
    {
        // InitializeComponent and the EditValue assignment in Load both raise EditValueChanged
        // before the form is ready, so this flag keeps Replanear from running on the designer
        // value of 1.
        if (_iniciando) return;                 // en Load aún no hay plan
        Replanear();
    }

    private void Replanear()
    {
        // An empty editor counts as 0 metres.
        decimal metros = Convert.ToDecimal(spnMetros.EditValue ?? 0m);
        _plan = RolloCorteCalculo.PlanearRolloElegido(metros, _rollo, _opciones);

        // Cutting is allowed only when the plan is possible with exactly one cut; any other result
        // shows the calculator's reason and blocks OK.
        if (_plan.Resultado == ResultadoCorte.Ok && _plan.NumeroDeCortes == 1)
        {
            CorteRollo corte = _plan.Cortes[0];

            var detalle = new System.Text.StringBuilder();
            detalle.Append( corte.AgotaRollo
                ? $"Se lleva la pieza completa: el rollo {corte.NumeroRollo} queda en 0.00 m."
                : $"Al rollo {corte.NumeroRollo} le quedan {corte.RemanenteResultante:N2} m.");
            if (corte.DejaRetazo)
                detalle.Append("  El corte lo deja como RETAZO.");
            if (corte.AbrePieza)
                detalle.Append("  Abre una pieza que estaba entera.");

            foreach (string aviso in _plan.Avisos)
                detalle.Append(Environment.NewLine + aviso);

            lblPlan.Appearance.ForeColor = System.Drawing.Color.FromArgb(0x5a, 0x5a, 0x5a);
            lblPlan.Text = detalle.ToString();
            btnOk.Enabled = true;
        }
        else
        {
            // En cualquier caso el motivo lo dice el calculador, en español - no se traduce aquí.
            lblPlan.Appearance.ForeColor = System.Drawing.Color.FromArgb(0xb0, 0x00, 0x00);
            lblPlan.Text = _plan.Motivo;
            btnOk.Enabled = false;
        }

        // The shortfall is offered only when a single cut covers part of the request; with 0 m
        // covered there is nothing to take from this roll.
        bool ofrecerCompletar =
            _plan.Resultado == ResultadoCorte.Parcial
            && _plan.NumeroDeCortes == 1
            && _plan.Cubierto > 0;

        btnCompletar.Enabled = ofrecerCompletar;
        btnCompletar.Text = ofrecerCompletar
            ? $"Llevar {_plan.Cubierto:N2} m y completar con otra pieza"
            : "Completar con otra pieza";
    }

    // ----- Teclado -----

    protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
    {
        if (keyData == System.Windows.Forms.Keys.Enter)
        {
            // DoValidate pushes the typed text into EditValue, so Enter plans with what is on
            // screen rather than the last committed value.
            spnMetros.DoValidate();
            Replanear();
            if (btnOk.Enabled) Aceptar();
            // Enter is always consumed, so when cutting is not possible it does nothing instead of
            // triggering a default button.
            return true;
        }
        if (keyData == System.Windows.Forms.Keys.Escape)
        {
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void Aceptar()
    {
        // Reached from Enter and from the button, so the rule that disables OK also applies to the
        // keyboard.
        if (!btnOk.Enabled) return;
        DialogResult = System.Windows.Forms.DialogResult.OK;
        Close();
    }

    // ----- Botones -----

    private void BtnOk_Click(object? sender, EventArgs e) => Aceptar();

    /// <summary>Elegir otra <b>pieza entera</b>. El plan calculado no se usa.</summary>
    private void BtnOtra_Click(object? sender, EventArgs e)
    {
        // This also closes with OK, so the caller must check PidioSelector and CompletarConOtra
        // before treating Plan as the cut to apply.
        PidioSelector = true;
        DialogResult = System.Windows.Forms.DialogResult.OK;
        Close();
    }

    /// <summary>Llevar del rollo lo que el plan SÍ alcanza y decidir con qué otra pieza se completa. Solo si el plan cabe en un corte.</summary>
    private void BtnCompletar_Click(object? sender, EventArgs e)
    {
        // Repeats the rule from Replanear in case the click arrives while the button is disabled.
        if (!btnCompletar.Enabled) return;
        CompletarConOtra = true;
        DialogResult = System.Windows.Forms.DialogResult.OK;
        Close();
    }

    private void BtnCancelar_Click(object? sender, EventArgs e)
    {
        DialogResult = System.Windows.Forms.DialogResult.Cancel;
        Close();
    }
}
