namespace IxriZo.CartaPorte
{
    partial class FrmGenerarCartaPorte
    {
        private System.ComponentModel.IContainer components = null;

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
            this.tabs = new DevExpress.XtraTab.XtraTabControl();
            this.tabEnc = new DevExpress.XtraTab.XtraTabPage();
            this.tlpEnc = new System.Windows.Forms.TableLayoutPanel();
            this.lblFolio = new DevExpress.XtraEditors.LabelControl();
            this.txtFolio = new DevExpress.XtraEditors.TextEdit();
            this.lblFactura = new DevExpress.XtraEditors.LabelControl();
            this.lueFactura = new DevExpress.XtraEditors.LookUpEdit();
            this.chkTranspInternac = new DevExpress.XtraEditors.CheckEdit();
            this.lblEntradaSalida = new DevExpress.XtraEditors.LabelControl();
            this.cmbEntradaSalida = new DevExpress.XtraEditors.ComboBoxEdit();
            this.lblRegimenes = new DevExpress.XtraEditors.LabelControl();
            this.txtRegimenes = new DevExpress.XtraEditors.TextEdit();
            this.lblDist = new DevExpress.XtraEditors.LabelControl();
            this.txtTotalDist = new DevExpress.XtraEditors.CalcEdit();
            this.lblVia = new DevExpress.XtraEditors.LabelControl();
            this.lblViaValor = new DevExpress.XtraEditors.LabelControl();
            this.lblObs = new DevExpress.XtraEditors.LabelControl();
            this.txtObservaciones = new DevExpress.XtraEditors.TextEdit();
            this.tabUbic = new DevExpress.XtraTab.XtraTabPage();
            this.gridUbic = new DevExpress.XtraGrid.GridControl();
            this.gridViewUbic = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.pnlUbicBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnAddOrigen = new DevExpress.XtraEditors.SimpleButton();
            this.btnAddDestino = new DevExpress.XtraEditors.SimpleButton();
            this.btnDelUbic = new DevExpress.XtraEditors.SimpleButton();
            this.tabMerc = new DevExpress.XtraTab.XtraTabPage();
            this.gridMerc = new DevExpress.XtraGrid.GridControl();
            this.gridViewMerc = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.pnlMercBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnAddMerc = new DevExpress.XtraEditors.SimpleButton();
            this.btnDelMerc = new DevExpress.XtraEditors.SimpleButton();
            this.tabAuto = new DevExpress.XtraTab.XtraTabPage();
            this.gridRemol = new DevExpress.XtraGrid.GridControl();
            this.gridViewRem = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.pnlRemBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.lblRemolques = new DevExpress.XtraEditors.LabelControl();
            this.btnAddRem = new DevExpress.XtraEditors.SimpleButton();
            this.btnDelRem = new DevExpress.XtraEditors.SimpleButton();
            this.tlpAuto = new System.Windows.Forms.TableLayoutPanel();
            this.lblPermiso = new DevExpress.XtraEditors.LabelControl();
            this.luePermSCT = new DevExpress.XtraEditors.LookUpEdit();
            this.lblNumPermiso = new DevExpress.XtraEditors.LabelControl();
            this.txtNumPermiso = new DevExpress.XtraEditors.TextEdit();
            this.lblConfig = new DevExpress.XtraEditors.LabelControl();
            this.lueConfig = new DevExpress.XtraEditors.LookUpEdit();
            this.lblPlaca = new DevExpress.XtraEditors.LabelControl();
            this.txtPlaca = new DevExpress.XtraEditors.TextEdit();
            this.lblAnio = new DevExpress.XtraEditors.LabelControl();
            this.txtAnio = new DevExpress.XtraEditors.TextEdit();
            this.lblPesoBV = new DevExpress.XtraEditors.LabelControl();
            this.txtPesoBV = new DevExpress.XtraEditors.CalcEdit();
            this.lblAseg = new DevExpress.XtraEditors.LabelControl();
            this.txtAseg = new DevExpress.XtraEditors.TextEdit();
            this.lblPoliza = new DevExpress.XtraEditors.LabelControl();
            this.txtPoliza = new DevExpress.XtraEditors.TextEdit();
            this.tabFig = new DevExpress.XtraTab.XtraTabPage();
            this.gridFig = new DevExpress.XtraGrid.GridControl();
            this.gridViewFig = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.pnlFigBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnAddFig = new DevExpress.XtraEditors.SimpleButton();
            this.btnDelFig = new DevExpress.XtraEditors.SimpleButton();
            this.pnlBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnTimbrar = new DevExpress.XtraEditors.SimpleButton();
            this.btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.tabs)).BeginInit();
            this.tabs.SuspendLayout();
            this.tabEnc.SuspendLayout();
            this.tlpEnc.SuspendLayout();
            this.tabUbic.SuspendLayout();
            this.pnlUbicBotones.SuspendLayout();
            this.tabMerc.SuspendLayout();
            this.pnlMercBotones.SuspendLayout();
            this.tabAuto.SuspendLayout();
            this.pnlRemBotones.SuspendLayout();
            this.tlpAuto.SuspendLayout();
            this.tabFig.SuspendLayout();
            this.pnlFigBotones.SuspendLayout();
            this.pnlBotones.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabs
            // 
            this.tabs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabs.Name = "tabs";
            this.tabs.SelectedTabPage = this.tabEnc;
            this.tabs.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] {
            this.tabEnc,
            this.tabUbic,
            this.tabMerc,
            this.tabAuto,
            this.tabFig});
            // 
            // tabEnc
            // 
            this.tabEnc.Controls.Add(this.tlpEnc);
            this.tabEnc.Name = "tabEnc";
            this.tabEnc.Text = "Encabezado";
            // 
            // tlpEnc
            // 
            this.tlpEnc.AutoScroll = true;
            this.tlpEnc.ColumnCount = 2;
            this.tlpEnc.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpEnc.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpEnc.Controls.Add(this.lblFolio, 0, 0);
            this.tlpEnc.Controls.Add(this.txtFolio, 1, 0);
            this.tlpEnc.Controls.Add(this.lblFactura, 0, 1);
            this.tlpEnc.Controls.Add(this.lueFactura, 1, 1);
            this.tlpEnc.Controls.Add(this.chkTranspInternac, 1, 2);
            this.tlpEnc.Controls.Add(this.lblEntradaSalida, 0, 3);
            this.tlpEnc.Controls.Add(this.cmbEntradaSalida, 1, 3);
            this.tlpEnc.Controls.Add(this.lblRegimenes, 0, 4);
            this.tlpEnc.Controls.Add(this.txtRegimenes, 1, 4);
            this.tlpEnc.Controls.Add(this.lblDist, 0, 5);
            this.tlpEnc.Controls.Add(this.txtTotalDist, 1, 5);
            this.tlpEnc.Controls.Add(this.lblVia, 0, 6);
            this.tlpEnc.Controls.Add(this.lblViaValor, 1, 6);
            this.tlpEnc.Controls.Add(this.lblObs, 0, 7);
            this.tlpEnc.Controls.Add(this.txtObservaciones, 1, 7);
            this.tlpEnc.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpEnc.Name = "tlpEnc";
            this.tlpEnc.Padding = new System.Windows.Forms.Padding(12);
            this.tlpEnc.RowCount = 9;
            this.tlpEnc.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpEnc.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpEnc.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpEnc.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpEnc.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpEnc.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpEnc.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpEnc.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpEnc.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            // 
            // lblFolio
            // 
            this.lblFolio.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblFolio.Name = "lblFolio";
            this.lblFolio.Text = "Folio:";
            // 
            // txtFolio
            // 
            this.txtFolio.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtFolio.Name = "txtFolio";
            this.txtFolio.Properties.ReadOnly = true;
            // 
            // lblFactura
            // 
            this.lblFactura.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblFactura.Name = "lblFactura";
            this.lblFactura.Text = "Factura que ampara:";
            // 
            // lueFactura
            // 
            this.lueFactura.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lueFactura.Name = "lueFactura";
            this.lueFactura.Properties.NullText = "(ninguna: traslado de mercancía propia)";
            this.lueFactura.Properties.ShowHeader = false;
            // 
            // chkTranspInternac
            // 
            this.chkTranspInternac.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkTranspInternac.Name = "chkTranspInternac";
            this.chkTranspInternac.Properties.Caption = "Transporte internacional";
            this.chkTranspInternac.CheckedChanged += new System.EventHandler(this.chkTranspInternac_CheckedChanged);
            // 
            // lblEntradaSalida
            // 
            this.lblEntradaSalida.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblEntradaSalida.Name = "lblEntradaSalida";
            this.lblEntradaSalida.Text = "Entrada o salida:";
            // 
            // cmbEntradaSalida
            // 
            this.cmbEntradaSalida.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.cmbEntradaSalida.Enabled = false;
            this.cmbEntradaSalida.Name = "cmbEntradaSalida";
            this.cmbEntradaSalida.Properties.Items.AddRange(new object[] {
            "Entrada",
            "Salida"});
            this.cmbEntradaSalida.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbEntradaSalida.Size = new System.Drawing.Size(160, 20);
            // 
            // lblRegimenes
            // 
            this.lblRegimenes.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblRegimenes.Name = "lblRegimenes";
            this.lblRegimenes.Text = "Regímenes aduaneros:";
            // 
            // txtRegimenes
            // 
            this.txtRegimenes.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtRegimenes.Enabled = false;
            this.txtRegimenes.Name = "txtRegimenes";
            this.txtRegimenes.Properties.NullValuePrompt = "Claves del SAT separadas por coma, p. ej. IMD, EXD (hasta 10)";
            // 
            // lblDist
            // 
            this.lblDist.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblDist.Name = "lblDist";
            this.lblDist.Text = "Distancia total (km):";
            // 
            // txtTotalDist
            // 
            this.txtTotalDist.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.txtTotalDist.Name = "txtTotalDist";
            this.txtTotalDist.Properties.DisplayFormat.FormatString = "N3";
            this.txtTotalDist.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.txtTotalDist.Properties.Precision = 3;
            this.txtTotalDist.Size = new System.Drawing.Size(160, 20);
            // 
            // lblVia
            // 
            this.lblVia.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblVia.Name = "lblVia";
            this.lblVia.Text = "Vía de transporte:";
            // 
            // lblViaValor
            // 
            this.lblViaValor.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblViaValor.Name = "lblViaValor";
            this.lblViaValor.Text = "01 - Autotransporte federal";
            // 
            // lblObs
            // 
            this.lblObs.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblObs.Name = "lblObs";
            this.lblObs.Text = "Observaciones:";
            // 
            // txtObservaciones
            // 
            this.txtObservaciones.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtObservaciones.Name = "txtObservaciones";
            // 
            // tabUbic
            // 
            this.tabUbic.Controls.Add(this.gridUbic);
            this.tabUbic.Controls.Add(this.pnlUbicBotones);
            this.tabUbic.Name = "tabUbic";
            this.tabUbic.Text = "Ubicaciones";
            // 
            // gridUbic
            // 
            this.gridUbic.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridUbic.MainView = this.gridViewUbic;
            this.gridUbic.Name = "gridUbic";
            this.gridUbic.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridViewUbic});
            // 
            // gridViewUbic
            // 
            this.gridViewUbic.GridControl = this.gridUbic;
            this.gridViewUbic.Name = "gridViewUbic";
            this.gridViewUbic.OptionsView.ShowGroupPanel = false;
            // 
            // pnlUbicBotones
            // 
            this.pnlUbicBotones.AutoSize = true;
            this.pnlUbicBotones.Controls.Add(this.btnAddOrigen);
            this.pnlUbicBotones.Controls.Add(this.btnAddDestino);
            this.pnlUbicBotones.Controls.Add(this.btnDelUbic);
            this.pnlUbicBotones.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlUbicBotones.Name = "pnlUbicBotones";
            this.pnlUbicBotones.Padding = new System.Windows.Forms.Padding(4);
            // 
            // btnAddOrigen
            // 
            this.btnAddOrigen.AutoSize = true;
            this.btnAddOrigen.Name = "btnAddOrigen";
            this.btnAddOrigen.Text = "Agregar origen";
            this.btnAddOrigen.Click += new System.EventHandler(this.btnAddOrigen_Click);
            // 
            // btnAddDestino
            // 
            this.btnAddDestino.AutoSize = true;
            this.btnAddDestino.Name = "btnAddDestino";
            this.btnAddDestino.Text = "Agregar destino";
            this.btnAddDestino.Click += new System.EventHandler(this.btnAddDestino_Click);
            // 
            // btnDelUbic
            // 
            this.btnDelUbic.AutoSize = true;
            this.btnDelUbic.Name = "btnDelUbic";
            this.btnDelUbic.Text = "Eliminar";
            this.btnDelUbic.Click += new System.EventHandler(this.btnDelUbic_Click);
            // 
            // tabMerc
            // 
            this.tabMerc.Controls.Add(this.gridMerc);
            this.tabMerc.Controls.Add(this.pnlMercBotones);
            this.tabMerc.Name = "tabMerc";
            this.tabMerc.Text = "Mercancías";
            // 
            // gridMerc
            // 
            this.gridMerc.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridMerc.MainView = this.gridViewMerc;
            this.gridMerc.Name = "gridMerc";
            this.gridMerc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridViewMerc});
            // 
            // gridViewMerc
            // 
            this.gridViewMerc.GridControl = this.gridMerc;
            this.gridViewMerc.Name = "gridViewMerc";
            this.gridViewMerc.OptionsView.ShowGroupPanel = false;
            // 
            // pnlMercBotones
            // 
            this.pnlMercBotones.AutoSize = true;
            this.pnlMercBotones.Controls.Add(this.btnAddMerc);
            this.pnlMercBotones.Controls.Add(this.btnDelMerc);
            this.pnlMercBotones.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlMercBotones.Name = "pnlMercBotones";
            this.pnlMercBotones.Padding = new System.Windows.Forms.Padding(4);
            // 
            // btnAddMerc
            // 
            this.btnAddMerc.AutoSize = true;
            this.btnAddMerc.Name = "btnAddMerc";
            this.btnAddMerc.Text = "Agregar mercancía";
            this.btnAddMerc.Click += new System.EventHandler(this.btnAddMerc_Click);
            // 
            // btnDelMerc
            // 
            this.btnDelMerc.AutoSize = true;
            this.btnDelMerc.Name = "btnDelMerc";
            this.btnDelMerc.Text = "Eliminar";
            this.btnDelMerc.Click += new System.EventHandler(this.btnDelMerc_Click);
            // 
            // tabAuto
            // 
            this.tabAuto.Controls.Add(this.gridRemol);
            this.tabAuto.Controls.Add(this.pnlRemBotones);
            this.tabAuto.Controls.Add(this.tlpAuto);
            this.tabAuto.Name = "tabAuto";
            this.tabAuto.Text = "Autotransporte";
            // 
            // gridRemol
            // 
            this.gridRemol.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridRemol.MainView = this.gridViewRem;
            this.gridRemol.Name = "gridRemol";
            this.gridRemol.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridViewRem});
            // 
            // gridViewRem
            // 
            this.gridViewRem.GridControl = this.gridRemol;
            this.gridViewRem.Name = "gridViewRem";
            this.gridViewRem.OptionsView.ShowGroupPanel = false;
            // 
            // pnlRemBotones
            // 
            this.pnlRemBotones.AutoSize = true;
            this.pnlRemBotones.Controls.Add(this.lblRemolques);
            this.pnlRemBotones.Controls.Add(this.btnAddRem);
            this.pnlRemBotones.Controls.Add(this.btnDelRem);
            this.pnlRemBotones.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlRemBotones.Name = "pnlRemBotones";
            this.pnlRemBotones.Padding = new System.Windows.Forms.Padding(4);
            // 
            // lblRemolques
            // 
            this.lblRemolques.Margin = new System.Windows.Forms.Padding(3, 8, 12, 3);
            this.lblRemolques.Name = "lblRemolques";
            this.lblRemolques.Text = "Remolques:";
            // 
            // btnAddRem
            // 
            this.btnAddRem.AutoSize = true;
            this.btnAddRem.Name = "btnAddRem";
            this.btnAddRem.Text = "Agregar remolque";
            this.btnAddRem.Click += new System.EventHandler(this.btnAddRem_Click);
            // 
            // btnDelRem
            // 
            this.btnDelRem.AutoSize = true;
            this.btnDelRem.Name = "btnDelRem";
            this.btnDelRem.Text = "Eliminar";
            this.btnDelRem.Click += new System.EventHandler(this.btnDelRem_Click);
            // 
            // tlpAuto
            // 
            this.tlpAuto.AutoSize = true;
            this.tlpAuto.ColumnCount = 2;
            this.tlpAuto.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpAuto.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpAuto.Controls.Add(this.lblPermiso, 0, 0);
            this.tlpAuto.Controls.Add(this.luePermSCT, 1, 0);
            this.tlpAuto.Controls.Add(this.lblNumPermiso, 0, 1);
            this.tlpAuto.Controls.Add(this.txtNumPermiso, 1, 1);
            this.tlpAuto.Controls.Add(this.lblConfig, 0, 2);
            this.tlpAuto.Controls.Add(this.lueConfig, 1, 2);
            this.tlpAuto.Controls.Add(this.lblPlaca, 0, 3);
            this.tlpAuto.Controls.Add(this.txtPlaca, 1, 3);
            this.tlpAuto.Controls.Add(this.lblAnio, 0, 4);
            this.tlpAuto.Controls.Add(this.txtAnio, 1, 4);
            this.tlpAuto.Controls.Add(this.lblPesoBV, 0, 5);
            this.tlpAuto.Controls.Add(this.txtPesoBV, 1, 5);
            this.tlpAuto.Controls.Add(this.lblAseg, 0, 6);
            this.tlpAuto.Controls.Add(this.txtAseg, 1, 6);
            this.tlpAuto.Controls.Add(this.lblPoliza, 0, 7);
            this.tlpAuto.Controls.Add(this.txtPoliza, 1, 7);
            this.tlpAuto.Dock = System.Windows.Forms.DockStyle.Top;
            this.tlpAuto.Name = "tlpAuto";
            this.tlpAuto.Padding = new System.Windows.Forms.Padding(12, 12, 12, 4);
            this.tlpAuto.RowCount = 8;
            this.tlpAuto.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpAuto.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpAuto.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpAuto.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpAuto.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpAuto.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpAuto.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpAuto.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            // 
            // lblPermiso
            // 
            this.lblPermiso.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblPermiso.Name = "lblPermiso";
            this.lblPermiso.Text = "Tipo de permiso SCT:";
            // 
            // luePermSCT
            // 
            this.luePermSCT.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.luePermSCT.Name = "luePermSCT";
            this.luePermSCT.Properties.NullText = "(seleccione)";
            this.luePermSCT.Properties.ShowHeader = false;
            // 
            // lblNumPermiso
            // 
            this.lblNumPermiso.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblNumPermiso.Name = "lblNumPermiso";
            this.lblNumPermiso.Text = "Número de permiso:";
            // 
            // txtNumPermiso
            // 
            this.txtNumPermiso.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtNumPermiso.Name = "txtNumPermiso";
            // 
            // lblConfig
            // 
            this.lblConfig.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblConfig.Name = "lblConfig";
            this.lblConfig.Text = "Configuración vehicular:";
            // 
            // lueConfig
            // 
            this.lueConfig.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lueConfig.Name = "lueConfig";
            this.lueConfig.Properties.NullText = "(seleccione)";
            this.lueConfig.Properties.ShowHeader = false;
            // 
            // lblPlaca
            // 
            this.lblPlaca.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblPlaca.Name = "lblPlaca";
            this.lblPlaca.Text = "Placa:";
            // 
            // txtPlaca
            // 
            this.txtPlaca.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.txtPlaca.Name = "txtPlaca";
            this.txtPlaca.Properties.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.txtPlaca.Properties.MaxLength = 7;
            this.txtPlaca.Size = new System.Drawing.Size(140, 20);
            // 
            // lblAnio
            // 
            this.lblAnio.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblAnio.Name = "lblAnio";
            this.lblAnio.Text = "Año del modelo:";
            // 
            // txtAnio
            // 
            this.txtAnio.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.txtAnio.Name = "txtAnio";
            this.txtAnio.Properties.MaxLength = 4;
            this.txtAnio.Size = new System.Drawing.Size(80, 20);
            // 
            // lblPesoBV
            // 
            this.lblPesoBV.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblPesoBV.Name = "lblPesoBV";
            this.lblPesoBV.Text = "Peso bruto vehicular (t):";
            // 
            // txtPesoBV
            // 
            this.txtPesoBV.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.txtPesoBV.Name = "txtPesoBV";
            this.txtPesoBV.Properties.DisplayFormat.FormatString = "N2";
            this.txtPesoBV.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.txtPesoBV.Properties.Precision = 2;
            this.txtPesoBV.Size = new System.Drawing.Size(120, 20);
            // 
            // lblAseg
            // 
            this.lblAseg.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblAseg.Name = "lblAseg";
            this.lblAseg.Text = "Aseguradora (resp. civil):";
            // 
            // txtAseg
            // 
            this.txtAseg.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtAseg.Name = "txtAseg";
            // 
            // lblPoliza
            // 
            this.lblPoliza.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblPoliza.Name = "lblPoliza";
            this.lblPoliza.Text = "Póliza:";
            // 
            // txtPoliza
            // 
            this.txtPoliza.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtPoliza.Name = "txtPoliza";
            // 
            // tabFig
            // 
            this.tabFig.Controls.Add(this.gridFig);
            this.tabFig.Controls.Add(this.pnlFigBotones);
            this.tabFig.Name = "tabFig";
            this.tabFig.Text = "Figuras";
            // 
            // gridFig
            // 
            this.gridFig.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridFig.MainView = this.gridViewFig;
            this.gridFig.Name = "gridFig";
            this.gridFig.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridViewFig});
            // 
            // gridViewFig
            // 
            this.gridViewFig.GridControl = this.gridFig;
            this.gridViewFig.Name = "gridViewFig";
            this.gridViewFig.OptionsView.ShowGroupPanel = false;
            // 
            // pnlFigBotones
            // 
            this.pnlFigBotones.AutoSize = true;
            this.pnlFigBotones.Controls.Add(this.btnAddFig);
            this.pnlFigBotones.Controls.Add(this.btnDelFig);
            this.pnlFigBotones.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlFigBotones.Name = "pnlFigBotones";
            this.pnlFigBotones.Padding = new System.Windows.Forms.Padding(4);
            // 
            // btnAddFig
            // 
            this.btnAddFig.AutoSize = true;
            this.btnAddFig.Name = "btnAddFig";
            this.btnAddFig.Text = "Agregar figura";
            this.btnAddFig.Click += new System.EventHandler(this.btnAddFig_Click);
            // 
            // btnDelFig
            // 
            this.btnDelFig.AutoSize = true;
            this.btnDelFig.Name = "btnDelFig";
            this.btnDelFig.Text = "Eliminar";
            this.btnDelFig.Click += new System.EventHandler(this.btnDelFig_Click);
            // 
            // pnlBotones
            // 
            this.pnlBotones.AutoSize = true;
            this.pnlBotones.Controls.Add(this.btnTimbrar);
            this.pnlBotones.Controls.Add(this.btnGuardar);
            this.pnlBotones.Controls.Add(this.btnCerrar);
            this.pnlBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.pnlBotones.Name = "pnlBotones";
            this.pnlBotones.Padding = new System.Windows.Forms.Padding(8);
            // 
            // btnTimbrar
            // 
            this.btnTimbrar.AutoSize = true;
            this.btnTimbrar.Name = "btnTimbrar";
            this.btnTimbrar.Text = "Guardar y timbrar";
            this.btnTimbrar.Click += new System.EventHandler(this.btnTimbrar_Click);
            // 
            // btnGuardar
            // 
            this.btnGuardar.AutoSize = true;
            this.btnGuardar.Name = "btnGuardar";
            this.btnGuardar.Text = "Guardar (borrador)";
            this.btnGuardar.Click += new System.EventHandler(this.btnGuardar_Click);
            // 
            // btnCerrar
            // 
            this.btnCerrar.AutoSize = true;
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
            // 
            // FrmGenerarCartaPorte
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(920, 600);
            this.Controls.Add(this.tabs);
            this.Controls.Add(this.pnlBotones);
            this.MinimumSize = new System.Drawing.Size(640, 480);
            this.Name = "FrmGenerarCartaPorte";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Carta Porte 3.1";
            this.Load += new System.EventHandler(this.FrmGenerarCartaPorte_Load);
            ((System.ComponentModel.ISupportInitialize)(this.tabs)).EndInit();
            this.tabs.ResumeLayout(false);
            this.tabEnc.ResumeLayout(false);
            this.tlpEnc.ResumeLayout(false);
            this.tlpEnc.PerformLayout();
            this.tabUbic.ResumeLayout(false);
            this.tabUbic.PerformLayout();
            this.pnlUbicBotones.ResumeLayout(false);
            this.pnlUbicBotones.PerformLayout();
            this.tabMerc.ResumeLayout(false);
            this.tabMerc.PerformLayout();
            this.pnlMercBotones.ResumeLayout(false);
            this.pnlMercBotones.PerformLayout();
            this.tabAuto.ResumeLayout(false);
            this.tabAuto.PerformLayout();
            this.pnlRemBotones.ResumeLayout(false);
            this.pnlRemBotones.PerformLayout();
            this.tlpAuto.ResumeLayout(false);
            this.tlpAuto.PerformLayout();
            this.tabFig.ResumeLayout(false);
            this.tabFig.PerformLayout();
            this.pnlFigBotones.ResumeLayout(false);
            this.pnlFigBotones.PerformLayout();
            this.pnlBotones.ResumeLayout(false);
            this.pnlBotones.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private DevExpress.XtraTab.XtraTabControl tabs;
        private DevExpress.XtraTab.XtraTabPage tabEnc;
        private System.Windows.Forms.TableLayoutPanel tlpEnc;
        private DevExpress.XtraEditors.LabelControl lblFolio;
        private DevExpress.XtraEditors.TextEdit txtFolio;
        private DevExpress.XtraEditors.LabelControl lblFactura;
        private DevExpress.XtraEditors.LookUpEdit lueFactura;
        private DevExpress.XtraEditors.CheckEdit chkTranspInternac;
        private DevExpress.XtraEditors.LabelControl lblEntradaSalida;
        private DevExpress.XtraEditors.ComboBoxEdit cmbEntradaSalida;
        private DevExpress.XtraEditors.LabelControl lblRegimenes;
        private DevExpress.XtraEditors.TextEdit txtRegimenes;
        private DevExpress.XtraEditors.LabelControl lblDist;
        private DevExpress.XtraEditors.CalcEdit txtTotalDist;
        private DevExpress.XtraEditors.LabelControl lblVia;
        private DevExpress.XtraEditors.LabelControl lblViaValor;
        private DevExpress.XtraEditors.LabelControl lblObs;
        private DevExpress.XtraEditors.TextEdit txtObservaciones;
        private DevExpress.XtraTab.XtraTabPage tabUbic;
        private DevExpress.XtraGrid.GridControl gridUbic;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewUbic;
        private System.Windows.Forms.FlowLayoutPanel pnlUbicBotones;
        private DevExpress.XtraEditors.SimpleButton btnAddOrigen;
        private DevExpress.XtraEditors.SimpleButton btnAddDestino;
        private DevExpress.XtraEditors.SimpleButton btnDelUbic;
        private DevExpress.XtraTab.XtraTabPage tabMerc;
        private DevExpress.XtraGrid.GridControl gridMerc;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewMerc;
        private System.Windows.Forms.FlowLayoutPanel pnlMercBotones;
        private DevExpress.XtraEditors.SimpleButton btnAddMerc;
        private DevExpress.XtraEditors.SimpleButton btnDelMerc;
        private DevExpress.XtraTab.XtraTabPage tabAuto;
        private DevExpress.XtraGrid.GridControl gridRemol;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewRem;
        private System.Windows.Forms.FlowLayoutPanel pnlRemBotones;
        private DevExpress.XtraEditors.LabelControl lblRemolques;
        private DevExpress.XtraEditors.SimpleButton btnAddRem;
        private DevExpress.XtraEditors.SimpleButton btnDelRem;
        private System.Windows.Forms.TableLayoutPanel tlpAuto;
        private DevExpress.XtraEditors.LabelControl lblPermiso;
        private DevExpress.XtraEditors.LookUpEdit luePermSCT;
        private DevExpress.XtraEditors.LabelControl lblNumPermiso;
        private DevExpress.XtraEditors.TextEdit txtNumPermiso;
        private DevExpress.XtraEditors.LabelControl lblConfig;
        private DevExpress.XtraEditors.LookUpEdit lueConfig;
        private DevExpress.XtraEditors.LabelControl lblPlaca;
        private DevExpress.XtraEditors.TextEdit txtPlaca;
        private DevExpress.XtraEditors.LabelControl lblAnio;
        private DevExpress.XtraEditors.TextEdit txtAnio;
        private DevExpress.XtraEditors.LabelControl lblPesoBV;
        private DevExpress.XtraEditors.CalcEdit txtPesoBV;
        private DevExpress.XtraEditors.LabelControl lblAseg;
        private DevExpress.XtraEditors.TextEdit txtAseg;
        private DevExpress.XtraEditors.LabelControl lblPoliza;
        private DevExpress.XtraEditors.TextEdit txtPoliza;
        private DevExpress.XtraTab.XtraTabPage tabFig;
        private DevExpress.XtraGrid.GridControl gridFig;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewFig;
        private System.Windows.Forms.FlowLayoutPanel pnlFigBotones;
        private DevExpress.XtraEditors.SimpleButton btnAddFig;
        private DevExpress.XtraEditors.SimpleButton btnDelFig;
        private System.Windows.Forms.FlowLayoutPanel pnlBotones;
        private DevExpress.XtraEditors.SimpleButton btnTimbrar;
        private DevExpress.XtraEditors.SimpleButton btnGuardar;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
    }
}
