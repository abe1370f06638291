namespace IxriZo.Cajas
{
    partial class FrmCortesEnVivo
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Timer tmrRefresco;

        private System.Windows.Forms.TableLayoutPanel tlpBarra;
        private System.Windows.Forms.TableLayoutPanel tlpFiltros;

        private DevExpress.XtraEditors.LabelControl lblTienda;
        private DevExpress.XtraEditors.CheckedComboBoxEdit cboTiendas;
        private DevExpress.XtraEditors.LabelControl lblAlmacen;
        private DevExpress.XtraEditors.CheckedComboBoxEdit cboAlmacenes;
        private DevExpress.XtraEditors.LabelControl lblCaja;
        private DevExpress.XtraEditors.CheckedComboBoxEdit cboCajas;
        private DevExpress.XtraEditors.LabelControl lblCajero;
        private DevExpress.XtraEditors.CheckedComboBoxEdit cboCajeros;

        private System.Windows.Forms.FlowLayoutPanel flpAcciones;
        private DevExpress.XtraEditors.CheckEdit chkCerrados;
        private DevExpress.XtraEditors.LabelControl lblDesde;
        private DevExpress.XtraEditors.DateEdit dtDesde;
        private DevExpress.XtraEditors.LabelControl lblHasta;
        private DevExpress.XtraEditors.DateEdit dtHasta;
        private DevExpress.XtraEditors.SimpleButton btnConsultar;
        private DevExpress.XtraEditors.CheckEdit chkAuto;
        private DevExpress.XtraEditors.SpinEdit spnSegundos;
        private DevExpress.XtraEditors.LabelControl lblSegundos;

        private DevExpress.XtraEditors.SplitContainerControl split;
        private DevExpress.XtraEditors.PanelControl pnlTurnos;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Grid.GridView view;
        private System.Windows.Forms.FlowLayoutPanel flpNavega;
        private DevExpress.XtraEditors.SimpleButton btnAnterior;
        private DevExpress.XtraEditors.SimpleButton btnSiguiente;
        private DevExpress.XtraEditors.SimpleButton btnVerTodos;
        private DevExpress.XtraPrinting.Preview.DocumentViewer visor;
        private DevExpress.XtraEditors.LabelControl lblEstado;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tmrRefresco = new System.Windows.Forms.Timer(this.components);
            this.tlpBarra = new System.Windows.Forms.TableLayoutPanel();
            this.tlpFiltros = new System.Windows.Forms.TableLayoutPanel();
            this.lblTienda = new DevExpress.XtraEditors.LabelControl();
            this.cboTiendas = new DevExpress.XtraEditors.CheckedComboBoxEdit();
            this.lblAlmacen = new DevExpress.XtraEditors.LabelControl();
            this.cboAlmacenes = new DevExpress.XtraEditors.CheckedComboBoxEdit();
            this.lblCaja = new DevExpress.XtraEditors.LabelControl();
            this.cboCajas = new DevExpress.XtraEditors.CheckedComboBoxEdit();
            this.lblCajero = new DevExpress.XtraEditors.LabelControl();
            this.cboCajeros = new DevExpress.XtraEditors.CheckedComboBoxEdit();
            this.flpAcciones = new System.Windows.Forms.FlowLayoutPanel();
            this.chkCerrados = new DevExpress.XtraEditors.CheckEdit();
            this.lblDesde = new DevExpress.XtraEditors.LabelControl();
            this.dtDesde = new DevExpress.XtraEditors.DateEdit();
            this.lblHasta = new DevExpress.XtraEditors.LabelControl();
            this.dtHasta = new DevExpress.XtraEditors.DateEdit();
            this.btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            this.chkAuto = new DevExpress.XtraEditors.CheckEdit();
            this.spnSegundos = new DevExpress.XtraEditors.SpinEdit();
            this.lblSegundos = new DevExpress.XtraEditors.LabelControl();
            this.split = new DevExpress.XtraEditors.SplitContainerControl();
            this.pnlTurnos = new DevExpress.XtraEditors.PanelControl();
            this.grid = new DevExpress.XtraGrid.GridControl();
            this.view = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.flpNavega = new System.Windows.Forms.FlowLayoutPanel();
            this.btnAnterior = new DevExpress.XtraEditors.SimpleButton();
            this.btnSiguiente = new DevExpress.XtraEditors.SimpleButton();
            this.btnVerTodos = new DevExpress.XtraEditors.SimpleButton();
            this.visor = new DevExpress.XtraPrinting.Preview.DocumentViewer();
            this.lblEstado = new DevExpress.XtraEditors.LabelControl();
            this.tlpBarra.SuspendLayout();
            this.tlpFiltros.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboTiendas.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboAlmacenes.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboCajas.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboCajeros.Properties)).BeginInit();
            this.flpAcciones.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.chkCerrados.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuto.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnSegundos.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.split)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.split.Panel1)).BeginInit();
            this.split.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.split.Panel2)).BeginInit();
            this.split.Panel2.SuspendLayout();
            this.split.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlTurnos)).BeginInit();
            this.pnlTurnos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).BeginInit();
            this.flpNavega.SuspendLayout();
            this.SuspendLayout();
            // 
            // tmrRefresco
            // 
            this.tmrRefresco.Interval = 60000;
            this.tmrRefresco.Tick += new System.EventHandler(this.tmrRefresco_Tick);
            // 
            // tlpBarra
            // 
            this.tlpBarra.AutoSize = true;
            this.tlpBarra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpBarra.ColumnCount = 1;
            this.tlpBarra.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpBarra.Controls.Add(this.tlpFiltros, 0, 0);
            this.tlpBarra.Controls.Add(this.flpAcciones, 0, 1);
            this.tlpBarra.Dock = System.Windows.Forms.DockStyle.Top;
            this.tlpBarra.Name = "tlpBarra";
            this.tlpBarra.RowCount = 2;
            this.tlpBarra.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpBarra.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpBarra.Size = new System.Drawing.Size(1180, 74);
            this.tlpBarra.TabIndex = 1;
            // 
            // tlpFiltros
            // 
            this.tlpFiltros.AutoSize = true;
            this.tlpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpFiltros.ColumnCount = 8;
            this.tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 58F));
            this.tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 62F));
            this.tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 44F));
            this.tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 52F));
            this.tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tlpFiltros.Controls.Add(this.lblTienda, 0, 0);
            this.tlpFiltros.Controls.Add(this.cboTiendas, 1, 0);
            this.tlpFiltros.Controls.Add(this.lblAlmacen, 2, 0);
            this.tlpFiltros.Controls.Add(this.cboAlmacenes, 3, 0);
            this.tlpFiltros.Controls.Add(this.lblCaja, 4, 0);
            this.tlpFiltros.Controls.Add(this.cboCajas, 5, 0);
            this.tlpFiltros.Controls.Add(this.lblCajero, 6, 0);
            this.tlpFiltros.Controls.Add(this.cboCajeros, 7, 0);
            this.tlpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
            this.tlpFiltros.Name = "tlpFiltros";
            this.tlpFiltros.Padding = new System.Windows.Forms.Padding(6, 8, 6, 0);
            this.tlpFiltros.RowCount = 1;
            this.tlpFiltros.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpFiltros.Size = new System.Drawing.Size(1174, 32);
            this.tlpFiltros.TabIndex = 0;
            // 
            // lblTienda
            // 
            this.lblTienda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTienda.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblTienda.Margin = new System.Windows.Forms.Padding(2, 6, 2, 0);
            this.lblTienda.Name = "lblTienda";
            this.lblTienda.TabIndex = 0;
            this.lblTienda.Text = "Tienda:";
            // 
            // cboTiendas
            // 
            this.cboTiendas.Dock = System.Windows.Forms.DockStyle.Top;
            this.cboTiendas.Margin = new System.Windows.Forms.Padding(0, 3, 10, 0);
            this.cboTiendas.Name = "cboTiendas";
            this.cboTiendas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cboTiendas.Properties.IncrementalSearch = true;
            this.cboTiendas.Properties.NullText = "(Todas las tiendas)";
            this.cboTiendas.Properties.SelectAllItemVisible = true;
            this.cboTiendas.TabIndex = 1;
            this.cboTiendas.EditValueChanged += new System.EventHandler(this.cboTiendas_EditValueChanged);
            // 
            // lblAlmacen
            // 
            this.lblAlmacen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblAlmacen.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblAlmacen.Margin = new System.Windows.Forms.Padding(2, 6, 2, 0);
            this.lblAlmacen.Name = "lblAlmacen";
            this.lblAlmacen.TabIndex = 2;
            this.lblAlmacen.Text = "Almacén:";
            // 
            // cboAlmacenes
            // 
            this.cboAlmacenes.Dock = System.Windows.Forms.DockStyle.Top;
            this.cboAlmacenes.Margin = new System.Windows.Forms.Padding(0, 3, 10, 0);
            this.cboAlmacenes.Name = "cboAlmacenes";
            this.cboAlmacenes.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cboAlmacenes.Properties.IncrementalSearch = true;
            this.cboAlmacenes.Properties.NullText = "(Todos los almacenes)";
            this.cboAlmacenes.Properties.SelectAllItemVisible = true;
            this.cboAlmacenes.TabIndex = 3;
            // 
            // lblCaja
            // 
            this.lblCaja.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblCaja.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblCaja.Margin = new System.Windows.Forms.Padding(2, 6, 2, 0);
            this.lblCaja.Name = "lblCaja";
            this.lblCaja.TabIndex = 4;
            this.lblCaja.Text = "Caja:";
            // 
            // cboCajas
            // 
            this.cboCajas.Dock = System.Windows.Forms.DockStyle.Top;
            this.cboCajas.Margin = new System.Windows.Forms.Padding(0, 3, 10, 0);
            this.cboCajas.Name = "cboCajas";
            this.cboCajas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cboCajas.Properties.IncrementalSearch = true;
            this.cboCajas.Properties.NullText = "(Todas las cajas)";
            this.cboCajas.Properties.SelectAllItemVisible = true;
            this.cboCajas.TabIndex = 5;
            // 
            // lblCajero
            // 
            this.lblCajero.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblCajero.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblCajero.Margin = new System.Windows.Forms.Padding(2, 6, 2, 0);
            this.lblCajero.Name = "lblCajero";
            this.lblCajero.TabIndex = 6;
            this.lblCajero.Text = "Cajero:";
            // 
            // cboCajeros
            // 
            this.cboCajeros.Dock = System.Windows.Forms.DockStyle.Top;
            this.cboCajeros.Margin = new System.Windows.Forms.Padding(0, 3, 10, 0);
            this.cboCajeros.Name = "cboCajeros";
            this.cboCajeros.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cboCajeros.Properties.IncrementalSearch = true;
            this.cboCajeros.Properties.NullText = "(Todos los cajeros)";
            this.cboCajeros.Properties.SelectAllItemVisible = true;
            this.cboCajeros.TabIndex = 7;
            // 
            // flpAcciones
            // 
            this.flpAcciones.AutoSize = true;
            this.flpAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpAcciones.Controls.Add(this.chkCerrados);
            this.flpAcciones.Controls.Add(this.lblDesde);
            this.flpAcciones.Controls.Add(this.dtDesde);
            this.flpAcciones.Controls.Add(this.lblHasta);
            this.flpAcciones.Controls.Add(this.dtHasta);
            this.flpAcciones.Controls.Add(this.btnConsultar);
            this.flpAcciones.Controls.Add(this.chkAuto);
            this.flpAcciones.Controls.Add(this.spnSegundos);
            this.flpAcciones.Controls.Add(this.lblSegundos);
            this.flpAcciones.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpAcciones.Name = "flpAcciones";
            this.flpAcciones.Padding = new System.Windows.Forms.Padding(6, 2, 6, 4);
            this.flpAcciones.Size = new System.Drawing.Size(1174, 42);
            this.flpAcciones.TabIndex = 1;
            // 
            // chkCerrados
            // 
            this.chkCerrados.Name = "chkCerrados";
            this.chkCerrados.Properties.AutoWidth = true;
            this.chkCerrados.Properties.Caption = "Incluir cortes ya cerrados";
            this.chkCerrados.TabIndex = 0;
            this.chkCerrados.ToolTip = "Apagado se listan SOLO los cortes abiertos, que es lo que esta pantalla viene a c" +
    "ontestar. Encendido pide un rango de fechas: el histórico de cortes crece sin t" +
    "echo y no se barre entero por abrir una ventana.";
            this.chkCerrados.CheckedChanged += new System.EventHandler(this.chkCerrados_CheckedChanged);
            // 
            // lblDesde
            // 
            this.lblDesde.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblDesde.Margin = new System.Windows.Forms.Padding(2, 7, 2, 0);
            this.lblDesde.Name = "lblDesde";
            this.lblDesde.Size = new System.Drawing.Size(48, 22);
            this.lblDesde.TabIndex = 1;
            this.lblDesde.Text = "Desde:";
            // 
            // dtDesde
            // 
            this.dtDesde.EditValue = null;
            this.dtDesde.Enabled = false;
            this.dtDesde.Margin = new System.Windows.Forms.Padding(0, 3, 8, 0);
            this.dtDesde.Name = "dtDesde";
            this.dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            this.dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            this.dtDesde.Size = new System.Drawing.Size(100, 20);
            this.dtDesde.TabIndex = 2;
            // 
            // lblHasta
            // 
            this.lblHasta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblHasta.Margin = new System.Windows.Forms.Padding(2, 7, 2, 0);
            this.lblHasta.Name = "lblHasta";
            this.lblHasta.Size = new System.Drawing.Size(48, 22);
            this.lblHasta.TabIndex = 3;
            this.lblHasta.Text = "Hasta:";
            // 
            // dtHasta
            // 
            this.dtHasta.EditValue = null;
            this.dtHasta.Enabled = false;
            this.dtHasta.Margin = new System.Windows.Forms.Padding(0, 3, 8, 0);
            this.dtHasta.Name = "dtHasta";
            this.dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            this.dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            this.dtHasta.Size = new System.Drawing.Size(100, 20);
            this.dtHasta.TabIndex = 4;
            // 
            // btnConsultar
            // 
            this.btnConsultar.Margin = new System.Windows.Forms.Padding(0, 2, 6, 0);
            this.btnConsultar.Name = "btnConsultar";
            this.btnConsultar.Size = new System.Drawing.Size(110, 32);
            this.btnConsultar.TabIndex = 5;
            this.btnConsultar.Text = "Consultar";
            this.btnConsultar.Click += new System.EventHandler(this.btnConsultar_Click);
            // 
            // chkAuto
            // 
            this.chkAuto.Name = "chkAuto";
            this.chkAuto.Properties.AutoWidth = true;
            this.chkAuto.Properties.Caption = "Actualizar solo cada";
            this.chkAuto.TabIndex = 6;
            this.chkAuto.ToolTip = "Vuelve a dibujar el corte seleccionado cada tantos segundos. Solo el SELECCIONADO" +
    ": refrescar los de todas las cajas a la vez son cientos de consultas por minuto" +
    " contra la misma base en la que se está cobrando.";
            this.chkAuto.CheckedChanged += new System.EventHandler(this.chkAuto_CheckedChanged);
            // 
            // spnSegundos
            // 
            this.spnSegundos.EditValue = new decimal(new int[] {
            60,
            0,
            0,
            0});
            this.spnSegundos.Name = "spnSegundos";
            this.spnSegundos.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.spnSegundos.Properties.IsFloatValue = false;
            this.spnSegundos.Properties.MaxValue = new decimal(new int[] {
            900,
            0,
            0,
            0});
            this.spnSegundos.Properties.MinValue = new decimal(new int[] {
            15,
            0,
            0,
            0});
            this.spnSegundos.Size = new System.Drawing.Size(60, 20);
            this.spnSegundos.TabIndex = 7;
            this.spnSegundos.EditValueChanged += new System.EventHandler(this.spnSegundos_EditValueChanged);
            // 
            // lblSegundos
            // 
            this.lblSegundos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblSegundos.Margin = new System.Windows.Forms.Padding(2, 7, 2, 0);
            this.lblSegundos.Name = "lblSegundos";
            this.lblSegundos.Size = new System.Drawing.Size(34, 22);
            this.lblSegundos.TabIndex = 8;
            this.lblSegundos.Text = "seg.";
            // 
            // split
            // 
            this.split.Dock = System.Windows.Forms.DockStyle.Fill;
            this.split.FixedPanel = DevExpress.XtraEditors.SplitFixedPanel.Panel1;
            this.split.Name = "split";
            this.split.Panel1.Controls.Add(this.pnlTurnos);
            this.split.Panel2.Controls.Add(this.visor);
            this.split.SplitterPosition = 430;
            this.split.TabIndex = 0;
            // 
            // pnlTurnos
            // 
            this.pnlTurnos.Controls.Add(this.grid);
            this.pnlTurnos.Controls.Add(this.flpNavega);
            this.pnlTurnos.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlTurnos.Name = "pnlTurnos";
            this.pnlTurnos.TabIndex = 0;
            // 
            // grid
            // 
            this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grid.MainView = this.view;
            this.grid.Name = "grid";
            this.grid.TabIndex = 0;
            this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.view});
            // 
            // view
            // 
            this.view.GridControl = this.grid;
            this.view.Name = "view";
            this.view.OptionsBehavior.Editable = false;
            this.view.OptionsView.ColumnAutoWidth = true;
            this.view.OptionsView.ShowGroupPanel = false;
            this.view.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.view_FocusedRowChanged);
            // 
            // flpNavega
            // 
            this.flpNavega.AutoSize = true;
            this.flpNavega.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpNavega.Controls.Add(this.btnAnterior);
            this.flpNavega.Controls.Add(this.btnSiguiente);
            this.flpNavega.Controls.Add(this.btnVerTodos);
            this.flpNavega.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flpNavega.Name = "flpNavega";
            this.flpNavega.Padding = new System.Windows.Forms.Padding(4);
            this.flpNavega.TabIndex = 1;
            // 
            // btnAnterior
            // 
            this.btnAnterior.Margin = new System.Windows.Forms.Padding(0, 2, 6, 0);
            this.btnAnterior.Name = "btnAnterior";
            this.btnAnterior.Size = new System.Drawing.Size(100, 32);
            this.btnAnterior.TabIndex = 0;
            this.btnAnterior.Text = "◀ Anterior";
            this.btnAnterior.Click += new System.EventHandler(this.btnAnterior_Click);
            // 
            // btnSiguiente
            // 
            this.btnSiguiente.Margin = new System.Windows.Forms.Padding(0, 2, 6, 0);
            this.btnSiguiente.Name = "btnSiguiente";
            this.btnSiguiente.Size = new System.Drawing.Size(100, 32);
            this.btnSiguiente.TabIndex = 1;
            this.btnSiguiente.Text = "Siguiente ▶";
            this.btnSiguiente.Click += new System.EventHandler(this.btnSiguiente_Click);
            // 
            // btnVerTodos
            // 
            this.btnVerTodos.Margin = new System.Windows.Forms.Padding(0, 2, 6, 0);
            this.btnVerTodos.Name = "btnVerTodos";
            this.btnVerTodos.Size = new System.Drawing.Size(150, 32);
            this.btnVerTodos.TabIndex = 2;
            this.btnVerTodos.Text = "Ver todos seguidos";
            this.btnVerTodos.Click += new System.EventHandler(this.btnVerTodos_Click);
            // 
            // visor
            // 
            this.visor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.visor.Name = "visor";
            this.visor.TabIndex = 0;
            // 
            // lblEstado
            // 
            this.lblEstado.Appearance.Options.UseTextOptions = true;
            this.lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblEstado.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblEstado.Name = "lblEstado";
            this.lblEstado.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.lblEstado.TabIndex = 2;
            this.lblEstado.Text = "Elija los filtros y presione Consultar.";
            // 
            // FrmCortesEnVivo
            // 
            this.ClientSize = new System.Drawing.Size(1180, 660);
            this.Controls.Add(this.split);
            this.Controls.Add(this.tlpBarra);
            this.Controls.Add(this.lblEstado);
            this.Name = "FrmCortesEnVivo";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Cortes en vivo";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FrmCortesEnVivo_FormClosed);
            this.Load += new System.EventHandler(this.FrmCortesEnVivo_Load);
            this.tlpBarra.ResumeLayout(false);
            this.tlpBarra.PerformLayout();
            this.tlpFiltros.ResumeLayout(false);
            this.tlpFiltros.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboTiendas.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboAlmacenes.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboCajas.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboCajeros.Properties)).EndInit();
            this.flpAcciones.ResumeLayout(false);
            this.flpAcciones.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.chkCerrados.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAuto.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnSegundos.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.split.Panel1)).EndInit();
            this.split.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.split.Panel2)).EndInit();
            this.split.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.split)).EndInit();
            this.split.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pnlTurnos)).EndInit();
            this.pnlTurnos.ResumeLayout(false);
            this.pnlTurnos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).EndInit();
            this.flpNavega.ResumeLayout(false);
            this.flpNavega.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
