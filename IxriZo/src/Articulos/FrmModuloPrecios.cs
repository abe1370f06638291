/*
 * Edits article prices for one price list and one level, over a database whose Precios table may
 * use different column names. On first use, AsegurarEsquema runs ResolverEsquema, which stores the
 * column names it finds in fields; every SQL statement built later reads those fields. Cargar
 * reads the filtered articles with their current Precios row into _data, and their tax data into
 * _fiscal. From there, edits to the net price or the margin go through RecalcularFila, which keeps
 * Margen, PrecioNeto, MargenReal and DeltaPct consistent. Guardar writes the chosen rows in one
 * transaction and logs them to BitacoraPrecios under a batch id, and DeshacerUltimoLote restores
 * one such batch. _recalculando is shared by every path that writes cells, so the grid's change
 * event does not re-enter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;

using PP=IxriZo.Consultas.PrecioNetoSqlHelper;
using IxriZo.Core.Compras;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Consultas;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Articulos
{
    /// <summary>
    /// Actualizar precios por LISTA y NIVEL (tabla heredada dbo.Precios).
    /// Precios[ArticuloId, ListaPrecioId, Precio, NivelPrecio, CantidadMinima, Activo];
    /// si hay Margen y FechaUltimaModificacion, tambien se actualizan.
    /// </summary>
    public sealed class FrmModuloPrecios : DevExpress.XtraEditors.XtraForm
    {
        // ---- estado ----
        DataTable _data = new();                                 // renglones cargados

        // Fiscal por articulo (leido de dbo.Articulos): factor de IVA y si los
        // PrecioBase estan expresados CON o SIN impuestos.
        Dictionary<int, (decimal FactorIva, decimal PctRe, decimal PctIeps, bool IncluyeIva)> _fiscal = new();

        // Resueltos al conectar
        string _colArt = "ArticuloId";          // ArticuloId | IdArticulo
        /// <summary>
        /// Price-list column used for reading and writing the row; it changes from this default
        /// only after ResolverEsquema runs.
        /// </summary>
        string _colLista = "ListaPrecioId";     // ListaPrecioId | IdListaPrecio
        string _colNivel = "";                  // NivelPrecio | nivel_precio | nivel | (vacio si no existe)
        /// <summary>
        /// An empty name means the target margin is neither read in Cargar nor written in
        /// UpsertPrecio.
        /// </summary>
        string _colMargen = "";                 // Margen | (vacio si no existe)
        /// <summary>
        /// ResolverEsquema can set this to empty. UpsertPrecio then stamps no modification date on
        /// update or insert.
        /// </summary>
        string _colFecha = "FechaUltimaModificacion";
        /// <summary>
        /// When false, the Activo filters and writes are dropped, and undoing a batch deletes rows
        /// instead of deactivating them.
        /// </summary>
        bool _hayActivo = true;
        /// <summary>
        /// When false, there is no CantidadMinima ordering or filter, and inserts do not set a
        /// minimum quantity.
        /// </summary>
        bool _hayCantMin = true;

        // Columnas alternativas por si este motor trae la tabla con otros
        // nombres. Se eligen con ColExiste en ResolverEsquema; los nombres
        // llegan al SQL entre corchetes y salen de literales fijos.
        private readonly List<string> _colsArt = new() { "ArticuloId" };
        /// <summary>
        /// Same role as _colsArt, for the price-list id; ResolverEsquema refills both lists.
        /// </summary>
        private readonly List<string> _colsLista = new() { "ListaPrecioId" };

        /// <summary>
        /// Decides whether InsertarBitacora also writes the net before and after; it can only be
        /// true when _hayBitTable is true.
        /// </summary>
        bool _hayBitNeto;                        // BitacoraPrecios tiene PrecioNetoAnterior/PrecioNetoNuevo
        /// <summary>
        /// Without BitacoraPrecios, Guardar writes no log and warns about it, and
        /// DeshacerUltimoLote stops before querying.
        /// </summary>
        bool _hayBitTable;
        /// <summary>
        /// Set only after a successful ResolverEsquema, so a failed attempt is retried the next
        /// time AsegurarEsquema is called.
        /// </summary>
        bool _esquemaResuelto;

        /// <summary>
        /// Replaced in OnLoad by the configured method; column captions, limits and every margin
        /// calculation depend on it.
        /// </summary>
        BaseMargen _metodoUtilidad = BaseMargen.SobreCosto;

        /// <summary>
        /// ConfigurarUi runs after InitializeComponent because it uses the button, the check box
        /// and the rounding controls created there.
        /// </summary>
        public FrmModuloPrecios()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// Resuelve el esquema (columnas) una sola vez. Si no se puede leer, avisa
        /// y devuelve false para que no se cargue ni se guarde nada.
        /// </summary>
        bool AsegurarEsquema()
        {
            // The schema is cached per form instance, so the many ColExiste round trips happen
            // once and not on every load or save.
            if (_esquemaResuelto) return true;
            try
            {
                // The flag is set only after this returns without throwing, so a half-resolved
                // schema is never marked as done.
                ResolverEsquema();
                _esquemaResuelto = true;
                return true;
            }
            catch (Exception ex)
            {
                // The error is shown here, and every caller returns on false, so no SQL is built
                // from the defaults.
                ErroresUi.Mostrar(
                    this, "FrmModuloPrecios.ResolverEsquema",
                    "No se pudo leer cómo está armada la tabla de precios en esta base. Sin eso no se carga ni se guarda ningún precio.",
                    ex);
                return false;
            }
        }

        /// <summary>
        /// Detecta nombres alternativos de columna y estructura OPCIONAL
        /// (NivelPrecio, Margen, FechaUltimaModificacion, Activo, CantidadMinima,
        /// tabla BitacoraPrecios) contra esta base.
        /// </summary>
        void ResolverEsquema()
        {
            // One connection serves all the existence checks, and it is closed when the method
            // ends.
            using var cnn = SqlConnectionFactory.OpenNew();
            // ArticuloId is preferred over IdArticulo; if ColExiste reports neither, the default
            // name is kept.
            _colArt = ReporteFiltros.ColExiste(cnn, "Precios", "ArticuloId")
                        ? "ArticuloId"
                        : (ReporteFiltros.ColExiste(cnn, "Precios", "IdArticulo")
                            ? "IdArticulo" : "ArticuloId");
            _colLista = ReporteFiltros.ColExiste(cnn, "Precios", "ListaPrecioId")
                        ? "ListaPrecioId"
                        : (ReporteFiltros.ColExiste(cnn, "Precios", "IdListaPrecio")
                            ? "IdListaPrecio" : "ListaPrecioId");

            // Every candidate article column that exists is kept, not just the first one. MatchAny
            // ORs them in WHERE clauses, and UpsertPrecio writes the id into each of them on
            // insert.
            _colsArt.Clear();
            foreach (var c in new[] { "ArticuloId", "IdArticulo", "articulo_id" })
                if (ReporteFiltros.ColExiste(cnn, "Precios", c)) _colsArt.Add(c);
            // The list never stays empty, so MatchAny never produces an empty "()" condition.
            if (_colsArt.Count == 0) _colsArt.Add(_colArt);
            _colsLista.Clear();
            // Same candidate scan as for articles, for the price-list id.
            foreach (var c in new[] { "ListaPrecioId", "IdListaPrecio", "lista_precio_id" })
                if (ReporteFiltros.ColExiste(cnn, "Precios", c)) _colsLista.Add(c);
            if (_colsLista.Count == 0) _colsLista.Add(_colLista);
            // Candidates are checked in order NivelPrecio, nivel_precio, nivel; the first one
            // found wins, and empty means no level column.
            _colNivel = ReporteFiltros.ColExiste(cnn, "Precios", "NivelPrecio") ? "NivelPrecio"
                      : (ReporteFiltros.ColExiste(cnn, "Precios", "nivel_precio") ? "nivel_precio"
                      : (ReporteFiltros.ColExiste(cnn, "Precios", "nivel") ? "nivel" : ""));
            _colMargen = ReporteFiltros.ColExiste(
                       cnn, "Precios", "Margen")
                       ? "Margen" : "";
            // FechaUltimaModificacion is preferred over FechaActualizacion; empty when neither is
            // found.
            _colFecha = ReporteFiltros.ColExiste(cnn, "Precios", "FechaUltimaModificacion")
                        ? "FechaUltimaModificacion"
                        : (ReporteFiltros.ColExiste(cnn, "Precios", "FechaActualizacion")
                            ? "FechaActualizacion" : "");
            _hayActivo = ReporteFiltros.ColExiste(
                       cnn, "Precios", "Activo");
            _hayCantMin = ReporteFiltros.ColExiste(
                       cnn, "Precios", "CantidadMinima");
            // The log table is checked separately from its net columns, so an older log table
            // still receives the base prices.
            _hayBitTable = ReporteFiltros.TablaExiste(
                       cnn, "BitacoraPrecios");
            // Short-circuits, so the column check only runs when the table exists.
            _hayBitNeto = _hayBitTable
                       && ReporteFiltros.ColExiste(cnn, "BitacoraPrecios", "PrecioNetoNuevo");
        }

        #region UI setup

        /// <summary>Reflujo vertical si el alto no alcanza, y estilo de la acción principal.</summary>
        private void ConfigurarUi()
        {
            // Styles the save button as the screen's main action.
            TemaTouch.AccionPrincipal(btnGuardar);
            // Aligns the enabled state of the factor and mode controls with the check box's
            // initial value (unchecked in the designer).
            SincronizarRedondeo();
            UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The method is read on each load, so a configuration change applies the next time the
            // form opens.
            _metodoUtilidad = MetodoUtilidadConfig.Metodo;
            bool porMargen = _metodoUtilidad == BaseMargen.SobreVenta;
            _lblMargenObjetivo.Text = porMargen
                ? "Margen objetivo %:" : "Utilidad objetivo %:";
            // The spin editor's cap comes from the method; the designer's 100000 only holds until
            // this line runs.
            _spnMargen.Properties.MaxValue = MargenBase.MaximoCapturable(_metodoUtilidad);
            // Que el valor ya capturado no rebase el tope del metodo.
            if (Convert.ToDecimal(_spnMargen.EditValue ?? 0m)
                > _spnMargen.Properties.MaxValue)
                _spnMargen.EditValue = 30m;
            // The tooltip shows the same cost and percentage under both methods, so the user sees
            // how the two differ.
            _spnMargen.ToolTip = MargenBase.NombreLargo(_metodoUtilidad) + ". "
                + (porMargen
                    ? "Con costo de $100 y 30 %, el precio sin impuestos es $142.86: "
                      + "el 30 % es de lo que se cobra. Menor a 100 %."
                    : "Con costo de $100 y 30 %, el precio sin impuestos es $130.00.");
            // Combos are filled only after the schema is known, because CargarCombos reads the
            // level column name.
            if (AsegurarEsquema())
            {
                CargarCombos();
            }
            else
            {
                _lblInfo.Text =
                    "No se pudo leer la tabla de precios de esta base. Revise la conexión y vuelva a abrir la ventana.";
            }
        }

        void btnCargar_Click(object sender, EventArgs e) => Cargar();

        void btnSugerir_Click(object sender, EventArgs e) => SugerirPorMargen();

        void _chkRedondear_CheckedChanged(object sender, EventArgs e) => SincronizarRedondeo();

        void btnCerrar_Click(object sender, EventArgs e) => Close();

        /// <summary>
        /// Undo is independent of what is loaded; after restoring, it reloads the grid only if rows
        /// were already loaded.
        /// </summary>
        void btnDeshacer_Click(object sender, EventArgs e) => DeshacerUltimoLote();

        void btnGuardar_Click(object sender, EventArgs e) => Guardar();

        void btnExportar_Click(object sender, EventArgs e) => ExportarExcel();

        void btnImportar_Click(object sender, EventArgs e) => ImportarTxt();

        #endregion

        #region Combos

        /// <summary>
        /// Fills the list, level, filter and type selectors. Any failure here leaves the form open
        /// with an explanation in _lblInfo.
        /// </summary>
        void CargarCombos()
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();

                // Listas (ListasPrecios: IdListaPrecio, Nombre, Activo)
                var tl = new DataTable();
                // Only active lists are offered (a NULL Activo counts as active), sorted by name.
                new SqlDataAdapter(
                    "SELECT IdListaPrecio, ISNULL(Nombre,'') AS Nombre FROM dbo.ListasPrecios " +
                    "WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cnn).Fill(tl);
                _lkpLista.Properties.DataSource = tl;
                // The first list is preselected, so Cargar can run without the user picking one.
                if (tl.Rows.Count > 0) _lkpLista.EditValue = tl.Rows[0]["IdListaPrecio"];

                // Niveles (lo que ya exista en la tabla, minimo 5)
                int maxNivel = 5;
                if (!string.IsNullOrEmpty(_colNivel))
                {
                    try
                    {
                        // ISNULL makes an empty Precios table give 1, which Math.Max then lifts to
                        // 5.
                        using var cmd = new SqlCommand(
                            "SELECT ISNULL(MAX([" + _colNivel + "]),1) FROM dbo.Precios", cnn);
                        // Any failure of this query is swallowed by the empty catch, so the list
                        // falls back to five levels.
                        maxNivel = Math.Max(maxNivel, Convert.ToInt32(cmd.ExecuteScalar() ?? 1));
                    }
                    catch { }
                }
                var tn = new DataTable();
                tn.Columns.Add("Nivel", typeof(int));
                tn.Columns.Add("Texto", typeof(string));
                for (int i = 1; i <= maxNivel; i++)
                    tn.Rows.Add(i, i.ToString(CultureInfo.InvariantCulture));
                _lkpNivel.Properties.DataSource = tn;
                // Level 1 matches the ISNULL(...,1) treatment of NULL levels in the price queries.
                _lkpNivel.EditValue = 1; // nivel 1 por default

                // Filtros (mismos que el reporte Costo/Precio)
                ReporteFiltros.CargarCategorias(_cboCategoria);
                ReporteFiltros.CargarFamilias(_cboFamilia);
                // The subfamily list starts unfiltered, with an empty family set.
                ReporteFiltros.CargarSubfamilias(_cboSubfamilia, System.Array.Empty<int>());
                ReporteFiltros.CargarProveedores(_cboProveedor);
                // Picking families reloads the subfamily choices from the checked family ids.
                _cboFamilia.EditValueChanged += (_, _) =>
                    ReporteFiltros.CargarSubfamilias(_cboSubfamilia,
                        ReporteFiltros.Seleccionados(_cboFamilia));

                // Tipo (desde Articulos.Tipo)
                var tt = new DataTable();
                // Id and Nombre hold the same trimmed text, so the checked values are the type
                // strings that LeerTiposSeleccionados splits and Cargar binds as parameters.
                tt.Columns.Add("Id", typeof(string));
                tt.Columns.Add("Nombre", typeof(string));
                // Without a Tipo column the type selector stays empty, and Cargar also skips the
                // type filter.
                if (ReporteFiltros.ColExiste(cnn, "Articulos", "Tipo"))
                {
                    var dt = new DataTable();
                    new SqlDataAdapter(
                        "SELECT DISTINCT LTRIM(RTRIM(Tipo)) AS Tipo FROM dbo.Articulos " +
                        "WHERE Tipo IS NOT NULL AND LTRIM(RTRIM(Tipo))<>'' ORDER BY 1", cnn).Fill(dt);
                    foreach (DataRow r in dt.Rows)
                        tt.Rows.Add(r["Tipo"].ToString(), r["Tipo"].ToString());
                }
                _cboTipo.Properties.DataSource = tt;
                _cboTipo.Properties.DisplayMember = "Nombre";
                _cboTipo.Properties.ValueMember = "Id";
                _cboTipo.Properties.SelectAllItemVisible = true;
            }
            catch (Exception ex)
            {
                // Sin listas no hay forma de ubicar ni guardar ningún precio; la
                // ventana se queda indicándolo en vez de cerrarse muda.
                ErroresUi.Mostrar(
                    this, "FrmModuloPrecios.CargarCombos",
                    "No se pudieron cargar las listas de precios y los filtros.",
                    ex);
                _lblInfo.Text =
                    "No se pudieron cargar las listas de precios. Revise la conexión y vuelva a abrir la ventana.";
            }
        }

        /// <summary>
        /// An empty or DBNull selection is treated as level 1.
        /// </summary>
        int? NivelSeleccionado()
        {
            if (_lkpNivel.EditValue == null || _lkpNivel.EditValue == DBNull.Value) return 1;
            return Convert.ToInt32(_lkpNivel.EditValue);
        }

        #endregion

        #region Cargar / Crear fila

        /// <summary>
        /// Builds one query for the selected list and level with the current filters, then rebuilds
        /// _data and the grid from its result.
        /// </summary>
        void Cargar()
        {
            // A list is required because every price row is looked up by list.
            if (_lkpLista.EditValue == null || _lkpLista.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show("Elija una lista de precios.", "Cargar",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The schema must be known before the OUTER APPLY and the level filter can be written.
            if (!AsegurarEsquema()) return;
            int idLista = Convert.ToInt32(_lkpLista.EditValue);
            // The ?? 1 keeps the level at 1 even if NivelSeleccionado ever returns null.
            int nivel = NivelSeleccionado() ?? 1;

            try
            {
                // The wait cursor is restored in the finally block, even when loading fails.
                Cursor = Cursors.WaitCursor;
                using var cnn = SqlConnectionFactory.OpenNew();

                // Precio del artículo a falta de renglón en Precios.
                string colPrecioArt = ReporteFiltros.ColExiste(cnn, "Articulos", "PrecioBase") ? "PrecioBase"
                    : (ReporteFiltros.ColExiste(cnn, "Articulos", "PrecioVenta") ? "PrecioVenta" : "");
                // With neither column, articles with no row load with a base of 0.
                string precioArtSql = colPrecioArt.Length > 0 ? "a.[" + colPrecioArt + "]" : "0";
                bool hayArtTipo = ReporteFiltros.ColExiste(cnn, "Articulos", "Tipo");
                bool hayCosto = ReporteFiltros.ColExiste(cnn, "Articulos", "Costo");
                bool hayCat = ReporteFiltros.ColExiste(cnn, "Articulos", "IdCategoria");
                bool hayFam = ReporteFiltros.ColExiste(cnn, "Articulos", "IdFamilia");
                bool haySubFam = ReporteFiltros.ColExiste(cnn, "Articulos", "IdSubfamilia")
                              || ReporteFiltros.ColExiste(cnn, "Articulos", "IdSubFamilia");
                // IdSubFamilia is preferred; otherwise the other spelling is used, and it only
                // reaches the SQL when haySubFam is true.
                string colSubFam = ReporteFiltros.ColExiste(cnn, "Articulos", "IdSubFamilia")
                    ? "IdSubFamilia" : "IdSubfamilia";
                bool hayProvArt = ReporteFiltros.ColExiste(cnn, "Articulos", "IdProveedor");

                // ISNULL(...,1) makes rows with a NULL level count as level 1.
                string wLvl = !string.IsNullOrEmpty(_colNivel)
                              ? "AND ISNULL(p.[" + _colNivel + "],1) = @nivel" : "";
                string wAct = _hayActivo ? "AND ISNULL(p.Activo,1) = 1" : "";
                // Si el nivel tiene varias filas del mismo articulo y lista, se toma
                // la de cantidad minima 1 (o la mas cercana); asi cargar y guardar
                // operan sobre la MISMA fila.
                string orden = _hayCantMin
                    ? "ORDER BY ABS(ISNULL(p.CantidadMinima,1) - 1), p.CantidadMinima"
                    : "";
                // Without a margin column, a typed NULL is selected, so MargenObjetivo reads as
                // DBNull.
                string selMargen = !string.IsNullOrEmpty(_colMargen)
                                   ? "pr.[" + _colMargen + "]"
                                   : "CAST(NULL AS DECIMAL(9,4))";

                // Without Costo, every cost is 0.
                string costoSql = hayCosto ? "ISNULL(a.Costo,0)" : "0";

                // WHERE dinámico (la columna que realmente tenga Articulos).
                // Siempre arranca con ISNULL(a.Activo,1) = 1
                var where = new System.Text.StringBuilder(
                    "WHERE ISNULL(a.Activo,1) = 1");
                // The command is created early so the type parameters can be added while the WHERE
                // clause is assembled; its text and connection are set after the SQL is built.
                var prm = new SqlCommand();
                var cats = ReporteFiltros.Seleccionados(_cboCategoria);
                var fams = ReporteFiltros.Seleccionados(_cboFamilia);
                var subs = ReporteFiltros.Seleccionados(_cboSubfamilia);
                var provs = ReporteFiltros.Seleccionados(_cboProveedor);
                // Each filter is added only if the matching column exists in Articulos, so a base
                // without that column ignores the checked values.
                if (hayCat) where.Append(ReporteFiltros.InClause("a.IdCategoria", cats));
                if (hayFam) where.Append(ReporteFiltros.InClause("a.IdFamilia", fams));
                if (haySubFam) where.Append(ReporteFiltros.InClause("a.[" + colSubFam + "]", subs));
                var tipos = LeerTiposSeleccionados();
                // Type values go in as parameters @tp0, @tp1 and so on. Two checked types give "IN
                // (@tp0,@tp1)", compared against the trimmed Tipo.
                if (hayArtTipo && tipos.Count > 0)
                {
                    var ps = new List<string>();
                    for (int i = 0; i < tipos.Count; i++)
                    {
                        string pn = "@tp" + i;
                        ps.Add(pn);
                        prm.Parameters.AddWithValue(pn, tipos[i]);
                    }
                    where.Append($" AND LTRIM(RTRIM(a.Tipo)) IN ({string.Join(",", ps)})");
                }
                // Supplier filter: the article's own IdProveedor column is used first, then the
                // ArticulosProveedor link table. With neither, the checked suppliers do not filter
                // anything.
                if (provs.Count > 0)
                {
                    if (hayProvArt)
                        where.Append(ReporteFiltros.InClause("a.IdProveedor", provs));
                    else if (ReporteFiltros.TablaExiste(cnn, "ArticulosProveedor"))
                        where.Append($" AND EXISTS (SELECT 1 FROM dbo.ArticulosProveedor ap " +
                            $"WHERE ap.IdArticulo = a.IdArticulo AND ap.IdProveedor IN ({string.Join(",", provs)}))");
                }
                // The search text matches the key or the name through one LIKE parameter built by
                // ParametroLikeContiene.
                string busca = (_txtBuscar.EditValue?.ToString() ?? string.Empty).Trim();
                // An empty or whitespace search adds no condition.
                if (busca.Length > 0)
                {
                    where.Append(" AND (a.Clave LIKE @busca OR a.Nombre LIKE @busca)");
                    prm.Parameters.AddWithValue("@busca",
                        IxriZo.Core.Datos.TextoBusqueda.ParametroLikeContiene(busca));
                }

                // OUTER APPLY keeps articles that have no price row. BaseActual then falls back to
                // the article's own price, and TienePrecio is 1 only when a row with a non-null
                // Precio was found.
                string sql = $@"
SELECT a.IdArticulo,
       a.Clave,
       ISNULL(NULLIF(LTRIM(RTRIM(a.Nombre)),''), '') AS Nombre,
       CAST({costoSql} AS DECIMAL(18,4)) AS Costo,
       CAST(ISNULL(pr.Precio, ISNULL({precioArtSql}, 0)) AS DECIMAL(18,4)) AS BaseActual,
       CAST({selMargen} AS DECIMAL(9,4)) AS MargenObjetivo,
       CASE WHEN pr.Precio IS NULL THEN 0 ELSE 1 END AS TienePrecio
FROM dbo.Articulos a
OUTER APPLY (
    SELECT TOP 1 p.Precio AS Precio{(string.IsNullOrEmpty(_colMargen) ? "" : $", p.[{_colMargen}] AS [{_colMargen}]")}
    FROM dbo.Precios p
    WHERE {MatchAny("p", _colsArt, "a.IdArticulo")}
      AND {MatchAny("p", _colsLista, "@lista")}
      {wLvl}
      {wAct}
    {orden}
) pr
{where}
ORDER BY a.Clave";

                prm.CommandText = sql;
                prm.Connection = cnn;
                // @lista is used by the OUTER APPLY for every alternative list column that
                // MatchAny generates.
                prm.Parameters.AddWithValue("@lista", idLista);
                // @nivel is added only when wLvl references it.
                if (!string.IsNullOrEmpty(_colNivel)) prm.Parameters.AddWithValue("@nivel", nivel);

                var raw = new DataTable();
                // The adapter takes its connection from the command, so the query runs on cnn.
                using (var da = new SqlDataAdapter(prm)) da.Fill(raw);

                // Datos fiscales de todos los artículos cargados, en un solo lote.
                var idsArt = raw.AsEnumerable()
                    .Select(r => Convert.ToInt32(r["IdArticulo"])).ToList();
                // _fiscal is replaced, not merged. An article missing from the result reads as
                // zero tax rates and not tax-inclusive through Fiscal and Incluye.
                _fiscal = PP.ObtenerFiscalArticulosDetalle(cnn, idsArt);

                // A new table is built here, so rows from the previous load do not remain.
                ConstruirTabla();
                foreach (DataRow r in raw.Rows)
                {
                    int idArt = Convert.ToInt32(r["IdArticulo"]);
                    decimal costo = ToDec(r["Costo"]);
                    decimal baseActual = ToDec(r["BaseActual"]);
                    // Lo guardado se interpreta según el artículo (con o sin IVA).
                    decimal netoActual = NetoDeLoGuardado(idArt, baseActual);

                    // Se muestra el margen objetivo guardado; a falta de él (o si no
                    // se puede mostrar), el margen REAL del precio actual.
                    decimal? objetivo = r["MargenObjetivo"] != DBNull.Value
                        ? CalculosPrecio.MargenParaMostrar(ToDec(r["MargenObjetivo"]), _metodoUtilidad)
                        : null;
                    // The fallback margin is computed on the price without taxes derived from the
                    // stored value, not on the net.
                    decimal margen = objetivo
                        ?? CalculosPrecio.MargenReal(BaseDeLoGuardado(idArt, baseActual),
                                                     costo, _metodoUtilidad);

                    DataRow fila = _data.NewRow();
                    fila["IdArticulo"] = idArt;
                    fila["Clave"] = r["Clave"] == DBNull.Value ? "" : r["Clave"].ToString();
                    fila["Descripcion"] = r["Nombre"].ToString();
                    fila["Costo"] = costo;
                    // The IVA factor is shown as a percentage: a factor of 0.16 displays as 16.00.
                    fila["IvaPct"] = Math.Round(Fiscal(idArt).FactorIva * 100m, 2);
                    fila["Margen"] = Math.Round(margen, 2);
                    fila["PrecioNeto"] = netoActual;
                    // PrecioNetoActual keeps the loaded net, and DeltaPct is measured against it.
                    fila["PrecioNetoActual"] = netoActual;
                    fila["BaseActual"] = baseActual;
                    // Origen starts as Manual; ImportarTxt changes it to Importar, and Guardar
                    // logs it.
                    fila["Origen"] = "Manual";
                    fila["TienePrecio"] = Convert.ToInt32(r["TienePrecio"]) == 1;
                    // With "PrecioNeto", RecalcularFila fills MargenReal and DeltaPct (0 here,
                    // since the net equals the current net) and sets Margen to the margin that net
                    // produces.
                    RecalcularFila(fila, "PrecioNeto");
                    _data.Rows.Add(fila);
                }

                // ConfigurarColumnas runs after binding, because PopulateColumns builds the
                // columns from the bound table.
                _grid.DataSource = _data;
                ConfigurarColumnas();
                _lblInfo.Text = _data.Rows.Count == 0
                    ? "Ningún artículo activo cumple los filtros en esta lista."
                    : $"{_data.Rows.Count} artículo(s) cargado(s). Corrija el precio neto o el porcentaje; marque renglones para guardar solo ésos.";
            }
            catch (Exception ex)
            {
                // La rejilla queda explícitamente vacía —no con los datos de la carga
                // anterior— para que quien la mire sepa que no se cargó nada de esta
                // lista ni de estos filtros.
                _data = new DataTable();
                // DataSource is cleared together with _data, so no later action works on stale
                // rows.
                _grid.DataSource = null;
                _lblInfo.Text = "No se pudieron cargar los artículos; la lista quedó vacía.";
                ErroresUi.Mostrar(this, "FrmModuloPrecios.Cargar",
                    "No se pudieron cargar los artículos y sus precios.", ex);
            }
            finally
            {
                // Runs on success and on error alike.
                Cursor = Cursors.Default;
            }
        }

        /// <summary>Lista de valores seleccionados en _cboTipo (CheckedComboBoxEdit).</summary>
        List<string> LeerTiposSeleccionados()
        {
            var res = new List<string>();
            var v = _cboTipo.EditValue?.ToString();
            if (string.IsNullOrWhiteSpace(v)) return res;
            foreach (var s in v.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = s.Trim();
                if (t.Length > 0 && !res.Contains(t)) res.Add(t);
            }
            return res;
        }

        /// <summary>
        /// BaseActual, Origen and TienePrecio stay hidden in the grid but are read by saving,
        /// importing and the "only without price" scope.
        /// </summary>
        void ConstruirTabla()
        {
            _data = new DataTable();
            _data.Columns.Add("IdArticulo", typeof(int));
            _data.Columns.Add("Clave", typeof(string));
            _data.Columns.Add("Descripcion", typeof(string));
            _data.Columns.Add("Costo", typeof(decimal));
            _data.Columns.Add("IvaPct", typeof(decimal));
            _data.Columns.Add("Margen", typeof(decimal));
            _data.Columns.Add("PrecioNeto", typeof(decimal));
            _data.Columns.Add("PrecioNetoActual", typeof(decimal));
            // Margen que realmente deja el precio neto del renglon contra el costo.
            _data.Columns.Add("MargenReal", typeof(decimal));
            // Variacion del neto capturado vs el actual.
            _data.Columns.Add("DeltaPct", typeof(decimal));
            _data.Columns.Add("BaseActual", typeof(decimal));     // Precio guardado actual (con o sin IVA, segun el articulo)
            _data.Columns.Add("Origen", typeof(string));          // Manual / Importar
            _data.Columns.Add("TienePrecio", typeof(bool));       // ya existia en esta lista+nivel
        }

        /// <summary>
        /// An unknown column name is ignored silently. ReadOnly is always the opposite of
        /// AllowEdit, so the two settings cannot disagree.
        /// </summary>
        private void ConfigurarColumna(string name, string caption, int width, bool editable,
            string fmt = "", RepositoryItemSpinEdit rep = null)
        {
            var col = _view.Columns[name];
            if (col == null) return;
            col.Caption = caption;
            col.Width = width;
            col.OptionsColumn.AllowEdit = editable;
            col.OptionsColumn.ReadOnly = !editable;
            col.Visible = true;
            // Only numeric format strings are passed in; an empty fmt keeps the default display.
            if (fmt.Length > 0)
            {
                col.DisplayFormat.FormatType = FormatType.Numeric;
                col.DisplayFormat.FormatString = fmt;
            }
            if (rep != null) col.ColumnEdit = rep;
        }

        /// <summary>
        /// Rebuilt after every load, because Cargar binds a new DataTable.
        /// </summary>
        void ConfigurarColumnas()
        {
            _view.Columns.Clear();
            _view.PopulateColumns();
            // Columns start hidden, so only those configured below appear.
            foreach (var c in _view.Columns) ((GridColumn)c).Visible = false;

            ConfigurarColumna("Clave", "Clave", 90, false);
            ConfigurarColumna("Descripcion", "Descripción", 260, false);
            ConfigurarColumna("Costo", "Costo", 80, false, "$#,##0.00");
            ConfigurarColumna("IvaPct", "IVA %", 60, false, "n2");
            // Las columnas toman nombre del metodo activo.
            bool porMargen = _metodoUtilidad == BaseMargen.SobreVenta;
            // Margen and PrecioNeto are the only editable columns, and both use the shared
            // _repEdit spin editor (0 to 100,000,000).
            ConfigurarColumna("Margen", MargenBase.RotuloCorto(_metodoUtilidad), 80, true, "n2", _repEdit);
            ConfigurarColumna("PrecioNeto", "Precio neto", 100, true, "$#,##0.00", _repEdit);
            ConfigurarColumna("PrecioNetoActual", "Precio neto actual", 110, false, "$#,##0.00");
            // Las columnas solo traen el NOMBRE; la aclaracion del alcance va en tooltip.
            ConfigurarColumna("MargenReal", porMargen ? "Margen real %" : "Utilidad real %", 90,
                false, "n2");
            var colMargen = _view.Columns["Margen"];
            if (colMargen != null)
                colMargen.ToolTip = MargenBase.NombreLargo(_metodoUtilidad)
                                    + " objetivo: tecléelo y el precio neto se calcula solo.";
            var colReal = _view.Columns["MargenReal"];
            if (colReal != null)
                colReal.ToolTip = MargenBase.NombreLargo(_metodoUtilidad)
                                  + " que deja el precio neto con el costo.";
            ConfigurarColumna("DeltaPct", "Δ%", 70, false, "n2");
            // Sets the left-to-right order explicitly; names missing from the view are skipped
            // without taking a position.
            int pos = 0;
            foreach (var nm in new[] { "Clave", "Descripcion", "Costo", "IvaPct", "Margen",
                                        "PrecioNeto", "PrecioNetoActual", "MargenReal", "DeltaPct" })
                if (_view.Columns[nm] != null) _view.Columns[nm].VisibleIndex = pos++;
        }

        #endregion
        #region Sincronía Costo–Margen–Neto (editar celdas)

        /// <summary>
        /// Set while code writes cells, so View_CellValueChanged ignores those writes and does not
        /// recurse into RecalcularFila.
        /// </summary>
        bool _recalculando;

        /// <summary>
        /// Reacts only to user edits of PrecioNeto or Margen on real data rows; handles below 0
        /// (group or new-item rows) are skipped.
        /// </summary>
        void View_CellValueChanged(object sender, DevExpress.XtraGrid.Views.Base.CellValueChangedEventArgs e)
        {
            if (_recalculando) return;
            if (e.Column == null) return;
            string campo = e.Column.FieldName;
            if (campo != "PrecioNeto" && campo != "Margen") return;
            int rh = e.RowHandle; if (rh < 0) return;
            if (!(_view.GetRow(rh) is DataRowView drv)) return;
            DataRow r = drv.Row;
            _recalculando = true;
            try
            {
                // Capturar explícito el último valor del editor ANTES de recalcular.
                r[campo] = e.Value ?? 0m;
                RecalcularFila(r, campo);
            }
            finally { _recalculando = false; }
            // One row refresh is needed because the writes made under the flag did not refresh the
            // display.
            _view.RefreshRow(rh);
        }

        /// <summary>
        /// “De dónde partió” manda: si se capturó neto, el margen se deriva del neto; si se
        /// capturó % de ganancia, se deriva el neto desde el costo. Así no se pisa lo tecleado.
        /// </summary>
        void RecalcularFila(DataRow r, string cambio)
        {
            // cambio decides which value came from the user. "Margen" derives the net from the
            // cost; "PrecioNeto" derives the margin from the net. Any other value, such as
            // "Margen-post", only refreshes MargenReal and DeltaPct.
            int id = Convert.ToInt32(r["IdArticulo"]);
            var f = Fiscal(id);
            // All the tax rates come from _fiscal, so an article missing there is calculated with
            // no taxes.
            decimal iva = f.FactorIva, re = f.PctRe, ieps = f.PctIeps;
            decimal costo = ToDec(r["Costo"]);

            if (cambio == "Margen")
            {
                // Se teclea el porcentaje objetivo y el precio NETO se calcula solo:
                // costo + % -> precio sin impuestos -> neto segun el artículo.
                decimal margen = ToDec(r["Margen"]);
                // Cost plus margin gives the price without taxes, which is then converted to a net
                // price. With cost 100 and 30 %, the tooltip in OnLoad quotes 130.00 on cost and
                // 142.86 on sale before taxes.
                decimal neto = CalculosPrecio.NetoDesdeBase(
                    CalculosPrecio.PrecioConMargen(costo, margen, _metodoUtilidad), iva, re, ieps);
                // Rounding changes the net, so MargenReal below is computed from the rounded
                // value.
                if (_chkRedondear.Checked) neto = Redondear(neto);
                r["PrecioNeto"] = neto;
            }

            // Runs for every cambio, so MargenReal always reflects the net currently in the row.
            decimal net = ToDec(r["PrecioNeto"]);
            decimal margenOp = CalculosPrecio.MargenReal(
                CalculosPrecio.BaseDesdeNeto(net, iva, re, ieps), costo, _metodoUtilidad);
            r["MargenReal"] = margenOp;
            if (cambio == "PrecioNeto")
                r["Margen"] = margenOp;

            // Variacion del neto capturado vs el actual.
            decimal netoActual = ToDec(r["PrecioNetoActual"]);
            // Example: current net 100, new net 110 gives 10.00. A current net of 0 (no price yet)
            // gives 0 instead of dividing by zero.
            r["DeltaPct"] = netoActual > 0
                ? Math.Round((net - netoActual) / netoActual * 100m, 2)
                : 0m;
        }

        /// <summary>
        /// Rejects a typed margin only under the on-sale method, using the message from
        /// MotivoNoCapturable.
        /// </summary>
        void View_ValidatingEditor(object sender, BaseContainerValidateEditorEventArgs e)
        {
            // Solo el margen sobre venta tiene un tope que no se puede capturar.
            if (_metodoUtilidad != BaseMargen.SobreVenta) return;
            // The check applies only to the Margen column and to non-empty values.
            if (_view.FocusedColumn?.FieldName != "Margen" || e.Value == null || e.Value == DBNull.Value) return;
            decimal val;
            try
            {
                // A value that does not parse is let through unchanged; the editor's own mask and
                // conversion deal with it.
                val = Convert.ToDecimal(e.Value, CultureInfo.CurrentCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return;
            }
            string err = MargenBase.MotivoNoCapturable(val, _metodoUtilidad);
            // A non-null message marks the value invalid and keeps the editor open with that text.
            if (err != null)
            {
                e.Valid = false;
                e.ErrorText = err;
            }
        }

        #endregion
        #region Coloreo de utilidad negativa

        /// <summary>
        /// Colors a row when its real margin is below zero; a margin of exactly 0 is not colored.
        /// </summary>
        void View_RowStyle(object sender, DevExpress.XtraGrid.Views.Grid.RowStyleEventArgs e)
        {
            // Negative handles are not data rows.
            if (e.RowHandle < 0) return;
            // El color sigue al margen REAL del precio, no al objetivo.
            var val = _view.GetRowCellValue(e.RowHandle, "MargenReal");
            if (val == null || val == DBNull.Value) return;
            if (Convert.ToDecimal(val) < 0m)
            {
                var (fondo, texto) = ColorSemantico.Suave(ColorSemantico.Malo);
                e.Appearance.BackColor = fondo;
                e.Appearance.ForeColor = texto;
            }
        }

        #endregion

        #region Sugerir por margen / Redondeo

        /// <summary>
        /// Applies the margin from the spin editor to the rows in the chosen scope, recomputing
        /// each net from its cost and taxes.
        /// </summary>
        void SugerirPorMargen()
        {
            if (_data.Rows.Count == 0) { XtraMessageBox.Show("Primero cargue los artículos.", "Sugerir", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Commits a pending cell edit first, so it is not applied after, and on top of, the
            // suggested values.
            _view.CloseEditor(); _view.UpdateCurrentRow();

            decimal margen = Convert.ToDecimal(_spnMargen.EditValue ?? 0m);
            // The indexes follow the item order set in the designer. A SelectedIndex of -1 falls
            // through to the selection branch of FilasSegunAlcance.
            int alcance = _cboAlcance.SelectedIndex; // 0 Selección, 1 Todas, 2 Solo sin precio

            var filas = FilasSegunAlcance(alcance);
            if (filas.Count == 0) { XtraMessageBox.Show("No hay renglones en el alcance elegido.", "Sugerir", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            // Cells are written directly, so the flag keeps View_CellValueChanged from
            // recalculating each write.
            _recalculando = true;
            try
            {
                foreach (var r in filas)
                {
                    r["Margen"] = Math.Round(margen, 2);
                    int id = Convert.ToInt32(r["IdArticulo"]);
                    var f = Fiscal(id);
                    decimal iva = f.FactorIva, re = f.PctRe, ieps = f.PctIeps;
                    decimal baseCalc = CalculosPrecio.PrecioConMargen(ToDec(r["Costo"]), margen, _metodoUtilidad); // costo + margen (SIN IVA)
                    decimal neto = CalculosPrecio.NetoDesdeBase(baseCalc, iva, re, ieps);
                    if (_chkRedondear.Checked) neto = Redondear(neto);
                    r["PrecioNeto"] = neto;
                    // "Margen-post" keeps the margin and net just written and only refreshes
                    // MargenReal and DeltaPct.
                    RecalcularFila(r, "Margen-post");
                }
            }
            finally { _recalculando = false; }
            // A full refresh is needed because the per-row refresh in View_CellValueChanged was
            // suppressed.
            _view.RefreshData();
            _lblInfo.Text = $"Precio sugerido con {margen:0.##} % {MargenBase.Nombre(_metodoUtilidad)} en {filas.Count} artículo(s).";
        }

        /// <summary>
        /// 1 returns all rows; 2 returns rows without a saved price (TienePrecio false or DBNull);
        /// any other value returns the selection.
        /// </summary>
        List<DataRow> FilasSegunAlcance(int alcance)
        {
            if (alcance == 1) return _data.AsEnumerable().ToList();
            if (alcance == 2) return _data.AsEnumerable().Where(r => r["TienePrecio"] == DBNull.Value || !Convert.ToBoolean(r["TienePrecio"])).ToList();
            return FilasSeleccionadas();
        }

        /// <summary>
        /// Checked rows first; with none, the focused row is used, so Suggest acts on at least the
        /// current row when one is focused.
        /// </summary>
        List<DataRow> FilasSeleccionadas()
        {
            var res = new List<DataRow>();
            var sel = _view.GetSelectedRows();
            if (sel != null)
                foreach (int h in sel)
                    if (h >= 0 && _view.GetRow(h) is DataRowView drv) res.Add(drv.Row);
            if (res.Count == 0 && _view.FocusedRowHandle >= 0 && _view.GetRow(_view.FocusedRowHandle) is DataRowView d)
                res.Add(d.Row);
            return res;
        }

        /// <summary>
        /// The factor and mode controls only matter while rounding is on, so they are disabled
        /// otherwise.
        /// </summary>
        void SincronizarRedondeo()
        {
            bool on = _chkRedondear.Checked;
            _cboFactor.Enabled = on;
            _rgModo.Enabled = on;
        }

        /// <summary>
        /// Maps the radio values set in the designer; an unrecognised or null value rounds to the
        /// nearest value.
        /// </summary>
        decimal Redondear(decimal precio)
        {
            decimal factor = ParseFactor();
            ModoRedondeo modo = (_rgModo.EditValue?.ToString()) switch
            {
                "ARRIBA" => ModoRedondeo.Arriba,
                "T90" => ModoRedondeo.Terminacion90,
                "T99" => ModoRedondeo.Terminacion99,
                _ => ModoRedondeo.Cercano
            };
            return CalculosPrecio.RedondearAFactor(precio, factor, modo);
        }

        /// <summary>
        /// Parsed with the invariant culture, matching the "0.10"-style items; an unparsable value
        /// falls back to 1.00.
        /// </summary>
        decimal ParseFactor()
        {
            if (!decimal.TryParse(_cboFactor.EditValue?.ToString() ?? "1.00", NumberStyles.Any,
                    CultureInfo.InvariantCulture, out decimal f))
                return 1.00m;
            return f;
        }

        #endregion

        #region Importar / Exportar

        /// <summary>
        /// Exports what the grid view shows to an .xlsx file chosen by the user.
        /// </summary>
        void ExportarExcel()
        {
            if (_data.Rows.Count == 0) { XtraMessageBox.Show("No hay datos para exportar.", "Exportar", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            using var sfd = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = "precios.xlsx", Title = "Exportar a Excel (respaldo)" };
            if (sfd.ShowDialog(this) != DialogResult.OK) return;
            // Closes the editor so a value still being typed is included in the export.
            _view.CloseEditor();
            try
            {
                _grid.ExportToXlsx(sfd.FileName);
                _lblInfo.Text = $"Exportado a {System.IO.Path.GetFileName(sfd.FileName)}.";
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmModuloPrecios.ExportarExcel", "No se pudo exportar la lista a Excel.", ex, sfd.FileName);
            }
        }

        /// <summary>
        /// Reads key,price lines and matches them by key to the rows already loaded; nothing is
        /// read from the database here.
        /// </summary>
        void ImportarTxt()
        {
            if (_data.Rows.Count == 0)
            { XtraMessageBox.Show("Primero cargue los artículos: el archivo solo se cruza contra los renglones cargados.", "Importar", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            using var ofd = new OpenFileDialog { Filter = "Texto/CSV (*.txt;*.csv)|*.txt;*.csv|Todos (*.*)|*.*", Title = "Importar precios (Clave, PrecioNeto)" };
            if (ofd.ShowDialog(this) != DialogResult.OK) return;
            string[] lines;
            try { lines = System.IO.File.ReadAllLines(ofd.FileName); }
            catch (Exception ex)
            { ErroresUi.Mostrar(this, "FrmModuloPrecios.ImportarTxt", "No se pudo leer el archivo de precios.", ex, ofd.FileName); return; }
            // A file with no lines stops here; blank lines inside a file are skipped one by one in
            // the loop below.
            if (lines.Length == 0) { XtraMessageBox.Show("El archivo está vacío.", "Importar", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            char sep = DetectarSeparador(lines);
            // Key matching ignores case. If the same key appears twice among the loaded rows, only
            // the first row receives imported prices.
            var porClave = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow r in _data.Rows)
            { string k = (r["Clave"]?.ToString() ?? "").Trim(); if (k.Length > 0 && !porClave.ContainsKey(k)) porClave[k] = r; }
            int importadas = 0;
            var noEncontradas = new List<string>();
            // A line with fewer than two fields does not consume this flag, so the header check
            // applies to the first line with two or more fields.
            bool primera = true;
            _recalculando = true;
            try
            {
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var c = line.Split(sep);
                    if (c.Length < 2) continue;
                    string clave = c[0].Trim(), val = c[1].Trim();
                    // La primera linea sin importe numerico es el encabezado.
                    if (primera)
                    {
                        primera = false;
                        // A first line whose value is numeric is imported as data and not treated
                        // as a header.
                        if (!TryDec(val, out _)) continue;
                    }
                    // Lines with a non-numeric value or an empty key are skipped without being
                    // reported.
                    if (!TryDec(val, out decimal nuevo) || clave.Length == 0) continue;
                    if (!porClave.TryGetValue(clave, out var r))
                    { noEncontradas.Add(clave); continue; }
                    // Negative prices are stored as 0, and Guardar later leaves out rows with a
                    // net of 0.
                    r["PrecioNeto"] = nuevo < 0m ? 0m : nuevo;
                    r["Origen"] = "Importar";
                    // The imported net drives the margin, as if the user had typed it.
                    RecalcularFila(r, "PrecioNeto");
                    importadas++;
                }
            }
            finally { _recalculando = false; }
            _view.RefreshData();
            // Selecting the imported rows makes them the ones Guardar saves, since it saves
            // checked rows when any exist. Rows imported by an earlier run in the same load are
            // selected again too.
            SeleccionarPorOrigen("Importar");
            string msg = $"Importadas: {importadas} clave(s).";
            if (noEncontradas.Count > 0)
            {
                msg += $"\nNo encontradas: {noEncontradas.Count}.";
                // Up to 20 unmatched keys are listed; with more, only the count is shown.
                if (noEncontradas.Count <= 20)
                    msg += "\n" + string.Join(", ", noEncontradas);
            }
            _lblInfo.Text = $"TXT: {importadas} cuadraron, {noEncontradas.Count} no encontradas.";
            XtraMessageBox.Show(msg, "Importar TXT", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Selects the rows whose Origen matches, inside BeginSelection/EndSelection so selection
        /// changes are applied as one batch.
        /// </summary>
        void SeleccionarPorOrigen(string origen)
        {
            _view.BeginSelection();
            try
            {
                _view.ClearSelection();
                // Walks the view's row handles from 0 to RowCount - 1, that is, the rows the view
                // currently shows.
                for (int i = 0; i < _view.RowCount; i++)
                {
                    if (_view.GetRow(i) is DataRowView drv
                        && string.Equals(drv.Row["Origen"]?.ToString(), origen, StringComparison.OrdinalIgnoreCase))
                        _view.SelectRow(i);
                }
            }
            finally { _view.EndSelection(); }
        }

        /// <summary>
        /// Counts each candidate separator in the first 10 lines and returns the most frequent one;
        /// with no candidate found, the result is a comma.
        /// </summary>
        static char DetectarSeparador(string[] lineas)
        {
            var candidatos = new[] { ',', ';', '\t', '|' };
            var cuenta = new Dictionary<char, int>();
            foreach (var ch in candidatos) cuenta[ch] = 0;
            foreach (var linea in lineas.Take(10))
                foreach (var sep in candidatos)
                    cuenta[sep] += linea.Count(ch => ch == sep);
            char mejor = ',';
            int max = -1;
            foreach (var ch in candidatos)
            {
                // The comparison is strict, so on a tie the earlier candidate in the order comma,
                // semicolon, tab, pipe wins. "A;12.50" gives a semicolon.
                if (cuenta[ch] > max) { max = cuenta[ch]; mejor = ch; }
            }
            return max > 0 ? mejor : ',';
        }

        #endregion

        #region Guardar / Deshacer

        /// <summary>
        /// Saves the checked rows, or all rows when none are checked, for the chosen list and
        /// level, in one transaction that commits fully or not at all.
        /// </summary>
        void Guardar()
        {
            if (_data.Rows.Count == 0)
            { XtraMessageBox.Show("No hay artículos cargados.", "Guardar", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Permission is checked before anything else that touches the database.
            if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_ART_EDITAR_PRECIO", "Actualizar precios")) return;
            if (!AsegurarEsquema()) return;
            // Commits the cell being edited, so its value is saved.
            _view.CloseEditor(); _view.UpdateCurrentRow();

            int idLista = Convert.ToInt32(_lkpLista.EditValue);
            int nivel = NivelSeleccionado() ?? 1;
            // Renglones marcados; si no hay, todos.
            var marcadas = FilasSeleccionadasSoloMarcadas();
            var filas = marcadas.Count > 0 ? marcadas : _data.AsEnumerable().ToList();
            // Rows with a net of 0 or less are dropped before confirmation, so the count in the
            // prompt is the number that will be attempted.
            filas = filas.Where(r => ToDec(r["PrecioNeto"]) > 0m).ToList();
            if (filas.Count == 0)
            { XtraMessageBox.Show("No hay renglones con precio neto mayor a cero para guardar.", "Guardar", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (XtraMessageBox.Show($"Se actualizarán {filas.Count} precio(s) en la lista seleccionada (nivel {nivel}).\n¿Continuar?",
                    "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // The 32-character hex batch id groups the log rows for undo.
            string lote = Guid.NewGuid().ToString("N");
            // Read once per save; a change to the setting applies to the next save.
            bool historial = GuardaHistorial();
            int guardados = 0, omitidos = 0, sinMargen = 0;
            // The grid is updated from this list only after commit, so a rollback leaves the grid
            // showing the values to retry.
            var aplicados = new List<(DataRow Fila, int IdArticulo, decimal Guardado)>();
            try
            {
                Cursor = Cursors.WaitCursor;
                using var cnn = SqlConnectionFactory.OpenNew();
                // Each statement in the loop runs on this transaction.
                using var tx = cnn.BeginTransaction();
                try
                {
                    foreach (var r in filas)
                    {
                        int idArt = Convert.ToInt32(r["IdArticulo"]);
                        var f = Fiscal(idArt);
                        decimal neto = ToDec(r["PrecioNeto"]);
                        // Rounding is applied again at save time, so the stored value follows the
                        // current rounding settings even if the net was typed before rounding was
                        // turned on.
                        if (_chkRedondear.Checked) neto = Redondear(neto);
                        // A net whose price without taxes is 0 or less is counted as omitted and
                        // written neither to Precios nor to the log.
                        if (CalculosPrecio.BaseDesdeNeto(neto, f.FactorIva, f.PctRe, f.PctIeps) <= 0m)
                        {
                            omitidos++;
                            continue;
                        }
                        // Converts the net back to the stored form, with or without taxes
                        // depending on the article's IncluyeIva flag.
                        decimal guardado = GuardadoDelNeto(idArt, neto);
                        // The previous value is read inside the transaction and before the upsert,
                        // so the log records the value that was replaced.
                        decimal anterior = LeerBaseActual(cnn, tx, idArt, idLista, nivel);
                        decimal? margenObj = !string.IsNullOrEmpty(_colMargen)
                            ? CalculosPrecio.MargenParaGuardar(ToDec(r["Margen"]), _metodoUtilidad)
                            : null;
                        // A margin that MargenParaGuardar cannot represent comes back as null. The
                        // row is still saved, with its margin column set to NULL, and the final
                        // message reports it.
                        bool margenVacio = !string.IsNullOrEmpty(_colMargen) && !margenObj.HasValue;
                        if (margenVacio) sinMargen++;
                        UpsertPrecio(cnn, tx, idArt, idLista, nivel, guardado, margenObj, margenVacio);
                        // Logging depends on both the configuration and the table; without the
                        // table, the final message warns that no log was written.
                        if (historial && _hayBitTable)
                        {
                            decimal netoAnterior = NetoDeLoGuardado(idArt, anterior);
                            InsertarBitacora(cnn, tx, lote, idArt, r["Clave"]?.ToString(), idLista, nivel,
                                anterior, guardado, r["Origen"]?.ToString() ?? "Manual", netoAnterior, neto);
                        }
                        guardados++;
                        aplicados.Add((r, idArt, guardado));
                    }
                    tx.Commit();
                }
                catch
                {
                    // Rollback and rethrow send control to the outer catch, which reports the
                    // batch id and returns before the grid is touched.
                    tx.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmModuloPrecios.Guardar",
                    "No se guardaron los precios. El lote se guarda completo o no se guarda; lo capturado sigue en la rejilla para volver a intentarlo.",
                    ex, $"lista={idLista} nivel={nivel} renglones={filas.Count} lote={lote}");
                return;
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            // The saved values become the new "actual" values, so DeltaPct restarts from them.
            foreach (var (fila, idArt, guardado) in aplicados)
            {
                fila["BaseActual"] = guardado;
                fila["PrecioNetoActual"] = NetoDeLoGuardado(idArt, guardado);
                fila["TienePrecio"] = true;
            }
            _recalculando = true;
            try
            {
                // Runs over every row in filas, including omitted ones, with the flag set so the
                // writes do not trigger the cell-change handler.
                foreach (var r in filas) RecalcularFila(r, "PrecioNeto");
            }
            finally { _recalculando = false; }
            _view.RefreshData();

            XtraMessageBox.Show(
                $"Precios actualizados: {guardados}."
                + (omitidos > 0 ? $"\nOmitidos (base ≤ 0): {omitidos}." : "")
                + (sinMargen > 0
                    ? $"\n\n{sinMargen} precio(s): Su margen pasa de lo que el sistema puede guardar (99,999.99 % sobre costo, 99.90 % sobre venta): el precio se guarda SIN margen de alta. Casi siempre es un costo mal capturado; revíselo."
                    : "")
                + "\nLote: " + lote
                + (historial && !_hayBitTable
                    ? "\n\n(Aviso: el historial de cambios NO se registró porque falta la tabla BitacoraPrecios. Reinicie IxriZo para aplicar las migraciones.)"
                    : ""),
                "Listo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Shows the first 8 characters of the batch id; the full id is in the message box
            // above.
            _lblInfo.Text = $"Guardados {guardados} (lote {lote.Substring(0, 8)}…).";
        }

        /// <summary>
        /// Unlike FilasSeleccionadas, there is no fallback to the focused row, so no checked rows
        /// means Guardar saves all rows.
        /// </summary>
        List<DataRow> FilasSeleccionadasSoloMarcadas()
        {
            var res = new List<DataRow>();
            var sel = _view.GetSelectedRows();
            if (sel != null)
                foreach (int h in sel)
                    if (h >= 0 && _view.GetRow(h) is DataRowView drv) res.Add(drv.Row);
            return res;
        }

        /// <summary>
        /// Reads the stored price of the row that Cargar shows for this article, list and level,
        /// using the same level, active and minimum-quantity rules; returns 0 when there is no row
        /// or the price is NULL.
        /// </summary>
        decimal LeerBaseActual(SqlConnection cnn, SqlTransaction trx, int idArticulo, int idLista, int nivel, bool bloquear = false)
        {
            string wNivel = !string.IsNullOrEmpty(_colNivel) ? "AND ISNULL([" + _colNivel + "],1) = @n" : "";
            string wActivo = _hayActivo ? "AND ISNULL(Activo,1) = 1" : "";
            string orden = _hayCantMin ? "ORDER BY ABS(ISNULL(CantidadMinima,1) - 1), CantidadMinima" : "";
            // With bloquear, UPDLOCK and HOLDLOCK keep the row or key range locked until the
            // transaction ends, so RestaurarLote compares and writes against a value that cannot
            // change in between.
            string bloqueo = bloquear ? " WITH (UPDLOCK, HOLDLOCK)" : "";
            using var cmd = new SqlCommand($@"
SELECT TOP 1 Precio FROM dbo.Precios{bloqueo}
WHERE {MatchAny("", _colsArt, "@a")} AND {MatchAny("", _colsLista, "@l")} {wNivel} {wActivo}
{orden}", cnn, trx);
            cmd.Parameters.AddWithValue("@a", idArticulo);
            cmd.Parameters.AddWithValue("@l", idLista);
            if (!string.IsNullOrEmpty(_colNivel)) cmd.Parameters.AddWithValue("@n", nivel);
            object v = cmd.ExecuteScalar();
            return v == null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);
        }

        /// <summary>
        /// Updates the matching row and inserts a new row only when the update touched none.
        /// </summary>
        void UpsertPrecio(SqlConnection cnn, SqlTransaction trx, int idArticulo, int idLista, int nivel,
            decimal baseNueva, decimal? margenObj, bool margenVacio = false)
        {
            bool hayNivel = !string.IsNullOrEmpty(_colNivel);
            // The margin column is written when there is a value or when Guardar marked it empty
            // (written as NULL). RestaurarLote passes null and false, so the margin is left
            // unchanged on restore.
            bool conMargen = !string.IsNullOrEmpty(_colMargen) && (margenObj.HasValue || margenVacio);
            bool hayFecha = !string.IsNullOrEmpty(_colFecha);
            string wNivel = hayNivel ? "AND ISNULL([" + _colNivel + "],1) = @n" : "";

            var sets = new List<string> { "Precio = @p" };
            if (conMargen) sets.Add("[" + _colMargen + "] = @mg");
            // A matching row that was inactive is set active again.
            if (_hayActivo) sets.Add("Activo = 1");
            // The SQL from HorarioSistema.SqlAhora is placed into the statement text, not passed
            // as a parameter.
            if (hayFecha) sets.Add("[" + _colFecha + "] = " + HorarioSistema.SqlAhora());

            // FiltroCantMin limits the update to the minimum-quantity row that Cargar and
            // LeerBaseActual pick, instead of every quantity break of that level.
            using (var upd = new SqlCommand($@"
UPDATE dbo.Precios SET {string.Join(", ", sets)}
WHERE {MatchAny("", _colsArt, "@a")} AND {MatchAny("", _colsLista, "@l")} {wNivel} {FiltroCantMin()}", cnn, trx))
            {
                upd.Parameters.AddWithValue("@p", baseNueva);
                upd.Parameters.AddWithValue("@a", idArticulo);
                upd.Parameters.AddWithValue("@l", idLista);
                if (hayNivel) upd.Parameters.AddWithValue("@n", nivel);
                if (conMargen)
                    upd.Parameters.Add("@mg", SqlDbType.Decimal).Value =
                        margenObj.HasValue ? margenObj.Value : DBNull.Value;
                // A positive count means the row existed and was updated, so the insert is
                // skipped.
                if (upd.ExecuteNonQuery() > 0) return;
            }

            var cols = new List<string>();
            var vals = new List<string>();
            // The id is written into every alternative article and list column found, so rows
            // match MatchAny whichever name another part of the system reads.
            foreach (var c in _colsArt) { cols.Add("[" + c + "]"); vals.Add("@a"); }
            foreach (var c in _colsLista) { cols.Add("[" + c + "]"); vals.Add("@l"); }
            cols.Add("Precio"); vals.Add("@p");
            // New rows get minimum quantity 1, which the ordering rules rank first.
            if (_hayCantMin) { cols.Add("CantidadMinima"); vals.Add("1"); }
            if (hayNivel) { cols.Add("[" + _colNivel + "]"); vals.Add("@n"); }
            if (conMargen) { cols.Add("[" + _colMargen + "]"); vals.Add("@mg"); }
            if (_hayActivo) { cols.Add("Activo"); vals.Add("1"); }
            if (hayFecha) { cols.Add("[" + _colFecha + "]"); vals.Add(HorarioSistema.SqlAhora() ?? ""); }

            // @n and @mg are added below only when their columns are in the list, so the parameter
            // set matches the columns.
            using var ins = new SqlCommand(
                $"INSERT INTO dbo.Precios ({string.Join(", ", cols)}) VALUES ({string.Join(", ", vals)})", cnn, trx);
            ins.Parameters.AddWithValue("@p", baseNueva);
            ins.Parameters.AddWithValue("@a", idArticulo);
            ins.Parameters.AddWithValue("@l", idLista);
            if (hayNivel) ins.Parameters.AddWithValue("@n", nivel);
            if (conMargen)
                ins.Parameters.Add("@mg", SqlDbType.Decimal).Value =
                    margenObj.HasValue ? margenObj.Value : DBNull.Value;
            ins.ExecuteNonQuery();
        }

        /// <summary>
        /// Appends one log row; the batch id links it to the other rows of the same save or undo.
        /// </summary>
        void InsertarBitacora(SqlConnection cnn, SqlTransaction trx, string lote, int idArticulo, string clave,
            int idLista, int nivel, decimal baseAnterior, decimal baseNueva, string origen,
            decimal? netoAnterior = null, decimal? netoNuevo = null)
        {
            var cols = new List<string> { "Lote", "IdArticulo", "Clave", "IdListaPrecio", "NivelPrecio", "PrecioAnterior", "PrecioNuevo", "Origen", "IdUsuario", "Usuario", "IdCaja", "IdTienda", "Equipo" };
            var vals = new List<string> { "@lote", "@art", "@clave", "@lista", "@nivel", "@ant", "@nuevo", "@origen", "@idUsr", "@usr", "@caja", "@tienda", "@equipo" };
            // The net columns are added only when the table has them; older tables get the base
            // values alone.
            if (_hayBitNeto)
            {
                cols.Add("PrecioNetoAnterior"); vals.Add("@netoAnt");
                cols.Add("PrecioNetoNuevo"); vals.Add("@netoNuevo");
            }
            using var cmd = new SqlCommand(
                $"INSERT INTO dbo.BitacoraPrecios ({string.Join(", ", cols)}) VALUES ({string.Join(", ", vals)})", cnn, trx);
            if (_hayBitNeto)
            {
                cmd.Parameters.AddWithValue("@netoAnt", (object)netoAnterior ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@netoNuevo", (object)netoNuevo ?? DBNull.Value);
            }
            cmd.Parameters.AddWithValue("@lote", lote);
            cmd.Parameters.AddWithValue("@art", idArticulo);
            // Text values are cut to 50, 20 and 120 characters; null values are stored as NULL.
            cmd.Parameters.AddWithValue("@clave", (object)Trunc(clave, 50) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@lista", idLista);
            cmd.Parameters.AddWithValue("@nivel", nivel);
            cmd.Parameters.AddWithValue("@ant", baseAnterior);
            cmd.Parameters.AddWithValue("@nuevo", baseNueva);
            cmd.Parameters.AddWithValue("@origen", (object)Trunc(origen, 20) ?? DBNull.Value);
            // User, register and store are stored as NULL when the Safe helpers cannot read them
            // or they are not positive.
            cmd.Parameters.AddWithValue("@idUsr", (object)SafeIdUsuario() ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@usr", (object)Trunc(SafeUsuario(), 50) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@caja", (object)SafeIdCaja() ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@tienda", (object)SafeIdTienda() ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@equipo", (object)Trunc(Environment.MachineName, 120) ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Restores one logged batch, choosing between the user's own latest batch and another
        /// user's latest batch.
        /// </summary>
        void DeshacerUltimoLote()
        {
            if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_ART_EDITAR_PRECIO", "Deshacer último lote de precios")) return;
            if (!AsegurarEsquema()) return;
            // Without the log there is nothing to restore, so the method stops before any search.
            if (!_hayBitTable)
            {
                XtraMessageBox.Show("No hay historial de cambios de precio en esta base (tabla BitacoraPrecios no disponible).",
                    "Deshacer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                Cursor = Cursors.WaitCursor;
                // The cursor is reset before ElegirLote so the prompts do not show a wait cursor.
                var (propio, ajeno) = BuscarLotesPorDeshacer(SafeIdUsuario());
                Cursor = Cursors.Default;
                var lote = ElegirLote(propio, ajeno);
                if (lote == null) return;
                // Undoing another user's batch needs a second permission on top of the one already
                // checked.
                if (!lote.EsPropio && !RoleGuard.RequirePermissionOSupervisor(this, "FUNC_ART_PRECIO_DESHACER_AJENO",
                        "Deshacer el lote de precios de " + lote.Usuario))
                    return;

                Cursor = Cursors.WaitCursor;
                var (restaurados, sinRestaurar) = RestaurarLote(lote.Lote);
                Cursor = Cursors.Default;

                // Math.Min keeps Substring valid for batch ids shorter than 8 characters.
                string corto = lote.Lote.Substring(0, Math.Min(8, lote.Lote.Length));
                string msg = $"Restaurados: {restaurados} precio(s) del lote {corto}… de {lote.Usuario}.";
                if (sinRestaurar.Count > 0)
                    msg += $"\n\nNo se restauraron {sinRestaurar.Count} precio(s) porque cambiaron DESPUÉS de ese lote (otro lote, la ficha "
                        + "del artículo u otra caja); deshacerlos pisaría ese cambio:\n"
                        + string.Join("\n", sinRestaurar.Take(10))
                        + (sinRestaurar.Count > 10 ? $"\n… y {sinRestaurar.Count - 10} más." : "");
                XtraMessageBox.Show(msg, "Deshacer", MessageBoxButtons.OK,
                    sinRestaurar.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                _lblInfo.Text = $"Deshecho lote {corto}… ({restaurados} precios"
                    + (sinRestaurar.Count > 0 ? $", {sinRestaurar.Count} sin restaurar" : "") + ").";
                // Reloads only when rows were loaded, so the grid shows the restored prices with
                // the current filters.
                if (_data.Rows.Count > 0) Cargar();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmModuloPrecios.DeshacerUltimoLote",
                    "No se pudo deshacer el lote de precios. El lote se restaura completo o no se restaura.", ex);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>Último lote por deshacer del usuario actual y último de otro usuario.</summary>
        (LotePrecios Propio, LotePrecios Ajeno) BuscarLotesPorDeshacer(int? idUsuario)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            return (Buscar(true), Buscar(false));

            LotePrecios Buscar(bool propio)
            {
                // "Another user" also covers rows with no user, and every row when the current
                // user is unknown.
                string filtro = propio
                    ? "b.IdUsuario = @yo"
                    : "(@yo IS NULL OR b.IdUsuario IS NULL OR b.IdUsuario <> @yo)";
                // Skips undo rows (Origen Deshacer or a D: batch) and batches that already have a
                // matching "D:" + batch undo record, so a restored batch is not offered again; the
                // latest by date and id wins.
                string sql = @"
SELECT TOP 1 b.Lote FROM dbo.BitacoraPrecios b
WHERE ISNULL(b.Origen, '') <> 'Deshacer' AND b.Lote NOT LIKE N'D:%' AND " + filtro + @"
  AND NOT EXISTS (SELECT 1 FROM dbo.BitacoraPrecios d WHERE d.Lote = N'D:' + b.Lote)
ORDER BY b.Fecha DESC, b.Id DESC";
                // Without a current user id there is no own batch, and the query is not run.
                if (propio && !idUsuario.HasValue) return null;

                string lote;
                using (var cmd = new SqlCommand(sql, cnn))
                {
                    cmd.Parameters.AddWithValue("@yo", (object)idUsuario ?? DBNull.Value);
                    lote = cmd.ExecuteScalar() as string;
                }
                if (string.IsNullOrEmpty(lote)) return null;

                // Collects date, row count and user for the prompt; an empty or NULL user is shown
                // as "(sin usuario)".
                using var det = new SqlCommand(
                    "SELECT MAX(Fecha), COUNT(*), MAX(ISNULL(NULLIF(Usuario, ''), '(sin usuario)')) FROM dbo.BitacoraPrecios WHERE Lote = @l", cnn);
                det.Parameters.AddWithValue("@l", lote);
                using var rdr = det.ExecuteReader();
                rdr.Read();
                return new LotePrecios(lote, rdr.GetDateTime(0), rdr.GetInt32(1), rdr.GetString(2), propio);
            }
        }

        /// <summary>
        /// The more recent batch is the default choice, and the own batch wins ties. If both exist
        /// and the other user's batch is newer, the user chooses between them: Yes takes the own
        /// batch, No the other, Cancel neither.
        /// </summary>
        LotePrecios ElegirLote(LotePrecios propio, LotePrecios ajeno)
        {
            if (propio == null && ajeno == null)
            {
                XtraMessageBox.Show("No hay lotes de cambios de precio por deshacer.", "Deshacer",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
            if (ajeno == null || (propio != null && propio.Fecha >= ajeno.Fecha))
            {
                if (XtraMessageBox.Show("Se restaurarán al valor anterior los " + DescribirLote(propio) + ".\n¿Continuar?",
                        "Deshacer último lote", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return null;
                return propio;
            }
            if (propio == null)
            {
                if (XtraMessageBox.Show("Usted no tiene lotes de precios por deshacer. El último lote es de otro usuario: "
                        + DescribirLote(ajeno)
                        + ".\n\nDeshacer el lote de otro usuario requiere el permiso «Deshacer los cambios de precio de otro usuario». ¿Desea deshacerlo?",
                        "Deshacer último lote", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return null;
                return ajeno;
            }
            return XtraMessageBox.Show("El lote más reciente es de otro usuario. ¿Cuál desea deshacer?\n\nSí: el suyo, "
                    + DescribirLote(propio) + ".\nNo: el de otro usuario, " + DescribirLote(ajeno)
                    + " (requiere el permiso «Deshacer los cambios de precio de otro usuario»).\nCancelar: ninguno.",
                    "Deshacer último lote", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question) switch
            {
                DialogResult.Yes => propio,
                DialogResult.No => ajeno,
                _ => null
            };
        }

        /// <summary>
        /// Restaura el precio anterior de cada renglón del lote, salvo los que
        /// cambiaron después del lote. Todo en una transacción.
        /// </summary>
        (int Restaurados, List<string> SinRestaurar) RestaurarLote(string lote)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            var dt = new DataTable();
            using (var da = new SqlDataAdapter(
                "SELECT IdArticulo, Clave, IdListaPrecio, NivelPrecio, PrecioAnterior, PrecioNuevo FROM dbo.BitacoraPrecios WHERE Lote = @l ORDER BY Id", cnn))
            {
                da.SelectCommand.Parameters.AddWithValue("@l", lote);
                da.Fill(dt);
            }
            string loteDeshacer = "D:" + lote;
            int restaurados = 0;
            var sinRestaurar = new List<string>();
            (int IdArticulo, string Clave, int IdLista, int Nivel, decimal Actual)? primerConflicto = null;

            using var tx = cnn.BeginTransaction();
            try
            {
                foreach (DataRow r in dt.Rows)
                {
                    int idArt = Convert.ToInt32(r["IdArticulo"]);
                    // A missing list in the log becomes 0, and such rows are skipped; a missing
                    // level counts as 1.
                    int idLista = r["IdListaPrecio"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdListaPrecio"]);
                    int nivel = r["NivelPrecio"] == DBNull.Value ? 1 : Convert.ToInt32(r["NivelPrecio"]);
                    decimal anterior = r["PrecioAnterior"] == DBNull.Value ? 0m : Convert.ToDecimal(r["PrecioAnterior"]);
                    decimal nuevo = r["PrecioNuevo"] == DBNull.Value ? 0m : Convert.ToDecimal(r["PrecioNuevo"]);
                    if (idLista <= 0) continue;

                    // Locked read, so the price cannot change between this comparison and the
                    // write below.
                    decimal actual = LeerBaseActual(cnn, tx, idArt, idLista, nivel, true);
                    // Differences under half a cent count as unchanged. If the batch set 25.00, a
                    // current 25.004 is restored, but 25.01 is reported as changed later.
                    if (Math.Abs(actual - nuevo) >= 0.005m)
                    {
                        sinRestaurar.Add($"{r["Clave"]} (lista {idLista}, nivel {nivel}): el lote lo dejó en {nuevo:N2} y hoy está en {actual:N2}");
                        if (!primerConflicto.HasValue)
                            primerConflicto = (idArt, r["Clave"]?.ToString(), idLista, nivel, actual);
                    }
                    else
                    {
                        // A previous value of 0 means the batch created the price, so the row is
                        // deactivated (or deleted when there is no Activo column) instead of being
                        // set to 0.
                        if (anterior == 0m)
                        {
                            // Sin precio anterior, se retira la fila que dejó el lote.
                            using var quitar = new SqlCommand(
                                (_hayActivo ? "UPDATE dbo.Precios SET Activo = 0" : "DELETE FROM dbo.Precios")
                                + $" WHERE {MatchAny("", _colsArt, "@a")} AND {MatchAny("", _colsLista, "@l")} "
                                + (string.IsNullOrEmpty(_colNivel) ? "" : "AND ISNULL([" + _colNivel + "],1) = @n ")
                                + FiltroCantMin(), cnn, tx);
                            quitar.Parameters.AddWithValue("@a", idArt);
                            quitar.Parameters.AddWithValue("@l", idLista);
                            if (!string.IsNullOrEmpty(_colNivel)) quitar.Parameters.AddWithValue("@n", nivel);
                            quitar.ExecuteNonQuery();
                        }
                        else
                            UpsertPrecio(cnn, tx, idArt, idLista, nivel, anterior, null);
                        // The undo is logged under "D:" + batch, with the old and new values
                        // swapped, which is what BuscarLotesPorDeshacer looks for.
                        InsertarBitacora(cnn, tx, loteDeshacer, idArt, r["Clave"]?.ToString(), idLista, nivel, nuevo, anterior, "Deshacer");
                        restaurados++;
                    }
                }
                // Si nada se pudo restaurar, se deja constancia para que el lote ya
                // no se ofrezca de nuevo.
                if (restaurados == 0 && primerConflicto.HasValue)
                {
                    var c = primerConflicto.Value;
                    InsertarBitacora(cnn, tx, loteDeshacer, c.IdArticulo, c.Clave, c.IdLista, c.Nivel, c.Actual, c.Actual, "Deshacer");
                }
                tx.Commit();
            }
            catch
            {
                // Any failure rolls back every restore and log row of this attempt, and the
                // exception goes up to DeshacerUltimoLote.
                tx.Rollback();
                throw;
            }
            return (restaurados, sinRestaurar);
        }

        /// <summary>
        /// Text used in the confirmation prompts: row count, formatted date and user.
        /// </summary>
        static string DescribirLote(LotePrecios l) =>
            $"{l.Renglones} precio(s) del {IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(l.Fecha)} ({l.Usuario})";

        /// <summary>
        /// Row count, date and user of a batch, and whether it belongs to the current user;
        /// ElegirLote and DeshacerUltimoLote read it.
        /// </summary>
        private sealed record LotePrecios(string Lote, DateTime Fecha, int Renglones, string Usuario, bool EsPropio);

        #endregion

        #region Utilidades

        (decimal FactorIva, decimal PctRe, decimal PctIeps) Fiscal(int idArticulo)
        {
            // Articles missing from _fiscal are treated as having no taxes, so net and base come
            // out equal.
            if (!_fiscal.TryGetValue(idArticulo, out var f)) return (0m, 0m, 0m);
            return (f.FactorIva, f.PctRe, f.PctIeps);
        }

        /// <summary>
        /// Missing articles count as stored without taxes.
        /// </summary>
        bool Incluye(int idArticulo) =>
            _fiscal.TryGetValue(idArticulo, out var f) && f.IncluyeIva;

        /// <summary>
        /// Stored value to net price, respecting whether this article stores prices with taxes.
        /// </summary>
        decimal NetoDeLoGuardado(int idArticulo, decimal guardado)
        {
            var f = Fiscal(idArticulo);
            return PrecioGuardado.NetoDeLoGuardado(guardado, Incluye(idArticulo), f.FactorIva, f.PctRe, f.PctIeps);
        }

        /// <summary>
        /// Inverse of NetoDeLoGuardado; Guardar uses it to turn the grid's net into the value
        /// written to Precios.
        /// </summary>
        decimal GuardadoDelNeto(int idArticulo, decimal neto)
        {
            var f = Fiscal(idArticulo);
            return PrecioGuardado.GuardadoDesdeNeto(neto, Incluye(idArticulo), f.FactorIva, f.PctRe, f.PctIeps);
        }

        /// <summary>
        /// Stored value to price without taxes; Cargar uses it for the real-margin fallback.
        /// </summary>
        decimal BaseDeLoGuardado(int idArticulo, decimal guardado)
        {
            var f = Fiscal(idArticulo);
            return PrecioGuardado.BaseDeLoGuardado(guardado, Incluye(idArticulo), f.FactorIva, f.PctRe, f.PctIeps);
        }

        /// <summary>
        /// An empty or missing setting, or an error reading it, means the log is written. Only
        /// TRUE, 1 or SI (in any case) keep it on when set; any other value turns it off.
        /// </summary>
        static bool GuardaHistorial()
        {
            try
            {
                string v = (new ConfigService().Get("PRECIOS_GUARDA_HISTORIAL") ?? "").Trim();
                if (string.IsNullOrWhiteSpace(v)) return true;
                return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || v == "1"
                    || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return true;
            }
        }

        static string MatchAny(string alias, List<string> cols, string param)
        {
            string pre = string.IsNullOrEmpty(alias) ? "" : alias + ".";
            return "(" + string.Join(" OR ", cols.Select(c => $"{pre}[{c}] = {param}")) + ")";
        }

        /// <summary>Limita a la fila de cantidad minima que leen Cargar y LeerBaseActual.</summary>
        private string FiltroCantMin()
        {
            if (!_hayCantMin) return "";
            string qNivel = !string.IsNullOrEmpty(_colNivel) ? "AND ISNULL(q.[" + _colNivel + "],1) = @n" : "";
            string qActivo = _hayActivo ? "AND ISNULL(q.Activo,1) = 1" : "";
            return "AND ISNULL(CantidadMinima,1) = ISNULL((SELECT TOP 1 ISNULL(q.CantidadMinima,1) FROM dbo.Precios q "
                + $"WHERE {MatchAny("q", _colsArt, "@a")} AND {MatchAny("q", _colsLista, "@l")} {qNivel} {qActivo} "
                + "ORDER BY ABS(ISNULL(q.CantidadMinima,1) - 1), q.CantidadMinima), 1)";
        }

        /// <summary>
        /// null and DBNull both become 0, so empty cells count as zero in every calculation.
        /// </summary>
        static decimal ToDec(object o) =>
            o != null && o != DBNull.Value ? Convert.ToDecimal(o) : 0m;

        /// <summary>
        /// "$ 1,234.50" becomes "1,234.50", which the invariant culture reads as 1234.50.
        /// </summary>
        static bool TryDec(string s, out decimal v)
        {
            s = (s ?? "").Trim().Replace("$", "").Replace(" ", "");
            // Amounts are tried first with the invariant culture, then with the user's culture.
            // Thousands separators are allowed on the first try only when there is a dot, so "1,50"
            // reaches the second.
            NumberStyles estiloInv = s.IndexOf('.') >= 0 ? NumberStyles.Any : NumberStyles.Any & ~NumberStyles.AllowThousands;
            if (decimal.TryParse(s, estiloInv, CultureInfo.InvariantCulture, out v)) return true;
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out v)) return true;
            return false;
        }

        /// <summary>
        /// null or empty strings are returned as they are, so the callers' ?? DBNull.Value still
        /// applies.
        /// </summary>
        static string Trunc(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return s.Length > max ? s.Substring(0, max) : s;
        }

        /// <summary>
        /// Any failure reading the current user gives null instead of interrupting a save or an
        /// undo.
        /// </summary>
        static int? SafeIdUsuario()
        {
            try
            {
                var u = Program.UsuarioActual;
                return u == null ? (int?)null : u.IdUsuario;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The login name is preferred; if it is blank, the full name is used.
        /// </summary>
        static string SafeUsuario()
        {
            try
            {
                string u = Program.UsuarioActual?.Usuario;
                if (!string.IsNullOrWhiteSpace(u)) return u;
                return Program.UsuarioActual?.NombreCompleto;
            }
            catch
            {
                return null;
            }
        }

        static int? SafeIdCaja()
        {
            try
            {
                int? caja = Program.IdCaja;
                // Zero or negative register ids are stored as NULL.
                return !caja.HasValue || caja.Value <= 0 ? null : caja;
            }
            catch
            {
                return null;
            }
        }

        static int? SafeIdTienda()
        {
            try
            {
                int tienda = Program.IdTienda;
                // Zero or negative store ids are stored as NULL.
                return tienda <= 0 ? null : tienda;
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region Diseño

        private System.ComponentModel.IContainer components = null;
        private FlowLayoutPanel flpFiltros;
        private TableLayoutPanel tlpCeldaLista;
        private LabelControl lblLista;
        private LookUpEdit _lkpLista;
        private TableLayoutPanel tlpCeldaNivel;
        private LabelControl lblNivel;
        private LookUpEdit _lkpNivel;
        private TableLayoutPanel tlpCeldaCategoria;
        private LabelControl lblCategoria;
        private CheckedComboBoxEdit _cboCategoria;
        private TableLayoutPanel tlpCeldaFamilia;
        private LabelControl lblFamilia;
        private CheckedComboBoxEdit _cboFamilia;
        private TableLayoutPanel tlpCeldaSubfamilia;
        private LabelControl lblSubfamilia;
        private CheckedComboBoxEdit _cboSubfamilia;
        private TableLayoutPanel tlpCeldaTipo;
        private LabelControl lblTipo;
        private CheckedComboBoxEdit _cboTipo;
        private TableLayoutPanel tlpCeldaProveedor;
        private LabelControl lblProveedor;
        private CheckedComboBoxEdit _cboProveedor;
        private TableLayoutPanel tlpCeldaBuscar;
        private LabelControl lblBuscar;
        private TextEdit _txtBuscar;
        private SimpleButton btnCargar;
        private FlowLayoutPanel flpAcciones;
        private TableLayoutPanel tlpCeldaMargen;
        private LabelControl _lblMargenObjetivo;
        private SpinEdit _spnMargen;
        private TableLayoutPanel tlpCeldaAlcance;
        private LabelControl lblAlcance;
        private ComboBoxEdit _cboAlcance;
        private SimpleButton btnSugerir;
        private TableLayoutPanel tlpCeldaRedondeo;
        private CheckEdit _chkRedondear;
        private LabelControl lblFactor;
        private ComboBoxEdit _cboFactor;
        private RadioGroup _rgModo;
        private LabelControl _lblInfo;
        private GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;
        private RepositoryItemSpinEdit _repEdit;
        private FlowLayoutPanel flpBotones;
        private SimpleButton btnCerrar;
        private SimpleButton btnDeshacer;
        private SimpleButton btnGuardar;
        private SimpleButton btnExportar;
        private SimpleButton btnImportar;

        /// <summary>
        /// Releases the designer component container, if one was created, before the base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout: filter row at the top, then the action row, the info label, the grid,
        /// and the buttons at the bottom. Grid rows are checked with checkboxes
        /// (CheckBoxRowSelect), and those checks are the selection that Guardar, Suggest and the
        /// import use. The button and grid events are also wired here.
        /// </summary>
        private void InitializeComponent()
        {
            flpFiltros = new FlowLayoutPanel();
            tlpCeldaLista = new TableLayoutPanel();
            lblLista = new LabelControl();
            _lkpLista = new LookUpEdit();
            tlpCeldaNivel = new TableLayoutPanel();
            lblNivel = new LabelControl();
            _lkpNivel = new LookUpEdit();
            tlpCeldaCategoria = new TableLayoutPanel();
            lblCategoria = new LabelControl();
            _cboCategoria = new CheckedComboBoxEdit();
            tlpCeldaFamilia = new TableLayoutPanel();
            lblFamilia = new LabelControl();
            _cboFamilia = new CheckedComboBoxEdit();
            tlpCeldaSubfamilia = new TableLayoutPanel();
            lblSubfamilia = new LabelControl();
            _cboSubfamilia = new CheckedComboBoxEdit();
            tlpCeldaTipo = new TableLayoutPanel();
            lblTipo = new LabelControl();
            _cboTipo = new CheckedComboBoxEdit();
            tlpCeldaProveedor = new TableLayoutPanel();
            lblProveedor = new LabelControl();
            _cboProveedor = new CheckedComboBoxEdit();
            tlpCeldaBuscar = new TableLayoutPanel();
            lblBuscar = new LabelControl();
            _txtBuscar = new TextEdit();
            btnCargar = new SimpleButton();
            flpAcciones = new FlowLayoutPanel();
            tlpCeldaMargen = new TableLayoutPanel();
            _lblMargenObjetivo = new LabelControl();
            _spnMargen = new SpinEdit();
            tlpCeldaAlcance = new TableLayoutPanel();
            lblAlcance = new LabelControl();
            _cboAlcance = new ComboBoxEdit();
            btnSugerir = new SimpleButton();
            tlpCeldaRedondeo = new TableLayoutPanel();
            _chkRedondear = new CheckEdit();
            lblFactor = new LabelControl();
            _cboFactor = new ComboBoxEdit();
            _rgModo = new RadioGroup();
            _lblInfo = new LabelControl();
            _grid = new GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            _repEdit = new RepositoryItemSpinEdit();
            flpBotones = new FlowLayoutPanel();
            btnCerrar = new SimpleButton();
            btnDeshacer = new SimpleButton();
            btnGuardar = new SimpleButton();
            btnExportar = new SimpleButton();
            btnImportar = new SimpleButton();
            flpFiltros.SuspendLayout();
            tlpCeldaLista.SuspendLayout();
            ((ISupportInitialize)_lkpLista.Properties).BeginInit();
            tlpCeldaNivel.SuspendLayout();
            ((ISupportInitialize)_lkpNivel.Properties).BeginInit();
            tlpCeldaCategoria.SuspendLayout();
            ((ISupportInitialize)_cboCategoria.Properties).BeginInit();
            tlpCeldaFamilia.SuspendLayout();
            ((ISupportInitialize)_cboFamilia.Properties).BeginInit();
            tlpCeldaSubfamilia.SuspendLayout();
            ((ISupportInitialize)_cboSubfamilia.Properties).BeginInit();
            tlpCeldaTipo.SuspendLayout();
            ((ISupportInitialize)_cboTipo.Properties).BeginInit();
            tlpCeldaProveedor.SuspendLayout();
            ((ISupportInitialize)_cboProveedor.Properties).BeginInit();
            tlpCeldaBuscar.SuspendLayout();
            ((ISupportInitialize)_txtBuscar.Properties).BeginInit();
            flpAcciones.SuspendLayout();
            tlpCeldaMargen.SuspendLayout();
            ((ISupportInitialize)_spnMargen.Properties).BeginInit();
            tlpCeldaAlcance.SuspendLayout();
            ((ISupportInitialize)_cboAlcance.Properties).BeginInit();
            tlpCeldaRedondeo.SuspendLayout();
            ((ISupportInitialize)_chkRedondear.Properties).BeginInit();
            ((ISupportInitialize)_cboFactor.Properties).BeginInit();
            ((ISupportInitialize)_rgModo.Properties).BeginInit();
            ((ISupportInitialize)_grid).BeginInit();
            ((ISupportInitialize)_view).BeginInit();
            ((ISupportInitialize)_repEdit).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();
            //
            // flpFiltros
            //
            flpFiltros.AutoSize = true;
            flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpFiltros.Controls.Add(tlpCeldaLista);
            flpFiltros.Controls.Add(tlpCeldaNivel);
            flpFiltros.Controls.Add(tlpCeldaCategoria);
            flpFiltros.Controls.Add(tlpCeldaFamilia);
            flpFiltros.Controls.Add(tlpCeldaSubfamilia);
            flpFiltros.Controls.Add(tlpCeldaTipo);
            flpFiltros.Controls.Add(tlpCeldaProveedor);
            flpFiltros.Controls.Add(tlpCeldaBuscar);
            flpFiltros.Controls.Add(btnCargar);
            flpFiltros.Dock = DockStyle.Top;
            flpFiltros.Name = "flpFiltros";
            flpFiltros.Padding = new Padding(6, 4, 6, 0);
            flpFiltros.TabIndex = 0;
            //
            // tlpCeldaLista
            //
            tlpCeldaLista.Anchor = AnchorStyles.Left;
            tlpCeldaLista.AutoSize = true;
            tlpCeldaLista.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaLista.ColumnCount = 2;
            tlpCeldaLista.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaLista.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaLista.Controls.Add(lblLista, 0, 0);
            tlpCeldaLista.Controls.Add(_lkpLista, 1, 0);
            tlpCeldaLista.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaLista.Name = "tlpCeldaLista";
            tlpCeldaLista.RowCount = 1;
            tlpCeldaLista.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaLista.TabIndex = 0;
            //
            // lblLista
            //
            lblLista.Anchor = AnchorStyles.Left;
            lblLista.Margin = new Padding(0, 3, 6, 3);
            lblLista.Name = "lblLista";
            lblLista.TabIndex = 0;
            lblLista.Text = "Lista de precios:";
            //
            // _lkpLista
            //
            _lkpLista.Anchor = AnchorStyles.Left;
            _lkpLista.Margin = new Padding(0, 3, 0, 3);
            _lkpLista.Name = "_lkpLista";
            _lkpLista.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _lkpLista.Properties.DisplayMember = "Nombre";
            _lkpLista.Properties.NullText = "(Seleccione lista)";
            _lkpLista.Properties.ShowFooter = false;
            _lkpLista.Properties.ShowHeader = false;
            _lkpLista.Properties.ValueMember = "IdListaPrecio";
            _lkpLista.Size = new Size(190, 20);
            _lkpLista.TabIndex = 1;
            //
            // tlpCeldaNivel
            //
            tlpCeldaNivel.Anchor = AnchorStyles.Left;
            tlpCeldaNivel.AutoSize = true;
            tlpCeldaNivel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaNivel.ColumnCount = 2;
            tlpCeldaNivel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaNivel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaNivel.Controls.Add(lblNivel, 0, 0);
            tlpCeldaNivel.Controls.Add(_lkpNivel, 1, 0);
            tlpCeldaNivel.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaNivel.Name = "tlpCeldaNivel";
            tlpCeldaNivel.RowCount = 1;
            tlpCeldaNivel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaNivel.TabIndex = 1;
            //
            // lblNivel
            //
            lblNivel.Anchor = AnchorStyles.Left;
            lblNivel.Margin = new Padding(0, 3, 6, 3);
            lblNivel.Name = "lblNivel";
            lblNivel.TabIndex = 0;
            lblNivel.Text = "Nivel:";
            //
            // _lkpNivel
            //
            _lkpNivel.Anchor = AnchorStyles.Left;
            _lkpNivel.Margin = new Padding(0, 3, 0, 3);
            _lkpNivel.Name = "_lkpNivel";
            _lkpNivel.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _lkpNivel.Properties.DisplayMember = "Texto";
            _lkpNivel.Properties.NullText = "1";
            _lkpNivel.Properties.ShowFooter = false;
            _lkpNivel.Properties.ShowHeader = false;
            _lkpNivel.Properties.ValueMember = "Nivel";
            _lkpNivel.Size = new Size(80, 20);
            _lkpNivel.TabIndex = 1;
            //
            // tlpCeldaCategoria
            //
            tlpCeldaCategoria.Anchor = AnchorStyles.Left;
            tlpCeldaCategoria.AutoSize = true;
            tlpCeldaCategoria.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaCategoria.ColumnCount = 2;
            tlpCeldaCategoria.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaCategoria.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaCategoria.Controls.Add(lblCategoria, 0, 0);
            tlpCeldaCategoria.Controls.Add(_cboCategoria, 1, 0);
            tlpCeldaCategoria.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaCategoria.Name = "tlpCeldaCategoria";
            tlpCeldaCategoria.RowCount = 1;
            tlpCeldaCategoria.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaCategoria.TabIndex = 2;
            //
            // lblCategoria
            //
            lblCategoria.Anchor = AnchorStyles.Left;
            lblCategoria.Margin = new Padding(0, 3, 6, 3);
            lblCategoria.Name = "lblCategoria";
            lblCategoria.TabIndex = 0;
            lblCategoria.Text = "Categoría:";
            //
            // _cboCategoria
            //
            _cboCategoria.Anchor = AnchorStyles.Left;
            _cboCategoria.Margin = new Padding(0, 3, 0, 3);
            _cboCategoria.Name = "_cboCategoria";
            _cboCategoria.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _cboCategoria.Size = new Size(170, 20);
            _cboCategoria.TabIndex = 1;
            //
            // tlpCeldaFamilia
            //
            tlpCeldaFamilia.Anchor = AnchorStyles.Left;
            tlpCeldaFamilia.AutoSize = true;
            tlpCeldaFamilia.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaFamilia.ColumnCount = 2;
            tlpCeldaFamilia.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaFamilia.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaFamilia.Controls.Add(lblFamilia, 0, 0);
            tlpCeldaFamilia.Controls.Add(_cboFamilia, 1, 0);
            tlpCeldaFamilia.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaFamilia.Name = "tlpCeldaFamilia";
            tlpCeldaFamilia.RowCount = 1;
            tlpCeldaFamilia.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaFamilia.TabIndex = 3;
            //
            // lblFamilia
            //
            lblFamilia.Anchor = AnchorStyles.Left;
            lblFamilia.Margin = new Padding(0, 3, 6, 3);
            lblFamilia.Name = "lblFamilia";
            lblFamilia.TabIndex = 0;
            lblFamilia.Text = "Familia:";
            //
            // _cboFamilia
            //
            _cboFamilia.Anchor = AnchorStyles.Left;
            _cboFamilia.Margin = new Padding(0, 3, 0, 3);
            _cboFamilia.Name = "_cboFamilia";
            _cboFamilia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _cboFamilia.Size = new Size(150, 20);
            _cboFamilia.TabIndex = 1;
            //
            // tlpCeldaSubfamilia
            //
            tlpCeldaSubfamilia.Anchor = AnchorStyles.Left;
            tlpCeldaSubfamilia.AutoSize = true;
            tlpCeldaSubfamilia.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaSubfamilia.ColumnCount = 2;
            tlpCeldaSubfamilia.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaSubfamilia.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaSubfamilia.Controls.Add(lblSubfamilia, 0, 0);
            tlpCeldaSubfamilia.Controls.Add(_cboSubfamilia, 1, 0);
            tlpCeldaSubfamilia.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaSubfamilia.Name = "tlpCeldaSubfamilia";
            tlpCeldaSubfamilia.RowCount = 1;
            tlpCeldaSubfamilia.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaSubfamilia.TabIndex = 4;
            //
            // lblSubfamilia
            //
            lblSubfamilia.Anchor = AnchorStyles.Left;
            lblSubfamilia.Margin = new Padding(0, 3, 6, 3);
            lblSubfamilia.Name = "lblSubfamilia";
            lblSubfamilia.TabIndex = 0;
            lblSubfamilia.Text = "Subfamilia:";
            //
            // _cboSubfamilia
            //
            _cboSubfamilia.Anchor = AnchorStyles.Left;
            _cboSubfamilia.Margin = new Padding(0, 3, 0, 3);
            _cboSubfamilia.Name = "_cboSubfamilia";
            _cboSubfamilia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _cboSubfamilia.Size = new Size(150, 20);
            _cboSubfamilia.TabIndex = 1;
            //
            // tlpCeldaTipo
            //
            tlpCeldaTipo.Anchor = AnchorStyles.Left;
            tlpCeldaTipo.AutoSize = true;
            tlpCeldaTipo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaTipo.ColumnCount = 2;
            tlpCeldaTipo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaTipo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaTipo.Controls.Add(lblTipo, 0, 0);
            tlpCeldaTipo.Controls.Add(_cboTipo, 1, 0);
            tlpCeldaTipo.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaTipo.Name = "tlpCeldaTipo";
            tlpCeldaTipo.RowCount = 1;
            tlpCeldaTipo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaTipo.TabIndex = 5;
            //
            // lblTipo
            //
            lblTipo.Anchor = AnchorStyles.Left;
            lblTipo.Margin = new Padding(0, 3, 6, 3);
            lblTipo.Name = "lblTipo";
            lblTipo.TabIndex = 0;
            lblTipo.Text = "Tipo:";
            //
            // _cboTipo
            //
            _cboTipo.Anchor = AnchorStyles.Left;
            _cboTipo.Margin = new Padding(0, 3, 0, 3);
            _cboTipo.Name = "_cboTipo";
            _cboTipo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _cboTipo.Properties.NullText = "(Todos los tipos)";
            _cboTipo.Size = new Size(170, 20);
            _cboTipo.TabIndex = 1;
            //
            // tlpCeldaProveedor
            //
            tlpCeldaProveedor.Anchor = AnchorStyles.Left;
            tlpCeldaProveedor.AutoSize = true;
            tlpCeldaProveedor.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaProveedor.ColumnCount = 2;
            tlpCeldaProveedor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaProveedor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaProveedor.Controls.Add(lblProveedor, 0, 0);
            tlpCeldaProveedor.Controls.Add(_cboProveedor, 1, 0);
            tlpCeldaProveedor.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaProveedor.Name = "tlpCeldaProveedor";
            tlpCeldaProveedor.RowCount = 1;
            tlpCeldaProveedor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaProveedor.TabIndex = 6;
            //
            // lblProveedor
            //
            lblProveedor.Anchor = AnchorStyles.Left;
            lblProveedor.Margin = new Padding(0, 3, 6, 3);
            lblProveedor.Name = "lblProveedor";
            lblProveedor.TabIndex = 0;
            lblProveedor.Text = "Proveedor:";
            //
            // _cboProveedor
            //
            _cboProveedor.Anchor = AnchorStyles.Left;
            _cboProveedor.Margin = new Padding(0, 3, 0, 3);
            _cboProveedor.Name = "_cboProveedor";
            _cboProveedor.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _cboProveedor.Size = new Size(180, 20);
            _cboProveedor.TabIndex = 1;
            //
            // tlpCeldaBuscar
            //
            tlpCeldaBuscar.Anchor = AnchorStyles.Left;
            tlpCeldaBuscar.AutoSize = true;
            tlpCeldaBuscar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaBuscar.ColumnCount = 2;
            tlpCeldaBuscar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaBuscar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaBuscar.Controls.Add(lblBuscar, 0, 0);
            tlpCeldaBuscar.Controls.Add(_txtBuscar, 1, 0);
            tlpCeldaBuscar.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaBuscar.Name = "tlpCeldaBuscar";
            tlpCeldaBuscar.RowCount = 1;
            tlpCeldaBuscar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaBuscar.TabIndex = 7;
            //
            // lblBuscar
            //
            lblBuscar.Anchor = AnchorStyles.Left;
            lblBuscar.Margin = new Padding(0, 3, 6, 3);
            lblBuscar.Name = "lblBuscar";
            lblBuscar.TabIndex = 0;
            lblBuscar.Text = "Clave/Nombre:";
            //
            // _txtBuscar
            //
            _txtBuscar.Anchor = AnchorStyles.Left;
            _txtBuscar.Margin = new Padding(0, 3, 0, 3);
            _txtBuscar.Name = "_txtBuscar";
            _txtBuscar.Properties.NullValuePrompt = "Buscar por clave o nombre…";
            _txtBuscar.Size = new Size(210, 20);
            _txtBuscar.TabIndex = 1;
            //
            // btnCargar
            //
            btnCargar.Anchor = AnchorStyles.Left;
            btnCargar.Margin = new Padding(0, 3, 12, 3);
            btnCargar.Name = "btnCargar";
            btnCargar.Size = new Size(110, 28);
            btnCargar.TabIndex = 8;
            btnCargar.Text = "Cargar";
            btnCargar.Click += btnCargar_Click;
            //
            // flpAcciones
            //
            flpAcciones.AutoSize = true;
            flpAcciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpAcciones.Controls.Add(tlpCeldaMargen);
            flpAcciones.Controls.Add(tlpCeldaAlcance);
            flpAcciones.Controls.Add(btnSugerir);
            flpAcciones.Controls.Add(tlpCeldaRedondeo);
            flpAcciones.Controls.Add(_rgModo);
            flpAcciones.Dock = DockStyle.Top;
            flpAcciones.Name = "flpAcciones";
            flpAcciones.Padding = new Padding(6, 0, 6, 2);
            flpAcciones.TabIndex = 1;
            //
            // tlpCeldaMargen
            //
            tlpCeldaMargen.Anchor = AnchorStyles.Left;
            tlpCeldaMargen.AutoSize = true;
            tlpCeldaMargen.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaMargen.ColumnCount = 2;
            tlpCeldaMargen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaMargen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaMargen.Controls.Add(_lblMargenObjetivo, 0, 0);
            tlpCeldaMargen.Controls.Add(_spnMargen, 1, 0);
            tlpCeldaMargen.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaMargen.Name = "tlpCeldaMargen";
            tlpCeldaMargen.RowCount = 1;
            tlpCeldaMargen.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaMargen.TabIndex = 0;
            //
            // _lblMargenObjetivo
            //
            _lblMargenObjetivo.Anchor = AnchorStyles.Left;
            _lblMargenObjetivo.Margin = new Padding(0, 3, 6, 3);
            _lblMargenObjetivo.Name = "_lblMargenObjetivo";
            _lblMargenObjetivo.TabIndex = 0;
            _lblMargenObjetivo.Text = "Utilidad objetivo %:";
            //
            // _spnMargen
            //
            _spnMargen.Anchor = AnchorStyles.Left;
            _spnMargen.EditValue = 30m;
            _spnMargen.Margin = new Padding(0, 3, 0, 3);
            _spnMargen.Name = "_spnMargen";
            _spnMargen.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _spnMargen.Properties.IsFloatValue = true;
            _spnMargen.Properties.MaskSettings.Set("mask", "n2");
            _spnMargen.Properties.MaxValue = 100000m;
            _spnMargen.Properties.MinValue = 0m;
            _spnMargen.Size = new Size(80, 20);
            _spnMargen.TabIndex = 1;
            //
            // tlpCeldaAlcance
            //
            tlpCeldaAlcance.Anchor = AnchorStyles.Left;
            tlpCeldaAlcance.AutoSize = true;
            tlpCeldaAlcance.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaAlcance.ColumnCount = 2;
            tlpCeldaAlcance.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaAlcance.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaAlcance.Controls.Add(lblAlcance, 0, 0);
            tlpCeldaAlcance.Controls.Add(_cboAlcance, 1, 0);
            tlpCeldaAlcance.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaAlcance.Name = "tlpCeldaAlcance";
            tlpCeldaAlcance.RowCount = 1;
            tlpCeldaAlcance.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaAlcance.TabIndex = 1;
            //
            // lblAlcance
            //
            lblAlcance.Anchor = AnchorStyles.Left;
            lblAlcance.Margin = new Padding(0, 3, 6, 3);
            lblAlcance.Name = "lblAlcance";
            lblAlcance.TabIndex = 0;
            lblAlcance.Text = "Alcance:";
            //
            // _cboAlcance
            //
            _cboAlcance.Anchor = AnchorStyles.Left;
            _cboAlcance.EditValue = "Selección";
            _cboAlcance.Margin = new Padding(0, 3, 0, 3);
            _cboAlcance.Name = "_cboAlcance";
            _cboAlcance.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _cboAlcance.Properties.Items.AddRange(new object[] { "Selección", "Todas", "Solo sin precio" });
            _cboAlcance.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            _cboAlcance.Size = new Size(140, 20);
            _cboAlcance.TabIndex = 1;
            //
            // btnSugerir
            //
            btnSugerir.Anchor = AnchorStyles.Left;
            btnSugerir.Margin = new Padding(0, 3, 18, 3);
            btnSugerir.Name = "btnSugerir";
            btnSugerir.Size = new Size(180, 28);
            btnSugerir.TabIndex = 2;
            btnSugerir.Text = "Sugerir precio por margen";
            btnSugerir.Click += btnSugerir_Click;
            //
            // tlpCeldaRedondeo
            //
            tlpCeldaRedondeo.Anchor = AnchorStyles.Left;
            tlpCeldaRedondeo.AutoSize = true;
            tlpCeldaRedondeo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaRedondeo.ColumnCount = 3;
            tlpCeldaRedondeo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaRedondeo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaRedondeo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaRedondeo.Controls.Add(_chkRedondear, 0, 0);
            tlpCeldaRedondeo.Controls.Add(lblFactor, 1, 0);
            tlpCeldaRedondeo.Controls.Add(_cboFactor, 2, 0);
            tlpCeldaRedondeo.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaRedondeo.Name = "tlpCeldaRedondeo";
            tlpCeldaRedondeo.RowCount = 1;
            tlpCeldaRedondeo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaRedondeo.TabIndex = 3;
            //
            // _chkRedondear
            //
            _chkRedondear.Anchor = AnchorStyles.Left;
            _chkRedondear.Margin = new Padding(0, 3, 12, 3);
            _chkRedondear.Name = "_chkRedondear";
            _chkRedondear.Properties.Caption = "Redondear";
            _chkRedondear.Size = new Size(90, 20);
            _chkRedondear.TabIndex = 0;
            _chkRedondear.CheckedChanged += _chkRedondear_CheckedChanged;
            //
            // lblFactor
            //
            lblFactor.Anchor = AnchorStyles.Left;
            lblFactor.Margin = new Padding(0, 3, 6, 3);
            lblFactor.Name = "lblFactor";
            lblFactor.TabIndex = 1;
            lblFactor.Text = "Factor:";
            //
            // _cboFactor
            //
            _cboFactor.Anchor = AnchorStyles.Left;
            _cboFactor.EditValue = "1.00";
            _cboFactor.Enabled = false;
            _cboFactor.Margin = new Padding(0, 3, 0, 3);
            _cboFactor.Name = "_cboFactor";
            _cboFactor.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _cboFactor.Properties.Items.AddRange(new object[] { "0.10", "0.50", "1.00", "5.00" });
            _cboFactor.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            _cboFactor.Size = new Size(74, 20);
            _cboFactor.TabIndex = 2;
            //
            // _rgModo
            //
            _rgModo.Anchor = AnchorStyles.Left;
            _rgModo.EditValue = "CERCANO";
            _rgModo.Enabled = false;
            _rgModo.Margin = new Padding(0, 3, 12, 3);
            _rgModo.Name = "_rgModo";
            _rgModo.Properties.GlyphAlignment = HorzAlignment.Near;
            _rgModo.Properties.Items.AddRange(new RadioGroupItem[]
            {
                new RadioGroupItem("CERCANO", "Cercano"),
                new RadioGroupItem("ARRIBA", "Arriba"),
                new RadioGroupItem("T90", ".90"),
                new RadioGroupItem("T99", ".99")
            });
            _rgModo.Size = new Size(296, 26);
            _rgModo.TabIndex = 4;
            //
            // _lblInfo
            //
            _lblInfo.Appearance.Options.UseTextOptions = true;
            _lblInfo.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            _lblInfo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblInfo.Dock = DockStyle.Top;
            _lblInfo.Name = "_lblInfo";
            _lblInfo.Padding = new Padding(10, 2, 10, 4);
            _lblInfo.TabIndex = 2;
            _lblInfo.Text = "Elija la lista de precios y los filtros, y presione «Cargar».";
            //
            // _grid
            //
            _grid.Dock = DockStyle.Fill;
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.RepositoryItems.AddRange(new RepositoryItem[] { _repEdit });
            _grid.TabIndex = 3;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
            //
            // _view
            //
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = true;
            _view.OptionsSelection.MultiSelect = true;
            _view.OptionsSelection.MultiSelectMode = DevExpress.XtraGrid.Views.Grid.GridMultiSelectMode.CheckBoxRowSelect;
            _view.OptionsView.ColumnAutoWidth = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.CellValueChanged += View_CellValueChanged;
            _view.RowStyle += View_RowStyle;
            _view.ValidatingEditor += View_ValidatingEditor;
            //
            // _repEdit
            //
            _repEdit.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _repEdit.MaskSettings.Set("mask", "n2");
            _repEdit.MaxValue = 100000000m;
            _repEdit.MinValue = 0m;
            _repEdit.Name = "_repEdit";
            //
            // flpBotones
            //
            flpBotones.AutoSize = true;
            flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpBotones.Controls.Add(btnCerrar);
            flpBotones.Controls.Add(btnDeshacer);
            flpBotones.Controls.Add(btnGuardar);
            flpBotones.Controls.Add(btnExportar);
            flpBotones.Controls.Add(btnImportar);
            flpBotones.Dock = DockStyle.Bottom;
            flpBotones.FlowDirection = FlowDirection.RightToLeft;
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new Padding(6, 4, 6, 6);
            flpBotones.TabIndex = 4;
            //
            // btnCerrar
            //
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(80, 28);
            btnCerrar.TabIndex = 4;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            //
            // btnDeshacer
            //
            btnDeshacer.Name = "btnDeshacer";
            btnDeshacer.Size = new Size(158, 28);
            btnDeshacer.TabIndex = 3;
            btnDeshacer.Text = "Deshacer último lote";
            btnDeshacer.Click += btnDeshacer_Click;
            //
            // btnGuardar
            //
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(90, 28);
            btnGuardar.TabIndex = 2;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += btnGuardar_Click;
            //
            // btnExportar
            //
            btnExportar.Name = "btnExportar";
            btnExportar.Size = new Size(112, 28);
            btnExportar.TabIndex = 1;
            btnExportar.Text = "Exportar Excel";
            btnExportar.Click += btnExportar_Click;
            //
            // btnImportar
            //
            btnImportar.Name = "btnImportar";
            btnImportar.Size = new Size(108, 28);
            btnImportar.TabIndex = 0;
            btnImportar.Text = "Importar TXT";
            btnImportar.Click += btnImportar_Click;
            //
            // FrmModuloPrecios
            //
            ClientSize = new Size(1080, 680);
            Controls.Add(_grid);
            Controls.Add(flpBotones);
            Controls.Add(_lblInfo);
            Controls.Add(flpAcciones);
            Controls.Add(flpFiltros);
            MinimumSize = new Size(640, 440);
            Name = "FrmModuloPrecios";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Actualizar precios";
            flpFiltros.ResumeLayout(false);
            flpFiltros.PerformLayout();
            tlpCeldaLista.ResumeLayout(false);
            tlpCeldaLista.PerformLayout();
            ((ISupportInitialize)_lkpLista.Properties).EndInit();
            tlpCeldaNivel.ResumeLayout(false);
            tlpCeldaNivel.PerformLayout();
            ((ISupportInitialize)_lkpNivel.Properties).EndInit();
            tlpCeldaCategoria.ResumeLayout(false);
            tlpCeldaCategoria.PerformLayout();
            ((ISupportInitialize)_cboCategoria.Properties).EndInit();
            tlpCeldaFamilia.ResumeLayout(false);
            tlpCeldaFamilia.PerformLayout();
            ((ISupportInitialize)_cboFamilia.Properties).EndInit();
            tlpCeldaSubfamilia.ResumeLayout(false);
            tlpCeldaSubfamilia.PerformLayout();
            ((ISupportInitialize)_cboSubfamilia.Properties).EndInit();
            tlpCeldaTipo.ResumeLayout(false);
            tlpCeldaTipo.PerformLayout();
            ((ISupportInitialize)_cboTipo.Properties).EndInit();
            tlpCeldaProveedor.ResumeLayout(false);
            tlpCeldaProveedor.PerformLayout();
            ((ISupportInitialize)_cboProveedor.Properties).EndInit();
            tlpCeldaBuscar.ResumeLayout(false);
            tlpCeldaBuscar.PerformLayout();
            ((ISupportInitialize)_txtBuscar.Properties).EndInit();
            flpAcciones.ResumeLayout(false);
            flpAcciones.PerformLayout();
            tlpCeldaMargen.ResumeLayout(false);
            tlpCeldaMargen.PerformLayout();
            ((ISupportInitialize)_spnMargen.Properties).EndInit();
            tlpCeldaAlcance.ResumeLayout(false);
            tlpCeldaAlcance.PerformLayout();
            ((ISupportInitialize)_cboAlcance.Properties).EndInit();
            tlpCeldaRedondeo.ResumeLayout(false);
            tlpCeldaRedondeo.PerformLayout();
            ((ISupportInitialize)_chkRedondear.Properties).EndInit();
            ((ISupportInitialize)_cboFactor.Properties).EndInit();
            ((ISupportInitialize)_rgModo.Properties).EndInit();
            ((ISupportInitialize)_grid).EndInit();
            ((ISupportInitialize)_view).EndInit();
            ((ISupportInitialize)_repEdit).EndInit();
            flpBotones.ResumeLayout(false);
            flpBotones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
