/*
 * Drives the uninvoiced sales report. A filter bar is mounted at construction and raises Consultar
 * and Limpiado, and F5 triggers the same query. The schema is detected on Load and cached in
 * _esquema; Consultar reuses it, or detects it again if Load failed. Each query opens its own
 * connection and builds SQL from the schema, the bar's WHERE fragment and the optional
 * customer-type filter. It binds both sets of parameters, shows the DataTable in the grid, and
 * summarizes the row count and total. The Excel button exports what the grid shows.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.CFDI;
using IxriZo.Reportes;
using Microsoft.Data.SqlClient;
using System;
using System.Globalization;
using System.Windows.Forms;

namespace IxriZo.Consultas.Ventas
{
    /// <summary>
    /// Notas de Venta que NO han sido facturadas en un periodo: ventas no
    /// canceladas que no figuran entre las ventas ya facturadas.
    /// </summary>
    public sealed partial class FrmNotasNoFacturadas : XtraForm
    {
        /// <summary>
        /// Assigned in ConfigurarUi right after InitializeComponent, so handlers use it without
        /// null checks.
        /// </summary>
        private FiltroMovimientosBar _filtros = null!;
        /// <summary>
        /// Null until detection succeeds; a failure during Load leaves it null, so Consultar
        /// retries.
        /// </summary>
        private Esquema? _esquema;

        public FrmNotasNoFacturadas()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            _filtros = FiltroMovimientosBar.Montar(this);
            _filtros.CascadaAlmacenPorTienda = true;
            _filtros.Consultar += Consultar;
            _filtros.Limpiado += Limpiar;
            // Docked controls are laid out from the back of the z-order forward. Bringing the
            // Fill-docked grid to the front makes it take only the space left by the mounted bar
            // and the top and bottom panels.
            grid.BringToFront();
        }

        private void FrmNotasNoFacturadas_Load(object sender, EventArgs e)
        {
            // Catalogs load before the schema probe, so a probe failure, which is only logged,
            // leaves the filter lists filled.
            _filtros.CargarCatalogos();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                _esquema = Esquema.Detectar(cnn, null);
                // Passing true shows the warehouse filter whenever the schema supports it; at
                // query time it is used only when something is selected.
                _filtros.SincronizarVisibilidad(Columnas(_esquema, true));
            }
            catch (Exception ex)
            {
                AppLogger.Error("[FrmNotasNoFacturadas] esquema", ex);
            }

            // Tipo de cliente (categoria comercial del cliente). Si no esta
            // disponible, el combo y el filtro se omiten.
            bool tipoCliente = TipoClienteReporte.Disponible;
            lblTipoCliente.Visible = tipoCliente;
            cboTipoCliente.Visible = tipoCliente;
            if (tipoCliente) TipoClienteReporte.CargarCombo(cboTipoCliente);
        }

        private void FrmNotasNoFacturadas_KeyDown(object? sender, KeyEventArgs e)
        {
            // The designer sets KeyPreview, so the form sees F5 even when a child control has
            // focus. Marking it handled keeps that control from also acting on it.
            if (e.KeyCode != Keys.F5) return;
            e.Handled = true;
            _filtros.LanzarConsulta();
        }

        private void Limpiar()
        {
            // The combo is filled only when customer types are available, so an empty list is left
            // untouched.
            if (cboTipoCliente.Properties.Items.Count > 0) cboTipoCliente.SelectedIndex = 0;
            grid.DataSource   = null;
            lblResumen.Text   = "Elija el periodo y presione Consultar (F5).";
        }

        private void Consultar()
        {
            try
            {
                Cursor = Cursors.WaitCursor; // la ejecución es síncrona; el puntero da
                                             // la retroalimentación visual de espera.
                using var cnn = SqlConnectionFactory.OpenNew();
                // Detection retries here when Load's probe failed; later queries reuse the cached
                // result.
                var esquema = _esquema ?? (_esquema = Esquema.Detectar(cnn, null));

                // The warehouse expression goes to the WHERE builder only when at least one
                // warehouse is chosen.
                bool conAlmacen = _filtros.AlmacenesSeleccionados().Count > 0;
                string where = _filtros.ConstruirWhere(Columnas(esquema, conAlmacen));

                using var cmd = new SqlCommand(
                    ConstruirSql(esquema, where,
                        TipoClienteReporte.SelectComa("c.TipoCliente", "Tipo de cliente"),
                        TipoClienteReporte.Where("c.TipoCliente", cboTipoCliente)), cnn);
                cmd.CommandTimeout = 120;
                _filtros.AgregarParametros(cmd);
                // The customer-type WHERE fragment above and this parameter both read the same
                // combo, so they stay consistent.
                TipoClienteReporte.AgregarParametro(cmd, cboTipoCliente);

                var dt = ConsultaSqlDiag.Llenar(cmd, nameof(FrmNotasNoFacturadas));
                TipoClienteReporte.Canonizar(dt, "Tipo de cliente");

                grid.DataSource = dt;
                AplicarFormato();

                // DBNull counts as zero. For example, totals 100, null and 50.5 sum to 150.50,
                // shown as $150.50 under es-MX.
                decimal total = 0m;
                foreach (System.Data.DataRow r in dt.Rows)
                    total += r["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Total"]);

                // One row gives the singular text; other counts use N0 grouping, as in "1,234
                // notas sin facturar". With zero rows the summary uses its own message, and razon
                // goes unused.
                string razon = dt.Rows.Count == 1 ? "1 nota sin facturar"
                                                  : $"{dt.Rows.Count:N0} notas sin facturar";
                lblResumen.Text = dt.Rows.Count == 0
                    ? "Ninguna nota de venta sin facturar con esos filtros."
                    : razon + " · Total " + total.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
            }
            catch (Exception ex)
            {
                AppLogger.Error("[FrmNotasNoFacturadas.Consultar]", ex);
                XtraMessageBox.Show("Error al consultar: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// hlg does nothing for a field the result lacks, so Tipo de cliente is formatted only when
        /// the query returned it.
        /// </summary>
        private void AplicarFormato()
        {
            hlg("Folio",           "Folio",         110);
            hlg("Fecha",           "Fecha",         100);
            hlg("Hora",            "Hora",           70);
            hlg("Tienda",          "Tienda",        140);
            hlg("Cliente",         "Cliente",       240);
            hlg("Tipo de cliente", "Tipo de cliente", 150);
            hlg("Subtotal",        "Subtotal",     100, "C2");
            hlg("Descuento",       "Descuento",     90, "C2");
            hlg("IVA",             "IVA",           90, "C2");
            hlg("Total",           "Total",        110, "C2");
            hlg("SaldoPendiente",  "Saldo Pend.",  100, "C2");
        }

        private void BtnExcel_Click(object? sender, EventArgs e)
        {
            // RowCount is zero both before any query and after one that found nothing, so the same
            // message covers both.
            if (vista.RowCount == 0)
            {
                XtraMessageBox.Show("No hay datos para exportar: consulte primero.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var ruta = PdfExportHelper.ResolverRutaExport(
                $"Excel (*.xlsx)|*.xlsx",
                $"NotasSinFacturar_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}.xlsx");
            // A null path means the user cancelled the dialog, so nothing is exported.
            if (ruta == null) return;

            try
            {
                // The title passed to the export comes from the form caption combined with the
                // chosen customer type.
                PdfExportHelper.ExportarXlsx(grid, ruta, TipoClienteReporte.Titulo(Text, cboTipoCliente));
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al exportar: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
