using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Franquicias
{
    partial class FrmClasificarAlmacenes
    {
        private System.ComponentModel.IContainer components;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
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
            grid = new GridControl();
            view = new GridView();
            colAlmacen = new GridColumn();
            colTipo = new GridColumn();
            colFranquiciatario = new GridColumn();
            colActivo = new GridColumn();
            flpSeleccion = new System.Windows.Forms.FlowLayoutPanel();
            lblAlmacenRotulo = new LabelControl();
            lblAlmacen = new LabelControl();
            flpEdicion = new System.Windows.Forms.FlowLayoutPanel();
            tlpCeldaTipo = new System.Windows.Forms.TableLayoutPanel();
            lblTipo = new LabelControl();
            cboTipo = new DevExpress.XtraEditors.ComboBoxEdit();
            tlpCeldaFranq = new System.Windows.Forms.TableLayoutPanel();
            lblFranq = new LabelControl();
            lkpFranq = new DevExpress.XtraEditors.LookUpEdit();
            tlpPie = new System.Windows.Forms.TableLayoutPanel();
            btnGuardar = new SimpleButton();
            btnCerrar = new SimpleButton();
            lblAyuda = new LabelControl();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)view).BeginInit();
            flpSeleccion.SuspendLayout();
            flpEdicion.SuspendLayout();
            tlpCeldaTipo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cboTipo.Properties).BeginInit();
            tlpCeldaFranq.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lkpFranq.Properties).BeginInit();
            tlpPie.SuspendLayout();
            SuspendLayout();
            // 
            // grid
            // 
            grid.Dock = System.Windows.Forms.DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 0;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
            // 
            // view
            // 
            view.Columns.AddRange(new GridColumn[] { colAlmacen, colTipo, colFranquiciatario, colActivo });
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowGroupPanel = false;
            view.FocusedRowChanged += view_FocusedRowChanged;
            // 
            // colAlmacen
            // 
            colAlmacen.Caption = "Almacén";
            colAlmacen.FieldName = "Almacén";
            colAlmacen.Name = "colAlmacen";
            colAlmacen.Visible = true;
            colAlmacen.VisibleIndex = 0;
            colAlmacen.Width = 260;
            // 
            // colTipo
            // 
            colTipo.Caption = "Tipo";
            colTipo.FieldName = "Tipo";
            colTipo.Name = "colTipo";
            colTipo.Visible = true;
            colTipo.VisibleIndex = 1;
            colTipo.Width = 130;
            // 
            // colFranquiciatario
            // 
            colFranquiciatario.Caption = "Franquiciatario";
            colFranquiciatario.FieldName = "Franquiciatario";
            colFranquiciatario.Name = "colFranquiciatario";
            colFranquiciatario.Visible = true;
            colFranquiciatario.VisibleIndex = 2;
            colFranquiciatario.Width = 220;
            // 
            // colActivo
            // 
            colActivo.Caption = "Activo";
            colActivo.FieldName = "Activo";
            colActivo.Name = "colActivo";
            colActivo.Visible = true;
            colActivo.VisibleIndex = 3;
            colActivo.Width = 70;
            // 
            // flpSeleccion
            // 
            flpSeleccion.AutoSize = true;
            flpSeleccion.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpSeleccion.Controls.Add(lblAlmacenRotulo);
            flpSeleccion.Controls.Add(lblAlmacen);
            flpSeleccion.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpSeleccion.Name = "flpSeleccion";
            flpSeleccion.Padding = new System.Windows.Forms.Padding(6, 6, 6, 0);
            flpSeleccion.TabIndex = 1;
            // 
            // lblAlmacenRotulo
            // 
            lblAlmacenRotulo.Margin = new System.Windows.Forms.Padding(3, 3, 6, 3);
            lblAlmacenRotulo.Name = "lblAlmacenRotulo";
            lblAlmacenRotulo.TabIndex = 0;
            lblAlmacenRotulo.Text = "Almacén:";
            // 
            // lblAlmacen
            // 
            lblAlmacen.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            lblAlmacen.Appearance.Options.UseFont = true;
            lblAlmacen.Name = "lblAlmacen";
            lblAlmacen.TabIndex = 1;
            lblAlmacen.Text = "Elija un almacén de la lista.";
            // 
            // flpEdicion
            // 
            flpEdicion.AutoSize = true;
            flpEdicion.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpEdicion.Controls.Add(tlpCeldaTipo);
            flpEdicion.Controls.Add(tlpCeldaFranq);
            flpEdicion.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpEdicion.Name = "flpEdicion";
            flpEdicion.Padding = new System.Windows.Forms.Padding(6, 2, 6, 2);
            flpEdicion.TabIndex = 2;
            // 
            // tlpCeldaTipo
            // 
            tlpCeldaTipo.AutoSize = true;
            tlpCeldaTipo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCeldaTipo.ColumnCount = 2;
            tlpCeldaTipo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaTipo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaTipo.Controls.Add(lblTipo, 0, 0);
            tlpCeldaTipo.Controls.Add(cboTipo, 1, 0);
            tlpCeldaTipo.Margin = new System.Windows.Forms.Padding(0, 3, 18, 3);
            tlpCeldaTipo.Name = "tlpCeldaTipo";
            tlpCeldaTipo.RowCount = 1;
            tlpCeldaTipo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaTipo.TabIndex = 0;
            // 
            // lblTipo
            // 
            lblTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblTipo.Margin = new System.Windows.Forms.Padding(3, 3, 6, 3);
            lblTipo.Name = "lblTipo";
            lblTipo.TabIndex = 0;
            lblTipo.Text = "Tipo:";
            // 
            // cboTipo
            // 
            cboTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            cboTipo.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            cboTipo.Name = "cboTipo";
            cboTipo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            cboTipo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            cboTipo.Size = new System.Drawing.Size(180, 20);
            cboTipo.TabIndex = 1;
            cboTipo.SelectedIndexChanged += cboTipo_SelectedIndexChanged;
            // 
            // tlpCeldaFranq
            // 
            tlpCeldaFranq.AutoSize = true;
            tlpCeldaFranq.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCeldaFranq.ColumnCount = 2;
            tlpCeldaFranq.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaFranq.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaFranq.Controls.Add(lblFranq, 0, 0);
            tlpCeldaFranq.Controls.Add(lkpFranq, 1, 0);
            tlpCeldaFranq.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaFranq.Name = "tlpCeldaFranq";
            tlpCeldaFranq.RowCount = 1;
            tlpCeldaFranq.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaFranq.TabIndex = 1;
            // 
            // lblFranq
            // 
            lblFranq.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblFranq.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblFranq.Name = "lblFranq";
            lblFranq.TabIndex = 0;
            lblFranq.Text = "Franquiciatario:";
            // 
            // lkpFranq
            // 
            lkpFranq.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lkpFranq.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            lkpFranq.Name = "lkpFranq";
            lkpFranq.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            lkpFranq.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Franquiciatario") });
            lkpFranq.Properties.DisplayMember = "Nombre";
            lkpFranq.Properties.NullText = "(solo para FRANQUICIA)";
            lkpFranq.Properties.ValueMember = "Id";
            lkpFranq.Size = new System.Drawing.Size(280, 20);
            lkpFranq.TabIndex = 1;
            // 
            // tlpPie
            // 
            tlpPie.AutoSize = true;
            tlpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpPie.ColumnCount = 2;
            tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpPie.Controls.Add(btnGuardar, 0, 0);
            tlpPie.Controls.Add(btnCerrar, 1, 0);
            tlpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            tlpPie.Name = "tlpPie";
            tlpPie.Padding = new System.Windows.Forms.Padding(6, 4, 6, 2);
            tlpPie.RowCount = 1;
            tlpPie.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpPie.TabIndex = 3;
            // 
            // btnGuardar
            // 
            btnGuardar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new System.Drawing.Size(110, 30);
            btnGuardar.TabIndex = 0;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += btnGuardar_Click;
            // 
            // btnCerrar
            // 
            btnCerrar.Anchor = System.Windows.Forms.AnchorStyles.Right;
            btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(90, 30);
            btnCerrar.TabIndex = 1;
            btnCerrar.Text = "Cerrar";
            // 
            // lblAyuda
            // 
            lblAyuda.Appearance.Options.UseTextOptions = true;
            lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblAyuda.Dock = System.Windows.Forms.DockStyle.Bottom;
            lblAyuda.Name = "lblAyuda";
            lblAyuda.Padding = new System.Windows.Forms.Padding(10, 4, 10, 8);
            lblAyuda.TabIndex = 4;
            lblAyuda.Text = "Un traspaso se cobra como venta SOLO cuando el almacén DESTINO es FRANQUICIA; FÁBRICA y TIENDA PROPIA se traspasan a costo (interno).";
            // 
            // FrmClasificarAlmacenes
            // 
            CancelButton = btnCerrar;
            ClientSize = new System.Drawing.Size(760, 480);
            Controls.Add(grid);
            Controls.Add(flpSeleccion);
            Controls.Add(flpEdicion);
            Controls.Add(tlpPie);
            Controls.Add(lblAyuda);
            Name = "FrmClasificarAlmacenes";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Clasificar almacenes (fábrica / tienda / franquicia)";
            Load += FrmClasificarAlmacenes_Load;
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)view).EndInit();
            flpSeleccion.ResumeLayout(false);
            flpSeleccion.PerformLayout();
            flpEdicion.ResumeLayout(false);
            flpEdicion.PerformLayout();
            tlpCeldaTipo.ResumeLayout(false);
            tlpCeldaTipo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cboTipo.Properties).EndInit();
            tlpCeldaFranq.ResumeLayout(false);
            tlpCeldaFranq.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lkpFranq.Properties).EndInit();
            tlpPie.ResumeLayout(false);
            tlpPie.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private GridControl grid;
        private GridView view;
        private GridColumn colAlmacen;
        private GridColumn colTipo;
        private GridColumn colFranquiciatario;
        private GridColumn colActivo;
        private System.Windows.Forms.FlowLayoutPanel flpSeleccion;
        private LabelControl lblAlmacenRotulo;
        private LabelControl lblAlmacen;
        private System.Windows.Forms.FlowLayoutPanel flpEdicion;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaTipo;
        private LabelControl lblTipo;
        private DevExpress.XtraEditors.ComboBoxEdit cboTipo;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaFranq;
        private LabelControl lblFranq;
        private DevExpress.XtraEditors.LookUpEdit lkpFranq;
        private System.Windows.Forms.TableLayoutPanel tlpPie;
        private SimpleButton btnGuardar;
        private SimpleButton btnCerrar;
        private LabelControl lblAyuda;
    }
}
