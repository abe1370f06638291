/*
 * Builds a per-customer loyalty points report that stays empty until Consultar is pressed.
 * Consultar reads the filters on the UI thread and runs Leer on a background task with its own SQL
 * connection. Leer checks which points structures the database has and shapes the query to match,
 * then adds upcoming-expiration columns from PuntosClientesService. Pintar binds the resulting
 * Resultado to the grid and fills the two labels. The _consultando flag and the disabled button
 * stop a second run from starting while one is in flight.
 */
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Clientes;
using IxriZo.Cobranza;
using IxriZo.Core.Clientes;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Consultas;

/// <summary>Reporte de Puntos de Lealtad: los puntos de cada cliente (acumulados, canjeados, expirados y saldo).</summary>
public sealed class FrmReportePuntos : DevExpress.XtraEditors.XtraForm
{
    // El reporte nace vacío: mostrarlo no dispara la consulta.
    private const string TextoInicial = "Elija los filtros y presione Consultar.";

    /// <summary>Una corrida en vuelo: no se disparan dos consultas a la vez sobre el mismo reporte.</summary>
    private bool _consultando;

    private System.ComponentModel.IContainer? components = null;
    private FlowLayoutPanel flpFiltros = null!;
    private CheckEdit chkSoloSaldo = null!;
    private SimpleButton btnConsultar = null!;
    private LabelControl lblVigencia = null!;
    private DevExpress.XtraGrid.GridControl grid = null!;
    private GridView view = null!;
    private LabelControl lblPie = null!;

    /// <summary>
    /// These two filter controls are created here rather than in InitializeComponent; ConfigurarUi
    /// places their cells in the filter band.
    /// </summary>
    private readonly DevExpress.XtraEditors.ComboBoxEdit _cboTipo = new();
    private readonly DevExpress.XtraEditors.CheckEdit _chkAgrupar = new();

    public FrmReportePuntos()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Los filtros de Tipo de cliente y Agrupar por se acoplan antes de «Consultar».
        var celdas = TipoClienteReporte.CeldasParaBanda(_cboTipo, _chkAgrupar);
        // The insertion index starts at the button's position and increases per cell, so the cells
        // keep their order ahead of Consultar; with the button at index 1 and two cells, they land
        // at 1 and 2 and the button moves to 3.
        var idx = flpFiltros.Controls.GetChildIndex(btnConsultar);
        foreach (var celda in celdas)
        {
            flpFiltros.Controls.Add(celda);
            flpFiltros.Controls.SetChildIndex(celda, idx++);
        }

        // Toggling grouping reapplies the grid setup on the rows already loaded, without running
        // the query again.
        _chkAgrupar.CheckedChanged += (_, _) => TipoClienteReporte.PrepararGrid(view, _chkAgrupar.Checked, "Tipo de cliente");

        TemaTouch.AccionPrincipal(btnConsultar);
        Pie(TextoInicial, neutro: false);
    }

    private void FrmReportePuntos_Load(object? sender, EventArgs e)
    {
        // A failure here is shown but does not stop the form; Consultar still runs, only without
        // that filter.
        try { TipoClienteReporte.CargarCombo(_cboTipo); }
        catch (Exception ex)
        { ErroresUi.Mostrar(this, "FrmReportePuntos.Load", "No se pudo cargar el filtro de tipo de cliente. Puede consultar sin él.", ex); }
    }

    // El reporte es un snapshot: se consulta bajo demanda.
    private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

    /// <summary>
    /// Async void suits an event-driven call, so every exception must be caught inside; nothing
    /// above it would observe a faulted task.
    /// </summary>
    private async void Consultar()
    {
        // Re-entry guard: a click during a running query returns at once.
        if (_consultando)
        {
            return;
        }

        // Every control value and the susClientes snapshot are read before Task.Run, so the
        // background work never touches a control.
        var soloSaldo = chkSoloSaldo.Checked;
        var tipo = TipoClienteReporte.Seleccionado(_cboTipo);
        // El snapshot se toma en el hilo de la UI.
        var susClientes = SaldoClienteService.PrepararSusClientes();
        _consultando = true;
        btnConsultar.Enabled = false;
        UseWaitCursor = true;
        Pie("Consultando…", neutro: false);
        try
        {
            var r = await Task.Run(() => Leer(soloSaldo, tipo, susClientes));
            // The window may close while the await is pending; touching disposed controls would
            // throw, so the result is dropped.
            if (IsDisposed)
            {
                return; // se cerró el reporte en vuelo
            }

            // SinPuntos means the database has neither the balance column nor the ledger table.
            if (r.SinPuntos)
            {
                grid.DataSource = null;
                Vigencia(string.Empty, neutro: false);
                XtraMessageBox.Show(this, "Este esquema no maneja puntos de lealtad (Clientes.PuntosAcumulados / dbo.PuntosClientes).",
                    "Sin puntos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Pie("Esta base no maneja puntos de lealtad (faltan Clientes.PuntosAcumulados y dbo.PuntosClientes).", neutro: true);
                return;
            }

            Pintar(r);
        }
        catch (Exception ex)
        {
            if (IsDisposed)
            {
                return; // se cerró el reporte en vuelo
            }

            grid.DataSource = null;
            Vigencia(string.Empty, neutro: false);
            // Mostrar returns a folio that the footer repeats; the context string records the
            // filters, e.g. "solo con saldo True, tipo de cliente X".
            var folio = ErroresUi.Mostrar(this, "FrmReportePuntos.Consultar", "No se pudo generar el reporte de puntos de lealtad.", ex,
                $"solo con saldo {soloSaldo}" + (tipo == null ? "" : $", tipo de cliente {tipo}"));
            Pie($"No se pudo consultar (folio {folio}). Vuelva a presionar Consultar.", neutro: true);
        }
        finally
        {
            // The flag is reset even after disposal; the controls are only touched if the form
            // still exists.
            _consultando = false;
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                btnConsultar.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Runs off the UI thread, so it takes every input as a parameter and returns all output in a
    /// Resultado.
    /// </summary>
    private static Resultado Leer(bool soloSaldo, string? tipo, string? susClientes)
    {
        // Conexión fresca por consulta.
        using var cnn = SqlConnectionFactory.OpenNew("Leer");

        // The two probes choose the query. With the ledger it is an aggregated query; with only
        // the balance column it is a plain list; with neither, an empty Resultado flagged
        // SinPuntos.
        var conSaldo = ReporteFiltros.ColExiste(cnn, "Clientes", "PuntosAcumulados");
        var conPuntos = TablaExiste(cnn, "PuntosClientes");
        if (!conSaldo && !conPuntos)
        {
            return new Resultado(true, new DataTable(), false, 0, null);
        }

        // The balance is not aggregated, so when it comes from the column the same expression must also appear in GROUP BY.
        // HAVING reuses it so "Solo con saldo" filters on the current balance and not on ledger
        // totals.
        var saldoExpr = conSaldo ? "ISNULL(c.PuntosAcumulados,0)" : "0";
        // The type filter's text comes from TipoClienteReporte and its parameter is added to the
        // command later; susClientes appends a further restriction on c.IdCliente.
        var tipoWhere = TipoClienteReporte.Where("c.TipoCliente", tipo);
        if (susClientes != null)
        {
            tipoWhere += SaldoClienteService.SusClientes(susClientes, LibroClientesSql.Detectar(cnn), "c.IdCliente");
        }

        string sql;
        // The LEFT JOIN keeps customers with no ledger rows; their sums come out 0 and UltAcum
        // null. A null Activo counts as active, and Canje and Expiracion use ABS so they always
        // show as positive amounts. Without the balance column saldoExpr is the constant 0, so
        // "Solo con saldo" leaves no rows. The ledger-less branch has no grouping, so that filter
        // goes in WHERE instead of HAVING.
        if (conPuntos)
        {
            sql = $@"
                        SELECT c.IdCliente AS IdCli,
                               ISNULL(NULLIF(LTRIM(RTRIM(c.Nombre)),''),'(Sin nombre)') AS Cliente,
                               CAST({saldoExpr} AS decimal(18,2)) AS Saldo,
                               CAST(ISNULL(SUM(CASE WHEN pc.Concepto='Acumulacion' AND ISNULL(pc.Activo,1)=1 THEN pc.Puntos ELSE 0 END),0) AS decimal(18,2)) AS Acumulado,
                               CAST(ISNULL(SUM(CASE WHEN pc.Concepto='Canje' AND ISNULL(pc.Activo,1)=1 THEN ABS(pc.Puntos) ELSE 0 END),0) AS decimal(18,2)) AS Canjeado,
                               CAST(ISNULL(SUM(CASE WHEN pc.Concepto='Expiracion' AND ISNULL(pc.Activo,1)=1 THEN ABS(pc.Puntos) ELSE 0 END),0) AS decimal(18,2)) AS Expirado,
                               MAX(CASE WHEN pc.Concepto='Acumulacion' THEN pc.Fecha END) AS UltAcum{TipoClienteReporte.SelectComa("c.TipoCliente", "Tipo de cliente")}
                        FROM dbo.Clientes c
                        LEFT JOIN dbo.PuntosClientes pc ON pc.IdCliente = c.IdCliente
                        WHERE 1=1{tipoWhere}
                        GROUP BY c.IdCliente, c.Nombre{(conSaldo ? ", " + saldoExpr : "")}{TipoClienteReporte.GroupByComa("c.TipoCliente")}
                        {(soloSaldo ? "HAVING " + saldoExpr + " > 0" : "")}
                        ORDER BY Saldo DESC";
        }
        else
        {
            // Esquema sin el libro (existe el saldo pero no PuntosClientes): sólo el saldo.
            sql = $@"SELECT ISNULL(NULLIF(LTRIM(RTRIM(c.Nombre)),''),'(Sin nombre)') AS Cliente,
                                    CAST({saldoExpr} AS decimal(18,2)) AS Saldo{TipoClienteReporte.SelectComa("c.TipoCliente", "Tipo de cliente")}
                             FROM dbo.Clientes c
                             WHERE 1=1 {(soloSaldo ? "AND " + saldoExpr + " > 0" : "")}{tipoWhere}
                             ORDER BY Saldo DESC";
        }

        DataTable t;
        // El comando es local al `using` y el llamador sólo lee la tabla (no lo conserva).
        using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cnn))
        {
            TipoClienteReporte.AgregarParametro(cmd, tipo);
            t = ConsultaSqlDiag.Llenar(cmd, nameof(FrmReportePuntos));
        }

        // ─── Próximo vencimiento y puntos por vencer ────────────────────────────────────────────────────────
        var hayCaducidad = PuntosClientesService.AlgunaVigenciaActiva(false);
        // Expiration columns need both an active vigency somewhere and the ledger table; otherwise
        // they are left out.
        var conVencer = hayCaducidad && conPuntos;
        Dictionary<int, PuntosCalculo.ProximoVence>? porClienteVence = null;
        string? folioVence = null;
        if (conVencer)
        {
            try
            {
                // A failure here is logged and its folio travels in Resultado to the vigency
                // label, while the balances are still returned.
                porClienteVence = PuntosClientesService.ProximosVencimientos(cnn, null);
            }
            catch (Exception ex)
            {
                // Sin vencimientos el reporte sigue con los saldos.
                folioVence = ErroresUi.Registrar("FrmReportePuntos.Vencimientos", ex, null);
                conVencer = false;
            }
        }

        // ─── Tabla final ────────────────────────────────────────────────────────────────────────────────────
        // Detalle (IdCli/UltAcum) afuera.
        var drop = new[] { "IdCli", "UltAcum" };
        // IdCli must stay in t until each row is matched against the expirations, so it is dropped
        // only from the output table.
        var tabla = new DataTable();
        foreach (DataColumn c in t.Columns)
        {
            if (Array.IndexOf(drop, c.ColumnName) < 0)
            {
                tabla.Columns.Add(c.ColumnName, c.DataType);
            }
        }

        if (conVencer)
        {
            tabla.Columns.Add("Por vencer", typeof(decimal));
            tabla.Columns.Add("Vence el", typeof(DateTime));
        }

        foreach (DataRow r in t.Rows)
        {
            var row = tabla.NewRow();
            foreach (DataColumn c in t.Columns)
            {
                if (Array.IndexOf(drop, c.ColumnName) < 0)
                {
                    row[c.ColumnName] = r[c.ColumnName];
                }
            }

            if (conVencer)
            {
                // Falls back to id 0 when the IdCli column is missing or null.
                var id = r.Table.Columns.Contains("IdCli") && r["IdCli"] != DBNull.Value ? Convert.ToInt32(r["IdCli"]) : 0;
                if (porClienteVence!.TryGetValue(id, out var prox))
                {
                    row["Por vencer"] = prox.Puntos;
                    row["Vence el"] = prox.Fecha; // el vencimiento ES el siguiente día en que caduca algo
                }
                else
                {
                    // A customer with nothing about to expire gets nulls in both columns, which
                    // show as blank cells.
                    row["Por vencer"] = DBNull.Value;
                    row["Vence el"] = DBNull.Value;
                }
            }

            tabla.Rows.Add(row);
        }

        TipoClienteReporte.Canonizar(tabla, "Tipo de cliente");

        // The vigency days are queried only when some vigency is active; 0 is passed otherwise.
        var diasVigencia = hayCaducidad
            ? PuntosClientesService.DiasVigencia()
            : 0;

        return new Resultado(false, tabla, hayCaducidad, diasVigencia, folioVence);
    }

    private void Pintar(Resultado r)
    {
        var t = r.Tabla;
        // PopulateColumns rebuilds the columns from the new table on every run, so all the
        // formatting below must be applied again each time.
        grid.DataSource = t;
        view.PopulateColumns();

        // Hay clientes con miles de puntos: sin separador de miles se leen mal. "#,##0" no admite
        // decimales (Acumulado/Canjeado/Por vencer llegan con 2): "#,##0.###" no recorta ninguno y
        // quita la basura de los SUM (256.40000000001455).
        const string fmtPts = "#,##0.###";
        // Columns missing from this schema or this run are skipped. Each present column gets the
        // same format for its cells and its footer sum; under en-US culture 1234.5 shows as
        // "1,234.5".
        foreach (var col in new[] { "Saldo", "Acumulado", "Canjeado", "Expirado", "Por vencer" })
        {
            var c = view.Columns[col];
            if (c is not null)
            {
                c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                c.DisplayFormat.FormatString = fmtPts;
                c.Summary.Add(DevExpress.Data.SummaryItemType.Sum, col, "{0:" + fmtPts + "}");
            }
        }

        var venceCol = view.Columns["Vence el"];
        if (venceCol is not null)
        {
            venceCol.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            venceCol.DisplayFormat.FormatString = "dd/MM/yyyy";
        }

        var cli = view.Columns["Cliente"];
        if (cli is not null)
        {
            cli.Width = 260;
            // The Cliente footer shows the row count instead of a sum.
            cli.Summary.Add(DevExpress.Data.SummaryItemType.Count, "Cliente", "Clientes: {0}");
        }

        view.BestFitColumns();

        // Se preparan con el agrupar elegido.
        TipoClienteReporte.PrepararGrid(view, _chkAgrupar.Checked, "Tipo de cliente");

        // A failed expiration calculation replaces the vigency explanation, since the expiration
        // columns are missing from the grid.
        if (r.FolioVencimientos is not null)
        {
            Vigencia($"No se pudieron calcular los vencimientos (folio {r.FolioVencimientos}): el reporte enseña los saldos sin «Por vencer» ni «Vence el». Vuelva a presionar Consultar.",
                neutro: true);
        }
        else
        {
            Vigencia(r.HayCaducidad
                        ? $"Cada compra caduca con la vigencia de la caja donde se hizo "
                          + $"(esta caja: {r.DiasVigenciaCaja} días; 0 = no caducan). 'Vence el' es el próximo día en que "
                          + "caducan puntos vivos —si varias compras caducan ese día, 'Por vencer' las suma— y ese día todavía se puede canjear."
                        : "Los puntos no caducan en ninguna caja. Se activa en Configuración → Puntos → Días de vigencia.",
                neutro: false);
        }

        // The footer total comes from the table, not from the grid summary; null balances are
        // skipped. Balances of 10.25 and 20 give 30.25, shown as "30 pts" by N0.
        var total = 0m;
        if (t.Columns.Contains("Saldo"))
        {
            foreach (DataRow row in t.Rows)
            {
                if (row["Saldo"] != DBNull.Value)
                {
                    total += Convert.ToDecimal(row["Saldo"]);
                }
            }
        }

        // An empty table gets its own message instead of "0 cliente(s)".
        Pie(t.Rows.Count == 0 ? "No hay clientes con puntos con los filtros elegidos."
                              : $"{t.Rows.Count:N0} cliente(s) · Total {total:N0} pts", neutro: false);
    }

    /// <summary>
    /// A neutral text takes the semantic neutral colour; otherwise UseForeColor is turned off so
    /// the label falls back to its default appearance.
    /// </summary>
    private void Pie(string texto, bool neutro)
    {
        lblPie.Text = texto;
        lblPie.Appearance.ForeColor = neutro ? ColorSemantico.Neutro : System.Drawing.Color.Empty;
        lblPie.Appearance.Options.UseForeColor = neutro;
    }

    // Misma idea que el pie: gris cuando el texto es neutro, color propio en los demás casos.
    private void Vigencia(string texto, bool neutro)
    {
        lblVigencia.Text = texto;
        lblVigencia.Appearance.ForeColor = neutro ? ColorSemantico.Neutro : System.Drawing.Color.Empty;
        lblVigencia.Appearance.Options.UseForeColor = neutro;
    }

    /// <summary>
    /// OBJECT_ID with type 'U' checks for a user table under the dbo schema; the name goes in as a
    /// parameter, and a null scalar counts as absent.
    /// </summary>
    private static bool TablaExiste(Microsoft.Data.SqlClient.SqlConnection cnn, string tabla)
    {
        using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn);
        cmd.Parameters.AddWithValue("@t", $"dbo.{tabla}");
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// WinForms docks controls in reverse order of addition, so lblPie, flpFiltros and lblVigencia
    /// claim the edges before the grid fills what is left. "Solo con saldo" starts checked.
    /// </summary>
    private void InitializeComponent()
    {
        flpFiltros = new FlowLayoutPanel();
        chkSoloSaldo = new CheckEdit();
        btnConsultar = new SimpleButton();
        lblVigencia = new LabelControl();
        grid = new DevExpress.XtraGrid.GridControl();
        view = new GridView();
        lblPie = new LabelControl();
        flpFiltros.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)chkSoloSaldo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)view).BeginInit();
        SuspendLayout();
        //
        // flpFiltros
        //
        flpFiltros.AutoSize = true;
        flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpFiltros.Controls.Add(chkSoloSaldo);
        flpFiltros.Controls.Add(btnConsultar);
        flpFiltros.Dock = DockStyle.Top;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Padding = new Padding(8, 6, 8, 4);
        flpFiltros.Size = new System.Drawing.Size(920, 46);
        flpFiltros.TabIndex = 0;
        //
        // chkSoloSaldo
        //
        chkSoloSaldo.EditValue = true;
        chkSoloSaldo.Margin = new Padding(3, 8, 12, 3);
        chkSoloSaldo.Name = "chkSoloSaldo";
        chkSoloSaldo.Properties.Caption = "Solo con saldo";
        chkSoloSaldo.Size = new System.Drawing.Size(130, 20);
        chkSoloSaldo.TabIndex = 0;
        chkSoloSaldo.ToolTip = "Deja fuera a los clientes que hoy no tienen puntos.";
        //
        // btnConsultar
        //
        btnConsultar.Margin = new Padding(3, 3, 6, 3);
        btnConsultar.Name = "btnConsultar";
        btnConsultar.Size = new System.Drawing.Size(110, 30);
        btnConsultar.TabIndex = 1;
        btnConsultar.Text = "Consultar";
        btnConsultar.ToolTip = "Consulta los puntos de cada cliente. El reporte abre vacío: nada se consulta hasta presionar aquí (F5).";
        btnConsultar.Click += btnConsultar_Click;
        //
        // lblVigencia
        //
        lblVigencia.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblVigencia.Appearance.Options.UseFont = true;
        lblVigencia.Appearance.Options.UseTextOptions = true;
        lblVigencia.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblVigencia.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblVigencia.Dock = DockStyle.Top;
        lblVigencia.Name = "lblVigencia";
        lblVigencia.Padding = new Padding(10, 3, 10, 4);
        lblVigencia.TabIndex = 1;
        //
        // grid
        //
        grid.Dock = DockStyle.Fill;
        grid.MainView = view;
        grid.Name = "grid";
        grid.TabIndex = 2;
        grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
        //
        // view
        //
        view.GridControl = grid;
        view.Name = "view";
        view.OptionsBehavior.Editable = false;
        view.OptionsView.ShowFooter = true;
        view.OptionsView.ShowGroupPanel = false;
        //
        // lblPie
        //
        lblPie.Appearance.Options.UseTextOptions = true;
        lblPie.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblPie.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblPie.Dock = DockStyle.Bottom;
        lblPie.Name = "lblPie";
        lblPie.Padding = new Padding(10, 5, 10, 5);
        lblPie.TabIndex = 3;
        lblPie.Text = TextoInicial;
        //
        // FrmReportePuntos
        //
        ClientSize = new System.Drawing.Size(920, 560);
        Controls.Add(grid);
        Controls.Add(lblVigencia);
        Controls.Add(flpFiltros);
        Controls.Add(lblPie);
        Name = "FrmReportePuntos";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Puntos de Lealtad";
        WindowState = FormWindowState.Maximized;
        Load += FrmReportePuntos_Load;
        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)chkSoloSaldo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)view).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// When SinPuntos is true, Consultar reads none of the other fields.
    /// </summary>
    private sealed record Resultado(bool SinPuntos, DataTable Tabla, bool HayCaducidad, int DiasVigenciaCaja, string? FolioVencimientos);
}
