/*
 * Windows form for a fiscal year-end close. On load it fills the result-account picker with the
 * detail accounts classified as Capital. Calcular builds a closing plan from the January 1 to
 * December 31 trial balance of the chosen year and shows its entries in the grid, with a summary
 * below. Aplicar sends that same plan to ContabilidadService, and RevisarApertura compares the
 * next year's opening balances. The fields _plan, _balanza and _arbol carry Calcular's result to
 * Aplicar. Changing the company, the year or the account drops _plan and disables Apply, so
 * Calcular must run again before Aplicar.
 */
using System.ComponentModel;
using System.Data;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Contabilidad;

/// <summary>
/// Cierre de ejercicio: ENSEÑA el asiento de cierre antes de aplicarlo (partidas
/// que cancelan las cuentas de resultados + resultado del ejercicio), y al
/// aplicarlo registra la póliza y siembra los saldos iniciales del año
/// siguiente.
/// </summary>
public sealed class FrmCierreEjercicio : XtraForm
{
    // El plan/cálculo que se va a aplicar; se conserva de la corrida de Calcular.
    PlanCierre? _plan;
    /// <summary>
    /// Trial balance and account tree from the last Calcular run. Aplicar returns silently if
    /// either is null.
    /// </summary>
    Balanza? _balanza;
    ArbolCuentas? _arbol;

    // La cuenta de resultado se escoge entre las de Capital (agrupador 3).
    // Si el catálogo no trae ninguna de Capital, la opción se apaga: mandar la
    // utilidad a un ingreso/pasivo deja el asiento cuadrando, pero el balance
    // del año siguiente nace con el capital equivocado.
    bool _sinCuentaDeCapital;

    private System.ComponentModel.IContainer? components;

    /// <summary>
    /// InitializeComponent must run first, because ConfigurarUi sets values on the controls it
    /// creates and hooks their events.
    /// </summary>
    public FrmCierreEjercicio()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>
    /// With a clock year of Y, the spin editor starts at Y-1, replacing the designer default. The
    /// handlers are attached after that assignment, so setting it does not fire them.
    /// </summary>
    private void ConfigurarUi()
    {
        // Se propone cerrar el último ejercicio terminado, no el en curso.
        _ejercicio.Value = HorarioSistema.Ahora().Year - 1;
        // Cambiar la razón social, el ejercicio o la cuenta invalida el cálculo:
        // el asiento mostrado ya no es el que saldría.
        EventHandler invalidar = (_, _) =>
        {
            _plan = null;
            _btnAplicar.Enabled = false;
        };
        // All three inputs feed the plan, so each one resets it.
        _razon.EditValueChanged += invalidar;
        _ejercicio.EditValueChanged += invalidar;
        _cuentaResultado.EditValueChanged += invalidar;
    }

    // nullable: "no elegida" es un estado legítimo
    private int? Razon => SelectorRazonSocial.Elegida(_razon);

    /// <summary>
    /// Load order matters: the grid is styled before any data is bound, and the company selector is
    /// loaded before the accounts. The intro text stays until the first Calcular or review replaces
    /// it.
    /// </summary>
    private void FrmCierreEjercicio_Load(object? sender, EventArgs e)
    {
        // En franquicia la contabilidad no abre, por si llega por acceso directo.
        if (ContabilidadAcceso.CerrarSiFranquicia(this)) return;
        GridViewHelper.AplicarTodasMejoras(_vista);
        ConsultaVistasLayoutHelper.Attach(this);
        SelectorRazonSocial.Cargar(_razon, _pnlRazon);
        CargarCuentas();
        _resumen.Text = "Elija el ejercicio y la cuenta de resultado, y presione Calcular. El asiento se enseña ANTES de aplicarse.\r\n\r\n«Revisar apertura» compara los saldos iniciales del año siguiente contra el ejercicio ya cerrado, por si se sembraron sin la utilidad o a medias.";
    }

    /// <summary>
    /// The three handlers only delegate to the methods below.
    /// </summary>
    private void BtnCalcular_Click(object? sender, EventArgs e) => Calcular();

    private void BtnAplicar_Click(object? sender, EventArgs e) => Aplicar();

    private void BtnRevisar_Click(object? sender, EventArgs e) => RevisarApertura();

    // Razón por la que no se leyó el catálogo, para que Calcular la enseñe en
    // lugar de contestar con un genérico que oculta el error real.
    string _motivoSinCatalogo = "";

    /// <summary>
    /// Builds the lookup's source from the active tree's Afectables whose agrupador maps to the
    /// Capital rubro. The column names Codigo and Etiqueta must match the ValueMember and
    /// DisplayMember set in InitializeComponent. Clearing _motivoSinCatalogo first means a
    /// successful reload drops the failure reason left by an earlier attempt.
    /// </summary>
    private void CargarCuentas()
    {
        _motivoSinCatalogo = "";
        try
        {
            _arbol = ContabilidadService.LeerArbol(soloActivas: true);

            // Solo se ofrecen cuentas afectables cuyo código agrupador es de Capital.
            var ut = new DataTable();
            ut.Columns.Add("Codigo", typeof(string));
            ut.Columns.Add("Etiqueta", typeof(string));
            foreach (var c in _arbol.Afectables.Where(c =>
                         EstadosFinancieros.RubroDe(c.CodigoAgrupador) == RubroFinanciero.Capital))
                ut.Rows.Add(c.Codigo, $"{c.Codigo} — {c.Nombre}");
            _cuentaResultado.Properties.DataSource = ut;
            // The empty-list text tells the user how to get a capital account into the list.
            _cuentaResultado.Properties.NullText = ut.Rows.Count > 0
                ? "(elija la cuenta de capital)"
                : "(ninguna cuenta de capital: capture su código agrupador 3xx)";
            // _sinCuentaDeCapital is true only when the catalog was read and no capital account
            // came back. Calcular uses it to pick its message.
            _cuentaResultado.Enabled = ut.Rows.Count > 0;
            _sinCuentaDeCapital = ut.Rows.Count == 0;

            // Sugerencia = la cuenta con rol RESULTADO_EJERCICIO, si está en la lista;
            // se puede elegir otra.
            var sugerido = ContabilidadService.LeerCuentas(soloActivas: true)
                .FirstOrDefault(x => string.Equals((x.Rol ?? "").Trim(), "RESULTADO_EJERCICIO",
                    StringComparison.OrdinalIgnoreCase))?.Codigo;
            // The suggestion is applied only if it is already in the capital list. Single quotes
            // are doubled for the DataTable.Select filter, so a code like A'1 becomes 'A''1' and
            // the expression still parses.
            if (sugerido is not null && ut.Select($"Codigo = '{sugerido.Replace("'", "''")}'").Length > 0)
                _cuentaResultado.EditValue = sugerido;
        }
        catch (Exception ex)
        {
            // On failure the picker is emptied and disabled, and the logged folio goes into the
            // message Calcular will show.
            _cuentaResultado.Properties.DataSource = null;
            _cuentaResultado.Properties.NullText = "(no se pudo leer el catálogo de cuentas)";
            _cuentaResultado.Enabled = false;
            _sinCuentaDeCapital = false;                 // no leido no es "no hay capital"
            var folio = ErroresUi.Registrar("FrmCierreEjercicio.CargarCuentas", ex);
            _motivoSinCatalogo = $"No se pudo leer el catálogo de cuentas (folio {folio}): {ex.Message}\n\n" +
                                 "Cierre y vuelva a abrir esta ventana.";
        }
    }

    /// <summary>
    /// Clears the plan and disables Apply before any check, so any early return or exception leaves
    /// nothing to apply.
    /// </summary>
    private void Calcular()
    {
        if (!ContabilidadAcceso.Permite(this, Text)) return;
        _btnAplicar.Enabled = false;
        _plan = null;

        // A null EditValue, meaning nothing chosen, becomes an empty string.
        var cuenta = _cuentaResultado.EditValue?.ToString() ?? "";
        // An empty account has three causes, checked in order: the catalog failed to load, no
        // capital account exists, or the user has not picked one.
        if (cuenta.Length == 0 && _motivoSinCatalogo.Length > 0)
        {
            // El catálogo NO llegó: citar a Configuración sería mentir.
            XtraMessageBox.Show(this, _motivoSinCatalogo, Text,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }
        if (cuenta.Length == 0)
        {
            XtraMessageBox.Show(this, _sinCuentaDeCapital
                ? "No hay ninguna cuenta de CAPITAL de detalle donde aterrizar el resultado del ejercicio.\n\n" +
                  "La utilidad del año pertenece al capital contable, así que no se ofrece ninguna otra: " +
                  "mandarla a un pasivo o a un ingreso deja el asiento cuadrando y el balance del año siguiente " +
                  "con el capital equivocado.\n\n" +
                  "En Catálogo de cuentas, captúrele a la cuenta de resultado su código agrupador de capital " +
                  "(3xx) —el catálogo base trae «305-01-000 Resultado del ejercicio»— y vuelva aquí."
                : "Elija la cuenta donde debe aterrizar el resultado del ejercicio.",
                Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }

        // The spin editor's IsFloatValue is off, so the value converts to a whole year.
        int ej = (int)_ejercicio.Value;
        try
        {
            Cursor = System.Windows.Forms.Cursors.WaitCursor;
            // The tree is read again here, so the plan uses the current catalog rather than the
            // one from Load.
            _arbol = ContabilidadService.LeerArbol(soloActivas: true);
            // Los asientos de cierre ya registrados se incluyen en la balanza.
            _balanza = ContabilidadService.ArmarBalanza(
                ej, new DateTime(ej, 1, 1), new DateTime(ej, 12, 31),
                CierreEnBalanza.Incluir, Razon);
            _plan = CierreEjercicioPlan.Construir(_balanza, _arbol, new CuentasCierre(cuenta));

            // Debe and Haber show each entry's Cargo and Abono.
            var dt = new DataTable();
            dt.Columns.Add("Cuenta", typeof(string));
            dt.Columns.Add("Concepto", typeof(string));
            dt.Columns.Add("Debe", typeof(decimal));
            dt.Columns.Add("Haber", typeof(decimal));
            foreach (var p in _plan.Partidas)
                dt.Rows.Add(p.Cuenta, p.Concepto, p.Cargo, p.Abono);
            MostrarTabla(dt);

            // Se enseña cuántos saldos iniciales se sembrarán, antes de sembrarlos.
            var apertura = CierreEjercicioPlan.SaldosDeApertura(_balanza, _arbol, _plan);
            // A negative Utilidad is shown as a loss with its sign flipped: -1500 prints "PÉRDIDA
            // del ejercicio: 1,500.00", with separators set by the current culture. At most eight
            // problem accounts are listed.
            _resumen.Text =
                !_plan.Emite
                    ? $"No hay cierre que hacer: {_plan.Motivo}"
                    : $"Se cancelan {_plan.CuentasCanceladas} cuenta(s) de resultados.\r\n" +
                      $"Cargos {_plan.TotalCargos:N2}  |  Abonos {_plan.TotalAbonos:N2}  |  " +
                      (_plan.Cuadra ? "cuadra" : $"DESCUADRE {_plan.Descuadre:N2}") + "\r\n" +
                      (_plan.Utilidad >= 0m
                           ? $"UTILIDAD del ejercicio: {_plan.Utilidad:N2}"
                           : $"PÉRDIDA del ejercicio: {-_plan.Utilidad:N2}") + "\r\n" +
                      $"Al aplicar se sembrarán {apertura.Count} saldo(s) inicial(es) del ejercicio {ej + 1}: " +
                      "las cuentas de BALANCE arrastran su saldo, la de resultado recibe la utilidad y " +
                      "las de resultados arrancan en cero." +
                      (_plan.Problemas.Count > 0
                          ? "\r\n\r\nATENCIÓN — estas cuentas NO se cierran:\r\n" +
                            string.Join("\r\n", _plan.Problemas.Take(8).Select(p => $"  · {p.Cuenta}: {p.Motivo}"))
                          : "");
            // Both conditions are required: a plan with entries that does not balance stays
            // unappliable.
            _btnAplicar.Enabled = _plan.Emite && _plan.Cuadra;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[FrmCierreEjercicio] {ex.Message}", ex);
            XtraMessageBox.Show(this, "No se pudo calcular el cierre.\n\n" + ex.Message, Text,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
        finally { Cursor = System.Windows.Forms.Cursors.Default; }
    }

    /// <summary>
    /// The strict close permission is checked before the general accounting access. The plan guard
    /// then rejects a missing or empty plan without a message.
    /// </summary>
    private void Aplicar()
    {
        // El cierre registra una póliza y SIEMBRA los saldos iniciales del año
        // siguiente, y no se deshace con un botón (solo con contra-asientos):
        // exige el permiso estricto de cierre contable.
        if (!RoleGuard.RequirePermissionEstricto(this, "FUNC_CONT_CIERRE", "Aplicar el cierre de ejercicio")) return;
        if (!ContabilidadAcceso.Permite(this, Text)) return;
        if (_plan is null || !_plan.Emite || _balanza is null || _arbol is null) return;

        int ej = (int)_ejercicio.Value;
        // Anything other than Yes cancels before the service is called.
        if (XtraMessageBox.Show(this,
                $"Se va a registrar la póliza de cierre del ejercicio {ej} y a sembrar los saldos " +
                $"iniciales de {ej + 1}.\n\n" +
                $"El cierre NO se deshace con un botón: si hay que corregirlo, se hace con contra-asientos." +
                "\n\n¿Aplicar?", Text,
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning)
            != System.Windows.Forms.DialogResult.Yes)
            return;

        try
        {
            Cursor = System.Windows.Forms.Cursors.WaitCursor;
            // The account is read from the editor at this point. Changing it since Calcular would
            // have cleared _plan, so it matches the account used to build the plan.
            var res = ContabilidadService.AplicarCierre(
                ej, _cuentaResultado.EditValue?.ToString() ?? "", _plan, Razon);
            // On refusal, Calcular runs again so the grid and summary reflect the current books
            // and Apply is re-enabled only if a valid plan results.
            if (!res.Aplico)
            {
                XtraMessageBox.Show(this, "No se registró la póliza de cierre.\n\n" + res.Motivo, Text,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                Calcular();
                return;
            }
            // A complementary close only cancels what was posted after the previous close, and the
            // message says so.
            XtraMessageBox.Show(this,
                (res.EsComplementaria
                     ? "Cierre COMPLEMENTARIO aplicado.\n\n" +
                       $"Póliza #{res.IdPoliza} ({res.Folio}) del ejercicio {ej}: " +
                       "cancela lo que entró DESPUÉS del cierre anterior; el primero no se toca.\n"
                     : $"Cierre aplicado.\n\nPóliza #{res.IdPoliza} ({res.Folio}) del ejercicio {ej}.\n") +
                $"{res.SaldosSembrados} saldo(s) inicial(es) sembrado(s) para {ej + 1}, con la utilidad del " +
                "ejercicio en la cuenta de resultado.\n\n" +
                $"Cierre ahora los periodos de {ej} en Catálogos → Periodos contables para que " +
                "nadie pueda capturar en un ejercicio ya cerrado.",
                Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            // Apply is turned off after success. _plan is kept, so only a new Calcular run enables
            // it again.
            _btnAplicar.Enabled = false;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[FrmCierreEjercicio.Aplicar] {ex.Message}", ex);
            XtraMessageBox.Show(this, "No se pudo aplicar el cierre. No quedó nada registrado.\n\n" + ex.Message,
                Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
        finally { Cursor = System.Windows.Forms.Cursors.Default; }
    }

    /// <summary>
    /// Comprueba los saldos iniciales del ejercicio SIGUIENTE contra lo que enseña el
    /// ejercicio YA CERRADO. No corrige nada sin preguntar: cambiar un saldo en silencio
    /// es exactamente lo que esta revisión viene a descubrir.
    /// </summary>
    private void RevisarApertura()
    {
        // Reviewing needs only general access. The strict permission is asked for later, only if
        // the user chooses to correct.
        if (!ContabilidadAcceso.Permite(this, Text)) return;
        int ej = (int)_ejercicio.Value;
        // The grid is about to show the comparison instead of the closing entry, so Apply stays
        // off until Calcular runs again.
        _btnAplicar.Enabled = false;
        try
        {
            Cursor = System.Windows.Forms.Cursors.WaitCursor;
            // Only the review part of the returned tuple is used.
            var (rev, _) = ContabilidadService.RevisarApertura(ej, Razon);

            var dt = new DataTable();
            dt.Columns.Add("Cuenta", typeof(string));
            dt.Columns.Add("Guardado", typeof(decimal));
            dt.Columns.Add("SegunElCierre", typeof(decimal));
            dt.Columns.Add("Diferencia", typeof(decimal));
            // Guardado is the stored opening balance, and SegunElCierre is the one derived from
            // the closed year.
            foreach (var d in rev.Diferencias)
                dt.Rows.Add(d.Cuenta, d.Guardado, d.Calculado, d.Diferencia);
            MostrarTabla(dt);

            _resumen.Text = rev.Motivo +
                            (rev.HayDiferencias
                                ? $"\r\nLa columna «Guardado» es con lo que hoy arranca {ej + 1}; «Según el cierre», con lo que " +
                                  $"terminó {ej} ya con su póliza de cierre."
                                : "");
            // The cursor is restored before the question, so the dialog does not appear under a
            // wait cursor. The finally block resets it again on every exit.
            Cursor = System.Windows.Forms.Cursors.Default;
            if (!rev.HayDiferencias) return;

            // The default button is the second one, No, so pressing Enter does not rewrite a
            // year's balances.
            if (XtraMessageBox.Show(this,
                    $"{rev.Motivo}\n\n¿Sembrar en {ej + 1} los saldos con que cerró {ej}? " +
                    "Cambia la balanza de todo ese año; queda un renglón en la bitácora por cuenta.",
                    Text, System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button2)
                != System.Windows.Forms.DialogResult.Yes)
                return;

            if (!RoleGuard.RequirePermissionEstricto(this, "FUNC_CONT_CIERRE", "Corregir la apertura del ejercicio")) return;
            Cursor = System.Windows.Forms.Cursors.WaitCursor;
            // A count of zero shows the service's reason instead of a success message.
            int hechas = ContabilidadService.CorregirApertura(ej, out var motivo, Razon);
            XtraMessageBox.Show(this,
                hechas > 0 ? $"Se corrigieron {hechas} saldo(s) inicial(es) de {ej + 1}." : motivo, Text,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[FrmCierreEjercicio.RevisarApertura] {ex.Message}", ex);
            XtraMessageBox.Show(this, "No se pudo revisar la apertura.\n\n" + ex.Message, Text,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
        finally { Cursor = System.Windows.Forms.Cursors.Default; }
    }

    /// <summary>
    /// Columns are cleared before binding because the closing entry and the review use different
    /// column sets. Without this, the previous table's columns would linger in the view.
    /// </summary>
    private void MostrarTabla(DataTable dt)
    {
        _vista.Columns.Clear();
        _grid.DataSource = dt;
        _vista.PopulateColumns();
        _vista.BestFitColumns();
        GridViewHelper.AplicarFormatoPorNaturaleza(_vista);
    }

    /// <summary>
    /// Standard designer disposal: the component container is released only when disposing is true.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components is not null)) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The null-forgiving initializers hold until InitializeComponent assigns every control.
    /// </summary>
    private BandaContable _barra = null!;
    private System.Windows.Forms.FlowLayoutPanel _pnlEjercicio = null!;
    private DevExpress.XtraEditors.LabelControl _lblEjercicio = null!;
    private DevExpress.XtraEditors.SpinEdit _ejercicio = null!;
    private System.Windows.Forms.FlowLayoutPanel _pnlCuenta = null!;
    private DevExpress.XtraEditors.LabelControl _lblCuenta = null!;
    private DevExpress.XtraEditors.LookUpEdit _cuentaResultado = null!;
    private DevExpress.XtraEditors.SimpleButton _btnCalcular = null!;
    private DevExpress.XtraEditors.SimpleButton _btnAplicar = null!;
    private DevExpress.XtraEditors.SimpleButton _btnRevisar = null!;
    private DevExpress.XtraGrid.GridControl _grid = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView _vista = null!;
    private DevExpress.XtraEditors.PanelControl _pie = null!;
    private DevExpress.XtraEditors.MemoEdit _resumen = null!;
    private System.Windows.Forms.FlowLayoutPanel _pnlRazon = null!;
    private DevExpress.XtraEditors.LabelControl _lblRazon = null!;
    private DevExpress.XtraEditors.LookUpEdit _razon = null!;

    /// <summary>
    /// Lays out a top band with the company panel (initially hidden), a whole-number year editor
    /// limited to 2015–2100, the account lookup and three buttons. Below it sit a read-only grid
    /// and a read-only summary memo. The grid is added before the footer and the band, so under
    /// WinForms docking it fills whatever space the Top and Bottom controls leave.
    /// </summary>
    private void InitializeComponent()
    {
        this._barra       = new BandaContable();
        this._pnlRazon    = new System.Windows.Forms.FlowLayoutPanel();
        this._lblRazon    = new DevExpress.XtraEditors.LabelControl();
        this._razon       = new DevExpress.XtraEditors.LookUpEdit();
        this._pnlEjercicio = new System.Windows.Forms.FlowLayoutPanel();
        this._lblEjercicio = new DevExpress.XtraEditors.LabelControl();
        this._ejercicio    = new DevExpress.XtraEditors.SpinEdit();
        this._pnlCuenta    = new System.Windows.Forms.FlowLayoutPanel();
        this._lblCuenta    = new DevExpress.XtraEditors.LabelControl();
        this._cuentaResultado = new DevExpress.XtraEditors.LookUpEdit();
        this._btnCalcular  = new DevExpress.XtraEditors.SimpleButton();
        this._btnAplicar   = new DevExpress.XtraEditors.SimpleButton();
        this._btnRevisar   = new DevExpress.XtraEditors.SimpleButton();
        this._grid         = new DevExpress.XtraGrid.GridControl();
        this._vista        = new DevExpress.XtraGrid.Views.Grid.GridView();
        this._pie          = new DevExpress.XtraEditors.PanelControl();
        this._resumen      = new DevExpress.XtraEditors.MemoEdit();

        this._barra.SuspendLayout();
        this._pnlRazon.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this._razon.Properties)).BeginInit();
        this._pnlEjercicio.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this._ejercicio.Properties)).BeginInit();
        this._pnlCuenta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this._cuentaResultado.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this._vista)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this._pie)).BeginInit();
        this._pie.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this._resumen.Properties)).BeginInit();
        this.SuspendLayout();

        // _pnlRazon
        this._pnlRazon.AutoSize     = true;
        this._pnlRazon.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this._pnlRazon.Controls.Add(this._lblRazon);
        this._pnlRazon.Controls.Add(this._razon);
        this._pnlRazon.Margin    = new System.Windows.Forms.Padding(0, 0, 10, 4);
        this._pnlRazon.Name      = "_pnlRazon";
        this._pnlRazon.Size      = new System.Drawing.Size(290, 25);
        this._pnlRazon.TabIndex  = 9;
        this._pnlRazon.Visible   = false;
        this._pnlRazon.WrapContents = false;
        this._lblRazon.Margin    = new System.Windows.Forms.Padding(0, 5, 6, 0);
        this._lblRazon.Name      = "_lblRazon";
        this._lblRazon.Text      = "Razón social:";
        this._razon.Margin       = new System.Windows.Forms.Padding(0, 2, 0, 0);
        this._razon.Name         = "_razon";
        this._razon.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this._razon.Properties.NullText = "";
        this._razon.Properties.ShowFooter = false;
        this._razon.Properties.ShowHeader = false;
        this._razon.Size         = new System.Drawing.Size(218, 20);
        this._razon.TabIndex     = 1;

        // _barra
        this._barra.AutoSize     = true;
        this._barra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this._barra.Controls.Add(this._pnlRazon);
        this._barra.Controls.Add(this._pnlEjercicio);
        this._barra.Controls.Add(this._pnlCuenta);
        this._barra.Controls.Add(this._btnCalcular);
        this._barra.Controls.Add(this._btnAplicar);
        this._barra.Controls.Add(this._btnRevisar);
        this._barra.Dock = System.Windows.Forms.DockStyle.Top;
        this._barra.Location = new System.Drawing.Point(0, 0);
        this._barra.Name = "_barra";
        this._barra.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
        this._barra.Size = new System.Drawing.Size(900, 44);
        this._barra.TabIndex = 0;

        // Cada dato lleva su propia etiqueta al lado. AutoSizeMode = GrowAndShrink
        // y WrapContents = false mantienen la etiqueta junto a su dato en la fila.
        this._pnlEjercicio.AutoSize     = true;
        this._pnlEjercicio.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this._pnlEjercicio.Controls.Add(this._lblEjercicio);
        this._pnlEjercicio.Controls.Add(this._ejercicio);
        this._pnlEjercicio.Margin    = new System.Windows.Forms.Padding(0, 0, 10, 4);
        this._pnlEjercicio.Name      = "_pnlEjercicio";
        this._pnlEjercicio.Size      = new System.Drawing.Size(186, 25);
        this._pnlEjercicio.TabIndex  = 0;
        this._pnlEjercicio.WrapContents = false;

        this._lblEjercicio.Location = new System.Drawing.Point(0, 5);
        this._lblEjercicio.Margin   = new System.Windows.Forms.Padding(0, 5, 6, 0);
        this._lblEjercicio.Name     = "_lblEjercicio";
        this._lblEjercicio.Size     = new System.Drawing.Size(100, 15);
        this._lblEjercicio.TabIndex = 0;
        this._lblEjercicio.Text     = "Ejercicio a cerrar:";

        this._ejercicio.EditValue = new decimal(new int[] { 2025, 0, 0, 0 });
        this._ejercicio.Location = new System.Drawing.Point(106, 2);
        this._ejercicio.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
        this._ejercicio.Name = "_ejercicio";
        this._ejercicio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this._ejercicio.Properties.IsFloatValue = false;
        this._ejercicio.Properties.MaxValue = new decimal(new int[] { 2100, 0, 0, 0 });
        this._ejercicio.Properties.MinValue = new decimal(new int[] { 2015, 0, 0, 0 });
        this._ejercicio.Size = new System.Drawing.Size(80, 20);
        this._ejercicio.TabIndex = 1;

        this._pnlCuenta.AutoSize     = true;
        this._pnlCuenta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this._pnlCuenta.Controls.Add(this._lblCuenta);
        this._pnlCuenta.Controls.Add(this._cuentaResultado);
        this._pnlCuenta.Margin    = new System.Windows.Forms.Padding(0, 0, 10, 4);
        this._pnlCuenta.Name      = "_pnlCuenta";
        this._pnlCuenta.Size      = new System.Drawing.Size(376, 25);
        this._pnlCuenta.TabIndex  = 1;
        this._pnlCuenta.WrapContents = false;

        this._lblCuenta.Location = new System.Drawing.Point(0, 5);
        this._lblCuenta.Margin   = new System.Windows.Forms.Padding(0, 5, 6, 0);
        this._lblCuenta.Name     = "_lblCuenta";
        this._lblCuenta.Size     = new System.Drawing.Size(70, 15);
        this._lblCuenta.TabIndex = 0;
        this._lblCuenta.Text     = "Resultado a:";

        this._cuentaResultado.Location = new System.Drawing.Point(76, 2);
        this._cuentaResultado.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
        this._cuentaResultado.Name = "_cuentaResultado";
        this._cuentaResultado.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this._cuentaResultado.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Etiqueta", "Cuenta") });
        this._cuentaResultado.Properties.DisplayMember = "Etiqueta";
        this._cuentaResultado.Properties.NullText = "(cuenta donde aterriza la utilidad o la pérdida)";
        this._cuentaResultado.Properties.ValueMember = "Codigo";
        this._cuentaResultado.Size = new System.Drawing.Size(300, 20);
        this._cuentaResultado.TabIndex = 1;

        this._btnCalcular.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
        this._btnCalcular.Name = "_btnCalcular";
        this._btnCalcular.Size = new System.Drawing.Size(120, 23);
        this._btnCalcular.TabIndex = 2;
        this._btnCalcular.Text = "Calcular cierre";
        this._btnCalcular.Click += this.BtnCalcular_Click;

        // Aplicar arranca apagado: se habilita solo tras un cálculo que cuadra.
        this._btnAplicar.Enabled = false;
        this._btnAplicar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
        this._btnAplicar.Name = "_btnAplicar";
        this._btnAplicar.Size = new System.Drawing.Size(120, 23);
        this._btnAplicar.TabIndex = 3;
        this._btnAplicar.Text = "Aplicar cierre";
        this._btnAplicar.Click += this.BtnAplicar_Click;

        this._btnRevisar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
        this._btnRevisar.Name = "_btnRevisar";
        this._btnRevisar.Size = new System.Drawing.Size(150, 23);
        this._btnRevisar.TabIndex = 4;
        this._btnRevisar.Text = "Revisar apertura";
        this._btnRevisar.ToolTip = "Compara los saldos iniciales del año siguiente contra el ejercicio ya cerrado y corrige la diferencia.";
        this._btnRevisar.Click += this.BtnRevisar_Click;

        // _grid
        this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
        this._grid.Location = new System.Drawing.Point(0, 44);
        this._grid.MainView = this._vista;
        this._grid.Name = "_grid";
        this._grid.Size = new System.Drawing.Size(900, 460);
        this._grid.TabIndex = 1;
        this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._vista });
        this._vista.GridControl = this._grid;
        this._vista.Name = "_vista";
        this._vista.OptionsBehavior.Editable = false;

        // _pie
        this._pie.Controls.Add(this._resumen);
        this._pie.Dock = System.Windows.Forms.DockStyle.Bottom;
        this._pie.Location = new System.Drawing.Point(0, 504);
        this._pie.Name = "_pie";
        this._pie.Size = new System.Drawing.Size(900, 116);
        this._pie.TabIndex = 2;

        this._resumen.Dock = System.Windows.Forms.DockStyle.Fill;
        this._resumen.Location = new System.Drawing.Point(2, 2);
        this._resumen.Name = "_resumen";
        this._resumen.Properties.ReadOnly = true;
        this._resumen.Size = new System.Drawing.Size(896, 112);
        this._resumen.TabIndex = 0;

        // FrmCierreEjercicio
        this.ClientSize      = new System.Drawing.Size(900, 620);
        this.Controls.Add(this._grid);
        this.Controls.Add(this._pie);
        this.Controls.Add(this._barra);
        this.MinimumSize = new System.Drawing.Size(560, 400);
        this.Name            = "FrmCierreEjercicio";
        this.StartPosition   = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text            = "Cierre de ejercicio";
        this.Load           += this.FrmCierreEjercicio_Load;

        ((System.ComponentModel.ISupportInitialize)(this._razon.Properties)).EndInit();
        this._pnlRazon.ResumeLayout(false);
        this._pnlRazon.PerformLayout();
        this._barra.ResumeLayout(false);
        this._pnlEjercicio.ResumeLayout(false);
        this._pnlEjercicio.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this._ejercicio.Properties)).EndInit();
        this._pnlCuenta.ResumeLayout(false);
        this._pnlCuenta.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this._cuentaResultado.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this._vista)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this._pie)).EndInit();
        this._pie.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(this._resumen.Properties)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
