namespace IxriZo.Restaurante
{
    partial class FrmSeleccionarComponentesKit
    {
#pragma warning disable CS8618
        private System.ComponentModel.IContainer components = null!;
        private DevExpress.XtraEditors.LabelControl _lblTitulo = null!;
        private DevExpress.XtraEditors.LabelControl _lblPaso = null!;
        private DevExpress.XtraEditors.LabelControl _lblSlotEt = null!;
        private DevExpress.XtraEditors.LabelControl _lblYaElegidos = null!;
        private System.Windows.Forms.FlowLayoutPanel _flowOpciones = null!;
        private System.Windows.Forms.TableLayoutPanel tlpBotones = null!;
        private DevExpress.XtraEditors.SimpleButton _btnOmitir = null!;
        private DevExpress.XtraEditors.SimpleButton _btnCancelar = null!;
#pragma warning restore CS8618

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _lblTitulo = new DevExpress.XtraEditors.LabelControl();
            _lblPaso = new DevExpress.XtraEditors.LabelControl();
            _lblSlotEt = new DevExpress.XtraEditors.LabelControl();
            _lblYaElegidos = new DevExpress.XtraEditors.LabelControl();
            _flowOpciones = new System.Windows.Forms.FlowLayoutPanel();
            tlpBotones = new System.Windows.Forms.TableLayoutPanel();
            _btnOmitir = new DevExpress.XtraEditors.SimpleButton();
            _btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            tlpBotones.SuspendLayout();
            SuspendLayout();
            // 
            // _lblTitulo
            // 
            _lblTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblTitulo.Dock = System.Windows.Forms.DockStyle.Top;
            _lblTitulo.Name = "_lblTitulo";
            _lblTitulo.Padding = new System.Windows.Forms.Padding(0, 0, 0, 4);
            _lblTitulo.Size = new System.Drawing.Size(788, 24);
            _lblTitulo.TabIndex = 0;
            _lblTitulo.Text = "Kit:";
            // 
            // _lblPaso
            // 
            _lblPaso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblPaso.Dock = System.Windows.Forms.DockStyle.Top;
            _lblPaso.Name = "_lblPaso";
            _lblPaso.Padding = new System.Windows.Forms.Padding(0, 0, 0, 4);
            _lblPaso.Size = new System.Drawing.Size(788, 18);
            _lblPaso.TabIndex = 1;
            // 
            // _lblSlotEt
            // 
            _lblSlotEt.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblSlotEt.Dock = System.Windows.Forms.DockStyle.Top;
            _lblSlotEt.Name = "_lblSlotEt";
            _lblSlotEt.Padding = new System.Windows.Forms.Padding(0, 0, 0, 4);
            _lblSlotEt.Size = new System.Drawing.Size(788, 24);
            _lblSlotEt.TabIndex = 2;
            // 
            // _lblYaElegidos
            // 
            _lblYaElegidos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblYaElegidos.Dock = System.Windows.Forms.DockStyle.Top;
            _lblYaElegidos.Name = "_lblYaElegidos";
            _lblYaElegidos.Padding = new System.Windows.Forms.Padding(0, 0, 0, 6);
            _lblYaElegidos.Size = new System.Drawing.Size(788, 20);
            _lblYaElegidos.TabIndex = 3;
            // 
            // _flowOpciones
            // 
            _flowOpciones.AutoScroll = true;
            _flowOpciones.Dock = System.Windows.Forms.DockStyle.Fill;
            _flowOpciones.Name = "_flowOpciones";
            _flowOpciones.TabIndex = 4;
            // 
            // tlpBotones
            // 
            tlpBotones.ColumnCount = 3;
            tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpBotones.Controls.Add(_btnOmitir, 0, 0);
            tlpBotones.Controls.Add(_btnCancelar, 2, 0);
            tlpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            tlpBotones.Name = "tlpBotones";
            tlpBotones.Padding = new System.Windows.Forms.Padding(0, 8, 0, 0);
            tlpBotones.RowCount = 1;
            tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpBotones.Size = new System.Drawing.Size(788, 62);
            tlpBotones.TabIndex = 5;
            // 
            // _btnOmitir
            // 
            _btnOmitir.Margin = new System.Windows.Forms.Padding(0);
            _btnOmitir.Name = "_btnOmitir";
            _btnOmitir.Size = new System.Drawing.Size(180, 48);
            _btnOmitir.TabIndex = 0;
            _btnOmitir.Text = "Omitir (sin elegir)";
            _btnOmitir.Click += _btnOmitir_Click;
            // 
            // _btnCancelar
            // 
            _btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            _btnCancelar.Margin = new System.Windows.Forms.Padding(0);
            _btnCancelar.Name = "_btnCancelar";
            _btnCancelar.Size = new System.Drawing.Size(160, 48);
            _btnCancelar.TabIndex = 1;
            _btnCancelar.Text = "Cancelar kit";
            // 
            // FrmSeleccionarComponentesKit
            // 
            CancelButton = _btnCancelar;
            ClientSize = new System.Drawing.Size(820, 560);
            Controls.Add(_flowOpciones); // el de relleno va PRIMERO: Fill llena lo que queda, y las barras piden su espacio.
            Controls.Add(_lblYaElegidos);
            Controls.Add(_lblSlotEt);
            Controls.Add(_lblPaso);
            Controls.Add(_lblTitulo);
            Controls.Add(tlpBotones);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmSeleccionarComponentesKit";
            Padding = new System.Windows.Forms.Padding(16, 12, 16, 12);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Componentes del kit";
            Load += FrmSeleccionarComponentesKit_Load;
            tlpBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
