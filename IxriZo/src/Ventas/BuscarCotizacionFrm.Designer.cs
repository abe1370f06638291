namespace IxriZo.Ventas
{
    partial class BuscarCotizacionFrm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblFechaDesde = new DevExpress.XtraEditors.LabelControl();
            this.dtFechaDesde = new DevExpress.XtraEditors.DateEdit();
            this.lblFechaHasta = new DevExpress.XtraEditors.LabelControl();
            this.dtFechaHasta = new DevExpress.XtraEditors.DateEdit();
            this.lblFolio = new DevExpress.XtraEditors.LabelControl();
            this.txtFolio = new DevExpress.XtraEditors.TextEdit();
            this.lblEstado = new DevExpress.XtraEditors.LabelControl();
            this.cmbEstado = new DevExpress.XtraEditors.ComboBoxEdit();
            this.lblCliente = new DevExpress.XtraEditors.LabelControl();
            this.txtCliente = new DevExpress.XtraEditors.TextEdit();
            this.lblTienda = new DevExpress.XtraEditors.LabelControl();
            this.lkeTienda = new DevExpress.XtraEditors.LookUpEdit();
            this.btnBuscar = new DevExpress.XtraEditors.SimpleButton();
            this.btnLimpiar = new DevExpress.XtraEditors.SimpleButton();
            this.btnSeleccionar = new DevExpress.XtraEditors.SimpleButton();
            this.btnEliminar = new DevExpress.XtraEditors.SimpleButton();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this.splitContainerControl1 = new DevExpress.XtraEditors.SplitContainerControl();
            this.gridControlCotizaciones = new DevExpress.XtraGrid.GridControl();
            this.gridViewCotizaciones = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.gridControlDetalle = new DevExpress.XtraGrid.GridControl();
            this.gridViewDetalle = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.lblResultados = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)(this.dtFechaDesde.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtFechaHasta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtFolio.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbEstado.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtCliente.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkeTienda.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1.Panel1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1.Panel2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridControlCotizaciones)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewCotizaciones)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridControlDetalle)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewDetalle)).BeginInit();
            this.SuspendLayout();
            //
            // lblFechaDesde
            //
            this.lblFechaDesde.Location = new System.Drawing.Point(12, 17);
            this.lblFechaDesde.Name = "lblFechaDesde";
            this.lblFechaDesde.Text = "Fecha Desde:";
            //
            // dtFechaDesde
            //
            this.dtFechaDesde.EditValue = null;
            this.dtFechaDesde.Location = new System.Drawing.Point(92, 14);
            this.dtFechaDesde.Name = "dtFechaDesde";
            this.dtFechaDesde.Size = new System.Drawing.Size(120, 20);
            this.dtFechaDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            this.dtFechaDesde.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.dtFechaDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            this.dtFechaDesde.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.dtFechaDesde.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.DateTimeAdvancingCaret;
            this.dtFechaDesde.Properties.Mask.EditMask = "dd/MM/yyyy";
            this.dtFechaDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            //
            // lblFechaHasta
            //
            this.lblFechaHasta.Location = new System.Drawing.Point(222, 17);
            this.lblFechaHasta.Name = "lblFechaHasta";
            this.lblFechaHasta.Text = "Hasta:";
            //
            // dtFechaHasta
            //
            this.dtFechaHasta.EditValue = null;
            this.dtFechaHasta.Location = new System.Drawing.Point(262, 14);
            this.dtFechaHasta.Name = "dtFechaHasta";
            this.dtFechaHasta.Size = new System.Drawing.Size(120, 20);
            this.dtFechaHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            this.dtFechaHasta.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.dtFechaHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            this.dtFechaHasta.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.dtFechaHasta.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.DateTimeAdvancingCaret;
            this.dtFechaHasta.Properties.Mask.EditMask = "dd/MM/yyyy";
            this.dtFechaHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            //
            // lblFolio
            //
            this.lblFolio.Location = new System.Drawing.Point(395, 17);
            this.lblFolio.Name = "lblFolio";
            this.lblFolio.Text = "Folio:";
            //
            // txtFolio
            //
            this.txtFolio.Location = new System.Drawing.Point(430, 14);
            this.txtFolio.Name = "txtFolio";
            this.txtFolio.Size = new System.Drawing.Size(130, 20);
            //
            // lblCliente
            //
            this.lblCliente.Location = new System.Drawing.Point(572, 17);
            this.lblCliente.Name = "lblCliente";
            this.lblCliente.Text = "Cliente:";
            //
            // txtCliente
            //
            this.txtCliente.Location = new System.Drawing.Point(615, 14);
            this.txtCliente.Name = "txtCliente";
            this.txtCliente.Size = new System.Drawing.Size(150, 20);
            //
            // lblEstado
            //
            this.lblEstado.Location = new System.Drawing.Point(778, 17);
            this.lblEstado.Name = "lblEstado";
            this.lblEstado.Text = "Estado:";
            //
            // cmbEstado
            //
            this.cmbEstado.Location = new System.Drawing.Point(820, 14);
            this.cmbEstado.Name = "cmbEstado";
            this.cmbEstado.Size = new System.Drawing.Size(118, 20);
            this.cmbEstado.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbEstado.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            //
            // lblTienda
            //
            this.lblTienda.Location = new System.Drawing.Point(12, 47);
            this.lblTienda.Name = "lblTienda";
            this.lblTienda.Text = "Tienda:";
            //
            // lkeTienda
            //
            this.lkeTienda.Location = new System.Drawing.Point(60, 44);
            this.lkeTienda.Name = "lkeTienda";
            this.lkeTienda.Size = new System.Drawing.Size(270, 20);
            this.lkeTienda.Properties.NullText = "(Todas las tiendas)";
            this.lkeTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            //
            // lblResultados
            //
            this.lblResultados.Location = new System.Drawing.Point(345, 47);
            this.lblResultados.Name = "lblResultados";
            this.lblResultados.Text = "";
            //
            // btnBuscar
            //
            this.btnBuscar.Location = new System.Drawing.Point(12, 74);
            this.btnBuscar.Name = "btnBuscar";
            this.btnBuscar.Size = new System.Drawing.Size(90, 28);
            this.btnBuscar.Text = "Buscar (F5)";
            this.btnBuscar.Click += new System.EventHandler(this.btnBuscar_Click);
            //
            // btnLimpiar
            //
            this.btnLimpiar.Location = new System.Drawing.Point(108, 74);
            this.btnLimpiar.Name = "btnLimpiar";
            this.btnLimpiar.Size = new System.Drawing.Size(90, 28);
            this.btnLimpiar.Text = "Limpiar";
            this.btnLimpiar.Click += new System.EventHandler(this.btnLimpiar_Click);
            //
            // btnSeleccionar
            //
            this.btnSeleccionar.Location = new System.Drawing.Point(580, 74);
            this.btnSeleccionar.Name = "btnSeleccionar";
            this.btnSeleccionar.Size = new System.Drawing.Size(120, 28);
            this.btnSeleccionar.Text = "Seleccionar (Enter)";
            this.btnSeleccionar.Click += new System.EventHandler(this.btnSeleccionar_Click);
            //
            // btnEliminar
            //
            this.btnEliminar.Location = new System.Drawing.Point(710, 74);
            this.btnEliminar.Name = "btnEliminar";
            this.btnEliminar.Size = new System.Drawing.Size(110, 28);
            this.btnEliminar.Text = "Eliminar";
            this.btnEliminar.Click += new System.EventHandler(this.btnEliminar_Click);
            //
            // btnCerrar
            //
            this.btnCerrar.Location = new System.Drawing.Point(830, 74);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(90, 28);
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
            //
            // splitContainerControl1
            //
            this.splitContainerControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top
                | System.Windows.Forms.AnchorStyles.Bottom)
                | System.Windows.Forms.AnchorStyles.Left)
                | System.Windows.Forms.AnchorStyles.Right)));
            this.splitContainerControl1.Location = new System.Drawing.Point(12, 110);
            this.splitContainerControl1.Name = "splitContainerControl1";
            this.splitContainerControl1.Horizontal = false;
            this.splitContainerControl1.Size = new System.Drawing.Size(950, 450);
            this.splitContainerControl1.SplitterPosition = 270;
            this.splitContainerControl1.Panel1.Text = "Cotizaciones";
            this.splitContainerControl1.Panel2.Text = "Artículos de la cotización";
            //
            // gridControlCotizaciones
            //
            this.gridControlCotizaciones.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridControlCotizaciones.MainView = this.gridViewCotizaciones;
            this.gridControlCotizaciones.Name = "gridControlCotizaciones";
            this.gridControlCotizaciones.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
                this.gridViewCotizaciones});
            this.splitContainerControl1.Panel1.Controls.Add(this.gridControlCotizaciones);
            //
            // gridViewCotizaciones
            //
            this.gridViewCotizaciones.GridControl = this.gridControlCotizaciones;
            this.gridViewCotizaciones.Name = "gridViewCotizaciones";
            this.gridViewCotizaciones.OptionsBehavior.Editable = false;
            this.gridViewCotizaciones.OptionsBehavior.ReadOnly = true;
            this.gridViewCotizaciones.OptionsView.ShowGroupPanel = false;
            this.gridViewCotizaciones.OptionsView.ShowFooter = true;
            this.gridViewCotizaciones.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.gridViewCotizaciones_FocusedRowChanged);
            this.gridViewCotizaciones.DoubleClick += new System.EventHandler(this.gridViewCotizaciones_DoubleClick);
            //
            // gridControlDetalle
            //
            this.gridControlDetalle.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridControlDetalle.MainView = this.gridViewDetalle;
            this.gridControlDetalle.Name = "gridControlDetalle";
            this.gridControlDetalle.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
                this.gridViewDetalle});
            this.splitContainerControl1.Panel2.Controls.Add(this.gridControlDetalle);
            //
            // gridViewDetalle
            //
            this.gridViewDetalle.GridControl = this.gridControlDetalle;
            this.gridViewDetalle.Name = "gridViewDetalle";
            this.gridViewDetalle.OptionsBehavior.Editable = false;
            this.gridViewDetalle.OptionsBehavior.ReadOnly = true;
            this.gridViewDetalle.OptionsView.ShowGroupPanel = false;
            //
            // BuscarCotizacionFrm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(975, 572);
            this.Controls.Add(this.lblFechaDesde);
            this.Controls.Add(this.dtFechaDesde);
            this.Controls.Add(this.lblFechaHasta);
            this.Controls.Add(this.dtFechaHasta);
            this.Controls.Add(this.lblFolio);
            this.Controls.Add(this.txtFolio);
            this.Controls.Add(this.lblCliente);
            this.Controls.Add(this.txtCliente);
            this.Controls.Add(this.lblEstado);
            this.Controls.Add(this.cmbEstado);
            this.Controls.Add(this.lblTienda);
            this.Controls.Add(this.lkeTienda);
            this.Controls.Add(this.lblResultados);
            this.Controls.Add(this.btnBuscar);
            this.Controls.Add(this.btnLimpiar);
            this.Controls.Add(this.btnSeleccionar);
            this.Controls.Add(this.btnEliminar);
            this.Controls.Add(this.btnCerrar);
            this.Controls.Add(this.splitContainerControl1);
            this.MinimizeBox = false;
            this.MaximizeBox = true;
            this.Name = "BuscarCotizacionFrm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Buscar Cotización";
            this.Load += new System.EventHandler(this.BuscarCotizacionFrm_Load);
            this.KeyPreview = true;
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.BuscarCotizacionFrm_KeyDown);
            ((System.ComponentModel.ISupportInitialize)(this.dtFechaDesde.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtFechaHasta.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtFolio.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbEstado.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtCliente.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkeTienda.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1.Panel1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1.Panel2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridControlCotizaciones)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewCotizaciones)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridControlDetalle)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewDetalle)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private DevExpress.XtraEditors.LabelControl lblFechaDesde;
        private DevExpress.XtraEditors.DateEdit dtFechaDesde;
        private DevExpress.XtraEditors.LabelControl lblFechaHasta;
        private DevExpress.XtraEditors.DateEdit dtFechaHasta;
        private DevExpress.XtraEditors.LabelControl lblFolio;
        private DevExpress.XtraEditors.TextEdit txtFolio;
        private DevExpress.XtraEditors.LabelControl lblCliente;
        private DevExpress.XtraEditors.TextEdit txtCliente;
        private DevExpress.XtraEditors.LabelControl lblEstado;
        private DevExpress.XtraEditors.ComboBoxEdit cmbEstado;
        private DevExpress.XtraEditors.LabelControl lblTienda;
        private DevExpress.XtraEditors.LookUpEdit lkeTienda;
        private DevExpress.XtraEditors.SimpleButton btnBuscar;
        private DevExpress.XtraEditors.SimpleButton btnLimpiar;
        private DevExpress.XtraEditors.SimpleButton btnSeleccionar;
        private DevExpress.XtraEditors.SimpleButton btnEliminar;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraEditors.LabelControl lblResultados;
        private DevExpress.XtraEditors.SplitContainerControl splitContainerControl1;
        private DevExpress.XtraGrid.GridControl gridControlCotizaciones;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewCotizaciones;
        private DevExpress.XtraGrid.GridControl gridControlDetalle;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewDetalle;
    }
}
