namespace IxriZo.Restaurante
{
    partial class FrmFuncionesPartida
    {
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.LabelControl lblDescripcion;
        private System.Windows.Forms.FlowLayoutPanel flpAcciones;
        private System.Windows.Forms.FlowLayoutPanel flpPie;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblDescripcion = new DevExpress.XtraEditors.LabelControl();
            this.flpAcciones = new System.Windows.Forms.FlowLayoutPanel();
            this.flpPie = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this.flpPie.SuspendLayout();
            this.SuspendLayout();
            //
            // lblDescripcion
            //
            this.lblDescripcion.Appearance.Options.UseTextOptions = true;
            this.lblDescripcion.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lblDescripcion.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblDescripcion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblDescripcion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblDescripcion.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblDescripcion.Location = new System.Drawing.Point(0, 0);
            this.lblDescripcion.Name = "lblDescripcion";
            this.lblDescripcion.Padding = new System.Windows.Forms.Padding(12, 8, 12, 8);
            this.lblDescripcion.Size = new System.Drawing.Size(570, 48);
            this.lblDescripcion.TabIndex = 0;
            //
            // flpAcciones  (flujo horizontal con salto de línea: botones grandes)
            //
            this.flpAcciones.AutoScroll = true;
            this.flpAcciones.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpAcciones.Location = new System.Drawing.Point(0, 48);
            this.flpAcciones.Name = "flpAcciones";
            this.flpAcciones.Padding = new System.Windows.Forms.Padding(10);
            this.flpAcciones.Size = new System.Drawing.Size(570, 374);
            this.flpAcciones.TabIndex = 1;
            //
            // flpPie
            //
            this.flpPie.Controls.Add(this.btnCerrar);
            this.flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flpPie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpPie.Location = new System.Drawing.Point(0, 422);
            this.flpPie.Name = "flpPie";
            this.flpPie.Padding = new System.Windows.Forms.Padding(8);
            this.flpPie.Size = new System.Drawing.Size(570, 58);
            this.flpPie.TabIndex = 2;
            this.flpPie.WrapContents = false;
            //
            // btnCerrar
            //
            this.btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCerrar.Margin = new System.Windows.Forms.Padding(0);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(150, 42);
            this.btnCerrar.TabIndex = 0;
            this.btnCerrar.Text = "Cerrar";
            //
            // FrmFuncionesPartida
            //
            this.CancelButton = this.btnCerrar;
            this.ClientSize = new System.Drawing.Size(570, 480);
            this.Controls.Add(this.flpAcciones);
            this.Controls.Add(this.lblDescripcion);
            this.Controls.Add(this.flpPie);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmFuncionesPartida";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "¿Qué se hace con esta partida?";
            this.flpPie.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
