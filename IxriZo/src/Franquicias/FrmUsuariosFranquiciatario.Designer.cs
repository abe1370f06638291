namespace IxriZo.Franquicias
{
    partial class FrmUsuariosFranquiciatario
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        private void InitializeComponent()
        {
            this.flpFranq = new System.Windows.Forms.FlowLayoutPanel();
            this.tlpCeldaFranq = new System.Windows.Forms.TableLayoutPanel();
            this.lblFranq = new DevExpress.XtraEditors.LabelControl();
            this.cboFranq = new DevExpress.XtraEditors.LookUpEdit();
            this.lblInstruccion = new DevExpress.XtraEditors.LabelControl();
            this.grid = new DevExpress.XtraGrid.GridControl();
            this.view = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.colPertenece = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colUsuario = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colNombre = new DevExpress.XtraGrid.Columns.GridColumn();
            this.flpPie = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this.btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            this.flpFranq.SuspendLayout();
            this.tlpCeldaFranq.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboFranq.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).BeginInit();
            this.flpPie.SuspendLayout();
            this.SuspendLayout();

            // flpFranq — selector de franquiciatario (DockStyle.Top del formulario).
            this.flpFranq.AutoSize = true;
            this.flpFranq.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpFranq.Controls.Add(this.tlpCeldaFranq);
            this.flpFranq.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpFranq.Name = "flpFranq";
            this.flpFranq.Padding = new System.Windows.Forms.Padding(6, 8, 6, 0);
            this.flpFranq.TabIndex = 0;

            this.tlpCeldaFranq.AutoSize = true;
            this.tlpCeldaFranq.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaFranq.ColumnCount = 2;
            this.tlpCeldaFranq.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaFranq.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaFranq.Controls.Add(this.lblFranq, 0, 0);
            this.tlpCeldaFranq.Controls.Add(this.cboFranq, 1, 0);
            this.tlpCeldaFranq.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaFranq.Name = "tlpCeldaFranq";
            this.tlpCeldaFranq.RowCount = 1;
            this.tlpCeldaFranq.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaFranq.TabIndex = 0;

            this.lblFranq.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblFranq.Margin = new System.Windows.Forms.Padding(3, 3, 6, 3);
            this.lblFranq.Name = "lblFranq";
            this.lblFranq.TabIndex = 0;
            this.lblFranq.Text = "Franquiciatario:";

            this.cboFranq.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.cboFranq.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.cboFranq.Name = "cboFranq";
            this.cboFranq.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cboFranq.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Franquiciatario")});
            this.cboFranq.Properties.DisplayMember = "Nombre";
            this.cboFranq.Properties.NullText = "(elija un franquiciatario)";
            this.cboFranq.Properties.ValueMember = "Id";
            this.cboFranq.Size = new System.Drawing.Size(340, 20);
            this.cboFranq.TabIndex = 1;
            this.cboFranq.EditValueChanged += new System.EventHandler(this.cboFranq_EditValueChanged);

            // lblInstruccion — texto explicativo arriba de la grilla.
            this.lblInstruccion.Appearance.Options.UseTextOptions = true;
            this.lblInstruccion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblInstruccion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblInstruccion.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblInstruccion.Name = "lblInstruccion";
            this.lblInstruccion.Padding = new System.Windows.Forms.Padding(10, 2, 10, 6);
            this.lblInstruccion.TabIndex = 1;
            this.lblInstruccion.Text = "Marque los usuarios que pertenecen a este franquiciatario: en reportes, estad" +
    "ísticas y BI verán solo las tiendas de ese franquiciatario.";

            // grid
            this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grid.MainView = this.view;
            this.grid.Name = "grid";
            this.grid.TabIndex = 2;
            this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.view});

            this.view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.colPertenece, this.colUsuario, this.colNombre});
            this.view.GridControl = this.grid;
            this.view.Name = "view";
            this.view.OptionsView.ShowGroupPanel = false;

            this.colPertenece.Caption = "Pertenece";
            this.colPertenece.FieldName = "Pertenece";
            this.colPertenece.Name = "colPertenece";
            this.colPertenece.Visible = true;
            this.colPertenece.VisibleIndex = 0;
            this.colPertenece.Width = 80;

            this.colUsuario.Caption = "Usuario";
            this.colUsuario.FieldName = "Usuario";
            this.colUsuario.Name = "colUsuario";
            this.colUsuario.OptionsColumn.AllowEdit = false;
            this.colUsuario.Visible = true;
            this.colUsuario.VisibleIndex = 1;
            this.colUsuario.Width = 160;

            this.colNombre.Caption = "Nombre";
            this.colNombre.FieldName = "Nombre";
            this.colNombre.Name = "colNombre";
            this.colNombre.OptionsColumn.AllowEdit = false;
            this.colNombre.Visible = true;
            this.colNombre.VisibleIndex = 2;
            this.colNombre.Width = 300;

            // flpPie
            this.flpPie.AutoSize = true;
            this.flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpPie.Controls.Add(this.btnCerrar);
            this.flpPie.Controls.Add(this.btnGuardar);
            this.flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flpPie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpPie.Name = "flpPie";
            this.flpPie.Padding = new System.Windows.Forms.Padding(6);
            this.flpPie.TabIndex = 3;

            this.btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(90, 30);
            this.btnCerrar.TabIndex = 1;
            this.btnCerrar.Text = "Cerrar";

            this.btnGuardar.Name = "btnGuardar";
            this.btnGuardar.Size = new System.Drawing.Size(100, 30);
            this.btnGuardar.TabIndex = 0;
            this.btnGuardar.Text = "Guardar";
            this.btnGuardar.Click += new System.EventHandler(this.btnGuardar_Click);

            // FrmUsuariosFranquiciatario
            this.CancelButton = this.btnCerrar;
            this.ClientSize = new System.Drawing.Size(640, 520);
            this.Controls.Add(this.grid);
            this.Controls.Add(this.lblInstruccion);
            this.Controls.Add(this.flpFranq);
            this.Controls.Add(this.flpPie);
            this.Name = "FrmUsuariosFranquiciatario";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = Titulo;
            this.Load += new System.EventHandler(this.FrmUsuariosFranquiciatario_Load);

            this.flpFranq.ResumeLayout(false);
            this.flpFranq.PerformLayout();
            this.tlpCeldaFranq.ResumeLayout(false);
            this.tlpCeldaFranq.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboFranq.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).EndInit();
            this.flpPie.ResumeLayout(false);
            this.flpPie.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel flpFranq;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaFranq;
        private DevExpress.XtraEditors.LabelControl lblFranq;
        private DevExpress.XtraEditors.LookUpEdit cboFranq;
        private DevExpress.XtraEditors.LabelControl lblInstruccion;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Grid.GridView view;
        private DevExpress.XtraGrid.Columns.GridColumn colPertenece;
        private DevExpress.XtraGrid.Columns.GridColumn colUsuario;
        private DevExpress.XtraGrid.Columns.GridColumn colNombre;
        private System.Windows.Forms.FlowLayoutPanel flpPie;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraEditors.SimpleButton btnGuardar;
    }
}
