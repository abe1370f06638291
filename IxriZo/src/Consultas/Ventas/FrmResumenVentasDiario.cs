using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Franquicias;
using IxriZo.Helpers;
using IxriZo.Reportes;
using System;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Consultas.Ventas
{
    public partial class FrmResumenVentasDiario : XtraForm
    {
        private const string Titulo = "Resumen de ventas diario";
        private const string TextoConsultar = "Consultar";
        private const string Dinero = "$#,##0.00";

        private bool _consultando;
        private Esquema _esquema;

        public FrmResumenVentasDiario()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        // -------------------------------------------------- 1) PANTALLA
        // El periodo arranca en el primer dia del mes en curso, tomado de la
        // hora del sistema (HorarioSistema.Ahora).
        private void ConfigurarUi()
        {
            // The default period runs from the first day of the current month through today, both
            // taken from the system time.
            DateTime hoy = HorarioSistema.Ahora().Date;
            dtDesde.EditValue = new DateTime(hoy.Year, hoy.Month, 1);
            dtHasta.EditValue = hoy;
            // Con varios filtros visibles la ventana hace scroll cuando no cabe.
            UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        // -------------------------------------------------- 2) CARGA DE LOS FILTROS
        // El esquema (qué columnas usar) sale de las columnas que de verdad
        // existan.
        private void FrmResumenVentasDiario_Load(object sender, EventArgs e)
        {
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                {
                    var esq = LeerEsquema(cnn);
                    AplicarEsquema(esq);
                    CargarLookups(cnn, esq);
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmResumenVentasDiario.Load",
                    "No se pudieron cargar las tiendas, las cajas, los cajeros y los vendedores del filtro.",
                    ex);
            }
        }

        private void AplicarEsquema(Esquema esq)
        {
            // The schema is stored before the lookups are loaded, because
            // lkpTienda_EditValueChanged reads _esquema and returns early while it is null.
            _esquema = esq;
            // Lo que el dbo no tiene: el filtro se ve deshabilitado, no se oculta.
            lkpCaja.Enabled = esq.Caja;
            lkpVendedor.Enabled = esq.Vendedor;
        }

        private static Esquema LeerEsquema(SqlConnection cnn)
        {
            return new Esquema(
                Caja: ReporteFiltros.ColExiste(cnn, "Ventas", "IdCaja"),
                Vendedor: ReporteFiltros.ColExiste(cnn, "Ventas", "IdVendedor"),
                Ieps: ReporteFiltros.ColExiste(cnn, "Ventas", "IEPS"),
                Descuento: ReporteFiltros.ColExiste(cnn, "Ventas", "Descuento"),
                CajaNombreCol: ResolverCajaNombre(cnn));
        }

        /// <summary>
        /// La columna con el nombre de la caja. Nunca se asume: algunos dbo guardan
        /// Cajas.Nombre y otros Cajas.Descripcion o Cajas.NumeroCaja. Si no hay
        /// ninguna, se lista por el IdCaja de la caja.
        /// </summary>
        private static string ResolverCajaNombre(SqlConnection cnn)
        {
            if (ReporteFiltros.ColExiste(cnn, "Cajas", "Nombre")) return "cj.Nombre";

            bool porDescuento = ReporteFiltros.ColExiste(cnn, "Cajas", "Descripcion");
            bool porNumero = ReporteFiltros.ColExiste(cnn, "Cajas", "NumeroCaja");
            // An empty or null Descripcion falls back to "Caja " plus NumeroCaja. The same
            // expression is used for the catalog, the SELECT, the GROUP BY and the ORDER BY.
            if (porDescuento && porNumero)
                return "ISNULL(NULLIF(cj.Descripcion,''), N'Caja ' + CAST(cj.NumeroCaja AS nvarchar(10)))";
            if (porDescuento) return "cj.Descripcion";
            if (porNumero) return "N'Caja ' + CAST(cj.NumeroCaja AS nvarchar(10))";
            // This is the last resort when Cajas has none of the name columns: the caja is listed
            // by its numeric Id as text.
            return "CAST(cj.IdCaja AS nvarchar(10))";
        }

        private void CargarLookups(SqlConnection cnn, Esquema esq)
        {
            // El catalogo de tiendas se limita a las tiendas que la franquicia
            // puede ver.
            var tiendas = Catalogo(cnn,
                "SELECT IdTienda AS Id, Nombre FROM dbo.Tiendas ORDER BY Nombre");
            // Stores the franchise cannot see are removed before binding, so they cannot be chosen
            // as a filter.
            FranquiciaReportGuard.FiltrarCatalogoTiendas(tiendas, "Id");
            Enlazar(lkpTienda, tiendas);
            Enlazar(lkpCajero, Catalogo(cnn,
                "SELECT IdUsuario AS Id, Nombre FROM dbo.Usuarios ORDER BY Nombre"));
            // Without Ventas.IdVendedor, the vendedor catalog is not loaded and the control stays
            // disabled.
            if (esq.Vendedor)
                Enlazar(lkpVendedor, Catalogo(cnn,
                    "SELECT IdVendedor AS Id, Nombre FROM dbo.Vendedores WHERE ISNULL(Activo,1)=1 ORDER BY Nombre"));

            CargarCajas(cnn, esq);
        }

        /// <summary>
        /// Al cambiar la tienda se vuelven a cargar las cajas de esa tienda y se
        /// limpia la caja elegida (una caja de otra tienda ya no sirve de filtro).
        /// Solo si el dbo tiene Cajas.IdTienda; si no, el catalogo de cajas es
        /// unico y no hay nada que refiltrar.
        /// </summary>
        private void lkpTienda_EditValueChanged(object sender, EventArgs e)
        {
            var esq = _esquema;
            if (esq == null) return;  // el load todavía no terminó
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                    CargarCajas(cnn, esq);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmResumenVentasDiario.Cajas",
                    "No se pudieron cargar las cajas de la tienda elegida.", ex);
            }
        }

        private void CargarCajas(SqlConnection cnn, Esquema esq)
        {
            // Without Ventas.IdCaja or the Cajas table, lkpCaja is left unbound and disabled, and
            // the caja filter is never added to the query.
            if (!esq.Caja || !ReporteFiltros.TablaExiste(cnn, "Cajas")) return;

            int? tienda = Val(lkpTienda.EditValue);
            // The tienda is an int? taken through Val, so it is written as a number. Without
            // Cajas.IdTienda, every caja is listed regardless of tienda.
            string filtroTienda = tienda.HasValue && ReporteFiltros.ColExiste(cnn, "Cajas", "IdTienda")
                ? $"WHERE cj.IdTienda = {tienda.Value}" : "";
            string sql = $"SELECT cj.IdCaja AS Id, {esq.CajaNombreCol} AS Nombre FROM dbo.Cajas cj {filtroTienda} ORDER BY {esq.CajaNombreCol}";
            Enlazar(lkpCaja, Catalogo(cnn, sql));
        }

        private static DataTable Catalogo(SqlConnection cnn, string sql)
        {
            var dt = new DataTable();
            using var da = new SqlDataAdapter(sql, cnn);
            da.Fill(dt);
            return dt;
        }

        private static void Enlazar(LookUpEdit lkp, DataTable dt)
        {
            lkp.Properties.DataSource = dt;  // ValueMember=Id, DisplayMember=Nombre (diseñador)
            // Null means no filter. Val turns it into a DBNull parameter, and "@X IS NULL" lets
            // every row through.
            lkp.EditValue = null;            // vacío = «(Todos)»
        }

        // -------------------------------------------------- 3-7) CONSULTA
        // TODA la logica de datos vive en Consultar/Leer: nada va dentro de
        // un manejador de UI. El query corre FUERA del hilo de la UI.
        private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

        private async void Consultar()
        {
            // The button is also disabled, but this flag blocks a second call that arrives before
            // the disabling takes effect.
            if (_consultando) return;  // candado de re-entrada

            if (!(dtDesde.EditValue is DateTime d) || !(dtHasta.EditValue is DateTime h))
            {
                XtraMessageBox.Show(this,
                    "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (h.Date < d.Date)
            {
                XtraMessageBox.Show(this,
                    "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // All control values are read here on the UI thread. Leer runs on a pool thread and
            // must only see this Filtros record.
            var f = new Filtros(
                Desde: d.Date,
                Hasta: h.Date,
                IdTienda: Val(lkpTienda.EditValue),
                IdCaja: Val(lkpCaja.EditValue),
                IdCajero: Val(lkpCajero.EditValue),
                IdVendedor: Val(lkpVendedor.EditValue),
                CandadoTienda: ReporteFiltros.FiltroTiendaCandado("v.IdTienda"),
                Esquema: _esquema);

            _consultando = true;
            btnConsultar.Enabled = false;
            btnConsultar.Text = "Consultando…";
            btnExportar.Enabled = false;
            UseWaitCursor = true;
            Estado("Consultando las ventas del periodo…");
            try
            {
                // The query runs off the UI thread. The form can be closed while it waits, so
                // IsDisposed is checked before touching any control.
                Resultado r = await Task.Run(() => Leer(f));
                if (IsDisposed) return;
                // If the Load failed, _esquema is still null. Leer then reads the schema itself,
                // and it is applied here so the filters and tienda handler can use it afterwards.
                if (_esquema == null) AplicarEsquema(r.Esquema);
                Pintar(r.Tabla);
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                // On failure the grid is cleared so previous results are not mistaken for this
                // period's.
                grid.DataSource = null;
                string folio = ErroresUi.Mostrar(this, "FrmResumenVentasDiario.Consultar",
                    "No se pudo consultar el resumen de ventas del periodo.", ex,
                    contexto: $"desde {f.Desde:yyyy-MM-dd} hasta {f.Hasta:yyyy-MM-dd}");
                Estado($"No se pudo consultar (folio {folio}). Revise la conexión y vuelva a presionar Consultar.",
                    ColorSemantico.Neutro);
            }
            finally
            {
                // The flag is reset even when the form was closed, so the state never stays
                // locked.
                _consultando = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnConsultar.Text = TextoConsultar;
                    btnConsultar.Enabled = true;
                    btnExportar.Enabled = true;
                }
            }
        }

        // -------------------------------------------------- 5) CONSULTA SQL
        private static Resultado Leer(Filtros f)
        {
            using var cnn = SqlConnectionFactory.OpenNew();

            // Without a schema from the form, the schema is read on this same connection, so the
            // query always matches the real columns.
            Esquema esq = f.Esquema ?? LeerEsquema(cnn);
            // The caja and vendedor expressions are repeated in the GROUP BY because SQL Server
            // does not accept SELECT aliases there. Any change to them must keep both places
            // identical. The constant caja used without the Cajas table is left out of the GROUP
            // BY, where SQL Server rejects a constant.
            bool cajas = esq.Caja && ReporteFiltros.TablaExiste(cnn, "Cajas");
            string cajaSel = cajas ? $"ISNULL({esq.CajaNombreCol}, N'—')" : "N'—'";
            string cajaJoin = cajas ? "LEFT JOIN dbo.Cajas cj ON cj.IdCaja = v.IdCaja" : "";
            string vendSel = esq.Vendedor ? "ISNULL(vd.Nombre, N'—')" : "N'—'";
            string vendJoin = esq.Vendedor ? "LEFT JOIN dbo.Vendedores vd ON vd.IdVendedor = v.IdVendedor" : "";
            string ieps = esq.Ieps ? "ISNULL(v.IEPS,0)" : "CAST(0 AS decimal(18,2))";
            string desc = esq.Descuento ? "ISNULL(v.Descuento,0)" : "CAST(0 AS decimal(18,2))";
            // With an IEPS column, the IVA shown is v.IVA minus v.IEPS, so the two columns don't
            // overlap. For example, IVA 20.00 with IEPS 5.00 shows IVA 15.00 and IEPS 5.00.
            string ivaLimpio = esq.Ieps ? "(ISNULL(v.IVA,0) - ISNULL(v.IEPS,0))" : "ISNULL(v.IVA,0)";
            string fCaja = esq.Caja ? "AND (@IdCaja IS NULL OR v.IdCaja = @IdCaja) " : "";
            string fVend = esq.Vendedor ? "AND (@IdVendedor IS NULL OR v.IdVendedor = @IdVendedor) " : "";
            string candado = f.CandadoTienda;

            // Ventas agrupadas por (dia, tienda, caja, cajero, vendedor). Las ventas
            // canceladas no cuentan como venta. La fecha se toma como [Desde .. Hasta.DiaSiguiente).
            var sql = $@"
SELECT
    CAST(v.Fecha AS date)                                     AS Fecha,
    ISNULL(t.Nombre, N'—')                                    AS Tienda,
    {cajaSel}                                                 AS Caja,
    ISNULL(u.Nombre, N'—')                                    AS Cajero,
    {vendSel}                                                 AS Vendedor,
    CAST(SUM(ISNULL(v.Subtotal,0)) AS decimal(18,2))          AS Subtotal,
    CAST(SUM({desc}) AS decimal(18,2))                    AS Descuento,
    CAST(SUM({ivaLimpio}) AS decimal(18,2))                     AS IVA,
    CAST(SUM({ieps}) AS decimal(18,2))                    AS IEPS,
    CAST(SUM(ISNULL(v.Total,0)) AS decimal(18,2))             AS Total,
    COUNT(*)                                                  AS NumVentas,
    CAST(SUM(ISNULL(v.Total,0)) / NULLIF(COUNT(*),0) AS decimal(18,2)) AS TicketProm
FROM dbo.Ventas v
LEFT JOIN dbo.Tiendas t  ON t.IdTienda  = v.IdTienda
{cajaJoin}
LEFT JOIN dbo.Usuarios u ON u.IdUsuario = v.IdUsuario
{vendJoin}
WHERE ISNULL(v.Cancelada,0) = 0
  AND v.Fecha >= @desde AND v.Fecha < DATEADD(DAY,1,@hasta)
  AND (@IdTienda IS NULL OR v.IdTienda = @IdTienda)
  {candado}
  {fCaja}
  AND (@IdCajero IS NULL OR v.IdUsuario = @IdCajero)
  {fVend}
GROUP BY CAST(v.Fecha AS date), ISNULL(t.Nombre, N'—'), {(cajas ? cajaSel + ", " : "")}ISNULL(u.Nombre, N'—'), {vendSel}
ORDER BY Fecha DESC, Tienda, Caja";

            using var cmd = new SqlCommand(sql, cnn);
            // The timeout is 90 seconds because the grouping covers every sale in the period.
            cmd.CommandTimeout = 90;  // GROUP BY sobre todo el periodo
            cmd.Parameters.AddWithValue("@desde", f.Desde);
            cmd.Parameters.AddWithValue("@hasta", f.Hasta);
            cmd.Parameters.AddWithValue("@IdTienda", (object)f.IdTienda ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdCaja", (object)f.IdCaja ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdCajero", (object)f.IdCajero ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdVendedor", (object)f.IdVendedor ?? DBNull.Value);
            var dt = ConsultaSqlDiag.Llenar(cmd, nameof(FrmResumenVentasDiario));
            return new Resultado(dt, esq);
        }

        // -------------------------------------------------- 6) PINTADO DE LA LISTA
        // Aqui se enlaza el resultado al grid y se configuran sus columnas.
        private void Pintar(DataTable dt)
        {
            grid.DataSource = dt;
            ConfigurarColumnas();
            GridViewHelper.AplicarTodasMejoras(view);

            // An empty result still binds the grid, so the columns and footer stay visible with no
            // rows.
            if (dt.Rows.Count == 0)
            {
                Estado("No hay ventas en el periodo y los filtros elegidos.");
                return;
            }
            // Total de la lista y numero de ventas.
            decimal total = 0m;
            long numVentas = 0;
            foreach (DataRow r in dt.Rows)
            {
                // DBNull in Total or NumVentas counts as zero in the sums.
                total += r["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Total"]);
                numVentas += r["NumVentas"] == DBNull.Value ? 0L : Convert.ToInt64(r["NumVentas"]);
            }
            // The global ticket is the list total divided by the total count, not the average of
            // each row's TicketProm. For example, rows 100.00/1 sale and 90.00/3 sales give
            // 190.00/4 = 47.50, while averaging the row tickets (100.00 and 30.00) would give
            // 65.00.
            string ticket = numVentas > 0 ? (Math.Round(total / numVentas, 2)).ToString(Dinero) : "sin ventas que promediar";
            Estado($"Total: {total.ToString(Dinero)}   ·   Ventas: {numVentas:N0}   ·   Ticket global: {ticket}   ·   Renglones: {dt.Rows.Count:N0}");
        }

        private void ConfigurarColumnas()
        {
            hlr("Fecha", "Fecha", 0, "dd/MM/yyyy");
            hlr("Tienda", "Tienda", 1);
            hlr("Caja", "Caja", 2);
            hlr("Cajero", "Cajero", 3);
            hlr("Vendedor", "Vendedor", 4);
            hlr("Subtotal", "Subtotal", 5, Dinero, suma: true);
            hlr("Descuento", "Descuento", 6, Dinero, suma: true);
            hlr("IVA", "IVA", 7, Dinero, suma: true);
            hlr("IEPS", "IEPS", 8, Dinero, suma: true);
            hlr("Total", "Total", 9, Dinero, suma: true);
            hlr("NumVentas", "# Ventas", 10, "n0", suma: true);
            hlr("TicketProm", "Ticket prom.", 11, Dinero);
            view.BestFitColumns();
        }

        /// <summary>
        /// Titulo, posicion, formato y (si aplica) suma al pie de una columna.
        /// Si la columna no existe en el resultado, no hace nada.
        /// </summary>
        private void hlr(string campo, string cap, int idx, string fmt = "", bool suma = false)
        {
            var col = view.Columns[campo];
            // Columns missing from the result are skipped, so the list can be formatted even if
            // the SELECT changes.
            if (col == null) return;

            col.Caption = cap;
            col.VisibleIndex = idx;
            // A date is recognized only by this exact format string. Any other non-empty format is
            // treated as numeric.
            bool esFecha = fmt == "dd/MM/yyyy";
            if (fmt != "")
            {
                col.DisplayFormat.FormatType = esFecha ? FormatType.DateTime : FormatType.Numeric;
                col.DisplayFormat.FormatString = fmt;
            }
            if (suma)
            {
                col.SummaryItem.SummaryType = SummaryItemType.Sum;
                // Only the Dinero format gets a currency footer. Every other summed column, such
                // as the count, is shown as N0.
                col.SummaryItem.DisplayFormat = fmt == Dinero ? "{0:$#,##0.00}" : "{0:N0}";
            }
        }

        // -------------------------------------------------- 8) EXPORTAR
        private void btnExportar_Click(object sender, EventArgs e) => Exportar();

        private void Exportar()
        {
            // With an empty list, nothing is exported and the user is told to run Consultar first.
            if (view.RowCount <= 0)
            {
                XtraMessageBox.Show(this,
                    "La lista está vacía. Elija el periodo, presione Consultar y después exporte.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string path = PdfExportHelper.ResolverRutaExport(
                "Excel (*.xlsx)|*.xlsx",
                $"ResumenVentasDiario_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}.xlsx");
            // A null path means the user cancelled the file selection.
            if (path == null) return;
            try
            {
                PdfExportHelper.ExportarXlsx(grid, path, this.Text);
                XtraMessageBox.Show(this, "Archivo generado:\n" + path, "Exportación",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmResumenVentasDiario.Exportar",
                    "No se pudo exportar el resumen de ventas a Excel.", ex, contexto: path);
            }
        }

        // -------------------------------------------------- Helpers
        private static int? Val(object v)
        {
            if (v == null || v == DBNull.Value) return null;
            // Values that are not integers also become null, which means the filter is not
            // applied.
            return int.TryParse(v.ToString(), out int n) ? n : (int?)null;
        }

        /// <summary>
        /// Texto + color del panel de estado. Sin tono, el panel vuelve a su
        /// apariencia normal.
        /// </summary>
        private void Estado(string texto, Color? tono = null)
        {
            lblEstado.Text = texto;
            // With no tone, the appearance flags are switched off, so colors from a previous error
            // do not remain.
            if (tono.HasValue)
            {
                var (fondo, letra) = ColorSemantico.Suave(tono.Value);
                lblEstado.Appearance.BackColor = fondo;
                lblEstado.Appearance.ForeColor = letra;
                lblEstado.Appearance.Options.UseBackColor = true;
                lblEstado.Appearance.Options.UseForeColor = true;
            }
            else
            {
                lblEstado.Appearance.Options.UseBackColor = false;
                lblEstado.Appearance.Options.UseForeColor = false;
            }
        }

        // -------------------------------------------------- Tipos
        private sealed record Esquema(bool Caja, bool Vendedor, bool Ieps, bool Descuento, string CajaNombreCol);

        /// <summary>
        /// Immutable snapshot of the filters. A null Id means "all", and a null Esquema makes Leer
        /// read it from the database.
        /// </summary>
        private sealed record Filtros(
            DateTime Desde,
            DateTime Hasta,
            int? IdTienda,
            int? IdCaja,
            int? IdCajero,
            int? IdVendedor,
            string CandadoTienda,
            Esquema Esquema);

        private sealed record Resultado(DataTable Tabla, Esquema Esquema);
    }
}
