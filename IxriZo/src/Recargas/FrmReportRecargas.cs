/*
 * Shows the recharges registered in a date range in a read-only grid, with a totals footer, an
 * Excel export and a plain-text reconciliation file. The search button validates the range, turns
 * the end date into end-of-day, runs ObtenerRecargas on a worker thread and hands the resulting
 * DataTable to Pintar, which binds it and computes totals. ObtenerRecargas probes the table for
 * optional columns and puts typed NULLs where they are missing, so the result keeps the same
 * columns. Both exports read the DataTable bound to the grid, not the database, and only work
 * after a successful search.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Core.Recargas;
using IxriZo.Diagnostico;
using IxriZo.Sincronizacion;

namespace IxriZo.Recargas;

public partial class FrmReportRecargas : DevExpress.XtraEditors.XtraForm
{
    private const string Titulo = "Reporte de Recargas";
    /// <summary>
    /// Blocks a second search while one is awaiting; set before the await and cleared in the
    /// finally block.
    /// </summary>
    private bool _consultando;

    // Periodo que está en pantalla y con el que se armó la consulta. El archivo de conciliación
    // sale del periodo resultante: así el nombre del archivo y lo que contiene coinciden.
    private DateTime _desdeConsultado;
    /// <summary>
    /// These stay at their default until the first successful search. A failed search clears the
    /// grid, so neither export can pair these dates with rows from another period.
    /// </summary>
    private DateTime _hastaConsultado;

    public FrmReportRecargas()
    {
        // Must run first: it creates dtDesde and dtHasta, which ConfigurarUi writes to.
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>
    /// Periodo inicial: los últimos 30 días hasta hoy. La consulta a la base solo se hace
    /// al presionar «Buscar».
    /// </summary>
    private void ConfigurarUi()
    {
        // Only the date part is kept. Counting both ends, the preset range covers 31 calendar
        // days.
        var hoy = HorarioSistema.Ahora().Date;
        dtDesde.EditValue = hoy.AddDays(-30);
        dtHasta.EditValue = hoy;
    }

    private async void btnBuscar_Click(object? sender, EventArgs e)
    {
        // Also catches clicks that arrive before the button is disabled below.
        if (_consultando)
        {
            return;
        }

        // EditValue is null when the user clears an editor, so both values must be DateTime to
        // continue.
        if (dtDesde.EditValue is not DateTime desdeSel || dtHasta.EditValue is not DateTime hastaSel)
        {
            XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Buscar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Compares dates only, so a range with the same start and end day is accepted.
        if (hastaSel.Date < desdeSel.Date)
        {
            XtraMessageBox.Show(this,
                "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Buscar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var desde = desdeSel.Date;
        // Makes the end inclusive: selecting a day gives that day at 23:59:59.9999999, so the
        // BETWEEN in ObtenerRecargas covers every record of that day.
        var hasta = hastaSel.Date.AddDays(1).AddTicks(-1);

        _consultando = true;
        btnBuscar.Enabled = false;
        btnExportar.Enabled = false;
        btnArchivoEmida.Enabled = false;
        UseWaitCursor = true;
        lblTotal.Text = "Consultando las recargas del periodo…";

        try
        {
            // Both filter variants are built here, on the UI thread. ObtenerRecargas picks one
            // once it knows whether the table has IdTienda.
            var candadoConTienda = ReporteFiltros.CandadoFranquicia("r.IdTienda");
            var candadoSinTienda = ReporteFiltros.CandadoFranquicia(null);

            var dt = await Task.Run(() => ObtenerRecargas(desde, hasta, candadoConTienda, candadoSinTienda));
            // The form may have been closed while the query ran. Touching its controls after that
            // would fail, so the result is dropped.
            if (IsDisposed)
            {
                return;
            }

            Pintar(dt);
            // Stored only after Pintar succeeds, so the file name always matches the rows on
            // screen.
            _desdeConsultado = desde.Date;
            _hastaConsultado = hasta.Date;
        }
        catch (Exception ex)
        {
            if (IsDisposed)
            {
                return;
            }

            // Clearing the grid makes both exports refuse instead of exporting the previous
            // period.
            grid.DataSource = null;
            // The returned folio is repeated in the footer so the user can quote it. The context
            // string records the exact range that failed.
            var folio = ErroresUi.Mostrar(this, "FrmReportRecargas.Buscar",
                "No se pudieron consultar las recargas del periodo.", ex,
                $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd HH:mm:ss}");
            lblTotal.Text = $"No se pudieron consultar las recargas (folio {folio}). Vuelva a presionar Buscar.";
        }
        finally
        {
            // Reset even after disposal; the controls are only touched while the form is alive.
            _consultando = false;
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                btnBuscar.Enabled = true;
                btnExportar.Enabled = true;
                btnArchivoEmida.Enabled = true;
            }
        }
    }

    private void btnExportar_Click(object? sender, EventArgs e)
    {
        ExportarExcel();
    }

    private void Pintar(DataTable dt)
    {
        grid.DataSource = dt;

        // The columns are created from the first result only and reused later. The SQL always
        // returns the same columns, so later tables fit them.
        if (view.Columns.Count == 0)
        {
            view.PopulateColumns();
        }

        FormatoDinero("Monto");
        FormatoDinero("Comision");
        view.BestFitColumns();

        // Sin la columna «Comision», el pie del reporte no toma en cuenta la comisión.
        var conComision = dt.Columns.Contains("Comision");

        // Builds one (status, amount, commission) tuple per row, with null wherever the database
        // value is DBNull or the commission column is absent.
        var renglones = dt.Rows.Cast<DataRow>()
            .Select(r => (r["Estatus"] as string,
                r["Monto"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(r["Monto"]),
                conComision && r["Comision"] != DBNull.Value ? (decimal?)Convert.ToDecimal(r["Comision"]) : null))
            .ToList();

        var t = TotalesRecargas.Sumar(renglones, conComision);
        lblTotal.Text = TotalesRecargas.Texto(t, Pesos);
    }

    /// <summary>
    /// Example: 1234.5 becomes "$1,234.50" under a culture that groups with commas and uses a
    /// decimal point.
    /// </summary>
    private static string Pesos(decimal v) => v.ToString("$#,##0.00");

    private void FormatoDinero(string campo)
    {
        // Returns null for an unknown field name, in which case the column is left unformatted.
        var col = view.Columns[campo];
        if (col is null)
        {
            return;
        }

        col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        col.DisplayFormat.FormatString = "$#,##0.00";
    }

    /// <summary>Indica si una columna existe en la tabla de la instalación.</summary>
    private static bool ColExiste(SqlConnection cn, string columna)
    {
        // COL_LENGTH returns NULL when the column (or the table) does not exist, so DBNull here
        // means "absent".
        using var cmd = new SqlCommand("SELECT COL_LENGTH('dbo.RecargasEmida', @c)", cn);
        cmd.Parameters.AddWithValue("@c", columna);
        var r = cmd.ExecuteScalar();
        return r is not null and not DBNull;
    }

    /// <summary>
    /// Una recarga por renglón: monto, folios de Emida y del carrier, número celular, caja,
    /// cajero y los datos del proveedor para poder conciliar la transacción.
    /// </summary>
    internal static DataTable ObtenerRecargas(DateTime desde, DateTime hasta, string candadoConTienda, string candadoSinTienda)
    {
        // Opens its own connection on each call because it runs on a worker thread, separate from
        // the UI.
        using var cn = new SqlConnection(ConexionRouter.CadenaActiva());
        cn.Open();

        // Each probe is a separate round trip: nine queries run before the report query.
        var conComision = ColExiste(cn, "Comision");
        var conIdVenta = ColExiste(cn, "IdVenta");
        var conIdCaja = ColExiste(cn, "IdCaja");
        var conIdTienda = ColExiste(cn, "IdTienda");
        var conIdUsuario = ColExiste(cn, "IdUsuario");

        // Datos del proveedor: columnas opcionales, para que una instalación todavía sin ellas
        // abra el reporte igual. Columna que falta, columna que sale vacía.
        var conCategoria = ColExiste(cn, "Categoria");
        var conCodigo = ColExiste(cn, "ResponseCode");
        var conH2H = ColExiste(cn, "H2HResultCode");
        var conProveedor = ColExiste(cn, "TransactionDateTime");

        // The variant that names r.IdTienda is used only when that column exists.
        var candado = conIdTienda ? candadoConTienda : candadoSinTienda;

        // Only fixed column names chosen above are interpolated; the dates go in as parameters.
        // The result always has the same 18 columns, newest first. The LEFT JOIN keeps recharges
        // that have no matching user, with Cajero as NULL.
        using var cmd = new SqlCommand($@"
SELECT
    r.IdRecargaEmida   AS ID,
    r.FechaRegistro    AS Fecha,
    r.Telefono,
    r.ProductId        AS Producto,
    {(conCategoria ? "r.Categoria" : "CAST(NULL AS NVARCHAR(20))")} AS Categoria,
    r.Monto,
    {(conComision ? "r.Comision" : "CAST(NULL AS DECIMAL(18,2))")} AS Comision,
    r.Estatus,
    r.InvoiceNo        AS [Invoice No],
    r.TransactionId    AS [Trans. ID],
    r.CarrierControlNo AS Autorizacion,
    {(conIdVenta ? "r.IdVenta" : "CAST(NULL AS INT)")} AS [Venta ID],
    {(conIdCaja  ? "r.IdCaja"  : "CAST(NULL AS INT)")} AS Caja,
    {(conIdUsuario ? "u.Usuario" : "CAST(NULL AS NVARCHAR(50))")} AS Cajero,
    r.TerminalId       AS Terminal,
    {(conCodigo ? "r.ResponseCode" : "CAST(NULL AS NVARCHAR(10))")} AS [Código],
    {(conH2H ? "r.H2HResultCode" : "CAST(NULL AS NVARCHAR(10))")} AS H2H,
    {(conProveedor ? "r.TransactionDateTime" : "CAST(NULL AS NVARCHAR(50))")} AS [Fecha del proveedor]
FROM dbo.RecargasEmida r
{(conIdUsuario ? "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = r.IdUsuario" : string.Empty)}
WHERE r.FechaRegistro BETWEEN @Desde AND @Hasta
{candado}
ORDER BY r.FechaRegistro DESC;", cn);

        // BETWEEN includes both ends, which is why the end value is one tick before the next
        // midnight.
        cmd.Parameters.AddWithValue("@Desde", desde);
        cmd.Parameters.AddWithValue("@Hasta", hasta);

        var dt = new DataTable();
        using (var da = new SqlDataAdapter(cmd))
        {
            da.Fill(dt);
        }

        return dt;
    }

    private void btnArchivoEmida_Click(object? sender, EventArgs e)
    {
        ExportarArchivoEmida();
    }

    /// <summary>
    /// Se exporta lo que se está viendo: el periodo que la consulta obtuvo, renglón por renglón
    /// — exitosas y no exitosas, incluidos los datos del proveedor —, sin tocar la base.
    /// </summary>
    private void ExportarArchivoEmida()
    {
        // Requires a DataTable with at least one row, which only a successful search leaves bound.
        if (grid.DataSource is not DataTable dt || dt.Rows.Count == 0)
        {
            XtraMessageBox.Show(this,
                "La lista está vacía. Elija el periodo, presione Buscar y después genere el archivo para Emida.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // Built before the save dialog, so a conversion error reaches the catch before the
            // user picks a file.
            var renglones = RenglonesArchivoEmida(dt);

            using var sfd = new SaveFileDialog
            {
                Filter = "Texto (*.txt)|*.txt",
                FileName =
                    Core.Recargas.ArchivoConciliacionEmida.NombreSugerido(_desdeConsultado, _hastaConsultado),
            };
            // Cancelling writes nothing.
            if (sfd.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // UTF-8 sin BOM.
            System.IO.File.WriteAllText(sfd.FileName,
                Core.Recargas.ArchivoConciliacionEmida.Archivo(renglones), new System.Text.UTF8Encoding(false));

            // The count equals the number of grid rows, because every row becomes one line.
            XtraMessageBox.Show(this,
                $"Se generó el archivo con {renglones.Count} operación(es) del {_desdeConsultado:dd/MM/yyyy} " +
                $"al {_hastaConsultado:dd/MM/yyyy}, exitosas y no exitosas. Envíelo al proveedor para conciliar " +
                $"o para aclarar las «Por aclarar».",
                "Archivo para Emida", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmReportRecargas.ArchivoEmida",
                "No se pudo generar el archivo de conciliación para Emida.", ex);
        }
    }

    /// <summary>
    /// Renglones del archivo, ordenados por fecha y después por ID: fecha, fecha del proveedor,
    /// terminal, transaction ID, invoice, producto, monto, teléfono y códigos de resultado.
    /// </summary>
    internal static System.Collections.Generic.List<string> RenglonesArchivoEmida(DataTable dt)
    {
        // Sorted oldest first by Fecha, then by ID, unlike the grid's newest-first order. An empty
        // Monto is written as 0, and text fields the installation lacks become empty through fpx.
        return dt.Rows.Cast<DataRow>()
            .OrderBy(r => Convert.ToDateTime(r["Fecha"])).ThenBy(r => Convert.ToInt32(r["ID"]))
            .Select(r => Core.Recargas.ArchivoConciliacionEmida.Renglon(
                Convert.ToDateTime(r["Fecha"]), fpx(r, "Fecha del proveedor"), fpx(r, "Terminal"),
                fpx(r, "Trans. ID"), Convert.ToInt32(r["Invoice No"]), fpx(r, "Producto"),
                r["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Monto"]), fpx(r, "Telefono"),
                fpx(r, "Código"), fpx(r, "H2H")))
            .ToList();
    }

    /// <summary>Dato del renglón, vacío si la instalación todavía no guarda esa columna.</summary>
    internal static string fpx(DataRow r, string c) =>
        r.Table.Columns.Contains(c) && r[c] != DBNull.Value ? Convert.ToString(r[c]) ?? "" : "";

    private void ExportarExcel()
    {
        // Same guard as the Emida file: it needs a non-empty result from a search.
        if (grid.DataSource is not DataTable dt || dt.Rows.Count == 0)
        {
            XtraMessageBox.Show(this,
                "La lista está vacía. Elija el rango de fechas, presione Buscar y después exporte.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // The suggested name uses today's date, not the searched range.
            using var sfd = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = $"RecargasEmida_{HorarioSistema.Ahora().Date:yyyyMMdd}.xlsx",
            };

            if (sfd.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // Exports from the grid view rather than the DataTable, so the money formats applied
            // in FormatoDinero carry over.
            view.ExportToXlsx(sfd.FileName);
            XtraMessageBox.Show(this, "Archivo exportado correctamente.",
                "Exportar", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmReportRecargas.Exportar",
                "No se pudo exportar la lista de recargas a Excel.", ex);
        }
    }
}
