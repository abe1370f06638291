/*
 * Lists customers whose latest non-cancelled sale is older than a chosen number of days, with
 * purchase count, historical total and balance. Consultar snapshots the filters on the UI thread,
 * runs Leer on a background thread, and then either shows a franchise-scope notice or hands the
 * table to Pintar for formatting. Leer probes the database for optional columns and builds the SQL
 * to match, so a balance it cannot compute becomes 0. The _consultando flag keeps clicks from
 * starting overlapping queries.
 */
using System;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.Utils;
using DevExpress.Data;
using IxriZo.Cobranza;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Core.Franquicias;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas;

/// <summary>
///   "Clientes que ya no compran": reporte comercial de
///   inactividad. Para cada cliente con ventas no canceladas calcula la ultima compra y los dias
///   transcurridos, y lista a quien lleva mas de N dias sin comprar.
///
///   Los "dias sin comprar" se calculan contra la fecha del sistema.
/// </summary>
public sealed partial class FrmReporteClientesInactivos : XtraForm
{
    /// <summary>
    /// The designer also uses this as the button's initial caption, and the finally block in
    /// Consultar restores it.
    /// </summary>
    private const string TextoConsultar = "Consultar";

    /// <summary>
    /// Set before the background query starts and cleared in finally, so extra clicks while it runs
    /// are ignored.
    /// </summary>
    private bool _consultando;

    public FrmReporteClientesInactivos()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    private void FrmReporteClientesInactivos_Load(object sender, EventArgs e)
    {
        try
        {
            // The type filter is optional, so a failure here is reported and the rest of the form
            // stays usable.
            TipoClienteReporte.CargarCombo(cboTipo);
            tlpCeldaTipo.Visible = TipoClienteReporte.Disponible;
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmReporteClientesInactivos.Load",
                "No se pudieron cargar los tipos de cliente del filtro.", ex, null);
        }
    }

    private void chkAgrupar_CheckedChanged(object sender, EventArgs e)
    {
        // Regroups the rows already shown without querying again.
        TipoClienteReporte.PrepararGrid(view, chkAgrupar.Checked, "Tipo de cliente");
    }

    private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

    private async void Consultar()
    {
        if (_consultando)
            return;

        // Every value is read from the controls here because Leer runs off the UI thread. Both
        // lock and reason variants are computed now, since only Leer knows whether Ventas.IdTienda
        // exists.
        var f = new Filtros(
            Dias: (int)spDias.Value,
            SoloSaldo: chkSoloSaldo.Checked,
            TipoCliente: TipoClienteReporte.Seleccionado(cboTipo),
            CandadoVentas: ReporteFiltros.CandadoFranquicia("v.IdTienda"),
            CandadoSinTienda: ReporteFiltros.CandadoFranquicia(null),
            MotivoConTienda: ReporteFiltros.MotivoSinVentas(true, null),
            MotivoSinTienda: ReporteFiltros.MotivoSinVentas(false, null));

        // Read at click time and passed to Pintar along with the query result.
        bool agruparPorTipo = chkAgrupar.Checked;

        // Consulta en segundo plano con el cursor de espera
        _consultando = true;
        btnConsultar.Enabled = false;
        btnConsultar.Text = "Consultando…";
        Resumen("Consultando…");
        UseWaitCursor = true;

        try
        {
            var (dt, tieneSaldo, motivo) = await Task.Run(() => Leer(f));

            // The form may have closed during the await, and touching its disposed controls would
            // throw.
            if (IsDisposed)
                return;

            if (motivo != MotivoSinCifras.Ninguno)
            {
                grid.DataSource = null;
                Resumen(FranquiciaAlcance.Aviso(motivo), ColorSemantico.Neutro);
                return;
            }

            Pintar(dt, tieneSaldo, f, agruparPorTipo);
        }
        catch (Exception ex)
        {
            if (IsDisposed)
                return;

            grid.DataSource = null;

            // Mostrar() devuelve el folio para soporte.
            string folio = ErroresUi.Mostrar(this, "FrmReporteClientesInactivos.Consultar",
                "No se pudieron consultar los clientes que ya no compran.", ex,
                $"dias {f.Dias}, soloSaldo {f.SoloSaldo}");

            // The folio shown in the summary lets the user quote the error when asking for
            // support.
            Resumen($"No se pudo consultar (folio {folio}). Vuelva a presionar Consultar.");
        }
        finally
        {
            _consultando = false;

            // The flag is cleared even when the form is disposed, but controls are only touched
            // while it still exists.
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                btnConsultar.Text = TextoConsultar;
                btnConsultar.Enabled = true;
            }
        }
    }

    private static (DataTable Dt, bool TieneSaldo, MotivoSinCifras Motivo) Leer(Filtros f)
    {
        using var cn = SqlConnectionFactory.OpenNew();

        // Sobre un respaldo anterior a la migracion (sin Ventas.IdTienda) se usa el candado
        // sin tienda; si el alcance de la franquicia no permite cifras se devuelve el motivo
        bool tieneTienda = ReporteFiltros.ColExiste(cn, "Ventas", "IdTienda");
        // A reason other than Ninguno means the franchise scope allows no figures, so Leer returns
        // an empty table before any further query.
        MotivoSinCifras motivo = tieneTienda ? f.MotivoConTienda : f.MotivoSinTienda;
        if (motivo != MotivoSinCifras.Ninguno)
            return (new DataTable(), false, motivo);

        LibroClientesSql.Esquema esquema = LibroClientesSql.Detectar(cn);

        // Saldo del cliente; columnas inexistentes se degradan a 0
        bool tieneSaldoVenta = ReporteFiltros.ColExiste(cn, "Ventas", "SaldoPendiente");
        string saldoInicialCliente = ReporteFiltros.ColExiste(cn, "Clientes", "SaldoInicial")
            ? "ISNULL(cl.SaldoInicial,0)" : null;
        // Sums the pending balance of the customer's non-cancelled sales. Without
        // Ventas.SaldoPendiente it becomes a decimal 0, so the Saldo column keeps its type.
        string carteraViva = tieneSaldoVenta
            ? "ISNULL((SELECT SUM(ISNULL(v2.SaldoPendiente,0)) FROM dbo.Ventas v2 "
              + "WHERE v2.IdCliente = cl.IdCliente AND ISNULL(v2.Cancelada,0)=0), 0)"
            : "CAST(0 AS decimal(18,2))";
        string expSaldo = LibroClientesSql.ExpresionSaldoDelCliente(esquema, "cl.IdCliente",
            saldoInicialCliente, carteraViva);

        // The balance filter is applied only when some balance source exists. On a schema with
        // none, ticking SoloSaldo leaves the list unfiltered instead of empty.
        bool tieneCampos = esquema.Existe || tieneSaldoVenta;
        string whereSaldo = f.SoloSaldo && tieneCampos ? $" AND {expSaldo} > 0" : "";
        string candadoVentas = tieneTienda ? f.CandadoVentas : f.CandadoSinTienda;

        // Casting to date makes both the cutoff and the day count work on whole calendar days.
        string hoy = "CAST(" + HorarioSistema.SqlAhora() + " AS date)";

        DataTable dt;
        // The derived table aggregates each customer's non-cancelled sales, and the inner join
        // drops sales with no matching Clientes row. With @dias = 90, a last purchase 90 days ago
        // at any hour is not before the cutoff and is excluded, while one 91 days ago is listed
        // with Días inactivo 91.
        using (var cmd = new SqlCommand($@"
                SELECT ISNULL(NULLIF(LTRIM(RTRIM(cl.Nombre)),''),'(Sin cliente)') AS Cliente,
                       a.UltimaCompra AS [Última compra],
                       DATEDIFF(DAY, a.UltimaCompra, {hoy}) AS [Días inactivo],
                       a.Compras AS Compras,
                       CAST(a.Total AS decimal(18,2)) AS [Total histórico],
                       CAST({expSaldo} AS decimal(18,2)) AS Saldo{TipoClienteReporte.SelectComa("cl.TipoCliente", "Tipo de cliente")}
                FROM (SELECT v.IdCliente, MAX(v.Fecha) AS UltimaCompra, COUNT(*) AS Compras, SUM(v.Total) AS Total
                      FROM dbo.Ventas v
                      WHERE ISNULL(v.Cancelada,0)=0{candadoVentas}
                      GROUP BY v.IdCliente) a
                JOIN dbo.Clientes cl ON cl.IdCliente = a.IdCliente
                WHERE a.UltimaCompra < DATEADD(DAY, -@dias, {hoy}){TipoClienteReporte.Where("cl.TipoCliente", f.TipoCliente)}{whereSaldo}
                ORDER BY [Días inactivo] DESC", cn))
        {
            // The day count goes in as a parameter. The spin editor limits it to 1 through 3650.
            cmd.Parameters.AddWithValue("@dias", f.Dias);
            TipoClienteReporte.AgregarParametro(cmd, f.TipoCliente);

            dt = ConsultaSqlDiag.Llenar(cmd, nameof(FrmReporteClientesInactivos));
        }

        TipoClienteReporte.Canonizar(dt, "Tipo de cliente");

        // tieneCampos is returned as TieneSaldo so Pintar can hide a Saldo column that would be
        // all zeros.
        return (dt, tieneCampos, MotivoSinCifras.Ninguno);
    }

    private void Pintar(DataTable dt, bool tieneSaldo, Filtros f, bool agruparPorTipo)
    {
        grid.DataSource = dt;
        // Columns are rebuilt from each new table, so formats and footer sums must be applied
        // again on every query. Each lookup is null-checked because the type column may be absent.
        view.PopulateColumns();

        var colUltima = view.Columns["Última compra"];
        if (colUltima != null)
        {
            colUltima.DisplayFormat.FormatType = FormatType.DateTime;
            colUltima.DisplayFormat.FormatString = "dd/MM/yyyy";
        }

        var colDias = view.Columns["Días inactivo"];
        if (colDias != null)
        {
            colDias.DisplayFormat.FormatType = FormatType.Numeric;
            colDias.DisplayFormat.FormatString = "n0";
        }

        var colCompras = view.Columns["Compras"];
        if (colCompras != null)
            colCompras.Summary.Add(SummaryItemType.Sum, "Compras", "{0:n0}");

        foreach (string campo in new[] { "Total histórico", "Saldo" })
            EstiloMoneda(campo);

        var colSaldo = view.Columns["Saldo"];
        if (colSaldo != null && !tieneSaldo)
            colSaldo.Visible = false; // sin columnas de saldo no hay nada que mostrar

        var colCliente = view.Columns["Cliente"];
        if (colCliente != null)
            colCliente.Width = 260;

        // Widths are fitted before grouping is applied.
        view.BestFitColumns();

        // "Agrupar por tipo": agrupa las filas bajo el tipo de cliente
        TipoClienteReporte.PrepararGrid(view, agruparPorTipo, "Tipo de cliente");

        if (dt.Rows.Count == 0)
        {
            string quien = f.SoloSaldo && tieneSaldo ? "con saldo pendiente" : "";
            // When quien is empty the text would contain a double space, and Replace collapses it.
            Resumen($"No hay clientes {quien} que lleven más de {f.Dias:n0} días sin comprar.".Replace("  ", " "));
        }
        else
        {
            Resumen($"Clientes que llevan más de {f.Dias:n0} días sin comprar: {dt.Rows.Count:n0}");
        }
    }

    /// <summary>
    ///   Actualiza el resumen. Con <c>tono</c> pinta el fondo y las letras
    ///   en la variante suave de ese color.
    /// </summary>
    private void Resumen(string texto, Color? tono = null)
    {
        // Without a tone the colour overrides are switched off, so an earlier neutral notice does
        // not keep its colours.
        lblResumen.Text = texto;

        if (tono.HasValue)
        {
            var (fondo, letra) = ColorSemantico.Suave(tono.Value);
            lblResumen.Appearance.BackColor = fondo;
            lblResumen.Appearance.ForeColor = letra;
            lblResumen.Appearance.Options.UseBackColor = true;
            lblResumen.Appearance.Options.UseForeColor = true;
        }
        else
        {
            lblResumen.Appearance.Options.UseBackColor = false;
            lblResumen.Appearance.Options.UseForeColor = false;
        }
    }

    /// <summary>
    /// Applies currency format and a footer sum, and does nothing when the column is not in the
    /// current result.
    /// </summary>
    private void EstiloMoneda(string campo)
    {
        var c = view.Columns[campo];
        if (c == null)
            return;

        c.DisplayFormat.FormatType = FormatType.Numeric;
        c.DisplayFormat.FormatString = "$#,##0.00";
        c.Summary.Add(SummaryItemType.Sum, campo, "{0:$#,##0.00}");
    }

    /// <summary>
    /// An immutable snapshot of the filters, safe to pass to the background thread. The lock
    /// strings default to empty and the reasons to Ninguno.
    /// </summary>
    private sealed record Filtros(
        int Dias,
        bool SoloSaldo,
        string TipoCliente,
        string CandadoVentas = "",
        string CandadoSinTienda = "",
        MotivoSinCifras MotivoConTienda = MotivoSinCifras.Ninguno,
        MotivoSinCifras MotivoSinTienda = MotivoSinCifras.Ninguno);
}
