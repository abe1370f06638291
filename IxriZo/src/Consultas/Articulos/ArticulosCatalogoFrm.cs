using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Layout;
using IxriZo.Articulos;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Drawing.Drawing2D;

namespace IxriZo.Consultas.Articulos
{
    /// <summary>
    /// Catálogo de Artículos: una tarjeta por artículo (y almacén), con
    /// filtros por Categoría / Familia / Subfamilia y búsqueda por
    /// Clave / Nombre / Descripción. Solo consulta — no modifica nada.
    /// Incluye una cuadrícula imprimible con las fotos, agrupada a
    /// elección, que se puede exportar a PDF.
    ///
    /// Carga defensiva: el SELECT se arma leyendo antes el esquema real
    /// (tablas/columnas presentes), porque las bases de clientes difieren.
    /// </summary>
    public partial class ArticulosCatalogoFrm : XtraForm
    {
        private const string TituloCuadricula = "Catálogo de Artículos — Cuadrícula";
        private const string TextoInicial = "Cargando el catálogo…";

        /// <summary>Lado de la foto en la cuadrícula impresa/PDF: más
        /// grande que la miniatura de 150 px de las tarjetas, para que al
        /// exportar a PDF las fotos no se vean borrosas.</summary>
        private const int TAMANO_IMG_IMPRESION = 1600;

        /// <summary>Cancela la carga de fotos en background al cerrar/navegar.</summary>
        private CancellationTokenSource? _imgCts;

        /// <summary>Evita recargas concurrentes si el usuario presiona
        /// Buscar varias veces mientras se está procesando.</summary>
        private bool _ocupado;

        // Datasets de catálogo para los ComboBox (hot-swap al abrir).
        private DataTable _dtCat = new DataTable();
        private DataTable _dtFam = new DataTable();
        private DataTable _dtSub = new DataTable();

        // Esquema detectado en la BD actual (cacheado tras la 1ª lectura).
        private Esquema? _esquema;

        public ArticulosCatalogoFrm()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Al abrir: nada pintado todavía — se piden los CATÁLOGOS
            // de categorías/familias/subfamilias en background y los
            // ComboBox se rellenan cuando llegan; recién después se
            // dispara la consulta inicial.
            RellenarCombo(cmbCat, _dtCat);
            RellenarCombo(cmbFam, _dtFam);
            RellenarCombo(cmbSub, _dtSub);
            // Reflujo por si la ventana abre más angosta que los filtros.
            UiReflujo.ScrollCuandoNoCabe(this, 180);
            Pie(TextoInicial, false);
        }

        private async void ArticulosCatalogoFrm_Load(object? sender, EventArgs e)
        {
            bool filtrosListos = false;
            _ocupado = true;
            PonerOcupado(true);
            Pie("Cargando las categorías, las familias y las subfamilias…", false);

            try
            {
                // ADO.NET bloqueante: en background con conexión propia.
                var cats = await Task.Run(() => LeerCatalogos());
                // The form can be closed while the background read runs. After each await,
                // IsDisposed is checked before touching any control.
                if (IsDisposed) return;

                _dtCat = cats.Categorias;
                _dtFam = cats.Familias;
                _dtSub = cats.Subfamilias;
                RellenarCombo(cmbCat, _dtCat);
                RellenarCombo(cmbFam, _dtFam);
                RellenarCombo(cmbSub, _dtSub);
                filtrosListos = true;
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                var folio = Diagnostico.ErroresUi.Mostrar(
                    this, "ArticulosCatalogoFrm.Load",
                    "No se pudieron cargar las categorías, las familias y las subfamilias del filtro.",
                    ex);
                Pie("No se pudieron cargar los filtros (folio " + folio + "). " +
                    "Revise la conexión y vuelva a abrir la ventana; «Buscar» consulta el catálogo sin ellos.",
                    alerta: true);
            }
            finally
            {
                // The flag is released before the initial Consultar. Consultar returns immediately
                // while _ocupado is true.
                _ocupado = false;
                if (!IsDisposed) PonerOcupado(false);
            }

            // The first query runs only when the filter lists loaded. On failure the user is told
            // to press Buscar instead.
            if (filtrosListos && !IsDisposed)
                Consultar();
        }

        private void ArticulosCatalogoFrm_FormClosed(object? sender, FormClosedEventArgs e)
        {
            // Stops the photo load so no batch is posted to a closed form.
            CancelarImgCarga();
        }

        /// <summary>Catálogos del filtro (Categorias / Familias /
        /// Subfamilias). Conexión propia; se ejecuta en background.</summary>
        private static Catalogos LeerCatalogos()
        {
            using var cnn = SqlConnectionFactory.OpenNew("LeerCatalogos");
            return new Catalogos(
                ObtenerComboTabla(cnn, "Categorias", "IdCategoria", "Nombre"),
                ObtenerComboTabla(cnn, "Familias", "IdFamilia", "Nombre"),
                ObtenerComboTabla(cnn, "Subfamilias", "IdSubfamilia", "Nombre"));
        }

        /// <summary>
        /// Lee (Id, Nombre) de una tabla catálogo si existe (solo las
        /// activas si la tabla tiene columna Activo). Devuelve tabla
        /// vacía si la tabla no está.
        /// </summary>
        private static DataTable ObtenerComboTabla(
            SqlConnection cnn, string tabla, string colId, string colNombre)
        {
            if (!TablaExiste(cnn, tabla)) return new DataTable();
            // Si la columna de nombre pedida no existe se usa «nombre».
            var hayNombre = ColExiste(cnn, tabla, colNombre);
            // If the requested name column is absent, a column called «nombre» is assumed. If that
            // is missing too, the query fails and the caller handles the error.
            var colNom = hayNombre ? colNombre : "nombre";
            // Rows with a NULL Activo count as active.
            var whereAct = ColExiste(cnn, tabla, "Activo") ? "WHERE ISNULL(Activo,1)=1" : string.Empty;
            var sql =
                $"SELECT [{colId}] AS Id, ISNULL([{colNom}],'') AS Nombre " +
                $"FROM dbo.[{tabla}] {whereAct} ORDER BY [{colNom}]";
            using var cmd = new SqlCommand(sql, cnn);
            return ConsultaSqlDiag.Llenar(cmd, nameof(ArticulosCatalogoFrm));
        }

        /// <summary>
        /// Rellena el ComboBoxEdit desde una DataTable cuyo primer
        /// valor visible es "(Todos)" y los elementos reales son una
        /// columna Nombre.
        ///
        /// Acepta opcionalmente un <paramref name="dtFiltro"/> para
        /// reemplazar los items mostrados sin tocar el catálogo base —
        /// así la cascada Cat→Fam→Sub puede "ocultar" opciones fuera
        /// de la categoría elegida sin modificar el DataTable maestro.
        /// </summary>
        private static void RellenarCombo(DevExpress.XtraEditors.ComboBoxEdit combo,
                                          DataTable dt, DataTable? dtFiltro = null)
        {
            var source = dtFiltro ?? dt;
            combo.Properties.Items.BeginUpdate();
            combo.Properties.Items.Clear();
            combo.Properties.Items.Add("(Todos)");
            foreach (DataRow r in source.Rows)
                combo.Properties.Items.Add(r["Nombre"]?.ToString() ?? string.Empty);
            combo.Properties.Items.EndUpdate();
            // Setting the index raises SelectedIndexChanged. For cmbCat and cmbFam, that cascades
            // into the child combos.
            combo.SelectedIndex = 0; // (Todos)
        }

        // Cascada Cat → Fam → Sub. La fila "(Todos)" del dtCombo no
        // tiene FKs reales, así que SelectedIndex <= 0 cae en "sin
        // filtro de jerarquía" — los combos hijos quedan con todas
        // sus opciones disponibles.
        private void cmbCat_SelectedIndexChanged(object? sender, EventArgs e) => OnCategoriaChanged();
        private void cmbFam_SelectedIndexChanged(object? sender, EventArgs e) => OnFamiliaChanged();

        private void OnCategoriaChanged()
        {
            if (cmbCat.SelectedIndex <= 0)
            {
                RellenarCombo(cmbFam, _dtFam);
                RellenarCombo(cmbSub, _dtSub);
                return;
            }
            // The id is found by display name in the master table, and the first row with that
            // name wins. A name not found gives 0, and the family list is reset.
            int idCat = BuscarId(_dtCat, cmbCat.Text);
            if (idCat <= 0)
            {
                RellenarCombo(cmbFam, _dtFam);
                return;
            }
            DataTable? hijos;
            try
            {
                // This runs on the UI thread with a short-lived connection.
                using var cnn = SqlConnectionFactory.OpenNew("OnCategoriaChanged");
                hijos = FiltrarHijos(cnn, "Familias", "IdFamilia", "IdCategoria", idCat, "Nombre");
            }
            catch (Exception ex)
            {
                // Falla al filtrar: se enseña la lista sin jerarquía y lo dice.
                Diagnostico.ErroresUi.Mostrar(this, "ArticulosCatalogoFrm.Categoria",
                    "No se pudieron leer las familias de la categoría elegida; " +
                    "la lista enseña todas las familias.", ex);
                // null makes RellenarCombo show the full family list.
                hijos = null;
            }
            RellenarCombo(cmbFam, _dtFam, hijos);
            // Subfamilies go back to their full list whenever the category changes, because the
            // previous family selection no longer applies.
            RellenarCombo(cmbSub, _dtSub);
        }

        private void OnFamiliaChanged()
        {
            if (cmbFam.SelectedIndex <= 0)
            {
                RellenarCombo(cmbSub, _dtSub);
                return;
            }
            int idFam = 0;
            DataTable? hijos = null;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("OnFamiliaChanged");
                // The family id is looked up by name in the database rather than in _dtFam. With
                // duplicate names, TOP 1 picks one of them.
                using (var cmd = new SqlCommand(
                    "SELECT TOP 1 IdFamilia FROM dbo.Familias WHERE Nombre = @N", cnn))
                {
                    cmd.Parameters.AddWithValue("@N", cmbFam.Text);
                    object? sc = cmd.ExecuteScalar();
                    if (sc != null && sc != DBNull.Value) idFam = Convert.ToInt32(sc);
                }
                if (idFam > 0)
                    hijos = FiltrarHijos(cnn, "Subfamilias", "IdSubfamilia", "IdFamilia", idFam, "Nombre");
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "ArticulosCatalogoFrm.Familia",
                    "No se pudieron leer las subfamilias de la familia elegida; " +
                    "la lista enseña todas las subfamilias.", ex);
                RellenarCombo(cmbSub, _dtSub);
                return;
            }

            // A name that does not resolve to an id leaves the subfamily list unfiltered.
            if (idFam <= 0)
            {
                RellenarCombo(cmbSub, _dtSub);
                return;
            }
            RellenarCombo(cmbSub, _dtSub, hijos);
        }

        /// <summary>
        /// Lee (Id, Nombre) de las filas hijas de un padre puntual
        /// (ej. Familias con IdCategoria = X, ordenadas por Nombre).
        /// Devuelve tabla vacía si la tabla/columna no existe.
        /// </summary>
        private static DataTable FiltrarHijos(SqlConnection cnn,
            string tabla, string colId, string colParent, int parentId, string colNombre)
        {
            if (!TablaExiste(cnn, tabla) || !ColExiste(cnn, tabla, colParent))
                return new DataTable();
            var hayNombre = ColExiste(cnn, tabla, colNombre);
            var colNom = hayNombre ? colNombre : "nombre";
            var sql =
                $"SELECT [{colId}] AS Id, ISNULL([{colNom}],'') AS Nombre " +
                $"FROM dbo.[{tabla}] WHERE [{colParent}] = @P ORDER BY [{colNom}]";
            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@P", parentId);
            return ConsultaSqlDiag.Llenar(cmd, nameof(ArticulosCatalogoFrm));
        }

        /// <summary>
        /// Devuelve el campo Id asociado a un Nombre del DataTable.
        /// Devuelve 0 si no se encuentra (caso "(Todos)" o nombre vacío).
        /// </summary>
        private static int BuscarId(DataTable dt, string nombre)
        {
            foreach (DataRow r in dt.Rows)
                if (r["Nombre"]?.ToString() == nombre)
                    return Convert.ToInt32(r["Id"]);
            return 0;
        }

        private void btnLimpiar_Click(object? sender, EventArgs e)
        {
            // Limpiar is ignored while a load is running. Resetting cmbCat also cascades through
            // OnCategoriaChanged.
            if (_ocupado) return;
            cmbCat.SelectedIndex = 0;
            RellenarCombo(cmbFam, _dtFam);
            RellenarCombo(cmbSub, _dtSub);
            txtBuscar.Text = string.Empty;
            Consultar();
        }

        /// <summary>
        /// Buscar and Enter in the search box take the same path, with the same busy check.
        /// </summary>
        private void btnBuscar_Click(object? sender, EventArgs e) => Consultar();
        private void txtBuscar_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            // Suppressing the key stops the Enter from also being handled by the editor.
            e.SuppressKeyPress = true;
            Consultar();
        }

        // ---------------- Cuadrícula de impresión ----------

        private void btnCuadricula_Click(object? sender, EventArgs e) => AbrirVistaCuadricula(exportarDirecto: false);
        /// <summary>
        /// Same build as the preview, but it goes straight to the save dialog.
        /// </summary>
        private void btnExportarPdf_Click(object? sender, EventArgs e) => AbrirVistaCuadricula(exportarDirecto: true);

        /// <summary>Esquema de tablas en background y cacheado; consultas
        /// repetidas (Buscar y vista de cuadrícula) lo reusan sin viajes
        /// extra al servidor.</summary>
        private async Task<Esquema> AsegurarEsquema()
        {
            // The schema is read once per form and reused by both Buscar and the grid view. If the
            // read throws, nothing is cached and the next call tries again.
            if (_esquema != null) return _esquema;
            var esq = await Task.Run(() => LeerEsquema());
            _esquema = esq;
            return esq;
        }

        private async void Consultar()
        {
            // A second press while a query or grid build is running is ignored.
            if (_ocupado) return;

            string cat = cmbCat.SelectedIndex > 0 ? cmbCat.Text : string.Empty;
            string fam = cmbFam.SelectedIndex > 0 ? cmbFam.Text : string.Empty;
            string sub = cmbSub.SelectedIndex > 0 ? cmbSub.Text : string.Empty;
            string buscar = (txtBuscar.Text ?? string.Empty).Trim();

            // Store and warehouse lock are read on the UI thread before going to the background.
            int idTienda = Program.IdTienda;
            string candadoAlm = CandadoExistencia();
            bool acotado = ReporteFiltros.HayCandadoDeFranquicia();

            // Any photo load still running for the previous result is cancelled before the grid
            // gets a new table. This keeps old thumbnails from landing on new rows.
            CancelarImgCarga();
            _ocupado = true;
            PonerOcupado(true);
            Pie("Consultando…", false);
            try
            {
                var esq = await AsegurarEsquema();
                if (IsDisposed) return;

                // SQL + filtros (ADO.NET bloqueante): en background con
                // conexión propia; la grilla viva exige el hilo de UI.
                var res = await Task.Run(() =>
                    LeerCatalogo(esq, cat, fam, sub, buscar, idTienda, candadoAlm));
                if (IsDisposed) return;

                // The grid is bound on the UI thread. Columns are configured after binding because
                // the columns come from the table.
                grid.DataSource = res.Tabla;
                ConfigurarColumnas();
                Pie((res.Tabla.Rows.Count == 0
                        ? "No hay artículos activos con los filtros elegidos."
                        : $"{res.Articulos:N0} artículo(s) en {res.Tabla.Rows.Count:N0} tarjeta(s): " +
                          "una por artículo y almacén.") +
                    (acotado ? " La existencia es solo la de los almacenes de su franquicia." : ""), false);

                // Imagen: el SELECT principal no la carga — va por una
                // consulta ligera después (la grilla pinta primero el
                // texto). Se hace solo si el esquema trae la tabla de
                // imágenes.
                if (esq.TieneImg && res.Tabla.Rows.Count > 0)
                {
                    var dt = res.Tabla;
                    var ids = dt.Rows.Cast<DataRow>()
                                .Select(row => Convert.ToInt32(row["IdArticulo"]))
                                .ToList();
                    // A fresh token per query. CancelarImgCarga above has already cancelled and
                    // released the previous one.
                    _imgCts = new CancellationTokenSource();
                    var token = _imgCts.Token;
                    // The task is not awaited. Its errors are handled inside
                    // CargarImagenesBackground.
                    _ = Task.Run(() => CargarImagenesBackground(dt, ids, token), token);
                }
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                // On failure the grid is cleared so no stale result stays on screen next to the
                // error.
                grid.DataSource = null;
                var folio = Diagnostico.ErroresUi.Mostrar(this, "ArticulosCatalogoFrm.Consultar",
                    "No se pudo consultar el catálogo de artículos.", ex,
                    contexto: $"categoría '{cat}', familia '{fam}', subfamilia '{sub}', " +
                             $"buscar '{buscar}', tienda {idTienda}");
                Pie("No se pudo consultar (folio " + folio + "). " +
                    "Revise la conexión y vuelva a presionar Buscar.", alerta: true);
            }
            finally
            {
                // Released in finally so any exit path, including an early return after close,
                // frees the buttons.
                _ocupado = false;
                if (!IsDisposed) PonerOcupado(false);
            }
        }

        /// <summary>
        /// SELECT principal del catálogo + traducción de los filtros de
        /// la UI a cláusulas y parámetros. Devuelve la tabla y los
        /// artículos únicos. Conexión propia — se ejecuta en background.
        /// </summary>
        private static Consulta LeerCatalogo(Esquema esq, string cat, string fam,
            string sub, string buscar, int idTienda, string candadoAlm)
        {
            var where = ConstruirFiltroWhere(esq, cat, fam, sub, buscar, out var parms);
            PrecioNetoSqlHelper.Fragmentos precio;
            string sql;
            DataTable dt;
            using (var cnn = SqlConnectionFactory.OpenNew("LeerCatalogo"))
            {
                // The price fragments are built on their own short-lived connection, which is
                // closed before the main query opens another.
                precio = PrecioNetoSqlHelper.Construir(
                    cnn, idTienda, aliasArt: "a",
                    colIdArticulo: "IdArticulo", precioFallbackCol: "PrecioVenta");
            }

            // Sin imagen en el resultado principal: la carga ligera
            // (post-consulta) la llena por lote en la columna Imagen.
            sql = $@"
SELECT
    a.IdArticulo,
    CAST(NULL AS VARBINARY(1))  AS Imagen,   -- placeholder; se llena async con la miniatura
    ISNULL(a.Nombre, '')        AS Nombre,
    ISNULL(a.Clave, '')         AS Clave,
    {precio.Expr}                   AS PrecioNeto,
    {esq.ExistExpr}                AS Existencia,
    {esq.AlmExpr}                  AS Almacen,
    {esq.NivelExpr}                AS NivelPrecio,
    {esq.CatExpr}                  AS Categoria,
    {esq.FamExpr}                  AS Familia,
    {esq.SubExpr}                  AS Subfamilia,
    {esq.TiendaExpr}               AS Tienda,
    {esq.ListasExpr}               AS ListasPrecios
FROM dbo.Articulos a{precio.OuterApply}{precio.JoinEsquema}
{esq.CatJoin}
{esq.FamJoin}
{esq.SubJoin}
{JoinExistencia(esq, candadoAlm)}
{esq.AlmJoin}
{esq.TiendaJoin}
WHERE {string.Join(" AND ", where)}
ORDER BY ({esq.CatExpr}), ({esq.FamExpr}), ({esq.SubExpr}), a.Nombre";

            using (var cnn = SqlConnectionFactory.OpenNew("LeerCatalogo"))
            using (var cmd = new SqlCommand(sql, cnn))
            {
                // The filter parameters and the price fragment parameters both go on the same
                // command. Their names must not collide.
                foreach (var (n, vValor) in parms)
                    cmd.Parameters.AddWithValue(n, vValor);
                precio.AgregarParametros(cmd);
                // 60 s, because the price expression and the STRING_AGG subquery per row can make
                // this query slow on large catalogues.
                cmd.CommandTimeout = 60;

                dt = ConsultaSqlDiag.Llenar(cmd, nameof(ArticulosCatalogoFrm));
            }

            // La columna Imagen se redefine como object para que la carga
            // ligera le asigne la miniatura (la placeholder es VARBINARY).
            // Al agregar la columna el ordinal cae al final — se mueve a
            // la posición de la placeholder para no correr las demás.
            if (dt.Columns.Contains("Imagen"))
            {
                // The SELECT sends Imagen as a VARBINARY NULL placeholder, so the filled column is
                // typed byte[]. An Image object could not be stored there. Add() puts the new
                // column last, and SetOrdinal moves it back to the placeholder's slot so the other
                // columns keep their positions.
                int ord = dt.Columns["Imagen"]!.Ordinal;
                dt.Columns.Remove("Imagen");
                var col = new DataColumn("Imagen", typeof(object));
                dt.Columns.Add(col);
                col.SetOrdinal(ord);
            }

            // The main query returns one row per article and warehouse. The count of distinct
            // IdArticulo values is what the footer reports as articles. For example, 3 rows for
            // one article stocked in 3 warehouses count as 1 article and 3 cards.
            var idUnicos = new HashSet<int>();
            foreach (DataRow r in dt.Rows)
                idUnicos.Add(Convert.ToInt32(r["IdArticulo"]));
            // The table is returned to the UI thread, and only there is it bound to the grid.
            return new Consulta(dt, idUnicos.Count);
        }

        /// <summary>Candado de existencia por almacén, armado por el
        /// helper compartido de franquicias.</summary>
        private static string CandadoExistencia()
        {
            return Franquicias.FranquiciaReportGuard.ClausulaAlmacenIn("e.IdAlmacen");
        }

        /// <summary>Join de existencias con el candado de almacén; sin
        /// join de existencias no se agrega candado.</summary>
        private static string JoinExistencia(Esquema esq, string candadoAlm)
        {
            // With no Existencias join there is no alias e, so the warehouse clause built on
            // e.IdAlmacen must not be appended.
            if (esq.ExistJoin.Length == 0) return esq.ExistJoin;
            return esq.ExistJoin + candadoAlm;
        }

        /// <summary>
        /// Cláusulas WHERE y parámetros de los filtros de la UI,
        /// adaptadas al esquema real de la BD — compartidas por el
        /// SELECT principal y el query de la cuadrícula para no repetir
        /// lógica.
        /// </summary>
        private static List<string> ConstruirFiltroWhere(Esquema esq,
            string cat, string fam, string sub, string buscar,
            out List<(string, object)> parms)
        {
            // A NULL Activo is treated as active. Every other clause is ANDed onto this one, so
            // the WHERE is never empty.
            var where = new List<string> { "ISNULL(a.Activo, 1) = 1" };
            parms = new List<(string, object)>();

            // The filters compare by name against the same expressions used in the SELECT. When
            // the schema lacks the hierarchy, the expression is '' and a chosen name matches
            // nothing.
            if (!string.IsNullOrEmpty(cat)) { where.Add($"({esq.CatExpr}) = @Cat"); parms.Add(("@Cat", cat)); }
            if (!string.IsNullOrEmpty(fam)) { where.Add($"({esq.FamExpr}) = @Fam"); parms.Add(("@Fam", fam)); }
            if (!string.IsNullOrEmpty(sub)) { where.Add($"({esq.SubExpr}) = @Sub"); parms.Add(("@Sub", sub)); }
            if (!string.IsNullOrEmpty(buscar))
            {
                where.Add("(a.Clave LIKE @Q OR a.Nombre LIKE @Q OR ISNULL(a.Descripcion,'') LIKE @Q)");
                // The text goes in as a parameter wrapped in % on both sides. Any % or _ the user
                // types keeps its LIKE meaning.
                parms.Add(("@Q", "%" + buscar + "%"));
            }
            return where;
        }

        private string CampoAgrupadorSeleccionado()
        {
            // The index order matches the items in cmbAgrupar. Anything else, including -1, groups
            // by category.
            return cmbAgrupar.SelectedIndex switch
            {
                1 => "Familia",
                2 => "Subfamilia",
                _ => "Categoria",   // 0: Categoría (default)
            };
        }

        /// <summary>
        /// Arma el DataTable base de la cuadrícula (una fila por artículo,
        /// existencia sumada), filtrado por los mismos combos/búsqueda que
        /// ya están en pantalla. Categoria / Familia / Subfamilia quedan
        /// como campo plano para agrupar en el reporte. La imagen NO va
        /// aquí: se carga aparte por lotes.
        /// </summary>
        private static DataTable ConstruirDataTableCuadricula(
            Esquema esq, string cat, string fam, string sub, string buscar,
            string candadoAlm)
        {
            var where = ConstruirFiltroWhere(esq, cat, fam, sub, buscar, out var parms);

            // One row per article. Stock is summed over the warehouses that pass the lock, and MAX
            // only picks the single value each article has.
            var sql = $@"
SELECT
    a.IdArticulo,
    ISNULL(MAX(a.Clave), '')  AS Codigo,
    ISNULL(MAX(a.Nombre), '') AS Nombre,
    SUM({esq.ExistExpr})         AS Existencia,
    MAX({esq.CatExpr})           AS Categoria,
    MAX({esq.FamExpr})           AS Familia,
    MAX({esq.SubExpr})           AS Subfamilia
FROM dbo.Articulos a
{esq.CatJoin}
{esq.FamJoin}
{esq.SubJoin}
{JoinExistencia(esq, candadoAlm)}
WHERE {string.Join(" AND ", where)}
GROUP BY a.IdArticulo
ORDER BY Categoria, Familia, Subfamilia, Nombre";

            // This empty table is replaced by the one that Llenar returns.
            var dt = new DataTable("ArticulosCuadricula");
            using (var cnn = SqlConnectionFactory.OpenNew("ConstruirDataTableCuadricula"))
            using (var cmd = new SqlCommand(sql, cnn))
            {
                foreach (var (n, vValor) in parms)
                    cmd.Parameters.AddWithValue(n, vValor);
                cmd.CommandTimeout = 60;
                dt = ConsultaSqlDiag.Llenar(cmd, nameof(ArticulosCatalogoFrm));
            }
            return dt;
        }

        /// <summary>Consulta + carga de imágenes (ADO.NET bloqueante);
        /// se ejecuta en background opcionalmente.</summary>
        private static DatosCuadricula LeerCuadricula(Esquema esq, string cat,
            string fam, string sub, string buscar, string candadoAlm)
        {
            var dt = ConstruirDataTableCuadricula(esq, cat, fam, sub, buscar, candadoAlm);
            var imgMap = new Dictionary<int, Image>();
            // With no rows or no image table, the map stays empty and no photo error is reported.
            if (dt.Rows.Count == 0 || !esq.TieneImg)
                return new DatosCuadricula(dt, imgMap, null);

            // Las fotos de todos los artículos van por IN (...) en lotes.
            var ms = CargarImagenesSync(dt.Rows.Cast<DataRow>()
                             .Select(row => Convert.ToInt32(row["IdArticulo"])).ToList(),
                                        imgMap);
            return new DatosCuadricula(dt, imgMap, ms);
        }

        /// <summary>
        /// Lee de <c>dbo.ArticulosImagenes</c> las fotos principales de
        /// TODOS los artículos (IN por lotes), las escala a un lienzo
        /// cuadrado de TAMANO_IMG_IMPRESION con fondo blanco y las deja en
        /// <paramref name="map"/>. Devuelve la excepción si falló la
        /// lectura, o null.
        /// </summary>
        private static Exception? CargarImagenesSync(
            List<int> ids, Dictionary<int, Image> map)
        {
            try
            {
                // "Principal": la foto que se enseña es la marcada como principal.
                // ISNULL(Imagen, Miniatura): para imprimir se prefiere la original.
                const int chunk = 200;    // artículos por consulta
                for (int offset = 0; offset < ids.Count; offset += chunk)
                {
                    var slice = ids.Skip(offset).Take(chunk).ToList();
                    // Parameter names carry the global offset rather than the index inside the
                    // slice. For example, the second batch starts at offset 200 and produces
                    // @p200…@p399. Each command gets a fresh set and the names match the ones
                    // added below.
                    var ph = string.Join(",", slice.Select((_, i) => "@p" + (offset + i)));
                    // ISNULL(Imagen, Miniatura) uses the full image for printing and falls back to
                    // the thumbnail only when there is no original.
                    var sql = "SELECT IdArticulo, ISNULL(Imagen, Miniatura) FROM dbo.ArticulosImagenes " +
                              "WHERE Principal = 1 AND IdArticulo IN (" + ph + ")";
                    using var cnn = ConexionCentral.CreateConnection();
                    cnn.Open();
                    using var cmd = new SqlCommand(sql, cnn);
                    cmd.CommandTimeout = 60;
                    for (int i = 0; i < slice.Count; i++)
                        cmd.Parameters.AddWithValue("@p" + (offset + i), slice[i]);
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        // A row marked principal with both Imagen and Miniatura NULL gives no
                        // bytes, and the article is simply left out of the map.
                        if (r.IsDBNull(1)) continue;
                        int id = r.GetInt32(0);
                        // Bytes that do not decode as an image yield null and are skipped, so the
                        // article prints without a photo instead of failing the whole batch.
                        var thumb = HacerThumbnail((byte[])r[1], TAMANO_IMG_IMPRESION);
                        if (thumb != null) map[id] = thumb;
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                // Best-effort: sin fotos la cuadrícula sirve; quien llama
                // avisa aparte si falló la lectura general.
                AppLogger.Debug($"[{nameof(ArticulosCatalogoFrm)}.{nameof(CargarImagenesSync)}] {ex.Message}");
                // The exception is returned instead of thrown, so the grid is still built with
                // whatever photos arrived before the failure.
                return ex;
            }
        }

        /// <summary>
        /// Abre la cuadrícula DevExpress: por default muestra el preview y
        /// el usuario decide si imprime (botón de impresora) o exporta; con
        /// <paramref name="exportarDirecto"/> va directo al SaveFileDialog.
        /// El SELECT + las imágenes van en background con spinner mientras
        /// la ventana sigue usable.
        /// </summary>
        private async void AbrirVistaCuadricula(bool exportarDirecto)
        {
            if (_ocupado) return;
            string cat = cmbCat.SelectedIndex > 0 ? cmbCat.Text : string.Empty;
            string fam = cmbFam.SelectedIndex > 0 ? cmbFam.Text : string.Empty;
            string sub = cmbSub.SelectedIndex > 0 ? cmbSub.Text : string.Empty;
            string buscar = (txtBuscar.Text ?? string.Empty).Trim();
            string campo = CampoAgrupadorSeleccionado();
            string candadoAlm = CandadoExistencia();

            // The footer text and colour flag are saved so they can be restored when the grid
            // closes.
            string piePrevio = lblPie.Text;
            bool neutroPrevio = lblPie.Appearance.Options.UseForeColor;
            ArticulosCuadriculaReport? report = null;
            _ocupado = true;
            PonerOcupado(true);
            Pie("Preparando la cuadrícula con las fotos de los artículos…", false);
            try
            {
                var esq = await AsegurarEsquema();
                if (IsDisposed) return;

                var datos = await Task.Run(() => LeerCuadricula(esq, cat, fam, sub, buscar, candadoAlm));
                // If the form closed during the load, the images were never handed to a report and
                // are released here.
                if (IsDisposed)
                {
                    foreach (var img in datos.Imagenes.Values) img.Dispose();
                    return;
                }
                if (datos.Tabla.Rows.Count == 0)
                {
                    XtraMessageBox.Show(this, "No hay artículos que mostrar con los filtros elegidos.",
                        TituloCuadricula, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The report receives the image map. The images are not released in this method.
                report = new ArticulosCuadriculaReport(datos.Tabla, campo, datos.Imagenes, TituloCuadricula);
                if (datos.ErrorFotos != null)
                {
                    var folio = Diagnostico.ErroresUi.Registrar(
                        "ArticulosCatalogoFrm.Fotos", datos.ErrorFotos);
                    XtraMessageBox.Show(this,
                        "No se pudieron leer las fotos de los artículos (folio " + folio + "). " +
                        "La cuadrícula sale sin ellas o solo con las que alcanzaron a llegar.",
                        TituloCuadricula, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                if (exportarDirecto)
                {
                    using var sfd = new SaveFileDialog
                    {
                        Filter = "Documento PDF (*.pdf)|*.pdf",
                        FileName = "ArticulosCuadricula.pdf",
                        Title = "Exportar la cuadrícula a PDF",
                    };
                    // Cancelling the dialog returns, and finally still disposes the report.
                    if (sfd.ShowDialog(this) != DialogResult.OK) return;
                    report.ExportToPdf(sfd.FileName);
                    // The report is already built at this point, so the file holds the grid as
                    // shown.
                    XtraMessageBox.Show(this, "Se exportó el PDF:\n" + sfd.FileName,
                        TituloCuadricula, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    report.CreateDocument();
                    // The preview is modal. The report is disposed in finally once it closes.
                    using var printTool = new DevExpress.XtraReports.UI.ReportPrintTool(report, false);
                    // Printing and export from the preview are handled by the DevExpress ribbon
                    // dialog.
                    printTool.ShowRibbonPreviewDialog();
                }
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                Diagnostico.ErroresUi.Mostrar(this, "ArticulosCatalogoFrm.Cuadricula",
                    exportarDirecto
                        ? "No se pudo exportar a PDF la cuadrícula del catálogo."
                        : "No se pudo generar la vista de cuadrícula del catálogo.",
                    ex,
                    contexto: $"categoría '{cat}', familia '{fam}', subfamilia '{sub}', " +
                             $"buscar '{buscar}', agrupar por {campo}");
            }
            finally
            {
                // Runs on every path, including the early returns above.
                report?.Dispose();
                _ocupado = false;
                if (!IsDisposed)
                {
                    PonerOcupado(false);
                    // Restores the footer that was showing before the grid was requested.
                    Pie(piePrevio, neutroPrevio);
                }
            }
        }

        /// <summary>
        /// Carga las miniaturas de las imágenes principales (150 px) en
        /// background y las embebe en cada row del DataTable — luego
        /// <c>RefreshData()</c> las refleja en las tarjetas del
        /// Layout View sin reconstruir el grid.
        ///
        /// Cancelable via el token: si el usuario vuelve a presionar
        /// Buscar antes de que termine, la ronda en vuelo se aborta y
        /// no aplica stale data.
        /// </summary>
        private void CargarImagenesBackground(DataTable dt, List<int> ids,
                                              CancellationToken token)
        {
            try
            {
                // "Principal"; ISNULL(Miniatura, Imagen): para las tarjetas
                // basta la miniatura.
                const int chunk = 200;    // artículos por consulta
                // Each batch is read, decoded and pushed to the UI before the next starts, so
                // cards fill in gradually.
                for (int offset = 0; offset < ids.Count; offset += chunk)
                {
                    // Checked before each batch so a cancelled round or a destroyed grid stops
                    // without another query.
                    if (token.IsCancellationRequested || !grid.IsHandleCreated) return;
                    var slice = ids.Skip(offset).Take(chunk).ToList();
                    var ph = string.Join(",", slice.Select((_, i) => "@p" + (offset + i)));
                    // The order here is the reverse of the print path: the card thumbnail is
                    // preferred, and the full image is used only when there is no thumbnail.
                    var sql = "SELECT IdArticulo, ISNULL(Miniatura, Imagen) FROM dbo.ArticulosImagenes " +
                              "WHERE Principal = 1 AND IdArticulo IN (" + ph + ")";
                    var imgMap = new Dictionary<int, Image>();

                    using (var cnn = ConexionCentral.CreateConnection())
                    using (var cmd = new SqlCommand(sql, cnn))
                    {
                        cnn.Open();
                        cmd.CommandTimeout = 60;
                        for (int i = 0; i < slice.Count; i++)
                            cmd.Parameters.AddWithValue("@p" + (offset + i), slice[i]);
                        using var r = cmd.ExecuteReader();
                        while (r.Read())
                        {
                            // Checked per row so a cancellation stops decoding in the middle of a
                            // batch.
                            if (token.IsCancellationRequested) return;
                            if (r.IsDBNull(1)) continue;
                            int id = r.GetInt32(0);
                            var thumb = HacerThumbnail((byte[])r[1], 150);
                            if (thumb != null) imgMap[id] = thumb;
                        }
                    }

                    // A batch with no usable photos skips the trip to the UI thread.
                    if (imgMap.Count == 0) continue;
                    if (token.IsCancellationRequested) return;
                    if (!grid.IsHandleCreated) return;

                    // Volver al hilo de UI para tocar el DataTable y el
                    // layout view.
                    grid.BeginInvoke(new Action(() =>
                    {
                        // Checked again on the UI thread. Cancel can happen after the post but
                        // before it runs, and the rows would then belong to a replaced table.
                        if (token.IsCancellationRequested) return;
                        foreach (DataRow row in dt.Rows)
                        {
                            int id = Convert.ToInt32(row["IdArticulo"]);
                            if (imgMap.TryGetValue(id, out var img))
                                row["Imagen"] = img;
                        }
                        // RefreshData repaints the cards with the new images without rebinding the
                        // grid.
                        view.RefreshData();
                    }));
                }
            }
            catch (OperationCanceledException ex)
            {
                // Carga cancelada: no es error real.
                AppLogger.Debug($"[{nameof(ArticulosCatalogoFrm)}] {ex.Message}");
            }
            catch (Exception ex)
            {
                // Best-effort: las tarjetas simplemente quedan sin foto,
                // pero el aviso al usuario sí va (con folio).
                if (token.IsCancellationRequested) return;
                var folio = Diagnostico.ErroresUi.Registrar(
                    $"{nameof(ArticulosCatalogoFrm)}.Miniaturas", ex);
                try
                {
                    // BeginInvoke needs a live handle. A failure here is only logged, because this
                    // already runs in an error path.
                    if (!grid.IsHandleCreated) return;
                    grid.BeginInvoke(new Action(() =>
                    {
                        if (token.IsCancellationRequested || IsDisposed) return;
                        // The warning is appended to the current footer so the article count stays
                        // visible.
                        Pie(lblPie.Text + "   ·   No se pudieron leer las fotos (folio " +
                            folio + "): las tarjetas salen sin ellas.", alerta: true);
                    }));
                }
                catch (Exception ex2)
                {
                    AppLogger.Debug($"[{nameof(ArticulosCatalogoFrm)}] aviso de fotos: {ex2.Message}");
                }
            }
        }

        /// <summary>
        /// Reescala bytes (PNG/JPG/BMP/GIF) a
        /// un canvas <paramref name="size"/> x <paramref name="size"/>
        /// con fondo blanco. Devuelve null si los bytes no son una
        /// imagen válida.
        /// </summary>
        private static Image? HacerThumbnail(byte[] bytes, int size)
        {
            var original = ArticulosImagenesService.AImage(bytes);
            if (original == null) return null;
            try
            {
                // The smaller of the two ratios keeps the aspect ratio so the photo fits inside
                // the square. For example, an 800×400 photo into 150 gives escala = min(0.1875,
                // 0.375) = 0.1875, drawn at 150×75 with x = 0 and y = 37. Max(…, 1) avoids
                // dividing by a zero width or height.
                float escala = Math.Min(
                    (float)size / Math.Max(original.Width, 1),
                    (float)size / Math.Max(original.Height, 1));
                // The truncating cast can reach 0 for a very thin image, so each side is held to
                // at least 1 pixel.
                int w = Math.Max(1, (int)(original.Width * escala));
                int h = Math.Max(1, (int)(original.Height * escala));

                // The canvas is always size×size. The white Clear fills the bands left around a
                // photo that is not square, and 24bpp carries no alpha channel, so transparent
                // areas end up white.
                var canvas = new Bitmap(size, size,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                using (var g = Graphics.FromImage(canvas))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    int x = (size - w) / 2;
                    int y = (size - h) / 2;
                    g.DrawImage(original, x, y, w, h);
                }
                // The decoded original is released once it has been drawn. Only the canvas leaves
                // this method, and the caller owns it.
                original.Dispose();
                return canvas;
            }
            catch
            {
                // If drawing fails the canvas is not returned, and the original is released here
                // so a bad image does not keep its bitmap alive.
                original?.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Aborta la carga de imágenes en background si sigue en vuelo.
        /// Llamar al re-entrar a Consultar() o al cerrar la forma.
        /// </summary>
        private void CancelarImgCarga()
        {
            // Cancel, then Dispose, then null, so a later Consultar or close never touches a
            // released source.
            _imgCts?.Cancel();
            _imgCts?.Dispose();
            _imgCts = null;
        }

        private void ConfigurarColumnas()
        {
            // Campos técnicos y de detalle que NO se llevan a la tarjeta.
            string[] ocultas = { "IdArticulo", "Categoria", "Familia",
                                 "Subfamilia", "Tienda", "ListasPrecios" };
            // Columns may be missing if the table was not built. Each lookup is checked before
            // use.
            foreach (var f in ocultas)
                if (view.Columns[f] != null) view.Columns[f].Visible = false;

            // Imagen: pintar con PictureEdit como layout item alto fijo,
            // sin título ni texto — solo la foto en la cabecera de la tarjeta.
            var colImg = view.Columns["Imagen"];
            if (colImg != null)
            {
                // repImg shows the Image object with Zoom, scaling the 150 px thumbnail to the
                // card.
                colImg.ColumnEdit = repImg;
                var item = colImg.LayoutViewField;
                if (item != null)
                {
                    item.TextVisible = false;
                    item.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
                    // The same minimum and maximum with width 0 fix only the height at 150 px and
                    // leave the width to the card.
                    item.MinSize = new Size(0, 150);
                    item.MaxSize = new Size(0, 150);
                }
            }

            // Etiquetas humanizadas en español (el alias SQL queda interno).
            SetCaption("Nombre", "Nombre");
            SetCaption("Clave", "SKU");
            SetCaption("PrecioNeto", "Precio Neto");
            SetCaption("Existencia", "Existencia");
            SetCaption("Almacen", "Almacén");
            SetCaption("NivelPrecio", "Nivel de Precio");

            // Formato numérico de display.
            Formatear("PrecioNeto", "$#,##0.00");
            // Up to three decimals, so fractional stock shows without trailing zeros.
            Formatear("Existencia", "#,##0.###");
        }

        private void SetCaption(string field, string caption)
        {
            if (view.Columns[field] != null)
                view.Columns[field].Caption = caption;
        }

        private void Formatear(string field, string formato)
        {
            var col = view.Columns[field];
            if (col == null) return;
            col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            col.DisplayFormat.FormatString = formato;
        }

        /// <summary>
        /// Estado "ocupado" de los botones — desactiva
        /// durante el SELECT + rellenado del grid para evitar dobles
        /// click que abrirían dos consultas paralelas sobre el mismo
        /// GridView.
        /// </summary>
        private void PonerOcupado(bool ocupado)
        {
            btnBuscar.Enabled = !ocupado;
            btnLimpiar.Enabled = !ocupado;
            btnCuadricula.Enabled = !ocupado;
            btnExportarPdf.Enabled = !ocupado;
            // Only these four buttons are disabled. The combos and the search box stay usable
            // during a load.
            UseWaitCursor = ocupado;
        }

        // Texto del pie; el color se repone siempre y el segundo
        // argumento decide si se aplica ColorSemantico.Neutro.
        private void Pie(string texto, bool alerta)
        {
            lblPie.Text = texto;
            // The colour is reset on every call, so a message never keeps the colour of the
            // previous one.
            lblPie.Appearance.ForeColor = ColorSemantico.Neutro;
            lblPie.Appearance.Options.UseForeColor = alerta;
        }

        /// <summary>Esquema (columnas/tablas) en background; devuelve el
        /// fragmento SQL de expresiones y joins listos para el SELECT
        /// (Categoria / Familia / Subfamilia / Existencia / Almacén /
        /// Tienda / Listas de precios / Nivel).</summary>
        private static Esquema LeerEsquema()
        {
            // Every check below is one query on the same connection, so this runs in the
            // background and is cached.
            using var cnn = SqlConnectionFactory.OpenNew("LeerEsquema");
            bool aIdCat = ColExiste(cnn, "Articulos", "IdCategoria");
            bool aIdFam = ColExiste(cnn, "Articulos", "IdFamilia");
            bool aIdSub = ColExiste(cnn, "Articulos", "IdSubfamilia");
            bool aNivel = ColExiste(cnn, "Articulos", "NivelPrecio");

            bool catEx = TablaExiste(cnn, "Categorias");
            bool famEx = TablaExiste(cnn, "Familias");
            bool subEx = TablaExiste(cnn, "Subfamilias");

            // When the hierarchy cannot be joined, a typed empty string keeps the column present
            // with a fixed type. This lets ORDER BY, MAX and the WHERE comparisons stay valid
            // whatever the schema.
            var catExpr = (aIdCat && catEx) ? "ISNULL(cat.Nombre, '')" : "CAST('' AS NVARCHAR(200))";
            var famExpr = (aIdFam && famEx) ? "ISNULL(fam.Nombre, '')" : "CAST('' AS NVARCHAR(200))";
            var subExpr = (aIdSub && subEx) ? "ISNULL(sf.Nombre, '')" : "CAST('' AS NVARCHAR(200))";

            var catJoin = (aIdCat && catEx) ? "LEFT JOIN dbo.Categorias  cat ON cat.IdCategoria  = a.IdCategoria" : string.Empty;
            var famJoin = (aIdFam && famEx) ? "LEFT JOIN dbo.Familias    fam ON fam.IdFamilia    = a.IdFamilia" : string.Empty;
            var subJoin = (aIdSub && subEx) ? "LEFT JOIN dbo.Subfamilias sf  ON sf.IdSubfamilia  = a.IdSubfamilia" : string.Empty;

            bool existEx = TablaExiste(cnn, "Existencias");
            bool hasIdAlmE = existEx && ColExiste(cnn, "Existencias", "IdAlmacen");
            bool hasExisAny = existEx && (ColExiste(cnn, "Existencias", "Existencia") || ColExiste(cnn, "Existencias", "Cantidad"));
            // This is computed even if Existencias is missing. It is only used when hayExis is
            // true, which requires the table and one of the two columns.
            string colExis = ColExiste(cnn, "Existencias", "Existencia") ? "Existencia" : "Cantidad";

            bool almEx     = TablaExiste(cnn, "Almacenes");
            bool hasIdTiendaAlm = almEx && ColExiste(cnn, "Almacenes", "IdTienda");
            bool tiendaEx  = TablaExiste(cnn, "Tiendas");

            // Stock is joined only when the table has both IdAlmacen and a quantity column.
            // Almacén and Tienda depend on that join through alias e, so they fall back to
            // constants without it.
            bool hayExis    = existEx && hasIdAlmE && hasExisAny;
            // The fallback is typed DECIMAL so Existencia keeps a numeric type, which the SUM in
            // the grid query and the numeric display format need.
            var exisExpr    = hayExis ? $"ISNULL(e.[{colExis}], 0)" : "CAST(0 AS DECIMAL(18,4))";
            var almExpr     = (hayExis && almEx) ? "ISNULL(alm.Nombre, '')" : "CAST('' AS NVARCHAR(200))";
            var tiendaExpr  = (hayExis && almEx && hasIdTiendaAlm && tiendaEx) ? "ISNULL(t.Nombre, '')" : "CAST('' AS NVARCHAR(200))";
            var existJoin   = hayExis                 ? "LEFT JOIN dbo.Existencias e   ON e.IdArticulo = a.IdArticulo" : string.Empty;
            var almJoin     = (hayExis && almEx)      ? "LEFT JOIN dbo.Almacenes   alm ON alm.IdAlmacen = e.IdAlmacen" : string.Empty;
            // Tienda needs the chain Existencias, Almacenes with IdTienda, and Tiendas. If any
            // link is missing it stays ''.
            var tiendaJoin  = (hayExis && almEx && hasIdTiendaAlm && tiendaEx) ? "LEFT JOIN dbo.Tiendas     t   ON t.IdTienda    = alm.IdTienda" : string.Empty;

            // Listas de precios activas en las que aparece el articulo.
            // Si PreciosArticulo + ListasPrecios existen, se construye la
            // cadena con STRING_AGG.
            bool preciosEx = TablaExiste(cnn, "PreciosArticulo");
            bool listasEx  = TablaExiste(cnn, "ListasPrecios");
            // The subquery returns NULL when the article is in no active list, and ISNULL turns
            // that into ''.
            var listasExpr = (preciosEx && listasEx)
                ? @"ISNULL((
                        SELECT STRING_AGG(lp2.Nombre, ', ')
                        FROM   dbo.PreciosArticulo pa2
                        JOIN   dbo.ListasPrecios   lp2 ON lp2.IdListaPrecio = pa2.IdListaPrecio
                        WHERE  pa2.IdArticulo = a.IdArticulo
                          AND  ISNULL(lp2.Activo, 1) = 1
                    ), '')"
                : "CAST('' AS NVARCHAR(500))";

            // Articles with no NivelPrecio column or a NULL value show level 1.
            var nivelExpr = aNivel ? "ISNULL(a.NivelPrecio, 1)" : "CAST(1 AS INT)";

            // Only the image table's presence is checked. The photo queries assume its columns
            // IdArticulo, Imagen, Miniatura and Principal.
            bool tieneImg = TablaExiste(cnn, "ArticulosImagenes");

            return new Esquema(catExpr, famExpr, subExpr, exisExpr, almExpr,
                               tiendaExpr, listasExpr, nivelExpr,
                               catJoin, famJoin, subJoin, existJoin, almJoin, tiendaJoin,
                               tieneImg);
        }

        /// <summary>
        /// Esquema detectado en la BD actual: expresiones a usar en el
        /// SELECT / WHERE y los joins necesarios. <see cref="TieneImg"/>
        /// indica si existe la tabla de imágenes (se carga por consulta
        /// ligera post-carga, no en el SELECT principal).
        /// </summary>
        private sealed record Esquema(
            string CatExpr, string FamExpr, string SubExpr,
            string ExistExpr, string AlmExpr, string TiendaExpr,
            string ListasExpr, string NivelExpr,
            string CatJoin, string FamJoin, string SubJoin,
            string ExistJoin, string AlmJoin, string TiendaJoin,
            bool TieneImg);

        /// <summary>Catálogos de los ComboBox de filtro.</summary>
        private sealed record Catalogos(DataTable Categorias, DataTable Familias, DataTable Subfamilias);

        /// <summary>Resultado tabulado + cuenta de artículos únicos de la
        /// consulta principal.</summary>
        private sealed record Consulta(DataTable Tabla, int Articulos);

        /// <summary>Tabla + imágenes de la cuadrícula; si LeerCuadricula
        /// falló al traer las fotos, <see cref="ErrorFotos"/> lleva la
        /// excepción para avisar en la UI sin tirar la cuadrícula.</summary>
        private sealed record DatosCuadricula(DataTable Tabla,
            Dictionary<int, Image> Imagenes, Exception? ErrorFotos);

        /// <summary>Verifica que una tabla existe en la base.</summary>
        private static bool TablaExiste(SqlConnection cnn, string tabla)
        {
            // The table name goes in as a parameter, never as text in the query.
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(@t) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            // OBJECT_ID resolves the name against the current database only, so a table of the
            // same name in another schema does not count. ExecuteScalar can return null, which the
            // "?? 0" turns into "not present".
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>Verifica que una columna existe en una tabla.</summary>
        private static bool ColExiste(SqlConnection cnn, string tabla, string col)
        {
            // COL_LENGTH returns NULL both when the column is missing and when the table itself is
            // missing, so this answers false for an absent table as well.
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", col);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}
