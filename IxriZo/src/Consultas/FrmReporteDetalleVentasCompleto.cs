/*
 * Shows every readable column of each sale line, joined with its sale, article, client and
 * supplier, for a chosen period and set of filters. On Load the form checks the database for
 * optional columns and for the inventory-movements table. The resulting flags decide which filters
 * the bar shows and which WHERE clauses ArmarFiltro adds; if that check fails, Consultar repeats
 * it before querying. Consultar reads the controls on the UI thread, runs the SQL on a worker
 * through Task.Run, and hands the result to Pintar, which binds the grid and writes the status
 * line.
 */
using DevExpress.XtraEditors;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Consultas;

/// <summary>
/// Detalle de ventas con todas las columnas de dbo.Ventas, dbo.DetalleVentas,
/// dbo.Articulos, dbo.Clientes y dbo.Proveedores, más los catálogos legibles de sus ids.
/// Cuando el proveedor sale de un puente articulo-proveedor, el artículo con varios
/// proveedores muestra uno.
/// </summary>
public sealed partial class FrmReporteDetalleVentasCompleto : XtraForm
{
    /// <summary>
    /// Created by ConfigurarUi from the constructor, so it is already set by Load and Consultar,
    /// which is why those use the null-forgiving operator.
    /// </summary>
    private FiltroMovimientosBar? _barra;
    /// <summary>
    /// Set before the first await and cleared in finally, so a second Consultar raised while a
    /// query is running returns at once.
    /// </summary>
    private bool _consultando;
    /// <summary>
    /// These five flags are written only by AplicarEsquema; while they stay false, ArmarFiltro
    /// leaves out the store, till, salesperson, cancelled and warehouse conditions.
    /// </summary>
    private bool _tieneTienda;
    private bool _tieneCaja;
    private bool _tieneVendedor;
    private bool _tieneCancel;
    private bool _tieneMovInv;

    // Si la lectura del esquema en Load falló, el primer Consultar la repite.
    private bool _resuelto;

    private const string TextoConsultar = "Consultar";
    private const string TextoInicial = "Elija el periodo y presione Consultar.";

    /// <summary>
    /// Used when the spinner holds no positive value; it equals the spinner's initial value set in
    /// the designer.
    /// </summary>
    private const int TopePorOmision = 50_000;

    public FrmReporteDetalleVentasCompleto()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        _barra = FiltroMovimientosBar.Montar(this);
        _barra.Consultar += Consultar;
        _barra.Limpiado += Limpiar;
        GridViewHelper.AplicarTodasMejoras(vista);
        Helpers.UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    private void FrmReporteDetalleVentasCompleto_Load(object sender, EventArgs e)
    {
        // Runs on the UI thread; if it throws, _resuelto stays false and the first Consultar
        // retries on a worker.
        try { AplicarEsquema(LeerEsquema()); }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, $"{nameof(FrmReporteDetalleVentasCompleto)}.Load",
                "No se pudo leer qué filtros admite esta base. Los filtros quedan a la vista y Consultar lo vuelve a intentar.", ex);
        }
        // Loaded even when the schema check failed, so the bar's filters are still filled.
        _barra!.CargarCatalogos();
    }

    private void Limpiar()
    {
        grid.DataSource = null;
        Estado(TextoInicial);
    }

    private static EsquemaDetalle LeerEsquema()
    {
        // Static with its own connection, so Consultar can run it through Task.Run without
        // touching any control.
        using var cn = SqlConnectionFactory.OpenNew();
        return new EsquemaDetalle(
            ReporteFiltros.ColExiste(cn, "Ventas", "IdTienda"),
            ReporteFiltros.ColExiste(cn, "Ventas", "IdCaja"),
            ReporteFiltros.ColExiste(cn, "Ventas", "IdVendedor"),
            ReporteFiltros.ColExiste(cn, "Ventas", "Cancelada"),
            ReporteFiltros.TablaExiste(cn, "movimientos_inventario"));
    }

    private void AplicarEsquema(EsquemaDetalle e)
    {
        _tieneTienda = e.Tienda;
        _tieneCaja = e.Caja;
        _tieneVendedor = e.Vendedor;
        _tieneCancel = e.Cancel;
        _tieneMovInv = e.MovInv;
        _resuelto = true;
        _barra!.MostrarFiltros(tienda: _tieneTienda,
            almacen: _tieneMovInv,
            caja: _tieneCaja,
            cajero: true,
            vendedor: _tieneVendedor);
    }

    private async void Consultar()
    {
        if (_consultando) return;
        if (_barra!.Desde.EditValue is not DateTime || _barra.Hasta.EditValue is not DateTime)
        {
            XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Every control value is read here, before any await, because the worker lambdas must not
        // read controls.
        var desde = _barra.FechaDesde;
        var hasta = _barra.FechaHasta;
        int tope = TopeElegido();
        bool incluirCanceladas = chkCanceladas.Checked;

        _consultando = true;
        _barra.Enabled = false;
        flpOpciones.Enabled = false;
        _barra.BtnConsultar.Text = "Consultando…";
        UseWaitCursor = true;
        Estado("Consultando las partidas del periodo…");
        try
        {
            EsquemaDetalle esq;
            if (!_resuelto)
            {
                esq = await Task.Run(LeerEsquema);
                // The form may be closed during the await; returning avoids touching disposed
                // controls.
                if (IsDisposed) return;
                AplicarEsquema(esq);
            }

            // Built after a possible AplicarEsquema so the filter uses the latest schema flags.
            var consulta = new ConsultaDetalle(ArmarFiltro(incluirCanceladas), desde, hasta, tope);
            var r = await Task.Run(() => Leer(consulta));
            if (IsDisposed) return;
            Pintar(r);
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            grid.DataSource = null;
            // Mostrar returns a folio, which is repeated in the status line so the user can cite
            // it.
            string folio = ErroresUi.Mostrar(this, $"{nameof(FrmReporteDetalleVentasCompleto)}.Consultar",
                "No se pudo consultar el detalle de las ventas del periodo.", ex,
                $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}, tope {tope}");
            Estado($"No se pudo consultar (folio {folio}). Revise la conexión y vuelva a presionar Consultar.",
                ColorSemantico.Neutro);
        }
        finally
        {
            // Finally also runs on the early returns after disposal, so the re-entry flag is
            // always cleared; controls are restored only if the form still exists.
            _consultando = false;
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                _barra.BtnConsultar.Text = TextoConsultar;
                _barra.Enabled = true;
                flpOpciones.Enabled = true;
            }
        }
    }

    // spTope sin valor, en cero o negativo -> el tope por omisión.
    private int TopeElegido()
    {
        var v = spTope.Value;
        // Capped at int.MaxValue - 1 so that Tope + 1 in the SELECT cannot overflow; for example,
        // 50000 gives TOP (50001).
        return v > 0 ? (int)Math.Min(v, int.MaxValue - 1) : TopePorOmision;
    }

    private static ResultadoDetalle Leer(ConsultaDetalle c)
    {
        using var cn = SqlConnectionFactory.OpenNew();
        // With no table to read, a null Tabla plus a Motivo is returned, and Pintar shows that
        // text instead of a grid.
        if (!ReporteFiltros.TablaExiste(cn, "DetalleVentas"))
            return new ResultadoDetalle(null, "Esta base no tiene el detalle de las ventas (dbo.DetalleVentas): no hay partidas que detallar.",
                false, c.Tope, 0, false);

        // Each alias must match the one used in the FROM and JOIN text below, or the generated
        // column list would not resolve.
        var cols = new List<DetalleEnriquecidoSql.Bloque>
        {
            new() { Tabla = "Ventas", Alias = "v", Prefijo = "Venta" },
            new() { Tabla = "DetalleVentas", Alias = "dv", Prefijo = "Partida" },
            new() { Tabla = "Articulos", Alias = "ar", Prefijo = "Artículo" },
            new() { Tabla = "Clientes", Alias = "cl", Prefijo = "Cliente" },
            new() { Tabla = "Proveedores", Alias = "pr", Prefijo = "Proveedor" },
        };
        // Supplies the select list, the catalog joins and the count of omitted id columns used
        // later by Pintar.
        var armado = DetalleEnriquecidoSql.Armar(cn, cols);
        if (armado.Columnas.Count == 0)
            return new ResultadoDetalle(null, "No se encontró ninguna columna legible que mostrar.",
                false, c.Tope, 0, false);

        bool provEnArticulo = ReporteFiltros.ColExiste(cn, "Articulos", "IdProveedor");
        bool hayPuente = ReporteFiltros.TablaExiste(cn, "ArticulosProveedor");
        string joinProv = ArmarJoinProveedor(provEnArticulo, hayPuente);

        // One extra row is requested to detect the cut. WHERE 1=1 lets the filter begin with "
        // AND". Ordering newest first means the oldest lines are the ones dropped.
        var sql = $@"SELECT TOP ({c.Tope + 1})
       {string.Join(",\n       ", armado.Columnas)}
  FROM dbo.DetalleVentas dv
  JOIN dbo.Ventas v ON v.IdVenta = dv.IdVenta
  LEFT JOIN dbo.Articulos ar ON ar.IdArticulo = dv.IdArticulo
  LEFT JOIN dbo.Clientes cl ON cl.IdCliente = v.IdCliente{joinProv}{armado.JoinsCatalogo}
 WHERE 1=1{c.Filtro}
 ORDER BY v.Fecha DESC, v.IdVenta DESC";

        // A wide period with every column is slow, so the timeout is raised to 300 seconds.
        using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 300 };
        cmd.Parameters.AddWithValue("@desde", c.Desde);
        cmd.Parameters.AddWithValue("@hasta", c.Hasta);
        var t = ConsultaSqlDiag.Llenar(cmd, nameof(FrmReporteDetalleVentasCompleto));

        // Example: with tope 50000, 50001 rows come back, so Recorto is true and the extra row is
        // removed, leaving exactly 50000.
        bool masDeUna = t.Rows.Count > c.Tope;
        if (masDeUna) t.Rows.RemoveAt(t.Rows.Count - 1); // salió uno de más solo para delatar el recorte
        // UnProveedor is true only when the OUTER APPLY branch of ArmarJoinProveedor was used.
        return new ResultadoDetalle(t, null, masDeUna, c.Tope, armado.IdsOmitidos, !provEnArticulo && hayPuente);
    }

    private void Pintar(ResultadoDetalle r)
    {
        if (r.Tabla is null)
        {
            grid.DataSource = null;
            Estado(r.Motivo ?? TextoInicial, ColorSemantico.Neutro);
            return;
        }

        grid.DataSource = r.Tabla;
        // Column widths are fitted after binding, since the column set depends on the schema.
        vista.BestFitColumns();

        if (r.Tabla.Rows.Count == 0)
        {
            Estado("No hay ventas en el periodo y los filtros elegidos.");
            return;
        }

        var txt = new StringBuilder();
        txt.Append($"{r.Tabla.Rows.Count:N0} partida(s), {r.Tabla.Columns.Count} columnas.");
        if (r.Recorto)
            txt.Append($" Se alcanzó el tope de {r.Tope:N0}: HAY MÁS renglones que no se están mostrando. Acote las fechas o suba el tope.");
        if (r.IdsOmitidos > 0)
            txt.Append($" ({r.IdsOmitidos} columna(s) de id sin catálogo legible, omitidas.)");
        if (r.UnProveedor)
            txt.Append(" El artículo con varios proveedores muestra UNO.");
        // Only a cut turns the label to the alert colour; passing null resets any earlier colour.
        Estado(txt.ToString(), r.Recorto ? ColorSemantico.Alerta : null);
    }

    // Sin proveedor en Articulos y sin puente: las columnas del proveedor quedan en null.
    private static string ArmarJoinProveedor(bool provEnArticulo, bool hayPuente)
    {
        // The direct join is preferred when Articulos carries its own supplier id.
        if (provEnArticulo)
            return "\n  LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = ar.IdProveedor";
        if (hayPuente)
            return """

  OUTER APPLY (SELECT TOP 1 p2.* FROM dbo.ArticulosProveedor ap
                 JOIN dbo.Proveedores p2 ON p2.IdProveedor = ap.IdProveedor
                WHERE ap.IdArticulo = dv.IdArticulo
                ORDER BY ap.IdProveedor) pr
""";
        // The always-false join keeps the alias pr defined, so the pr columns in the select list
        // still resolve.
        return "\n  LEFT JOIN dbo.Proveedores pr ON 1 = 0";
    }

    private string ArmarFiltro(bool incluirCanceladas)
    {
        // Columns missing from the schema are passed as null, and the date column is v.Fecha.
        var wh = _barra.ConstruirWhere(new FiltroMovimientosColumnas
        {
            ColFecha = "v.Fecha",
            ColTienda = _tieneTienda ? "v.IdTienda" : null,
            ColCaja = _tieneCaja ? "v.IdCaja" : null,
            ColCajero = "v.IdUsuario",
            ColVendedor = _tieneVendedor ? "v.IdVendedor" : null,
        });
        // Por omisión quedan fuera, igual que los demás reportes de ventas, para que las
        // cifras cuadren entre uno y otro.
        if (_tieneCancel && !incluirCanceladas) wh += " AND ISNULL(v.Cancelada, 0) = 0";

        // Warehouse filter: keeps a line only if an inventory movement for the same sale and
        // article, whose origin contains "Venta", exists in a selected warehouse. It applies only
        // when that table exists.
        var ids = _barra.AlmacenesSeleccionados();
        if (ids.Count > 0 && _tieneMovInv)
            wh += $" AND EXISTS (SELECT 1 FROM dbo.movimientos_inventario mi2 WHERE mi2.id_documento = v.IdVenta AND mi2.id_articulo = dv.IdArticulo AND mi2.origen_documento LIKE '%Venta%' AND mi2.id_almacen IN ({string.Join(",", ids)}))";

        return wh;
    }

    private void Estado(string texto, System.Drawing.Color? tono = null)
    {
        lblEstado.Text = texto;
        // Without the else branch, an alert colour from a previous call would stay on later
        // neutral messages.
        if (tono is { } c)
        {
            var (back, fore) = ColorSemantico.Suave(c);
            lblEstado.Appearance.BackColor = back;
            lblEstado.Appearance.ForeColor = fore;
            lblEstado.Appearance.Options.UseBackColor = true;
            lblEstado.Appearance.Options.UseForeColor = true;
        }
        else { lblEstado.Appearance.Options.UseBackColor = false; lblEstado.Appearance.Options.UseForeColor = false; }
    }

    private sealed record EsquemaDetalle(
        bool Tienda, bool Caja, bool Vendedor, bool Cancel, bool MovInv);

    private sealed record ConsultaDetalle(string Filtro, DateTime Desde, DateTime Hasta, int Tope);

    /// <summary>
    /// A null Tabla means Motivo explains why; Tope is carried so that Pintar can quote the cap.
    /// </summary>
    private sealed record ResultadoDetalle(DataTable? Tabla, string? Motivo,
        bool Recorto, int Tope, int IdsOmitidos, bool UnProveedor);
}
