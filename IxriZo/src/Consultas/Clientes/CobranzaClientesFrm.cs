/*
 * Shows each active client's opening balance, pending sales balance and current balance, read on
 * demand rather than on open. Pressing Consultar reads the type filter and client list on the UI
 * thread, then runs LeerSaldos on a pool thread. LeerSaldos probes the schema, builds one SELECT
 * and returns a DataTable that Pintar binds and formats. _consultando blocks overlapping queries.
 * _yaConsulto records whether a result is on screen, so closing the per-client dialog can refresh
 * it.
 */
using System.Data;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Cobranza;
using IxriZo.Helpers;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas.Clientes;

/// <summary>
/// Cobranza: saldo inicial, saldo pendiente de ventas y saldo actual de cada cliente activo.
///
/// La lista arranca en blanco: el saldo se calcula con un barrido del libro completo
/// (cargos menos pagos de todos los clientes), así que más vale que se consulte a
/// propósito cuando hace falta y no en cada apertura.
/// </summary>
public class CobranzaClientesFrm : XtraForm
{
    /// <summary>
    /// Also assigned to lblPie in InitializeComponent, so the footer shows it before ConfigurarUi
    /// runs.
    /// </summary>
    private const string TextoInicial = "Presione Consultar para ver el saldo de cada cliente.";

    /// <summary>
    /// Reentry guard, read and written only on the UI thread, so a second Consultar is ignored
    /// while the first is awaited.
    /// </summary>
    private bool _consultando;
    /// <summary>
    /// True only after a successful Pintar and reset on failure; AbrirCobranzaSeleccionada
    /// re-queries only when it is true.
    /// </summary>
    private bool _yaConsulto;

    private System.ComponentModel.IContainer components;
    private FlowLayoutPanel flpFiltros;
    private SimpleButton btnConsultar;
    private GridControl grid;
    private GridView view;
    private LabelControl lblPie;
    private FlowLayoutPanel flpBotones;
    private SimpleButton btnCerrar;
    private SimpleButton btnAbrirCobranza;

    private readonly ComboBoxEdit _cboTipo = new();
    private readonly CheckEdit _chkAgrupar = new();

    public CobranzaClientesFrm()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // El filtro y el checkbox viven en la misma banda que el botón Consultar.
        var celdas = TipoClienteReporte.CeldasParaBanda(_cboTipo, _chkAgrupar, null);
        // Setting child index i puts each cell ahead of btnConsultar, which InitializeComponent
        // added at index 0, so the button ends up last in the band.
        for (var i = 0; i < celdas.Length; i++)
        {
            flpFiltros.Controls.Add(celdas[i]);
            flpFiltros.Controls.SetChildIndex(celdas[i], i);
        }

        // Toggling grouping rearranges the rows already loaded without running the query again.
        _chkAgrupar.CheckedChanged += (_, _) =>
            TipoClienteReporte.PrepararGrid(view, _chkAgrupar.Checked, "Tipo de cliente");

        TemaTouch.AccionPrincipal(btnConsultar);
        Pie(TextoInicial, neutro: false);
    }

    private void CobranzaClientesFrm_Load(object sender, EventArgs e)
    {
        // A failed combo load is reported but not fatal; with no selection the query runs without
        // a type filter.
        try { TipoClienteReporte.CargarCombo(_cboTipo); }
        catch (Exception ex) { Diagnostico.ErroresUi.Mostrar(this, "CobranzaClientesFrm.Load", "No se pudo cargar el filtro de tipo de cliente. Puede consultar sin él.", ex); }
    }

    // BOTONES

    private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

    private void btnAbrirCobranza_Click(object sender, EventArgs e) => AbrirCobranzaSeleccionada();

    private void view_DoubleClick(object? sender, EventArgs e) => AbrirCobranzaSeleccionada();

    private void btnCerrar_Click(object? sender, EventArgs e) => Close();

    // CONSULTA

    private async void Consultar()
    {
        // Covers the refresh from AbrirCobranzaSeleccionada, which does not check whether
        // btnConsultar is disabled.
        if (_consultando) return;
        // Read before Task.Run because LeerSaldos runs off the UI thread and must not touch
        // controls.
        var tipo = TipoClienteReporte.Seleccionado(_cboTipo);

        // El hilo visual prepara la lista (usa datos de UI)...
        var sus = SaldoClienteService.PrepararSusClientes();

        _consultando = true;
        btnConsultar.Enabled = false;
        UseWaitCursor = true;
        Pie("Consultando…", neutro: false);

        try
        {
            // The await resumes on the UI thread, so Pintar and the catch block can update
            // controls directly.
            var dt = await Task.Run(() => LeerSaldos(tipo, sus));

            // The form may have been closed while the query was running.
            if (IsDisposed) return;
            Pintar(dt, tipo);
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;

            // Clears old rows so they are not shown next to the error, and stops dialog closes
            // from re-running the failed query.
            grid.DataSource = null;
            _yaConsulto = false;

            var folio = Diagnostico.ErroresUi.Mostrar(this, "CobranzaClientesFrm.Consultar",
                "No se pudo consultar el saldo de los clientes.", ex, contexto: tipo == null ? null : $"tipo de cliente {tipo}");
            Pie($"No se pudo consultar (folio {folio}). Vuelva a presionar Consultar.", neutro: true);
        }
        finally
        {
            // Runs on every exit, including the early disposed returns, so the guard is always
            // released.
            _consultando = false;
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                btnConsultar.Enabled = true;
            }
        }
    }

    private void Pintar(DataTable dt, string? tipo)
    {
        grid.DataSource = dt;
        // IdCliente stays in the data source for AbrirCobranzaSeleccionada but is hidden from the
        // user.
        if (view.Columns["IdCliente"] != null) view.Columns["IdCliente"].Visible = false;

        ConfigurarResumenMonetario();
        TipoClienteReporte.PrepararGrid(view, _chkAgrupar.Checked, "Tipo de cliente");
        _yaConsulto = true;

        Pie(dt.Rows.Count == 0
            ? (tipo == null ? "No hay clientes activos." : "No hay clientes activos del tipo elegido.")
            : $"{dt.Rows.Count:N0} cliente(s).", neutro: false);
    }

    private void Pie(string texto, bool neutro)
    {
        lblPie.Text = texto;
        // When neutro is false, UseForeColor is turned off, so the label returns to the skin's
        // default color.
        lblPie.Appearance.ForeColor = neutro ? ColorSemantico.Neutro : System.Drawing.Color.Empty;
        lblPie.Appearance.Options.UseForeColor = neutro;
    }

    private void ConfigurarResumenMonetario()
    {
        // Names must match the aliases produced by LeerSaldos; any column missing from the result
        // is skipped by the null check.
        string[] columnasMonetarias =
        {
            "Saldo Inicial", "Saldo Inicial Pendiente", "Saldo Pendiente Ventas", "Saldo Actual",
            "0-30", "31-60", "61-90", "90+"
        };

        foreach (var columna in columnasMonetarias)
        {
            var gridCol = view.Columns[columna];
            if (gridCol == null) continue;

            gridCol.DisplayFormat.FormatType = FormatType.Numeric;
            gridCol.DisplayFormat.FormatString = "$#,##0.00";
            gridCol.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.Sum;
            gridCol.SummaryItem.DisplayFormat = "{0:$#,##0.00}";
        }
    }

    private void AbrirCobranzaSeleccionada()
    {
        var idCliente = 0;
        var valor = view.GetFocusedRowCellValue("IdCliente");
        // With no focused row or an unparsable value, idCliente stays 0 and the dialog still opens
        // with 0.
        if (valor != null && valor != DBNull.Value) int.TryParse(valor.ToString(), out idCliente);

        using (var frm = new IxriZo.Clientes.FrmCobranzaCliente(idCliente))
            frm.ShowDialog(this);

        // Vuelve con el saldo al día.
        if (_yaConsulto && !IsDisposed) Consultar();
    }

    // SQL

    private static DataTable LeerSaldos(string? tipo, string susClientes)
    {
        // Each probe opens its own connection. The names fall back to the alternate spelling when
        // the preferred column is absent.
        string idCol = ColumnaExiste("Clientes", "IdCliente") ? "IdCliente" : "id";
        string nombreCol = ColumnaExiste("Clientes", "Nombre") ? "Nombre" : "nombre";
        string claveCol = ColumnaExiste("Clientes", "Clave") ? "ISNULL(c.Clave, '')" : "CAST('' AS NVARCHAR(100))";

        // Tries SaldoInicial first, then saldo_inicial, and otherwise uses a literal zero.
        string saldoIniCol = ColumnaExiste("Clientes", "SaldoInicial")
            ? "ISNULL(c.SaldoInicial, 0)"
            : ColumnaExiste("Clientes", "saldo_inicial")
                ? "ISNULL(c.saldo_inicial, 0)"
                : "CAST(0 AS DECIMAL(18,2))";

        // A NULL current balance falls back to the opening balance expression; with neither column
        // present it is that expression itself.
        string saldoActualCol = ColumnaExiste("Clientes", "SaldoActual")
            ? "ISNULL(c.SaldoActual, " + saldoIniCol + ")"
            : ColumnaExiste("Clientes", "saldo_actual")
                ? "ISNULL(c.saldo_actual, " + saldoIniCol + ")"
                : saldoIniCol;

        // El saldo actual: el libro completo (cargos - pagos), no la columna SaldoActual.
        string expSaldoActual;
        LibroClientesSql.Esquema esquema;
        using (var conDeg = SqlConnectionFactory.OpenNew("LeerSaldos"))
        {
            esquema = LibroClientesSql.Detectar(conDeg);
            // The CAST literal marks "no opening-balance column", so null is passed instead of a
            // constant zero.
            expSaldoActual = LibroClientesSql.ExpresionSaldoDelCliente(
                esquema, $"c.[{idCol}]",
                saldoIniCol.StartsWith("CAST(", StringComparison.Ordinal) ? null : saldoIniCol, saldoActualCol);
        }

        // Adds the pending balance of non-cancelled sales, clipping negatives to zero. For
        // example, pending amounts 500 and −50 plus a cancelled 200 give 500. With no Ventas table
        // or columns, the value is 0.
        string saldoPendienteVentas = TablaExiste("Ventas") && ColumnaExiste("Ventas", "SaldoPendiente") && ColumnaExiste("Ventas", "IdCliente")
            ? "ISNULL((\r\n                        SELECT SUM(CASE\r\n                            WHEN " + (ColumnaExiste("Ventas", "Cancelada") ? "ISNULL(v.Cancelada, 0) = 0" : "1=1") + "\r\n                                THEN CASE WHEN ISNULL(v.SaldoPendiente, 0) < 0 THEN 0 ELSE ISNULL(v.SaldoPendiente, 0) END\r\n                            ELSE 0\r\n                        END)\r\n                        FROM Ventas v\r\n                        WHERE v.IdCliente = c.[" + idCol + "]\r\n                    ), 0)"
            : "CAST(0 AS DECIMAL(18,2))";

        // Tipo de cliente: columna de Clientes, normalizada en C#.
        string tipoSelect = TipoClienteReporte.SelectComa("c.TipoCliente", "Tipo de cliente");

        // Saldo Inicial Pendiente is the ledger balance minus pending sales, floored at zero. A
        // balance of 1200 with 500 in sales gives 700; 300 with 500 gives 0. The sales subquery is
        // repeated inline in both CASE branches.
        string sql = $@"
                SELECT
                    c.[{idCol}] AS IdCliente,
                    {claveCol} AS Clave,
                    ISNULL(c.[{nombreCol}], '') AS Nombre,
                    {saldoIniCol} AS [Saldo Inicial],
                    {saldoPendienteVentas} AS [Saldo Pendiente Ventas],
                    CASE
                        WHEN ({expSaldoActual} - {saldoPendienteVentas}) < 0 THEN 0
                        ELSE ({expSaldoActual} - {saldoPendienteVentas})
                    END AS [Saldo Inicial Pendiente],
                    {expSaldoActual} AS [Saldo Actual]{tipoSelect}
                FROM Clientes c
                WHERE {(ColumnaExiste("Clientes", "Activo") ? "ISNULL(c.Activo, 1) = 1" : "1=1")}{TipoClienteReporte.Where("c.TipoCliente", tipo)}{SaldoClienteService.SusClientes(susClientes, esquema, "c.[" + idCol + "]")}
                ORDER BY [Saldo Actual] DESC, Nombre";

        // A second connection, separate from the one used only for ledger schema detection.
        using var cn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(sql, cn);
        TipoClienteReporte.AgregarParametro(cmd, tipo);
        var dt = cmd.Llenar("CobranzaClientesFrm");
        TipoClienteReporte.Canonizar(dt, "Tipo de cliente");
        return dt;
    }

    private static bool TablaExiste(string tabla)
    {
        using var cn = SqlConnectionFactory.OpenNew();
        // OBJECT_ID returns NULL when dbo.<tabla> does not exist, so the query yields 0 or 1.
        using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@obj) IS NULL THEN 0 ELSE 1 END", cn);
        cmd.Parameters.AddWithValue("@obj", "dbo." + tabla);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    private static bool ColumnaExiste(string tabla, string columna)
    {
        using var cn = SqlConnectionFactory.OpenNew();
        // COL_LENGTH is NULL when either the table or the column is missing, so both cases read as
        // false.
        using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END", cn);
        cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@columna", columna);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// grid is added to Controls first, so it is docked last and Fill takes the space left by the
    /// top and bottom bands.
    /// </summary>
    private void InitializeComponent()
    {
        flpFiltros = new FlowLayoutPanel();
        btnConsultar = new SimpleButton();
        grid = new GridControl();
        view = new GridView();
        lblPie = new LabelControl();
        flpBotones = new FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        btnAbrirCobranza = new SimpleButton();
        flpFiltros.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)view).BeginInit();
        flpBotones.SuspendLayout();
        SuspendLayout();

        // flpFiltros
        flpFiltros.AutoSize = true;
        flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpFiltros.Controls.Add(btnConsultar);
        flpFiltros.Dock = DockStyle.Top;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Padding = new Padding(8, 6, 8, 4);
        flpFiltros.Size = new System.Drawing.Size(860, 46);
        flpFiltros.TabIndex = 0;

        // btnConsultar
        btnConsultar.Margin = new Padding(3, 3, 6, 3);
        btnConsultar.Name = "btnConsultar";
        btnConsultar.Size = new System.Drawing.Size(110, 30);
        btnConsultar.TabIndex = 0;
        btnConsultar.Text = "Consultar";
        btnConsultar.ToolTip = "Consulta el saldo de cada cliente activo. La lista abre vacía: nada se consulta hasta presionar aquí (F5).";
        btnConsultar.Click += btnConsultar_Click;

        // grid
        grid.Dock = DockStyle.Fill;
        grid.MainView = view;
        grid.Name = "grid";
        grid.TabIndex = 1;
        grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });

        // view
        view.GridControl = grid;
        view.Name = "view";
        view.OptionsBehavior.Editable = false;
        view.OptionsView.ShowGroupPanel = false;
        view.DoubleClick += view_DoubleClick;

        // lblPie
        lblPie.Appearance.Options.UseTextOptions = true;
        lblPie.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblPie.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblPie.Dock = DockStyle.Bottom;
        lblPie.Name = "lblPie";
        lblPie.Padding = new Padding(10, 5, 10, 5);
        lblPie.TabIndex = 2;
        lblPie.Text = TextoInicial;

        // flpBotones
        flpBotones.AutoSize = true;
        flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpBotones.Controls.Add(btnCerrar);
        flpBotones.Controls.Add(btnAbrirCobranza);
        flpBotones.Dock = DockStyle.Bottom;
        flpBotones.FlowDirection = FlowDirection.RightToLeft;
        flpBotones.Name = "flpBotones";
        flpBotones.Padding = new Padding(8, 2, 10, 8);
        flpBotones.Size = new System.Drawing.Size(860, 40);
        flpBotones.TabIndex = 3;

        // btnCerrar
        btnCerrar.Margin = new Padding(6, 0, 0, 0);
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new System.Drawing.Size(100, 30);
        btnCerrar.TabIndex = 1;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += btnCerrar_Click;

        // btnAbrirCobranza
        btnAbrirCobranza.Margin = new Padding(6, 0, 0, 0);
        btnAbrirCobranza.Name = "btnAbrirCobranza";
        btnAbrirCobranza.Size = new System.Drawing.Size(140, 30);
        btnAbrirCobranza.TabIndex = 0;
        btnAbrirCobranza.Text = "Abrir Cobranza";
        btnAbrirCobranza.ToolTip = "Abre la cobranza del cliente seleccionado (también con doble clic sobre el renglón).";
        btnAbrirCobranza.Click += btnAbrirCobranza_Click;

        // CobranzaClientesFrm
        ClientSize = new System.Drawing.Size(860, 520);
        Controls.Add(grid);
        Controls.Add(lblPie);
        Controls.Add(flpFiltros);
        Controls.Add(flpBotones);
        Name = "CobranzaClientesFrm";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Cobranza";
        Load += CobranzaClientesFrm_Load;

        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)view).EndInit();
        flpBotones.ResumeLayout(false);
        flpBotones.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
