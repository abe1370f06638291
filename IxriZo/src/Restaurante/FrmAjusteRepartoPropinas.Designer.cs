namespace IxriZo.Restaurante
{
    partial class FrmAjusteRepartoPropinas
    {
        /// <summary>Descripción requerida.</summary>
        private System.ComponentModel.IContainer components = null;

        private DevExpress.XtraEditors.LabelControl _lblResumen;
        private System.Windows.Forms.TableLayoutPanel tlpCuerpo;
        private DevExpress.XtraEditors.LabelControl lblEmpleados;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _vista;
        private DevExpress.XtraEditors.LabelControl lblMotivo;
        private DevExpress.XtraEditors.MemoEdit _txtMotivo;
        private DevExpress.XtraEditors.LabelControl _lblEstado;
        private System.Windows.Forms.FlowLayoutPanel flpPie;
        private DevExpress.XtraEditors.SimpleButton btnGuardar;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _lblResumen = new DevExpress.XtraEditors.LabelControl();
            tlpCuerpo = new System.Windows.Forms.TableLayoutPanel();
            lblEmpleados = new DevExpress.XtraEditors.LabelControl();
            _grid = new DevExpress.XtraGrid.GridControl();
            _vista = new DevExpress.XtraGrid.Views.Grid.GridView();
            lblMotivo = new DevExpress.XtraEditors.LabelControl();
            _txtMotivo = new DevExpress.XtraEditors.MemoEdit();
            _lblEstado = new DevExpress.XtraEditors.LabelControl();
            flpPie = new System.Windows.Forms.FlowLayoutPanel();
            btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            tlpCuerpo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_vista).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtMotivo.Properties).BeginInit();
            flpPie.SuspendLayout();
            SuspendLayout();
            // 
            // _lblResumen
            // 
            _lblResumen.Appearance.Options.UseTextOptions = true;
            _lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblResumen.Dock = System.Windows.Forms.DockStyle.Top;
            _lblResumen.Name = "_lblResumen";
            _lblResumen.Padding = new System.Windows.Forms.Padding(10, 8, 10, 6);
            _lblResumen.TabIndex = 0;
            // 
            // tlpCuerpo
            // 
            tlpCuerpo.ColumnCount = 1;
            tlpCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpCuerpo.Controls.Add(lblEmpleados, 0, 0);
            tlpCuerpo.Controls.Add(_grid, 0, 1);
            tlpCuerpo.Controls.Add(lblMotivo, 0, 2);
            tlpCuerpo.Controls.Add(_txtMotivo, 0, 3);
            tlpCuerpo.Controls.Add(_lblEstado, 0, 4);
            tlpCuerpo.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpCuerpo.Name = "tlpCuerpo";
            tlpCuerpo.Padding = new System.Windows.Forms.Padding(8, 0, 8, 0);
            tlpCuerpo.RowCount = 5;
            tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 64F));
            tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCuerpo.Size = new System.Drawing.Size(720, 420);
            tlpCuerpo.TabIndex = 1;
            // 
            // lblEmpleados
            // 
            lblEmpleados.Margin = new System.Windows.Forms.Padding(4, 6, 4, 2);
            lblEmpleados.Name = "lblEmpleados";
            lblEmpleados.TabIndex = 0;
            lblEmpleados.Text = "Ajuste por empleado (positivo = se le entrega más; negativo = lo regresa)";
            // 
            // _grid
            // 
            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.MainView = _vista;
            _grid.Name = "_grid";
            _grid.TabIndex = 1;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vista });
            // 
            // _vista
            // 
            _vista.GridControl = _grid;
            _vista.Name = "_vista";
            _vista.OptionsView.ShowGroupPanel = false;
            _vista.OptionsView.ShowFooter = true;
            _vista.CellValueChanged += _vista_CellValueChanged;
            // 
            // lblMotivo
            // 
            lblMotivo.Margin = new System.Windows.Forms.Padding(4, 8, 4, 2);
            lblMotivo.Name = "lblMotivo";
            lblMotivo.TabIndex = 2;
            lblMotivo.Text = "Motivo del ajuste (obligatorio: va en la bitácora y en la póliza)";
            // 
            // _txtMotivo
            // 
            _txtMotivo.Dock = System.Windows.Forms.DockStyle.Fill;
            _txtMotivo.Name = "_txtMotivo";
            _txtMotivo.Properties.MaxLength = 300;
            _txtMotivo.TabIndex = 3;
            // 
            // _lblEstado
            // 
            _lblEstado.Appearance.Options.UseTextOptions = true;
            _lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblEstado.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblEstado.Margin = new System.Windows.Forms.Padding(4, 6, 4, 4);
            _lblEstado.Name = "_lblEstado";
            _lblEstado.TabIndex = 4;
            // 
            // flpPie
            // 
            flpPie.AutoSize = true;
            flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpPie.Controls.Add(btnGuardar);
            flpPie.Controls.Add(btnCancelar);
            flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpPie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpPie.Name = "flpPie";
            flpPie.Padding = new System.Windows.Forms.Padding(8, 4, 8, 8);
            flpPie.Size = new System.Drawing.Size(720, 60);
            flpPie.TabIndex = 2;
            // 
            // btnGuardar
            // 
            btnGuardar.Margin = new System.Windows.Forms.Padding(4);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new System.Drawing.Size(200, 44);
            btnGuardar.TabIndex = 0;
            btnGuardar.Text = "Registrar ajuste";
            btnGuardar.Click += btnGuardar_Click;
            // 
            // btnCancelar
            // 
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.Margin = new System.Windows.Forms.Padding(4);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(140, 44);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            // 
            // FrmAjusteRepartoPropinas
            // 
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(720, 540);
            Controls.Add(tlpCuerpo);
            Controls.Add(flpPie);
            Controls.Add(_lblResumen);
            MinimumSize = new System.Drawing.Size(480, 360);
            Name = "FrmAjusteRepartoPropinas";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Ajuste del reparto de propinas";
            Load += FrmAjusteRepartoPropinas_Load;
            tlpCuerpo.ResumeLayout(false);
            tlpCuerpo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_vista).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtMotivo.Properties).EndInit();
            flpPie.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
