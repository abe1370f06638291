/*
 * Shows a two-tab editing dialog for Emida products and Emida configuration, each tab holding a
 * grid bound to a DataTable from the repository. On Load, CargarDatos fetches both tables, binds
 * them, adjusts the grid columns and recomputes the commission notice above the product grid.
 * Adds, edits and deletes stay in the two DataTable fields until a Guardar button passes the table
 * to the repository and everything is reloaded. "Actualizar desde Emida" builds a service from the
 * current configuration, fetches products remotely, then reloads from the repository.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using IxriZo.Helpers;
using IxriZo.Recargas;
using IxriZo.Recargas.Models;
using System;
using System.Data;
using System.Windows.Forms;

namespace IxriZo.Recargas
{
    /// <summary>
    /// CRUD UI for ProductoEmida and ConfiguracionEmida tables.
    /// </summary>
    public class FrmEmidaCrud : XtraForm
    {
        /// <summary>
        /// Single repository used for every read and save in this form.
        /// </summary>
        private readonly RecargaRepository _repository;
        private System.ComponentModel.IContainer components;

        // Tabs
        private XtraTabControl tabControl;
        private XtraTabPage tabProductos;
        private XtraTabPage tabConfiguracion;

        // ProductoEmida controls
        private PanelControl panelProductos;
        private SimpleButton btnNuevoProducto;
        private SimpleButton btnEliminarProducto;
        private SimpleButton btnGuardarProductos;
        private SimpleButton btnRefrescarProductos;
        private SimpleButton btnActualizarDesdeEmida;
        private GridControl gcProductos;
        private GridView gvProductos;
        private DevExpress.XtraEditors.LabelControl lblAvisoComision;

        // ConfiguracionEmida controls
        private PanelControl panelConfig;
        private SimpleButton btnNuevaConfig;
        private SimpleButton btnEliminarConfig;
        private SimpleButton btnGuardarConfig;
        private SimpleButton btnRefrescarConfig;
        private GridControl gcConfiguracion;
        private GridView gvConfiguracion;

        /// <summary>
        /// Bound to gcProductos and replaced on every reload; pending grid changes live here until
        /// saved, and MostrarAvisoComision reads its rows.
        /// </summary>
        private DataTable _dtProductos = new DataTable();
        private DataTable _dtConfiguracion = new DataTable();

        public FrmEmidaCrud()
        {
            InitializeComponent();
            _repository = new RecargaRepository(null, null);
        }

        private void FrmEmidaCrud_Load(object sender, EventArgs e)
        {
            CargarDatos();
        }

        /// <summary>
        /// Order matters: the tables must be bound before ConfigurarGrids, which looks up the grid
        /// columns by field name, and _dtProductos must be reassigned before MostrarAvisoComision
        /// reads it. Called at load, after each save and after the Emida update.
        /// </summary>
        private void CargarDatos()
        {
            _dtProductos = _repository.ObtenerProductosEmida();
            _dtConfiguracion = _repository.ObtenerConfiguracionEmida();

            gcProductos.DataSource = _dtProductos;
            gcConfiguracion.DataSource = _dtConfiguracion;

            ConfigurarGrids();
            MostrarAvisoComision();
        }

        /// <summary>
        /// Muestra el aviso de comisión del catálogo; sin texto, el aviso
        /// queda oculto.
        /// </summary>
        private void MostrarAvisoComision()
        {
            // If the options cannot be read, the label is hidden and the method returns before any
            // row is examined.
            EmidaOptions opciones;
            try
            {
                opciones = RecargaService.BuildDefaultOptionsFromConfig();
            }
            catch (Exception ex)
            {
                // Sin leer la comisión el aviso sería ambiguo; se oculta.
                Helpers.AppLogger.Warn($"[Recargas] No se pudo leer la comisión de Emida para el aviso del catálogo: {ex.Message}");
                lblAvisoComision.Visible = false;
                return;
            }

            // Deleted rows are filtered out because reading the values of a DataRow in Deleted
            // state throws. Each remaining row becomes a tuple of its description, the commission
            // computed from its classification, and the provider's commission if present.
            var texto = Core.Recargas.CatalogoEmida.AvisoComisionCatalogo(
                _dtProductos.AsEnumerable()
                    .Where(r => r.RowState != DataRowState.Deleted)
                    .Select(r =>
                    {
                        // Columnas de texto leídas de forma defensiva: pueden
                        // no existir o ser NULL.
                        string Txt(string c)
                            => _dtProductos.Columns.Contains(c) ? r[c]?.ToString()?.Trim() ?? string.Empty : string.Empty;
                        // The carrier text falls back to Descripcion when CarrierName is empty or
                        // missing: a row with CarrierName "" and Descripcion "X" is classified
                        // with "X". Classification then picks one of the three commission values
                        // from the options.
                        var comisionCalc = IxriZo.Core.Recargas.CobroRecarga.Comision(
                            IxriZo.Core.Recargas.CobroRecarga.Clasificar(Txt("Grupo"), Txt("FlowType"), Txt("CarrierName").Length > 0 ? Txt("CarrierName") : Txt("Descripcion")),
                            opciones.ComisionRecarga, opciones.ComisionServicio, opciones.ComisionOtro);
                        // ComisionProveedor is null when the column is absent or the cell is
                        // DBNull; otherwise it is converted with the invariant culture.
                        return (TextoClasificacion: Txt("Descripcion"),
                            ComisionCalculada: comisionCalc,
                            ComisionProveedor: _dtProductos.Columns.Contains("ComisionProveedor") && r["ComisionProveedor"] != DBNull.Value
                                ? Convert.ToDecimal(r["ComisionProveedor"], System.Globalization.CultureInfo.InvariantCulture) : (decimal?)null);
                    }));

            // Usa el tono suave semántico de alerta; texto vacío oculta el label.
            var (fondo, frente) = ColorSemantico.Suave(ColorSemantico.Alerta);
            lblAvisoComision.Appearance.BackColor = fondo;
            lblAvisoComision.Appearance.ForeColor = frente;
            lblAvisoComision.Appearance.Options.UseBackColor = true;
            lblAvisoComision.Appearance.Options.UseForeColor = true;
            lblAvisoComision.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblAvisoComision.Text = texto;
            // An empty result hides the label, so the notice takes no space above the grid.
            lblAvisoComision.Visible = texto.Length > 0;
        }

        private void ConfigurarGrids()
        {
            gvProductos.BestFitColumns();
            gvConfiguracion.BestFitColumns();

            // Columna de ID (IdEmidaProducto) y Fecha de Actualización: solo lectura
            if (gvProductos.Columns["IdEmidaProducto"] != null) gvProductos.Columns["IdEmidaProducto"].OptionsColumn.AllowEdit = false;
            if (gvProductos.Columns["FechaActualizacion"] != null) gvProductos.Columns["FechaActualizacion"].OptionsColumn.AllowEdit = false;

            // Columnas de catálogo (tipo, comisión, monto, tipo de pago) no
            // se editan: llevan su leyenda y quedan en solo lectura.
            foreach (var (nombre, caption) in new[] {
                ("CarrierName", "Carrier"), ("CarrierId", "Clave del carrier"),
                ("FlowType", "Tipo (A venta / B pago)"), ("CategoriaProveedor", "Categoría"),
                ("Subcategoria", "Subcategoría"), ("ComisionProveedor", "Comisión del proveedor"),
                ("Moneda", "Moneda"), ("MontoMinimo", "Monto mínimo"), ("MontoMaximo", "Monto máximo"),
                ("TipoPago", "Tipo de pago"), ("EnCatalogoAsignado", "En el catálogo asignado")})
            {
                // A column missing from the loaded table is skipped, so a table with fewer columns
                // still configures without error.
                var col = gvProductos.Columns[nombre];
                if (col == null) continue;
                col.Caption = caption;
                col.OptionsColumn.AllowEdit = false;
                col.OptionsColumn.ReadOnly = true;
            }

            var colComision = gvProductos.Columns["ComisionProveedor"];
            if (colComision != null)
            {
                colComision.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                // "c2" shows the value as currency with two decimals in the current culture.
                colComision.DisplayFormat.FormatString = "c2";
            }

            // Combo de override manual del grupo
            var colGrupo = gvProductos.Columns["Grupo"];
            if (colGrupo != null)
            {
                // The list offers an empty entry plus three groups; with the text editor disabled
                // the user can only pick one of them, and the empty entry clears the override.
                var cmb = new RepositoryItemComboBox();
                cmb.Items.AddRange(new object[] { string.Empty, "Recarga", "Servicio", "Otro" });
                cmb.TextEditStyle = TextEditStyles.DisableTextEditor;
                gcProductos.RepositoryItems.Add(cmb);
                colGrupo.ColumnEdit = cmb;
                colGrupo.Caption = "Grupo (override)";
                colGrupo.Width = 130;
            }

            // Columna de ID (IdEmidaConfiguracion) y Fecha de Actualización: solo lectura
            if (gvConfiguracion.Columns["IdEmidaConfiguracion"] != null) gvConfiguracion.Columns["IdEmidaConfiguracion"].OptionsColumn.AllowEdit = false;
            if (gvConfiguracion.Columns["UltimaActualizacion"] != null) gvConfiguracion.Columns["UltimaActualizacion"].OptionsColumn.AllowEdit = false;
        }

        private void btnNuevoProducto_Click(object sender, EventArgs e)
        {
            // The new row reaches _dtProductos when the grid commits it; nothing is stored until
            // Guardar.
            gvProductos.AddNewRow();
        }

        private void btnEliminarProducto_Click(object sender, EventArgs e)
        {
            // Deletions only change the DataTable; they are persisted by Guardar and vanish if
            // Refrescar reloads first.
            gvProductos.DeleteSelectedRows();
        }

        private void btnGuardarProductos_Click(object sender, EventArgs e)
        {
            try
            {
                // Closing the editor and committing the current row push the cell being edited
                // into _dtProductos; without this the last edit would be missing from the saved
                // table.
                gvProductos.CloseEditor();
                gvProductos.UpdateCurrentRow();

                _repository.ReemplazarProductosEmida(_dtProductos);

                // Reloading rebinds fresh tables, reapplies column settings and recomputes the
                // commission notice.
                CargarDatos();
                XtraMessageBox.Show(this, "Productos Emida guardados correctamente.", "Emida", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, $"Error al guardar productos: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnRefrescarProductos_Click(object sender, EventArgs e)
        {
            // Loads a fresh table and rebinds it, so unsaved product edits are dropped from the
            // grid; column setup and the notice are not rerun here.
            _dtProductos = _repository.ObtenerProductosEmida();
            gcProductos.DataSource = _dtProductos;
        }

        /// <summary>
        /// Obtiene los productos desde Emida con la configuración vigente y
        /// vuelve a cargar los datos.
        /// </summary>
        private async void btnActualizarDesdeEmida_Click(object sender, EventArgs e)
        {
            try
            {
                // The button stays disabled during the await so a second click cannot start
                // another request; the finally block restores it and the cursor even on error.
                Cursor = Cursors.WaitCursor;
                btnActualizarDesdeEmida.Enabled = false;

                var opciones = RecargaService.BuildDefaultOptionsFromConfig();
                IRecargaLogger logger = new RecargaLoggerAdapter(new Logger());
                var service = new RecargaService(new EmidaSoapClient(opciones, null, logger), opciones, logger);

                // Awaited on the UI thread, so the continuation can touch controls; only the count
                // of the result is used.
                var productos = await service.ObtenerProductosAsync();

                // The grid is refreshed from the repository, not from the returned list.
                CargarDatos();
                XtraMessageBox.Show(this,
                    $"Productos actualizados desde Emida: {productos.Count}",
                    "Emida", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, $"Error al actualizar desde Emida: {ex.Message}",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnActualizarDesdeEmida.Enabled = true;
                Cursor = Cursors.Default;
            }
        }

        private void btnNuevaConfig_Click(object sender, EventArgs e)
        {
            gvConfiguracion.AddNewRow();
        }

        private void btnEliminarConfig_Click(object sender, EventArgs e)
        {
            gvConfiguracion.DeleteSelectedRows();
        }

        private void btnGuardarConfig_Click(object sender, EventArgs e)
        {
            try
            {
                // Same commit step as for products: pending cell and row edits must reach
                // _dtConfiguracion before it is saved.
                gvConfiguracion.CloseEditor();
                gvConfiguracion.UpdateCurrentRow();

                _repository.ReemplazarConfiguracionEmida(_dtConfiguracion);

                CargarDatos();
                XtraMessageBox.Show(this, "Configuración Emida guardada correctamente.", "Emida", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, $"Error al guardar configuración: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnRefrescarConfig_Click(object sender, EventArgs e)
        {
            // Replaces the configuration table with a fresh copy, dropping unsaved edits.
            _dtConfiguracion = _repository.ObtenerConfiguracionEmida();
            gcConfiguracion.DataSource = _dtConfiguracion;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Within each tab the Controls.Add order decides docking: the button panel, added last,
        /// takes the top edge first, the notice label (products tab only) docks below it, and the
        /// grid fills the rest. The notice starts hidden until MostrarAvisoComision sets its text,
        /// and the Load handler that triggers CargarDatos is wired at the end.
        /// </summary>
        private void InitializeComponent()
        {
            this.tabControl = new DevExpress.XtraTab.XtraTabControl();
            this.tabProductos = new DevExpress.XtraTab.XtraTabPage();
            this.gcProductos = new DevExpress.XtraGrid.GridControl();
            this.gvProductos = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.lblAvisoComision = new DevExpress.XtraEditors.LabelControl();
            this.panelProductos = new DevExpress.XtraEditors.PanelControl();
            this.btnActualizarDesdeEmida = new DevExpress.XtraEditors.SimpleButton();
            this.btnRefrescarProductos = new DevExpress.XtraEditors.SimpleButton();
            this.btnGuardarProductos = new DevExpress.XtraEditors.SimpleButton();
            this.btnEliminarProducto = new DevExpress.XtraEditors.SimpleButton();
            this.btnNuevoProducto = new DevExpress.XtraEditors.SimpleButton();
            this.tabConfiguracion = new DevExpress.XtraTab.XtraTabPage();
            this.gcConfiguracion = new DevExpress.XtraGrid.GridControl();
            this.gvConfiguracion = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.panelConfig = new DevExpress.XtraEditors.PanelControl();
            this.btnRefrescarConfig = new DevExpress.XtraEditors.SimpleButton();
            this.btnGuardarConfig = new DevExpress.XtraEditors.SimpleButton();
            this.btnEliminarConfig = new DevExpress.XtraEditors.SimpleButton();
            this.btnNuevaConfig = new DevExpress.XtraEditors.SimpleButton();

            ((System.ComponentModel.ISupportInitialize)(this.tabControl)).BeginInit();
            this.tabControl.SuspendLayout();
            this.tabProductos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gcProductos)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvProductos)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelProductos)).BeginInit();
            this.panelProductos.SuspendLayout();
            this.tabConfiguracion.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gcConfiguracion)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvConfiguracion)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelConfig)).BeginInit();
            this.panelConfig.SuspendLayout();
            this.SuspendLayout();

            // tabControl
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Location = new System.Drawing.Point(0, 0);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedTabPage = this.tabProductos;
            this.tabControl.Size = new System.Drawing.Size(1100, 620);
            this.tabControl.TabIndex = 0;
            this.tabControl.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] { this.tabProductos, this.tabConfiguracion });

            // tabProductos
            this.tabProductos.Controls.Add(this.gcProductos);
            this.tabProductos.Controls.Add(this.lblAvisoComision);
            this.tabProductos.Controls.Add(this.panelProductos);
            this.tabProductos.Name = "tabProductos";
            this.tabProductos.Size = new System.Drawing.Size(1098, 590);
            this.tabProductos.Text = "Productos Emida";

            // gcProductos
            this.gcProductos.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gcProductos.Location = new System.Drawing.Point(0, 48);
            this.gcProductos.MainView = this.gvProductos;
            this.gcProductos.Name = "gcProductos";
            this.gcProductos.Size = new System.Drawing.Size(1098, 542);
            this.gcProductos.TabIndex = 1;
            this.gcProductos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gvProductos });
            this.gvProductos.GridControl = this.gcProductos;
            this.gvProductos.Name = "gvProductos";
            this.gvProductos.OptionsBehavior.EditingMode = DevExpress.XtraGrid.Views.Grid.GridEditingMode.Inplace;
            this.gvProductos.OptionsView.NewItemRowPosition = DevExpress.XtraGrid.Views.Grid.NewItemRowPosition.Top;
            this.gvProductos.OptionsView.ShowGroupPanel = false;

            // lblAvisoComision
            this.lblAvisoComision.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblAvisoComision.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblAvisoComision.Location = new System.Drawing.Point(0, 48);
            this.lblAvisoComision.Name = "lblAvisoComision";
            this.lblAvisoComision.Padding = new System.Windows.Forms.Padding(10, 6, 10, 6);
            this.lblAvisoComision.Size = new System.Drawing.Size(1098, 25);
            this.lblAvisoComision.TabIndex = 2;
            this.lblAvisoComision.Visible = false;

            // panelProductos
            this.panelProductos.Controls.Add(this.btnActualizarDesdeEmida);
            this.panelProductos.Controls.Add(this.btnRefrescarProductos);
            this.panelProductos.Controls.Add(this.btnGuardarProductos);
            this.panelProductos.Controls.Add(this.btnEliminarProducto);
            this.panelProductos.Controls.Add(this.btnNuevoProducto);
            this.panelProductos.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelProductos.Location = new System.Drawing.Point(0, 0);
            this.panelProductos.Name = "panelProductos";
            this.panelProductos.Size = new System.Drawing.Size(1098, 48);
            this.panelProductos.TabIndex = 0;

            // btnActualizarDesdeEmida
            this.btnActualizarDesdeEmida.Location = new System.Drawing.Point(429, 12);
            this.btnActualizarDesdeEmida.Name = "btnActualizarDesdeEmida";
            this.btnActualizarDesdeEmida.Size = new System.Drawing.Size(176, 28);
            this.btnActualizarDesdeEmida.TabIndex = 4;
            this.btnActualizarDesdeEmida.Text = "Actualizar desde Emida";
            this.btnActualizarDesdeEmida.Click += new System.EventHandler(this.btnActualizarDesdeEmida_Click);

            // btnRefrescarProductos
            this.btnRefrescarProductos.Location = new System.Drawing.Point(327, 12);
            this.btnRefrescarProductos.Name = "btnRefrescarProductos";
            this.btnRefrescarProductos.Size = new System.Drawing.Size(96, 28);
            this.btnRefrescarProductos.TabIndex = 3;
            this.btnRefrescarProductos.Text = "Refrescar";
            this.btnRefrescarProductos.Click += new System.EventHandler(this.btnRefrescarProductos_Click);

            // btnGuardarProductos
            this.btnGuardarProductos.Location = new System.Drawing.Point(225, 12);
            this.btnGuardarProductos.Name = "btnGuardarProductos";
            this.btnGuardarProductos.Size = new System.Drawing.Size(96, 28);
            this.btnGuardarProductos.TabIndex = 2;
            this.btnGuardarProductos.Text = "Guardar";
            this.btnGuardarProductos.Click += new System.EventHandler(this.btnGuardarProductos_Click);

            // btnEliminarProducto
            this.btnEliminarProducto.Location = new System.Drawing.Point(123, 12);
            this.btnEliminarProducto.Name = "btnEliminarProducto";
            this.btnEliminarProducto.Size = new System.Drawing.Size(96, 28);
            this.btnEliminarProducto.TabIndex = 1;
            this.btnEliminarProducto.Text = "Eliminar";
            this.btnEliminarProducto.Click += new System.EventHandler(this.btnEliminarProducto_Click);

            // btnNuevoProducto
            this.btnNuevoProducto.Location = new System.Drawing.Point(21, 12);
            this.btnNuevoProducto.Name = "btnNuevoProducto";
            this.btnNuevoProducto.Size = new System.Drawing.Size(96, 28);
            this.btnNuevoProducto.TabIndex = 0;
            this.btnNuevoProducto.Text = "Nuevo";
            this.btnNuevoProducto.Click += new System.EventHandler(this.btnNuevoProducto_Click);

            // tabConfiguracion
            this.tabConfiguracion.Controls.Add(this.gcConfiguracion);
            this.tabConfiguracion.Controls.Add(this.panelConfig);
            this.tabConfiguracion.Name = "tabConfiguracion";
            this.tabConfiguracion.Size = new System.Drawing.Size(1098, 590);
            this.tabConfiguracion.Text = "Configuración Emida";

            // gcConfiguracion
            this.gcConfiguracion.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gcConfiguracion.Location = new System.Drawing.Point(0, 48);
            this.gcConfiguracion.MainView = this.gvConfiguracion;
            this.gcConfiguracion.Name = "gcConfiguracion";
            this.gcConfiguracion.Size = new System.Drawing.Size(1098, 542);
            this.gcConfiguracion.TabIndex = 1;
            this.gcConfiguracion.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gvConfiguracion });
            this.gvConfiguracion.GridControl = this.gcConfiguracion;
            this.gvConfiguracion.Name = "gvConfiguracion";
            this.gvConfiguracion.OptionsBehavior.EditingMode = DevExpress.XtraGrid.Views.Grid.GridEditingMode.Inplace;
            this.gvConfiguracion.OptionsView.NewItemRowPosition = DevExpress.XtraGrid.Views.Grid.NewItemRowPosition.Top;
            this.gvConfiguracion.OptionsView.ShowGroupPanel = false;

            // panelConfig
            this.panelConfig.Controls.Add(this.btnRefrescarConfig);
            this.panelConfig.Controls.Add(this.btnGuardarConfig);
            this.panelConfig.Controls.Add(this.btnEliminarConfig);
            this.panelConfig.Controls.Add(this.btnNuevaConfig);
            this.panelConfig.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelConfig.Location = new System.Drawing.Point(0, 0);
            this.panelConfig.Name = "panelConfig";
            this.panelConfig.Size = new System.Drawing.Size(1098, 48);
            this.panelConfig.TabIndex = 0;

            // btnRefrescarConfig
            this.btnRefrescarConfig.Location = new System.Drawing.Point(327, 12);
            this.btnRefrescarConfig.Name = "btnRefrescarConfig";
            this.btnRefrescarConfig.Size = new System.Drawing.Size(96, 28);
            this.btnRefrescarConfig.TabIndex = 3;
            this.btnRefrescarConfig.Text = "Refrescar";
            this.btnRefrescarConfig.Click += new System.EventHandler(this.btnRefrescarConfig_Click);

            // btnGuardarConfig
            this.btnGuardarConfig.Location = new System.Drawing.Point(225, 12);
            this.btnGuardarConfig.Name = "btnGuardarConfig";
            this.btnGuardarConfig.Size = new System.Drawing.Size(96, 28);
            this.btnGuardarConfig.TabIndex = 2;
            this.btnGuardarConfig.Text = "Guardar";
            this.btnGuardarConfig.Click += new System.EventHandler(this.btnGuardarConfig_Click);

            // btnEliminarConfig
            this.btnEliminarConfig.Location = new System.Drawing.Point(123, 12);
            this.btnEliminarConfig.Name = "btnEliminarConfig";
            this.btnEliminarConfig.Size = new System.Drawing.Size(96, 28);
            this.btnEliminarConfig.TabIndex = 1;
            this.btnEliminarConfig.Text = "Eliminar";
            this.btnEliminarConfig.Click += new System.EventHandler(this.btnEliminarConfig_Click);

            // btnNuevaConfig
            this.btnNuevaConfig.Location = new System.Drawing.Point(21, 12);
            this.btnNuevaConfig.Name = "btnNuevaConfig";
            this.btnNuevaConfig.Size = new System.Drawing.Size(96, 28);
            this.btnNuevaConfig.TabIndex = 0;
            this.btnNuevaConfig.Text = "Nuevo";
            this.btnNuevaConfig.Click += new System.EventHandler(this.btnNuevaConfig_Click);

            // FrmEmidaCrud
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1100, 620);
            this.Controls.Add(this.tabControl);
            this.Name = "FrmEmidaCrud";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Configuración y Catálogo Emida";
            this.Load += new System.EventHandler(this.FrmEmidaCrud_Load);

            ((System.ComponentModel.ISupportInitialize)(this.tabControl)).EndInit();
            this.tabControl.ResumeLayout(false);
            this.tabProductos.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gcProductos)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvProductos)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelProductos)).EndInit();
            this.panelProductos.ResumeLayout(false);
            this.tabConfiguracion.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gcConfiguracion)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvConfiguracion)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelConfig)).EndInit();
            this.panelConfig.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
