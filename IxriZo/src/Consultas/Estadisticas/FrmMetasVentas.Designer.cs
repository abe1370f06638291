namespace IxriZo.Consultas.Estadisticas
{
    partial class FrmMetasVentas
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.TableLayoutPanel tlpAlta;
        private DevExpress.XtraEditors.LabelControl lblTienda;
        private DevExpress.XtraEditors.LookUpEdit luTienda;
        private DevExpress.XtraEditors.LabelControl lblTipo;
        private DevExpress.XtraEditors.ComboBoxEdit cmbTipo;
        private DevExpress.XtraEditors.LabelControl lblMonto;
        private DevExpress.XtraEditors.SpinEdit spnMonto;
        private DevExpress.XtraEditors.LabelControl lblObservaciones;
        private DevExpress.XtraEditors.MemoEdit memoObservaciones;
        private DevExpress.XtraEditors.SimpleButton btnGuardar;
        private DevExpress.XtraEditors.LabelControl lblNota;
        private DevExpress.XtraEditors.LabelControl lblGrid;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Grid.GridView view;
        private DevExpress.XtraEditors.LabelControl lblEstado;
        private System.Windows.Forms.FlowLayoutPanel flpAcciones;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraEditors.SimpleButton btnDesactivar;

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
            tlpAlta = new System.Windows.Forms.TableLayoutPanel();
            lblTienda = new DevExpress.XtraEditors.LabelControl();
            luTienda = new DevExpress.XtraEditors.LookUpEdit();
            lblTipo = new DevExpress.XtraEditors.LabelControl();
            cmbTipo = new DevExpress.XtraEditors.ComboBoxEdit();
            lblMonto = new DevExpress.XtraEditors.LabelControl();
            spnMonto = new DevExpress.XtraEditors.SpinEdit();
            lblObservaciones = new DevExpress.XtraEditors.LabelControl();
            memoObservaciones = new DevExpress.XtraEditors.MemoEdit();
            btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            lblNota = new DevExpress.XtraEditors.LabelControl();
            lblGrid = new DevExpress.XtraEditors.LabelControl();
            grid = new DevExpress.XtraGrid.GridControl();
            view = new DevExpress.XtraGrid.Views.Grid.GridView();
            lblEstado = new DevExpress.XtraEditors.LabelControl();
            flpAcciones = new System.Windows.Forms.FlowLayoutPanel();
            btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            btnDesactivar = new DevExpress.XtraEditors.SimpleButton();

            tlpAlta.SuspendLayout();
            flpAcciones.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)luTienda.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbTipo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnMonto.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)memoObservaciones.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)view).BeginInit();
            SuspendLayout();

            tlpAlta.AutoSize = true;
            tlpAlta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpAlta.ColumnCount = 2;
            tlpAlta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpAlta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpAlta.Controls.Add(lblTienda, 0, 0);
            tlpAlta.Controls.Add(luTienda, 1, 0);
            tlpAlta.Controls.Add(lblTipo, 0, 1);
            tlpAlta.Controls.Add(cmbTipo, 1, 1);
            tlpAlta.Controls.Add(lblMonto, 0, 2);
            tlpAlta.Controls.Add(spnMonto, 1, 2);
            tlpAlta.Controls.Add(lblObservaciones, 0, 3);
            tlpAlta.Controls.Add(memoObservaciones, 1, 3);
            tlpAlta.Controls.Add(btnGuardar, 1, 4);
            tlpAlta.Dock = System.Windows.Forms.DockStyle.Top;
            tlpAlta.Name = "tlpAlta";
            tlpAlta.Padding = new System.Windows.Forms.Padding(8, 8, 8, 0);
            tlpAlta.RowCount = 5;
            tlpAlta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpAlta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpAlta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpAlta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpAlta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpAlta.TabIndex = 0;

            lblTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblTienda.Margin = new System.Windows.Forms.Padding(0, 3, 8, 3);
            lblTienda.Name = "lblTienda";
            lblTienda.TabIndex = 0;
            lblTienda.Text = "Tienda:";

            luTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            luTienda.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            luTienda.Name = "luTienda";
            luTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            luTienda.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[]
            {
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Tienda")
            });
            luTienda.Properties.DisplayMember = "Nombre";
            luTienda.Properties.NullText = "(Global — todas las tiendas)";
            luTienda.Properties.ValueMember = "IdTienda";
            luTienda.Size = new System.Drawing.Size(300, 24);
            luTienda.TabIndex = 1;

            lblTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblTipo.Margin = new System.Windows.Forms.Padding(0, 3, 8, 3);
            lblTipo.Name = "lblTipo";
            lblTipo.TabIndex = 2;
            lblTipo.Text = "Tipo de período:";

            cmbTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            cmbTipo.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            cmbTipo.Name = "cmbTipo";
            cmbTipo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            cmbTipo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            cmbTipo.Size = new System.Drawing.Size(150, 24);
            cmbTipo.TabIndex = 3;

            lblMonto.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblMonto.Margin = new System.Windows.Forms.Padding(0, 3, 8, 3);
            lblMonto.Name = "lblMonto";
            lblMonto.TabIndex = 4;
            lblMonto.Text = "Monto de la meta:";

            spnMonto.Anchor = System.Windows.Forms.AnchorStyles.Left;
            spnMonto.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            spnMonto.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            spnMonto.Name = "spnMonto";
            spnMonto.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            spnMonto.Properties.Mask.EditMask = "C2";
            spnMonto.Properties.MaxValue = new decimal(new int[] { 999999999, 0, 0, 0 });
            spnMonto.Size = new System.Drawing.Size(180, 24);
            spnMonto.TabIndex = 5;

            lblObservaciones.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left);
            lblObservaciones.Margin = new System.Windows.Forms.Padding(0, 6, 8, 3);
            lblObservaciones.Name = "lblObservaciones";
            lblObservaciones.TabIndex = 6;
            lblObservaciones.Text = "Observaciones:";

            memoObservaciones.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            memoObservaciones.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            memoObservaciones.Name = "memoObservaciones";
            memoObservaciones.Size = new System.Drawing.Size(480, 44);
            memoObservaciones.TabIndex = 7;

            btnGuardar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnGuardar.Margin = new System.Windows.Forms.Padding(0, 6, 0, 3);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new System.Drawing.Size(140, 32);
            btnGuardar.TabIndex = 8;
            btnGuardar.Text = "Guardar meta";
            btnGuardar.Click += new System.EventHandler(btnGuardar_Click);

            lblNota.Appearance.Options.UseTextOptions = true;
            lblNota.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblNota.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblNota.Dock = System.Windows.Forms.DockStyle.Top;
            lblNota.Name = "lblNota";
            lblNota.Padding = new System.Windows.Forms.Padding(10, 4, 10, 6);
            lblNota.TabIndex = 1;
            lblNota.Text = "Al guardar, la meta sustituye a la que esté vigente para la misma tienda y el mismo tipo de período: "
                + "solo puede haber una vigente por combinación. Es recurrente: aplica cada día, mes o año sin volver a capturarla.";

            lblGrid.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            lblGrid.Appearance.Options.UseFont = true;
            lblGrid.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblGrid.Dock = System.Windows.Forms.DockStyle.Top;
            lblGrid.Name = "lblGrid";
            lblGrid.Padding = new System.Windows.Forms.Padding(10, 4, 10, 4);
            lblGrid.TabIndex = 2;
            lblGrid.Text = "Metas configuradas";

            grid.Dock = System.Windows.Forms.DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 3;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });

            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowGroupPanel = false;

            lblEstado.Appearance.Options.UseTextOptions = true;
            lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblEstado.Dock = System.Windows.Forms.DockStyle.Bottom;
            lblEstado.Name = "lblEstado";
            lblEstado.Padding = new System.Windows.Forms.Padding(10, 5, 10, 5);
            lblEstado.TabIndex = 4;
            lblEstado.Text = "Consultando las metas configuradas…";

            flpAcciones.AutoSize = true;
            flpAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpAcciones.Controls.Add(btnCerrar);
            flpAcciones.Controls.Add(btnDesactivar);
            flpAcciones.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpAcciones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpAcciones.Name = "flpAcciones";
            flpAcciones.Padding = new System.Windows.Forms.Padding(8, 4, 8, 8);
            flpAcciones.TabIndex = 5;

            btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCerrar.Margin = new System.Windows.Forms.Padding(6, 3, 0, 3);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(110, 32);
            btnCerrar.TabIndex = 1;
            btnCerrar.Text = "Cerrar";

            btnDesactivar.Margin = new System.Windows.Forms.Padding(6, 3, 0, 3);
            btnDesactivar.Name = "btnDesactivar";
            btnDesactivar.Size = new System.Drawing.Size(210, 32);
            btnDesactivar.TabIndex = 0;
            btnDesactivar.Text = "Desactivar la meta seleccionada";
            btnDesactivar.Click += new System.EventHandler(btnDesactivar_Click);

            AcceptButton = btnGuardar;
            CancelButton = btnCerrar;
            ClientSize = new System.Drawing.Size(760, 520);
            Controls.Add(grid);
            Controls.Add(lblEstado);
            Controls.Add(flpAcciones);
            Controls.Add(lblGrid);
            Controls.Add(lblNota);
            Controls.Add(tlpAlta);
            Name = "FrmMetasVentas";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Configurar metas de venta";
            Load += new System.EventHandler(FrmMetasVentas_Load);

            tlpAlta.ResumeLayout(false);
            tlpAlta.PerformLayout();
            flpAcciones.ResumeLayout(false);
            flpAcciones.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)luTienda.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbTipo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnMonto.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)memoObservaciones.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
