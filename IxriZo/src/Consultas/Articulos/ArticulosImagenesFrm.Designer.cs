namespace IxriZo.Consultas.Articulos
{
    partial class ArticulosImagenesFrm
    {
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraBars.BarManager barManager;
        private DevExpress.XtraBars.BarDockControl barDockTop;
        private DevExpress.XtraBars.BarDockControl barDockBottom;
        private DevExpress.XtraBars.BarDockControl barDockLeft;
        private DevExpress.XtraBars.BarDockControl barDockRight;
        private DevExpress.XtraBars.Bar barToolbar;
        private DevExpress.XtraBars.BarButtonItem btnActualizar;
        private DevExpress.XtraBars.BarButtonItem btnCargarImagen;
        private DevExpress.XtraBars.BarButtonItem btnGestionarFotos;
        private DevExpress.XtraBars.BarButtonItem btnEliminarImagen;
        private DevExpress.XtraBars.BarButtonItem btnCerrar;

        private System.Windows.Forms.FlowLayoutPanel panelFiltro;
        private System.Windows.Forms.Panel celdaBuscar;
        private DevExpress.XtraEditors.LabelControl lblBuscar;
        private DevExpress.XtraEditors.TextEdit txtBuscar;
        private DevExpress.XtraEditors.SimpleButton btnBuscar;
        private DevExpress.XtraEditors.SimpleButton btnLimpiar;

        private DevExpress.XtraEditors.SplitContainerControl splitContainer;
        private DevExpress.XtraGrid.GridControl gridArticulos;
        private DevExpress.XtraGrid.Views.Grid.GridView viewArticulos;

        private DevExpress.XtraEditors.GroupControl grpDetalle;
        private DevExpress.XtraEditors.PictureEdit picImagen;
        private DevExpress.XtraEditors.LabelControl lblSinImagen;
        private DevExpress.XtraEditors.PanelControl panelInfo;
        private DevExpress.XtraEditors.LabelControl lblClaveCaption;  private DevExpress.XtraEditors.LabelControl lblClaveValor;
        private DevExpress.XtraEditors.LabelControl lblNombreCaption; private DevExpress.XtraEditors.LabelControl lblNombreValor;
        private DevExpress.XtraEditors.LabelControl lblDescCaption;   private DevExpress.XtraEditors.LabelControl lblDescValor;
        private DevExpress.XtraEditors.LabelControl lblPrecioCaption;  private DevExpress.XtraEditors.LabelControl lblPrecioValor;
        private DevExpress.XtraEditors.LabelControl lblCostoCaption;   private DevExpress.XtraEditors.LabelControl lblCostoValor;
        private DevExpress.XtraEditors.LabelControl lblUnidadCaption;  private DevExpress.XtraEditors.LabelControl lblUnidadValor;
        private DevExpress.XtraEditors.LabelControl lblFamCaption;     private DevExpress.XtraEditors.LabelControl lblFamValor;
        private DevExpress.XtraEditors.LabelControl lblActivoCaption;  private DevExpress.XtraEditors.LabelControl lblActivoValor;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            this.barManager       = new DevExpress.XtraBars.BarManager(this.components);
            this.barDockTop       = new DevExpress.XtraBars.BarDockControl();
            this.barDockBottom    = new DevExpress.XtraBars.BarDockControl();
            this.barDockLeft      = new DevExpress.XtraBars.BarDockControl();
            this.barDockRight     = new DevExpress.XtraBars.BarDockControl();
            this.barToolbar       = new DevExpress.XtraBars.Bar();
            this.btnActualizar    = new DevExpress.XtraBars.BarButtonItem();
            this.btnCargarImagen  = new DevExpress.XtraBars.BarButtonItem();
            this.btnGestionarFotos= new DevExpress.XtraBars.BarButtonItem();
            this.btnEliminarImagen= new DevExpress.XtraBars.BarButtonItem();
            this.btnCerrar        = new DevExpress.XtraBars.BarButtonItem();

            this.panelFiltro = new System.Windows.Forms.FlowLayoutPanel();
            this.celdaBuscar = new System.Windows.Forms.Panel();
            this.lblBuscar   = new DevExpress.XtraEditors.LabelControl();
            this.txtBuscar   = new DevExpress.XtraEditors.TextEdit();
            this.btnBuscar   = new DevExpress.XtraEditors.SimpleButton();
            this.btnLimpiar  = new DevExpress.XtraEditors.SimpleButton();

            this.splitContainer   = new DevExpress.XtraEditors.SplitContainerControl();
            this.gridArticulos    = new DevExpress.XtraGrid.GridControl();
            this.viewArticulos    = new DevExpress.XtraGrid.Views.Grid.GridView();

            this.grpDetalle    = new DevExpress.XtraEditors.GroupControl();
            this.picImagen     = new DevExpress.XtraEditors.PictureEdit();
            this.lblSinImagen  = new DevExpress.XtraEditors.LabelControl();
            this.panelInfo     = new DevExpress.XtraEditors.PanelControl();
            this.lblClaveCaption  = new DevExpress.XtraEditors.LabelControl(); this.lblClaveValor  = new DevExpress.XtraEditors.LabelControl();
            this.lblNombreCaption = new DevExpress.XtraEditors.LabelControl(); this.lblNombreValor = new DevExpress.XtraEditors.LabelControl();
            this.lblDescCaption   = new DevExpress.XtraEditors.LabelControl(); this.lblDescValor   = new DevExpress.XtraEditors.LabelControl();
            this.lblPrecioCaption = new DevExpress.XtraEditors.LabelControl(); this.lblPrecioValor = new DevExpress.XtraEditors.LabelControl();
            this.lblCostoCaption  = new DevExpress.XtraEditors.LabelControl(); this.lblCostoValor  = new DevExpress.XtraEditors.LabelControl();
            this.lblUnidadCaption = new DevExpress.XtraEditors.LabelControl(); this.lblUnidadValor = new DevExpress.XtraEditors.LabelControl();
            this.lblFamCaption    = new DevExpress.XtraEditors.LabelControl(); this.lblFamValor    = new DevExpress.XtraEditors.LabelControl();
            this.lblActivoCaption = new DevExpress.XtraEditors.LabelControl(); this.lblActivoValor = new DevExpress.XtraEditors.LabelControl();

            ((System.ComponentModel.ISupportInitialize)(this.barManager)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtBuscar.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer)).BeginInit();
            this.splitContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridArticulos)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewArticulos)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpDetalle)).BeginInit();
            this.grpDetalle.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picImagen.Properties)).BeginInit();
            this.panelFiltro.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.panelInfo)).BeginInit();
            this.panelInfo.SuspendLayout();
            this.SuspendLayout();

            // ---- BarManager ----
            this.barManager.Bars.AddRange(new DevExpress.XtraBars.Bar[] { barToolbar });
            this.barManager.DockControls.Add(this.barDockTop);
            this.barManager.DockControls.Add(this.barDockBottom);
            this.barManager.DockControls.Add(this.barDockLeft);
            this.barManager.DockControls.Add(this.barDockRight);
            this.barManager.Form = this;
            this.barManager.Items.AddRange(new DevExpress.XtraBars.BarItem[] {
                this.btnActualizar, this.btnCargarImagen, this.btnGestionarFotos, this.btnEliminarImagen, this.btnCerrar });
            this.barManager.MaxItemId = 5;

            this.barDockTop.CausesValidation = false;    this.barDockTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.barDockBottom.CausesValidation = false; this.barDockBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.barDockLeft.CausesValidation = false;   this.barDockLeft.Dock = System.Windows.Forms.DockStyle.Left;
            this.barDockRight.CausesValidation = false;  this.barDockRight.Dock = System.Windows.Forms.DockStyle.Right;

            this.barToolbar.BarName  = "Herramientas"; this.barToolbar.DockCol = 0; this.barToolbar.DockRow = 0;
            this.barToolbar.DockStyle= DevExpress.XtraBars.BarDockStyle.Standalone; this.barToolbar.Text = "Herramientas";
            this.barToolbar.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[] {
                new DevExpress.XtraBars.LinkPersistInfo(this.btnActualizar),
                new DevExpress.XtraBars.LinkPersistInfo(this.btnCargarImagen, true),
                new DevExpress.XtraBars.LinkPersistInfo(this.btnGestionarFotos),
                new DevExpress.XtraBars.LinkPersistInfo(this.btnEliminarImagen),
                new DevExpress.XtraBars.LinkPersistInfo(this.btnCerrar, true)
            });

            this.btnActualizar.Caption   = "Actualizar"; this.btnActualizar.Id   = 0; this.btnActualizar.Name   = "btnActualizar";
            this.btnCargarImagen.Caption = "Cargar Imagen"; this.btnCargarImagen.Id = 1; this.btnCargarImagen.Name = "btnCargarImagen";
            this.btnGestionarFotos.Caption = "Gestionar fotos (5)"; this.btnGestionarFotos.Id = 4; this.btnGestionarFotos.Name = "btnGestionarFotos";
            this.btnEliminarImagen.Caption = "Eliminar Imagen"; this.btnEliminarImagen.Id = 2; this.btnEliminarImagen.Name = "btnEliminarImagen";
            this.btnCerrar.Caption   = "Cerrar"; this.btnCerrar.Id = 3; this.btnCerrar.Name = "btnCerrar";

            // ---- Filtro ----
            this.panelFiltro.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelFiltro.AutoSize = true;
            this.panelFiltro.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelFiltro.WrapContents = true;
            this.panelFiltro.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this.panelFiltro.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
            this.panelFiltro.MinimumSize = new System.Drawing.Size(0, 42);

            this.lblBuscar.Text = "Buscar:";
            this.lblBuscar.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblBuscar.Location = new System.Drawing.Point(0, 5);
            this.lblBuscar.Size = new System.Drawing.Size(50, 16);
            this.txtBuscar.Location = new System.Drawing.Point(54, 3);
            this.txtBuscar.Size = new System.Drawing.Size(260, 20);

            this.celdaBuscar.Size = new System.Drawing.Size(322, 26);
            this.celdaBuscar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.celdaBuscar.Controls.Add(this.lblBuscar);
            this.celdaBuscar.Controls.Add(this.txtBuscar);

            this.btnBuscar.Text = "Buscar";
            this.btnBuscar.Size = new System.Drawing.Size(80, 26);
            this.btnBuscar.Margin = new System.Windows.Forms.Padding(0, 3, 8, 3);
            this.btnLimpiar.Text = "Limpiar";
            this.btnLimpiar.Size = new System.Drawing.Size(80, 26);
            this.btnLimpiar.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);

            this.panelFiltro.Controls.Add(this.celdaBuscar);
            this.panelFiltro.Controls.Add(this.btnBuscar);
            this.panelFiltro.Controls.Add(this.btnLimpiar);

            // ---- Split ----
            this.splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer.SplitterPosition = 680;
            this.splitContainer.Panel1.Text = "Panel1";
            this.splitContainer.Panel2.Text = "Panel2";

            // Grid izquierdo
            this.gridArticulos.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridArticulos.MainView = this.viewArticulos;
            this.gridArticulos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.viewArticulos });
            this.viewArticulos.GridControl = this.gridArticulos;
            this.viewArticulos.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFullFocus;
            this.viewArticulos.OptionsBehavior.Editable = false;
            this.viewArticulos.OptionsBehavior.ReadOnly = true;
            this.viewArticulos.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.viewArticulos.OptionsView.ShowGroupPanel = true;
            this.viewArticulos.OptionsView.ShowIndicator = false;

            this.splitContainer.Panel1.Controls.Add(this.gridArticulos);

            // Detalle derecho
            this.grpDetalle.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpDetalle.Text = "Detalle del artículo";

            this.picImagen.Dock = System.Windows.Forms.DockStyle.Top;
            this.picImagen.Height = 310;
            this.picImagen.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;

            this.lblSinImagen.Text = "Sin imagen";
            this.lblSinImagen.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblSinImagen.Height = 310;
            this.lblSinImagen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblSinImagen.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lblSinImagen.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblSinImagen.Appearance.ForeColor = System.Drawing.Color.Silver;
            this.lblSinImagen.Appearance.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Italic);
            this.lblSinImagen.Visible = true;

            // Panel info — anclado Fill debajo de la imagen
            this.panelInfo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelInfo.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;

            void SetupRow(DevExpress.XtraEditors.LabelControl cap, DevExpress.XtraEditors.LabelControl val, string texto, int argY, int alto = 22)
            {
                cap.Text = texto;
                cap.Location = new System.Drawing.Point(8, argY);
                cap.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
                cap.Size = new System.Drawing.Size(80, alto);
                cap.Appearance.Font = new System.Drawing.Font("Tahoma", 8.5F, System.Drawing.FontStyle.Bold);

                val.Location = new System.Drawing.Point(90, argY);
                val.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
                val.Size = new System.Drawing.Size(290, alto);
                val.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            }

            int y = 8;
            SetupRow(this.lblClaveCaption,  this.lblClaveValor,  "Clave:",       y); y += 26;
            SetupRow(this.lblNombreCaption, this.lblNombreValor, "Nombre:",      y); y += 26;
            SetupRow(this.lblDescCaption,   this.lblDescValor,   "Descripción:", y, 44); y += 48;
            SetupRow(this.lblPrecioCaption, this.lblPrecioValor, "Precio venta:",y); y += 26;
            SetupRow(this.lblCostoCaption,  this.lblCostoValor,  "Costo:",       y); y += 26;
            SetupRow(this.lblUnidadCaption, this.lblUnidadValor, "Unidad:",      y); y += 26;
            SetupRow(this.lblFamCaption,    this.lblFamValor,    "Familia:",     y); y += 26;
            SetupRow(this.lblActivoCaption, this.lblActivoValor, "Activo:",      y);

            this.panelInfo.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.lblClaveCaption, this.lblClaveValor,
                this.lblNombreCaption, this.lblNombreValor,
                this.lblDescCaption, this.lblDescValor,
                this.lblPrecioCaption, this.lblPrecioValor,
                this.lblCostoCaption, this.lblCostoValor,
                this.lblUnidadCaption, this.lblUnidadValor,
                this.lblFamCaption, this.lblFamValor,
                this.lblActivoCaption, this.lblActivoValor
            });

            this.grpDetalle.Controls.Add(this.panelInfo);
            this.grpDetalle.Controls.Add(this.picImagen);
            this.grpDetalle.Controls.Add(this.lblSinImagen);

            this.splitContainer.Panel2.Controls.Add(this.grpDetalle);
            this.splitContainer.Panel2.AutoScroll = true;

            // Form
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1150, 650);

            this.Controls.Add(this.splitContainer);
            this.Controls.Add(this.panelFiltro);
            this.Controls.Add(this.barDockTop);
            this.Controls.Add(this.barDockBottom);
            this.Controls.Add(this.barDockLeft);
            this.Controls.Add(this.barDockRight);
            this.Name = "ArticulosImagenesFrm";
            this.Text = "Artículos — Imágenes";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;

            ((System.ComponentModel.ISupportInitialize)(this.barManager)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtBuscar.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer)).EndInit();
            this.splitContainer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridArticulos)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewArticulos)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpDetalle)).EndInit();
            this.grpDetalle.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picImagen.Properties)).EndInit();
            this.panelFiltro.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.panelInfo)).EndInit();
            this.panelInfo.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
