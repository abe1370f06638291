/*
 * Shows, for each article, the quantity sold over a chosen period, the daily sales rate, how many
 * days the current stock lasts at that rate and the annual rotation. Consultar checks the dates
 * and reads the database schema options once, on a background thread, caching them in _esquema. It
 * then builds the warehouse and store filters, refuses to run for franchise-restricted users whose
 * sales cannot be narrowed, and runs the SQL on a background task. LlenarTabla derives the
 * computed columns there, and Pintar binds and formats the result on the UI thread. Ocupado sets
 * _consultando, which blocks overlapping queries, and IsDisposed checks after each await stop work
 * on a closed form.
 */
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Consultas;

/// <summary>
/// Rotación de inventario: para cada artículo, lo vendido en un periodo y los días que alcanza la
/// existencia actual a ese ritmo («cuántos días te dura esto»). La «Rotación anual» (= vendido del periodo
/// × 365 ÷ días ÷ existencia) es la cifra canónica de rotación; «Venta/día» y «Días inventario» son sus
/// dos mitades legibles (días inventario = existencia ÷ venta/día).
/// «En combos» (cuando la consulta la trae) se muestra aparte y no se suma al vendido.
/// </summary>
public sealed class FrmReporteRotacion : XtraForm
{
    private const string Titulo = "Rotación de Inventario";
    private const string TextoConsultar = "Consultar";

    /// <summary>
    /// Schema options cached after the first successful read and never reset, so later queries from
    /// this form reuse them; null means not yet read.
    /// </summary>
    private RotacionSql.Opciones? _esquema;
    /// <summary>
    /// Re-entry guard, set and cleared through Ocupado and cleared again in Consultar's finally
    /// block.
    /// </summary>
    private bool _consultando;

    private System.ComponentModel.IContainer? components;
    private FlowLayoutPanel flpFiltros;
    private TableLayoutPanel tlpCeldaDesde;
    private LabelControl lblDesde;
    private DateEdit dtDesde;
    private TableLayoutPanel tlpCeldaHasta;
    private LabelControl lblHasta;
    private DateEdit dtHasta;
    private CheckEdit chkConExistencia;
    private TableLayoutPanel tlpCeldaAlmacenes;
    private LabelControl lblAlmacenes;
    private CheckedComboBoxEdit cboAlmacenes;
    private SimpleButton btnConsultar;
    private LabelControl lblEstado;
    private GridControl grid;
    private GridView view;

    public FrmReporteRotacion()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Default period is the last 30 days through today, which counts as 31 days under the
        // inclusive count in Consultar.
        var hoy = HorarioSistema.Ahora().Date;
        dtDesde.EditValue = hoy.AddDays(-30);
        dtHasta.EditValue = hoy;

        UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    // ======================= Carga inicial =======================

    private void FrmReporteRotacion_Load(object? sender, EventArgs e)
    {
        try
        {
            // A failure is shown to the user but not rethrown, so the form still opens.
            ReporteFiltros.CargarAlmacenes(cboAlmacenes);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmReporteRotacion.Load",
                "No se pudo cargar la lista de almacenes del filtro.", ex);
        }
    }

    private void btnConsultar_Click(object? sender, EventArgs e) => Consultar();

    // ======================= Consulta =======================

    private async void Consultar()
    {
        // Ignores clicks while a query is running, because the button is disabled only by Ocupado.
        if (_consultando)
        {
            return;
        }

        // Either editor may be empty (EditValue null); then nothing is queried.
        if (dtDesde.EditValue is not DateTime desdeF || dtHasta.EditValue is not DateTime hastaF)
        {
            XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The time part is dropped so the period counts whole calendar days.
        var desde = desdeF.Date;
        var hasta = hastaF.Date;

        if (hasta < desde)
        {
            XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Inclusive day count: desde 1 Mar and hasta 31 Mar give 30 + 1 = 31; the same day on both
        // gives 1.
        var dias = Math.Max(1, (hasta - desde).Days + 1);
        var soloConExistencia = chkConExistencia.Checked;
        // Used only to decide whether Pintar warns that sales could not be narrowed by warehouse.
        var hayAlmacenElegido = ReporteFiltros.Seleccionados(cboAlmacenes).Count > 0;

        // Must run before the first await so a second click finds _consultando already true.
        Ocupado(true);
        Estado("Consultando la rotación del periodo…");

        try
        {
            // El DataTable de resultado sale ya materializado del hilo de fondo;
            // la UI solo lo lee ya listo.
            if (_esquema is null)
            {
                // If this throws, _esquema stays null and the next query tries again.
                var esquemaLeido = await Task.Run(static () => LeerEsquema());
                // Returning here still runs the finally block, which resets _consultando.
                if (IsDisposed) return;
                _esquema = esquemaLeido;
            }
            var esquema = _esquema;

            var filtros = ArmarFiltros(esquema);
            // A franchise-restricted user who cannot have sales narrowed to their stores gets no
            // data rather than totals across all stores.
            if (!PuedeAcotarLaVenta(esquema, filtros))
            {
                grid.DataSource = null;
                Estado("No se puede generar: su usuario está acotado a una franquicia y esta base no guarda la tienda de la venta ni el almacén del movimiento, así que lo vendido no se puede acotar a sus tiendas.", ColorSemantico.Alerta);
                XtraMessageBox.Show(this, "No se puede generar: su usuario está acotado a una franquicia y esta base no guarda la tienda de la venta ni el almacén del movimiento, así que lo vendido no se puede acotar a sus tiendas.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var sql = RotacionSql.Rotacion(esquema, filtros, soloConExistencia);

            // The lambda captures values copied out of the controls on the UI thread, so the
            // background task never touches a control.
            var dt = await Task.Run(() => Leer(sql, desde, hasta, dias));
            if (IsDisposed) return;

            Pintar(dt, dias, hayAlmacenElegido, esquema);
        }
        catch (Exception ex)
        {
            // Once the form is closed the error is dropped without a message.
            if (IsDisposed)
            {
                return;
            }
            grid.DataSource = null;
            var folio = ErroresUi.Mostrar(this, "FrmReporteRotacion.Consultar",
                "No se pudo consultar la rotación del inventario.", ex,
                $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}, solo con existencia {soloConExistencia}");
            Estado($"No se pudo consultar (folio {folio}). Revise la conexión y vuelva a presionar Consultar.", ColorSemantico.Neutro);
        }
        finally
        {
            if (!IsDisposed)
            {
                Ocupado(false);
            }
            // Reset even when disposed, outside the IsDisposed check.
            _consultando = false;
        }
    }

    /// <summary>Diagnóstico del esquema en el hilo de fondo (conexión propia).</summary>
    private static RotacionSql.Opciones LeerEsquema()
    {
        // Opens its own connection, disposed when the method returns.
        using var cn = SqlConnectionFactory.OpenNew(nameof(LeerEsquema));
        return RotacionSql.Resolver(cn);
    }

    /// <summary>Ejecuta el SQL de la rotación (conexión propia, en el hilo de fondo) y calcula las columnas derivadas.</summary>
    private static DataTable Leer(string sql, DateTime desde, DateTime hasta, int dias)
    {
        var raw = new DataTable();
        using (var cn = SqlConnectionFactory.OpenNew(nameof(Leer)))
        using (var cmd = new SqlCommand(sql, cn))
        {
            cmd.Parameters.AddWithValue("@desde", desde);
            // Upper bound is the day after hasta, so 31 Mar becomes 1 Apr and the whole last day
            // is covered.
            cmd.Parameters.AddWithValue("@hastaExc", hasta.AddDays(1));
            new SqlDataAdapter(cmd).Fill(raw);
        }
        // La tabla de presentación se arma aquí, en el hilo de fondo; la UI recibe la tabla ya lista.
        var dt = new DataTable();
        // The raw result must carry Clave, Artículo, Existencia and Vendido; En combos is
        // optional.
        LlenarTabla(dt, raw, dias);
        return dt;
    }

    /// <summary>
    /// The same warehouse selection is applied to stock, layer and movement aliases; the movement
    /// and store filters stay empty when the schema lacks those columns.
    /// </summary>
    private RotacionSql.Filtros ArmarFiltros(RotacionSql.Opciones o) => new()
    {
        AlmacenExistencias = ReporteFiltros.FiltroAlmacenCandado("e.IdAlmacen", cboAlmacenes),
        AlmacenCapas = ReporteFiltros.FiltroAlmacenCandado("cc.IdAlmacen", cboAlmacenes),
        AlmacenMovimiento = o.PuedeAcotarVentaPorAlmacen
            ? ReporteFiltros.FiltroAlmacenCandado("mv.id_almacen", cboAlmacenes)
            : string.Empty,
        TiendaVenta = o.TieneVentaTienda ? ReporteFiltros.FiltroTiendaCandado("v.IdTienda") : string.Empty
    };

    /// <summary>
    /// Unrestricted users always pass; restricted users need a non-empty store filter or a
    /// non-empty movement warehouse filter.
    /// </summary>
    private static bool PuedeAcotarLaVenta(RotacionSql.Opciones o, RotacionSql.Filtros f)
    {
        if (!IxriZo.Franquicias.FranquiciaReportGuard.AlcanceTiendas().Restringido) return true;
        if (o.TieneVentaTienda && f.TiendaVenta.Length > 0) return true;
        return o.PuedeAcotarVentaPorAlmacen && f.AlmacenMovimiento.Length > 0;
    }

    private void Pintar(DataTable dt, int dias, bool hayAlmacenElegido, RotacionSql.Opciones esquema)
    {
        grid.DataSource = dt;
        // Columns are regenerated from the bound table, so the formats below are applied again
        // after each query.
        view.PopulateColumns();

        // formato numérico para las cantidades
        foreach (var col in new[] { "Existencia", "Vendido", "En combos", "Venta/día" })
        {
            if (view.Columns[col] is { } c)
            {
                c.DisplayFormat.FormatType = FormatType.Numeric;
                c.DisplayFormat.FormatString = "n2";
            }
        }
        if (view.Columns["Vendido"] is { } viendido)
        {
            // Shown in the footer, which the view enables in InitializeComponent.
            viendido.Summary.Add(SummaryItemType.Sum, "Vendido", "{0:n2}");
        }
        if (view.Columns["Días inventario"] is { } cDias)
        {
            cDias.DisplayFormat.FormatType = FormatType.Numeric;
            cDias.DisplayFormat.FormatString = "n1";
        }
        if (view.Columns["Rotación anual"] is { } cRot)
        {
            cRot.DisplayFormat.FormatType = FormatType.Numeric;
            cRot.DisplayFormat.FormatString = "n2";
        }
        if (view.Columns["Artículo"] is { } cArt)
        {
            cArt.Width = 240;
        }
        view.BestFitColumns();

        if (dt.Rows.Count == 0)
        {
            Estado($"No hay artículos con movimiento ni existencia en el periodo elegido ({dias} día(s)) con esos filtros.");
            return;
        }

        // When the schema cannot narrow movements by warehouse, sales count all warehouses while
        // stock counts only the chosen ones.
        if (hayAlmacenElegido && !esquema.PuedeAcotarVentaPorAlmacen)
        {
            Estado($"{dt.Rows.Count:N0} artículo(s) en {dias} día(s).   " +
                   "⚠ Esta base no registra el almacén del movimiento: " +
                   "lo VENDIDO es de todos los almacenes, así que los días de inventario y la rotación salen menores que los reales.",
                ColorSemantico.Alerta);
        }
        else
        {
            Estado($"{dt.Rows.Count:N0} artículo(s) en {dias} día(s).");
        }
    }

    /// <summary>
    /// Null and DBNull both count as 0, so missing sales or stock never break the arithmetic.
    /// </summary>
    private static decimal Dec(object? o) => o == DBNull.Value || o is null ? 0 : Convert.ToDecimal(o);

    /// <summary>
    /// Tabla de presentación derivada del resultado de la consulta.
    /// </summary>
    internal static void LlenarTabla(DataTable dt, DataTable raw, int dias)
    {
        // Whether the query returned En combos decides whether that column exists in the output.
        var conCombos = raw.Columns.Contains("En combos");
        // Clearing rows and columns lets the same table be rebuilt from scratch.
        dt.Clear();
        dt.Columns.Clear();
        dt.Columns.Add("Clave", typeof(string));
        dt.Columns.Add("Artículo", typeof(string));
        dt.Columns.Add("Existencia", typeof(decimal));
        dt.Columns.Add("Vendido", typeof(decimal));
        if (conCombos)
        {
            dt.Columns.Add("En combos", typeof(decimal));
        }
        dt.Columns.Add("Venta/día", typeof(decimal));
        dt.Columns.Add("Días inventario", typeof(decimal));
        dt.Columns.Add("Rotación anual", typeof(decimal));

        foreach (DataRow r in raw.Rows)
        {
            var existencia = Dec(r["Existencia"]);
            var vendido = Dec(r["Vendido"]);
            // Example: vendido 62 over 31 days gives ventaDia 2.0000; with existencia 10,
            // diasInventario is 5.0 and rotacionAnual is 62 / 31 × 365 / 10 = 73.00.
            var ventaDia = Math.Round(vendido / dias, 4);
            // With no sales, inventory days stay empty instead of dividing by zero.
            decimal? diasInventario = ventaDia > 0 ? Math.Round(existencia / ventaDia, 1) : null;
            // Zero or negative stock leaves the rotation empty; the rotation uses the unrounded
            // vendido / dias, not ventaDia.
            decimal? rotacionAnual = existencia > 0
                ? Math.Round(vendido / dias * 365 / existencia, 2)
                : null;

            // Values are added in the same order as the columns above, with En combos inserted
            // only when that column exists.
            var row = new List<object?> { r["Clave"], r["Artículo"], existencia, vendido };
            if (conCombos)
            {
                row.Add(Dec(r["En combos"]));
            }
            row.Add(ventaDia);
            // Null values are stored as DBNull so the grid shows an empty cell.
            row.Add(diasInventario is null ? DBNull.Value : diasInventario);
            row.Add(rotacionAnual is null ? DBNull.Value : rotacionAnual);
            dt.Rows.Add(row.ToArray());
        }
    }

    // ======================= Estado de la pantalla =======================

    /// <summary>
    /// Bloquea y desbloquea los mandos durante la consulta asíncrona: el botón Consultar
    /// queda inactivo y el cursor de espera deja claro que el reporte todavía no llega.
    /// </summary>
    private void Ocupado(bool ocupado)
    {
        // Clearing this flag is what lets Consultar accept a new click.
        _consultando = ocupado;
        btnConsultar.Enabled = !ocupado;
        btnConsultar.Text = ocupado ? "Consultando…" : TextoConsultar;
        // Shows the wait cursor over the whole form while the query runs.
        UseWaitCursor = ocupado;
    }

    /// <summary>
    /// Mensaje de estado con tono opcional; sin tono se quitan los colores del mensaje.
    /// </summary>
    private void Estado(string texto, Color? tono = null)
    {
        lblEstado.Text = texto;
        if (tono is { } color)
        {
            // Derives a soft background colour and a matching text colour from the given tone.
            var (fondo, tinta) = ColorSemantico.Suave(color);
            lblEstado.Appearance.BackColor = fondo;
            lblEstado.Appearance.ForeColor = tinta;
            lblEstado.Appearance.Options.UseBackColor = true;
            lblEstado.Appearance.Options.UseForeColor = true;
        }
        else
        {
            // Without a tone, the label goes back to its default colours.
            lblEstado.Appearance.Options.UseBackColor = false;
            lblEstado.Appearance.Options.UseForeColor = false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Disposes the container only when disposing from code and one exists.
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout: the filter row is docked at the top, the status label at the bottom and
    /// the grid fills the rest. The grid is added to Controls first so it takes the space the two
    /// docked panels leave. The existence checkbox starts checked, and the read-only view shows a
    /// footer for the Vendido sum.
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
        chkConExistencia = new CheckEdit();
        tlpCeldaAlmacenes = new TableLayoutPanel();
        lblAlmacenes = new LabelControl();
        cboAlmacenes = new CheckedComboBoxEdit();
        btnConsultar = new SimpleButton();
        lblEstado = new LabelControl();
        grid = new GridControl();
        view = new GridView();
        flpFiltros.SuspendLayout();
        tlpCeldaDesde.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).BeginInit();
        tlpCeldaHasta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkConExistencia.Properties).BeginInit();
        tlpCeldaAlmacenes.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboAlmacenes.Properties).BeginInit();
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
        flpFiltros.Controls.Add(chkConExistencia);
        flpFiltros.Controls.Add(tlpCeldaAlmacenes);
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
        // chkConExistencia
        //
        chkConExistencia.Anchor = AnchorStyles.Left;
        chkConExistencia.EditValue = true;
        chkConExistencia.Margin = new Padding(0, 3, 12, 3);
        chkConExistencia.Name = "chkConExistencia";
        chkConExistencia.Properties.Caption = "Solo con existencia";
        chkConExistencia.Size = new Size(150, 20);
        chkConExistencia.TabIndex = 2;
        //
        // tlpCeldaAlmacenes
        //
        tlpCeldaAlmacenes.Anchor = AnchorStyles.Left;
        tlpCeldaAlmacenes.AutoSize = true;
        tlpCeldaAlmacenes.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaAlmacenes.ColumnCount = 2;
        tlpCeldaAlmacenes.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaAlmacenes.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaAlmacenes.Controls.Add(lblAlmacenes, 0, 0);
        tlpCeldaAlmacenes.Controls.Add(cboAlmacenes, 1, 0);
        tlpCeldaAlmacenes.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaAlmacenes.Name = "tlpCeldaAlmacenes";
        tlpCeldaAlmacenes.RowCount = 1;
        tlpCeldaAlmacenes.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaAlmacenes.TabIndex = 3;
        //
        // lblAlmacenes
        //
        lblAlmacenes.Anchor = AnchorStyles.Left;
        lblAlmacenes.Margin = new Padding(0, 3, 6, 3);
        lblAlmacenes.Name = "lblAlmacenes";
        lblAlmacenes.TabIndex = 0;
        lblAlmacenes.Text = "Almacenes:";
        //
        // cboAlmacenes
        //
        cboAlmacenes.Anchor = AnchorStyles.Left;
        cboAlmacenes.Margin = new Padding(0, 3, 0, 3);
        cboAlmacenes.Name = "cboAlmacenes";
        cboAlmacenes.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        cboAlmacenes.Size = new Size(240, 20);
        cboAlmacenes.TabIndex = 1;
        //
        // btnConsultar
        //
        btnConsultar.Anchor = AnchorStyles.Left;
        btnConsultar.Margin = new Padding(0, 3, 12, 3);
        btnConsultar.Name = "btnConsultar";
        btnConsultar.Size = new Size(110, 28);
        btnConsultar.TabIndex = 4;
        btnConsultar.Text = TextoConsultar;
        btnConsultar.Click += btnConsultar_Click;
        //
        // lblEstado
        //
        lblEstado.Appearance.Options.UseTextOptions = true;
        lblEstado.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblEstado.Dock = DockStyle.Bottom;
        lblEstado.Name = "lblEstado";
        lblEstado.Padding = new Padding(8, 4, 8, 4);
        lblEstado.TabIndex = 1;
        lblEstado.Text = "Elija el periodo y presione Consultar.";
        //
        // grid
        //
        grid.Dock = DockStyle.Fill;
        grid.MainView = view;
        grid.Name = "grid";
        grid.TabIndex = 2;
        grid.ViewCollection.AddRange(new BaseView[] { view });
        //
        // view
        //
        view.GridControl = grid;
        view.Name = "view";
        view.OptionsBehavior.Editable = false;
        view.OptionsView.ShowFooter = true;
        view.OptionsView.ShowGroupPanel = false;
        //
        // FrmReporteRotacion
        //
        ClientSize = new Size(960, 580);
        Controls.Add(grid);
        Controls.Add(lblEstado);
        Controls.Add(flpFiltros);
        Name = "FrmReporteRotacion";
        StartPosition = FormStartPosition.CenterParent;
        Text = Titulo;
        WindowState = FormWindowState.Maximized;
        Load += FrmReporteRotacion_Load;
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
        ((System.ComponentModel.ISupportInitialize)chkConExistencia.Properties).EndInit();
        tlpCeldaAlmacenes.ResumeLayout(false);
        tlpCeldaAlmacenes.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboAlmacenes.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)view).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
