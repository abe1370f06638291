using DevExpress.XtraGrid;
using DevExpress.Utils;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Basculas
{
    partial class FrmBasculaPlu
    {
        private System.ComponentModel.IContainer? components = null;
        private System.Windows.Forms.FlowLayoutPanel flpBarra;
        private DevExpress.XtraEditors.SimpleButton btnAsignar;
        private DevExpress.XtraEditors.SimpleButton btnGuardar;
        private DevExpress.XtraEditors.SimpleButton btnAlternar;
        private DevExpress.XtraEditors.SimpleButton btnEliminar;
        private DevExpress.XtraEditors.LabelControl lblAyuda;
        private GridControl grid;
        private GridView view;
        private DevExpress.XtraGrid.Columns.GridColumn colBascula;
        private DevExpress.XtraEditors.Repository.RepositoryItemLookUpEdit rleBascula;
        private DevExpress.XtraGrid.Columns.GridColumn colClave;
        private DevExpress.XtraGrid.Columns.GridColumn colArticulo;
        private DevExpress.XtraGrid.Columns.GridColumn colEsPesable;
        private DevExpress.XtraGrid.Columns.GridColumn colNumPlu;
        private DevExpress.XtraGrid.Columns.GridColumn colActivo;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            flpBarra = new System.Windows.Forms.FlowLayoutPanel();
            btnAsignar = new DevExpress.XtraEditors.SimpleButton();
            btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            btnAlternar = new DevExpress.XtraEditors.SimpleButton();
            btnEliminar = new DevExpress.XtraEditors.SimpleButton();
            lblAyuda = new DevExpress.XtraEditors.LabelControl();
            grid = new DevExpress.XtraGrid.GridControl();
            view = new GridView();
            colBascula = new DevExpress.XtraGrid.Columns.GridColumn();
            rleBascula = new DevExpress.XtraEditors.Repository.RepositoryItemLookUpEdit();
            colClave = new DevExpress.XtraGrid.Columns.GridColumn();
            colArticulo = new DevExpress.XtraGrid.Columns.GridColumn();
            colEsPesable = new DevExpress.XtraGrid.Columns.GridColumn();
            colNumPlu = new DevExpress.XtraGrid.Columns.GridColumn();
            colActivo = new DevExpress.XtraGrid.Columns.GridColumn();

            flpBarra.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)view).BeginInit();
            ((System.ComponentModel.ISupportInitialize)rleBascula).BeginInit();
            SuspendLayout();

            // flpBarra
            flpBarra.AutoSize = true;
            flpBarra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpBarra.Controls.Add(btnAsignar);
            flpBarra.Controls.Add(btnGuardar);
            flpBarra.Controls.Add(btnAlternar);
            flpBarra.Controls.Add(btnEliminar);
            flpBarra.Dock = System.Windows.Forms.DockStyle.Top;
            flpBarra.Name = "flpBarra";
            flpBarra.Padding = new System.Windows.Forms.Padding(6, 6, 6, 2);
            flpBarra.TabIndex = 0;

            btnAsignar.Enabled = false;
            btnAsignar.Name = "btnAsignar";
            btnAsignar.Size = new System.Drawing.Size(130, 28);
            btnAsignar.TabIndex = 0;
            btnAsignar.Text = "Asignar artículo";
            btnAsignar.Click += btnAsignar_Click;

            btnGuardar.Enabled = false;
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new System.Drawing.Size(130, 28);
            btnGuardar.TabIndex = 1;
            btnGuardar.Text = "Guardar cambios";
            btnGuardar.Click += btnGuardar_Click;

            btnAlternar.Enabled = false;
            btnAlternar.Name = "btnAlternar";
            btnAlternar.Size = new System.Drawing.Size(150, 28);
            btnAlternar.TabIndex = 2;
            btnAlternar.Text = "Activar / desactivar";
            btnAlternar.Click += btnAlternar_Click;

            btnEliminar.Enabled = false;
            btnEliminar.Name = "btnEliminar";
            btnEliminar.Size = new System.Drawing.Size(90, 28);
            btnEliminar.TabIndex = 3;
            btnEliminar.Text = "Eliminar";
            btnEliminar.Click += btnEliminar_Click;

            // lblAyuda
            lblAyuda.Appearance.Options.UseTextOptions = true;
            lblAyuda.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblAyuda.Dock = System.Windows.Forms.DockStyle.Top;
            lblAyuda.Name = "lblAyuda";
            lblAyuda.Padding = new System.Windows.Forms.Padding(10, 0, 10, 6);
            lblAyuda.TabIndex = 1;
            lblAyuda.Text = "Báscula en blanco = el número vale para todas.";

            // grid + view
            grid.Dock = System.Windows.Forms.DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] { rleBascula });
            grid.TabIndex = 2;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });

            view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
                colBascula, colClave, colArticulo, colEsPesable, colNumPlu, colActivo });
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsView.ColumnAutoWidth = true;
            view.OptionsView.ShowGroupPanel = false;
            view.FocusedRowChanged += view_FocusedRowChanged;

            colBascula.Caption = "Báscula";
            colBascula.ColumnEdit = rleBascula;
            colBascula.FieldName = "IdBascula";
            colBascula.Name = "colBascula";
            colBascula.Visible = true;
            colBascula.VisibleIndex = 0;
            colBascula.Width = 150;

            rleBascula.AutoHeight = false;
            rleBascula.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            rleBascula.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
                new("Nombre", "Báscula"),
                new("Modelo", "Modelo") });
            rleBascula.DisplayMember = "Nombre";
            rleBascula.Name = "rleBascula";
            rleBascula.NullText = "(todas)";
            rleBascula.ValueMember = "IdBascula";

            colClave.Caption = "Clave";
            colClave.FieldName = "Clave";
            colClave.Name = "colClave";
            colClave.OptionsColumn.AllowEdit = false;
            colClave.Visible = true;
            colClave.VisibleIndex = 1;
            colClave.Width = 110;

            colArticulo.Caption = "Artículo";
            colArticulo.FieldName = "Articulo";
            colArticulo.Name = "colArticulo";
            colArticulo.OptionsColumn.AllowEdit = false;
            colArticulo.Visible = true;
            colArticulo.VisibleIndex = 2;
            colArticulo.Width = 260;

            colEsPesable.Caption = "Por peso";
            colEsPesable.FieldName = "EsPesable";
            colEsPesable.Name = "colEsPesable";
            colEsPesable.OptionsColumn.AllowEdit = false;
            colEsPesable.Visible = true;
            colEsPesable.VisibleIndex = 3;
            colEsPesable.Width = 80;

            colNumPlu.Caption = "Número de PLU";
            colNumPlu.FieldName = "NumPlu";
            colNumPlu.Name = "colNumPlu";
            colNumPlu.Visible = true;
            colNumPlu.VisibleIndex = 4;
            colNumPlu.Width = 110;

            colActivo.Caption = "Activa";
            colActivo.FieldName = "Activo";
            colActivo.Name = "colActivo";
            colActivo.Visible = true;
            colActivo.VisibleIndex = 5;
            colActivo.Width = 60;

            // form
            ClientSize = new System.Drawing.Size(980, 560);
            Controls.Add(grid);
            Controls.Add(lblAyuda);
            Controls.Add(flpBarra);
            Name = "FrmBasculaPlu";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Números de PLU en básculas";
            Load += FrmBasculaPlu_Load;

            flpBarra.ResumeLayout(false);
            flpBarra.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)view).EndInit();
            ((System.ComponentModel.ISupportInitialize)rleBascula).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
