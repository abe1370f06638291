/*
 * Lists purchase orders in a read-only grid, filtered by a date range, a supplier and a status,
 * and lets the user create, edit, view or cancel an order. On load it ensures the connection and
 * schema, fills the supplier lookup, builds the grid columns and styling, wires the buttons, sets
 * the default range to the current month and loads the data. Every reload goes through
 * CargarDatos, which reads the four filter editors and binds the table returned by
 * OrdenCompraService to the grid. The row actions read the focused row's hidden id, status and
 * folio, and the grid is reloaded after an order is created, edited or cancelled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using IxriZo.Compras;
using IxriZo.Configuracion;
using IxriZo.Core.Compras;
using IxriZo.Ventas;

namespace IxriZo.Consultas.Compras
{
    public class OrdenesCompraFrm : XtraForm
    {
        /// <summary>
        /// Owns barManager, which is created with this container, so disposing it in Dispose also
        /// releases the toolbar.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private BarManager barManager;
        private BarDockControl barDockTop;
        private BarDockControl barDockBottom;
        private BarDockControl barDockLeft;
        private BarDockControl barDockRight;
        private Bar barToolbar;
        private BarButtonItem btnNueva;
        private BarButtonItem btnEditar;
        private BarButtonItem btnVer;
        private BarButtonItem btnAnular;
        private FlowLayoutPanel panelFiltros;
        private Panel celdaDesde;
        private Panel celdaHasta;
        private Panel celdaProv;
        private Panel celdaEst;
        private LabelControl lblDesde;
        private DateEdit dtDesde;
        private LabelControl lblHasta;
        private DateEdit dtHasta;
        private LabelControl lblFiltProv;
        private LookUpEdit lueFiltProv;
        private LabelControl lblFiltEst;
        private ComboBoxEdit cmbFiltEst;
        private SimpleButton btnFiltrar;
        private SimpleButton btnLimpiar;
        private DevExpress.XtraGrid.GridControl gridOrdenes;
        private GridView viewOrdenes;

        public OrdenesCompraFrm()
        {
            InitializeComponent();
        }

        private void OrdenesCompraFrm_Load(object sender, EventArgs e)
        {
            // Both run before the supplier and order queries below, so those queries find the
            // connection and schema ready.
            ConexionCentral.AsegurarConexion();
            IxriZo.Compras.OrdenCompraSchemaHelper.AsegurarEsquema();

            // ConfigurarGrid must run before CargarDatos so the bound table shows only the eight
            // configured columns. It attaches handlers with +=, so it is meant to run once, here.
            CargarFiltroProveedores();
            ConfigurarGrid();
            WiringEventos();

            // Fechas iniciales: mes en curso
            var hoy = HorarioSistema.Ahora().Date;
            // The range covers the first of the current month through today; on the 15th, for
            // example, it covers days 1 to 15.
            dtDesde.EditValue = new DateTime(hoy.Year, hoy.Month, 1);   // inicio del mes
            dtHasta.EditValue = hoy;                                     // hoy

            cmbFiltEst.EditValue = "Todos";
            CargarDatos();
        }

        // ============================================================
        // GRID
        // ============================================================
        private void ConfigurarGrid()
        {
            // Clearing first drops any columns already on the view. The three arrays below are
            // parallel by index, and the loop runs over campos.Length, so titulos or anchos with
            // fewer entries would throw.
            viewOrdenes.Columns.Clear();

            // Columnas estándar y visibles
            var campos = new[] { "IdOrdenCompra", "Folio", "Fecha", "Proveedor", "Almacen",
                     "Estatus", "Total", "FechaCreacion" };

            var titulos = new[] { "ID", "Folio", "Fecha", "Proveedor", "Almacén",
                      "Estatus", "Total", "Creación" };

            var anchos = new[] { 60, 100, 90, 280, 160, 90, 110, 130 };

            for (int i = 0; i < campos.Length; i++)
            {
                var col = viewOrdenes.Columns.AddField(campos[i]);
                col.Caption = titulos[i];
                col.Width = anchos[i];
                col.VisibleIndex = i;
            }

            // The id column is hidden but kept, because ObtenerIdSeleccionado reads the selected
            // order's id from it.
            viewOrdenes.Columns["IdOrdenCompra"].Visible = false;

            // Total monetario
            viewOrdenes.Columns["Total"].DisplayFormat.FormatType = FormatType.Numeric;
            // "C2" shows the total as currency with two decimals, in the current culture's format.
            viewOrdenes.Columns["Total"].DisplayFormat.FormatString = "C2";

            // Colores por estatus
            viewOrdenes.RowStyle += ViewOrdenes_RowStyle;
            viewOrdenes.RowCellStyle += ViewOrdenes_RowCellStyle;

            // Doble clic abre orden
            viewOrdenes.DoubleClick += (_, _) => AbrirEdicion();
        }

        private void ViewOrdenes_RowStyle(object? sender, RowStyleEventArgs e)
        {
            // Negative handles are not data rows, so they have no Estatus value to read.
            if (e.RowHandle < 0) return;
            // The status is normalized before the comparison, the same way AnularOrden does it, so
            // cancelled rows are drawn in dim text.
            var estatus = RecepcionOrdenCompra.Normalizar(viewOrdenes.GetRowCellValue(e.RowHandle, "Estatus")?.ToString());
            if (estatus == "Cancelada")
                e.Appearance.ForeColor = TemaTouch.TextoTenue;
        }

        private void ViewOrdenes_RowCellStyle(object? sender, RowCellStyleEventArgs e)
        {
            // Only the Estatus cell gets the status colors. The other cells keep the row style set
            // above.
            if (e.RowHandle < 0 || e.Column?.FieldName != "Estatus") return;
            var (bg, fg) = EstatusOrdenCompraUi.Colores(e.CellValue?.ToString());
            e.Appearance.BackColor = bg;
            e.Appearance.ForeColor = fg;
        }

        private void CargarFiltroProveedores()
        {
            var dt = OrdenCompraService.ObtenerProveedores();
            var dtConTodos = dt.NewRow();
            dtConTodos["Id"]     = DBNull.Value;
            dtConTodos["Nombre"] = "(Todos)";
            dt.Rows.InsertAt(dtConTodos, 0);

            lueFiltProv.Properties.DataSource    = dt;
            lueFiltProv.Properties.ValueMember   = "Id";
            lueFiltProv.Properties.DisplayMember = "Nombre";
            lueFiltProv.Properties.Columns.Clear();
            lueFiltProv.Properties.Columns.Add(
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Proveedor", 280));
            lueFiltProv.EditValue = DBNull.Value;
        }

        // ============================================================
        // EVENTOS
        // ============================================================
        private void WiringEventos()
        {
            btnNueva.ItemClick += (_, _) => AbrirNueva();
            btnEditar.ItemClick += (_, _) => AbrirEdicion();
            btnVer.ItemClick += (_, _) => AbrirVer();
            btnAnular.ItemClick += (_, _) => AnularOrden();
            btnFiltrar.Click += (_, _) => CargarDatos();
            btnLimpiar.Click += (_, _) => LimpiarFiltros();
        }

        // ============================================================
        // CARGA DE DATOS
        // ============================================================
        private void CargarDatos()
        {
            DateTime? desde = dtDesde.EditValue as DateTime?;
            DateTime? hasta = dtHasta.EditValue as DateTime?;

            // A null or DBNull value turns into a null supplier id. Any other value is converted
            // to int.
            int? idProv = (lueFiltProv.EditValue != null && lueFiltProv.EditValue != DBNull.Value)
                          ? Convert.ToInt32(lueFiltProv.EditValue) : null;

            string estatus = cmbFiltEst.EditValue?.ToString() ?? "Todos";

            try
            {
                var dt = OrdenCompraService.ObtenerLista(desde, hasta, idProv, estatus);
                gridOrdenes.DataSource = dt;
                // Column widths are fitted to the content after each load, which replaces the
                // widths set in ConfigurarGrid.
                viewOrdenes.BestFitColumns();
            }
            catch (Exception ex)
            {
                // On failure the grid keeps its previous data source, and only the message is
                // shown.
                XtraMessageBox.Show("Error al cargar datos: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void LimpiarFiltros()
        {
            var hoy = HorarioSistema.Ahora().Date;
            dtDesde.EditValue = new DateTime(hoy.Year, hoy.Month, 1);
            dtHasta.EditValue = hoy;
            lueFiltProv.EditValue = DBNull.Value;
            cmbFiltEst.EditValue  = "Todos";
            CargarDatos();
        }

        // ============================================================
        // ACCIONES CRUD
        // ============================================================
        private void AbrirNueva()
        {
            // Passes 0, while the edit and view actions pass a selected id greater than 0. The
            // list is reloaded after the dialog closes, whatever its result.
            using var frm = new IxriZo.Compras.FrmOrdenCompra(0);
            frm.MdiParent = null;
            frm.StartPosition = FormStartPosition.CenterScreen;
            frm.ShowDialog(this);
            CargarDatos();
        }

        private void AbrirEdicion()
        {
            int id = ObtenerIdSeleccionado();
            if (id <= 0)
            {
                XtraMessageBox.Show("Seleccione una orden.", "Editar",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Orders whose raw status is Recibida or Cancelada go to AbrirVer. AbrirVer reads the
            // id again and does not reload the grid.
            var estatus = viewOrdenes.GetFocusedRowCellValue("Estatus")?.ToString() ?? "";
            if (estatus == "Recibida" || estatus == "Cancelada")
            {
                AbrirVer(); // Solo abrir en modo consulta
                return;
            }

            // The finally block disposes the dialog even if ShowDialog or the reload throws. The
            // reload runs only when the dialog returns normally.
            var frm = new FrmOrdenCompra(id);
            try
            {
                frm.MdiParent = null;
                frm.StartPosition = FormStartPosition.CenterScreen;
                frm.ShowDialog(this);
                CargarDatos();
            }
            finally
            {
                frm?.Dispose();
            }
        }

        private void AbrirVer()
        {
            int id = ObtenerIdSeleccionado();
            if (id <= 0)
            {
                XtraMessageBox.Show("Seleccione una orden.", "Ver",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Opens the same dialog with the selected id, but the grid is not reloaded afterwards.
            using var frm = new FrmOrdenCompra(id);
            frm.MdiParent = null;
            frm.StartPosition = FormStartPosition.CenterScreen;
            frm.ShowDialog(this);
        }

        /// <summary>
        /// Checks run in a fixed order: selection, then status rules, then permission, then
        /// confirmation, and only then the service call. For example, a Recibida order stops at the
        /// warning before any permission prompt.
        /// </summary>
        private void AnularOrden()
        {
            int id = ObtenerIdSeleccionado();
            if (id <= 0)
            {
                XtraMessageBox.Show("Seleccione una orden.", "Cancelar Orden",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // If the row has no folio, the id text is used in the messages instead.
            var folio = viewOrdenes.GetFocusedRowCellValue("Folio")?.ToString() ?? id.ToString();
            var estatus = RecepcionOrdenCompra.Normalizar(viewOrdenes.GetFocusedRowCellValue("Estatus")?.ToString()) ?? "";

            if (estatus == "Recibida")
            {
                XtraMessageBox.Show("No se puede cancelar una orden ya recibida.", "Cancelar Orden",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (estatus == "Cancelada")
            {
                XtraMessageBox.Show("La orden ya está cancelada.", "Cancelar Orden",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A false result from the permission check stops the cancellation. Because the status
            // checks run first, an order that is already received or cancelled never asks for
            // permission.
            if (!IxriZo.Security.RoleGuard.RequirePermission(
                    this, "FUNC_COMPRAS_CANCELAR",
                    "Cancelar la orden de compra " + folio)) return;

            if (XtraMessageBox.Show(
                "¿Desea cancelar la orden " + folio + "?\nEsta acción no se puede deshacer.",
                "Confirmar Cancelación", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            try
            {
                // The grid is reloaded only if the status change succeeds. On an exception the
                // user sees the error, and the grid is left as it was.
                OrdenCompraService.CambiarEstatus(id, "Cancelada");
                CargarDatos();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private int ObtenerIdSeleccionado()
        {
            // Returns 0 when no row is focused or the id cell is null or DBNull. Every caller
            // treats a value of 0 or less as no selection.
            if (viewOrdenes.FocusedRowHandle < 0) return 0;
            var val = viewOrdenes.GetFocusedRowCellValue("IdOrdenCompra");
            return (val != null && val != DBNull.Value) ? Convert.ToInt32(val) : 0;
        }

        /// <summary>
        /// ID de la orden seleccionada.
        /// </summary>
        public int IdOrdenSeleccionada => ObtenerIdSeleccionado();

        /// <summary>
        /// Disposing components also disposes barManager, because barManager was added to that
        /// container in InitializeComponent.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        // ============================================================
        // DISEÑO
        // ============================================================
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            barManager = new BarManager(components);
            barDockTop = new BarDockControl();
            barDockBottom = new BarDockControl();
            barDockLeft = new BarDockControl();
            barDockRight = new BarDockControl();
            barToolbar = new Bar();
            btnNueva = new BarButtonItem();
            btnEditar = new BarButtonItem();
            btnVer = new BarButtonItem();
            btnAnular = new BarButtonItem();
            panelFiltros = new FlowLayoutPanel();
            celdaDesde = new Panel();
            celdaHasta = new Panel();
            celdaProv = new Panel();
            celdaEst = new Panel();
            lblDesde = new LabelControl();
            dtDesde = new DateEdit();
            lblHasta = new LabelControl();
            dtHasta = new DateEdit();
            lblFiltProv = new LabelControl();
            lueFiltProv = new LookUpEdit();
            lblFiltEst = new LabelControl();
            cmbFiltEst = new ComboBoxEdit();
            btnFiltrar = new SimpleButton();
            btnLimpiar = new SimpleButton();
            gridOrdenes = new DevExpress.XtraGrid.GridControl();
            viewOrdenes = new GridView();
            ((System.ComponentModel.ISupportInitialize)barManager).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueFiltProv.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbFiltEst.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridOrdenes).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewOrdenes).BeginInit();
            panelFiltros.SuspendLayout();
            SuspendLayout();

            // barManager
            barManager.Bars.AddRange(new Bar[] { barToolbar });
            barManager.DockControls.Add(barDockTop);
            barManager.DockControls.Add(barDockBottom);
            barManager.DockControls.Add(barDockLeft);
            barManager.DockControls.Add(barDockRight);
            barManager.Form = this;
            barManager.Items.AddRange(new BarItem[] { btnNueva, btnEditar, btnVer, btnAnular });
            barManager.MaxItemId = 4;

            barDockTop.CausesValidation = false;
            barDockTop.Dock = DockStyle.Top;
            barDockBottom.CausesValidation = false;
            barDockBottom.Dock = DockStyle.Bottom;
            barDockLeft.CausesValidation = false;
            barDockLeft.Dock = DockStyle.Left;
            barDockRight.CausesValidation = false;
            barDockRight.Dock = DockStyle.Right;

            // barToolbar
            barToolbar.BarName = "Herramientas";
            barToolbar.DockCol = 0;
            barToolbar.DockRow = 0;
            barToolbar.DockStyle = BarDockStyle.Top;
            barToolbar.Text = "Herramientas";
            barToolbar.LinksPersistInfo.AddRange(new LinkPersistInfo[]
            {
                new LinkPersistInfo(btnNueva),
                new LinkPersistInfo(btnEditar),
                new LinkPersistInfo(btnVer),
                new LinkPersistInfo(btnAnular, true)
            });

            btnNueva.Caption = "Nueva Orden";
            btnNueva.Id = 0;
            btnNueva.Name = "btnNueva";
            btnEditar.Caption = "Editar";
            btnEditar.Id = 1;
            btnEditar.Name = "btnEditar";
            btnVer.Caption = "Ver";
            btnVer.Id = 2;
            btnVer.Name = "btnVer";
            btnAnular.Caption = "Cancelar Orden";
            btnAnular.Id = 3;
            btnAnular.Name = "btnAnular";

            // panelFiltros
            panelFiltros.Dock = DockStyle.Top;
            panelFiltros.AutoSize = true;
            panelFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            panelFiltros.WrapContents = true;
            panelFiltros.FlowDirection = FlowDirection.LeftToRight;
            panelFiltros.Padding = new Padding(8, 4, 8, 4);
            panelFiltros.MinimumSize = new Size(0, 44);

            // celdaDesde
            lblDesde.AutoSizeMode = LabelAutoSizeMode.None;
            lblDesde.Location = new Point(0, 5);
            lblDesde.Size = new Size(48, 16);
            dtDesde.Location = new Point(52, 3);
            dtDesde.Size = new Size(110, 20);
            celdaDesde.Size = new Size(170, 26);
            celdaDesde.Margin = new Padding(0, 3, 12, 3);
            celdaDesde.Controls.Add(lblDesde);
            celdaDesde.Controls.Add(dtDesde);

            // celdaHasta
            lblHasta.AutoSizeMode = LabelAutoSizeMode.None;
            lblHasta.Location = new Point(0, 5);
            lblHasta.Size = new Size(48, 16);
            dtHasta.Location = new Point(52, 3);
            dtHasta.Size = new Size(110, 20);
            celdaHasta.Size = new Size(170, 26);
            celdaHasta.Margin = new Padding(0, 3, 12, 3);
            celdaHasta.Controls.Add(lblHasta);
            celdaHasta.Controls.Add(dtHasta);

            // celdaProv
            lblFiltProv.AutoSizeMode = LabelAutoSizeMode.None;
            lblFiltProv.Location = new Point(0, 5);
            lblFiltProv.Size = new Size(66, 16);
            lueFiltProv.Location = new Point(70, 3);
            lueFiltProv.Size = new Size(240, 20);
            celdaProv.Size = new Size(318, 26);
            celdaProv.Margin = new Padding(0, 3, 12, 3);
            celdaProv.Controls.Add(lblFiltProv);
            celdaProv.Controls.Add(lueFiltProv);

            // celdaEst
            lblFiltEst.AutoSizeMode = LabelAutoSizeMode.None;
            lblFiltEst.Location = new Point(0, 5);
            lblFiltEst.Size = new Size(52, 16);
            cmbFiltEst.Location = new Point(56, 3);
            cmbFiltEst.Size = new Size(120, 20);
            celdaEst.Size = new Size(184, 26);
            celdaEst.Margin = new Padding(0, 3, 12, 3);
            celdaEst.Controls.Add(lblFiltEst);
            celdaEst.Controls.Add(cmbFiltEst);

            lblDesde.Text = "Desde:";
            lblHasta.Text = "Hasta:";
            lblFiltProv.Text = "Proveedor:";
            lblFiltEst.Text = "Estatus:";

            // dtDesde
            dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtDesde.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.DateTimeAdvancingCaret;
            dtDesde.Properties.Mask.EditMask = "dd/MM/yyyy";
            dtDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });

            // dtHasta
            dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtHasta.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.DateTimeAdvancingCaret;
            dtHasta.Properties.Mask.EditMask = "dd/MM/yyyy";
            dtHasta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });

            // lueFiltProv
            lueFiltProv.Properties.NullText = "(Todos)";
            lueFiltProv.Properties.ShowHeader = true;
            lueFiltProv.Properties.SearchMode = SearchMode.AutoFilter;
            lueFiltProv.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });

            // cmbFiltEst
            cmbFiltEst.Properties.Items.AddRange(new object[]
                { "Todos", "Borrador", "Enviada", "Aprobada", "Recibida", "Cancelada" });
            cmbFiltEst.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });

            // botones de filtro
            btnFiltrar.Text = "Filtrar";
            btnFiltrar.Size = new Size(80, 26);
            btnFiltrar.Margin = new Padding(0, 3, 8, 3);
            btnLimpiar.Text = "Limpiar";
            btnLimpiar.Size = new Size(80, 26);
            btnLimpiar.Margin = new Padding(0, 3, 0, 3);

            panelFiltros.Controls.AddRange(new Control[]
                { celdaDesde, celdaHasta, celdaProv, celdaEst, btnFiltrar, btnLimpiar });

            // gridOrdenes
            gridOrdenes.Dock = DockStyle.Fill;
            gridOrdenes.MainView = viewOrdenes;
            viewOrdenes.GridControl = gridOrdenes;
            viewOrdenes.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
            viewOrdenes.OptionsBehavior.Editable = false;
            viewOrdenes.OptionsBehavior.ReadOnly = true;
            viewOrdenes.OptionsSelection.EnableAppearanceFocusedCell = false;
            viewOrdenes.OptionsView.ShowGroupPanel = true;
            viewOrdenes.OptionsView.ShowIndicator = false;
            gridOrdenes.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewOrdenes });
            gridOrdenes.MainView = viewOrdenes;

            // OrdenesCompraFrm
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1100, 600);
            Controls.Add(gridOrdenes);
            Controls.Add(panelFiltros);
            Controls.Add(barDockTop);
            Controls.Add(barDockBottom);
            Controls.Add(barDockLeft);
            Controls.Add(barDockRight);
            Name = "OrdenesCompraFrm";
            Text = "Ordenes de Compra";
            WindowState = FormWindowState.Maximized;
            Load += OrdenesCompraFrm_Load;

            ((System.ComponentModel.ISupportInitialize)barManager).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lueFiltProv.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbFiltEst.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridOrdenes).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewOrdenes).EndInit();
            panelFiltros.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
