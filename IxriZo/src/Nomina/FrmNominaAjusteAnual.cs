/*
 * Form for computing an employee's annual ISR adjustment for a chosen fiscal year, listing every
 * stored adjustment, printing the year's certificate, and applying an adjustment's pending balance
 * to one of that employee's payroll receipts. On load it fills the employee picker and the
 * adjustments grid. Calculate and Apply call NominaAjusteAnualService and then rebuild the grid.
 * Selecting a grid row stores the adjustment id in _idAjusteSel and reloads that employee's
 * receipts from the database, so Apply only works once both a row and a receipt are chosen. Every
 * failure is routed through ErroresUi.Mostrar instead of escaping the event handler.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Ventas;

namespace IxriZo.Nomina;

// Ajuste anual de ISR (Art. 97 LISR): calcular, constancia PDF y aplicar a un recibo.
public class FrmNominaAjusteAnual : XtraForm
{
    private const string Titulo = "Ajuste anual de ISR";
    private const string TextoAjustes = "Ajustes calculados:";

    /// <summary>
    /// Id of the adjustment in the current grid row, or 0 when none; AplicarARecibo refuses to run
    /// while it is 0 or less.
    /// </summary>
    private int _idAjusteSel;

    private System.ComponentModel.IContainer? components = null;
    private FlowLayoutPanel _flpParametros;
    private TableLayoutPanel _tlpCeldaEmpleado;
    private LabelControl _lblEmpleado;
    private LookUpEdit _luEmpleado;
    private TableLayoutPanel _tlpCeldaEjercicio;
    private LabelControl _lblEjercicio;
    private SpinEdit _spnEjercicio;
    private CheckEdit _chkComunico;
    private SimpleButton _btnCalcular;
    private SimpleButton _btnConstancia;
    private LabelControl _lblAjustes;
    private DataGridView _gridAjustes;
    private FlowLayoutPanel _flpAplicar;
    private TableLayoutPanel _tlpCeldaRecibo;
    private LabelControl _lblRecibo;
    private LookUpEdit _luRecibo;
    private SimpleButton _btnAplicar;
    private LabelControl _lblNota;
    private TableLayoutPanel _tlpCerrar;
    private SimpleButton _btnCerrar;

    public FrmNominaAjusteAnual()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        _spnEjercicio.Value = HorarioSistema.Ahora().Date.Year - 1; // por defecto, el año fiscal recién cerrado
        TemaTouch.AccionPrincipal(_btnCalcular);
        UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    private void FrmNominaAjusteAnual_Load(object? sender, EventArgs e)
    {
        // A failure here is reported but does not stop the adjustments grid from loading below.
        try { _luEmpleado.Properties.DataSource = EmpleadosService.Listar(soloActivos: true); }
        catch (Exception ex)
        { IxriZo.Diagnostico.ErroresUi.Mostrar(this, nameof(FrmNominaAjusteAnual) + ".Load", "No se pudo cargar la lista de empleados: sin ella no se puede calcular un ajuste ni generar una constancia.", ex); }
        CargarAjustes();
    }

    private void GridAjustes_SelectionChanged(object? sender, EventArgs e) => SeleccionarAjuste();
    private void BtnCalcular_Click(object? sender, EventArgs e) => Calcular();
    private void BtnConstancia_Click(object? sender, EventArgs e) => GenerarConstancia();
    private void BtnAplicar_Click(object? sender, EventArgs e) => AplicarARecibo();
    private void BtnCerrar_Click(object? sender, EventArgs e) => Close();

    private void Calcular()
    {
        if (_luEmpleado.EditValue == null)
        {
            XtraMessageBox.Show(this, "Elija un empleado y vuelva a presionar Calcular.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // EditValue holds the IdEmpleado column because that is the lookup's ValueMember.
        int idEmpleado = Convert.ToInt32(_luEmpleado.EditValue);
        int ejercicio = (int)_spnEjercicio.Value;
        try
        {
            // The checkbox value is passed straight to the service as its third argument.
            NominaAjusteAnualService.Calcular(idEmpleado, ejercicio, _chkComunico.Checked);
            // Rebuilding the grid is what shows the new or recalculated adjustment; nothing else
            // refreshes the list.
            CargarAjustes();
        }
        catch (Exception ex)
        { IxriZo.Diagnostico.ErroresUi.Mostrar(this, nameof(FrmNominaAjusteAnual) + ".Calcular", "No se pudo calcular el ajuste anual de ISR.", ex, $"IdEmpleado={idEmpleado}, Ejercicio={ejercicio}"); }
    }

    private void CargarAjustes()
    {
        try
        {
            // The table is built by hand so the grid gets fixed column names; the hidden Id and
            // IdEmpleado columns are what SeleccionarAjuste reads back from the selected row.
            var tabla = new System.Data.DataTable();
            tabla.Columns.Add("Id", typeof(int));
            tabla.Columns.Add("IdEmpleado", typeof(int));
            tabla.Columns.Add("Empleado", typeof(string));
            tabla.Columns.Add("Ejercicio", typeof(int));
            tabla.Columns.Add("Aplica", typeof(bool));
            tabla.Columns.Add("Gravado", typeof(decimal));
            tabla.Columns.Add("IsrRetenido", typeof(decimal));
            tabla.Columns.Add("IsrCausado", typeof(decimal));
            tabla.Columns.Add("Diferencia", typeof(decimal));
            tabla.Columns.Add("SaldoPendiente", typeof(decimal));

            foreach (var a in NominaAjusteAnualService.Listar())
            {
                tabla.Rows.Add(a.IdAjuste, a.IdEmpleado, a.EmpleadoNombre, a.Ejercicio, a.AplicaCalculoAnual,
                    a.TotalGravado, a.IsrRetenidoAcumulado, a.IsrAnualCausado, a.Diferencia, a.SaldoPendienteAplicar);
            }

            // Assigning the data source can raise SelectionChanged, so _idAjusteSel and the
            // receipt list follow whichever row becomes current.
            _gridAjustes.DataSource = tabla;
            if (_gridAjustes.Columns["Id"] != null)
                _gridAjustes.Columns["Id"].Visible = false;
            if (_gridAjustes.Columns["IdEmpleado"] != null)
                _gridAjustes.Columns["IdEmpleado"].Visible = false;
            ColumnaDinero("Gravado", "Total gravado");
            ColumnaDinero("IsrRetenido", "ISR retenido");
            ColumnaDinero("IsrCausado", "ISR anual causado");
            ColumnaDinero("Diferencia", "Diferencia");
            ColumnaDinero("SaldoPendiente", "Saldo pendiente");

            _lblAjustes.Text = tabla.Rows.Count == 0
                ? "Todavía no hay ajustes calculados. Elija el empleado y el ejercicio, y presione Calcular."
                : TextoAjustes;
        }
        catch (Exception ex)
        {
            // On failure the grid, the selected id and the receipt list are all cleared, so Apply
            // cannot act on rows that are no longer shown.
            _gridAjustes.DataSource = null;
            _idAjusteSel = 0;
            LimpiarRecibos();
            // Mostrar returns a reference string, which is repeated in the label so the user can
            // quote it.
            string folio = IxriZo.Diagnostico.ErroresUi.Mostrar(this, nameof(FrmNominaAjusteAnual) + ".CargarAjustes",
                "No se pudieron consultar los ajustes anuales calculados.", ex);
            _lblAjustes.Text = "No se pudieron consultar los ajustes calculados (folio " + folio + "). Cierre y vuelva a abrir esta ventana.";
        }
    }

    /// <summary>
    /// Formats one money column in place and skips names that are not in the grid; for example
    /// 12345.5 is shown as "$12,345.50", right-aligned.
    /// </summary>
    private void ColumnaDinero(string columna, string encabezado)
    {
        var c = _gridAjustes.Columns[columna];
        if (c == null) return;
        c.HeaderText = encabezado;
        c.DefaultCellStyle.Format = "$#,##0.00";
        c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
    }

    private void SeleccionarAjuste()
    {
        // No current row, or a row that is not bound to a DataRowView, clears the selection; the
        // receipt list is left unchanged in that case.
        if (_gridAjustes.CurrentRow?.DataBoundItem is not System.Data.DataRowView vista)
        {
            _idAjusteSel = 0;
            return;
        }
        _idAjusteSel = Convert.ToInt32(vista.Row["Id"]);
        int idEmpleado = Convert.ToInt32(vista.Row["IdEmpleado"]);
        CargarRecibosEmpleado(idEmpleado);
    }

    /// <summary>
    /// Fills the receipt lookup with every receipt of the employee, newest payment date first; each
    /// entry reads "Recibo &lt;id&gt; — &lt;yyyy-MM-dd&gt; (&lt;estado&gt;)".
    /// </summary>
    private void CargarRecibosEmpleado(int idEmpleado)
    {
        try
        {
            var tabla = new System.Data.DataTable();
            tabla.Columns.Add("IdRecibo", typeof(int));
            tabla.Columns.Add("Texto", typeof(string));
            using (var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("CargarRecibosEmpleado"))
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                    SELECT r.IdRecibo, p.FechaPago, r.Estado
                    FROM dbo.NominaRecibos r JOIN dbo.NominaPeriodos p ON p.IdPeriodo = r.IdPeriodo
                    WHERE r.IdEmpleado=@e ORDER BY p.FechaPago DESC", cn))
            {
                // The employee id is passed as a parameter instead of being concatenated into the
                // SQL.
                cmd.Parameters.AddWithValue("@e", idEmpleado);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    int idRecibo = Convert.ToInt32(r["IdRecibo"]);
                    string texto = $"Recibo {idRecibo} — {Convert.ToDateTime(r["FechaPago"]):yyyy-MM-dd} ({r["Estado"]})";
                    tabla.Rows.Add(idRecibo, texto);
                }
            }
            _luRecibo.Properties.DataSource = tabla;
            // The receipt choice is reset so a receipt picked for a different employee cannot stay
            // selected.
            _luRecibo.EditValue = null;
        }
        catch (Exception ex)
        {
            LimpiarRecibos();
            IxriZo.Diagnostico.ErroresUi.Mostrar(this, nameof(FrmNominaAjusteAnual) + ".CargarRecibos",
                "No se pudieron consultar los recibos del empleado del ajuste elegido.", ex, $"IdEmpleado={idEmpleado}");
        }
    }

    private void LimpiarRecibos()
    {
        _luRecibo.Properties.DataSource = null;
        _luRecibo.EditValue = null;
    }

    private void AplicarARecibo()
    {
        // Both guards are needed: the adjustment comes from the grid row and the receipt from the
        // lookup, and the two are set independently.
        if (_idAjusteSel <= 0)
        {
            XtraMessageBox.Show(this, "Elija en la lista un ajuste calculado.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_luRecibo.EditValue == null)
        {
            XtraMessageBox.Show(this, "Elija el recibo del empleado al que se aplicará el ajuste.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        int idRecibo = Convert.ToInt32(_luRecibo.EditValue);
        try
        {
            // The service returns the amount it applied; reloading the grid afterwards shows the
            // reduced pending balance.
            decimal aplicado = NominaAjusteAnualService.AplicarARecibo(_idAjusteSel, idRecibo);
            CargarAjustes();
            // A result of zero or less gets the "nothing to apply" message instead of an amount.
            string texto = aplicado > 0
                ? "Se aplicaron " + aplicado.ToString("$#,##0.00") + " al ISR del recibo seleccionado."
                : "No había saldo pendiente que aplicar (o ya se había aplicado a este recibo).";
            XtraMessageBox.Show(this, texto, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        { IxriZo.Diagnostico.ErroresUi.Mostrar(this, nameof(FrmNominaAjusteAnual) + ".AplicarARecibo", "No se pudo aplicar el ajuste anual al recibo.", ex, $"IdAjuste={_idAjusteSel}, IdRecibo={idRecibo}"); }
    }

    /// <summary>
    /// Uses the employee picker and the year field, not the grid selection, so a certificate can be
    /// generated without any calculated adjustment.
    /// </summary>
    private void GenerarConstancia()
    {
        if (_luEmpleado.EditValue == null)
        {
            XtraMessageBox.Show(this, "Elija un empleado y vuelva a presionar «Generar constancia (PDF)».", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        int idEmpleado = Convert.ToInt32(_luEmpleado.EditValue);
        int ejercicio = (int)_spnEjercicio.Value;
        try { new ConstanciaAnualPrintService().ImprimirConstancia(idEmpleado, ejercicio); }
        catch (Exception ex)
        { IxriZo.Diagnostico.ErroresUi.Mostrar(this, nameof(FrmNominaAjusteAnual) + ".Constancia", "No se pudo generar la constancia de percepciones y retenciones.", ex, $"IdEmpleado={idEmpleado}, Ejercicio={ejercicio}"); }
    }

    /// <summary>
    /// Disposes the designer component container when it exists, then the base form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Creates and lays out every control and wires the event handlers. The year spinner is limited
    /// to 2000–2100. The grid is added first and docked Fill; WinForms docks children from the last
    /// added, so the close bar, note and apply panel stack upward from the bottom, the parameters
    /// panel and the caption sit at the top, and the grid takes the remaining space.
    /// </summary>
    private void InitializeComponent()
    {
        _flpParametros = new FlowLayoutPanel();
        _tlpCeldaEmpleado = new TableLayoutPanel();
        _lblEmpleado = new LabelControl();
        _luEmpleado = new LookUpEdit();
        _tlpCeldaEjercicio = new TableLayoutPanel();
        _lblEjercicio = new LabelControl();
        _spnEjercicio = new SpinEdit();
        _chkComunico = new CheckEdit();
        _btnCalcular = new SimpleButton();
        _btnConstancia = new SimpleButton();
        _lblAjustes = new LabelControl();
        _gridAjustes = new DataGridView();
        _flpAplicar = new FlowLayoutPanel();
        _tlpCeldaRecibo = new TableLayoutPanel();
        _lblRecibo = new LabelControl();
        _luRecibo = new LookUpEdit();
        _btnAplicar = new SimpleButton();
        _lblNota = new LabelControl();
        _tlpCerrar = new TableLayoutPanel();
        _btnCerrar = new SimpleButton();
        _flpParametros.SuspendLayout();
        _tlpCeldaEmpleado.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_luEmpleado.Properties).BeginInit();
        _tlpCeldaEjercicio.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_spnEjercicio.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_chkComunico.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_gridAjustes).BeginInit();
        _flpAplicar.SuspendLayout();
        _tlpCeldaRecibo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_luRecibo.Properties).BeginInit();
        _tlpCerrar.SuspendLayout();
        SuspendLayout();
        //
        // _flpParametros
        //
        _flpParametros.AutoSize = true;
        _flpParametros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _flpParametros.Controls.Add(_tlpCeldaEmpleado);
        _flpParametros.Controls.Add(_tlpCeldaEjercicio);
        _flpParametros.Controls.Add(_chkComunico);
        _flpParametros.Controls.Add(_btnCalcular);
        _flpParametros.Controls.Add(_btnConstancia);
        _flpParametros.Dock = DockStyle.Top;
        _flpParametros.Name = "_flpParametros";
        _flpParametros.Padding = new Padding(6, 4, 6, 4);
        _flpParametros.TabIndex = 0;
        //
        // _tlpCeldaEmpleado
        //
        _tlpCeldaEmpleado.Anchor = AnchorStyles.Left;
        _tlpCeldaEmpleado.AutoSize = true;
        _tlpCeldaEmpleado.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _tlpCeldaEmpleado.ColumnCount = 2;
        _tlpCeldaEmpleado.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _tlpCeldaEmpleado.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _tlpCeldaEmpleado.Controls.Add(_lblEmpleado, 0, 0);
        _tlpCeldaEmpleado.Controls.Add(_luEmpleado, 1, 0);
        _tlpCeldaEmpleado.Margin = new Padding(0, 3, 12, 3);
        _tlpCeldaEmpleado.Name = "_tlpCeldaEmpleado";
        _tlpCeldaEmpleado.RowCount = 1;
        _tlpCeldaEmpleado.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _tlpCeldaEmpleado.TabIndex = 0;
        //
        // _lblEmpleado
        //
        _lblEmpleado.Anchor = AnchorStyles.Left;
        _lblEmpleado.Margin = new Padding(0, 3, 6, 3);
        _lblEmpleado.Name = "_lblEmpleado";
        _lblEmpleado.TabIndex = 0;
        _lblEmpleado.Text = "Empleado:";
        //
        // _luEmpleado
        //
        _luEmpleado.Anchor = AnchorStyles.Left;
        _luEmpleado.Margin = new Padding(0, 3, 0, 3);
        _luEmpleado.Name = "_luEmpleado";
        _luEmpleado.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _luEmpleado.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre"),
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Apellidos", "Apellidos") });
        _luEmpleado.Properties.DisplayMember = "Nombre";
        _luEmpleado.Properties.NullText = "(empleado)";
        _luEmpleado.Properties.ValueMember = "IdEmpleado";
        _luEmpleado.Size = new System.Drawing.Size(260, 20);
        _luEmpleado.TabIndex = 1;
        //
        // _tlpCeldaEjercicio
        //
        _tlpCeldaEjercicio.Anchor = AnchorStyles.Left;
        _tlpCeldaEjercicio.AutoSize = true;
        _tlpCeldaEjercicio.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _tlpCeldaEjercicio.ColumnCount = 2;
        _tlpCeldaEjercicio.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _tlpCeldaEjercicio.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _tlpCeldaEjercicio.Controls.Add(_lblEjercicio, 0, 0);
        _tlpCeldaEjercicio.Controls.Add(_spnEjercicio, 1, 0);
        _tlpCeldaEjercicio.Margin = new Padding(0, 3, 12, 3);
        _tlpCeldaEjercicio.Name = "_tlpCeldaEjercicio";
        _tlpCeldaEjercicio.RowCount = 1;
        _tlpCeldaEjercicio.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _tlpCeldaEjercicio.TabIndex = 1;
        //
        // _lblEjercicio
        //
        _lblEjercicio.Anchor = AnchorStyles.Left;
        _lblEjercicio.Margin = new Padding(0, 3, 6, 3);
        _lblEjercicio.Name = "_lblEjercicio";
        _lblEjercicio.TabIndex = 0;
        _lblEjercicio.Text = "Ejercicio:";
        //
        // _spnEjercicio
        //
        _spnEjercicio.Anchor = AnchorStyles.Left;
        _spnEjercicio.EditValue = new decimal(new int[] { 2000, 0, 0, 0 });
        _spnEjercicio.Margin = new Padding(0, 3, 0, 3);
        _spnEjercicio.Name = "_spnEjercicio";
        _spnEjercicio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _spnEjercicio.Properties.IsFloatValue = false;
        _spnEjercicio.Properties.MaxValue = new decimal(new int[] { 2100, 0, 0, 0 });
        _spnEjercicio.Properties.MinValue = new decimal(new int[] { 2000, 0, 0, 0 });
        _spnEjercicio.Size = new System.Drawing.Size(80, 20);
        _spnEjercicio.TabIndex = 1;
        //
        // _chkComunico
        //
        _chkComunico.Anchor = AnchorStyles.Left;
        _chkComunico.Margin = new Padding(0, 3, 12, 3);
        _chkComunico.Name = "_chkComunico";
        _chkComunico.Properties.Caption = "Comunicó por escrito que presentará su propia declaración";
        _chkComunico.Size = new System.Drawing.Size(340, 20);
        _chkComunico.TabIndex = 2;
        //
        // _btnCalcular
        //
        _btnCalcular.Anchor = AnchorStyles.Left;
        _btnCalcular.Margin = new Padding(0, 3, 6, 3);
        _btnCalcular.Name = "_btnCalcular";
        _btnCalcular.Size = new System.Drawing.Size(120, 28);
        _btnCalcular.TabIndex = 3;
        _btnCalcular.Text = "Calcular";
        _btnCalcular.Click += BtnCalcular_Click;
        //
        // _btnConstancia
        //
        _btnConstancia.Anchor = AnchorStyles.Left;
        _btnConstancia.Margin = new Padding(0, 3, 6, 3);
        _btnConstancia.Name = "_btnConstancia";
        _btnConstancia.Size = new System.Drawing.Size(190, 28);
        _btnConstancia.TabIndex = 4;
        _btnConstancia.Text = "Generar constancia (PDF)";
        _btnConstancia.Click += BtnConstancia_Click;
        //
        // _lblAjustes
        //
        _lblAjustes.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        _lblAjustes.Appearance.Options.UseFont = true;
        _lblAjustes.Appearance.Options.UseTextOptions = true;
        _lblAjustes.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblAjustes.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _lblAjustes.Dock = DockStyle.Top;
        _lblAjustes.Name = "_lblAjustes";
        _lblAjustes.Padding = new Padding(8, 4, 8, 4);
        _lblAjustes.TabIndex = 1;
        _lblAjustes.Text = TextoAjustes;
        //
        // _gridAjustes
        //
        _gridAjustes.AllowUserToAddRows = false;
        _gridAjustes.AllowUserToDeleteRows = false;
        _gridAjustes.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _gridAjustes.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        _gridAjustes.Dock = DockStyle.Fill;
        _gridAjustes.MultiSelect = false;
        _gridAjustes.Name = "_gridAjustes";
        _gridAjustes.ReadOnly = true;
        _gridAjustes.RowHeadersVisible = false;
        _gridAjustes.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _gridAjustes.TabIndex = 2;
        _gridAjustes.SelectionChanged += GridAjustes_SelectionChanged;
        //
        // _flpAplicar
        //
        _flpAplicar.AutoSize = true;
        _flpAplicar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _flpAplicar.Controls.Add(_tlpCeldaRecibo);
        _flpAplicar.Controls.Add(_btnAplicar);
        _flpAplicar.Dock = DockStyle.Bottom;
        _flpAplicar.Name = "_flpAplicar";
        _flpAplicar.Padding = new Padding(6, 4, 6, 0);
        _flpAplicar.TabIndex = 3;
        //
        // _tlpCeldaRecibo
        //
        _tlpCeldaRecibo.Anchor = AnchorStyles.Left;
        _tlpCeldaRecibo.AutoSize = true;
        _tlpCeldaRecibo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _tlpCeldaRecibo.ColumnCount = 2;
        _tlpCeldaRecibo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _tlpCeldaRecibo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _tlpCeldaRecibo.Controls.Add(_lblRecibo, 0, 0);
        _tlpCeldaRecibo.Controls.Add(_luRecibo, 1, 0);
        _tlpCeldaRecibo.Margin = new Padding(0, 3, 12, 3);
        _tlpCeldaRecibo.Name = "_tlpCeldaRecibo";
        _tlpCeldaRecibo.RowCount = 1;
        _tlpCeldaRecibo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _tlpCeldaRecibo.TabIndex = 0;
        //
        // _lblRecibo
        //
        _lblRecibo.Anchor = AnchorStyles.Left;
        _lblRecibo.Margin = new Padding(0, 3, 6, 3);
        _lblRecibo.Name = "_lblRecibo";
        _lblRecibo.TabIndex = 0;
        _lblRecibo.Text = "Recibo del empleado a ajustar:";
        //
        // _luRecibo
        //
        _luRecibo.Anchor = AnchorStyles.Left;
        _luRecibo.Margin = new Padding(0, 3, 0, 3);
        _luRecibo.Name = "_luRecibo";
        _luRecibo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _luRecibo.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Texto", "Recibo") });
        _luRecibo.Properties.DisplayMember = "Texto";
        _luRecibo.Properties.NullText = "(recibo)";
        _luRecibo.Properties.ValueMember = "IdRecibo";
        _luRecibo.Size = new System.Drawing.Size(260, 20);
        _luRecibo.TabIndex = 1;
        //
        // _btnAplicar
        //
        _btnAplicar.Anchor = AnchorStyles.Left;
        _btnAplicar.Margin = new Padding(0, 3, 6, 3);
        _btnAplicar.Name = "_btnAplicar";
        _btnAplicar.Size = new System.Drawing.Size(230, 28);
        _btnAplicar.TabIndex = 1;
        _btnAplicar.Text = "Aplicar saldo pendiente al recibo";
        _btnAplicar.Click += BtnAplicar_Click;
        //
        // _lblNota
        //
        _lblNota.Appearance.Options.UseTextOptions = true;
        _lblNota.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblNota.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _lblNota.Dock = DockStyle.Bottom;
        _lblNota.Name = "_lblNota";
        _lblNota.Padding = new Padding(9, 4, 9, 4);
        _lblNota.TabIndex = 4;
        _lblNota.Text = "Nota: solo se automatiza compensar contra el propio empleado. La cascada completa del Art. 97 (compensar contra otros trabajadores, o devolución vía SAT) requiere revisión manual del contador.";
        //
        // _tlpCerrar
        //
        _tlpCerrar.AutoSize = true;
        _tlpCerrar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _tlpCerrar.ColumnCount = 2;
        _tlpCerrar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        _tlpCerrar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _tlpCerrar.Controls.Add(_btnCerrar, 1, 0);
        _tlpCerrar.Dock = DockStyle.Bottom;
        _tlpCerrar.Name = "_tlpCerrar";
        _tlpCerrar.Padding = new Padding(6, 0, 6, 6);
        _tlpCerrar.RowCount = 1;
        _tlpCerrar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _tlpCerrar.TabIndex = 5;
        //
        // _btnCerrar
        //
        _btnCerrar.Name = "_btnCerrar";
        _btnCerrar.Size = new System.Drawing.Size(90, 28);
        _btnCerrar.TabIndex = 0;
        _btnCerrar.Text = "Cerrar";
        _btnCerrar.Click += BtnCerrar_Click;
        //
        // FrmNominaAjusteAnual
        //
        ClientSize = new System.Drawing.Size(900, 520);
        Controls.Add(_gridAjustes);
        Controls.Add(_lblAjustes);
        Controls.Add(_flpParametros);
        Controls.Add(_flpAplicar);
        Controls.Add(_lblNota);
        Controls.Add(_tlpCerrar);
        Name = "FrmNominaAjusteAnual";
        StartPosition = FormStartPosition.CenterParent;
        Text = Titulo;
        Load += FrmNominaAjusteAnual_Load;
        _flpParametros.ResumeLayout(false);
        _flpParametros.PerformLayout();
        _tlpCeldaEmpleado.ResumeLayout(false);
        _tlpCeldaEmpleado.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_luEmpleado.Properties).EndInit();
        _tlpCeldaEjercicio.ResumeLayout(false);
        _tlpCeldaEjercicio.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_spnEjercicio.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_chkComunico.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_gridAjustes).EndInit();
        _flpAplicar.ResumeLayout(false);
        _flpAplicar.PerformLayout();
        _tlpCeldaRecibo.ResumeLayout(false);
        _tlpCeldaRecibo.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_luRecibo.Properties).EndInit();
        _tlpCerrar.ResumeLayout(false);
        _tlpCerrar.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
