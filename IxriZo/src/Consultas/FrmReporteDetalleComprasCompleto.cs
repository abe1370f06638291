/*
 * Shows every line item of the purchases in a date range, joined with purchase, article and
 * supplier data, in a grid that is rebuilt on each query. On load the form checks which optional
 * columns and tables the database has and keeps that in _esquema, which decides the filters
 * offered and the SQL conditions built. Consultar checks the dates and reads all filter values on
 * the UI thread. It then runs Leer on a background thread, which builds and runs the query asking
 * for one row more than the limit so it can tell whether rows were cut off. Pintar binds the
 * result, lays out the columns and writes a summary. The _consultando flag stops a second query
 * from starting while one is running.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Reportes;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Consultas;

/// <summary>
/// Detalle de compras por proveedor con todas las columnas legibles de
/// <c>Compras</c>, <c>DetalleCompras</c>, <c>Articulos</c> y <c>Proveedores</c>,
/// por rango de fechas, en una rejilla maximizable con la barra de filtros de
/// movimientos.
/// </summary>
public sealed class FrmReporteDetalleComprasCompleto : XtraForm
{
    /// <summary>
    /// Shown at startup, after Limpiar, and when a result carries neither a table nor a notice of
    /// its own.
    /// </summary>
    private const string TextoInicial = "Elija el periodo y presione Consultar.";
    /// <summary>
    /// Restored as the button caption once a query ends.
    /// </summary>
    private const string TextoConsultar = "Consultar";

    /// <summary>Tope de renglones por omisión; si se alcanza, se avisa que hay más.</summary>
    private const int TopePorOmision = 50000;

    /// <summary>
    /// Las columnas que se muestran, con su rótulo en español. Están nombradas como
    /// las entrega <see cref="DetalleEnriquecidoSql.Armar"/> (prefijo · columna);
    /// lo que no esté aquí se queda oculto en el chooser.
    /// </summary>
    private static readonly (string Campo, string Rotulo)[] Visibles =
    {
        ("Compra · Folio", "Folio"),
        ("Compra · Fecha", "Fecha"),
        ("Proveedor · Nombre", "Proveedor"),
        ("Compra · Tienda", "Tienda"),
        ("Artículo · Clave", "Clave"),
        ("Artículo · Nombre", "Artículo"),
        ("Partida · Cantidad", "Cantidad"),
        ("Partida · PrecioUnitario", "Costo unitario"),
        ("Partida · Subtotal", "Importe"),
        ("Partida · Ieps", "IEPS"),
        ("Partida · IVA", "IVA"),
        ("Partida · Total", "Total"),
        ("Compra · Estatus", "Estatus"),
    };

    private FiltroMovimientosBar _barra;
    private CheckEdit _chkCanceladas;
    private SpinEdit _spTope;
    /// <summary>
    /// Stays null until a schema read succeeds, so Consultar knows it must read the schema itself.
    /// </summary>
    private EsquemaCompras _esquema;
    /// <summary>
    /// Set before the first await and cleared in finally, so F5 or a second click during a query is
    /// ignored.
    /// </summary>
    private bool _consultando;

    private System.ComponentModel.IContainer components = null;
    private LabelControl lblResumen;
    private GridControl grid;
    private GridView view;

    public FrmReporteDetalleComprasCompleto()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        _barra = FiltroMovimientosBar.Montar(this);
        // In WinForms docking the front-most control is docked last, so the Fill grid takes
        // whatever space the mounted bar leaves.
        grid.BringToFront();
        // A starting layout of the filters only; AplicarEsquema replaces it once the schema is
        // known.
        _barra.MostrarFiltros(true, true, false, true, false);
        _barra.RotularFiltro(_barra.Cajeros, "Capturó:");

        _chkCanceladas = new CheckEdit { Properties = { Caption = "Incluir canceladas" },
            ToolTip = "Por omisión quedan fuera, igual que en los demás reportes de compras, "
                + "para que las cifras cuadren entre uno y otro." };
        // Whole numbers from 1,000 to 1,000,000 only.
        _spTope = new SpinEdit { Properties = { IsFloatValue = false,
            MinValue = 1000, MaxValue = 1000000 }, Value = TopePorOmision,
            ToolTip = "Tope de renglones. Con todas las columnas, un rango amplio es una "
                + "consulta muy pesada; si recorta, se avisa que hay más." };
        _barra.AgregarCampos(
            UiReflujo.CampoSuelto(_chkCanceladas, 150, 26),
            UiReflujo.Campo("Tope de renglones:", _spTope, 90, 116));
        _barra.Consultar += Consultar;
        _barra.Limpiado += Limpiar;

        GridViewHelper.AplicarTodasMejoras(view);
    }

    private void FrmReporteDetalleComprasCompleto_Load(object sender, EventArgs e)
    {
        try
        {
            _barra.CargarCatalogos();
            _barra.Cajeros.Properties.NullText
                = _barra.Cajeros.Properties.NullValuePrompt = "(Todos)";
            var e2 = EsquemaCompras.Leer();
            _esquema = e2;
            AplicarEsquema(e2);
        }
        catch (Exception ex)
        {
            // _esquema stays null here, so the next query reads the schema again on a background
            // thread.
            ErroresUi.Mostrar(this, "FrmReporteDetalleComprasCompleto.Load",
                "No se pudo consultar qué columnas tiene esta base para ajustar los filtros. "
                + "Se vuelve a intentar al presionar Consultar.", ex);
        }
    }

    private void FrmReporteDetalleComprasCompleto_KeyDown(object sender, KeyEventArgs e)
    {
        // F5 repite la consulta.
        if (e.KeyCode != Keys.F5) return;
        // Goes through the bar's Consultar event, so the same date checks and re-entry guard
        // apply.
        _barra.LanzarConsulta();
        e.Handled = true;
    }

    private void Limpiar()
    {
        VaciarRejilla();
        _chkCanceladas.Checked = false;
        _spTope.Value = TopePorOmision;
        PonerResumen(TextoInicial);
    }

    private void VaciarRejilla()
    {
        view.BeginUpdate();
        try
        {
            // Las columnas de una consulta dinámica no existen a la hora de diseñar:
            // hay que borrarlas al vaciar, o la rejilla se queda mostrando las
            // columnas de la consulta anterior.
            view.Columns.Clear();
            grid.DataSource = null;
        }
        finally
        {
            view.EndUpdate();
        }
    }

    private void PonerResumen(string texto, bool alerta = false)
    {
        lblResumen.Text = texto;
        // Without an alert the colour is set back to Empty and UseForeColor is turned off, so the
        // label takes its normal colour again.
        lblResumen.Appearance.ForeColor = alerta ? ColorSemantico.Alerta : System.Drawing.Color.Empty;
        lblResumen.Appearance.Options.UseForeColor = alerta;
    }

    private void PonerConsultando(bool consultando)
    {
        UseWaitCursor = consultando;
        _barra.BtnConsultar.Enabled = !consultando;
        _barra.BtnConsultar.Text = consultando ? "Consultando…" : TextoConsultar;
        // Clear is disabled too, so the grid cannot be emptied while a result is on its way.
        _barra.BtnLimpiar.Enabled = !consultando;
    }

    private void AplicarEsquema(EsquemaCompras e)
    {
        // Store, inventory-movement and user filters are shown only when the matching column or
        // table exists.
        _barra.MostrarFiltros(e.Tienda, e.MovInv, false, e.Usuario, false);
    }

    private async void Consultar()
    {
        if (_consultando) return;
        // An empty date editor does not hold a DateTime, so this is checked before the dates are
        // read.
        if (!(_barra.Desde.EditValue is DateTime) || !(_barra.Hasta.EditValue is DateTime))
        {
            XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var desde = _barra.FechaDesde;
        var hasta = _barra.FechaHasta;
        if (hasta < desde)
        {
            XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». "
                + "Corrija el periodo y vuelva a presionar Consultar.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _consultando = true;
        PonerConsultando(true);
        PonerResumen("Consultando…");
        try
        {
            // Nada de acceso a base de datos en el hilo de UI: si Load no pudo leer
            // el esquema, se lee aquí en segundo plano.
            var esquema = _esquema;
            if (esquema == null)
            {
                // The form may have been closed during the await; touching its controls after that
                // would fail, hence the IsDisposed checks after each await.
                esquema = await Task.Run(EsquemaCompras.Leer);
                if (IsDisposed) return;
                _esquema = esquema;
                AplicarEsquema(esquema);
            }

            // Filter text and the row limit are read from controls here on the UI thread; the
            // static Leer only receives these captured values.
            var pedido = new Pedido(desde, hasta, ArmarFiltro(esquema), TopeElegido());
            var res = await Task.Run(() => Leer(pedido));
            if (IsDisposed) return;
            Pintar(res);
        }
        catch (Exception ex)
        {
            // If the form is already gone there is nothing to clear or report.
            if (IsDisposed) return;
            VaciarRejilla();
            var rastro = ErroresUi.Mostrar(this, "FrmReporteDetalleComprasCompleto.Consultar",
                "No se pudo consultar el detalle de compras del periodo.", ex,
                $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
            PonerResumen("No se pudo consultar (folio " + rastro + "). Vuelva a presionar Consultar.");
        }
        finally
        {
            _consultando = false;
            // Runs even on the early returns, so the flag never stays set; the buttons are
            // restored only while the form is alive.
            if (!IsDisposed) PonerConsultando(false);
        }
    }

    private int TopeElegido()
    {
        var v = _spTope.Value;
        // For example 50000 gives 50000, 2500000 gives 1000000, and 0 or less gives the default of
        // 50000.
        return v > 0 ? (int)Math.Min(v, 1000000) : TopePorOmision;
    }

    /// <summary>
    /// Lee en segundo plano las partidas del periodo, con un renglón de más para
    /// saber si el tope recortó el resultado.
    /// </summary>
    private static Resultado Leer(Pedido p)
    {
        using var c = SqlConnectionFactory.OpenNew();
        // A null table plus a notice tells Pintar to clear the grid and show the notice instead of
        // data.
        if (!ReporteFiltros.TablaExiste(c, "DetalleCompras"))
            return new Resultado(null, false, p.Tope, 0,
                "Esta base no tiene la tabla de partidas de compra (DetalleCompras): "
                + "no hay partidas que detallar.");

        // The aliases must match those written in the SQL below and in ArmarFiltro (c, dc, ar,
        // pr). The prefixes form the "Prefix · Column" names that Visibles and the IVA loop look
        // up.
        var bloques = new List<DetalleEnriquecidoSql.Bloque>
        {
            new() { Tabla = "Compras", Alias = "c", Prefijo = "Compra" },
            new() { Tabla = "DetalleCompras", Alias = "dc", Prefijo = "Partida" },
            new() { Tabla = "Articulos", Alias = "ar", Prefijo = "Artículo" },
            new() { Tabla = "Proveedores", Alias = "pr", Prefijo = "Proveedor" },
        };
        var armado = DetalleEnriquecidoSql.Armar(c, bloques, respaldoPorNombre: false);
        // With no readable column there is nothing to select, so a notice is returned instead of
        // running an empty SELECT.
        if (armado.Columnas.Count == 0)
            return new Resultado(null, false, p.Tope, 0,
                "No se encontró ninguna columna legible que mostrar.");

        // El proveedor se une por LEFT JOIN para que una compra sin proveedor
        // válido siga apareciendo.
        var joinP = ReporteFiltros.ColExiste(c, "Compras", "IdProveedor")
            ? "\n  LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = c.IdProveedor"
            : "\n  LEFT JOIN dbo.Proveedores pr ON 1 = 0";
        var filtro = p.Filtro;

        // For a limit of 50000 this asks for 50001 rows. WHERE 1=1 lets the filter be appended as
        // a run of " AND ..." pieces, and newest-first ordering means the cut drops the oldest
        // lines.
        var partes = $"SELECT TOP ({p.Tope + 1})\n       {string.Join(",\n       ", armado.Columnas)}\n  FROM dbo.DetalleCompras dc\n  JOIN dbo.Compras c ON c.IdCompra = dc.IdCompra\n  LEFT JOIN dbo.Articulos ar ON ar.IdArticulo = dc.IdArticulo{joinP}{armado.JoinsCatalogo}\n WHERE 1=1{filtro}"
            + "\n ORDER BY c.Fecha DESC, c.IdCompra DESC";

        // Up to 300 seconds, since a wide range with all columns can be slow.
        using var cmd = new SqlCommand(partes, c) { CommandTimeout = 300 };
        cmd.Parameters.AddWithValue("@desde", p.Desde);
        cmd.Parameters.AddWithValue("@hasta", p.Hasta);
        var t = ConsultaSqlDiag.Llenar(cmd, "FrmReporteDetalleComprasCompleto");

        // With a limit of 50000 and 50001 rows back, the extra (oldest) row is removed, leaving
        // exactly 50000 and marking the result as cut.
        var recorto = t.Rows.Count > p.Tope;
        if (recorto) t.Rows.RemoveAt(t.Rows.Count - 1);

        // El IVA se muestra sin el IEPS; el cálculo vive en PresentacionDocumento.IvaSinIeps.
        foreach (var pref in new[] { "Partida", "Compra" })
        {
            // The adjustment applies only where both the IVA and Ieps columns exist for that
            // prefix.
            if (!t.Columns.Contains(pref + " · IVA") || !t.Columns.Contains(pref + " · Ieps"))
                continue;
            foreach (DataRow fila in t.Rows)
                fila[pref + " · IVA"] = (object)PresentacionDocumento.IvaSinIeps(fila[pref + " · IVA"],
                    fila[pref + " · Ieps"]) ?? DBNull.Value;
        }

        return new Resultado(t, recorto, p.Tope, armado.IdsOmitidos, null);
    }

    private void Pintar(Resultado r)
    {
        if (r.Tabla == null)
        {
            VaciarRejilla();
            PonerResumen(r.Aviso ?? TextoInicial);
            return;
        }
        var t = r.Tabla;
        grid.DataSource = t;
        // Columns come new with each query, so the layout is rebuilt every time unless the user
        // has saved one.
        if (!ConsultaVistasLayoutHelper.TieneVistaGuardada(this))
        {
            // Si ya hay una vista guardada de este reporte, no se reacomoda encima.
            AcomodarColumnas();
        }
        view.BestFitColumns();

        if (t.Rows.Count == 0)
        {
            PonerResumen("No hay partidas de compra en el periodo y con los filtros elegidos.");
            return;
        }
        var txt = new System.Text.StringBuilder();
        txt.Append($"{t.Rows.Count:N0} partida(s), {t.Columns.Count} columnas.");
        if (r.Recorto) txt.Append($"   Se alcanzó el tope de {r.Tope:N0} renglones: "
            + "HAY MÁS que no se están mostrando. Acote las fechas o suba el tope.");
        if (r.IdsOmitidos > 0) txt.Append($"   ({r.IdsOmitidos} columna(s) de id sin catálogo legible, omitidas.)");
        // The red alert colour is used only when rows were cut off.
        PonerResumen(txt.ToString(), alerta: r.Recorto);
    }

    /// <summary>
    /// Oculta todas las columnas y muestra las de <see cref="Visibles"/> con su
    /// rótulo; las columnas técnicas no aparecen en el chooser.
    /// </summary>
    private void AcomodarColumnas()
    {
        view.BeginUpdate();
        try
        {
            // Every column is hidden first. The part after " · " is what EsTecnica judges: for
            // "Partida · PrecioUnitario" that is "PrecioUnitario", and a name without the
            // separator is taken whole.
            foreach (GridColumn col in view.Columns)
            {
                var campo = col.FieldName;
                var i = campo.IndexOf(" · ", StringComparison.Ordinal);
                var local = i >= 0 ? campo[(i + 3)..] : campo;
                col.Visible = false;
                col.OptionsColumn.ShowInCustomizationForm = !PresentacionDocumento.EsTecnica(local);
            }
        }
        finally { view.EndUpdate(); }

        // idx only grows for columns that exist, so the on-screen order follows Visibles with no
        // gaps where a column is missing.
        var idx = 0;
        foreach (var v in Visibles)
        {
            var col = view.Columns[v.Campo];
            if (col == null) continue;
            col.Caption = v.Rotulo;
            col.VisibleIndex = idx++;
        }
    }

    private string ArmarFiltro(EsquemaCompras e)
    {
        // Store and user columns are passed only when the schema has them; null leaves that filter
        // out of the WHERE text.
        var w = _barra.ConstruirWhere(new FiltroMovimientosColumnas
        {
            ColFecha = "c.Fecha",
            ColTienda = e.Tienda ? "c.IdTienda" : null,
            ColCajero = e.Usuario ? "c.IdUsuario" : null,
        });
        // The condition is added only when the column exists; ISNULL counts a NULL flag as not
        // cancelled.
        if (e.Cancelada && !_chkCanceladas.Checked)
            w += " AND ISNULL(c.Cancelada, 0) = 0";
        var almacenes = _barra.AlmacenesSeleccionados();
        // A line is kept only if an inventory movement exists for the same purchase and article,
        // with an origin containing "Compra", in one of the chosen warehouses. The condition is
        // skipped when that table is absent.
        if (almacenes.Count > 0 && e.MovInv)
            w += " AND EXISTS (SELECT 1 FROM dbo.movimientos_inventario mi2"
              + " WHERE mi2.id_documento = c.IdCompra"
              + " AND mi2.id_articulo = dc.IdArticulo"
              + " AND mi2.origen_documento LIKE '%Compra%'"
              + " AND mi2.id_almacen IN (" + string.Join(",", almacenes) + "))";
        return w;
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
    /// KeyPreview lets the form see F5 even when the grid has focus.
    /// </summary>
    private void InitializeComponent()
    {
        lblResumen = new LabelControl();
        grid = new GridControl();
        view = new GridView();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)view).BeginInit();
        SuspendLayout();
        //
        // lblResumen
        //
        lblResumen.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblResumen.Appearance.Options.UseFont = true;
        lblResumen.Appearance.Options.UseTextOptions = true;
        lblResumen.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblResumen.Dock = DockStyle.Top;
        lblResumen.Name = "lblResumen";
        lblResumen.Padding = new Padding(8, 4, 8, 4);
        lblResumen.TabIndex = 1;
        lblResumen.Text = TextoInicial;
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
        view.OptionsView.ColumnAutoWidth = false;
        view.OptionsView.ShowAutoFilterRow = true;
        //
        // FrmReporteDetalleComprasCompleto
        //
        ClientSize = new System.Drawing.Size(1320, 700);
        Controls.Add(grid);
        Controls.Add(lblResumen);
        KeyPreview = true;
        Name = "FrmReporteDetalleComprasCompleto";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Detalle de compras por proveedor";
        WindowState = FormWindowState.Maximized;
        Load += FrmReporteDetalleComprasCompleto_Load;
        KeyDown += FrmReporteDetalleComprasCompleto_KeyDown;
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)view).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>Lo que el esquema de <c>Compras</c> deja ver; inmutable y barato de copiar.</summary>
    private sealed record EsquemaCompras(bool Tienda, bool Usuario, bool Cancelada, bool MovInv)
    {
        /// <summary>
        /// Called from Load on the UI thread and from Consultar through Task.Run; each call opens
        /// its own connection.
        /// </summary>
        public static EsquemaCompras Leer()
        {
            using var c = SqlConnectionFactory.OpenNew();
            return new EsquemaCompras(
                ReporteFiltros.ColExiste(c, "Compras", "IdTienda"),
                ReporteFiltros.ColExiste(c, "Compras", "IdUsuario"),
                ReporteFiltros.ColExiste(c, "Compras", "Cancelada"),
                ReporteFiltros.TablaExiste(c, "movimientos_inventario"));
        }
    }

    /// <summary>
    /// Values captured on the UI thread for use by the background read.
    /// </summary>
    private sealed record Pedido(DateTime Desde, DateTime Hasta, string Filtro, int Tope);

    /// <summary>
    /// Either Tabla is null and Aviso explains why, or Tabla holds the rows with the cut flag, the
    /// limit and the count of omitted id columns.
    /// </summary>
    private sealed record Resultado(DataTable Tabla, bool Recorto, int Tope, int IdsOmitidos, string Aviso);
}
