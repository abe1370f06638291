/*
 * Shows and edits the opening balances of one fiscal year (ejercicio) for the selected razón
 * social, one row per detail account in the balance sheet. Cargar reads the stored balances and
 * the account catalog, fills _dt, and sums debit-nature against credit-nature balances in the
 * status label. Changing the year or the razón runs Cargar again. Guardar writes every row through
 * ContabilidadService, then reloads. Guardar only writes once Cargar has succeeded and found rows,
 * which it records in _cargado.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using IxriZo.Configuracion;
using IxriZo.Reportes;
using Microsoft.Data.SqlClient;
using IxriZo.Consultas;
using IxriZo.Security;
using FormHost = IxriZo.Consultas.ConsultaVistasLayoutHelper;

namespace IxriZo.Contabilidad;

/// <summary>
/// Saldos iniciales de un ejercicio: un renglón por cada cuenta afectable de balance del catálogo,
/// con el total de las deudoras contra el de las acreedoras para saber si la balanza cuadra.
/// </summary>
public sealed class FrmSaldosIniciales : XtraForm
{
    /// <summary>
    /// Grid data source. Its columns are set once in ConfigurarUi, and every Cargar clears and
    /// refills its rows.
    /// </summary>
    private readonly DataTable _dt = new();
    /// <summary>
    /// Set to true only at the end of a successful load that found at least one row. Guardar
    /// refuses to write while it is false.
    /// </summary>
    private bool _cargado;

    public FrmSaldosIniciales()
    {
        InitializeComponent();
        // Must run after InitializeComponent, since it uses the controls created there.
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        _dt.Columns.Add("Cuenta", typeof(string));
        _dt.Columns.Add("Nombre", typeof(string));
        _dt.Columns.Add("Naturaleza", typeof(string));
        _dt.Columns.Add("SaldoInicial", typeof(decimal));

        GridViewHelper.AplicarTodasMejoras(_vista);

        // The year is set before the handlers are attached, so this does not trigger a load. The
        // first Cargar comes from Load.
        _ejercicio.Value = HorarioSistema.Ahora().Year;
        _ejercicio.EditValueChanged += Ejercicio_EditValueChanged;
        _razon.EditValueChanged += Ejercicio_EditValueChanged;
    }

    private void FrmSaldosIniciales_Load(object? sender, EventArgs e)
    {
        // When this returns true, nothing else in Load runs.
        if (ContabilidadAcceso.CerrarSiFranquicia(this))
            return;

        FormHost.Attach(this);
        // Fills the razón selector before the first Cargar, which reads its selection.
        SelectorRazonSocial.Cargar(_razon, _pnlRazon, soloActivas: false);
        Cargar();
    }

    private void Ejercicio_EditValueChanged(object? sender, EventArgs e) => Cargar();
    private void BtnGuardar_Click(object? sender, EventArgs e) => Guardar();

    private void Cargar()
    {
        var ejercicio = (int)_ejercicio.Value;
        // Resets state before reading, so a failure leaves the grid empty and Guardar disabled.
        _cargado = false;
        _btnGuardar.Enabled = false;
        _dt.Rows.Clear();

        try
        {
            Dictionary<string, decimal> saldos;
            ArbolCuentas arbol;
            // The connection is disposed right after both reads. Everything that follows works in
            // memory.
            using (var cn = SqlConnectionFactory.OpenNew())
            {
                saldos = ContabilidadService.LeerSaldosIniciales(
                    cn, null, ejercicio, SelectorRazonSocial.Elegida(_razon));
                arbol = CuentaJerarquia.Construir(
                    ContabilidadService.LeerCuentas(cn, null, true)
                        .Select(ContabilidadService.Catalogo));
            }

            // Sólo las cuentas de balance: las de resultados y las de rubro adjunto no llevan saldo inicial.
            foreach (var c in arbol.Afectables.Where(c =>
            {
                var rubro = EstadosFinancieros.RubroDe(c.CodigoAgrupador);
                return !EstadosFinancieros.EsDeResultados(rubro) && rubro != RubroFinanciero.Orden;
            }))
            {
                // An account with no stored balance shows 0, so saving writes 0 for it.
                _dt.Rows.Add(
                    c.Codigo,
                    c.Nombre,
                    c.Naturaleza == NaturalezaCuenta.Deudora ? "Deudora" : "Acreedora",
                    saldos.TryGetValue(c.Codigo, out var s) ? s : 0m);
            }

            _grid.DataSource = _dt;
            // Code, name and nature are read-only, so SaldoInicial is the only editable column.
            if (_vista.Columns["Cuenta"] != null) _vista.Columns["Cuenta"]!.OptionsColumn.AllowEdit = false;
            if (_vista.Columns["Nombre"] != null) _vista.Columns["Nombre"]!.OptionsColumn.AllowEdit = false;
            if (_vista.Columns["Naturaleza"] != null) _vista.Columns["Naturaleza"]!.OptionsColumn.AllowEdit = false;
            var cSaldo = _vista.Columns["SaldoInicial"];
            if (cSaldo != null)
            {
                cSaldo.DisplayFormat.FormatType = FormatType.Numeric;
                cSaldo.DisplayFormat.FormatString = "$#,##0.00";
            }
            _vista.BestFitColumns();

            // Un ejercicio sin cuentas de balance capturables no se puede cuadrar: se dice por qué
            // en vez de mostrar una pantalla vacía.
            if (_dt.Rows.Count == 0)
            {
                // Returns with _cargado still false, so Guardar stays disabled.
                Estado(
                    $"No hay cuentas de balance que capturar en el ejercicio {ejercicio}: el catálogo no tiene cuentas " +
                    "de detalle activas con código agrupador de activo, pasivo o capital. Complételas en Catálogos → Catálogo de cuentas.");
                return;
            }

            // Se muestra el total de deudoras contra acreedoras para ver si la balanza cuadra
            // antes de presionar Guardar.
            decimal deudoras = 0m, acreedoras = 0m;
            // Every row that is not Deudora counts as credit. Example: debit 1,000.00 and credit
            // 999.996 differ by 0.004, which is under 0.005, so they show as balanced. A
            // difference of 0.01 shows as NO CUADRAN.
            foreach (DataRow r in _dt.Rows)
            {
                var saldo = Convert.ToDecimal(r["SaldoInicial"]);
                if (r["Naturaleza"]?.ToString() == "Deudora") deudoras += saldo;
                else acreedoras += saldo;
            }

            _cargado = true;
            _btnGuardar.Enabled = true;
            Estado(
                $"{_dt.Rows.Count} cuenta(s) de balance · deudoras {deudoras:N2} contra acreedoras {acreedoras:N2}" +
                (Math.Abs(deudoras - acreedoras) < 0.005m
                    ? "  ·  cuadran."
                    : $"  ·  NO CUADRAN (diferencia {deudoras - acreedoras:N2}). La balanza del ejercicio saldrá descuadrada por esa cifra."));
        }
        catch (Exception ex)
        {
            _dt.Rows.Clear();
            // The folio returned by Mostrar is repeated in the status label so it can be matched
            // to the error shown.
            var folio = Diagnostico.ErroresUi.Mostrar(this, "FrmSaldosIniciales.Cargar",
                $"No se pudieron leer los saldos iniciales del ejercicio {ejercicio}.", ex, $"ejercicio {ejercicio}");
            Estado(
                $"No se pudieron consultar los saldos del ejercicio {ejercicio} (folio {folio}). Cambie el ejercicio, o " +
                "cierre y vuelva a abrir la ventana, para intentarlo de nuevo.",
                ColorSemantico.Neutro);
        }
    }

    private void Guardar()
    {
        // Checks run in this order: the function permission, then accounting access, then whether
        // the data was loaded.
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_SALDOS_INICIALES",
                "Capturar saldos iniciales"))
            return;
        if (!ContabilidadAcceso.Permite(this, Text))
            return;
        if (!_cargado)
        {
            XtraMessageBox.Show(this,
                "Los saldos de este ejercicio no se pudieron leer, así que no se guarda nada: se escribirían " +
                "ceros encima de lo ya capturado. Vuelva a elegir el ejercicio para leerlos.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Commits a value still being typed in a cell, so it is included in the rows read below.
        _vista.PostEditor();
        var ejercicio = (int)_ejercicio.Value;
        var cuentas = new List<(string codigo, decimal saldo)>(_dt.Rows.Count);
        // A cleared cell holds DBNull and is saved as 0. A null account code becomes an empty
        // string.
        foreach (DataRow r in _dt.Rows)
            cuentas.Add((r["Cuenta"]?.ToString() ?? "",
                r["SaldoInicial"] == DBNull.Value ? 0m : Convert.ToDecimal(r["SaldoInicial"])));

        try
        {
            var cambiadas = ContabilidadService.GuardarSaldosIniciales(ejercicio, cuentas,
                SelectorRazonSocial.Elegida(_razon));
            XtraMessageBox.Show(this,
                cambiadas == 0
                    ? $"Se guardaron los saldos del ejercicio {ejercicio}; ninguno cambió."
                    : $"Se guardaron los saldos del ejercicio {ejercicio}: {cambiadas} cuenta(s) cambiaron y quedaron en la bitácora.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Reloading shows the stored values and recomputes the totals. It is skipped when the
            // save fails.
            Cargar();
        }
        catch (SaldosInicialesCerradosException rex)
        {
            // Shows the exception's own message as a warning and does not reload, so the typed
            // values stay on screen.
            XtraMessageBox.Show(this, rex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, "FrmSaldosIniciales.Guardar",
                $"No se guardó ningún saldo del ejercicio {ejercicio}: la operación se revirtió completa y los saldos " +
                "siguen como estaban. Vuelva a presionar Guardar.",
                ex, $"ejercicio {ejercicio}, {cuentas.Count} cuenta(s)");
        }
    }

    /// <summary>
    /// Writes the status text. With a tone, it paints the background and text color returned by
    /// ColorSemantico.Suave. Without one, it turns both overrides off so the label goes back to its
    /// default colors.
    /// </summary>
    private void Estado(string texto, Color? tono = null)
    {
        _estado.Text = texto;
        if (tono is { } color)
        {
            var (fondo, borde) = ColorSemantico.Suave(color);
            _estado.Appearance.BackColor = fondo;
            _estado.Appearance.ForeColor = borde;
            _estado.Appearance.Options.UseBackColor = true;
            _estado.Appearance.Options.UseForeColor = true;
            return;
        }
        _estado.Appearance.Options.UseBackColor = false;
        _estado.Appearance.Options.UseForeColor = false;
    }

    /// <summary>
    /// Disposes the designer container when called from Dispose(true).
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
            components?.Dispose();
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private System.ComponentModel.IContainer? components = null;
    private BandaContable _barra = null!;
    private System.Windows.Forms.FlowLayoutPanel _pnlRazon = null!;
    private LabelControl _lblRazon = null!;
    private LookUpEdit _razon = null!;
    private System.Windows.Forms.FlowLayoutPanel _pnlEjercicio = null!;
    private LabelControl _lblEjercicio = null!;
    private SpinEdit _ejercicio = null!;
    private SimpleButton _btnGuardar = null!;
    private DevExpress.XtraGrid.GridControl _grid = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView _vista = null!;
    private PanelControl _pie = null!;
    private LabelControl _estado = null!;

    /// <summary>
    /// Designer layout. The razón panel starts hidden, the year spinner takes whole numbers from
    /// 2015 to 2100, and Guardar starts disabled until a load succeeds.
    /// </summary>
    private void InitializeComponent()
    {
        _barra = new BandaContable();
        _pnlRazon = new System.Windows.Forms.FlowLayoutPanel();
        _lblRazon = new LabelControl();
        _razon = new LookUpEdit();
        _pnlEjercicio = new System.Windows.Forms.FlowLayoutPanel();
        _lblEjercicio = new LabelControl();
        _ejercicio = new SpinEdit();
        _btnGuardar = new SimpleButton();
        _grid = new DevExpress.XtraGrid.GridControl();
        _vista = new DevExpress.XtraGrid.Views.Grid.GridView();
        _pie = new PanelControl();
        _estado = new LabelControl();

        _barra.SuspendLayout();
        _pnlRazon.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_razon.Properties).BeginInit();
        _pnlEjercicio.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_ejercicio.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_vista).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_pie).BeginInit();
        _pie.SuspendLayout();
        SuspendLayout();

        _pnlRazon.AutoSize = true;
        _pnlRazon.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pnlRazon.Controls.Add(_lblRazon);
        _pnlRazon.Controls.Add(_razon);
        _pnlRazon.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
        _pnlRazon.Name = "_pnlRazon";
        _pnlRazon.Size = new System.Drawing.Size(290, 25);
        _pnlRazon.TabIndex = 9;
        _pnlRazon.Visible = false;
        _pnlRazon.WrapContents = false;
        _lblRazon.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
        _lblRazon.Name = "_lblRazon";
        _lblRazon.Text = "Razón social:";
        _razon.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
        _razon.Name = "_razon";
        _razon.Properties.Buttons.AddRange(new[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        _razon.Properties.NullText = "";
        _razon.Properties.ShowFooter = false;
        _razon.Properties.ShowHeader = false;
        _razon.Size = new System.Drawing.Size(218, 20);
        _razon.TabIndex = 1;

        _barra.AutoSize = true;
        _barra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _barra.Controls.Add(_pnlRazon);
        _barra.Controls.Add(_pnlEjercicio);
        _barra.Controls.Add(_btnGuardar);
        _barra.Dock = System.Windows.Forms.DockStyle.Top;
        _barra.Location = new System.Drawing.Point(0, 0);
        _barra.Name = "_barra";
        _barra.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
        _barra.Size = new System.Drawing.Size(760, 41);
        _barra.TabIndex = 0;

        _pnlEjercicio.AutoSize = true;
        _pnlEjercicio.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pnlEjercicio.Controls.Add(_lblEjercicio);
        _pnlEjercicio.Controls.Add(_ejercicio);
        _pnlEjercicio.Location = new System.Drawing.Point(8, 6);
        _pnlEjercicio.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
        _pnlEjercicio.Name = "_pnlEjercicio";
        _pnlEjercicio.Size = new System.Drawing.Size(140, 25);
        _pnlEjercicio.TabIndex = 0;
        _pnlEjercicio.WrapContents = false;
        _lblEjercicio.Location = new System.Drawing.Point(0, 5);
        _lblEjercicio.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
        _lblEjercicio.Name = "_lblEjercicio";
        _lblEjercicio.Size = new System.Drawing.Size(51, 15);
        _lblEjercicio.TabIndex = 0;
        _lblEjercicio.Text = "Ejercicio:";
        _ejercicio.EditValue = new decimal(new int[] { 2026, 0, 0, 0 });
        _ejercicio.Location = new System.Drawing.Point(57, 2);
        _ejercicio.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
        _ejercicio.Name = "_ejercicio";
        _ejercicio.Properties.Buttons.AddRange(new[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        _ejercicio.Properties.IsFloatValue = false;
        _ejercicio.Properties.MaxValue = new decimal(new int[] { 2100, 0, 0, 0 });
        _ejercicio.Properties.MinValue = new decimal(new int[] { 2015, 0, 0, 0 });
        _ejercicio.Size = new System.Drawing.Size(80, 20);
        _ejercicio.TabIndex = 1;

        _btnGuardar.Enabled = false;
        _btnGuardar.Location = new System.Drawing.Point(158, 8);
        _btnGuardar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
        _btnGuardar.Name = "_btnGuardar";
        _btnGuardar.Size = new System.Drawing.Size(96, 23);
        _btnGuardar.TabIndex = 1;
        _btnGuardar.Text = "Guardar";
        _btnGuardar.Click += BtnGuardar_Click;

        _grid.Dock = System.Windows.Forms.DockStyle.Fill;
        _grid.Location = new System.Drawing.Point(0, 41);
        _grid.MainView = _vista;
        _grid.Name = "_grid";
        _grid.Size = new System.Drawing.Size(760, 475);
        _grid.TabIndex = 1;
        _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vista });
        _vista.GridControl = _grid;
        _vista.Name = "_vista";

        _pie.Controls.Add(_estado);
        _pie.Dock = System.Windows.Forms.DockStyle.Bottom;
        _pie.Location = new System.Drawing.Point(0, 516);
        _pie.Name = "_pie";
        _pie.Size = new System.Drawing.Size(760, 44);
        _pie.TabIndex = 2;
        _estado.Appearance.Options.UseTextOptions = true;
        _estado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _estado.AutoSizeMode = LabelAutoSizeMode.Horizontal;
        _estado.Dock = System.Windows.Forms.DockStyle.Fill;
        _estado.Location = new System.Drawing.Point(2, 2);
        _estado.Name = "_estado";
        _estado.Padding = new System.Windows.Forms.Padding(8, 6, 8, 0);
        _estado.Size = new System.Drawing.Size(756, 40);
        _estado.TabIndex = 0;
        _estado.Text = "Leyendo las cuentas de balance del ejercicio…";

        ClientSize = new System.Drawing.Size(760, 560);
        Controls.Add(_grid);
        Controls.Add(_pie);
        Controls.Add(_barra);
        MinimumSize = new System.Drawing.Size(560, 400);
        Name = "FrmSaldosIniciales";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Saldos iniciales";
        Load += FrmSaldosIniciales_Load;

        ((System.ComponentModel.ISupportInitialize)_razon.Properties).EndInit();
        _pnlRazon.ResumeLayout(false);
        _pnlRazon.PerformLayout();
        _barra.ResumeLayout(false);
        _barra.PerformLayout();
        _pnlEjercicio.ResumeLayout(false);
        _pnlEjercicio.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_ejercicio.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)_vista).EndInit();
        ((System.ComponentModel.ISupportInitialize)_pie).EndInit();
        _pie.ResumeLayout(false);
        _pie.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion
}
