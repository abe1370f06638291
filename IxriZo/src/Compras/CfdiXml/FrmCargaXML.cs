/*
 * Imports a CFDI invoice XML into purchasing. The user picks a file; ProcesarXmlAsync parses it,
 * rejects a UUID that was already imported, finds the supplier by the issuer RFC, checks the tax
 * breakdown, converts a foreign-currency invoice to pesos and links each concept to a catalog
 * article. The links live in _mapeos and are copied row by row, in the same order, into _dtMapeos,
 * which feeds the grid. Grid edits and the new-article button write back into _mapeos by
 * data-source row index, and ActualizarEstadoBotones enables the apply button only when a CFDI, a
 * supplier, a warehouse and fully linked concepts are all present. Applying either hands the
 * confirmed data back to the calling form or generates the purchase and then saves the supplier
 * codes.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Config;
using IxriZo.Articulos;
using IxriZo.Cobranza;
using IxriZo.Core.Compras;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Proveedores;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using static IxriZo.Inventario.InventarioService;

namespace IxriZo.Compras.CfdiXml
{
    /// <summary>
    /// One form serves two flows, chosen by the constructor flag. In return mode it only collects
    /// and confirms data for the caller; otherwise it writes the purchase itself.
    /// </summary>
    public sealed class FrmCargaXML : XtraForm
    {
        /// <summary>
        /// Shared service instance used for parsing, the duplicate check, supplier lookup, concept
        /// linking, purchase generation and saving the supplier codes.
        /// </summary>
        private readonly CfdiXmlService _servicio = new CfdiXmlService();
        /// <summary>
        /// Current CFDI. It is null whenever nothing is loaded, after a duplicate, a cancelled
        /// currency conversion, an error, or the reset that follows a successful purchase.
        /// </summary>
        private CfdiComprobante? _cfdi;
        /// <summary>
        /// Supplier found for the issuer RFC. Null means the supplier is not registered yet; in
        /// that state the add-provider button is shown and linking is deferred.
        /// </summary>
        private ProveedorInfo? _proveedor;
        /// <summary>
        /// Fixed at construction. BtnAplicarCompra_Click branches on it to decide whether to return
        /// the result or generate the purchase.
        /// </summary>
        private readonly bool _modoRetorno;
        /// <summary>
        /// Index i of this list must match row i of _dtMapeos. MapeoDe depends on that match, and
        /// CargarMapeosEnGrid keeps it by rebuilding every row in list order.
        /// </summary>
        private List<ConceptoMapeado> _mapeos = new List<ConceptoMapeado>();
        /// <summary>
        /// Grid data source. Its column order is positional and must match the Rows.Add call in
        /// CargarMapeosEnGrid.
        /// </summary>
        private DataTable _dtMapeos = new DataTable();
        /// <summary>
        /// An empty list means the catalog has not been loaded yet. ProcesarXmlAsync loads it only
        /// in that case, and BtnAltaArticulo_Click reloads it after creating an article.
        /// </summary>
        private List<ArticuloInfo> _catalogoArticulos = new List<ArticuloInfo>();

        // ── Controles ─────────────────────────────────────────────────────────
        private System.ComponentModel.IContainer? components = null;
        private TableLayoutPanel raiz;
        private TableLayoutPanel tlpEnc;
        private DevExpress.XtraGrid.GridControl _grid;
        private GridView _gridView;
        private TableLayoutPanel tlpPie;
        private FlowLayoutPanel flowBotones;
        private LabelControl _lblEstado;
        private SimpleButton _btnCerrar;
        private SimpleButton _btnAplicarCompra;
        private SimpleButton _btnConfigIA;
        private SimpleButton _btnAltaArticulo;
        private SimpleButton _btnSeleccionarXml;
        private LabelControl _lblRutaXml;
        private LabelControl _lblProveedor;
        private LabelControl _lblValProveedor;
        private LabelControl _lblRFC;
        private LabelControl _lblValRFC;
        private SimpleButton _btnAgregarProveedor;
        private LabelControl _lblFecha;
        private LabelControl _lblValFecha;
        private LabelControl _lblUUID;
        private LabelControl _lblValUUID;
        private LabelControl _lblTotal;
        private LabelControl _lblValTotal;
        private LabelControl _lblAlmacen;
        private LookUpEdit _lueAlmacen;
        private LabelControl _lblAviso;
        private LabelControl _lblEstadoIA;

        /// <summary>Resultado para el modo retorno (cuando el formulario de compras abrió este):
        /// el CFDI, el proveedor y los mapeos YA confirmados por el usuario, listos para quedar sobre
        /// el documento de compra que el formulario llamador tiene abierto.</summary>
        public CfdiComprobante?          CfdiResultado      { get; private set; }
        /// <summary>
        /// Filled only by the return-mode branch of BtnAplicarCompra_Click, right before the form
        /// closes with DialogResult.OK.
        /// </summary>
        public ProveedorInfo?            ProveedorResultado { get; private set; }
        /// <summary>
        /// Warehouse id that passed the greater-than-zero check in BtnAplicarCompra_Click.
        /// </summary>
        public int                       AlmacenResultado   { get; private set; }
        /// <summary>
        /// Starts as an empty list, so a caller that reads it after a cancel never gets null. On
        /// success it is the same list object as _mapeos, not a copy.
        /// </summary>
        public List<ConceptoMapeado>     MapeosResultado    { get; private set; } = new();

        /// <summary>
        /// The parameterless constructor opens the form in the purchase-generating mode.
        /// </summary>
        public FrmCargaXML() : this(false) { }

        /// <param name="modoRetorno">true: el formulario NO genera la compra; devuelve el resultado
        /// a quien lo abrió (el formulario de compras). false: genera la compra.</param>
        public FrmCargaXML(bool modoRetorno)
        {
            InitializeComponent();
            IxriZo.Helpers.TablaAcomodo.AjustarRenglonesAlEditor(this);
            IxriZo.Helpers.TablaAcomodo.RodarEnVezDeEncimar(this);
            // The mode is stored after InitializeComponent, so the title and button text below
            // override what the designer code set.
            _modoRetorno = modoRetorno;
            Text         = modoRetorno
                ? "Importar Factura XML (CFDI 4.0) → documento de compra"
                : "Importar Factura XML (CFDI 4.0)";
            // Only the button caption changes in return mode. The click handler is the same one
            // and checks _modoRetorno after running the same validations.
            if (modoRetorno)
                _btnAplicarCompra.Text = "Usar en el documento";
        }

        // ── Eventos del formulario ────────────────────────────────────────────

        private void FrmCargaXML_KeyDown(object? sender, KeyEventArgs e)
        {
            // This key handler only receives Escape because InitializeComponent sets KeyPreview to
            // true.
            if (e.KeyCode == Keys.Escape) Close();
        }

        private void BtnCerrar_Click(object? sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Picking or clearing a warehouse changes whether the apply button may be enabled, so the
        /// button state is recomputed.
        /// </summary>
        private void LueAlmacen_EditValueChanged(object? sender, EventArgs e)
        {
            ActualizarEstadoBotones();
        }

        // ── Carga inicial ─────────────────────────────────────────────────────

        private void FrmCargaXML_Load(object? sender, EventArgs e)
        {
            // The order matters. The connection and schema checks run first, warehouses are loaded
            // before the grid is built, and the button state is computed last. InicializarGrid
            // must run before any XML is processed, because CargarMapeosEnGrid writes into the
            // table it creates. Any exception is shown in a dialog and the form stays open.
            try
            {
                ConexionCentral.AsegurarConexion();
                CfdiXmlSchemaHelper.AsegurarEsquema();
                CargarAlmacenes();
                InicializarGrid();
                ActualizarEstadoBotones();
            }
            catch (Exception ex)
            {
                MostrarError($"Error al inicializar el módulo: {ex.Message}");
            }
        }

        /// <summary>
        /// Fills the warehouse lookup and preselects a default. Errors here go to the status label
        /// instead of a dialog, so the form still opens.
        /// </summary>
        private void CargarAlmacenes()
        {
            try
            {
                var almacenes = InventarioService.ObtenerAlmacenes();

                var dtRepo = new DataTable();
                dtRepo.Columns.Add("IdAlmacen", typeof(int));
                dtRepo.Columns.Add("Descripcion", typeof(string));
                foreach (var a in almacenes)
                    dtRepo.Rows.Add(a.IdAlmacen, a.Descripcion);

                // EndUpdate sits in the finally block, so the editor leaves update mode even if
                // rebuilding the columns throws.
                _lueAlmacen.Properties.BeginUpdate();
                try
                {
                    // The old data source is detached before the columns are cleared and rebuilt,
                    // and then the new table is attached.
                    _lueAlmacen.Properties.DataSource = null;
                    _lueAlmacen.Properties.Columns.Clear();
                    _lueAlmacen.Properties.ValueMember = "IdAlmacen";
                    _lueAlmacen.Properties.DisplayMember = "Descripcion";
                    _lueAlmacen.Properties.ShowHeader = true;
                    _lueAlmacen.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoSearch;
                    _lueAlmacen.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Descripcion", "Almacén", 320));
                    _lueAlmacen.Properties.DataSource = dtRepo;
                }
                finally
                {
                    _lueAlmacen.Properties.EndUpdate();
                }

                // The default is the warehouse flagged as central, or else the first one in the
                // list. For example, with no central warehouse, the first entry returned is
                // chosen.
                var default_ = almacenes.FirstOrDefault(a => a.EsCentral) ?? almacenes.FirstOrDefault();
                if (default_ != null)
                    _lueAlmacen.EditValue = default_.IdAlmacen;

                // With no warehouses, EditValue stays null. almacenOk is then false, which keeps
                // the apply button disabled.
                if (almacenes.Count == 0)
                    _lblEstado.Text = "⚠ No se encontraron almacenes. Verifique la tabla 'almacenes' en la BD.";
            }
            catch (Exception ex)
            {
                _lblEstado.Text = $"Error al cargar almacenes: {ex.Message}";
            }
        }

        /// <summary>
        /// Creates a new mapping table on every call and binds it to the grid. CargarMapeosEnGrid
        /// fills its columns by position, so the column order here must not change.
        /// </summary>
        private void InicializarGrid()
        {
            _dtMapeos = new DataTable("Mapeos");
            _dtMapeos.Columns.Add("DescripcionXml", typeof(string));
            _dtMapeos.Columns.Add("NoIdentificacion", typeof(string));
            _dtMapeos.Columns.Add("ClaveProdServ", typeof(string));
            _dtMapeos.Columns.Add("Cantidad", typeof(decimal));
            _dtMapeos.Columns.Add("PrecioUnitario", typeof(decimal));
            _dtMapeos.Columns.Add("IdArticulo", typeof(int));
            _dtMapeos.Columns.Add("Estado", typeof(string));
            _dtMapeos.Columns.Add("ComoSeLigo", typeof(string));

            _grid.DataSource = _dtMapeos;
            // PopulateColumns builds default columns from the table, and ConfigurarColumnas then
            // clears them and adds its own set.
            _gridView.PopulateColumns();
            ConfigurarColumnas();
        }

        private void ConfigurarColumnas()
        {
            // Columns are added in display order. Only the article column is editable; every other
            // column goes through AgregarColumna with its read-only default.
            _gridView.Columns.Clear();

            AgregarColumna("DescripcionXml", "Descripción (XML)", 260);
            AgregarColumna("NoIdentificacion", "Código proveedor", 110);
            AgregarColumna("ClaveProdServ", "ClaveSAT", 90);

            // Quantity is shown with four decimals and price with two. Both are display formats
            // only; the stored decimal values are unchanged.
            var colCant = _gridView.Columns.AddField("Cantidad");
            colCant.Caption = "Cantidad";
            colCant.Width = 75;
            colCant.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colCant.DisplayFormat.FormatString = "N4";
            colCant.OptionsColumn.ReadOnly = true;
            colCant.Visible = true;

            var colPrecio = _gridView.Columns.AddField("PrecioUnitario");
            colPrecio.Caption = "P. Unitario";
            colPrecio.Width = 90;
            colPrecio.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colPrecio.DisplayFormat.FormatString = "N2";
            colPrecio.OptionsColumn.ReadOnly = true;
            colPrecio.Visible = true;

            // This is the one editable column. A change here raises GridView_CellValueChanged,
            // which copies the choice into the matching ConceptoMapeado.
            var colArt = _gridView.Columns.AddField("IdArticulo");
            colArt.Caption = "Artículo en zaltanex";
            colArt.Width = 310;
            colArt.Visible = true;
            colArt.OptionsColumn.ReadOnly = false;
            colArt.OptionsColumn.AllowEdit = true;

            // The lookup gets no data source here. CargarCatalogoArticulosAsync attaches the
            // catalog later, and until then the cells show the NullText.
            var riArt = new DevExpress.XtraEditors.Repository.RepositoryItemLookUpEdit();
            riArt.NullText = "-- Sin asignar --";
            riArt.ShowHeader = true;
            riArt.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoSearch;
            riArt.DisplayMember = "Nombre";
            riArt.ValueMember = "IdArticulo";
            riArt.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Clave", "Clave", 70));
            riArt.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre", 280));
            // The item is registered with the grid before it is assigned as the column editor.
            _grid.RepositoryItems.Add(riArt);
            colArt.ColumnEdit = riArt;

            AgregarColumna("Estado", "Estado", 120);
            AgregarColumna("ComoSeLigo", "Cómo se ligó", 300);
        }

        /// <summary>
        /// Reloads the article catalog from the service and rebuilds the lookup's data source. A
        /// later call replaces the previous table.
        /// </summary>
        private async Task CargarCatalogoArticulosAsync()
        {
            _catalogoArticulos = await _servicio.CargarCatalogoArticulosAsync();

            var dtCat = new DataTable();
            dtCat.Columns.Add("IdArticulo", typeof(int));
            dtCat.Columns.Add("Clave", typeof(string));
            dtCat.Columns.Add("Nombre", typeof(string));
            // Row 0 gives the user an explicit "unassigned" choice. GridView_CellValueChanged
            // treats an id of 0 the same as an empty cell.
            dtCat.Rows.Add(0, "", "(Sin asignar)");
            foreach (var a in _catalogoArticulos)
                dtCat.Rows.Add(a.IdArticulo, a.Clave, a.Nombre);

            // If the column or its lookup editor is missing, the catalog list is still refreshed
            // but the grid lookup keeps its old source.
            var colArt = _gridView.Columns.ColumnByFieldName("IdArticulo");
            if (colArt != null)
            {
                var ri = colArt.ColumnEdit as DevExpress.XtraEditors.Repository.RepositoryItemLookUpEdit;
                if (ri != null)
                {
                    ri.DataSource = dtCat;
                }
            }
        }

        /// <summary>
        /// Rebuilds every grid row from _mapeos, in list order, so grid row index and list index
        /// stay equal.
        /// </summary>
        private void CargarMapeosEnGrid()
        {
            _dtMapeos.Rows.Clear();
            foreach (var m in _mapeos)
            {
                _dtMapeos.Rows.Add(
                    m.ConceptoXml.Descripcion,
                    m.ConceptoXml.NoIdentificacion,
                    m.ConceptoXml.ClaveProdServ,
                    m.ConceptoXml.Cantidad,
                    m.ConceptoXml.ValorUnitario,
                    m.IdArticulo > 0 ? m.IdArticulo : DBNull.Value,
                    m.EstadoTexto,
                    m.ComoSeLigo);
            }
        }

        /// <summary>
        /// Only a change to the article column is handled. The SetRowCellValue calls further down
        /// raise this event again for Estado and ComoSeLigo, and those calls return at the first
        /// check.
        /// </summary>
        private void GridView_CellValueChanged(object? sender, DevExpress.XtraGrid.Views.Base.CellValueChangedEventArgs e)
        {
            if (e.Column.FieldName != "IdArticulo") return;
            int rowHandle = e.RowHandle;
            ConceptoMapeado? mapeo = MapeoDe(rowHandle);
            if (mapeo == null) return;
            object? val = e.Value;
            // A cleared cell (null or DBNull) and the "(Sin asignar)" row both become 0. For
            // example, picking row 0 sets IdArticulo to 0 and blanks the code and name.
            int idArticulo = (val == null || val == DBNull.Value) ? 0 : Convert.ToInt32(val);
            mapeo.IdArticulo = idArticulo;
            if (idArticulo > 0)
            {
                // An id that is not in the cached catalog still gets assigned, but with an empty
                // code and name.
                var art = _catalogoArticulos.FirstOrDefault(a => a.IdArticulo == idArticulo);
                mapeo.ClaveArticulo  = art?.Clave ?? "";
                mapeo.NombreArticulo = art?.Nombre ?? "";
            }
            else
            {
                mapeo.ClaveArticulo  = "";
                mapeo.NombreArticulo = "";
            }
            // The row is marked manual even when the choice clears it. The new state text is then
            // written into the two display cells of the same row.
            mapeo.MarcarManual("Elegido a mano");
            _gridView.SetRowCellValue(rowHandle, "Estado", mapeo.EstadoTexto);
            _gridView.SetRowCellValue(rowHandle, "ComoSeLigo", mapeo.ComoSeLigo);
            // Assigning or clearing one row can change whether all rows are linked, which decides
            // whether apply is enabled.
            ActualizarEstadoBotones();
        }

        /// <summary>El ConceptoMapeado de un renglón de la grilla (filtrar/ordenar mueve los handles).</summary>
        private ConceptoMapeado? MapeoDe(int rowHandle)
        {
            // Negative handles are not data rows, such as group rows or the new-item row, so they
            // have no mapping.
            if (rowHandle < 0) return null;
            // Converts the visible handle into a data-source index. This keeps the right mapping
            // under sorting or filtering, as long as the table rows stay in _mapeos order.
            int idx = _gridView.GetDataSourceRowIndex(rowHandle);
            return idx >= 0 && idx < _mapeos.Count ? _mapeos[idx] : null;
        }

        // ── Alta de artículo de un concepto sin match ────────────────────────

        private async void BtnAltaArticulo_Click(object? sender, EventArgs e)
        {
            // Works on the focused row. With no mapped row focused, it shows a hint and stops.
            int rowHandle = _gridView.FocusedRowHandle;
            ConceptoMapeado? mapeo = MapeoDe(rowHandle);
            if (mapeo == null)
            {
                XtraMessageBox.Show("Seleccione un renglón del XML para dar de alta el artículo.",
                    "Alta de artículo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The list index is captured before the grid is rebuilt, so focus can return to the
            // same concept afterwards.
            int indice = _mapeos.IndexOf(mapeo);

            // An already-linked row needs an explicit Yes before another article is created for
            // it.
            if (mapeo.IdArticulo > 0 &&
                XtraMessageBox.Show("Este renglón ya está asignado a un artículo. ¿Dar de alta uno NUEVO de todos modos?",
                    "Alta de artículo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Si el concepto trae una explicación de por qué no se ligó, se muestra antes de crear
            // un artículo que podría quedar duplicado.
            if (mapeo.IdArticulo <= 0 &&
                !mapeo.BuscarConIA &&
                !string.IsNullOrWhiteSpace(mapeo.ComoSeLigo))
            {
                var confirma = XtraMessageBox.Show(
                    $"{mapeo.ComoSeLigo}\n\n¿Dar de alta un artículo NUEVO de todos modos?",
                    "Alta de artículo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (confirma != DialogResult.Yes) return;
            }

            var c = mapeo.ConceptoXml;
            // Lo que el XML ya trae, formateado para la captura de alta:
            // la tasa de IVA / IEPS y el tipo de inventario.
            decimal ivaPct = c.IvaTasa > 0m
                ? Math.Round(c.IvaTasa <= 1m ? c.IvaTasa * 100m : c.IvaTasa, 2)
                : 0m;
            // IEPS is passed only when it is a rate rather than a fixed amount per unit. For
            // example, 0.08 becomes 8.00 and a per-unit amount becomes 0.
            decimal iepsPct = (c.TieneIeps && !c.IepsEsCuota && c.IepsTasaOCuota > 0m)
                ? Math.Round(c.IepsTasaOCuota <= 1m ? c.IepsTasaOCuota * 100m : c.IepsTasaOCuota, 2)
                : 0m;
            // Code "02" is chosen when the concept has any IVA amount or rate or any IEPS;
            // otherwise "01".
            string tipoInv = (c.IvaImporte > 0m || c.IvaTasa > 0m || c.TieneIeps) ? "02" : "01";

            // The quick-add dialog is prefilled from the XML concept: supplier code, description,
            // unit value, tax percentages and inventory type.
            using var frm = new AltaRapidaArticuloFrm { EntregaAlGuardar = true };
            frm.PreLlenarDesdeCfdi(c.NoIdentificacion, c.Descripcion, c.ValorUnitario,
                                    ivaPct, iepsPct, tipoInv);
            frm.ShowDialog(this);
            // An id of 0 or less means nothing was saved, and the row is left as it was.
            if (frm.ArticuloId <= 0)
                return;

            // The catalog is reloaded first so the grid lookup contains the new article and can
            // display it after the row is rebuilt.
            await CargarCatalogoArticulosAsync();
            mapeo.IdArticulo     = frm.ArticuloId;
            mapeo.ClaveArticulo  = frm.SkuCapturado;
            // The row shows the XML description as the article name, or the captured SKU when the
            // description is blank.
            mapeo.NombreArticulo = string.IsNullOrWhiteSpace(c.Descripcion) ? frm.SkuCapturado : c.Descripcion;
            mapeo.MarcarManual("Artículo dado de alta desde el XML");

            CargarMapeosEnGrid();
            ActualizarEstadoBotones();

            // The saved index is turned back into a handle. If the row is hidden, for example by a
            // filter, the handle is negative and focus is left alone.
            int handle = _gridView.GetRowHandle(indice);
            if (handle >= 0) _gridView.FocusedRowHandle = handle;
        }

        /// <summary>
        /// Colors each cell from the row's Estado text. The matching depends on these exact
        /// strings, so changing how EstadoTexto is worded would silently drop the coloring.
        /// </summary>
        private void GridView_CustomDrawCell(object? sender,
            DevExpress.XtraGrid.Views.Base.RowCellCustomDrawEventArgs e)
        {
            // Group and header rows have no Estado value and are drawn with default colors.
            if (e.RowHandle < 0) return;
            // "Estado" (EstadoTexto de cada mapeo):
            //   "Sin coincidencia" → el renglón se pinta amarillo y la columna Estado en naranja
            //   "Automático"       → la columna Estado se ve verde
            //   "Manual"           → la columna Estado se ve azul
            //   "IA (NN%)"         → el renglón se pinta azul claro y la columna Estado se ve azul + negrita
            string estado = _gridView.GetRowCellValue(e.RowHandle, "Estado")?.ToString() ?? "";
            if (estado == "Sin coincidencia")
            {
                e.Appearance.BackColor = Color.FromArgb(255, 240, 200);
                if (e.Column.FieldName == "Estado")
                    e.Appearance.ForeColor = Color.OrangeRed;
            }
            else if (estado == "Automático")
            {
                if (e.Column.FieldName == "Estado")
                    e.Appearance.ForeColor = Color.FromArgb(0, 130, 0);
            }
            else if (estado == "Manual")
            {
                if (e.Column.FieldName == "Estado")
                    e.Appearance.ForeColor = Color.DarkBlue;
            }
            else if (estado.StartsWith("IA ("))
            {
                e.Appearance.BackColor = Color.FromArgb(220, 235, 255);    // azul claro
                if (e.Column.FieldName == "Estado")
                {
                    e.Appearance.ForeColor = Color.FromArgb(0, 80, 180);   // azul
                    // The bold font is built from the cell's current appearance font each time the
                    // Estado cell of an AI row is drawn.
                    e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
                }
            }
        }

        /// <summary>
        /// Only a confirmed file choice continues. The chosen path is shown in black before
        /// processing starts.
        /// </summary>
        private async void BtnSeleccionarXml_Click(object? sender, EventArgs e)
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Seleccionar archivo XML de factura CFDI",
                Filter = "Archivos XML (*.xml)|*.xml|Todos los archivos (*.*)|*.*",
                FilterIndex = 1,
                RestoreDirectory = true
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _lblRutaXml.Text = dlg.FileName;
            _lblRutaXml.Appearance.ForeColor = Color.Black;
            await ProcesarXmlAsync(dlg.FileName);
        }

        /// <summary>
        /// Full load sequence: catalog, parse, duplicate UUID check, supplier lookup, tax warnings,
        /// currency conversion, then linking. Each early exit leaves estadoFinal empty, so the
        /// finally clears the status label and skips recomputing the buttons.
        /// </summary>
        private async Task ProcesarXmlAsync(string rutaArchivo)
        {
            // Locks the main controls and shows a wait cursor. The matching unlock is in the
            // finally block.
            EstablecerEstadoProcesando(true, "Leyendo XML...");
            // Clears the previous invoice's header and grid rows before anything new is read.
            LimpiarPanelInfo();
            // String temporal usado por el finally para decidir qué mensaje queda en _lblEstado al final.
            // Los return de adentro del try o del catch asignan este mensaje antes de salir.
            string estadoFinal = "";
            try
            {
                // The catalog is loaded at most once per empty state. A newly created article
                // triggers its own reload in BtnAltaArticulo_Click.
                if (_catalogoArticulos.Count == 0)
                {
                    _lblEstado.Text = "Cargando catálogo de artículos...";
                    await CargarCatalogoArticulosAsync();
                }
                _lblEstado.Text = "Parseando CFDI...";
                _cfdi = await _servicio.ParsearXmlAsync(rutaArchivo);
                _lblEstado.Text = "Verificando UUID...";
                // A UUID that was already imported resets the CFDI, the supplier and the mappings,
                // so nothing from this file can be applied.
                bool uuidDup = await _servicio.UuidYaImportadoAsync(_cfdi.UUID);
                if (uuidDup)
                {
                    XtraMessageBox.Show(
                        $"El UUID de este CFDI ya fue importado anteriormente:\n\n{_cfdi.UUID}",
                        "CFDI Duplicado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _cfdi = null; _proveedor = null; _mapeos = new List<ConceptoMapeado>();
                    LimpiarPanelInfo();
                    return;   // el finally restaura el estado visual
                }
                _lblEstado.Text = "Buscando proveedor...";
                // A null result is allowed here. The header shows the issuer's own name in orange,
                // and linking waits until the supplier exists.
                _proveedor = await _servicio.BuscarProveedorAsync(_cfdi.EmisorRFC);
                // The header is filled before the tax and currency dialogs, so the user can see
                // which invoice they refer to.
                MostrarInfoCfdi(_cfdi, _proveedor);

                // Avisa (no bloquea) si el bloque de impuestos del XML no cuadra con sus conceptos:
                // el XML llega de fuera y hay proveedores que declaran mal.
                var validacionImpuestos = CfdiImpuestoValidator.Validar(_cfdi);
                // Tax warnings only inform. Processing continues after the dialog closes.
                if (validacionImpuestos.Advertencias.Count > 0)
                {
                    _lblAviso.Text = "⚠ Impuestos del CFDI con observaciones (revise el detalle).";
                    XtraMessageBox.Show(
                        $"El desglose de impuestos de este CFDI presenta observaciones:\n\n• "
                        + string.Join("\n• ", validacionImpuestos.Advertencias)
                        + "\n\nPuede continuar con la importación; esta validación es informativa.",
                        "Validación de impuestos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // A non-peso invoice must be converted before linking. If conversion cannot be
                // resolved, the whole form is reset and nothing is imported.
                if (!MonedaProveedor.EsPesos(_cfdi.Moneda))
                {
                    if (!LlevarAPesos(_cfdi)) { LimpiarTodo(); return; }
                    // The header is redrawn so the total line shows the original amount, the
                    // exchange rate and the peso total.
                    MostrarInfoCfdi(_cfdi, _proveedor);   // ya con los importes convertidos a pesos
                }

                // Without a supplier, linking is skipped. ActualizarEstadoBotones then shows the
                // add-provider button, which continues through ContinuarMapeoArticulosAsync.
                if (_proveedor == null)
                {
                    _lblAviso.Text = $"⚠ Proveedor con RFC '{_cfdi.EmisorRFC}' no encontrado. Regístrelo en el catálogo de proveedores y vuelva a intentarlo.";
                    ActualizarEstadoBotones();
                    return;   // el finally restaura el estado visual
                }

                // Mapeo por código en el catálogo; lo que no se liga va a la IA si está activa.
                bool iaDisponible = ZaltanexConfig.IAActiva && !string.IsNullOrWhiteSpace(ZaltanexConfig.ClaudeApiKey);
                _lblEstado.Text = iaDisponible
                    ? "Ligando por código; lo que no se encuentre irá a la IA..."
                    : "Ligando por código en el catálogo...";
                _lblEstadoIA.Text = iaDisponible ? "🤖 IA: procesando..." : "";
                // The returned list replaces _mapeos entirely. The grid, AI label, buttons and
                // summary are then refreshed from it, in that order.
                _mapeos = await _servicio.BuscarCoincidenciasAsync(_cfdi.Conceptos, _proveedor.IdProveedor, _catalogoArticulos);
                CargarMapeosEnGrid();
                ActualizarEstadoIA();
                ActualizarEstadoBotones();
                estadoFinal = "XML cargado. " + ResumenLigas();
            }
            catch (Exception ex)
            {
                // On any failure the loaded state is dropped, so apply cannot use partial data.
                MostrarError($"Error al procesar el XML: {ex.Message}");
                _cfdi = null; _proveedor = null; _mapeos.Clear();
                LimpiarPanelInfo();
            }
            finally
            {
                // Always unlocks the controls. A non-empty final message also triggers the button
                // recompute inside EstablecerEstadoProcesando.
                EstablecerEstadoProcesando(false, estadoFinal);
            }
        }

        /// <summary>
        /// Re-checks every condition the button state relies on, because the click handler must not
        /// trust Enabled alone. Then it either returns the data or generates the purchase.
        /// </summary>
        private async void BtnAplicarCompra_Click(object? sender, EventArgs e)
        {
            if (_cfdi == null || _proveedor == null) { MostrarError("No hay un CFDI cargado válido."); return; }
            // The lookup value must parse as an integer greater than zero. A null, non-numeric or
            // zero value stops with a warning.
            if (_lueAlmacen.EditValue == null || !int.TryParse(_lueAlmacen.EditValue.ToString(), out int idAlmacen) || idAlmacen <= 0)
            {
                XtraMessageBox.Show("Seleccione el almacén de destino.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Any unlinked concept blocks both modes. For example, 2 unlinked rows out of 5 show
            // "Hay 2 artículo(s) sin asignar".
            int sinAsignar = _mapeos.Count(m => m.IdArticulo <= 0);
            if (sinAsignar > 0)
            {
                XtraMessageBox.Show(
                    $"Hay {sinAsignar} artículo(s) sin asignar.\nAsigne todos los artículos antes de generar la compra.",
                    "Artículos pendientes", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Modo retorno: de regreso al formulario de compras con lo que se confirmó.
            if (_modoRetorno)
            {
                // Return mode passes the current objects to the caller and closes. No purchase,
                // supplier-code save or payment planning happens in this form.
                CfdiResultado      = _cfdi;
                ProveedorResultado = _proveedor;
                AlmacenResultado   = idAlmacen;
                MapeosResultado    = _mapeos;
                DialogResult       = DialogResult.OK;
                Close();
                return;
            }

            // Si la factura ya parece capturada para este proveedor, el usuario confirma antes de seguir.
            if (!ReferenciaCompraUi.ConfirmarSiNoEstaCapturada(
                    this, _proveedor!.IdProveedor,
                    ReferenciaCompra.DelCfdi(_cfdi!.Serie, _cfdi.Folio, _cfdi.UUID),
                    FechaDelComprobante(_cfdi.Fecha), _cfdi.Total))
                return;

            // After the check above, this always equals _mapeos.Count.
            int conMatch = _mapeos.Count(m => m.IdArticulo > 0);
            // El total ya está en pesos: LlevarAPesos convirtió el CFDI cuando venía en otra moneda.
            decimal totalCompra = _cfdi!.Total;
            string proveedorNombre = _proveedor!.Nombre;

            // El método y la forma de pago del CFDI deciden cómo nace la compra; una forma de pago
            // que no es dinero se rechaza.
            var plan = PagoCompraCfdi.Planear(_cfdi.MetodoPago, _cfdi.Total, _cfdi.Fecha,
                IxriZo.Configuracion.HorarioSistema.Ahora(), ContadoEstadoCuentaConfig.Activa,
                CfdiXmlService.FormaDelXml(_cfdi.FormaPago,
                    IxriZo.CFDI.FormaPagoSat.ResolverId(_cfdi.FormaPago)));
            if (plan.Rechazada)
            {
                XtraMessageBox.Show(plan.Motivo, "La forma de pago del XML no es dinero",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The plan's explanation is part of the confirmation text, so the user sees how the
            // purchase will be created before agreeing.
            var confirma = XtraMessageBox.Show(
                $"¿Generar la compra con los siguientes datos?\n\n" +
                $"Proveedor : {proveedorNombre}\n" +
                $"UUID      : {_cfdi.UUID}\n" +
                $"Artículos : {conMatch}\n" +
                $"Total     : {totalCompra:C2}\n\n" +
                $"{plan.Motivo}\n\n" +
                "El código de cada concepto quedará guardado como código de este proveedor, " +
                "para que sus próximas facturas se liguen solas.",
                "Confirmar Generación de Compra", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirma != DialogResult.Yes) return;
            // String temporal para el MessageBox de éxito al final del try.
            string mensajeExito = "";
            // Controls are locked for the whole database step. The finally block unlocks them
            // whether the step succeeds or fails.
            EstablecerEstadoProcesando(true, "Generando compra en la base de datos...");
            try
            {
                // If generation throws, the outer catch keeps the CFDI, supplier and mappings so
                // the user can retry.
                int idCompra = await _servicio.GenerarCompraAsync(_cfdi, _proveedor.IdProveedor, idAlmacen, _mapeos);

                // Guarda el código de cada concepto como código de este proveedor, para que sus
                // siguientes facturas se liguen solas. Si falla, la compra ya quedó y sólo se avisa.
                _lblEstado.Text = "Guardando los códigos del proveedor...";
                string textoMapeos;
                // Saving the supplier codes is isolated: a failure is logged and reported in the
                // success message, but the purchase created above stands.
                try
                {
                    var resumenGuardado = await _servicio.GuardarMapeosAsync(_proveedor.IdProveedor, _mapeos);
                    textoMapeos = resumenGuardado.Texto();
                }
                catch (Exception exMap)
                {
                    IxriZo.Helpers.AppLogger.Warn($"[FrmCargaXML] La compra {idCompra} se generó y sus códigos no se guardaron: {exMap.Message}");
                    textoMapeos = $"Los códigos del proveedor no se pudieron guardar ({exMap.Message}). Se pueden capturar en «Artículos por proveedor».";
                }

                mensajeExito = $"Compra generada exitosamente.\n\n" +
                               $"ID Compra : {idCompra}\n" +
                               $"UUID CFDI : {_cfdi.UUID}\n\n" +
                               textoMapeos;
                XtraMessageBox.Show(mensajeExito, "Compra Generada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // After success the form resets, ready for the next XML.
                LimpiarTodo();
            }
            catch (Exception ex)
            {
                MostrarError($"Error al generar la compra:\n{ex.Message}");
                // _cfdi, _proveedor y _mapeos NO se tocan: el usuario puede corregir y reintentar
            }
            finally
            {
                // SIEMPRE restaura los botones / controles
                EstablecerEstadoProcesando(false, "");
            }
        }

        /// <summary>
        /// Uses the parsed invoice date, or the current system time when the text cannot be read.
        /// </summary>
        private static DateTime FechaDelComprobante(string fecha)
            => PagoCompraCfdi.LeerFecha(fecha) ?? IxriZo.Configuracion.HorarioSistema.Ahora();

        /// <summary>
        /// Fills the header labels. With no supplier, it shows the issuer name and RFC from the XML
        /// in orange as a cue to register it.
        /// </summary>
        private void MostrarInfoCfdi(CfdiComprobante cfdi, ProveedorInfo? proveedor)
        {
            _lblValProveedor.Text = proveedor != null
                ? $"{proveedor.Nombre} [{proveedor.Clave}]"
                : $"{cfdi.EmisorNombre} (RFC: {cfdi.EmisorRFC})";
            _lblValProveedor.Appearance.ForeColor = proveedor != null ? Color.Black : Color.OrangeRed;
            _lblValRFC.Text = cfdi.EmisorRFC;
            // Shows only the first 10 characters of the date text. Shorter text is shown whole, so
            // a short value cannot make Substring fail.
            _lblValFecha.Text = cfdi.Fecha.Length >= 10 ? cfdi.Fecha.Substring(0, 10) : cfdi.Fecha;
            _lblValUUID.Text = cfdi.UUID;
            // Factura en otra moneda ya convertida: se muestra el importe original, el tipo de cambio y el total en pesos.
            _lblValTotal.Text = cfdi.ConvertidoAPesos && cfdi.TotalMoneda is decimal totalOriginal
                ? $"{totalOriginal:N2} {MonedaProveedor.Normalizar(cfdi.Moneda)} × {cfdi.TipoCambioAplicado:N4} = {cfdi.Total:C2}"
                : cfdi.Total.ToString("C2");
        }

        /// <summary>Convierte a pesos una factura en otra moneda y avisa a qué tipo de cambio quedó.
        /// El tipo de cambio sale del XML, del catálogo de Tipos de cambio o de lo que capture el usuario.
        /// Regresa false si la conversión no se puede resolver y la importación debe suspenderse.</summary>
        private bool LlevarAPesos(CfdiComprobante cfdi)
        {
            string moneda = MonedaProveedor.Normalizar(cfdi.Moneda);
            // The catalog lookup uses the invoice date, or today's date when the invoice date does
            // not parse.
            DateTime fecha = DateTime.TryParse(cfdi.Fecha, out var f) ? f.Date : IxriZo.Configuracion.HorarioSistema.Ahora().Date;

            decimal? catalogo = null;
            decimal? manual = null;
            TipoCambioCatalogo.Vigente? valorCatalogo = null;
            // A null, zero or negative XML rate counts as missing.
            if (cfdi.TipoCambioXml is null or <= 0m)
            {
                // The connection is opened only for the catalog lookup and disposed right after
                // it.
                using (var conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                {
                    valorCatalogo = TipoCambioCatalogo.A(conn, null, moneda, fecha);
                    // Null when the catalog has no entry for this currency and date.
                    catalogo = valorCatalogo?.Valor;
                }
                // Sin tipo de cambio en el XML ni en el catálogo, se le pide al usuario.
                if (catalogo == null)
                {
                    string? captura = XtraInputBox.Show(this,
                        $"La factura es en {moneda} y no trae tipo de cambio, y el catálogo de Tipos de cambio no tiene uno de {moneda} " +
                        $"al {fecha:dd/MM/yyyy}.\n\nTipo de cambio de la factura (pesos por 1 {moneda}):",
                        "Factura en otra moneda", "");
                    // Cancelling the input box aborts the import. An empty or unparsable entry
                    // instead leaves manual as null and lets ResolverCompra decide.
                    if (captura == null) return false;   // canceló la captura: no se importa
                    // Acepta el número en la cultura actual o en la invariante.
                    if (decimal.TryParse(captura.Trim(), System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.CurrentCulture, out var cap) ||
                        decimal.TryParse(captura.Trim(), System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.InvariantCulture, out cap))
                        manual = cap;
                }
            }

            // Picks the rate and records its source from the three candidates. An unresolved
            // result reports what is missing and stops the import.
            var res = MonedaProveedor.ResolverCompra(moneda, cfdi.TipoCambioXml, catalogo, manual);
            if (!res.Resuelto)
            {
                XtraMessageBox.Show(this, res.Falta + "\n\nNo se importó la factura.",
                    "Factura en otra moneda", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // The original total is captured before conversion, because the messages below show
            // both amounts.
            decimal totalOriginal = cfdi.Total;
            CfdiXmlService.ConvertirAPesos(cfdi, res.TipoCambio, res.Fuente);
            // Describes where the rate came from. The catalog case adds the entry's date, and its
            // source in parentheses when one is set.
            string origen = res.Fuente switch
            {
                MonedaProveedor.FuenteTipoCambio.Xml              => "el que trae el XML del proveedor",
                MonedaProveedor.FuenteTipoCambio.Catalogo   => $"el del catálogo de Tipos de cambio al {valorCatalogo?.Fecha:dd/MM/yyyy}" +
                                                                      $"{(string.IsNullOrWhiteSpace(valorCatalogo?.Fuente) ? "" : " (" + valorCatalogo!.Fuente + ")")}",
                _                                                  => "el capturado"
            };
            _lblAviso.Text = $"Factura en {moneda}: {totalOriginal:N2} {moneda} a {res.TipoCambio:N4} = " +
                             $"{cfdi.Total:C2}.";
            XtraMessageBox.Show(this,
                $"La factura es en {moneda} por {totalOriginal:N2} {moneda}.\n\n" +
                $"Se registra en pesos al tipo de cambio {res.TipoCambio:N4} ({origen}): {cfdi.Total:C2}. El costo y la deuda con el " +
                $"proveedor quedan en pesos a ese tipo de cambio, y la deuda también en {moneda}: al pagarla, la diferencia de tipo de " +
                $"cambio se asienta como utilidad o pérdida cambiaria.",
                "Factura en otra moneda", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        /// <summary>
        /// Clears only the header labels and the grid rows. Callers reset _cfdi, _proveedor and
        /// _mapeos themselves when needed.
        /// </summary>
        private void LimpiarPanelInfo()
        {
            _lblValProveedor.Text = "";
            _lblValRFC.Text = "";
            _lblValFecha.Text = "";
            _lblValUUID.Text = "";
            _lblValTotal.Text = "";
            _lblAviso.Text = "";
            _dtMapeos.Rows.Clear();
        }

        /// <summary>
        /// Full reset to the "no file" state, used after a successful purchase or a cancelled
        /// currency conversion.
        /// </summary>
        private void LimpiarTodo()
        {
            _cfdi = null; _proveedor = null;
            _mapeos = new List<ConceptoMapeado>();
            LimpiarPanelInfo();
            _lblRutaXml.Text = "Ningún archivo seleccionado.";
            _lblRutaXml.Appearance.ForeColor = Color.Gray;
            _lblEstado.Text = "";
            _lblEstadoIA.Text = "";
            _btnAgregarProveedor.Visible = false;
            ActualizarEstadoBotones();
        }

        /// <summary>
        /// The only place that computes apply enablement. It runs after every change that affects
        /// the CFDI, supplier, warehouse or mappings.
        /// </summary>
        private void ActualizarEstadoBotones()
        {
            bool cfdiLoaded    = _cfdi != null;
            bool proveedorOk   = _proveedor != null;
            bool almacenOk     = _lueAlmacen.EditValue != null &&
                                 Convert.ToInt32(_lueAlmacen.EditValue) > 0;
            bool hayMapeos     = _mapeos.Count > 0;
            // The hayMapeos guard matters, because All on an empty list is true. Without it, a
            // CFDI with no concepts would enable apply.
            bool todosMapeados = hayMapeos && _mapeos.All(m => m.IdArticulo > 0);

            _btnAplicarCompra.Enabled  = cfdiLoaded && proveedorOk && almacenOk && todosMapeados;
            _btnAltaArticulo.Enabled   = cfdiLoaded && hayMapeos;
            // The add-provider button appears only when a CFDI is loaded but its supplier is
            // missing.
            _btnAgregarProveedor.Visible = cfdiLoaded && !proveedorOk;

            // The guidance line is rewritten only when a CFDI and a supplier are both present.
            // Otherwise the message already there, such as the missing-supplier warning, stays.
            // For example, one unlinked row gives an orange prompt; none, with a warehouse, gives
            // the green ready message.
            if (cfdiLoaded && proveedorOk)
            {
                int sinAsignar = _mapeos.Count(m => m.IdArticulo <= 0);
                _lblAviso.Text = sinAsignar > 0
                    ? $"⚠ {sinAsignar} artículo(s) sin asignar — " +
                      "haga clic en la columna 'Artículo en zaltanex' para asignarlos."
                    : (almacenOk ? "✔ Todo listo. Presione '✔ Aplicar Compra' para registrar."
                                 : "Seleccione el almacén de destino.");
                _lblAviso.Appearance.ForeColor = sinAsignar > 0
                    ? Color.OrangeRed
                    : (almacenOk ? Color.FromArgb(0, 130, 0) : Color.DarkBlue);
            }
        }

        /// <summary>
        /// Locks or unlocks the file button, apply, add-provider, close, the warehouse lookup and
        /// the grid, and sets the status text.
        /// </summary>
        private void EstablecerEstadoProcesando(bool procesando, string mensaje)
        {
            _btnSeleccionarXml.Enabled = !procesando;
            _btnAplicarCompra.Enabled = !procesando;
            _btnAgregarProveedor.Enabled = !procesando;
            _btnCerrar.Enabled = !procesando;
            _lueAlmacen.Enabled = !procesando;
            _grid.Enabled = !procesando;
            _lblEstado.Text = mensaje;
            if (procesando)
                Cursor = Cursors.WaitCursor;
            else
            {
                Cursor = Cursors.Default;
                // Al terminar con un mensaje, se recalcula el estado de los botones según los
                // datos realmente cargados (p. ej. conceptos sin asignar deshabilitan la compra).
                if (!string.IsNullOrEmpty(mensaje)) ActualizarEstadoBotones();
            }
        }

        /// <summary>Resumen de cómo quedaron ligados los conceptos: por código, los que vinieron
        /// sugeridos por la IA, los ligados por parecido y los que el usuario tiene que elegir.</summary>
        private string ResumenLigas()
        {
            int porCodigo  = _mapeos.Count(m => m.IdArticulo > 0 && m.Estado == EstadoMapeo.Automatico);
            int porIA      = _mapeos.Count(m => m.IdArticulo > 0 && m.Estado == EstadoMapeo.SugerenciaIA);
            int porParecid = _mapeos.Count(m => m.IdArticulo > 0 && m.Estado == EstadoMapeo.AutomaticoParcial);
            int aMano      = _mapeos.Count(m => m.IdArticulo <= 0);
            var partes = new List<string> { $"Por código: {porCodigo}" };
            if (porIA > 0)      partes.Add($"por la IA: {porIA}");
            if (porParecid > 0) partes.Add($"por parecido: {porParecid}");
            partes.Add($"por elegir: {aMano}");
            return string.Join(" · ", partes) + ".";
        }

        /// <summary>Actualiza la etiqueta 🤖 IA: si la IA está activa y tiene clave, muestra cuántos
        /// conceptos sugirió la IA; si no, la deja vacía.</summary>
        private void ActualizarEstadoIA()
        {
            // With AI off or no key, the label is emptied whatever the mappings say.
            int resueltos = _mapeos.Count(m => m.Estado == EstadoMapeo.SugerenciaIA);
            if (!ZaltanexConfig.IAActiva || string.IsNullOrWhiteSpace(ZaltanexConfig.ClaudeApiKey))
            {
                _lblEstadoIA.Text = "";
                return;
            }
            _lblEstadoIA.Text = resueltos > 0 ? $"🤖 IA: {resueltos} sugerencia(s)" : "🤖 IA: sin sugerencias";
            _lblEstadoIA.Appearance.ForeColor = resueltos > 0 ? Color.FromArgb(0, 90, 200) : Color.Gray;
        }

        private void BtnConfigIA_Click(object? sender, EventArgs e)
        {
            using (var dlg = new FrmConfiguracionIA())
                dlg.ShowDialog(this);
            // The configuration dialog may change the AI settings, so the label is re-evaluated
            // once it closes.
            ActualizarEstadoIA();   // el admin pudo cambiar el modo IA
        }

        /// <summary>
        /// Registers the missing supplier from the issuer data, then looks it up again by RFC
        /// instead of using the returned id. This keeps the supplier object the same shape as the
        /// normal load path.
        /// </summary>
        private async void BtnAgregarProveedor_Click(object? sender, EventArgs e)
        {
            if (_cfdi == null) return;

            using var frm = new AltaRapidaProveedorFrm();
            frm.PreFill(
                nombre: _cfdi.EmisorNombre,
                rfc:    _cfdi.EmisorRFC);

            // A cancelled dialog, or an id of 0 or less, leaves everything as it was.
            if (frm.ShowDialog(this) != DialogResult.OK || frm.ProveedorId <= 0)
                return;

            // Proveedor guardado — buscar sus datos y arrancar el mapeo
            _btnAgregarProveedor.Visible = false;
            _lblAviso.Text             = "Buscando proveedor registrado...";
            _lblAviso.Appearance.ForeColor = Color.DimGray;

            _proveedor = await _servicio.BuscarProveedorAsync(_cfdi.EmisorRFC);

            // If the new record cannot be found by the invoice's RFC, the button comes back so the
            // user can try again.
            if (_proveedor == null)
            {
                // Caso raro: se guardó pero no se pudo leer — reintentar
                _lblAviso.Text             = $"⚠ Proveedor guardado pero no se encontró por RFC '{_cfdi.EmisorRFC}'. Verifique que el RFC coincida.";
                _lblAviso.Appearance.ForeColor = Color.OrangeRed;
                _btnAgregarProveedor.Visible = true;
                return;
            }

            MostrarInfoCfdi(_cfdi, _proveedor);
            // Linking now runs with the new supplier. It reuses the catalog loaded earlier in
            // ProcesarXmlAsync.
            await ContinuarMapeoArticulosAsync();
        }

        // ── Mapeo de artículos tras "Agregar Proveedor" ──
        private async Task ContinuarMapeoArticulosAsync()
        {
            if (_cfdi == null || _proveedor == null) return;
            EstablecerEstadoProcesando(true, "Ligando por código en el catálogo...");
            string estadoFinal = "";
            try
            {
                if (ZaltanexConfig.IAActiva && !string.IsNullOrWhiteSpace(ZaltanexConfig.ClaudeApiKey))
                    _lblEstadoIA.Text = "🤖 IA: procesando...";
                _mapeos = await _servicio.BuscarCoincidenciasAsync(_cfdi.Conceptos, _proveedor.IdProveedor, _catalogoArticulos);
                CargarMapeosEnGrid();
                ActualizarEstadoIA();
                ActualizarEstadoBotones();
                estadoFinal = "Proveedor registrado. " + ResumenLigas();
            }
            catch (Exception exM)
            {
                MostrarError($"Error al procesar artículos: {exM.Message}");
            }
            finally
            {
                EstablecerEstadoProcesando(false, estadoFinal);
            }
        }

        private static void MostrarError(string mensaje) => XtraMessageBox.Show(mensaje, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

        /// <summary>
        /// By default the column is read-only, not editable and not focusable. Every call in this
        /// file uses that default.
        /// </summary>
        private void AgregarColumna(string fieldName, string header, int width, bool readOnly = true)
        {
            var col = _gridView.Columns.AddField(fieldName);
            col.Caption = header;
            col.Width = width;
            col.Visible = true;
            col.OptionsColumn.ReadOnly = readOnly;
            col.OptionsColumn.AllowEdit = !readOnly;
            col.OptionsColumn.AllowFocus = !readOnly;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a root table with three rows: an auto-sized header, the grid filling the middle,
        /// and an auto-sized footer. It also wires every event handler. The button panel flows
        /// right to left, so the first button added, Cerrar, appears rightmost. Apply and
        /// new-article start disabled, and add-provider starts hidden, until
        /// ActualizarEstadoBotones decides otherwise.
        /// </summary>
        private void InitializeComponent()
        {
            raiz = new TableLayoutPanel();
            tlpEnc = new TableLayoutPanel();
            _grid = new DevExpress.XtraGrid.GridControl();
            _gridView = new GridView();
            tlpPie = new TableLayoutPanel();
            flowBotones = new FlowLayoutPanel();
            _lblEstado = new LabelControl();
            _btnCerrar = new SimpleButton();
            _btnAplicarCompra = new SimpleButton();
            _btnConfigIA = new SimpleButton();
            _btnAltaArticulo = new SimpleButton();
            _btnSeleccionarXml = new SimpleButton();
            _lblRutaXml = new LabelControl();
            _lblProveedor = new LabelControl();
            _lblValProveedor = new LabelControl();
            _lblRFC = new LabelControl();
            _lblValRFC = new LabelControl();
            _btnAgregarProveedor = new SimpleButton();
            _lblFecha = new LabelControl();
            _lblValFecha = new LabelControl();
            _lblUUID = new LabelControl();
            _lblValUUID = new LabelControl();
            _lblTotal = new LabelControl();
            _lblValTotal = new LabelControl();
            _lblAlmacen = new LabelControl();
            _lueAlmacen = new LookUpEdit();
            _lblAviso = new LabelControl();
            _lblEstadoIA = new LabelControl();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_gridView).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_lueAlmacen.Properties).BeginInit();
            SuspendLayout();

            // raiz
            raiz.Dock = DockStyle.Fill;
            raiz.AutoScroll = true;
            raiz.ColumnCount = 1;
            raiz.RowCount = 3;
            raiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // tlpEnc
            tlpEnc.Dock = DockStyle.Fill;
            tlpEnc.AutoSize = true;
            tlpEnc.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpEnc.ColumnCount = 4;
            tlpEnc.RowCount = 6;
            tlpEnc.Margin = new Padding(0);
            tlpEnc.Padding = new Padding(10, 8, 10, 4);
            tlpEnc.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            tlpEnc.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tlpEnc.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            tlpEnc.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tlpEnc.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpEnc.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpEnc.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpEnc.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpEnc.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpEnc.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // _grid
            _grid.Dock = DockStyle.Fill;
            _grid.MainView = _gridView;
            _grid.Margin = new Padding(10, 0, 10, 0);
            _grid.MinimumSize = new Size(0, 140);
            _grid.Name = "_grid";
            _grid.TabIndex = 0;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _gridView });

            // _gridView
            _gridView.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
            _gridView.GridControl = _grid;
            _gridView.Name = "_gridView";
            _gridView.OptionsBehavior.Editable = true;
            _gridView.OptionsBehavior.ReadOnly = false;
            _gridView.OptionsSelection.EnableAppearanceFocusedCell = true;
            _gridView.OptionsView.ShowGroupPanel = false;
            _gridView.OptionsView.ShowIndicator = false;
            _gridView.CustomDrawCell += GridView_CustomDrawCell;
            _gridView.CellValueChanged += GridView_CellValueChanged;

            // tlpPie
            tlpPie.Dock = DockStyle.Fill;
            tlpPie.AutoSize = true;
            tlpPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpPie.ColumnCount = 1;
            tlpPie.RowCount = 2;
            tlpPie.Margin = new Padding(0);
            tlpPie.Padding = new Padding(10, 4, 10, 6);
            tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpPie.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPie.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // flowBotones
            flowBotones.Dock = DockStyle.Fill;
            flowBotones.AutoSize = true;
            flowBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowBotones.FlowDirection = FlowDirection.RightToLeft;
            flowBotones.Margin = new Padding(0);
            flowBotones.WrapContents = true;

            // _lblEstado
            _lblEstado.AutoSizeMode = LabelAutoSizeMode.None;
            _lblEstado.Dock = DockStyle.Fill;
            _lblEstado.Margin = new Padding(0, 4, 0, 0);
            _lblEstado.MinimumSize = new Size(0, 20);
            _lblEstado.Name = "_lblEstado";
            _lblEstado.TabIndex = 0;

            // _btnCerrar
            _btnCerrar.Margin = new Padding(10, 4, 0, 4);
            _btnCerrar.Name = "_btnCerrar";
            _btnCerrar.Size = new Size(110, 32);
            _btnCerrar.TabIndex = 1;
            _btnCerrar.Text = "Cerrar";
            _btnCerrar.Click += BtnCerrar_Click;

            // _btnAplicarCompra
            _btnAplicarCompra.Appearance.BackColor = Color.FromArgb(33, 115, 70);
            _btnAplicarCompra.Appearance.ForeColor = Color.White;
            _btnAplicarCompra.Appearance.Options.UseBackColor = true;
            _btnAplicarCompra.Appearance.Options.UseForeColor = true;
            _btnAplicarCompra.Enabled = false;
            _btnAplicarCompra.Margin = new Padding(10, 4, 0, 4);
            _btnAplicarCompra.Name = "_btnAplicarCompra";
            _btnAplicarCompra.Size = new Size(162, 32);
            _btnAplicarCompra.TabIndex = 2;
            _btnAplicarCompra.Text = "✔ Aplicar Compra";
            _btnAplicarCompra.Click += BtnAplicarCompra_Click;

            // _btnConfigIA
            _btnConfigIA.Appearance.ForeColor = Color.FromArgb(0, 90, 200);
            _btnConfigIA.Appearance.Options.UseForeColor = true;
            _btnConfigIA.Margin = new Padding(10, 4, 0, 4);
            _btnConfigIA.Name = "_btnConfigIA";
            _btnConfigIA.Size = new Size(150, 32);
            _btnConfigIA.TabIndex = 3;
            _btnConfigIA.Text = "⚙ Configurar IA";
            _btnConfigIA.Click += BtnConfigIA_Click;

            // _btnAltaArticulo
            _btnAltaArticulo.Appearance.ForeColor = Color.FromArgb(33, 115, 70);
            _btnAltaArticulo.Appearance.Options.UseForeColor = true;
            _btnAltaArticulo.Enabled = false;
            _btnAltaArticulo.Margin = new Padding(10, 4, 0, 4);
            _btnAltaArticulo.Name = "_btnAltaArticulo";
            _btnAltaArticulo.Size = new Size(180, 32);
            _btnAltaArticulo.TabIndex = 4;
            _btnAltaArticulo.Text = "➕ Alta artículo (XML)";
            _btnAltaArticulo.Click += BtnAltaArticulo_Click;

            // _btnSeleccionarXml
            _btnSeleccionarXml.Anchor = AnchorStyles.Left;
            _btnSeleccionarXml.Margin = new Padding(0, 0, 10, 6);
            _btnSeleccionarXml.Name = "_btnSeleccionarXml";
            _btnSeleccionarXml.Size = new Size(160, 28);
            _btnSeleccionarXml.TabIndex = 0;
            _btnSeleccionarXml.Text = "Seleccionar XML...";
            _btnSeleccionarXml.Click += BtnSeleccionarXml_Click;

            // _lblRutaXml
            _lblRutaXml.Appearance.ForeColor = Color.Gray;
            _lblRutaXml.Appearance.Options.UseForeColor = true;
            _lblRutaXml.AutoSizeMode = LabelAutoSizeMode.None;
            _lblRutaXml.Dock = DockStyle.Fill;
            _lblRutaXml.Margin = new Padding(0, 0, 0, 6);
            _lblRutaXml.MinimumSize = new Size(0, 18);
            _lblRutaXml.Name = "_lblRutaXml";
            _lblRutaXml.TabIndex = 1;
            _lblRutaXml.Text = "Ningún archivo seleccionado.";

            // _lblProveedor
            _lblProveedor.Appearance.Font = new Font("Tahoma", 9F);
            _lblProveedor.Appearance.Options.UseFont = true;
            _lblProveedor.Anchor = AnchorStyles.Left;
            _lblProveedor.Margin = new Padding(0, 0, 6, 5);
            _lblProveedor.Name = "_lblProveedor";
            _lblProveedor.TabIndex = 2;
            _lblProveedor.Text = "Proveedor:";

            // _lblValProveedor
            _lblValProveedor.Appearance.Font = new Font("Tahoma", 9F, FontStyle.Bold);
            _lblValProveedor.Appearance.Options.UseFont = true;
            _lblValProveedor.AutoSizeMode = LabelAutoSizeMode.None;
            _lblValProveedor.Dock = DockStyle.Fill;
            _lblValProveedor.Margin = new Padding(0, 0, 10, 5);
            _lblValProveedor.MinimumSize = new Size(0, 18);
            _lblValProveedor.Name = "_lblValProveedor";
            _lblValProveedor.TabIndex = 3;

            // _lblRFC
            _lblRFC.Appearance.Font = new Font("Tahoma", 9F);
            _lblRFC.Appearance.Options.UseFont = true;
            _lblRFC.Anchor = AnchorStyles.Left;
            _lblRFC.Margin = new Padding(0, 0, 6, 5);
            _lblRFC.Name = "_lblRFC";
            _lblRFC.TabIndex = 4;
            _lblRFC.Text = "RFC:";

            // _lblValRFC
            _lblValRFC.AutoSizeMode = LabelAutoSizeMode.None;
            _lblValRFC.Dock = DockStyle.Fill;
            _lblValRFC.Margin = new Padding(0, 0, 0, 5);
            _lblValRFC.MinimumSize = new Size(0, 18);
            _lblValRFC.Name = "_lblValRFC";
            _lblValRFC.TabIndex = 5;

            // _lblFecha
            _lblFecha.Appearance.Font = new Font("Tahoma", 9F);
            _lblFecha.Appearance.Options.UseFont = true;
            _lblFecha.Anchor = AnchorStyles.Left;
            _lblFecha.Margin = new Padding(0, 0, 6, 5);
            _lblFecha.Name = "_lblFecha";
            _lblFecha.TabIndex = 7;
            _lblFecha.Text = "Fecha:";

            // _lblValFecha
            _lblValFecha.AutoSizeMode = LabelAutoSizeMode.None;
            _lblValFecha.Dock = DockStyle.Fill;
            _lblValFecha.Margin = new Padding(0, 0, 10, 5);
            _lblValFecha.MinimumSize = new Size(0, 18);
            _lblValFecha.Name = "_lblValFecha";
            _lblValFecha.TabIndex = 8;

            // _lblUUID
            _lblUUID.Appearance.Font = new Font("Tahoma", 9F);
            _lblUUID.Appearance.Options.UseFont = true;
            _lblUUID.Anchor = AnchorStyles.Left;
            _lblUUID.Margin = new Padding(0, 0, 6, 5);
            _lblUUID.Name = "_lblUUID";
            _lblUUID.TabIndex = 9;
            _lblUUID.Text = "UUID:";

            // _lblValUUID
            _lblValUUID.Appearance.ForeColor = Color.DarkBlue;
            _lblValUUID.Appearance.Options.UseForeColor = true;
            _lblValUUID.AutoSizeMode = LabelAutoSizeMode.None;
            _lblValUUID.Dock = DockStyle.Fill;
            _lblValUUID.Margin = new Padding(0, 0, 0, 5);
            _lblValUUID.MinimumSize = new Size(0, 18);
            _lblValUUID.Name = "_lblValUUID";
            _lblValUUID.TabIndex = 10;

            // _lblTotal
            _lblTotal.Appearance.Font = new Font("Tahoma", 9F);
            _lblTotal.Appearance.Options.UseFont = true;
            _lblTotal.Anchor = AnchorStyles.Left;
            _lblTotal.Margin = new Padding(0, 0, 6, 5);
            _lblTotal.Name = "_lblTotal";
            _lblTotal.TabIndex = 11;
            _lblTotal.Text = "Total:";

            // _lblValTotal
            _lblValTotal.Appearance.Font = new Font("Tahoma", 10F, FontStyle.Bold);
            _lblValTotal.Appearance.ForeColor = Color.DarkGreen;
            _lblValTotal.Appearance.Options.UseFont = true;
            _lblValTotal.Appearance.Options.UseForeColor = true;
            _lblValTotal.AutoSizeMode = LabelAutoSizeMode.None;
            _lblValTotal.Dock = DockStyle.Fill;
            _lblValTotal.Margin = new Padding(0, 0, 10, 5);
            _lblValTotal.MinimumSize = new Size(0, 18);
            _lblValTotal.Name = "_lblValTotal";
            _lblValTotal.TabIndex = 12;

            // _lblAlmacen
            _lblAlmacen.Appearance.Font = new Font("Tahoma", 9F);
            _lblAlmacen.Appearance.Options.UseFont = true;
            _lblAlmacen.Anchor = AnchorStyles.Left;
            _lblAlmacen.Margin = new Padding(0, 0, 6, 5);
            _lblAlmacen.Name = "_lblAlmacen";
            _lblAlmacen.TabIndex = 13;
            _lblAlmacen.Text = "Almacén:";

            // _lueAlmacen
            _lueAlmacen.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _lueAlmacen.Margin = new Padding(0, 0, 0, 5);
            _lueAlmacen.Name = "_lueAlmacen";
            _lueAlmacen.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _lueAlmacen.Properties.NullText = "-- Seleccionar almacén --";
            _lueAlmacen.Size = new Size(160, 22);
            _lueAlmacen.TabIndex = 14;
            _lueAlmacen.EditValueChanged += LueAlmacen_EditValueChanged;

            // _btnAgregarProveedor
            _btnAgregarProveedor.Anchor = AnchorStyles.Left;
            _btnAgregarProveedor.Appearance.BackColor = Color.FromArgb(255, 140, 0);
            _btnAgregarProveedor.Appearance.ForeColor = Color.White;
            _btnAgregarProveedor.Appearance.Options.UseBackColor = true;
            _btnAgregarProveedor.Appearance.Options.UseForeColor = true;
            _btnAgregarProveedor.Margin = new Padding(0, 0, 10, 5);
            _btnAgregarProveedor.Name = "_btnAgregarProveedor";
            _btnAgregarProveedor.Size = new Size(180, 26);
            _btnAgregarProveedor.TabIndex = 6;
            _btnAgregarProveedor.Text = "➕ Agregar Proveedor";
            _btnAgregarProveedor.Visible = false;
            _btnAgregarProveedor.Click += BtnAgregarProveedor_Click;

            // _lblEstadoIA
            _lblEstadoIA.Appearance.Font = new Font("Tahoma", 8.5F);
            _lblEstadoIA.Appearance.ForeColor = Color.FromArgb(0, 90, 200);
            _lblEstadoIA.Appearance.Options.UseFont = true;
            _lblEstadoIA.Appearance.Options.UseForeColor = true;
            _lblEstadoIA.AutoSizeMode = LabelAutoSizeMode.None;
            _lblEstadoIA.Dock = DockStyle.Fill;
            _lblEstadoIA.Margin = new Padding(0, 0, 0, 5);
            _lblEstadoIA.MinimumSize = new Size(0, 20);
            _lblEstadoIA.Name = "_lblEstadoIA";
            _lblEstadoIA.TabIndex = 16;

            // _lblAviso
            _lblAviso.Appearance.Font = new Font("Tahoma", 9F, FontStyle.Bold);
            _lblAviso.Appearance.ForeColor = Color.OrangeRed;
            _lblAviso.Appearance.Options.UseFont = true;
            _lblAviso.Appearance.Options.UseForeColor = true;
            _lblAviso.AutoSizeMode = LabelAutoSizeMode.None;
            _lblAviso.Dock = DockStyle.Fill;
            _lblAviso.Margin = new Padding(0, 0, 0, 0);
            _lblAviso.MinimumSize = new Size(0, 20);
            _lblAviso.Name = "_lblAviso";
            _lblAviso.TabIndex = 15;

            // Encabezado
            tlpEnc.Controls.Add(_btnSeleccionarXml, 0, 0);
            tlpEnc.SetColumnSpan(_btnSeleccionarXml, 2);
            tlpEnc.Controls.Add(_lblRutaXml, 2, 0);
            tlpEnc.SetColumnSpan(_lblRutaXml, 2);
            tlpEnc.Controls.Add(_lblProveedor, 0, 1);
            tlpEnc.Controls.Add(_lblValProveedor, 1, 1);
            tlpEnc.Controls.Add(_lblRFC, 2, 1);
            tlpEnc.Controls.Add(_lblValRFC, 3, 1);
            tlpEnc.Controls.Add(_lblFecha, 0, 2);
            tlpEnc.Controls.Add(_lblValFecha, 1, 2);
            tlpEnc.Controls.Add(_lblUUID, 2, 2);
            tlpEnc.Controls.Add(_lblValUUID, 3, 2);
            tlpEnc.Controls.Add(_lblTotal, 0, 3);
            tlpEnc.Controls.Add(_lblValTotal, 1, 3);
            tlpEnc.Controls.Add(_lblAlmacen, 2, 3);
            tlpEnc.Controls.Add(_lueAlmacen, 3, 3);
            tlpEnc.Controls.Add(_btnAgregarProveedor, 0, 4);
            tlpEnc.SetColumnSpan(_btnAgregarProveedor, 2);
            tlpEnc.Controls.Add(_lblEstadoIA, 2, 4);
            tlpEnc.SetColumnSpan(_lblEstadoIA, 2);
            tlpEnc.Controls.Add(_lblAviso, 0, 5);
            tlpEnc.SetColumnSpan(_lblAviso, 4);

            // Pie
            flowBotones.Controls.Add(_btnCerrar);
            flowBotones.Controls.Add(_btnAplicarCompra);
            flowBotones.Controls.Add(_btnConfigIA);
            flowBotones.Controls.Add(_btnAltaArticulo);
            tlpPie.Controls.Add(flowBotones, 0, 0);
            tlpPie.Controls.Add(_lblEstado, 0, 1);

            raiz.Controls.Add(tlpEnc, 0, 0);
            raiz.Controls.Add(_grid, 0, 1);
            raiz.Controls.Add(tlpPie, 0, 2);

            // FrmCargaXML
            ClientSize = new Size(1184, 681);
            Controls.Add(raiz);
            KeyPreview = true;
            MinimumSize = new Size(640, 420);
            Name = "FrmCargaXML";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Importar Factura XML (CFDI 4.0)";
            WindowState = FormWindowState.Maximized;
            Load += FrmCargaXML_Load;
            KeyDown += FrmCargaXML_KeyDown;
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_gridView).EndInit();
            ((System.ComponentModel.ISupportInitialize)_lueAlmacen.Properties).EndInit();
            ResumeLayout(false);
        }
    }
}
