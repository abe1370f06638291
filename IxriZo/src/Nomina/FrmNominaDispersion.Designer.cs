namespace IxriZo.Nomina
{
    partial class FrmNominaDispersion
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

        private void InitializeComponent()
        {
            this._flpParametros = new System.Windows.Forms.FlowLayoutPanel();
            this._tlpCeldaPeriodo = new System.Windows.Forms.TableLayoutPanel();
            this._lblPeriodo = new DevExpress.XtraEditors.LabelControl();
            this._luPeriodo = new DevExpress.XtraEditors.LookUpEdit();
            this._tlpCeldaLayout = new System.Windows.Forms.TableLayoutPanel();
            this._lblLayout = new DevExpress.XtraEditors.LabelControl();
            this._luLayout = new DevExpress.XtraEditors.LookUpEdit();
            this._btnLayouts = new DevExpress.XtraEditors.SimpleButton();
            this._btnGenerar = new DevExpress.XtraEditors.SimpleButton();
            this._lblVistaPrevia = new DevExpress.XtraEditors.LabelControl();
            this._txtPreview = new DevExpress.XtraEditors.MemoEdit();
            this._tlpBotones = new System.Windows.Forms.TableLayoutPanel();
            this._btnGuardarArchivo = new DevExpress.XtraEditors.SimpleButton();
            this._btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this._flpParametros.SuspendLayout();
            this._tlpCeldaPeriodo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._luPeriodo.Properties)).BeginInit();
            this._tlpCeldaLayout.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._luLayout.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._txtPreview.Properties)).BeginInit();
            this._tlpBotones.SuspendLayout();
            this.SuspendLayout();
            // 
            // _flpParametros
            //
            this._flpParametros.AutoSize = true;
            this._flpParametros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._flpParametros.Controls.Add(this._tlpCeldaPeriodo);
            this._flpParametros.Controls.Add(this._tlpCeldaLayout);
            this._flpParametros.Controls.Add(this._btnGenerar);
            this._flpParametros.Dock = System.Windows.Forms.DockStyle.Top;
            this._flpParametros.Name = "_flpParametros";
            this._flpParametros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            this._flpParametros.TabIndex = 0;
            // 
            // _tlpCeldaPeriodo
            //
            this._tlpCeldaPeriodo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._tlpCeldaPeriodo.AutoSize = true;
            this._tlpCeldaPeriodo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._tlpCeldaPeriodo.ColumnCount = 2;
            this._tlpCeldaPeriodo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this._tlpCeldaPeriodo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this._tlpCeldaPeriodo.Controls.Add(this._lblPeriodo, 0, 0);
            this._tlpCeldaPeriodo.Controls.Add(this._luPeriodo, 1, 0);
            this._tlpCeldaPeriodo.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this._tlpCeldaPeriodo.Name = "_tlpCeldaPeriodo";
            this._tlpCeldaPeriodo.RowCount = 1;
            this._tlpCeldaPeriodo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this._tlpCeldaPeriodo.TabIndex = 0;
            // 
            // _lblPeriodo
            //
            this._lblPeriodo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._lblPeriodo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this._lblPeriodo.Name = "_lblPeriodo";
            this._lblPeriodo.TabIndex = 0;
            this._lblPeriodo.Text = "Período:";
            // 
            // _luPeriodo
            //
            this._luPeriodo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._luPeriodo.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this._luPeriodo.Name = "_luPeriodo";
            this._luPeriodo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this._luPeriodo.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("FechaInicio", "Inicio"),
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("FechaFin", "Fin"),
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Estado", "Estado")});
            this._luPeriodo.Properties.DisplayMember = "FechaInicio";
            this._luPeriodo.Properties.NullText = "(período)";
            this._luPeriodo.Properties.ValueMember = "IdPeriodo";
            this._luPeriodo.Size = new System.Drawing.Size(280, 20);
            this._luPeriodo.TabIndex = 1;
            this._luPeriodo.EditValueChanged += new System.EventHandler(this.Seleccion_EditValueChanged);
            // 
            // _tlpCeldaLayout
            //
            this._tlpCeldaLayout.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._tlpCeldaLayout.AutoSize = true;
            this._tlpCeldaLayout.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._tlpCeldaLayout.ColumnCount = 3;
            this._tlpCeldaLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this._tlpCeldaLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this._tlpCeldaLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this._tlpCeldaLayout.Controls.Add(this._lblLayout, 0, 0);
            this._tlpCeldaLayout.Controls.Add(this._luLayout, 1, 0);
            this._tlpCeldaLayout.Controls.Add(this._btnLayouts, 2, 0);
            this._tlpCeldaLayout.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this._tlpCeldaLayout.Name = "_tlpCeldaLayout";
            this._tlpCeldaLayout.RowCount = 1;
            this._tlpCeldaLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this._tlpCeldaLayout.TabIndex = 1;
            // 
            // _lblLayout
            //
            this._lblLayout.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._lblLayout.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this._lblLayout.Name = "_lblLayout";
            this._lblLayout.TabIndex = 0;
            this._lblLayout.Text = "Layout:";
            // 
            // _luLayout
            //
            this._luLayout.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._luLayout.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this._luLayout.Name = "_luLayout";
            this._luLayout.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this._luLayout.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre")});
            this._luLayout.Properties.DisplayMember = "Nombre";
            this._luLayout.Properties.NullText = "(layout)";
            this._luLayout.Properties.ValueMember = "IdLayout";
            this._luLayout.Size = new System.Drawing.Size(220, 20);
            this._luLayout.TabIndex = 1;
            this._luLayout.EditValueChanged += new System.EventHandler(this.Seleccion_EditValueChanged);
            // 
            // _btnLayouts
            //
            this._btnLayouts.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._btnLayouts.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this._btnLayouts.Name = "_btnLayouts";
            this._btnLayouts.Size = new System.Drawing.Size(90, 24);
            this._btnLayouts.TabIndex = 2;
            this._btnLayouts.Text = "Layouts...";
            this._btnLayouts.Click += new System.EventHandler(this.BtnLayouts_Click);
            // 
            // _btnGenerar
            //
            this._btnGenerar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._btnGenerar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this._btnGenerar.Name = "_btnGenerar";
            this._btnGenerar.Size = new System.Drawing.Size(180, 28);
            this._btnGenerar.TabIndex = 2;
            this._btnGenerar.Text = "Generar (vista previa)";
            this._btnGenerar.Click += new System.EventHandler(this.BtnGenerar_Click);
            // 
            // _lblVistaPrevia
            //
            this._lblVistaPrevia.Dock = System.Windows.Forms.DockStyle.Top;
            this._lblVistaPrevia.Name = "_lblVistaPrevia";
            this._lblVistaPrevia.Padding = new System.Windows.Forms.Padding(8, 2, 8, 4);
            this._lblVistaPrevia.TabIndex = 1;
            this._lblVistaPrevia.Text = "Vista previa del archivo:";
            // 
            // _txtPreview
            //
            this._txtPreview.Dock = System.Windows.Forms.DockStyle.Fill;
            this._txtPreview.Name = "_txtPreview";
            this._txtPreview.Properties.ReadOnly = true;
            this._txtPreview.Properties.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this._txtPreview.Properties.WordWrap = false;
            this._txtPreview.TabIndex = 2;
            // 
            // _tlpBotones
            //
            this._tlpBotones.AutoSize = true;
            this._tlpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._tlpBotones.ColumnCount = 3;
            this._tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this._tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this._tlpBotones.Controls.Add(this._btnGuardarArchivo, 0, 0);
            this._tlpBotones.Controls.Add(this._btnCerrar, 2, 0);
            this._tlpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._tlpBotones.Name = "_tlpBotones";
            this._tlpBotones.Padding = new System.Windows.Forms.Padding(6, 4, 6, 6);
            this._tlpBotones.RowCount = 1;
            this._tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this._tlpBotones.TabIndex = 3;
            // 
            // _btnGuardarArchivo
            //
            this._btnGuardarArchivo.Name = "_btnGuardarArchivo";
            this._btnGuardarArchivo.Size = new System.Drawing.Size(160, 28);
            this._btnGuardarArchivo.TabIndex = 0;
            this._btnGuardarArchivo.Text = "Guardar archivo...";
            this._btnGuardarArchivo.Click += new System.EventHandler(this.BtnGuardarArchivo_Click);
            // 
            // _btnCerrar
            //
            this._btnCerrar.Name = "_btnCerrar";
            this._btnCerrar.Size = new System.Drawing.Size(90, 28);
            this._btnCerrar.TabIndex = 1;
            this._btnCerrar.Text = "Cerrar";
            this._btnCerrar.Click += new System.EventHandler(this.BtnCerrar_Click);
            // 
            // FrmNominaDispersion
            //
            this.ClientSize = new System.Drawing.Size(760, 560);
            this.Controls.Add(this._txtPreview);
            this.Controls.Add(this._lblVistaPrevia);
            this.Controls.Add(this._flpParametros);
            this.Controls.Add(this._tlpBotones);
            this.Name = "FrmNominaDispersion";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Dispersión bancaria";
            this.Load += new System.EventHandler(this.FrmNominaDispersion_Load);
            this._flpParametros.ResumeLayout(false);
            this._flpParametros.PerformLayout();
            this._tlpCeldaPeriodo.ResumeLayout(false);
            this._tlpCeldaPeriodo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._luPeriodo.Properties)).EndInit();
            this._tlpCeldaLayout.ResumeLayout(false);
            this._tlpCeldaLayout.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._luLayout.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._txtPreview.Properties)).EndInit();
            this._tlpBotones.ResumeLayout(false);
            this._tlpBotones.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
