using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Inventario
{
    partial class FrmUbicacionesAlmacen
    {
        System.ComponentModel.IContainer components = null;

        FlowLayoutPanel       flpBarra;
        TableLayoutPanel      tlpCeldaAlmacen;
        LabelControl          lblAlmacen;
        LookUpEdit            lueAlmacen;
        SimpleButton          btnNueva, btnGuardar, btnActivar, btnEliminar;
        DevExpress.XtraEditors.LabelControl lblAyuda;
        DevExpress.XtraGrid.GridControl       grid;
        DevExpress.XtraGrid.Views.Grid.GridView view;
        DevExpress.XtraGrid.Columns.GridColumn colCodigo, colNombre, colOrden, colActivo;
        DevExpress.XtraEditors.Repository.RepositoryItemTextEdit rteCodigo, rteNombre;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        void InitializeComponent()
        {
            flpBarra   = new FlowLayoutPanel();
            tlpCeldaAlmacen = new TableLayoutPanel();
            lblAlmacen = new DevExpress.XtraEditors.LabelControl();
            lueAlmacen = new DevExpress.XtraEditors.LookUpEdit();
            btnNueva   = new DevExpress.XtraEditors.SimpleButton();
            btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            btnActivar = new DevExpress.XtraEditors.SimpleButton();
            btnEliminar = new DevExpress.XtraEditors.SimpleButton();
            lblAyuda   = new DevExpress.XtraEditors.LabelControl();
            grid       = new DevExpress.XtraGrid.GridControl();
            view       = new DevExpress.XtraGrid.Views.Grid.GridView();
            colCodigo  = new DevExpress.XtraGrid.Columns.GridColumn();
            rteCodigo  = new DevExpress.XtraEditors.Repository.RepositoryItemTextEdit();
            colNombre  = new DevExpress.XtraGrid.Columns.GridColumn();
            rteNombre  = new DevExpress.XtraEditors.Repository.RepositoryItemTextEdit();
            colOrden   = new DevExpress.XtraGrid.Columns.GridColumn();
            colActivo  = new DevExpress.XtraGrid.Columns.GridColumn();
            flpBarra.SuspendLayout();
            tlpCeldaAlmacen.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(rteCodigo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(rteNombre)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(lueAlmacen.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(view)).BeginInit();
            SuspendLayout();

            // --- barra superior: almacén + acciones ---------------------------------
            flpBarra.AutoSize        = true;
            flpBarra.AutoSizeMode   = AutoSizeMode.GrowAndShrink;
            flpBarra.Controls.Add(tlpCeldaAlmacen);
            flpBarra.Controls.Add(btnNueva); flpBarra.Controls.Add(btnGuardar);
            flpBarra.Controls.Add(btnActivar); flpBarra.Controls.Add(btnEliminar);
            flpBarra.Dock    = DockStyle.Top;
            flpBarra.Name    = "flpBarra";
            flpBarra.Padding = new Padding(6, 6, 6, 2);
            flpBarra.TabIndex = 0;

            // El texto del almacén a la izquierda y la lista a su derecha, en dos celdas.
            tlpCeldaAlmacen.Anchor          = AnchorStyles.Left;
            tlpCeldaAlmacen.AutoSize        = true;
            tlpCeldaAlmacen.AutoSizeMode   = AutoSizeMode.GrowAndShrink;
            tlpCeldaAlmacen.ColumnCount    = 2;
            tlpCeldaAlmacen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaAlmacen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaAlmacen.Controls.Add(lblAlmacen, 0, 0);
            tlpCeldaAlmacen.Controls.Add(lueAlmacen, 1, 0);
            tlpCeldaAlmacen.Margin    = new Padding(0, 3, 16, 3);
            tlpCeldaAlmacen.Name      = "tlpCeldaAlmacen";
            tlpCeldaAlmacen.RowCount  = 1;
            tlpCeldaAlmacen.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaAlmacen.TabIndex  = 0;

            lblAlmacen.Anchor  = AnchorStyles.Left;
            lblAlmacen.Margin  = new Padding(0, 3, 6, 3);
            lblAlmacen.Name    = "lblAlmacen"; lblAlmacen.TabIndex = 0;
            lblAlmacen.Text    = "Almacén:";

            lueAlmacen.Anchor        = AnchorStyles.Left;
            lueAlmacen.Margin        = new Padding(0, 3, 0, 3);
            lueAlmacen.Name          = "lueAlmacen";
            lueAlmacen.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            lueAlmacen.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Clave",  "Clave",    70),
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Almacén", 200) });
            lueAlmacen.Properties.DisplayMember        = "Nombre";
            lueAlmacen.Properties.NullText             = "(elija un almacén)";
            lueAlmacen.Properties.ValueMember          = "IdAlmacen";
            lueAlmacen.Size     = new System.Drawing.Size(280, 20);
            lueAlmacen.TabIndex = 1;
            lueAlmacen.EditValueChanged += lueAlmacen_EditValueChanged;

            btnNueva.Name  = "btnNueva"; btnNueva.Size = new System.Drawing.Size(90, 26);
            btnNueva.TabIndex = 1; btnNueva.Text = "Nueva";
            btnNueva.Enabled = false;
            btnNueva.Click += btnNueva_Click;

            btnGuardar.Name = "btnGuardar"; btnGuardar.Size = new System.Drawing.Size(130, 26);
            btnGuardar.TabIndex = 2; btnGuardar.Text = "Guardar cambios";
            btnGuardar.Enabled = false;
            btnGuardar.Click += btnGuardar_Click;

            btnActivar.Name = "btnActivar"; btnActivar.Size = new System.Drawing.Size(150, 26);
            btnActivar.TabIndex = 3; btnActivar.Text = "Activar / desactivar";
            btnActivar.Enabled = false;
            btnActivar.Click += btnActivar_Click;

            btnEliminar.Name = "btnEliminar"; btnEliminar.Size = new System.Drawing.Size(90, 26);
            btnEliminar.TabIndex = 4; btnEliminar.Text = "Eliminar";
            btnEliminar.Margin = new Padding(18, 3, 3, 3);
            btnEliminar.Enabled = false;
            btnEliminar.Click += btnEliminar_Click;

            // --- ayuda ---------------------------------------------------------------
            // Ancho fijo por el dock y la altura a lo que el texto necesita.
            lblAyuda.Appearance.Options.UseTextOptions = true;
            lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblAyuda.AutoSizeMode  = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblAyuda.Dock   = DockStyle.Top;
            lblAyuda.Name   = "lblAyuda";
            lblAyuda.Padding = new Padding(10, 2, 10, 6);
            lblAyuda.TabIndex = 1;
            lblAyuda.Text =
                "El «Orden» es el del RECORRIDO físico del almacén, no el alfabético: es lo que permite " +
                "contar de corrido sin ir y volver.";

            // --- grid ----------------------------------------------------------------
            grid.Dock      = DockStyle.Fill;
            grid.MainView  = view;
            grid.Name      = "grid";
            grid.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] { rteCodigo, rteNombre });
            grid.TabIndex  = 2;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });

            view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
                colCodigo, colNombre, colOrden, colActivo });
            view.GridControl       = grid;
            view.Name              = "view";
            view.OptionsView.ShowGroupPanel = false;
            view.FocusedRowChanged += view_FocusedRowChanged;

            colCodigo.Caption        = "Código";
            colCodigo.ColumnEdit     = rteCodigo;
            colCodigo.FieldName      = "Codigo";
            colCodigo.Name           = "colCodigo";
            colCodigo.Visible        = true;
            colCodigo.VisibleIndex   = 0;
            colCodigo.Width          = 110;
            rteCodigo.AutoHeight     = false;
            rteCodigo.MaxLength      = 20;
            rteCodigo.Name           = "rteCodigo";

            colNombre.Caption        = "Ubicación";
            colNombre.ColumnEdit     = rteNombre;
            colNombre.FieldName      = "Nombre";
            colNombre.Name           = "colNombre";
            colNombre.Visible        = true;
            colNombre.VisibleIndex   = 1;
            colNombre.Width          = 300;
            rteNombre.AutoHeight     = false;
            rteNombre.MaxLength      = 100;
            rteNombre.Name           = "rteNombre";

            colOrden.Caption         = "Orden (recorrido)";
            colOrden.FieldName       = "Orden";
            colOrden.Name            = "colOrden";
            colOrden.Visible         = true;
            colOrden.VisibleIndex    = 2;
            colOrden.Width           = 120;

            colActivo.Caption        = "Activa";
            colActivo.FieldName      = "Activo";
            colActivo.Name           = "colActivo";
            colActivo.Visible        = true;
            colActivo.VisibleIndex   = 3;
            colActivo.Width          = 70;

            // --- formulario ----------------------------------------------------------
            ClientSize      = new System.Drawing.Size(900, 520);
            Controls.Add(grid);
            Controls.Add(lblAyuda);
            Controls.Add(flpBarra);
            Name            = "FrmUbicacionesAlmacen";
            StartPosition   = FormStartPosition.CenterParent;
            Text            = Titulo;
            Load += FrmUbicacionesAlmacen_Load;

            flpBarra.ResumeLayout(false);
            flpBarra.PerformLayout();
            tlpCeldaAlmacen.ResumeLayout(false);
            tlpCeldaAlmacen.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(rteCodigo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(rteNombre)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(lueAlmacen.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(view)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
