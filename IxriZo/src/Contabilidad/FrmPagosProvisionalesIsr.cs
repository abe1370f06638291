/*
 * A Windows form for the monthly provisional ISR payment. The user picks a legal entity, a fiscal
 * year and a month, enters other deductions and withheld ISR, and asks PagosProvisionalesService
 * to prepare the calculation. The result is shown as one flat table of income, deduction and
 * calculation rows. Load first probes the database schema; if that fails, Calcular and Datos are
 * disabled and the history is never loaded. The prepared calculation lives in _calculo, and any
 * change to the filters or inputs clears it through Limpiar, so Guardar can only save a
 * calculation that matches what is on screen. Saved months appear in the history grid, where a
 * Vigente row can then get its SAT filing registered.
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
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Contabilidad;

/// <summary>
/// Pagos provisionales de ISR. La captura del mes y el historial con el ejercicio; el cálculo
/// y el régimen en Core. Si falta el dato, se avisa y no se deja guardar.
/// </summary>
public class FrmPagosProvisionalesIsr : XtraForm
{
    /// <summary>
    /// Used as the window caption and as the title of every message box and input box.
    /// </summary>
    private const string Titulo = "Pagos provisionales de ISR";

    /// <summary>
    /// Supplies the Spanish month names and the "C0" currency format used in labels and messages.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Mx =
        System.Globalization.CultureInfo.GetCultureInfo("es-MX");

    /// <summary>
    /// Stays true until Load has set the default year and month. Both change handlers return early
    /// while it is true, so the designer's and Load's assignments do not clear the screen or reload
    /// the history.
    /// </summary>
    private bool _cargando = true;
    /// <summary>
    /// Holds the last calculation shown. Limpiar sets it to null, and btnGuardar_Click saves only
    /// what is held here.
    /// </summary>
    private CalculoPagoProvisional? _calculo;

    private System.ComponentModel.IContainer? components;
    private TableLayoutPanel tlpPrincipal;
    private FlowLayoutPanel flpFiltros;
    private FlowLayoutPanel flpRazon;
    private LabelControl lblRazon;
    private LookUpEdit lkpRazon;
    private LabelControl lblEjercicio;
    private SpinEdit spnEjercicio;
    private LabelControl lblMes;
    private ComboBoxEdit cmbMes;
    private SimpleButton btnDatos;
    private FlowLayoutPanel flpCaptura;
    private LabelControl lblOtras;
    private SpinEdit spnOtras;
    private LabelControl lblRetencion;
    private SpinEdit spnRetencion;
    private SimpleButton btnCalcular;
    private LabelControl lblRegimen;
    private GridControl gridCalculo;
    private GridView viewCalculo;
    private LabelControl lblAvisos;
    private GridControl gridHistorial;
    private GridView viewHistorial;
    private FlowLayoutPanel flpBotones;
    private SimpleButton btnCerrar;
    private SimpleButton btnGuardar;
    private SimpleButton btnPresentacion;

    public FrmPagosProvisionalesIsr()
    {
        InitializeComponent();
        TablaAcomodo.RodarEnVezDeEncimar(this);
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Item 0 is January, which is why Mes adds one to SelectedIndex.
        for (var m = 1; m <= 12; m++)
            cmbMes.Properties.Items.Add(Mayus(Mx.DateTimeFormat.GetMonthName(m)));
    }

    /// <summary>
    /// Capitalizes only the first character with the es-MX rules, so "marzo" becomes "Marzo". An
    /// empty string is returned as is.
    /// </summary>
    private static string Mayus(string s) => s.Length == 0 ? s : char.ToUpper(s[0], Mx) + s[1..];

    // ------------------------------------------------------------------ Carga ----

    private void FrmPagosProvisionalesIsr_Load(object? sender, EventArgs e)
    {
        GridViewHelper.AplicarTodasMejoras(viewCalculo);
        GridViewHelper.AplicarTodasMejoras(viewHistorial);

        // El mes por defecto es el último CERRADO: de este se trata el pago del día 17.
        var hoy = HorarioSistema.Ahora();
        // Takes the first of the current month and steps back one month. On 15 January 2026 this
        // gives 1 December 2025, so the year is 2025 and the month index is 11.
        var anterior = new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-1);
        spnEjercicio.EditValue = (decimal)anterior.Year;
        cmbMes.SelectedIndex = anterior.Month - 1;

        SelectorRazonSocial.Cargar(lkpRazon, flpRazon, soloActivas: true);
        // Handlers are enabled only after the defaults and the entity list are set.
        _cargando = false;

        try
        {
            // When the probe reports the schema unavailable, a SinRespuesta state logs an error
            // and shows its folio; any other state shows the text built by SondaEsquema. Either
            // way the method returns before loading the history.
            var sonda = PagosProvisionalesService.SondearEsquema();
            if (!sonda.Disponible)
            {
                lblRegimen.Text = sonda.Estado == EstadoEsquema.SinRespuesta
                    ? "No se pudo leer la base (folio " +
                      ErroresUi.Registrar("FrmPagosProvisionalesIsr.Load",
                          sonda.Error ?? new InvalidOperationException("Sin respuesta de la base."))
                      + "). Cierre la ventana y vuelva a intentarlo."
                    : SondaEsquema.Texto(sonda,
                        "Esta base todavía no tiene los pagos provisionales de ISR (falta la migración V694). "
                        + "Corra Verificar/Reparar tablas.");
                // Guardar is already disabled by the designer, so after this nothing can start a
                // calculation.
                btnCalcular.Enabled = btnDatos.Enabled = false;
                return;
            }
        }
        catch (Exception ex)
        {
            lblRegimen.Text = "No se pudo leer la base (folio " +
                              ErroresUi.Registrar("FrmPagosProvisionalesIsr.Load", ex)
                              + "). Cierre la ventana y vuelva a intentarlo.";
            btnCalcular.Enabled = btnDatos.Enabled = false;
            return;
        }

        // Reached only when the probe says the schema is available.
        CargarHistorial();
    }

    /// <summary>
    /// An empty spin value reads as 0.
    /// </summary>
    private int Ejercicio => Convert.ToInt32(spnEjercicio.EditValue ?? 0m);
    /// <summary>
    /// With no month selected, SelectedIndex is -1 and this gives 0, which btnCalcular_Click
    /// rejects.
    /// </summary>
    private int Mes => cmbMes.SelectedIndex + 1;

    private void Filtro_EditValueChanged(object? sender, EventArgs e)
    {
        if (_cargando) return;
        Limpiar();
        // The history depends on entity and year only, so a change of month, deductions or
        // withholding clears the calculation without reloading the history.
        if (ReferenceEquals(sender, lkpRazon)) CargarHistorial();
    }

    private void Ejercicio_EditValueChanged(object? sender, EventArgs e)
    {
        if (_cargando) return;
        Limpiar();
        CargarHistorial();
    }

    /// <summary>
    /// Disabling Guardar together with dropping _calculo keeps a stale calculation from being
    /// saved.
    /// </summary>
    private void Limpiar()
    {
        _calculo = null;
        gridCalculo.DataSource = null;
        lblAvisos.Text = " ";
        btnGuardar.Enabled = false;
        lblRegimen.Text = "Presione Calcular.";
    }

    /// <summary>La razón que se está manejando; null si no se permite o no hay ninguna dada de alta.</summary>
    private (int? id, string rfc, string nombre)? Razon()
    {
        // Returns null in two cases: when SelectorRazonSocial.Permite refuses, or when
        // ResolverRazonSocial yields no id. Only the second case shows the warning below.
        if (!SelectorRazonSocial.Permite(lkpRazon, this, Titulo)) return null;
        var r = PagosProvisionalesService.ResolverRazonSocial(
            SelectorRazonSocial.Elegida(lkpRazon, pieza: null));
        if (r.id == null)
        {
            XtraMessageBox.Show(this, "No hay ninguna razón social dada de alta. Dé de alta la de la empresa en "
                                      + "Contabilidad → Razones sociales.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        return (r.id, r.rfc, r.nombre);
    }

    // ------------------------------------------------------------- Historial ----

    private void CargarHistorial()
    {
        try
        {
            // When the picker has not been read, null is passed to ResolverRazonSocial.
            int? elegida = SelectorRazonSocial.Leida(lkpRazon)
                ? SelectorRazonSocial.Elegida(lkpRazon, pieza: null)
                : null;
            var ra = PagosProvisionalesService.ResolverRazonSocial(elegida).id;
            // If no entity id resolves, the history grid is emptied rather than left showing
            // another entity's rows.
            if (ra is not { } ri) { gridHistorial.DataSource = null; return; }
            var t = PagosProvisionalesService.Historial(ri, Ejercicio);
            gridHistorial.DataSource = t;

            // The id column is hidden but stays in the DataTable, because btnPresentacion_Click
            // reads it from the focused row.
            var cId = viewHistorial.Columns["IdPagoProvisional"];
            if (cId != null) cId.Visible = false;

            Titular(viewHistorial,
                ("Mes", "Mes"), ("Regimen", "Régimen"), ("Ingresos", "Ingresos"),
                ("BaseGravable", "Base"), ("IsrCausado", "ISR del periodo"), ("PagosAnteriores", "Pagos anteriores"),
                ("IsrACargo", "ISR a cargo"), ("FechaPresentacion", "Presentado el"),
                ("NumeroOperacion", "Número de operación"), ("Poliza", "Póliza"), ("Fecha", "Calculado el"));

            // Applied after the captions, once the DataTable's columns exist in the view.
            GridViewHelper.AplicarFormatoPorNaturaleza(viewHistorial);
        }
        catch (Exception ex)
        {
            var folio = ErroresUi.Registrar("FrmPagosProvisionalesIsr.Historial", ex);
            lblAvisos.Text = "No se pudo leer lo guardado del ejercicio (folio " + folio + ").";
        }
        // Runs even when loading failed, so the Presentación button follows whatever row is
        // focused now.
        ActualizarPresentacion();
    }

    /// <summary>
    /// Renames the listed columns and skips any name the view does not have.
    /// </summary>
    private static void Titular(DevExpress.XtraGrid.Views.Grid.GridView v, params (string col, string caption)[] t)
    {
        foreach (var (col, caption) in t)
        {
            var c = v.Columns[col];
            if (c != null) c.Caption = caption;
        }
    }

    // ------------------------------------------------------ Datos del ejercicio --

    private void btnDatos_Click(object? sender, EventArgs e)
    {
        if (Razon() is not { } r) return;
        // Razon can return a tuple whose id is null, so it is unwrapped before
        // FrmDatosEjercicioIsr is opened.
        if (r.id is not { } idRazon) return;
        using var frm = new FrmDatosEjercicioIsr
        {
            IdRazonSocial = idRazon,
            Rfc = r.rfc,
            NombreRazon = r.nombre,
            Ejercicio = Ejercicio,
        };
        // On OK the annual data may have changed, so any calculation on screen is discarded.
        if (frm.ShowDialog(this) == DialogResult.OK) Limpiar();
    }

    // ----------------------------------------------------------- Cálculo + guard --

    private void btnCalcular_Click(object? sender, EventArgs e)
    {
        if (Razon() is not { id: { } idRazon }) return;
        if (Mes < 1) { XtraMessageBox.Show(this, "Elija el mes.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        CalculoPagoProvisional calc;
        try
        {
            Cursor = Cursors.WaitCursor;
            // Empty deduction or withholding inputs are sent as 0. An InvalidOperationException is
            // treated as a user-facing rule and shown as a warning; any other error goes through
            // ErroresUi.Mostrar. The finally block restores the cursor on every path.
            calc = PagosProvisionalesService.Preparar(idRazon, Ejercicio, Mes,
                Convert.ToDecimal(spnOtras.EditValue ?? 0m), Convert.ToDecimal(spnRetencion.EditValue ?? 0m));
        }
        catch (InvalidOperationException ex)
        {
            XtraMessageBox.Show(this, ex.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmPagosProvisionalesIsr.Calcular",
                "No se pudo calcular el pago provisional.", ex);
            return;
        }
        finally
        {
            Cursor = Cursors.Default;
        }
        MostrarCalculo(calc);
    }

    private void MostrarCalculo(CalculoPagoProvisional calc)
    {
        _calculo = calc;
        var nombreMes = Mayus(Mx.DateTimeFormat.GetMonthName(calc.Mes));
        // The full line needs both Regimen and Datos. Without them only Rechazo is shown, or
        // nothing if that is null too.
        lblRegimen.Text = calc.Regimen is { } rg && calc.Datos is { } dt
            ? $"{PagoProvisionalIsr.Texto(rg)} · ingresos de: {PagosProvisionalesService.TextoFuente(dt.Fuente)} · {nombreMes} {calc.Ejercicio}"
              + (calc.Rechazo == null ? "" : "\n" + calc.Rechazo)
            : calc.Rechazo ?? "";

        // Plano para ver la cuenta del cálculo completa: Ingresos / Deducciones / cálculo.
        var t = new DataTable();
        t.Columns.Add("Seccion", typeof(string));
        t.Columns.Add("Concepto", typeof(string));
        t.Columns.Add("Importe", typeof(decimal));
        foreach (var i in calc.Ingresos) t.Rows.Add("Ingresos", i.Concepto, i.Importe);
        foreach (var d in calc.Deducciones) t.Rows.Add("Deducciones", d.Concepto, d.Importe);
        // Without a Resultado the grid shows only the income and deduction rows.
        if (calc.Resultado != null)
            foreach (var r in calc.Resultado.Renglones) t.Rows.Add("Cálculo", r.Concepto, r.Importe);
        gridCalculo.DataSource = t;
        Titular(viewCalculo, ("Seccion", "Sección"), ("Concepto", "Concepto"), ("Importe", "Importe"));
        var c = viewCalculo.Columns["Importe"];
        if (c != null)
        {
            c.DisplayFormat.FormatType = FormatType.Numeric;
            // Always shows two decimals and up to six: 1234.5 displays as "1,234.50" and 0.123456
            // as "0.123456".
            c.DisplayFormat.FormatString = "#,##0.00####";
        }
        viewCalculo.BestFitColumns();

        lblAvisos.Text = calc.Avisos.Count == 0 ? " " : "• " + string.Join("\n• ", calc.Avisos);
        // The "ISR a cargo" line is appended only when the calculation can be saved and has a
        // Resultado.
        btnGuardar.Enabled = calc.SePuedeGuardar;
        if (calc.SePuedeGuardar && calc.Resultado is { } res)
            lblRegimen.Text += $"\nISR a cargo de {nombreMes}: {res.IsrACargo.ToString("C0", Mx)}.";
    }

    private void btnGuardar_Click(object? sender, EventArgs e)
    {
        var calc = _calculo;
        if (calc == null || !calc.SePuedeGuardar) return;
        // Lower case here; it is capitalized with Mayus only where it begins the replacement
        // question.
        var nombreMes = Mx.DateTimeFormat.GetMonthName(calc.Mes);

        // Detects an existing save by looking in the loaded history for a row with this month and
        // Estatus "Vigente". The history is reloaded on every entity or year change.
        var ya = gridHistorial.DataSource is DataTable t && t.AsEnumerable().Any(x =>
            Convert.ToInt32(x["Mes"]) == calc.Mes && Convert.ToString(x["Estatus"]) == "Vigente");

        string? motivo = null;
        if (ya)
        {
            // Replacing an existing month requires a reason: cancel or a blank answer aborts. A
            // first save only needs a Yes to the confirmation.
            motivo = XtraInputBox.Show(this,
                Mayus(nombreMes) + " ya tiene un pago guardado. El nuevo cálculo lo sustituye (en el SAT, una "
                + "declaración complementaria). ¿Por qué se recalcula?",
                Titulo, "");
            if (string.IsNullOrWhiteSpace(motivo)) return;
        }
        else if (XtraMessageBox.Show(this,
                     $"¿Guardar el pago provisional de {nombreMes} {calc.Ejercicio} por " +
                     $"{calc.Resultado!.IsrACargo.ToString("C0", Mx)}? Queda su póliza preliminar.",
                     Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        PagoProvisionalGuardado resultado;
        try
        {
            // motivo is null for a first save and holds the user's reason for a replacement.
            resultado = PagosProvisionalesService.Guardar(calc, motivo);
        }
        catch (InvalidOperationException ex)
        {
            XtraMessageBox.Show(this, ex.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmPagosProvisionalesIsr.Guardar",
                "No se pudo guardar el pago provisional. No quedó nada escrito: ni el cálculo ni su póliza.", ex);
            return;
        }

        XtraMessageBox.Show(this,
            $"Se guardó el pago provisional de {nombreMes} {calc.Ejercicio}: ISR a cargo "
            + $"{resultado.IsrACargo.ToString("C0", Mx)}.\n\n{resultado.Aviso}",
            Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Clearing disables Guardar, and the reload brings in the newly saved row.
        Limpiar();
        CargarHistorial();
    }

    // ------------------------------------------------------------ Presentación ---

    private void viewHistorial_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e)
        => ActualizarPresentacion();

    private void ActualizarPresentacion()
    {
        // A negative handle means no row is focused. The button is enabled only for Vigente rows.
        var r = viewHistorial.FocusedRowHandle >= 0 ? viewHistorial.GetDataRow(viewHistorial.FocusedRowHandle) : null;
        btnPresentacion.Enabled = r != null && Convert.ToString(r["Estatus"]) == "Vigente";
    }

    private void btnPresentacion_Click(object? sender, EventArgs e)
    {
        var r = viewHistorial.FocusedRowHandle >= 0 ? viewHistorial.GetDataRow(viewHistorial.FocusedRowHandle) : null;
        // Returns without prompting when no row is focused or the id is not a boxed int.
        if (r?["IdPagoProvisional"] is not int id) return;

        // Prefills the number already recorded; a DBNull converts to an empty string. A blank
        // answer or cancel aborts.
        var op = XtraInputBox.Show(this,
            "Número de operación del acuse del SAT (se anota con la fecha de hoy):", Titulo,
            Convert.ToString(r["NumeroOperacion"]) ?? "");
        if (string.IsNullOrWhiteSpace(op)) return;

        try
        {
            // The filing date sent is the current time from HorarioSistema.
            PagosProvisionalesService.RegistrarPresentacion(id, HorarioSistema.Ahora(), op);
        }
        catch (InvalidOperationException ex)
        {
            XtraMessageBox.Show(this, ex.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmPagosProvisionalesIsr.Presentacion", "No se pudo anotar la presentación.", ex);
            return;
        }
        CargarHistorial();
    }

    private void btnCerrar_Click(object? sender, EventArgs e) => Close();

    // ----------------------------------------------------------------- Diseño ----

    protected override void Dispose(bool disposing)
    {
        // Releases the designer container, if one was created, before the base form disposes its
        // controls.
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout: seven stacked rows, with the calculation and history grids sharing the
    /// free height 60/40. Event handlers are wired here, before spnEjercicio.EditValue is set, so
    /// any EditValueChanged raised during this setup reaches handlers that _cargando holds back.
    /// The year spin is limited to 2000–2100.
    /// </summary>
    private void InitializeComponent()
    {
        tlpPrincipal = new TableLayoutPanel();
        flpFiltros = new FlowLayoutPanel();
        flpRazon = new FlowLayoutPanel();
        lblRazon = new LabelControl();
        lkpRazon = new LookUpEdit();
        lblEjercicio = new LabelControl();
        spnEjercicio = new SpinEdit();
        lblMes = new LabelControl();
        cmbMes = new ComboBoxEdit();
        btnDatos = new SimpleButton();
        flpCaptura = new FlowLayoutPanel();
        lblOtras = new LabelControl();
        spnOtras = new SpinEdit();
        lblRetencion = new LabelControl();
        spnRetencion = new SpinEdit();
        btnCalcular = new SimpleButton();
        lblRegimen = new LabelControl();
        gridCalculo = new GridControl();
        viewCalculo = new GridView();
        lblAvisos = new LabelControl();
        gridHistorial = new GridControl();
        viewHistorial = new GridView();
        flpBotones = new FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        btnGuardar = new SimpleButton();
        btnPresentacion = new SimpleButton();
        tlpPrincipal.SuspendLayout();
        flpFiltros.SuspendLayout();
        flpRazon.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)lkpRazon.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)spnEjercicio.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)cmbMes.Properties).BeginInit();
        flpCaptura.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)spnOtras.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)spnRetencion.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridCalculo).BeginInit();
        ((System.ComponentModel.ISupportInitialize)viewCalculo).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridHistorial).BeginInit();
        ((System.ComponentModel.ISupportInitialize)viewHistorial).BeginInit();
        flpBotones.SuspendLayout();
        SuspendLayout();
        //
        // tlpPrincipal
        //
        tlpPrincipal.ColumnCount = 1;
        tlpPrincipal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tlpPrincipal.Controls.Add(flpFiltros, 0, 0);
        tlpPrincipal.Controls.Add(flpCaptura, 0, 1);
        tlpPrincipal.Controls.Add(lblRegimen, 0, 2);
        tlpPrincipal.Controls.Add(gridCalculo, 0, 3);
        tlpPrincipal.Controls.Add(lblAvisos, 0, 4);
        tlpPrincipal.Controls.Add(gridHistorial, 0, 5);
        tlpPrincipal.Controls.Add(flpBotones, 0, 6);
        tlpPrincipal.AutoScroll = true;
        tlpPrincipal.Dock = DockStyle.Fill;
        tlpPrincipal.Name = "tlpPrincipal";
        tlpPrincipal.Padding = new Padding(8);
        tlpPrincipal.RowCount = 7;
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.Percent, 60f));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.Percent, 40f));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.Size = new Size(984, 641);
        tlpPrincipal.TabIndex = 0;
        //
        // flpFiltros
        //
        flpFiltros.AutoSize = true;
        flpFiltros.Controls.Add(flpRazon);
        flpFiltros.Controls.Add(lblEjercicio);
        flpFiltros.Controls.Add(spnEjercicio);
        flpFiltros.Controls.Add(lblMes);
        flpFiltros.Controls.Add(cmbMes);
        flpFiltros.Controls.Add(btnDatos);
        flpFiltros.Dock = DockStyle.Fill;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Size = new Size(962, 36);
        flpFiltros.TabIndex = 0;
        //
        // flpRazon
        //
        flpRazon.AutoSize = true;
        flpRazon.Controls.Add(lblRazon);
        flpRazon.Controls.Add(lkpRazon);
        flpRazon.Margin = new Padding(0);
        flpRazon.Name = "flpRazon";
        flpRazon.Size = new Size(330, 30);
        flpRazon.TabIndex = 0;
        //
        // lblRazon
        //
        lblRazon.Margin = new Padding(3, 8, 3, 3);
        lblRazon.Name = "lblRazon";
        lblRazon.Size = new Size(70, 13);
        lblRazon.TabIndex = 0;
        lblRazon.Text = "Razón social:";
        //
        // lkpRazon
        //
        lkpRazon.Margin = new Padding(3, 5, 3, 3);
        lkpRazon.Name = "lkpRazon";
        lkpRazon.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
        lkpRazon.Size = new Size(250, 20);
        lkpRazon.TabIndex = 1;
        lkpRazon.EditValueChanged += Filtro_EditValueChanged;
        //
        // lblEjercicio
        //
        lblEjercicio.Margin = new Padding(9, 8, 3, 3);
        lblEjercicio.Name = "lblEjercicio";
        lblEjercicio.Size = new Size(48, 13);
        lblEjercicio.TabIndex = 1;
        lblEjercicio.Text = "Ejercicio:";
        //
        // spnEjercicio
        //
        spnEjercicio.EditValue = 2026m;
        spnEjercicio.Margin = new Padding(3, 5, 3, 3);
        spnEjercicio.Name = "spnEjercicio";
        spnEjercicio.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
        spnEjercicio.Properties.IsFloatValue = false;
        spnEjercicio.Properties.Mask.EditMask = "0000";
        spnEjercicio.Properties.MaxValue = 2100m;
        spnEjercicio.Properties.MinValue = 2000m;
        spnEjercicio.Size = new Size(70, 20);
        spnEjercicio.TabIndex = 2;
        spnEjercicio.EditValueChanged += Ejercicio_EditValueChanged;
        //
        // lblMes
        //
        lblMes.Margin = new Padding(9, 8, 3, 3);
        lblMes.Name = "lblMes";
        lblMes.Size = new Size(23, 13);
        lblMes.TabIndex = 3;
        lblMes.Text = "Mes:";
        //
        // cmbMes
        //
        cmbMes.Margin = new Padding(3, 5, 3, 3);
        cmbMes.Name = "cmbMes";
        cmbMes.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
        cmbMes.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        cmbMes.Size = new Size(110, 20);
        cmbMes.TabIndex = 4;
        cmbMes.EditValueChanged += Filtro_EditValueChanged;
        //
        // btnDatos
        //
        btnDatos.Margin = new Padding(9, 3, 3, 3);
        btnDatos.Name = "btnDatos";
        btnDatos.Size = new Size(150, 30);
        btnDatos.TabIndex = 5;
        btnDatos.Text = "Datos del ejercicio…";
        btnDatos.Click += btnDatos_Click;
        //
        // flpCaptura
        //
        flpCaptura.AutoSize = true;
        flpCaptura.Controls.Add(lblOtras);
        flpCaptura.Controls.Add(spnOtras);
        flpCaptura.Controls.Add(lblRetencion);
        flpCaptura.Controls.Add(spnRetencion);
        flpCaptura.Controls.Add(btnCalcular);
        flpCaptura.Dock = DockStyle.Fill;
        flpCaptura.Name = "flpCaptura";
        flpCaptura.Size = new Size(962, 36);
        flpCaptura.TabIndex = 1;
        //
        // lblOtras
        //
        lblOtras.Margin = new Padding(3, 8, 3, 3);
        lblOtras.Name = "lblOtras";
        lblOtras.Size = new Size(250, 13);
        lblOtras.TabIndex = 0;
        lblOtras.Text = "Otras deducciones del mes (nómina, cuotas, inversiones): $";
        //
        // spnOtras
        //
        spnOtras.EditValue = 0m;
        spnOtras.Margin = new Padding(3, 5, 3, 3);
        spnOtras.Name = "spnOtras";
        spnOtras.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
        spnOtras.Properties.IsFloatValue = true;
        spnOtras.Properties.Mask.EditMask = "n2";
        spnOtras.Properties.MaxValue = 999999999m;
        spnOtras.Size = new Size(120, 20);
        spnOtras.TabIndex = 1;
        spnOtras.EditValueChanged += Filtro_EditValueChanged;
        //
        // lblRetencion
        //
        lblRetencion.Margin = new Padding(9, 8, 3, 3);
        lblRetencion.Name = "lblRetencion";
        lblRetencion.Size = new Size(140, 13);
        lblRetencion.TabIndex = 2;
        lblRetencion.Text = "ISR que le retuvieron en el mes: $";
        //
        // spnRetencion
        //
        spnRetencion.EditValue = 0m;
        spnRetencion.Margin = new Padding(3, 5, 3, 3);
        spnRetencion.Name = "spnRetencion";
        spnRetencion.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
        spnRetencion.Properties.IsFloatValue = true;
        spnRetencion.Properties.Mask.EditMask = "n2";
        spnRetencion.Properties.MaxValue = 99999999m;
        spnRetencion.Size = new Size(110, 20);
        spnRetencion.TabIndex = 3;
        spnRetencion.EditValueChanged += Filtro_EditValueChanged;
        //
        // btnCalcular
        //
        btnCalcular.Margin = new Padding(9, 3, 3, 3);
        btnCalcular.Name = "btnCalcular";
        btnCalcular.Size = new Size(110, 30);
        btnCalcular.TabIndex = 4;
        btnCalcular.Text = "Calcular";
        btnCalcular.Click += btnCalcular_Click;
        //
        // lblRegimen
        //
        lblRegimen.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblRegimen.Dock = DockStyle.Fill;
        lblRegimen.Margin = new Padding(3, 6, 3, 6);
        lblRegimen.Name = "lblRegimen";
        lblRegimen.Size = new Size(962, 13);
        lblRegimen.TabIndex = 2;
        lblRegimen.Text = "Elija el mes y presione Calcular.";
        //
        // gridCalculo
        //
        gridCalculo.Dock = DockStyle.Fill;
        gridCalculo.MainView = viewCalculo;
        gridCalculo.MinimumSize = new Size(0, 140);
        gridCalculo.Name = "gridCalculo";
        gridCalculo.Size = new Size(962, 250);
        gridCalculo.TabIndex = 3;
        gridCalculo.ViewCollection.AddRange(new BaseView[] { viewCalculo });
        //
        // viewCalculo
        //
        viewCalculo.GridControl = gridCalculo;
        viewCalculo.Name = "viewCalculo";
        viewCalculo.OptionsBehavior.Editable = false;
        viewCalculo.OptionsView.ShowGroupPanel = false;
        //
        // lblAvisos
        //
        lblAvisos.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblAvisos.Dock = DockStyle.Fill;
        lblAvisos.Margin = new Padding(3, 6, 3, 6);
        lblAvisos.Name = "lblAvisos";
        lblAvisos.Size = new Size(962, 13);
        lblAvisos.TabIndex = 4;
        lblAvisos.Text = " ";
        //
        // gridHistorial
        //
        gridHistorial.Dock = DockStyle.Fill;
        gridHistorial.MainView = viewHistorial;
        gridHistorial.MinimumSize = new Size(0, 100);
        gridHistorial.Name = "gridHistorial";
        gridHistorial.Size = new Size(962, 166);
        gridHistorial.TabIndex = 5;
        gridHistorial.ViewCollection.AddRange(new BaseView[] { viewHistorial });
        //
        // viewHistorial
        //
        viewHistorial.GridControl = gridHistorial;
        viewHistorial.Name = "viewHistorial";
        viewHistorial.OptionsBehavior.Editable = false;
        viewHistorial.OptionsView.ShowGroupPanel = false;
        viewHistorial.FocusedRowChanged += viewHistorial_FocusedRowChanged;
        //
        // flpBotones
        //
        flpBotones.AutoSize = true;
        flpBotones.Controls.Add(btnCerrar);
        flpBotones.Controls.Add(btnGuardar);
        flpBotones.Controls.Add(btnPresentacion);
        flpBotones.Dock = DockStyle.Fill;
        flpBotones.FlowDirection = FlowDirection.RightToLeft;
        flpBotones.Name = "flpBotones";
        flpBotones.Size = new Size(962, 36);
        flpBotones.TabIndex = 6;
        //
        // btnCerrar
        //
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(110, 30);
        btnCerrar.TabIndex = 2;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += btnCerrar_Click;
        //
        // btnGuardar
        //
        btnGuardar.Enabled = false;
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new Size(150, 30);
        btnGuardar.TabIndex = 0;
        btnGuardar.Text = "Guardar cálculo";
        btnGuardar.Click += btnGuardar_Click;
        //
        // btnPresentacion
        //
        btnPresentacion.Enabled = false;
        btnPresentacion.Name = "btnPresentacion";
        btnPresentacion.Size = new Size(180, 30);
        btnPresentacion.TabIndex = 1;
        btnPresentacion.Text = "Registrar presentación…";
        btnPresentacion.Click += btnPresentacion_Click;
        //
        // FrmPagosProvisionalesIsr
        //
        ClientSize = new Size(1000, 680);
        Controls.Add(tlpPrincipal);
        MinimumSize = new Size(640, 480);
        Name = "FrmPagosProvisionalesIsr";
        Text = Titulo;
        Load += FrmPagosProvisionalesIsr_Load;
        tlpPrincipal.ResumeLayout(false);
        tlpPrincipal.PerformLayout();
        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        flpRazon.ResumeLayout(false);
        flpRazon.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)lkpRazon.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)spnEjercicio.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)cmbMes.Properties).EndInit();
        flpCaptura.ResumeLayout(false);
        flpCaptura.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)spnOtras.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)spnRetencion.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridCalculo).EndInit();
        ((System.ComponentModel.ISupportInitialize)viewCalculo).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridHistorial).EndInit();
        ((System.ComponentModel.ISupportInitialize)viewHistorial).EndInit();
        flpBotones.ResumeLayout(false);
        ResumeLayout(false);
    }
}
