using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas;

// Listado de las ventas canceladas del periodo, con la tasa de cancelación sobre todas las ventas.
// Solo lectura.
public sealed partial class FrmReporteCancelaciones : XtraForm
{
    private const string Titulo = "Cancelaciones de Ventas";

    // Bloqueo de doble clic mientras una consulta sigue en curso.
    private bool _consultando;
    private const string TextoConsultar = "Consultar";

    public FrmReporteCancelaciones()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Periodo por defecto del mes en curso (la consulta sigue siendo por días completos).
        var hoy = HorarioSistema.Ahora().Date;
        // The default period runs from the first day of the current month up to today.
        dtDesde.EditValue = new DateTime(hoy.Year, hoy.Month, 1);
        dtHasta.EditValue = hoy;

        // Desplaza el contenido cuando no cabe en la pantalla.
        UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    private void FrmReporteCancelaciones_Load(object? sender, EventArgs e)
    {
        try
        {
            ReporteFiltros.CargarTiendas(cboTiendas);
            ReporteFiltros.CargarCajas(cboCajas, []);
            TipoClienteReporte.CargarCombo(cboTipo);
            // Sin categoría de cliente disponible el filtro se oculta y el reporte sale completo.
            tlpCeldaTipo.Visible = TipoClienteReporte.Disponible;
        }
        catch (Exception ex)
        {
            // If loading fails, the form stays open with whatever filters were loaded.
            ErroresUi.Mostrar(this, "FrmReporteCancelaciones.Load", "No se pudieron cargar las tiendas, las cajas y los tipos de cliente del filtro.", ex);
        }
    }

    // Al cambiar la tienda o las tiendas, el listado de cajas se actualiza.
    private void cboTiendas_EditValueChanged(object? sender, EventArgs e)
    {
        ReporteFiltros.CargarCajas(cboCajas, ReporteFiltros.Seleccionados(cboTiendas));
    }

    // El check de agrupar por tipo solo decide si «Tipo de cliente» colapsa en el grid; la consulta no reabre.
    private void chkAgrupar_CheckedChanged(object? sender, EventArgs e)
    {
        // Only regroups the rows already shown; changing the check starts no new query.
        TipoClienteReporte.PrepararGrid(view, chkAgrupar.Checked, "Tipo de cliente");
    }

    private void btnConsultar_Click(object? sender, EventArgs e)
    {
        Consultar();
    }

    // La consulta corre en un hilo aparte; el grid y los totales se pintan de vuelta en el hilo de
    // la interfaz.
    private async void Consultar()
    {
        // Segundo clic sobre el botón mientras la primera corrida aún no termina.
        if (_consultando)
        {
            return;
        }

        // A cleared date editor holds null, so both fields must hold a DateTime before anything
        // runs.
        if (dtDesde.EditValue is not DateTime desde || dtHasta.EditValue is not DateTime hasta)
        {
            XtraMessageBox.Show(this,
                "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Only the dates are compared, so the same day in both fields is a valid one-day period.
        if (hasta.Date < desde.Date)
        {
            XtraMessageBox.Show(this,
                "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Every filter is read here, on the interface thread, because Leer runs on another thread
        // and must not touch the controls.
        var filtros = new Filtros(
            desde.Date,
            hasta.Date,
            cboAgrupar.SelectedIndex,                       // 0 Detalle · 1 Por vendedor · 2 Por día · 3 Por artículo (orden fijo del combo)
            ReporteFiltros.CandadoFranquicia("v.IdTienda", cboTiendas), // candado de franquicia y tiendas elegidas
            ReporteFiltros.Seleccionados(cboCajas),         // vacío = todas las cajas del periodo
            TipoClienteReporte.Seleccionado(cboTipo));      // categoría de cliente elegida

        // Read before the await for the same reason; later changes to the check do not affect this
        // run.
        bool agruparPorTipo = chkAgrupar.Checked;

        _consultando = true;
        btnConsultar.Enabled = false;
        btnConsultar.Text = "Consultando…";
        lblResumen.Text = "Consultando…";
        UseWaitCursor = true;

        try
        {
            // Leer opens its own connection inside the task, so the interface stays responsive
            // during both queries.
            var resultado = await Task.Run(() => Leer(filtros));

            // La ventana pudo cerrarse mientras se consultaba.
            if (IsDisposed)
            {
                return;
            }

            Pintar(resultado, filtros, agruparPorTipo);
        }
        catch (Exception ex)
        {
            // The window closed while the query failed, so there is nothing to paint the error on.
            if (IsDisposed)
            {
                return;
            }

            // Clears the previous result so old rows are not shown next to the error message.
            grid.DataSource = null;
            var folio = ErroresUi.Mostrar(this, "FrmReporteCancelaciones.Consultar",
                "No se pudieron consultar las cancelaciones del periodo.", ex,
                contexto: $"desde {filtros.Desde:yyyy-MM-dd} hasta {filtros.Hasta:yyyy-MM-dd}, modo {filtros.Modo}");
            lblResumen.Text = $"No se pudo consultar (folio {folio}). Vuelva a presionar Consultar.";
        }
        finally
        {
            // Reset even when the window is gone, so the guard never stays locked.
            _consultando = false;
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                btnConsultar.Text = TextoConsultar;
                btnConsultar.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Runs on a worker thread and uses one connection for both the list and the rate. It never
    /// touches controls.
    /// </summary>
    private static Resultado Leer(Filtros f)
    {
        using var cnn = SqlConnectionFactory.OpenNew(nameof(Leer));

        // Sin caja en Ventas el reporte sale igual, sin filtrar por caja.
        var existeIdCaja = ReporteFiltros.ColExiste(cnn, "Ventas", "IdCaja");

        // Candado de franquicia + tiendas + cajas + tipo de cliente.
        var wTiendas = f.CandadoTienda; // " AND v.IdTienda IN (…)" o ""
        // When Ventas has no IdCaja column, the chosen registers are ignored and every register is
        // included.
        var wCajas = existeIdCaja ? ReporteFiltros.InClause("v.IdCaja", f.Cajas) : "";
        var wTipo = TipoClienteReporte.WherePorIdCliente("v.IdCliente", f.TipoCliente);

        // Both ends of the period are whole days: the timestamp is cut to its date, so sales late
        // on the «Hasta» day still count. A null Cancelada counts as not cancelled.
        var whereBase = "ISNULL(v.Cancelada,0)=1 AND CAST(v.Fecha AS date) BETWEEN @desde AND @hasta" + wTiendas + wCajas + wTipo;

        string sql;
        switch (f.Modo)
        {
            // Grouping by IdUsuario as well as Nombre keeps two sellers with the same name apart.
            // Sales with no user, or with a blank name, fall under «(Sin vendedor)».
            case 1: // Por vendedor (el vendedor es el de la venta)
                sql =
                    "SELECT ISNULL(NULLIF(LTRIM(RTRIM(u.Nombre)),''),'(Sin vendedor)') AS Vendedor,\r\n" +
                    "                                    COUNT(*) AS Canceladas, CAST(SUM(v.Total) AS decimal(18,2)) AS Importe\r\n" +
                    "                             FROM dbo.Ventas v LEFT JOIN dbo.Usuarios u ON u.IdUsuario = v.IdUsuario\r\n" +
                    "                             WHERE " + whereBase + " GROUP BY v.IdUsuario, u.Nombre ORDER BY Importe DESC";
                break;
            case 2: // Por día
                sql =
                    "SELECT CAST(v.Fecha AS date) AS Dia, COUNT(*) AS Canceladas, CAST(SUM(v.Total) AS decimal(18,2)) AS Importe\r\n" +
                    "                             FROM dbo.Ventas v WHERE " + whereBase + " GROUP BY CAST(v.Fecha AS date) ORDER BY Dia DESC";
                break;
            case 3: // Por artículo
                // Lines whose article no longer exists are grouped by the text on the sale line
                // and get an empty Clave.
                sql =
                    "SELECT ISNULL(ar.Clave,'') AS Clave, ISNULL(ar.Nombre, dv.Descripcion) AS Articulo,\r\n" +
                    "                                    CAST(SUM(dv.Cantidad) AS decimal(18,2)) AS Unidades, CAST(SUM(dv.Total) AS decimal(18,2)) AS Importe\r\n" +
                    "                             FROM dbo.DetalleVentas dv JOIN dbo.Ventas v ON v.IdVenta = dv.IdVenta\r\n" +
                    "                                  LEFT JOIN dbo.Articulos ar ON ar.IdArticulo = dv.IdArticulo\r\n" +
                    "                             WHERE " + whereBase + " GROUP BY ar.Clave, ISNULL(ar.Nombre, dv.Descripcion) ORDER BY Importe DESC";
                break;
            // The grid reads the «Tipo de cliente» column by that name, so the alias has to stay
            // the same.
            default: // Detalle (incluso si el índice del combo quedara fuera de rango)
                sql =
                    $"SELECT v.Folio, CAST(v.Fecha AS date) AS Fecha,\r\n" +
                    "                                    ISNULL(NULLIF(LTRIM(RTRIM(u.Nombre)),''),'') AS Vendedor,\r\n" +
                    "                                    ISNULL(cl.Nombre,'(Público)') AS Cliente,\r\n" +
                    $"                                    CAST(v.Total AS decimal(18,2)) AS Total, ISNULL(v.Observaciones,'') AS Observaciones{TipoClienteReporte.SelectComa("cl.TipoCliente", "Tipo de cliente")}\r\n" +
                    "                             FROM dbo.Ventas v LEFT JOIN dbo.Usuarios u ON u.IdUsuario = v.IdUsuario\r\n" +
                    $"                                  LEFT JOIN dbo.Clientes cl ON cl.IdCliente = v.IdCliente\r\n                             WHERE {whereBase} ORDER BY v.Fecha DESC, v.Folio DESC";
                break;
        }

        DataTable tabla;
        using (var cmd = new SqlCommand(sql, cnn))
        {
            // Dates go in as parameters without a time part, matching the CAST to date in the
            // query.
            cmd.Parameters.AddWithValue("@desde", f.Desde);
            cmd.Parameters.AddWithValue("@hasta", f.Hasta);
            TipoClienteReporte.AgregarParametro(cmd, f.TipoCliente);
            tabla = ConsultaSqlDiag.Llenar(cmd, nameof(FrmReporteCancelaciones));
        }

        // Runs before the table reaches the grid, so grouping by type sees values already in their
        // canonical form.
        TipoClienteReporte.Canonizar(tabla, "Tipo de cliente");

        // The rate query runs only after the cancelled list is already read. A failure here is
        // carried in Resultado and never hides that list.
        try
        {
            // Tasa de cancelación sobre TODAS las ventas del periodo (canceladas o no), con el mismo filtro de cajas y tiendas.
            var (nCanc, nTot, impCanc, impTot) = LeerTasa(cnn, f, wTiendas, wCajas, wTipo);
            return new Resultado(tabla, nCanc, nTot, impCanc, impTot, null);
        }
        catch (Exception ex)
        {
            // La lista de canceladas ya quedó lista; si nada más el cálculo de la tasa falla, se muestra lo logrado con el aviso en el resumen.
            return new Resultado(tabla, 0, 0, 0m, 0m, ex);
        }
    }

    /// <summary>
    /// Uses the same store, register and customer-type filters as the list but no Cancelada
    /// condition, so the total covers every sale of the period.
    /// </summary>
    private static (int nCanc, int nTot, decimal impCanc, decimal impTot) LeerTasa(
        SqlConnection cnn, Filtros f, string wTiendas, string wCajas, string wTipo)
    {
        using var cmd = new SqlCommand(
            "SELECT\r\n" +
            "                SUM(CASE WHEN ISNULL(v.Cancelada,0)=1 THEN 1 ELSE 0 END) AS NCanc,\r\n" +
            "                SUM(CASE WHEN ISNULL(v.Cancelada,0)=1 THEN v.Total ELSE 0 END) AS ImpCanc,\r\n" +
            "                COUNT(*) AS NTot, SUM(v.Total) AS ImpTot\r\n" +
            "                FROM dbo.Ventas v\r\n" +
            "                WHERE CAST(v.Fecha AS date) BETWEEN @desde AND @hasta" + wTiendas + wCajas + wTipo,
            cnn);
        cmd.Parameters.AddWithValue("@desde", f.Desde);
        cmd.Parameters.AddWithValue("@hasta", f.Hasta);
        TipoClienteReporte.AgregarParametro(cmd, f.TipoCliente);
        using var rd = cmd.ExecuteReader();
        // An aggregate with no GROUP BY always returns one row. This branch is only a fallback.
        if (!rd.Read())
        {
            return (0, 0, 0m, 0m);
        }

        // SUM over no rows comes back as NULL, so each value falls back to zero. COUNT(*) always
        // comes back as a number.
        int nCanc = rd["NCanc"] == DBNull.Value ? 0 : Convert.ToInt32(rd["NCanc"]);
        int nTot = rd["NTot"] == DBNull.Value ? 0 : Convert.ToInt32(rd["NTot"]);
        decimal impCanc = rd["ImpCanc"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["ImpCanc"]);
        decimal impTot = rd["ImpTot"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["ImpTot"]);
        return (nCanc, nTot, impCanc, impTot);
    }

    private void Pintar(Resultado r, Filtros f, bool agruparPorTipo)
    {
        grid.DataSource = r.Tabla;
        // Each grouping mode returns different columns, so the columns are rebuilt from the table
        // on every run. The setup below only touches columns that exist.
        view.PopulateColumns();

        // Etiquetas y formatos por los nombres reales de las columnas.
        Dinero("Importe");
        Dinero("Total");

        var cCanceladas = view.Columns["Canceladas"];
        if (cCanceladas != null)
        {
            cCanceladas.Summary.Add(DevExpress.Data.SummaryItemType.Sum, "Canceladas", "{0:n0}");
        }

        var cUnidades = view.Columns["Unidades"];
        if (cUnidades != null)
        {
            cUnidades.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            cUnidades.DisplayFormat.FormatString = "n2";
            cUnidades.Summary.Add(DevExpress.Data.SummaryItemType.Sum, "Unidades", "{0:n2}");
        }

        var cDia = view.Columns["Dia"];
        if (cDia != null)
        {
            cDia.Caption = "Día";
            cDia.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            cDia.DisplayFormat.FormatString = "dd/MM/yyyy";
        }

        var cFecha = view.Columns["Fecha"];
        if (cFecha != null)
        {
            cFecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            cFecha.DisplayFormat.FormatString = "dd/MM/yyyy";
        }

        // Ancho fijo para las observaciones del detalle.
        var cObs = view.Columns["Observaciones"];
        if (cObs != null)
        {
            cObs.Width = 260;
        }

        view.BestFitColumns();

        // Se aplica tras el autoajuste.
        TipoClienteReporte.PrepararGrid(view, agruparPorTipo, "Tipo de cliente");

        // With no rows the summary stops here, so a rate error is neither registered nor shown.
        if (r.Tabla.Rows.Count == 0)
        {
            lblResumen.Text = "No hay cancelaciones en el periodo elegido.";
            return;
        }

        if (r.ErrorTasa != null)
        {
            var folio = ErroresUi.Registrar("FrmReporteCancelaciones.Tasa", r.ErrorTasa,
                $"desde {f.Desde:yyyy-MM-dd} hasta {f.Hasta:yyyy-MM-dd}");
            lblResumen.Text =
                $"No se pudo calcular la tasa de cancelación (folio {folio}); las cancelaciones de la lista sí son las del periodo.";
            return;
        }

        // The rate is measured by amount, not by ticket count. For example, 1,250.00 cancelled out
        // of 50,000.00 sold gives 2.50 %. A zero total gives text instead, so the division by zero
        // never runs.
        var tasaTxt = r.ImporteTotal != 0m
            ? $"{Math.Round(r.ImporteCancelado * 100m / r.ImporteTotal, 2):n2} %"
            : "sin importe vendido con qué compararla";
        lblResumen.Text =
            $"Canceladas: {r.NCanceladas:n0} de {r.NTickets:n0} tickets   ·   Importe cancelado: {Pesos(r.ImporteCancelado)} de {Pesos(r.ImporteTotal)}   ·   Tasa de cancelación: {tasaTxt}";
    }

    /// <summary>
    /// Does nothing when the current mode has no column by that name; Importe and Total never
    /// appear together.
    /// </summary>
    private void Dinero(string campo)
    {
        var col = view.Columns[campo];
        if (col == null)
        {
            return;
        }

        col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        col.DisplayFormat.FormatString = "$#,##0.00";
        col.Summary.Add(DevExpress.Data.SummaryItemType.Sum, campo, "{0:$#,##0.00}");
    }

    /// <summary>
    /// Uses the same mask as the grid columns, so the summary and the footer totals read alike.
    /// </summary>
    private static string Pesos(decimal v) => v.ToString("$#,##0.00");

    /// <summary>
    /// A snapshot of the filters taken on the interface thread. Modo follows the combo order, and
    /// any other value gives the detail view.
    /// </summary>
    private sealed record Filtros(
        DateTime Desde,
        DateTime Hasta,
        int Modo,
        string CandadoTienda,
        List<int> Cajas,
        string TipoCliente);

    // ErrorTasa: excepción de LeerTasa cuando la tasa no pudo calcularse (es independiente de la lista de canceladas).
    private sealed record Resultado(
        DataTable Tabla,
        int NCanceladas,
        int NTickets,
        decimal ImporteCancelado,
        decimal ImporteTotal,
        Exception? ErrorTasa);
}
