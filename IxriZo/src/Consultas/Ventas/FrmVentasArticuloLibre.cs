using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Consultas.Ventas;

// Consulta de la tabla `VentasArticuloLibre`: lo que se cobró con el botón del
// artículo libre por precio directo, con grid nativo de DevExpress.
//
// Filtros: periodo Desde/Hasta, Tienda, Caja y Cajero. El grid carga al elegir
// fechas y presionar Consultar. Columnas: Folio, Fecha, Descripción, Cantidad,
// Precio U., Total, Vendedor (usuario que cobró), Tienda y Caja. Total suma.
//
// Antes de leer se verifica el esquema: si falta la tabla no se consulta; la
// columna del nombre del usuario se elige entre las que existan; el candado de
// tienda y la columna Tienda sólo se usan si la tabla tiene IdTienda, y el
// filtro de cajas sólo si tiene IdCaja. Fechas con `CAST(Fecha AS DATE)`.
//
// Precisión: Precio U. y Total con `$#,##0.00`; Cantidad con `N4`. Total suma
// en el pie del grid.
public sealed partial class FrmVentasArticuloLibre : XtraForm
{
    private const string Titulo = "Ventas Artículo Libre";
    private const string TextoConsultar = "Consultar";
    private const string Dinero = "$#,##0.00";

    private bool _consultando;

    // ------------------------------------------------------------- ciclo de vida

    public FrmVentasArticuloLibre()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        DateTime hoy = HorarioSistema.Ahora().Date;
        // The default period runs from the first of the current month to today, using the system
        // clock from HorarioSistema.
        dtDesde.EditValue = new DateTime(hoy.Year, hoy.Month, 1);
        dtHasta.EditValue = hoy;

        // Reflujo del layout + ventana con tope de alto para que la barra de estado
        // y la botonera siempre queden a la vista (deja libre el taskbar: 180 px).
        UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    private void FrmVentasArticuloLibre_Load(object sender, EventArgs e)
    {
        try
        {
            ReporteFiltros.CargarTiendas(cboTiendas);
            ReporteFiltros.CargarCajas(cboCajas, Array.Empty<int>());
            ReporteFiltros.CargarCajeros(cboCajeros);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmVentasArticuloLibre.Load", "No se pudieron cargar las tiendas, las cajas y los cajeros del filtro.", ex);
        }
    }

    // Recargar el combo de Cajas cuando cambien las tiendas (independiente).
    private void cboTiendas_EditValueChanged(object sender, EventArgs e)
    {
        // The register list depends on the stores that are checked, so changing the stores reloads
        // it.
        ReporteFiltros.CargarCajas(cboCajas, ReporteFiltros.Seleccionados(cboTiendas));
    }

    // --------------------------------------------------- consulta (respeta el diferimiento)

    private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

    private async void Consultar()
    {
        // _consultando blocks a second click while a query is still running. Consultar is async
        // void, so overlapping calls would otherwise race to paint the grid.
        if (_consultando) return;

        if (dtDesde.EditValue is not DateTime desde || dtHasta.EditValue is not DateTime hasta)
        {
            XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Only the dates are compared, so the same day for Desde and Hasta is a valid one-day
        // period.
        if (hasta.Date < desde.Date)
        {
            XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The combo selections and the store lock are read here, on the UI thread, because Leer
        // must not touch controls from the worker thread.
        var filtros = new Filtros(
            Desde: desde.Date,
            Hasta: hasta.Date,
            CandadoTienda: ReporteFiltros.FiltroTiendaCandado("val.IdTienda", cboTiendas),
            Cajas: ReporteFiltros.Seleccionados(cboCajas),
            Cajeros: ReporteFiltros.Seleccionados(cboCajeros));

        _consultando = true;
        btnConsultar.Enabled = false;
        btnConsultar.Text = "Consultando…";
        btnExportar.Enabled = false;
        UseWaitCursor = true;
        Estado("Consultando las ventas de artículo libre del periodo…");

        try
        {
            // Leer is static and runs on a worker thread, so it only sees the Filtros snapshot.
            // The form can be closed while the query runs, so every step after the await first
            // checks IsDisposed.
            Resultado r = await Task.Run(() => Leer(filtros));
            if (IsDisposed) return;

            Pintar(r);
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;

            // The grid is cleared so that rows from an earlier period are not left looking like
            // the current result.
            grid.DataSource = null;
            string folio = ErroresUi.Mostrar(this, "FrmVentasArticuloLibre.Consultar",
                "No se pudieron consultar las ventas de artículo libre del periodo.", ex,
                contexto: $"desde {filtros.Desde:yyyy-MM-dd} hasta {filtros.Hasta:yyyy-MM-dd}");
            Estado("No se pudo consultar (folio " + folio + "). Revise la conexión y vuelva a presionar Consultar.", ColorSemantico.Neutro);
        }
        finally
        {
            // The flag is cleared even when the form is disposed. The control state is restored
            // only while the form is alive.
            _consultando = false;
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                btnConsultar.Text = TextoConsultar;
                btnConsultar.Enabled = true;
                // Export is re-enabled even after a failed query. ExportarExcel guards the empty
                // case itself.
                btnExportar.Enabled = true;
            }
        }
    }

    // ------------------------------------------------------------- consulta SQL

    private static Resultado Leer(Filtros f)
    {
        using SqlConnection conn = SqlConnectionFactory.OpenNew();

        // Si la base no tiene VentasArticuloLibre todavía: no leer, avisar.
        if (!ReporteFiltros.TablaExiste(conn, "VentasArticuloLibre"))
            return new Resultado(null, false);

        // Usuarios del cobro. Se resuelve la columna del nombre que exista
        // (NombreCompleto en las bases actuales; Nombre/Usuario/Login por compat).
        bool hayUs = ReporteFiltros.TablaExiste(conn, "Usuarios");
        // The first existing column wins, so the order of the checks sets the priority. If none
        // exists, colUsuario stays null and no join is made.
        string? colUsuario = ReporteFiltros.ColExiste(conn, "Usuarios", "NombreCompleto") ? "NombreCompleto" :
                             ReporteFiltros.ColExiste(conn, "Usuarios", "Nombre") ? "Nombre" :
                             ReporteFiltros.ColExiste(conn, "Usuarios", "NombreUsuario") ? "NombreUsuario" :
                             ReporteFiltros.ColExiste(conn, "Usuarios", "Usuario") ? "Usuario" :
                             ReporteFiltros.ColExiste(conn, "Usuarios", "Login") ? "Login" : null;

        // The join and the name are used only when both the table and a name column exist.
        // Otherwise a literal '' keeps the Usuario column in the result, so the grid layout stays
        // stable.
        string usSelect = hayUs && colUsuario is not null ? $"ISNULL(u.[{colUsuario}], '')" : "''";
        string usJoin = hayUs && colUsuario is not null ? "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = val.IdUsuario" : "";

        // Tienda: sólo si la tabla tiene IdTienda. La visualizamos por JOIN.
        bool hayTienda = ReporteFiltros.ColExiste(conn, "VentasArticuloLibre", "IdTienda");
        // The store lock references val.IdTienda, so it is dropped when that column is absent.
        // Otherwise the SQL would fail on a missing column.
        string candTienda = hayTienda ? f.CandadoTienda : "";

        // Caja: si la tabla tiene IdCaja, el filtro es independiente —se aplica
        // sobre val.IdCaja—, paralelo al de usuarios. La columna Caja se muestra
        // directo; no hay nombre de caja por JOIN.
        bool hayCaja = ReporteFiltros.ColExiste(conn, "VentasArticuloLibre", "IdCaja");
        string filCaja = hayCaja
            ? ReporteFiltros.InClause("val.IdCaja", f.Cajas)
            : "";

        string filCajero = ReporteFiltros.InClause("val.IdUsuario", f.Cajeros);
        string cajaSelect = hayCaja ? "val.IdCaja" : "CAST(NULL AS INT)";

        // Tienda is always selected, as '' when there is no IdTienda. The grid column then always
        // exists and is only hidden later.
        string tiendaSelect = hayTienda ? "ISNULL(t.Nombre, '')" : "''";
        string tiendaJoin = hayTienda ? "LEFT JOIN dbo.Tiendas t ON t.IdTienda = val.IdTienda" : "";

        // The date is cast to DATE, so BETWEEN includes the whole Hasta day. For example, Desde 1
        // and Hasta 31 still match a sale at 23:59 on day 31.
        string sql = $@"
SELECT
    val.Folio                                   AS Folio,
    val.Fecha                                   AS Fecha,
    val.Descripcion                             AS Descripcion,
    val.Cantidad                                AS Cantidad,
    val.PrecioUnitario                          AS PrecioUnitario,
    val.Total                                   AS Total,
    {usSelect}                                AS Usuario,
    {tiendaSelect}                                 AS Tienda,
    {cajaSelect}                                  AS Caja
FROM dbo.VentasArticuloLibre val
{usJoin}
{tiendaJoin}
WHERE CAST(val.Fecha AS DATE) BETWEEN @Desde AND @Hasta{candTienda}{filCaja}{filCajero}
ORDER BY val.Fecha DESC, val.IdVentaArticuloLibre DESC";

        using SqlCommand cmd = new(sql, conn) { CommandTimeout = 120 };
        cmd.Parameters.AddWithValue("@Desde", f.Desde);
        cmd.Parameters.AddWithValue("@Hasta", f.Hasta);

        // HayTienda travels with the table so Pintar can hide the store filter and column without
        // querying the schema again.
        return new Resultado(ConsultaSqlDiag.Llenar(cmd, nameof(FrmVentasArticuloLibre)), hayTienda);
    }

    // ------------------------------------------------------- pintado + estado

    private void Pintar(Resultado r)
    {
        DataTable? t = r.Tabla;

        // A null table means VentasArticuloLibre does not exist. This is different from an empty
        // table, which means no sales matched.
        if (t == null)
        {
            grid.DataSource = null;
            Estado("Esta base todavía no tiene la tabla de ventas de artículo libre (VentasArticuloLibre): no hay nada que consultar.");
            return;
        }

        tlpTienda.Visible = r.HayTienda;

        // AplicarFormato runs after binding because the grid creates its columns from the
        // DataTable when DataSource is set.
        grid.DataSource = t;
        AplicarFormato(r.HayTienda);

        if (t.Rows.Count == 0)
        {
            Estado("No hay ventas de artículo libre en el periodo y los filtros elegidos.");
            return;
        }

        decimal sum = 0;
        foreach (DataRow row in t.Rows)
            sum += row["Total"] is DBNull ? 0m : Convert.ToDecimal(row["Total"]);

        int n = t.Rows.Count;
        // For example, 3 rows totalling 1234.5 show "3 ventas de artículo libre por $1,234.50 en
        // el periodo."
        Estado($"{n:N0} {(n == 1 ? "venta" : "ventas")} de artículo libre por {sum.ToString(Dinero)} en el periodo.");
    }

    // Formato de columnas — caption en español, anchos, formatos numéricos.
    private void AplicarFormato(bool hayTienda)
    {
        hls("Folio",           "Folio",       110);
        hls("Fecha",           "Fecha",       140);
        hls("Descripcion",     "Descripción", 300);
        hls("Cantidad",        "Cantidad",     90, "N4");
        hls("PrecioUnitario",  "Precio U.",   100, Dinero);
        hls("Total",           "Total",       110, Dinero);
        hls("Usuario",         "Vendedor",    180);
        hls("Tienda",          "Tienda",      160);
        hls("Caja",            "Caja",         60);
        // The column is always present (see the Tienda select in Leer), so its visibility follows
        // the schema.
        var colT = view.Columns["Tienda"];
        if (colT != null) colT.Visible = hayTienda;

        // Resumen del pie: total de venta.
        var colTotal = view.Columns["Total"];
        if (colTotal != null)
        {
            colTotal.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.Sum;
            colTotal.SummaryItem.DisplayFormat = "Total: {0:$#,##0.00}";
        }
    }

    // Caption y ancho de una columna; con formato numérico se alinea a la derecha.
    private void hls(string field, string caption, int width, string? num = null)
    {
        var col = view.Columns[field];
        // A field missing from the result is skipped rather than failing.
        if (col == null) return;

        col.Caption = caption;
        col.Width = width;
        if (num != null)
        {
            col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            col.DisplayFormat.FormatString = num;
            col.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
        }
    }

    // ----------------------------------------------------------- exportar Excel

    private void btnExportar_Click(object sender, EventArgs e) => ExportarExcel();

    private void ExportarExcel()
    {
        // RowCount counts the rows the view shows, so it is 0 both before any query and when
        // nothing matched.
        if (view.RowCount == 0)
        {
            XtraMessageBox.Show(this, "La lista está vacía. Elija el periodo, presione Consultar y después exporte.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using SaveFileDialog dlg = new()
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = $"VentasArticuloLibre_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}.xlsx",
        };

        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            grid.ExportToXlsx(dlg.FileName);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmVentasArticuloLibre.Exportar",
                "No se pudo exportar la lista de ventas de artículo libre a Excel.", ex, contexto: dlg.FileName);
        }
    }

    // Texto de la barra de estado; con tono, fondo y color del texto suaves.
    private void Estado(string texto, Color? tono = null)
    {
        lblEstado.Text = texto;

        // Without a tone the label drops its custom colours, so an earlier tone does not remain
        // visible.
        if (tono is Color c) {
            var (fondo, foreGlow) = ColorSemantico.Suave(c);
            lblEstado.Appearance.BackColor   = fondo;
            lblEstado.Appearance.ForeColor   = foreGlow;
            lblEstado.Appearance.Options.UseBackColor = true;
            lblEstado.Appearance.Options.UseForeColor = true;
        }
        else
        {
            lblEstado.Appearance.Options.UseBackColor = false;
            lblEstado.Appearance.Options.UseForeColor = false;
        }
    }

    // ------------------------------------------------------------------ datos

    private sealed record Filtros(DateTime Desde, DateTime Hasta, string CandadoTienda, List<int> Cajas, List<int> Cajeros);

    private sealed record Resultado(DataTable? Tabla, bool HayTienda);
}
