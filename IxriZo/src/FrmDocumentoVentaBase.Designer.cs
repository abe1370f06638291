namespace IxriZo {
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm, Recargas.IAvisoRecargas, Actualizacion.IDocumentoEnCurso {
        void InitializeComponent() {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmDocumentoVentaBase));
            panelHeader = new DevExpress.XtraEditors.PanelControl();
            labelControl3 = new DevExpress.XtraEditors.LabelControl();
            txtClienteNombre = new DevExpress.XtraEditors.TextEdit();
            btnBuscarCliente = new DevExpress.XtraEditors.SimpleButton();
            lblFecha = new DevExpress.XtraEditors.LabelControl();
            txtFecha = new DevExpress.XtraEditors.TextEdit();
            txtHora = new DevExpress.XtraEditors.TextEdit();
            lblCaja = new DevExpress.XtraEditors.LabelControl();
            txtCaja = new DevExpress.XtraEditors.TextEdit();
            lblCajero = new DevExpress.XtraEditors.LabelControl();
            txtCajero = new DevExpress.XtraEditors.TextEdit();
            chkVentaPrecioLibre = new DevExpress.XtraEditors.CheckEdit();
            radioTicket = new System.Windows.Forms.RadioButton();
            radioFactura = new System.Windows.Forms.RadioButton();
            lblVendedor = new DevExpress.XtraEditors.LabelControl();
            txtVendedor = new DevExpress.XtraEditors.ComboBoxEdit();
            lblPrecio = new DevExpress.XtraEditors.LabelControl();
            cmbPrecio = new DevExpress.XtraEditors.ComboBoxEdit();
            lblTasa = new DevExpress.XtraEditors.LabelControl();
            cmbTasa = new DevExpress.XtraEditors.ComboBoxEdit();
            lblDescuentoGeneral = new DevExpress.XtraEditors.LabelControl();
            txtDescuentoGeneral = new DevExpress.XtraEditors.TextEdit();
            lblAlmacen = new DevExpress.XtraEditors.LabelControl();
            txtAlmacen = new DevExpress.XtraEditors.ComboBoxEdit();
            lblDocumento = new DevExpress.XtraEditors.LabelControl();
            txtDocumento = new DevExpress.XtraEditors.TextEdit();
            xtraTabControl1 = new DevExpress.XtraTab.XtraTabControl();
            xtraTabPagePuntoDeVenta = new DevExpress.XtraTab.XtraTabPage();
            gridControlDetalle = new DevExpress.XtraGrid.GridControl();
            gridViewDetalle = new DevExpress.XtraGrid.Views.Grid.GridView();
            panelInput = new DevExpress.XtraEditors.PanelControl();
            lblExist = new DevExpress.XtraEditors.LabelControl();
            labelControl2 = new DevExpress.XtraEditors.LabelControl();
            txtExistencia = new DevExpress.XtraEditors.TextEdit();
            labelControl1 = new DevExpress.XtraEditors.LabelControl();
            txtArticuloCodigo = new DevExpress.XtraEditors.TextEdit();
            txtNombreArticulo = new DevExpress.XtraEditors.TextEdit();
            txtCantidad = new DevExpress.XtraEditors.TextEdit();
            txtPrecioUnitario = new DevExpress.XtraEditors.TextEdit();
            txtDescuento = new DevExpress.XtraEditors.TextEdit();
            txtImporteInput = new DevExpress.XtraEditors.TextEdit();
            xtraTabPagePagos = new DevExpress.XtraTab.XtraTabPage();
            panelPagos = new DevExpress.XtraEditors.PanelControl();
            lblTituloPago = new DevExpress.XtraEditors.LabelControl();
            lblTotalAPagar = new DevExpress.XtraEditors.LabelControl();
            lblTotalAPagarValor = new DevExpress.XtraEditors.LabelControl();
            lblMontoPago = new DevExpress.XtraEditors.LabelControl();
            txtMontoPago = new DevExpress.XtraEditors.TextEdit();
            btnPagoExacto = new DevExpress.XtraEditors.SimpleButton();
            btn50 = new DevExpress.XtraEditors.SimpleButton();
            btn100 = new DevExpress.XtraEditors.SimpleButton();
            btn200 = new DevExpress.XtraEditors.SimpleButton();
            btn500 = new DevExpress.XtraEditors.SimpleButton();
            btn1000 = new DevExpress.XtraEditors.SimpleButton();
            btnAplicarPago = new DevExpress.XtraEditors.SimpleButton();
            lblCambioPago = new DevExpress.XtraEditors.LabelControl();
            lblCambioPagoValor = new DevExpress.XtraEditors.LabelControl();
            gridControlPagos = new DevExpress.XtraGrid.GridControl();
            gridViewPagos = new DevExpress.XtraGrid.Views.Grid.GridView();
            btnAgregarPago = new DevExpress.XtraEditors.SimpleButton();
            btnEliminarPago = new DevExpress.XtraEditors.SimpleButton();
            panelFooter = new DevExpress.XtraEditors.PanelControl();
            pb_Logo_PDV_01 = new System.Windows.Forms.PictureBox();
            lblGeneral = new DevExpress.XtraEditors.LabelControl();
            lblItemCount = new DevExpress.XtraEditors.LabelControl();
            lblUnidades = new DevExpress.XtraEditors.LabelControl();
            lblUnidadesCount = new DevExpress.XtraEditors.LabelControl();
            lblAPagar = new DevExpress.XtraEditors.LabelControl();
            lblAPagarValor = new DevExpress.XtraEditors.LabelControl();
            lblPagado = new DevExpress.XtraEditors.LabelControl();
            lblPagadoValor = new DevExpress.XtraEditors.LabelControl();
            lblCambio = new DevExpress.XtraEditors.LabelControl();
            lblCambioValor = new DevExpress.XtraEditors.LabelControl();
            btnEliminarLinea = new DevExpress.XtraEditors.SimpleButton();
            timerReloj = new System.Windows.Forms.Timer(components);
            barManager1 = new DevExpress.XtraBars.BarManager(components);
            bar2 = new DevExpress.XtraBars.Bar();
            barButtonItem1 = new DevExpress.XtraBars.BarButtonItem();
            bbAtajos = new DevExpress.XtraBars.BarButtonItem();
            bbF2Retiros = new DevExpress.XtraBars.BarButtonItem();
            bbTraspasosPorRecibir = new DevExpress.XtraBars.BarButtonItem();
            bbF3Reimpresiones = new DevExpress.XtraBars.BarButtonItem();
            bbF4Movimientos = new DevExpress.XtraBars.BarButtonItem();
            bbF5Cobranza = new DevExpress.XtraBars.BarButtonItem();
            bbF6AltaClientes = new DevExpress.XtraBars.BarButtonItem();
            bbF7 = new DevExpress.XtraBars.BarButtonItem();
            bbF8CantidadPrevia = new DevExpress.XtraBars.BarButtonItem();
            bbF9LocalizaCotizacion = new DevExpress.XtraBars.BarButtonItem();
            bbF10AbreCajon = new DevExpress.XtraBars.BarButtonItem();
            bbF11SuspenderVenta = new DevExpress.XtraBars.BarButtonItem();
            bbF12AltaArticulo = new DevExpress.XtraBars.BarButtonItem();
            bbInsertCobrar = new DevExpress.XtraBars.BarButtonItem();
            bbAvPagPrimero = new DevExpress.XtraBars.BarButtonItem();
            bbRetPagUltimo = new DevExpress.XtraBars.BarButtonItem();
            bbDelBorrar = new DevExpress.XtraBars.BarButtonItem();
            barButtonItem2 = new DevExpress.XtraBars.BarButtonItem();
            barDockControlTop = new DevExpress.XtraBars.BarDockControl();
            barDockControlBottom = new DevExpress.XtraBars.BarDockControl();
            barDockControlLeft = new DevExpress.XtraBars.BarDockControl();
            barDockControlRight = new DevExpress.XtraBars.BarDockControl();
            barButtonItem3 = new DevExpress.XtraBars.BarButtonItem();
            bbSalir = new DevExpress.XtraBars.BarButtonItem();
            ((System.ComponentModel.ISupportInitialize)panelHeader).BeginInit();
            panelHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtClienteNombre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtFecha.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtHora.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtCaja.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtCajero.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkVentaPrecioLibre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtVendedor.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbPrecio.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbTasa.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtDescuentoGeneral.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtAlmacen.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtDocumento.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)xtraTabControl1).BeginInit();
            xtraTabControl1.SuspendLayout();
            xtraTabPagePuntoDeVenta.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridControlDetalle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridViewDetalle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)panelInput).BeginInit();
            panelInput.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtExistencia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtArticuloCodigo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtNombreArticulo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtCantidad.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtPrecioUnitario.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtDescuento.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtImporteInput.Properties).BeginInit();
            xtraTabPagePagos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)panelPagos).BeginInit();
            panelPagos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtMontoPago.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridControlPagos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridViewPagos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)panelFooter).BeginInit();
            panelFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pb_Logo_PDV_01).BeginInit();
            ((System.ComponentModel.ISupportInitialize)barManager1).BeginInit();
            SuspendLayout();
            // 
            // panelHeader
            // 
            panelHeader.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            panelHeader.Controls.Add(labelControl3);
            panelHeader.Controls.Add(txtClienteNombre);
            panelHeader.Controls.Add(btnBuscarCliente);
            panelHeader.Controls.Add(lblFecha);
            panelHeader.Controls.Add(txtFecha);
            panelHeader.Controls.Add(txtHora);
            panelHeader.Controls.Add(lblCaja);
            panelHeader.Controls.Add(txtCaja);
            panelHeader.Controls.Add(lblCajero);
            panelHeader.Controls.Add(txtCajero);
            panelHeader.Controls.Add(chkVentaPrecioLibre);
            panelHeader.Controls.Add(radioTicket);
            panelHeader.Controls.Add(radioFactura);
            panelHeader.Controls.Add(lblVendedor);
            panelHeader.Controls.Add(txtVendedor);
            panelHeader.Controls.Add(lblPrecio);
            panelHeader.Controls.Add(cmbPrecio);
            panelHeader.Controls.Add(lblTasa);
            panelHeader.Controls.Add(cmbTasa);
            panelHeader.Controls.Add(lblDescuentoGeneral);
            panelHeader.Controls.Add(txtDescuentoGeneral);
            panelHeader.Controls.Add(lblAlmacen);
            panelHeader.Controls.Add(txtAlmacen);
            panelHeader.Controls.Add(lblDocumento);
            panelHeader.Controls.Add(txtDocumento);
            panelHeader.Dock = System.Windows.Forms.DockStyle.Top;
            panelHeader.Location = new System.Drawing.Point(0, 24);
            panelHeader.Name = "panelHeader";
            panelHeader.Size = new System.Drawing.Size(1280, 120);
            panelHeader.TabIndex = 1;
            // 
            // labelControl3
            // 
            labelControl3.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            labelControl3.Appearance.Options.UseFont = true;
            labelControl3.Location = new System.Drawing.Point(12, 89);
            labelControl3.Name = "labelControl3";
            labelControl3.Size = new System.Drawing.Size(44, 16);
            labelControl3.TabIndex = 20;
            labelControl3.Text = "Cliente:";
            // 
            // txtClienteNombre
            // 
            txtClienteNombre.EditValue = "PUBLICO EN GENERAL";
            txtClienteNombre.Location = new System.Drawing.Point(100, 84);
            txtClienteNombre.Name = "txtClienteNombre";
            txtClienteNombre.Size = new System.Drawing.Size(245, 20);
            txtClienteNombre.TabIndex = 18;
            // 
            // btnBuscarCliente
            // 
            btnBuscarCliente.Location = new System.Drawing.Point(346, 84);
            btnBuscarCliente.Name = "btnBuscarCliente";
            btnBuscarCliente.Size = new System.Drawing.Size(30, 28);
            btnBuscarCliente.TabIndex = 19;
            btnBuscarCliente.Text = "...";
            btnBuscarCliente.ToolTip = "Buscar cliente";
            btnBuscarCliente.Click += btnBuscarCliente_Click;
            // 
            // lblFecha
            // 
            lblFecha.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            lblFecha.Appearance.Options.UseFont = true;
            lblFecha.Location = new System.Drawing.Point(12, 12);
            lblFecha.Name = "lblFecha";
            lblFecha.Size = new System.Drawing.Size(39, 16);
            lblFecha.TabIndex = 0;
            lblFecha.Text = "Fecha:";
            // 
            // txtFecha
            // 
            txtFecha.Location = new System.Drawing.Point(75, 10);
            txtFecha.Name = "txtFecha";
            txtFecha.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            txtFecha.Properties.Appearance.Options.UseFont = true;
            txtFecha.Properties.ReadOnly = true;
            txtFecha.Size = new System.Drawing.Size(120, 22);
            txtFecha.TabIndex = 1;
            // 
            // txtHora
            // 
            txtHora.Location = new System.Drawing.Point(200, 10);
            txtHora.Name = "txtHora";
            txtHora.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            txtHora.Properties.Appearance.Options.UseFont = true;
            txtHora.Properties.ReadOnly = true;
            txtHora.Size = new System.Drawing.Size(140, 22);
            txtHora.TabIndex = 2;
            // 
            // lblCaja
            // 
            lblCaja.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            lblCaja.Appearance.Options.UseFont = true;
            lblCaja.Location = new System.Drawing.Point(360, 12);
            lblCaja.Name = "lblCaja";
            lblCaja.Size = new System.Drawing.Size(31, 16);
            lblCaja.TabIndex = 3;
            lblCaja.Text = "Caja:";
            // 
            // txtCaja
            // 
            txtCaja.Location = new System.Drawing.Point(405, 10);
            txtCaja.Name = "txtCaja";
            txtCaja.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            txtCaja.Properties.Appearance.Options.UseFont = true;
            txtCaja.Size = new System.Drawing.Size(142, 22);
            txtCaja.TabIndex = 4;
            txtCaja.Properties.ReadOnly = true;
            txtCaja.TabStop = false;
            // 
            // lblCajero
            // 
            lblCajero.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            lblCajero.Appearance.Options.UseFont = true;
            lblCajero.Location = new System.Drawing.Point(553, 12);
            lblCajero.Name = "lblCajero";
            lblCajero.Size = new System.Drawing.Size(43, 16);
            lblCajero.TabIndex = 5;
            lblCajero.Text = "Cajero:";
            // 
            // txtCajero
            // 
            txtCajero.Location = new System.Drawing.Point(613, 10);
            txtCajero.Name = "txtCajero";
            txtCajero.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            txtCajero.Properties.Appearance.Options.UseFont = true;
            txtCajero.Size = new System.Drawing.Size(187, 22);
            txtCajero.TabIndex = 6;
            txtCajero.Properties.ReadOnly = true;
            txtCajero.TabStop = false;
            // 
            // chkVentaPrecioLibre
            // 
            chkVentaPrecioLibre.Location = new System.Drawing.Point(810, 9);
            chkVentaPrecioLibre.Name = "chkVentaPrecioLibre";
            chkVentaPrecioLibre.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            chkVentaPrecioLibre.Properties.Appearance.Options.UseFont = true;
            chkVentaPrecioLibre.Properties.Caption = "Precio libre";
            chkVentaPrecioLibre.Size = new System.Drawing.Size(130, 20);
            chkVentaPrecioLibre.TabIndex = 7;
            chkVentaPrecioLibre.Visible = false;
            // 
            // radioTicket
            // 
            radioTicket.Checked = true;
            radioTicket.Font = new System.Drawing.Font("Tahoma", 10F);
            radioTicket.Location = new System.Drawing.Point(946, 10);
            radioTicket.Name = "radioTicket";
            radioTicket.Size = new System.Drawing.Size(90, 24);
            radioTicket.TabIndex = 8;
            radioTicket.TabStop = true;
            radioTicket.Text = "Ticket";
            radioTicket.Visible = false;
            // 
            // radioFactura
            // 
            radioFactura.Font = new System.Drawing.Font("Tahoma", 10F);
            radioFactura.Location = new System.Drawing.Point(1046, 10);
            radioFactura.Name = "radioFactura";
            radioFactura.Size = new System.Drawing.Size(100, 24);
            radioFactura.TabIndex = 9;
            radioFactura.Text = "Factura";
            radioFactura.Visible = false;
            // 
            // lblVendedor
            // 
            lblVendedor.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            lblVendedor.Appearance.Options.UseFont = true;
            lblVendedor.Location = new System.Drawing.Point(12, 50);
            lblVendedor.Name = "lblVendedor";
            lblVendedor.Size = new System.Drawing.Size(60, 16);
            lblVendedor.TabIndex = 10;
            lblVendedor.Text = "Vendedor:";
            // 
            // txtVendedor
            // 
            txtVendedor.Location = new System.Drawing.Point(75, 48);
            txtVendedor.Name = "txtVendedor";
            txtVendedor.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            txtVendedor.Properties.Appearance.Options.UseFont = true;
            txtVendedor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            txtVendedor.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            txtVendedor.Size = new System.Drawing.Size(120, 22);
            txtVendedor.TabIndex = 11;
            // 
            // lblPrecio
            // 
            lblPrecio.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            lblPrecio.Appearance.Options.UseFont = true;
            lblPrecio.Location = new System.Drawing.Point(200, 50);
            lblPrecio.Name = "lblPrecio";
            lblPrecio.Size = new System.Drawing.Size(40, 16);
            lblPrecio.TabIndex = 12;
            lblPrecio.Text = "Precio:";
            // 
            // cmbPrecio
            // 
            cmbPrecio.Location = new System.Drawing.Point(252, 48);
            cmbPrecio.Name = "cmbPrecio";
            cmbPrecio.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            cmbPrecio.Properties.Appearance.Options.UseFont = true;
            cmbPrecio.Properties.Items.AddRange(new object[] { "1", "2", "3", "4", "5" });
            cmbPrecio.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbPrecio.Size = new System.Drawing.Size(126, 22);
            cmbPrecio.TabIndex = 13;
            cmbPrecio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            // 
            // lblAlmacen
            // 
            lblAlmacen.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            lblAlmacen.Appearance.Options.UseFont = true;
            lblAlmacen.Location = new System.Drawing.Point(703, 50);
            lblAlmacen.Name = "lblAlmacen";
            lblAlmacen.Size = new System.Drawing.Size(54, 16);
            lblAlmacen.TabIndex = 14;
            lblAlmacen.Text = "Almacén:";
            // 
            // lblTasa
            // 
            lblTasa.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            lblTasa.Appearance.Options.UseFont = true;
            lblTasa.Location = new System.Drawing.Point(380, 50);
            lblTasa.Name = "lblTasa";
            lblTasa.Size = new System.Drawing.Size(62, 16);
            lblTasa.TabIndex = 21;
            lblTasa.Text = "Tasa (%):";
            // 
            // cmbTasa
            // 
            cmbTasa.Location = new System.Drawing.Point(444, 48);
            cmbTasa.Name = "cmbTasa";
            cmbTasa.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            cmbTasa.Properties.Appearance.Options.UseFont = true;
            cmbTasa.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            cmbTasa.Properties.Items.AddRange(new object[] { "0", "16" });
            cmbTasa.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbTasa.Size = new System.Drawing.Size(103, 22);
            cmbTasa.TabIndex = 22;
            // 
            // lblDescuentoGeneral
            // 
            lblDescuentoGeneral.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            lblDescuentoGeneral.Appearance.Options.UseFont = true;
            lblDescuentoGeneral.Location = new System.Drawing.Point(553, 50);
            lblDescuentoGeneral.Name = "lblDescuentoGeneral";
            lblDescuentoGeneral.Size = new System.Drawing.Size(56, 16);
            lblDescuentoGeneral.TabIndex = 23;
            lblDescuentoGeneral.Text = "Dcto. Gral";
            // 
            // txtDescuentoGeneral
            // 
            txtDescuentoGeneral.EditValue = "0";
            txtDescuentoGeneral.Location = new System.Drawing.Point(618, 48);
            txtDescuentoGeneral.Name = "txtDescuentoGeneral";
            txtDescuentoGeneral.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            txtDescuentoGeneral.Properties.Appearance.Options.UseFont = true;
            txtDescuentoGeneral.Size = new System.Drawing.Size(70, 22);
            txtDescuentoGeneral.TabIndex = 24;
            // 
            // txtAlmacen
            // 
            txtAlmacen.Location = new System.Drawing.Point(773, 48);
            txtAlmacen.Name = "txtAlmacen";
            txtAlmacen.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            txtAlmacen.Properties.Appearance.Options.UseFont = true;
            txtAlmacen.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            txtAlmacen.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            txtAlmacen.Size = new System.Drawing.Size(120, 22);
            txtAlmacen.TabIndex = 15;
            // 
            // lblDocumento
            // 
            lblDocumento.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            lblDocumento.Appearance.Options.UseFont = true;
            lblDocumento.Location = new System.Drawing.Point(903, 50);
            lblDocumento.Name = "lblDocumento";
            lblDocumento.Size = new System.Drawing.Size(69, 16);
            lblDocumento.TabIndex = 16;
            lblDocumento.Text = "Documento:";
            // 
            // txtDocumento
            // 
            txtDocumento.Location = new System.Drawing.Point(973, 48);
            txtDocumento.Name = "txtDocumento";
            txtDocumento.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            txtDocumento.Properties.Appearance.Options.UseFont = true;
            txtDocumento.Properties.ReadOnly = true;
            txtDocumento.Size = new System.Drawing.Size(130, 22);
            txtDocumento.TabIndex = 17;
            // 
            // xtraTabControl1
            // 
            xtraTabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            xtraTabControl1.Location = new System.Drawing.Point(0, 144);
            xtraTabControl1.Name = "xtraTabControl1";
            xtraTabControl1.SelectedTabPage = xtraTabPagePuntoDeVenta;
            xtraTabControl1.Size = new System.Drawing.Size(1280, 424);
            xtraTabControl1.TabIndex = 0;
            xtraTabControl1.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] { xtraTabPagePuntoDeVenta, xtraTabPagePagos });
            // 
            // xtraTabPagePuntoDeVenta
            // 
            xtraTabPagePuntoDeVenta.Controls.Add(gridControlDetalle);
            xtraTabPagePuntoDeVenta.Controls.Add(panelInput);
            xtraTabPagePuntoDeVenta.Name = "xtraTabPagePuntoDeVenta";
            xtraTabPagePuntoDeVenta.Size = new System.Drawing.Size(1278, 399);
            xtraTabPagePuntoDeVenta.Text = "Punto de Venta";
            // 
            // gridControlDetalle
            // 
            gridControlDetalle.Dock = System.Windows.Forms.DockStyle.Fill;
            gridControlDetalle.Location = new System.Drawing.Point(0, 0);
            gridControlDetalle.MainView = gridViewDetalle;
            gridControlDetalle.Name = "gridControlDetalle";
            gridControlDetalle.Size = new System.Drawing.Size(1278, 329);
            gridControlDetalle.TabIndex = 2;
            gridControlDetalle.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewDetalle });
            // 
            // gridViewDetalle
            // 
            gridViewDetalle.AppearancePrint.OddRow.BackColor = System.Drawing.Color.Silver;
            gridViewDetalle.AppearancePrint.OddRow.Options.UseBackColor = true;
            gridViewDetalle.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFullFocus;
            gridViewDetalle.GridControl = gridControlDetalle;
            gridViewDetalle.Name = "gridViewDetalle";
            gridViewDetalle.OptionsBehavior.Editable = false;
            gridViewDetalle.OptionsBehavior.ReadOnly = true;
            gridViewDetalle.OptionsPrint.EnableAppearanceOddRow = true;
            gridViewDetalle.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridViewDetalle.OptionsView.ShowGroupPanel = false;
            gridViewDetalle.OptionsView.ShowIndicator = false;
            // 
            // panelInput
            // 
            panelInput.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            panelInput.Controls.Add(lblExist);
            panelInput.Controls.Add(labelControl2);
            panelInput.Controls.Add(txtExistencia);
            panelInput.Controls.Add(labelControl1);
            panelInput.Controls.Add(txtArticuloCodigo);
            panelInput.Controls.Add(txtNombreArticulo);
            panelInput.Controls.Add(txtCantidad);
            panelInput.Controls.Add(txtPrecioUnitario);
            panelInput.Controls.Add(txtDescuento);
            panelInput.Controls.Add(txtImporteInput);
            panelInput.Dock = System.Windows.Forms.DockStyle.Bottom;
            panelInput.Location = new System.Drawing.Point(0, 364);
            panelInput.Name = "panelInput";
            panelInput.Size = new System.Drawing.Size(1278, 35);
            panelInput.TabIndex = 1;
            // 
            // lblExist
            // 
            lblExist.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            lblExist.Appearance.Options.UseFont = true;
            lblExist.Location = new System.Drawing.Point(576, 8);
            lblExist.Name = "lblExist";
            lblExist.Size = new System.Drawing.Size(30, 16);
            lblExist.TabIndex = 0;
            lblExist.Text = "Exist.";
            // 
            // labelControl2
            // 
            labelControl2.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            labelControl2.Appearance.Options.UseFont = true;
            labelControl2.Location = new System.Drawing.Point(199, 8);
            labelControl2.Name = "labelControl2";
            labelControl2.Size = new System.Drawing.Size(70, 16);
            labelControl2.TabIndex = 7;
            labelControl2.Text = "Descripción:";
            // 
            // txtExistencia
            // 
            txtExistencia.Location = new System.Drawing.Point(612, 5);
            txtExistencia.Name = "txtExistencia";
            txtExistencia.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            txtExistencia.Properties.Appearance.Options.UseFont = true;
            txtExistencia.Properties.ReadOnly = true;
            txtExistencia.Size = new System.Drawing.Size(79, 22);
            txtExistencia.TabIndex = 1;
            // 
            // labelControl1
            // 
            labelControl1.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            labelControl1.Appearance.Options.UseFont = true;
            labelControl1.Location = new System.Drawing.Point(5, 8);
            labelControl1.Name = "labelControl1";
            labelControl1.Size = new System.Drawing.Size(28, 16);
            labelControl1.TabIndex = 6;
            labelControl1.Text = "SKU:";
            // 
            // txtArticuloCodigo
            // 
            txtArticuloCodigo.Location = new System.Drawing.Point(41, 5);
            txtArticuloCodigo.Name = "txtArticuloCodigo";
            txtArticuloCodigo.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            txtArticuloCodigo.Properties.Appearance.Options.UseFont = true;
            txtArticuloCodigo.Size = new System.Drawing.Size(154, 22);
            txtArticuloCodigo.TabIndex = 0;
            txtArticuloCodigo.KeyDown += txtArticuloCodigo_KeyDown;
            // 
            // txtNombreArticulo
            // 
            txtNombreArticulo.Location = new System.Drawing.Point(275, 5);
            txtNombreArticulo.Name = "txtNombreArticulo";
            txtNombreArticulo.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            txtNombreArticulo.Properties.Appearance.Options.UseFont = true;
            txtNombreArticulo.Properties.ReadOnly = true;
            txtNombreArticulo.Size = new System.Drawing.Size(295, 22);
            txtNombreArticulo.TabIndex = 1;
            // 
            // txtCantidad
            // 
            txtCantidad.Location = new System.Drawing.Point(763, 5);
            txtCantidad.Name = "txtCantidad";
            txtCantidad.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            txtCantidad.Properties.Appearance.Options.UseFont = true;
            txtCantidad.Size = new System.Drawing.Size(150, 22);
            txtCantidad.TabIndex = 2;
            // 
            // txtPrecioUnitario
            // 
            txtPrecioUnitario.Location = new System.Drawing.Point(918, 5);
            txtPrecioUnitario.Name = "txtPrecioUnitario";
            txtPrecioUnitario.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            txtPrecioUnitario.Properties.Appearance.Options.UseFont = true;
            txtPrecioUnitario.Properties.ReadOnly = true;
            txtPrecioUnitario.Size = new System.Drawing.Size(150, 22);
            txtPrecioUnitario.TabIndex = 3;
            // 
            // txtDescuento
            // 
            txtDescuento.Location = new System.Drawing.Point(1073, 5);
            txtDescuento.Name = "txtDescuento";
            txtDescuento.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            txtDescuento.Properties.Appearance.Options.UseFont = true;
            txtDescuento.Size = new System.Drawing.Size(60, 22);
            txtDescuento.TabIndex = 4;
            // 
            // txtImporteInput
            // 
            txtImporteInput.Location = new System.Drawing.Point(1138, 5);
            txtImporteInput.Name = "txtImporteInput";
            txtImporteInput.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            txtImporteInput.Properties.Appearance.Options.UseFont = true;
            txtImporteInput.Properties.ReadOnly = true;
            txtImporteInput.Size = new System.Drawing.Size(120, 22);
            txtImporteInput.TabIndex = 5;
            // 
            // xtraTabPagePagos
            // 
            xtraTabPagePagos.Controls.Add(panelPagos);
            xtraTabPagePagos.Name = "xtraTabPagePagos";
            xtraTabPagePagos.Size = new System.Drawing.Size(1278, 399);
            xtraTabPagePagos.Text = "Pagos";
            // 
            // panelPagos
            // 
            panelPagos.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            panelPagos.Controls.Add(lblTituloPago);
            panelPagos.Controls.Add(lblTotalAPagar);
            panelPagos.Controls.Add(lblTotalAPagarValor);
            panelPagos.Controls.Add(lblMontoPago);
            panelPagos.Controls.Add(txtMontoPago);
            panelPagos.Controls.Add(btnPagoExacto);
            panelPagos.Controls.Add(btn50);
            panelPagos.Controls.Add(btn100);
            panelPagos.Controls.Add(btn200);
            panelPagos.Controls.Add(btn500);
            panelPagos.Controls.Add(btn1000);
            panelPagos.Controls.Add(btnAplicarPago);
            panelPagos.Controls.Add(lblCambioPago);
            panelPagos.Controls.Add(lblCambioPagoValor);
            panelPagos.Controls.Add(gridControlPagos);
            panelPagos.Controls.Add(btnAgregarPago);
            panelPagos.Controls.Add(btnEliminarPago);
            panelPagos.Dock = System.Windows.Forms.DockStyle.Fill;
            panelPagos.Location = new System.Drawing.Point(0, 0);
            panelPagos.Name = "panelPagos";
            panelPagos.Size = new System.Drawing.Size(1278, 399);
            panelPagos.TabIndex = 0;
            // 
            // lblTituloPago
            // 
            lblTituloPago.Appearance.Font = new System.Drawing.Font("Tahoma", 18F, System.Drawing.FontStyle.Bold);
            lblTituloPago.Appearance.Options.UseFont = true;
            lblTituloPago.Location = new System.Drawing.Point(588, 3);
            lblTituloPago.Name = "lblTituloPago";
            lblTituloPago.Size = new System.Drawing.Size(203, 29);
            lblTituloPago.TabIndex = 0;
            lblTituloPago.Text = "Registro de Pago";
            // 
            // lblTotalAPagar
            // 
            lblTotalAPagar.Appearance.Font = new System.Drawing.Font("Tahoma", 14F);
            lblTotalAPagar.Appearance.Options.UseFont = true;
            lblTotalAPagar.Location = new System.Drawing.Point(30, 9);
            lblTotalAPagar.Name = "lblTotalAPagar";
            lblTotalAPagar.Size = new System.Drawing.Size(119, 23);
            lblTotalAPagar.TabIndex = 1;
            lblTotalAPagar.Text = "Total a pagar:";
            // 
            // lblTotalAPagarValor
            // 
            lblTotalAPagarValor.Appearance.Font = new System.Drawing.Font("Tahoma", 14F, System.Drawing.FontStyle.Bold);
            lblTotalAPagarValor.Appearance.ForeColor = System.Drawing.Color.DodgerBlue;
            lblTotalAPagarValor.Appearance.Options.UseFont = true;
            lblTotalAPagarValor.Appearance.Options.UseForeColor = true;
            lblTotalAPagarValor.Location = new System.Drawing.Point(264, 9);
            lblTotalAPagarValor.Name = "lblTotalAPagarValor";
            lblTotalAPagarValor.Size = new System.Drawing.Size(54, 23);
            lblTotalAPagarValor.TabIndex = 2;
            lblTotalAPagarValor.Text = "$0.00";
            // 
            // lblMontoPago
            // 
            lblMontoPago.Appearance.Font = new System.Drawing.Font("Tahoma", 14F);
            lblMontoPago.Appearance.Options.UseFont = true;
            lblMontoPago.Location = new System.Drawing.Point(30, 120);
            lblMontoPago.Name = "lblMontoPago";
            lblMontoPago.Size = new System.Drawing.Size(131, 23);
            lblMontoPago.TabIndex = 3;
            lblMontoPago.Text = "Monto recibido:";
            // 
            // txtMontoPago
            // 
            txtMontoPago.Location = new System.Drawing.Point(200, 117);
            txtMontoPago.Name = "txtMontoPago";
            txtMontoPago.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 14F);
            txtMontoPago.Properties.Appearance.Options.UseFont = true;
            txtMontoPago.Size = new System.Drawing.Size(200, 30);
            txtMontoPago.TabIndex = 0;
            txtMontoPago.EditValueChanged += txtMontoPago_EditValueChanged;
            // 
            // btnPagoExacto
            // 
            btnPagoExacto.Appearance.Font = new System.Drawing.Font("Tahoma", 11F);
            btnPagoExacto.Appearance.Options.UseFont = true;
            btnPagoExacto.Location = new System.Drawing.Point(406, 117);
            btnPagoExacto.Name = "btnPagoExacto";
            btnPagoExacto.Size = new System.Drawing.Size(110, 40);
            btnPagoExacto.TabIndex = 4;
            btnPagoExacto.Text = "Pago Exacto";
            btnPagoExacto.Click += btnPagoExacto_Click;
            // 
            // btn50
            // 
            btn50.Appearance.Font = new System.Drawing.Font("Tahoma", 11F);
            btn50.Appearance.Options.UseFont = true;
            btn50.Location = new System.Drawing.Point(526, 117);
            btn50.Name = "btn50";
            btn50.Size = new System.Drawing.Size(80, 40);
            btn50.TabIndex = 5;
            btn50.Text = "$50";
            btn50.Click += btnDenominacion_Click;
            // 
            // btn100
            // 
            btn100.Appearance.Font = new System.Drawing.Font("Tahoma", 11F);
            btn100.Appearance.Options.UseFont = true;
            btn100.Location = new System.Drawing.Point(616, 117);
            btn100.Name = "btn100";
            btn100.Size = new System.Drawing.Size(80, 40);
            btn100.TabIndex = 6;
            btn100.Text = "$100";
            btn100.Click += btnDenominacion_Click;
            // 
            // btn200
            // 
            btn200.Appearance.Font = new System.Drawing.Font("Tahoma", 11F);
            btn200.Appearance.Options.UseFont = true;
            btn200.Location = new System.Drawing.Point(706, 117);
            btn200.Name = "btn200";
            btn200.Size = new System.Drawing.Size(80, 40);
            btn200.TabIndex = 7;
            btn200.Text = "$200";
            btn200.Click += btnDenominacion_Click;
            // 
            // btn500
            // 
            btn500.Appearance.Font = new System.Drawing.Font("Tahoma", 11F);
            btn500.Appearance.Options.UseFont = true;
            btn500.Location = new System.Drawing.Point(796, 117);
            btn500.Name = "btn500";
            btn500.Size = new System.Drawing.Size(80, 40);
            btn500.TabIndex = 8;
            btn500.Text = "$500";
            btn500.Click += btnDenominacion_Click;
            // 
            // btn1000
            // 
            btn1000.Appearance.Font = new System.Drawing.Font("Tahoma", 11F);
            btn1000.Appearance.Options.UseFont = true;
            btn1000.Location = new System.Drawing.Point(886, 117);
            btn1000.Name = "btn1000";
            btn1000.Size = new System.Drawing.Size(80, 40);
            btn1000.TabIndex = 9;
            btn1000.Text = "$1000";
            btn1000.Click += btnDenominacion_Click;
            // 
            // btnAplicarPago
            // 
            btnAplicarPago.Appearance.Font = new System.Drawing.Font("Tahoma", 14F, System.Drawing.FontStyle.Bold);
            btnAplicarPago.Appearance.Options.UseFont = true;
            btnAplicarPago.Location = new System.Drawing.Point(616, 235);
            btnAplicarPago.Name = "btnAplicarPago";
            btnAplicarPago.Size = new System.Drawing.Size(200, 50);
            btnAplicarPago.TabIndex = 10;
            btnAplicarPago.Text = "Aplicar Pago";
            btnAplicarPago.Click += btnAplicarPago_Click;
            // 
            // lblCambioPago
            // 
            lblCambioPago.Appearance.Font = new System.Drawing.Font("Tahoma", 14F);
            lblCambioPago.Appearance.Options.UseFont = true;
            lblCambioPago.Location = new System.Drawing.Point(345, 9);
            lblCambioPago.Name = "lblCambioPago";
            lblCambioPago.Size = new System.Drawing.Size(69, 23);
            lblCambioPago.TabIndex = 11;
            lblCambioPago.Text = "Cambio:";
            // 
            // lblCambioPagoValor
            // 
            lblCambioPagoValor.Appearance.Font = new System.Drawing.Font("Tahoma", 14F, System.Drawing.FontStyle.Bold);
            lblCambioPagoValor.Appearance.ForeColor = System.Drawing.Color.Green;
            lblCambioPagoValor.Appearance.Options.UseFont = true;
            lblCambioPagoValor.Appearance.Options.UseForeColor = true;
            lblCambioPagoValor.Location = new System.Drawing.Point(515, 9);
            lblCambioPagoValor.Name = "lblCambioPagoValor";
            lblCambioPagoValor.Size = new System.Drawing.Size(54, 23);
            lblCambioPagoValor.TabIndex = 12;
            lblCambioPagoValor.Text = "$0.00";
            // 
            // gridControlPagos
            // 
            gridControlPagos.Location = new System.Drawing.Point(30, 163);
            gridControlPagos.MainView = gridViewPagos;
            gridControlPagos.Name = "gridControlPagos";
            gridControlPagos.Size = new System.Drawing.Size(580, 160);
            gridControlPagos.TabIndex = 20;
            gridControlPagos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewPagos });
            // 
            // gridViewPagos
            // 
            gridViewPagos.GridControl = gridControlPagos;
            gridViewPagos.Name = "gridViewPagos";
            gridViewPagos.OptionsView.ShowGroupPanel = false;
            gridViewPagos.OptionsView.ShowIndicator = false;
            // 
            // btnAgregarPago
            // 
            btnAgregarPago.Location = new System.Drawing.Point(616, 163);
            btnAgregarPago.Name = "btnAgregarPago";
            btnAgregarPago.Size = new System.Drawing.Size(130, 30);
            btnAgregarPago.TabIndex = 21;
            btnAgregarPago.Text = "+ Agregar pago";
            btnAgregarPago.Click += btnAgregarPago_Click;
            // 
            // btnEliminarPago
            // 
            btnEliminarPago.Location = new System.Drawing.Point(616, 199);
            btnEliminarPago.Name = "btnEliminarPago";
            btnEliminarPago.Size = new System.Drawing.Size(130, 30);
            btnEliminarPago.TabIndex = 22;
            btnEliminarPago.Text = "- Eliminar pago";
            btnEliminarPago.Click += btnEliminarPago_Click;
            // 
            // panelFooter
            // 
            panelFooter.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            panelFooter.Controls.Add(pb_Logo_PDV_01);
            panelFooter.Controls.Add(lblGeneral);
            panelFooter.Controls.Add(lblItemCount);
            panelFooter.Controls.Add(lblUnidades);
            panelFooter.Controls.Add(lblUnidadesCount);
            panelFooter.Controls.Add(lblAPagar);
            panelFooter.Controls.Add(lblAPagarValor);
            panelFooter.Controls.Add(lblPagado);
            panelFooter.Controls.Add(lblPagadoValor);
            panelFooter.Controls.Add(lblCambio);
            panelFooter.Controls.Add(lblCambioValor);
            panelFooter.Controls.Add(btnEliminarLinea);
            panelFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            panelFooter.Location = new System.Drawing.Point(0, 568);
            panelFooter.Name = "panelFooter";
            panelFooter.Size = new System.Drawing.Size(1280, 180);
            panelFooter.TabIndex = 2;
            // 
            // pb_Logo_PDV_01
            // 
            pb_Logo_PDV_01.Location = new System.Drawing.Point(12, 10);
            pb_Logo_PDV_01.Name = "pb_Logo_PDV_01";
            pb_Logo_PDV_01.Size = new System.Drawing.Size(420, 137);
            pb_Logo_PDV_01.TabIndex = 9;
            pb_Logo_PDV_01.TabStop = false;
            pb_Logo_PDV_01.Click += pictureBox1_Click;
            // 
            // lblGeneral
            // 
            lblGeneral.Appearance.Font = new System.Drawing.Font("Tahoma", 12F);
            lblGeneral.Appearance.Options.UseFont = true;
            lblGeneral.Location = new System.Drawing.Point(563, 20);
            lblGeneral.Name = "lblGeneral";
            lblGeneral.Size = new System.Drawing.Size(60, 16);
            lblGeneral.TabIndex = 0;
            lblGeneral.Text = "Artículos";
            // 
            // lblItemCount
            // 
            lblItemCount.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            lblItemCount.Appearance.Options.UseFont = true;
            lblItemCount.Location = new System.Drawing.Point(665, 20);
            lblItemCount.Name = "lblItemCount";
            lblItemCount.Size = new System.Drawing.Size(8, 16);
            lblItemCount.TabIndex = 1;
            lblItemCount.Text = "0";
            // 
            // lblUnidades
            // 
            lblUnidades.Appearance.Font = new System.Drawing.Font("Tahoma", 12F);
            lblUnidades.Appearance.Options.UseFont = true;
            lblUnidades.Location = new System.Drawing.Point(563, 46);
            lblUnidades.Name = "lblUnidades";
            lblUnidades.Size = new System.Drawing.Size(60, 16);
            lblUnidades.TabIndex = 25;
            lblUnidades.Text = "Unidades";
            // 
            // lblUnidadesCount
            // 
            lblUnidadesCount.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            lblUnidadesCount.Appearance.Options.UseFont = true;
            lblUnidadesCount.Location = new System.Drawing.Point(665, 46);
            lblUnidadesCount.Name = "lblUnidadesCount";
            lblUnidadesCount.Size = new System.Drawing.Size(8, 16);
            lblUnidadesCount.TabIndex = 27;
            lblUnidadesCount.Text = "0";
            // 
            // lblAPagar
            // 
            lblAPagar.Appearance.Font = new System.Drawing.Font("Tahoma", 22F, System.Drawing.FontStyle.Bold);
            lblAPagar.Appearance.ForeColor = System.Drawing.Color.DodgerBlue;
            lblAPagar.Appearance.Options.UseFont = true;
            lblAPagar.Appearance.Options.UseForeColor = true;
            lblAPagar.Appearance.Options.UseTextOptions = true;
            lblAPagar.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblAPagar.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblAPagar.Location = new System.Drawing.Point(690, 10);
            lblAPagar.Name = "lblAPagar";
            lblAPagar.Size = new System.Drawing.Size(200, 40);
            lblAPagar.TabIndex = 2;
            lblAPagar.Text = "A pagar:";
            // 
            // lblAPagarValor
            // 
            lblAPagarValor.Appearance.Font = new System.Drawing.Font("Tahoma", 22F, System.Drawing.FontStyle.Bold);
            lblAPagarValor.Appearance.ForeColor = System.Drawing.Color.LightSteelBlue;
            lblAPagarValor.Appearance.Options.UseFont = true;
            lblAPagarValor.Appearance.Options.UseForeColor = true;
            lblAPagarValor.Appearance.Options.UseTextOptions = true;
            lblAPagarValor.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblAPagarValor.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblAPagarValor.Location = new System.Drawing.Point(900, 10);
            lblAPagarValor.Name = "lblAPagarValor";
            lblAPagarValor.Size = new System.Drawing.Size(250, 40);
            lblAPagarValor.TabIndex = 3;
            lblAPagarValor.Text = "0.00";
            // 
            // lblPagado
            // 
            lblPagado.Appearance.Font = new System.Drawing.Font("Tahoma", 22F, System.Drawing.FontStyle.Bold);
            lblPagado.Appearance.ForeColor = System.Drawing.Color.DodgerBlue;
            lblPagado.Appearance.Options.UseFont = true;
            lblPagado.Appearance.Options.UseForeColor = true;
            lblPagado.Appearance.Options.UseTextOptions = true;
            lblPagado.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblPagado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblPagado.Location = new System.Drawing.Point(690, 55);
            lblPagado.Name = "lblPagado";
            lblPagado.Size = new System.Drawing.Size(200, 40);
            lblPagado.TabIndex = 4;
            lblPagado.Text = "Pagado:";
            // 
            // lblPagadoValor
            // 
            lblPagadoValor.Appearance.Font = new System.Drawing.Font("Tahoma", 22F, System.Drawing.FontStyle.Bold);
            lblPagadoValor.Appearance.ForeColor = System.Drawing.Color.LightSteelBlue;
            lblPagadoValor.Appearance.Options.UseFont = true;
            lblPagadoValor.Appearance.Options.UseForeColor = true;
            lblPagadoValor.Appearance.Options.UseTextOptions = true;
            lblPagadoValor.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblPagadoValor.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblPagadoValor.Location = new System.Drawing.Point(900, 55);
            lblPagadoValor.Name = "lblPagadoValor";
            lblPagadoValor.Size = new System.Drawing.Size(250, 40);
            lblPagadoValor.TabIndex = 5;
            lblPagadoValor.Text = "0.00";
            // 
            // lblCambio
            // 
            lblCambio.Appearance.Font = new System.Drawing.Font("Tahoma", 22F, System.Drawing.FontStyle.Bold);
            lblCambio.Appearance.ForeColor = System.Drawing.Color.DodgerBlue;
            lblCambio.Appearance.Options.UseFont = true;
            lblCambio.Appearance.Options.UseForeColor = true;
            lblCambio.Appearance.Options.UseTextOptions = true;
            lblCambio.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblCambio.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblCambio.Location = new System.Drawing.Point(690, 100);
            lblCambio.Name = "lblCambio";
            lblCambio.Size = new System.Drawing.Size(200, 40);
            lblCambio.TabIndex = 6;
            lblCambio.Text = "Cambio:";
            // 
            // lblCambioValor
            // 
            lblCambioValor.Appearance.Font = new System.Drawing.Font("Tahoma", 22F, System.Drawing.FontStyle.Bold);
            lblCambioValor.Appearance.ForeColor = System.Drawing.Color.LightSteelBlue;
            lblCambioValor.Appearance.Options.UseFont = true;
            lblCambioValor.Appearance.Options.UseForeColor = true;
            lblCambioValor.Appearance.Options.UseTextOptions = true;
            lblCambioValor.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblCambioValor.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblCambioValor.Location = new System.Drawing.Point(900, 100);
            lblCambioValor.Name = "lblCambioValor";
            lblCambioValor.Size = new System.Drawing.Size(250, 40);
            lblCambioValor.TabIndex = 7;
            lblCambioValor.Text = "0.00";
            // 
            // btnEliminarLinea
            // 
            btnEliminarLinea.Location = new System.Drawing.Point(1180, 10);
            btnEliminarLinea.Name = "btnEliminarLinea";
            btnEliminarLinea.Size = new System.Drawing.Size(40, 40);
            btnEliminarLinea.TabIndex = 8;
            btnEliminarLinea.Text = "🗑";
            btnEliminarLinea.ToolTip = "Eliminar línea";
            btnEliminarLinea.Click += btnEliminarLinea_Click;
            // 
            // timerReloj
            // 
            timerReloj.Interval = 1000;
            timerReloj.Tick += timerReloj_Tick;
            // 
            // barManager1
            // 
            barManager1.Bars.AddRange(new DevExpress.XtraBars.Bar[] { bar2 });
            barManager1.DockControls.Add(barDockControlTop);
            barManager1.DockControls.Add(barDockControlBottom);
            barManager1.DockControls.Add(barDockControlLeft);
            barManager1.DockControls.Add(barDockControlRight);
            barManager1.Form = this;
            barManager1.Items.AddRange(new DevExpress.XtraBars.BarItem[] { barButtonItem1, bbAtajos, bbF2Retiros, bbTraspasosPorRecibir, bbF3Reimpresiones, bbF4Movimientos, bbF5Cobranza, bbF6AltaClientes, bbF7, bbF8CantidadPrevia, bbF9LocalizaCotizacion, bbF10AbreCajon, bbF11SuspenderVenta, bbF12AltaArticulo, bbInsertCobrar, bbAvPagPrimero, bbRetPagUltimo, bbDelBorrar, barButtonItem3, bbSalir });
            barManager1.MainMenu = bar2;
            barManager1.MaxItemId = 21;
            // 
            // bar2
            // 
            bar2.BarName = "Main menu";
            bar2.DockCol = 0;
            bar2.DockRow = 0;
            bar2.DockStyle = DevExpress.XtraBars.BarDockStyle.Top;
            bar2.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[] { new DevExpress.XtraBars.LinkPersistInfo(bbSalir), new DevExpress.XtraBars.LinkPersistInfo(barButtonItem1), new DevExpress.XtraBars.LinkPersistInfo(bbAtajos), new DevExpress.XtraBars.LinkPersistInfo(bbF2Retiros), new DevExpress.XtraBars.LinkPersistInfo(bbTraspasosPorRecibir), new DevExpress.XtraBars.LinkPersistInfo(bbF3Reimpresiones), new DevExpress.XtraBars.LinkPersistInfo(bbF4Movimientos), new DevExpress.XtraBars.LinkPersistInfo(bbF5Cobranza), new DevExpress.XtraBars.LinkPersistInfo(bbF6AltaClientes), new DevExpress.XtraBars.LinkPersistInfo(bbF7), new DevExpress.XtraBars.LinkPersistInfo(bbF8CantidadPrevia), new DevExpress.XtraBars.LinkPersistInfo(bbF9LocalizaCotizacion), new DevExpress.XtraBars.LinkPersistInfo(bbF10AbreCajon), new DevExpress.XtraBars.LinkPersistInfo(bbF11SuspenderVenta), new DevExpress.XtraBars.LinkPersistInfo(bbF12AltaArticulo), new DevExpress.XtraBars.LinkPersistInfo(bbInsertCobrar, true), new DevExpress.XtraBars.LinkPersistInfo(bbAvPagPrimero), new DevExpress.XtraBars.LinkPersistInfo(bbRetPagUltimo), new DevExpress.XtraBars.LinkPersistInfo(bbDelBorrar) });
            bar2.OptionsBar.AllowQuickCustomization = false;
            bar2.OptionsBar.DisableClose = true;
            bar2.OptionsBar.DisableCustomization = true;
            bar2.OptionsBar.DrawBorder = false;
            bar2.OptionsBar.MultiLine = true;
            bar2.OptionsBar.UseWholeRow = true;
            bar2.Text = "Main menu";
            // 
            // barButtonItem1
            // 
            barButtonItem1.Caption = "Ayuda";
            barButtonItem1.Hint = "Ayuda";
            barButtonItem1.Id = 0;
            barButtonItem1.ImageOptions.SvgImage = Properties.Resources.actions_question1;
            barButtonItem1.ItemShortcut = new DevExpress.XtraBars.BarShortcut((System.Windows.Forms.Keys)(System.Windows.Forms.Keys.F1));
            barButtonItem1.Name = "barButtonItem1";
            barButtonItem1.ShortcutKeyDisplayString = "F1";
            barButtonItem1.ShowItemShortcut = DevExpress.Utils.DefaultBoolean.True;
            barButtonItem1.ItemClick += barButtonItem1_ItemClick;
            // 
            // bbAtajos
            // 
            bbAtajos.Caption = "Atajos";
            bbAtajos.Hint = "Todas las teclas del punto de venta";
            bbAtajos.Id = 19;
            bbAtajos.ItemShortcut = new DevExpress.XtraBars.BarShortcut((System.Windows.Forms.Keys)(System.Windows.Forms.Keys.F1 | System.Windows.Forms.Keys.Control));
            bbAtajos.Name = "bbAtajos";
            bbAtajos.ShortcutKeyDisplayString = "Ctrl+F1";
            bbAtajos.ShowItemShortcut = DevExpress.Utils.DefaultBoolean.True;
            bbAtajos.ItemClick += bbAtajos_ItemClick;
            // 
            // bbSalir
            // 
            bbSalir.Caption = "Salir";
            bbSalir.Hint = "Salir (Esc)";
            bbSalir.Id = 18;
            bbSalir.ImageOptions.SvgImage = Properties.Resources.close;
            bbSalir.Name = "bbSalir";
            bbSalir.ShortcutKeyDisplayString = "Esc";
            bbSalir.ItemClick += bbSalir_ItemClick;
            // 
            // bbF2Retiros
            // 
            bbF2Retiros.Caption = "Retiros/Increm.";
            bbF2Retiros.Hint = "Retiros / Incrementos";
            bbF2Retiros.Id = 2;
            bbF2Retiros.ImageOptions.AllowGlyphSkinning = DevExpress.Utils.DefaultBoolean.True;
            bbF2Retiros.ImageOptions.Image = (System.Drawing.Image)resources.GetObject("bbF2Retiros.ImageOptions.Image");
            bbF2Retiros.ImageOptions.LargeImage = (System.Drawing.Image)resources.GetObject("bbF2Retiros.ImageOptions.LargeImage");
            bbF2Retiros.ItemShortcut = new DevExpress.XtraBars.BarShortcut((System.Windows.Forms.Keys)(System.Windows.Forms.Keys.F2));
            bbF2Retiros.Name = "bbF2Retiros";
            bbF2Retiros.ShortcutKeyDisplayString = "F2";
            bbF2Retiros.ShowItemShortcut = DevExpress.Utils.DefaultBoolean.True;
            bbF2Retiros.ItemClick += bbF2Retiros_ItemClick;
            // 
            // bbTraspasosPorRecibir
            // 
            bbTraspasosPorRecibir.Caption = "Traspasos por recibir";
            bbTraspasosPorRecibir.Hint = "Traspasos de otras cajas que esperan que esta caja los acepte o los rechace";
            bbTraspasosPorRecibir.Id = 20;
            bbTraspasosPorRecibir.Name = "bbTraspasosPorRecibir";
            bbTraspasosPorRecibir.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.Caption;
            bbTraspasosPorRecibir.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            bbTraspasosPorRecibir.ItemClick += bbTraspasosPorRecibir_ItemClick;
            // 
            // bbF3Reimpresiones
            // 
            bbF3Reimpresiones.Caption = "Reimprimir";
            bbF3Reimpresiones.Hint = "Reimpresiones";
            bbF3Reimpresiones.Id = 3;
            bbF3Reimpresiones.ImageOptions.Image = (System.Drawing.Image)resources.GetObject("bbF3Reimpresiones.ImageOptions.Image");
            bbF3Reimpresiones.ImageOptions.LargeImage = (System.Drawing.Image)resources.GetObject("bbF3Reimpresiones.ImageOptions.LargeImage");
            bbF3Reimpresiones.ItemShortcut = new DevExpress.XtraBars.BarShortcut((System.Windows.Forms.Keys)(System.Windows.Forms.Keys.F3));
            bbF3Reimpresiones.Name = "bbF3Reimpresiones";
            bbF3Reimpresiones.ShortcutKeyDisplayString = "F3";
            bbF3Reimpresiones.ShowItemShortcut = DevExpress.Utils.DefaultBoolean.True;
            bbF3Reimpresiones.ItemClick += bbF3Reimpresiones_ItemClick;
            // 
            // bbF4Movimientos
            // 
            bbF4Movimientos.Caption = "Movimientos";
            bbF4Movimientos.Hint = "Movimientos de almacén";
            bbF4Movimientos.Id = 4;
            bbF4Movimientos.ImageOptions.Image = (System.Drawing.Image)resources.GetObject("bbF4Movimientos.ImageOptions.Image");
            bbF4Movimientos.ImageOptions.LargeImage = (System.Drawing.Image)resources.GetObject("bbF4Movimientos.ImageOptions.LargeImage");
            bbF4Movimientos.ItemShortcut = new DevExpress.XtraBars.BarShortcut((System.Windows.Forms.Keys)(System.Windows.Forms.Keys.F4));
            bbF4Movimientos.Name = "bbF4Movimientos";
            bbF4Movimientos.ShortcutKeyDisplayString = "F4";
            bbF4Movimientos.ShowItemShortcut = DevExpress.Utils.DefaultBoolean.True;
            bbF4Movimientos.ItemClick += bbF4Movimientos_ItemClick;
            // 
            // bbF5Cobranza
            // 
            bbF5Cobranza.Caption = "Cobranza";
            bbF5Cobranza.Hint = "Cobranza";
            bbF5Cobranza.Id = 5;
            bbF5Cobranza.ImageOptions.Image = (System.Drawing.Image)resources.GetObject("bbF5Cobranza.ImageOptions.Image");
            bbF5Cobranza.ImageOptions.LargeImage = (System.Drawing.Image)resources.GetObject("bbF5Cobranza.ImageOptions.LargeImage");
            bbF5Cobranza.ItemShortcut = new DevExpress.XtraBars.BarShortcut((System.Windows.Forms.Keys)(System.Windows.Forms.Keys.F5));
            bbF5Cobranza.Name = "bbF5Cobranza";
            bbF5Cobranza.ShortcutKeyDisplayString = "F5";
            bbF5Cobranza.ShowItemShortcut = DevExpress.Utils.DefaultBoolean.True;
            bbF5Cobranza.ItemClick += bbF5Cobranza_ItemClick;
            // 
            // bbF6AltaClientes
            // 
            bbF6AltaClientes.Caption = "Alta Clientes";
            bbF6AltaClientes.Hint = "Alta de clientes";
            bbF6AltaClientes.Id = 6;
            bbF6AltaClientes.ImageOptions.Image = (System.Drawing.Image)resources.GetObject("bbF6AltaClientes.ImageOptions.Image");
            bbF6AltaClientes.ImageOptions.LargeImage = (System.Drawing.Image)resources.GetObject("bbF6AltaClientes.ImageOptions.LargeImage");
            bbF6AltaClientes.ItemShortcut = new DevExpress.XtraBars.BarShortcut((System.Windows.Forms.Keys)(System.Windows.Forms.Keys.F6));
            bbF6AltaClientes.Name = "bbF6AltaClientes";
            bbF6AltaClientes.ShortcutKeyDisplayString = "F6";
            bbF6AltaClientes.ShowItemShortcut = DevExpress.Utils.DefaultBoolean.True;
            bbF6AltaClientes.ItemClick += bbF6AltaClientes_ItemClick;
            // 
            // bbF7
            // 
            bbF7.Caption = "Capturar SKU";
            bbF7.Hint = "SKU";
            bbF7.Id = 7;
            bbF7.ImageOptions.Image = Properties.Resources.fill_16x161;
            bbF7.ImageOptions.LargeImage = Properties.Resources.fill_32x321;
            bbF7.ItemShortcut = new DevExpress.XtraBars.BarShortcut((System.Windows.Forms.Keys)(System.Windows.Forms.Keys.F7));
            bbF7.Name = "bbF7";
            bbF7.ShortcutKeyDisplayString = "F7";
            bbF7.ShowItemShortcut = DevExpress.Utils.DefaultBoolean.True;
            bbF7.ItemClick += bbF7_ItemClick;
            // 
            // bbF8CantidadPrevia
            // 
            bbF8CantidadPrevia.Caption = "Cantidad";
            bbF8CantidadPrevia.Hint = "Cantidad previa";
            bbF8CantidadPrevia.Id = 8;
            bbF8CantidadPrevia.ImageOptions.Image = (System.Drawing.Image)resources.GetObject("bbF8CantidadPrevia.ImageOptions.Image");
            bbF8CantidadPrevia.ImageOptions.LargeImage = (System.Drawing.Image)resources.GetObject("bbF8CantidadPrevia.ImageOptions.LargeImage");
            bbF8CantidadPrevia.ItemShortcut = new DevExpress.XtraBars.BarShortcut((System.Windows.Forms.Keys)(System.Windows.Forms.Keys.F8));
            bbF8CantidadPrevia.Name = "bbF8CantidadPrevia";
            bbF8CantidadPrevia.ShortcutKeyDisplayString = "F8";
            bbF8CantidadPrevia.ShowItemShortcut = DevExpress.Utils.DefaultBoolean.True;
            bbF8CantidadPrevia.ItemClick += bbF8CantidadPrevia_ItemClick;
            // 
            // bbF9LocalizaCotizacion
            // 
            bbF9LocalizaCotizacion.Caption = "Cotización";
            bbF9LocalizaCotizacion.Hint = "Localiza cotización";
            bbF9LocalizaCotizacion.Id = 9;
            bbF9LocalizaCotizacion.ImageOptions.Image = (System.Drawing.Image)resources.GetObject("bbF9LocalizaCotizacion.ImageOptions.Image");
            bbF9LocalizaCotizacion.ImageOptions.LargeImage = (System.Drawing.Image)resources.GetObject("bbF9LocalizaCotizacion.ImageOptions.LargeImage");
            bbF9LocalizaCotizacion.ItemShortcut = new DevExpress.XtraBars.BarShortcut((System.Windows.Forms.Keys)(System.Windows.Forms.Keys.F9));
            bbF9LocalizaCotizacion.Name = "bbF9LocalizaCotizacion";
            bbF9LocalizaCotizacion.ShortcutKeyDisplayString = "F9";
            bbF9LocalizaCotizacion.ShowItemShortcut = DevExpress.Utils.DefaultBoolean.True;
            bbF9LocalizaCotizacion.ItemClick += bbF9LocalizaCotizacion_ItemClick;
            // 
            // bbF10AbreCajon
            // 
            bbF10AbreCajon.Caption = "Abre Cajón";
            bbF10AbreCajon.Hint = "Abre cajón";
            bbF10AbreCajon.Id = 10;
            bbF10AbreCajon.ImageOptions.Image = (System.Drawing.Image)resources.GetObject("bbF10AbreCajon.ImageOptions.Image");
            bbF10AbreCajon.ImageOptions.LargeImage = (System.Drawing.Image)resources.GetObject("bbF10AbreCajon.ImageOptions.LargeImage");
            bbF10AbreCajon.ItemShortcut = new DevExpress.XtraBars.BarShortcut((System.Windows.Forms.Keys)(System.Windows.Forms.Keys.F10));
            bbF10AbreCajon.Name = "bbF10AbreCajon";
            bbF10AbreCajon.ShortcutKeyDisplayString = "F10";
            bbF10AbreCajon.ShowItemShortcut = DevExpress.Utils.DefaultBoolean.True;
            bbF10AbreCajon.ItemClick += bbF10AbreCajon_ItemClick;
            // 
            // bbF11SuspenderVenta
            // 
            bbF11SuspenderVenta.Caption = "Suspender";
            bbF11SuspenderVenta.Hint = "Suspender venta";
            bbF11SuspenderVenta.Id = 11;
            bbF11SuspenderVenta.ImageOptions.Image = (System.Drawing.Image)resources.GetObject("bbF11SuspenderVenta.ImageOptions.Image");
            bbF11SuspenderVenta.ImageOptions.LargeImage = (System.Drawing.Image)resources.GetObject("bbF11SuspenderVenta.ImageOptions.LargeImage");
            bbF11SuspenderVenta.ItemShortcut = new DevExpress.XtraBars.BarShortcut((System.Windows.Forms.Keys)(System.Windows.Forms.Keys.F11));
            bbF11SuspenderVenta.Name = "bbF11SuspenderVenta";
            bbF11SuspenderVenta.ShortcutKeyDisplayString = "F11";
            bbF11SuspenderVenta.ShowItemShortcut = DevExpress.Utils.DefaultBoolean.True;
            bbF11SuspenderVenta.ItemClick += bbF11SuspenderVenta_ItemClick;
            // 
            // bbF12AltaArticulo
            // 
            bbF12AltaArticulo.Caption = "Alta Artículo";
            bbF12AltaArticulo.Hint = "Alta de artículo";
            bbF12AltaArticulo.Id = 12;
            bbF12AltaArticulo.ImageOptions.Image = (System.Drawing.Image)resources.GetObject("bbF12AltaArticulo.ImageOptions.Image");
            bbF12AltaArticulo.ImageOptions.LargeImage = (System.Drawing.Image)resources.GetObject("bbF12AltaArticulo.ImageOptions.LargeImage");
            bbF12AltaArticulo.ItemShortcut = new DevExpress.XtraBars.BarShortcut((System.Windows.Forms.Keys)(System.Windows.Forms.Keys.F12));
            bbF12AltaArticulo.Name = "bbF12AltaArticulo";
            bbF12AltaArticulo.ShortcutKeyDisplayString = "F12";
            bbF12AltaArticulo.ShowItemShortcut = DevExpress.Utils.DefaultBoolean.True;
            bbF12AltaArticulo.ItemClick += bbF12AltaArticulo_ItemClick;
            // 
            // bbInsertCobrar
            // 
            bbInsertCobrar.Caption = "Cobrar";
            bbInsertCobrar.Hint = "Cobrar";
            bbInsertCobrar.Id = 13;
            bbInsertCobrar.ImageOptions.Image = (System.Drawing.Image)resources.GetObject("bbInsertCobrar.ImageOptions.Image");
            bbInsertCobrar.ImageOptions.LargeImage = (System.Drawing.Image)resources.GetObject("bbInsertCobrar.ImageOptions.LargeImage");
            bbInsertCobrar.ItemShortcut = new DevExpress.XtraBars.BarShortcut((System.Windows.Forms.Keys)(System.Windows.Forms.Keys.Insert));
            bbInsertCobrar.Name = "bbInsertCobrar";
            bbInsertCobrar.ShortcutKeyDisplayString = "Insert";
            bbInsertCobrar.ShowItemShortcut = DevExpress.Utils.DefaultBoolean.True;
            bbInsertCobrar.ItemClick += bbInsertCobrar_ItemClick;
            // 
            // bbAvPagPrimero
            // 
            bbAvPagPrimero.Caption = "Primer Art.";
            bbAvPagPrimero.Hint = "Selecciona primer artículo";
            bbAvPagPrimero.Id = 14;
            bbAvPagPrimero.ImageOptions.Image = (System.Drawing.Image)resources.GetObject("bbAvPagPrimero.ImageOptions.Image");
            bbAvPagPrimero.ImageOptions.LargeImage = (System.Drawing.Image)resources.GetObject("bbAvPagPrimero.ImageOptions.LargeImage");
            bbAvPagPrimero.ItemShortcut = new DevExpress.XtraBars.BarShortcut((System.Windows.Forms.Keys)(System.Windows.Forms.Keys.PageDown));
            bbAvPagPrimero.Name = "bbAvPagPrimero";
            bbAvPagPrimero.ShortcutKeyDisplayString = "Av.Pág";
            bbAvPagPrimero.ShowItemShortcut = DevExpress.Utils.DefaultBoolean.True;
            bbAvPagPrimero.ItemClick += bbAvPagPrimero_ItemClick;
            // 
            // bbRetPagUltimo
            // 
            bbRetPagUltimo.Caption = "Último Art.";
            bbRetPagUltimo.Hint = "Selecciona último artículo";
            bbRetPagUltimo.Id = 15;
            bbRetPagUltimo.ImageOptions.Image = (System.Drawing.Image)resources.GetObject("bbRetPagUltimo.ImageOptions.Image");
            bbRetPagUltimo.ImageOptions.LargeImage = (System.Drawing.Image)resources.GetObject("bbRetPagUltimo.ImageOptions.LargeImage");
            bbRetPagUltimo.ItemShortcut = new DevExpress.XtraBars.BarShortcut((System.Windows.Forms.Keys)(System.Windows.Forms.Keys.PageUp));
            bbRetPagUltimo.Name = "bbRetPagUltimo";
            bbRetPagUltimo.ShortcutKeyDisplayString = "Re.Pág";
            bbRetPagUltimo.ShowItemShortcut = DevExpress.Utils.DefaultBoolean.True;
            bbRetPagUltimo.ItemClick += bbRetPagUltimo_ItemClick;
            // 
            // bbDelBorrar
            // 
            bbDelBorrar.Caption = "Borrar Art.";
            bbDelBorrar.Hint = "Borrar artículo de captura";
            bbDelBorrar.Id = 16;
            bbDelBorrar.ImageOptions.Image = (System.Drawing.Image)resources.GetObject("bbDelBorrar.ImageOptions.Image");
            bbDelBorrar.ImageOptions.LargeImage = (System.Drawing.Image)resources.GetObject("bbDelBorrar.ImageOptions.LargeImage");
            bbDelBorrar.ItemShortcut = new DevExpress.XtraBars.BarShortcut((System.Windows.Forms.Keys)(System.Windows.Forms.Keys.Delete));
            bbDelBorrar.Name = "bbDelBorrar";
            bbDelBorrar.ShortcutKeyDisplayString = "Del";
            bbDelBorrar.ShowItemShortcut = DevExpress.Utils.DefaultBoolean.True;
            bbDelBorrar.ItemClick += bbDelBorrar_ItemClick;
            // 
            // barButtonItem2
            // 
            barButtonItem2.Caption = "Grabar";
            barButtonItem2.Hint = "Grabar";
            barButtonItem2.Id = 1;
            barButtonItem2.ImageOptions.SvgImage = Properties.Resources.save;
            barButtonItem2.ItemShortcut = new DevExpress.XtraBars.BarShortcut((System.Windows.Forms.Keys)(System.Windows.Forms.Keys.G | System.Windows.Forms.Keys.Control));
            barButtonItem2.Name = "barButtonItem2";
            barButtonItem2.ShortcutKeyDisplayString = "Ctrl+G";
            barButtonItem2.ShowItemShortcut = DevExpress.Utils.DefaultBoolean.True;
            barButtonItem2.ItemClick += barButtonItem2_ItemClick;
            // 
            // barDockControlTop
            // 
            barDockControlTop.CausesValidation = false;
            barDockControlTop.Dock = System.Windows.Forms.DockStyle.Top;
            barDockControlTop.Location = new System.Drawing.Point(0, 0);
            barDockControlTop.Manager = barManager1;
            barDockControlTop.Size = new System.Drawing.Size(1280, 24);
            // 
            // barDockControlBottom
            // 
            barDockControlBottom.CausesValidation = false;
            barDockControlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            barDockControlBottom.Location = new System.Drawing.Point(0, 748);
            barDockControlBottom.Manager = barManager1;
            barDockControlBottom.Size = new System.Drawing.Size(1280, 0);
            // 
            // barDockControlLeft
            // 
            barDockControlLeft.CausesValidation = false;
            barDockControlLeft.Dock = System.Windows.Forms.DockStyle.Left;
            barDockControlLeft.Location = new System.Drawing.Point(0, 24);
            barDockControlLeft.Manager = barManager1;
            barDockControlLeft.Size = new System.Drawing.Size(0, 724);
            // 
            // barDockControlRight
            // 
            barDockControlRight.CausesValidation = false;
            barDockControlRight.Dock = System.Windows.Forms.DockStyle.Right;
            barDockControlRight.Location = new System.Drawing.Point(1280, 24);
            barDockControlRight.Manager = barManager1;
            barDockControlRight.Size = new System.Drawing.Size(0, 724);
            // 
            // barButtonItem3
            // 
            barButtonItem3.Caption = "barButtonItem3";
            barButtonItem3.Id = 17;
            barButtonItem3.Name = "barButtonItem3";
            barButtonItem3.ItemClick += barButtonItem3_ItemClick;
            // 
            // FrmDocumentoVentaBase
            // 
            Appearance.Options.UseFont = true;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1280, 748);
            Controls.Add(xtraTabControl1);
            Controls.Add(panelHeader);
            Controls.Add(panelFooter);
            Controls.Add(barDockControlLeft);
            Controls.Add(barDockControlRight);
            Controls.Add(barDockControlBottom);
            Controls.Add(barDockControlTop);
            Font = new System.Drawing.Font("Segoe UI", 8.25F);
            IconOptions.Image = Properties.Resources.Icono;
            Name = "FrmDocumentoVentaBase";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Punto de Venta";
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            FormClosing += VentasFrm_FormClosing;
            Load += VentasFrm_Load;
            ((System.ComponentModel.ISupportInitialize)panelHeader).EndInit();
            panelHeader.ResumeLayout(false);
            panelHeader.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtClienteNombre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtFecha.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtHora.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtCaja.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtCajero.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkVentaPrecioLibre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtVendedor.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbPrecio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbTasa.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtDescuentoGeneral.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtAlmacen.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtDocumento.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)xtraTabControl1).EndInit();
            xtraTabControl1.ResumeLayout(false);
            xtraTabPagePuntoDeVenta.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridControlDetalle).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridViewDetalle).EndInit();
            ((System.ComponentModel.ISupportInitialize)panelInput).EndInit();
            panelInput.ResumeLayout(false);
            panelInput.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtExistencia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtArticuloCodigo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtNombreArticulo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtCantidad.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtPrecioUnitario.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtDescuento.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtImporteInput.Properties).EndInit();
            xtraTabPagePagos.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)panelPagos).EndInit();
            panelPagos.ResumeLayout(false);
            panelPagos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtMontoPago.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridControlPagos).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridViewPagos).EndInit();
            ((System.ComponentModel.ISupportInitialize)panelFooter).EndInit();
            panelFooter.ResumeLayout(false);
            panelFooter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pb_Logo_PDV_01).EndInit();
            ((System.ComponentModel.ISupportInitialize)barManager1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
