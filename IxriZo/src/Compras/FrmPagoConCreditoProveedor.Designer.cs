using DevExpress.XtraEditors;
using DevExpress.Utils;

namespace IxriZo.Compras
{
    partial class FrmPagoConCreditoProveedor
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
            this.lblInstruccion = new DevExpress.XtraEditors.LabelControl();
            this.flpFolio = new System.Windows.Forms.FlowLayoutPanel();
            this.txtFolio = new DevExpress.XtraEditors.TextEdit();
            this.btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            this.lblDevolucionTit = new DevExpress.XtraEditors.LabelControl();
            this.lblDevolucion = new DevExpress.XtraEditors.LabelControl();
            this.lblProveedorCreditoTit = new DevExpress.XtraEditors.LabelControl();
            this.lblProveedorCredito = new DevExpress.XtraEditors.LabelControl();
            this.lblPagaATit = new DevExpress.XtraEditors.LabelControl();
            this.lblPagaA = new DevExpress.XtraEditors.LabelControl();
            this.lblSaldoTit = new DevExpress.XtraEditors.LabelControl();
            this.lblSaldo = new DevExpress.XtraEditors.LabelControl();
            this.lblPorPagarTit = new DevExpress.XtraEditors.LabelControl();
            this.lblPorPagar = new DevExpress.XtraEditors.LabelControl();
            this.lblMontoTit = new DevExpress.XtraEditors.LabelControl();
            this.spnMonto = new DevExpress.XtraEditors.SpinEdit();
            this.lblQueda = new DevExpress.XtraEditors.LabelControl();
            this.lblAviso = new DevExpress.XtraEditors.LabelControl();
            this.flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            this.btnAplicar = new DevExpress.XtraEditors.SimpleButton();
            this.tlpRaiz.SuspendLayout();
            this.flpFolio.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtFolio.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnMonto.Properties)).BeginInit();
            this.flpBotones.SuspendLayout();
            this.SuspendLayout();
            // 
            // tlpRaiz
            // 
            this.tlpRaiz.ColumnCount = 2;
            this.tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpRaiz.Controls.Add(this.lblInstruccion, 0, 0);
            this.tlpRaiz.Controls.Add(this.flpFolio, 0, 1);
            this.tlpRaiz.Controls.Add(this.lblDevolucionTit, 0, 2);
            this.tlpRaiz.Controls.Add(this.lblDevolucion, 1, 2);
            this.tlpRaiz.Controls.Add(this.lblProveedorCreditoTit, 0, 3);
            this.tlpRaiz.Controls.Add(this.lblProveedorCredito, 1, 3);
            this.tlpRaiz.Controls.Add(this.lblPagaATit, 0, 4);
            this.tlpRaiz.Controls.Add(this.lblPagaA, 1, 4);
            this.tlpRaiz.Controls.Add(this.lblSaldoTit, 0, 5);
            this.tlpRaiz.Controls.Add(this.lblSaldo, 1, 5);
            this.tlpRaiz.Controls.Add(this.lblPorPagarTit, 0, 6);
            this.tlpRaiz.Controls.Add(this.lblPorPagar, 1, 6);
            this.tlpRaiz.Controls.Add(this.lblMontoTit, 0, 7);
            this.tlpRaiz.Controls.Add(this.spnMonto, 1, 7);
            this.tlpRaiz.Controls.Add(this.lblQueda, 0, 8);
            this.tlpRaiz.Controls.Add(this.lblAviso, 0, 9);
            this.tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpRaiz.Name = "tlpRaiz";
            this.tlpRaiz.Padding = new System.Windows.Forms.Padding(14, 12, 14, 4);
            this.tlpRaiz.RowCount = 11;
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpRaiz.Size = new System.Drawing.Size(520, 340);
            this.tlpRaiz.TabIndex = 0;
            // 
            // lblInstruccion
            // 
            this.tlpRaiz.SetColumnSpan(this.lblInstruccion, 2);
            this.lblInstruccion.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblInstruccion.Appearance.Options.UseTextOptions = true;
            this.lblInstruccion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblInstruccion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblInstruccion.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);
            this.lblInstruccion.Name = "lblInstruccion";
            this.lblInstruccion.Size = new System.Drawing.Size(486, 13);
            this.lblInstruccion.TabIndex = 0;
            this.lblInstruccion.Text = "Folio de la devolución a proveedor (el de su comprobante, serie DP):";
            // 
            // flpFolio
            // 
            this.tlpRaiz.SetColumnSpan(this.flpFolio, 2);
            this.flpFolio.AutoSize = true;
            this.flpFolio.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpFolio.Controls.Add(this.txtFolio);
            this.flpFolio.Controls.Add(this.btnConsultar);
            this.flpFolio.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            this.flpFolio.Name = "flpFolio";
            this.flpFolio.Size = new System.Drawing.Size(392, 34);
            this.flpFolio.TabIndex = 1;
            this.flpFolio.WrapContents = false;
            // 
            // txtFolio
            // 
            this.txtFolio.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.txtFolio.Margin = new System.Windows.Forms.Padding(3, 5, 6, 3);
            this.txtFolio.Name = "txtFolio";
            this.txtFolio.Properties.Appearance.FontSizeDelta = 2;
            this.txtFolio.Properties.Appearance.Options.UseFont = true;
            this.txtFolio.Properties.MaxLength = 60;
            this.txtFolio.Size = new System.Drawing.Size(250, 24);
            this.txtFolio.TabIndex = 0;
            this.txtFolio.EditValueChanged += new System.EventHandler(this.txtFolio_EditValueChanged);
            // 
            // btnConsultar
            // 
            this.btnConsultar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnConsultar.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            this.btnConsultar.Name = "btnConsultar";
            this.btnConsultar.Size = new System.Drawing.Size(120, 30);
            this.btnConsultar.TabIndex = 1;
            this.btnConsultar.Text = "Consultar";
            this.btnConsultar.Click += new System.EventHandler(this.btnConsultar_Click);
            // 
            // lblDevolucionTit
            // 
            this.lblDevolucionTit.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblDevolucionTit.Margin = new System.Windows.Forms.Padding(3, 4, 10, 4);
            this.lblDevolucionTit.Name = "lblDevolucionTit";
            this.lblDevolucionTit.TabIndex = 2;
            this.lblDevolucionTit.Text = "Devolución:";
            // 
            // lblDevolucion
            // 
            this.lblDevolucion.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblDevolucion.Appearance.Options.UseTextOptions = true;
            this.lblDevolucion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblDevolucion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblDevolucion.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.lblDevolucion.Name = "lblDevolucion";
            this.lblDevolucion.Size = new System.Drawing.Size(350, 13);
            this.lblDevolucion.TabIndex = 3;
            this.lblDevolucion.Text = "—";
            // 
            // lblProveedorCreditoTit
            // 
            this.lblProveedorCreditoTit.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblProveedorCreditoTit.Margin = new System.Windows.Forms.Padding(3, 4, 10, 4);
            this.lblProveedorCreditoTit.Name = "lblProveedorCreditoTit";
            this.lblProveedorCreditoTit.TabIndex = 4;
            this.lblProveedorCreditoTit.Text = "Proveedor del crédito:";
            // 
            // lblProveedorCredito
            // 
            this.lblProveedorCredito.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblProveedorCredito.Appearance.Options.UseTextOptions = true;
            this.lblProveedorCredito.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblProveedorCredito.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblProveedorCredito.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.lblProveedorCredito.Name = "lblProveedorCredito";
            this.lblProveedorCredito.Size = new System.Drawing.Size(350, 13);
            this.lblProveedorCredito.TabIndex = 5;
            this.lblProveedorCredito.Text = "—";
            // 
            // lblPagaATit
            // 
            this.lblPagaATit.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblPagaATit.Margin = new System.Windows.Forms.Padding(3, 4, 10, 4);
            this.lblPagaATit.Name = "lblPagaATit";
            this.lblPagaATit.TabIndex = 6;
            this.lblPagaATit.Text = "Se le paga a:";
            // 
            // lblPagaA
            // 
            this.lblPagaA.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblPagaA.Appearance.Options.UseTextOptions = true;
            this.lblPagaA.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblPagaA.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblPagaA.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.lblPagaA.Name = "lblPagaA";
            this.lblPagaA.Size = new System.Drawing.Size(350, 13);
            this.lblPagaA.TabIndex = 7;
            this.lblPagaA.Text = "—";
            // 
            // lblSaldoTit
            // 
            this.lblSaldoTit.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblSaldoTit.Margin = new System.Windows.Forms.Padding(3, 4, 10, 4);
            this.lblSaldoTit.Name = "lblSaldoTit";
            this.lblSaldoTit.TabIndex = 8;
            this.lblSaldoTit.Text = "Crédito disponible:";
            // 
            // lblSaldo
            // 
            this.lblSaldo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblSaldo.Appearance.FontSizeDelta = 3;
            this.lblSaldo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblSaldo.Appearance.Options.UseFont = true;
            this.lblSaldo.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.lblSaldo.Name = "lblSaldo";
            this.lblSaldo.TabIndex = 9;
            this.lblSaldo.Text = "—";
            // 
            // lblPorPagarTit
            // 
            this.lblPorPagarTit.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblPorPagarTit.Margin = new System.Windows.Forms.Padding(3, 4, 10, 4);
            this.lblPorPagarTit.Name = "lblPorPagarTit";
            this.lblPorPagarTit.TabIndex = 10;
            this.lblPorPagarTit.Text = "Por pagar:";
            // 
            // lblPorPagar
            // 
            this.lblPorPagar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblPorPagar.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblPorPagar.Appearance.Options.UseFont = true;
            this.lblPorPagar.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.lblPorPagar.Name = "lblPorPagar";
            this.lblPorPagar.TabIndex = 11;
            this.lblPorPagar.Text = "$0.00";
            // 
            // lblMontoTit
            // 
            this.lblMontoTit.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblMontoTit.Margin = new System.Windows.Forms.Padding(3, 6, 10, 4);
            this.lblMontoTit.Name = "lblMontoTit";
            this.lblMontoTit.TabIndex = 12;
            this.lblMontoTit.Text = "Importe a aplicar:";
            // 
            // spnMonto
            // 
            this.spnMonto.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.spnMonto.EditValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.spnMonto.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.spnMonto.Name = "spnMonto";
            this.spnMonto.Properties.Appearance.FontSizeDelta = 2;
            this.spnMonto.Properties.Appearance.Options.UseFont = true;
            this.spnMonto.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.spnMonto.Properties.DisplayFormat.FormatString = "N2";
            this.spnMonto.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spnMonto.Properties.EditFormat.FormatString = "N2";
            this.spnMonto.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spnMonto.Properties.Mask.EditMask = "n2";
            this.spnMonto.Properties.MaxValue = new decimal(new int[] {
            999999999,
            0,
            0,
            0});
            this.spnMonto.Properties.MinValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.spnMonto.Size = new System.Drawing.Size(180, 24);
            this.spnMonto.TabIndex = 13;
            this.spnMonto.EditValueChanged += new System.EventHandler(this.spnMonto_EditValueChanged);
            // 
            // lblQueda
            // 
            this.tlpRaiz.SetColumnSpan(this.lblQueda, 2);
            this.lblQueda.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblQueda.Appearance.Options.UseTextOptions = true;
            this.lblQueda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblQueda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblQueda.Margin = new System.Windows.Forms.Padding(3, 8, 3, 4);
            this.lblQueda.Name = "lblQueda";
            this.lblQueda.Size = new System.Drawing.Size(486, 13);
            this.lblQueda.TabIndex = 14;
            this.lblQueda.Text = "—";
            // 
            // lblAviso
            // 
            this.tlpRaiz.SetColumnSpan(this.lblAviso, 2);
            this.lblAviso.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblAviso.Appearance.Options.UseTextOptions = true;
            this.lblAviso.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblAviso.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.lblAviso.Name = "lblAviso";
            this.lblAviso.Size = new System.Drawing.Size(486, 13);
            this.lblAviso.TabIndex = 15;
            this.lblAviso.Text = "—";
            // 
            // flpBotones
            // 
            this.flpBotones.AutoSize = true;
            this.flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpBotones.Controls.Add(this.btnCancelar);
            this.flpBotones.Controls.Add(this.btnAplicar);
            this.flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpBotones.Name = "flpBotones";
            this.flpBotones.Padding = new System.Windows.Forms.Padding(8, 4, 12, 10);
            this.flpBotones.Size = new System.Drawing.Size(520, 46);
            this.flpBotones.TabIndex = 1;
            // 
            // btnCancelar
            // 
            this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancelar.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(120, 32);
            this.btnCancelar.TabIndex = 1;
            this.btnCancelar.Text = "Cancelar";
            // 
            // btnAplicar
            // 
            this.btnAplicar.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            this.btnAplicar.Name = "btnAplicar";
            this.btnAplicar.Size = new System.Drawing.Size(150, 32);
            this.btnAplicar.TabIndex = 0;
            this.btnAplicar.Text = "Aplicar crédito";
            this.btnAplicar.Click += new System.EventHandler(this.btnAplicar_Click);
            // 
            // FrmPagoConCreditoProveedor
            // 
            this.AcceptButton = this.btnAplicar;
            this.CancelButton = this.btnCancelar;
            this.ClientSize = new System.Drawing.Size(520, 386);
            this.Controls.Add(this.tlpRaiz);
            this.Controls.Add(this.flpBotones);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmPagoConCreditoProveedor";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = Titulo;
            this.Load += new System.EventHandler(this.FrmPagoConCreditoProveedor_Load);
            this.tlpRaiz.ResumeLayout(false);
            this.tlpRaiz.PerformLayout();
            this.flpFolio.ResumeLayout(false);
            this.flpFolio.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtFolio.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnMonto.Properties)).EndInit();
            this.flpBotones.ResumeLayout(false);
            this.flpBotones.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        private System.Windows.Forms.TableLayoutPanel tlpRaiz;
        private DevExpress.XtraEditors.LabelControl lblInstruccion;
        private System.Windows.Forms.FlowLayoutPanel flpFolio;
        private DevExpress.XtraEditors.TextEdit txtFolio;
        private DevExpress.XtraEditors.SimpleButton btnConsultar;
        private DevExpress.XtraEditors.LabelControl lblDevolucionTit;
        private DevExpress.XtraEditors.LabelControl lblDevolucion;
        private DevExpress.XtraEditors.LabelControl lblProveedorCreditoTit;
        private DevExpress.XtraEditors.LabelControl lblProveedorCredito;
        private DevExpress.XtraEditors.LabelControl lblPagaATit;
        private DevExpress.XtraEditors.LabelControl lblPagaA;
        private DevExpress.XtraEditors.LabelControl lblSaldoTit;
        private DevExpress.XtraEditors.LabelControl lblSaldo;
        private DevExpress.XtraEditors.LabelControl lblPorPagarTit;
        private DevExpress.XtraEditors.LabelControl lblPorPagar;
        private DevExpress.XtraEditors.LabelControl lblMontoTit;
        private DevExpress.XtraEditors.SpinEdit spnMonto;
        private DevExpress.XtraEditors.LabelControl lblQueda;
        private DevExpress.XtraEditors.LabelControl lblAviso;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;
        private DevExpress.XtraEditors.SimpleButton btnAplicar;
    }
}
