namespace IxriZo.CFDI
{
    public partial class FacturacionMultipleFrm : DevExpress.XtraEditors.XtraForm
    {
        private void InitializeComponent()
        {
            lblTitulo = new DevExpress.XtraEditors.LabelControl();
            grpFiltros = new DevExpress.XtraEditors.GroupControl();
            lblFechaDesde = new DevExpress.XtraEditors.LabelControl();
            dtFechaDesde = new DevExpress.XtraEditors.DateEdit();
            lblFechaHasta = new DevExpress.XtraEditors.LabelControl();
            dtFechaHasta = new DevExpress.XtraEditors.DateEdit();
            lblFolioBuscar = new DevExpress.XtraEditors.LabelControl();
            txtFolioBuscar = new DevExpress.XtraEditors.TextEdit();
            chkSoloPendientes = new DevExpress.XtraEditors.CheckEdit();
            btnBuscarTickets = new DevExpress.XtraEditors.SimpleButton();
            grpCliente = new DevExpress.XtraEditors.GroupControl();
            lblClienteNombre = new DevExpress.XtraEditors.LabelControl();
            txtClienteNombre = new DevExpress.XtraEditors.TextEdit();
            btnBuscarCliente = new DevExpress.XtraEditors.SimpleButton();
            lblRFC = new DevExpress.XtraEditors.LabelControl();
            txtRFC = new DevExpress.XtraEditors.TextEdit();
            lblEmail = new DevExpress.XtraEditors.LabelControl();
            txtEmail = new DevExpress.XtraEditors.TextEdit();
            lblCP = new DevExpress.XtraEditors.LabelControl();
            txtCP = new DevExpress.XtraEditors.TextEdit();
            cmbRegimenReceptor = new DevExpress.XtraEditors.ComboBoxEdit();
            lblRegimen = new DevExpress.XtraEditors.LabelControl();
            grpVentas = new DevExpress.XtraEditors.GroupControl();
            gridControlVentas = new DevExpress.XtraGrid.GridControl();
            gridViewVentas = new DevExpress.XtraGrid.Views.Grid.GridView();
            grpFactura = new DevExpress.XtraEditors.GroupControl();
            cmbUsoCFDI = new DevExpress.XtraEditors.ComboBoxEdit();
            lblUsoCFDI = new DevExpress.XtraEditors.LabelControl();
            cmbFormaPago = new DevExpress.XtraEditors.ComboBoxEdit();
            lblFormaPago = new DevExpress.XtraEditors.LabelControl();
            txtLugarExpedicion = new DevExpress.XtraEditors.TextEdit();
            lblLugarExpedicion = new DevExpress.XtraEditors.LabelControl();
            txtFechaFactura = new DevExpress.XtraEditors.DateEdit();
            lblFechaFactura = new DevExpress.XtraEditors.LabelControl();
            lblPeriodicidadGlobal = new DevExpress.XtraEditors.LabelControl();
            cmbPeriodicidadGlobal = new DevExpress.XtraEditors.ComboBoxEdit();
            grpTotales = new DevExpress.XtraEditors.GroupControl();
            lblTicketsSeleccionados = new DevExpress.XtraEditors.LabelControl();
            txtTicketsSeleccionados = new DevExpress.XtraEditors.LabelControl();
            lblSubtotal = new DevExpress.XtraEditors.LabelControl();
            txtSubtotal = new DevExpress.XtraEditors.LabelControl();
            lblIVA = new DevExpress.XtraEditors.LabelControl();
            txtIVA = new DevExpress.XtraEditors.LabelControl();
            lblTotal = new DevExpress.XtraEditors.LabelControl();
            txtTotal = new DevExpress.XtraEditors.LabelControl();
            lblDescuentoLote = new DevExpress.XtraEditors.LabelControl();
            txtDescuentoLote = new DevExpress.XtraEditors.TextEdit();
            btnGenerarFactura = new DevExpress.XtraEditors.SimpleButton();
            btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            lblMensaje = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)grpFiltros).BeginInit();
            grpFiltros.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dtFechaDesde.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtFechaHasta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtFolioBuscar.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkSoloPendientes.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grpCliente).BeginInit();
            grpCliente.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtClienteNombre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtRFC.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtEmail.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtCP.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbRegimenReceptor.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grpVentas).BeginInit();
            grpVentas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridControlVentas).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridViewVentas).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grpFactura).BeginInit();
            grpFactura.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cmbUsoCFDI.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbFormaPago.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtLugarExpedicion.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtFechaFactura.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtDescuentoLote.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtFechaFactura.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbPeriodicidadGlobal.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grpTotales).BeginInit();
            grpTotales.SuspendLayout();
            SuspendLayout();
            // 
            // lblTitulo
            // 
            lblTitulo.Appearance.Font = new System.Drawing.Font("Tahoma", 14F, System.Drawing.FontStyle.Bold);
            lblTitulo.Location = new System.Drawing.Point(20, 10);
            lblTitulo.Name = "lblTitulo";
            lblTitulo.Text = "Facturar varios tickets";
            // 
            // grpFiltros
            // 
            grpFiltros.Location = new System.Drawing.Point(20, 40);
            grpFiltros.Name = "grpFiltros";
            grpFiltros.Size = new System.Drawing.Size(950, 55);
            grpFiltros.Text = "Búsqueda de Tickets";
            grpFiltros.Controls.Add(lblFechaDesde);
            grpFiltros.Controls.Add(dtFechaDesde);
            grpFiltros.Controls.Add(lblFechaHasta);
            grpFiltros.Controls.Add(dtFechaHasta);
            grpFiltros.Controls.Add(lblFolioBuscar);
            grpFiltros.Controls.Add(txtFolioBuscar);
            grpFiltros.Controls.Add(chkSoloPendientes);
            grpFiltros.Controls.Add(btnBuscarTickets);
            // 
            // lblFechaDesde
            // 
            int Y = 25;
            lblFechaDesde.Location = new System.Drawing.Point(10, Y);
            lblFechaDesde.Text = "Desde:";
            // 
            // dtFechaDesde
            // 
            dtFechaDesde.Location = new System.Drawing.Point(55, Y - 3);
            dtFechaDesde.Size = new System.Drawing.Size(100, 20);
            dtFechaDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            // 
            // lblFechaHasta
            // 
            lblFechaHasta.Location = new System.Drawing.Point(165, Y);
            lblFechaHasta.Text = "Hasta:";
            // 
            // dtFechaHasta
            // 
            dtFechaHasta.Location = new System.Drawing.Point(205, Y - 3);
            dtFechaHasta.Size = new System.Drawing.Size(100, 20);
            dtFechaHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            // 
            // lblFolioBuscar
            // 
            lblFolioBuscar.Location = new System.Drawing.Point(320, Y);
            lblFolioBuscar.Text = "Folio:";
            // 
            // txtFolioBuscar
            // 
            txtFolioBuscar.Location = new System.Drawing.Point(355, Y - 3);
            txtFolioBuscar.Size = new System.Drawing.Size(140, 20);
            // 
            // chkSoloPendientes
            // 
            chkSoloPendientes.Location = new System.Drawing.Point(510, Y - 3);
            chkSoloPendientes.Text = "Solo pendientes";
            chkSoloPendientes.Properties.Caption = "Solo pendientes";
            chkSoloPendientes.EditValue = true;
            chkSoloPendientes.Size = new System.Drawing.Size(130, 20);
            // 
            // btnBuscarTickets
            // 
            btnBuscarTickets.Location = new System.Drawing.Point(660, Y - 5);
            btnBuscarTickets.Size = new System.Drawing.Size(80, 26);
            btnBuscarTickets.Text = "Buscar";
            btnBuscarTickets.Click += new System.EventHandler(btnBuscarTickets_Click);
            // 
            // grpCliente
            // 
            grpCliente.Location = new System.Drawing.Point(20, 100);
            grpCliente.Name = "grpCliente";
            grpCliente.Size = new System.Drawing.Size(950, 65);
            grpCliente.Text = "Cliente para la Factura";
            grpCliente.Controls.Add(lblClienteNombre);
            grpCliente.Controls.Add(txtClienteNombre);
            grpCliente.Controls.Add(btnBuscarCliente);
            grpCliente.Controls.Add(lblRFC);
            grpCliente.Controls.Add(txtRFC);
            grpCliente.Controls.Add(lblEmail);
            grpCliente.Controls.Add(txtEmail);
            grpCliente.Controls.Add(lblCP);
            grpCliente.Controls.Add(txtCP);
            grpCliente.Controls.Add(lblRegimen);
            grpCliente.Controls.Add(cmbRegimenReceptor);
            int Yc = 33;
            lblClienteNombre.Location = new System.Drawing.Point(15, Yc);
            lblClienteNombre.Text = "Cliente:";
            lblClienteNombre.Appearance.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            txtClienteNombre.Location = new System.Drawing.Point(75, Yc - 3);
            txtClienteNombre.Size = new System.Drawing.Size(250, 20);
            txtClienteNombre.Properties.ReadOnly = true;
            btnBuscarCliente.Location = new System.Drawing.Point(330, Yc - 4);
            btnBuscarCliente.Size = new System.Drawing.Size(30, 23);
            btnBuscarCliente.Text = "...";
            btnBuscarCliente.Click += new System.EventHandler(btnBuscarCliente_Click);
            lblRFC.Location = new System.Drawing.Point(370, Yc);
            lblRFC.Text = "RFC:";
            txtRFC.Location = new System.Drawing.Point(398, Yc - 3);
            txtRFC.Size = new System.Drawing.Size(140, 20);
            txtRFC.Properties.ReadOnly = true;
            lblEmail.Location = new System.Drawing.Point(550, Yc);
            lblEmail.Text = "Email:";
            txtEmail.Location = new System.Drawing.Point(590, Yc - 3);
            txtEmail.Size = new System.Drawing.Size(180, 20);
            txtEmail.Properties.ReadOnly = true;
            lblCP.Location = new System.Drawing.Point(785, Yc);
            lblCP.Text = "CP:";
            txtCP.Location = new System.Drawing.Point(810, Yc - 3);
            txtCP.Size = new System.Drawing.Size(60, 20);
            txtCP.Properties.ReadOnly = true;
            lblRegimen.Location = new System.Drawing.Point(875, Yc);
            lblRegimen.Text = "";
            lblRegimen.Visible = false;
            cmbRegimenReceptor.Location = new System.Drawing.Point(875, Yc - 3);
            cmbRegimenReceptor.Size = new System.Drawing.Size(0, 20);
            cmbRegimenReceptor.Visible = false;
            cmbRegimenReceptor.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbRegimenReceptor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            // 
            // grpVentas
            // 
            grpVentas.Location = new System.Drawing.Point(20, 170);
            grpVentas.Name = "grpVentas";
            grpVentas.Size = new System.Drawing.Size(950, 256);
            grpVentas.Text = "Tickets Disponibles (seleccione los tickets a consolidar)";
            grpVentas.Controls.Add(gridControlVentas);
            gridControlVentas.Dock = System.Windows.Forms.DockStyle.Fill;
            gridControlVentas.MainView = gridViewVentas;
            gridControlVentas.Name = "gridControlVentas";
            gridControlVentas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewVentas });
            gridViewVentas.GridControl = gridControlVentas;
            gridViewVentas.Name = "gridViewVentas";
            gridViewVentas.OptionsView.ShowGroupPanel = false;
            gridViewVentas.OptionsView.ShowFooter = true;
            gridViewVentas.OptionsSelection.MultiSelect = true;
            gridViewVentas.OptionsSelection.MultiSelectMode = DevExpress.XtraGrid.Views.Grid.GridMultiSelectMode.CheckBoxRowSelect;
            // 
            // grpFactura
            // 
            grpFactura.Location = new System.Drawing.Point(20, 434);
            grpFactura.Name = "grpFactura";
            grpFactura.Size = new System.Drawing.Size(560, 110);
            grpFactura.Text = TituloFacturaNormal;
            grpFactura.Controls.Add(lblUsoCFDI);
            grpFactura.Controls.Add(cmbUsoCFDI);
            grpFactura.Controls.Add(lblFormaPago);
            grpFactura.Controls.Add(cmbFormaPago);
            grpFactura.Controls.Add(lblLugarExpedicion);
            grpFactura.Controls.Add(txtLugarExpedicion);
            grpFactura.Controls.Add(lblFechaFactura);
            grpFactura.Controls.Add(txtFechaFactura);
            grpFactura.Controls.Add(lblPeriodicidadGlobal);
            grpFactura.Controls.Add(cmbPeriodicidadGlobal);
            lblUsoCFDI.Location = new System.Drawing.Point(15, 33);
            lblUsoCFDI.Text = "Uso CFDI:";
            cmbUsoCFDI.Location = new System.Drawing.Point(80, 30);
            cmbUsoCFDI.Size = new System.Drawing.Size(250, 20);
            cmbUsoCFDI.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbUsoCFDI.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            lblFormaPago.Location = new System.Drawing.Point(15, 58);
            lblFormaPago.Text = "Forma Pago:";
            cmbFormaPago.Location = new System.Drawing.Point(80, 55);
            cmbFormaPago.Size = new System.Drawing.Size(250, 20);
            cmbFormaPago.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbFormaPago.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            lblLugarExpedicion.Location = new System.Drawing.Point(345, 33);
            lblLugarExpedicion.Text = "CP Expedición:";
            txtLugarExpedicion.Location = new System.Drawing.Point(440, 30);
            txtLugarExpedicion.Size = new System.Drawing.Size(100, 20);
            lblFechaFactura.Location = new System.Drawing.Point(345, 58);
            lblFechaFactura.Text = "Fecha:";
            txtFechaFactura.Location = new System.Drawing.Point(440, 55);
            txtFechaFactura.Size = new System.Drawing.Size(100, 20);
            txtFechaFactura.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            txtFechaFactura.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            lblPeriodicidadGlobal.Location = new System.Drawing.Point(345, 87);
            lblPeriodicidadGlobal.Text = "Periodicidad:";
            cmbPeriodicidadGlobal.Location = new System.Drawing.Point(440, 84);
            cmbPeriodicidadGlobal.Size = new System.Drawing.Size(100, 20);
            cmbPeriodicidadGlobal.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbPeriodicidadGlobal.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            // 
            // grpTotales
            // 
            grpTotales.Location = new System.Drawing.Point(600, 434);
            grpTotales.Name = "grpTotales";
            grpTotales.Size = new System.Drawing.Size(370, 110);
            grpTotales.Text = "Totales Consolidados";
            grpTotales.Controls.Add(lblTicketsSeleccionados);
            grpTotales.Controls.Add(txtTicketsSeleccionados);
            grpTotales.Controls.Add(lblSubtotal);
            grpTotales.Controls.Add(txtSubtotal);
            grpTotales.Controls.Add(lblIVA);
            grpTotales.Controls.Add(txtIVA);
            grpTotales.Controls.Add(lblDescuentoLote);
            grpTotales.Controls.Add(txtDescuentoLote);
            grpTotales.Controls.Add(lblTotal);
            grpTotales.Controls.Add(txtTotal);
            lblTicketsSeleccionados.Location = new System.Drawing.Point(15, 33);
            lblTicketsSeleccionados.Text = "Tickets:";
            txtTicketsSeleccionados.Location = new System.Drawing.Point(60, 33);
            txtTicketsSeleccionados.Text = "0";
            txtTicketsSeleccionados.Appearance.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            lblSubtotal.Location = new System.Drawing.Point(100, 33);
            lblSubtotal.Text = "Subtotal:";
            txtSubtotal.Location = new System.Drawing.Point(150, 33);
            txtSubtotal.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            txtSubtotal.Size = new System.Drawing.Size(80, 16);
            txtSubtotal.Text = "$0.00";
            txtSubtotal.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblIVA.Location = new System.Drawing.Point(240, 33);
            lblIVA.Text = "IVA:";
            txtIVA.Location = new System.Drawing.Point(265, 33);
            txtIVA.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            txtIVA.Size = new System.Drawing.Size(80, 16);
            txtIVA.Text = "$0.00";
            txtIVA.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblDescuentoLote.Location = new System.Drawing.Point(15, 60);
            lblDescuentoLote.Name = "lblDescuentoLote";
            lblDescuentoLote.Text = "Descuento pactado:";
            txtDescuentoLote.EditValue = 0m;
            txtDescuentoLote.Location = new System.Drawing.Point(130, 57);
            txtDescuentoLote.Name = "txtDescuentoLote";
            txtDescuentoLote.Properties.Mask.EditMask = "n2";
            txtDescuentoLote.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.Numeric;
            txtDescuentoLote.Size = new System.Drawing.Size(80, 20);
            txtDescuentoLote.ToolTip = "Descuento pactado sobre el lote. Se reparte entre los renglones en proporción a " +
                                        "su importe y el impuesto de cada uno se recalcula sobre su base rebajada, que es" +
                                        " lo que el Anexo 20 exige. No aplica en factura global.";
            lblTotal.Location = new System.Drawing.Point(15, 87);
            lblTotal.Text = "TOTAL:";
            lblTotal.Appearance.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            txtTotal.Location = new System.Drawing.Point(70, 85);
            txtTotal.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            txtTotal.Size = new System.Drawing.Size(140, 20);
            txtTotal.Text = "$0.00";
            txtTotal.Appearance.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold);
            txtTotal.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            // 
            // btnGenerarFactura
            // 
            btnGenerarFactura.Location = new System.Drawing.Point(730, 550);
            btnGenerarFactura.Name = "btnGenerarFactura";
            btnGenerarFactura.Size = new System.Drawing.Size(130, 35);
            btnGenerarFactura.Text = "Generar Factura";
            btnGenerarFactura.Appearance.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            btnGenerarFactura.Click += new System.EventHandler(btnGenerarFactura_Click);
            // 
            // btnCerrar
            // 
            btnCerrar.Location = new System.Drawing.Point(870, 550);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(100, 35);
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += new System.EventHandler(btnCerrar_Click);
            // 
            // lblMensaje
            // 
            lblMensaje.Location = new System.Drawing.Point(20, 560);
            lblMensaje.Name = "lblMensaje";
            lblMensaje.Appearance.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Italic);
            lblMensaje.Appearance.ForeColor = System.Drawing.Color.DarkBlue;
            lblMensaje.Text = "";
            // 
            // FacturacionMultipleFrm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(990, 595);
            Controls.Add(lblTitulo);
            Controls.Add(grpFiltros);
            Controls.Add(grpCliente);
            Controls.Add(grpVentas);
            Controls.Add(grpFactura);
            Controls.Add(grpTotales);
            Controls.Add(btnGenerarFactura);
            Controls.Add(btnCerrar);
            Controls.Add(lblMensaje);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FacturacionMultipleFrm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Facturar varios tickets";
            Load += new System.EventHandler(FacturacionMultipleFrm_Load);
            ((System.ComponentModel.ISupportInitialize)grpFiltros).EndInit();
            grpFiltros.ResumeLayout(false);
            grpFiltros.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dtFechaDesde.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtFechaHasta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtFolioBuscar.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkSoloPendientes.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)grpCliente).EndInit();
            grpCliente.ResumeLayout(false);
            grpCliente.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtClienteNombre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtRFC.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtEmail.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtCP.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbRegimenReceptor.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)grpVentas).EndInit();
            grpVentas.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridControlVentas).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridViewVentas).EndInit();
            ((System.ComponentModel.ISupportInitialize)grpFactura).EndInit();
            grpFactura.ResumeLayout(false);
            grpFactura.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cmbUsoCFDI.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbFormaPago.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtLugarExpedicion.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtFechaFactura.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtFechaFactura.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtDescuentoLote.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbPeriodicidadGlobal.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)grpTotales).EndInit();
            grpTotales.ResumeLayout(false);
            grpTotales.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
