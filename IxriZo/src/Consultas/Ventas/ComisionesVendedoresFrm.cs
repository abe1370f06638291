/*
 * Queries commission totals per seller for a date range, optionally narrowed by seller, store and
 * till, and shows one row per seller in the grid. Load fills the seller combo and the store and
 * till lookups. Consultar checks the dates, copies every filter into a Filtros record on the UI
 * thread and runs Leer on a worker task. Pintar then binds the returned table and writes the row
 * count and money totals to the status label. The _consultando flag and the disabled button keep a
 * second query from starting while one is running.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Ventas;
using IxriZo.Diagnostico;
using IxriZo.Franquicias;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Consultas.Ventas
{
    public partial class ComisionesVendedoresFrm : XtraForm
    {
        /// <summary>
        /// Titulo is also the form caption set in InitializeComponent and the caption of every
        /// message box here.
        /// </summary>
        private const string Titulo = "Comisiones por Vendedor";
        private const string TextoConsultar = "Consultar";
        /// <summary>
        /// Custom money format: 1234.5 becomes "$1,234.50" under a culture with comma grouping and
        /// dot decimals.
        /// </summary>
        private const string Dinero = "$#,##0.00";

        /// <summary>
        /// True from just after validation until the finally block of Consultar; a click that
        /// arrives meanwhile returns at once.
        /// </summary>
        private bool _consultando;

        /// <summary>
        /// Immutable snapshot of the inputs, so Leer, running off the UI thread, never reads
        /// controls. Fin is the inclusive last second of the period.
        /// </summary>
        private sealed record Filtros(
            DateTime Inicio,
            DateTime Fin,
            int? IdVendedor,
            int? IdTienda,
            int? IdCaja,
            string CandadoTienda);

        public ComisionesVendedoresFrm()
        {
            // Must run first, because ConfigurarUi writes to the date editors it creates.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Both dates default to today, so a first click on Consultar queries the current day.
            var hoy = HorarioSistema.Ahora().Date;
            dtDesde.EditValue = hoy;
            dtHasta.EditValue = hoy;

            UiReflujo.ScrollCuandoNoCabe(this, 180);

            ConsultaVistasLayoutHelper.Attach(this);
        }

        private void ComisionesVendedoresFrm_Load(object sender, EventArgs e)
        {
            // Both loaders share one try, so if the seller load throws, the store and till lookups
            // are left with no data source. The form stays open after the error is shown.
            try
            {
                CargarVendedores();
                CargarLookups();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, $"{nameof(ComisionesVendedoresFrm)}.Load",
                    "No se pudieron cargar los vendedores, las tiendas y las cajas del filtro.", ex);
            }
        }

        private void CargarVendedores()
        {
            cmbVendedor.Properties.Items.Clear();
            // The "all" entry is added and selected before connecting, so it is still there if the
            // query fails. Its id 0 is turned into null by ObtenerIdVendedorSeleccionado.
            cmbVendedor.Properties.Items.Add("0 - Todos");
            cmbVendedor.SelectedIndex = 0;

            using var cnn = SqlConnectionFactory.OpenNew(nameof(CargarVendedores));
            using var cmd = new SqlCommand(@"SELECT IdVendedor, Nombre
                                 FROM Vendedores
                                 WHERE ISNULL(Activo, 1) = 1
                                 ORDER BY Nombre", cnn);

            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                int id = Convert.ToInt32(dr["IdVendedor"]);
                string nombre = dr["Nombre"]?.ToString() ?? string.Empty;
                // The id travels only inside this text; ObtenerIdVendedorSeleccionado reads it
                // back from the part before the first hyphen, e.g. "12 - ..." gives 12.
                cmbVendedor.Properties.Items.Add($"{id} - {nombre}");
            }
        }

        private void CargarLookups()
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(CargarLookups));

            var tiendas = Catalogo(cnn, "SELECT IdTienda AS Id, Nombre FROM dbo.Tiendas ORDER BY Nombre");
            FranquiciaReportGuard.FiltrarCatalogoTiendas(tiendas, "Id");
            lkpTienda.Properties.DataSource = tiendas;

            // Si Ventas no tiene la columna IdCaja, el filtro de caja se deshabilita.
            if (ReporteFiltros.ColExiste(cnn, "Ventas", "IdCaja"))
            {
                // Names are built in SQL from the number, e.g. till 3 is listed as "Caja 3".
                lkpCaja.Properties.DataSource = Catalogo(cnn,
                    "SELECT IdCaja AS Id, N'Caja ' + CAST(IdCaja AS nvarchar(10)) AS Nombre FROM dbo.Cajas ORDER BY IdCaja");
            }
            else
            {
                lkpCaja.Enabled = false;
            }
        }

        /// <summary>
        /// Runs a query into a new table on a connection the caller has already opened. Fill leaves
        /// an open connection open, so the caller can reuse it and still owns its disposal.
        /// </summary>
        private static DataTable Catalogo(SqlConnection cnn, string sql)
        {
            var dt = new DataTable();
            using var da = new SqlDataAdapter(sql, cnn);
            da.Fill(dt);
            return dt;
        }

        private void btnConsultar_Click(object sender, EventArgs e)
        {
            Consultar();
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        private async void Consultar()
        {
            if (_consultando)
            {
                return;
            }

            // Both editors start as dates, but the user can clear them, which makes EditValue
            // non-DateTime.
            if (dtDesde.EditValue is not DateTime desdeDt || dtHasta.EditValue is not DateTime hastaDt)
            {
                // La consulta necesita un periodo completo. No se asume una fecha arbitraria: se avisa y se espera indicación.
                XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only the date parts are compared, so a one-day period with Desde equal to Hasta is
            // accepted.
            if (hastaDt.Date < desdeDt.Date)
            {
                XtraMessageBox.Show(this,
                    "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Fin is Hasta plus one day minus one second, i.e. Hasta at 23:59:59, which BETWEEN in
            // Leer treats as inclusive.
            var filtros = new Filtros(
                desdeDt.Date,
                hastaDt.Date.AddDays(1).AddSeconds(-1),
                ObtenerIdVendedorSeleccionado(),
                Val(lkpTienda.EditValue),
                Val(lkpCaja.EditValue),
                ReporteFiltros.FiltroTiendaCandado("v.IdTienda"));

            // Busy state is set only after every early return, so validation failures never leave
            // the button disabled.
            _consultando = true;
            btnConsultar.Enabled = false;
            btnConsultar.Text = "Consultando…";
            UseWaitCursor = true;
            Estado("Consultando las comisiones del periodo…", null);

            try
            {
                // The await resumes on the UI thread, which is why Pintar and the catch block can
                // touch controls directly.
                DataTable dt = await Task.Run(() => Leer(filtros));

                // El usuario pudo cerrar la ventana mientras consultaba.
                if (IsDisposed)
                {
                    return;
                }

                Pintar(dt);
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                {
                    return;
                }

                // Cleared so the rows of an earlier query are not mistaken for results of this
                // one.
                grid.DataSource = null;
                // Mostrar returns a reference string that is repeated in the status label, and the
                // period and seller are passed along with the error.
                string folio = ErroresUi.Mostrar(this, $"{nameof(ComisionesVendedoresFrm)}.Consultar",
                    "No se pudieron consultar las comisiones del periodo.", ex,
                    $"desde {filtros.Inicio:yyyy-MM-dd} hasta {filtros.Fin:yyyy-MM-dd HH:mm:ss}"
                    + $", vendedor {filtros.IdVendedor?.ToString() ?? "todos"}");

                Estado($"No se pudo consultar (folio {folio}). Revise la conexión y vuelva a presionar Consultar.",
                    ColorSemantico.Neutro);
            }
            finally
            {
                // The flag is reset even on a disposed form; controls are restored only while the
                // form still exists.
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
        /// Static and run on a worker thread: it opens its own connection and takes everything from
        /// the record.
        /// </summary>
        private static DataTable Leer(Filtros f)
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(Leer));

            // Si Ventas tiene IdVendedor, la venta se atribuye a ese vendedor o, a falta de él, al vendedor del usuario que cobró;
            // si no, al vendedor ligado al usuario.
            bool tieneVendedorEnVenta = ReporteFiltros.ColExiste(cnn, "Ventas", "IdVendedor");
            // The fallback subquery takes TOP 1, so a user linked to several sellers credits just
            // one of them.
            string vincularPorVenta = tieneVendedorEnVenta
                ? @"ven.IdVendedor = ISNULL(v.IdVendedor, (SELECT TOP 1 vc.IdVendedor FROM Vendedores vc WHERE vc.IdUsuario = v.IdUsuario))"
                : "ven.IdUsuario = v.IdUsuario";

            // El filtro de caja solo aplica si la columna existe, para no romper otras instalaciones.
            string filtrosExtra = "AND (@IdTienda IS NULL OR v.IdTienda = @IdTienda)"
                + (ReporteFiltros.ColExiste(cnn, "Ventas", "IdCaja")
                    ? " AND (@IdCaja IS NULL OR v.IdCaja = @IdCaja)"
                    : string.Empty)
                + f.CandadoTienda;

            // The inner join drops sales that match no seller, and inactive sellers are excluded,
            // so totals cover attributed sales only. Only column checks and the lock clause are
            // spliced into the text; the user's choices go in as parameters.
            using var cmd = new SqlCommand($@"
SELECT
    ven.IdVendedor,
    ven.Nombre AS Vendedor,
    CAST(ISNULL(ven.PorcentajeComision, 0) AS DECIMAL(5,2)) AS PorcentajeComision,
    COUNT(v.IdVenta) AS Ventas,
    CAST(SUM(ISNULL(v.Total, 0)) AS DECIMAL(18,2)) AS TotalVendido,
    CAST(SUM({ComisionMostrador.ExpresionSql("v.Total", "ven.PorcentajeComision")}) AS DECIMAL(18,2)) AS TotalComision
FROM Ventas v
INNER JOIN Vendedores ven ON {vincularPorVenta}
WHERE ISNULL(v.Cancelada, 0) = 0
  AND ISNULL(ven.Activo, 1) = 1
  AND v.Fecha BETWEEN @FechaInicio AND @FechaFin
  AND (@IdVendedor IS NULL OR ven.IdVendedor = @IdVendedor)
  {filtrosExtra}
GROUP BY ven.IdVendedor, ven.Nombre, ven.PorcentajeComision
ORDER BY ven.Nombre", cnn);

            cmd.Parameters.AddWithValue("@FechaInicio", f.Inicio);
            cmd.Parameters.AddWithValue("@FechaFin", f.Fin);
            // Every parameter is always added; when the till column is missing, @IdCaja is simply
            // not referenced by the SQL.
            cmd.Parameters.AddWithValue("@IdVendedor", f.IdVendedor.HasValue ? f.IdVendedor.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@IdTienda", f.IdTienda ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@IdCaja", f.IdCaja ?? (object)DBNull.Value);

            return ConsultaSqlDiag.Llenar(cmd, nameof(ComisionesVendedoresFrm));
        }

        private void Pintar(DataTable dt)
        {
            grid.DataSource = dt;

            // Columns are created when the table is bound, so best fit and the IdVendedor lookup
            // must come after the DataSource assignment.
            view.BestFitColumns();
            GridViewHelper.AplicarTodasMejoras(view);

            // La llave no se muestra.
            GridColumn colId = view.Columns["IdVendedor"];
            if (colId != null)
            {
                colId.Visible = false;
            }

            if (dt.Rows.Count == 0)
            {
                // No tone is passed, so any error colouring from an earlier failed query is
                // cleared.
                Estado("No hay ventas de vendedores activos en el periodo y los filtros elegidos.");
                return;
            }

            // Null cells count as zero, so one missing value does not stop the sum.
            decimal totalVendido = dt.AsEnumerable().Sum(r => r.Field<decimal?>("TotalVendido") ?? 0m);
            decimal totalComision = dt.AsEnumerable().Sum(r => r.Field<decimal?>("TotalComision") ?? 0m);

            Estado($"Vendedores: {dt.Rows.Count:N0}"
                 + $"   ·   Total vendido: {totalVendido.ToString(Dinero)}"
                 + $"   ·   Total comisión: {totalComision.ToString(Dinero)}");
        }

        private int? ObtenerIdVendedorSeleccionado()
        {
            string texto = cmbVendedor.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(texto))
            {
                return null;
            }

            int guion = texto.IndexOf('-');
            // Only a hyphen after the first character splits the text; "-5" is parsed whole, gives
            // -5 and is rejected by the check below.
            string idTexto = guion > 0 ? texto[..guion].Trim() : texto;

            // Zero, negatives and unparsable text all mean "no seller filter".
            return int.TryParse(idTexto, out int idVendedor) && idVendedor > 0 ? idVendedor : null;
        }

        /// <summary>
        /// Turns a lookup value into an id; null, DBNull or non-numeric values give null, which the
        /// query reads as "all".
        /// </summary>
        private static int? Val(object v) => v != null && v != DBNull.Value && int.TryParse(v.ToString(), out int i) ? i : (int?)null;

        /// <summary>
        /// With a tone, the label takes the soft background and text pair from
        /// ColorSemantico.Suave; without one, both Use flags are turned off so the label returns to
        /// its default look.
        /// </summary>
        private void Estado(string texto, Color? tono = null)
        {
            lblEstado.Text = texto;

            if (tono.HasValue)
            {
                var (fondo, texto2) = ColorSemantico.Suave(tono.Value);
                lblEstado.Appearance.BackColor = fondo;
                lblEstado.Appearance.ForeColor = texto2;
                lblEstado.Appearance.Options.UseBackColor = true;
                lblEstado.Appearance.Options.UseForeColor = true;
            }
            else
            {
                lblEstado.Appearance.Options.UseBackColor = false;
                lblEstado.Appearance.Options.UseForeColor = false;
            }
        }
    }
}
