using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas;

public partial class FrmReporteCompras : DevExpress.XtraEditors.XtraForm
{
    /// <summary>Modo «por documento»: un renglón por compra.</summary>
    private const string ModoDocumento = "doc";

    /// <summary>Modo «por artículo»: un renglón por cada partida comprada.</summary>
    protected const string ModoArticulo = "art";

    private const string TextoInicial = "Elija el periodo y presione Consultar.";
    private const string TextoConsultar = "Consultar";

    private FiltroMovimientosBar _filtros = null!;
    private CheckedComboBoxEdit _cboProveedores = null!;
    private RadioGroup _rgModo = null!;

    private readonly string _modoInicial;
    private bool _yaConsulto;

    // Consulta asíncrona en curso y cambio de modo pendiente.
    private bool _consultando;
    private bool _reconsultarAlTerminar;

    public FrmReporteCompras() : this(ModoDocumento) { }

    protected FrmReporteCompras(string modoInicial)
    {
        InitializeComponent();
        // Any value other than ModoArticulo, including null, starts in document mode.
        _modoInicial = modoInicial == ModoArticulo ? ModoArticulo : ModoDocumento;
        ConfigurarUi();
    }

    /// <summary>¿Está elegido el modo «por artículo»?</summary>
    private bool PorArticulo => _rgModo.EditValue?.ToString() == ModoArticulo;

    private void ConfigurarUi()
    {
        // Vistas guardadas del reporte.
        ConsultaVistasLayoutHelper.Attach(this);

        // Barra de filtros: tiendas y almacenes (en cascada) + periodo + Consultar + Limpiar.
        _filtros = FiltroMovimientosBar.Montar(this);
        _filtros.CascadaAlmacenPorTienda = true;
        _filtros.MostrarFiltros(tienda: true, almacen: true, cajero: false,
                                caja: false, vendedor: false);

        // --- Fila 2: Proveedor · Mostrar (agrupación) ---------------------------
        _cboProveedores = new CheckedComboBoxEdit { Size = new Size(220, 22) };
        _cboProveedores.Properties.NullText = "(Todos)";
        _cboProveedores.ToolTip = "Vacío: todos los proveedores.";

        _rgModo = new RadioGroup { Size = new Size(240, 28) };
        _rgModo.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[]
        {
            new(ModoDocumento, "Por documento"),
            new(ModoArticulo, "Por artículo"),
        });
        _rgModo.Properties.Columns = 2;
        _rgModo.Properties.Appearance.BackColor = Color.Transparent;
        _rgModo.Properties.Appearance.Options.UseBackColor = true;
        _rgModo.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
        _rgModo.EditValue = _modoInicial;
        _rgModo.ToolTip = "Por documento: un renglón por compra. Por artículo: un renglón por cada partida comprada.";
        _rgModo.SelectedIndexChanged += RgModo_SelectedIndexChanged;

        _filtros.AgregarCampos(
            UiReflujo.Campo("Proveedor:", _cboProveedores, 220, 70, 26),
            UiReflujo.Campo("Mostrar:",   _rgModo,         240, 60, 28));

        _filtros.Consultar += Consultar;
        _filtros.Limpiado += Limpiar;

        // El grid queda detrás de la barra de filtros (Dock.Top); se eleva.
        gridControl1.BringToFront();

        lblResumen.Text = TextoInicial;
        ActualizarTitulo();
    }

    private void FrmReporteCompras_Load(object? sender, EventArgs e)
    {
        try
        {
            _filtros.CargarCatalogos();
            ReporteFiltros.CargarProveedores(_cboProveedores);
        }
        catch (Exception ex)
        {
            // A failed catalog load only reports the error. The form stays open with empty filter
            // lists.
            ErroresUi.Mostrar(this, GetType().Name + ".Load",
                "No se pudieron cargar las tiendas, los almacenes y los proveedores del filtro.", ex);
        }
    }

    private void FrmReporteCompras_KeyDown(object? sender, KeyEventArgs e)
    {
        // KeyPreview is set in the designer, so F5 reaches the form even while a filter control
        // has focus.
        if (e.KeyCode != Keys.F5) return;
        // Goes through the filter bar rather than calling Consultar directly.
        _filtros.LanzarConsulta();
        e.Handled = true;
    }

    private void RgModo_SelectedIndexChanged(object? sender, EventArgs e)
    {
        ActualizarTitulo();
        // A mode change during a read is only recorded here. The finally block of Consultar
        // re-runs the query once the first read ends, because a second Consultar now would be
        // dropped by the guard.
        if (_consultando)
        {
            _reconsultarAlTerminar = true;
            return;
        }

        // Changing the mode before the first successful query only updates the title. Once results
        // are shown, the grid is re-queried in the new mode.
        if (_yaConsulto) Consultar();
    }

    private void ActualizarTitulo()
    {
        Text = PorArticulo ? "Compras por Artículo" : "Compras por Documento";
    }

    private void Limpiar()
    {
        VaciarRejilla();
        _cboProveedores.EditValue = null;
        // Reset so that a mode change after clearing does not re-query with empty filters.
        _yaConsulto = false;
        lblResumen.Text = TextoInicial;
    }

    /// <summary>Deja la cuadrícula sin datos (antes de consultar o tras un fallo).</summary>
    private void VaciarRejilla()
    {
        gridView1.BeginUpdate();
        try
        {
            gridView1.Columns.Clear();
            gridControl1.DataSource = null;
        }
        finally
        {
            gridView1.EndUpdate();
        }
    }

    /// <summary>Muestra al usuario que la consulta está en curso.</summary>
    private void PonerConsultando(bool consultando)
    {
        UseWaitCursor = consultando;
        // Consultar, Limpiar and both exports are disabled while reading, so the grid is not
        // cleared or exported halfway through a load.
        _filtros.BtnConsultar.Enabled = !consultando;
        _filtros.BtnConsultar.Text = consultando ? "Consultando…" : TextoConsultar;
        _filtros.BtnLimpiar.Enabled = !consultando;
        btnExcel.Enabled = !consultando;
        btnPdf.Enabled = !consultando;
    }

    /// <summary>
    /// async void: la lectura corre en segundo plano para no trabar la ventana;
    /// la SqlConnection la abre y cierra Leer.
    /// </summary>
    private async void Consultar()
    {
        // Re-entry guard. F5, the Consultar button and a mode change can all call this while a
        // read is still running, and a second call returns without doing anything.
        if (_consultando) return;

        // Rango no elegido o invertido: avisar y salir sin tocar la pantalla.
        if (_filtros.Desde.EditValue is not DateTime || _filtros.Hasta.EditValue is not DateTime)
        {
            XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (_filtros.FechaHasta < _filtros.FechaDesde)
        {
            XtraMessageBox.Show(this,
                "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Reads every filter on the UI thread before the background read, because Leer must not
        // touch controls. Both WHERE variants are built now because only Leer knows whether
        // Compras has IdTienda.
        var f = new Filtros(_filtros.FechaDesde, _filtros.FechaHasta, PorArticulo,
                            _filtros.ConstruirWhere(new FiltroMovimientosColumnas { ColFecha = "c.Fecha", ColTienda = "c.IdTienda" }),
                            _filtros.ConstruirWhere(new FiltroMovimientosColumnas { ColFecha = "c.Fecha", ColTienda = null }),
                            ReporteFiltros.Seleccionados(_cboProveedores), _filtros.AlmacenesSeleccionados());

        // Set before the await so a call made while Leer runs is rejected.
        _consultando = true;
        PonerConsultando(true);
        lblResumen.Text = "Consultando…";

        try
        {
            DataTable dt = await Task.Run(() => Leer(f));

            // La pantalla pudo cerrarse mientras Leer corría: no hay qué pintar.
            if (IsDisposed) return;

            // Set only after a successful read, so a failed first query does not make mode changes
            // re-query.
            _yaConsulto = true;
            Pintar(dt, f.PorArticulo);
        }
        catch (Exception ex)
        {
            // Checked before VaciarRejilla and ErroresUi.Mostrar, which both touch the form's
            // controls.
            if (IsDisposed) return;        // cerró la pantalla a media carga: ya no hay dónde mostrar el error

            // Clears the grid so rows from the previous period are not shown under an error
            // message.
            VaciarRejilla();               // no dejar el resultado del periodo anterior
            var folio = ErroresUi.Mostrar(this, GetType().Name + ".Consultar",
                "No se pudieron consultar las compras del periodo.", ex,
                $"desde {f.Desde:yyyy-MM-dd} hasta {f.Hasta:yyyy-MM-dd}, por artículo {f.PorArticulo}");
            lblResumen.Text = "No se pudo consultar (folio " + folio + "). Vuelva a presionar Consultar.";
        }
        finally
        {
            _consultando = false;

            // Si la ventana se cerró mientras Leer corría, ya no se tocan sus controles.
            if (!IsDisposed)
            {
                PonerConsultando(false);

                if (_reconsultarAlTerminar)
                {
                    _reconsultarAlTerminar = false;
                    // Sólo reconsulta si el modo realmente cambió durante la consulta.
                    if (_yaConsulto && f.PorArticulo != PorArticulo) Consultar();
                }
            }
        }
    }


    /// <summary>Consulta en el hilo de fondo: sólo arma la tabla, no toca la pantalla.
    /// <c>static</c> es deliberado: todo lo que necesita llega en <paramref name="f"/>.</summary>
    private static DataTable Leer(Filtros f)
    {
        // The connection is disposed when Leer returns or throws, so it is never open after the
        // task ends.
        using var cn = SqlConnectionFactory.OpenNew();

        // Algunas BDs antiguas no traen la columna IdTienda en Compras; en ese caso
        // se omite el filtro de tienda.
        bool hayIdTienda = ReporteFiltros.ColExiste(cn, "Compras", "IdTienda");

        // Las compras canceladas se excluyen sólo si existe la columna.
        bool hayCancelada = ReporteFiltros.ColExiste(cn, "Compras", "Cancelada");

        // Sin la tabla de movimientos de inventario no hay almacén que cruzar.
        bool hayMovInv = ReporteFiltros.TablaExiste(cn, "movimientos_inventario");

        // Every fragment appended below starts with " AND", and the SQL builders place whereDoc
        // right after "WHERE 1=1". Each filter is therefore optional and can be added in any
        // order.
        string whereDoc = hayIdTienda ? f.WhereConTienda : f.WhereSinTienda;
        if (hayCancelada) whereDoc += " AND ISNULL(c.Cancelada, 0) = 0";

        if (f.Proveedores.Count > 0)
        {
            // An empty supplier list adds no condition, which means all suppliers. The ids are
            // ints, for example [3, 7] gives " AND c.IdProveedor IN (3,7)".
            whereDoc += " AND c.IdProveedor IN (" + string.Join(",", f.Proveedores) + ")";
        }

        // Filtro de almacén: EXISTS por compra (o por compra y artículo).
        if (f.Almacenes.Count > 0 && hayMovInv)
        {
            // In article mode this EXISTS refers to dc.IdArticulo, an alias that only
            // SqlPorArticulo declares. The fragment and the builder must therefore both follow
            // f.PorArticulo. Without movimientos_inventario the warehouse selection is ignored.
            whereDoc += " AND EXISTS (SELECT 1 FROM dbo.movimientos_inventario mi2" +
                         " WHERE mi2.id_documento = c.IdCompra AND mi2.origen_documento LIKE '%Compra%'" +
                         (f.PorArticulo ? " AND mi2.id_articulo = dc.IdArticulo" : "") +
                         " AND mi2.id_almacen IN (" + string.Join(",", f.Almacenes) + "))";
        }

        // Columnas de IEPS: BDs viejas pueden no tenerlas.
        bool hayIeps = ReporteFiltros.ColExiste(cn, "Compras", "Ieps");
        // The line-level IEPS column is checked separately from the document-level one. Each flag
        // goes only to the builder that reads that table.
        bool hayIepsLinea = ReporteFiltros.ColExiste(cn, "DetalleCompras", "Ieps");
        string sql = f.PorArticulo
            ? SqlPorArticulo(whereDoc, hayIepsLinea, hayMovInv)
            : SqlPorDocumento(whereDoc, hayIeps, hayMovInv);

        // 90-second timeout.
        using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 90 };
        cmd.Parameters.AddWithValue("@desde", f.Desde);
        cmd.Parameters.AddWithValue("@hasta", f.Hasta);
        return ConsultaSqlDiag.Llenar(cmd, nameof(FrmReporteCompras));
    }

    private void Pintar(DataTable dt, bool porArticulo)
    {
        gridView1.BeginUpdate();
        try
        {
            // Limpiar y rearmar las columnas en cada consulta: si cambia el modo o el filtro,
            // el grid construye sólo las columnas del resultado.
            gridView1.Columns.Clear();
            gridControl1.DataSource = null;
            // Columns are cleared and DataSource is reset to null before the new table is bound.
            // Without this, columns from the other mode would stay behind.
            gridControl1.DataSource = dt;

            if (gridView1.Columns.Count == 0)
            {
                // Creates the columns from the DataTable when binding left the view with none.
                gridView1.PopulateColumns();
            }

            // El Id del documento es sólo clave técnica: jamás columna visible.
            var colId = gridView1.Columns["IdCompra"];
            if (colId != null)
            {
                // Hidden after the columns are created and before the caption loop, so IdCompra
                // stays out of the grid and out of the column chooser.
                colId.Visible = false;
                colId.OptionsColumn.ShowInCustomizationForm = false;
            }

            // Nombres y orden en español, salvo que haya una vista guardada.
            if (!ConsultaVistasLayoutHelper.TieneVistaGuardada(this))
            {
                var columnas = porArticulo ? ColumnasArticulo : ColumnasDocumento;
                int idx = 0;
                // VisibleIndex follows the array order. A field missing from the result is skipped
                // without using up an index, so the shown columns stay contiguous.
                foreach (var (campo, titulo) in columnas)
                {
                    var col = gridView1.Columns[campo];
                    if (col == null) continue;
                    col.Caption = titulo;
                    col.Visible = true;
                    col.VisibleIndex = idx++;
                }
            }
        }
        finally
        {
            gridView1.EndUpdate();
        }

        // Runs after EndUpdate so widths are measured on the final columns and data.
        gridView1.BestFitColumns();

        GridViewHelper.AplicarTodasMejoras(gridView1);

        // El costo unitario no se suma: de sus totales sólo se deja el conteo.
        var colCostoUnit = gridView1.Columns["Costo"];
        if (colCostoUnit != null)
        {
            // Iterates backwards so RemoveAt does not shift items that have not been checked yet.
            for (int i = colCostoUnit.Summary.Count - 1; i >= 0; i--)
            {
                if (colCostoUnit.Summary[i].SummaryType != DevExpress.Data.SummaryItemType.Count)
                {
                    colCostoUnit.Summary.RemoveAt(i);
                }
            }
        }

        // Set after the helper call so the group panel ends up hidden whatever the helper set.
        gridView1.OptionsView.ShowGroupPanel = false;

        PintarResumen(dt, porArticulo);
    }

    private void PintarResumen(DataTable dt, bool porArticulo)
    {
        if (dt.Rows.Count == 0)
        {
            lblResumen.Text = porArticulo
                ? "No hay partidas de compra en el periodo y con los filtros elegidos."
                : "No hay compras en el periodo y con los filtros elegidos.";
            return;
        }

        if (porArticulo)
        {
            // En modo «por artículo» la misma compra se repite en varias filas: sumar Total
            // contaría el documento tantas veces como artículos tenga.
            var documentos = new HashSet<object>();
            if (dt.Columns.Contains("IdCompra"))
            {
                // Distinct purchases are counted from boxed IdCompra values. For example, 3 lines
                // from purchases 10, 10 and 12 give "Partidas: 3 · De 2 compra(s)". If the column
                // is missing, the count is 0.
                foreach (DataRow row in dt.Rows) documentos.Add(row["IdCompra"]);
            }

            lblResumen.Text = $"Partidas: {dt.Rows.Count:n0}   ·   De {documentos.Count:n0} compra(s)";
            return;
        }

        decimal totalCompras = 0m;
        foreach (DataRow row in dt.Rows)
        {
            // A NULL Total counts as 0. For example, totals 100, NULL and 50.5 give 150.50.
            totalCompras += row["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Total"]);
        }

        // With the format "$#,##0.00", 1234.5 shows as $1,234.50. The separators follow the
        // current culture.
        lblResumen.Text = $"Compras: {dt.Rows.Count:n0}   ·   Total comprado: {totalCompras.ToString("$#,##0.00")}";
    }

    /// <summary>SQL «por documento»: un renglón por compra: folio, fecha, tienda, almacén,
    /// proveedor, subtotal, IVA, IEPS, total y estatus.</summary>
    private static string SqlPorDocumento(string whereCompras, bool hayIeps, bool hayMovInv)
    {
        string exprIva  = DesgloseDocumentoAlmacen.ExpresionIvaSql("c", hayIeps);
        string exprIeps = DesgloseDocumentoAlmacen.ExpresionIepsSql("c", hayIeps);
        // El «Almacén» de la compra sale del kardex (qué almacén la recibió).
        string selAlm = hayMovInv
            ? "OUTER APPLY (SELECT TOP 1 a.Nombre FROM dbo.movimientos_inventario mi" +
              " JOIN dbo.Almacenes a ON a.IdAlmacen = mi.id_almacen" +
              " WHERE mi.id_documento = c.IdCompra AND mi.origen_documento LIKE '%Compra%') alm"
            : "OUTER APPLY (SELECT CAST(NULL AS NVARCHAR(100)) AS Nombre) alm";
        return "\r\n" +
            $"SELECT c.IdCompra,\r\n" +
            $"       c.Folio,\r\n" +
            $"       CAST(c.Fecha AS date)   AS Fecha,\r\n" +
            $"       ISNULL(t.Nombre,'—')    AS Tienda,\r\n" +
            $"       ISNULL(alm.Nombre,'—')  AS Almacen,\r\n" +
            $"       ISNULL(p.Nombre,'—')    AS Proveedor,\r\n" +
            $"       ISNULL(c.Subtotal,0)    AS Subtotal,\r\n" +
            $"       {exprIva}                   AS IVA,\r\n" +
            $"       {exprIeps}                  AS IEPS,\r\n" +
            $"       ISNULL(c.Total,0)       AS Total,\r\n" +
            $"       ISNULL(c.Estatus,'')    AS Estatus\r\n" +
            "FROM dbo.Compras c\r\n" +
            "LEFT JOIN dbo.Tiendas t     ON t.IdTienda = c.IdTienda\r\n" +
            "LEFT JOIN dbo.Proveedores p ON p.IdProveedor = c.IdProveedor\r\n" +
            $"{selAlm}\r\n" +
            $"WHERE 1=1{whereCompras}\r\n" +
            "ORDER BY c.Fecha DESC, c.Folio";
    }

    /// <summary>SQL «por artículo»: un renglón por partida, con su IVA e IEPS.</summary>
    private static string SqlPorArticulo(string whereCompras, bool hayIeps, bool hayMovInv)
    {
        string exprIva  = DesgloseDocumentoAlmacen.ExpresionIvaSql("dc", hayIeps);
        string exprIeps = DesgloseDocumentoAlmacen.ExpresionIepsSql("dc", hayIeps);
        string selAlm = hayMovInv
            ? "OUTER APPLY (SELECT TOP 1 a.Nombre FROM dbo.movimientos_inventario mi" +
              " JOIN dbo.Almacenes a ON a.IdAlmacen = mi.id_almacen" +
              " WHERE mi.id_documento = c.IdCompra AND mi.id_articulo = dc.IdArticulo" +
              " AND mi.origen_documento LIKE '%Compra%') a2"
            : "OUTER APPLY (SELECT CAST(NULL AS NVARCHAR(100)) AS Nombre) a2";
        return "\r\n" +
            $"SELECT c.IdCompra,\r\n" +
            $"       c.Folio,\r\n" +
            $"       CAST(c.Fecha AS date)   AS Fecha,\r\n" +
            $"       ISNULL(t.Nombre,'—')    AS Tienda,\r\n" +
            $"       ISNULL(a2.Nombre,'—')   AS Almacen,\r\n" +
            $"       ISNULL(p.Nombre,'—')    AS Proveedor,\r\n" +
            $"       ISNULL(ar.Clave,'')     AS Clave,\r\n" +
            $"       ISNULL(ar.Nombre,'')    AS Articulo,\r\n" +
            $"       dc.Cantidad,\r\n" +
            $"       dc.PrecioUnitario       AS Costo,\r\n" +
            $"       ISNULL(dc.Total, dc.Cantidad * dc.PrecioUnitario) AS Importe,\r\n" +
            $"       {exprIva}                   AS IVA,\r\n" +
            $"       {exprIeps}                  AS IEPS\r\n" +
            "FROM dbo.DetalleCompras dc\r\n" +
            "JOIN dbo.Compras c           ON c.IdCompra = dc.IdCompra\r\n" +
            "LEFT JOIN dbo.Articulos ar   ON ar.IdArticulo = dc.IdArticulo\r\n" +
            "LEFT JOIN dbo.Tiendas t      ON t.IdTienda = c.IdTienda\r\n" +
            "LEFT JOIN dbo.Proveedores p  ON p.IdProveedor = c.IdProveedor\r\n" +
            $"{selAlm}\r\n" +
            $"WHERE 1=1{whereCompras}\r\n" +
            "ORDER BY c.Fecha DESC, c.Folio, dc.Linea";
    }

    private void btnExcel_Click(object? sender, EventArgs e) => Exportar("xlsx");

    private void btnPdf_Click(object? sender, EventArgs e) => Exportar("pdf");

    private void Exportar(string tipo)
    {
        // RowCount counts the rows the view currently shows, so a grid filtered down to no rows
        // also blocks export.
        if (gridView1.RowCount <= 0)
        {
            XtraMessageBox.Show(this, "No hay datos para exportar: primero presione Consultar.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        string ext = tipo == "pdf" ? ".pdf" : ".xlsx";
        string? path = PdfExportHelper.ResolverRutaExport(
            tipo == "pdf" ? "PDF (*.pdf)|*.pdf" : "Excel (*.xlsx)|*.xlsx",
            $"Compras_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}{ext}");
        // A null path means the user cancelled the file dialog.
        if (path == null) return;

        try
        {
            if (tipo == "pdf")
            {
                PdfExportHelper.ExportarPdf(gridControl1, path, Text);
            }
            else
            {
                PdfExportHelper.ExportarXlsx(gridControl1, path, Text);
            }

            // The file path is reported only after the export call returns without an exception.
            XtraMessageBox.Show(this, "Archivo generado:\n" + path, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, GetType().Name + ".Exportar",
                "No se pudo generar el archivo. Revise que no esté abierto en otro programa y que la carpeta permita escribir.",
                ex, path);
        }
    }

    /// <summary>Columnas visibles del modo «por documento»: campo y título.</summary>
    private static readonly (string Campo, string Titulo)[] ColumnasDocumento =
    {
        ("Folio", "Folio"),
        ("Fecha", "Fecha"),
        ("Proveedor", "Proveedor"),
        ("Tienda", "Tienda"),
        ("Almacen", "Almacén"),
        ("Subtotal", "Subtotal"),
        ("IEPS", "IEPS"),
        ("IVA", "IVA"),
        ("Total", "Total"),
        ("Estatus", "Estatus"),
    };

    /// <summary>Columnas visibles del modo «por artículo»: campo y título.</summary>
    private static readonly (string Campo, string Titulo)[] ColumnasArticulo =
    {
        ("Folio", "Folio"),
        ("Fecha", "Fecha"),
        ("Proveedor", "Proveedor"),
        ("Clave", "Clave"),
        ("Articulo", "Artículo"),
        ("Cantidad", "Cantidad"),
        ("Costo", "Costo unitario"),
        ("Importe", "Importe"),
        ("IEPS", "IEPS"),
        ("IVA", "IVA"),
        ("Tienda", "Tienda"),
        ("Almacen", "Almacén"),
    };

    /// <summary>Filtros de una consulta, tomados en el hilo UI antes de leer en segundo plano.</summary>
    private sealed record Filtros(
        DateTime Desde,
        DateTime Hasta,
        bool PorArticulo,
        string WhereConTienda,
        string WhereSinTienda,
        List<int> Proveedores,
        List<int> Almacenes);
}
