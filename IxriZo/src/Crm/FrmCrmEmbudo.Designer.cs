namespace IxriZo.Crm
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("MicrosoftCodeAnalysisCorrectness", "RS1035:No usar las API prohibidas para los analizadores", Justification = "<pendiente>", Scope = "member", Target = "~M:IxriZo.Crm.FrmCrmEmbudo.Dispose(System.Boolean)")]
	partial class FrmCrmEmbudo
	{
		private System.ComponentModel.IContainer components;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("MicrosoftCodeAnalysisCorrectness", "RS1035:No usar las API prohibidas para los analizadores", Justification = "<pendiente>", Scope = "member", Target = "~M:IxriZo.Crm.FrmCrmEmbudo.InitializeComponent")]
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.barManager1 = new DevExpress.XtraBars.BarManager(this.components);
			this.barTools = new DevExpress.XtraBars.Bar();
			this.barBtnNuevo = new DevExpress.XtraBars.BarButtonItem();
			this.barBtnMover = new DevExpress.XtraBars.BarButtonItem();
			this.barBtnAbrir = new DevExpress.XtraBars.BarButtonItem();
			this.barBtnActualizar = new DevExpress.XtraBars.BarButtonItem();
			this.barBtnCerrar = new DevExpress.XtraBars.BarButtonItem();
			this.barDockControlTop = new DevExpress.XtraBars.BarDockControl();
			this.barDockControlBottom = new DevExpress.XtraBars.BarDockControl();
			this.barDockControlLeft = new DevExpress.XtraBars.BarDockControl();
			this.barDockControlRight = new DevExpress.XtraBars.BarDockControl();
			this.flowFiltros = new System.Windows.Forms.FlowLayoutPanel();
			this.lblBuscar = new DevExpress.XtraEditors.LabelControl();
			this.txtBuscar = new DevExpress.XtraEditors.TextEdit();
			this.lblVendedor = new DevExpress.XtraEditors.LabelControl();
			this.lueVendedor = new DevExpress.XtraEditors.LookUpEdit();
			this.lblGiro = new DevExpress.XtraEditors.LabelControl();
			this.lueGiro = new DevExpress.XtraEditors.LookUpEdit();
			this.lblCerradas = new DevExpress.XtraEditors.LabelControl();
			this.spnCerradas = new DevExpress.XtraEditors.SpinEdit();
			this.lblDias = new DevExpress.XtraEditors.LabelControl();
			this.banda = new IxriZo.Consultas.BandaIndicadores();
			this.gridEmbudo = new DevExpress.XtraGrid.GridControl();
			this.tileView1 = new DevExpress.XtraGrid.Views.Tile.TileView();
			this.colIdProspecto = new DevExpress.XtraGrid.Columns.GridColumn();
			this.colIdEtapa = new DevExpress.XtraGrid.Columns.GridColumn();
			this.colNombre = new DevExpress.XtraGrid.Columns.GridColumn();
			this.timerBuscar = new System.Windows.Forms.Timer(this.components);
			((System.ComponentModel.ISupportInitialize)(this.barManager1)).BeginInit();
			this.flowFiltros.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.txtBuscar.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.lueVendedor.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.lueGiro.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.spnCerradas.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.gridEmbudo)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.tileView1)).BeginInit();
			this.SuspendLayout();
			// 
			// barManager1
			// 
			this.barManager1.Bars.AddRange(new DevExpress.XtraBars.Bar[] {
            this.barTools});
			this.barManager1.DockControls.Add(this.barDockControlTop);
			this.barManager1.DockControls.Add(this.barDockControlBottom);
			this.barManager1.DockControls.Add(this.barDockControlLeft);
			this.barManager1.DockControls.Add(this.barDockControlRight);
			this.barManager1.Form = this;
			this.barManager1.Items.AddRange(new DevExpress.XtraBars.BarItem[] {
            this.barBtnNuevo,
            this.barBtnMover,
            this.barBtnAbrir,
            this.barBtnActualizar,
            this.barBtnCerrar});
			this.barManager1.MainMenu = this.barTools;
			this.barManager1.MaxItemId = 5;
			// 
			// barTools
			// 
			this.barTools.BarName = "Tools";
			this.barTools.DockCol = 0;
			this.barTools.DockRow = 0;
			this.barTools.DockStyle = DevExpress.XtraBars.BarDockStyle.Top;
			this.barTools.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[] {
            new DevExpress.XtraBars.LinkPersistInfo(this.barBtnNuevo),
            new DevExpress.XtraBars.LinkPersistInfo(this.barBtnMover, true),
            new DevExpress.XtraBars.LinkPersistInfo(this.barBtnAbrir),
            new DevExpress.XtraBars.LinkPersistInfo(this.barBtnActualizar, true),
            new DevExpress.XtraBars.LinkPersistInfo(this.barBtnCerrar)});
			this.barTools.OptionsBar.MultiLine = true;
			this.barTools.OptionsBar.UseWholeRow = true;
			this.barTools.Text = "Tools";
			// 
			// barBtnNuevo
			// 
			this.barBtnNuevo.Caption = "Nuevo prospecto";
			this.barBtnNuevo.Id = 0;
			this.barBtnNuevo.Name = "barBtnNuevo";
			this.barBtnNuevo.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.barBtnNuevo_ItemClick);
			// 
			// barBtnMover
			// 
			this.barBtnMover.Caption = "Mover a otra etapa…";
			this.barBtnMover.Id = 1;
			this.barBtnMover.Name = "barBtnMover";
			this.barBtnMover.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.barBtnMover_ItemClick);
			// 
			// barBtnAbrir
			// 
			this.barBtnAbrir.Caption = "Abrir ficha";
			this.barBtnAbrir.Id = 2;
			this.barBtnAbrir.Name = "barBtnAbrir";
			this.barBtnAbrir.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.barBtnAbrir_ItemClick);
			// 
			// barBtnActualizar
			// 
			this.barBtnActualizar.Caption = "Actualizar";
			this.barBtnActualizar.Id = 3;
			this.barBtnActualizar.Name = "barBtnActualizar";
			this.barBtnActualizar.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.barBtnActualizar_ItemClick);
			// 
			// barBtnCerrar
			// 
			this.barBtnCerrar.Caption = "Cerrar";
			this.barBtnCerrar.Id = 4;
			this.barBtnCerrar.Name = "barBtnCerrar";
			this.barBtnCerrar.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.barBtnCerrar_ItemClick);
			// 
			// flowFiltros
			// 
			this.flowFiltros.AutoSize = true;
			this.flowFiltros.Controls.Add(this.lblBuscar);
			this.flowFiltros.Controls.Add(this.txtBuscar);
			this.flowFiltros.Controls.Add(this.lblVendedor);
			this.flowFiltros.Controls.Add(this.lueVendedor);
			this.flowFiltros.Controls.Add(this.lblGiro);
			this.flowFiltros.Controls.Add(this.lueGiro);
			this.flowFiltros.Controls.Add(this.lblCerradas);
			this.flowFiltros.Controls.Add(this.spnCerradas);
			this.flowFiltros.Controls.Add(this.lblDias);
			this.flowFiltros.Dock = System.Windows.Forms.DockStyle.Top;
			this.flowFiltros.Name = "flowFiltros";
			this.flowFiltros.Padding = new System.Windows.Forms.Padding(8, 8, 8, 4);
			this.flowFiltros.TabIndex = 0;
			// 
			// lblBuscar
			// 
			this.lblBuscar.Margin = new System.Windows.Forms.Padding(3, 7, 3, 3);
			this.lblBuscar.Name = "lblBuscar";
			this.lblBuscar.Text = "Buscar";
			// 
			// txtBuscar
			// 
			this.txtBuscar.Name = "txtBuscar";
			this.txtBuscar.Properties.NullValuePrompt = "Prospecto, contacto o teléfono";
			this.txtBuscar.Size = new System.Drawing.Size(220, 22);
			this.txtBuscar.TabIndex = 1;
			this.txtBuscar.EditValueChanged += new System.EventHandler(this.txtBuscar_EditValueChanged);
			this.txtBuscar.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtBuscar_KeyDown);
			// 
			// lblVendedor
			// 
			this.lblVendedor.Margin = new System.Windows.Forms.Padding(12, 7, 3, 3);
			this.lblVendedor.Name = "lblVendedor";
			this.lblVendedor.Text = "Vendedor";
			// 
			// lueVendedor
			// 
			this.lueVendedor.Name = "lueVendedor";
			this.lueVendedor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo),
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Delete)});
			this.lueVendedor.Size = new System.Drawing.Size(170, 22);
			this.lueVendedor.TabIndex = 2;
			this.lueVendedor.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.lueFiltro_ButtonClick);
			this.lueVendedor.EditValueChanged += new System.EventHandler(this.lueFiltro_EditValueChanged);
			// 
			// lblGiro
			// 
			this.lblGiro.Margin = new System.Windows.Forms.Padding(12, 7, 3, 3);
			this.lblGiro.Name = "lblGiro";
			this.lblGiro.Text = "Giro";
			// 
			// lueGiro
			// 
			this.lueGiro.Name = "lueGiro";
			this.lueGiro.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo),
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Delete)});
			this.lueGiro.Size = new System.Drawing.Size(150, 22);
			this.lueGiro.TabIndex = 3;
			this.lueGiro.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.lueFiltro_ButtonClick);
			this.lueGiro.EditValueChanged += new System.EventHandler(this.lueFiltro_EditValueChanged);
			// 
			// lblCerradas
			// 
			this.lblCerradas.Margin = new System.Windows.Forms.Padding(12, 7, 3, 3);
			this.lblCerradas.Name = "lblCerradas";
			this.lblCerradas.Text = "Ganadas y perdidas de los últimos";
			// 
			// spnCerradas
			// 
			this.spnCerradas.EditValue = new decimal(new int[] {
            30,
            0,
            0,
            0});
			this.spnCerradas.Name = "spnCerradas";
			this.spnCerradas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
			this.spnCerradas.Properties.IsFloatValue = false;
			this.spnCerradas.Properties.MaxValue = new decimal(new int[] {
            3650,
            0,
            0,
            0});
			this.spnCerradas.Size = new System.Drawing.Size(64, 22);
			this.spnCerradas.TabIndex = 4;
			this.spnCerradas.ToolTip = "Con 0 se enseñan todas las ventas ganadas y perdidas, sin importar cuándo se cerraron.";
			this.spnCerradas.EditValueChanged += new System.EventHandler(this.lueFiltro_EditValueChanged);
			// 
			// lblDias
			// 
			this.lblDias.Margin = new System.Windows.Forms.Padding(3, 7, 3, 3);
			this.lblDias.Name = "lblDias";
			this.lblDias.Text = "días";
			// 
			// banda
			// 
			this.banda.Dock = System.Windows.Forms.DockStyle.Top;
			this.banda.Name = "banda";
			this.banda.Padding = new System.Windows.Forms.Padding(4, 0, 4, 4);
			this.banda.Size = new System.Drawing.Size(1100, 96);
			this.banda.TabIndex = 1;
			// 
			// gridEmbudo
			// 
			this.gridEmbudo.Dock = System.Windows.Forms.DockStyle.Fill;
			this.gridEmbudo.MainView = this.tileView1;
			this.gridEmbudo.MenuManager = this.barManager1;
			this.gridEmbudo.Name = "gridEmbudo";
			this.gridEmbudo.TabIndex = 2;
			this.gridEmbudo.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.tileView1});
			// 
			// tileView1
			// 
			this.tileView1.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.colIdProspecto,
            this.colIdEtapa,
            this.colNombre});
			this.tileView1.ColumnSet.GroupColumn = this.colIdEtapa;
			this.tileView1.GridControl = this.gridEmbudo;
			this.tileView1.Name = "tileView1";
			this.tileView1.OptionsDragDrop.AllowDrag = true;
			this.tileView1.OptionsKanban.ShowGroupBackground = DevExpress.Utils.DefaultBoolean.True;
			this.tileView1.OptionsTiles.AllowPressAnimation = false;
			this.tileView1.OptionsTiles.HighlightFocusedTileOnGridLoad = false;
			this.tileView1.OptionsTiles.IndentBetweenGroups = 12;
			this.tileView1.OptionsTiles.IndentBetweenItems = 8;
			this.tileView1.OptionsTiles.ItemSize = new System.Drawing.Size(248, 112);
			this.tileView1.OptionsTiles.LayoutMode = DevExpress.XtraGrid.Views.Tile.TileViewLayoutMode.Kanban;
			this.tileView1.OptionsTiles.Orientation = System.Windows.Forms.Orientation.Horizontal;
			this.tileView1.CustomDrawTile += new System.EventHandler<DevExpress.XtraGrid.Views.Tile.TileViewItemCustomDrawEventArgs>(this.tileView1_CustomDrawTile);
			this.tileView1.CustomDrawEmptyForeground += new DevExpress.XtraGrid.Views.Base.CustomDrawEventHandler(this.tileView1_CustomDrawEmptyForeground);
			this.tileView1.ItemDoubleClick += new DevExpress.XtraGrid.Views.Tile.TileViewItemClickEventHandler(this.tileView1_ItemDoubleClick);
			this.tileView1.ItemDrop += new DevExpress.XtraGrid.Views.Tile.TileViewItemDropEventHandler(this.tileView1_ItemDrop);
			this.tileView1.GroupFooterButtonClick += new DevExpress.XtraGrid.Views.Tile.GroupFooterButtonClickEventHandler(this.tileView1_GroupFooterButtonClick);
			// 
			// colIdProspecto
			// 
			this.colIdProspecto.FieldName = "IdProspecto";
			this.colIdProspecto.Name = "colIdProspecto";
			this.colIdProspecto.Visible = true;
			this.colIdProspecto.VisibleIndex = 0;
			// 
			// colIdEtapa
			// 
			this.colIdEtapa.FieldName = "IdEtapa";
			this.colIdEtapa.Name = "colIdEtapa";
			this.colIdEtapa.OptionsColumn.ShowCaption = false;
			this.colIdEtapa.Visible = true;
			this.colIdEtapa.VisibleIndex = 1;
			// 
			// colNombre
			// 
			this.colNombre.FieldName = "Nombre";
			this.colNombre.Name = "colNombre";
			this.colNombre.Visible = true;
			this.colNombre.VisibleIndex = 2;
			// 
			// timerBuscar
			// 
			this.timerBuscar.Interval = 400;
			this.timerBuscar.Tick += new System.EventHandler(this.timerBuscar_Tick);
			// 
			// FrmCrmEmbudo
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(1100, 640);
			this.Controls.Add(this.gridEmbudo);
			this.Controls.Add(this.banda);
			this.Controls.Add(this.flowFiltros);
			this.Controls.Add(this.barDockControlLeft);
			this.Controls.Add(this.barDockControlRight);
			this.Controls.Add(this.barDockControlBottom);
			this.Controls.Add(this.barDockControlTop);
			this.Name = "FrmCrmEmbudo";
			this.Text = "Embudo de ventas";
			this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
			this.Load += new System.EventHandler(this.FrmCrmEmbudo_Load);
			((System.ComponentModel.ISupportInitialize)(this.barManager1)).EndInit();
			this.flowFiltros.ResumeLayout(false);
			this.flowFiltros.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.txtBuscar.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.lueVendedor.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.lueGiro.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.spnCerradas.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.gridEmbudo)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.tileView1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		private DevExpress.XtraBars.BarManager barManager1;
		private DevExpress.XtraBars.Bar barTools;
		private DevExpress.XtraBars.BarButtonItem barBtnNuevo;
		private DevExpress.XtraBars.BarButtonItem barBtnMover;
		private DevExpress.XtraBars.BarButtonItem barBtnAbrir;
		private DevExpress.XtraBars.BarButtonItem barBtnActualizar;
		private DevExpress.XtraBars.BarButtonItem barBtnCerrar;
		private DevExpress.XtraBars.BarDockControl barDockControlTop;
		private DevExpress.XtraBars.BarDockControl barDockControlBottom;
		private DevExpress.XtraBars.BarDockControl barDockControlLeft;
		private DevExpress.XtraBars.BarDockControl barDockControlRight;
		private System.Windows.Forms.FlowLayoutPanel flowFiltros;
		private DevExpress.XtraEditors.LabelControl lblBuscar;
		private DevExpress.XtraEditors.TextEdit txtBuscar;
		private DevExpress.XtraEditors.LabelControl lblVendedor;
		private DevExpress.XtraEditors.LookUpEdit lueVendedor;
		private DevExpress.XtraEditors.LabelControl lblGiro;
		private DevExpress.XtraEditors.LookUpEdit lueGiro;
		private DevExpress.XtraEditors.LabelControl lblCerradas;
		private DevExpress.XtraEditors.SpinEdit spnCerradas;
		private DevExpress.XtraEditors.LabelControl lblDias;
		private Consultas.BandaIndicadores banda;
		private DevExpress.XtraGrid.GridControl gridEmbudo;
		private DevExpress.XtraGrid.Views.Tile.TileView tileView1;
		private DevExpress.XtraGrid.Columns.GridColumn colIdProspecto;
		private DevExpress.XtraGrid.Columns.GridColumn colIdEtapa;
		private DevExpress.XtraGrid.Columns.GridColumn colNombre;
		private System.Windows.Forms.Timer timerBuscar;
	}
}
