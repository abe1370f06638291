/*
 * Shows the shortage requests that customers made and could not be served, in two tabs: a summary
 * grouped by product and a list with one row per request. The user can also move selected rows of
 * the list to another status. Consultar is subscribed to the filter bar's Consultar event. It
 * builds one WHERE fragment from the bar, runs both SQL queries in Leer on the thread pool over a
 * single connection, and then paints both grids and the totals footer back on the UI thread. The
 * query, clear and empty-grid drawing paths share _consultando and _textoVacio, and PonerOcupado
 * disables the buttons while a query runs. Marking needs the permission, the detail tab, at least
 * one selected row and a chosen status; it then calls FaltantesService.CambiarEstatus and re-runs
 * the query through the filter bar.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using Microsoft.Data.SqlClient;
using IxriZo.Diagnostico;
using IxriZo.Faltantes;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Reporte de «Lo que me pidieron y no había» (PDF 47): los faltantes que los clientes
    /// tuvieron que pedir y no se les pudo surtir, TODAS las tiendas juntas. El dato sale de
    /// dos preguntas, una por pestaña:
    ///
    ///  • «Resumen por producto» — una sola línea por producto, con cuántas veces lo
    ///    pidieron, cuánto se pidió en total, cuándo y quién, y a qué proveedor convendría
    ///    pedírselo la próxima vez;
    ///  • «Renglón por renglón» — la misma lista, un renglón por cada vez que alguien
    ///    lo pidió, con quién, cuándo, la nota y, de ser el caso, quién lo atendió.
    ///
    /// Como un faltante puede no haberse dado de alta como artículo de la tienda, hay que
    /// juntar por dos vías: por el artículo cuando existe, y por la descripción cuando no
    /// (en mayúsculas y sin espacios de sobra).
    ///
    /// Las dos comparten un filtro (periodo, tienda, caja y cajero). Cada renglón del
    /// detalle sale con su IdFaltante, para poder marcarlos todos (o unos cuantos) de un jalón.
    /// </summary>
    public class FrmReporteFaltantes : XtraForm
    {
        /// <summary>
        /// Used as the window caption and as the caption of the informational message boxes shown
        /// while marking.
        /// </summary>
        private const string Titulo = "Lo que me pidieron y no había";
        /// <summary>
        /// Shown in the footer and inside empty grids until a query has run; Limpiar puts it back.
        /// </summary>
        private const string TextoInicial = "Elija el periodo y presione Consultar.";

        /// <summary>
        /// Filter bar mounted on this form in ConfigurarUi. It supplies the date range, the WHERE
        /// fragment and the Consultar/Limpiar buttons that PonerOcupado toggles, so it must exist
        /// before Load or any query runs.
        /// </summary>
        private FiltroMovimientosBar _filtros;

        /// <summary>
        /// Stays true for the whole of one query, so a second Consultar event that arrives while
        /// the first is still awaiting is ignored instead of starting a parallel read.
        /// </summary>
        private bool _consultando;
        /// <summary>
        /// Text drawn by view_CustomDrawEmptyForeground in whichever grid has no rows. Consultar,
        /// Limpiar and the error path each replace it, so an empty grid explains why it is empty.
        /// </summary>
        private string _textoVacio = TextoInicial;

        private IContainer components;
        private XtraTabControl tabs;
        private XtraTabPage pagResumen;
        private GridControl gridResumen;
        private GridView viewResumen;
        private XtraTabPage pagDetalle;
        private GridControl gridDetalle;
        private GridView viewDetalle;
        private FlowLayoutPanel flpMarcar;
        private TableLayoutPanel tlpCeldaEstatus;
        private LabelControl lblEstatus;
        private LookUpEdit lkpEstatus;
        private SimpleButton btnMarcar;
        private LabelControl lblTotales;

        public FrmReporteFaltantes()
        {
            // The designer controls must exist before ConfigurarUi mounts the filter bar and
            // changes their z-order.
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// Runs once from the constructor. Because the handlers are wired here, Consultar and
        /// Limpiar can fire only after the bar exists.
        /// </summary>
        private void ConfigurarUi()
        {
            _filtros = FiltroMovimientosBar.Montar(this);

            // Las pestañas ocupan el resto (Fill).
            tabs.BringToFront();

            _filtros.MostrarFiltros(true, false, true, true, false);

            // Each handler is subscribed once. Marking reuses this same route by calling
            // LanzarConsulta on the bar after a successful status change.
            _filtros.Consultar += Consultar;
            _filtros.Limpiado  += Limpiar;

            // Los filtros y la barra de estatus dejan de caber en la ventana. Se añade la barra
            // de desplazamiento sin tocar los controles creados en tiempo de diseñador.
            UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        /// <summary>
        /// Probes the schema before loading anything. If the database lacks the shortage module,
        /// the form warns and closes without loading the filters or the status list.
        /// </summary>
        private void FrmReporteFaltantes_Load(object sender, EventArgs e)
        {
            ResultadoSonda sonda = FaltantesService.SondearEsquema();
            if (!sonda.Disponible)
            {
                SondaEsquema.Avisar(this, sonda, "FrmReporteFaltantes.Esquema",
                    "Esta base todavía no tiene el módulo de faltantes.\n\nEjecute Administración → Verificar / reparar tablas y vuelva a intentarlo.",
                    "Módulo no disponible");
                // The close is queued with BeginInvoke, so it runs after Load returns rather than
                // from inside the Load handler.
                BeginInvoke(new Action(Close));
                return;
            }

            try
            {
                // A failure here is shown but the form stays open. The status lookup then has no
                // rows, and MarcarSeleccionados stops at the message asking the user to choose a
                // status.
                _filtros.Cargar();
                // The rows must carry IdEstatusFaltante and Nombre, the ValueMember and
                // DisplayMember set in InitializeComponent, so EditValue later holds the status
                // id.
                lkpEstatus.Properties.DataSource = FaltantesService.ObtenerEstatus();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReporteFaltantes.Load",
                    "No se pudieron cargar los filtros y la lista de estatus de los faltantes.", ex);
            }
        }

        /// <summary>Se deja en blanco, igual que las demás consultas antes de correrse.</summary>
        private void Limpiar()
        {
            // Clearing the data sources empties both grids. Invalidate forces the empty-foreground
            // text to be redrawn with the restored TextoInicial.
            gridResumen.DataSource = null;
            gridDetalle.DataSource = null;
            _textoVacio = TextoInicial;
            gridResumen.Invalidate();
            gridDetalle.Invalidate();
            Pie(TextoInicial, neutro: false);
        }

        /// <summary>
        /// Shared by both views: it draws _textoVacio only when the grid has no rows, so one field
        /// serves the summary and the detail tabs. A sender that is not a GridView falls through
        /// and also gets the text.
        /// </summary>
        private void view_CustomDrawEmptyForeground(object sender, CustomDrawEventArgs e)
        {
            var view = sender as GridView;
            if (view != null && view.RowCount > 0) return;

            e.Appearance.DrawString(e.Cache, _textoVacio, e.Bounds);
        }

        // =====================================================================
        // CONSULTA
        // =====================================================================

        private async void Consultar()
        {
            // The dates and the WHERE fragment are read on the UI thread before the await, so
            // Leer, which runs on the thread pool, never touches a control.
            if (_consultando) return;

            DateTime desde = _filtros.FechaDesde;
            DateTime hasta = _filtros.FechaHasta;

            _consultando = true;
            PonerOcupado(true);
            Pie("Consultando…", neutro: false);

            try
            {
                // Columnas maps the bar's date, store, till and cashier filters to columns of
                // alias f, so both queries must keep dbo.Faltantes aliased as f.
                string where = _filtros.ConstruirWhere(Columnas());

                (DataTable resumen, DataTable detalle) =
                    await Task.Run(() => Leer(where, desde, hasta));

                // Si el formulario se cerró mientras la consulta corría, no se toca ningún control.
                if (IsDisposed) return;

                // Set before painting, so when the queries return no rows the grids show this text
                // instead of the initial prompt.
                _textoVacio = "No se capturó ningún faltante en el periodo y con los filtros elegidos.";

                // The code after the await runs back on the UI thread, so the grids can be bound
                // here directly.
                PintarResumen(resumen);
                PintarDetalle(detalle);
                // The totals come from the summary table only, whose VecesPedido and Pendientes
                // already add up the individual requests.
                MostrarTotales(resumen);
            }
            catch (Exception ex)
            {
                // Si el formulario se cerró mientras la consulta corría, los controles ya no
                // existen y no hay nadie a quien avisarle. No hay que tocarlos.
                if (IsDisposed) return;

                // Sin datos que mostrar no puede quedarse lo de la consulta anterior.
                gridResumen.DataSource = null;
                gridDetalle.DataSource = null;
                _textoVacio = "No se pudo consultar. Vuelva a presionar Consultar.";
                gridResumen.Invalidate();
                gridDetalle.Invalidate();

                // ErroresUi.Mostrar returns a reference that is repeated in the footer; the date
                // range goes along as extra context.
                string folio = ErroresUi.Mostrar(this, "FrmReporteFaltantes.Consultar",
                    "No se pudieron consultar los faltantes del periodo.", ex,
                    $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
                Pie($"No se pudo consultar (folio {folio}). Revise la conexión y vuelva a presionar Consultar.",
                    neutro: true);
            }
            finally
            {
                // Reset even when the read failed, so the next Consultar is not blocked. The
                // buttons are re-enabled only while the form still exists.
                _consultando = false;
                // Si el form se cerró mientras la consulta corría, no se tocan controles
                // ya dispuestos.
                if (!IsDisposed) PonerOcupado(false);
            }
        }

        /// <summary>
        /// The names are qualified with alias f because the same fragment lands in both queries.
        /// The detail query also joins Usuarios and Tiendas, where a bare IdUsuario or IdTienda
        /// would be ambiguous.
        /// </summary>
        private static FiltroMovimientosColumnas Columnas() => new FiltroMovimientosColumnas
        {
            ColFecha = "f.Fecha", ColTienda = "f.IdTienda", ColCaja = "f.IdCaja", ColCajero = "f.IdUsuario"
        };

        /// <summary>
        /// Lee las dos preguntas del reporte. El WHERE de los filtros se pega IGUAL en las
        /// dos, así número, detalle y marcado hablan del mismo conjunto de faltantes.
        /// </summary>
        private static (DataTable resumen, DataTable detalle) Leer(string where, DateTime desde, DateTime hasta)
        {
            // One connection serves both commands, which run one after the other, the summary
            // first.
            using (var cnn = SqlConnectionFactory.OpenNew())
            {
                DataTable resumen;
                // SqlResumen groups by a text key: 'A:' plus the article id when there is one,
                // otherwise 'D:' plus the trimmed, upper-cased free description. For example,
                // article 15 gives A:15, while ' cable usb' and 'CABLE USB ' without an article
                // both give D:CABLE USB and count as one product. Counts cover every row in a
                // group; names, client, supplier and motive come from its latest row (rn = 1, with
                // ties on Fecha broken by the higher IdFaltante).
                using (var cmd = new SqlCommand(SqlResumen(where), cnn))
                {
                    // Each command gets its own @desde and @hasta, since parameters belong to the
                    // command and not to the connection.
                    Parametros(cmd, desde, hasta);
                    // In the summary, a row with no status, or one whose status is not found,
                    // counts as pending (EsFinal defaults to 0) and not as attended. Origen reads
                    // 'No lo manejamos' when the latest row of the group has no article.
                    resumen = ConsultaSqlDiag.Llenar(cmd, "FrmReporteFaltantes.Resumen");
                }

                DataTable detalle;
                using (var cmd = new SqlCommand(SqlDetalle(where), cnn))
                {
                    Parametros(cmd, desde, hasta);
                    // The detail rows come newest first, with IdFaltante breaking ties, and each
                    // keeps its IdFaltante for marking.
                    detalle = ConsultaSqlDiag.Llenar(cmd, "FrmReporteFaltantes.Detalle");
                }

                return (resumen, detalle);
            }
        }

        /// <summary>
        /// Both dates are added whether or not the WHERE fragment refers to them; AddWithValue
        /// takes their SQL type from DateTime.
        /// </summary>
        private static void Parametros(SqlCommand cmd, DateTime desde, DateTime hasta)
        {
            cmd.Parameters.AddWithValue("@desde", desde);
            cmd.Parameters.AddWithValue("@hasta", hasta);
        }

        /// <summary>
        /// Una sola línea por producto, con cuántas veces lo pidieron y cuánto se pidió en
        /// total. Se junta por ARTÍCULO cuando existe, y por DESCRIPCIÓN (en mayúsculas)
        /// cuando no. El renglón que se muestra de cada producto es el de la última vez que
        /// lo pidieron.
        /// </summary>
        private static string SqlResumen(string where) => @"
WITH B AS (
    SELECT f.IdFaltante, f.IdArticulo, f.DescripcionLibre, f.Cantidad, f.Fecha,
           f.IdCliente, f.IdProveedorSugerido, f.IdMotivoFaltante,
           EsFinal    = ISNULL(e.EsFinal, 0),
           EsAtendido = ISNULL(e.EsAtendido, 0),
           ClaveGrupo = CASE WHEN f.IdArticulo IS NOT NULL
                             THEN N'A:' + CONVERT(NVARCHAR(20), f.IdArticulo)
                             ELSE N'D:' + UPPER(LTRIM(RTRIM(ISNULL(f.DescripcionLibre, N'')))) END
    FROM dbo.Faltantes f
    LEFT JOIN dbo.FaltantesEstatus e ON e.IdEstatusFaltante = f.IdEstatusFaltante
    WHERE ISNULL(f.Activo, 1) = 1" + where + @"
),
R AS (
    SELECT B.*, rn = ROW_NUMBER() OVER (PARTITION BY ClaveGrupo ORDER BY Fecha DESC, IdFaltante DESC)
    FROM B
),
G AS (
    SELECT ClaveGrupo,
           VecesPedido       = COUNT(*),
           CantidadPedida    = SUM(Cantidad),
           UltimaVez         = MAX(Fecha),
           PrimeraVez        = MIN(Fecha),
           ClientesDistintos = COUNT(DISTINCT IdCliente),
           Pendientes        = SUM(CASE WHEN EsFinal = 0 THEN 1 ELSE 0 END),
           Atendidos         = SUM(CASE WHEN EsAtendido = 1 THEN 1 ELSE 0 END)
    FROM B GROUP BY ClaveGrupo
)
SELECT ISNULL(a.Clave, N'')                                              AS Clave,
       ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(u.DescripcionLibre, N''))), N''),
              ISNULL(a.Nombre, N'(sin descripción)'))                    AS Descripcion,
       CASE WHEN u.IdArticulo IS NULL THEN N'No lo manejamos'
            ELSE N'Está en el catálogo' END                              AS Origen,
       G.VecesPedido                                                     AS VecesPedido,
       G.CantidadPedida                                                  AS CantidadPedida,
       G.Pendientes                                                      AS Pendientes,
       G.Atendidos                                                       AS Atendidos,
       G.UltimaVez                                                       AS UltimaVez,
       G.PrimeraVez                                                      AS PrimeraVez,
       G.ClientesDistintos                                               AS ClientesDistintos,
       ISNULL(cl.Nombre, N'')                                            AS UltimoCliente,
       ISNULL(p.Nombre,  N'')                                            AS ProveedorSugerido,
       ISNULL(m.Nombre,  N'')                                            AS UltimoMotivo
FROM G
JOIN R u                       ON u.ClaveGrupo        = G.ClaveGrupo AND u.rn = 1
LEFT JOIN dbo.Articulos a      ON a.IdArticulo        = u.IdArticulo
LEFT JOIN dbo.Clientes cl      ON cl.IdCliente        = u.IdCliente
LEFT JOIN dbo.Proveedores p    ON p.IdProveedor       = u.IdProveedorSugerido
LEFT JOIN dbo.FaltantesMotivo m ON m.IdMotivoFaltante = u.IdMotivoFaltante
ORDER BY G.VecesPedido DESC, G.CantidadPedida DESC, G.UltimaVez DESC";

        /// <summary>
        /// La misma lista, un renglón por CADA vez que alguien lo pidió. Es la respuesta a
        /// «a esta caja la han mandado cuatro veces, y de todas salió a buscar a otro lado».
        /// </summary>
        private static string SqlDetalle(string where) => @"
SELECT f.IdFaltante                                            AS IdFaltante,
       f.Fecha                                                 AS Fecha,
       ISNULL(a.Clave, N'')                                    AS Clave,
       ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(f.DescripcionLibre, N''))), N''),
              ISNULL(a.Nombre, N'(sin descripción)'))           AS Descripcion,
       f.Cantidad                                              AS Cantidad,
       ISNULL(cl.Nombre, N'')                                  AS Cliente,
       ISNULL(m.Nombre,  N'')                                  AS Motivo,
       ISNULL(e.Nombre,  N'(sin estatus)')                     AS Estatus,
       ISNULL(p.Nombre,  N'')                                  AS ProveedorSugerido,
       ISNULL(t.Nombre,  N'')                                  AS Tienda,
       ISNULL(u.Nombre,  N'')                                  AS Capturo,
       ISNULL(f.Nota,    N'')                                  AS Nota,
       f.FechaAtencion                                         AS FechaAtencion,
       ISNULL(ua.Nombre, N'')                                  AS Atendio
FROM dbo.Faltantes f
LEFT JOIN dbo.Articulos a       ON a.IdArticulo        = f.IdArticulo
LEFT JOIN dbo.Clientes cl       ON cl.IdCliente        = f.IdCliente
LEFT JOIN dbo.FaltantesMotivo m ON m.IdMotivoFaltante  = f.IdMotivoFaltante
LEFT JOIN dbo.FaltantesEstatus e ON e.IdEstatusFaltante = f.IdEstatusFaltante
LEFT JOIN dbo.Proveedores p     ON p.IdProveedor       = f.IdProveedorSugerido
LEFT JOIN dbo.Tiendas t         ON t.IdTienda          = f.IdTienda
LEFT JOIN dbo.Usuarios u        ON u.IdUsuario         = f.IdUsuario
LEFT JOIN dbo.Usuarios ua       ON ua.IdUsuario        = f.IdUsuarioAtiende
WHERE ISNULL(f.Activo, 1) = 1" + where + @"
ORDER BY f.Fecha DESC, f.IdFaltante DESC";

        /// <summary>
        /// Binding the table gives the view its columns from the query aliases. Encabezar then only
        /// renames and sizes them, so renaming an alias in SqlResumen leaves that column with its
        /// raw field name.
        /// </summary>
        private void PintarResumen(DataTable dt)
        {
            gridResumen.DataSource = dt;

            Encabezar(viewResumen, "Clave",             "Clave",            100);
            Encabezar(viewResumen, "Descripcion",       "Lo que pidieron",  300);
            Encabezar(viewResumen, "Origen",            "Catálogo",         140);
            Encabezar(viewResumen, "VecesPedido",       "Veces pedido",     100);
            Encabezar(viewResumen, "CantidadPedida",    "Cantidad pedida",  120);
            Encabezar(viewResumen, "Pendientes",        "Sin atender",      100);
            Encabezar(viewResumen, "Atendidos",         "Ya atendidos",     100);
            Encabezar(viewResumen, "UltimaVez",         "Última vez",       130);
            Encabezar(viewResumen, "PrimeraVez",        "Primera vez",      130);
            Encabezar(viewResumen, "ClientesDistintos", "Clientes distintos", 120);
            Encabezar(viewResumen, "UltimoCliente",     "Último que lo pidió", 200);
            Encabezar(viewResumen, "ProveedorSugerido", "Proveedor sugerido", 200);
            Encabezar(viewResumen, "UltimoMotivo",      "Último motivo",    160);

            GridViewHelper.AplicarTodasMejoras(viewResumen);
        }

        private void PintarDetalle(DataTable dt)
        {
            gridDetalle.DataSource = dt;

            // El IdFaltante viaja oculto: sirve para marcar el renglón, no para leerlo.
            GridColumn colIdFalt = viewDetalle.Columns["IdFaltante"];
            if (colIdFalt != null) colIdFalt.Visible = false;

            Encabezar(viewDetalle, "Fecha",             "Fecha",             130);
            Encabezar(viewDetalle, "Clave",             "Clave",             100);
            Encabezar(viewDetalle, "Descripcion",       "Lo que pidieron",   280);
            Encabezar(viewDetalle, "Cantidad",          "Cantidad",           90);
            Encabezar(viewDetalle, "Cliente",           "Cliente",           180);
            Encabezar(viewDetalle, "Motivo",            "Motivo",            150);
            Encabezar(viewDetalle, "Estatus",           "Estatus",           110);
            Encabezar(viewDetalle, "ProveedorSugerido", "Proveedor sugerido", 180);
            Encabezar(viewDetalle, "Tienda",            "Tienda",            130);
            Encabezar(viewDetalle, "Capturo",           "Lo capturó",        140);
            Encabezar(viewDetalle, "Nota",              "Nota",              220);
            Encabezar(viewDetalle, "FechaAtencion",     "Se atendió el",     130);
            Encabezar(viewDetalle, "Atendio",           "Lo atendió",        140);

            GridViewHelper.AplicarTodasMejoras(viewDetalle);
        }

        /// <summary>
        /// Looks the column up by field name and does nothing when the query did not return that
        /// field.
        /// </summary>
        private static void Encabezar(GridView view, string campo, string caption, int ancho)
        {
            GridColumn col = view.Columns[campo];
            if (col == null) return;
            col.Caption = caption;
            col.Width   = ancho;
        }

        /// <summary>
        /// Example: three products with VecesPedido 4, 2 and 1, Pendientes 3, 0 and 1, one of them
        /// without an article, give '3 producto(s) distinto(s) · 7 petición(es) perdida(s) · 1 que
        /// la tienda NO maneja · 4 sin atender'.
        /// </summary>
        private void MostrarTotales(DataTable dt)
        {
            // The summary has one row per grouping key, so its row count is the number of distinct
            // products.
            int productos = dt.Rows.Count;
            if (productos == 0)
            {
                Pie("No se capturó ningún faltante en el periodo y con los filtros elegidos.",
                    neutro: false);
                return;
            }

            int noLoManejamos = 0;
            decimal veces     = 0;
            int pendientes    = 0;
            foreach (DataRow r in dt.Rows)
            {
                // The ordinal comparison must match the literal returned by SqlResumen exactly;
                // changing the wording in only one place drops this count to zero.
                if (string.Equals(r["Origen"]?.ToString(), "No lo manejamos", StringComparison.Ordinal))
                    noLoManejamos++;
                // A null counts as zero. The sum is kept as a decimal and printed with N0, so it
                // shows with no decimals.
                veces      += r["VecesPedido"] == DBNull.Value ? 0m : Convert.ToDecimal(r["VecesPedido"]);
                pendientes += r["Pendientes"]  == DBNull.Value ? 0 : Convert.ToInt32(r["Pendientes"]);
            }

            Pie($"{productos} producto(s) distinto(s)   ·   {veces:N0} petición(es) perdida(s)   ·   " +
                $"{noLoManejamos} que la tienda NO maneja   ·   {pendientes} sin atender",
                neutro: false);
        }

        /// <summary>
        /// While a query runs, Consultar, Limpiar and marking are all disabled, so no one can mark
        /// rows of a grid that is about to be replaced.
        /// </summary>
        private void PonerOcupado(bool ocupado)
        {
            _filtros.BtnConsultar.Enabled = !ocupado;
            _filtros.BtnLimpiar.Enabled   = !ocupado;
            btnMarcar.Enabled             = !ocupado;
            UseWaitCursor = ocupado;
        }

        /// <summary>
        /// With neutro the footer takes the neutral semantic colour. Otherwise the colour goes back
        /// to Color.Empty with the appearance option turned off, so the label keeps its default
        /// colour.
        /// </summary>
        private void Pie(string texto, bool neutro)
        {
            lblTotales.Text = texto;
            lblTotales.Appearance.ForeColor = neutro ? ColorSemantico.Neutro : Color.Empty;
            lblTotales.Appearance.Options.UseForeColor = neutro;
        }

        // =====================================================================
        // MARCAR (permiso «FUNC_FALT_REPORTE»)
        // =====================================================================

        private void btnMarcar_Click(object sender, EventArgs e) => MarcarSeleccionados();

        /// <summary>
        /// The checks run in order (permission, tab, selected rows, chosen status, confirmation),
        /// and any failing step returns before the service is called.
        /// </summary>
        private void MarcarSeleccionados()
        {
            // A false result ends the click with nothing changed.
            if (!RoleGuard.RequirePermission(this, "FUNC_FALT_REPORTE", null)) return;

            // «Marcar» sólo vale sobre los renglones que están a la vista. El resumen agrupa
            // varios faltantes en una línea, así que ahí no hay de qué renglón se trata.
            if (!ReferenceEquals(tabs.SelectedTabPage, pagDetalle))
            {
                XtraMessageBox.Show(this,
                    "Marque los renglones en la pestaña «Renglón por renglón»: el resumen agrupa varios faltantes en una sola línea y no se puede saber a cuáles se refiere.",
                    "Elija los renglones", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The detail tab is brought forward so the user can select rows there and press
                // the button again.
                tabs.SelectedTabPage = pagDetalle;
                return;
            }

            // Selecting several rows works because viewDetalle allows multi-select by row.
            // Negative handles, which the grid gives to group rows, carry no DataRow and are
            // skipped.
            int[] filas = viewDetalle.GetSelectedRows();
            var ids = new List<int>();
            foreach (int fila in filas)
            {
                if (fila < 0) continue;
                DataRow fr = viewDetalle.GetDataRow(fila);
                // Only rows with a non-null IdFaltante are collected; the hidden column still
                // carries the id.
                if (fr != null && fr["IdFaltante"] != DBNull.Value) ids.Add(Convert.ToInt32(fr["IdFaltante"]));
            }

            if (ids.Count == 0)
            {
                XtraMessageBox.Show(this, "Marque al menos un renglón.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (lkpEstatus.EditValue == null || lkpEstatus.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show(this, "Elija el estatus al que desea moverlos.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // EditValue holds the IdEstatusFaltante of the chosen item, and Text its Nombre, used
            // only in the confirmation message.
            int idEstatus = Convert.ToInt32(lkpEstatus.EditValue);
            string nombre = lkpEstatus.Text;
            if (XtraMessageBox.Show(this, $"¿Mover {ids.Count} faltante(s) a «{nombre}»?",
                    "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            int cambiados;
            // CambiarEstatus returns how many faltantes it changed, and that number, not
            // ids.Count, is what the user is told.
            try { cambiados = FaltantesService.CambiarEstatus(ids, idEstatus); }
            catch (Exception ex)
            {
                // Un cambio que falla no debe dejarse ir solo. Se avisa, para que quien lo
                // está viendo sepa que debe consultar de nuevo y ver cuáles quedaron.
                string folio = ErroresUi.Mostrar(this, "FrmReporteFaltantes.Marcar",
                    $"No se pudo cambiar el estatus de los {ids.Count} faltante(s) marcados.", ex,
                    $"estatus {idEstatus}, ids {string.Join(",", ids)}");
                // The grids keep the earlier result, which may no longer match what was saved, so
                // the footer tells the user to query again.
                Pie($"No se pudo cambiar el estatus de todos los renglones marcados (folio {folio}). "
                    + "Presione Consultar para ver lo que quedó guardado.", neutro: true);
                return;
            }
            XtraMessageBox.Show(this, $"{cambiados} faltante(s) actualizado(s).", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Re-runs the query through the filter bar, so both tabs and the totals show the new
            // statuses under the same filters.
            _filtros.LanzarConsulta();
        }

        /// <summary>
        /// Releases the designer container; the controls in the form's Controls collection are
        /// disposed by the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The tabs fill the form, with the marking bar and the totals label docked at the bottom.
        /// Both views are read-only, allow multi-row selection and share the empty-foreground
        /// handler, and the status lookup uses IdEstatusFaltante as its value.
        /// </summary>
        private void InitializeComponent()
        {
            this.tabs = new XtraTabControl();
            this.pagResumen = new XtraTabPage();
            this.gridResumen = new GridControl();
            this.viewResumen = new GridView();
            this.pagDetalle = new XtraTabPage();
            this.gridDetalle = new GridControl();
            this.viewDetalle = new GridView();
            this.flpMarcar = new FlowLayoutPanel();
            this.tlpCeldaEstatus = new TableLayoutPanel();
            this.lblEstatus = new LabelControl();
            this.lkpEstatus = new LookUpEdit();
            this.btnMarcar = new SimpleButton();
            this.lblTotales = new LabelControl();
            ((ISupportInitialize)(this.tabs)).BeginInit();
            this.tabs.SuspendLayout();
            this.pagResumen.SuspendLayout();
            ((ISupportInitialize)(this.gridResumen)).BeginInit();
            ((ISupportInitialize)(this.viewResumen)).BeginInit();
            this.pagDetalle.SuspendLayout();
            ((ISupportInitialize)(this.gridDetalle)).BeginInit();
            ((ISupportInitialize)(this.viewDetalle)).BeginInit();
            this.flpMarcar.SuspendLayout();
            this.tlpCeldaEstatus.SuspendLayout();
            ((ISupportInitialize)(this.lkpEstatus.Properties)).BeginInit();
            this.SuspendLayout();
            //
            // tabs
            //
            this.tabs.Dock = DockStyle.Fill;
            this.tabs.Name = "tabs";
            this.tabs.SelectedTabPage = this.pagResumen;
            this.tabs.TabIndex = 0;
            this.tabs.TabPages.AddRange(new XtraTabPage[] { this.pagResumen, this.pagDetalle });
            //
            // pagResumen
            //
            this.pagResumen.Controls.Add(this.gridResumen);
            this.pagResumen.Name = "pagResumen";
            this.pagResumen.Text = "Resumen por producto";
            //
            // gridResumen
            //
            this.gridResumen.Dock = DockStyle.Fill;
            this.gridResumen.MainView = this.viewResumen;
            this.gridResumen.Name = "gridResumen";
            this.gridResumen.TabIndex = 0;
            this.gridResumen.ViewCollection.AddRange(new BaseView[] { this.viewResumen });
            //
            // viewResumen
            //
            this.viewResumen.GridControl = this.gridResumen;
            this.viewResumen.Name = "viewResumen";
            this.viewResumen.OptionsBehavior.Editable = false;
            this.viewResumen.OptionsSelection.MultiSelect = true;
            this.viewResumen.OptionsSelection.MultiSelectMode = GridMultiSelectMode.RowSelect;
            this.viewResumen.OptionsView.ColumnAutoWidth = false;
            this.viewResumen.OptionsView.ShowFooter = true;
            this.viewResumen.CustomDrawEmptyForeground += new CustomDrawEventHandler(this.view_CustomDrawEmptyForeground);
            //
            // pagDetalle
            //
            this.pagDetalle.Controls.Add(this.gridDetalle);
            this.pagDetalle.Name = "pagDetalle";
            this.pagDetalle.Text = "Renglón por renglón";
            //
            // gridDetalle
            //
            this.gridDetalle.Dock = DockStyle.Fill;
            this.gridDetalle.MainView = this.viewDetalle;
            this.gridDetalle.Name = "gridDetalle";
            this.gridDetalle.TabIndex = 0;
            this.gridDetalle.ViewCollection.AddRange(new BaseView[] { this.viewDetalle });
            //
            // viewDetalle
            //
            this.viewDetalle.GridControl = this.gridDetalle;
            this.viewDetalle.Name = "viewDetalle";
            this.viewDetalle.OptionsBehavior.Editable = false;
            this.viewDetalle.OptionsSelection.MultiSelect = true;
            this.viewDetalle.OptionsSelection.MultiSelectMode = GridMultiSelectMode.RowSelect;
            this.viewDetalle.OptionsView.ColumnAutoWidth = false;
            this.viewDetalle.OptionsView.ShowFooter = true;
            this.viewDetalle.CustomDrawEmptyForeground += new CustomDrawEventHandler(this.view_CustomDrawEmptyForeground);
            //
            // flpMarcar
            //
            this.flpMarcar.AutoSize = true;
            this.flpMarcar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.flpMarcar.Controls.Add(this.tlpCeldaEstatus);
            this.flpMarcar.Controls.Add(this.btnMarcar);
            this.flpMarcar.Dock = DockStyle.Bottom;
            this.flpMarcar.Name = "flpMarcar";
            this.flpMarcar.Padding = new Padding(6, 2, 6, 2);
            this.flpMarcar.TabIndex = 1;
            //
            // tlpCeldaEstatus
            //
            this.tlpCeldaEstatus.Anchor = AnchorStyles.Left;
            this.tlpCeldaEstatus.AutoSize = true;
            this.tlpCeldaEstatus.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tlpCeldaEstatus.ColumnCount = 2;
            this.tlpCeldaEstatus.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpCeldaEstatus.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpCeldaEstatus.Controls.Add(this.lblEstatus, 0, 0);
            this.tlpCeldaEstatus.Controls.Add(this.lkpEstatus, 1, 0);
            this.tlpCeldaEstatus.Margin = new Padding(0, 3, 12, 3);
            this.tlpCeldaEstatus.Name = "tlpCeldaEstatus";
            this.tlpCeldaEstatus.RowCount = 1;
            this.tlpCeldaEstatus.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpCeldaEstatus.TabIndex = 0;
            //
            // lblEstatus
            //
            this.lblEstatus.Anchor = AnchorStyles.Left;
            this.lblEstatus.Margin = new Padding(0, 3, 6, 3);
            this.lblEstatus.Name = "lblEstatus";
            this.lblEstatus.TabIndex = 0;
            this.lblEstatus.Text = "Mover los renglones marcados a:";
            //
            // lkpEstatus
            //
            this.lkpEstatus.Anchor = AnchorStyles.Left;
            this.lkpEstatus.Margin = new Padding(0, 3, 0, 3);
            this.lkpEstatus.Name = "lkpEstatus";
            this.lkpEstatus.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.lkpEstatus.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Nombre", "Estatus") });
            this.lkpEstatus.Properties.DisplayMember = "Nombre";
            this.lkpEstatus.Properties.NullText = "(elija el estatus)";
            this.lkpEstatus.Properties.ShowHeader = false;
            this.lkpEstatus.Properties.ValueMember = "IdEstatusFaltante";
            this.lkpEstatus.Size = new Size(180, 20);
            this.lkpEstatus.TabIndex = 1;
            //
            // btnMarcar
            //
            this.btnMarcar.Anchor = AnchorStyles.Left;
            this.btnMarcar.Margin = new Padding(0, 3, 12, 3);
            this.btnMarcar.Name = "btnMarcar";
            this.btnMarcar.Size = new Size(190, 28);
            this.btnMarcar.TabIndex = 1;
            this.btnMarcar.Text = "Marcar los seleccionados";
            this.btnMarcar.ToolTip = "Cambia el estatus de los renglones marcados en la pestaña «Renglón por renglón».";
            this.btnMarcar.Click += new EventHandler(this.btnMarcar_Click);
            //
            // lblTotales
            //
            this.lblTotales.Appearance.Options.UseTextOptions = true;
            this.lblTotales.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            this.lblTotales.AutoSizeMode = LabelAutoSizeMode.Vertical;
            this.lblTotales.Dock = DockStyle.Bottom;
            this.lblTotales.Name = "lblTotales";
            this.lblTotales.Padding = new Padding(10, 5, 10, 5);
            this.lblTotales.TabIndex = 2;
            this.lblTotales.Text = TextoInicial;
            //
            // FrmReporteFaltantes
            //
            this.ClientSize = new Size(1180, 640);
            this.Controls.Add(this.tabs);
            this.Controls.Add(this.flpMarcar);
            this.Controls.Add(this.lblTotales);
            this.Name = "FrmReporteFaltantes";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = Titulo;
            this.WindowState = FormWindowState.Maximized;
            this.Load += new EventHandler(this.FrmReporteFaltantes_Load);
            ((ISupportInitialize)(this.tabs)).EndInit();
            this.tabs.ResumeLayout(false);
            this.pagResumen.ResumeLayout(false);
            this.pagResumen.PerformLayout();
            ((ISupportInitialize)(this.gridResumen)).EndInit();
            ((ISupportInitialize)(this.viewResumen)).EndInit();
            this.pagDetalle.ResumeLayout(false);
            this.pagDetalle.PerformLayout();
            ((ISupportInitialize)(this.gridDetalle)).EndInit();
            ((ISupportInitialize)(this.viewDetalle)).EndInit();
            this.flpMarcar.ResumeLayout(false);
            this.flpMarcar.PerformLayout();
            this.tlpCeldaEstatus.ResumeLayout(false);
            this.tlpCeldaEstatus.PerformLayout();
            ((ISupportInitialize)(this.lkpEstatus.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
