namespace IxriZo.Consultas.Articulos
{
    partial class ArticulosCatalogoFrm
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
            this.flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
            this.tlpCeldaCat = new System.Windows.Forms.TableLayoutPanel();
            this.lblCat = new DevExpress.XtraEditors.LabelControl();
            this.cmbCat = new DevExpress.XtraEditors.ComboBoxEdit();
            this.tlpCeldaFam = new System.Windows.Forms.TableLayoutPanel();
            this.lblFam = new DevExpress.XtraEditors.LabelControl();
            this.cmbFam = new DevExpress.XtraEditors.ComboBoxEdit();
            this.tlpCeldaSub = new System.Windows.Forms.TableLayoutPanel();
            this.lblSub = new DevExpress.XtraEditors.LabelControl();
            this.cmbSub = new DevExpress.XtraEditors.ComboBoxEdit();
            this.tlpCeldaBuscar = new System.Windows.Forms.TableLayoutPanel();
            this.lblBuscar = new DevExpress.XtraEditors.LabelControl();
            this.txtBuscar = new DevExpress.XtraEditors.SearchControl();
            this.btnBuscar = new DevExpress.XtraEditors.SimpleButton();
            this.btnLimpiar = new DevExpress.XtraEditors.SimpleButton();
            this.flpCuadricula = new System.Windows.Forms.FlowLayoutPanel();
            this.tlpCeldaAgrupar = new System.Windows.Forms.TableLayoutPanel();
            this.lblAgrupar = new DevExpress.XtraEditors.LabelControl();
            this.cmbAgrupar = new DevExpress.XtraEditors.ComboBoxEdit();
            this.btnCuadricula = new DevExpress.XtraEditors.SimpleButton();
            this.btnExportarPdf = new DevExpress.XtraEditors.SimpleButton();
            this.lblPie = new DevExpress.XtraEditors.LabelControl();
            this.grid = new DevExpress.XtraGrid.GridControl();
            this.view = new DevExpress.XtraGrid.Views.Layout.LayoutView();
            this.repImg = new DevExpress.XtraEditors.Repository.RepositoryItemPictureEdit();
            this.flpFiltros.SuspendLayout();
            this.tlpCeldaCat.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbCat.Properties)).BeginInit();
            this.tlpCeldaFam.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbFam.Properties)).BeginInit();
            this.tlpCeldaSub.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbSub.Properties)).BeginInit();
            this.tlpCeldaBuscar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtBuscar.Properties)).BeginInit();
            this.flpCuadricula.SuspendLayout();
            this.tlpCeldaAgrupar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbAgrupar.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repImg)).BeginInit();
            this.SuspendLayout();
            //
            // flpFiltros
            //
            this.flpFiltros.AutoSize = true;
            this.flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpFiltros.Controls.Add(this.tlpCeldaCat);
            this.flpFiltros.Controls.Add(this.tlpCeldaFam);
            this.flpFiltros.Controls.Add(this.tlpCeldaSub);
            this.flpFiltros.Controls.Add(this.tlpCeldaBuscar);
            this.flpFiltros.Controls.Add(this.btnBuscar);
            this.flpFiltros.Controls.Add(this.btnLimpiar);
            this.flpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpFiltros.Name = "flpFiltros";
            this.flpFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 0);
            this.flpFiltros.TabIndex = 0;
            //
            // tlpCeldaCat
            //
            this.tlpCeldaCat.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaCat.AutoSize = true;
            this.tlpCeldaCat.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaCat.ColumnCount = 2;
            this.tlpCeldaCat.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaCat.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaCat.Controls.Add(this.lblCat, 0, 0);
            this.tlpCeldaCat.Controls.Add(this.cmbCat, 1, 0);
            this.tlpCeldaCat.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaCat.Name = "tlpCeldaCat";
            this.tlpCeldaCat.RowCount = 1;
            this.tlpCeldaCat.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaCat.TabIndex = 0;
            //
            // lblCat
            //
            this.lblCat.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblCat.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblCat.Name = "lblCat";
            this.lblCat.TabIndex = 0;
            this.lblCat.Text = "Categoría:";
            //
            // cmbCat
            //
            this.cmbCat.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.cmbCat.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.cmbCat.Name = "cmbCat";
            this.cmbCat.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cmbCat.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbCat.Size = new System.Drawing.Size(150, 20);
            this.cmbCat.TabIndex = 1;
            this.cmbCat.SelectedIndexChanged += new System.EventHandler(this.cmbCat_SelectedIndexChanged);
            //
            // tlpCeldaFam
            //
            this.tlpCeldaFam.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaFam.AutoSize = true;
            this.tlpCeldaFam.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaFam.ColumnCount = 2;
            this.tlpCeldaFam.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaFam.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaFam.Controls.Add(this.lblFam, 0, 0);
            this.tlpCeldaFam.Controls.Add(this.cmbFam, 1, 0);
            this.tlpCeldaFam.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaFam.Name = "tlpCeldaFam";
            this.tlpCeldaFam.RowCount = 1;
            this.tlpCeldaFam.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaFam.TabIndex = 1;
            //
            // lblFam
            //
            this.lblFam.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblFam.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblFam.Name = "lblFam";
            this.lblFam.TabIndex = 0;
            this.lblFam.Text = "Familia:";
            //
            // cmbFam
            //
            this.cmbFam.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.cmbFam.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.cmbFam.Name = "cmbFam";
            this.cmbFam.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cmbFam.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbFam.Size = new System.Drawing.Size(155, 20);
            this.cmbFam.TabIndex = 1;
            this.cmbFam.SelectedIndexChanged += new System.EventHandler(this.cmbFam_SelectedIndexChanged);
            //
            // tlpCeldaSub
            //
            this.tlpCeldaSub.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaSub.AutoSize = true;
            this.tlpCeldaSub.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaSub.ColumnCount = 2;
            this.tlpCeldaSub.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaSub.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaSub.Controls.Add(this.lblSub, 0, 0);
            this.tlpCeldaSub.Controls.Add(this.cmbSub, 1, 0);
            this.tlpCeldaSub.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaSub.Name = "tlpCeldaSub";
            this.tlpCeldaSub.RowCount = 1;
            this.tlpCeldaSub.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaSub.TabIndex = 2;
            //
            // lblSub
            //
            this.lblSub.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblSub.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblSub.Name = "lblSub";
            this.lblSub.TabIndex = 0;
            this.lblSub.Text = "Subfamilia:";
            //
            // cmbSub
            //
            this.cmbSub.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.cmbSub.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.cmbSub.Name = "cmbSub";
            this.cmbSub.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cmbSub.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbSub.Size = new System.Drawing.Size(155, 20);
            this.cmbSub.TabIndex = 1;
            //
            // tlpCeldaBuscar
            //
            this.tlpCeldaBuscar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaBuscar.AutoSize = true;
            this.tlpCeldaBuscar.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaBuscar.ColumnCount = 2;
            this.tlpCeldaBuscar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaBuscar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaBuscar.Controls.Add(this.lblBuscar, 0, 0);
            this.tlpCeldaBuscar.Controls.Add(this.txtBuscar, 1, 0);
            this.tlpCeldaBuscar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaBuscar.Name = "tlpCeldaBuscar";
            this.tlpCeldaBuscar.RowCount = 1;
            this.tlpCeldaBuscar.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaBuscar.TabIndex = 3;
            //
            // lblBuscar
            //
            this.lblBuscar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblBuscar.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblBuscar.Name = "lblBuscar";
            this.lblBuscar.TabIndex = 0;
            this.lblBuscar.Text = "Buscar:";
            //
            // txtBuscar
            //
            this.txtBuscar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.txtBuscar.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.txtBuscar.Name = "txtBuscar";
            this.txtBuscar.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Repository.ClearButton(),
                new DevExpress.XtraEditors.Repository.SearchButton()});
            this.txtBuscar.Properties.NullValuePrompt = "Clave, nombre o descripción";
            this.txtBuscar.Size = new System.Drawing.Size(200, 20);
            this.txtBuscar.TabIndex = 1;
            this.txtBuscar.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtBuscar_KeyDown);
            //
            // btnBuscar
            //
            this.btnBuscar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnBuscar.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.btnBuscar.Name = "btnBuscar";
            this.btnBuscar.Size = new System.Drawing.Size(90, 28);
            this.btnBuscar.TabIndex = 4;
            this.btnBuscar.Text = "Buscar";
            this.btnBuscar.Click += new System.EventHandler(this.btnBuscar_Click);
            //
            // btnLimpiar
            //
            this.btnLimpiar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnLimpiar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.btnLimpiar.Name = "btnLimpiar";
            this.btnLimpiar.Size = new System.Drawing.Size(90, 28);
            this.btnLimpiar.TabIndex = 5;
            this.btnLimpiar.Text = "Limpiar";
            this.btnLimpiar.Click += new System.EventHandler(this.btnLimpiar_Click);
            //
            // flpCuadricula
            //
            this.flpCuadricula.AutoSize = true;
            this.flpCuadricula.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpCuadricula.Controls.Add(this.tlpCeldaAgrupar);
            this.flpCuadricula.Controls.Add(this.btnCuadricula);
            this.flpCuadricula.Controls.Add(this.btnExportarPdf);
            this.flpCuadricula.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpCuadricula.Name = "flpCuadricula";
            this.flpCuadricula.Padding = new System.Windows.Forms.Padding(6, 0, 6, 4);
            this.flpCuadricula.TabIndex = 1;
            //
            // tlpCeldaAgrupar
            //
            this.tlpCeldaAgrupar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaAgrupar.AutoSize = true;
            this.tlpCeldaAgrupar.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaAgrupar.ColumnCount = 2;
            this.tlpCeldaAgrupar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaAgrupar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaAgrupar.Controls.Add(this.lblAgrupar, 0, 0);
            this.tlpCeldaAgrupar.Controls.Add(this.cmbAgrupar, 1, 0);
            this.tlpCeldaAgrupar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaAgrupar.Name = "tlpCeldaAgrupar";
            this.tlpCeldaAgrupar.RowCount = 1;
            this.tlpCeldaAgrupar.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaAgrupar.TabIndex = 0;
            //
            // lblAgrupar
            //
            this.lblAgrupar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblAgrupar.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblAgrupar.Name = "lblAgrupar";
            this.lblAgrupar.TabIndex = 0;
            this.lblAgrupar.Text = "Agrupar por:";
            //
            // cmbAgrupar
            //
            this.cmbAgrupar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.cmbAgrupar.EditValue = "Categoría";
            this.cmbAgrupar.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.cmbAgrupar.Name = "cmbAgrupar";
            this.cmbAgrupar.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cmbAgrupar.Properties.Items.AddRange(new object[] {
                "Categoría",
                "Familia",
                "Subfamilia"});
            this.cmbAgrupar.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbAgrupar.Size = new System.Drawing.Size(120, 20);
            this.cmbAgrupar.TabIndex = 1;
            //
            // btnCuadricula
            //
            this.btnCuadricula.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnCuadricula.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.btnCuadricula.Name = "btnCuadricula";
            this.btnCuadricula.Size = new System.Drawing.Size(130, 28);
            this.btnCuadricula.TabIndex = 1;
            this.btnCuadricula.Text = "Cuadrícula (PDF)";
            this.btnCuadricula.Click += new System.EventHandler(this.btnCuadricula_Click);
            //
            // btnExportarPdf
            //
            this.btnExportarPdf.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnExportarPdf.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.btnExportarPdf.Name = "btnExportarPdf";
            this.btnExportarPdf.Size = new System.Drawing.Size(110, 28);
            this.btnExportarPdf.TabIndex = 2;
            this.btnExportarPdf.Text = "Exportar PDF";
            this.btnExportarPdf.Click += new System.EventHandler(this.btnExportarPdf_Click);
            //
            // lblPie
            //
            this.lblPie.Appearance.Options.UseTextOptions = true;
            this.lblPie.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblPie.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblPie.Name = "lblPie";
            this.lblPie.Padding = new System.Windows.Forms.Padding(10, 5, 10, 5);
            this.lblPie.TabIndex = 3;
            this.lblPie.Text = TextoInicial;
            //
            // grid
            //
            this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grid.MainView = this.view;
            this.grid.Name = "grid";
            this.grid.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
                this.repImg});
            this.grid.TabIndex = 2;
            this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
                this.view});
            //
            // view
            //
            this.view.CardMinSize = new System.Drawing.Size(210, 260);
            this.view.GridControl = this.grid;
            this.view.Name = "view";
            this.view.OptionsBehavior.Editable = false;
            this.view.OptionsFind.AlwaysVisible = true;
            this.view.OptionsFind.FindMode = DevExpress.XtraEditors.FindMode.Always;
            this.view.OptionsFind.HighlightFindResults = true;
            this.view.OptionsFind.ShowCloseButton = false;
            this.view.OptionsView.ShowCardCaption = false;
            this.view.OptionsView.ShowCardExpandButton = false;
            this.view.OptionsView.ViewMode = DevExpress.XtraGrid.Views.Layout.LayoutViewMode.MultiColumn;
            //
            // repImg
            //
            this.repImg.Name = "repImg";
            this.repImg.ShowMenu = false;
            this.repImg.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
            //
            // ArticulosCatalogoFrm
            //
            this.ClientSize = new System.Drawing.Size(1100, 680);
            this.Controls.Add(this.grid);
            this.Controls.Add(this.lblPie);
            this.Controls.Add(this.flpCuadricula);
            this.Controls.Add(this.flpFiltros);
            this.KeyPreview = true;
            this.Name = "ArticulosCatalogoFrm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Catálogo de Artículos";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ArticulosCatalogoFrm_FormClosed);
            this.Load += new System.EventHandler(this.ArticulosCatalogoFrm_Load);
            this.flpFiltros.ResumeLayout(false);
            this.flpFiltros.PerformLayout();
            this.tlpCeldaCat.ResumeLayout(false);
            this.tlpCeldaCat.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbCat.Properties)).EndInit();
            this.tlpCeldaFam.ResumeLayout(false);
            this.tlpCeldaFam.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbFam.Properties)).EndInit();
            this.tlpCeldaSub.ResumeLayout(false);
            this.tlpCeldaSub.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbSub.Properties)).EndInit();
            this.tlpCeldaBuscar.ResumeLayout(false);
            this.tlpCeldaBuscar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtBuscar.Properties)).EndInit();
            this.flpCuadricula.ResumeLayout(false);
            this.flpCuadricula.PerformLayout();
            this.tlpCeldaAgrupar.ResumeLayout(false);
            this.tlpCeldaAgrupar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbAgrupar.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repImg)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.FlowLayoutPanel flpFiltros;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaCat;
        private DevExpress.XtraEditors.LabelControl lblCat;
        private DevExpress.XtraEditors.ComboBoxEdit cmbCat;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaFam;
        private DevExpress.XtraEditors.LabelControl lblFam;
        private DevExpress.XtraEditors.ComboBoxEdit cmbFam;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaSub;
        private DevExpress.XtraEditors.LabelControl lblSub;
        private DevExpress.XtraEditors.ComboBoxEdit cmbSub;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaBuscar;
        private DevExpress.XtraEditors.LabelControl lblBuscar;
        private DevExpress.XtraEditors.SearchControl txtBuscar;
        private DevExpress.XtraEditors.SimpleButton btnBuscar;
        private DevExpress.XtraEditors.SimpleButton btnLimpiar;
        private System.Windows.Forms.FlowLayoutPanel flpCuadricula;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaAgrupar;
        private DevExpress.XtraEditors.LabelControl lblAgrupar;
        private DevExpress.XtraEditors.ComboBoxEdit cmbAgrupar;
        private DevExpress.XtraEditors.SimpleButton btnCuadricula;
        private DevExpress.XtraEditors.SimpleButton btnExportarPdf;
        private DevExpress.XtraEditors.LabelControl lblPie;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Layout.LayoutView view;
        private DevExpress.XtraEditors.Repository.RepositoryItemPictureEdit repImg;
    }
}
