/*
 * Shows a separation-settlement form for one employee. It reads the capture fields, asks
 * NominaFiniquitoService for the breakdown, and prints it as fixed-width text. On request it
 * checks the employee's existing receipt and then generates or replaces one. _desgloseVigente
 * records whether the printed breakdown still matches the inputs: every editor clears it, and
 * generation recalculates first if it is stale. _vacPropuestas holds the last proposed vacation
 * days, so a date change re-proposes them only when the user has not overridden the value.
 * Controls must exist before ConfigurarUi runs, and the vacation proposal waits until OnLoad, when
 * the window handle exists.
 */
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Configuracion;
using IxriZo.Core.Nomina;
using IxriZo.Diagnostico;
using IxriZo.Ventas;

namespace IxriZo.Nomina;

/// <summary>
/// Finiquito / liquidación: «Calcular» solo muestra el desglose, sin guardar nada. El contador lo
/// revisa en la caja y, con «Generar recibo de finiquito», se generan el periodo y el recibo.
/// La captura, el cálculo y la persistencia viven en <see cref="NominaFiniquitoService"/>.
/// </summary>
public class FrmNominaFiniquito : XtraForm
{
    /// <summary>
    /// Used as the caption of every message box and as the window text.
    /// </summary>
    private const string Titulo = "Finiquito / liquidación";

    /// <summary>Desglose en monoespaciado: los montos alineados en columna.</summary>
    private static readonly Font FuenteDesglose = new("Consolas", 9f);

    private const string TextoDesgloseInicial =
        "Capture los datos y presione «Calcular» (o Enter) para ver el desglose.";

    /// <summary>
    /// Placed in the memo by Dato_EditValueChanged when an edit invalidates a breakdown that was on
    /// screen.
    /// </summary>
    private const string TextoDesgloseRetirado =
        "Los datos cambiaron: presione «Calcular» para ver el desglose con los datos nuevos.";

    /// <summary>Las causas de separación, con su leyenda para el selector.</summary>
    private static readonly CausaSeparacion[] Causas =
    [
        new(FiniquitoCalculo.TipoSeparacion.RenunciaVoluntaria, "Renuncia voluntaria"),
        new(FiniquitoCalculo.TipoSeparacion.DespidoJustificado, "Despido justificado"),
        new(FiniquitoCalculo.TipoSeparacion.DespidoInjustificado, "Despido injustificado"),
        new(FiniquitoCalculo.TipoSeparacion.TerminoContrato, "Término de contrato"),
        new(FiniquitoCalculo.TipoSeparacion.MutuoAcuerdo, "Mutuo acuerdo"),
        new(FiniquitoCalculo.TipoSeparacion.Fallecimiento, "Fallecimiento"),
    ];

    private readonly int _idEmpleado;
    /// <summary>
    /// True only while the memo shows a breakdown computed from the current inputs. A successful
    /// Calcular sets it; any edit or a failed calculation clears it.
    /// </summary>
    private bool _desgloseVigente;
    /// <summary>
    /// Null until the service has proposed a value once. It is compared with the spinner to tell
    /// whether the user corrected the proposal.
    /// </summary>
    private decimal? _vacPropuestas;

    private IContainer? components;
    private LabelControl _lblEmpleado = null!;
    private TableLayoutPanel _tlpDatos = null!;
    private LabelControl _lblFechaBaja = null!;
    private DateEdit _dtBaja = null!;
    private LabelControl _lblCausa = null!;
    private LookUpEdit _luTipo = null!;
    private LabelControl _lblDiasPendiente = null!;
    private SpinEdit _spnDiasPendiente = null!;
    private LabelControl _lblDiasVencidos = null!;
    private SpinEdit _spnDiasVencidos = null!;
    private LabelControl _lblVacPendientes = null!;
    private SpinEdit _spnVacPendientes = null!;
    private FlowLayoutPanel _flpCalcular = null!;
    private SimpleButton _btnCalcular = null!;
    private LabelControl _lblDesglose = null!;
    private MemoEdit _txtDesglose = null!;
    private FlowLayoutPanel _flpBotones = null!;
    private SimpleButton _btnCerrar = null!;
    private SimpleButton _btnGenerar = null!;

    /// <summary>
    /// InitializeComponent must run first: ConfigurarUi writes to controls that are null until it
    /// creates them.
    /// </summary>
    public FrmNominaFiniquito(int idEmpleado, string? nombreEmpleado, DateTime? fechaBajaSugerida)
    {
        InitializeComponent();
        _idEmpleado = idEmpleado;
        ConfigurarUi(nombreEmpleado, fechaBajaSugerida);
    }

    private void ConfigurarUi(string? nombreEmpleado, DateTime? fechaBajaSugerida)
    {
        // A null or blank name is shown as a dash.
        _lblEmpleado.Text = $"Empleado: {(string.IsNullOrWhiteSpace(nombreEmpleado) ? "—" : nombreEmpleado.Trim())}";

        _luTipo.Properties.DataSource = Causas;
        // The selection is matched against ValueMember "Tipo", so assigning the enum selects the
        // "Renuncia voluntaria" row of Causas.
        _luTipo.EditValue = FiniquitoCalculo.TipoSeparacion.RenunciaVoluntaria;

        // This assignment fires Dato_EditValueChanged, which does nothing here because no
        // breakdown is current. The proposal handler is attached afterwards, so it does not run.
        _dtBaja.DateTime = fechaBajaSugerida ?? HorarioSistema.Ahora().Date;

        _txtDesglose.Properties.Appearance.Font = FuenteDesglose;
        TemaTouch.AccionPrincipal(_btnGenerar);

        // A later date change re-proposes vacation days only if the user has not changed the
        // proposed number.
        _dtBaja.EditValueChanged += (_, _) => ProponerVacaciones(soloSiNoSeCorrigio: true);
        _desgloseVigente = false;
        _txtDesglose.Text = TextoDesgloseInicial;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The proposal is deferred to here because ProponerVacaciones returns without a window
        // handle. Passing false proposes unconditionally.
        ProponerVacaciones(soloSiNoSeCorrigio: false);
    }

    /// <summary>
    /// Propone las vacaciones no disfrutadas: los días de los aniversarios que no han prescrito
    /// a la fecha de baja (18 meses) menos las vacaciones ya capturadas como incidencia desde el
    /// aniversario que las genera. El contador corrige el número si sabe de vacaciones que físicamente
    /// se gozaron pero no se capturaron.
    /// </summary>
    private void ProponerVacaciones(bool soloSiNoSeCorrigio)
    {
        if (!IsHandleCreated || _dtBaja.EditValue is not DateTime fechaBaja) return;
        // Example: the service proposed 6 and the user typed 4. Since 4 ≠ 6, a new date leaves the
        // 4 in place; if the spinner still showed 6, the value would be proposed again.
        if (soloSiNoSeCorrigio && _vacPropuestas != null && _spnVacPendientes.Value != _vacPropuestas.Value)
            return;
        try
        {
            var propuestas = NominaFiniquitoService.ProponerVacacionesPendientes(_idEmpleado, fechaBaja);
            _vacPropuestas = propuestas;
            // Setting the spinner raises Dato_EditValueChanged, so a current breakdown is
            // retracted.
            _spnVacPendientes.Value = propuestas;
        }
        catch (Exception ex)
        {
            // On failure the spinner and _vacPropuestas keep their previous values, and the user
            // enters the days by hand.
            ErroresUi.Mostrar(this, "FrmNominaFiniquito.ProponerVacaciones",
                "No se pudieron proponer las vacaciones no disfrutadas; captúrelas a mano.", ex,
                $"empleado {_idEmpleado}");
        }
    }

    private void BtnCalcular_Click(object? sender, EventArgs e) => Calcular();

    private void BtnGenerar_Click(object? sender, EventArgs e) => GenerarRecibo();

    private void BtnCerrar_Click(object? sender, EventArgs e) => Close();

    /// <summary>
    /// Shared by all five editors. Only the first change after a calculation rewrites the memo;
    /// later changes return at the guard.
    /// </summary>
    private void Dato_EditValueChanged(object? sender, EventArgs e)
    {
        if (!_desgloseVigente) return;
        _desgloseVigente = false;
        _txtDesglose.Text = TextoDesgloseRetirado;
    }

    // --- captura → cálculo ------------------------------------------------

    private NominaFiniquitoService.DatosEntrada? LeerDatos()
    {
        // On invalid input this shows a message, focuses the field and returns null; callers treat
        // null as abort.
        if (_dtBaja.EditValue is not DateTime fechaBaja)
        {
            XtraMessageBox.Show(this, "Capture la fecha de baja.", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            _dtBaja.Focus();
            return null;
        }

        if (_luTipo.EditValue is not FiniquitoCalculo.TipoSeparacion tipo)
        {
            XtraMessageBox.Show(this, "Elija la causa de separación: de ella depende si hay indemnización.", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            _luTipo.Focus();
            return null;
        }

        return new NominaFiniquitoService.DatosEntrada
        {
            IdEmpleado = _idEmpleado,
            FechaBaja = fechaBaja,
            Tipo = tipo,
            DiasSueldoPendiente = (int)_spnDiasPendiente.Value,
            DiasSalariosVencidos = (int)_spnDiasVencidos.Value,
            DiasVacacionesPendientes = _spnVacPendientes.Value
        };
    }

    /// <summary>Pide el cálculo a <see cref="NominaFiniquitoService"/> y pinta el desglose.</summary>
    private bool Calcular()
    {
        // The bool result tells GenerarRecibo whether a current breakdown now exists.
        var datos = LeerDatos();
        if (datos == null) return false;

        try
        {
            var r = NominaFiniquitoService.Calcular(datos);

            var t = new StringBuilder();
            t.AppendLine(Renglon("Sueldo pendiente:", r.SueldoPendiente));
            t.AppendLine(Renglon("Aguinaldo proporcional (gravado):", r.AguinaldoProporcional.ImporteGravado));
            t.AppendLine(Renglon("Aguinaldo proporcional (exento):", r.AguinaldoProporcional.ImporteExento));
            // The format "0.##" prints up to two decimals, for example 7.5 → "7.5" and 12 → "12".
            t.AppendLine(Renglon($"Vacaciones ({r.Vacaciones.Dias:0.##} días):", r.Vacaciones.Monto));
            t.AppendLine(RenglonTexto("  de ellos:",
                $"{r.Vacaciones.DiasProporcionales:0.##} proporcionales + {r.Vacaciones.DiasPendientes:0.##} no disfrutados"));
            t.AppendLine(Renglon("Prima vacacional (gravada):", r.VacacionesProporcionales.ImporteGravado));
            t.AppendLine(Renglon("Prima vacacional (exenta):", r.VacacionesProporcionales.ImporteExento));
            // When the premium does not apply, a text row with the reason replaces the amount.
            if (r.AplicaPrimaAntiguedad)
                t.AppendLine(Renglon("Prima de antigüedad:", r.PrimaAntiguedad));
            else
                t.AppendLine(RenglonTexto("Prima de antigüedad:", "no aplica (artículo 162 de la LFT)"));
            if (r.AplicaIndemnizacionPorDespido)
            {
                t.AppendLine(Renglon("Indemnización constitucional (3 meses):", r.IndemnizacionConstitucional));
                t.AppendLine(Renglon("20 días por año de servicio:", r.Indemnizacion20DiasPorAnio));
                t.AppendLine(Renglon("Salarios vencidos:", r.SalariosVencidos));
            }
            else
            {
                t.AppendLine(RenglonTexto("Indemnización por despido:", "no aplica (solo en despido injustificado)"));
            }

            t.AppendLine();
            t.AppendLine(Renglon("TOTAL:", r.Total));

            // La exención de 90 UMA por año de servicio, informativa.
            if (r.AplicaPrimaAntiguedad || r.AplicaIndemnizacionPorDespido)
            {
                var exencion = NominaFiniquitoService.CalcularExencion(datos, r);
                t.AppendLine();
                t.AppendLine(RenglonTexto("Años de servicio para la exención:",
                    exencion.AniosServicio.ToString(CultureInfo.InvariantCulture)));
                t.AppendLine(Renglon("Exento de ISR (90 UMA por año):", exencion.Tope));
                if (r.AplicaPrimaAntiguedad)
                    t.AppendLine(Renglon("  de la prima de antigüedad:", exencion.ExentoPrimaAntiguedad));
                if (r.AplicaIndemnizacionPorDespido)
                    t.AppendLine(Renglon("  de la indemnización:", exencion.ExentoIndemnizacion));
            }

            t.AppendLine();
            t.Append(
                "El ISR se calcula en «Periodos y recibos»: lo ordinario con la tarifa mensual, y lo gravado " +
                "de la prima de antigüedad y la indemnización a la tasa del último sueldo mensual ordinario " +
                "(artículos 93, 95 y 96 de la LISR). Conviene que el contador confirme el cálculo antes de timbrar.");

            _txtDesglose.Text = t.ToString();
            _desgloseVigente = true;
            return true;
        }
        catch (Exception ex)
        {
            // Clearing the flag keeps GenerarRecibo from trusting the previous text. The memo then
            // shows the folio returned by ErroresUi.Mostrar.
            _desgloseVigente = false;
            var folio = ErroresUi.Mostrar(this, "FrmNominaFiniquito.Calcular",
                "No se pudo calcular el finiquito.", ex,
                $"empleado {_idEmpleado}, causa {datos.Tipo}, baja {datos.FechaBaja:yyyy-MM-dd}");
            _txtDesglose.Text = $"No se pudo calcular el finiquito (folio {folio}). " +
                                "Corrija lo que indica el aviso y vuelva a presionar «Calcular».";
            return false;
        }
    }

    /// <summary>
    /// Genera el periodo y el recibo de finiquito (<see cref="NominaFiniquitoService.GenerarRecibo"/>).
    /// Se parte del desglose que se ve: si la captura se movió, se vuelve a calcular (y a pintar)
    /// antes de generar.
    /// </summary>
    private void GenerarRecibo()
    {
        // A stale breakdown is recalculated and redrawn first. If Calcular fails through
        // validation or an error, nothing is generated.
        if (!_desgloseVigente && !Calcular()) return;

        // Reads the inputs again so the values sent match the breakdown on screen.
        var datos = LeerDatos();
        if (datos == null) return;

        // El estado del recibo decide el camino: regenerar uno calculado, generar uno nuevo, o
        // informar que no procede.
        DecisionFiniquito decision;
        try
        {
            decision = NominaFiniquitoService.Revisar(_idEmpleado);
        }
        catch (Exception ex)
        {
            // If the receipt state cannot be checked, the method stops without generating
            // anything.
            ErroresUi.Mostrar(this, "FrmNominaFiniquito.Revisar",
                "No se pudo comprobar si el empleado ya tiene un finiquito, así que no se generó otro.", ex,
                $"empleado {_idEmpleado}");
            return;
        }

        // These two values go to GenerarRecibo. Each is set only by its own case below.
        int? reemplazar = null;
        var cancelarSellado = false;
        switch (decision.Accion)
        {
            // No confirmation is offered; only the service's message is shown.
            case AccionFiniquito.Negar:
                XtraMessageBox.Show(this, decision.Mensaje, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;

            case AccionFiniquito.Reemplazar:
                if (XtraMessageBox.Show(this, decision.Mensaje, Titulo,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                // The existing receipt's id is passed so the service replaces it instead of
                // creating another.
                reemplazar = decision.IdRecibo;
                break;

            case AccionFiniquito.Preguntar:
                if (XtraMessageBox.Show(this, decision.Mensaje, Titulo,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
                // This warning-styled question is the only path that sets cancelarSellado.
                cancelarSellado = true;
                break;

            // Any other action gets the generic confirmation and generates a new receipt.
            default:
                if (XtraMessageBox.Show(this,
                        "¿Generar el periodo y el recibo de finiquito con este desglose? Después, " +
                        "desde «Periodos y recibos», se puede ajustar el detalle, calcular el ISR y el IMSS y timbrar.",
                        Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                break;
        }

        try
        {
            // The form closes only after success. The message says whether a receipt was replaced
            // or created.
            var idRecibo = NominaFiniquitoService.GenerarRecibo(datos, reemplazar, cancelarSellado);
            XtraMessageBox.Show(this,
                (reemplazar != null
                    ? $"Se reemplazó el cálculo del recibo de finiquito (Id {idRecibo}); quedó en Borrador. "
                    : $"Se generó el recibo de finiquito (Id {idRecibo}). ") +
                "En «Periodos y recibos» se revisa el detalle, se calculan el ISR y el IMSS y se timbra.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
        catch (FiniquitoNoProcedeException ex)
        {
            XtraMessageBox.Show(this, ex.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmNominaFiniquito.GenerarRecibo",
                "No se generó el recibo de finiquito.", ex,
                $"empleado {_idEmpleado}, causa {datos.Tipo}, baja {datos.FechaBaja:yyyy-MM-dd}");
        }
    }

    /// <summary>
    /// The concept is padded to 42 characters and the amount right-aligned in 14. Example: 12345.6
    /// becomes "$12,345.60" (10 characters) plus 4 leading spaces. The separators come from the
    /// current culture. A concept longer than 42 is not cut and pushes the amount right.
    /// </summary>
    private static string Renglon(string concepto, decimal importe) =>
        concepto.PadRight(42) + importe.ToString("$#,##0.00").PadLeft(14);

    /// <summary>
    /// Uses the same 42-character concept column as Renglon, but the text is not right-aligned.
    /// </summary>
    private static string RenglonTexto(string concepto, string texto) => concepto.PadRight(42) + texto;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Docked controls are laid out from the last one added, so _lblEmpleado ends up on top and
    /// _txtDesglose, added first with Fill, takes the remaining space. AcceptButton makes Enter run
    /// Calcular.
    /// </summary>
    private void InitializeComponent()
    {
        _lblEmpleado = new LabelControl();
        _tlpDatos = new TableLayoutPanel();
        _lblFechaBaja = new LabelControl();
        _dtBaja = new DateEdit();
        _lblCausa = new LabelControl();
        _luTipo = new LookUpEdit();
        _lblDiasPendiente = new LabelControl();
        _spnDiasPendiente = new SpinEdit();
        _lblDiasVencidos = new LabelControl();
        _spnDiasVencidos = new SpinEdit();
        _lblVacPendientes = new LabelControl();
        _spnVacPendientes = new SpinEdit();
        _flpCalcular = new FlowLayoutPanel();
        _btnCalcular = new SimpleButton();
        _lblDesglose = new LabelControl();
        _txtDesglose = new MemoEdit();
        _flpBotones = new FlowLayoutPanel();
        _btnCerrar = new SimpleButton();
        _btnGenerar = new SimpleButton();
        _tlpDatos.SuspendLayout();
        ((ISupportInitialize)_dtBaja.Properties.CalendarTimeProperties).BeginInit();
        ((ISupportInitialize)_dtBaja.Properties).BeginInit();
        ((ISupportInitialize)_luTipo.Properties).BeginInit();
        ((ISupportInitialize)_spnDiasPendiente.Properties).BeginInit();
        ((ISupportInitialize)_spnDiasVencidos.Properties).BeginInit();
        ((ISupportInitialize)_spnVacPendientes.Properties).BeginInit();
        _flpCalcular.SuspendLayout();
        ((ISupportInitialize)_txtDesglose.Properties).BeginInit();
        _flpBotones.SuspendLayout();
        SuspendLayout();
        //
        // _lblEmpleado
        //
        _lblEmpleado.Appearance.FontStyleDelta = FontStyle.Bold;
        _lblEmpleado.Appearance.Options.UseFont = true;
        _lblEmpleado.Appearance.Options.UseTextOptions = true;
        _lblEmpleado.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        _lblEmpleado.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _lblEmpleado.Dock = DockStyle.Top;
        _lblEmpleado.Name = "_lblEmpleado";
        _lblEmpleado.Padding = new Padding(2, 2, 2, 6);
        _lblEmpleado.TabIndex = 0;
        _lblEmpleado.Text = "Empleado: —";
        //
        // _tlpDatos
        //
        _tlpDatos.AutoSize = true;
        _tlpDatos.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _tlpDatos.ColumnCount = 2;
        _tlpDatos.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _tlpDatos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        _tlpDatos.Controls.Add(_lblFechaBaja, 0, 0);
        _tlpDatos.Controls.Add(_dtBaja, 1, 0);
        _tlpDatos.Controls.Add(_lblCausa, 0, 1);
        _tlpDatos.Controls.Add(_luTipo, 1, 1);
        _tlpDatos.Controls.Add(_lblDiasPendiente, 0, 2);
        _tlpDatos.Controls.Add(_spnDiasPendiente, 1, 2);
        _tlpDatos.Controls.Add(_lblDiasVencidos, 0, 3);
        _tlpDatos.Controls.Add(_spnDiasVencidos, 1, 3);
        _tlpDatos.Controls.Add(_lblVacPendientes, 0, 4);
        _tlpDatos.Controls.Add(_spnVacPendientes, 1, 4);
        _tlpDatos.Dock = DockStyle.Top;
        _tlpDatos.Name = "_tlpDatos";
        _tlpDatos.RowCount = 5;
        _tlpDatos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _tlpDatos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _tlpDatos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _tlpDatos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _tlpDatos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _tlpDatos.TabIndex = 1;
        //
        // _lblFechaBaja
        //
        _lblFechaBaja.Anchor = AnchorStyles.Left;
        _lblFechaBaja.Margin = new Padding(0, 3, 8, 3);
        _lblFechaBaja.Name = "_lblFechaBaja";
        _lblFechaBaja.TabIndex = 0;
        _lblFechaBaja.Text = "Fecha de baja:";
        //
        // _dtBaja
        //
        _dtBaja.Anchor = AnchorStyles.Left;
        _dtBaja.EditValue = null;
        _dtBaja.Margin = new Padding(0, 3, 0, 3);
        _dtBaja.Name = "_dtBaja";
        _dtBaja.Properties.Buttons.AddRange([new EditorButton(ButtonPredefines.Combo)]);
        _dtBaja.Properties.CalendarTimeProperties.Buttons.AddRange([new EditorButton()]);
        _dtBaja.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        _dtBaja.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        _dtBaja.Size = new Size(115, 20);
        _dtBaja.TabIndex = 1;
        _dtBaja.EditValueChanged += Dato_EditValueChanged;
        //
        // _lblCausa
        //
        _lblCausa.Anchor = AnchorStyles.Left;
        _lblCausa.Margin = new Padding(0, 3, 8, 3);
        _lblCausa.Name = "_lblCausa";
        _lblCausa.TabIndex = 2;
        _lblCausa.Text = "Causa de separación:";
        //
        // _luTipo
        //
        _luTipo.Anchor = AnchorStyles.Left;
        _luTipo.Margin = new Padding(0, 3, 0, 3);
        _luTipo.Name = "_luTipo";
        _luTipo.Properties.AllowNullInput = DefaultBoolean.False;
        _luTipo.Properties.Buttons.AddRange([new EditorButton(ButtonPredefines.Combo)]);
        _luTipo.Properties.Columns.AddRange([new LookUpColumnInfo("Texto", "Causa")]);
        _luTipo.Properties.DisplayMember = "Texto";
        _luTipo.Properties.NullText = "Elija la causa";
        _luTipo.Properties.ShowHeader = false;
        _luTipo.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        _luTipo.Properties.ValueMember = "Tipo";
        _luTipo.Size = new Size(230, 20);
        _luTipo.TabIndex = 3;
        _luTipo.EditValueChanged += Dato_EditValueChanged;
        //
        // _lblDiasPendiente
        //
        _lblDiasPendiente.Anchor = AnchorStyles.Left;
        _lblDiasPendiente.Margin = new Padding(0, 3, 8, 3);
        _lblDiasPendiente.Name = "_lblDiasPendiente";
        _lblDiasPendiente.TabIndex = 4;
        _lblDiasPendiente.Text = "Días de sueldo pendiente (desde el último periodo pagado):";
        //
        // _spnDiasPendiente
        //
        _spnDiasPendiente.Anchor = AnchorStyles.Left;
        _spnDiasPendiente.EditValue = 0m;
        _spnDiasPendiente.Margin = new Padding(0, 3, 0, 3);
        _spnDiasPendiente.Name = "_spnDiasPendiente";
        _spnDiasPendiente.Properties.Buttons.AddRange([new EditorButton(ButtonPredefines.Combo)]);
        _spnDiasPendiente.Properties.IsFloatValue = false;
        _spnDiasPendiente.Properties.MaxValue = 365m;
        _spnDiasPendiente.Size = new Size(80, 20);
        _spnDiasPendiente.TabIndex = 5;
        _spnDiasPendiente.EditValueChanged += Dato_EditValueChanged;
        //
        // _lblDiasVencidos
        //
        _lblDiasVencidos.Anchor = AnchorStyles.Left;
        _lblDiasVencidos.Margin = new Padding(0, 3, 8, 3);
        _lblDiasVencidos.Name = "_lblDiasVencidos";
        _lblDiasVencidos.TabIndex = 6;
        _lblDiasVencidos.Text = "Días de salarios vencidos (solo despido injustificado, tope 365):";
        //
        // _spnDiasVencidos
        //
        _spnDiasVencidos.Anchor = AnchorStyles.Left;
        _spnDiasVencidos.EditValue = 0m;
        _spnDiasVencidos.Margin = new Padding(0, 3, 0, 3);
        _spnDiasVencidos.Name = "_spnDiasVencidos";
        _spnDiasVencidos.Properties.Buttons.AddRange([new EditorButton(ButtonPredefines.Combo)]);
        _spnDiasVencidos.Properties.IsFloatValue = false;
        _spnDiasVencidos.Properties.MaxValue = 365m;
        _spnDiasVencidos.Size = new Size(80, 20);
        _spnDiasVencidos.TabIndex = 7;
        _spnDiasVencidos.EditValueChanged += Dato_EditValueChanged;
        //
        // _lblVacPendientes
        //
        _lblVacPendientes.Anchor = AnchorStyles.Left;
        _lblVacPendientes.Margin = new Padding(0, 3, 8, 3);
        _lblVacPendientes.Name = "_lblVacPendientes";
        _lblVacPendientes.TabIndex = 8;
        _lblVacPendientes.Text = "Vacaciones no disfrutadas de aniversarios anteriores (días):";
        //
        // _spnVacPendientes
        //
        _spnVacPendientes.Anchor = AnchorStyles.Left;
        _spnVacPendientes.EditValue = 0m;
        _spnVacPendientes.Margin = new Padding(0, 3, 0, 3);
        _spnVacPendientes.Name = "_spnVacPendientes";
        _spnVacPendientes.Properties.Buttons.AddRange([new EditorButton(ButtonPredefines.Combo)]);
        _spnVacPendientes.Properties.MaxValue = 365m;
        _spnVacPendientes.Size = new Size(80, 20);
        _spnVacPendientes.TabIndex = 9;
        _spnVacPendientes.ToolTip =
            "Los propone el sistema: los días de los aniversarios que no han prescrito (18 meses), menos las " +
            "vacaciones capturadas como incidencia desde entonces. Corríjalos si sabe de vacaciones que no se capturaron.";
        _spnVacPendientes.EditValueChanged += Dato_EditValueChanged;
        //
        // _flpCalcular
        //
        _flpCalcular.AutoSize = true;
        _flpCalcular.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _flpCalcular.Controls.Add(_btnCalcular);
        _flpCalcular.Dock = DockStyle.Top;
        _flpCalcular.Name = "_flpCalcular";
        _flpCalcular.Padding = new Padding(0, 6, 0, 2);
        _flpCalcular.TabIndex = 2;
        //
        // _btnCalcular
        //
        _btnCalcular.Name = "_btnCalcular";
        _btnCalcular.Size = new Size(140, 30);
        _btnCalcular.TabIndex = 0;
        _btnCalcular.Text = "Calcular";
        _btnCalcular.Click += BtnCalcular_Click;
        //
        // _lblDesglose
        //
        _lblDesglose.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _lblDesglose.Dock = DockStyle.Top;
        _lblDesglose.Name = "_lblDesglose";
        _lblDesglose.Padding = new Padding(2, 6, 2, 2);
        _lblDesglose.TabIndex = 3;
        _lblDesglose.Text = "Desglose:";
        //
        // _txtDesglose
        //
        _txtDesglose.Dock = DockStyle.Fill;
        _txtDesglose.Name = "_txtDesglose";
        _txtDesglose.Properties.ReadOnly = true;
        _txtDesglose.Size = new Size(664, 240);
        _txtDesglose.TabIndex = 4;
        //
        // _flpBotones
        //
        _flpBotones.AutoSize = true;
        _flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _flpBotones.Controls.Add(_btnCerrar);
        _flpBotones.Controls.Add(_btnGenerar);
        _flpBotones.Dock = DockStyle.Bottom;
        _flpBotones.FlowDirection = FlowDirection.RightToLeft;
        _flpBotones.Name = "_flpBotones";
        _flpBotones.Padding = new Padding(0, 6, 0, 0);
        _flpBotones.TabIndex = 5;
        //
        // _btnCerrar
        //
        _btnCerrar.Name = "_btnCerrar";
        _btnCerrar.Size = new Size(90, 30);
        _btnCerrar.TabIndex = 1;
        _btnCerrar.Text = "Cerrar";
        _btnCerrar.Click += BtnCerrar_Click;
        //
        // _btnGenerar
        //
        _btnGenerar.Name = "_btnGenerar";
        _btnGenerar.Size = new Size(220, 30);
        _btnGenerar.TabIndex = 0;
        _btnGenerar.Text = "Generar recibo de finiquito";
        _btnGenerar.Click += BtnGenerar_Click;
        //
        // FrmNominaFiniquito
        //
        AcceptButton = _btnCalcular;
        CancelButton = _btnCerrar;
        ClientSize = new Size(680, 560);
        Controls.Add(_txtDesglose);
        Controls.Add(_flpBotones);
        Controls.Add(_lblDesglose);
        Controls.Add(_flpCalcular);
        Controls.Add(_tlpDatos);
        Controls.Add(_lblEmpleado);
        Name = "FrmNominaFiniquito";
        Padding = new Padding(8);
        StartPosition = FormStartPosition.CenterParent;
        Text = Titulo;
        _tlpDatos.ResumeLayout(false);
        _tlpDatos.PerformLayout();
        ((ISupportInitialize)_dtBaja.Properties.CalendarTimeProperties).EndInit();
        ((ISupportInitialize)_dtBaja.Properties).EndInit();
        ((ISupportInitialize)_luTipo.Properties).EndInit();
        ((ISupportInitialize)_spnDiasPendiente.Properties).EndInit();
        ((ISupportInitialize)_spnDiasVencidos.Properties).EndInit();
        ((ISupportInitialize)_spnVacPendientes.Properties).EndInit();
        _flpCalcular.ResumeLayout(false);
        _flpCalcular.PerformLayout();
        ((ISupportInitialize)_txtDesglose.Properties).EndInit();
        _flpBotones.ResumeLayout(false);
        _flpBotones.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>Causa de separación del catálogo con su leyenda para el selector.</summary>
    private sealed record CausaSeparacion(FiniquitoCalculo.TipoSeparacion Tipo, string Texto);
}
