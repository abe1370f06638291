/*
 * Lets the user pick a finished-goods warehouse and an input warehouse, asks ProduccionMrpService
 * which finished products to make, and then asks which inputs must be bought to make them. Both
 * results are kept in fields and bound to two read-only grids. Later actions work only on those
 * stored lists: planned production orders are created per suggestion, the purchase grid is
 * exported to PDF or Excel, and draft purchase orders are created per supplier. Sugerir must run
 * first; until then the lists are empty and each action stops with a message. The warehouse and
 * supplier combos are filled on Load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using IxriZo.Compras;
using IxriZo.Configuracion;
using IxriZo.Inventario;
using IxriZo.Reportes;
using static IxriZo.Produccion.ProduccionMrpService;

namespace IxriZo.Produccion
{
    public class FrmSugerenciaProduccion : DevExpress.XtraEditors.XtraForm
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.FlowLayoutPanel panelFiltros;
        private DevExpress.XtraEditors.LabelControl lblAlmPT;
        private System.Windows.Forms.ComboBox cboAlmPT;
        private DevExpress.XtraEditors.LabelControl lblAlmIns;
        private System.Windows.Forms.ComboBox cboAlmIns;
        private DevExpress.XtraEditors.SimpleButton btnSugerir;
        private System.Windows.Forms.FlowLayoutPanel panelAcciones;
        private DevExpress.XtraEditors.SimpleButton btnCrearOrdenes;
        private DevExpress.XtraEditors.SimpleButton btnExportarPdf;
        private DevExpress.XtraEditors.SimpleButton btnExportarExcel;
        private DevExpress.XtraEditors.LabelControl lblProvRespaldo;
        private ComboBox cboProveedor;
        private DevExpress.XtraEditors.SimpleButton btnGenerarOC;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraEditors.SplitContainerControl split;
        private DevExpress.XtraGrid.GridControl gridProd;
        private DevExpress.XtraGrid.Views.Grid.GridView viewProd;
        private DevExpress.XtraGrid.Columns.GridColumn colProdClave;
        private DevExpress.XtraGrid.Columns.GridColumn colProdNombre;
        private DevExpress.XtraGrid.Columns.GridColumn colProdExistencia;
        private DevExpress.XtraGrid.Columns.GridColumn colProdMinimo;
        private DevExpress.XtraGrid.Columns.GridColumn colProdMaximo;
        private DevExpress.XtraGrid.Columns.GridColumn colProdSugerido;
        private DevExpress.XtraEditors.LabelControl lblProducir;
        private DevExpress.XtraGrid.GridControl gridComp;
        private DevExpress.XtraGrid.Views.Grid.GridView viewComp;
        private DevExpress.XtraGrid.Columns.GridColumn colCompClave;
        private DevExpress.XtraGrid.Columns.GridColumn colCompNombre;
        private DevExpress.XtraGrid.Columns.GridColumn colCompRequerido;
        private DevExpress.XtraGrid.Columns.GridColumn colCompExistencia;
        private DevExpress.XtraGrid.Columns.GridColumn colCompFaltante;
        private DevExpress.XtraGrid.Columns.GridColumn colCompCostoUnitario;
        private DevExpress.XtraEditors.LabelControl lblComprar;
        /// <summary>
        /// Replaced by each successful Sugerir. It starts empty, so CrearOrdenes prompts the user
        /// to run Sugerir before anything is created.
        /// </summary>
        private List<SugerenciaPT> _sugerencias = new List<SugerenciaPT>();
        /// <summary>
        /// Shortage rows for the current suggestion, and the same list bound to gridComp.
        /// HayCompras, GenerarOrdenCompra and both exports depend on it.
        /// </summary>
        private List<SugerenciaCompra> _compras = new List<SugerenciaCompra>();

        public FrmSugerenciaProduccion()
        {
            InitializeComponent();
        }

        private void FrmSugerenciaProduccion_Load(object sender, EventArgs e)
        {
            // When costs are not permitted, the last-cost column is removed from the purchase view
            // before any data is bound.
            if (!IxriZo.Inventario.CostosVisibles.Permitido())
                viewComp.Columns.Remove(colCompCostoUnitario);
            CargarAlmacenes();
            CargarProveedores();
        }

        private void CargarProveedores()
        {
            try
            {
                // The table is built by hand with a leading row (Id 0, "(Sin proveedor)"). If the
                // query fails, the inner catch drops the error and the combo still binds with that
                // single row, meaning no backup supplier.
                var dt = new DataTable();
                dt.Columns.Add("Id", typeof(int));
                dt.Columns.Add("Texto", typeof(string));
                dt.Rows.Add(0, "(Sin proveedor)");
                try
                {
                    using (var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                    using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                        "SELECT IdProveedor, ISNULL(NULLIF(LTRIM(RTRIM(Nombre)),''),'') AS Nombre FROM dbo.Proveedores WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cn))
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                            dt.Rows.Add(Convert.ToInt32(rd["IdProveedor"]), rd["Nombre"]?.ToString() ?? "");
                }
                catch (Exception) { }
                // ValueMember is Id, so SelectedValue is the int supplier id that
                // GenerarOrdenCompra and NombreProveedor read.
                cboProveedor.DisplayMember = "Texto";
                cboProveedor.ValueMember = "Id";
                cboProveedor.DataSource = dt;
            }
            catch (Exception) { }
        }

        private void BtnGenerarOC_Click(object sender, EventArgs e) => GenerarOrdenCompra();

        /// <summary>Genera las Órdenes de Compra de los insumos faltantes, separando por su proveedor
        /// (cada insumo conserva el del artículo) y respaldando con el combo SOLO los que no lo tengan.
        /// Crea una OC por proveedor en estado Borrador y muestra cuáles se generaron.</summary>
        private void GenerarOrdenCompra()
        {
            // Without a prior Sugerir that found shortages there is nothing to order, and
            // HayCompras has already told the user.
            if (!HayCompras()) return;
            if (AlmIns() <= 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Seleccione el almacén de insumos (destino de la compra).", "Producción", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Proveedor de respaldo: SOLO se usa para los insumos que no traen proveedor asignado.
            int provRespaldo = cboProveedor.SelectedValue is int p ? p : 0;
            try
            {
                // Agrupa la sugerencia por proveedor efectivo.
                var grupos = _compras.GroupBy(c => c.IdProveedor > 0 ? c.IdProveedor : provRespaldo)
                                     .OrderBy(g => g.Key).ToList();
                // Only the date part of the system clock is used, and every order in this batch
                // gets that same date.
                var fecha = IxriZo.Configuracion.HorarioSistema.Ahora().Date;
                var generadas = new List<(int Id, string Folio, string Proveedor, int Lineas)>();
                // Example: inputs with suppliers 5, 0, 5, 0 and backup 3 form group 3 (the two
                // unassigned) and group 5. With backup 0, the unassigned inputs form group 0,
                // which still gets an order and is listed as "sin proveedor". Keys are processed
                // in ascending order.
                foreach (var g in grupos)
                {
                    var idProv = g.Key;
                    // Each order line requests the input's shortage (Faltante) and is priced at
                    // its last unit cost.
                    var lineas = g.Select(c => new OrdenCompraLinea
                    {
                        IdArticulo = c.IdArticulo,
                        Clave = c.Clave,
                        Nombre = c.Nombre,
                        CantidadSolicitada = c.Faltante,
                        PrecioUnitario = c.CostoUnitario
                    }).ToList();
                    // Crea la OC en BORRADOR.
                    int id = OrdenCompraService.Guardar(0, idProv, AlmIns(), fecha,
                        "OC generada desde el plan MRP de producción", "Borrador", lineas);
                    // If no header comes back, the numeric id is shown in place of the folio.
                    var folio = OrdenCompraService.ObtenerEncabezado(id)?.Folio ?? id.ToString();
                    generadas.Add((id, folio, NombreProveedor(idProv), lineas.Count));
                }
                // The summary dialog appears only after every group is saved. If a Guardar call
                // throws, orders already created remain and Err shows the message without the
                // dialog.
                using var dlg = new FrmOrdenesCompraGeneradas(generadas);
                dlg.ShowDialog(this);
            }
            catch (Exception ex) { Err(ex); }
        }

        /// <summary>
        /// Looks up the display text in the combo's table. Ids of zero or less return "sin
        /// proveedor" before the table is searched. Ids not loaded into the combo, such as inactive
        /// suppliers, return "proveedor #id".
        /// </summary>
        private string NombreProveedor(int id)
        {
            if (id <= 0) return "sin proveedor";
            if (cboProveedor.DataSource is System.Data.DataTable dt)
                foreach (DataRow r in dt.Rows)
                    if (r["Id"] != DBNull.Value && Convert.ToInt32(r["Id"]) == id)
                        return r["Texto"]?.ToString() ?? $"proveedor #{id}";
            return $"proveedor #{id}";
        }

        private void CargarAlmacenes()
        {
            try
            {
                // One list is built and shared by both warehouse combos, showing "clave ·
                // descripción".
                var items = InventarioService.ObtenerAlmacenes(false)
                    .Select(a => new { a.IdAlmacen, Texto = a.Clave + " · " + a.Descripcion }).ToList();
                foreach (var c in new[] { cboAlmPT, cboAlmIns })
                {
                    c.DisplayMember = "Texto";
                    c.ValueMember = "IdAlmacen";
                    // Each combo gets its own copy of the list. With one shared list object, both
                    // combos would share a binding position, and choosing a warehouse in one would
                    // move the other.
                    c.DataSource = items.ToList();
                }
            }
            catch (Exception ex)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("No fue posible cargar los almacenes: " + ex.Message, "Producción", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Returns 0 when nothing is selected or loading failed. Callers treat any value of zero or
        /// less as "not selected".
        /// </summary>
        private int AlmPT() => cboAlmPT.SelectedValue is int i ? i : 0;
        private int AlmIns() => cboAlmIns.SelectedValue is int i ? i : 0;

        private void BtnSugerir_Click(object sender, EventArgs e) => Sugerir();

        private void Sugerir()
        {
            // Both warehouses are required: the finished-goods one drives the suggestion and the
            // input one is where stock for the purchase plan is checked.
            if (AlmPT() <= 0 || AlmIns() <= 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Seleccione el almacén de PT y el de insumos.", "Producción", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // Order matters: the purchase plan is computed from the production suggestions
                // just obtained, so it must follow them.
                _sugerencias = ProduccionMrpService.SugerirProduccion(AlmPT());
                gridProd.DataSource = _sugerencias;
                viewProd.BestFitColumns();

                _compras = ProduccionMrpService.PlanCompras(_sugerencias, AlmIns());
                gridComp.DataSource = _compras;
                viewComp.BestFitColumns();

                // The grids are bound before this check, so an empty result also clears any
                // previous results on screen.
                if (_sugerencias.Count == 0)
                    DevExpress.XtraEditors.XtraMessageBox.Show("No hay productos terminados bajo su mínimo (con receta activa) en ese almacén.", "Producción", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("No fue posible calcular la sugerencia: " + ex.Message, "Producción", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Crea una orden de producción (Planeada) por cada PT sugerido.</summary>
        private void BtnCrearOrdenes_Click(object sender, EventArgs e) => CrearOrdenes();

        private void CrearOrdenes()
        {
            if (_sugerencias.Count == 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Primero pulse «Sugerir».", "Producción", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (DevExpress.XtraEditors.XtraMessageBox.Show(
                    $"Se crearán {_sugerencias.Count} órdenes (Planeadas) con las cantidades sugeridas.\n¿Continuar?",
                    "Crear órdenes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // A store id of zero or less is later passed as null.
            int idTienda = Program.IdTienda > 0 ? Program.IdTienda : 0;
            int idUsuario = Program.UsuarioActual?.IdUsuario ?? 0;

            int creadas = 0;
            var errores = new List<string>();
            // Each suggestion has its own try, so one failure is recorded and the rest are still
            // created. Warehouses are read from the combos at click time, so changing them after
            // Sugerir changes where the orders point.
            foreach (var s in _sugerencias)
            {
                try
                {
                    ProduccionOrdenService.CrearOrden(s.IdArticulo, s.Sugerido,
                        AlmIns(), AlmPT(),
                        idTienda > 0 ? (int?)idTienda : null,
                        idUsuario);
                    creadas++;
                }
                catch (Exception ex) { errores.Add($"• {s.Clave} {s.Nombre}: {ex.Message}"); }
            }

            var msj = $"Órdenes creadas: {creadas} de {_sugerencias.Count}.";
            // At most the first 10 errors are listed; the header still shows the full count of
            // orders created.
            if (errores.Count > 0) msj += "\n\nNo se pudieron crear:\n" + string.Join("\n", errores.Take(10));
            DevExpress.XtraEditors.XtraMessageBox.Show(msj, "Producción", MessageBoxButtons.OK, errores.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        /// <summary>
        /// Used as a guard by every purchase action; it shows the "nothing to buy" message itself,
        /// so callers just return.
        /// </summary>
        private bool HayCompras()
        {
            if (_compras.Count > 0) return true;
            DevExpress.XtraEditors.XtraMessageBox.Show("No hay insumos faltantes que comprar.", "Producción", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        private void BtnExportarPdf_Click(object sender, EventArgs e)
        {
            if (!HayCompras()) return;
            // A null path means the user cancelled, and the export ends silently. The export reads
            // the grid, not the list, so it follows the view's current columns.
            var ruta = PdfExportHelper.ResolverRutaExport("PDF (*.pdf)|*.pdf", "PlanComprasProduccion.pdf");
            if (ruta == null) return;
            try { PdfExportHelper.ExportarPdf(gridComp, ruta, "Plan de compras de insumos (producción)"); }
            catch (Exception ex) { Err(ex); }
        }

        private void BtnExportarExcel_Click(object sender, EventArgs e)
        {
            if (!HayCompras()) return;
            var ruta = PdfExportHelper.ResolverRutaExport("Excel (*.xlsx)|*.xlsx", "PlanComprasProduccion.xlsx");
            if (ruta == null) return;
            try { PdfExportHelper.ExportarXlsx(gridComp, ruta, "Plan de compras de insumos (producción)"); }
            catch (Exception ex) { Err(ex); }
        }

        private void BtnCerrar_Click(object sender, EventArgs e) => Close();

        /// <summary>
        /// Shared error box for the purchase and export actions; only the exception message is
        /// shown.
        /// </summary>
        private static void Err(Exception ex) =>
            DevExpress.XtraEditors.XtraMessageBox.Show("No fue posible completar la operación: " + ex.Message, "Producción", MessageBoxButtons.OK, MessageBoxIcon.Error);

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The view options turn off column auto-population, so only the declared columns appear,
        /// matched by FieldName to properties of the bound items; renaming such a property leaves
        /// its column blank. The split (Fill) is added before the two docked panels, so the panels
        /// dock first and the split takes the remaining space.
        /// </summary>
        private void InitializeComponent()
        {
            panelFiltros = new System.Windows.Forms.FlowLayoutPanel();
            lblAlmPT = new DevExpress.XtraEditors.LabelControl();
            cboAlmPT = new System.Windows.Forms.ComboBox();
            lblAlmIns = new DevExpress.XtraEditors.LabelControl();
            cboAlmIns = new System.Windows.Forms.ComboBox();
            btnSugerir = new DevExpress.XtraEditors.SimpleButton();
            panelAcciones = new System.Windows.Forms.FlowLayoutPanel();
            btnCrearOrdenes = new DevExpress.XtraEditors.SimpleButton();
            btnExportarPdf = new DevExpress.XtraEditors.SimpleButton();
            btnExportarExcel = new DevExpress.XtraEditors.SimpleButton();
            lblProvRespaldo = new DevExpress.XtraEditors.LabelControl();
            cboProveedor = new System.Windows.Forms.ComboBox();
            btnGenerarOC = new DevExpress.XtraEditors.SimpleButton();
            btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            split = new DevExpress.XtraEditors.SplitContainerControl();
            gridProd = new DevExpress.XtraGrid.GridControl();
            viewProd = new DevExpress.XtraGrid.Views.Grid.GridView();
            colProdClave = new DevExpress.XtraGrid.Columns.GridColumn();
            colProdNombre = new DevExpress.XtraGrid.Columns.GridColumn();
            colProdExistencia = new DevExpress.XtraGrid.Columns.GridColumn();
            colProdMinimo = new DevExpress.XtraGrid.Columns.GridColumn();
            colProdMaximo = new DevExpress.XtraGrid.Columns.GridColumn();
            colProdSugerido = new DevExpress.XtraGrid.Columns.GridColumn();
            lblProducir = new DevExpress.XtraEditors.LabelControl();
            gridComp = new DevExpress.XtraGrid.GridControl();
            viewComp = new DevExpress.XtraGrid.Views.Grid.GridView();
            colCompClave = new DevExpress.XtraGrid.Columns.GridColumn();
            colCompNombre = new DevExpress.XtraGrid.Columns.GridColumn();
            colCompRequerido = new DevExpress.XtraGrid.Columns.GridColumn();
            colCompExistencia = new DevExpress.XtraGrid.Columns.GridColumn();
            colCompFaltante = new DevExpress.XtraGrid.Columns.GridColumn();
            colCompCostoUnitario = new DevExpress.XtraGrid.Columns.GridColumn();
            lblComprar = new DevExpress.XtraEditors.LabelControl();
            panelFiltros.SuspendLayout();
            panelAcciones.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)split).BeginInit();
            split.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridProd).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewProd).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridComp).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewComp).BeginInit();
            SuspendLayout();
            // 
            // panelFiltros
            // 
            panelFiltros.AutoSize = true;
            panelFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            panelFiltros.Controls.Add(lblAlmPT);
            panelFiltros.Controls.Add(cboAlmPT);
            panelFiltros.Controls.Add(lblAlmIns);
            panelFiltros.Controls.Add(cboAlmIns);
            panelFiltros.Controls.Add(btnSugerir);
            panelFiltros.Dock = System.Windows.Forms.DockStyle.Top;
            panelFiltros.Location = new System.Drawing.Point(0, 0);
            panelFiltros.Name = "panelFiltros";
            panelFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 2);
            panelFiltros.Size = new System.Drawing.Size(1090, 40);
            panelFiltros.TabIndex = 0;
            // 
            // lblAlmPT
            // 
            lblAlmPT.Margin = new System.Windows.Forms.Padding(3, 9, 3, 3);
            lblAlmPT.Name = "lblAlmPT";
            lblAlmPT.TabIndex = 0;
            lblAlmPT.Text = "Almacén PT:";
            // 
            // cboAlmPT
            // 
            cboAlmPT.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            cboAlmPT.Margin = new System.Windows.Forms.Padding(3, 6, 12, 3);
            cboAlmPT.Name = "cboAlmPT";
            cboAlmPT.Size = new System.Drawing.Size(220, 21);
            cboAlmPT.TabIndex = 1;
            // 
            // lblAlmIns
            // 
            lblAlmIns.Margin = new System.Windows.Forms.Padding(3, 9, 3, 3);
            lblAlmIns.Name = "lblAlmIns";
            lblAlmIns.TabIndex = 2;
            lblAlmIns.Text = "Almacén insumos:";
            // 
            // cboAlmIns
            // 
            cboAlmIns.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            cboAlmIns.Margin = new System.Windows.Forms.Padding(3, 6, 12, 3);
            cboAlmIns.Name = "cboAlmIns";
            cboAlmIns.Size = new System.Drawing.Size(220, 21);
            cboAlmIns.TabIndex = 3;
            // 
            // btnSugerir
            // 
            btnSugerir.Name = "btnSugerir";
            btnSugerir.Size = new System.Drawing.Size(110, 28);
            btnSugerir.TabIndex = 4;
            btnSugerir.Text = "Sugerir";
            btnSugerir.Click += new System.EventHandler(BtnSugerir_Click);
            // 
            // panelAcciones
            // 
            panelAcciones.AutoSize = true;
            panelAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            panelAcciones.Controls.Add(btnCrearOrdenes);
            panelAcciones.Controls.Add(btnExportarPdf);
            panelAcciones.Controls.Add(btnExportarExcel);
            panelAcciones.Controls.Add(lblProvRespaldo);
            panelAcciones.Controls.Add(cboProveedor);
            panelAcciones.Controls.Add(btnGenerarOC);
            panelAcciones.Controls.Add(btnCerrar);
            panelAcciones.Dock = System.Windows.Forms.DockStyle.Bottom;
            panelAcciones.Location = new System.Drawing.Point(0, 556);
            panelAcciones.Name = "panelAcciones";
            panelAcciones.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            panelAcciones.Size = new System.Drawing.Size(1090, 44);
            panelAcciones.TabIndex = 2;
            // 
            // btnCrearOrdenes
            // 
            btnCrearOrdenes.Name = "btnCrearOrdenes";
            btnCrearOrdenes.Size = new System.Drawing.Size(200, 28);
            btnCrearOrdenes.TabIndex = 0;
            btnCrearOrdenes.Text = "Crear órdenes de lo sugerido";
            btnCrearOrdenes.Click += new System.EventHandler(BtnCrearOrdenes_Click);
            // 
            // btnExportarPdf
            // 
            btnExportarPdf.Name = "btnExportarPdf";
            btnExportarPdf.Size = new System.Drawing.Size(160, 28);
            btnExportarPdf.TabIndex = 1;
            btnExportarPdf.Text = "Exportar compras (PDF)";
            btnExportarPdf.Click += new System.EventHandler(BtnExportarPdf_Click);
            // 
            // btnExportarExcel
            // 
            btnExportarExcel.Name = "btnExportarExcel";
            btnExportarExcel.Size = new System.Drawing.Size(160, 28);
            btnExportarExcel.TabIndex = 2;
            btnExportarExcel.Text = "Exportar compras (Excel)";
            btnExportarExcel.Click += new System.EventHandler(BtnExportarExcel_Click);
            // 
            // lblProvRespaldo
            // 
            lblProvRespaldo.Margin = new System.Windows.Forms.Padding(12, 9, 3, 3);
            lblProvRespaldo.Name = "lblProvRespaldo";
            lblProvRespaldo.TabIndex = 3;
            lblProvRespaldo.Text = "Prov. respaldo:";
            lblProvRespaldo.ToolTip = "Proveedor a usar SOLO para los insumos que no tengan proveedor asignado en el artículo. Los demás se separan por su proveedor.";
            // 
            // cboProveedor
            // 
            cboProveedor.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            cboProveedor.Margin = new System.Windows.Forms.Padding(3, 6, 6, 3);
            cboProveedor.Name = "cboProveedor";
            cboProveedor.Size = new System.Drawing.Size(190, 21);
            cboProveedor.TabIndex = 4;
            // 
            // btnGenerarOC
            // 
            btnGenerarOC.Name = "btnGenerarOC";
            btnGenerarOC.Size = new System.Drawing.Size(170, 28);
            btnGenerarOC.TabIndex = 5;
            btnGenerarOC.Text = "Generar Orden de Compra";
            btnGenerarOC.Click += new System.EventHandler(BtnGenerarOC_Click);
            // 
            // btnCerrar
            // 
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(90, 28);
            btnCerrar.TabIndex = 6;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += new System.EventHandler(BtnCerrar_Click);
            // 
            // split
            // 
            split.Dock = System.Windows.Forms.DockStyle.Fill;
            split.Horizontal = false;
            split.Location = new System.Drawing.Point(0, 40);
            split.Name = "split";
            split.Panel1.Controls.Add(gridProd);
            split.Panel1.Controls.Add(lblProducir);
            split.Panel1.Text = "Panel1";
            split.Panel2.Controls.Add(gridComp);
            split.Panel2.Controls.Add(lblComprar);
            split.Panel2.Text = "Panel2";
            split.Size = new System.Drawing.Size(1090, 516);
            split.SplitterPosition = 250;
            split.TabIndex = 1;
            // 
            // gridProd
            // 
            gridProd.Dock = System.Windows.Forms.DockStyle.Fill;
            gridProd.Location = new System.Drawing.Point(0, 20);
            gridProd.MainView = viewProd;
            gridProd.Name = "gridProd";
            gridProd.Size = new System.Drawing.Size(1090, 230);
            gridProd.TabIndex = 1;
            gridProd.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewProd });
            // 
            // viewProd
            // 
            viewProd.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colProdClave, colProdNombre, colProdExistencia, colProdMinimo, colProdMaximo, colProdSugerido });
            viewProd.GridControl = gridProd;
            viewProd.Name = "viewProd";
            viewProd.OptionsBehavior.AutoPopulateColumns = false;
            viewProd.OptionsBehavior.Editable = false;
            viewProd.OptionsView.ShowGroupPanel = false;
            // 
            // colProdClave
            // 
            colProdClave.Caption = "Clave";
            colProdClave.FieldName = "Clave";
            colProdClave.Name = "colProdClave";
            colProdClave.Visible = true;
            colProdClave.VisibleIndex = 0;
            // 
            // colProdNombre
            // 
            colProdNombre.Caption = "Producto terminado";
            colProdNombre.FieldName = "Nombre";
            colProdNombre.Name = "colProdNombre";
            colProdNombre.Visible = true;
            colProdNombre.VisibleIndex = 1;
            // 
            // colProdExistencia
            // 
            colProdExistencia.Caption = "Existencia";
            colProdExistencia.DisplayFormat.FormatString = "#,##0.####";
            colProdExistencia.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colProdExistencia.FieldName = "Existencia";
            colProdExistencia.Name = "colProdExistencia";
            colProdExistencia.Visible = true;
            colProdExistencia.VisibleIndex = 2;
            // 
            // colProdMinimo
            // 
            colProdMinimo.Caption = "Mínimo";
            colProdMinimo.DisplayFormat.FormatString = "#,##0.####";
            colProdMinimo.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colProdMinimo.FieldName = "Minimo";
            colProdMinimo.Name = "colProdMinimo";
            colProdMinimo.Visible = true;
            colProdMinimo.VisibleIndex = 3;
            // 
            // colProdMaximo
            // 
            colProdMaximo.Caption = "Máximo";
            colProdMaximo.DisplayFormat.FormatString = "#,##0.####";
            colProdMaximo.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colProdMaximo.FieldName = "Maximo";
            colProdMaximo.Name = "colProdMaximo";
            colProdMaximo.Visible = true;
            colProdMaximo.VisibleIndex = 4;
            // 
            // colProdSugerido
            // 
            colProdSugerido.Caption = "Sugerido";
            colProdSugerido.DisplayFormat.FormatString = "#,##0.####";
            colProdSugerido.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colProdSugerido.FieldName = "Sugerido";
            colProdSugerido.Name = "colProdSugerido";
            colProdSugerido.Visible = true;
            colProdSugerido.VisibleIndex = 5;
            // 
            // lblProducir
            // 
            lblProducir.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            lblProducir.Appearance.Options.UseFont = true;
            lblProducir.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblProducir.Dock = System.Windows.Forms.DockStyle.Top;
            lblProducir.Location = new System.Drawing.Point(0, 0);
            lblProducir.Name = "lblProducir";
            lblProducir.Size = new System.Drawing.Size(1090, 20);
            lblProducir.TabIndex = 0;
            lblProducir.Text = "Producir (productos terminados bajo su mínimo):";
            // 
            // gridComp
            // 
            gridComp.Dock = System.Windows.Forms.DockStyle.Fill;
            gridComp.Location = new System.Drawing.Point(0, 20);
            gridComp.MainView = viewComp;
            gridComp.Name = "gridComp";
            gridComp.Size = new System.Drawing.Size(1090, 236);
            gridComp.TabIndex = 1;
            gridComp.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewComp });
            // 
            // viewComp
            // 
            viewComp.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colCompClave, colCompNombre, colCompRequerido, colCompExistencia, colCompFaltante, colCompCostoUnitario });
            viewComp.GridControl = gridComp;
            viewComp.Name = "viewComp";
            viewComp.OptionsBehavior.AutoPopulateColumns = false;
            viewComp.OptionsBehavior.Editable = false;
            viewComp.OptionsView.ShowGroupPanel = false;
            // 
            // colCompClave
            // 
            colCompClave.Caption = "Clave";
            colCompClave.FieldName = "Clave";
            colCompClave.Name = "colCompClave";
            colCompClave.Visible = true;
            colCompClave.VisibleIndex = 0;
            // 
            // colCompNombre
            // 
            colCompNombre.Caption = "Insumo";
            colCompNombre.FieldName = "Nombre";
            colCompNombre.Name = "colCompNombre";
            colCompNombre.Visible = true;
            colCompNombre.VisibleIndex = 1;
            // 
            // colCompRequerido
            // 
            colCompRequerido.Caption = "Requerido";
            colCompRequerido.DisplayFormat.FormatString = "#,##0.####";
            colCompRequerido.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colCompRequerido.FieldName = "Requerido";
            colCompRequerido.Name = "colCompRequerido";
            colCompRequerido.Visible = true;
            colCompRequerido.VisibleIndex = 2;
            // 
            // colCompExistencia
            // 
            colCompExistencia.Caption = "Existencia";
            colCompExistencia.DisplayFormat.FormatString = "#,##0.####";
            colCompExistencia.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colCompExistencia.FieldName = "Existencia";
            colCompExistencia.Name = "colCompExistencia";
            colCompExistencia.Visible = true;
            colCompExistencia.VisibleIndex = 3;
            // 
            // colCompFaltante
            // 
            colCompFaltante.Caption = "Faltante";
            colCompFaltante.DisplayFormat.FormatString = "#,##0.####";
            colCompFaltante.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colCompFaltante.FieldName = "Faltante";
            colCompFaltante.Name = "colCompFaltante";
            colCompFaltante.Visible = true;
            colCompFaltante.VisibleIndex = 4;
            // 
            // colCompCostoUnitario
            // 
            colCompCostoUnitario.Caption = "Último costo";
            colCompCostoUnitario.DisplayFormat.FormatString = "N2";
            colCompCostoUnitario.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colCompCostoUnitario.FieldName = "CostoUnitario";
            colCompCostoUnitario.Name = "colCompCostoUnitario";
            colCompCostoUnitario.Visible = true;
            colCompCostoUnitario.VisibleIndex = 5;
            // 
            // lblComprar
            // 
            lblComprar.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            lblComprar.Appearance.Options.UseFont = true;
            lblComprar.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblComprar.Dock = System.Windows.Forms.DockStyle.Top;
            lblComprar.Location = new System.Drawing.Point(0, 0);
            lblComprar.Name = "lblComprar";
            lblComprar.Size = new System.Drawing.Size(1090, 20);
            lblComprar.TabIndex = 0;
            lblComprar.Text = "Comprar insumos (faltante para producir lo sugerido):";
            // 
            // FrmSugerenciaProduccion
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = btnCerrar;
            ClientSize = new System.Drawing.Size(1090, 600);
            Controls.Add(split);
            Controls.Add(panelAcciones);
            Controls.Add(panelFiltros);
            Name = "FrmSugerenciaProduccion";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Planeación de producción (MRP ligero)";
            Load += new System.EventHandler(FrmSugerenciaProduccion_Load);
            panelFiltros.ResumeLayout(false);
            panelFiltros.PerformLayout();
            panelAcciones.ResumeLayout(false);
            panelAcciones.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)split).EndInit();
            split.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridProd).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewProd).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridComp).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewComp).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
