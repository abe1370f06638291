namespace IxriZo.Inventario
{
    public partial class FrmMovimientoInventario : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Construye la interfaz de usuario programáticamente.
        /// Grupos: encabezado, captura de artículos, detalle, totales y botones.
        /// </summary>
        private void InitializeComponent()
        {
            this.tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
            this.tlpTitulo = new System.Windows.Forms.TableLayoutPanel();
            this.lblTitulo = new DevExpress.XtraEditors.LabelControl();
            this.flowFolio = new System.Windows.Forms.FlowLayoutPanel();
            this._lblFolioConsulta = new DevExpress.XtraEditors.LabelControl();
            this._txtFolioConsulta = new DevExpress.XtraEditors.TextEdit();
            this._btnConsultarFolio = new DevExpress.XtraEditors.SimpleButton();
            this.flowInfo = new System.Windows.Forms.FlowLayoutPanel();
            this.lblFechaHora = new DevExpress.XtraEditors.LabelControl();
            this.txtFechaHora = new DevExpress.XtraEditors.LabelControl();
            this.lblUsuarioLbl = new DevExpress.XtraEditors.LabelControl();
            this.txtUsuario = new DevExpress.XtraEditors.LabelControl();
            this.grpEncabezado = new DevExpress.XtraEditors.GroupControl();
            this.tlpEncabezado = new System.Windows.Forms.TableLayoutPanel();
            this.lblTipoMovimiento = new DevExpress.XtraEditors.LabelControl();
            this.cmbTipoMovimiento = new DevExpress.XtraEditors.ComboBoxEdit();
            this.lblAlmacenOrigen = new DevExpress.XtraEditors.LabelControl();
            this.lueAlmacenOrigen = new DevExpress.XtraEditors.LookUpEdit();
            this.flowEntidad = new System.Windows.Forms.FlowLayoutPanel();
            this._lblEntidadMovimiento = new DevExpress.XtraEditors.LabelControl();
            this._txtEntidadMovimiento = new DevExpress.XtraEditors.TextEdit();
            this._btnBuscarEntidad = new DevExpress.XtraEditors.SimpleButton();
            this.lblAlmacenDestino = new DevExpress.XtraEditors.LabelControl();
            this.lueAlmacenDestino = new DevExpress.XtraEditors.LookUpEdit();
            this._lblClienteDev = new DevExpress.XtraEditors.LabelControl();
            this._lueClienteDev = new DevExpress.XtraEditors.LookUpEdit();
            this.lblReferencia = new DevExpress.XtraEditors.LabelControl();
            this.txtReferencia = new DevExpress.XtraEditors.TextEdit();
            this.lblObservaciones = new DevExpress.XtraEditors.LabelControl();
            this.txtObservaciones = new DevExpress.XtraEditors.MemoEdit();
            this.lblUuidCfdi = new DevExpress.XtraEditors.LabelControl();
            this.txtUuidCfdi = new DevExpress.XtraEditors.TextEdit();
            this.flowAccionesEnc = new System.Windows.Forms.FlowLayoutPanel();
            this._btnBuscarTicketDev = new DevExpress.XtraEditors.SimpleButton();
            this._btnCargarOrden = new DevExpress.XtraEditors.SimpleButton();
            this._btnImportarXml = new DevExpress.XtraEditors.SimpleButton();
            this._btnImportarColector = new DevExpress.XtraEditors.SimpleButton();
            this._btnCancelarDevProv = new DevExpress.XtraEditors.SimpleButton();
            this.grpAgregar = new DevExpress.XtraEditors.GroupControl();
            this.tlpAgregar = new System.Windows.Forms.TableLayoutPanel();
            this.lblArticuloBuscar = new DevExpress.XtraEditors.LabelControl();
            this.lueArticuloBuscar = new DevExpress.XtraEditors.TextEdit();
            this._txtArticuloTexto = new DevExpress.XtraEditors.TextEdit();
            this.lblCantidad = new DevExpress.XtraEditors.LabelControl();
            this.spnCantidad = new DevExpress.XtraEditors.SpinEdit();
            this.lblUnidad = new DevExpress.XtraEditors.LabelControl();
            this._cboUnidad = new DevExpress.XtraEditors.ComboBoxEdit();
            this._lblCosto = new DevExpress.XtraEditors.LabelControl();
            this.flowCosto = new System.Windows.Forms.FlowLayoutPanel();
            this._spnCosto = new DevExpress.XtraEditors.SpinEdit();
            this.lblExistenciaDisp = new DevExpress.XtraEditors.LabelControl();
            this.flowBotonesAgregar = new System.Windows.Forms.FlowLayoutPanel();
            this.btnAgregar = new DevExpress.XtraEditors.SimpleButton();
            this.btnEliminarLinea = new DevExpress.XtraEditors.SimpleButton();
            this.lblAvisoCaptura = new DevExpress.XtraEditors.LabelControl();
            this.grpDetalle = new DevExpress.XtraEditors.GroupControl();
            this.gridControlDetalle = new DevExpress.XtraGrid.GridControl();
            this.gridViewDetalle = new DevExpress.XtraGrid.Views.Grid.GridView();
            this._panelCompra = new DevExpress.XtraEditors.PanelControl();
            this.tlpDesglose = new System.Windows.Forms.TableLayoutPanel();
            this.lblcSubCap = new DevExpress.XtraEditors.LabelControl();
            this.lblcIvaCap = new DevExpress.XtraEditors.LabelControl();
            this.lblcIepsCap = new DevExpress.XtraEditors.LabelControl();
            this.lblcDescCap = new DevExpress.XtraEditors.LabelControl();
            this.lblcTotalCap = new DevExpress.XtraEditors.LabelControl();
            this.lblcDescProvCap = new DevExpress.XtraEditors.LabelControl();
            this._lblcSub = new DevExpress.XtraEditors.LabelControl();
            this._lblcIva = new DevExpress.XtraEditors.LabelControl();
            this._lblcIeps = new DevExpress.XtraEditors.LabelControl();
            this._lblcDesc = new DevExpress.XtraEditors.LabelControl();
            this._lblcTotal = new DevExpress.XtraEditors.LabelControl();
            this.flowDescProv = new System.Windows.Forms.FlowLayoutPanel();
            this.lblcPesos = new DevExpress.XtraEditors.LabelControl();
            this._txtcDescMonto = new DevExpress.XtraEditors.TextEdit();
            this.lblcPct = new DevExpress.XtraEditors.LabelControl();
            this._txtcDescPct = new DevExpress.XtraEditors.TextEdit();
            this.lblcMonedaCap = new DevExpress.XtraEditors.LabelControl();
            this.flowMoneda = new System.Windows.Forms.FlowLayoutPanel();
            this._cmbcMoneda = new DevExpress.XtraEditors.ComboBoxEdit();
            this.lblcTipoCambio = new DevExpress.XtraEditors.LabelControl();
            this._txtcTipoCambio = new DevExpress.XtraEditors.TextEdit();
            this.tlpPie = new System.Windows.Forms.TableLayoutPanel();
            this.flowTotales = new System.Windows.Forms.FlowLayoutPanel();
            this.lblTotalLineas = new DevExpress.XtraEditors.LabelControl();
            this.lblTotalUnidades = new DevExpress.XtraEditors.LabelControl();
            this.flowBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            this.btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            this._btnNuevoMov = new DevExpress.XtraEditors.SimpleButton();
            this._btnExcelMov = new DevExpress.XtraEditors.SimpleButton();
            this._btnPdfMov = new DevExpress.XtraEditors.SimpleButton();
            this._btnEnviarMov = new DevExpress.XtraEditors.SimpleButton();
            this._btnImprimirMov = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this._txtFolioConsulta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpEncabezado)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbTipoMovimiento.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lueAlmacenOrigen.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._txtEntidadMovimiento.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lueAlmacenDestino.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._lueClienteDev.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtReferencia.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtObservaciones.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtUuidCfdi.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpAgregar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lueArticuloBuscar.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._txtArticuloTexto.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnCantidad.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._cboUnidad.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._spnCosto.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpDetalle)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridControlDetalle)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewDetalle)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._panelCompra)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._txtcDescMonto.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._txtcDescPct.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._cmbcMoneda.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._txtcTipoCambio.Properties)).BeginInit();
            this.tlpRaiz.SuspendLayout(); this.tlpTitulo.SuspendLayout(); this.flowFolio.SuspendLayout(); this.flowInfo.SuspendLayout();
            this.grpEncabezado.SuspendLayout(); this.tlpEncabezado.SuspendLayout(); this.flowEntidad.SuspendLayout(); this.flowAccionesEnc.SuspendLayout();
            this.grpAgregar.SuspendLayout(); this.tlpAgregar.SuspendLayout(); this.flowCosto.SuspendLayout(); this.flowBotonesAgregar.SuspendLayout();
            this.grpDetalle.SuspendLayout(); this._panelCompra.SuspendLayout(); this.tlpDesglose.SuspendLayout(); this.flowDescProv.SuspendLayout();
            this.flowMoneda.SuspendLayout(); this.tlpPie.SuspendLayout(); this.flowTotales.SuspendLayout(); this.flowBotones.SuspendLayout();
            this.SuspendLayout();

            // tlpRaiz
            this.tlpRaiz.ColumnCount = 1; this.tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpRaiz.RowCount = 8;
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.Controls.Add(this.tlpTitulo, 0, 0);
            this.tlpRaiz.Controls.Add(this.flowInfo, 0, 1);
            this.tlpRaiz.Controls.Add(this.grpEncabezado, 0, 2);
            this.tlpRaiz.Controls.Add(this.grpAgregar, 0, 3);
            this.tlpRaiz.Controls.Add(this.lblAvisoCaptura, 0, 4);
            this.tlpRaiz.Controls.Add(this.grpDetalle, 0, 5);
            this.tlpRaiz.Controls.Add(this._panelCompra, 0, 6);
            this.tlpRaiz.Controls.Add(this.tlpPie, 0, 7);
            this.tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpRaiz.Name = "tlpRaiz";
            this.tlpRaiz.Padding = new System.Windows.Forms.Padding(10, 6, 10, 6);
            this.tlpRaiz.TabIndex = 0;

            // tlpTitulo = [0 título (izq) | 1 flowFolio (der)]
            this.tlpTitulo.ColumnCount = 2;
            this.tlpTitulo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpTitulo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpTitulo.RowCount = 1; this.tlpTitulo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpTitulo.Controls.Add(this.lblTitulo, 0, 0);
            this.tlpTitulo.Controls.Add(this.flowFolio, 1, 0);
            this.tlpTitulo.Dock = System.Windows.Forms.DockStyle.Fill; this.tlpTitulo.Height = 40;
            this.tlpTitulo.Name = "tlpTitulo"; this.tlpTitulo.Margin = new System.Windows.Forms.Padding(0, 0, 0, 2); this.tlpTitulo.TabIndex = 0;
            // Título en negrita.
            this.lblTitulo.Appearance.FontSizeDelta = 5; this.lblTitulo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical; this.lblTitulo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblTitulo.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center; // centrado vertical, como el folio
            this.lblTitulo.Appearance.Options.UseFont = true; this.lblTitulo.Appearance.Options.UseTextOptions = true;
            this.lblTitulo.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0); this.lblTitulo.Name = "lblTitulo";
            this.lblTitulo.Text = "Movimientos al almacén";
            // flowFolio: [etiqueta][txt][Abrir]
            this.flowFolio.AutoSize = true; this.flowFolio.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowFolio.Controls.Add(this._lblFolioConsulta); this.flowFolio.Controls.Add(this._txtFolioConsulta);
            this.flowFolio.Controls.Add(this._btnConsultarFolio);
            this.flowFolio.Anchor = System.Windows.Forms.AnchorStyles.Right; this.flowFolio.WrapContents = false;
            this.flowFolio.Margin = new System.Windows.Forms.Padding(0); this.flowFolio.Name = "flowFolio"; this.flowFolio.TabIndex = 1;
            this._lblFolioConsulta.Margin = new System.Windows.Forms.Padding(0, 10, 4, 0); this._lblFolioConsulta.Name = "_lblFolioConsulta"; this._lblFolioConsulta.Text = "Consultar folio:";
            // El folio de ARRIBA es editable y útil: con él se buscan los movimientos hechos,
            // y al capturar muestra cuál va a ser. No lleva
            // Properties.ReadOnly.
            this._txtFolioConsulta.Margin = new System.Windows.Forms.Padding(0, 4, 4, 0); this._txtFolioConsulta.Name = "_txtFolioConsulta";
            this._txtFolioConsulta.Size = new System.Drawing.Size(180, 28); this._txtFolioConsulta.TabIndex = 0;
            this._txtFolioConsulta.Properties.Appearance.FontSizeDelta = 4; this._txtFolioConsulta.Properties.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this._txtFolioConsulta.Properties.Appearance.Options.UseFont = true;
            this._txtFolioConsulta.Properties.NullValuePrompt = "Folio (Ctrl+B busca)…"; this._txtFolioConsulta.Properties.NullValuePromptShowForEmptyValue = true;
            this._txtFolioConsulta.ToolTip = "Mientras se captura, el folio que tendrá este movimiento al guardarlo (según su tipo). Para ver, reimprimir o enviar uno ya guardado, escriba su folio encima y presione Enter o Abrir; Ctrl+B los busca.";
            this._btnConsultarFolio.Margin = new System.Windows.Forms.Padding(0, 4, 0, 0); this._btnConsultarFolio.Name = "_btnConsultarFolio"; this._btnConsultarFolio.Size = new System.Drawing.Size(80, 28);
            this._btnConsultarFolio.TabIndex = 1; this._btnConsultarFolio.Text = "Abrir";
            this._btnConsultarFolio.Click += new System.EventHandler(this.btnConsultarFolio_Click);

            // flowInfo: Fecha y Usuario en una fila.
            this.flowInfo.AutoSize = true; this.flowInfo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowInfo.Controls.Add(this.lblFechaHora); this.flowInfo.Controls.Add(this.txtFechaHora);
            this.flowInfo.Controls.Add(this.lblUsuarioLbl); this.flowInfo.Controls.Add(this.txtUsuario);
            this.flowInfo.Dock = System.Windows.Forms.DockStyle.Fill; this.flowInfo.WrapContents = false;
            this.flowInfo.Margin = new System.Windows.Forms.Padding(0, 0, 0, 4);
            this.flowInfo.Name = "flowInfo"; this.flowInfo.TabIndex = 1;
            this.lblFechaHora.Margin = new System.Windows.Forms.Padding(0, 2, 4, 0); this.lblFechaHora.Name = "lblFechaHora"; this.lblFechaHora.Text = "Fecha:";
            this.txtFechaHora.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold; this.txtFechaHora.Appearance.Options.UseFont = true; this.txtFechaHora.Margin = new System.Windows.Forms.Padding(0, 2, 24, 0);
            this.txtFechaHora.Name = "txtFechaHora"; this.txtFechaHora.Text = "—";
            this.lblUsuarioLbl.Margin = new System.Windows.Forms.Padding(0, 2, 4, 0); this.lblUsuarioLbl.Name = "lblUsuarioLbl"; this.lblUsuarioLbl.Text = "Usuario:";
            this.txtUsuario.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold; this.txtUsuario.Appearance.Options.UseFont = true; this.txtUsuario.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            this.txtUsuario.Name = "txtUsuario"; this.txtUsuario.Text = "—";

            // grpEncabezado
            this.grpEncabezado.Controls.Add(this.tlpEncabezado); this.grpEncabezado.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpEncabezado.Height = 158; this.grpEncabezado.Name = "grpEncabezado"; this.grpEncabezado.TabIndex = 2;
            this.grpEncabezado.Margin = new System.Windows.Forms.Padding(0, 0, 0, 4); this.grpEncabezado.Text = "Datos del movimiento";
            // tlpEncabezado: 4 columnas × 4 filas
            //   r0: [Tipo movimiento][combo] [Almacén][lueAlmacenOrigen]
            //   r1: [flowEntidad (Proveedor | Buscar | Almacén destino | Cliente), span 2] [Referencia][txtReferencia]
            //   r2: [Observaciones][memo] [Folio fiscal][txtUuidCfdi]
            //   r3: [flowAccionesEnc = botones]
            this.tlpEncabezado.ColumnCount = 4;
            this.tlpEncabezado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 112F)); // etiquetas columna 1
            this.tlpEncabezado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F)); // columna 2 (combo / lookup)
            this.tlpEncabezado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 84F)); // etiquetas columna 3
            this.tlpEncabezado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F)); // columna 4
            this.tlpEncabezado.RowCount = 4;
            for (int __i = 0; __i < 4; __i++) this.tlpEncabezado.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            // Fila 0
            this.tlpEncabezado.Controls.Add(this.lblTipoMovimiento, 0, 0);
            this.tlpEncabezado.Controls.Add(this.cmbTipoMovimiento, 1, 0);
            this.tlpEncabezado.Controls.Add(this.lblAlmacenOrigen, 2, 0);
            this.tlpEncabezado.Controls.Add(this.lueAlmacenOrigen, 3, 0);
            // Fila 1 (flowEntidad abarca las 2 primeras columnas)
            this.tlpEncabezado.Controls.Add(this.flowEntidad, 0, 1);
            this.tlpEncabezado.SetColumnSpan(this.flowEntidad, 2);
            this.tlpEncabezado.Controls.Add(this.lblReferencia, 2, 1);
            this.tlpEncabezado.Controls.Add(this.txtReferencia, 3, 1);
            // Fila 2
            this.tlpEncabezado.Controls.Add(this.lblObservaciones, 0, 2);
            this.tlpEncabezado.Controls.Add(this.txtObservaciones, 1, 2);
            this.tlpEncabezado.Controls.Add(this.lblUuidCfdi, 2, 2);
            this.tlpEncabezado.Controls.Add(this.txtUuidCfdi, 3, 2);
            // Fila 3
            this.tlpEncabezado.Controls.Add(this.flowAccionesEnc, 0, 3);
            this.tlpEncabezado.SetColumnSpan(this.flowAccionesEnc, 4);
            this.tlpEncabezado.Dock = System.Windows.Forms.DockStyle.Fill; this.tlpEncabezado.Name = "tlpEncabezado";
            this.tlpEncabezado.Padding = new System.Windows.Forms.Padding(6, 2, 6, 2); this.tlpEncabezado.TabIndex = 0;
            // Fila 0
            this.lblTipoMovimiento.Anchor = System.Windows.Forms.AnchorStyles.Left; this.lblTipoMovimiento.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblTipoMovimiento.Appearance.Options.UseFont = true;
            this.lblTipoMovimiento.Name = "lblTipoMovimiento"; this.lblTipoMovimiento.Text = "Tipo movimiento:";
            // Combo de tipo: sin extender hasta pisar la columna del almacén.
            this.cmbTipoMovimiento.Dock = System.Windows.Forms.DockStyle.Fill; this.cmbTipoMovimiento.Margin = new System.Windows.Forms.Padding(0, 4, 12, 0); this.cmbTipoMovimiento.Name = "cmbTipoMovimiento"; this.cmbTipoMovimiento.TabIndex = 0;
            this.cmbTipoMovimiento.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbTipoMovimiento.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lblAlmacenOrigen.Anchor = System.Windows.Forms.AnchorStyles.Left; this.lblAlmacenOrigen.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblAlmacenOrigen.Appearance.Options.UseFont = true;
            this.lblAlmacenOrigen.Name = "lblAlmacenOrigen"; this.lblAlmacenOrigen.Text = "Almacén:";
            this.lueAlmacenOrigen.Dock = System.Windows.Forms.DockStyle.Fill; this.lueAlmacenOrigen.Margin = new System.Windows.Forms.Padding(0, 4, 0, 0);
            this.lueAlmacenOrigen.Name = "lueAlmacenOrigen"; this.lueAlmacenOrigen.TabIndex = 1;
            this.lueAlmacenOrigen.Properties.NullText = "[Seleccione almacén]";
            this.lueAlmacenOrigen.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            // Fila 1: flowEntidad  [etiq Proveedor/Cliente] [txt readonly] [Buscar] [etiq Almacén destino] [lookup destino]
            this.flowEntidad.Controls.Add(this._lblEntidadMovimiento);
            this.flowEntidad.Controls.Add(this._txtEntidadMovimiento);
            this.flowEntidad.Controls.Add(this._btnBuscarEntidad);
            this.flowEntidad.Controls.Add(this.lblAlmacenDestino);
            this.flowEntidad.Controls.Add(this.lueAlmacenDestino);
            this.flowEntidad.Controls.Add(this._lblClienteDev);
            this.flowEntidad.Controls.Add(this._lueClienteDev);
            this.flowEntidad.Dock = System.Windows.Forms.DockStyle.Fill; this.flowEntidad.Margin = new System.Windows.Forms.Padding(0); this.flowEntidad.WrapContents = false;
            this.flowEntidad.Name = "flowEntidad"; this.flowEntidad.TabIndex = 2;
            this._lblEntidadMovimiento.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this._lblEntidadMovimiento.Appearance.Options.UseFont = true;
            this._lblEntidadMovimiento.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblEntidadMovimiento.Margin = new System.Windows.Forms.Padding(0, 8, 0, 0); this._lblEntidadMovimiento.Name = "_lblEntidadMovimiento"; this._lblEntidadMovimiento.Size = new System.Drawing.Size(112, 16); this._lblEntidadMovimiento.Text = "Proveedor:";
            this._txtEntidadMovimiento.Margin = new System.Windows.Forms.Padding(0, 4, 4, 0); this._txtEntidadMovimiento.Name = "_txtEntidadMovimiento"; this._txtEntidadMovimiento.Size = new System.Drawing.Size(170, 20); this._txtEntidadMovimiento.TabIndex = 0;
            this._txtEntidadMovimiento.Properties.ReadOnly = true;
            this._btnBuscarEntidad.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0); this._btnBuscarEntidad.Name = "_btnBuscarEntidad"; this._btnBuscarEntidad.Size = new System.Drawing.Size(70, 26); this._btnBuscarEntidad.TabIndex = 1; this._btnBuscarEntidad.Text = "Buscar";
            this._btnBuscarEntidad.Click += new System.EventHandler(this.btnBuscarEntidad_Click);
            this.lblAlmacenDestino.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblAlmacenDestino.Appearance.Options.UseFont = true;
            this.lblAlmacenDestino.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblAlmacenDestino.Margin = new System.Windows.Forms.Padding(0, 8, 0, 0); this.lblAlmacenDestino.Name = "lblAlmacenDestino"; this.lblAlmacenDestino.Size = new System.Drawing.Size(112, 16); this.lblAlmacenDestino.Text = "Almacén destino:"; this.lblAlmacenDestino.Visible = false;
            this.lueAlmacenDestino.Margin = new System.Windows.Forms.Padding(0, 4, 0, 0); this.lueAlmacenDestino.Name = "lueAlmacenDestino"; this.lueAlmacenDestino.Size = new System.Drawing.Size(240, 20); this.lueAlmacenDestino.TabIndex = 2; this.lueAlmacenDestino.Visible = false;
            this.lueAlmacenDestino.Properties.NullText = "[Seleccione destino]";
            this.lueAlmacenDestino.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this._lblClienteDev.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this._lblClienteDev.Appearance.Options.UseFont = true;
            this._lblClienteDev.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblClienteDev.Margin = new System.Windows.Forms.Padding(0, 8, 0, 0); this._lblClienteDev.Name = "_lblClienteDev"; this._lblClienteDev.Size = new System.Drawing.Size(112, 16); this._lblClienteDev.Text = "Cliente:"; this._lblClienteDev.Visible = false;
            this._lueClienteDev.Margin = new System.Windows.Forms.Padding(0, 4, 0, 0); this._lueClienteDev.Name = "_lueClienteDev"; this._lueClienteDev.Size = new System.Drawing.Size(240, 20); this._lueClienteDev.TabIndex = 3; this._lueClienteDev.Visible = false;
            this._lueClienteDev.Properties.NullText = "(Público en General)";
            this._lueClienteDev.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            // Referencia
            this.lblReferencia.Anchor = System.Windows.Forms.AnchorStyles.Left; this.lblReferencia.Name = "lblReferencia"; this.lblReferencia.Text = "Referencia:";
            this.txtReferencia.Dock = System.Windows.Forms.DockStyle.Fill; this.txtReferencia.Margin = new System.Windows.Forms.Padding(0, 4, 0, 0); this.txtReferencia.Name = "txtReferencia"; this.txtReferencia.TabIndex = 3;
            this.txtReferencia.Properties.MaxLength = 120; this.txtReferencia.Properties.NullValuePrompt = "Folio de la factura o nota del proveedor"; this.txtReferencia.Properties.NullValuePromptShowForEmptyValue = true;
            this.txtReferencia.ToolTip = "El folio del documento con que llegó o salió la mercancía: la factura o la nota del proveedor, la remisión del traspaso.\r\n\r\nSe guarda en cada renglón del movimiento, sale en el acuse y en los reportes de movimientos, y en una compra es lo que revisa el aviso de factura ya capturada.";
            // Observaciones
            this.lblObservaciones.Anchor = System.Windows.Forms.AnchorStyles.Left; this.lblObservaciones.Name = "lblObservaciones"; this.lblObservaciones.Text = "Observaciones:";
            this.txtObservaciones.Dock = System.Windows.Forms.DockStyle.Fill; this.txtObservaciones.Margin = new System.Windows.Forms.Padding(0, 3, 0, 1); this.txtObservaciones.Name = "txtObservaciones"; this.txtObservaciones.TabIndex = 4;
            this.txtObservaciones.Properties.MaxLength = 500;
            // Folio fiscal (UUID)
            this.lblUuidCfdi.Anchor = System.Windows.Forms.AnchorStyles.Left; this.lblUuidCfdi.Name = "lblUuidCfdi"; this.lblUuidCfdi.Text = "Folio fiscal:";
            this.txtUuidCfdi.Dock = System.Windows.Forms.DockStyle.Fill; this.txtUuidCfdi.Margin = new System.Windows.Forms.Padding(0, 4, 0, 0); this.txtUuidCfdi.Name = "txtUuidCfdi"; this.txtUuidCfdi.TabIndex = 5;
            this.txtUuidCfdi.Properties.MaxLength = 40; this.txtUuidCfdi.Properties.NullValuePrompt = "UUID de la factura (opcional)"; this.txtUuidCfdi.Properties.NullValuePromptShowForEmptyValue = true;
            this.txtUuidCfdi.ToolTip = "El folio fiscal (UUID) de la factura del proveedor: 36 caracteres en grupos de 8-4-4-4-12, como viene en la factura impresa o en su XML.\r\n\r\nCon él la compra se cruza con la DIOT, las pólizas y las cuentas por pagar. Es opcional: si la factura todavía no llega, se deja vacío. El sistema revisa que tenga la forma de un UUID y que no esté en otra compra.";

            // flowAccionesEnc — botones de acción (fila 3, span 4 columnas)
            this.flowAccionesEnc.Controls.Add(this._btnBuscarTicketDev);
            this.flowAccionesEnc.Controls.Add(this._btnCargarOrden);
            this.flowAccionesEnc.Controls.Add(this._btnImportarXml);
            this.flowAccionesEnc.Controls.Add(this._btnImportarColector);
            this.flowAccionesEnc.Controls.Add(this._btnCancelarDevProv);
            this.flowAccionesEnc.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowAccionesEnc.Margin = new System.Windows.Forms.Padding(0); this.flowAccionesEnc.WrapContents = false;
            this.flowAccionesEnc.Name = "flowAccionesEnc"; this.flowAccionesEnc.TabIndex = 5;
            this._btnBuscarTicketDev.Margin = new System.Windows.Forms.Padding(0, 2, 8, 0); this._btnBuscarTicketDev.Name = "_btnBuscarTicketDev"; this._btnBuscarTicketDev.Size = new System.Drawing.Size(200, 26); this._btnBuscarTicketDev.TabIndex = 0; this._btnBuscarTicketDev.Text = "Buscar Ticket a Devolver";
            this._btnCargarOrden.Margin = new System.Windows.Forms.Padding(0, 2, 8, 0); this._btnCargarOrden.Name = "_btnCargarOrden"; this._btnCargarOrden.Size = new System.Drawing.Size(180, 26); this._btnCargarOrden.TabIndex = 1; this._btnCargarOrden.Text = "Cargar Orden de Compra";
            this._btnImportarXml.Margin = new System.Windows.Forms.Padding(0, 2, 8, 0); this._btnImportarXml.Name = "_btnImportarXml"; this._btnImportarXml.Size = new System.Drawing.Size(160, 26); this._btnImportarXml.TabIndex = 2; this._btnImportarXml.Text = "Importar XML CFDI";
            this._btnImportarColector.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0); this._btnImportarColector.Name = "_btnImportarColector"; this._btnImportarColector.Size = new System.Drawing.Size(150, 26); this._btnImportarColector.TabIndex = 3; this._btnImportarColector.Text = "Importar archivo…";
            this._btnCancelarDevProv.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0); this._btnCancelarDevProv.Name = "_btnCancelarDevProv"; this._btnCancelarDevProv.Size = new System.Drawing.Size(250, 26); this._btnCancelarDevProv.TabIndex = 4; this._btnCancelarDevProv.Text = "Cancelar devolución al proveedor…"; this._btnCancelarDevProv.Visible = false;
            this._btnCancelarDevProv.Click += new System.EventHandler(this.btnCancelarDevProv_Click);

            // grpAgregar
            this.grpAgregar.Controls.Add(this.tlpAgregar); this.grpAgregar.Dock = System.Windows.Forms.DockStyle.Fill; this.grpAgregar.Height = 96;
            this.grpAgregar.Name = "grpAgregar"; this.grpAgregar.TabIndex = 3; this.grpAgregar.Margin = new System.Windows.Forms.Padding(0, 0, 0, 2);
            // Atajos de la captura en el encabezado
            this.grpAgregar.Text = "Agregar artículo   ·   Ctrl+B busca por nombre  ·  F7 lee la báscula  ·  Supr quita el renglón  ·  F2 lo corrige";
            // tlpAgregar: 7 columnas
            //   c0(64)=lbl "Artículo:"  c1(170)=lueArticuloBuscar  c2(100%)=_txtArticuloTexto
            //   c3(54)=lbl "Cant.:"     c4(104)=spnCantidad        c5(58)=lbl "Unidad:"
            //   c6(120)=_cboUnidad
            this.tlpAgregar.ColumnCount = 7;
            this.tlpAgregar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 64F));
            this.tlpAgregar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 170F));
            this.tlpAgregar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpAgregar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 54F));
            this.tlpAgregar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 104F));
            this.tlpAgregar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 58F));
            this.tlpAgregar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 120F));
            this.tlpAgregar.RowCount = 2;
            this.tlpAgregar.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tlpAgregar.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            // Fila 0
            this.tlpAgregar.Controls.Add(this.lblArticuloBuscar, 0, 0);
            this.tlpAgregar.Controls.Add(this.lueArticuloBuscar, 1, 0);
            this.tlpAgregar.Controls.Add(this._txtArticuloTexto, 2, 0);
            this.tlpAgregar.Controls.Add(this.lblCantidad, 3, 0);
            this.tlpAgregar.Controls.Add(this.spnCantidad, 4, 0);
            this.tlpAgregar.Controls.Add(this.lblUnidad, 5, 0);
            this.tlpAgregar.Controls.Add(this._cboUnidad, 6, 0);
            // Fila 1: costo + botones Agregar y Quitar
            this.tlpAgregar.Controls.Add(this._lblCosto, 0, 1);
            this.tlpAgregar.Controls.Add(this.flowCosto, 1, 1);
            this.tlpAgregar.SetColumnSpan(this.flowCosto, 2);
            this.tlpAgregar.Controls.Add(this.flowBotonesAgregar, 3, 1);
            this.tlpAgregar.SetColumnSpan(this.flowBotonesAgregar, 4);
            this.tlpAgregar.Dock = System.Windows.Forms.DockStyle.Fill; this.tlpAgregar.Name = "tlpAgregar";
            this.tlpAgregar.Padding = new System.Windows.Forms.Padding(6, 2, 6, 2); this.tlpAgregar.TabIndex = 0;
            // Fila 0
            this.lblArticuloBuscar.Anchor = System.Windows.Forms.AnchorStyles.Left; this.lblArticuloBuscar.Name = "lblArticuloBuscar"; this.lblArticuloBuscar.Text = "Artículo:";
            this.lueArticuloBuscar.Dock = System.Windows.Forms.DockStyle.Fill; this.lueArticuloBuscar.Margin = new System.Windows.Forms.Padding(0, 4, 6, 0); this.lueArticuloBuscar.Name = "lueArticuloBuscar"; this.lueArticuloBuscar.TabIndex = 0;
            // Lo que se captura es la CLAVE del artículo (o su código de barras), y se resuelve con
            // Enter o Tab. Por eso se usa un TextEdit plano.
            this.lueArticuloBuscar.ToolTip = "Escanee o teclee la clave y presione Enter o Tab. Ctrl+B busca por nombre.";
            this.lueArticuloBuscar.Properties.NullValuePrompt = "Clave o código de barras";
            this.lueArticuloBuscar.Properties.NullValuePromptShowForEmptyValue = true;
            // Nombre del artículo (visual, no editable)
            this._txtArticuloTexto.Dock = System.Windows.Forms.DockStyle.Fill; this._txtArticuloTexto.Margin = new System.Windows.Forms.Padding(0, 4, 12, 0); this._txtArticuloTexto.Name = "_txtArticuloTexto"; this._txtArticuloTexto.TabIndex = 5;
            this._txtArticuloTexto.TabStop = false; this._txtArticuloTexto.ToolTip = "El artículo que resolvió la clave. No se edita: para cambiarlo, capture otra clave o use Ctrl+B.";
            this._txtArticuloTexto.Properties.NullValuePrompt = "Nombre del artículo"; this._txtArticuloTexto.Properties.NullValuePromptShowForEmptyValue = true;
            this._txtArticuloTexto.Properties.ReadOnly = true;
            // Cantidad
            this.lblCantidad.Anchor = System.Windows.Forms.AnchorStyles.Left; this.lblCantidad.Name = "lblCantidad"; this.lblCantidad.Text = "Cant.:";
            this.spnCantidad.Dock = System.Windows.Forms.DockStyle.Fill; this.spnCantidad.EditValue = new decimal(new int[] { 1, 0, 0, 0 });
            this.spnCantidad.Margin = new System.Windows.Forms.Padding(0, 3, 8, 0); this.spnCantidad.Name = "spnCantidad"; this.spnCantidad.TabIndex = 1;
            // Decimales para unidades a granel (0.250 kg, 1.500 L): 4 decimales ("n4") y hasta 7 enteros.
            this.spnCantidad.Properties.IsFloatValue = true;
            this.spnCantidad.Properties.Mask.EditMask = "n4";
            this.spnCantidad.Properties.MaxValue = new decimal(new int[] { 9999999, 0, 0, 0 });
            this.spnCantidad.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 262144 }); // 0.0001
            this.spnCantidad.ToolTip = "Enter pasa al costo y el siguiente Enter agrega el renglón (sin campo de costo, agrega directo). F7 lee la báscula.";
            this.spnCantidad.Properties.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.spnCantidad.Properties.Appearance.Options.UseFont = true;
            this.spnCantidad.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            // Unidad de venta
            this.lblUnidad.Anchor = System.Windows.Forms.AnchorStyles.Left; this.lblUnidad.Name = "lblUnidad"; this.lblUnidad.Text = "Unidad:";
            this._cboUnidad.Dock = System.Windows.Forms.DockStyle.Fill; this._cboUnidad.Margin = new System.Windows.Forms.Padding(0, 4, 0, 0); this._cboUnidad.Name = "_cboUnidad"; this._cboUnidad.TabIndex = 2;
            this._cboUnidad.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this._cboUnidad.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this._cboUnidad.SelectedIndexChanged += new System.EventHandler(this.UnidadCombo_SelectedIndexChanged);
            // Fila 1: costo
            this._lblCosto.Anchor = System.Windows.Forms.AnchorStyles.Left; this._lblCosto.Name = "_lblCosto"; this._lblCosto.Text = "Costo:";
            this.flowCosto.Controls.Add(this._spnCosto);
            this.flowCosto.Controls.Add(this.lblExistenciaDisp);
            this.flowCosto.Dock = System.Windows.Forms.DockStyle.Fill; this.flowCosto.Margin = new System.Windows.Forms.Padding(0); this.flowCosto.WrapContents = false;
            this.flowCosto.Name = "flowCosto"; this.flowCosto.TabIndex = 3;
            this._spnCosto.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this._spnCosto.Margin = new System.Windows.Forms.Padding(0, 3, 16, 0); this._spnCosto.Name = "_spnCosto"; this._spnCosto.Size = new System.Drawing.Size(110, 22); this._spnCosto.TabIndex = 0;
            // Costo unitario con 2 decimales.
            this._spnCosto.Properties.IsFloatValue = true;
            this._spnCosto.Properties.Mask.EditMask = "n2";
            this._spnCosto.Properties.MaxValue = new decimal(new int[] { 9999999, 0, 0, 0 });
            this._spnCosto.Properties.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this._spnCosto.Properties.Appearance.Options.UseFont = true;
            this._spnCosto.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lblExistenciaDisp.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblExistenciaDisp.Appearance.Options.UseFont = true;
            this.lblExistenciaDisp.Margin = new System.Windows.Forms.Padding(0, 7, 0, 0); this.lblExistenciaDisp.Name = "lblExistenciaDisp"; this.lblExistenciaDisp.Text = "Disp: 0.00";
            // Botones de acción del captador, a la derecha: Agregar y Quitar
            // viven junto a la fila de captura, no abajo con [Guardar]/[Cancelar].
            this.flowBotonesAgregar.Controls.Add(this.btnEliminarLinea);
            this.flowBotonesAgregar.Controls.Add(this.btnAgregar);
            this.flowBotonesAgregar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowBotonesAgregar.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flowBotonesAgregar.Margin = new System.Windows.Forms.Padding(0); this.flowBotonesAgregar.WrapContents = false;
            this.flowBotonesAgregar.Name = "flowBotonesAgregar"; this.flowBotonesAgregar.TabIndex = 4;
            this.btnAgregar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 0); this.btnAgregar.Name = "btnAgregar"; this.btnAgregar.Size = new System.Drawing.Size(84, 26); this.btnAgregar.TabIndex = 0; this.btnAgregar.Text = "Agregar";
            this.btnAgregar.Click += new System.EventHandler(this.btnAgregar_Click);
            this.btnEliminarLinea.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0); this.btnEliminarLinea.Name = "btnEliminarLinea"; this.btnEliminarLinea.Size = new System.Drawing.Size(84, 26); this.btnEliminarLinea.TabIndex = 1; this.btnEliminarLinea.Text = "Quitar";
            this.btnEliminarLinea.ToolTip = "Quita del movimiento los renglones seleccionados (Supr).";
            this.btnEliminarLinea.Click += new System.EventHandler(this.btnEliminarLinea_Click);
            // Aviso (debajo de captura)
            this.lblAvisoCaptura.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical; this.lblAvisoCaptura.Dock = System.Windows.Forms.DockStyle.Fill; this.lblAvisoCaptura.Height = 20;
            this.lblAvisoCaptura.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter; // un texto largo se corta solo, no pisa los controles de abajo
            this.lblAvisoCaptura.Appearance.Options.UseTextOptions = true;
            this.lblAvisoCaptura.Margin = new System.Windows.Forms.Padding(4, 0, 0, 2); this.lblAvisoCaptura.Name = "lblAvisoCaptura"; this.lblAvisoCaptura.Text = "";

            // grpDetalle
            this.grpDetalle.Controls.Add(this.gridControlDetalle); this.grpDetalle.Dock = System.Windows.Forms.DockStyle.Fill; this.grpDetalle.MinimumSize = new System.Drawing.Size(0, 140);
            this.grpDetalle.Name = "grpDetalle"; this.grpDetalle.TabIndex = 4; this.grpDetalle.Margin = new System.Windows.Forms.Padding(0, 0, 0, 4); this.grpDetalle.Text = "Detalle de artículos   ·   Doble clic o F2 en una partida la regresa a la captura para corregirla";

            // gridControlDetalle + gridViewDetalle
            this.gridControlDetalle.Dock = System.Windows.Forms.DockStyle.Fill; this.gridControlDetalle.MainView = this.gridViewDetalle;
            this.gridControlDetalle.Name = "gridControlDetalle"; this.gridControlDetalle.TabIndex = 0;
            this.gridControlDetalle.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gridViewDetalle });
            this.gridViewDetalle.ForceDoubleClick = true; this.gridViewDetalle.GridControl = this.gridControlDetalle;
            this.gridViewDetalle.Name = "gridViewDetalle"; this.gridViewDetalle.OptionsView.ShowGroupPanel = false;

            // _panelCompra — TableLayoutPanel 3 filas × 7 columnas
            this.tlpDesglose.ColumnCount = 7;
            this.tlpDesglose.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 100F));
            this.tlpDesglose.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 100F));
            this.tlpDesglose.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 100F));
            this.tlpDesglose.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 100F));
            this.tlpDesglose.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 116F));
            this.tlpDesglose.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpDesglose.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpDesglose.RowCount = 3;
            this.tlpDesglose.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 18F));
            this.tlpDesglose.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tlpDesglose.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28F));
            // Fila 0: captions
            this.tlpDesglose.Controls.Add(this.lblcSubCap,   0, 0);
            this.tlpDesglose.Controls.Add(this.lblcIvaCap,   1, 0);
            this.tlpDesglose.Controls.Add(this.lblcIepsCap,  2, 0);
            this.tlpDesglose.Controls.Add(this.lblcDescCap,  3, 0);
            this.tlpDesglose.Controls.Add(this.lblcTotalCap, 4, 0);
            this.tlpDesglose.Controls.Add(this.lblcDescProvCap, 5, 0);
            // Fila 1: valores (a la derecha del total va "Desc. del proveedor")
            this.tlpDesglose.Controls.Add(this._lblcSub,   0, 1);
            this.tlpDesglose.Controls.Add(this._lblcIva,   1, 1);
            this.tlpDesglose.Controls.Add(this._lblcIeps,  2, 1);
            this.tlpDesglose.Controls.Add(this._lblcDesc,  3, 1);
            this.tlpDesglose.Controls.Add(this._lblcTotal, 4, 1);
            this.tlpDesglose.Controls.Add(this.flowDescProv, 5, 1);
            // Fila 2: Moneda de la factura
            this.tlpDesglose.Controls.Add(this.flowMoneda, 0, 2);
            this.tlpDesglose.SetColumnSpan(this.flowMoneda, 7);

            // Panel contenedor
            this._panelCompra.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this._panelCompra.Controls.Add(this.tlpDesglose);
            this._panelCompra.Dock = System.Windows.Forms.DockStyle.Fill;
            this._panelCompra.Margin = new System.Windows.Forms.Padding(0, 0, 0, 4);
            this._panelCompra.Height = 82;
            this._panelCompra.Name = "_panelCompra";
            this._panelCompra.TabIndex = 5;

            this.tlpDesglose.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpDesglose.Name = "tlpDesglose";
            this.tlpDesglose.TabIndex = 0;
            // Fila 0 captions
            this.lblcSubCap.Name = "lblcSubCap"; this.lblcSubCap.Text = "Subtotal";
            this.lblcIvaCap.Name = "lblcIvaCap"; this.lblcIvaCap.Text = "IVA";
            this.lblcIepsCap.Name = "lblcIepsCap"; this.lblcIepsCap.Text = "IEPS";
            this.lblcDescCap.Name = "lblcDescCap"; this.lblcDescCap.Text = "Descuento";
            this.lblcTotalCap.Name = "lblcTotalCap"; this.lblcTotalCap.Text = "TOTAL";
            this.lblcDescProvCap.Name = "lblcDescProvCap"; this.lblcDescProvCap.Text = "Desc. del proveedor";
            // Fila 2 etiqueta Moneda
            this.lblcMonedaCap.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            this.lblcMonedaCap.Name = "lblcMonedaCap"; this.lblcMonedaCap.Text = "Moneda de la factura:";
            // Fila 1 valores — el TOTAL es la referencia visual: más grande y negrita
            this._lblcSub.Appearance.FontSizeDelta = 1; this._lblcSub.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this._lblcSub.Appearance.Options.UseFont = true;
            this._lblcSub.Name = "_lblcSub"; this._lblcSub.Text = "0.00";
            this._lblcIva.Appearance.FontSizeDelta = 1; this._lblcIva.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this._lblcIva.Appearance.Options.UseFont = true;
            this._lblcIva.Name = "_lblcIva"; this._lblcIva.Text = "0.00";
            this._lblcIeps.Appearance.FontSizeDelta = 1; this._lblcIeps.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this._lblcIeps.Appearance.Options.UseFont = true;
            this._lblcIeps.Name = "_lblcIeps"; this._lblcIeps.Text = "0.00";
            this._lblcDesc.Appearance.FontSizeDelta = 1; this._lblcDesc.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this._lblcDesc.Appearance.Options.UseFont = true;
            this._lblcDesc.Name = "_lblcDesc"; this._lblcDesc.Text = "0.00";
            this._lblcTotal.Appearance.FontSizeDelta = 3; this._lblcTotal.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this._lblcTotal.Appearance.Options.UseFont = true;
            this._lblcTotal.Name = "_lblcTotal"; this._lblcTotal.Text = "0.00";
            // Descuento del proveedor: monto en pesos y porcentaje.
            this.flowDescProv.AutoSize = true; this.flowDescProv.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowDescProv.Controls.Add(this.lblcPesos);
            this.flowDescProv.Controls.Add(this._txtcDescMonto);
            this.flowDescProv.Controls.Add(this.lblcPct);
            this.flowDescProv.Controls.Add(this._txtcDescPct);
            this.flowDescProv.Margin = new System.Windows.Forms.Padding(0); this.flowDescProv.WrapContents = false;
            this.flowDescProv.Name = "flowDescProv"; this.flowDescProv.TabIndex = 0;
            this.lblcPesos.Margin = new System.Windows.Forms.Padding(0, 5, 2, 0); this.lblcPesos.Name = "lblcPesos"; this.lblcPesos.Text = "$";
            this._txtcDescMonto.Margin = new System.Windows.Forms.Padding(0, 2, 10, 0); this._txtcDescMonto.Name = "_txtcDescMonto"; this._txtcDescMonto.Size = new System.Drawing.Size(76, 20);
            this._txtcDescMonto.TabIndex = 0;
            this.lblcPct.Margin = new System.Windows.Forms.Padding(0, 5, 2, 0); this.lblcPct.Name = "lblcPct"; this.lblcPct.Text = "%";
            this._txtcDescPct.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0); this._txtcDescPct.Name = "_txtcDescPct"; this._txtcDescPct.Size = new System.Drawing.Size(56, 20);
            this._txtcDescPct.TabIndex = 1;
            // Fila 2 controles Moneda + T.C.
            this.flowMoneda.AutoSize = true; this.flowMoneda.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowMoneda.Controls.Add(this.lblcMonedaCap); this.flowMoneda.Controls.Add(this._cmbcMoneda);
            this.flowMoneda.Controls.Add(this.lblcTipoCambio); this.flowMoneda.Controls.Add(this._txtcTipoCambio);
            this.flowMoneda.Margin = new System.Windows.Forms.Padding(0); this.flowMoneda.WrapContents = false;
            this.flowMoneda.Name = "flowMoneda"; this.flowMoneda.TabIndex = 1;
            this._cmbcMoneda.Margin = new System.Windows.Forms.Padding(0, 2, 8, 0); this._cmbcMoneda.Size = new System.Drawing.Size(130, 20);
            this._cmbcMoneda.Name = "_cmbcMoneda"; this._cmbcMoneda.TabIndex = 0;
            this._cmbcMoneda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lblcTipoCambio.Margin = new System.Windows.Forms.Padding(0, 5, 2, 0); this.lblcTipoCambio.Name = "lblcTipoCambio"; this.lblcTipoCambio.Text = "T. C.";
            this._txtcTipoCambio.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0); this._txtcTipoCambio.Name = "_txtcTipoCambio"; this._txtcTipoCambio.Size = new System.Drawing.Size(76, 20);
            this._txtcTipoCambio.TabIndex = 1;

            // tlpPie
            this.tlpPie.ColumnCount = 2;
            this.tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpPie.RowCount = 1; this.tlpPie.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpPie.Controls.Add(this.flowTotales, 0, 0);
            this.tlpPie.Controls.Add(this.flowBotones, 1, 0);
            this.tlpPie.Dock = System.Windows.Forms.DockStyle.Fill; this.tlpPie.Height = 38; this.tlpPie.Margin = new System.Windows.Forms.Padding(0);
            this.tlpPie.Name = "tlpPie"; this.tlpPie.TabIndex = 6;

            // flowTotales
            this.flowTotales.Controls.Add(this.lblTotalLineas);
            this.flowTotales.Controls.Add(this.lblTotalUnidades);
            this.flowTotales.Dock = System.Windows.Forms.DockStyle.Fill; this.flowTotales.WrapContents = false;
            this.flowTotales.Margin = new System.Windows.Forms.Padding(0);
            this.flowTotales.Name = "flowTotales"; this.flowTotales.TabIndex = 0;
            this.lblTotalLineas.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold; this.lblTotalLineas.Appearance.Options.UseFont = true; this.lblTotalLineas.Margin = new System.Windows.Forms.Padding(0, 11, 24, 0);
            this.lblTotalLineas.Name = "lblTotalLineas"; this.lblTotalLineas.Text = "Renglones: 0";
            this.lblTotalUnidades.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold; this.lblTotalUnidades.Appearance.Options.UseFont = true; this.lblTotalUnidades.Margin = new System.Windows.Forms.Padding(0, 11, 0, 0);
            this.lblTotalUnidades.Name = "lblTotalUnidades"; this.lblTotalUnidades.Text = "Unidades: 0";

            // flowBotones — de derecha a izquierda: Cancelar, Guardar y los del documento ya guardado
            this.flowBotones.AutoSize = true; this.flowBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowBotones.Controls.Add(this.btnCancelar);
            this.flowBotones.Controls.Add(this.btnGuardar);
            this.flowBotones.Controls.Add(this._btnNuevoMov);     // post-guardar: deja el form liso
            this.flowBotones.Controls.Add(this._btnExcelMov);     // post-guardar / consulta
            this.flowBotones.Controls.Add(this._btnPdfMov);       // post-guardar / consulta
            this.flowBotones.Controls.Add(this._btnEnviarMov);    // post-guardar / consulta
            this.flowBotones.Controls.Add(this._btnImprimirMov);  // post-guardar: reimprimir
            this.flowBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flowBotones.Anchor = System.Windows.Forms.AnchorStyles.Right; this.flowBotones.WrapContents = false;
            this.flowBotones.Margin = new System.Windows.Forms.Padding(0);
            this.flowBotones.Name = "flowBotones"; this.flowBotones.TabIndex = 1;
            this.btnCancelar.Margin = new System.Windows.Forms.Padding(0, 3, 0, 0); this.btnCancelar.Name = "btnCancelar"; this.btnCancelar.Size = new System.Drawing.Size(100, 32);
            this.btnCancelar.TabIndex = 1; this.btnCancelar.Text = "Cancelar";
            this.btnCancelar.ToolTip = "Cierra sin guardar (Esc). Si hay renglones capturados, pregunta antes.";
            this.btnCancelar.Click += new System.EventHandler(this.btnCancelar_Click);
            this.btnGuardar.Margin = new System.Windows.Forms.Padding(0, 3, 8, 0); this.btnGuardar.Name = "btnGuardar"; this.btnGuardar.Size = new System.Drawing.Size(110, 32);
            this.btnGuardar.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold; this.btnGuardar.Appearance.Options.UseFont = true;
            this.btnGuardar.TabIndex = 0; this.btnGuardar.Text = "Guardar";
            this.btnGuardar.ToolTip = "Guarda el movimiento (Ctrl+S o Ctrl+G).";
            this.btnGuardar.Click += new System.EventHandler(this.btnGuardar_Click);
            // Capturar nuevo: deja el form liso para capturar un movimiento nuevo.
            this._btnNuevoMov.Margin = new System.Windows.Forms.Padding(0, 3, 16, 0); this._btnNuevoMov.Name = "_btnNuevoMov"; this._btnNuevoMov.Size = new System.Drawing.Size(120, 32);
            this._btnNuevoMov.Text = "Capturar nuevo";
            this._btnNuevoMov.ToolTip = "Deja la consulta y captura un movimiento nuevo.";
            this._btnNuevoMov.Visible = false;
            // Exportaciones: visibles en captura post-guardar y en consulta por folio.
            this._btnExcelMov.Margin = new System.Windows.Forms.Padding(0, 3, 6, 0); this._btnExcelMov.Name = "_btnExcelMov"; this._btnExcelMov.Size = new System.Drawing.Size(60, 32);
            this._btnExcelMov.Text = "Excel"; this._btnExcelMov.ToolTip = "Exportar a Excel"; this._btnExcelMov.Visible = false;
            this._btnPdfMov.Margin = new System.Windows.Forms.Padding(0, 3, 6, 0); this._btnPdfMov.Name = "_btnPdfMov"; this._btnPdfMov.Size = new System.Drawing.Size(54, 32);
            this._btnPdfMov.Text = "PDF"; this._btnPdfMov.ToolTip = "Exportar a PDF"; this._btnPdfMov.Visible = false;
            this._btnEnviarMov.Margin = new System.Windows.Forms.Padding(0, 3, 6, 0); this._btnEnviarMov.Name = "_btnEnviarMov"; this._btnEnviarMov.Size = new System.Drawing.Size(68, 32);
            this._btnEnviarMov.Text = "Correo"; this._btnEnviarMov.ToolTip = "Enviar el documento por correo"; this._btnEnviarMov.Visible = false;
            this._btnImprimirMov.Margin = new System.Windows.Forms.Padding(0, 3, 6, 0); this._btnImprimirMov.Name = "_btnImprimirMov"; this._btnImprimirMov.Size = new System.Drawing.Size(90, 32);
            this._btnImprimirMov.Text = "Reimprimir"; this._btnImprimirMov.ToolTip = "Reimprimir el documento"; this._btnImprimirMov.Visible = false;

            // Formulario
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F); this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1000, 640); this.Controls.Add(this.tlpRaiz); this.Name = "FrmMovimientoInventario";
            this.Text = "Movimientos al almacén";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;  // abre sobre el form que lo invocó
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            this.MaximizeBox = true; this.MinimizeBox = true;
            this.MinimumSize = new System.Drawing.Size(780, 540);
            this.CancelButton = this.btnCancelar;
            this.Load += new System.EventHandler(this.FrmMovimientoInventario_Load);

            ((System.ComponentModel.ISupportInitialize)(this._txtFolioConsulta.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpEncabezado)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbTipoMovimiento.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lueAlmacenOrigen.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._txtEntidadMovimiento.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lueAlmacenDestino.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._lueClienteDev.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtReferencia.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtObservaciones.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtUuidCfdi.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpAgregar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lueArticuloBuscar.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._txtArticuloTexto.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnCantidad.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._cboUnidad.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._spnCosto.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpDetalle)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridControlDetalle)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewDetalle)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._panelCompra)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._txtcDescMonto.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._txtcDescPct.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._cmbcMoneda.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._txtcTipoCambio.Properties)).EndInit();
            this.flowBotones.ResumeLayout(false); this.flowTotales.ResumeLayout(false); this.flowTotales.PerformLayout();
            this.tlpPie.ResumeLayout(false); this.tlpPie.PerformLayout();
            this.flowDescProv.ResumeLayout(false); this.flowDescProv.PerformLayout();
            this.flowMoneda.ResumeLayout(false); this.flowMoneda.PerformLayout();
            this.tlpDesglose.ResumeLayout(false); this.tlpDesglose.PerformLayout();
            this._panelCompra.ResumeLayout(false); this.grpDetalle.ResumeLayout(false);
            this.flowBotonesAgregar.ResumeLayout(false);
            this.flowCosto.ResumeLayout(false); this.flowCosto.PerformLayout();
            this.tlpAgregar.ResumeLayout(false); this.tlpAgregar.PerformLayout();
            this.grpAgregar.ResumeLayout(false); this.flowAccionesEnc.ResumeLayout(false);
            this.flowEntidad.ResumeLayout(false); this.flowEntidad.PerformLayout();
            this.tlpEncabezado.ResumeLayout(false); this.tlpEncabezado.PerformLayout();
            this.grpEncabezado.ResumeLayout(false); this.flowInfo.ResumeLayout(false); this.flowInfo.PerformLayout();
            this.flowFolio.ResumeLayout(false); this.flowFolio.PerformLayout();
            this.tlpTitulo.ResumeLayout(false); this.tlpTitulo.PerformLayout();
            this.tlpRaiz.ResumeLayout(false); this.tlpRaiz.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
