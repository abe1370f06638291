namespace IxriZo.Bancos
{
    partial class FrmCapturaTesoreria
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel _tabla;
        private DevExpress.XtraEditors.LabelControl _lblDocumento;
        private DevExpress.XtraEditors.LabelControl _lblFecha;
        private DevExpress.XtraEditors.DateEdit _dtFecha;
        private DevExpress.XtraEditors.LabelControl _lblOrigen;
        private DevExpress.XtraEditors.RadioGroup _rgOrigen;
        private DevExpress.XtraEditors.LabelControl _lblCuenta;
        private DevExpress.XtraEditors.LookUpEdit _lkpCuenta;
        private DevExpress.XtraEditors.LabelControl _lblImporte;
        private DevExpress.XtraEditors.CalcEdit _calcImporte;
        private DevExpress.XtraEditors.LabelControl _lblReferencia;
        private DevExpress.XtraEditors.TextEdit _txtReferencia;
        private DevExpress.XtraEditors.LabelControl _lblObservaciones;
        private DevExpress.XtraEditors.MemoEdit _memoObservaciones;
        private DevExpress.XtraEditors.LabelControl _lblAvisos;
        private System.Windows.Forms.FlowLayoutPanel _pie;
        private DevExpress.XtraEditors.SimpleButton _btnCerrar;
        private DevExpress.XtraEditors.SimpleButton _btnGuardar;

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
            this._tabla = new System.Windows.Forms.TableLayoutPanel();
            this._lblDocumento = new DevExpress.XtraEditors.LabelControl();
            this._lblFecha = new DevExpress.XtraEditors.LabelControl();
            this._dtFecha = new DevExpress.XtraEditors.DateEdit();
            this._lblOrigen = new DevExpress.XtraEditors.LabelControl();
            this._rgOrigen = new DevExpress.XtraEditors.RadioGroup();
            this._lblCuenta = new DevExpress.XtraEditors.LabelControl();
            this._lkpCuenta = new DevExpress.XtraEditors.LookUpEdit();
            this._lblImporte = new DevExpress.XtraEditors.LabelControl();
            this._calcImporte = new DevExpress.XtraEditors.CalcEdit();
            this._lblReferencia = new DevExpress.XtraEditors.LabelControl();
            this._txtReferencia = new DevExpress.XtraEditors.TextEdit();
            this._lblObservaciones = new DevExpress.XtraEditors.LabelControl();
            this._memoObservaciones = new DevExpress.XtraEditors.MemoEdit();
            this._lblAvisos = new DevExpress.XtraEditors.LabelControl();
            this._pie = new System.Windows.Forms.FlowLayoutPanel();
            this._btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this._btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            this._tabla.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._dtFecha.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtFecha.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._rgOrigen.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._lkpCuenta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._calcImporte.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._txtReferencia.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._memoObservaciones.Properties)).BeginInit();
            this._pie.SuspendLayout();
            this.SuspendLayout();
            //
            // _tabla
            //
            this._tabla.AutoScroll = true;
            this._tabla.ColumnCount = 2;
            this._tabla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 130F));
            this._tabla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tabla.Controls.Add(this._lblDocumento, 0, 0);
            this._tabla.Controls.Add(this._lblFecha, 0, 1);
            this._tabla.Controls.Add(this._dtFecha, 1, 1);
            this._tabla.Controls.Add(this._lblOrigen, 0, 2);
            this._tabla.Controls.Add(this._rgOrigen, 1, 2);
            this._tabla.Controls.Add(this._lblCuenta, 0, 3);
            this._tabla.Controls.Add(this._lkpCuenta, 1, 3);
            this._tabla.Controls.Add(this._lblImporte, 0, 4);
            this._tabla.Controls.Add(this._calcImporte, 1, 4);
            this._tabla.Controls.Add(this._lblReferencia, 0, 5);
            this._tabla.Controls.Add(this._txtReferencia, 1, 5);
            this._tabla.Controls.Add(this._lblObservaciones, 0, 6);
            this._tabla.Controls.Add(this._memoObservaciones, 1, 6);
            this._tabla.Controls.Add(this._lblAvisos, 0, 7);
            this._tabla.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tabla.Location = new System.Drawing.Point(0, 0);
            this._tabla.Name = "_tabla";
            this._tabla.Padding = new System.Windows.Forms.Padding(12, 10, 12, 4);
            this._tabla.RowCount = 8;
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 64F));
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tabla.Size = new System.Drawing.Size(520, 380);
            this._tabla.TabIndex = 0;
            //
            // _lblDocumento
            //
            this._lblDocumento.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._tabla.SetColumnSpan(this._lblDocumento, 2);
            this._lblDocumento.Dock = System.Windows.Forms.DockStyle.Fill;
            this._lblDocumento.Margin = new System.Windows.Forms.Padding(0, 0, 0, 10);
            this._lblDocumento.Name = "_lblDocumento";
            //
            // _lblFecha
            //
            this._lblFecha.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblFecha.Name = "_lblFecha";
            this._lblFecha.Text = "Fecha:";
            //
            // _dtFecha
            //
            this._dtFecha.EditValue = null;
            this._dtFecha.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._dtFecha.Name = "_dtFecha";
            this._dtFecha.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._dtFecha.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._dtFecha.Size = new System.Drawing.Size(140, 20);
            this._dtFecha.TabIndex = 0;
            //
            // _lblOrigen
            //
            this._lblOrigen.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblOrigen.Name = "_lblOrigen";
            this._lblOrigen.Text = "Se pagó:";
            //
            // _rgOrigen
            //
            this._rgOrigen.Dock = System.Windows.Forms.DockStyle.Fill;
            this._rgOrigen.EditValue = true;
            this._rgOrigen.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._rgOrigen.Name = "_rgOrigen";
            this._rgOrigen.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] {
            new DevExpress.XtraEditors.Controls.RadioGroupItem(true, "Desde una cuenta bancaria"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(false, "Con el efectivo de la tienda")});
            this._rgOrigen.Size = new System.Drawing.Size(360, 48);
            this._rgOrigen.TabIndex = 1;
            this._rgOrigen.EditValueChanged += new System.EventHandler(this.RgOrigen_EditValueChanged);
            //
            // _lblCuenta
            //
            this._lblCuenta.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblCuenta.Name = "_lblCuenta";
            this._lblCuenta.Text = "Cuenta bancaria:";
            //
            // _lkpCuenta
            //
            this._lkpCuenta.Dock = System.Windows.Forms.DockStyle.Fill;
            this._lkpCuenta.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._lkpCuenta.Name = "_lkpCuenta";
            this._lkpCuenta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._lkpCuenta.Properties.NullText = "(elija la cuenta)";
            this._lkpCuenta.Properties.ShowHeader = false;
            this._lkpCuenta.Size = new System.Drawing.Size(360, 20);
            this._lkpCuenta.TabIndex = 2;
            //
            // _lblImporte
            //
            this._lblImporte.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblImporte.Name = "_lblImporte";
            this._lblImporte.Text = "Importe:";
            //
            // _calcImporte
            //
            this._calcImporte.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._calcImporte.Name = "_calcImporte";
            this._calcImporte.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._calcImporte.Properties.DisplayFormat.FormatString = "N2";
            this._calcImporte.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this._calcImporte.Properties.EditFormat.FormatString = "N2";
            this._calcImporte.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this._calcImporte.Size = new System.Drawing.Size(160, 20);
            this._calcImporte.TabIndex = 3;
            //
            // _lblReferencia
            //
            this._lblReferencia.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblReferencia.Name = "_lblReferencia";
            this._lblReferencia.Text = "Referencia:";
            //
            // _txtReferencia
            //
            this._txtReferencia.Dock = System.Windows.Forms.DockStyle.Fill;
            this._txtReferencia.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._txtReferencia.Name = "_txtReferencia";
            this._txtReferencia.Properties.MaxLength = 60;
            this._txtReferencia.Size = new System.Drawing.Size(360, 20);
            this._txtReferencia.TabIndex = 4;
            //
            // _lblObservaciones
            //
            this._lblObservaciones.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblObservaciones.Name = "_lblObservaciones";
            this._lblObservaciones.Text = "Observaciones:";
            //
            // _memoObservaciones
            //
            this._memoObservaciones.Dock = System.Windows.Forms.DockStyle.Fill;
            this._memoObservaciones.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._memoObservaciones.Name = "_memoObservaciones";
            this._memoObservaciones.Properties.MaxLength = 250;
            this._memoObservaciones.Size = new System.Drawing.Size(360, 58);
            this._memoObservaciones.TabIndex = 5;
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
            this._pie.Controls.Add(this._btnGuardar);
            this._pie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._pie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this._pie.Location = new System.Drawing.Point(0, 380);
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
            // _btnGuardar
            //
            this._btnGuardar.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            this._btnGuardar.Name = "_btnGuardar";
            this._btnGuardar.Size = new System.Drawing.Size(130, 28);
            this._btnGuardar.TabIndex = 0;
            this._btnGuardar.Text = "Guardar";
            this._btnGuardar.Click += new System.EventHandler(this.BtnGuardar_Click);
            //
            // FrmCapturaTesoreria
            //
            this.AcceptButton = this._btnGuardar;
            this.CancelButton = this._btnCerrar;
            this.ClientSize = new System.Drawing.Size(520, 425);
            this.Controls.Add(this._tabla);
            this.Controls.Add(this._pie);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(440, 400);
            this.Name = "FrmCapturaTesoreria";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Nuevo depósito al banco";
            this.Load += new System.EventHandler(this.FrmCapturaTesoreria_Load);
            this._tabla.ResumeLayout(false);
            this._tabla.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._dtFecha.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtFecha.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._rgOrigen.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._lkpCuenta.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._calcImporte.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._txtReferencia.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._memoObservaciones.Properties)).EndInit();
            this._pie.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
