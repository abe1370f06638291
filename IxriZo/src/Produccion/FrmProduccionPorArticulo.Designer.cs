namespace IxriZo.Produccion
{
    partial class FrmProduccionPorArticulo
    {
        /// <summary>
        /// Variable del diseñador necesaria.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private DevExpress.XtraGrid.GridControl gridArticulos;
        private DevExpress.XtraGrid.Views.Grid.GridView gvArticulos;
        private DevExpress.XtraGrid.Columns.GridColumn colClave;
        private DevExpress.XtraGrid.Columns.GridColumn colArticulo;
        private DevExpress.XtraGrid.Columns.GridColumn colCantidad;
        private DevExpress.XtraGrid.Columns.GridColumn colUnidad;
        private DevExpress.XtraGrid.Columns.GridColumn colDocumentos;
        private DevExpress.XtraGrid.Columns.GridColumn colCosto;
        private DevExpress.XtraGrid.Columns.GridColumn colCostoUnitario;

        private DevExpress.XtraEditors.LabelControl lblResumen;

        /// <summary>
        /// Limpiar los recursos que se estén usando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben desechar; false en caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        /// <summary>
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido de este método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            gridArticulos = new DevExpress.XtraGrid.GridControl();
            gvArticulos = new DevExpress.XtraGrid.Views.Grid.GridView();
            colClave = new DevExpress.XtraGrid.Columns.GridColumn();
            colArticulo = new DevExpress.XtraGrid.Columns.GridColumn();
            colCantidad = new DevExpress.XtraGrid.Columns.GridColumn();
            colUnidad = new DevExpress.XtraGrid.Columns.GridColumn();
            colDocumentos = new DevExpress.XtraGrid.Columns.GridColumn();
            colCosto = new DevExpress.XtraGrid.Columns.GridColumn();
            colCostoUnitario = new DevExpress.XtraGrid.Columns.GridColumn();
            lblResumen = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)gridArticulos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gvArticulos).BeginInit();
            SuspendLayout();
            // 
            // gridArticulos
            // 
            gridArticulos.Dock = System.Windows.Forms.DockStyle.Fill;
            gridArticulos.MainView = gvArticulos;
            gridArticulos.Name = "gridArticulos";
            gridArticulos.TabIndex = 0;
            gridArticulos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvArticulos });
            // 
            // gvArticulos
            // 
            gvArticulos.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colClave, colArticulo, colCantidad, colUnidad, colDocumentos, colCosto, colCostoUnitario });
            gvArticulos.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFullFocus;
            gvArticulos.GridControl = gridArticulos;
            gvArticulos.Name = "gvArticulos";
            gvArticulos.OptionsBehavior.Editable = false;
            gvArticulos.OptionsBehavior.ReadOnly = true;
            gvArticulos.OptionsSelection.EnableAppearanceFocusedCell = false;
            gvArticulos.OptionsView.ShowFooter = true;
            gvArticulos.OptionsView.ShowGroupPanel = true;
            gvArticulos.CustomDrawEmptyForeground += gv_CustomDrawEmptyForeground;
            // 
            // colClave
            // 
            colClave.Caption = "Clave";
            colClave.FieldName = "Clave";
            colClave.Name = "colClave";
            colClave.Visible = true;
            colClave.VisibleIndex = 0;
            colClave.Width = 110;
            // 
            // colArticulo
            // 
            colArticulo.Caption = "Producto terminado";
            colArticulo.FieldName = "Articulo";
            colArticulo.Name = "colArticulo";
            colArticulo.Visible = true;
            colArticulo.VisibleIndex = 1;
            colArticulo.Width = 260;
            // 
            // colCantidad
            // 
            colCantidad.Caption = "Cantidad producida";
            colCantidad.FieldName = "Cantidad";
            colCantidad.Name = "colCantidad";
            colCantidad.Visible = true;
            colCantidad.VisibleIndex = 2;
            colCantidad.Width = 120;
            // 
            // colUnidad
            // 
            colUnidad.Caption = "Unidad";
            colUnidad.FieldName = "Unidad";
            colUnidad.Name = "colUnidad";
            colUnidad.Visible = true;
            colUnidad.VisibleIndex = 3;
            colUnidad.Width = 70;
            // 
            // colDocumentos
            // 
            colDocumentos.Caption = "Documentos";
            colDocumentos.FieldName = "Documentos";
            colDocumentos.Name = "colDocumentos";
            colDocumentos.Visible = true;
            colDocumentos.VisibleIndex = 4;
            colDocumentos.Width = 90;
            // 
            // colCosto
            // 
            colCosto.Caption = "Costo total";
            colCosto.FieldName = "Costo";
            colCosto.Name = "colCosto";
            colCosto.Visible = true;
            colCosto.VisibleIndex = 5;
            colCosto.Width = 120;
            // 
            // colCostoUnitario
            // 
            colCostoUnitario.Caption = "Costo unitario promedio";
            colCostoUnitario.FieldName = "CostoUnitario";
            colCostoUnitario.Name = "colCostoUnitario";
            colCostoUnitario.Visible = true;
            colCostoUnitario.VisibleIndex = 6;
            colCostoUnitario.Width = 140;
            // 
            // lblResumen
            // 
            lblResumen.Appearance.Options.UseTextOptions = true;
            lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblResumen.Dock = System.Windows.Forms.DockStyle.Bottom;
            lblResumen.Name = "lblResumen";
            lblResumen.Padding = new System.Windows.Forms.Padding(10, 5, 10, 5);
            lblResumen.TabIndex = 1;
            lblResumen.Text = "Elija los filtros y presione Consultar.";
            // 
            // FrmProduccionPorArticulo
            // 
            ClientSize = new System.Drawing.Size(1180, 640);
            Controls.Add(gridArticulos);
            Controls.Add(lblResumen);
            Name = "FrmProduccionPorArticulo";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Producción por artículo";
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            Load += FrmProduccionPorArticulo_Load;
            ((System.ComponentModel.ISupportInitialize)gridArticulos).EndInit();
            ((System.ComponentModel.ISupportInitialize)gvArticulos).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
