/*
 * Builds the "cost of sales by day" report, a form with a date range, a Consultar button and a
 * read-only grid. Consultar checks the range and opens a connection. It probes the schema for the
 * optional columns and tables and resolves two cost plans with the company's costing method: one
 * for returned lines and one for sold lines. From these it builds the query, binds the range with
 * an exclusive end and loads the result into the grid. Any failure in that chain is reported
 * through ErroresUi.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Reportes;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas;

/// <summary>
/// Costos de ventas por día: un renglón por día del periodo con notas, piezas, venta, impuestos,
/// devoluciones, costo, utilidad y márgenes (<see cref="CostoVentasDiaSql"/>), con el costo del
/// método de costeo de la empresa (<see cref="CostoVentaSql"/>).
/// </summary>
public sealed class FrmReporteCostoVentas : XtraForm
{
    /// <summary>
    /// Only the date part of both editors is read in Consultar, so any time of day typed into them
    /// has no effect on the range.
    /// </summary>
    private readonly DateEdit _dtDesde = new();
    private readonly DateEdit _dtHasta = new();
    private readonly GridControl _grid = new();
    private readonly GridView _view = new();

    public FrmReporteCostoVentas()
    {
        Text = "Costos de ventas por día";
        ClientSize = new Size(1000, 560);
        WindowState = FormWindowState.Maximized;

        var barra = new PanelControl { Dock = DockStyle.Top, Height = 48 };
        _dtDesde.Location = new Point(50, 11);
        _dtDesde.Width = 120;
        _dtHasta.Location = new Point(210, 11);
        _dtHasta.Width = 120;
        var btnConsultar = new SimpleButton { Text = "Consultar", Location = new Point(345, 10), Size = new Size(110, 26) };
        // The button is the only caller of Consultar, so the grid stays empty until it is pressed.
        btnConsultar.Click += (_, _) => Consultar();
        barra.Controls.AddRange(new Control[]
        {
            new LabelControl { Text = "Desde:", Location = new Point(10, 15) }, _dtDesde,
            new LabelControl { Text = "Hasta:", Location = new Point(176, 15) }, _dtHasta, btnConsultar,
        });

        _grid.Dock = DockStyle.Fill;
        _grid.MainView = _view;
        _grid.ViewCollection.Add(_view);
        _view.GridControl = _grid;
        _view.OptionsBehavior.Editable = false;
        // The Fill grid is added before the Top bar so the bar claims its strip first and the grid
        // fills the rest; added the other way round, the grid would run under the bar.
        Controls.Add(_grid);
        Controls.Add(barra);

        // Periodo por defecto: del día uno del mes en curso a hoy.
        var hoy = HorarioSistema.Ahora().Date;
        _dtDesde.DateTime = new DateTime(hoy.Year, hoy.Month, 1);
        _dtHasta.DateTime = hoy;
    }

    private void Consultar()
    {
        DateTime desde = _dtDesde.DateTime.Date, hasta = _dtHasta.DateTime.Date;
        // Equal dates are accepted and give a single-day report.
        if (desde > hasta)
        {
            XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // The connection is disposed when the method leaves, after the grid has been filled.
            using var cn = SqlConnectionFactory.OpenNew(nameof(Consultar), "Consultas/FrmReporteCostoVentas.cs");
            // Las columnas se leen del esquema: las bases de los clientes difieren.
            string? colCosto = ReporteFiltros.ColExiste(cn, "Articulos", "Costo") ? "Costo"
                : ReporteFiltros.ColExiste(cn, "Articulos", "costo") ? "costo" : null;
            // The same cancellation condition on alias v is appended to both the sales filter and
            // the returns filter.
            string cancelada = ReporteFiltros.ColExiste(cn, "Ventas", "Cancelada") ? " AND ISNULL(v.Cancelada, 0) = 0" : "";
            var metodo = CosteoService.MetodoActual();
            // La devolución no une Existencias: su costo de hoy es solo el del artículo.
            var costoDevolucion = CostoVentaSql.Resolver(cn, "DetalleVentas", "dvd",
                CostoVentasDiaSql.CostoDeHoy(new CostoVentasDiaSql.Opciones { ColCostoArticulo = colCosto }), metodo);
            var o = new CostoVentasDiaSql.Opciones
            {
                TieneTotalLinea = ReporteFiltros.ColExiste(cn, "DetalleVentas", "Total"),
                TieneIva = ReporteFiltros.ColExiste(cn, "DetalleVentas", "IVA"),
                TieneIeps = ReporteFiltros.ColExiste(cn, "DetalleVentas", "IEPS"),
                UsarExistencias = ReporteFiltros.ColExiste(cn, "Existencias", "IdArticulo")
                                  && ReporteFiltros.ColExiste(cn, "Existencias", "CostoPromedio"),
                ExistenciasPorAlmacen = ReporteFiltros.ColExiste(cn, "Existencias", "IdAlmacen"),
                ColCostoArticulo = colCosto,
                TieneMovInv = ReporteFiltros.TablaExiste(cn, "movimientos_inventario"),
                Filtro = " AND v.Fecha >= @Desde AND v.Fecha < @Hasta" + cancelada,
                FiltroDevoluciones = " AND md.fecha >= @Desde AND md.fecha < @Hasta" + cancelada,
                CostoUnitarioDevolucion = costoDevolucion.CostoUnitario,
            };
            // The sales plan uses alias dv and the full options, so its cost expression can use
            // Existencias when that table has the needed columns.
            var plan = CostoVentaSql.Resolver(cn, "DetalleVentas", "dv", CostoVentasDiaSql.CostoDeHoy(o), metodo);

            using var cmd = new SqlCommand(CostoVentasDiaSql.Construir(o, plan), cn) { CommandTimeout = 120 };
            cmd.Parameters.AddWithValue("@Desde", desde);
            // The end is passed as the next day and the filters compare with <, so the whole last
            // day is included; with Desde equal to Hasta the window is exactly one day.
            cmd.Parameters.AddWithValue("@Hasta", hasta.AddDays(1));
            _grid.DataSource = cmd.Llenar(nameof(FrmReporteCostoVentas));
            // Columns are regenerated on every query because the column set depends on what the
            // schema probe found.
            _view.PopulateColumns();
            _view.AplicarTodasMejoras();
            _view.BestFitColumns();
        }
        catch (Exception ex)
        {
            // Any exception is shown to the user, including one raised while building the SQL, and
            // the grid keeps whatever it showed before.
            ErroresUi.Mostrar(this, "FrmReporteCostoVentas.Consultar", "No se pudo consultar el costo de ventas por día.", ex);
        }
    }
}
