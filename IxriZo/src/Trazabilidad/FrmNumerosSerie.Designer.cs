namespace IxriZo.Trazabilidad
{
    partial class FrmNumerosSerie
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            _tabs = new DevExpress.XtraTab.XtraTabControl();
            _tabCatalog = new DevExpress.XtraTab.XtraTabPage();
            _gridCat = new DevExpress.XtraGrid.GridControl();
            _gridCatView = new DevExpress.XtraGrid.Views.Grid.GridView();
            colCatClave = new DevExpress.XtraGrid.Columns.GridColumn();
            colCatArticulo = new DevExpress.XtraGrid.Columns.GridColumn();
            colCatSerie = new DevExpress.XtraGrid.Columns.GridColumn();
            colCatEstado = new DevExpress.XtraGrid.Columns.GridColumn();
            colCatEntrada = new DevExpress.XtraGrid.Columns.GridColumn();
            colCatProveedor = new DevExpress.XtraGrid.Columns.GridColumn();
            colCatSalida = new DevExpress.XtraGrid.Columns.GridColumn();
            colCatCliente = new DevExpress.XtraGrid.Columns.GridColumn();
            colCatGarantia = new DevExpress.XtraGrid.Columns.GridColumn();
            lblEstadoCatalogo = new DevExpress.XtraEditors.LabelControl();
            flpBarraCatalogo = new System.Windows.Forms.FlowLayoutPanel();
            _searchCat = new DevExpress.XtraEditors.SearchControl();
            tlpCeldaEstado = new System.Windows.Forms.TableLayoutPanel();
            lblEstado = new DevExpress.XtraEditors.LabelControl();
            _cboEstado = new DevExpress.XtraEditors.ComboBoxEdit();
            _btnVerHist = new DevExpress.XtraEditors.SimpleButton();
            _btnExport = new DevExpress.XtraEditors.SimpleButton();
            _tabHistorial = new DevExpress.XtraTab.XtraTabPage();
            _pnlHistorial = new System.Windows.Forms.Panel();
            _lblHistTitulo = new DevExpress.XtraEditors.LabelControl();
            flpBuscarSerie = new System.Windows.Forms.FlowLayoutPanel();
            tlpCeldaSerie = new System.Windows.Forms.TableLayoutPanel();
            lblNumeroSerie = new DevExpress.XtraEditors.LabelControl();
            _txtBuscarSerie = new DevExpress.XtraEditors.TextEdit();
            _btnBuscarSerie = new DevExpress.XtraEditors.SimpleButton();
            _tabPorArt = new DevExpress.XtraTab.XtraTabPage();
            _gridPorArt = new DevExpress.XtraGrid.GridControl();
            _gridPorArtView = new DevExpress.XtraGrid.Views.Grid.GridView();
            colArtArticulo = new DevExpress.XtraGrid.Columns.GridColumn();
            colArtEstado = new DevExpress.XtraGrid.Columns.GridColumn();
            colArtSerie = new DevExpress.XtraGrid.Columns.GridColumn();
            colArtEntrada = new DevExpress.XtraGrid.Columns.GridColumn();
            colArtSalida = new DevExpress.XtraGrid.Columns.GridColumn();
            colArtCliente = new DevExpress.XtraGrid.Columns.GridColumn();
            flpBarraArticulo = new System.Windows.Forms.FlowLayoutPanel();
            _searchArt = new DevExpress.XtraEditors.SearchControl();
            _btnBuscarArt = new DevExpress.XtraEditors.SimpleButton();
            _lblResumen = new DevExpress.XtraEditors.LabelControl();
            _tabGarantias = new DevExpress.XtraTab.XtraTabPage();
            _gridGar = new DevExpress.XtraGrid.GridControl();
            _gridGarView = new DevExpress.XtraGrid.Views.Grid.GridView();
            colGarSerie = new DevExpress.XtraGrid.Columns.GridColumn();
            colGarArticulo = new DevExpress.XtraGrid.Columns.GridColumn();
            colGarCliente = new DevExpress.XtraGrid.Columns.GridColumn();
            colGarVence = new DevExpress.XtraGrid.Columns.GridColumn();
            colGarDias = new DevExpress.XtraGrid.Columns.GridColumn();
            lblEstadoGarantias = new DevExpress.XtraEditors.LabelControl();
            flpFiltrosGarantias = new System.Windows.Forms.FlowLayoutPanel();
            tlpCeldaDias = new System.Windows.Forms.TableLayoutPanel();
            lblDias = new DevExpress.XtraEditors.LabelControl();
            _spnDias = new DevExpress.XtraEditors.SpinEdit();
            lblDias2 = new DevExpress.XtraEditors.LabelControl();
            _btnActualizarGar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)_tabs).BeginInit();
            _tabs.SuspendLayout();
            _tabCatalog.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_gridCat).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_gridCatView).BeginInit();
            flpBarraCatalogo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_searchCat.Properties).BeginInit();
            tlpCeldaEstado.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_cboEstado.Properties).BeginInit();
            _tabHistorial.SuspendLayout();
            _pnlHistorial.SuspendLayout();
            flpBuscarSerie.SuspendLayout();
            tlpCeldaSerie.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtBuscarSerie.Properties).BeginInit();
            _tabPorArt.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_gridPorArt).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_gridPorArtView).BeginInit();
            flpBarraArticulo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_searchArt.Properties).BeginInit();
            _tabGarantias.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_gridGar).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_gridGarView).BeginInit();
            flpFiltrosGarantias.SuspendLayout();
            tlpCeldaDias.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_spnDias.Properties).BeginInit();
            SuspendLayout();
            // 
            // _tabs
            // 
            _tabs.Dock = System.Windows.Forms.DockStyle.Fill;
            _tabs.Name = "_tabs";
            _tabs.SelectedTabPage = _tabCatalog;
            _tabs.Size = new System.Drawing.Size(1000, 600);
            _tabs.TabIndex = 0;
            _tabs.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] { _tabCatalog, _tabHistorial, _tabPorArt, _tabGarantias });
            // 
            // _tabCatalog
            // 
            _tabCatalog.Controls.Add(_gridCat);
            _tabCatalog.Controls.Add(lblEstadoCatalogo);
            _tabCatalog.Controls.Add(flpBarraCatalogo);
            _tabCatalog.Name = "_tabCatalog";
            _tabCatalog.Size = new System.Drawing.Size(998, 575);
            _tabCatalog.Text = "Catálogo";
            // 
            // _gridCat
            // 
            _gridCat.Dock = System.Windows.Forms.DockStyle.Fill;
            _gridCat.MainView = _gridCatView;
            _gridCat.Name = "_gridCat";
            _gridCat.TabIndex = 2;
            _gridCat.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _gridCatView });
            // 
            // _gridCatView
            // 
            _gridCatView.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colCatClave, colCatArticulo, colCatSerie, colCatEstado, colCatEntrada, colCatProveedor, colCatSalida, colCatCliente, colCatGarantia });
            _gridCatView.GridControl = _gridCat;
            _gridCatView.Name = "_gridCatView";
            _gridCatView.OptionsBehavior.Editable = false;
            _gridCatView.OptionsView.EnableAppearanceEvenRow = true;
            _gridCatView.OptionsView.EnableAppearanceOddRow = true;
            _gridCatView.OptionsView.ShowGroupPanel = false;
            _gridCatView.RowCellStyle += GridCatView_RowCellStyle;
            _gridCatView.DoubleClick += GridCatView_DoubleClick;
            // 
            // colCatClave
            // 
            colCatClave.Caption = "Clave";
            colCatClave.FieldName = "ClaveArticulo";
            colCatClave.Name = "colCatClave";
            colCatClave.Visible = true;
            colCatClave.VisibleIndex = 0;
            colCatClave.Width = 80;
            // 
            // colCatArticulo
            // 
            colCatArticulo.Caption = "Artículo";
            colCatArticulo.FieldName = "NombreArticulo";
            colCatArticulo.Name = "colCatArticulo";
            colCatArticulo.Visible = true;
            colCatArticulo.VisibleIndex = 1;
            colCatArticulo.Width = 200;
            // 
            // colCatSerie
            // 
            colCatSerie.Caption = "Número de serie";
            colCatSerie.FieldName = "NumeroSerieVal";
            colCatSerie.Name = "colCatSerie";
            colCatSerie.Visible = true;
            colCatSerie.VisibleIndex = 2;
            colCatSerie.Width = 160;
            // 
            // colCatEstado
            // 
            colCatEstado.Caption = "Estado";
            colCatEstado.FieldName = "Estado";
            colCatEstado.Name = "colCatEstado";
            colCatEstado.Visible = true;
            colCatEstado.VisibleIndex = 3;
            colCatEstado.Width = 80;
            // 
            // colCatEntrada
            // 
            colCatEntrada.Caption = "Entrada";
            colCatEntrada.DisplayFormat.FormatString = "dd/MM/yyyy";
            colCatEntrada.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            colCatEntrada.FieldName = "FechaEntrada";
            colCatEntrada.Name = "colCatEntrada";
            colCatEntrada.Visible = true;
            colCatEntrada.VisibleIndex = 4;
            colCatEntrada.Width = 90;
            // 
            // colCatProveedor
            // 
            colCatProveedor.Caption = "Proveedor";
            colCatProveedor.FieldName = "NombreProveedor";
            colCatProveedor.Name = "colCatProveedor";
            colCatProveedor.Visible = true;
            colCatProveedor.VisibleIndex = 5;
            colCatProveedor.Width = 140;
            // 
            // colCatSalida
            // 
            colCatSalida.Caption = "Salida";
            colCatSalida.DisplayFormat.FormatString = "dd/MM/yyyy";
            colCatSalida.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            colCatSalida.FieldName = "FechaSalida";
            colCatSalida.Name = "colCatSalida";
            colCatSalida.Visible = true;
            colCatSalida.VisibleIndex = 6;
            colCatSalida.Width = 90;
            // 
            // colCatCliente
            // 
            colCatCliente.Caption = "Cliente";
            colCatCliente.FieldName = "NombreCliente";
            colCatCliente.Name = "colCatCliente";
            colCatCliente.Visible = true;
            colCatCliente.VisibleIndex = 7;
            colCatCliente.Width = 140;
            // 
            // colCatGarantia
            // 
            colCatGarantia.Caption = "Garantía hasta";
            colCatGarantia.DisplayFormat.FormatString = "dd/MM/yyyy";
            colCatGarantia.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            colCatGarantia.FieldName = "FechaFinGarantia";
            colCatGarantia.Name = "colCatGarantia";
            colCatGarantia.Visible = true;
            colCatGarantia.VisibleIndex = 8;
            colCatGarantia.Width = 100;
            // 
            // lblEstadoCatalogo
            // 
            lblEstadoCatalogo.Appearance.Options.UseTextOptions = true;
            lblEstadoCatalogo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblEstadoCatalogo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblEstadoCatalogo.Dock = System.Windows.Forms.DockStyle.Top;
            lblEstadoCatalogo.Name = "lblEstadoCatalogo";
            lblEstadoCatalogo.Padding = new System.Windows.Forms.Padding(8, 2, 8, 4);
            lblEstadoCatalogo.TabIndex = 1;
            lblEstadoCatalogo.Text = "Consultando…";
            // 
            // flpBarraCatalogo
            // 
            flpBarraCatalogo.AutoSize = true;
            flpBarraCatalogo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpBarraCatalogo.Controls.Add(_searchCat);
            flpBarraCatalogo.Controls.Add(tlpCeldaEstado);
            flpBarraCatalogo.Controls.Add(_btnVerHist);
            flpBarraCatalogo.Controls.Add(_btnExport);
            flpBarraCatalogo.Dock = System.Windows.Forms.DockStyle.Top;
            flpBarraCatalogo.Name = "flpBarraCatalogo";
            flpBarraCatalogo.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            flpBarraCatalogo.TabIndex = 0;
            // 
            // _searchCat
            // 
            _searchCat.Margin = new System.Windows.Forms.Padding(0, 6, 12, 3);
            _searchCat.Name = "_searchCat";
            _searchCat.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Repository.ClearButton(), new DevExpress.XtraEditors.Repository.SearchButton() });
            _searchCat.Properties.NullValuePrompt = "Serie, clave o artículo";
            _searchCat.Size = new System.Drawing.Size(240, 20);
            _searchCat.TabIndex = 0;
            _searchCat.EditValueChanged += FiltroCatalogo_Changed;
            // 
            // tlpCeldaEstado
            // 
            tlpCeldaEstado.Anchor = System.Windows.Forms.AnchorStyles.Left;
            tlpCeldaEstado.AutoSize = true;
            tlpCeldaEstado.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCeldaEstado.ColumnCount = 2;
            tlpCeldaEstado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tlpCeldaEstado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tlpCeldaEstado.Controls.Add(lblEstado, 0, 0);
            tlpCeldaEstado.Controls.Add(_cboEstado, 1, 0);
            tlpCeldaEstado.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaEstado.Name = "tlpCeldaEstado";
            tlpCeldaEstado.RowCount = 1;
            tlpCeldaEstado.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpCeldaEstado.TabIndex = 1;
            // 
            // lblEstado
            // 
            lblEstado.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblEstado.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblEstado.Name = "lblEstado";
            lblEstado.TabIndex = 0;
            lblEstado.Text = "Estado:";
            // 
            // _cboEstado
            // 
            _cboEstado.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _cboEstado.EditValue = "TODOS";
            _cboEstado.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            _cboEstado.Name = "_cboEstado";
            _cboEstado.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cboEstado.Properties.Items.AddRange(new object[] { "TODOS", "DISPONIBLE", "VENDIDO", "DEVUELTO", "GARANTIA", "BAJA" });
            _cboEstado.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cboEstado.Size = new System.Drawing.Size(120, 20);
            _cboEstado.TabIndex = 1;
            _cboEstado.SelectedIndexChanged += FiltroCatalogo_Changed;
            // 
            // _btnVerHist
            // 
            _btnVerHist.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            _btnVerHist.Name = "_btnVerHist";
            _btnVerHist.Size = new System.Drawing.Size(110, 30);
            _btnVerHist.TabIndex = 2;
            _btnVerHist.Text = "Ver historial";
            _btnVerHist.Click += BtnVerHistorial_Click;
            // 
            // _btnExport
            // 
            _btnExport.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            _btnExport.Name = "_btnExport";
            _btnExport.Size = new System.Drawing.Size(120, 30);
            _btnExport.TabIndex = 3;
            _btnExport.Text = "Exportar a Excel";
            _btnExport.Click += BtnExport_Click;
            // 
            // _tabHistorial
            // 
            _tabHistorial.Controls.Add(_pnlHistorial);
            _tabHistorial.Controls.Add(flpBuscarSerie);
            _tabHistorial.Name = "_tabHistorial";
            _tabHistorial.Size = new System.Drawing.Size(998, 575);
            _tabHistorial.Text = "Historial";
            // 
            // _pnlHistorial
            // 
            _pnlHistorial.AutoScroll = true;
            _pnlHistorial.Controls.Add(_lblHistTitulo);
            _pnlHistorial.Dock = System.Windows.Forms.DockStyle.Fill;
            _pnlHistorial.Name = "_pnlHistorial";
            _pnlHistorial.Padding = new System.Windows.Forms.Padding(20);
            _pnlHistorial.TabIndex = 1;
            // 
            // _lblHistTitulo
            // 
            _lblHistTitulo.Appearance.FontSizeDelta = 1;
            _lblHistTitulo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            _lblHistTitulo.Appearance.Options.UseFont = true;
            _lblHistTitulo.Appearance.Options.UseTextOptions = true;
            _lblHistTitulo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblHistTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblHistTitulo.Dock = System.Windows.Forms.DockStyle.Top;
            _lblHistTitulo.Name = "_lblHistTitulo";
            _lblHistTitulo.TabIndex = 0;
            _lblHistTitulo.Text = "Escriba un número de serie y presione Buscar para ver su historial completo.";
            // 
            // flpBuscarSerie
            // 
            flpBuscarSerie.AutoSize = true;
            flpBuscarSerie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpBuscarSerie.Controls.Add(tlpCeldaSerie);
            flpBuscarSerie.Controls.Add(_btnBuscarSerie);
            flpBuscarSerie.Dock = System.Windows.Forms.DockStyle.Top;
            flpBuscarSerie.Name = "flpBuscarSerie";
            flpBuscarSerie.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            flpBuscarSerie.TabIndex = 0;
            // 
            // tlpCeldaSerie
            // 
            tlpCeldaSerie.Anchor = System.Windows.Forms.AnchorStyles.Left;
            tlpCeldaSerie.AutoSize = true;
            tlpCeldaSerie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCeldaSerie.ColumnCount = 2;
            tlpCeldaSerie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tlpCeldaSerie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tlpCeldaSerie.Controls.Add(lblNumeroSerie, 0, 0);
            tlpCeldaSerie.Controls.Add(_txtBuscarSerie, 1, 0);
            tlpCeldaSerie.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaSerie.Name = "tlpCeldaSerie";
            tlpCeldaSerie.RowCount = 1;
            tlpCeldaSerie.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpCeldaSerie.TabIndex = 0;
            // 
            // lblNumeroSerie
            // 
            lblNumeroSerie.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblNumeroSerie.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblNumeroSerie.Name = "lblNumeroSerie";
            lblNumeroSerie.TabIndex = 0;
            lblNumeroSerie.Text = "Número de serie:";
            // 
            // _txtBuscarSerie
            // 
            _txtBuscarSerie.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _txtBuscarSerie.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            _txtBuscarSerie.Name = "_txtBuscarSerie";
            _txtBuscarSerie.Size = new System.Drawing.Size(260, 20);
            _txtBuscarSerie.TabIndex = 1;
            _txtBuscarSerie.KeyDown += TxtBuscarSerie_KeyDown;
            // 
            // _btnBuscarSerie
            // 
            _btnBuscarSerie.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            _btnBuscarSerie.Name = "_btnBuscarSerie";
            _btnBuscarSerie.Size = new System.Drawing.Size(100, 30);
            _btnBuscarSerie.TabIndex = 1;
            _btnBuscarSerie.Text = "Buscar";
            _btnBuscarSerie.Click += BtnBuscarSerie_Click;
            // 
            // _tabPorArt
            // 
            _tabPorArt.Controls.Add(_gridPorArt);
            _tabPorArt.Controls.Add(flpBarraArticulo);
            _tabPorArt.Controls.Add(_lblResumen);
            _tabPorArt.Name = "_tabPorArt";
            _tabPorArt.Size = new System.Drawing.Size(998, 575);
            _tabPorArt.Text = "Por artículo";
            // 
            // _gridPorArt
            // 
            _gridPorArt.Dock = System.Windows.Forms.DockStyle.Fill;
            _gridPorArt.MainView = _gridPorArtView;
            _gridPorArt.Name = "_gridPorArt";
            _gridPorArt.TabIndex = 1;
            _gridPorArt.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _gridPorArtView });
            // 
            // _gridPorArtView
            // 
            _gridPorArtView.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colArtArticulo, colArtEstado, colArtSerie, colArtEntrada, colArtSalida, colArtCliente });
            _gridPorArtView.GridControl = _gridPorArt;
            _gridPorArtView.Name = "_gridPorArtView";
            _gridPorArtView.OptionsBehavior.Editable = false;
            _gridPorArtView.OptionsView.ShowGroupPanel = true;
            // 
            // colArtArticulo
            // 
            colArtArticulo.Caption = "Artículo";
            colArtArticulo.FieldName = "NombreArticulo";
            colArtArticulo.Name = "colArtArticulo";
            colArtArticulo.Visible = true;
            colArtArticulo.VisibleIndex = 0;
            colArtArticulo.Width = 250;
            // 
            // colArtEstado
            // 
            colArtEstado.Caption = "Estado";
            colArtEstado.FieldName = "Estado";
            colArtEstado.Name = "colArtEstado";
            colArtEstado.Visible = true;
            colArtEstado.VisibleIndex = 1;
            colArtEstado.Width = 80;
            // 
            // colArtSerie
            // 
            colArtSerie.Caption = "Número de serie";
            colArtSerie.FieldName = "NumeroSerieVal";
            colArtSerie.Name = "colArtSerie";
            colArtSerie.Visible = true;
            colArtSerie.VisibleIndex = 2;
            colArtSerie.Width = 160;
            // 
            // colArtEntrada
            // 
            colArtEntrada.Caption = "Entrada";
            colArtEntrada.DisplayFormat.FormatString = "dd/MM/yyyy";
            colArtEntrada.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            colArtEntrada.FieldName = "FechaEntrada";
            colArtEntrada.Name = "colArtEntrada";
            colArtEntrada.Visible = true;
            colArtEntrada.VisibleIndex = 3;
            colArtEntrada.Width = 90;
            // 
            // colArtSalida
            // 
            colArtSalida.Caption = "Salida";
            colArtSalida.DisplayFormat.FormatString = "dd/MM/yyyy";
            colArtSalida.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            colArtSalida.FieldName = "FechaSalida";
            colArtSalida.Name = "colArtSalida";
            colArtSalida.Visible = true;
            colArtSalida.VisibleIndex = 4;
            colArtSalida.Width = 90;
            // 
            // colArtCliente
            // 
            colArtCliente.Caption = "Cliente";
            colArtCliente.FieldName = "NombreCliente";
            colArtCliente.Name = "colArtCliente";
            colArtCliente.Visible = true;
            colArtCliente.VisibleIndex = 5;
            colArtCliente.Width = 140;
            // 
            // flpBarraArticulo
            // 
            flpBarraArticulo.AutoSize = true;
            flpBarraArticulo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpBarraArticulo.Controls.Add(_searchArt);
            flpBarraArticulo.Controls.Add(_btnBuscarArt);
            flpBarraArticulo.Dock = System.Windows.Forms.DockStyle.Top;
            flpBarraArticulo.Name = "flpBarraArticulo";
            flpBarraArticulo.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            flpBarraArticulo.TabIndex = 0;
            // 
            // _searchArt
            // 
            _searchArt.Margin = new System.Windows.Forms.Padding(0, 6, 12, 3);
            _searchArt.Name = "_searchArt";
            _searchArt.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Repository.ClearButton(), new DevExpress.XtraEditors.Repository.SearchButton() });
            _searchArt.Properties.NullValuePrompt = "Clave o nombre del artículo";
            _searchArt.Size = new System.Drawing.Size(300, 20);
            _searchArt.TabIndex = 0;
            _searchArt.KeyDown += SearchArt_KeyDown;
            // 
            // _btnBuscarArt
            // 
            _btnBuscarArt.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            _btnBuscarArt.Name = "_btnBuscarArt";
            _btnBuscarArt.Size = new System.Drawing.Size(100, 30);
            _btnBuscarArt.TabIndex = 1;
            _btnBuscarArt.Text = "Buscar";
            _btnBuscarArt.Click += BtnBuscarArt_Click;
            // 
            // _lblResumen
            // 
            _lblResumen.Appearance.Options.UseTextOptions = true;
            _lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblResumen.Dock = System.Windows.Forms.DockStyle.Bottom;
            _lblResumen.Name = "_lblResumen";
            _lblResumen.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
            _lblResumen.TabIndex = 2;
            _lblResumen.Text = "Escriba la clave o el nombre del artículo y presione Buscar.";
            // 
            // _tabGarantias
            // 
            _tabGarantias.Controls.Add(_gridGar);
            _tabGarantias.Controls.Add(lblEstadoGarantias);
            _tabGarantias.Controls.Add(flpFiltrosGarantias);
            _tabGarantias.Name = "_tabGarantias";
            _tabGarantias.Size = new System.Drawing.Size(998, 575);
            _tabGarantias.Text = "Garantías";
            // 
            // _gridGar
            // 
            _gridGar.Dock = System.Windows.Forms.DockStyle.Fill;
            _gridGar.MainView = _gridGarView;
            _gridGar.Name = "_gridGar";
            _gridGar.TabIndex = 2;
            _gridGar.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _gridGarView });
            // 
            // _gridGarView
            // 
            _gridGarView.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colGarSerie, colGarArticulo, colGarCliente, colGarVence, colGarDias });
            _gridGarView.GridControl = _gridGar;
            _gridGarView.Name = "_gridGarView";
            _gridGarView.OptionsBehavior.Editable = false;
            _gridGarView.OptionsView.ShowGroupPanel = false;
            _gridGarView.RowCellStyle += GridGarView_RowCellStyle;
            // 
            // colGarSerie
            // 
            colGarSerie.Caption = "Número de serie";
            colGarSerie.FieldName = "NumeroSerieVal";
            colGarSerie.Name = "colGarSerie";
            colGarSerie.Visible = true;
            colGarSerie.VisibleIndex = 0;
            colGarSerie.Width = 150;
            // 
            // colGarArticulo
            // 
            colGarArticulo.Caption = "Artículo";
            colGarArticulo.FieldName = "NombreArticulo";
            colGarArticulo.Name = "colGarArticulo";
            colGarArticulo.Visible = true;
            colGarArticulo.VisibleIndex = 1;
            colGarArticulo.Width = 200;
            // 
            // colGarCliente
            // 
            colGarCliente.Caption = "Cliente";
            colGarCliente.FieldName = "NombreCliente";
            colGarCliente.Name = "colGarCliente";
            colGarCliente.Visible = true;
            colGarCliente.VisibleIndex = 2;
            colGarCliente.Width = 160;
            // 
            // colGarVence
            // 
            colGarVence.Caption = "Vence";
            colGarVence.DisplayFormat.FormatString = "dd/MM/yyyy";
            colGarVence.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            colGarVence.FieldName = "FechaFinGarantia";
            colGarVence.Name = "colGarVence";
            colGarVence.Visible = true;
            colGarVence.VisibleIndex = 3;
            colGarVence.Width = 90;
            // 
            // colGarDias
            // 
            colGarDias.Caption = "Días restantes";
            colGarDias.FieldName = "DiasRestantes";
            colGarDias.Name = "colGarDias";
            colGarDias.Visible = true;
            colGarDias.VisibleIndex = 4;
            colGarDias.Width = 80;
            // 
            // lblEstadoGarantias
            // 
            lblEstadoGarantias.Appearance.Options.UseTextOptions = true;
            lblEstadoGarantias.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblEstadoGarantias.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblEstadoGarantias.Dock = System.Windows.Forms.DockStyle.Top;
            lblEstadoGarantias.Name = "lblEstadoGarantias";
            lblEstadoGarantias.Padding = new System.Windows.Forms.Padding(8, 2, 8, 4);
            lblEstadoGarantias.TabIndex = 1;
            lblEstadoGarantias.Text = "Consultando…";
            // 
            // flpFiltrosGarantias
            // 
            flpFiltrosGarantias.AutoSize = true;
            flpFiltrosGarantias.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpFiltrosGarantias.Controls.Add(tlpCeldaDias);
            flpFiltrosGarantias.Controls.Add(_btnActualizarGar);
            flpFiltrosGarantias.Dock = System.Windows.Forms.DockStyle.Top;
            flpFiltrosGarantias.Name = "flpFiltrosGarantias";
            flpFiltrosGarantias.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            flpFiltrosGarantias.TabIndex = 0;
            // 
            // tlpCeldaDias
            // 
            tlpCeldaDias.Anchor = System.Windows.Forms.AnchorStyles.Left;
            tlpCeldaDias.AutoSize = true;
            tlpCeldaDias.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCeldaDias.ColumnCount = 3;
            tlpCeldaDias.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tlpCeldaDias.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tlpCeldaDias.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tlpCeldaDias.Controls.Add(lblDias, 0, 0);
            tlpCeldaDias.Controls.Add(_spnDias, 1, 0);
            tlpCeldaDias.Controls.Add(lblDias2, 2, 0);
            tlpCeldaDias.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaDias.Name = "tlpCeldaDias";
            tlpCeldaDias.RowCount = 1;
            tlpCeldaDias.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpCeldaDias.TabIndex = 0;
            // 
            // lblDias
            // 
            lblDias.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblDias.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblDias.Name = "lblDias";
            lblDias.TabIndex = 0;
            lblDias.Text = "Vencen en los próximos:";
            // 
            // _spnDias
            // 
            _spnDias.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _spnDias.EditValue = new decimal(new int[] { 30, 0, 0, 0 });
            _spnDias.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            _spnDias.Name = "_spnDias";
            _spnDias.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spnDias.Properties.IsFloatValue = false;
            _spnDias.Properties.MaxValue = new decimal(new int[] { 365, 0, 0, 0 });
            _spnDias.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
            _spnDias.Size = new System.Drawing.Size(70, 20);
            _spnDias.TabIndex = 1;
            // 
            // lblDias2
            // 
            lblDias2.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblDias2.Margin = new System.Windows.Forms.Padding(6, 3, 0, 3);
            lblDias2.Name = "lblDias2";
            lblDias2.TabIndex = 2;
            lblDias2.Text = "días";
            // 
            // _btnActualizarGar
            // 
            _btnActualizarGar.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            _btnActualizarGar.Name = "_btnActualizarGar";
            _btnActualizarGar.Size = new System.Drawing.Size(100, 30);
            _btnActualizarGar.TabIndex = 1;
            _btnActualizarGar.Text = "Actualizar";
            _btnActualizarGar.Click += BtnActualizarGar_Click;
            // 
            // FrmNumerosSerie
            // 
            ClientSize = new System.Drawing.Size(1000, 600);
            Controls.Add(_tabs);
            MinimumSize = new System.Drawing.Size(620, 420);
            Name = "FrmNumerosSerie";
            Text = Titulo;
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            Load += FrmNumerosSerie_Load;
            ((System.ComponentModel.ISupportInitialize)_tabs).EndInit();
            _tabs.ResumeLayout(false);
            _tabCatalog.ResumeLayout(false);
            _tabCatalog.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_gridCat).EndInit();
            ((System.ComponentModel.ISupportInitialize)_gridCatView).EndInit();
            flpBarraCatalogo.ResumeLayout(false);
            flpBarraCatalogo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_searchCat.Properties).EndInit();
            tlpCeldaEstado.ResumeLayout(false);
            tlpCeldaEstado.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_cboEstado.Properties).EndInit();
            _tabHistorial.ResumeLayout(false);
            _tabHistorial.PerformLayout();
            _pnlHistorial.ResumeLayout(false);
            _pnlHistorial.PerformLayout();
            flpBuscarSerie.ResumeLayout(false);
            flpBuscarSerie.PerformLayout();
            tlpCeldaSerie.ResumeLayout(false);
            tlpCeldaSerie.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtBuscarSerie.Properties).EndInit();
            _tabPorArt.ResumeLayout(false);
            _tabPorArt.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_gridPorArt).EndInit();
            ((System.ComponentModel.ISupportInitialize)_gridPorArtView).EndInit();
            flpBarraArticulo.ResumeLayout(false);
            flpBarraArticulo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_searchArt.Properties).EndInit();
            _tabGarantias.ResumeLayout(false);
            _tabGarantias.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_gridGar).EndInit();
            ((System.ComponentModel.ISupportInitialize)_gridGarView).EndInit();
            flpFiltrosGarantias.ResumeLayout(false);
            flpFiltrosGarantias.PerformLayout();
            tlpCeldaDias.ResumeLayout(false);
            tlpCeldaDias.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_spnDias.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        private DevExpress.XtraTab.XtraTabControl _tabs;
        private DevExpress.XtraTab.XtraTabPage _tabCatalog;
        private DevExpress.XtraGrid.GridControl _gridCat;
        private DevExpress.XtraGrid.Views.Grid.GridView _gridCatView;
        private DevExpress.XtraGrid.Columns.GridColumn colCatClave;
        private DevExpress.XtraGrid.Columns.GridColumn colCatArticulo;
        private DevExpress.XtraGrid.Columns.GridColumn colCatSerie;
        private DevExpress.XtraGrid.Columns.GridColumn colCatEstado;
        private DevExpress.XtraGrid.Columns.GridColumn colCatEntrada;
        private DevExpress.XtraGrid.Columns.GridColumn colCatProveedor;
        private DevExpress.XtraGrid.Columns.GridColumn colCatSalida;
        private DevExpress.XtraGrid.Columns.GridColumn colCatCliente;
        private DevExpress.XtraGrid.Columns.GridColumn colCatGarantia;
        private DevExpress.XtraEditors.LabelControl lblEstadoCatalogo;
        private System.Windows.Forms.FlowLayoutPanel flpBarraCatalogo;
        private DevExpress.XtraEditors.SearchControl _searchCat;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaEstado;
        private DevExpress.XtraEditors.LabelControl lblEstado;
        private DevExpress.XtraEditors.ComboBoxEdit _cboEstado;
        private DevExpress.XtraEditors.SimpleButton _btnVerHist;
        private DevExpress.XtraEditors.SimpleButton _btnExport;
        private DevExpress.XtraTab.XtraTabPage _tabHistorial;
        private System.Windows.Forms.Panel _pnlHistorial;
        private DevExpress.XtraEditors.LabelControl _lblHistTitulo;
        private System.Windows.Forms.FlowLayoutPanel flpBuscarSerie;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaSerie;
        private DevExpress.XtraEditors.LabelControl lblNumeroSerie;
        private DevExpress.XtraEditors.TextEdit _txtBuscarSerie;
        private DevExpress.XtraEditors.SimpleButton _btnBuscarSerie;
        private DevExpress.XtraTab.XtraTabPage _tabPorArt;
        private DevExpress.XtraGrid.GridControl _gridPorArt;
        private DevExpress.XtraGrid.Views.Grid.GridView _gridPorArtView;
        private DevExpress.XtraGrid.Columns.GridColumn colArtArticulo;
        private DevExpress.XtraGrid.Columns.GridColumn colArtEstado;
        private DevExpress.XtraGrid.Columns.GridColumn colArtSerie;
        private DevExpress.XtraGrid.Columns.GridColumn colArtEntrada;
        private DevExpress.XtraGrid.Columns.GridColumn colArtSalida;
        private DevExpress.XtraGrid.Columns.GridColumn colArtCliente;
        private System.Windows.Forms.FlowLayoutPanel flpBarraArticulo;
        private DevExpress.XtraEditors.SearchControl _searchArt;
        private DevExpress.XtraEditors.SimpleButton _btnBuscarArt;
        private DevExpress.XtraEditors.LabelControl _lblResumen;
        private DevExpress.XtraTab.XtraTabPage _tabGarantias;
        private DevExpress.XtraGrid.GridControl _gridGar;
        private DevExpress.XtraGrid.Views.Grid.GridView _gridGarView;
        private DevExpress.XtraGrid.Columns.GridColumn colGarSerie;
        private DevExpress.XtraGrid.Columns.GridColumn colGarArticulo;
        private DevExpress.XtraGrid.Columns.GridColumn colGarCliente;
        private DevExpress.XtraGrid.Columns.GridColumn colGarVence;
        private DevExpress.XtraGrid.Columns.GridColumn colGarDias;
        private DevExpress.XtraEditors.LabelControl lblEstadoGarantias;
        private System.Windows.Forms.FlowLayoutPanel flpFiltrosGarantias;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaDias;
        private DevExpress.XtraEditors.LabelControl lblDias;
        private DevExpress.XtraEditors.SpinEdit _spnDias;
        private DevExpress.XtraEditors.LabelControl lblDias2;
        private DevExpress.XtraEditors.SimpleButton _btnActualizarGar;
        #endregion
    }
}
