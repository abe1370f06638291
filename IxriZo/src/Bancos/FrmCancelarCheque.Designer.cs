namespace IxriZo.Bancos
{
    partial class FrmCancelarCheque
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel _tabla;
        private DevExpress.XtraEditors.LabelControl _lblCheque;
        private DevExpress.XtraEditors.RadioGroup _rgOpcion;
        private DevExpress.XtraEditors.LabelControl _lblNumero;
        private DevExpress.XtraEditors.SpinEdit _spinNumero;
        private DevExpress.XtraEditors.LabelControl _lblMotivo;
        private DevExpress.XtraEditors.MemoEdit _memoMotivo;
        private System.Windows.Forms.FlowLayoutPanel _pie;
        private DevExpress.XtraEditors.SimpleButton _btnCerrar;
        private DevExpress.XtraEditors.SimpleButton _btnCancelar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._tabla = new System.Windows.Forms.TableLayoutPanel();
            this._lblCheque = new DevExpress.XtraEditors.LabelControl();
            this._rgOpcion = new DevExpress.XtraEditors.RadioGroup();
            this._lblNumero = new DevExpress.XtraEditors.LabelControl();
            this._spinNumero = new DevExpress.XtraEditors.SpinEdit();
            this._lblMotivo = new DevExpress.XtraEditors.LabelControl();
            this._memoMotivo = new DevExpress.XtraEditors.MemoEdit();
            this._pie = new System.Windows.Forms.FlowLayoutPanel();
            this._btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this._btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            this._tabla.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._rgOpcion.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._spinNumero.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._memoMotivo.Properties)).BeginInit();
            this._pie.SuspendLayout();
            this.SuspendLayout();

            // _tabla
            this._tabla.ColumnCount = 2;
            this._tabla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
            this._tabla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tabla.Controls.Add(this._lblCheque, 0, 0);
            this._tabla.Controls.Add(this._rgOpcion, 0, 1);
            this._tabla.Controls.Add(this._lblNumero, 0, 2);
            this._tabla.Controls.Add(this._spinNumero, 1, 2);
            this._tabla.Controls.Add(this._lblMotivo, 0, 3);
            this._tabla.Controls.Add(this._memoMotivo, 1, 3);
            this._tabla.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tabla.Location = new System.Drawing.Point(0, 0);
            this._tabla.Name = "_tabla";
            this._tabla.Padding = new System.Windows.Forms.Padding(12, 10, 12, 4);
            this._tabla.RowCount = 4;
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 120F));
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tabla.Size = new System.Drawing.Size(540, 330);
            this._tabla.TabIndex = 0;

            // _lblCheque
            this._lblCheque.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this._lblCheque.Appearance.Options.UseFont = true;
            this._lblCheque.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._tabla.SetColumnSpan(this._lblCheque, 2);
            this._lblCheque.Dock = System.Windows.Forms.DockStyle.Fill;
            this._lblCheque.Margin = new System.Windows.Forms.Padding(0, 4, 0, 8);
            this._lblCheque.Name = "_lblCheque";

            // _rgOpcion
            this._tabla.SetColumnSpan(this._rgOpcion, 2);
            this._rgOpcion.Dock = System.Windows.Forms.DockStyle.Fill;
            this._rgOpcion.Margin = new System.Windows.Forms.Padding(0, 0, 0, 6);
            this._rgOpcion.Name = "_rgOpcion";
            this._rgOpcion.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] {
            new DevExpress.XtraEditors.Controls.RadioGroupItem(0, "Cancelar y REPONER: el papel se echó a perder; el mismo pago sale con otro número de la misma cuenta"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(1, "Cancelar el PAGO: el pago no va; se cancela con su cheque y el proveedor vuelve a deberlo")});
            this._rgOpcion.EditValue = 0;
            this._rgOpcion.TabIndex = 0;
            this._rgOpcion.SelectedIndexChanged += new System.EventHandler(this.RgOpcion_SelectedIndexChanged);

            // _lblNumero
            this._lblNumero.Margin = new System.Windows.Forms.Padding(0, 8, 6, 4);
            this._lblNumero.Name = "_lblNumero";
            this._lblNumero.Text = "Número del nuevo cheque:";

            // _spinNumero
            this._spinNumero.EditValue = new decimal(new int[] { 1, 0, 0, 0 });
            this._spinNumero.Margin = new System.Windows.Forms.Padding(0, 4, 0, 4);
            this._spinNumero.Name = "_spinNumero";
            this._spinNumero.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._spinNumero.Properties.IsFloatValue = false;
            this._spinNumero.Properties.MaxValue = new decimal(new int[] { 99999999, 0, 0, 0 });
            this._spinNumero.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
            this._spinNumero.Size = new System.Drawing.Size(140, 20);
            this._spinNumero.TabIndex = 1;

            // _lblMotivo
            this._lblMotivo.Margin = new System.Windows.Forms.Padding(0, 8, 6, 4);
            this._lblMotivo.Name = "_lblMotivo";
            this._lblMotivo.Text = "Motivo:";

            // _memoMotivo
            this._memoMotivo.Dock = System.Windows.Forms.DockStyle.Fill;
            this._memoMotivo.Margin = new System.Windows.Forms.Padding(0, 4, 0, 4);
            this._memoMotivo.Name = "_memoMotivo";
            this._memoMotivo.Properties.MaxLength = 300;
            this._memoMotivo.TabIndex = 2;

            // _pie
            this._pie.AutoSize = true;
            this._pie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._pie.Controls.Add(this._btnCerrar);
            this._pie.Controls.Add(this._btnCancelar);
            this._pie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._pie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this._pie.Location = new System.Drawing.Point(0, 330);
            this._pie.Name = "_pie";
            this._pie.Padding = new System.Windows.Forms.Padding(8, 6, 8, 8);
            this._pie.Size = new System.Drawing.Size(540, 45);
            this._pie.TabIndex = 1;

            // _btnCerrar
            this._btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnCerrar.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            this._btnCerrar.Name = "_btnCerrar";
            this._btnCerrar.Size = new System.Drawing.Size(100, 28);
            this._btnCerrar.TabIndex = 1;
            this._btnCerrar.Text = "Cerrar";

            // _btnCancelar
            this._btnCancelar.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            this._btnCancelar.Name = "_btnCancelar";
            this._btnCancelar.Size = new System.Drawing.Size(140, 28);
            this._btnCancelar.TabIndex = 0;
            this._btnCancelar.Text = "Cancelar el cheque";
            this._btnCancelar.Click += new System.EventHandler(this.BtnCancelar_Click);

            // FrmCancelarCheque
            this.CancelButton = this._btnCerrar;
            this.ClientSize = new System.Drawing.Size(540, 375);
            this.Controls.Add(this._tabla);
            this.Controls.Add(this._pie);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(460, 360);
            this.Name = "FrmCancelarCheque";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Cancelar cheque";
            this.Load += new System.EventHandler(this.FrmCancelarCheque_Load);
            this._tabla.ResumeLayout(false);
            this._tabla.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._rgOpcion.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._spinNumero.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._memoMotivo.Properties)).EndInit();
            this._pie.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
