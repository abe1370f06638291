namespace IxriZo.Bancos
{
    partial class FrmEmitirCheque
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.TableLayoutPanel _tabla;
        private DevExpress.XtraEditors.LabelControl _lblPago;
        private DevExpress.XtraEditors.LabelControl _lblPagoValor;
        private DevExpress.XtraEditors.LabelControl _lblBeneficiario;
        private DevExpress.XtraEditors.LabelControl _lblBeneficiarioValor;
        private DevExpress.XtraEditors.LabelControl _lblImporte;
        private DevExpress.XtraEditors.LabelControl _lblImporteValor;
        private DevExpress.XtraEditors.LabelControl _lblForma;
        private DevExpress.XtraEditors.LabelControl _lblFormaValor;
        private DevExpress.XtraEditors.LabelControl _lblCuenta;
        private DevExpress.XtraEditors.LookUpEdit _lkpCuenta;
        private DevExpress.XtraEditors.LabelControl _lblNumero;
        private DevExpress.XtraEditors.SpinEdit _spinNumero;
        private DevExpress.XtraEditors.LabelControl _lblFecha;
        private DevExpress.XtraEditors.DateEdit _dtFecha;
        private DevExpress.XtraEditors.LabelControl _lblConcepto;
        private DevExpress.XtraEditors.MemoEdit _memoConcepto;
        private DevExpress.XtraEditors.CheckEdit _chkLeyenda;
        private DevExpress.XtraEditors.CheckEdit _chkImprimir;
        private DevExpress.XtraEditors.LabelControl _lblAvisos;

        private System.Windows.Forms.FlowLayoutPanel _pie;
        private DevExpress.XtraEditors.SimpleButton _btnCerrar;
        private DevExpress.XtraEditors.SimpleButton _btnEmitir;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._tabla = new System.Windows.Forms.TableLayoutPanel();
            this._lblPago = new DevExpress.XtraEditors.LabelControl();
            this._lblPagoValor = new DevExpress.XtraEditors.LabelControl();
            this._lblBeneficiario = new DevExpress.XtraEditors.LabelControl();
            this._lblBeneficiarioValor = new DevExpress.XtraEditors.LabelControl();
            this._lblImporte = new DevExpress.XtraEditors.LabelControl();
            this._lblImporteValor = new DevExpress.XtraEditors.LabelControl();
            this._lblForma = new DevExpress.XtraEditors.LabelControl();
            this._lblFormaValor = new DevExpress.XtraEditors.LabelControl();
            this._lblCuenta = new DevExpress.XtraEditors.LabelControl();
            this._lkpCuenta = new DevExpress.XtraEditors.LookUpEdit();
            this._lblNumero = new DevExpress.XtraEditors.LabelControl();
            this._spinNumero = new DevExpress.XtraEditors.SpinEdit();
            this._lblFecha = new DevExpress.XtraEditors.LabelControl();
            this._dtFecha = new DevExpress.XtraEditors.DateEdit();
            this._lblConcepto = new DevExpress.XtraEditors.LabelControl();
            this._memoConcepto = new DevExpress.XtraEditors.MemoEdit();
            this._chkLeyenda = new DevExpress.XtraEditors.CheckEdit();
            this._chkImprimir = new DevExpress.XtraEditors.CheckEdit();
            this._lblAvisos = new DevExpress.XtraEditors.LabelControl();
            this._pie = new System.Windows.Forms.FlowLayoutPanel();
            this._btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this._btnEmitir = new DevExpress.XtraEditors.SimpleButton();

            this._tabla.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._lkpCuenta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._spinNumero.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtFecha.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtFecha.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._memoConcepto.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._chkLeyenda.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._chkImprimir.Properties)).BeginInit();
            this._pie.SuspendLayout();
            this.SuspendLayout();

            // _tabla
            this._tabla.AutoScroll = true;
            this._tabla.ColumnCount = 2;
            this._tabla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
            this._tabla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tabla.Controls.Add(this._lblPago, 0, 0);
            this._tabla.Controls.Add(this._lblPagoValor, 1, 0);
            this._tabla.Controls.Add(this._lblBeneficiario, 0, 1);
            this._tabla.Controls.Add(this._lblBeneficiarioValor, 1, 1);
            this._tabla.Controls.Add(this._lblImporte, 0, 2);
            this._tabla.Controls.Add(this._lblImporteValor, 1, 2);
            this._tabla.Controls.Add(this._lblForma, 0, 3);
            this._tabla.Controls.Add(this._lblFormaValor, 1, 3);
            this._tabla.Controls.Add(this._lblCuenta, 0, 4);
            this._tabla.Controls.Add(this._lkpCuenta, 1, 4);
            this._tabla.Controls.Add(this._lblNumero, 0, 5);
            this._tabla.Controls.Add(this._spinNumero, 1, 5);
            this._tabla.Controls.Add(this._lblFecha, 0, 6);
            this._tabla.Controls.Add(this._dtFecha, 1, 6);
            this._tabla.Controls.Add(this._lblConcepto, 0, 7);
            this._tabla.Controls.Add(this._memoConcepto, 1, 7);
            this._tabla.Controls.Add(this._chkLeyenda, 1, 8);
            this._tabla.Controls.Add(this._chkImprimir, 1, 9);
            this._tabla.Controls.Add(this._lblAvisos, 0, 10);
            this._tabla.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tabla.Location = new System.Drawing.Point(0, 0);
            this._tabla.Name = "_tabla";
            this._tabla.Padding = new System.Windows.Forms.Padding(12, 10, 12, 4);
            this._tabla.RowCount = 11;
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 64F));
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tabla.Size = new System.Drawing.Size(560, 420);
            this._tabla.TabIndex = 0;

            // _lblPago
            this._lblPago.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblPago.Name = "_lblPago";
            this._lblPago.Text = "Pago:";

            // _lblPagoValor
            this._lblPagoValor.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this._lblPagoValor.Appearance.Options.UseFont = true;
            this._lblPagoValor.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblPagoValor.Dock = System.Windows.Forms.DockStyle.Fill;
            this._lblPagoValor.Margin = new System.Windows.Forms.Padding(0, 6, 0, 4);
            this._lblPagoValor.Name = "_lblPagoValor";

            // _lblBeneficiario
            this._lblBeneficiario.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblBeneficiario.Name = "_lblBeneficiario";
            this._lblBeneficiario.Text = "Beneficiario:";

            // _lblBeneficiarioValor
            this._lblBeneficiarioValor.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this._lblBeneficiarioValor.Appearance.Options.UseFont = true;
            this._lblBeneficiarioValor.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblBeneficiarioValor.Dock = System.Windows.Forms.DockStyle.Fill;
            this._lblBeneficiarioValor.Margin = new System.Windows.Forms.Padding(0, 6, 0, 4);
            this._lblBeneficiarioValor.Name = "_lblBeneficiarioValor";

            // _lblImporte
            this._lblImporte.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblImporte.Name = "_lblImporte";
            this._lblImporte.Text = "Importe:";

            // _lblImporteValor
            this._lblImporteValor.Appearance.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold);
            this._lblImporteValor.Appearance.Options.UseFont = true;
            this._lblImporteValor.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblImporteValor.Dock = System.Windows.Forms.DockStyle.Fill;
            this._lblImporteValor.Margin = new System.Windows.Forms.Padding(0, 6, 0, 4);
            this._lblImporteValor.Name = "_lblImporteValor";

            // _lblForma
            this._lblForma.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblForma.Name = "_lblForma";
            this._lblForma.Text = "Forma de pago:";

            // _lblFormaValor
            this._lblFormaValor.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblFormaValor.Dock = System.Windows.Forms.DockStyle.Fill;
            this._lblFormaValor.Margin = new System.Windows.Forms.Padding(0, 6, 0, 4);
            this._lblFormaValor.Name = "_lblFormaValor";

            // _lblCuenta
            this._lblCuenta.Margin = new System.Windows.Forms.Padding(0, 8, 6, 4);
            this._lblCuenta.Name = "_lblCuenta";
            this._lblCuenta.Text = "Cuenta bancaria:";

            // _lkpCuenta
            this._lkpCuenta.Dock = System.Windows.Forms.DockStyle.Fill;
            this._lkpCuenta.Margin = new System.Windows.Forms.Padding(0, 4, 0, 4);
            this._lkpCuenta.Name = "_lkpCuenta";
            this._lkpCuenta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._lkpCuenta.Properties.NullText = "(elija la cuenta de la que sale el cheque)";
            this._lkpCuenta.Properties.ShowHeader = false;
            this._lkpCuenta.TabIndex = 0;
            this._lkpCuenta.EditValueChanged += new System.EventHandler(this.LkpCuenta_EditValueChanged);

            // _lblNumero
            this._lblNumero.Margin = new System.Windows.Forms.Padding(0, 8, 6, 4);
            this._lblNumero.Name = "_lblNumero";
            this._lblNumero.Text = "Número de cheque:";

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

            // _lblFecha
            this._lblFecha.Margin = new System.Windows.Forms.Padding(0, 8, 6, 4);
            this._lblFecha.Name = "_lblFecha";
            this._lblFecha.Text = "Fecha del cheque:";

            // _dtFecha
            this._dtFecha.EditValue = null;
            this._dtFecha.Margin = new System.Windows.Forms.Padding(0, 4, 0, 4);
            this._dtFecha.Name = "_dtFecha";
            this._dtFecha.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._dtFecha.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._dtFecha.Size = new System.Drawing.Size(140, 20);
            this._dtFecha.TabIndex = 2;

            // _lblConcepto
            this._lblConcepto.Margin = new System.Windows.Forms.Padding(0, 8, 6, 4);
            this._lblConcepto.Name = "_lblConcepto";
            this._lblConcepto.Text = "Concepto:";

            // _memoConcepto
            this._memoConcepto.Dock = System.Windows.Forms.DockStyle.Fill;
            this._memoConcepto.Margin = new System.Windows.Forms.Padding(0, 4, 0, 4);
            this._memoConcepto.Name = "_memoConcepto";
            this._memoConcepto.Properties.MaxLength = 300;
            this._memoConcepto.TabIndex = 3;

            // _chkLeyenda
            this._chkLeyenda.Dock = System.Windows.Forms.DockStyle.Fill;
            this._chkLeyenda.EditValue = true;
            this._chkLeyenda.Margin = new System.Windows.Forms.Padding(0, 4, 0, 2);
            this._chkLeyenda.Name = "_chkLeyenda";
            this._chkLeyenda.Properties.Caption = "Para abono en cuenta del beneficiario";
            this._chkLeyenda.TabIndex = 4;

            // _chkImprimir
            this._chkImprimir.Dock = System.Windows.Forms.DockStyle.Fill;
            this._chkImprimir.EditValue = true;
            this._chkImprimir.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._chkImprimir.Name = "_chkImprimir";
            this._chkImprimir.Properties.Caption = "Imprimir al emitir (sin marcar: registrar un cheque que ya se entregó)";
            this._chkImprimir.TabIndex = 5;

            // _lblAvisos
            this._lblAvisos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._tabla.SetColumnSpan(this._lblAvisos, 2);
            this._lblAvisos.Dock = System.Windows.Forms.DockStyle.Fill;
            this._lblAvisos.Margin = new System.Windows.Forms.Padding(0, 8, 0, 0);
            this._lblAvisos.Name = "_lblAvisos";

            // _pie
            this._pie.AutoSize = true;
            this._pie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._pie.Controls.Add(this._btnCerrar);
            this._pie.Controls.Add(this._btnEmitir);
            this._pie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._pie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this._pie.Location = new System.Drawing.Point(0, 420);
            this._pie.Name = "_pie";
            this._pie.Padding = new System.Windows.Forms.Padding(8, 6, 8, 8);
            this._pie.Size = new System.Drawing.Size(560, 45);
            this._pie.TabIndex = 1;

            // _btnCerrar
            this._btnCerrar.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            this._btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnCerrar.Name = "_btnCerrar";
            this._btnCerrar.Size = new System.Drawing.Size(100, 28);
            this._btnCerrar.TabIndex = 1;
            this._btnCerrar.Text = "Cerrar";

            // _btnEmitir
            this._btnEmitir.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            this._btnEmitir.Name = "_btnEmitir";
            this._btnEmitir.Size = new System.Drawing.Size(130, 28);
            this._btnEmitir.TabIndex = 0;
            this._btnEmitir.Text = "Emitir cheque";
            this._btnEmitir.Click += new System.EventHandler(this.BtnEmitir_Click);

            // FrmEmitirCheque
            this.AcceptButton = this._btnEmitir;
            this.CancelButton = this._btnCerrar;
            this.ClientSize = new System.Drawing.Size(560, 465);
            this.Controls.Add(this._tabla);
            this.Controls.Add(this._pie);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(460, 420);
            this.Name = "FrmEmitirCheque";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Emitir cheque";
            this.Load += new System.EventHandler(this.FrmEmitirCheque_Load);

            this._tabla.ResumeLayout(false);
            this._tabla.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._lkpCuenta.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._spinNumero.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtFecha.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtFecha.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._memoConcepto.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._chkLeyenda.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._chkImprimir.Properties)).EndInit();
            this._pie.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
