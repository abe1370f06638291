namespace IxriZo.Consultas.Compras
{
    partial class OrdenesCompraPorTiendaProveedorFrm
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            flpResumen = new System.Windows.Forms.FlowLayoutPanel();
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            colProveedor = new DevExpress.XtraGrid.Columns.GridColumn();
            colClave = new DevExpress.XtraGrid.Columns.GridColumn();
            colArticulo = new DevExpress.XtraGrid.Columns.GridColumn();
            colCodigoProveedor = new DevExpress.XtraGrid.Columns.GridColumn();
            colUnidad = new DevExpress.XtraGrid.Columns.GridColumn();
            colCantidad = new DevExpress.XtraGrid.Columns.GridColumn();
            colPrecio = new DevExpress.XtraGrid.Columns.GridColumn();
            colImporte = new DevExpress.XtraGrid.Columns.GridColumn();
            colOrdenes = new DevExpress.XtraGrid.Columns.GridColumn();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            SuspendLayout();
            //
            // flpResumen
            //
            flpResumen.AutoSize = true;
            flpResumen.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpResumen.Dock = System.Windows.Forms.DockStyle.Top;
            flpResumen.Location = new System.Drawing.Point(0, 0);
            flpResumen.Name = "flpResumen";
            flpResumen.Padding = new System.Windows.Forms.Padding(8, 8, 8, 4);
            flpResumen.Size = new System.Drawing.Size(1000, 12);
            flpResumen.TabIndex = 1;
            flpResumen.Visible = false;
            //
            // gridControl1
            //
            gridControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            gridControl1.Location = new System.Drawing.Point(0, 12);
            gridControl1.MainView = gridView1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new System.Drawing.Size(1000, 588);
            gridControl1.TabIndex = 0;
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });
            //
            // gridView1
            //
            gridView1.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colProveedor, colClave, colArticulo, colCodigoProveedor, colUnidad, colCantidad, colPrecio, colImporte, colOrdenes });
            gridView1.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFullFocus;
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.OptionsBehavior.AutoExpandAllGroups = true;
            gridView1.OptionsBehavior.AutoPopulateColumns = false;
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsPrint.ExpandAllGroups = true;
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ColumnAutoWidth = false;
            gridView1.OptionsView.GroupFooterShowMode = DevExpress.XtraGrid.Views.Grid.GroupFooterShowMode.VisibleAlways;
            gridView1.OptionsView.ShowFooter = true;
            gridView1.OptionsView.ShowGroupPanel = false;
            gridView1.OptionsView.ShowIndicator = false;
            //
            // colProveedor
            //
            colProveedor.Caption = "Proveedor";
            colProveedor.FieldName = "Proveedor";
            colProveedor.Name = "colProveedor";
            colProveedor.Visible = true;
            colProveedor.VisibleIndex = 0;
            colProveedor.GroupIndex = 0;
            //
            // colClave
            //
            colClave.Caption = "Clave";
            colClave.FieldName = "Clave";
            colClave.Fixed = DevExpress.XtraGrid.Columns.FixedStyle.Left;
            colClave.Name = "colClave";
            colClave.Visible = true;
            colClave.VisibleIndex = 0;
            //
            // colArticulo
            //
            colArticulo.Caption = "Artículo";
            colArticulo.FieldName = "Articulo";
            colArticulo.Fixed = DevExpress.XtraGrid.Columns.FixedStyle.Left;
            colArticulo.Name = "colArticulo";
            colArticulo.Visible = true;
            colArticulo.VisibleIndex = 1;
            //
            // colCodigoProveedor
            //
            colCodigoProveedor.Caption = "Código del proveedor";
            colCodigoProveedor.FieldName = "CodigoProveedor";
            colCodigoProveedor.Name = "colCodigoProveedor";
            colCodigoProveedor.ToolTip = "La clave con la que el proveedor conoce el artículo (ficha del artículo, proveedores).";
            colCodigoProveedor.Visible = true;
            colCodigoProveedor.VisibleIndex = 2;
            //
            // colUnidad
            //
            colUnidad.Caption = "Unidad";
            colUnidad.FieldName = "Unidad";
            colUnidad.Name = "colUnidad";
            colUnidad.Visible = true;
            colUnidad.VisibleIndex = 3;
            //
            // colCantidad
            //
            colCantidad.Caption = "Total a pedir";
            colCantidad.FieldName = "Cantidad";
            colCantidad.Name = "colCantidad";
            colCantidad.ToolTip = "Lo que se le pide al proveedor: la suma de lo que pidieron todas las tiendas.";
            colCantidad.Visible = true;
            colCantidad.VisibleIndex = 4;
            //
            // colPrecio
            //
            colPrecio.Caption = "Precio";
            colPrecio.FieldName = "Precio";
            colPrecio.Name = "colPrecio";
            colPrecio.ToolTip = "El precio de las órdenes (importe ÷ cantidad). En ámbar, las tiendas capturaron precios distintos.";
            colPrecio.Visible = true;
            colPrecio.VisibleIndex = 5;
            //
            // colImporte
            //
            colImporte.Caption = "Importe";
            colImporte.FieldName = "Importe";
            colImporte.Name = "colImporte";
            colImporte.ToolTip = "La suma de los importes de las órdenes, sin impuestos: la orden de compra no calcula IVA.";
            colImporte.Visible = true;
            colImporte.VisibleIndex = 6;
            //
            // colOrdenes
            //
            colOrdenes.Caption = "Órdenes de compra";
            colOrdenes.FieldName = "Ordenes";
            colOrdenes.Name = "colOrdenes";
            colOrdenes.ToolTip = "Los folios de las órdenes de las que sale el renglón.";
            colOrdenes.Visible = true;
            colOrdenes.VisibleIndex = 7;
            //
            // OrdenesCompraPorTiendaProveedorFrm
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1000, 600);
            Controls.Add(gridControl1);
            Controls.Add(flpResumen);
            Name = "OrdenesCompraPorTiendaProveedorFrm";
            Text = "Órdenes de compra por tienda y proveedor";
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            Load += OrdenesCompraPorTiendaProveedorFrm_Load;
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel flpResumen;
        private DevExpress.XtraGrid.GridControl gridControl1;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
        private DevExpress.XtraGrid.Columns.GridColumn colProveedor;
        private DevExpress.XtraGrid.Columns.GridColumn colClave;
        private DevExpress.XtraGrid.Columns.GridColumn colArticulo;
        private DevExpress.XtraGrid.Columns.GridColumn colCodigoProveedor;
        private DevExpress.XtraGrid.Columns.GridColumn colUnidad;
        private DevExpress.XtraGrid.Columns.GridColumn colCantidad;
        private DevExpress.XtraGrid.Columns.GridColumn colPrecio;
        private DevExpress.XtraGrid.Columns.GridColumn colImporte;
        private DevExpress.XtraGrid.Columns.GridColumn colOrdenes;
    }
}
