/*
 * Builds a sales-profit statistics window that lists profit per article sold in a date range,
 * draws sales against cost, and squares gross profit with the period's expenses to show net
 * profit. The constructor builds the designer controls and adds a bar for costing method and
 * warehouse. It then sets the default period and chart type, and the Load event attaches the store
 * filter and fills the cascading lookups. Consultar validates the dates and hands off to
 * CargarDatos, which resolves the schema, assembles SQL from UtilidadVentasSql plus filter
 * clauses, and fills the grid. CargarDatos then redraws the chart and refreshes the net-profit
 * panel and status bar. The result is cached in _dtActual, which the chart-type, PDF and email
 * handlers reuse without querying again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Mask;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraCharts;
using DevExpress.Utils;
using IxriZo.Articulos;
using IxriZo.Configuracion;
using IxriZo.Core.Compras;
using IxriZo.Core.Gastos;
using IxriZo.Core.Inventario;
using IxriZo.Gastos;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Reportes;
using IxriZo.Ventas;

namespace IxriZo.Consultas.Estadisticas
{
    public class EstadisticaUtilVentasFrm : XtraForm
    {
        /// <summary>
        /// Last query result; stays null until a query succeeds, and the chart-type, PDF and email
        /// handlers require it to have rows.
        /// </summary>
        private DataTable? _dtActual;
        /// <summary>
        /// True when the last query ran in fast mode over the sold-pieces view; it decides grid
        /// formatting and the status summary.
        /// </summary>
        private bool _conVistaPiezas;
        /// <summary>
        /// Copied from the resolved SQL's HayCosto inside CargarDatos, just before
        /// ActualizarUtilidadNeta reads it, so it must be set first.
        /// </summary>
        private bool _hayCosto;
        /// <summary>
        /// Created in InicializarSelectorAlmacen; null! only silences nullable warnings until then,
        /// like the store filter assigned in the Load handler.
        /// </summary>
        private LookUpEdit _lkpAlmacen = null!;
        private CheckedComboBoxEdit _lkpTiendas = null!;
        private DevExpress.XtraEditors.ComboBoxEdit _cboMetodoCosto = null!;

        private System.ComponentModel.IContainer? components = null;
        private PanelControl panelControl1 = null!;
        private LabelControl lblDesde = null!;
        private DateEdit dtpDesde = null!;
        private LabelControl lblHasta = null!;
        private DateEdit dtpHasta = null!;
        private LabelControl lblTienda = null!;
        private LookUpEdit lkpTienda = null!;
        private LabelControl lblFamilia = null!;
        private LookUpEdit lkpFamilia = null!;
        private LabelControl lblSubfamilia = null!;
        private LookUpEdit lkpSubfamilia = null!;
        private LabelControl lblCategoria = null!;
        private LookUpEdit lkpCategoria = null!;
        private LabelControl lblArticulo = null!;
        private LookUpEdit lkpArticulo = null!;
        private LabelControl lblCaja = null!;
        private CheckedComboBoxEdit cboCajas = null!;
        private LabelControl lblCajero = null!;
        private CheckedComboBoxEdit cboCajeros = null!;
        private LabelControl lblVendedor = null!;
        private CheckedComboBoxEdit cboVendedores = null!;
        private LabelControl lblTipoGrafica = null!;
        private ComboBoxEdit cmbTipoGrafica = null!;
        private SimpleButton btnConsultar = null!;
        private SimpleButton btnExportar = null!;
        private SimpleButton btnExportarPdf = null!;
        private SimpleButton btnEnviarCorreo = null!;
        private SimpleButton btnCerrar = null!;
        private SplitContainerControl splitContainerControl1 = null!;
        private GroupControl groupControl1 = null!;
        private DevExpress.XtraGrid.GridControl gridControl1 = null!;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1 = null!;
        private GroupControl groupControl2 = null!;
        private ChartControl chartControl1 = null!;
        private DevExpress.XtraBars.BarManager barManager1 = null!;
        private DevExpress.XtraBars.Bar bar1 = null!;
        private DevExpress.XtraBars.BarStaticItem labelInfo = null!;
        private DevExpress.XtraBars.BarDockControl barDockControlTop = null!;
        private DevExpress.XtraBars.BarDockControl barDockControlBottom = null!;
        private DevExpress.XtraBars.BarDockControl barDockControlLeft = null!;
        private DevExpress.XtraBars.BarDockControl barDockControlRight = null!;

        // --- SELECTOR DE MÉTODO DE COSTEO -------------------------------------
        // El reporte valoriza el costo de lo vendido con el método elegido aquí.
        // Por defecto es el del sistema; se puede cambiar aquí solo para consultar y el cambio
        // NO se persiste.
        private MetodoCosteo MetodoElegido()
        {
            // An empty label means the combo has not been built or filled yet, so the system-wide
            // method is used; otherwise the shown label is parsed, e.g. "PEPS".
            var etiqueta = _cboMetodoCosto?.Text ?? string.Empty;
            return etiqueta.Length > 0
                ? MetodoCosteoHelper.Parse(etiqueta)
                : IxriZo.Inventario.CosteoService.MetodoActual();
        }

        // --- SELECTOR DE ALMACÉN ----------------------------------------------
        // Almacén con el que se costea. Sin almacén → consolidado.
        private void InicializarSelectorAlmacen()
        {
            // A 40-pixel row docked at the top that holds the costing-method combo and the
            // warehouse lookup.
            var fila = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = TemaTouch.Fondo };
            fila.Controls.Add(new LabelControl { Text = "Costear con:", Left = 10, Top = 12, AutoSize = true });

            _cboMetodoCosto = new DevExpress.XtraEditors.ComboBoxEdit { Left = 90, Top = 5, Width = 130 };
            // With the text editor disabled the user can only pick one of the three labels, so
            // Text always matches an item after the preselection below.
            _cboMetodoCosto.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cboMetodoCosto.Properties.Items.AddRange(new object[] { "Promedio", "Último", "PEPS" });
            // Preselects the label of the current system method; any method other than Ultimo or
            // Peps shows as "Promedio".
            _cboMetodoCosto.Text = IxriZo.Inventario.CosteoService.MetodoActual() switch
            {
                MetodoCosteo.Ultimo => "Último",
                MetodoCosteo.Peps => "PEPS",
                _ => "Promedio"
            };
            fila.Controls.Add(_cboMetodoCosto);

            fila.Controls.Add(new LabelControl { Text = "Almacén (costo):", Left = 240, Top = 12, AutoSize = true });
            _lkpAlmacen = new LookUpEdit { Left = 335, Top = 5, Width = 260 };
            _lkpAlmacen.Properties.NullText = "(Todos / Consolidado)";
            _lkpAlmacen.Properties.ShowHeader = false;
            try
            {
                // The connection is scoped to this try block and is disposed as soon as the
                // warehouse list is read.
                using var cn = SqlConnectionFactory.OpenNew(
                    "InicializarSelectorAlmacen",
                    "C:\\ixrizo-inst\\IxriZo\\Consultas\\Estadisticas\\EstadisticaUtilVentasFrm.cs");
                var dt = new DataTable();
                // Only active warehouses are listed, a null Activo counting as active; a null name
                // becomes an empty string so sorting and display do not fail.
                new SqlDataAdapter(
                    "SELECT IdAlmacen, ISNULL(Nombre,'') AS Nombre FROM dbo.Almacenes WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cn)
                    .Fill(dt);
                _lkpAlmacen.Properties.DataSource = dt;
                _lkpAlmacen.Properties.DisplayMember = "Nombre";
                _lkpAlmacen.Properties.ValueMember = "IdAlmacen";
                _lkpAlmacen.Properties.Columns.Clear();
                _lkpAlmacen.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Almacén", 220));
            }
            catch { /* sin almacenes → consolidado */ }
            fila.Controls.Add(_lkpAlmacen);

            Controls.Add(fila);
            // Barra encima de la tabla.
            ConsultaVistasLayoutHelper.AcomodarBarraEncimaDeLaTabla(this, fila, gridControl1);
        }

        /// <summary>
        /// InitializeComponent must run first because the selector bar is positioned against
        /// gridControl1 and the date and chart editors must already exist.
        /// </summary>
        public EstadisticaUtilVentasFrm()
        {
            InitializeComponent();
            ConsultaVistasLayoutHelper.Attach(this);
            InicializarSelectorAlmacen();
            InicializarFechas();
            InicializarTipoGrafica();

            // Store filter and lookups load on Load rather than here; the EditValueChanged
            // handlers below are attached after InicializarTipoGrafica, so its SelectedIndex
            // assignment does not trigger a redraw.
            this.Load           += (_, __) => { _lkpTiendas = FiltroTiendas.Adjuntar(this); InicializarFiltros(); };
            lkpFamilia.EditValueChanged    += lkpFamilia_EditValueChanged;
            lkpSubfamilia.EditValueChanged += lkpSubfamilia_EditValueChanged;
            lkpCategoria.EditValueChanged  += lkpCategoria_EditValueChanged;
            cmbTipoGrafica.EditValueChanged += cmbTipoGrafica_EditValueChanged;
        }

        /// <summary>
        /// Only the components container is disposed here; child controls are released through the
        /// base form's disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out four rows in the top panel (period and store, article hierarchy, cash-register,
        /// cashier and seller checked combos, chart type and buttons), a split area with the grid
        /// left and chart right, and a status bar whose labelInfo text CargarDatos overwrites.
        /// </summary>
        private void InitializeComponent()
        {
            panelControl1 = new PanelControl();
            lblDesde = new LabelControl();
            dtpDesde = new DateEdit();
            lblHasta = new LabelControl();
            dtpHasta = new DateEdit();
            lblTienda = new LabelControl();
            lkpTienda = new LookUpEdit();
            lblFamilia = new LabelControl();
            lkpFamilia = new LookUpEdit();
            lblSubfamilia = new LabelControl();
            lkpSubfamilia = new LookUpEdit();
            lblCategoria = new LabelControl();
            lkpCategoria = new LookUpEdit();
            lblArticulo = new LabelControl();
            lkpArticulo = new LookUpEdit();
            lblCaja = new LabelControl();
            cboCajas = new CheckedComboBoxEdit();
            lblCajero = new LabelControl();
            cboCajeros = new CheckedComboBoxEdit();
            lblVendedor = new LabelControl();
            cboVendedores = new CheckedComboBoxEdit();
            lblTipoGrafica = new LabelControl();
            cmbTipoGrafica = new ComboBoxEdit();
            btnConsultar = new SimpleButton();
            btnExportar = new SimpleButton();
            btnExportarPdf = new SimpleButton();
            btnEnviarCorreo = new SimpleButton();
            btnCerrar = new SimpleButton();
            splitContainerControl1 = new SplitContainerControl();
            groupControl1 = new GroupControl();
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            groupControl2 = new GroupControl();
            chartControl1 = new ChartControl();
            barManager1 = new DevExpress.XtraBars.BarManager();
            bar1 = new DevExpress.XtraBars.Bar();
            labelInfo = new DevExpress.XtraBars.BarStaticItem();
            barDockControlTop = new DevExpress.XtraBars.BarDockControl();
            barDockControlBottom = new DevExpress.XtraBars.BarDockControl();
            barDockControlLeft = new DevExpress.XtraBars.BarDockControl();
            barDockControlRight = new DevExpress.XtraBars.BarDockControl();

            ((System.ComponentModel.ISupportInitialize)panelControl1).BeginInit();
            panelControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dtpDesde.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtpHasta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpTienda.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpFamilia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpSubfamilia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpCategoria.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpArticulo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cboCajas.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cboCajeros.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cboVendedores.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbTipoGrafica.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)splitContainerControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)splitContainerControl1.Panel1).BeginInit();
            splitContainerControl1.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)splitContainerControl1.Panel2).BeginInit();
            splitContainerControl1.Panel2.SuspendLayout();
            splitContainerControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)groupControl1).BeginInit();
            groupControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)groupControl2).BeginInit();
            groupControl2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)chartControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)barManager1).BeginInit();
            SuspendLayout();

            // panelControl1
            panelControl1.Controls.Add(btnCerrar);
            panelControl1.Controls.Add(btnEnviarCorreo);
            panelControl1.Controls.Add(btnExportarPdf);
            panelControl1.Controls.Add(btnExportar);
            panelControl1.Controls.Add(btnConsultar);
            panelControl1.Controls.Add(lblTipoGrafica);
            panelControl1.Controls.Add(cmbTipoGrafica);
            panelControl1.Controls.Add(lblDesde);
            panelControl1.Controls.Add(dtpDesde);
            panelControl1.Controls.Add(lblHasta);
            panelControl1.Controls.Add(dtpHasta);
            panelControl1.Controls.Add(lblTienda);
            panelControl1.Controls.Add(lkpTienda);
            panelControl1.Controls.Add(lblFamilia);
            panelControl1.Controls.Add(lkpFamilia);
            panelControl1.Controls.Add(lblSubfamilia);
            panelControl1.Controls.Add(lkpSubfamilia);
            panelControl1.Controls.Add(lblCategoria);
            panelControl1.Controls.Add(lkpCategoria);
            panelControl1.Controls.Add(lblArticulo);
            panelControl1.Controls.Add(lkpArticulo);
            panelControl1.Controls.Add(lblCaja);
            panelControl1.Controls.Add(cboCajas);
            panelControl1.Controls.Add(lblCajero);
            panelControl1.Controls.Add(cboCajeros);
            panelControl1.Controls.Add(lblVendedor);
            panelControl1.Controls.Add(cboVendedores);
            panelControl1.Dock = DockStyle.Top;
            panelControl1.Location = new System.Drawing.Point(0, 0);
            panelControl1.Name = "panelControl1";
            panelControl1.Size = new System.Drawing.Size(1200, 153);
            panelControl1.TabIndex = 0;

            // Fila 1: Desde/Hasta/Tienda
            lblDesde.Location = new System.Drawing.Point(12, 21);
            lblDesde.Name = "lblDesde";
            lblDesde.TabIndex = 0;
            lblDesde.Text = "Desde:";

            this.dtpDesde.EditValue = null;
            dtpDesde.Location = new System.Drawing.Point(58, 17);
            dtpDesde.Name = "dtpDesde";
            dtpDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtpDesde.Properties.CalendarTimeEditing = DefaultBoolean.False;
            dtpDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtpDesde.Properties.DisplayFormat.FormatType   = FormatType.DateTime;
            dtpDesde.Properties.EditFormat.FormatString    = "dd/MM/yyyy";
            dtpDesde.Properties.EditFormat.FormatType      = FormatType.DateTime;
            dtpDesde.Properties.Mask.EditMask = "dd/MM/yyyy";
            dtpDesde.Properties.Mask.MaskType = MaskType.DateTime;
            dtpDesde.Size     = new System.Drawing.Size(118, 20);
            dtpDesde.TabIndex = 1;

            lblHasta.Location = new System.Drawing.Point(188, 21);
            lblHasta.Name = "lblHasta";
            lblHasta.TabIndex = 2;
            lblHasta.Text = "Hasta:";

            this.dtpHasta.EditValue = null;
            dtpHasta.Location = new System.Drawing.Point(232, 17);
            dtpHasta.Name = "dtpHasta";
            dtpHasta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtpHasta.Properties.CalendarTimeEditing = DefaultBoolean.False;
            dtpHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtpHasta.Properties.DisplayFormat.FormatType   = FormatType.DateTime;
            dtpHasta.Properties.EditFormat.FormatString    = "dd/MM/yyyy";
            dtpHasta.Properties.EditFormat.FormatType      = FormatType.DateTime;
            dtpHasta.Properties.Mask.EditMask = "dd/MM/yyyy";
            dtpHasta.Properties.Mask.MaskType = MaskType.DateTime;
            dtpHasta.Size     = new System.Drawing.Size(118, 20);
            dtpHasta.TabIndex = 3;

            lblTienda.Location = new System.Drawing.Point(367, 21);
            lblTienda.Name = "lblTienda";
            lblTienda.TabIndex = 4;
            lblTienda.Text = "Tienda:";

            lkpTienda.Location = new System.Drawing.Point(415, 17);
            lkpTienda.Name = "lkpTienda";
            lkpTienda.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpTienda.Properties.NullText = "(Todas)";
            lkpTienda.Properties.ShowHeader = false;
            lkpTienda.Size     = new System.Drawing.Size(175, 20);
            lkpTienda.TabIndex = 5;

            // Fila 2: Familia/Subfamilia/Categoría/Artículo
            lblFamilia.Location = new System.Drawing.Point(12, 56);
            lblFamilia.Name = "lblFamilia";
            lblFamilia.TabIndex = 6;
            lblFamilia.Text = "Familia:";

            lkpFamilia.Location = new System.Drawing.Point(62, 52);
            lkpFamilia.Name = "lkpFamilia";
            lkpFamilia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpFamilia.Properties.NullText = "(Todas)";
            lkpFamilia.Properties.ShowHeader = false;
            lkpFamilia.Size     = new System.Drawing.Size(155, 20);
            lkpFamilia.TabIndex = 7;

            lblSubfamilia.Location = new System.Drawing.Point(232, 56);
            lblSubfamilia.Name = "lblSubfamilia";
            lblSubfamilia.TabIndex = 8;
            lblSubfamilia.Text = "Subfamilia:";

            lkpSubfamilia.Location = new System.Drawing.Point(298, 52);
            lkpSubfamilia.Name = "lkpSubfamilia";
            lkpSubfamilia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpSubfamilia.Properties.NullText = "(Todas)";
            lkpSubfamilia.Properties.ShowHeader = false;
            lkpSubfamilia.Size     = new System.Drawing.Size(155, 20);
            lkpSubfamilia.TabIndex = 9;

            lblCategoria.Location = new System.Drawing.Point(468, 56);
            lblCategoria.Name = "lblCategoria";
            lblCategoria.TabIndex = 10;
            lblCategoria.Text = "Categoría:";

            lkpCategoria.Location = new System.Drawing.Point(528, 52);
            lkpCategoria.Name = "lkpCategoria";
            lkpCategoria.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpCategoria.Properties.NullText = "(Todas)";
            lkpCategoria.Properties.ShowHeader = false;
            lkpCategoria.Size     = new System.Drawing.Size(155, 20);
            lkpCategoria.TabIndex = 11;

            lblArticulo.Location = new System.Drawing.Point(698, 56);
            lblArticulo.Name = "lblArticulo";
            lblArticulo.TabIndex = 12;
            lblArticulo.Text = "Artículo:";

            lkpArticulo.Location = new System.Drawing.Point(748, 52);
            lkpArticulo.Name = "lkpArticulo";
            lkpArticulo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpArticulo.Properties.NullText = "(Todos)";
            lkpArticulo.Properties.ShowHeader = false;
            lkpArticulo.Size     = new System.Drawing.Size(205, 20);
            lkpArticulo.TabIndex = 13;

            // Fila 3 — filtros de Ventas (checked combos); las cajas, cajeros y vendedores se
            // cargan con ReporteFiltros.
            lblCaja.Location = new System.Drawing.Point(12, 91);
            lblCaja.Name = "lblCaja";
            lblCaja.TabIndex = 21;
            lblCaja.Text = "Caja:";

            cboCajas.Location = new System.Drawing.Point(62, 87);
            cboCajas.Name = "cboCajas";
            cboCajas.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboCajas.Size     = new System.Drawing.Size(155, 20);
            cboCajas.TabIndex = 22;

            lblCajero.Location = new System.Drawing.Point(232, 91);
            lblCajero.Name = "lblCajero";
            lblCajero.TabIndex = 23;
            lblCajero.Text = "Cajero:";

            cboCajeros.Location = new System.Drawing.Point(298, 87);
            cboCajeros.Name = "cboCajeros";
            cboCajeros.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboCajeros.Size     = new System.Drawing.Size(155, 20);
            cboCajeros.TabIndex = 24;

            lblVendedor.Location = new System.Drawing.Point(468, 91);
            lblVendedor.Name = "lblVendedor";
            lblVendedor.TabIndex = 25;
            lblVendedor.Text = "Vendedor:";

            cboVendedores.Location = new System.Drawing.Point(528, 87);
            cboVendedores.Name = "cboVendedores";
            cboVendedores.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboVendedores.Size     = new System.Drawing.Size(155, 20);
            cboVendedores.TabIndex = 26;

            // Fila 4: Tipo gráfica / botones
            lblTipoGrafica.Location = new System.Drawing.Point(12, 126);
            lblTipoGrafica.Name = "lblTipoGrafica";
            lblTipoGrafica.TabIndex = 14;
            lblTipoGrafica.Text = "Tipo gráfica:";

            cmbTipoGrafica.Location = new System.Drawing.Point(90, 122);
            cmbTipoGrafica.Name = "cmbTipoGrafica";
            cmbTipoGrafica.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cmbTipoGrafica.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cmbTipoGrafica.Size     = new System.Drawing.Size(145, 20);
            cmbTipoGrafica.TabIndex = 15;

            btnConsultar.Location = new System.Drawing.Point(250, 122);
            btnConsultar.Name     = "btnConsultar";
            btnConsultar.Size     = new System.Drawing.Size(110, 28);
            btnConsultar.TabIndex = 16;
            btnConsultar.Text     = "Consultar";
            btnConsultar.Click   += btnConsultar_Click;

            btnExportar.Location = new System.Drawing.Point(370, 122);
            btnExportar.Name     = "btnExportar";
            btnExportar.Size     = new System.Drawing.Size(120, 28);
            btnExportar.TabIndex = 17;
            btnExportar.Text     = "Exportar Excel";
            btnExportar.Click   += btnExportar_Click;

            btnExportarPdf.Location = new System.Drawing.Point(500, 122);
            btnExportarPdf.Name     = "btnExportarPdf";
            btnExportarPdf.Size     = new System.Drawing.Size(110, 28);
            btnExportarPdf.TabIndex = 18;
            btnExportarPdf.Text     = "Exportar PDF";
            btnExportarPdf.Click   += btnExportarPdf_Click;

            btnEnviarCorreo.Location = new System.Drawing.Point(620, 122);
            btnEnviarCorreo.Name     = "btnEnviarCorreo";
            btnEnviarCorreo.Size     = new System.Drawing.Size(140, 28);
            btnEnviarCorreo.TabIndex = 19;
            btnEnviarCorreo.Text     = "Enviar por correo";
            btnEnviarCorreo.Click   += btnEnviarCorreo_Click;

            btnCerrar.Anchor   = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            btnCerrar.Location = new System.Drawing.Point(1070, 122);
            btnCerrar.Name     = "btnCerrar";
            btnCerrar.Size     = new System.Drawing.Size(120, 28);
            btnCerrar.TabIndex = 20;
            btnCerrar.Text     = "Cerrar";
            btnCerrar.Click   += btnCerrar_Click;

            // splitContainerControl1
            splitContainerControl1.Panel1.Controls.Add(groupControl1);
            splitContainerControl1.Panel1.Text = "Panel1";
            splitContainerControl1.Panel2.Controls.Add(groupControl2);
            splitContainerControl1.Panel2.Text = "Panel2";
            splitContainerControl1.SplitterPosition = 500;
            splitContainerControl1.Dock = DockStyle.Fill;
            splitContainerControl1.Location = new System.Drawing.Point(0, 153);
            splitContainerControl1.Name = "splitContainerControl1";
            splitContainerControl1.Size = new System.Drawing.Size(1200, 427);
            splitContainerControl1.TabIndex = 1;

            // groupControl1
            groupControl1.Controls.Add(gridControl1);
            groupControl1.Dock = DockStyle.Fill;
            groupControl1.Location = new System.Drawing.Point(0, 0);
            groupControl1.Name = "groupControl1";
            groupControl1.Size = new System.Drawing.Size(500, 462);
            groupControl1.TabIndex = 0;
            groupControl1.Text = "Utilidad por Artículo Vendido";

            // gridControl1
            gridControl1.Dock = DockStyle.Fill;
            gridControl1.Location = new System.Drawing.Point(2, 23);
            gridControl1.MainView = gridView1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new System.Drawing.Size(496, 437);
            gridControl1.TabIndex = 0;
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });

            // gridView1
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsView.ShowGroupPanel = false;

            // groupControl2
            groupControl2.Controls.Add(chartControl1);
            groupControl2.Dock = DockStyle.Fill;
            groupControl2.Location = new System.Drawing.Point(0, 0);
            groupControl2.Name = "groupControl2";
            groupControl2.Size = new System.Drawing.Size(690, 462);
            groupControl2.TabIndex = 0;
            groupControl2.Text = "Gráfica: Total Vendido vs Total Costo";

            // chartControl1
            chartControl1.Dock = DockStyle.Fill;
            chartControl1.Legend.Name = "Default Legend";
            chartControl1.Location = new System.Drawing.Point(2, 23);
            chartControl1.Name = "chartControl1";
            chartControl1.SeriesSerializable = new DevExpress.XtraCharts.Series[0];
            chartControl1.Size = new System.Drawing.Size(686, 437);
            chartControl1.TabIndex = 0;

            // barManager1 / bar1 / labelInfo
            barManager1.Bars.AddRange(new DevExpress.XtraBars.Bar[] { bar1 });
            barManager1.DockControls.Add(barDockControlTop);
            barManager1.DockControls.Add(barDockControlBottom);
            barManager1.DockControls.Add(barDockControlLeft);
            barManager1.DockControls.Add(barDockControlRight);
            barManager1.Form = this;
            barManager1.Items.AddRange(new DevExpress.XtraBars.BarItem[] { labelInfo });
            barManager1.MaxItemId = 1;
            barManager1.StatusBar = bar1;

            bar1.BarName = "Status bar";
            bar1.CanDockStyle = DevExpress.XtraBars.BarCanDockStyle.Bottom;
            bar1.DockCol = 0;
            bar1.DockRow = 0;
            bar1.DockStyle = DevExpress.XtraBars.BarDockStyle.Bottom;
            bar1.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[] {
                new DevExpress.XtraBars.LinkPersistInfo(labelInfo) });
            bar1.OptionsBar.AllowQuickCustomization = false;
            bar1.OptionsBar.DrawDragBorder          = false;
            bar1.OptionsBar.UseWholeRow             = true;
            bar1.Text = "Status bar";

            labelInfo.Caption = "Seleccione un período y presione Consultar";
            labelInfo.Id      = 0;
            labelInfo.Name    = "labelInfo";

            barDockControlTop.CausesValidation = false;
            barDockControlTop.Dock     = DockStyle.Top;
            barDockControlTop.Location = new System.Drawing.Point(0, 0);
            barDockControlTop.Manager  = barManager1;
            barDockControlTop.Size     = new System.Drawing.Size(1200, 0);

            barDockControlBottom.CausesValidation = false;
            barDockControlBottom.Dock     = DockStyle.Bottom;
            barDockControlBottom.Location = new System.Drawing.Point(0, 606);
            barDockControlBottom.Manager  = barManager1;
            barDockControlBottom.Size     = new System.Drawing.Size(1200, 26);

            barDockControlLeft.CausesValidation = false;
            barDockControlLeft.Dock     = DockStyle.Left;
            barDockControlLeft.Location = new System.Drawing.Point(0, 0);
            barDockControlLeft.Manager  = barManager1;
            barDockControlLeft.Size     = new System.Drawing.Size(0, 632);

            barDockControlRight.CausesValidation = false;
            barDockControlRight.Dock     = DockStyle.Right;
            barDockControlRight.Location = new System.Drawing.Point(1200, 0);
            barDockControlRight.Manager  = barManager1;
            barDockControlRight.Size     = new System.Drawing.Size(0, 632);

            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode       = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize          = new System.Drawing.Size(1200, 606);

            this.Controls.Add(splitContainerControl1);
            this.Controls.Add(panelControl1);
            this.Controls.Add(barDockControlLeft);
            this.Controls.Add(barDockControlRight);
            this.Controls.Add(barDockControlBottom);
            this.Controls.Add(barDockControlTop);
            this.Name          = "EstadisticaUtilVentasFrm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text          = "Estadística: Utilidad por Ventas";

            ((System.ComponentModel.ISupportInitialize)panelControl1).EndInit();
            panelControl1.ResumeLayout(false);
            panelControl1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dtpDesde.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtpHasta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpTienda.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpFamilia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpSubfamilia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpCategoria.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpArticulo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cboCajas.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cboCajeros.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cboVendedores.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbTipoGrafica.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)splitContainerControl1.Panel1).EndInit();
            splitContainerControl1.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitContainerControl1.Panel2).EndInit();
            splitContainerControl1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitContainerControl1).EndInit();
            splitContainerControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)groupControl1).EndInit();
            groupControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ((System.ComponentModel.ISupportInitialize)groupControl2).EndInit();
            groupControl2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)chartControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)barManager1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Default period runs from the first of the current month to today; if Ahora falls on the
        /// 17th, the range is days 1 through 17 and the status shows 17 days.
        /// </summary>
        private void InicializarFechas()
        {
            var ahora = HorarioSistema.Ahora();
            dtpDesde.EditValue = new DateTime(ahora.Year, ahora.Month, 1);
            dtpHasta.EditValue = ahora.Date;
        }

        private void InicializarTipoGrafica()
        {
            // These labels must match the strings GetViewType switches on; index 0 makes bar
            // charts the default.
            cmbTipoGrafica.Properties.Items.AddRange(new[] { "Barras", "Líneas", "Áreas", "Pastel" });
            cmbTipoGrafica.SelectedIndex = 0;
        }

        private void btnConsultar_Click(object sender, EventArgs e)
        {
            // A cleared date editor yields a null EditValue, so both ends are required before any
            // database work starts.
            if (dtpDesde.EditValue == null || dtpHasta.EditValue == null)
            {
                XtraMessageBox.Show("Seleccione el período Desde y Hasta.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Time parts are dropped so the range compares whole days.
            var desde = Convert.ToDateTime(dtpDesde.EditValue).Date;
            var hasta = Convert.ToDateTime(dtpHasta.EditValue).Date;

            // Equal dates are allowed and give a one-day period.
            if (desde > hasta)
            {
                XtraMessageBox.Show("La fecha Desde no puede ser mayor que Hasta.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            CargarDatos(desde, hasta);
        }

        /// <summary>
        /// Runs the whole query cycle on one connection: schema, store check, SQL resolution,
        /// filters, execution, then grid, chart, net-profit panel and status, in that order.
        /// </summary>
        private void CargarDatos(DateTime desde, DateTime hasta)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew(
                    "CargarDatos",
                    "C:\\ixrizo-inst\\IxriZo\\Consultas\\Estadisticas\\EstadisticaUtilVentasFrm.cs");

                // The schema map supplies the real table and column names that every dynamic SQL
                // fragment in this form is built from.
                var schema = EstadisticasSchemaHelper.Build(cn);

                // Filtro de tiendas marcadas; si se niega, no se muestra nada.
                if (FiltroTiendas.AvisarSiNiega(this, FiltroTiendas.Aplicar(schema, _lkpTiendas)))
                {
                    // When the checked-store filter denies access, only the grid source is cleared
                    // and the method returns before building any query.
                    gridControl1.DataSource = null;
                    return;
                }
                // Almacén elegido (null = consolidado). Controla las queries Y el costeo.
                int? idAlmacen = _lkpAlmacen?.EditValue == null || _lkpAlmacen.EditValue == DBNull.Value
                    ? (int?)null
                    : Convert.ToInt32(_lkpAlmacen.EditValue);

                // Resolver receives the chosen costing method and whether a single warehouse is
                // fixed; its result carries the cost columns, tax availability, view eligibility
                // and HayCosto used below.
                var r = UtilidadVentasSql.Resolver(cn, schema, MetodoElegido(), idAlmacen.HasValue);
                var detalleCostoCol  = r.DetalleCostoCol;
                var articulosCostoCol = r.ArticulosCostoCol;
                var hayImpuestos      = r.HayImpuestos;

                // Each lookup value becomes an int? through Val; null means that filter is not
                // applied.
                var idTienda    = Val(lkpTienda.EditValue);
                var idFamilia   = Val(lkpFamilia.EditValue);
                var idSubfamilia= Val(lkpSubfamilia.EditValue);
                var idCategoria = Val(lkpCategoria.EditValue);
                var idArticulo  = Val(lkpArticulo.EditValue);

                // The clause is written against alias "a", so the SQL from Armar has to expose the
                // articles table under that alias for it to bind.
                var filtroArticulo = ConstruirFiltroArticulo(schema, "a", idFamilia, idSubfamilia, idCategoria, idArticulo);
                // An empty condition list gives an empty string, so no dangling AND reaches the
                // query.
                var andArticulo    = string.IsNullOrWhiteSpace(filtroArticulo) ? "" : $"AND {filtroArticulo}";

                var andTienda = "";
                // The store condition is added only when the schema has a store column on sales;
                // the @IdTienda parameter is still supplied later whenever a store is picked.
                if (idTienda.HasValue && !string.IsNullOrEmpty(schema.VentasTiendaIdCol))
                    andTienda = $"AND v.[{schema.VentasTiendaIdCol}] = @IdTienda";

                // Filtros de caja/cajero/vendedor.
                var andCaja      = ReporteFiltros.ColExiste(cn, "Ventas", "IdCaja")
                    ? ReporteFiltros.InClause("v.IdCaja", ReporteFiltros.Seleccionados(cboCajas)) : "";
                // Cashier filtering on IdUsuario is not guarded by a column check, unlike the
                // register and seller filters, whose columns may not exist in every database.
                var andCajero    = ReporteFiltros.InClause("v.IdUsuario", ReporteFiltros.Seleccionados(cboCajeros));
                var andVendedor  = ReporteFiltros.ColExiste(cn, "Ventas", "IdVendedor")
                    ? ReporteFiltros.InClause("v.IdVendedor", ReporteFiltros.Seleccionados(cboVendedores)) : "";

                // MODO RÁPIDO: sobre la vista de piezas vendidas, cuando la base la tiene y el
                // esquema resuelto lo permite.
                _conVistaPiezas = PiezasVendidasSql.UsarVista(cn) && r.PuedeUsarVista;

                // Fast mode requires both that the database has the sold-pieces view and that the
                // resolved schema allows it; the same flag is reused for formatting and the
                // summary.
                var sql = UtilidadVentasSql.Armar(r, new UtilidadVentasFiltros
                {
                    Tienda = andTienda, Caja = andCaja, Cajero = andCajero,
                    Vendedor = andVendedor, Articulo = andArticulo
                }, _conVistaPiezas);

                using var cmd = new SqlCommand(sql, cn);
                // Parameter names must match the placeholders produced by Armar; both dates are
                // midnight values.
                cmd.Parameters.AddWithValue("@Desde", desde);
                cmd.Parameters.AddWithValue("@Hasta", hasta);
                // Article-hierarchy parameters are added under the same conditions that produced
                // their clauses, keeping placeholders and parameters one to one.
                AgregarParametrosFiltro(cmd, idFamilia, idSubfamilia, idCategoria, idArticulo);
                if (idTienda.HasValue) cmd.Parameters.AddWithValue("@IdTienda", idTienda.Value);
                // @IdAlmacen is supplied exactly when Resolver was told a warehouse is fixed, so
                // the two stay in step.
                if (idAlmacen.HasValue) cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen.Value);

                var dt = new DataTable();
                dt = ConsultaSqlDiag.Llenar(cmd, "EstadisticaUtilVentasFrm");
                // Cached for chart redraws, PDF export and email, which do not query again.
                _dtActual = dt;

                gridControl1.DataSource = dt;
                // Ancho fijo con desplazamiento lateral.
                IxriZo.Reportes.GridViewHelper.AnchoFijoScrollLateral(gridView1);
                // Formatting runs after binding because the grid's columns are created from the
                // data source, and SetCol silently skips any column not yet present.
                PresentarRejilla(gridView1, r.HayCosto, _conVistaPiezas);

                // The chart is drawn from the same table, filtered further by FilasParaGrafica.
                CargarGrafica(dt);

                // Cuadre con el cierre del negocio: utilidad bruta menos gastos del periodo.
                _hayCosto = r.HayCosto;
                // Reads _hayCosto, assigned on the line above, rather than taking it as a
                // parameter.
                ActualizarUtilidadNeta(dt, desde, hasta);

                // Inclusive day count: from day 1 to day 17 gives 16 + 1 = 17 days.
                var dias = (hasta - desde).Days + 1;
                // Status text joins the article summary and period with optional flags: catalog
                // cost when only the article table has a cost column, the combo-piece total with
                // DBNull counted as 0, and a warning when taxes are not broken out per line.
                labelInfo.Caption =
                    $"{ResumenArticulos(dt, _conVistaPiezas)} — {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy} ({dias} días)" +
                    (detalleCostoCol == null && articulosCostoCol != null ? "  [costo: catálogo]" : "") +
                    // Piezas que salieron dentro de combos (solo en modo rápido).
                    (_conVistaPiezas && dt.Columns.Contains("PiezasEnCombos") && dt.Rows.Count > 0
                        ? $"  ·  {dt.AsEnumerable().Sum(fila => fila["PiezasEnCombos"] is DBNull ? 0m : Convert.ToDecimal(fila["PiezasEnCombos"])):N2} pieza(s) salieron dentro de combos"
                        : "") +
                    (hayImpuestos ? "" : "  ⚠ esta base no desglosa impuestos por partida: la utilidad se mide sobre el total CON impuestos");
            }
            catch (Exception ex)
            {
                // Any failure from the connection, schema, SQL or binding lands here; the grid and
                // chart keep whatever they showed before.
                XtraMessageBox.Show($"Error al cargar datos: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Formatea la rejilla de utilidad por artículo.
        /// </summary>
        internal static void PresentarRejilla(GridView gv, bool hayCosto, bool conVistaPiezas)
        {
            // In fast mode the two percentage columns are handed to PromediarSinNulos before the
            // general grid improvements and the column formatting are applied.
            if (conVistaPiezas) IxriZo.Reportes.GridViewHelper.PromediarSinNulos(gv, "MargenPct", "UtilidadCostoPct");
            IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(gv);
            AplicarFormatoColumnas(gv, hayCosto);
            // Las columnas de piezas se muestran como número.
            foreach (var colPiezas in new[] { "PiezasEnCombos", "TotalPiezas" })
            {
                // Piece columns exist only for some query shapes; missing ones are skipped,
                // present ones are shown as numbers with two decimals.
                var c = gv.Columns[colPiezas];
                if (c == null) continue;
                IxriZo.Reportes.GridViewHelper.ColumnaDePiezas(c, conVistaPiezas, true);
                c.DisplayFormat.FormatType = FormatType.Numeric;
                c.DisplayFormat.FormatString = "N2";
            }
        }

        /// <summary>
        /// Sets captions and numeric formats by field name; "C2" is currency, "N2" and "N4" are two
        /// and four decimals, and fields the query did not return are ignored.
        /// </summary>
        private static void AplicarFormatoColumnas(GridView gv, bool hayCosto)
        {
            SetCol(gv, "Unidad entrada", "Unidad entrada", null);
            SetCol(gv, "Unidad salida", "Unidad salida", null);
            SetCol(gv, "Factor", "Factor", "N4");
            SetCol(gv, "Unidad auxiliar", "Unidad auxiliar", null);
            SetCol(gv, "Cantidad auxiliar", "Cant. auxiliar", "N4");
            SetCol(gv, "CantidadVendida", "Cant. Vendida", "N2");
            SetCol(gv, "Cantidad unidad entrada", "Cant. unidad entrada", "N4");
            SetCol(gv, "Precio", "Total Vendido", "C2");
            SetCol(gv, "Impuestos", "Impuestos", "C2");
            SetCol(gv, "VentaSinImpuestos", "Venta sin impuestos", "C2");
            SetCol(gv, "Devuelto", "Devuelto sin imp.", "C2");
            SetCol(gv, "VentaNeta", "Venta neta", "C2");
            // Without cost the Costo column keeps its own format and is hidden further down.
            SetCol(gv, "Costo", "Total Costo", hayCosto ? "C2" : null);
            SetCol(gv, "Utilidad", "Utilidad", "C2");
            SetCol(gv, "MargenPct", "Margen %", "N2");
            SetCol(gv, "UtilidadCostoPct", "Utilidad %", "N2");

            // El método de la utilidad %, visible.
            MetodoUtilidadColumnas.Acomodar(gv, "UtilidadCostoPct", "MargenPct",
                BaseMargen.SobreVenta, "Utilidad ÷ Costo.", "Utilidad ÷ Venta neta.", "");

            // Without cost the Utilidad column holds sales without taxes, so it is relabelled,
            // while Costo and the cost-based percentage are hidden; the sales-based MargenPct
            // stays visible.
            if (!hayCosto)
            {
                var cUC = gv.Columns["UtilidadCostoPct"];
                if (cUC != null) cUC.Visible = false;
                var cCosto2 = gv.Columns["Costo"];
                if (cCosto2 != null) cCosto2.Visible = false;
                var cUt = gv.Columns["Utilidad"];
                if (cUt != null) cUt.Caption = "Venta sin impuestos";
            }
        }

        private static void SetCol(GridView gv, string field, string caption, string? format)
        {
            // Returns quietly when the field is absent; a null format leaves the existing display
            // format untouched, so only the caption changes.
            var c = gv.Columns[field];
            if (c == null) return;
            c.Caption = caption;
            if (format != null)
            {
                c.DisplayFormat.FormatType = FormatType.Numeric;
                c.DisplayFormat.FormatString = format;
            }
        }

        /// <summary>
        /// Resumen del número de artículos vendidos; en modo rápido indica cuántos de ellos
        /// aparecieron solo dentro de combos.
        /// </summary>
        internal static string ResumenArticulos(DataTable dt, bool conVistaPiezas)
        {
            // The count includes every row, combo-only articles among them.
            var texto = $"{dt.Rows.Count} artículo(s) vendidos";
            if (!conVistaPiezas) return texto;
            // Rows dropped by the chart filter are the combo-only ones; with 50 rows and 47 kept,
            // the text reads 50 articles with 3 of them only inside combos.
            var dominados = dt.Rows.Count - FilasParaGrafica(dt).Count;
            return dominados > 0
                ? $"{texto}, {dominados} de ellos solo dentro de combos"
                : texto;
        }

        /// <summary>
        /// La gráfica compara dinero contra costo: un artículo que solo apareció dentro
        /// de combos no trae venta ni costo propios y se dibujaría en cero. Se excluye esa
        /// y solo esa fila — las demás se quedan aunque estén en cero.
        /// </summary>
        internal static DataView FilasParaGrafica(DataTable dt)
        {
            // The filter applies only when all five columns exist; otherwise every row stays in
            // the view and no combo-only rows are counted.
            var vista = new DataView(dt);
            if (dt.Columns.Contains("PiezasEnCombos") && dt.Columns.Contains("CantidadVendida")
                && dt.Columns.Contains("Precio") && dt.Columns.Contains("Costo")
                && dt.Columns.Contains("Devuelto"))
            {
                vista.RowFilter =
                    "NOT (PiezasEnCombos > 0 AND CantidadVendida = 0 AND Precio = 0 " +
                    "AND Costo = 0 AND Devuelto = 0)";
            }
            return vista;
        }

        private void CargarGrafica(DataTable dt)
        {
            // Data source, series and titles are all reset so each redraw starts empty and series
            // do not pile up across queries or chart-type changes.
            chartControl1.DataSource = null;
            chartControl1.SeriesDataMember = string.Empty;
            chartControl1.Series.Clear();
            chartControl1.Titles.Clear();

            var vista = FilasParaGrafica(dt);

            // With no chartable rows the chart is left blank after the reset.
            if (vista.Count == 0)
                return;

            var viewType = GetViewType();

            // A pie shows only sold totals per article name; the other types plot two series,
            // Precio and Costo, sharing the Nombre argument.
            if (viewType == ViewType.Pie)
            {
                chartControl1.Titles.Add(new ChartTitle { Text = "Distribución de Total Vendido por Artículo" });
                var series = new Series("Total Vendido", ViewType.Pie)
                {
                    ArgumentDataMember = "Nombre",
                    DataSource         = vista
                };
                series.ValueDataMembers.AddRange(new[] { "Precio" });
                series.LabelsVisibility = DefaultBoolean.True;
                chartControl1.Series.Add(series);
            }
            else
            {
                chartControl1.Titles.Add(new ChartTitle { Text = "Total Vendido vs Total Costo por Artículo" });

                var serieVendido = new Series("Total Vendido", viewType)
                {
                    ArgumentDataMember = "Nombre",
                    DataSource         = vista
                };
                serieVendido.ValueDataMembers.AddRange(new[] { "Precio" });
                serieVendido.LabelsVisibility = DefaultBoolean.False;

                var serieCosto = new Series("Total Costo", viewType)
                {
                    ArgumentDataMember = "Nombre",
                    DataSource         = vista
                };
                serieCosto.ValueDataMembers.AddRange(new[] { "Costo" });
                serieCosto.LabelsVisibility = DefaultBoolean.False;

                chartControl1.Series.Add(serieVendido);
                chartControl1.Series.Add(serieCosto);

                // The diagram exists only after series are added, and only XY chart types have
                // axes to label, which is why the pattern check is needed.
                if (chartControl1.Diagram is XYDiagram diagram)
                {
                    diagram.AxisX.Title.Text       = "Artículo";
                    diagram.AxisX.Title.Visibility = DefaultBoolean.True;
                    diagram.AxisY.Title.Text       = "Monto ($)";
                    diagram.AxisY.Title.Visibility = DefaultBoolean.True;
                    // Labels are tilted so long article names do not overlap.
                    diagram.AxisX.Label.Angle = -45;
                    diagram.AxisX.Label.EnableAntialiasing = DefaultBoolean.True;
                }
            }
        }

        private ViewType GetViewType()
        {
            // A null value falls back to "Barras", and any unrecognised label also maps to bars.
            var tipo = cmbTipoGrafica.EditValue?.ToString() ?? "Barras";
            return tipo switch
            {
                "Líneas" => ViewType.Line,
                "Áreas"  => ViewType.Area,
                "Pastel" => ViewType.Pie,
                _        => ViewType.Bar
            };
        }

        private void cmbTipoGrafica_EditValueChanged(object sender, EventArgs e)
        {
            // Redraws from the cached table without a new query; before the first query, or when
            // it returned no rows, changing the type does nothing.
            if (_dtActual != null && _dtActual.Rows.Count > 0)
                CargarGrafica(_dtActual);
        }

        /// <summary>
        /// Exports the grid view as currently displayed, with its captions and formats; no prior
        /// query is required, so an empty grid exports empty.
        /// </summary>
        private void btnExportar_Click(object sender, EventArgs e)
        {
            try
            {
                using var sfd = new System.Windows.Forms.SaveFileDialog
                {
                    Filter   = "Excel Files|*.xlsx",
                    FileName = $"UtilidadVentas_{HorarioSistema.Ahora():yyyyMMdd}.xlsx"
                };
                if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    gridView1.ExportToXlsx(sfd.FileName);
                    XtraMessageBox.Show("Datos exportados exitosamente.", "Éxito",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show($"Error al exportar: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnExportarPdf_Click(object sender, EventArgs e)
        {
            // The PDF combines grid and chart, so a query with rows must have run first.
            if (_dtActual == null || _dtActual.Rows.Count == 0)
            {
                XtraMessageBox.Show("Primero consulte los datos para generar el reporte.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                using var sfd = new System.Windows.Forms.SaveFileDialog
                {
                    Filter   = "PDF Files|*.pdf",
                    FileName = $"UtilidadVentas_{HorarioSistema.Ahora():yyyyMMdd}.pdf"
                };
                if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The grid and the chart are handed to the helper that builds the PDF file.
                    EstadisticasEmailHelper.ExportarPdfConGrafica(
                        sfd.FileName, gridControl1, gridView1, new[] { chartControl1 });
                    XtraMessageBox.Show("PDF exportado exitosamente.", "Éxito",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show($"Error al exportar PDF: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Async event handler; the button is disabled while sending and re-enabled in finally even
        /// when sending throws.
        /// </summary>
        private async void btnEnviarCorreo_Click(object sender, EventArgs e)
        {
            if (_dtActual == null || _dtActual.Rows.Count == 0)
            {
                XtraMessageBox.Show("Primero consulte los datos antes de enviar por correo.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A cleared date shows as a dash in the email text instead of failing the conversion.
            var desdeTxt = dtpDesde.EditValue is not null ? Convert.ToDateTime(dtpDesde.EditValue).ToString("dd/MM/yyyy") : "—";
            var hastaTxt = dtpHasta.EditValue is not null ? Convert.ToDateTime(dtpHasta.EditValue).ToString("dd/MM/yyyy") : "—";

            btnEnviarCorreo.Enabled = false;
            try
            {
                await EstadisticasEmailHelper.EnviarReporteAsync(
                    titulo:        "Utilidad por Ventas",
                    nombreBase:    "UtilidadVentas",
                    tipoDocumento: "UtilidadVentas",
                    gridView:      gridView1,
                    gridControl:   gridControl1,
                    charts:        new[] { chartControl1 },
                    infoAdicional: $"Período: {desdeTxt} al {hastaTxt} — {_dtActual.Rows.Count} artículo(s)",
                    actualizarStatus: s => labelInfo.Caption = s);
            }
            finally
            {
                btnEnviarCorreo.Enabled = true;
            }
        }

        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        // --- INICIALIZACIÓN DE FILTROS (cascada) ---
        private void InicializarFiltros()
        {
            // One try covers every loader; the hierarchy loaders have no catch of their own, so a
            // failure there stops the rest and shows a message, while CargarTiendas only logs.
            try
            {
                using var cn = SqlConnectionFactory.OpenNew(
                    "InicializarFiltros",
                    "C:\\ixrizo-inst\\IxriZo\\Consultas\\Estadisticas\\EstadisticaUtilVentasFrm.cs");

                // Built once and passed to every loader; each loader still opens its own
                // connection.
                var schema = EstadisticasSchemaHelper.Build(cn);

                CargarTiendas(schema);
                // Families, subfamilies and categories load before articles because
                // CargarArticulos reads their current values, all null at this point, so every
                // article is listed.
                CargarFamilias(schema);
                CargarSubfamilias(schema);
                CargarCategorias(schema);
                CargarArticulos(schema);
                ReporteFiltros.CargarCajas(cboCajas, Array.Empty<int>());
                ReporteFiltros.CargarCajeros(cboCajeros);
                ReporteFiltros.CargarVendedores(cboVendedores);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show($"Error al cargar filtros: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CargarTiendas(EstadisticasSchemaHelper.SchemaMap schema)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew(
                    "CargarTiendas",
                    "C:\\ixrizo-inst\\IxriZo\\Consultas\\Estadisticas\\EstadisticaUtilVentasFrm.cs");

                var dt = new DataTable();
                // Table and column names come from the schema map in brackets; ORDER BY 2 sorts by
                // the name column.
                var sql = $"SELECT t.[{schema.TiendasIdCol}] AS Id, t.[{schema.TiendasNombreCol}] AS Nombre " +
                          $"FROM [{schema.TiendasTable}] t ORDER BY 2";
                new SqlDataAdapter(sql, cn).Fill(dt);

                lkpTienda.Properties.DataSource    = dt;
                lkpTienda.Properties.DisplayMember = "Nombre";
                lkpTienda.Properties.ValueMember   = "Id";
                // Resetting to null shows "(Todas)", so queries start unfiltered by store.
                lkpTienda.EditValue = null;
            }
            catch (Exception ex)
            {
                // A store-list failure is only logged; the lookup stays empty and queries run
                // without a store condition.
                AppLogger.Debug($"[EstadisticaUtilVentasFrm] {ex.Message}");
            }
        }

        private void CargarFamilias(EstadisticasSchemaHelper.SchemaMap schema)
        {
            using var cn = SqlConnectionFactory.OpenNew(
                "CargarFamilias",
                "C:\\ixrizo-inst\\IxriZo\\Consultas\\Estadisticas\\EstadisticaUtilVentasFrm.cs");

            var dt = new DataTable();
            var sql = $"SELECT f.[{schema.FamiliasIdCol}] AS Id, f.[{schema.FamiliasDescripcionCol}] AS Nombre " +
                      $"FROM [{schema.FamiliasTable}] f ORDER BY 2";
            new SqlDataAdapter(sql, cn).Fill(dt);

            lkpFamilia.Properties.DataSource    = dt;
            lkpFamilia.Properties.DisplayMember = "Nombre";
            lkpFamilia.Properties.ValueMember   = "Id";
            lkpFamilia.EditValue = null;
        }

        private void CargarSubfamilias(EstadisticasSchemaHelper.SchemaMap schema)
        {
            using var cn = SqlConnectionFactory.OpenNew(
                "CargarSubfamilias",
                "C:\\ixrizo-inst\\IxriZo\\Consultas\\Estadisticas\\EstadisticaUtilVentasFrm.cs");

            var dt = new DataTable();
            var sql = $"SELECT sf.[{schema.SubfamiliasIdCol}] AS Id, sf.[{schema.SubfamiliasDescripcionCol}] AS Nombre " +
                      $"FROM [{schema.SubfamiliasTable}] sf ORDER BY 2";
            new SqlDataAdapter(sql, cn).Fill(dt);

            lkpSubfamilia.Properties.DataSource    = dt;
            lkpSubfamilia.Properties.DisplayMember = "Nombre";
            lkpSubfamilia.Properties.ValueMember   = "Id";
            lkpSubfamilia.EditValue = null;
        }

        private void CargarCategorias(EstadisticasSchemaHelper.SchemaMap schema)
        {
            using var cn = SqlConnectionFactory.OpenNew(
                "CargarCategorias",
                "C:\\ixrizo-inst\\IxriZo\\Consultas\\Estadisticas\\EstadisticaUtilVentasFrm.cs");

            var dt = new DataTable();
            var sql = $"SELECT c.[{schema.CategoriasIdCol}] AS Id, c.[{schema.CategoriasDescripcionCol}] AS Nombre " +
                      $"FROM [{schema.CategoriasTable}] c ORDER BY 2";
            new SqlDataAdapter(sql, cn).Fill(dt);

            lkpCategoria.Properties.DataSource    = dt;
            lkpCategoria.Properties.DisplayMember = "Nombre";
            lkpCategoria.Properties.ValueMember   = "Id";
            lkpCategoria.EditValue = null;
        }

        /// <summary>
        /// Lists articles narrowed by the current family, subfamily and category; each null
        /// parameter makes its IS NULL test true, so family 3 alone returns only family 3 articles.
        /// </summary>
        private void CargarArticulos(EstadisticasSchemaHelper.SchemaMap schema)
        {
            var idFamilia    = Val(lkpFamilia.EditValue);
            var idSubfamilia = Val(lkpSubfamilia.EditValue);
            var idCategoria  = Val(lkpCategoria.EditValue);

            var sql = $@"
SELECT a.[{schema.ArticulosIdCol}] AS Id, a.[{schema.ArticulosNombreCol}] AS Nombre
FROM  [{schema.ArticulosTable}] a
WHERE (@F IS NULL OR a.[{schema.ArticulosFamiliaIdCol}]    = @F)
  AND (@S IS NULL OR a.[{schema.ArticulosSubfamiliaIdCol}] = @S)
  AND (@C IS NULL OR a.[{schema.ArticulosCategoriaIdCol}]  = @C)
ORDER BY 2";

            using var cn  = SqlConnectionFactory.OpenNew(
                "CargarArticulos",
                "C:\\ixrizo-inst\\IxriZo\\Consultas\\Estadisticas\\EstadisticaUtilVentasFrm.cs");
            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@F", (object?)idFamilia    ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@S", (object?)idSubfamilia ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@C", (object?)idCategoria  ?? DBNull.Value);

            var dt = new DataTable();
            dt = ConsultaSqlDiag.Llenar(cmd, "EstadisticaUtilVentasFrm");

            // The selected article survives the reload only if it is still in the new list;
            // otherwise the selection is cleared.
            var valorActual = lkpArticulo.EditValue;
            lkpArticulo.Properties.DataSource    = dt;
            lkpArticulo.Properties.DisplayMember = "Nombre";
            lkpArticulo.Properties.ValueMember   = "Id";
            lkpArticulo.EditValue = (valorActual != null && dt.Select($"Id = {valorActual}").Length > 0)
                ? valorActual : null;
        }

        private void lkpFamilia_EditValueChanged(object sender, EventArgs e)
        {
            // Changes raised before the window handle exists are ignored.
            if (!IsHandleCreated) return;
            try
            {
                using var cn = SqlConnectionFactory.OpenNew(
                    "lkpFamilia_EditValueChanged",
                    "C:\\ixrizo-inst\\IxriZo\\Consultas\\Estadisticas\\EstadisticaUtilVentasFrm.cs");
                // Rebuilds the schema map on a fresh connection for each change, and
                // CargarArticulos opens another connection of its own.
                CargarArticulos(EstadisticasSchemaHelper.Build(cn));
            }
            catch (Exception ex) { AppLogger.Debug($"[EstadisticaUtilVentasFrm] {ex.Message}"); }
        }

        private void lkpSubfamilia_EditValueChanged(object sender, EventArgs e)
        {
            if (!IsHandleCreated) return;
            try
            {
                using var cn = SqlConnectionFactory.OpenNew(
                    "lkpSubfamilia_EditValueChanged",
                    "C:\\ixrizo-inst\\IxriZo\\Consultas\\Estadisticas\\EstadisticaUtilVentasFrm.cs");
                CargarArticulos(EstadisticasSchemaHelper.Build(cn));
            }
            catch (Exception ex) { AppLogger.Debug($"[EstadisticaUtilVentasFrm] {ex.Message}"); }
        }

        private void lkpCategoria_EditValueChanged(object sender, EventArgs e)
        {
            if (!IsHandleCreated) return;
            try
            {
                using var cn = SqlConnectionFactory.OpenNew(
                    "lkpCategoria_EditValueChanged",
                    "C:\\ixrizo-inst\\IxriZo\\Consultas\\Estadisticas\\EstadisticaUtilVentasFrm.cs");
                CargarArticulos(EstadisticasSchemaHelper.Build(cn));
            }
            catch (Exception ex) { AppLogger.Debug($"[EstadisticaUtilVentasFrm] {ex.Message}"); }
        }

        /// <summary>
        /// Accepts anything whose text parses as an int: 7 gives 7, while null, DBNull or "abc"
        /// give null, meaning no filter.
        /// </summary>
        private static int? Val(object v) =>
            (v != null && v != DBNull.Value && int.TryParse(v.ToString(), out var n)) ? n : null;

        private static string ConstruirFiltroArticulo(
            EstadisticasSchemaHelper.SchemaMap schema, string alias,
            int? idFamilia, int? idSubfamilia, int? idCategoria, int? idArticulo)
        {
            // Conditions are joined with AND; family 2 with article 15 gives two equality tests,
            // and no selection gives an empty string.
            var conds = new List<string>();
            if (idFamilia.HasValue)
                conds.Add($"{alias}.[{schema.ArticulosFamiliaIdCol}]    = @IdFamilia");
            if (idSubfamilia.HasValue)
                conds.Add($"{alias}.[{schema.ArticulosSubfamiliaIdCol}] = @IdSubfamilia");
            if (idCategoria.HasValue)
                conds.Add($"{alias}.[{schema.ArticulosCategoriaIdCol}]  = @IdCategoria");
            if (idArticulo.HasValue)
                conds.Add($"{alias}.[{schema.ArticulosIdCol}]           = @IdArticulo");
            return string.Join(" AND ", conds);
        }

        private static void AgregarParametrosFiltro(
            SqlCommand cmd, int? idFamilia, int? idSubfamilia, int? idCategoria, int? idArticulo)
        {
            // Each parameter is added under the same HasValue test as its condition in
            // ConstruirFiltroArticulo; the two methods must stay in step.
            if (idFamilia.HasValue)    cmd.Parameters.AddWithValue("@IdFamilia", idFamilia.Value);
            if (idSubfamilia.HasValue) cmd.Parameters.AddWithValue("@IdSubfamilia", idSubfamilia.Value);
            if (idCategoria.HasValue)  cmd.Parameters.AddWithValue("@IdCategoria", idCategoria.Value);
            if (idArticulo.HasValue)   cmd.Parameters.AddWithValue("@IdArticulo", idArticulo.Value);
        }

        /// <summary>
        /// Panel que cuadra la utilidad BRUTA de este reporte con el cierre del negocio: la
        /// utilidad neta es la utilidad bruta menos los gastos operativos del periodo.
        /// </summary>
        private PanelControl? _pnlNeta;
        private LabelControl? _lblCierre;
        private LabelControl? _lblDesgloseGastos;

        /// <summary>
        /// Built lazily on the first query and only once; the null check keeps repeated queries
        /// from stacking panels, and it docks at the bottom of the form.
        /// </summary>
        private void ConstruirPanelUtilidadNeta()
        {
            if (_pnlNeta != null) return;

            _pnlNeta = new PanelControl { Dock = DockStyle.Bottom, Height = 76 };
            _lblCierre = new LabelControl
            {
                Location = new Point(12, 10),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new Size(1200, 22),
                Text = "Consulte el periodo para ver la utilidad neta.",
            };
            _lblCierre.Appearance.Font = new Font("Tahoma", 10f, FontStyle.Bold);
            _lblDesgloseGastos = new LabelControl
            {
                Location = new Point(12, 38),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new Size(1200, 30),
                Text = string.Empty,
            };
            _pnlNeta.Controls.Add(_lblCierre);
            _pnlNeta.Controls.Add(_lblDesgloseGastos);
            Controls.Add(_pnlNeta);
        }

        /// <summary>
        /// Calcula la utilidad neta del periodo consultado. Si la base no tiene el módulo de
        /// gastos, el panel lo dice y el reporte sigue mostrando la utilidad bruta.
        /// </summary>
        private void ActualizarUtilidadNeta(DataTable dtArticulos, DateTime desde, DateTime hasta)
        {
            ConstruirPanelUtilidadNeta();

            try
            {
                // Net margin uses the best available sales figure, while gross profit is the plain
                // sum of the Utilidad column.
                var venta = VentaParaMargenNeto(dtArticulos);
                var utilidadBruta = SumarColumna(dtArticulos, "Utilidad");

                // Without cost the Utilidad column only holds sales without taxes, so no profit is shown.
                if (!_hayCosto)
                {
                    _lblCierre!.Text = "Utilidad bruta: no disponible (sin costo)   ·   Utilidad NETA: no disponible";
                    _lblDesgloseGastos!.Text = $"Esta base no tiene costo de lo vendido; venta neta del periodo: {venta:C2}.";
                    return;
                }

                // Without the expenses module the panel reports gross profit only and stops before
                // reading any expense.
                if (!IxriZo.Gastos.GastosService.Disponible())
                {
                    _lblCierre!.Text = $"Utilidad bruta (venta neta − costo): {utilidadBruta:C2}   ·   Utilidad NETA: no disponible";
                    _lblDesgloseGastos!.Text = "Esta base todavía no tiene el módulo de gastos. Se activa solo al aplicar las migraciones pendientes; mientras tanto el reporte muestra la utilidad BRUTA.";
                    return;
                }

                // LeerGastos keeps inactive and non-profit-affecting rows with their flags; the
                // total, net profit and margin all come from GastoPlan working on that full list.
                var gastos = LeerGastos(desde, hasta);
                var totalGastos = GastoPlan.TotalQueResta(gastos);
                var utilidadNeta = GastoPlan.UtilidadNeta(utilidadBruta, gastos);
                var margenNeto = GastoPlan.MargenNetoPct(venta, utilidadNeta);

                _lblCierre!.Text =
                    $"Utilidad bruta (venta neta − costo): {utilidadBruta:C2}    −    Gastos del periodo: {totalGastos:C2}    " +
                    $"=    UTILIDAD NETA: {utilidadNeta:C2}    (margen neto {margenNeto:N2} % sobre la venta neta de {venta:C2})";
                // Red for a loss; zero or positive shows green.
                _lblCierre.Appearance.ForeColor = utilidadNeta < 0 ? Color.Firebrick : Color.DarkGreen;

                // Only the eight largest categories by amount appear, in descending order; any
                // others are left out of the breakdown text.
                var porCategoria = GastoPlan.PorCategoria(gastos)
                    .OrderByDescending(kv => kv.Value).Take(8)
                    .Select(kv => $"{kv.Key}: {kv.Value:C2}");
                var desglose = string.Join("   ·   ", porCategoria);
                // An empty breakdown means no category came back for the period, and net profit
                // then equals gross.
                _lblDesgloseGastos!.Text = desglose.Length > 0
                    ? desglose
                    : "Sin gastos registrados en el periodo (la utilidad neta es igual a la bruta).";
            }
            catch (Exception ex)
            {
                // Errors are logged and shown on the first label; the breakdown label keeps its
                // previous text.
                AppLogger.Debug($"[EstadisticaUtilVentasFrm] utilidad neta: {ex.Message}");
                if (_lblCierre != null) _lblCierre.Text = "No se pudo calcular la utilidad neta: " + ex.Message;
            }
        }

        private List<GastoPlan.GastoRegistrado> LeerGastos(DateTime desde, DateTime hasta)
        {
            var lista = new List<GastoPlan.GastoRegistrado>();
            // The checked-store clause and the single-store equality are both appended to each
            // half of the query, so both restrictions apply together.
            var filtroTienda = ReporteFiltros.FiltroTiendaCandado("g.IdTienda", _lkpTiendas);
            var filtroTiendaSimple = "";
            var oTienda = ValorTiendaSimple();
            if (oTienda.HasValue) filtroTiendaSimple = " AND g.IdTienda = @IdTiendaGasto";

            using var cn = SqlConnectionFactory.OpenNew(
                "LeerGastos",
                "C:\\ixrizo-inst\\IxriZo\\Consultas\\Estadisticas\\EstadisticaUtilVentasFrm.Gastos.cs");

            // Costo fiscal: si el gasto es DEDUCIBLE y tiene Iva, se resta el total sin IVA;
            // si no, resta el total. Iva y Deducible se leen juntas.
            var tieneIva = ReporteFiltros.ColExiste(cn, "Gastos", "Iva");
            var tieneDeducible = ReporteFiltros.ColExiste(cn, "Gastos", "Deducible");
            // Fiscal cost applies only when both columns exist: a deductible expense of 116 with
            // IVA 16 counts as 100, a non-deductible one counts 116.
            var costoFiscal = tieneIva && tieneDeducible
                ? "CASE WHEN ISNULL(g.Deducible,0) = 1 THEN g.Total - ISNULL(g.Iva,0) ELSE g.Total END"
                : "g.Total";
            // Half-open range: Fecha at or after Desde and before Hasta plus one day, so entries
            // with a time on the last day are still included.
            var sql = $@"
SELECT ISNULL(c.Nombre,'(sin categoría)')             AS Categoria,
       {costoFiscal}                                 AS Total,
       ISNULL(c.AfectaUtilidad, 1)                    AS AfectaUtilidad,
       ISNULL(g.Activo, 1)                            AS Activo
FROM dbo.Gastos g
LEFT JOIN dbo.CategoriasGastos c ON c.IdCategoriaGasto = g.IdCategoriaGasto
WHERE g.Fecha >= @DesdeG AND g.Fecha < DATEADD(day, 1, @HastaG){filtroTienda}{filtroTiendaSimple}";

            // Las notas de crédito de gasto RESTAN, con el mismo criterio fiscal del gasto.
            if (ReporteFiltros.TablaExiste(cn, "GastosNotasCredito"))
            {
                // Credit notes are negated and dated by their own Fecha but take the parent
                // expense's category and deductibility; a deductible note of 58 with IVA 8
                // subtracts 50.
                var ncCostoFiscal = tieneIva && tieneDeducible
                    ? "CASE WHEN ISNULL(g.Deducible,0) = 1 THEN n.Total - n.Iva ELSE n.Total END"
                    : "n.Total";
                sql += $@"
UNION ALL
SELECT ISNULL(c.Nombre,'(sin categoría)'), -({ncCostoFiscal}), ISNULL(c.AfectaUtilidad, 1), CAST(1 AS BIT)
FROM dbo.GastosNotasCredito n
INNER JOIN dbo.Gastos g ON g.IdGasto = n.IdGasto
LEFT JOIN dbo.CategoriasGastos c ON c.IdCategoriaGasto = g.IdCategoriaGasto
WHERE n.Activo = 1 AND ISNULL(g.Activo, 1) = 1 AND n.Fecha >= @DesdeG AND n.Fecha < DATEADD(day, 1, @HastaG){filtroTienda}{filtroTiendaSimple}";
            }

            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@DesdeG", desde);
            cmd.Parameters.AddWithValue("@HastaG", hasta);
            if (oTienda.HasValue) cmd.Parameters.AddWithValue("@IdTiendaGasto", oTienda.Value);
            // Rows are read one by one; a null total counts as 0, and null AfectaUtilidad or
            // Activo flags count as true.
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                lista.Add(new GastoPlan.GastoRegistrado(
                    rd["Categoria"]?.ToString() ?? string.Empty,
                    rd["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Total"]),
                    rd["AfectaUtilidad"] == DBNull.Value || Convert.ToBoolean(rd["AfectaUtilidad"]),
                    rd["Activo"] == DBNull.Value || Convert.ToBoolean(rd["Activo"])));
            }
            return lista;
        }

        /// <summary>
        /// Same parsing as Val, applied to the single-store lookup to drive the store filter on
        /// expenses.
        /// </summary>
        private int? ValorTiendaSimple()
        {
            var v = lkpTienda?.EditValue;
            return (v == null || v == DBNull.Value || !int.TryParse(v.ToString(), out var id)) ? null : id;
        }

        /// <summary>
        /// Venta sobre la que se cuadra el margen neto: venta NETA si viene, si no la venta
        /// sin impuestos y, como último recurso, la columna Precio (bruto).
        /// </summary>
        internal static decimal VentaParaMargenNeto(DataTable? dt)
        {
            // Prefers VentaNeta, then VentaSinImpuestos, then Precio; the first column present is
            // used even if all its values are null.
            if (dt == null) return 0m;
            if (dt.Columns.Contains("VentaNeta"))        return SumarColumna(dt, "VentaNeta");
            if (dt.Columns.Contains("VentaSinImpuestos")) return SumarColumna(dt, "VentaSinImpuestos");
            return SumarColumna(dt, "Precio");
        }

        private static decimal SumarColumna(DataTable dt, string columna)
        {
            // A missing column sums to 0 and DBNull cells are skipped, so an empty table returns
            // 0.
            if (dt == null || !dt.Columns.Contains(columna)) return 0m;
            decimal t = 0m;
            foreach (DataRow r in dt.Rows)
                if (r[columna] != DBNull.Value) t += Convert.ToDecimal(r[columna]);
            return t;
        }
    }
}
