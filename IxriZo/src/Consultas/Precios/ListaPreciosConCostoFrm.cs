/*
 * Shows a read-only price grid. On Load it fills the list, store and warehouse filters. Each
 * query, from the button or a view refresh, probes the dbo schema, builds one SQL command through
 * ListaPreciosCosto and fills a DataTable. It then works out tax and margin columns in memory and
 * binds only the declared columns to the grid. The shared field _aviso holds the message painted
 * over an empty grid: each query clears it and each failure or empty result sets it. Sondear must
 * run before the command is built and Completar before Enlazar, because the schema shapes the SQL
 * and Enlazar skips absent columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Base;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using IxriZo.Articulos;
using IxriZo.Core.Articulos;
using IxriZo.Core.Compras;
using IxriZo.Core.Franquicias;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Reportes;
using IxriZo.Ventas;

namespace IxriZo.Consultas.Precios
{
    /// <summary>
    /// Lista de precios <b>con costo</b>: por cada lista marcada (y, si se filtra, por tienda y almacén) muestra el
    /// precio de cada artículo, sus impuestos, el precio neto y, con permiso de ver costos, el costo último, el
    /// promedio y el PEPS con sus márgenes. Es de solo consulta.
    /// </summary>
    public class ListaPreciosConCostoFrm : DevExpress.XtraEditors.XtraForm, ConsultaVistasLayoutHelper.IVistaRefrescable
    {
        // Bandera de inicio: mientras se llenan los filtros, el cambio de tienda no recarga los almacenes.
        private bool _cargandoFiltros;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.FlowLayoutPanel panelFiltros;
        private System.Windows.Forms.FlowLayoutPanel pnlLista;
        private DevExpress.XtraEditors.LabelControl lblLista;
        private DevExpress.XtraEditors.CheckedComboBoxEdit cboListas;
        private System.Windows.Forms.FlowLayoutPanel pnlTienda;
        private DevExpress.XtraEditors.LabelControl lblTienda;
        private DevExpress.XtraEditors.CheckedComboBoxEdit cboTiendas;
        private System.Windows.Forms.FlowLayoutPanel pnlAlmacen;
        private DevExpress.XtraEditors.LabelControl lblAlmacen;
        private DevExpress.XtraEditors.CheckedComboBoxEdit cboAlmacenes;
        private DevExpress.XtraEditors.CheckEdit chkSoloActivos;
        private DevExpress.XtraEditors.SimpleButton btnConsultar;
        private DevExpress.XtraGrid.GridControl gridControl1;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;

        // Texto que se pinta sobre la grilla vacía, con el porqué de que no haya renglones.
        private string? _aviso =
            "Marque las listas de precios —sin marcar, todas— y, si quiere, la tienda y el almacén; después presione Consultar.";

        /// <summary>
        /// InitializeComponent must run first, because ConfigurarUi uses panelFiltros, gridControl1
        /// and gridView1, which are created there.
        /// </summary>
        public ListaPreciosConCostoFrm()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // La tabla toma el alto que queda debajo de los filtros.
            ConsultaVistasLayoutHelper.Attach(this);
            ConsultaVistasLayoutHelper.AcomodarBarraEncimaDeLaTabla(this, panelFiltros, gridControl1);

            // This handler paints _aviso whenever the grid has no data rows.
            gridView1.CustomDrawEmptyForeground += GridVacio_Dibujar;
        }

        // Refresco de la vista: vuelve a consultar con los filtros actuales.
        void ConsultaVistasLayoutHelper.IVistaRefrescable.RefrescarVista() => Consultar();

        private void ListaPreciosConCostoFrm_Load(object? sender, EventArgs e) => CargarFiltros();

        private void CargarFiltros()
        {
            // While the flag is set, a change that filling cboTiendas raises makes
            // cboTiendas_EditValueChanged return early. The next line then loads the warehouses
            // with no store filter.
            _cargandoFiltros = true;
            try
            {
                ReporteFiltros.CargarTiendas(cboTiendas);
                ReporteFiltros.CargarAlmacenes(cboAlmacenes);

                // CargarListas catches its own exceptions, so a list failure does not stop the
                // store and warehouse combos from filling.
                CargarListas();
            }
            finally
            {
                // Reset in finally, so store changes reload warehouses even if loading threw.
                _cargandoFiltros = false;
            }
        }

        // Llena el combo de listas y marca la lista por omisión de la caja de esta estación, si está entre las cargadas.
        private void CargarListas()
        {
            try
            {
                DataTable activas;
                int? propuesta;

                // The returned table of active lists is used below to check that the proposed
                // default exists.
                activas = ReporteFiltros.CargarListasPrecios(cboListas);
                using (var cnn = SqlConnectionFactory.OpenNew("CargarListas"))
                {
                    // A null cash register id is passed as 0.
                    propuesta = PrecioNetoSqlHelper.ResolverListaPorOmision(cnn, Program.IdCaja ?? 0, Program.IdTienda);

                    // The proposal is marked only if its id is in the loaded Id column. A proposal
                    // of 5 with loaded ids 1 and 2 leaves nothing marked.
                    if (propuesta.HasValue &&
                        activas.AsEnumerable().Any(r => Convert.ToInt32(r["Id"]) == propuesta.Value))
                    {
                        // The combo edit value is set as an invariant-culture string of the id.
                        cboListas.SetEditValue(propuesta.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }

                    // With no active lists, this message replaces the opening instructions.
                    // Invalidate makes the grid repaint so GridVacio_Dibujar shows it.
                    if (activas.Rows.Count == 0)
                    {
                        _aviso = "No hay listas de precios activas. Se dan de alta en Catálogos › Listas de precios.";
                        gridControl1.Invalidate();
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and shown on the grid instead of being raised.
                IxriZo.Helpers.AppLogger.Warn("[ListaPreciosConCostoFrm] listas: " + ex.Message);

                _aviso = "No se pudieron leer las listas de precios (conexión o tablas). Vuelva a abrir la pantalla y, si sigue, revise la bitácora.";
                gridControl1.Invalidate();
            }
        }

        // Al cambiar la tienda se cargan los almacenes de la o las tiendas marcadas.
        private void cboTiendas_EditValueChanged(object? sender, EventArgs e)
        {
            if (_cargandoFiltros)
            {
                return;
            }

            // Warehouses are reloaded limited to the stores currently checked.
            ReporteFiltros.CargarAlmacenes(cboAlmacenes, ReporteFiltros.Seleccionados(cboTiendas));
        }

        private void btnConsultar_Click(object? sender, EventArgs e) => Consultar();

        private void Consultar()
        {
            // These are the list ids checked in cboListas. The opening message tells the user that
            // leaving all unchecked means every list.
            var idsListas = ReporteFiltros.Seleccionados(cboListas);
            // Read once, so the SQL, the computed margins and the bound columns all use the same
            // permission.
            var verCostos = CostosVisibles.Permitido();

            var armada = new DataTable();
            IReadOnlyList<ListaPreciosCosto.Columna> columnas = Array.Empty<ListaPreciosCosto.Columna>();
            // Cleared so an old message is not painted over fresh results. Every empty or failing
            // path below sets it again.
            _aviso = null;

            // The current cursor is saved and restored in finally, even when the query throws.
            var cursor = Cursor;
            Cursor = Cursors.WaitCursor;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("Consultar");

                // The schema is probed on the same connection before any SQL is built.
                var esquema = Sondear(cnn);
                // When a needed table or column is missing, armada and columnas stay empty.
                // Enlazar still runs and leaves a blank grid with the message.
                if (!esquema.Disponible)
                {
                    _aviso = $"Esta base no tiene {esquema.Faltante} y sin eso no se puede armar la lista. " +
                             "«Verificar/Reparar tablas» completa el esquema; si el aviso sigue, repórtelo a soporte con este texto.";
                }
                else
                {
                    // The store column is passed only when the schema has a store on the
                    // warehouse; otherwise null is sent.
                    var candado = ReporteFiltros.CandadoFranquicia(
                        esquema.HayTienda ? "al.IdTienda" : null, cboTiendas,
                        "e.IdAlmacen", cboAlmacenes, false);

                    // The PEPS join and expression are built only with cost permission, else null.
                    // The expression falls back to a typed NULL decimal when CostoPromedio is
                    // absent.
                    var joinPeps = verCostos ? CostoPepsSql.Join(cnn, "e.IdArticulo", "AND cc.IdAlmacen = e.IdAlmacen", "pe") : null;
                    var exprPeps = verCostos ? CostoPepsSql.Expr(cnn, esquema.HayCostoPromedio ? "e.CostoPromedio" : "CAST(NULL AS DECIMAL(18,4))", "pe") : null;

                    using var cmd = new SqlCommand { Connection = cnn };
                    // Consulta gets a callback that adds each named parameter straight to this cmd
                    // while it builds the text.
                    cmd.CommandText = ListaPreciosCosto.Consulta(esquema, idsListas, verCostos, joinPeps, exprPeps, candado,
                        (nombre, id) => cmd.Parameters.AddWithValue(nombre, id));

                    // @SoloActivos is always added, taken from the checkbox, which starts checked.
                    cmd.Parameters.Add("@SoloActivos", SqlDbType.Bit).Value = chkSoloActivos.Checked;

                    armada = ConsultaSqlDiag.Llenar(cmd, nameof(ListaPreciosConCostoFrm));

                    // The computed columns must be added before Enlazar, which drops declared
                    // fields the table lacks.
                    Completar(cnn, armada, verCostos);

                    columnas = ListaPreciosCosto.Columnas(esquema, verCostos);
                    if (armada.Rows.Count == 0)
                    {
                        // With zero rows, a missing inventory access reason is reported first.
                        // Only without one is the no-stock text shown.
                        var sinAcceso = ReporteFiltros.MotivoSinInventario(true);
                        _aviso = sinAcceso != MotivoSinCifras.Ninguno
                            ? FranquiciaAlcance.Aviso(sinAcceso)
                            : "No hay existencias registradas con esos filtros: la lista parte de los artículos que tienen " +
                              "renglón de existencias en cada almacén. Quite el filtro de tienda o de almacén, o desmarque " +
                              "«Solo artículos activos».";
                    }
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Warn("[ListaPreciosConCostoFrm] " + ex.Message);

                _aviso = "No se pudo consultar la lista de precios con costo (conexión o tablas). " +
                         "No quiere decir que no haya precios: vuelva a consultar y, si sigue, revise la bitácora.";
                // The table is replaced so a half-completed table is not bound after an error.
                armada = new DataTable();
                columnas = Array.Empty<ListaPreciosCosto.Columna>();
            }
            finally
            {
                Cursor = cursor;
            }

            // El datasource se enlaza siempre, aunque la consulta haya fallado, para no dejar los renglones de la consulta
            // anterior.
            Enlazar(armada, columnas, verCostos);
        }

        /// <summary>
        /// Llena, sobre la tabla ya traída, las columnas calculadas que <see cref="ListaPreciosCosto.Calculados"/> declara:
        /// impuestos, precio sin impuestos, precio neto, márgenes y observación de cada renglón.
        /// </summary>
        internal static void Completar(SqlConnection cnn, DataTable dt, bool verCostos, SqlTransaction? tx = null)
        {
            // Se quita el ReadOnly de las columnas traídas y se agregan las calculadas que falten.
            foreach (DataColumn col in dt.Columns) col.ReadOnly = false;
            // Each declared computed column is added with its declared type only if the query did
            // not already bring it.
            foreach (var (campo, tipo) in ListaPreciosCosto.Calculados)
            {
                if (!dt.Columns.Contains(campo)) dt.Columns.Add(campo, tipo);
            }

            // On an empty table it returns only after adding the columns, so the grid still gets
            // the full column set.
            if (dt.Rows.Count == 0) return;

            // Only rows with a captured price count, and each article id is kept once.
            var ids = dt.AsEnumerable()
                .Where(r => r["PrecioCapturado"] != DBNull.Value)
                .Select(r => Convert.ToInt32(r["IdArticulo"]))
                .Distinct()
                .ToList();
            // Up to 2000 distinct ids are passed as a list. At 2001 or more, null is passed
            // instead.
            var cargar = ids.Count <= 2000 ? (IEnumerable<int>?)ids : null;

            // Datos fiscales de todos los artículos en una sola llamada.
            var detalle = ids.Count == 0
                ? new Dictionary<int, (decimal Iva, decimal TasaIva, decimal TasaIeps, bool Prendido)>()
                : PrecioNetoSqlHelper.ObtenerFiscalArticulosDetalle(cnn, cargar, true, tx);

            // Los impuestos que aplica la caja.
            var impuestos = new ListaPreciosCosto.ImpuestosCaja(
                ImpuestosCajaConfig.PrendidosPorOmision(), ImpuestosCajaConfig.UsaIva(), ImpuestosCajaConfig.UsaIeps());

            foreach (DataRow row in dt.Rows)
            {
                int id = Convert.ToInt32(row["IdArticulo"]);
                // An article missing from the fiscal data gets the default Fiscal value.
                ListaPreciosCosto.Fiscal fiscal = detalle.TryGetValue(id, out var tupla)
                    ? new ListaPreciosCosto.Fiscal(tupla.Item1, tupla.Item2, tupla.Item3, tupla.Item4)
                    : default;

                // Dec gives null for a null cell or a column the query did not return, such as
                // cost columns without permission.
                var calc = ListaPreciosCosto.Calcular(Dec(row, "PrecioCapturado"), Dec(row, "CostoUltimo"),
                    Dec(row, "CostoPromedio"), Dec(row, "CostoPeps"), fiscal, impuestos, verCostos);

                // Poner turns a null result into DBNull, so the grid shows an empty cell.
                Poner(row, "PrecioSinImpuestos", calc.PrecioSinImpuestos);
                Poner(row, "IvaUnitario", calc.Iva);
                Poner(row, "IepsUnitario", calc.Ieps);
                Poner(row, "ImpuestosUnitario", calc.Impuestos);
                Poner(row, "PrecioNeto", calc.PrecioNeto);
                Poner(row, "MarkUpUltimoPct", calc.MarkUpUltimo);
                Poner(row, "MarkDownUltimoPct", calc.MarkDownUltimo);
                Poner(row, "MarkUpPromedioPct", calc.MarkUpPromedio);
                Poner(row, "MarkDownPromedioPct", calc.MarkDownPromedio);
                Poner(row, "MarkUpPepsPct", calc.MarkUpPeps);
                Poner(row, "MarkDownPepsPct", calc.MarkDownPeps);
                row["Observacion"] = calc.Observacion;
            }
        }

        // Campo numérico que puede venir nulo o ausente: null = sin dato.
        private static decimal? Dec(DataRow r, string campo) =>
            r.Table.Columns.Contains(campo) && r[campo] != DBNull.Value ? Convert.ToDecimal(r[campo]) : null;

        // Valor nulo = DBNull en la celda.
        private static void Poner(DataRow r, string campo, decimal? valor) =>
            r[campo] = valor.HasValue ? valor.Value : DBNull.Value;

        // =================================================================================================
        // Enlace y columnas: solo las que ListaPreciosCosto.Columnas declara, en su orden.
        // =================================================================================================
        private void Enlazar(DataTable dt, IReadOnlyList<ListaPreciosCosto.Columna> columnas, bool verCostos)
        {
            // Column rebuilding and the data source change run inside BeginUpdate, and EndUpdate
            // sits in finally so the view is never left locked.
            gridView1.BeginUpdate();
            try
            {
                // Columns are cleared each time so ones from a previous schema or permission do
                // not remain.
                gridView1.Columns.Clear();

                int orden = 0;
                foreach (var c in columnas)
                {
                    // Declared fields the table lacks are skipped. After a failed query, with
                    // empty columnas, no column is added.
                    if (!dt.Columns.Contains(c.Campo)) continue;

                    var col = gridView1.Columns.AddField(c.Campo);
                    col.Caption = c.Titulo;
                    if (!string.IsNullOrWhiteSpace(c.Ayuda)) col.ToolTip = c.Ayuda;

                    // Hidden columns are still added but take no index. Visible, hidden, visible
                    // gives indexes 0 and 1.
                    col.Visible = c.Visible;
                    if (c.Visible) col.VisibleIndex = orden++;
                }

                gridControl1.DataSource = dt;
            }
            finally
            {
                gridView1.EndUpdate();
            }

            // BestFitColumns runs after EndUpdate so widths are measured on the bound data.
            gridView1.BestFitColumns();
            GridViewHelper.AplicarTodasMejoras(gridView1);

            // Las parejas de márgenes solo se acomodan con el permiso de ver costos.
            if (verCostos)
            {
                // For each markup and markdown pair, Acomodar gets both formulas written with that
                // pair's cost name and title.
                foreach (var (up, down, titulo, cons) in ListaPreciosCosto.ParesUtilidad)
                {
                    MetodoUtilidadColumnas.Acomodar(gridView1, up, down,
                        BaseMargen.SobreVenta, $"(Precio sin impuestos − {cons}) ÷ {cons}.", "(Precio sin impuestos − " + cons + ") ÷ Precio sin impuestos.", titulo);
                }
            }

            // Existencia y la cantidad mínima son números del artículo: no llevan total ni subtotal.
            QuitarPie("Existencia");
            // These run after AplicarTodasMejoras, so any summary it placed on these fields is
            // removed as well.
            QuitarPie("DesdeCantidad");
        }

        // Vacía el pie del total del campo (columna) y cualquier subtotal calculado solo para esos números (grupo).
        private void QuitarPie(string campo)
        {
            // ColumnByFieldName can return null when the field was not bound, hence the
            // null-conditional call.
            var col = gridView1.Columns.ColumnByFieldName(campo);
            col?.Summary.Clear();

            // ToList copies the matches first so removing them does not alter the collection being
            // enumerated.
            foreach (var g in gridView1.GroupSummary.Cast<GridGroupSummaryItem>()
                .Where(g => string.Equals(g.FieldName, campo, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                gridView1.GroupSummary.Remove(g);
            }
        }

        // =================================================================================================
        // Esquema: una sola consulta contra sys.tables y sys.columns por las tablas que pide la lista.
        // =================================================================================================
        internal static ListaPreciosCosto.Esquema Sondear(SqlConnection cnn, SqlTransaction? tx = null)
        {
            // Claves «tabla» y «tabla.columna», sin distinguir mayúsculas.
            var tablas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keys take the form "table.column", matched case-insensitively like the table names.
            var columnas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var objetos = ListaPreciosCosto.Tablas;
            // Each table name gets one numbered parameter. Three tables give "@t0, @t1, @t2".
            var parametros = string.Join(", ", objetos.Select((_, i) => "@t" + i));

            // Only tables in the dbo schema are probed, and each result row is one table and one
            // of its columns.
            using (var sondeo = new SqlCommand(
                "\r\n" +
                "SELECT t.name, c.name\r\n" +
                "FROM   sys.tables t\r\n" +
                "JOIN   sys.columns c ON c.object_id = t.object_id\r\n" +
                "WHERE  t.schema_id = SCHEMA_ID(N'dbo')\r\n" +
                "  AND  t.name IN (" + parametros + ");", cnn, tx))
            {
                for (int i = 0; i < objetos.Length; i++)
                {
                    // NVarChar(128) matches the length of SQL Server object names.
                    sondeo.Parameters.Add(new SqlParameter("@t" + i, SqlDbType.NVarChar, 128) { Value = objetos[i] });
                }

                using (var dr = sondeo.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // A table is recorded for every column row returned; duplicates are
                        // ignored by the set.
                        tablas.Add(dr.GetString(0));
                        columnas.Add(dr.GetString(0) + "." + dr.GetString(1));
                    }
                }
            }

            // Evaluar turns the two sets into the Esquema that decides the SQL and the columns.
            return ListaPreciosCosto.Evaluar(tablas, columnas);
        }

        #region Dibujo

        // Con la grilla vacía se pinta el aviso centrado.
        private void GridVacio_Dibujar(object? sender, CustomDrawEventArgs e)
        {
            // Nothing is painted while there are data rows or no message.
            if (gridView1.DataRowCount > 0 || string.IsNullOrEmpty(_aviso)) return;

            var formato = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using (formato)
            {
                // The text box is inset 16 px on each side and 24 px from the top, 64 px high. Its
                // width is clamped at 0, so a 20 px-wide grid gives 0, not −12.
                var area = new Rectangle(e.Bounds.X + 16, e.Bounds.Y + 24, Math.Max(0, e.Bounds.Width - 32), 64);
                e.Graphics.DrawString(_aviso, gridControl1.Font, SystemBrushes.GrayText, area, formato);
                // Handled stops the grid from drawing its own empty-area content over the message.
                e.Handled = true;
            }
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout: the filter panel docks at the top and the grid fills the rest. The grid is added
        /// to Controls before the panel so it takes only the space left below it. The grid view is
        /// neither editable nor read-write.
        /// </summary>
        private void InitializeComponent()
        {
            panelFiltros = new System.Windows.Forms.FlowLayoutPanel();
            pnlLista = new System.Windows.Forms.FlowLayoutPanel();
            lblLista = new DevExpress.XtraEditors.LabelControl();
            cboListas = new DevExpress.XtraEditors.CheckedComboBoxEdit();
            pnlTienda = new System.Windows.Forms.FlowLayoutPanel();
            lblTienda = new DevExpress.XtraEditors.LabelControl();
            cboTiendas = new DevExpress.XtraEditors.CheckedComboBoxEdit();
            pnlAlmacen = new System.Windows.Forms.FlowLayoutPanel();
            lblAlmacen = new DevExpress.XtraEditors.LabelControl();
            cboAlmacenes = new DevExpress.XtraEditors.CheckedComboBoxEdit();
            chkSoloActivos = new DevExpress.XtraEditors.CheckEdit();
            btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            panelFiltros.SuspendLayout();
            pnlLista.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cboListas.Properties).BeginInit();
            pnlTienda.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cboTiendas.Properties).BeginInit();
            pnlAlmacen.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cboAlmacenes.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkSoloActivos.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            SuspendLayout();
            //
            // panelFiltros
            //
            panelFiltros.AutoSize = true;
            panelFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            panelFiltros.Controls.Add(pnlLista);
            panelFiltros.Controls.Add(pnlTienda);
            panelFiltros.Controls.Add(pnlAlmacen);
            panelFiltros.Controls.Add(chkSoloActivos);
            panelFiltros.Controls.Add(btnConsultar);
            panelFiltros.Dock = System.Windows.Forms.DockStyle.Top;
            panelFiltros.Location = new System.Drawing.Point(0, 0);
            panelFiltros.Name = "panelFiltros";
            panelFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            panelFiltros.Size = new System.Drawing.Size(1000, 42);
            panelFiltros.TabIndex = 0;
            //
            // pnlLista
            //
            pnlLista.AutoSize = true;
            pnlLista.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            pnlLista.Controls.Add(lblLista);
            pnlLista.Controls.Add(cboListas);
            pnlLista.Name = "pnlLista";
            pnlLista.TabIndex = 0;
            pnlLista.WrapContents = false;
            //
            // lblLista
            //
            lblLista.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblLista.Name = "lblLista";
            lblLista.TabIndex = 0;
            lblLista.Text = "Listas de precios:";
            //
            // cboListas
            //
            cboListas.Name = "cboListas";
            cboListas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            cboListas.Size = new System.Drawing.Size(220, 26);
            cboListas.TabIndex = 1;
            //
            // pnlTienda
            //
            pnlTienda.AutoSize = true;
            pnlTienda.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            pnlTienda.Controls.Add(lblTienda);
            pnlTienda.Controls.Add(cboTiendas);
            pnlTienda.Name = "pnlTienda";
            pnlTienda.TabIndex = 1;
            pnlTienda.WrapContents = false;
            //
            // lblTienda
            //
            lblTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblTienda.Name = "lblTienda";
            lblTienda.TabIndex = 0;
            lblTienda.Text = "Tienda:";
            //
            // cboTiendas
            //
            cboTiendas.Name = "cboTiendas";
            cboTiendas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            cboTiendas.Size = new System.Drawing.Size(200, 26);
            cboTiendas.TabIndex = 1;
            cboTiendas.EditValueChanged += new System.EventHandler(cboTiendas_EditValueChanged);
            //
            // pnlAlmacen
            //
            pnlAlmacen.AutoSize = true;
            pnlAlmacen.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            pnlAlmacen.Controls.Add(lblAlmacen);
            pnlAlmacen.Controls.Add(cboAlmacenes);
            pnlAlmacen.Name = "pnlAlmacen";
            pnlAlmacen.TabIndex = 2;
            pnlAlmacen.WrapContents = false;
            //
            // lblAlmacen
            //
            lblAlmacen.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblAlmacen.Name = "lblAlmacen";
            lblAlmacen.TabIndex = 0;
            lblAlmacen.Text = "Almacén:";
            //
            // cboAlmacenes
            //
            cboAlmacenes.Name = "cboAlmacenes";
            cboAlmacenes.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            cboAlmacenes.Size = new System.Drawing.Size(200, 26);
            cboAlmacenes.TabIndex = 1;
            //
            // chkSoloActivos
            //
            chkSoloActivos.Anchor = System.Windows.Forms.AnchorStyles.Left;
            chkSoloActivos.EditValue = true;
            chkSoloActivos.Name = "chkSoloActivos";
            chkSoloActivos.Properties.AutoWidth = true;
            chkSoloActivos.Properties.Caption = "Solo artículos activos";
            chkSoloActivos.TabIndex = 3;
            //
            // btnConsultar
            //
            btnConsultar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new System.Drawing.Size(110, 28);
            btnConsultar.TabIndex = 4;
            btnConsultar.Text = "Consultar";
            btnConsultar.Click += new System.EventHandler(btnConsultar_Click);
            //
            // gridControl1
            //
            gridControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            gridControl1.Location = new System.Drawing.Point(0, 42);
            gridControl1.MainView = gridView1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new System.Drawing.Size(1000, 558);
            gridControl1.TabIndex = 1;
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });
            //
            // gridView1
            //
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFullFocus;
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ShowGroupPanel = true;
            gridView1.OptionsView.ShowIndicator = false;
            //
            // ListaPreciosConCostoFrm
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1000, 600);
            Controls.Add(gridControl1);
            Controls.Add(panelFiltros);
            Name = "ListaPreciosConCostoFrm";
            Text = "Lista de precios con costo";
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            Load += new System.EventHandler(ListaPreciosConCostoFrm_Load);
            panelFiltros.ResumeLayout(false);
            panelFiltros.PerformLayout();
            pnlLista.ResumeLayout(false);
            pnlLista.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cboListas.Properties).EndInit();
            pnlTienda.ResumeLayout(false);
            pnlTienda.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cboTiendas.Properties).EndInit();
            pnlAlmacen.ResumeLayout(false);
            pnlAlmacen.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cboAlmacenes.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkSoloActivos.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
