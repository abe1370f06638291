/*
 * Shows inventory stock on two tabs. The first tab is a per-warehouse pivot built by CargarDatos.
 * It probes the database schema with ColExiste, reads the warehouses the user may reach and then
 * the articles and Existencias rows into one DataTable with a block of columns per warehouse.
 * ConstruirColumnas then builds matching bands, and VistaPivote_RowCellStyle colours low or
 * negative stock. The second tab is an article/piece tree that ConsultarPiezas fills from
 * ExistenciasPorPiezaRepo, using a filter built from lookups loaded by CargarCatalogosPiezas; the
 * _vistaArbolGuardada flag decides whether each query reapplies a saved column layout. The
 * internal members let tests drive the pivot and inspect its table, columns and summary text.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Windows.Forms;
using System.Drawing;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.BandedGrid;
using IxriZo.Helpers;
using IxriZo.Inventario;

namespace IxriZo.Consultas.Articulos
{
    /// <summary>
    /// Single form holding both tabs; the pivot is rebuilt on load and on every Actualizar, while
    /// the tree stays empty until a query is run.
    /// </summary>
    public sealed class FrmTabExistencias : XtraForm
    {
        // Nombre LÓGICO (no el del modelo) de la columna-bandera auxiliar que el pivote
        // inyecta en el DataTable cuando la unidad auxiliar está activa.
        internal const string ColUnidadAux = "UnidadAux";
        // Prefijo lógico de las columnas por almacén "existencia en unidad auxiliar".
        internal const string PrefijoExAux = "EXA_";

        /// <summary>
        /// Calcula «Exist. aux.» FORZADO aunque el parámetro global
        /// «EXISTENCIAS/UNIDAD_AUXILIAR» esté apagado. null = respetar el valor del global.
        /// </summary>
        [System.ComponentModel.Browsable(false),
         System.ComponentModel.DesignerSerializationVisibility(
             System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        internal bool? UnidadAuxiliarForzada { get; set; }

        /// <summary>La tabla bruta que llena el grid (pruebas).</summary>
        internal System.Data.DataTable DatosPivote => gridPivote.DataSource as System.Data.DataTable;

        /// <summary>Nombres LÓGICOS de las columnas del pivote (pruebas).</summary>
        internal System.Collections.Generic.IReadOnlyList<string> CamposPivote
        {
            // Reads the field names from the pivot view's current column collection, so the list
            // reflects the last ConstruirColumnas call (for example Clave, Descripcion, Unidad,
            // EX_3, MIN_3…).
            get
            {
                // A fresh list is built on each read, so callers get a snapshot and not a live
                // view of the grid columns.
                var r = new System.Collections.Generic.List<string>();
                foreach (DevExpress.XtraGrid.Columns.GridColumn c in vistaPivote.Columns) r.Add(c.FieldName);
                return r;
            }
        }

        /// <summary>El texto de la etiqueta de resumen (pruebas).</summary>
        internal string TextoInfoPivote => lblInfo.Text;

        /// <summary>Igual que «Actualizar», sin buscar el botón por su texto. Solo lo usan las pruebas.</summary>
        internal void ConsultarPivote() => CargarDatos();

        /// <summary>
        /// Ids of the warehouses shown in the pivot, in the same order as their bands; CargarDatos
        /// refills it after each successful load.
        /// </summary>
        private readonly List<int> _almacenIds = new List<int>();

        /// <summary>
        /// Layout must come first because ConfigurarUi adds columns, styles and a context menu to
        /// arbolPiezas, which InitializeComponent creates.
        /// </summary>
        public FrmTabExistencias()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// Sets up only the piece tree; the pivot's columns depend on the warehouse list and are
        /// built later on each load.
        /// </summary>
        private void ConfigurarUi()
        {
            // Columnas del árbol: artículo, piezas y, si se provee, los movimientos y los costos.
            AgregarColumnaArbol("Descripcion", "Artículo / pieza", 300, null, DevExpress.Utils.HorzAlignment.Near);
            // Each AgregarColumnaArbol call appends at the next VisibleIndex, so the order of
            // these calls is the default left-to-right column order.
            AgregarColumnaArbol("Clave",       "Clave",        100, null, DevExpress.Utils.HorzAlignment.Near);
            // "n4" keeps four decimals for quantities that can be fractional (metres, kilos),
            // while "n0" on Piezas shows whole counts.
            AgregarColumnaArbol("Existencia",  "Existencia",   100, "n4", DevExpress.Utils.HorzAlignment.Far);
            AgregarColumnaArbol("EnPiezas",    "En piezas",    100, "n4", DevExpress.Utils.HorzAlignment.Far);
            AgregarColumnaArbol("Diferencia",  "Diferencia",   100, "n4", DevExpress.Utils.HorzAlignment.Far);
            AgregarColumnaArbol("Piezas",      "Piezas",        60, "n0", DevExpress.Utils.HorzAlignment.Far);
            AgregarColumnaArbol("Estado",      "Pieza",         80, null, DevExpress.Utils.HorzAlignment.Near);
            AgregarColumnaArbol("Tono",        "Tono / tina",  100, null, DevExpress.Utils.HorzAlignment.Near);
            AgregarColumnaArbol("Ancho",       "Ancho (m)",     75, "n2", DevExpress.Utils.HorzAlignment.Far);
            AgregarColumnaArbol("Almacen",     "Almacén",      130, null, DevExpress.Utils.HorzAlignment.Near);
            AgregarColumnaArbol("Entrada",     "Entrada",       85, null, DevExpress.Utils.HorzAlignment.Near);
            AgregarColumnaArbol("Fecha",       "Fecha",         85, null, DevExpress.Utils.HorzAlignment.Near);
            AgregarColumnaArbol("Cantidad",    "Cantidad",      90, "n4", DevExpress.Utils.HorzAlignment.Far);
            AgregarColumnaArbol("Precio",      "Precio unit.",  90, "n2", DevExpress.Utils.HorzAlignment.Far);
            AgregarColumnaArbol("Total",       "Total",        100, "n2", DevExpress.Utils.HorzAlignment.Far);

            // El estilo de las filas se da para todo el árbol: el artículo en negritas y su
            // diferencia en rojo si no es cero; ventas en azul (o gris si están canceladas).
            arbolPiezas.NodeCellStyle += (_, e) =>
            {
                // Any failure while styling a node is logged at debug level and swallowed, so one
                // bad value cannot break painting of the whole tree.
                try
                {
                    // A node with no Nivel value is treated as level 0 and styled as an article
                    // row.
                    int nivel = Convert.ToInt32(e.Node.GetValue("Nivel") ?? 0);
                    // Level 0 is the article row: bold text, plus a red cell when its Diferencia
                    // is non-zero (for example existence 10 against pieces summing 9.5 gives 0.5,
                    // shown in red).
                    if (nivel == 0)
                    {
                        e.Appearance.Font = new System.Drawing.Font(e.Appearance.Font, FontStyle.Bold);
                        if (e.Column?.FieldName == "Diferencia")
                        {
                            var d = e.Node.GetValue("Diferencia");
                            if (d != null && d != DBNull.Value && Convert.ToDecimal(d) != 0)
                            {
                                e.Appearance.BackColor = System.Drawing.Color.FromArgb(255, 205, 205);
                                e.Appearance.ForeColor = System.Drawing.Color.FromArgb(170, 0, 0);
                            }
                        }
                        // Return early so article rows never pick up the piece or sale colours
                        // below.
                        return;
                    }
                    // Level 2 rows are sales hung under a piece: blue, or grey when the
                    // description contains "(CANCELADA)"; deeper levels get a neutral grey.
                    if (nivel >= 2)
                    {
                        string des = e.Node.GetValue("Descripcion")?.ToString() ?? string.Empty;
                        if (nivel == 2 && des.Contains("(CANCELADA)")) e.Appearance.ForeColor = System.Drawing.Color.FromArgb(150, 150, 150);
                        else if (nivel == 2) e.Appearance.ForeColor = System.Drawing.Color.FromArgb(0, 90, 158);
                        else e.Appearance.ForeColor = System.Drawing.Color.FromArgb(90, 90, 90);
                        return;
                    }
                    // Remaining rows are pieces (level 1): a Retazo gets a yellow background and a
                    // Bloqueada piece grey text; other states keep the default look.
                    string est = e.Node.GetValue("Estado")?.ToString() ?? string.Empty;
                    if (est == "Retazo") e.Appearance.BackColor = System.Drawing.Color.FromArgb(255, 235, 160);
                    else if (est == "Bloqueada") e.Appearance.ForeColor = System.Drawing.Color.FromArgb(130, 130, 130);
                }
                catch (System.Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmTabExistencias] estilo nodo: " + ex.Message, null); }
            };

            // The right-click menu on the tree offers the same column chooser and save actions as
            // the toolbar buttons, plus reset.
            var ctxPiezas = new ContextMenuStrip();
            var mColPiezas = new ToolStripMenuItem("Elegir columnas…");
            mColPiezas.Click += (_, __) => ElegirColumnasPiezas();
            var mGuardarPiezas = new ToolStripMenuItem("Guardar vista (columnas)");
            mGuardarPiezas.Click += (_, __) => GuardarVistaPiezas();
            var mRestablecerPiezas = new ToolStripMenuItem("Restablecer vista");
            mRestablecerPiezas.Click += (_, __) => RestablecerVistaPiezas();
            ctxPiezas.Items.AddRange(new ToolStripItem[] { mColPiezas, new ToolStripSeparator(), mGuardarPiezas, mRestablecerPiezas });
            arbolPiezas.ContextMenuStrip = ctxPiezas;
        }

        /// <summary>
        /// Runs once when the form opens; the pivot is queried right away, the tree's filter
        /// lookups are filled, and any saved tree layout is applied to the still-empty tree.
        /// </summary>
        private void FrmTabExistencias_Load(object sender, EventArgs e)
        {
            CargarDatos();
            // Catalogs are loaded after the pivot so a catalog failure, which is only logged,
            // never stops the stock grid from appearing.
            CargarCatalogosPiezas();
            // La primera consulta solo arma la vista del pivote; el arbol se lee hasta el clic.
            _vistaArbolGuardada = ConsultaVistasLayoutHelper.AplicarVistaArbol(this, arbolPiezas, null);
        }

        /// <summary>
        /// Toolbar buttons and context-menu items route to the same methods, so both paths keep
        /// _vistaArbolGuardada in step.
        /// </summary>
        private void BtnColumnasPiezas_Click(object sender, EventArgs e) => ElegirColumnasPiezas();
        private void BtnGuardarVistaPiezas_Click(object sender, EventArgs e) => GuardarVistaPiezas();

        // ──────── vista de la consulta del árbol (columnas y orden) ────────
        // Si el usuario ya dejo una vista guardada, la recarga no vuelve a ponerle el "por defecto".

        private bool _vistaArbolGuardada;

        private void ElegirColumnasPiezas()
        {
            // Opens the tree's built-in column customization window; errors are only logged.
            try { arbolPiezas.ColumnsCustomization(); }
            catch (System.Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmTabExistencias] columnas: " + ex.Message, null); }
        }

        private void GuardarVistaPiezas()
        {
            // Persists the current tree layout and marks it saved, so later queries reapply it
            // instead of best-fitting columns.
            ConsultaVistasLayoutHelper.GuardarVistaArbol(this, arbolPiezas, null);
            _vistaArbolGuardada = true;
        }

        private void RestablecerVistaPiezas()
        {
            // Clears the stored tree layout and drops the flag, so the next query falls back to
            // BestFitColumns; the columns are also fitted right away.
            ConsultaVistasLayoutHelper.RestablecerVistaArbol(this, arbolPiezas, null);
            _vistaArbolGuardada = false;
            arbolPiezas.BestFitColumns();
        }
        /// <summary>
        /// Actualizar reruns the whole pivot load, including schema probing and rebuilding of the
        /// columns.
        /// </summary>
        private void BtnActualizar_Click(object sender, EventArgs e) => CargarDatos();

        private void CargarDatos()
        {
            // All database and grid work is inside one try, so any error shows a message box and
            // leaves the previous grid data in place; the finally always restores the cursor.
            try
            {
                Cursor = Cursors.WaitCursor;

                // One connection is shared by all schema probes and queries below and is closed
                // when the method ends.
                using var cnn = SqlConnectionFactory.OpenNew();

                // Resolver dinámicamente el alcance de almacenes (id/descripción) y
                // nombres de columnas, para soportar variantes del esquema.
                string colIdA = ColExiste(cnn, "Almacenes", "IdAlmacen") ? "IdAlmacen" : "id";
                // Falls back to DESCRIPCION when neither Nombre nor Descripcion is found, without
                // probing for it.
                string colNomA = ColExiste(cnn, "Almacenes", "Nombre") ? "Nombre"
                                : (ColExiste(cnn, "Almacenes", "Descripcion") ? "Descripcion" : "DESCRIPCION");
                // Only filters out inactive warehouses when the Activo column exists; a NULL
                // Activo counts as active.
                string whereAct = ColExiste(cnn, "Almacenes", "Activo") ? "WHERE ISNULL(Activo,1)=1" : "";

                var almacenes = new List<(int Id, string Nombre)>();
                {
                    // Column names come only from the literal choices above and are bracketed;
                    // warehouses are sorted by name via ORDER BY 2.
                    using var cmd = new SqlCommand(
                        $"SELECT [{colIdA}] AS Id, [{colNomA}] AS Nombre FROM dbo.Almacenes {whereAct} ORDER BY 2", cnn);
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) almacenes.Add((Convert.ToInt32(r["Id"]), r["Nombre"]?.ToString() ?? $"Almacén {r["Id"]}"));
                }
                // ¿A qué almacenes puede llegar este usuario?
                var (alcanceAlm, almPerm) = IxriZo.Franquicias.FranquiciaReportGuard.AlcanceAlmacenes();
                if (alcanceAlm) almacenes = almacenes.FindAll(a => almPerm.Contains(a.Id));

                // ¿Se muestra la unidad auxiliar? (parámetro global, salvo que se fuerce).
                // Solo se agregan estas columnas si la columna del modelo existe en la base.
                bool verAux = UnidadAuxiliarForzada ?? ExistenciasAuxiliarConfig.Mostrar();
                // Auxiliary stock is shown only if both model columns exist, so a setting that is
                // on does nothing on a database without them.
                bool existeAux = verAux && ColExiste(cnn, "Articulos", "ManejaUnidadAuxiliar")
                                         && ColExiste(cnn, "Existencias", "ExistenciaAuxiliar");
                bool mostrarAux = verAux && existeAux;
                // The unit label column is optional: without Articulos.UnidadAuxiliar the query
                // returns an empty string as UnidadAux.
                bool defineUnidadAux = mostrarAux && ColExiste(cnn, "Articulos", "UnidadAuxiliar");

                // Tabla virtual: artículo + un bloque de columnas por almacén
                var dt = new DataTable("TabExistencias");
                // Column layout example for warehouses 3 and 7 with auxiliary units on: Clave,
                // Descripcion, Unidad, UnidadAux, then EX_3, EXA_3, MIN_3, MAX_3, VCU_3, VCP_3,
                // and the same six for 7.
                dt.Columns.Add("Clave", typeof(string));
                dt.Columns.Add("Descripcion", typeof(string));
                dt.Columns.Add("Unidad", typeof(string));
                if (mostrarAux) dt.Columns.Add(ColUnidadAux, typeof(string));
                foreach (var a in almacenes)
                {
                    dt.Columns.Add($"EX_{a.Id}", typeof(decimal));
                    if (mostrarAux) dt.Columns.Add($"{PrefijoExAux}{a.Id}", typeof(decimal));
                    dt.Columns.Add($"MIN_{a.Id}", typeof(decimal));
                    dt.Columns.Add($"MAX_{a.Id}", typeof(decimal));
                    dt.Columns.Add($"VCU_{a.Id}", typeof(decimal));
                    dt.Columns.Add($"VCP_{a.Id}", typeof(decimal));
                }

                // Both fallbacks end at Nombre, so a Unidades table with neither column will make
                // the article query fail.
                string colUni = ColExiste(cnn, "Unidades", "Nombre") ? "Nombre"
                                 : (ColExiste(cnn, "Unidades", "Descripcion") ? "Descripcion" : "Nombre");
                // Articles must be active, and also flagged to carry inventory when that column
                // exists; NULL counts as yes in both checks.
                string whereArt = ColExiste(cnn, "Articulos", "ManejaInventario")
                    ? "WHERE ISNULL(a.Activo,1)=1 AND ISNULL(a.ManejaInventario,1)=1"
                    : "WHERE ISNULL(a.Activo,1)=1";
                // Maps article id to its row so the Existencias rows read next can be placed
                // without a join in SQL.
                var filaPorArt = new Dictionary<int, DataRow>();
                // Ids of articles that manage the auxiliary unit; only these get EXA_ values and
                // they are counted in the summary label.
                var maneja = new HashSet<int>();
                // The alias UnidadAux must equal ColUnidadAux because the row copy below reads the
                // reader by that constant.
                string selAux = !mostrarAux ? string.Empty
                    : ", CAST(ISNULL(a.ManejaUnidadAuxiliar,0) AS INT) AS ManejaAux, "
                      + (defineUnidadAux ? "LTRIM(RTRIM(ISNULL(a.UnidadAuxiliar,'')))" : "CAST('' AS NVARCHAR(50))")
                      + " AS UnidadAux";
                using (var cmd = new SqlCommand($@"
SELECT a.IdArticulo, ISNULL(a.Clave,'') AS Clave, ISNULL(a.Nombre,'') AS Nombre,
       ISNULL(u.[{colUni}],'') AS Unidad{selAux}
FROM dbo.Articulos a
LEFT JOIN dbo.Unidades u ON u.IdUnidad = a.IdUnidad
{whereArt}
ORDER BY a.Nombre", cnn))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        // One row per article, in article-name order from the query.
                        var row = dt.NewRow();
                        row["Clave"] = r["Clave"]?.ToString() ?? "";
                        row["Descripcion"] = r["Nombre"]?.ToString() ?? "";
                        row["Unidad"] = r["Unidad"]?.ToString() ?? "";
                        int ida = Convert.ToInt32(r["IdArticulo"]);
                        // ManejaAux is only read when the aux columns were selected; otherwise
                        // reading it would fail because the column is absent.
                        bool articuloManejaAux = mostrarAux && Convert.ToInt32(r["ManejaAux"]) == 1;
                        // Articles without the auxiliary unit keep DBNull in UnidadAux and EXA_
                        // cells, which shows as blank rather than zero.
                        if (articuloManejaAux) { maneja.Add(ida); row[ColUnidadAux] = r[ColUnidadAux]?.ToString() ?? ""; }
                        foreach (var a in almacenes)
                        {
                            // Every warehouse starts at zero, so an article with no Existencias
                            // row in a warehouse shows 0 there instead of an empty cell.
                            row[$"EX_{a.Id}"] = 0m;
                            if (articuloManejaAux) row[$"{PrefijoExAux}{a.Id}"] = 0m;
                            row[$"MIN_{a.Id}"] = 0m;
                            row[$"MAX_{a.Id}"] = 0m;
                            row[$"VCU_{a.Id}"] = 0m;
                            row[$"VCP_{a.Id}"] = 0m;
                        }
                        dt.Rows.Add(row);
                        // The indexer overwrites rather than throws, so a repeated IdArticulo
                        // would leave the later row as the one that receives stock.
                        filaPorArt[ida] = row;
                    }

                // Missing cost columns are replaced by a literal 0, which makes both cost values
                // zero instead of failing the query.
                string colCU = ColExiste(cnn, "Existencias", "CostoUltimo") ? "ISNULL(CostoUltimo,0)" : "0";
                string colCP = ColExiste(cnn, "Existencias", "CostoPromedio") ? "ISNULL(CostoPromedio,0)" : "0";
                string selAuxEx = mostrarAux ? ",\n       ISNULL(ExistenciaAuxiliar,0) AS ExistenciaAux" : string.Empty;
                using (var cmd = new SqlCommand($@"
SELECT IdArticulo, IdAlmacen,
       ISNULL(Existencia,0)        AS Existencia,
       ISNULL(ExistenciaMinima,0)  AS Minima,
       ISNULL(ExistenciaMaxima,0)  AS Maxima,
       {colCU}                     AS CostoUltimo,
       {colCP}                     AS CostoPromedio{selAuxEx}
FROM dbo.Existencias", cnn))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        int ida = Convert.ToInt32(r["IdArticulo"]);
                        int ida2 = Convert.ToInt32(r["IdAlmacen"]);
                        // Stock of articles filtered out above (inactive or not inventoried) is
                        // skipped.
                        if (!filaPorArt.TryGetValue(ida, out var row)) continue;
                        // Stock in warehouses outside the list, whether inactive or outside the
                        // user's scope, is skipped because its column was never created.
                        if (!dt.Columns.Contains($"EX_{ida2}")) continue;   // almacén no visible
                        decimal ex = Convert.ToDecimal(r["Existencia"]);
                        decimal cu = Convert.ToDecimal(r["CostoUltimo"]);
                        decimal cp = Convert.ToDecimal(r["CostoPromedio"]);
                        row[$"EX_{ida2}"] = ex;
                        row[$"MIN_{ida2}"] = Convert.ToDecimal(r["Minima"]);
                        row[$"MAX_{ida2}"] = Convert.ToDecimal(r["Maxima"]);
                        // Stock value is quantity times unit cost rounded to cents, for example 12
                        // × 3.4567 = 41.4804 → 41.48.
                        row[$"VCU_{ida2}"] = Math.Round(ex * cu, 2);
                        row[$"VCP_{ida2}"] = Math.Round(ex * cp, 2);
                        // Only articles in maneja receive an auxiliary quantity; others keep the
                        // blank cell set earlier.
                        if (maneja.Contains(ida))
                            row[$"{PrefijoExAux}{ida2}"] = Convert.ToDecimal(r["ExistenciaAux"]);
                    }

                // Refreshed only after all reads succeed, so an error keeps the previous list.
                _almacenIds.Clear();
                foreach (var a in almacenes) _almacenIds.Add(a.Id);

                // Columns are rebuilt before the data is bound; since AutoPopulateColumns is off,
                // only these columns appear even though the table holds more.
                ConstruirColumnas(almacenes, mostrarAux);
                gridPivote.DataSource = dt;
                vistaPivote.BestFitColumns();

                // Three cases: aux off adds nothing; aux on but columns missing explains why
                // nothing shows; otherwise reports how many articles use it.
                string notaAux = !verAux ? string.Empty :
                    !existeAux ? " La unidad auxiliar está encendida en Configuración, pero esta base no tiene sus columnas (Articulos.ManejaUnidadAuxiliar y Existencias.ExistenciaAuxiliar)."
                               : $" Unidad auxiliar: {maneja.Count} artículo(s) la manejan; «Exist. aux.» vacía = " +
                                 "el artículo no la maneja.";
                // The red-cell rule in the text matches the check in VistaPivote_RowCellStyle.
                lblInfo.Text = $"{dt.Rows.Count} artículo(s) · {almacenes.Count} almacén(es). " +
                               "Rojo = existencia negativa o ≤ stock mínimo." + notaAux;
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the user sees only its message.
                AppLogger.Error("[FrmTabExistencias.CargarDatos]", ex);
                XtraMessageBox.Show("Error al cargar existencias: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { Cursor = Cursors.Default; }
        }

        // ---------------- Pivote ----------------

        private void ConstruirColumnas(List<(int Id, string Nombre)> almacenes, bool verAux)
        {
            // Bands and columns are cleared on every reload because the set of warehouses, and so
            // the set of bands, can change between loads.
            vistaPivote.Bands.Clear();
            vistaPivote.Columns.Clear();

            var bandArt = new GridBand { Caption = "Artículo" };
            vistaPivote.Bands.Add(bandArt);
            AddCol(bandArt, "Clave", "Clave", 90, false);
            AddCol(bandArt, "Descripcion", "Descripción", 240, false);
            AddCol(bandArt, "Unidad", "Unidad", 90, false);
            // Same flag as the per-warehouse Exist. aux. columns, so the unit label and the
            // quantities are shown or hidden together.
            if (verAux) AddCol(bandArt, ColUnidadAux, "Unidad aux.", 90, false);

            // Costos: sin permiso se ocultan sin tocar la base.
            bool verCostos = CostosVisibles.Permitido();

            // One band per warehouse, in the order of the list, which is sorted by warehouse name.
            foreach (var a in almacenes)
            {
                var band = new GridBand { Caption = a.Nombre };
                vistaPivote.Bands.Add(band);
                AddCol(band, $"EX_{a.Id}", "Existencia", 90, true);
                // En unidad auxiliar el número va tal cual (la etiqueta de la unidad,
                // en «Unidad aux.», dice de qué medida es).
                if (verAux) AddCol(band, $"{PrefijoExAux}{a.Id}", "Exist. aux.", 90, true);
                AddCol(band, $"MIN_{a.Id}", "Mín", 55, true);
                AddCol(band, $"MAX_{a.Id}", "Máx", 55, true);
                // Without cost permission the VCU_ and VCP_ values still sit in the DataTable but
                // get no grid columns.
                if (verCostos)
                {
                    // Cost columns are the only ones with a footer sum, giving the total stock
                    // value per warehouse.
                    AddCol(band, $"VCU_{a.Id}", "Costo Exist. (Últ.)", 120, true, "C2", footerSum: true);
                    AddCol(band, $"VCP_{a.Id}", "Costo Exist. (Prom.)", 120, true, "C2", footerSum: true);
                }
            }

            // The footer row is needed for the cost sums; it is empty when costs are hidden.
            vistaPivote.OptionsView.ShowFooter = true;
        }

        private void AddCol(GridBand band, string field, string caption, int width, bool numerico,
                            string numFormat = "N2", bool footerSum = false)
        {
            // Each column is bound to a DataTable field by name, so field strings here must match
            // those added in CargarDatos.
            var col = new BandedGridColumn
            {
                FieldName = field,
                Caption = caption,
                Visible = true,
                Width = width
            };
            // Numeric columns are right-aligned and default to "N2", so existence and min/max show
            // two decimals.
            if (numerico)
            {
                col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = numFormat;
                col.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            }
            if (footerSum)
            {
                // The footer total uses currency format regardless of the cell format passed in.
                col.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.Sum;
                col.SummaryItem.DisplayFormat = "{0:C2}";
            }
            band.Columns.Add(col);
        }

        // Resalta en rojo la existencia que está en negativo o en su nivel de mínimo
        // (en el almacén donde ocurre).
        private void VistaPivote_RowCellStyle(object sender, DevExpress.XtraGrid.Views.Grid.RowCellStyleEventArgs e)
        {
            // Only plain existence columns are coloured; EXA_ names fail the "EX_" prefix check at
            // the third character, so auxiliary quantities are never highlighted.
            string? f = e.Column?.FieldName;
            if (f == null || !f.StartsWith("EX_", StringComparison.Ordinal)) return;

            if (vistaPivote.GetRow(e.RowHandle) is not DataRowView drv) return;
            // The text after "EX_" is the warehouse id, used to find the matching MIN_ column.
            string ida = f.Substring(3);
            decimal ex = ToDec(drv[f]);
            decimal min = drv.Row.Table.Columns.Contains("MIN_" + ida) ? ToDec(drv["MIN_" + ida]) : 0m;

            // Red when stock is negative or at or below a positive minimum: ex=5, min=5 is red;
            // ex=5, min=0 is not; ex=-1 is always red.
            bool rojo = ex < 0 || (min > 0 && ex <= min);
            if (!rojo) return;

            e.Appearance.BackColor = System.Drawing.Color.FromArgb(255, 205, 205);
            e.Appearance.ForeColor = System.Drawing.Color.FromArgb(170, 0, 0);
            // The Use flags make the grid apply these colours over its default cell appearance.
            e.Appearance.Options.UseBackColor = true;
            e.Appearance.Options.UseForeColor = true;
        }

        // ---------------- Excel ----------------

        private void BtnExcel_Click(object sender, EventArgs e)
        {
            // Export is refused on an empty view.
            if (vistaPivote.RowCount == 0)
            {
                XtraMessageBox.Show("No hay datos para exportar.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The suggested file name carries a timestamp from the system clock helper, so
            // repeated exports do not collide by default.
            using var sfd = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = $"Existencias_{Configuracion.HorarioSistema.Ahora():yyyyMMdd_HHmmss}.xlsx"
            };
            if (sfd.ShowDialog() != DialogResult.OK) return;
            try
            {
                // Exports the grid as currently shown (bands, visible columns, formats), not the
                // raw DataTable.
                gridPivote.ExportToXlsx(sfd.FileName);
                XtraMessageBox.Show("Exportado:\n" + sfd.FileName, "Exportación", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al exportar: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ---------------- Árbol artículo / piezas ----------------

        // La consulta = el reporte universal de trazabilidad ("Existencias (artículos)"). Pantalla
        // y reporte leen de ahi, asi la pestana no puede volver a divergir del reporte.

        private void TxtFiltroPiezas_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter runs the query; marking it handled and suppressing the key press stops
            // the key from being processed further by the editor.
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = true;
            e.SuppressKeyPress = true;
            ConsultarPiezas();
        }

        private void BtnConsultarPiezas_Click(object sender, EventArgs e) => ConsultarPiezas();
        private void BtnExpandirPiezas_Click(object sender, EventArgs e) => arbolPiezas.ExpandAll();
        private void BtnColapsarPiezas_Click(object sender, EventArgs e) => arbolPiezas.CollapseAll();

        /// <summary>
        /// Builds the filter from the toolbar, runs the shared piece repository query and fills the
        /// tree plus its summary label.
        /// </summary>
        private void ConsultarPiezas()
        {
            // There is no catch here; the finally only restores the cursor, so exceptions from the
            // query propagate to the caller.
            Cursor = Cursors.WaitCursor;
            try
            {
                var r = IxriZo.Trazabilidad.ExistenciasPorPiezaRepo.Consultar(ArmarFiltroPiezas());
                // On a reported query failure the tree is cleared and the label turns red with the
                // error, so old results are not mistaken for current ones.
                if (r.FalloConsulta)
                {
                    arbolPiezas.DataSource = null;
                    lblInfoPiezas.Text = "No se pudieron leer las existencias por pieza: " + r.Error;
                    lblInfoPiezas.Appearance.ForeColor = Color.FromArgb(170, 0, 0);
                    return;
                }
                arbolPiezas.DataSource = r.Nodos;
                // Expands first so a saved layout or best-fit is measured against every level,
                // including pieces and sales.
                arbolPiezas.ExpandAll();
                // Si el usuario guardo una vista de este arbol, se aplica; si no, se ajustan
                // las columnas al contenido.
                if (_vistaArbolGuardada) ConsultaVistasLayoutHelper.AplicarVistaArbol(this, arbolPiezas, null);
                else arbolPiezas.BestFitColumns();

                // El DESCUADRE es el resultado resaltado del árbol: el artículo y sus
                // piezas deben sumar lo mismo. Si la diferencia = 0, los dos libros cuadran.
                bool alerta = r.ConDiferencia > 0 || r.ConDescuadreEscondido > 0;
                // Red label when any article is out of balance, either in total or hidden across
                // warehouses.
                lblInfoPiezas.Appearance.ForeColor = alerta ? Color.FromArgb(170, 0, 0) : Color.DimGray;
                string q = r.ConDiferencia == 0
                    ? "la existencia y las piezas cuadran en todos."
                    : $"{r.ConDiferencia} artículo(s) donde la existencia y sus piezas NO suman lo mismo (en rojo): " +
                      "alguno de los dos libros va atrasado — revise el kardex del artículo y el de sus piezas.";
                // Articles whose total balances but not per warehouse get their own warning,
                // because an excess in one warehouse can cancel a shortage in another.
                string esc = r.ConDescuadreEscondido > 0
                    ? $"  ⚠ {r.ConDescuadreEscondido} artículo(s) cuadran EN TOTAL y no por almacén " +
                      "(un almacén de más y otro de menos se tapan entre sí): abra el artículo y mire sus almacenes."
                    : string.Empty;
                var aviso = string.Empty;
                // A null Avisos list is treated as empty.
                var avisos = r.Avisos ?? new System.Collections.Generic.List<string>();
                if (avisos.Count > 0)
                    aviso = "  ⚠ " + string.Join("  ", avisos);
                // Summary order: counts, totals with four decimals, balance verdict, hidden
                // mismatch warning, missing fabric-schema note, then repository warnings.
                lblInfoPiezas.Text =
                    $"{r.Articulos} artículo(s) · {r.Piezas} pieza(s) · {r.Ventas} ticket(s) colgados · {r.TotalExistencia:N4} en existencia · " +
                    $"{r.TotalEnPiezas:N4} en piezas · {q}{esc}" +
                    (r.EsquemaSinTela ? "  (esta base no tiene tono ni ancho: falta la migración de rollos)" : string.Empty) +
                    aviso;
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Fills every filter lookup with a "(todas)" row at Id 0 and selects it, so a new query
        /// starts unfiltered.
        /// </summary>
        private void CargarCatalogosPiezas()
        {
            try
            {
                // Each catalog passes through ConTodas, which needs Id and Nombre columns in the
                // source table.
                lueFamilia.Properties.DataSource = ConTodas(IxriZo.Articulos.AgrupacionCatalogoRepo.Listar(IxriZo.Core.Articulos.AgrupacionBusqueda.Familia));
                lueSubfamilia.Properties.DataSource = ConTodas(IxriZo.Articulos.AgrupacionCatalogoRepo.Listar(IxriZo.Core.Articulos.AgrupacionBusqueda.Subfamilia));
                lueCategoria.Properties.DataSource = ConTodas(IxriZo.Articulos.AgrupacionCatalogoRepo.Listar(IxriZo.Core.Articulos.AgrupacionBusqueda.Categoria));
                lueProveedor.Properties.DataSource = ConTodas(ListarProveedores());
                lueTiendaPiezas.Properties.DataSource = ConTodas(ListarTiendas());
                lueAlmacenPiezas.Properties.DataSource = ConTodas(ListarAlmacenes());
                // Setting the store to 0 can raise its EditValueChanged handler, which reloads the
                // full warehouse list; the warehouse lookup is set after it, so it still ends at
                // 0.
                foreach (var l in new[] { lueFamilia, lueSubfamilia, lueCategoria, lueProveedor, lueTiendaPiezas, lueAlmacenPiezas })
                    l.EditValue = 0;
            }
            catch (System.Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmTabExistencias] catálogos de piezas: " + ex.Message, null); }
        }

        // Al cambiar la tienda, el combo de almacén solo ofrece los de esa tienda
        // (los que tienen IdTienda de ella).
        private void LueTiendaPiezas_EditValueChanged(object sender, EventArgs e)
        {
            // Errors while reloading the warehouse lookup are logged and the previous list stays.
            try
            {
                // IdElegido turns the "(todas)" row (Id 0) into null, and ListarAlmacenes then
                // applies no store filter.
                int? idTienda = IdElegido(lueTiendaPiezas);
                int? antes = IdElegido(lueAlmacenPiezas);
                lueAlmacenPiezas.Properties.DataSource = ConTodas(ListarAlmacenes(idTienda));
                // The previous warehouse is kept only if it is still in the new list; otherwise
                // the lookup drops back to "(todas)".
                bool sigue = antes.HasValue && lueAlmacenPiezas.Properties.DataSource is DataTable d
                             && d.Rows.Cast<DataRow>().Any(r => Convert.ToInt32(r["Id"]) == antes.Value);
                lueAlmacenPiezas.EditValue = sigue ? antes.Value : 0;
            }
            catch (System.Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmTabExistencias] almacenes por tienda: " + ex.Message, null); }
        }

        private static DataTable ListarTiendas()
        {
            // Returns an Id/Nombre table in the shape ConTodas and the lookups expect; on any
            // error it is returned empty.
            var dt = new DataTable();
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Nombre", typeof(string));
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                // Table and column names for stores come from the statistics schema helper; no
                // stores table means an empty list.
                var sm = IxriZo.Consultas.Estadisticas.EstadisticasSchemaHelper.Build(cn);
                if (string.IsNullOrEmpty(sm.TiendasTable)) return dt;
                string filtro = IxriZo.Consultas.Estadisticas.EstadisticasSchemaHelper.ColumnExists(cn, sm.TiendasTable, "Activo")
                    ? " WHERE ISNULL(t.[Activo],1)=1" : string.Empty;
                var tdt = new DataTable();
                new SqlDataAdapter(
                    $"SELECT t.[{sm.TiendasIdCol}] AS Id, t.[{sm.TiendasNombreCol}] AS Nombre " +
                    $"FROM [{sm.TiendasTable}] t{filtro} ORDER BY 2", cn).Fill(tdt);
                // The franchise filter is applied to the raw result before copying, so
                // out-of-scope stores never reach the lookup.
                IxriZo.Franquicias.FranquiciaReportGuard.FiltrarCatalogoTiendas(tdt, "Id");
                foreach (DataRow r in tdt.Rows)
                {
                    // Rows whose id does not parse as an integer are dropped.
                    if (int.TryParse(r["Id"]?.ToString(), out int id))
                        dt.Rows.Add(id, r["Nombre"]?.ToString() ?? string.Empty);
                }
            }
            catch (System.Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmTabExistencias] tiendas: " + ex.Message, null); }
            return dt;
        }

        // Almacenes disponibles; si se da tienda, solo los de esa tienda (IdTienda).
        private static DataTable ListarAlmacenes(int? idTienda = null)
        {
            // Same Id/Nombre shape as ListarTiendas, built from the inventory movement catalog
            // after the franchise filter.
            var dt = new DataTable();
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Nombre", typeof(string));
            try
            {
                var src = IxriZo.Inventario.FrmMovimientoInventario.ObtenerCatalogoAlmacenes();
                IxriZo.Franquicias.FranquiciaReportGuard.FiltrarCatalogoAlmacenes(src, "id");
                // A store id of 0 or less means no store filter; a null from AlmacenesDeTienda
                // also disables it.
                var ofTienda = idTienda.HasValue && idTienda.Value > 0 ? AlmacenesDeTienda(idTienda.Value) : null;
                // Picks the name column by preference: DESCRIPCION, then Nombre, then the second
                // column, then id itself.
                var nomCol = src.Columns.Contains("DESCRIPCION") ? "DESCRIPCION"
                    : (src.Columns.Contains("Nombre") ? "Nombre" : (src.Columns.Count > 1 ? src.Columns[1].ColumnName : "id"));
                foreach (DataRow r in src.Rows)
                {
                    if (!int.TryParse(r["id"]?.ToString(), out int id)) continue;
                    // With a store set, warehouses that do not belong to it are skipped.
                    if (ofTienda != null && !ofTienda.Contains(id)) continue;
                    dt.Rows.Add(id, r[nomCol]?.ToString() ?? string.Empty);
                }
            }
            catch (System.Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmTabExistencias] almacenes: " + ex.Message, null); }
            return dt;
        }

        // Ids de almacén que tiene una tienda (null si la tabla Almacenes no tiene IdTienda).
        private static HashSet<int>? AlmacenesDeTienda(int idTienda)
        {
            // Returns null, meaning "do not filter", when the IdTienda column is missing or the
            // query fails, so the caller then lists all warehouses.
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                if (!ColExiste(cn, "Almacenes", "IdTienda")) return null;
                var set = new HashSet<int>();
                // The store id is passed as a parameter rather than put into the SQL text.
                using var cmd = new SqlCommand("SELECT IdAlmacen FROM dbo.Almacenes WHERE IdTienda = @t", cn);
                cmd.Parameters.AddWithValue("@t", idTienda);
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) set.Add(rd.GetInt32(0));
                return set;
            }
            catch (System.Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmTabExistencias] almacenes de tienda: " + ex.Message, null); return null; }
        }

        // Copia de un catálogo con una fila "(todas)" arriba (filtro opcional).
        private static DataTable ConTodas(DataTable dt)
        {
            // Clone copies only the schema, so the "(todas)" row at Id 0 goes first and the
            // catalog rows are imported after it.
            var nd = dt.Clone();
            var fila = nd.NewRow(); fila["Id"] = 0; fila["Nombre"] = "(todas)";
            nd.Rows.Add(fila);
            foreach (DataRow r in dt.Rows) nd.ImportRow(r);
            return nd;
        }

        /// <summary>
        /// Active providers sorted by name; the first two columns must read as int and string.
        /// </summary>
        private static DataTable ListarProveedores()
        {
            var dt = new DataTable();
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Nombre", typeof(string));
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                string filtroAct = ColExiste(cn, "Proveedores", "Activo") ? " WHERE ISNULL(Activo,1) = 1" : string.Empty;
                using var cmd = new SqlCommand("SELECT IdProveedor, ISNULL(Nombre,'') FROM dbo.Proveedores" + filtroAct + " ORDER BY 2", cn);
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) dt.Rows.Add(rd.GetInt32(0), rd.GetString(1));
            }
            catch (System.Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmTabExistencias] proveedores: " + ex.Message, null); }
            return dt;
        }

        /// <summary>
        /// Snapshot of every toolbar filter for the repository; each lookup left on "(todas)"
        /// becomes null, meaning no filter.
        /// </summary>
        private IxriZo.Trazabilidad.FiltroPiezas ArmarFiltroPiezas() => new IxriZo.Trazabilidad.FiltroPiezas
        {
            Texto = txtFiltroPiezas.Text,
            SoloConPiezas = chkSoloConPiezas.Checked,
            IncluirAgotadas = chkAgotadasPiezas.Checked,
            IdFamilia = IdElegido(lueFamilia),
            IdSubfamilia = IdElegido(lueSubfamilia),
            IdCategoria = IdElegido(lueCategoria),
            IdProveedor = IdElegido(lueProveedor),
            IdAlmacen = IdElegido(lueAlmacenPiezas),
            IdTienda = IdElegido(lueTiendaPiezas),
            Estado = cboEstadoPiezas.SelectedIndex switch
            {
                1 => IxriZo.Trazabilidad.EstadoPiezaFiltro.Cerradas,
                2 => IxriZo.Trazabilidad.EstadoPiezaFiltro.Abiertas,
                3 => IxriZo.Trazabilidad.EstadoPiezaFiltro.Retazos,
                _ => IxriZo.Trazabilidad.EstadoPiezaFiltro.Todas
            },
            ConVentas = chkVentasPiezas.Checked
        };

        /// <summary>
        /// Null, DBNull and any id of 0 or less all mean "no filter", so the "(todas)" row never
        /// reaches the query as an id.
        /// </summary>
        private static int? IdElegido(LookUpEdit lue)
        {
            var v = lue.EditValue;
            if (v == null || v == DBNull.Value) return null;
            int id = Convert.ToInt32(v);
            return id > 0 ? id : null;
        }

        /// <summary>
        /// Refuses to export before a query has bound data or when the tree has no nodes.
        /// </summary>
        private void BtnExcelPiezas_Click(object sender, EventArgs e)
        {
            if (arbolPiezas.DataSource == null || arbolPiezas.Nodes.Count == 0)
            {
                XtraMessageBox.Show("No hay datos para exportar: primero consulte.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using var sfd = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = $"ExistenciasPorPieza_{Configuracion.HorarioSistema.Ahora():yyyyMMdd_HHmmss}.xlsx"
            };
            if (sfd.ShowDialog() != DialogResult.OK) return;
            try
            {
                // Exports the tree as displayed, with its current columns and levels.
                arbolPiezas.ExportToXlsx(sfd.FileName);
                XtraMessageBox.Show("Exportado:\n" + sfd.FileName, "Exportación", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al exportar: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ---------------- Utilidades ----------------

        private static decimal ToDec(object? v) =>
            (v == null || v == DBNull.Value) ? 0m : Convert.ToDecimal(v);

        /// <summary>
        /// Asks SQL Server for the column length; COL_LENGTH gives NULL when the table or column is
        /// absent. Any error also returns false, so probes fall back to the alternative names.
        /// </summary>
        private static bool ColExiste(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
                // The table name is always qualified with the dbo schema.
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Adds a bound tree column; VisibleIndex = count − 1 places it last, so the first call
        /// gets 0, the second 1, and so on.
        /// </summary>
        private DevExpress.XtraTreeList.Columns.TreeListColumn AgregarColumnaArbol(string campo, string titulo, int ancho, string? formato = null, DevExpress.Utils.HorzAlignment alineacion = DevExpress.Utils.HorzAlignment.Near)
        {
            var c = arbolPiezas.Columns.Add();
            c.FieldName = campo;
            c.Caption = titulo;
            c.Width = ancho;
            c.Visible = true;
            c.VisibleIndex = arbolPiezas.Columns.Count - 1;
            c.AppearanceCell.TextOptions.HAlignment = alineacion;
            // Only columns given a format string are formatted as numbers; text columns are left
            // as they are.
            if (formato != null)
            {
                c.Format.FormatType = DevExpress.Utils.FormatType.Numeric;
                c.Format.FormatString = formato;
            }
            return c;
        }

        // ---------------- Diseño ----------------

        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraTab.XtraTabControl tabs;
        private DevExpress.XtraTab.XtraTabPage tabAlmacen;
        /// <summary>
        /// Grid for the per-warehouse pivot; its DataSource is replaced by a new DataTable on each
        /// load.
        /// </summary>
        private DevExpress.XtraGrid.GridControl gridPivote;
        private BandedGridView vistaPivote;
        private FlowLayoutPanel flujoAlmacen;
        private SimpleButton btnActualizar;
        private SimpleButton btnExcel;
        private LabelControl lblInfo;
        private DevExpress.XtraTab.XtraTabPage tabPiezas;
        /// <summary>
        /// Tree of articles, pieces and sales; nodes are linked by Id and IdPadre as set in
        /// InitializeComponent.
        /// </summary>
        private DevExpress.XtraTreeList.TreeList arbolPiezas;
        private LabelControl lblInfoPiezas;
        private FlowLayoutPanel flujoPiezas;
        private SimpleButton btnColumnasPiezas;
        private SimpleButton btnGuardarVistaPiezas;
        private LabelControl lblFiltroPiezas;
        private TextEdit txtFiltroPiezas;
        private CheckEdit chkSoloConPiezas;
        private LabelControl lblFamilia;
        private LookUpEdit lueFamilia;
        private LookUpEdit lueSubfamilia;
        private LookUpEdit lueCategoria;
        private LabelControl lblProveedor;
        private LookUpEdit lueProveedor;
        private LabelControl lblTiendaPiezas;
        private LookUpEdit lueTiendaPiezas;
        private LabelControl lblAlmacenPiezas;
        private LookUpEdit lueAlmacenPiezas;
        /// <summary>
        /// Item order must match the SelectedIndex switch in ArmarFiltroPiezas: 0 all, 1 closed, 2
        /// open, 3 remnants.
        /// </summary>
        private ComboBoxEdit cboEstadoPiezas;
        private CheckEdit chkAgotadasPiezas;
        private CheckEdit chkVentasPiezas;
        private SimpleButton btnConsultarPiezas;
        private SimpleButton btnExpandirPiezas;
        private SimpleButton btnColapsarPiezas;
        private SimpleButton btnExcelPiezas;

        /// <summary>
        /// Disposes the designer container when there is one, then the base form and its child
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// DisplayMember and ValueMember match the Nombre and Id columns produced by ConTodas; text
        /// editing is disabled so values come only from the list.
        /// </summary>
        private static void ConfigurarLookUp(LookUpEdit lue, string titulo, string textoNulo)
        {
            lue.Properties.Columns.AddRange(new[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", titulo) });
            lue.Properties.DisplayMember = "Nombre";
            lue.Properties.NullText = textoNulo;
            lue.Properties.ShowHeader = false;
            lue.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            lue.Properties.ValueMember = "Id";
            lue.Properties.Buttons.AddRange(new[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        }

        /// <summary>
        /// Builds both tabs and their toolbars and wires every event handler, including Load, which
        /// triggers the first pivot load.
        /// </summary>
        private void InitializeComponent()
        {
            tabs = new DevExpress.XtraTab.XtraTabControl();
            tabAlmacen = new DevExpress.XtraTab.XtraTabPage();
            gridPivote = new DevExpress.XtraGrid.GridControl();
            vistaPivote = new BandedGridView();
            flujoAlmacen = new FlowLayoutPanel();
            btnActualizar = new SimpleButton();
            btnExcel = new SimpleButton();
            lblInfo = new LabelControl();
            tabPiezas = new DevExpress.XtraTab.XtraTabPage();
            arbolPiezas = new DevExpress.XtraTreeList.TreeList();
            lblInfoPiezas = new LabelControl();
            flujoPiezas = new FlowLayoutPanel();
            lblFiltroPiezas = new LabelControl();
            txtFiltroPiezas = new TextEdit();
            chkSoloConPiezas = new CheckEdit();
            btnConsultarPiezas = new SimpleButton();
            btnExpandirPiezas = new SimpleButton();
            btnColapsarPiezas = new SimpleButton();
            btnExcelPiezas = new SimpleButton();
            btnColumnasPiezas = new SimpleButton();
            btnGuardarVistaPiezas = new SimpleButton();
            lblFamilia = new LabelControl();
            lueFamilia = new LookUpEdit();
            lueSubfamilia = new LookUpEdit();
            lueCategoria = new LookUpEdit();
            lblProveedor = new LabelControl();
            lblTiendaPiezas = new LabelControl();
            lueTiendaPiezas = new LookUpEdit();
            lblAlmacenPiezas = new LabelControl();
            lueAlmacenPiezas = new LookUpEdit();
            lueProveedor = new LookUpEdit();
            cboEstadoPiezas = new ComboBoxEdit();
            chkAgotadasPiezas = new CheckEdit();
            chkVentasPiezas = new CheckEdit();
            ((System.ComponentModel.ISupportInitialize)tabs).BeginInit();
            tabs.SuspendLayout();
            tabAlmacen.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridPivote).BeginInit();
            ((System.ComponentModel.ISupportInitialize)vistaPivote).BeginInit();
            flujoAlmacen.SuspendLayout();
            tabPiezas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)arbolPiezas).BeginInit();
            flujoPiezas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtFiltroPiezas.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkSoloConPiezas.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueFamilia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueSubfamilia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueCategoria.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueProveedor.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueTiendaPiezas.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueAlmacenPiezas.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cboEstadoPiezas.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkAgotadasPiezas.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkVentasPiezas.Properties).BeginInit();
            SuspendLayout();

            // tabs
            tabs.Dock = DockStyle.Fill;
            tabs.Location = new Point(0, 0);
            tabs.Name = "tabs";
            tabs.SelectedTabPage = tabAlmacen;
            tabs.Size = new Size(1200, 700);
            tabs.TabIndex = 0;
            tabs.TabPages.AddRange(new[] { tabAlmacen, tabPiezas });

            // tabAlmacen
            tabAlmacen.Controls.Add(gridPivote);
            tabAlmacen.Controls.Add(flujoAlmacen);
            tabAlmacen.Name = "tabAlmacen";
            tabAlmacen.Size = new Size(1198, 675);
            tabAlmacen.Text = "Por almacén";

            // gridPivote
            gridPivote.Dock = DockStyle.Fill;
            gridPivote.Location = new Point(0, 44);
            gridPivote.MainView = vistaPivote;
            gridPivote.Name = "gridPivote";
            gridPivote.Size = new Size(1198, 631);
            gridPivote.TabIndex = 1;
            gridPivote.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { vistaPivote });

            // vistaPivote
            vistaPivote.GridControl = gridPivote;
            vistaPivote.Name = "vistaPivote";
            vistaPivote.OptionsBehavior.AutoPopulateColumns = false;
            vistaPivote.OptionsBehavior.Editable = false;
            vistaPivote.OptionsView.ColumnAutoWidth = false;
            vistaPivote.OptionsView.ShowGroupPanel = false;
            vistaPivote.RowCellStyle += VistaPivote_RowCellStyle;

            // flujoAlmacen
            flujoAlmacen.AutoSize = true;
            flujoAlmacen.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flujoAlmacen.BackColor = Color.FromArgb(245, 245, 248);
            flujoAlmacen.Controls.Add(btnActualizar);
            flujoAlmacen.Controls.Add(btnExcel);
            flujoAlmacen.Controls.Add(lblInfo);
            flujoAlmacen.Dock = DockStyle.Top;
            flujoAlmacen.Location = new Point(0, 0);
            flujoAlmacen.Name = "flujoAlmacen";
            flujoAlmacen.Padding = new Padding(5, 4, 5, 4);
            flujoAlmacen.Size = new Size(1198, 44);
            flujoAlmacen.TabIndex = 0;

            // btnActualizar
            btnActualizar.Location = new Point(8, 7);
            btnActualizar.Name = "btnActualizar";
            btnActualizar.Size = new Size(120, 28);
            btnActualizar.TabIndex = 0;
            btnActualizar.Text = "🔄  Actualizar";
            btnActualizar.Click += BtnActualizar_Click;

            // btnExcel
            btnExcel.Appearance.BackColor = Color.FromArgb(33, 115, 70);
            btnExcel.Appearance.ForeColor = Color.White;
            btnExcel.Appearance.Options.UseBackColor = true;
            btnExcel.Appearance.Options.UseForeColor = true;
            btnExcel.Location = new Point(134, 7);
            btnExcel.Name = "btnExcel";
            btnExcel.Size = new Size(150, 28);
            btnExcel.TabIndex = 1;
            btnExcel.Text = "📊  Exportar Excel";
            btnExcel.Click += BtnExcel_Click;

            // lblInfo
            lblInfo.Appearance.ForeColor = Color.DimGray;
            lblInfo.Appearance.Options.UseForeColor = true;
            lblInfo.AutoSizeMode = LabelAutoSizeMode.None;
            lblInfo.Location = new Point(290, 13);
            lblInfo.Margin = new Padding(3, 13, 3, 3);
            lblInfo.Name = "lblInfo";
            lblInfo.Size = new Size(600, 16);
            lblInfo.TabIndex = 2;

            // tabPiezas
            tabPiezas.Controls.Add(arbolPiezas);
            tabPiezas.Controls.Add(lblInfoPiezas);
            tabPiezas.Controls.Add(flujoPiezas);
            tabPiezas.Name = "tabPiezas";
            tabPiezas.Size = new Size(1198, 675);
            tabPiezas.Text = "Por artículo y pieza (rollos / lotes)";

            // arbolPiezas
            arbolPiezas.Dock = DockStyle.Fill;
            arbolPiezas.KeyFieldName = "Id";
            arbolPiezas.Location = new Point(0, 44);
            arbolPiezas.Name = "arbolPiezas";
            arbolPiezas.OptionsBehavior.Editable = false;
            arbolPiezas.OptionsBehavior.PopulateServiceColumns = false;
            arbolPiezas.OptionsFind.AlwaysVisible = true;
            arbolPiezas.OptionsView.ShowHorzLines = false;
            arbolPiezas.OptionsView.ShowIndicator = false;
            arbolPiezas.ParentFieldName = "IdPadre";
            arbolPiezas.Size = new Size(1198, 605);
            arbolPiezas.TabIndex = 1;

            // lblInfoPiezas
            lblInfoPiezas.Appearance.Options.UseTextOptions = true;
            lblInfoPiezas.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblInfoPiezas.AutoSizeMode = LabelAutoSizeMode.None;
            lblInfoPiezas.Dock = DockStyle.Bottom;
            lblInfoPiezas.Location = new Point(0, 649);
            lblInfoPiezas.Name = "lblInfoPiezas";
            lblInfoPiezas.Padding = new Padding(6, 4, 6, 4);
            lblInfoPiezas.Size = new Size(1198, 26);
            lblInfoPiezas.TabIndex = 2;
            lblInfoPiezas.Text = "Escriba un filtro (o déjelo vacío) y presione Consultar.";

            // flujoPiezas
            flujoPiezas.AutoSize = true;
            flujoPiezas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flujoPiezas.BackColor = Color.FromArgb(245, 245, 248);
            flujoPiezas.Controls.Add(lblFiltroPiezas);
            flujoPiezas.Controls.Add(txtFiltroPiezas);
            flujoPiezas.Controls.Add(chkSoloConPiezas);
            flujoPiezas.Controls.Add(lblFamilia);
            flujoPiezas.Controls.Add(lueFamilia);
            flujoPiezas.Controls.Add(lueSubfamilia);
            flujoPiezas.Controls.Add(lueCategoria);
            flujoPiezas.Controls.Add(lblTiendaPiezas);
            flujoPiezas.Controls.Add(lueTiendaPiezas);
            flujoPiezas.Controls.Add(lblAlmacenPiezas);
            flujoPiezas.Controls.Add(lueAlmacenPiezas);
            flujoPiezas.Controls.Add(lblProveedor);
            flujoPiezas.Controls.Add(lueProveedor);
            flujoPiezas.Controls.Add(cboEstadoPiezas);
            flujoPiezas.Controls.Add(chkAgotadasPiezas);
            flujoPiezas.Controls.Add(chkVentasPiezas);
            flujoPiezas.Controls.Add(btnConsultarPiezas);
            flujoPiezas.Controls.Add(btnExpandirPiezas);
            flujoPiezas.Controls.Add(btnColapsarPiezas);
            flujoPiezas.Controls.Add(btnExcelPiezas);
            flujoPiezas.Controls.Add(btnColumnasPiezas);
            flujoPiezas.Controls.Add(btnGuardarVistaPiezas);
            flujoPiezas.Dock = DockStyle.Top;
            flujoPiezas.Location = new Point(0, 0);
            flujoPiezas.Name = "flujoPiezas";
            flujoPiezas.Padding = new Padding(5, 4, 5, 4);
            flujoPiezas.Size = new Size(1198, 44);
            flujoPiezas.TabIndex = 0;

            // lblFiltroPiezas
            lblFiltroPiezas.Location = new Point(8, 14);
            lblFiltroPiezas.Margin = new Padding(3, 10, 3, 3);
            lblFiltroPiezas.Name = "lblFiltroPiezas";
            lblFiltroPiezas.Size = new Size(120, 13);
            lblFiltroPiezas.TabIndex = 0;
            lblFiltroPiezas.Text = "Artículo (clave o nombre):";

            // txtFiltroPiezas
            txtFiltroPiezas.Location = new Point(134, 10);
            txtFiltroPiezas.Margin = new Padding(3, 6, 3, 3);
            txtFiltroPiezas.Name = "txtFiltroPiezas";
            txtFiltroPiezas.Properties.NullValuePrompt = "vacío = todos";
            txtFiltroPiezas.Properties.NullValuePromptShowForEmptyValue = true;
            txtFiltroPiezas.Size = new Size(240, 20);
            txtFiltroPiezas.TabIndex = 1;
            txtFiltroPiezas.KeyDown += TxtFiltroPiezas_KeyDown;

            // chkSoloConPiezas
            chkSoloConPiezas.EditValue = true;
            chkSoloConPiezas.Location = new Point(380, 10);
            chkSoloConPiezas.Margin = new Padding(3, 6, 3, 3);
            chkSoloConPiezas.Name = "chkSoloConPiezas";
            chkSoloConPiezas.Properties.Caption = "Solo artículos con piezas";
            chkSoloConPiezas.Size = new Size(170, 20);
            chkSoloConPiezas.TabIndex = 2;

            // lblFamilia
            lblFamilia.Location = new Point(556, 14);
            lblFamilia.Margin = new Padding(3, 10, 3, 3);
            lblFamilia.Name = "lblFamilia";
            lblFamilia.Size = new Size(150, 13);
            lblFamilia.TabIndex = 11;
            lblFamilia.Text = "Familia / subfamilia / categoría:";

            // lueFamilia
            lueFamilia.Location = new Point(712, 10);
            lueFamilia.Margin = new Padding(3, 6, 3, 3);
            lueFamilia.Name = "lueFamilia";
            ConfigurarLookUp(lueFamilia, "Familia", "(todas)");
            lueFamilia.Size = new Size(150, 20);
            lueFamilia.TabIndex = 12;

            // lueSubfamilia
            lueSubfamilia.Location = new Point(868, 10);
            lueSubfamilia.Margin = new Padding(3, 6, 3, 3);
            lueSubfamilia.Name = "lueSubfamilia";
            ConfigurarLookUp(lueSubfamilia, "Subfamilia", "(todas)");
            lueSubfamilia.Size = new Size(150, 20);
            lueSubfamilia.TabIndex = 13;

            // lueCategoria
            lueCategoria.Location = new Point(1024, 10);
            lueCategoria.Margin = new Padding(3, 6, 3, 3);
            lueCategoria.Name = "lueCategoria";
            ConfigurarLookUp(lueCategoria, "Categoría", "(todas)");
            lueCategoria.Size = new Size(150, 20);
            lueCategoria.TabIndex = 14;

            // lblTiendaPiezas
            lblTiendaPiezas.Location = new Point(8, 48);
            lblTiendaPiezas.Margin = new Padding(3, 10, 3, 3);
            lblTiendaPiezas.Name = "lblTiendaPiezas";
            lblTiendaPiezas.Size = new Size(38, 13);
            lblTiendaPiezas.TabIndex = 30;
            lblTiendaPiezas.Text = "Tienda:";

            // lueTiendaPiezas
            lueTiendaPiezas.Location = new Point(52, 44);
            lueTiendaPiezas.Margin = new Padding(3, 6, 3, 3);
            lueTiendaPiezas.Name = "lueTiendaPiezas";
            ConfigurarLookUp(lueTiendaPiezas, "Tienda", "(todas)");
            lueTiendaPiezas.Size = new Size(160, 20);
            lueTiendaPiezas.TabIndex = 31;
            lueTiendaPiezas.EditValueChanged += LueTiendaPiezas_EditValueChanged;

            // lblAlmacenPiezas
            lblAlmacenPiezas.Location = new Point(218, 48);
            lblAlmacenPiezas.Margin = new Padding(3, 10, 3, 3);
            lblAlmacenPiezas.Name = "lblAlmacenPiezas";
            lblAlmacenPiezas.Size = new Size(48, 13);
            lblAlmacenPiezas.TabIndex = 32;
            lblAlmacenPiezas.Text = "Almacén:";

            // lueAlmacenPiezas
            lueAlmacenPiezas.Location = new Point(272, 44);
            lueAlmacenPiezas.Margin = new Padding(3, 6, 3, 3);
            lueAlmacenPiezas.Name = "lueAlmacenPiezas";
            ConfigurarLookUp(lueAlmacenPiezas, "Almacén", "(todos)");
            lueAlmacenPiezas.Size = new Size(180, 20);
            lueAlmacenPiezas.TabIndex = 33;

            // lblProveedor
            lblProveedor.Location = new Point(8, 48);
            lblProveedor.Margin = new Padding(3, 10, 3, 3);
            lblProveedor.Name = "lblProveedor";
            lblProveedor.Size = new Size(60, 13);
            lblProveedor.TabIndex = 15;
            lblProveedor.Text = "Proveedor:";

            // lueProveedor
            lueProveedor.Location = new Point(74, 44);
            lueProveedor.Margin = new Padding(3, 6, 3, 3);
            lueProveedor.Name = "lueProveedor";
            ConfigurarLookUp(lueProveedor, "Proveedor", "(todos)");
            lueProveedor.Size = new Size(200, 20);
            lueProveedor.TabIndex = 16;

            // cboEstadoPiezas
            cboEstadoPiezas.EditValue = "Todas las piezas";
            cboEstadoPiezas.Location = new Point(280, 44);
            cboEstadoPiezas.Margin = new Padding(3, 6, 3, 3);
            cboEstadoPiezas.Name = "cboEstadoPiezas";
            cboEstadoPiezas.Properties.Items.AddRange(new object[] { "Todas las piezas", "Solo cerradas", "Solo abiertas (empezadas)", "Solo retazos" });
            cboEstadoPiezas.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cboEstadoPiezas.Size = new Size(170, 20);
            cboEstadoPiezas.TabIndex = 17;
            cboEstadoPiezas.Properties.Buttons.AddRange(new[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });

            // chkAgotadasPiezas
            chkAgotadasPiezas.Location = new Point(456, 44);
            chkAgotadasPiezas.Margin = new Padding(3, 6, 3, 3);
            chkAgotadasPiezas.Name = "chkAgotadasPiezas";
            chkAgotadasPiezas.Properties.Caption = "Incluir agotadas";
            chkAgotadasPiezas.Size = new Size(120, 20);
            chkAgotadasPiezas.TabIndex = 18;

            // chkVentasPiezas
            chkVentasPiezas.EditValue = true;
            chkVentasPiezas.Location = new Point(582, 44);
            chkVentasPiezas.Margin = new Padding(3, 6, 3, 3);
            chkVentasPiezas.Name = "chkVentasPiezas";
            chkVentasPiezas.Properties.Caption = "Con ventas (ticket, cliente y forma de pago debajo de cada pieza)";
            chkVentasPiezas.Size = new Size(380, 20);
            chkVentasPiezas.TabIndex = 19;

            // btnConsultarPiezas
            btnConsultarPiezas.Appearance.BackColor = Color.FromArgb(0, 120, 215);
            btnConsultarPiezas.Appearance.ForeColor = Color.White;
            btnConsultarPiezas.Appearance.Options.UseBackColor = true;
            btnConsultarPiezas.Appearance.Options.UseForeColor = true;
            btnConsultarPiezas.Location = new Point(556, 7);
            btnConsultarPiezas.Name = "btnConsultarPiezas";
            btnConsultarPiezas.Size = new Size(100, 28);
            btnConsultarPiezas.TabIndex = 3;
            btnConsultarPiezas.Text = "Consultar";
            btnConsultarPiezas.Click += BtnConsultarPiezas_Click;

            // btnExpandirPiezas
            btnExpandirPiezas.Location = new Point(662, 7);
            btnExpandirPiezas.Name = "btnExpandirPiezas";
            btnExpandirPiezas.Size = new Size(100, 28);
            btnExpandirPiezas.TabIndex = 4;
            btnExpandirPiezas.Text = "Expandir todo";
            btnExpandirPiezas.Click += BtnExpandirPiezas_Click;

            // btnColapsarPiezas
            btnColapsarPiezas.Location = new Point(768, 7);
            btnColapsarPiezas.Name = "btnColapsarPiezas";
            btnColapsarPiezas.Size = new Size(100, 28);
            btnColapsarPiezas.TabIndex = 5;
            btnColapsarPiezas.Text = "Contraer todo";
            btnColapsarPiezas.Click += BtnColapsarPiezas_Click;

            // btnExcelPiezas
            btnExcelPiezas.Appearance.BackColor = Color.FromArgb(33, 115, 70);
            btnExcelPiezas.Appearance.ForeColor = Color.White;
            btnExcelPiezas.Appearance.Options.UseBackColor = true;
            btnExcelPiezas.Appearance.Options.UseForeColor = true;
            btnExcelPiezas.Location = new Point(874, 7);
            btnExcelPiezas.Name = "btnExcelPiezas";
            btnExcelPiezas.Size = new Size(150, 28);
            btnExcelPiezas.TabIndex = 6;
            btnExcelPiezas.Text = "📊  Exportar Excel";
            btnExcelPiezas.Click += BtnExcelPiezas_Click;

            // btnColumnasPiezas
            btnColumnasPiezas.Location = new Point(1030, 7);
            btnColumnasPiezas.Name = "btnColumnasPiezas";
            btnColumnasPiezas.Size = new Size(110, 28);
            btnColumnasPiezas.TabIndex = 7;
            btnColumnasPiezas.Text = "Columnas…";
            btnColumnasPiezas.Click += BtnColumnasPiezas_Click;

            // btnGuardarVistaPiezas
            btnGuardarVistaPiezas.Location = new Point(1146, 7);
            btnGuardarVistaPiezas.Name = "btnGuardarVistaPiezas";
            btnGuardarVistaPiezas.Size = new Size(120, 28);
            btnGuardarVistaPiezas.TabIndex = 8;
            btnGuardarVistaPiezas.Text = "Guardar vista";
            btnGuardarVistaPiezas.Click += BtnGuardarVistaPiezas_Click;

            // FrmTabExistencias
            ClientSize = new Size(1200, 700);
            Controls.Add(tabs);
            MinimumSize = new Size(800, 480);
            Name = "FrmTabExistencias";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Existencias";
            Load += FrmTabExistencias_Load;

            ((System.ComponentModel.ISupportInitialize)tabs).EndInit();
            tabs.ResumeLayout(false);
            tabAlmacen.ResumeLayout(false);
            tabAlmacen.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)gridPivote).EndInit();
            ((System.ComponentModel.ISupportInitialize)vistaPivote).EndInit();
            flujoAlmacen.ResumeLayout(false);
            flujoAlmacen.PerformLayout();
            tabPiezas.ResumeLayout(false);
            tabPiezas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)arbolPiezas).EndInit();
            flujoPiezas.ResumeLayout(false);
            flujoPiezas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtFiltroPiezas.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkSoloConPiezas.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lueFamilia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lueSubfamilia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lueCategoria.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lueProveedor.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lueTiendaPiezas.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lueAlmacenPiezas.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cboEstadoPiezas.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkAgotadasPiezas.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkVentasPiezas.Properties).EndInit();
            ResumeLayout(false);
        }
    }
}
