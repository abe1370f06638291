using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Text;
using IxriZo.Cajas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Reportes;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Bitácora de impresión. Sirve para ver cuántas veces sacó una misma cosa, sobre
    /// todo la gente que se mueve desde vista previa: que aprieta vista previa, ve que
    /// salió, y vuelve a apretar imprimir a la impresora.
    ///
    /// Dos pestañas: «Reimpresos» (lo que salió más de una vez, para revisar) y
    /// «Impresión por impresión» (el detalle de todo lo que salió, con quién, con
    /// cuántas hojas y en qué caja).
    /// </summary>
    public sealed class FrmReporteBitacoraImpresion : DevExpress.XtraEditors.XtraForm
    {
        // Estados de cada pestaña, para que un fallo se distinga de «sin registros»:
        // mostrar «Sin resultados» después de un error de red invitaría a creer que no
        // pasó nada.
        private enum EstadoConsulta { SinConsultar, Consultado, Fallo }

        private const string Titulo = "Bitácora de impresión";
        private const string TextoInicial = "Elija el periodo y presione Consultar.";
        private const string TextoSinReimpresos = "Ningún documento se imprimió más de una vez en el periodo elegido.";
        private const string TextoSinImpresiones = "No se imprimió ningún documento en el periodo y con los filtros elegidos.";
        private const string TextoFallo = "No se pudo consultar. Vuelva a presionar Consultar.";

        private FiltroMovimientosBar _filtros;
        private EstadoConsulta _estadoReimpresos;
        private EstadoConsulta _estadoDetalle;
        private bool _consultando;

        private System.ComponentModel.IContainer components;
        private XtraTabControl tabs;
        private XtraTabPage pagReimpresos;
        private GridControl gridReimpresos;
        private GridView viewReimpresos;
        private XtraTabPage pagDetalle;
        private GridControl gridDetalle;
        private GridView viewDetalle;
        private LabelControl lblPie;

        public FrmReporteBitacoraImpresion()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            _filtros = FiltroMovimientosBar.Montar(this);
            // Docking follows z-order, so bringing the tabs to the front lets them fill only the
            // space left by the filter bar.
            tabs.BringToFront();

            _filtros.MostrarFiltros(true, false, true, true, false);

            _filtros.Consultar += Consultar;
            _filtros.Limpiado += Filtros_Limpiado;

            Pie(TextoInicial);
        }

        private void FrmReporteBitacoraImpresion_Load(object sender, EventArgs e)
        {
            // Sonda por presencia: si la bitácora todavía no existe, el reporte no se
            // abre. Aviso de lo que NO se recupera: que la bitácora solo registra desde
            // que la tabla existe.
            ResultadoSonda sonda = BitacoraImpresionService.SondearEsquema();
            if (!sonda.Disponible)
            {
                SondaEsquema.Avisar(this, sonda, "FrmReporteBitacoraImpresion.Esquema",
                    "Esta base todavía no tiene la bitácora de impresión.\n\n" +
                    "Ejecute Administración → Verificar / reparar tablas y vuelva a " +
                    "intentarlo.\n\n" +
                    "Aviso: la bitácora solo registra a partir de que la tabla existe. " +
                    "Lo que se imprimió antes no se puede recuperar.",
                    "Módulo no disponible", MessageBoxIcon.Information);
                // Close is posted to the message queue so it runs after the Load handler has
                // returned, not in the middle of it.
                BeginInvoke(new Action(Close));
                return;
            }

            try { _filtros.Cargar(); }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReporteBitacoraImpresion.Load",
                    "No se pudieron cargar las tiendas, las cajas y los cajeros del filtro.", ex);
            }
        }

        private void Filtros_Limpiado()
        {
            gridReimpresos.DataSource = null;
            gridDetalle.DataSource = null;
            // Going back to SinConsultar makes the empty grids show the initial prompt instead of
            // "no results".
            _estadoReimpresos = EstadoConsulta.SinConsultar;
            _estadoDetalle = EstadoConsulta.SinConsultar;
            Pie(TextoInicial);
        }

        private void viewReimpresos_CustomDrawEmptyForeground(object sender, CustomDrawEventArgs e)
        {
            DibujarVacio(e, _estadoReimpresos, TextoSinReimpresos);
        }

        private void viewDetalle_CustomDrawEmptyForeground(object sender, CustomDrawEventArgs e)
        {
            DibujarVacio(e, _estadoDetalle, TextoSinImpresiones);
        }

        /// <summary>Con la lista vacía dice por qué: aún sin consultar, la consulta
        /// falló, o el mensaje de «ninguna fila» propio de cada pestaña.</summary>
        private static void DibujarVacio(CustomDrawEventArgs e, EstadoConsulta estado,
                                         string mensajeSinDatos)
        {
            string texto;
            switch (estado)
            {
                case EstadoConsulta.Consultado: texto = mensajeSinDatos; break;
                case EstadoConsulta.Fallo:      texto = TextoFallo; break;
                default:                        texto = TextoInicial; break;
            }
            e.Appearance.DrawString(e.Cache, texto, e.Bounds);
        }

        // =====================================================================
        //  Consultar
        // =====================================================================

        private async void Consultar()
        {
            // El await entrega el control y un doble clic puede colar una segunda llamada.
            if (_consultando) return;

            // FechaDesde and FechaHasta are read only after both editors hold a DateTime.
            if (_filtros.Desde.EditValue is not DateTime || _filtros.Hasta.EditValue is not DateTime)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this,
                    "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Se fijan antes del await para que un cambio posterior no cambie esta
            // consulta a la mitad.
            DateTime desde = _filtros.FechaDesde;
            DateTime hasta = _filtros.FechaHasta;
            string filtro = _filtros.ConstruirWhere(Columnas());
            string nombreDocumento = ExpresionNombreDocumento();

            _consultando = true;
            PonerOcupado(true);
            Pie("Consultando…");
            string contexto = $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}";
            try
            {
                Resultado res = await Task.Run(() => Leer(filtro, nombreDocumento, desde, hasta));
                // The form can be closed while the query runs. Touching its controls after
                // disposal would throw, so the method stops here.
                if (IsDisposed) return;

                gridReimpresos.DataSource = res.Reimpresos;
                // The state comes from whether the table is null, not from its row count. That way
                // the empty-grid painter shows the failure text instead of "no rows" when this
                // part could not be read.
                _estadoReimpresos = res.Reimpresos != null ? EstadoConsulta.Consultado : EstadoConsulta.Fallo;
                if (res.Reimpresos != null)
                {
                    EncabezarReimpresos();
                    GridViewHelper.AplicarTodasMejoras(viewReimpresos);
                }

                gridDetalle.DataSource = res.Detalle;
                _estadoDetalle = res.Detalle != null ? EstadoConsulta.Consultado : EstadoConsulta.Fallo;
                if (res.Detalle != null)
                {
                    EncabezarDetalle();
                    GridViewHelper.AplicarTodasMejoras(viewDetalle);
                }

                // The order matters: both failing is checked first, so a single failure message
                // never claims that the other tab was queried.
                if (res.ErrorReimpresos != null && res.ErrorDetalle != null)
                {
                    // Las dos fallaron: el síntoma es el mismo y un solo folio alcanza al
                    // mensaje; el detalle de cada pedazo queda registrado por separado.
                    string folio = ErroresUi.Mostrar(this, "FrmReporteBitacoraImpresion.Consultar",
                                                     "No se pudo consultar la bitácora de impresión.",
                                                     res.ErrorReimpresos, contexto);
                    // The detail error is logged with the same folio as the message shown, so both
                    // entries can be matched.
                    ErroresUi.Registrar("FrmReporteBitacoraImpresion.Detalle", res.ErrorDetalle,
                                        contexto + ", folio " + folio);
                    Pie("No se pudo consultar (folio " + folio + "). Revise la conexión y " +
                        "vuelva a presionar Consultar.", falla: true);
                    return;
                }
                if (res.ErrorReimpresos != null)
                {
                    // La lista no salió pero el detalle sí: se consultó.
                    string folio = ErroresUi.Mostrar(this, "FrmReporteBitacoraImpresion.Reimpresos",
                                                     "No se pudo consultar la lista de documentos reimpresos; la pestaña " +
                                                     "«Impresión por impresión» sí se consultó.",
                                                     res.ErrorReimpresos, contexto);
                    Pie("No se pudo consultar la lista de reimpresos (folio " + folio +
                        "); la pestaña «Impresión por impresión» sí es la del periodo elegido.",
                        falla: true);
                    return;
                }
                if (res.ErrorDetalle != null)
                {
                    // The reprint list is valid here, so its totals are still shown, with the
                    // detail failure appended.
                    string folio = ErroresUi.Mostrar(this, "FrmReporteBitacoraImpresion.Detalle",
                                                     "No se pudo consultar el detalle impresión por impresión; la lista de reimpresos " +
                                                     "sí se consultó.",
                                                     res.ErrorDetalle, contexto);
                    // Sin el detalle no se sabe cuántas impresiones hubo: se pasa null para
                    // que el pie no diga que no se imprimió nada, y se agrega el motivo.
                    MostrarTotales(res.Reimpresos, impresiones: null,
                        falla: "   ·   No se pudo consultar la pestaña «Impresión por impresión» " +
                               "(folio " + folio + ").");
                    return;
                }
                // Both parts were read at this point, so Detalle is not null and its row count is
                // the number of printings.
                MostrarTotales(res.Reimpresos, res.Detalle.Rows.Count);
            }
            catch (Exception ex)
            {
                // The same applies when the failure arrives after the form has closed.
                if (IsDisposed) return;

                // Las dos quedan como no disponible (no como «Sin resultados») y sin
                // totales: un fallo a la mitad pintaría cifras que las tablas no
                // sostienen.
                gridReimpresos.DataSource = null;
                gridDetalle.DataSource = null;
                _estadoReimpresos = EstadoConsulta.Fallo;
                _estadoDetalle = EstadoConsulta.Fallo;
                string folio = ErroresUi.Mostrar(this, "FrmReporteBitacoraImpresion.Consultar",
                                                 "No se pudo consultar la bitácora de impresión.",
                                                 ex, contexto);
                Pie("No se pudo consultar (folio " + folio + "). Revise la conexión y vuelva a " +
                    "presionar Consultar.", falla: true);
            }
            finally
            {
                // This runs on every early return above as well, so the buttons and the flag are
                // always restored.
                _consultando = false;
                if (!IsDisposed) PonerOcupado(false);
            }
        }

        /// <summary>Columnas que este reporte filtra. La bitácora no guarda ni el producto
        /// ni el concepto de caja, por eso «Producto» y «Concepto» se quedan fuera.</summary>
        private static FiltroMovimientosColumnas Columnas() => new()
        {
            ColFecha   = "b.Fecha",
            ColTienda  = "b.IdTienda",
            ColCaja    = "b.IdCaja",
            ColCajero  = "b.IdUsuario"
        };

        /// <summary>CASE que traduce el identificador de DocumentosImpresion al nombre de
        /// pantalla. Los identificadores salen de la lista de documentos y no de la
        /// entrada del usuario.</summary>
        private static string ExpresionNombreDocumento()
        {
            var sb = new StringBuilder("CASE b.IdDocumento");
            foreach (DocumentoImpreso doc in DocumentosImpresion.Todos)
            {
                // Ids and names are embedded as literals with single quotes doubled. Names use N''
                // so accented text keeps its characters. Any id that is not in the list falls to
                // the ELSE branch and shows as the raw id.
                sb.Append($" WHEN '{Escapar(doc.Id)}' THEN N'{Escapar(doc.Nombre)}'");
            }
            sb.Append(" ELSE b.IdDocumento END");
            return sb.ToString();
        }

        private static string Escapar(string s) => (s ?? string.Empty).Replace("'", "''");

        // =====================================================================
        //  Lectura
        // =====================================================================

        /// <summary>
        /// Las dos consultas van por separado contra una misma conexión y cada una
        /// devuelve su DataTable, o su error si no se pudo leer.
        /// </summary>
        private static Resultado Leer(string filtro, string nombreDocumento,
                                      DateTime desde, DateTime hasta)
        {
            using var cnn = SqlConnectionFactory.OpenNew();

            DataTable reimpresos = null;
            DataTable detalle = null;
            Exception errorReimpresos = null;
            Exception errorDetalle = null;

            // Each query has its own try, so a failure in the reprint list does not prevent
            // reading the detail. Both run one after the other on the same open connection.
            try { reimpresos = LeerReimpresos(cnn, filtro, nombreDocumento, desde, hasta); }
            catch (Exception ex) { errorReimpresos = ex; }

            try { detalle = LeerDetalle(cnn, filtro, nombreDocumento, desde, hasta); }
            catch (Exception ex) { errorDetalle = ex; }

            return new Resultado(reimpresos, errorReimpresos, detalle, errorDetalle);
        }

        /// <summary>Lo que salió más de una vez: el documento, el folio, las veces y
        /// cuántas de ésas fueron en pantalla. Las filas se agrupan por
        /// (IdDocumento, Folio), que es lo que define «mismo documento».</summary>
        private static DataTable LeerReimpresos(SqlConnection cnn, string filtro,
                                                string nombreDocumento, DateTime desde, DateTime hasta)
        {
            // The filter text is appended right after "b.Folio IS NOT NULL", so it has to carry
            // its own leading connector. Rows with no folio are left out because without a folio
            // they cannot be grouped as "the same document". Grouping uses IdDocumento rather than
            // the display name, so two ids that share a name stay separate.
            string sql = $@"
SELECT {nombreDocumento}                                     AS Documento,
       b.Folio                                                          AS Folio,
       COUNT(*)                                                         AS Veces,
       SUM(CASE WHEN b.EsPrevia = 1 THEN 1 ELSE 0 END)                  AS EnPantalla,
       SUM(b.Copias)                                                    AS Hojas,
       COUNT(DISTINCT b.IdUsuario)                                      AS UsuariosDistintos,
       COUNT(DISTINCT b.IdCaja)                                         AS CajasDistintas,
       MIN(b.Fecha)                                                     AS PrimeraVez,
       MAX(b.Fecha)                                                     AS UltimaVez
FROM dbo.BitacoraImpresion b
WHERE b.Folio IS NOT NULL{filtro}
GROUP BY b.IdDocumento, b.Folio
HAVING COUNT(*) > 1
ORDER BY COUNT(*) DESC, MAX(b.Fecha) DESC";

            using var cmd = new SqlCommand(sql, cnn);
            Parametros(cmd, desde, hasta);
            return ConsultaSqlDiag.Llenar(cmd, origen: "FrmReporteBitacoraImpresion.Reimpresos");
        }

        /// <summary>Todas las impresiones o vistas previas, una fila cada una, sin
        /// agrupar: es el detalle que vale para contar los «ya lo saqué».</summary>
        private static DataTable LeerDetalle(SqlConnection cnn, string filtro,
                                             string nombreDocumento, DateTime desde, DateTime hasta)
        {
            // La caja sale con su nombre, no con su número: el nombre lo da
            // CatalogoCajas y se cruza en C# (PonerNombreCaja).
            string sql = $@"
SELECT b.Fecha                                                          AS Fecha,
       {nombreDocumento}                                     AS Documento,
       ISNULL(b.Folio, N'(sin folio)')                                  AS Folio,
       b.NumeroCopia                                                    AS NumeroCopia,
       CASE WHEN b.Folio IS NULL      THEN N'No se puede saber'
            WHEN b.NumeroCopia > 1    THEN N'REIMPRESIÓN'
            ELSE N'Original' END                                        AS Emision,
       CASE WHEN b.EsPrevia = 1 THEN N'Vista previa' ELSE N'Impresora' END AS Salida,
       b.Copias                                                         AS Hojas,
       ISNULL(u.Nombre,  N'')                                           AS Usuario,
       ISNULL(t.Nombre,  N'')                                           AS Tienda,
       b.IdCaja                                                         AS IdCaja,
       ISNULL(b.Impresora, N'')                                         AS Impresora
FROM dbo.BitacoraImpresion b
LEFT JOIN dbo.Usuarios u ON u.IdUsuario = b.IdUsuario
LEFT JOIN dbo.Tiendas  t ON t.IdTienda  = b.IdTienda
WHERE 1 = 1{filtro}
ORDER BY b.Fecha DESC, b.IdBitacoraImpresion DESC";

            using var cmd = new SqlCommand(sql, cnn);
            Parametros(cmd, desde, hasta);
            DataTable dt = ConsultaSqlDiag.Llenar(cmd, origen: "FrmReporteBitacoraImpresion.Detalle");
            PonerNombreCaja(cnn, dt);
            return dt;
        }

        /// <summary>Cruza IdCaja con el nombre del catálogo de cajas y deja la columna
        /// «Caja» en el lugar donde estaba IdCaja.</summary>
        private static void PonerNombreCaja(SqlConnection cnn, DataTable dt)
        {
            var nombrePorCaja = new Dictionary<int, string>();
            // A later entry with the same IdCaja overwrites the earlier one instead of throwing.
            foreach (CajaDelCatalogo c in CatalogoCajas.Listar(cnn, null, false, out _))
            {
                nombrePorCaja[c.IdCaja] = c.Nombre;
            }

            // The new column takes IdCaja's ordinal before IdCaja is removed, so "Caja" lands in
            // the same position in the grid.
            DataColumn col = dt.Columns.Add("Caja", typeof(string));
            col.SetOrdinal(dt.Columns["IdCaja"].Ordinal);
            foreach (DataRow row in dt.Rows)
            {
                // A DBNull till gives an empty cell. A till missing from the catalog shows as
                // "Caja id 7" for id 7, so the row still identifies it.
                row["Caja"] = row["IdCaja"] is int idCaja
                    ? (nombrePorCaja.TryGetValue(idCaja, out string nombre) ? nombre : $"Caja id {idCaja}")
                    : string.Empty;
            }
            dt.Columns.Remove("IdCaja");
        }

        private static void Parametros(SqlCommand cmd, DateTime desde, DateTime hasta)
        {
            // The dates travel as parameters; the filter text built above refers to @desde and
            // @hasta.
            cmd.Parameters.AddWithValue("@desde", desde);
            cmd.Parameters.AddWithValue("@hasta", hasta);
        }

        // =====================================================================
        //  Columnas
        // =====================================================================

        private void EncabezarReimpresos()
        {
            Encabezar(viewReimpresos, "Documento",         "Documento",              220);
            Encabezar(viewReimpresos, "Folio",             "Folio",                  150);
            Encabezar(viewReimpresos, "Veces",             "Veces que salió",        120);
            Encabezar(viewReimpresos, "EnPantalla",        "De ésas, en pantalla",   140);
            Encabezar(viewReimpresos, "Hojas",             "Hojas",                   90);
            Encabezar(viewReimpresos, "UsuariosDistintos", "Usuarios distintos",     130);
            Encabezar(viewReimpresos, "CajasDistintas",    "Cajas distintas",        120);
            Encabezar(viewReimpresos, "PrimeraVez",        "Primera vez",            150);
            Encabezar(viewReimpresos, "UltimaVez",         "Última vez",             150);
        }

        private void EncabezarDetalle()
        {
            Encabezar(viewDetalle, "Fecha",       "Fecha y hora",      150);
            Encabezar(viewDetalle, "Documento",   "Documento",         200);
            Encabezar(viewDetalle, "Folio",       "Folio",             150);
            Encabezar(viewDetalle, "NumeroCopia", "Copia n.º",          90);
            Encabezar(viewDetalle, "Emision",     "¿Es reimpresión?",  130);
            Encabezar(viewDetalle, "Salida",      "Salió por",         110);
            Encabezar(viewDetalle, "Hojas",       "Hojas",              80);
            Encabezar(viewDetalle, "Usuario",     "Lo imprimió",       170);
            Encabezar(viewDetalle, "Tienda",      "Tienda",            140);
            Encabezar(viewDetalle, "Caja",        "Caja",              120);
            Encabezar(viewDetalle, "Impresora",   "Impresora",         220);
        }

        private static void Encabezar(GridView view, string campo, string caption, int ancho)
        {
            GridColumn col = view.Columns[campo];
            // A column the query did not return is skipped instead of throwing.
            if (col == null) return;
            col.Caption = caption;
            col.Width = ancho;
        }

        // =====================================================================
        //  TOTALES
        // =====================================================================

        /// <summary>Totales del periodo: de cuántos documentos hubo al menos una
        /// reimpresión, cuántas emisiones hubo de más y cuántas de éstas fueron
        /// solo vista previa.
        /// <paramref name="impresiones"/> es null cuando no se pudo consultar el
        /// detalle: los totales no existen y se avisa con <paramref name="falla"/> en vez
        /// de afirmar que no se imprimió nada.</summary>
        private void MostrarTotales(DataTable dt, int? impresiones, string falla = null)
        {
            // In C#, a null int? compared with 0 is false, so a failed detail query (null) skips
            // this early exit. The reprint totals are still shown, followed by the failure note.
            // Only a detail query that succeeded with zero rows ends here.
            if (impresiones == 0)
            {
                Pie(TextoSinImpresiones);
                return;
            }

            // The reprint query returns one row per (IdDocumento, Folio), so this row count is the
            // number of distinct documents that came out more than once.
            int documentos = dt.Rows.Count;
            long reemisiones = 0, enPantalla = 0;
            foreach (DataRow row in dt.Rows)
            {
                long veces = row["Veces"] == DBNull.Value ? 0 : Convert.ToInt64(row["Veces"]);
                // Each row is one document printed Veces times, so only the ones beyond the first
                // count as extra. Three printings of one folio add 2, and two printings add 1. The
                // HAVING clause already keeps Veces above 1; a null Veces adds nothing.
                reemisiones += veces > 1 ? veces - 1 : 0;
                enPantalla  += row["EnPantalla"] == DBNull.Value ? 0 : Convert.ToInt64(row["EnPantalla"]);
            }

            // Los datos van separados por «·» y el renglón lo parte el ajuste de línea
            // del pie.
            string texto = documentos == 0
                ? TextoSinReimpresos
                : $"{documentos:N0} documento(s) salieron más de una vez" +
                  $"   ·   {reemisiones:N0} emisión(es) por encima del original" +
                  $"   ·   {enPantalla:N0} de ellas fueron solo vista previa " +
                  "(desde la previa se puede imprimir sin que el sistema lo vea).";
            Pie(texto + (falla ?? string.Empty), falla != null);
        }

        // =====================================================================
        //  IU
        // =====================================================================

        private void PonerOcupado(bool ocupado)
        {
            // Both buttons are off while querying, so clearing cannot empty the grids while
            // results are still arriving.
            _filtros.BtnConsultar.Enabled = !ocupado;
            _filtros.BtnLimpiar.Enabled = !ocupado;
            UseWaitCursor = ocupado;
        }

        private void Pie(string texto, bool falla = false)
        {
            lblPie.Text = texto;
            lblPie.Appearance.ForeColor = ColorSemantico.Neutro;
            // The semantic color is applied only when the text reports a failure; otherwise the
            // label keeps its default color.
            lblPie.Appearance.Options.UseForeColor = falla;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            tabs = new XtraTabControl();
            pagReimpresos = new XtraTabPage();
            gridReimpresos = new GridControl();
            viewReimpresos = new GridView();
            pagDetalle = new XtraTabPage();
            gridDetalle = new GridControl();
            viewDetalle = new GridView();
            lblPie = new LabelControl();
            ((System.ComponentModel.ISupportInitialize)tabs).BeginInit();
            tabs.SuspendLayout();
            pagReimpresos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridReimpresos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewReimpresos).BeginInit();
            pagDetalle.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridDetalle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewDetalle).BeginInit();
            SuspendLayout();
            //
            // tabs
            //
            tabs.Dock = DockStyle.Fill;
            tabs.Name = "tabs";
            tabs.SelectedTabPage = pagReimpresos;
            tabs.Size = new Size(1180, 600);
            tabs.TabIndex = 0;
            tabs.TabPages.AddRange(new XtraTabPage[] { pagReimpresos, pagDetalle });
            //
            // pagReimpresos
            //
            pagReimpresos.Controls.Add(gridReimpresos);
            pagReimpresos.Name = "pagReimpresos";
            pagReimpresos.Size = new Size(1178, 575);
            pagReimpresos.Text = "Reimpresos";
            //
            // gridReimpresos
            //
            gridReimpresos.Dock = DockStyle.Fill;
            gridReimpresos.MainView = viewReimpresos;
            gridReimpresos.Name = "gridReimpresos";
            gridReimpresos.TabIndex = 0;
            gridReimpresos.ViewCollection.AddRange(new BaseView[] { viewReimpresos });
            //
            // viewReimpresos
            //
            viewReimpresos.GridControl = gridReimpresos;
            viewReimpresos.Name = "viewReimpresos";
            viewReimpresos.OptionsBehavior.Editable = false;
            viewReimpresos.OptionsView.ColumnAutoWidth = false;
            viewReimpresos.OptionsView.ShowFooter = true;
            viewReimpresos.CustomDrawEmptyForeground += viewReimpresos_CustomDrawEmptyForeground;
            //
            // pagDetalle
            //
            pagDetalle.Controls.Add(gridDetalle);
            pagDetalle.Name = "pagDetalle";
            pagDetalle.Size = new Size(1178, 575);
            pagDetalle.Text = "Impresión por impresión";
            //
            // gridDetalle
            //
            gridDetalle.Dock = DockStyle.Fill;
            gridDetalle.MainView = viewDetalle;
            gridDetalle.Name = "gridDetalle";
            gridDetalle.TabIndex = 0;
            gridDetalle.ViewCollection.AddRange(new BaseView[] { viewDetalle });
            //
            // viewDetalle
            //
            viewDetalle.GridControl = gridDetalle;
            viewDetalle.Name = "viewDetalle";
            viewDetalle.OptionsBehavior.Editable = false;
            viewDetalle.OptionsView.ColumnAutoWidth = false;
            viewDetalle.OptionsView.ShowFooter = true;
            viewDetalle.CustomDrawEmptyForeground += viewDetalle_CustomDrawEmptyForeground;
            //
            // lblPie
            //
            lblPie.Appearance.Options.UseTextOptions = true;
            lblPie.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblPie.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblPie.Dock = DockStyle.Bottom;
            lblPie.Name = "lblPie";
            lblPie.Padding = new Padding(12, 8, 12, 8);
            lblPie.TabIndex = 1;
            lblPie.Text = TextoInicial;
            //
            // FrmReporteBitacoraImpresion
            //
            ClientSize = new Size(1180, 640);
            Controls.Add(tabs);
            Controls.Add(lblPie);
            Name = "FrmReporteBitacoraImpresion";
            StartPosition = FormStartPosition.CenterParent;
            Text = Titulo;
            WindowState = FormWindowState.Maximized;
            Load += FrmReporteBitacoraImpresion_Load;
            ((System.ComponentModel.ISupportInitialize)tabs).EndInit();
            tabs.ResumeLayout(false);
            tabs.PerformLayout();
            pagReimpresos.ResumeLayout(false);
            pagReimpresos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)gridReimpresos).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewReimpresos).EndInit();
            pagDetalle.ResumeLayout(false);
            pagDetalle.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)gridDetalle).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewDetalle).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>Lo que devuelve el trabajo de fondo: la lista de reimpresos y la
        /// bitácora completa. Cada parte puede fallar sola: su tabla queda en null y
        /// su error viaja aparte.</summary>
        private sealed record Resultado(
            DataTable Reimpresos, Exception ErrorReimpresos,
            DataTable Detalle, Exception ErrorDetalle);
    }
}
