namespace IxriZo.Nomina
{
    partial class FrmEmpleadoConceptos
    {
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
            this._lblEmpleado = new DevExpress.XtraEditors.LabelControl();
            this._flpCaptura = new System.Windows.Forms.FlowLayoutPanel();
            this._tlpCeldaConcepto = new System.Windows.Forms.TableLayoutPanel();
            this._lblConcepto = new DevExpress.XtraEditors.LabelControl();
            this._luConcepto = new DevExpress.XtraEditors.LookUpEdit();
            this._btnAgregar = new DevExpress.XtraEditors.SimpleButton();
            this._btnQuitar = new DevExpress.XtraEditors.SimpleButton();
            this._lblAyuda = new DevExpress.XtraEditors.LabelControl();
            this._grid = new System.Windows.Forms.DataGridView();
            this._tlpBotones = new System.Windows.Forms.TableLayoutPanel();
            this._btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            this._btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this._flpCaptura.SuspendLayout();
            this._tlpCeldaConcepto.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._luConcepto.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            this._tlpBotones.SuspendLayout();
            this.SuspendLayout();
            // 
            // _lblEmpleado
            // 
            this._lblEmpleado.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this._lblEmpleado.Appearance.Options.UseFont = true;
            this._lblEmpleado.Appearance.Options.UseTextOptions = true;
            this._lblEmpleado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this._lblEmpleado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblEmpleado.Dock = System.Windows.Forms.DockStyle.Top;
            this._lblEmpleado.Name = "_lblEmpleado";
            this._lblEmpleado.Padding = new System.Windows.Forms.Padding(9, 9, 9, 2);
            this._lblEmpleado.TabIndex = 0;
            this._lblEmpleado.Text = "Empleado: —";
            // 
            // _flpCaptura
            // 
            this._flpCaptura.AutoSize = true;
            this._flpCaptura.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._flpCaptura.Controls.Add(this._tlpCeldaConcepto);
            this._flpCaptura.Controls.Add(this._btnAgregar);
            this._flpCaptura.Controls.Add(this._btnQuitar);
            this._flpCaptura.Dock = System.Windows.Forms.DockStyle.Top;
            this._flpCaptura.Name = "_flpCaptura";
            this._flpCaptura.Padding = new System.Windows.Forms.Padding(6, 2, 6, 2);
            this._flpCaptura.TabIndex = 1;
            // 
            // _tlpCeldaConcepto
            // 
            this._tlpCeldaConcepto.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._tlpCeldaConcepto.AutoSize = true;
            this._tlpCeldaConcepto.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._tlpCeldaConcepto.ColumnCount = 2;
            this._tlpCeldaConcepto.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this._tlpCeldaConcepto.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this._tlpCeldaConcepto.Controls.Add(this._lblConcepto, 0, 0);
            this._tlpCeldaConcepto.Controls.Add(this._luConcepto, 1, 0);
            this._tlpCeldaConcepto.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this._tlpCeldaConcepto.Name = "_tlpCeldaConcepto";
            this._tlpCeldaConcepto.RowCount = 1;
            this._tlpCeldaConcepto.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this._tlpCeldaConcepto.TabIndex = 0;
            // 
            // _lblConcepto
            // 
            this._lblConcepto.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._lblConcepto.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this._lblConcepto.Name = "_lblConcepto";
            this._lblConcepto.TabIndex = 0;
            this._lblConcepto.Text = "Concepto:";
            // 
            // _luConcepto
            // 
            this._luConcepto.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._luConcepto.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this._luConcepto.Name = "_luConcepto";
            this._luConcepto.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._luConcepto.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre")});
            this._luConcepto.Properties.DisplayMember = "Nombre";
            this._luConcepto.Properties.NullText = "(concepto)";
            this._luConcepto.Properties.ValueMember = "IdConcepto";
            this._luConcepto.Size = new System.Drawing.Size(300, 20);
            this._luConcepto.TabIndex = 1;
            // 
            // _btnAgregar
            // 
            this._btnAgregar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._btnAgregar.Enabled = false;
            this._btnAgregar.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this._btnAgregar.Name = "_btnAgregar";
            this._btnAgregar.Size = new System.Drawing.Size(120, 28);
            this._btnAgregar.TabIndex = 1;
            this._btnAgregar.Text = "Agregar línea";
            this._btnAgregar.Click += new System.EventHandler(this.BtnAgregar_Click);
            // 
            // _btnQuitar
            // 
            this._btnQuitar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._btnQuitar.Enabled = false;
            this._btnQuitar.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this._btnQuitar.Name = "_btnQuitar";
            this._btnQuitar.Size = new System.Drawing.Size(110, 28);
            this._btnQuitar.TabIndex = 2;
            this._btnQuitar.Text = "Quitar línea";
            this._btnQuitar.Click += new System.EventHandler(this.BtnQuitar_Click);
            // 
            // _lblAyuda
            // 
            this._lblAyuda.Appearance.Options.UseTextOptions = true;
            this._lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this._lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblAyuda.Dock = System.Windows.Forms.DockStyle.Top;
            this._lblAyuda.Name = "_lblAyuda";
            this._lblAyuda.Padding = new System.Windows.Forms.Padding(9, 2, 9, 6);
            this._lblAyuda.TabIndex = 2;
            this._lblAyuda.Text = "Conceptos que se precargan en cada recibo nuevo de este empleado. " +
    "En las percepciones se guardan Gravado y Exento; en las deducciones, Importe.";
            // 
            // _grid
            // 
            this._grid.AllowUserToAddRows = false;
            this._grid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this._grid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grid.MultiSelect = false;
            this._grid.Name = "_grid";
            this._grid.RowHeadersVisible = false;
            this._grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this._grid.TabIndex = 3;
            this._grid.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.Grid_DataError);
            // 
            // _tlpBotones
            // 
            this._tlpBotones.AutoSize = true;
            this._tlpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._tlpBotones.ColumnCount = 3;
            this._tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this._tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this._tlpBotones.Controls.Add(this._btnGuardar, 0, 0);
            this._tlpBotones.Controls.Add(this._btnCerrar, 2, 0);
            this._tlpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._tlpBotones.Name = "_tlpBotones";
            this._tlpBotones.Padding = new System.Windows.Forms.Padding(6, 4, 6, 6);
            this._tlpBotones.RowCount = 1;
            this._tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this._tlpBotones.TabIndex = 4;
            // 
            // _btnGuardar
            // 
            this._btnGuardar.Enabled = false;
            this._btnGuardar.Name = "_btnGuardar";
            this._btnGuardar.Size = new System.Drawing.Size(140, 28);
            this._btnGuardar.TabIndex = 0;
            this._btnGuardar.Text = "Guardar plantilla";
            this._btnGuardar.Click += new System.EventHandler(this.BtnGuardar_Click);
            // 
            // _btnCerrar
            // 
            this._btnCerrar.Name = "_btnCerrar";
            this._btnCerrar.Size = new System.Drawing.Size(90, 28);
            this._btnCerrar.TabIndex = 1;
            this._btnCerrar.Text = "Cerrar";
            this._btnCerrar.Click += new System.EventHandler(this.BtnCerrar_Click);
            // 
            // FrmEmpleadoConceptos
            // 
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ClientSize = new System.Drawing.Size(700, 420);
            this.Controls.Add(this._grid);
            this.Controls.Add(this._lblAyuda);
            this.Controls.Add(this._flpCaptura);
            this.Controls.Add(this._lblEmpleado);
            this.Controls.Add(this._tlpBotones);
            this.Name = "FrmEmpleadoConceptos";
            this.Text = "Conceptos recurrentes del empleado";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmEmpleadoConceptos_FormClosing);
            this.CancelButton = this._btnCerrar;
            this.Load += new System.EventHandler(this.FrmEmpleadoConceptos_Load);
            this._flpCaptura.ResumeLayout(false);
            this._flpCaptura.PerformLayout();
            this._tlpCeldaConcepto.ResumeLayout(false);
            this._tlpCeldaConcepto.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._luConcepto.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            this._tlpBotones.ResumeLayout(false);
            this._tlpBotones.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
#endregion
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.LabelControl _lblEmpleado;
        private System.Windows.Forms.FlowLayoutPanel _flpCaptura;
        private System.Windows.Forms.TableLayoutPanel _tlpCeldaConcepto;
        private DevExpress.XtraEditors.LabelControl _lblConcepto;
        private DevExpress.XtraEditors.LookUpEdit _luConcepto;
        private DevExpress.XtraEditors.SimpleButton _btnAgregar;
        private DevExpress.XtraEditors.SimpleButton _btnQuitar;
        private DevExpress.XtraEditors.LabelControl _lblAyuda;
        private System.Windows.Forms.DataGridView _grid;
        private System.Windows.Forms.TableLayoutPanel _tlpBotones;
        private DevExpress.XtraEditors.SimpleButton _btnGuardar;
        private DevExpress.XtraEditors.SimpleButton _btnCerrar;
    }
}
