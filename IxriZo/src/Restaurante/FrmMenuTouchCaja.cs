/*
 * Lets the user edit, for one register picked in a lookup, which touch-menu buttons it shows and
 * their order and color, across four catalogs: categories, families, subfamilies and articles.
 * Cargar reads each active catalog LEFT JOINed to its per-register table into a DataTable bound to
 * a grid. The Solapa records tie each tab page, view, table and set of SQL names together, so the
 * per-tab actions and the save loop treat all four alike. Edits stay in the DataTables and in the
 * pending-image dictionary until Guardar writes the per-register rows and the catalog-wide color,
 * image and VisibleTouch in one transaction. It then calls MenuTouchCajaConfig.Invalidar. Copying
 * from another register replaces this register's rows in a transaction and reloads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraTab;
using IxriZo.Articulos;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Restaurante;
using IxriZo.Security;
using IxriZo.Sincronizacion;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante
{
    public class FrmMenuTouchCaja : XtraForm
    {
        private int _idCaja;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.FlowLayoutPanel _barra;
        private DevExpress.XtraEditors.LabelControl lblCaja;
        private DevExpress.XtraEditors.LookUpEdit _cboCaja;
        private DevExpress.XtraEditors.SimpleButton btnMostrar;
        private DevExpress.XtraEditors.SimpleButton btnOcultar;
        private DevExpress.XtraEditors.SimpleButton btnCopiar;
        private DevExpress.XtraEditors.SimpleButton btnImagen;
        private DevExpress.XtraEditors.SimpleButton btnQuitarImagen;
        private DevExpress.XtraEditors.SimpleButton btnGuardar;
        private DevExpress.XtraTab.XtraTabControl _tabs;
        private DevExpress.XtraTab.XtraTabPage _pgCat;
        private DevExpress.XtraGrid.GridControl _gridCat;
        private DevExpress.XtraGrid.Views.Grid.GridView _viewCat;
        private DevExpress.XtraTab.XtraTabPage _pgFam;
        private DevExpress.XtraGrid.GridControl _gridFam;
        private DevExpress.XtraGrid.Views.Grid.GridView _viewFam;
        private DevExpress.XtraTab.XtraTabPage _pgSub;
        private DevExpress.XtraGrid.GridControl _gridSub;
        private DevExpress.XtraGrid.Views.Grid.GridView _viewSub;
        private DevExpress.XtraTab.XtraTabPage _pgArt;
        private DevExpress.XtraGrid.GridControl _gridArt;
        private DevExpress.XtraGrid.Views.Grid.GridView _viewArt;

        /// <summary>
        /// Each Cargar replaces these four tables rather than refilling them, so the grids are
        /// rebound every time. Solapa.Datos reads the field when it is called, so it always returns
        /// the current table.
        /// </summary>
        private DataTable _dtCat = new DataTable();
        private DataTable _dtFam = new DataTable();
        private DataTable _dtSub = new DataTable();
        private DataTable _dtArt = new DataTable();

        // Imágenes elegidas y todavía no grabadas, por catálogo e id del renglón.
        // La imagen NO forma parte de las filas del grid: éste solo lleva un
        // indicador. null = quitar la imagen.
        private readonly Dictionary<(string tabla, int id), byte[]> _imagenes = new();
        // ------------------------------------------------------------------
        public FrmMenuTouchCaja()
        {
            // InitializeComponent wires every handler, including Load and the lookup's
            // EditValueChanged.
            InitializeComponent();
        }

        private void FrmMenuTouchCaja_Load(object sender, EventArgs e)
        {
            // CargarCajas sets the lookup's EditValue, which raises EditValueChanged and so runs
            // the first Cargar. No explicit Cargar call is needed here.
            CargarCajas();
        }

        private void _cboCaja_EditValueChanged(object sender, EventArgs e)
        {
            Cargar();
        }

        /// <summary>
        /// Mostrar and Ocultar act only on the tab being viewed. Guardar acts on all four tabs.
        /// </summary>
        private void btnMostrar_Click(object sender, EventArgs e) { MarcarVisibles(true); }
        private void btnOcultar_Click(object sender, EventArgs e) { MarcarVisibles(false); }
        private void btnCopiar_Click(object sender, EventArgs e) { CopiarDeOtraCaja(); }
        private void btnGuardar_Click(object sender, EventArgs e) { Guardar(); }
        /// <summary>
        /// false opens a file dialog to pick an image. true queues a removal by storing null.
        /// </summary>
        private void btnImagen_Click(object sender, EventArgs e) { PonerImagen(false); }
        private void btnQuitarImagen_Click(object sender, EventArgs e) { PonerImagen(true); }
        // ------------------------------------------------------------------

        // Una entrada por solapa y, en cada una, todo lo que la maneja junto: la
        // página del control, la vista del grid, de dónde sale la tabla y cómo se
        // guarda.
        private sealed record Solapa(
            DevExpress.XtraTab.XtraTabPage Pagina,
            DevExpress.XtraGrid.Views.Grid.GridView Vista,
            Func<DataTable> Datos,
            Action<DataTable> Set,
            string TablaCaja,    // cómo se marca en esta caja
            string Llave,        // su clave en esa tabla
            string Catalogo,     // la de verdad: Categorias, Familias…
            string ColId,        // su clave en el catálogo
            bool ConClave);      // artículos: muestran la clave

        /// <summary>
        /// Builds a new array on each call, in tab order: categories, families, subfamilies,
        /// articles. Guardar and CopiarDeOtraCaja process the tables in this order, and
        /// SolapaActiva falls back to the first entry. Only the articles entry has ConClave true,
        /// and that flag is what excludes it from color, image and catalog-visibility handling.
        /// </summary>
        private Solapa[] Solapas() => new[]
        {
            new Solapa(_pgCat, _viewCat, () => _dtCat, d => _dtCat = d,
                "CategoriasCaja",  "IdCategoria",  "Categorias", "IdCategoria",  false),
            new Solapa(_pgFam, _viewFam, () => _dtFam, d => _dtFam = d,
                "FamiliasCaja",    "IdFamilia",    "Familias",   "IdFamilia",    false),
            new Solapa(_pgSub, _viewSub, () => _dtSub, d => _dtSub = d,
                "SubfamiliasCaja", "IdSubfamilia", "Subfamilias","IdSubFamilia", false),
            new Solapa(_pgArt, _viewArt, () => _dtArt, d => _dtArt = d,
                "ArticulosCaja",   "IdArticulo",   "Articulos",  "IdArticulo",   true),
        };

        // ------------------------------------------------------------------
        private void CargarCajas()
        {
            // On any failure the warning is shown and the lookup keeps no data source and no
            // value, so Cargar never runs.
            try
            {
                using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
                cnn.Open();
                var dt = new DataTable();
                // Blank or whitespace-only descriptions fall back to the number. For example,
                // Descripcion '  ' with NumeroCaja 3 yields 'Caja 3'. A NULL Activo counts as
                // active.
                new SqlDataAdapter(@"
SELECT c.IdCaja,
       ISNULL(NULLIF(LTRIM(RTRIM(c.Descripcion)),''), 'Caja ' + CAST(c.NumeroCaja AS NVARCHAR(10))) AS Nombre
FROM   dbo.Cajas c
WHERE  ISNULL(c.Activo,1) = 1
ORDER  BY c.NumeroCaja", cnn).Fill(dt);

                _cboCaja.Properties.DataSource    = dt;
                _cboCaja.Properties.DisplayMember = "Nombre";
                _cboCaja.Properties.ValueMember   = "IdCaja";
                _cboCaja.Properties.Columns.Clear();
                _cboCaja.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Caja"));

                // La caja donde está parada esta laptop, que casi siempre es la que
                // se quiere configurar.
                int? yo = MenuTouchCajaConfig.CajaActual();
                // Prefers the register that MenuTouchCajaConfig.CajaActual reports when it is
                // positive. Otherwise it takes the first row in NumeroCaja order. If the list is
                // empty and there is no current register, EditValue stays unset and nothing loads.
                if (yo.HasValue && yo.Value > 0)
                    _cboCaja.EditValue = yo.Value;
                else if (dt.Rows.Count > 0)
                    _cboCaja.EditValue = dt.Rows[0]["IdCaja"];
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudieron leer las cajas: " + ex.Message,
                    "Menú táctil por caja", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        // ------------------------------------------------------------------
        //  Query de cada solapa de cada caja.
        //
        //  El catálogo manda: se muestran TODAS sus filas y se ve si están en la
        //  tabla de esta caja. Una fila que todavía no está ahí es justamente una
        //  que hay que activar — no puede faltar de la vista.
        // ------------------------------------------------------------------
        private static string Agrupador(string catalogo, string colId,
                                        string tablaCaja, string llave,
                                        SqlConnection cnn)
        {
            // Each check runs its own query on cnn. The query below adapts to the columns that
            // exist: a missing VisibleTouch reads as true, a missing color reads as NULL and a
            // missing Imagen reads as false. The result set therefore always has the same columns.
            bool tieneVisible = ColumnaExiste(cnn, catalogo, "VisibleTouch");
            bool tieneColor   = ColumnaExiste(cnn, catalogo, "ColorBoton");
            bool tieneImagen  = ColumnaExiste(cnn, catalogo, "Imagen");
            bool tieneCajaCol = ColumnaExiste(cnn, tablaCaja, "ColorBoton");

            string colVisible = tieneVisible ? "CAST(ISNULL(c.VisibleTouch,1) AS BIT)" : "CAST(1 AS BIT)";
            string colCaja    = tieneCajaCol ? "CAST(cc.ColorBoton AS NVARCHAR(40))"   : "CAST(NULL AS NVARCHAR(40))";
            string colGlobal  = tieneColor   ? "c.ColorBoton"                          : "CAST(NULL AS INT)";
            // Only a bit saying whether an image exists is read. The bytes never reach the
            // DataTable, which is why pending images live in _imagenes.
            string colImagen  = tieneImagen  ? "CAST(CASE WHEN c.Imagen IS NULL THEN 0 ELSE 1 END AS BIT)" : "CAST(0 AS BIT)";

            // Returns every active catalog row whether or not the register has its own row.
            // Without one, Visible defaults to 1 and Orden to 0. Rows that have a register row
            // sort first by Orden, and rows without one (999999) sort after them by name. For
            // example, rows with Orden 2, no row and Orden 0 come out as Orden 0, Orden 2, then
            // the one without a row.
            return $@"
SELECT c.{colId}                    AS Id,
       c.Nombre                     AS Nombre,
       {colVisible}                 AS EnCatalogo,
       CAST(ISNULL(cc.Visible,1) AS BIT) AS Visible,
       ISNULL(cc.Orden,0)           AS Orden,
       {colCaja}                  AS ColorCajaTexto,
       {colGlobal}                 AS ColorTodas,
       {colImagen}                  AS ConImagen
FROM   dbo.{catalogo} c
LEFT   JOIN dbo.{tablaCaja} cc ON cc.{llave} = c.{colId} AND cc.IdCaja = @k
WHERE  ISNULL(c.Activo,1) = 1
ORDER  BY ISNULL(cc.Orden, 999999), c.Nombre";
        }

        // Si la columna no está (BD sin la migración) o no se puede consultar,
        // se trata como ausente.
        private static bool ColumnaExiste(SqlConnection cnn, string tabla, string columna, SqlTransaction tx = null)
        {
            // COL_LENGTH gives NULL when either the table or the column is absent. tx must be
            // passed whenever the connection has an open transaction, because SqlCommand refuses
            // to run on such a connection without it. That is why Guardar and CopiarDeOtraCaja
            // pass it.
            try
            {
                using var cmd = new SqlCommand(
                    $"SELECT CASE WHEN COL_LENGTH('dbo.{tabla}','{columna}') IS NULL THEN 0 ELSE 1 END", cnn, tx);
                // A null scalar is read as 0, meaning absent.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[FrmMenuTouchCaja] columna {tabla}.{columna}: {ex.Message}");
                return false;
            }
        }

        // ------------------------------------------------------------------
        //  El color de la caja, guardado como texto, pasa al mismo selector que
        //  el del catálogo.
        //
        //  Las filas arrancan con la referencia aparte del color de todas las
        //  cajas para saber si cambió, y así guardar en el catálogo solo lo que
        //  se tocó.
        // ------------------------------------------------------------------
        private static void PrepararColores(DataTable dt)
        {
            // Only tables built by Agrupador have ColorCajaTexto. The articles table returns here,
            // which is why later code checks for ColorTodasOrig before touching colors.
            if (!dt.Columns.Contains("ColorCajaTexto")) return;
            // ColorCaja is the int column the color picker edits. ColorTodasOrig keeps the catalog
            // color as loaded, so Guardar can detect and write only the changed ones.
            dt.Columns.Add("ColorCaja", typeof(int));       // 0 = ninguno
            dt.Columns.Add("ColorTodasOrig", typeof(int));

            // Clears ReadOnly on every column so that both the loop below and grid edits can write
            // to any of them.
            foreach (DataColumn c in dt.Columns) c.ReadOnly = false;

            foreach (DataRow r in dt.Rows)
            {
                // The register's color is stored as text and converted to an int by
                // MenuTouchResolucion.LeerColorCaja. A null result becomes DBNull, which the
                // picker shows as its empty text.
                int? c = MenuTouchResolucion.LeerColorCaja(
                    r["ColorCajaTexto"] == DBNull.Value ? null : Convert.ToString(r["ColorCajaTexto"]));
                r["ColorCaja"] = c.HasValue ? (object)c.Value : DBNull.Value;
                r["ColorTodasOrig"] = r["ColorTodas"];
            }
            // Makes the loaded values the Original version and resets RowState to Unchanged.
            // CambiosDeCatalogo relies on that when it compares EnCatalogo with
            // DataRowVersion.Original.
            dt.AcceptChanges();
        }

        // ------------------------------------------------------------------
        private void Cargar()
        {
            // A null or DBNull lookup value leaves the previous tables and register untouched.
            if (_cboCaja.EditValue == null || _cboCaja.EditValue == DBNull.Value) return;
            _idCaja = Convert.ToInt32(_cboCaja.EditValue);

            try
            {
                using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
                cnn.Open();
                // Same names as in Solapas. The subfamily catalog key is written IdSubFamilia,
                // while the register table's key is IdSubfamilia.
                _dtCat = Leer(cnn, Agrupador("Categorias",    "IdCategoria",  "CategoriasCaja",  "IdCategoria",  cnn));
                _dtFam = Leer(cnn, Agrupador("Familias",      "IdFamilia",    "FamiliasCaja",    "IdFamilia",    cnn));
                _dtSub = Leer(cnn, Agrupador("Subfamilias",   "IdSubFamilia", "SubfamiliasCaja", "IdSubfamilia", cnn));

                PrepararColores(_dtCat);
                PrepararColores(_dtFam);
                PrepararColores(_dtSub);

                // Los artículos se leen aparte y la imagen NO se trae: la fila no lleva
                // binarios.
                _imagenes.Clear();
                // Pending images were cleared just above, so switching register drops images that
                // were chosen but not saved. For articles EnCatalogo is fixed to true, Clave is
                // included, and there are no color or image columns.
                _dtArt = Leer(cnn, @"
SELECT a.IdArticulo                                               AS Id,
       a.Clave                                                    AS Clave,
       a.Nombre                                                   AS Nombre,
       CAST(1 AS BIT)                                             AS EnCatalogo,
       CAST(ISNULL(ac.Visible,1) AS BIT)                          AS Visible,
       ISNULL(ac.Orden,0)                                         AS Orden
FROM   dbo.Articulos a
LEFT   JOIN dbo.ArticulosCaja ac ON ac.IdArticulo = a.IdArticulo AND ac.IdCaja = @k
WHERE  ISNULL(a.Activo,1) = 1
ORDER  BY ISNULL(ac.Orden, 999999), a.Nombre");

                _gridCat.DataSource = _dtCat;
                _gridFam.DataSource = _dtFam;
                _gridSub.DataSource = _dtSub;
                _gridArt.DataSource = _dtArt;
                // Formatear runs after binding because it builds the columns from the bound table.
                Formatear(_viewCat, conClave: false);
                Formatear(_viewFam, conClave: false);
                Formatear(_viewSub, conClave: false);
                Formatear(_viewArt, conClave: true);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudo leer la configuración: " + ex.Message,
                    "Menú táctil por caja", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        private DataTable Leer(SqlConnection cnn, string sql)
        {
            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@k", _idCaja);
            var dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        // ------------------------------------------------------------------
        //  Qué se ve en cada grid: categorías, familias y subfamilias llevan al
        //  panel; artículos, en cambio, generan un botón de POS.
        // ------------------------------------------------------------------
        private void Formatear(DevExpress.XtraGrid.Views.Grid.GridView v, bool conClave)
        {
            // Rebuilds the columns from the bound table on each load. This discards the previous
            // setup, and the fg calls below reapply it.
            v.PopulateColumns();

            // Aclarar qué significa cada columna
            void fg(string campo, string titulo, bool visible, bool editable, int ancho = 0)
            {
                var c = v.Columns.ColumnByFieldName(campo);
                if (c == null) return;
                c.Caption = titulo;
                c.Visible = visible;
                c.OptionsColumn.AllowEdit = editable;
                if (ancho > 0) c.Width = ancho;
            }

            fg("Id",        "Id",             false, false);
            fg("Clave",     "Clave",          conClave, false, 110);
            fg("Nombre",    "Nombre",         true,  false);
            // Shown and editable only on catalog tabs. For articles the query fixes it to true, so
            // it is hidden there.
            fg("EnCatalogo","Se ve en TODAS las cajas", !conClave, !conClave, 165);
            fg("Visible",   "Se ve en esta caja", true, true, 130);
            fg("Orden",     "Orden",          true,  true, 80);
            // Helper columns that keep the raw text and the loaded catalog color. They are never
            // shown.
            fg("ColorCajaTexto","",           false, false);
            fg("ColorTodasOrig","",           false, false);
            fg("ColorCaja", "Color en esta caja", !conClave, !conClave, 130);
            fg("ColorTodas","Color en todas las cajas",   !conClave, !conClave, 150);
            // Visible on catalog tabs but not editable. It changes only through PonerImagen.
            fg("ConImagen", "Con imagen",     !conClave, false, 90);

            var col = v.Columns.ColumnByFieldName("Visible");
            if (col != null) col.ColumnEdit = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();

            var ce = v.Columns.ColumnByFieldName("EnCatalogo");
            if (ce != null) ce.ColumnEdit = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();

            var ci = v.Columns.ColumnByFieldName("ConImagen");
            if (ci != null) { var ri = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit(); ri.ReadOnly = true; ci.ColumnEdit = ri; }

            var cc = v.Columns.ColumnByFieldName("ColorCaja");
            // The empty text tells the user what applies when a cell has no color: the
            // all-registers color for ColorCaja, and automatic for ColorTodas.
            if (cc != null) cc.ColumnEdit = SelectorColor("(el de todas las cajas)");
            var ca = v.Columns.ColumnByFieldName("ColorTodas");
            if (ca != null) ca.ColumnEdit = SelectorColor("(automático)");

            GridViewHelper.AplicarTodasMejoras(v);
        }

        /// <summary>
        /// StoreColorAsInteger makes the cell value an int, matching the int columns ColorCaja and
        /// ColorTodas. Null input is allowed so a color can be cleared, and ColorDeCatalogo and
        /// Guardar treat that the same as 0.
        /// </summary>
        private static DevExpress.XtraEditors.Repository.RepositoryItemColorPickEdit SelectorColor(string textoVacio)
        {
            var r = new DevExpress.XtraEditors.Repository.RepositoryItemColorPickEdit();
            r.StoreColorAsInteger = true;
            r.ShowSystemColors = false;
            r.ShowWebColors = true;
            r.ShowCustomColors = true;
            r.NullText = textoVacio;
            r.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            r.ColorAlignment = DevExpress.Utils.HorzAlignment.Center;
            return r;
        }

        // La solapa que se está mirando y su tabla — marcar/desmarcar y la imagen
        // actúan sobre la que se ve, no sobre una fija.
        private Solapa SolapaActiva()
        {
            // Matches the selected page by reference. If none matches, it falls back to
            // categories.
            foreach (var s in Solapas())
                if (_tabs.SelectedTabPage == s.Pagina) return s;
            return Solapas()[0];
        }

        private (DevExpress.XtraGrid.Views.Grid.GridView v, DataTable dt) Activo()
        {
            var s = SolapaActiva();
            return (s.Vista, s.Datos());
        }

        // ------------------------------------------------------------------
        //  Imagen de un botón.
        //
        //  Queda en _imagenes y se graba al Guardar, en la misma transacción que
        //  la visibilidad y el color — queda todo junto o no queda nada.
        //
        //  Solo categorías, familias y subfamilias: la foto de un artículo se
        //  pone en su ficha.
        // ------------------------------------------------------------------
        private void PonerImagen(bool quitar)
        {
            // Articles are rejected with a message and nothing is queued.
            var s = SolapaActiva();
            if (s.ConClave)
            {
                XtraMessageBox.Show(
                    "La imagen se pone a los botones de categoría, familia o subfamilia: "
                    + "elija un renglón en esas pestañas. La foto de un artículo se pone en su ficha.",
                    "Menú táctil por caja", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            var v = s.Vista;
            // Commits a cell still in edit before the focused row is read.
            v.PostEditor();
            var row = v.GetFocusedDataRow();
            if (row == null)
            {
                XtraMessageBox.Show("Elija primero el renglón al que se le pone la imagen.",
                    "Menú táctil por caja", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // Id is the catalog key, the same value GuardarColorEImagen uses in its WHERE.
            int id = Convert.ToInt32(row["Id"]);

            byte[] img = null;
            if (!quitar)
            {
                using var dlg = new System.Windows.Forms.OpenFileDialog
                {
                    Title = "Imagen del botón «" + Convert.ToString(row["Nombre"]) + "»",
                    Filter = "Imágenes (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp|Todos|*.*"
                };
                if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;

                // If reading or resizing fails, a warning is shown and pending images stay as they
                // were.
                try
                {
                    // Se achican a 600 px como máximo.
                    img = ArticulosImagenesService.Redimensionar(System.IO.File.ReadAllBytes(dlg.FileName), 600);
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show("No se pudo leer la imagen: " + ex.Message, "Menú táctil por caja",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }
            }

            // The key is (catalog name, id), so a later choice for the same row replaces the
            // earlier one and only the last is saved. The row's ConImagen flag is updated right
            // away so the grid shows the pending state.
            _imagenes[(s.Catalogo, id)] = img;            // null = quitar
            row["ConImagen"] = img != null;
            // Se graba con el resto al Guardar.
        }
        // ------------------------------------------------------------------
        private void MarcarVisibles(bool visible)
        {
            // Sets Visible on each row the view currently shows, mapping view positions to table
            // rows with GetDataSourceRowIndex. Rows hidden by a filter are not touched. For
            // example, a filter showing 3 of 10 rows changes only those 3. Indexes outside the
            // table are skipped.
            var (v, dt) = Activo();
            v.PostEditor();
            int n = v.RowCount;
            if (n == 0) return;

            // Batches the repaint. The finally block ensures EndUpdate runs even if a write
            // throws.
            v.BeginUpdate();
            try
            {
                for (int i = 0; i < n; i++)
                {
                    int fila = v.GetDataSourceRowIndex(i);
                    if (fila < 0 || fila >= dt.Rows.Count) continue;
                    dt.Rows[fila]["Visible"] = visible;
                }
            }
            finally { v.EndUpdate(); }
        }

        // ------------------------------------------------------------------
        //  Copiar la configuración de otra caja a ésta.
        // ------------------------------------------------------------------
        private void CopiarDeOtraCaja()
        {
            if (_idCaja <= 0) return;
            var dt = _cboCaja.Properties.DataSource as DataTable;
            // Needs at least two registers in the lookup's list, this one and a source.
            if (dt == null || dt.Rows.Count < 2)
            {
                XtraMessageBox.Show("No hay otra caja de la cual copiar.", "Menú táctil por caja",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // Built in code with a single OK button. Closing the window gives Cancel, and an empty
            // choice also returns.
            using var f = new XtraForm { Text = "Copiar de…", ClientSize = new System.Drawing.Size(320, 110),
                StartPosition = System.Windows.Forms.FormStartPosition.CenterParent };
            var le = new LookUpEdit { Location = new System.Drawing.Point(16, 20), Size = new System.Drawing.Size(280, 24) };
            le.Properties.DataSource    = dt;
            le.Properties.DisplayMember = "Nombre";
            le.Properties.ValueMember   = "IdCaja";
            var bOk = new SimpleButton { Text = "Copiar", Location = new System.Drawing.Point(196, 60),
                                         Size = new System.Drawing.Size(100, 28), DialogResult = System.Windows.Forms.DialogResult.OK };
            f.Controls.AddRange(new System.Windows.Forms.Control[] { le, bOk });
            f.AcceptButton = bOk;
            if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.OK || le.EditValue == null) return;

            int origen = Convert.ToInt32(le.EditValue);
            // Copying a register onto itself does nothing.
            if (origen == _idCaja) return;

            try
            {
                using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
                cnn.Open();
                // The four tables are replaced in one transaction, so either all of them are
                // copied or none is.
                using var tx = cnn.BeginTransaction();

                foreach (var s in Solapas())
                {
                    string tablaCaja = s.TablaCaja;
                    string llave     = s.Llave;
                    // ArticulosCaja no lleva color.
                    string colorOrig = tablaCaja == "ArticulosCaja" || !ColumnaExiste(cnn, tablaCaja, "ColorBoton", tx) ? "" : ", ColorBoton";

                    // Deletes this register's rows and inserts the source's rows, so the
                    // destination ends up matching the source exactly. A source with no rows
                    // leaves the destination with none, which loads as all visible, Orden 0 and no
                    // own color. Catalog-wide values are not touched.
                    using (var cmd = new SqlCommand(
                        $"DELETE FROM dbo.{tablaCaja} WHERE IdCaja=@d", cnn, tx))
                    { cmd.Parameters.AddWithValue("@d", _idCaja); cmd.ExecuteNonQuery(); }

                    using var ins = new SqlCommand(
                        $"INSERT INTO dbo.{tablaCaja} ({llave}, IdCaja, Visible, Orden{colorOrig}) " +
                        $"SELECT {llave}, @d, Visible, Orden{colorOrig} FROM dbo.{tablaCaja} WHERE IdCaja=@o", cnn, tx);
                    ins.Parameters.AddWithValue("@d", _idCaja);
                    ins.Parameters.AddWithValue("@o", origen);
                    ins.ExecuteNonQuery();
                }

                // After the commit the cached configuration is invalidated and Cargar reloads,
                // which discards unsaved grid edits and pending images.
                tx.Commit();
                MenuTouchCajaConfig.Invalidar();
                Cargar();
                XtraMessageBox.Show("Configuración copiada.", "Menú táctil por caja",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudo copiar: " + ex.Message, "Menú táctil por caja",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        // ------------------------------------------------------------------
        //  Guardar: la visibilidad, el orden y el color de esta caja, más la
        //  visibilidad, el color y la imagen del catálogo, todo en una sola
        //  transacción.
        // ------------------------------------------------------------------
        private void Guardar()
        {
            if (_idCaja <= 0) return;
            // Pushes in-progress edits on all four tabs, not just the active one, into their
            // tables before catalog changes are counted and rows are written.
            foreach (var s in Solapas()) { s.Vista.PostEditor(); s.Vista.UpdateCurrentRow(); }

            // El color, la imagen o la visibilidad que queda escrito en el catálogo se ve en TODAS las
            // cajas, no solo en la que está abierta. Es cambiar el catálogo, que los
            // permisos de artículos ya cubren.
            int enCatalogo = CambiosDeCatalogo();
            // The permission check applies only when at least one catalog-wide change is counted.
            // If it is refused, nothing is written and the pending edits stay for another attempt.
            if (enCatalogo > 0 && !RoleGuard.RequirePermission(this, "FUNC_ART_EDITAR", "Cambiar el color, la imagen o la visibilidad de un botón en todas las cajas"))
                return;

            try
            {
                using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
                cnn.Open();
                using var tx = cnn.BeginTransaction();

                int quitados = 0, flagOculto = 0, cambios = 0;
                foreach (var s in Solapas())
                {
                    // A register color is written only on catalog tabs whose register table has
                    // ColorBoton.
                    bool conColor = !s.ConClave && ColumnaExiste(cnn, s.TablaCaja, "ColorBoton", tx);
                    // For each tab, in order: register rows, then catalog visibility, then catalog
                    // color and images, all on the same transaction.
                    quitados  += Guardar(cnn, tx, s.TablaCaja, s.Llave, s.Datos(), conColor);
                    flagOculto += GuardarFlagGlobal(cnn, tx, s);
                    cambios    += GuardarColorEImagen(cnn, tx, s);                  // el catálogo rige
                }
                tx.Commit();
                // Reached only after a successful commit. If anything throws before that, the
                // catch shows the error, disposing the uncommitted transaction rolls it back, and
                // _imagenes keeps the pending images for a retry.
                MenuTouchCajaConfig.Invalidar();
                _imagenes.Clear();                                    // ya quedaron grabadas

                // Los colores ya están en el catálogo: desde acá son la referencia nueva.
                foreach (var s in Solapas())
                    if (s.Datos().Columns.Contains("ColorTodasOrig"))
                        foreach (DataRow r in s.Datos().Rows) r["ColorTodasOrig"] = r["ColorTodas"];

                // quitados counts the rows with Visible false in this register across the four
                // tabs.
                string msg = quitados == 0
                    ? "Guardado. Esta caja muestra todo el menú."
                    : $"Guardado. Esta caja oculta {quitados:N0} botón(es) del menú.";
                // flagOculto counts every row whose EnCatalogo is false, not only the rows changed
                // in this session.
                if (flagOculto > 0) msg += $"\n\nY {flagOculto:N0} quedaron ocultos en el CATÁLOGO: eso los esconde "
                    + "en TODAS las cajas, no solo en ésta.";
                if (cambios > 0) msg += $"\n\n{cambios:N0} cambio(s) de color o de imagen quedaron en el CATÁLOGO: se ven así en "
                    + "TODAS las cajas (el color, en las que no tengan el suyo).";

                XtraMessageBox.Show(msg, "Menú táctil por caja",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudo guardar: " + ex.Message, "Menú táctil por caja",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        // Cuántos cambios tocan el catálogo: color movido, imagen cambiada o visibilidad global cambiada.
        private int CambiosDeCatalogo()
        {
            // Counts pending images for any catalog, catalog colors that differ from the loaded
            // ones, and EnCatalogo values that differ from their Original. For example, one queued
            // image plus one row recolored from none to red gives 2.
            int n = _imagenes.Count;
            foreach (var s in Solapas())
            {
                var dt = s.Datos();
                if (s.ConClave || !dt.Columns.Contains("ColorTodasOrig")) continue;
                foreach (DataRow r in dt.Rows)
                {
                    // Both values go through ColorDeCatalogo, so 0 and DBNull count as equal, and
                    // so do integers that differ only in their top byte.
                    if (ColorDeCatalogo(r["ColorTodas"]) != ColorDeCatalogo(r["ColorTodasOrig"])) n++;
                    // Only Modified rows are compared. A checkbox toggled and then toggled back
                    // equals its Original and is not counted.
                    if (r.RowState == DataRowState.Modified &&
                        !Equals(r["EnCatalogo", DataRowVersion.Original], r["EnCatalogo"])) n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Turns a picker value into what the catalog stores: null or 0 becomes null, and any other
        /// value gets its top byte forced to FF. For example, 0x00FF0000 and 0xFFFF0000 both become
        /// 0xFFFF0000, which is -65536 as an int.
        /// </summary>
        private static int? ColorDeCatalogo(object v)
        {
            if (v == null || v == DBNull.Value) return null;
            var i = Convert.ToInt32(v);
            return i == 0 ? (int?)null : (i | unchecked((int)0xFF000000));
        }

        // Color y/o imagen que quedan escritos en el CATÁLOGO, no en la tabla de la
        // caja. El color solo se escribe si cambió; la imagen, si se eligió o se
        // quitó (null).
        private int GuardarColorEImagen(SqlConnection cnn, SqlTransaction tx, Solapa s)
        {
            // Articles have no catalog color or image here.
            if (s.ConClave) return 0;
            int n = 0;
            var dt = s.Datos();

            // One UPDATE is run for each row whose normalized color changed, and only if the
            // catalog has ColorBoton. n counts those updates.
            if (dt.Columns.Contains("ColorTodasOrig") &&
                ColumnaExiste(cnn, s.Catalogo, "ColorBoton", tx))
            {
                foreach (DataRow r in dt.Rows)
                {
                    var c = ColorDeCatalogo(r["ColorTodas"]);
                    if (c == ColorDeCatalogo(r["ColorTodasOrig"])) continue;
                    using var cmd = new SqlCommand(
                        $"UPDATE dbo.{s.Catalogo} SET ColorBoton = @c WHERE {s.ColId} = @i", cnn, tx);
                    // A null color writes DBNull, which clears the catalog color. Any other value
                    // is the normalized integer.
                    cmd.Parameters.Add("@c", System.Data.SqlDbType.Int).Value = (object)c ?? DBNull.Value;
                    cmd.Parameters.AddWithValue("@i", Convert.ToInt32(r["Id"]));
                    cmd.ExecuteNonQuery();
                    n++;
                }
            }

            // Las imágenes pendientes de este catálogo; null = quitarla.
            var imgs = new List<KeyValuePair<(string tabla, int id), byte[]>>();
            // Matches entries to this tab's catalog case-insensitively. Entries for other catalogs
            // are written when their own tab is processed.
            foreach (var kv in _imagenes)
                if (string.Equals(kv.Key.tabla, s.Catalogo, StringComparison.OrdinalIgnoreCase))
                    imgs.Add(kv);
            // When the catalog has no Imagen column, its queued entries are neither written nor
            // counted.
            if (imgs.Count > 0 && ColumnaExiste(cnn, s.Catalogo, "Imagen", tx))
            {
                foreach (var kv in imgs)
                {
                    using var cmd = new SqlCommand(
                        $"UPDATE dbo.{s.Catalogo} SET Imagen = @img WHERE {s.ColId} = @i", cnn, tx);
                    // Size -1 sends the parameter as varbinary(max). A null value clears the
                    // image.
                    cmd.Parameters.Add("@img", System.Data.SqlDbType.VarBinary, -1).Value = (object)kv.Value ?? DBNull.Value;
                    cmd.Parameters.AddWithValue("@i", kv.Key.id);
                    cmd.ExecuteNonQuery();
                    n++;
                }
            }
            return n;
        }

        // "Se ve en TODAS las cajas" — VisibleTouch en el catálogo. Solo en
        // categorías, familias y subfamilias, y solo si la columna ya existe en la
        // BD (si no, no hay columna que escribir).
        private int GuardarFlagGlobal(SqlConnection cnn, SqlTransaction tx, Solapa s)
        {
            if (s.ConClave) return 0;   // artículos no tienen visibilidad global
            bool tiene;
            // Same COL_LENGTH check as ColumnaExiste, run on the transaction. Any error counts as
            // absent.
            try
            {
                using var h = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo." + s.Catalogo + "','VisibleTouch') IS NULL THEN 0 ELSE 1 END", cnn, tx);
                tiene = Convert.ToInt32(h.ExecuteScalar() ?? 0) == 1;
            }
            catch { tiene = false; }
            if (!tiene) return 0;

            int ocultos = 0;
            // Writes VisibleTouch for every row, changed or not, and returns how many rows end up
            // hidden catalog-wide. A DBNull EnCatalogo is treated as visible.
            foreach (DataRow r in s.Datos().Rows)
            {
                bool enCatalogo = r["EnCatalogo"] == DBNull.Value || Convert.ToBoolean(r["EnCatalogo"]);
                if (!enCatalogo) ocultos++;
                using var cmd = new SqlCommand(
                    $"UPDATE dbo.{s.Catalogo} SET VisibleTouch = @v WHERE {s.ColId} = @i", cnn, tx);
                cmd.Parameters.AddWithValue("@v", enCatalogo);
                cmd.Parameters.AddWithValue("@i", Convert.ToInt32(r["Id"]));
                cmd.ExecuteNonQuery();
            }
            return ocultos;
        }

        /// <summary>
        /// Writes one tab's per-register state. A row that is visible, has Orden 0 and has no own
        /// color is the default, and it is stored as the absence of a row. Any other state is
        /// upserted. For example, Visible true with Orden 5 upserts Orden 5, while Visible true
        /// with Orden 0 and no color deletes the row. Returns the number of hidden rows.
        /// </summary>
        private int Guardar(SqlConnection cnn, SqlTransaction tx,
                            string tabla, string llave, DataTable dt, bool conColor)
        {
            int quitados = 0;
            // The articles table has no ColorCaja column, so no color is read for it even if the
            // caller passes conColor.
            bool tieneColorEnDt = conColor && dt.Columns.Contains("ColorCaja");
            foreach (DataRow r in dt.Rows)
            {
                int id = Convert.ToInt32(r["Id"]);
                bool visible = r["Visible"] == DBNull.Value || Convert.ToBoolean(r["Visible"]);
                int  orden   = r["Orden"]   == DBNull.Value ? 0 : Convert.ToInt32(r["Orden"]);
                if (!visible) quitados++;

                // 0 = ningún color propio en esta caja.
                string colorTxt = null;
                // A ColorCaja of 0 or DBNull means no own color. Any other value is converted to
                // the stored text by MenuTouchResolucion.ColorCajaTexto.
                if (tieneColorEnDt && r["ColorCaja"] != DBNull.Value)
                {
                    int c32 = Convert.ToInt32(r["ColorCaja"]);
                    if (c32 != 0) colorTxt = MenuTouchResolucion.ColorCajaTexto(c32);
                }

                // The DELETE is a no-op when the register never had a row for this item.
                if (visible && orden == 0 && colorTxt == null)
                {
                    using var del = new SqlCommand(
                        $"DELETE FROM dbo.{tabla} WHERE {llave}=@i AND IdCaja=@k", cnn, tx);
                    del.Parameters.AddWithValue("@i", id);
                    del.Parameters.AddWithValue("@k", _idCaja);
                    del.ExecuteNonQuery();
                    continue;
                }

                // IF EXISTS + UPDATE/INSERT, para que editar una fila existente no la
                // borre y la inserte de nuevo. El DELETE de arriba aplica solo cuando
                // la caja queda sin fila (visible=1, orden=0 y sin color).
                string colorSet  = conColor ? ", ColorBoton=@c" : "";
                // Without conColor the statement never mentions ColorBoton, so an UPDATE leaves
                // any existing value in that column as it was.
                string colorIns1 = conColor ? ", ColorBoton"    : "";
                string colorIns2 = conColor ? ", @c"            : "";
                using var cmd = new SqlCommand($@"
IF EXISTS (SELECT 1 FROM dbo.{tabla} WHERE {llave}=@i AND IdCaja=@k)
    UPDATE dbo.{tabla} SET Visible=@v, Orden=@o{colorSet} WHERE {llave}=@i AND IdCaja=@k;
ELSE
    INSERT INTO dbo.{tabla} ({llave}, IdCaja, Visible, Orden{colorIns1}) VALUES (@i, @k, @v, @o{colorIns2});", cnn, tx);
                cmd.Parameters.AddWithValue("@i", id);
                cmd.Parameters.AddWithValue("@k", _idCaja);
                cmd.Parameters.AddWithValue("@v", visible);
                cmd.Parameters.AddWithValue("@o", orden);
                if (conColor)
                {
                    // The text goes into an NVARCHAR(20) parameter, and DBNull is sent when there
                    // is no own color.
                    var pc = cmd.Parameters.Add("@c", System.Data.SqlDbType.NVarChar, 20);
                    pc.Value = colorTxt == null ? (object)DBNull.Value : colorTxt;
                }
                cmd.ExecuteNonQuery();
            }
            return quitados;
        }

        // ------------------------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and wires the controls. _tabs is added before _barra because docking is applied
        /// from the last-added control backwards: _barra takes the top strip and _tabs fills the
        /// rest. The four tab pages are added in the same order as the Solapas entries.
        /// </summary>
        private void InitializeComponent()
        {
            _barra = new System.Windows.Forms.FlowLayoutPanel();
            lblCaja = new DevExpress.XtraEditors.LabelControl();
            _cboCaja = new DevExpress.XtraEditors.LookUpEdit();
            btnMostrar = new DevExpress.XtraEditors.SimpleButton();
            btnOcultar = new DevExpress.XtraEditors.SimpleButton();
            btnCopiar = new DevExpress.XtraEditors.SimpleButton();
            btnImagen = new DevExpress.XtraEditors.SimpleButton();
            btnQuitarImagen = new DevExpress.XtraEditors.SimpleButton();
            btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            _tabs = new DevExpress.XtraTab.XtraTabControl();
            _pgCat = new DevExpress.XtraTab.XtraTabPage();
            _gridCat = new DevExpress.XtraGrid.GridControl();
            _viewCat = new DevExpress.XtraGrid.Views.Grid.GridView();
            _pgFam = new DevExpress.XtraTab.XtraTabPage();
            _gridFam = new DevExpress.XtraGrid.GridControl();
            _viewFam = new DevExpress.XtraGrid.Views.Grid.GridView();
            _pgSub = new DevExpress.XtraTab.XtraTabPage();
            _gridSub = new DevExpress.XtraGrid.GridControl();
            _viewSub = new DevExpress.XtraGrid.Views.Grid.GridView();
            _pgArt = new DevExpress.XtraTab.XtraTabPage();
            _gridArt = new DevExpress.XtraGrid.GridControl();
            _viewArt = new DevExpress.XtraGrid.Views.Grid.GridView();
            _barra.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_cboCaja.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_tabs).BeginInit();
            _tabs.SuspendLayout();
            _pgCat.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_gridCat).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_viewCat).BeginInit();
            _pgFam.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_gridFam).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_viewFam).BeginInit();
            _pgSub.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_gridSub).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_viewSub).BeginInit();
            _pgArt.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_gridArt).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_viewArt).BeginInit();
            SuspendLayout();
            // 
            // _barra — barra única de herramientas + caja, en orden fijo.
            // 
            _barra.AutoSize = true;
            _barra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _barra.Controls.Add(lblCaja);
            _barra.Controls.Add(_cboCaja);
            _barra.Controls.Add(btnMostrar);
            _barra.Controls.Add(btnOcultar);
            _barra.Controls.Add(btnCopiar);
            _barra.Controls.Add(btnImagen);
            _barra.Controls.Add(btnQuitarImagen);
            _barra.Controls.Add(btnGuardar);
            _barra.Dock = System.Windows.Forms.DockStyle.Top;
            _barra.Name = "_barra";
            _barra.Padding = new System.Windows.Forms.Padding(4);
            _barra.Size = new System.Drawing.Size(940, 52);
            _barra.TabIndex = 0;
            // 
            // lblCaja
            // 
            lblCaja.Margin = new System.Windows.Forms.Padding(4, 14, 4, 3);
            lblCaja.Name = "lblCaja";
            lblCaja.TabIndex = 0;
            lblCaja.Text = "Caja:";
            // 
            // _cboCaja
            // 
            _cboCaja.Margin = new System.Windows.Forms.Padding(3, 10, 12, 3);
            _cboCaja.Name = "_cboCaja";
            _cboCaja.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cboCaja.Size = new System.Drawing.Size(230, 24);
            _cboCaja.TabIndex = 1;
            _cboCaja.EditValueChanged += _cboCaja_EditValueChanged;
            // 
            // btnMostrar
            // 
            btnMostrar.Name = "btnMostrar";
            btnMostrar.Size = new System.Drawing.Size(140, 40);
            btnMostrar.TabIndex = 2;
            btnMostrar.Text = "Mostrar lo visible";
            btnMostrar.Click += btnMostrar_Click;
            // 
            // btnOcultar
            // 
            btnOcultar.Name = "btnOcultar";
            btnOcultar.Size = new System.Drawing.Size(140, 40);
            btnOcultar.TabIndex = 3;
            btnOcultar.Text = "Ocultar lo visible";
            btnOcultar.Click += btnOcultar_Click;
            // 
            // btnCopiar
            // 
            btnCopiar.Name = "btnCopiar";
            btnCopiar.Size = new System.Drawing.Size(160, 40);
            btnCopiar.TabIndex = 4;
            btnCopiar.Text = "Copiar de otra caja…";
            btnCopiar.Click += btnCopiar_Click;
            // 
            // btnImagen
            // 
            btnImagen.Name = "btnImagen";
            btnImagen.Size = new System.Drawing.Size(130, 40);
            btnImagen.TabIndex = 5;
            btnImagen.Text = "Imagen…";
            btnImagen.ToolTip = "Pone la foto del botón del renglón elegido. Es la del catálogo: se ve en TODAS las cajas.";
            btnImagen.Click += btnImagen_Click;
            // 
            // btnQuitarImagen
            // 
            btnQuitarImagen.Name = "btnQuitarImagen";
            btnQuitarImagen.Size = new System.Drawing.Size(130, 40);
            btnQuitarImagen.TabIndex = 6;
            btnQuitarImagen.Text = "Quitar imagen";
            btnQuitarImagen.ToolTip = "Quita la foto del botón del renglón elegido, en TODAS las cajas.";
            btnQuitarImagen.Click += btnQuitarImagen_Click;
            // 
            // btnGuardar
            // 
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new System.Drawing.Size(110, 40);
            btnGuardar.TabIndex = 7;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += btnGuardar_Click;
            // 
            // _tabs
            // 
            _tabs.Dock = System.Windows.Forms.DockStyle.Fill;
            _tabs.Name = "_tabs";
            _tabs.SelectedTabPage = _pgCat;
            _tabs.TabIndex = 1;
            _tabs.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] { _pgCat, _pgFam, _pgSub, _pgArt });
            // 
            // _pgCat
            // 
            _pgCat.Controls.Add(_gridCat);
            _pgCat.Name = "_pgCat";
            _pgCat.Text = "Categorías";
            // 
            // _gridCat
            // 
            _gridCat.Dock = System.Windows.Forms.DockStyle.Fill;
            _gridCat.MainView = _viewCat;
            _gridCat.Name = "_gridCat";
            _gridCat.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _viewCat });
            _viewCat.GridControl = _gridCat;
            _viewCat.Name = "_viewCat";
            _viewCat.OptionsBehavior.Editable = true;
            _viewCat.OptionsView.ColumnAutoWidth = true;
            _viewCat.OptionsView.ShowGroupPanel = false;
            // 
            // _pgFam
            // 
            _pgFam.Controls.Add(_gridFam);
            _pgFam.Name = "_pgFam";
            _pgFam.Text = "Familias";
            // 
            // _gridFam
            // 
            _gridFam.Dock = System.Windows.Forms.DockStyle.Fill;
            _gridFam.MainView = _viewFam;
            _gridFam.Name = "_gridFam";
            _gridFam.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _viewFam });
            _viewFam.GridControl = _gridFam;
            _viewFam.Name = "_viewFam";
            _viewFam.OptionsBehavior.Editable = true;
            _viewFam.OptionsView.ColumnAutoWidth = true;
            _viewFam.OptionsView.ShowGroupPanel = false;
            // 
            // _pgSub
            // 
            _pgSub.Controls.Add(_gridSub);
            _pgSub.Name = "_pgSub";
            _pgSub.Text = "Subfamilias";
            // 
            // _gridSub
            // 
            _gridSub.Dock = System.Windows.Forms.DockStyle.Fill;
            _gridSub.MainView = _viewSub;
            _gridSub.Name = "_gridSub";
            _gridSub.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _viewSub });
            _viewSub.GridControl = _gridSub;
            _viewSub.Name = "_viewSub";
            _viewSub.OptionsBehavior.Editable = true;
            _viewSub.OptionsView.ColumnAutoWidth = true;
            _viewSub.OptionsView.ShowGroupPanel = false;
            // 
            // _pgArt
            // 
            _pgArt.Controls.Add(_gridArt);
            _pgArt.Name = "_pgArt";
            _pgArt.Text = "Artículos";
            // 
            // _gridArt
            // 
            _gridArt.Dock = System.Windows.Forms.DockStyle.Fill;
            _gridArt.MainView = _viewArt;
            _gridArt.Name = "_gridArt";
            _gridArt.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _viewArt });
            _viewArt.GridControl = _gridArt;
            _viewArt.Name = "_viewArt";
            _viewArt.OptionsBehavior.Editable = true;
            _viewArt.OptionsView.ColumnAutoWidth = true;
            _viewArt.OptionsView.ShowGroupPanel = false;
            // 
            // FrmMenuTouchCaja
            // 
            ClientSize = new System.Drawing.Size(940, 580);
            Controls.Add(_tabs);
            Controls.Add(_barra);
            MinimumSize = new System.Drawing.Size(420, 300);
            Name = "FrmMenuTouchCaja";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Menú táctil por caja";
            Load += FrmMenuTouchCaja_Load;
            ((System.ComponentModel.ISupportInitialize)_gridCat).EndInit();
            ((System.ComponentModel.ISupportInitialize)_viewCat).EndInit();
            _pgCat.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_gridFam).EndInit();
            ((System.ComponentModel.ISupportInitialize)_viewFam).EndInit();
            _pgFam.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_gridSub).EndInit();
            ((System.ComponentModel.ISupportInitialize)_viewSub).EndInit();
            _pgSub.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_gridArt).EndInit();
            ((System.ComponentModel.ISupportInitialize)_viewArt).EndInit();
            _pgArt.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_tabs).EndInit();
            _tabs.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_cboCaja.Properties).EndInit();
            _barra.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
