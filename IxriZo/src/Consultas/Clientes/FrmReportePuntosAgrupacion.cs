/*
 * Groups loyalty points from the per-article points detail by family, subfamily, category or
 * client type for a chosen period, and shows the groups in a grid with totals and a footer
 * summary. The filter bar raises Consultar. The form reads the database schema once on a worker
 * thread, builds a WHERE clause from the bar and the client lookup, gets the SQL from
 * PuntosDetalleSql, and runs it off the UI thread. Leer turns the rows into GrupoPuntos objects
 * and a grid table, and Pintar shows them. The _consultando flag blocks overlapping queries, and
 * IsDisposed checks after each await stop writes to a closed form.
 */
using System.Data;
using DevExpress.XtraEditors;
using IxriZo.Core.Clientes;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas.Clientes;

/// <summary>
/// Puntos por familia, subfamilia, categoría o tipo de cliente. Usa <c>dbo.PuntosVentaDetalle</c>
/// (V507): si la base no reparte los puntos por artículo, no hay de dónde agrupar.
/// </summary>
public sealed class FrmReportePuntosAgrupacion : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Shared by the constructor, the designer label and the Limpiado handler, so a cleared form
    /// looks like a newly opened one.
    /// </summary>
    private const string TextoInicial = "Elija el periodo y presione Consultar.";

    /// <summary>
    /// Assigned in ConfigurarUi by FiltroMovimientosBar.Montar, before any event can reach it.
    /// </summary>
    private FiltroMovimientosBar _barra = null!;
    /// <summary>
    /// Set before the first await in Consultar and cleared in its finally block; both Consultar and
    /// F5 check it so a second query cannot start while one is running.
    /// </summary>
    private bool _consultando;
    // El esquema (qué columnas existen en Ventas y en Articulos) no cambia con el periodo:
    // se lee una vez y se reusa en cada Consultar.
    private Esquema? _esquema;

    private System.ComponentModel.IContainer? components;
    private DevExpress.XtraGrid.GridControl grid = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView view = null!;
    private LabelControl lblPie = null!;
    /// <summary>
    /// The item order added in ConfigurarUi must stay in step with the index switch in EjeElegido.
    /// </summary>
    private readonly ComboBoxEdit _cboEje = new ComboBoxEdit();
    private readonly LookUpEdit _lkpCliente = new LookUpEdit();

    public FrmReportePuntosAgrupacion()
    {
        // Must run first, because ConfigurarUi uses grid and lblPie.
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        _cboEje.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
        // Items go in at indices 0 to 3 in this order, which is exactly the mapping EjeElegido
        // reads back.
        foreach (var eje in new[] { EjePuntos.Familia, EjePuntos.Subfamilia, EjePuntos.Categoria, EjePuntos.TipoCliente })
            _cboEje.Properties.Items.Add(PuntosPorAgrupacion.Texto(eje));
        _cboEje.SelectedIndex = 0;
        _lkpCliente.Properties.NullText = "(Todos los clientes)";

        // The bar docks into this form, so grid is brought to the front below; a Fill-docked
        // control at the front of the z-order is laid out last and takes only the space the bar
        // leaves.
        _barra = FiltroMovimientosBar.Montar(this);
        _barra.MostrarFiltros(tienda: true, caja: false, cajero: true, almacen: false, vendedor: true);
        _barra.AgregarCampos(
            UiReflujo.Campo("Agrupar por:", _cboEje, 160, 86, 26),
            UiReflujo.Campo("Cliente:", _lkpCliente, 240, 52, 26));

        grid.BringToFront();
        _barra.Consultar += Consultar;
        // Clearing empties the grid and resets the client to null, which the lookup shows as all
        // clients.
        _barra.Limpiado += () =>
        {
            grid.DataSource = null;
            _lkpCliente.EditValue = null;
            Pie(TextoInicial, neutro: false);
        };
        Pie(TextoInicial, neutro: false);
    }

    private void FrmReportePuntosAgrupacion_Load(object? sender, EventArgs e)
    {
        try
        {
            // Both catalogs load in one try block, so a failure in either shows a single message
            // and the form stays usable.
            _barra.CargarCatalogos();
            ReporteFiltros.CargarClientes(_lkpCliente);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, GetType().Name + ".Load",
                "No se pudieron cargar los filtros (tiendas, cajas, cajeros, vendedores y clientes).", ex);
        }
    }

    private void FrmReportePuntosAgrupacion_KeyDown(object? sender, KeyEventArgs e)
    {
        // The form receives F5 before the focused control because the designer sets KeyPreview.
        if (e.KeyCode != Keys.F5)
            return;
        // The key is marked handled even while a query is running, so F5 never falls through to
        // the focused editor.
        e.Handled = true;
        if (!_consultando)
            _barra.LanzarConsulta();
    }

    /// <summary>
    /// The editor allows typed text, which gives an index of -1; that case, like any other
    /// unmatched index, falls back to Familia.
    /// </summary>
    private EjePuntos EjeElegido() => _cboEje.SelectedIndex switch
    {
        1 => EjePuntos.Subfamilia,
        2 => EjePuntos.Categoria,
        3 => EjePuntos.TipoCliente,
        _ => EjePuntos.Familia
    };

    /// <summary>
    /// This is an async void event handler, so every exception is caught here; none may escape to
    /// the message loop.
    /// </summary>
    private async void Consultar()
    {
        if (_consultando)
            return;
        // The axis and dates are captured on the UI thread before the first await, so the worker
        // never reads controls.
        var eje = EjeElegido();
        var desde = _barra.FechaDesde;
        var hasta = _barra.FechaHasta;

        _consultando = true;
        PonerOcupado(true);
        Pie("Consultando…", neutro: false);
        try
        {
            // The schema is read only on the first query. If LeerEsquema throws, _esquema stays
            // null and the next Consultar tries again.
            _esquema ??= await Task.Run(LeerEsquema);
            // The user can close the form during the await; returning here avoids touching
            // disposed controls.
            if (IsDisposed)
                return;

            // Optional Ventas columns go in as null when the schema lacks them, so the bar leaves
            // those filters out of the WHERE; date and cashier are always filtered.
            var where = _barra.ConstruirWhere(new FiltroMovimientosColumnas
            {
                ColFecha = "v.Fecha",
                ColTienda = _esquema.TieneTienda ? "v.IdTienda" : null,
                ColCaja = _esquema.TieneCaja ? "v.IdCaja" : null,
                ColCajero = "v.IdUsuario",
                ColVendedor = _esquema.TieneVendedor ? "v.IdVendedor" : null
            });
            where += ReporteFiltros.FiltroCliente("v.IdCliente", _lkpCliente);

            var sql = PuntosDetalleSql.PorAgrupacion(where, eje,
                _esquema.ColFamilia, _esquema.ColSubfamilia, _esquema.ColCategoria,
                _esquema.TieneTipoCliente);

            // The dates travel as SQL parameters, not inside the SQL text.
            var r = await Task.Run(() => Leer(sql, desde, hasta, eje));
            if (IsDisposed)
                return;

            // SinDetalle means the detail table is missing, not that the period is empty; an empty
            // period reaches Pintar with zero groups.
            if (r.SinDetalle)
            {
                grid.DataSource = null;
                XtraMessageBox.Show(this,
                    "Esta base todavía no reparte los puntos por artículo (dbo.PuntosVentaDetalle, V507), " +
                    "así que no hay de dónde agrupar. Los puntos de los tickets anteriores existen, pero " +
                    "nunca se repartieron.",
                    "Sin detalle de puntos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Pie("Esta base todavía no reparte los puntos por artículo (migración V507): no hay de dónde agrupar.", neutro: true);
                return;
            }
            Pintar(r, eje);
        }
        catch (Exception ex)
        {
            if (IsDisposed)
                return;
            grid.DataSource = null;
            // Mostrar returns a folio that is repeated in the footer, and the period is passed
            // along as context.
            var folio = ErroresUi.Mostrar(this, GetType().Name + ".Consultar",
                "No se pudieron consultar los puntos por " + PuntosPorAgrupacion.Texto(eje).ToLowerInvariant() + ".", ex,
                $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
            Pie($"No se pudo consultar (folio {folio}). Vuelva a presionar Consultar.", neutro: true);
        }
        finally
        {
            // Runs on every exit path, including the early returns, so a closed form never leaves
            // the flag stuck.
            _consultando = false;
            if (!IsDisposed)
                PonerOcupado(false);
        }
    }

    /// <summary>
    /// Runs on a worker thread with its own connection, which is disposed when the method returns.
    /// </summary>
    private static Esquema LeerEsquema()
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return new Esquema(
            TieneTienda: ReporteFiltros.ColExiste(cnn, "Ventas", "IdTienda"),
            TieneCaja: ReporteFiltros.ColExiste(cnn, "Ventas", "IdCaja"),
            TieneVendedor: ReporteFiltros.ColExiste(cnn, "Ventas", "IdVendedor"),
            ColFamilia: Primera(cnn, "IdFamilia", "id_familia"),
            ColSubfamilia: Primera(cnn, "IdSubfamilia", "IdSubFamilia"),
            ColCategoria: Primera(cnn, "IdCategoria", "id_categoria"),
            TieneTipoCliente: ReporteFiltros.ColExiste(cnn, "Clientes", "TipoCliente"));
    }

    /// <summary>
    /// Returns the first candidate found in Articulos. For example, if IdFamilia is missing and
    /// id_familia exists, it returns "id_familia"; if neither exists, it returns null.
    /// </summary>
    private static string? Primera(SqlConnection cnn, params string[] candidatos)
    {
        foreach (var c in candidatos)
            if (ReporteFiltros.ColExiste(cnn, "Articulos", c))
                return c;
        return null;
    }

    private static Resultado Leer(string sql, DateTime desde, DateTime hasta, EjePuntos eje)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // The table is checked before the SQL runs, so a database without it returns an empty
        // result flagged SinDetalle instead of throwing a SQL error.
        if (!ReporteFiltros.TablaExiste(cnn, "PuntosVentaDetalle"))
            return new Resultado(true, new DataTable(), new List<GrupoPuntos>());

        // A 180-second timeout allows for long periods over large sales tables.
        using var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 180 };
        cmd.Parameters.AddWithValue("@desde", desde);
        cmd.Parameters.AddWithValue("@hasta", hasta);
        var raw = ConsultaSqlDiag.Llenar(cmd, nameof(FrmReportePuntosAgrupacion));

        var tabla = new DataTable();
        tabla.Columns.Add("Grupo", typeof(string));
        tabla.Columns.Add("Renglones", typeof(int));
        tabla.Columns.Add("Importe", typeof(decimal));
        tabla.Columns.Add("Puntos", typeof(decimal));
        // SinAgrupar is hidden in the grid but drives the row highlight in view_RowStyle.
        tabla.Columns.Add("SinAgrupar", typeof(bool));

        var grupos = new List<GrupoPuntos>();
        foreach (DataRow row in raw.Rows)
        {
            // A null group name stays null, and null amounts become 0.
            var nombre = row["Grupo"] == DBNull.Value ? null : Convert.ToString(row["Grupo"]);
            var importe = row["Importe"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Importe"]);
            var puntos = row["Puntos"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Puntos"]);
            // Text axes have no numeric id; the other axes read IdGrupo, and a null id becomes 0.
            var g = PuntosPorAgrupacion.EsTexto(eje)
                ? PuntosPorAgrupacion.RenglonTexto(nombre, importe, puntos)
                : PuntosPorAgrupacion.Renglon(row["IdGrupo"] == DBNull.Value ? 0 : Convert.ToInt32(row["IdGrupo"]), nombre, importe, puntos);
            grupos.Add(g);
            // Renglones comes straight from the raw row, while the other columns come from the
            // built group.
            tabla.Rows.Add(g.Nombre, row["Renglones"] == DBNull.Value ? 0 : Convert.ToInt32(row["Renglones"]), g.Importe, g.Puntos, g.SinAgrupar);
        }
        return new Resultado(false, tabla, grupos);
    }

    private void Pintar(Resultado r, EjePuntos eje)
    {
        grid.DataSource = r.Tabla;
        // PopulateColumns rebuilds the columns on every query, so captions, formats and footer
        // sums are set again each time.
        view.PopulateColumns();
        var csg = view.Columns["SinAgrupar"];
        if (csg != null)
            csg.Visible = false;
        var colGrupo = view.Columns["Grupo"];
        if (colGrupo != null)
        {
            colGrupo.Caption = PuntosPorAgrupacion.Texto(eje);
            colGrupo.Width = 320;
        }
        var colRen = view.Columns["Renglones"];
        if (colRen != null)
        {
            colRen.Caption = "Renglones";
            colRen.Width = 100;
        }
        Numero("Importe", "Importe", "$#,##0.00");
        Numero("Puntos", "Puntos", "#,##0.###");
        view.BestFitColumns();

        // The footer summary is built from the group list, not from the grid.
        Pie(r.Grupos.Count == 0
            ? "No hay puntos repartidos en el periodo elegido."
            : PuntosPorAgrupacion.Resumen(PuntosPorAgrupacion.Sumar(r.Grupos), eje), neutro: false);
    }

    // Las filas sin agrupar se resaltan: son puntos que no caen en ningún grupo concreto,
    // y conviene verlos de un vistazo al sumar la columna de puntos.
    private void view_RowStyle(object? sender, DevExpress.XtraGrid.Views.Grid.RowStyleEventArgs e)
    {
        // Negative handles are not data rows.
        if (e.RowHandle < 0)
            return;
        var v = view.GetRowCellValue(e.RowHandle, "SinAgrupar");
        // Accepts a boxed bool or any value that converts to bool; null and DBNull leave the row
        // unstyled.
        if (v is true || (v != null && v != DBNull.Value && Convert.ToBoolean(v)))
        {
            var (fondo, texto) = ColorSemantico.Suave(ColorSemantico.Alerta);
            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = texto;
        }
    }

    /// <summary>
    /// If the column is absent the method does nothing; otherwise it adds a Sum footer in the same
    /// format, shown because the designer enables ShowFooter.
    /// </summary>
    private void Numero(string campo, string titulo, string formato)
    {
        var col = view.Columns[campo];
        if (col == null)
            return;
        col.Caption = titulo;
        col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        col.DisplayFormat.FormatString = formato;
        col.Summary.Add(DevExpress.Data.SummaryItemType.Sum, campo, "{0:" + formato + "}");
    }

    private void PonerOcupado(bool ocupado)
    {
        // Both buttons are disabled together, so Limpiar cannot clear the grid while a result is
        // still on its way.
        _barra.BtnConsultar.Enabled = !ocupado;
        _barra.BtnLimpiar.Enabled = !ocupado;
        UseWaitCursor = ocupado;
    }

    private void Pie(string texto, bool neutro)
    {
        lblPie.Text = texto;
        // When neutro is false, UseForeColor is turned off, which puts the label back to its
        // default theme color.
        lblPie.Appearance.ForeColor = neutro ? ColorSemantico.Neutro : Color.Empty;
        lblPie.Appearance.Options.UseForeColor = neutro;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        grid = new DevExpress.XtraGrid.GridControl();
        view = new DevExpress.XtraGrid.Views.Grid.GridView();
        lblPie = new LabelControl();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)view).BeginInit();
        SuspendLayout();
        //
        // grid
        //
        grid.Dock = DockStyle.Fill;
        grid.MainView = view;
        grid.Name = "grid";
        grid.TabIndex = 0;
        grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
        //
        // view
        //
        view.GridControl = grid;
        view.Name = "view";
        view.OptionsBehavior.Editable = false;
        view.OptionsView.ShowFooter = true;
        view.OptionsView.ShowGroupPanel = false;
        view.RowStyle += view_RowStyle;
        //
        // lblPie
        //
        lblPie.Appearance.Options.UseTextOptions = true;
        lblPie.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblPie.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblPie.Dock = DockStyle.Bottom;
        lblPie.Name = "lblPie";
        lblPie.Padding = new Padding(10, 5, 10, 5);
        lblPie.TabIndex = 1;
        lblPie.Text = TextoInicial;
        //
        // FrmReportePuntosAgrupacion
        //
        ClientSize = new Size(1100, 640);
        Controls.Add(grid);
        Controls.Add(lblPie);
        KeyPreview = true;
        Name = "FrmReportePuntosAgrupacion";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Puntos por familia, categoría o tipo de cliente";
        WindowState = FormWindowState.Maximized;
        Load += FrmReportePuntosAgrupacion_Load;
        KeyDown += FrmReportePuntosAgrupacion_KeyDown;
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)view).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Qué columnas existen en la base que abres. Las columnas de catálogo cambian de nombre con la
    /// versión (<c>IdFamilia</c> o <c>id_familia</c>, <c>IdSubfamilia</c> o
    /// <c>IdSubFamilia</c>), y aquí se resuelven por esquema en vez de fijarse.
    /// </summary>
    private sealed record Esquema(
        bool TieneTienda, bool TieneCaja, bool TieneVendedor,
        string? ColFamilia, string? ColSubfamilia, string? ColCategoria, bool TieneTipoCliente);

    /// <summary>
    /// When SinDetalle is true, the table and the list are empty.
    /// </summary>
    private sealed record Resultado(bool SinDetalle, DataTable Tabla, List<GrupoPuntos> Grupos);
}
