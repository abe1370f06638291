/*
 * Builds a purchases-by-supplier report for a chosen date range, either one row per supplier with
 * counts and totals or one row per purchase. Consultar validates the dates and copies the control
 * values into a Filtros record. It then runs Leer on a background thread. Leer checks which
 * optional columns and tables exist, builds the SQL text to match, and fills a DataTable. Pintar
 * then binds that table to the grid, applies money formats and footer sums, and writes a summary
 * line with any notes about data the database lacks. The _consultando flag stops a second query
 * from starting while one is still running.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.CuentasPorPagar;
using IxriZo.Core.Compras;
using IxriZo.Core.Impresion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Consultas;

/// <summary>
/// Reporte de compras por proveedor: qué se le compró a cada proveedor en un periodo,
/// con desglose de Subtotal, IVA, IEPS y Total.
/// <para>
/// • COMPRAS CANCELADAS (<c>ISNULL(Cancelada,0)=1</c>) FUERA: una compra cancelada no
///   es una compra.
/// • FECHA del periodo por <c>CAST(c.Fecha AS date)</c> entre Desde y Hasta (ambos incluidos),
///   sin importar la hora de la compra.
/// • TIENDAS del trabajador: el candado de <c>CandadoCxP</c> se aplica a las compras y al
///   libro de cuentas por pagar.
/// • IEPS: si la columna no existe en la base, la expresión de
///   <c>DesgloseDocumentoAlmacen</c> la resuelve sin romper la consulta.
/// • CxP (<c>MovimientosProveedores</c>): solo movimientos activos cuando la columna
///   <c>Activo</c> existe. El SIGNO de cada movimiento lo da
///   <c>CuentasPagarSaldoCalculo</c>.
/// </para>
/// <para>
/// AGRUPAR puede ser por PROVEEDOR (una fila por proveedor: número de compras y
/// totales) o en DETALLE (una fila por compra). Ambos preguntan directo a SQL y usan las
/// cláusulas de <see cref="ReporteFiltros"/>.
/// </para>
/// </summary>
public sealed class FrmReporteComprasProveedor : XtraForm
{
    private const string Titulo = "Compras por Proveedor";
    /// <summary>
    /// Button caption restored in Consultar's finally block after the temporary "Consultando…"
    /// text.
    /// </summary>
    private const string TextoConsultar = "Consultar";

    /// <summary>
    /// Set and cleared only on the UI thread, around the awaited query, so a double click cannot
    /// start two overlapping reads.
    /// </summary>
    private bool _consultando;

    private System.ComponentModel.IContainer components;
    private FlowLayoutPanel flpFiltros;
    private TableLayoutPanel tlpCeldaDesde;
    private LabelControl lblDesde;
    private DateEdit dtDesde;
    private TableLayoutPanel tlpCeldaHasta;
    private LabelControl lblHasta;
    private DateEdit dtHasta;
    private TableLayoutPanel tlpCeldaAgrupar;
    private LabelControl lblAgrupar;
    private ComboBoxEdit cboAgrupar;
    private CheckEdit chkSoloSaldo;
    private TableLayoutPanel tlpCeldaProveedores;
    private LabelControl lblProveedores;
    private CheckedComboBoxEdit cboProveedores;
    private SimpleButton btnConsultar;
    private LabelControl lblResumen;
    private GridControl grid;
    private GridView view;

    /// <summary>
    /// Runs after InitializeComponent, so the date editors already exist; it overwrites the null
    /// EditValue the designer code sets.
    /// </summary>
    private void ConfigurarUi()
    {
        DateTime hoy = HorarioSistema.Ahora().Date;
        // Por defecto el periodo es el mes en curso.
        dtDesde.EditValue = new DateTime(hoy.Year, hoy.Month, 1);
        dtHasta.EditValue = hoy;
        UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    /// <summary>
    /// Snapshot of every control value the query needs, taken on the UI thread so Leer never
    /// touches controls from the background thread.
    /// </summary>
    private sealed record Filtros(
        DateTime Desde, DateTime Hasta,
        bool AlDetalle, bool SoloSaldo,
        List<int> Proveedores,
        CandadoCxP Candado);

    /// <summary>Resultado de la consulta: la tabla, si la base tiene el libro de CxP y si guarda el saldo por compra.</summary>
    private sealed record Resultado(DataTable Tabla, bool HayLibro, bool HayPendiente);

    public FrmReporteComprasProveedor()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>
    /// A failure here only shows an error; the form stays open, and the supplier filter may then
    /// have nothing to pick.
    /// </summary>
    private void FrmReporteComprasProveedor_Load(object sender, EventArgs e)
    {
        try
        {
            ReporteFiltros.CargarProveedoresDeSusTiendas(cboProveedores);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, nameof(FrmReporteComprasProveedor) + ".Load",
                "No se pudieron cargar los proveedores del filtro.", ex);
        }
    }

    private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

    /// <summary>
    /// La consulta corre en hilo de fondo para no congelar la ventana. El periodo va por
    /// PARÁMETROS; los proveedores, las tiendas del trabajador y la agrupación van armados
    /// como SQL porque vienen de opciones y de <see cref="ReporteFiltros"/>, nunca de
    /// texto escrito a mano.
    /// </summary>
    private async void Consultar()
    {
        if (_consultando) return;

        // An empty editor has a null EditValue, which fails the pattern match and lands here
        // instead of throwing.
        if (!(dtDesde.EditValue is DateTime desde) || !(dtHasta.EditValue is DateTime hasta))
        {
            XtraMessageBox.Show(this,
                "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Only the dates are compared, so Desde and Hasta on the same day is a valid one-day
        // period.
        if (hasta.Date < desde.Date)
        {
            XtraMessageBox.Show(this,
                "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // SelectedIndex 1 is the second item, "Detalle (compra a compra)", in the order
        // InitializeComponent adds them; any other index, including -1, gives the grouped report.
        var f = new Filtros(
            desde.Date,
            hasta.Date,
            cboAgrupar.SelectedIndex == 1,
            chkSoloSaldo.Checked,
            ReporteFiltros.Seleccionados(cboProveedores),
            CandadoCxP.Armar());

        // The busy state is set before the await and undone in finally, whether Leer succeeds or
        // throws.
        _consultando = true;
        btnConsultar.Enabled = false;
        btnConsultar.Text = "Consultando…";
        lblResumen.Text = "Consultando…";
        UseWaitCursor = true;
        try
        {
            // Leer runs on the thread pool; the code after the await resumes on the UI thread,
            // which is why it can touch controls.
            Resultado res = await Task.Run(() => Leer(f));

            // The window may have been closed while the query ran; painting a disposed form would
            // throw.
            if (IsDisposed) return;
            Pintar(res, f);
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            grid.DataSource = null;
            // The folio returned by the error dialog is repeated in the summary label so the user
            // can quote it.
            string folio = ErroresUi.Mostrar(this, nameof(FrmReporteComprasProveedor) + ".Consultar",
                "No se pudieron consultar las compras por proveedor del periodo.", ex,
                $"desde {f.Desde:yyyy-MM-dd} hasta {f.Hasta:yyyy-MM-dd}, detalle {f.AlDetalle}");
            lblResumen.Text = $"No se pudo consultar (folio {folio}). Vuelva a presionar Consultar.";
        }
        finally
        {
            // Cleared even when the form is disposed, so the flag never stays stuck on true.
            _consultando = false;
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                btnConsultar.Text = TextoConsultar;
                btnConsultar.Enabled = true;
            }
        }
    }

    // ------------------------------------------------------------------ datos

    private static Resultado Leer(Filtros f)
    {
        // One connection per query, opened here and disposed when Leer returns. The column checks,
        // the CxP lock and the final fill all use it.
        using var cn = SqlConnectionFactory.OpenNew(nameof(Leer));

        // Proveedores elegidos y candado de tiendas del trabajador (compras y libro de CxP).
        string sqlProv = ReporteFiltros.InClause("c.IdProveedor", f.Proveedores);
        ClausulasCxP cxp = f.Candado.Resolver(cn);

        // Columnas OPCIONALES: «Ieps» y «SaldoPendiente» (el saldo de cada compra).
        // Ambas se detectan antes de armar el SELECT.
        bool hayIeps = ReporteFiltros.ColExiste(cn, "Compras", "Ieps");

        string sqlIva = DesgloseDocumentoAlmacen.ExpresionIvaSql("c", hayIeps);
        string sqlIeps = DesgloseDocumentoAlmacen.ExpresionIepsSql("c", hayIeps);

        bool hayPendiente = ReporteFiltros.ColExiste(cn, "Compras", "SaldoPendiente");
        // A null SaldoPendiente falls back to the purchase Total. When the column is missing, a
        // typed NULL keeps the detail result's shape the same.
        string sqlPendiente = hayPendiente
            ? "ISNULL(c.SaldoPendiente, c.Total)"
            : "CAST(NULL AS decimal(18,2))";

        // La CxP es del PROVEEDOR: «MovimientosProveedores» es un libro único.
        bool hayLibro = ReporteFiltros.TablaExiste(cn, "MovimientosProveedores")
            && ReporteFiltros.ColExiste(cn, "MovimientosProveedores", "IdProveedor")
            && ReporteFiltros.ColExiste(cn, "MovimientosProveedores", "TipoMovimiento")
            && ReporteFiltros.ColExiste(cn, "MovimientosProveedores", "Monto");

        string sqlConcepto = hayLibro && ReporteFiltros.ColExiste(cn, "MovimientosProveedores", "Concepto")
            ? "mp.Concepto" : "CAST(NULL AS NVARCHAR(50))";
        // Without an Activo column every ledger row counts; "1 = 1" keeps the WHERE clause valid.
        string sqlActivo = hayLibro && ReporteFiltros.ColExiste(cn, "MovimientosProveedores", "Activo")
            ? "ISNULL(mp.Activo, 1) = 1" : "1 = 1";
        string sqlSaldo = CuentasPagarSaldoCalculo.ExpresionSaldoSql(sqlConcepto, "mp.TipoMovimiento", "mp.Monto");

        string sql;
        if (f.AlDetalle)
        {
            // UNA fila por compra. «CAST(c.Fecha AS date)» recorta la hora para que
            // ambos extremos del periodo entren completos.
            string filtroSaldo = f.SoloSaldo && hayPendiente ? $" AND {sqlPendiente} > 0" : "";
            sql = $@"
                SELECT c.Folio, CAST(c.Fecha AS date) AS Fecha, ISNULL(p.Nombre,'(Sin proveedor)') AS Proveedor,
                       CAST(c.Subtotal AS decimal(18,2)) AS Subtotal, CAST({sqlIva} AS decimal(18,2)) AS IVA,
                       CAST({sqlIeps} AS decimal(18,2)) AS IEPS,
                       CAST(c.Total AS decimal(18,2)) AS Total, CAST({sqlPendiente} AS decimal(18,2)) AS [{ColPendienteCompra}]
                 FROM dbo.Compras c LEFT JOIN dbo.Proveedores p ON p.IdProveedor = c.IdProveedor
                 WHERE ISNULL(c.Cancelada,0)=0 AND CAST(c.Fecha AS date) BETWEEN @desde AND @hasta{sqlProv}{cxp.Compras}{filtroSaldo}
                 ORDER BY c.Fecha DESC, c.Folio DESC";
        }
        else
        {
            // UNA fila por proveedor. El saldo del libro va POR PROVEEDOR: es el saldo
            // DE HOY con el proveedor, no el de lo comprado en el periodo, y así se
            // rotula en la rejilla.
            string join = hayLibro
                ? $@"LEFT JOIN (SELECT mp.IdProveedor, SUM({sqlSaldo}) AS Saldo
                                    FROM dbo.MovimientosProveedores mp
                                    WHERE {sqlActivo}{cxp.Libro}
                                    GROUP BY mp.IdProveedor) lib ON lib.IdProveedor = g.IdProveedor"
                : "";
            string colSaldo = hayLibro
                ? $", CAST(ISNULL(lib.Saldo, 0) AS decimal(18,2)) AS [{ColSaldoProveedor}]"
                : "";
            // This WHERE runs after the join on grouped rows. Suppliers with no ledger rows get
            // ISNULL 0 and are dropped when only balances are wanted.
            string filtroSaldo = f.SoloSaldo && hayLibro ? " WHERE ISNULL(lib.Saldo, 0) > 0" : "";

            sql = $@"
                SELECT ISNULL(p.Nombre,'(Sin proveedor)') AS Proveedor, g.Compras, g.Subtotal, g.IVA, g.IEPS, g.Total{colSaldo}
                 FROM (SELECT c.IdProveedor, COUNT(*) AS Compras,
                              CAST(SUM(c.Subtotal) AS decimal(18,2)) AS Subtotal, CAST(SUM({sqlIva}) AS decimal(18,2)) AS IVA,
                              CAST(SUM({sqlIeps}) AS decimal(18,2)) AS IEPS, CAST(SUM(c.Total) AS decimal(18,2)) AS Total
                       FROM dbo.Compras c
                       WHERE ISNULL(c.Cancelada,0)=0 AND CAST(c.Fecha AS date) BETWEEN @desde AND @hasta{sqlProv}{cxp.Compras}
                       GROUP BY c.IdProveedor) g
                 LEFT JOIN dbo.Proveedores p ON p.IdProveedor = g.IdProveedor
                 {join}{filtroSaldo}
                 ORDER BY g.Total DESC";
        }

        var tabla = new DataTable();
        using (var cmd = new SqlCommand(sql, cn))
        {
            // The dates go as parameters; Hasta is a date at midnight, but the CAST to date in the
            // SQL still keeps purchases made later that day.
            cmd.Parameters.AddWithValue("@desde", f.Desde);
            cmd.Parameters.AddWithValue("@hasta", f.Hasta);
            new SqlDataAdapter(cmd).Fill(tabla);
        }

        return new Resultado(tabla, hayLibro, hayPendiente);
    }

    // ------------------------------------------------------------------ resultado

    private void Pintar(Resultado res, Filtros f)
    {
        // PopulateColumns rebuilds the columns from the new table on each query, so every format
        // and summary below is applied again each time.
        DataTable tabla = res.Tabla;
        grid.DataSource = tabla;
        view.PopulateColumns();

        if (view.Columns["Fecha"] is GridColumn colFecha)
        {
            colFecha.DisplayFormat.FormatType = FormatType.DateTime;
            colFecha.DisplayFormat.FormatString = "dd/MM/yyyy";
        }

        // El NÚMERO de compras no es dinero: se suma con formato entero, fuera del
        // ciclo de abajo.
        if (view.Columns["Compras"] is GridColumn colCompras)
        {
            // Whole-number footer sum; it applies only in grouped mode, where the Compras column
            // exists.
            colCompras.Summary.Add(DevExpress.Data.SummaryItemType.Sum, "Compras", "{0:n0}");
        }

        foreach (string campo in new[] { "Subtotal", "IVA", "IEPS", "Total" })
        {
            Dinero(campo, sumar: true);
        }
        // El saldo y el pendiente NO son del periodo: NO llevan TOTAL.
        Dinero(ColSaldoProveedor, sumar: false);
        Dinero(ColPendienteCompra, sumar: false);

        if (view.Columns["Proveedor"] is GridColumn colProv) colProv.Width = 240;
        view.BestFitColumns();

        // Grouped mode only needs the ledger and detail mode only needs SaldoPendiente, so at most
        // one of the two notices is shown.
        string aviso = !f.AlDetalle && !res.HayLibro
            ? "   ·   Sin «Saldo con el proveedor»: esta base no tiene el libro de cuentas por pagar"
            : f.AlDetalle && !res.HayPendiente
                ? "   ·   Sin «Pendiente de esta compra»: esta base no guarda el saldo por compra"
                : "";
        // Appended only when the user asked for balances and the notice says the data for that
        // filter is missing.
        string avisoSaldo = f.SoloSaldo && aviso.Length > 0 ? " («Solo con saldo» no se aplicó)" : "";

        if (tabla.Rows.Count == 0)
        {
            // The "with balance" wording is used only when the filter really ran, meaning
            // SoloSaldo is on and there is no notice.
            lblResumen.Text = (f.SoloSaldo && aviso.Length == 0
                ? f.AlDetalle
                    ? "No hay compras con saldo pendiente en el periodo elegido."
                    : "Ningún proveedor con compras en el periodo elegido tiene saldo por pagar hoy."
                : "No hay compras en el periodo elegido.") + aviso + avisoSaldo;
            return;
        }

        // In detail mode each row is one purchase. In grouped mode the Compras column is summed,
        // so rows with 3 and 5 give 8.
        int compras = 0;
        decimal totales = 0m;
        foreach (DataRow r in tabla.Rows)
        {
            compras += f.AlDetalle ? 1 : (r["Compras"] == DBNull.Value ? 0 : Convert.ToInt32(r["Compras"]));
            totales += r["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Total"]);
        }

        string nota = !f.AlDetalle && res.HayLibro
            ? "   ·   «Saldo con el proveedor» es el de HOY según su estado de cuenta, no el del periodo"
            : "";
        lblResumen.Text = $"Compras: {compras:n0}   ·   Total comprado: {Pesos(totales)}" +
                          (f.Candado.Restringido ? "   ·   Solo las compras de sus tiendas" : "") +
                          nota + aviso + avisoSaldo;
    }

    /// <summary>
    /// Applies peso formatting to a column if it exists. A footer sum is added only when sumar is
    /// true.
    /// </summary>
    private void Dinero(string campo, bool sumar)
    {
        if (view.Columns[campo] is not GridColumn col) return;
        col.DisplayFormat.FormatType = FormatType.Numeric;
        col.DisplayFormat.FormatString = "$#,##0.00";
        if (sumar) col.Summary.Add(DevExpress.Data.SummaryItemType.Sum, campo, "{0:$#,##0.00}");
    }

    /// <summary>Columnas con el saldo y el pendiente de la compra: no son del periodo y no se suman.</summary>
    private const string ColSaldoProveedor = "Saldo con el proveedor";
    private const string ColPendienteCompra = "Pendiente de esta compra";

    /// <summary>Formato de pesos.</summary>
    private static string Pesos(decimal v) => v.ToString("$#,##0.00");

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Controls are added grid first, summary second and filters last. WinForms docks them in
    /// reverse order, so the filter panel takes the top edge, the summary sits under it, and the
    /// grid fills the rest.
    /// </summary>
    private void InitializeComponent()
    {
        flpFiltros = new FlowLayoutPanel();
        tlpCeldaDesde = new TableLayoutPanel();
        lblDesde = new LabelControl();
        dtDesde = new DateEdit();
        tlpCeldaHasta = new TableLayoutPanel();
        lblHasta = new LabelControl();
        dtHasta = new DateEdit();
        tlpCeldaAgrupar = new TableLayoutPanel();
        lblAgrupar = new LabelControl();
        cboAgrupar = new ComboBoxEdit();
        chkSoloSaldo = new CheckEdit();
        tlpCeldaProveedores = new TableLayoutPanel();
        lblProveedores = new LabelControl();
        cboProveedores = new CheckedComboBoxEdit();
        btnConsultar = new SimpleButton();
        lblResumen = new LabelControl();
        grid = new GridControl();
        view = new GridView();
        flpFiltros.SuspendLayout();
        tlpCeldaDesde.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).BeginInit();
        tlpCeldaHasta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).BeginInit();
        tlpCeldaAgrupar.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboAgrupar.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkSoloSaldo.Properties).BeginInit();
        tlpCeldaProveedores.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboProveedores.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)view).BeginInit();
        SuspendLayout();
        //
        // flpFiltros
        //
        flpFiltros.AutoSize = true;
        flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpFiltros.Controls.Add(tlpCeldaDesde);
        flpFiltros.Controls.Add(tlpCeldaHasta);
        flpFiltros.Controls.Add(tlpCeldaAgrupar);
        flpFiltros.Controls.Add(chkSoloSaldo);
        flpFiltros.Controls.Add(tlpCeldaProveedores);
        flpFiltros.Controls.Add(btnConsultar);
        flpFiltros.Dock = DockStyle.Top;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Padding = new Padding(6, 4, 6, 4);
        flpFiltros.TabIndex = 0;
        //
        // tlpCeldaDesde
        //
        tlpCeldaDesde.Anchor = AnchorStyles.Left;
        tlpCeldaDesde.AutoSize = true;
        tlpCeldaDesde.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaDesde.ColumnCount = 2;
        tlpCeldaDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaDesde.Controls.Add(lblDesde, 0, 0);
        tlpCeldaDesde.Controls.Add(dtDesde, 1, 0);
        tlpCeldaDesde.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaDesde.Name = "tlpCeldaDesde";
        tlpCeldaDesde.RowCount = 1;
        tlpCeldaDesde.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaDesde.TabIndex = 0;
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
        // tlpCeldaHasta
        //
        tlpCeldaHasta.Anchor = AnchorStyles.Left;
        tlpCeldaHasta.AutoSize = true;
        tlpCeldaHasta.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaHasta.ColumnCount = 2;
        tlpCeldaHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaHasta.Controls.Add(lblHasta, 0, 0);
        tlpCeldaHasta.Controls.Add(dtHasta, 1, 0);
        tlpCeldaHasta.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaHasta.Name = "tlpCeldaHasta";
        tlpCeldaHasta.RowCount = 1;
        tlpCeldaHasta.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaHasta.TabIndex = 1;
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
        // tlpCeldaAgrupar
        //
        tlpCeldaAgrupar.Anchor = AnchorStyles.Left;
        tlpCeldaAgrupar.AutoSize = true;
        tlpCeldaAgrupar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaAgrupar.ColumnCount = 2;
        tlpCeldaAgrupar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaAgrupar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaAgrupar.Controls.Add(lblAgrupar, 0, 0);
        tlpCeldaAgrupar.Controls.Add(cboAgrupar, 1, 0);
        tlpCeldaAgrupar.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaAgrupar.Name = "tlpCeldaAgrupar";
        tlpCeldaAgrupar.RowCount = 1;
        tlpCeldaAgrupar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaAgrupar.TabIndex = 2;
        //
        // lblAgrupar
        //
        lblAgrupar.Anchor = AnchorStyles.Left;
        lblAgrupar.Margin = new Padding(0, 3, 6, 3);
        lblAgrupar.Name = "lblAgrupar";
        lblAgrupar.TabIndex = 0;
        lblAgrupar.Text = "Agrupar:";
        //
        // cboAgrupar
        //
        cboAgrupar.Anchor = AnchorStyles.Left;
        cboAgrupar.EditValue = "Por proveedor";
        cboAgrupar.Margin = new Padding(0, 3, 0, 3);
        cboAgrupar.Name = "cboAgrupar";
        cboAgrupar.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        cboAgrupar.Properties.Items.AddRange(new object[] { "Por proveedor", "Detalle (compra a compra)" });
        cboAgrupar.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        cboAgrupar.Size = new Size(170, 20);
        cboAgrupar.TabIndex = 1;
        //
        // chkSoloSaldo
        //
        chkSoloSaldo.Anchor = AnchorStyles.Left;
        chkSoloSaldo.Margin = new Padding(0, 3, 12, 3);
        chkSoloSaldo.Name = "chkSoloSaldo";
        chkSoloSaldo.Properties.Caption = "Solo con saldo";
        chkSoloSaldo.Size = new Size(120, 20);
        chkSoloSaldo.TabIndex = 3;
        //
        // tlpCeldaProveedores
        //
        tlpCeldaProveedores.Anchor = AnchorStyles.Left;
        tlpCeldaProveedores.AutoSize = true;
        tlpCeldaProveedores.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaProveedores.ColumnCount = 2;
        tlpCeldaProveedores.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaProveedores.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaProveedores.Controls.Add(lblProveedores, 0, 0);
        tlpCeldaProveedores.Controls.Add(cboProveedores, 1, 0);
        tlpCeldaProveedores.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaProveedores.Name = "tlpCeldaProveedores";
        tlpCeldaProveedores.RowCount = 1;
        tlpCeldaProveedores.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaProveedores.TabIndex = 4;
        //
        // lblProveedores
        //
        lblProveedores.Anchor = AnchorStyles.Left;
        lblProveedores.Margin = new Padding(0, 3, 6, 3);
        lblProveedores.Name = "lblProveedores";
        lblProveedores.TabIndex = 0;
        lblProveedores.Text = "Proveedores:";
        //
        // cboProveedores
        //
        cboProveedores.Anchor = AnchorStyles.Left;
        cboProveedores.Margin = new Padding(0, 3, 0, 3);
        cboProveedores.Name = "cboProveedores";
        cboProveedores.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        cboProveedores.Size = new Size(280, 20);
        cboProveedores.TabIndex = 1;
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
        // lblResumen
        //
        lblResumen.Appearance.FontStyleDelta = FontStyle.Bold;
        lblResumen.Appearance.Options.UseFont = true;
        lblResumen.Appearance.Options.UseTextOptions = true;
        lblResumen.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblResumen.Dock = DockStyle.Top;
        lblResumen.Name = "lblResumen";
        lblResumen.Padding = new Padding(8, 4, 8, 4);
        lblResumen.TabIndex = 1;
        lblResumen.Text = "Elija el periodo y los proveedores, y presione Consultar.";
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
        // FrmReporteComprasProveedor
        //
        ClientSize = new Size(920, 580);
        Controls.Add(grid);
        Controls.Add(lblResumen);
        Controls.Add(flpFiltros);
        Name = "FrmReporteComprasProveedor";
        StartPosition = FormStartPosition.CenterParent;
        Text = Titulo;
        WindowState = FormWindowState.Maximized;
        Load += FrmReporteComprasProveedor_Load;
        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        tlpCeldaDesde.ResumeLayout(false);
        tlpCeldaDesde.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).EndInit();
        tlpCeldaHasta.ResumeLayout(false);
        tlpCeldaHasta.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).EndInit();
        tlpCeldaAgrupar.ResumeLayout(false);
        tlpCeldaAgrupar.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboAgrupar.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkSoloSaldo.Properties).EndInit();
        tlpCeldaProveedores.ResumeLayout(false);
        tlpCeldaProveedores.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboProveedores.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)view).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
