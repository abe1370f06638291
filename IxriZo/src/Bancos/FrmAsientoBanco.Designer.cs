using DevExpress.XtraEditors;

namespace IxriZo.Bancos
{
    partial class FrmAsientoBanco
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel _tabla;
        private DevExpress.XtraEditors.LabelControl _lblEncabezado;
        private DevExpress.XtraEditors.LabelControl _lblTipo;
        private DevExpress.XtraEditors.RadioGroup _rgTipo;
        private DevExpress.XtraEditors.LabelControl _lblComision;
        private DevExpress.XtraEditors.CalcEdit _calcComision;
        private DevExpress.XtraEditors.LabelControl _lblIva;
        private DevExpress.XtraEditors.CalcEdit _calcIva;
        private DevExpress.XtraEditors.LabelControl _lblRazon;
        private DevExpress.XtraEditors.LookUpEdit _lkpRazon;
        private DevExpress.XtraEditors.LabelControl _lblAvisos;
        private System.Windows.Forms.FlowLayoutPanel _pie;
        private DevExpress.XtraEditors.SimpleButton _btnCerrar;
        private DevExpress.XtraEditors.SimpleButton _btnAsentar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._tabla = new System.Windows.Forms.TableLayoutPanel();
            this._lblEncabezado = new DevExpress.XtraEditors.LabelControl();
            this._lblTipo = new DevExpress.XtraEditors.LabelControl();
            this._rgTipo = new DevExpress.XtraEditors.RadioGroup();
            this._lblComision = new DevExpress.XtraEditors.LabelControl();
            this._calcComision = new DevExpress.XtraEditors.CalcEdit();
            this._lblIva = new DevExpress.XtraEditors.LabelControl();
            this._calcIva = new DevExpress.XtraEditors.CalcEdit();
            this._lblRazon = new DevExpress.XtraEditors.LabelControl();
            this._lkpRazon = new DevExpress.XtraEditors.LookUpEdit();
            this._lblAvisos = new DevExpress.XtraEditors.LabelControl();
            this._pie = new System.Windows.Forms.FlowLayoutPanel();
            this._btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this._btnAsentar = new DevExpress.XtraEditors.SimpleButton();
            this._tabla.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._rgTipo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._calcComision.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._calcIva.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._lkpRazon.Properties)).BeginInit();
            this._pie.SuspendLayout();
            this.SuspendLayout();
            //
            // _tabla
            //
            this._tabla.AutoScroll = true;
            this._tabla.ColumnCount = 2;
            this._tabla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
            this._tabla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tabla.Controls.Add(this._lblEncabezado, 0, 0);
            this._tabla.Controls.Add(this._lblTipo, 0, 1); this._tabla.Controls.Add(this._rgTipo, 1, 1);
            this._tabla.Controls.Add(this._lblComision, 0, 2); this._tabla.Controls.Add(this._calcComision, 1, 2);
            this._tabla.Controls.Add(this._lblIva, 0, 3); this._tabla.Controls.Add(this._calcIva, 1, 3);
            this._tabla.Controls.Add(this._lblRazon, 0, 4); this._tabla.Controls.Add(this._lkpRazon, 1, 4);
            this._tabla.Controls.Add(this._lblAvisos, 0, 5);
            this._tabla.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tabla.Location = new System.Drawing.Point(0, 0);
            this._tabla.Name = "_tabla";
            this._tabla.Padding = new System.Windows.Forms.Padding(12, 10, 12, 4);
            this._tabla.RowCount = 6;
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 78F));
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tabla.Size = new System.Drawing.Size(520, 335);
            this._tabla.TabIndex = 0;
            //
            // _lblEncabezado
            //
            this._lblEncabezado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._tabla.SetColumnSpan(this._lblEncabezado, 2);
            this._lblEncabezado.Dock = System.Windows.Forms.DockStyle.Fill;
            this._lblEncabezado.Margin = new System.Windows.Forms.Padding(0, 0, 0, 10);
            this._lblEncabezado.Name = "_lblEncabezado";
            //
            // _lblTipo
            //
            this._lblTipo.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblTipo.Name = "_lblTipo";
            this._lblTipo.Text = "Qué es:";
            //
            // _rgTipo
            //
            this._rgTipo.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._rgTipo.Name = "_rgTipo";
            this._rgTipo.Dock = System.Windows.Forms.DockStyle.Fill;
            this._rgTipo.EditValue = 0;
            this._rgTipo.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] {
                new DevExpress.XtraEditors.Controls.RadioGroupItem(0, "Liquidación de la terminal (ventas con tarjeta)"),
                new DevExpress.XtraEditors.Controls.RadioGroupItem(1, "Liquidación de la plataforma externa"),
                new DevExpress.XtraEditors.Controls.RadioGroupItem(2, "Cargo del banco (una comisión o su IVA)")});
            this._rgTipo.Size = new System.Drawing.Size(330, 72);
            this._rgTipo.TabIndex = 0;
            this._rgTipo.EditValueChanged += new System.EventHandler(this.Valores_EditValueChanged);
            //
            // _lblComision
            //
            this._lblComision.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblComision.Name = "_lblComision";
            this._lblComision.Text = "Comisión:";
            //
            // _calcComision
            //
            this._calcComision.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._calcComision.Name = "_calcComision";
            this._calcComision.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._calcComision.Properties.DisplayFormat.FormatString = "N2";
            this._calcComision.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this._calcComision.Properties.EditFormat.FormatString = "N2";
            this._calcComision.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this._calcComision.Size = new System.Drawing.Size(160, 20);
            this._calcComision.TabIndex = 1;
            this._calcComision.EditValueChanged += new System.EventHandler(this.Valores_EditValueChanged);
            //
            // _lblIva
            //
            this._lblIva.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblIva.Name = "_lblIva";
            this._lblIva.Text = "IVA de la comisión:";
            //
            // _calcIva
            //
            this._calcIva.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._calcIva.Name = "_calcIva";
            this._calcIva.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._calcIva.Properties.DisplayFormat.FormatString = "N2";
            this._calcIva.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this._calcIva.Properties.EditFormat.FormatString = "N2";
            this._calcIva.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this._calcIva.Size = new System.Drawing.Size(160, 20);
            this._calcIva.TabIndex = 2;
            this._calcIva.EditValueChanged += new System.EventHandler(this.Valores_EditValueChanged);
            //
            // _lblRazon
            //
            this._lblRazon.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblRazon.Name = "_lblRazon";
            this._lblRazon.Text = "Razón social:";
            //
            // _lkpRazon
            //
            this._lkpRazon.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._lkpRazon.Name = "_lkpRazon";
            this._lkpRazon.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._lkpRazon.Dock = System.Windows.Forms.DockStyle.Fill;
            this._lkpRazon.Properties.NullText = "(la principal)";
            this._lkpRazon.Properties.ShowHeader = false;
            this._lkpRazon.Size = new System.Drawing.Size(320, 20);
            this._lkpRazon.TabIndex = 3;
            //
            // _lblAvisos
            //
            this._lblAvisos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._tabla.SetColumnSpan(this._lblAvisos, 2);
            this._lblAvisos.Dock = System.Windows.Forms.DockStyle.Fill;
            this._lblAvisos.Margin = new System.Windows.Forms.Padding(0, 8, 0, 0);
            this._lblAvisos.Name = "_lblAvisos";
            //
            // _pie
            //
            this._pie.AutoSize = true;
            this._pie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._pie.Controls.Add(this._btnCerrar);
            this._pie.Controls.Add(this._btnAsentar);
            this._pie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._pie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this._pie.Location = new System.Drawing.Point(0, 335);
            this._pie.Name = "_pie";
            this._pie.Padding = new System.Windows.Forms.Padding(8, 6, 8, 8);
            this._pie.Size = new System.Drawing.Size(520, 45);
            this._pie.TabIndex = 1;
            //
            // _btnCerrar
            //
            this._btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnCerrar.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            this._btnCerrar.Name = "_btnCerrar";
            this._btnCerrar.Size = new System.Drawing.Size(100, 28);
            this._btnCerrar.TabIndex = 1;
            this._btnCerrar.Text = "Cerrar";
            //
            // _btnAsentar
            //
            this._btnAsentar.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            this._btnAsentar.Name = "_btnAsentar";
            this._btnAsentar.Size = new System.Drawing.Size(150, 28);
            this._btnAsentar.TabIndex = 0;
            this._btnAsentar.Text = "Asentar y conciliar";
            this._btnAsentar.Click += new System.EventHandler(this.BtnAsentar_Click);
            //
            // FrmAsientoBanco
            //
            this.AcceptButton = this._btnAsentar;
            this.CancelButton = this._btnCerrar;
            this.ClientSize = new System.Drawing.Size(520, 380);
            this.Controls.Add(this._tabla);
            this.Controls.Add(this._pie);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(460, 340);
            this.Name = "FrmAsientoBanco";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Asentar lo que solo el banco sabe";
            this.Load += new System.EventHandler(this.FrmAsientoBanco_Load);
            this._tabla.ResumeLayout(false);
            this._tabla.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._rgTipo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._calcComision.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._calcIva.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._lkpRazon.Properties)).EndInit();
            this._pie.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
