/*
 * Rebuilds stock levels as of a chosen past day: it takes each current Existencias row and
 * subtracts the net change recorded in movimientos_inventario from the next day onward. On load it
 * checks the database once for optional columns and tables, then fills the store and warehouse
 * lookups, and reloads the warehouses whenever the store changes. Consultar copies the filters,
 * builds per-warehouse or per-article SQL from that schema, and runs it on a worker thread. It
 * then fills the grid with money formats, footer sums and a status line that summarizes history
 * coverage. The _consultando flag and the IsDisposed checks guard the async path, and
 * _fechaConsultada, set only after a successful query, gates export.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Inventario a una FECHA PASADA, por almacén: existencia, mínimo, máximo y valores a la
    /// fecha elegida. La existencia se reconstruye como la existencia actual menos la suma
    /// (existencia nueva − anterior) de los movimientos posteriores.
    /// <para>
    /// La fecha elegida se toma como el fin de ese día.
    /// </para>
    /// </summary>
    public class FrmInventarioAFecha : XtraForm
    {
        /// <summary>
        /// Caption the query button returns to when PonerOcupado(false) ends the busy state.
        /// </summary>
        private const string TextoConsultar = "Consultar";

        /// <summary>
        /// Fixed at construction: true selects SqlResumido (one row per article), false selects
        /// SqlDetallado (one row per article and warehouse). The public constructor always passes
        /// false, so the per-article mode is reached only through the protected constructor.
        /// </summary>
        private readonly bool _resumir;

        public FrmInventarioAFecha() : this(false) { }

        protected FrmInventarioAFecha(bool resumirPorArticulo)
        {
            _resumir = resumirPorArticulo;
            // InitializeComponent must run first, because ConfigurarUi writes to dtFecha, which is
            // created there.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // "A la fecha": se toma la de hoy.
            dtFecha.EditValue = IxriZo.Configuracion.HorarioSistema.Ahora().Date;
            // The date defaults to today's date part, so pressing Consultar straight away rebuilds
            // nothing: with no later movements, each row equals today's stock.
            IxriZo.Helpers.UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        private void FrmInventarioAFecha_Load(object sender, EventArgs e)
        {
            try
            {
                // The schema goes first because CargarAlmacenes reads _esquema.TieneAlmTienda, and
                // the stores go before the warehouses because the warehouse list depends on the
                // store chosen. ??= keeps a schema that is already known.
                _esquema ??= LeerEsquema();
                CargarTiendas();
                CargarAlmacenes();
            }
            catch (Exception ex) { IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmInventarioAFecha.Load", "No se pudieron cargar las tiendas y los almacenes del filtro.", ex); }
        }

        /// <summary>
        /// Columnas y tablas opcionales (categoría, familia, unidad, tienda del almacén y
        /// fecha del último movimiento). Se descubren una vez y se guardan.
        /// </summary>
        private Esquema _esquema;

        /// <summary>
        /// Opens and disposes its own connection. Each flag is true only when the column exists
        /// and, for the lookup ones, its table exists too. TieneUnidadTxt needs only the
        /// Articulos.Unidad column.
        /// </summary>
        private static Esquema LeerEsquema()
        {
            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            return new Esquema(
                TieneCat: ReporteFiltros.ColExiste(cn, "Articulos", "IdCategoria") && ReporteFiltros.TablaExiste(cn, "Categorias"),
                TieneFam: ReporteFiltros.ColExiste(cn, "Articulos", "IdFamilia") && ReporteFiltros.TablaExiste(cn, "Familias"),
                TieneIdUnidad: ReporteFiltros.ColExiste(cn, "Articulos", "IdUnidad") && ReporteFiltros.TablaExiste(cn, "Unidades"),
                TieneUnidadTxt: ReporteFiltros.ColExiste(cn, "Articulos", "Unidad"),
                TieneAlmTienda: ReporteFiltros.ColExiste(cn, "Almacenes", "IdTienda"),
                TieneUltMov: ReporteFiltros.ColExiste(cn, "Existencias", "FechaUltimoMovimiento"));
        }

        /// <summary>
        /// The franchise guard prunes the DataTable in place by its "Id" column before binding, so
        /// the lookup lists only the rows left after the prune.
        /// </summary>
        private void CargarTiendas()
        {
            var dt = LeerCatalogo("SELECT IdTienda AS Id, Nombre FROM dbo.Tiendas ORDER BY Nombre");
            IxriZo.Franquicias.FranquiciaReportGuard.FiltrarCatalogoTiendas(dt, "Id");
            Enlazar(lkpTienda, dt, "(Todas)");
        }

        private void CargarAlmacenes()
        {
            var idTienda = Val(lkpTienda.EditValue);
            // All warehouses are listed when no store is chosen, when Almacenes has no IdTienda
            // column, or when the schema is still null. Val yields int?, so the interpolated value
            // is always an integer literal.
            var sql = idTienda is null || _esquema?.TieneAlmTienda != true
                ? "SELECT IdAlmacen AS Id, Nombre FROM dbo.Almacenes ORDER BY Nombre"
                : $"SELECT IdAlmacen AS Id, Nombre FROM dbo.Almacenes WHERE IdTienda = {idTienda} ORDER BY Nombre";
            var dt = LeerCatalogo(sql);
            IxriZo.Franquicias.FranquiciaReportGuard.FiltrarCatalogoAlmacenes(dt, "Id");
            Enlazar(lkpAlmacen, dt, "(Todos)");
        }

        /// <summary>
        /// One short-lived connection per catalog; the returned table is owned by the lookup it is
        /// bound to.
        /// </summary>
        private static DataTable LeerCatalogo(string sql)
        {
            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var da = new SqlDataAdapter(sql, cn);
            var dt = new DataTable();
            da.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Binds Id as the value and Nombre as the text, then clears the selection, so a freshly
        /// loaded list always starts on its "all" text.
        /// </summary>
        private static void Enlazar(LookUpEdit lkp, DataTable dt, string nullText)
        {
            lkp.Properties.DataSource = dt;
            lkp.Properties.DisplayMember = "Nombre";
            lkp.Properties.ValueMember = "Id";
            lkp.Properties.NullText = nullText;
            lkp.EditValue = null;
        }

        /// <summary>
        /// Reloading the warehouses also clears the current warehouse choice through Enlazar, so a
        /// warehouse from another store cannot stay selected. Failures are shown to the user, not
        /// rethrown.
        /// </summary>
        private void lkpTienda_EditValueChanged(object sender, EventArgs e)
        {
            try { CargarAlmacenes(); }
            catch (Exception ex) { IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmInventarioAFecha.Almacenes", "No se pudieron cargar los almacenes de la tienda elegida.", ex); }
        }

        private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

        /// <summary>
        /// Evita lanzar otra consulta mientras una sigue en curso.
        /// </summary>
        private bool _consultando;
        /// <summary>
        /// Date of the last successful Pintar; null after a failed query. Exportar reads it for the
        /// file name and the PDF title.
        /// </summary>
        private DateTime? _fechaConsultada;

        /// <summary>
        /// async void event path. It returns at once while another query runs or when no date is
        /// chosen. The filters are read on the UI thread before any await, so the worker thread
        /// only sees the Filtros snapshot, never the controls.
        /// </summary>
        private async void Consultar()
        {
            if (_consultando) return;

            if (dtFecha.EditValue is not DateTime fecha)
            {
                XtraMessageBox.Show(this, "Elija la fecha de la existencia y vuelva a presionar Consultar.",
                    this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // fecha.Date drops the time part. The SQL treats movements from @FechaFin + 1 day as
            // later, so the whole chosen day counts as "before". For example, choosing the 10th
            // subtracts only movements from the 11th at 00:00 onward.
            var f = new Filtros(
                Fecha: fecha.Date,
                IdTienda: Val(lkpTienda.EditValue),
                IdAlmacen: Val(lkpAlmacen.EditValue),
                SoloConExistencia: chkSoloExist.Checked,
                QuitarCostos: !IxriZo.Inventario.CostosVisibles.Permitido());

            // The busy state is set before the first await, so a second click during the query is
            // ignored by the _consultando check.
            _consultando = true;
            PonerOcupado(true);
            Estado("Consultando…");
            try
            {
                // If Load could not read the schema, it is read here in the background and kept
                // for later queries.
                var esquema = _esquema ?? await Task.Run(() => LeerEsquema());
                // The form may be closed while awaiting; touching its controls after that would
                // fail, so each await is followed by this check.
                if (IsDisposed) return;
                _esquema = esquema;
                var sql = _resumir ? SqlResumido(esquema) : SqlDetallado(esquema);
                var dt = await Task.Run(() => Leer(sql, f));
                if (IsDisposed) return;
                Pintar(dt, f.Fecha);
            }
            catch (Exception ex)
            {
                // On error the grid is emptied and _fechaConsultada cleared, so export refuses
                // instead of writing rows that don't match the filters shown.
                if (IsDisposed) return;
                grid.DataSource = null;
                _fechaConsultada = null;
                var folio = IxriZo.Diagnostico.ErroresUi.Mostrar(
                    this, "FrmInventarioAFecha.Consultar",
                    "No se pudo consultar el inventario a la fecha.", ex,
                    $"fecha {f.Fecha:yyyy-MM-dd}, tienda {f.IdTienda?.ToString() ?? "todas"}, almacén {f.IdAlmacen?.ToString() ?? "todos"}, " + (_resumir ? "por artículo" : "por almacén"));
                // The folio returned by ErroresUi.Mostrar goes into the status line so the user
                // can quote it.
                Estado($"No se pudo consultar (folio {folio}). Revise la conexión y vuelva a presionar Consultar.", IxriZo.Helpers.ColorSemantico.Neutro);
            }
            finally
            {
                // Runs on every exit, early returns included, so a later Consultar is never
                // blocked; the buttons are only restored when the form is still alive.
                _consultando = false;
                if (!IsDisposed) PonerOcupado(false);
            }
        }

        /// <summary>
        /// Los costos se quitan AL LEER, no al mostrar, cuando el usuario no tiene permiso
        /// para verlos.
        /// </summary>
        private static DataTable Leer(string sql, Filtros f)
        {
            // Timeout of 120 seconds, because the CTEs group the whole movement table.
            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 120 };
            cmd.Parameters.AddWithValue("@FechaFin", f.Fecha);
            // Null filters are sent as DBNull, so the "@X IS NULL OR …" tests in the SQL match
            // every store or warehouse.
            cmd.Parameters.AddWithValue("@IdTienda", (object)f.IdTienda ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdAlmacen", (object)f.IdAlmacen ?? DBNull.Value);
            // Sent as 1 or 0 to match the "@SoloConExistencia = 0" test in both queries.
            cmd.Parameters.AddWithValue("@SoloConExistencia", f.SoloConExistencia ? 1 : 0);
            var dt = ConsultaSqlDiag.Llenar(cmd, nameof(FrmInventarioAFecha));
            // Columns are removed only if present, so both query shapes work; sale price and sale
            // value are kept.
            if (f.QuitarCostos)
                foreach (string csto in new[] { "CostoUnit", "ValorCosto" })
                    if (dt.Columns.Contains(csto)) dt.Columns.Remove(csto);
            return dt;
        }

        /// <summary>
        /// Muestra el resultado, el aviso de cobertura, los formatos y los totales. Busca
        /// cada columna POR NOMBRE (no por índice) para que valga sin importar el orden
        /// del SELECT.
        /// </summary>
        private void Pintar(DataTable dt, DateTime fecha)
        {
            // The data source is set first so that view.Columns exists before formatting. Dinero
            // and SetSum skip any column that Leer removed.
            grid.DataSource = dt;
            _fechaConsultada = fecha;
            AvisarCobertura(dt);
            Dinero("CostoUnit");
            Dinero("ValorCosto");
            Dinero("PrecioVenta");
            Dinero("ValorVenta");
            view.BestFitColumns();
            IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(view);
            AplicarTotales();
        }

        /// <summary>
        /// Money format; for example 1234.5 shows as $1,234.50. A missing column is skipped without
        /// error.
        /// </summary>
        private void Dinero(string campo)
        {
            var col = view.Columns[campo];
            if (col == null) return;
            col.DisplayFormat.FormatType = FormatType.Numeric;
            col.DisplayFormat.FormatString = "$#,##0.00";
        }

        /// <summary>
        /// Query and both export buttons are disabled together, so export cannot read a grid that
        /// is being replaced.
        /// </summary>
        private void PonerOcupado(bool ocupado)
        {
            btnConsultar.Enabled = !ocupado;
            btnConsultar.Text = ocupado ? "Consultando…" : TextoConsultar;
            btnExcel.Enabled = !ocupado;
            btnPdf.Enabled = !ocupado;
            UseWaitCursor = ocupado;
        }

        /// <summary>
        /// With no tone, the custom colors are switched off and the label falls back to its default
        /// look. With a tone, ColorSemantico.Suave supplies the background and text pair.
        /// </summary>
        private void Estado(string texto, System.Drawing.Color? tono = null)
        {
            lblEstado.Text = texto;
            if (tono is { } color)
            {
                var (fondo, letra) = IxriZo.Helpers.ColorSemantico.Suave(color);
                lblEstado.Appearance.BackColor = fondo;
                lblEstado.Appearance.ForeColor = letra;
                lblEstado.Appearance.Options.UseBackColor = true;
                lblEstado.Appearance.Options.UseForeColor = true;
                return;
            }
            lblEstado.Appearance.Options.UseBackColor = false;
            lblEstado.Appearance.Options.UseForeColor = false;
        }

        /// <summary>
        /// One flag per optional schema piece; Frag and SqlResumido use them to decide which
        /// expressions, joins and GROUP BY columns to emit.
        /// </summary>
        private sealed record Esquema(
            bool TieneCat, bool TieneFam, bool TieneIdUnidad, bool TieneUnidadTxt,
            bool TieneAlmTienda, bool TieneUltMov);

        /// <summary>
        /// Immutable snapshot of the UI filters, passed to the worker thread.
        /// </summary>
        private sealed record Filtros(
            DateTime Fecha, int? IdTienda, int? IdAlmacen, bool SoloConExistencia, bool QuitarCostos);

        /// <summary>
        /// Returns SQL fragments that keep the column names the same whatever the schema holds. A
        /// missing piece becomes '' or a NULL datetime, and its join is left out. Unit prefers the
        /// Unidades abbreviation, then its name, then the Articulos.Unidad text, then ''. Callers
        /// must alias Existencias as e, Articulos as a and Almacenes as alm.
        /// </summary>
        private static (string cat, string fam, string uni, string ult, string joins, string rest) Frag(Esquema e)
        {
            var cat = e.TieneCat ? "ISNULL(cat.Nombre,'')" : "''";
            var fam = e.TieneFam ? "ISNULL(fam.Nombre,'')" : "''";
            var uni = e.TieneIdUnidad ? "ISNULL(u.Abreviatura, u.Nombre)"
                      : e.TieneUnidadTxt ? "ISNULL(a.Unidad,'')" : "''";
            var ult = e.TieneUltMov ? "e.FechaUltimoMovimiento" : "CAST(NULL AS datetime)";
            var joins = (e.TieneCat ? "LEFT JOIN dbo.Categorias cat ON cat.IdCategoria = a.IdCategoria" + Environment.NewLine : "")
                      + (e.TieneFam ? "LEFT JOIN dbo.Familias fam ON fam.IdFamilia = a.IdFamilia" + Environment.NewLine : "")
                      + (e.TieneIdUnidad ? "LEFT JOIN dbo.Unidades u ON u.IdUnidad = a.IdUnidad" + Environment.NewLine : "");
            // Corte de franquicia: el almacén SIEMPRE; la tienda donde exista la columna.
            var rest = (e.TieneAlmTienda ? "AND (@IdTienda IS NULL OR alm.IdTienda = @IdTienda) " : "")
                     + IxriZo.Franquicias.FranquiciaReportGuard.ClausulaAlmacenIn("e.IdAlmacen");
            // rest always carries the franchise warehouse clause; the store test is added only
            // when Almacenes.IdTienda exists.
            return (cat, fam, uni, ult, joins, rest);
        }

        /// <summary>
        /// Post: suma de los deltas de los movimientos posteriores a la fecha, por artículo y
        /// almacén. Cob: primera fecha del historial, primer ancla y saldo inicial posterior.
        /// </summary>
        private static string PostCte => @"
;WITH Post AS (
  SELECT mi.id_articulo, mi.id_almacen,
         SUM(ISNULL(mi.existencia_nueva,0) - ISNULL(mi.existencia_anterior,0)) AS DeltaPost
  FROM dbo.movimientos_inventario mi
  WHERE mi.fecha >= DATEADD(DAY, 1, @FechaFin)
  GROUP BY mi.id_articulo, mi.id_almacen
),
Cob AS (
  SELECT id_articulo, id_almacen,
         MIN(fecha) AS PrimeraFecha,
         MIN(CASE WHEN tipo_movimiento IN ('I','C','P','E') THEN fecha END) AS PrimeraAncla,
         MAX(CASE WHEN tipo_movimiento = 'I' AND fecha >= DATEADD(DAY, 1, @FechaFin)
                  THEN fecha END) AS AnclaPosterior
  FROM dbo.movimientos_inventario
  GROUP BY id_articulo, id_almacen
)";

        // Orden → 3 Reconstruido · 2 Ancla posterior · 1 Sin inic. · 0 Sin hist.
        private const string ExprCobertura = @"
CASE WHEN cb.PrimeraFecha IS NULL THEN 0
     WHEN cb.AnclaPosterior IS NOT NULL THEN 2
     WHEN cb.PrimeraFecha < DATEADD(DAY, 1, @FechaFin) THEN 3
     WHEN cb.PrimeraAncla IS NOT NULL AND cb.PrimeraAncla <= cb.PrimeraFecha THEN 2
     ELSE 1 END";

        /// <summary>
        /// Turns a coverage code into its label. The codes run from weakest to strongest: 0 means
        /// no movements at all, 1 means history starts after the cut without an anchor-type
        /// movement, 2 means there is an anchor movement after the cut or history starts with an
        /// anchor after the cut, and 3 means history starts on or before the chosen day. The CASE
        /// is checked top-down, so an anchor after the cut gives 2 even when older history exists.
        /// </summary>
        private static string TextoCobertura(string expr) => @"
CASE " + expr + @" WHEN 3 THEN 'Reconstruido'
            WHEN 2 THEN 'SALDO INICIAL POSTERIOR A LA FECHA'
            WHEN 1 THEN 'SIN SALDO INICIAL'
            ELSE 'SIN HISTORIAL' END";

        // Una fila por Existencia (artículo × almacén). ExistAFecha = lo que hubo ese día;
        // ExistActual = lo que hay hoy: la contrastación de la reconstrucción.
        private static string SqlDetallado(Esquema e)
        {
            // Stock at the chosen day is current stock minus the net later change. For example,
            // Existencia 50 and later movements of +30 and −10 give DeltaPost 20, so ExistAFecha
            // is 30. With no later movements, p is NULL and the value equals current stock.
            const string R = "(ISNULL(e.Existencia,0) - ISNULL(p.DeltaPost,0))";
            var (cat, fam, uni, ult, joins, rest) = Frag(e);
            // EstadoStock compares the rebuilt figure: ≤0 is Agotado, and the minimum and maximum
            // are only checked when they are above zero. The nonzero filter works per row here.
            return $@"{PostCte}
SELECT a.Clave,
       a.Nombre                                              AS Articulo,
       ISNULL(alm.Nombre,'—')                                AS Almacen,
       {cat}                                               AS Categoria,
       {fam}                                               AS Familia,
       {uni}                                               AS Unidad,
       CAST({R} AS DECIMAL(18,3))                        AS ExistAFecha,
       CAST(ISNULL(e.Existencia,0) AS DECIMAL(18,3))         AS ExistActual,
       CAST(ISNULL(e.ExistenciaMinima,0) AS DECIMAL(18,3))   AS Minima,
       CAST(ISNULL(e.ExistenciaMaxima,0) AS DECIMAL(18,3))   AS Maxima,
       CASE WHEN {R} <= 0 THEN 'Agotado'
            WHEN ISNULL(e.ExistenciaMinima,0) > 0 AND {R} < e.ExistenciaMinima THEN 'Bajo'
            WHEN ISNULL(e.ExistenciaMaxima,0) > 0 AND {R} > e.ExistenciaMaxima THEN 'Exceso'
            ELSE 'OK' END                                     AS EstadoStock,
       CAST(ISNULL(a.Costo,0) AS DECIMAL(18,2))              AS CostoUnit,
       CAST({R} * ISNULL(a.Costo,0) AS DECIMAL(18,2))    AS ValorCosto,
       CAST(ISNULL(a.PrecioVenta,0) AS DECIMAL(18,2))        AS PrecioVenta,
       CAST({R} * ISNULL(a.PrecioVenta,0) AS DECIMAL(18,2)) AS ValorVenta,
       {ult}                                               AS UltMovimiento,
       {TextoCobertura(ExprCobertura)}                       AS Historial,
       {ExprCobertura}                                       AS _Cobertura
FROM dbo.Existencias e
JOIN dbo.Articulos a        ON a.IdArticulo = e.IdArticulo
LEFT JOIN dbo.Almacenes alm ON alm.IdAlmacen = e.IdAlmacen
{joins}
LEFT JOIN Post p ON p.id_articulo = e.IdArticulo AND p.id_almacen = e.IdAlmacen
LEFT JOIN Cob cb ON cb.id_articulo = e.IdArticulo AND cb.id_almacen = e.IdAlmacen
WHERE (@IdAlmacen IS NULL OR e.IdAlmacen = @IdAlmacen)
  {rest}
  AND (@SoloConExistencia = 0 OR {R} <> 0)
ORDER BY a.Nombre, alm.Nombre";
        }

        /// <summary>
        /// Misma reconstrucción, por ARTÍCULO: las existencias de los almacenes se juntan
        /// y se recalculan la condición y el valor sobre la suma.
        /// </summary>
        private static string SqlResumido(Esquema e)
        {
            // Summed per-warehouse rebuilt stock, reused for the status, the values and the HAVING
            // test.
            const string SUM = "SUM(d.ExistAFecha)";
            var (cat, fam, uni, ult, joins, rest) = Frag(e);

            // Every non-aggregated column in the outer SELECT must be grouped. These mirror Frag's
            // choices: both unit columns when the ISNULL(abbreviation, name) expression is used,
            // or the text column otherwise.
            var cols = new List<string> { "a.Clave", "a.Nombre", "a.Costo", "a.PrecioVenta" };
            if (e.TieneCat) cols.Add("cat.Nombre");
            if (e.TieneFam) cols.Add("fam.Nombre");
            if (e.TieneIdUnidad) { cols.Add("u.Abreviatura"); cols.Add("u.Nombre"); }
            else if (e.TieneUnidadTxt) cols.Add("a.Unidad");
            var group = string.Join(", ", cols);

            // Det rebuilds per warehouse with the same filters, then the outer query groups by
            // article. Minimum and maximum are summed across warehouses, and the latest movement
            // is taken. HAVING tests the sum, so +5 in one warehouse and −5 in another drops the
            // article.
            return $@"{PostCte}
, Det AS (
  SELECT e.IdArticulo,
         ISNULL(e.Existencia,0) AS ExistActual,
         ISNULL(e.Existencia,0) - ISNULL(p.DeltaPost,0) AS ExistAFecha,
         ISNULL(e.ExistenciaMinima,0) AS Minima,
         ISNULL(e.ExistenciaMaxima,0) AS Maxima,
         {ult} AS UltMov,
         {ExprCobertura} AS Cobertura
  FROM dbo.Existencias e
  LEFT JOIN dbo.Almacenes alm ON alm.IdAlmacen = e.IdAlmacen
  LEFT JOIN Post p ON p.id_articulo = e.IdArticulo AND p.id_almacen = e.IdAlmacen
  LEFT JOIN Cob cb ON cb.id_articulo = e.IdArticulo AND cb.id_almacen = e.IdAlmacen
  WHERE (@IdAlmacen IS NULL OR e.IdAlmacen = @IdAlmacen)
    {rest}
)
SELECT a.Clave,
       a.Nombre                                              AS Articulo,
       {cat}                                               AS Categoria,
       {fam}                                               AS Familia,
       {uni}                                               AS Unidad,
       CAST({SUM} AS DECIMAL(18,3))                           AS ExistAFecha,
       CAST(SUM(d.ExistActual) AS DECIMAL(18,3))             AS ExistActual,
       CAST(SUM(d.Minima) AS DECIMAL(18,3))                  AS Minima,
       CAST(SUM(d.Maxima) AS DECIMAL(18,3))                  AS Maxima,
       CASE WHEN {SUM} <= 0 THEN 'Agotado'
            WHEN SUM(d.Minima) > 0 AND {SUM} < SUM(d.Minima) THEN 'Bajo'
            WHEN SUM(d.Maxima) > 0 AND {SUM} > SUM(d.Maxima) THEN 'Exceso'
            ELSE 'OK' END                                     AS EstadoStock,
       CAST(ISNULL(a.Costo,0) AS DECIMAL(18,2))              AS CostoUnit,
       CAST({SUM} * ISNULL(a.Costo,0) AS DECIMAL(18,2)) AS ValorCosto,
       CAST(ISNULL(a.PrecioVenta,0) AS DECIMAL(18,2))        AS PrecioVenta,
       CAST({SUM} * ISNULL(a.PrecioVenta,0) AS DECIMAL(18,2)) AS ValorVenta,
       MAX(d.UltMov)                                         AS UltMovimiento,
       -- Un artículo resumido vale lo que su almacén MÁS DÉBIL: si uno solo no se pudo
       -- reconstruir, la suma tampoco. Por eso MIN(): basta con que uno falle.
       {TextoCobertura("MIN(d.Cobertura)")}                  AS Historial,
       MIN(d.Cobertura)                                      AS _Cobertura
FROM Det d
JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo
{joins}
GROUP BY {group}
HAVING (@SoloConExistencia = 0 OR {SUM} <> 0)
ORDER BY a.Nombre";
        }

        /// <summary>
        /// La columna técnica se oculta, no se borra.
        /// </summary>
        private void AvisarCobertura(DataTable dt)
        {
            // The coverage code is hidden, not removed, so the count below can still read it from
            // the DataTable.
            var col = view.Columns["_Cobertura"];
            if (col != null) col.Visible = false;
            // An empty result gets a neutral message and no coverage count.
            if (dt == null || dt.Rows.Count == 0)
            {
                Estado("No hay existencias que enseñar con la fecha y los filtros elegidos.");
                return;
            }
            // Without the code column only the row count is shown.
            if (!dt.Columns.Contains("_Cobertura"))
            {
                Estado($"{dt.Rows.Count} renglón(es).");
                return;
            }

            // Only codes 0, 1 and 2 are counted; code 3 and NULL count as rebuilt.
            int sin = 0, sinIni = 0, posterior = 0;
            foreach (DataRow r in dt.Rows)
                if (r["_Cobertura"] != DBNull.Value)
                    switch (Convert.ToInt32(r["_Cobertura"]))
                    {
                        case 0: sin++; break;
                        case 1: sinIni++; break;
                        case 2: posterior++; break;
                    }

            // When nothing weak is counted, every row gets the "good" tone.
            if (sin == 0 && sinIni == 0 && posterior == 0)
            {
                Estado($"{dt.Rows.Count} renglón(es), todos reconstruidos con historial anterior a esa fecha.", IxriZo.Helpers.ColorSemantico.Bueno);
                return;
            }

            // One sentence part per weak kind, joined with " · " under the alert tone.
            var partes = new List<string>();
            if (sin > 0) partes.Add($"{sin} sin ningún movimiento (se muestra la existencia de HOY, igual para cualquier fecha)");
            if (sinIni > 0) partes.Add($"{sinIni} cuyo historial empieza con una salida (sin saldo inicial: origen desconocido)");
            if (posterior > 0) partes.Add($"{posterior} con saldo inicial fechado DESPUÉS de esa fecha — si el ancla quedó mal "
                                          + "fechada, su cifra se desploma (sale en 0 o incluso NEGATIVA); revíselo en "
                                          + "Verificación de artículos → Corregir fecha del saldo inicial");
            Estado($"De {dt.Rows.Count} renglón(es), vea la columna Historial: {string.Join(" · ", partes)}.", IxriZo.Helpers.ColorSemantico.Alerta);
        }

        // ExistAFecha es la cifra del reporte: la suma es útil en ambas vistas
        // (en la resumida suma los almacenes de cada artículo).
        private void AplicarTotales()
        {
            // Footer totals for the rebuilt quantity and both values. When cost columns were
            // removed, SetSum skips them.
            view.OptionsView.ShowFooter = true;
            SetSum("ExistAFecha", "{0:N3}");
            SetSum("ValorCosto", "{0:$#,##0.00}");
            SetSum("ValorVenta", "{0:$#,##0.00}");
        }

        /// <summary>
        /// Sets a Sum summary with the given format string; a missing column is skipped.
        /// </summary>
        private void SetSum(string field, string fmt)
        {
            var col = view.Columns[field];
            if (col == null) return;
            col.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.Sum;
            col.SummaryItem.DisplayFormat = fmt;
        }

        private void btnExcel_Click(object sender, EventArgs e) => Exportar("xlsx");
        private void btnPdf_Click(object sender, EventArgs e) => Exportar("pdf");

        /// <summary>
        /// Export needs visible rows and a successful query date; both are checked so a failed or
        /// never-run query cannot be exported.
        /// </summary>
        private void Exportar(string tipo)
        {
            if (view.RowCount == 0 || _fechaConsultada is not { } fecha)
            {
                XtraMessageBox.Show(this, "La lista está vacía. Elija la fecha, presione Consultar y después exporte.",
                    this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var ext = tipo == "pdf" ? ".pdf" : ".xlsx";
            try
            {
                // The default name uses the queried date as yyyyMMdd, not the date now in the
                // picker. A null path ends the export silently.
                var ruta = IxriZo.Reportes.PdfExportHelper.ResolverRutaExport(tipo == "pdf" ? "PDF (*.pdf)|*.pdf" : "Excel (*.xlsx)|*.xlsx", $"InventarioAlDia_{fecha:yyyyMMdd}{ext}");
                if (ruta == null) return;

                // Only the PDF title carries the date, as dd/MM/yyyy; Excel gets the form title
                // alone.
                if (tipo == "pdf")
                    IxriZo.Reportes.PdfExportHelper.ExportarPdf(grid, ruta, $"{this.Text} — {fecha:dd/MM/yyyy}");
                else
                    IxriZo.Reportes.PdfExportHelper.ExportarXlsx(grid, ruta, this.Text);

                XtraMessageBox.Show(this, "Archivo generado:\n" + ruta, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmInventarioAFecha.Exportar", tipo == "pdf" ? "No se pudo exportar el inventario a la fecha a PDF." : "No se pudo exportar el inventario a la fecha a Excel.", ex); }
        }

        /// <summary>
        /// Null or DBNull gives null ("all"). Otherwise the text is parsed: "7" gives 7, and
        /// non-numeric text gives null.
        /// </summary>
        private static int? Val(object v) => v is null || v == DBNull.Value ? null : int.TryParse(v.ToString(), out var i) ? i : null;

        /// <summary>
        /// Disposes the designer component container before the base form.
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
        /// Builds the filter bar, status label and read-only grid, and wires Load, the store change
        /// and the three button clicks. The "only nonzero" box starts checked.
        /// </summary>
        private void InitializeComponent()
        {
            this.flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
            this.tlpCeldaFecha = new System.Windows.Forms.TableLayoutPanel();
            this.lblFecha = new DevExpress.XtraEditors.LabelControl();
            this.dtFecha = new DevExpress.XtraEditors.DateEdit();
            this.tlpCeldaTienda = new System.Windows.Forms.TableLayoutPanel();
            this.lblTienda = new DevExpress.XtraEditors.LabelControl();
            this.lkpTienda = new DevExpress.XtraEditors.LookUpEdit();
            this.tlpCeldaAlmacen = new System.Windows.Forms.TableLayoutPanel();
            this.lblAlmacen = new DevExpress.XtraEditors.LabelControl();
            this.lkpAlmacen = new DevExpress.XtraEditors.LookUpEdit();
            this.chkSoloExist = new DevExpress.XtraEditors.CheckEdit();
            this.flpAcciones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            this.btnExcel = new DevExpress.XtraEditors.SimpleButton();
            this.btnPdf = new DevExpress.XtraEditors.SimpleButton();
            this.lblEstado = new DevExpress.XtraEditors.LabelControl();
            this.grid = new DevExpress.XtraGrid.GridControl();
            this.view = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.flpFiltros.SuspendLayout();
            this.tlpCeldaFecha.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtFecha.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtFecha.Properties)).BeginInit();
            this.tlpCeldaTienda.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpTienda.Properties)).BeginInit();
            this.tlpCeldaAlmacen.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpAlmacen.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkSoloExist.Properties)).BeginInit();
            this.flpAcciones.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).BeginInit();
            this.SuspendLayout();
            //
            // flpFiltros
            //
            this.flpFiltros.AutoSize = true;
            this.flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpFiltros.Controls.Add(this.tlpCeldaFecha);
            this.flpFiltros.Controls.Add(this.tlpCeldaTienda);
            this.flpFiltros.Controls.Add(this.tlpCeldaAlmacen);
            this.flpFiltros.Controls.Add(this.chkSoloExist);
            this.flpFiltros.Controls.Add(this.flpAcciones);
            this.flpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpFiltros.Name = "flpFiltros";
            this.flpFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            this.flpFiltros.TabIndex = 0;
            //
            // tlpCeldaFecha
            //
            this.tlpCeldaFecha.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaFecha.AutoSize = true;
            this.tlpCeldaFecha.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaFecha.ColumnCount = 2;
            this.tlpCeldaFecha.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaFecha.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaFecha.Controls.Add(this.lblFecha, 0, 0);
            this.tlpCeldaFecha.Controls.Add(this.dtFecha, 1, 0);
            this.tlpCeldaFecha.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaFecha.Name = "tlpCeldaFecha";
            this.tlpCeldaFecha.RowCount = 1;
            this.tlpCeldaFecha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaFecha.TabIndex = 0;
            //
            // lblFecha
            //
            this.lblFecha.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblFecha.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblFecha.Name = "lblFecha";
            this.lblFecha.TabIndex = 0;
            this.lblFecha.Text = "Existencia al:";
            //
            // dtFecha
            //
            this.dtFecha.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.dtFecha.EditValue = null;
            this.dtFecha.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.dtFecha.Name = "dtFecha";
            this.dtFecha.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtFecha.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.dtFecha.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            this.dtFecha.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            this.dtFecha.Size = new System.Drawing.Size(120, 20);
            this.dtFecha.TabIndex = 1;
            this.dtFecha.ToolTip = "Existencia reconstruida HASTA este día (inclusive).";
            //
            // tlpCeldaTienda
            //
            this.tlpCeldaTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaTienda.AutoSize = true;
            this.tlpCeldaTienda.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaTienda.ColumnCount = 2;
            this.tlpCeldaTienda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaTienda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaTienda.Controls.Add(this.lblTienda, 0, 0);
            this.tlpCeldaTienda.Controls.Add(this.lkpTienda, 1, 0);
            this.tlpCeldaTienda.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaTienda.Name = "tlpCeldaTienda";
            this.tlpCeldaTienda.RowCount = 1;
            this.tlpCeldaTienda.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaTienda.TabIndex = 1;
            //
            // lblTienda
            //
            this.lblTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblTienda.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblTienda.Name = "lblTienda";
            this.lblTienda.TabIndex = 0;
            this.lblTienda.Text = "Tienda:";
            //
            // lkpTienda
            //
            this.lkpTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lkpTienda.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.lkpTienda.Name = "lkpTienda";
            this.lkpTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpTienda.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Tienda")});
            this.lkpTienda.Properties.NullText = "(Todas)";
            this.lkpTienda.Properties.ShowHeader = false;
            this.lkpTienda.Size = new System.Drawing.Size(160, 20);
            this.lkpTienda.TabIndex = 1;
            this.lkpTienda.EditValueChanged += new System.EventHandler(this.lkpTienda_EditValueChanged);
            //
            // tlpCeldaAlmacen
            //
            this.tlpCeldaAlmacen.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaAlmacen.AutoSize = true;
            this.tlpCeldaAlmacen.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaAlmacen.ColumnCount = 2;
            this.tlpCeldaAlmacen.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaAlmacen.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaAlmacen.Controls.Add(this.lblAlmacen, 0, 0);
            this.tlpCeldaAlmacen.Controls.Add(this.lkpAlmacen, 1, 0);
            this.tlpCeldaAlmacen.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaAlmacen.Name = "tlpCeldaAlmacen";
            this.tlpCeldaAlmacen.RowCount = 1;
            this.tlpCeldaAlmacen.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaAlmacen.TabIndex = 2;
            //
            // lblAlmacen
            //
            this.lblAlmacen.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblAlmacen.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblAlmacen.Name = "lblAlmacen";
            this.lblAlmacen.TabIndex = 0;
            this.lblAlmacen.Text = "Almacén:";
            //
            // lkpAlmacen
            //
            this.lkpAlmacen.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lkpAlmacen.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.lkpAlmacen.Name = "lkpAlmacen";
            this.lkpAlmacen.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpAlmacen.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Almacén")});
            this.lkpAlmacen.Properties.NullText = "(Todos)";
            this.lkpAlmacen.Properties.ShowHeader = false;
            this.lkpAlmacen.Size = new System.Drawing.Size(160, 20);
            this.lkpAlmacen.TabIndex = 1;
            //
            // chkSoloExist
            //
            this.chkSoloExist.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkSoloExist.EditValue = true;
            this.chkSoloExist.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.chkSoloExist.Name = "chkSoloExist";
            this.chkSoloExist.Properties.Caption = "Solo con existencia distinta de cero";
            this.chkSoloExist.Size = new System.Drawing.Size(230, 20);
            this.chkSoloExist.TabIndex = 3;
            this.chkSoloExist.ToolTip = "Deja fuera los renglones cuya existencia a la fecha es cero.";
            //
            // flpAcciones
            //
            this.flpAcciones.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.flpAcciones.AutoSize = true;
            this.flpAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpAcciones.Controls.Add(this.btnConsultar);
            this.flpAcciones.Controls.Add(this.btnExcel);
            this.flpAcciones.Controls.Add(this.btnPdf);
            this.flpAcciones.Margin = new System.Windows.Forms.Padding(0);
            this.flpAcciones.Name = "flpAcciones";
            this.flpAcciones.WrapContents = false;
            this.flpAcciones.TabIndex = 4;
            //
            // btnConsultar
            //
            this.btnConsultar.Margin = new System.Windows.Forms.Padding(0, 3, 8, 3);
            this.btnConsultar.Name = "btnConsultar";
            this.btnConsultar.Size = new System.Drawing.Size(110, 28);
            this.btnConsultar.TabIndex = 0;
            this.btnConsultar.Text = "Consultar";
            this.btnConsultar.Click += new System.EventHandler(this.btnConsultar_Click);
            //
            // btnExcel
            //
            this.btnExcel.Margin = new System.Windows.Forms.Padding(0, 3, 8, 3);
            this.btnExcel.Name = "btnExcel";
            this.btnExcel.Size = new System.Drawing.Size(130, 28);
            this.btnExcel.TabIndex = 1;
            this.btnExcel.Text = "Exportar a Excel";
            this.btnExcel.Click += new System.EventHandler(this.btnExcel_Click);
            //
            // btnPdf
            //
            this.btnPdf.Margin = new System.Windows.Forms.Padding(0, 3, 8, 3);
            this.btnPdf.Name = "btnPdf";
            this.btnPdf.Size = new System.Drawing.Size(120, 28);
            this.btnPdf.TabIndex = 2;
            this.btnPdf.Text = "Exportar a PDF";
            this.btnPdf.Click += new System.EventHandler(this.btnPdf_Click);
            //
            // lblEstado
            //
            this.lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblEstado.Appearance.Options.UseTextOptions = true;
            this.lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblEstado.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblEstado.Name = "lblEstado";
            this.lblEstado.Padding = new System.Windows.Forms.Padding(10, 5, 10, 5);
            this.lblEstado.TabIndex = 2;
            this.lblEstado.Text = "Elija la fecha, la tienda y el almacén, y presione Consultar.";
            //
            // grid
            //
            this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grid.MainView = this.view;
            this.grid.Name = "grid";
            this.grid.TabIndex = 1;
            this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.view});
            //
            // view
            //
            this.view.GridControl = this.grid;
            this.view.Name = "view";
            this.view.OptionsBehavior.Editable = false;
            this.view.OptionsView.ShowGroupPanel = false;
            //
            // FrmInventarioAFecha
            //
            this.ClientSize = new System.Drawing.Size(1164, 601);
            this.Controls.Add(this.grid);
            this.Controls.Add(this.lblEstado);
            this.Controls.Add(this.flpFiltros);
            this.MinimumSize = new System.Drawing.Size(720, 440);
            this.Name = "FrmInventarioAFecha";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Inventario a una fecha por almacén";
            this.Load += new System.EventHandler(this.FrmInventarioAFecha_Load);
            this.flpFiltros.ResumeLayout(false);
            this.flpFiltros.PerformLayout();
            this.tlpCeldaFecha.ResumeLayout(false);
            this.tlpCeldaFecha.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtFecha.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtFecha.Properties)).EndInit();
            this.tlpCeldaTienda.ResumeLayout(false);
            this.tlpCeldaTienda.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpTienda.Properties)).EndInit();
            this.tlpCeldaAlmacen.ResumeLayout(false);
            this.tlpCeldaAlmacen.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpAlmacen.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkSoloExist.Properties)).EndInit();
            this.flpAcciones.ResumeLayout(false);
            this.flpAcciones.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Designer component container, disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.FlowLayoutPanel flpFiltros;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaFecha;
        private DevExpress.XtraEditors.LabelControl lblFecha;
        private DevExpress.XtraEditors.DateEdit dtFecha;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaTienda;
        private DevExpress.XtraEditors.LabelControl lblTienda;
        private DevExpress.XtraEditors.LookUpEdit lkpTienda;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaAlmacen;
        private DevExpress.XtraEditors.LabelControl lblAlmacen;
        private DevExpress.XtraEditors.LookUpEdit lkpAlmacen;
        private DevExpress.XtraEditors.CheckEdit chkSoloExist;
        private System.Windows.Forms.FlowLayoutPanel flpAcciones;
        private DevExpress.XtraEditors.SimpleButton btnConsultar;
        private DevExpress.XtraEditors.SimpleButton btnExcel;
        private DevExpress.XtraEditors.SimpleButton btnPdf;
        private DevExpress.XtraEditors.LabelControl lblEstado;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Grid.GridView view;
    }
}
