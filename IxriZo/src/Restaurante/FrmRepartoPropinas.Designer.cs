namespace IxriZo.Restaurante
{
    partial class FrmRepartoPropinas
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.FlowLayoutPanel flpCabecera;
        private DevExpress.XtraEditors.LabelControl _lblTotal;
        private DevExpress.XtraEditors.RadioGroup _rgModo;
        private System.Windows.Forms.TableLayoutPanel tlpCuerpo;
        private DevExpress.XtraEditors.LabelControl lblReglas;
        private DevExpress.XtraEditors.LabelControl lblEmp;
        private DevExpress.XtraEditors.LabelControl lblPreview;
        private DevExpress.XtraGrid.GridControl _gridReglas;
        private DevExpress.XtraGrid.Views.Grid.GridView _viewReglas;
        private DevExpress.XtraGrid.GridControl _gridEmp;
        private DevExpress.XtraGrid.Views.Grid.GridView _viewEmp;
        private DevExpress.XtraGrid.GridControl _gridPreview;
        private DevExpress.XtraGrid.Views.Grid.GridView _viewPreview;
        private DevExpress.XtraEditors.SimpleButton btnGuardarReglas;
        private DevExpress.XtraEditors.LabelControl _lblSinRepartir;
        private System.Windows.Forms.FlowLayoutPanel flpPie;
        private DevExpress.XtraEditors.SimpleButton btnConfirmar;
        private DevExpress.XtraEditors.SimpleButton btnOmitir;

        /// <summary>
        /// Limpiar los recursos que se estén usando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben desechar; false en caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        /// <summary>
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido de este método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            this.flpCabecera = new System.Windows.Forms.FlowLayoutPanel();
            this._lblTotal = new DevExpress.XtraEditors.LabelControl();
            this._rgModo = new DevExpress.XtraEditors.RadioGroup();
            this.tlpCuerpo = new System.Windows.Forms.TableLayoutPanel();
            this.lblReglas = new DevExpress.XtraEditors.LabelControl();
            this.lblEmp = new DevExpress.XtraEditors.LabelControl();
            this.lblPreview = new DevExpress.XtraEditors.LabelControl();
            this._gridReglas = new DevExpress.XtraGrid.GridControl();
            this._viewReglas = new DevExpress.XtraGrid.Views.Grid.GridView();
            this._gridEmp = new DevExpress.XtraGrid.GridControl();
            this._viewEmp = new DevExpress.XtraGrid.Views.Grid.GridView();
            this._gridPreview = new DevExpress.XtraGrid.GridControl();
            this._viewPreview = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.btnGuardarReglas = new DevExpress.XtraEditors.SimpleButton();
            this._lblSinRepartir = new DevExpress.XtraEditors.LabelControl();
            this.flpPie = new System.Windows.Forms.FlowLayoutPanel();
            this.btnConfirmar = new DevExpress.XtraEditors.SimpleButton();
            this.btnOmitir = new DevExpress.XtraEditors.SimpleButton();
            this.flpCabecera.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._rgModo.Properties)).BeginInit();
            this.tlpCuerpo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._gridReglas)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._viewReglas)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._gridEmp)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._viewEmp)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._gridPreview)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._viewPreview)).BeginInit();
            this.flpPie.SuspendLayout();
            this.SuspendLayout();
            // 
            // flpCabecera
            // 
            this.flpCabecera.AutoSize = true;
            this.flpCabecera.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpCabecera.Controls.Add(this._lblTotal);
            this.flpCabecera.Controls.Add(this._rgModo);
            this.flpCabecera.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpCabecera.Location = new System.Drawing.Point(0, 0);
            this.flpCabecera.Name = "flpCabecera";
            this.flpCabecera.Padding = new System.Windows.Forms.Padding(10, 8, 10, 4);
            this.flpCabecera.Size = new System.Drawing.Size(920, 44);
            this.flpCabecera.TabIndex = 0;
            // 
            // _lblTotal
            // 
            this._lblTotal.Margin = new System.Windows.Forms.Padding(4, 6, 16, 3);
            this._lblTotal.Name = "_lblTotal";
            this._lblTotal.TabIndex = 0;
            // 
            // _rgModo
            // 
            this._rgModo.Margin = new System.Windows.Forms.Padding(4);
            this._rgModo.Name = "_rgModo";
            this._rgModo.Size = new System.Drawing.Size(380, 26);
            this._rgModo.TabIndex = 1;
            this._rgModo.SelectedIndexChanged += new System.EventHandler(this._rgModo_SelectedIndexChanged);
            // 
            // tlpCuerpo
            // 
            this.tlpCuerpo.ColumnCount = 3;
            this.tlpCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 31F));
            this.tlpCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 35F));
            this.tlpCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 34F));
            this.tlpCuerpo.Controls.Add(this.lblReglas, 0, 0);
            this.tlpCuerpo.Controls.Add(this.lblEmp, 1, 0);
            this.tlpCuerpo.Controls.Add(this.lblPreview, 2, 0);
            this.tlpCuerpo.Controls.Add(this._gridReglas, 0, 1);
            this.tlpCuerpo.Controls.Add(this._gridEmp, 1, 1);
            this.tlpCuerpo.Controls.Add(this._gridPreview, 2, 1);
            this.tlpCuerpo.Controls.Add(this.btnGuardarReglas, 0, 2);
            this.tlpCuerpo.Controls.Add(this._lblSinRepartir, 2, 2);
            this.tlpCuerpo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpCuerpo.Location = new System.Drawing.Point(0, 44);
            this.tlpCuerpo.Name = "tlpCuerpo";
            this.tlpCuerpo.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.tlpCuerpo.RowCount = 3;
            this.tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 52F));
            this.tlpCuerpo.Size = new System.Drawing.Size(920, 516);
            this.tlpCuerpo.TabIndex = 1;
            // 
            // lblReglas
            // 
            this.lblReglas.Margin = new System.Windows.Forms.Padding(4, 6, 4, 4);
            this.lblReglas.Name = "lblReglas";
            this.lblReglas.TabIndex = 0;
            this.lblReglas.Text = "% por puesto";
            // 
            // lblEmp
            // 
            this.lblEmp.Margin = new System.Windows.Forms.Padding(4, 6, 4, 4);
            this.lblEmp.Name = "lblEmp";
            this.lblEmp.TabIndex = 1;
            this.lblEmp.Text = "Presentes en este corte";
            // 
            // lblPreview
            // 
            this.lblPreview.Margin = new System.Windows.Forms.Padding(4, 6, 4, 4);
            this.lblPreview.Name = "lblPreview";
            this.lblPreview.TabIndex = 2;
            this.lblPreview.Text = "Preview del reparto";
            // 
            // _gridReglas
            // 
            this._gridReglas.Dock = System.Windows.Forms.DockStyle.Fill;
            this._gridReglas.MainView = this._viewReglas;
            this._gridReglas.Name = "_gridReglas";
            this._gridReglas.Size = new System.Drawing.Size(280, 380);
            this._gridReglas.TabIndex = 3;
            this._gridReglas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._viewReglas });
            // 
            // _viewReglas
            // 
            this._viewReglas.GridControl = this._gridReglas;
            this._viewReglas.Name = "_viewReglas";
            this._viewReglas.OptionsView.ShowGroupPanel = false;
            this._viewReglas.CellValueChanged += new DevExpress.XtraGrid.Views.Base.CellValueChangedEventHandler(this._viewReglas_CellValueChanged);
            // 
            // _gridEmp
            // 
            this._gridEmp.Dock = System.Windows.Forms.DockStyle.Fill;
            this._gridEmp.MainView = this._viewEmp;
            this._gridEmp.Name = "_gridEmp";
            this._gridEmp.Size = new System.Drawing.Size(300, 380);
            this._gridEmp.TabIndex = 4;
            this._gridEmp.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._viewEmp });
            // 
            // _viewEmp
            // 
            this._viewEmp.GridControl = this._gridEmp;
            this._viewEmp.Name = "_viewEmp";
            this._viewEmp.OptionsView.ShowGroupPanel = false;
            this._viewEmp.CellValueChanged += new DevExpress.XtraGrid.Views.Base.CellValueChangedEventHandler(this._viewEmp_CellValueChanged);
            // 
            // _gridPreview
            // 
            this._gridPreview.Dock = System.Windows.Forms.DockStyle.Fill;
            this._gridPreview.MainView = this._viewPreview;
            this._gridPreview.Name = "_gridPreview";
            this._gridPreview.Size = new System.Drawing.Size(290, 380);
            this._gridPreview.TabIndex = 5;
            this._gridPreview.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._viewPreview });
            // 
            // _viewPreview
            // 
            this._viewPreview.GridControl = this._gridPreview;
            this._viewPreview.Name = "_viewPreview";
            this._viewPreview.OptionsBehavior.Editable = false;
            this._viewPreview.OptionsView.ShowGroupPanel = false;
            // 
            // btnGuardarReglas
            // 
            this.btnGuardarReglas.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnGuardarReglas.Margin = new System.Windows.Forms.Padding(4, 6, 4, 4);
            this.btnGuardarReglas.Name = "btnGuardarReglas";
            this.btnGuardarReglas.Size = new System.Drawing.Size(280, 40);
            this.btnGuardarReglas.TabIndex = 6;
            this.btnGuardarReglas.Text = "Guardar % de puestos";
            this.btnGuardarReglas.Click += new System.EventHandler(this.btnGuardarReglas_Click);
            // 
            // _lblSinRepartir
            // 
            this._lblSinRepartir.Appearance.Options.UseTextOptions = true;
            this._lblSinRepartir.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this._lblSinRepartir.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblSinRepartir.Dock = System.Windows.Forms.DockStyle.Fill;
            this._lblSinRepartir.Name = "_lblSinRepartir";
            this._lblSinRepartir.TabIndex = 7;
            // 
            // flpPie
            // 
            this.flpPie.AutoSize = true;
            this.flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpPie.Controls.Add(this.btnConfirmar);
            this.flpPie.Controls.Add(this.btnOmitir);
            this.flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flpPie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpPie.Location = new System.Drawing.Point(0, 560);
            this.flpPie.Name = "flpPie";
            this.flpPie.Padding = new System.Windows.Forms.Padding(8, 4, 8, 8);
            this.flpPie.Size = new System.Drawing.Size(920, 60);
            this.flpPie.TabIndex = 2;
            // 
            // btnConfirmar
            // 
            this.btnConfirmar.Margin = new System.Windows.Forms.Padding(4);
            this.btnConfirmar.Name = "btnConfirmar";
            this.btnConfirmar.Size = new System.Drawing.Size(220, 44);
            this.btnConfirmar.TabIndex = 0;
            this.btnConfirmar.Text = "✓  Confirmar reparto";
            this.btnConfirmar.Click += new System.EventHandler(this.btnConfirmar_Click);
            // 
            // btnOmitir
            // 
            this.btnOmitir.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnOmitir.Margin = new System.Windows.Forms.Padding(4);
            this.btnOmitir.Name = "btnOmitir";
            this.btnOmitir.Size = new System.Drawing.Size(160, 44);
            this.btnOmitir.TabIndex = 1;
            this.btnOmitir.Text = "Omitir por ahora";
            // 
            // FrmRepartoPropinas
            // 
            this.ClientSize = new System.Drawing.Size(920, 620);
            this.Controls.Add(this.tlpCuerpo);
            this.Controls.Add(this.flpPie);
            this.Controls.Add(this.flpCabecera);
            this.MinimumSize = new System.Drawing.Size(480, 320);
            this.Name = "FrmRepartoPropinas";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Reparto de propinas";
            this.Load += new System.EventHandler(this.FrmRepartoPropinas_Load);
            this.flpCabecera.ResumeLayout(false);
            this.flpCabecera.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._rgModo.Properties)).EndInit();
            this.tlpCuerpo.ResumeLayout(false);
            this.tlpCuerpo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._gridReglas)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._viewReglas)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._gridEmp)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._viewEmp)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._gridPreview)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._viewPreview)).EndInit();
            this.flpPie.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
