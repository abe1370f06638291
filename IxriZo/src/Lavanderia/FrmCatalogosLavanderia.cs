/*
 * A four-tab catalog editor for the laundry flow (order statuses, garment types, defects and
 * locations) plus a fifth tab that only holds a text label. Each catalog tab is built by
 * ArmarPestana and then wrapped in a Hoja, which owns that tab's DataTable and its New, Save and
 * Delete buttons. On Load every Hoja reads its table through its loader delegate, and the buttons
 * stay disabled until that read returns a table with the primary key column. Saving writes every
 * named row in one transaction, deleting first counts uses and offers deactivation instead, and
 * closing the form asks to save any tab that has pending changes.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Lavanderia;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using static System.Windows.Forms.MessageBoxButtons;
using static System.Windows.Forms.MessageBoxIcon;

namespace IxriZo.Lavanderia
{
    /// <summary>
    /// Catálogos del flujo de lavandería: los estatus por los que pasa una orden, los tipos de prenda,
    /// los defectos y las ubicaciones. Cada pestaña edita su tabla directo contra la BD.
    /// </summary>
    public class FrmCatalogosLavanderia : XtraForm
    {
        /// <summary>
        /// Caption for the load, close and per-tab read warnings; validation messages and success
        /// notices use their own captions.
        /// </summary>
        private const string TituloAvisos = "Catálogos de lavandería";

        private IContainer components;
        private XtraTabControl _tabs;
        private XtraTabPage _tabEstatus;
        private GridControl _gridEstatus;
        private GridView _viewEstatus;
        private LabelControl _lblAyudaEstatus;
        private FlowLayoutPanel _flpEstatus;
        private SimpleButton _btnNuevoEstatus;
        private SimpleButton _btnGuardarEstatus;
        private SimpleButton _btnEliminarEstatus;
        private XtraTabPage _tabPrendas;
        private GridControl _gridPrendas;
        private GridView _viewPrendas;
        private LabelControl _lblAyudaPrendas;
        private FlowLayoutPanel _flpPrendas;
        private SimpleButton _btnNuevoPrenda;
        private SimpleButton _btnGuardarPrenda;
        private SimpleButton _btnEliminarPrenda;
        private XtraTabPage _tabDefectos;
        private GridControl _gridDefectos;
        private GridView _viewDefectos;
        private LabelControl _lblAyudaDefectos;
        private FlowLayoutPanel _flpDefectos;
        private SimpleButton _btnNuevoDefecto;
        private SimpleButton _btnGuardarDefecto;
        private SimpleButton _btnEliminarDefecto;
        private XtraTabPage _tabUbicaciones;
        private GridControl _gridUbicaciones;
        private GridView _viewUbicaciones;
        private LabelControl _lblAyudaUbicaciones;
        private FlowLayoutPanel _flpUbicaciones;
        private SimpleButton _btnNuevoUbicacion;
        private SimpleButton _btnGuardarUbicacion;
        private SimpleButton _btnEliminarUbicacion;
        private XtraTabPage _tabConfiguracion;
        private LabelControl _lblConfiguracion;

        /// <summary>
        /// One Hoja per catalog tab, in the order added in ConfigurarUi; Load and OnFormClosing
        /// walk this list, so messages name tabs in that order.
        /// </summary>
        private readonly List<Hoja> _hojas = new List<Hoja>();

        public FrmCatalogosLavanderia()
        {
            // Must run first: ConfigurarUi passes the designer-created controls into each Hoja,
            // whose constructor attaches click handlers to them.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Each catalog is described by its table, key column, usage-count query, visible
            // columns (field, caption, width), loader and new-row defaults; the grid and button
            // wiring is the same for all four.
            _hojas.Add(new Hoja(this,
                _tabEstatus, _gridEstatus, _viewEstatus, _btnNuevoEstatus, _btnGuardarEstatus, _btnEliminarEstatus,
                tabla: "dbo.LavEstatusOrden", pk: "IdEstatus",
                sqlUsos: "SELECT COUNT(*) FROM dbo.LavOrdenes WHERE IdEstatus = @id",
                columnas: new[] { ("Nombre", "Estatus", 200), ("Orden", "Orden", 70), ("EsInicial", "Inicial", 70),
                                  ("EsListo", "Listo", 70), ("EsEntregado", "Entregado", 80), ("EsCancelado", "Cancelado", 80),
                                  ("Color", "Color", 90), ("Activo", "Activo", 60) },
                cargar: () => LavanderiaService.ObtenerEstatus(soloActivos: false),
                defaults: r =>
                {
                    // A new status starts with every flag off and no Color value, so it counts as
                    // neither Inicial nor Entregado until the user marks it.
                    r["Nombre"] = "Nuevo estatus"; r["Orden"] = 0;
                    r["EsInicial"] = false; r["EsListo"] = false; r["EsEntregado"] = false; r["EsCancelado"] = false;
                    r["Activo"] = true;
                }));

            // Garment types and defects share the same usage query shape and differ only in the
            // column compared with @id.
            _hojas.Add(new Hoja(this,
                _tabPrendas, _gridPrendas, _viewPrendas, _btnNuevoPrenda, _btnGuardarPrenda, _btnEliminarPrenda,
                tabla: "dbo.LavTiposPrenda", pk: "IdTipoPrenda",
                sqlUsos: "DECLARE @n INT = 0; IF OBJECT_ID(N'dbo.LavOrdenDefectos', N'U') IS NOT NULL " +
                         "EXEC sp_executesql N'SELECT @n = COUNT(*) FROM dbo.LavOrdenDefectos WHERE IdTipoPrenda = @id', " +
                         "N'@id INT, @n INT OUTPUT', @id = @id, @n = @n OUTPUT; SELECT @n;",
                columnas: new[] { ("Nombre", "Prenda", 300), ("Activo", "Activo", 60) },
                cargar: () => LavanderiaService.ObtenerTiposPrenda(soloActivos: false),
                defaults: r => { r["Nombre"] = "Nueva prenda"; r["Activo"] = true; }));

            // Same layout as garment types: only Nombre and Activo are shown and written back.
            _hojas.Add(new Hoja(this,
                _tabDefectos, _gridDefectos, _viewDefectos, _btnNuevoDefecto, _btnGuardarDefecto, _btnEliminarDefecto,
                tabla: "dbo.LavDefectos", pk: "IdDefecto",
                sqlUsos: "DECLARE @n INT = 0; IF OBJECT_ID(N'dbo.LavOrdenDefectos', N'U') IS NOT NULL " +
                         "EXEC sp_executesql N'SELECT @n = COUNT(*) FROM dbo.LavOrdenDefectos WHERE IdDefecto = @id', " +
                         "N'@id INT, @n INT OUTPUT', @id = @id, @n = @n OUTPUT; SELECT @n;",
                columnas: new[] { ("Nombre", "Defecto", 300), ("Activo", "Activo", 60) },
                cargar: () => LavanderiaService.ObtenerDefectos(soloActivos: false),
                defaults: r => { r["Nombre"] = "Nuevo defecto"; r["Activo"] = true; }));

            // Locations are counted against dbo.LavOrdenes.IdUbicacion, the same order table the
            // statuses check by IdEstatus.
            _hojas.Add(new Hoja(this,
                _tabUbicaciones, _gridUbicaciones, _viewUbicaciones, _btnNuevoUbicacion, _btnGuardarUbicacion, _btnEliminarUbicacion,
                tabla: "dbo.LavUbicaciones", pk: "IdUbicacion",
                sqlUsos: "SELECT COUNT(*) FROM dbo.LavOrdenes WHERE IdUbicacion = @id",
                columnas: new[] { ("Nombre", "Ubicación", 300), ("Activo", "Activo", 60) },
                cargar: () => LavanderiaService.ObtenerUbicaciones(soloActivos: false),
                defaults: r => { r["Nombre"] = "Nueva ubicación"; r["Activo"] = true; }));

            // Only the four catalog help labels get the dimmed color; the configuration tab label
            // keeps its default appearance.
            foreach (var ayuda in new[] { _lblAyudaEstatus, _lblAyudaPrendas, _lblAyudaDefectos, _lblAyudaUbicaciones })
            {
                ayuda.Appearance.ForeColor = Ventas.TemaTouch.TextoTenue;
                ayuda.Appearance.Options.UseForeColor = true;
            }
        }

        // --------------------------------------------------------------------
        // Eventos
        // --------------------------------------------------------------------

        private void FrmCatalogosLavanderia_Load(object sender, EventArgs e)
        {
            // Collects the titles of tabs whose read failed without any message, so they are
            // reported together in a single dialog.
            var noSeLeyeron = new List<string>();
            foreach (Hoja h in _hojas)
            {
                bool yaSeDijo;
                // With avisar false, Cargar shows nothing for a table missing its key column, but
                // an exception is still reported by ErroresUi and comes back with yaSeDijo true,
                // so that tab is left out of the summary.
                if (!h.Cargar(avisar: false, out yaSeDijo) && !yaSeDijo)
                {
                    noSeLeyeron.Add(h.Pagina.Text);
                }
            }

            // No dialog when every tab loaded or every failure was already reported.
            if (noSeLeyeron.Count > 0)
            {
                XtraMessageBox.Show(this,
                    "No se pudo consultar: " + string.Join(", ", noSeLeyeron) +
                    ". Revise la conexión con el servidor y vuelva a abrir esta pantalla.\n\n" +
                    "Una lista vacía no quiere decir que el catálogo no tenga renglones: mientras no se pueda " +
                    "leer, en esa pestaña no se puede agregar, guardar ni eliminar.",
                    TituloAvisos, OK, Warning);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The base handler runs first so that any cancel it sets stops the unsaved-changes
            // check.
            base.OnFormClosing(e);
            if (e.Cancel)
            {
                return;
            }

            // HayCambios commits any cell still in edit, so a value being typed at close time
            // counts as a change.
            var conCambios = _hojas.FindAll(h => h.HayCambios());
            if (conCambios.Count == 0)
            {
                return;
            }

            DialogResult resp = XtraMessageBox.Show(this,
                "Hay cambios sin guardar en: " + string.Join(", ", conCambios.ConvertAll(h => h.Pagina.Text)) +
                ".\n\n¿Guardarlos antes de salir?",
                TituloAvisos, YesNoCancel, Question);
            // Cancel keeps the form open with all edits intact; No falls through and lets the form
            // close, discarding them.
            if (resp == DialogResult.Cancel)
            {
                e.Cancel = true;
                return;
            }
            // Tabs are saved one by one, each in its own transaction, so tabs saved before a
            // failing one stay saved.
            if (resp == DialogResult.Yes)
            {
                foreach (Hoja h in conCambios)
                {
                    // With avisar false a successful save shows no "Catálogo guardado" box, but
                    // validation and error messages still appear.
                    if (!h.Guardar(avisar: false))
                    {
                        // Guardar ya dijo por qué; se mantiene la ventana y se manda a esa pestaña.
                        _tabs.SelectedTabPage = h.Pagina;
                        e.Cancel = true;
                        return;
                    }
                }
            }
        }

        // --------------------------------------------------------------------
        // Diseñador
        // --------------------------------------------------------------------

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the tab control and the five pages; the four catalog pages get identical layout
        /// from ArmarPestana, and the Load handler is attached at the end.
        /// </summary>
        private void InitializeComponent()
        {
            _tabs = new XtraTabControl();
            _tabEstatus = new XtraTabPage();
            _gridEstatus = new GridControl();
            _viewEstatus = new GridView();
            _lblAyudaEstatus = new LabelControl();
            _flpEstatus = new FlowLayoutPanel();
            _btnNuevoEstatus = new SimpleButton();
            _btnGuardarEstatus = new SimpleButton();
            _btnEliminarEstatus = new SimpleButton();
            _tabPrendas = new XtraTabPage();
            _gridPrendas = new GridControl();
            _viewPrendas = new GridView();
            _lblAyudaPrendas = new LabelControl();
            _flpPrendas = new FlowLayoutPanel();
            _btnNuevoPrenda = new SimpleButton();
            _btnGuardarPrenda = new SimpleButton();
            _btnEliminarPrenda = new SimpleButton();
            _tabDefectos = new XtraTabPage();
            _gridDefectos = new GridControl();
            _viewDefectos = new GridView();
            _lblAyudaDefectos = new LabelControl();
            _flpDefectos = new FlowLayoutPanel();
            _btnNuevoDefecto = new SimpleButton();
            _btnGuardarDefecto = new SimpleButton();
            _btnEliminarDefecto = new SimpleButton();
            _tabUbicaciones = new XtraTabPage();
            _gridUbicaciones = new GridControl();
            _viewUbicaciones = new GridView();
            _lblAyudaUbicaciones = new LabelControl();
            _flpUbicaciones = new FlowLayoutPanel();
            _btnNuevoUbicacion = new SimpleButton();
            _btnGuardarUbicacion = new SimpleButton();
            _btnEliminarUbicacion = new SimpleButton();
            _tabConfiguracion = new XtraTabPage();
            _lblConfiguracion = new LabelControl();

            ((ISupportInitialize)_tabs).BeginInit();
            _tabs.SuspendLayout();
            _tabConfiguracion.SuspendLayout();
            SuspendLayout();

            _tabs.Dock = DockStyle.Fill;
            _tabs.Name = "_tabs";
            _tabs.TabIndex = 0;
            _tabs.TabPages.AddRange(new[] { _tabEstatus, _tabPrendas, _tabDefectos, _tabUbicaciones, _tabConfiguracion });
            _tabs.SelectedTabPage = _tabEstatus;

            ArmarPestana(_tabEstatus, "Estatus", "Estatus del flujo", _gridEstatus, _viewEstatus, _lblAyudaEstatus,
                "Marque «Inicial» en el estatus con el que nace una orden, «Listo» en el que significa que la ropa ya se " +
                "puede entregar y «Entregado» en el final que cobra. El sistema lee esas casillas, no el nombre: así usted " +
                "puede renombrarlos y agregar los suyos sin que nada deje de funcionar.",
                _flpEstatus, "Estatus", _btnNuevoEstatus, _btnGuardarEstatus, _btnEliminarEstatus);

            ArmarPestana(_tabPrendas, "Prendas", "Tipos de prenda", _gridPrendas, _viewPrendas, _lblAyudaPrendas,
                "Saco, pantalón, vestido, edredón, cortina. Se usan al identificar cada pieza.",
                _flpPrendas, "Prenda", _btnNuevoPrenda, _btnGuardarPrenda, _btnEliminarPrenda);

            ArmarPestana(_tabDefectos, "Defectos", "Defectos", _gridDefectos, _viewDefectos, _lblAyudaDefectos,
                "Lo que la prenda YA TRAÍA al recibirla: mancha, descosido, sin botón, decolorado. Es la mitad de los " +
                "reclamos —«así me lo entregaron»— y sin el renglón capturado delante del cliente no hay con qué sostener nada.",
                _flpDefectos, "Defecto", _btnNuevoDefecto, _btnGuardarDefecto, _btnEliminarDefecto);

            ArmarPestana(_tabUbicaciones, "Ubicaciones", "Ubicaciones", _gridUbicaciones, _viewUbicaciones, _lblAyudaUbicaciones,
                "Dónde queda físicamente la ropa: «Rack 3», «Gancho 12», «Casillero B». Es la pregunta que más se hace en el mostrador.",
                _flpUbicaciones, "Ubicacion", _btnNuevoUbicacion, _btnGuardarUbicacion, _btnEliminarUbicacion);

            _tabConfiguracion.Controls.Add(_lblConfiguracion);
            _tabConfiguracion.Name = "_tabConfiguracion";
            _tabConfiguracion.Text = "Configuración";

            _lblConfiguracion.Appearance.Options.UseTextOptions = true;
            _lblConfiguracion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblConfiguracion.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblConfiguracion.Dock = DockStyle.Top;
            _lblConfiguracion.Name = "_lblConfiguracion";
            _lblConfiguracion.Padding = new Padding(16);
            _lblConfiguracion.TabIndex = 0;
            _lblConfiguracion.Text =
                "La configuración de Lavandería se movió a Configuración del sistema → sección «Punto de venta» → pestaña «Lavandería».\n\n" +
                "Ahí están la forma con la que se aplican los anticipos, el mensaje de «su pedido está listo» y el descuento de insumos, " +
                "junto con lo que imprimen el recibo de recepción y el ticket de venta, el texto de contrato, la fecha prometida por " +
                "servicio y el plazo de ropa abandonada. Se guarda con el permiso de Configuración del sistema y con su «Aplicar a» " +
                "(esta caja, esta tienda o todas las cajas).";

            ClientSize = new Size(940, 560);
            Controls.Add(_tabs);
            Name = "FrmCatalogosLavanderia";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Catálogos";
            Load += FrmCatalogosLavanderia_Load;

            ((ISupportInitialize)_tabs).EndInit();
            _tabs.ResumeLayout(false);
            _tabConfiguracion.ResumeLayout(false);
            _tabConfiguracion.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Arma una pestaña de catálogo: el grid al centro, la ayuda abajo y los botones arriba.
        /// </summary>
        private static void ArmarPestana(
            XtraTabPage pagina, string sufijo, string titulo,
            GridControl grid, GridView view,
            LabelControl ayuda, string textoAyuda,
            FlowLayoutPanel botones, string sufijoBotones,
            SimpleButton btnNuevo, SimpleButton btnGuardar, SimpleButton btnEliminar)
        {
            // Init and layout are suspended here and resumed at the end of the method, so the
            // grid, view and panel are configured as a batch.
            pagina.SuspendLayout();
            ((ISupportInitialize)grid).BeginInit();
            ((ISupportInitialize)view).BeginInit();
            botones.SuspendLayout();

            // Add order sets docking: controls added earlier are laid out last, so the buttons
            // (Top) and help text (Bottom) take their space first and the Fill grid gets what is
            // left.
            pagina.Controls.Add(grid);
            pagina.Controls.Add(ayuda);
            pagina.Controls.Add(botones);
            // Control names are built from the suffixes, e.g. "Estatus" gives "_tabEstatus",
            // "_gridEstatus", "_viewEstatus"; button names use sufijoBotones, so locations get
            // "_btnNuevoUbicacion".
            pagina.Name = "_tab" + sufijo;
            pagina.Text = titulo;

            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "_grid" + sufijo;
            grid.TabIndex = 1;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });

            view.GridControl = grid;
            view.Name = "_view" + sufijo;
            // Auto width is off so the per-column widths set by Hoja.Cargar stay as given instead
            // of being stretched to fill the grid.
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsView.ShowGroupPanel = false;

            ayuda.Appearance.Options.UseTextOptions = true;
            ayuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            ayuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
            // Vertical autosize with word wrap lets the help label grow in height to fit long text
            // while docked along the bottom.
            ayuda.Dock = DockStyle.Bottom;
            ayuda.Name = "_lblAyuda" + sufijo;
            ayuda.Padding = new Padding(10, 4, 10, 6);
            ayuda.TabIndex = 2;
            ayuda.Text = textoAyuda;

            // GrowAndShrink makes the top strip only as tall as one row of buttons.
            botones.AutoSize = true;
            botones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            botones.Controls.Add(btnNuevo);
            botones.Controls.Add(btnGuardar);
            botones.Controls.Add(btnEliminar);
            botones.Dock = DockStyle.Top;
            botones.Name = "_flp" + sufijo;
            botones.Padding = new Padding(6, 6, 6, 2);
            botones.TabIndex = 0;

            btnNuevo.Name = "_btnNuevo" + sufijoBotones;
            btnNuevo.Size = new Size(90, 27);
            btnNuevo.TabIndex = 0;
            btnNuevo.Text = "Nuevo";

            btnGuardar.Name = "_btnGuardar" + sufijoBotones;
            btnGuardar.Size = new Size(132, 27);
            btnGuardar.TabIndex = 1;
            btnGuardar.Text = "Guardar cambios";

            // The wider left margin sets Eliminar apart from Nuevo and Guardar.
            btnEliminar.Margin = new Padding(18, 3, 3, 3);
            btnEliminar.Name = "_btnEliminar" + sufijoBotones;
            btnEliminar.Size = new Size(92, 27);
            btnEliminar.TabIndex = 2;
            btnEliminar.Text = "Eliminar";

            ((ISupportInitialize)grid).EndInit();
            ((ISupportInitialize)view).EndInit();
            // Resumed in the reverse order of the suspends above.
            botones.ResumeLayout(false);
            botones.PerformLayout();
            pagina.ResumeLayout(false);
            pagina.PerformLayout();
        }

        /// <summary>
        /// Una de las pestañas: un grid sobre una tabla de catálogo con «Nuevo / Guardar cambios /
        /// Eliminar». Las cuatro se arman igual, así que el manejo vive en una sola parte: lo que cambia
        /// entre ellas es el grid que la muestra y la tabla que se reescribe.
        /// </summary>
        private sealed class Hoja
        {
            private readonly Form _dueno;
            private readonly GridControl _grid;
            private readonly GridView _view;
            private readonly SimpleButton _btnNuevo;
            private readonly SimpleButton _btnGuardar;
            private readonly SimpleButton _btnEliminar;
            private readonly string _tabla;
            private readonly string _pk;
            private readonly string _sqlUsos;
            /// <summary>
            /// Columns that are displayed and also written by Guardar; the key column is never
            /// among them, so it is never inserted or updated.
            /// </summary>
            private readonly (string Campo, string Encabezado, int Ancho)[] _columnas;
            /// <summary>
            /// Loader called by every Cargar; its result is kept only if it contains the key
            /// column.
            /// </summary>
            private readonly Func<DataTable> _cargar;
            /// <summary>
            /// Fills a freshly created row in Agregar; any exception it throws is ignored.
            /// </summary>
            private readonly Action<DataRow> _defaults;

            public DevExpress.XtraTab.XtraTabPage Pagina { get; }
            /// <summary>
            /// Starts as an empty table, and each failed read resets it to one, so Agregar and
            /// HayCambios always have a non-null table to use.
            /// </summary>
            private DataTable _dt = new DataTable();

            /// <summary>
            /// En falso: la última lectura no trajo la tabla real (sin la columna del id), así que en esta
            /// hoja no se deja agregar, guardar ni eliminar.
            /// </summary>
            private bool _leido;

            public Hoja(
                Form dueno,
                DevExpress.XtraTab.XtraTabPage pagina,
                GridControl grid,
                GridView view,
                SimpleButton btnNuevo,
                SimpleButton btnGuardar,
                SimpleButton btnEliminar,
                string tabla,
                string pk,
                string sqlUsos,
                (string Campo, string Encabezado, int Ancho)[] columnas,
                Func<DataTable> cargar,
                Action<DataRow> defaults)
            {
                _dueno = dueno;
                Pagina = pagina;
                _grid = grid;
                _view = view;
                _btnNuevo = btnNuevo;
                _btnGuardar = btnGuardar;
                _btnEliminar = btnEliminar;
                _tabla = tabla;
                _pk = pk;
                _sqlUsos = sqlUsos;
                _columnas = columnas;
                _cargar = cargar;
                _defaults = defaults;

                // The handlers stay attached for the life of the form; whether they do anything
                // depends on _leido, which also controls the buttons' Enabled state.
                _btnNuevo.Click += (_, _) => Agregar();
                _btnGuardar.Click += (_, _) => Guardar();
                _btnEliminar.Click += (_, _) => Eliminar();
                // Runs while _leido is still false, so all three buttons start disabled until the
                // first successful read.
                HabilitarAcciones();
            }

            /// <summary>
            /// The three buttons are enabled or disabled together, only according to whether the
            /// last read succeeded.
            /// </summary>
            private void HabilitarAcciones()
            {
                _btnNuevo.Enabled = _leido;
                _btnGuardar.Enabled = _leido;
                _btnEliminar.Enabled = _leido;
            }

            public bool Cargar()
            {
                // Used after a save, delete or deactivation, where a failed re-read must show its
                // own warning.
                return Cargar(true, out _);
            }

            /// <param name="avisar">En falso no abre su propio cuadro: lo lee la entrada con el resumen de todas.</param>
            /// <param name="yaSeDijo">Sale en verdadero si ya se mostró un aviso en este intento.</param>
            public bool Cargar(bool avisar, out bool yaSeDijo)
            {
                yaSeDijo = false;
                try
                {
                    DataTable dt = _cargar();
                    // The key column is the only test of a real read: an empty table that has the
                    // column counts as read, while a table without it does not.
                    _leido = dt.Columns.Contains(_pk);
                    if (!_leido)
                    {
                        // Sin la columna del id no es la tabla real: no se conserva.
                        _dt = new DataTable();
                        // Unbinding the grid keeps earlier rows from staying visible while the
                        // actions are disabled.
                        _grid.DataSource = null;
                        if (avisar)
                        {
                            XtraMessageBox.Show(_dueno,
                                "No se pudo consultar «" + Pagina.Text + "». Revise la conexión con el servidor " +
                                "y vuelva a abrir esta pantalla.",
                                TituloAvisos, OK, Warning);
                            // yaSeDijo is set only when a message was actually shown, which is why
                            // Load's summary depends on it.
                            yaSeDijo = true;
                        }
                        return false;
                    }

                    // The loaded table replaces _dt, so any unsaved edits from the previous table
                    // are discarded.
                    _dt = dt;
                    _grid.DataSource = _dt;
                    // El id no se muestra: no hay nada que el cliente deba hacer con él y estorba en la captura.
                    foreach ((string campo, string encabezado, int ancho) in _columnas)
                    {
                        // Only columns present in the loaded table are formatted; columns absent
                        // from it are skipped without error.
                        GridColumn c = _view.Columns[campo];
                        if (c != null)
                        {
                            c.Caption = encabezado;
                            c.Width = ancho;
                            c.Visible = true;
                        }
                    }
                    // The key column is hidden here, after the loop, since it is never listed in
                    // _columnas.
                    GridColumn colPk = _view.Columns[_pk];
                    if (colPk != null)
                    {
                        colPk.Visible = false;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // Any exception from the loader leaves the tab in the same state as a read
                    // without the key column: empty, unbound and locked.
                    _leido = false;
                    _dt = new DataTable();
                    _grid.DataSource = null;
                    ErroresUi.Mostrar(_dueno, "FrmCatalogosLavanderia.Cargar",
                        "No se pudo cargar el catálogo «" + Pagina.Text + "».", ex);
                    // Errors are always reported here whatever avisar is, so the caller must not
                    // report them again.
                    yaSeDijo = true;
                    return false;
                }
                finally
                {
                    // Runs on every outcome, including the early return and the exception, so the
                    // buttons always match _leido.
                    HabilitarAcciones();
                }
            }

            private void Agregar()
            {
                // Sin la tabla real no hay a qué ponerle filas: no se deja agregar nada sobre un catálogo que no se pudo leer.
                if (!_leido || _dt.Columns.Count == 0)
                {
                    return;
                }
                // NewRow produces a row with the table's schema but not attached to it; it joins
                // the grid only at Rows.Add.
                DataRow r = _dt.NewRow();
                // If the defaults fail, the row is still added with whatever values were set
                // before the failure.
                try { _defaults(r); } catch { }
                _dt.Rows.Add(r);
                // Focuses the last visible row, then puts the cursor in Nombre and opens its
                // editor so typing starts right away.
                _view.FocusedRowHandle = _view.RowCount - 1;
                GridColumn c = _view.Columns["Nombre"];
                if (c != null)
                {
                    _view.FocusedColumn = c;
                }
                _view.ShowEditor();
            }

            public bool HayCambios()
            {
                // Commits a pending cell edit to the DataRow first; otherwise a value still in the
                // editor would not show up in GetChanges.
                try { _view.CloseEditor(); _view.UpdateCurrentRow(); } catch { }
                // Any added, modified or deleted row counts; an added row with an empty name is
                // still a change here even though Guardar skips it.
                return _dt.GetChanges() != null;
            }

            /// <summary>
            /// En todo o nada: las filas se escriben dentro de una sola transacción y, si una falla,
            /// no queda ninguna a medias.
            /// </summary>
            public bool Guardar(bool avisar = true)
            {
                // Does nothing when the tab is unread or the permission check returns false; in
                // either case the caller sees a failed save.
                if (!_leido || !IxriZo.Security.RoleGuard.RequirePermission(Pagina.FindForm(), "FUNC_LAV_CATALOGOS")) return false;
                _view.CloseEditor();
                _view.UpdateCurrentRow();

                // Validation runs before any connection is opened, so a rejected status catalog
                // touches nothing in the database.
                string mal = Validar();
                if (mal != null)
                {
                    XtraMessageBox.Show(_dueno, mal, "Revise el catálogo", OK, Warning);
                    return false;
                }

                try
                {
                    // Connection and transaction are disposed on leaving the block; a transaction
                    // disposed without Commit is rolled back.
                    using (SqlConnection cn = SqlConnectionFactory.OpenNew("Guardar"))
                    using (SqlTransaction tx = cn.BeginTransaction())
                    {
                        try
                        {
                            // Every row is written, not just changed ones, so an unchanged row is
                            // rewritten with the same values.
                            foreach (DataRow r in _dt.Rows)
                            {
                                if (r.RowState == DataRowState.Deleted)
                                {
                                    continue;
                                }
                                // Txt trims, so a name made only of spaces is treated as empty.
                                string nombre = Txt(r["Nombre"]);
                                if (nombre.Length == 0)
                                {
                                    continue;       // una fila que la cajera dejó a medio escribir no se guarda como un renglón vacío
                                }

                                // A row without a key has never been saved, so it is inserted;
                                // otherwise it is updated by its key.
                                bool nueva = r[_pk] == DBNull.Value;
                                var campos = new List<string>();
                                foreach ((string campo, _, _) in _columnas)
                                {
                                    campos.Add(campo);
                                }

                                // For garment types this produces "INSERT INTO dbo.LavTiposPrenda
                                // (Nombre, Activo) VALUES (@Nombre, @Activo)" or "UPDATE
                                // dbo.LavTiposPrenda SET Nombre = @Nombre, Activo = @Activo WHERE
                                // IdTipoPrenda = @__pk".
                                string sql = nueva
                                    ? $"INSERT INTO {_tabla} ({string.Join(", ", campos)}) " +
                                      $"VALUES ({string.Join(", ", campos.ConvertAll(c => "@" + c))})"
                                    : $"UPDATE {_tabla} SET {string.Join(", ", campos.ConvertAll(c => c + " = @" + c))} " +
                                      $"WHERE {_pk} = @__pk";

                                using (var cmd = new SqlCommand(sql, cn, tx))
                                {
                                    foreach ((string campo, _, _) in _columnas)
                                    {
                                        // A listed field missing from the loaded table is sent as
                                        // NULL rather than failing the lookup.
                                        object valor = r.Table.Columns.Contains(campo) ? r[campo] : DBNull.Value;
                                        if (campo == "Nombre")
                                        {
                                            // The trimmed name is stored cut to 80 characters,
                                            // e.g. a 95-character name keeps its first 80.
                                            valor = Recortar(nombre, 80);
                                        }
                                        cmd.Parameters.AddWithValue("@" + campo, valor ?? DBNull.Value);
                                    }
                                    if (!nueva)
                                    {
                                        // @__pk is named so it cannot collide with any @Campo
                                        // parameter built from the column list.
                                        cmd.Parameters.AddWithValue("@__pk", Convert.ToInt32(r[_pk]));
                                    }
                                    cmd.ExecuteNonQuery();
                                }
                            }
                            // Reached only when every row's statement succeeded; one failure sends
                            // every row back through the rollback below.
                            tx.Commit();
                        }
                        catch
                        {
                            // A failing rollback is ignored so the original exception is rethrown
                            // to the outer catch, which reports it.
                            try { tx.Rollback(); } catch { }
                            throw;
                        }
                    }

                    if (avisar)
                    {
                        XtraMessageBox.Show(_dueno, "Catálogo guardado.", "Listo", OK, Information);
                    }
                    // Re-reads the table so the grid shows what the server now holds; this
                    // replaces _dt, so its pending changes disappear.
                    Cargar();
                    return true;
                }
                catch (Exception ex)
                {
                    ErroresUi.Mostrar(_dueno, "FrmCatalogosLavanderia.Guardar",
                        "No se pudo guardar el catálogo «" + Pagina.Text + "».", ex, "tabla=" + _tabla);
                    return false;
                }
            }

            /// <summary>
            /// De los estatus lo que el flujo no puede saltarse: siempre tiene que haber uno inicial y uno
            /// que entregue, porque de ahí toman las órdenes su punto de partida y su cierre.
            /// </summary>
            /// <param name="sin">Fila que se va a eliminar o desactivar: se valida el catálogo como quedaría sin ella.</param>
            private string Validar(DataRow sin = null)
            {
                // Only the statuses table has EsEntregado, so the other three catalogs always
                // pass.
                if (!_dt.Columns.Contains("EsEntregado"))
                {
                    return null;
                }

                // Only rows that are named, not deleted, active and not the excluded row count;
                // for example two active rows marked Inicial give inicial = 2 and the "Solo un
                // estatus" message.
                int inicial = 0, entregado = 0, activos = 0;
                foreach (DataRow r in _dt.Rows)
                {
                    // Unnamed rows are skipped because Guardar skips them too, so the check
                    // matches what would actually be saved.
                    if (r == sin || r.RowState == DataRowState.Deleted || Txt(r["Nombre"]).Length == 0)
                    {
                        continue;
                    }
                    if (!Bit(r["Activo"]))
                    {
                        continue;
                    }
                    activos++;
                    if (Bit(r["EsInicial"]))
                    {
                        inicial++;
                    }
                    if (Bit(r["EsEntregado"]))
                    {
                        entregado++;
                    }
                }

                // Checks stop at the first failing rule, so only one message is returned; Listo
                // and Cancelado are not checked.
                if (activos == 0)
                {
                    return "Debe quedar al menos un estatus activo.";
                }
                if (inicial == 0)
                {
                    return "Marque «Inicial» en el estatus con el que nace una orden.";
                }
                if (inicial > 1)
                {
                    return "Solo un estatus puede ser el «Inicial».";
                }
                if (entregado == 0)
                {
                    return "Marque «Entregado» en el estatus final que cobra la orden.";
                }
                if (entregado > 1)
                {
                    return "Solo un estatus puede ser el «Entregado».";
                }
                return null;
            }

            private void Eliminar()
            {
                if (!_leido || !IxriZo.Security.RoleGuard.RequirePermission(Pagina.FindForm(), "FUNC_LAV_CATALOGOS")) return;
                // A negative handle means no data row is focused (none, or a group or new-item
                // row), so there is nothing to delete.
                int fila = _view.FocusedRowHandle;
                if (fila < 0)
                {
                    return;
                }
                DataRow r = _view.GetDataRow(fila);
                if (r == null)
                {
                    return;
                }
                // The name is read before any save or reload, so messages keep showing the name
                // the user selected.
                string nombre = Txt(r["Nombre"]);

                // Nunca llegó a grabarse: se quita de la tabla y no hay nada más que reconciliar.
                if (r[_pk] == DBNull.Value)
                {
                    // For a row added in this session, Delete removes it from the table directly,
                    // with no database access and no confirmation.
                    r.Delete();
                    return;
                }

                // The id is captured now because saving below reloads _dt, after which r belongs
                // to the replaced table.
                int id = Convert.ToInt32(r[_pk]);

                // Deleting and deactivating both take the row out of the flow, so the statuses must
                // still pass the same rules Guardar applies.
                string mal = Validar(r);
                if (mal != null)
                {
                    XtraMessageBox.Show(_dueno, mal, "Revise el catálogo", OK, Warning);
                    return;
                }

                // Con cambios pendientes en la hoja se pregunta antes de tocar la BD.
                if (_dt.GetChanges() != null)
                {
                    // Answering No continues without saving; the reload after the delete or
                    // deactivation then replaces _dt and those edits are lost.
                    DialogResult semb = XtraMessageBox.Show(_dueno,
                        "Hay cambios sin guardar en esta hoja.\n\n¿Guardarlos antes de eliminar «" + nombre + "»?",
                        "Cambios sin guardar", YesNoCancel, Question);
                    if (semb == DialogResult.Cancel)
                    {
                        return;
                    }
                    // If the save fails, Guardar has already shown why, so the delete stops here.
                    if (semb == DialogResult.Yes && !Guardar(avisar: false))
                    {
                        return;
                    }
                }

                try
                {
                    // Una orden guarda la fila por id: si el catálogo se pudiera borrar, quedaría apuntando a nada.
                    // Si ya se usó, se desactiva y punto.
                    int usos = ContarUsos(id);
                    if (usos > 0)
                    {
                        string msg = $"«{nombre}» lo usan {usos} orden(es), así que no se puede borrar.\n\n" +
                                     "¿Desactivarlo? Deja de ofrecerse al capturar y el histórico se conserva.";
                        if (XtraMessageBox.Show(_dueno, msg, "No se puede borrar", YesNo, Warning) != DialogResult.Yes)
                        {
                            return;
                        }
                        // Deactivating writes only Activo = 0 and leaves the other columns as they
                        // are in the database.
                        Ejecutar($"UPDATE {_tabla} SET Activo = 0 WHERE {_pk} = @id", id);
                        Cargar();
                        return;
                    }

                    if (XtraMessageBox.Show(_dueno, "¿Borrar «" + nombre + "»?\n\nNunca se ha usado, así que no deja huecos.",
                            "Confirmar", YesNo, Question) != DialogResult.Yes)
                    {
                        return;
                    }

                    // Runs without a transaction; success is followed by a reload so the grid
                    // drops the row.
                    Ejecutar($"DELETE FROM {_tabla} WHERE {_pk} = @id", id);
                    Cargar();
                }
                catch (Exception ex)
                {
                    ErroresUi.Mostrar(_dueno, "FrmCatalogosLavanderia.Eliminar",
                        "No se pudo eliminar ni desactivar «" + nombre + "».", ex, $"tabla={_tabla}, {_pk}={id}");
                }
            }

            private int ContarUsos(int id)
            {
                // With no usage query, every row is treated as unused and the delete path is
                // taken.
                if (string.IsNullOrWhiteSpace(_sqlUsos))
                {
                    return 0;
                }
                using (SqlConnection cn = SqlConnectionFactory.OpenNew("ContarUsos"))
                using (var cmd = new SqlCommand(_sqlUsos, cn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    // The query must return one scalar; a NULL result converts to 0.
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }

            private static void Ejecutar(string sql, int id)
            {
                // Each call opens its own connection, separate from any save transaction, and runs
                // one statement with @id as its only parameter.
                using (SqlConnection cn = SqlConnectionFactory.OpenNew("Ejecutar"))
                using (var cmd = new SqlCommand(sql, cn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }

            // ----------------------------------------------------------------
            // Valores
            // ----------------------------------------------------------------

            private static string Txt(object o) =>
                o == null || o == DBNull.Value ? string.Empty : (o.ToString() ?? string.Empty).Trim();

            /// <summary>
            /// Null and DBNull read as false; other values go through Convert.ToBoolean, so a bit
            /// column or a bool works.
            /// </summary>
            private static bool Bit(object o) => o != null && o != DBNull.Value && Convert.ToBoolean(o);

            /// <summary>
            /// Truncates only; a string already at or under the limit is returned as is.
            /// </summary>
            private static string Recortar(string s, int max) => s.Length <= max ? s : s.Substring(0, max);
        }
    }
}
