using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Flujo de facturación de un ticket. El usuario busca el ticket de venta a
    /// facturar, revisa sus partidas, elige los datos del cliente receptor y los
    /// datos de la factura, y lo factura completo o en partidas.
    /// </summary>
    public partial class FrmFacturarTicket : XtraForm
    {
        #region Diseño (editable en el Visual Studio Designer)

        /// <summary>
        /// Buttons flow right to left, so Cerrar sits rightmost. The hidden error memo's auto-size
        /// row takes no height until it is shown.
        /// </summary>
        private void InitializeComponent()
        {
            tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
            grpFiltros = new DevExpress.XtraEditors.GroupControl();
            tlpFiltros = new System.Windows.Forms.TableLayoutPanel();
            lblFechaDesde = new DevExpress.XtraEditors.LabelControl();
            dtFechaDesde = new DevExpress.XtraEditors.DateEdit();
            lblFechaHasta = new DevExpress.XtraEditors.LabelControl();
            dtFechaHasta = new DevExpress.XtraEditors.DateEdit();
            lblFolioBuscar = new DevExpress.XtraEditors.LabelControl();
            txtFolioBuscar = new DevExpress.XtraEditors.TextEdit();
            chkSoloPendientes = new DevExpress.XtraEditors.CheckEdit();
            chkSoloEstaCaja = new DevExpress.XtraEditors.CheckEdit();
            btnBuscar = new DevExpress.XtraEditors.SimpleButton();
            gridControlTickets = new DevExpress.XtraGrid.GridControl();
            gridViewTickets = new GridView();
            tlpMedio = new System.Windows.Forms.TableLayoutPanel();
            grpDetalle = new DevExpress.XtraEditors.GroupControl();
            gridControlDetalle = new DevExpress.XtraGrid.GridControl();
            gridViewDetalle = new GridView();
            grpCliente = new DevExpress.XtraEditors.GroupControl();
            tlpCliente = new System.Windows.Forms.TableLayoutPanel();
            lblClienteNombreLbl = new DevExpress.XtraEditors.LabelControl();
            txtClienteNombre = new DevExpress.XtraEditors.TextEdit();
            lblRFCLbl = new DevExpress.XtraEditors.LabelControl();
            txtRFC = new DevExpress.XtraEditors.TextEdit();
            lblEmailLbl = new DevExpress.XtraEditors.LabelControl();
            txtEmail = new DevExpress.XtraEditors.TextEdit();
            lblCPLbl = new DevExpress.XtraEditors.LabelControl();
            txtCP = new DevExpress.XtraEditors.TextEdit();
            btnBuscarCliente = new DevExpress.XtraEditors.SimpleButton();
            btnAltaRapidaCliente = new DevExpress.XtraEditors.SimpleButton();
            txtErrores = new DevExpress.XtraEditors.MemoEdit();
            grpFactura = new DevExpress.XtraEditors.GroupControl();
            tlpFactura = new System.Windows.Forms.TableLayoutPanel();
            lblUsoCFDI = new DevExpress.XtraEditors.LabelControl();
            cmbUsoCFDI = new DevExpress.XtraEditors.ComboBoxEdit();
            lblFormaPago = new DevExpress.XtraEditors.LabelControl();
            cmbFormaPago = new DevExpress.XtraEditors.ComboBoxEdit();
            lblMetodoPago = new DevExpress.XtraEditors.LabelControl();
            cmbMetodoPago = new DevExpress.XtraEditors.ComboBoxEdit();
            lblRegimenReceptor = new DevExpress.XtraEditors.LabelControl();
            cmbRegimenReceptor = new DevExpress.XtraEditors.ComboBoxEdit();
            lblLugarExpedicion = new DevExpress.XtraEditors.LabelControl();
            txtLugarExpedicion = new DevExpress.XtraEditors.TextEdit();
            tlpTotales = new System.Windows.Forms.TableLayoutPanel();
            lblFolioLbl = new DevExpress.XtraEditors.LabelControl();
            txtFolio = new DevExpress.XtraEditors.LabelControl();
            lblSubtotalLbl = new DevExpress.XtraEditors.LabelControl();
            txtSubtotal = new DevExpress.XtraEditors.LabelControl();
            lblIVALbl = new DevExpress.XtraEditors.LabelControl();
            txtIVA = new DevExpress.XtraEditors.LabelControl();
            lblTotalLbl = new DevExpress.XtraEditors.LabelControl();
            txtTotal = new DevExpress.XtraEditors.LabelControl();
            tlpPie = new System.Windows.Forms.TableLayoutPanel();
            lblMensaje = new DevExpress.XtraEditors.LabelControl();
            flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            btnFacturar = new DevExpress.XtraEditors.SimpleButton();
            btnFacturarPartidas = new DevExpress.XtraEditors.SimpleButton();

            ((System.ComponentModel.ISupportInitialize)grpFiltros).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtFechaDesde.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtFechaDesde.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtFechaHasta.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtFechaHasta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtFolioBuscar.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkSoloPendientes.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkSoloEstaCaja.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridControlTickets).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridViewTickets).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grpDetalle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridControlDetalle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridViewDetalle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grpCliente).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtClienteNombre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtRFC.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtEmail.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtCP.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtErrores.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grpFactura).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbUsoCFDI.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbFormaPago.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbMetodoPago.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbRegimenReceptor.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtLugarExpedicion.Properties).BeginInit();
            tlpRaiz.SuspendLayout();
            grpFiltros.SuspendLayout();
            tlpFiltros.SuspendLayout();
            tlpMedio.SuspendLayout();
            grpDetalle.SuspendLayout();
            grpCliente.SuspendLayout();
            tlpCliente.SuspendLayout();
            grpFactura.SuspendLayout();
            tlpFactura.SuspendLayout();
            tlpTotales.SuspendLayout();
            tlpPie.SuspendLayout();
            flpBotones.SuspendLayout();
            SuspendLayout();
            // tlpRaiz
            tlpRaiz.ColumnCount = 1;
            tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpRaiz.Controls.Add(grpFiltros, 0, 0);
            tlpRaiz.Controls.Add(gridControlTickets, 0, 1);
            tlpRaiz.Controls.Add(tlpMedio, 0, 2);
            tlpRaiz.Controls.Add(txtErrores, 0, 3);
            tlpRaiz.Controls.Add(grpFactura, 0, 4);
            tlpRaiz.Controls.Add(tlpPie, 0, 5);
            tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpRaiz.Location = new System.Drawing.Point(0, 0);
            tlpRaiz.Name = "tlpRaiz";
            tlpRaiz.Padding = new System.Windows.Forms.Padding(8);
            tlpRaiz.RowCount = 6;
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 62F));
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 38F));
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 62F));
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 112F));
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 46F));
            tlpRaiz.Size = new System.Drawing.Size(860, 570);
            tlpRaiz.TabIndex = 0;
            // grpFiltros
            grpFiltros.Controls.Add(tlpFiltros);
            grpFiltros.Dock = System.Windows.Forms.DockStyle.Fill;
            grpFiltros.Name = "grpFiltros";
            grpFiltros.TabIndex = 0;
            grpFiltros.Text = "Buscar el ticket";
            // tlpFiltros
            tlpFiltros.ColumnCount = 10;
            tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpFiltros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFiltros.Controls.Add(lblFolioBuscar, 0, 0);
            tlpFiltros.Controls.Add(txtFolioBuscar, 1, 0);
            tlpFiltros.Controls.Add(lblFechaDesde, 2, 0);
            tlpFiltros.Controls.Add(dtFechaDesde, 3, 0);
            tlpFiltros.Controls.Add(lblFechaHasta, 4, 0);
            tlpFiltros.Controls.Add(dtFechaHasta, 5, 0);
            tlpFiltros.Controls.Add(chkSoloPendientes, 6, 0);
            tlpFiltros.Controls.Add(chkSoloEstaCaja, 7, 0);
            tlpFiltros.Controls.Add(btnBuscar, 9, 0);
            tlpFiltros.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpFiltros.Name = "tlpFiltros";
            tlpFiltros.RowCount = 1;
            tlpFiltros.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpFiltros.TabIndex = 0;
            // lblFolioBuscar
            lblFolioBuscar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblFolioBuscar.Name = "lblFolioBuscar";
            lblFolioBuscar.Text = "Folio:";
            // txtFolioBuscar
            txtFolioBuscar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            txtFolioBuscar.Margin = new System.Windows.Forms.Padding(3, 3, 14, 3);
            txtFolioBuscar.Name = "txtFolioBuscar";
            txtFolioBuscar.Size = new System.Drawing.Size(140, 20);
            txtFolioBuscar.TabIndex = 0;
            // lblFechaDesde
            lblFechaDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblFechaDesde.Name = "lblFechaDesde";
            lblFechaDesde.Text = "Desde:";
            // dtFechaDesde
            dtFechaDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
            dtFechaDesde.Name = "dtFechaDesde";
            dtFechaDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            dtFechaDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
            dtFechaDesde.Size = new System.Drawing.Size(100, 20);
            dtFechaDesde.TabIndex = 1;
            // lblFechaHasta
            lblFechaHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblFechaHasta.Name = "lblFechaHasta";
            lblFechaHasta.Text = "Hasta:";
            // dtFechaHasta
            dtFechaHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
            dtFechaHasta.Margin = new System.Windows.Forms.Padding(3, 3, 14, 3);
            dtFechaHasta.Name = "dtFechaHasta";
            dtFechaHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            dtFechaHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
            dtFechaHasta.Size = new System.Drawing.Size(100, 20);
            dtFechaHasta.TabIndex = 2;
            // chkSoloPendientes
            chkSoloPendientes.Anchor = System.Windows.Forms.AnchorStyles.Left;
            chkSoloPendientes.EditValue = true;
            chkSoloPendientes.Name = "chkSoloPendientes";
            chkSoloPendientes.Properties.Caption = "Solo pendientes";
            chkSoloPendientes.Size = new System.Drawing.Size(115, 20);
            chkSoloPendientes.TabIndex = 3;
            // chkSoloEstaCaja
            chkSoloEstaCaja.Anchor = System.Windows.Forms.AnchorStyles.Left;
            chkSoloEstaCaja.EditValue = true;
            chkSoloEstaCaja.Name = "chkSoloEstaCaja";
            chkSoloEstaCaja.Properties.Caption = "Solo esta caja";
            chkSoloEstaCaja.Size = new System.Drawing.Size(105, 20);
            chkSoloEstaCaja.TabIndex = 4;
            chkSoloEstaCaja.Visible = false;
            // btnBuscar
            btnBuscar.Anchor = System.Windows.Forms.AnchorStyles.Right;
            btnBuscar.Name = "btnBuscar";
            btnBuscar.Size = new System.Drawing.Size(90, 26);
            btnBuscar.TabIndex = 5;
            btnBuscar.Text = "Buscar";
            btnBuscar.Click += btnBuscar_Click;
            // gridControlTickets
            gridControlTickets.Dock = System.Windows.Forms.DockStyle.Fill;
            gridControlTickets.MainView = gridViewTickets;
            gridControlTickets.Name = "gridControlTickets";
            gridControlTickets.TabIndex = 1;
            gridControlTickets.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewTickets });
            // gridViewTickets
            gridViewTickets.GridControl = gridControlTickets;
            gridViewTickets.Name = "gridViewTickets";
            gridViewTickets.OptionsView.ShowFooter = true;
            gridViewTickets.OptionsView.ShowGroupPanel = false;
            gridViewTickets.FocusedRowChanged += gridViewTickets_FocusedRowChanged;
            // tlpMedio
            tlpMedio.ColumnCount = 2;
            tlpMedio.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 58F));
            tlpMedio.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 42F));
            tlpMedio.Controls.Add(grpDetalle, 0, 0);
            tlpMedio.Controls.Add(grpCliente, 1, 0);
            tlpMedio.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpMedio.Margin = new System.Windows.Forms.Padding(0);
            tlpMedio.Name = "tlpMedio";
            tlpMedio.RowCount = 1;
            tlpMedio.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpMedio.TabIndex = 2;
            // grpDetalle
            grpDetalle.Controls.Add(gridControlDetalle);
            grpDetalle.Dock = System.Windows.Forms.DockStyle.Fill;
            grpDetalle.Name = "grpDetalle";
            grpDetalle.TabIndex = 0;
            grpDetalle.Text = "Lo que trae el ticket";
            // gridControlDetalle
            gridControlDetalle.Dock = System.Windows.Forms.DockStyle.Fill;
            gridControlDetalle.MainView = gridViewDetalle;
            gridControlDetalle.Name = "gridControlDetalle";
            gridControlDetalle.TabIndex = 0;
            gridControlDetalle.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewDetalle });
            // gridViewDetalle
            gridViewDetalle.GridControl = gridControlDetalle;
            gridViewDetalle.Name = "gridViewDetalle";
            gridViewDetalle.OptionsView.ShowGroupPanel = false;
            // grpCliente
            grpCliente.Controls.Add(tlpCliente);
            grpCliente.Dock = System.Windows.Forms.DockStyle.Fill;
            grpCliente.Name = "grpCliente";
            grpCliente.TabIndex = 1;
            grpCliente.Text = "A nombre de quién se factura";
            // tlpCliente
            tlpCliente.ColumnCount = 4;
            tlpCliente.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCliente.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpCliente.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCliente.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCliente.Controls.Add(lblClienteNombreLbl, 0, 0);
            tlpCliente.Controls.Add(txtClienteNombre, 1, 0);
            tlpCliente.SetColumnSpan(txtClienteNombre, 3);
            tlpCliente.Controls.Add(lblRFCLbl, 0, 1);
            tlpCliente.Controls.Add(txtRFC, 1, 1);
            tlpCliente.SetColumnSpan(txtRFC, 3);
            tlpCliente.Controls.Add(lblEmailLbl, 0, 2);
            tlpCliente.Controls.Add(txtEmail, 1, 2);
            tlpCliente.SetColumnSpan(txtEmail, 3);
            tlpCliente.Controls.Add(lblCPLbl, 0, 3);
            tlpCliente.Controls.Add(txtCP, 1, 3);
            tlpCliente.Controls.Add(btnBuscarCliente, 2, 3);
            tlpCliente.Controls.Add(btnAltaRapidaCliente, 3, 3);
            tlpCliente.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpCliente.Name = "tlpCliente";
            tlpCliente.Padding = new System.Windows.Forms.Padding(2, 4, 2, 2);
            tlpCliente.RowCount = 5;
            tlpCliente.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCliente.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCliente.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCliente.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCliente.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpCliente.TabIndex = 0;
            // lblClienteNombreLbl
            lblClienteNombreLbl.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblClienteNombreLbl.Name = "lblClienteNombreLbl";
            lblClienteNombreLbl.Text = "Nombre:";
            // txtClienteNombre
            txtClienteNombre.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            txtClienteNombre.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            txtClienteNombre.Name = "txtClienteNombre";
            txtClienteNombre.Properties.ReadOnly = true;
            txtClienteNombre.Size = new System.Drawing.Size(250, 20);
            txtClienteNombre.TabIndex = 0;
            // lblRFCLbl
            lblRFCLbl.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblRFCLbl.Name = "lblRFCLbl";
            lblRFCLbl.Text = "RFC:";
            // txtRFC
            txtRFC.Anchor = System.Windows.Forms.AnchorStyles.Left;
            txtRFC.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            txtRFC.Name = "txtRFC";
            txtRFC.Properties.ReadOnly = true;
            txtRFC.Size = new System.Drawing.Size(150, 20);
            txtRFC.TabIndex = 1;
            // lblEmailLbl
            lblEmailLbl.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblEmailLbl.Name = "lblEmailLbl";
            lblEmailLbl.Text = "Correo:";
            // txtEmail
            txtEmail.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            txtEmail.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            txtEmail.Name = "txtEmail";
            txtEmail.Properties.ReadOnly = true;
            txtEmail.Size = new System.Drawing.Size(250, 20);
            txtEmail.TabIndex = 2;
            // lblCPLbl
            lblCPLbl.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblCPLbl.Name = "lblCPLbl";
            lblCPLbl.Text = "C.P.:";
            // txtCP
            txtCP.Anchor = System.Windows.Forms.AnchorStyles.Left;
            txtCP.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            txtCP.Name = "txtCP";
            txtCP.Properties.ReadOnly = true;
            txtCP.Size = new System.Drawing.Size(70, 20);
            txtCP.TabIndex = 3;
            // btnBuscarCliente
            btnBuscarCliente.Anchor = System.Windows.Forms.AnchorStyles.Right;
            btnBuscarCliente.Name = "btnBuscarCliente";
            btnBuscarCliente.Size = new System.Drawing.Size(100, 26);
            btnBuscarCliente.TabIndex = 4;
            btnBuscarCliente.Text = "Buscar cliente";
            btnBuscarCliente.Click += btnBuscarCliente_Click;
            // btnAltaRapidaCliente
            btnAltaRapidaCliente.Anchor = System.Windows.Forms.AnchorStyles.Right;
            btnAltaRapidaCliente.Name = "btnAltaRapidaCliente";
            btnAltaRapidaCliente.Size = new System.Drawing.Size(85, 26);
            btnAltaRapidaCliente.TabIndex = 5;
            btnAltaRapidaCliente.Text = "Alta rápida";
            btnAltaRapidaCliente.Click += btnAltaRapidaCliente_Click;
            // txtErrores
            txtErrores.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            txtErrores.Name = "txtErrores";
            txtErrores.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            txtErrores.Properties.ReadOnly = true;
            txtErrores.Properties.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            txtErrores.Size = new System.Drawing.Size(844, 64);
            txtErrores.TabIndex = 3;
            txtErrores.TabStop = false;
            txtErrores.Visible = false;
            // grpFactura
            grpFactura.Controls.Add(tlpFactura);
            grpFactura.Dock = System.Windows.Forms.DockStyle.Fill;
            grpFactura.Name = "grpFactura";
            grpFactura.TabIndex = 4;
            grpFactura.Text = "Datos de la factura";
            // tlpFactura
            tlpFactura.ColumnCount = 5;
            tlpFactura.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFactura.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            tlpFactura.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFactura.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            tlpFactura.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFactura.Controls.Add(lblUsoCFDI, 0, 0);
            tlpFactura.Controls.Add(cmbUsoCFDI, 1, 0);
            tlpFactura.Controls.Add(lblFormaPago, 2, 0);
            tlpFactura.Controls.Add(cmbFormaPago, 3, 0);
            tlpFactura.Controls.Add(tlpTotales, 4, 0);
            tlpFactura.Controls.Add(lblMetodoPago, 0, 1);
            tlpFactura.Controls.Add(cmbMetodoPago, 1, 1);
            tlpFactura.Controls.Add(lblRegimenReceptor, 2, 1);
            tlpFactura.Controls.Add(cmbRegimenReceptor, 3, 1);
            tlpFactura.Controls.Add(lblLugarExpedicion, 0, 2);
            tlpFactura.Controls.Add(txtLugarExpedicion, 1, 2);
            tlpFactura.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpFactura.Name = "tlpFactura";
            tlpFactura.Padding = new System.Windows.Forms.Padding(2, 2, 2, 0);
            tlpFactura.RowCount = 3;
            tlpFactura.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.3F));
            tlpFactura.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.3F));
            tlpFactura.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.4F));
            tlpFactura.SetRowSpan(tlpTotales, 3);
            tlpFactura.TabIndex = 0;
            // lblUsoCFDI
            lblUsoCFDI.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblUsoCFDI.Name = "lblUsoCFDI";
            lblUsoCFDI.Text = "Uso del CFDI:";
            // cmbUsoCFDI
            cmbUsoCFDI.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            cmbUsoCFDI.Margin = new System.Windows.Forms.Padding(3, 3, 12, 3);
            cmbUsoCFDI.Name = "cmbUsoCFDI";
            cmbUsoCFDI.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            cmbUsoCFDI.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbUsoCFDI.Size = new System.Drawing.Size(200, 20);
            cmbUsoCFDI.TabIndex = 0;
            // lblFormaPago
            lblFormaPago.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblFormaPago.Name = "lblFormaPago";
            lblFormaPago.Text = "Forma de pago:";
            // cmbFormaPago
            cmbFormaPago.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            cmbFormaPago.Margin = new System.Windows.Forms.Padding(3, 3, 12, 3);
            cmbFormaPago.Name = "cmbFormaPago";
            cmbFormaPago.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            cmbFormaPago.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbFormaPago.Size = new System.Drawing.Size(200, 20);
            cmbFormaPago.TabIndex = 1;
            // lblMetodoPago
            lblMetodoPago.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblMetodoPago.Name = "lblMetodoPago";
            lblMetodoPago.Text = "Método de pago:";
            // cmbMetodoPago
            cmbMetodoPago.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            cmbMetodoPago.Margin = new System.Windows.Forms.Padding(3, 3, 12, 3);
            cmbMetodoPago.Name = "cmbMetodoPago";
            cmbMetodoPago.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            cmbMetodoPago.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbMetodoPago.Size = new System.Drawing.Size(200, 20);
            cmbMetodoPago.TabIndex = 2;
            // lblRegimenReceptor
            lblRegimenReceptor.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblRegimenReceptor.Name = "lblRegimenReceptor";
            lblRegimenReceptor.Text = "Régimen fiscal:";
            // cmbRegimenReceptor
            cmbRegimenReceptor.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            cmbRegimenReceptor.Margin = new System.Windows.Forms.Padding(3, 3, 12, 3);
            cmbRegimenReceptor.Name = "cmbRegimenReceptor";
            cmbRegimenReceptor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            cmbRegimenReceptor.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbRegimenReceptor.Size = new System.Drawing.Size(200, 20);
            cmbRegimenReceptor.TabIndex = 3;
            // lblLugarExpedicion
            lblLugarExpedicion.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblLugarExpedicion.Name = "lblLugarExpedicion";
            lblLugarExpedicion.Text = "C.P. de expedición:";
            // txtLugarExpedicion
            txtLugarExpedicion.Anchor = System.Windows.Forms.AnchorStyles.Left;
            txtLugarExpedicion.Name = "txtLugarExpedicion";
            txtLugarExpedicion.Size = new System.Drawing.Size(70, 20);
            txtLugarExpedicion.TabIndex = 4;
            // tlpTotales
            tlpTotales.AutoSize = true;
            tlpTotales.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpTotales.ColumnCount = 2;
            tlpTotales.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpTotales.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpTotales.Controls.Add(lblFolioLbl, 0, 0);
            tlpTotales.Controls.Add(txtFolio, 1, 0);
            tlpTotales.Controls.Add(lblSubtotalLbl, 0, 1);
            tlpTotales.Controls.Add(txtSubtotal, 1, 1);
            tlpTotales.Controls.Add(lblIVALbl, 0, 2);
            tlpTotales.Controls.Add(txtIVA, 1, 2);
            tlpTotales.Controls.Add(lblTotalLbl, 0, 3);
            tlpTotales.Controls.Add(txtTotal, 1, 3);
            tlpTotales.Dock = System.Windows.Forms.DockStyle.Right;
            tlpTotales.Margin = new System.Windows.Forms.Padding(12, 0, 0, 0);
            tlpTotales.MinimumSize = new System.Drawing.Size(170, 0);
            tlpTotales.Name = "tlpTotales";
            tlpTotales.RowCount = 4;
            tlpTotales.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpTotales.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpTotales.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpTotales.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpTotales.TabIndex = 5;
            // lblFolioLbl
            lblFolioLbl.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblFolioLbl.Margin = new System.Windows.Forms.Padding(3, 1, 3, 1);
            lblFolioLbl.Name = "lblFolioLbl";
            lblFolioLbl.Text = "Folio:";
            // txtFolio
            txtFolio.Anchor = System.Windows.Forms.AnchorStyles.Right;
            txtFolio.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            txtFolio.Appearance.Options.UseFont = true;
            txtFolio.Appearance.Options.UseTextOptions = true;
            txtFolio.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            txtFolio.Margin = new System.Windows.Forms.Padding(3, 1, 3, 1);
            txtFolio.MinimumSize = new System.Drawing.Size(80, 0);
            txtFolio.Name = "txtFolio";
            // lblSubtotalLbl
            lblSubtotalLbl.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblSubtotalLbl.Margin = new System.Windows.Forms.Padding(3, 1, 3, 1);
            lblSubtotalLbl.Name = "lblSubtotalLbl";
            lblSubtotalLbl.Text = "Subtotal:";
            // txtSubtotal
            txtSubtotal.Anchor = System.Windows.Forms.AnchorStyles.Right;
            txtSubtotal.Margin = new System.Windows.Forms.Padding(3, 1, 3, 1);
            txtSubtotal.Name = "txtSubtotal";
            txtSubtotal.Text = "0.00";
            // lblIVALbl
            lblIVALbl.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblIVALbl.Margin = new System.Windows.Forms.Padding(3, 1, 3, 1);
            lblIVALbl.Name = "lblIVALbl";
            lblIVALbl.Text = "IVA:";
            // txtIVA
            txtIVA.Anchor = System.Windows.Forms.AnchorStyles.Right;
            txtIVA.Margin = new System.Windows.Forms.Padding(3, 1, 3, 1);
            txtIVA.Name = "txtIVA";
            txtIVA.Text = "0.00";
            // lblTotalLbl
            lblTotalLbl.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblTotalLbl.Appearance.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold);
            lblTotalLbl.Appearance.Options.UseFont = true;
            lblTotalLbl.Margin = new System.Windows.Forms.Padding(3, 2, 3, 0);
            lblTotalLbl.Name = "lblTotalLbl";
            lblTotalLbl.Text = "Total:";
            // txtTotal
            txtTotal.Anchor = System.Windows.Forms.AnchorStyles.Right;
            txtTotal.Appearance.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold);
            txtTotal.Appearance.Options.UseFont = true;
            txtTotal.Margin = new System.Windows.Forms.Padding(3, 2, 3, 0);
            txtTotal.Name = "txtTotal";
            txtTotal.Text = "0.00";
            // tlpPie
            tlpPie.ColumnCount = 2;
            tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpPie.Controls.Add(lblMensaje, 0, 0);
            tlpPie.Controls.Add(flpBotones, 1, 0);
            tlpPie.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpPie.Margin = new System.Windows.Forms.Padding(0, 4, 0, 0);
            tlpPie.Name = "tlpPie";
            tlpPie.RowCount = 1;
            tlpPie.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpPie.TabIndex = 5;
            // lblMensaje
            lblMensaje.Appearance.Options.UseTextOptions = true;
            lblMensaje.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblMensaje.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblMensaje.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblMensaje.Dock = System.Windows.Forms.DockStyle.Fill;
            lblMensaje.Name = "lblMensaje";
            lblMensaje.Text = "";
            // flpBotones
            flpBotones.AutoSize = true;
            flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpBotones.Controls.Add(btnCerrar);
            flpBotones.Controls.Add(btnFacturar);
            flpBotones.Controls.Add(btnFacturarPartidas);
            flpBotones.Dock = System.Windows.Forms.DockStyle.Right;
            flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpBotones.Margin = new System.Windows.Forms.Padding(8, 0, 0, 0);
            flpBotones.Name = "flpBotones";
            flpBotones.TabIndex = 0;
            flpBotones.WrapContents = false;
            // btnCerrar
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(100, 34);
            btnCerrar.TabIndex = 2;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            // btnFacturar
            btnFacturar.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            btnFacturar.Appearance.Options.UseFont = true;
            btnFacturar.Enabled = false;
            btnFacturar.Name = "btnFacturar";
            btnFacturar.Size = new System.Drawing.Size(120, 34);
            btnFacturar.TabIndex = 1;
            btnFacturar.Text = "Facturar";
            btnFacturar.Click += btnFacturar_Click;
            // btnFacturarPartidas
            btnFacturarPartidas.Enabled = false;
            btnFacturarPartidas.Name = "btnFacturarPartidas";
            btnFacturarPartidas.Size = new System.Drawing.Size(160, 34);
            btnFacturarPartidas.TabIndex = 0;
            btnFacturarPartidas.Text = "Facturar en partidas";
            btnFacturarPartidas.Click += btnFacturarPartidas_Click;
            // FrmFacturarTicket
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(860, 570);
            Controls.Add(tlpRaiz);
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(860, 590);
            Name = "FrmFacturarTicket";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Facturar un ticket";
            Load += FrmFacturarTicket_Load;

            ((System.ComponentModel.ISupportInitialize)grpFiltros).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtFechaDesde.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtFechaDesde.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtFechaHasta.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtFechaHasta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtFolioBuscar.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkSoloPendientes.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkSoloEstaCaja.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridControlTickets).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridViewTickets).EndInit();
            ((System.ComponentModel.ISupportInitialize)grpDetalle).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridControlDetalle).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridViewDetalle).EndInit();
            ((System.ComponentModel.ISupportInitialize)grpCliente).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtClienteNombre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtRFC.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtEmail.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtCP.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtErrores.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)grpFactura).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbUsoCFDI.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbFormaPago.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbMetodoPago.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbRegimenReceptor.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtLugarExpedicion.Properties).EndInit();
            tlpRaiz.ResumeLayout(false);
            grpFiltros.ResumeLayout(false);
            tlpFiltros.ResumeLayout(false);
            tlpFiltros.PerformLayout();
            tlpMedio.ResumeLayout(false);
            grpDetalle.ResumeLayout(false);
            grpCliente.ResumeLayout(false);
            tlpCliente.ResumeLayout(false);
            tlpCliente.PerformLayout();
            grpFactura.ResumeLayout(false);
            tlpFactura.ResumeLayout(false);
            tlpFactura.PerformLayout();
            tlpTotales.ResumeLayout(false);
            tlpTotales.PerformLayout();
            tlpPie.ResumeLayout(false);
            tlpPie.PerformLayout();
            flpBotones.ResumeLayout(false);
            flpBotones.PerformLayout();
            ResumeLayout(false);
        }
        #endregion
    }
}
