namespace IxriZo.Restaurante
{
    public sealed partial class ZonasFrm
    {
        private System.ComponentModel.IContainer components = null;

        // El selector de tienda. Sólo se enseña si la base lleva tiendas
        // (ver _conTienda); _selectorLeido indica si se pudo llenar.
        private System.Windows.Forms.FlowLayoutPanel pnlTienda;
        private DevExpress.XtraEditors.LabelControl lblTienda;
        private DevExpress.XtraEditors.ComboBoxEdit cboTienda;

        private System.Windows.Forms.FlowLayoutPanel pnlBarra;
        private DevExpress.XtraEditors.SimpleButton btnNueva;
        private DevExpress.XtraEditors.SimpleButton btnEditar;
        private DevExpress.XtraEditors.SimpleButton btnBorrar;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;

        private DevExpress.XtraGrid.GridControl gridZonas;
        private DevExpress.XtraGrid.Views.Grid.GridView viewZonas;

        private DevExpress.XtraEditors.LabelControl lblPie;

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
            this.pnlTienda = new System.Windows.Forms.FlowLayoutPanel();
            this.lblTienda = new DevExpress.XtraEditors.LabelControl();
            this.cboTienda = new DevExpress.XtraEditors.ComboBoxEdit();
            this.pnlBarra = new System.Windows.Forms.FlowLayoutPanel();
            this.btnNueva = new DevExpress.XtraEditors.SimpleButton();
            this.btnEditar = new DevExpress.XtraEditors.SimpleButton();
            this.btnBorrar = new DevExpress.XtraEditors.SimpleButton();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this.gridZonas = new DevExpress.XtraGrid.GridControl();
            this.viewZonas = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.lblPie = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)this.cboTienda.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.gridZonas).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.viewZonas).BeginInit();
            this.pnlTienda.SuspendLayout();
            this.pnlBarra.SuspendLayout();
            this.SuspendLayout();
            //
            // pnlTienda  (arriba del todo; se enseña/esconde al llenar el selector)
            //
            this.pnlTienda.AutoSize = true;
            this.pnlTienda.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.pnlTienda.Controls.Add(this.lblTienda);
            this.pnlTienda.Controls.Add(this.cboTienda);
            this.pnlTienda.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTienda.Location = new System.Drawing.Point(0, 0);
            this.pnlTienda.Name = "pnlTienda";
            this.pnlTienda.Padding = new System.Windows.Forms.Padding(6, 6, 6, 0);
            this.pnlTienda.Size = new System.Drawing.Size(560, 35);
            this.pnlTienda.TabIndex = 0;
            this.pnlTienda.WrapContents = false;
            //
            // lblTienda
            //
            this.lblTienda.Location = new System.Drawing.Point(9, 14);
            this.lblTienda.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
            this.lblTienda.Name = "lblTienda";
            this.lblTienda.Size = new System.Drawing.Size(38, 13);
            this.lblTienda.TabIndex = 0;
            this.lblTienda.Text = "Tienda:";
            //
            // cboTienda
            //
            this.cboTienda.Location = new System.Drawing.Point(53, 11);
            this.cboTienda.Margin = new System.Windows.Forms.Padding(3, 5, 3, 4);
            this.cboTienda.Name = "cboTienda";
            this.cboTienda.Properties.Buttons.AddRange(
                new DevExpress.XtraEditors.Controls.EditorButton[]
                {
                    new DevExpress.XtraEditors.Controls.EditorButton(
                        DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
                });
            this.cboTienda.Properties.TextEditStyle =
                DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cboTienda.Size = new System.Drawing.Size(260, 20);
            this.cboTienda.TabIndex = 1;
            this.cboTienda.SelectedIndexChanged += new System.EventHandler(this.cboTienda_SelectedIndexChanged);
            //
            // pnlBarra  (Nueva · Editar · Borrar · Cerrar)
            //
            this.pnlBarra.AutoSize = true;
            this.pnlBarra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.pnlBarra.Controls.Add(this.btnNueva);
            this.pnlBarra.Controls.Add(this.btnEditar);
            this.pnlBarra.Controls.Add(this.btnBorrar);
            this.pnlBarra.Controls.Add(this.btnCerrar);
            this.pnlBarra.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlBarra.Location = new System.Drawing.Point(0, 35);
            this.pnlBarra.Name = "pnlBarra";
            this.pnlBarra.Padding = new System.Windows.Forms.Padding(6, 2, 6, 2);
            this.pnlBarra.Size = new System.Drawing.Size(560, 42);
            this.pnlBarra.TabIndex = 1;
            //
            // btnNueva
            //
            this.btnNueva.Location = new System.Drawing.Point(9, 5);
            this.btnNueva.Name = "btnNueva";
            this.btnNueva.Size = new System.Drawing.Size(110, 32);
            this.btnNueva.TabIndex = 0;
            this.btnNueva.Text = "Nueva zona";
            this.btnNueva.Click += new System.EventHandler(this.btnNueva_Click);
            //
            // btnEditar
            //
            this.btnEditar.Location = new System.Drawing.Point(125, 5);
            this.btnEditar.Name = "btnEditar";
            this.btnEditar.Size = new System.Drawing.Size(90, 32);
            this.btnEditar.TabIndex = 1;
            this.btnEditar.Text = "Editar";
            this.btnEditar.Click += new System.EventHandler(this.btnEditar_Click);
            //
            // btnBorrar
            //
            this.btnBorrar.Location = new System.Drawing.Point(221, 5);
            this.btnBorrar.Name = "btnBorrar";
            this.btnBorrar.Size = new System.Drawing.Size(90, 32);
            this.btnBorrar.TabIndex = 2;
            this.btnBorrar.Text = "Borrar";
            this.btnBorrar.Click += new System.EventHandler(this.btnBorrar_Click);
            //
            // btnCerrar
            //
            this.btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCerrar.Location = new System.Drawing.Point(317, 5);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(90, 32);
            this.btnCerrar.TabIndex = 3;
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
            //
            // gridZonas
            //
            this.gridZonas.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridZonas.Location = new System.Drawing.Point(0, 77);
            this.gridZonas.MainView = this.viewZonas;
            this.gridZonas.Name = "gridZonas";
            this.gridZonas.Size = new System.Drawing.Size(560, 281);
            this.gridZonas.TabIndex = 2;
            this.gridZonas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[]
            {
                this.viewZonas
            });
            //
            // viewZonas
            //
            this.viewZonas.GridControl = this.gridZonas;
            this.viewZonas.Name = "viewZonas";
            this.viewZonas.OptionsBehavior.Editable = false;
            this.viewZonas.OptionsSelection.MultiSelect = false;
            this.viewZonas.OptionsView.ShowGroupPanel = false;
            this.viewZonas.DoubleClick += new System.EventHandler(this.viewZonas_DoubleClick);
            //
            // lblPie  (conteo · qué tienda es)
            //
            this.lblPie.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblPie.Appearance.Options.UseTextOptions = true;
            this.lblPie.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblPie.Location = new System.Drawing.Point(0, 358);
            this.lblPie.Name = "lblPie";
            this.lblPie.Padding = new System.Windows.Forms.Padding(12, 6, 12, 8);
            this.lblPie.Size = new System.Drawing.Size(560, 42);
            this.lblPie.TabIndex = 3;
            this.lblPie.Text = "Las zonas de la tienda elegida.";
            //
            // ZonasFrm
            //
            this.CancelButton = this.btnCerrar;
            this.ClientSize = new System.Drawing.Size(560, 400);
            this.Controls.Add(this.gridZonas);
            this.Controls.Add(this.lblPie);
            this.Controls.Add(this.pnlBarra);
            this.Controls.Add(this.pnlTienda);
            this.MinimumSize = new System.Drawing.Size(420, 320);
            this.Name = "ZonasFrm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Catálogo de Zonas";
            this.Load += new System.EventHandler(this.ZonasFrm_Load);
            ((System.ComponentModel.ISupportInitialize)this.cboTienda.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.gridZonas).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.viewZonas).EndInit();
            this.pnlTienda.ResumeLayout(false);
            this.pnlTienda.PerformLayout();
            this.pnlBarra.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
