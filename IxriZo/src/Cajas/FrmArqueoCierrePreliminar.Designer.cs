using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;

namespace IxriZo.Cajas
{
    partial class FrmArqueoCierrePreliminar
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel _tlpRaiz;
        private LabelControl _lblTitulo;
        private LabelControl _lblInstruccion;
        private LabelControl _lblEfectivoEsperado;
        private LabelControl _lblEfectivoReal;
        private TextEdit _txtEfectivoReal;
        private LabelControl _lblDiferencia;
        private LabelControl _lblObservaciones;
        private MemoEdit _txtObservaciones;
        private System.Windows.Forms.FlowLayoutPanel _flpBotones;
        private SimpleButton _btnCancelar;
        private SimpleButton _btnConciliar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
            _lblTitulo = new LabelControl();
            _lblInstruccion = new LabelControl();
            _lblEfectivoEsperado = new LabelControl();
            _lblEfectivoReal = new LabelControl();
            _txtEfectivoReal = new TextEdit();
            _lblDiferencia = new LabelControl();
            _lblObservaciones = new LabelControl();
            _txtObservaciones = new MemoEdit();
            _flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            _btnCancelar = new SimpleButton();
            _btnConciliar = new SimpleButton();
            _tlpRaiz.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtEfectivoReal.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtObservaciones.Properties).BeginInit();
            _flpBotones.SuspendLayout();
            SuspendLayout();
            //
            // _tlpRaiz
            //
            _tlpRaiz.ColumnCount = 2;
            _tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 170F));
            _tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            _tlpRaiz.Controls.Add(_lblTitulo, 0, 0);
            _tlpRaiz.Controls.Add(_lblInstruccion, 0, 1);
            _tlpRaiz.Controls.Add(_lblEfectivoEsperado, 0, 2);
            _tlpRaiz.Controls.Add(_lblEfectivoReal, 0, 3);
            _tlpRaiz.Controls.Add(_txtEfectivoReal, 1, 3);
            _tlpRaiz.Controls.Add(_lblDiferencia, 0, 4);
            _tlpRaiz.Controls.Add(_lblObservaciones, 0, 5);
            _tlpRaiz.Controls.Add(_txtObservaciones, 1, 5);
            _tlpRaiz.Controls.Add(_flpBotones, 0, 6);
            _tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
            _tlpRaiz.Name = "_tlpRaiz";
            _tlpRaiz.Padding = new System.Windows.Forms.Padding(12, 12, 12, 10);
            _tlpRaiz.RowCount = 7;
            _tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
            _tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            _tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 72F));
            _tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            _tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpRaiz.Size = new System.Drawing.Size(600, 384);
            _tlpRaiz.TabIndex = 0;
            //
            // _lblTitulo
            //
            _lblTitulo.Appearance.FontSizeDelta = 1;
            _lblTitulo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            _lblTitulo.Appearance.Options.UseFont = true;
            _tlpRaiz.SetColumnSpan(_lblTitulo, 2);
            _lblTitulo.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);
            _lblTitulo.Name = "_lblTitulo";
            _lblTitulo.TabIndex = 0;
            _lblTitulo.Text = "⚠ Corte Z preliminar pendiente de arqueo físico";
            //
            // _lblInstruccion
            //
            _lblInstruccion.Appearance.Options.UseTextOptions = true;
            _lblInstruccion.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
            _lblInstruccion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblInstruccion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _tlpRaiz.SetColumnSpan(_lblInstruccion, 2);
            _lblInstruccion.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblInstruccion.Name = "_lblInstruccion";
            _lblInstruccion.TabIndex = 1;
            _lblInstruccion.Text = "El corte anterior quedó cerrado sin arqueo. Cuente el efectivo físico del cajón y capture el monto contado: el esperado y la diferencia se muestran al conciliar (conteo ciego).";
            //
            // _lblEfectivoEsperado
            //
            _lblEfectivoEsperado.Appearance.Options.UseTextOptions = true;
            _lblEfectivoEsperado.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
            _lblEfectivoEsperado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblEfectivoEsperado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _tlpRaiz.SetColumnSpan(_lblEfectivoEsperado, 2);
            _lblEfectivoEsperado.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblEfectivoEsperado.Name = "_lblEfectivoEsperado";
            _lblEfectivoEsperado.TabIndex = 2;
            _lblEfectivoEsperado.Text = "Efectivo esperado: se mostrará al conciliar, junto con la diferencia.";
            //
            // _lblEfectivoReal
            //
            _lblEfectivoReal.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblEfectivoReal.Name = "_lblEfectivoReal";
            _lblEfectivoReal.TabIndex = 3;
            _lblEfectivoReal.Text = "Efectivo real contado:";
            //
            // _txtEfectivoReal
            //
            _txtEfectivoReal.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _txtEfectivoReal.Name = "_txtEfectivoReal";
            _txtEfectivoReal.Properties.Mask.EditMask = "n2";
            _txtEfectivoReal.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.Numeric;
            _txtEfectivoReal.Properties.Mask.UseMaskAsDisplayFormat = true;
            _txtEfectivoReal.Size = new System.Drawing.Size(200, 24);
            _txtEfectivoReal.TabIndex = 4;
            //
            // _lblDiferencia
            //
            _lblDiferencia.Appearance.FontSizeDelta = 1;
            _lblDiferencia.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            _lblDiferencia.Appearance.Options.UseFont = true;
            _lblDiferencia.Appearance.Options.UseTextOptions = true;
            _lblDiferencia.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _lblDiferencia.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblDiferencia.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _tlpRaiz.SetColumnSpan(_lblDiferencia, 2);
            _lblDiferencia.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblDiferencia.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            _lblDiferencia.Name = "_lblDiferencia";
            _lblDiferencia.Padding = new System.Windows.Forms.Padding(6, 2, 6, 2);
            _lblDiferencia.TabIndex = 5;
            //
            // _lblObservaciones
            //
            _lblObservaciones.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            _lblObservaciones.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            _lblObservaciones.Name = "_lblObservaciones";
            _lblObservaciones.TabIndex = 6;
            _lblObservaciones.Text = "Observaciones del arqueo:";
            //
            // _txtObservaciones
            //
            _txtObservaciones.Dock = System.Windows.Forms.DockStyle.Fill;
            _txtObservaciones.Name = "_txtObservaciones";
            _txtObservaciones.Properties.MaxLength = 500;
            _txtObservaciones.TabIndex = 7;
            //
            // _flpBotones
            //
            _flpBotones.AutoSize = true;
            _flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tlpRaiz.SetColumnSpan(_flpBotones, 2);
            _flpBotones.Controls.Add(_btnCancelar);
            _flpBotones.Controls.Add(_btnConciliar);
            _flpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
            _flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            _flpBotones.Margin = new System.Windows.Forms.Padding(0, 6, 0, 0);
            _flpBotones.Name = "_flpBotones";
            _flpBotones.TabIndex = 8;
            //
            // _btnCancelar
            //
            _btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            _btnCancelar.Name = "_btnCancelar";
            _btnCancelar.Size = new System.Drawing.Size(190, 36);
            _btnCancelar.TabIndex = 1;
            _btnCancelar.Text = "Cancelar (no abrir caja)";
            //
            // _btnConciliar
            //
            _btnConciliar.Name = "_btnConciliar";
            _btnConciliar.Size = new System.Drawing.Size(190, 36);
            _btnConciliar.TabIndex = 0;
            _btnConciliar.Text = "Conciliar y abrir caja";
            _btnConciliar.Click += new System.EventHandler(BtnConciliar_Click);
            //
            // FrmArqueoCierrePreliminar
            //
            AcceptButton = _btnConciliar;
            CancelButton = _btnCancelar;
            ClientSize = new System.Drawing.Size(600, 384);
            ControlBox = false;
            Controls.Add(_tlpRaiz);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmArqueoCierrePreliminar";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Arqueo pendiente";
            Load += new System.EventHandler(FrmArqueoCierrePreliminar_Load);
            _tlpRaiz.ResumeLayout(false);
            _tlpRaiz.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtEfectivoReal.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtObservaciones.Properties).EndInit();
            _flpBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
