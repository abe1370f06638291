/*
 * Shows a sales summary for a date range, one row per seller or per logged-in user, with total
 * amount, sale count, average ticket and average capture time. On load the form fills the store
 * and register lookups. Each Consultar click checks the inputs on the UI thread and packs them
 * into a Filtros record. Leer then runs the SQL on a background task and returns a Resultado,
 * which Pintar binds to the grid and sums into the status label. The _consultando flag lets only
 * one query run at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Franquicias;
using IxriZo.Helpers;
using IxriZo.Reportes;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas.Ventas;

/// <summary>
/// "Ventas por vendedor" — todas las ventas del periodo, agrupadas por vendedor
/// o por usuario (cajero):
///
///   Nombre | Total Ventas $ | Total Ventas # | Ticket Promedio | Tiempo de Captura
///
/// Tiempo de Captura = el promedio de lo que tardó cada venta: desde que se empezó
/// a capturar (Ventas.FechaInicioCaptura, V198) hasta que se cerró la venta
/// (Fecha + Hora).
/// </summary>
public class ProductividadVendedoresFrm : XtraForm
{
    /// <summary>
    /// Used as the window caption and as the caption of every message box the form shows.
    /// </summary>
    private const string Titulo = "Ventas por vendedor";

    private const string TextoConsultar = "Consultar";
    /// <summary>
    /// Numeric display format shared by the grid's money columns and the status-line totals, so
    /// both show the same thousands separator and two decimals.
    /// </summary>
    private const string Dinero = "$#,##0.00";

    /// <summary>
    /// Set while a query is running; Consultar returns at once when it is true, so a second click
    /// cannot start a parallel query.
    /// </summary>
    private bool _consultando;

    /// <summary>
    /// Disposed in Dispose only when it is not null.
    /// </summary>
    private IContainer components;
    private FlowLayoutPanel flpFiltros;
    private TableLayoutPanel tlpDesde;
    private LabelControl lblDesde;
    private DateEdit dtDesde;
    private TableLayoutPanel tlpHasta;
    private LabelControl lblHasta;
    private DateEdit dtHasta;
    private TableLayoutPanel tlpVerPor;
    private LabelControl lblVerPor;
    private ComboBoxEdit cboModo;
    private TableLayoutPanel tlpTienda;
    private LabelControl lblTienda;
    private LookUpEdit lkpTienda;
    private TableLayoutPanel tlpCaja;
    private LabelControl lblCaja;
    private LookUpEdit lkpCaja;
    private SimpleButton btnConsultar;
    private SimpleButton btnCerrar;
    private LabelControl lblEstado;
    private GridControl grid;
    private GridView view;

    public ProductividadVendedoresFrm()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>
    /// The default period runs from the first day of the current month through today, both taken
    /// from HorarioSistema.Ahora() with the time dropped.
    /// </summary>
    private void ConfigurarUi()
    {
        DateTime hoy = HorarioSistema.Ahora().Date;
        dtDesde.EditValue = new DateTime(hoy.Year, hoy.Month, 1);
        dtHasta.EditValue = hoy;

        UiReflujo.ScrollCuandoNoCabe(this, 180);
        ConsultaVistasLayoutHelper.Attach(this);
    }

    /// <summary>
    /// A failure loading the lookups is reported but does not close the form; the filters stay
    /// empty and a query can still run with no store or register chosen.
    /// </summary>
    private void ProductividadVendedoresFrm_Load(object sender, EventArgs e)
    {
        try
        {
            CargarLookups();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "ProductividadVendedoresFrm.Load",
                "No se pudieron cargar las tiendas y las cajas del filtro.", ex);
        }
    }

    // ── Filtros ──────────────────────────────────────────────────────────────
    //
    // Se arman en el hilo de la pantalla y se pasan a la consulta, en vez de
    // leerlos dentro de la de fondo: los controles solo se tocan desde el hilo
    // de la pantalla.
    private sealed record Filtros(DateTime Desde, DateTime Hasta, bool PorVendedor,
                                  int? IdTienda, int? IdCaja, string CandadoTienda);

    /// <summary>
    /// Uses one connection for both catalogs. When the Ventas table has no IdCaja column, the
    /// register lookup is disabled rather than filled, because Leer would not filter by register
    /// anyway.
    /// </summary>
    private void CargarLookups()
    {
        using var cnn = SqlConnectionFactory.OpenNew(nameof(CargarLookups));

        DataTable tiendas = Catalogo(cnn, "SELECT IdTienda AS Id, Nombre FROM dbo.Tiendas ORDER BY Nombre");
        // The store catalog is passed through FranquiciaReportGuard before binding, so the lookup
        // offers only the rows left in the table after that call.
        FranquiciaReportGuard.FiltrarCatalogoTiendas(tiendas, "Id");
        lkpTienda.Properties.DataSource = tiendas;

        if (ReporteFiltros.ColExiste(cnn, "Ventas", "IdCaja"))
            lkpCaja.Properties.DataSource = Catalogo(cnn,
                "SELECT IdCaja AS Id, N'Caja ' + CAST(IdCaja AS nvarchar(10)) AS Nombre FROM dbo.Cajas ORDER BY IdCaja");
        else
            lkpCaja.Enabled = false;
    }

    /// <summary>
    /// Runs the given fixed query on the caller's already open connection and returns every row in
    /// a new DataTable.
    /// </summary>
    private static DataTable Catalogo(SqlConnection cnn, string sql)
    {
        DataTable dt = new();
        using var da = new SqlDataAdapter(sql, cnn);
        da.Fill(dt);
        return dt;
    }

    /// <summary>
    /// Index 0 is "Usuario (login)", the designer's default, and index 1 is "Vendedor"; any other
    /// index counts as by-user.
    /// </summary>
    private bool PorVendedor() => cboModo.SelectedIndex == 1;

    /// <summary>
    /// Does nothing before the first successful query, while the grid has no data source.
    /// </summary>
    private void cboModo_SelectedIndexChanged(object sender, EventArgs e)
    {
        // El resultado depende del modo: se limpia la tabla para que no quede una
        // tabla "por usuario" estando en "Vendedor".
        if (grid.DataSource == null) return;

        grid.DataSource = null;
        Estado(PorVendedor()
            ? "Presione Consultar para ver las ventas por vendedor."
            : "Presione Consultar para ver las ventas por usuario (cajero).");
    }

    // ── Consulta ─────────────────────────────────────────────────────────────
    private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

    private void btnCerrar_Click(object sender, EventArgs e) => Close();

    /// <summary>
    /// async void because it is started from a click handler. Exceptions are caught here, since
    /// nothing else would observe them.
    /// </summary>
    private async void Consultar()
    {
        if (_consultando) return;

        // Either DateEdit can be cleared to null, so both values are pattern-checked before use.
        if (dtDesde.EditValue is not DateTime desde || dtHasta.EditValue is not DateTime hasta)
        {
            XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Only the dates are compared, so the same day in both fields is a valid one-day period.
        if (hasta.Date < desde.Date)
        {
            XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // All control values are read here on the UI thread. A lookup left on "(Todas)" gives null
        // through Val, which the SQL reads as "no filter".
        Filtros f = new(desde.Date, hasta.Date, PorVendedor(),
            Val(lkpTienda.EditValue), Val(lkpCaja.EditValue),
            ReporteFiltros.FiltroTiendaCandado("v.IdTienda"));

        _consultando = true;
        btnConsultar.Enabled = false;
        btnConsultar.Text = "Consultando…";
        UseWaitCursor = true;
        Estado("Consultando las ventas del periodo…");

        try
        {
            // The await resumes on the UI thread, so Pintar may touch controls. The form may have
            // been closed while the query ran, hence the IsDisposed check.
            Resultado r = await Task.Run(() => Leer(f));
            if (IsDisposed) return;
            Pintar(r);
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            grid.DataSource = null;
            string folio = ErroresUi.Mostrar(this, "ProductividadVendedoresFrm.Consultar",
                "No se pudieron consultar las ventas por vendedor del periodo.", ex,
                $"desde {f.Desde:yyyy-MM-dd} hasta {f.Hasta:yyyy-MM-dd} {(f.PorVendedor ? "por vendedor" : "por usuario")}");
            Estado($"No se pudo consultar (folio {folio}). Revise la conexión y vuelva a presionar Consultar.",
                ColorSemantico.Neutro);
        }
        finally
        {
            // Cleared even when the form is disposed. The button and cursor are restored only
            // while the controls still exist.
            _consultando = false;
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                btnConsultar.Text = TextoConsultar;
                btnConsultar.Enabled = true;
            }
        }
    }

    /// <summary>Hilo de fondo. Nada de leer propiedades de controles aquí.</summary>
    private static Resultado Leer(Filtros f)
    {
        // Opens its own connection because it runs on a pool thread, not the one CargarLookups
        // used.
        using var cnn = SqlConnectionFactory.OpenNew(nameof(Leer));

        bool capturaDisponible = ReporteFiltros.ColExiste(cnn, "Ventas", "FechaInicioCaptura");

        // ── Modo por vendedor ────────────────────────────────────────────────
        //
        // Agrupa contra el catálogo de `Vendedores`; una venta sin vendedor cae en
        // "(Sin vendedor)". En una base sin la columna IdVendedor (sin V217) se
        // consulta por usuario y se avisa al pintar.
        bool porVendedor = f.PorVendedor;
        bool sinVendedorEnBase = false;
        // When by-seller is asked for but the column is missing, the query quietly falls back to
        // by-user. The flag is returned so Pintar can tell the user.
        if (porVendedor && !ReporteFiltros.ColExiste(cnn, "Ventas", "IdVendedor"))
        {
            sinVendedorEnBase = true;
            porVendedor = false;
        }

        // The same expression is used in SELECT and GROUP BY, so rows with no seller all fall into
        // one "(Sin vendedor)" group.
        string nombre = porVendedor
            ? "ISNULL(vd.Nombre, N'(Sin vendedor)')"
            : "u.Nombre";
        // By-seller uses a LEFT JOIN to keep sales with no seller. By-user uses an INNER JOIN,
        // which leaves out sales whose IdUsuario has no row in Usuarios.
        string join = porVendedor
            ? "LEFT JOIN Vendedores vd ON vd.IdVendedor = v.IdVendedor"
            : "INNER JOIN Usuarios u ON u.IdUsuario = v.IdUsuario";

        // ── Tiempo de captura ────────────────────────────────────────────────
        string promCaptura = capturaDisponible
            ? @"AVG(CASE WHEN v.FechaInicioCaptura IS NOT NULL
                                  AND DATEDIFF(SECOND, v.FechaInicioCaptura, CAST(v.Fecha AS DATETIME) + CAST(v.Hora AS DATETIME)) BETWEEN 0 AND 86400
                             THEN DATEDIFF(SECOND, v.FechaInicioCaptura, CAST(v.Fecha AS DATETIME) + CAST(v.Hora AS DATETIME))
                        END)"
            : "CAST(NULL AS INT)";

        // The register condition is added only when the column exists. With a null @IdCaja it
        // matches every row.
        string filtroCaja = ReporteFiltros.ColExiste(cnn, "Ventas", "IdCaja")
            ? "AND (@IdCaja IS NULL OR v.IdCaja = @IdCaja)"
            : "";

        // TotalVentas en decimal(18,2) a la salida, para que la cuadrícula no
        // muestre decimales de sobra en los tickets promedio.
        using var cmd = new SqlCommand($@"
SELECT
    {nombre}                                                    AS Nombre,
    CAST(SUM(ISNULL(v.Total,0)) AS DECIMAL(18,2))                  AS TotalVentas,
    COUNT(v.IdVenta)                                              AS NumVentas,
    CAST(SUM(ISNULL(v.Total,0)) / NULLIF(COUNT(v.IdVenta),0) AS DECIMAL(18,2)) AS TicketProm,
    {promCaptura}                                                   AS SegCaptura
FROM Ventas v
{join}
WHERE ISNULL(v.Cancelada,0) = 0
  AND v.Fecha >= @desde AND v.Fecha < DATEADD(DAY, 1, @hasta)
  AND (@IdTienda IS NULL OR v.IdTienda = @IdTienda)
  {f.CandadoTienda}
  {filtroCaja}
GROUP BY {nombre}
ORDER BY TotalVentas DESC", cnn);

        // @hasta is a date at midnight and the WHERE uses Fecha < @hasta + 1 day, so sales on the
        // whole "Hasta" day are included.
        cmd.Parameters.AddWithValue("@desde", f.Desde);
        cmd.Parameters.AddWithValue("@hasta", f.Hasta);
        cmd.Parameters.AddWithValue("@IdTienda", f.IdTienda ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@IdCaja", f.IdCaja ?? (object)DBNull.Value);

        // Only sales that are not cancelled are counted, with a null Cancelada treated as not
        // cancelled.
        DataTable dt = ConsultaSqlDiag.Llenar(cmd, nameof(ProductividadVendedoresFrm));

        // Tiempo de captura como "mm:ss"; el número crudo (SegCaptura) queda oculto.
        dt.Columns.Add("TiempoCaptura", typeof(string));
        // Capture time is averaged only over sales with a start time whose gap to Fecha+Hora is 0
        // to 86400 seconds. Sales outside that range still count toward totals but not toward the
        // average.
        foreach (DataRow row in dt.Rows)
        {
            // Null when no sale in the group had a usable interval, or when the column is missing
            // and the query selected a NULL constant.
            if (row["SegCaptura"] == DBNull.Value) { row["TiempoCaptura"] = "N/D"; continue; }
            // Minutes are not wrapped into hours. An average of 125.6 s rounds to 126 and shows
            // "02:06"; 3725 s shows "62:05".
            int seg = Convert.ToInt32(Math.Round(Convert.ToDouble(row["SegCaptura"])));
            row["TiempoCaptura"] = $"{seg / 60:00}:{seg % 60:00}";
        }

        // porVendedor here is the mode actually used, which may differ from the one requested in
        // f.
        return new Resultado(dt, porVendedor, sinVendedorEnBase, capturaDisponible);
    }

    private sealed record Resultado(DataTable Tabla, bool PorVendedor, bool SinVendedorEnBase, bool TieneCaptura);

    /// <summary>
    /// Arma la grilla y los totales después de la consulta de fondo:
    ///
    ///   Columnas: Nombre (vendedor/usuario) | Total Ventas $ | Total Ventas # |
    ///             Ticket Promedio $ | Tiempo de Captura
    ///
    /// Los totales se buscan por nombre de columna.
    /// </summary>
    private void Pintar(Resultado r)
    {
        // Binding a new table and calling PopulateColumns rebuilds the columns, so captions, order
        // and formats must be set again on every query.
        DataTable dt = r.Tabla;
        grid.DataSource = dt;
        view.PopulateColumns();

        ConfigurarColumna("Nombre", r.PorVendedor ? "Vendedor" : "Usuario", null, 0);
        ConfigurarColumna("TotalVentas", "Total Ventas $", Dinero, 1);
        ConfigurarColumna("NumVentas", "Total Ventas #", "n0", 2);
        ConfigurarColumna("TicketProm", "Ticket Promedio", Dinero, 3);
        ConfigurarColumna("TiempoCaptura", "Tiempo de Captura", null, 4);

        // Los segundos crudos quedan ocultos para que la grilla muestre
        // exactamente las cinco columnas pedidas.
        var cSeg = view.Columns["SegCaptura"];
        // Nothing else has to change if the column is missing.
        if (cSeg != null) cSeg.Visible = false;

        view.BestFitColumns();
        GridViewHelper.AplicarTodasMejoras(view);

        if (r.SinVendedorEnBase)
            XtraMessageBox.Show(this,
                "Esta base todavía no separa al vendedor del cajero (migración V217). Se muestra por usuario.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);

        // The fallback notice is shown before this check, so it also appears when the period has
        // no sales.
        if (dt.Rows.Count == 0)
        {
            Estado("No hay ventas en el periodo y los filtros elegidos.");
            return;
        }

        // Summed from the grid's table, so the totals match exactly the rows shown.
        decimal totalGeneral = dt.AsEnumerable().Sum(x => x.Field<decimal?>("TotalVentas") ?? 0m);
        long totalVentasGeneral = dt.AsEnumerable().Sum(x => Convert.ToInt64(x["NumVentas"]));

        // Ticket global = total vendido / número de ventas
        string ticket = totalVentasGeneral > 0
            ? Math.Round(totalGeneral / totalVentasGeneral, 2).ToString(Dinero)
            : "sin ventas que promediar";

        // Empty when capture time is available, so the status line then ends after the global
        // ticket.
        string captura = r.TieneCaptura ? "" : "   ·   Tiempo de captura: no disponible en esta base (falta la migración V198)";
        Estado($"Total vendido: {totalGeneral.ToString(Dinero)}   ·   Ventas: {totalVentasGeneral:N0}   ·   Ticket global: {ticket}{captura}");
    }

    /// <summary>
    /// Looks the column up by field name and does nothing if it is missing. Only a non-empty format
    /// switches the column to numeric display.
    /// </summary>
    private void ConfigurarColumna(string campo, string caption, string? formato, int visibleIndex)
    {
        var c = view.Columns[campo];
        if (c == null) return;
        c.Caption = caption;
        c.VisibleIndex = visibleIndex;
        if (!string.IsNullOrEmpty(formato))
        {
            c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            c.DisplayFormat.FormatString = formato;
        }
    }

    // ── Utilidades ───────────────────────────────────────────────────────────
    private static int? Val(object? v)
    {
        if (v == null || v == DBNull.Value) return null;
        return int.TryParse(v.ToString(), out int n) ? n : (int?)null;
    }

    /// <summary>Cambia el texto del estado.</summary>
    private void Estado(string texto, Color? tono = null)
    {
        // With no color given, the label goes back to its default colors, so an earlier error tint
        // does not carry over to later messages.
        lblEstado.Text = texto;

        if (tono is Color baseColor)
        {
            // The base color is turned by ColorSemantico.Suave into a background and text pair.
            var (fondo, texto2) = ColorSemantico.Suave(baseColor);
            lblEstado.Appearance.BackColor = fondo;
            lblEstado.Appearance.ForeColor = texto2;
            lblEstado.Appearance.Options.UseBackColor = true;
            lblEstado.Appearance.Options.UseForeColor = true;
        }
        else
        {
            lblEstado.Appearance.Options.UseBackColor = false;
            lblEstado.Appearance.Options.UseForeColor = false;
        }
    }

    /// <summary>
    /// Releases the components container when present, then lets the base form dispose its child
    /// controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the filter bar and grid. The grid is added to Controls first, then the docked filter
    /// bar and status label. That order lets the Top and Bottom controls take their space first, so
    /// the Fill grid takes what is left.
    /// </summary>
    private void InitializeComponent()
    {
        flpFiltros = new FlowLayoutPanel();
        tlpDesde = new TableLayoutPanel();
        lblDesde = new LabelControl();
        dtDesde = new DateEdit();
        tlpHasta = new TableLayoutPanel();
        lblHasta = new LabelControl();
        dtHasta = new DateEdit();
        tlpVerPor = new TableLayoutPanel();
        lblVerPor = new LabelControl();
        cboModo = new ComboBoxEdit();
        tlpTienda = new TableLayoutPanel();
        lblTienda = new LabelControl();
        lkpTienda = new LookUpEdit();
        tlpCaja = new TableLayoutPanel();
        lblCaja = new LabelControl();
        lkpCaja = new LookUpEdit();
        btnConsultar = new SimpleButton();
        btnCerrar = new SimpleButton();
        lblEstado = new LabelControl();
        grid = new GridControl();
        view = new GridView();
        flpFiltros.SuspendLayout();
        tlpDesde.SuspendLayout();
        ((ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).BeginInit();
        ((ISupportInitialize)dtDesde.Properties).BeginInit();
        tlpHasta.SuspendLayout();
        ((ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).BeginInit();
        ((ISupportInitialize)dtHasta.Properties).BeginInit();
        tlpVerPor.SuspendLayout();
        ((ISupportInitialize)cboModo.Properties).BeginInit();
        tlpTienda.SuspendLayout();
        ((ISupportInitialize)lkpTienda.Properties).BeginInit();
        tlpCaja.SuspendLayout();
        ((ISupportInitialize)lkpCaja.Properties).BeginInit();
        ((ISupportInitialize)grid).BeginInit();
        ((ISupportInitialize)view).BeginInit();
        SuspendLayout();
        //
        // flpFiltros
        //
        flpFiltros.AutoSize = true;
        flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpFiltros.Controls.Add(tlpDesde);
        flpFiltros.Controls.Add(tlpHasta);
        flpFiltros.Controls.Add(tlpVerPor);
        flpFiltros.Controls.Add(tlpTienda);
        flpFiltros.Controls.Add(tlpCaja);
        flpFiltros.Controls.Add(btnConsultar);
        flpFiltros.Controls.Add(btnCerrar);
        flpFiltros.Dock = DockStyle.Top;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Padding = new Padding(6, 4, 6, 4);
        flpFiltros.TabIndex = 0;
        //
        // tlpDesde
        //
        tlpDesde.Anchor = AnchorStyles.Left;
        tlpDesde.AutoSize = true;
        tlpDesde.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpDesde.ColumnCount = 2;
        tlpDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpDesde.Controls.Add(lblDesde, 0, 0);
        tlpDesde.Controls.Add(dtDesde, 1, 0);
        tlpDesde.Margin = new Padding(0, 3, 12, 3);
        tlpDesde.Name = "tlpDesde";
        tlpDesde.RowCount = 1;
        tlpDesde.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpDesde.TabIndex = 0;
        //
        // lblDesde
        //
        lblDesde.Anchor = AnchorStyles.Left;
        lblDesde.Margin = new Padding(0, 3, 6, 3);
        lblDesde.Name = "lblDesde";
        lblDesde.TabIndex = 0;
        lblDesde.Text = "Desde:";
        //
        // dtDesde
        //
        dtDesde.Anchor = AnchorStyles.Left;
        dtDesde.EditValue = null;
        dtDesde.Margin = new Padding(0, 3, 0, 3);
        dtDesde.Name = "dtDesde";
        dtDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
        dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        dtDesde.Size = new Size(115, 20);
        dtDesde.TabIndex = 1;
        //
        // tlpHasta
        //
        tlpHasta.Anchor = AnchorStyles.Left;
        tlpHasta.AutoSize = true;
        tlpHasta.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpHasta.ColumnCount = 2;
        tlpHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpHasta.Controls.Add(lblHasta, 0, 0);
        tlpHasta.Controls.Add(dtHasta, 1, 0);
        tlpHasta.Margin = new Padding(0, 3, 12, 3);
        tlpHasta.Name = "tlpHasta";
        tlpHasta.RowCount = 1;
        tlpHasta.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpHasta.TabIndex = 1;
        //
        // lblHasta
        //
        lblHasta.Anchor = AnchorStyles.Left;
        lblHasta.Margin = new Padding(0, 3, 6, 3);
        lblHasta.Name = "lblHasta";
        lblHasta.TabIndex = 0;
        lblHasta.Text = "Hasta:";
        //
        // dtHasta
        //
        dtHasta.Anchor = AnchorStyles.Left;
        dtHasta.EditValue = null;
        dtHasta.Margin = new Padding(0, 3, 0, 3);
        dtHasta.Name = "dtHasta";
        dtHasta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
        dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        dtHasta.Size = new Size(115, 20);
        dtHasta.TabIndex = 1;
        //
        // tlpVerPor
        //
        tlpVerPor.Anchor = AnchorStyles.Left;
        tlpVerPor.AutoSize = true;
        tlpVerPor.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpVerPor.ColumnCount = 2;
        tlpVerPor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpVerPor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpVerPor.Controls.Add(lblVerPor, 0, 0);
        tlpVerPor.Controls.Add(cboModo, 1, 0);
        tlpVerPor.Margin = new Padding(0, 3, 12, 3);
        tlpVerPor.Name = "tlpVerPor";
        tlpVerPor.RowCount = 1;
        tlpVerPor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpVerPor.TabIndex = 2;
        //
        // lblVerPor
        //
        lblVerPor.Anchor = AnchorStyles.Left;
        lblVerPor.Margin = new Padding(0, 3, 6, 3);
        lblVerPor.Name = "lblVerPor";
        lblVerPor.TabIndex = 0;
        lblVerPor.Text = "Ver por:";
        //
        // cboModo
        //
        cboModo.Anchor = AnchorStyles.Left;
        cboModo.EditValue = "Usuario (login)";
        cboModo.Margin = new Padding(0, 3, 0, 3);
        cboModo.Name = "cboModo";
        cboModo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        cboModo.Properties.Items.AddRange(new object[] { "Usuario (login)", "Vendedor" });
        cboModo.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        cboModo.Size = new Size(140, 20);
        cboModo.TabIndex = 1;
        cboModo.SelectedIndexChanged += cboModo_SelectedIndexChanged;
        //
        // tlpTienda
        //
        tlpTienda.Anchor = AnchorStyles.Left;
        tlpTienda.AutoSize = true;
        tlpTienda.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpTienda.ColumnCount = 2;
        tlpTienda.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpTienda.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpTienda.Controls.Add(lblTienda, 0, 0);
        tlpTienda.Controls.Add(lkpTienda, 1, 0);
        tlpTienda.Margin = new Padding(0, 3, 12, 3);
        tlpTienda.Name = "tlpTienda";
        tlpTienda.RowCount = 1;
        tlpTienda.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpTienda.TabIndex = 3;
        //
        // lblTienda
        //
        lblTienda.Anchor = AnchorStyles.Left;
        lblTienda.Margin = new Padding(0, 3, 6, 3);
        lblTienda.Name = "lblTienda";
        lblTienda.TabIndex = 0;
        lblTienda.Text = "Tienda:";
        //
        // lkpTienda
        //
        lkpTienda.Anchor = AnchorStyles.Left;
        lkpTienda.Margin = new Padding(0, 3, 0, 3);
        lkpTienda.Name = "lkpTienda";
        lkpTienda.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        lkpTienda.Properties.DisplayMember = "Nombre";
        lkpTienda.Properties.NullText = "(Todas)";
        lkpTienda.Properties.ValueMember = "Id";
        lkpTienda.Size = new Size(180, 20);
        lkpTienda.TabIndex = 1;
        //
        // tlpCaja
        //
        tlpCaja.Anchor = AnchorStyles.Left;
        tlpCaja.AutoSize = true;
        tlpCaja.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCaja.ColumnCount = 2;
        tlpCaja.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCaja.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCaja.Controls.Add(lblCaja, 0, 0);
        tlpCaja.Controls.Add(lkpCaja, 1, 0);
        tlpCaja.Margin = new Padding(0, 3, 12, 3);
        tlpCaja.Name = "tlpCaja";
        tlpCaja.RowCount = 1;
        tlpCaja.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCaja.TabIndex = 4;
        //
        // lblCaja
        //
        lblCaja.Anchor = AnchorStyles.Left;
        lblCaja.Margin = new Padding(0, 3, 6, 3);
        lblCaja.Name = "lblCaja";
        lblCaja.TabIndex = 0;
        lblCaja.Text = "Caja:";
        //
        // lkpCaja
        //
        lkpCaja.Anchor = AnchorStyles.Left;
        lkpCaja.Margin = new Padding(0, 3, 0, 3);
        lkpCaja.Name = "lkpCaja";
        lkpCaja.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        lkpCaja.Properties.DisplayMember = "Nombre";
        lkpCaja.Properties.NullText = "(Todas)";
        lkpCaja.Properties.ValueMember = "Id";
        lkpCaja.Size = new Size(180, 20);
        lkpCaja.TabIndex = 1;
        //
        // btnConsultar
        //
        btnConsultar.Anchor = AnchorStyles.Left;
        btnConsultar.Margin = new Padding(0, 3, 12, 3);
        btnConsultar.Name = "btnConsultar";
        btnConsultar.Size = new Size(110, 28);
        btnConsultar.TabIndex = 5;
        btnConsultar.Text = TextoConsultar;
        btnConsultar.Click += btnConsultar_Click;
        //
        // btnCerrar
        //
        btnCerrar.Anchor = AnchorStyles.Left;
        btnCerrar.Margin = new Padding(0, 3, 12, 3);
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(95, 28);
        btnCerrar.TabIndex = 6;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += btnCerrar_Click;
        //
        // lblEstado
        //
        lblEstado.Appearance.FontStyleDelta = FontStyle.Bold;
        lblEstado.Appearance.Options.UseFont = true;
        lblEstado.Appearance.Options.UseTextOptions = true;
        lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblEstado.Dock = DockStyle.Bottom;
        lblEstado.Name = "lblEstado";
        lblEstado.Padding = new Padding(10, 5, 10, 5);
        lblEstado.TabIndex = 2;
        lblEstado.Text = "Elija el periodo y presione Consultar.";
        //
        // grid
        //
        grid.Dock = DockStyle.Fill;
        grid.MainView = view;
        grid.Name = "grid";
        grid.TabIndex = 1;
        grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
        //
        // view
        //
        view.GridControl = grid;
        view.Name = "view";
        view.OptionsBehavior.Editable = false;
        view.OptionsView.ShowGroupPanel = false;
        //
        // ProductividadVendedoresFrm
        //
        ClientSize = new Size(900, 600);
        Controls.Add(grid);
        Controls.Add(flpFiltros);
        Controls.Add(lblEstado);
        Name = "ProductividadVendedoresFrm";
        StartPosition = FormStartPosition.CenterParent;
        Text = Titulo;
        Load += ProductividadVendedoresFrm_Load;
        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        tlpDesde.ResumeLayout(false);
        tlpDesde.PerformLayout();
        ((ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).EndInit();
        ((ISupportInitialize)dtDesde.Properties).EndInit();
        tlpHasta.ResumeLayout(false);
        tlpHasta.PerformLayout();
        ((ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).EndInit();
        ((ISupportInitialize)dtHasta.Properties).EndInit();
        tlpVerPor.ResumeLayout(false);
        tlpVerPor.PerformLayout();
        ((ISupportInitialize)cboModo.Properties).EndInit();
        tlpTienda.ResumeLayout(false);
        tlpTienda.PerformLayout();
        ((ISupportInitialize)lkpTienda.Properties).EndInit();
        tlpCaja.ResumeLayout(false);
        tlpCaja.PerformLayout();
        ((ISupportInitialize)lkpCaja.Properties).EndInit();
        ((ISupportInitialize)grid).EndInit();
        ((ISupportInitialize)view).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
