namespace IxriZo.Lavanderia
{
    partial class FrmTableroLavanderia
    {
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.FlowLayoutPanel _flpBarra;
        private System.Windows.Forms.FlowLayoutPanel _flpBuscar;
        private DevExpress.XtraEditors.LabelControl _lblBuscar;
        private DevExpress.XtraEditors.TextEdit _txtBuscar;
        private DevExpress.XtraEditors.SimpleButton _btnBuscar;
        private DevExpress.XtraEditors.SimpleButton _btnRefrescar;
        private DevExpress.XtraEditors.LabelControl _lblResumen;
        private TableroLavanderiaLienzo _board;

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
            _flpBarra = new System.Windows.Forms.FlowLayoutPanel();
            _flpBuscar = new System.Windows.Forms.FlowLayoutPanel();
            _lblBuscar = new DevExpress.XtraEditors.LabelControl();
            _txtBuscar = new DevExpress.XtraEditors.TextEdit();
            _btnBuscar = new DevExpress.XtraEditors.SimpleButton();
            _btnRefrescar = new DevExpress.XtraEditors.SimpleButton();
            _lblResumen = new DevExpress.XtraEditors.LabelControl();
            _board = new TableroLavanderiaLienzo();
            _flpBarra.SuspendLayout();
            _flpBuscar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(_txtBuscar.Properties)).BeginInit();
            SuspendLayout();
            //
            // _flpBarra
            //
            _flpBarra.AutoSize = true;
            _flpBarra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _flpBarra.Controls.Add(_flpBuscar);
            _flpBarra.Controls.Add(_btnRefrescar);
            _flpBarra.Controls.Add(_lblResumen);
            _flpBarra.Dock = System.Windows.Forms.DockStyle.Top;
            _flpBarra.Name = "_flpBarra";
            _flpBarra.Padding = new System.Windows.Forms.Padding(8, 6, 8, 2);
            _flpBarra.TabIndex = 0;
            //
            // _flpBuscar
            //
            _flpBuscar.AutoSize = true;
            _flpBuscar.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _flpBuscar.Controls.Add(_lblBuscar);
            _flpBuscar.Controls.Add(_txtBuscar);
            _flpBuscar.Controls.Add(_btnBuscar);
            _flpBuscar.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            _flpBuscar.Name = "_flpBuscar";
            _flpBuscar.TabIndex = 0;
            _flpBuscar.WrapContents = false;
            //
            // _lblBuscar
            //
            _lblBuscar.Margin = new System.Windows.Forms.Padding(3, 7, 3, 3);
            _lblBuscar.Name = "_lblBuscar";
            _lblBuscar.TabIndex = 0;
            _lblBuscar.Text = "Buscar";
            //
            // _txtBuscar
            //
            _txtBuscar.Margin = new System.Windows.Forms.Padding(3, 4, 3, 3);
            _txtBuscar.Name = "_txtBuscar";
            _txtBuscar.Properties.NullValuePrompt = "Folio, cliente o teléfono";
            _txtBuscar.Size = new System.Drawing.Size(220, 22);
            _txtBuscar.TabIndex = 1;
            _txtBuscar.KeyDown += TxtBuscar_KeyDown;
            //
            // _btnBuscar
            //
            _btnBuscar.Name = "_btnBuscar";
            _btnBuscar.Size = new System.Drawing.Size(90, 27);
            _btnBuscar.TabIndex = 2;
            _btnBuscar.Text = "Buscar";
            _btnBuscar.Click += BtnBuscar_Click;
            //
            // _btnRefrescar
            //
            _btnRefrescar.Name = "_btnRefrescar";
            _btnRefrescar.Size = new System.Drawing.Size(100, 27);
            _btnRefrescar.TabIndex = 1;
            _btnRefrescar.Text = "Refrescar";
            _btnRefrescar.Click += BtnRefrescar_Click;
            //
            // _lblResumen
            //
            _lblResumen.Margin = new System.Windows.Forms.Padding(12, 7, 3, 3);
            _lblResumen.Name = "_lblResumen";
            _lblResumen.TabIndex = 2;
            _lblResumen.Text = "Leyendo las órdenes pendientes…";
            //
            // _board
            //
            _board.AutoScroll = true;
            _board.Dock = System.Windows.Forms.DockStyle.Fill;
            _board.Name = "_board";
            _board.Padding = new System.Windows.Forms.Padding(4);
            _board.TabIndex = 1;
            _board.WrapContents = false;
            _board.Resize += Board_Resize;
            //
            // FrmTableroLavanderia
            //
            ClientSize = new System.Drawing.Size(1100, 640);
            Controls.Add(_board);
            Controls.Add(_flpBarra);
            Name = "FrmTableroLavanderia";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Tablero";
            Load += FrmTableroLavanderia_Load;
            _flpBuscar.ResumeLayout(false);
            _flpBuscar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(_txtBuscar.Properties)).EndInit();
            _flpBarra.ResumeLayout(false);
            _flpBarra.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
