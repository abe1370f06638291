namespace IxriZo.Ventas
{
    partial class FrmAtajosPos
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblExplica = new DevExpress.XtraEditors.LabelControl();
            this.gridAtajos = new DevExpress.XtraGrid.GridControl();
            this.viewAtajos = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.colTecla = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colAccion = new DevExpress.XtraGrid.Columns.GridColumn();
            this.flowBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.gridAtajos)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewAtajos)).BeginInit();
            this.flowBotones.SuspendLayout();
            this.SuspendLayout();
            //
            // lblExplica
            //
            this.lblExplica.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblExplica.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblExplica.Location = new System.Drawing.Point(10, 10);
            this.lblExplica.Name = "lblExplica";
            this.lblExplica.Padding = new System.Windows.Forms.Padding(0, 0, 0, 8);
            this.lblExplica.Size = new System.Drawing.Size(660, 24);
            this.lblExplica.TabIndex = 0;
            this.lblExplica.Text = "Las teclas del punto de venta. Esta lista se abre con Ctrl+F1 y el clic derecho sob" +
    "re una partida enseña las de esa partida.";
            //
            // gridAtajos
            //
            this.gridAtajos.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridAtajos.Location = new System.Drawing.Point(10, 34);
            this.gridAtajos.MainView = this.viewAtajos;
            this.gridAtajos.Name = "gridAtajos";
            this.gridAtajos.Size = new System.Drawing.Size(660, 402);
            this.gridAtajos.TabIndex = 1;
            this.gridAtajos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.viewAtajos});
            //
            // viewAtajos
            //
            this.viewAtajos.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.colTecla,
            this.colAccion});
            this.viewAtajos.GridControl = this.gridAtajos;
            this.viewAtajos.Name = "viewAtajos";
            this.viewAtajos.OptionsBehavior.Editable = false;
            this.viewAtajos.OptionsView.RowAutoHeight = true;
            this.viewAtajos.OptionsView.ShowGroupPanel = false;
            this.viewAtajos.OptionsView.ShowIndicator = false;
            //
            // colTecla
            //
            this.colTecla.Caption = "Tecla";
            this.colTecla.FieldName = "Tecla";
            this.colTecla.Name = "colTecla";
            this.colTecla.Visible = true;
            this.colTecla.VisibleIndex = 0;
            this.colTecla.Width = 190;
            this.colTecla.AppearanceCell.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.colTecla.AppearanceCell.Options.UseFont = true;
            //
            // colAccion
            //
            this.colAccion.Caption = "Qué hace";
            this.colAccion.FieldName = "Accion";
            this.colAccion.Name = "colAccion";
            this.colAccion.Visible = true;
            this.colAccion.VisibleIndex = 1;
            this.colAccion.Width = 470;
            this.colAccion.AppearanceCell.Options.UseTextOptions = true;
            this.colAccion.AppearanceCell.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            //
            // flowBotones
            //
            this.flowBotones.AutoSize = true;
            this.flowBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowBotones.Controls.Add(this.btnCerrar);
            this.flowBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flowBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flowBotones.Location = new System.Drawing.Point(10, 436);
            this.flowBotones.Name = "flowBotones";
            this.flowBotones.Padding = new System.Windows.Forms.Padding(0, 6, 0, 0);
            this.flowBotones.Size = new System.Drawing.Size(660, 46);
            this.flowBotones.TabIndex = 2;
            this.flowBotones.WrapContents = false;
            //
            // btnCerrar
            //
            this.btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCerrar.MinimumSize = new System.Drawing.Size(110, 34);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(110, 34);
            this.btnCerrar.TabIndex = 0;
            this.btnCerrar.Text = "Cerrar";
            //
            // FrmAtajosPos
            //
            this.AcceptButton = this.btnCerrar;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCerrar;
            this.ClientSize = new System.Drawing.Size(680, 492);
            this.Controls.Add(this.gridAtajos);
            this.Controls.Add(this.flowBotones);
            this.Controls.Add(this.lblExplica);
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(480, 360);
            this.Name = "FrmAtajosPos";
            this.Padding = new System.Windows.Forms.Padding(10);
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Atajos del punto de venta";
            ((System.ComponentModel.ISupportInitialize)(this.gridAtajos)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewAtajos)).EndInit();
            this.flowBotones.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private DevExpress.XtraEditors.LabelControl lblExplica;
        private DevExpress.XtraGrid.GridControl gridAtajos;
        private DevExpress.XtraGrid.Views.Grid.GridView viewAtajos;
        private DevExpress.XtraGrid.Columns.GridColumn colTecla;
        private DevExpress.XtraGrid.Columns.GridColumn colAccion;
        private System.Windows.Forms.FlowLayoutPanel flowBotones;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
    }
}
