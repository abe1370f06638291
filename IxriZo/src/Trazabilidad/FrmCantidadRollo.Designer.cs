namespace IxriZo.Trazabilidad
{
    partial class FrmCantidadRollo
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.TableLayoutPanel tabla;
        private DevExpress.XtraEditors.LabelControl lblRollo;
        private DevExpress.XtraEditors.LabelControl lblAviso;
        private DevExpress.XtraEditors.LabelControl lblCantidad;
        private DevExpress.XtraEditors.SpinEdit spnMetros;
        private DevExpress.XtraEditors.LabelControl lblPlan;
        private System.Windows.Forms.TableLayoutPanel tablaBotones;
        private DevExpress.XtraEditors.SimpleButton btnCompletar;
        private DevExpress.XtraEditors.SimpleButton btnOtra;
        private DevExpress.XtraEditors.SimpleButton btnOk;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            tabla = new System.Windows.Forms.TableLayoutPanel();
            lblRollo = new DevExpress.XtraEditors.LabelControl();
            lblAviso = new DevExpress.XtraEditors.LabelControl();
            lblCantidad = new DevExpress.XtraEditors.LabelControl();
            spnMetros = new DevExpress.XtraEditors.SpinEdit();
            lblPlan = new DevExpress.XtraEditors.LabelControl();
            tablaBotones = new System.Windows.Forms.TableLayoutPanel();
            btnOtra = new DevExpress.XtraEditors.SimpleButton();
            btnCompletar = new DevExpress.XtraEditors.SimpleButton();
            btnOk = new DevExpress.XtraEditors.SimpleButton();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            tabla.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)spnMetros.Properties).BeginInit();
            tablaBotones.SuspendLayout();
            SuspendLayout();
            //
            // tabla
            //
            tabla.ColumnCount = 2;
            tabla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 120F));
            tabla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tabla.Controls.Add(lblRollo, 0, 0);
            tabla.Controls.Add(lblAviso, 0, 1);
            tabla.Controls.Add(lblCantidad, 0, 2);
            tabla.Controls.Add(spnMetros, 1, 2);
            tabla.Controls.Add(lblPlan, 0, 3);
            tabla.Controls.Add(tablaBotones, 0, 4);
            tabla.Dock = System.Windows.Forms.DockStyle.Fill;
            tabla.Location = new System.Drawing.Point(0, 0);
            tabla.Name = "tabla";
            tabla.Padding = new System.Windows.Forms.Padding(12, 10, 12, 8);
            tabla.RowCount = 5;
            tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
            tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 82F));
            tabla.Size = new System.Drawing.Size(520, 250);
            tabla.TabIndex = 0;
            //
            // lblRollo
            //
            tabla.SetColumnSpan(lblRollo, 2);
            lblRollo.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            lblRollo.Appearance.ForeColor = System.Drawing.Color.FromArgb(0x00, 0x5a, 0x9e);
            lblRollo.Appearance.Options.UseFont = true;
            lblRollo.Appearance.Options.UseForeColor = true;
            lblRollo.Appearance.Options.UseTextOptions = true;
            lblRollo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblRollo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblRollo.Dock = System.Windows.Forms.DockStyle.Fill;
            lblRollo.Location = new System.Drawing.Point(15, 13);
            lblRollo.Name = "lblRollo";
            lblRollo.Size = new System.Drawing.Size(490, 34);
            lblRollo.TabIndex = 0;
            lblRollo.Text = "Rollo";
            //
            // lblAviso
            //
            tabla.SetColumnSpan(lblAviso, 2);
            lblAviso.Appearance.ForeColor = System.Drawing.Color.FromArgb(0xb0, 0x60, 0x00);
            lblAviso.Appearance.Options.UseForeColor = true;
            lblAviso.Appearance.Options.UseTextOptions = true;
            lblAviso.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblAviso.Dock = System.Windows.Forms.DockStyle.Fill;
            lblAviso.Location = new System.Drawing.Point(15, 53);
            lblAviso.Name = "lblAviso";
            lblAviso.Size = new System.Drawing.Size(490, 28);
            lblAviso.TabIndex = 1;
            //
            // lblCantidad
            //
            lblCantidad.Appearance.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            lblCantidad.Appearance.Options.UseFont = true;
            lblCantidad.Location = new System.Drawing.Point(15, 96);
            lblCantidad.Margin = new System.Windows.Forms.Padding(3, 9, 3, 3);
            lblCantidad.Name = "lblCantidad";
            lblCantidad.Size = new System.Drawing.Size(89, 15);
            lblCantidad.TabIndex = 2;
            lblCantidad.Text = "Metros a cortar:";
            //
            // spnMetros
            //
            spnMetros.Anchor = System.Windows.Forms.AnchorStyles.Left;
            spnMetros.EditValue = new decimal(new int[] { 1, 0, 0, 0 });
            spnMetros.Location = new System.Drawing.Point(138, 96);
            spnMetros.Name = "spnMetros";
            spnMetros.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold);
            spnMetros.Properties.Appearance.Options.UseFont = true;
            spnMetros.Properties.Appearance.Options.UseTextOptions = true;
            spnMetros.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            spnMetros.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            spnMetros.Properties.Increment = new decimal(new int[] { 5, 0, 0, 65536 });
            spnMetros.Properties.IsFloatValue = true;
            spnMetros.Properties.Mask.EditMask = "n2";
            spnMetros.Properties.Mask.UseMaskAsDisplayFormat = true;
            spnMetros.Size = new System.Drawing.Size(160, 28);
            spnMetros.TabIndex = 3;
            spnMetros.EditValueChanged += SpnMetros_EditValueChanged;
            //
            // lblPlan
            //
            tabla.SetColumnSpan(lblPlan, 2);
            lblPlan.Appearance.ForeColor = System.Drawing.Color.FromArgb(0x5a, 0x5a, 0x5a);
            lblPlan.Appearance.Options.UseForeColor = true;
            lblPlan.Appearance.Options.UseTextOptions = true;
            lblPlan.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblPlan.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblPlan.Dock = System.Windows.Forms.DockStyle.Fill;
            lblPlan.Location = new System.Drawing.Point(15, 136);
            lblPlan.Name = "lblPlan";
            lblPlan.Size = new System.Drawing.Size(490, 60);
            lblPlan.TabIndex = 4;
            //
            // tablaBotones
            //
            tabla.SetColumnSpan(tablaBotones, 2);
            tablaBotones.ColumnCount = 4;
            tablaBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tablaBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tablaBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tablaBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tablaBotones.Controls.Add(btnCompletar, 0, 0);
            tablaBotones.Controls.Add(btnOtra, 0, 1);
            tablaBotones.Controls.Add(btnOk, 2, 1);
            tablaBotones.Controls.Add(btnCancelar, 3, 1);
            tablaBotones.Dock = System.Windows.Forms.DockStyle.Fill;
            tablaBotones.Location = new System.Drawing.Point(15, 202);
            tablaBotones.Name = "tablaBotones";
            tablaBotones.RowCount = 2;
            tablaBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            tablaBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            tablaBotones.Size = new System.Drawing.Size(490, 76);
            tablaBotones.TabIndex = 5;
            //
            // btnCompletar
            //
            tablaBotones.SetColumnSpan(btnCompletar, 4);
            btnCompletar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnCompletar.Enabled = false;
            btnCompletar.Location = new System.Drawing.Point(3, 3);
            btnCompletar.Name = "btnCompletar";
            btnCompletar.Size = new System.Drawing.Size(340, 30);
            btnCompletar.TabIndex = 3;
            btnCompletar.Text = "Completar con otra pieza";
            btnCompletar.Click += BtnCompletar_Click;
            //
            // btnOtra
            //
            btnOtra.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnOtra.Location = new System.Drawing.Point(3, 3);
            btnOtra.Name = "btnOtra";
            btnOtra.Size = new System.Drawing.Size(150, 30);
            btnOtra.TabIndex = 0;
            btnOtra.Text = "Elegir otra pieza…";
            btnOtra.Click += BtnOtra_Click;
            //
            // btnOk
            //
            btnOk.Anchor = System.Windows.Forms.AnchorStyles.Right;
            btnOk.Appearance.BackColor = System.Drawing.Color.FromArgb(0x00, 0x78, 0xd7);
            btnOk.Appearance.ForeColor = System.Drawing.Color.White;
            btnOk.Appearance.Options.UseBackColor = true;
            btnOk.Appearance.Options.UseForeColor = true;
            btnOk.Location = new System.Drawing.Point(265, 3);
            btnOk.Name = "btnOk";
            btnOk.Size = new System.Drawing.Size(120, 30);
            btnOk.TabIndex = 1;
            btnOk.Text = "Cortar";
            btnOk.Click += BtnOk_Click;
            //
            // btnCancelar
            //
            btnCancelar.Anchor = System.Windows.Forms.AnchorStyles.Right;
            btnCancelar.Location = new System.Drawing.Point(391, 3);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(96, 30);
            btnCancelar.TabIndex = 2;
            btnCancelar.Text = "Cancelar";
            btnCancelar.Click += BtnCancelar_Click;
            //
            // FrmCantidadRollo
            //
            ClientSize = new System.Drawing.Size(520, 290);
            Controls.Add(tabla);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmCantidadRollo";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Metros a cortar";
            Load += FrmCantidadRollo_Load;
            Shown += FrmCantidadRollo_Shown;
            tabla.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)spnMetros.Properties).EndInit();
            tablaBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
